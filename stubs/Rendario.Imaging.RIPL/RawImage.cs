// Stands in for the maker's in-memory image (RawImage of the imaging library). It sits in the root
// namespace Rendario because src also imports a namespace Rendario.Imaging.RawImage, and a type and a
// namespace of one name cannot share a parent; from here every file in Rendario.* finds the type.
using System;
using Rendario.Imaging.RawImage;

namespace Rendario
{
    /// <summary>
    /// A pixel buffer: rows of <see cref="Stride"/> bytes, top row first. Gray16 samples are
    /// little-endian; Bgra32 and ARGB32 are both stored as the bytes B, G, R, A.
    /// </summary>
    public class RawImage : IDisposable
    {
        public enum Encoding
        {
            Gray8,
            Gray16,
            Bgr24,
            Bgra32,
            ARGB32
        }

        public enum Access
        {
            ReadOnly,
            ReadWrite
        }

        private byte[] data;

        /// <param name="bits">Significant bits per sample (e.g. 12 for a 12-bit camera in Gray16).</param>
        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("An image needs a positive width and height.");
            Descriptor = new RawImageDescriptor(width, height, encoding, bits, access);
            Stride = width * BytesPerPixelOf(encoding);
            data = new byte[Stride * height];
        }

        public RawImageDescriptor Descriptor { get; }

        public int Stride { get; }

        public int BytesPerPixel => BytesPerPixelOf(Descriptor.Encoding);

        /// <summary>The pixel bytes; null once disposed.</summary>
        public byte[] Data => data ?? throw new ObjectDisposedException(nameof(RawImage));

        public bool IsColor => Descriptor.Encoding == Encoding.Bgr24 || Descriptor.Encoding == Encoding.Bgra32 || Descriptor.Encoding == Encoding.ARGB32;

        /// <summary>Largest sample value: 255, or for Gray16 2^Bits - 1 (65535 unless Bits is 9..15).</summary>
        public int MaxSampleValue => Descriptor.Encoding != Encoding.Gray16 ? 255 : Descriptor.Bits > 8 && Descriptor.Bits < 16 ? (1 << Descriptor.Bits) - 1 : 65535;

        public static int BytesPerPixelOf(Encoding encoding)
        {
            switch (encoding)
            {
                case Encoding.Gray8: return 1;
                case Encoding.Gray16: return 2;
                case Encoding.Bgr24: return 3;
                default: return 4;
            }
        }

        /// <summary>The intensity of a pixel: the sample for gray images, the mean of R, G, B for colour.</summary>
        public int GetIntensity(int x, int y)
        {
            byte[] d = Data;
            int i = y * Stride + x * BytesPerPixel;
            switch (Descriptor.Encoding)
            {
                case Encoding.Gray8: return d[i];
                case Encoding.Gray16: return d[i] | (d[i + 1] << 8);
                default: return (d[i] + d[i + 1] + d[i + 2]) / 3;
            }
        }

        /// <summary>Sets a gray pixel (value clipped to the encoding); colour images get R = G = B = value, opaque.</summary>
        public void SetIntensity(int x, int y, int value)
        {
            byte[] d = Data;
            int i = y * Stride + x * BytesPerPixel;
            value = Math.Max(0, Math.Min(MaxSampleValue, value));
            switch (Descriptor.Encoding)
            {
                case Encoding.Gray8:
                    d[i] = (byte)value;
                    break;
                case Encoding.Gray16:
                    d[i] = (byte)(value & 0xff);
                    d[i + 1] = (byte)(value >> 8);
                    break;
                default:
                    d[i] = d[i + 1] = d[i + 2] = (byte)value;
                    if (BytesPerPixel == 4)
                        d[i + 3] = 255;
                    break;
            }
        }

        public void Dispose()
        {
            data = null;
        }
    }
}
