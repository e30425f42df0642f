// Stands in for the maker's stitching tile grid (Rendario.Stitching.Types.TileSet).
namespace Rendario.Stitching.Types
{
    /// <summary>A grid of tiles, indexed [row, column]; a place with no tile holds null.</summary>
    public class TileSet
    {
        public TileSet(int rows, int columns)
        {
            Tiles = new Tile[rows, columns];
        }

        public Tile[,] Tiles { get; }

        public int Rows => Tiles.GetLength(0);
        public int Columns => Tiles.GetLength(1);

        /// <summary>The folder of the tile image files.</summary>
        public string TileImageFolder { get; set; }

        public bool HasTile(int row, int column)
        {
            return row >= 0 && column >= 0 && row < Rows && column < Columns && Tiles[row, column] != null;
        }
    }
}
