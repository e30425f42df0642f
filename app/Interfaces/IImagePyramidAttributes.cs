using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>What the display may change for one layer's pyramid; dispose when no longer shown.</summary>
    public interface IImagePyramidAttributes : IDisposable
    {
        /// <summary>The pixel range can be narrowed (gray images).</summary>
        bool CanChangeMinMax { get; }

        /// <summary>Colour maps can be applied (gray images).</summary>
        bool CanApplyColorMaps { get; }

        /// <summary>Raised when the pyramid was rebuilt.</summary>
        event EventHandler Changed;
    }
}
