using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>A job that works on one tile layer.</summary>
    public interface ITileLayerJob : IJob
    {
        Guid TileLayerGuid { get; }
    }
}
