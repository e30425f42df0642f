using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Rendario;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Imaging.IO;
using Rendario.Stitching.Types;
using Xunit;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;
using QAngle = Rendario.Common.Quantities.Angle;
using QAngleUnit = Rendario.Common.Quantities.AngleUnit;
using QLength = Rendario.Common.Quantities.Length;
using SalPosition = Rendario.Applications.SAL.Position;
using SIPrefix = Rendario.Common.Types.SIPrefix;

namespace Perseus.Tests
{
    /// <summary>
    /// The alignment jobs. Their view models do not load under Mono (WPF fields), so each test makes
    /// the back-end calls that the view model makes, in its order; the comments name the view-model step.
    /// </summary>
    public class AlignmentTests : ProjectFixture
    {

        private TileLayer Layer(string name, LayerGroup parent = null)
        {
            var layer = new TileLayer(name, 2, 2);
            (parent ?? group).Layers.Add(layer);
            return layer;
        }

        /// <summary>AlignmentControlViewModelBase.FixForAngle: the transform seen in the frame of the stage rotation less the layer angle.</summary>
        private Matrix Fixed(Matrix transform, IVisibleLayer layer)
        {
            SalPosition stage = app.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();
            double r = (stage.HasR ? stage.R.GetValue(QAngleUnit.Degrees) : 0) - layer.Angle.GetValue(Rendario.Types.AngleUnit.Degrees);
            transform.RotatePrepend(-r);
            transform.Rotate(r);
            return transform;
        }

        /// <summary>ApplyTransformToVisibleLayer: the entry goes into the layer's history and into the session's cancel list.</summary>
        private KeyValuePair<IVisibleLayer, TransformData> Apply(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            var entry = new TransformData(Fixed(transform, layer), description, points);
            layer.TransformHistory.Add(entry);
            return new KeyValuePair<IVisibleLayer, TransformData>(layer, entry);
        }

        /// <summary>GlobalAlignmentViewModel.ApplyAlignmentAllLayers: every leaf of the project that is in the alignment's data.</summary>
        private List<KeyValuePair<IVisibleLayer, TransformData>> ApplyAlignmentAllLayers(IList<ILayer> data, IList<PointMapping> points, string description, IEnumerable<ILayer> layers = null)
        {
            var applied = new List<KeyValuePair<IVisibleLayer, TransformData>>();
            foreach (ILayer layer in layers ?? project.LayerGroups)
            {
                if (layer is LayerGroup g)
                    applied.AddRange(ApplyAlignmentAllLayers(data, points, description, g.Layers));
                else if (layer is IVisibleLayer visible && data.Contains(layer))
                    applied.Add(Apply(visible, TransformData.CreateMatrix(points), description ?? points.Count + " Point Alignment", points));
            }
            return applied;
        }

        /// <summary>GlobalAlignmentViewModel.FillStaleList over the project's groups.</summary>
        private IList<ILayer> Leaves()
        {
            var leaves = new List<ILayer>();
            Action<ILayer> fill = null;
            fill = l => { if (l is LayerGroup g) foreach (var c in g.Layers) fill(c); else leaves.Add(l); };
            foreach (ILayer g in project.LayerGroups)
                fill(g);
            return leaves;
        }

        private static void AssertNear(Point expected, Point actual)
        {
            Assert.True((expected - actual).Length < 1e-9, "expected " + expected + " got " + actual);
        }

