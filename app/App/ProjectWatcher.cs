/*
 * Turns the observer's raw notifications into typed events for the rest of the program. These
 * cover project swaps, holder swaps, layer moves, adds and removes per group, and property changes
 * split by layer kind. The only state is the last holder seen. CheckHolder compares against it
 * after a project change, after a Holder property change and after every non-move collection
 * change, so HolderChanged fires once per actual swap. Current-layer changes come from the
 * selection service and also follow every project change.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Follows the current project through a <see cref="ProjectLayerObserver"/> (its layer groups
    /// and layers at any depth, their property changes and tile changes) and re-raises what it
    /// sees as the events of <see cref="IProjectWatcher"/>.
    /// </summary>
    public class ProjectWatcher : IProjectWatcher
    {
        private readonly ProjectLayerObserver observer;
        /// <summary>
        /// Last holder seen; starts null and is updated only by CheckHolder.
        /// </summary>
        private HolderLayer holder;

        public ProjectWatcher(IProjectManager projectManager, ISelectionServiceHandler selection)
        {
            observer = ProjectLayerObserver.For(projectManager);
            observer.ProjectChanged += (s, e) => OnProjectChanged();
            // Only the project's Holder property matters here; other project property changes are
            // dropped.
            observer.ProjectPropertyChanged += (s, e) => { if (e.PropertyName == "Holder") CheckHolder(); };
            observer.LayerPropertyChanged += Layer_PropertyChanged;
            observer.TileChanged += (s, e) => TileChanged?.Invoke(s, e);
            observer.CollectionChanged += Collection_Changed;
            // With no selection service, CurrentLayerChanged fires only after a project change.
            if (selection != null)
                selection.CurrentLayerChanged += (s, e) => CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            // No handler can be attached yet, so this call only seeds holder with the current
            // project's holder. Without it, the first later check would report a holder that was
            // already there as a change.
            CheckHolder();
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

        private void OnProjectChanged()
        {
            // Order: listeners see the new project first, then HolderChanged if its holder differs
            // from the old one, then CurrentLayerChanged.
            ProjectChanged?.Invoke(this, new ProjectChangeEventArgs(observer.Project));
            CheckHolder();
            CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
        }

        private void CheckHolder()
        {
            // A null project yields a null holder, so closing a project that has a holder raises
            // HolderChanged with null.
            var now = observer.Project?.Holder;
            // Comparison uses ==, so setting the same holder again raises nothing.
            if (now == holder)
                return;
            holder = now;
            HolderChanged?.Invoke(this, new HolderChangedEventArgs(now));
        }

        private void Collection_Changed(LayerGroup group, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // A move reports only the new items, once each, tagged with the group that holds
                // them.
                foreach (ILayer layer in e.NewItems)
                    LayerMoved?.Invoke(this, new LayerTreeEventArgs(layer, group));
                return;
            }
            // A Replace arrives as LayerRemoved for the old items, then LayerAdded for the new
            // ones. A Reset carries no item lists, so it raises neither and is reported below as a
            // ProjectChanged instead.
            foreach (ILayer layer in e.OldItems ?? new ILayer[0])
                LayerRemoved?.Invoke(this, new LayerTreeEventArgs(layer, group));
            foreach (ILayer layer in e.NewItems ?? new ILayer[0])
                LayerAdded?.Invoke(this, new LayerTreeEventArgs(layer, group));
            if (e.Action == NotifyCollectionChangedAction.Reset)
                ProjectChanged?.Invoke(this, new ProjectChangeEventArgs(observer.Project));
            // Any add, remove, replace or reset may change the project's holder, so it is checked
            // again; moves skip this.
            CheckHolder();
        }

        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cast throws InvalidCastException if something other than an ILayer raises a
            // property change.
            var layer = (ILayer)sender;
            // Built once for the cases that share LayerChangedEventArgs; the tile and group cases
            // make their own argument types.
            var args = new LayerChangedEventArgs(layer, e);
            // The first matching case wins, and the compiler rejects a case that an earlier one
            // already covers, so a more specific layer type must stay above its base. Layer types
            // that match no case are dropped without an event.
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
                // Outline changes share HolderLayerChanged with the holder layer itself; only
                // fiducial changes have their own event.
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
