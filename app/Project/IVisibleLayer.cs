using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A layer drawn on the stage: it has a place, a size and alignment transforms.</summary>
    public interface IVisibleLayer : ILayer
    {
        /// <summary>The stage rotation (R) at which the layer was taken.</summary>
        Rendario.Types.Angle Angle { get; }

        /// <summary>The scan rotation of the layer's image.</summary>
        Rendario.Types.Angle Rotation { get; }

        /// <summary>Stage position of the layer's centre.</summary>
        Position StagePosition { get; }

        TransformHistory TransformHistory { get; }

        IList<ChannelDefinition> ChannelDefinitions { get; }

        /// <summary>The layer's bounds on the stage after its alignment transforms.</summary>
        FovRectangle GetVisibleBounds();
    }
}
