/*
 * Each fact builds layers in the fixture's group, replays one layer-tree command through the
 * application's services, and asserts on the project model, on files under the project folder, or
 * on view-model state. The services used are the selection service, the layers manager, the tile
 * layer manager, the image pyramid manager and several panel view models. The project, its group,
 * app and appData come from ProjectFixture. The constructor leaves that group as the project's
 * only top-level group, which later facts rely on when they read LayerGroups[0]. AcquiredLayer
 * builds a tile set with real tile images and pyramids, and the RunToEnd overloads start a
 * background job and block until its Finished event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Rendario;
using Rendario.Applications.Common;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.ViewModels.Utility;
using Rendario.Imaging.IO;
using Rendario.Types;
using Xunit;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using PluginTileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Perseus.Tests
{
    /// <summary>
    /// The layer tree's jobs on a project in a temporary folder. The layer control and its rows don't
    /// load under Mono: their jobs are run here through the same back-end calls in the same order.
    /// </summary>
    public class LayersTests : ProjectFixture
    {
        /// <summary>
        /// The app's selection service. Facts select through it or through the layers' own
        /// IsSelected and CurrentLayer, then read SelectedLayers and CurrentLayer back from it.
        /// </summary>
        private readonly ISelectionServiceHandler selection;

        /// <summary>
        /// The ToList copy in the loop lets it remove groups from LayerGroups without enumerating
        /// the collection it is changing.
        /// </summary>
        public LayersTests() : base(synchronizeInline: true)
        {
            // The test's group is the project's only one.
            foreach (var other in project.LayerGroups.Where(g => g != group).ToList())
                project.LayerGroups.Remove(other);
            selection = app.ServiceContainer.GetService<ISelectionServiceHandler>();
        }

        /// <summary>
        /// The project's folder on disk; tile folders, layer data folders and pyramid locations are
        /// all derived from it.
        /// </summary>
        private string ProjectDir => project.FileSystemLocation;

        /// <summary>
        /// A cast to the concrete manager, needed for UpdateTileLayerPyramids. It throws
        /// InvalidCastException if the app holds another implementation.
        /// </summary>
        private PerseusImagePyramidManager Pyramids => (PerseusImagePyramidManager)app.ImagePyramidManager;

        /// <summary>A 2 x 1 tile layer in the group whose tiles are acquired, one image per channel (value 100, 200 ...), with its pyramids.</summary>
        private TileLayer AcquiredLayer(params string[] channels)
        {
            // The image lambda ignores position and uses only the channel index ch. For channels
            // "DAPI" and "A/B", every tile of channel 1 is a flat 8 x 8 image of 200, which the
            // split fact later reads back at pixel (3, 3).
            var layer = AcquiredLayer(2, 1, 1, 8, (c, r, p, ch) => Gray(8, 8, (x, y) => 100 * (ch + 1)), channels);
            // Pyramids are built only after the tiles exist, so Get(layer.Guid) returns a pyramid,
            // as the reset fact checks first.
            Pyramids.UpdateTileLayerPyramids(layer, ProjectDir);
            return layer;
        }

        /// <summary>
        /// The handler is attached before Run, and a ManualResetEventSlim stays set once signalled,
        /// so a Finished raised during Run itself is still seen. A wait longer than 20 s fails
        /// Assert.True. The exception carried by the event arguments must be null.
        /// </summary>
        private static void RunToEnd(IImagePyramidCreator creator)
        {
            var done = new ManualResetEventSlim();
            Exception error = null;
            creator.Finished += (s, e) => { error = e.Exception; done.Set(); };
            creator.Run();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(error);
        }

        /// <summary>
        /// Same pattern as the creator overload, but the failure is read from the process's
        /// Exception property after Finished, not from the event arguments.
        /// </summary>
        private static void RunToEnd(BackgroundProcess process)
        {
            var done = new ManualResetEventSlim();
            process.Finished += (s, e) => done.Set();
            process.Run();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(process.Exception);
        }

        /// <summary>
        /// Replays the tree's three selection modes by writing IsSelected and CurrentLayer
        /// directly, then checks that the selection service and the CurrentLayerChanged event
        /// agree.
        /// </summary>
        [Fact]
        public void SelectionSetOnTheLayersReplacesAddsAndTogglesAndTheServiceFollows()
        {
            var tiles = new TileLayer("Tiles", 1, 1);
            var notes = new AnnotationLayer { DisplayName = "Notes" };
            group.Layers.Add(tiles);
            group.Layers.Add(notes);
            int currentChanges = 0;
            app.ProjectWatcher.CurrentLayerChanged += (s, e) => currentChanges++;

            // Replace: every project layer is rewritten, the last item becomes current.
            foreach (ILayer layer in project.AllLayers<ILayer>(false))
                layer.IsSelected = layer == tiles;
            project.CurrentLayer = tiles;
            // Assert.Equal on sequences compares element by element in order, so the service must
            // list exactly tiles and nothing else.
            Assert.Equal(new ILayer[] { tiles }, selection.SelectedLayers);
            Assert.Same(tiles, selection.CurrentLayer);

            // Add: the others keep their state.
            notes.IsSelected = true;
            project.CurrentLayer = notes;
            // The expected order is tiles then notes, the order in which they were selected.
            Assert.Equal(new ILayer[] { tiles, notes }, selection.SelectedLayers);

            // Toggle (add mode, remove duplicate): a selected item is deselected.
            tiles.IsSelected = !tiles.IsSelected;
            // Toggling writes only IsSelected, so the service drops tiles while CurrentLayer stays
            // notes.
            Assert.Equal(new ILayer[] { notes }, selection.SelectedLayers);
            Assert.Same(notes, selection.CurrentLayer);
            // Two raises, one per CurrentLayer assignment above; the toggle assigned no current
            // layer and must add none.
            Assert.Equal(2, currentChanges);
        }

        [Fact]
        public void WithoutAGroupForTileSetsANewUniquelyNamedGroupTakesTheTileSetAtThePoint()
        {
            // The fixture's group is replaced by a PreviewLayer named "Layer", so no top-level
            // entry grants AddTileLayer, as the next assert checks.
            project.LayerGroups.Remove(group);
            project.LayerGroups.Add(new PreviewLayer { DisplayName = "Layer" });
            Assert.DoesNotContain(project.LayerGroups, g => g.Permissions.HasFlag(LayerPermission.AddTileLayer));

            // AddTileLayer: no group takes tile sets, so a group "Layer" is made (as AddLayerGroup does).
            var target = new LayerGroup { DisplayName = "Layer" };
            // With a null parent the name is made unique against the top-level entries. "Layer" is
            // taken by the preview, so the new group becomes "Layer (2)".
            project.AssignUniqueLayerName(null, target);
            project.LayerGroups.Add(target);
            selection.Select(target);
            // First throws if no tile layer manager plugin is registered.
            var manager = app.PluginContainer.GetServices<PluginTileLayerManager>().First();
            // The drop point is 0.2 mm, -0.1 mm in meters; the new tile set's centre must match it
            // to 12 decimal places.
            var point = new PointLength(new Length(2e-4, LinearUnit.Meters), new Length(-1e-4, LinearUnit.Meters));
            TileLayer created = app.TileLayerManager.CreateNewTileLayer(manager, target, "Tiles", point, null, null, false);
            selection.Select(created);

            Assert.Equal("Layer (2)", target.DisplayName);
            Assert.Equal(new ILayer[] { created }, target.Layers);
            Assert.Same(created, selection.CurrentLayer);
            Assert.Equal(2e-4, created.CenterX, 12);
            Assert.Equal(-1e-4, created.CenterY, 12);
            // A new tile set takes the active microscope's horizontal field width, in meters, as
            // its tile HFW.
            Assert.Equal(app.ActiveMicroscopeManager.Hfw.Meters, created.TileHfw.RawValue, 12);
        }

        [Fact]
        public void MovesGoToTheBoundsTheMoveChecksUseAndDropsLandBehindTheTargetOrAtTheEnd()
        {
            var other = new LayerGroup { DisplayName = "Other" };
            project.LayerGroups.Add(other);
            AnnotationLayer a = new AnnotationLayer(), b = new AnnotationLayer(), c = new AnnotationLayer(), y = new AnnotationLayer(), z = new AnnotationLayer();
            foreach (var layer in new[] { a, b, c })
                group.Layers.Add(layer);
            other.Layers.Add(y);
            other.Layers.Add(z);
            var moves = app.ServiceContainer.GetService<ILayersManagerService>();
            // The service works on adapters, so both the layer and the target group are wrapped
            // with CreateAdapter. A null index means no position was given.
            Action<ILayer, LayerGroup, int?> move = (layer, target, index) => moves.MoveLayer(layer.CreateAdapter(), target.CreateAdapter(), index);

            // From [a, b, c], index Count - 1 = 2 puts a last: [b, c, a].
            move(a, group, group.Layers.Count - 1);              // to front
            Assert.Equal(new ILayer[] { b, c, a }, group.Layers);
            // a is at 2, so the index is 3, past the last slot; the service leaves the order as it
            // is instead of throwing.
            move(a, group, group.Layers.IndexOf(a) + 1);         // down past the front: stays
            Assert.Equal(new ILayer[] { b, c, a }, group.Layers);
            // Index 2 - 1 = 1 gives [b, a, c].
            move(a, group, group.Layers.IndexOf(a) - 1);         // up
            Assert.Equal(new ILayer[] { b, a, c }, group.Layers);
            // Index 0 puts a first: [a, b, c]. The next move asks for index -1, which again
            // changes nothing.
            move(a, group, 0);                                   // to back
            move(a, group, group.Layers.IndexOf(a) - 1);         // up past the back: stays
            Assert.Equal(new ILayer[] { a, b, c }, group.Layers);

            // other holds [y, z]. Index IndexOf(y) + 1 = 1 inserts b right after y, and b also
            // leaves group.
            move(b, other, other.Layers.IndexOf(y) + 1);         // dropped on y of another group: behind it
            Assert.Equal(new ILayer[] { y, b, z }, other.Layers);
            // A null index appends c after z.
            move(c, other, null);                                // dropped on a group: at its end
            Assert.Equal(new ILayer[] { y, b, z, c }, other.Layers);
            Assert.Equal(new ILayer[] { a }, group.Layers);

            // Top-level groups are reordered with the collection's own Move, not through the
            // layers service; index 0 is the back.
            project.LayerGroups.Move(project.LayerGroups.IndexOf(other), 0);   // a top-level group to the back
            Assert.Equal(new[] { other, group }, project.LayerGroups);
        }

        [Fact]
        public void ACopiedGroupHoldsUnacquiredCopiesOfItsTileSetsOnlyAndCopiesAreMarkedOnce()
        {
            // A one-channel acquired tile set named "Tiles". Its copy must come out unacquired
            // even though the source has tiles on disk.
            var tiles = AcquiredLayer("DAPI");
            group.Layers.Add(new AnnotationLayer { DisplayName = "Notes" });

            // CopyLayerGroup
            var copy = (LayerGroup)group.Copy(false);
            // The assertions below expect the copied group to end with a single child, the one
            // CopyGrid adds. The group copy itself therefore brings none of group's layers, not
            // even the annotation.
            copy.DisplayName = copy.DisplayName + " (copy)";
            // "Group (copy)" clashes with nothing, so no number is appended, as asserted at 182.
            project.AssignUniqueLayerName(null, copy, true);
            project.LayerGroups.Add(copy);
            // Only tile layers are copied into the new group, so the annotation layer is skipped.
            foreach (var layer in group.Layers.OfType<TileLayer>())
                app.TileLayerManager.CopyGrid(layer, copy, layer.DisplayName + " (copy)", true);
            selection.Select(copy);

            Assert.Equal("Group (copy)", copy.DisplayName);
            Assert.NotEqual(group.Guid, copy.Guid);
            var copied = (TileLayer)Assert.Single(copy.Layers);
            Assert.Equal("Tiles (copy)", copied.DisplayName);
            Assert.NotEqual(tiles.Guid, copied.Guid);
            Assert.False(copied.HasAcquiredTiles);
            Assert.Same(copy, selection.CurrentLayer);

            // CopyTileSet of a copy keeps its name (made unique) and lands behind it in the active group.
            selection.Select(copied);
            // With copied selected, the active group is copy. The name "Tiles (copy)" is taken, so
            // the new layer is numbered rather than given another " (copy)" suffix, and it lands
            // right after copied.
            var again = app.TileLayerManager.CopyGrid(copied, project.FindActiveGroup(), copied.DisplayName, true);
            Assert.Equal("Tiles (copy) (2)", again.DisplayName);
            Assert.Equal(new ILayer[] { copied, again }, copy.Layers);
        }

        [Fact]
        public void ImportedImagesBecomePyramidLayersWithTheirHistograms()
        {
            // Both files are written under the fixture's appData folder, outside the project, as
            // files chosen for import would be.
            string tif = Path.Combine(appData, "scan.tif"), raw = Path.Combine(appData, "wide.raw");
            // Left half 10, right half 60000, so the histogram must count all 64 x 32 = 2048
            // pixels and report a maximum of 60000.
            ImageFileWriter.Save(Gray(64, 32, (x, y) => x < 32 ? 10 : 60000), tif);
            ImageFileWriter.Save(Gray(40, 20, (x, y) => 500), raw);
            var pyramids = app.ImagePyramidManager;

            // ImageImporter.ProcessImage, an image file
            var image = new ImagePyramidLayer(Path.GetFileNameWithoutExtension(tif), false, tif);
            // The name is made unique within group before the pyramid is built, even though the
            // layer is added to the group only at 225.
            project.AssignUniqueLayerName(group, image);
            // The pyramid is created and waited for first, because the histogram calculator below
            // reads it through pyramids.Get(image.Guid).
            RunToEnd(pyramids.CreatePyramidFromImage(tif, image));
            using (var calculator = new ImagePyramidHistogramCalculator())
            {
                // The calculator fills the channel's own Histogram object in place; the using
                // block disposes the calculator after RunToEnd returns.
                calculator.Initialize(pyramids.Get(image.Guid), image.ChannelDefinitions[0].Histogram);
                RunToEnd(calculator);
            }

            // ... and a .raw file
            var large = new LargeImageLayer(raw) { Source = LargeImageLayer.ImageSource.ORAMRawFile };
            project.AssignUniqueLayerName(group, large);
            // The .raw path goes through the large-image pyramid creator and is then found by the
            // layer's Guid like the tif.
            RunToEnd(pyramids.CreatePyramidFromLargeImage(large));
            using (var calculator = new LargeImageHistogramCalculator())
            {
                // The histogram is read from the large image's loaded content, which is unloaded
                // only after the calculator has run.
                calculator.Initialize(large.LargeImage, large.ChannelDefinitions[0].Histogram);
                RunToEnd(calculator);
            }
            large.UnloadImageContent();
            // Both layers join the group only after their pyramids and histograms are complete.
            group.Layers.Add(image);
            group.Layers.Add(large);

            Assert.Equal(new System.Drawing.Size(64, 32), pyramids.Get(image.Guid).ImageSize);
            Assert.Equal(new System.Drawing.Size(40, 20), pyramids.Get(large.Guid).ImageSize);
            var histogram = image.ChannelDefinitions[0].Histogram;
            // Bins are summed as long: 64 x 32 = 2048 pixels in total.
            Assert.Equal(64 * 32, histogram.Bins.Sum(n => (long)n));
            Assert.Equal(60000, histogram.PixelMax);
            // 40 x 20 = 800 pixels, all with value 500.
            Assert.Equal(40 * 20, large.ChannelDefinitions[0].Histogram.Bins.Sum(n => (long)n));
        }

        [Fact]
        public void AnHdViewIsFoundFromAFolderInsideItAndImportedWithItsChannelsAndSize()
        {
            string view = Path.Combine(appData, "view");
            var size = new SizeLength(2e-3, 1e-3, LinearUnit.Meters);
            // Two channel pyramids of 64 x 32 pixels under view, both with a physical size of 2 mm
            // x 1 mm.
            PerseusImagePyramidManager.BuildPyramid(Gray(64, 32, (x, y) => x), Path.Combine(view, "Channel0"), size);
            PerseusImagePyramidManager.BuildPyramid(Gray(64, 32, (x, y) => y), Path.Combine(view, "Channel1"), size);
            // A plain folder inside the view that holds no pyramid; this is the folder the user
            // picks.
            string chosen = Path.Combine(view, "Notes");
            Directory.CreateDirectory(chosen);
            var pyramids = app.ImagePyramidManager;

            // ImportPyramid: the chosen folder is checked, the view found from it is copied.
            Assert.Null(pyramids.GetPyramidLocationFromFilePath(appData));
            // From a folder inside the view, the lookup climbs to the view folder itself. From
            // appData, which lies above the view, it finds nothing.
            string location = pyramids.GetPyramidLocationFromFilePath(chosen);
            Assert.Equal(view, location);
            // Copying accepts only the resolved view folder; the picked subfolder is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => pyramids.PrepareCopyPyramidFiles(chosen, new ImagePyramidLayer("x")));
            // "imported_view" clashes with nothing in group, so it survives both the lookup and
            // the assignment unchanged.
            var layer = new ImagePyramidLayer(project.GetUniqueLayerName(group, "imported_view"));
            project.AssignUniqueLayerName(group, layer);
            var copier = pyramids.PrepareCopyPyramidFiles(location, layer);
            PyramidFilesCopyFinishedEventArgs finished = null;
            var done = new ManualResetEventSlim();
            // The event arguments are kept so that the exception and the destination layer can be
            // read after the wait.
            copier.Finished += (s, e) => { finished = e; done.Set(); };
            // The copy runs on another thread, so the test blocks on the event for up to 20 s.
            copier.RunInBackground();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(finished.Exception);

            // pyramidCopier_PyramidCopyFinished
            ImagePyramid pyramid = pyramids.ImportPyramid(finished.DestLayer);
            // Field widths come from the imported pyramid's physical size, giving WidthMeters 2e-3
            // and HeightMeters 1e-3.
            layer.HorizontalFieldWidth = pyramid.PhysicalSize.Width;
            layer.VerticalFieldWidth = pyramid.PhysicalSize.Height;
            group.Layers.Add(layer);
            selection.Select(layer);

            Assert.Equal("imported_view", layer.DisplayName);
            // One channel definition per channel folder, Channel0 and Channel1.
            Assert.Equal(2, layer.ChannelDefinitions.Count);
            Assert.Equal(new System.Drawing.Size(64, 32), pyramids.Get(layer.Guid).ImageSize);
            Assert.True(ImagePyramid.IsPyramid(PerseusImagePyramidManager.GetPyramidLocation(ProjectDir, layer.Guid, 1, 0)));
            Assert.Equal(2e-3, layer.WidthMeters, 12);
            Assert.Equal(1e-3, layer.HeightMeters, 12);
            Assert.Same(layer, selection.CurrentLayer);
        }

        [Fact]
        public void AResetTileSetLosesItsTilesImagesAndPyramids()
        {
            var layer = AcquiredLayer("DAPI");
            Assert.NotNull(app.ImagePyramidManager.Get(layer.Guid));

            // Registration and queued pyramid updates are stopped before Reset removes the layer's
            // files, in the order the tree's reset uses.
            app.StitchManager.StopRegistration(layer);
            app.ImagePyramidManager.StopQueuedPyramidUpdates(layer);
            layer.Reset(ProjectDir);

            Assert.False(layer.HasAcquiredTiles);
            // Reset removes the tile folder and drops the layer's pyramid from the manager as well
            // as clearing the acquired state.
            Assert.False(Directory.Exists(layer.GetTilesLocation(ProjectDir)));
            Assert.Null(app.ImagePyramidManager.Get(layer.Guid));
        }

        [Fact]
        public void ATileSetDeletedWhileItsTilesAreRegisteredAndItsPyramidUpdatedLeavesWithItsFiles()
        {
            // A 4 x 4 grid of 256 x 256 tiles: 16 tile images are saved and each is marked
            // acquired.
            var layer = new TileLayer("Tiles", 4, 4) { ScanResolution = new System.Drawing.Size(256, 256) };
            group.Layers.Add(layer);
            // An XOR pattern scaled by 16, so pixel values run from 0 to 255 x 16 = 4080.
            var image = Gray(256, 256, (x, y) => (x ^ y) * 16);
            foreach (TileData tile in layer.Tiles)
            {
                TileImages.Save(image, layer, tile, ProjectDir, 0, 0, 0);
                tile.Acquired = true;
            }

            // The layer is deleted through the same service call the tree uses, with the layer
            // wrapped in an adapter.
            app.ServiceContainer.GetService<ILayersManagerService>().DeleteLayer(layer.CreateAdapter());

            Assert.DoesNotContain(layer, group.Layers);
            Assert.False(Directory.Exists(PerseusProject.GetLayerDataFolder(ProjectDir, layer.Guid)));
            // The project is read back from disk, and it must hold no tile layer at all.
            Assert.Empty(app.ProjectManager.ReadProject(ProjectDir, true).AllLayers<TileLayer>(false));
        }

        [Fact]
        public void SplittingChannelsLeavesAGroupOfOneLayerPerChannelWithItsOwnFiles()
        {
            var before = new AnnotationLayer { DisplayName = "Before" };
            group.Layers.Add(before);
            // Two channels, filled with 100 (DAPI) and 200 (A/B). "Before" sits at index 0, so the
            // layer is at index 1.
            var layer = AcquiredLayer("DAPI", "A/B");
            var splitter = new TileChannelSplitter(app, new[] { layer }, null);
            // Run() does not compile under Mono (its Started event calls Dispatcher.Invoke(Action), which
            // Mono's WindowsBase lacks); the worker's split of one layer is called as Run calls it.
            typeof(TileChannelSplitter).GetMethod("SplitTileLayer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(splitter, new object[] { layer });

            // The group takes the layer's place and name; the layer and its tile folder are gone.
            var split = (LayerGroup)group.Layers[1];
            // The new group takes the layer's index, after "Before".
            Assert.Equal(new ILayer[] { before, split }, group.Layers);
            Assert.Equal("Tiles", split.DisplayName);
            Assert.False(Directory.Exists(layer.GetTilesLocation(ProjectDir)));
            // The channel name "A/B" appears as "A_B" in its part's display name.
            Assert.Equal(new[] { "Tiles (DAPI)", "Tiles (A_B)" }, split.Layers.Select(l => l.DisplayName));
            for (int i = 0; i < 2; i++)
            {
                var part = (TileLayer)split.Layers[i];
                var channel = Assert.Single(part.ChannelDefinitions);
                // Each part has exactly two tile files, one per tile of the 2 x 1 grid, compared
                // after sorting by name.
                Assert.Equal(new[] { "Tile_000-000-000_0-000.tif", "Tile_001-000-000_0-000.tif" },
                    Directory.GetFiles(part.GetTilesLocation(ProjectDir)).Select(Path.GetFileName).OrderBy(n => n));
                // Tile [1, 0] is the second column. Pixel (3, 3) reads 100 in part 0 and 200 in
                // part 1, so each part keeps only its own channel's data.
                using (var tile = TileImages.Load(part, part.Tiles[1, 0], ProjectDir, 0, 0, 0))
                    Assert.Equal(100 * (i + 1), tile.GetIntensity(3, 3));
                Assert.True(ImagePyramid.IsPyramid(PerseusImagePyramidManager.GetPyramidLocation(ProjectDir, part.Guid, 0, 0)));
                // The preprocess file stored at the part's location for index -1 must list exactly
                // one channel.
                var parameters = Assert.Single(MultiChannelPreprocessParameters.ReadFromFile(PerseusImagePyramidManager.GetPyramidLocation(project, part, -1)).Channels);
                Assert.True(parameters.IsVisible);
                // The channel's ARGB int is cast unchecked to uint, because it is negative
                // whenever the alpha byte is 0x80 or more. It is then compared with its alpha
                // forced to 0xFF.
                Assert.Equal(unchecked((uint)channel.IntensityColorArgb) | 0xFF000000, parameters.ColorArgb);
            }
        }

        [Fact]
        public void RenameHideAndOpacityReachTheLayerAndAreSavedWithTheProject()
        {
            var image = new ImagePyramidLayer("Image");
            group.Layers.Add(image);
            // The panel edits image directly, and its PropertyChanged names are collected to see
            // what it forwards.
            var panel = new BasicLayerEditControlViewModel { CurrentLayer = image };
            var changed = new List<string>();
            panel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            panel.DisplayName = "Renamed";
            panel.Opacity = 0.25;
            image.Visible = false;      // the row's Visible passes straight to the layer
            // The project is saved and then read back from disk, so the asserts check stored
            // values, not the in-memory layer.
            app.ProjectManager.SaveProject(true);

            // LayerGroups[0] is the fixture's group, the only one after the constructor, and image
            // is its first layer.
            var read = (ImagePyramidLayer)app.ProjectManager.ReadProject(ProjectDir, true).LayerGroups[0].Layers[0];
            Assert.Equal("Renamed", read.DisplayName);
            Assert.Equal(0.25, read.Opacity, 9);
            Assert.False(read.Visible);
            // Visible was set on the layer, not the panel, so its presence here shows that the
            // panel relays the layer's change notifications.
            Assert.Contains("Visible", changed);
            Assert.True(panel.IsEditable);
            Assert.False(panel.IsReadOnly);
            // A tile layer makes the same panel not editable.
            panel.CurrentLayer = new TileLayer("Tiles", 1, 1);
            Assert.False(panel.IsEditable);
        }

        [Fact]
        public void TheAnnotationPanelTakesANameWhileNoLayerIsSelected()
        {
            // With no current layer, a name typed into the panel is not kept: the getter returns
            // an empty string.
            var panel = new AnnotationViewModel(app);
            panel.DisplayName = "Dust";
            Assert.Equal(string.Empty, panel.DisplayName);
        }

        [Fact]
        public void ExportingTheSelectionHandsItToTheLayerExportViewModelThatTheContainerHolds()
        {
            var registered = new LayerExportViewModel(app);
            // The instance registered in the container must be the one that later raises the
            // request.
            app.ServiceContainer.AddService(registered);    // as MainWindowViewModel does
            object requester = null;
            EventHandler<ShowEventArgs> show = (s, e) => requester = e.RequestingViewModel;
            // The event is static and would outlive this test, so the handler is removed in
            // finally even when an assert fails.
            ViewModelBase.RequestShowProjectHistory += show;
            try
            {
                var exporter = app.ServiceContainer.GetService<LayerExportViewModel>();
                Assert.Same(registered, exporter);
                // Exporting group raises RequestShowProjectHistory with the exporter as the
                // requesting view model.
                exporter.ExportLayers(new List<ILayer> { group });
            }
            finally
            {
                ViewModelBase.RequestShowProjectHistory -= show;
            }
            Assert.Same(registered, requester);
        }

        [Fact]
        public void SquaringUpTurnsTheStageToTheAlignedLayerAndDrivingThereBringsItsCentre()
        {
            var microscope = app.ActiveMicroscopeManager;
            // The layer has a 5 degree angle and its centre at 1 mm, 0. Its transform history
            // holds a 10 degree rotation.
            var layer = new TileLayer("Tiles", 1, 1) { Angle = new Rendario.Types.Angle(5, AngleUnit.Degrees) };
            layer.SetCenter(1e-3, 0);
            var turn = Matrix.Identity;
            // WPF's Matrix.Rotate takes degrees.
            turn.Rotate(10);
            layer.TransformHistory.Add(new TransformData(turn, "rotation"));
            group.Layers.Add(layer);

            // SquareUpThreadProc: the angle of the transformed top edge plus the layer angle, R only.
            var bounds = layer.GetVisibleBounds();
            var points = new[] { new System.Windows.Point(bounds.Left.Meters, bounds.Top.Meters), new System.Windows.Point(bounds.Right.Meters, bounds.Top.Meters) };
            layer.TransformHistory.Aggregate().Transform(points);
            // Atan of the transformed top edge's slope gives 10 degrees, in radians. Adding the
            // layer's 5 degrees gives the 15 degrees asserted at 420. Atan only returns angles
            // between -90 and 90 degrees.
            double radians = Math.Atan((points[1].Y - points[0].Y) / (points[1].X - points[0].X));
            var position = microscope.CurrentStagePosition.ToSalPosition();
            position.R = new Rendario.Common.Quantities.Angle(radians, Rendario.Common.Quantities.AngleUnit.Radians) + (Rendario.Common.Quantities.Angle)layer.Angle;
            // X, Y and Z are cleared, and so are AT and BT below, so MoveTo turns only R.
            position.X = position.Y = position.Z = null;
            position.AT = position.BT = null;
            microscope.MoveTo(this, position.ToBase());
            Assert.Equal(15, microscope.CurrentStagePosition.R.Value.Degrees, 6);

            // DriveTo: the centre through the transforms, turned by layer R minus stage R.
            var p = new[] { new System.Windows.Point(layer.StagePosition.X.Value, layer.StagePosition.Y.Value) };
            // The centre (1e-3, 0) rotated by 10 degrees becomes about (0.985e-3, 0.174e-3).
            layer.TransformHistory.Aggregate().Transform(p);
            var reverse = Matrix.Identity;     // what new Matrix() is under WPF (Mono's is all zeros)
            // The stage now stands at 15 degrees. The asserted end point (1 mm, 0) requires this
            // turn to undo the 10 degree rotation exactly.
            reverse.Rotate(layer.StagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - microscope.CurrentStagePosition.R.Value.Degrees);
            reverse.Transform(p);
            // Wait blocks until the asynchronous move has finished, so the stage position can be
            // read right after.
            microscope.MoveToAsync(this, new BasePosition(Rendario.Applications.Perseus.Base.Types.Length.FromMeters(p[0].X), Rendario.Applications.Perseus.Base.Types.Length.FromMeters(p[0].Y))).Wait();
            Assert.Equal(1e-3, microscope.CurrentStagePosition.X.Value.Meters, 9);
            Assert.Equal(0, microscope.CurrentStagePosition.Y.Value.Meters, 9);
        }

        [Fact]
        public void TheNavCamAlignmentIsKeptInTheSettingsForTheNextStart()
        {
            var navCam = new LargeImageLayer { Source = LargeImageLayer.ImageSource.NavCam };
            // A pure translation by 2 mm, -1 mm, with no rotation or scale.
            navCam.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 2e-3, -1e-3), "nav"));
            app.ConfigurationManager.GetSettings<INavigationSettings>().NavigationImageAlignment = navCam.TransformHistory;

            // A fresh configuration manager reads the settings anew and must see the alignment
            // that was set through the app's own manager.
            var saved = new PerseusConfigurationManager().GetSettings<INavigationSettings>().NavigationImageAlignment;
            Assert.Equal(new Matrix(1, 0, 0, 1, 2e-3, -1e-3), saved.Aggregate());
        }

        /// <summary>
        /// A test plugin that offers itself as its only service, as both a group edit control and a
        /// group toolbar control. It serves only groups named "Group", the fixture's group.
        /// </summary>
        private sealed class EditControls : IPlugin, IGroupLayerEditControl, ILayerGroupToolbarControl
        {
            public Guid Guid { get; } = Guid.NewGuid();
            public string Name => "edit controls";
            public Version Version => new Version(1, 0);
            public IEnumerable<object> Services => new object[] { this };
            public object Control => "toolbar";
            public void Initialize(IPerseusApplication application) { }
            public bool CanServe(Rendario.Applications.Perseus.Plugin.Interfaces.ILayerGroup layerGroup) => layerGroup.DisplayName == "Group";
        }

        /// <summary>
        /// Runs each dispatched action at once on the calling thread, so panel updates are done
        /// before the next assert.
        /// </summary>
        private sealed class InlineDispatcher : IDispatcherService
        {
            public void BeginInvoke(Action action) => action();
        }

        [Fact]
        public void TheGroupPanelOffersThePlugInControlsThatServeTheSelectedGroup()
        {
            var controls = new EditControls();
            ((PluginContainer)app.PluginContainer).Add(controls);
            // Replaces the dispatcher service with the inline one before the panel is created.
            app.ServiceContainer.AddService<IDispatcherService>(new InlineDispatcher());
            var other = new LayerGroup { DisplayName = "Other" };
            project.LayerGroups.Add(other);
            var panel = new GroupEditControlViewModel(app);

            // group is named "Group", so the test plugin is offered both as an edit control and as
            // the one toolbar item.
            selection.Select(group);
            panel.CurrentLayer = group;
            Assert.Equal(new IGroupLayerEditControl[] { controls }, panel.InjectedControls);
            Assert.Single(panel.ToolbarItems);
            Assert.True(panel.Visible);

            // Only the selection changes here, and the panel follows it, dropping the plugin for
            // "Other".
            selection.Select(other);
            Assert.Empty(panel.InjectedControls);
            Assert.Empty(panel.ToolbarItems);
            // A holder layer hides the panel.
            panel.CurrentLayer = new HolderLayer();
            Assert.False(panel.Visible);
        }

        [Fact]
        public void PlaneAndTimeSlidersPickTheLayersPlaneWhosePyramidIsShown()
        {
            var layer = new ImagePyramidLayer("Stack") { NumPlanes = 3 };
            group.Layers.Add(layer);
            // Plane pyramids are 16, 32 and 48 pixels wide, so the width of the shown pyramid
            // tells which plane it is.
            for (int plane = 0; plane < 3; plane++)
                PerseusImagePyramidManager.BuildPyramid(Gray(16 + 16 * plane, 8, (x, y) => plane), PerseusImagePyramidManager.GetPyramidLocation(ProjectDir, layer.Guid, 0, plane), null);
            var panel = new ImageEditControlViewModel(null) { CurrentLayer = layer };
            Assert.True(panel.Visible);
            Assert.True(panel.CurrentPlaneVisible);
            Assert.False(panel.CurrentTimeFrameVisible);
            // Three planes give slider values 0 to 2.
            Assert.Equal(2, panel.MaxPlane);

            panel.CurrentPlane = 2;
            // Moving the slider to 2 switches the shown pyramid to the 48-pixel-wide one.
            Assert.Equal(48, app.ImagePyramidManager.Get(layer.Guid).ImageSize.Width);
            panel.CurrentPlane = 7;     // beyond the slider: the layer keeps its last plane
            Assert.Equal(2, layer.CurrentPlane);

            // Raising the time-frame count on the layer makes the panel show its time slider
            // without reassigning CurrentLayer.
            layer.NumTimeFrames = 4;
            Assert.True(panel.CurrentTimeFrameVisible);
            panel.CurrentTimeFrame = 3;
            Assert.Equal(3, layer.CurrentTimeFrame);
        }

        [Fact]
        public void TheGroupPickerListsOnlyExportableGroupsNewestFirstAndAcceptsAChoice()
        {
            var sub = new LayerGroup { DisplayName = "Sub" };
            group.Layers.Add(sub);
            // Preview layers, one nested and one at top level, must not appear in the picker.
            group.Layers.Add(new PreviewLayer());
            project.LayerGroups.Add(new PreviewLayer { DisplayName = "Previews" });
            var newest = new LayerGroup { DisplayName = "Newest" };
            project.LayerGroups.Add(newest);

            var picker = new LayerGroupsViewModel(app);
            Assert.Same(group, selection.CurrentLayer);
            // Newest is listed before group although it was added after it.
            Assert.Equal(new[] { newest, group }, picker.LayerGroups.Select(i => i.LayerGroup));
            // The nested group appears as a child of group's item.
            Assert.Equal(new[] { sub }, picker.LayerGroups[1].Children.Select(i => i.LayerGroup));
            // Nothing is chosen yet, so Accept is disabled.
            Assert.False(picker.AcceptEnabled);
            bool done = false;
            picker.Done += (s, e) => done = true;
            picker.SelectedItem = picker.LayerGroups[1].Children[0];
            picker.AcceptCommand.Execute(null);
            // Executing Accept both sets Accepted and raises Done.
            Assert.True(picker.Accepted && done);
        }

        [Fact]
        public void FallingBackToTwoPointsRebuildsTheNewestThreePointAlignmentFromItsFirstTwoPairs()
        {
            var layer = new TileLayer("Tiles", 1, 1);
            // The older entry is a shift by 5 in y, and it must survive the fallback as the same
            // instance.
            var first = new TransformData(new Matrix(1, 0, 0, 1, 0, 5), "shift");
            // These pairs define x' = x + 0.5y + 1 and y' = y + 1, a shear plus a shift.
            var pairs = new[]
            {
                new PointMapping(new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)),
                new PointMapping(new System.Windows.Point(1, 0), new System.Windows.Point(2, 1)),
                new PointMapping(new System.Windows.Point(0, 1), new System.Windows.Point(1.5, 2))
            };
            var shear = new TransformData(TransformData.CreateMatrix(pairs), "3 point alignment", pairs);
            layer.TransformHistory.Add(first);
            layer.TransformHistory.Add(shear);

            // Only the newest entry is rebuilt. Its first two pairs map (0,0) to (1,1) and (1,0)
            // to (2,1), a plain shift by (1, 1).
            Alignment.FallbackTileLayerAlignmentTo2Point(layer);

            Assert.Same(first, layer.TransformHistory[0]);
            Assert.Equal(2, layer.TransformHistory[1].Points.Count);
            // Under the rebuilt transform (0, 1) goes to (1, 2); the shear would have sent it to
            // (1.5, 2).
            var p = layer.TransformHistory[1].Matrix.Transform(new System.Windows.Point(0, 1));
            Assert.Equal(1, p.X, 9);    // the shift of the first two pairs, without the shear
            Assert.Equal(2, p.Y, 9);
        }

        [Fact]
        public void EachKindOfLayerAllowsWhatTheTreeOffersForIt()
        {
            // Drop target and tile-set parent; removable, movable, copyable, listed for export.
            Assert.Equal(LayerPermission.All, new LayerGroup().Permissions);
            // For each kind, every Allowed flag must be set and no Denied flag may be set. Flags
            // in neither mask are not checked.
            var table = new (ILayer Layer, LayerPermission Allowed, LayerPermission Denied)[]
            {
                (new TileLayer(), LayerPermission.Remove | LayerPermission.Move | LayerPermission.SplitChannels | LayerPermission.CopyData | LayerPermission.ExportData | LayerPermission.Copy,
                    LayerPermission.Parent | LayerPermission.AddTileLayer | LayerPermission.StitchTarget),
                (new ImagePyramidLayer(), LayerPermission.Remove | LayerPermission.Align | LayerPermission.CanAnnotate,
                    LayerPermission.Parent | LayerPermission.SplitChannels | LayerPermission.AddTileLayer),
                (new AnnotationLayer(), LayerPermission.Remove | LayerPermission.Move,
                    LayerPermission.Parent | LayerPermission.StitchTarget),
                (new PreviewLayer(), LayerPermission.Remove,
                    LayerPermission.Parent | LayerPermission.AddTileLayer | LayerPermission.CanExport | LayerPermission.CanAnnotate | LayerPermission.Selection),
                (new HolderLayer(), LayerPermission.Align,
                    LayerPermission.Remove | LayerPermission.Move | LayerPermission.Parent | LayerPermission.AddTileLayer | LayerPermission.CanExport),
                (new HolderFiducialLayer(), LayerPermission.None, LayerPermission.All),
            };
            foreach (var row in table)
            {
                // Masking with Allowed must give back Allowed, so all of its bits are present.
                Assert.Equal(row.Allowed, row.Layer.Permissions & row.Allowed);
                // HolderFiducialLayer has All as its Denied mask, so it must grant no permission
                // at all.
                Assert.Equal(LayerPermission.None, row.Layer.Permissions & row.Denied);
            }
            // A layer without CanAnnotate is read-only in the edit panel.
            Assert.True(new BasicLayerEditControlViewModel { CurrentLayer = new PreviewLayer() }.IsReadOnly);
        }
    }
}
