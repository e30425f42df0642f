/*
 * Backs a project-history window. It exposes the stored project list from configuration settings,
 * tracks the selected entry, and offers commands to create, open, import, delete and show
 * projects. New-project input is validated each time the name is set, and messages are kept in a
 * per-property dictionary that the IDataErrorInfo indexer hands to bindings. Long work goes to the
 * project manager's background load, import and delete calls, whose results come back through its
 * finished events; some are handled by one-shot handlers that detach themselves. Enable, visible
 * and signal flags are plain properties that raise change notifications for the view.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Rendario.Applications.Perseus.Interfaces;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Base;
using Rendario.Logging;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Interfaces;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services; 
namespace Rendario.Applications.Perseus.ViewModels {
    
    public class ProjectHistoryViewModel : ViewModelBase, IDataErrorInfo {

        protected readonly Interfaces.IProjectManager projectManager;
        private readonly IConfigurationManager configManager;
        protected readonly ISelectionServiceHandler selectionServiceHandler;
        private readonly IMessageService msgService;      
       
        /// <summary>
        /// Holds at most one message per property name. AddError overwrites an earlier message, and
        /// a missing key means the property is valid.
        /// </summary>
        private Dictionary<string, string> errors;

        private ProjectInfo selectedProject;
        private string newProjectName = string.Empty;
        private string newProjectDescription = string.Empty;
        private string newProjectDataFolder = string.Empty;

        private ICommand browseNewProjectDataFolderCommand;
        private ICommand openProjectCommand;
        private ICommand newProjectCommand;
        private ICommand goToProjectCommand;
        private ICommand deleteCommand;
        private ICommand showNewProjectCommand;
        private bool showNewProjectEnabled;
        private bool showNewProjectVisisble;
        private ICommand showImportProjectCommand;
        private bool showImportProjectEnabled;
        private bool showImportProjectVisible;
        private bool canDeleteProject;
        private bool canGoToProject;
        private bool newProjectEnabled;
        private bool openProjectEnabled;
        private ICommand browseImportProjectDataFolderCommand;
        private ICommand importProjectCommand;
        /// <summary>
        /// Starts true, so input is accepted until an import clears it.
        /// </summary>
        private bool acceptsInput = true;
        /// <summary>
        /// Stays false except while PulseClosingSignal runs.
        /// </summary>
        private bool closingSignal = false;

        public ProjectHistoryViewModel(IPerseusApplication application, IConfigurationManager configManager, Interfaces.IProjectManager  projectManager)
        {
            this.selectionServiceHandler = application.ServiceContainer.GetService<ISelectionServiceHandler>();

            WindowCaption = "Project History";
            OpenActionTitle = "Open Project";

            this.projectManager = projectManager;
            this.configManager = configManager;
            // Starts the new-project folder at the manager's default. RefreshDefaults and a
            // successful NewProject restore the same value.
            this.NewProjectDataFolder = projectManager.ProjectDataFolder;
                        
            var licenseManager = application.ServiceContainer.GetService<Plugin.Interfaces.Services.ILicenseManager>();
            
            // The license manager is optional. When it is absent, ShowNewProjectVisisble keeps its
            // default of false while the enabled flags below are still set.
            if (licenseManager != null)
            {                
                ShowNewProjectVisisble = licenseManager.CanCreateProjects;
            }

            ShowNewProjectEnabled = true;
            ShowImportProjectEnabled = true;
            ShowImportProjectVisible = true; 

            errors = new Dictionary<string,string>();

            // These subscriptions last for the life of the view model. The delete handler reports
            // every background delete the manager finishes, not only the ones started here.
            this.projectManager.ProjectDeleteInBackgroundFinished += ProjectManager_DeleteInBackgroundFinished;
            this.projectManager.CurrentProjectChanged += ProjectManager_CurrentProjectChanged;

            msgService = application.ServiceContainer.GetService<IMessageService>();
        }

        void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            // Recomputed from the manager on each change rather than taken from the event
            // arguments.
            HasProjectOpened = this.projectManager.CurrentProject != null;
        }
                

        private void AddError(string propertyName, string error) {
            errors[propertyName] = error;
        }

        private bool HasError(string propertyName) {
            return errors.ContainsKey(propertyName);
        }
        
        private void RemoveError(string propertyName) {
            errors.Remove(propertyName);
        }

        public string Error {
            // Returns null, so no object-level error is reported and all validation messages come
            // through the indexer.
            get { return null; }
        }

        /// <summary>
        /// Bindings query this by property name, and null means no error. In this class only
        /// NewProjectName ever gets an entry.
        /// </summary>
        public string this[string propertyName] {
            get { 
                if (!errors.ContainsKey(propertyName))
                    return null;

                return errors[propertyName];
            }
        }

        public void RefreshDefaults()
        {
            NewProjectDataFolder = projectManager.ProjectDataFolder;
        }

        public ObservableCollection<Interfaces.ProjectInfo> Projects {
            // Fetched from the settings on every get, because nothing is cached here.
            get { return configManager.GetSettings<IProjectHistory>().Projects; }
        }

        /// <summary>
        /// Determines if a project name is available.
        /// </summary>
        /// <param name="projectName">The name to check if it is available.</param>
        /// <returns>Indicates if the name is available.</returns>
        private bool IsProjectNameAvailable(string projectName)
        {
            
            // Compares with ==, so the match is exact and case-sensitive. With an entry named
            // "Roads", the name "roads" counts as available but "Roads" does not.
            foreach (ProjectInfo pi in Projects)
                if (pi.DisplayName == projectName)
                    return false;

            return true;
        }
     
        public ProjectInfo SelectedProject {
            get {
                return selectedProject;
            }
            
            set {
                // The enable flags are recomputed only when the selection actually changes.
                if (selectedProject != value) {
                    selectedProject = value;
                    OpenProjectEnabled = selectedProject != null;
                    CanGoToProject = selectedProject != null;

                    // Deleting is refused for the project that is open now, compared by Guid. If
                    // the open project and the selection share a Guid, CanDeleteProject is false
                    // while Open and Go To stay enabled. With no project open, any selection can
                    // be deleted.
                    CanDeleteProject = selectedProject != null && (projectManager.CurrentProject == null || selectedProject.Guid != projectManager.CurrentProject.Guid);

                    OnPropertyChanged("SelectedProject");
                }
            }
        }
       
        public string WindowCaption { get; protected set; }
        
        public string OpenActionTitle { get; protected set; }

        public string NewProjectName {
            get {
                return newProjectName;
            }

            set {
                // Always validates, even when the value is unchanged, so assigning the same name
                // again refreshes the error and NewProjectEnabled.
                SetNewProjectName(value); 
            }
        }

        /// <summary>
        /// ignoreProjectDataFolder is passed as true only for a name read from an import folder,
        /// where the folder check is skipped.
        /// </summary>
        private void SetNewProjectName(string value, bool ignoreProjectDataFolder = false)
        {
            // The stored name is trimmed, so "  Roads " is validated and saved as "Roads".
            newProjectName = value.Trim();
            // The old message is cleared first. The checks below then add at most one message,
            // from the first check that fails.
            RemoveError("NewProjectName");
            string errorMessage = string.Empty;
            if (FileNameHelper.IsInvalid(newProjectName, "Project Name", out errorMessage))
            {
                AddError("NewProjectName", errorMessage);
            }

            // The uniqueness and folder checks run only if the name is a valid file name, so a
            // name with illegal characters shows that message instead of a uniqueness one.
            if (!HasError("NewProjectName"))
            {
                // The folder check uses the current NewProjectDataFolder. Changing the folder
                // later does not re-run it, because the folder setter does not call this
                // validation.
                if (!IsProjectNameAvailable(newProjectName))
                    AddError("NewProjectName", "Project Name must be unique");
                else if (!ignoreProjectDataFolder && !projectManager.IsProjectDataFolderAvailable(newProjectName, newProjectDataFolder))
                    AddError("NewProjectName", "Project Path is used by some other project");
            }

            // An empty name disables creation even though it carries no error message from the
            // uniqueness checks.
            NewProjectEnabled = !string.IsNullOrEmpty(newProjectName) && !HasError("NewProjectName");

            // Raised last, so bindings re-read the updated error through the indexer.
            OnPropertyChanged("NewProjectName");    
        }

        public string NewProjectDescription {
            get {
                return newProjectDescription;
            }

            set {
                if (newProjectDescription != value) {
                    newProjectDescription = value;
                    OnPropertyChanged("NewProjectDescription");
                }
            }
        }

        public string NewProjectDataFolder {
            get {
                return newProjectDataFolder;
            }

            set {
                if (newProjectDataFolder != value) {
                    newProjectDataFolder = value;
                    OnPropertyChanged("NewProjectDataFolder");
                }
            }
        }

        public ICommand BrowseNewProjectDataFolderCommand {
            get {
                // Created on first get and reused afterwards, and the command parameter is
                // ignored. The same pattern backs every command property below.
                if (this.browseNewProjectDataFolderCommand == null)
                    this.browseNewProjectDataFolderCommand = new RelayCommand(param => this.BrowseNewProjectDataFolder());

                return browseNewProjectDataFolderCommand;
            }
        }

        public void BrowseNewProjectDataFolder()
        {
            // The dialog opens at the current folder. Any result other than Ok leaves the folder
            // as it was.
            DirectoryPromptResults results = 
                PromptForDirectory(this.NewProjectDataFolder, "New Project Folder", true, System.Environment.SpecialFolder.MyComputer);

            if (results.Result == PromptResult.Ok)
                this.NewProjectDataFolder = results.SelectedPath;
        }
                
        public ICommand OpenProjectCommand {
            get {
                if (this.openProjectCommand == null)
                    this.openProjectCommand = new RelayCommand(param => this.OpenProject());

                return openProjectCommand;
            }
        }

        public ICommand NewProjectCommand
        {
            get
            {
                if (newProjectCommand == null)
                    newProjectCommand = new RelayCommand(param => NewProject());
                return newProjectCommand;
            }
        }

        public ICommand GoToProjectCommand {
            get {
                if (this.goToProjectCommand == null)
                    this.goToProjectCommand = new RelayCommand(param => this.GoToProject());

                return goToProjectCommand;
            }
        }

        public ICommand DeleteProjectCommand {
            get {
                if (this.deleteCommand == null)
                    this.deleteCommand = new RelayCommand(param => this.Delete());

                return deleteCommand;
            }
        }

        public ICommand ShowNewProjectCommand {
            get {
                if (this.showNewProjectCommand == null)
                    this.showNewProjectCommand = new RelayCommand(param => this.ShowNewProject());

                return showNewProjectCommand;
            }
        }

        public bool ShowNewProjectEnabled {
            get {
                return showNewProjectEnabled;
            }
            
            set {
                if (showNewProjectEnabled != value) {
                    showNewProjectEnabled = value;
                    OnPropertyChanged("ShowNewProjectEnabled");
                }
            }
        }   
     
        public bool ShowNewProjectVisisble {
            get {
                return showNewProjectVisisble;
            }
            
            set {
                if (showNewProjectVisisble != value) {
                    showNewProjectVisisble = value;
                    OnPropertyChanged("ShowNewProjectVisisble");
                }
            }
        }  
        
        public ICommand ShowImportProjectCommand {
            get {
                if (this.showImportProjectCommand == null)
                    this.showImportProjectCommand = new RelayCommand(param => this.ShowImportProject());

                return showImportProjectCommand;
            }
        }

        public bool ShowImportProjectEnabled {
            get {
                return showImportProjectEnabled;
            }
            
            set {
                if (showImportProjectEnabled != value) {
                    showImportProjectEnabled = value;
                    OnPropertyChanged("ShowImportProjectEnabled");
                }
            }
        }  
               
        public bool ShowImportProjectVisible {
            get {
                return showImportProjectVisible;
            }
            
            set {
                if (showImportProjectVisible != value) {
                    showImportProjectVisible = value;
                    OnPropertyChanged("ShowImportProjectVisible");
                }
            }
        }   

        public bool CanDeleteProject {
            get {
                return canDeleteProject;
            }
            set {
                if (canDeleteProject != value) {
                    canDeleteProject = value;
                    OnPropertyChanged("CanDeleteProject");
                }
            }
        }

        public bool CanGoToProject {
            get {
                return canGoToProject;
            }

            // Unlike the setters above, this one raises the notification even when the value is
            // unchanged. NewProjectEnabled and OpenProjectEnabled do the same.
            protected set {
                canGoToProject = value;
                OnPropertyChanged("CanGoToProject");
            }
        }

        public bool NewProjectEnabled {
            get {
                return newProjectEnabled;
            }
            
            private set {
                newProjectEnabled = value;
                OnPropertyChanged("NewProjectEnabled");
            }
        }

        public bool OpenProjectEnabled {
            get {
                return openProjectEnabled;
            }

            private set {
                openProjectEnabled = value;
                OnPropertyChanged("OpenProjectEnabled");
            }
        }

        public virtual void NewProject()
        {
            // Creation runs synchronously. On failure the error is logged and shown, and the
            // method returns before the reset below, so the name, description and folder stay
            // filled in for another try.
            try
            {
                this.projectManager.NewProject(this.NewProjectName, this.NewProjectDescription, this.NewProjectDataFolder, true);
            }
            catch (Exception ex)
            {
                 Log.WriteException("Ecxeption thrown while trying to create new project.", "InternalError", "ProjectHistoryViewModel", ex); 
                 ShowMessage(ex.Message, "Error creating new project", ShowMessageButtons.Ok, ShowMessageImage.Error);                    
                 return;
            }           
                                              
            // Select the first layer group that supports selection.
            foreach (LayerGroup group in projectManager.CurrentProject.LayerGroups)
            {
                // HasFlag tests only the Selection bit, so a group with more permissions still
                // qualifies. If no group has the bit, nothing is selected.
                if (group.Permissions.HasFlag(LayerPermission.Selection))
                {
                    selectionServiceHandler.Select(group);
                    break;
                }
            }

            // Clearing the name goes through validation, which also sets NewProjectEnabled to
            // false for the empty name.
            this.NewProjectName = string.Empty;
            this.NewProjectDescription = string.Empty;
            // The folder returns to the manager's default rather than staying on the folder just
            // used.
            this.NewProjectDataFolder = projectManager.ProjectDataFolder;
        }

        public virtual void OpenProject()
        {
            // Needs a selection. OpenProjectEnabled is true only while SelectedProject is
            // non-null.
            OpenProject(SelectedProject.FileSystemLocation);
        }


        protected void OpenProject(string fileSystemLocation)
        {
            // Declared as null first, so the lambda can refer to itself when unsubscribing.
            EventHandler<ProjectLoadInBackgroundFinishedEventArgs> onFinished = null;
            // Runs when the background load ends and detaches itself, so a later load does not
            // report through it.
            onFinished = (object o, ProjectLoadInBackgroundFinishedEventArgs e) =>
            {
                this.projectManager.ProjectLoadInBackgroundFinished -= onFinished;
                if (e.Exception != null)
                {
                    Log.WriteException("Exception while loading project.", "InternalError", "ProjectHistoryViewModel", e.Exception);
                    ShowMessage(e.Exception.Message, "Error Opening Project", ShowMessageButtons.Ok, ShowMessageImage.Error);      
                }
            };

            try
            {
                this.projectManager.ProjectLoadInBackgroundFinished += onFinished;
                // The name and description are cleared as soon as the load starts, before it is
                // known whether the load succeeds.
                this.projectManager.LoadProjectInBackground(fileSystemLocation);                
                this.NewProjectName = string.Empty;              
                this.NewProjectDescription = string.Empty;
            }
            catch (Exception ex)
            {
                // The handler is removed when the load fails to start, so it does not fire for a
                // later, unrelated load.
                this.projectManager.ProjectLoadInBackgroundFinished -= onFinished;
                Log.WriteException("Exception while loading project.", "InternalError", "ProjectHistoryViewModel", ex);
                ShowMessage(ex.Message, "Error Opening Project", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }

        public void GoToProject()
        {
            // Hands the folder path to Process.Start only when the folder exists. Otherwise the
            // call does nothing and shows no message.
            if (Directory.Exists(SelectedProject.FileSystemLocation))
            {
                Process.Start(SelectedProject.FileSystemLocation);
            }
        }

        public void ShowNewProject()
        {
            this.OnRequestShowNewProject(this);
        }

        public void ShowImportProject()
        {
            this.OnRequestShowImportProject();
        }

        private void Delete()
        {
            try
            {
                // Yes deletes the project through the manager in the background. No removes only
                // the history entry and leaves the data. Cancel does nothing.
                ShowMessageResult result =
                    ShowMessage("Would you like to delete the project data as well?", "Remove Project", ShowMessageButtons.YesNoCancel, ShowMessageImage.Question);
                                
                if (result == ShowMessageResult.Yes)
                {
                    // The outcome of the background delete is reported by
                    // ProjectManager_DeleteInBackgroundFinished, not here. This catch only covers
                    // exceptions thrown while starting it or while removing the entry.
                    this.projectManager.DeleteProjectInBackground(this.SelectedProject.Guid);
                }
                else if (result == ShowMessageResult.No)
                {
                    // The entry is removed from the same settings list that Projects returns.
                    configManager.GetSettings<IProjectHistory>().Projects.Remove(this.SelectedProject);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Error deleting project", "InternalError", "ProjectHistoryViewModel", ex);
                this.ShowMessage(ex.Message, "Error deleting project");                
            }
        }
      

        void ProjectManager_DeleteInBackgroundFinished(object sender, ProjectDeleteInBackgroundFinishedEventArgs e)
        {
            // Handles failures only, so a successful delete shows no message.
            if (e.Exception != null)
            {
                Log.WriteException("Exception while deleting project.", "InternalError", "ProjectHistoryViewModel", e.Exception);
                ShowMessage(e.Exception.Message, "Error Deleting Project", ShowMessageButtons.Ok, ShowMessageImage.Error);                
            }
        }
            
        public string ImportProjectFolder {
            get {
                // Kept in the project settings rather than in a field, so the browse dialog below
                // opens at the last import folder.
                return configManager.GetSettings<IProjectSettings>().DefaultImportProjectFolder;
            }

            set {
                IProjectSettings settings = configManager.GetSettings<IProjectSettings>();
                if (settings.DefaultImportProjectFolder != value) {
                    settings.DefaultImportProjectFolder = value;
                    OnPropertyChanged("ImportProjectFolder");                    
                }
            }
        }

        public ICommand BrowseImportProjectDataFolderCommand {
            get {
                if (this.browseImportProjectDataFolderCommand == null)
                    this.browseImportProjectDataFolderCommand = new RelayCommand(param => this.BrowseImportProjectDataFolder());

                return browseImportProjectDataFolderCommand;
            }
        }

        public void BrowseImportProjectDataFolder()
        {
            // The user picks the project XML file, and only its folder is kept.
            FilePromptResults results =
                PromptForOpenFile("Import Project", this.ImportProjectFolder, "MapsProject.xml", "Project files (*.xml)|*.xml", "xml");

            if (results.Result == PromptResult.Ok)
            {
                try
                {
                    var importProjectXmlFilename = results.SelectedFilename.Trim();
                    // For "C:\Data\Roads\project.xml" the folder becomes "C:\Data\Roads".
                    // GetDirectoryName gives null for a root path, which the check below treats as
                    // no folder.
                    this.ImportProjectFolder = Path.GetDirectoryName(importProjectXmlFilename);

                    if (!string.IsNullOrEmpty(this.ImportProjectFolder))
                    {
                        string projectName = projectManager.ReadProjectName(this.ImportProjectFolder);
                        // The imported name is validated without the data-folder check, so a name
                        // already in the history still shows the uniqueness error before the
                        // import.
                        SetNewProjectName(projectName, true);
                    }
                    else
                    {
                        this.NewProjectName = "";
                    }
                }
                catch (Exception ex)
                {
                    // XML and serialization failures are wrapped so the user sees a format message
                    // instead of the parser text, with the original kept as the inner exception.
                    // Other exceptions show their own message.
                    if (ex is System.Runtime.Serialization.SerializationException
                        || ex is System.Xml.XmlException)
                    {
                        ex = new Exception("Project format not supported.", ex);
                    }
                    ShowMessage(ex.Message, "Error Importing", ShowMessageButtons.Ok, ShowMessageImage.Error);    
                }
            }            
        }

        public ICommand ImportProjectCommand {
            get {
                if (this.importProjectCommand == null)
                    this.importProjectCommand = new RelayCommand(param => this.ImportProject());

                return importProjectCommand;
            }
        }

        /// <summary>
        /// openByDefault matters only when the import matches an existing project in the same
        /// folder.
        /// </summary>
        public void ImportProject(bool openByDefault = false)
        {
            // Captures the input state before the import starts. It is restored by onFinished
            // when the background load ends, or in the catch below when the import fails to
            // start.
            var initialAcceptsInput = AcceptsInput;

            EventHandler<ProjectLoadInBackgroundFinishedEventArgs> onFinished = null;
            // One-shot handler. It removes itself on first call, so it reacts only to the load
            // that this import starts.
            onFinished = (object o, ProjectLoadInBackgroundFinishedEventArgs e) =>
            {
                this.projectManager.ProjectLoadInBackgroundFinished -= onFinished;
                this.AcceptsInput = initialAcceptsInput;

                if (e.Exception != null)
                {
                    ShowMessage(e.Exception.Message, "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                }
                else
                {
                    PulseClosingSignal();
                    this.NewProjectName = string.Empty;
                }
            };   
            
            try
            {
                // The definition file is found by the configured file name, not by the file chosen
                // in the browse dialog. A differently named file can be picked there and still
                // fail here.
                var projectXmlFullPath = Path.Combine(this.ImportProjectFolder, configManager.GetSettings<IProjectSettings>().ProjectDataFilename);

                if (File.Exists(projectXmlFullPath))
                {
                    bool doImport = false;
                    bool duplicateFound = false;

                    // Duplicates are found by the project Guid, not by name or path.
                    var importFileGuid = projectManager.ReadProjectGuid(this.ImportProjectFolder);
                    
                    //Determine whether the project being imported already exists.
                    foreach (var project in Projects)
                    {
                        if (project.Guid == importFileGuid)
                        {
                            duplicateFound = true;
                            // The folder comparison ignores case, so "C:\Data\Roads" and
                            // "c:\data\roads" count as the same folder.
                            bool sameProjectFolder = string.Equals(this.ImportProjectFolder, project.FileSystemLocation,
                                                                   StringComparison.InvariantCultureIgnoreCase);

                            // If the selected project was just been selected as the result of a new project/import attempt
                            // just open it.
                            if (sameProjectFolder && openByDefault)
                            {
                                break;
                            }

                            // Otherwise, ask the user what to do.
                            var duplicateSolution = PromptForDuplicateProjectSolution(sameProjectFolder);

                            // DoNothing and None end the import before AcceptsInput changes or the
                            // handler is attached, so nothing needs restoring. ImportAsNew and
                            // ImportCopy both import. A result not listed here leaves doImport
                            // false, so the existing project is opened below.
                            switch (duplicateSolution)
                            {
                                case DuplicateProjectSolution.DoNothing:
                                    return;
                                case DuplicateProjectSolution.None:
                                    return;
                                case DuplicateProjectSolution.ImportAsNew:
                                    doImport = true;
                                    break;
                                case DuplicateProjectSolution.ImportCopy:
                                    doImport = true;
                                    break;
                            }
                            // Only the first project with a matching Guid is considered.
                            break;
                        }
                    }

                    // A null version is treated like the oldest format. Version ranks a missing
                    // part below zero, so 1.5 and 2.0 itself take the first prompt. 2.0.0 and
                    // 2.0.3 are above 2.0 but below 2.1, so they take the second. 2.1 and later
                    // are imported without a prompt.
                    Version importVersion = projectManager.ReadProjectVersion(this.ImportProjectFolder);
                    if (importVersion == null || importVersion <= new Version(2,0))
                    {
                        string format = String.Format("This project was created in {0} and must be converted. After a project has been converted it may no longer be opened in {1}.\r\nDo you want to continue?", "Maps 1.1", "Maps 1.1");
                        var ans = base.ShowMessage(format, "Project conversion", ShowMessageButtons.YesNo, ShowMessageImage.Warning);
                        // Any answer but Yes stops the import before input state or the handler
                        // are touched.
                        if (ans != ShowMessageResult.Yes)
                        {
                            //not going to import this if it was made before version 2.1
                            return;  
                        }
                    }
                    else if(importVersion < new Version(2,1))
                    {
                        string format = String.Format("This project was created in {0} and must be converted. After a project has been converted it may no longer be opened in {1}.\r\nDo you want to continue?", "Maps 2.0", "Maps 2.0");
                        var ans = base.ShowMessage(format, "Project conversion", ShowMessageButtons.YesNo, ShowMessageImage.Warning);
                        if(ans != ShowMessageResult.Yes)
                        {
                            //not going to import this if it was made before version 2.1
                            return;                                              
                        }
                    }

                    // A duplicate that is not re-imported is opened in place. The closing signal
                    // is pulsed at once, without waiting for the background load to finish.
                    if (duplicateFound && !doImport) 
                    {      
                        OpenProject(this.ImportProjectFolder);
                        PulseClosingSignal();             
                    }
                    else 
                    {                                             
                        try
                        {
                            // Input is blocked before the import begins and given back by
                            // onFinished.
                            this.AcceptsInput = false;
                            this.projectManager.ProjectLoadInBackgroundFinished += onFinished;
                            // NewProjectName holds the name read while browsing, or whatever the
                            // user changed it to.
                            this.projectManager.ImportProjectInBackground(this.NewProjectName, this.ImportProjectFolder);
                        }
                        catch
                        {
                            // Detaches the one-shot handler and gives input back when the import
                            // fails to start. Otherwise it would fire on the next unrelated load. The rethrow
                            // reaches the outer catch, which shows the message.
                            this.projectManager.ProjectLoadInBackgroundFinished -= onFinished;
                            this.AcceptsInput = initialAcceptsInput;
                            throw;
                        }
                    }
                    
                              
                }
                else
                {
                    // Thrown so the outer catch shows the same error dialog as other failures.
                    throw new ArgumentException(String.Format("Project definition file \"{0}\" not found.", projectXmlFullPath));
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }            
        }

       

        public bool ClosingSignal {
            // The flag is true only inside PulseClosingSignal, so the view can react to the change
            // notification for true.
            get { return closingSignal; }
            private set
            {
                closingSignal = value;
                OnPropertyChanged("ClosingSignal");
            }
        }

        private void PulseClosingSignal()
        {
            // Raises two notifications, true then false, so a listener sees a single edge and the
            // flag is left false. The finally block resets it even if a listener throws.
            try
            {
                ClosingSignal = true;
            }
            finally
            {
                ClosingSignal = false;
            }
        }

        public bool AcceptsInput {
            get
            {
                return acceptsInput;
            }
            set
            {
                // The setter always notifies, even for the same value.
                acceptsInput = value;
                OnPropertyChanged("AcceptsInput");
            }
        }
                
        /// <summary>
        /// Set only from ProjectManager_CurrentProjectChanged, and the setter raises no change
        /// notification.
        /// </summary>
        public bool HasProjectOpened { get; private set; }
    }
}
