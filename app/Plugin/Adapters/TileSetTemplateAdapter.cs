using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Adapters
{
    /// <summary>A tile set template as plug-ins see it; adapters of the same template are equal.</summary>
    public class TileSetTemplateAdapter : ITileSetTemplate
    {
        public TileSetTemplateAdapter(Project.TileSetTemplate template)
        {
            Template = template ?? throw new ArgumentNullException(nameof(template));
        }

        public Project.TileSetTemplate Template { get; }

        public Guid Guid => Template.Guid;

        public string DisplayName => Template.DisplayName;

        public bool IsDefault => Template.IsDefault;

        public override bool Equals(object obj) => obj is TileSetTemplateAdapter other && ReferenceEquals(other.Template, Template);

        public override int GetHashCode() => Template.GetHashCode();
    }

    /// <summary>A copy of the limits a tile layer manager gave, fixed when it was made.</summary>
    public class TileLayerLimitsAdapter : ITileLayerLimits
    {
        public TileLayerLimitsAdapter(ITileLayerLimits limits)
        {
            TilesMax = limits.TilesMax;
        }

        public uint TilesMax { get; }
    }
}
