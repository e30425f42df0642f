/*
 * Layer-control entry for a HolderFiducialLayer that adds only a fixed fiducial icon to
 * LayerViewModelBase.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Project;

    public class FiducialLayerViewModel : LayerViewModelBase
    {
        public FiducialLayerViewModel(LayerControlViewModel layerControlViewModel, HolderFiducialLayer layer)
            : base(layerControlViewModel, layer)
        {
        }

        /// <summary>
        /// This path is used only when no icon provider returns a resource for the layer.
        /// </summary>
        protected override string GetDefaultLayerIcon(ILayer layer)
        {
            return "/Rendario.Applications.Perseus.Views;component/Images/FiducialIcon.png";
        }
    }
}
