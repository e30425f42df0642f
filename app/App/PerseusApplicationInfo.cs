/*
 * Answers version, platform, plug-in and offline questions by reading the application on each
 * call, so the values follow whatever microscope and plug-ins it holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.BuildInfo;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>Read live from the application: version, platform and plug-ins.</summary>
    public class PerseusApplicationInfo : IPerseusApplicationInfo
    {
        private readonly IPerseusApplication application;
        private readonly Guid offlinePluginGuid;

        public PerseusApplicationInfo(IPerseusApplication application, Guid offlinePluginGuid)
        {
            this.application = application;
            this.offlinePluginGuid = offlinePluginGuid;
        }

        public Version Version => BuildInformation.Version;

        /// <summary>
        /// With no active microscope, the platform reads "Offline".
        /// </summary>
        public string CurrentPlatform => application.ActiveMicroscopeManager?.MicroscopeModel ?? "Offline";

        /// <summary>
        /// The list is empty when there is no plug-in container.
        /// </summary>
        public IEnumerable<string> ActivePlugins =>
            application.PluginContainer?.Plugins.Values.Select(p => p.Name + " " + p.Version).ToList() ?? new List<string>();

        public bool IsOfflineViewer
        {
            get
            {
                var microscope = application.ActiveMicroscopeManager;
                // Offline means there is no microscope, or the chosen one belongs to the offline
                // plug-in.
                return microscope == null || microscope.PluginGuid == offlinePluginGuid;
            }
        }
    }
}
