using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IStagePrecision
    {
        /// <summary>How closely the stage reaches a rotation target, or null when unknown.</summary>
        Angle? RPrecision { get; }
    }
}