        [Fact]
        public void GlobalAlignmentIsSavedWithTheAlignedProjectAndCancelTakesBackOnlyItsSession()
        {
            var a = Layer("A");
            var nested = new LayerGroup { DisplayName = "Nested" };
            group.Layers.Add(nested);
            var b = Layer("B", nested);
            // A quarter turn about the origin, then 1 mm to the right.
            var points = new[] { new PointMapping(new Point(0, 0), new Point(1e-3, 0)), new PointMapping(new Point(1e-3, 0), new Point(1e-3, 1e-3)) };

            // BeginGlobalAlignment(null, 2, points, true) takes every leaf layer; Close applies and marks the project aligned.
            var closed = ApplyAlignmentAllLayers(Leaves(), points, null);
            project.SetAlignedStatus();
            app.ProjectManager.SaveProject(false);

            var read = app.ProjectManager.ReadProject(project.FileSystemLocation, true);
            var readB = read.AllLayers<TileLayer>(false).Single(l => l.DisplayName == "B");
            Assert.Equal("2 Point Alignment", readB.TransformHistory.Single().Description);
            AssertNear(new Point(0, 0), readB.TransformHistory.Aggregate().Transform(new Point(0, 1e-3)));
            Assert.Equal(Environment.MachineName, read.LastAlignedOn);

            // A session on the selected layer A alone: a vertical flip and a one-point shift, then Cancel.
            var session = new List<KeyValuePair<IVisibleLayer, TransformData>> { Apply(a, new Matrix(1, 0, 0, -1, 0, 0), "Vertical Flip", null) };
            session.AddRange(ApplyAlignmentAllLayers(new List<ILayer> { a }, new[] { points[0] }, null));
            Assert.Equal(3, a.TransformHistory.Count);
            Assert.Single(b.TransformHistory);
            foreach (var k in session)
                k.Key.TransformHistory.Remove(k.Value);

            Assert.Same(closed.Single(k => k.Key == a).Value, a.TransformHistory.Single());
        }

        [Fact]
        public void LayerAlignmentStartsFromTheLatestPointsEvenAfterAFlipAndAppliesTheNewOnes()
        {
            var layer = Layer("A");
            var earlier = new[]
            {
                new PointMapping(new Point(0, 0), new Point(1e-4, 0)),
                new PointMapping(new Point(1e-3, 0), new Point(1.1e-3, 0)),
                new PointMapping(new Point(0, 1e-3), new Point(1e-4, 1e-3))
            };
            Apply(layer, TransformData.CreateMatrix(earlier), "3 Point Alignment", earlier);
            Apply(layer, new Matrix(-1, 0, 0, 1, 0, 0), "Horizontal Flip", null);

            // StartLayerAlignment(layer, null, 2): the count and the default points come from the newest entry that has points.
            Assert.Equal(3, layer.TransformHistory.LatestNumberOfPoints());
            var defaults = layer.TransformHistory.LatestPoints();
            Assert.Equal(earlier.Select(p => p.ReferenceD), defaults.Select(p => p.ReferenceD));
            Assert.Equal(earlier.Select(p => p.MicroscopeD), defaults.Select(p => p.MicroscopeD));

            // Close: the layer points kept, the microscope points moved 0.2 mm up.
            var moved = defaults.Select(p => new PointMapping(p.ReferenceD, p.MicroscopeD + new Vector(0, 2e-4))).ToList();
            Apply(layer, TransformData.CreateMatrix(moved), "3 Point Alignment", moved);

            Assert.Equal(3, layer.TransformHistory.Count);
            Assert.Equal(moved.Select(p => p.MicroscopeD), layer.TransformHistory.LatestPoints().Select(p => p.MicroscopeD));
        }

