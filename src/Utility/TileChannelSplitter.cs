/*
 * Splits each given tile layer into one layer per channel on a background worker. For each source
 * layer it inserts a new group in the layer's place and fills it with single-channel copies, whose
 * tiles, stitch data, preprocess parameters and pyramid are moved or rewritten on disk. It then
 * tells the layer's plugin manager, removes the source layer and deletes its tile folder. Changes
 * to group layer lists and all events are marshalled to the UI dispatcher when one is given, while
 * the step counters are touched only on the worker thread. Attach the event handlers, then call
 * Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Adapters;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Common.Utils;

namespace Rendario.Applications.Perseus.ViewModels.Utility
{
    public class TileChannelSplitter
    {
        private BackgroundWorker workerThread;
        private Dispatcher uiDispatcher;
        /// <summary>
        /// Total progress ticks, one per channel plus one per layer; step counts the ticks done so
        /// far.
        /// </summary>
        private int steps;
        private int step;

        private List<TileLayer> LayersToSplit { get; set; }
        public IPerseusApplication Application { get; private set; }
        private PerseusProject Project { get; set; }

        public event EventHandler<ChannelSplitStartedEventArgs> Started;
        public event EventHandler<ChannelSplitFinishedEventArgs> Finished;
        public event EventHandler<ChannelSplitProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// The layer list is copied, so the caller may change its own list afterwards; the project
        /// is taken from the application here, not when Run is called.
        /// </summary>
        public TileChannelSplitter(IPerseusApplication application, IList<TileLayer> layersToSplit, Dispatcher uiDispatcher)
        {
            this.uiDispatcher = uiDispatcher;
            LayersToSplit = new List<TileLayer>(layersToSplit);
            Application = application;
            Project = Application.ProjectManager.CurrentProject;
        }

        /// <summary>
        /// Returns at once; the work runs on a new BackgroundWorker, and the outcome, including any
        /// exception, is reported only through the Finished event.
        /// </summary>
        public void Run()
        {
            workerThread = new BackgroundWorker();
            workerThread.DoWork += RunInternal;
            workerThread.RunWorkerAsync();
        }

        private void RunInternal(object sender, DoWorkEventArgs e)
        {
            // Example: layers with 3 and 2 channels give steps = (1 + 3) + (1 + 2) = 7, so each
            // tick adds about 14.3 percent.
            steps = 0;
            step = 0;
            foreach (var layer in LayersToSplit)
            {
                steps++; // To create group
                steps += layer.ChannelDefinitions.Count();
            }

            OnSplitStarted();
            // The first exception stops the loop: layers already split stay split, later layers
            // are not touched, and Finished carries the exception instead of letting it escape the
            // worker.
            try
            {
                // Loop over all selected tile layers
                for (int i = 0; i < LayersToSplit.Count(); i++)
                {
                    SplitTileLayer(LayersToSplit[i]);
                }
            }
            catch (Exception exception)
            {
                OnSplitFinished(exception);
                return;
            }

            OnSplitFinished();
        }

        private void SplitTileLayer(TileLayer layer)
        {
            // Get owner group
            var ownerGroup = Project.FindOwnerGroup(layer);
            int layerIndex = ownerGroup.Layers.IndexOf(layer);

            // Add an unique name to the current layer to avoid name conflicts after we rename the
            // channel layers
            var originalName = layer.DisplayName;
            // The source layer gives up its name before the new group is named, so the original
            // name is no longer held by the source layer when the group is made unique in the
            // owner group.
            layer.DisplayName = originalName + "_" + Guid.NewGuid();

            // Create new group and name it after the old layer name
            LayerGroup targetGroup = new LayerGroup() { DisplayName = originalName };
            SyncAction(new Action(() =>
            {
                Project.AssignUniqueLayerName(ownerGroup, targetGroup, true);
                // Inserting at the source layer's index puts the group in its place and pushes the
                // source layer down one; the source layer is removed further on.
                ownerGroup.Layers.Insert(layerIndex, targetGroup);
            }));
            
            // Loop over all channels
            var channelLayers = new List<ITileLayer>();
            for (int i = 0; i < layer.ChannelDefinitions.Count(); i++)
            {
                var channel = layer.ChannelDefinitions[i];
                // Create layer
                var channelLayer = layer.Copy(false, true);

                // Setup layer name
                channelLayer.DisplayName = CreateLayerName(originalName, channel, i);
                // The name is made unique within the new group, not the owner group.
                Project.AssignUniqueLayerName(targetGroup, channelLayer, true);

                // Setup channel definitions
                while (channelLayer.ChannelDefinitions.Count > 0)
                    channelLayer.ChannelDefinitions.RemoveAt(0);
                // After clearing, the copy holds only this channel, so the reference channel index
                // 0 set next points to it.
                channelLayer.ChannelDefinitions.Add(channel);

                // Setup reference channel
                channelLayer.ReferenceChannelIndex = 0;

                // Move files around
                MoveFiles(layer, channelLayer, channel, i);

                // Register layer to group
                SyncAction(new Action(() => targetGroup.Layers.Add(channelLayer)));

                // Add it to list of channel layers
                channelLayers.Add(Adapters.CreateAdapter(channelLayer));

                // Tick score board
                ProgressTick();
            }

            // Notify owner layer of event
            var adapter = Adapters.CreateAdapter(layer);
            // The manager is told after all copies are in the new group but before the source
            // layer leaves its group; with no manager for the layer this step is skipped.
            var layerManager = Application.PluginContainer.GetTileLayerManager(adapter);
            if (layerManager != null)
            {
                layerManager.OnSplitChannels(adapter, channelLayers.ToArray());
            }

            // Remove old layer from old group
            SyncAction(new Action(() => ownerGroup.Layers.Remove(layer)));

            var tilesPath = layer.GetTilesLocation(Project.FileSystemLocation);
            // The recursive delete also removes any tile files that matched no channel's filter.
            if (Directory.Exists(tilesPath))
            {
                // Delete layer directory, if there is no more files to move
                Directory.Delete(tilesPath, true);
            }

            // Finished, tick progress
            ProgressTick();
        }

        /// <summary>
        /// Moves one channel's data from the source layer to its single-channel copy. Index -1
        /// gives the layer-level location that holds the preprocess parameters, channelIndex gives
        /// that channel's pyramid in the source, and 0 gives the copy's only channel.
        /// </summary>
        private void MoveFiles(TileLayer sourceLayer, TileLayer targetLayer, ChannelDefinition channel, int channelIndex)
        {
            // Get tile path
            var sourceTilesPath = sourceLayer.GetTilesLocation(Project.FileSystemLocation);
            var targetTilesPath = targetLayer.GetTilesLocation(Project.FileSystemLocation);

            // Get pyramid path
            var oldMultiChannelPreprocesParametersPath = PerseusImagePyramidManager.GetPyramidLocation(Project, sourceLayer, -1);
            var sourcePyramidPath = PerseusImagePyramidManager.GetPyramidLocation(Project, sourceLayer, channelIndex);
            var newMultiChannelPreprocesParametersPath = PerseusImagePyramidManager.GetPyramidLocation(Project, targetLayer, -1);
            Directory.CreateDirectory(newMultiChannelPreprocesParametersPath);
            var targetPyramidPath = PerseusImagePyramidManager.GetPyramidLocation(Project, targetLayer, 0);

            // Copy tile set and change tiles location
            var stitchData = StitchingDataStoreManager.LoadTileLayerStitchData(sourceLayer, Project.FileSystemLocation);
            // The source stitch data is saved under the copy with its tile folder pointed at the
            // copy's tile location; the source's own stitch data is not rewritten here.
            if (stitchData.TileSet != null)
            {
                stitchData.TileSet.TileImageFolder = targetTilesPath;
            }
            StitchingDataStoreManager.SaveTileLayerStitchData(targetLayer, stitchData, Project.FileSystemLocation);

            // Copy multichannel preprocess parameters for current layer
            var multiChannelPreprocessParameters = MultiChannelPreprocessParameters.ReadFromFile(oldMultiChannelPreprocesParametersPath);
            ChannelParameters channelParameters = null;
            // If several entries share the channel's Guid, the last one wins.
            foreach (ChannelParameters chnparams in multiChannelPreprocessParameters.Channels)
            {
                if (chnparams.Guid == channel.Guid)
                {
                    channelParameters = chnparams;
                }
            }
            // Without a matching entry, no parameters are written for the copy.
            if (channelParameters != null)
            {
                // A one-channel set holding the matched values; visibility is forced on because
                // this is the copy's only channel.
                var multiChannelPreprocesParameters2 = new MultiChannelPreprocessParameters(1);
                var channelParameters2 = multiChannelPreprocesParameters2.Channels[0] as ChannelParameters;
                channelParameters2.CopyFrom(channelParameters);
                channelParameters2.IsVisible = true;
                multiChannelPreprocesParameters2.WriteToFile(newMultiChannelPreprocesParametersPath);
            }

            // Rename tiles to drop the channel number in the filename
            string fileNameFilter = @"Tile_???-???-???_{0}-???.*";
            // The channel index fills the fourth field of the name, so only this channel's tiles
            // are listed.
            string[] tileFiles = Directory.GetFiles(sourceTilesPath, string.Format(fileNameFilter, channelIndex));
            foreach (var sourceFile in tileFiles)
            {
                var sourceFileFileName = Path.GetFileName(sourceFile);
                var targetFileFileName = sourceFileFileName.ToCharArray();
                // With the filter's fixed widths, position 17 is the channel field; for example
                // "Tile_001-002-003_2-004.tif" from channel 2 becomes
                // "Tile_001-002-003_0-004.tif", which matches the copy's channel 0.
                targetFileFileName[17] = '0';
                var targetFileName = new string(targetFileFileName);
                // Create directory for target file if it doesn't exists
                if (!Directory.Exists(targetTilesPath))
                {
                    Directory.CreateDirectory(targetTilesPath);
                }
                File.Move(Path.Combine(sourceTilesPath, sourceFileFileName), Path.Combine(targetTilesPath, targetFileName));
            }

            // Move pyramid
            Directory.Move(sourcePyramidPath, targetPyramidPath);
        }

        /// <summary>
        /// Builds "original (channel)" and replaces every character not allowed in file names with
        /// '_', so "Scan" with channel "A/B" gives "Scan (A_B)".
        /// </summary>
        private string CreateLayerName(string originalName, ChannelDefinition channel, int channelIndex)
        {
            var newName = string.Format("{0} ({1})", originalName, channel.DisplayName);
            var badSymbols = Path.GetInvalidFileNameChars();
            foreach (var badSymbol in badSymbols)
            {
                if (newName.Contains(badSymbol))
                {
                    newName = newName.Replace(badSymbol, '_');
                }
            }
            return newName;
        }

        /// <summary>
        /// Runs on the worker thread; the percentage is computed there and handed to the
        /// dispatcher.
        /// </summary>
        private void ProgressTick()
        {
            step++;
            OnSplitProgressChanged(100.0 * step / steps);
        }

        /// <summary>
        /// Off the dispatcher's thread, the delegate runs there through a blocking Invoke, so the
        /// worker waits until the change is made; with no dispatcher, or when already on its
        /// thread, it runs directly.
        /// </summary>
        private void SyncAction(Delegate method, params object[] args)
        {
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(method, args);
                return;
            }
            method.DynamicInvoke(args);
        }

        /// <summary>
        /// Re-enters itself on the dispatcher's thread when needed, so handlers run there; without
        /// a dispatcher they run on the worker thread.
        /// </summary>
        private void OnSplitStarted()
        {
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(new Action(OnSplitStarted));
                return;
            }
            if (Started != null)
                Started(this, new ChannelSplitStartedEventArgs());
        }

        private void OnSplitFinished(Exception exception = null)
        {
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(new Action<Exception>(OnSplitFinished), exception);
                return;
            }
            if (Finished != null)
                Finished(this, new ChannelSplitFinishedEventArgs(exception));
        }

        private void OnSplitProgressChanged(double percentage)
        {
            if (uiDispatcher != null && !uiDispatcher.CheckAccess())
            {
                uiDispatcher.Invoke(new Action<double>(OnSplitProgressChanged), percentage);
                return;
            }
            if (ProgressChanged != null)
                ProgressChanged(this, new ChannelSplitProgressChangedEventArgs(percentage));
        }
    }

    public class ChannelSplitStartedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Exception is null when every layer was split.
    /// </summary>
    public class ChannelSplitFinishedEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public ChannelSplitFinishedEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    public class ChannelSplitProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Ranges from 0 to 100.
        /// </summary>
        public double ProgressPercentage { get; private set; }

        public ChannelSplitProgressChangedEventArgs(double percentage)
        {
            ProgressPercentage = percentage;
        }
    }
}
