/*
 * Shows the stage position and rotation of the active microscope and lets the UI request a new
 * rotation. The position is read once in the constructor and then replaced by each
 * position-changed event, which also refreshes the angle. Setting the angle only sends a move
 * request and leaves the stored position to that event. Lock, connection and rotation-capability
 * events re-announce StageRotationEnabled; without a microscope manager the position stays at its
 * default and nothing is subscribed.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.SAL;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class StagePositionViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainViewModel;
        private readonly ISystemLockService systemLockService;

        private Position currentStagePosition;

        public StagePositionViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            this.application = application;
            this.mainViewModel = mainViewModel;

            systemLockService = application.ServiceContainer.GetService<ISystemLockService>();

            if (application.ActiveMicroscopeManager != null)
            {
                //Record current position:
                currentStagePosition = application.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();

                //Listen for potential changes:
                application.ActiveMicroscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
                application.ActiveMicroscopeManager.CurrentStagePositionChanged += MicroscopeManager_CurrentStagePositionChanged;
                systemLockService.IsLockedChanged += systemLockedService_IsLockedChanged;
                application.ActiveMicroscopeManager.CanRotateStageChanged += ActiveMicroscopeManager_CanRotateStageChanged;
            }
            else
            {
                currentStagePosition = default(Position);
            }
        }

        private void ActiveMicroscopeManager_CanRotateStageChanged(object sender, EventArgs<bool> e)
        {
            OnPropertyChanged("StageRotationEnabled");
        }

        void systemLockedService_IsLockedChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("StageRotationEnabled");
        }

        void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("StageRotationEnabled");
        }

        void MicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            CurrentStagePosition = e.NewPosition.ToSalPosition();
        }

        public Position CurrentStagePosition
        {
            get
            {
                return currentStagePosition;
            }
            set
            {
                // Any change announces both this property and CurrentStageAngle, which is derived
                // from it.
                if (currentStagePosition != value)
                {
                    currentStagePosition = value;
                    OnPropertyChanged("CurrentStagePosition");
                    OnPropertyChanged("CurrentStageAngle");
                }
            }
        }

        public Angle CurrentStageAngle
        {
            get
            {
                var currentPosition = CurrentStagePosition;
                // Empty when the position carries no rotation value.
                if (currentPosition.HasR)
                {
                    return CurrentStagePosition.R;
                }
                else
                {
                    return Angle.Empty;
                }
            }
            set
            {
                //Only need to drive the stage if we were told to do so:
                if ((!currentStagePosition.HasR || currentStagePosition.R != value) && value != null)
                {
                    // A null value, or the angle the stage already has, is ignored. Otherwise the
                    // getter keeps returning the old angle until the stage reports its new
                    // position.
                    if (application.ActiveMicroscopeManager != null)
                    {
                        //Only R is specified so that FOCUS is never driven:
                        Position newPosition = new Position(null, null, null, value, null);

                        // The resulting position comes back through the position-changed handler,
                        // not through this setter.
                        application.ActiveMicroscopeManager.MoveToAsync(this, newPosition.ToBase());
                    }
                }
            }
        }

        public bool StageRotationEnabled
        {
            get
            {
                // All three conditions must hold: a microscope manager, an unlocked system and a
                // stage that can rotate at the moment.
                return application.ActiveMicroscopeManager != null && !systemLockService.IsLocked && application.ActiveMicroscopeManager.CanRotateStage;
            }
        }

        public bool StageRotationSupported
        {
            get
            {
                return application.ActiveMicroscopeManager != null && application.ActiveMicroscopeManager.IsStageRotationSupported;
            }
        }
    }
}
