using System;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The program's back end as the view models see it.</summary>
    public interface IPerseusApplication
    {
        /// <summary>Raised when the program must be started again (e.g. after a licence change).</summary>
        event EventHandler<RestartRequestedEventArgs> RestartRequested;

        IServiceContainer ServiceContainer { get; }
        IPluginContainer PluginContainer { get; }
        IConfigurationManager ConfigurationManager { get; }
        IProjectManager ProjectManager { get; }
        IProjectWatcher ProjectWatcher { get; }
        IJobDirector JobDirector { get; }
        ITileLayerManager TileLayerManager { get; }
        IImagePyramidManager ImagePyramidManager { get; }
        IStitchManager StitchManager { get; }
        IImageAnalysisManager ImageAnalysisManager { get; }
        /// <summary>The microscope in use, or null while there is none.</summary>
        IMicroscopeManager ActiveMicroscopeManager { get; }
        IPerseusApplicationInfo PerseusApplicationInfo { get; }

        /// <summary>Creates and connects every manager, service and plug-in.</summary>
        void Initialize();

        /// <summary>Saves the settings and stops the background work before the program ends.</summary>
        void Quit();

        /// <summary>The group that new annotations go into (created when the project has none).</summary>
        LayerGroup GetAnnotationLayerGroup(PerseusProject project);
    }

    public class RestartRequestedEventArgs : EventArgs
    {
        public RestartRequestedEventArgs(params string[] addArgs)
        {
            AddArgs = addArgs ?? new string[0];
        }

        /// <summary>Command-line arguments to add for the new start.</summary>
        public System.Collections.Generic.IEnumerable<string> AddArgs { get; }
    }
}
