// Stands in for the maker's image file reader (Rendario.Imaging.IO).
using System.Drawing;
using System.IO;
using System.Text;

namespace Rendario.Imaging.IO
{
    using RawImage = global::Rendario.RawImage;

    /// <summary>
    /// Loads an image file into a RawImage: the library's ".raw" format (see ImageFileWriter)
    /// keeps its encoding; any other file goes through System.Drawing and becomes Bgra32.
    /// </summary>
    public static class ImageFileReader
    {
        public static RawImage Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var magic = new byte[4];
                if (stream.Read(magic, 0, 4) == 4 && Encoding.ASCII.GetString(magic) == ImageFileWriter.Magic)
                {
                    var reader = new BinaryReader(stream);
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    var encoding = (RawImage.Encoding)reader.ReadInt32();
                    int bits = reader.ReadInt32();
                    var image = new RawImage(width, height, encoding, bits, RawImage.Access.ReadWrite);
                    byte[] data = reader.ReadBytes(image.Data.Length);
                    if (data.Length != image.Data.Length)
                        throw new InvalidDataException("The image file '" + path + "' is truncated.");
                    data.CopyTo(image.Data, 0);
                    return image;
                }
                stream.Position = 0;
                RawImage tiff = magic[0] == 'I' && magic[1] == 'I' && magic[2] == 42 ? LoadTiff(new BinaryReader(stream)) : null;
                if (tiff != null)
                    return tiff;
                stream.Position = 0;
                using (var bitmap = new Bitmap(stream))
                {
                    var image = new RawImage(bitmap.Width, bitmap.Height, RawImage.Encoding.Bgra32, 8, RawImage.Access.ReadWrite);
                    Applications.Common.Utils.ImageUtilities.Bitmap2RawImage(bitmap, image);
                    return image;
                }
            }
        }

        /// <summary>
        /// An uncompressed, single-strip, little-endian gray (8/16-bit, significant bits from
        /// MaxSampleValue) or 8-bit RGB TIFF, first page; null for any other TIFF.
        /// </summary>
        private static RawImage LoadTiff(BinaryReader reader)
        {
            var stream = reader.BaseStream;
            stream.Position = 4;
            stream.Position = reader.ReadUInt32();
            var tags = new System.Collections.Generic.Dictionary<int, uint>();
            for (int n = reader.ReadUInt16(); n > 0; n--)
            {
                int tag = reader.ReadUInt16(), type = reader.ReadUInt16();
                uint count = reader.ReadUInt32(), value = reader.ReadUInt32();
                tags[tag] = type == 3 && count == 1 ? value & 0xFFFF : value;
            }
            uint Tag(int tag, uint fallback) => tags.TryGetValue(tag, out uint v) ? v : fallback;
            int width = (int)Tag(256, 0), height = (int)Tag(257, 0), samples = (int)Tag(277, 1), bits = samples == 1 ? (int)Tag(258, 1) : 8;
            if (Tag(259, 1) != 1 || Tag(278, (uint)height) < height || width <= 0 || height <= 0 || (samples != 1 && samples != 3) || (bits != 8 && bits != 16))
                return null;
            var max = Tag(281, (1u << bits) - 1);
            var image = new RawImage(width, height, samples == 3 ? RawImage.Encoding.Bgr24 : bits == 16 ? RawImage.Encoding.Gray16 : RawImage.Encoding.Gray8,
                bits == 16 && max < 65535 ? (int)System.Math.Ceiling(System.Math.Log(max + 1.0, 2)) : bits, RawImage.Access.ReadWrite);
            stream.Position = Tag(273, 0);
            byte[] data = reader.ReadBytes(image.Data.Length);
            if (data.Length != image.Data.Length)
                throw new InvalidDataException("The TIFF file is truncated.");
            for (int i = 0; samples == 3 && i < data.Length; i += 3)
            {
                byte r = data[i];
                data[i] = data[i + 2];
                data[i + 2] = r;
            }
            data.CopyTo(image.Data, 0);
            return image;
        }
    }
}
