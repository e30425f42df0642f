/*
 * Defines the payloads that IProjectWatcher raises for changes to the project, the holder, groups
 * and layers. Each class keeps its constructor arguments in get-only properties. The group and
 * layer change payloads pass on the original PropertyChangedEventArgs, so handlers read its
 * PropertyName to learn which property changed.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectChangeEventArgs : EventArgs
    {
        public ProjectChangeEventArgs(PerseusProject project) { Project = project; }
        /// <summary>The new current project (null when closed).</summary>
        public PerseusProject Project { get; }
    }

    public class HolderChangedEventArgs : EventArgs
    {
        public HolderChangedEventArgs(HolderLayer holder) { Holder = holder; }
        /// <summary>The project's holder layer; null without a holder.</summary>
        public HolderLayer Holder { get; }
    }

    public class GroupPropertyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The PropertyChangedEventArgs is kept as received, and by the INotifyPropertyChanged
        /// convention a null or empty PropertyName means that all properties changed.
        /// </summary>
        public GroupPropertyChangedEventArgs(LayerGroup group, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            Group = group;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public LayerGroup Group { get; }
        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }

    public class LayerTreeEventArgs : EventArgs
    {
        /// <summary>
        /// One type serves LayerAdded, LayerRemoved and LayerMoved, so the event that is raised,
        /// not this payload, tells which change happened.
        /// </summary>
        public LayerTreeEventArgs(ILayer layer, LayerGroup group)
        {
            Layer = layer;
            Group = group;
        }

        public ILayer Layer { get; }
        /// <summary>The group the layer is in (added, moved) or was in (removed); null for a top-level group.</summary>
        public LayerGroup Group { get; }
    }

    public class LayerChangedEventArgs : EventArgs
    {
        public LayerChangedEventArgs(ILayer layer, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            Layer = layer;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public ILayer Layer { get; }
        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }
}
