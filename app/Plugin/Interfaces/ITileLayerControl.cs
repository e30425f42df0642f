using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A plug-in's panel content for a tile layer; <see cref="Control"/> is what the view shows.</summary>
    public interface ITileLayerControl
    {
        Guid PluginGuid { get; }

        bool CanServe(ITileLayer tileLayer);

        object Control { get; }
    }
}
