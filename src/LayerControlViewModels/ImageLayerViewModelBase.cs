using System.ComponentModel;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A view model for an image layer, i.e. an image layer that can be aligned and deleted.
    /// </summary>
    public class ImageLayerViewModelBase : VisibleLayerViewModel
    {
        private bool canClearAlignment;
        private bool canAlign;
        private ICommand alignCommand;
        private ICommand clearAlignmentCommand;
        private ICommand deleteCommand;

        #region Properties

        /// <summary>
        /// Gets the image layer.
        /// </summary>
        public ImageLayerBase ImageLayerBase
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
        public ImageLayerViewModelBase(LayerControlViewModel layerControlViewModel, ImageLayerBase layer) :
            base(layerControlViewModel, layer)
        {
            ImageLayerBase = layer;
            // The subscription is never removed, so the layer keeps this view model alive as long
            // as the layer lives.
            ImageLayerBase.PropertyChanged += ImageLayerBase_PropertyChanged;
            CanBeAligned = true;
        }

        /// <summary>
        /// Gets the default icon for an layer that does not have an icon set at the layer level.
        /// </summary>
        /// <returns>The path of the icon.</returns>
        protected override string GetDefaultLayerIcon(ILayer layer)
        {
            return "/Rendario.Applications.Perseus.Views;component/Images/ImageLayerIcon.png";
        }

        private void ImageLayerBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change in IsAligned flips NeedsAlignement and may change the icon, so both are
            // raised together.
            if (e.PropertyName == "IsAligned")
            {
                this.OnPropertyChanged("NeedsAlignement");
                this.OnPropertyChanged("CanClearAlignment");
                this.SetLayerIcon();
            }
            else if (e.PropertyName == "NeedsAlignement")
            {
                this.SetLayerIcon();
            }
        }

        #endregion

        #region Public Methods
        public override void Refresh()
        {
            base.Refresh(); 
            // Clearing is offered only when there is at least one transform to undo and a single
            // layer is selected; with an empty history it stays disabled.
            this.CanClearAlignment = ImageLayerBase.TransformHistory.Count > 0 && !LayerControlViewModel.IsMultiSelect;
            // CanAlign follows the panel-wide align switch only, not this layer's own state.
            this.CanAlign = LayerControlViewModel.AlignEnabled;
        }

        private void ClearAlignment()
        {
            // Emptying the history is what clears the alignment; CanClearAlignment is recomputed
            // on the next Refresh, not here.
            this.ImageLayerBase.TransformHistory.Clear();
        }
        #endregion

        #region Bindable Properties
        /// <summary>
        /// Gets if the current image layer needs to be aligned.
        /// </summary>
        public bool NeedsAlignement
        {
            get
            {
                return ImageLayerBase.IsAligned == false;
            }
        }

        /// <summary>
        /// Gets or sets if the current image layer can have its alignment cleared or not.
        /// </summary>
        public bool CanClearAlignment
        {
            get
            {
                return canClearAlignment;
            }

            set
            {
                if (canClearAlignment != value)
                {
                    canClearAlignment = value;
                    this.OnPropertyChanged("CanClearAlignment");
                }
            }
        }

        /// <summary>
        /// Gets if the current image layer can be deleted or not.
        /// </summary>
        public bool CanDelete
        {
            get
            {
                return true; // always true since this layer is inside a group
            }
        }

        /// <summary>
        /// Gets or sets if the current image layer can be aligned or not.
        /// </summary>
        public bool CanAlign
        {
            get
            {
                return canAlign;
            }

            set
            {
                if (canAlign != value)
                {
                    canAlign = value;
                    this.OnPropertyChanged("CanAlign");
                }
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Gets the align command.
        /// </summary>
        public ICommand AlignCommand
        {
            get
            {
                if (alignCommand == null)
                {
                    // The command parameter must be a string for AlignCommandParameters.Parse; a
                    // non-string parameter throws InvalidCastException.
                    alignCommand = new RelayCommand(param => this.Align(AlignCommandParameters.Parse((string)param)));
                }
                return alignCommand;
            }
        }

        /// <summary>
        /// Gets the clear alignment command.
        /// </summary>
        public ICommand ClearAlignmentCommand
        {
            get
            {
                if (clearAlignmentCommand == null)
                {
                    clearAlignmentCommand = new RelayCommand(param => this.ClearAlignment());
                }
                return clearAlignmentCommand;
            }
        }

        /// <summary>
        /// Gets the delete command.
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new RelayCommand(param => this.Delete());
                }
                return deleteCommand;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Delete this layer.
        /// </summary>
        public void Delete()
        {
            // With several layers selected, the panel removes the whole selection and this layer's
            // own CanRemove check is skipped.
            if (LayerControlViewModel.IsMultiSelect)
            {
                this.LayerControlViewModel.RemoveMultiSelectedLayers();
                return;
            }
            // A single layer is removed only when the panel allows it; otherwise the call does
            // nothing.
            if (LayerControlViewModel.CanRemove(this))
            {
                LayerControlViewModel.RemoveLayer(this);
            }
        }

        /// <summary>
        /// Align an image layer.
        /// </summary>
        /// <param name="parameters">How the alignment should happen.</param>
        public void Align(AlignCommandParameters parameters)
        {
            // Aligns the whole current selection, not only this layer.
            this.LayerControlViewModel.AlignSelectedLayers(parameters);
        }

        #endregion

    }
}
