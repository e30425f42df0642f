using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Adapters
{
    /// <summary>
    /// A project layer as plug-ins see it. Adapters of the same layer are equal, so a plug-in can
    /// compare what it is handed at different times.
    /// </summary>
    public class LayerAdapter : IPluginLayer
    {
        public LayerAdapter(Project.ILayer layer)
        {
            Layer = layer ?? throw new ArgumentNullException(nameof(layer));
        }

        /// <summary>The adapted project layer.</summary>
        public Project.ILayer Layer { get; }

        public Guid Guid => Layer.Guid;

        public string DisplayName => Layer.DisplayName;

        public override bool Equals(object obj) => obj is LayerAdapter other && ReferenceEquals(other.Layer, Layer);

        public override int GetHashCode() => Layer.GetHashCode();

        public override string ToString() => DisplayName;
    }

    public class LayerGroupAdapter : LayerAdapter, ILayerGroup
    {
        public LayerGroupAdapter(Project.ILayerGroup group) : base(group)
        {
        }
    }

    public class TileLayerAdapter : LayerAdapter, ITileLayer
    {
        public TileLayerAdapter(Project.TileLayer tileLayer) : base(tileLayer)
        {
        }
    }

    public class AnnotationLayerAdapter : LayerAdapter, IAnnotationLayer
    {
        public AnnotationLayerAdapter(Project.AnnotationLayer annotationLayer) : base(annotationLayer)
        {
        }
    }
}
