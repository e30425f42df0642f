using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A view model for an image layer.
    /// </summary>
    public class ImageLayerViewModel : ImageLayerViewModelBase
    {

        #region Properties

        /// <summary>
        /// Gets the image layer.
        /// </summary>
        public ImageLayer ImageLayer
        {
            get;
            private set;
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Construct a new checkbox for an image layer.
        /// </summary>
        /// <param name="layerControlViewModel">The parent window view model.</param>
        /// <param name="layer">The image layer itself.</param>
        public ImageLayerViewModel(LayerControlViewModel layerControlViewModel, ImageLayer layer) : base(layerControlViewModel, layer)
        {
            // Keeps the typed image layer so callers need no cast from ImageLayerBase.
            ImageLayer = layer;
        }

        #endregion
    }
}
