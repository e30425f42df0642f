/*
 * Runs the holder alignment wizard: it acquires the holder's fiducials through a
 * HolderFiducialAcquireJob and then either initializes the holder or aligns the project's layers
 * to it. Acquisition builds a list of fiducial requests, stores a continuation delegate and hands
 * the job to the job director; when the director returns to Idle with that job current,
 * JobCompleted runs the continuation, which is UpdateState or AlignAction. While the job runs it
 * may call PromptForUser or PromptForAdjust, which set up the prompt through Synchronize and then
 * block on signalPromptFinished until a Continue, Skip, Reacquire or Abort command calls
 * FinishManualFiducialAdjust. UpdateState recomputes command enablement from the job state and the
 * holder's acquisition counts. AlignToHolder reads the layer list that BeginAlignMode gathers, and
 * that list is dropped again by EndAlignmentMode.
 */
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Rendario.Imaging.DisplayClient;
using Rendario.Imaging.RawImage;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Layer;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.HolderManager.Layer;
using AdjustResponse = Rendario.Applications.Perseus.Project.AdjustResponse;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common.Quantities;
using Angle = Rendario.Types.Angle;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.ViewModels
{
   /// <summary>
   /// This is the wizard that handles the acquisition and alignment of the holder fiducials
   /// </summary>
   public class HolderAlignmentViewModel : GlobalAlignmentViewModel
   {
      private readonly IPerseusApplication perseusApplication;
      private readonly MainWindowViewModel mainWindowViewModel;
      private readonly ILayoutService layoutService;
      /// <summary>
      /// Holder whose fiducials are acquired; always assigned through the Holder property so the
      /// LocalOffsetChanged subscription follows it.
      /// </summary>
      private HolderLayer holder;
      /// <summary>
      /// Layers collected from the project's layer groups by FillStaleList, in BeginAlignMode or,
      /// when still null, in QuickAlignToHolder; handed to the base as Data before
      /// ApplyAlignmentAllLayers; set to null by EndAlignmentMode.
      /// </summary>
      private IList<ILayer> staleDataList;
      /// <summary>
      /// View model of the fiducial in the adjust prompt; UpdateFiducialState reacts only to
      /// changes on this one, and FinishManualFiducialAdjust clears it.
      /// </summary>
      private HolderFiducialViewModel adjustedFiducial;
      /// <summary>
      /// One request per holder fiducial, rebuilt by ResetFiducialRequests; user commands submit
      /// this list or a filtered subset holding the same request objects, and AcquireFiducialHere
      /// writes a location into a matching entry.
      /// </summary>
      private List<FiducialRequest> fiducialRequests;
      /// <summary>
      /// Set once any acquire job finishes and cleared by BeginAlignMode;
      /// AcquireFailedFiducialsCommand stays disabled until it is set.
      /// </summary>
      private bool wasRunOnce;
      /// <summary>
      /// Answer handed back to the blocked job; the Start methods default it to Continue and
      /// FinishManualFiducialAdjust overwrites it before releasing the wait.
      /// </summary>
      private AdjustResponse adjustResponse;
      [NonSerialized]
      private List<HolderFiducialViewModel> fiducialList;
      private RelayCommand showFiducialCommand;
      private RelayCommand acquireAndAlignCommand;
      private RelayCommand acquireAllFiducialsCommand;
      private RelayCommand acquireFiducialCommand;
      private RelayCommand acquireFailedFiducialsCommand;
      private RelayCommand alignCommand;
      private RelayCommand quickAlignCommand;
      private RelayCommand initializeCommand;
      private RelayCommand closelAlignmentCommand;
      private RelayCommand acquireFiducialHereCommand;
      private RelayCommand reacquireFiducialCommand;
      private RelayCommand skipFiducialCommand;
      private RelayCommand continueCommand;
      private RelayCommand abortCommand;
      private RelayCommand placeFiducialCommand;
      /// <summary>
      /// Backing field of HolderAlignmentMenuVisible: true between BeginAlignMode and
      /// EndAlignmentMode.
      /// </summary>
      private bool holderAlignmentMenuVisible;
      /// <summary>
      /// Set by UpdateState: the fiducial buttons show only while a fiducial acquire job runs, and
      /// the job buttons show otherwise.
      /// </summary>
      private bool holderFiducialButtonsVisible;
      private bool holderAlignJobButtonsVisible;
      /// <summary>
      /// Continuation run by JobCompleted; each AcquireFiducials call overwrites it, so only the
      /// most recently submitted job's continuation runs.
      /// </summary>
      private AcquireFinishedDelegate acquiredFinished;

      /// <summary>
      /// Manual reset event to signal when the adjust wizard is finished and GUI can continue
      /// </summary>
      private ManualResetEvent signalPromptFinished = new ManualResetEvent(false);
      /// <summary>
      /// Toggled between Collapsed and Visible by ShowFiducial.
      /// </summary>
      private Visibility fiducialControlVisible = Visibility.Collapsed;

      public HolderLayer Holder
      {
         get
         {
            return holder;
         }
         private set
         {
            // A repeated assignment of the same holder is ignored, so the handler is never
            // attached twice; the old holder is unsubscribed before the swap so it stops raising
            // offset notifications here.
            if (holder != value)
            {
               if (holder != null)
               {
                  holder.LocalOffsetChanged -= holder_LocalOffsetChanged;
               }

               holder = value;

               if (holder != null)
               {
                  holder.LocalOffsetChanged += holder_LocalOffsetChanged;
               }
            }
         }
      }

      void holder_LocalOffsetChanged(object sender, EventArgs e)
      {
         // Turns the holder's offset event into a property change named HolderLocalOffset so
         // bindings read the value again.
         OnPropertyChanged("HolderLocalOffset");
      }
      /// <summary>
      /// public constructor that records the needed ViewModels
      /// </summary>
      /// <param name="perseusApplication"></param>
      /// <param name="mainWindowViewModel"></param>
      public HolderAlignmentViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainWindowViewModel) :
         base(perseusApplication, mainWindowViewModel)
      {
         this.perseusApplication = perseusApplication;
         this.mainWindowViewModel = mainWindowViewModel;
         // The layout service is later compared in FinishManualFiducialAdjust to detect the live
         // imaging layout.
         layoutService = perseusApplication.ServiceContainer.GetService<ILayoutService>();
         AlignmentCompleted = false;
         Holder = null;
         HolderAlignmentMenuVisible = false;

         // The connection handler is attached only if a microscope manager exists at construction
         // time.
         if (perseusApplication.ActiveMicroscopeManager != null)
         {
            perseusApplication.ActiveMicroscopeManager.IsConnectedChanged += ActiveMicroscopeManager_IsConnectedChanged;
         }

         // Job events drive the wizard: JobStarted marks alignment in progress and StateChanged
         // detects when an acquire job has finished.
         perseusApplication.JobDirector.JobStarted += JobDirector_JobStarted;
         perseusApplication.JobDirector.StateChanged += JobDirector_StateChanged;
         // The first UpdateState sets the initial enablement; with no holder yet, Align,
         // AcquireAndAlign and AcquireAllFiducials all start disabled.
         UpdateState();
      }

      void ActiveMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
      {
         // The state refresh is handed to Asynchronize rather than run inside the event handler.
         Asynchronize(UpdateState);
      }

      void JobDirector_StateChanged(object sender, EventArgs e)
      {
         // An Idle state while the current job is still a HolderFiducialAcquireJob means
         // acquisition has ended, so JobCompleted runs; UpdateState is queued after it for every
         // state change, whatever the job type.
         if (perseusApplication.JobDirector.CurrentJob is HolderFiducialAcquireJob &&
             perseusApplication.JobDirector.State == JobState.Idle)
         {
            Asynchronize(JobCompleted);
         }

         Asynchronize(UpdateState);
      }
      void JobDirector_JobStarted(object sender, JobEventArgs e)
      {
         // Only fiducial acquire jobs set the in-progress flag; other jobs just trigger the
         // general state refresh.
         if (e.Job is HolderFiducialAcquireJob)
         {
            Asynchronize(JobStarted);
         }
      }
      private void JobStarted()
      {
         mainWindowViewModel.HolderAlignmentInProgress = true;
         UpdateState();
      }
      private void JobCompleted()
      {
         // Marking a finished run here is what later allows AcquireFailedFiducialsCommand in
         // UpdateState.
         wasRunOnce = true;
         mainWindowViewModel.HolderAlignmentInProgress = false;

         // The continuation is AlignAction when the run came from AcquireAndAlign, so alignment
         // follows acquisition; every other acquire path stores UpdateState.
         if (acquiredFinished != null)
         {
            acquiredFinished();
         }
      }

      public void UpdateFiducial(HolderFiducialViewModel fiducial, FiducialChangedEventArgs e)
      {
         // Both steps go through Asynchronize in this order, so the fiducial-specific command
         // update is queued before the general state refresh.
         Asynchronize(() => UpdateFiducialState(fiducial, e));
         Asynchronize(UpdateState);
      }

      private void UpdateState()
      {
         bool canAlign;
         bool enableAcquire;

         // While any job is running, every acquire and align command is disabled, and Close stays
         // available only if the running job is not a fiducial acquisition.
         if (perseusApplication.JobDirector.State != JobState.Idle)
         {
            HolderFiducialButtonsVisible = perseusApplication.JobDirector.CurrentJob is HolderFiducialAcquireJob;
            HolderAlignJobButtonsVisible = !HolderFiducialButtonsVisible;

            AlignCommand.SetCanExecute(false);
            AcquireAndAlignCommand.SetCanExecute(false);
            AcquireAllFiducialsCommand.SetCanExecute(false);
            AcquireFailedFiducialsCommand.SetCanExecute(false);
            CloseAlignmentCommand.SetCanExecute(!(perseusApplication.JobDirector.CurrentJob is HolderFiducialAcquireJob));

            foreach (HolderFiducialViewModel fiducial in Fiducials)
            {
               fiducial.SetCanAcquire(false);
            }
         }
         else
         {
            HolderFiducialButtonsVisible = false;
            HolderAlignJobButtonsVisible = true;
            // Alignment is possible in two cases: an uninitialized holder whose fiducials are all
            // acquired, which is initialization, or an initialized holder with at least two
            // acquired fiducials. For example, an initialized holder with one acquired fiducial
            // gives canAlign false.
            canAlign = Holder != null &&
                       (
                          ((!Holder.FiducialInitialized) && (Holder.AllFiducialsAcquired)) ||
                          (Holder.FiducialInitialized && Holder.FiducialAcquiredNumber > 1));
            // Acquisition is offered only when alignment is not yet possible and a microscope is
            // connected, so AcquireAndAlign and per-fiducial acquire are never enabled together
            // with Align.
            enableAcquire = Holder != null && !canAlign &&
                            perseusApplication.ActiveMicroscopeManager != null &&
                            perseusApplication.ActiveMicroscopeManager.IsConnected;

            AcquireAndAlignCommand.SetCanExecute(enableAcquire);
            AcquireAllFiducialsCommand.SetCanExecute(Holder != null);
            AlignCommand.SetCanExecute(canAlign);
            // Re-acquiring failed fiducials requires a holder with missing fiducials and at least
            // one finished run since BeginAlignMode.
            AcquireFailedFiducialsCommand.SetCanExecute(Holder != null && !Holder.AllFiducialsAcquired && wasRunOnce);
            CloseAlignmentCommand.SetCanExecute(true);

            foreach (HolderFiducialViewModel fiducial in Fiducials)
            {
               fiducial.SetCanAcquire(enableAcquire);
            }
         }

         // Both flags depend on the job state, so they are re-announced after every refresh in
         // either branch.
         OnPropertyChanged("AcquireFiducialHereEnabled");
         OnPropertyChanged("RotateToHolderEnabled");
      }
      private void UpdateFiducialState(HolderFiducialViewModel fiducial, FiducialChangedEventArgs e)
      {
         // Only target-offset changes on the fiducial being adjusted count, and only while a
         // manual adjust is open; Continue becomes available once an offset exists.
         if (e.PropertyChangedName == "TargetOffset" && mainWindowViewModel.ManualAdjustInProgress &&
             fiducial == adjustedFiducial)
         {
            ContinueCommand.SetCanExecute(fiducial.TargetOffset != null);
            PlaceFiducialCommand.SetCanExecute(PlaceFiducialEnabled);
         }
      }

      private void AcquireFiducials(List<FiducialRequest> fiducialRequests, AcquireFinishedDelegate acquiredFinishedDelegate)
      {
         // Default acquisition: both flags are false, so the job may move the stage and set
         // parameters.
         AcquireFiducials(fiducialRequests, false, false, acquiredFinishedDelegate);
      }
      /// <summary>
      /// Acquires the specified fidcuials
      /// </summary>
      /// <param name="fiducialRequests"></param>
      /// <param name="noParameterSet"></param>
      /// <param name="noStageMove"></param>
      /// <param name="acquiredFinishedDelegate"></param>
      private void AcquireFiducials(List<FiducialRequest> fiducialRequests, bool noStageMove, bool noParameterSet, AcquireFinishedDelegate acquiredFinishedDelegate)
      {
         // The continuation is stored before the job is submitted, so JobCompleted finds it when
         // the job goes idle.
         acquiredFinished = acquiredFinishedDelegate;
         HolderFiducialAcquireJob job = new HolderFiducialAcquireJob(Holder, fiducialRequests, noStageMove, noParameterSet, null);
         // The two prompt callbacks block the job until the user answers, and the request-change
         // callback moves the selection to the fiducial being worked on.
         job.PromptForUser = PromptForUser;
         job.PromptForAdjust = PromptForAdjust;
         job.AcitveFiducialRequestChanged = AcitveFiducialChanged;
         // PreemptJob passes the job to the job director; the JobStarted and StateChanged handlers
         // then follow its progress.
         perseusApplication.JobDirector.PreemptJob(job);
      }

      /// <summary>
      /// Prompts the user for information when the imaging system can't find a fiducial
      /// </summary>
      /// <param name="fiducial"></param>
      /// <param name="infoText"></param>
      /// <returns></returns>
      AdjustResponse PromptForUser(FiducialInfo fiducial, string infoText)
      {
         // StartFiducialPrepare resets the event and opens the prompt, then this thread waits
         // until FinishManualFiducialAdjust stores the answer and sets the event.
         Synchronize(() =>  StartFiducialPrepare(fiducial, infoText));
         signalPromptFinished.WaitOne();
         return adjustResponse;
      }
      /// <summary>
      /// Prompts the user when the acquired fiducial location is too far from expected
      /// </summary>
      /// <param name="fiducial"></param>
      /// <param name="infoText"></param>
      /// <returns></returns>
      AdjustResponse PromptForAdjust(FiducialInfo fiducial, string infoText)
      {
         // Same hand-off as PromptForUser, but it opens the adjust prompt for the matching
         // fiducial view model.
         Synchronize(() =>  StartManualFiducialAdjust(fiducial, infoText));
         signalPromptFinished.WaitOne();
         return adjustResponse;
      }
      /// <summary>
      /// Displays the fiducial prompting wizard
      /// </summary>
      /// <param name="fiducial"></param>
      /// <param name="infoText"></param>
      private void StartFiducialPrepare(FiducialInfo fiducial, string infoText)
      {
         // Continue is the default answer, and the reset clears any earlier Set so the job's wait
         // lasts until the user answers this prompt.
         adjustResponse = AdjustResponse.Continue;
         signalPromptFinished.Reset();
         // Reacquire is off here, and Skip is allowed only once the holder's fiducials are
         // initialized, so an uninitialized holder cannot skip a fiducial.
         ReacquireFiducialCommand.SetCanExecute(false);
         ContinueCommand.SetCanExecute(true);
         SkipFiducialCommand.SetCanExecute(Holder.FiducialInitialized);
         AbortCommand.SetCanExecute(true);
         mainWindowViewModel.ManualAdjustInProgress = true;
         // The prompt gets a new view model built for this FiducialInfo rather than an entry from
         // Fiducials, and the false flag separates it from the adjust prompt.
         OnFiducialPrompt(new HolderFiducialViewModel(PerseusApplication, this, mainWindowViewModel.ViewerControlViewModel, fiducial), false, infoText);
      }
      /// <summary>
      /// Displays the adjust prompt wizard
      /// </summary>
      /// <param name="fiducial"></param>
      /// <param name="infoText"></param>
      private void StartManualFiducialAdjust(FiducialInfo fiducial, string infoText)
      {
         adjustResponse = AdjustResponse.Continue;
         signalPromptFinished.Reset();

         HolderFiducialViewModel foundFiducial = null;
         // The fiducial is matched by reference against the view models' FiducialInfo; if none
         // matches, null is stored and passed on to the prompt.
         for (int i = 0; i < Fiducials.Count; ++i)
         {
            if (Fiducials[i].Fiducial == fiducial)
            {
               foundFiducial = Fiducials[i];
               break;
            }
         }

         adjustedFiducial = foundFiducial;
         SelectedFiducial = foundFiducial;
         // Reacquire needs a target image; Continue starts enabled when there is no target image
         // or the fiducial is already acquired, and otherwise UpdateFiducialState enables it once
         // a TargetOffset is set.
         ReacquireFiducialCommand.SetCanExecute(fiducial.TargetImage != null);
         ContinueCommand.SetCanExecute(fiducial.TargetImage == null || fiducial.Acquired);
         SkipFiducialCommand.SetCanExecute(Holder.FiducialInitialized);
         AbortCommand.SetCanExecute(true);
         mainWindowViewModel.ManualAdjustInProgress = true;
         OnFiducialPrompt(foundFiducial, true, infoText);
      }

      /// <summary>
      /// Used to finish the adusjst when the user is finished
      /// </summary>
      public void FinishManualFiducialAdjust(AdjustResponse response)
      {
         // Live imaging is stopped, and waited for, only when the live imaging layout is the
         // active one.
         if (layoutService.ActualLayout == layoutService.LiveImagingLayout)
         {
            mainWindowViewModel.LiveImagingViewModel.StopLiveImagingAndWait();
         }

         // All four prompt commands are disabled so a second answer cannot be given once this one
         // is recorded.
         ReacquireFiducialCommand.SetCanExecute(false);
         ContinueCommand.SetCanExecute(false);
         SkipFiducialCommand.SetCanExecute(false);
         AbortCommand.SetCanExecute(false);
         mainWindowViewModel.ManualAdjustInProgress = false;
         // The response is stored before Set, since the released PromptForUser or PromptForAdjust
         // returns adjustResponse right after its wait.
         adjustResponse = response;
         adjustedFiducial = null;
         signalPromptFinished.Set();
      }

      /// <summary>
      /// Start a new list of fidcuial requests
      /// </summary>
      private void ResetFiducialRequests()
      {
         // A fresh list with one request per holder fiducial and a null second argument; with no
         // holder the list stays empty instead of null.
         fiducialRequests = new List<FiducialRequest>();

         if (Holder != null)
         {
            foreach (FiducialInfo fiducial in Holder.Fiducials)
            {
               fiducialRequests.Add(new FiducialRequest(fiducial, null));
            }
         }
      }

      /// <summary>
      /// Used when the user choses to abort the wizard
      /// </summary>
      private void AbortManualFiducialAdjust()
      {
         // The holder's local calibration is reloaded and temporary data cleaned up before the job
         // is released with Abort.
         Holder.LoadLocalCalibration();
         Holder.CleanUp(perseusApplication.ProjectManager.CurrentProject.FileSystemLocation);
         FinishManualFiducialAdjust(AdjustResponse.Abort);
      }
      /// <summary>
      /// Used when the active acquire request changes so the GUI can be updated accordingly
      /// </summary>
      /// <param name="fiducialRequest"></param>
      public void AcitveFiducialChanged(FiducialRequest fiducialRequest)
      {
         // Moves the selection, and with it the IsSelected highlight, to the view model whose
         // FiducialInfo is the request's; nothing changes if none matches.
         for (int i = 0; i < Fiducials.Count; ++i)
         {
            if (Fiducials[i].Fiducial == fiducialRequest.Fiducial)
            {
               SelectedFiducial = Fiducials[i];
               break;
            }
         }
      }
      /// <summary>
      /// Triggered by user command
      /// </summary>
      /// <param name="failedOnly"></param>
      private void AcquireFiducials(bool failedOnly)
      {
         List<FiducialRequest> fiducialRequests = new List<FiducialRequest>();

         // With failedOnly false every stored request is sent; with true only those whose fiducial
         // is not acquired. For example, four requests with three acquired send one request.
         for (int i = 0; i < this.fiducialRequests.Count; ++i)
         {
            if (failedOnly == false || this.fiducialRequests[i].Fiducial.Acquired == false)
            {
               fiducialRequests.Add(this.fiducialRequests[i]);
            }
         }

         // UpdateState is the continuation, so no alignment starts after this run.
         AcquireFiducials(fiducialRequests, UpdateState);
      }
      /// <summary>
      /// Acquires the holder fiducial at the specified point
      /// </summary>
      /// <param name="stagePoint"></param>
      private void AcquireFiducialHere(PointD stagePoint)
      {
         // Builds a position in meters from the clicked stage point; the rotation comes from the
         // current stage R, or its default, and is left unset without a microscope manager.
         Position userLocation = new Position();
         userLocation.X = new Rendario.Types.Length(stagePoint.X, Rendario.Types.LinearUnit.Meters);
         userLocation.Y = new Rendario.Types.Length(stagePoint.Y, Rendario.Types.LinearUnit.Meters);
         if (perseusApplication.ActiveMicroscopeManager != null)
         {
            userLocation.R = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
         }
         List<FiducialRequest> requests = new List<FiducialRequest>(1);

         // Only the request of the selected fiducial is sent, after its location and the
         // fiducial's UserLocation are set to the clicked point; if none matches, an empty list is
         // submitted.
         for (int i = 0; i < fiducialRequests.Count; ++i)
         {
            if (fiducialRequests[i].Fiducial == SelectedFiducial.Fiducial)
            {
               requests.Add(fiducialRequests[i]);
               fiducialRequests[i].Location = userLocation;
               fiducialRequests[i].Fiducial.UserLocation = userLocation;
               break;
            }
         }

         AcquireFiducials(requests, UpdateState);
      }
      /// <summary>
      /// Acquires then aligns the holder
      /// </summary>
      private void AcquireAndAlign()
      {
         // AlignAction as the continuation makes JobCompleted start alignment right after
         // acquisition finishes.
         AcquireFiducials(fiducialRequests, AlignAction);
      }

      /// <summary>
      /// Sets up for the holder alignment mode
      /// </summary>
      public void BeginAlignMode()
      {
         // Clearing wasRunOnce disables Acquire Failed until a new run finishes, and the requests
         // are rebuilt so earlier user locations on request objects are dropped.
         wasRunOnce = false;
         mainWindowViewModel.ViewerControlViewModel.AlignmentMode = AlignmentMode.Holder;
         ResetFiducialRequests();
         UpdateState();
         // The prompt commands start disabled; only the Start methods enable them while a job
         // waits.
         ReacquireFiducialCommand.SetCanExecute(false);
         ContinueCommand.SetCanExecute(false);
         SkipFiducialCommand.SetCanExecute(false);
         AbortCommand.SetCanExecute(false);
         HolderAlignmentMenuVisible = true;
         // Every non-group layer of the project is collected here, and AlignToHolder later aligns
         // this set.
         staleDataList = new List<ILayer>();

         foreach (ILayer layer in perseusApplication.ProjectManager.CurrentProject.LayerGroups)
         {
            FillStaleList(staleDataList, layer);
         }
      }

      /// <summary>
      /// Finish the fidcuial acquire step
      /// </summary>
      void FinishFiducials()
      {
         // The locations of all acquired fiducials are saved into the project's file system
         // location.
         foreach (FiducialInfo fiducial in Holder.AcquiredFiducials)
         {
            fiducial.SaveLocation(perseusApplication.ProjectManager.CurrentProject.FileSystemLocation);
         }
      }
      /// <summary>
      /// Finish the align step
      /// </summary>
      void FinishAlign()
      {
         // The holder is marked aligned and the mode ended before the calibration question; the
         // local calibration is reloaded at the end whatever the answer.
         Holder.Aligned = true;
         AlignmentCompleted = true;
         EndAlignmentMode();

         if (Holder.CalibrationSaveRequired)
         {
            ShowMessageResult result = ShowMessageResult.Cancel;
            result = ShowMessage("Holder parameters adjusted during alignment. Save parameters?", "Holder acquisition parameters",
                        ShowMessageButtons.YesNo, ShowMessageImage.Question);
            if (result == ShowMessageResult.Yes)
            {
               Holder.SaveLocalCalibration();
            }
         }

         Holder.LoadLocalCalibration();
      }
      /// <summary>
      /// Close the holder align mode without saving anything
      /// </summary>
      private void CloseAlignmentMode()
      {
         var result = ShowMessageResult.Yes;
         // A confirmation is asked only when at least one fiducial has been acquired; otherwise
         // the mode ends at once.
         if (Holder != null && Holder.FiducialAcquiredNumber > 0)
         {
            result = ShowMessage("Cancel holder alignment?", "Holder initialization",
                       ShowMessageButtons.YesNo, ShowMessageImage.Question);
         }
         if (result == ShowMessageResult.Yes)
         {
            EndAlignmentMode();
         }
      }
      /// <summary>
      /// Finish the align wizard
      /// </summary>
      private void EndAlignmentMode()
      {
         if (Holder != null)
         {
            // Holder temporary data is cleaned up in the project location, then the menu, layer
            // list, viewer mode and selection are cleared before OnFinished is raised.
            Holder.CleanUp(perseusApplication.ProjectManager.CurrentProject.FileSystemLocation);
         }
         HolderAlignmentMenuVisible = false;
         staleDataList = null;
         mainWindowViewModel.ViewerControlViewModel.AlignmentMode = AlignmentMode.None;
         SelectedFiducial = null;
         OnFinished();
         OnPropertyChanged("AcquireFiducialHereEnabled");
         OnPropertyChanged("RotateToHolderEnabled");
      }
      /// <summary>
      /// Align action that decides whether to initialize or align the holder
      /// </summary>
      private void AlignAction()
      {
         // The state is refreshed first so commands reflect the finished job; an initialized
         // holder is aligned, and an uninitialized one is initialized from the found locations.
         UpdateState();

         if (Holder.FiducialInitialized == true)
         {
            AlignToHolder();
         }
         else
         {
            InitializeHolder();
         }
      }
      /// <summary>
      /// Initializes the holder to user specified locatoins
      /// </summary>
      private void InitializeHolder()
      {
         HolderLayer holder = Holder;

         // Initialization needs every fiducial acquired, unlike alignment, which needs only two.
         if (Holder.AllFiducialsAcquired == false)
         {
            ShowMessage("Holder alignment could not find enough fiducial locations. The holder cannot be aligned.",
                        "Holder alignment", ShowMessageButtons.Ok, ShowMessageImage.Error);
            return;
         }

         ShowMessageResult result = ShowMessageResult.Cancel;
         result = ShowMessage("Do you want to align the holder?", "Holder Alignment",
            ShowMessageButtons.YesNo, ShowMessageImage.Question);

         if (result == ShowMessageResult.Yes)
         {
            // The fiducial locations are saved before Initialize runs, and FinishAlign then ends
            // the mode and asks about the calibration.
            FinishFiducials();
            holder.Initialize();
            FinishAlign();
         }
      }
      /// <summary>
      /// Aligns all layers in the current project to the holder
      /// </summary>
      private void AlignToHolder()
      {
         HolderLayer holder = Holder;
         List<FiducialInfo> acquired = new List<FiducialInfo>();

         // Collects the acquired fiducials in holder order; the first three of them become the
         // alignment points.
         foreach (FiducialInfo fiducial in holder.Fiducials)
         {
            if (fiducial.Acquired == true)
            {
               acquired.Add(fiducial);
            }
         }

         if (holder.FiducialInitialized == false ||
            acquired.Count < 2)
         {
            ShowMessage("Holder alignment cannot find enough fiducial locations for alignment or the holder has not been initialized.",
                        "Holder alignment", ShowMessageButtons.Ok, ShowMessageImage.Error);
            return;
         }

         IList<TileLayer> tileLayers = new List<TileLayer>();

         foreach (ILayer layer in staleDataList)
         {
            if (layer is TileLayer)
            {
               tileLayers.Add(layer as TileLayer);
            }
         }

         ShowMessageResult result = ShowMessageResult.Cancel;
         // The two-point wording is used only when exactly two fiducials were found on a holder
         // that has more than two.
         if (acquired.Count == 2 && holder.Fiducials.Count > 2)
         {
            result = ShowMessage("Holder alignment found enough fiducial locations for 2-point alignment. Do you want to align?", "Holder alignment",
               ShowMessageButtons.YesNo, ShowMessageImage.Question);
         }
         else
         {
            result = ShowMessage("Do you want to align?", "Holder alignment",
               ShowMessageButtons.YesNo, ShowMessageImage.Question);
         }

         // Alignment also requires a microscope manager, because the current stage rotation is
         // used to place both the project and the found locations.
         if (result == ShowMessageResult.Yes && perseusApplication.ActiveMicroscopeManager != null)
         {
            IList<PointMapping> mappedPoints = new List<PointMapping>();
            // Each acquired fiducial maps its project stage location to its found stage location,
            // and the loop stops at three. For example, four acquired fiducials give count 3 and
            // the title "Holder 3 Point Alignment".
            int count = 0;
            Rendario.Common.Quantities.Angle rotation = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
            foreach (FiducialInfo fiducial in acquired)
            {
               PointLength projectLocation = fiducial.GetProjectStageLocation(rotation);
               Point projectPoint = new Point(projectLocation.X.RawValue, projectLocation.Y.RawValue);
               PointLength foundLocation = fiducial.GetFoundStageLocation(rotation);
               Point foundPoint = new Point(foundLocation.X.RawValue, foundLocation.Y.RawValue);

               mappedPoints.Add(new PointMapping(projectPoint, foundPoint));

               if (++count == 3)
               {
                  break;
               }
            }

            // The project and the layer list are set on the base before ApplyAlignmentAllLayers,
            // which applies the mapping to that data.
            DataProject = PerseusApplication.ProjectManager.CurrentProject;
            Data = staleDataList;
            ApplyAlignmentAllLayers(mappedPoints,
               string.Format("Holder {0} Point Alignment", count));

            // The project's aligned status is set and the fiducial locations saved before
            // FinishAlign ends the mode.
            perseusApplication.ProjectManager.CurrentProject.SetAlignedStatus();
            FinishFiducials();
            FinishAlign();
         }
      }

      public void QuickAlignToHolder(int pointCount, Guid? oldPlatform, Guid? newPlatform)
      {
         string message;

         // Runs only for an initialized holder that reports alignment support and when a
         // microscope manager exists; otherwise the method does nothing and the message is not
         // used.
         if (Holder != null && 
             Holder.FiducialInitialized == true && 
             perseusApplication.ActiveMicroscopeManager != null && 
             Holder.GetAlignmentSupported(out message))
         {
            List<PointMapping> pointMappings = new List<PointMapping>();
            Base.Types.Position stagePosition = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition;
            Angle angle = stagePosition.R.GetValueOrDefault().ToRendarioType();

            // No acquisition is done: each fiducial maps its project location to its expected
            // stage location, and the loop stops after pointCount mappings or when the fiducials
            // run out.
            foreach (FiducialInfo fiducial in Holder.Fiducials)
            {
               PointLength projectLocation = fiducial.GetProjectStageLocation(angle);
               Point projectPoint = new Point(projectLocation.X.RawValue, projectLocation.Y.RawValue);
               PointLength holderLocation = fiducial.GetExpectedStageLocation(angle);
               Point foundPoint = new Point(holderLocation.X.RawValue, holderLocation.Y.RawValue);

               pointMappings.Add(new PointMapping(projectPoint, foundPoint));

               if (pointMappings.Count == pointCount)
               {
                  break;
               }
            }
            // Outside align mode the layer list is null, so it is gathered here the same way
            // BeginAlignMode does.
            if (staleDataList == null)
            {
               staleDataList = new List<ILayer>();

               foreach (ILayer layer in perseusApplication.ProjectManager.CurrentProject.LayerGroups)
               {
                  FillStaleList(staleDataList, layer);
               }
            }
            string title = string.Empty;

            // With both platform ids the title names the two platforms; otherwise it names the
            // active microscope manager's plugin.
            if (oldPlatform != null && newPlatform != null)
            {
               title = string.Format("Holder coarse align between platforms: {0} and {1}", oldPlatform.Value.ToString(), newPlatform.Value.ToString());
            }
            else
            {
               title = string.Format("Holder coarse align platform: {0}", perseusApplication.ActiveMicroscopeManager.PluginGuid.ToString());
            }

            DataProject = PerseusApplication.ProjectManager.CurrentProject;
            Data = staleDataList;
            // Unlike AlignToHolder, this neither sets AlignmentCompleted nor ends align mode.
            ApplyAlignmentAllLayers(pointMappings, title);
         }
      }

      /// <summary>
      /// Manually placed an acquired fiducial at the specified point
      /// </summary>
      /// <param name="stagePoint"></param>
      private void PlaceFiducialHere(PointD stagePoint)
      {
         // Marks where the selected fiducial is expected, using the same position construction as
         // AcquireFiducialHere, without starting a job; nothing happens when no fiducial is
         // selected.
         if (SelectedFiducial != null)
         {
            Position userLocation = new Position();
            userLocation.X = new Rendario.Types.Length(stagePoint.X, Rendario.Types.LinearUnit.Meters);
            userLocation.Y = new Rendario.Types.Length(stagePoint.Y, Rendario.Types.LinearUnit.Meters);
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
               userLocation.R = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
            }
            SelectedFiducial.Fiducial.UserLocation = userLocation;
            SelectedFiducial.Fiducial.IsLocationExpected = true;
         }
      }
      /// <summary>
      /// Sets the current holder
      /// </summary>
      /// <param name="holder"></param>
      public void SetHolder(HolderLayer holder)
      {
         // Only a different holder resets state: AlignmentCompleted, the selection and the view
         // models are cleared before the new holder is attached.
         if (Holder != holder)
         {
            AlignmentCompleted = false;
            fiducialList = null;
            SelectedFiducial = null;
            Holder = holder;

            if (Holder != null)
            {
               // One view model per fiducial of the new holder, followed by a fresh request list.
               fiducialList = new List<HolderFiducialViewModel>();

               if (Holder != null)
               {
                  foreach (FiducialInfo fiducial in Holder.Fiducials)
                  {
                     fiducialList.Add(new HolderFiducialViewModel(PerseusApplication, this, mainWindowViewModel.ViewerControlViewModel, fiducial));
                  }
               }

               ResetFiducialRequests();
            }
            else
            {
               // Removing the holder also ends any open align mode.
               EndAlignmentMode();
            }

            OnPropertyChanged("RotateToHolderEnabled");
            OnPropertyChanged("AcquireFiducialHereEnabled");
            OnPropertyChanged("Fiducials");
         }
      }

      /// <summary>
      /// Walks layer groups recursively; groups themselves are not added. Every leaf goes into
      /// staleDataList and tile layers also into tileLayers, so a group holding a tile layer and a
      /// subgroup with one other layer adds two leaves and one tile layer.
      /// </summary>
      void FillList(IList<ILayer> staleDataList, IList<TileLayer> tileLayers, ILayer layer)
      {
         if (layer is LayerGroup)
         {
            LayerGroup layerGroup = (LayerGroup)layer;

            foreach (ILayer subLayer in layerGroup.Layers)
            {
               FillList(staleDataList, tileLayers, subLayer);
            }
         }
         else
         {
            if (layer is TileLayer)
            {
               tileLayers.Add(layer as TileLayer);
            }
            staleDataList.Add(layer);
         }
      }
      /// <summary>
      /// Collection of holder fiducial view models
      /// </summary>
      public List<HolderFiducialViewModel> Fiducials
      {
         get
         {
            // Never returns null, so UpdateState and the lookups can loop over it before any
            // holder is set.
            if (fiducialList == null)
            {
               fiducialList = new List<HolderFiducialViewModel>();
            }

            return fiducialList;
         }
      }

      #region Commands
      public RelayCommand ShowFiducialCommand
      {
         get
         {
            // Each command is created on first access and reused afterwards, so SetCanExecute
            // calls always reach the instance bound to the view.
            if (showFiducialCommand == null)
            {
               showFiducialCommand = new RelayCommand(param => this.ShowFiducial(param));
            }
            return showFiducialCommand;
         }
      }
      public RelayCommand AcquireAndAlignCommand
      {
         get
         {
            if (acquireAndAlignCommand == null)
            {
               acquireAndAlignCommand = new RelayCommand
               (
                  param => this.AcquireAndAlign()
               );
            }
            return acquireAndAlignCommand;
         }
      }
      public RelayCommand AcquireAllFiducialsCommand
      {
         get
         {
            if (acquireAllFiducialsCommand == null)
            {
               acquireAllFiducialsCommand = new RelayCommand
               (
                  param => this.AcquireFiducials(false)
               );
            }
            return acquireAllFiducialsCommand;
         }
      }
      public RelayCommand AcquireFiducialCommand
      {
         get
         {
            if (acquireFiducialCommand == null)
            {
               acquireFiducialCommand = new RelayCommand
               (
                  delegate (object param)
                  {
                     // The parameter is cast to FiducialInfo and a new request is built for it
                     // instead of reusing the entry in fiducialRequests.
                     List<FiducialRequest> fiducialRequests = new List<FiducialRequest>();
                     fiducialRequests.Add(new FiducialRequest((FiducialInfo)param, null));
                     AcquireFiducials(fiducialRequests, false, false, UpdateState);
                  }
               );
            }
            return acquireFiducialCommand;
         }
      }
      public RelayCommand AcquireFailedFiducialsCommand
      {
         get
         {
            if (acquireFailedFiducialsCommand == null)
            {
               acquireFailedFiducialsCommand = new RelayCommand
               (
                  param => this.AcquireFiducials(true)
               );
            }
            return acquireFailedFiducialsCommand;
         }
      }
      public RelayCommand AlignCommand
      {
         get
         {
            if (alignCommand == null)
            {
               alignCommand = new RelayCommand
               (
                  param => this.AlignAction()
               );
            }
            return alignCommand;
         }
      }
      public RelayCommand QuickAlignCommand
      {
         get
         {
            if (quickAlignCommand == null)
            {
               // Uses three points and no platform ids, so the title names the active microscope
               // manager's plugin.
               quickAlignCommand = new RelayCommand
               (
                  param => this.QuickAlignToHolder(3, null, null)
               );
            }
            return quickAlignCommand;
         }
      }
      public RelayCommand InitializeCommand
      {
         get
         {
            if (initializeCommand == null)
            {
               initializeCommand = new RelayCommand
               (
                  param => this.InitializeHolder()
               );
            }
            return initializeCommand;
         }
      }
      public RelayCommand CloseAlignmentCommand
      {
         get
         {
            if (closelAlignmentCommand == null)
            {
               closelAlignmentCommand = new RelayCommand
               (
                  param => this.CloseAlignmentMode()
               );
            }
            return closelAlignmentCommand;
         }
      }
      public RelayCommand AcquireFiducialHereCommand
      {
         get
         {
            if (acquireFiducialHereCommand == null)
            {
               // The parameter string is converted to a stage point by ParseCommandParameter
               // before acquisition.
               acquireFiducialHereCommand = new RelayCommand
               (
                  param => this.AcquireFiducialHere(ParseCommandParameter(param as string))
               );
            }
            return acquireFiducialHereCommand;
         }
      }

      public RelayCommand ReacquireFiducialCommand
      {
         get
         {
            if (reacquireFiducialCommand == null)
            {
               // Releases the waiting job with Reacquire; the other prompt commands below do the
               // same with Skip, Continue or, after cleanup, Abort.
               reacquireFiducialCommand = new RelayCommand
               (
                  param => this.FinishManualFiducialAdjust(AdjustResponse.Reacquire)
               );
            }
            return reacquireFiducialCommand;
         }
      }

      public RelayCommand SkipFiducialCommand
      {
         get
         {
            if (skipFiducialCommand == null)
            {
               skipFiducialCommand = new RelayCommand
               (
                  param => this.FinishManualFiducialAdjust(AdjustResponse.Skip)
               );
            }
            return skipFiducialCommand;
         }
      }

      public RelayCommand ContinueCommand
      {
         get
         {
            if (continueCommand == null)
            {
               continueCommand = new RelayCommand
               (
                  param => this.FinishManualFiducialAdjust(AdjustResponse.Continue)
               );
            }
            return continueCommand;
         }
      }

      public RelayCommand AbortCommand
      {
         get
         {
            if (abortCommand == null)
            {
               abortCommand = new RelayCommand
               (
                  param => this.AbortManualFiducialAdjust()
               );
            }
            return abortCommand;
         }
      }
      public string PlaceFiducialHeader
      {
         get
         {
            // Uses the fiducial's Name, while AcquireFiducialHereHeader uses the view model's
            // DisplayName.
            if (SelectedFiducial != null)
            {
               return string.Format("Expect fiducial {0} here", SelectedFiducial.Fiducial.Name);
            }
            return "Expect selected fiducial here";
         }
      }
      public RelayCommand PlaceFiducialCommand
      {
         get
         {
            if (placeFiducialCommand == null)
            {
               placeFiducialCommand = new RelayCommand
               (
                  param => this.PlaceFiducialHere(ParseCommandParameter(param as string))
               );
            }
            return placeFiducialCommand;
         }
      }
      #endregion

      /// <summary>
      /// Set to true only by FinishAlign and reset whenever SetHolder receives a different holder.
      /// </summary>
      public bool AlignmentCompleted
      {
         get;
         private set;
      }

      public bool HolderMenuEnabled
      {
         get
         {
            return Holder != null;
         }
      }
      public bool HolderAlignmentMenuVisible
      {
         get
         {
            return holderAlignmentMenuVisible;
         }
         private set
         {
            // Notification is raised only on a real change, like the other flag properties below.
            if (holderAlignmentMenuVisible != value)
            {
               holderAlignmentMenuVisible = value;
               OnPropertyChanged("HolderAlignmentMenuVisible");
            }
         }
      }

      public string AcquireFiducialHereHeader
      {
         get
         {
            if (SelectedFiducial != null)
            {
               return string.Format("Acquire fiducial {0} here", SelectedFiducial.DisplayName);
            }
            return "Acquire fiducial here";
         }
      }
      public bool HolderFiducialButtonsVisible
      {
         get
         {
            return holderFiducialButtonsVisible;
         }
         set
         {
            if (holderFiducialButtonsVisible != value)
            {
               holderFiducialButtonsVisible = value;
               OnPropertyChanged("HolderFiducialButtonsVisible");
            }
         }
      }
      public bool HolderAlignJobButtonsVisible
      {
         get
         {
            return holderAlignJobButtonsVisible;
         }
         set
         {
            if (holderAlignJobButtonsVisible != value)
            {
               holderAlignJobButtonsVisible = value;
               OnPropertyChanged("HolderAlignJobButtonsVisible");
            }
         }
      }
      public Visibility FiducialControlVisible
      {
         get
         {
            return fiducialControlVisible;
         }
         set
         {
            if (fiducialControlVisible != value)
            {
               fiducialControlVisible = value;
               OnPropertyChanged("FiducialControlVisible");
            }
         }
      }

      public bool AcquireFiducialHereEnabled
      {
         get
         {
            // Needs an idle job director, the viewer in holder alignment mode and a selected
            // fiducial; UpdateState, EndAlignmentMode and the SelectedFiducial setter announce
            // changes.
            return PerseusApplication.JobDirector.State == JobState.Idle &&
                    mainWindowViewModel.ViewerControlViewModel.AlignmentMode == AlignmentMode.Holder && selectedFiducial != null;
         }
      }
      public List<FiducialRequest> FiducialRequests
      {
         get
         {
            return fiducialRequests;
         }
      }

      public bool PlaceFiducialEnabled
      {
         get
         {
            // Placing a location is offered only for a selected fiducial that has not been
            // acquired yet.
            return SelectedFiducial != null && !SelectedFiducial.Acquired;
         }
      }

      private HolderFiducialViewModel selectedFiducial;
      public HolderFiducialViewModel SelectedFiducial
      {
         get
         {
            return selectedFiducial;
         }
         set
         {
            // The IsSelected flag moves from the old view model to the new one, and the dependent
            // headers and flags are announced.
            if (selectedFiducial != value)
            {
               if (selectedFiducial != null)
               {
                  selectedFiducial.IsSelected = false;
               }
               selectedFiducial = value;
               if (selectedFiducial != null)
               {
                  selectedFiducial.IsSelected = true;
               }
               OnPropertyChanged("PlaceFiducialEnabled");
               OnPropertyChanged("AcquireFiducialHereEnabled");
               OnPropertyChanged("SelectedFiducial");
               OnPropertyChanged("AcquireFiducialHereHeader");
            }
            // PlaceFiducialCommand is refreshed on every assignment, even when the value is
            // unchanged.
            PlaceFiducialCommand.SetCanExecute(PlaceFiducialEnabled);
         }
      }

      public void ShowFiducial(object parameter)
      {
         // Toggles the fiducial control between collapsed and visible; the parameter is ignored.
         if (FiducialControlVisible == Visibility.Collapsed)
         {
            FiducialControlVisible = Visibility.Visible;
         }
         else
         {
            FiducialControlVisible = Visibility.Collapsed;
         }
      }
      public void ShowFiducialList()
      {
         // Only raises the base request; the list itself is not shown here.
         OnRequestFiducialList();
      }
   }
}
