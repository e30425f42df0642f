/*
 * Reads and changes the current project's selection by acting on the project itself. It turns the
 * shared ProjectLayerObserver's notifications into CurrentLayerChanged and SelectedLayersChanged.
 * Select only changes the layers' IsSelected flags and the project's CurrentLayer. The events come
 * back through the observer, so changes made anywhere raise them the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The selection of the current project. The state lives on the project (each layer's
    /// IsSelected, the project's CurrentLayer), so changes made directly on the project are seen
    /// too: the events follow the layers' "IsSelected" and the project's "CurrentLayer" changes.
    /// </summary>
    public class SelectionService : ISelectionServiceHandler, ISelectionService
    {
        private readonly ProjectLayerObserver observer;
        private readonly object sync = new object();

        public SelectionService(IProjectManager projectManager)
        {
            observer = ProjectLayerObserver.For(projectManager);
            // Opening, switching or closing a project changes both the selection and the current
            // layer, so both events fire.
            observer.ProjectChanged += (s, e) => { OnSelectedLayersChanged(); OnCurrentLayerChanged(); };
            observer.ProjectPropertyChanged += (s, e) => { if (e.PropertyName == nameof(PerseusProject.CurrentLayer)) OnCurrentLayerChanged(); };
            // One event fires for each IsSelected notification a layer raises, so a Replace that
            // changes several layers can raise several events.
            observer.LayerPropertyChanged += (s, e) => { if (e.PropertyName == nameof(Project.ILayer.IsSelected)) OnSelectedLayersChanged(); };
        }

        public event EventHandler CurrentLayerChanged;
        public event EventHandler SelectedLayersChanged;

        public Project.ILayer CurrentLayer => observer.Project?.CurrentLayer;

        IPluginLayer ISelectionService.CurrentLayer => CurrentLayer.CreateAdapter();

        void ISelectionService.SelectLayer(IPluginLayer layer)
        {
            Select(layer.ToProjectLayer());
        }

        /// <summary>
        /// With no project open this is an empty list, never null. Otherwise it is a fresh list
        /// built from AllLayers(true) at the time of the call.
        /// </summary>
        public IList<Project.ILayer> SelectedLayers => observer.Project?.AllLayers<Project.ILayer>(true).ToList() ?? new List<Project.ILayer>();

        public void Select(Project.ILayer layer)
        {
            Select(layer, SelectMode.Replace);
        }

        public void Select(Project.ILayer layer, SelectMode mode)
        {
            PerseusProject project = observer.Project;
            // Only layers of the current project can be selected.
            if (project == null || (layer != null && !project.AllLayers<Project.ILayer>(false).Contains(layer)))
                return;
            lock (sync)
            {
                Project.ILayer current = layer;
                // Replace, or any mode with a null layer, leaves at most the given layer selected.
                // With a null layer every layer is deselected and CurrentLayer becomes null.
                if (mode == SelectMode.Replace || layer == null)
                {
                    foreach (Project.ILayer l in project.AllLayers<Project.ILayer>(false))
                        l.IsSelected = l == layer;
                }
                else if (mode == SelectMode.Add || !layer.IsSelected)
                {
                    // Add always lands here. Any other mode lands here only when the layer is not
                    // yet selected, so the layer is switched on. Either way it becomes current.
                    layer.IsSelected = true;
                }
                else
                {
                    // Toggled off: the last layer still selected becomes current.
                    layer.IsSelected = false;
                    // Uses the same AllLayers(true) call as SelectedLayers. If no layer is left
                    // selected, current becomes null.
                    current = project.AllLayers<Project.ILayer>(true).LastOrDefault();
                }
                project.CurrentLayer = current;
            }
        }

        private void OnCurrentLayerChanged()
        {
            CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnSelectedLayersChanged()
        {
            SelectedLayersChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
