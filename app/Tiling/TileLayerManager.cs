using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Layer;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using ITileLayerManager = Rendario.Applications.Perseus.Interfaces.ITileLayerManager;
using PluginTileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>
    /// The application's tile layer manager. Templates are kept in the persisted
    /// ITileSetTemplatesSettings; a ".gridx" file holds one tile layer's grid (no tiles) as XML.
    /// </summary>
    public class TileLayerManager : ITileLayerManager
    {
        private readonly ITileSetTemplatesSettings settings;
        private readonly IProjectManager projectManager;
        private readonly IPluginContainer pluginContainer;
        private readonly ISelectionServiceHandler selection;
        private readonly Func<IMicroscopeManager> microscope;

        /// <param name="pluginContainer">Finds the plug-in manager of a layer (may be null: every template fits every layer).</param>
        /// <param name="selection">Selects copied layers (may be null).</param>
        /// <param name="microscope">The active microscope, whose field width sizes the tiles of a layer made without a template (may be null).</param>
        public TileLayerManager(IConfigurationManager configurationManager, IProjectManager projectManager, IPluginContainer pluginContainer,
            ISelectionServiceHandler selection, Func<IMicroscopeManager> microscope)
        {
            settings = configurationManager.GetSettings<ITileSetTemplatesSettings>();
            this.projectManager = projectManager;
            this.pluginContainer = pluginContainer;
            this.selection = selection;
            this.microscope = microscope ?? (() => null);
            JobContext.CurrentProject = () => projectManager.CurrentProject;
            JobContext.PluginContainer = pluginContainer;
        }

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;

        public event EventHandler TemplatesChanged;

        public IList<TileSetTemplate> Templates => settings.Templates.OrderByDescending(t => t.IsDefault).ToList();

        public void AddTemplate(TileSetTemplate template)
        {
            if (settings.Templates.Contains(template))
                return;
            settings.Templates.Add(template);
            TemplateAdded?.Invoke(this, new EventArgs<TileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveTemplate(TileSetTemplate template)
        {
            if (!settings.Templates.Remove(template))
                return;
            TemplateRemoved?.Invoke(this, new EventArgs<TileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer)
        {
            var manager = pluginContainer?.GetTileLayerManager(tileLayer.CreateAdapter()) as ITileSetTemplateManager;
            return Templates.Where(t => manager == null || manager.CanServe(t.CreateAdapter())).ToList();
        }

        public void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template)
        {
            template.CopyFrom(tileLayer);
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer)
        {
            var template = new TileSetTemplate { DisplayName = tileLayer.DisplayName };
            template.CopyFrom(tileLayer);
            return template;
        }

        public TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength center, SizeLength size,
            TileSetTemplate template, Angle additionalRotation, bool useScanRotation = false)
        {
            var layer = NewLayer(name, template);
            uint columns = size == null ? 1 : Math.Max(1, StagePositioning.GetTileCount(layer.TileHfw, size.Width, layer.OverlapHorizontal));
            uint rows = size == null ? 1 : Math.Max(1, StagePositioning.GetTileCount(layer.TileVfw, size.Height, layer.OverlapVertical));
            var limits = manager?.GetLimits(layer.CreateAdapter());
            if (limits != null && columns * rows > limits.TilesMax)
                throw new InvalidOperationException("A tile set of " + columns + " x " + rows + " tiles is larger than the " + limits.TilesMax + " tiles allowed.");
            layer.Resize(null, columns, rows, false, false, false, null);
            layer.SetCenter(center.X.RawValue, center.Y.RawValue);
            if (additionalRotation != null)
                layer.Angle = additionalRotation;
            AddToGroup(layer, group, null);
            return layer;
        }

        public TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength center,
            TileSetTemplate template, Angle viewerRotation, bool preferScanRotation)
        {
            return CreateNewTileLayer(manager, group, name, center, null, template, viewerRotation, preferScanRotation);
        }

        public TileLayer CopyGrid(TileLayer tileLayer, LayerGroup group, string name, bool select)
        {
            var copy = tileLayer.Copy(true, true);
            copy.DisplayName = name;
            AddToGroup(copy, group ?? Project.FindOwnerGroup(tileLayer), tileLayer);
            if (select)
                selection?.Select(copy);
            return copy;
        }

        public void ExportGrid(TileLayer tileLayer, string fileName)
        {
            new XElement("TileGrid", new XAttribute("Version", 1), LayerXml.Write(tileLayer.Copy(true, false))).Save(fileName);
        }

        public TileLayer ImportGrid(LayerGroup group, string fileName)
        {
            var root = XElement.Load(fileName);
            var element = root.Name == "TileGrid" ? root.Elements().FirstOrDefault() : null;
            var layer = element == null ? null : LayerXml.Read(element) as TileLayer;
            if (layer == null)
                throw new InvalidDataException("'" + fileName + "' holds no tile grid.");
            layer = layer.Copy(true, true);
            AddToGroup(layer, group, null);
            return layer;
        }

        private PerseusProject Project => projectManager.CurrentProject ?? throw new InvalidOperationException("There is no current project.");

        private TileLayer NewLayer(string name, TileSetTemplate template)
        {
            var layer = template != null ? template.CreateLayer(name, 1, 1) : new TileLayer(name, 1, 1);
            // A tile set acquires at least one channel (its histogram and display settings).
            if (layer.ChannelDefinitions.Count == 0)
                layer.ChannelDefinitions.Add(new ChannelDefinition("Channel 1"));
            if (template != null)
                return layer;
            var active = microscope();
            if (active != null && active.Hfw.Meters > 0)
            {
                layer.TileHfw = new Length(active.Hfw.Meters, LinearUnit.Meters);
                layer.TileVfw = new Length(active.Hfw.Meters * layer.ScanResolution.Height / layer.ScanResolution.Width, LinearUnit.Meters);
            }
            return layer;
        }

        /// <summary>Gives the layer a name unique in the group and adds it (behind <paramref name="after"/> when that is in the group).</summary>
        private void AddToGroup(TileLayer layer, LayerGroup group, ILayer after)
        {
            if (group == null)
                throw new ArgumentNullException(nameof(group), "A tile layer needs a layer group.");
            Project.AssignUniqueLayerName(group, layer);
            int index = after == null ? -1 : group.Layers.IndexOf(after);
            if (index >= 0)
                group.Layers.Insert(index + 1, layer);
            else
                group.Layers.Add(layer);
        }
    }
}
