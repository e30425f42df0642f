// Stands in for the maker's tile-pair registration (Rendario.Stitching.Types.TileRegistration).
using System.Drawing;

namespace Rendario.Stitching.Types
{
    public enum TileRegistrationMethod
    {
        Nominal,
        Automatic,
        Manual
    }

    /// <summary>
    /// The measured offset between two adjacent tiles, in pixels. The pair's data is shared:
    /// <see cref="Inverse"/> is a live view from the other tile's side (negated position),
    /// and writes through either view change the stored registration.
    /// </summary>
    public class TileRegistration
    {
        private readonly Data data;
        private readonly bool inverted;

        /// <param name="relativePosition">Position of the second tile's origin relative to the first's.</param>
        public TileRegistration(PointF relativePosition, float score, bool isValid, TileRegistrationMethod method)
            : this(new Data { Position = relativePosition, Score = score, IsValid = isValid, Method = method }, false)
        {
        }

        private TileRegistration(Data data, bool inverted)
        {
            this.data = data;
            this.inverted = inverted;
        }

        public TileRegistration Inverse => new TileRegistration(data, !inverted);

        public PointF RelativePosition
        {
            get { return inverted ? new PointF(-data.Position.X, -data.Position.Y) : data.Position; }
            set { data.Position = inverted ? new PointF(-value.X, -value.Y) : value; }
        }

        /// <summary>Match quality, 0 (none) to 1 (perfect or set by hand).</summary>
        public float Score
        {
            get { return data.Score; }
            set { data.Score = value; }
        }

        public bool IsValid
        {
            get { return data.IsValid; }
            set { data.IsValid = value; }
        }

        public TileRegistrationMethod RegistrationMethod
        {
            get { return data.Method; }
            set { data.Method = value; }
        }

        private sealed class Data
        {
            public PointF Position;
            public float Score;
            public bool IsValid;
            public TileRegistrationMethod Method;
        }
    }
}
