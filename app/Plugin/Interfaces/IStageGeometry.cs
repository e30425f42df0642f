using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A stage that describes its shape (see the limits and diameter interfaces).</summary>
    public interface IStageGeometry
    {
        event EventHandler StageGeometryChanged;
    }
}
