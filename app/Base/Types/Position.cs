namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A stage position. An axis that is null is not part of the position (a move leaves it
    /// where it is).
    /// </summary>
    public class Position
    {
        public Position(Length? x, Length? y, Length? z = null, Angle? r = null, Angle? at = null, Angle? bt = null)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        public Length? X { get; set; }
        public Length? Y { get; set; }
        public Length? Z { get; set; }
        public Angle? R { get; set; }
        public Angle? AT { get; set; }
        public Angle? BT { get; set; }

        public override string ToString() => "X=" + X + " Y=" + Y + " Z=" + Z + " R=" + R;
    }
}
