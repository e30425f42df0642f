// Stands in for the maker's point with length coordinates (Rendario.Types.PointLength).
namespace Rendario.Types
{
    public class PointLength
    {
        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public PointLength(double x, double y, LinearUnit unit)
            : this(new Length(x, unit), new Length(y, unit))
        {
        }

        public Length X { get; set; }
        public Length Y { get; set; }

        public override string ToString() => "(" + X + ", " + Y + ")";
    }
}
