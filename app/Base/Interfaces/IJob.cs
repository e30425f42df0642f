using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>
    /// A unit of work that the job director runs on its worker thread. <see cref="Run"/> does the
    /// whole job and returns; it throws when the job fails. <see cref="Stop"/> (any thread) asks a
    /// running job to return early, after which its state is <see cref="JobState.Stopped"/>.
    /// Most jobs derive from <see cref="Rendario.Applications.Perseus.Base.Job"/>.
    /// </summary>
    public interface IJob
    {
        Guid Guid { get; }
        string DisplayName { get; }
        JobState State { get; }
        /// <summary>Progress from 0 to 1.</summary>
        double Progress { get; }
        string CurrentActivityDescription { get; }
        TimeSpan? TimeRemaining { get; }

        event EventHandler ProgressChanged;
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler StateChanged;
        /// <summary>Raised by the job on its thread; the job reads CanContinue once the handlers return.</summary>
        event EventHandler<WarningEventArgs> Warning;

        void Run();
        void Stop();
    }
}