        [Fact]
        public void FineAlignmentKeepsOneEntryMadeOfAllStepsAndCancelRemovesIt()
        {
            var layer = Layer("A");
            layer.SetCenter(2e-3, 1e-3);
            var earlier = Apply(layer, new Matrix(1, 0, 0, 1, 1e-3, 0), "shift", null).Value;

            // BeginFineAlignment with one layer: the compucentric pivot is its stage centre (metres) through its transforms.
            var pivot = new[] { new Point((double)layer.StagePosition.X.GetValue(SIPrefix.None), (double)layer.StagePosition.Y.GetValue(SIPrefix.None)) };
            layer.TransformHistory.Aggregate().Transform(pivot);
            AssertNear(new Point(3e-3, 1e-3), pivot[0]);

            // Rotate, scale up (about the pivot) and move right: each step replaces the session's one entry.
            var total = Matrix.Identity;
            TransformData entry = null;
            var rotate = Matrix.Identity;
            rotate.Rotate(0.5);
            var scale = Matrix.Identity;
            scale.Scale(1.005, 1.005);
            foreach (var step in new[] { rotate, scale })
            {
                total.Translate(-pivot[0].X, -pivot[0].Y);
                total.Append(step);
                total.Translate(pivot[0].X, pivot[0].Y);
                if (entry != null)
                    layer.TransformHistory.Remove(entry);
                entry = Apply(layer, total, "Fine Alignment", null).Value;
            }
            total.Translate(5e-5, 0);
            layer.TransformHistory.Remove(entry);
            entry = Apply(layer, total, "Fine Alignment", null).Value;

            Assert.Equal(new[] { earlier, entry }, layer.TransformHistory);
            AssertNear(pivot[0] + new Vector(5e-5, 0), layer.TransformHistory.Aggregate().Transform(new Point(2e-3, 1e-3)));

            // Cancel removes the entry while it is still there; Done would have left it.
            if (layer.TransformHistory.Contains(entry))
                layer.TransformHistory.Remove(entry);
            Assert.Same(earlier, layer.TransformHistory.Single());
        }

        /// <summary>A row of acquired tiles, flat (no registration can be found between them) or dark left and bright right.</summary>
        private TileLayer Row(int columns, int size, bool split)
        {
            return AcquiredLayer(columns, 1, 1, size, (c, r, p, ch) => Gray(size, size, (x, y) => split && x >= size / 2 ? 30000 : 400));
        }

        [Fact]
        public void TileAlignmentEditsANeighbourMarksATileGoodAndDoneSavesAndReoptimises()
        {
            var layer = Row(3, 32, false);
            var stitch = app.StitchManager;
            string folder = project.FileSystemLocation;

            // BeginAlignment: the failed tiles, the layer's store, then the first failed tile selected.
            var failed = layer.GetFailedRegistrationTiles();
            var store = stitch.GetStitchingDataStore(layer, folder, true);
            Assert.Equal(3, failed.Count);
            TileData selected = null;
            layer.SetSingleSelectedTile(null);
            layer.SelectedTilesChanged += (s, e) => selected = layer.GetSelectedTiles().FirstOrDefault();
            layer.SetSingleSelectedTile(failed[0]);
            Assert.Same(layer.Tiles[0, 0], selected);

            // The right neighbour is dragged to 28 px right of the centre tile (AlignmentTile.Position -> SetTilePosition).
            var centre = store.TileSet.Tiles[selected.Row, selected.Column];
            Assert.True(store.Registrations.ContainsRegistration(centre, AdjacentPosition.RightNeighbor));
            Assert.False(store.Registrations.ContainsRegistration(centre, AdjacentPosition.LeftNeighbor));
            lock (store.SyncObject)
            {
                var right = store.Registrations.GetRegistration(AdjacentPosition.RightNeighbor, centre).Inverse;
                right.RelativePosition = new System.Drawing.PointF(28, 0);
                right.Score = 1f;
                right.RegistrationMethod = TileRegistrationMethod.Manual;
                right.IsValid = true;
            }

            // Next: leaving the tile stores and re-optimises; on the middle tile "good alignment" marks all its registrations valid.
            stitch.Reoptomize(layer, folder);
            layer.SetSingleSelectedTile(failed.First(t => t.Column > selected.Column));
            foreach (var registration in store.Registrations.GetNeighborRegistrationsToTile(new TileKey(selected.Row, selected.Column)))
                registration.Value.IsValid = true;

            // Done: re-optimise, then save the store.
            stitch.Reoptomize(layer, folder);
            lock (store.SyncObject)
                stitch.SaveStitchingDataStore(store, layer, folder);

            Assert.Empty(layer.GetFailedRegistrationTiles());
            var saved = StitchingDataStoreManager.LoadTileLayerStitchData(layer, folder);
            var pair = saved.Registrations.GetRegistration(AdjacentPosition.LeftNeighbor, saved.TileSet.Tiles[0, 1]);
            Assert.Equal(new System.Drawing.PointF(28, 0), pair.RelativePosition);
            Assert.Equal(TileRegistrationMethod.Manual, pair.RegistrationMethod);
            Assert.True(saved.Registrations.GetRegistration(AdjacentPosition.RightNeighbor, saved.TileSet.Tiles[0, 1]).IsValid);
        }

