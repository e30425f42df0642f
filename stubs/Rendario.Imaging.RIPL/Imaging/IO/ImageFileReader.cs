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
                using (var bitmap = new Bitmap(stream))
                {
                    var image = new RawImage(bitmap.Width, bitmap.Height, RawImage.Encoding.Bgra32, 8, RawImage.Access.ReadWrite);
                    Applications.Common.Utils.ImageUtilities.Bitmap2RawImage(bitmap, image);
                    return image;
                }
            }
        }
    }
}
