// Stands in for a microscope plug-in's toolbar button of the tile set panel: a plain object with a
// caption whose Execute runs the microscope's auto focus.
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class AutoFocusToolbarControl : ITileLayerToolbarControl
    {
        private readonly OfflineMicroscope microscope;

        public AutoFocusToolbarControl(OfflineMicroscope microscope, Guid pluginGuid)
        {
            this.microscope = microscope;
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public bool CanServe(ITileLayer tileLayer) => tileLayer != null;

        public object Control => this;

        public string Caption => "Auto focus";

        public bool CanExecute => microscope.IsConnected;

        public void Execute() => microscope.AutoFocus();
    }
}
