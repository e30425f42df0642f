// Stands in for the maker's stage-abstraction position (Rendario.Applications.SAL.Position).
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    /// <summary>
    /// A stage position. Each axis may be null, meaning "unknown" or "leave unchanged":
    /// X, Y, Z lengths; R rotation; AT and BT the two tilts.
    /// </summary>
    public struct Position
    {
        public Position(Length x, Length y, Length z, Angle r, Angle t)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = t;
            BT = null;
        }

        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Z { get; set; }
        public Angle R { get; set; }
        public Angle AT { get; set; }
        public Angle BT { get; set; }

        public bool HasR => R != null;

        public static bool operator ==(Position a, Position b) => a.Equals(b);
        public static bool operator !=(Position a, Position b) => !a.Equals(b);

        public override bool Equals(object obj)
        {
            if (!(obj is Position other))
                return false;
            return Equals(X, other.X) && Equals(Y, other.Y) && Equals(Z, other.Z)
                && Equals(R, other.R) && Equals(AT, other.AT) && Equals(BT, other.BT);
        }

        public override int GetHashCode() => (X?.GetHashCode() ?? 0) ^ (Y?.GetHashCode() ?? 0) * 31 ^ (R?.GetHashCode() ?? 0) * 17;

        public override string ToString() => "X=" + X + " Y=" + Y + " Z=" + Z + " R=" + R;
    }
}
