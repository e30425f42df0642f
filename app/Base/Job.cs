using System;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Base
{
    /// <summary>
    /// Base of the program's jobs: state, progress, activity text and time remaining are kept
    /// here; a job writes <see cref="Execute"/>, reports through <see cref="ReportProgress"/>, asks
    /// through <see cref="RaiseWarning"/> and returns early once <see cref="StopRequested"/> is true.
    /// A job is also a background task (<see cref="IJobTask"/>), so a job on a tile layer is listed among that layer's tasks.
    /// </summary>
    public abstract class Job : IJob, IJobTask
    {
        private volatile bool stopRequested;
        private JobState state = JobState.Idle;
        private double progress;
        private string currentActivityDescription = string.Empty;
        private DateTime startTime;

        protected Job(string displayName)
        {
            Guid = Guid.NewGuid();
            DisplayName = displayName;
        }

        public event EventHandler ProgressChanged;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler StateChanged;
        public event EventHandler<WarningEventArgs> Warning;
        public event EventHandler DisplayNameChanged;
        public event EventHandler TimeRemainingChanged;

        public Guid Guid { get; }

        public string DisplayName { get; protected set; }

        public JobState State => state;

        public double Progress => progress;

        double? IJobTask.Progress => progress;

        public string CurrentActivityDescription => currentActivityDescription;

        /// <summary>Estimated from the time taken so far and the progress; null before any progress.</summary>
        public TimeSpan? TimeRemaining
        {
            get
            {
                double p = progress;
                if (state != JobState.Running || p <= 0 || p >= 1)
                    return null;
                var elapsed = DateTime.UtcNow - startTime;
                return TimeSpan.FromTicks((long)(elapsed.Ticks * (1 - p) / p));
            }
        }

        /// <summary>True once <see cref="Stop"/> was called during this run.</summary>
        protected bool StopRequested => stopRequested;

        /// <summary>Does the job's work; throws on failure.</summary>
        protected abstract void Execute();

        /// <summary>Runs the job; a Stop that came just before (while it was being started) is honoured.</summary>
        public void Run()
        {
            startTime = DateTime.UtcNow;
            SetProgress(0);
            SetState(JobState.Running);
            try
            {
                Execute();
            }
            catch
            {
                stopRequested = false;
                SetState(JobState.Failed);
                throw;
            }
            bool stopped = stopRequested;
            stopRequested = false;
            if (stopped)
            {
                SetState(JobState.Stopped);
            }
            else
            {
                SetProgress(1);
                SetState(JobState.Completed);
            }
        }

        public virtual void Stop()
        {
            stopRequested = true;
        }

        /// <summary>Sets the progress (0 to 1) and, when given, the activity text.</summary>
        protected void ReportProgress(double value, string activity = null)
        {
            if (activity != null && activity != currentActivityDescription)
            {
                currentActivityDescription = activity;
                CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
            }
            SetProgress(value);
        }

        /// <summary>Asks the listeners whether to go on; true when the job may continue.</summary>
        protected bool RaiseWarning(object warning)
        {
            var e = new WarningEventArgs(warning);
            Warning?.Invoke(this, e);
            return e.CanContinue;
        }

        private void SetProgress(double value)
        {
            value = Math.Max(0, Math.Min(1, value));
            if (value != progress)
            {
                progress = value;
                ProgressChanged?.Invoke(this, EventArgs.Empty);
                TimeRemainingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void SetState(JobState value)
        {
            if (value != state)
            {
                state = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string ToString() => DisplayName;
    }
}
