// Stands in for the maker's colour helpers (Rendario.Applications.Common.ColorUtilities).
using System;
using System.Windows.Media;

namespace Rendario.Applications.Common
{
    public static class ColorUtilities
    {
        /// <summary>Scales every channel (A, R, G, B) by <paramref name="factor"/>, clamped to 0..255.</summary>
        public static Color Multiply(Color color, float factor)
        {
            return Color.FromArgb(Scale(color.A, factor), Scale(color.R, factor), Scale(color.G, factor), Scale(color.B, factor));
        }

        private static byte Scale(byte value, float factor) => (byte)Math.Max(0, Math.Min(255, Math.Round(value * factor)));
    }
}
