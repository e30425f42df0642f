using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A tile set template as plug-ins see it (made by Plugin.Services.Adapters).</summary>
    public interface ITileSetTemplate
    {
        Guid Guid { get; }

        string DisplayName { get; }

        bool IsDefault { get; }
    }
}
