/*
 * Wraps one layer group as a tree node, taking its title from the group's display name. It builds
 * its children from the group's nested groups that carry CanExport. The tree is built once, in the
 * constructor.
 */
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class LayerGroupsViewModelItem
    {
        LayerGroupsViewModel mainParent;
        LayerGroup layerGroup;

        public LayerGroupsViewModelItem(LayerGroupsViewModel mainParent, LayerGroup layerGroup)
        {
            this.mainParent  = mainParent;
            this.layerGroup  = layerGroup;
            this.Children    = new ObservableCollection<LayerGroupsViewModelItem>();

            // Only nested LayerGroup entries with CanExport become children, and plain layers are
            // skipped. Each child builds its own children, so a group without CanExport hides
            // everything beneath it.
            for (int i = layerGroup.Layers.Count - 1; i >= 0; i--)
            {
                // The loop runs in reverse, so children are listed in the opposite order to the
                // group's Layers.
                if ((layerGroup.Layers[i] is LayerGroup) == true)
                {
                    var subgroup = (LayerGroup)layerGroup.Layers[i];
                    if (subgroup.Permissions.HasFlag(LayerPermission.CanExport))
                    {
                        var subgroupViewModel = new LayerGroupsViewModelItem(mainParent, subgroup);
                        if (subgroupViewModel != null)
                        {
                            Children.Add(subgroupViewModel);
                        }
                    }
                }
            }
        }


        public LayerGroup LayerGroup
        {
            get { return layerGroup; }
        }

        public string Header
        {
            get { return layerGroup.DisplayName; }
        }

        public ObservableCollection<LayerGroupsViewModelItem> Children { get; private set; }
    }
}
