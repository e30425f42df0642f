using System;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A rectangle on the stage, given by its centre (X, Y) and size in meters. Y grows upwards,
    /// so Top is the larger Y. <see cref="Angle"/> is the stage rotation the rectangle is seen at,
    /// <see cref="RotationAngle"/> the rectangle's own rotation about its centre.
    /// </summary>
    public class FovRectangle : IFovRectangle
    {
        public FovRectangle(Length x, Length y, Length width, Length height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>A rectangle centred on <paramref name="centre"/> with the given size.</summary>
        public FovRectangle(PointLength centre, SizeLength size)
            : this(centre.X.ToBase(), centre.Y.ToBase(), size.Width.ToBase(), size.Height.ToBase())
        {
        }

        /// <summary>A new empty rectangle (zero size at the origin); each call gives a new instance.</summary>
        public static FovRectangle Empty => new FovRectangle(new Length(), new Length(), new Length(), new Length());

        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Angle Angle { get; set; }
        public Angle RotationAngle { get; set; }

        public Length Left => X - Width / 2;
        public Length Right => X + Width / 2;
        public Length Top => Y + Height / 2;
        public Length Bottom => Y - Height / 2;

        /// <summary>The smallest axis-aligned rectangle holding all <paramref name="points"/> (in meters).</summary>
        public static FovRectangle FromPointMeters(params System.Windows.Point[] points)
        {
            if (points == null || points.Length == 0)
                throw new ArgumentException("At least one point is needed.", nameof(points));
            double left = points.Min(p => p.X), right = points.Max(p => p.X);
            double bottom = points.Min(p => p.Y), top = points.Max(p => p.Y);
            return new FovRectangle(Length.FromMeters((left + right) / 2), Length.FromMeters((bottom + top) / 2),
                                    Length.FromMeters(right - left), Length.FromMeters(top - bottom));
        }

        /// <summary>A rectangle whose top-left corner is <paramref name="topLeft"/>.</summary>
        public static FovRectangle FromTopLeft(PointLength topLeft, SizeLength size)
        {
            double w = size.Width.RawValue, h = size.Height.RawValue;
            return new FovRectangle(Length.FromMeters(topLeft.X.RawValue + w / 2), Length.FromMeters(topLeft.Y.RawValue - h / 2),
                                    Length.FromMeters(w), Length.FromMeters(h));
        }

        public void Inflate(Length width, Length height)
        {
            Width += width;
            Height += height;
        }

        /// <summary>True when the two rectangles overlap (axis-aligned, angles ignored).</summary>
        public bool IntersectsWith(FovRectangle other)
        {
            return other != null
                && Left.Meters <= other.Right.Meters && other.Left.Meters <= Right.Meters
                && Bottom.Meters <= other.Top.Meters && other.Bottom.Meters <= Top.Meters;
        }

        public PointLength GetCenterAsPointLength() => new PointLength(X.Meters, Y.Meters, LinearUnit.Meters);

        public SizeLength GetAsSizeLength() => new SizeLength(Width.Meters, Height.Meters, LinearUnit.Meters);

        public override bool Equals(object obj)
        {
            return obj is FovRectangle o && X == o.X && Y == o.Y && Width == o.Width && Height == o.Height
                && Angle == o.Angle && RotationAngle == o.RotationAngle;
        }

        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 31 ^ Width.GetHashCode() * 17 ^ Height.GetHashCode() * 7;

        public override string ToString() => $"centre ({X}, {Y}), {Width} x {Height}";
    }
}
