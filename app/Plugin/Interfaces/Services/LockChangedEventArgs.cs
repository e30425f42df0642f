/*
 * Tells ILayerLock and ILayerLockService subscribers which layer's lock changed.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>A layer's lock state changed.</summary>
    public class LockChangedEventArgs : EventArgs
    {
        public LockChangedEventArgs(Guid layerGuid, bool isLocked)
        {
            LayerGuid = layerGuid;
            IsLocked = isLocked;
        }

        public Guid LayerGuid { get; private set; }
        /// <summary>
        /// The lock state after the change, fixed when the arguments are made.
        /// </summary>
        public bool IsLocked { get; private set; }
    }
}
