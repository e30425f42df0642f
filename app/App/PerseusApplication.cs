/*
 * Builds and wires the program's back end. The constructor registers the configuration manager and
 * message service. Initialize then adds the other services, the job director, project manager,
 * selection service, project watcher and the four managers, loads and initializes the plug-ins,
 * and picks the active microscope. Until Initialize has run, the managers, plug-in container and
 * info properties are null. Quit saves the project and settings, waits for the job director and
 * disposes the plug-ins.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;
using ITileLayerManager = Rendario.Applications.Perseus.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// The program's back end. The constructor makes the service container and the message
    /// service (the screen subscribes to it before <see cref="Initialize"/>); Initialize creates
    /// and connects the settings, services, managers and plug-ins, then picks the microscope.
    /// </summary>
    public class PerseusApplication : IPerseusApplication
    {
        private readonly ServiceContainer serviceContainer = new ServiceContainer();
        private readonly PerseusConfigurationManager configurationManager = new PerseusConfigurationManager();
        private JobDirector jobDirector;
        private ProjectManager projectManager;
        private PluginContainer pluginContainer;

        public PerseusApplication()
        {
            serviceContainer.AddService<IConfigurationManager>(configurationManager);
            serviceContainer.AddService(new MessageService());
        }

        public event EventHandler<RestartRequestedEventArgs> RestartRequested;

        public IServiceContainer ServiceContainer => serviceContainer;
        public IPluginContainer PluginContainer => pluginContainer;
        public IConfigurationManager ConfigurationManager => configurationManager;
        public IProjectManager ProjectManager => projectManager;
        public IProjectWatcher ProjectWatcher { get; private set; }
        public IJobDirector JobDirector => jobDirector;
        public ITileLayerManager TileLayerManager { get; private set; }
        public IImagePyramidManager ImagePyramidManager { get; private set; }
        public IStitchManager StitchManager { get; private set; }
        public IImageAnalysisManager ImageAnalysisManager { get; private set; }
        public IMicroscopeManager ActiveMicroscopeManager { get; private set; }
        public IPerseusApplicationInfo PerseusApplicationInfo { get; private set; }

        /// <summary>The App.config key OfflinePluginGuid: the plug-in that stands in for a microscope when none is attached.</summary>
        public static Guid OfflinePluginGuid
        {
            get
            {
                Guid guid;
                // A missing or unparsable App.config value gives Guid.Empty.
                return Guid.TryParse(System.Configuration.ConfigurationManager.AppSettings["OfflinePluginGuid"], out guid) ? guid : Guid.Empty;
            }
        }

        public void Initialize()
        {
            Log.Write("Initializing; application data in " + configurationManager.AppDataDirectoryPath);
            serviceContainer.AddService(new LicenseManager());
            serviceContainer.AddService(new LayoutService());
            serviceContainer.AddService(new DispatcherService());
            serviceContainer.AddService(new SystemLockService());
            serviceContainer.AddService(new LayerLockService());
            serviceContainer.AddService(new StitchingService());

            jobDirector = new JobDirector();
            serviceContainer.AddService<IJobDirector>(jobDirector);
            serviceContainer.AddService(new JobTaskService(jobDirector));
            // The platform is read through a lambda at each call, because ActiveMicroscopeManager
            // is chosen only at the end of Initialize.
            projectManager = new ProjectManager(configurationManager, () => ActiveMicroscopeManager?.PluginGuid ?? Guid.Empty);
            serviceContainer.AddService<IProjectManager>(projectManager);
            var selectionService = new SelectionService(projectManager);
            serviceContainer.AddService(selectionService);
            // The watcher must exist before CreateManagers, which passes it to three of the
            // managers.
            ProjectWatcher = new ProjectWatcher(projectManager, selectionService);
            serviceContainer.AddService<IProjectWatcher>(ProjectWatcher);

            // The container is created, still empty, before CreateManagers because the tile layer
            // manager takes it; plug-ins are loaded into it only afterwards.
            pluginContainer = new PluginContainer();
            serviceContainer.AddService(pluginContainer);
            CreateManagers(selectionService);
            // This service needs StitchManager and ImagePyramidManager, hence it comes after
            // CreateManagers.
            serviceContainer.AddService(new LayersManagerService(projectManager, StitchManager, ImagePyramidManager));

            // Plug-ins are loaded and initialized last, once the services and managers reachable
            // through this application exist.
            pluginContainer.Load(ApplicationFolder);
            pluginContainer.Initialize(this);
            // The microscope is chosen after the plug-in container's Initialize, which removes
            // plug-ins that fail, so a failed plug-in's microscope is never picked.
            ActiveMicroscopeManager = ChooseMicroscope(pluginContainer, OfflinePluginGuid);
            // CurrentPlugin becomes the plug-in whose Services list holds the chosen manager, so
            // GetCurrentService prefers that plug-in's services; it is null when no microscope was
            // found.
            pluginContainer.CurrentPlugin = ActiveMicroscopeManager == null ? null
                : pluginContainer.Plugins.Values.FirstOrDefault(p => p.Services != null && p.Services.Contains(ActiveMicroscopeManager));
            PerseusApplicationInfo = new PerseusApplicationInfo(this, OfflinePluginGuid);
            Log.Write("Initialized; microscope: " + PerseusApplicationInfo.CurrentPlatform);
        }

        /// <summary>The stitching, pyramid, tile layer and image analysis managers.</summary>
        private void CreateManagers(ISelectionServiceHandler selection)
        {
            // The tile layer manager gets the active microscope through a lambda, so it sees the
            // choice made later in Initialize.
            TileLayerManager = new global::Rendario.Applications.Perseus.Tiling.TileLayerManager(configurationManager, projectManager, pluginContainer,
                selection, () => ActiveMicroscopeManager);
            ImageAnalysisManager = new global::Rendario.Applications.Perseus.Tiling.ImageAnalysisManager(projectManager, ProjectWatcher);
            StitchManager = new global::Rendario.Applications.Perseus.StitchManager.PerseusStitchManager(projectManager, ProjectWatcher);
            ImagePyramidManager = new global::Rendario.Applications.Perseus.ImagePyramidManager.PerseusImagePyramidManager(projectManager, ProjectWatcher);
        }

        /// <summary>The folder of this assembly (where it was loaded from, also under shadow copying).</summary>
        public static string ApplicationFolder => Path.GetDirectoryName(new Uri(typeof(PerseusApplication).Assembly.CodeBase).LocalPath);

        /// <summary>A real microscope when a plug-in offers one, else the offline stand-in, else null.</summary>
        public static IMicroscopeManager ChooseMicroscope(IPluginContainer plugins, Guid offlinePluginGuid)
        {
            var microscopes = plugins.GetServices<IMicroscopeManager>().ToList();
            // With managers from the offline plug-in and a microscope plug-in, the microscope's is
            // returned whatever their order. With only the offline one, that one is returned; with
            // none, null.
            return microscopes.FirstOrDefault(m => m.PluginGuid != offlinePluginGuid) ?? microscopes.FirstOrDefault();
        }

        public void Quit()
        {
            Log.Write("Quitting");
            if (projectManager?.CurrentProject != null)
            {
                try
                {
                    // The project is saved quietly; a failure is only logged, so quitting still
                    // stops jobs, saves settings and disposes plug-ins.
                    projectManager.SaveProject(true);
                }
                catch (Exception ex)
                {
                    Log.WriteException("The project could not be saved on quitting.", "Error", "PerseusApplication", ex);
                }
            }
            // Stops the running job and waits up to 10 seconds for the worker thread.
            jobDirector?.Shutdown(TimeSpan.FromSeconds(10));
            configurationManager.Save();
            // The list is copied, and it is empty when Initialize never ran.
            foreach (var plugin in pluginContainer?.Plugins.Values.OfType<IDisposable>().ToList() ?? new System.Collections.Generic.List<IDisposable>())
                plugin.Dispose();
        }

        /// <summary>Asks the start to end this process and start the program again with <paramref name="addArgs"/>.</summary>
        public void RequestRestart(params string[] addArgs)
        {
            RestartRequested?.Invoke(this, new RestartRequestedEventArgs(addArgs));
        }

        public LayerGroup GetAnnotationLayerGroup(PerseusProject project)
        {
            const string name = "Annotations";
            // Only a plain LayerGroup named Annotations matches; a derived group type with that
            // name is passed over. The group is created and added on the first call, so later
            // calls return the same one.
            var group = project.LayerGroups.FirstOrDefault(g => g.GetType() == typeof(LayerGroup) && g.DisplayName == name);
            if (group == null)
            {
                group = new LayerGroup { DisplayName = name };
                project.LayerGroups.Add(group);
            }
            return group;
        }
    }
}
