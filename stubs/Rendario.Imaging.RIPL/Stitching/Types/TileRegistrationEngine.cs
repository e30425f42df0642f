// Stands in for the maker's registration engine: a plain normalised cross-correlation search
// around the nominal grid offset.
using System;
using System.Drawing;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// Finds how adjacent tiles overlap: every offset within a radius of the nominal one (from the
    /// grid spacing) is tried, and the one whose overlap has the highest normalised
    /// cross-correlation wins.
    /// </summary>
    public static class TileRegistrationEngine
    {
        /// <summary>Narrowest overlap (pixels) worth comparing; thinner strips correlate by chance.</summary>
        private const int MinimumOverlap = 8;

        /// <summary>Samples per axis used to compare an overlap.</summary>
        private const int Samples = 48;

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
