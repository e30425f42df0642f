/*
 * Immutable angle held in radians, with degree conversion, arithmetic and exact equality; degrees
 * are only derived from the stored radians.
 */
using System;
using System.Globalization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>An angle, stored in radians.</summary>
    public struct Angle : IEquatable<Angle>
    {
        public static readonly Angle Empty = new Angle(0);

        public Angle(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public double Degrees => Radians * 180.0 / Math.PI;

        public static Angle FromRadians(double radians) => new Angle(radians);

        /// <summary>
        /// FromDegrees(90) stores π/2 ≈ 1.5708 rad, and Degrees gives back 90 up to floating-point
        /// rounding.
        /// </summary>
        public static Angle FromDegrees(double degrees) => new Angle(degrees * Math.PI / 180.0);

        public static Angle operator +(Angle a, Angle b) => new Angle(a.Radians + b.Radians);
        public static Angle operator -(Angle a, Angle b) => new Angle(a.Radians - b.Radians);
        public static Angle operator -(Angle a) => new Angle(-a.Radians);
        /// <summary>
        /// Equality compares the doubles exactly, so an angle built from degrees may differ in the
        /// last bit from one built from radians.
        /// </summary>
        public static bool operator ==(Angle a, Angle b) => a.Radians == b.Radians;
        public static bool operator !=(Angle a, Angle b) => a.Radians != b.Radians;

        public bool Equals(Angle other) => Radians == other.Radians;
        public override bool Equals(object obj) => obj is Angle other && Equals(other);
        public override int GetHashCode() => Radians.GetHashCode();
        /// <summary>
        /// At most three decimals in the current culture plus a degree sign, e.g. π/4 prints "45°".
        /// </summary>
        public override string ToString() => Degrees.ToString("0.###", CultureInfo.CurrentCulture) + "\u00b0";
    }
}
