using System;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// The lock of one layer. Each holder blocks a set of operations; the layer is locked while
    /// any holder holds it.
    /// </summary>
    public interface ILayerLock
    {
        Guid LayerGuid { get; }
        bool IsLocked { get; }

        /// <summary>True when some holder blocks <paramref name="permission"/>.</summary>
        bool IsLockedFor(LayerPermission permission);

        /// <summary>Locks the layer for <paramref name="holder"/>, blocking <paramref name="blocked"/>.</summary>
        void Lock(object holder, LayerPermission blocked);
        void Unlock(object holder);

        event EventHandler<LockChangedEventArgs> IsLockedChanged;
    }
}
