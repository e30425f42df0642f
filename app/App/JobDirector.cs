/*
 * Keeps an ordered queue of jobs and runs them one at a time on a background thread, forwarding
 * each job's progress, activity and warning events as its own. Start moves the state from Idle to
 * Running and Stop moves it from Running to Stopping. The state returns to Idle only when the
 * worker loop ends, whether it was stopped or the queue ran dry. The queue, state, current job and
 * worker are touched only under the sync lock, and events are raised after it is released. While a
 * run is under way, index 0 of the queue is the current job, and the reordering methods keep it
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Runs the queued jobs one after the other on its own worker thread. The running job stays
    /// first in the queue until it has completed or failed; a stopped job stays queued and runs
    /// again at the next Start. Events are raised on the thread that caused them (mostly the
    /// worker thread).
    /// </summary>
    public class JobDirector : IJobDirector
    {
        /// <summary>
        /// Guards every field below; all events are raised outside it.
        /// </summary>
        private readonly object sync = new object();
        private readonly List<IJob> queue = new List<IJob>();
        private JobState state = JobState.Idle;
        private IJob currentJob;
        private Thread worker;
        /// <summary>
        /// Set by Stop and cleared by Start; the worker loop checks it before taking each job, so a
        /// stop ends the run once the current job returns.
        /// </summary>
        private bool stopRequested;

        public event EventHandler StateChanged;
        public event EventHandler CanStartChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler QueuedJobsChanged;
        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        public event EventHandler<JobEventArgs> JobStarted;
        public event EventHandler<JobEventArgs> JobCompleted;
        public event ErrorEventHandler Error;
        public event EventHandler<WarningEventArgs> Warning;

        public JobState State { get { lock (sync) return state; } }

        public bool CanStart { get { lock (sync) return state == JobState.Idle && queue.Count > 0; } }

        public bool CanStop { get { lock (sync) return state == JobState.Running; } }

        public IJob CurrentJob { get { lock (sync) return currentJob; } }

        public IList<IJob> QueuedJobs { get { lock (sync) return queue.ToArray(); } }

        /// <summary>
        /// These three read the current job at call time; with no current job they give 0, an empty
        /// string and null.
        /// </summary>
        public double Progress => CurrentJob?.Progress ?? 0;

        public string CurrentActivityDescription => CurrentJob?.CurrentActivityDescription ?? string.Empty;

        public TimeSpan? TimeRemaining => CurrentJob?.TimeRemaining;

        public void QueueJob(IJob job)
        {
            if (job == null)
                return;
            lock (sync)
            {
                if (queue.Contains(job))
                    return;
                queue.Add(job);
            }
            OnQueueChanged();
        }

        public void DequeueJob(IJob job)
        {
            lock (sync)
            {
                // The running job can't be dequeued, and a job that isn't queued changes nothing
                // and raises no event.
                if (job == null || IsRunning(job) || !queue.Remove(job))
                    return;
            }
            OnQueueChanged();
        }

        public void ClearQueue()
        {
            lock (sync)
            {
                queue.RemoveAll(j => !IsRunning(j));
            }
            OnQueueChanged();
        }

        public void ClearQueueOfAllButCurrentJob()
        {
            lock (sync)
            {
                // Unlike ClearQueue, this ignores the state: it keeps whichever job is current, or
                // empties the queue when there is none.
                queue.RemoveAll(j => j != currentJob);
            }
            OnQueueChanged();
        }

        /// <summary>Moves the job to the front, behind the running job.</summary>
        public void BringJobToFront(IJob job) => Move(job, i => FirstMovableIndex);

        /// <summary>Moves the job one place forward, never ahead of the running job.</summary>
        public void BringJobForward(IJob job) => Move(job, i => Math.Max(FirstMovableIndex, i - 1));

        /// <summary>
        /// The index is clamped to the last one, so a job already at the back stays put: with three
        /// jobs, index 2 gives min(2, 3) = 2 and Move returns without an event.
        /// </summary>
        public void SendJobBack(IJob job) => Move(job, i => Math.Min(queue.Count - 1, i + 1));

        public void SendJobToBack(IJob job) => Move(job, i => queue.Count - 1);

        /// <summary>
        /// Puts the job at index 0, adding it if it wasn't queued, ahead even of a running job. A
        /// running job is only told to stop; if its Run then returns in the Stopped state, it stays
        /// queued behind the new one and the loop takes index 0 next. When idle, Start runs the new
        /// job first; while stopping, it waits at the front for the next Start.
        /// </summary>
        public void PreemptJob(IJob job)
        {
            if (job == null)
                return;
            IJob interrupted = null;
            lock (sync)
            {
                queue.Remove(job);
                queue.Insert(0, job);
                if (state == JobState.Running && currentJob != null)
                    interrupted = currentJob;
            }
            OnQueueChanged();
            if (interrupted != null)
                interrupted.Stop();
            else
                Start();
        }

        public void Start()
        {
            Thread thread;
            lock (sync)
            {
                // Start does nothing while the director is running or stopping, or when the queue
                // is empty; CanStart reports the same condition.
                if (state != JobState.Idle || queue.Count == 0)
                    return;
                state = JobState.Running;
                stopRequested = false;
                worker = thread = new Thread(RunQueue) { IsBackground = true, Name = "Job director" };
            }
            RaiseStateChanged();
            thread.Start();
        }

        /// <summary>Stops the running job; the director goes idle once it has returned.</summary>
        public void Stop()
        {
            IJob job;
            lock (sync)
            {
                if (state != JobState.Running)
                    return;
                state = JobState.Stopping;
                stopRequested = true;
                job = currentJob;
            }
            RaiseStateChanged();
            job?.Stop();
        }

        /// <summary>Stops and waits (up to <paramref name="timeout"/>) for the worker thread to end.</summary>
        public void Shutdown(TimeSpan timeout)
        {
            Stop();
            Thread thread;
            lock (sync)
                thread = worker;
            // Join waits at most the given timeout and its result is not used, so Shutdown returns
            // even when the job hasn't ended.
            thread?.Join(timeout);
        }

        /// <summary>
        /// While not idle, index 0 holds the job the worker took, so moves may only target index 1
        /// and beyond.
        /// </summary>
        private int FirstMovableIndex => state == JobState.Idle ? 0 : 1;

        private bool IsRunning(IJob job) => state != JobState.Idle && job == currentJob;

        private void Move(IJob job, Func<int, int> newIndex)
        {
            lock (sync)
            {
                int index = job == null ? -1 : queue.IndexOf(job);
                if (index < 0 || IsRunning(job))
                    return;
                int target = newIndex(index);
                // This rejects no-op moves and moves ahead of the running job. For example, with
                // [A running, B, C], BringJobForward(C) gives max(1, 1) = 1 and the queue becomes
                // [A, C, B]. BringJobForward(B) also gives 1, which equals its index, so nothing
                // changes.
                if (target == index || target < FirstMovableIndex)
                    return;
                queue.RemoveAt(index);
                queue.Insert(target, job);
            }
            OnQueueChanged();
        }

        private void RunQueue()
        {
            while (true)
            {
                IJob job;
                IJob previous;
                lock (sync)
                {
                    // The loop ends after the current job once Stop was called, or when the queue
                    // has run dry.
                    if (stopRequested || queue.Count == 0)
                        break;
                    previous = currentJob;
                    // The job stays at index 0 while it runs; RunJob removes it afterwards unless
                    // it was stopped.
                    job = currentJob = queue[0];
                }
                CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(previous, job));
                RaiseJobValuesChanged();
                JobStarted?.Invoke(this, new JobEventArgs(job));
                RunJob(job);
            }

            IJob last;
            lock (sync)
            {
                state = JobState.Idle;
                worker = null;
                last = currentJob;
            }
            // The last job is still current while the idle state is raised, so handlers can tell which job ended.
            RaiseStateChanged();
            lock (sync)
            {
                // A StateChanged handler may have started a new run and set another current job.
                // Only if none did is the finished job cleared and CurrentJobChanged raised with
                // null.
                if (state == JobState.Idle && currentJob == last)
                    currentJob = null;
                else
                    last = null;
            }
            if (last != null)
            {
                CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs(last, null));
                RaiseJobValuesChanged();
            }
        }

        private void RunJob(IJob job)
        {
            // The job's events are forwarded with the director as sender, and they are
            // unsubscribed in finally, so a job that runs again later doesn't raise them twice.
            EventHandler progress = (s, e) => ProgressChanged?.Invoke(this, EventArgs.Empty);
            EventHandler activity = (s, e) => CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
            EventHandler<WarningEventArgs> warning = (s, e) => Warning?.Invoke(this, e);
            job.ProgressChanged += progress;
            job.CurrentActivityDescriptionChanged += activity;
            job.Warning += warning;
            bool failed = false;
            try
            {
                job.Run();
            }
            catch (Exception ex)
            {
                failed = true;
                // A failure is logged and reported through Error, but it doesn't end the loop by
                // itself: the failed job is removed below and the next one is taken.
                Log.WriteException("Job failed: " + job.DisplayName, "Error", "JobDirector", ex);
                Error?.Invoke(this, new ErrorEventArgs(ex));
            }
            finally
            {
                job.ProgressChanged -= progress;
                job.CurrentActivityDescriptionChanged -= activity;
                job.Warning -= warning;
            }

            // A stopped job (by Stop or by a preempting job) stays queued.
            if (failed || job.State != JobState.Stopped)
            {
                lock (sync)
                    queue.Remove(job);
                OnQueueChanged();
                JobCompleted?.Invoke(this, new JobEventArgs(job));
            }
        }

        private void OnQueueChanged()
        {
            QueuedJobsChanged?.Invoke(this, EventArgs.Empty);
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseJobValuesChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
