/*
 * Wraps a preview layer for the layer control, giving it a default icon and a command that clears
 * the preview by deleting its child layers through the layers manager service. The children are
 * copied to a list before the loop, so the loop does not walk a collection that the deletions may
 * change.
 */
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    public class PreviewLayerViewModel : LayerViewModelBase
    {
        private ICommand clearPreviewCommand;

        public PreviewLayer PreviewLayer
        {
            get;
            private set;
        }

        #region Constructor

        /// <summary>
        /// Construct a new checkbox for a preview layer.
        /// </summary>
        /// <param name="layerControlViewModel">The parent window view model.</param>
        /// <param name="layer">The preview layer itself.</param>
        public PreviewLayerViewModel(LayerControlViewModel layerControlViewModel, PreviewLayer layer)
            : base(layerControlViewModel, layer)
        {
            PreviewLayer = layer;
        }

        #endregion

        /// <summary>
        /// Gets the default icon for a preview layer.
        /// </summary>
        /// <returns>The path of the icon.</returns>
        protected override string GetDefaultLayerIcon(ILayer layer)
        {
            return "/Rendario.Applications.Perseus.Views;component/Images/PreviewLayerIcon.png";
        }

        /// <summary>
        /// Deletes each child layer but leaves the preview layer itself in place; a preview with no
        /// children does nothing.
        /// </summary>
        public void ClearPreview()
        {
            var layersManager = LayerControlViewModel.Application.ServiceContainer.GetService<ILayersManagerService>();
            var rootGroup = LayerControlViewModel.Application.ProjectManager.CurrentProject.LayerGroups;
            foreach (ILayer pyramid in PreviewLayer.Layers.ToList())
            {
                layersManager.DeleteLayer(pyramid.CreateAdapter());
            }
        }

        /// <summary>
        /// Recomputed on every read from the parent's multi-select state and the stitching license,
        /// and no property change is raised for it here.
        /// </summary>
        public bool CanClearPreview
        {
            get { return
                !LayerControlViewModel.IsMultiSelect &&
                LayerControlViewModel.LicenseManager.IsLicensed(LicensingOption.Stitching); 
            }
        }

        public ICommand ClearPreviewCommand
        {
            get
            {
                if (clearPreviewCommand == null)
                {
                    // Created on first access and then reused, so every binding gets the same
                    // command instance.
                    clearPreviewCommand = new RelayCommand(param => this.ClearPreview());
                }
                return clearPreviewCommand;
            }
        }
    }
}
