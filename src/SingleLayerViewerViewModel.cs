/*
 * Presents one layer at a time: Data is a list holding the current layer, or nothing when there is
 * none. DataProject is the application's current project. Both are rebuilt at construction and
 * every time CurrentLayer is assigned.
 */
using System.Collections.Generic;
using Rendario.Applications.Common;
using Rendario.Applications.Common.ViewModels;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
	public class SingleLayerViewerViewModel : ViewerControlViewModelBase
	{
		public static SingleLayerViewerViewModel Create(IPerseusApplication application, MainWindowViewModel mainViewModel)
		{
			return new SingleLayerViewerViewModel(application, mainViewModel);
		}

		public SingleLayerViewerViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel) : base(application, mainViewModel)
		{
            UpdateData();
		}

        /// <summary>
        /// Capacity 1 because the list never holds more than the current layer; with no current
        /// layer Data becomes an empty list.
        /// </summary>
        protected override void UpdateData()
        {
            List<ILayer> layers = new List<ILayer>(1);
            if (CurrentLayer != null)
            {
                layers.Add(CurrentLayer);
            }

            this.DataProject = this.PerseusApplication.ProjectManager.CurrentProject;
            this.Data = layers;
        }

        public override ILayer CurrentLayer
        {
		    get
		    {
		        return base.CurrentLayer;
		    }
		    // Calling UpdateData after the base setter makes Data and DataProject follow each
		    // layer change.
		    set
		    {
		        base.CurrentLayer = value;
                UpdateData();
		    }
        }
    }
}
