using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Follows the current project: its layer groups and layers (at any depth), their property
    /// changes and tile changes, and re-raises them as the events of <see cref="IProjectWatcher"/>.
    /// </summary>
    public class ProjectWatcher : IProjectWatcher
    {
        private readonly IProjectManager projectManager;
        private readonly HashSet<object> hooked = new HashSet<object>();
        private readonly Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler> collectionHandlers =
            new Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler>();
        private PerseusProject project;
        private HolderLayer holder;

        public ProjectWatcher(IProjectManager projectManager, ISelectionServiceHandler selection)
        {
            this.projectManager = projectManager;
            projectManager.CurrentProjectChanged += (s, e) => Attach(e.CurrentProject);
            if (selection != null)
                selection.CurrentLayerChanged += (s, e) => CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            Attach(projectManager.CurrentProject);
        }

        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;
        public event EventHandler<HolderChangedEventArgs> HolderChanged;
        public event EventHandler CurrentLayerChanged;
        public event EventHandler<GroupPropertyChangedEventArgs> GroupPropertyChanged;
        public event EventHandler<LayerTreeEventArgs> LayerAdded;
        public event EventHandler<LayerTreeEventArgs> LayerRemoved;
        public event EventHandler<LayerTreeEventArgs> LayerMoved;
        public event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
        public event EventHandler<TileChangedEventArgs> TileChanged;
        public event EventHandler<LayerChangedEventArgs> AnnotationLayerChanged;
        public event EventHandler<LayerChangedEventArgs> PreviewLayerChanged;
        public event EventHandler<LayerChangedEventArgs> ImagePyramidLayerChanged;
        public event EventHandler<LayerChangedEventArgs> ImageLayerChanged;
        public event EventHandler<LayerChangedEventArgs> LargeImageLayerChanged;
        public event EventHandler<LayerChangedEventArgs> HolderLayerChanged;
        public event EventHandler<LayerChangedEventArgs> HolderFiducialChanged;

        private void Attach(PerseusProject newProject)
        {
            lock (hooked)
            {
                if (project != null)
                {
                    Unhook(project.LayerGroups, null);
                    project.PropertyChanged -= Project_PropertyChanged;
                }
                hooked.Clear();
                project = newProject;
                if (project != null)
                {
                    Hook(project.LayerGroups, null);
                    project.PropertyChanged += Project_PropertyChanged;
                }
            }
            ProjectChanged?.Invoke(this, new ProjectChangeEventArgs(newProject));
            CheckHolder();
            CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Project_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Holder")
                CheckHolder();
        }

        private void CheckHolder()
        {
            var now = project?.Holder;
            if (now == holder)
                return;
            holder = now;
            HolderChanged?.Invoke(this, new HolderChangedEventArgs(now));
        }

        private void Hook(IEnumerable layers, LayerGroup group)
        {
            if (layers is INotifyCollectionChanged collection && !collectionHandlers.ContainsKey(collection))
            {
                NotifyCollectionChangedEventHandler handler = (s, e) => Collection_Changed(e, group);
                collectionHandlers.Add(collection, handler);
                collection.CollectionChanged += handler;
            }
            foreach (ILayer layer in layers)
                HookLayer(layer);
        }

        private void HookLayer(ILayer layer)
        {
            if (!hooked.Add(layer))
                return;
            layer.PropertyChanged += Layer_PropertyChanged;
            if (layer is TileLayer tileLayer)
                tileLayer.TileChanged += TileLayer_TileChanged;
            if (layer is LayerGroup group)
                Hook(group.Layers, group);
        }

        private void Unhook(IEnumerable layers, LayerGroup group)
        {
            NotifyCollectionChangedEventHandler handler;
            if (layers is INotifyCollectionChanged collection && collectionHandlers.TryGetValue(collection, out handler))
            {
                collection.CollectionChanged -= handler;
                collectionHandlers.Remove(collection);
            }
            foreach (ILayer layer in layers)
            {
                if (!hooked.Remove(layer))
                    continue;
                layer.PropertyChanged -= Layer_PropertyChanged;
                if (layer is TileLayer tileLayer)
                    tileLayer.TileChanged -= TileLayer_TileChanged;
                if (layer is LayerGroup inner)
                    Unhook(inner.Layers, inner);
            }
        }

        private void Collection_Changed(NotifyCollectionChangedEventArgs e, LayerGroup group)
        {
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                foreach (ILayer layer in e.NewItems)
                    LayerMoved?.Invoke(this, new LayerTreeEventArgs(layer, group));
                return;
            }
            lock (hooked)
            {
                // Hooks are kept per layer; a layer still in the tree stays hooked.
                foreach (ILayer layer in e.OldItems ?? new ILayer[0])
                    if (!IsInProject(layer))
                        Unhook(new[] { layer }, group);
                foreach (ILayer layer in e.NewItems ?? new ILayer[0])
                    HookLayer(layer);
                if (e.Action == NotifyCollectionChangedAction.Reset && project != null)
                {
                    // A cleared collection names no removed layers: drop those no longer in the tree.
                    foreach (var layer in hooked.OfType<ILayer>().Where(l => !IsInProject(l)).ToList())
                        Unhook(new[] { layer }, null);
                    Hook(project.LayerGroups, null);
                }
            }
            foreach (ILayer layer in e.OldItems ?? new ILayer[0])
                LayerRemoved?.Invoke(this, new LayerTreeEventArgs(layer, group));
            foreach (ILayer layer in e.NewItems ?? new ILayer[0])
                LayerAdded?.Invoke(this, new LayerTreeEventArgs(layer, group));
            if (e.Action == NotifyCollectionChangedAction.Reset)
                ProjectChanged?.Invoke(this, new ProjectChangeEventArgs(project));
            CheckHolder();
        }

        private bool IsInProject(ILayer layer)
        {
            return project != null && project.AllLayers<ILayer>(false).Contains(layer);
        }

        private void TileLayer_TileChanged(object sender, TileChangedEventArgs e)
        {
            TileChanged?.Invoke(sender, e);
        }

        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var layer = (ILayer)sender;
            var args = new LayerChangedEventArgs(layer, e);
            switch (layer)
            {
                case TileLayer tileLayer:
                    TileLayerChanged?.Invoke(this, new TileLayerChangedEventArgs(tileLayer, e));
                    break;
                case AnnotationLayer _:
                    AnnotationLayerChanged?.Invoke(this, args);
                    break;
                case ImagePyramidLayer _:
                    ImagePyramidLayerChanged?.Invoke(this, args);
                    break;
                case LargeImageLayer _:
                    LargeImageLayerChanged?.Invoke(this, args);
                    break;
                case ImageLayer _:
                    ImageLayerChanged?.Invoke(this, args);
                    break;
                case HolderOutlineLayer _:
                    HolderLayerChanged?.Invoke(this, args);
                    break;
                case HolderFiducialLayer _:
                    HolderFiducialChanged?.Invoke(this, args);
                    break;
                case HolderLayer _:
                    HolderLayerChanged?.Invoke(this, args);
                    break;
                case PreviewLayer _:
                    PreviewLayerChanged?.Invoke(this, args);
                    break;
                case LayerGroup group:
                    GroupPropertyChanged?.Invoke(this, new GroupPropertyChangedEventArgs(group, e));
                    break;
            }
        }
    }
}
