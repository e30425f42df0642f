// Stands in for the maker's size with length dimensions (Rendario.Types.SizeLength).
namespace Rendario.Types
{
    public class SizeLength
    {
        /// <summary>A zero size; its Width and Height are zero lengths, never null.</summary>
        public static SizeLength Empty => new SizeLength(Length.Zero, Length.Zero);

        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public SizeLength(double width, double height, LinearUnit unit)
            : this(new Length(width, unit), new Length(height, unit))
        {
        }

        public Length Width { get; set; }
        public Length Height { get; set; }

        public override string ToString() => Width + " x " + Height;
    }
}