        [Fact]
        public void ANeighbourTileIsShownShrunkTintedAndLabelled()
        {
            var layer = Row(2, 600, true);
            var tile = layer.Tiles[1, 0];
            var color = TransparentColor.FromString(app.ConfigurationManager.GetSettings<IUserInterfaceSettings>().NeighborTilesSelectedColor);

            // GetTileImage: the reference image of the last time frame, shrunk to the configured width, tinted, labelled.
            string name = tile.GetImageFilename(layer.ReferenceChannelIndex, 0, layer.TimeFrames - 1);
            RawImage full = ImageFileReader.Load(layer.GetFullTileName(project.FileSystemLocation, name));
            int maxWidth = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TileAlignmentMaxTileWidth"]);
            RawImage preview = new LargeRawImage(full).GetPreview(maxWidth);
            RawImage tinted = new TransparentHelper().MakeTransparent(preview, color, 0f, 0.25f);
            using (var bitmap = new System.Drawing.Bitmap(40, 20, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                    g.FillRectangle(System.Drawing.Brushes.Black, 0, 0, bitmap.Width, bitmap.Height);
                var label = new RawImage(bitmap.Width, bitmap.Height, tinted.Descriptor.Encoding, tinted.Descriptor.Bits, RawImage.Access.ReadWrite);
                ImageUtilities.Bitmap2RawImage(bitmap, label);
                ImageUtilities.PasteImage(tinted, new System.Drawing.Point(tinted.Descriptor.Width / 2 - 20, tinted.Descriptor.Height / 2 - 10), label);
            }

            Assert.True(preview.Descriptor.Width <= maxWidth && preview.Descriptor.Width * 2 > maxWidth);
            int w = tinted.Descriptor.Width, h = tinted.Descriptor.Height;
            Func<int, int, byte[]> pixel = (x, y) => tinted.Data.Skip(y * tinted.Stride + x * 4).Take(4).ToArray();
            // Left half is dark: see-through tint; right half is bright: opaque tint; the label in the middle is opaque black.
            Assert.Equal(new byte[] { color.B, color.G, color.R }, pixel(1, 1).Take(3));
            Assert.True(pixel(1, 1)[3] < 10);
            Assert.Equal(255, pixel(w - 2, 1)[3]);
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, pixel(w / 2, h / 2));
        }

        private readonly FiducialDefinition[] marks =
        {
            new FiducialDefinition { Name = "F1", X = -0.02, Y = 0.01, Width = 5e-4, Height = 5e-4 },
            new FiducialDefinition { Name = "F2", X = 0.02, Y = 0.01, Width = 5e-4, Height = 5e-4 },
            new FiducialDefinition { Name = "F3", X = 0, Y = -0.01, Width = 5e-4, Height = 5e-4 }
        };

        /// <summary>MainWindowViewModel -> HolderAlignmentViewModel.SetHolder: the project's holder, one request per fiducial.</summary>
        private HolderLayer ProjectHolder(out List<FiducialRequest> requests)
        {
            var definition = new HolderDefinition { Guid = Guid.NewGuid(), Name = "Slides", Width = 0.06, Height = 0.03 };
            foreach (var mark in marks)
                definition.FiducialDefinitions.Add(mark);
            project.HolderDefinition = definition;
            requests = project.Holder.Fiducials.Select(f => new FiducialRequest(f, null)).ToList();
            return project.Holder;
        }

