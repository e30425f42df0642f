using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// Per-layer locks. The indexer always returns the lock entry of a layer (an unlocked one for a
    /// layer nobody locked), so handlers can subscribe to it before it is locked.
    /// </summary>
    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }

        /// <summary>Raised whenever any layer's lock state changes.</summary>
        event EventHandler<LockChangedEventArgs> LockChanged;
    }
}
