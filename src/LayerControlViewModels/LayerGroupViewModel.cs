using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// A view model for an layer group.
    /// </summary>
    public class LayerGroupViewModel : LayerViewModelBase
    {
        private bool importTileSetEnabled;
        private bool importImageEnabled;
        private bool importPyramidEnabled;
        private bool alignLayerEnabled;
        private ICommand alignLayerCommand;
        private ICommand importImageCommand;
        private ICommand importPyramidCommand;
        private ICommand importTileSetCommand;
        private RelayCommand copyLayerGroupCommand;
        private RelayCommand clearPreviewsCommand;

        /// <summary>
        /// Gets the layer group as a LayerGroup class.
        /// </summary>
        public LayerGroup LayerGroup
        {
            get;
            private set;
        }

        #region Constructor
        /// <summary>
        /// Construct a new checkbox for an layer group.
        /// </summary>
        /// <param name="layerControlViewModel">The parent window view model.</param>
        /// <param name="group">The layer group itself.</param>
        public LayerGroupViewModel(LayerControlViewModel layerControlViewModel, LayerGroup group) : base(layerControlViewModel, group)
        {
            LayerGroup = group;
            // Alignability and drop-target status come from the group's permission flags, set once
            // here and not updated if the permissions change later.
            CanBeAligned = group.Permissions.HasFlag(LayerPermission.Alignable);
            ValidDropTarget = group.Permissions.HasFlag(LayerPermission.StitchTarget);

            Layers = new ObservableCollection<LayerViewModelBase>();
            //layers are backwards so they display in the correct order, not translated correctly on the data classes when shown on screen.
            for (int i = LayerGroup.Layers.Count - 1; i >= 0; i--)
            {
                var element = LayerGroup.Layers[i];
                var layer = LayerViewModelBase.FromILayer(layerControlViewModel, element);
                // Layers with no matching view model type are left out, so Layers can hold fewer
                // items than the model.
                if (layer != null)
                {
                    this.Layers.Add(layer);
                }
            }
            // The handler is attached after the initial fill so existing layers are not added
            // twice.
            group.Layers.CollectionChanged += Layers_CollectionChanged;
            // Refresh needs LayerGroup set, so it runs last.
            Refresh();
        }

        #endregion

        #region Public Methods

        public override void Refresh()
        {
            base.Refresh();
            var licenseManager = this.LayerControlViewModel.LicenseManager;
            this.AlignLayerEnabled = this.LayerControlViewModel.AlignEnabled;

            // ImportTileSet
            this.ImportTileSetEnabled = LayerGroup.Permissions.HasFlag(LayerPermission.StitchTarget) && licenseManager.IsLicensed(LicensingOption.Stitching) && !this.LayerControlViewModel.IsMultiSelect;

            // ImportImage
            this.ImportImageEnabled = LayerGroup.Permissions.HasFlag(LayerPermission.StitchTarget) && licenseManager.IsLicensed(LicensingOption.ImportImages) && !this.LayerControlViewModel.IsMultiSelect;

            // ImportPyramid
            if (this.LayerControlViewModel.Application.PerseusApplicationInfo.IsOfflineViewer)
            {
                // The offline viewer may always import pyramids, with no permission, licence or
                // selection check.
                this.ImportPyramidEnabled = true;
            }
            else
            {
                this.ImportPyramidEnabled = LayerGroup.Permissions.HasFlag(LayerPermission.StitchTarget)
                    && licenseManager.IsLicensed(LicensingOption.ImportImages) && !this.LayerControlViewModel.IsMultiSelect;
            }

            // Copy group
            this.CopyLayerGroupCommand.SetCanExecute(LayerGroup.Permissions.HasFlag(LayerPermission.Copyable) && !this.LayerControlViewModel.IsMultiSelect);

            this.ClearPreviewsCommand.SetCanExecute(!this.LayerControlViewModel.IsMultiSelect && this.LayerControlViewModel.LicenseManager.IsLicensed(LicensingOption.Stitching));

        }

        void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Model changes may arrive off the UI thread, so the update is passed to Asynchronize
            // before touching the bound collection.
            this.Asynchronize(() => LayersCollectionChanged(e));
        }

        private void LayersCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            LayerViewModelBase match;
            if (e.OldItems != null)
            {
                // Removals are matched by layer identity, since view indices are reversed and do
                // not line up with model indices.
                foreach (ILayer layer in e.OldItems)
                {
                    match = Find(layer);
                    if (match != null)
                    {
                        this.Layers.Remove(match);
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (ILayer layer in e.NewItems)
                {
                    var match2 = LayerViewModelBase.FromILayer(this.LayerControlViewModel, layer);
                    if (match2 != null)
                    {
                        //because I am reversing the direction of the layers some duplicates would occur wthout this chunk of logic.
                        // The view is reversed, so the new row goes below every shown row whose layer comes
                        // after it in the model; counting those rows also holds when a layer has no row.
                        var modelIndex = LayerGroup.Layers.IndexOf(layer);
                        var startingIndex = this.Layers.Count(row => LayerGroup.Layers.IndexOf(row.Layer) > modelIndex);
                        this.Layers.Insert(startingIndex, match2);
                    }
                }
            }
        }

        private LayerViewModelBase Find(ILayer layer)
        {
            foreach (LayerViewModelBase iLayer in Layers)
            {
                // Matches with Equals on the underlying layer, so the first view model wrapping an
                // equal layer is returned.
                if (iLayer.Layer.Equals(layer))
                {
                    return iLayer;
                }
            }
            return null;
        }

        #endregion

        #region Bindable Properties
        /// <summary>
        /// Gets the layers that belong to this group.
        /// </summary>
        public ObservableCollection<LayerViewModelBase> Layers
        {
            get;
            private set;
        }

        private bool LayerGroupHasPreviewLayers(LayerGroup group)
        {
            foreach (ILayer layer in group.Layers)
            {
                if (layer is PreviewLayer)
                {
                    return true;
                }

                // Searches nested groups recursively, so a preview layer at any depth counts.
                if (layer is LayerGroup && this.LayerGroupHasPreviewLayers((LayerGroup)layer))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets whether this view model contains any preview layers.
        /// </summary>
        public bool HasPreviewLayers
        {
            // Recomputed on every read by walking the model tree, and no change notice is raised
            // for it.
            get { return this.LayerGroupHasPreviewLayers(this.LayerGroup); }
        }

        /// <summary>
        /// Gets whether the Import Tileset option should be displayed in the UI.
        /// </summary>
        public bool ImportTileSetVisible
        {
            get
            {
                return this.LayerGroup.Permissions.HasFlag(LayerPermission.StitchTarget);
            }
        }
        /// <summary>
        /// Gets or sets if the current layer group is enabled for importing a tileset or not.
        /// When importing a tileset you have the opportunity to stitch the tileset with alignment.
        /// </summary>
        public bool ImportTileSetEnabled
        {
            get
            {
                return importTileSetEnabled;
            }

            private set
            {
                if (importTileSetEnabled != value)
                {
                    importTileSetEnabled = value;
                    this.OnPropertyChanged("ImportTileSetEnabled");
                }
            }
        }
        
        /// <summary>
        /// Gets whether the Import Image option should be displayed in the UI.
        /// </summary>
        public bool ImportImageVisible
        {
            get
            {
                return this.LayerGroup.Permissions.HasFlag(LayerPermission.StitchTarget);
            }
        }

        /// <summary>
        /// Gets or sets if the current layer group is enabled for importing an image or not.
        /// When importing an image you have the opportunity to stitch the image with alignment.
        /// </summary>
        public bool ImportImageEnabled
        {
            get 
            {
                return importImageEnabled;
            }

            private set
            {
                if (importImageEnabled != value)
                {
                    importImageEnabled = value;
                    this.OnPropertyChanged("ImportImageEnabled");
                }
            }
        }

        /// <summary>
        /// Gets whether the Import Imagepyramid option should be displayed in the UI.
        /// </summary>
        public bool ImportPyramidVisible
        {
            get
            {
                return this.LayerGroup.Permissions.HasFlag(LayerPermission.StitchTarget);
            }
        }

        /// <summary>
        /// Gets or sets if the current layer group is enabled for importing an image pyramid or not.
        /// When importing an image pyramid you have the opportunity to stitch the image with alignment.
        /// </summary>
        public bool ImportPyramidEnabled
        {
            get 
            {
                return importPyramidEnabled;
            }

            private set
            {
                if (importPyramidEnabled != value)
                {
                    importPyramidEnabled = value;
                    this.OnPropertyChanged("ImportPyramidEnabled");
                }
            }
        }


        /// <summary>
        /// Gets whether the Align Layer option should be displayed in the UI.
        /// </summary>
        public bool AlignLayerVisible
        {
            get
            {
                return this.LayerGroup.Permissions.HasFlag(LayerPermission.Alignable);
            }
        }
        /// <summary>
        /// Gets or sets if the current layer group is enabled for align layer options.
        /// </summary>
        public bool AlignLayerEnabled
        {
            get
            {
                return alignLayerEnabled;
            }
            set
            {
                if (alignLayerEnabled != value)
                {
                    alignLayerEnabled = value;
                    this.OnPropertyChanged("AlignLayerEnabled");
                }
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Gets the align command.
        /// </summary>
        public ICommand AlignLayerCommand
        {
            get
            {
                if (alignLayerCommand == null)
                {
                    alignLayerCommand = new RelayCommand(param => this.AlignLayer(AlignCommandParameters.Parse((string)param)));
                }
                return alignLayerCommand;
            }
        }

        /// <summary>
        /// Gets the import image command.
        /// </summary>
        public ICommand ImportImageCommand
        {
            get
            {
                if (importImageCommand == null)
                {
                    importImageCommand = new RelayCommand(param => this.ImportImage());
                }
                return importImageCommand;
            }
        }

        /// <summary>
        /// Gets the import pyramid command.
        /// </summary>
        public ICommand ImportPyramidCommand
        {
            get
            {
                if (importPyramidCommand == null)
                {
                    importPyramidCommand = new RelayCommand(param => this.ImportPyramid());
                }
                return importPyramidCommand;
            }
        }

        /// <summary>
        /// Gets the import tileset command.
        /// </summary>
        public ICommand ImportTileSetCommand
        {
            get
            {
                if (importTileSetCommand == null)
                {
                    importTileSetCommand = new RelayCommand(param => this.ImportTileSet());
                }
                return importTileSetCommand;
            }
        }
       
        /// <summary>
        /// Gets whether the Copy Layer Group option should be displayed in the UI.
        /// </summary>
        public bool CopyLayerGroupVisible
        {
            get
            {
                // Visible needs the stitching licence as well as the Copyable flag.
                return this.LayerGroup.Permissions.HasFlag(LayerPermission.Copyable) && this.LayerControlViewModel.LicenseManager.IsLicensed(LicensingOption.Stitching);
            }
        }

        public RelayCommand CopyLayerGroupCommand
        {
            get
            {
                if (copyLayerGroupCommand == null)
                {
                    copyLayerGroupCommand = new RelayCommand(param => this.CopyLayerGroup());
                }
                return copyLayerGroupCommand;
            }
        }

        public RelayCommand ClearPreviewsCommand
        {
            get
            {
                if (clearPreviewsCommand == null)
                {
                    clearPreviewsCommand = new RelayCommand(param => this.ClearPreviews());
                }

                return clearPreviewsCommand;
            } 
        }

        private void ClearPreviews()
        {
            // Walks a snapshot because clearing previews can change Layers while the loop runs.
            foreach (var child in Layers.ToList())
            {
                if (child is PreviewLayerViewModel)
                {
                    ((PreviewLayerViewModel)child).ClearPreview();
                }
                else if (child is LayerGroupViewModel)
                {
                    ((LayerGroupViewModel)child).ClearPreviews();
                }
            }
        }

        private void CopyLayerGroup()
        {
            // If the copy throws, the working dialog is not closed.
            var wd = base.MessageService.ShowWorkingDialog("Please wait", "Copying group...");
            this.LayerControlViewModel.CopyLayerGroup(this.LayerGroup);
            wd.Close();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Import a tileset to a layer group.
        /// <seealso cref="Rendario.Applications.Perseus.ViewModels.LayerControlViewModel.ImportTileSet"/> 
        /// </summary>
        public void ImportTileSet()
        {
            this.LayerControlViewModel.ImportTileSet(this.LayerGroup);
        }

        /// <summary>
        /// Import an image to a layer group.
        /// <seealso cref="Rendario.Applications.Perseus.ViewModels.LayerControlViewModel.ImportImage"/> 
        /// </summary>
        public void ImportImage()
        {
            this.LayerControlViewModel.ImportImage(this.LayerGroup);
        }

        /// <summary>
        /// Import an image pyramid to a layer group.
        /// <seealso cref="Rendario.Applications.Perseus.ViewModels.LayerControlViewModel.ImportPyramid"/> 
        /// </summary>
        public void ImportPyramid()
        {
            this.LayerControlViewModel.ImportPyramid(this.LayerGroup);
        }

        /// <summary>
        /// Align this layer group to the current visible image group.
        /// </summary>
        /// <param name="parameters">How the alignment should happen.</param>
        public void AlignLayer(AlignCommandParameters parameters)
        {
            // Aligns the whole current selection, not only this group.
            this.LayerControlViewModel.AlignSelectedLayers(parameters);
        }

        #endregion
    }

}
