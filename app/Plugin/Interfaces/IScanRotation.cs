using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IScanRotation
    {
        bool IsScanRotationSupported { get; }

        bool CanSetScanRotation { get; }

        event EventHandler CanSetScanRotationChanged;

        /// <summary>The scan rotation; a value set outside <see cref="ScanRotationLimits"/> is clamped to them.</summary>
        Angle ScanRotationAngle { get; set; }

        event EventHandler ScanRotationAngleChanged;

        Angle ScanRotationAnglePrecision { get; }

        global::Rendario.Types.Limits<Angle> ScanRotationLimits { get; }

        event EventHandler ScanRotationLimitsChanged;
    }
}
