/*
 * Presents one tile layer in the layer control and keeps that presentation in step with the
 * project. The constructor subscribes to project watcher changes for the layer, to template add,
 * remove and change events of the tile layer manager, and to job task state, then runs Refresh and
 * UpdateProgress. Refresh recomputes every enable flag from licensing, layer permissions,
 * multi-selection, layer locks and stitch jobs. The commands mostly hand the work to the owning
 * LayerControlViewModel or the tile layer manager. The template menu list is built lazily and
 * thrown away whenever the manager reports a template change, so the next read rebuilds it.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Input;

    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Services;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Logging;
    using Rendario.Applications.Perseus.Base.Interfaces;
    using ITileLayerManager = Rendario.Applications.Perseus.Interfaces.ITileLayerManager;

    public class TileLayerViewModel : VisibleLayerViewModel
    {
        #region Private Fields

        /// <summary>
        /// This handler raises JobTaskStateChanged for all layers. BackgroundTaskStatusChange
        /// filters the events by this layer's Guid to drive CurrentlyProcessing.
        /// </summary>
        private IJobTaskServiceHandler jobServiceHandler;

        /// <summary>
        /// This handler is used only after a copy, to select the newly created layer.
        /// </summary>
        private ISelectionServiceHandler selectionServiceHandler;

        /// <summary>
        /// The worker exists only while a reset runs, and RunWorkerCompleted sets it back to null.
        /// </summary>
        private BackgroundWorker resetWorker;

        /// <summary>
        /// The dialog is opened before the reset worker starts and closed in RunWorkerCompleted,
        /// whether or not the reset threw.
        /// </summary>
        private IWorkingDialog resetWorkDialog;

        private bool isTimeSeries;

        private bool acquisitionProgressVisible;

        private double acquisitionProgress;

        private bool currentlyProcessing;

        private bool completedVisible;

        private ICommand clearAlignmentCommand;
        /// <summary>
        /// Like the other enable flags below, this value is recomputed in Refresh and is not
        /// updated on its own.
        /// </summary>
        private bool canClearAlignment;

        private ICommand fallbackAlignmentTo2PointCommand;
        private bool canFallbackAlignmentTo2Point;

        private bool deleteEnabled;

        private bool resetTileSetEnabled;

        private bool canAlign;

        private bool showGridLinesEnabled;

        private bool createMIPEnabled;

        private bool copyTileSetEnabled;

        private bool exportTileSetEnabled;

        private bool squareUpEnabled;

        private ICommand alignCommand;

        private ICommand deleteCommand;

        private ICommand copyTileSetCommand;

        private ICommand exportTileSetCommand;

        private ICommand resetTileSetCommand;

        private ICommand squareUpTileSetCommand;

        /// <summary>
        /// A null list means the menu must be rebuilt. The TemplateItems getter builds it on
        /// demand, and ClearTemplateItems sets it back to null.
        /// </summary>
        private List<TemplateMenuItem> templateItems;

        private ICommand saveToDefaultTemplateCommand;

        #endregion Private Fields

        #region Constructors

        public TileLayerViewModel(LayerControlViewModel layerControlViewModel, TileLayer layer)
            : base(layerControlViewModel, layer)

        {
            // These subscriptions are made on shared application objects, so they keep this view
            // model reachable from them.
            layerControlViewModel.Application.ProjectWatcher.TileChanged += ProjectWatcher_TileChanged;
            layerControlViewModel.Application.ProjectWatcher.TileLayerChanged += ProjectWatcher_TileLayerChanged;
            layerControlViewModel.Application.TileLayerManager.TemplateAdded += TileLayerManager_TemplateAdded;
            layerControlViewModel.Application.TileLayerManager.TemplateRemoved += TileLayerManager_TemplateRemoved;
            layerControlViewModel.Application.TileLayerManager.TemplatesChanged += TileLayerManager_TemplatesChanged;

            // TileLayer must be assigned before the steps below, because IsTimeSeries, Refresh and
            // UpdateProgress all read it.
            TileLayer = layer;
            jobServiceHandler =
                layerControlViewModel.Application.ServiceContainer.GetService<IJobTaskServiceHandler>();

            // The handler is attached before the first Refresh, so task state reports that arrive
            // after this point are not missed.
            jobServiceHandler.JobTaskStateChanged += BackgroundTaskStatusChange;

            selectionServiceHandler =
                layerControlViewModel.Application.ServiceContainer.GetService<ISelectionServiceHandler>();

            // Tile layers are always aligned (on a per-tile basis).
            this.CanBeAligned = true;

            // needs to be know for MIP button display
            this.IsTimeSeries = this.TileLayer.TimeFrames > 1;

            // Initialize progress
            this.AcquisitionProgressVisible = true;

            // Update the permissions
            this.Refresh();
            // UpdateProgress recomputes AcquisitionProgressVisible from the layer's progress. The
            // true set above therefore survives only if acquisition is not yet complete.
            this.UpdateProgress();
        }

        private void BackgroundTaskStatusChange(object sender, JobTasksStateChangedEventArgs args)
        {
            // Job task events for other layers are ignored, because the comparison is by the
            // layer's Guid.
            if (args.LayerGuid == this.TileLayer.Guid)
            {
                // The CurrentlyProcessing setter has no equality check, so every matching event
                // raises a change notification.
                this.CurrentlyProcessing = args.TasksRunning;
            }
        }

        void TileLayerManager_TemplatesChanged(object sender, EventArgs e)
        {
            // Any change to the templates discards the cached menu. This includes a template being
            // added or removed, and all three handlers take this same path.
            this.ClearTemplateItems();
        }

        void TileLayerManager_TemplateRemoved(object sender, EventArgs<TileSetTemplate> e)
        {
            this.ClearTemplateItems();
        }

        void TileLayerManager_TemplateAdded(object sender, EventArgs<TileSetTemplate> e)
        {
            this.ClearTemplateItems();
        }

        #endregion Constructors

        #region Protected Methods

        /// <summary>
        /// Gets the default layer icon.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns>System.String.</returns>
        protected override string GetDefaultLayerIcon(ILayer layer)
        {
            // The cast throws InvalidCastException if the layer passed in is not a TileLayer.
            var tileLayer = (TileLayer)layer;
            // The icon depends on two tests: more than one plane, and more than one channel
            // definition. For example, 5 planes with 2 channels gives the multi-stack icon, and 5
            // planes with 1 channel gives the stack icon. One plane with 3 channels gives the
            // multi icon, and one plane with 1 channel falls through to the plain tile layer icon.
            if (tileLayer.Planes > 1)
            {
                if (tileLayer.ChannelDefinitions.Count > 1)
                {
                    return "/Rendario.Applications.Perseus.Views;component/Images/TileLayerMultiStackIcon.png";
                }
                else
                {
                    return "/Rendario.Applications.Perseus.Views;component/Images/TileLayerStackIcon.png";
                }
            }
            else
            {
                if (tileLayer.ChannelDefinitions.Count > 1)
                {
                    return "/Rendario.Applications.Perseus.Views;component/Images/TileLayerMultiIcon.png";
                }
            }

            return "/Rendario.Applications.Perseus.Views;component/Images/TileLayerIcon.png";
        }

        #endregion Protected Methods

        #region Event Handlers

        private void ProjectWatcher_TileLayerChanged(object sender, TileLayerChangedEventArgs e)
        {
            // Only changes to this exact layer object are handled, because the comparison is by
            // reference.
            if (e.TileLayer == this.TileLayer)
            {
                if (e.PropertyChangedEventArgs.PropertyName == "HasAcquiredTiles")
                {
                    this.UpdateProgress();
                }
                else if (e.PropertyChangedEventArgs.PropertyName == "Planes")
                {
                    // Planes is a pass-through property of this view model, so the layer's change
                    // is forwarded under the same name for bindings. The icon is also reselected,
                    // because it depends on the plane count.
                    this.OnPropertyChanged("Planes");
                    this.SetLayerIcon();
                }
                else if (e.PropertyChangedEventArgs.PropertyName == "Channels")
                {
                    this.SetLayerIcon();
                }
                else if (e.PropertyChangedEventArgs.PropertyName == "ChannelDefinitions")
                {
                    // The Channels property reads ChannelDefinitions.Count, so a change to the
                    // definitions is announced as a change to Channels.
                    this.SetLayerIcon();
                    this.OnPropertyChanged("Channels");
                }
                else if (e.PropertyChangedEventArgs.PropertyName.Equals("TimeFrames"))
                {
                    // A layer counts as a time series only with more than one time frame. For
                    // example, 1 frame gives false and 2 frames give true.
                    this.IsTimeSeries = this.TileLayer.TimeFrames > 1;
                }
                else if (e.PropertyChangedEventArgs.PropertyName.Equals("AcquisitionProgress"))
                {
                    // Acquisition and registration progress both feed CompletedVisible, so each of
                    // them recomputes all three progress properties.
                    this.UpdateProgress();
                }
                else if (e.PropertyChangedEventArgs.PropertyName.Equals("RegistrationProgress"))
                {
                    this.UpdateProgress();
                }
            }
        }

        private void ProjectWatcher_TileChanged(object sender, TileChangedEventArgs e)
        {
        }

        #endregion Event Handlers

        #region Public Properties

        /// <summary>
        /// The layer is assigned once in the constructor and never replaced, so every handler can
        /// compare against it.
        /// </summary>
        public TileLayer TileLayer
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is time series.
        /// </summary>
        /// <value><c>true</c> if this instance is time series; otherwise, <c>false</c>.</value>
        public bool IsTimeSeries
        {
            get { return this.isTimeSeries; }
            set
            {
                if (this.isTimeSeries != value)
                {
                    this.isTimeSeries = value;
                    this.OnPropertyChanged("IsTimeSeries");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [acquisition progress visible].
        /// </summary>
        /// <value><c>true</c> if [acquisition progress visible]; otherwise, <c>false</c>.</value>
        public bool AcquisitionProgressVisible
        {
            get { return this.acquisitionProgressVisible; }
            private set
            {
                if (this.acquisitionProgressVisible != value)
                {
                    this.acquisitionProgressVisible = value;
                    this.OnPropertyChanged("AcquisitionProgressVisible");
                }
            }
        }

        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <value>The progress.</value>
        public double AcquisitionProgress
        {
            get { return this.acquisitionProgress; }
            private set
            {
                if (this.acquisitionProgress != value)
                {
                    this.acquisitionProgress = value;
                    this.OnPropertyChanged("AcquisitionProgress");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [currently processing].
        /// </summary>
        /// <value><c>true</c> if [currently processing]; otherwise, <c>false</c>.</value>
        public bool CurrentlyProcessing
        {
            get { return this.currentlyProcessing; }
            set
            {
                // Unlike the other setters, this one raises PropertyChanged even when the value is
                // unchanged.
                this.currentlyProcessing = value;
                this.OnPropertyChanged("CurrentlyProcessing");
            }
        }

        /// <summary>
        /// Gets a value indicating whether [completed visible].
        /// </summary>
        /// <value><c>true</c> if [completed visible]; otherwise, <c>false</c>.</value>
        public bool CompletedVisible
        {
            get { return this.completedVisible; }
            set
            {
                if (this.completedVisible != value)
                {
                    this.completedVisible = value;
                    this.OnPropertyChanged("CompletedVisible");
                }
            }
        }

        #endregion Public Properties

        #region Private Methods

        private void UpdateProgress()
        {
            // Progress is treated as a fraction, with exactly 1 meaning complete. The tests below
            // use exact equality with 1.
            this.AcquisitionProgress = this.TileLayer.AcquisitionProgress;

            // For example, with acquisition at 0.4 the bar is shown and completion is hidden. With
            // acquisition at 1 and registration at 0.7, the bar is hidden and completion is still
            // hidden. With both at 1, completion is shown.
            this.AcquisitionProgressVisible = this.AcquisitionProgress != 1;
            this.CompletedVisible = (this.AcquisitionProgress == 1) && (this.TileLayer.RegistrationProgress == 1);
        }

        #endregion Private Methods

        #region Commands

        #region ClearAlignment

        public ICommand ClearAlignmentCommand
        {
            get
            {
                // The command is created on first access and reused after that. The same lazy
                // pattern is used by the other command properties.
                if (this.clearAlignmentCommand == null)
                {
                    this.clearAlignmentCommand = new RelayCommand((param) => this.ClearAlignment());
                }
                return clearAlignmentCommand;
            }
        }

        public bool CanClearAlignment
        {
            get
            {
                return canClearAlignment;
            }
            set
            {
                if (canClearAlignment != value)
                {
                    canClearAlignment = value;
                    OnPropertyChanged("CanClearAlignment");
                }
            }
        }

        private void ClearAlignment()
        {
            // This empties the layer's transform history. CanClearAlignment requires a non-empty
            // history, but it is only recomputed when Refresh runs.
            this.TileLayer.TransformHistory.Clear();
        }

        #endregion ClearAlignment

        #region FallbackAlignmentTo2Point

        public ICommand FallbackAlignmentTo2PointCommand
        {
            get
            {
                if (this.fallbackAlignmentTo2PointCommand == null)
                {
                    this.fallbackAlignmentTo2PointCommand = new RelayCommand((param) => this.FallbackAlignmentTo2Point());
                }
                return fallbackAlignmentTo2PointCommand;
            }
        }

        public bool CanFallbackAlignmentTo2Point
        {
            get
            {
                return canFallbackAlignmentTo2Point;
            }
            set
            {
                if (canFallbackAlignmentTo2Point != value)
                {
                    canFallbackAlignmentTo2Point = value;
                    OnPropertyChanged("CanFallbackAlignmentTo2Point");
                }
            }
        }

        private void FallbackAlignmentTo2Point()
        {
            // This calls the shared alignment utility on this layer alone, not on the whole
            // selection.
            Utility.Alignment.FallbackTileLayerAlignmentTo2Point(TileLayer);
        }

        #endregion FallbackAlignmentTo2Point

        #region DeleteEnabled

        public bool DeleteEnabled
        {
            get
            {
                return deleteEnabled;
            }
            set
            {
                if (deleteEnabled != value)
                {
                    deleteEnabled = value;
                    OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        #endregion DeleteEnabled

        #region ResetTileSetEnabled

        public bool ResetTileSetEnabled
        {
            get
            {
                return resetTileSetEnabled;
            }
            set
            {
                if (resetTileSetEnabled != value)
                {
                    resetTileSetEnabled = value;
                    OnPropertyChanged("ResetTileSetEnabled");
                }
            }
        }

        #endregion ResetTileSetEnabled

        #region CanAlign

        public bool CanAlign
        {
            get
            {
                return canAlign;
            }
            private set
            {
                if (canAlign != value)
                {
                    canAlign = value;
                    OnPropertyChanged("CanAlign");
                }
            }
        }

        #endregion CanAlign

        #region ShowGridLinesEnabled

        public bool ShowGridLinesEnabled
        {
            get
            {
                return showGridLinesEnabled;
            }
            private set
            {
                if (showGridLinesEnabled != value)
                {
                    showGridLinesEnabled = value;
                    OnPropertyChanged("ShowGridLinesEnabled");
                }
            }
        }

        #endregion ShowGridLinesEnabled

        #region ShowGridLines

        public bool ShowGridLines
        {
            get
            {
                // The value lives on the TileLayer, not in a field, so the setter writes straight
                // through to the layer.
                return this.TileLayer.ShowGridLines;
            }
            set
            {
                if (this.TileLayer.ShowGridLines != value)
                {
                    this.TileLayer.ShowGridLines = value;
                    this.OnPropertyChanged("ShowGridLines");
                }
            }
        }

        #endregion ShowGridLines

        #region CreateMIPEnabled

        public bool CreateMIPEnabled
        {
            get
            {
                return createMIPEnabled;
            }
            set
            {
                if (createMIPEnabled != value)
                {
                    createMIPEnabled = value;
                    OnPropertyChanged("CreateMIPEnabled");
                }
            }
        }

        #endregion CreateMIPEnabled

        #region CopyTileSetEnabled

        public bool CopyTileSetEnabled
        {
            get
            {
                return copyTileSetEnabled;
            }
            private set
            {
                if (copyTileSetEnabled != value)
                {
                    copyTileSetEnabled = value;
                    OnPropertyChanged("CopyTileSetEnabled");
                }
            }
        }

        #endregion CopyTileSetEnabled

        #region ExportTileSetEnabled

        public bool ExportTileSetEnabled
        {
            get
            {
                return exportTileSetEnabled;
            }
            private set
            {
                if (exportTileSetEnabled != value)
                {
                    exportTileSetEnabled = value;
                    OnPropertyChanged("ExportTileSetEnabled");
                }
            }
        }

        #endregion ExportTileSetEnabled

        #region SquareUpEnabled

        public bool SquareUpEnabled
        {
            get
            {
                return squareUpEnabled;
            }
            set
            {
                if (squareUpEnabled != value)
                {
                    squareUpEnabled = value;
                    OnPropertyChanged("SquareUpEnabled");
                }
            }
        }

        #endregion SquareUpEnabled

        #region Refresh

        /// <summary>
        /// Updates the permissions.
        /// </summary>
        public override void Refresh()
        {
            // Refresh baseclass (VisibleLayerViewModel) first
            base.Refresh();

            // Refresh this class:
            var layerLockService = LayerControlViewModel.Application.ServiceContainer.GetService<ILayerLockService>();

            // Reset is offered only when all of these hold. The ExternalCameraControl option is
            // licensed, the layer is not a MIP layer, exactly one layer is selected, the layer is
            // not locked for EditLayerName, and the layer is not part of a stitch job.
            this.ResetTileSetEnabled = this.LayerControlViewModel.LicenseManager.IsLicensed(LicensingOption.ExternalCameraControl) &&
                !this.TileLayer.IsMIPLayer && !this.LayerControlViewModel.IsMultiSelect &&
                !layerLockService[this.TileLayer.Guid].IsLockedFor(LayerPermission.EditLayerName) &&
                !this.LayerControlViewModel.IsLayerInStitchJob(this);

            // The decision on whether squaring up is possible is left to the owning
            // LayerControlViewModel.
            this.SquareUpEnabled = this.LayerControlViewModel.CanSquareUp(this.TileLayer);

            // The SetAlignmentFromMainView permission gates all three alignment flags below.
            // Falling back to 2-point alignment needs only this permission. Align also needs the
            // control-wide AlignEnabled, and Clear additionally needs at least one transform in
            // the history.
            bool canEdit = this.TileLayer.Permissions.HasFlag(LayerPermission.SetAlignmentFromMainView);
            this.CanClearAlignment = this.LayerControlViewModel.AlignEnabled && canEdit && (this.TileLayer.TransformHistory.Count > 0);
            this.CanFallbackAlignmentTo2Point = canEdit;
            this.CanAlign = canEdit && this.LayerControlViewModel.AlignEnabled;
            // Copying needs the same license as reset, a single selection and the CopyData
            // permission. Export needs a single selection and the ExportData permission.
            this.CopyTileSetEnabled = this.LayerControlViewModel.LicenseManager.IsLicensed(LicensingOption.ExternalCameraControl) &&
                !this.LayerControlViewModel.IsMultiSelect && this.TileLayer.Permissions.HasFlag(LayerPermission.CopyData);
            this.ExportTileSetEnabled = !this.LayerControlViewModel.IsMultiSelect && this.TileLayer.Permissions.HasFlag(LayerPermission.ExportData);
            this.ShowGridLinesEnabled = !this.LayerControlViewModel.IsMultiSelect;
            // Delete depends on the EditLayerName permission, not on a separate delete permission,
            // together with the control-wide RemoveEnabled.
            this.DeleteEnabled = this.LayerControlViewModel.RemoveEnabled && this.TileLayer.Permissions.HasFlag(LayerPermission.EditLayerName);
            this.CreateMIPEnabled = !this.LayerControlViewModel.IsMultiSelect;
        }
        #endregion Refresh

        #region Align

        public ICommand AlignCommand
        {
            get
            {
                if (this.alignCommand == null)
                {
                    // The command parameter is cast to string, so a parameter of any other type
                    // throws InvalidCastException before Parse is reached.
                    this.alignCommand = new RelayCommand((param) => this.Align(AlignCommandParameters.Parse((string)param)));
                }
                return alignCommand;
            }
        }

        public void Align(AlignCommandParameters parameters)
        {
            // This acts on every selected layer through the owning control, not only on this
            // layer.
            LayerControlViewModel.AlignSelectedLayers(parameters);
        }

        #endregion Align

        #region Delete

        public ICommand DeleteCommand
        {
            get
            {
                if (this.deleteCommand == null)
                {
                    this.deleteCommand = new RelayCommand((param) => this.Delete());
                }
                return deleteCommand;
            }
        }

        public void Delete()
        {
            // Like Align, this removes every selected layer, not just this one.
            LayerControlViewModel.RemoveSelectedLayers();
        }

        #endregion Delete

        #region ResetTileSet

        public ICommand ResetTileSetCommand
        {
            get
            {
                if (resetTileSetCommand == null)
                {
                    resetTileSetCommand = new RelayCommand((param) => ResetTileSet());
                }

                return resetTileSetCommand;
            }
        }

        public void ResetTileSet()
        {
            // Nothing happens unless the user confirms with Ok. Cancelling leaves the tiles
            // untouched.
            if (this.ShowMessage("Confirm acquisition reset.  All tile images will be deleted.", "Reset Acquisition", ViewModels.ShowMessageButtons.OkCancel, ViewModels.ShowMessageImage.Warning) == ViewModels.ShowMessageResult.Ok)
            {
                // The working dialog is shown before the worker starts, so it is already open when
                // RunWorkerCompleted later closes it.
                resetWorkDialog = MessageService.ShowWorkingDialog("Please wait", "Resetting tiles...", false);

                resetWorker = new BackgroundWorker();
                // Both handlers are attached before RunWorkerAsync, so the completion handler
                // cannot be missed.
                resetWorker.DoWork += resetWorker_DoWork;
                resetWorker.RunWorkerCompleted += resetWorker_RunWorkerCompleted;
                resetWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Exceptions are caught and logged here and handed on in Result, so RunWorkerCompleted
        /// always runs, closes the dialog and then tells the user that the reset failed.
        /// </summary>
        void resetWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // This runs on the BackgroundWorker's thread, not on the thread that started the
                // reset.
                this.LayerControlViewModel.ResetTileLayer(this.TileLayer);
            }
            catch (System.Exception ex)
            {
                Log.WriteException("Exception thrown while resetting tile set " + this.TileLayer.DisplayName, "InternalError", "TileLayerViewModel", ex);
                // Storing the exception in Result, instead of letting it escape, lets the
                // completed handler test for it. On success, Result stays null.
                e.Result = ex;
            }
        }

        void resetWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted runs on the synchronization context captured when the worker
            // started, so closing the dialog and showing a message happen there.
            resetWorkDialog.Close();
            resetWorker = null;
            // A null Result fails the type test, so a successful reset closes the dialog silently.
            if (e.Result is System.Exception)
            {
                this.ShowMessage(((System.Exception)e.Result).Message, "Error Resetting", ViewModels.ShowMessageButtons.Ok, ViewModels.ShowMessageImage.Error);
            }
        }

        #endregion ResetTileSet

        #region CopyTileSet

        public ICommand CopyTileSetCommand
        {
            get
            {
                if (copyTileSetCommand == null)
                {
                    copyTileSetCommand = new RelayCommand((param) => CopyTileSet());
                }

                return copyTileSetCommand;
            }
        }

        /// <summary>
        /// The copy runs on the calling thread, so the working dialog stays up for the whole copy.
        /// The dialog is closed even if the copy throws.
        /// </summary>
        public void CopyTileSet()
        {
            IWorkingDialog dialog = MessageService.ShowWorkingDialog("Please wait", "Copying tiles...", false, false);
            try
            {
                // The returned copy is then selected, so the new layer becomes the current
                // selection.
                TileLayer copyLayer = this.LayerControlViewModel.CopyTileSet(TileLayer, null, true);

                selectionServiceHandler.Select(copyLayer);
            }
            finally
            {
                dialog.Close();
            }
        }

        #endregion CopyTileSet

        #region ExportTileSet

        public ICommand ExportTileSetCommand
        {
            get
            {
                if (exportTileSetCommand == null)
                {
                    exportTileSetCommand = new RelayCommand((param) => ExportTileSet());
                }

                return exportTileSetCommand;
            }
        }

        public void ExportTileSet()
        {
            LayerControlViewModel.ExportTileSet(TileLayer);
        }

        #endregion ExportTileSet

        #region SquareUpTileSet

        public ICommand SquareUpTileSetCommand
        {
            get
            {
                if (squareUpTileSetCommand == null)
                {
                    squareUpTileSetCommand = new RelayCommand((param) => SquareUpTileSet());
                }

                return squareUpTileSetCommand;
            }
        }

        public void SquareUpTileSet()
        {
            LayerControlViewModel.SquareUp(TileLayer);
        }

        #endregion SquareUpTileSet

        #region Mip

        public RelayCommand CreateMipLayerCommand
        {
            get
            {
                // This exposes the root MipViewModel's own command instance, not one created here.
                return this.LayerControlViewModel.ViewerControlViewModel.Root.MipViewModel.CreateMipLayerCommand;
            }
        }
        #endregion Mip

        #region Dimensions

        public int Planes
        {
            get
            {
                return this.TileLayer.Planes;
            }
        }

        public int Channels
        {
            get
            {
                // The channel count is the number of channel definitions, which is why
                // ChannelDefinitions changes are announced under Channels.
                return this.TileLayer.ChannelDefinitions.Count;
            }
        }

        #endregion Dimensions

        #region TemplateMenu

        public void ClearTemplateItems()
        {
            // When no menu has been built yet, there is nothing to detach and no notification is
            // raised.
            if (templateItems != null)
            {
                foreach (TemplateMenuItem item in templateItems)
                {
                    // Reset unhooks each item from its template's PropertyChanged before the list
                    // is dropped.
                    item.Reset();
                }

                templateItems.Clear();
                templateItems = null;
                // The notification makes bound views reread TemplateItems, which rebuilds the list
                // from the manager's current templates.
                OnPropertyChanged("TemplateItems");
            }
        }

        public IList<TemplateMenuItem> TemplateItems
        {
            get
            {
                if (this.templateItems == null)
                {
                    // The first entry is always the "New Template..." item, made with a null
                    // template. The existing templates follow in the order GetTemplatesForLayer
                    // returns them.
                    this.templateItems = new List<TemplateMenuItem>();

                    // Add new
                    this.templateItems.Add(new TemplateMenuItem(this.LayerControlViewModel.Application.TileLayerManager, this.TileLayer, null));

                    // Add existing
                    foreach (TileSetTemplate template in this.LayerControlViewModel.Application.TileLayerManager.GetTemplatesForLayer(this.TileLayer))
                    {
                        // Default templates are left out of the menu. They are written only
                        // through SaveToDefaultTemplate.
                        if (!template.IsDefault)
                        {
                            this.templateItems.Add(new TemplateMenuItem(this.LayerControlViewModel.Application.TileLayerManager, this.TileLayer, template));
                        }
                    }
                }
                return this.templateItems;
            }
        }
        #endregion

        #region SaveToDefaultTemplate

        public ICommand SaveToDefaultTemplateCommand
        {
            get
            {
                if (this.saveToDefaultTemplateCommand == null)
                {
                    this.saveToDefaultTemplateCommand = new RelayCommand((param) => this.SaveToDefaultTemplate());
                }
                return this.saveToDefaultTemplateCommand;
            }
        }

        private void SaveToDefaultTemplate()
        {
            ITileLayerManager tlManager = this.LayerControlViewModel.Application.TileLayerManager;

            // FirstOrDefault picks the first template marked as default, or null when the layer
            // has none.
            TileSetTemplate defaultTemplate = tlManager.GetTemplatesForLayer(this.TileLayer).FirstOrDefault(t => t.IsDefault);

            if (defaultTemplate != null)
            {
                // An existing default template is overwritten in place from the layer.
                tlManager.CopyTileLayerToTemplate(this.TileLayer, defaultTemplate);
            }
            else
            {
                // With no default yet, a new template is built from the layer, flagged as default
                // and named before it is added. Because of the flag, the TemplateItems getter
                // leaves it out of the menu.
                defaultTemplate = tlManager.CreateTemplateFromTileLayer(this.TileLayer);
                defaultTemplate.IsDefault = true;
                defaultTemplate.DisplayName = "< Default template >";
                tlManager.AddTemplate(defaultTemplate);
            }
        }

        #endregion
        #endregion Commands
    }
}
