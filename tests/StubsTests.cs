using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Rendario;
using Rendario.Applications.Common;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.TilingMath;
using Rendario.Common.Types;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;
using QAngle = Rendario.Common.Quantities.Angle;
using QAngleUnit = Rendario.Common.Quantities.AngleUnit;
using QLength = Rendario.Common.Quantities.Length;

namespace Perseus.Tests
{
    public class StubsTests
    {
        [Fact]
        public void LengthsConvertBetweenUnitsAndBetweenTheTwoLengthTypes()
        {
            var length = new Length(1500, LinearUnit.Micrometers);
            Assert.Equal(1.5e-3, length.RawValue, 12);
            Assert.Equal(1.5, length.GetValue(LinearUnit.Millimeters), 12);
            Assert.Equal("1.5 mm", length.ToString("0.####"));

            QLength quantity = length;
            Assert.Equal(1.5e-3, quantity.Value, 12);
            Assert.Equal(1500, quantity.GetValue(SIPrefix.Micro), 9);
            Assert.Equal(2.0, new QLength(2, SIPrefix.none).Value);
            Assert.Equal(length, (Length)quantity);

            var sum = length + new Length(0.5, LinearUnit.Millimeters);
            Assert.Equal(2000, sum.GetValue(LinearUnit.Micrometers), 9);
            Assert.Equal(2.0, sum / length * 1.5, 9);
            Assert.True((Length)null == null);
        }

        [Fact]
        public void AnglesConvertBetweenUnitsAndTypesAndComparisonsWithNullAreFalse()
        {
            var angle = new Angle(180, AngleUnit.Degrees);
            Assert.Equal(Math.PI, angle.RawValue, 12);

            QAngle quantity = angle;
            Assert.Equal(180, quantity.GetValue(QAngleUnit.Degree), 9);
            Assert.Equal(Math.PI, (double)quantity, 12);
            Angle back = quantity + new QAngle(90, QAngleUnit.Degrees);
            Assert.Equal(270, back.GetValue(AngleUnit.Degrees), 9);
            Assert.True(quantity != new Angle(1, AngleUnit.Radians));

            Assert.False(angle < null);
            Assert.False(angle > null);
            Assert.Null(angle - null);
        }

        [Fact]
        public void HistogramPutsValuesInTheNearestOfEvenlySpreadBins()
        {
            var histogram = new HistogramData(256, 0, 255);
            var image = new RawImage(2, 2, RawImage.Encoding.Gray8, 8, RawImage.Access.ReadWrite);
            image.Data[0] = 0;
            image.Data[1] = 10;
            image.Data[2] = 10;
            image.Data[3] = 255;
            histogram.Add(image);
            histogram.Add(300);

            Assert.Equal(5, histogram.NumValues);
            Assert.Equal(2, histogram.Bins[10]);
            Assert.Equal(2, histogram.Bins[255]);
            Assert.Equal(0, histogram.PixelMin);
            Assert.Equal(300, histogram.PixelMax);

            var coarse = new HistogramData(3, 0, 100);
            Assert.Equal(0, coarse.GetBinIndex(24));
            Assert.Equal(1, coarse.GetBinIndex(26));
            Assert.Equal(2, coarse.GetBinIndex(-5 + 200));
        }

        [Fact]
        public void TileCountCoversTheFieldWithOverlappingTiles()
        {
            var tile = new Length(100, LinearUnit.Micrometers);
            // 3 tiles with 10 % overlap cover 10 + 3 * 90 = 280 µm.
            Assert.Equal(3u, StagePositioning.GetTileCount(tile, new Length(280, LinearUnit.Micrometers), new Percentage(10)));
            Assert.Equal(4u, StagePositioning.GetTileCount(tile, new Length(281, LinearUnit.Micrometers), new Percentage(10)));
            Assert.Equal(0u, StagePositioning.GetTileCount(tile, new Length(5, LinearUnit.Micrometers), new Percentage(10)));
        }

        [Fact]
        public void ARegistrationSeenFromTheOtherTileWritesThrough()
        {
            var set = new TileSet(1, 2);
            set.Tiles[0, 0] = new Tile(0, 0, "a");
            set.Tiles[0, 1] = new Tile(0, 1, "b");
            var store = new StitchingDataStore(set);
            store.Registrations.SetRegistration(new TileKey(0, 0), new TileKey(0, 1),
                new TileRegistration(new PointF(30, 2), 0.9f, true, TileRegistrationMethod.Automatic));

            var fromRight = store.Registrations.GetRegistration(AdjacentPosition.Reference, set.Tiles[0, 1]);
            var rightFromLeft = store.Registrations.GetRegistration(AdjacentPosition.RightNeighbor, set.Tiles[0, 0]).Inverse;
            Assert.Equal(new PointF(30, 2), rightFromLeft.RelativePosition);
            rightFromLeft.RelativePosition = new PointF(31, 0);
            Assert.Equal(new PointF(31, 0), fromRight.RelativePosition);
        }

        [Fact]
        public void PyramidCreatorWritesHalvedLevelsAndItsHistogramCountsLevelZero()
        {
            string folder = Path.Combine(Path.GetTempPath(), "h1-pyramid-" + Guid.NewGuid());
            try
            {
                var image = new RawImage(600, 300, RawImage.Encoding.Gray16, 12, RawImage.Access.ReadWrite);
                for (int y = 0; y < 300; y++)
                    for (int x = 0; x < 600; x++)
                        image.SetIntensity(x, y, x < 300 ? 100 : 4095);
                var creator = new ImagePyramidCreator(image, folder);
                var done = new ManualResetEvent(false);
                ProcessFinishedEventArgs finished = null;
                creator.Finished += (s, e) => { finished = e; done.Set(); };
                creator.Run();
                Assert.True(done.WaitOne(10000));
                Assert.Null(finished.Exception);

                var pyramid = ImagePyramid.Open(folder);
                Assert.Equal(new Size(600, 300), pyramid.ImageSize);
                Assert.Equal(3, pyramid.LevelCount); // 600, 300, 150 pixels wide
                using (var smallest = pyramid.LoadLevel(2))
                    Assert.Equal(150, smallest.Descriptor.Width);

                var histogram = new HistogramData(16, 0, 4095);
                using (var calculator = new ImagePyramidHistogramCalculator())
                {
                    var calculated = new ManualResetEvent(false);
                    calculator.Finished += (s, e) => calculated.Set();
                    calculator.Initialize(pyramid, histogram);
                    calculator.Run();
                    Assert.True(calculated.WaitOne(10000));
                    Assert.Null(calculator.Exception);
                }
                Assert.Equal(90000, histogram.Bins[0]);
                Assert.Equal(90000, histogram.Bins[15]);
                Assert.Equal(4095, histogram.PixelMax);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
