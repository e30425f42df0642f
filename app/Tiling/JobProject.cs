using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>
    /// The project that jobs created without one (MipJob, StitchJob importing into the project)
    /// add their layers to: the current project of the application's project manager, set up
    /// when the tile layer manager is created.
    /// </summary>
    public static class JobProject
    {
        public static Func<PerseusProject> Current { get; set; } = () => null;

        /// <summary>The current project, or an exception when there is none.</summary>
        public static PerseusProject Get()
        {
            return Current() ?? throw new InvalidOperationException("There is no current project.");
        }
    }
}
