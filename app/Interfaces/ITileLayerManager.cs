using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using PluginTileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The application's tile layer manager: creates, copies, exports and imports tile layers
    /// (grids) and keeps the tile set templates. (A plug-in's kind of tile layer is
    /// Plugin.Interfaces.ITileLayerManager.)
    /// </summary>
    public interface ITileLayerManager
    {
        /// <summary>All templates, default ones first; a snapshot.</summary>
        IList<TileSetTemplate> Templates { get; }

        event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;

        event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;

        /// <summary>Raised after any template was added, removed or changed.</summary>
        event EventHandler TemplatesChanged;

        void AddTemplate(TileSetTemplate template);

        void RemoveTemplate(TileSetTemplate template);

        /// <summary>The templates of the plug-in that serves <paramref name="tileLayer"/>.</summary>
        IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer);

        /// <summary>Stores the settings of <paramref name="tileLayer"/> in <paramref name="template"/>.</summary>
        void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template);

        /// <summary>A new template (not yet added) holding the settings of <paramref name="tileLayer"/>.</summary>
        TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer);

        /// <summary>A new tile layer covering <paramref name="size"/> around <paramref name="center"/>, added to <paramref name="group"/>.</summary>
        TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength center, SizeLength size,
            TileSetTemplate template, Angle additionalRotation, bool useScanRotation = false);

        /// <summary>A new one-tile layer centred on <paramref name="center"/>, added to <paramref name="group"/>.</summary>
        TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength center,
            TileSetTemplate template, Angle viewerRotation, bool preferScanRotation);

        /// <summary>A copy of the grid (no tiles acquired) named <paramref name="name"/>, added to <paramref name="group"/>.</summary>
        TileLayer CopyGrid(TileLayer tileLayer, LayerGroup group, string name, bool select);

        /// <summary>Writes the grid of <paramref name="tileLayer"/> to a ".gridx" file.</summary>
        void ExportGrid(TileLayer tileLayer, string fileName);

        /// <summary>Reads a ".gridx" file into a new layer of <paramref name="group"/>.</summary>
        TileLayer ImportGrid(LayerGroup group, string fileName);
    }
}
