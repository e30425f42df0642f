using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>
    /// A microscope as the program drives it: connection, stage and field of view. An axis left
    /// null in a target position stays where it is.
    /// </summary>
    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }

        string MicroscopeModel { get; }

        System.Version MicroscopeVersion { get; }

        bool IsConnected { get; }

        event EventHandler IsConnectedChanged;

        MicroscopeConnectionState ConnectionState { get; }

        event EventHandler ConnectionStateChanged;

        ObservableCollection<MicroscopeMessage> StatusList { get; }

        Position CurrentStagePosition { get; }

        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        bool IsStageMoving { get; }

        event EventHandler IsStageMovingChanged;

        bool IsStageRotationSupported { get; }

        bool CanRotateStage { get; }

        event EventHandler<EventArgs<bool>> CanRotateStageChanged;

        /// <summary>Moves the stage and returns once it has arrived.</summary>
        void MoveTo(object sender, Position target);

        /// <summary>Starts a stage move; the task completes when the stage has arrived.</summary>
        Task MoveToAsync(object sender, Position target);

        /// <summary>The area the microscope images now; a fresh copy on every read.</summary>
        IFovRectangle CurrentFov { get; }

        /// <summary>Horizontal field width of the image.</summary>
        Length Hfw { get; set; }

        event EventHandler<HfwChangedEventArgs> HfwChanged;
    }
}
