/*
 * Runs a manual tile-alignment session. BeginAlignment takes a tile layer and selects the first
 * failed-registration tile, or else the first acquired tile. It also loads the stitching data
 * store that holds the registrations between neighbouring tiles. Each selection change goes
 * through SelectedTile into SetSelectedTile, which first writes back edits for the previous tile,
 * reoptimizes if anything changed and refreshes the failed list, then rebuilds the five
 * AlignmentTile views (centre plus four neighbours). The registration and image methods read or
 * write the selected tile's registrations under the data store's SyncObject, and they need
 * BeginAlignment to have run first. Done or Cancel ends the session through Quit, which saves the
 * data store and raises Finished or Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.SAL;
using Rendario.Imaging;
using Rendario.Stitching.Types;
using Color = System.Windows.Media.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Owns the five AlignmentTile views, each of which is given this instance at construction. It
    /// shares the registration data with them through the public Get/Set methods below.
    /// </summary>
    public class TileAlignmentViewModel : ViewModelBase, IDisposable 
    {
        private readonly IPerseusApplication perseusApplication;
        private readonly IStitchManager stitchManager;
        private readonly IProjectManager projectManager;
        private readonly IProjectWatcher projectWatcher;
        private readonly IImageAnalysisManager analysisManager;
        private readonly IConfigurationManager configurationManager;
        public SingleLayerViewerViewModel ViewerViewModel { get; private set; }


        /// <summary>
        /// These colours can be replaced from app settings in the constructor; being readonly, they
        /// cannot change after construction.
        /// </summary>
        public readonly Color TileValidColor = Colors.Green;
        public readonly Color TileInvalidColor = Colors.Red;
        public readonly Color TileManualColor = Colors.Blue;

        private TileLayer tileLayer;
        private TileLayerSelection tileLayerSelection;
        private IList<TileData> failedTiles;
        private StitchingDataStore stitchingData;
        /// <summary>
        /// normalizedMin and normalizedMax hold the display intensity range passed to the
        /// transparency and min/max helpers. They start at the full range 0..1 and are replaced
        /// from the histogram view model on BeginAlignment and on each ApplyMinMax.
        /// </summary>
        private float normalizedMin;
        private float normalizedMax;
        private IMessageService messageService;
        /// <summary>
        /// Widest tile image shown before a reduced preview is made instead; the default of 2048
        /// can be overridden by the TileAlignmentMaxTileWidth app setting.
        /// </summary>
        private readonly int tileAlignmentMaxTileWidth = 2048;

        private ICommand goodAlignmentContextMenuToggleCommand;
        /// <summary>
        /// Set by the good-alignment toggle so that StoreCurrentPositions reoptimizes even when no
        /// AlignmentTile reports its own changes; cleared again after each store.
        /// </summary>
        private bool multiSelectChanges;
        private bool goodAlignmentContextMenuEnabled;
        /// <summary>
        /// Tri-state check mark: true or false when every neighbour registration of the selected
        /// tiles agrees, null when they disagree or none were found.
        /// </summary>
        private bool? goodAlignmentContextMenuChecked;

        /// <summary>
        /// Only wires up services, settings and the five tile views; no layer is attached until
        /// BeginAlignment, so the registration methods must not be called before that.
        /// </summary>
        public TileAlignmentViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
        {
            ViewerViewModel = SingleLayerViewerViewModel.Create(perseusApplication, mainViewModel);
            this.perseusApplication = perseusApplication;
            stitchManager = perseusApplication.StitchManager;
            analysisManager = perseusApplication.ImageAnalysisManager;
            configurationManager = perseusApplication.ConfigurationManager;
            projectManager = perseusApplication.ProjectManager;
            projectWatcher = perseusApplication.ProjectWatcher;
            projectWatcher.TileLayerChanged += projectWatcher_TileLayerChanged;
            histogramViewModel = new TileAlignmentHistogramViewModel(perseusApplication);
            normalizedMin = 0f;
            normalizedMax = 1f;
            // Re-renders the tile images whenever the histogram applies a new intensity range.
            histogramViewModel.ApplyMinMax += histogramViewModel_ApplyMinMax;

            // A non-numeric value here makes Convert.ToInt32 throw, which aborts construction.
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TileAlignmentMaxTileWidth"]))
            {
                tileAlignmentMaxTileWidth = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["TileAlignmentMaxTileWidth"]);
            }

            var colorName = System.Configuration.ConfigurationManager.AppSettings["TileStatusAlignedGood"];
            if (!string.IsNullOrEmpty(colorName))
            {
                // Assigning the readonly colour is allowed only here in the constructor.
                TileValidColor = GetColorFromString(colorName);    
            }

            colorName = System.Configuration.ConfigurationManager.AppSettings["TileEdgeGoodToBad"];
            if (!string.IsNullOrEmpty(colorName))
            {
                TileInvalidColor = GetColorFromString(colorName);
            }

            // The stored setting strings are parsed with TransparentColor.FromString; the colour
            // setters below write them back with ToString, so the two formats must match.
            centerTileSelectedColor = TransparentColor.FromString(configurationManager.GetSettings<IUserInterfaceSettings>().CenterTileSelectedColor);

            neighborTilesSelectedColor = TransparentColor.FromString(configurationManager.GetSettings<IUserInterfaceSettings>().NeighborTilesSelectedColor);

            // Created once and reused for every selected tile; UpdateTiles and UpdateTileImages
            // refresh them rather than replacing them.
            centerTile = new AlignmentTile(this, TilePosition.Center);
            leftTile = new AlignmentTile(this, TilePosition.Left);
            rightTile = new AlignmentTile(this, TilePosition.Right);
            topTile = new AlignmentTile(this, TilePosition.Top);
            bottomTile = new AlignmentTile(this, TilePosition.Bottom);

            CancelEnabled = true;
        }

        /// <summary>
        /// Fetched from the service container on first use and cached afterwards.
        /// </summary>
        private IMessageService MessageService
        {
            get { return messageService ?? (messageService = perseusApplication.ServiceContainer.GetService<IMessageService>()); }
        }


        #region Track Changes in Project
        /// <summary>
        /// Reacts only during a session and only when the "Tiles" property of a layer changed,
        /// re-pointing SelectedTile at the first selected tile of the current layer.
        /// </summary>
        private void projectWatcher_TileLayerChanged(object sender, TileLayerChangedEventArgs e)
        {
            if (Aligning)
            {
                if (e.PropertyChangedEventArgs.PropertyName == "Tiles")
                {
                    //Select the first
                    var tiles = tileLayer.GetSelectedTiles();
                    if(tiles.Count > 0)
                        SelectedTile = tiles[0];
                }
            }
        }
        #endregion

        #region Histogram

        private TileAlignmentHistogramViewModel histogramViewModel;
        private Size tileSize;
        private AlignmentTile centerTile;
        private AlignmentTile rightTile;
        private AlignmentTile leftTile;
        private AlignmentTile bottomTile;
        private AlignmentTile topTile;
        private AlignmentTile activeTile;
        private bool activeTileSelected;
        private TransparentColor centerTileSelectedColor;
        private TransparentColor neighborTilesSelectedColor;

        /// <summary>
        /// Copies the histogram's new range into the fields the image helpers read, then redraws
        /// all five tiles with it.
        /// </summary>
        private void histogramViewModel_ApplyMinMax(object sender, EventArgs args)
        {
            normalizedMin = histogramViewModel.NormalizedMin;
            normalizedMax = histogramViewModel.NormalizedMax;
            UpdateTileImages();
        }

        #endregion

        /// <summary>
        /// The order matters. The histogram must be bound to the layer before its NormalizedMin and
        /// NormalizedMax are read. The data store must be loaded before any selection is processed.
        /// The old selection is cleared while Aligning is still false, so SetSelectedTile ignores
        /// it.
        /// </summary>
        public void BeginAlignment(TileLayer layer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            tileLayer = layer;
            PlaneIndex = planeIndex;
            UseAllPlanes = useAllPlanes;

            tileLayerSelection = selection;
            // Filters the failed list to the selection rectangle before the first tile is chosen
            // from it.
            RefreshFailedTiles();

            var refChannel = tileLayer.ReferenceChannelIndex;
            histogramViewModel.SetTileLayer(tileLayer, refChannel, planeIndex);
            normalizedMin = histogramViewModel.NormalizedMin;
            normalizedMax = histogramViewModel.NormalizedMax;
            ViewerViewModel.CurrentLayer = tileLayer;
            RefreshViewerViewModel();

            stitchingData = stitchManager.GetStitchingDataStore(tileLayer, projectManager.CurrentProject.FileSystemLocation, true);

            tileLayer.SetSingleSelectedTile(null);
            // Setting Aligning also clears selectedTile, so the first selection below does not try
            // to store positions for a tile from an earlier session.
            Aligning = true;

            // The handlers are attached before the initial selection is made, so that selection
            // can reach tileLayer_SelectedTilesChanged if the layer raises SelectedTilesChanged
            // for it.
            tileLayer.SelectedTilesChanged += tileLayer_SelectedTilesChanged;
            tileLayer.SelectedTilePropertyChanged += TileLayer_SelectedTilePropertyChanged;

            // A failed tile is preferred as the start. Otherwise GetFirstAcquiredTile is used,
            // which throws when the selection holds no acquired tile with an image.
            if(failedTiles.Count > 0)
                tileLayer.SetSingleSelectedTile(failedTiles[0]);
            else
                tileLayer.SetSingleSelectedTile(GetFirstAcquiredTile());

            UpdateGoodAlignmentContextMenu();

            ViewerViewModel.CenterOn(tileLayer);
            DoneEnabled = true;
            CancelEnabled = true;
        }

        /// <summary>
        /// Reloads the failed-registration tiles and drops those outside the selection rectangle;
        /// with no selection every failed tile is kept.
        /// </summary>
        private void RefreshFailedTiles()
        {
            failedTiles = tileLayer.GetFailedRegistrationTiles();
            //Remove tiles not in the selected range.
            if (tileLayerSelection != null)
            {
                // Walks backwards so that RemoveAt does not shift entries that have not yet been
                // checked.
                for (int i = failedTiles.Count - 1; i >= 0; i--)
                {
                    // Bounds are inclusive: with MinColumn 2 and MaxColumn 4, columns 2, 3 and 4
                    // stay and column 5 is removed.
                    if (failedTiles[i].Column < tileLayerSelection.MinColumn || failedTiles[i].Column > tileLayerSelection.MaxColumn ||
                        failedTiles[i].Row < tileLayerSelection.MinRow || failedTiles[i].Row > tileLayerSelection.MaxRow)
                    {
                        failedTiles.RemoveAt(i);
                    }
                }
            }
        }
        
        /// <summary>
        /// Raises two changes, first to null and then back to the same instance. Bound views
        /// therefore see a real change of value rather than one notification with an unchanged
        /// reference.
        /// </summary>
        public void RefreshViewerViewModel()
        {
            var viewerViewModel = ViewerViewModel;
            ViewerViewModel = null;
            OnPropertyChanged("ViewerViewModel");
            ViewerViewModel = viewerViewModel;
            OnPropertyChanged("ViewerViewModel");
        }

        /// <summary>
        /// Routes any selection change on the layer into SelectedTile and then recomputes the
        /// toggle's tri-state.
        /// </summary>
        private void tileLayer_SelectedTilesChanged(object sender, EventArgs e)
        {
            var tiles = tileLayer.GetSelectedTiles();
            //In case a multi-select is used, we should use the first tile as the selected tile
            if (tiles.Count > 0) SelectedTile = tiles[0];
            
            UpdateGoodAlignmentContextMenu();
        }

        private void TileLayer_SelectedTilePropertyChanged(object sender, TilePropertyChangedEventArgs e)
        {
            UpdateGoodAlignmentContextMenu();
        }

        /// <summary>
        /// Scans every selected tile's neighbour registrations and compares each IsValid with the
        /// first one seen. For example, valid, valid, invalid gives null; all invalid gives false;
        /// no registrations at all also leaves null.
        /// </summary>
        private void UpdateGoodAlignmentContextMenu()
        {
            GoodAlignmentContextMenuEnabled = true;

            bool? isValid = null;
            bool isSame = true;
            foreach (var tile in tileLayer.Tiles)
            {
                if (tile.IsSelected)
                {
                    var registrations = stitchingData.Registrations.GetNeighborRegistrationsToTile(new TileKey(tile.Row, tile.Column));
                    foreach (var registration in registrations)
                    {
                        if (isValid == null) isValid = registration.Value.IsValid;
                        isSame &= (isValid == registration.Value.IsValid);
                    }
                    // Once a disagreement is found the result is already null, so the remaining
                    // tiles are not scanned.
                    if(!isSame)
                       break;
                }
            }
            GoodAlignmentContextMenuChecked = !isSame ? null : isValid;
        }

        public ICommand GoodAlignmentContextMenuToggleCommand
        {
            get { return goodAlignmentContextMenuToggleCommand ?? (goodAlignmentContextMenuToggleCommand = new RelayCommand(param => GoodAlignmentContextMenuToggle())); }
        }

        /// <summary>
        /// The new value flips the current check. Null becomes true, true becomes false, false
        /// becomes true. It is written both to the five views and straight into every neighbour
        /// registration of every selected tile.
        /// </summary>
        private void GoodAlignmentContextMenuToggle()
        {
            var isValid = !GoodAlignmentContextMenuChecked ?? true;
            CenterTile.IsValid = isValid;
            LeftTile.IsValid = isValid;
            RightTile.IsValid = isValid;
            TopTile.IsValid = isValid;
            BottomTile.IsValid = isValid;
            foreach (var tile in tileLayer.Tiles)
            {
                if (tile.IsSelected)
                {
                    var registrations = stitchingData.Registrations.GetNeighborRegistrationsToTile(new TileKey(tile.Row, tile.Column));
                    foreach (var registration in registrations)
                    {
                        registration.Value.IsValid = isValid;
                    }
                }
            }
            // Forces the reoptimization in the StoreCurrentPositions call that SetSelectedTile
            // makes next.
            multiSelectChanges = true;
            GoodAlignmentContextMenuChecked = isValid;
            // Re-selecting the same tile stores positions, reoptimizes, refreshes the failed list
            // and reloads the views with the new validity.
            SetSelectedTile(SelectedTile);
        }

        /// <summary>
        /// Returns the first acquired tile with a reference-channel image for the current plane and
        /// last time frame, limited to the selection rectangle when one is set. It is scanned in
        /// the layer's Tiles enumeration order.
        /// </summary>
        private TileData GetFirstAcquiredTile()
        {
            foreach (var tile in tileLayer.Tiles)
            {
                if (tileLayerSelection == null ||
                    ((tile.Column >= tileLayerSelection.MinColumn && tile.Column <= tileLayerSelection.MaxColumn) &&
                     (tile.Row >= tileLayerSelection.MinRow && tile.Row <= tileLayerSelection.MaxRow)))
                {
                    if (tile.Acquired && !string.IsNullOrEmpty(tile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1)))
                        return tile;
                }
            }
            // Reached only when no tile qualifies; BeginAlignment does not catch this.
            throw new Exception("No acquired tiles in manual alignment");
        }


        /// <summary>
        /// Resolves a colour name through System.Drawing and copies its A, R, G and B channels into
        /// a WPF colour.
        /// </summary>
        private static Color GetColorFromString(string colorName)
        {
            var color = System.Drawing.Color.FromName(colorName);
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }


        /// <summary>
        /// TileSize is refreshed from the layer's scan resolution before the five views update, so
        /// they run with the current size if they read it.
        /// </summary>
        private void UpdateTiles()
        {
            TileSize = new Size(tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height);
            CenterTile.Update();
            LeftTile.Update();
            RightTile.Update();
            TopTile.Update();
            BottomTile.Update();
        }

        /// <summary>
        /// Self is the origin of the alignment view. A neighbour's offset comes from the inverse of
        /// the stored registration, and a missing registration also yields (0, 0) through
        /// PointF.Empty.
        /// </summary>
        public PointF GetTilePosition(AdjacentPosition position)
        {
            if (position == AdjacentPosition.Self)
            {
                return new PointF(0, 0);
            }
            
            TileRegistration registration;

            // Every registration read or write here is done under the data store's SyncObject;
            // Quit also saves under the same lock.
            lock (stitchingData.SyncObject)
            {
                registration = GetRegistration(position);
                if (registration == null)
                {
                    return PointF.Empty;
                }

                return registration.RelativePosition;
            }
        }

        /// <summary>
        /// Returns null when the selected tile has no registration at that position, for example a
        /// left neighbour for a tile in column 0. Otherwise it returns the registration's Inverse.
        /// </summary>
        private TileRegistration GetRegistration(AdjacentPosition position)
        {
            if (!stitchingData.Registrations.ContainsRegistration(SelectedStitchingTile, position))
            {
                return null;
            }
            return stitchingData.Registrations.GetRegistration(position, SelectedStitchingTile).Inverse;
        }

        /// <summary>
        /// Writes a manually placed offset. It marks the registration with a score of 1 and the
        /// Manual method, and throws if the neighbour has no registration.
        /// </summary>
        public void SetTilePosition(AdjacentPosition position, PointF location)
        {
            TileRegistration reg;

            lock (stitchingData.SyncObject)
            {
                reg = GetRegistration(position);
                if (reg == null)
                {
                    throw new InvalidOperationException("Cannot find the neighbor asked for...");
                }
                reg.RelativePosition = location;
                reg.Score = 1f;
                reg.RegistrationMethod = TileRegistrationMethod.Manual;
            }
        }

        /// <summary>
        /// Changes only the validity flag of one neighbour registration; like SetTilePosition it
        /// throws when the registration is missing.
        /// </summary>
        public void SetTileIsValid(AdjacentPosition position, bool isValid)
        {
            TileRegistration reg;
            lock (stitchingData.SyncObject)
            {
                reg = GetRegistration(position);
                if (reg == null)
                {
                    throw new InvalidOperationException("Cannot find the neighbor asked for...");
                }
                reg.IsValid = isValid;
            }
        }

        /// <summary>
        /// x is the column and y is the row in tileLayer.Tiles. A tile without an acquired
        /// reference image yields null, so callers must handle a missing image.
        /// </summary>
        public RawImage GetTileImage(int x, int y, bool useTransparency, TransparentColor transColor, string label)
        {
            //Find the right image
            RawImage image = null;

            TileData tile = tileLayer.Tiles[x, y];
            if (tile.Acquired && !string.IsNullOrEmpty(tile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1)))
            {
                image = GetImageInRightSize(tile);

                // Each helper returns a new image, so the intermediate one is disposed straight
                // after the conversion.
                if (useTransparency)
                {
                    var tempImage = MakeTranparent(image, transColor);
                    image.Dispose();
                    image = tempImage;
                }
                else
                {
                    var tempImage = MakeAdjustedMinMax(image); 
                    image.Dispose();
                    image = tempImage;
                }

                // The label is drawn into the same image that is returned.
                image = LabelImage(image, label);
            }

            return image;
        }

        /// <summary>
        /// Renders the label white on black in a small bitmap and pastes it into the centre of
        /// displayImage, in place. The bitmap uses 32-bit ARGB when the image encoding has alpha
        /// and 24-bit RGB otherwise.
        /// </summary>
        private RawImage LabelImage(RawImage displayImage, string label)
        {
            var pixelFormat = PixelFormat.Format24bppRgb;
            if (displayImage.Descriptor.Encoding == RawImage.Encoding.ARGB32 || displayImage.Descriptor.Encoding == RawImage.Encoding.Bgra32)
            {
                pixelFormat = PixelFormat.Format32bppArgb;
            }

            Font labelFont;
            SizeF textBounds;
            using (Bitmap tempBitMap = new Bitmap(1, 1, pixelFormat))
            {
                using (var tempGraphics = System.Drawing.Graphics.FromImage(tempBitMap))
                {
                    // The font scales with image width relative to 1024 pixels: a 2048-wide image
                    // gets size 48 and a 512-wide image gets 12.
                    var fontSize = (int)(24 * (displayImage.Descriptor.Width / (1024.0f)));
                    labelFont = new Font("Arial", fontSize);
                    // Text is measured on a throwaway 1x1 bitmap only to size the label bitmap
                    // below.
                    textBounds = tempGraphics.MeasureString(label, labelFont);
                }
            }
            // The label bitmap adds 5 pixels of padding on every side, hence the +10 and the text
            // drawn at (5, 5).
            RawImage newRawImage;
            // Create a new Bitmap.
            using (Bitmap bitmap = new Bitmap((int)textBounds.Width + 10, (int)textBounds.Height + 10, pixelFormat))
            {
                // Get a Graphics object from that Bitmap.
                using (Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // Draw the text offset a few pixels from a rectangle.
                    g.FillRectangle(System.Drawing.Brushes.Black, 0, 0, bitmap.Width, bitmap.Height);
                    g.DrawString(label, labelFont, System.Drawing.Brushes.White, 5, 5);
                }
                labelFont.Dispose();

                // The label raw image uses the display image's encoding and bit depth so that
                // PasteImage can copy it straight in.
                newRawImage = new RawImage(bitmap.Width,
                    bitmap.Height, displayImage.Descriptor.Encoding, displayImage.Descriptor.Bits,
                    RawImage.Access.ReadWrite);
                ImageUtilities.Bitmap2RawImage(bitmap, newRawImage);
            }
            // Centres the text bounds. With a 2048x2048 image and 300x60 text, the label is pasted
            // at (874, 994).
            ImageUtilities.PasteImage(displayImage, new Point(
                (int)(displayImage.Descriptor.Width / 2 - textBounds.Width / 2),
                (int)(displayImage.Descriptor.Height / 2 - textBounds.Height / 2)), newRawImage);
            return displayImage;
        }


        /// <summary>
        /// Returns the full-resolution image when it fits within tileAlignmentMaxTileWidth.
        /// Otherwise it returns a preview at that width and disposes the original. With the default
        /// limit, a 4096-wide tile becomes a 2048-wide preview.
        /// </summary>
        private RawImage GetImageInRightSize(TileData tile)
        {
            //Find image
            RawImage fullResImage = GetFullResImage(tile);
            if (fullResImage == null)
                return null;

            //Return if it is in the right size.
            if (fullResImage.Descriptor.Width <= tileAlignmentMaxTileWidth)
                return fullResImage;

            //Convert
            RawImage preview = MakePreview(fullResImage);
            fullResImage.Dispose();
            return preview;
        }

        /// <summary>
        /// Uses the reference channel, current plane and last time frame, resolved against the
        /// current project's folder; returns null when the tile has no file name.
        /// </summary>
        private RawImage GetFullResImage(TileData tile)
        {
            var imageName = tile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex, tileLayer.TimeFrames - 1);
            if(imageName == null)
                return null;

            var fullFilename = tileLayer.GetFullTileName(projectManager.CurrentProject.FileSystemLocation, imageName);
            return Rendario.Imaging.IO.ImageFileReader.Load(fullFilename);
        }


        /// <summary>
        /// Wraps the loaded image in a LargeRawImage only to obtain a preview bounded by the
        /// maximum tile width.
        /// </summary>
        private RawImage MakePreview(RawImage fullResImage)
        {
            LargeRawImage fullRawImage = new LargeRawImage(fullResImage);
            return fullRawImage.GetPreview(tileAlignmentMaxTileWidth);
        }

        /// <summary>
        /// Both helpers apply the current normalizedMin and normalizedMax. This variant also makes
        /// the given colour transparent, so overlapping tiles can be compared.
        /// </summary>
        private RawImage MakeTranparent(RawImage image, TransparentColor transparentColor)
        {
            TransparentHelper helper = new TransparentHelper();

            return helper.MakeTransparent(image, transparentColor, normalizedMin, normalizedMax);
        }

        private RawImage MakeAdjustedMinMax(RawImage image)
        {
            TransparentHelper helper = new TransparentHelper();

            return helper.MakeMinMax(image, normalizedMin, normalizedMax);
        }

        #region Commands
        /// <summary>
        /// On "No" the session simply continues. On "Yes" the pending edits are stored and
        /// reoptimized before Quit saves and raises Finished.
        /// </summary>
        private void Done()
        {
            var result = ShowMessage("Please confirm that manual tile alignment is complete.", "Confirm",
                ShowMessageButtons.YesNo, ShowMessageImage.Question);
            if (result == ShowMessageResult.Yes)
            {
                StoreCurrentPositions();
                Quit(false);
            }
        }

        /// <summary>
        /// Self always gets the valid colour. A neighbour gets it only if its registration exists
        /// and is marked valid, so a missing neighbour shows as invalid.
        /// </summary>
        public Color GetTileColor(AdjacentPosition position)
        {
            if (position == AdjacentPosition.Self)
            {
                return TileValidColor;
            }
            lock (stitchingData.SyncObject)
            {
                var registration = GetRegistration(position);
                if (registration != null && registration.IsValid)
                {
                    return TileValidColor;
                }
            }
            return TileInvalidColor;
        }

        /// <summary>
        /// Quit still saves the data store on cancel, including validity already written straight
        /// into registrations, but StoreCurrentPositions is not called.
        /// </summary>
        private void Cancel()
        {
            Quit(true);
        }

        /// <summary>
        /// Undoes BeginAlignment: it detaches the handlers, saves the store under its lock and
        /// clears the session state. Finished or Cancelled is raised before tileLayer and
        /// tileLayerSelection are cleared.
        /// </summary>
        private void Quit(bool canceled)
        {
            histogramViewModel.UnsetTileLayer();
            tileLayer.SelectedTilesChanged -= tileLayer_SelectedTilesChanged;
            tileLayer.SelectedTilePropertyChanged -= TileLayer_SelectedTilePropertyChanged;
            ViewerViewModel.CurrentLayer = null;
            CancelEnabled = false;
            DoneEnabled = false;
            lock (stitchingData.SyncObject)
            {
                stitchManager.SaveStitchingDataStore(stitchingData, tileLayer, projectManager.CurrentProject.FileSystemLocation);
            }
            // Turning Aligning off first makes the SelectedTile = null below only raise a property
            // change, since SetSelectedTile ignores any tile while not aligning.
            Aligning = false;
            stitchingData = null;
            SelectedTile = null;
            if (canceled)
            {
                OnCancelled();
            }
            else
            {
                OnFinished();
            }
            tileLayer = null;
            tileLayerSelection = null;
        }

        /// <summary>
        /// Every ApplyChanges call runs, because |= does not short-circuit. The centre tile is not
        /// asked. A single reoptimization then runs if any neighbour or the toggle reported a
        /// change.
        /// </summary>
        private void StoreCurrentPositions()
        {
            bool hasChanges = multiSelectChanges;
            hasChanges |= LeftTile.ApplyChanges();
            hasChanges |= RightTile.ApplyChanges();
            hasChanges |= TopTile.ApplyChanges();
            hasChanges |= BottomTile.ApplyChanges();
            if (hasChanges)
            {
                var waitDialog = MessageService.ShowWorkingDialog("Please wait", "Recalculating tile positions...",
                                                                  false, false, null);
                // The working dialog is closed in finally, so it does not stay open if Reoptomize
                // throws.
                try
                {
                    stitchManager.Reoptomize(tileLayer, projectManager.CurrentProject.FileSystemLocation);
                }
                finally
                {
                    waitDialog.Close();
                }
            }
            multiSelectChanges = false;
        }

        /// <summary>
        /// Walks the failed list backwards and takes the first tile that lies before the selected
        /// one in row-then-column order. From row 2, column 3, a tile at (2, 1) or (1, 7) qualifies
        /// but (2, 3) does not.
        /// </summary>
        private void Previous()
        {
            foreach (var tile in failedTiles.Reverse())
            {
                if (tile.Row > SelectedTile.Row)
                    continue;
                if ((tile.Column >= SelectedTile.Column && tile.Row >= SelectedTile.Row))
                    continue;
                // Only the layer's selection is changed here; SelectedTile follows through
                // tileLayer_SelectedTilesChanged.
                tileLayer.SetSingleSelectedTile(tile);
                break;
            }
        }

        /// <summary>
        /// Takes the first tile in the failed list that lies after the selected one in
        /// row-then-column order. From row 2, column 3, the tile (2, 5) or (3, 0) qualifies, while
        /// (2, 3) and anything in row 1 are skipped.
        /// </summary>
        private void Next()
        {
            foreach (var tile in failedTiles)
            {
                if (tile.Row < SelectedTile.Row)
                    continue;
                if (tile.Column <= SelectedTile.Column && tile.Row <= SelectedTile.Row)
                    continue;
                tileLayer.SetSingleSelectedTile(tile);
                break;
            }
        }
        #endregion


        /// <summary>
        /// Applies a new selection only during a session and only for an acquired tile with a
        /// reference image; anything else leaves selectedTile unchanged. The property change is
        /// still raised in both cases.
        /// </summary>
        private void SetSelectedTile(TileData newTile)
        {
            //Selected tile has to not be null - safty not to change it to it's default value.
            if (Aligning && newTile != null
                         && newTile.Acquired &&
                         !string.IsNullOrEmpty(newTile.GetImageFilename(tileLayer.ReferenceChannelIndex, PlaneIndex,
                                                                        tileLayer.TimeFrames - 1)))
            {
                var waitDialog = MessageService.ShowWorkingDialog("Please wait", "Loading images ...",
                                                                  false, false, null);
                try
                {
                    // The previous tile's edits are stored before selectedTile is overwritten.
                    // Reoptimizing can move tiles in or out of the failed list, so the list is
                    // reloaded before the new tile's index is looked up.
                    if (selectedTile != null) //For this to be relevant, we most have had a selected tile before 
                    {
                        StoreCurrentPositions();
                        //This might have changed the list of failed tiles.
                        RefreshFailedTiles();
                    }
                    selectedTile = newTile;

                    // IndexOf gives -1 for a tile not in the failed list, which enables Next
                    // whenever the list is non-empty and disables Previous. With three failed
                    // tiles and index 1, both buttons are enabled.
                    var failedTileIndex = failedTiles.IndexOf(selectedTile);
                    NextEnabled = failedTileIndex < failedTiles.Count - 1;
                    PreviousEnabled = failedTileIndex > 0;

                    UpdateTiles();
                    var xSize = tileLayer.ScanResolution.Width;
                    var ySize = tileLayer.ScanResolution.Height;
                    // The view spans half a tile beyond each edge. For a 1000x800 tile it is
                    // (-500, -400, 2000, 1600).
                    FieldOfView = new RectangleF(-xSize * 0.5f, -ySize * 0.5f, xSize * 2, ySize * 2);
                }
                finally
                {
                    waitDialog.Close();
                }
            }
            OnPropertyChanged("SelectedTile");
        }

        #region Properties

        private RectangleF fieldOfView;
        private bool aligning;
        /// <summary>
        /// selectingTile holds the tile currently being applied through the SelectedTile setter,
        /// and is used to ignore a nested request for that same tile.
        /// </summary>
        private TileData selectingTile;
        private TileData selectedTile;
        private int planeIndex;
        private bool useAllPlanes;
        private bool nextEnabled;
        private bool previousEnabled;
        private bool doneEnabled;

        public bool GoodAlignmentContextMenuEnabled
        {
            get { return goodAlignmentContextMenuEnabled; }
            set
            {
                if (goodAlignmentContextMenuEnabled != value)
                {
                    goodAlignmentContextMenuEnabled = value;
                    OnPropertyChanged("GoodAlignmentContextMenuEnabled");
                }
            }
        }

        public bool? GoodAlignmentContextMenuChecked
        {
            get { return goodAlignmentContextMenuChecked; }
            set
            {
                if (goodAlignmentContextMenuChecked != value)
                {
                    goodAlignmentContextMenuChecked = value;
                    OnPropertyChanged("GoodAlignmentContextMenuChecked");
                }
            }
        }

        public RectangleF FieldOfView
        {
            get { return fieldOfView; }
            set
            {
                if (fieldOfView != value)
                {
                    fieldOfView = value;
                    OnPropertyChanged("FieldOfView");
                }
            }
        }

        /// <summary>
        /// Changing the session state always drops selectedTile so that no tile carries over
        /// between sessions.
        /// </summary>
        public bool Aligning
        {
            get { return aligning; }
            private set
            {
                if (aligning != value)
                {
                    aligning = value;
                    selectedTile = null;
                    OnPropertyChanged("Aligning");
                }
            }
        }

        /// <summary>
        /// The stitching tile set is indexed row first, then column, and this requires a selected
        /// tile and a loaded data store.
        /// </summary>
        private Tile SelectedStitchingTile
        {
            get
            {
                return stitchingData.TileSet.Tiles[selectedTile.Row, selectedTile.Column];
            }
        }

        /// <summary>
        /// While SetSelectedTile is running, a nested set for the same tile is skipped by comparing
        /// with selectingTile. A different tile still goes through. The previous selectingTile is
        /// restored afterwards, so the guard unwinds correctly when calls nest.
        /// </summary>
        public TileData SelectedTile
        {
            get { return selectedTile; }
            set
            {
                if ((selectingTile == null && selectedTile != value) ||
                    (selectingTile != null && selectingTile != value))
                {
                    var oldValue = selectingTile;
                    selectingTile = value;
                    //What was this doing, wherever we catch a change in selection we will update the tiles.
                    //This might not be the bet way, but I cannot find the source for why to do this.
                    SetSelectedTile(value);
                    selectingTile = oldValue;
                }
            }
        }

        public int PlaneIndex
        {
            get { return planeIndex; }
            set
            {
                if (planeIndex != value)
                {
                    planeIndex = value;
                    OnPropertyChanged("PlaneIndex");
                }
            }
        }

        public bool UseAllPlanes
        {
            get { return useAllPlanes; }
            private set
            {
                if (useAllPlanes != value)
                {
                    useAllPlanes = value;
                    OnPropertyChanged("UseAllPlanes");
                }
            }
        }

        public bool NextEnabled
        {
            get { return nextEnabled; }
            set
            {
                if (nextEnabled != value)
                {
                    nextEnabled = value;
                    OnPropertyChanged("NextEnabled");
                }
            }
        }

        public bool PreviousEnabled
        {
            get { return previousEnabled; }
            set
            {
                if (previousEnabled != value)
                {
                    previousEnabled = value;
                    OnPropertyChanged("PreviousEnabled");
                }
            }
        }

        public bool DoneEnabled
        {
            get { return doneEnabled; }
            set
            {
                if (doneEnabled != value)
                {
                    doneEnabled = value;
                    OnPropertyChanged("DoneEnabled");
                }
            }
        }


        /// <summary>
        /// Self is always valid. A neighbour is valid only when its registration exists and is
        /// flagged valid.
        /// </summary>
        public bool GetIsValid(AdjacentPosition adjacentPosition)
        {
            if (adjacentPosition == AdjacentPosition.Self)
            {
                return true;
            }
            lock (stitchingData.SyncObject)
            {
                var registration = GetRegistration(adjacentPosition);
                return registration != null && registration.IsValid;
            }
        }

        private ICommand previousCommand;
        public ICommand PreviousCommand
        {
            get { return previousCommand ?? (previousCommand = new RelayCommand(param => Previous())); }
        }

        private ICommand nextCommand;
        public ICommand NextCommand
        {
            get { return nextCommand ?? (nextCommand = new RelayCommand(param => Next())); }
        }

        private ICommand cancelCommand;
        public ICommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new RelayCommand(param => Cancel())); }
        }

        private bool cancelEnabled;
        public bool CancelEnabled
        {
            get { return cancelEnabled; }
            set
            {
                if (cancelEnabled != value)
                {
                    cancelEnabled = value;
                    OnPropertyChanged("CancelEnabled");
                }
            }
        }

        private ICommand doneCommand;
        public ICommand DoneCommand
        {
            get { return doneCommand ?? (doneCommand = new RelayCommand(param => Done())); }
        }

        public TileAlignmentHistogramViewModel HistogramViewModel
        {
            get { return histogramViewModel; }
        }

        public Size TileSize
        {
            get { return tileSize; }
            set
            {
                if (tileSize != value)
                {
                    tileSize = value;
                    OnPropertyChanged("TileSize");
                }
            }
        }

        public AlignmentTile CenterTile
        {
            get { return centerTile; }
        }

        public AlignmentTile RightTile
        {
            get { return rightTile; }
        }

        public AlignmentTile LeftTile
        {
            get { return leftTile; }
        }

        public AlignmentTile BottomTile
        {
            get { return bottomTile; }
        }

        public AlignmentTile TopTile
        {
            get { return topTile; }
        }

        /// <summary>
        /// ActiveTileSelected is kept in step, true whenever a tile is active.
        /// </summary>
        public AlignmentTile ActiveTile
        {
            get { return activeTile; }
            set
            {
                if (activeTile != value)
                {
                    activeTile = value;
                    ActiveTileSelected = (activeTile != null);
                    OnPropertyChanged("ActiveTile");
                }
            }
        }

        public bool ActiveTileSelected
        {
            get { return activeTileSelected; }
            set
            {
                if (activeTileSelected != value)
                {
                    activeTileSelected = value;
                    OnPropertyChanged("ActiveTileSelected");
                }
            }
        }

        public TransparentColor[] AvailableColors
        {
            get { return TransparentColor.AvailableColors; }
        }

        /// <summary>
        /// Reads and writes the stored UI setting directly and redraws every tile when it changes;
        /// UseTransparencyNeighborTiles below does the same for the four neighbours.
        /// </summary>
        public bool UseTransparencyCenterTile
        {
            get { return configurationManager.GetSettings<IUserInterfaceSettings>().UseTransparencyCenterTile; }
            set
            {
                if (configurationManager.GetSettings<IUserInterfaceSettings>().UseTransparencyCenterTile != value)
                {
                    configurationManager.GetSettings<IUserInterfaceSettings>().UseTransparencyCenterTile = value;
                    OnPropertyChanged("UseTransparencyCenterTile");
                    UpdateTileImages();
                }
            }
        }

        public bool UseTransparencyNeighborTiles
        {
            get { return configurationManager.GetSettings<IUserInterfaceSettings>().UseTransparencyNeighborTiles; }
            set
            {
                if (configurationManager.GetSettings<IUserInterfaceSettings>().UseTransparencyNeighborTiles != value)
                {
                    configurationManager.GetSettings<IUserInterfaceSettings>().UseTransparencyNeighborTiles = value;
                    OnPropertyChanged("UseTransparencyNeighborTiles");
                    UpdateTileImages();
                }
            }
        }

        /// <summary>
        /// Also written back to the UI settings as a string so that the constructor's FromString
        /// restores it next time; NeighborTilesSelectedColor below works the same way.
        /// </summary>
        public TransparentColor CenterTileSelectedColor
        {
            get { return centerTileSelectedColor; }
            set
            {
                if (centerTileSelectedColor != value)
                {
                    centerTileSelectedColor = value;
                    configurationManager.GetSettings<IUserInterfaceSettings>().CenterTileSelectedColor =
                        centerTileSelectedColor.ToString();
                    OnPropertyChanged("CenterTileSelectedColor");
                    UpdateTileImages();
                }
            }
        }

        public TransparentColor NeighborTilesSelectedColor
        {
            get { return neighborTilesSelectedColor; }
            set
            {
                if (neighborTilesSelectedColor != value)
                {
                    neighborTilesSelectedColor = value;
                    configurationManager.GetSettings<IUserInterfaceSettings>().NeighborTilesSelectedColor =
                        neighborTilesSelectedColor.ToString();
                    OnPropertyChanged("NeighborTilesSelectedColor");
                    UpdateTileImages();
                }
            }
        }

        /// <summary>
        /// Maps a view position to the neighbouring grid cell. Left and Top need column or row
        /// above 0, Right and Bottom need the next index to be inside the layer. Positions off the
        /// grid edge return null.
        /// </summary>
        public RawImage GetTileImage(TilePosition position)
        {
            RawImage image = null;
            //Find the right image
            if (position == TilePosition.Center)
            {
                image = GetTileImage(
                    SelectedTile.Column, SelectedTile.Row, UseTransparencyCenterTile,
                    CenterTileSelectedColor, "Center Tile");
            }
            if (position == TilePosition.Left && SelectedTile.Column > 0)
            {
                image = GetTileImage(
                    SelectedTile.Column - 1, SelectedTile.Row, UseTransparencyNeighborTiles,
                    NeighborTilesSelectedColor, "Left Tile");
            }
            if (position == TilePosition.Top && SelectedTile.Row > 0)
            {
                image = GetTileImage(
                    SelectedTile.Column, SelectedTile.Row - 1, UseTransparencyNeighborTiles,
                    NeighborTilesSelectedColor, "Top Tile");
            }
            if (position == TilePosition.Bottom && SelectedTile.Row + 1 < tileLayer.Rows)
            {
                image = GetTileImage(
                    SelectedTile.Column, SelectedTile.Row + 1, UseTransparencyNeighborTiles,
                    NeighborTilesSelectedColor, "Bottom Tile");
            }
            if (position == TilePosition.Right && SelectedTile.Column + 1 < tileLayer.Columns)
            {
                image = GetTileImage(
                    SelectedTile.Column + 1, SelectedTile.Row, UseTransparencyNeighborTiles,
                    NeighborTilesSelectedColor, "Right Tile");
            }
            return image;
        }

        /// <summary>
        /// Reloads only the images, for example after a new intensity range or colour, without
        /// recomputing tile size or positions as UpdateTiles does.
        /// </summary>
        private void UpdateTileImages()
        {
            CenterTile.UpdateImage();
            LeftTile.UpdateImage();
            RightTile.UpdateImage();
            TopTile.UpdateImage();
            BottomTile.UpdateImage();
        }
        #endregion

        #region Events

        public event EventHandler Finished;
        public event EventHandler Cancelled;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call does not cause a null invocation.
        /// </summary>
        private void OnFinished()
        {
            EventHandler handler = Finished;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnCancelled()
        {
            EventHandler handler = Cancelled;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion



        /// <summary>
        /// Disposes the tile views and detaches from the histogram and from the projectWatcher.
        /// </summary>
        public void Dispose()
        {
            // Each reference is nulled after disposal, so a second Dispose call skips the parts
            // already released.
            projectWatcher.TileLayerChanged -= projectWatcher_TileLayerChanged;
            if (centerTile != null)
            {
                centerTile.Dispose();
                centerTile = null;
            }
            if (leftTile != null)
            {
                leftTile.Dispose();
                leftTile = null;
            }
            if (rightTile != null)
            {
                rightTile.Dispose();
                rightTile = null;
            }
            if (bottomTile != null)
            {
                bottomTile.Dispose();
                bottomTile = null;
            }
            if (topTile != null)
            {
                topTile.Dispose();
                topTile = null;
            }
            if (histogramViewModel != null)
            {
                histogramViewModel.ApplyMinMax -= histogramViewModel_ApplyMinMax;
                histogramViewModel.Dispose();
                histogramViewModel = null;
            }
        }
    }


}
