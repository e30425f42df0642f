/*
 * Runs the edit panel for a selected layer group. When the selection service reports a new current
 * layer, the handler runs through the dispatcher, stores the layer as CurrentLayerGroup and
 * rebuilds InjectedControls from the plugin group-edit controls that say they can serve it.
 * Setting CurrentLayerGroup in turn rebuilds ToolbarItems from the plugin toolbar controls, each
 * wrapped in a ToolbarItemHolder. The CurrentLayer override works out panel visibility separately.
 * Plugins see the group only through an adapter created from the project layer group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class GroupEditControlViewModel : BasicLayerEditControlViewModel
    {
        #region Construction
        /// <summary>
        /// The plugin group-edit controls are looked up once here and reused on every later
        /// selection change. Toolbar controls, by contrast, are looked up afresh each time the
        /// panel is rebuilt.
        /// </summary>
        public GroupEditControlViewModel(IPerseusApplication perseusApplication)
        {
            this.messageService = perseusApplication.ServiceContainer.GetService<IMessageService>();
            this.dispatcherService = perseusApplication.ServiceContainer.GetService<IDispatcherService>();

            InjectedControls = new ObservableCollection<Plugin.Interfaces.IGroupLayerEditControl>();

            this.uiPluginContainer = perseusApplication.ServiceContainer.GetService<IUIPluginContainer>();
            availableControls = uiPluginContainer.GetControlInterfaces<Plugin.Interfaces.IGroupLayerEditControl>();

            this.selectionService = perseusApplication.ServiceContainer.GetService<Plugin.Services.ISelectionServiceHandler>();
            this.selectionService.CurrentLayerChanged += CurrentLayerChanged;
        }

        private void CurrentLayerChanged(object sender, EventArgs eventArgs)
        {
            // The update is queued through the dispatcher service, so the bound collection and
            // properties change on the dispatcher's thread.
            dispatcherService.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // A selection that is not a LayerGroup sets CurrentLayerGroup to null,
                        // which leaves the toolbar empty.
                        CurrentLayerGroup = selectionService.CurrentLayer as LayerGroup;
                        // The injected list is emptied first, so a layer that is not a group
                        // leaves no group controls behind.
                        InjectedControls.Clear();
                        Project.ILayerGroup currentGroup = selectionService.CurrentLayer as Project.ILayerGroup;
                        if(currentGroup != null)
                        {
                            Plugin.Interfaces.ILayerGroup interfaceCurrentGroup = Adapters.CreateAdapter(currentGroup);
                            foreach (Plugin.Interfaces.IGroupLayerEditControl groupLayerEditControl in availableControls)
                            {
                                // Each plugin decides for itself through CanServe. Every control
                                // that accepts the adapter is added, in the order the plugin
                                // container returned them.
                                if(groupLayerEditControl.CanServe(interfaceCurrentGroup))
                                {
                                    InjectedControls.Add(groupLayerEditControl);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure is shown to the user and logged, and is not rethrown from
                        // the dispatcher callback.
                        messageService.ShowMessage(
                            "Error occurred In GroupEditControlViewModel while handling a layer selection change. Error: " +
                            e.Message, "Error");
                        Rendario.Logging.Log.WriteException(e.ToString(), "InternalError", "GroupEditControlViewModel", e);
                    }
                }));            
        }

        #endregion

        #region Public Properties
        public ObservableCollection<Plugin.Interfaces.IGroupLayerEditControl> InjectedControls
        {
            get;
            set;
        } 

        public override ILayer CurrentLayer
        {
            get
            {
                return base.CurrentLayer;
            }
            set
            {
                // Visibility is recomputed on every assignment, even when the same layer is set
                // again.
                base.CurrentLayer = value;
                //Do not show controls when the the layer selected is a holder layer group.  
                this.Visible = this.CurrentLayer is LayerGroup && !(this.CurrentLayer is HolderLayer) && !(this.CurrentLayer is HolderFiducialLayer);
            }
        }

        /// <summary>
        /// This string is used in the transform panel so that users know
        /// that they will be manipulating the layer they have selected, and not
        /// the group that contains it.
        /// </summary>
        public string LayerHeader { get { return "Layer"; } }

        public IList<object> ToolbarItems
        {
            get { return toolbarItems; }
            private set
            {
                // Only a new list instance raises the notification; changing items inside the same
                // list does not.
                if(!ReferenceEquals(toolbarItems, value))
                {
                    toolbarItems = value;
                    OnPropertyChanged("ToolbarItems");
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Always assigns a fresh empty list first, so a null group ends with no toolbar items.
        /// With a group, the list of matching toolbar controls then replaces it in one assignment.
        /// </summary>
        private void UpdatePanelContents()
        {
            this.ToolbarItems = new List<object>();
            
            //Update toolbar contents
            if(CurrentLayerGroup != null)
            {
                Plugin.Interfaces.ILayerGroup adapterLayerGroup = Adapters.CreateAdapter(CurrentLayerGroup);

                var toolbarItems = new List<object>();
                IList<Plugin.Interfaces.ILayerGroupToolbarControl> layerGroupToolbarControls = uiPluginContainer.GetControlInterfaces<Plugin.Interfaces.ILayerGroupToolbarControl>();
                foreach (Plugin.Interfaces.ILayerGroupToolbarControl groupToolbarControl in layerGroupToolbarControls)
                {
                    if(groupToolbarControl.CanServe(adapterLayerGroup))
                    {
                        toolbarItems.Add(new ToolbarItemHolder(groupToolbarControl.Control));
                    }
                }
                this.ToolbarItems = toolbarItems;
            }
        }
        #endregion

        #region Private Members
        private Rendario.Applications.Perseus.Interfaces.IUIPluginContainer uiPluginContainer;
        private ISelectionServiceHandler selectionService;
        private IMessageService messageService;
        private IDispatcherService dispatcherService;
        private IList<Plugin.Interfaces.IGroupLayerEditControl> availableControls;

        private IList<object> toolbarItems = new List<object>();
        private Rendario.Applications.Perseus.Project.LayerGroup currentLayerGroup;

        #endregion

        #region Layer Group
        /// <summary>
        /// The group that is selected in the layer
        /// list.  
        /// </summary>
        public LayerGroup CurrentLayerGroup
        {
            get { return this.currentLayerGroup; }
            private set
            {
                // The panel is rebuilt right after the notification, and only when a different
                // group is assigned.
                if (this.currentLayerGroup != value)
                {
                    this.currentLayerGroup = value;
                    OnPropertyChanged("CurrentLayerGroup");
                    this.UpdatePanelContents();
                }
            }
        }
        #endregion
    }
}
