// Stands in for the maker's overlay tint colour (Rendario.Applications.Common.LargeImage.TransparentColor).
using System;
using System.Linq;

namespace Rendario.Applications.Common.LargeImage
{
    /// <summary>A named tint used to overlay tiles; ToString and FromString round-trip the name.</summary>
    public sealed class TransparentColor : IEquatable<TransparentColor>
    {
        public static readonly TransparentColor[] AvailableColors =
        {
            new TransparentColor("Red", 255, 0, 0),
            new TransparentColor("Green", 0, 255, 0),
            new TransparentColor("Blue", 0, 0, 255),
            new TransparentColor("Yellow", 255, 255, 0),
            new TransparentColor("Magenta", 255, 0, 255),
            new TransparentColor("Cyan", 0, 255, 255),
            new TransparentColor("White", 255, 255, 255)
        };

        private TransparentColor(string name, byte r, byte g, byte b)
        {
            Name = name;
            R = r;
            G = g;
            B = b;
        }

        public string Name { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        /// <summary>The colour of that name (case-insensitive); the first colour for an unknown or empty name.</summary>
        public static TransparentColor FromString(string name)
        {
            return AvailableColors.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) ?? AvailableColors[0];
        }

        public bool Equals(TransparentColor other) => other != null && other.Name == Name;

        public override bool Equals(object obj) => Equals(obj as TransparentColor);

        public override int GetHashCode() => Name.GetHashCode();

        public override string ToString() => Name;
    }
}
