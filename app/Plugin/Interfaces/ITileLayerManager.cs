using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>
    /// A plug-in's kind of tile layer: which layers it serves and what it allows for them. (The
    /// application's own manager is Perseus.Interfaces.ITileLayerManager.)
    /// </summary>
    public interface ITileLayerManager
    {
        string DisplayName { get; }

        /// <summary>Whether the user may create layers of this kind.</summary>
        bool IsUserCreatable { get; }

        string TileLayerDefaultName { get; }

        bool IsStageRotationSupported { get; }

        bool IsScanRotationSupported { get; }

        bool CanServe(ITileLayer tileLayer);

        bool CanBeExported(ITileLayer tileLayer);

        bool CanReacquireTiles(ITileLayer tileLayer);

        /// <summary>Whether single tiles of the layer may be queued (a sparse grid).</summary>
        bool CanBeSparse(ITileLayer tileLayer);

        bool IsStitchingSupported(ITileLayer tileLayer);

        ITileLayerLimits GetLimits(ITileLayer tileLayer);

        /// <summary>Tells the manager that <paramref name="source"/> was split into one layer per channel.</summary>
        void OnSplitChannels(ITileLayer source, ITileLayer[] channelLayers);

        event EventHandler<OutlineEventArgs> OutlineColorChanged;
    }
}
