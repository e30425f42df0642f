using System;
using System.Collections;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.Interfaces;
using System.Linq;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// The ViewModel for the Job Control View.
    /// Provides control of a job director: the ability to start and stop jobs
    /// and the interaction with the queue of jobs.
    /// </summary>
    public class JobControlViewModel : ViewModelBase
    {
        #region member fields
        private readonly IJobDirector jobDirector;
        private bool startEnabled;
        private bool stopEnabled;
        private bool jobQueueEnabled;
        private bool dequeueEnabled;
        private bool clearQueueEnabled;
        private bool bringToFrontEnabled;
        private bool bringForwardEnabled;
        private bool sendBackEnabled;
        private bool sendToBackEnabled;
        private Object selectedQueueItem;
        private ICommand startCommand;
        private ICommand stopCommand;
        private ICommand dequeueCommand;
        private ICommand clearQueueCommand;
        private ICommand bringToFrontCommand;
        private ICommand bringForwardCommand;
        private ICommand sendBackCommand;
        private ICommand sendToBackCommand;
        #endregion
        #region constructor
        /// <summary>
        /// Subscribes to every director event that affects the displayed state, then computes the
        /// initial button states.
        /// </summary>
        public JobControlViewModel(IJobDirector director)
        {
            jobDirector = director;
            jobDirector.CurrentActivityDescriptionChanged += jobDirector_CurrentActivityDescriptionChanged;
            jobDirector.ProgressChanged += jobDirector_ProgressChanged;
            jobDirector.QueuedJobsChanged += jobDirector_QueuedJobsChanged;
            jobDirector.StateChanged += jobDirector_StateChanged;
            jobDirector.CurrentJobChanged += jobDirector_CurrentJobChanged;
            jobDirector.CanStartChanged += jobDirector_CanStartChanged;

            UpdateState();
        }
        #endregion
        #region Job director event handlers
        private void jobDirector_CurrentActivityDescriptionChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("CurrentActivityDescription");

        }
        private void jobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            UpdateState();
            OnPropertyChanged("CurrentQueueItem");
        }
        private void jobDirector_StateChanged(object sender, EventArgs e)
        {
            // TimeRemaining is refreshed here and on progress changes, because the director has no
            // event of its own for it.
            UpdateState();
            //kind of a hack since there are no other events that get fired when 
            // time remaining gets a change.
            OnPropertyChanged("TimeRemaining");
        }
        private void jobDirector_QueuedJobsChanged(object sender, EventArgs e)
        {
            UpdateState();
            OnPropertyChanged("JobQueueItems");
        }
        private void jobDirector_ProgressChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("Progress");
            OnPropertyChanged("TimeRemaining");
        }
        void jobDirector_CanStartChanged(object sender, EventArgs e)
        {
            UpdateState();
        }
        #endregion
        #region State calculation
        /// <summary>
        /// Start and Stop first take the director's values; the state switch below may then force
        /// them off. The selected index is -1 when nothing is selected or the selection is not a
        /// queued IJob.
        /// </summary>
        private void UpdateState()
        {
            StopEnabled = jobDirector.CanStop;
            StartEnabled = jobDirector.CanStart;
            var queue = jobDirector.QueuedJobs.ToList();
            int selectedIndex = -1;
            if(SelectedQueueItem != null)
            {
                selectedIndex = queue.IndexOf(SelectedQueueItem as IJob);
            }
            switch (jobDirector.State)
            {
                // When idle the whole queue can be edited. Only index 0 cannot move forward, and
                // only the last index cannot move back.
                case JobState.Idle:
                    JobQueueEnabled = true;
                    DequeueEnabled = selectedQueueItem != null && queue.Count > 0;
                    BringForwardEnabled = SelectedQueueItem != null &&
                                          selectedIndex > 0;
                    BringToFrontEnabled = SelectedQueueItem != null &&
                                          selectedIndex > 0;
                    SendBackEnabled = SelectedQueueItem != null &&
                                      selectedIndex >= 0 && selectedIndex < queue.Count - 1;
                    SendToBackEnabled = SelectedQueueItem != null &&
                                      selectedIndex >= 0 && selectedIndex < queue.Count - 1;
                    break;
                // While running, the current job cannot be moved or removed. Moving forward needs
                // index 2 or more, so jobs at indices 0 and 1 are never moved forward.
                case JobState.Running:
                    StartEnabled = false;
                    JobQueueEnabled = false;
                    DequeueEnabled = SelectedQueueItem != null &&
                                     CurrentQueueItem != SelectedQueueItem;
                    BringForwardEnabled = SelectedQueueItem != null &&
                                          CurrentQueueItem != SelectedQueueItem &&
                                          selectedIndex > 1;
                    BringToFrontEnabled = SelectedQueueItem != null &&
                                          CurrentQueueItem != SelectedQueueItem &&
                                          selectedIndex > 1;
                    SendBackEnabled = SelectedQueueItem != null &&
                                      CurrentQueueItem != SelectedQueueItem &&
                                      selectedIndex >= 0 && selectedIndex < queue.Count - 1;
                    SendToBackEnabled = SelectedQueueItem != null &&
                                      CurrentQueueItem != SelectedQueueItem &&
                                      selectedIndex >= 0 && selectedIndex < queue.Count - 1;
                    break;
                // Every other director state disables all controls, including Stop.
                default:
                    StartEnabled = false;
                    StopEnabled = false;
                    JobQueueEnabled = false;
                    DequeueEnabled = false;
                    BringForwardEnabled = false;
                    BringToFrontEnabled = false;
                    SendBackEnabled = false;
                    SendToBackEnabled = false;
                    break;
            }
            ((RelayCommand)DequeueCommand).SetCanExecute(DequeueEnabled);
            // Clear is computed for every state from the queue snapshot taken above.
            ClearQueueEnabled = EnabledClearQueue(queue);
        }

        /// <summary>
        /// Clear does nothing useful when the queue is empty, or when its only entry is the current
        /// job (matched by Guid), because clearing keeps the current job. For example, a queue of
        /// [current, A] enables Clear, while [current] alone does not.
        /// </summary>
        private bool EnabledClearQueue(IList<IJob> queuedJobs)
        {
            if(queuedJobs.Count == 0)
            {
                return false;
            }
            if (queuedJobs.Count == 1)
            {
                if(jobDirector.CurrentJob != null)
                {
                    if (queuedJobs[0].Guid.Equals(jobDirector.CurrentJob.Guid))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion
        #region properties
        /// <summary>
        /// Gets the current job's progress as a percent from [0, 1.0].
        /// </summary>
        /// <value>The progress.</value>
        public double Progress
        {
            get { return jobDirector.Progress; }
        }
        /// <summary>
        /// Gets the current job's activity description.
        /// </summary>
        /// <value>The current activity description.</value>
        public string CurrentActivityDescription
        {
            get { return jobDirector.CurrentActivityDescription; }
        }
        /// <summary>
        /// Gets the estimated time remaining.
        /// </summary>
        /// <value>The time remaining.</value>
        public TimeSpan? TimeRemaining
        {
            get { return jobDirector.TimeRemaining; }
        }

        /// <summary>
        /// Gets a value indicating whether job start is enabled.
        /// </summary>
        /// <value><c>true</c> if job start is enabled; otherwise, <c>false</c>.</value>
        public bool StartEnabled
        {
            get { return startEnabled; }
            private set
            {
                // The equality guard skips change notifications when the value is unchanged.
                if(startEnabled == value)
                {
                    return;
                }
                startEnabled = value;
                OnPropertyChanged("StartEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether job stop is enabled.
        /// </summary>
        /// <value><c>true</c> if job stop is enabled; otherwise, <c>false</c>.</value>
        public bool StopEnabled
        {
            get { return stopEnabled; }
            private set
            {
                stopEnabled = value;
                OnPropertyChanged("StopEnabled");
            }
        }
        /// <summary>
        /// Gets a value indicating whether changes to the job queue are enabled.
        /// </summary>
        /// <value><c>true</c> if job queue changes are enabled; otherwise, <c>false</c>.</value>
        public bool JobQueueEnabled
        {
            get { return jobQueueEnabled; }
            private set
            {
                jobQueueEnabled = value;
                OnPropertyChanged("JobQueueEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether removal of a job from the queue is enabled.
        /// </summary>
        /// <value><c>true</c> if job dequeue is enabled; otherwise, <c>false</c>.</value>
        public bool DequeueEnabled
        {
            get { return dequeueEnabled; }
            private set
            {
                dequeueEnabled = value;
                OnPropertyChanged("DequeueEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether clearing the job queue is enabled.
        /// </summary>
        /// <value><c>true</c> if job queue clear is enabled; otherwise, <c>false</c>.</value>
        public bool ClearQueueEnabled
        {
            get { return clearQueueEnabled; }
            private set
            {
                clearQueueEnabled = value;
                OnPropertyChanged("ClearQueueEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether moving the selected job to the front of
        /// the queue is enabled.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if job queue bring to front of queue is enabled; otherwise, 
        ///     <c>false</c>.
        /// </value>
        public bool BringToFrontEnabled
        {
            get { return bringToFrontEnabled; }
            private set
            {
                if(bringToFrontEnabled == value)
                {
                    return;
                }
                bringToFrontEnabled = value;
                OnPropertyChanged("BringToFrontEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether moving the selected job to forward one spot in the queue is enabled.
        /// </summary>
        /// <value><c>true</c> if job queue bring forward is enabled; otherwise, <c>false</c>.</value>
        public bool BringForwardEnabled
        {
            get { return bringForwardEnabled; }
            private set
            {
                if (bringForwardEnabled == value)
                {
                    return;
                }
                bringForwardEnabled = value;
                OnPropertyChanged("BringForwardEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether moving the selected job back one spot in the queue is enabled.
        /// </summary>
        /// <value><c>true</c> if job queue send back is enabled; otherwise, <c>false</c>.</value>
        public bool SendBackEnabled
        {
            get { return sendBackEnabled; }
            private set
            {
                if (sendBackEnabled == value)
                {
                    return;
                }
                sendBackEnabled = value;
                OnPropertyChanged("SendBackEnabled");
            }
        }

        /// <summary>
        /// Gets a value indicating whether moving the selected job to the end of the queue is enabled.
        /// </summary>
        /// <value><c>true</c> if job queue send to back is enabled; otherwise, <c>false</c>.</value>
        public bool SendToBackEnabled
        {
            get { return sendToBackEnabled; }
            private set
            {
                if (sendToBackEnabled == value)
                {
                    return;
                }
                sendToBackEnabled = value;
                OnPropertyChanged("SendToBackEnabled");
            }
        }
        /// <summary>
        /// Gets the job queue items.
        /// </summary>
        /// <value>The job queue items.</value>
        public IEnumerable JobQueueItems { get { return jobDirector.QueuedJobs; } }
        /// <summary>
        /// Gets the current queue item.
        /// </summary>
        /// <value>The current queue item.</value>
        public Object CurrentQueueItem { get { return jobDirector.CurrentJob; } }

        /// <summary>
        /// Gets or sets the selected queue item.
        /// </summary>
        /// <value>The selected queue item.</value>
        public Object SelectedQueueItem
        {
            get { return selectedQueueItem; }
            // UpdateState runs before SelectedQueueItem is raised, so bound controls read enabled
            // flags that already match the new selection.
            set
            {
                if (selectedQueueItem == value)
                {
                    return;
                }
                selectedQueueItem = value;
                UpdateState();
                OnPropertyChanged("SelectedQueueItem");
            }
        }
        #endregion
        #region commands
        /// <summary>
        /// Gets the start command.
        /// </summary>
        /// <value>The start command.</value>
        public ICommand StartCommand
        {
            // The command is created on first access and reused afterwards, so every binding gets
            // the same instance.
            get { return startCommand ?? (startCommand = new RelayCommand(param => Start())); }
        }

        /// <summary>
        /// Gets the stop command.
        /// </summary>
        /// <value>The stop command.</value>
        public ICommand StopCommand
        {
            get { return stopCommand ?? (stopCommand = new RelayCommand(param => Stop())); }
        }
        /// <summary>
        /// Gets the dequeue command.
        /// </summary>
        /// <value>The dequeue command.</value>
        public ICommand DequeueCommand
        {
            get { return dequeueCommand ?? (dequeueCommand = new RelayCommand(param => Dequeue()))
                    ; }
        }
        /// <summary>
        /// Gets the clear queue command.
        /// </summary>
        /// <value>The clear queue command.</value>
        public ICommand ClearQueueCommand
        {
            get
            {
                return clearQueueCommand ??
                       (clearQueueCommand = new RelayCommand(param => ClearQueue()));
            }
        }
        /// <summary>
        /// Gets the bring to front command.
        /// </summary>
        /// <value>The bring to front command.</value>
        public ICommand BringToFrontCommand
        {
            get
            {
                return bringToFrontCommand ??
                       (bringToFrontCommand = new RelayCommand(param => BringToFront()));
            }
        }
        /// <summary>
        /// Gets the bring forward command.
        /// </summary>
        /// <value>The bring forward command.</value>
        public ICommand BringForwardCommand
        {
            get
            {
                return bringForwardCommand ??
                       (bringForwardCommand = new RelayCommand(param => BringForward()));
            }
        }
        /// <summary>
        /// Gets the send back command.
        /// </summary>
        /// <value>The send back command.</value>
        public ICommand SendBackCommand
        {
            get
            {
                return sendBackCommand ??
                       (sendBackCommand = new RelayCommand(param => SendBack()));
            }
        }
        /// <summary>
        /// Gets the send to back command.
        /// </summary>
        /// <value>The send to back command.</value>
        public ICommand SendToBackCommand
        {
            get
            {
                return sendToBackCommand ??
                       (sendToBackCommand = new RelayCommand(param => SendToBack()));
            }
        }
        #endregion
        #region command execution
        private void ClearQueue()
        {
            // The job currently running stays in the queue.
            jobDirector.ClearQueueOfAllButCurrentJob();
        }

        /// <summary>
        /// Dequeues the selected job.
        /// </summary>
        public void Dequeue()
        {
            // The selection is cast with "as", so a selected item that is not an IJob reaches the
            // director as null. The same applies to the move commands below.
            jobDirector.DequeueJob(SelectedQueueItem as IJob);
        }
        /// <summary>
        /// Brings the selected job to front of the queue.
        /// </summary>
        private void BringToFront()
        {
            jobDirector.BringJobToFront(SelectedQueueItem as IJob);
        }

        /// <summary>
        /// Brings the selected job to forward one spot in the queue.
        /// </summary>
        private void BringForward()
        {
            jobDirector.BringJobForward(SelectedQueueItem as IJob);
        }

        /// <summary>
        /// Sends the selected job back one spot in the queue.
        /// </summary>
        private void SendBack()
        {
            jobDirector.SendJobBack(SelectedQueueItem as IJob);
        }

        /// <summary>
        /// Sends the selected job to the end of the queue.
        /// </summary>
        private void SendToBack()
        {
            jobDirector.SendJobToBack(SelectedQueueItem as IJob);
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            jobDirector.Start();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            jobDirector.Stop();
        }
        #endregion
    }
}
