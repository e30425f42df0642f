using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A view model for an image pyramid layer, i.e. an image pyramid layer that can be aligned and deleted.
    /// </summary>
    public class ImagePyramidLayerViewModel : ImageLayerViewModelBase
    {

        /// <summary>
        /// Gets the image pyramid layer.
        /// </summary>
        public ImagePyramidLayer ImagePyramidLayer
        {
            get;
            private set;
        }
        
        #region Constructor
        /// <summary>
        /// Construct a new checkbox for an image pyramid layer.
        /// </summary>
        /// <param name="layerControlViewModel">The parent window view model.</param>
        /// <param name="layer">The image pyramid layer itself.</param>
        public ImagePyramidLayerViewModel(LayerControlViewModel layerControlViewModel, ImagePyramidLayer layer) : base(layerControlViewModel, layer)
        {
            ImagePyramidLayer = layer;
			// Refresh runs here so the alignment flags are correct before the view first binds;
			// the other image view models wait for an outside Refresh.
			Refresh();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the current plane of the pyramid.
        /// </summary>
        public int CurrentPlane
        {
            get
            {
                return ImagePyramidLayer.CurrentPlane;
            }
            set
            {
                // Writes straight through to the layer with no change notice here, so the view
                // sees the new value only if the layer itself raises it.
                ImagePyramidLayer.CurrentPlane = value;
            }
        }
        /// <summary>
        /// Gets or sets the current time frame of the pyramid.
        /// </summary>
        public int CurrentTimeFrame
        {
            get
            {
                return ImagePyramidLayer.CurrentTimeFrame;
            }
            set
            {
                ImagePyramidLayer.CurrentTimeFrame = value;
            }
        }
        /// <summary>
        /// Gets the number of planes this pyramid layer has.
        /// </summary>
        public int NumPlanes
        {
            get
            {
                // NumPlanes and NumTimeFrames are read live from the layer, so they reflect its
                // current counts on every read.
                return ImagePyramidLayer.NumPlanes;
            }
        }
        
        
        /// <summary>
        /// Gets the number of time frames this pyramid layer has.
        /// </summary>
        public int NumTimeFrames
        {
            get
            {
                return ImagePyramidLayer.NumTimeFrames;
            }
        }
        #endregion
    }
}
