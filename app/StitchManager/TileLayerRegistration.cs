using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.IO;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// Registration and placement of a tile layer's tiles. Tiles are compared on the reference
    /// channel and plane of the last time frame; positions are in pixels of a tile image, column 0
    /// and row 0 at the top left.
    /// </summary>
    public static class TileLayerRegistration
    {
        /// <summary>How far (pixels) around the nominal offset the registration searches.</summary>
        public const int SearchRadius = 10;

        /// <summary>Lowest correlation that counts as a match.</summary>
        public const double MinimumScore = 0.5;

        /// <summary>The nominal pixel distance between neighbouring columns (X) and rows (Y).</summary>
        public static PointF NominalSpacing(TileLayer layer)
        {
            return new PointF(
                (float)(layer.ScanResolution.Width * (1 - layer.OverlapHorizontal.Fraction)),
                (float)(layer.ScanResolution.Height * (1 - layer.OverlapVertical.Fraction)));
        }

        /// <summary>A store whose tile set holds the layer's acquired tiles (no registrations yet).</summary>
        public static StitchingDataStore CreateStore(TileLayer layer, string projectDir)
        {
            var tileSet = new TileSet(layer.Rows, layer.Columns) { TileImageFolder = layer.GetTilesLocation(projectDir) };
            var store = new StitchingDataStore(tileSet);
            AddAcquiredTiles(store, layer);
            return store;
        }

        /// <summary>
        /// Registers every pair of adjacent acquired tiles that has no registration yet, then marks
        /// which tiles are placed. Returns the number of pairs that could not be matched; stops
        /// early (returning -1) when <paramref name="stopRequested"/> says so.
        /// </summary>
        public static int Register(StitchingDataStore store, TileLayer layer, Func<bool> stopRequested)
        {
            AddAcquiredTiles(store, layer);
            PointF spacing = NominalSpacing(layer);
            var tiles = store.TileSet;
            var cache = new Dictionary<TileKey, RawImage>();
            int failures = 0;
            try
            {
                for (int row = 0; row < tiles.Rows; row++)
                {
                    for (int column = 0; column < tiles.Columns; column++)
                    {
                        foreach (var next in new[] { new TileKey(row, column + 1), new TileKey(row + 1, column) })
                        {
                            if (stopRequested != null && stopRequested())
                                return -1;
                            if (!tiles.HasTile(row, column) || !tiles.HasTile(next.Row, next.Column))
                                continue;
                            lock (store.SyncObject)
                            {
                                if (store.Registrations.ContainsRegistration(tiles.Tiles[next.Row, next.Column],
                                    next.Row == row ? AdjacentPosition.LeftNeighbor : AdjacentPosition.TopNeighbor))
                                    continue;
                            }
                            var nominal = next.Row == row ? new PointF(spacing.X, 0) : new PointF(0, spacing.Y);
                            var registration = new TileRegistration(nominal, 0f, false, TileRegistrationMethod.Nominal);
                            RawImage first = Load(store, row, column, cache), second = Load(store, next.Row, next.Column, cache);
                            Point best;
                            double score = TileRegistrationEngine.FindOffset(first, second, Point.Round(nominal), SearchRadius, out best);
                            if (score >= MinimumScore)
                            {
                                registration.RelativePosition = best;
                                registration.Score = (float)score;
                                registration.IsValid = true;
                                registration.RegistrationMethod = TileRegistrationMethod.Automatic;
                            }
                            else
                            {
                                failures++;
                            }
                            lock (store.SyncObject)
                                store.Registrations.SetRegistration(new TileKey(row, column), next, registration);
                        }
                    }
                }
            }
            finally
            {
                foreach (var image in cache.Values)
                    image.Dispose();
            }
            UpdateRegisteredFlags(store, layer, false);
            return failures;
        }

        /// <summary>
        /// Marks an acquired tile registered when one of its registrations is valid or it has no
        /// registered neighbour; with <paramref name="accepted"/> (the user has reviewed the layer)
        /// every acquired tile counts as placed.
        /// </summary>
        public static void UpdateRegisteredFlags(StitchingDataStore store, TileLayer layer, bool accepted)
        {
            foreach (TileData tile in layer.Tiles)
            {
                if (!tile.Acquired)
                    continue;
                List<KeyValuePair<AdjacentPosition, TileRegistration>> registrations;
                lock (store.SyncObject)
                    registrations = store.Registrations.GetNeighborRegistrationsToTile(new TileKey(tile.Row, tile.Column)).ToList();
                tile.RegistrationDetails.IsRegistered = accepted || registrations.Count == 0 || registrations.Any(r => r.Value.IsValid);
            }
        }

        /// <summary>
        /// The top-left pixel position of every tile of the store's tile set: the positions that
        /// best agree with the valid registrations (relaxed from the nominal grid), the first tile at
        /// its nominal place. Tiles with no valid registration keep their nominal offsets.
        /// </summary>
        public static Dictionary<TileKey, PointF> Place(StitchingDataStore store, TileLayer layer)
        {
            PointF spacing = NominalSpacing(layer);
            var positions = new Dictionary<TileKey, PointF>();
            var links = new Dictionary<TileKey, List<Tuple<TileKey, PointF, float>>>();
            lock (store.SyncObject)
            {
                foreach (Tile tile in store.TileSet.Tiles)
                {
                    if (tile == null)
                        continue;
                    positions[tile.Key] = new PointF(tile.Column * spacing.X, tile.Row * spacing.Y);
                    links[tile.Key] = new List<Tuple<TileKey, PointF, float>>();
                }
                foreach (var pair in store.Registrations.Pairs)
                {
                    if (!links.ContainsKey(pair.First) || !links.ContainsKey(pair.Second))
                        continue;
                    PointF d = pair.Registration.RelativePosition;
                    if (!pair.Registration.IsValid)
                        d = pair.First.Row == pair.Second.Row ? new PointF(spacing.X, 0) : new PointF(0, spacing.Y);
                    float weight = pair.Registration.IsValid ? 1f : 0.001f;
                    links[pair.Second].Add(Tuple.Create(pair.First, d, weight));
                    links[pair.First].Add(Tuple.Create(pair.Second, new PointF(-d.X, -d.Y), weight));
                }
            }
            var keys = positions.Keys.OrderBy(k => k.Row).ThenBy(k => k.Column).ToList();
            for (int iteration = 0; iteration < 200 && keys.Count > 1; iteration++)
            {
                foreach (var key in keys.Skip(1))
                {
                    float sx = 0, sy = 0, sw = 0;
                    foreach (var link in links[key])
                    {
                        PointF other = positions[link.Item1];
                        sx += (other.X + link.Item2.X) * link.Item3;
                        sy += (other.Y + link.Item2.Y) * link.Item3;
                        sw += link.Item3;
                    }
                    if (sw > 0)
                        positions[key] = new PointF(sx / sw, sy / sw);
                }
            }
            return positions;
        }

        /// <summary>
        /// True when the store no longer fits the layer: another grid size, or a tile that the layer
        /// no longer has acquired (e.g. after the layer was reset).
        /// </summary>
        public static bool IsStale(StitchingDataStore store, TileLayer layer)
        {
            var tiles = store.TileSet;
            if (tiles == null)
                return false;
            if (tiles.Rows != layer.Rows || tiles.Columns != layer.Columns)
                return true;
            foreach (Tile tile in tiles.Tiles)
            {
                if (tile != null && !layer.Tiles[tile.Column, tile.Row].Acquired)
                    return true;
            }
            return false;
        }

        /// <summary>Adds the layer's acquired tiles that the tile set does not hold yet.</summary>
        private static void AddAcquiredTiles(StitchingDataStore store, TileLayer layer)
        {
            lock (store.SyncObject)
            {
                foreach (TileData tile in layer.Tiles)
                {
                    if (tile.Acquired && tile.Row < store.TileSet.Rows && tile.Column < store.TileSet.Columns && !store.TileSet.HasTile(tile.Row, tile.Column))
                    {
                        store.TileSet.Tiles[tile.Row, tile.Column] = new Tile(tile.Row, tile.Column,
                            tile.GetImageFilename(layer.ReferenceChannelIndex, Math.Max(0, layer.ReferencePlane), layer.TimeFrames - 1));
                    }
                }
            }
        }

        private static RawImage Load(StitchingDataStore store, int row, int column, Dictionary<TileKey, RawImage> cache)
        {
            var key = new TileKey(row, column);
            RawImage image;
            if (!cache.TryGetValue(key, out image))
            {
                string path = Path.Combine(store.TileSet.TileImageFolder ?? string.Empty, store.TileSet.Tiles[row, column].ImageFile);
                image = ImageFileReader.Load(path);
                cache[key] = image;
            }
            return image;
        }
    }
}