        /// <summary>
        /// AcquireFiducials: the job preempts the director's queue; the view model's prompts block the job until
        /// answered. Returns when the director reports idle with the acquire job current (JobDirector_StateChanged).
        /// </summary>
        private void Acquire(HolderLayer holder, List<FiducialRequest> requests, Func<FiducialInfo, AdjustResponse> answer)
        {
            var completed = new ManualResetEventSlim();
            EventHandler stateChanged = (s, e) =>
            {
                if (app.JobDirector.CurrentJob is HolderFiducialAcquireJob && app.JobDirector.State == JobState.Idle)
                    completed.Set();
            };
            app.JobDirector.StateChanged += stateChanged;
            try
            {
                var job = new HolderFiducialAcquireJob(holder, requests, false, false, null);
                job.PromptForUser = job.PromptForAdjust = (f, text) => answer(f);
                app.JobDirector.PreemptJob(job);
                Assert.True(completed.Wait(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                app.JobDirector.StateChanged -= stateChanged;
            }
            Assert.Empty(app.JobDirector.QueuedJobs);
        }

        /// <summary>HolderAlignmentViewModel.AlignToHolder: up to three acquired fiducials, project place -> found place, on every layer.</summary>
        private void AlignToHolder(HolderLayer holder, IList<ILayer> staleDataList)
        {
            var rotation = app.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
            var mapped = holder.Fiducials.Where(f => f.Acquired).Take(3).Select(f =>
            {
                var p = f.GetProjectStageLocation(rotation);
                var q = f.GetFoundStageLocation(rotation);
                return new PointMapping(new Point(p.X.RawValue, p.Y.RawValue), new Point(q.X.RawValue, q.Y.RawValue));
            }).ToList();
            ApplyAlignmentAllLayers(staleDataList, mapped, string.Format("Holder {0} Point Alignment", mapped.Count));
            project.SetAlignedStatus();
        }

        [Fact]
        public void AHolderInitializedThroughTheAcquireJobThenAlignsTheProjectToWhereItsFiducialsAreFound()
        {
            var microscope = app.ActiveMicroscopeManager;
            var layer = Layer("Scan");
            var holder = ProjectHolder(out var requests);
            // BeginAlignMode: the flat list of the project's layers.
            var staleDataList = Leaves();

            // Acquire and align on an uninitialized holder: each target placed where the job looked; AlignAction initializes.
            Acquire(holder, requests, f => { f.SetTargetLocation(new Point(0, 0)); return AdjustResponse.Continue; });
            Assert.True(holder.AllFiducialsAcquired);
            foreach (var f in holder.AcquiredFiducials)
                f.SaveLocation(project.FileSystemLocation);
            holder.Initialize();
            holder.Aligned = true;
            holder.CleanUp(project.FileSystemLocation);
            Assert.True(holder.CalibrationSaveRequired);
            holder.SaveLocalCalibration();
            holder.LoadLocalCalibration();
            Assert.True(holder.FiducialInitialized);
            // The fiducial picture is kept as a TIFF (the fiducial views decode it).
            Assert.Equal(new byte[] { 73, 73, 42, 0 }, File.ReadAllBytes(holder.Fiducials[0].TargetImage.GetFullImagePath(project.FileSystemLocation)).Take(4));

            // The holder is put back 0.2 mm further right: acquiring again asks to adjust, and aligning moves every layer with it.
            Acquire(holder, requests, f => { f.SetTargetLocation(new Point(2e-4, 0)); return AdjustResponse.Continue; });
            AlignToHolder(holder, staleDataList);

            Assert.Equal("Holder 3 Point Alignment", layer.TransformHistory.Single().Description);
            AssertNear(new Point(0.0102, 0.01), layer.TransformHistory.Aggregate().Transform(new Point(0.01, 0.01)));
            AssertNear(new Point(2e-4, 0), holder.HolderOutline.TransformHistory.Aggregate().Transform(new Point(0, 0)));
            Assert.Equal(Environment.MachineName, project.LastAlignedOn);
            var expected = holder.Fiducials[1].GetExpectedStageLocation(microscope.CurrentStagePosition.R.GetValueOrDefault().ToRendarioType());
            Assert.Equal(0.02, expected.X.RawValue, 9);
        }

        [Fact]
        public void QuickAlignMovesTheLayersFromTheProjectsFiducialsToWhereThisMachineExpectsThem()
        {
            var layer = Layer("Scan");
            var holder = ProjectHolder(out _);
            // The project found its fiducials where defined (on another platform); this machine's calibration has them 1 mm lower.
            var zero = new Rendario.Types.Angle(0, Rendario.Types.AngleUnit.Degrees);
            foreach (var f in holder.Fiducials)
            {
                var p = f.GetExpectedStageLocation(zero);
                f.SetFound(p.X.RawValue, p.Y.RawValue, 0, null);
                f.SaveLocation(project.FileSystemLocation);
                f.SetFound(p.X.RawValue, p.Y.RawValue - 1e-3, 0, null);
            }
            holder.Initialize();
            foreach (var f in holder.Fiducials)
                f.ClearFound();

            // QuickAlignToHolder(0, null, null): supported, every fiducial, project place -> expected place.
            Assert.True(holder.GetAlignmentSupported(out string reason), reason);
            var angle = app.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToRendarioType();
            var mappings = holder.Fiducials.Select(f =>
            {
                var p = f.GetProjectStageLocation(angle);
                var q = f.GetExpectedStageLocation(angle);
                return new PointMapping(new Point(p.X.RawValue, p.Y.RawValue), new Point(q.X.RawValue, q.Y.RawValue));
            }).ToList();
            ApplyAlignmentAllLayers(Leaves(), mappings, "Holder coarse align platform: " + app.ActiveMicroscopeManager.PluginGuid);

            AssertNear(new Point(0.01, -1e-3), layer.TransformHistory.Aggregate().Transform(new Point(0.01, 0)));
            Assert.False(new HolderLayer(new HolderDefinition { Guid = Guid.NewGuid(), Name = "Bare" }).GetAlignmentSupported(out reason));
            Assert.Contains("no fiducials", reason);
        }

        [Fact]
        public void AcquiringOneFiducialHereMovesTheStageThereAndAnAbortedJobLeavesTheQueue()
        {
            var microscope = app.ActiveMicroscopeManager;
            var holder = ProjectHolder(out var requests);

            // AcquireFiducialHere("x;y") with F2 selected: the user's place (metres, the stage's R) on its request only.
            var userLocation = new SalPosition();
            userLocation.X = new Rendario.Types.Length(0.015, Rendario.Types.LinearUnit.Meters);
            userLocation.Y = new Rendario.Types.Length(-0.005, Rendario.Types.LinearUnit.Meters);
            userLocation.R = microscope.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
            var request = requests.Single(r => r.Fiducial.Name == "F2");
            request.Location = userLocation;
            request.Fiducial.UserLocation = userLocation;
            var asked = new List<string>();

            // The prompt's Abort: LoadLocalCalibration, CleanUp, then the job is told to abort.
            Acquire(holder, new List<FiducialRequest> { request }, f =>
            {
                asked.Add(f.Name);
                holder.LoadLocalCalibration();
                holder.CleanUp(project.FileSystemLocation);
                return AdjustResponse.Abort;
            });

            Assert.Equal(new[] { "F2" }, asked);
            Assert.Equal(0.015, microscope.CurrentStagePosition.X.Value.Meters, 9);
            Assert.Equal(-0.005, microscope.CurrentStagePosition.Y.Value.Meters, 9);
            Assert.False(request.Fiducial.Acquired);
            Assert.Equal(JobState.Idle, app.JobDirector.State);
        }

        [Fact]
        public void TheHolderPanelSavesAndClearsTheMachinesHolderOffsetAndCalibration()
        {
            var holder = ProjectHolder(out _);
            var definition = holder.HolderDefinition;
            int offsetChanges = 0, calibrationChanges = 0;
            holder.LocalOffsetChanged += (s, e) => offsetChanges++;
            holder.CalibratedChanged += (s, e) => calibrationChanges++;
            // The holder was aligned 1 mm to the right.
            holder.HolderOutline.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 1e-3, 0), "Holder 2 Point Alignment"));
            var zero = new Rendario.Types.Angle(0, Rendario.Types.AngleUnit.Degrees);

