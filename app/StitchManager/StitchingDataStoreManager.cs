using System.IO;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>Reads and writes the stitching data file of a tile layer inside the project folder.</summary>
    public static class StitchingDataStoreManager
    {
        public const string FileName = "StitchingData.xml";

        public static string GetFilePath(TileLayer layer, string projectLocation)
        {
            return Path.Combine(PerseusProject.GetLayerDataFolder(projectLocation, layer.Guid), FileName);
        }

        /// <summary>The stored data, or an empty store (no tile set) when the layer has none.</summary>
        public static StitchingDataStore LoadTileLayerStitchData(TileLayer layer, string projectLocation)
        {
            string path = GetFilePath(layer, projectLocation);
            return File.Exists(path) ? StitchingDataStore.ReadFrom(path) : new StitchingDataStore(null);
        }

        public static void SaveTileLayerStitchData(TileLayer layer, StitchingDataStore store, string projectLocation)
        {
            string path = GetFilePath(layer, projectLocation);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            store.WriteTo(path);
        }
    }
}
