/*
 * Drives the export of chosen layers from the loaded project into another project, either a new
 * one or an existing one picked from the project history. ExportLayers stores the layers and asks
 * for the project history view; NewProject or OpenProject then picks the target and starts a
 * BackgroundWorker. The worker saves the current project and then runs LayerExporter. Its outcome
 * goes into the shared fields exportResult and exportException, which
 * workerThread_RunWorkerCompleted reads afterwards to close the progress dialog and report. The
 * exporter's progress and activity events feed the same progressDialog field, and the Cancel event
 * is routed to the exporter.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using System.ComponentModel;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class LayerExportViewModel : ProjectHistoryViewModel
    {
        IPerseusApplication application;
        IMessageService messageService;
        IProgressDialog progressDialog;

        /// <summary>
        /// Private copy of the caller's layer list, filled by ExportLayers. It must be set before a
        /// worker starts, since both export paths pass it to the exporter.
        /// </summary>
        List<ILayer> layersToExport;

        LayerExporter layerExporter;
        PerseusProject targetProject;
        BackgroundWorker workerThread;
        /// <summary>
        /// Outcome of the last worker run. It is cleared at the start of each run and read by
        /// workerThread_RunWorkerCompleted, which checks exportException first.
        /// </summary>
        ExportLayersResult exportResult;
        Exception exportException;

        public LayerExportViewModel(IPerseusApplication application)
            : base(application, application.ConfigurationManager, application.ProjectManager)
        {
            this.application = application;
            this.messageService = application.ServiceContainer.GetService<IMessageService>();

            WindowCaption = "Project Selection";
            OpenActionTitle = "Select Project";

            // The history dialog is only used here to choose an export target, so delete, go-to
            // and import are turned off.
            CanDeleteProject     = false;
            CanGoToProject       = false;
            ShowImportProjectEnabled = false;
            ShowImportProjectVisible = false;

            // One exporter serves the whole view model, so its event handlers are attached once
            // here rather than for each export.
            layerExporter = new LayerExporter(projectManager, application);
            layerExporter.ProgressChanged  += new EventHandler<ExportLayersProgressChangedEventArgs>(layerExporter_ProgressChanged);
            layerExporter.ActivityChanged  += new EventHandler<ExportLayersCurrentActivityChangedEventArgs>(layerExporter_ActivityChanged);
            // Cancel is handed to the progress dialog when an export starts, and this subscription
            // makes that delegate stop the exporter.
            Cancel += LayerExportViewModel_Cancel;
        }

        public void ExportLayers(List<ILayer> layersToExport)
        {
            // Copies the list so later changes to the caller's list do not change which layers get
            // exported.
            this.layersToExport = new List<ILayer>(layersToExport);
            OnRequestShowProjectHistory(this);
        }


        private string currentActivityDesription;
        public string CurrentActivityDescription
        {
            get { return currentActivityDesription; }
            set
            {
                // Raises the change notification only when the text really changes.
                if (currentActivityDesription != value)
                {
                    currentActivityDesription = value;
                    OnPropertyChanged("CurrentActivityDescription");
                }
            }
        }

        #region ExportProject

        public event EventHandler Cancel;

        public override void NewProject()
        {
            try
            {
                // The new project is saved straight away, before any export, so the worker exports
                // into a project that already exists on disk.
                targetProject = projectManager.NewProject(NewProjectName, NewProjectDescription, NewProjectDataFolder, false);
                projectManager.SaveProject(targetProject, true, false);

            }
            catch(Exception ex)
            {
                Log.WriteException("Ecxeption thrown while trying to create new project.", "InternalError", "LayerExportViewModel", ex);

                ShowMessage(ex.Message, "Error creating new project", ShowMessageButtons.Ok, ShowMessageImage.Error, null);
                // The finally block below still runs on this return, so the form fields are reset
                // after a failure as well.
                return;
            }
            finally
            {
                // Clears the new-project form and restores the default data folder whether
                // creation worked or not.
                NewProjectName       = String.Empty;
                NewProjectDescription = String.Empty;
                NewProjectDataFolder  = projectManager.ProjectDataFolder;
            }

            // The worker only starts when the manager returned a project; otherwise nothing more
            // happens.
            if (targetProject != null)
            {
                workerThread = new BackgroundWorker();
                workerThread.DoWork += ExportToNewProjectInternal;
                workerThread.RunWorkerCompleted += workerThread_RunWorkerCompleted;
                workerThread.RunWorkerAsync();
            }
        }

        public override void OpenProject()
        {
            // Compares by Guid rather than by reference, so the loaded project is refused even
            // when it is held as a different object.
            if (SelectedProject.Guid == projectManager.CurrentProject.Guid)
            {
                ShowMessage("It is not possible to export layers to the loaded project. Select another project.", "Export layers", ShowMessageButtons.Ok, ShowMessageImage.Warning, null);
                return;
            }
            // Any answer except Yes, such as No or closing the box, cancels the export before a
            // worker starts.
            if (ShowMessage(String.Format("Do you really want to export the selected layers to project '{0}'?", SelectedProject.DisplayName), "Export layers", ShowMessageButtons.YesNo, ShowMessageImage.Question, null) != ShowMessageResult.Yes)
            {
                return;
            }


            workerThread = new BackgroundWorker();
            workerThread.DoWork += ExportToOpenedProjectInternal;
            workerThread.RunWorkerCompleted += workerThread_RunWorkerCompleted;
            workerThread.RunWorkerAsync();
        }

        void ExportToNewProjectInternal(object sender, DoWorkEventArgs e)
        {
            // Clears the previous run's outcome so the completion handler reports only this run.
            exportResult    = null;
            exportException = null;

            // Passes the Cancel delegate, which at this point holds LayerExportViewModel_Cancel,
            // so the dialog can stop the exporter.
            progressDialog = messageService.ShowProgressDialog("Exporting layers", "Saving current project...", Cancel);

            try
            {
                // The current project is saved before it is read as the export source. If the save
                // fails, the export is skipped and the error is reported.
                projectManager.SaveProject(true);
            }
            catch(Exception ex)
            {
                Log.WriteException("Ecxeption thrown while trying to save project.", "InternalError", "LayerExportViewModel", ex);
                exportException = ex;
                return;
            }

            progressDialog.UpdateText("Exporting layers...");

            #region SELECT ELEMENT IN TREEVIEW

            try
            {
                // Selects the first top-level group of the new project that carries CanExport. Any
                // error here is ignored so that it cannot stop the export.
                foreach (LayerGroup targetGroup in targetProject.LayerGroups)
                {
                    if (targetGroup.Permissions.HasFlag(Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.CanExport))
                    {
                        selectionServiceHandler.Select(targetGroup);
                        break;
                    }
                }
            }
            catch
            {
            }


            #endregion

            try
            {
                exportResult = layerExporter.ExportLayers(projectManager.CurrentProject, targetProject, layersToExport);
            }
            catch(Exception ex)
            {
                Log.WriteException("Ecxeption thrown while exporting layers.", "InternalError", "LayerExportViewModel", ex);
                exportException = ex;
                return;
            }
            
        }


        void ExportToOpenedProjectInternal(object sender, DoWorkEventArgs e)
        {
            exportResult    = null;
            exportException = null;

            progressDialog = messageService.ShowProgressDialog("Exporting layers", "Saving current project...", Cancel);

            try
            {
                projectManager.SaveProject(true);
            }
            catch(Exception ex)
            {
                Log.WriteException("Ecxeption thrown while trying to save project.", "InternalError", "LayerExportViewModel", ex);
                exportException = ex;
                return;
            }

            progressDialog.UpdateText("Exporting layers...");

            try
            {
                // The existing target is read from disk at the selected location here on the
                // worker, after the source project has been saved.
                targetProject = projectManager.ReadProject(SelectedProject.FileSystemLocation, true);
            }
            catch(Exception ex)
            {
                Log.WriteException("Ecxeption thrown while opening a project.", "InternalError", "LayerExportViewModel", ex);
                // Wraps the read error with a clearer message but keeps the original exception as
                // the inner exception.
                exportException = new Exception("The target project could not be opened:\r\n" + ex.Message, ex);
                return;
            }

            try
            {
                exportResult = layerExporter.ExportLayers(projectManager.CurrentProject, targetProject, layersToExport);
            }
            catch(Exception ex)
            {
                Log.WriteException("Ecxeption thrown while exporting layers.", "InternalError", "LayerExportViewModel", ex);
                exportException = ex;
                return;
            }
        }

        /// <summary>
        /// Runs once the worker's DoWork handler has returned, and reads the fields it left behind.
        /// </summary>
        void workerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (progressDialog != null)
            {
                progressDialog.Close();
            }

            // An exception caught by the worker is reported on its own, and the result is not
            // looked at.
            if (exportException != null)
            {
                messageService.ShowMessage(exportException.Message, "Cannot export the layers", Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageButtons.Ok, Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageImage.Error);
                return;
            }

            if (exportResult.Result == ExportLayersResult.ExportState.Success)
            {
                if (messageService.ShowMessage("Export successfull. Would you like to open the target project now?", "Export successfull", Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageButtons.YesNo, Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageImage.Question) == Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageResult.Yes)
                {
                    // Opens the target through its file location, which the export result reports.
                    OpenProject(exportResult.TargetProject.FileSystemLocation);
                }
            }
            else if (exportResult.Result == ExportLayersResult.ExportState.Cancel)
            {
                // A cancelled export ends quietly with no message.
                return;
            }
            else
            {
                // Any other state counts as a failure and shows the exporter's exception text, or
                // a general line if there is none.
                messageService.ShowMessage("Export of layers failed:\r\n" + (exportResult.Exception != null ? exportResult.Exception.Message : "An error occured"), "Cannot export the layers", Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageButtons.Ok, Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageImage.Error);
            }
        }

        void LayerExportViewModel_Cancel(object sender, EventArgs e)
        {
            if (layerExporter != null)
            {
                layerExporter.Cancel();
            }
        }

        /// <summary>
        /// Last whole percentage sent to the dialog, so repeated values are dropped.
        /// </summary>
        int percentage;
        void layerExporter_ProgressChanged(object sender, ExportLayersProgressChangedEventArgs e)
        {
            // The cast truncates, so 12.3 and 12.9 both give 12 and cause only one update; 13.1
            // then gives 13 and updates again.
            if ((progressDialog != null) && (percentage != (int)e.ProgressPercentage))
            {
                percentage = (int)e.ProgressPercentage;
                progressDialog.UpdateProgress((double)percentage);
            }
        }

        void layerExporter_ActivityChanged(object sender, ExportLayersCurrentActivityChangedEventArgs e)
        {
            // The property is set through Synchronize, and the dialog text below is read back from
            // that property.
            Synchronize(() => CurrentActivityDescription = "Exporting " + e.CurrentLayer.DisplayName);
            if (progressDialog != null)
            {
                progressDialog.UpdateText(CurrentActivityDescription);
            }
        }


        #endregion
    }
}
