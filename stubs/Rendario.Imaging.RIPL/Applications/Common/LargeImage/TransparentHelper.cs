// Stands in for the maker's overlay rendering helper (Rendario.Applications.Common.LargeImage.TransparentHelper).
using System;

namespace Rendario.Applications.Common.LargeImage
{
    /// <summary>
    /// Turns an image into a Bgra32 display image with an intensity window: min and max are
    /// fractions (0..1) of the encoding's full range; values below min map to 0, above max to 255.
    /// </summary>
    public class TransparentHelper
    {
        /// <summary>The tint colour at every pixel; alpha is the windowed intensity, so dark areas are see-through.</summary>
        public RawImage MakeTransparent(RawImage image, TransparentColor color, float min, float max)
        {
            return Render(image, min, max, (level, d, i) =>
            {
                d[i] = color.B;
                d[i + 1] = color.G;
                d[i + 2] = color.R;
                d[i + 3] = level;
            });
        }

        /// <summary>An opaque gray image of the windowed intensity.</summary>
        public RawImage MakeMinMax(RawImage image, float min, float max)
        {
            return Render(image, min, max, (level, d, i) =>
            {
                d[i] = d[i + 1] = d[i + 2] = level;
                d[i + 3] = 255;
            });
        }

        /// <summary>Maps an intensity to 0..255 through the window [min, max] (fractions of fullRange).</summary>
        private static byte Window(int intensity, int fullRange, float min, float max)
        {
            double low = min * fullRange;
            double span = Math.Max((max - min) * fullRange, 1e-9);
            double v = (intensity - low) / span;
            return (byte)Math.Round(255 * Math.Max(0, Math.Min(1, v)));
        }

        private static RawImage Render(RawImage image, float min, float max, Action<byte, byte[], int> write)
        {
            var d = image.Descriptor;
            var result = new RawImage(d.Width, d.Height, RawImage.Encoding.Bgra32, 8, RawImage.Access.ReadWrite);
            int fullRange = image.MaxSampleValue;
            for (int y = 0; y < d.Height; y++)
                for (int x = 0; x < d.Width; x++)
                    write(Window(image.GetIntensity(x, y), fullRange, min, max), result.Data, y * result.Stride + x * 4);
            return result;
        }
    }
}
