/*
 * Drives a browser over the focal planes of a multi-plane tiled scan layer, showing a 3×3 block of
 * tile image stacks around one selected tile at one plane. CurrentLayer decides whether opening is
 * possible; Open binds the TileLayer, restores the plane last viewed for that layer or starts at
 * its reference plane, and points the alignment viewer at the layer. Binding a layer, or changing
 * the selected tile or the channel, reloads and repositions the nine stacks. Neighbours are placed
 * from stitching registrations when valid and from nominal overlap spacing otherwise. ZIndex is a
 * 1-based plane number with 0 meaning none, and the layer, the stacks and DeterminePlaneInfo get
 * it as a 0-based plane by subtracting one. Close unbinds the layer, which records the current
 * plane, and then raises Finished.
 */
using System;
using System.Windows.Media;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Common;
using Rendario.Common.Quantities;
using Rendario.Stitching.Types;
using Rendario.Types;
using Rendario.Imaging.RawImage;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using RENDARIO.Applications.Common.Utils;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Adapters;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.ViewModels
    {
    public class ZStackBrowserViewModel : HistogramSliderViewModel, IDisposable
        {
        private readonly IPerseusApplication application;
        private readonly IProjectManager projectManager;
        private readonly IStitchManager stitchManager;
        private readonly ILayoutService layoutService;
        private MainWindowViewModel parent;
        /// <summary>
        /// Nine stacks in row-major 3×3 order, index = 3 * rowOffset + columnOffset, so index 4 is
        /// the selected tile, 0 is up-left and 8 is down-right; the list is created once and only
        /// its contents change.
        /// </summary>
        private IList<TileImageStack> imageStacks;
        /// <summary>
        /// Set by the TileLayer setter for the bound layer and cleared whenever the layer changes;
        /// GetRelativePosition reads registrations from it.
        /// </summary>
        private StitchingDataStore stitchingData;
        private ILayer currentLayer;
        private bool openEnabled;
        private ICommand openCommand;
        private RelayCommand gotoPlaneCommand;
        private bool isGotoPlaneVisible;
        private ICommand useThisPlaneForDisplayCommand;
        private ICommand useThisPlaneAsReferenceCommand;
        private ICommand resetThisPlaneCommand;
        private TileLayer tileLayer;
        private TileData selectedTile;
        private double brightness;
        private double contrast;
        private double defaultGamma;
        /// <summary>
        /// 1-based plane number; 0 means no plane is shown (no tile layer, no selected tile, or a
        /// single-plane layer in Open).
        /// </summary>
        private int zIndex;
        private int zIndexMin;
        private int zIndexMax;
        private string planeLabel;
        private Length currentFocusPlane;
        private Length maxFocusPlane;
        private string maxFocusPlaneLabel;
        private Length minFocusPlane;
        private string minFocusPlaneLabel;
        private double grayMinFloat;
        private double grayMaxFloat;
        private ICommand stepPlaneUpCommand;
        private ICommand stepPlaneDownCommand;
        private ChannelDefinition currentChannel;
        private IList<ChannelDefinition> availableChannels;
        /// <summary>
        /// Last ZIndex per layer Guid, written by the TileLayer setter when a layer is replaced and
        /// read by Open, so reopening a layer returns to the plane it was left at.
        /// </summary>
        private Dictionary<Guid, int> zIndexHistory = new Dictionary<Guid, int>();
        /// <summary>
        /// Default spacing until a layer is bound; the TileLayer setter replaces it with the
        /// layer's PlaneSpacing, which may be null.
        /// </summary>
        private Length focusStep = new Length(20.0, LinearUnit.Micrometers);
        /// <summary>
        /// Starts at 8 and is then taken from the loaded image stacks in RefreshImageStacks.
        /// </summary>
        private int pixelDepth = 8;
        private double gamma = 1.0;

        #region Construction

        /// <summary>
        /// Histogram settings go to the base class; the nine stacks created here live until
        /// Dispose, and the title colours and hidden close button are fixed for the panel's
        /// lifetime.
        /// </summary>
        public ZStackBrowserViewModel(IPerseusApplication application, MainWindowViewModel parent)
            : base(application.ConfigurationManager.GetSettings<IHistogramSettings>())
            {
            this.application = application;
            projectManager = application.ProjectManager;
            stitchManager = application.StitchManager;
            layoutService = application.ServiceContainer.GetService<ILayoutService>();
            this.parent = parent;

            this.imageStacks = new List<TileImageStack>();
            // The count must stay nine, because RefreshImageStacks addresses indices 0 to 8
            // directly.
            for (int i = 0; i < 9; ++i)
                {
                this.imageStacks.Add(new TileImageStack());
                }

            TitleBackgroundColor = Colors.Transparent;
            TitleTextColor = Colors.Black;
            SliderMaxColor = Colors.White;

            CloseButtonIsVisible = false;
            // Close clears the viewer's layer, unbinds the tile layer and raises Finished.
            CloseCommand = new RelayCommand(param => Close());
            }

        /// <summary>
        /// Disposes all nine stacks and detaches the handlers this object attached to the current
        /// layer and the bound tile layer, so neither layer calls back into a disposed view model.
        /// </summary>
        public void Dispose()
            {
            foreach (TileImageStack imageStack in this.imageStacks)
                {
                imageStack.Dispose();
                }

            if (this.currentLayer != null)
                {
                this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
                }
            if (this.tileLayer != null)
                {
                this.tileLayer.SelectedTilesChanged -= this.tileLayer_SelectedTilesChanged;
                }
            }

        #endregion

        #region Current Layer

        /// <summary>
        /// Moves the PropertyChanged subscription from the old layer to the new one before
        /// notifying, so only one layer is ever observed. If the Z-stack viewer layout is active,
        /// changing the layer closes the browser, ending the current session.
        /// </summary>
        public ILayer CurrentLayer
            {
            get { return this.currentLayer; }
            set
                {
                if (this.currentLayer != value)
                    {
                    if (this.currentLayer != null)
                        {
                        this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
                        }

                    this.currentLayer = value;

                    if (this.currentLayer != null)
                        {
                        this.currentLayer.PropertyChanged += this.currentLayer_PropertyChanged;
                        }

                    OnPropertyChanged("CurrentLayer");

                    // Open is allowed only for a TileLayer with more than one plane, e.g. a tile
                    // layer with Planes = 1 or any non-tile layer gives false.
                    this.OpenEnabled = (this.currentLayer != null) && (this.currentLayer is TileLayer) &&
                        ((this.currentLayer as TileLayer).Planes > 1);

                    if (layoutService.ActualLayout == layoutService.ZStackViewerLayout)
                        {
                        this.Close();
                        }
                    }
                }
            }

        /// <summary>
        /// Only a change of "Planes" can change whether Open is allowed, so other property changes
        /// are ignored.
        /// </summary>
        void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
            {
            if (args.PropertyName == "Planes")
                {
                this.OpenEnabled = (this.currentLayer != null) && (this.currentLayer is TileLayer) &&
                    ((this.currentLayer as TileLayer).Planes > 1);
                }
            }

        #endregion

        #region Open

        public bool OpenEnabled
            {
            get { return this.openEnabled; }
            private set
                {
                if (this.openEnabled != value)
                    {
                    this.openEnabled = value;
                    OnPropertyChanged("OpenEnabled");
                    }
                }
            }

        public ICommand OpenCommand
            {
            get
                {
                if (this.openCommand == null)
                    {
                    this.openCommand = new RelayCommand((param) => this.Open());
                    }

                return (this.openCommand);
                }
            }

        /// <summary>
        /// Binds the tile layer first, because the TileLayer setter records the outgoing layer's
        /// ZIndex and refreshes the stacks, and only then chooses the plane. A layer seen before
        /// gets its saved ZIndex; otherwise the 0-based ReferencePlane is converted to 1-based,
        /// e.g. ReferencePlane 2 gives ZIndex 3.
        /// </summary>
        private void Open()
            {
            if ((this.CurrentLayer != null) && (this.CurrentLayer is TileLayer))
                {
                this.TileLayer = (this.CurrentLayer as TileLayer);
                }
            else
                {
                this.TileLayer = null;
                }

            if ((this.TileLayer != null) && (this.TileLayer.Planes > 1))
                {
                int zIndex;
                if (this.zIndexHistory.TryGetValue(this.CurrentLayer.Guid, out zIndex))
                    {
                    this.ZIndex = zIndex;
                    }
                else
                    {
                    this.ZIndex = this.TileLayer.ReferencePlane + 1;
                    }
                }
            else
                {
                // No tile layer, or a single-plane one, leaves no plane to browse, so ZIndex is
                // set to 0.
                this.ZIndex = 0;
                }

            this.OnRequestShowZStackBrowser();

            // The goto button is shown only when the active microscope manager implements
            // IMicroscopeFocus. It is enabled only when a tile layer is also bound and the focus
            // accepts this layer through its adapter.
            var microscopeFocus = (application.ActiveMicroscopeManager) as IMicroscopeFocus;
            IsGotoPlaneVisible = (microscopeFocus != null);
            // TileLayer is null here when the current layer is not a TileLayer; going to a plane
            // is then disabled and the viewer is not centred.
            bool gotoIsEnabled = (microscopeFocus != null) && (TileLayer != null) && microscopeFocus.CanSetFocusFromZStack(TileLayer.CreateAdapter());
            GotoPlaneCommand.SetCanExecute(gotoIsEnabled);

            // The alignment viewer always receives the bound layer, null included, but is centred
            // only when a layer exists.
            this.parent.TileAlignmentViewModel.ViewerViewModel.CurrentLayer = this.tileLayer;
            if (this.tileLayer != null)
                {
                this.parent.TileAlignmentViewModel.ViewerViewModel.CenterOn(this.tileLayer);
                }
            }

        #endregion

        #region Goto Plane

        public RelayCommand GotoPlaneCommand
            {
            get
                {
                if (this.gotoPlaneCommand == null)
                    {
                    this.gotoPlaneCommand = new RelayCommand((param) => this.GotoPlane());
                    }

                return (this.gotoPlaneCommand);
                }
            }

        /// <summary>
        /// Does nothing without an active microscope manager or with ZIndex 0. Otherwise it takes
        /// the depth of the current plane from DeterminePlaneInfo and passes it, converted with
        /// ToBase, to SetCurrentFocus.
        /// </summary>
        private void GotoPlane()
            {
            if ((application.ActiveMicroscopeManager != null) && (this.ZIndex > 0))
                {
                Tuple<Length, string> planeInfo = DeterminePlaneInfo(this.zIndex);
                Length focusPosition = planeInfo.Item1;
                (application.ActiveMicroscopeManager as IMicroscopeFocus).SetCurrentFocus(this, focusPosition.ToBase());
                }
            }

        public bool IsGotoPlaneVisible
            {
            get { return this.isGotoPlaneVisible; }
            private set
                {
                if (this.isGotoPlaneVisible != value)
                    {
                    this.isGotoPlaneVisible = value;
                    OnPropertyChanged("IsGotoPlaneVisible");
                    }
                }
            }

        #endregion

        #region Plane Actions

        public ICommand UseThisPlaneForDisplayCommand
            {
            get
                {
                if (this.useThisPlaneForDisplayCommand == null)
                    {
                    this.useThisPlaneForDisplayCommand = new RelayCommand((param) => this.UseThisPlaneForDisplay());
                    }

                return (this.useThisPlaneForDisplayCommand);
                }
            }

        /// <summary>
        /// Makes the browsed plane the layer's display plane, converting 1-based to 0-based, e.g.
        /// ZIndex 3 sets DisplayPlane 2; nothing happens without a layer or at ZIndex 0.
        /// </summary>
        private void UseThisPlaneForDisplay()
            {
            if ((this.TileLayer != null) && (this.ZIndex > 0))
                {
                this.TileLayer.DisplayPlane = this.ZIndex - 1;
                }
            }

        public ICommand UseThisPlaneAsReferenceCommand
            {
            get
                {
                if (this.useThisPlaneAsReferenceCommand == null)
                    {
                    this.useThisPlaneAsReferenceCommand = new RelayCommand((param) => this.UseThisPlaneAsReference());
                    }

                return (this.useThisPlaneAsReferenceCommand);
                }
            }

        /// <summary>
        /// Same conversion for the reference plane, which Open uses as the starting plane for
        /// layers that have no saved ZIndex.
        /// </summary>
        private void UseThisPlaneAsReference()
            {
            if ((this.TileLayer != null) && (this.ZIndex > 0))
                {
                this.TileLayer.ReferencePlane = this.ZIndex - 1;
                }
            }

        public ICommand ResetThisPlaneCommand
            {
            get
                {
                if (this.resetThisPlaneCommand == null)
                    {
                    this.resetThisPlaneCommand = new RelayCommand((param) => this.ResetThisPlane());
                    }

                return (this.resetThisPlaneCommand);
                }
            }

        /// <summary>
        /// Resets 0-based plane ZIndex - 1 in the layer for the current project, then clears that
        /// same plane index in all nine stacks. Unlike the other plane actions it does not check
        /// for a null layer or ZIndex 0.
        /// </summary>
        private void ResetThisPlane()
            {
            TileLayer.ResetPlane(ZIndex - 1, true, this.projectManager.CurrentProject);

            foreach (var imageStack in this.ImageStacks)
                {
                imageStack.ClearPlane(ZIndex - 1);
                }
            }

        #endregion

        #region Close

        /// <summary>
        /// The order matters: the viewer is cleared first, then unbinding the layer saves ZIndex
        /// into zIndexHistory before the resulting stack refresh resets it to 0, and Finished is
        /// raised last.
        /// </summary>
        private void Close()
            {
            this.parent.TileAlignmentViewModel.ViewerViewModel.CurrentLayer = null;
            this.TileLayer = null;
            OnFinished();
            }

        public event EventHandler Finished;

        /// <summary>
        /// The handler is copied to a local first so that a subscriber removed between the null
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected void OnFinished()
            {
            var handler = this.Finished;
            if (handler != null)
                {
                handler(this, EventArgs.Empty);
                }
            }

        #endregion

        #region Tile Layer

        /// <summary>
        /// On a change, the old layer is unhooked and its ZIndex saved under its Guid, and the
        /// stitching data is dropped. For a new layer it loads the stitching store for the project
        /// location, derives the focus range and selects channel 0. It then picks the selected
        /// tile, which refreshes the stacks, and subscribes to selection changes only after that.
        /// </summary>
        public TileLayer TileLayer
            {
            get { return this.tileLayer; }
            private set
                {
                if (this.tileLayer != value)
                    {
                    if (this.tileLayer != null)
                        {
                        this.tileLayer.SelectedTilesChanged -= this.tileLayer_SelectedTilesChanged;
                        zIndexHistory[this.tileLayer.Guid] = this.ZIndex;
                        }

                    this.stitchingData = null;

                    this.tileLayer = value;

                    if (this.tileLayer != null)
                        {
                        this.Title = this.tileLayer.DisplayName;
                        this.stitchingData = stitchManager.GetStitchingDataStore(this.tileLayer,
                            this.projectManager.CurrentProject.FileSystemLocation, true);

                        this.focusStep = this.tileLayer.PlaneSpacing;
                        this.MinFocusPlane = this.tileLayer.FirstPlaneDistance;

                        if ((this.focusStep == null) || (this.MinFocusPlane == null))
                            {
                            this.MaxFocusPlane = null;
                            this.CurrentFocusPlane = null;
                            }
                        else
                            {
                            // Plane n lies at FirstPlaneDistance + (n - 1) × PlaneSpacing, e.g.
                            // first plane at 10 µm, spacing 2 µm and 5 planes give a maximum of 18
                            // µm. The ZIndexMin and ZIndexMax setters later overwrite these bounds
                            // from plane info whenever those indices change.
                            this.MaxFocusPlane = this.MinFocusPlane + ((double)(this.tileLayer.Planes - 1) * this.focusStep);
                            this.CurrentFocusPlane = this.MinFocusPlane + ((double)(this.ZIndex - 1) * this.focusStep);
                            }

                        // Assigning CurrentChannel runs SwitchChannel, which also sets up the
                        // histogram and gamma and refreshes the stacks; the explicit Setup and
                        // gamma lines below repeat that for the same channel.
                        this.CurrentChannel = this.tileLayer.ChannelDefinitions[0];
                        this.AvailableChannels = this.tileLayer.ChannelDefinitions;

                        Setup(this.CurrentChannel);
                        this.Gamma = this.CurrentChannel.Gamma;
                        this.DefaultGamma = this.Gamma;
                        }

                    UpdateSelectedTile();

                    if (this.tileLayer != null)
                        {
                        this.tileLayer.SelectedTilesChanged += this.tileLayer_SelectedTilesChanged;
                        }

                    OnPropertyChanged("TileLayer");
                    }
                }
            }

        private void tileLayer_SelectedTilesChanged(object sender, EventArgs args)
            {
            UpdateSelectedTile();
            }

        /// <summary>
        /// Prefers the first tile in the layer's selection. With no selection it picks the middle
        /// column and row, taking the lower middle for even counts: 5 columns give 5/2 - 0 = 2, 4
        /// columns give 2 - 1 = 1, and 1 column gives 0. TileLayer.Tiles is indexed [column, row]
        /// here.
        /// </summary>
        private void UpdateSelectedTile()
            {
            if (this.TileLayer == null)
                {
                this.SelectedTile = null;
                }
            else
                {
                var selectedTiles = this.TileLayer.GetSelectedTiles();

                if ((selectedTiles != null) && (selectedTiles.Count > 0))
                    {
                    this.SelectedTile = selectedTiles[0];
                    }
                else
                    {
                    int selColumn = ((int)this.TileLayer.Columns / 2) - (1 - ((int)this.TileLayer.Columns % 2));
                    int selRow = ((int)this.TileLayer.Rows / 2) - (1 - ((int)this.TileLayer.Rows % 2));
                    this.SelectedTile = this.TileLayer.Tiles[selColumn, selRow];
                    }
                }
            }

        #endregion

        #region Selected Tile

        /// <summary>
        /// Refreshes the stacks before raising the change, so listeners see stacks that already
        /// match the new tile.
        /// </summary>
        public TileData SelectedTile
            {
            get { return this.selectedTile; }
            private set
                {
                if (this.selectedTile != value)
                    {
                    this.selectedTile = value;
                    RefreshImageStacks();
                    OnPropertyChanged("SelectedTile");
                    }
                }
            }

        #endregion

        #region Image Stack

        public IList<TileImageStack> ImageStacks
            {
            get { return this.imageStacks; }
            }

        public event EventHandler ImageStacksRefreshed;

        /// <summary>
        /// Raised at the end of every RefreshImageStacks, in both the loaded and the cleared case.
        /// </summary>
        private void OnImageStackRefreshed()
            {
            var handler = this.ImageStacksRefreshed;
            if (handler != null)
                {
                handler(this, EventArgs.Empty);
                }
            }

        /// <summary>
        /// For each offset −1..+1 around the selected tile, a neighbour inside the grid is loaded
        /// at the current plane and one outside is cleared. For a tile at row 0, column 0, indices
        /// 0, 1, 2, 3 and 6 are cleared and 4, 5, 7 and 8 load. PixelDepth ends up as the last
        /// loaded stack's depth.
        /// </summary>
        private void RefreshImageStacks()
            {
            if (SelectedTile != null)
                {
                string tilesLocation = this.TileLayer.GetTilesLocation(
                    this.projectManager.CurrentProject.FileSystemLocation);
                var tileSize = new SizeF(this.TileLayer.ScanResolution.Width, this.TileLayer.ScanResolution.Height);
                for (int rowOffset = 0; rowOffset < 3; ++rowOffset)
                    {
                    for (int columnOffset = 0; columnOffset < 3; ++columnOffset)
                        {
                        int selRow = (rowOffset - 1) + SelectedTile.Row;
                        int selCol = (columnOffset - 1) + SelectedTile.Column;
                        int index = (3 * rowOffset) + columnOffset;

                        if ((selRow < 0) || (selRow >= this.TileLayer.Rows) ||
                            (selCol < 0) || (selCol >= this.TileLayer.Columns))
                            {
                            this.imageStacks[index].Clear();
                            }
                        else
                            {
                            this.imageStacks[index].Set(
                                this.TileLayer,
                                selCol, selRow,
                                tilesLocation,
                                this.ZIndex - 1);
                            this.imageStacks[index].Size = tileSize;

                            this.PixelDepth = this.imageStacks[index].PixelDepth;
                            }
                        }
                    }

                // Position imageStacks
                int col = SelectedTile.Column;
                int row = SelectedTile.Row;
                var offset = new SizeF(-tileSize.Width / 2.0f, -tileSize.Height / 2.0f);

                imageStacks[4].Position = new PointF(0.0f, 0.0f) + offset;
                // Left neighbours use Reference, Bottom (up-left) and Top (down-left); the
                // same-column ones use Right (up) and Left (down); right ones use Right2, Bottom2
                // (up-right) and Top2 (down-right), each looked up on the selected tile.
                if (col > 0)
                    {
                    imageStacks[3].Position = GetRelativePosition(col - 1, row,
                        AdjacentPosition.Reference, col, row) + offset;
                    if (row > 0)
                        imageStacks[0].Position = GetRelativePosition(col - 1, row - 1,
                            AdjacentPosition.Bottom, col, row) + offset;
                    if (row < this.TileLayer.Rows - 1)
                        imageStacks[6].Position = GetRelativePosition(col - 1, row + 1,
                            AdjacentPosition.Top, col, row) + offset;
                    }
                if (row > 0)
                    imageStacks[1].Position = GetRelativePosition(col, row - 1,
                        AdjacentPosition.Right, col, row) + offset;
                if (row < this.TileLayer.Rows - 1)
                    imageStacks[7].Position = GetRelativePosition(col, row + 1,
                        AdjacentPosition.Left, col, row) + offset;
                if (col < this.TileLayer.Columns - 1)
                    {
                    imageStacks[5].Position = GetRelativePosition(col + 1, row,
                        AdjacentPosition.Right2, col, row) + offset;
                    if (row > 0)
                        imageStacks[2].Position = GetRelativePosition(col + 1, row - 1,
                            AdjacentPosition.Bottom2, col, row) + offset;
                    if (row < this.TileLayer.Rows - 1)
                        imageStacks[8].Position = GetRelativePosition(col + 1, row + 1,
                            AdjacentPosition.Top2, col, row) + offset;
                    }

                // Valid planes run from 1 to Planes, and ZIndex is clamped into that range: ZIndex
                // 7 with 5 planes becomes 5, and ZIndex 0 becomes 1.
                this.ZIndexMin = 1;
                this.ZIndexMax = this.TileLayer.Planes;
                if (this.ZIndex > this.ZIndexMax)
                    {
                    this.ZIndex = this.ZIndexMax;
                    }
                else if (this.ZIndex == 0)
                    {
                    this.ZIndex = 1;
                    }
                }
            else
                {
                // With no selected tile, all stacks are emptied and ZIndex and its range are all
                // set to 0, which also stops the step commands.
                foreach (var imageStack in this.imageStacks)
                    {
                    imageStack.Clear();
                    }
                this.ZIndex = 0;
                this.ZIndexMin = 0;
                this.ZIndexMax = 0;
                }

            OnImageStackRefreshed();
            }

        /// <summary>
        /// Tries the decomposed paths in order, and the first whose registrations are all present
        /// and valid gives the offset. If none succeeds, the nominal grid spacing is used: width
        /// 1000 with 10 % horizontal overlap gives a step of 900, so the tile one column to the
        /// left sits at x = −900. The column and row arguments are used only in that fallback.
        /// </summary>
        private PointF GetRelativePosition(int column, int row, AdjacentPosition position, int refColumn, int refRow)
            {
            var chain = this.DecomposeToPaths(position);
            var pt = PointF.Empty;
            bool valid = false;
            foreach (var link in chain)
                {
                if (link.EvaluateRelativePosition(this.stitchingData, refColumn, refRow, ref pt))
                    {
                    valid = true;
                    break;
                    }
                }

            if (valid)
                {
                return pt;
                }
            else
                {
                // Default approach for this case
                float horzSpacing = (float)(this.TileLayer.ScanResolution.Width * (1.0 - this.TileLayer.OverlapHorizontal.RawValue / 100.0));
                float vertSpacing = (float)(this.TileLayer.ScanResolution.Height * (1.0 - this.TileLayer.OverlapVertical.RawValue / 100.0));

                float x = (column - refColumn) * horzSpacing;
                float y = (row - refRow) * vertSpacing;

                return new PointF(x, y);
                }
            }

        /// <summary>
        /// Reference, Right2, Right and Left become one single-step path. Top, Top2, Bottom and
        /// Bottom2 become two two-step paths holding the same pair in both orders, tried in that
        /// order. Any other value, Reference2 included, yields an empty list, which sends
        /// GetRelativePosition to its spacing fallback.
        /// </summary>
        private IList<AdjacentPositionsPath> DecomposeToPaths(AdjacentPosition adjPos)
            {
            IList<AdjacentPositionsPath> paths = new List<AdjacentPositionsPath>();

            if ((adjPos == AdjacentPosition.Reference) ||
                (adjPos == AdjacentPosition.Right2) ||
                (adjPos == AdjacentPosition.Right) ||
                (adjPos == AdjacentPosition.Left))
                {
                paths.Add(new AdjacentPositionsPath(adjPos));
                }
            else if (adjPos != AdjacentPosition.Reference2)
                {
                switch (adjPos)
                    {
                    case AdjacentPosition.Top2:
                        {
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Left, AdjacentPosition.Right2));
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Right2, AdjacentPosition.Left));
                        break;
                        }
                    case AdjacentPosition.Top:
                        {
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Left, AdjacentPosition.Reference));
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Reference, AdjacentPosition.Left));
                        break;
                        }
                    case AdjacentPosition.Bottom2:
                        {
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Right, AdjacentPosition.Right2));
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Right2, AdjacentPosition.Right));
                        break;
                        }
                    case AdjacentPosition.Bottom:
                        {
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Right, AdjacentPosition.Reference));
                        paths.Add(new AdjacentPositionsPath(AdjacentPosition.Reference, AdjacentPosition.Right));
                        break;
                        }
                    }
                }

            return (paths);
            }

        /// <summary>
        /// An ordered chain of one or two adjacency positions whose registration offsets are added
        /// together.
        /// </summary>
        private class AdjacentPositionsPath
            {
            private List<AdjacentPosition> path = new List<AdjacentPosition>();

            public AdjacentPositionsPath(AdjacentPosition pos)
                {
                path.Add(pos);
                }

            public AdjacentPositionsPath(AdjacentPosition pos1, AdjacentPosition pos2)
                {
                path.Add(pos1);
                path.Add(pos2);
                }

            /// <summary>
            /// All steps are looked up on the same reference tile while the store's SyncObject is
            /// held, so the registrations cannot change mid-sum. The offsets add up, e.g. (900, 5)
            /// and (3, −880) give (903, −875). If any step is missing or invalid it returns false
            /// and leaves relativePosition unchanged.
            /// </summary>
            public bool EvaluateRelativePosition(StitchingDataStore stitchingData, int refColumn, int refRow, ref PointF relativePosition)
                {
                lock (stitchingData.SyncObject)
                    {
                    var sum = new PointF(0.0f, 0.0f);
                    foreach (var position in path)
                        {
                        TileRegistration registration = GetRegistration(stitchingData, refColumn, refRow, position);
                        if ((registration == null) || !registration.IsValid)
                            {
                            return false;
                            }

                        sum.X += registration.RelativePosition.X;
                        sum.Y += registration.RelativePosition.Y;
                        }

                    relativePosition = sum;
                    return true;
                    }
                }

            /// <summary>
            /// The stitching TileSet is indexed [row, column], the reverse of TileLayer.Tiles. It
            /// returns null when the tile or its registration for that position is absent, and
            /// otherwise returns the Inverse of the stored registration.
            /// </summary>
            private TileRegistration GetRegistration(StitchingDataStore stitchingData, int column, int row, AdjacentPosition position)
                {
                if (!stitchingData.TileSet.HasTile(row, column))
                    {
                    return null;
                    }

                Tile tile = stitchingData.TileSet.Tiles[row, column];
                if ((tile == null) || !stitchingData.Registrations.ContainsRegistration(tile, position))
                    {
                    return null;
                    }

                return stitchingData.Registrations.GetRegistration(position, tile).Inverse;
                }
            }

        #endregion

        #region Plane Info

        /// <summary>
        /// Takes a 1-based index and queries 0-based plane planeZIndex - 1. The plane's own label
        /// is used when not empty; otherwise the label is the depth formatted with "0.####".
        /// Without a tile layer both items are null, which the ZIndexMin and ZIndexMax setters pass
        /// on as null bounds.
        /// </summary>
        private Tuple<Length, string> DeterminePlaneInfo(int planeZIndex)
            {
            string planeLabel;
            Length focusPosition;

            if (this.TileLayer != null)
                {
                IPlaneInfo planeInfo = this.TileLayer.GetPlaneInfo(planeZIndex - 1);
                focusPosition = (planeInfo.Depth).ToRendarioType();
                planeLabel = string.IsNullOrEmpty(planeInfo.Label) ? focusPosition.ToString("0.####") : planeInfo.Label;
                }
            else
                {
                focusPosition = null;
                planeLabel = null;
                }

            return new Tuple<Length, string>(focusPosition, planeLabel);
            }

        #endregion

        #region Display Parameters

        /// <summary>
        /// Public setter; RefreshImageStacks sets it from the loaded stacks.
        /// </summary>
        public int PixelDepth
            {
            get { return this.pixelDepth; }
            set
                {
                if (this.pixelDepth != value)
                    {
                    this.pixelDepth = value;
                    OnPropertyChanged("PixelDepth");
                    }
                }
            }
        public double Brightness
            {
            get { return (this.brightness); }
            set
                {
                if (this.brightness != value)
                    {
                    this.brightness = value;
                    OnPropertyChanged("Brightness");
                    }
                }
            }
        public double Contrast
            {
            get { return (this.contrast); }
            set
                {
                if (this.contrast != value)
                    {
                    this.contrast = value;
                    OnPropertyChanged("Contrast");
                    }
                }
            }
        public double Gamma
            {
            get { return (this.gamma); }
            set
                {
                if (this.gamma != value)
                    {
                    this.gamma = value;
                    OnPropertyChanged("Gamma");
                    }
                }
            }
        /// <summary>
        /// SwitchChannel sets it to the selected channel's gamma at the same time as Gamma.
        /// </summary>
        public double DefaultGamma
            {
            get { return (this.defaultGamma); }
            set
                {
                if (this.defaultGamma != value)
                    {
                    this.defaultGamma = value;
                    OnPropertyChanged("DefaultGamma");
                    }
                }
            }

        #endregion

        #region Focus Parameters

        /// <summary>
        /// Not range-checked here, because callers clamp it: RefreshImageStacks and the step
        /// commands keep it within ZIndexMin..ZIndexMax. With a layer bound it updates the focus
        /// position and label; each stack then gets PlaneIndex ZIndex - 1, so ZIndex 0 gives −1.
        /// </summary>
        public int ZIndex
            {
            get { return (this.zIndex); }
            set
                {
                if (this.zIndex != value)
                    {
                    this.zIndex = value;
                    OnPropertyChanged("ZIndex");

                    if (this.TileLayer != null)
                        {
                        Tuple<Length, string> planeInfo = DeterminePlaneInfo(this.zIndex);
                        this.CurrentFocusPlane = planeInfo.Item1;
                        this.PlaneLabel = planeInfo.Item2;
                        }

                    foreach (var imageStack in imageStacks)
                        {
                        imageStack.PlaneIndex = this.zIndex - 1;
                        }
                    }
                }
            }

        /// <summary>
        /// Changes also refresh MinFocusPlane and its label from plane info, overwriting the value
        /// the TileLayer setter computed from spacing.
        /// </summary>
        public int ZIndexMin
            {
            get { return (this.zIndexMin); }
            private set
                {
                if (this.zIndexMin != value)
                    {
                    this.zIndexMin = value;

                    Tuple<Length, string> planeInfo = DeterminePlaneInfo(this.zIndexMin);
                    this.MinFocusPlane = planeInfo.Item1;
                    this.MinFocusPlaneLabel = planeInfo.Item2;

                    OnPropertyChanged("ZIndexMin");
                    }
                }
            }
        /// <summary>
        /// Changes also refresh MaxFocusPlane and its label, which for ZIndexMax = Planes describe
        /// the last plane.
        /// </summary>
        public int ZIndexMax
            {
            get { return (this.zIndexMax); }
            private set
                {
                if (this.zIndexMax != value)
                    {
                    this.zIndexMax = value;

                    Tuple<Length, string> planeInfo = DeterminePlaneInfo(this.zIndexMax);
                    this.MaxFocusPlane = planeInfo.Item1;
                    this.MaxFocusPlaneLabel = planeInfo.Item2;

                    OnPropertyChanged("ZIndexMax");
                    }
                }
            }

        public string PlaneLabel
            {
            get { return this.planeLabel; }
            set
                {
                if (this.planeLabel != value)
                    {
                    this.planeLabel = value;
                    OnPropertyChanged("PlaneLabel");
                    }
                }
            }
        public Length CurrentFocusPlane
            {
            get { return this.currentFocusPlane; }
            set
                {
                if (this.currentFocusPlane != value)
                    {
                    this.currentFocusPlane = value;

                    OnPropertyChanged("CurrentFocusPlane");
                    }
                }
            }
        public Length MaxFocusPlane
            {
            get { return this.maxFocusPlane; }
            set
                {
                if (this.maxFocusPlane != value)
                    {
                    this.maxFocusPlane = value;
                    OnPropertyChanged("MaxFocusPlane");
                    }
                }
            }
        public string MaxFocusPlaneLabel
            {
            get { return this.maxFocusPlaneLabel; }
            set
                {
                if (this.maxFocusPlaneLabel != value)
                    {
                    this.maxFocusPlaneLabel = value;
                    OnPropertyChanged("MaxFocusPlaneLabel");
                    }
                }
            }
        public Length MinFocusPlane
            {
            get { return this.minFocusPlane; }
            set
                {
                if (this.minFocusPlane != value)
                    {
                    this.minFocusPlane = value;
                    OnPropertyChanged("MinFocusPlane");
                    }
                }
            }
        public string MinFocusPlaneLabel
            {
            get { return this.minFocusPlaneLabel; }
            set
                {
                if (this.minFocusPlaneLabel != value)
                    {
                    this.minFocusPlaneLabel = value;
                    OnPropertyChanged("MinFocusPlaneLabel");
                    }
                }
            }

        /// <summary>
        /// GrayMin as a fraction of the histogram range, kept in step by the GrayMin override.
        /// </summary>
        public double GrayMinFloat
            {
            get { return (this.grayMinFloat); }
            set
                {
                if (this.grayMinFloat != value)
                    {
                    this.grayMinFloat = value;
                    OnPropertyChanged("GrayMinFloat");
                    }
                }
            }
        public double GrayMaxFloat
            {
            get { return (this.grayMaxFloat); }
            set
                {
                if (this.grayMaxFloat != value)
                    {
                    this.grayMaxFloat = value;
                    OnPropertyChanged("GrayMaxFloat");
                    }
                }
            }

        /// <summary>
        /// Both overrides store the value in the base class and then normalise it: a range of
        /// 0..255 with GrayMax 51 gives GrayMaxFloat 0.2. Equal range ends give a non-finite value,
        /// because double division by zero does not throw.
        /// </summary>
        public override double GrayMax
            {
            get { return base.GrayMax; }
            set { base.GrayMax = value; this.GrayMaxFloat = (GrayMax - this.RangeMin) / (this.RangeMax - this.RangeMin); }
            }
        public override double GrayMin
            {
            get { return base.GrayMin; }
            set { base.GrayMin = value; this.GrayMinFloat = (GrayMin - this.RangeMin) / (this.RangeMax - this.RangeMin); }
            }

        #endregion

        #region Plane Stepping Control

        public ICommand StepPlaneUpCommand
            {
            get
                {
                if (this.stepPlaneUpCommand == null)
                    {
                    this.stepPlaneUpCommand = new RelayCommand((param) => this.StepPlaneUp());
                    }

                return (this.stepPlaneUpCommand);
                }
            }

        /// <summary>
        /// Bounded by ZIndexMax, so with no tile (ZIndexMax 0) it does nothing.
        /// </summary>
        private void StepPlaneUp()
            {
            if (this.ZIndex < this.ZIndexMax)
                {
                ++this.ZIndex;
                }
            }

        public ICommand StepPlaneDownCommand
            {
            get
                {
                if (this.stepPlaneDownCommand == null)
                    {
                    this.stepPlaneDownCommand = new RelayCommand((param) => this.StepPlaneDown());
                    }

                return (this.stepPlaneDownCommand);
                }
            }

        /// <summary>
        /// Bounded by ZIndexMin, e.g. ZIndex 1 with minimum 1 stays at 1.
        /// </summary>
        private void StepPlaneDown()
            {
            if (this.ZIndex > this.ZIndexMin)
                {
                --this.ZIndex;
                }
            }

        #endregion

        #region Channel Control

        /// <summary>
        /// SwitchChannel runs only on an actual change, so reselecting the same channel does not
        /// reload the stacks.
        /// </summary>
        public ChannelDefinition CurrentChannel
            {
            get { return (this.currentChannel); }
            set
                {
                if (this.currentChannel != value)
                    {
                    this.currentChannel = value;
                    OnPropertyChanged("CurrentChannel");

                    SwitchChannel();
                    }
                }
            }

        /// <summary>
        /// Requires a bound TileLayer, whose ChannelDefinitions is read. It resets the histogram
        /// and gamma for the channel and gives every stack the channel's position in the layer's
        /// list, which is −1 if the channel is not in that list. It then reloads the stacks.
        /// </summary>
        private void SwitchChannel()
            {
            Setup(this.CurrentChannel);
            this.Gamma = this.CurrentChannel.Gamma;
            this.DefaultGamma = this.Gamma;
            foreach (var imageStack in imageStacks)
                {
                imageStack.CurrentChannelIndex = this.TileLayer.ChannelDefinitions.IndexOf(this.CurrentChannel);
                }
            RefreshImageStacks();
            }

        /// <summary>
        /// Filled from the bound layer's ChannelDefinitions in the TileLayer setter.
        /// </summary>
        public IList<ChannelDefinition> AvailableChannels
            {
            get { return (this.availableChannels); }
            set { if (this.availableChannels != value) { this.availableChannels = value; OnPropertyChanged("AvailableChannels"); } }
            }

        #endregion

        } // end ZStackBrowserViewModel

    }
