using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>A background task working on a layer (e.g. building a pyramid), listed per layer.</summary>
    public interface IJobTask
    {
        string DisplayName { get; }
        /// <summary>0 to 1; null while unknown.</summary>
        double? Progress { get; }
        JobState State { get; }
        string CurrentActivityDescription { get; }
        TimeSpan? TimeRemaining { get; }

        event EventHandler DisplayNameChanged;
        event EventHandler ProgressChanged;
        event EventHandler StateChanged;
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler TimeRemainingChanged;
    }
}
