using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>The layer selection as plug-ins see it.</summary>
    public interface ISelectionService
    {
        /// <summary>The current layer's adapter (an <see cref="ITileLayer"/>, <see cref="IAnnotationLayer"/> ... where it is one), or null.</summary>
        IPluginLayer CurrentLayer { get; }

        /// <summary>Makes the layer the only selected and the current layer.</summary>
        void SelectLayer(IPluginLayer layer);

        event EventHandler CurrentLayerChanged;
    }
}
