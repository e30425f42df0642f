using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>A place on a holder where a sample sits, in holder coordinates (metres from the holder centre, Y up).</summary>
    public class SampleAreaDefinition
    {
        public SampleAreaDefinition(string name, double left, double top, SampleAreaShape shape)
        {
            Name = name;
            Left = left;
            Top = top;
            Shape = shape;
        }

        public string Name { get; }

        public double Left { get; }

        public double Top { get; }

        public SampleAreaShape Shape { get; }

        /// <summary>The top-left corner.</summary>
        public PointLength Location => Point(Left, Top);

        public PointLength GetCenter() => Point(Left + Shape.Width / 2, Top - Shape.Height / 2);

        private static PointLength Point(double x, double y) => new PointLength(new Length(x, LinearUnit.Meters), new Length(y, LinearUnit.Meters));
    }
}
