using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>
    /// What the jobs that src creates without it (MipJob, StitchJob importing into the project,
    /// HolderFiducialAcquireJob) work with: the application's current project and its plug-ins.
    /// Set up when the application's tile layer manager is created.
    /// </summary>
    public static class JobContext
    {
        public static Func<PerseusProject> CurrentProject { get; set; } = () => null;

        public static IPluginContainer PluginContainer { get; set; }

        /// <summary>The current project, or an exception when there is none.</summary>
        public static PerseusProject GetProject()
        {
            return CurrentProject() ?? throw new InvalidOperationException("There is no current project.");
        }
    }
}
