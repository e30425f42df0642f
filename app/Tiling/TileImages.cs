using System.IO;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.IO;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>Reads and writes the image files of a tile layer's tiles.</summary>
    public static class TileImages
    {
        public static string GetPath(TileLayer layer, TileData tile, string projectDir, int channel, int plane, int timeFrame)
        {
            return layer.GetFullTileName(projectDir, tile.GetImageFilename(channel, plane, timeFrame));
        }

        /// <summary>The tile's image, or null when the file does not exist.</summary>
        public static RawImage Load(TileLayer layer, TileData tile, string projectDir, int channel, int plane, int timeFrame)
        {
            string path = GetPath(layer, tile, projectDir, channel, plane, timeFrame);
            return File.Exists(path) ? ImageFileReader.Load(path) : null;
        }

        public static void Save(RawImage image, TileLayer layer, TileData tile, string projectDir, int channel, int plane, int timeFrame)
        {
            string path = GetPath(layer, tile, projectDir, channel, plane, timeFrame);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Tile names end in ".tif": the Z-stack browser decodes them as TIFF.
            if (path.EndsWith(".tif", System.StringComparison.OrdinalIgnoreCase))
                TiffWriter.Save(new[] { image }, path);
            else
                ImageFileWriter.Save(image, path);
        }
    }
}
