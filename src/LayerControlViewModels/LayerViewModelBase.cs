/*
 * Base view model for one entry in the layer control, wrapping an ILayer. Pass-through properties
 * read and write the layer directly. Every PropertyChanged from the layer is re-raised under the
 * same name so bindings update, and a Permissions change also re-runs Refresh. Refresh recomputes
 * the drag, drop and move flags by asking the owning LayerControlViewModel, which also carries out
 * every command. Each entry owns a JobTasksViewModel fixed to its layer, and FromILayer picks the
 * subclass for a given layer type.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using Rendario.Applications.Perseus.Base.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Plugin.Services;
    using Rendario.Applications.Perseus.Project;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    public abstract class LayerViewModelBase : ViewModelBase
    {
        /// <summary>
        /// This field is resolved lazily by MessageService and cached here.
        /// </summary>
        private IMessageService messageService;
        private bool isCurrent;
        private bool validDropTarget;
        private bool validDragSource;
        private bool moveToFrontEnabled;
        private bool moveDownEnabled;
        private bool moveUpEnabled;
        private bool moveToBackEnabled;
        private bool centerViewEnabled;
        private bool rotateToEnabled;
        private bool canBeAligned;
        private bool splitChannelsEnabled;
        private string imageIconSource;
        private bool mMouseOverTopHalf;
        private bool mMouseOverBottomHalf;
        private bool mMouseOverMiddle;
        private ICommand moveToFrontCommand;
        private ICommand moveDownCommand;
        private ICommand moveUpCommand;
        private ICommand moveToBackCommand;
        private ICommand fineAlignCommand;
        private ICommand centerViewCommand;
        private RelayCommand rotateToCommand;
        private RelayCommand splitChannelsCommand;

        protected LayerViewModelBase(LayerControlViewModel layerControlViewModel, ILayer layer)
        {
            // LayerControlViewModel and Layer are assigned first because the subscription, the
            // JobTasksViewModel and SetLayerIcon all read them.
            this.LayerControlViewModel = layerControlViewModel;
            this.Layer = layer;

            layer.PropertyChanged += new PropertyChangedEventHandler(layer_PropertyChanged);
            // The fixed-layer constructor is used, so this task list does not follow the selection
            // service's current layer.
            this.JobTasksViewModel = new JobTasksViewModel(this.LayerControlViewModel.Application, this.Layer);

            // SetLayerIcon calls the virtual GetDefaultLayerIcon, so a subclass override runs
            // here, before that subclass's own constructor body.
            SetLayerIcon();
        }

        /// <summary>
        /// An icon provider plugin gets the first say, and the layer's default icon is used when
        /// there is no provider or the provider returns null for this layer.
        /// </summary>
        protected void SetLayerIcon()
        {
            ILayerIconProvider provider = this.LayerControlViewModel.Application.PluginContainer.GetService<ILayerIconProvider>();
            if (provider != null)
            {
                // The provider receives an adapter created from the layer, not the layer itself.
                string resource = provider.GetIconResourceString(this.Layer.CreateAdapter());
                if (resource != null)
                {
                    this.ImageIconSource = resource;
                    return;
                }
            }
            this.ImageIconSource = GetDefaultLayerIcon(this.Layer);
        }

        /// <summary>
        /// Overrides return the resource path for their layer type. Because this runs from the base
        /// constructor, an override must not read fields that its own class sets in its
        /// constructor.
        /// </summary>
        protected virtual string GetDefaultLayerIcon(ILayer layer)
        {
            return "";
        }

        /// <summary>
        /// Refresh can be called repeatedly because each setter notifies only when its value
        /// actually changes.
        /// </summary>
        public virtual void Refresh()
        {
            // Dragging needs the Moveable permission and accepting a drop needs the Parent
            // permission. Both also need IsLicensed, which subclasses can override to require
            // another option.
            this.ValidDragSource = Layer.Permissions.HasFlag(LayerPermission.Moveable) && IsLicensed(LayerControlViewModel.LicenseManager);
            this.ValidDropTarget = Layer.Permissions.HasFlag(LayerPermission.Parent) && IsLicensed(LayerControlViewModel.LicenseManager);
            // Each move flag is decided by the control for this entry, which passes itself.
            this.MoveUpEnabled = LayerControlViewModel.CanMoveUp(this);
            this.MoveDownEnabled = LayerControlViewModel.CanMoveDown(this);
            this.MoveToBackEnabled = LayerControlViewModel.CanMoveToBack(this);
            this.MoveToFrontEnabled = LayerControlViewModel.CanMoveToFront(this);
            // Centering and rotating act on a single layer, so both are off while several layers
            // are selected.
            this.CenterViewEnabled = !LayerControlViewModel.IsMultiSelect;
            this.RotateToEnabled = !LayerControlViewModel.IsMultiSelect;
            // CanSplitChannels takes no argument, so this flag does not depend on this entry's
            // layer.
            this.SplitChannelsEnabled = this.LayerControlViewModel.CanSplitChannels();
        }

        public IMessageService MessageService
        {
            get
            {
                // A null result is not cached, so the lookup repeats on the next get.
                if (messageService == null)
                {
                    messageService = this.LayerControlViewModel.Application.ServiceContainer.GetService<IMessageService>();
                }
                return messageService;
            }
        }

        public virtual bool IsLicensed(ILicenseManager licenseManager)
        {
            // This is the default licence check; subclasses override it to require a different
            // option.
            return licenseManager.IsLicensed(LicensingOption.Perseus);
        }

        private void layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwarding every name lets pass-through properties such as DisplayName, Visible,
            // IsExpanded and IsSelected notify, since they raise nothing of their own.
            OnPropertyChanged(e.PropertyName);
            // permissions might change due to selection state of the layer (ex: Title layer)
            if (e.PropertyName.Equals("Permissions"))
                Refresh();
        }

        public LayerControlViewModel LayerControlViewModel { get; private set; }

        public ILayer Layer { get; private set; }

        public string DisplayName
        {
            // The name is read from the layer on each get, and bindings learn of a change only
            // through the forwarded DisplayName notification.
            get { return this.Layer.DisplayName; }
        }

        public bool Visible
        {
            get { return this.Layer.Visible; }
            // There is no notification here; the view updates only when the layer raises Visible
            // and layer_PropertyChanged forwards it.
            set { this.Layer.Visible = value; }
        }

        public bool IsExpanded
        {
            get { return this.Layer.IsExpanded; }
            // MoveLayer also sets this after moving another layer relative to this one.
            set { this.Layer.IsExpanded = value; }
        }

        public bool IsSelected
        {
            get { return this.Layer.IsSelected; }
            // This writes straight to the layer, and the notification comes back through
            // layer_PropertyChanged if the layer raises IsSelected.
            set { this.Layer.IsSelected = value; }
        }

        public bool IsCurrent
        {
            get { return isCurrent; }
            set
            {
                // Unlike the flag setters, IsCurrent notifies on every assignment, even when the
                // value is unchanged; the three mouse-over properties behave the same way.
                isCurrent = value;
                OnPropertyChanged("IsCurrent");
            }
        }

        /// <summary>
        /// The first matching type test wins, so a new layer type must be checked before any type
        /// it derives from. A layer that matches none of the types, including null, gives
        /// NotSupportedException.
        /// </summary>
        public static LayerViewModelBase FromILayer(LayerControlViewModel layerControlViewModel, ILayer layer)
        {
            // This precedence is only due to the current hierarchy of these classes.
            if (layer is HolderFiducialLayer)
                return new HolderFiducialLayerViewModel(layerControlViewModel, layer as HolderFiducialLayer);

            else if (layer is PreviewLayer)
                return new PreviewLayerViewModel(layerControlViewModel, layer as PreviewLayer);

            else if (layer is LayerGroup)
                return new LayerGroupViewModel(layerControlViewModel, layer as LayerGroup);

            else if (layer is TileLayer)
                return new TileLayerViewModel(layerControlViewModel, layer as TileLayer);

            else if (layer is ImagePyramidLayer)
                return new ImagePyramidLayerViewModel(layerControlViewModel, layer as ImagePyramidLayer);

            else if (layer is ImageLayer)
                return new ImageLayerViewModel(layerControlViewModel, layer as ImageLayer);

            else if (layer is LargeImageLayer)
                return new LargeImageLayerViewModel(layerControlViewModel, layer as LargeImageLayer);

            else if (layer is AnnotationLayer)
                return new AnnotationLayerViewModel(layerControlViewModel, layer as AnnotationLayer);

            else if (layer is HolderOutlineLayer)
                return new HolderOutlineLayerViewModel(layerControlViewModel, layer as HolderOutlineLayer);

            else
                throw new NotSupportedException("ILayer type unknown by LayerViewModelBase");
        }

        public bool ValidDropTarget
        {
            get { return validDropTarget; }
            set
            {
                // From here on, each flag setter notifies only on an actual change, which lets
                // Refresh reassign all of them without redundant notifications.
                if (validDropTarget != value)
                {
                    validDropTarget = value;
                    OnPropertyChanged("ValidDropTarget");
                }
            }
        }

        public bool ValidDragSource
        {
            get { return validDragSource; }
            set
            {
                if (validDragSource != value)
                {
                    validDragSource = value;
                    OnPropertyChanged("ValidDragSource");
                }
            }
        }

        public bool MoveToFrontEnabled
        {
            get { return moveToFrontEnabled; }
            set
            {
                if (moveToFrontEnabled != value)
                {
                    moveToFrontEnabled = value;
                    OnPropertyChanged("MoveToFrontEnabled");
                }
            }
        }

        public bool MoveDownEnabled
        {
            get { return moveDownEnabled; }
            set
            {
                if (moveDownEnabled != value)
                {
                    moveDownEnabled = value;
                    OnPropertyChanged("MoveDownEnabled");
                }
            }
        }

        public bool MoveUpEnabled
        {
            get { return moveUpEnabled; }
            set
            {
                if (moveUpEnabled != value)
                {
                    moveUpEnabled = value;
                    OnPropertyChanged("MoveUpEnabled");
                }
            }
        }

        public bool MoveToBackEnabled
        {
            get { return moveToBackEnabled; }
            set
            {
                if (moveToBackEnabled != value)
                {
                    moveToBackEnabled = value;
                    OnPropertyChanged("MoveToBackEnabled");
                }
            }
        }

        public bool CenterViewEnabled
        {
            get { return centerViewEnabled; }
            set
            {
                if (centerViewEnabled != value)
                {
                    centerViewEnabled = value;
                    OnPropertyChanged("CenterViewEnabled");
                }
            }
        }

        public bool RotateToEnabled
        {
            get { return rotateToEnabled; }
            set
            {
                if (rotateToEnabled != value)
                {
                    rotateToEnabled = value;
                    OnPropertyChanged("RotateToEnabled");
                }
            }
        }

        public bool CanBeAligned
        {
            get { return canBeAligned; }
            // CanBeAligned is set only by subclasses and raises no change notification.
            protected set { canBeAligned = value; }
        }

        public bool SplitChannelsEnabled
        {
            get
            {
                return this.splitChannelsEnabled;
            }
            set
            {
                if (splitChannelsEnabled != value)
                {
                    splitChannelsEnabled = value;
                    OnPropertyChanged("SplitChannelsEnabled");
                }
            }
        }

        #region Icons

        /// <summary>
        /// Gets or sets a path or image source string for the icon displayed with the layer in the layer control
        /// </summary>
        public string ImageIconSource
        {
            get { return imageIconSource; }
            set
            {
                if (imageIconSource != value)
                {
                    imageIconSource = value;
                    OnPropertyChanged("ImageIconSource"); ;
                }
            }
        }

        #endregion

        #region Mouse and focus Properties

        /// <summary>
        /// Is Mouse over the Top half of a Layer
        /// </summary>
        public bool MouseOverTopHalf
        {
            get { return mMouseOverTopHalf; }
            set
            {
                mMouseOverTopHalf = value;
                OnPropertyChanged("MouseOverTopHalf");
            }
        }

        /// <summary>
        /// Is Mouse over the Bottom half of a Layer
        /// </summary>
        public bool MouseOverBottomHalf
        {
            get { return mMouseOverBottomHalf; }
            set
            {
                mMouseOverBottomHalf = value;
                OnPropertyChanged("MouseOverBottomHalf");
            }
        }

        /// <summary>
        /// Is Mouse over the Middle of a Layer
        /// </summary>
        public bool MouseOverMiddle
        {
            get { return mMouseOverMiddle; }
            set
            {
                mMouseOverMiddle = value;
                OnPropertyChanged("MouseOverMiddle");
            }
        }

        #endregion

        #region Tasks

        /// <summary>
        ///     Bindable property to get the JobTasks
        /// </summary>
        public JobTasksViewModel JobTasksViewModel { get; private set; }
        #endregion

        #region Commands

        /// <summary>
        /// Gets the ExportToProjectCommand.
        /// </summary>
        public RelayCommand ExportToProjectCommand { get { return LayerControlViewModel.ExportToProjectCommand; } }

        /// <summary>
        /// The command is created on first access and cached. Its parameter is ignored, and the
        /// action goes to LayerControlViewModel with this entry's layer; the other move commands
        /// work the same way.
        /// </summary>
        public ICommand MoveToFrontCommand
        {
            get
            {
                if (moveToFrontCommand == null)
                {
                    moveToFrontCommand = new RelayCommand((param) => MoveToFront());
                }
                return moveToFrontCommand;
            }
        }

        public ICommand MoveDownCommand
        {
            get
            {
                if (moveDownCommand == null)
                {
                    moveDownCommand = new RelayCommand((param) => MoveDown());
                }
                return moveDownCommand;
            }
        }

        public ICommand MoveUpCommand
        {
            get
            {
                if (moveUpCommand == null)
                {
                    moveUpCommand = new RelayCommand((param) => MoveUp());
                }
                return moveUpCommand;
            }
        }

        public ICommand MoveToBackCommand
        {
            get
            {
                if (moveToBackCommand == null)
                {
                    moveToBackCommand = new RelayCommand((param) => MoveToBack());
                }
                return moveToBackCommand;
            }
        }

        public ICommand FineAlignCommand
        {
            get
            {
                if (fineAlignCommand == null)
                {
                    // This acts on the control's selected layers, not on this entry alone.
                    fineAlignCommand = new RelayCommand(param => LayerControlViewModel.FineAlignSelectedLayers());
                }
                return fineAlignCommand;
            }
        }

        /// <summary>
        /// Each move method hands this entry's layer to the control, which performs the move.
        /// </summary>
        public void MoveToBack()
        {
            LayerControlViewModel.MoveToBack(Layer);
        }

        public void MoveUp()
        {
            LayerControlViewModel.MoveUp(Layer);
        }

        public void MoveDown()
        {
            LayerControlViewModel.MoveDown(Layer);
        }

        public void MoveToFront()
        {
            LayerControlViewModel.MoveToFront(Layer);
        }

        public void MoveLayer(LayerViewModelBase layerViewModel)
        {
            // The given entry's layer is passed first as the one being moved, with this layer
            // second; this layer is then expanded.
            LayerControlViewModel.MoveTo(layerViewModel.Layer, Layer);
            IsExpanded = true;
        }

        public void MoveToAboveLayer(LayerViewModelBase layerViewModel)
        {
            // The final true selects the above placement, and MoveToBelowLayer passes false for
            // the same call.
            LayerControlViewModel.MoveLayerTo(Layer, layerViewModel.Layer, true);
        }

        public void MoveToBelowLayer(LayerViewModelBase layerViewModel)
        {
            LayerControlViewModel.MoveLayerTo(Layer, layerViewModel.Layer, false);
        }

        public ICommand CenterViewCommand
        {
            get
            {
                if (centerViewCommand == null)
                {
                    centerViewCommand = new RelayCommand((param) => CenterView());
                }
                return centerViewCommand;
            }
        }

        /// <summary>
        ///		Centers the view on a layer.
        /// </summary>
        private void CenterView()
        {
            // A layer that is not an IVisibleLayer is ignored without any feedback.
            if (Layer is IVisibleLayer)
            {
                LayerControlViewModel.CenterViewOnLayer((IVisibleLayer)Layer);
            }
        }

        /// <summary>
        /// This command is exposed as RelayCommand rather than ICommand, unlike the move commands.
        /// </summary>
        public RelayCommand RotateToCommand
        {
            get
            {
                if (rotateToCommand == null)
                {
                    rotateToCommand = new RelayCommand(param => RotateToLayer());
                }
                return rotateToCommand;
            }
        }

        /// <summary>
        ///		Centers the view on a layer and rotates the holder to that layer.
        /// </summary>
        public void RotateToLayer()
        {
            // Non-visible layers are ignored here, as in CenterView.
            if (Layer is IVisibleLayer)
            {
                LayerControlViewModel.RotateToLayer((IVisibleLayer)Layer);
            }
        }


        public RelayCommand SplitChannelsCommand
        {
            get
            {
                if (splitChannelsCommand == null)
                {
                    // Splitting is driven from the control's state rather than this entry's layer,
                    // and SplitChannelsEnabled is refreshed from the same control.
                    splitChannelsCommand = new RelayCommand(param => LayerControlViewModel.SplitChannels());
                }
                return splitChannelsCommand;
            }
        }
        #endregion
    }
}
