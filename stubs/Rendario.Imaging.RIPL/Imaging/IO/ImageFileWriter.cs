// Stands in for the maker's image file writer (Rendario.Imaging.IO).
using System.IO;

namespace Rendario.Imaging.IO
{
    using RawImage = global::Rendario.RawImage;

    /// <summary>
    /// Saves a RawImage losslessly in the library's own ".raw" format: the magic "RIMG", then
    /// width, height, encoding and bits as 32-bit integers, then the pixel rows.
    /// </summary>
    public static class ImageFileWriter
    {
        internal const string Magic = "RIMG";

        public static void Save(RawImage image, string path)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
                writer.Write(image.Descriptor.Width);
                writer.Write(image.Descriptor.Height);
                writer.Write((int)image.Descriptor.Encoding);
                writer.Write(image.Descriptor.Bits);
                writer.Write(image.Data);
            }
        }
    }
}
