using System;
using System.Collections.Generic;
using System.IO;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>
    /// Runs queued jobs one at a time on a worker thread. While a job runs it stays first in
    /// <see cref="QueuedJobs"/>; it leaves the queue when it has completed or failed.
    /// </summary>
    public interface IJobDirector
    {
        JobState State { get; }
        bool CanStart { get; }
        bool CanStop { get; }
        IJob CurrentJob { get; }
        /// <summary>A snapshot of the queue, the running job first.</summary>
        IList<IJob> QueuedJobs { get; }
        /// <summary>Progress of the current job, 0 to 1.</summary>
        double Progress { get; }
        string CurrentActivityDescription { get; }
        TimeSpan? TimeRemaining { get; }

        event EventHandler StateChanged;
        event EventHandler CanStartChanged;
        event EventHandler ProgressChanged;
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler QueuedJobsChanged;
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        event EventHandler<JobEventArgs> JobStarted;
        event EventHandler<JobEventArgs> JobCompleted;
        /// <summary>A job failed; the exception is in the args.</summary>
        event ErrorEventHandler Error;
        /// <summary>A job asks whether to go on; CanContinue is read after the handlers return.</summary>
        event EventHandler<WarningEventArgs> Warning;

        void QueueJob(IJob job);
        void DequeueJob(IJob job);
        /// <summary>Runs <paramref name="job"/> at once: a running job is stopped and queued behind it.</summary>
        void PreemptJob(IJob job);
        void ClearQueue();
        void ClearQueueOfAllButCurrentJob();
        void BringJobToFront(IJob job);
        void BringJobForward(IJob job);
        void SendJobBack(IJob job);
        void SendJobToBack(IJob job);
        void Start();
        void Stop();
    }
}
