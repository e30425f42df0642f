using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>A job started or completed.</summary>
    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }

    /// <summary>The director's current job changed (to null when it went idle).</summary>
    public class CurrentJobChangedEventArgs : EventArgs
    {
        public CurrentJobChangedEventArgs(IJob previousJob, IJob currentJob)
        {
            PreviousJob = previousJob;
            CurrentJob = currentJob;
        }

        public IJob PreviousJob { get; }
        public IJob CurrentJob { get; }
    }

    /// <summary>
    /// A job met a problem it can work around. The handler decides by setting
    /// <see cref="CanContinue"/> (default true); the job reads it once the handlers have returned.
    /// </summary>
    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(object warning)
        {
            Warning = warning;
            CanContinue = true;
        }

        public object Warning { get; }
        public bool CanContinue { get; set; }
    }
}
