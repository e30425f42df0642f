using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Logging;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Loads the plug-ins: every public, non-abstract type implementing <see cref="IPlugin"/> with a
    /// parameterless constructor in the *.dll files of a folder (by default the folder of this
    /// assembly). A file or type that fails to load is logged and skipped.
    /// </summary>
    public class PluginContainer : IPluginContainer, IUIPluginContainer
    {
        private readonly Dictionary<Guid, IPlugin> plugins = new Dictionary<Guid, IPlugin>();

        public IDictionary<Guid, IPlugin> Plugins => plugins;

        /// <summary>The plug-in whose services <see cref="GetCurrentService{T}"/> prefers (the active microscope's).</summary>
        public IPlugin CurrentPlugin { get; set; }

        /// <summary>Creates the plug-ins found in <paramref name="folder"/> (not yet initialized).</summary>
        public void Load(string folder)
        {
            string ownName = typeof(IPlugin).Assembly.GetName().Name;
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    var assembly = Assembly.LoadFrom(file);
                    // Only assemblies built against this one can hold plug-ins.
                    if (!assembly.GetReferencedAssemblies().Any(a => a.Name == ownName))
                        continue;
                    types = assembly.GetExportedTypes();
                }
                catch (BadImageFormatException)
                {
                    // Not a .NET assembly: not a plug-in.
                    continue;
                }
                catch (Exception ex)
                {
                    Log.WriteException("Plug-in assembly could not be loaded: " + file, "Error", "PluginContainer", ex);
                    continue;
                }
                foreach (var type in types)
                {
                    try
                    {
                        if (!typeof(IPlugin).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                            continue;
                    }
                    catch (Exception)
                    {
                        // A type that can't be loaded here (e.g. one built on WPF under Mono) is no plug-in.
                        continue;
                    }
                    try
                    {
                        Add((IPlugin)Activator.CreateInstance(type));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Plug-in could not be created: " + type.FullName, "Error", "PluginContainer", ex);
                    }
                }
            }
        }

        public void Add(IPlugin plugin)
        {
            if (!plugins.ContainsKey(plugin.Guid))
                plugins.Add(plugin.Guid, plugin);
        }

        /// <summary>Initializes every plug-in; one that fails is logged and removed.</summary>
        public void Initialize(IPerseusApplication application)
        {
            foreach (var plugin in plugins.Values.ToList())
            {
                try
                {
                    plugin.Initialize(application);
                    Log.Write("Plug-in loaded: " + plugin.Name + " " + plugin.Version);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Plug-in could not be initialized: " + plugin.Name, "Error", "PluginContainer", ex);
                    plugins.Remove(plugin.Guid);
                }
            }
        }

        public T GetService<T>() where T : class => GetServices<T>().FirstOrDefault();

        public IEnumerable<T> GetServices<T>() where T : class => GetControlInterfaces<T>();

        /// <summary>The plug-ins' user-interface parts (edit panels, toolbars) are among their services.</summary>
        public IList<T> GetControlInterfaces<T>()
        {
            return plugins.Values.SelectMany(p => p.Services ?? Enumerable.Empty<object>()).OfType<T>().ToList();
        }

        public T GetCurrentService<T>() where T : class
        {
            var current = CurrentPlugin?.Services?.OfType<T>().FirstOrDefault();
            return current ?? GetService<T>();
        }

        public ITileLayerManager GetTileLayerManager(ITileLayer tileLayer)
        {
            return tileLayer == null ? null : GetServices<ITileLayerManager>().FirstOrDefault(m => m.CanServe(tileLayer));
        }
    }
}
