using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Where projects are kept and how their data file is named.</summary>
    public interface IProjectSettings
    {
        /// <summary>The folder in which new projects are created.</summary>
        string ProjectDataFolder { get; set; }
        /// <summary>The data folder used when none has been chosen (a "Projects" folder under the user's documents).</summary>
        string DefaultProjectDataFolder { get; }
        /// <summary>The name of the data file inside a project folder.</summary>
        string ProjectDataFilename { get; }
        /// <summary>The folder last imported from.</summary>
        string DefaultImportProjectFolder { get; set; }
        /// <summary>The holder type new projects get.</summary>
        Guid DefaultHolderTypeGuid { get; set; }
    }
}
