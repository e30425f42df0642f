/*
 * Drives a map-style viewer of a stage-based project by keeping the field of view, stage position,
 * viewer rotation and layer data that the view binds to. The constructor subscribes to microscope,
 * project, pyramid, settings and plugin events. Structural project changes call the abstract
 * UpdateData, while content changes only set DataIsDirty, whose counter rises on every set. Area
 * selections from the view are stored in AreaSelection, which refreshes command availability; the
 * commands then read that stored selection for zooming, annotating, tiling, stitching or saving.
 * Centring methods turn layer bounds into stage-space rectangles and assign CurrentFieldOfView,
 * which the view observes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Rendario.Applications.Common;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Conversions;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Imaging.RawImage;
using Rendario.Imaging.DisplayClient;
using Rendario.Types;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Logging;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;
using Rendario.Applications.Common.TilingMath;

namespace Rendario.Applications.Perseus.ViewModels
{
	/// <summary>
	/// Subclasses must implement UpdateData and are expected to fill Data and DataProject, which
	/// centring, saving and resizing read.
	/// </summary>
	public abstract class ViewerControlViewModelBase : ViewModelBase
	{
		/// <summary>
		/// Seed for IncrementFilename; it is replaced with the name chosen in each accepted save
		/// dialog, so the next suggestion continues its numbering.
		/// </summary>
		private string lastSaveFilename = "image.tif";

		private readonly IProjectWatcher projectWatcher;
		protected readonly IPerseusApplication PerseusApplication;
		private readonly ISystemLockService systemLockService;
		protected readonly ISelectionServiceHandler selectionServiceHandler;
		/// <summary>
		/// Both start as FovRectangle.Empty rather than null, because the MicroscopeFieldOfView
		/// setter calls Equals on the stored value.
		/// </summary>
		private IFovRectangle microscopeFieldOfView = FovRectangle.Empty;
		private IFovRectangle currentFieldOfView = FovRectangle.Empty;
		private FovRectangle actualFieldOfView = FovRectangle.Empty;
		private TileLayer currentTileLayer = null;
		private ITileLayerLimits currentTileLayerLimits = null;
		private Angle viewerRotation = Angle.Empty;
		private ILicenseManager licenseManager = null;
		private IMessageService messageService = null;
		private ILayer currentLayer = null;

		private ICommand doubleClickCommand = null;
		private ICommand newTileSetCommand = null;
		private ICommand resizeTileSetCommand = null;
		private ICommand newAnnotationCommand = null;

		private RelayCommand straightViewCommand;
		private RelayCommand saveSelectedImageRawCommand;
		private bool saveSelectedImageRawEnabled = false;
		private RelayCommand stitchSelectionCommand = null;
		private bool stitchSelectionEnabled = false;
		private bool stitchSelectionVisible = false;

		private AreaSelectionEventArgs areaSelection;
		private ICommand addAreaOfInterestCommand;
		private bool addAreaOfInterestEnabled = false;

		private ICommand zoomToSelectionCommand;

		private ICommand addTilesCommand;
		private bool addTileEnabled = false;

		private IImagePyramidProvider imagePyramidProvider;
		private SAL.Position currentStagePosition;
		private Angle minViewerRotation = null;
		private Angle maxViewerRotation = null;
		private Limits<SAL.Position>? stageLimits = null;
		private Length stageDiameter = null;
		private Color cursorColor;
		private IServiceContainer serviceContainer;
		private IPluginContainer pluginContainer;
		private PerseusProject dataProject;
		private IList<ILayer> data;
		/// <summary>
		/// dataIsDirty only flips between values, whereas dirtyDataCounter rises on every
		/// DataIsDirty assignment, so repeated changes still reach listeners.
		/// </summary>
		private bool dataIsDirty;
		private int dirtyDataCounter = 0;
		private bool animationEnabled;
		private AlignmentMode alignmentMode;
		private bool alignmentEnabled = false;
		private bool alignmentPoint1Enabled = false;
		private bool alignmentPoint2Enabled = false;
		private bool alignmentPoint3Enabled = false;
		private Point alignmentPoint1 = new Point();
		private Point alignmentPoint2 = new Point();
		private Point alignmentPoint3 = new Point();
		/// <summary>
		/// Double-click stage moves only happen while this is ScrollZoom; creating layers or
		/// annotations switches it to MoveResize.
		/// </summary>
		private ViewerTool currentTool = ViewerTool.ScrollZoom;
		/// <summary>
		/// Raised when Ruler is chosen again while already active, so the view can clear existing
		/// measurements.
		/// </summary>
		private int rulerClearCounter;


		/// <summary>
		/// Order matters: the services and containers are read first, then the microscope state,
		/// and the license flags last, because LicenseManager resolves through the service
		/// container on first use.
		/// </summary>
		protected ViewerControlViewModelBase(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
		{
			Root = mainViewModel;
			PerseusApplication = perseusApplication;
			systemLockService = perseusApplication.ServiceContainer.GetService<ISystemLockService>();
			selectionServiceHandler = perseusApplication.ServiceContainer.GetService<ISelectionServiceHandler>();
			ServiceContainer = perseusApplication.ServiceContainer;
			PluginContainer = perseusApplication.PluginContainer;
			// Cleared first, so without stage geometry StageLimits stays null and ShowFullStage
			// and MakeValidFov take their fallback branches.
			StageLimits = null;

			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				// Setting the position also copies the microscope's current FOV through the
				// CurrentStagePosition setter, and the next line sets it again directly.
				CurrentStagePosition = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();
				MicroscopeFieldOfView = perseusApplication.ActiveMicroscopeManager.CurrentFov;

				perseusApplication.ActiveMicroscopeManager.CurrentStagePositionChanged +=
					MicroscopeManager_CurrentStagePositionChanged;
				perseusApplication.ActiveMicroscopeManager.HfwChanged +=
					MicroscopeManager_HfwChanged;

				// Only microscopes that expose stage geometry get limits or a diameter;
				// UpdateStageGeometry runs once now and again on each geometry change.
				if (perseusApplication.ActiveMicroscopeManager is IStageGeometry)
				{
					IStageGeometry geometry = (IStageGeometry)perseusApplication.ActiveMicroscopeManager;
					geometry.StageGeometryChanged += geometry_StageGeometryChanged;
					UpdateStageGeometry();
				}
			}
			else
				CurrentStagePosition = new SAL.Position();

			projectWatcher = perseusApplication.ProjectWatcher;
			// Added, removed, moved layers and whole-project changes rebuild the data through
			// UpdateData; the per-layer change events below only mark the data dirty.
			projectWatcher.ProjectChanged += projectWatcher_ProjectChanged;
			projectWatcher.LayerAdded += projectWatcher_ProjectChanged;
			projectWatcher.LayerRemoved += projectWatcher_ProjectChanged;
			projectWatcher.LayerMoved += projectWatcher_ProjectChanged;
			projectWatcher.TileLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.AnnotationLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.TileChanged += projectWatcher_SomethingChanged;
			projectWatcher.PreviewLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.GroupPropertyChanged += projectWatcher_GroupPropertyChanged;
			projectWatcher.ImagePyramidLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.ImageLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.LargeImageLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.HolderLayerChanged += projectWatcher_SomethingChanged;
			projectWatcher.HolderFiducialChanged += projectWatcher_SomethingChanged;

			//image stuff
			ImagePyramidProvider = PerseusApplication.ImagePyramidManager;
			// Any pyramid image change marks the data dirty so the view redraws the affected
			// tiles.
			imagePyramidProvider.ImageChanged += ImagePyramidProvider_ImageChanged;
			if (perseusApplication.ConfigurationManager != null)
			{
				perseusApplication.ConfigurationManager.GetSettings<IViewerSettings>().PropertyChanged +=
					ViewerSettings_PropertyChanged;
				CursorColor = perseusApplication.ConfigurationManager.GetSettings<IViewerSettings>().CursorColor;
			}

			// Outline colour changes from every plugin tile layer manager mark the data dirty, so
			// tile outlines are redrawn.
			var tileLayerManagers = perseusApplication.PluginContainer.GetServices<ITileLayerManager>();
			foreach (ITileLayerManager tm in tileLayerManagers)
				tm.OutlineColorChanged += pluginTileLayerManager_OutlineColorChanged;

			// AddTiles and SaveSelectedImageRaw share the AdvancedTiling option, so both are
			// enabled or disabled together.
			AddTilesEnabled = LicenseManager.IsLicensed(LicensingOption.AdvancedTiling);
			AddAreaOfInterestEnabled = LicenseManager.IsLicensed(LicensingOption.FesiAnnotationLayers);
			SaveSelectedImageRawEnabled = LicenseManager.IsLicensed(LicensingOption.AdvancedTiling);
			StitchSelectionEnabled = LicenseManager.IsLicensed(LicensingOption.Stitching);
		}

		private void pluginTileLayerManager_OutlineColorChanged(object sender, OutlineEventArgs e)
		{
			DataIsDirty = true;
		}

		#region services
		/// <summary>
		/// Resolved once on first read and cached; the constructor's first use triggers the lookup.
		/// </summary>
		public ILicenseManager LicenseManager
		{
			get
			{
				if (licenseManager == null)
					licenseManager = PerseusApplication.ServiceContainer.GetService<ILicenseManager>();
				return licenseManager;
			}
		}

		private IMessageService MessageService
		{
			get
			{
				if (messageService == null)
					messageService = PerseusApplication.ServiceContainer.GetService<IMessageService>();
				return messageService;
			}
		}
		#endregion

		private void geometry_StageGeometryChanged(object sender, EventArgs e)
		{
			UpdateStageGeometry();
		}

		/// <summary>
		/// Each interface is checked separately, so a microscope may supply limits, a diameter,
		/// both or neither; when it supplies neither, the current values stay as they are.
		/// </summary>
		private void UpdateStageGeometry()
		{
			if (PerseusApplication.ActiveMicroscopeManager != null &&
				PerseusApplication.ActiveMicroscopeManager is IStageLimitsGeometry)
			{
				IStageLimitsGeometry limits =
					(IStageLimitsGeometry)PerseusApplication.ActiveMicroscopeManager;
				StageLimits = new Limits<SAL.Position>(limits.StageLimits.Min.ToSalPosition(), limits.StageLimits.Max.ToSalPosition());
			}
			if (PerseusApplication.ActiveMicroscopeManager != null &&
				PerseusApplication.ActiveMicroscopeManager is IStageDiameterGeometry)
			{
				IStageDiameterGeometry diamter = (IStageDiameterGeometry)PerseusApplication.ActiveMicroscopeManager;
				StageDiameter = diamter.StageDiameter.ToRendarioType();
			}
		}

		public MainWindowViewModel Root { get; set; }

		/// <summary>
		/// Prefers the stage diameter, then the stage limits, then the extent of all data; the
		/// first two build a rectangle at position zero.
		/// </summary>
		public void ShowFullStage()
		{
			if (StageDiameter != null)
			{
				var rect = new FovRectangle(new PointLength(0, 0, LinearUnit.Meters),
					new SizeLength(StageDiameter, StageDiameter));
				CurrentFieldOfView = rect;

			}
			else if (StageLimits != null)
			{
				// Width and height are the spans of the stage limits, e.g. X from −50 mm to 50 mm
				// gives 100 mm.
				Length width =
					(Length)(StageLimits.Value.Max.X - StageLimits.Value.Min.X);
				Length height =
					(Length)(StageLimits.Value.Max.Y - StageLimits.Value.Min.Y);

				var rect = new FovRectangle(new PointLength(0, 0, LinearUnit.Meters),
					new SizeLength(width, height));

				// Inflated by a fifth of the width and height so the stage edges are not flush
				// with the viewer border.
				rect.Inflate(rect.Width * 0.2, rect.Height * 0.2);

				CurrentFieldOfView = rect;
			}
			else
				CenterOnAllData();
		}

		public TileLayer CurrentTileLayer
		{
			get
			{
				return currentTileLayer;
			}
			protected set
			{
				currentTileLayer = value;
				// Limits are recomputed on every assignment, including null, and ResizeTileSet
				// relies on them matching the current tile layer.
				currentTileLayerLimits = GetLimitsFor(currentTileLayer);
			}
		}

		#region tile layer


		public ITileLayerLimits CurrentTileLayerLimits
		{
			get
			{
				return currentTileLayerLimits;
			}
		}

		/// <summary>
		/// Returns null for a null layer or when no plugin manager handles the layer; otherwise the
		/// manager's limits are wrapped in an adapter.
		/// </summary>
		private ITileLayerLimits GetLimitsFor(TileLayer tileLayer)
		{
			ITileLayerLimits limits = null;
			if (tileLayer != null)
			{
				var adapter = Plugin.Services.Adapters.CreateAdapter(tileLayer);
				var manager = PerseusApplication.PluginContainer.GetTileLayerManager(adapter);
				if (manager != null)
				{
					limits = Plugin.Services.Adapters.CreateAdapter(manager.GetLimits(adapter));
				}
				else
				{
					limits = null;
				}
			}
			return limits;
		}

		#endregion // tile layer

		#region microscope events

		private void ImagePyramidProvider_ImageChanged(object sender, ImageChangedEventArgs e)
		{
			DataIsDirty = true;
		}

		private void MicroscopeManager_CurrentStagePositionChanged(object sender,
									   StagePositionChangedEventArgs e)
		{
			// Goes through the property setter, which also refreshes MicroscopeFieldOfView and
			// raises change notifications.
			CurrentStagePosition = e.NewPosition.ToSalPosition();
		}


		private void MicroscopeManager_HfwChanged(object sender,
							  HfwChangedEventArgs e)
		{
			// The FOV is re-read from the microscope manager rather than taken from the event
			// arguments.
			if (PerseusApplication.ActiveMicroscopeManager != null)
			{
				IFovRectangle fov =
					PerseusApplication.ActiveMicroscopeManager.CurrentFov;
				MicroscopeFieldOfView = fov;
			}
		}
		#endregion // microscope events

		#region view model events

		private void ViewerSettings_PropertyChanged(object sender,
							PropertyChangedEventArgs e)
		{
			// Only the cursor colour is mirrored from the viewer settings; other setting changes
			// are ignored here.
			if (e.PropertyName == "CursorColor")
			{
				CursorColor = PerseusApplication.ConfigurationManager.GetSettings<IViewerSettings>().CursorColor;
			}
		}

		private void projectWatcher_GroupPropertyChanged(object sender, GroupPropertyChangedEventArgs e)
		{
			// Only opacity, visibility and colour correlation changes of a group affect rendering,
			// so any other group property leaves the data clean.
			if (e.PropertyChangedEventArgs.PropertyName.Equals("Opacity") ||
				e.PropertyChangedEventArgs.PropertyName.Equals("Visible") ||
				e.PropertyChangedEventArgs.PropertyName.Equals("ColorCorrelationData"))
				DataIsDirty = true;
			return;

		}

		private void projectWatcher_SomethingChanged(object sender, EventArgs e)
		{
			DataIsDirty = true;
		}


		private void projectWatcher_ProjectChanged(object sender, EventArgs e)
		{
			// Structural changes need the layer list rebuilt, not just a redraw, so UpdateData is
			// called instead of setting DataIsDirty.
			UpdateData();
		}

		/// <summary>
		/// here we updat the data used to render the viewer
		/// </summary>
		protected abstract  void UpdateData();


		#endregion // view model events

		#region commands

		/// <summary>
		/// The position is in stage meters; it becomes a Position with only X and Y and is sent to
		/// the microscope asynchronously.
		/// </summary>
		public void DoubleClick(Rendario.Types.PointD stagePosition)
		{
			if (this.CurrentTool == ViewerTool.ScrollZoom)
			{
				if (PerseusApplication.ActiveMicroscopeManager != null &&
					PerseusApplication.ActiveMicroscopeManager.IsConnected &&
					!systemLockService.IsLocked)
				{
					// During holder alignment a move is allowed only when a manual adjustment is
					// also in progress.
					if ((!Root.HolderAlignmentInProgress) || (Root.ManualAdjustInProgress))
						PerseusApplication.ActiveMicroscopeManager.MoveToAsync(this,
							new Rendario.Applications.Perseus.Base.Types.Position(new Rendario.Applications.Perseus.Base.Types.Length(stagePosition.X),
							new Rendario.Applications.Perseus.Base.Types.Length(stagePosition.Y)));
				}
			}
		}


		/// <summary>
		/// Moves the stage so that all layers are in the current Field of View.
		/// </summary>
		public void CenterOnAllData()
		{
			// Flattens one level of groups: direct visible layers and visible children of
			// top-level groups are collected, and groups nested inside groups are not descended
			// into.
			var visLayers = new List<IVisibleLayer>();
			foreach (var layer in Data)
			{
				if (layer is IVisibleLayer)
					visLayers.Add(layer as IVisibleLayer);
				else if (layer is LayerGroup)
				{
					foreach (var subLayer in (layer as LayerGroup).Layers)
					{
						if (subLayer is IVisibleLayer)
							visLayers.Add(subLayer as IVisibleLayer);
					}
				}
			}
			CenterOn(visLayers.ToArray());
		}


		/// <summary>
		/// Moves the stage so that the current layer is in the current F.O.V.
		/// </summary>
		public void CenterOnCurrentLayer()
		{
			if (CurrentLayer != null && CurrentLayer is IVisibleLayer)
			{
				CenterOn(CurrentLayer as IVisibleLayer);
			}
		}

		/// <summary>
		/// An empty array changes nothing; one layer delegates to the single-layer overload, so
		/// both paths apply the same rotation and inflation.
		/// </summary>
		public void CenterOn(IVisibleLayer[] layers)
		{
			if (layers.Length == 1)
			{
				CenterOn(layers[0]);
			}
			else if (layers.Length > 1)
			{
				// Collects the four transformed corners of every layer, so the bounding rectangle
				// from FromPointMeters covers all of them.
				var pointList = new List<Point>();
				foreach (IVisibleLayer layer in layers)
				{
					Point[] points = GetTransformedFov(layer.GetVisibleBounds(),
						layer);
					foreach (var point in points)
					{
						pointList.Add(point);
					}
				}

				// The view angle follows the stage rotation when the stage reports one, otherwise
				// it is zero.
				var rect = FovRectangle.FromPointMeters(pointList.ToArray());
				if (CurrentStagePosition.HasR)
					rect.Angle = CurrentStagePosition.R.ToBase();
				else
					rect.Angle = Angle.Empty.ToBase();
				rect.Inflate(rect.Width * 0.2, rect.Height * 0.2);
				rect = MakeValidFov(rect);
				CurrentFieldOfView = rect;
			}
		}
		/// <summary>
		/// Moves the stage so that the given layer is in the current FOV.
		/// </summary>
		/// <param name="layer"></param>
		public void CenterOn(IVisibleLayer layer)
		{
			this.CenterOn(layer.GetVisibleBounds(), layer);
			return;
		}

		/// <summary>
		/// Moves the stage so that the layer fov is in the current FOV.
		/// </summary>
		/// <param name="layer"></param>
		public void CenterOn(FovRectangle fov, IVisibleLayer layer)
		{
			#region Calculating original FOVs
			// Corners are mapped into stage space with the layer's transform history and rotation
			// before the enclosing rectangle is built.
			Point[] points = GetTransformedFov(fov, layer);
			#endregion

			FovRectangle rect = FovRectangle.FromPointMeters(points);

			if (CurrentStagePosition.HasR)
				rect.Angle = CurrentStagePosition.R.ToBase();
			else
				rect.Angle = Angle.Empty.ToBase();
			// A 20% inflation leaves margin around the layer, then MakeValidFov replaces any zero
			// or negative size.
			rect.Inflate(rect.Width * 0.2, rect.Height * 0.2);
			rect = MakeValidFov(rect);
			CurrentFieldOfView = rect;
		}

		/// <summary>
		/// Rotates the view so the layer appears upright, then centres on it; the stage angle
		/// defaults to zero degrees when the stage reports none.
		/// </summary>
		public void RotateTo(IVisibleLayer visibleLayer)
		{
			//CurrentStagePosition holds an angle already, hereby call this "a".
			Angle a = CurrentStagePosition.HasR ? CurrentStagePosition.R.ToBase().ToRendarioType() : new Angle(0, AngleUnit.Degrees);

			var matrix = visibleLayer.TransformHistory.Aggregate();
			// The Y offset is negated to match the rotation centre used in the layer's transform.
			double offsetX = visibleLayer.StagePosition.ToBase().X.Value.Meters,  //otherwise, transformations would be incorrect due to offset
				offsetY = (-visibleLayer.StagePosition.ToBase().Y.Value.Meters);

			matrix.RotateAt(visibleLayer.Rotation.GetValue(AngleUnit.Degrees),
				offsetX,
				offsetY);

			//present angle of the layer as specified by its matrix + layers angle
			var existingNetAngle = matrix.GetAngle();

			//that's what we need in viewport, now then:
			var angle = existingNetAngle + visibleLayer.Angle - a;

			// The angle is the layer's net matrix angle plus its own angle minus the stage angle,
			// e.g. 30° + 10° − 15° gives a 25° view rotation.
			RotateView(angle);
			CenterOn(visibleLayer);
		}

		public void RotateView(Angle angle)
		{
			ViewerRotation = angle;
		}

		public void RotateView(float angle)
		{
			RotateView(new Angle(angle, AngleUnit.Degrees));
		}

		/// <summary>
		/// Returns the four corners of the given rectangle, in the order top-left, top-right,
		/// bottom-right, bottom-left, after layer and stage rotation are applied.
		/// </summary>
		private Point[] GetTransformedFov(FovRectangle fov, IVisibleLayer layer)
		{
			var points = new Point[]{
			new Point(fov.Left.Meters,  fov.Top.Meters),
			new Point(fov.Right.Meters,  fov.Top.Meters),
			new Point(fov.Right.Meters,  fov.Bottom.Meters),
			new Point(fov.Left.Meters,  fov.Bottom.Meters)};

			// The aggregated transform history is rotated about the rectangle's own centre by its
			// rotation angle.
			Matrix matrix = layer.TransformHistory.Aggregate();

			double offsetX = fov.X.Meters, offsetY = fov.Y.Meters;
			matrix.RotateAt(fov.RotationAngle.Degrees, offsetX, offsetY);

			double a;
			// a is the stage angle minus the rectangle's angle; without a stage angle it is just
			// the negated rectangle angle, e.g. fov 20° gives a = −20°.
			if (CurrentStagePosition.HasR)
				a = CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - fov.Angle.Degrees;
			else
				a = 0 - fov.Angle.Degrees;

			// Rotating by −a compensates for the stage rotation relative to the layer before the
			// corners are transformed.
			matrix.Rotate(-a);
			matrix.Transform(points);
			return points;
		}

		//making sure that fov left < fov right and fov top > fov bottom
		private FovRectangle MakeValidFov(FovRectangle rect)
		{
			// A single zero side copies the other side, making a square; when both are zero, one
			// hundredth of the stage span or 1 mm per side is used.
			if (rect.Width.Meters <= 0 || rect.Height.Meters <= 0)
			{
				if (rect.Width.Meters <= 0 && rect.Height.Meters > 0)
				{
					rect.Width = rect.Height;
				}
				else if (rect.Width.Meters > 0 && rect.Height.Meters <= 0)
				{
					rect.Height = rect.Width;
				}
				else if (StageLimits != null)
				{
					// For example, stage limits spanning 100 mm × 80 mm give a 1 mm × 0.8 mm
					// rectangle.
					rect.Width = (StageLimits.Value.Max.X - StageLimits.Value.Min.X).ToBase() / 100;
					rect.Height = (StageLimits.Value.Max.Y - StageLimits.Value.Min.Y).ToBase() / 100;
				}
				else
				{
					rect.Width = Base.Types.Length.FromMicrometers(1000);
					rect.Height = Base.Types.Length.FromMicrometers(1000);
				}
			}
			return rect;
		}

		/// <summary>
		/// Sets the position given by the Microscope, to current.
		/// </summary>
		public void GoToMicoscopeFov()
		{
			// Shows the microscope's current FOV with the same 20% margin used by the centring
			// methods.
			if (PerseusApplication.ActiveMicroscopeManager != null)
			{
				var fov = PerseusApplication.ActiveMicroscopeManager.CurrentFov;
				fov.Inflate(fov.Width * 0.2, fov.Height * 0.2);
				CurrentFieldOfView = fov;
			}
		}

		public virtual ILayer CurrentLayer
		{
			get { return currentLayer; }
			// Setting the same layer again does nothing; otherwise the tile layer, its limits and
			// the stitching visibility are refreshed before the change is announced.
			set
			{
				if (currentLayer != value)
				{
					currentLayer = value;
					// Layers that are not tile layers make CurrentTileLayer null, so
					// CurrentTileLayerLimits also becomes null.
					CurrentTileLayer = currentLayer as TileLayer;

					StitchSelectionVisible = DetermindeStitchingSupported(CurrentTileLayer);

					OnPropertyChanged("CurrentLayer");
				}
			}
		}

		/// <summary>
		/// Reports stitching support only when a plugin tile layer manager is found for the layer
		/// and reports support for it.
		/// </summary>
		private bool DetermindeStitchingSupported(TileLayer tileLayer)
		{
			var adapter = Plugin.Services.Adapters.CreateAdapter(tileLayer);
			var manager = PerseusApplication.PluginContainer.GetTileLayerManager(adapter);
			if (manager == null)
			{
				return false;
			}
			return manager.IsStitchingSupported(adapter);
		}

		private void NewTileSet(TileSetDrawnEventArgs args)
		{
			CreateLayer(args.Origin,
					args.Size,
					args.Oval);
		}

		/// <summary>
		/// Origin and size are the shape as drawn; the optional derotated values and extra rotation
		/// come from rotated area selections via AddTiles.
		/// </summary>
		public void CreateLayer(PointD origin, SizeLength size,
			bool oval,
			PointD? derotatedOrigin = null, SizeLength derotatedSize = null, Angle additionalRotation = null)
		{
			// The target group is the current layer when it is a group, otherwise the group that
			// owns the current layer.
			LayerGroup targetGroup = null;
			if (currentLayer is LayerGroup)
				targetGroup = currentLayer as LayerGroup;
			else if (currentLayer != null)
				targetGroup = PerseusApplication.ProjectManager.CurrentProject.FindOwnerGroup(currentLayer);

			// When no usable group is found, the user picks among the permitted groups, or a new
			// group is created when the project has none.
			if (targetGroup == null || !targetGroup.Permissions.HasFlag(LayerPermission.IsTileLayerCreationAllowed))
			{
				var groups =
					PerseusApplication.ProjectManager.CurrentProject.LayerGroups.Where(
						layerGroup => layerGroup.Permissions.HasFlag(LayerPermission.IsTileLayerCreationAllowed)).
						ToList();
				// The selection dialog may return null, in which case no layer is created, but the
				// tool still switches to MoveResize.
				if (groups.Count >= 1)
				{
					//let the user select one of the groups:
					targetGroup = OnRequestSelectLayerGroup("Select layer group for new tile set",
						PerseusApplication.ProjectManager.CurrentProject);
				}
				else
				{
					//if there is none, create a new one:
					var newLayerGroup = new LayerGroup { DisplayName = "Layer" };
					// AssignUniqueLayerName may change the default name to keep group names unique
					// before the group is added and selected.
					PerseusApplication.ProjectManager.CurrentProject.AssignUniqueLayerName(null, newLayerGroup, true);
					PerseusApplication.ProjectManager.CurrentProject.LayerGroups.Add(newLayerGroup);
					selectionServiceHandler.Select(newLayerGroup);
					targetGroup = newLayerGroup;
				}
			}

			if (targetGroup != null)
			{
				// The prompt supplies the layer name, the template and the plugin manager that
				// decides which rotation branch below applies.
				var result = PromptForNewTileLayer();
				if (result.Ok)
				{
					// The working dialog is closed in finally, so it disappears even when layer
					// creation throws.
					var wd = MessageService.ShowWorkingDialog("Please wait", "Creating layer...", false, false, null);
					try
					{
						// Defaults to false when there is no configuration manager, so scan
						// rotation is never preferred then.
						bool useScanRotation = PerseusApplication.ConfigurationManager != null && PerseusApplication.ConfigurationManager.GetSettings<ITileLayerSettings>().PreferScanRotationForCreate;
						PointLength stagePosition;
						Angle newAdditionalRotation;
						SizeLength newSize;
						// The derotated origin and size are used only when the manager supports
						// stage rotation and scan rotation is not preferred. With scan rotation,
						// the drawn origin is kept but the derotated size is used, or the drawn
						// size where none is given. In every other case the rotation is dropped
						// and the drawn size is used.
						if (result.TileLayerManager.IsStageRotationSupported
							&& derotatedOrigin.HasValue && derotatedSize != null && !useScanRotation)
						{
							stagePosition = new PointLength(derotatedOrigin.Value.X, derotatedOrigin.Value.Y, LinearUnit.Meters);
							newAdditionalRotation = additionalRotation;
							newSize = derotatedSize;
						}
						else if (useScanRotation && result.TileLayerManager.IsScanRotationSupported)
						{
							stagePosition = new PointLength(origin.X, origin.Y, LinearUnit.Meters);
							newAdditionalRotation = additionalRotation;
							newSize = derotatedSize ?? size;
						}
						else
						{
							stagePosition = new PointLength(origin.X, origin.Y, LinearUnit.Meters);
							newAdditionalRotation = null;
							newSize = size;
						}
						TileLayer newLayer = PerseusApplication.TileLayerManager.CreateNewTileLayer(result.TileLayerManager,
						   targetGroup, result.TileLayerName,
						   stagePosition,
						   newSize,
						   result.TileSetTemplate, newAdditionalRotation, useScanRotation);
						// An oval drawing becomes a rectangular tile layer with an ellipse mask
						// applied afterwards.
						if (oval)
							newLayer.ApplyEllipseMask();
						selectionServiceHandler.Select(newLayer);
					}
					finally
					{
						wd.Close();
					}
				}
			}
			// Runs on every path, including a cancelled prompt or no target group.
			CurrentTool = ViewerTool.MoveResize;
		}

		/// <summary>
		/// Converts the requested field size into whole tile counts and shrinks them until the
		/// layer's tile limit is met, then reports success through args.
		/// </summary>
		private void ResizeTileSet(ResizeTileLayerEventArgs args)
		{
			TileLayer tileLayer = args.TileLayer;

			SizeLength fieldSize = args.TotalFieldSize;
			// GetTileCount works from the tile field width, the requested size and the overlap;
			// rows use the vertical field width and overlap.
			uint columns = StagePositioning.GetTileCount(tileLayer.TileHfw, fieldSize.Width,
				tileLayer.OverlapHorizontal);
			uint rows = StagePositioning.GetTileCount(tileLayer.TileVfw, fieldSize.Height,
				tileLayer.OverlapVertical);

			// At least one column and one row are kept even for a zero or tiny size.
			if (columns < 1) columns = 1;
			if (rows < 1) rows = 1;

			// Rows are reduced first, but never below the current row count, then columns
			// likewise; e.g. TilesMax 100, 12×10 requested and 8×8 current gives 12×9 = 108, then
			// 12×8 = 96.
			if ((columns * rows) > CurrentTileLayerLimits.TilesMax)
			{
				while (rows > tileLayer.Rows)
				{
					rows--;
					if ((columns * rows) <= CurrentTileLayerLimits.TilesMax)
						break;
				}
				if ((columns * rows) > CurrentTileLayerLimits.TilesMax)
				{
					while (columns > tileLayer.Columns)
					{
						columns--;
						if ((columns * rows) <= CurrentTileLayerLimits.TilesMax)
							break;
					}
				}
			}

			// If the limit is still exceeded after shrinking, the layer keeps its old size and
			// Success stays false.
			if ((columns * rows) <= CurrentTileLayerLimits.TilesMax)
			{
				tileLayer.Resize(null, columns, rows,
								 args.Left, args.Up,
								 true, this.DataProject);
				args.Success = true;
			}
			else
				args.Success = false;
		}

		public ICommand DoubleClickCommand
		{
			get
			{
				if (doubleClickCommand == null)
				{
					// Each command is created on first read and cached; the parameter is cast to
					// the type the view sends, so another type throws an InvalidCastException.
					doubleClickCommand = new RelayCommand(param =>
						DoubleClick((PointD)param));
				}
				return doubleClickCommand;
			}
		}

		public ICommand NewTileSetCommand
		{
			get
			{
				if (newTileSetCommand == null)
				{
					newTileSetCommand = new RelayCommand(param => NewTileSet((TileSetDrawnEventArgs)param));
				}
				return newTileSetCommand;
			}
		}

		public ICommand ResizeTileSetCommand
		{
			get
			{
				if (resizeTileSetCommand == null)
				{
					resizeTileSetCommand = new RelayCommand(param => ResizeTileSet((ResizeTileLayerEventArgs)param));
				}
				return resizeTileSetCommand;
			}
		}

		public ICommand NewAnnotationCommand
		{
			get
			{
				if (newAnnotationCommand == null)
				{
					newAnnotationCommand = new RelayCommand(param => NewAnnotation((AnnotationDrawnEventArgs)param));
				}
				return newAnnotationCommand;
			}
		}

		public RelayCommand StraightViewCommand
		{
			get
			{
				if(straightViewCommand == null)
				{
					// Straightens the view by setting the viewer rotation to zero degrees.
					straightViewCommand = new RelayCommand(param=> RotateView(0.0f));
				}
				return straightViewCommand;
			}
		}

		private void NewAnnotation(AnnotationDrawnEventArgs args)
		{
			NewAnnotation(args.Origin,
					args.Size);
		}

		/// <summary>
		/// Prompts for a name and adds an annotation layer to the project's annotation group;
		/// cancelling the prompt only switches the tool.
		/// </summary>
		public void NewAnnotation(PointD origin, SizeLength size, Angle additionalRotation = null)
		{
			string name;
			// A zero-sized drawing is a point, so it gets the site name; any nonzero side makes it
			// an area.
			if (size.Width.RawValue == 0.0 && size.Height.RawValue == 0.0)
				name = "Site of interest";
			else
				name = "Area of interest";
			var results = PromptForString("New Annotation", "Enter name for this annotation:",
				  name);
			if (results.PromptResult == PromptResult.Ok)
			{
				var wd = MessageService.ShowWorkingDialog("Please wait", "Creating layer...", false, false, null);
				try
				{
					if (PerseusApplication.ProjectManager.CurrentProject != null)
					{
						AnnotationLayer annotationLayer;
						// The project is locked while the group is looked up and the layer is
						// added, and selection happens after the lock is released.
						lock (PerseusApplication.ProjectManager.CurrentProject)
						{
							var targetGroup =
								PerseusApplication.GetAnnotationLayerGroup(PerseusApplication.ProjectManager.CurrentProject);
							annotationLayer = CreateNewAnnotationLayer(targetGroup, results.Value,
								new PointLength(origin.X, origin.Y, LinearUnit.Meters),
								size);
							// Rotated selections add the viewer rotation on top of the stage angle
							// set in CreateNewAnnotationLayer.
							if (additionalRotation != null)
								annotationLayer.Angle += additionalRotation;
							targetGroup.Layers.Add(annotationLayer);
							targetGroup.IsExpanded = true;
						}
						PerseusApplication.ServiceContainer.GetService<ISelectionServiceHandler>().Select(annotationLayer);
					}
				}
				finally
				{
					wd.Close();
				}
			}
			CurrentTool = ViewerTool.MoveResize;
		}

		private AnnotationLayer CreateNewAnnotationLayer(LayerGroup targetGroup, string name, PointLength origin, SizeLength size)
		{
			// The stage position gets the drawn X and Y with zero Z and empty angles; IsArea uses
			// the same zero-size rule as the naming.
			var layer = new AnnotationLayer
			{
				StagePosition = new SAL.Position((Rendario.Common.Quantities.Length)origin.X, (Rendario.Common.Quantities.Length)origin.Y, (Rendario.Common.Quantities.Length)Length.Zero, (Rendario.Common.Quantities.Angle)Angle.Empty, (Rendario.Common.Quantities.Angle)Angle.Empty),
				Size = size,
				DisplayName = name,
				IsArea = (size.Width.RawValue != 0.0 || size.Height.RawValue != 0.0)
			};
			PerseusApplication.ProjectManager.CurrentProject.AssignUniqueLayerName(targetGroup, layer, true);
			// With a connected microscope the layer angle is the stage rotation, read in radians;
			// otherwise the angle stays at its default.
			if (PerseusApplication.ActiveMicroscopeManager != null && PerseusApplication.ActiveMicroscopeManager.IsConnected)
			{
				SAL.Position currPos = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();
				if (currPos.HasR)
					layer.Angle = new Angle((double)currPos.R, AngleUnit.Radians);
				else
					layer.Angle = Angle.Empty;
			}
			return layer;
		}

		public RelayCommand SaveSelectedImageRawCommand
		{
			get
			{
				if (saveSelectedImageRawCommand == null)
				{
					// The command ignores its parameter and saves the current AreaSelection.
					saveSelectedImageRawCommand = new RelayCommand(param => SaveSelectedImageRaw(AreaSelection));
				}
				return saveSelectedImageRawCommand;
			}
		}
		public bool SaveSelectedImageRawEnabled
		{
			get { return saveSelectedImageRawEnabled; }
			set
			{
				if (saveSelectedImageRawEnabled != value)
				{
					saveSelectedImageRawEnabled = value;
					OnPropertyChanged("SaveSelectedImageRawEnabled");
				}
			}
		}

		/// <summary>
		/// Generates a new filename by injecting an increasing number right after the base file name, 
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		private string IncrementFilename(string filename)
		{
			// A bare filename has no directory, so the current project folder is used as the
			// search location.
			var path = Path.GetDirectoryName(filename);
			if (string.IsNullOrEmpty(path))
			{
				path = PerseusApplication.ProjectManager.CurrentProject.FileSystemLocation;
			}
			var baseFilename = Path.GetFileNameWithoutExtension(filename);
			var extension = Path.GetExtension(filename);

			// A trailing numeric part after the last underscore is taken as a counter; e.g.
			// scan_07 gives base scan, width 2 and next number 8.
			var parts = baseFilename.Split(new char[] { '_' });
			var numberOfDigits = 3;
			var n = 1;
			var hasSuffixNumber = false;
			if (parts.Length > 1)
			{
				int lastNumber;
				// Without an underscore, e.g. image.tif, numbering starts at 1 with three digits,
				// giving image_001.
				hasSuffixNumber = int.TryParse(parts[parts.Length - 1], out lastNumber);
				if (hasSuffixNumber)
				{
					numberOfDigits = parts[parts.Length - 1].Length;
					n = lastNumber + 1;
					Array.Resize(ref parts, parts.Length - 1);
					baseFilename = string.Join("_", parts);
				}
			}
			// The number is zero-padded to the detected width; numbers wider than the width are
			// written in full.
			filename = baseFilename + "_" + n.ToString(string.Format("D{0}", numberOfDigits));
			// Counts up while a folder or any file with that base name and any extension exists,
			// e.g. image_001.tif present yields image_002.
			while (Directory.Exists(Path.Combine(path, filename)) || Directory.GetFiles(path, filename + ".*", SearchOption.TopDirectoryOnly).Length > 0)
			{
				n++;
				filename = baseFilename + "_" + n.ToString(string.Format("D{0}", numberOfDigits));
			}

			// The result has no extension; callers append one.
			return Path.Combine(path, filename);
		}

		/// <summary>
		/// Walks groups recursively and adds a selection for each visible large-image, tile or
		/// pyramid layer that has a pyramid and a non-empty overlap.
		/// </summary>
		private void AddAllLayerSelections(LayerGroup layerGroup, AreaSelectionEventArgs args, IList<LayerSelection> allSelections)
		{
			foreach (ILayer layer in layerGroup.Layers)
			{
				if (layer is LayerGroup)
					AddAllLayerSelections(layer as LayerGroup, args, allSelections);
				else if (layer is LargeImageLayer || layer is TileLayer || layer is ImagePyramidLayer)
				{
					var visibleLayer = (layer as IVisibleLayer);
					if (visibleLayer.Visible)
					{
						// skip if no pyramid exists
						var pyramid = PerseusApplication.ImagePyramidManager.Get(visibleLayer.Guid);
						if (pyramid != null)
						{
							var pyramidSelection = GetPyramidSelection(pyramid, visibleLayer, args);
							if (pyramidSelection != null && !pyramidSelection.IsEmpty)
								allSelections.Add(new LayerSelection(visibleLayer, pyramidSelection));
						}
					}
				}
			}
		}

		/// <summary>
		/// Gathers pyramid selections across all layer groups to propose a full-resolution width,
		/// asks for save options, then hands the request on through OnRequestSaveSelection.
		/// </summary>
		private void SaveSelectedImageRaw(AreaSelectionEventArgs args)
		{
			try
			{
				if (args == null)
					return;

				//consider all lg
				IList<LayerSelection> allSelections = new List<LayerSelection>();
				// Uses DataProject, so a subclass must have set it before a save is requested.
				foreach (LayerGroup lg in this.DataProject.LayerGroups)
				{
					AddAllLayerSelections(lg, args, allSelections);
				}

				//find max width
				int maxWidth = 0;
				// The proposed width is the longest pixel length of any selection's top edge, e.g.
				// an edge spanning 3000 by 4000 pixels gives 5000.
				foreach (LayerSelection lsn in allSelections)
				{
					double mx = (lsn.PyramidSelection.PointTR.X - lsn.PyramidSelection.PointTL.X);
					double my = (lsn.PyramidSelection.PointTR.Y - lsn.PyramidSelection.PointTL.Y);
					var res = (int)Math.Ceiling(Math.Sqrt(mx*mx+my*my));
					if (res>maxWidth)
						maxWidth = res;
				}
				// When no layer overlaps the selection, 1024 pixels is offered as the width.
				if (maxWidth == 0)
					maxWidth = 1024;

				// The aspect ratio is height over width of the selection in stage units, so the
				// dialog can derive the height from the chosen width.
				var vm = new SaveImageSelectionViewModel()
				{
					Filename = IncrementFilename(lastSaveFilename) + ".tif",
					ImageFormat = Project.ImageFormat.OMETiff,
					FullResolutionPixelWidth = maxWidth,
					TargetImagePixelWidth = maxWidth,
					AspectRatio = args.Size.Height / args.Size.Width,
					IsMultichannel = false
				};
				bool confirmed = false;
				// Repeats the dialog until the user accepts a size of at most 1000 megapixels or
				// confirms a larger one; cancelling the dialog ends the save.
				do
				{
					var result = this.ShowImageSelectionOptions(vm);
					if (result != PromptResult.Ok)
						return;

					if (vm.ImageSizeMPx > 1000)
					{
						if (ShowMessage(string.Format("The resulting image is large ({0:#0.##} GPx) and its export can take a long time. Do you really want to proceed?",
							vm.ImageSizeMPx / 1000),
							"Question", ShowMessageButtons.YesNo, ShowMessageImage.Question) == ShowMessageResult.Yes)
							confirmed = true;
					}
					else
						confirmed = true;
				}
				while (!confirmed);//loop, unless image size is sane


				// Remembered so the next suggestion continues from this name, e.g. out_004 leads
				// to out_005.
				lastSaveFilename = vm.Filename;

				// determine image size:
				var imageSize = new Size(vm.TargetImagePixelWidth,
					vm.TargetImagePixelWidth * args.ClientSelectionRectangle.Height / args.ClientSelectionRectangle.Width);
				OnRequestSaveSelection(args, vm.Filename,
					vm.ImageFormat, imageSize, vm.AddScaleBar);
			}
			catch (Exception ex)
			{
				// Errors are logged and shown to the user instead of being passed to the command
				// caller.
				Log.WriteException("Error in SaveSelectedImage", "InternalError", "ViewerControlViewModel", ex);
				ShowMessage(ex.Message, "Error saving image", ShowMessageButtons.Ok, ShowMessageImage.Error);
			}
		}

		private bool CanSaveImage(AreaSelectionEventArgs args)
		{
			return true;
		}

		/// <summary>
		/// Maps the stage-space selection rectangle into pixel coordinates of the layer's pyramid
		/// image; returns null only for a null layer.
		/// </summary>
		private PyramidSelection GetPyramidSelection(ImagePyramid pyramid, IVisibleLayer visibleLayer,
													 AreaSelectionEventArgs args)
		{
			if (visibleLayer != null)
			{
				// The rotation is the stage angle, or empty, minus the layer's angle, so the
				// selection is turned into the layer's unrotated frame.
				Angle z;
				if (CurrentStagePosition.HasR)
					z = (Angle)CurrentStagePosition.R;
				else
					z = Angle.Empty;
				Matrix rm = new Matrix();
				Angle zRadians = z.ToBase().ToRendarioType() - visibleLayer.Angle;
				rm.Rotate(zRadians.GetValue(AngleUnit.Degrees));

				// build the matrix to determine the corner points of the selection

				Matrix matrix = visibleLayer.TransformHistory.Aggregate();
				Matrix invertedMatrix = matrix.Clone();
				invertedMatrix.Invert();
				// The rotation is applied first and the inverse of the layer's transform history
				// after it.
				Matrix rotMatrix = new Matrix();
				rotMatrix.Append(rm);
				rotMatrix.Append(invertedMatrix);

				// get the selected nodes, that is a rectangle of plus/minus size/2 around the center
				var pts = new Point[4];

				// The selection is centred on Location and extends half its size each side.
				double left = args.Location.X - (args.Size.Width.RawValue / 2);
				double right = args.Location.X + (args.Size.Width.RawValue / 2);
				double bottom = args.Location.Y + (args.Size.Height.RawValue / 2);
				double top = args.Location.Y - (args.Size.Height.RawValue / 2);
				// rectangle corners in clockwise order
				pts[0] = new Point(left, top);
				pts[1] = new Point(left, bottom);
				pts[2] = new Point(right, bottom);
				pts[3] = new Point(right, top);
				// transform according to layer's rotation, then centered at field-of-view rotation/center-of-anchors,
				// to correct the layer's orignal rotation  anchors location.
				rotMatrix.Transform(pts);


				// The axis-aligned bounds of the rotated corners become the box later expressed in
				// pixels.
				left = Math.Min(Math.Min(pts[0].X, pts[1].X), Math.Min(pts[2].X, pts[3].X));
				right = Math.Max(Math.Max(pts[0].X, pts[1].X), Math.Max(pts[2].X, pts[3].X));
				top = Math.Min(Math.Min(pts[0].Y, pts[1].Y), Math.Min(pts[2].Y, pts[3].Y));
				bottom = Math.Max(Math.Max(pts[0].Y, pts[1].Y), Math.Max(pts[2].Y, pts[3].Y));

				// translate points in x,y system meters to u,v in image xy system: 
				// translate each point from origin at layer's center to origin at layer's upper left.
				var size = visibleLayer.GetVisibleBounds();
				// Each side is normalised to the layer's visible bounds, with Y measured down from
				// the top, then scaled to pixels; e.g. left edge −1 mm, width 2 mm, x 0 gives 0.5
				// × 4000 = 2000 px.
				left = (left - size.Left.Meters) / size.Width.Meters;
				right = (right - size.Left.Meters) / size.Width.Meters;
				top = (size.Top.Meters - top) / size.Height.Meters;
				bottom = (size.Top.Meters - bottom) / size.Height.Meters;
				left *= pyramid.ImageSize.Width;
				right *= pyramid.ImageSize.Width;
				top *= pyramid.ImageSize.Height;
				bottom *= pyramid.ImageSize.Height;

				//for pts
				for (int i = 0; i < 4; ++i)
				{
					// The corners get the same normalisation and scaling, so they carry the
					// rotated shape in pixel space.
					pts[i].X = (pts[i].X - size.Left.Meters) / size.Width.Meters;
					pts[i].Y = (size.Top.Meters - pts[i].Y) / size.Height.Meters;
					pts[i].X *= pyramid.ImageSize.Width;
					pts[i].Y *= pyramid.ImageSize.Height;
				}

				// Coordinates are rounded to whole pixels before the Rectangle is built.
				Rectangle boundingBox = new Rectangle((int)(Math.Round(left)), (int)(Math.Round(bottom)),
													  (int)(Math.Round(right - left)), (int)(Math.Round(top - bottom)));

				// IsEmpty is set when the box lies entirely outside the image in either axis.
				var result = new PyramidSelection
				{
					ImagePyramid = pyramid,
					BoundingBox = boundingBox,
					PointBL = new System.Drawing.Point((int)Math.Round(pts[0].X), (int)Math.Round(pts[0].Y)),
					PointTL = new System.Drawing.Point((int)Math.Round(pts[1].X), (int)Math.Round(pts[1].Y)),
					PointTR = new System.Drawing.Point((int)Math.Round(pts[2].X), (int)Math.Round(pts[2].Y)),
					IsEmpty = (boundingBox.Left >= pyramid.ImageSize.Width || boundingBox.Right <= 0 || boundingBox.Top >= pyramid.ImageSize.Height || boundingBox.Bottom <= 0),
				};
				return result;
			}
			return null;
		}

		/// <summary>
		/// Returns the overlap area in stage units or null when the rectangles do not meet;
		/// touching edges give zero.
		/// </summary>
		public double? Intersect(TileLayer tileLayer, AreaSelectionEventArgs selection)
		{
			// just check the intersection area of the selection and the layer

			double left = Math.Max(tileLayer.Origin.X.Value - tileLayer.TotalHfw.RawValue / 2,
				selection.Location.X - selection.Size.Width.RawValue / 2);
			// Both boxes lie half their size either side of their centres; TotalHfw is used for
			// both axes of the layer.
			double right = Math.Min(tileLayer.Origin.X.Value + tileLayer.TotalHfw.RawValue / 2,
				selection.Location.X + selection.Size.Width.RawValue / 2);
			double bottom = Math.Max(tileLayer.Origin.Y.Value - tileLayer.TotalHfw.RawValue / 2,
				selection.Location.Y - selection.Size.Height.RawValue / 2);
			double top = Math.Min(tileLayer.Origin.Y.Value + tileLayer.TotalHfw.RawValue / 2,
				selection.Location.Y + selection.Size.Height.RawValue / 2);

			// For example, a layer centred at 0 with TotalHfw 2 and a 2 × 2 selection centred at
			// (1.5, 0) overlap 0.5 × 2 = 1.0.
			if (right >= left && top >= bottom)
			{
				double width = right - left;
				double height = top - bottom;
				return width * height;
			}
			return null;
		}

		
		/// <summary>
		/// Used to enable the stitch command for the current tile layer and the stored selection;
		/// false without either.
		/// </summary>
		private bool CanStitchSelection(AreaSelectionEventArgs args)
		{
			if (CurrentTileLayer != null && args != null)
			{
				var selection = GetTileLayerSelection(CurrentTileLayer, args);
				return CanStitchSelection(selection, CurrentTileLayer);
			}
			return false;
		}
		
		/// <summary>
		/// Null or empty selections never stitch.
		/// </summary>
		private bool CanStitchSelection(TileLayerSelection selection, TileLayer targetLayer)
		{

			//check if layer has one tile in the given range:
			if (selection != null && !selection.IsEmpty)
			{
				// With a reference plane set, at least one acquired and registered tile inside the
				// selected column and row range is required; a negative reference plane allows any
				// non-empty selection.
				if (targetLayer.ReferencePlane >= 0)
				{
					//with registration
					foreach (TileData tile in targetLayer.Tiles)
					{
						if (tile.Acquired &&
							tile.RegistrationDetails.IsRegistered &&
							tile.Column >= selection.MinColumn && tile.Column <= selection.MaxColumn &&
							tile.Row >= selection.MinRow && tile.Row <= selection.MaxRow)
							return true;
					}
				}
				else
					return true;
			}
			return false;
		}


		public RelayCommand StitchSelectionCommand
		{
			get
			{
				if (stitchSelectionCommand == null)
				{
					stitchSelectionCommand = new RelayCommand(param => StitchSelection(AreaSelection));
				}
				return stitchSelectionCommand;
			}
		}

		public bool StitchSelectionEnabled
		{
			get { return stitchSelectionEnabled; }
			set
			{
				if (stitchSelectionEnabled != value)
				{
					stitchSelectionEnabled = value;
					OnPropertyChanged("StitchSelectionEnabled");
				}
			}
		}

		public bool StitchSelectionVisible
		{
			get { return stitchSelectionVisible; }
			set
			{
				if (stitchSelectionVisible != value)
				{
					stitchSelectionVisible = value;
					OnPropertyChanged("StitchSelectionVisible");
				}
			}
		}

		/// <summary>
		/// Works on the current tile layer only and repeats the stitchability check, because the
		/// stored selection may have changed since the command was enabled.
		/// </summary>
		private void StitchSelection(AreaSelectionEventArgs args)
		{
			if (args == null)
				return;
			if (CurrentTileLayer != null)
			{
				var selection = GetTileLayerSelection(CurrentTileLayer, args);
				if (CanStitchSelection(selection, CurrentTileLayer))
				{
					int zIndex;
					bool usePrecedingPlanes = false;
					// Multi-plane layers ask which plane to use; single-plane layers always stitch
					// plane 0.
					if (CurrentTileLayer.Planes > 1)
					{
						// read Z dimension for stitching from the current layer
						Length zSpacing = CurrentTileLayer.PlaneSpacing;
						Length firstPlaneDistance = CurrentTileLayer.FirstPlaneDistance;
						int zCount = CurrentTileLayer.Planes;

						ZPlaneSelectViewModel vm = new ZPlaneSelectViewModel(CurrentTileLayer, zCount, firstPlaneDistance, zSpacing);
						// The dialog counts planes from 1 while the layer counts from 0, hence the
						// +1 here and −1 after the dialog.
						vm.ZIndex = CurrentTileLayer.DisplayPlane + 1;
						vm.UseAllPlanesIsVisible = !CurrentTileLayer.PlanesUnaligned;

						var result = this.ShowZPlaneSelectDialog(vm);

						if (result != PromptResult.Ok)
							return;

						zIndex = vm.ZIndex - 1;
						// Unaligned planes stitch the chosen plane alone and make it the reference
						// plane; aligned planes may include preceding planes if the user asks.
						if (CurrentTileLayer.PlanesUnaligned)
						{
							if (zIndex != CurrentTileLayer.ReferencePlane)
								CurrentTileLayer.ReferencePlane = zIndex;
							usePrecedingPlanes = false;
						}
						else
						{
							usePrecedingPlanes = vm.UseAllPlanes;
						}
					}
					else
					{
						// The reference plane is only written when it differs, which avoids a
						// needless change on the layer.
						zIndex = 0;
						if (zIndex != CurrentTileLayer.ReferencePlane)
							CurrentTileLayer.ReferencePlane = zIndex;
					}
					// Stitching itself is requested through OnRequestAlignTiles with the 0-based
					// plane index and the tile range.
					OnRequestAlignTiles(CurrentTileLayer, zIndex, selection, usePrecedingPlanes);
				}
			}
		}

		/// <summary>
		/// Projects the selection into the tile layer's normalised frame and converts it into a
		/// clamped column and row range; null when the selection misses the layer.
		/// </summary>
		private TileLayerSelection GetTileLayerSelection(TileLayer tileLayer, AreaSelectionEventArgs args)
		{
			if (tileLayer != null)
			{
				Angle z;
				if (CurrentStagePosition.HasR)
					z = (Angle)CurrentStagePosition.R;
				else
					z = Angle.Empty;
				Matrix rm = new Matrix();
				Angle zRadians = z.ToBase().ToRendarioType() - tileLayer.Angle;
				rm.Rotate(zRadians.GetValue(AngleUnit.Degrees));

				// build the matrix to determine the corner points of the selection

				Matrix matrix = tileLayer.TransformHistory.Aggregate();
				Matrix invertedMatrix = matrix.Clone();
				invertedMatrix.Invert();
				Matrix rotMatrix = new Matrix();
				rotMatrix.Append(rm);
				rotMatrix.Append(invertedMatrix);

				// get the selected nodes, that is a rectangle of plus/minus size/2 around the center
				var pts = new Point[4];

				double left = args.Location.X - (args.Size.Width.RawValue / 2);
				double right = args.Location.X + (args.Size.Width.RawValue / 2);
				double bottom = args.Location.Y + (args.Size.Height.RawValue / 2);
				double top = args.Location.Y - (args.Size.Height.RawValue / 2);
				// rectangle corners in clockwise order
				pts[0] = new Point(left, top);
				pts[1] = new Point(left, bottom);
				pts[2] = new Point(right, bottom);
				pts[3] = new Point(right, top);
				// transform according to layer's rotation, then centered at field-of-view rotation/center-of-anchors,
				// to correct the layer's orignal rotation  anchors location.
				rotMatrix.Transform(pts);


				left = Math.Min(Math.Min(pts[0].X, pts[1].X), Math.Min(pts[2].X, pts[3].X));
				right = Math.Max(Math.Max(pts[0].X, pts[1].X), Math.Max(pts[2].X, pts[3].X));
				// Here top takes the largest Y and bottom the smallest, the reverse of
				// GetPyramidSelection, so after the flip below top is the smaller normalised
				// value.
				top = Math.Max(Math.Max(pts[0].Y, pts[1].Y), Math.Max(pts[2].Y, pts[3].Y));
				bottom = Math.Min(Math.Min(pts[0].Y, pts[1].Y), Math.Min(pts[2].Y, pts[3].Y));

				// translate points in x,y system meters to u,v in image xy system: 
				// translate each point from origin at layer's center to origin at layer's upper left.
				var size = tileLayer.GetVisibleBounds();
				// After normalisation 0 is the layer's left or top edge and 1 its right or bottom
				// edge.
				left = (left - size.Left.Meters) / size.Width.Meters;
				right = (right - size.Left.Meters) / size.Width.Meters;
				top = (size.Top.Meters - top) / size.Height.Meters;
				bottom = (size.Top.Meters - bottom) / size.Height.Meters;

				// Values at or beyond the 0..1 range on the far side mean the selection does not
				// reach the layer.
				if (right<= 0 || left >= 1 || top >= 1 || bottom <= 0)
				{
					// selection does not touch layer
					return null;
				}

				var tileLayerSelection = new TileLayerSelection()
				{
					Left = (float)left,
					Right = (float)right,
					Top = (float)top,
					Bottom = (float)bottom
				};
				// The total extent in tile widths is one tile plus the step for each further tile,
				// e.g. 10% overlap and 5 columns gives 1 + 0.9 × 4 = 4.6.
				double sizeX = (1 + 0.01 * (100 - tileLayer.OverlapHorizontal.RawValue) * (tileLayer.Columns - 1));
				double sizeY = (1 + 0.01 * (100 - tileLayer.OverlapVertical.RawValue) * (tileLayer.Rows - 1));
				left *= sizeX;
				right *= sizeX;
				top *= sizeY;
				bottom *= sizeY;

				// Dividing by the step gives tile indices; with the example, left 0.2 → 0.92 →
				// 1.02 gives column 1, and right 0.5 → 2.3 gives 5 − 2.3 / 0.9 ≈ 2.44, column 2.
				double minX = left / (0.01 * (100 - tileLayer.OverlapHorizontal.RawValue));
				double maxX = tileLayer.Columns - (sizeX - right) / (0.01 * (100 - tileLayer.OverlapHorizontal.RawValue));
				double minY = top / (0.01 * (100 - tileLayer.OverlapVertical.RawValue));
				double maxY = tileLayer.Rows - (sizeY - bottom) / (0.01 * (100 - tileLayer.OverlapVertical.RawValue));

				// Indices are truncated and clamped to the valid range 0 to count − 1.
				tileLayerSelection.MinColumn = Math.Min(Math.Max((int)minX, 0), (int)tileLayer.Columns - 1);
				tileLayerSelection.MaxColumn = Math.Min(Math.Max((int)maxX, 0), (int)tileLayer.Columns - 1);
				tileLayerSelection.MinRow = Math.Min(Math.Max((int)minY, 0), (int)tileLayer.Rows - 1);
				tileLayerSelection.MaxRow = Math.Min(Math.Max((int)maxY, 0), (int)tileLayer.Rows - 1);

				return tileLayerSelection;
			}
			return null;
		}

		/// <summary>
		/// Each assignment, null included, refreshes whether the save and stitch commands can run
		/// before the change is announced.
		/// </summary>
		public virtual AreaSelectionEventArgs AreaSelection
		{
			get
			{
				return areaSelection;
			}
			set
			{
				areaSelection = value;
				SaveSelectedImageRawCommand.SetCanExecute(CanSaveImage(areaSelection));
				StitchSelectionCommand.SetCanExecute(CanStitchSelection(areaSelection));
				OnPropertyChanged("AreaSelection");
			}
		}

		public ICommand AddAreaOfInterestCommand
		{
			get
			{
				if (addAreaOfInterestCommand == null)
				{
					addAreaOfInterestCommand = new RelayCommand(param => AddAreaOfInterest(AreaSelection));
				}
				return addAreaOfInterestCommand;
			}
		}

		/// <summary>
		/// The annotation uses the derotated centre and the unrotated size, with the viewer
		/// rotation added to its angle.
		/// </summary>
		private void AddAreaOfInterest(AreaSelectionEventArgs param)
		{
			NewAnnotation(param.DerotatedLocation, param.Size, param.ViewerRotation);
		}

		public bool AddAreaOfInterestEnabled
		{
			get { return addAreaOfInterestEnabled; }
			set
			{
				if (addAreaOfInterestEnabled != value)
				{
					addAreaOfInterestEnabled = value;
					OnPropertyChanged("AddAreaOfInterestEnabled");
				}
			}
		}

		public ICommand ZoomToSelectionCommand
		{
			get
			{
				if (zoomToSelectionCommand == null)
				{
					zoomToSelectionCommand = new RelayCommand(param => ZoomToSelection(AreaSelection));
				}
				return zoomToSelectionCommand;
			}
		}

		/// <summary>
		/// Zooms to the selection's centre and size; with a microscope, the angle is the stage
		/// rotation, or its default when absent, plus the viewer rotation.
		/// </summary>
		private void ZoomToSelection(AreaSelectionEventArgs param)
		{
			var fov = new FovRectangle(new PointLength(param.Location.X, param.Location.Y, LinearUnit.Meters),
				param.Size);
			if (PerseusApplication.ActiveMicroscopeManager != null)
			{
				fov.Angle = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault() +
							param.ViewerRotation.ToBase();

			}
			CurrentFieldOfView = fov;
		}

		public ICommand AddTilesCommand
		{
			get
			{
				if (addTilesCommand == null)
				{
					addTilesCommand = new RelayCommand(param => AddTiles(AreaSelection));
				}
				return addTilesCommand;
			}
		}

		private void AddTiles(AreaSelectionEventArgs param)
		{
			// The circumscribed size is passed as the drawn size, and the derotated location and
			// size serve rotation-capable tile managers.
			this.CreateLayer(param.Location, param.CircumSribedSize, false, param.DerotatedLocation, param.Size, param.ViewerRotation);
		}

		public bool AddTilesEnabled
		{
			get { return addTileEnabled; }
			set
			{
				if (addTileEnabled != value)
				{
					addTileEnabled = value;
					OnPropertyChanged("AddTilesEnabled");
				}
			}
		}



		#endregion  // commands

		#region properties

		public IImagePyramidProvider ImagePyramidProvider
		{
			get { return imagePyramidProvider; }
			set
			{
				if (imagePyramidProvider != value)
				{
					imagePyramidProvider = value;
					OnPropertyChanged("ImagePyramidProvider");
				}
			}
		}

		/// <summary>
		/// Any change also reloads the microscope FOV, since a new position moves the field the
		/// microscope shows.
		/// </summary>
		public SAL.Position CurrentStagePosition
		{
			get { return currentStagePosition; }
			set
			{
				if (currentStagePosition != value)
				{
					currentStagePosition = value;
					if (PerseusApplication.ActiveMicroscopeManager != null)
						MicroscopeFieldOfView = PerseusApplication.ActiveMicroscopeManager.CurrentFov;
					OnPropertyChanged("CurrentStagePosition");
				}
			}
		}

		public IFovRectangle MicroscopeFieldOfView
		{
			get { return microscopeFieldOfView; }
			set
			{
				if (!microscopeFieldOfView.Equals(value))
				{
					microscopeFieldOfView = value;
					OnPropertyChanged("MicroscopeFieldOfView");
				}
			}
		}

		/// <summary>
		/// Other code assigns this property to move the view; the view observes the change
		/// notifications.
		/// </summary>
		public IFovRectangle CurrentFieldOfView
		{
			get
			{
				return currentFieldOfView;
			}
			// Setting Empty first and notifying twice means the second notification always follows
			// a different value, even when the same rectangle is assigned again.
			set
			{
				//dirty hack, but works:
				currentFieldOfView = FovRectangle.Empty;
				OnPropertyChanged("CurrentFieldOfView");
				currentFieldOfView = value;
				OnPropertyChanged("CurrentFieldOfView");
			}
		}



		public FovRectangle ActualFieldOfView
		{
			get { return actualFieldOfView; }
			set
			{
				actualFieldOfView = value;
				OnPropertyChanged("ActualFieldOfView");
			}
		}

		/// <summary>
		/// Two nulls compare equal and one null never does; otherwise angles within 0.01 degrees
		/// count as equal.
		/// </summary>
		private bool EqualAngles(Angle left, Angle right)
		{
			if (left == null)
				return right == null;
			else if (right == null)
				return left == null;
			return Math.Abs(left.GetValue(AngleUnit.Degrees) - right.GetValue(AngleUnit.Degrees)) < 0.01;
		}

		public Angle ViewerRotation
		{
			get { return viewerRotation; }
			set
			{
				if (!EqualAngles(viewerRotation, value))
				{
					viewerRotation = value;
					OnPropertyChanged("ViewerRotation");
				}
			}
		}

		public Angle MinViewerRotation
		{
			get { return minViewerRotation; }
			private set
			{
				if (minViewerRotation != value)
				{
					minViewerRotation = value;
					OnPropertyChanged("MinViewerRotation");
				}
			}
		}

		public Angle MaxViewerRotation
		{
			get { return maxViewerRotation; }
			private set
			{
				if (maxViewerRotation != value)
				{
					maxViewerRotation = value;
					OnPropertyChanged("MaxViewerRotation");
				}
			}
		}

		public void SetViewerRotationLimits(Angle minRotation, Angle maxRotation)
		{
			MinViewerRotation = minRotation;
			MaxViewerRotation = maxRotation;
		}

		public Limits<SAL.Position>? StageLimits
		{
			get { return stageLimits; }
			set
			{
				// Nullable equality treats two nulls as equal, so repeated null assignments raise
				// nothing.
				if (!(stageLimits.Equals(value)))
				{
					stageLimits = value;
					OnPropertyChanged("StageLimits");
				}
			}
		}

		public Length StageDiameter
		{
			get { return stageDiameter; }
			set
			{
				if (stageDiameter != value)
				{
					stageDiameter = value;
					OnPropertyChanged("StageDiameter");
				}
			}
		}

		public Color CursorColor
		{
			get { return cursorColor; }
			set
			{
				if (cursorColor != value)
				{
					cursorColor = value;
					OnPropertyChanged("CursorColor");
				}

			}
		}


		public IServiceContainer ServiceContainer
		{
			get { return serviceContainer; }
			private set
			{
				serviceContainer = value;
			}
		}

		public IPluginContainer PluginContainer
		{
			get { return pluginContainer; }
			private set { pluginContainer = value; }
		}

		/// <summary>
		/// The perseus project this ViewModel is based on.
		/// </summary>
		public PerseusProject DataProject
		{
			get { return dataProject; }
			set
			{
				if (dataProject != value)
				{
					dataProject = value;
					OnPropertyChanged("DataProject");
				}
			}
		}

		/// <summary>
		/// The Data to display.
		/// </summary>
		public IList<ILayer> Data
		{
			get { return data; }
			set
			{
				if (data != value)
				{
					data = value;
					OnPropertyChanged("Data");
				}
			}
		}

		/// <summary>
		/// DirtyDataCounter rises even when the flag already holds the value, so each dirty event
		/// yields a fresh notification.
		/// </summary>
		public bool DataIsDirty
		{
			get { return dataIsDirty; }
			set
			{
				if (dataIsDirty != value)
				{
					dataIsDirty = value;
					OnPropertyChanged("DataIsDirty");
				}
				DirtyDataCounter++;
			}
		}

		public int DirtyDataCounter
		{
			get { return dirtyDataCounter; }
			set
			{
				if (dirtyDataCounter != value)
				{
					dirtyDataCounter = value;
					OnPropertyChanged("DirtyDataCounter");
				}
			}
		}

		public bool AnimationEnabled
		{
			get { return animationEnabled; }
			set
			{
				if (animationEnabled != value)
				{
					animationEnabled = value;
					OnPropertyChanged("AnimationEnabled");
				}
			}
		}

		/// <summary>
		/// Alignment tools are enabled for every mode except Off and Align.
		/// </summary>
		public AlignmentMode AlignmentMode
		{
			get { return alignmentMode; }
			set
			{
				if (alignmentMode != value)
				{
					alignmentMode = value;
					AlignmentEnabled = (alignmentMode != AlignmentMode.Off &&
										alignmentMode != AlignmentMode.Align);

					OnPropertyChanged("AlignmentMode");
				}
			}
		}

		public bool AlignmentEnabled
		{
			get { return alignmentEnabled; }
			private set
			{
				if (alignmentEnabled != value)
				{
					alignmentEnabled = value;
					OnPropertyChanged("AlignmentEnabled");
				}
			}
		}

		public bool AlignmentPoint1Enabled
		{
			get { return alignmentPoint1Enabled; }
			set
			{
				if (alignmentPoint1Enabled != value)
				{
					alignmentPoint1Enabled = value;
					OnPropertyChanged("AlignmentPoint1Enabled");
				}
			}
		}

		public bool AlignmentPoint2Enabled
		{
			get { return alignmentPoint2Enabled; }
			set
			{
				if (alignmentPoint2Enabled != value)
				{
					alignmentPoint2Enabled = value;
					OnPropertyChanged("AlignmentPoint2Enabled");
				}
			}
		}

		public bool AlignmentPoint3Enabled
		{
			get { return alignmentPoint3Enabled; }
			set
			{
				if (alignmentPoint3Enabled != value)
				{
					alignmentPoint3Enabled = value;
					OnPropertyChanged("AlignmentPoint3Enabled");
				}
			}
		}

		public Point AlignmentPoint1
		{
			get { return alignmentPoint1; }
			set
			{
				if (alignmentPoint1 != value)
				{
					alignmentPoint1 = value;
					OnPropertyChanged("AlignmentPoint1");
				}
			}
		}

		public Point AlignmentPoint2
		{
			get { return alignmentPoint2; }
			set
			{
				if (alignmentPoint2 != value)
				{
					alignmentPoint2 = value;
					OnPropertyChanged("AlignmentPoint2");
				}
			}
		}

		public Point AlignmentPoint3
		{
			get { return alignmentPoint3; }
			set
			{
				if (alignmentPoint3 != value)
				{
					alignmentPoint3 = value;
					OnPropertyChanged("AlignmentPoint3");
				}
			}
		}

		/// <summary>
		/// Choosing the active tool again raises nothing, except that the Ruler tool bumps
		/// RulerClearCounter.
		/// </summary>
		public ViewerTool CurrentTool
		{
			get { return currentTool; }
			set
			{
				if (currentTool != value)
				{
					currentTool = value;
					OnPropertyChanged("CurrentTool");
				}
				else
				{
					if (currentTool == ViewerTool.Ruler)
						RulerClearCounter++;
				}
			}
		}

		public int RulerClearCounter
		{
			get { return rulerClearCounter; }
			set
			{
				if (rulerClearCounter != value)
				{
					rulerClearCounter = value;
					OnPropertyChanged("RulerClearCounter");
				}
			}
		}
		#endregion // properties

		/// <summary>
		/// Pairs a visible layer with its pyramid selection so the save path can read pixel extents
		/// per layer.
		/// </summary>
		private class LayerSelection
		{
			public LayerSelection(IVisibleLayer layer, PyramidSelection pyramidSelection)
			{
				Layer = layer;
				PyramidSelection = pyramidSelection;
			}

			public IVisibleLayer Layer { get; private set; }
			public PyramidSelection PyramidSelection { get; private set; }
		}

	}


}
