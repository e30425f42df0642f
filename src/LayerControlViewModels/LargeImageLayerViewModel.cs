using System.Windows.Input;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A view model for an image pyramid layer, i.e. an image pyramid layer that can be aligned and deleted.
    /// </summary>
    public class LargeImageLayerViewModel : ImageLayerViewModelBase
    {
        private ICommand saveNavCamAlignmentCommand;
        private bool saveNavCamAlignmentEnabled;
        private bool saveNavCamAlignmentIsVisible;

        #region Properties

        /// <summary>
        /// Gets the image  layer.
        /// </summary>
        public LargeImageLayer LargeImageLayer
        {
            get;
            private set;
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Construct a new checkbox for an image  layer.
        /// </summary>
        /// <param name="layerControlViewModel">The parent window view model.</param>
        /// <param name="layer">The image  layer itself.</param>
        public LargeImageLayerViewModel(LayerControlViewModel layerControlViewModel, LargeImageLayer layer)
            : base(layerControlViewModel, layer)
        {
            LargeImageLayer = layer;
        }

        #endregion

        /// <summary>
        /// Refreshes the layer.
        /// </summary>
        public override void Refresh()
        {
            // The base flags are computed first so the NavCam flags read the same selection state.
            base.Refresh();

            // The save button is shown only for NavCam-sourced layers.
            this.SaveNavCamAlignmentIsVisible = LargeImageLayer.Source == LargeImageLayer.ImageSource.NavCam;
            // Enabled needs a visible button, at least one recorded transform and a single
            // selection; a NavCam layer with an empty history shows the button disabled.
            this.SaveNavCamAlignmentEnabled = this.SaveNavCamAlignmentIsVisible && this.LargeImageLayer.TransformHistory.Count > 0 && !LayerControlViewModel.IsMultiSelect;
        }

        /// <summary>
        /// Gets the save NavCam alignment command.
        /// </summary>
        public ICommand SaveNavCamAlignmentCommand
        {
            get
            {
                if (saveNavCamAlignmentCommand == null)
                {
                    saveNavCamAlignmentCommand = new RelayCommand(param => this.SaveNavCamAlignment());
                }
                return saveNavCamAlignmentCommand;
            }
        }

        private void SaveNavCamAlignment()
        {
            // Saving is delegated to the panel, which receives this layer.
            this.LayerControlViewModel.SaveNavCamAlignment(this.LargeImageLayer);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the save NavCam alignment button is enabled.
        /// </summary>
        public bool SaveNavCamAlignmentEnabled
        {
            get
            {
                return saveNavCamAlignmentEnabled;
            }

            set
            {
                if (saveNavCamAlignmentEnabled != value)
                {
                    saveNavCamAlignmentEnabled = value;
                    this.OnPropertyChanged("SaveNavCamAlignmentEnabled");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the save NavCam alignment button is visible.
        /// </summary>
        public bool SaveNavCamAlignmentIsVisible
        {
            get
            {
                return saveNavCamAlignmentIsVisible;
            }

            set
            {
                if (saveNavCamAlignmentIsVisible != value)
                {
                    saveNavCamAlignmentIsVisible = value;
                    this.OnPropertyChanged("SaveNavCamAlignmentIsVisible");
                }
            }
        }

    }

}
