// Stands in for a microscope plug-in's basic acquisition panel of the tile set panel: a plain
// object (no WPF control) whose properties set the microscope's field width and scan rotation.
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class AcquisitionSettingsControl : ITileLayerEditControl
    {
        private readonly OfflineMicroscope microscope;

        public AcquisitionSettingsControl(OfflineMicroscope microscope, Guid pluginGuid)
        {
            this.microscope = microscope;
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public bool CanServe(ITileLayer tileLayer) => tileLayer != null;

        public object Control => this;

        public double HfwMicrometers
        {
            get { return microscope.Hfw.Micrometers; }
            set { microscope.Hfw = Length.FromMicrometers(value); }
        }

        public double ScanRotationDegrees
        {
            get { return microscope.ScanRotationAngle.Degrees; }
            set { microscope.ScanRotationAngle = Angle.FromDegrees(value); }
        }

        public string FrameSize => OfflineMicroscope.FrameWidth + " x " + OfflineMicroscope.FrameHeight;
    }
}
