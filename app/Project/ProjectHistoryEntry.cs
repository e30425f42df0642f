using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One opening of a project: on which microscope platform, which machine, when.</summary>
    public class ProjectHistoryEntry
    {
        public ProjectHistoryEntry(Guid platform, string machineName, DateTime time)
        {
            Platform = platform;
            MachineName = machineName;
            Time = time;
        }

        /// <summary>Guid of the microscope plug-in in use (Guid.Empty without one).</summary>
        public Guid Platform { get; }

        public string MachineName { get; }

        public DateTime Time { get; }
    }
}
