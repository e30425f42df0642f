// Stands in for a microscope plug-in: the plug-in container finds this type in
// Perseus.Microscope.Offline.dll beside the application. Initialize connects the simulated
// microscope and offers it with its camera, tile layer manager and panel controls; Dispose (on
// quitting) stops the camera and disconnects.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class OfflineMicroscopePlugin : IPlugin, IDisposable
    {
        /// <summary>Also the App.config value OfflinePluginGuid.</summary>
        public static readonly Guid OfflinePluginGuid = new Guid("6f1c2b7e-4d3a-4e59-9b0c-2a8d5e7f1c34");

        private readonly List<object> services = new List<object>();
        private OfflineMicroscope microscope;
        private OfflineCamera camera;

        public Guid Guid => OfflinePluginGuid;

        public string Name => "Offline microscope";

        public System.Version Version => typeof(OfflineMicroscopePlugin).Assembly.GetName().Version;

        public IEnumerable<object> Services => services;

        public void Initialize(IPerseusApplication application)
        {
            if (services.Count > 0)
                return;
            microscope = new OfflineMicroscope(Guid);
            camera = new OfflineCamera(microscope);
            microscope.Connect();
            services.AddRange(new object[]
            {
                microscope,
                camera,
                new OfflineTileLayerManager(microscope),
                new AcquisitionSettingsControl(microscope, Guid),
                new CameraSettingsControl(camera, Guid),
                new AutoFocusToolbarControl(microscope, Guid),
                new TemplateSettingsControl()
            });
        }

        public void Dispose()
        {
            camera?.Stop();
            microscope?.Disconnect();
        }
    }
}
