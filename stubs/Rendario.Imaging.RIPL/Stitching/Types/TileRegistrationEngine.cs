// Stands in for the maker's registration engine: a plain normalised cross-correlation search
// around the nominal grid offset.
using System;
using System.Drawing;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Registers every pair of adjacent tiles of a store. For each pair it tries every offset within
    /// <see cref="SearchRadius"/> pixels of the nominal one (from the grid spacing) and keeps the
    /// offset whose overlap has the highest normalised cross-correlation. A pair scoring below
    /// <see cref="MinimumScore"/>, or whose images are missing, keeps the nominal offset and is
    /// marked invalid.
    /// </summary>
    public class TileRegistrationEngine
    {
        public int SearchRadius { get; set; } = 10;

        public float MinimumScore { get; set; } = 0.5f;

        /// <summary>Narrowest overlap (pixels) worth comparing; thinner strips correlate by chance.</summary>
        private const int MinimumOverlap = 8;

        /// <summary>Samples per axis used to compare an overlap.</summary>
        private const int Samples = 48;

        /// <param name="loadImage">Loads a tile's image; may return null for a missing image.</param>
        /// <param name="horizontalSpacing">Nominal pixel distance between columns.</param>
        /// <param name="verticalSpacing">Nominal pixel distance between rows.</param>
        /// <returns>The number of pairs marked invalid.</returns>
        public int RegisterAll(StitchingDataStore store, Func<Tile, RawImage> loadImage, float horizontalSpacing, float verticalSpacing)
        {
            var tiles = store.TileSet;
            int failures = 0;
            var cache = new RawImage[tiles.Rows, tiles.Columns];
            Func<int, int, RawImage> image = (r, c) => cache[r, c] ?? (cache[r, c] = loadImage(tiles.Tiles[r, c]));
            try
            {
                for (int row = 0; row < tiles.Rows; row++)
                {
                    for (int column = 0; column < tiles.Columns; column++)
                    {
                        if (!tiles.HasTile(row, column))
                            continue;
                        if (tiles.HasTile(row, column + 1))
                            failures += Register(store, row, column, row, column + 1, image, new PointF(horizontalSpacing, 0)) ? 0 : 1;
                        if (tiles.HasTile(row + 1, column))
                            failures += Register(store, row, column, row + 1, column, image, new PointF(0, verticalSpacing)) ? 0 : 1;
                    }
                }
            }
            finally
            {
                foreach (var cached in cache)
                    cached?.Dispose();
            }
            return failures;
        }

        private bool Register(StitchingDataStore store, int r1, int c1, int r2, int c2, Func<int, int, RawImage> image, PointF nominal)
        {
            RawImage first = image(r1, c1), second = image(r2, c2);
            var registration = new TileRegistration(nominal, 0f, false, TileRegistrationMethod.Nominal);
            if (first != null && second != null)
            {
                Point best;
                double score = FindOffset(first, second, Point.Round(nominal), SearchRadius, out best);
                if (score >= MinimumScore)
                {
                    registration.RelativePosition = best;
                    registration.Score = (float)score;
                    registration.IsValid = true;
                    registration.RegistrationMethod = TileRegistrationMethod.Automatic;
                }
            }
            lock (store.SyncObject)
                store.Registrations.SetRegistration(new TileKey(r1, c1), new TileKey(r2, c2), registration);
            return registration.IsValid;
        }

        /// <summary>
        /// The offset of <paramref name="second"/>'s origin in <paramref name="first"/>'s pixels,
        /// searched within <paramref name="radius"/> of <paramref name="nominal"/>; returns the best
        /// correlation (0..1, 0 when no offset leaves a usable overlap).
        /// </summary>
        public static double FindOffset(RawImage first, RawImage second, Point nominal, int radius, out Point best)
        {
            best = nominal;
            double bestScore = 0;
            for (int dy = nominal.Y - radius; dy <= nominal.Y + radius; dy++)
            {
                for (int dx = nominal.X - radius; dx <= nominal.X + radius; dx++)
                {
                    double score = Correlation(first, second, dx, dy);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = new Point(dx, dy);
                    }
                }
            }
            return bestScore;
        }

        private static double Correlation(RawImage first, RawImage second, int dx, int dy)
        {
            int x0 = Math.Max(0, dx), x1 = Math.Min(first.Descriptor.Width, dx + second.Descriptor.Width);
            int y0 = Math.Max(0, dy), y1 = Math.Min(first.Descriptor.Height, dy + second.Descriptor.Height);
            if (x1 - x0 < MinimumOverlap || y1 - y0 < MinimumOverlap)
                return 0;
            int stepX = Math.Max(1, (x1 - x0) / Samples), stepY = Math.Max(1, (y1 - y0) / Samples);
            double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            int n = 0;
            for (int y = y0; y < y1; y += stepY)
            {
                for (int x = x0; x < x1; x += stepX)
                {
                    double a = first.GetIntensity(x, y), b = second.GetIntensity(x - dx, y - dy);
                    sa += a; sb += b; saa += a * a; sbb += b * b; sab += a * b;
                    n++;
                }
            }
            double cov = sab - sa * sb / n, va = saa - sa * sa / n, vb = sbb - sb * sb / n;
            if (va <= 0 || vb <= 0)
                return 0;
            return Math.Max(0, cov / Math.Sqrt(va * vb));
        }
    }
}
