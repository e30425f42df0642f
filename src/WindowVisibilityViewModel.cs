/*
 * Exposes the layout service's panel visibility and expanded flags as properties a view can bind
 * to. Every property reads and writes the LayoutService taken from the application's service
 * container, so all state lives in that service and none is stored here. Each PropertyChanged from
 * the service is raised again on this view model under the same name, so bindings refresh only
 * because the property names here match the service's. Most setters are private, and only
 * RangeEditPanelVisibility, MainControlsIsExpanded and MicroscopePanelIsExpanded can be set from
 * outside.
 */
using Rendario.Applications.Perseus.Plugin.Interfaces;
using System.Windows;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class WindowVisibilityViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly LayoutService layoutService;

        /// <summary>
        /// The service is looked up and subscribed to right away, so the container must already
        /// hold a LayoutService when this view model is built.
        /// </summary>
        public WindowVisibilityViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.mainWindowViewModel = mainWindowViewModel;
            // The result of GetService is used without a null check. If no LayoutService is
            // registered, the subscription on the next line throws.
            layoutService = application.ServiceContainer.GetService<LayoutService>();
            layoutService.PropertyChanged += layoutService_PropertyChanged;
        }

        /// <summary>
        /// The name is forwarded unchanged. A null or empty name, which means that all properties
        /// changed, is passed through as well.
        /// </summary>
        private void layoutService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        public Visibility MainViewerVisibility
        {
            get { return layoutService.MainViewerVisibility; }
            private set { layoutService.MainViewerVisibility = value; }
        }

        public Visibility MiniViewerVisibility
        {
            get { return layoutService.MiniViewerVisibility; }
            private set { layoutService.MiniViewerVisibility = value; }
        }


        /// <summary>
        /// Public setter, so a two-way binding can hide or show the range edit panel through the
        /// service.
        /// </summary>
        public Visibility RangeEditPanelVisibility
        {
            get { return layoutService.RangeEditPanelVisibility; }
            set { layoutService.RangeEditPanelVisibility = value; }
        }

        public Visibility JobControlVisibility
        {
            get { return layoutService.JobControlVisibility; }
            private set { layoutService.JobControlVisibility = value; }
        }

        public Visibility AlignmentSplitterVisibility
        {
            get { return layoutService.AlignmentSplitterVisibility; }
            private set { layoutService.AlignmentSplitterVisibility = value; }
        }

        public Visibility AlignmentViewerVisibility
        {
            get { return layoutService.AlignmentViewerVisibility; }
            private set { layoutService.AlignmentViewerVisibility = value; }
        }

        public Visibility GlobalAlignmentViewerVisibility
        {
            get { return layoutService.GlobalAlignmentViewerVisibility; }
            private set { layoutService.GlobalAlignmentViewerVisibility = value; }
        }

        public Visibility FineAlignmentControlsVisibility
        {
            get { return layoutService.FineAlignmentControlsVisibility; }
            private set { layoutService.FineAlignmentControlsVisibility = value; }
        }

        public Visibility LiveImagingVisibility
        {
            get { return layoutService.LiveImagingVisibility; }
            private set { layoutService.LiveImagingVisibility = value; }
        }

        public Visibility ManualStitchAlignmentVisibility
        {
            get { return layoutService.ManualStitchAlignmentVisibility; }
            private set { layoutService.ManualStitchAlignmentVisibility = value; }
        }

        public Visibility HolderAlignmentPaneVisibility
        {
            get { return layoutService.HolderAlignmentPaneVisibility; }
            private set { layoutService.HolderAlignmentPaneVisibility = value; }
        }

        /// <summary>
        /// Public getter and setter make this a two-way binding onto the service's expanded state.
        /// The change then returns as a PropertyChanged event forwarded from the service.
        /// </summary>
        public bool MainControlsIsExpanded
        {
            get { return layoutService.MainControlsIsExpanded; }
            set { layoutService.MainControlsIsExpanded = value; }
        }

        public Visibility MainControlsVisibility
        {
            get { return layoutService.MainControlsVisibility; }
            private set { layoutService.MainControlsVisibility = value; }
        }

        /// <summary>
        /// Like MainControlsIsExpanded, the write goes to the service, and the notification comes
        /// back through the forwarded PropertyChanged event.
        /// </summary>
        public bool MicroscopePanelIsExpanded
        {
            get { return layoutService.MicroscopePanelIsExpanded; }
            set { layoutService.MicroscopePanelIsExpanded = value; }
        }

        public Visibility MicroscopePanelVisibility
        {
            get { return layoutService.MicroscopePanelVisibility; }
            private set { layoutService.MicroscopePanelVisibility = value; }
        }


        public Visibility ZStackViewerVisibility
        {
            get { return layoutService.ZStackViewerVisibility; }
            private set { layoutService.ZStackViewerVisibility = value; }
        }

        public Visibility PluginPanelVisibility
        {
            get { return layoutService.PluginPanelVisibility; }
            private set { layoutService.PluginPanelVisibility = value; }
        }
    }
}
