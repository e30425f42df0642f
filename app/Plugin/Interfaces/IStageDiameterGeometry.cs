/*
 * Reports the stage's diameter, one way a stage describes its shape.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IStageDiameterGeometry
    {
        Length StageDiameter { get; }
    }
}
