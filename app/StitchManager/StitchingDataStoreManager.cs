using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// Reads and writes the stitching data file of a tile layer inside the project folder, and
    /// keeps the one store per layer that the stitch manager, the stitch jobs and the views share.
    /// </summary>
    public static class StitchingDataStoreManager
    {
        public const string FileName = "StitchingData.xml";

        private static readonly Dictionary<string, StitchingDataStore> shared = new Dictionary<string, StitchingDataStore>();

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

        /// <summary>Writes the store; it becomes the layer's shared store.</summary>
        public static void SaveTileLayerStitchData(TileLayer layer, StitchingDataStore store, string projectLocation)
        {
            string path = GetFilePath(layer, projectLocation);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            lock (shared)
                shared[Key(layer, projectLocation)] = store;
            store.WriteTo(path);
        }

        /// <summary>
        /// The layer's shared store: the one handed out before, else the stored one (unless it no
        /// longer fits the layer), else (with <paramref name="create"/>) a new one holding the
        /// acquired tiles, registered and saved. Null when there is none and none is to be made.
        /// </summary>
        public static StitchingDataStore GetSharedStore(TileLayer layer, string projectLocation, bool create)
        {
            string key = Key(layer, projectLocation);
            StitchingDataStore store;
            lock (shared)
            {
                if (shared.TryGetValue(key, out store))
                    return store;
                store = LoadTileLayerStitchData(layer, projectLocation);
                if (store.TileSet == null || TileLayerRegistration.IsStale(store, layer))
                {
                    if (!create)
                        return null;
                    store = TileLayerRegistration.CreateStore(layer, projectLocation);
                }
                shared[key] = store;
            }
            if (store.Registrations.Count == 0)
            {
                TileLayerRegistration.Register(store, layer, null);
                SaveTileLayerStitchData(layer, store, projectLocation);
            }
            return store;
        }

        /// <summary>
        /// Registers the layer's not yet registered tiles in its shared store (made when missing)
        /// and saves it. Null, with nothing saved, when <paramref name="stopRequested"/> stopped it.
        /// </summary>
        public static StitchingDataStore RegisterAndSave(TileLayer layer, string projectLocation, Func<bool> stopRequested)
        {
            var store = GetSharedStore(layer, projectLocation, true);
            if (TileLayerRegistration.Register(store, layer, stopRequested) < 0)
                return null;
            SaveTileLayerStitchData(layer, store, projectLocation);
            return store;
        }

        /// <summary>Forgets the shared stores of a layer (all projects), or of every layer.</summary>
        public static void Forget(TileLayer layer)
        {
            lock (shared)
            {
                if (layer == null)
                {
                    shared.Clear();
                    return;
                }
                string prefix = layer.Guid.ToString("N") + "|";
                foreach (var key in new List<string>(shared.Keys))
                {
                    if (key.StartsWith(prefix, StringComparison.Ordinal))
                        shared.Remove(key);
                }
            }
        }

        private static string Key(TileLayer layer, string projectLocation)
        {
            return layer.Guid.ToString("N") + "|" + Path.GetFullPath(projectLocation ?? ".");
        }
    }
}
