// Stands in for the maker's background process base (Rendario.Applications.Common).
using System;
using System.Diagnostics;
using System.Threading;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Runs <see cref="DoWork"/> on a worker thread: Started, then ProgressChanged as the work
    /// reports, then Finished (with the exception, if any, also kept in <see cref="Exception"/>).
    /// </summary>
    public abstract class BackgroundProcess : IBackgroundProcess, IDisposable
    {
        private volatile bool cancelRequested;
        private Stopwatch clock;

        public event EventHandler Started;
        public event EventHandler<ProcessProgressEventArgs> ProgressChanged;
        public event EventHandler<ProcessFinishedEventArgs> Finished;

        public Exception Exception { get; private set; }

        public bool IsRunning { get; private set; }

        /// <summary>Starts the work on a worker thread and returns at once.</summary>
        public void Run()
        {
            if (IsRunning)
                throw new InvalidOperationException("The process is already running.");
            IsRunning = true;
            cancelRequested = false;
            Exception = null;
            var thread = new Thread(Execute) { IsBackground = true, Name = GetType().Name };
            thread.Start();
        }

        public void Cancel()
        {
            cancelRequested = true;
        }

        private void Execute()
        {
            clock = Stopwatch.StartNew();
            Started?.Invoke(this, EventArgs.Empty);
            try
            {
                DoWork();
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            IsRunning = false;
            Finished?.Invoke(this, new ProcessFinishedEventArgs(Exception));
        }

        protected abstract void DoWork();

        /// <summary>Throws OperationCanceledException when Cancel was called.</summary>
        protected void ThrowIfCancelled()
        {
            if (cancelRequested)
                throw new OperationCanceledException("Cancelled.");
        }

        /// <summary>Reports progress (0..100) with the remaining time extrapolated from the elapsed time.</summary>
        protected void ReportProgress(double percentage)
        {
            ThrowIfCancelled();
            TimeSpan left = percentage > 0
                ? TimeSpan.FromTicks((long)(clock.Elapsed.Ticks * (100 - percentage) / percentage))
                : TimeSpan.Zero;
            ProgressChanged?.Invoke(this, new ProcessProgressEventArgs(percentage, left));
        }

        public virtual void Dispose()
        {
            Cancel();
        }
    }
}
