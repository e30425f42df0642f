/*
 * Mirrors one job task for display by copying the task's name, progress, state, activity text and
 * remaining time into properties that raise change notifications. The constructor takes an initial
 * snapshot, then subscribes one handler to all five of the task's change events. Whichever event
 * fires, the handler passes Update to Asynchronize, and Update re-reads every value. Setters
 * notify only when a value differs, so a refresh reports just what changed. UnHookFromTask must be
 * called when the view model is discarded to detach those five subscriptions.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    using Rendario.Applications.Perseus.Base.Interfaces;
    using System;
  
    public class JobTaskViewModel : ViewModelBase
    {
        private string displayName;
        private double? progress = null;
        private JobState jobState;
        private bool completed;
        private string currentActivity;
        private TimeSpan? timeRemaining = null;

        public IJobTask JobTask { get; set; }

        public JobTaskViewModel(IJobTask task)
        {
            JobTask = task;
            // The first snapshot is taken synchronously and before any event is hooked, so the
            // properties hold values as soon as construction returns.
            Update();

            JobTask.ProgressChanged += new EventHandler(JobTaskChanged);
            JobTask.DisplayNameChanged += new EventHandler(JobTaskChanged);
            JobTask.StateChanged += new EventHandler(JobTaskChanged);
            JobTask.CurrentActivityDescriptionChanged += new EventHandler(JobTaskChanged);
            JobTask.TimeRemainingChanged += new EventHandler(JobTaskChanged);
        }

        /// <summary>
        /// Detaches from the task's events once this view model is dropped from the list.
        /// </summary>
        public void UnHookFromTask()
        {
            // Removing a newly created delegate works because delegates compare equal when their
            // target and method match.
            JobTask.ProgressChanged -= new EventHandler(JobTaskChanged);
            JobTask.DisplayNameChanged -= new EventHandler(JobTaskChanged);
            JobTask.StateChanged -= new EventHandler(JobTaskChanged);
            JobTask.CurrentActivityDescriptionChanged -= new EventHandler(JobTaskChanged);
            JobTask.TimeRemainingChanged -= new EventHandler(JobTaskChanged);
        }

        private void JobTaskChanged(object sender, EventArgs e)
        {
            // Any of the five events causes a full re-read of the task; the event arguments are
            // not used.
            Asynchronize(new Action(Update));
        }

        private void Update()
        {
            DisplayName = JobTask.DisplayName;
            Progress = JobTask.Progress;
            JobState = JobTask.State;
            // Completed is derived from the state rather than read from the task, and it is
            // assigned after JobState so the two always agree after an Update.
            Completed = JobState == JobState.Completed;
            CurrentActivity = JobTask.CurrentActivityDescription;
            TimeRemaining = JobTask.TimeRemaining;
        }

        public string DisplayName
        {
            get { return displayName; }
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public double? Progress
        {
            get { return progress; }
            set
            {
                // This is a lifted comparison on double?: going from null to 0 counts as a change
                // and notifies, while null to null does not.
                if (progress != value)
                {
                    progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        public JobState JobState
        {
            get { return jobState; }
            set
            {
                if (jobState != value)
                {
                    jobState = value;
                    OnPropertyChanged("JobState");
                }
            }
        }

        public bool Completed
        {
            get { return completed; }
            set
            {
                if (completed != value)
                {
                    completed = value;
                    OnPropertyChanged("Completed");
                }
            }
        }

        public string CurrentActivity
        {
            get { return currentActivity; }
            set
            {
                if (currentActivity != value)
                {
                    currentActivity = value;
                    OnPropertyChanged("CurrentActivity");
                }
            }
        }

        public TimeSpan? TimeRemaining
        {
            get { return timeRemaining; }
            set
            {
                if (timeRemaining != value)
                {
                    timeRemaining = value;
                    OnPropertyChanged("TimeRemaining");
                }
            }
        }
    }
}
