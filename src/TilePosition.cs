/*
 * Tile placements relative to a center tile; None is zero, so it is the default.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum TilePosition
    {
        None = 0,
        Center = 1,
        Top = 2,
        Bottom = 3,
        Left = 4,
        Right = 5,
    }
}
