using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// Locks the system (stage, microscope settings) while someone, e.g. an acquisition, needs it
    /// unchanged. Locked while at least one holder holds a lock. IsLockedChanged may be raised on any thread.
    /// </summary>
    public interface ISystemLockService
    {
        bool IsLocked { get; }
        event EventHandler IsLockedChanged;

        void Lock(object holder);
        void Unlock(object holder);
    }
}
