using RL = Rendario.Types.Length;
using RA = Rendario.Types.Angle;
using QL = Rendario.Common.Quantities.Length;
using QA = Rendario.Common.Quantities.Angle;
using SalPosition = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    /// <summary>
    /// Conversions between the program's own value types (<see cref="Base.Types"/>, SI units) and
    /// the unit types of the shared libraries and the stage abstraction.
    /// </summary>
    public static class TypeExtensions
    {
        public static Length ToBase(this RL length) => Length.FromMeters(length.RawValue);

        public static Length ToBase(this QL length) => Length.FromMeters(length.Value);

        public static Angle ToBase(this RA angle) => Angle.FromRadians(angle.RawValue);

        public static Angle ToBase(this QA angle) => Angle.FromRadians(angle.Value);

        public static RL ToRendarioType(this Length length) => new RL(length.Meters, Rendario.Types.LinearUnit.Meters);

        public static RA ToRendarioType(this Angle angle) => new RA(angle.Radians, Rendario.Types.AngleUnit.Radians);

        public static QL ToQuantity(this Length length) => new QL(length.Meters);

        public static QA ToQuantity(this Angle angle) => new QA(angle.Radians);

        /// <summary>The stage-abstraction position; an axis missing here is null there.</summary>
        public static SalPosition ToSalPosition(this Position position)
        {
            var p = new SalPosition(position.X?.ToQuantity(), position.Y?.ToQuantity(), position.Z?.ToQuantity(), position.R?.ToQuantity(), position.AT?.ToQuantity());
            p.BT = position.BT?.ToQuantity();
            return p;
        }

        /// <summary>The program's position; an axis missing there (null) is null here.</summary>
        public static Position ToBase(this SalPosition position)
        {
            return new Position(position.X?.ToBase(), position.Y?.ToBase(), position.Z?.ToBase(),
                                position.R?.ToBase(), position.AT?.ToBase(), position.BT?.ToBase());
        }
    }
}
