using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>
    /// Writes images as a baseline, uncompressed TIFF (little-endian), one page per image: gray
    /// images as 8- or 16-bit gray, colour images as 8-bit RGB. An optional description (e.g. OME
    /// XML) goes into the first page.
    /// </summary>
    public static class TiffWriter
    {
        public static void Save(IList<RawImage> pages, string path, string description = null)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // "II" marks little-endian, which is the byte order BinaryWriter uses, and 42 is
                // the TIFF magic number.
                w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42);
                // This slot holds the first IFD offset. Each page patches the previous slot once
                // its own IFD position is known, and the last slot stays 0 to end the chain.
                long nextIfdPointer = w.BaseStream.Position;
                w.Write(0u);
                for (int p = 0; p < pages.Count; p++)
                {
                    RawImage image = pages[p];
                    int width = image.Descriptor.Width, height = image.Descriptor.Height;
                    bool color = image.IsColor, sixteen = image.Descriptor.Encoding == RawImage.Encoding.Gray16;
                    int samples = color ? 3 : 1, bits = sixteen ? 16 : 8;

                    // Pixel data comes before the IFD, so its offset and length are known when the
                    // entries are written.
                    uint dataOffset = (uint)w.BaseStream.Position;
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int i = y * image.Stride + x * image.BytesPerPixel;
                            if (color)
                            {
                                // The source bytes are B, G, R and are reversed to the RGB order
                                // the photometric value 2 expects.
                                w.Write(image.Data[i + 2]); w.Write(image.Data[i + 1]); w.Write(image.Data[i]);
                            }
                            else if (sixteen)
                            {
                                w.Write((ushort)image.GetIntensity(x, y));
                            }
                            else
                            {
                                w.Write((byte)image.GetIntensity(x, y));
                            }
                        }
                    }
                    uint byteCount = (uint)(w.BaseStream.Position - dataOffset);

                    uint bitsOffset = (uint)w.BaseStream.Position;
                    // Three BitsPerSample values do not fit in the 4-byte entry, so they are
                    // stored out of line; a single value goes inline.
                    for (int s = 0; s < samples; s++)
                        w.Write((ushort)bits);
                    uint textOffset = (uint)w.BaseStream.Position;
                    // The description is NUL-terminated, as the ASCII field type requires, and
                    // only the first page carries it.
                    byte[] text = p == 0 && description != null ? Encoding.UTF8.GetBytes(description + "\0") : null;
                    if (text != null)
                        w.Write(text);
                    // An IFD must start on a word boundary.
                    if (w.BaseStream.Position % 2 == 1)
                        w.Write((byte)0);

                    long ifdStart = w.BaseStream.Position;
                    w.BaseStream.Position = nextIfdPointer;
                    w.Write((uint)ifdStart);
                    w.BaseStream.Position = ifdStart;

                    // Entries must stay in ascending tag order, which is why 281 is added last.
                    var entries = new List<uint[]>
                    {
                        new uint[] { 256, 4, 1, (uint)width },
                        new uint[] { 257, 4, 1, (uint)height },
                        new uint[] { 258, 3, (uint)samples, samples == 1 ? (uint)bits : bitsOffset },
                        new uint[] { 259, 3, 1, 1 },
                        new uint[] { 262, 3, 1, color ? 2u : 1u },
                    };
                    if (text != null)
                        entries.Add(new uint[] { 270, 2, (uint)text.Length, textOffset });
                    entries.Add(new uint[] { 273, 4, 1, dataOffset });
                    entries.Add(new uint[] { 277, 3, 1, (uint)samples });
                    // RowsPerStrip equals the height, so the whole page is one strip.
                    entries.Add(new uint[] { 278, 4, 1, (uint)height });
                    entries.Add(new uint[] { 279, 4, 1, byteCount });
                    // MaxSampleValue keeps the significant bits (e.g. 4095 for 12-bit gray).
                    if (!color)
                        entries.Add(new uint[] { 281, 3, 1, (uint)image.MaxSampleValue });
                    w.Write((ushort)entries.Count);
                    foreach (var e in entries)
                    {
                        w.Write((ushort)e[0]);
                        w.Write((ushort)e[1]);
                        w.Write(e[2]);
                        // A single SHORT value is left-justified in the 4-byte slot and padded
                        // with zero.
                        if (e[1] == 3 && e[2] == 1)
                        {
                            w.Write((ushort)e[3]);
                            w.Write((ushort)0);
                        }
                        else
                        {
                            w.Write(e[3]);
                        }
                    }
                    nextIfdPointer = w.BaseStream.Position;
                    w.Write(0u);
                }
            }
        }
    }
}
