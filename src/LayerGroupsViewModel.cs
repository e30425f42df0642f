/*
 * Builds the list of layer groups from the loaded project that carry the CanExport permission, so
 * the user can pick one and accept. Each LayerGroupsViewModelItem builds its own exportable
 * subgroups, which makes a tree. Accepting sets Accepted and raises Done for whoever shows the
 * view.
 */
using System;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class LayerGroupsViewModel : ViewModelBase
    {
        readonly ISelectionServiceHandler selectionServiceHandler;

        IProjectManager projectManager;

        ICommand acceptCommand;
        LayerGroupsViewModelItem selectedItem;

        public LayerGroupsViewModel(IPerseusApplication application)
        {
            this.selectionServiceHandler = application.ServiceContainer.GetService<ISelectionServiceHandler>();
            this.projectManager   = application.ProjectManager;

            // When the project has any groups, the first one is selected in the selection service
            // as the view model is built.
            if (projectManager.CurrentProject != null)
            {
                if (projectManager.CurrentProject.LayerGroups.Count > 0)
                {
                    selectionServiceHandler.Select(projectManager.CurrentProject.LayerGroups[0]);
                }
            }

            PopulateItems();

            SelectedItem  = null;
            Accepted      = false;
            acceptCommand = new RelayCommand(AcceptExecute);
        }

        public void Refresh()
        {
            Accepted = false;
            PopulateItems();
            SelectedItem = null;
        }

        void PopulateItems()
        {
            // Builds a new collection on each call rather than clearing the old one, so the
            // LayerGroups notification below replaces the whole binding.
            LayerGroups = new ObservableCollection<LayerGroupsViewModelItem>();

            if (projectManager.CurrentProject != null)
            {
                var groups = projectManager.CurrentProject.LayerGroups;
                // Walks backwards, so the items appear in reverse project order; with groups A, B,
                // C where C lacks CanExport, the list reads B, A.
                for (int i = groups.Count - 1; i >= 0; i--)
                {
                    if (groups[i].Permissions.HasFlag(LayerPermission.CanExport))
                    {
                        LayerGroups.Add(new LayerGroupsViewModelItem(this, groups[i]));
                    }
                }
            }

            OnPropertyChanged("LayerGroups");
        }

        public ObservableCollection<LayerGroupsViewModelItem> LayerGroups { get; private set; }

        public bool Accepted { get; set; }

        public LayerGroupsViewModelItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // A change also raises AcceptEnabled, because that value comes from SelectedItem.
                if (selectedItem != value)
                {
                    selectedItem = value;
                    OnPropertyChanged("SelectedItem");
                    OnPropertyChanged("AcceptEnabled");
                }
            }
        }
   
        public bool AcceptEnabled
        {
            // Accept stays off until an item is selected.
            get { return !(SelectedItem == null); }
        }

        public ICommand AcceptCommand
        {
            get { return acceptCommand; }
        }

        void AcceptExecute(object parameter)
        {
            Accepted         = true;
            // Accepted is set before Done is raised, so handlers of Done see it as true.
            OnDone();
        }


        #region Done event

        public event EventHandler Done;

        void OnDone()
        {
            // Copies the delegate so that handlers removed between the check and the call do not
            // cause a null invoke.
            EventHandler handler = Done;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

    }
}
