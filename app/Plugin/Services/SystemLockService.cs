/*
 * Keeps a set of holders and reports locked while the set is non-empty. Lock and Unlock change the
 * set under a lock and raise IsLockedChanged only after releasing it.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>Locked while at least one holder holds the lock; IsLockedChanged follows the first lock and the last unlock.</summary>
    public class SystemLockService : ISystemLockService
    {
        private readonly HashSet<object> holders = new HashSet<object>();

        public event EventHandler IsLockedChanged;

        public bool IsLocked
        {
            get { lock (holders) return holders.Count > 0; }
        }

        public void Lock(object holder)
        {
            bool changed;
            lock (holders)
                changed = holders.Add(holder) && holders.Count == 1;
            if (changed)
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Unlock(object holder)
        {
            bool changed;
            lock (holders)
                changed = holders.Remove(holder) && holders.Count == 0;
            if (changed)
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
