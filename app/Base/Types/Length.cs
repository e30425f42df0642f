/*
 * Immutable length held in meters, with micrometer conversion, scaling by a plain number, exact
 * equality and culture-aware text; FovRectangle builds its edges from these operators, e.g. Left =
 * X - Width / 2.
 */
using System;
using System.Globalization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>A length, stored in meters.</summary>
    public struct Length : IEquatable<Length>
    {
        /// <summary>
        /// default(Length), as from new Length() in FovRectangle.Empty, is zero meters.
        /// </summary>
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public double Micrometers => Meters * 1e6;

        public static Length FromMeters(double meters) => new Length(meters);

        /// <summary>
        /// FromMicrometers(250) stores 2.5e-4 m; Micrometers returns 250 up to floating-point
        /// rounding.
        /// </summary>
        public static Length FromMicrometers(double micrometers) => new Length(micrometers * 1e-6);

        public static Length operator +(Length a, Length b) => new Length(a.Meters + b.Meters);
        public static Length operator -(Length a, Length b) => new Length(a.Meters - b.Meters);
        public static Length operator *(Length a, double factor) => new Length(a.Meters * factor);
        public static Length operator *(double factor, Length a) => new Length(a.Meters * factor);
        /// <summary>
        /// Dividing by zero follows double rules and yields infinity or NaN rather than throwing.
        /// </summary>
        public static Length operator /(Length a, double divisor) => new Length(a.Meters / divisor);
        public static bool operator ==(Length a, Length b) => a.Meters == b.Meters;
        public static bool operator !=(Length a, Length b) => a.Meters != b.Meters;

        public bool Equals(Length other) => Meters == other.Meters;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => Meters.GetHashCode();
        /// <summary>
        /// Prints raw meters with no unit scaling, e.g. 1.5 µm shows as "1.5E-06 m".
        /// </summary>
        public override string ToString() => Meters.ToString(CultureInfo.CurrentCulture) + " m";
    }
}
