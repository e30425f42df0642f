// Stands in for the maker's unit-carrying length (Rendario.Types.Length).
using System;
using System.Globalization;

namespace Rendario.Types
{
    /// <summary>
    /// An immutable length that remembers the unit it was given in. RawValue is always meters.
    /// </summary>
    public class Length : IComparable<Length>
    {
        public static readonly Length Zero = new Length(0, LinearUnit.Meters);

        private readonly double value;

        public Length(double value, LinearUnit unit)
        {
            this.value = value;
            Unit = unit;
        }

        public LinearUnit Unit { get; }

        /// <summary>The length in meters.</summary>
        public double RawValue => value * MetersPer(Unit);

        public double GetValue(LinearUnit unit) => RawValue / MetersPer(unit);

        internal static double MetersPer(LinearUnit unit)
        {
            switch (unit)
            {
                case LinearUnit.Millimeters: return 1e-3;
                case LinearUnit.Micrometers: return 1e-6;
                case LinearUnit.Nanometers: return 1e-9;
                default: return 1.0;
            }
        }

        internal static string Symbol(LinearUnit unit)
        {
            switch (unit)
            {
                case LinearUnit.Millimeters: return "mm";
                case LinearUnit.Micrometers: return "\u00b5m";
                case LinearUnit.Nanometers: return "nm";
                default: return "m";
            }
        }

        public static Length operator +(Length a, Length b) => new Length(a.value + b.GetValue(a.Unit), a.Unit);
        public static Length operator -(Length a, Length b) => new Length(a.value - b.GetValue(a.Unit), a.Unit);
        public static Length operator -(Length a) => new Length(-a.value, a.Unit);
        public static Length operator *(Length a, double factor) => new Length(a.value * factor, a.Unit);
        public static Length operator *(double factor, Length a) => new Length(a.value * factor, a.Unit);
        public static Length operator /(Length a, double divisor) => new Length(a.value / divisor, a.Unit);
        public static double operator /(Length a, Length b) => a.RawValue / b.RawValue;

        public static bool operator <(Length a, Length b) => a is object && b is object && a.RawValue < b.RawValue;
        public static bool operator >(Length a, Length b) => a is object && b is object && a.RawValue > b.RawValue;
        public static bool operator <=(Length a, Length b) => a is object && b is object && a.RawValue <= b.RawValue;
        public static bool operator >=(Length a, Length b) => a is object && b is object && a.RawValue >= b.RawValue;

        public static bool operator ==(Length a, Length b)
        {
            if (a is null || b is null)
                return a is null && b is null;
            return a.RawValue == b.RawValue;
        }

        public static bool operator !=(Length a, Length b) => !(a == b);

        /// <summary>Converts to the quantity-library length (meters).</summary>
        public static implicit operator Common.Quantities.Length(Length length)
            => length is null ? null : new Common.Quantities.Length(length.RawValue);

        public static explicit operator Length(Common.Quantities.Length length)
            => length is null ? null : new Length(length.Value, LinearUnit.Meters);

        public int CompareTo(Length other) => other is null ? 1 : RawValue.CompareTo(other.RawValue);

        public override bool Equals(object obj) => obj is Length other && this == other;

        public override int GetHashCode() => RawValue.GetHashCode();

        /// <summary>
        /// The number in the largest of m, mm, µm in which it is at least 1 (else nm; zero in its own
        /// unit), formatted with <paramref name="format"/> and followed by the unit symbol: 2e-5 m gives "20 µm".
        /// </summary>
        public string ToString(string format)
        {
            LinearUnit unit = RawValue == 0 ? Unit : LinearUnit.Nanometers;
            foreach (var u in new[] { LinearUnit.Micrometers, LinearUnit.Millimeters, LinearUnit.Meters })
                if (RawValue != 0 && Math.Abs(RawValue) >= MetersPer(u))
                    unit = u;
            return GetValue(unit).ToString(format, CultureInfo.CurrentCulture) + " " + Symbol(unit);
        }

        public override string ToString() => value.ToString(CultureInfo.CurrentCulture) + " " + Symbol(Unit);
    }
}
