/*
 * Keeps the microscope's scan rotation angle, the viewer's rotation and the bound UI in step. An
 * angle set from the UI is normalised to within one turn, clamped to the scan rotation limits and
 * written to the scan rotation service. An angle reported by that service goes through the same
 * setter with a flag set, so it is not written back. When LinkWithViewer is on, the angle and
 * limits are also pushed into the viewer, and viewer rotation changes flow back into the scan
 * angle. Lock, connection, capability and limit events only raise notifications or refresh the
 * limits.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.SAL;
using Rendario.Types;
using Math = System.Math;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ScanRotationViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainViewModel;
        private readonly ISystemLockService systemLockService;
        private readonly IViewerSettings viewerSettings;

        private readonly IScanRotation scanRotationManager;
        private readonly ViewerControlViewModel viewerViewModel;

        /// <summary>
        /// True only while a service-reported angle is being applied; the setter reads it to skip
        /// writing that angle back to the service, which would echo the change.
        /// </summary>
        private volatile bool inScanRotationEventHandler;

        private Angle scanRotationAngle;
        private bool linkWithViewer;
        /// <summary>
        /// Starts without bounds and is replaced by the service's limits in the constructor when
        /// the scan rotation service exists.
        /// </summary>
        private Limits<Angle> scanRotationLimits = new Limits<Angle>(null, null);
        private RelayCommand rotateViewerCommand;

        private bool use360ScanRotationFormat;

        public ScanRotationViewModel(IPerseusApplication application, ViewerControlViewModel viewerViewModel, MainWindowViewModel mainViewModel)
        {
            this.application = application;
            this.viewerViewModel = viewerViewModel;
            this.mainViewModel = mainViewModel;

            // Settings and the viewer are listened to in every case. Lock and connection events
            // are subscribed only when a microscope manager exists, and scan rotation events only
            // when the plugin provides the service.
            systemLockService = application.ServiceContainer.GetService<ISystemLockService>();
            viewerSettings = application.ServiceContainer.GetService<IConfigurationManager>().GetSettings<IViewerSettings>();
            Use360ScanRotationFormat = viewerSettings.Use360ScanRotationFormat;
            viewerSettings.PropertyChanged += viewerSettings_PropertyChanged;

            viewerViewModel.PropertyChanged += viewerViewModel_PropertyChanged;
            
            if (application.ActiveMicroscopeManager != null)
            {
                application.ActiveMicroscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
                systemLockService.IsLockedChanged += systemLockedService_IsLockedChanged;
            }

            scanRotationManager = application.PluginContainer.GetService<IScanRotation>();
            if (scanRotationManager != null)
            {
                scanRotationManager.ScanRotationAngleChanged += scanRotationManager_ScanRotationAngleChanged;
                scanRotationManager.CanSetScanRotationChanged += scanRotationManager_CanSetScanRotationChanged;
                scanRotationManager.ScanRotationLimitsChanged += scanRotationManager_ScanRotationLimitsChanged;

                // Limits are set before the angle, so the first angle is clamped against the
                // service's bounds.
                ScanRotationLimits = new Limits<Angle>(scanRotationManager.ScanRotationLimits.Min.ToRendarioType(), scanRotationManager.ScanRotationLimits.Max.ToRendarioType());
                ScanRotationAngle = scanRotationManager.ScanRotationAngle.ToRendarioType();
            }
            else
            {
                // Without the service the field is set directly, skipping the setter, so nothing
                // is clamped, written or announced.
                scanRotationAngle = Angle.Empty;
            }
        }

        #region Public Properties

        public Angle ScanRotationAngle
        {
            get
            {
                return scanRotationAngle;
            }
            set
            {
                //Coerce the system's angle into something that's allowed:
                Angle requestedAngle = FitToLimits(value);

                // The comparison uses the clamped angle, so a request that clamps to the current
                // value does nothing and raises no notification. For example, with a maximum of
                // 90° and a current angle of 90°, setting 120° ends here.
                if (scanRotationAngle != requestedAngle)
                {
                    // The viewer, the warning flag and PropertyChanged are only reached once the
                    // service has accepted the angle.
                    Angle appliedAngle = scanRotationAngle;
                    scanRotationAngle = requestedAngle;
                   
                    if (!inScanRotationEventHandler)
                    {
                        //Might throw an exception; the field then keeps the angle last applied:
                        try
                        {
                            scanRotationManager.ScanRotationAngle = requestedAngle.ToBase();
                        }
                        catch
                        {
                            scanRotationAngle = appliedAngle;
                            throw;
                        }
                    }
                    // When linked, the viewer follows the stored clamped angle, not the raw
                    // requested one.
                    if (LinkWithViewer)
                    {
                        viewerViewModel.RotateView(scanRotationAngle);
                    }
                    UpdateWarningState();
                    OnPropertyChanged("ScanRotationAngle");
                }
            }
        }

        public bool LinkWithViewer
        {
            get
            {
                return linkWithViewer;
            }
            set
            {
                // Turning the link on hands the scan limits to the viewer and rotates it to the
                // scan angle. Turning it off removes the viewer limits by passing nulls.
                if (linkWithViewer != value)
                {
                    linkWithViewer = value;

                    if (linkWithViewer)
                    {
                        viewerViewModel.SetViewerRotationLimits(ScanRotationLimits.Min, ScanRotationLimits.Max);
                        viewerViewModel.RotateView(scanRotationAngle);
                    }
                    else
                    {
                        viewerViewModel.SetViewerRotationLimits(null, null);
                    }

                    UpdateWarningState();
                    OnPropertyChanged("LinkWithViewer");
                }
            }
        }

        public Limits<Angle> ScanRotationLimits
        {
            get
            {
                return scanRotationLimits;
            }
            private set
            {
                // A new limits object with the same bounds changes nothing, so limit events
                // without a real change raise no notification.
                if (scanRotationLimits.Min != value.Min || scanRotationLimits.Max != value.Max)
                {
                    scanRotationLimits = value;
                    if (LinkWithViewer)
                    {
                        viewerViewModel.SetViewerRotationLimits(scanRotationLimits.Min, scanRotationLimits.Max);
                    }
                    OnPropertyChanged("ScanRotationLimits");
                }
            }
        }

        public bool WarnForAngleDifference
        {
            get
            {
                // Compares in degrees with a tolerance of 0.01. A viewer at 10.00° and a scan
                // angle of 10.02° gives true; 10.005° gives false.
                return Math.Abs(viewerViewModel.ViewerRotation.GetValue(AngleUnit.Degrees) - ScanRotationAngle.GetValue(AngleUnit.Degrees)) > 0.01;
            }
        }

        public bool ScanRotationEnabled
        {
            get
            {
                // Needs the service, its permission to set the angle and an unlocked system. The
                // lock, connection and capability handlers raise a notification for this property.
                return scanRotationManager != null && scanRotationManager.CanSetScanRotation && !systemLockService.IsLocked;
            }
        }

        public bool ScanRotationSupported
        {
            get
            {
                return scanRotationManager != null && scanRotationManager.IsScanRotationSupported;
            }
        }

        #endregion

        public RelayCommand RotateViewerCommand
        {
            get
            {
                if (rotateViewerCommand == null)
                {
                    // Copies the scan angle into the viewer, the opposite direction from the link,
                    // whether or not the link is on.
                    rotateViewerCommand = new RelayCommand(param => viewerViewModel.ViewerRotation = ScanRotationAngle);
                }
                return rotateViewerCommand;
            }
        }

        public bool Use360ScanRotationFormat
        {
            get
            {
                return use360ScanRotationFormat;
            }
            set
            {
                if (use360ScanRotationFormat != value)
                {
                    use360ScanRotationFormat = value;
                    OnPropertyChanged("Use360ScanRotationFormat");
                }
            }
        }

        private void viewerSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Use360ScanRotationFormat")
            {
                Use360ScanRotationFormat = viewerSettings.Use360ScanRotationFormat;
            }
        }

        void scanRotationManager_ScanRotationLimitsChanged(object sender, EventArgs e)
        {
            ScanRotationLimits = new Limits<Angle>(scanRotationManager.ScanRotationLimits.Min.ToRendarioType(), scanRotationManager.ScanRotationLimits.Max.ToRendarioType());
        }

        void viewerViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only viewer rotation changes matter. The warning is refreshed even when the link is
            // off, since the two angles can then drift apart.
            if(e.PropertyName == "ViewerRotation")
            {
                UpdateAngle(viewerViewModel.ViewerRotation);
                UpdateWarningState();
            }
        }

        private void scanRotationManager_CanSetScanRotationChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("ScanRotationEnabled");
        }

        //Update the UI when the scope's angle changes:
        void scanRotationManager_ScanRotationAngleChanged(object sender, EventArgs e)
        {
            // The flag is cleared in finally, so a failure in the setter cannot stop later UI
            // changes from reaching the service.
            try
            {
                inScanRotationEventHandler = true;
                ScanRotationAngle = scanRotationManager.ScanRotationAngle.ToRendarioType();
            }
            finally
            {
                inScanRotationEventHandler = false;
            }
        }

        void systemLockedService_IsLockedChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("ScanRotationEnabled");
        }

        void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("ScanRotationEnabled");
            UpdateWarningState();
        }

        private void UpdateWarningState()
        {
            OnPropertyChanged("WarnForAngleDifference");
        }

        /// <summary>
        /// The link is dropped first when scan rotation cannot be set, which also clears the viewer
        /// limits. Only a link that survives copies the viewer angle into the scan angle; a repeat
        /// of the same angle stops at the setter's equality check.
        /// </summary>
        private void UpdateAngle(Angle newScanRotationAngle)
        {
            //Can't link when scan rotation can't be changed:
            LinkWithViewer = LinkWithViewer && ScanRotationEnabled;
            if (LinkWithViewer)
            {
                ScanRotationAngle = newScanRotationAngle;
            }
        }

        private Angle FitToLimits(Angle angle)
        {
            // Normalises, then clamps. With limits of -180° to 180°, 370° becomes 10° and stays;
            // with limits of 0° to 90°, 200° is returned as 90°.
            Angle angleToUse = NormaliseAngle(angle);

            if (angleToUse < ScanRotationLimits.Min)
            {
                return ScanRotationLimits.Min;
            }
            else if (angleToUse > ScanRotationLimits.Max)
            {
                return ScanRotationLimits.Max;
            }
            else
            {
                return angleToUse;
            }
        }

        private Angle NormaliseAngle(Angle angle)
        {
            // The remainder keeps the sign of the input, so -370° becomes -10° and 720° becomes
            // 0°; results lie strictly between -360° and 360°.
            return new Angle(angle.GetValue(AngleUnit.Degrees) % 360, AngleUnit.Degrees);
        }
    }
}
