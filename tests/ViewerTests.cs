/*
 * Follows what the viewer and its tool boxes do by making the same back-end calls in the same
 * order against the fixture's offline microscope. The tests cover stage moves and the FOV, view
 * framing and rotation geometry, drawing, resizing and editing tile sets, annotations, stitching a
 * selection, and plane selection. They also cover the save-format dialog, Z-stack registrations
 * and focus, sample areas on a holder, and live imaging frames. The microscope is captured once
 * per test instance. Several tests cast it to the offline microscope or to its geometry and focus
 * interfaces. The frame-size constants at the end come from that offline microscope and drive the
 * live-imaging arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Rendario;
using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Imaging.IO;
using Rendario.Stitching.Types;
using Rendario.Types;
using Xunit;
using BLength = Rendario.Applications.Perseus.Base.Types.Length;
using BPosition = Rendario.Applications.Perseus.Base.Types.Position;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;
using SalPosition = Rendario.Applications.SAL.Position;
using QLength = Rendario.Common.Quantities.Length;
using QAngle = Rendario.Common.Quantities.Angle;
using PluginTileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;
using Point = System.Windows.Point;

namespace Perseus.Tests
{
    /// <summary>
    /// The viewer, its tool boxes, annotations, Z-stack, stage position, sample areas and live
    /// imaging. The viewer view models need WPF to load, so their jobs are followed here through
    /// the back-end calls they make, in their order; AnnotationViewModel and ZPlaneSelectViewModel
    /// run themselves.
    /// </summary>
    public class ViewerTests : ProjectFixture
    {
        /// <summary>
        /// Set from the app's active microscope in the constructor and used by every test.
        /// </summary>
        private readonly IMicroscopeManager microscope;

        public ViewerTests()
        {
            microscope = app.ActiveMicroscopeManager;
        }

        /// <summary>
        /// First throws if no plug-in tile-layer manager is registered. Layers created in these
        /// tests all use the first one.
        /// </summary>
        private PluginTileLayerManager PluginManager => app.PluginContainer.GetServices<PluginTileLayerManager>().First();

        [Fact]
        public void TheImagesThatThePackUrisNameAreInTheViewModelAssemblyResources()
        {
            var assembly = typeof(ViewModelBase).Assembly;
            // Compiled WPF resources live in the "<assembly name>.g" resource set.
            var resources = new ResourceManager(assembly.GetName().Name + ".g", assembly);
            foreach (string uri in new[]
            {
                "/Rendario.Applications.Perseus.ViewModels;component/Images/MoveToolIcon2.png",
                "/Rendario.Applications.Perseus.ViewModels;component/Images/RulerIcon2.png",
                "/Rendario.Applications.Perseus.ViewModels;component/Images/HolderAlignment.png",
                "/Rendario.Applications.Perseus.ViewModels;component/Images/GlobalAlignment.png",
            })
            {
                // The key is the pack URI after ";component/", in lower case. Skipping the 11
                // characters of ";component/" turns ".../Images/RulerIcon2.png" into
                // "images/rulericon2.png".
                using (Stream image = resources.GetStream(uri.Substring(uri.IndexOf(";component/") + 11).ToLowerInvariant()))
                {
                    var header = new byte[8];
                    Assert.Equal(8, image.Read(header, 0, 8));
                    // Each stream must begin with the eight-byte PNG signature.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, header);
                }
            }
        }

        [Fact]
        public async Task TheViewerFollowsTheStageThatADoubleClickAndTheStageAngleDrive()
        {
            // The viewer's handlers: each reported position becomes its SAL position, an HFW change re-reads the FOV.
            SalPosition followed = microscope.CurrentStagePosition.ToSalPosition();
            IFovRectangle fov = null;
            // The viewer's stage handler keeps the last reported position in SAL form. Later moves
            // are read back through this copy.
            microscope.CurrentStagePositionChanged += (s, e) => followed = e.NewPosition.ToSalPosition();
            microscope.HfwChanged += (s, e) => fov = microscope.CurrentFov;

            // DoubleClick: a stage point in metres.
            var clicked = new PointD(1e-3f, -2e-3f);
            await microscope.MoveToAsync(this, new BPosition(new BLength(clicked.X), new BLength(clicked.Y)));
            Assert.Equal(clicked.X, followed.X.Value, 9);
            Assert.Equal(clicked.Y, followed.Y.Value, 9);

            ((global::Perseus.Microscope.Offline.OfflineMicroscope)microscope).Hfw = BLength.FromMicrometers(500);
            // 500 µm is 500e-6 m.
            Assert.Equal(500e-6, fov.Width.Meters, 12);
            // The FOV's X follows the stage X set by the earlier move.
            Assert.Equal(clicked.X, fov.X.Meters, 9);

            // StagePositionViewModel.CurrentStageAngle: a move of R alone, so X and Y stay.
            await microscope.MoveToAsync(this, new SalPosition(null, null, null, new Angle(30, AngleUnit.Degrees), null).ToBase());
            Assert.True(followed.HasR);
            Assert.Equal(30, ((Angle)followed.R).GetValue(AngleUnit.Degrees), 6);
            Assert.Equal(clicked.X, followed.X.Value, 9);
        }

        [Fact]
        public void FramesCoverTheStageALayerAndTheMicroscopeField()
        {
            // ShowFullStage: a square of the stage diameter about the stage centre holds the stage limits.
            var limits = ((IStageLimitsGeometry)microscope).StageLimits;
            Length diameter = ((IStageDiameterGeometry)microscope).StageDiameter.ToRendarioType();
            // The square has sides of one stage diameter about the stage's zero point.
            var stage = new FovRectangle(new PointLength(0, 0, LinearUnit.Meters), new SizeLength(diameter, diameter));
            Assert.True(stage.Left.Meters <= limits.Min.X.Value.Meters && stage.Right.Meters >= limits.Max.X.Value.Meters);
            Assert.True(stage.Bottom.Meters <= limits.Min.Y.Value.Meters && stage.Top.Meters >= limits.Max.Y.Value.Meters);

            // CenterOn(layer): the layer's bounds through its transforms, at the stage angle, padded by 20 %.
            var layer = app.TileLayerManager.CreateNewTileLayer(PluginManager, group, "Frame", new PointLength(0.01, 0.02, LinearUnit.Meters),
                new SizeLength(1e-3, 5e-4, LinearUnit.Meters), null, null);
            FovRectangle bounds = layer.GetVisibleBounds();
            // Top lies above Bottom, so Y grows upward in these bounds.
            Assert.True(bounds.Top.Meters > bounds.Bottom.Meters);
            var corners = new[]
            {
                new Point(bounds.Left.Meters, bounds.Top.Meters), new Point(bounds.Right.Meters, bounds.Top.Meters),
                new Point(bounds.Right.Meters, bounds.Bottom.Meters), new Point(bounds.Left.Meters, bounds.Bottom.Meters)
            };
            // The corners go through the layer's transform history, then its rotation about its
            // own centre. Last comes the stage angle less the bounds angle.
            var matrix = layer.TransformHistory.Aggregate();
            matrix.RotateAt(bounds.RotationAngle.Degrees, bounds.X.Meters, bounds.Y.Meters);
            matrix.Rotate(-(microscope.CurrentStagePosition.R.Value.Degrees - bounds.Angle.Degrees));
            matrix.Transform(corners);
            // The box that bounds the transformed corners becomes the frame.
            var frame = FovRectangle.FromPointMeters(corners);
            // Inflating by 20 % of the width adds 0.2 of the width in total. A 1 mm wide layer
            // gives the 1.2 mm frame asserted below, with its centre unchanged.
            frame.Inflate(frame.Width * 0.2, frame.Height * 0.2);
            Assert.Equal(0.01, frame.X.Meters, 9);
            Assert.Equal(0.02, frame.Y.Meters, 9);
            Assert.Equal(1.2 * layer.TotalHfw.RawValue, frame.Width.Meters, 9);

            // GoToMicoscopeFov inflates the FOV it is given: the microscope's own stays as it was.
            var fov = microscope.CurrentFov;
            // Only the local FOV is inflated here.
            fov.Inflate(fov.Width * 0.2, fov.Height * 0.2);
            // The microscope still reports the original width, which is the inflated width divided
            // by 1.2.
            Assert.Equal(fov.Width.Meters / 1.2, microscope.CurrentFov.Width.Meters, 12);
        }

        [Fact]
        public void RotatingTheViewToALayerTurnsItByTheLayersNetAngleLessTheStageAngle()
        {
            // The layer is created with an angle of 25°. It then gets a 5° scan rotation and a 10°
            // alignment transform, and the stage is turned to 15°.
            var layer = app.TileLayerManager.CreateNewTileLayer(PluginManager, group, "Turned", new PointLength(1e-3, 2e-3, LinearUnit.Meters),
                new SizeLength(2e-4, 2e-4, LinearUnit.Meters), null, new Angle(25, AngleUnit.Degrees));
            layer.Rotation = new Angle(5, AngleUnit.Degrees);
            var alignment = System.Windows.Media.Matrix.Identity;
            alignment.Rotate(10);
            layer.TransformHistory.Add(new TransformData(alignment, "align"));
            microscope.MoveTo(this, new BPosition(null, null, r: Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(15)));

            // RotateTo: the layer's transforms turned by its scan rotation about its centre, plus its angle, less the stage's.
            SalPosition stage = microscope.CurrentStagePosition.ToSalPosition();
            Angle a = stage.R.ToBase().ToRendarioType();
            var matrix = layer.TransformHistory.Aggregate();
            // The rotation is applied about the layer's centre, with the Y coordinate negated.
            matrix.RotateAt(layer.Rotation.GetValue(AngleUnit.Degrees), layer.StagePosition.ToBase().X.Value.Meters, -layer.StagePosition.ToBase().Y.Value.Meters);
            // The matrix angle of 10 + 5 = 15° is added to the layer angle of 25°, and the stage's
            // 15° is subtracted. That gives the 25° asserted below.
            Angle angle = Rendario.Applications.Common.MatrixExtensions.GetAngle(matrix) + layer.Angle - a;
            Assert.Equal(10 + 5 + 25 - 15, angle.GetValue(AngleUnit.Degrees), 6);
        }

        [Fact]
        public void ATileSetDrawnAsAnOvalIsMadeInTheGroupMaskedAndSelected()
        {
            // CreateLayer: the group allows tile layers; no scan rotation is preferred, so the drawn origin and size are used.
            Assert.True(group.Permissions.HasFlag(Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.IsTileLayerCreationAllowed));
            Assert.False(app.ConfigurationManager.GetSettings<ITileLayerSettings>().PreferScanRotationForCreate);
            // The layer is 0.6 mm square at (-10 mm, 5 mm). The point given becomes the layer's
            // centre X, as asserted below.
            var layer = app.TileLayerManager.CreateNewTileLayer(PluginManager, group, "Oval", new PointLength(-0.01, 0.005, LinearUnit.Meters),
                new SizeLength(6e-4, 6e-4, LinearUnit.Meters), null, null, false);
            // The ellipse mask unqueues the corner tiles and keeps the middle tiles queued.
            layer.ApplyEllipseMask();
            var selection = app.ServiceContainer.GetService<ISelectionServiceHandler>();
            selection.Select(layer);

            Assert.Contains(layer, group.Layers);
            Assert.Same(layer, selection.CurrentLayer);
            Assert.Equal(-0.01, layer.CenterX, 9);
            // The tile count is at least the drawn width and at least five columns.
            Assert.True(layer.TotalHfw.RawValue >= 6e-4 && layer.Columns >= 5);
            Assert.False(layer.Tiles[0, 0].Queued);
            Assert.True(layer.Tiles[layer.Columns / 2, layer.Rows / 2].Queued);
        }

        [Fact]
        public void DraggingATileSetEdgeResizesItWithinThePluginLimitAndDeletesDroppedTiles()
        {
            // The layer has two columns, three rows and one plane. Tiles are indexed [column,
            // row], so [1,2] is in the third row.
            var layer = TexturedLayer(2, 3, 1, out _);
            string dropped = TileImages.GetPath(layer, layer.Tiles[1, 2], project.FileSystemLocation, 0, 0, 0);
            Assert.True(File.Exists(dropped));

            // ResizeTileSet: the dragged field in tiles, checked against the limit of the layer's plug-in manager.
            var adapter = layer.CreateAdapter();
            var limits = Adapters.CreateAdapter(app.PluginContainer.GetTileLayerManager(adapter).GetLimits(adapter));
            // The field keeps the full width but only 1.7 tile heights.
            var field = new SizeLength(layer.TotalHfw, new Length(layer.TileVfw.RawValue * 1.7, LinearUnit.Meters));
            uint columns = StagePositioning.GetTileCount(layer.TileHfw, field.Width, layer.OverlapHorizontal);
            // With overlap, 1.7 tile heights round up to two rows, as the assertions below
            // confirm.
            uint rows = StagePositioning.GetTileCount(layer.TileVfw, field.Height, layer.OverlapVertical);
            // The resize must fit within the plug-in manager's tile maximum.
            Assert.True(columns * rows <= limits.TilesMax);
            // Resizing to 2 × 2 drops the third row, and its image files are deleted from the
            // project.
            layer.Resize(null, columns, rows, false, false, true, project);

            Assert.Equal(2, layer.Columns);
            Assert.Equal(2, layer.Rows);
            // The tiles that remain keep their acquired images.
            Assert.True(layer.Tiles[1, 1].Acquired);
            Assert.False(File.Exists(dropped));
        }

        [Fact]
        public async Task TheActionToolBoxFindsTheTileImagesQueuesTogglesGridLinesDrivesTheStageAndSnapsTheGrid()
        {
            // The tool box needs the main window to be built, so its calls on the current layer are made here.
            var layer = TexturedLayer(2, 2, 1, out _);
            // Both tiles of column 1 are selected.
            layer.SetSelectedTiles(new[] { layer.Tiles[1, 0], layer.Tiles[1, 1] });
            var selected = layer.GetSelectedTiles();
            Assert.Equal(JobState.Idle, app.JobDirector.State);

            // OpenCurrentTile / OpenCurrentTileLayerFolder.
            Assert.True(Directory.Exists(layer.GetTilesLocation(project.FileSystemLocation)));
            // The tile opened is the first selected one, for the reference channel, the displayed
            // plane and the last time frame.
            Assert.True(File.Exists(layer.GetFullTileName(project.FileSystemLocation,
                selected[0].GetImageFilename(layer.ReferenceChannelIndex, layer.DisplayPlane, layer.TimeFrames - 1))));

            // CurrentTileIsQueued = false: every selected tile, with tile updates suspended meanwhile.
            layer.SuspendTileUpdates = true;
            foreach (TileData tile in selected)
                tile.Queued = false;
            layer.SuspendTileUpdates = false;
            // Ordered by column, then row, only column 0's tiles are still queued, so all four
            // tiles started out queued.
            Assert.Equal(new[] { true, true, false, false }, layer.AllTiles.OrderBy(t => t.Column).ThenBy(t => t.Row).Select(t => t.Queued));

            // The toggle turns grid lines on, so they start off.
            layer.ShowGridLines = !layer.ShowGridLines;
            Assert.True(layer.ShowGridLines);

            // SnapGrid: the grid moves by the stage's offset from the clicked point, turned into the layer's frame.
            // DriveStage and SnapGrid take the view's "x;y" command parameter (metres).
            PointD here = ViewModelBase.ParseCommandParameter("0.001;0.002");
            await microscope.MoveToAsync(this, new BPosition(BLength.FromMeters(here.X), BLength.FromMeters(here.Y)));
            // The clicked point is 0.1 mm right of the layer centre.
            var clicked = ViewModelBase.ParseCommandParameter((layer.CenterX + 1e-4).ToString(System.Globalization.CultureInfo.CurrentCulture) + ";" + layer.CenterY);
            // The offset is the stage position minus the clicked point. Its X is 1e-3 - (CenterX +
            // 1e-4), whatever CenterX is.
            Point[] offset = { new Point(microscope.CurrentStagePosition.X.Value.Meters - clicked.X, microscope.CurrentStagePosition.Y.Value.Meters - clicked.Y) };
            // WPF's new Matrix() is the identity (Mono's is all zeros).
            var matrix = System.Windows.Media.Matrix.Identity;
            // The offset is turned by the stage angle less the layer origin's angle.
            matrix.Rotate(microscope.CurrentStagePosition.R.Value.Degrees - layer.Origin.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));
            matrix.Transform(offset);
            // A new position is built from the origin's axes and then shifted by the offset.
            var origin = new SalPosition { AT = layer.Origin.AT, BT = layer.Origin.BT, R = layer.Origin.R, X = layer.Origin.X, Y = layer.Origin.Y, Z = layer.Origin.Z };
            origin.X = origin.X + new QLength(offset[0].X);
            origin.Y = origin.Y + new QLength(offset[0].Y);
            layer.Origin = origin;
            // With no net rotation, the new centre X is CenterX + 1e-3 - CenterX - 1e-4 = 9e-4. Y
            // moves to the stage's 2e-3.
            Assert.Equal(1e-3 - 1e-4, layer.CenterX, 7);
            Assert.Equal(2e-3, layer.CenterY, 7);
        }

        [Fact]
        public void ASiteIsAnnotatedAtTheStageAngleAndEditedThroughTheAnnotationViewModel()
        {
            var viewModel = new AnnotationViewModel(app);
            // A fresh view model with no layer reports an area at full opacity, with no notes and
            // an empty name.
            Assert.True(viewModel.IsArea);
            Assert.Equal(1, viewModel.FillOpacity);
            Assert.Null(viewModel.Notes);
            Assert.Equal(string.Empty, viewModel.DisplayName);

            // NewAnnotation with a zero size: a site, in the project's annotation group, at the stage angle.
            microscope.MoveTo(this, new BPosition(null, null, r: Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(90)));
            var annotations = app.GetAnnotationLayerGroup(project);
            // The annotation group is created once per project, so a second call returns the same
            // group.
            Assert.Same(annotations, app.GetAnnotationLayerGroup(project));
            var origin = new PointLength(2e-3, 3e-3, LinearUnit.Meters);
            // A zero size and IsArea = false make this a site rather than an area.
            var site = new AnnotationLayer
            {
                StagePosition = new SalPosition((QLength)origin.X, (QLength)origin.Y, (QLength)Length.Zero, (QAngle)Angle.Empty, (QAngle)Angle.Empty),
                Size = SizeLength.Empty, DisplayName = "Site of interest", IsArea = false
            };
            project.AssignUniqueLayerName(annotations, site, true);
            // The stage R in radians becomes the site's angle; 90° is checked below.
            site.Angle = new Angle((double)microscope.CurrentStagePosition.ToSalPosition().R, AngleUnit.Radians);
            annotations.Layers.Add(site);

            viewModel.CurrentLayer = site;
            Assert.False(viewModel.IsArea);
            // Once the view model shows the site, it reports the site's own values, including
            // opacity 0.3.
            Assert.Equal(0.3, viewModel.FillOpacity);
            Assert.Equal(2e-3, viewModel.OriginX.RawValue, 12);
            Assert.Equal(0, viewModel.Width.RawValue);
            Assert.Equal(90, site.Angle.GetValue(AngleUnit.Degrees), 6);

            var raised = new List<string>();
            viewModel.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            viewModel.DisplayName = "Dust";
            viewModel.Notes = "look again";
            // The view model takes lengths in any unit and stores them in metres: -1 mm becomes
            // -1e-3 and 50 µm becomes 50e-6.
            viewModel.OriginY = new Length(-1, LinearUnit.Millimeters);
            viewModel.Width = new Length(50, LinearUnit.Micrometers);
            viewModel.FillOpacity = 0.6;
            // PickCursorColor writes the layer colour; the layer's change reaches the view as "Color".
            site.Color = System.Drawing.Color.Red;

            Assert.Equal("Dust", site.DisplayName);
            Assert.Equal("look again", site.Notes);
            Assert.Equal(-1e-3, site.StagePosition.Y.Value, 12);
            Assert.Equal(2e-3, site.StagePosition.X.Value, 12);
            Assert.Equal(50e-6, site.Size.Width.RawValue, 12);
            Assert.Equal(0.6, site.FillOpacity);
            Assert.Contains("OriginY", raised);
            Assert.Contains("IsArea", raised);
            Assert.Contains("Color", raised);
        }

        [Fact]
        public void AStitchedSelectionHoldsOnlyTheSelectedRowsAndColumns()
        {
            // This is a 3 × 3 single-plane layer, and whole is the full image its tiles were cut
            // from.
            var layer = TexturedLayer(3, 3, 1, out RawImage whole);
            // CanStitchSelection: with a reference plane, a registered tile must lie in the selection.
            Assert.True(layer.ReferencePlane >= 0);
            // The selection is column 1, rows 1 to 2.
            var selection = new TileLayerSelection { MinColumn = 1, MaxColumn = 1, MinRow = 1, MaxRow = 2 };
            Assert.DoesNotContain(layer.AllTiles, t => t.RegistrationDetails.IsRegistered);
            // Building the stitching data store registers the tiles, and a registered, acquired
            // tile then lies in the selection.
            app.StitchManager.GetStitchingDataStore(layer, project.FileSystemLocation, true);
            Assert.Contains(layer.AllTiles, t => t.Acquired && t.RegistrationDetails.IsRegistered && selection.Contains(t));

            string output = Path.Combine(appData, "selection");
            // The job runs synchronously on the test thread for plane 0 and frame 0, with no
            // cropping or blending.
            new StitchJob(layer, 0, 0, selection, project.FileSystemLocation, output, false, false) { ImageFormat = ImageFormat.Raw }.Run();

            // The Raw format appends ".raw" to the output path.
            using (var mosaic = ImageFileReader.Load(output + ".raw"))
            {
                // The mosaic is 64 pixels wide for one column. Its height is 112 = 48 + 64 for two
                // rows one 48-pixel step apart.
                Assert.Equal(64, mosaic.Descriptor.Width);
                Assert.Equal(112, mosaic.Descriptor.Height);
                for (int y = 0; y < 112; y += 7)
                    for (int x = 0; x < 64; x += 7)
                        Assert.Equal(whole.GetIntensity(48 + x, 48 + y), mosaic.GetIntensity(x, y));
            }
        }

        [Fact]
        public void PickingAPlaneClampsTheIndexAndLabelsTheDepth()
        {
            // The layer has four planes, the first at 10 µm, each 5 µm apart.
            var layer = new TileLayer("Stack", 1, 1)
            {
                Planes = 4, DisplayPlane = 2,
                FirstPlaneDistance = new Length(10, LinearUnit.Micrometers), PlaneSpacing = new Length(5, LinearUnit.Micrometers)
            };
            // Only the first plane has a label.
            layer.PlaneLabels.Add("top");

            // StitchSelection's dialog: 1-based, starting at the displayed plane.
            var viewModel = new ZPlaneSelectViewModel(layer, layer.Planes, layer.FirstPlaneDistance, layer.PlaneSpacing) { ZIndex = layer.DisplayPlane + 1 };
            // Plane 3 lies at 10 + (3 - 1) * 5 = 20 µm.
            Assert.Equal(20e-6, viewModel.ZPlane.RawValue, 12);
            // A plane without a label shows its depth instead.
            Assert.Equal("20 \u00b5m", viewModel.PlaneLabel);
            viewModel.ZIndex = 0;
            // An index below one is raised to one.
            Assert.Equal(1, viewModel.ZIndex);
            Assert.Equal("top", viewModel.PlaneLabel);

            viewModel.ZUpperIndex = 2;
            viewModel.ZLowerIndex = 3;
            // A lower index above the upper one is brought down to the upper index.
            Assert.Equal(2, viewModel.ZLowerIndex);
            // Plane 2 lies at 10 + 1 * 5 = 15 µm.
            Assert.Equal(15e-6, viewModel.ZLowerPlane.RawValue, 12);
        }

        [Fact]
        public void PickingTheOmeTiffEntryForAWideMultichannelSelectionAsksNothingAndKeepsItsWidth()
        {
            // The save-selection dialog as tiled Tiff, wider than plain Tiff allows.
            var viewModel = new SaveImageSelectionViewModel { Filename = "wide.tif", ImageFormat = ImageFormat.TiledTiff, IsMultichannel = true, TargetImagePixelWidth = 4000 };
            var messages = new List<string>();
            EventHandler<SaveFilePromptEventArgs> save = (s, e) =>
            {
                // The handler answers only this view model's dialog. It chooses the second filter
                // entry and an ".ome.tif" name.
                if (s == viewModel) { e.Result = PromptResult.Ok; e.FilterIndex = 2; e.SelectedFilename = "wide.ome.tif"; }
            };
            EventHandler<ShowMessageEventArgs> message = (s, e) =>
            {
                // Any message is recorded and answered No.
                if (s == viewModel) { messages.Add(e.Message); e.Result = ShowMessageResult.No; }
            };
            WithHandler(h => ViewModelBase.SaveFilePrompted += h, h => ViewModelBase.SaveFilePrompted -= h, save,
                () => WithHandler(h => ViewModelBase.MessagePrompted += h, h => ViewModelBase.MessagePrompted -= h, message,
                    () => viewModel.SelectFileCommand.Execute(null)));
            Assert.Empty(messages);
            Assert.Equal(4000, viewModel.TargetImagePixelWidth);
            Assert.Equal("OME Tiff", viewModel.FileFormat);
            // Choosing OME Tiff keeps the 4000-pixel width without any question and turns on
            // separate channels.
            Assert.True(viewModel.SeparateChannels);
        }

        [Fact]
        public void TheZStackBrowserPlacesTheNeighboursFromTheRegistrationsAndFocusesOnAPlane()
        {
            // This is a 3 × 3 × 3 layer, with planes from 100 µm, 20 µm apart.
            var layer = TexturedLayer(3, 3, 3, out _);
            layer.FirstPlaneDistance = new Length(100, LinearUnit.Micrometers);
            layer.PlaneSpacing = new Length(20, LinearUnit.Micrometers);

            // RefreshImageStacks and GetRelativePosition: neighbours of the centre tile, from its own registrations.
            var store = app.StitchManager.GetStitchingDataStore(layer, project.FileSystemLocation, true);
            Tile centre = store.TileSet.Tiles[1, 1];
            // The helper adds up the inverted registrations of the centre tile for each step,
            // always starting from the centre. It holds the store's lock while it reads.
            System.Drawing.PointF Neighbour(params AdjacentPosition[] path)
            {
                var sum = new System.Drawing.PointF();
                lock (store.SyncObject)
                {
                    foreach (var step in path)
                    {
                        Assert.True(store.TileSet.HasTile(1, 1) && store.Registrations.ContainsRegistration(centre, step));
                        var registration = store.Registrations.GetRegistration(step, centre).Inverse;
                        Assert.True(registration.IsValid);
                        sum.X += registration.RelativePosition.X;
                        sum.Y += registration.RelativePosition.Y;
                    }
                }
                return sum;
            }
            // Neighbouring tiles lie 48 pixels apart, and each step gives one axis.
            Assert.Equal(new System.Drawing.PointF(-48, 0), Neighbour(AdjacentPosition.Reference));
            Assert.Equal(new System.Drawing.PointF(48, 0), Neighbour(AdjacentPosition.Right2));
            Assert.Equal(new System.Drawing.PointF(0, -48), Neighbour(AdjacentPosition.Right));
            Assert.Equal(new System.Drawing.PointF(0, 48), Neighbour(AdjacentPosition.Left));
            // Two steps add their offsets: (0, -48) + (-48, 0) = (-48, -48).
            Assert.Equal(new System.Drawing.PointF(-48, -48), Neighbour(AdjacentPosition.Right, AdjacentPosition.Reference));
            Assert.Equal(new System.Drawing.PointF(48, 48), Neighbour(AdjacentPosition.Left, AdjacentPosition.Right2));

            // GotoPlane: the depth of the third plane becomes the microscope focus.
            var focus = (IMicroscopeFocus)microscope;
            Assert.True(focus.CanSetFocusFromZStack(layer.CreateAdapter()));
            // The third plane is index 2, at 100 + 2 * 20 = 140 µm.
            focus.SetCurrentFocus(this, layer.GetPlaneInfo(3 - 1).Depth.ToRendarioType().ToBase());
            Assert.Equal(140e-6, ((ILiveImagingSource)app.PluginContainer.GetService<ILiveImagingSource>()).Focus.Meters, 12);

            // Use for display / as reference, reset the plane: only that plane's images go.
            layer.DisplayPlane = 2;
            layer.ReferencePlane = 2;
            // Resetting plane 2 deletes only that plane's tile images, while plane 1's stay.
            layer.ResetPlane(2, true, project);
            Assert.False(File.Exists(TileImages.GetPath(layer, layer.Tiles[0, 0], project.FileSystemLocation, 0, 2, 0)));
            Assert.True(File.Exists(TileImages.GetPath(layer, layer.Tiles[0, 0], project.FileSystemLocation, 0, 1, 0)));
            Assert.Equal(1.0, layer.ChannelDefinitions[0].Gamma);
        }

        [Fact]
        public async Task ASampleAreaIsDrivenToAndCoveredByANewTileSetAtTheStageAngle()
        {
            // First throws if no holder defines any sample area.
            var definition = HolderManager.GetHolderManager().AvailableHolders.Values.First(h => h.SampleAreaDefinitons.Count > 0);
            var holder = new HolderLayer(definition);
            var area = definition.SampleAreaDefinitons[0];
            microscope.MoveTo(this, new BPosition(null, null, r: Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(30)));
            QAngle angle = microscope.CurrentStagePosition.R.Value.ToQuantity();

            // DriveStageTo: the area centre, mapped through the stage angle.
            SalPosition target = holder.HolderToStageCurrent(area.GetCenter(), angle);
            await microscope.MoveToAsync(this, target.ToBase());
            Assert.Equal(target.X.Value, microscope.CurrentStagePosition.X.Value.Meters, 9);
            Assert.Equal(target.Y.Value, microscope.CurrentStagePosition.Y.Value.Meters, 9);

            // AddTileSet: the rotated corners' bounding box becomes the tile set.
            var box = FovRectangle.FromTopLeft(area.Location, area.Shape.ToSizeLength());
            // The corners of the area's box are mapped through the same angle, and their bounding
            // box is the area to cover.
            var corners = holder.HolderToStageCurrent(new[]
            {
                new Point(box.Left.Meters, box.Top.Meters), new Point(box.Right.Meters, box.Top.Meters),
                new Point(box.Right.Meters, box.Bottom.Meters), new Point(box.Left.Meters, box.Bottom.Meters)
            }, angle);
            var cover = FovRectangle.FromPointMeters(corners);
            // Tiles of the widest field, so that the area stays within the plug-in's tile limit.
            ((global::Perseus.Microscope.Offline.OfflineMicroscope)microscope).Hfw = BLength.FromMeters(2e-3);
            var layer = app.TileLayerManager.CreateNewTileLayer(PluginManager, group, "Area", cover.GetCenterAsPointLength(), cover.GetAsSizeLength(), null, null);

            var bounds = layer.GetVisibleBounds();
            // The created tile set's bounds must contain every mapped corner.
            Assert.True(bounds.Left.Meters <= corners.Min(c => c.X) && bounds.Right.Meters >= corners.Max(c => c.X));
            Assert.True(bounds.Bottom.Meters <= corners.Min(c => c.Y) && bounds.Top.Meters >= corners.Max(c => c.Y));
            // The tile set is centred on the same X as the drive target.
            Assert.Equal(target.X.Value, bounds.X.Meters, 9);
        }

        [Fact]
        public void StartedLiveImagingGivesAFrameItsHistogramAndRangeAndDrivesFocusStageAndGamma()
        {
            var source = app.PluginContainer.GetService<ILiveImagingSource>();
            // StartLiveImagingAndWait: the running report ends the wait.
            var started = new ManualResetEvent(false);
            // Only a report that the source is running sets the event.
            EventHandler<EventArgs<bool>> runningStarted = (o, e) => { if (e.Data) started.Set(); };
            source.IsRunningChanged += runningStarted;
            Histogram histogram = null;
            int rangeMax = 0;
            var frameSeen = new ManualResetEventSlim();
            source.NewFrameAvailable += (s, e) =>
            {
                // Only the first frame is measured, and later frames are ignored.
                if (frameSeen.IsSet)
                    return;
                // CopyNewFrame16: 256 bins over the source range, with the frame's extremes.
                var bins = new long[256];
                ushort min = ushort.MaxValue, max = 0;
                // The stride is in bytes, and each pixel takes two, so one row holds Stride / 2
                // shorts.
                var row = new short[e.Stride / 2];
                for (int h = 0; h < e.PixelSize.Height; h++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(e.Buffer + e.Stride * h, row, 0, row.Length);
                    for (int w = 0; w < e.PixelSize.Width; w++)
                    {
                        // The copied shorts are read as unsigned 16-bit samples.
                        ushort gray = (ushort)row[w];
                        min = Math.Min(min, gray);
                        max = Math.Max(max, gray);
                        // The index scales the sample to 0..255. With a range of 4095, a gray of
                        // 4095 gives 255 and a gray of 2048 gives 127.5, rounded to 128.
                        int index = Convert.ToInt16(gray / (double)e.PixelRangeMax * 255.0);
                        // Samples above the range would index past 255 and are left out.
                        if (index >= 0 && index < 256)
                            bins[index]++;
                    }
                }
                rangeMax = e.PixelRangeMax;
                histogram = new Histogram(bins, (ushort)0, e.PixelRangeMax, min, max);
                frameSeen.Set();
            };
            try
            {
                source.Start();
                // A zero timeout means the running report had to arrive during Start itself.
                Assert.True(started.WaitOne(0));
                Assert.True(frameSeen.Wait(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                source.IsRunningChanged -= runningStarted;
                // The source is stopped in finally, even when a wait fails.
                source.Stop();
            }
            // Every pixel of the frame landed in a bin.
            Assert.Equal(OfflineFrame, histogram.Bins.Sum());
            Assert.True(histogram.PixelMin < histogram.PixelMax && histogram.PixelMax <= rangeMax);

            // Auto range: the frame's extremes become the source's grey range.
            var ranges = new List<double>();
            source.MinPixelFloatChanged += (s, e) => ranges.Add(e.Data);
            source.MaxPixelFloatChanged += (s, e) => ranges.Add(e.Data);
            source.MinPixelFloat = histogram.PixelMin / rangeMax;
            source.MaxPixelFloat = histogram.PixelMax / rangeMax;
            // Setting the minimum and then the maximum raises one event each, in that order.
            Assert.Equal(new[] { histogram.PixelMin / rangeMax, histogram.PixelMax / rangeMax }, ranges);

            // Focus steps and auto focus (the sample is sharp where the focus meets the stage Z).
            var focus = new List<double>();
            source.FocusChanged += (s, e) => focus.Add(e.Data.Meters);
            source.StepFocusUp();
            source.StepFocusUp();
            source.StepFocusDown();
            // Each step moves the focus by 1 µm, so up, up, down gives 1, 2 and 1 µm.
            Assert.Equal(new[] { 1e-6, 2e-6, 1e-6 }, focus.Select(f => Math.Round(f, 9)));
            source.AutoFocus();
            Assert.True(Math.Abs(source.Focus.Meters) < 0.2e-6);

            // MoveToCommand: the clicked pixel comes to the image centre.
            double hfw = microscope.CurrentFov.Width.Meters, x = microscope.CurrentStagePosition.X.Value.Meters;
            // The click is on the rightmost pixel of the middle row.
            source.MoveWithinImage(new System.Drawing.Point(OfflineWidth - 1, OfflineHeight / 2));
            // The wait lasts until the stage stops after moving right, or for five seconds.
            SpinWait.SpinUntil(() => !microscope.IsStageMoving && microscope.CurrentStagePosition.X.Value.Meters > x, TimeSpan.FromSeconds(5));
            // The stage moves half the field less half a pixel. With 100 pixels across a 1 mm
            // field, that would be 0.5 - 0.005 = 0.495 mm.
            Assert.Equal(x + hfw / 2 - hfw / OfflineWidth / 2, microscope.CurrentStagePosition.X.Value.Meters, 9);

            source.Gamma = 1.8;
            Assert.Equal(1.8, source.Gamma);
            // The default gamma stays at 1.0 after the gamma is set.
            Assert.Equal(1.0, source.DefaultGamma);
        }

        private const int OfflineWidth = global::Perseus.Microscope.Offline.OfflineMicroscope.FrameWidth;
        private const int OfflineHeight = global::Perseus.Microscope.Offline.OfflineMicroscope.FrameHeight;
        /// <summary>
        /// This is the pixel count of one offline frame, which the histogram bins must add up to.
        /// </summary>
        private const int OfflineFrame = OfflineWidth * OfflineHeight;
    }
}
