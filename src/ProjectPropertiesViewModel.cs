/*
 * Shows and edits the current project's properties: name, data folder, description, holder type,
 * image counts and disk usage. Description and holder are edited on local copies taken in Init.
 * EnableCommands enables ApplyCommand while those copies differ from the project, and Save writes
 * them back, asking first before replacing an existing holder. Init runs again whenever the
 * current project changes, and the lock service and license manager decide whether the holder may
 * be changed. Disk usage is counted on a BackgroundWorker that walks the project folder; the total
 * is shared under spaceUsedLock and cleared on project change or save, so the next read counts
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;


namespace Rendario.Applications.Perseus.ViewModels
{
    public class ProjectPropertiesViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly IProjectManager projectManager;
        private readonly IConfigurationManager configurationManager;
        /// <summary>
        /// Walks the project folder to total file sizes. Only one count runs at a time, which
        /// ProjectSpaceUsage checks through IsBusy.
        /// </summary>
        private readonly BackgroundWorker sizeCountWorker;
        private readonly ISystemLockService systemLockService;
        /// <summary>
        /// Total bytes in the project folder, null when unknown; while a count runs it holds the
        /// running partial total. It is read and written only under spaceUsedLock.
        /// </summary>
        private long? spaceUsed;
        private readonly object spaceUsedLock = new object();
        /// <summary>
        /// Edited copies of the project's description and holder. The project itself changes only
        /// in Save.
        /// </summary>
        private string projectDescription;
        private HolderDefinition holderDefinition;
        private ILicenseManager licenseManager;
        private bool holderSelectionEnabled = true;

        public ProjectPropertiesViewModel( IPerseusApplication application  )
        {
            spaceUsed = null;

            this.application = application;
            projectManager = application.ProjectManager;
            configurationManager = application.ConfigurationManager;
            systemLockService = application.ServiceContainer.GetService<ISystemLockService>();
            // These three subscriptions keep the view model in step with lock changes, saves and
            // project switches.
            systemLockService.IsLockedChanged += systemLockService_IsLockedChanged;
            holderDefinition = projectManager.CurrentProject.HolderDefinition;
            projectManager.CurrentProjectHasBeenSaved += projectManager_CurrentProjectHasBeenSaved;
            projectManager.CurrentProjectChanged += projectManager_CurrentProjectChanged;

            sizeCountWorker = new BackgroundWorker();
            sizeCountWorker.DoWork += SizeCountWorker_DoWork;
            sizeCountWorker.RunWorkerCompleted += SizeCounter_Completed;

            // The holder list is read once here and is not refreshed when the project changes.
            HolderTypeList = HolderManager.HolderManager.GetHolderManager().AvailableHolders.Values;

            Init();
        }

        /// <summary>
        /// Fetched from the service container on first use and cached after that.
        /// </summary>
        private ILicenseManager LicenseManager
        {
            get
            {
                if( licenseManager == null )
                {
                    licenseManager = application.ServiceContainer.GetService<ILicenseManager>();
                }
                return licenseManager;
            }
        }

        private void systemLockService_IsLockedChanged( object sender, EventArgs e )
        {
            // EnableCommands is handed to Asynchronize rather than run directly inside the event
            // handler.
            Asynchronize( new Action( EnableCommands ) );

        }

        private void projectManager_CurrentProjectChanged( object sender, CurrentProjectChangedEventArgs e )
        {
            Init();
        }

        private void Init()
        {
            // The cached size is cleared even while a count is running: the worker's additions keep
            // a cleared size null, so the first read after that count ends counts again.
            lock( spaceUsedLock )
            {
                spaceUsed = null;
            }
            // Takes fresh copies from the project, dropping any unsaved edits to the description
            // or holder.
            holderDefinition = projectManager.CurrentProject.HolderDefinition;
            projectDescription = projectManager.CurrentProject.Description;
            EnableCommands();
            // An empty name tells the view that every property changed with the project.
            OnPropertyChanged( string.Empty );
        }

        private void EnableCommands()
        {
            // Holder choice is open only when the system is unlocked and the AllHolders option is
            // licensed.
            HolderSelectionEnabled = !systemLockService.IsLocked && LicenseManager.IsLicensed( LicensingOption.AllHolders );
            // Apply is enabled while either edited value differs from the project. For example, if
            // the project has description "A" and the field holds "B", Apply is enabled; once Save
            // writes both back, this goes false.
            ApplyCommand.SetCanExecute( projectManager.CurrentProject.Description != projectDescription || projectManager.CurrentProject.HolderDefinition != holderDefinition );
        }

        private void projectManager_CurrentProjectHasBeenSaved( object sender, CurrentProjectHasBeenSavedEventArgs e )
        {
            lock( spaceUsedLock )
            {
                // A save can change the files on disk, so the next read of ProjectSpaceUsage
                // starts a fresh count.
                spaceUsed = null;
            }
        }

        public string ProjectName
        {
            get { return projectManager.CurrentProject.DisplayName; }
        }

        public string ProjectDescription
        {
            get { return projectDescription; }
            set
            {
                // No property change is raised for the description itself; only Apply's enabled
                // state is re-evaluated.
                projectDescription = value;
                EnableCommands();
            }
        }

        public string ProjectDataFolder
        {
            get { return projectManager.CurrentProject.FileSystemLocation; }
        }

        public IEnumerable<HolderDefinition> HolderTypeList { get; private set; }

        public IEnumerable<HolderDefinition> AligningHolderTypeList
        {
            // Deferred query, so holders with fiducials are filtered again on each enumeration.
            get { return from holderDefinition in HolderTypeList where holderDefinition.HasFiducials select holderDefinition; }
        }


        public HolderDefinition SelectedHolderType
        {
            get { return holderDefinition; }
            set
            {
                // Assigns and notifies even when the value is unchanged. Save also uses this
                // setter to put the project's holder back after the prompt is declined.
                holderDefinition = value;
                EnableCommands();
                OnPropertyChanged( "SelectedHolderType" );
            }
        }

        public bool HolderSelectionEnabled
        {
            get { return holderSelectionEnabled; }
            set
            {
                if( holderSelectionEnabled != value )
                {
                    holderSelectionEnabled = value;
                    OnPropertyChanged( "HolderSelectionEnabled" );
                }
            }
        }

        public ImageCountContainer ProjectTotalImages
        {
            get
            {
                // Recounted from the layer tree on every read. For example, a group holding two
                // image layers and a tile layer with 12 acquired tiles gives ImageCount 2 and
                // TileCount 12.
                int totalTileCount = 0;
                int totalImageCount = 0;
                foreach( LayerGroup layerGroup in projectManager.CurrentProject.LayerGroups )
                {
                    CountImages( layerGroup, ref totalImageCount, ref totalTileCount );
                }

                return new ImageCountContainer {ImageCount = totalImageCount, TileCount = totalTileCount};
            }
        }

        private ICommand openCommand;

        public ICommand OpenCommand
        {
            get { return openCommand ?? (openCommand = new RelayCommand( param => OpenProjectFolder() )); }
        }

        /// <summary>
        /// Apply and OK both run Save, but only Apply has its enabled state switched by
        /// EnableCommands.
        /// </summary>
        private RelayCommand applyCommand;

        public RelayCommand ApplyCommand
        {
            get { return applyCommand ?? (applyCommand = new RelayCommand( param => Save() )); }
        }

        private void OpenProjectFolder()
        {
            // Opens the project folder through the shell with the "open" verb.
            System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo
            {
                FileName = projectManager.CurrentProject.FileSystemLocation,
                UseShellExecute = true,
                Verb = "open"
            } );
        }

        /// <summary>
        /// A recursive walk that adds into the two ref counters. Because of the else-if order, a
        /// TileLayer adds only its acquired tiles and is never also counted as an image, and a
        /// layer of none of the three types adds nothing.
        /// </summary>
        private void CountImages( ILayer layer, ref int imageCount, ref int tileCount )
        {
            if( layer is LayerGroup )
            {
                LayerGroup layerGoup = layer as LayerGroup;

                foreach( ILayer varLayer in layerGoup.Layers )
                {
                    CountImages( varLayer, ref imageCount, ref tileCount );
                }
            }
            else if( layer is TileLayer )
            {
                tileCount += ((TileLayer)layer).CountAcquiredTiles();
            }
            else if( layer is ImageLayerBase )
            {
                imageCount++;
            }
        }

        public long ProjectSpaceUsage
        {
            get
            {
                lock( spaceUsedLock )
                {
                    // Null means no count is known. The first read starts the worker and shows 0;
                    // later reads return the partial total as it grows, because the worker resets
                    // the value to 0 before adding.
                    if( spaceUsed == null )
                    {
                        // A read while a count is already running does not start a second one.
                        if( !sizeCountWorker.IsBusy )
                        {
                            sizeCountWorker.RunWorkerAsync( this );
                        }
                        return 0;
                    }
                    return spaceUsed.Value;
                }
            }
        }

        private void SizeCountWorker_DoWork( object sender, DoWorkEventArgs e )
        {
            lock( spaceUsedLock )
            {
                // Reset to 0 under the lock so readers see a growing total from here on, instead
                // of starting another count.
                spaceUsed = 0;
            }

            string fileSystemLocation = projectManager.CurrentProject.FileSystemLocation;
            DirectoryInfo myDirinfo = new DirectoryInfo( fileSystemLocation );

            int i = 0;

            // Every file below the folder, in all subfolders, is summed. An exception here ends
            // the count and arrives in RunWorkerCompleted as e.Error.
            foreach( FileInfo fileInfoIter in myDirinfo.EnumerateFiles( "*.*", SearchOption.AllDirectories ) )
            {
                lock( spaceUsedLock )
                {
                    spaceUsed += fileInfoIter.Length;
                }
                // Progress is announced from the worker's thread every tenth file. With 25 files,
                // for example, it fires after the 10th and 20th, and SizeCounter_Completed raises
                // the final change.
                if( ++i % 10 == 0 )
                {
                    OnPropertyChanged( "ProjectSpaceUsage" );
                }
            }
        }


        private void SizeCounter_Completed( object sender, RunWorkerCompletedEventArgs e )
        {
            // A failed count (e.g. the folder removed or unreadable) is shown, so its partial total
            // is not taken for the project's size.
            if( e.Error != null )
            {
                ShowMessage( e.Error.Message, "Error counting project size", ShowMessageButtons.Ok, ShowMessageImage.Error );
            }
            // Raised whether or not the count failed, so the view reads the final value.
            OnPropertyChanged( "ProjectSpaceUsage" );
        }

        private ICommand okCommand;

        public ICommand OkCommand
        {
            get { return okCommand ?? ( okCommand = new RelayCommand( param => Save() ) ); }
        }

        public void Save()
        {

            // Asks only when the project already has a holder other than the empty one and the
            // edited holder differs. A project with the empty holder takes the new one without
            // asking.
            if ( projectManager.CurrentProject.HolderDefinition != HolderDefinition.GetEmptyHolderDefinition() && projectManager.CurrentProject.HolderDefinition != holderDefinition )
            {
                string message =
                    string.Format(
                        "You are about to change a holder for the project. This will " +
                        "delete the previous holder and all its alignment data will be lost.\r\n" +
                        "Are you sure to do so?"
                        );
                var result = ShowMessage( message, "Holder change", ShowMessageButtons.OkCancel, ShowMessageImage.Warning, null );
                // Any answer other than Ok cancels the whole save: the holder selection goes back
                // to the project's, and the edited description is not written either.
                if ( result != ShowMessageResult.Ok )
                {
                    SelectedHolderType = projectManager.CurrentProject.HolderDefinition;
                    return;
                }
            }

            projectManager.CurrentProject.Description = projectDescription;

            projectManager.CurrentProject.HolderDefinition = holderDefinition;
            // Re-evaluated after writing, so Apply turns off now that the edits match the project.
            EnableCommands();
        }
    }
}
