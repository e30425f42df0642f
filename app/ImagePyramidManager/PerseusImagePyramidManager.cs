using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Logging;
using Rendario.Stitching.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>
    /// The image pyramids of the current project's layers. A layer's pyramids lie in its data
    /// folder under "Pyramid", one folder per channel and plane ("Channel0/Plane0"). Tile layer
    /// pyramids are rebuilt from the tiles in a queue, worked off on one worker thread.
    /// </summary>
    public class PerseusImagePyramidManager : IImagePyramidManager
    {
        private readonly IProjectManager projectManager;
        private readonly TileLayerWorkQueue queue;

        /// <param name="projectWatcher">When given, a tile layer's pyramids are queued for an update whenever a tile is acquired or registered.</param>
        public PerseusImagePyramidManager(IProjectManager projectManager, IProjectWatcher projectWatcher)
        {
            this.projectManager = projectManager;
            queue = new TileLayerWorkQueue("Pyramid updates", Update,
                (layer, ex) => Log.WriteException("Update of the pyramid of '" + layer.DisplayName + "' failed.", "InternalError", "ImagePyramidManager", ex));
            queue.IsBusyChanged += (s, e) => IsBusyChanged?.Invoke(this, e);
            queue.SuccessiveErrors += (s, e) => ImagePyramidSuccessiveErrors?.Invoke(this, e);
            if (projectWatcher != null)
            {
                projectWatcher.TileChanged += (s, e) =>
                {
                    // A new tile, or tiles placed anew by the registration.
                    if ((e.PropertyName == "Acquired" && e.TileData.Acquired) || e.PropertyName == "RegistrationDetails")
                        QueuePyramidUpdate(e.TileData.TileLayer);
                };
            }
        }

        public event EventHandler ImagePyramidSuccessiveErrors;

        public event EventHandler<EventArgs<bool>> IsBusyChanged;

        public event EventHandler<ImageChangedEventArgs> ImageChanged;

        /// <summary>The folder holding a layer's channel folders and the preprocess parameters.</summary>
        public static string GetPyramidFolder(string projectDir, Guid layerGuid)
        {
            return Path.Combine(PerseusProject.GetLayerDataFolder(projectDir, layerGuid), "Pyramid");
        }

        /// <summary>The folder of a tile layer's pyramids (-1: the folder holding the channel folders and the preprocess parameters).</summary>
        public static string GetPyramidLocation(PerseusProject project, TileLayer layer, int channelIndex)
        {
            string root = GetPyramidFolder(project.FileSystemLocation, layer.Guid);
            return channelIndex < 0 ? root : Path.Combine(root, "Channel" + channelIndex);
        }

        /// <summary>The pyramid folder of one channel and plane of a layer.</summary>
        public static string GetPyramidLocation(string projectDir, Guid layerGuid, int channelIndex, int plane)
        {
            return Path.Combine(GetPyramidFolder(projectDir, layerGuid), "Channel" + channelIndex, "Plane" + plane);
        }

        /// <summary>Writes the pyramid of <paramref name="image"/> to <paramref name="location"/> and returns once it is done.</summary>
        public static ImagePyramid BuildPyramid(RawImage image, string location, SizeLength physicalSize)
        {
            if (Directory.Exists(location))
            {
                // Only the files of an earlier pyramid go; anything else in the folder stays.
                foreach (string file in Directory.GetFiles(location, "level_*.raw").Concat(Directory.GetFiles(location, ImagePyramid.DescriptorFileName)))
                    File.Delete(file);
            }
            var creator = new ImagePyramidCreator(image, location, physicalSize);
            using (var done = new ManualResetEvent(false))
            {
                creator.Finished += (s, e) => done.Set();
                creator.Run();
                done.WaitOne();
            }
            if (creator.Exception != null)
                throw new IOException("The image pyramid '" + location + "' could not be written.", creator.Exception);
            return creator.Result;
        }

        public IImagePyramidCreator CreatePyramidFromImage(string fileName, ImagePyramidLayer layer)
        {
            return Watch(new ImagePyramidCreator(fileName, GetPyramidLocation(ProjectDir, layer.Guid, 0, 0)), layer.Guid);
        }

        public IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer)
        {
            return Watch(new ImagePyramidCreator(layer.FileName, GetPyramidLocation(ProjectDir, layer.Guid, 0, 0)), layer.Guid);
        }

        /// <summary>The pyramid of the layer's channel 0 at its current plane, or null.</summary>
        public ImagePyramid Get(Guid layerGuid)
        {
            var project = projectManager.CurrentProject;
            if (project == null)
                return null;
            var layer = project.AllLayers<ILayer>(false).FirstOrDefault(l => l.Guid == layerGuid);
            int plane = layer is TileLayer ? ((TileLayer)layer).DisplayPlane : layer is ImagePyramidLayer ? ((ImagePyramidLayer)layer).CurrentPlane : 0;
            string location = GetPyramidLocation(project.FileSystemLocation, layerGuid, 0, plane);
            return ImagePyramid.IsPyramid(location) ? ImagePyramid.Open(location) : null;
        }

        public ImagePyramid ImportPyramid(ImagePyramidLayer layer)
        {
            string location = GetPyramidLocation(ProjectDir, layer.Guid, 0, 0);
            if (!ImagePyramid.IsPyramid(location))
                throw new FileNotFoundException("The layer '" + layer.DisplayName + "' has no image pyramid in the project.", location);
            var pyramid = ImagePyramid.Open(location);
            int channels = Directory.GetDirectories(GetPyramidFolder(ProjectDir, layer.Guid), "Channel*").Length;
            while (layer.ChannelDefinitions.Count < channels)
                layer.ChannelDefinitions.Add(new ChannelDefinition("Channel " + (layer.ChannelDefinitions.Count + 1)));
            ImageChanged?.Invoke(this, new ImageChangedEventArgs(layer.Guid));
            return pyramid;
        }

        public string GetPyramidLocationFromFilePath(string path)
        {
            string dir = File.Exists(path) ? Path.GetDirectoryName(path) : path;
            while (!string.IsNullOrEmpty(dir))
            {
                if (IsHdView(dir))
                    return dir;
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        public IPyramidFilesCopier PrepareCopyPyramidFiles(string sourceDir, ImagePyramidLayer layer)
        {
            if (!IsHdView(sourceDir))
                throw new ArgumentException("'" + sourceDir + "' is not an HD view.", nameof(sourceDir));
            var copier = new PyramidFilesCopier(sourceDir, GetPyramidFolder(ProjectDir, layer.Guid), layer);
            copier.Finished += (s, e) =>
            {
                if (e.Exception == null)
                    ImageChanged?.Invoke(this, new ImageChangedEventArgs(layer.Guid));
            };
            return copier;
        }

        /// <summary>Queues a rebuild of the tile layer's pyramids (every channel, display plane, last time frame).</summary>
        public void QueuePyramidUpdate(TileLayer layer)
        {
            queue.Add(layer);
        }

        public void StopQueuedPyramidUpdates(TileLayer layer)
        {
            queue.Remove(layer);
        }

        public IImagePyramidAttributes GetPyramidAttributes(Guid layerGuid)
        {
            return projectManager.CurrentProject == null ? null : new PyramidAttributes(this, layerGuid);
        }

        /// <summary>Builds the pyramids of every channel of the layer's display plane from its acquired tiles.</summary>
        public void UpdateTileLayerPyramids(TileLayer layer, string projectDir)
        {
            var store = StitchingDataStoreManager.GetSharedStore(layer, projectDir, false) ?? TileLayerRegistration.CreateStore(layer, projectDir);
            var positions = TileLayerRegistration.Place(store, layer);
            WritePreprocessParameters(layer, GetPyramidFolder(projectDir, layer.Guid));
            // Lazy: a stop asked for while the tiles are loaded loads no more of them.
            var tiles = layer.AllTiles.Where(t => !queue.StopRequested && t.Acquired && positions.ContainsKey(new TileKey(t.Row, t.Column)));
            for (int c = 0; c < Math.Max(1, layer.ChannelDefinitions.Count); c++)
            {
                using (var mosaic = TileMosaic.Compose(layer, tiles, positions, projectDir, c, layer.DisplayPlane, layer.TimeFrames - 1, false, false))
                {
                    if (queue.StopRequested || mosaic == null)
                        return;
                    BuildPyramid(mosaic, GetPyramidLocation(projectDir, layer.Guid, c, layer.DisplayPlane), null);
                }
            }
            ImageChanged?.Invoke(this, new ImageChangedEventArgs(layer.Guid));
        }

        /// <summary>Writes how each channel is shown (keyed by the channel's Guid) beside the channel pyramids.</summary>
        private static void WritePreprocessParameters(TileLayer layer, string folder)
        {
            var parameters = new MultiChannelPreprocessParameters(0);
            foreach (var channel in layer.ChannelDefinitions)
                parameters.Channels.Add(new ChannelParameters(channel.Guid) { IsVisible = channel.IsVisible, ColorArgb = unchecked((uint)channel.IntensityColorArgb) | 0xFF000000 });
            Directory.CreateDirectory(folder);
            parameters.WriteToFile(folder);
        }

        /// <summary>True when the layer's pyramid (see <see cref="Get"/>) holds colour pixels.</summary>
        internal bool IsColor(Guid layerGuid)
        {
            var pyramid = Get(layerGuid);
            if (pyramid == null)
                return false;
            using (var smallest = pyramid.LoadLevel(pyramid.LevelCount - 1))
                return smallest.IsColor;
        }

        private string ProjectDir
        {
            get { return (projectManager.CurrentProject ?? throw new InvalidOperationException("There is no current project.")).FileSystemLocation; }
        }

        private static bool IsHdView(string dir)
        {
            return Directory.Exists(dir) && (ImagePyramid.IsPyramid(dir) || ImagePyramid.IsPyramid(Path.Combine(dir, "Channel0")));
        }

        private IImagePyramidCreator Watch(ImagePyramidCreator creator, Guid layerGuid)
        {
            creator.Finished += (s, e) =>
            {
                if (e.Exception == null)
                    ImageChanged?.Invoke(this, new ImageChangedEventArgs(layerGuid));
            };
            return creator;
        }

        private void Update(TileLayer layer)
        {
            var project = projectManager.CurrentProject;
            if (project != null)
                UpdateTileLayerPyramids(layer, project.FileSystemLocation);
        }

        /// <summary>Gray pyramids allow range changes and colour maps; colour ones do not.</summary>
        private sealed class PyramidAttributes : IImagePyramidAttributes
        {
            private readonly PerseusImagePyramidManager manager;
            private readonly Guid layerGuid;
            private bool isColor;

            public PyramidAttributes(PerseusImagePyramidManager manager, Guid layerGuid)
            {
                this.manager = manager;
                this.layerGuid = layerGuid;
                isColor = manager.IsColor(layerGuid);
                manager.ImageChanged += OnImageChanged;
            }

            public event EventHandler Changed;

            public bool CanChangeMinMax => !isColor;

            public bool CanApplyColorMaps => !isColor;

            public void Dispose()
            {
                manager.ImageChanged -= OnImageChanged;
            }

            private void OnImageChanged(object sender, ImageChangedEventArgs e)
            {
                if (e.ImageId != layerGuid)
                    return;
                isColor = manager.IsColor(layerGuid);
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
