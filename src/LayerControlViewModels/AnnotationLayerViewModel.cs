/*
 * View model for an annotation layer in the layer control. It adds a delete command and a
 * DeleteEnabled flag mirrored from the control. It licenses drag and drop under the points-mode
 * option instead of the base option.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Project;
    using System.Windows.Input;

    public class AnnotationLayerViewModel : VisibleLayerViewModel
    {
        private ICommand deleteCommand;
        private bool deleteEnabled;

        public AnnotationLayer AnnotationLayer { get; private set; }

        public AnnotationLayerViewModel(LayerControlViewModel layerControlViewModel, AnnotationLayer layer)
            : base(layerControlViewModel, layer)
        {
            this.AnnotationLayer = layer;
            // Refresh is called here because the base constructor does not call it, so the flags
            // are set as soon as the entry is created.
            Refresh();
        }

        /// <summary>
        /// This is called from the base constructor, before AnnotationLayer is assigned; it returns
        /// a constant path, so it reads no field of this class.
        /// </summary>
        protected override string GetDefaultLayerIcon(ILayer layer)
        {
            return "/Rendario.Applications.Perseus.Views;component/Images/AnnotationLayerIcon.png";
        }

        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new RelayCommand(param => Delete());
                }
                return deleteCommand;
            }
        }

        public void Delete()
        {
            // No layer is passed, so the removal acts on whatever the layer control currently has
            // selected.
            LayerControlViewModel.RemoveSelectedLayers();
        }

        public bool DeleteEnabled
        {
            get { return deleteEnabled; }
            set
            {
                if (deleteEnabled != value)
                {
                    deleteEnabled = value;
                    OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        public override void Refresh()
        {
            base.Refresh();
            // The base flags are computed first, and DeleteEnabled then copies the control's
            // RemoveEnabled.
            DeleteEnabled = LayerControlViewModel.RemoveEnabled;
        }

        public override bool IsLicensed(ILicenseManager licenseManager)
        {
            return licenseManager.IsLicensed(LicensingOption.PointsMode);
        }
    }
}
