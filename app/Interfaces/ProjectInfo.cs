/*
 * Holds one history entry as an immutable Guid, display name and folder, and ToString returns the
 * display name so lists of entries show the project name.
 */
using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>An entry of the project history.</summary>
    public class ProjectInfo
    {
        public ProjectInfo(Guid guid, string displayName, string fileSystemLocation)
        {
            Guid = guid;
            DisplayName = displayName;
            FileSystemLocation = fileSystemLocation;
        }

        public Guid Guid { get; }
        public string DisplayName { get; }
        /// <summary>The project folder.</summary>
        public string FileSystemLocation { get; }

        public override string ToString() => DisplayName;
    }
}
