using System;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Deletes and moves layers of the current project, given through their plug-in adapters, and
    /// reports every layer added to the project (by whatever means) as <see cref="LayerAdded"/>.
    /// </summary>
    public class LayersManagerService : ILayersManagerService
    {
        private readonly IProjectManager projectManager;
        private readonly IStitchManager stitchManager;
        private readonly IImagePyramidManager pyramidManager;
        private readonly ProjectLayerObserver observer;
        private Project.ILayer moving;

        /// <param name="stitchManager">Its registration of a deleted tile layer is stopped.</param>
        /// <param name="pyramidManager">Its pyramid updates of a deleted tile layer are stopped.</param>
        public LayersManagerService(IProjectManager projectManager, IStitchManager stitchManager, IImagePyramidManager pyramidManager)
        {
            this.projectManager = projectManager;
            this.stitchManager = stitchManager;
            this.pyramidManager = pyramidManager;
            observer = ProjectLayerObserver.For(projectManager);
            // A layer moved between groups re-enters the tree; that is not an addition.
            observer.LayerAdded += layer => { if (moving == null || (layer != moving && !IsInside(layer, moving))) LayerAdded?.Invoke(this, new LayerEventArgs(layer.CreateAdapter())); };
        }

        public event EventHandler<LayerEventArgs> LayerAdded;

        /// <summary>
        /// Removes the layer (a group with its content) from the project and deletes the data
        /// folders of the removed layers; when files were deleted the project is saved at once, so
        /// its data file never names layers whose files are gone. The registration and pyramid
        /// updates of the removed tile layers are stopped (a running one is waited for) before
        /// their folders are deleted, and the layer leaves the tree only once its folders are gone.
        /// </summary>
        public void DeleteLayer(IPluginLayer layer)
        {
            PerseusProject project = CurrentProject();
            Project.ILayer target = layer.ToProjectLayer();
            var removedLayers = new[] { target }.Concat(ProjectLayerObserver.AllLayers(target)).ToList();
            foreach (TileLayer tileLayer in removedLayers.OfType<TileLayer>())
            {
                stitchManager.StopRegistration(tileLayer);
                pyramidManager.StopQueuedPyramidUpdates(tileLayer);
            }
            bool filesDeleted = false;
            lock (project)
            {
                LayerGroup owner = project.FindOwnerGroup(target);
                if (owner == null)
                    throw new InvalidOperationException("The layer '" + target.DisplayName + "' is not part of the current project.");
                if (!string.IsNullOrEmpty(project.FileSystemLocation))
                {
                    foreach (Project.ILayer removed in removedLayers)
                    {
                        string folder = PerseusProject.GetLayerDataFolder(project.FileSystemLocation, removed.Guid);
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                            filesDeleted = true;
                        }
                    }
                }
                if (owner == target)
                    project.LayerGroups.Remove(owner);
                else
                    owner.Layers.Remove(target);
                if (project.CurrentLayer != null && (project.CurrentLayer == target || IsInside(project.CurrentLayer, target)))
                    project.CurrentLayer = null;
            }
            if (filesDeleted)
                projectManager.SaveProject(true);
        }

        public void MoveLayer(IPluginLayer layer, Interfaces.ILayerGroup targetGroup, int? index)
        {
            PerseusProject project = CurrentProject();
            Project.ILayer moving = layer.ToProjectLayer();
            var target = (Project.ILayerGroup)targetGroup.ToProjectLayer();
            lock (project)
            {
                if (moving == target || IsInside(target, moving))
                    throw new InvalidOperationException("A layer cannot be moved into itself.");
                LayerGroup owner = project.FindOwnerGroup(moving);
                if (owner == null || owner == moving)
                    throw new InvalidOperationException("Only layers inside a group of the current project can be moved.");
                var layers = target.Layers;
                if (owner == target)
                {
                    int from = layers.IndexOf(moving);
                    int to = Math.Max(0, Math.Min(index ?? layers.Count - 1, layers.Count - 1));
                    if (from != to)
                        layers.Move(from, to);
                }
                else
                {
                    this.moving = moving;
                    try
                    {
                        owner.Layers.Remove(moving);
                        layers.Insert(Math.Max(0, Math.Min(index ?? layers.Count, layers.Count)), moving);
                    }
                    finally
                    {
                        this.moving = null;
                    }
                }
            }
        }

        private PerseusProject CurrentProject()
        {
            PerseusProject project = projectManager.CurrentProject;
            if (project == null)
                throw new InvalidOperationException("No project is open.");
            return project;
        }

        /// <summary>True when <paramref name="layer"/> lies somewhere inside <paramref name="group"/>.</summary>
        private static bool IsInside(Project.ILayer layer, Project.ILayer group) => ProjectLayerObserver.AllLayers(group).Contains(layer);
    }
}
