using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Changes the current project's layer tree on behalf of plug-ins and panels.</summary>
    public interface ILayersManagerService
    {
        /// <summary>Removes the layer (a group with its content) from the project.</summary>
        void DeleteLayer(IPluginLayer layer);

        /// <summary>
        /// Moves the layer into <paramref name="targetGroup"/> at <paramref name="index"/> (its
        /// position there afterwards; null puts it at the end, the front).
        /// </summary>
        void MoveLayer(IPluginLayer layer, ILayerGroup targetGroup, int? index);

        /// <summary>A layer was added to the current project.</summary>
        event EventHandler<LayerEventArgs> LayerAdded;
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(IPluginLayer layer)
        {
            Layer = layer;
        }

        public IPluginLayer Layer { get; private set; }
    }
}
