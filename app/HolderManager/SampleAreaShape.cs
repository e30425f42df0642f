using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>The outline of a sample area: a rectangle or an ellipse of a width and height (metres).</summary>
    public class SampleAreaShape
    {
        public SampleAreaShape(ShapeTypeEnum shapeType, double width, double height)
        {
            ShapeType = shapeType;
            Width = width;
            Height = height;
        }

        public ShapeTypeEnum ShapeType { get; }

        public double Width { get; }

        public double Height { get; }

        public SizeLength ToSizeLength() => new SizeLength(new Length(Width, LinearUnit.Meters), new Length(Height, LinearUnit.Meters));
    }
}
