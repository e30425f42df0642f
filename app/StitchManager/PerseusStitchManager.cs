using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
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
        /// <summary>Failed registration runs in a row after which RegistrationSuccessiveErrors is raised.</summary>
        public const int SuccessiveErrorLimit = 3;

        private readonly IProjectManager projectManager;
        private readonly object sync = new object();
        private readonly Queue<TileLayer> queue = new Queue<TileLayer>();
        private TileLayer registering;
        private volatile bool stopCurrent;
        private Thread worker;
        private int successiveErrors;

        /// <param name="projectManager">Gives the project whose layers are registered.</param>
        /// <param name="projectWatcher">When given, layers are registered as their tiles are acquired.</param>
        public PerseusStitchManager(IProjectManager projectManager, IProjectWatcher projectWatcher)
        {
            this.projectManager = projectManager;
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
            lock (sync)
            {
                if (queue.Contains(tileLayer))
                    return;
                queue.Enqueue(tileLayer);
                if (worker == null)
                {
                    worker = new Thread(Work) { IsBackground = true, Name = "Tile registration" };
                    worker.Start();
                }
            }
        }

        public void StopRegistration(TileLayer tileLayer)
        {
            lock (sync)
            {
                var rest = new List<TileLayer>(queue);
                queue.Clear();
                foreach (var layer in rest)
                {
                    if (layer != tileLayer)
                        queue.Enqueue(layer);
                }
                if (registering == tileLayer)
                    stopCurrent = true;
                StitchingDataStoreManager.Forget(tileLayer);
            }
        }

        public ImageFormat[] GetSupportedOutputImageFormats(TileLayer tileLayer)
        {
            // The options dialog offers plain and OME Tiff both as OMETiff (the ".ome" in the name decides).
            return new[] { ImageFormat.HdView, ImageFormat.OMETiff, ImageFormat.Raw };
        }

        private void Work()
        {
            while (true)
            {
                TileLayer layer;
                lock (sync)
                {
                    if (queue.Count == 0)
                    {
                        worker = null;
                        registering = null;
                        return;
                    }
                    layer = queue.Dequeue();
                    registering = layer;
                    stopCurrent = false;
                }
                var project = projectManager.CurrentProject;
                if (project == null)
                    continue;
                try
                {
                    var store = GetStitchingDataStore(layer, project.FileSystemLocation, true);
                    if (TileLayerRegistration.Register(store, layer, () => stopCurrent) >= 0)
                        SaveStitchingDataStore(store, layer, project.FileSystemLocation);
                    successiveErrors = 0;
                }
                catch (Exception ex)
                {
                    Log.WriteException("Registration of tile layer '" + layer.DisplayName + "' failed.", "InternalError", "StitchManager", ex);
                    if (++successiveErrors == SuccessiveErrorLimit)
                        RegistrationSuccessiveErrors?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
