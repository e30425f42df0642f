using System;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>Queues work on the dispatcher of the thread that created the service (the user-interface thread).</summary>
    public class DispatcherService : IDispatcherService
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public void BeginInvoke(Action action)
        {
            // The priority overload: the (Delegate, params object[]) one is missing under Mono.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
    }
}
