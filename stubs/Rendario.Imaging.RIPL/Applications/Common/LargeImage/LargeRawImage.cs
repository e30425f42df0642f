// Stands in for the maker's large-image wrapper (Rendario.Applications.Common.LargeImage.LargeRawImage).
using System;

namespace Rendario.Applications.Common.LargeImage
{
    /// <summary>An image too large to show at once; it hands out reduced previews.</summary>
    public class LargeRawImage
    {
        public LargeRawImage(RawImage image)
        {
            Image = image ?? throw new ArgumentNullException(nameof(image));
        }

        public RawImage Image { get; }

        public int Width => Image.Descriptor.Width;
        public int Height => Image.Descriptor.Height;

        /// <summary>
        /// A new image at most <paramref name="maxWidth"/> pixels wide (aspect kept), each pixel the
        /// mean of the source block it covers; a narrower source is copied unchanged.
        /// </summary>
        public RawImage GetPreview(int maxWidth)
        {
            var d = Image.Descriptor;
            int factor = Math.Max(1, (d.Width + maxWidth - 1) / maxWidth);
            int width = Math.Max(1, d.Width / factor);
            int height = Math.Max(1, d.Height / factor);
            var preview = new RawImage(width, height, d.Encoding, d.Bits, RawImage.Access.ReadWrite);
            int bpp = Image.BytesPerPixel;
            bool wide = d.Encoding == RawImage.Encoding.Gray16;
            int samples = wide ? 1 : bpp;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int s = 0; s < samples; s++)
                    {
                        long sum = 0;
                        for (int by = 0; by < factor; by++)
                        {
                            for (int bx = 0; bx < factor; bx++)
                            {
                                int i = (y * factor + by) * Image.Stride + (x * factor + bx) * bpp;
                                sum += wide ? Image.Data[i] | (Image.Data[i + 1] << 8) : Image.Data[i + s];
                            }
                        }
                        int mean = (int)(sum / (factor * factor));
                        int o = y * preview.Stride + x * bpp;
                        if (wide)
                        {
                            preview.Data[o] = (byte)(mean & 0xff);
                            preview.Data[o + 1] = (byte)(mean >> 8);
                        }
                        else
                        {
                            preview.Data[o + s] = (byte)mean;
                        }
                    }
                }
            }
            return preview;
        }
    }
}
