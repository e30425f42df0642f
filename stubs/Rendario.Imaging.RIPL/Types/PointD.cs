// Stands in for the maker's double-precision point (Rendario.Types.PointD).
namespace Rendario.Types
{
    public struct PointD
    {
        /// <summary>The "no point" value: both coordinates NaN.</summary>
        public static readonly PointD NULL = new PointD(double.NaN, double.NaN);

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString() => X + ";" + Y;
    }
}
