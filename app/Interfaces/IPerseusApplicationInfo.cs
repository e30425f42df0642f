using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>What the program runs as: its version, the microscope platform and the plug-ins.</summary>
    public interface IPerseusApplicationInfo
    {
        System.Version Version { get; }
        /// <summary>The microscope model in use ("Offline" without a microscope).</summary>
        string CurrentPlatform { get; }
        /// <summary>Names and versions of the loaded plug-ins.</summary>
        IEnumerable<string> ActivePlugins { get; }
        /// <summary>True when no microscope is driven (offline viewer).</summary>
        bool IsOfflineViewer { get; }
    }
}
