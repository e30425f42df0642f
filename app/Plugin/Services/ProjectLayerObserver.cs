using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Follows the current project's layer tree: which project is open, the layers added to it,
    /// the changes of its collections, and the property and tile changes of the project and of
    /// every layer in it. Used by the project watcher and by the services that must notice changes
    /// made directly on the project.
    /// </summary>
    internal sealed class ProjectLayerObserver
    {
        private static readonly ConditionalWeakTable<IProjectManager, ProjectLayerObserver> observers =
            new ConditionalWeakTable<IProjectManager, ProjectLayerObserver>();

        private readonly IProjectManager projectManager;
        private readonly HashSet<object> hooked = new HashSet<object>();
        private PerseusProject project;

        /// <summary>The one observer of <paramref name="projectManager"/>'s projects, shared by all who follow them.</summary>
        public static ProjectLayerObserver For(IProjectManager projectManager)
        {
            return observers.GetValue(projectManager, m => new ProjectLayerObserver(m));
        }

        private ProjectLayerObserver(IProjectManager projectManager)
        {
            this.projectManager = projectManager;
            projectManager.CurrentProjectChanged += (s, e) => Attach(projectManager.CurrentProject);
            Attach(projectManager.CurrentProject);
        }

        /// <summary>The project changed (also raised for the project closed: then the current project is null).</summary>
        public event EventHandler ProjectChanged;
        /// <summary>A property of the project itself changed.</summary>
        public event PropertyChangedEventHandler ProjectPropertyChanged;
        /// <summary>A property of a layer changed; the sender is the layer.</summary>
        public event PropertyChangedEventHandler LayerPropertyChanged;
        /// <summary>A layer was added to the project or to one of its groups.</summary>
        public event Action<ILayer> LayerAdded;
        /// <summary>A collection of the tree changed (raised once the tree is followed again): that of the group given, or the top-level groups (null).</summary>
        public event Action<LayerGroup, NotifyCollectionChangedEventArgs> CollectionChanged;
        /// <summary>A tile of a tile layer changed; the sender is the tile layer.</summary>
        public event EventHandler<TileChangedEventArgs> TileChanged;

        public PerseusProject Project => projectManager.CurrentProject;

        /// <summary>Every layer inside <paramref name="layer"/> (none unless it is a group).</summary>
        public static IEnumerable<ILayer> AllLayers(ILayer layer)
        {
            return layer is ILayerGroup group ? Walk(group.Layers) : new ILayer[0];
        }

        private static IEnumerable<ILayer> Walk(IEnumerable layers)
        {
            foreach (ILayer layer in layers)
            {
                yield return layer;
                if (layer is ILayerGroup group)
                    foreach (ILayer inner in Walk(group.Layers))
                        yield return inner;
            }
        }

        private void Attach(PerseusProject newProject)
        {
            lock (hooked)
            {
                if (project != null)
                {
                    project.PropertyChanged -= OnProjectPropertyChanged;
                    Unhook(project.LayerGroups);
                }
                hooked.Clear();
                project = newProject;
                if (project != null)
                {
                    project.PropertyChanged += OnProjectPropertyChanged;
                    Hook(project.LayerGroups, null);
                }
            }
            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnProjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ProjectPropertyChanged?.Invoke(sender, e);
        }

        private void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LayerPropertyChanged?.Invoke(sender, e);
        }

        private void OnTileChanged(object sender, TileChangedEventArgs e)
        {
            TileChanged?.Invoke(sender, e);
        }

        private void HookLayer(ILayer layer)
        {
            layer.PropertyChanged += OnLayerPropertyChanged;
            if (layer is TileLayer tileLayer)
                tileLayer.TileChanged += OnTileChanged;
        }

        private void UnhookLayer(ILayer layer)
        {
            layer.PropertyChanged -= OnLayerPropertyChanged;
            if (layer is TileLayer tileLayer)
                tileLayer.TileChanged -= OnTileChanged;
        }

        private void Hook(IEnumerable collection, List<ILayer> added)
        {
            if (collection is INotifyCollectionChanged notify && hooked.Add(collection))
                notify.CollectionChanged += OnCollectionChanged;
            foreach (ILayer layer in collection)
            {
                if (hooked.Add(layer))
                {
                    added?.Add(layer);
                    HookLayer(layer);
                }
                if (layer is ILayerGroup group)
                    Hook(group.Layers, added);
            }
        }

        private void Unhook(IEnumerable collection)
        {
            if (collection is INotifyCollectionChanged notify && hooked.Remove(collection))
                notify.CollectionChanged -= OnCollectionChanged;
            foreach (ILayer layer in collection)
            {
                if (hooked.Remove(layer))
                    UnhookLayer(layer);
                if (layer is ILayerGroup group)
                    Unhook(group.Layers);
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var added = new List<ILayer>();
            LayerGroup owner;
            lock (hooked)
            {
                if (e.Action == NotifyCollectionChangedAction.Reset || e.OldItems != null)
                {
                    // Unhook whatever left the tree: everything hooked that the tree no longer holds.
                    var present = new HashSet<object>();
                    if (project != null)
                    {
                        present.Add(project.LayerGroups);
                        foreach (ILayer layer in project.AllLayers<ILayer>(false))
                        {
                            present.Add(layer);
                            if (layer is ILayerGroup group)
                                present.Add(group.Layers);
                        }
                    }
                    foreach (object gone in new List<object>(hooked))
                    {
                        if (present.Contains(gone))
                            continue;
                        hooked.Remove(gone);
                        if (gone is ILayer layer)
                            UnhookLayer(layer);
                        else if (gone is INotifyCollectionChanged collection)
                            collection.CollectionChanged -= OnCollectionChanged;
                    }
                }
                if (project != null)
                    Hook(project.LayerGroups, added);
                owner = project?.AllLayers<LayerGroup>(false).FirstOrDefault(g => g.Layers == sender);
            }
            CollectionChanged?.Invoke(owner, e);
            foreach (ILayer layer in added)
                LayerAdded?.Invoke(layer);
        }
    }
}
