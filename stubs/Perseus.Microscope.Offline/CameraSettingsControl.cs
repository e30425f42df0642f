// Stands in for a microscope plug-in's advanced acquisition panel: a plain object whose properties
// set the live camera's frame interval and gamma.
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class CameraSettingsControl : IAdvancedAcquisitionParametersControl
    {
        private readonly OfflineCamera camera;

        public CameraSettingsControl(OfflineCamera camera, Guid pluginGuid)
        {
            this.camera = camera;
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public bool CanServe(ITileLayer tileLayer) => tileLayer != null;

        public object Control => this;

        public int FrameIntervalMilliseconds
        {
            get { return camera.FrameIntervalMilliseconds; }
            set { camera.FrameIntervalMilliseconds = Math.Max(10, value); }
        }

        public double Gamma
        {
            get { return camera.Gamma; }
            set { camera.Gamma = value; }
        }
    }
}
