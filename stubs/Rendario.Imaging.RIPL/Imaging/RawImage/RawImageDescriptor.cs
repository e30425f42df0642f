// Stands in for the maker's image descriptor (size and pixel format of a RawImage).
namespace Rendario.Imaging.RawImage
{
    public class RawImageDescriptor
    {
        public RawImageDescriptor(int width, int height, global::Rendario.RawImage.Encoding encoding, int bits, global::Rendario.RawImage.Access access)
        {
            Width = width;
            Height = height;
            Encoding = encoding;
            Bits = bits;
            Access = access;
        }

        public int Width { get; }
        public int Height { get; }
        public global::Rendario.RawImage.Encoding Encoding { get; }

        /// <summary>Significant bits per sample.</summary>
        public int Bits { get; }

        public global::Rendario.RawImage.Access Access { get; }
    }
}
