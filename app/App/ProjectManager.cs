/*
 * Creates, opens, imports, saves and deletes projects, each a folder with a data file, and keeps
 * the current project, raising events around each step. Loading, importing and deleting run on new
 * background threads and raise their events there. Each of these is bracketed by Begin and End
 * events and ends with a Finished event carrying any error. History updates are sent back to the
 * synchronization context captured in the constructor. The old current project is saved quietly
 * before another becomes current. Each new project, and each load that isn't cancelled, gets a
 * platform entry, is written and moves to the top of the history.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.BaseExceptions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Projects on disk: a project is a folder holding its data file (ProjectDataFilename). Every
    /// project created or opened goes to the top of the project history. History changes are made
    /// on the thread that created the manager (the user-interface thread) when it has a
    /// synchronization context.
    /// </summary>
    public class ProjectManager : IProjectManager
    {
        private readonly IConfigurationManager configuration;
        private readonly Func<Guid> currentPlatform;
        private readonly SynchronizationContext uiContext;
        private PerseusProject currentProject;

        /// <param name="currentPlatform">The Guid of the microscope plug-in in use, recorded in each project's history.</param>
        public ProjectManager(IConfigurationManager configuration, Func<Guid> currentPlatform)
        {
            this.configuration = configuration;
            this.currentPlatform = currentPlatform ?? (() => Guid.Empty);
            // Captured here, so the manager must be built on the user-interface thread for history
            // changes to be marshalled there; with no context, they run on whichever thread makes
            // them.
            uiContext = SynchronizationContext.Current;
        }

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;
        public event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;
        public event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;
        public event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;
        public event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;
        public event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;
        public event EventHandler<EventArgs<string>> ProjectLoadCurrentActivityDescriptionChanged;
        public event EventHandler<ProjectLoadInBackgroundFinishedEventArgs> ProjectLoadInBackgroundFinished;
        public event EventHandler<ProjectDeleteBeginEventArgs> ProjectDeleteBegin;
        public event EventHandler<ProjectDeleteEndEventArgs> ProjectDeleteEnd;
        public event EventHandler<ProjectDeleteProgressChangedEventArgs> ProjectDeleteProgressChanged;
        public event EventHandler<ProjectDeleteInBackgroundFinishedEventArgs> ProjectDeleteInBackgroundFinished;

        public PerseusProject CurrentProject => currentProject;

        public string ProjectDataFolder
        {
            get
            {
                var settings = Settings;
                return string.IsNullOrEmpty(settings.ProjectDataFolder) ? settings.DefaultProjectDataFolder : settings.ProjectDataFolder;
            }
        }

        private IProjectSettings Settings => configuration.GetSettings<IProjectSettings>();

        private IProjectHistory History => configuration.GetSettings<IProjectHistory>();

        private string DataFilePath(string folder) => Path.Combine(folder, Settings.ProjectDataFilename);

        public PerseusProject NewProject(string name, string description, string dataFolder, bool makeCurrent)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A project needs a name.", nameof(name));
            // NewProjectFolder throws ProjectException when the name holds invalid file name
            // characters or names an existing folder, so an existing project is never written
            // over.
            string folder = NewProjectFolder(name, string.IsNullOrEmpty(dataFolder) ? ProjectDataFolder : dataFolder);
            Directory.CreateDirectory(folder);
            var project = new PerseusProject(name, description ?? string.Empty, folder);
            // Each new project starts with one layer group, "Layers", and the default holder type
            // from the settings when the holder manager knows its Guid.
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Layers" });
            var holder = HolderManager.HolderManager.GetHolderManager().GetHolderTypeByGuid(Settings.DefaultHolderTypeGuid);
            if (holder != null)
                project.HolderDefinition = holder;
            project.AddHistoryEntry(currentPlatform());
            Write(project);
            RecordInHistory(project);
            if (makeCurrent)
            {
                if (currentProject != null)
                    SaveProject(currentProject, true, true);
                SetCurrentProject(project);
            }
            return project;
        }

        public void SaveProject(bool quietly)
        {
            var project = currentProject;
            if (project != null)
                SaveProject(project, quietly, true);
        }

        public void SaveProject(PerseusProject project, bool quietly, bool raiseEvents)
        {
            if (raiseEvents)
                CurrentProjectWillBeSaved?.Invoke(this, new CurrentProjectWillBeSavedEventArgs(quietly));
            try
            {
                Write(project);
            }
            finally
            {
                // HasBeenSaved is raised even when Write throws, and the exception still reaches
                // the caller, so with raiseEvents the two events always come as a pair.
                if (raiseEvents)
                    CurrentProjectHasBeenSaved?.Invoke(this, new CurrentProjectHasBeenSavedEventArgs(quietly));
            }
        }

        public void LoadProjectInBackground(string fileSystemLocation)
        {
            // Returns at once; the outcome arrives through ProjectLoadInBackgroundFinished, raised
            // on the background thread.
            RunInBackground("Project load", () => Load(fileSystemLocation, null));
        }

        public void ImportProjectInBackground(string projectName, string folder)
        {
            RunInBackground("Project load", () => Load(folder, projectName));
        }

        public void DeleteProjectInBackground(Guid projectGuid)
        {
            RunInBackground("Project delete", () =>
            {
                Exception error = null;
                ProjectDeleteBegin?.Invoke(this, new ProjectDeleteBeginEventArgs());
                try
                {
                    Delete(projectGuid);
                }
                catch (Exception ex)
                {
                    error = ex;
                    Log.WriteException("Project could not be deleted.", "Error", "ProjectManager", ex);
                }
                // End and Finished are raised whether or not deletion failed; Finished carries the
                // exception, or null on success.
                ProjectDeleteEnd?.Invoke(this, new ProjectDeleteEndEventArgs());
                ProjectDeleteInBackgroundFinished?.Invoke(this, new ProjectDeleteInBackgroundFinishedEventArgs(error));
            });
        }

        public PerseusProject ReadProject(string fileSystemLocation, bool quietly)
        {
            string path = DataFilePath(fileSystemLocation);
            if (!File.Exists(path))
                throw new ProjectException(string.Format("Project definition file \"{0}\" not found.", path));
            return PerseusProject.ReadFrom(path);
        }

        public string ReadProjectName(string folder) => PerseusProject.ReadName(DataFilePath(folder));

        public Guid ReadProjectGuid(string folder) => PerseusProject.ReadGuid(DataFilePath(folder));

        public Version ReadProjectVersion(string folder) => PerseusProject.ReadVersion(DataFilePath(folder));

        public bool IsProjectDataFolderAvailable(string projectName, string dataFolder)
        {
            // A blank name, or one with characters not allowed in a file name such as '/', is
            // never available. Otherwise the name is free when no folder of that name exists in
            // dataFolder, or in ProjectDataFolder when dataFolder is null.
            if (string.IsNullOrWhiteSpace(projectName) || projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            return !Directory.Exists(Path.Combine(dataFolder ?? ProjectDataFolder, projectName));
        }

        /// <summary>Makes <paramref name="project"/> (or nothing) the current project.</summary>
        public void SetCurrentProject(PerseusProject project)
        {
            var previous = currentProject;
            if (previous == project)
                return;
            currentProject = project;
            CurrentProjectChanged?.Invoke(this, new CurrentProjectChangedEventArgs(previous, project));
        }

        /// <summary>The folder for a new project <paramref name="name"/> in <paramref name="dataFolder"/>; throws when it can't be made there.</summary>
        private string NewProjectFolder(string name, string dataFolder)
        {
            if (!IsProjectDataFolderAvailable(name, dataFolder))
                throw new ProjectException(string.Format("The folder \"{0}\" already exists.", Path.Combine(dataFolder, name)));
            return Path.Combine(dataFolder, name);
        }

        /// <summary>Writes the project's data file into its folder.</summary>
        private void Write(PerseusProject project)
        {
            // Locking on the project keeps two writes of the same project through this method,
            // such as a background load and a save, from overlapping.
            lock (project)
                project.WriteTo(DataFilePath(project.FileSystemLocation));
        }

        private static void RunInBackground(string name, Action work)
        {
            new Thread(() => work()) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>
        /// Opens the project in <paramref name="folder"/>. An import (<paramref name="importName"/>
        /// given) renames it: a project not yet in the history stays in its folder; a copy of one
        /// already listed (same Guid) is cloned into the data folder under the new name and gets a
        /// Guid of its own.
        /// </summary>
        private void Load(string folder, string importName)
        {
            bool cancelled = false;
            Exception error = null;
            // A listener can cancel through the callback in the event args. The flag is checked
            // only after the project has been read, and copied on a clone. A cancelled load leaves
            // the current project, history and data file untouched, but a copy already made stays
            // on disk.
            ProjectLoadBegin?.Invoke(this, new ProjectLoadBeginEventArgs((s, e) => cancelled = true));
            try
            {
                var listed = History.Projects.Select(p => p.Guid).ToList();
                // Cloning happens only on import, and only when the project's Guid is already
                // listed in the history; with an empty history, the data file isn't read here at
                // all.
                bool clone = importName != null && listed.Count > 0 && listed.Contains(ReadProjectGuid(folder));
                if (clone)
                {
                    Activity("Copying project files");
                    folder = CopyIntoDataFolder(folder, importName);
                }
                // An import that clones rises to 50 while copying, then reports 60, 80 and 100;
                // any other load reports 10, 80 and 100.
                Progress(clone ? 60 : 10);
                Activity("Reading project");
                var project = ReadProject(folder, false);
                Progress(80);
                if (importName != null)
                    project.DisplayName = importName;
                if (clone)
                    project.Guid = Guid.NewGuid();
                if (!cancelled)
                {
                    if (currentProject != null)
                        SaveProject(currentProject, true, true);
                    // The history entry, new name and Guid are stored by writing the data file
                    // before the project is listed and made current.
                    project.AddHistoryEntry(currentPlatform());
                    Write(project);
                    RecordInHistory(project);
                    Progress(100);
                    SetCurrentProject(project);
                }
            }
            catch (Exception ex)
            {
                error = ex;
                // Any failure, including a folder clash when cloning, is logged and handed to
                // ProjectLoadInBackgroundFinished; End and Finished are raised either way.
                Log.WriteException("Project could not be opened: " + folder, "Error", "ProjectManager", ex);
            }
            ProjectLoadEnd?.Invoke(this, new ProjectLoadEndEventArgs());
            ProjectLoadInBackgroundFinished?.Invoke(this, new ProjectLoadInBackgroundFinishedEventArgs(error));
        }

        private string CopyIntoDataFolder(string source, string name)
        {
            string target = NewProjectFolder(name, ProjectDataFolder);
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // The path relative to the source is rebuilt under the target: with source P\A,
                // the file P\A\tiles\1.png goes to <target>\tiles\1.png.
                string destination = Path.Combine(target, files[i].Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(files[i], destination);
                // Copying fills the first half of the load progress: with 4 files, it reports
                // 12.5, 25, 37.5 and 50.
                Progress(50.0 * (i + 1) / files.Length);
            }
            return target;
        }

        private void Delete(Guid projectGuid)
        {
            var info = History.Projects.FirstOrDefault(p => p.Guid == projectGuid);
            if (info == null)
                throw new ProjectException("The project is not in the project history.");
            // The project stops being current before its files go, so CurrentProjectChanged fires
            // with null before the folder is removed.
            if (currentProject != null && currentProject.Guid == projectGuid)
                SetCurrentProject(null);
            string folder = info.FileSystemLocation;
            // When the folder is already gone, only the history entry is removed.
            if (Directory.Exists(folder))
            {
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    File.SetAttributes(files[i], FileAttributes.Normal);
                    File.Delete(files[i]);
                    ProjectDeleteProgressChanged?.Invoke(this, new ProjectDeleteProgressChangedEventArgs(100.0 * (i + 1) / files.Length));
                }
                Directory.Delete(folder, true);
            }
            OnUiThread(() => History.Projects.Remove(info));
        }

        /// <summary>Puts the project first in the history, replacing its earlier entry (matched by Guid).</summary>
        private void RecordInHistory(PerseusProject project)
        {
            OnUiThread(() =>
            {
                var projects = History.Projects;
                // Every entry with the same Guid is removed first, so a project appears once, at
                // index 0, under its current name and folder.
                foreach (var old in projects.Where(p => p.Guid == project.Guid).ToList())
                    projects.Remove(old);
                projects.Insert(0, new ProjectInfo(project.Guid, project.DisplayName, project.FileSystemLocation));
            });
        }

        private void OnUiThread(Action action)
        {
            // The action runs inline when there is no captured context or the caller is already on
            // it; otherwise Send blocks the background thread until the UI thread has run the
            // action.
            if (uiContext == null || SynchronizationContext.Current == uiContext)
                action();
            else
                uiContext.Send(_ => action(), null);
        }

        private void Progress(double percent)
        {
            ProjectLoadProgressChanged?.Invoke(this, new ProjectLoadProgressChangedEventArgs(percent));
        }

        private void Activity(string text)
        {
            ProjectLoadCurrentActivityDescriptionChanged?.Invoke(this, new EventArgs<string>(text));
        }
    }
}
