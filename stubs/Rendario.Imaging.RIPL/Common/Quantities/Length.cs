// Stands in for the maker's length quantity (Rendario.Common.Quantities.Length).
using System;
using System.Globalization;
using Rendario.Common.Types;

namespace Rendario.Common.Quantities
{
    /// <summary>
    /// An immutable length in meters. This namespace has no LinearUnit on purpose: src imports it
    /// beside Rendario.Types and uses that LinearUnit bare. Use Length(meters) and Value, or SIPrefix.
    /// </summary>
    public class Length : Quantity
    {
        public Length(double meters)
            : base(meters)
        {
        }

        /// <summary>A length given in the prefixed meter unit, e.g. (5, Micro) is 5 µm.</summary>
        public Length(double value, SIPrefix prefix)
            : base(value * Math.Pow(10, (int)prefix))
        {
        }

        /// <summary>The length in the prefixed meter unit, e.g. GetValue(Micro) gives micrometers.</summary>
        public double GetValue(SIPrefix prefix) => Value / Math.Pow(10, (int)prefix);

        public static Length operator +(Length a, Length b) => new Length(a.Value + b.Value);
        public static Length operator -(Length a, Length b) => new Length(a.Value - b.Value);
        public static Length operator -(Length a) => new Length(-a.Value);
        public static Length operator *(Length a, double factor) => new Length(a.Value * factor);
        public static Length operator /(Length a, double divisor) => new Length(a.Value / divisor);

        public override string ToString() => Value.ToString(CultureInfo.CurrentCulture) + " m";
    }
}
