/*
 * Backs the holder entry in the layer manager with the placed holder's name, maker data, sample
 * areas and local offset and calibration commands. SetHolder replaces the holder, rebuilds the
 * numbered sample area view models, moves the CalibratedChanged subscription to the new holder and
 * raises notifications for the derived properties. UpdateState sets which commands are enabled. It
 * runs at construction, on a holder change, on a calibration change, when
 * HolderAlignmentInProgress changes and after each confirmation dialog. Sample area clicks and the
 * sample areas' CenterView events both lead to CenterOnSample, which centers the main viewer on
 * that area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.BaseExceptions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.IPC;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Common.Types.Geometry;
using Rendario.Common.Functions;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Provides the data required by the <see cref="Rendario.Applications.Perseus.Views.HolderLayerView"/>
    /// </summary>
    public class HolderLayerViewModel : ViewModelBase
    {
        private HolderLayer holderLayer;
        private readonly MainWindowViewModel mainWindowViewModel;
        private ILicenseManager licenseManager;
        private List<SampleAreaViewModel> sampleAreas;
        /// <summary>
        /// Backing fields for the command properties below; each one is created on first read.
        /// </summary>
        public RelayCommand saveLocalOffsetCommand;
        public RelayCommand clearLocalOffsetCommand;
        public RelayCommand clearLocalCalibrationCommand;
        public RelayCommand fiducialListCommand;
        private ICommand sampleAreaClickedCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="HolderLayerViewModel"/> class
        /// </summary>
        /// <param name="application">The current perseus appllication</param>
        /// <param name="mainWindowViewModel">The main window view model</param>
        public HolderLayerViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            Application = application;
            this.holderLayer = null;
            this.mainWindowViewModel = mainWindowViewModel;
            mainWindowViewModel.PropertyChanged += new PropertyChangedEventHandler(mainWindowViewModel_PropertyChanged);
            // With no holder set yet, this enables none of the three commands.
            this.UpdateState();
        }
        private void mainWindowViewModel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
{
	
            // Starting or ending a holder alignment changes whether the clear commands may run.
            if (e.PropertyName == "HolderAlignmentInProgress")
            {
                Asynchronize(UpdateState);
            }

}
        public IPerseusApplication Application { get; private set; }

        private ILicenseManager LicenseManager
        {
            get
            {
                if (this.licenseManager == null)
                {
                    // Resolved on first use from the application's service container and then
                    // kept.
                    this.licenseManager = this.Application.ServiceContainer.GetService<Rendario.Applications.Perseus.Plugin.Interfaces.Services.ILicenseManager>();
                }

                return this.licenseManager;
            }
        }

        #region Methods

        /// <summary>
        /// Clearing applies only when no alignment is running and the holder has the calibration or
        /// offset in question; saving the offset needs a holder.
        /// </summary>
        private void UpdateState()
        {
            this.SaveLocalOffsetCommand.SetCanExecute(this.holderLayer != null);
            // Both clear commands also need that no holder alignment is running; only saving is
            // allowed during one.
            this.ClearLocalCalibrationCommand.SetCanExecute(!this.mainWindowViewModel.HolderAlignmentInProgress && this.holderLayer != null && this.holderLayer.Calibrated);
            this.ClearLocalOffsetCommand.SetCanExecute(!this.mainWindowViewModel.HolderAlignmentInProgress && this.holderLayer != null && this.holderLayer.LocalOffsetAvailable);
        }
        public void SetHolder(HolderLayer holder)
        {
            if (this.holderLayer != null)
            {
                // Removing a new delegate works because delegate equality compares target and
                // method, so the old holder stops reaching this view model.
                this.holderLayer.CalibratedChanged -= new EventHandler<EventArgs>(holder_CalibratedChanged);
            }

            this.holderLayer = holder;
            if (this.holderLayer!= null)
            {
                // Sample areas are numbered from 1 in definition order; three definitions get 1, 2
                // and 3.
                int counter = 1;
                List<SampleAreaViewModel> sampleAreaViewModels = new List<SampleAreaViewModel>();
                foreach (var definiton in this.holderLayer.HolderDefinition.SampleAreaDefinitons)
                {      
                    SampleAreaViewModel sampleAreaViewModel = new SampleAreaViewModel(
                        this.Application,
                        this.mainWindowViewModel,
                        this.holderLayer,
                        definiton,
                        counter);

                    // A sample area can ask for centering by itself, which leads to the same
                    // CenterOnSample as SampleAreaClickedCommand.
                    sampleAreaViewModel.CenterView += CenterOnSample;
                    sampleAreaViewModels.Add(sampleAreaViewModel);
                    counter++;
                }

                // A freshly built list is a new reference, so the SampleAreas setter always
                // announces it.
                this.SampleAreas = sampleAreaViewModels;
                // Subscribed on the new holder so that a change to its calibration refreshes
                // command enablement.
                holder.CalibratedChanged += new EventHandler<EventArgs>(holder_CalibratedChanged);
            }
            else
            {
                // Without a holder there are no sample areas to show.
                this.SampleAreas = null;
            }

            // Every holder-derived property the view binds to is re-announced, since each one
            // reads the replaced holderLayer.
            this.OnPropertyChanged("DisplayName");
            this.OnPropertyChanged("Manufacturer");
            this.OnPropertyChanged("MfrPartNumber");
            this.OnPropertyChanged("VersionNumber");
            this.OnPropertyChanged("VectorGraphics");
            this.OnPropertyChanged("SampleAreasVisible");
            this.OnPropertyChanged("HolderDefinition");

            // Runs at the end, once holderLayer already points at the new holder, so the commands
            // match it.
            this.UpdateState();
        }

        void holder_CalibratedChanged(object sender, EventArgs e)
        {
            // Passed to Asynchronize so UpdateState runs through the same path as the
            // alignment-progress handler.
            Asynchronize(this.UpdateState);
        }
        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets the display name for the holder
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (this.holderLayer != null)
                {
                    return this.holderLayer.DisplayName;
                }
                else
                {
                    return string.Empty;
                }
            }

        }

        /// <summary>
        /// The header that will present on this layer group header in perseus main window Layer Manager
        /// </summary>
        public string LayerHeader
        {
            get
            {
                return "Holder";
            }
        }

        /// <summary>
        /// Gets the manufacturer of the holder
        /// </summary>
        public string Manufacturer
        {
            get
            {
                if (this.holderLayer != null)
                {
                    // if the manufacturer string is null or empty
                    if (string.IsNullOrEmpty(this.holderLayer.HolderDefinition.Manufacturer))
                    {
                        // A dash is shown for a missing manufacturer, while an empty string means
                        // no holder is set at all.
                        return "-";
                    }

                    return this.holderLayer.HolderDefinition.Manufacturer;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the manufacturer part number of the holder
        /// </summary>
        public string MfrPartNumber
        {
            get
            {
                if (this.holderLayer != null)
                {
                    // if the manufacturer part number string is null or empty
                    if (string.IsNullOrEmpty(this.holderLayer.HolderDefinition.MfrPartNumber))
                    {
                        return "-";
                    }

                    return this.holderLayer.HolderDefinition.MfrPartNumber;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the version number of the holder
        /// </summary>
        public string VersionNumber
        {
            get
            {
                if (this.holderLayer != null)
                {
                    // if the version number string is null or empty
                    if (string.IsNullOrEmpty(this.holderLayer.HolderDefinition.VersionNumber))
                    {
                        return "-";
                    }

                    return this.holderLayer.HolderDefinition.VersionNumber;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public List<SampleAreaViewModel> SampleAreas
        {
            get
            {
                return this.sampleAreas;
            }
            set
            {
                // Compares references only, so assigning the same list instance again raises
                // nothing.
                if (this.sampleAreas != value)
                {
                    this.sampleAreas = value;
                    this.OnPropertyChanged("SampleAreas");
                }
            }
        }

        public bool SampleAreasVisible
        {
            get
            {
              // False both with no holder and with a holder that defines no sample areas.
              return (this.SampleAreas != null && this.SampleAreas.Count > 0);
            }
        }

        public string State
        {
            get
            {
                if (this.holderLayer != null)
                {
                    // Reports "Initialized" or "Placed" depending on the holder's fiducials, and
                    // "N/A" when no holder is set.
                    if (this.holderLayer.FiducialInitialized)
                    {
                        return "Initialized";
                    }
                    else
                    {
                        return "Placed";
                    }
                }
                else
                {
                    return "N/A";
                }
            }
        }

        public Rendario.Applications.Perseus.HolderManager.HolderDefinition HolderDefinition
        {
            get
            {
                if (this.holderLayer == null)
                {
                    return null;
                }
                else
                {
                    return this.holderLayer.HolderDefinition;
                }
            }
        }

        public bool HolderControlsVisible
        {
            
            get 
            {
                // Holder controls are shown only when the Premium licensing option is licensed.
                return LicenseManager.IsLicensed(LicensingOption.Premium);
            }
        }


        /// <summary>
        /// Gets the save local offset command
        /// </summary>
        public RelayCommand SaveLocalOffsetCommand
        {
            get
            {
                if (this.saveLocalOffsetCommand == null)
                {
                    this.saveLocalOffsetCommand = new RelayCommand((param) =>
                    {
                        this.SaveHolderOffset();
                    });
                }

                return this.saveLocalOffsetCommand;
            }
        }

        /// <summary>
        /// Gets the clear local offset command
        /// </summary>
        public RelayCommand ClearLocalOffsetCommand
        {
            get
            {
                if (this.clearLocalOffsetCommand == null)
                {
                    this.clearLocalOffsetCommand = new RelayCommand((param) =>
                    {
                        this.ClearHolderOffset();
                    });
                }

                return this.clearLocalOffsetCommand;
            }
        }

          /// <summary>
        /// Gets the clear local calibration command
        /// </summary>
        public RelayCommand ClearLocalCalibrationCommand
        {
            get
            {
                if (this.clearLocalCalibrationCommand == null)
                {
                    this.clearLocalCalibrationCommand = new RelayCommand((param) =>
                    {
                        this.ClearHolderCalibration();
                    });
                }

                return this.clearLocalCalibrationCommand;
            }
        }

          /// <summary>
        /// Gets the fiducial list command
        /// </summary>
        public RelayCommand FiducialListCommand
        {
            get
            {
                if (this.fiducialListCommand == null)
                {
                    this.fiducialListCommand = new RelayCommand((param) =>
                    {
                        this.ShowFiducialList();
                    });
                }

                return this.fiducialListCommand;
            }
        }

        public ICommand SampleAreaClickedCommand
        {
            get
            {
                if (sampleAreaClickedCommand == null)
                {
                    this.sampleAreaClickedCommand = new RelayCommand(
                        (param) =>
                        {
                            // A parameter that is not a SampleAreaViewModel becomes null, and
                            // CenterOnSample then does nothing.
                            this.CenterOnSample(param as SampleAreaViewModel);
                        });
                }
                return sampleAreaClickedCommand;
            }
        }

        #endregion Properties

        #region Private Methods
        private void CenterOnSample(SampleAreaViewModel sampleArea)
        {
            try
            {
                if (sampleArea != null && sampleArea.SampleArea != null)
                {
                    // The sample area's location is used as the top-left corner and its shape as
                    // the size of the rectangle to center on.
                    FovRectangle fov = FovRectangle.FromTopLeft(sampleArea.SampleArea.Location, sampleArea.SampleArea.Shape.ToSizeLength());
                    this.mainWindowViewModel.ViewerControlViewModel.CenterOn(fov, this.holderLayer.HolderOutline);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed centering does not escape the
                // click command or the CenterView event.
                Logging.Log.WriteException("Error trying to center on a holder sample area", "InternalError", "HolderLayerViewModel", ex);
            }
        }

        private void ShowFiducialList()
        {
            //// Show HolderAlignmentView
            if (this.mainWindowViewModel.HolderAlignmentViewModel != null)
            {
                this.mainWindowViewModel.HolderAlignmentViewModel.ShowFiducialList();
            }
        }
        #endregion Private Methods

        #region Private Methods
        private void ClearHolderCalibration()
        {
            // Anything other than a Yes answer leaves the calibration in place.
            ShowMessageResult messagePopupResult = ShowMessageResult.No;

            // The text warns that the reset applies to every project on this machine that uses the
            // holder, not only to the open one.
            messagePopupResult = ShowMessage(string.Format("You are about to reset acquisition parameters for '{0}' holder.\r\nThis would affect all projects on this machine which use this holder.\r\nDo you want to reset the parameters?", this.holderLayer.HolderDefinition.Name), "Reset acquisition parameters", ShowMessageButtons.YesNo, ShowMessageImage.Question);

            if (messagePopupResult == ShowMessageResult.Yes && this.holderLayer != null)
            {
                // Only the holder's stored local calibration is deleted; the UpdateState below
                // then re-reads Calibrated to enable or disable the clear command.
                this.holderLayer.DeleteLocalCalibration();
            }

            this.UpdateState();
        }

        private void SaveHolderOffset()
        {
            ShowMessageResult messagePopupResult = ShowMessageResult.No;
            messagePopupResult = ShowMessage(string.Format("You are about to save holder alignment for '{0}' holder.\r\nThis would affect all projects on this machine which use this holder.\r\nDo you want to save the alignment?", this.holderLayer.HolderDefinition.Name), "Save holder alignment", ShowMessageButtons.YesNo, ShowMessageImage.Question);

            // The holder is checked again after the dialog, so the offset is saved only if it is
            // still set and the user answered Yes.
            if (messagePopupResult == ShowMessageResult.Yes && this.holderLayer != null)
            {
                this.holderLayer.SaveLocalOffset();
            }

            // Saving can make a local offset available, which is what enables
            // ClearLocalOffsetCommand.
            this.UpdateState();
        }

        private void ClearHolderOffset()
        {
            ShowMessageResult messagePopupResult = ShowMessageResult.No;
            messagePopupResult = ShowMessage(string.Format("You are about to clear holder alignment for '{0}' holder.\r\nThis would affect all projects on this machine which use this holder.\r\nDo you want to clear the alignment?", this.holderLayer.HolderDefinition.Name), "Clear holder alignment", ShowMessageButtons.YesNo, ShowMessageImage.Question);

            if (messagePopupResult == ShowMessageResult.Yes && this.holderLayer != null)
            {
                // Deleting the offset affects every project on this machine that uses this holder,
                // as the dialog says.
                this.holderLayer.DeleteLocalOffset();
            }

            // Runs whatever the answer was, so LocalOffsetAvailable is read again after the
            // choice.
            this.UpdateState();
        }
        #endregion Private Methods
    }
}
