// Stands in for the maker's stitching tile (Rendario.Stitching.Types.Tile).
namespace Rendario.Stitching.Types
{
    /// <summary>One acquired tile of a tile set: its grid place and image file (relative to the tile set's folder).</summary>
    public class Tile
    {
        public Tile(int row, int column, string imageFile)
        {
            Row = row;
            Column = column;
            ImageFile = imageFile;
        }

        public int Row { get; }
        public int Column { get; }
        public string ImageFile { get; set; }

        public TileKey Key => new TileKey(Row, Column);
    }
}
