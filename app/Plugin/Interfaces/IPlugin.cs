using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>
    /// A plug-in: a public type in a *.dll beside the application that the plug-in container
    /// creates with its parameterless constructor and initializes once.
    /// </summary>
    public interface IPlugin
    {
        Guid Guid { get; }

        string Name { get; }

        System.Version Version { get; }

        /// <summary>Connects the plug-in to the application; <see cref="Services"/> is filled from here on.</summary>
        void Initialize(IPerseusApplication application);

        /// <summary>
        /// What the plug-in offers (microscope manager, live imaging source, tile layer managers,
        /// edit and toolbar controls ...); the plug-in container hands these out by type.
        /// </summary>
        IEnumerable<object> Services { get; }
    }
}
