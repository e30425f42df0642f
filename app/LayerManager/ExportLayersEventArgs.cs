/*
 * Carries the two LayerExporter notifications: a progress percentage and the layer being copied.
 * The exporter raises the activity event when the file loop reaches another layer, and once for
 * each top-level copy as it is added to the target.
 */
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.LayerManager
{
    public class ExportLayersProgressChangedEventArgs : EventArgs
    {
        public ExportLayersProgressChangedEventArgs(double progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        /// <summary>0..100.</summary>
        public double ProgressPercentage { get; }
    }

    public class ExportLayersCurrentActivityChangedEventArgs : EventArgs
    {
        public ExportLayersCurrentActivityChangedEventArgs(ILayer currentLayer)
        {
            CurrentLayer = currentLayer;
        }

        /// <summary>The layer being exported.</summary>
        public ILayer CurrentLayer { get; }
    }
}
