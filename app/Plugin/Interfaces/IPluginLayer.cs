using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>
    /// A project layer as plug-ins see it (made by Plugin.Services.Adapters). The more specific
    /// adapters derive from it.
    /// </summary>
    public interface IPluginLayer
    {
        Guid Guid { get; }

        string DisplayName { get; }
    }
}
