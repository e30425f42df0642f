using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IStageLimitsGeometry
    {
        /// <summary>Lowest and highest stage position the stage can reach.</summary>
        global::Rendario.Types.Limits<Position> StageLimits { get; }
    }
}