            // Save local offset (after Yes): the next holder of this kind on this machine sits there.
            holder.SaveLocalOffset();
            Assert.True(holder.LocalOffsetAvailable);
            var next = new HolderLayer(definition);
            Assert.Equal(1e-3, next.HolderOutline.CenterX, 12);
            Assert.Equal(-0.019, next.Fiducials[0].GetExpectedStageLocation(zero).X.RawValue, 9);

            // Clear local offset and clear local calibration (after Yes).
            holder.DeleteLocalOffset();
            foreach (var f in holder.Fiducials)
                f.SetFound(0, 0, 0, null);
            holder.Initialize();
            holder.SaveLocalCalibration();
            Assert.True(holder.Calibrated);
            holder.DeleteLocalCalibration();

            Assert.False(holder.LocalOffsetAvailable);
            Assert.False(holder.Calibrated);
            Assert.False(holder.FiducialInitialized);
            Assert.Equal(0, new HolderLayer(definition).HolderOutline.CenterX);
            Assert.Equal(2, offsetChanges);
            Assert.Equal(2, calibrationChanges);

            // A sample area of a shipped holder clicked: the view centres on FromTopLeft(Location, Shape.ToSizeLength()).
            var area = HolderManager.GetHolderManager().AvailableHolders.Values.SelectMany(h => h.SampleAreaDefinitons).First();
            var fov = BaseTypes.FovRectangle.FromTopLeft(area.Location, area.Shape.ToSizeLength());
            Assert.Equal(area.Shape.Width, fov.Width.Meters, 12);
            Assert.Equal(area.GetCenter().X.RawValue, fov.X.Meters, 12);
            Assert.Equal(area.GetCenter().Y.RawValue, fov.Y.Meters, 12);
        }

