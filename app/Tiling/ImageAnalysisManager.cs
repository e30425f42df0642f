/*
 * Keeps one histogram calculator per tile layer channel, keyed by the channel's guid and made on
 * first demand, either through GetAnalyzers or when a tile of that channel's layer is acquired. A
 * calculator made by GetAnalyzers is filled on a thread-pool thread; one made on acquisition is
 * announced through AnalyzersChanged and then filled on the calling thread. Existing calculators
 * only get each newly acquired tile added. A project change drops every calculator and announces
 * each dropped guid. The dictionary is used only under its own lock, while filling and counting
 * run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Tiling
{
    /// <summary>
    /// Keeps one histogram calculator per tile layer channel of the current project. A new
    /// calculator is filled from the layer's acquired tiles (display plane, last time frame) on a
    /// worker thread; afterwards every newly acquired tile is added to it.
    /// </summary>
    public class ImageAnalysisManager : IImageAnalysisManager
    {
        private readonly IProjectManager projectManager;
        /// <summary>
        /// Keyed by channel guid, not layer guid; every read and write happens under a lock on this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<Guid, TileSetHistogramCalculator> calculators = new Dictionary<Guid, TileSetHistogramCalculator>();

        public ImageAnalysisManager(IProjectManager projectManager, IProjectWatcher projectWatcher)
        {
            this.projectManager = projectManager;
            // Without a watcher, calculators are only made through GetAnalyzers and are never
            // updated or dropped.
            if (projectWatcher != null)
            {
                projectWatcher.TileChanged += (s, e) =>
                {
                    // Only a tile turning acquired is counted; a tile losing its acquired state
                    // leaves its counts in place.
                    if (e.PropertyName == "Acquired" && e.TileData.Acquired)
                        OnTileAcquired(e.TileData);
                };
                // The next project's calculators are made again on demand, since everything is
                // dropped here.
                projectWatcher.ProjectChanged += (s, e) => Clear();
            }
        }

        public event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged;

        public IEnumerable<IImageAnalyzer> GetAnalyzers(Guid guid, Type analyzerType)
        {
            // A null type asks for every analyzer; a type that a TileSetHistogramCalculator cannot
            // be assigned to gets nothing, and no calculator is made.
            if (analyzerType != null && !analyzerType.IsAssignableFrom(typeof(TileSetHistogramCalculator)))
                return Enumerable.Empty<IImageAnalyzer>();
            var calculator = GetCalculator(guid, out bool created);
            // Only the call that made the calculator queues its fill, so it is filled once; the
            // caller gets it at once while its counts are still growing.
            if (created)
                ThreadPool.QueueUserWorkItem(_ => Fill(guid, calculator));
            return calculator == null ? Enumerable.Empty<IImageAnalyzer>() : new IImageAnalyzer[] { calculator };
        }

        private TileSetHistogramCalculator GetCalculator(Guid channelGuid, out bool created)
        {
            created = false;
            lock (calculators)
            {
                TileSetHistogramCalculator calculator;
                if (calculators.TryGetValue(channelGuid, out calculator))
                    return calculator;
                // The search runs inside the lock, so two callers asking for the same guid share
                // one calculator and only one of them sees created as true.
                var channel = FindChannel(channelGuid, out TileLayer layer);
                // An unknown guid is not remembered, so a later call searches the project again.
                if (channel == null)
                    return null;
                calculator = new TileSetHistogramCalculator(channelGuid, channel.Histogram);
                calculators[channelGuid] = calculator;
                created = true;
                return calculator;
            }
        }

        /// <summary>Counts every acquired tile of the channel into a fresh histogram.</summary>
        private void Fill(Guid channelGuid, TileSetHistogramCalculator calculator)
        {
            // Project and channel are looked up again because the project may have changed since
            // the fill was queued; the fill is then skipped.
            var project = projectManager.CurrentProject;
            var channel = FindChannel(channelGuid, out TileLayer layer);
            if (project == null || channel == null)
                return;
            try
            {
                calculator.Reset();
                // The channel's position in the layer's list is the channel index used to load its
                // tile images.
                int index = layer.ChannelDefinitions.IndexOf(channel);
                foreach (TileData tile in layer.Tiles)
                    AddTile(calculator, layer, tile, index, project.FileSystemLocation);
                FitUserRange(channel);
            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so the calculator keeps whatever was counted
                // before the failure.
                Log.WriteException("The histogram of '" + layer.DisplayName + "' could not be computed.", "InternalError", "ImageAnalysisManager", ex);
            }
        }

        private void OnTileAcquired(TileData tile)
        {
            var layer = tile.TileLayer;
            var project = projectManager.CurrentProject;
            if (layer == null || project == null)
                return;
            for (int c = 0; c < layer.ChannelDefinitions.Count; c++)
            {
                var calculator = GetCalculator(layer.ChannelDefinitions[c].Guid, out bool created);
                if (calculator == null)
                    continue;
                // A calculator made here has counted nothing yet, so the whole layer, this tile
                // included, is counted instead of adding the tile alone, which would otherwise be
                // counted twice.
                if (created)
                {
                    AnalyzersChanged?.Invoke(this, new AnalyzersChangedEventArgs(layer.ChannelDefinitions[c].Guid));
                    Fill(layer.ChannelDefinitions[c].Guid, calculator);
                }
                else
                {
                    AddTile(calculator, layer, tile, c, project.FileSystemLocation);
                    FitUserRange(layer.ChannelDefinitions[c]);
                }
            }
        }

        /// <summary>A user range reaching beyond the intensities the tiles can have (a new channel's 0..65535 on 8 or 12-bit tiles) ends at their largest.</summary>
        private static void FitUserRange(ChannelDefinition channel)
        {
            double max = channel.Histogram.MaxPixelIntensity;
            // Skipped while the histogram is empty; e.g. a maximum of 4095 with a user maximum of
            // 65535 sets the user maximum to 4095.
            if (channel.Histogram.NumValues > 0 && channel.UserMaxPixelIntensity > max)
                channel.UserMaxPixelIntensity = (ushort)max;
        }

        private static void AddTile(TileSetHistogramCalculator calculator, TileLayer layer, TileData tile, int channel, string projectDir)
        {
            if (!tile.Acquired)
                return;
            using (var image = TileImages.Load(layer, tile, projectDir, channel, layer.DisplayPlane, layer.TimeFrames - 1))
            {
                // A tile whose image cannot be loaded is left out silently.
                if (image != null)
                    calculator.AddTile(image);
            }
        }

        private ChannelDefinition FindChannel(Guid channelGuid, out TileLayer layer)
        {
            layer = null;
            var project = projectManager.CurrentProject;
            if (project == null)
                return null;
            // The first layer holding a channel with that guid wins.
            foreach (var tileLayer in project.AllLayers<TileLayer>(false))
            {
                var channel = tileLayer.ChannelDefinitions.FirstOrDefault(c => c.Guid == channelGuid);
                if (channel != null)
                {
                    layer = tileLayer;
                    return channel;
                }
            }
            return null;
        }

        private void Clear()
        {
            List<Guid> removed;
            lock (calculators)
            {
                // Guids are copied under the lock and the events raised after it is released, so
                // handlers calling back into this class do not run while it is held.
                removed = calculators.Keys.ToList();
                calculators.Clear();
            }
            foreach (var guid in removed)
                AnalyzersChanged?.Invoke(this, new AnalyzersChangedEventArgs(guid));
        }
    }
}
