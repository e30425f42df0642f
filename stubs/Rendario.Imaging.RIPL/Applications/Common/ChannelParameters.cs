// Stands in for the maker's per-channel preprocessing parameters (Rendario.Applications.Common).
using System;

namespace Rendario.Applications.Common
{
    /// <summary>How one channel of a tile set is shown: visibility and tint.</summary>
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

        /// <summary>Copies every setting except the identity (Guid).</summary>
        public void CopyFrom(ChannelParameters other)
        {
            IsVisible = other.IsVisible;
            ColorArgb = other.ColorArgb;
        }
    }
}
