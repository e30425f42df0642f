using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A view model for an holder layer.
    /// </summary>
    public class HolderOutlineLayerViewModel : LayerViewModelBase
    {

        #region Properties

        /// <summary>
        /// Gets the holder layer.
        /// </summary>
        public HolderOutlineLayer HolderOutlineLayer
        {
            get;
            private set;
        }

        #endregion


        #region Constructor
        /// <summary>
        /// Construct a new checkbox for an holder layer.
        /// </summary>
        /// <param name="layerControlViewModel">The parent window view model.</param>
        /// <param name="layer">The holder layer itself.</param>
        public HolderOutlineLayerViewModel(LayerControlViewModel layerControlViewModel, HolderOutlineLayer layer) :
            base(layerControlViewModel, layer)
        {
            // Keeps the typed holder layer alongside the base layer, so callers need no cast.
            HolderOutlineLayer = layer;
        }

        #endregion

        /// <summary>
        /// Gets the default icon for an layer that does not have an icon set at the layer level.
        /// </summary>
        /// <returns>The path of the icon.</returns>
        protected override string GetDefaultLayerIcon(ILayer layer)
        {
            // The holder icon is used for every holder layer, whatever layer is passed in.
            return "/Rendario.Applications.Perseus.Views;component/Images/HolderIcon.png";
        }

        #region Temp code
        private ILayer currentLayer;

        public ILayer CurrentLayer
        {
            get { return currentLayer; ; }

            set
            {
                // Raises DisplayName rather than CurrentLayer, so bindings to CurrentLayer itself
                // get no change notice.
                if (value != currentLayer)
                {
                    currentLayer = value;
                    this.OnPropertyChanged("DisplayName");
                }
            }
        }
        #endregion
    }
}
