/*
 * Drives a toolbox of map and stage actions by exposing bindable flags, labels and commands that
 * the view binds to. The constructor hooks lock, microscope, pyramid-busy, project, holder, job,
 * main-window and layout events, and nearly every handler funnels into UpdateState, which
 * recomputes most enable and visibility flags from the live application state. The CurrentLayer
 * and ViewerControlViewModel setters move their event subscriptions from the old object to the new
 * one before calling UpdateState, so the flags follow whichever layer and viewer are current.
 * Commands are created lazily on first read and forward to private methods that act on the current
 * tile layer, the stage, the viewer or the project. Three settings properties write each change
 * straight back to the configuration manager.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using System.Linq;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Types;

using Rendario.Logging;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.ViewModels
{
	/// <summary>
	/// View model whose state hangs off two pieces of shared context, the current layer and the
	/// attached viewer view model; any code that changes either should go through the property
	/// setters so subscriptions and flags stay in step.
	/// </summary>
	public class ActionToolBoxViewModel : ViewModelBase
	{
		/// <summary>
		/// Placeholder label used both as the initial tile set text and whenever UpdateState finds
		/// no tile layer, or finds holder alignment in progress.
		/// </summary>
		private const String NoTileSetText = "No tile set selected";

		private readonly IPerseusApplication perseusApplication;
		private readonly IProjectWatcher watcher;
		private readonly IJobDirector jobDirector;
		private readonly MainWindowViewModel mainWindowViewModel;
		private readonly ISystemLockService systemLockService;
		private readonly ILayerLockService layerLockService;

		/// <summary>
		/// Left non-readonly because it is filled lazily by the LicenseManager getter rather than
		/// in the constructor.
		/// </summary>
		private ILicenseManager licenseManager;

		private Boolean isStageMoving;
		private Boolean isPyramidManagerBusy;

		private ViewerControlViewModelBase viewerControlViewModel;

		private ILayer currentLayer;
		/// <summary>
		/// Plugin manager resolved for the current tile layer; it is null whenever the current
		/// layer is not a TileLayer, so UpdateState checks it before asking CanReacquireTiles or
		/// CanBeSparse.
		/// </summary>
		private ITileLayerManager currentTileLayerManager;

		private String currentTileSetText = NoTileSetText;
		private Boolean currentTileSetEnabled;

		private ICommand openCurrentTileCommand;
		private String openCurrentTileText;
		private Boolean openCurrentTileEnabled;

		private String statusMessage;

		private RelayCommand openCurrentTileLayerFolderCommand;
		private Boolean currentTileIsQueuedEnabled;
		private Boolean currentTileAcquireVisible;
		private Boolean currentTileReacquireVisible;
		/// <summary>
		/// Mirrors the Queued flag of the first selected tile only, even when several tiles are
		/// selected.
		/// </summary>
		private Boolean currentTileIsQueued;

		private Boolean canSnapGrid;
		private ICommand snapGridCommand;

		private Boolean canDriveStage;
		private ICommand driveStageCommand;

		private ICommand addTileHereCommand;
		private Boolean addTilesHereEnabled;
		/// <summary>
		/// Starts true, and the first UpdateState run in the constructor overwrites it from the
		/// SiteScan license and project presence.
		/// </summary>
		private Boolean canAddSite = true;

		private ICommand addSiteCommand;

		private RelayCommand goToMicoscopeFovCommand;
		
		private Boolean animationEnabled;
		
		private Boolean autostitchEnabled;

		private Boolean preferScanRotationForCreate;

		private RelayCommand centerViewCommand;

		private Boolean rotateToEnabled;
		private RelayCommand rotateToCommand;
		private ICommand resetViewCommand;

		private ICommand toggleGridLinesCommand;
		
		private RelayCommand globalAlignmentCommand;
		private RelayCommand holderAlignmentCommand;

		private ICommand launchLogViewerCommand;
		
		private Boolean newProjectEnabled;
		private RelayCommand newProjectCommand;

		private Boolean saveProjectEnabled;
		private RelayCommand saveProjectCommand;

		private ICommand toggleHideAllAnnotationsCommand;
		private Boolean hideAllAnnotations;
		private Boolean showLayerAnnotations;
		#region Constructor

		public ActionToolBoxViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainWindowViewModel)
		{
			systemLockService = perseusApplication.ServiceContainer.GetService<ISystemLockService>();
			this.perseusApplication = perseusApplication;

			layerLockService = perseusApplication.ServiceContainer.GetService<ILayerLockService>();

			// Lock changes only trigger a recomputation; the lock value itself is read again
			// inside UpdateState.
			systemLockService.IsLockedChanged += MicroscopeManager_IsLockedChanged;

			// The microscope manager can be absent at construction; in that case no connection or
			// stage-moving handlers are attached by this instance, and IsMicroscopeAvailable
			// reports false.
			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				perseusApplication.ActiveMicroscopeManager.IsConnectedChanged += this.MicroscopeManager_IsConnectedChanged;
				perseusApplication.ActiveMicroscopeManager.IsStageMovingChanged += this.ActiveMicroscopeManager_IsStageMovingChanged;
			}

			perseusApplication.ImagePyramidManager.IsBusyChanged += ImagePyramidManager_IsBusyChanged;

			// These three settings are read once into the backing fields through the setters;
			// after that the setters write any change back to the same configuration sections.
			AnimationEnabled = perseusApplication.ConfigurationManager.GetSettings<IViewerSettings>().AnimatePanAndZoom;
			AutostitchEnabled = perseusApplication.ConfigurationManager.GetSettings<IStitchingSettings>().Autostitch;
			PreferScanRotationForCreate = perseusApplication.ConfigurationManager.GetSettings<ITileLayerSettings>().PreferScanRotationForCreate;

			watcher = perseusApplication.ProjectWatcher;
			watcher.ProjectChanged += this.watcher_ProjectChanged;
			watcher.HolderChanged += this.watcher_HolderChanged;
			jobDirector = perseusApplication.JobDirector;
			// Job state changes (for example scanning starting or ending) affect
			// NotCurrentlyScanning-based flags, so they rerun UpdateState; the lambda is anonymous
			// and cannot be detached later.
			jobDirector.StateChanged += (sender, e) => Asynchronize(UpdateState);
			this.mainWindowViewModel = mainWindowViewModel;
			mainWindowViewModel.PropertyChanged += this.manWindowViewModel_PropertyChanged;

			var layoutService = perseusApplication.ServiceContainer.GetService<ILayoutService>();
			layoutService.PropertyChanged += this.layoutService_PropertyChanged;

			// Runs last because UpdateState reads mainWindowViewModel, the watcher-driven project
			// state and the services assigned above; any exception it raises is logged inside it
			// rather than thrown from the constructor.
			UpdateState();
		}

		void ImagePyramidManager_IsBusyChanged(object sender, EventArgs<Boolean> e)
		{
			// Copies the event payload straight into the property, which raises a change
			// notification only when the value differs.
			IsPyramidManagerBusy = e.Data;
		}

		#endregion

		#region Properties

		public ILicenseManager LicenseManager
		{
			get
			{
				//this is required to avoid recursion during startup.
				if (licenseManager == null)
				{
					// Resolved on first read and then cached; if the container returns null, the
					// lookup is simply tried again on the next read.
					licenseManager = perseusApplication.ServiceContainer.GetService<ILicenseManager>();
				}
				
				return licenseManager;
			}
		}

		private void ActiveMicroscopeManager_IsStageMovingChanged(object sender, EventArgs e)
		{
			// The event carries no value, so the handler schedules UpdateIsStageMoving to read the
			// current state from the manager.
			Asynchronize(this.UpdateIsStageMoving);
		}

		void UpdateIsStageMoving()
		{
			// Reads the live flag from the manager, so several queued calls all settle on the
			// latest state; the status text is cleared to null once the stage stops.
			Boolean isStageMoving = perseusApplication.ActiveMicroscopeManager.IsStageMoving;
			StatusMessage = isStageMoving ? "Stage moving..." : null;
			IsStageMoving = isStageMoving;
		}

		public Boolean IsStageMoving
		{
			get
			{
				return isStageMoving;
			}
			set
			{
				if (isStageMoving != value)
				{
					isStageMoving = value;
					OnPropertyChanged("IsStageMoving");
				}
			}
		}

		public Boolean IsPyramidManagerBusy
		{
			get
			{
				return isPyramidManagerBusy;
			}
			set
			{
				if (isPyramidManagerBusy != value)
				{
					isPyramidManagerBusy = value;
					OnPropertyChanged("IsPyramidManagerBusy");
				}
			}
		}

		#endregion

		#region Project Watcher Events

		/// <summary>
		/// Refreshes flags first, then centres the viewer on the new holder outline when both a
		/// holder and a viewer exist; a null holder only refreshes the flags.
		/// </summary>
		private void watcher_HolderChanged(object sender, HolderChangedEventArgs e)
		{
			UpdateState();

			if (e.Holder != null)
			{
				if (viewerControlViewModel != null)
				{
					viewerControlViewModel.CenterOn(e.Holder.HolderOutline);
				}
			}
		}

		private void watcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
		{
			// Clearing the layer runs the CurrentLayer setter, which unhooks every handler on the
			// old project's layer before the flags are recomputed.
			CurrentLayer = null;
			UpdateState();
		}

		void TileLayer_SelectedTilesChanged(object sender, EventArgs e)
		{
			Asynchronize(UpdateState);
		}

		void TileLayer_SelectedTilePropertyChanged(object sender, TilePropertyChangedEventArgs e)
		{
			Asynchronize(UpdateState);
		}

		#endregion

		#region LayoutService stuff
		private void layoutService_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ActualLayout")
				Asynchronize(UpdateState);
		}
		#endregion

		#region ViewerControlViewModel project watcher

		public ViewerControlViewModelBase ViewerControlViewModel
		{
			get
			{
				return viewerControlViewModel;
			}
			set
			{
				if (viewerControlViewModel != value)
				{
					if (viewerControlViewModel != null)
					{
						viewerControlViewModel.PropertyChanged -= this.viewerControlViewModel_PropertyChanged;
					}

					viewerControlViewModel = value;

					if (viewerControlViewModel != null)
					{
						viewerControlViewModel.PropertyChanged += this.viewerControlViewModel_PropertyChanged;
					}

					UpdateState();
				}
			}
		}

		void viewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The compared name is read by reflection from the ViewerControlViewModel type, so
			// only AlignmentMode changes cause a refresh; other viewer property changes are
			// ignored.
			if (e.PropertyName == typeof(ViewerControlViewModel).GetProperty("AlignmentMode").Name)
			{
				UpdateState();
			}
		}

		void manWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Both alignment-related main window properties feed UpdateState flags; this handler
			// calls UpdateState directly instead of going through Asynchronize.
			if (e.PropertyName == "HolderAlignmentInProgress")
			{
				UpdateState();
			}

			if (e.PropertyName == "ManualAdjustInProgress")
			{
				UpdateState();
			}
		}
		#endregion


		

		#region SystemLockService and MicroscopeConfiguration watcher

		private void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
		{
			Asynchronize(UpdateState);
		}

		private void MicroscopeManager_IsLockedChanged(object sender, EventArgs e)
		{
			Asynchronize(UpdateState);
		}

		#endregion

		#region Current project watcher

		public ILayer CurrentLayer
		{
			get
			{
				return currentLayer;
			}
			set
			{
				// Assigning the same layer again does nothing, so no duplicate subscriptions are
				// made; on a change the old layer's tile, property and lock handlers are removed
				// before the field is replaced.
				if (value != currentLayer)
				{
					//my old layer
					if (currentLayer is TileLayer)
					{
						(currentLayer as TileLayer).SelectedTilesChanged -= TileLayer_SelectedTilesChanged;
						(currentLayer as TileLayer).SelectedTilePropertyChanged -= TileLayer_SelectedTilePropertyChanged;
					}

					if (currentLayer != null)
					{
						// withdraw from listening to old layer events
						currentLayer.PropertyChanged -= CurrentLayer_PropertyChanged;
						// Lock state is tracked per layer through the lock service indexed by the
						// layer Guid, so the handler must be removed from the old Guid's entry
						// before switching.
						layerLockService[currentLayer.Guid].IsLockedChanged -= ActionToolBoxViewModel_IsLockedChanged;
					}

					currentLayer = value;

					//the new current layer
					if (currentLayer != null)
					{
						//subscribe to the appropriate events
						layerLockService[currentLayer.Guid].IsLockedChanged += ActionToolBoxViewModel_IsLockedChanged;
						currentLayer.PropertyChanged += CurrentLayer_PropertyChanged;
					}

					// Only tile layers get a plugin manager and selection events; any other layer
					// type, or null, clears the manager so later checks see null.
					if (currentLayer is TileLayer)
					{
						// The plugin container is queried with an adapter over the TileLayer
						// rather than the TileLayer itself.
						ITileLayer tileLayerAdapter = Adapters.CreateAdapter(currentLayer as TileLayer);
						ITileLayerManager tileLayerManager = perseusApplication.PluginContainer.GetTileLayerManager(tileLayerAdapter);
						CurrentTileLayerManager = tileLayerManager;

						(currentLayer as TileLayer).SelectedTilesChanged += TileLayer_SelectedTilesChanged;
						(currentLayer as TileLayer).SelectedTilePropertyChanged += TileLayer_SelectedTilePropertyChanged;
					}
					else
					{
						CurrentTileLayerManager = null;
					}

					UpdateState();
				}
			}
		}

		void CurrentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only the display name of a tile layer is tracked here, so renaming updates the label
			// without running the whole UpdateState.
			if (e.PropertyName == "DisplayName" && CurrentTileLayer != null)
			{
				Asynchronize(
					(Action)delegate
					{
						CurrentTileSetText = CurrentLayer.DisplayName;
					});
			}
		}

		private void ActionToolBoxViewModel_IsLockedChanged(object sender, LockChangedEventArgs e)
		{
			Asynchronize(UpdateState);
		}

		/// <summary>
		/// Plain storage with no change notification; it is read only from UpdateState, which
		/// already runs after the setter in CurrentLayer.
		/// </summary>
		protected ITileLayerManager CurrentTileLayerManager
		{
			get
			{
				return currentTileLayerManager;
			}
			set
			{
				currentTileLayerManager = value;
			}
		}

		/// <summary>
		/// Null whenever the current layer is missing or is not a TileLayer, which is how the
		/// tile-specific branch of UpdateState is skipped.
		/// </summary>
		TileLayer CurrentTileLayer
		{
			get
			{
				return currentLayer as TileLayer;
			}
		}

		/// <summary>
		/// Updates the state of the application.
		/// </summary>
		private void UpdateState()
		{
			// The whole recomputation sits in one try block: if any step throws, the exception is
			// logged and every flag after that step keeps its previous value until the next call.
			try
			{
				Boolean notCurrentlyScanning = perseusApplication.JobDirector.State == JobState.Idle;

				// True when the main window reports any alignment or the viewer is in any
				// alignment mode; e.g. viewer mode Holder with the main window idle still yields
				// true.
				Boolean isHolderOrManualAlignmentInProgress = (mainWindowViewModel.AlignmentInProgress || ((ViewerControlViewModel != null) && (ViewerControlViewModel.AlignmentMode != AlignmentMode.None)));

				Boolean manualAlignmentInProgress = mainWindowViewModel.AlignmentInProgress;

				var layoutService = perseusApplication.ServiceContainer.GetService<ILayoutService>();
				// Fine alignment is detected by comparing the active layout with the layout
				// service's fine alignment layout instance.
				Boolean isFineAlignment = layoutService.ActualLayout == layoutService.FineAlignmentLayout;

				// Narrower than the flag above: only a holder alignment, reported by either the
				// main window or the viewer's AlignmentMode.
				Boolean isHolderAlignmentInProgress = (mainWindowViewModel.HolderAlignmentInProgress || (ViewerControlViewModel != null && ViewerControlViewModel.AlignmentMode == AlignmentMode.Holder));

				Boolean isManualAdjustInProgress = mainWindowViewModel.ManualAdjustInProgress;

				Boolean microscopeIsAvailable = IsMicroscopeAvailable();

				GoToMicroscopeFovCommand.SetCanExecute(microscopeIsAvailable && !manualAlignmentInProgress);
				// A lock only counts while the microscope is connected; a disconnected microscope
				// gives systemLocked false.
				Boolean systemLocked = microscopeIsAvailable && systemLockService.IsLocked;
				bool holderAlignmentInProgress = mainWindowViewModel.HolderAlignmentInProgress;
				// Example: connected, locked, no holder alignment and manual adjust active gives
				// true; the same state without manual adjust gives false, and a disconnected
				// microscope always gives false.
				CanDriveStage = microscopeIsAvailable && ((!systemLocked && !holderAlignmentInProgress) || isManualAdjustInProgress);

				RotateToEnabled = ((ViewerControlViewModel != null) && (CurrentLayer is IVisibleLayer));
				RotateToCommand.SetCanExecute((ViewerControlViewModel != null) && (CurrentLayer is IVisibleLayer));

				var currentHolderAcquisition = perseusApplication.PluginContainer.GetCurrentService<IHolderAcquisition>();
				// The && chain short-circuits, so the CurrentProject null test is reached before
				// the Holder test at the end; with no project the Holder is never dereferenced.
				HolderAlignmentCommand.SetCanExecute(
						(currentHolderAcquisition != null && currentHolderAcquisition.CanAlign) &&
					microscopeIsAvailable && !systemLocked &&
                    LicenseManager.IsLicensed(LicensingOption.ShowHolderAlignment) &&
					(perseusApplication.ProjectManager.CurrentProject != null) && !isHolderOrManualAlignmentInProgress && !isHolderAlignmentInProgress && !manualAlignmentInProgress && !isFineAlignment
					&& (perseusApplication.ProjectManager.CurrentProject.Holder == null || perseusApplication.ProjectManager.CurrentProject.Holder.HasFiducials));

				// CanCenterView is computed on read and raises no notification, so its result is
				// pushed into the command here.
				CenterViewCommand.SetCanExecute(CanCenterView);

				GlobalAlignmentCommand.SetCanExecute(
					LicenseManager.IsLicensed(LicensingOption.ShowHolderAlignment) &&
					(perseusApplication.ProjectManager.CurrentProject != null)
					&& !isHolderOrManualAlignmentInProgress
					&& !isHolderAlignmentInProgress
					&& !isFineAlignment
					&& notCurrentlyScanning);

				// Adding tiles needs the MosaicScan license and an open project, and is blocked
				// only during holder alignment, not other alignments.
				AddTilesHereEnabled = LicenseManager.IsLicensed(LicensingOption.MosaicScan) && !isHolderAlignmentInProgress && perseusApplication.ProjectManager.CurrentProject != null;

				CanAddSite = LicenseManager.IsLicensed(LicensingOption.SiteScan) && perseusApplication.ProjectManager.CurrentProject != null;

				NewProjectEnabled = notCurrentlyScanning && !isHolderOrManualAlignmentInProgress;
				SaveProjectEnabled = notCurrentlyScanning;

				// Labels and the tile set flag are reset to defaults on every run, then
				// overwritten below only when a tile layer is current.
				OpenCurrentTileText = "No tile selected";
				CurrentTileSetText = NoTileSetText;
				CurrentTileSetEnabled = false;

				if (CurrentTileLayer != null && !mainWindowViewModel.HolderAlignmentInProgress)
				{
					CurrentTileSetText = CurrentTileLayer.DisplayName;
					CurrentTileSetEnabled = true;

					// Every selection check tests hasSelection first, and && stops there, so
					// selTiles[0] is read only when at least one tile is selected.
					var selTiles = CurrentTileLayer.GetSelectedTiles();
					var hasSelection = selTiles.Count > 0;

					OpenCurrentTileLayerFolderCommand.SetCanExecute(CheckTileLayerPath(CurrentTileLayer));
					// The image name is requested for the reference channel, the display plane and
					// the last time frame, e.g. TimeFrames 3 gives index 2; OpenCurrentTile uses
					// the same arguments.
					OpenCurrentTileEnabled = hasSelection && selTiles[0].Acquired && !String.IsNullOrEmpty(selTiles[0].GetImageFilename(CurrentTileLayer.ReferenceChannelIndex, CurrentTileLayer.DisplayPlane, CurrentTileLayer.TimeFrames - 1));
					InternalSetCurrentTileIsQueued(hasSelection && selTiles[0].Queued);
					CurrentTileAcquireVisible = hasSelection && !selTiles[0].Acquired;
					// Reacquire shows only for an acquired first tile whose layer manager exists
					// and reports reacquisition as possible.
					CurrentTileReacquireVisible = hasSelection && selTiles[0].Acquired && CurrentTileLayerManager != null && CurrentTileLayerManager.CanReacquireTiles(Adapters.CreateAdapter(CurrentTileLayer));

					if (hasSelection)
					{
						if (selTiles.Count > 1)
						{
							// With three tiles selected the label becomes "(3) Tiles".
							OpenCurrentTileText = String.Format("({0}) Tiles", selTiles.Count);
						}
						else
						{
							// Row and column are zero-based, so row 0, column 4 is shown as "Tile
							// 1,5".
							OpenCurrentTileText = String.Format("Tile {0},{1}", selTiles[0].Row + 1, selTiles[0].Column + 1);
						}
					}

					Boolean currentTileLayerLocked = layerLockService[CurrentTileLayer.Guid].IsLocked;
					// The queued toggle needs a selection, an unlocked layer with Write
					// permission, a layer that is not a MIP layer, and a plugin manager that
					// allows sparse layers.
					CurrentTileIsQueuedEnabled = hasSelection && !currentTileLayerLocked && CurrentTileLayer.Permissions.HasFlag(LayerPermission.Write) && !CurrentTileLayer.IsMIPLayer && CurrentTileLayerManager != null && CurrentTileLayerManager.CanBeSparse(Adapters.CreateAdapter(CurrentTileLayer));

					// Snapping moves the layer origin, so it is offered only while no tile of the
					// layer has been acquired and the microscope is connected.
					CanSnapGrid = hasSelection && !CurrentTileLayer.HasAcquiredTiles && microscopeIsAvailable;
				}
				else
				{
					// Without a tile layer every tile-specific action is turned off; the labels
					// were already reset above.
					OpenCurrentTileLayerFolderCommand.SetCanExecute(false);
					OpenCurrentTileEnabled = false;
					CurrentTileIsQueuedEnabled = false;
					CurrentTileAcquireVisible = false;
					CurrentTileReacquireVisible = false;
					CanSnapGrid = false;
				}


			}
			catch (Exception ex)
			{
				Log.WriteException("Exception in ActionToolBoxViewModel.UpdateState", "InternalError", "ActionToolBoxViewModel", ex);
			}

			return;
		}

		private Boolean IsMicroscopeAvailable()
		{
			// Available means a microscope manager exists and reports itself connected.
			return (perseusApplication.ActiveMicroscopeManager != null && perseusApplication.ActiveMicroscopeManager.IsConnected);
		}

		#endregion

		#region Layer actions

		public String CurrentTileSetText
		{
			get
			{
				return currentTileSetText;
			}
			set
			{
				if (currentTileSetText != value)
				{
					currentTileSetText = value;
					OnPropertyChanged("CurrentTileSetText");
				}
			}
		}

		public Boolean CurrentTileSetEnabled
		{
			get
			{
				return currentTileSetEnabled;
			}
			set
			{
				if (currentTileSetEnabled != value)
				{
					currentTileSetEnabled = value;
					OnPropertyChanged("CurrentTileSetEnabled");
				}
			}
		}

		private void OpenCurrentTile()
		{
			try
			{
				// Each acquired tile in the selection is opened by passing its full path to
				// Process.Start; unacquired tiles are skipped, and the first failure stops the
				// rest and shows the error message.
				foreach (TileData tile in CurrentTileLayer.GetSelectedTiles())
				{
					if (tile.Acquired)
					{
						String imageFilename = CurrentTileLayer.GetFullTileName(perseusApplication.ProjectManager.CurrentProject.FileSystemLocation, tile.GetImageFilename(CurrentTileLayer.ReferenceChannelIndex, CurrentTileLayer.DisplayPlane, CurrentTileLayer.TimeFrames - 1));

						Process.Start(imageFilename);
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Error trying to open tile image", "InternalError", "ActionToolBoxViewModel", ex);

				ShowMessage(ex.Message, "Failed to open tile", ShowMessageButtons.Ok, ShowMessageImage.Error);
			}
		}

		public ICommand OpenCurrentTileCommand
		{
			get
			{
				if (openCurrentTileCommand == null)
				{
					openCurrentTileCommand = new RelayCommand((param) => { OpenCurrentTile(); });
				}

				return openCurrentTileCommand;
			}
		}

		public String OpenCurrentTileText
		{
			get
			{
				return openCurrentTileText;
			}
			set
			{
				if (openCurrentTileText != value)
				{
					openCurrentTileText = value;
					OnPropertyChanged("OpenCurrentTileText");
				}
			}
		}
		public Boolean OpenCurrentTileEnabled
		{
			get
			{
				return openCurrentTileEnabled;
			}
			set
			{
				if (openCurrentTileEnabled != value)
				{
					openCurrentTileEnabled = value;
					OnPropertyChanged("OpenCurrentTileEnabled");
				}
			}
		}

		public String StatusMessage
		{
			get
			{
				return statusMessage;
			}
			private set
			{
				// Unlike the other properties, this one raises a change notification on every
				// assignment, even when the text is unchanged.
				statusMessage = value;
				this.OnPropertyChanged("StatusMessage");
			}
		}

		private void OpenCurrentTileLayerFolder()
		{
			try
			{
				// With no tile layer, or a tiles folder that does not exist, the command does
				// nothing and shows no message.
				if (CurrentTileLayer != null)
				{
					String tilesLocation = CurrentTileLayer.GetTilesLocation(perseusApplication.ProjectManager.CurrentProject.FileSystemLocation);

					if (Directory.Exists(tilesLocation))
					{
						Process.Start(new ProcessStartInfo()
						{
							FileName = tilesLocation,
							UseShellExecute = true,
							Verb = "open"
						});
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Error trying to open tile layer folder", "InternalError", "ActionToolBoxViewModel", ex);

				ShowMessage(ex.Message, "Failed to open tile layer folder", ShowMessageButtons.Ok, ShowMessageImage.Error);
			}
		}

		private Boolean CheckTileLayerPath(TileLayer tileLayer)
		{
			// Resolves the tiles folder against the current project location and reports whether
			// it exists; UpdateState uses the result to enable the open-folder command.
			String tilesLocation = CurrentTileLayer.GetTilesLocation(perseusApplication.ProjectManager.CurrentProject.FileSystemLocation);

			return Directory.Exists(tilesLocation);
		}

		public RelayCommand OpenCurrentTileLayerFolderCommand
		{
			get
			{
				if (openCurrentTileLayerFolderCommand == null)
				{
					openCurrentTileLayerFolderCommand = new RelayCommand((param) => { OpenCurrentTileLayerFolder(); });
				}

				return openCurrentTileLayerFolderCommand;
			}
		}

		public Boolean CurrentTileIsQueuedEnabled
		{
			get
			{
				return currentTileIsQueuedEnabled;
			}
			set
			{
				if (currentTileIsQueuedEnabled != value)
				{
					currentTileIsQueuedEnabled = value;
					OnPropertyChanged("CurrentTileIsQueuedEnabled");
				}
			}
		}

		public Boolean CurrentTileAcquireVisible
		{
			get
			{
				return currentTileAcquireVisible;
			}
			set
			{
				if (currentTileAcquireVisible != value)
				{
					currentTileAcquireVisible = value;
					OnPropertyChanged("CurrentTileAcquireVisible");
				}
			}
		}

		public Boolean CurrentTileReacquireVisible
		{
			get
			{
				return currentTileReacquireVisible;
			}
			set
			{
				if (currentTileReacquireVisible != value)
				{
					currentTileReacquireVisible = value;
					OnPropertyChanged("CurrentTileReacquireVisible");
				}
			}
		}

		//internal use to resolve the tri-state that a tile may have for isqueued
		private void InternalSetCurrentTileIsQueued(Boolean value)
		{
			// Changes only the field and its notification, leaving the tiles untouched, so
			// UpdateState can mirror the first tile without writing back into the layer.
			if (currentTileIsQueued != value)
			{
				currentTileIsQueued = value;
				OnPropertyChanged("CurrentTileIsQueued");
			}
		}

		public Boolean CurrentTileIsQueued
		{
			get
			{
				return currentTileIsQueued;
			}
			set
			{
				// Assignments are ignored while the toggle is disabled; otherwise every selected
				// tile gets the same value, not only the first.
				if (CurrentTileIsQueuedEnabled)
				{
					currentTileIsQueued = value;

					try
					{
						// Tile updates are suspended around the loop and the finally block
						// re-enables them even if setting a tile throws.
						CurrentTileLayer.SuspendTileUpdates = true;

						foreach (TileData tile in CurrentTileLayer.GetSelectedTiles())
						{
							tile.Queued = value;
						}
					}
					finally
					{
						CurrentTileLayer.SuspendTileUpdates = false;
					}

					OnPropertyChanged("CurrentTileIsQueued");
				}
			}
		}

		public Boolean CanSnapGrid
		{
			get
			{
				return canSnapGrid;
			}
			private set
			{
				if (canSnapGrid != value)
				{
					canSnapGrid = value;
					OnPropertyChanged("CanSnapGrid");
				}
			}
		}

		public Boolean SnapGridVisible
		{
			get
			{
				// Visibility depends on the MosaicScan license only; whether snapping is possible
				// right now is CanSnapGrid.
				return LicenseManager.IsLicensed(LicensingOption.MosaicScan);
			}
		}

		public ICommand SnapGridCommand
		{
			get
			{
				if (snapGridCommand == null)
				{
					// The command parameter is cast to String before parsing, so a non-string
					// parameter throws InvalidCastException.
					snapGridCommand = new RelayCommand((param) => { SnapGrid(ParseCommandParameter((String)param)); });
				}

				return snapGridCommand;
			}
		}

		public void SnapGrid(Rendario.Types.PointD position)
		{
			//snap it
			Point[] offSet = {new Point()
			                 	{
			                 		// The offset is the current stage position minus the clicked
			                 		// position, both in meters; e.g. stage (0.010, 0.020) and
			                 		// click (0.008, 0.020) give (0.002, 0).
			                 		X =
			                 			perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.X.Value.Meters -
			                 			position.X,
			                 		Y =
			                 			perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.Y.Value
			                 				.Meters -
			                 			position.Y
			                 	}};
	
			Log.Write("Offsetting layer: " + offSet[0], LogSeverity.Debug, "Notification", "ActionToolBoxViewModel");

			// The offset is rotated by the stage angle minus the layer origin angle; with stage R
			// 90 and origin R 0, (0.002, 0) becomes about (0, 0.002). Matrix.Transform rewrites
			// the points in place, which is why the offset is held in an array.
			Matrix matrix = new Matrix();

			Double r = 0;

			// A stage without a rotation axis reports R as null, which is treated as 0 degrees.
			if (perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R != null)
			{
				r = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.Value.Degrees;
			}

			matrix.Rotate(r - CurrentTileLayer.Origin.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));
			matrix.Transform(offSet);

			// A fresh position is built and assigned so that the Origin setter runs; only X and Y
			// are shifted, rotation, Z and the tilt values are copied unchanged.
			Rendario.Applications.SAL.Position newOrigin = new Rendario.Applications.SAL.Position
			                          	{
			                          		AT = CurrentTileLayer.Origin.AT,
			                          		BT = CurrentTileLayer.Origin.BT,
			                          		R = CurrentTileLayer.Origin.R,
			                          		X = CurrentTileLayer.Origin.X,
			                          		Y = CurrentTileLayer.Origin.Y,
			                          		Z = CurrentTileLayer.Origin.Z,
			                          	};

			newOrigin.X = newOrigin.X + new Rendario.Common.Quantities.Length(offSet[0].X);
			newOrigin.Y = newOrigin.Y + new Rendario.Common.Quantities.Length(offSet[0].Y);

			CurrentTileLayer.Origin = newOrigin;
		}

		public Boolean CanDriveStage
		{
			get
			{
				return canDriveStage;
			}
			private set
			{
				if (canDriveStage != value)
				{
					canDriveStage = value;
					OnPropertyChanged("CanDriveStage");
				}
			}
		}

		public ICommand DriveStageCommand
		{
			get
			{
				if (driveStageCommand == null)
				{
					driveStageCommand = new RelayCommand((param) => { DriveStage(ParseCommandParameter((String)param)); });
				}

				return driveStageCommand;
			}
		}

		public void DriveStage(Rendario.Types.PointD position)
		{
			//Drive the stage to the new position.
			Position newStagePosition = new Position(Length.FromMeters(position.X), Length.FromMeters(position.Y));
			// The clicked point is taken as meters and only X and Y are given; the move is
			// requested through MoveToAsync with this view model passed as the caller.
			perseusApplication.ActiveMicroscopeManager.MoveToAsync(this, newStagePosition);
		}

		public ICommand AddTilesHereCommand
		{
			get
			{
				if (addTileHereCommand == null)
				{
					addTileHereCommand = new RelayCommand((param) => { AddTilesHere(ParseCommandParameter((String)param)); });
				}

				return addTileHereCommand;
			}
		}

		private void AddTilesHere(Rendario.Types.PointD stagePoint)
		{
			// The parsed point is passed on as a meter-based length point; creating the layer is
			// left to the layer control view model.
			mainWindowViewModel.LayerControlViewModel.AddTileLayer(new Rendario.Types.PointLength(stagePoint.X, stagePoint.Y, Rendario.Types.LinearUnit.Meters));
		}

		public Boolean AddTilesHereEnabled
		{
			get
			{
				return addTilesHereEnabled;
			}
			set
			{
				if (addTilesHereEnabled != value)
				{
					addTilesHereEnabled = value;
					OnPropertyChanged("AddTilesHereEnabled");
				}
			}
		}

		public Boolean CanAddSite
		{
			get { return canAddSite; }
			private set
			{
				if (canAddSite != value)
				{
					canAddSite = value;
					OnPropertyChanged("CanAddSite");
				}
			}
		}

		public ICommand AddSiteCommand
		{
			get
			{
				if (addSiteCommand == null)
				{
					addSiteCommand = new RelayCommand((param) => { AddSite(ParseCommandParameter((String)param)); });
				}

				return addSiteCommand;
			}
		}

		private void AddSite(Rendario.Types.PointD param)
		{
			// A new annotation is created at the clicked point with an empty size, via the viewer
			// view model.
			viewerControlViewModel.NewAnnotation(param, Rendario.Types.SizeLength.Empty, null);
		}

		public RelayCommand GoToMicroscopeFovCommand
		{
			get
			{
				if (goToMicoscopeFovCommand == null)
				{
					goToMicoscopeFovCommand = new RelayCommand((param) => { GoToMicroscopeFov(); });
				}

				return goToMicoscopeFovCommand;
			}
		}

		public void GoToMicroscopeFov()
		{
			// Forwards to the viewer, which uses the microscope field of view; the command is
			// enabled only while the microscope is available and no alignment runs.
			viewerControlViewModel.GoToMicoscopeFov();
		}

		public Boolean AnimationEnabled
		{
			get
			{
				return animationEnabled;
			}
			set
			{
				if (animationEnabled != value)
				{
					animationEnabled = value;
					// Each change is written to the viewer settings immediately, so the stored
					// setting follows this toggle.
					perseusApplication.ConfigurationManager.GetSettings<IViewerSettings>().AnimatePanAndZoom = value;
					OnPropertyChanged("AnimationEnabled");
				}
			}
		}

		public Boolean AutostitchEnabled
		{
			get
			{
				return autostitchEnabled;
			}
			set
			{
				if (autostitchEnabled != value)
				{
					autostitchEnabled = value;
					// Each change is written to the stitching settings immediately.
					perseusApplication.ConfigurationManager.GetSettings<IStitchingSettings>().Autostitch = value;
					OnPropertyChanged("AutostitchEnabled");
				}
			}
		}

		public Boolean AutostitchPossible
		{
			get
			{
				// Autostitch can be switched only with the StitchingManager license, while
				// AutostitchVisible depends on MosaicScan, so the toggle can be visible yet not
				// possible.
				return LicenseManager.IsLicensed(LicensingOption.StitchingManager);
			}
		}

		public Boolean AutostitchVisible
		{
			get
			{
				return LicenseManager.IsLicensed(LicensingOption.MosaicScan);
			}
		}

		public Boolean PreferScanRotationForCreate
		{
			get
			{
				return preferScanRotationForCreate;
			}
			set
			{
				if (preferScanRotationForCreate != value)
				{
					preferScanRotationForCreate = value;
					// Each change is written to the tile layer settings immediately.
					perseusApplication.ConfigurationManager.GetSettings<ITileLayerSettings>().PreferScanRotationForCreate = value;
					OnPropertyChanged("PreferScanRotationForCreate");
				}
			}
		}

		public RelayCommand CenterViewCommand
		{
			get
			{
				if (centerViewCommand == null)
				{
					centerViewCommand = new RelayCommand((param) => { CenterView(); });
				}

				return centerViewCommand;
			}
		}

		public Boolean CanCenterView
		{
			get
			{
				// Recomputed on each read: a visible current layer and an attached viewer are both
				// required.
				return ((CurrentLayer is IVisibleLayer) && (ViewerControlViewModel != null));
			}
		}

		private void CenterView()
		{
			// Checked again at execution because the layer or viewer may have changed since the
			// command was last enabled.
			if (CanCenterView)
			{
				ViewerControlViewModel.CenterOn((IVisibleLayer)CurrentLayer);
			}
		}

		public Boolean RotateToEnabled
		{
			get
			{
				return rotateToEnabled;
			}
			set
			{
				if (rotateToEnabled != value)
				{
					rotateToEnabled = value;
					OnPropertyChanged("RotateToEnabled");
				}
			}
		}

		public RelayCommand RotateToCommand
		{
			get
			{
				if (rotateToCommand == null)
				{
					rotateToCommand = new RelayCommand((param) => { RotateToLayer(); });
				}

				return rotateToCommand;
			}
		}

		public void RotateToLayer()
		{
			// Uses the flag set by UpdateState, which requires a viewer and a visible current
			// layer.
			if (RotateToEnabled)
			{
				ViewerControlViewModel.RotateTo((IVisibleLayer)CurrentLayer);
			}
		}

		public ICommand ResetViewCommand
		{
			get
			{
				if (resetViewCommand == null)
				{
					resetViewCommand = new RelayCommand((param) => { ResetView(); });
				}

				return resetViewCommand;
			}
		}

		public Boolean CanResetView
		{
			get
			{
				return (ViewerControlViewModel != null);
			}
		}

		private void ResetView()
		{
			if (CanResetView)
			{
				// Resetting shows the whole stage and needs only an attached viewer.
				ViewerControlViewModel.ShowFullStage();
			}
		}

		public ICommand ToggleGridLinesCommand
		{
			get
			{
				if (toggleGridLinesCommand == null)
				{
					toggleGridLinesCommand = new RelayCommand((param) => { ToggleGridLines(); });
				}

				return toggleGridLinesCommand;
			}
		}

		private void ToggleGridLines()
		{
			// Grid lines exist only on tile layers; for any other layer, or none, the command does
			// nothing.
			var layer = CurrentLayer as TileLayer;
			if (layer != null)
			{
				layer.ShowGridLines = !layer.ShowGridLines;
			}
		}

		public RelayCommand GlobalAlignmentCommand
		{
			get
			{
				if (globalAlignmentCommand == null)
				{
					globalAlignmentCommand = new RelayCommand((param) => { GlobalAlignment(); });
				}

				return globalAlignmentCommand;
			}
		}

		private void GlobalAlignment()
		{
			// Alignment itself is handled by whoever listens to this request; this view model only
			// raises it.
			OnRequestGlobalAlignment();
		}

		public RelayCommand HolderAlignmentCommand
		{
			get
			{
				if (holderAlignmentCommand == null)
				{
					holderAlignmentCommand = new RelayCommand((param) => { HolderAlignment(); });
				}

				return holderAlignmentCommand;
			}
		}

		private void HolderAlignment()
		{
			// With no holder set, a holder selection is requested first, then the holder is
			// checked again because the selection may leave it null, in which case nothing more
			// happens.
			if (perseusApplication.ProjectManager.CurrentProject.Holder == null)
			{
				OnRequestHolderSelection();
			}

			if (perseusApplication.ProjectManager.CurrentProject.Holder == null)
			{
				return;
			}

			var holderAcquisition = perseusApplication.PluginContainer.GetCurrentService<IHolderAcquisition>();

			// Holder alignment needs a plugin service implementing IHolderAcquisition; without one
			// the user is told and the method stops.
			if (holderAcquisition == null)
			{
				ShowMessage("Cannot use holder alignment. The current plugin does not support holder alignments.", "Holder alignment", ShowMessageButtons.Ok, ShowMessageImage.Info);
				return;
			}

			string errorText;
			// The holder reports whether it supports alignment and may supply its own reason,
			// which replaces the generic text when not null.
			bool alignmentSupported = this.perseusApplication.ProjectManager.CurrentProject.Holder.GetAlignmentSupported(out errorText);

			if (perseusApplication.ProjectManager.CurrentProject.Holder != null && alignmentSupported == false)
			{
				ShowMessage("Cannot use holder alignment. " + (errorText ?? "The current plugin does not support this holder type."), "Holder alignment", ShowMessageButtons.Ok, ShowMessageImage.Info);
				return;
			}

			// Alignment is shown only for a holder with fiducials; a holder without them ends
			// silently here.
			if (perseusApplication.ProjectManager.CurrentProject.Holder != null && perseusApplication.ProjectManager.CurrentProject.Holder.HasFiducials)
			{
				OnShowHolderAlignment(this);
			}
		}

		public ICommand LaunchLogViewerCommand
		{
			get
			{
				if (launchLogViewerCommand == null)
				{
					launchLogViewerCommand = new RelayCommand((param) => { LaunchLogViewer(); });
				}

				return launchLogViewerCommand;
			}
		}

		private void LaunchLogViewer()
		{
			try
			{
				// The log folder, the file pattern and the viewer executable all come from
				// appSettings.
				string baseDir = ConfigurationManager.AppSettings["LogDir"];
				DirectoryInfo dirInfo = new DirectoryInfo(baseDir);

				var logFiles = "";
				foreach (FileInfo fileInfo in dirInfo.GetFiles(ConfigurationManager.AppSettings["LogPattern"]))
				{
					// Each matching file is appended as a quoted full path preceded by a space,
					// e.g. two files give ` "…\a.log" "…\b.log"`, so paths with spaces stay single
					// arguments.
					logFiles = logFiles + " \"" + fileInfo.FullName + "\"";
				}

				// The viewer is started with the folder of the executing assembly as its working
				// directory.
				string workingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				var viewer = new Process()
				{
					StartInfo =
				   {
					   WorkingDirectory = workingDir,
					   FileName = ConfigurationManager.AppSettings["LogViewerExeFilename"], 
					   Arguments = logFiles
				   }
				};
				viewer.Start();
			}
			catch (Exception ex)
			{
				Log.WriteException("Error launching Log Viewer", "InternalError", "ActionToolBoxViewModel", ex);

				// Unlike the other error handlers, the full exception text is shown rather than
				// just its message.
				ShowMessage(ex.ToString(), "Error Launching Log Viewer", ShowMessageButtons.Ok, ShowMessageImage.Error);
			}
		}

		public Boolean NewProjectEnabled
		{
			get
			{
				return newProjectEnabled;
			}
			private set
			{
				if (newProjectEnabled != value)
				{
					newProjectEnabled = value;
					OnPropertyChanged("NewProjectEnabled");
				}
			}
		}


		public RelayCommand NewProjectCommand
		{
			get
			{
				if (newProjectCommand == null)
				{
					newProjectCommand = new RelayCommand((param) => { NewProject(); });
				}

				return newProjectCommand;
			}
		}

		private void NewProject()
		{
			// The new-project request carries the main window's project history view model for
			// whoever shows the dialog.
			OnRequestShowNewProject(mainWindowViewModel.ProjectHistoryViewModel);
		}

		public Boolean SaveProjectEnabled
		{
			get
			{
				return saveProjectEnabled;
			}
			private set
			{
				if (saveProjectEnabled != value)
				{
					saveProjectEnabled = value;
					OnPropertyChanged("SaveProjectEnabled");
				}
			}
		}

		public RelayCommand SaveProjectCommand
		{
			get
			{
				if (saveProjectCommand == null)
				{
					saveProjectCommand = new RelayCommand((param) => { SaveProject(); });
				}

				return saveProjectCommand;
			}
		}

		private void SaveProject()
		{
			// Saving goes straight to the project manager; SaveProjectEnabled only blocks it while
			// a job is not idle.
			perseusApplication.ProjectManager.SaveProject(false);
		}

		public ICommand ToggleHideAllAnnotationsCommand
		{
			get
			{
				if(toggleHideAllAnnotationsCommand == null)
				{
					toggleHideAllAnnotationsCommand = new RelayCommand((param) => ToggleHideAllAnnotations());
				}

				return toggleHideAllAnnotationsCommand;
			}
		}

		private void ToggleHideAllAnnotations()
		{
			// Flips the flag through the property so bound views receive the change notification.
			HideAllAnnotations = !HideAllAnnotations;
		}

		public Boolean HideAllAnnotations
		{
			get
			{
				return hideAllAnnotations;
			}
			set
			{
				if (hideAllAnnotations != value)
				{
					hideAllAnnotations = value;
					OnPropertyChanged("HideAllAnnotations");
				}
			}
		}

		/// <summary>
		/// Plain notifying flag for the view; UpdateState never sets it.
		/// </summary>
		public Boolean ShowLayerAnnotations
	{
		get
		{
			return showLayerAnnotations;
		}
		set
		{
			if (showLayerAnnotations != value)
			{
				showLayerAnnotations = value;
				OnPropertyChanged("ShowLayerAnnotations");
			}
		}

	}
	}
		#endregion

}
