namespace Rendario.Applications.Perseus.Project
{
    /// <summary>Colours are kept as 0xAARRGGBB ints and turned into WPF colours only when read.</summary>
    internal static class Argb
    {
        public static System.Windows.Media.Color ToColor(int argb)
        {
            return System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        public static int FromColor(System.Windows.Media.Color c) => (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
    }
}
