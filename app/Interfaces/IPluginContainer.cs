using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The loaded plug-ins and the services they offer.</summary>
    public interface IPluginContainer
    {
        /// <summary>The loaded plug-ins by Guid.</summary>
        IDictionary<Guid, IPlugin> Plugins { get; }

        /// <summary>The first service of type T any plug-in offers, or null.</summary>
        T GetService<T>() where T : class;

        /// <summary>Every service of type T the plug-ins offer.</summary>
        IEnumerable<T> GetServices<T>() where T : class;

        /// <summary>The service of type T of the active microscope's plug-in, else the first one, or null.</summary>
        T GetCurrentService<T>() where T : class;

        /// <summary>The plug-in tile layer manager that serves <paramref name="tileLayer"/>, or null.</summary>
        Plugin.Interfaces.ITileLayerManager GetTileLayerManager(ITileLayer tileLayer);
    }
}
