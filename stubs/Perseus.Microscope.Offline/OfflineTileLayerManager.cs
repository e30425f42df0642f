// Stands in for a microscope plug-in's tile layer manager: the kind of tile set the offline
// microscope acquires, with its limits. Every tile set is outlined in one colour.
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class OfflineTileLayerManager : ITileLayerManager, ITileSetTemplateManager
    {
        private readonly OfflineMicroscope microscope;

        public OfflineTileLayerManager(OfflineMicroscope microscope)
        {
            this.microscope = microscope;
        }

        /// <summary>Not raised: the outline colour is the same for every tile set and does not change.</summary>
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

        /// <summary>The channel layers are outlined like the layer they came from (one colour for all), so nothing is kept for them.</summary>
        public void OnSplitChannels(ITileLayer source, ITileLayer[] channelLayers)
        {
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
