using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Layer;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.LayerManager
{
    /// <summary>
    /// Copies layers, with their files, from one project into another on disk. A group is
    /// copied with its layers as a new top-level group; any other layer goes into the target
    /// group named like its source group (made when missing). The copies get new Guids, so a
    /// layer can be exported twice. The target is changed and saved only when every file has
    /// been copied: a cancelled or failed export removes what it copied and leaves the target
    /// as it was.
    /// </summary>
    public class LayerExporter
    {
        private readonly IProjectManager projectManager;
        private volatile bool cancelRequested;

        /// <param name="projectManager">Saves the target project.</param>
        /// <param name="application">The application the projects belong to.</param>
        public LayerExporter(IProjectManager projectManager, IPerseusApplication application)
        {
            this.projectManager = projectManager;
        }

        public event EventHandler<ExportLayersProgressChangedEventArgs> ProgressChanged;

        public event EventHandler<ExportLayersCurrentActivityChangedEventArgs> ActivityChanged;

        /// <summary>Asks a running export to stop; it ends with <see cref="ExportLayersResult.ExportState.Cancel"/>.</summary>
        public void Cancel()
        {
            cancelRequested = true;
        }

        public ExportLayersResult ExportLayers(PerseusProject source, PerseusProject target, IList<ILayer> layers)
        {
            cancelRequested = false;
            var copiedPaths = new List<string>();
            try
            {
                // Pairs of (source layer, its copy) for every layer of the tree that is exported.
                var plan = new List<KeyValuePair<ILayer, ILayer>>();
                var copies = new List<KeyValuePair<ILayer, ILayer>>();
                foreach (var layer in layers.Where(l => !IsInside(l, layers)))
                {
                    ILayer copy = LayerXml.CopyWithNewGuids(layer);
                    copies.Add(new KeyValuePair<ILayer, ILayer>(layer, copy));
                    plan.AddRange(PerseusProject.Walk(layer).Zip(PerseusProject.Walk(copy), (a, b) => new KeyValuePair<ILayer, ILayer>(a, b)));
                }

                var files = plan.SelectMany(p => FilesOf(source, target, p.Key, p.Value).Select(f => new { Layer = p.Key, f.Source, f.Target, new FileInfo(f.Source).Length })).ToList();
                long total = Math.Max(1, files.Sum(f => f.Length));
                long done = 0;
                ILayer current = null;
                foreach (var file in files)
                {
                    if (cancelRequested)
                        return Undo(copiedPaths, target, ExportLayersResult.ExportState.Cancel, null);
                    if (!ReferenceEquals(current, file.Layer))
                    {
                        current = file.Layer;
                        ActivityChanged?.Invoke(this, new ExportLayersCurrentActivityChangedEventArgs(current));
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(file.Target));
                    File.Copy(file.Source, file.Target, true);
                    copiedPaths.Add(file.Target);
                    done += file.Length;
                    ProgressChanged?.Invoke(this, new ExportLayersProgressChangedEventArgs(100.0 * done / total));
                }
                if (cancelRequested)
                    return Undo(copiedPaths, target, ExportLayersResult.ExportState.Cancel, null);

                foreach (var pair in copies)
                {
                    ActivityChanged?.Invoke(this, new ExportLayersCurrentActivityChangedEventArgs(pair.Key));
                    if (pair.Value is LayerGroup group)
                    {
                        target.AssignUniqueLayerName(null, group, true);
                        target.LayerGroups.Add(group);
                    }
                    else
                    {
                        LayerGroup targetGroup = TargetGroupFor(source.FindOwnerGroup(pair.Key), target);
                        target.AssignUniqueLayerName(targetGroup, pair.Value, true);
                        targetGroup.Layers.Add(pair.Value);
                    }
                }
                projectManager.SaveProject(target, true, false);
                ProgressChanged?.Invoke(this, new ExportLayersProgressChangedEventArgs(100));
                return new ExportLayersResult(ExportLayersResult.ExportState.Success, target);
            }
            catch (Exception ex)
            {
                return Undo(copiedPaths, target, ExportLayersResult.ExportState.Failed, ex);
            }
        }

        private static ExportLayersResult Undo(List<string> copiedPaths, PerseusProject target, ExportLayersResult.ExportState state, Exception ex)
        {
            foreach (var path in copiedPaths)
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            // Folders the export made and left empty go too.
            foreach (var dir in copiedPaths.Select(Path.GetDirectoryName).Distinct().OrderByDescending(d => d.Length))
            {
                for (var d = dir; d != null && d.Length > (target.FileSystemLocation ?? string.Empty).Length; d = Path.GetDirectoryName(d))
                {
                    if (!Directory.Exists(d) || Directory.EnumerateFileSystemEntries(d).Any())
                        break;
                    Directory.Delete(d);
                }
            }
            return new ExportLayersResult(state, target, ex);
        }

        private static LayerGroup TargetGroupFor(LayerGroup sourceGroup, PerseusProject target)
        {
            string name = sourceGroup?.DisplayName ?? "Exported layers";
            var group = target.LayerGroups.FirstOrDefault(g => g.DisplayName == name && !(g is HolderLayer) && !(g is PreviewLayer));
            if (group == null)
            {
                group = new LayerGroup { DisplayName = name };
                target.AssignUniqueLayerName(null, group, true);
                target.LayerGroups.Add(group);
            }
            return group;
        }

        /// <summary>The files a layer owns: its data folder (tiles, pyramids) and an image file inside the project.</summary>
        private static IEnumerable<(string Source, string Target)> FilesOf(PerseusProject source, PerseusProject target, ILayer layer, ILayer copy)
        {
            string folder = PerseusProject.GetLayerDataFolder(source.FileSystemLocation, layer.Guid);
            string targetFolder = PerseusProject.GetLayerDataFolder(target.FileSystemLocation, copy.Guid);
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    yield return (file, Path.Combine(targetFolder, file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            }
            if (layer is ImageLayerBase image && !string.IsNullOrEmpty(image.FileName) && !Path.IsPathRooted(image.FileName))
            {
                string file = image.GetFullImagePath(source.FileSystemLocation);
                if (File.Exists(file))
                    yield return (file, image.GetFullImagePath(target.FileSystemLocation));
            }
        }

        private static bool IsInside(ILayer layer, IList<ILayer> layers) =>
            layers.OfType<LayerGroup>().Any(g => !ReferenceEquals(g, layer) && PerseusProject.Walk(g).Skip(1).Contains(layer));
    }
}
