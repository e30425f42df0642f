using System;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// A colour kept as 0xAARRGGBB. It converts implicitly to and from the WPF colour, so a
    /// settings object can hold one and still load where WPF is missing (Mono).
    /// </summary>
    public struct ArgbColor : IEquatable<ArgbColor>
    {
        public ArgbColor(int argb)
        {
            Argb = argb;
        }

        public int Argb { get; }

        public static implicit operator System.Windows.Media.Color(ArgbColor color)
        {
            return Project.Argb.ToColor(color.Argb);
        }

        public static implicit operator ArgbColor(System.Windows.Media.Color color)
        {
            return new ArgbColor(Project.Argb.FromColor(color));
        }

        public bool Equals(ArgbColor other) => Argb == other.Argb;

        public override bool Equals(object obj) => obj is ArgbColor other && Equals(other);

        public override int GetHashCode() => Argb;

        public static bool operator ==(ArgbColor a, ArgbColor b) => a.Argb == b.Argb;

        public static bool operator !=(ArgbColor a, ArgbColor b) => a.Argb != b.Argb;

        public override string ToString() => "#" + Argb.ToString("X8");
    }
}
