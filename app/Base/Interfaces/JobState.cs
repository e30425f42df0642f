namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>State of a job, of a background task, and of the job director.</summary>
    public enum JobState
    {
        /// <summary>Not running (the director with nothing running; a job not started yet).</summary>
        Idle = 0,
        /// <summary>Same as <see cref="Idle"/>: some callers test the idle director against None.</summary>
        None = Idle,
        Running,
        /// <summary>A stop was asked for and the running job has not returned yet.</summary>
        Stopping,
        /// <summary>The job returned early because it was stopped; it can be run again.</summary>
        Stopped,
        Completed,
        Failed
    }
}