        [Fact]
        public void TheAlignToolTurnsTheStageSoTheTwoPointsLieLevel()
        {
            var microscope = app.ActiveMicroscopeManager;
            Assert.True(microscope.IsStageRotationSupported && microscope.CanRotateStage);
            microscope.MoveTo(this, new BaseTypes.Position(BaseTypes.Length.FromMeters(1e-3), BaseTypes.Length.FromMeters(0), null, BaseTypes.Angle.FromDegrees(10)));
            Point p1 = new Point(0, 0), p2 = new Point(1e-3, 1e-3);

            // alignWorker_DoWork (stage): the angle of point 1 to point 2; the stage XY turned back by it and R turned on by it.
            double rotation = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            SalPosition original = microscope.CurrentStagePosition.ToSalPosition();
            var point = new[] { new Point(original.X.GetValue(SIPrefix.none), original.Y.GetValue(SIPrefix.none)) };
            var transform = Matrix.Identity;
            transform.Rotate(-(180.0 * rotation / Math.PI));
            transform.Transform(point);
            var newR = original.R + new QAngle(rotation, QAngleUnit.Radians);
            var updated = new SalPosition(new QLength(point[0].X, SIPrefix.none), new QLength(point[0].Y, SIPrefix.none), null, newR, null);
            microscope.MoveTo(this, updated.ToBase());

            var now = microscope.CurrentStagePosition;
            Assert.Equal(55, now.R.Value.Degrees, 6);
            Assert.Equal(Math.Sqrt(0.5) * 1e-3, now.X.Value.Meters, 9);
            Assert.Equal(-Math.Sqrt(0.5) * 1e-3, now.Y.Value.Meters, 9);
        }
    }
}
