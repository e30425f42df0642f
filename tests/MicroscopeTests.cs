using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Xunit;

namespace Perseus.Tests
{
    /// <summary>The microscope as the program finds it: the plug-in beside the application, made its active microscope.</summary>
    public class MicroscopeTests : AppDataFixture
    {
        [Fact]
        public async Task TheStageEndsWhereItWasSentAndAnROnlyMoveKeepsXAndY()
        {
            IMicroscopeManager microscope = Start().ActiveMicroscopeManager;
            Assert.NotNull(microscope);
            Assert.True(microscope.IsConnected);
            int positionReports = 0, movingChanges = 0;
            microscope.CurrentStagePositionChanged += (s, e) => positionReports++;
            microscope.IsStageMovingChanged += (s, e) => movingChanges++;

            await microscope.MoveToAsync(this, new Position(Length.FromMicrometers(1500), Length.FromMicrometers(-250)));
            microscope.MoveTo(this, new Position(null, null, r: Angle.FromDegrees(30)));

            Position p = microscope.CurrentStagePosition;
            Assert.Equal(1500, p.X.Value.Micrometers, 6);
            Assert.Equal(-250, p.Y.Value.Micrometers, 6);
            Assert.Equal(30, p.R.Value.Degrees, 6);
            Assert.False(microscope.IsStageMoving);
            Assert.True(positionReports > 1);
            Assert.Equal(4, movingChanges);
            Assert.Equal(1500e-6, microscope.CurrentFov.X.Meters, 9);
        }

        [Fact]
        public void AMoveBeyondTheStageLimitsStopsAtTheLimit()
        {
            IMicroscopeManager microscope = Start().ActiveMicroscopeManager;
            var limits = ((IStageLimitsGeometry)microscope).StageLimits;

            microscope.MoveTo(this, new Position(Length.FromMeters(1), Length.FromMeters(-1)));

            Assert.Equal(limits.Max.X.Value.Meters, microscope.CurrentStagePosition.X.Value.Meters, 9);
            Assert.Equal(limits.Min.Y.Value.Meters, microscope.CurrentStagePosition.Y.Value.Meters, 9);
        }

        [Fact]
        public void AStartedLiveSourceDeliversFramesUntilStopped()
        {
            var source = Start().PluginContainer.GetService<ILiveImagingSource>();
            Assert.NotNull(source);
            var frameSeen = new ManualResetEventSlim();
            int width = 0, depth = 0, rangeMax = 0, min = int.MaxValue, max = 0;
            bool? lastRunning = null;
            source.IsRunningChanged += (s, e) => lastRunning = e.Data;
            source.NewFrameAvailable += (s, e) =>
            {
                if (frameSeen.IsSet)
                    return;
                width = e.PixelSize.Width;
                depth = e.PixelDepth;
                rangeMax = e.PixelRangeMax;
                var row = new short[e.PixelSize.Width];
                System.Runtime.InteropServices.Marshal.Copy(e.Buffer, row, 0, row.Length);
                foreach (short v in row)
                {
                    min = Math.Min(min, (ushort)v);
                    max = Math.Max(max, (ushort)v);
                }
                frameSeen.Set();
            };

            source.Start();
            Assert.True(lastRunning);
            Assert.True(frameSeen.Wait(TimeSpan.FromSeconds(5)));
            source.Stop();

            Assert.False(source.IsRunning);
            Assert.False(lastRunning);
            Assert.Equal(16, depth);
            Assert.True(width > 0);
            Assert.True(max <= rangeMax && min < max);
        }

        [Fact]
        public void ScanRotationIsClampedToItsLimits()
        {
            var scanRotation = Start().PluginContainer.GetService<IScanRotation>();
            int changes = 0;
            scanRotation.ScanRotationAngleChanged += (s, e) => changes++;

            scanRotation.ScanRotationAngle = Angle.FromDegrees(-30);
            Assert.Equal(-30, scanRotation.ScanRotationAngle.Degrees, 6);

            scanRotation.ScanRotationAngle = Angle.FromDegrees(250);
            Assert.Equal(scanRotation.ScanRotationLimits.Max.Degrees, scanRotation.ScanRotationAngle.Degrees, 6);
            Assert.True(scanRotation.ScanRotationLimits.Max.Degrees < 250);

            scanRotation.ScanRotationAngle = Angle.FromDegrees(400);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void AfterQuittingTheMicroscopeIsDisconnectedAndRefusesMoves()
        {
            PerseusApplication application = Start();
            IMicroscopeManager microscope = application.ActiveMicroscopeManager;
            var source = application.PluginContainer.GetService<ILiveImagingSource>();
            source.Start();
            int connectionChanges = 0;
            microscope.IsConnectedChanged += (s, e) => connectionChanges++;

            application.Quit();

            Assert.False(source.IsRunning);
            Assert.False(microscope.IsConnected);
            Assert.Equal(MicroscopeConnectionState.NotConnected, microscope.ConnectionState);
            Assert.Equal(1, connectionChanges);
            Assert.Throws<InvalidOperationException>(() => microscope.MoveTo(this, new Position(Length.FromMeters(0.001), null)));
            Assert.Throws<InvalidOperationException>(() => source.Start());
        }
    }
}
