/*
 * Drives the project-level managers and jobs against the project that the ProjectFixture base
 * provides, writing tile images and settings to disk and checking what comes back. Each test
 * builds tile layers from generated grayscale images, runs a job either on the application's job
 * director through RunInDirector or synchronously with Run, and then reads the results back
 * through TileImages, ImageFileReader or a freshly built manager. The tests share the fixture's
 * app, project and group fields. A manager built over a new PerseusConfigurationManager stands in
 * for a restart, so it sees only what was persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Imaging.IO;
using Rendario.Types;
using Xunit;
using TileLayerManager = Rendario.Applications.Perseus.Tiling.TileLayerManager;

namespace Perseus.Tests
{
    /// <summary>Stitching, projection, template and grid managers on a project in a temporary folder.</summary>
    public class ManagersTests : ProjectFixture
    {

        /// <summary>
        /// Builds a manager on the fixture's application. Passing a new PerseusConfigurationManager
        /// instead of the application's one lets a test read back only what was persisted. The
        /// microscope manager is handed over as a delegate over app.ActiveMicroscopeManager, so it
        /// returns whichever microscope is active when it is invoked.
        /// </summary>
        private TileLayerManager NewTileLayerManager(IConfigurationManager configuration = null)
        {
            return new TileLayerManager(configuration ?? app.ConfigurationManager, app.ProjectManager, app.PluginContainer, null, () => app.ActiveMicroscopeManager);
        }

        /// <summary>
        /// Gives a deterministic intensity for each pixel of each tile and plane: the weighted sum
        /// is taken modulo 61 and then multiplied by 100, so values run from 0 to 6000 in steps of
        /// 100. For example, x=1, y=0 at column 0, row 0 gives 700 on plane 0 (7 % 61) and 400 on
        /// plane 2 (7 + 58 = 65, 65 % 61 = 4). Because the planes differ, both the maximum and the
        /// minimum are really tested.
        /// </summary>
        private static int Pattern(int column, int row, int plane, int x, int y) => (x * 7 + y * 13 + plane * 29 + column * 3 + row * 5) % 61 * 100;

        /// <summary>
        /// Queues a job, starts the director and blocks the test until the job reaches Completed or
        /// Failed, failing if neither happens within 60 seconds. A Failed job then fails the final
        /// assertion instead of passing silently.
        /// </summary>
        private static void RunInDirector(IJobDirector director, IJob job)
        {
            var done = new ManualResetEventSlim();
            // The handler is attached before the job is queued, so a job that finishes quickly
            // cannot change state before anyone is listening.
            job.StateChanged += (s, e) => { if (job.State == JobState.Completed || job.State == JobState.Failed) done.Set(); };
            director.QueueJob(job);
            director.Start();
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(JobState.Completed, job.State);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MipJobTakesTheMaximumOrWhenInverseTheMinimumOfTheChosenPlanes(bool inverse)
        {
            var source = AcquiredLayer(2, 1, 3, 8, (c, r, p, ch) => Gray(8, 8, (x, y) => Pattern(c, r, p, x, y)));
            // CopyGrid gives a target with the source's grid but no acquired tiles, which the
            // assertion confirms before the job fills it.
            var target = NewTileLayerManager().CopyGrid(source, group, "MIP", false);
            Assert.False(target.Tiles[0, 0].Acquired);

            // Only planes 0 and 2 are projected, so plane 1 must not influence the result; inverse
            // switches the maximum to the minimum.
            RunInDirector(app.JobDirector, new MipJob(source, target, new List<int> { 0, 2 }, inverse, ProjectionTechnique.MaximumIntensityProjection));

            // Each target tile must now be acquired and hold, per pixel, the maximum (or minimum)
            // of the two chosen planes' Pattern values, recomputed here from the tile's column and
            // row.
            foreach (TileData tile in target.Tiles)
            {
                Assert.True(tile.Acquired);
                using (var image = TileImages.Load(target, tile, project.FileSystemLocation, 0, 0, 0))
                {
                    for (int y = 0; y < 8; y++)
                    {
                        for (int x = 0; x < 8; x++)
                        {
                            int a = Pattern(tile.Column, tile.Row, 0, x, y), b = Pattern(tile.Column, tile.Row, 2, x, y);
                            Assert.Equal(inverse ? Math.Min(a, b) : Math.Max(a, b), image.GetIntensity(x, y));
                        }
                    }
                }
            }
            // The projection collapses the chosen planes into a single plane.
            Assert.Equal(1, target.Planes);
        }

        [Fact]
        public void AverageProjectionTakesTheRoundedMean()
        {
            // Plane 0 is 100 everywhere and plane 1 is 301, so the mean is 200.5, which must come
            // out rounded to 201 and not truncated to 200.
            var source = AcquiredLayer(1, 1, 2, 4, (c, r, p, ch) => Gray(4, 4, (x, y) => p == 0 ? 100 : 301));
            var target = source.Copy(true, true);
            group.Layers.Add(target);
            // The job runs synchronously on the test thread instead of through the director, so it
            // is told the project folder directly through ProjectLocation.
            var job = new MipJob(source, target, new List<int> { 0, 1 }, false, ProjectionTechnique.AverageIntensityProjection) { ProjectLocation = project.FileSystemLocation };
            job.Run();
            using (var image = TileImages.Load(target, target.Tiles[0, 0], project.FileSystemLocation, 0, 0, 0))
                Assert.Equal(201, image.GetIntensity(3, 3));
        }

        [Fact]
        public void TemplatesArePersistedAndShapeNewTileLayers()
        {
            var manager = NewTileLayerManager();
            // A 1 by 1 layer whose tile width (2e-4 m) and 20 % overlaps are the values the
            // template must carry over.
            var layer = new TileLayer("Source", 1, 1) { TileHfw = new Length(2e-4, LinearUnit.Meters), OverlapHorizontal = new Percentage(20), OverlapVertical = new Percentage(20) };
            var template = manager.CreateTemplateFromTileLayer(layer);
            var added = new List<TileSetTemplate>();
            // Subscribed before AddTemplate, so the event raised by adding is recorded exactly
            // once, as the next assertion requires.
            manager.TemplateAdded += (s, e) => added.Add(e.Data);
            manager.AddTemplate(template);
            Assert.Equal(new[] { template }, added);

            // A new start reads the template back from the settings folder.
            var restarted = NewTileLayerManager(new PerseusConfigurationManager());
            // Assert.Single also proves that the template was written once, not duplicated, and
            // that nothing else was stored beside it.
            var read = Assert.Single(restarted.Templates);
            Assert.Equal(template.Guid, read.Guid);
            Assert.Equal("Source", read.DisplayName);

            // The template supplies tile width and overlap, while the position and size say where
            // the new layer goes and how much it must cover; null is passed for the arguments this
            // test does not need.
            var created = restarted.CreateNewTileLayer(null, group, "New", new PointLength(0.01, 0.02, LinearUnit.Meters),
                new SizeLength(1e-3, 1e-4, LinearUnit.Meters), read, null);
            Assert.Equal(2e-4, created.TileHfw.RawValue, 9);
            Assert.Equal(20, created.OverlapHorizontal.RawValue);
            // Just enough columns to cover the requested width.
            Assert.True(created.TotalHfw.RawValue >= 1e-3);
            // One column's step is 2e-4 m less 20 % overlap, i.e. 1.6e-4 m. The total minus that
            // step staying below 1e-3 m means one fewer column would not cover the requested
            // width.
            Assert.True(created.TotalHfw.RawValue - 2e-4 * 0.8 < 1e-3);
            // The requested X of 0.01 m becomes the layer's center.
            Assert.Equal(0.01, created.CenterX, 9);
            Assert.Contains(created, group.Layers);

            // Removal is persisted too: yet another fresh configuration reads no templates.
            restarted.RemoveTemplate(read);
            Assert.Empty(NewTileLayerManager(new PerseusConfigurationManager()).Templates);
        }

        [Fact]
        public void ExportedGridIsImportedAsANewLayerWithoutTiles()
        {
            var manager = NewTileLayerManager();
            // 3 columns by 2 rows with acquired tiles, so the check below shows that the import
            // does not carry acquisition over.
            var layer = AcquiredLayer(3, 2, 1, 4, (c, r, p, ch) => Gray(4, 4, (x, y) => 1));
            layer.TileHfw = new Length(3e-4, LinearUnit.Meters);
            string file = Path.Combine(appData, "grid.gridx");
            manager.ExportGrid(layer, file);

            var imported = manager.ImportGrid(group, file);
            // The import creates a fresh layer with a new Guid and a new display name, but the
            // same column and row counts and tile width.
            Assert.NotEqual(layer.Guid, imported.Guid);
            Assert.Equal(3, imported.Columns);
            Assert.Equal(2, imported.Rows);
            Assert.Equal(3e-4, imported.TileHfw.RawValue, 9);
            Assert.False(imported.HasAcquiredTiles);
            Assert.NotEqual(layer.DisplayName, imported.DisplayName);
            Assert.Contains(imported, group.Layers);

            // A well-formed XML file whose root is not a grid is rejected with
            // InvalidDataException.
            File.WriteAllText(file, "<Other/>");
            Assert.Throws<InvalidDataException>(() => manager.ImportGrid(group, file));
        }

        [Fact]
        public void StitchJobRegistersTheTilesAndWritesTheMosaic()
        {
            // A 2 by 2 grid whose expected full image comes back in whole, so the stitched mosaic
            // can be compared with it pixel for pixel.
            var layer = TexturedLayer(2, 2, 1, out RawImage whole);
            // The output path has no extension; the job appends one per image format, .raw here
            // and .tif below.
            string output = Path.Combine(appData, "out", "stitched");

            var job = new StitchJob(layer, 0, 0, null, project.FileSystemLocation, output, false, false) { ImageFormat = ImageFormat.Raw };
            RunInDirector(app.JobDirector, job);

            Assert.All(layer.Tiles.Cast<TileData>(), t => Assert.True(t.RegistrationDetails.IsRegistered));
            // The mosaic must be 112 by 112 and match the whole image at every fifth pixel in both
            // directions, which holds only if the tiles were placed at their true offsets.
            using (var mosaic = ImageFileReader.Load(output + ".raw"))
            {
                Assert.Equal(112, mosaic.Descriptor.Width);
                Assert.Equal(112, mosaic.Descriptor.Height);
                for (int y = 0; y < 112; y += 5)
                    for (int x = 0; x < 112; x += 5)
                        Assert.Equal(whole.GetIntensity(x, y), mosaic.GetIntensity(x, y));
            }

            // A 2 by 2 grid has four adjacent pairs, two horizontal and two vertical, and each
            // stored pair must carry a valid registration.
            var store = app.StitchManager.GetStitchingDataStore(layer, project.FileSystemLocation, false);
            Assert.Equal(4, store.Registrations.Count);
            Assert.All(store.Registrations.Pairs, p => Assert.True(p.Registration.IsValid));

            // Run synchronously with other flags and TIFF output; only the first four bytes, the
            // little-endian TIFF signature, are checked, not the pixels.
            var tiff = new StitchJob(layer, 0, 0, null, project.FileSystemLocation, output, true, true) { ImageFormat = ImageFormat.Tiff };
            tiff.Run();
            Assert.Equal(new byte[] { (byte)'I', (byte)'I', 42, 0 }, File.ReadAllBytes(output + ".tif").Take(4).ToArray());
        }

        [Fact]
        public void UnmatchedTilesStayUnregisteredUntilTheEditedRegistrationsAreReviewed()
        {
            // Flat images give no correlation, so the pair keeps its nominal offset, marked invalid.
            var layer = AcquiredLayer(2, 1, 1, 32, (c, r, p, ch) => Gray(32, 32, (x, y) => 500));
            var manager = app.StitchManager;
            // Right after the store is fetched, both tiles of the only pair are reported as failed
            // registrations.
            var store = manager.GetStitchingDataStore(layer, project.FileSystemLocation, true);
            Assert.Equal(2, layer.GetFailedRegistrationTiles().Count);

            // The view edits the right tile's registration from its side (the inverse) ...
            var right = store.TileSet.Tiles[0, 1];
            // The right tile's LeftNeighbor registration is inverted to see the pair from the
            // right tile's side. The test relies on edits made to that inverse being written back
            // to the stored pair when it is saved.
            var edit = store.Registrations.GetRegistration(Rendario.Stitching.Types.AdjacentPosition.LeftNeighbor, right).Inverse;
            // -20 seen from the right tile means the right tile sits 20 pixels to the right of the
            // left one, the 20f checked at the end.
            edit.RelativePosition = new System.Drawing.PointF(-20, 0);
            edit.IsValid = true;
            // The edit is saved first, and Reoptomize then recomputes the layer's registration
            // state from the project folder.
            manager.SaveStitchingDataStore(store, layer, project.FileSystemLocation);
            manager.Reoptomize(layer, project.FileSystemLocation);

            // ... which places the right tile 20 pixels from the left one and counts every tile placed.
            Assert.Empty(layer.GetFailedRegistrationTiles());
            // Positions are computed from stitch data loaded back from the project, so the
            // assertion checks what was persisted, not the in-memory store.
            var positions = TileLayerRegistration.Place(StitchingDataStoreManager.LoadTileLayerStitchData(layer, project.FileSystemLocation), layer);
            Assert.Equal(20f, positions[new Rendario.Stitching.Types.TileKey(0, 1)].X, 3);
        }

        [Fact]
        public void AcquiredTilesAreQueuedIntoADownsampledPyramidOfTheLayer()
        {
            // A 2 by 1 layer with 300 by 300 pixel scans; each tile gets a flat image of 1000 plus
            // its column, so 1000 on the left and 1001 on the right.
            var layer = new TileLayer("Acquiring", 2, 1) { ScanResolution = new System.Drawing.Size(300, 300) };
            group.Layers.Add(layer);
            bool busy = false;
            // IsBusyChanged tracks whether the pyramid manager is still working; the poll below
            // waits until it is idle.
            app.ImagePyramidManager.IsBusyChanged += (s, e) => busy = e.Data;
            foreach (TileData tile in layer.Tiles)
            {
                TileImages.Save(Gray(300, 300, (x, y) => 1000 + tile.Column), layer, tile, project.FileSystemLocation, 0, 0, 0);
                tile.Acquired = true;
            }

            var pyramid = app.ImagePyramidManager.Get(layer.Guid);
            // Polls for up to 200 × 100 ms = 20 s, until the manager is idle, the pyramid exists
            // and it is wide enough to cover both tiles.
            for (int i = 0; i < 200 && (busy || pyramid == null || pyramid.ImageSize.Width < 570); i++)
            {
                Thread.Sleep(100);
                pyramid = app.ImagePyramidManager.Get(layer.Guid);
            }
            // Two tiles 270 pixels apart (10 % overlap), halved down to at most 256 pixels.
            Assert.Equal(570, pyramid.ImageSize.Width);
            // Halving gives 570 → 285 → about 142, and the first width not above 256 ends the
            // pyramid, so there are three levels.
            Assert.Equal(3, pyramid.LevelCount);
            using (var level = pyramid.LoadLevel(1))
            {
                // At level 1 each pixel covers two full-resolution ones, so x = 284 maps to about
                // 568, inside the right tile that starts at 270; hence 1001.
                Assert.Equal(285, level.Descriptor.Width);
                Assert.Equal(1001, level.GetIntensity(284, 10));
            }
        }

        [Fact]
        public void FiducialJobAcquiresAtTheFiducialAndFollowsTheAnswers()
        {
            // The fixture's active microscope is the offline one; it is connected so the job has a
            // microscope to acquire with.
            var microscope = (global::Perseus.Microscope.Offline.OfflineMicroscope)app.ActiveMicroscopeManager;
            microscope.Connect();
            var definition = new HolderDefinition { Guid = Guid.NewGuid(), Name = "Slide holder" };
            // Two fiducials of equal size, mirrored in X; the holder layer built from this
            // definition exposes them as its fiducials.
            definition.FiducialDefinitions.Add(new FiducialDefinition { Name = "F1", X = -0.038, Y = 0.013, Width = 5e-4, Height = 5e-4 });
            definition.FiducialDefinitions.Add(new FiducialDefinition { Name = "F2", X = 0.038, Y = 0.013, Width = 5e-4, Height = 5e-4 });
            var holder = new HolderLayer(definition);
            var requests = holder.Fiducials.Take(2).Select(f => new FiducialRequest(f, null)).ToList();
            var asked = new List<string>();
            // The prompt is called for each fiducial in request order. F1 gets a target offset of
            // 1e-5 and the job continues, while F2 is skipped, so only F1 should end up acquired.
            var job = new HolderFiducialAcquireJob(holder, requests, false, false, null)
            {
                PromptForUser = (f, text) =>
                {
                    asked.Add(f.Name);
                    if (f == requests[1].Fiducial)
                        return AdjustResponse.Skip;
                    // Sets where the fiducial was found in its target image; the found stage
                    // location must add this offset to the expected one.
                    f.SetTargetLocation(new System.Windows.Point(1e-5, 0));
                    return AdjustResponse.Continue;
                }
            };
            RunInDirector(app.JobDirector, job);

            Assert.Equal(new[] { "F1", "F2" }, asked);
            var first = requests[0].Fiducial;
            Assert.True(first.Acquired);
            Assert.False(requests[1].Fiducial.Acquired);
            Assert.True(File.Exists(first.TargetImage.GetFullImagePath(project.FileSystemLocation)));
            // Found where the stage stood (the expected place of F1) plus the target offset.
            var found = first.GetFoundStageLocation(new Rendario.Common.Quantities.Angle(0, Rendario.Common.Quantities.AngleUnit.Degrees));
            var expected = first.GetExpectedStageLocation(new Angle(0, AngleUnit.Degrees));
            // Precision 6 rounds to six decimals, which is fine enough to see the 1e-5 (0.00001)
            // offset in the found X.
            Assert.Equal(expected.X.RawValue + 1e-5, found.X.RawValue, 6);
        }
    }
}
