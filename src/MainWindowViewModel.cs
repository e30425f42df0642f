/*
 * Acts as the root view model of the main window. The constructor creates the application object,
 * builds the child view models exposed below, wires them to each other and subscribes to project,
 * job, stitching, pyramid, holder and microscope events. The child view models mostly reach each
 * other through this instance, and its PropertyChanged handlers pass the selected layer, the
 * current tool and the animation flag between them. When the window has loaded, MainWindowLoaded
 * runs the licence, system-requirement and data-folder checks and then offers a project to open.
 * Event handlers turn background events into dialogs, and the bindable properties below raise
 * change notifications for the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RENDARIO.Applications.Common.Utils;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Rendario.Logging;
using Rendario.Stitching.Types;
using ImageLayerBase = Rendario.Applications.Perseus.Project.ImageLayerBase;
using Perseus = Rendario.Applications.Perseus;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Implements IDisposable, but Dispose only forwards to the z-stack browser view model; the
    /// other child view models are not disposed here.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private readonly ILayoutService layoutService;

        /// <summary>
        /// True when the active microscope manager reports the model name "Offline". In
        /// MainWindowLoaded it decides whether an empty project history opens the import dialog
        /// instead of the new-project dialog.
        /// </summary>
        private bool offlineMode;
        /// <summary>
        /// Filled lazily by the LicenseManager property from the service container the first time
        /// it is read.
        /// </summary>
        private ILicenseManager licenseManager;
        /// <summary>
        /// Holds the dialog between the load-begin and load-end events and is null otherwise; the
        /// progress and activity handlers check for null before updating it.
        /// </summary>
        private IProgressDialog loadProgressDialog;
        /// <summary>
        /// Created only for saves that are not quiet; the save-end handler closes it under the same
        /// condition, so both events must agree on Quietly.
        /// </summary>
        private IWorkingDialog saveWorkDialog;
        /// <summary>
        /// Created by the delete-begin handler; the delete progress and delete end handlers use the
        /// instance stored here, so they depend on begin having run first.
        /// </summary>
        private IProgressDialog deleteProgressDialog;
        private IMessageService messageService;
        /// <summary>
        /// Object shown in the range-edit panel. When it is a ChannelCorrelationViewModel, its
        /// IsSelected flag tracks whether it is the current one (see the property setter).
        /// </summary>
        private object currentRangeEditViewModel;
        /// <summary>
        /// Layer-type specific editor shown next to the layers, chosen in
        /// LayerControlViewModel_PropertyChanged whenever the current layer changes.
        /// </summary>
        private ViewModelBase controlViewModel;
        private JobTasksViewModel jobTasksViewModel;
        
        /// <summary>
        /// Starts as the configured Title setting alone; UpdateWindowTitle later replaces it with
        /// the title, application version and project name.
        /// </summary>
        private string windowTitle = ConfigurationManager.AppSettings["Title"];
        private bool microscopeConnected;
        private MicroscopeConnectionState microscopeConnectionState;
        /// <summary>
        /// The view binds to this one instance; UpdateMicroscopeManagerStatusList clears and
        /// refills it rather than replacing it, so bindings stay attached to the same collection.
        /// </summary>
        private ObservableCollection<MicroscopeMessage> microscopeManagerStatusList = new ObservableCollection<MicroscopeMessage>();
        private ICommand mainWindowLoadedCommand;
        /// <summary>
        /// Path relative to the application base directory; when the setting is missing or empty,
        /// ShowHelpCommand is disabled in the constructor.
        /// </summary>
        private string userGuideFilePath;
        private RelayCommand showHelpCommand;
        private ICommand detachMicroscopeControlsCommand;
        private ICommand attachMicroscopeControlsCommand;
        private ICommand showTemplatesCommand;
        /// <summary>
        /// These progress flags are bindable and are set by the alignment view models that receive
        /// this instance. Each setter raises a notification only when the value actually changes.
        /// </summary>
        private bool alignmentInProgress;
        private bool holderAlignmentInProgress;
        private bool manualAdjustInProgress;
        /// <summary>
        /// Computed once in the constructor from the screen DPI and the virtual screen height.
        /// </summary>
        private double mainTabControlHeight;
        private double layerControlHeight;
        /// <summary>
        /// Backing field for LastWindowPosition; the setter also writes changes into the user
        /// interface settings.
        /// </summary>
        private Point lastWindowPosition;

        /// <summary>
        /// Builds the whole view model graph in a fixed order. The application is created and
        /// initialized first; if initialization asks for a restart, the process exits with code
        /// 1610 before any UI view models exist. The child view models that follow take earlier
        /// ones as constructor arguments, so their order cannot be changed freely. Event
        /// subscriptions and the initial microscope state come last.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Diagnostics.Process.Start", Justification = "Does not need to be disposed")]
        public MainWindowViewModel()
        {
            // A missing setting falls back to "false"; a value that bool.Parse cannot read throws
            // here and stops construction.
            ViewModelBase.UseTopMostDialogs = bool.Parse(ConfigurationManager.AppSettings["UseTopMostDialogs"] ?? "false");
            // A Graphics for the desktop handle (IntPtr.Zero) gives the system horizontal DPI. The
            // using block disposes it once the heights are set.
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                var dpi = g.DpiX;
                
                // Set viewer viewer and layers view heights to fit in the screen with other UI elements
                MainTabControlHeight = dpi > 96.0 ? 364 : 464;
                // Above 96 DPI the tab control gets 364 and the layer control gets the virtual
                // screen height minus 702; otherwise 464 and minus 820. Example: a 1080-pixel-high
                // screen at 96 DPI gives 1080 - 820 = 260, and at 120 DPI gives 1080 - 702 = 378.
                // VirtualScreenHeight covers the combined area of all monitors.
                LayerControlHeight = SystemParameters.VirtualScreenHeight - (dpi > 96.0 ? 702 : 820);

                // Ensure the layer control is always somewhat usable
                if (LayerControlHeight < 200.0)
                {
                    // Example: a 900-pixel-high screen at 96 DPI gives 900 - 820 = 80, which is
                    // raised here to 200.
                    LayerControlHeight = 200.0;
                }
            }

            // The range-edit show and hide events only toggle the panel's visibility through
            // WindowVisibilityViewModel.
            ShowRangeEdit += MainWindowViewModel_ShowRangeEdit;
            HideRangeEdit += MainWindowViewModel_HideRangeEdit;

            // The splash text is updated in stages while the rest of the constructor runs, ending
            // with the microscope connection result.
            SetSplashScreenMessage("Connecting to microscope");

            PerseusApplication = new Perseus.App.PerseusApplication();

            // Set by the RestartRequested handler if Initialize raises that event. It is checked
            // right after Initialize so the process exits once the restart request has been
            // forwarded, without building the remaining view models.
            bool haltStart = false;
            PerseusApplication.RestartRequested += (sender, e) =>
            {
                haltStart = true;
                OnRequestRestart(new RestartEventArgs(e.AddArgs.ToArray()));
            };
            MessageServiceHandlerViewModel = new MessageServiceHandlerViewModel(PerseusApplication);
            PerseusApplication.Initialize();
            if (haltStart)
            {
                System.Environment.Exit(1610);
            }
            
            // Update trial info
            if (SplashScreen != null)
            {
                SplashScreen.UpdateInfo(PerseusApplication.PerseusApplicationInfo);
            }

            layoutService = PerseusApplication.ServiceContainer.GetService<ILayoutService>();

            // Child view models are created in dependency order. MultiChannelCorrelationViewModel
            // must exist before TileSetControl and ImageEdit, JobTasks before TileSetControl, and
            // ViewerControl before ScanRotation, LayerControl and the toolboxes. Moving a line
            // above its dependency passes null, because the property is still unset at that point.
            WindowVisibilityViewModel = new WindowVisibilityViewModel(PerseusApplication, this);
            ToolTipViewModel = new ToolTipViewModel(null);
            JobControlViewModel = new JobControlViewModel(PerseusApplication.JobDirector);
            LiveImagingViewModel = new LiveImagingViewModel(PerseusApplication);
            MultiChannelCorrelationViewModel = new MultiChannelCorrelationViewModel(LicenseManager, PerseusApplication);
            // Selecting a channel makes that channel the range-edit target. Through the
            // CurrentRangeEditViewModel setter, this also moves the IsSelected flag from the old
            // channel to the new one.
            MultiChannelCorrelationViewModel.SelectedChannelChanged += MultiChannelCorrelationViewModel_SelectedChannelChanged;
            JobTasksViewModel = new JobTasksViewModel(PerseusApplication);
            TileSetControlViewModel = new TileSetControlViewModel(PerseusApplication, MultiChannelCorrelationViewModel, JobTasksViewModel);
            GroupEditControlViewModel = new GroupEditControlViewModel(PerseusApplication);
            ImageEditControlViewModel = new ImageEditControlViewModel(MultiChannelCorrelationViewModel); 
            AboutViewModel = new AboutViewModel(PerseusApplication);
            OptionsViewModel = OptionsViewModel.Create(PerseusApplication);
            ProjectHistoryViewModel = new ProjectHistoryViewModel(PerseusApplication, PerseusApplication.ConfigurationManager, PerseusApplication.ProjectManager);
            ViewerControlViewModel = ViewerControlViewModel.Create(PerseusApplication, this);
            AnnotationViewModel = new AnnotationViewModel(PerseusApplication);
            ScanRotationViewModel = new ScanRotationViewModel(PerseusApplication, ViewerControlViewModel, this);
            LayerControlViewModel = LayerControlViewModel.Create(PerseusApplication, ViewerControlViewModel, ScanRotationViewModel);
            LayerAlignmentControlViewModel = LayerAlignmentControlViewModel.CreateLayerAlignmentControlViewModel(PerseusApplication, this);
            GlobalAlignmentViewModel = GlobalAlignmentViewModel.CreateGlobalAlignmentViewModel(PerseusApplication, this);
            FineAlignmentViewModel = new FineAlignmentViewModel(PerseusApplication, this);
            // The object initializers assign ViewerControlViewModel after each constructor has
            // finished, so these constructors themselves cannot use it.
            ActionToolBoxViewModel = new ActionToolBoxViewModel(PerseusApplication, this) { ViewerControlViewModel = ViewerControlViewModel };
            ViewerToolBoxViewModel = new ViewerToolBoxViewModel(PerseusApplication, this) { ViewerControlViewModel = ViewerControlViewModel };
            FileMenuViewModel = new FileMenuViewModel(PerseusApplication, this) { ViewerControlViewModel = ViewerControlViewModel };
            // HolderAlignmentViewModel stays null without this licence option. Every use of it in
            // this class, in the constructor and in the handlers, checks for null first.
            if (LicenseManager.IsLicensed(LicensingOption.Perseus))
            {
                HolderAlignmentViewModel = new HolderAlignmentViewModel(PerseusApplication, this);
            }
            MipViewModel = new MipViewModel(PerseusApplication, this);
            TileAlignmentViewModel = new TileAlignmentViewModel(PerseusApplication, this);
            HolderLayerViewModel = new HolderLayerViewModel(PerseusApplication, this);
            LayerGroupsViewModel = new LayerGroupsViewModel(PerseusApplication);
            ZStackBrowserViewModel = new ZStackBrowserViewModel(PerseusApplication, this);
            StagePositionViewModel = new StagePositionViewModel(PerseusApplication, this);
            AlignViewModel = new AlignViewModel(PerseusApplication, ScanRotationViewModel, this);
            LayerExportViewModel = new LayerExportViewModel(PerseusApplication);
            // Registers the export view model in the service container so other code can obtain it
            // there.
            PerseusApplication.ServiceContainer.AddService(LayerExportViewModel);
            TileSetTemplatesViewModel = new TileSetTemplatesViewModel(PerseusApplication.TileLayerManager, GetService<IUIPluginContainer>());
            CreateTileSetTemplateViewModel = new CreateTileSetTemplateViewModel(PerseusApplication.TileLayerManager, GetService<IUIPluginContainer>());
            // LayerControl notifications drive the spreading of the current layer in
            // LayerControlViewModel_PropertyChanged. Its center and rotate requests go straight to
            // the viewer.
            LayerControlViewModel.PropertyChanged += LayerControlViewModel_PropertyChanged;
            LayerControlViewModel.CenterViewRequested += (sender, cve) =>
            {
                ViewerControlViewModel.CenterOn(cve.Layers);
            };
            LayerControlViewModel.RotateToRequested += (sender, cve) =>
            {
                ViewerControlViewModel.RotateTo(cve.Layer);
            };
            // Tool choice is kept in step in both directions. A toolbox selection sets the
            // viewer's CurrentTool, and a change of the viewer's CurrentTool calls ChangeTool on
            // the toolbox.
            ActionToolBoxViewModel.PropertyChanged += ActionToolBoxViewModel_PropertyChanged;
            ViewerToolBoxViewModel.ToolSelected += (sender, e) => { ViewerControlViewModel.CurrentTool = e.ViewerTool; };
            ViewerControlViewModel.PropertyChanged += ViewerControlViewModel_PropertyChanged;

            IProjectManager projectManager = PerseusApplication.ProjectManager;
            projectManager.CurrentProjectChanged += ProjectManager_CurrentProjectChanged;

            IJobDirector jobDirector = PerseusApplication.JobDirector;
            // The error handler only queues a message. The warning handler waits for the user's
            // answer and writes it back into the event arguments.
            jobDirector.Error += JobDirector_Error;
            jobDirector.Warning += JobDirector_Warning;
            
            // Load, save and delete events open, update and close dialogs. Each end handler, and
            // the delete progress handler, use the dialog stored by the matching begin handler.
            projectManager.ProjectLoadBegin += ProjectManager_LoadBegin;
            projectManager.ProjectLoadEnd += ProjectManager_LoadEnd;
            projectManager.ProjectLoadProgressChanged += ProjectManager_LoadProgressChanged;
            projectManager.ProjectLoadCurrentActivityDescriptionChanged += ProjectManager_ProjectLoadCurrentActivityDescriptionChanged;
            projectManager.CurrentProjectWillBeSaved += ProjectManager_SaveBegin;
            projectManager.CurrentProjectHasBeenSaved += ProjectManager_SaveEnd;
            projectManager.ProjectDeleteBegin += ProjectManager_DeleteBegin;
            projectManager.ProjectDeleteEnd += ProjectManager_DeleteEnd;
            projectManager.ProjectDeleteProgressChanged += ProjectManager_DeleteProgressChanged;

            // Repeated failures in stitch registration or image pyramid updates each lead to an
            // error dialog that asks for a restart.
            PerseusApplication.StitchManager.RegistrationSuccessiveErrors += new EventHandler(StitchManager_RegistrationSuccessiveErrors);

            PerseusApplication.ImagePyramidManager.ImagePyramidSuccessiveErrors +=ImagePyramidManager_SuccessiveErrors;

            PerseusApplication.ProjectWatcher.HolderChanged += ProjectWatcher_HolderChanged;

            // Null when no microscope manager is active. In that case the status list is not
            // watched and the window starts as disconnected.
            var microscopeManager = PerseusApplication.ActiveMicroscopeManager;
            if (microscopeManager != null)
            {
                microscopeManager.StatusList.CollectionChanged += mmStatusList_CollectionChanged;
                MicroscopeConnected = microscopeManager.IsConnected;

                // Offline mode is detected only by comparing the model name with the literal
                // "Offline".
                offlineMode = PerseusApplication.ActiveMicroscopeManager.MicroscopeModel == "Offline";

                if (offlineMode)
                {
                    SetSplashScreenMessage("Offline initialized");
                }
                else
                {
                    // Example: a model reported as X that is connected shows "X connected";
                    // otherwise it shows "X not connected".
                    SetSplashScreenMessage(PerseusApplication.ActiveMicroscopeManager.MicroscopeModel.ToString() + (PerseusApplication.ActiveMicroscopeManager.IsConnected ? " connected" : " not connected"));
                }

                // Fills the bindable status list once at startup; later changes arrive through
                // mmStatusList_CollectionChanged.
                Asynchronize(UpdateMicroscopeManagerStatusList);
            }
            else
            {
                MicroscopeConnected = false;
            }

            // Seeds the animation flag of the three viewers from the toolbox;
            // ActionToolBoxViewModel_PropertyChanged keeps them in step afterwards.
            ViewerControlViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
            TileAlignmentViewModel.ViewerViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
            LayerAlignmentControlViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
            userGuideFilePath = ConfigurationManager.AppSettings["UserGuideFilePath"];
            // Reading ShowHelpCommand here creates the cached command. It stays disabled when no
            // user guide path is configured.
            ShowHelpCommand.SetCanExecute(!string.IsNullOrEmpty(userGuideFilePath));

            // One ToolTipViewModel instance is shared by the viewer and the layer control.
            ViewerControlViewModel.ToolTipViewModel = ToolTipViewModel;
            LayerControlViewModel.ToolTipViewModel = ToolTipViewModel;

            HolderAlignmentInProgress = false;
            ManualAdjustInProgress = false;

            HideMicroscopeControlsWindow += ViewModelBase_HideMicroscopeControlsWindow;
            ShowMicroscopeControlsWindow += ViewModelBase_ShowMicroscopeControlsWindow;

            // The origin equals the field's default value, so this first assignment changes
            // nothing and does not reach the settings write in the setter. It matters only when no
            // user interface settings exist.
            LastWindowPosition = new Point(0.0, 0.0);
            var uiSettings = PerseusApplication.ConfigurationManager.GetSettings<IUserInterfaceSettings>();
            if (uiSettings != null)
            {
                // Going through the setter writes the same value back into the settings and
                // notifies the view.
                LastWindowPosition = uiSettings.LastWindowPosition;
            }

            // The connection events are hooked here. The initial connection state is copied into
            // the field directly, so no change notification is raised for it.
            microscopeManager = PerseusApplication.ActiveMicroscopeManager;
            if (microscopeManager != null)
            {
                microscopeManager.IsConnectedChanged += MicroscopeManager_IsConnectedChanged;
                this.microscopeConnectionState = microscopeManager.ConnectionState;
                microscopeManager.ConnectionStateChanged += MicroscopeManager_ConnectionStateChanged;
            }
            else
            {
                this.microscopeConnectionState = MicroscopeConnectionState.NotConnected;
            }

        }

        /// <summary>
        /// Lazy lookup: the first read fetches the service. If the container returns null, the next
        /// read tries again.
        /// </summary>
        public ILicenseManager LicenseManager
        {
            get
            {
                if (licenseManager == null)
                {
                    licenseManager = PerseusApplication.ServiceContainer.GetService<ILicenseManager>();
                }

                return licenseManager;
            }
        }

        /// <summary>
        /// Pass-through to the application's service container; the type argument alone selects the
        /// service.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "Nicer looking for many-to-many bindings")]
        public T GetService<T>() where T : class
        {
            return PerseusApplication.ServiceContainer.GetService<T>();
        }

        public void Dispose()
        {
            ZStackBrowserViewModel.Dispose();
        }

        private void MainWindowViewModel_HideRangeEdit(object sender, EventArgs e)
        {
            WindowVisibilityViewModel.RangeEditPanelVisibility = Visibility.Collapsed;
        }

        private void MainWindowViewModel_ShowRangeEdit(object sender, EventArgs e)
        {
            WindowVisibilityViewModel.RangeEditPanelVisibility = Visibility.Visible;
        }

        private void MultiChannelCorrelationViewModel_SelectedChannelChanged(object sender, EventArgs e)
        {
            CurrentRangeEditViewModel = MultiChannelCorrelationViewModel.SelectedChannel;
        }

        private void ViewModelBase_ShowMicroscopeControlsWindow(object sender, EventArgs e)
        {
        }

        private void ViewModelBase_HideMicroscopeControlsWindow(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Pushes the new holder to both holder view models. HolderAlignmentViewModel is null when
        /// unlicensed, and HolderLayerViewModel has a public setter, so both are checked.
        /// </summary>
        private void ProjectWatcher_HolderChanged(object sender, HolderChangedEventArgs e)
        {
            if (HolderAlignmentViewModel != null)
            {
                HolderAlignmentViewModel.SetHolder(e.Holder);
            }

            if (HolderLayerViewModel != null)
            {
                HolderLayerViewModel.SetHolder(e.Holder);
            }
        }

        /// <summary>
        /// Runs when MainWindowLoadedCommand executes. The order is: read the switches, show the
        /// full stage, and check the licence, which may close or restart the application. If the
        /// licence is valid, it then updates the title, shows the trial notice, checks system
        /// requirements, makes sure a data folder is set, and finally offers import, a new project
        /// or the project history.
        /// </summary>
        private void MainWindowLoaded()
        {
            bool dontAskForProjectsLocation = false;
            bool dontAskForProject = false;
            bool silentLicense = false;
            // Switches are matched case-insensitively by lowercasing each argument. The executable
            // path, which GetCommandLineArgs also returns, matches none of them.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                var str = arg.ToLower();
                if (str == "-dontaskforprojectslocation")
                {
                    dontAskForProjectsLocation = true;
                }

                if (str == "-dontaskforproject")
                {
                    dontAskForProject = true;
                }

                if (str == "-silentlicense")
                {
                    silentLicense = true;
                }
            }

            ViewerControlViewModel.ShowFullStage();

            bool returnEarly = false;

            // An invalid licence ends the method in one of three ways: an expired trial shows an
            // error and requests close; declining a trial quits and requests close; accepting
            // starts a trial, quits and requests a restart.
            if (!LicenseManager.IsValid)
            {
                if (LicenseManager.IsTrialLicense && LicenseManager.IsExpired)
                {
                    ShowMessage("Your trial license has expired.  Please contact an RENDARIO representative to purchase a full license to continue using this software.", "Trial Expired", ShowMessageButtons.Ok, ShowMessageImage.Error);
                    returnEarly = true;
                    // This branch has no return; setting returnEarly alone keeps the rest of the
                    // method from running after the close request.
                    OnRequestClose();
                }
                else
                {
                    ShowMessageResult result = ShowMessage("No license is currently activated.  Would you like to activate a free 90 day trial?", "No License Activated", ShowMessageButtons.YesNo, ShowMessageImage.Warning);
                    if (result != ShowMessageResult.Yes)
                    {
                        PerseusApplication.Quit();
                        returnEarly = true;
                        OnRequestClose();
                        return;
                    }
                    else
                    {
                        StartTrial();
                        PerseusApplication.Quit();
                        returnEarly = true;
                        // The new process receives -waitforotherprocess as its argument.
                        OnRequestRestart(new RestartEventArgs(new []{"-waitforotherprocess"}));
                        return;
                    }
                }
            }

            if (!returnEarly)
            {
                UpdateWindowTitle();

                if (!silentLicense) // No need to display when started silently
                {
                    if (LicenseManager.IsTrialLicense)
                    {
                        // ExpiryDate is inserted with its default string form for the current
                        // culture.
                        string msg = string.Format("Your trial license will expire on {0}", LicenseManager.ExpiryDate);
                        ShowMessage(msg, "Trial License in Use", ShowMessageButtons.Ok, ShowMessageImage.Warning);
                    }
                }

                CheckSystemRequirements();

                IProjectSettings projectSettings = PerseusApplication.ConfigurationManager.GetSettings<IProjectSettings>();

                string projectDataFolder = projectSettings.ProjectDataFolder;
                // Cases: if a folder is set and exists, nothing happens. If it is unset or missing
                // and -dontaskforprojectslocation was given, the default folder is used. If it is
                // set but missing, a warning is shown and then a prompt. If it is unset, only the
                // prompt appears.
                bool isDataFolderEmpty = string.IsNullOrEmpty(projectDataFolder);
                bool pdfFolderExists = !isDataFolderEmpty && Directory.Exists(projectDataFolder);

                if (isDataFolderEmpty || !pdfFolderExists)
                {
                    if (dontAskForProjectsLocation)
                    {
                        projectSettings.ProjectDataFolder = projectSettings.DefaultProjectDataFolder;
                    }
                    else
                    {
                        if (!isDataFolderEmpty && !pdfFolderExists)
                        {
                            ShowMessage(string.Format("The default data folder does not exist:\n {0} \n\n Please select a new one.", projectDataFolder), "Bad default data folder", ShowMessageButtons.Ok, ShowMessageImage.Warning);
                        }
                        // The prompt starts from the current setting, which may be empty or a path
                        // that does not exist.
                        DirectoryPromptResults result = PromptForDirectory(projectSettings.ProjectDataFolder, "Select default data folder");
                        if (result.Result == PromptResult.Ok)
                        {
                            projectSettings.ProjectDataFolder = result.SelectedPath;
                        }
                        else
                        {
                            // Cancelling the prompt also falls back to the default folder, so a
                            // folder is set once this block finishes.
                            projectSettings.ProjectDataFolder = projectSettings.DefaultProjectDataFolder;
                        }
                    }
                }

                // With -dontaskforproject, no project dialog is opened at all. Otherwise an empty
                // history leads to import in offline mode or a new project when online, and a
                // non-empty history shows the list.
                if (!dontAskForProject)
                {
                    if (ProjectHistoryViewModel.Projects.Count == 0)
                    {
                        if (offlineMode)
                        {
                            OnRequestShowImportProject();
                        }
                        else
                        {
                            OnRequestShowNewProject(ProjectHistoryViewModel);
                        }
                    }
                    else
                    {
                        OnRequestShowProjectHistory(ProjectHistoryViewModel);
                    }
                }

                Trace.Write("MAPS successfully started");
            }
        }

        /// <summary>
        /// Compares physical memory, maximum page file size and processor count with minimums from
        /// the app settings. It shows one warning listing each shortfall and logs each one. Any
        /// exception inside, such as a setting that cannot be parsed, is logged and no dialog
        /// appears.
        /// </summary>
        private void CheckSystemRequirements()
        {
            try
            {
                // Use invariant culture for parsing doubles
                var prevCulture = Thread.CurrentThread.CurrentCulture;
                // The culture is restored in finally, so a parse failure does not leave the thread
                // on the invariant culture.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                double minPhysicalMemoryGB, minPageFileSizeGB;
                int minProcessorCount;
                try
                {
                    // A missing setting reaches Convert as null, which gives 0, so the matching
                    // check can never fail.
                    minPhysicalMemoryGB = Convert.ToDouble(ConfigurationManager.AppSettings["MinPhysicalMemoryGB"]);
                    minPageFileSizeGB = Convert.ToDouble(ConfigurationManager.AppSettings["MinPageFileSizeGB"]);
                    minProcessorCount = Convert.ToInt32(ConfigurationManager.AppSettings["MinProcessorCount"]);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = prevCulture;
                }

                double physicalMemoryGb = SystemInfo.GetPhysicalMemoryGB();
                double pageFileSizeMaxGB = SystemInfo.GetPagingFileSizeMaxGB();
                int processorCount = Environment.ProcessorCount;

                List<string> insufficientResourceMsgs = new List<string>();

                if (physicalMemoryGb < minPhysicalMemoryGB)
                {
                    // The ##.# format drops trailing zeros; for example 8 prints as "8" and 7.5 as
                    // "7.5".
                    string msg = string.Format("The physical memory (RAM) is less than the recommended minimum of {0:##.#} GB.", minPhysicalMemoryGB);
                    insufficientResourceMsgs.Add(msg);
                    Log.Write(msg);
                }

                // NaN means the maximum is unknown and skips this check. The 5% tolerance means a
                // minimum of 16 GB is met by any page file of at least 15.2 GB.
                if (!double.IsNaN(pageFileSizeMaxGB) && pageFileSizeMaxGB < (minPageFileSizeGB*0.95))
                {
                    string msg = string.Format("The system page file max size is less than the recommended minimum of {0:##.#} GB.", minPageFileSizeGB);
                    insufficientResourceMsgs.Add(msg);
                    Log.Write(msg);
                }

                if (processorCount < minProcessorCount)
                {
                    string msg = string.Format("The virtual processor count is less than the recommended minimum of {0}.", minProcessorCount);
                    insufficientResourceMsgs.Add(msg);
                    Log.Write(msg);
                }

                if (insufficientResourceMsgs.Count > 0)
                {
                    string message = string.Empty;
                    // Joins the messages one per line; for example, two shortfalls give a two-line
                    // dialog with no trailing newline.
                    foreach (string insufficientResourceMsg in insufficientResourceMsgs)
                    {
                        if (message.Length > 0)
                        {
                            message += Environment.NewLine;
                        }
                        message += insufficientResourceMsg;
                    }
                    ShowMessage(message, "System Requirements", ShowMessageButtons.Ok, ShowMessageImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// A failure to start the trial is logged, shown to the user and followed by a close
        /// request; the exception does not reach the caller.
        /// </summary>
        private void StartTrial()
        {
            try
            {
                LicenseManager.StartTrialLicense();
            }
            catch (Exception ex)
            {
                Log.WriteException("Error while activating trial license.", "InternalError", "LicenseManager", ex);
                ShowMessage(ex.Message, "Error while activating trial license", ShowMessageButtons.Ok, ShowMessageImage.Error);
                OnRequestClose();
            }
        }
      
        /// <summary>
        /// The flag is re-read on the UI thread. A missing manager also counts as disconnected, and
        /// every change that leaves the flag false shows the warning.
        /// </summary>
        private void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            Synchronize(() =>
                            {
                                MicroscopeConnected = PerseusApplication.ActiveMicroscopeManager != null && PerseusApplication.ActiveMicroscopeManager.IsConnected;
                                if (!MicroscopeConnected)
                                {
                                    ShowMessage("The microscope has been disconnected.", "Warning", ShowMessageButtons.Ok, ShowMessageImage.Warning);
                                }
                            });
        }

        /// <summary>
        /// With no active manager the state falls back to NotConnected. The setter raises a
        /// notification only on an actual change.
        /// </summary>
        private void MicroscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            Asynchronize(() =>
                        {
                            if (PerseusApplication.ActiveMicroscopeManager != null)
                            {
                                MicroscopeConnectionState = PerseusApplication.ActiveMicroscopeManager.ConnectionState;
                            }
                            else
                            {
                                MicroscopeConnectionState = MicroscopeConnectionState.NotConnected;
                            }
                        });
        }

        private void ActionToolBoxViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name comes from reflection on ActionToolBoxViewModel, so the lookup depends on
            // that property existing under this exact name.
            if (e.PropertyName.Equals(typeof(ActionToolBoxViewModel).GetProperty("AnimationEnabled").Name))
            {
                ViewerControlViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
                TileAlignmentViewModel.ViewerViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
                LayerAlignmentControlViewModel.AnimationEnabled = ActionToolBoxViewModel.AnimationEnabled;
            }
        }

        private void ViewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // we need the ViewerToolBoxViewModel to know about each change
            if (e.PropertyName.Equals("CurrentTool"))
            {
                // Keeps the toolbox highlight in step when the tool changes inside the viewer.
                ViewerToolBoxViewModel.ChangeTool(ViewerControlViewModel.CurrentTool);
            }
        }

        /// <summary>
        /// When the selected layer changes, the dependent view models get the underlying ILayer,
        /// which is null when nothing is selected. The side panel then switches to the editor for
        /// that layer type.
        /// </summary>
        private void LayerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("CurrentLayer"))
            {
                // Pass CurrentLayer to children view models
                ILayer layer = null;
                if (LayerControlViewModel.CurrentLayer != null)
                {
                    layer = LayerControlViewModel.CurrentLayer.Layer;
                }
                GroupEditControlViewModel.CurrentLayer = layer;
                ImageEditControlViewModel.CurrentLayer = layer;
                ActionToolBoxViewModel.CurrentLayer = layer;
                ViewerToolBoxViewModel.CurrentLayer = layer;
                MultiChannelCorrelationViewModel.CurrentLayer = layer;
                ViewerControlViewModel.CurrentLayer = layer;
                AnnotationViewModel.CurrentLayer = layer;
                ZStackBrowserViewModel.CurrentLayer = layer;
                // MipViewModel gets null for any layer that is not a TileLayer.
                MipViewModel.SourceTileLayer = layer as TileLayer;

                // Display appropriate control for layer type
                ControlViewModel = null;
                // The tile-set refresh callback is cleared first, so it is set only while a tile
                // layer is selected.
                LayerControlViewModel.UpdateTileSetControl = null;

                // The tests run in order and the first match wins. A type matching more than one
                // test gets the editor of the earliest one, for example a tile layer never gets
                // the image editor.
                if (layer is AnnotationLayer)
                {
                    ControlViewModel = AnnotationViewModel;
                }
                else if (layer is TileLayer)
                {
                    ControlViewModel = TileSetControlViewModel;
                    LayerControlViewModel.UpdateTileSetControl = () =>
                        {
                            TileSetControlViewModel.UpdateState();
                        };
                }
                else if (layer is HolderLayer || layer is HolderOutlineLayer || layer is HolderFiducialLayer)
                {
                    ControlViewModel = HolderLayerViewModel;
                }
                else if (layer is LayerGroup)
                {
                    ControlViewModel = GroupEditControlViewModel;
                }
                else if (layer is ImageLayerBase)
                {
                    ControlViewModel = ImageEditControlViewModel;
                }
                else ControlViewModel = null;
            }
        }
        /// <summary>
        /// Falls back to a generic text when the event carries no exception. The message is built
        /// on the calling thread before the dialog is queued.
        /// </summary>
        private void JobDirector_Error(object sender, System.IO.ErrorEventArgs e)
        {
            string msg = "Unknown error encountered during job execution";
            if (e.GetException() != null)
            {
                msg = e.GetException().Message;
            }

            Asynchronize(() =>
                        {
                            ShowMessage(msg, "Error encountered during job execution", ShowMessageButtons.Ok, ShowMessageImage.Error);
                        });
        }

        private void JobDirector_Warning(object sender, WarningEventArgs e)
        {
            // The e.Warning text is embedded in a yes/no question about continuing the job.
            string msg = string.Format("Warning during job execution: {0} \nDo you want to continue?", e.Warning);

            // The answer is written back to the event arguments before the handler returns, so the
            // job director reads it.
            Synchronize(() =>
            {
                if (ShowMessage(msg, "Warning", ShowMessageButtons.YesNo, ShowMessageImage.Warning) == ShowMessageResult.No)
                {
                    // Answering No sets CanContinue to false; answering Yes leaves the value the
                    // event arrived with.
                    e.CanContinue = false;
                }
            });
        }

        /// <summary>
        /// On every project change the title is refreshed and the view is centered on all data. For
        /// a non-null project, the holder goes to both holder view models. If the history has more
        /// than one entry and the project was last used with another microscope plugin or on
        /// another machine, the user is offered an alignment.
        /// </summary>
        private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            UpdateWindowTitle();
            ViewerControlViewModel.CenterOnAllData();

            if (e.CurrentProject != null)
            {
                if (HolderAlignmentViewModel != null)
                {
                    HolderAlignmentViewModel.SetHolder(e.CurrentProject.Holder);
                }
                HolderLayerViewModel.SetHolder(e.CurrentProject.Holder);

                var lastPlatform = e.CurrentProject.FindPreviousPlatform();
                // Guid.Empty when no microscope manager is active, which skips the alignment
                // suggestion below.
                var currentPlatform = PerseusApplication.ActiveMicroscopeManager != null ? PerseusApplication.ActiveMicroscopeManager.PluginGuid : Guid.Empty;

                string message = null;
                var fixAlign = false;

                // Guid.Parse throws if the setting is missing or not a valid GUID, so this setting
                // must be present.
                var offlinePluginGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);
                // The suggestion is skipped when either platform is unknown or the current
                // platform is the offline plugin.
                if (lastPlatform != Guid.Empty && currentPlatform != Guid.Empty && currentPlatform != offlinePluginGuid)
                {
                    if ((e.CurrentProject.History.Count > 1))
                    {
                        // If project was last aligned by a different platform, suggest a holder alignment or global alignment
                        string lastAlignedOn = (string.IsNullOrEmpty(e.CurrentProject.LastAlignedOn) )? "UNKNOWN" : e.CurrentProject.LastAlignedOn;
                        bool sameMachine = string.Compare(System.Environment.MachineName, lastAlignedOn , true) == 0;
                        // Example: the same plugin on the same machine asks nothing; the same
                        // plugin on another machine, or a different plugin, triggers the
                        // suggestion. The comparison with the machine name ignores case.
                        if (lastPlatform != currentPlatform || !sameMachine)
                        {
                            if (HolderAlignmentViewModel != null)
                            {
                                // The quick holder alignment runs before the user is asked
                                // anything.
                                HolderAlignmentViewModel.QuickAlignToHolder(0, lastPlatform, currentPlatform);
                            }

                            fixAlign = true;
                            // {0} receives the last machine name and {1} the kind of alignment
                            // offered.
                            message = "You last worked with this data on another microscope ({0}), you should do a {1} before continuing.\r\nWould you like to run the alignment now?";
                        }
               
                        if (fixAlign)
                        {
                            string reason;
                            // Holder alignment is offered only for a holder whose fiducials are
                            // initialized and which reports alignment support; otherwise a global
                            // alignment is offered.
                            if (e.CurrentProject.Holder != null && e.CurrentProject.Holder.FiducialInitialized && e.CurrentProject.Holder.GetAlignmentSupported(out reason))
                            {
                                var result = ShowMessage(string.Format(message, lastAlignedOn, "Holder Alignment"), "Project alignment", ShowMessageButtons.YesNo, ShowMessageImage.Custom, "/Rendario.Applications.Perseus.ViewModels;component/Images/HolderAlignment.png");
                                if (result == ShowMessageResult.Yes)
                                {
                                    OnShowHolderAlignment(this);
                                }
                            }
                            else
                            {
                                var result = ShowMessage(string.Format(message, lastAlignedOn, "Global Alignment"), "Project alignment", ShowMessageButtons.YesNo, ShowMessageImage.Custom, "/Rendario.Applications.Perseus.ViewModels;component/Images/GlobalAlignment.png");
                                if (result == ShowMessageResult.Yes)
                                {
                                    OnRequestGlobalAlignment();
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                if (HolderAlignmentViewModel != null)
                {
                    HolderAlignmentViewModel.SetHolder(null);
                }
                HolderLayerViewModel.SetHolder(null);
            }
        }

        private void ProjectManager_LoadBegin(object sender, ProjectLoadBeginEventArgs e)
        {
            // The event's cancel handler is passed to the dialog so the user can cancel the load.
            loadProgressDialog = MessageService.ShowProgressDialog("Load Project",null, false, true, e.CancelHandler);
        }

        private void ProjectManager_LoadEnd(object sender, ProjectLoadEndEventArgs e)
        {
            // The dialog is closed and the field cleared, so later progress or activity events are
            // ignored by their null checks.
            loadProgressDialog.Close();
            loadProgressDialog = null;
        }

        private void ProjectManager_LoadProgressChanged(object sender, ProjectLoadProgressChangedEventArgs e)
        {
            if (loadProgressDialog != null)
            {
                loadProgressDialog.UpdateProgress(e.ProgressPercentage);
            }
        }

        private void ProjectManager_ProjectLoadCurrentActivityDescriptionChanged(object sender, EventArgs<string> e)
        {
            if (loadProgressDialog != null)
            {
                loadProgressDialog.UpdateText(e.Data);
            }
        }

         #region Update Project Save/Delete Progress

        private void ProjectManager_SaveBegin(object sender, CurrentProjectWillBeSavedEventArgs e)
        {
            // Quiet saves show no dialog; the end handler skips closing under the same condition.
            if (e.Quietly == false)
            {
                saveWorkDialog = MessageService.ShowWorkingDialog("Please wait", "Saving project...", false, false, null);
            }
        }

        private void ProjectManager_SaveEnd(object sender, CurrentProjectHasBeenSavedEventArgs e)
        {
            if (e.Quietly == false)
            {
                saveWorkDialog.Close();
            }
        }

        private void ProjectManager_DeleteBegin(object sender, ProjectDeleteBeginEventArgs e)
        {
            // Deletion uses a progress dialog without a cancel handler.
            deleteProgressDialog = MessageService.ShowProgressDialog("Delete Project", null, false, true, null);
        }

        private void ProjectManager_DeleteEnd(object sender, ProjectDeleteEndEventArgs e)
        {
            deleteProgressDialog.Close();
        }

        private void ProjectManager_DeleteProgressChanged(object sender, ProjectDeleteProgressChangedEventArgs e)
        {
            deleteProgressDialog.UpdateProgress(e.ProgressPercentage);

        }
        #endregion

        private void StitchManager_RegistrationSuccessiveErrors(object sender, System.EventArgs e)
        {
            // Shows the message directly, whereas the pyramid handler below goes through
            // Synchronize.
            this.ShowMessage("There was a problem preparing the tiles for stitching. Please restart the application as soon as possible.",
                "Error", ShowMessageButtons.Ok, ShowMessageImage.Error);
        }

        private void ImagePyramidManager_SuccessiveErrors(object sender, System.EventArgs e)
        {
            Synchronize(() =>
            {
                this.ShowMessage("There was a problem updating image pyramids. Please restart the application as soon as possible.",
                    "Error", ShowMessageButtons.Ok, ShowMessageImage.Error);
            });
        }

        /// <summary>
        /// Example: Title "App", version "1.2" and project "P" give "App 1.2 - P". With no project
        /// the title ends in " - ".
        /// </summary>
        private void UpdateWindowTitle()
        {
            string projetName = string.Empty;
            if (PerseusApplication.ProjectManager.CurrentProject != null)
            {
                projetName = PerseusApplication.ProjectManager.CurrentProject.DisplayName;
            }

            string appVersion = AboutViewModel.ApplicationVersion;
            WindowTitle = string.Format("{0} {1} - {2}", ConfigurationManager.AppSettings["Title"], appVersion, projetName);

        }

        #region Support for accessing helper variables and methods in other ViewModels
        /// <summary>
        /// Set once in the constructor. The child view models below are exposed so the view and
        /// other view models can reach each other through this instance.
        /// </summary>
        public IPerseusApplication PerseusApplication { get; private set; }

        public JobControlViewModel JobControlViewModel { get; private set; }
        public TileSetControlViewModel TileSetControlViewModel { get; private set; }
        public GroupEditControlViewModel GroupEditControlViewModel { get; private set; }
        public ImageEditControlViewModel ImageEditControlViewModel { get; private set; }
        public LayerControlViewModel LayerControlViewModel { get; private set; }
        public FileMenuViewModel FileMenuViewModel { get; private set; }
        public ViewerToolBoxViewModel ViewerToolBoxViewModel { get; private set; }
        public AboutViewModel AboutViewModel { get; private set; }
        public OptionsViewModel OptionsViewModel { get; private set; }
        public ProjectHistoryViewModel ProjectHistoryViewModel { get; private set; }
        public ActionToolBoxViewModel ActionToolBoxViewModel { get; private set; }
        public LayerAlignmentControlViewModel LayerAlignmentControlViewModel { get; private set; }
        public ViewerControlViewModel ViewerControlViewModel { get; private set; }
        public AnnotationViewModel AnnotationViewModel { get; private set; }
        public TileAlignmentViewModel TileAlignmentViewModel { get; private set; }
        public GlobalAlignmentViewModel GlobalAlignmentViewModel { get; private set; }
        public ToolTipViewModel ToolTipViewModel { get; private set; }
        public AlignViewModel AlignViewModel
        {
            get;
            set;
        }
        /// <summary>
        /// Replacing this after construction raises no notification; the holder handlers use
        /// whichever instance is current.
        /// </summary>
        public HolderLayerViewModel HolderLayerViewModel
        {
            get;
            set;
        }
        /// <summary>
        /// Null when the licence option checked in the constructor is missing.
        /// </summary>
        public HolderAlignmentViewModel HolderAlignmentViewModel { get; private set; }
        /// <summary>
        /// The constructor subscribed SelectedChannelChanged on the first instance, so assigning a
        /// new one does not move that subscription.
        /// </summary>
        public MultiChannelCorrelationViewModel MultiChannelCorrelationViewModel
        {
            get;
            set;
        }
        public LiveImagingViewModel LiveImagingViewModel { get; private set; }
        public FineAlignmentViewModel FineAlignmentViewModel { get; private set; }
        public LayerGroupsViewModel LayerGroupsViewModel { get; private set; }
        public ZStackBrowserViewModel ZStackBrowserViewModel { get; private set; }
        public WindowVisibilityViewModel WindowVisibilityViewModel { get; private set; }

        public StagePositionViewModel StagePositionViewModel { get; private set; }
        public ScanRotationViewModel ScanRotationViewModel { get; private set; }

        public MipViewModel MipViewModel { get; private set; }

        private MessageServiceHandlerViewModel MessageServiceHandlerViewModel { get; set; }

        public LayerExportViewModel LayerExportViewModel { get; private set; }

        public TileSetTemplatesViewModel TileSetTemplatesViewModel { get; private set; }

        public CreateTileSetTemplateViewModel CreateTileSetTemplateViewModel { get; private set; }

        /// <summary>
        /// Lazy lookup from the service container; the first dialog-showing handler to use it
        /// triggers the fetch.
        /// </summary>
        public IMessageService MessageService
        {
            get
            {
                if (messageService == null)
                {
                    messageService = PerseusApplication.ServiceContainer.GetService<IMessageService>();
                }

                return messageService;
            }
        }

        /// <summary>
        /// Assigning a new object deselects the previous ChannelCorrelationViewModel before
        /// selecting the new one. Assigning the same object again does nothing and raises no
        /// notification.
        /// </summary>
        public object CurrentRangeEditViewModel
        {
            get
            {
                return currentRangeEditViewModel;
            }
            set
            {
                if (currentRangeEditViewModel != value)
                {
                    if (currentRangeEditViewModel != null && currentRangeEditViewModel is ChannelCorrelationViewModel)
                    {
                        (currentRangeEditViewModel as ChannelCorrelationViewModel).IsSelected = false;
                    }
                    currentRangeEditViewModel = value;
                    if (currentRangeEditViewModel != null && currentRangeEditViewModel is ChannelCorrelationViewModel)
                    {
                        (currentRangeEditViewModel as ChannelCorrelationViewModel).IsSelected = true;
                    }
                    OnPropertyChanged("CurrentRangeEditViewModel");
                }
            }
        }

        /// <summary>
        /// Returns a new instance on every read, so each caller gets its own view model.
        /// </summary>
        public ProjectPropertiesViewModel ProjectPropertiesViewModel
        {
            get { return new ProjectPropertiesViewModel(PerseusApplication); }
        }
        
        /// <summary>
        /// Notifies on every assignment, even with an unchanged value; a layer change notifies
        /// twice, once for null and once for the chosen editor.
        /// </summary>
        public ViewModelBase ControlViewModel
        {
            get
            {
                return controlViewModel;
            }
            private set
            {
                controlViewModel = value;
                OnPropertyChanged("ControlViewModel");
            }
        }

        public JobTasksViewModel JobTasksViewModel
        {
            get
            {
                return jobTasksViewModel;
            }
            set
            {
                if (jobTasksViewModel != value)
                {
                    jobTasksViewModel = value;
                    OnPropertyChanged("JobTasksViewModel");
                }
            }
        }

        public string WindowTitle
        {
            get { return windowTitle; }
            private set
            {
                // Always notifies, even when the text is unchanged.
                windowTitle = value;
                OnPropertyChanged("WindowTitle");
            }
        }

        public bool MicroscopeConnected
        {
            get { return microscopeConnected; }
            private set
            {
                // Notifies on every assignment, even with an unchanged value.
                microscopeConnected = value;
                OnPropertyChanged("MicroscopeConnected");
            }
        }

        public MicroscopeConnectionState MicroscopeConnectionState
        {
            get { return microscopeConnectionState; }
            // Public setter: the connection-state handler uses it, and it raises a notification
            // only on a change.
            set
            {
                if (microscopeConnectionState != value)
                {
                    microscopeConnectionState = value;
                    OnPropertyChanged("MicroscopeConnectionState");
                }
            }
        }

        /// <summary>
        /// Add the ability to react to changes in the list of MicroscopeManager status messages
        /// the main front end view uses this to populate a list of messages that will
        /// be displayed when microscope is not connected.
        /// </summary>
        private void mmStatusList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Each change to the manager's list triggers a full rebuild of the bindable copy.
            Asynchronize(UpdateMicroscopeManagerStatusList);
        }

        private void UpdateMicroscopeManagerStatusList()
        {
            // With no active manager the list ends up empty.
            microscopeManagerStatusList.Clear();
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                foreach (MicroscopeMessage message in PerseusApplication.ActiveMicroscopeManager.StatusList)
                {
                    microscopeManagerStatusList.Add(message);
                }
            }
        }

        public ObservableCollection<MicroscopeMessage> MicroscopeManagerStatusList
        {
            get
            {
                return microscopeManagerStatusList;
            }
        }

        /// <summary>
        /// Created on first read and cached. Each execution calls MainWindowLoaded again, so the
        /// view is expected to invoke it once.
        /// </summary>
        public ICommand MainWindowLoadedCommand
        {
            get
            {
                if (mainWindowLoadedCommand == null)
                {
                    mainWindowLoadedCommand = new RelayCommand((param) =>
                    {
                        MainWindowLoaded();
                    });
                }
                return mainWindowLoadedCommand;
            }
        }

        #region ShowHelpCommand

        public RelayCommand ShowHelpCommand
        {
            get
            {
                if (showHelpCommand == null)
                {
                    // Whether it can execute is set in the constructor from the user guide
                    // setting.
                    showHelpCommand = new RelayCommand(param => ShowHelp());
                }

                return showHelpCommand;
            }
        }

        private void ShowHelp()
        {
            try
            {
                // Example: a setting of docs\guide.pdf opens that file under the application base
                // directory; an absolute setting is returned unchanged by Path.Combine.
                // Process.Start opens the file with the shell, and any failure is shown in a
                // dialog.
                string userGuideFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, userGuideFilePath);
                Process.Start(userGuideFullPath);
            }
            catch (Exception ex)
            {
                this.ShowMessage(ex.Message, "Error while opening user guide", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }

        #endregion

        #region DetachMicroscopeControlsCommand

        public ICommand DetachMicroscopeControlsCommand
        {
            get
            {
                if (detachMicroscopeControlsCommand == null)
                {
                    detachMicroscopeControlsCommand = new RelayCommand(param => DetachMicroscopeControls());
                }

                return detachMicroscopeControlsCommand;
            }
        }

        private void DetachMicroscopeControls()
        {
            // Detaching only raises the show event; listeners create or show the window.
            OnShowMicroscopeControlsWindow();
        }

        #endregion

        #region AttachMicroscopeControlsCommand

        public ICommand AttachMicroscopeControlsCommand
        {
            get
            {
                if (attachMicroscopeControlsCommand == null)
                {
                    attachMicroscopeControlsCommand = new RelayCommand(param => AttachMicroscopeControls());
                }

                return attachMicroscopeControlsCommand;
            }
        }

        private void AttachMicroscopeControls()
        {
            // Attaching only raises the hide event for the detached controls window.
            OnHideMicroscopeControlsWindow();
        }

        #endregion

        #region ShowTemplatesCommand

        public ICommand ShowTemplatesCommand
        {
            get
            {
                if (showTemplatesCommand == null)
                {
                    // The command raises the show-templates request; listeners decide how to show
                    // it.
                    showTemplatesCommand = new RelayCommand(param => OnShowTemplates());
                }

                return showTemplatesCommand;
            }
        }

        #endregion ShowTemplatesCommand

        public bool AlignmentInProgress
        {
            get
            {
                return alignmentInProgress;
            }
            set
            {
                if (value != alignmentInProgress)
                {
                    alignmentInProgress = value;
                    OnPropertyChanged("AlignmentInProgress");
                }
            }
        }

        public bool HolderAlignmentInProgress
        {
            get
            {
                return holderAlignmentInProgress;
            }
            set
            {
                if (value != holderAlignmentInProgress)
                {
                    holderAlignmentInProgress = value;
                    OnPropertyChanged("HolderAlignmentInProgress");
                }
            }
        }

        public bool ManualAdjustInProgress
        {
            get
            {
                return manualAdjustInProgress;
            }
            set
            {
                if (value != manualAdjustInProgress)
                {
                    manualAdjustInProgress = value;
                    OnPropertyChanged("ManualAdjustInProgress");
                }
            }
        }

        /// <summary>
        /// Set from the DPI in the constructor; notifies only on change.
        /// </summary>
        public double MainTabControlHeight
        {
            get { return mainTabControlHeight; }
            set
            {
                if (mainTabControlHeight != value)
                {
                    mainTabControlHeight = value;
                    OnPropertyChanged("MainTabControlHeight");
                }
            }
        }

        public double LayerControlHeight
        {
            get { return layerControlHeight; }
            set
            {
                // Clamped to at least 200 in the constructor, but this setter itself accepts any
                // value.
                if (layerControlHeight != value)
                {
                    layerControlHeight = value;
                    OnPropertyChanged("LayerControlHeight");
                }
            }
        }

        /// <summary>
        /// A new position is written into the user interface settings right away. An equal position
        /// is ignored, so the settings are not touched when nothing moved.
        /// </summary>
        public Point LastWindowPosition
        {
            get { return lastWindowPosition; }
            set
            {
                if (lastWindowPosition != value)
                {
                    lastWindowPosition = value;
                    PerseusApplication.ConfigurationManager.GetSettings<Perseus.Interfaces.IUserInterfaceSettings>().LastWindowPosition = lastWindowPosition;
                    OnPropertyChanged("LastWindowPosition");
                }
            }
        }

        #endregion
    }
}
