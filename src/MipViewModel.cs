using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.ViewModels {
    /// <summary>
    /// Drives creation of a projection layer from a multi-plane tile layer and keeps the create
    /// command enabled only while that is possible.
    /// </summary>
    public class MipViewModel : ViewModelBase {
        /// <summary>
        /// Suffix text is also used to recognise and swap the ending of the layer name when the
        /// technique changes, so both suffixes need a distinct ending.
        /// </summary>
        private const string MipSuffix = " MIP";
        private const string AipSuffix = " AIP";

        private IPerseusApplication application;

        private MainWindowViewModel mainWindowViewModel;
        private string mipLayerName = string.Empty;
        private TileLayer sourceTileLayer;

        private RelayCommand createMipLayerCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="MipViewModel" /> class.
        /// </summary>
        /// <param name="application">The app.</param>
        /// <param name="mainWindowViewModel">The main window view model.</param>
        public MipViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel) {
            this.application = application;
            this.mainWindowViewModel = mainWindowViewModel;
            // These subscriptions are never removed; each event re-evaluates whether the create
            // command may run.
            application.JobDirector.QueuedJobsChanged += new EventHandler(this.JobDirector_QueuedJobsChanged);
            application.JobDirector.StateChanged += new EventHandler(this.JobDirector_StateChanged);
            application.JobDirector.CurrentJobChanged += new EventHandler<CurrentJobChangedEventArgs>(this.JobDirector_CurrentJobChanged);
            this.AvailableProjectionTechniques = new List<ProjectionTechnique>() { ProjectionTechnique.MaximumIntensityProjection, ProjectionTechnique.AverageIntensityProjection};
            // Assigned after MipLayerName's empty default, so the setter's suffix check cannot
            // rename anything at construction.
            this.ProjectionTechnique = ProjectionTechnique.MaximumIntensityProjection;
        }

        /// <summary>
        /// Create the mip layer.
        /// </summary>
        private void CreateMipLayer() {
            TileLayer tileLayer = this.SourceTileLayer;
            // The name is derived before the options dialog so the user sees and may edit a
            // default such as "Stack 1 MIP".
            this.MipLayerName = this.GetDefaultMipLayerName(this.SourceTileLayer.DisplayName);
            this.InverseProjection = false;
            var planeSpacing = this.SourceTileLayer.PlaneSpacing;
            var zDistance = this.SourceTileLayer.FirstPlaneDistance;
            int planes = this.SourceTileLayer.Planes;
            
            // Plane count, first-plane distance and spacing come from the source layer so the
            // range selector starts from its real geometry.
            this.ZPlaneSelectViewModel = new ZPlaneSelectViewModel(tileLayer, planes, zDistance, planeSpacing) { UseAllPlanesIsVisible = true };

            if (this.ShowMipOptions(this) == PromptResult.Ok) {         
                // Captured before the prompt, because only an empty (or cleared) queue should make
                // this method start the job director.
                bool jobEmpty = (this.application.JobDirector.QueuedJobs.Count == 0);

                // if the queue is not empty, then prompt the user to clear the queue
                // or queue a job.
                if (this.application.JobDirector.QueuedJobs.Count != 0 && this.application.JobDirector.State == JobState.None) {
                    // Only asked when jobs are waiting and the director is idle; if it is already
                    // running, the job is simply appended.
                    ShowMessageResult result = this.ShowMessage("There are currently jobs in the queue, would you like to clear the queue and create MIP?\n\tSelect \"No\" to simply queue the job.\n\tSelect \"Cancel\" to take no action.", "MIP Creation", ShowMessageButtons.YesNoCancel, ShowMessageImage.Question);
                    switch (result) {
                        case ShowMessageResult.Yes:
                            // clear queue
                            this.application.JobDirector.ClearQueue();
                            jobEmpty = true;
                            break;

                        case ShowMessageResult.No:
                            // simply queue new MIP job
                            break;

                        case ShowMessageResult.Cancel:
                            // do nothing
                            return;
                    }
                }

                // The copy is made only after the user confirms, so cancelling at either dialog
                // leaves the project unchanged.
                TileLayer mipLayer = this.mainWindowViewModel.LayerControlViewModel.CopyTileSet(tileLayer, null, false);

                mipLayer.DisplayName = MipLayerName;

                // assign alternate name, if necessary
                this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(
                    this.application.ProjectManager.CurrentProject.FindOwnerGroup(mipLayer), 
                    mipLayer, true);

                mipLayer.Visible = true;
                mipLayer.IsMIPLayer = true;
                mipLayer.Permissions = LayerPermission.All;

                // create list of zIndex values to make into projection
                List<int> zIndexList = new List<int>();
                // The selector's indices are one-based and inclusive; the job receives zero-based
                // plane indices, e.g. lower 2 and upper 4 give 1, 2, 3.
                for (int i = this.ZPlaneSelectViewModel.ZLowerIndex; i <= this.ZPlaneSelectViewModel.ZUpperIndex; i++) {
                    zIndexList.Add(i - 1);
                }
                
                MipJob mipJob = new MipJob(tileLayer, mipLayer, zIndexList, this.InverseProjection, this.ProjectionTechnique);

                

                this.application.JobDirector.QueueJob(mipJob);

                // With jobs still queued behind an idle director and "No" chosen, the job is only
                // queued and Start is not called here.
                if (jobEmpty) {
                    this.application.JobDirector.Start();
                }

                // Selecting the new layer at once lets the user see it while the projection is
                // still being computed.
                this.application.ServiceContainer.GetService<ISelectionService>().SelectLayer(Plugin.Services.Adapters.CreateAdapter(mipLayer));
            }
        }

        /// <summary>
        /// Handles the CurrentJobChanged event of the JobDirector control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Base.Interfaces.CurrentJobChangedEventArgs"/> instance containing the event data.</param>
        private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e) {
            // Job director events may arrive off the UI thread, so the command state is refreshed
            // asynchronously on it.
            this.Asynchronize(this.UpdateState);
        }

        /// <summary>
        /// Handles the StateChanged event of the JobDirector control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void JobDirector_StateChanged(object sender, EventArgs e) {
            this.Asynchronize(this.UpdateState);
        }

        /// <summary>
        /// Handles the QueuedJobsChanged event of the JobDirector control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void JobDirector_QueuedJobsChanged(object sender, EventArgs e) {
            this.Asynchronize(this.UpdateState);
        }

        /// <summary>
        /// Determines whether a mip job is running.
        /// </summary>
        /// <returns></returns>
        public bool JobIsRunning() {
            MipJob mipJob = this.application.JobDirector.CurrentJob as MipJob;
            // A running job counts only when it is a MipJob built from the currently chosen source
            // layer.
            return this.application.JobDirector.State != JobState.None && mipJob != null && mipJob.SourceTileLayer == this.SourceTileLayer;
        }

        /// <summary>
        /// Update the state of the view model.
        /// </summary>
        private void UpdateState() {
            // Creation needs a fully acquired source with more than one plane, and no projection
            // job already running on that same source.
            bool createMipButtonEnabled = this.SourceTileLayer != null && 
                                          this.SourceTileLayer.AllTilesAreAcquired && 
                                          !this.JobIsRunning() && 
                                          this.SourceTileLayer.Planes > 1;
            this.CreateMipLayerCommand.SetCanExecute(createMipButtonEnabled);
        }

        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the MIP Layer.
        /// </summary>
        /// <value>The name of the MIP layer.</value>
        public string MipLayerName {
            get {
                return this.mipLayerName; 
            }
            set {
                if (value != this.mipLayerName) {
                    this.mipLayerName = value;
                    this.OnPropertyChanged("MipLayerName");
                }
            }
        }

        /// <summary>
        /// Gets or sets the source tile layer. This sets TileLayer that is used as the source for the MIP creation. The property will be null
        /// until the user attempts to create a MIP and selects a proper tileLayer.
        /// </summary>
        /// <value>The source tile layer.</value>
        public TileLayer SourceTileLayer {
            get {
                return this.sourceTileLayer;
            }
            set {
                if (value != this.sourceTileLayer) {
                    this.sourceTileLayer = value;
                    // Changing the source immediately re-evaluates whether the create command may
                    // run.
                    this.UpdateState();
                }
            }
        }

        /// <summary>
        /// Gets the Z plane select view model.
        /// </summary>
        /// <value>The Z plane select view model.</value>
        public ZPlaneSelectViewModel ZPlaneSelectViewModel {
            get;
            private set;
        }

        public bool InverseProjection {
            get;
            set;
        }
       
        /// <summary>
        /// Gets the command that creates a MIP.
        /// </summary>
        /// <value>The command that creates a MIP.</value>
        public RelayCommand CreateMipLayerCommand {
            get {
                return this.createMipLayerCommand ?? (this.createMipLayerCommand = new RelayCommand((param) => this.CreateMipLayer()));
            }
        }

        private IList<ProjectionTechnique> availableProjectionTechniques;
        public IList<ProjectionTechnique> AvailableProjectionTechniques { 
            get {
                return this.availableProjectionTechniques;
            }
            private set {
                if (this.availableProjectionTechniques != value) {
                    this.availableProjectionTechniques = value;
                    this.OnPropertyChanged("AvailableProjectionTechniques");
                }
            }
        }

        private ProjectionTechnique projectionTechnique;
        public ProjectionTechnique ProjectionTechnique { 
            get {
                return this.projectionTechnique;
            }
            set {
                if (this.projectionTechnique != value) {
                    
                    // The name is rewritten only if it still ends with the old technique's suffix,
                    // so a name the user typed is left as is; only that ending is swapped.
                    if (this.MipLayerName.EndsWith(this.GetTechSuffix(this.projectionTechnique)) ) {
                        this.MipLayerName = this.MipLayerName.Substring(0, this.MipLayerName.Length - this.GetTechSuffix(this.projectionTechnique).Length) + this.GetTechSuffix(value);
                    }

                    // The stored technique changes after the rename, because the rename needs the
                    // old value to find the suffix.
                    this.projectionTechnique = value;
                    this.OnPropertyChanged("ProjectionTechnique");
                }
            }
        }

        public string GetDefaultMipLayerName(string sourceTileLayerName) {
            // Uses the stored technique, so the default name follows whatever projection was
            // chosen last.
            return sourceTileLayerName + GetTechSuffix(this.projectionTechnique);
        }

        public string GetTechSuffix(ProjectionTechnique technique) {
            // Any technique other than average intensity gets the maximum-intensity suffix.
            if (technique == ProjectionTechnique.AverageIntensityProjection)
                return AipSuffix;
            return MipSuffix;
        }
        #endregion
    }
}
