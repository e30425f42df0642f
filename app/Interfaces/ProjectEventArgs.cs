/*
 * Defines the payloads of the IProjectManager events for a project change, a save, a load and a
 * delete. Each class keeps its constructor arguments in get-only properties, so handlers cannot
 * change a payload while it is passed between them. The begin and end classes carry either a
 * cancel callback or nothing. The progress classes carry a percentage, and the background-finished
 * classes report failure through an exception that may be null.
 */
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class CurrentProjectChangedEventArgs : EventArgs
    {
        public CurrentProjectChangedEventArgs(PerseusProject previousProject, PerseusProject currentProject)
        {
            PreviousProject = previousProject;
            CurrentProject = currentProject;
        }

        public PerseusProject PreviousProject { get; }
        /// <summary>The new current project; null when the project was closed.</summary>
        public PerseusProject CurrentProject { get; }
    }

    public class CurrentProjectWillBeSavedEventArgs : EventArgs
    {
        /// <summary>
        /// Quietly is stored as given, and the has-been-saved args hold the same flag, so handlers
        /// can tell quiet saves from others both before and after a save.
        /// </summary>
        public CurrentProjectWillBeSavedEventArgs(bool quietly) { Quietly = quietly; }
        /// <summary>True when the save shows no dialog.</summary>
        public bool Quietly { get; }
    }

    public class CurrentProjectHasBeenSavedEventArgs : EventArgs
    {
        public CurrentProjectHasBeenSavedEventArgs(bool quietly) { Quietly = quietly; }
        public bool Quietly { get; }
    }

    public class ProjectLoadBeginEventArgs : EventArgs
    {
        /// <summary>
        /// The handler is stored as given, so a listener should test it for null before it invokes
        /// it.
        /// </summary>
        public ProjectLoadBeginEventArgs(EventHandler cancelHandler) { CancelHandler = cancelHandler; }
        /// <summary>Call to cancel the load.</summary>
        public EventHandler CancelHandler { get; }
    }

    /// <summary>
    /// Carries no data: the outcome of a background load comes separately in
    /// ProjectLoadInBackgroundFinishedEventArgs.
    /// </summary>
    public class ProjectLoadEndEventArgs : EventArgs
    {
    }

    public class ProjectLoadProgressChangedEventArgs : EventArgs
    {
        public ProjectLoadProgressChangedEventArgs(double progressPercentage) { ProgressPercentage = progressPercentage; }
        /// <summary>0 to 100.</summary>
        public double ProgressPercentage { get; }
    }

    public class ProjectLoadInBackgroundFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// A handler tests Exception for null to tell success from failure, because this type only
        /// holds the exception.
        /// </summary>
        public ProjectLoadInBackgroundFinishedEventArgs(Exception exception) { Exception = exception; }
        /// <summary>Why the load failed; null on success.</summary>
        public Exception Exception { get; }
    }

    /// <summary>
    /// Like the load pair, the delete begin and end payloads carry no data, and failure comes in
    /// ProjectDeleteInBackgroundFinishedEventArgs.
    /// </summary>
    public class ProjectDeleteBeginEventArgs : EventArgs
    {
    }

    public class ProjectDeleteEndEventArgs : EventArgs
    {
    }

    public class ProjectDeleteProgressChangedEventArgs : EventArgs
    {
        public ProjectDeleteProgressChangedEventArgs(double progressPercentage) { ProgressPercentage = progressPercentage; }
        /// <summary>0 to 100.</summary>
        public double ProgressPercentage { get; }
    }

    public class ProjectDeleteInBackgroundFinishedEventArgs : EventArgs
    {
        public ProjectDeleteInBackgroundFinishedEventArgs(Exception exception) { Exception = exception; }
        /// <summary>Why the delete failed; null on success.</summary>
        public Exception Exception { get; }
    }
}
