/*
 * Keeps a layer-tree view model in step with the current project and runs the layer operations its
 * commands and menus offer. The project's top-level groups are mirrored as view models in reverse
 * order, and a tree walk over them serves selection, enable checks and lookups. Selection, lock,
 * job and project events all lead to UpdateState, which recomputes the enabled flags and pushes
 * them into the commands. Removal shares the layersToDelete list between the confirmation prompt,
 * a BackgroundWorker and its completion handler. Image import runs one file at a time on a nested
 * ImageImporter worker, and pyramid import allows one copy at a time through pyramidCopier.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Specialized;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using ilayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;
using layerAdapter = Rendario.Applications.Perseus.Plugin.Services;
using System.ComponentModel;
using Rendario.Logging;
using Rendario.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using System.Windows;
using Rendario.Applications.SAL;
using Rendario.Applications.Perseus.Base.Types;
using Angle = Rendario.Types.Angle;
using AngleUnit = Rendario.Types.AngleUnit;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;
using System.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using System.IO;
using System.Configuration;
using pyramid = Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Imaging.RawImage;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using System.Windows.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Common.Quantities.Extensions;
using Rendario.Types.Extensions;
using Rendario.Common;

namespace Rendario.Applications.Perseus.ViewModels
{
    public partial class LayerControlViewModel : ViewModelBase
    {
        #region Factory methods

        /// <summary>
        /// Builds through the constructor first and assigns the viewer and scan-rotation view
        /// models afterwards in the object initializer, so both are still null while the
        /// constructor runs. AddTilesCommand, SquareUpThreadProc and DriveTo read them later, so an
        /// instance made with the bare constructor has no ScanRotationViewModel, whose setter is
        /// private.
        /// </summary>
        public static LayerControlViewModel Create(IPerseusApplication application, ViewerControlViewModel mainViewerViewModel,
                                                    ScanRotationViewModel scanRotationViewModel)
        {
            return new LayerControlViewModel(application) { ViewerControlViewModel = mainViewerViewModel, ScanRotationViewModel = scanRotationViewModel };
        }

        #endregion


        /// <summary>
        /// The services are resolved before anything else because PopulateLayerGroups ends in
        /// UpdateState, which reads layerLockService. The selection handler is attached before the
        /// first group is selected, so that selection already goes through RefreshSelection. The
        /// enabled flags need both an open project and the TileGridOperations license, and the
        /// later subscriptions keep those flags current once the tree exists.
        /// </summary>
        public LayerControlViewModel(IPerseusApplication application)
        {
            Application = application;
            systemLockService = Application.ServiceContainer.GetService<ISystemLockService>();
            selectionServiceHandler = Application.ServiceContainer.GetService<ISelectionServiceHandler>();
            messageService = Application.ServiceContainer.GetService<IMessageService>();
            layerLockService = Application.ServiceContainer.GetService<ILayerLockService>();
            selectionServiceHandler.SelectedLayersChanged += new EventHandler(selectionService_SelectedLayersChanged);
            // The first group is selected only when a project is open and has at least one group;
            // otherwise the selection service keeps whatever it had.
            if (Application.ProjectManager.CurrentProject != null && Application.ProjectManager.CurrentProject.LayerGroups.Count > 0)
            {
                selectionServiceHandler.Select(Application.ProjectManager.CurrentProject.LayerGroups[0]);
            }

            PopulateLayerGroups();

            AddGroupEnabled = Application.ProjectManager.CurrentProject != null && LicenseManager.IsLicensed(LicensingOption.TileGridOperations);
            // Assigning RemoveEnabled also creates RemoveCommand on first use and sets its
            // CanExecute, so the command exists from construction on.
            RemoveEnabled = Application.ProjectManager.CurrentProject != null
                && LicenseManager.IsLicensed(LicensingOption.TileGridOperations)
                && CanRemove();
            Application.ProjectManager.CurrentProjectChanged += new EventHandler<CurrentProjectChangedEventArgs>(projectManager_CurrentProjectChanged);
            Application.JobDirector.QueuedJobsChanged += new EventHandler(JobDirector_QueuedJobsChanged);
            Application.JobDirector.JobCompleted += new EventHandler<JobEventArgs>(JobDirector_JobCompleted);
            Application.JobDirector.StateChanged += JobDirector_StateChanged;
            Application.ProjectWatcher.CurrentLayerChanged += ProjectWatcher_CurrentLayerChanged;
            SelectedLayers = new ObservableCollection<LayerViewModelBase>();
            // The handlers are attached once; every removal (single, group or multi) reuses this
            // same worker and its handlers.
            removeWorker.DoWork += new DoWorkEventHandler(removeWorker_DoWork);
            removeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(removeWorker_RunWorkerCompleted);
            layerLockService.LockChanged += layerLockService_LockChanged;
        }

        /// <summary>
        /// Optional callback run at the end of every UpdateState call, outside the Asynchronize
        /// callback; when it is null nothing is called.
        /// </summary>
        public System.Action UpdateTileSetControl;

        /// <summary>
        /// Any lock change in the service, not just one on the current layer, triggers a full
        /// recomputation of the flags.
        /// </summary>
        void layerLockService_LockChanged(object sender, LockChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// Passes RefreshSelection through Asynchronize, so IsMultiSelect and the enabled flags are
        /// recomputed on the same path as the other state updates.
        /// </summary>
        private void selectionService_SelectedLayersChanged(object sender, EventArgs e)
        {
            Asynchronize(() =>
            {
                RefreshSelection();
            });
        }

        /// <summary>
        /// Maps the project's current layer to its view model; if no view model matches,
        /// FindViewModel returns null and CurrentLayer is cleared.
        /// </summary>
        void ProjectWatcher_CurrentLayerChanged(object sender, EventArgs e)
        {
            Asynchronize(() =>
            {
                CurrentLayer = FindViewModel(Application.ProjectManager.CurrentProject.CurrentLayer);
            });
        }

        /// <summary>
        /// Forwards a tree selection to SelectItems only while selectAllowed is true and an item is
        /// actually selected; a cleared tree selection (null item) is ignored here instead of
        /// deselecting everything.
        /// </summary>
        private void ProjectWatcherLayerTreeSelectedItemChanged(SelectedItemChangedEventArgs e)
        {
            if (selectAllowed && e.SelectedItem != null)
            {
                SelectItems(new ItemSelectArgs(e.SelectedItem, false, false, false, true));
            }
        }



        #region Layer management fields/properties

        /// <summary>
        /// Holds the top-level group view models, with the project's last group first.
        /// PopulateLayerGroups replaces the whole instance instead of clearing it, so bindings must
        /// follow the property change instead of keeping the old collection.
        /// </summary>
        public ObservableCollection<LayerGroupViewModel> LayerGroups { get; private set; }

        public ViewerControlViewModelBase ViewerControlViewModel
        {
            get;
            set;
        }

        public IPerseusApplication Application { get; private set; }

        public ScanRotationViewModel ScanRotationViewModel { get; private set; }

        private ILicenseManager licenseManager;

        /// <summary>
        /// Resolved from the service container on first read and cached afterwards; Application
        /// must already be set when it is first read.
        /// </summary>
        public ILicenseManager LicenseManager
        {
            get
            {
                if (licenseManager == null)
                {
                    licenseManager = Application.ServiceContainer.GetService<ILicenseManager>();
                }
                return licenseManager;
            }
        }

        #endregion

        #region Layer management methods

        /// <summary>
        /// Translates a selection request into IsSelected flags on project layers and then sets the
        /// project's current layer. The selected item may be a list of view models, a layer, null
        /// or a single view model, and the args flags choose between skipping, toggling, adding and
        /// exclusive selection.
        /// </summary>
        private void SelectItems(ItemSelectArgs param)
        {

            if (Application.ProjectManager.CurrentProject != null)
            {
                var addItems = new List<ILayer>();

                // Each element of the list is cast to LayerViewModelBase, so the list must hold
                // view models only; any other element type makes the foreach cast throw
                // InvalidCastException.
                if (param.SelectedItem is IList<object>)
                {
                    foreach (LayerViewModelBase item in (IList<object>)param.SelectedItem)
                    {
                        addItems.Add(item.Layer);
                    }
                }
                else if (param.SelectedItem is ILayer)
                {
                    addItems.Add(param.SelectedItem as ILayer);
                }
                else if (param.SelectedItem == null)
                {
                    // A null item leaves the list empty, so exclusive mode deselects every layer
                    // and the current layer becomes null.
                    addItems.Clear();
                }
                else
                {
                    // Any remaining object is treated as a LayerViewModelBase; an object of
                    // another type throws InvalidCastException here.
                    addItems.Add(((LayerViewModelBase)param.SelectedItem).Layer);
                }
                // If SelectIfNeeded is true and all ILayers are already "IsSelected", we will exit.
                bool select = true;
                // With an empty list this check leaves select false, so a null item combined with
                // SelectIfNeeded changes nothing at all.
                if (param.SelectIfNeeded)
                {
                    select = false;

                    foreach (ILayer itemAdd in addItems)
                    {
                        if (!itemAdd.IsSelected)
                        {
                            select = true;
                            break;
                        }
                    }                    
                }

                if (select)
                {
                    if (param.AddMode)
                    {
                        foreach (ILayer iLayer in addItems)
                        {
                            // For multi select mode                       
                            if (param.RemoveDuplicate)
                            {
                                // Toggling means that picking an already selected layer in this
                                // mode deselects it, while an unselected one becomes selected.
                                iLayer.IsSelected = !iLayer.IsSelected;
                            }
                            else
                            {
                                iLayer.IsSelected = true;

                            }
                        }
                    }
                    else
                    {
                        // Exclusive mode visits every layer in the project, not just the view
                        // model tree, so a layer selected earlier but not in addItems is cleared.
                        // For example, with A and B selected and a request for C, A and B end
                        // unselected and C selected.
                        var allLayers = Application.ProjectManager.CurrentProject.AllLayers<ILayer>(false);
                        foreach (ILayer iLayer in allLayers)
                        {
                            if (addItems.Contains(iLayer))
                            {
                                iLayer.IsSelected = true;
                            }
                            else
                            {
                                iLayer.IsSelected = false;
                            }
                        }
                    }

                    // The last requested layer becomes current; for a request of [A, B, C] that is
                    // C. In toggle mode this holds even when that last layer has just been
                    // deselected.
                    if (addItems.Count > 0)
                    {
                        Application.ProjectManager.CurrentProject.CurrentLayer = addItems[addItems.Count - 1];
                    }
                    else
                    {
                        Application.ProjectManager.CurrentProject.CurrentLayer = null;
                    }
                }
            }

        }

        /// <summary>
        /// layersToDelete is filled by the confirmation methods before RunWorkerAsync, read by
        /// removeWorker_DoWork and cleared by RemoveWorkerCompleted or on cancel; the worker and
        /// the list are shared by every removal path.
        /// </summary>
        private readonly BackgroundWorker removeWorker = new BackgroundWorker();
        private readonly List<LayerViewModelBase> layersToDelete = new List<LayerViewModelBase>();

        #endregion

        #region Locking

        /// <summary>
        /// Recomputes the lock flag and the remove, align and export flags inside the Asynchronize
        /// callback, then runs UpdateTileSetControl directly. That callback therefore sits outside
        /// the Asynchronize call and is not ordered after the flag updates by this method.
        /// </summary>
        private void UpdateState()
        {
            Asynchronize(() =>
                {
                // The lock service can return null for a layer with no lock entry; in that case,
                // or with no current layer, the layer counts as unlocked.
                if (layerLockService != null && currentLayer != null && layerLockService[currentLayer.Layer.Guid] != null)
                    {
                        CurrentLayerLocked = layerLockService[currentLayer.Layer.Guid].IsLocked;
                    }
                else
	            {
                    CurrentLayerLocked = false;
	            }

                // Each of these recomputes from the current selection, and the Remove and Export
                // setters also push the value into their commands' CanExecute.
                RemoveEnabled = CanRemove();

                AlignEnabled = CanAlign();

                ExportToProjectEnabled = CanExportLayersToProject();
                });
            if (UpdateTileSetControl != null)
            {
                UpdateTileSetControl();
            }
        }

        /// <summary>
        /// More than one layer in the selection service counts as multi-select; a null list, an
        /// empty list or a single layer gives false. IsMultiSelect must be set before UpdateState,
        /// because CanRemove reads it.
        /// </summary>
        private void RefreshSelection()
        {
            this.IsMultiSelect = this.selectionServiceHandler.SelectedLayers != null && this.selectionServiceHandler.SelectedLayers.Count > 1;
            UpdateState();
        }

        /// <summary>
        /// Gate checked by ProjectWatcherLayerTreeSelectedItemChanged; it starts as true.
        /// </summary>
        private bool selectAllowed = true;

        /// <summary>
        /// A job state change, a change to the queued jobs and a finished job all lead to the same
        /// full UpdateState.
        /// </summary>
        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        private void JobDirector_JobCompleted(object sender, JobEventArgs e)
        {
            UpdateState();
        }

        #endregion

        #region Populate layer groups collection

        /// <summary>
        /// Wraps the tile layer in the plugin adapter and asks the plugin container for the manager
        /// that handles it. With no manager the result is false; otherwise the manager decides
        /// whether stitching is supported.
        /// </summary>
        private bool DetermindeStitchingSupported(TileLayer tileLayer)
        {
            ITileLayer tl = layerAdapter.Adapters.CreateAdapter(tileLayer);
            ITileLayerManager manager = Application.PluginContainer.GetTileLayerManager(tl);
            if (manager == null)
            {
                return false;
            }
            else
            {
                return manager.IsStitchingSupported(tl);
            }
        }

        /// <summary>
        /// Re-derives the enabled flags for the new project and rebuilds the view models before
        /// restoring the current layer from the selection service. The old project's group list
        /// is let go, so its changes no longer reach the new view collection.
        /// </summary>
        private void projectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            if (e.PreviousProject != null)
            {
                e.PreviousProject.LayerGroups.CollectionChanged -= LayerGroups_CollectionChanged;
            }
            this.AddGroupEnabled = this.Application.ProjectManager.CurrentProject != null && this.LicenseManager.IsLicensed(LicensingOption.TileGridOperations);
            this.RemoveEnabled = this.Application.ProjectManager.CurrentProject != null
                && LicenseManager.IsLicensed(LicensingOption.TileGridOperations)
                && CanRemove();
            // PopulateLayerGroups must run before FindViewModel, because the lookup searches the
            // rebuilt LayerGroups; searching the old tree would find nothing for the new project.
            this.PopulateLayerGroups();
            this.CurrentLayer = FindViewModel(this.selectionServiceHandler.CurrentLayer);
        }

        /// <summary>
        /// Creates a fresh collection, fills it from the project's groups back to front and
        /// subscribes to the project's group list. Project groups [G0, G1, G2] become view models
        /// [G2, G1, G0]. Without a project the collection stays empty and no subscription is made.
        /// </summary>
        private void PopulateLayerGroups()
        {
            LayerGroups = new ObservableCollection<LayerGroupViewModel>();
            if (Application.ProjectManager.CurrentProject != null)
            {
                var collection = this.Application.ProjectManager.CurrentProject.LayerGroups;
                for (int i = collection.Count - 1; i >= 0; i--)
                {
                    LayerGroups.Add(new LayerGroupViewModel(this, collection[i]));
                }
                // The handler is removed again in projectManager_CurrentProjectChanged when the
                // project changes, so one subscription is active per project.
                this.Application.ProjectManager.CurrentProject.LayerGroups.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(LayerGroups_CollectionChanged);
            }
            // The collection instance was replaced, so the change must be raised for bindings to
            // pick up the new one.
            OnPropertyChanged("LayerGroups");
            UpdateState();
        }

        /// <summary>
        /// Applies the change to the view models through Asynchronize and then calls UpdateState
        /// directly, outside that callback.
        /// </summary>
        void LayerGroups_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Asynchronize(() =>
            {
                LayerGroupsCollectionChanged(e);
            });
            UpdateState();
        }

        /// <summary>
        /// Handles removed groups first and added groups second, mapping project indexes onto the
        /// reversed view list.
        /// </summary>
        void LayerGroupsCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (LayerGroup group in e.OldItems)
                {
                    // FindGroupViewModel throws when no view model matches, so a removed group
                    // must still be present in the tree when this runs.
                    LayerGroupViewModel vm = FindGroupViewModel(group);
                    if (vm.IsCurrent)
                    {
                        // Clearing CurrentLayer through the property detaches its property and
                        // lock handlers before the view model leaves the tree.
                        CurrentLayer = null;
                    }
                    LayerGroups.Remove(vm);
                }
            }
            if (e.NewItems != null)
            {
                foreach (LayerGroup group in e.NewItems)
                {
                    // The view list is the project list reversed, so project index i maps to view
                    // index Count - i. With project [A, B, C] and view [C, B, A], adding D at
                    // project index 3 inserts at 3 - 3 = 0, giving [D, C, B, A]; adding at project
                    // index 0 inserts at the end.
                    LayerGroups.Insert(LayerGroups.Count - e.NewStartingIndex, new LayerGroupViewModel(this, group));
                }
            }
        }


        /// <summary>
        /// Predicate that decides whether a queued job refers to the given tile layer view model;
        /// used by FindLayerInJob.
        /// </summary>
        public delegate bool JobFindDelegate(IJob job, TileLayerViewModel tileLayerVM);

        /// <summary>
        /// True when any queued StitchJob targets this tile layer or, for a group, any tile layer
        /// inside it at any depth.
        /// </summary>
        public bool IsLayerInStitchJob(LayerViewModelBase layer)
        {
            JobFindDelegate jobDelegate = (job, tileLayerVM) => job is StitchJob && ((StitchJob)job).TileLayer == tileLayerVM.Layer;
            return FindLayerInJob(layer, jobDelegate);
        }

        /// <summary>
        /// Recurses through groups and tests tile layers against every queued job, returning at the
        /// first match. Any other view model type yields false, as does a group with no matching
        /// tile layer.
        /// </summary>
        private bool FindLayerInJob(LayerViewModelBase layer, JobFindDelegate func)
        {
            if (layer is LayerGroupViewModel)
            {
                ObservableCollection<LayerViewModelBase> layers = ((LayerGroupViewModel)layer).Layers;
                foreach (LayerViewModelBase currentLayer in layers)
                {
                    if (FindLayerInJob(currentLayer, func))
                    {
                        return true;
                    }
                }
            }
            else if (layer is TileLayerViewModel)
            {
                IEnumerable<IJob> jobs = Application.JobDirector.QueuedJobs;
                foreach (var job in jobs)
                {
                    if (func(job, (TileLayerViewModel)layer))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search over every view model, groups included, comparing Layer with Equals; the
        /// first match wins and null means no view model wraps that layer.
        /// </summary>
        private LayerViewModelBase FindViewModel(ILayer layer)
        {
            foreach (var lvm in AllLayers<LayerViewModelBase>(false))
            {
                if (lvm.Layer.Equals(layer))
                {
                    return lvm;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search restricted to groups, but it throws InstanceNotFoundException instead of
        /// returning null; RemoveLayerInternal relies on catching that exception.
        /// </summary>
        private LayerGroupViewModel FindGroupViewModel(ILayer layer)
        {
            foreach (var lvm in AllLayers<LayerGroupViewModel>(false))
            {
                if (lvm.Layer.Equals(layer))
                {
                    return (LayerGroupViewModel)lvm;
                }
            }
            throw new System.Management.Instrumentation.InstanceNotFoundException();
        }

        /// <summary>
        /// Lazy depth-first walk in which each group is yielded before its children, so the result
        /// follows LayerGroups at the moment it is enumerated. The type filter T is applied only
        /// here. With selectedOnly, an unselected group G holding a selected layer A yields just A.
        /// </summary>
        public IEnumerable<LayerViewModelBase> AllLayers<T>(bool selectedOnly)
        {
            foreach (var item in LayerGroups)
            {
                foreach (var layer in GetLayers(item, selectedOnly))
                {
                    if (layer is T)
                    {
                        if (!selectedOnly || layer.IsSelected)
                        {
                            yield return layer;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always yields the group itself first and leaves filtering that entry to the caller;
        /// children, including those from nested groups, are filtered here.
        /// </summary>
        private IEnumerable<LayerViewModelBase> GetLayers(LayerGroupViewModel group, bool selectedOnly)
        {
            yield return group;

            foreach (LayerViewModelBase item in group.Layers)
            {
                if (item is LayerGroupViewModel)
                {
                    foreach (var layer in GetLayers(item as LayerGroupViewModel, selectedOnly))
                    {
                        if (!selectedOnly || layer.IsSelected)
                        {
                            yield return layer;
                        }
                    }
                    // continue stops the nested group from being yielded a second time, since its
                    // own recursive call already yielded it as that call's first element.
                    continue;
                }
                if (!selectedOnly || item.IsSelected)
                {
                    yield return item;
                }
            }
        }

        private ObservableCollection<LayerViewModelBase> SelectedLayers { get; set; }

        /// <summary>
        /// Backing field for CurrentLayer; it is changed through the setter so that the property
        /// and lock handlers stay paired with the layer they were attached to.
        /// </summary>
        private LayerViewModelBase currentLayer;

        private readonly ISelectionServiceHandler selectionServiceHandler;
        private readonly ISystemLockService systemLockService;
        private readonly ILayerLockService layerLockService;
        private readonly IMessageService messageService;

        /// <summary>
        /// The setter ignores an unchanged value, so handlers are never attached twice. Otherwise
        /// it unhooks the old layer (IsCurrent false, property and lock handlers removed), hooks
        /// the new one, recomputes state and raises the change. A layer with no lock entry gets no
        /// lock handler.
        /// </summary>
        public LayerViewModelBase CurrentLayer
        {
            get
            {
                return currentLayer;
            }
            set
            {
                if (currentLayer != value)
                {
                    if (currentLayer != null)
                    {
                        currentLayer.IsCurrent = false;
                        currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                        var prevLock = layerLockService[currentLayer.Layer.Guid];
                        if (prevLock != null)
                        {
                            prevLock.IsLockedChanged -= currentLayer_LockStateChanged;
                        }
                    }
                    currentLayer = value;
                    if (currentLayer != null)
                    {
                        currentLayer.IsCurrent = true;
                        currentLayer.PropertyChanged += currentLayer_PropertyChanged;
                        var newLock = layerLockService[currentLayer.Layer.Guid];
                        if (newLock != null)
                        {
                            newLock.IsLockedChanged += currentLayer_LockStateChanged;
                        }
                    }
                    UpdateState();
                    // AddTilesEnabled depends only on the license, not on the layer, but it is
                    // refreshed on every change of current layer.
                    AddTilesEnabled = LicenseManager.IsLicensed(LicensingOption.TileGridOperations);
                    OnPropertyChanged("CurrentLayer");
                }
            }
        }

        /// <summary>
        /// Fires when the current layer's own lock entry changes, in addition to the service-wide
        /// LockChanged handler.
        /// </summary>
        void currentLayer_LockStateChanged(object sender, LockChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// Only a change of the Permissions property matters, because permissions feed CanRemove,
        /// CanAlign and CanExportLayerToProject.
        /// </summary>
        void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Permissions"))
            {
                UpdateState();
            }
        }

        #endregion

        #region Layer management commands/handlers

        bool addTilesEnabled;
        bool removeEnabled;
        bool currentLayerLocked;
        bool exportToProjectEnabled;
        bool alignEnabled;
        bool addGroupEnabled;
        bool isMultiSelect;
        private ICommand addTilesCommand;
        private ICommand addGroupCommand;
        RelayCommand removeCommand;
        private RelayCommand exportToProjectCommand;
        RelayCommand selectItemsCommand;

        /// <summary>
        /// Needs the TileGridOperations license and then requires every selected layer to pass
        /// CanExportLayerToProject. With no selection and a license the result is true.
        /// </summary>
        public bool CanExportLayersToProject()
        {
            if (!LicenseManager.IsLicensed(LicensingOption.TileGridOperations))
            {
                return false;
            }
            foreach (var layerVM in AllLayers<LayerViewModelBase>(true))
            {
                if (!CanExportLayerToProject(layerVM))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks in order: the layer must be cloneable, unlocked and carry the Copy permission.
        /// Non-tile layers pass after those three checks, while tile layers also need a plugin
        /// manager that serves them and allows export.
        /// </summary>
        private bool CanExportLayerToProject(LayerViewModelBase layerVM)
        {
            if (!(layerVM.Layer is ICloneableLayer))
            {
                return false;
            }
            if (layerLockService[layerVM.Layer.Guid].IsLocked)
            {
                return false;
            }
            if (!layerVM.Layer.Permissions.HasFlag(LayerPermission.Copy))
            {
                return false;
            }
            TileLayer tileLayer = layerVM.Layer as TileLayer;
            if (tileLayer != null)
            {
                ITileLayer adapter = layerAdapter.Adapters.CreateAdapter(tileLayer);
                // The manager is the first one from the plugin container whose CanServe accepts
                // the adapter; if none does, the layer cannot be exported.
                var tileManager = Application.PluginContainer.GetServices<ITileLayerManager>().FirstOrDefault(manager => manager.CanServe(adapter));
                if (tileManager == null)
                {
                    return false;
                }
                if (!tileManager.CanBeExported(Perseus.Plugin.Services.Adapters.CreateAdapter(tileLayer)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// In multi-select, any selected group blocks removal; otherwise each selected layer must
        /// pass the per-layer check. An empty selection returns true.
        /// </summary>
        public bool CanRemove()
        {
            foreach (var layerVM in AllLayers<LayerViewModelBase>(true))
            {
                if (IsMultiSelect && layerVM is LayerGroupViewModel)
                {
                    return false;
                }
                if (!CanRemove(layerVM))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A layer must be licensed, carry the Remove permission and not be locked for removal; a
        /// group also needs every direct child, and recursively every descendant, to pass. A group
        /// with one locked child therefore returns false.
        /// </summary>
        public bool CanRemove(LayerViewModelBase layer)
        {
            if (!layer.IsLicensed(LicenseManager))
            {
                return false;
            }
            if (!layer.Layer.Permissions.HasFlag(LayerPermission.Remove))
            {
                return false;
            }
            if (layerLockService[layer.Layer.Guid].IsLockedFor(LayerPermission.Remove))
            {
                return false;
            }
            if (layer is LayerGroupViewModel)
            {
                LayerGroupViewModel group = (LayerGroupViewModel)layer;
                foreach (LayerViewModelBase child in group.Layers)
                {
                    if (!CanRemove(child))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Needs the Alignment license and then requires each selected layer to pass CanAlign; an
        /// empty selection gives true.
        /// </summary>
        public bool CanAlign()
        {
            if (!LicenseManager.IsLicensed(LicensingOption.Alignment))
            {
                return false;
            }
            foreach (LayerViewModelBase layerVM in AllLayers<LayerViewModelBase>(true))
            {
                if (!CanAlign(layerVM))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The license is checked again here so that this overload gives the right answer when
        /// called on its own. Beyond that, the layer must be unlocked, able to be aligned and carry
        /// the Align permission.
        /// </summary>
        public bool CanAlign(LayerViewModelBase layer)
        {
            if (!LicenseManager.IsLicensed(LicensingOption.Alignment))
            {
                return false;
            }
            if (layerLockService[layer.Layer.Guid].IsLocked)
            {
                return false;
            }
            return layer.CanBeAligned && layer.Layer.Permissions.HasFlag(LayerPermission.Align);
        }

        #region Properties

        /// <summary>
        /// Every selected layer must be a tile layer with the SplitChannels permission, not a MIP
        /// layer, completely visible and with at least two channel definitions. Any selected
        /// non-tile layer, including a group, makes it false; an empty selection gives true.
        /// </summary>
        public bool CanSplitChannels()
        {
            foreach (LayerViewModelBase layer in AllLayers<LayerViewModelBase>(true))
            {
                TileLayerViewModel tileLayerViewModel = layer as TileLayerViewModel;
                if (tileLayerViewModel != null)
                {
                    if (!tileLayerViewModel.TileLayer.Permissions.HasFlag(LayerPermission.SplitChannels)
                        || tileLayerViewModel.TileLayer.IsMIPLayer
                        || !tileLayerViewModel.CompletedVisible)
                    {
                        return false;
                    }
                    else
                    {
                        // Count() enumerates the channel definitions, and a single-channel layer
                        // has nothing to split.
                        if (tileLayerViewModel.TileLayer.ChannelDefinitions.Count() < 2)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Raises the change on every assignment, even when the value is unchanged.
        /// </summary>
        public bool AddTilesEnabled
        {
            get
            {
                return addTilesEnabled;
            }
            private set
            {
                addTilesEnabled = value;
                OnPropertyChanged("AddTilesEnabled");
            }
        }

        /// <summary>
        /// The setter pushes the value into RemoveCommand, so the command's CanExecute follows this
        /// flag.
        /// </summary>
        public bool RemoveEnabled
        {
            get
            {
                return removeEnabled;
            }
            private set
            {
                removeEnabled = value;
                RemoveCommand.SetCanExecute(removeEnabled);
                OnPropertyChanged("RemoveEnabled");
            }
        }

        /// <summary>
        /// Set by UpdateState from the current layer's lock entry; false when there is no current
        /// layer or no entry.
        /// </summary>
        public bool CurrentLayerLocked
        {
            get
            {
                return currentLayerLocked;
            }
            private set
            {
                currentLayerLocked = value;
                OnPropertyChanged("CurrentLayerLocked");
            }
        }

        /// <summary>
        /// Like RemoveEnabled, the setter forwards the value to ExportToProjectCommand.
        /// </summary>
        public bool ExportToProjectEnabled
        {
            get
            {
                return exportToProjectEnabled;
            }
            private set
            {
                exportToProjectEnabled = value;
                ExportToProjectCommand.SetCanExecute(exportToProjectEnabled);
                OnPropertyChanged("ExportToProjectEnabled");
            }
        }

        /// <summary>
        /// Unlike the other flags, the setter is public and no command is tied to it.
        /// </summary>
        public bool AlignEnabled
        {
            get
            {
                return alignEnabled;
            }
            set
            {
                alignEnabled = value;
                OnPropertyChanged("AlignEnabled");
            }
        }

        /// <summary>
        /// True only with an open project and the TileGridOperations license; set in the
        /// constructor and on project change.
        /// </summary>
        public bool AddGroupEnabled
        {
            get
            {
                return addGroupEnabled;
            }
            private set
            {
                addGroupEnabled = value;
                OnPropertyChanged("AddGroupEnabled");
            }
        }

        /// <summary>
        /// Raises the change only when the value actually changes.
        /// </summary>
        public bool IsMultiSelect
        {
            get
            {
                return isMultiSelect;
            }
            set
            {
                if (isMultiSelect != value)
                {
                    isMultiSelect = value;
                    OnPropertyChanged("IsMultiSelect");
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// The stage location is taken from the center of the viewer's actual field of view when
        /// the command executes, not when it is created, so ViewerControlViewModel must be set by
        /// then.
        /// </summary>
        public ICommand AddTilesCommand
        {
            get
            {
                if (addTilesCommand == null)
                {
                    addTilesCommand = new RelayCommand((param) => AddTileLayer(ViewerControlViewModel.ActualFieldOfView.GetCenterAsPointLength()));
                }
                return addTilesCommand;
            }
        }

        public ICommand AddGroupCommand
        {
            get
            {
                if (addGroupCommand == null)
                {
                    addGroupCommand = new RelayCommand((param) => AddLayerGroup());
                }
                return addGroupCommand;
            }
        }

        /// <summary>
        /// Typed as RelayCommand instead of ICommand so that the RemoveEnabled setter can call
        /// SetCanExecute on it.
        /// </summary>
        public RelayCommand RemoveCommand
        {
            get
            {
                if (removeCommand == null)
                {
                    removeCommand = new RelayCommand((param) => RemoveSelectedLayers());
                }
                return removeCommand;
            }
        }

        public RelayCommand ExportToProjectCommand
        {
            get
            {
                if (exportToProjectCommand == null)
                {
                    exportToProjectCommand = new RelayCommand((param) => ExportSelectedLayersToProject());
                }
                return exportToProjectCommand;
            }
        }

        /// <summary>
        /// A parameter that is not an ItemSelectArgs becomes null through the as cast before it
        /// reaches SelectItems.
        /// </summary>
        public RelayCommand SelectItemsCommand
        {
            get
            {
                if (selectItemsCommand == null)
                {
                    selectItemsCommand = new RelayCommand((param) => SelectItems(param as ItemSelectArgs));
                }
                return selectItemsCommand;
            }
        }

        #endregion

        public ToolTipViewModel ToolTipViewModel { get; set; }

        ViewModelBase hitLayer;
        /// <summary>
        /// Raises the change only when a different object is assigned.
        /// </summary>
        public ViewModelBase HitLayer
        {
            get
            {
                return hitLayer;
            }

            set
            {
                if (hitLayer != value)
                {
                    hitLayer = value;
                    OnPropertyChanged("HitLayer");
                }
            }
        }

        /// <summary>
        /// Listeners move the viewer to the given layers; with no subscribers the request methods
        /// below do nothing.
        /// </summary>
        public event EventHandler<CenterViewEventArgs> CenterViewRequested;

        public void CenterViewOnLayer(IVisibleLayer layer)
        {
            if (CenterViewRequested != null)
            {
                CenterViewRequested(this, new CenterViewEventArgs() { Layers = new IVisibleLayer[] { layer } });
            }
        }

        /// <summary>
        /// Passes the caller's array as it is, so all listed layers are centered together.
        /// </summary>
        public void CenterViewOnLayers(IVisibleLayer[] layers)
        {
            if (CenterViewRequested != null)
            {
                CenterViewRequested(this, new CenterViewEventArgs() { Layers = layers });
            }
        }

        public event EventHandler<RotateToEventArgs> RotateToRequested;

        public void RotateToLayer(IVisibleLayer layer)
        {
            if (RotateToRequested != null)
            {
                RotateToRequested(this, new RotateToEventArgs() { Layer = layer });
            }
        }

        /// <summary>
        /// Prompts for a name with "Layer" as default. The unique-name step runs after the user's
        /// choice, so the stored name may differ from what was typed. The group is appended to the
        /// project list, which places it first in the reversed LayerGroups view.
        /// </summary>
        public void AddLayerGroup()
        {
            var results = PromptForString("New Layer", "Enter name for the new layer:", "Layer");
            if (results.PromptResult == PromptResult.Ok)
            {
                var group = new LayerGroup() { DisplayName = results.Value };
                Application.ProjectManager.CurrentProject.AssignUniqueLayerName(null, group);
                Application.ProjectManager.CurrentProject.LayerGroups.Add(group);
                selectionServiceHandler.Select(group);
            }
        }

        /// <summary>
        /// Picks a target group and then creates a tile layer at stageLocation. The owner of the
        /// current layer is used if it permits adding tile layers; otherwise the user picks a
        /// group, or a new group is created when no top-level group permits it. Nothing is created
        /// unless the final group permits AddTileLayer and the tile layer prompt returns Ok.
        /// </summary>
        public void AddTileLayer(PointLength stageLocation)
        {
            LayerGroup layerGroup = null;

            if (currentLayer != null)
            {
                layerGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(currentLayer.Layer);
            }

            // if parent group is null or not supports adding
            if (layerGroup == null || !layerGroup.Permissions.HasFlag(LayerPermission.AddTileLayer))
            {
                // The filtered list is used only for its count, which decides between prompting
                // the user and creating a group.
                List<LayerGroup> layerGroups = Application.ProjectManager.CurrentProject.LayerGroups.Where(candidate => candidate.Permissions.HasFlag(LayerPermission.AddTileLayer)).ToList();

                if (layerGroups.Count >= 1)
                {
                    // If the prompt returns null, the permission check below skips creation.
                    layerGroup = OnRequestSelectLayerGroup("Select layer group for new tile set", this.Application.ProjectManager.CurrentProject);
                }
                // also if no group found
                else
                {
                    // The new group is named "Layer", made unique, added and selected; it is used
                    // for the tile layer only if its own permissions include AddTileLayer.
                    var group = new LayerGroup() { DisplayName = "Layer" };
                    Application.ProjectManager.CurrentProject.AssignUniqueLayerName(null, group);
                    Application.ProjectManager.CurrentProject.LayerGroups.Add(group);
                    selectionServiceHandler.Select(group);
                    layerGroup = group;
                }
            }

            if (layerGroup != null && layerGroup.Permissions.HasFlag(LayerPermission.AddTileLayer))
            {
                var results = PromptForNewTileLayer(null, null);
                if (results.Ok)
                {
                    // Scan rotation is preferred only when a configuration manager exists and its
                    // tile layer settings ask for it; with no manager this is false.
                    bool preferScanRotation = Application.ConfigurationManager != null && Application.ConfigurationManager.GetSettings<ITileLayerSettings>().PreferScanRotationForCreate;

                    ILayer targetLayer;

                    // The viewer's rotation is passed only when the chosen tile layer manager also
                    // supports scan rotation; otherwise no rotation and false are passed.
                    if (preferScanRotation && results.TileLayerManager.IsScanRotationSupported)
                    {
                        targetLayer = Application.TileLayerManager.CreateNewTileLayer(results.TileLayerManager, layerGroup, results.TileLayerName, 
                                                          stageLocation, results.TileSetTemplate, this.ViewerControlViewModel.ViewerRotation, preferScanRotation);
                    }
                    else
                    {
                        targetLayer = Application.TileLayerManager.CreateNewTileLayer(results.TileLayerManager, layerGroup, results.TileLayerName,
                                                  stageLocation, results.TileSetTemplate, null, false);
                    }
                                                  
                    // Selecting the created layer through the selection service lets the tree and
                    // CurrentLayer follow it through the usual events.
                    selectionServiceHandler.Select(targetLayer);
                }
            }
        }

        /// <summary>
        /// With two or more collected layers a global alignment is requested; with exactly one, a
        /// single-layer alignment is requested if it is an IVisibleLayer; with none, nothing
        /// happens. Null parameters choose the overloads without a point count.
        /// </summary>
        public void AlignSelectedLayers(AlignCommandParameters parameters)
        {
            // Create a list of selected visible layers to send to gloal alignment. We need to exclude
            // actual group layers from this list, because group layers don't really render their actual
            // contents to the screen.
            List<ILayer> alignList = new List<ILayer>();

            FillAlignList(AllLayers<LayerViewModelBase>(true), alignList);

            if (alignList.Count > 1)
            {
                if (parameters == null)
                {
                    OnRequestGlobalAlignment(alignList, false);
                }
                else
                {
                    OnRequestGlobalAlignment(alignList, parameters.NumAlignmentPoints, false);
                }
            }
            else if (alignList.Count > 0)
            {
                var layer = alignList[0] as IVisibleLayer;

                if (layer != null)
                {
                    if (parameters == null)
                    {
                        OnRequestAlignLayer(layer);
                    }
                    else
                    {
                        OnRequestAlignLayer(layer, parameters.NumAlignmentPoints);
                    }
                }
            }
        }

        public void FineAlignSelectedLayers()
        {
            // Create a list of selected visible layers to send to gloal alignment. We need to exclude
            // actual group layers from this list, because group layers don't really render their actual
            // contents to the screen.
            List<ILayer> alignList = new List<ILayer>();

            FillAlignList(AllLayers<LayerViewModelBase>(true), alignList);
            if (alignList.Count > 0)
            {
                OnRequestFineAlignment(alignList);
            }
        }

        /// <summary>
        /// Collects the layers to align from a list of view models in two passes. Non-group layers
        /// are added first together with their owner groups; then a group is expanded to all its
        /// children only when none of its children were collected in the first pass. So a selected
        /// group G with children A and B yields A and B, but if A is also selected, only A is
        /// added.
        /// </summary>
        private void FillAlignList(IEnumerable<LayerViewModelBase> layerVMList, List<ILayer> alignList)
        {
            List<LayerGroup> listOfGroupLayers = new List<LayerGroup>();
            foreach (LayerViewModelBase layerVM in layerVMList)
            {
                if (!(layerVM is LayerGroupViewModel))
                {
                    alignList.Add(layerVM.Layer);
                    listOfGroupLayers.Add(Application.ProjectManager.CurrentProject.FindOwnerGroup(layerVM.Layer));
                }
            }

            // The recursion receives every child of the group, selected or not, and starts with
            // its own empty owner list.
            foreach (LayerViewModelBase layerVM in layerVMList)
            {
                LayerGroupViewModel layerGroupVM = layerVM as LayerGroupViewModel;
                if (layerGroupVM != null)
                {
                    if (!listOfGroupLayers.Contains(layerGroupVM.Layer))
                    {
                        FillAlignList(layerGroupVM.Layers, alignList);
                    }
                }
            }
        }

        /// <summary>
        /// Inserting at index 0 reverses the walk order; a walk of [G, A, B] hands [B, A, G] to the
        /// export view model, which is fetched from the service container on each call.
        /// </summary>
        public void ExportSelectedLayersToProject()
        {
            List<ILayer> layers = new List<ILayer>();
            foreach (LayerViewModelBase layerVM in AllLayers<LayerViewModelBase>(true))
            {
                layers.Insert(0, layerVM.Layer);
            }
            LayerExportViewModel layerExportViewModel = Application.ServiceContainer.GetService<LayerExportViewModel>();
            layerExportViewModel.ExportLayers(layers);
        }

        /// <summary>
        /// Remove selected layers from a project
        /// </summary>
        public void RemoveSelectedLayers()
        {
            // Multi-select removes every removable selected layer; otherwise only CurrentLayer is
            // removed, and only if it passes CanRemove.
            if (IsMultiSelect)
            {
                RemoveMultiSelectedLayers();
            }
            else
            {
                if (CurrentLayer != null && CanRemove(CurrentLayer))
                {
                    if (CurrentLayer is LayerGroupViewModel)
                    {
                        RemoveGroup(CurrentLayer as LayerGroupViewModel);
                    }
                    else
                    {
                        RemoveLayer(CurrentLayer);
                    }
                }
            }
        }

        /// <summary>
        /// Guards the create, update and close sequence of removeWorkingDialog so that a single
        /// dialog exists at a time.
        /// </summary>
        object workLock = new Object();
        IWorkingDialog removeWorkingDialog;

        /// <summary>
        /// The first call opens the working dialog and later calls only replace its text, until
        /// CloseRemoveMessage resets the field to null.
        /// </summary>
        private void ShowRemoveMessage(string text)
        {
            lock (workLock)
            {
                if (removeWorkingDialog == null)
                {
                    removeWorkingDialog = messageService.ShowWorkingDialog("Deleting", text, false, false, null);
                }
                else
                {
                    removeWorkingDialog.UpdateText(text);
                }
            }
        }

        /// <summary>
        /// Closes and forgets the dialog; a call when no dialog is open does nothing.
        /// </summary>
        private void CloseRemoveMessage()
        {
            lock (workLock)
            {
                if (removeWorkingDialog != null)
                {
                    removeWorkingDialog.Close();
                    removeWorkingDialog = null;
                }
            }
        }

        /// <summary>
        /// Lists and queues only the selected layers that pass CanRemove; others are left out of
        /// both the message and the list. After confirmation the worker runs; on cancel the queued
        /// entries are dropped.
        /// </summary>
        public void RemoveMultiSelectedLayers()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Are you sure you want to delete following items?");

            foreach (LayerViewModelBase viewmodel in AllLayers<LayerViewModelBase>(true))
            {
                if (CanRemove(viewmodel))
                {
                    layersToDelete.Add(viewmodel);
                    stringBuilder.Append("\r\n" + viewmodel.DisplayName);
                }
            }

            ShowMessageResult result = ShowMessage(stringBuilder.ToString(), "Confirm Deletion", ShowMessageButtons.OkCancel, ShowMessageImage.Warning);
            if (result == ShowMessageResult.Ok)
            {
                // The count comes from the queue, so three queued layers show "Deleting 3
                // items...".
                ShowRemoveMessage($"Deleting {layersToDelete.Count} items...");
                // BackgroundWorker.RunWorkerAsync throws InvalidOperationException when the worker
                // is still busy, so each removal run must complete before the next starts.
                removeWorker.RunWorkerAsync();
            }
            else
            {
                layersToDelete.Clear();
            }
        }

        /// <summary>
        /// Finds the owner group's view model to select after deletion and then deletes the layer
        /// through ILayersManagerService. Any exception from the owner lookup, including the one
        /// FindGroupViewModel throws for a missing view model, is swallowed and leaves the result
        /// null.
        /// </summary>
        private LayerViewModelBase RemoveLayerInternal(ILayer layer)
        {
            LayerViewModelBase viewmodel = FindViewModel(layer);
            LayerGroup ownerGroup = null;
            LayerViewModelBase selectAfterRemove = null;
            try
            {
                ownerGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(layer);
                if (ownerGroup != null)
                {
                    selectAfterRemove = FindGroupViewModel(ownerGroup);
                }
            }
            catch (Exception)
            {
            }
            var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();
            layersManagerService.DeleteLayer(Perseus.Plugin.Services.Adapters.CreateAdapter(layer));
            return selectAfterRemove;
        }

        /// <summary>
        /// Picks the neighbouring top-level group to select after deletion: the next one in project
        /// order, or the previous one if the group was last. With groups [A, B, C], removing B
        /// gives C and removing C gives B; a sole group or one not at top level gives null.
        /// </summary>
        private LayerViewModelBase RemoveGroupInternal(LayerGroup group)
        {
            LayerViewModelBase selectAfterRemove = null;
            int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(group);
            if (index > -1)
            {
                if (index + 1 < Application.ProjectManager.CurrentProject.LayerGroups.Count)
                {
                    selectAfterRemove = FindGroupViewModel(Application.ProjectManager.CurrentProject.LayerGroups[index + 1]);
                }
                else if (index > 0)
                {
                    selectAfterRemove = FindGroupViewModel(Application.ProjectManager.CurrentProject.LayerGroups[index - 1]);
                }
            }
            var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();
            layersManagerService.DeleteLayer(Perseus.Plugin.Services.Adapters.CreateAdapter(group));
            return selectAfterRemove;
        }

        /// <summary>
        /// The completion handler passes its work through Synchronize before touching dialogs,
        /// selection or the project.
        /// </summary>
        private void removeWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Synchronize(() =>
            {
                RemoveWorkerCompleted(e);
            });
        }

        /// <summary>
        /// Clears the queue and closes the working dialog first, so both happen whatever the
        /// result. An exception result is logged and shown; a view model result is selected and
        /// made the project's current layer; a null result selects nothing.
        /// </summary>
        private void RemoveWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            try
            {
                layersToDelete.Clear();
                CloseRemoveMessage();

                if (e.Result is Exception)
                {
                    Exception ex = (Exception)e.Result;
                    Rendario.Logging.Log.WriteException("Error deleting layer", "InternalError", "LayerControlViewModel", ex);
                    ShowMessage(ex.Message, "Error Removing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                }
                else if (e.Result is LayerViewModelBase)
                {
                    LayerViewModelBase layer = (LayerViewModelBase)e.Result;
                    layer.IsSelected = true;
                    Application.ProjectManager.CurrentProject.CurrentLayer = layer.Layer;
                }
            }
            catch (Exception ex)
            {
                Rendario.Logging.Log.WriteException("Error deleting layer", "InternalError", "LayerControlViewModel", ex);
                ShowMessage(ex.Message, "Error Removing", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }

        /// <summary>
        /// Deletes the queued layers in order, groups through RemoveGroupInternal and others
        /// through RemoveLayerInternal. An exception is stored as the result instead of being
        /// thrown, which stops at the failing item and keeps the earlier deletions.
        /// </summary>
        private void removeWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                LayerViewModelBase remainingOSDLayer = null;

                for (int i = 0; i < layersToDelete.Count; i++)
                {
                    ILayer layer = layersToDelete[i].Layer;
                    if (layer is LayerGroup)
                    {
                        LayerGroup group = layer as LayerGroup;
                        remainingOSDLayer = RemoveGroupInternal(group);
                    }
                    else
                    {
                        remainingOSDLayer = RemoveLayerInternal(layer);
                    }
                }
                // The result is the selection suggestion from the last deleted item only;
                // suggestions from earlier items are overwritten.
                e.Result = remainingOSDLayer;
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        /// <summary>
        /// Confirms, queues the single layer and starts the worker; exceptions while prompting or
        /// starting are logged and shown instead of propagating.
        /// </summary>
        public void RemoveLayer(LayerViewModelBase layer)
        {
            try
            {
                string message = string.Format("Are you sure you want to delete item '{0}'?", layer.DisplayName);
                ShowMessageResult result = ShowMessage(message, "Confirm Deletion", ShowMessageButtons.OkCancel, ShowMessageImage.Warning);
                if (result == ShowMessageResult.Ok)
                {
                    layersToDelete.Add(layer);
                    ShowRemoveMessage(string.Format("Deleting {0}...", layer.DisplayName));
                    removeWorker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Rendario.Logging.Log.WriteException("Error deleting layer", "InternalError", "LayerControlViewModel", ex);
                ShowMessage(ex.Message, "Error Removing", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }

        /// <summary>
        /// The message counts direct children only, so a group "Layer" with three children asks
        /// about "which contains 3 items", however deep the tree goes.
        /// </summary>
        public void RemoveGroup(LayerGroupViewModel group)
        {
            string message;
            if (group.Layers.Count > 0)
            {
                message = string.Format("Are you sure you want to delete layer '{0}', which contains {1} items?", group.DisplayName, group.Layers.Count);
            }
            else
            {
                message = string.Format("Are you sure you want to delete layer '{0}'?", group.DisplayName);
            }
            ShowMessageResult result = ShowMessage(message, "Confirm Deletion", ShowMessageButtons.OkCancel, ShowMessageImage.Warning);
            if (result == ShowMessageResult.Ok)
            {
                layersToDelete.Add(group);
                ShowRemoveMessage(string.Format("Deleting {0}...", group.DisplayName));
                removeWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Collects the selected tile layers, confirms with a listing (for several) or the layer's
        /// name (for one), and on Yes runs a TileChannelSplitter. Progress is reported through the
        /// dialog opened when the splitter starts.
        /// </summary>
        public void SplitChannels()
        {
            List<TileLayer> layers = new List<TileLayer>();
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var viewmodel in AllLayers<TileLayerViewModel>(true))
            {
                layers.Add((TileLayer)viewmodel.Layer);
                stringBuilder.Append(viewmodel.DisplayName + "\r\n");
            }

            string message;

            if (layers.Count > 1)
            {
                message = "Following layers will be split into separate channel layers and then deleted. Do you want to continue?        \r\n\r\n" + stringBuilder.ToString();
            }
            else
            {
                message = string.Format("Layer {0} will be split into separate channel layers and then deleted. Do you want to continue?\r\n", layers[0].DisplayName);
            }

            ShowMessageResult result = ShowMessage(message, "Confirm Split", ShowMessageButtons.YesNo, ShowMessageImage.Warning);
            if (result == ShowMessageResult.Yes)
            {
                // The splitter receives the dispatcher of the calling thread, and the handlers are
                // attached before Run, so Started is seen before ProgressChanged or Finished
                // arrive.
                Utility.TileChannelSplitter splitter = new Utility.TileChannelSplitter(Application, layers, System.Windows.Threading.Dispatcher.CurrentDispatcher);
                splitter.Started += new EventHandler<Utility.ChannelSplitStartedEventArgs>(splitter_Started);
                splitter.ProgressChanged += new EventHandler<Utility.ChannelSplitProgressChangedEventArgs>(splitter_ProgressChanged);
                splitter.Finished += new EventHandler<Utility.ChannelSplitFinishedEventArgs>(splitter_Finished);
                splitter.Run();
            }
        }

        /// <summary>
        /// Created in splitter_Started; the progress and finish handlers use it and so depend on
        /// Started having fired first.
        /// </summary>
        private IProgressDialog splitterProgressDialog;

        private void splitter_Finished(object sender, Utility.ChannelSplitFinishedEventArgs e)
        {
            splitterProgressDialog.Close();
            if (e.Exception != null)
            {
                string errMsg = "Channel split failed.";
                Rendario.Logging.Log.WriteException(errMsg, "InternalError", "LayerControlViewModel", e.Exception);
                ShowMessage(errMsg, "Error splitting", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }

        private void splitter_ProgressChanged(object sender, Utility.ChannelSplitProgressChangedEventArgs e)
        {
            splitterProgressDialog.UpdateProgress(e.ProgressPercentage);
        }

        private void splitter_Started(object sender, Utility.ChannelSplitStartedEventArgs e)
        {
            splitterProgressDialog = messageService.ShowProgressDialog("Splitting channels", null, false, true);
        }

        /// <summary>
        /// Appends " (copy)" unless the name already contains "(copy)", so "Grid" becomes "Grid
        /// (copy)" and "Grid (copy)" stays as it is. Without a target group, the project's active
        /// group is used.
        /// </summary>
        public TileLayer CopyTileSet(TileLayer tileLayer, LayerGroup targetGroup = null, bool select = true)
        {
            string newName = tileLayer.DisplayName;
            string copySuffix = "(copy)";
            if (!newName.Contains(copySuffix))
            {
                newName = newName + " " + copySuffix;
            }
            if (targetGroup == null)
            {
                targetGroup = Application.ProjectManager.CurrentProject.FindActiveGroup();
            }
            return Application.TileLayerManager.CopyGrid(tileLayer, targetGroup, newName, select);
        }

        /// <summary>
        /// Copies the group with Copy(false), gives it a unique suffixed name, adds it to the
        /// project and then copies each tile layer into it through CopyTileSet. Children of other
        /// types are not copied by this loop. The new group is expanded and selected at the end.
        /// </summary>
        public void CopyLayerGroup(LayerGroup layerGroup)
        {
            LayerGroup newGroup = (LayerGroup)layerGroup.Copy(false);
            string copySuffix = "(copy)";
            if (!newGroup.DisplayName.Contains(copySuffix))
            {
                newGroup.DisplayName = newGroup.DisplayName + " " + copySuffix;
            }
            Application.ProjectManager.CurrentProject.AssignUniqueLayerName(null, newGroup, true);
            Application.ProjectManager.CurrentProject.LayerGroups.Add(newGroup);
            foreach (ILayer layer in layerGroup.Layers)
            {
                if (layer is TileLayer)
                {
                    CopyTileSet((TileLayer)layer, newGroup);
                }
            }
            newGroup.IsExpanded = true;
            selectionServiceHandler.Select(newGroup);
        }

        /// <summary>
        /// Asks for a .gridx target named after the layer; export errors are logged and shown
        /// instead of propagating.
        /// </summary>
        public void ExportTileSet(TileLayer tileLayer)
        {
            var promptResults = PromptForSaveFile(null, null, tileLayer.DisplayName, "Tile Grid files (*.gridx)|*.gridx", "gridx");
            if (promptResults.Result == PromptResult.Ok)
            {
                try
                {
                    Application.TileLayerManager.ExportGrid(tileLayer, promptResults.SelectedFilename);
                }
                catch (Exception ex)
                {
                    Rendario.Logging.Log.WriteException("Error exporting tile set", "InternalError", "LayerControlViewModel", ex);
                    ShowMessage(ex.Message, "Error exporting", ShowMessageButtons.Ok, ShowMessageImage.Error);
                }
            }
        }

        /// <summary>
        /// Imports a .gridx file into the given group, then selects the new layer and centers the
        /// view on it; any error along the way is logged and shown.
        /// </summary>
        public void ImportTileSet(LayerGroup targetGroup)
        {
            var promptResults = PromptForOpenFile(null, null, string.Empty, "Tile Grid files (*.gridx)|*.gridx", "gridx");
            if (promptResults.Result == PromptResult.Ok)
            {
                try
                {
                    TileLayer layer = Application.TileLayerManager.ImportGrid(targetGroup, promptResults.SelectedFilename);
                    selectionServiceHandler.Select(layer);
                    CenterViewOnLayer(layer);
                }
                catch (Exception ex)
                {
                    Rendario.Logging.Log.WriteException("Error importing tile set", "InternalError", "LayerControlViewModel", ex);
                    ShowMessage(ex.Message, "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                }
            }
        }

        /// <summary>
        /// Copies the stage's rotation into the layer when a microscope is connected; a missing R
        /// value becomes its default through GetValueOrDefault. Without a connection the angle is
        /// zero.
        /// </summary>
        private void SetCurrentLayerAngle(TileLayer tileLayer)
        {
            if (Application.ActiveMicroscopeManager != null && Application.ActiveMicroscopeManager.IsConnected)
            {
                tileLayer.Angle = new Angle(Application.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Radians, AngleUnit.Radians);
            }
            else
            {
                tileLayer.Angle = new Angle(0, AngleUnit.Radians);
            }
        }

        /// <summary>
        /// Needs a microscope manager and a single selection; then the stage must either already
        /// match the layer's angle within tolerance or be able to rotate.
        /// </summary>
        public bool CanSquareUp(IVisibleLayer visibleLayer)
        {
            if (Application.ActiveMicroscopeManager == null)
            {
                return false;
            }

            if (IsMultiSelect)
            {
                return false;
            }

            if (!TestStageRotation(visibleLayer.Angle) && !Application.ActiveMicroscopeManager.CanRotateStage)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the microscope manager also implements IScanRotation, its current scan angle is
        /// compared with the required one within the reported precision. Otherwise only a required
        /// angle of exactly zero passes, which also covers having no manager.
        /// </summary>
        private bool TestScanRotation(Angle requiredAngle)
        {
            // check if scan rotation has required precision

            var scanRotation = Application.ActiveMicroscopeManager as IScanRotation;

            if (scanRotation != null)
            {
                return TestAnglePrecision(scanRotation.ScanRotationAngle.ToRendarioType(), requiredAngle, scanRotation.ScanRotationAnglePrecision.ToRendarioType());
            }
            else
            {
                return requiredAngle.RawValue == 0;
            }
        }

        /// <summary>
        /// A missing stage R counts as zero degrees, and the microscope manager must be non-null
        /// because it is read without a check.
        /// </summary>
        private bool TestStageRotation(Angle requiredAngle)
        {
            // check if stage precision has required precision

            Angle stageAngle = Application.ActiveMicroscopeManager.CurrentStagePosition.R.HasValue ? Application.ActiveMicroscopeManager.CurrentStagePosition.R.Value.ToRendarioType() : new Angle(0, AngleUnit.Degrees);

            var stagePrecision = Application.ActiveMicroscopeManager as IStagePrecision;

            // Without a stage precision interface or value, the tolerance defaults to 0.01
            // degrees.
            var angleTolerance = stagePrecision == null || stagePrecision.RPrecision == null ? new Angle(0.01F, AngleUnit.Degrees) : stagePrecision.RPrecision.Value.ToRendarioType();

            return TestAnglePrecision(stageAngle, requiredAngle, angleTolerance);
        }

        /// <summary>
        /// Compares the raw values of the three angles: with raw values 10.005, 10.0 and 0.01 the
        /// difference 0.005 is within tolerance, while 10.02 against 10.0 is not.
        /// </summary>
        private bool TestAnglePrecision(Angle currentAngle, Angle requiredAngle, Angle angleTolerance)
        {
            return Math.Abs(currentAngle.RawValue - requiredAngle.RawValue) <= angleTolerance.RawValue;
        }

        /// <summary>
        /// The square-up work runs on a thread-pool thread, and only when CanSquareUp allows it at
        /// the time of the call.
        /// </summary>
        public void SquareUp(IVisibleLayer visibleLayer)
        {
            if (CanSquareUp(visibleLayer))
            {
                ThreadPool.QueueUserWorkItem(SquareUpThreadProc, visibleLayer);
            }
        }

        /// <summary>
        /// Measures the tilt of the layer's top edge after its transform history, rotates the stage
        /// to cancel it when needed, applies the layer rotation to scan rotation or the view, and
        /// centers on the layer. Errors are logged and shown instead of escaping the thread-pool
        /// thread.
        /// </summary>
        private void SquareUpThreadProc(object o)
        {
            try
            {
                IVisibleLayer visibleLayer = (IVisibleLayer)o;

                // getting the visible bounds of the layer
                FovRectangle visibleBounds = visibleLayer.GetVisibleBounds();

                // The top-left and top-right corners in meters are enough to define the top edge,
                // and the aggregated transform maps them to where the layer is drawn.
                Point[] points = new Point[] { new Point(visibleBounds.Left.Meters, visibleBounds.Top.Meters), new Point(visibleBounds.Right.Meters, visibleBounds.Top.Meters) };
                visibleLayer.TransformHistory.Aggregate().Transform(points);

                double topHeight = points[1].Y - points[0].Y;
                double topWidth = points[1].X - points[0].X;
                double angleRadians = 0;
                // A vertical edge (zero width) keeps the angle at zero instead of dividing by
                // zero. For corners (0, 0) and (2, 1), atan(1 / 2) is about 0.4636 radians, or
                // 26.57 degrees; Math.Atan returns values between -pi/2 and pi/2, so an edge
                // pointing left gives the same angle as one pointing right.
                if (topWidth != 0)
                {
                    angleRadians = Math.Atan(topHeight / topWidth);
                }

                // Trying to move the stage first so that we get some feedback as to whether or not the command we are sending
                // supports rotation.
                if (Application.ActiveMicroscopeManager != null && !TestStageRotation(visibleLayer.Angle))
                {
                    // X, Y, Z, AT and BT are cleared so that the move request carries only the
                    // rotation value.
                    var position = Application.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();
                    // The target rotation is the measured edge angle plus the layer's own angle.
                    position.R = new Rendario.Common.Quantities.Angle(angleRadians, Rendario.Common.Quantities.AngleUnit.Radians) + (Rendario.Common.Quantities.Angle)visibleLayer.Angle;
                    position.X = null;
                    position.Y = null;
                    position.Z = null;
                    position.AT = null;
                    position.BT = null;
                    Application.ActiveMicroscopeManager.MoveTo(this, position.ToBase());
                }

                // With scan rotation enabled, the layer rotation goes to the scan rotation view
                // model.
                if (ScanRotationViewModel.ScanRotationEnabled)
                {
                    ScanRotationViewModel.ScanRotationAngle = visibleLayer.Rotation;
                }

                // The view is rotated directly unless scan rotation is enabled and linked with the
                // viewer.
                if (!ScanRotationViewModel.ScanRotationEnabled || !ScanRotationViewModel.LinkWithViewer)
                {
                    ViewerControlViewModel.RotateView(visibleLayer.Rotation);
                }

                CenterViewOnLayer(visibleLayer);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in SquareUpThreadProc", "InternalError", "LayerControlViewModel", ex);
                ShowMessage(ex.Message, "Error Moving Stage", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }

        #region HD view Import

        /// <summary>
        /// Lets the user pick image files and runs an ImageImporter for them into targetGroup, with
        /// one progress dialog for pyramid building and one for histogram calculation. New layers
        /// are added to the group on Finished.
        /// </summary>
        public void ImportImage(LayerGroup targetGroup)
        {
            IProgressDialog importImageProgressDialog = null;
            IProgressDialog importHistogramProgressDialog = null;

            var result = PromptForOpenMultipleFiles("Select images to import", null, string.Empty, "Image Files (*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF;*.RAW;*.MRC)|*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF;*.TIF;*.JPEG;*.RAW;*.MRC|All files (*.*)|*.*", "tiff");
            if (result.Result == PromptResult.Ok)
            {
                var importer = new ImageImporter(this, Application.ProjectManager.CurrentProject, targetGroup, Application.ImagePyramidManager, result.SelectedFilenames);
                // One cancel handler serves both progress dialogs, and either dialog's cancel
                // stops the whole import.
                EventHandler cancelHandler = (EventHandler)((sender, args) => importer.Cancel());
                importer.ImageImportBegin += (sender, e) => importImageProgressDialog = messageService.ShowProgressDialog($"Importing {e.Filename}", "Remaining time: estimating...", cancelHandler);
                // The custom TimeSpan format prints days, hours, minutes and seconds, so 1 day 2
                // hours 3 minutes 4 seconds shows as "1.02:03:04" and five and a half minutes as
                // "0.00:05:30". These handlers run on whatever thread raises the importer's
                // events, unlike Finished, which passes through Synchronize.
                importer.ImageImportProgress += (sender, args) => { importImageProgressDialog.UpdateProgress(args.Percentage); importImageProgressDialog.UpdateText("Remaining time: " + args.EstimatedTimeLeft.ToString("d\\.hh\\:mm\\:ss")); };
                importer.ImageImportEnd += (sender, e) => importImageProgressDialog.Close();
                importer.HistogramBegin += (sender, e) => importHistogramProgressDialog = messageService.ShowProgressDialog($"Calculating histogram of {e.Filename}", "Remaining time: estimating...", cancelHandler);
                importer.HistogramProgress += (sender, args) => { importHistogramProgressDialog.UpdateProgress(args.Percentage); importHistogramProgressDialog.UpdateText("Remaining time: " + args.EstimatedTimeLeft.ToString("d\\.hh\\:mm\\:ss")); };
                importer.HistogramEnd += (sender, e) => importHistogramProgressDialog.Close();

                // The handler reads NewLayers from the importer passed as sender and does all
                // project changes inside Synchronize.
                importer.Finished += (sender, e) =>
                {
                    Synchronize(() =>
                    {
                        var newLayers = ((ImageImporter)sender).NewLayers;
                        List<ImageLayerBase> alignLayers = new List<ImageLayerBase>();
                        bool firstLayer = true;
                        foreach (var layer in newLayers)
                        {
                            // Aligned layers are gathered for centering; unaligned ones take the
                            // stage rotation when a microscope is connected. Every new layer is
                            // added to the group, and only the first one is selected.
                            if (layer.IsAligned)
                            {
                                alignLayers.Add(layer);
                            }
                            else if (Application.ActiveMicroscopeManager != null && Application.ActiveMicroscopeManager.IsConnected)
                            {
                                layer.Angle = new Angle(Application.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Radians, AngleUnit.Radians);
                            }
                            targetGroup.Layers.Add(layer);
                            if (firstLayer)
                            {
                                selectionServiceHandler.Select(layer);
                                firstLayer = false;
                            }
                        }

                        // Automatic two-point alignment is requested only for a single selected
                        // file that produced exactly one unaligned layer, and only with the
                        // Alignment license.
                        if (result.SelectedFilenames.Length == 1 && LicenseManager.IsLicensed(LicensingOption.Alignment) && newLayers.Count == 1 && !newLayers[0].IsAligned)
                        {
                            OnRequestAlignLayer(newLayers[0], 2);
                        }

                        if (alignLayers.Count > 0)
                        {
                            CenterViewOnLayers(alignLayers.ToArray());
                        }
                    }
                    );
                };
                importer.Run();
            }
        }

        /// <summary>
        /// Carries the file name of the image being processed in the importer's begin and end
        /// events.
        /// </summary>
        private class ImageImportEventArgs : EventArgs
        {
            public ImageImportEventArgs(string filename)
            {
                this.Filename = filename;
            }

            public string Filename { get; private set; }
        }

        /// <summary>
        /// Adds the progress percentage and estimated remaining time for the same file.
        /// </summary>
        private class ImageImportProgressEventArgs : ImageImportEventArgs
        {
            public ImageImportProgressEventArgs(string filename, int percentage, TimeSpan estimatedTimeLeft)
                : base(filename)
            {
                this.Percentage = percentage;
                this.EstimatedTimeLeft = estimatedTimeLeft;
            }

            public int Percentage { get; private set; }

            public TimeSpan EstimatedTimeLeft { get; private set; }
        }

        /// <summary>
        /// Processes its file list one image at a time on its own BackgroundWorker: builds a
        /// pyramid, then a histogram of the first channel, and keeps the layer only if both
        /// succeed. Each step blocks the worker thread until the step's Finished event fires.
        /// Cancel may be called from another thread, so the shared flags and active processes sit
        /// behind their own locks.
        /// </summary>
        private class ImageImporter
        {
            private LayerControlViewModel parent;
            private PerseusProject project;
            private LayerGroup targetGroup;
            private IImagePyramidManager pyramidManager;
            private IList<string> filenames;

            public event EventHandler<ImageImportEventArgs> ImageImportBegin;
            public event EventHandler<ImageImportEventArgs> ImageImportEnd;
            public event EventHandler<ImageImportProgressEventArgs> ImageImportProgress;
            public event EventHandler<ImageImportEventArgs> HistogramBegin;
            public event EventHandler<ImageImportEventArgs> HistogramEnd;
            public event EventHandler<ImageImportProgressEventArgs> HistogramProgress;
            public event EventHandler Finished;

            /// <summary>
            /// Replaced with an empty list at the start of each run and filled from the pyramid
            /// creators' finish handlers.
            /// </summary>
            public IList<ImageLayerBase> NewLayers { get; private set; }

            private bool cancelled;

            /// <summary>
            /// Read by the worker loop and set by Cancel, which is reached through the dialog's
            /// cancel handler, so access goes through syncCancelled.
            /// </summary>
            private bool Cancelled
            {
                get
                {
                    lock (syncCancelled)
                    {
                        return this.cancelled;
                    }
                }
                set
                {
                    lock (syncCancelled)
                    {
                        this.cancelled = value;
                    }
                }
            }

            private IImagePyramidCreator activeCreator;

            /// <summary>
            /// The creator currently building a pyramid, kept so Cancel can stop it; it is set for
            /// each file and not cleared afterwards.
            /// </summary>
            private IImagePyramidCreator ActiveCreator
            {
                get
                {
                    lock (syncActiveCreator)
                    {
                        return this.activeCreator;
                    }
                }
                set
                {
                    lock (syncActiveCreator)
                    {
                        this.activeCreator = value;
                    }
                }
            }

            private IBackgroundProcess histogramCalculator;

            /// <summary>
            /// The histogram calculator in progress, set while it runs and reset to null after it
            /// finishes, so Cancel can stop it in between.
            /// </summary>
            private IBackgroundProcess HistogramCalculator
            {
                get
                {
                    lock (syncHistogramCalculator)
                    {
                        return this.histogramCalculator;
                    }
                }
                set
                {
                    lock (syncHistogramCalculator)
                    {
                        this.histogramCalculator = value;
                    }
                }
            }

            private BackgroundWorker backgroundWorker = new BackgroundWorker();

            private object syncActiveCreator = new Object();

            private object syncHistogramCalculator = new Object();

            private object syncCancelled = new Object();

            #region Construction

            /// <summary>
            /// The file names are copied into a new list so that GetFilename can remove entries
            /// without changing the caller's array.
            /// </summary>
            public ImageImporter(LayerControlViewModel parent, PerseusProject project, LayerGroup targetGroup, IImagePyramidManager pyramidManager, string[] filenames)
            {
                this.parent = parent;
                this.project = project;
                this.targetGroup = targetGroup;
                this.pyramidManager = pyramidManager;
                this.filenames = new List<string>(filenames);
                backgroundWorker.DoWork += backgroundWorker_DoWork;
            }

            #endregion Construction

            #region Image import


            /// <summary>
            /// Takes the first remaining file name off the list; null means the list is used up.
            /// </summary>
            string GetFilename()
            {
                if (filenames.Count > 0)
                {
                    string result = filenames[0];
                    filenames.RemoveAt(0);
                    return result;
                }
                return null;
            }

            /// <summary>
            /// Chooses a large-image path for .raw files and an image pyramid path for everything
            /// else; both run the same steps. Build the pyramid, then on success compute the first
            /// channel's histogram, then add the layer or delete the pyramid directory and report.
            /// The worker thread waits on finish until the creator's Finished handler has done all
            /// of this.
            /// </summary>
            private void ProcessImage(string filename)
            {
                string extension = Path.GetExtension(filename);
                // The comparison ignores case, so both ".raw" and ".RAW" take the large-image
                // path.
                if (string.Compare(extension, ".raw", true) == 0)
                {
                    ManualResetEvent finish = new ManualResetEvent(false);

                    LargeImageLayer newLayer = new LargeImageLayer(filename);

                    newLayer.Source = LargeImageLayer.ImageSource.ORAMRawFile;
                    
                    project.AssignUniqueLayerName(targetGroup, newLayer);

                    var creator = pyramidManager.CreatePyramidFromLargeImage(newLayer);

                    ActiveCreator = creator;

                    creator.Started += (sender, args) => OnImageImportBegin(filename);

                    creator.ProgressChanged += (sender, args) => OnImageImportProgress(filename, (int)args.ProgressPercentage, args.EstimatedTimeLeft);

                    creator.Finished += (sender, e) =>
                    {
                        OnImageImportEnd(filename);
                        if (e.Exception == null)
                        {
                            using (LargeImageHistogramCalculator histogramCalculator = new LargeImageHistogramCalculator())
                            {
                                // The histogram is written into the first channel definition's
                                // histogram, so the layer must have at least one channel
                                // definition at this point.
                                histogramCalculator.Initialize(newLayer.LargeImage, newLayer.ChannelDefinitions[0].Histogram);
                                HistogramCalculator = histogramCalculator;
                                histogramCalculator.Started += (s, a) => OnHistogramBegin(filename);
                                histogramCalculator.ProgressChanged += (s, a) => OnHistogramProgress(filename, (int)a.ProgressPercentage, a.EstimatedTimeLeft);

                                ManualResetEvent finished = new ManualResetEvent(false);
                                histogramCalculator.Finished += (s, a) =>
                                {
                                    OnHistogramEnd(filename);
                                    finished.Set();
                                };
                                histogramCalculator.Run();
                                // The creator's Finished handler itself waits here until the
                                // histogram calculator reports completion, so the histogram step
                                // runs to the end before finish is set.
                                finished.WaitOne();
                                HistogramCalculator = null;
                                // Image content is released once the histogram is done, whatever
                                // its outcome.
                                newLayer.UnloadImageContent();
                                if (histogramCalculator.Exception != null)
                                {
                                    // On a histogram failure the partly built pyramid directory is
                                    // removed, so the failed layer leaves no files behind.
                                    string dir = creator.PyramidLocation;
                                    if (System.IO.Directory.Exists(dir))
                                    {
                                        System.IO.Directory.Delete(dir, true);
                                    }
                                    // Reports only the part after the last backslash, so
                                    // "scans\a.raw" appears as "a.raw"; with no backslash,
                                    // LastIndexOf gives -1 and the whole name is used.
                                    string errorMessage = "Import of image '" + filename.Substring(filename.LastIndexOf('\\') + 1) + "' failed.";
                                    Rendario.Logging.Log.WriteException(errorMessage, "InternalError", "LayerControlViewModel", histogramCalculator.Exception);
                                    parent.Synchronize(() =>
                                    {
                                        parent.ShowMessage(histogramCalculator.Exception.Message, errorMessage, ShowMessageButtons.Ok, ShowMessageImage.Error);
                                    }
                                    );
                                }
                                else
                                {
                                    NewLayers.Add(newLayer);
                                }
                            }
                        }
                        else
                        {
                            newLayer.UnloadImageContent();
                            string dir = creator.PyramidLocation;
                            if (System.IO.Directory.Exists(dir))
                            {
                                System.IO.Directory.Delete(dir, true);
                            }
                            string errorMessage = "Import of image '" + filename.Substring(filename.LastIndexOf('\\') + 1) + "' failed.";
                            Rendario.Logging.Log.WriteException(errorMessage, "InternalError", "LayerControlViewModel", e.Exception);
                            parent.Synchronize(() =>
                            {
                                parent.ShowMessage(e.Exception.Message, errorMessage, ShowMessageButtons.Ok, ShowMessageImage.Error);
                            }
                            );
                        }
                        GC.Collect();
                        GC.Collect();
                        finish.Set();
                    };

                    // When cancelled before the creator starts, no handler runs and the method
                    // returns without waiting or adding a layer.
                    if (!Cancelled)
                    {
                        creator.Run();
                        finish.WaitOne();
                    }
                }
                else
                {
                    ManualResetEvent finish = new ManualResetEvent(false);

                    // The layer is named after the file without its extension, so "scan01.tif"
                    // starts as "scan01" before the unique-name step.
                    ImagePyramidLayer newLayer = new ImagePyramidLayer(System.IO.Path.GetFileNameWithoutExtension(filename), false, filename);
                    project.AssignUniqueLayerName(targetGroup, newLayer);

                    var creator = pyramidManager.CreatePyramidFromImage(filename, newLayer);

                    ActiveCreator = creator;

                    creator.Started += (sender, args) => OnImageImportBegin(filename);

                    creator.ProgressChanged += (sender, args) => OnImageImportProgress(filename, (int)args.ProgressPercentage, args.EstimatedTimeLeft);

                    creator.Finished += (sender, e) =>
                    {
                        OnImageImportEnd(filename);
                        if (e.Exception == null)
                        {
                            using (ImagePyramidHistogramCalculator histogramCalculator = new ImagePyramidHistogramCalculator())
                            {
                                // The histogram reads from the pyramid that the manager holds
                                // under the new layer's Guid.
                                histogramCalculator.Initialize(pyramidManager.Get(newLayer.Guid), newLayer.ChannelDefinitions[0].Histogram);
                                HistogramCalculator = histogramCalculator;
                                histogramCalculator.Started += (s, a) => OnHistogramBegin(filename);
                                histogramCalculator.ProgressChanged += (s, a) => OnHistogramProgress(filename, (int)a.ProgressPercentage, a.EstimatedTimeLeft);

                                ManualResetEvent finished = new ManualResetEvent(false);
                                histogramCalculator.Finished += (s, a) =>
                                {
                                    OnHistogramEnd(filename);
                                    finished.Set();
                                };
                                histogramCalculator.Run();
                                finished.WaitOne();
                                HistogramCalculator = null;
                                if (histogramCalculator.Exception != null)
                                {
                                    string dir = creator.PyramidLocation;
                                    if (System.IO.Directory.Exists(dir))
                                    {
                                        System.IO.Directory.Delete(dir, true);
                                    }
                                    string errorMessage = "Import of image '" + filename.Substring(filename.LastIndexOf('\\') + 1) + "' failed.";
                                    Rendario.Logging.Log.WriteException(errorMessage, "InternalError", "LayerControlViewModel", histogramCalculator.Exception);
                                    parent.Synchronize(() =>
                                    {
                                        parent.ShowMessage(histogramCalculator.Exception.Message, errorMessage, ShowMessageButtons.Ok, ShowMessageImage.Error);
                                    }
                                    );
                                }
                                else
                                {
                                    NewLayers.Add(newLayer);
                                }
                            }
                        }
                        else
                        {
                            string dir = creator.PyramidLocation;
                            if (System.IO.Directory.Exists(dir))
                            {
                                System.IO.Directory.Delete(dir, true);
                            }
                            string errorMessage = "Import of image '" + filename.Substring(filename.LastIndexOf('\\') + 1) + "' failed.";
                            Rendario.Logging.Log.WriteException(errorMessage, "InternalError", "LayerControlViewModel", e.Exception);
                            parent.Synchronize(() =>
                            {
                                parent.ShowMessage(e.Exception.Message, errorMessage, ShowMessageButtons.Ok, ShowMessageImage.Error);
                            }
                            );
                        }
                        GC.Collect();
                        GC.Collect();
                        finish.Set();
                    };

                    // Same cancel check as the .raw path.
                    if (!Cancelled)
                    {
                        creator.Run();
                        finish.WaitOne();
                    }
                }
            }

            /// <summary>
            /// Returns true to continue with the next file. It returns false when no files remain
            /// or when processing threw, in which case the error is logged and shown and the rest
            /// of the batch is skipped.
            /// </summary>
            private bool ProcessNextImage()
            {
                string filename = GetFilename();
                if (filename != null)
                {
                    try
                    {
                        ProcessImage(filename);
                    }
                    catch (Exception ex)
                    {
                        Rendario.Logging.Log.WriteException($"Exception while importing image: {filename}", "InternalError", "ImageImporter", ex);
                        parent.Synchronize(() =>
                        {
                            parent.ShowMessage($"Cannot import image {filename} : {ex.Message}", "Error", ShowMessageButtons.Ok, ShowMessageImage.Error);
                        }
                        );
                        return false;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Runs on the worker thread until the files are used up, a file throws or cancellation
            /// is seen between files. Finished is raised in every case, so the UI always receives
            /// NewLayers, possibly partial.
            /// </summary>
            private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
            {
                NewLayers = new List<ImageLayerBase>();
                while (ProcessNextImage())
                {
                    if (Cancelled)
                    {
                        break;
                    }
                }
                OnFinished();
            }

            /// <summary>
            /// Starts the worker; BackgroundWorker.RunWorkerAsync throws InvalidOperationException
            /// if the same importer is still running.
            /// </summary>
            public void Run()
            {
                backgroundWorker.RunWorkerAsync();
            }

            /// <summary>
            /// Sets the flag first so the loop stops after the current file, then cancels whichever
            /// creator and calculator are active, reading each through its lock.
            /// </summary>
            public void Cancel()
            {
                Cancelled = true;
                IImagePyramidCreator creator = ActiveCreator;
                if (creator != null)
                {
                    creator.Cancel();
                }
                IBackgroundProcess calculator = HistogramCalculator;
                if (calculator != null)
                {
                    calculator.Cancel();
                }
            }

            #endregion Image import

            #region Events firing

            /// <summary>
            /// Each raiser checks for subscribers and raises on the calling thread, which is the
            /// creator's or calculator's event thread.
            /// </summary>
            private void OnImageImportBegin(string filename)
            {
                if (ImageImportBegin != null)
                {
                    ImageImportBegin(this, new ImageImportEventArgs(filename));
                }
            }

            private void OnImageImportEnd(string filename)
            {
                if (ImageImportEnd != null)
                {
                    ImageImportEnd(this, new ImageImportEventArgs(filename));
                }
            }

            private void OnImageImportProgress(string filename, int percentage, TimeSpan estimatedTimeLeft)
            {
                if (ImageImportProgress != null)
                {
                    ImageImportProgress(this, new ImageImportProgressEventArgs(filename, percentage, estimatedTimeLeft));
                }
            }

            private void OnHistogramBegin(string filename)
            {
                if (HistogramBegin != null)
                {
                    HistogramBegin(this, new ImageImportEventArgs(filename));
                }
            }

            private void OnHistogramEnd(string filename)
            {
                if (HistogramEnd != null)
                {
                    HistogramEnd(this, new ImageImportEventArgs(filename));
                }
            }

            private void OnHistogramProgress(string filename, int percentage, TimeSpan estimatedTimeLeft)
            {
                if (HistogramProgress != null)
                {
                    HistogramProgress(this, new ImageImportProgressEventArgs(filename, percentage, estimatedTimeLeft));
                }
            }

            private void OnFinished()
            {
                if (Finished != null)
                {
                    Finished(this, EventArgs.Empty);
                }
            }


            #endregion Events firing
        }

        #endregion HD view Import

        #region View Import

        /// <summary>
        /// The cancel handler comes with the copier's event, so the dialog's cancel goes straight
        /// to the copy in progress.
        /// </summary>
        void pyramidCopier_PyramidCopyStarted(object sender, PyramidFilesCopyStartedEventArgs e)
        {
            pyramidCopyProgressDialog = messageService.ShowProgressDialog("Importing " + e.SrcPath, null, e.CancelHandler);
        }

        /// <summary>
        /// Completes an HD view import. The copier is unhooked and forgotten before anything else
        /// so that a new import can start even if the rest fails. It then registers the pyramid,
        /// sizes the layer, adds and selects it, and either centers on it or prepares it for
        /// alignment.
        /// </summary>
        void pyramidCopier_PyramidCopyFinished(object sender, PyramidFilesCopyFinishedEventArgs e)
        {
            pyramidCopier.Started -= pyramidCopier_PyramidCopyStarted;
            pyramidCopier.Finished -= pyramidCopier_PyramidCopyFinished;
            pyramidCopier.ProgressChanged -= pyramidCopier_PyramidCopyProgressChanged;
            pyramidCopier = null;

            pyramidCopyProgressDialog.Close();
            if (e.Exception != null)
            {
                string errMsg = "Import of pyramid '" + e.SrcPath.Substring(e.SrcPath.LastIndexOf('\\') + 1) + "' failed.";
                Rendario.Logging.Log.WriteException(errMsg, "InternalError", "LayerControlViewModel", e.Exception);
                ShowMessage(errMsg, "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                return;
            }

            ImagePyramid pyramid = null;
            ImagePyramidLayer layer = e.DestLayer;
            try
            {
                pyramid = Application.ImagePyramidManager.ImportPyramid(layer);
            }
            catch (Exception ex)
            {
                string errMsg = "Import of pyramid '" + e.SrcPath.Substring(e.SrcPath.LastIndexOf('\\') + 1) + "' failed.";
                Rendario.Logging.Log.WriteException(errMsg, "InternalError", "LayerControlViewModel", ex);
                pyramid = null;
                layer = null;
                ShowMessage(errMsg, "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }

            if (pyramid != null)
            {
                IVisibleLayer layerToCenter = null;
                // The physical size sets both widths when known; otherwise the height keeps the
                // image's aspect ratio. An image of 2000 x 1000 pixels with a horizontal width of
                // 0.004 m gets a vertical width of 1000 * 0.004 / 2000 = 0.002 m.
                if (pyramid.PhysicalSize != null)
                {
                    layer.HorizontalFieldWidth = pyramid.PhysicalSize.Width;
                    layer.VerticalFieldWidth = pyramid.PhysicalSize.Height;
                }
                else
                {
                    layer.VerticalFieldWidth = pyramid.ImageSize.Height * layer.HorizontalFieldWidth / pyramid.ImageSize.Width;
                }
                // The destination group comes from targetImportGroup, stored by ImportPyramid
                // before the copy started.
                targetImportGroup.Layers.Add(layer);
                selectionServiceHandler.Select(layer);
                if (layer.IsAligned)
                {
                    layerToCenter = layer;
                }
                else
                {
                    if (Application.ActiveMicroscopeManager != null && Application.ActiveMicroscopeManager.IsConnected)
                    {
                        layer.Angle = new Angle(Application.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Radians, AngleUnit.Radians);
                    }
                    // Unaligned layers take the stage rotation when connected and, with the
                    // Alignment license, get a two-point alignment request instead of centering.
                    if (LicenseManager.IsLicensed(LicensingOption.Alignment))
                    {
                        OnRequestAlignLayer(layer, 2);
                    }
                }
                if (layerToCenter != null)
                {
                    CenterViewOnLayer(layerToCenter);
                }
            }
        }

        void pyramidCopier_PyramidCopyProgressChanged(object sender, PyramidFilesCopyProgressChangedEventArgs e)
        {
            pyramidCopyProgressDialog.UpdateProgress(e.ProgressPercentage);
        }

        /// <summary>
        /// targetImportGroup holds the destination between ImportPyramid and the finish handler;
        /// pyramidCopier is non-null while a copy is under way and blocks a second import.
        /// </summary>
        private LayerGroup targetImportGroup;
        IPyramidFilesCopier pyramidCopier;
        private IProgressDialog pyramidCopyProgressDialog;

        /// <summary>
        /// Asks for a directory, checks that it holds an HD view, asks for a layer name and starts
        /// a background copy into a new pyramid layer. The rest of the import happens in
        /// pyramidCopier_PyramidCopyFinished. It refuses to start while a previous copy is still
        /// running.
        /// </summary>
        public void ImportPyramid(LayerGroup targetGroup)
        {
            if (pyramidCopier != null)
            {
                ShowMessage("Cannot start another import when previous has not finished yet.", "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                return;
            }
            var dirResults = PromptForDirectory(null, "Select view to import", false);
            if (dirResults.Result == PromptResult.Ok)
            {
                string dir = dirResults.SelectedPath;
                string pyramidLocation = Application.ImagePyramidManager.GetPyramidLocationFromFilePath(dir);
                if (pyramidLocation == null)
                {
                    ShowMessage("Selected path does not point to HD view.", "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                    return;
                }
                else
                {
                    // The suggested name is made unique within the target group from
                    // "imported_view".
                    string layerName = Application.ProjectManager.CurrentProject.GetUniqueLayerName(targetGroup, "imported_view");
                    var nameResults = PromptForString("Import HD View", "Enter new name for imported view:", layerName);
                    if (nameResults.PromptResult == PromptResult.Ok)
                    {
                        layerName = nameResults.Value;

                        ImagePyramidLayer newLayer = null;

                        try
                        {
                            newLayer = new ImagePyramidLayer(layerName);
                            // The unique-name step may change the name the user entered.
                            Application.ProjectManager.CurrentProject.AssignUniqueLayerName(targetGroup, newLayer);
                            targetImportGroup = targetGroup;
                            pyramidCopier = Application.ImagePyramidManager.PrepareCopyPyramidFiles(pyramidLocation, newLayer);
                            pyramidCopier.Started += pyramidCopier_PyramidCopyStarted;
                            pyramidCopier.Finished += pyramidCopier_PyramidCopyFinished;
                            pyramidCopier.ProgressChanged += pyramidCopier_PyramidCopyProgressChanged;
                            pyramidCopier.RunInBackground();
                        }
                        catch (Exception ex)
                        {
                            // On failure the copier is unhooked and reset so that the next
                            // ImportPyramid is not refused as still running.
                            if (pyramidCopier != null)
                            {
                                pyramidCopier.Started -= pyramidCopier_PyramidCopyStarted;
                                pyramidCopier.Finished -= pyramidCopier_PyramidCopyFinished;
                                pyramidCopier.ProgressChanged -= pyramidCopier_PyramidCopyProgressChanged;
                                pyramidCopier = null;
                            }
                            string errMsg = "Import of view '" + dir + "' failed.";
                            Rendario.Logging.Log.WriteException(errMsg, "InternalError", "LayerControlViewModel", ex);
                            newLayer = null;
                            ShowMessage(errMsg, "Error importing", ShowMessageButtons.Ok, ShowMessageImage.Error);
                        }
                    }
                }
            }
        }

        #endregion View Import



        /// <summary>
        /// Registration and queued pyramid updates are stopped before the layer is reset against
        /// the project folder, and the flags are then recomputed.
        /// </summary>
        public void ResetTileLayer(TileLayer layer)
        {
            Application.StitchManager.StopRegistration(layer);
            Application.ImagePyramidManager.StopQueuedPyramidUpdates(layer);
            layer.Reset(Application.ProjectManager.CurrentProject.FileSystemLocation);
            UpdateState();
        }

        /// <summary>
        /// Moves moveLayer into a target group, or into the target layer's owner group at the
        /// target's index, while holding a lock on the project object, and then selects it. When
        /// the target is a group, no index is given.
        /// </summary>
        public void MoveTo(ILayer moveLayer, ILayer targetLayer)
        {
            lock (Application.ProjectManager.CurrentProject)
            {
                var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();

                LayerGroup layerGroup;
                int? toIndex = null;

                if (targetLayer is LayerGroup)
                {
                    layerGroup = targetLayer as LayerGroup;
                }
                else
                {
                    layerGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(targetLayer);

                    int fromIndex = layerGroup.Layers.IndexOf(moveLayer);
                    toIndex = layerGroup.Layers.IndexOf(targetLayer);

                    if (fromIndex < 0)
                    {
                        // A layer coming from another group is placed one index past the target; a
                        // target at index 2 gives index 3.
                        toIndex = toIndex == null ? null : toIndex + 1;
                    }
                }

                layersManagerService.MoveLayer(layerAdapter.Adapters.CreateAdapter(moveLayer), layerAdapter.Adapters.CreateAdapter(layerGroup), toIndex);

                selectionServiceHandler.Select(moveLayer);
                // Besides the selection service call, SelectItems applies the layer's selection
                // flags and makes it the project's current layer.
                var selectArgs = new ItemSelectArgs(moveLayer, true, false, true, false);
                SelectItems(selectArgs);
            }
        }

        /// <summary>
        /// Drops layerToMove next to targetLayer, just after it in list order when insertAbove is
        /// true and just before it otherwise. A child target moves the layer through the layers
        /// service; a top-level group target, which is its own owner group, moves groups within the
        /// project list.
        /// </summary>
        public void MoveLayerTo(ILayer layerToMove, ILayer targetLayer, bool insertAbove)
        {
            lock (Application.ProjectManager.CurrentProject)
            {
                var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();
                LayerGroup ownerGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(targetLayer);
                if (ownerGroup != targetLayer)
                {
                    int currentIndex = ownerGroup.Layers.IndexOf(targetLayer);
                    if (ownerGroup.Layers.Contains(layerToMove))
                    {
                        int draggedItemIndex = ownerGroup.Layers.IndexOf(layerToMove);
                        currentIndex = DetermineCorrectDropIndex(draggedItemIndex, currentIndex, insertAbove);
                    }
                    else
                    {
                        // Coming from another group, nothing shifts on removal, so dropping after
                        // the target is its index plus one and dropping before it is its index.
                        if (insertAbove)
                        {
                            currentIndex++;
                        }
                    }
                    layersManagerService.MoveLayer(layerAdapter.Adapters.CreateAdapter(layerToMove), layerAdapter.Adapters.CreateAdapter(ownerGroup), currentIndex);
                }
                else
                {
                    var layerGroup = layerToMove as LayerGroup;
                    int draggedItemIndex = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(layerGroup);
                    int currentIndex = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(ownerGroup);
                    currentIndex = DetermineCorrectDropIndex(draggedItemIndex, currentIndex, insertAbove);
                    Application.ProjectManager.CurrentProject.LayerGroups.Move(draggedItemIndex, currentIndex);
                }

                selectionServiceHandler.Select(layerToMove);
                var selectArgs = new ItemSelectArgs(layerToMove, true, false, true, false);
                SelectItems(selectArgs);
            }
        }

        /// <summary>
        /// Computes the final index for a Move of the item at currentIndex to just after
        /// (insertAbove) or just before the item at newIndex, allowing for the shift when the
        /// dragged item is removed first. Dragged 5 onto 2: after gives 3, before gives 2. Dragged
        /// 0 onto 3: before gives 2, after gives 3. Adjacent drops that change nothing keep the
        /// item in place, e.g. 3 after 2 stays 3. Equal indexes return that index.
        /// </summary>
        private int DetermineCorrectDropIndex(int currentIndex, int newIndex, bool insertAbove)
        {
            if (currentIndex == (newIndex + 1))
            {
                if (insertAbove)
                {
                    return currentIndex;
                }
            }
            else if (currentIndex == (newIndex - 1))
            {
                if (!insertAbove)
                {
                    return currentIndex;
                }
            }
            else if (currentIndex > newIndex)
            {
                if (insertAbove)
                {
                    newIndex++;
                }
            }
            else if ((currentIndex < newIndex) && !insertAbove)
            {
                newIndex--;
            }

            return newIndex;
        }

        /// <summary>
        /// Needs a single selection, the Move permission and a license; then a child layer must not
        /// already be first in its group, nor a top-level group first in the project list. The test
        /// is the same as in CanMoveUp.
        /// </summary>
        public bool CanMoveToBack(LayerViewModelBase vm)
        {
            if (IsMultiSelect || !vm.Layer.Permissions.HasFlag(LayerPermission.Move) || !vm.IsLicensed(LicenseManager))
            {
                return false;
            }
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(vm.Layer);
            if (parentGroup != vm.Layer)
            {
                if (parentGroup.Layers.IndexOf(vm.Layer) > 0)
                {
                    return true;
                }
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                if (index > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same preconditions; the layer must not already be last in its group, or the group last
        /// in the project list. The test is the same as in CanMoveDown.
        /// </summary>
        public bool CanMoveToFront(LayerViewModelBase vm)
        {
            if (IsMultiSelect || !vm.Layer.Permissions.HasFlag(LayerPermission.Move) || !vm.IsLicensed(LicenseManager))
            {
                return false;
            }
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(vm.Layer);
            if (parentGroup != vm.Layer)
            {
                if (parentGroup.Layers.IndexOf(vm.Layer) < (parentGroup.Layers.Count - 1))
                {
                    return true;
                }
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                if (index < Application.ProjectManager.CurrentProject.LayerGroups.Count - 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as CanMoveToBack, since moving up one and moving to the back are both blocked
        /// only at index 0.
        /// </summary>
        public bool CanMoveUp(LayerViewModelBase vm)
        {
            if (IsMultiSelect || !vm.Layer.Permissions.HasFlag(LayerPermission.Move) || !vm.IsLicensed(LicenseManager))
            {
                return false;
            }
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(vm.Layer);
            if (parentGroup != vm.Layer)
            {
                if (parentGroup.Layers.IndexOf(vm.Layer) > 0)
                {
                    return true;
                }
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                if (index > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as CanMoveToFront: both are blocked only at the last index.
        /// </summary>
        public bool CanMoveDown(LayerViewModelBase vm)
        {
            if (IsMultiSelect || !vm.Layer.Permissions.HasFlag(LayerPermission.Move) || !vm.IsLicensed(LicenseManager))
            {
                return false;
            }
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(vm.Layer);
            if (parentGroup != vm.Layer)
            {
                if (parentGroup.Layers.IndexOf(vm.Layer) < (parentGroup.Layers.Count - 1))
                {
                    return true;
                }
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                if (index < Application.ProjectManager.CurrentProject.LayerGroups.Count - 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Index 0 is the back; a child layer goes there through the layers service, and a
        /// top-level group is moved within the project list.
        /// </summary>
        public void MoveToBack(ILayer layer)
        {
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(layer);
            if (parentGroup != layer)
            {
                var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();

                layersManagerService.MoveLayer(layerAdapter.Adapters.CreateAdapter(layer), layerAdapter.Adapters.CreateAdapter(parentGroup),0);
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                Application.ProjectManager.CurrentProject.LayerGroups.Move(index, 0);
            }
            selectionServiceHandler.Select(layer);
        }

        /// <summary>
        /// Moves one index lower; callers are expected to have checked CanMoveUp, so the index is
        /// above 0.
        /// </summary>
        public void MoveUp(ILayer layer)
        {
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(layer);
            if (parentGroup != layer)
            {
                var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();
                int index = parentGroup.Layers.IndexOf(layer);
                layersManagerService.MoveLayer(layerAdapter.Adapters.CreateAdapter(layer), layerAdapter.Adapters.CreateAdapter(parentGroup), index - 1);

            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                Application.ProjectManager.CurrentProject.LayerGroups.Move(index, index - 1);
            }
            selectionServiceHandler.Select(layer);
        }

        /// <summary>
        /// Moves one index higher; CanMoveDown guards against the last index.
        /// </summary>
        public void MoveDown(ILayer layer)
        {
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(layer);
            if (parentGroup != layer)
            {
                var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();
                int index = parentGroup.Layers.IndexOf(layer);
                layersManagerService.MoveLayer(layerAdapter.Adapters.CreateAdapter(layer), layerAdapter.Adapters.CreateAdapter(parentGroup), index + 1);
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                Application.ProjectManager.CurrentProject.LayerGroups.Move(index, index + 1);
            }
            selectionServiceHandler.Select(layer);
        }

        /// <summary>
        /// The last index is the front, both in a group and in the project list.
        /// </summary>
        public void MoveToFront(ILayer layer)
        {
            LayerGroup parentGroup = Application.ProjectManager.CurrentProject.FindOwnerGroup(layer);
            if (parentGroup != layer)
            {
                var layersManagerService = Application.ServiceContainer.GetService<ILayersManagerService>();

                layersManagerService.MoveLayer(layerAdapter.Adapters.CreateAdapter(layer), layerAdapter.Adapters.CreateAdapter(parentGroup), parentGroup.Layers.Count-1);
            }
            else
            {
                int index = Application.ProjectManager.CurrentProject.LayerGroups.IndexOf(parentGroup);
                Application.ProjectManager.CurrentProject.LayerGroups.Move(index, Application.ProjectManager.CurrentProject.LayerGroups.Count-1);
            }
            selectionServiceHandler.Select(layer);
        }


        /// <summary>
        /// Requires a connected microscope, an unlocked system and a single selection.
        /// </summary>
        public bool CanDriveTo(IVisibleLayer layer)
        {
            return Application.ActiveMicroscopeManager != null && Application.ActiveMicroscopeManager.IsConnected && !systemLockService.IsLocked && !IsMultiSelect;
        }

        /// <summary>
        /// Turns the layer's recorded stage X and Y into a stage target: the point goes through the
        /// layer's aggregated transform and is then rotated by the difference between the layer's
        /// recorded rotation and the current stage rotation. Only X and Y are sent. Errors are
        /// logged and shown with the layer's name.
        /// </summary>
        public void DriveTo(IVisibleLayer layer)
        {
            try
            {
                if (CanDriveTo(layer))
                {
                    // Both X and Y of the layer's stage position must have values, since Value is
                    // read directly.
                    Point[] p = new Point[] { new Point(layer.StagePosition.X.Value, layer.StagePosition.Y.Value) };

                    layer.TransformHistory.Aggregate().Transform(p);

                    Matrix reverseRotation = new Matrix();

                    double stageRotation = 0;

                    if (Application.ActiveMicroscopeManager != null && Application.ActiveMicroscopeManager.CanRotateStage)
                    {
                        stageRotation = Application.ActiveMicroscopeManager.CurrentStagePosition.R.Value.Degrees;
                    }

                    // Matrix.Rotate takes degrees; a layer recorded at 30 degrees with the stage
                    // now at 10 degrees rotates the point by 20 degrees, and a stage that cannot
                    // rotate counts as 0.
                    reverseRotation.Rotate(layer.StagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - stageRotation);

                    reverseRotation.Transform(p);

                    // Z and the remaining axes are null, so the move request carries only the X
                    // and Y lengths in meters.
                    Rendario.Applications.Perseus.Base.Types.Position position = new Rendario.Applications.Perseus.Base.Types.Position(Rendario.Applications.Perseus.Base.Types.Length.FromMeters(p[0].X), Rendario.Applications.Perseus.Base.Types.Length.FromMeters(p[0].Y), null, null, null, null);

                    Application.ActiveMicroscopeManager.MoveToAsync(this, position);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Error driving to a layer: " + layer.DisplayName, "InternalError", "LayerControlViewModel", ex);
                ShowMessage("Error driving to " + layer.DisplayName, "Error", ShowMessageButtons.Ok, ShowMessageImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Stores the layer's whole transform history as the navigation image alignment in the
        /// navigation settings.
        /// </summary>
        public void SaveNavCamAlignment(IVisibleLayer navCamLayer)
        {
            Application.ConfigurationManager.GetSettings<INavigationSettings>().NavigationImageAlignment = navCamLayer.TransformHistory;
        }
    }
}
