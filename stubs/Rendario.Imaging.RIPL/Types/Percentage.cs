// Stands in for the maker's percentage value (Rendario.Types.Percentage).
using System;
using System.Globalization;

namespace Rendario.Types
{
    /// <summary>A percentage; RawValue is the number of percent (50 means one half).</summary>
    public struct Percentage : IComparable<Percentage>
    {
        public Percentage(double value)
        {
            RawValue = value;
        }

        public double RawValue { get; }

        /// <summary>The fraction, e.g. 0.5 for 50 %.</summary>
        public double Fraction => RawValue / 100.0;

        public static bool operator <(Percentage a, Percentage b) => a.RawValue < b.RawValue;
        public static bool operator >(Percentage a, Percentage b) => a.RawValue > b.RawValue;
        public static bool operator <=(Percentage a, Percentage b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Percentage a, Percentage b) => a.RawValue >= b.RawValue;
        public static bool operator ==(Percentage a, Percentage b) => a.RawValue == b.RawValue;
        public static bool operator !=(Percentage a, Percentage b) => a.RawValue != b.RawValue;

        public int CompareTo(Percentage other) => RawValue.CompareTo(other.RawValue);

        public override bool Equals(object obj) => obj is Percentage other && other.RawValue == RawValue;

        public override int GetHashCode() => RawValue.GetHashCode();

        public override string ToString() => RawValue.ToString("0.##", CultureInfo.CurrentCulture) + " %";
    }
}
