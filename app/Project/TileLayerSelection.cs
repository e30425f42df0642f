namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A rectangular part of a tile layer: image fractions (0..1) and the tile columns/rows they cover.</summary>
    public class TileLayerSelection
    {
        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
        public int MinColumn { get; set; }
        public int MaxColumn { get; set; }
        public int MinRow { get; set; }
        public int MaxRow { get; set; }

        /// <summary>No tile is covered.</summary>
        public bool IsEmpty => MaxColumn < MinColumn || MaxRow < MinRow;

        public bool Contains(TileData tile) =>
            tile.Column >= MinColumn && tile.Column <= MaxColumn && tile.Row >= MinRow && tile.Row <= MaxRow;
    }
}
