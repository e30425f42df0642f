namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Window position and the tile-alignment highlight colours.</summary>
    public interface IUserInterfaceSettings
    {
        System.Windows.Point LastWindowPosition { get; set; }
        /// <summary>Name of the tint of the centre tile in tile alignment.</summary>
        string CenterTileSelectedColor { get; set; }
        /// <summary>Name of the tint of the neighbour tiles in tile alignment.</summary>
        string NeighborTilesSelectedColor { get; set; }
        bool UseTransparencyCenterTile { get; set; }
        bool UseTransparencyNeighborTiles { get; set; }
    }
}
