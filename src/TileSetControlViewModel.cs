/*
 * Drives the tile-layer control panel. It tracks the currently selected tile layer, fills the
 * basic and advanced tabs and the toolbar with plugin controls that can serve that layer, and
 * keeps a StitchEnabled flag that a generated Stitch button binds to. Its constructor subscribes
 * to selection, layer-added, tile-change, stitching-service and system-lock events. Lock changes
 * are debounced through a 200 ms timer whose callback hands UpdateState to Asynchronize. Stitch
 * picks a plane and calls OnRequestAlignTiles; EnqueueForStitching shows the stitching options
 * dialog and queues StitchJob objects on the job director, starting the director when the queue
 * was empty. The output format, extension and location chosen in that dialog are kept as defaults
 * for later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;
using Rendario.Types;
using System.Configuration;
using System.Windows.Controls;
using System.Windows.Data;
using System.Timers;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.ViewModels;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.ViewModels
{
      public class TileSetControlViewModel : ViewModelBase
      {
            #region Fields

            private readonly IPerseusApplication application;
            private readonly IProjectWatcher watcher;
            private readonly ISystemLockService systemLockService;
            private readonly ISelectionServiceHandler selectionServiceHandler;
            private readonly IUIPluginContainer uiPluginContainer;
            /// <summary>
            /// Controls whose PluginGuid equals this value serve as a fallback when no control has
            /// been chosen for the basic tab.
            /// </summary>
            private readonly Guid offlineGuid;

            /// <summary>
            /// A System.Timers.Timer, so Elapsed is raised on a thread-pool thread.
            /// </summary>
            private Timer debounceTimer;

            private ILicenseManager licenseManager;

            private TileLayer currentTileLayer;
            private int selectedTabIndex;
            private object basicTabContent;
            private object advancedTabContent;
            /// <summary>
            /// Starts as an empty list so a binding has something to show before any layer is
            /// selected.
            /// </summary>
            private IList<Object> toolbarItems = new List<Object>();

            public MultiChannelCorrelationViewModel MultiChannelCorrelationViewModel { get; set; }
            public JobTasksViewModel JobTasksViewModel { get; set; }


            #endregion

            #region Commands

            private ICommand stitchCommand;

            #endregion

            #region Construction

            public TileSetControlViewModel(IPerseusApplication application, MultiChannelCorrelationViewModel multiChannelCorrelationViewModel, JobTasksViewModel jobTasksViewModel)
            {
                  this.application = application;
                  // Guid.Parse throws when the OfflinePluginGuid setting is missing or malformed,
                  // and construction then fails.
                  this.offlineGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);

                  this.systemLockService = application.ServiceContainer.GetService<ISystemLockService>();
                  this.selectionServiceHandler = application.ServiceContainer.GetService<ISelectionServiceHandler>();
                  this.uiPluginContainer = application.ServiceContainer.GetService<IUIPluginContainer>();

                  this.selectionServiceHandler.CurrentLayerChanged += new EventHandler(selectionServiceHandler_CurrentLayerChanged);
                  ILayersManagerService layersManagerService = application.ServiceContainer.GetService<ILayersManagerService>();
                  layersManagerService.LayerAdded += new EventHandler<LayerEventArgs>(layersManagerService_LayerAdded);

                  // Single-shot: with AutoReset false each Start yields at most one Elapsed.
                  this.debounceTimer = new Timer(200.0);
                  this.debounceTimer.AutoReset = false;
                  this.debounceTimer.Elapsed += new ElapsedEventHandler(debounceTimer_Elapsed);

                  this.MultiChannelCorrelationViewModel = multiChannelCorrelationViewModel;
                  this.JobTasksViewModel = jobTasksViewModel;

                  this.watcher = application.ProjectWatcher;
                  this.watcher.TileChanged += new EventHandler<TileChangedEventArgs>(watcher_TileChanged);

                  StitchingService stitchingService = application.ServiceContainer.GetService<StitchingService>();
                  stitchingService.InitiateStitchingRequest += new EventHandler<InitiateStitchingEventArgs>(stitchingService_InitiateStitchingRequest);
                  stitchingService.IsReadyToStitchRequest += new EventHandler<IsReadyToStitchEventArgs>(stitchingService_IsReadyToStitchRequest);

                  this.systemLockService.IsLockedChanged += new EventHandler(systemLockService_IsLockedChanged);
            }

            void layersManagerService_LayerAdded(object sender, LayerEventArgs e)
            {
                if (e.Layer is ITileLayer)
                {
                    // A newly added tile layer switches the panel back to the basic tab; the
                    // change goes through Asynchronize, like the timer's UpdateState.
                    Asynchronize(() => { this.SelectedTabIndex = 0; });
                }
            }

            public ILicenseManager LicenseManager
            {
                get
                {
                    // Resolved from the service container on first use and cached.
                    if (licenseManager == null)
                    {
                        licenseManager = application.ServiceContainer.GetService<ILicenseManager>();
                    }

                    return licenseManager;
                }
            }

            private void stitchingService_IsReadyToStitchRequest(object sender, IsReadyToStitchEventArgs e)
            {
                // Answers the stitching service synchronously by filling the event args with the
                // same rules that drive StitchEnabled.
                e.IsReadyToStitch = DetermineStitchEnabled(e.TileLayer);
            }

            private void stitchingService_InitiateStitchingRequest(object sender, InitiateStitchingEventArgs e)
            {
                // A request from the stitching service goes through the same Stitch path as the
                // toolbar button.
                this.Stitch(e.TileLayer);
            }

            /// <summary>
            /// Runs on a thread-pool thread, not on the UI thread, so the update is passed to the UI
            /// thread, where the layer and its tiles change.
            /// </summary>
            private void debounceTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
                debounceTimer.Stop();
                Asynchronize(UpdateState);
            }

            /// <summary>
            /// Restarting the timer pushes Elapsed back each time. Example: lock changes at 0, 100
            /// and 150 ms lead to a single UpdateState at about 350 ms.
            /// </summary>
            public void Debounce()
            {
                debounceTimer.Stop();
                debounceTimer.Start();
            }

            private void systemLockService_IsLockedChanged(object sender, EventArgs e)
            {
                Debounce();
            }

            private void selectionServiceHandler_CurrentLayerChanged(object sender, EventArgs args)
            {
                // A selected layer that is not a TileLayer becomes null through the as cast, which
                // clears the tabs and toolbar.
                CurrentTileLayer = selectionServiceHandler.CurrentLayer as TileLayer;
            }

            private void watcher_TileChanged(object sender, TileChangedEventArgs e)
            {
                // Only changes to RegistrationDetails on tiles of the current layer, compared by
                // reference, cause a recomputation.
                if (e.TileData.TileLayer == CurrentTileLayer &&
                    e.PropertyName == "RegistrationDetails")
                {
                    this.StitchEnabled = DetermineStitchEnabled(CurrentTileLayer);
                }
            }

            #endregion

            #region Methods

            /// <summary>
            /// Without a current layer StitchEnabled keeps its previous value.
            /// </summary>
            public void UpdateState()
            {
                if (CurrentTileLayer != null)
                {
                    this.StitchEnabled = DetermineStitchEnabled(CurrentTileLayer);
                }
            }

            /// <summary>
            /// True only when a tile layer manager plugin exists for the layer and reports that it
            /// supports stitching.
            /// </summary>
            private bool DetermindeStitchingSupported(TileLayer tileLayer)
            {
                ITileLayer tileLayerAdapter = Adapters.CreateAdapter(tileLayer);
                ITileLayerManager tileLayerManager = application.PluginContainer.GetTileLayerManager(tileLayerAdapter);
                if (tileLayerManager == null)
                {
                    return false;
                }
                else
                {
                    return tileLayerManager.IsStitchingSupported(tileLayerAdapter);
                }
            }

            /// <summary>
            /// The rules are checked in order: a stitching licence, acquired tiles with no
            /// acquisition lock, no current job of the director on this layer, and registration of
            /// every acquired tile that has a reference image.
            /// </summary>
            private bool DetermineStitchEnabled(TileLayer tileLayer)
            {
                if (!LicenseManager.IsLicensed(LicensingOption.StitchingJob))
                {
                    return false;
                }

                // Any later check can only turn this result to false; none of them turns it back
                // to true.
                bool result = tileLayer.HasAcquiredTiles && !tileLayer.IsLockedByAcquisition();

                if (result)
                {
                    IJobDirector director = application.ServiceContainer.GetService<IJobDirector>();
                    ITileLayerJob currentJob = director.CurrentJob as ITileLayerJob;

                    // The director's current job is matched to the layer by Guid, so a job that is
                    // running on this layer blocks stitching it again.
                    if (currentJob != null && currentJob.TileLayerGuid == tileLayer.Guid)
                    {
                        return false;
                    }

                    foreach (TileData tileData in tileLayer.Tiles)
                    {
                        // A tile blocks stitching only when it is acquired, has a reference image
                        // file for the reference channel and plane in the last time frame, and is
                        // not registered. When ReferencePlane is negative no tile blocks, and the
                        // result stays true.
                        if (tileData.Acquired && tileLayer.ReferencePlane >= 0 &&
                            !string.IsNullOrEmpty(tileData.GetImageFilename(tileLayer.ReferenceChannelIndex, tileLayer.ReferencePlane, tileLayer.TimeFrames - 1)) &&
                            !tileData.RegistrationDetails.IsRegistered)
                        {
                            result = false;
                            break;
                        }
                    }
                }

                return result;
            }

            #endregion

            #region Properties

            public TileLayer CurrentTileLayer
            {
                  get
                  {
                        return currentTileLayer;
                  }
                  private set
                  {
                        // Compares references, so selecting the same layer again does not rebuild
                        // the tabs.
                        if (currentTileLayer != value)
                        {
                              currentTileLayer = value;
                              OnPropertyChanged("CurrentTileLayer");
                              // The tab contents are rebuilt before the tab index is reset and the
                              // stitch state is recomputed for the new layer.
                              UpdateTabContents();

                              // Select basic tab.
                              this.SelectedTabIndex = 0;
                              this.UpdateState();
                        }
                  }
            }
            
            public int SelectedTabIndex
            {
                  get
                  {
                        return this.selectedTabIndex;
                  }
                  set
                  {
                        if (this.selectedTabIndex != value)
                        {
                              this.selectedTabIndex = value;
                              OnPropertyChanged("SelectedTabIndex");
                        }
                  }
            }

            public object BasicTabContent
            {
                  get
                  {
                        return basicTabContent;
                  }
                  private set
                  {
                        if (basicTabContent != value)
                        {
                              basicTabContent = value;
                              OnPropertyChanged("BasicTabContent");
                        }
                  }
            }

            public object AdvancedTabContent
            {
                  get
                  {
                        return advancedTabContent;
                  }
                  private set
                  {
                        if (advancedTabContent != value)
                        {
                              advancedTabContent = value;
                              OnPropertyChanged("AdvancedTabContent");
                        }
                  }
            }

            /// <summary>
            /// The list is replaced as a whole rather than changed in place, so the setter raises
            /// the change notification.
            /// </summary>
            public IList<Object> ToolbarItems
            {
                  get { return toolbarItems; }
                  private set
                  {
                        if (toolbarItems != value)
                        {
                              toolbarItems = value;
                              OnPropertyChanged("ToolbarItems");
                        }
                  }
            }

            public ICommand StitchCommand
            {
                  get
                  {
                        if (stitchCommand == null)
                              stitchCommand = new RelayCommand((param) => StitchFromCommand());
                        return stitchCommand;
                  }
            }


            private bool stitchEnabled;
            public bool StitchEnabled
            {
                  get
                  {
                        return stitchEnabled;
                  }
                  set
                  {
                        if (stitchEnabled != value)
                        {
                              stitchEnabled = value;
                              OnPropertyChanged("StitchEnabled");
                        }
                  }
            }

            /// <summary>
            /// Defaults to the project as the stitching target; EnqueueForStitching updates it from
            /// the dialog's choice and uses it as the next default.
            /// </summary>
            private bool stitchToProject = true;

            /// <summary>
            /// Remembered between EnqueueForStitching calls to pre-fill the next dialog.
            /// </summary>
            public string CurrentOutputLocation { get; set; }
            public string CurrentOutputFileExtension { get; set; }
            public ImageFormat CurrentOutputFormat { get; set; }
            private bool StitchToProject
            {
                get { return stitchToProject; }
                set { stitchToProject = value; }
            }

            public string DisplayName
            {
                get
                {
                    return CurrentTileLayer == null ? null : CurrentTileLayer.DisplayName;
                }
            }
            #endregion

            #region Methods

            private bool IsOffline(Guid guid)
            {
                return guid == offlineGuid;
            }

            /// <summary>
            /// Clearing first means a layer with no matching controls shows empty tabs and a
            /// toolbar without plugin items. In each loop a control qualifies if it can serve the
            /// layer or, while no basic content has been chosen, belongs to the offline plugin. A
            /// later qualifying control overwrites an earlier one, so the last match fills each
            /// tab.
            /// </summary>
            private void UpdateTabContents()
            {
                  BasicTabContent = null;
                  AdvancedTabContent = null;
                  this.ToolbarItems = new List<Object>();

                  if (CurrentTileLayer != null)
                  {
                        ITileLayer tileLayer = Adapters.CreateAdapter(CurrentTileLayer);
                        IList<ITileLayerEditControl> editControls = uiPluginContainer.GetControlInterfaces<ITileLayerEditControl>();
                        foreach (ITileLayerEditControl control in editControls)
                        {
                              // Example: if the offline plugin is listed first and a serving
                              // plugin second, the offline control fills the tab first and the
                              // serving control then replaces it.
                              if (control.CanServe(tileLayer) || (BasicTabContent == null && IsOffline(control.PluginGuid)))
                              {
                                    BasicTabContent = control.Control;
                              }
                        }

                        IList<IAdvancedAcquisitionParametersControl> advancedControls = uiPluginContainer.GetControlInterfaces<IAdvancedAcquisitionParametersControl>();
                        foreach (IAdvancedAcquisitionParametersControl control in advancedControls)
                        {
                              if (control.CanServe(tileLayer) || (BasicTabContent == null && IsOffline(control.PluginGuid)))
                              {
                                    AdvancedTabContent = control.Control;
                              }
                        }

                        List<Object> items = new List<Object>();
                        IList<ITileLayerToolbarControl> toolbarControls = uiPluginContainer.GetControlInterfaces<ITileLayerToolbarControl>();
                        foreach (ITileLayerToolbarControl control in toolbarControls)
                        {
                              if (control.CanServe(tileLayer) || (BasicTabContent == null && IsOffline(control.PluginGuid)))
                              {
                                    items.Add(new ToolbarItemHolder(control.Control));
                              }
                        }

                        // The Stitch button is built here, and its IsEnabled is bound to this
                        // instance's StitchEnabled, so it follows each recomputation.
                        if (DetermindeStitchingSupported(CurrentTileLayer))
                        {
                            Binding binding = new Binding("StitchEnabled");
                            binding.Source = this;
                            var stitchButton = new Button {DataContext = this, Command = StitchCommand, Content = "Stitch"};
                            stitchButton.SetBinding(Button.IsEnabledProperty, binding);
                            items.Add(new ToolbarItemHolder(stitchButton));
                        }

                        // Assigned only after the list is complete, so bound views receive a
                        // single change.
                        this.ToolbarItems = items;
                  }
            }

            public void StitchFromCommand()
            {
                this.Stitch(this.CurrentTileLayer);
            }

            
            /// <summary>
            /// Asks for a plane when the layer has several, then requests alignment. Any exception,
            /// including a missing licence, is logged and shown to the user. Without a layer
            /// nothing happens.
            /// </summary>
            public void Stitch(TileLayer tileLayer)
            {
                if (tileLayer == null)
                {
                    return;
                }

                try
                {
                    if (!LicenseManager.IsLicensed(LicensingOption.StitchingJob))
                    {
                        throw new NotSupportedException("Stitching is not licensed");
                    }

                    // Holds a zero-based plane index, while the dialog uses one-based numbers: a
                    // DisplayPlane of 2 is shown as 3, and a confirmed 3 becomes 2.
                    int zIndex;
                    bool useAllPlanes = false;
                    if (tileLayer != null && tileLayer.Planes > 1)
                    {
                        Length planeSpacing = tileLayer.PlaneSpacing;
                        Length firstPlaneDistance = tileLayer.FirstPlaneDistance;
                        int numPlanes = tileLayer.Planes;
                        ZPlaneSelectViewModel zPlaneSelectViewModel = new ZPlaneSelectViewModel(tileLayer, numPlanes, firstPlaneDistance, planeSpacing);
                        zPlaneSelectViewModel.ZIndex = tileLayer.DisplayPlane + 1;
                        // Using all planes is offered only when the layer's planes are aligned
                        // together.
                        zPlaneSelectViewModel.UseAllPlanesIsVisible = 
                            !tileLayer.PlanesUnaligned;
                        PromptResult result = ShowZPlaneSelectDialog(zPlaneSelectViewModel);
                        if (result != PromptResult.Ok)
                        {
                             // User canceled.
                             return;
                        }
                        zIndex = zPlaneSelectViewModel.ZIndex - 1;

                        if (tileLayer.PlanesUnaligned)
                        {
                            if (zIndex != tileLayer.ReferencePlane)
                            {
                                // For independently aligned planes the chosen plane becomes the
                                // layer's reference plane.
                                tileLayer.ReferencePlane = zIndex;
                            }
                            // all planes are independently aligned - so only
                            // align the selected plane
                            useAllPlanes = false;
                        }
                        else
                        {
                            useAllPlanes = zPlaneSelectViewModel.UseAllPlanes;
                        }
                    }
                    else
                    {
                        // A single-plane layer uses plane 0, which also becomes the reference
                        // plane.
                        zIndex = 0;

                        if (zIndex != tileLayer.ReferencePlane)
                        {
                            tileLayer.ReferencePlane = zIndex;
                        }
                    }

                    // No tile selection is passed, and useAllPlanes can be true only for aligned
                    // planes that the user opted into.
                    OnRequestAlignTiles(tileLayer, zIndex, null, useAllPlanes);
                }
                catch (Exception excp)
                {
                    Log.WriteException(string.Format("Exception thrown while stitching tile Layer '{0}'.", tileLayer.DisplayName), EventId.InternalError.ToString(), "TileSetControlViewModel", excp);
                    ShowMessage(excp.Message, string.Format("Error when stitching tile Layer '{0}'.", tileLayer.DisplayName), ShowMessageButtons.Ok, ShowMessageImage.Error, null);
                }
            }

            /// <summary>
            /// Computes the default target names, shows the stitching options dialog and, on Ok,
            /// queues one StitchJob, or one per plane, always for the last time frame.
            /// </summary>
            public void EnqueueForStitching(TileLayer tileLayer, int planeIndex, TileLayerSelection tileLayerSelection, bool useAllPlanes)
            {
                PerseusProject project = application.ProjectManager.CurrentProject;

                LayerGroup owner = project.FindOwnerGroup(tileLayer);
                string displayName = tileLayer.DisplayName + " (stitched)";
                // The default layer name, such as "Scan (stitched)", is made unique within the
                // owning group and mapped to a path inside the project folder.
                displayName = project.GetUniqueLayerName(owner, displayName, true, null /* Not renaming a layer. */);
                string projectLayerLocation = PerseusProject.GetProjectFileSystemPath(owner, displayName);
                string defaultFilename = Path.Combine(project.FileSystemLocation, projectLayerLocation);

                string resultFilename;
                string displayCandidate;
                string outputLocation;
                // For file output an unused base name is searched by prefix match. Example: if
                // anything starting with "Scan (stitched)" exists in the folder, "Scan (stitched)
                // (2)" is tried next, then "(3)", and so on.
                if (!StitchToProject)
                {
                    // Massive hack to provide file extension when saving to file option is not available
                    if (this.CurrentOutputFileExtension == null)
                    {
                        // An empty extension keeps the concatenation in the dialog's initial
                        // filename from adding anything.
                        this.CurrentOutputFileExtension = "";
                    }

                    if (this.CurrentOutputLocation == null)
                    {
                        // Without a remembered location, the file search falls back to the project
                        // folder.
                        outputLocation = application.ProjectManager.CurrentProject.FileSystemLocation;
                    }
                    else
                    {
                        outputLocation = this.CurrentOutputLocation;
                    }

                    displayCandidate = tileLayer.DisplayName + " (stitched)";
                    int fileNumber = 1;
                    while (Directory.GetDirectories(outputLocation, displayCandidate + "*").Length > 0 || Directory.GetFiles(outputLocation, displayCandidate + "*.*", SearchOption.TopDirectoryOnly).Length > 0)
                    {
                        fileNumber++;
                        displayCandidate = tileLayer.DisplayName + " (stitched)" + " (" + fileNumber + ")";
                    }

                    resultFilename = Path.Combine(outputLocation, displayCandidate);
                }
                else
                {
                    // Project output resets the remembered format and extension.
                    this.CurrentOutputFormat = ImageFormat.Unknown;
                    this.CurrentOutputFileExtension = "";
                    
                    resultFilename = defaultFilename;
                    displayCandidate = displayName;
                }

                // The initial filename is the chosen base path plus the remembered extension.
                StitchingOptionsViewModel stitchingOptions = new StitchingOptionsViewModel(tileLayer.ChannelDefinitions.Count, this.StitchToProject, this.CurrentOutputFormat, displayCandidate, resultFilename + this.CurrentOutputFileExtension)
                {
                    AvailableImageFormats = this.application.StitchManager.GetSupportedOutputImageFormats(tileLayer), 
                    DefaultFilename = defaultFilename
                };
                var result = ShowStitchingOptions(stitchingOptions);

                if (result == PromptResult.Ok)
                {
                    StitchToProject = stitchingOptions.StitchToProject;

                    var projectFileSystemLocation = this.application.ProjectManager.CurrentProject.FileSystemLocation;

                    string filePath;
                    string locationPath;
                    // File output remembers the chosen format, extension and folder for the next
                    // call; otherwise the job writes to the default project path.
                    if (stitchingOptions.StitchToFile == true)
                    {
                        filePath = stitchingOptions.Filename;
                        locationPath = Path.GetDirectoryName(filePath);
                        this.CurrentOutputFormat = stitchingOptions.ImageFormat;
                        this.CurrentOutputFileExtension = Path.GetExtension(filePath);
                        this.CurrentOutputLocation = locationPath;
                    }
                    else
                    {
                        filePath = defaultFilename;
                        locationPath = Path.GetDirectoryName(filePath);
                        this.CurrentOutputFormat = ImageFormat.Unknown;
                        this.CurrentOutputFileExtension = "";
                    }

                    // Captured before any job is queued, so Start is called only when these jobs
                    // are the first in the queue.
                    bool shouldStart = application.JobDirector.QueuedJobs.Count == 0;

                    if (useAllPlanes)
                    {
                        if (stitchingOptions.StitchToProject == true)
                        {
                            // Plane index -1 requests all planes in one job that is imported into
                            // the project as a pyramid.
                            StitchJob stitchJob = new StitchJob(tileLayer, -1, tileLayer.TimeFrames - 1, tileLayerSelection, projectFileSystemLocation, filePath, stitchingOptions.CropImage, stitchingOptions.BlendTiles);
                            stitchJob.Flattened = false;
                            stitchJob.ImportPyramidToProject = true;

                            // When importing the pyramid into the project us the highest resolution images available, otherwise we see artifacts.
                            stitchJob.ImageFormat = ImageFormat.Unknown;
                            this.application.JobDirector.QueueJob(stitchJob);
                        }
                        else
                        {
                            // write out individual planes
                            string fileName = Path.GetFileNameWithoutExtension(filePath);
                            // Writes one file per plane. Example: a chosen "out.tif" with
                            // extension ".tif" gives "out-004.tif" for plane 4.
                            for (int planeIdx = 0; planeIdx < tileLayer.Planes; ++planeIdx)
                            {
                                string pFilename = string.Format("{0}-{1:D3}{2}", fileName, planeIdx, this.CurrentOutputFileExtension);
                                StitchJob stitchJob = new StitchJob(tileLayer, planeIdx, tileLayer.TimeFrames - 1, tileLayerSelection, projectFileSystemLocation, Path.Combine(locationPath, pFilename), stitchingOptions.CropImage, stitchingOptions.BlendTiles);
                                if (stitchingOptions.StitchToProject)
                                {
                                    stitchJob.Flattened = false;
                                }
                                else
                                {
                                    stitchJob.Flattened = stitchingOptions.Flattened;
                                }
                                stitchJob.ImportPyramidToProject = false;

                                // When importing the pyramid into the project us the highest resolution images available, otherwise we see artifacts.
                                if (stitchingOptions.TargetImagePixelWidthSet)
                                {
                                    // A target width is applied only when the user set one in the
                                    // dialog.
                                    stitchJob.TargetImagePixelWidth = stitchingOptions.TargetImagePixelWidth;
                                }
                                stitchJob.ImageFormat = this.CurrentOutputFormat;
                                this.application.JobDirector.QueueJob(stitchJob);
                            }
                        }
                    }
                    else
                    {
                        // Stitches only the plane passed in as planeIndex.
                        StitchJob stitchJob = new StitchJob(tileLayer, planeIndex, tileLayer.TimeFrames - 1, tileLayerSelection, projectFileSystemLocation, filePath, stitchingOptions.CropImage, stitchingOptions.BlendTiles);
                        if (stitchingOptions.StitchToProject)
                        {
                            stitchJob.Flattened = false;
                        }
                        else
                        {
                            stitchJob.Flattened = stitchingOptions.Flattened;
                        }
                        stitchJob.ImportPyramidToProject = stitchingOptions.StitchToProject;

                        // When importing the pyramid into the project us the highest resolution images available, otherwise we see artifacts.
                        if (!stitchJob.ImportPyramidToProject && stitchingOptions.TargetImagePixelWidthSet)
                        {
                            stitchJob.TargetImagePixelWidth = stitchingOptions.TargetImagePixelWidth;
                        }
                        stitchJob.ImageFormat = this.CurrentOutputFormat;
                        this.application.JobDirector.QueueJob(stitchJob);
                    }

                    if (shouldStart)
                    {
                         this.application.JobDirector.Start();
                    }
                    // Recomputes StitchEnabled now that new jobs are queued.
                    UpdateState();
                }
            }

            #endregion
      }

    /// <summary>
    /// Wraps a control before it is added to ToolbarItems; the Stitch button is wrapped the same
    /// way.
    /// </summary>
    class ToolbarItemHolder
    {

        #region Construction

        public ToolbarItemHolder(Object item)
        {
            Item = item;
        }

        #endregion

        #region Properties

        public Object Item { get; private set; }

        #endregion
    }
}
