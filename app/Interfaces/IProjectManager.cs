using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Creates, opens, saves, imports and deletes projects. A project is a folder holding its data
    /// file (IProjectSettings.ProjectDataFilename). The *InBackground methods return at once and
    /// work on a worker thread; their events are raised on that thread.
    /// </summary>
    public interface IProjectManager
    {
        PerseusProject CurrentProject { get; }
        /// <summary>The folder in which new projects are created.</summary>
        string ProjectDataFolder { get; }

        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;
        event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;
        event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;
        event EventHandler<ProjectLoadBeginEventArgs> ProjectLoadBegin;
        event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;
        event EventHandler<ProjectLoadProgressChangedEventArgs> ProjectLoadProgressChanged;
        event EventHandler<EventArgs<string>> ProjectLoadCurrentActivityDescriptionChanged;
        event EventHandler<ProjectLoadInBackgroundFinishedEventArgs> ProjectLoadInBackgroundFinished;
        event EventHandler<ProjectDeleteBeginEventArgs> ProjectDeleteBegin;
        event EventHandler<ProjectDeleteEndEventArgs> ProjectDeleteEnd;
        event EventHandler<ProjectDeleteProgressChangedEventArgs> ProjectDeleteProgressChanged;
        event EventHandler<ProjectDeleteInBackgroundFinishedEventArgs> ProjectDeleteInBackgroundFinished;

        /// <summary>Creates a project folder <paramref name="name"/> under <paramref name="dataFolder"/>, writes it and lists it in the history; with <paramref name="makeCurrent"/> it becomes the current project before this returns.</summary>
        PerseusProject NewProject(string name, string description, string dataFolder, bool makeCurrent);
        /// <summary>Saves the current project.</summary>
        void SaveProject(bool quietly);
        /// <summary>Saves <paramref name="project"/> into its folder.</summary>
        void SaveProject(PerseusProject project, bool quietly, bool raiseEvents);
        void LoadProjectInBackground(string fileSystemLocation);
        /// <summary>Opens the project in <paramref name="folder"/> under the name <paramref name="projectName"/>; a copy of a project already in the history is cloned into the data folder with a Guid of its own.</summary>
        void ImportProjectInBackground(string projectName, string folder);
        /// <summary>Deletes the project's folder and its history entry.</summary>
        void DeleteProjectInBackground(Guid projectGuid);
        PerseusProject ReadProject(string fileSystemLocation, bool readOnly);
        string ReadProjectName(string folder);
        Guid ReadProjectGuid(string folder);
        /// <summary>The data file's format version; null for the oldest format.</summary>
        System.Version ReadProjectVersion(string folder);
        /// <summary>True when no folder <paramref name="projectName"/> exists yet in <paramref name="dataFolder"/>.</summary>
        bool IsProjectDataFolderAvailable(string projectName, string dataFolder);
    }
}
