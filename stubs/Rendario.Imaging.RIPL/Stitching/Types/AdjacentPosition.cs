// Stands in for the maker's tile neighbour enumeration (Rendario.Stitching.Types.AdjacentPosition).
namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Where a neighbour lies from a tile (rows grow downwards, columns to the right).
    /// Callers use two vocabularies: the *Neighbor names, and the reference-frame names, where
    /// Reference is the left neighbour, Right2 the right one, Right the one above and Left the one
    /// below; Top, Top2, Bottom, Bottom2 are the diagonals (never stored: reached in two steps).
    /// </summary>
    public enum AdjacentPosition
    {
        None,
        Self,
        LeftNeighbor,
        TopNeighbor,
        RightNeighbor,
        BottomNeighbor,
        Reference,
        Reference2,
        Right,
        Right2,
        Left,
        Top,
        Top2,
        Bottom,
        Bottom2
    }
}
