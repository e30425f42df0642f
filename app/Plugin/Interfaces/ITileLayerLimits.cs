namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>What a tile layer manager allows for one tile layer.</summary>
    public interface ITileLayerLimits
    {
        /// <summary>Most tiles (columns x rows) the layer may have.</summary>
        uint TilesMax { get; }
    }
}
