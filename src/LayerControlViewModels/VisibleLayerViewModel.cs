/*
 * Layer-control entry for layers that implement IVisibleLayer, adding a drive-to command and its
 * enabled flag on top of LayerViewModelBase.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using System.Windows.Input;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Project;

    public class VisibleLayerViewModel : LayerViewModelBase
    {
        private bool driveToEnabled;
        private ICommand driveToCommand;

        public VisibleLayerViewModel(LayerControlViewModel layerControlViewModel, IVisibleLayer layer)
            : base(layerControlViewModel, layer)
        {
        }

        public override void Refresh()
        {
            base.Refresh();
            // The cast holds because this class's constructor accepts only an IVisibleLayer, and
            // Layer's setter is private to the base, which assigns it only in its constructor.
            DriveToEnabled = LayerControlViewModel.CanDriveTo((IVisibleLayer)Layer);
        }

        #region DriveTo
        public bool DriveToEnabled
        {
            get { return driveToEnabled; }
            set
            {
                if (driveToEnabled != value)
                {
                    driveToEnabled = value;
                    OnPropertyChanged("DriveToEnabled");
                }
            }
        }

        public ICommand DriveToCommand
        {
            get
            {
                if (driveToCommand == null)
                {
                    // The command is created on first access and cached. Its parameter is ignored,
                    // and DriveToEnabled is kept separately by Refresh.
                    driveToCommand = new RelayCommand(param => DriveTo());
                }
                return driveToCommand;
            }
        }

        private void DriveTo()
        {
            LayerControlViewModel.DriveTo((IVisibleLayer)Layer);
        }

        #endregion
    }
}
