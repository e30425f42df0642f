/*
 * Hands out one lock entry per layer Guid, creating it on first access and keeping it for the
 * service's lifetime, and republishes each entry's change event as LockChanged with the service as
 * sender. An entry records, for each holder object, the permissions that holder blocks; the layer
 * counts as locked while any holder remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Keeps one lock entry per layer, made on first request, so handlers can subscribe before a
    /// layer is ever locked. Every change of an entry is also raised as <see cref="LockChanged"/>.
    /// </summary>
    public class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public event EventHandler<LockChangedEventArgs> LockChanged;

        public ILayerLock this[Guid layerGuid]
        {
            get
            {
                lock (locks)
                {
                    LayerLock entry;
                    // The entry is created under the dictionary lock, so two threads asking for
                    // the same new Guid share one entry.
                    if (!locks.TryGetValue(layerGuid, out entry))
                    {
                        entry = new LayerLock(layerGuid);
                        entry.IsLockedChanged += (s, e) => LockChanged?.Invoke(this, e);
                        locks.Add(layerGuid, entry);
                    }
                    return entry;
                }
            }
        }

        private sealed class LayerLock : ILayerLock
        {
            /// <summary>
            /// Keyed by the holder object, so a second Lock from the same holder replaces its flags
            /// instead of adding another entry.
            /// </summary>
            private readonly Dictionary<object, LayerPermission> holders = new Dictionary<object, LayerPermission>();

            public LayerLock(Guid layerGuid)
            {
                LayerGuid = layerGuid;
            }

            public event EventHandler<LockChangedEventArgs> IsLockedChanged;

            public Guid LayerGuid { get; }

            public bool IsLocked
            {
                get { lock (holders) return holders.Count > 0; }
            }

            public bool IsLockedFor(LayerPermission permission)
            {
                // True when any holder's blocked flags overlap the requested ones; with no
                // holders, or a zero permission, it is false.
                lock (holders)
                    return holders.Values.Any(blocked => (blocked & permission) != 0);
            }

            public void Lock(object holder, LayerPermission blocked)
            {
                bool changed;
                lock (holders)
                {
                    // Locking again with identical flags raises nothing; a new holder or changed
                    // flags raises the event with true.
                    changed = !holders.TryGetValue(holder, out LayerPermission before) || before != blocked;
                    holders[holder] = blocked;
                }
                if (changed)
                    IsLockedChanged?.Invoke(this, new LockChangedEventArgs(LayerGuid, true));
            }

            public void Unlock(object holder)
            {
                bool changed, locked;
                lock (holders)
                {
                    changed = holders.Remove(holder);
                    // The event reports the remaining state: with holders A and B, Unlock(A)
                    // raises true and then Unlock(B) raises false; an unknown holder raises
                    // nothing.
                    locked = holders.Count > 0;
                }
                if (changed)
                    IsLockedChanged?.Invoke(this, new LockChangedEventArgs(LayerGuid, locked));
            }
        }
    }
}
