// Stands in for the maker's tile grid key (Rendario.Stitching.Types.TileKey).
namespace Rendario.Stitching.Types
{
    public struct TileKey
    {
        public TileKey(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; }
        public int Column { get; }

        public override string ToString() => Row + "," + Column;
    }
}
