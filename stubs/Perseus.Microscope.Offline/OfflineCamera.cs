// Stands in for the microscope's live camera: once started it renders a 16-bit frame of the
// simulated sample (12 significant bits) on a timer thread and hands it out until stopped.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class OfflineCamera : ILiveImagingSource
    {
        private readonly OfflineMicroscope microscope;
        private readonly object sync = new object();
        private System.Threading.Timer frameTimer;
        private bool running;
        private double minPixelFloat, maxPixelFloat = 1, gamma = 1;

        public OfflineCamera(OfflineMicroscope microscope)
        {
            this.microscope = microscope;
        }

        public event EventHandler<EventArgs<bool>> IsRunningChanged;
        public event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;
        public event EventHandler<EventArgs<double>> MinPixelFloatChanged;
        public event EventHandler<EventArgs<double>> MaxPixelFloatChanged;
        public event EventHandler<EventArgs<double>> GammaChanged;
        public event EventHandler<EventArgs<double>> DefaultGammaChanged;

        public event EventHandler<EventArgs<Length>> FocusChanged
        {
            add { microscope.FocusChanged += value; }
            remove { microscope.FocusChanged -= value; }
        }

        /// <summary>Time between frames.</summary>
        public int FrameIntervalMilliseconds { get; set; } = 100;

        public bool IsRunning => running;

        public void Start()
        {
            lock (sync)
            {
                if (running)
                    return;
                if (!microscope.IsConnected)
                    throw new InvalidOperationException("The camera cannot start while the microscope is not connected.");
                running = true;
                frameTimer = new System.Threading.Timer(OnFrameDue, null, 0, Timeout.Infinite);
            }
            IsRunningChanged?.Invoke(this, new EventArgs<bool>(true));
        }

        public void Stop()
        {
            lock (sync)
            {
                if (!running)
                    return;
                running = false;
                frameTimer.Dispose();
                frameTimer = null;
            }
            IsRunningChanged?.Invoke(this, new EventArgs<bool>(false));
        }

        private void OnFrameDue(object state)
        {
            if (!running)
                return;
            ushort[] pixels = microscope.Render(OfflineMicroscope.FrameWidth, OfflineMicroscope.FrameHeight, null);
            GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                NewFrameAvailable?.Invoke(this, new NewFrameAvailableEventArgs(handle.AddrOfPinnedObject(), OfflineMicroscope.FrameWidth * 2,
                    new System.Drawing.Size(OfflineMicroscope.FrameWidth, OfflineMicroscope.FrameHeight), 16, SampleImage.MaxValue));
            }
            finally
            {
                handle.Free();
            }
            lock (sync)
            {
                if (running)
                    frameTimer.Change(FrameIntervalMilliseconds, Timeout.Infinite);
            }
        }

        public double MinPixelFloat
        {
            get { return minPixelFloat; }
            set { Set(ref minPixelFloat, Math.Max(0, Math.Min(1, value)), MinPixelFloatChanged); }
        }

        public double MaxPixelFloat
        {
            get { return maxPixelFloat; }
            set { Set(ref maxPixelFloat, Math.Max(0, Math.Min(1, value)), MaxPixelFloatChanged); }
        }

        public double Gamma
        {
            get { return gamma; }
            set
            {
                if (!(value > 0))
                    throw new ArgumentOutOfRangeException(nameof(value), "Gamma must be positive.");
                Set(ref gamma, value, GammaChanged);
            }
        }

        public double DefaultGamma => 1.0;

        private void Set(ref double field, double value, EventHandler<EventArgs<double>> changed)
        {
            if (field == value)
                return;
            field = value;
            changed?.Invoke(this, new EventArgs<double>(value));
        }

        public Length Focus => microscope.Focus;

        public void AutoFocus() => microscope.AutoFocus();

        public void StepFocusUp() => microscope.StepFocus(1);

        public void StepFocusDown() => microscope.StepFocus(-1);

        public void MoveWithinImage(System.Drawing.Point pixel) => microscope.MoveWithinImage(pixel, OfflineMicroscope.FrameWidth, OfflineMicroscope.FrameHeight);
    }
}
