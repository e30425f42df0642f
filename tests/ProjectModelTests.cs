/*
 * Checks the project model without the running application. A project with a holder, a history
 * entry, a layer group, a tile layer and an annotation is written to XML and read back field by
 * field. Other tests make layer names unique within their groups, grow a tile grid so its tile
 * files follow their tiles, and fit transform matrices from one, two or three point pairs. The
 * rest cover removing transform history entries by identity, holder lookup in the shipped
 * catalogue, and a holder calibration that later HolderLayer objects of the same definition pick
 * up until it is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Perseus.Tests
{
    /// <remarks>Holder calibrations are saved machine-wide, under the application data folder.</remarks>
    public class ProjectModelTests : AppDataFixture
    {
        public ProjectModelTests()
        {
            // Every test writes under appData, so the folder is created first; CreateDirectory
            // does nothing when it already exists.
            Directory.CreateDirectory(appData);
        }

        [Fact]
        public void AProjectReadsBackAsItWasWritten()
        {
            // A holder with fiducials is taken so that the fiducial count compared after reading
            // back is not trivially zero.
            var holder = HolderManager.GetHolderManager().AvailableHolders.Values.First(h => h.HasFiducials);
            var project = new PerseusProject("Rocks", "thin sections", appData) { HolderDefinition = holder };
            project.AddHistoryEntry(Guid.NewGuid());
            // After this call, the read-back LastAlignedOn is expected to hold this machine's
            // name.
            project.SetAlignedStatus();
            var group = new LayerGroup { DisplayName = "Scans", Opacity = 0.5 };
            project.LayerGroups.Add(group);
            var tiles = new TileLayer("Grid", 3, 2) { Planes = 4, ReferencePlane = 2, ShowGridLines = true };
            tiles.ChannelDefinitions.Add(new ChannelDefinition("DAPI") { Gamma = 1.5, UserMaxPixelIntensity = 900 });
            // Tiles is indexed [column, row]: with 3 columns and 2 rows, [2, 1] is the last column
            // of the second row. It is the only acquired tile, so CountAcquiredTiles later expects
            // 1.
            tiles.Tiles[2, 1].Acquired = true;
            tiles.Tiles[0, 0].Queued = false;
            // A pure translation by (5e-3, -2e-3), with one point pair that maps the origin onto
            // that offset, so LatestNumberOfPoints reads back as 1.
            tiles.TransformHistory.Add(new TransformData(new Matrix(1, 0, 0, 1, 5e-3, -2e-3), "shift",
                new[] { new PointMapping(new Point(0, 0), new Point(5e-3, -2e-3)) }));
            group.Layers.Add(tiles);
            group.Layers.Add(new AnnotationLayer { DisplayName = "Site", Notes = "look here", IsArea = true });
            string file = Path.Combine(appData, "MapsProject.xml");

            project.WriteTo(file);
            var read = PerseusProject.ReadFrom(file);

            Assert.Equal(project.Guid, read.Guid);
            Assert.Equal(project.Guid, PerseusProject.ReadGuid(file));
            Assert.Equal("Rocks", PerseusProject.ReadName(file));
            Assert.Equal(PerseusProject.CurrentVersion, PerseusProject.ReadVersion(file));
            Assert.Equal("thin sections", read.Description);
            // Same, not Equal: reading resolves the holder to the catalogue's own instance rather
            // than building a new definition.
            Assert.Same(holder, read.HolderDefinition);
            Assert.Equal(holder.FiducialDefinitions.Count, read.Holder.Fiducials.Count);
            Assert.Equal(Environment.MachineName, read.LastAlignedOn);
            Assert.Single(read.History);
            var readGroup = read.LayerGroups.Single(g => g.DisplayName == "Scans");
            Assert.Equal(0.5, readGroup.Opacity);
            var readTiles = (TileLayer)readGroup.Layers[0];
            Assert.Equal(tiles.Guid, readTiles.Guid);
            Assert.Equal(3, readTiles.Columns);
            Assert.Equal(2, readTiles.Rows);
            Assert.Equal(4, readTiles.Planes);
            Assert.Equal(2, readTiles.ReferencePlane);
            Assert.True(readTiles.Tiles[2, 1].Acquired);
            Assert.False(readTiles.Tiles[0, 0].Queued);
            Assert.Equal(1, readTiles.CountAcquiredTiles());
            Assert.Equal("DAPI", readTiles.ChannelDefinitions.Single().DisplayName);
            Assert.Equal(1.5, readTiles.ChannelDefinitions[0].Gamma);
            // The entries are compared through their combined matrix, so the stored order and
            // values must reproduce the same product.
            Assert.Equal(tiles.TransformHistory.Aggregate(), readTiles.TransformHistory.Aggregate());
            Assert.Equal(1, readTiles.TransformHistory.LatestNumberOfPoints());
            Assert.Equal("look here", ((AnnotationLayer)readGroup.Layers[1]).Notes);
        }

        [Fact]
        public void LayerNamesAreMadeUniqueWithinTheirGroup()
        {
            var project = new PerseusProject("p", "", appData);
            var group = new LayerGroup { DisplayName = "Layer" };
            project.LayerGroups.Add(group);
            var a = new AnnotationLayer { DisplayName = "Site" };
            group.Layers.Add(a);
            var b = new AnnotationLayer { DisplayName = "Site" };
            // The group already holds "Site", so b is expected to become "Site (2)".
            project.AssignUniqueLayerName(group, b);
            group.Layers.Add(b);
            var c = new AnnotationLayer { DisplayName = "site" };
            // With the third argument true, "site" is expected to collide with "Site" regardless
            // of case. "(2)" is now taken by b, so the suffix goes on to "(3)".
            project.AssignUniqueLayerName(group, c, true);

            Assert.Equal("Site (2)", b.DisplayName);
            Assert.Equal("site (3)", c.DisplayName);
            // Passing a as the layer to ignore lets it keep its own name instead of clashing with
            // itself.
            Assert.Equal("Site", project.GetUniqueLayerName(group, "Site", false, a));
            // With no group given, the name is expected to be checked against the project's group
            // names; "Layer" is taken by the group itself, so "Layer (2)" comes back.
            Assert.Equal("Layer (2)", project.GetUniqueLayerName(null, "Layer"));
            Assert.Same(group, project.FindOwnerGroup(b));
            // For a group, FindOwnerGroup is expected to return the group itself.
            Assert.Same(group, project.FindOwnerGroup(group));
        }

        [Fact]
        public void GrowingATileGridOnTheLeftKeepsTheTilesAndTheirImages()
        {
            var project = new PerseusProject("p", "", appData);
            // Tile width is 1 mm and the horizontal overlap is 0, so each added column widens the
            // layer by exactly 1 mm.
            var layer = new TileLayer("Grid", 2, 1) { TileHfw = new Rendario.Types.Length(1e-3, Rendario.Types.LinearUnit.Meters) };
            layer.OverlapHorizontal = new Rendario.Types.Percentage(0);
            layer.Tiles[1, 0].Acquired = true;
            // The acquired tile's image file is named from its position. After resizing it must be
            // found under the name of its new position.
            string oldName = layer.Tiles[1, 0].GetImageFilename(0, 0, 0);
            Directory.CreateDirectory(layer.GetTilesLocation(appData));
            File.WriteAllText(layer.GetFullTileName(appData, oldName), "right tile");

            // These arguments grow the grid from 2 to 3 columns on the left. The old column 1
            // becomes column 2, and its file is renamed with it.
            layer.Resize(null, 3, 1, true, false, true, project);

            Assert.Equal(3, layer.Columns);
            Assert.True(layer.Tiles[2, 0].Acquired);
            Assert.False(layer.Tiles[1, 0].Acquired);
            Assert.Equal("right tile", File.ReadAllText(layer.GetFullTileName(appData, layer.Tiles[2, 0].GetImageFilename(0, 0, 0))));
            // The width goes from 2 mm to 3 mm with the new column on the left, so the centre is
            // expected to move half a tile, 0.5 mm, to the left.
            Assert.Equal(-0.5e-3, layer.CenterX, 12);
            Assert.Equal(3e-3, layer.WidthMeters, 12);
        }

        [Fact]
        public void CreateMatrixMapsReferencePointsOntoMicroscopePoints()
        {
            // One pair gives a translation only: (1,1) to (3,0) is a shift of (+2, -1), so (10,10)
            // maps to (12,9).
            var one = TransformData.CreateMatrix(new[] { new PointMapping(new Point(1, 1), new Point(3, 0)) });
            Assert.Equal(new Point(12, 9), one.Transform(new Point(10, 10)));

            // Two pairs: a quarter turn about the origin, doubled in size.
            var two = TransformData.CreateMatrix(new[]
            {
                new PointMapping(new Point(0, 0), new Point(0, 0)),
                new PointMapping(new Point(1, 0), new Point(0, 2))
            });
            // (1,0) to (0,2) fixes the rotation and scale, so (0,1) turns to (-1,0) and is doubled
            // to (-2,0).
            AssertNear(new Point(-2, 0), two.Transform(new Point(0, 1)));

            // Three pairs: a shear that no similarity gives.
            var pairs = new[]
            {
                new PointMapping(new Point(0, 0), new Point(1, 1)),
                new PointMapping(new Point(1, 0), new Point(2, 1)),
                new PointMapping(new Point(0, 1), new Point(1.5, 2))
            };
            // Three pairs fix a full affine map: x' = 1 + x + 0.5y and y' = 1 + y. Each pair must
            // map exactly, and (1,1) gives (2.5, 2).
            var three = TransformData.CreateMatrix(pairs);
            foreach (var p in pairs)
                AssertNear(p.MicroscopeD, three.Transform(p.ReferenceD));
            AssertNear(new Point(2.5, 2), three.Transform(new Point(1, 1)));
        }

        [Fact]
        public void TransformHistoryTakesBackExactlyTheEntryGiven()
        {
            var history = new TransformHistory();
            var shift = new Matrix(1, 0, 0, 1, 1, 0);
            // first and second carry the same matrix and name, so they can only be told apart by
            // reference.
            var first = new TransformData(shift, "a");
            var second = new TransformData(shift, "a");
            history.Add(first);
            history.Add(second);

            // Remove is expected to match by reference. The second call finds nothing because the
            // entry equal in value but different in identity is not taken.
            Assert.True(history.Remove(second));
            Assert.False(history.Remove(second));
            Assert.True(history.Contains(first));
            Assert.False(history.Contains(second));
            Assert.Equal(new Point(1, 0), history.Aggregate().Transform(new Point(0, 0)));
            // Neither entry was given point mappings, so there are no latest points to report.
            Assert.Null(history.LatestPoints());
        }

        [Fact]
        public void TheHolderCatalogueComesFromTheShippedFile()
        {
            var manager = HolderManager.GetHolderManager();
            var empty = HolderDefinition.GetEmptyHolderDefinition();

            Assert.Same(empty, manager.GetHolderTypeByGuid(Guid.Empty));
            // An unknown Guid is expected to give the empty definition, like Guid.Empty, rather
            // than null.
            Assert.Same(empty, manager.GetHolderTypeByGuid(Guid.NewGuid()));
            Assert.True(manager.AvailableHolders.Count > 1);
            var withFiducials = manager.AvailableHolders.Values.First(h => h.HasFiducials);
            Assert.Same(withFiducials, manager.GetHolderTypeByGuid(withFiducials.Guid));
            Assert.NotEmpty(withFiducials.SampleAreaDefinitons);
            Assert.False(empty.HasFiducials);
        }

        [Fact]
        public void AHolderCalibrationIsKeptForTheMachineAndExpectedByTheNextHolder()
        {
            var definition = HolderManager.GetHolderManager().AvailableHolders.Values.First(h => h.HasFiducials);
            var zero = new Rendario.Types.Angle(0, Rendario.Types.AngleUnit.Degrees);
            var holder = new HolderLayer(definition);
            Assert.False(holder.FiducialInitialized);
            // The defined stage location of the first fiducial, read at a stage rotation of zero.
            var defined = holder.Fiducials[0].GetExpectedStageLocation(zero);
            // Found 1 mm to the right of its defined place, with the stage turned by 90 degrees: (x, y) shows at (-y, x).
            holder.Fiducials[0].SetFound(-defined.Y.RawValue, defined.X.RawValue + 1e-3, 90, null);
            // The remaining fiducials are found exactly where they are defined, at rotation 0, so
            // only the first one carries an offset.
            foreach (var f in holder.Fiducials.Skip(1))
            {
                var p = f.GetExpectedStageLocation(zero);
                f.SetFound(p.X.RawValue, p.Y.RawValue, 0, null);
            }

            // Initialize is expected to require a save of the new calibration, and saving clears
            // that flag.
            holder.Initialize();
            Assert.True(holder.CalibrationSaveRequired);
            holder.SaveLocalCalibration();
            Assert.False(holder.CalibrationSaveRequired);
            // A new HolderLayer of the same definition is expected to load the saved calibration
            // and start initialized.
            var next = new HolderLayer(definition);

            Assert.True(next.FiducialInitialized);
            // The saved offset appears as the first fiducial's expected X: defined X plus 1 mm,
            // compared to 9 decimal places.
            Assert.Equal(defined.X.RawValue + 1e-3, next.Fiducials[0].GetExpectedStageLocation(zero).X.RawValue, 9);
            next.DeleteLocalCalibration();
            // After the calibration is deleted, a further new HolderLayer is back to
            // uninitialized, so later tests start without it.
            Assert.False(new HolderLayer(definition).FiducialInitialized);
        }

        private static void AssertNear(Point expected, Point actual)
        {
            // The tolerance is 1e-9 on each coordinate, to absorb floating-point rounding in
            // fitted matrices.
            Assert.True(Math.Abs(expected.X - actual.X) < 1e-9 && Math.Abs(expected.Y - actual.Y) < 1e-9, "expected " + expected + " got " + actual);
        }
    }
}
