// Stands in for the maker's per-channel preprocessing parameters (Rendario.Applications.Common).
using System;

namespace Rendario.Applications.Common
{
    /// <summary>How one channel of a tile set is shown: visibility, tint and intensity window.</summary>
    public class ChannelParameters
    {
        public ChannelParameters(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public bool IsVisible { get; set; } = true;

        /// <summary>Tint as 0xAARRGGBB.</summary>
        public uint ColorArgb { get; set; } = 0xFFFFFFFF;

        /// <summary>Intensity window, as fractions (0..1) of the full range.</summary>
        public double BlackLevel { get; set; }
        public double WhiteLevel { get; set; } = 1.0;

        /// <summary>Copies every setting except the identity (Guid).</summary>
        public void CopyFrom(ChannelParameters other)
        {
            IsVisible = other.IsVisible;
            ColorArgb = other.ColorArgb;
            BlackLevel = other.BlackLevel;
            WhiteLevel = other.WhiteLevel;
        }
    }
}
