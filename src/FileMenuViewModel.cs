/*
 * Drives the application's File menu: it keeps a set of bindable enabled and visible flags,
 * exposes cached commands for the menu entries, and does the work behind them. UpdateState
 * recomputes the flags whenever the job director changes state, the layout service reports an
 * ActualLayout change, the current project changes or the viewer-control view model is replaced.
 * Saving a screenshot first runs GetScreenshotFilename, which uses IncrementFilename to pick the
 * next free numbered name and may show a save dialog. SaveScreenshot then asks for the image and
 * writes it in the format its extension selects. lastSaveFilename is the state carried from one
 * screenshot to the next, and it follows the project folder when the project changes.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.BuildInfo;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class FileMenuViewModel : ViewModelBase
    {
        #region Constructor

        /// <summary>
        /// Needs the application's job director, project manager and service container. The layout
        /// service is fetched here and dereferenced at once, so it must be registered before this
        /// view model is built.
        /// </summary>
        public FileMenuViewModel(IPerseusApplication application, 
                                 MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.application.JobDirector.StateChanged += (sender, e) => { UpdateState(); };
            this.application.ProjectManager.CurrentProjectChanged += CurrentProjectChanged;
            this.mainWindowViewModel = mainWindowViewModel;
            layoutService = application.ServiceContainer.GetService<ILayoutService>();
            layoutService.PropertyChanged += layoutService_PropertyChanged;

            // Sets the initial flags once every subscription is in place. ProjectPropertiesEnabled
            // and OpenProjectFolderEnabled are not set here, so they stay false until the first
            // CurrentProjectChanged event.
            UpdateState();
        }

        #endregion

        #region Private Methods
        private void layoutService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only an ActualLayout change refreshes the flags; other layout-service property
            // changes are ignored here.
            if (e.PropertyName == "ActualLayout")
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Updates the state of menu options based on the current application state. 
        /// </summary>
        private void UpdateState()
        {
            // Items that change the project need both an idle job director and a layout that
            // allows a project change. Saving and quitting need only idle. The screenshot flag
            // ignores the job state and needs a visible main viewer and an open project. For
            // example, while a job runs every flag set here turns false except the screenshot
            // flag.
            var appIdle = this.application.JobDirector.State == JobState.Idle;
            var layoutAllowsChange = this.layoutService.CanChangeProject;

            NewProjectEnabled = appIdle && layoutAllowsChange;
            var licenseManager = this.application.ServiceContainer.GetService<ILicenseManager>();
            // Without a license manager, NewProjectVisible keeps its previous value, which is
            // false until a license manager is found.
            if (licenseManager != null)
            {
                this.NewProjectVisible = licenseManager.CanCreateProjects;
            }

            OpenProjectHistoryEnabled = appIdle && layoutAllowsChange;
            ImportProjectEnabled = appIdle && layoutAllowsChange;
            SaveProjectEnabled = appIdle;
            // SaveScreenshot and GetScreenshotFilename check this flag before they touch the
            // current project.
            ScreenshotCommandEnabled = this.mainWindowViewModel.WindowVisibilityViewModel.MainViewerVisibility == Visibility.Visible
                                       && application.ProjectManager.CurrentProject != null;

            QuitEnabled = appIdle;
        }

        private void CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            // Both flags depend only on whether a project is open, not on the job state.
            ProjectPropertiesEnabled = application.ProjectManager.CurrentProject != null;
            OpenProjectFolderEnabled = application.ProjectManager.CurrentProject != null;

            //Update the "Save As" filename
            if (e.PreviousProject != null
                && lastSaveFilename.StartsWith(e.PreviousProject.FileSystemLocation))
            {
                //The last screenshot filename is in the previous project directory. Change the directory to the current project directory.
                string fileName = Path.GetFileName(lastSaveFilename);
                // Example: with the previous project at P1 and lastSaveFilename P1\shot_004.tif,
                // switching to a project at P2 gives P2\shot_004.tif. A last name outside P1, such
                // as the initial bare screenshot.tif, is left as it is.
                if (fileName != null)
                {
                    // Keeps the last screenshot name but moves it into the new project's folder,
                    // so the next screenshot does not land in the old project. With no project the
                    // bare name is kept, so the next project's folder is used.
                    lastSaveFilename = e.CurrentProject != null ? Path.Combine(e.CurrentProject.FileSystemLocation, fileName) : fileName;
                }
            }

            // Refreshing here keeps ScreenshotCommandEnabled in step with whether a project is
            // open.
            UpdateState();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Each flag setter raises PropertyChanged only when the value really changes, so repeated
        /// UpdateState calls send no redundant notifications to bound menu items.
        /// </summary>
        public bool QuitEnabled 
        {
            get { return this.quitEnabled;  }
            set 
            {
                if (this.quitEnabled != value)
                {
                    this.quitEnabled = value;
                    OnPropertyChanged("QuitEnabled");
                }
            }
        }
        public bool NewProjectEnabled
        {
            get { return this.newProjectEnabled; }
            set
            {
                if (this.newProjectEnabled != value)
                {
                    this.newProjectEnabled = value;
                    OnPropertyChanged("NewProjectEnabled");
                }

            }
        }
        public bool NewProjectVisible
        {
            get { return this.newProjectVisible; }
            set
            {
                if (this.newProjectVisible != value)
                {
                    this.newProjectVisible = value;
                    OnPropertyChanged("NewProjectVisible");
                }

            }
        }
        public bool OpenProjectHistoryEnabled
        {
            get { return this.openProjectHistoryEnabled; }
            set
            {
                if (this.openProjectHistoryEnabled != value)
                {
                    this.openProjectHistoryEnabled = value;
                    OnPropertyChanged("OpenProjectHistoryEnabled");
                }
                
            }
        }
        public bool ImportProjectEnabled
        {
            get { return this.importProjectEnabled; }
            set
            {
                if (this.importProjectEnabled != value)
                {
                    this.importProjectEnabled = value;
                    OnPropertyChanged("ImportProjectEnabled");
                }

            }
        }
        public bool ProjectPropertiesEnabled
        {
            get { return this.projectPropertiesEnabled; }
            set
            {
                if (this.projectPropertiesEnabled != value)
                {
                    this.projectPropertiesEnabled = value;
                    OnPropertyChanged("ProjectPropertiesEnabled");
                }

            }
        }
        public bool ScreenshotCommandEnabled
        {
            get { return this.screenshotCommandEnabled; }
            set
            {
                if (this.screenshotCommandEnabled != value)
                {
                    this.screenshotCommandEnabled = value;
                    OnPropertyChanged("ScreenshotCommandEnabled");
                }

            }
        }
        /// <summary>
        /// Only this class can set SaveProjectEnabled; the other flags have public setters.
        /// </summary>
        public bool SaveProjectEnabled
        {
            get { return this.saveProjectEnabled; }
            private set
            {
                if (this.saveProjectEnabled != value)
                {
                    this.saveProjectEnabled = value;
                    OnPropertyChanged("SaveProjectEnabled");
                }

            }
        }
        public bool OpenProjectFolderEnabled
        {
            get { return this.openProjectFolderEnabled; }
            set
            {
                if (this.openProjectFolderEnabled != value)
                {
                    this.openProjectFolderEnabled = value;
                    OnPropertyChanged("OpenProjectFolderEnabled");
                }
            }
        }
        #endregion

        #region Public Commands
        /// <summary>
        /// Each command is created on first read and cached in its field, so every binding gets the
        /// same instance. Only the settings command passes its parameter on.
        /// </summary>
        public System.Windows.Input.ICommand QuitCommand
        {
            get { return (this.quitCommand ?? 
                         (this.quitCommand = new RelayCommand((param) => this.Quit()))); }
        }
        public System.Windows.Input.ICommand NewProjectCommand
        {
            get
            {
                return (this.newCommand ??
                (this.newCommand = new RelayCommand((param) => this.NewProject())));
            }
        }

        public System.Windows.Input.ICommand OpenProjectHistoryCommand
        {
            get
            {
                return (this.historyCommand ??
                (this.historyCommand = new RelayCommand((param) => this.OpenProjectHistory())));
            }
        }
        public System.Windows.Input.ICommand ProjectPropertiesCommand
        {
            get
            {
                return (this.propertiesCommand ??
                (this.propertiesCommand = new RelayCommand((param) => this.ProjectProperties())));
            }
        }
        public System.Windows.Input.ICommand SaveScreenshotAsCommand
        {
            get
            {
                return (this.saveScreenshotAsCommand ??
                (this.saveScreenshotAsCommand = new RelayCommand((param) => this.SaveScreenshotAs())));
            }
        }
        /// <summary>
        /// The file name is worked out without a prompt each time the command runs, so each run
        /// takes the next free numbered name.
        /// </summary>
        public System.Windows.Input.ICommand SaveScreenshotCommand
        {
            get
            {
                return (this.saveScreenshotCommand ??
                (this.saveScreenshotCommand = new RelayCommand((param) => this.SaveScreenshot(GetScreenshotFilename(false)))));
            }
        }
        public RelayCommand SaveProjectCommand
        {
            get
            {
                return (this.saveProjectCommand ??
                        (this.saveProjectCommand = new RelayCommand((param) => this.SaveProject())));
            }
        }
        public System.Windows.Input.ICommand OpenProjectFolderCommand
        {
            get
            {
                return (this.openProjectFolderCommand ??
                        (this.openProjectFolderCommand = new RelayCommand((param) => this.OpenProjectFolder())));
            }
        }
        public System.Windows.Input.ICommand ApplicationSettingsMenuCommand
        {
            get { return (this.applicationSettingsMenuCommand ?? 
                (this.applicationSettingsMenuCommand = new RelayCommand((param) => this.ApplicationSettingsMenu(param)))); }
        }

        private void ApplicationSettingsMenu(object param)
        {
            IMessageService messageService = application.ServiceContainer.GetService<IMessageService>();
            // The parameter must be a WPF Control. It gets the main window's options view model as
            // its data context before the message service shows it in a custom dialog titled
            // Application Settings.
            var optionsControl = (System.Windows.Controls.Control)param;
            optionsControl.DataContext = mainWindowViewModel.OptionsViewModel;
            messageService.ShowCustomDialog("Application Settings", optionsControl);
        }

        private void OpenProjectFolder()
        {
            // Opens the folder only if a project is open and its folder still exists on disk.
            if (this.application.ProjectManager.CurrentProject != null 
                && Directory.Exists(this.application.ProjectManager.CurrentProject.FileSystemLocation))
            {
                // The shell launch runs on a thread-pool thread, not the calling thread. The
                // lambda reads CurrentProject again when it runs, so it uses whichever project is
                // current at that moment.
                ThreadPool.QueueUserWorkItem((param) => Process.Start(application.ProjectManager.CurrentProject.FileSystemLocation));
            }
        }
        #endregion

        #region Public Methods
        public void Quit()
        {
            // The guard throws whenever QuitEnabled is false. QuitEnabled is cleared before
            // anything else, so a second call during shutdown hits this guard.
            if (!this.QuitEnabled)
            {
                throw new ApplicationException("Cannot quit at this time.");
            }

            this.QuitEnabled = false;
            // The order is fixed: first the before-close hook, then the application's own Quit,
            // then the close request.
            this.OnBeforeClose();
            this.application.Quit();
            this.OnRequestClose();
        }

        public void NewProject()
        {
            // The new-project request and the history request both hand the main window's
            // project-history view model to the listener.
            this.OnRequestShowNewProject(mainWindowViewModel.ProjectHistoryViewModel);
        }

        public void OpenProjectHistory()
        {
            this.OnRequestShowProjectHistory(mainWindowViewModel.ProjectHistoryViewModel);
        }

        public void ProjectProperties()
        {
            OnRequestProjectProperties();
        }

        private void SaveProject()
        {
            application.ProjectManager.SaveProject(false);
        }

        public void SaveScreenshotAs()
        {
            var filename = GetScreenshotFilename(true);
            // An empty name means the screenshot flag was off or the dialog was not confirmed, so
            // nothing is saved.
            if (!string.IsNullOrEmpty(filename))
            {
                this.SaveScreenshot(filename);
            }
        }

        public void SaveScreenshot(string filename)
        {
            // Returns without saving if screenshots are disabled or the screenshot request returns
            // no image.
            if (!this.ScreenshotCommandEnabled)
            {
                return;
            }

            var image = OnRequestScreenshot();
            if (image == null)
            {
                return;
            }

            // The image is disposed after the save, whether or not a file was written.
            using ( image)
            {
                // A name that is blank after trimming skips the save; the confirmation message
                // below still runs.
                filename = filename.Trim();
                if (filename.Length > 0)
                {
                    // The extension picks the format and is compared in lower case. For example,
                    // SHOT_002.JPG is written as JPEG, and an extension not listed, such as .gif,
                    // falls back to the image's single-argument Save.
                    switch (Path.GetExtension(filename).ToLower())
                    {
                            case ".png": image.Save(filename, ImageFormat.Png); break;
                            case ".tif":
                            case ".tiff": image.Save(filename, ImageFormat.Tiff); break;
                            case ".bmp": image.Save(filename, ImageFormat.Bmp); break;
                            case ".jpg":
                            case ".jpeg": image.Save(filename, ImageFormat.Jpeg); break;
                            default: image.Save(filename); break;
                    }
                }

                // The confirmation closes itself after three seconds.
                this.ShowTimedMessage($"Saved as {filename}", "Screenshot", ShowMessageImage.Info,
                                      TimeSpan.FromSeconds(3));
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the next unused numbered name as a full path without an extension. The directory
        /// comes from filename, else defaultDirectoryName, else the process's current directory. A
        /// trailing _number part is replaced by number+1 padded to the same width; otherwise _001
        /// is appended. Examples: screenshot.tif in folder P gives P\screenshot_001, shot_009 gives
        /// shot_010, a_b_7 gives a_b_8, and shot_v2 gives shot_v2_001.
        /// </summary>
        private string IncrementFilename(string filename, string defaultDirectoryName)
        {
            if (string.IsNullOrEmpty(defaultDirectoryName))
            {
                defaultDirectoryName = Directory.GetCurrentDirectory();
            }
            string directoryName = Path.GetDirectoryName(filename);
            if (string.IsNullOrEmpty(directoryName))
            {
                directoryName = defaultDirectoryName;
            }

            filename = Path.GetFileNameWithoutExtension(filename);

            string[] filenameParts = filename.Split('_');

            // Expected filename format "filename_XXX"  where XXX starts at 001
            int numberCount = 3;
            int currentFileVersion = 1;
            if (filenameParts.Length > 1)
            {
                // Get the last number of the file if possible
                int lastNumber;
                // The width of the old number is kept, so _09 becomes _10 and _0099 becomes _0100.
                // A number that outgrows its width simply gets longer, as _99 becomes _100.
                if (int.TryParse(filenameParts[filenameParts.Length - 1], out lastNumber))
                {
                    // Add 1 to each version number
                    numberCount = filenameParts[filenameParts.Length - 1].Length;
                    currentFileVersion = lastNumber + 1;
                    // Drops only the numeric part and joins the rest back, so underscores inside
                    // the base name are kept.
                    Array.Resize(ref filenameParts, filenameParts.Length - 1);
                    filename = string.Join("_", filenameParts);
                }
            }

            string currentFilename = filename + "_" + currentFileVersion.ToString(string.Format("D{0}", numberCount));
            // Searches any extension, so "x_001.png" also blocks "x_001.tif". The search is in the
            // directory the file is written to.
            while (Directory.GetFiles(directoryName, currentFilename + ".*", SearchOption.TopDirectoryOnly)
                            .Length > 0)
            {
                currentFileVersion++;
                currentFilename = filename + "_" + currentFileVersion.ToString(string.Format("D{0}", numberCount));
            }
            // No extension is added here; GetScreenshotFilename or the save dialog supplies it.
            return Path.Combine(directoryName, currentFilename);
        }

        /// <summary>
        /// Builds the target name for a screenshot. With prompt false it returns the next numbered
        /// name with the last used extension, or tif, and records it as lastSaveFilename. With
        /// prompt true it offers that name in a save dialog and returns the chosen file, or an
        /// empty string if the dialog is not confirmed. It also returns an empty string when
        /// screenshots are disabled.
        /// </summary>
        private string GetScreenshotFilename(bool prompt)
        {
            if (!this.ScreenshotCommandEnabled)
            {
                return "";
            }

            // The current project's folder is used when the last name carries no folder.
            string filename = IncrementFilename(lastSaveFilename, application.ProjectManager.CurrentProject.FileSystemLocation);

            // The filter has three entries, in the order Tiff, Jpeg, Bitmap, matching the 1-based
            // indices stored in lastFilterIndex below.
            string filterString = "Tiff Image (*.tif)|*.tif|Jpeg Image (*.jpg)|*.jpg|Bitmap Image (*.bmp)|*.bmp";
            // This extension keeps its leading dot, as in .tif, while the defaultExtension
            // fallback has none; Path.ChangeExtension accepts either form.
            string defaultExt = Path.GetExtension(lastSaveFilename);
            if (string.IsNullOrEmpty(defaultExt))
            {
                defaultExt = defaultExtension;
            }

            if (prompt)
            {
                FilePromptResults results =
                    this.PromptForSaveFile("Choose a file to save screenshot",
                                           application.ProjectManager.CurrentProject.FileSystemLocation,
                                           filename,
                                           filterString,
                                           defaultExt,
                                           true,
                                           lastFilterIndex);
                // On OK the chosen name becomes the base for the next screenshot, so numbering
                // continues from the name the user picked.
                if (results.Result == PromptResult.Ok)
                {
                    filename = results.SelectedFilename;
                    lastSaveFilename = filename;
                    // Remembers the dialog filter for next time. Any other extension leaves the
                    // previous index in place.
                    switch (Path.GetExtension(filename).ToLower())
                    {
                        case ".tif": lastFilterIndex = 1; break;
                        case ".jpg": lastFilterIndex = 2; break;
                        case ".bmp": lastFilterIndex = 3; break;
                    }
                    return filename;
                }
            }
            else
            {
                // IncrementFilename returns names without an extension, so this normally adds
                // defaultExt; for example, P\screenshot_001 becomes P\screenshot_001.tif.
                if (!Path.HasExtension(filename))
                {
                    filename = Path.ChangeExtension(filename, defaultExt);
                }
                lastSaveFilename = filename;
                return filename;
            }
            // Reached only when the dialog was not confirmed.
            return string.Empty;
        }
        #endregion

        #region Viewer control
        public ViewerControlViewModelBase ViewerControlViewModel
        {
            get { return this.viewerControlViewModel; }
            set
            {
                // Replacing the viewer control view model moves the PropertyChanged subscription
                // from the old instance to the new one, so the old instance no longer triggers
                // updates here. The flags are then refreshed.
                if (viewerControlViewModel != value)
                {
                    if (viewerControlViewModel != null)
                    {
                        viewerControlViewModel.PropertyChanged -= viewerControlViewModel_PropertyChanged;
                    }

                    viewerControlViewModel = value;

                    if (viewerControlViewModel != null)
                    {
                        viewerControlViewModel.PropertyChanged += viewerControlViewModel_PropertyChanged;
                    }

                    UpdateState();
                }
            }
        }

        private void viewerControlViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Refreshes the flags only when AlignmentMode changes; the property name is read by
            // reflection from ViewerControlViewModel.
            if (e.PropertyName == typeof(ViewerControlViewModel).GetProperty("AlignmentMode").Name)
            {
                UpdateState();
            }
        }
        #endregion

        #region Bug Report
        public System.Windows.Input.ICommand GenerateBugReportCommand
        {
          get { return (this.generateBugReportCommand ??
            (this.generateBugReportCommand = new RelayCommand((param) => this.GenerateBugReport()))); }         
        }

        private void GenerateBugReport()
        {
            // Builds a bug report view model from an empty string argument and hands it to
            // whatever listens for the show-bug-report request.
            var bugReport = new BugReportViewModel("");
            this.OnRequestShowBugReport(bugReport);
        }

        public System.Windows.Input.ICommand OpenBugReportFolderCommand
        {
            get
            {
                return (this.openBugReportFolderCommand ??
                        (this.openBugReportFolderCommand = new RelayCommand((param) => this.OpenBugReportFolder())));
            }
        }

        private void OpenBugReportFolder()
        {
            // The folder name comes from the BugReportFolderName key in the application's
            // appSettings and is joined to the application data directory.
            string bugReportFolderName = ConfigurationManager.AppSettings["BugReportFolderName"];
            string bugReportDirectory = Path.Combine(application.ConfigurationManager.AppDataDirectoryPath, bugReportFolderName);

            // Creating the folder first lets the shell open it even before any report has been
            // written.
            if (!Directory.Exists(bugReportDirectory))
            {
                Directory.CreateDirectory(bugReportDirectory);
            }

            // Unlike OpenProjectFolder, this launch runs on the calling thread.
            Process.Start(bugReportDirectory);
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Used, without a leading dot, when the last screenshot name has no extension.
        /// </summary>
        private const string defaultExtension = "tif";
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainWindowViewModel;
        private readonly ILayoutService layoutService;
        /// <summary>
        /// Starts as a bare name with no folder, so the first screenshot goes into the current
        /// project's folder as screenshot_001.tif. After that it holds the last full path that was
        /// saved or chosen.
        /// </summary>
        private string lastSaveFilename = "screenshot.tif";
        /// <summary>
        /// A 1-based index into the save dialog's filter list. It stays null until the user
        /// confirms the dialog with a tif, jpg or bmp name.
        /// </summary>
        private int? lastFilterIndex = null;

        private bool quitEnabled;
        private bool newProjectEnabled;
        private bool newProjectVisible;
        private bool openProjectHistoryEnabled;
        private bool importProjectEnabled;
        private bool projectPropertiesEnabled;
        private bool screenshotCommandEnabled;
        private bool saveProjectEnabled;
        private bool openProjectFolderEnabled;

        private System.Windows.Input.ICommand quitCommand;
        private System.Windows.Input.ICommand newCommand;
        private System.Windows.Input.ICommand historyCommand;
        private System.Windows.Input.ICommand propertiesCommand;
        private System.Windows.Input.ICommand saveScreenshotAsCommand;
        private System.Windows.Input.ICommand saveScreenshotCommand;
        private RelayCommand saveProjectCommand;
        private System.Windows.Input.ICommand openProjectFolderCommand;
        private System.Windows.Input.ICommand applicationSettingsMenuCommand;

        private ViewerControlViewModelBase viewerControlViewModel;
        private System.Windows.Input.ICommand generateBugReportCommand;
        private System.Windows.Input.ICommand openBugReportFolderCommand;

        #endregion
    }
 }
