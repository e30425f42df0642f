/*
 * Models an acquisition grid of TileData held in a [column, row] array, works out its size in
 * metres from tile size and overlap, and keeps the tile image files in the project folder in step
 * with the grid. Tile changes flow from each TileData through OnTilePropertyChanged into
 * TileChanged, the selection events and the derived-property notifications. While
 * SuspendTileUpdates is on, they are only recorded, and one Tiles change follows when it is
 * switched off. Resize and ResetPlane move or delete files by the names TileFiles lists, and Reset
 * deletes whole folders. WriteXml and ReadXml store the settings and pack each tile's three flags
 * into one character, in the same tile order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Layer;
using Rendario.Applications.SAL;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A grid of tiles taken by the microscope: Columns x Rows tiles of TileHfw x TileVfw metres
    /// that overlap by OverlapHorizontal/OverlapVertical percent, centred on Origin. Each tile has
    /// one image per channel, plane and time frame in the layer's tile folder.
    /// </summary>
    public class TileLayer : VisibleLayer, ICloneableLayer
    {
        /// <summary>
        /// Starts empty (0 x 0), so a layer from the parameterless constructor has no tiles, zero
        /// Columns and Rows and zero width until ReadXml or Resize builds a grid.
        /// </summary>
        private TileData[,] tiles = new TileData[0, 0];
        /// <summary>
        /// Plane and time-frame counts start at 1, and the Planes and TimeFrames setters never
        /// store less than 1.
        /// </summary>
        private int planes = 1, timeFrames = 1, displayPlane, referencePlane, referenceChannelIndex;
        /// <summary>
        /// suspendTileUpdates and tilesChangedWhileSuspended work as a pair: while the first is
        /// set, tile changes only set the second, which the SuspendTileUpdates setter later turns
        /// into a single Tiles notification.
        /// </summary>
        private bool planesUnaligned, showGridLines, autoCBCorrection, isMIPLayer, isAcquiring, suspendTileUpdates, tilesChangedWhileSuspended;
        /// <summary>
        /// Sizes are kept as plain metres and overlaps as percent values (10 means 10 %). The
        /// default tile is 1e-4 m square with 10 % overlap on both axes, and with spacing and first
        /// distance at 0 every plane starts at depth 0.
        /// </summary>
        private double tileHfw = 1e-4, tileVfw = 1e-4, overlapH = 10, overlapV = 10, planeSpacing, firstPlaneDistance;
        private int scanWidth = 1024, scanHeight = 1024;
        /// <summary>
        /// May hold fewer or more entries than there are planes; GetPlaneInfo gives a null label
        /// for any index outside it.
        /// </summary>
        private List<string> planeLabels = new List<string>();

        /// <summary>
        /// Tile layers keep every permission except being a parent, a stitch target, or creating
        /// layers and tile layers.
        /// </summary>
        public TileLayer() : base(LayerPermission.All & ~(LayerPermission.Parent | LayerPermission.StitchTarget | LayerPermission.CreateLayer
            | LayerPermission.AddTileLayer | LayerPermission.IsTileLayerCreationAllowed))
        {
        }

        /// <summary>A grid of not yet acquired tiles.</summary>
        public TileLayer(string displayName, int columns, int rows) : this()
        {
            DisplayName = displayName;
            // Every tile of the new grid starts not acquired, queued and not registered, because
            // TileData starts with queued set and the other two flags clear.
            tiles = CreateGrid(columns, rows);
        }

        /// <summary>
        /// Raised once for a whole selection change by SetSelectedTiles and RaiseTilesChanged.
        /// Outside a suspension it is also raised once for each single IsSelected change.
        /// </summary>
        public event EventHandler SelectedTilesChanged;

        /// <summary>
        /// Raised for changes of selected tiles and for IsSelected changes of any tile, so
        /// deselecting a tile is reported as well.
        /// </summary>
        public event EventHandler<TilePropertyChangedEventArgs> SelectedTilePropertyChanged;

        /// <summary>Raised for every tile change, unless tile updates are suspended.</summary>
        public event EventHandler<TileChangedEventArgs> TileChanged;

        /// <summary>The tiles, indexed [column, row].</summary>
        public TileData[,] Tiles => tiles;

        /// <summary>
        /// The first array dimension is the column index and the second the row index.
        /// </summary>
        public int Columns => tiles.GetLength(0);

        public int Rows => tiles.GetLength(1);

        public Position Origin
        {
            // The grid's centre is the base layer's StagePosition under another name; setting it
            // moves the layer and raises an Origin change.
            get { return StagePosition; }
            set { StagePosition = value; OnPropertyChanged("Origin"); }
        }

        public Length TileHfw
        {
            get { return Units.Meters(tileHfw); }
            // The value is stored in metres. OnGeometryChanged also raises TotalHfw, since the
            // grid width depends on tile size and overlap.
            set { tileHfw = Units.Meters(value); OnGeometryChanged("TileHfw"); }
        }

        public Length TileVfw
        {
            get { return Units.Meters(tileVfw); }
            set { tileVfw = Units.Meters(value); OnGeometryChanged("TileVfw"); }
        }

        public Percentage OverlapHorizontal
        {
            get { return new Percentage(overlapH); }
            // Stores the raw percent value, which Extent and Resize divide by 100.
            set { overlapH = value.RawValue; OnGeometryChanged("OverlapHorizontal"); }
        }

        public Percentage OverlapVertical
        {
            get { return new Percentage(overlapV); }
            set { overlapV = value.RawValue; OnGeometryChanged("OverlapVertical"); }
        }

        /// <summary>Width of the whole grid.</summary>
        public Length TotalHfw => Units.Meters(WidthMeters);

        /// <summary>
        /// For example, 3 columns of 1e-4 m tiles with 10 % overlap give 1e-4 + 2 x 1e-4 x 0.9 =
        /// 2.8e-4 m.
        /// </summary>
        public override double WidthMeters => Extent(Columns, tileHfw, overlapH);

        /// <summary>
        /// Same formula down the rows, using the vertical tile size and overlap.
        /// </summary>
        public override double HeightMeters => Extent(Rows, tileVfw, overlapV);

        /// <summary>Pixel size of one tile image.</summary>
        public System.Drawing.Size ScanResolution
        {
            get { return new System.Drawing.Size(scanWidth, scanHeight); }
            // Both sides are replaced together and one ScanResolution change is raised. The metre
            // size does not use pixels, so no geometry change follows.
            set { scanWidth = value.Width; scanHeight = value.Height; OnPropertyChanged("ScanResolution"); }
        }

        public int Planes
        {
            get { return planes; }
            // Values below 1 are stored as 1, so 0 or -2 gives one plane.
            set { Set(ref planes, Math.Max(1, value), "Planes"); }
        }

        public int TimeFrames
        {
            get { return timeFrames; }
            set { Set(ref timeFrames, Math.Max(1, value), "TimeFrames"); }
        }

        /// <summary>The plane shown (0-based).</summary>
        public int DisplayPlane
        {
            get { return displayPlane; }
            set { Set(ref displayPlane, value, "DisplayPlane"); }
        }

        /// <summary>The plane the tiles are registered on (0-based).</summary>
        public int ReferencePlane
        {
            get { return referencePlane; }
            set { Set(ref referencePlane, value, "ReferencePlane"); }
        }

        public int ReferenceChannelIndex
        {
            get { return referenceChannelIndex; }
            set { Set(ref referenceChannelIndex, value, "ReferenceChannelIndex"); }
        }

        /// <summary>The planes were not registered together, so each plane must be stitched on its own.</summary>
        public bool PlanesUnaligned
        {
            get { return planesUnaligned; }
            set { Set(ref planesUnaligned, value, "PlanesUnaligned"); }
        }

        public Length PlaneSpacing
        {
            get { return Units.Meters(planeSpacing); }
            // Plane depths follow from this spacing and FirstPlaneDistance in GetPlaneInfo.
            set { planeSpacing = Units.Meters(value); OnPropertyChanged("PlaneSpacing"); }
        }

        /// <summary>Depth of the first plane.</summary>
        public Length FirstPlaneDistance
        {
            get { return Units.Meters(firstPlaneDistance); }
            set { firstPlaneDistance = Units.Meters(value); OnPropertyChanged("FirstPlaneDistance"); }
        }

        /// <summary>Optional names of the planes, by index.</summary>
        public IList<string> PlaneLabels => planeLabels;

        public bool ShowGridLines
        {
            get { return showGridLines; }
            set { Set(ref showGridLines, value, "ShowGridLines"); }
        }

        public bool AutoCBCorrection
        {
            get { return autoCBCorrection; }
            set { Set(ref autoCBCorrection, value, "AutoCBCorrection"); }
        }

        /// <summary>The layer holds a projection of another layer's planes.</summary>
        public bool IsMIPLayer
        {
            get { return isMIPLayer; }
            set { Set(ref isMIPLayer, value, "IsMIPLayer"); }
        }

        /// <summary>An acquisition is writing this layer's tiles (not saved).</summary>
        public bool IsAcquiring
        {
            get { return isAcquiring; }
            set { Set(ref isAcquiring, value, "IsAcquiring"); }
        }

        /// <summary>
        /// Same value as IsAcquiring, offered as a method.
        /// </summary>
        public bool IsLockedByAcquisition() => isAcquiring;

        /// <summary>While true, tile changes raise no events; turning it off raises one "Tiles" change.</summary>
        public bool SuspendTileUpdates
        {
            get { return suspendTileUpdates; }
            set
            {
                suspendTileUpdates = value;
                // Only a switch to false with changes recorded during the suspension raises
                // anything. Turning it on, or off without recorded changes, is silent.
                if (!value && tilesChangedWhileSuspended)
                {
                    // The record is cleared before raising, so the next suspension starts fresh.
                    tilesChangedWhileSuspended = false;
                    RaiseTilesChanged();
                }
            }
        }

        /// <summary>
        /// Each of these members scans every tile on each call.
        /// </summary>
        public bool HasAcquiredTiles => AllTiles.Any(t => t.Acquired);

        public bool AllTilesAreAcquired => AllTiles.All(t => t.Acquired);

        public int CountAcquiredTiles() => AllTiles.Count(t => t.Acquired);

        /// <summary>Share of the tiles acquired, 0..1.</summary>
        public double AcquisitionProgress => tiles.Length == 0 ? 1.0 : (double)CountAcquiredTiles() / tiles.Length;

        /// <summary>Share of the acquired tiles that are registered, 0..1 (1 with fewer than two tiles).</summary>
        public double RegistrationProgress
        {
            get
            {
                // Example: 4 acquired tiles of which 3 are registered give 0.75. With 0 or 1
                // acquired tiles no tile has an acquired neighbour to be placed against, so the
                // result is 1.
                int acquired = CountAcquiredTiles();
                if (acquired < 2)
                    return 1.0;
                return (double)AllTiles.Count(t => t.Acquired && t.RegistrationDetails.IsRegistered) / acquired;
            }
        }

        /// <summary>
        /// Enumerates the 2D array column by column, every row of column 0 first and then column 1.
        /// WriteXml and ReadXml both rely on this order.
        /// </summary>
        public IEnumerable<TileData> AllTiles => tiles.Cast<TileData>();

        /// <summary>
        /// Returns a new list, so later selection changes do not alter it.
        /// </summary>
        public IList<TileData> GetSelectedTiles() => AllTiles.Where(t => t.IsSelected).ToList();

        /// <summary>Acquired tiles that the registration could not place.</summary>
        public IList<TileData> GetFailedRegistrationTiles() => AllTiles.Where(t => t.Acquired && !t.RegistrationDetails.IsRegistered).ToList();

        /// <summary>Selects only <paramref name="tile"/> (none for null).</summary>
        public void SetSingleSelectedTile(TileData tile)
        {
            // Passing an empty array clears the selection.
            SetSelectedTiles(tile == null ? new TileData[0] : new[] { tile });
        }

        public void SetSelectedTiles(IEnumerable<TileData> selection)
        {
            // Duplicates in the selection collapse; tiles of another layer in it match none of
            // this layer's tiles.
            var set = new HashSet<TileData>(selection);
            // The field is used rather than the property, so restoring it never triggers the Tiles
            // change that the property setter raises.
            bool old = suspendTileUpdates;
            suspendTileUpdates = true;
            // Each IsSelected change ends in OnTilePropertyChanged, which during the suspension
            // only records that something changed.
            foreach (var t in AllTiles)
                t.IsSelected = set.Contains(t);
            suspendTileUpdates = old;
            // The record is dropped because the single SelectedTilesChanged below reports the
            // whole selection.
            tilesChangedWhileSuspended = false;
            SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IPlaneInfo GetPlaneInfo(int plane)
        {
            // Indexes outside the label list, negative ones included, give a null label.
            string label = plane >= 0 && plane < planeLabels.Count ? planeLabels[plane] : null;
            // Example: a first plane at 2e-6 m with a spacing of 1e-6 m puts plane 3 at 5e-6 m.
            return new PlaneInfo(firstPlaneDistance + plane * planeSpacing, label);
        }

        /// <summary>The folder of this layer's tile images.</summary>
        public string GetTilesLocation(string projectDir) => Path.Combine(PerseusProject.GetLayerDataFolder(projectDir, Guid), "Tiles");

        /// <summary>
        /// Joins the tile folder with a name such as one from TileData.GetImageFilename.
        /// </summary>
        public string GetFullTileName(string projectDir, string imageName) => Path.Combine(GetTilesLocation(projectDir), imageName);

        /// <summary>
        /// Sets the grid to <paramref name="columns"/> x <paramref name="rows"/>. Columns are added
        /// or taken away on the left when <paramref name="left"/> (the right edge stays), else on
        /// the right; rows at the top when <paramref name="up"/>, else at the bottom. Tiles that
        /// stay keep their state; with <paramref name="deleteDroppedFiles"/> the images of dropped
        /// tiles are deleted from the project folder.
        /// </summary>
        public void Resize(object requester, uint columns, uint rows, bool left, bool up, bool deleteDroppedFiles, PerseusProject project)
        {
            // The uint arguments are cast to int. A value above int.MaxValue wraps to a negative
            // number, and both that and 0 are rejected below.
            int oldColumns = Columns, oldRows = Rows, newColumns = (int)columns, newRows = (int)rows;
            if (newColumns < 1 || newRows < 1)
                throw new ArgumentOutOfRangeException(nameof(columns), "A tile layer has at least one tile.");
            // Growing or shrinking on the left shifts every kept tile's column by the change.
            // Going from 3 to 5 columns moves old column 0 to 2. Going from 5 to 3 moves old
            // column 2 to 0 and drops old columns 0 and 1.
            int shiftX = left ? newColumns - oldColumns : 0;
            // Rows work the same way at the top. On the right or bottom the indexes stay, and only
            // tiles beyond the new edge drop out.
            int shiftY = up ? newRows - oldRows : 0;
            // Fresh tiles start not acquired, queued and not registered. Kept tiles copy their
            // flags in through Load without raising events.
            var grid = CreateGrid(newColumns, newRows);
            foreach (var t in AllTiles)
            {
                int c = t.Column + shiftX, r = t.Row + shiftY;
                if (c >= 0 && c < newColumns && r >= 0 && r < newRows)
                {
                    grid[c, r].Load(t.Acquired, t.Queued, t.RegistrationDetails.IsRegistered);
                    // Files are renamed only for acquired tiles and only when a project is given;
                    // TileSetTemplate.CreateLayer passes null and so touches no files.
                    if (t.Acquired && project != null)
                        RenameTileFiles(project.FileSystemLocation, t, grid[c, r]);
                }
                else if (deleteDroppedFiles && project != null)
                {
                    // A dropped tile's images are deleted for every channel, plane and time frame.
                    // Without deleteDroppedFiles they stay on disk under their old names.
                    DeleteTileFiles(project.FileSystemLocation, t, null);
                }
            }
            // The centre moves by half the change, towards the side that grew.
            double stepX = tileHfw * (1 - overlapH / 100), stepY = tileVfw * (1 - overlapV / 100);
            // Example with 1e-4 m tiles at 10 % overlap (step 9e-5 m): growing from 3 to 5 columns
            // on the right moves the centre by +9e-5 m, and on the left by -9e-5 m. Either way the
            // untouched edge keeps its place.
            double dx = (newColumns - oldColumns) * stepX / 2 * (left ? -1 : 1);
            // Rows use the opposite sign: growing at the top moves the centre towards +Y, and
            // growing at the bottom towards -Y.
            double dy = (newRows - oldRows) * stepY / 2 * (up ? 1 : -1);
            // The grid is swapped before the centre moves and the notifications run, so handlers
            // already see the new size.
            tiles = grid;
            SetCenter(CenterX + dx, CenterY + dy);
            RaiseTilesChanged();
            OnPropertyChanged("Columns");
            OnPropertyChanged("Rows");
        }

        /// <summary>Takes out of the queue the tiles whose centre lies outside the ellipse inscribed in the grid.</summary>
        public void ApplyEllipseMask()
        {
            // Centre and radii are in tile-index units. For 5 x 3 tiles, cx = 2, cy = 1, rx = 2.5
            // and ry = 1.5, so corner tile (0, 0) gives 0.64 + 0.44 > 1 and leaves the queue,
            // while (0, 1) gives 0.64 and stays.
            double cx = (Columns - 1) / 2.0, cy = (Rows - 1) / 2.0;
            double rx = Math.Max(Columns / 2.0, 0.5), ry = Math.Max(Rows / 2.0, 0.5);
            // Uses the property, not the field, so that switching it off raises one Tiles change
            // if any tile was dequeued.
            SuspendTileUpdates = true;
            foreach (var t in AllTiles)
            {
                double x = (t.Column - cx) / rx, y = (t.Row - cy) / ry;
                // Tiles inside the ellipse are left as they are, so a tile dequeued earlier stays
                // out of the queue.
                if (x * x + y * y > 1)
                    t.Queued = false;
            }
            SuspendTileUpdates = false;
        }

        /// <summary>Forgets every acquired tile and deletes the tile images and the pyramids made from them.</summary>
        public void Reset(string projectDir)
        {
            // Both folders are deleted recursively with all their files, and a folder that does
            // not exist is skipped.
            foreach (string folder in new[] { GetTilesLocation(projectDir), PerseusImagePyramidManager.GetPyramidFolder(projectDir, Guid) })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            // Load resets each tile to not acquired, queued and not registered without per-tile
            // events, so the one RaiseTilesChanged below reports everything.
            foreach (var t in AllTiles)
                t.Load(false, true, false);
            foreach (var c in ChannelDefinitions)
                c.Histogram.Clear();
            RaiseTilesChanged();
        }

        /// <summary>Deletes one plane's images of every tile (all channels and time frames).</summary>
        public void ResetPlane(int plane, bool deleteFiles, PerseusProject project)
        {
            // Valid planes run from 0 to Planes - 1; anything else throws before any file is
            // touched.
            if (plane < 0 || plane >= planes)
                throw new ArgumentOutOfRangeException(nameof(plane));
            // Tile flags stay unchanged. Only that plane's files go, and only when deleteFiles is
            // set and a project is given.
            if (deleteFiles && project != null)
            {
                foreach (var t in AllTiles)
                    DeleteTileFiles(project.FileSystemLocation, t, plane);
            }
            // Notifies even when no file was deleted.
            RaiseTilesChanged();
        }

        /// <summary>A copy with a new Guid (and new channel Guids); with <paramref name="resetTiles"/> its tiles are not acquired.</summary>
        public TileLayer Copy(bool resetTiles, bool newGuid)
        {
            // Writing the layer to XML and reading it back gives a separate layer holding
            // everything WriteXml stores, tile states included.
            var copy = (TileLayer)LayerXml.Read(LayerXml.Write(this));
            if (newGuid)
                copy.RenewGuids();
            if (resetTiles)
            {
                // The reset goes through Load, so the copy's tiles raise no events.
                foreach (var t in copy.AllTiles)
                    t.Load(false, true, false);
            }
            return copy;
        }

        /// <summary>
        /// Always gives new Guids; a copy without content also has its tiles reset.
        /// </summary>
        ILayer ICloneableLayer.Copy(bool withContent) => Copy(!withContent, true);

        /// <summary>Gives the layer and its channels new Guids: channels are told apart by Guid (histograms, pyramid parameters).</summary>
        internal void RenewGuids()
        {
            Guid = System.Guid.NewGuid();
            foreach (var c in ChannelDefinitions)
                c.Guid = System.Guid.NewGuid();
        }

        internal void OnTilePropertyChanged(TileData tile, string propertyName)
        {
            // While suspended nothing is raised, and the flag lets the SuspendTileUpdates setter
            // report one Tiles change later.
            if (suspendTileUpdates)
            {
                tilesChangedWhileSuspended = true;
                return;
            }
            TileChanged?.Invoke(this, new TileChangedEventArgs(tile, propertyName));
            // Deselecting a tile also passes here because the name is IsSelected, even though the
            // tile is no longer selected.
            if (tile.IsSelected || propertyName == "IsSelected")
                SelectedTilePropertyChanged?.Invoke(this, new TilePropertyChangedEventArgs(tile, propertyName));
            if (propertyName == "IsSelected")
                SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
            // Acquired changes affect HasAcquiredTiles and AcquisitionProgress. Registration
            // changes arrive from TileRegistrationDetails under the name RegistrationDetails and
            // affect RegistrationProgress.
            if (propertyName == "Acquired")
            {
                OnPropertyChanged("HasAcquiredTiles");
                OnPropertyChanged("AcquisitionProgress");
            }
            else if (propertyName == "RegistrationDetails")
            {
                OnPropertyChanged("RegistrationProgress");
            }
        }

        private void RaiseTilesChanged()
        {
            // Used after changes made without per-tile events, so it raises every derived tile
            // property and one SelectedTilesChanged, since the selection may have changed as well.
            OnPropertyChanged("Tiles");
            OnPropertyChanged("HasAcquiredTiles");
            OnPropertyChanged("AcquisitionProgress");
            OnPropertyChanged("RegistrationProgress");
            SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnGeometryChanged(string name)
        {
            OnPropertyChanged(name);
            OnPropertyChanged("TotalHfw");
        }

        private static double Extent(int count, double tile, double overlapPercent)
        {
            // A count of 0 or less gives 0. Otherwise the first tile counts fully and each further
            // tile adds only its non-overlapping part.
            return count <= 0 ? 0 : tile + (count - 1) * tile * (1 - overlapPercent / 100);
        }

        private TileData[,] CreateGrid(int columns, int rows)
        {
            var grid = new TileData[columns, rows];
            // Each tile gets its own column and row plus a back-reference to this layer, through
            // which its change events reach OnTilePropertyChanged.
            for (int c = 0; c < columns; c++)
                for (int r = 0; r < rows; r++)
                    grid[c, r] = new TileData(this, c, r);
            return grid;
        }

        private IEnumerable<string> TileFiles(TileData tile, int? onlyPlane)
        {
            // With no channel definitions one channel (index 0) is still assumed, so a tile always
            // has at least one name per plane and frame.
            int channels = Math.Max(1, ChannelDefinitions.Count);
            // Names come in channel, plane, time-frame order, and RenameTileFiles relies on two
            // tiles giving the same order. Example: 2 channels, 3 planes and 1 frame give 6 names,
            // or 2 when onlyPlane is set.
            for (int ch = 0; ch < channels; ch++)
                for (int p = 0; p < planes; p++)
                    for (int f = 0; f < timeFrames; f++)
                        if (onlyPlane == null || onlyPlane == p)
                            yield return tile.GetImageFilename(ch, p, f);
        }

        private void DeleteTileFiles(string projectDir, TileData tile, int? onlyPlane)
        {
            foreach (var name in TileFiles(tile, onlyPlane))
            {
                string file = GetFullTileName(projectDir, name);
                // Missing files are skipped, so tiles never acquired or already partly deleted
                // raise no error.
                if (File.Exists(file))
                    File.Delete(file);
            }
        }

        private void RenameTileFiles(string projectDir, TileData from, TileData to)
        {
            // A tile that keeps its position has the same file names, so nothing moves.
            if (from.Column == to.Column && from.Row == to.Row)
                return;
            // Zip pairs each old name with the new name of the same channel, plane and frame. The
            // list is built once because both passes walk it.
            var pairs = TileFiles(from, null).Zip(TileFiles(to, null), (a, b) => new { a, b }).ToList();
            foreach (var p in pairs)
            {
                // First pass: each existing source file is moved to its target name with a .resize
                // suffix.
                string src = GetFullTileName(projectDir, p.a), tmp = GetFullTileName(projectDir, p.b + ".resize");
                if (File.Exists(src))
                    File.Move(src, tmp);
            }
            foreach (var p in pairs)
            {
                // Second pass: the temporary files get their final target names. Pairs whose
                // source did not exist have no temporary file and are skipped.
                string tmp = GetFullTileName(projectDir, p.b + ".resize");
                if (File.Exists(tmp))
                    File.Move(tmp, GetFullTileName(projectDir, p.b));
            }
        }

        protected internal override void WriteXml(XElement element)
        {
            // The base layer data comes first, then a Grid element whose attribute names ReadXml
            // reads back.
            base.WriteXml(element);
            element.Add(new XElement("Grid",
                new XAttribute("Columns", Columns), new XAttribute("Rows", Rows),
                Xml.Attr("TileHfw", tileHfw), Xml.Attr("TileVfw", tileVfw), Xml.Attr("OverlapH", overlapH), Xml.Attr("OverlapV", overlapV),
                new XAttribute("ScanWidth", scanWidth), new XAttribute("ScanHeight", scanHeight),
                new XAttribute("Planes", planes), new XAttribute("TimeFrames", timeFrames),
                new XAttribute("DisplayPlane", displayPlane), new XAttribute("ReferencePlane", referencePlane),
                new XAttribute("ReferenceChannel", referenceChannelIndex), new XAttribute("PlanesUnaligned", planesUnaligned),
                Xml.Attr("PlaneSpacing", planeSpacing), Xml.Attr("FirstPlaneDistance", firstPlaneDistance),
                new XAttribute("GridLines", showGridLines), new XAttribute("AutoCB", autoCBCorrection), new XAttribute("Mip", isMIPLayer),
                planeLabels.Select(l => new XElement("PlaneLabel", l ?? string.Empty)),
                // One character per tile, column by column: bit 1 acquired, bit 2 queued, bit 4 registered.
                new XElement("TileStates", new string(AllTiles.Select(t => (char)('0' + (t.Acquired ? 1 : 0) + (t.Queued ? 2 : 0) + (t.RegistrationDetails.IsRegistered ? 4 : 0))).ToArray()))));
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            var g = element.Element("Grid");
            // Without a Grid element only the base data is read, and the current grid and settings
            // stay.
            if (g == null)
                return;
            // Values are assigned to the fields, not the properties, so loading raises no change
            // events. Missing sizes, overlaps and scan sizes keep their current values, and
            // missing plane and frame counts become 1.
            tileHfw = Xml.Double(g, "TileHfw", tileHfw);
            tileVfw = Xml.Double(g, "TileVfw", tileVfw);
            overlapH = Xml.Double(g, "OverlapH", overlapH);
            overlapV = Xml.Double(g, "OverlapV", overlapV);
            scanWidth = Xml.Int(g, "ScanWidth", scanWidth);
            scanHeight = Xml.Int(g, "ScanHeight", scanHeight);
            planes = Xml.Int(g, "Planes", 1);
            timeFrames = Xml.Int(g, "TimeFrames", 1);
            displayPlane = Xml.Int(g, "DisplayPlane");
            referencePlane = Xml.Int(g, "ReferencePlane");
            referenceChannelIndex = Xml.Int(g, "ReferenceChannel");
            planesUnaligned = Xml.Bool(g, "PlanesUnaligned", false);
            planeSpacing = Xml.Double(g, "PlaneSpacing");
            firstPlaneDistance = Xml.Double(g, "FirstPlaneDistance");
            showGridLines = Xml.Bool(g, "GridLines", false);
            autoCBCorrection = Xml.Bool(g, "AutoCB", false);
            isMIPLayer = Xml.Bool(g, "Mip", false);
            // The label list is replaced by the stored labels in document order.
            planeLabels = g.Elements("PlaneLabel").Select(e => e.Value).ToList();
            // A fresh grid is built before the states are read, so its enumeration order matches
            // the one WriteXml used.
            tiles = CreateGrid(Xml.Int(g, "Columns"), Xml.Int(g, "Rows"));
            // A missing TileStates element reads as an empty string.
            string states = (string)g.Element("TileStates") ?? string.Empty;
            int i = 0;
            foreach (var t in AllTiles)
            {
                // Each character is decoded back to its bits: '7' gives acquired, queued and
                // registered, and '2' gives only queued. Tiles beyond the end of the string
                // default to 2, and extra characters are ignored.
                int s = i < states.Length ? states[i] - '0' : 2;
                t.Load((s & 1) != 0, (s & 2) != 0, (s & 4) != 0);
                i++;
            }
        }
    }
}
