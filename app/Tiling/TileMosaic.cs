using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>One tile image placed in a mosaic: its grid place and the pixel position of its top-left corner.</summary>
    public class PlacedTile
    {
        public PlacedTile(int column, int row, PointF position, RawImage image)
        {
            Column = column;
            Row = row;
            Position = position;
            Image = image;
        }

        public int Column { get; }
        public int Row { get; }
        public PointF Position { get; }
        public RawImage Image { get; }
    }

    /// <summary>Puts placed tile images together into one image.</summary>
    public static class TileMosaic
    {
        /// <summary>
        /// The mosaic of the images of <paramref name="tiles"/> (one channel, plane and time frame),
        /// each at its pixel position; tiles whose image file does not exist are left out. Null when
        /// none exists.
        /// </summary>
        public static RawImage Compose(TileLayer layer, IEnumerable<TileData> tiles, IDictionary<TileKey, PointF> positions, string projectDir,
            int channel, int plane, int timeFrame, bool blend, bool crop)
        {
            var placed = new List<PlacedTile>();
            try
            {
                foreach (var tile in tiles)
                {
                    var image = TileImages.Load(layer, tile, projectDir, channel, plane, timeFrame);
                    if (image != null)
                        placed.Add(new PlacedTile(tile.Column, tile.Row, positions[new TileKey(tile.Row, tile.Column)], image));
                }
                return placed.Count == 0 ? null : Compose(placed, blend, crop);
            }
            finally
            {
                placed.ForEach(t => t.Image.Dispose());
            }
        }

        /// <summary>
        /// The mosaic of <paramref name="tiles"/> in the encoding of the first tile. Where tiles overlap,
        /// <paramref name="blend"/> averages them, otherwise the later tile wins. <paramref name="crop"/>
        /// keeps only the rectangle that the outer rows and columns cover completely.
        /// </summary>
        private static RawImage Compose(IList<PlacedTile> tiles, bool blend, bool crop)
        {
            Rectangle bounds = crop ? CroppedBounds(tiles) : FullBounds(tiles);
            if (bounds.Width <= 0 || bounds.Height <= 0)
                bounds = FullBounds(tiles);
            var first = tiles[0].Image.Descriptor;
            var result = new RawImage(bounds.Width, bounds.Height, first.Encoding, first.Bits, RawImage.Access.ReadWrite);
            var sum = blend ? new double[bounds.Width * bounds.Height] : null;
            var count = blend ? new int[bounds.Width * bounds.Height] : null;
            foreach (var tile in tiles)
            {
                int ox = (int)Math.Round(tile.Position.X) - bounds.X, oy = (int)Math.Round(tile.Position.Y) - bounds.Y;
                int w = tile.Image.Descriptor.Width, h = tile.Image.Descriptor.Height;
                for (int y = Math.Max(0, -oy); y < h && y + oy < bounds.Height; y++)
                {
                    for (int x = Math.Max(0, -ox); x < w && x + ox < bounds.Width; x++)
                    {
                        int value = tile.Image.GetIntensity(x, y);
                        if (blend)
                        {
                            int i = (y + oy) * bounds.Width + x + ox;
                            sum[i] += value;
                            count[i]++;
                        }
                        else
                        {
                            result.SetIntensity(x + ox, y + oy, value);
                        }
                    }
                }
            }
            if (blend)
            {
                for (int i = 0; i < sum.Length; i++)
                {
                    if (count[i] > 0)
                        result.SetIntensity(i % bounds.Width, i / bounds.Width, (int)Math.Round(sum[i] / count[i]));
                }
            }
            return result;
        }

        private static Rectangle FullBounds(IList<PlacedTile> tiles)
        {
            int left = tiles.Min(t => (int)Math.Round(t.Position.X));
            int top = tiles.Min(t => (int)Math.Round(t.Position.Y));
            int right = tiles.Max(t => (int)Math.Round(t.Position.X) + t.Image.Descriptor.Width);
            int bottom = tiles.Max(t => (int)Math.Round(t.Position.Y) + t.Image.Descriptor.Height);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        private static Rectangle CroppedBounds(IList<PlacedTile> tiles)
        {
            int minColumn = tiles.Min(t => t.Column), maxColumn = tiles.Max(t => t.Column);
            int minRow = tiles.Min(t => t.Row), maxRow = tiles.Max(t => t.Row);
            int left = tiles.Where(t => t.Column == minColumn).Max(t => (int)Math.Round(t.Position.X));
            int right = tiles.Where(t => t.Column == maxColumn).Min(t => (int)Math.Round(t.Position.X) + t.Image.Descriptor.Width);
            int top = tiles.Where(t => t.Row == minRow).Max(t => (int)Math.Round(t.Position.Y));
            int bottom = tiles.Where(t => t.Row == maxRow).Min(t => (int)Math.Round(t.Position.Y) + t.Image.Descriptor.Height);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }
    }
}
