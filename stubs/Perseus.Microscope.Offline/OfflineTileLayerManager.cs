// Stands in for a microscope plug-in's tile layer manager: the kind of tile set the offline
// microscope acquires, with its limits and the outline colour it draws each layer in.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class OfflineTileLayerManager : ITileLayerManager, ITileSetTemplateManager
    {
        public const int DefaultOutlineColor = unchecked((int)0xFF00A0FF);

        private readonly OfflineMicroscope microscope;
        private readonly Dictionary<Guid, int> outlineColors = new Dictionary<Guid, int>();

        public OfflineTileLayerManager(OfflineMicroscope microscope)
        {
            this.microscope = microscope;
        }

        public event EventHandler<OutlineEventArgs> OutlineColorChanged;

        public string DisplayName => "Offline tile set";

        public bool IsUserCreatable => true;

        public string TileLayerDefaultName => "Tile set";

        public bool IsStageRotationSupported => microscope.IsStageRotationSupported;

        public bool IsScanRotationSupported => microscope.IsScanRotationSupported;

        /// <summary>This plug-in has one kind of tile set, so it serves every tile layer.</summary>
        public bool CanServe(ITileLayer tileLayer) => tileLayer != null;

        public bool CanServe(ITileSetTemplate template) => template != null;

        public bool CanBeExported(ITileLayer tileLayer) => true;

        /// <summary>Tiles can be taken again only with the microscope connected.</summary>
        public bool CanReacquireTiles(ITileLayer tileLayer) => microscope.IsConnected;

        public bool CanBeSparse(ITileLayer tileLayer) => true;

        public bool IsStitchingSupported(ITileLayer tileLayer) => true;

        /// <summary>A tile set of this kind has at most 10000 tiles (e.g. 100 x 100).</summary>
        public ITileLayerLimits GetLimits(ITileLayer tileLayer) => new Limits(10000);

        /// <summary>The channel layers are drawn in the colour of the layer they came from.</summary>
        public void OnSplitChannels(ITileLayer source, ITileLayer[] channelLayers)
        {
            int color = GetOutlineColor(source);
            foreach (ITileLayer channelLayer in channelLayers)
                SetOutlineColor(channelLayer, color);
        }

        /// <summary>Colour (ARGB) the layer's outline is drawn in.</summary>
        public int GetOutlineColor(ITileLayer tileLayer)
        {
            lock (outlineColors)
                return outlineColors.TryGetValue(tileLayer.Guid, out int color) ? color : DefaultOutlineColor;
        }

        public void SetOutlineColor(ITileLayer tileLayer, int argb)
        {
            lock (outlineColors)
            {
                if (GetOutlineColor(tileLayer) == argb)
                    return;
                outlineColors[tileLayer.Guid] = argb;
            }
            OutlineColorChanged?.Invoke(this, new OutlineEventArgs(tileLayer.Guid));
        }

        private class Limits : ITileLayerLimits
        {
            public Limits(uint tilesMax)
            {
                TilesMax = tilesMax;
            }

            public uint TilesMax { get; }
        }
    }
}
