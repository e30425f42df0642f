// Stands in for the maker's unit-carrying angle (Rendario.Types.Angle).
using System;
using System.Globalization;

namespace Rendario.Types
{
    /// <summary>
    /// An immutable angle. RawValue is radians. Comparisons with null are false; the
    /// arithmetic operators return null when an operand is null.
    /// </summary>
    public class Angle : IComparable<Angle>
    {
        public static readonly Angle Empty = new Angle(0, AngleUnit.Radians);

        public Angle(double value, AngleUnit unit)
        {
            RawValue = unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value;
        }

        /// <summary>The angle in radians.</summary>
        public double RawValue { get; }

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? RawValue * 180.0 / Math.PI : RawValue;

        public static Angle operator +(Angle a, Angle b) => a is null || b is null ? null : new Angle(a.RawValue + b.RawValue, AngleUnit.Radians);
        public static Angle operator -(Angle a, Angle b) => a is null || b is null ? null : new Angle(a.RawValue - b.RawValue, AngleUnit.Radians);
        public static Angle operator -(Angle a) => a is null ? null : new Angle(-a.RawValue, AngleUnit.Radians);

        public static bool operator <(Angle a, Angle b) => a is object && b is object && a.RawValue < b.RawValue;
        public static bool operator >(Angle a, Angle b) => a is object && b is object && a.RawValue > b.RawValue;
        public static bool operator <=(Angle a, Angle b) => a is object && b is object && a.RawValue <= b.RawValue;
        public static bool operator >=(Angle a, Angle b) => a is object && b is object && a.RawValue >= b.RawValue;

        public static bool operator ==(Angle a, Angle b)
        {
            if (a is null || b is null)
                return a is null && b is null;
            return a.RawValue == b.RawValue;
        }

        public static bool operator !=(Angle a, Angle b) => !(a == b);

        // Both directions are implicit: the callers mix the two angle types freely. Only this type
        // declares == and !=, so a comparison of the two types has one candidate.
        public static implicit operator Common.Quantities.Angle(Angle angle)
            => angle is null ? null : new Common.Quantities.Angle(angle.RawValue);

        public static implicit operator Angle(Common.Quantities.Angle angle)
            => angle is null ? null : new Angle(angle.Value, AngleUnit.Radians);

        public int CompareTo(Angle other) => other is null ? 1 : RawValue.CompareTo(other.RawValue);

        public override bool Equals(object obj) => obj is Angle other && this == other;

        public override int GetHashCode() => RawValue.GetHashCode();

        public override string ToString() => GetValue(AngleUnit.Degrees).ToString("0.###", CultureInfo.CurrentCulture) + "\u00b0";
    }
}
