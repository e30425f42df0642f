using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Logging;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// Keeps one stitching data store per tile layer (shared by all callers until the project
    /// changes) and registers newly acquired tiles on its own worker thread, one layer at a time.
    /// </summary>
    public class PerseusStitchManager : IStitchManager
    {
        private readonly IProjectManager projectManager;
        private readonly TileLayerWorkQueue queue;

        /// <param name="projectManager">Gives the project whose layers are registered.</param>
        /// <param name="projectWatcher">When given, layers are registered as their tiles are acquired.</param>
        public PerseusStitchManager(IProjectManager projectManager, IProjectWatcher projectWatcher)
        {
            this.projectManager = projectManager;
            queue = new TileLayerWorkQueue("Tile registration", Register,
                (layer, ex) => Log.WriteException("Registration of tile layer '" + layer.DisplayName + "' failed.", "InternalError", "StitchManager", ex));
            queue.SuccessiveErrors += (s, e) => RegistrationSuccessiveErrors?.Invoke(this, e);
            if (projectWatcher != null)
            {
                projectWatcher.TileChanged += (s, e) =>
                {
                    if (e.PropertyName == "Acquired" && e.TileData.Acquired && projectManager.CurrentProject != null)
                        QueueRegistration(e.TileData.TileLayer);
                };
                projectWatcher.ProjectChanged += (s, e) => StitchingDataStoreManager.Forget(null);
            }
        }

        public event EventHandler RegistrationSuccessiveErrors;

        public StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectDir, bool create)
        {
            return StitchingDataStoreManager.GetSharedStore(tileLayer, projectDir, create);
        }

        public void SaveStitchingDataStore(StitchingDataStore store, TileLayer tileLayer, string projectDir)
        {
            StitchingDataStoreManager.SaveTileLayerStitchData(tileLayer, store, projectDir);
        }

        /// <summary>
        /// Takes the (edited) registrations as reviewed: every acquired tile counts as placed, and
        /// the store is saved. Tile positions are relaxed from the registrations whenever tiles are
        /// placed (stitching, pyramid updates, which the changed registration state queues).
        /// </summary>
        public void Reoptomize(TileLayer tileLayer, string projectDir)
        {
            var store = GetStitchingDataStore(tileLayer, projectDir, true);
            TileLayerRegistration.UpdateRegisteredFlags(store, tileLayer, true);
            SaveStitchingDataStore(store, tileLayer, projectDir);
        }

        /// <summary>Registers the layer's not yet registered tiles on the worker thread.</summary>
        public void QueueRegistration(TileLayer tileLayer)
        {
            queue.Add(tileLayer);
        }

        public void StopRegistration(TileLayer tileLayer)
        {
            queue.Remove(tileLayer);
            StitchingDataStoreManager.Forget(tileLayer);
        }

        public ImageFormat[] GetSupportedOutputImageFormats(TileLayer tileLayer)
        {
            // The options dialog offers plain and OME Tiff both as OMETiff (the ".ome" in the name decides).
            return new[] { ImageFormat.HdView, ImageFormat.OMETiff, ImageFormat.Raw };
        }

        private void Register(TileLayer layer)
        {
            var project = projectManager.CurrentProject;
            if (project == null)
                return;
            StitchingDataStoreManager.RegisterAndSave(layer, project.FileSystemLocation, () => queue.StopRequested);
        }
    }
}
