/*
 * Layer-control entry for a holder fiducial layer that keeps a typed reference to its layer and
 * tracks a current layer. It overrides no icon, so the base fallback applies when no provider
 * supplies one.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Project;

    public class HolderFiducialLayerViewModel : LayerViewModelBase
    {
        private ILayer currentLayer;

        public HolderFiducialLayer HolderFiducialLayer { get; private set; }

        public HolderFiducialLayerViewModel(LayerControlViewModel layerControlViewModel, HolderFiducialLayer layer)
            : base(layerControlViewModel, layer)
        {
            this.HolderFiducialLayer = layer;
        }

        /// <summary>
        /// Gets or sets the current layer.
        /// </summary>
        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (value != currentLayer)
                {
                    currentLayer = value;
                    // No CurrentLayer notification is raised, so bindings that depend on the
                    // current layer must listen for DisplayName.
                    OnPropertyChanged("DisplayName"); // this actually updates which layer is adjustable
                }
            }
        }
    }
}
