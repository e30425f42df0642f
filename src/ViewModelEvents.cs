/*
 * Event argument types for requests from a view model: to show something, to show a working and
 * progress view either modally or not, or to pick a layer group under a given title.
 */
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ShowEventArgs : EventArgs
    {
        public ShowEventArgs(object requestingViewModel)
        {
            RequestingViewModel = requestingViewModel;
        }

        public object RequestingViewModel { get; private set; }
    }

    public class ShowWorkingProgressEventArgs : EventArgs
    {
        public ShowWorkingProgressEventArgs(WorkingAndProgressViewModel viewModel, bool isModal)
        {
            ViewModel = viewModel;
            IsModal = isModal;
        }

        public bool IsModal { get; private set; }
        public WorkingAndProgressViewModel ViewModel { get; private set; }
    }

    public class SelectLayerGroupEventArgs : EventArgs
    {
        public SelectLayerGroupEventArgs(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }
        /// <summary>
        /// Left for the handler to set, so the sender can read the chosen group once the event
        /// returns.
        /// </summary>
        public LayerGroup SelectedLayerGroup { get; set; }
    }
}
