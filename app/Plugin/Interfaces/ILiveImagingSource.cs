using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A camera that, once started, delivers frames until it is stopped.</summary>
    public interface ILiveImagingSource
    {
        bool IsRunning { get; }

        event EventHandler<EventArgs<bool>> IsRunningChanged;

        void Start();

        void Stop();

        /// <summary>Raised on the camera's thread.</summary>
        event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;

        /// <summary>Display grey range as fractions 0..1 of the pixel range.</summary>
        double MinPixelFloat { get; set; }

        double MaxPixelFloat { get; set; }

        event EventHandler<EventArgs<double>> MinPixelFloatChanged;

        event EventHandler<EventArgs<double>> MaxPixelFloatChanged;

        double Gamma { get; set; }

        double DefaultGamma { get; }

        event EventHandler<EventArgs<double>> GammaChanged;

        event EventHandler<EventArgs<double>> DefaultGammaChanged;

        Length Focus { get; }

        event EventHandler<EventArgs<Length>> FocusChanged;

        void AutoFocus();

        void StepFocusUp();

        void StepFocusDown();

        /// <summary>Moves the stage so that the given pixel of the live image comes to its centre.</summary>
        void MoveWithinImage(System.Drawing.Point pixel);
    }
}
