// Stands in for a microscope device: a motorised stage (X, Y, Z, rotation) that moves where it is
// sent, the imaging settings (field width, scan rotation, focus) and a detector that renders a
// made-up sample (SampleImage). No hardware is involved.
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class OfflineMicroscope : IMicroscopeManager, IStageGeometry, IStageLimitsGeometry, IStageDiameterGeometry,
        IStagePrecision, IMicroscopeFocus, IScanRotation, IHolderAcquisition
    {
        public const int FrameWidth = 512;
        public const int FrameHeight = 384;

        private const double StageHalfWidth = 0.05, StageZMax = 0.01;
        private const double MinHfw = 1e-6, MaxHfw = 2e-3, FocusStep = 1e-6;
        private const int MoveSteps = 10, MoveStepMilliseconds = 10;

        private readonly object sync = new object();
        private readonly object moveGate = new object();
        private readonly Random noise = new Random(1);
        private double x, y, z, r, hfw = 100e-6, focus, scanRotation;
        private int movesInProgress;
        private MicroscopeConnectionState connectionState = MicroscopeConnectionState.NotConnected;

        public OfflineMicroscope(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public event EventHandler IsConnectedChanged;
        public event EventHandler ConnectionStateChanged;
        public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;
        public event EventHandler IsStageMovingChanged;
        public event EventHandler<EventArgs<bool>> CanRotateStageChanged;
        public event EventHandler<HfwChangedEventArgs> HfwChanged;
        public event EventHandler StageGeometryChanged;
        public event EventHandler CanSetScanRotationChanged;
        public event EventHandler ScanRotationAngleChanged;
        public event EventHandler ScanRotationLimitsChanged;
        public event EventHandler<EventArgs<Length>> FocusChanged;

        public Guid PluginGuid { get; }

        /// <summary>"Offline" is the model name that makes the program start in its offline mode.</summary>
        public string MicroscopeModel => "Offline";

        public System.Version MicroscopeVersion { get; } = new System.Version(1, 0);

        public ObservableCollection<MicroscopeMessage> StatusList { get; } = new ObservableCollection<MicroscopeMessage>();

        public MicroscopeConnectionState ConnectionState => connectionState;

        public bool IsConnected => connectionState == MicroscopeConnectionState.Connected;

        /// <summary>Connects to the (simulated) device, going through Connecting to Connected.</summary>
        public void Connect()
        {
            if (connectionState != MicroscopeConnectionState.NotConnected)
                return;
            SetConnectionState(MicroscopeConnectionState.Connecting, "Connecting to the offline stage");
            SetConnectionState(MicroscopeConnectionState.Connected, "Offline stage connected");
        }

        public void Disconnect()
        {
            if (connectionState != MicroscopeConnectionState.NotConnected)
                SetConnectionState(MicroscopeConnectionState.NotConnected, "Offline stage disconnected");
        }

        private void SetConnectionState(MicroscopeConnectionState state, string message)
        {
            bool wasConnected = IsConnected;
            connectionState = state;
            StatusList.Add(new MicroscopeMessage(message));
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            if (wasConnected != IsConnected)
            {
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                CanRotateStageChanged?.Invoke(this, new EventArgs<bool>(CanRotateStage));
                CanSetScanRotationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #region Stage

        public Position CurrentStagePosition
        {
            get { lock (sync) return new Position(Length.FromMeters(x), Length.FromMeters(y), Length.FromMeters(z), Angle.FromRadians(r)); }
        }

        public bool IsStageMoving => movesInProgress > 0;

        public bool IsStageRotationSupported => true;

        public bool CanRotateStage => IsConnected;

        public global::Rendario.Types.Limits<Position> StageLimits => new global::Rendario.Types.Limits<Position>(
            new Position(Length.FromMeters(-StageHalfWidth), Length.FromMeters(-StageHalfWidth), Length.FromMeters(0), Angle.FromDegrees(-180)),
            new Position(Length.FromMeters(StageHalfWidth), Length.FromMeters(StageHalfWidth), Length.FromMeters(StageZMax), Angle.FromDegrees(180)));

        public Length StageDiameter => Length.FromMeters(2 * StageHalfWidth);

        public Angle? RPrecision => Angle.FromDegrees(0.01);

        public void MoveTo(object sender, Position target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            Move(target);
        }

        public Task MoveToAsync(object sender, Position target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            return Task.Run(() => Move(target));
        }

        /// <summary>
        /// Drives every given axis to its target (clamped to the stage limits, R brought into
        /// -180..180 degrees) in a few steps, reporting each step. Moves run one after the other.
        /// </summary>
        private void Move(Position target)
        {
            if (!IsConnected)
                throw new InvalidOperationException("The stage is not connected.");
            if (Interlocked.Increment(ref movesInProgress) == 1)
                IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                lock (moveGate)
                {
                    double[] from;
                    lock (sync)
                        from = new[] { x, y, z, r };
                    double[] to =
                    {
                        Clamp(target.X?.Meters ?? from[0], -StageHalfWidth, StageHalfWidth),
                        Clamp(target.Y?.Meters ?? from[1], -StageHalfWidth, StageHalfWidth),
                        Clamp(target.Z?.Meters ?? from[2], 0, StageZMax),
                        target.R.HasValue ? Math.IEEERemainder(target.R.Value.Radians, 2 * Math.PI) : from[3]
                    };
                    for (int step = 1; step <= MoveSteps; step++)
                    {
                        double t = (double)step / MoveSteps;
                        lock (sync)
                        {
                            x = from[0] + (to[0] - from[0]) * t;
                            y = from[1] + (to[1] - from[1]) * t;
                            z = from[2] + (to[2] - from[2]) * t;
                            r = from[3] + (to[3] - from[3]) * t;
                        }
                        CurrentStagePositionChanged?.Invoke(this, new StagePositionChangedEventArgs(CurrentStagePosition));
                        if (step < MoveSteps)
                            Thread.Sleep(MoveStepMilliseconds);
                    }
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref movesInProgress) == 0)
                    IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Starts a move that brings the given pixel of a frame of the given size to the image centre.</summary>
        public Task MoveWithinImage(System.Drawing.Point pixel, int width, int height)
        {
            double dx, dy;
            lock (sync)
                SampleImage.PixelOffset(pixel.X, pixel.Y, width, height, hfw / width, r + scanRotation, out dx, out dy);
            Position here = CurrentStagePosition;
            return MoveToAsync(this, new Position(here.X.Value + Length.FromMeters(dx), here.Y.Value + Length.FromMeters(dy)));
        }

        #endregion

        #region Field of view and scan rotation

        public IFovRectangle CurrentFov
        {
            get
            {
                lock (sync)
                    return new FovRectangle(Length.FromMeters(x), Length.FromMeters(y), Length.FromMeters(hfw), Length.FromMeters(hfw * FrameHeight / FrameWidth))
                    {
                        Angle = Angle.FromRadians(r + scanRotation)
                    };
            }
        }

        public Length Hfw
        {
            get { lock (sync) return Length.FromMeters(hfw); }
            set
            {
                double meters = Clamp(value.Meters, MinHfw, MaxHfw);
                lock (sync)
                {
                    if (meters == hfw)
                        return;
                    hfw = meters;
                }
                HfwChanged?.Invoke(this, new HfwChangedEventArgs(Hfw));
            }
        }

        public bool IsScanRotationSupported => true;

        public bool CanSetScanRotation => IsConnected;

        public global::Rendario.Types.Limits<Angle> ScanRotationLimits => new global::Rendario.Types.Limits<Angle>(Angle.FromDegrees(-180), Angle.FromDegrees(180));

        public Angle ScanRotationAnglePrecision => Angle.FromDegrees(0.01);

        public Angle ScanRotationAngle
        {
            get { lock (sync) return Angle.FromRadians(scanRotation); }
            set
            {
                if (!CanSetScanRotation)
                    throw new InvalidOperationException("The scan rotation cannot be set while the microscope is not connected.");
                var limits = ScanRotationLimits;
                double radians = Clamp(value.Radians, limits.Min.Radians, limits.Max.Radians);
                lock (sync)
                {
                    if (radians == scanRotation)
                        return;
                    scanRotation = radians;
                }
                ScanRotationAngleChanged?.Invoke(this, EventArgs.Empty);
                // The image turns with the scan, so the field of view has changed.
                HfwChanged?.Invoke(this, new HfwChangedEventArgs(Hfw));
            }
        }

        #endregion

        #region Focus

        /// <summary>Position of the focus drive; the sample is in focus when it equals the stage Z.</summary>
        public Length Focus
        {
            get { lock (sync) return Length.FromMeters(focus); }
        }

        public bool CanSetFocusFromZStack(ITileLayer tileLayer) => IsConnected && tileLayer != null;

        public void SetCurrentFocus(object sender, Length newFocus)
        {
            if (!IsConnected)
                throw new InvalidOperationException("The focus cannot be set while the microscope is not connected.");
            lock (sync)
            {
                if (newFocus.Meters == focus)
                    return;
                focus = newFocus.Meters;
            }
            FocusChanged?.Invoke(this, new EventArgs<Length>(Focus));
        }

        public void StepFocus(int steps) => SetCurrentFocus(this, Focus + Length.FromMeters(steps * FocusStep));

        /// <summary>
        /// Sweeps the focus 25 µm either side of where it is, then 1 µm either side of the best,
        /// judging each setting by the contrast of a small image, and stays at the sharpest.
        /// </summary>
        public void AutoFocus()
        {
            double best = Focus.Meters;
            foreach (var (step, count) in new[] { (FocusStep, 25), (FocusStep / 10, 10) })
            {
                double centre = best, bestContrast = -1;
                for (int i = -count; i <= count; i++)
                {
                    double candidate = centre + i * step;
                    double contrast = SampleImage.Contrast(Render(64, 48, candidate));
                    if (contrast > bestContrast)
                    {
                        bestContrast = contrast;
                        best = candidate;
                    }
                }
            }
            SetCurrentFocus(this, Length.FromMeters(best));
        }

        #endregion

        #region Imaging

        public bool CanAlign => IsConnected;

        /// <summary>Takes one 12-bit frame at the current position.</summary>
        public Rendario.RawImage AcquireImage()
        {
            if (!IsConnected)
                throw new InvalidOperationException("No image can be taken while the microscope is not connected.");
            ushort[] pixels = Render(FrameWidth, FrameHeight, null);
            var image = new Rendario.RawImage(FrameWidth, FrameHeight, Rendario.RawImage.Encoding.Gray16, 12, Rendario.RawImage.Access.ReadWrite);
            Buffer.BlockCopy(pixels, 0, image.Data, 0, pixels.Length * 2);
            return image;
        }

        /// <summary>Renders what the detector sees now, at the current focus or at <paramref name="focusAt"/>.</summary>
        internal ushort[] Render(int width, int height, double? focusAt)
        {
            var pixels = new ushort[width * height];
            lock (sync)
                SampleImage.Render(pixels, width, height, x, y, r + scanRotation, hfw, (focusAt ?? focus) - z, noise);
            return pixels;
        }

        #endregion

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
    }
}
