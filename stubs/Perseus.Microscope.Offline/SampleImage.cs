// Stand-in for the microscope's detector: renders what a camera would see of a made-up sample (a
// pattern fixed to the stage), so that images change with the stage position, rotation, field
// width and focus.
using System;

namespace Perseus.Microscope.Offline
{
    internal static class SampleImage
    {
        public const int MaxValue = 4095;

        /// <summary>Distance from best focus at which the pattern keeps half its contrast (m).</summary>
        private const double DepthOfField = 5e-6;

        /// <summary>
        /// Fills <paramref name="pixels"/> (row by row, top row first) with the sample as seen with
        /// the image centre at (<paramref name="x"/>, <paramref name="y"/>) m, image axes turned by
        /// <paramref name="angle"/> rad, <paramref name="hfw"/> m across and <paramref name="defocus"/> m
        /// out of focus.
        /// </summary>
        public static void Render(ushort[] pixels, int width, int height, double x, double y, double angle, double hfw, double defocus, Random noise)
        {
            double pixelSize = hfw / width;
            double contrast = 1.0 / (1.0 + (defocus / DepthOfField) * (defocus / DepthOfField));
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    PixelOffset(i, j, width, height, pixelSize, angle, out double dx, out double dy);
                    double sx = x + dx, sy = y + dy;
                    double pattern = 0.25 * Math.Sin(sx * 3.1e5) * Math.Cos(sy * 3.1e5) + 0.15 * Math.Sin((sx + 2 * sy) * 9e5);
                    double value = (0.5 + contrast * pattern + (noise.NextDouble() - 0.5) * 0.02) * MaxValue;
                    pixels[j * width + i] = (ushort)Math.Max(0, Math.Min(MaxValue, value));
                }
            }
        }

        /// <summary>
        /// Where the centre of pixel (<paramref name="i"/>, <paramref name="j"/>) of a frame lies on the stage relative
        /// to the image centre (m), the image axes turned by <paramref name="angle"/> rad (y up, rows top down).
        /// </summary>
        public static void PixelOffset(int i, int j, int width, int height, double pixelSize, double angle, out double dx, out double dy)
        {
            double u = (i - width / 2.0 + 0.5) * pixelSize, v = (height / 2.0 - j - 0.5) * pixelSize;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            dx = u * cos - v * sin;
            dy = u * sin + v * cos;
        }

        /// <summary>Standard deviation of the pixel values: higher when the image is sharper.</summary>
        public static double Contrast(ushort[] pixels)
        {
            double sum = 0, sumSquares = 0;
            foreach (ushort p in pixels)
            {
                sum += p;
                sumSquares += (double)p * p;
            }
            double mean = sum / pixels.Length;
            return Math.Sqrt(Math.Max(0, sumSquares / pixels.Length - mean * mean));
        }
    }
}
