// Stands in for the maker's registration table of a tile set (Rendario.Stitching.Types).
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The registrations between adjacent tiles. Each pair is stored once; looking it up from
    /// either tile gives the position of that tile relative to the named neighbour, and
    /// <see cref="TileRegistration.Inverse"/> gives the neighbour relative to the tile.
    /// </summary>
    public class TileRegistrations
    {
        private readonly Dictionary<(TileKey, AdjacentPosition), TileRegistration> table = new Dictionary<(TileKey, AdjacentPosition), TileRegistration>();

        private static readonly AdjacentPosition[] Directions =
        {
            AdjacentPosition.LeftNeighbor, AdjacentPosition.TopNeighbor, AdjacentPosition.RightNeighbor, AdjacentPosition.BottomNeighbor
        };

        /// <summary>Maps the reference-frame names onto the neighbour names (see AdjacentPosition).</summary>
        public static AdjacentPosition Normalize(AdjacentPosition position)
        {
            switch (position)
            {
                case AdjacentPosition.Reference: return AdjacentPosition.LeftNeighbor;
                case AdjacentPosition.Right2: return AdjacentPosition.RightNeighbor;
                case AdjacentPosition.Right: return AdjacentPosition.TopNeighbor;
                case AdjacentPosition.Left: return AdjacentPosition.BottomNeighbor;
                default: return position;
            }
        }

        /// <summary>
        /// Stores the registration of <paramref name="second"/> (the right or lower neighbour of
        /// <paramref name="first"/>); its RelativePosition is second's origin relative to first's.
        /// </summary>
        public void SetRegistration(TileKey first, TileKey second, TileRegistration registration)
        {
            bool horizontal = second.Row == first.Row;
            table[(second, horizontal ? AdjacentPosition.LeftNeighbor : AdjacentPosition.TopNeighbor)] = registration;
            table[(first, horizontal ? AdjacentPosition.RightNeighbor : AdjacentPosition.BottomNeighbor)] = registration.Inverse;
        }

        public bool ContainsRegistration(Tile tile, AdjacentPosition position)
        {
            return tile != null && table.ContainsKey((tile.Key, Normalize(position)));
        }

        /// <summary>The position of <paramref name="tile"/> relative to its neighbour at <paramref name="position"/>, or null.</summary>
        public TileRegistration GetRegistration(AdjacentPosition position, Tile tile)
        {
            TileRegistration registration;
            return tile != null && table.TryGetValue((tile.Key, Normalize(position)), out registration) ? registration : null;
        }

        public IEnumerable<KeyValuePair<AdjacentPosition, TileRegistration>> GetNeighborRegistrationsToTile(TileKey key)
        {
            foreach (var direction in Directions)
            {
                TileRegistration registration;
                if (table.TryGetValue((key, direction), out registration))
                    yield return new KeyValuePair<AdjacentPosition, TileRegistration>(direction, registration);
            }
        }

        /// <summary>Every pair once: (first tile, second tile, registration of second relative to first).</summary>
        public IEnumerable<(TileKey First, TileKey Second, TileRegistration Registration)> Pairs
        {
            get
            {
                return table
                    .Where(e => e.Key.Item2 == AdjacentPosition.LeftNeighbor || e.Key.Item2 == AdjacentPosition.TopNeighbor)
                    .Select(e => (e.Key.Item2 == AdjacentPosition.LeftNeighbor
                            ? new TileKey(e.Key.Item1.Row, e.Key.Item1.Column - 1)
                            : new TileKey(e.Key.Item1.Row - 1, e.Key.Item1.Column),
                        e.Key.Item1, e.Value))
                    .ToList();
            }
        }

        public int Count => table.Count / 2;
    }
}
