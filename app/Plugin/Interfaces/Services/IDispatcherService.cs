using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Runs work on the user-interface thread.</summary>
    public interface IDispatcherService
    {
        /// <summary>Queues <paramref name="action"/> on the user-interface thread and returns at once.</summary>
        void BeginInvoke(Action action);
    }
}
