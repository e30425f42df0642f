// Stands in for the maker's angle quantity (Rendario.Common.Quantities.Angle).
using System;
using System.Globalization;

namespace Rendario.Common.Quantities
{
    /// <summary>An immutable angle in radians.</summary>
    public class Angle : Quantity
    {
        public Angle()
            : base(0)
        {
        }

        public Angle(double radians)
            : base(radians)
        {
        }

        public Angle(double value, AngleUnit unit)
            : base(unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value)
        {
        }

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? Value * 180.0 / Math.PI : Value;

        public static Angle operator +(Angle a, Angle b) => new Angle(a.Value + b.Value);
        public static Angle operator -(Angle a, Angle b) => new Angle(a.Value - b.Value);
        public static Angle operator -(Angle a) => new Angle(-a.Value);

        public override string ToString() => GetValue(AngleUnit.Degrees).ToString("0.###", CultureInfo.CurrentCulture) + "\u00b0";
    }
}
