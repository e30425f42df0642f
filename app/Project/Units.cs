/*
 * Converts the layer model's plain doubles (metres, degrees) to and from two families of quantity
 * types, the Rendario.Types ones and the Common.Quantities ones. It also builds the points, sizes,
 * field rectangles and stage positions that callers read. The overloads that read a quantity
 * return 0 for null, so a missing value becomes zero rather than an exception.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Position = Rendario.Applications.SAL.Position;
using Rendario.Types;
using QAngle = Rendario.Common.Quantities.Angle;
using QAngleUnit = Rendario.Common.Quantities.AngleUnit;
using QLength = Rendario.Common.Quantities.Length;
using RAngle = Rendario.Types.Angle;
using RAngleUnit = Rendario.Types.AngleUnit;
using RLength = Rendario.Types.Length;
using RLinearUnit = Rendario.Types.LinearUnit;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The layer model keeps its geometry in plain doubles (metres, degrees); these helpers turn
    /// them into the quantity types that callers read.
    /// </summary>
    internal static class Units
    {
        public static RAngle Degrees(double degrees) => new RAngle(degrees, RAngleUnit.Degrees);

        public static double Degrees(RAngle angle) => angle == null ? 0 : angle.GetValue(RAngleUnit.Degrees);

        public static double Degrees(QAngle angle) => angle == null ? 0 : angle.GetValue(QAngleUnit.Degrees);

        public static QAngle QDegrees(double degrees) => new QAngle(degrees, QAngleUnit.Degrees);

        public static RLength Meters(double meters) => new RLength(meters, RLinearUnit.Meters);

        /// <summary>
        /// Reads RawValue directly with no unit named, whereas the angle overloads ask explicitly
        /// for degrees.
        /// </summary>
        public static double Meters(RLength length) => length == null ? 0 : length.RawValue;

        public static double Meters(QLength length) => length == null ? 0 : length.Value;

        public static QLength QMeters(double meters) => new QLength(meters);

        public static PointLength Point(double x, double y) => new PointLength(Meters(x), Meters(y));

        public static SizeLength Size(double width, double height) => new SizeLength(Meters(width), Meters(height));

        /// <summary>An unrotated rectangle around (x, y) that carries the stage and scan rotation.</summary>
        public static FovRectangle Bounds(double x, double y, double width, double height, double stageDegrees, double scanDegrees)
        {
            // The rectangle itself is unrotated. Angle carries the stage rotation and
            // RotationAngle the scan rotation, each converted with ToBase.
            return new FovRectangle(Point(x, y), Size(width, height))
            {
                Angle = Degrees(stageDegrees).ToBase(),
                RotationAngle = Degrees(scanDegrees).ToBase()
            };
        }

        /// <summary>A stage position from metres and degrees.</summary>
        public static Position Position(double x, double y, double z, double rDegrees)
        {
            // All four components are set, so a Position made here has no null part.
            // VisibleLayer's StagePosition setter treats a null part as "keep the current value".
            return new Position { X = QMeters(x), Y = QMeters(y), Z = QMeters(z), R = QDegrees(rDegrees) };
        }
    }
}
