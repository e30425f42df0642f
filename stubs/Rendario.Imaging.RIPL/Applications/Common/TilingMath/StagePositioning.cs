// Stands in for the maker's tiling arithmetic (Rendario.Applications.Common.TilingMath.StagePositioning).
using System;
using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
    public static class StagePositioning
    {
        /// <summary>
        /// The number of tiles of <paramref name="tileSize"/>, each overlapping the previous one by
        /// <paramref name="overlap"/> percent of a tile, needed to cover <paramref name="fieldSize"/>:
        /// n tiles cover tile * overlap + n * tile * (1 - overlap). A field no larger than the
        /// overlap alone gives 0.
        /// </summary>
        public static uint GetTileCount(Length tileSize, Length fieldSize, Percentage overlap)
        {
            double tile = tileSize.RawValue, field = fieldSize.RawValue, ov = overlap.Fraction;
            if (tile <= 0 || ov >= 1)
                throw new ArgumentException("The tile size must be positive and the overlap below 100 %.");
            double step = tile * (1 - ov);
            double count = Math.Ceiling((field - tile * ov) / step - 1e-9);
            return count <= 0 ? 0u : (uint)count;
        }
    }
}
