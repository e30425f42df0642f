using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Follows the current project and re-raises the changes of its layers, sorted by layer kind.
    /// Events come on the thread that made the change.
    /// </summary>
    public interface IProjectWatcher
    {
        /// <summary>Another project became current (or the project was closed).</summary>
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;
        /// <summary>The project's holder was set, replaced or removed.</summary>
        event EventHandler<HolderChangedEventArgs> HolderChanged;
        /// <summary>The project's current layer changed.</summary>
        event EventHandler CurrentLayerChanged;
        /// <summary>A property of a layer group changed.</summary>
        event EventHandler<GroupPropertyChangedEventArgs> GroupPropertyChanged;
        event EventHandler<LayerTreeEventArgs> LayerAdded;
        event EventHandler<LayerTreeEventArgs> LayerRemoved;
        /// <summary>A layer moved inside its group or to another group.</summary>
        event EventHandler<LayerTreeEventArgs> LayerMoved;
        event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
        event EventHandler<TileChangedEventArgs> TileChanged;
        event EventHandler<LayerChangedEventArgs> AnnotationLayerChanged;
        event EventHandler<LayerChangedEventArgs> PreviewLayerChanged;
        event EventHandler<LayerChangedEventArgs> ImagePyramidLayerChanged;
        event EventHandler<LayerChangedEventArgs> ImageLayerChanged;
        event EventHandler<LayerChangedEventArgs> LargeImageLayerChanged;
        event EventHandler<LayerChangedEventArgs> HolderLayerChanged;
        event EventHandler<LayerChangedEventArgs> HolderFiducialChanged;
    }
}
