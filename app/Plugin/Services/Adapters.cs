using System;
using Rendario.Applications.Perseus.Plugin.Adapters;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Makes the plug-in views of project objects, and finds the project layer behind such a
    /// view. Null gives null.
    /// </summary>
    public static class Adapters
    {
        public static ITileLayer CreateAdapter(this TileLayer tileLayer)
        {
            return tileLayer == null ? null : new TileLayerAdapter(tileLayer);
        }

        public static Interfaces.ILayerGroup CreateAdapter(this Project.ILayerGroup group)
        {
            return group == null ? null : new LayerGroupAdapter(group);
        }

        /// <summary>The adapter for the layer's kind: a tile layer, group or annotation adapter where it is one.</summary>
        public static IPluginLayer CreateAdapter(this Project.ILayer layer)
        {
            if (layer is TileLayer tileLayer)
                return new TileLayerAdapter(tileLayer);
            if (layer is Project.ILayerGroup group)
                return new LayerGroupAdapter(group);
            if (layer is AnnotationLayer annotation)
                return new AnnotationLayerAdapter(annotation);
            return layer == null ? null : new LayerAdapter(layer);
        }

        public static ITileSetTemplate CreateAdapter(this TileSetTemplate template)
        {
            return template == null ? null : new TileSetTemplateAdapter(template);
        }

        public static ITileLayerLimits CreateAdapter(this ITileLayerLimits limits)
        {
            return limits == null ? null : new TileLayerLimitsAdapter(limits);
        }

        /// <summary>The project layer behind <paramref name="adapter"/>; throws for an object this class did not make.</summary>
        public static Project.ILayer ToProjectLayer(this IPluginLayer adapter)
        {
            if (adapter == null)
                return null;
            var layerAdapter = adapter as LayerAdapter;
            if (layerAdapter == null)
                throw new ArgumentException("The layer was not handed out by the program.", nameof(adapter));
            return layerAdapter.Layer;
        }
    }
}
