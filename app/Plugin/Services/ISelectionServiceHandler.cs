using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>How <see cref="ISelectionServiceHandler.Select(ILayer, SelectMode)"/> changes the selection.</summary>
    public enum SelectMode
    {
        /// <summary>The layer becomes the only selected layer.</summary>
        Replace,
        /// <summary>The layer is selected in addition to the others.</summary>
        Add,
        /// <summary>The layer's selection is reversed; the others keep theirs.</summary>
        Toggle,
    }

    /// <summary>
    /// The selection in the current project's layer tree: the selected layers and the current
    /// layer (the one the panels show). Its events follow changes made through it and directly on
    /// the project, and may be raised on any thread.
    /// </summary>
    public interface ISelectionServiceHandler
    {
        ILayer CurrentLayer { get; }

        /// <summary>The selected layers of the current project, in tree order (a snapshot).</summary>
        IList<ILayer> SelectedLayers { get; }

        /// <summary>Makes <paramref name="layer"/> the only selected and the current layer (null clears the selection).</summary>
        void Select(ILayer layer);

        void Select(ILayer layer, SelectMode mode);

        event EventHandler CurrentLayerChanged;
        event EventHandler SelectedLayersChanged;
    }
}
