/*
 * Writes a one-plane projection of a source tile layer into a target layer. The constructor keeps
 * only valid, distinct plane indexes. Execute walks the acquired source tiles and, for every
 * channel and time frame, has Project build the projected image and saves it as plane 0 of the
 * matching target tile, then marks that tile acquired and reports progress. Project accumulates a
 * per-pixel maximum or sum in a long buffer sized by the first plane image found, and turns it
 * into the output image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Tiling;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>
    /// Chooses whether Project keeps each pixel's largest value or sums the values to take their
    /// mean.
    /// </summary>
    public enum ProjectionTechnique
    {
        MaximumIntensityProjection,
        AverageIntensityProjection
    }

    /// <summary>
    /// Projects chosen planes of a tile layer into a one-plane layer: for every acquired tile,
    /// channel and time frame, each output pixel is the maximum (or the mean) of that pixel over
    /// the planes. An inverse projection projects the inverted intensities and inverts the result
    /// back, so an inverse maximum projection keeps the darkest value.
    /// </summary>
    public class MipJob : Job, ITileLayerJob
    {
        private readonly List<int> planes;
        private readonly bool inverse;
        private readonly ProjectionTechnique technique;

        /// <param name="planes">Zero-based planes of <paramref name="source"/> to project.</param>
        public MipJob(TileLayer source, TileLayer target, List<int> planes, bool inverse, ProjectionTechnique technique)
            : base("Projection of " + source.DisplayName)
        {
            SourceTileLayer = source;
            TargetTileLayer = target;
            // E.g. planes 0, 2, 2 and 7 of a five-plane source become 0 and 2; a duplicate would
            // otherwise weigh twice in a mean.
            this.planes = planes.Where(p => p >= 0 && p < source.Planes).Distinct().ToList();
            this.inverse = inverse;
            this.technique = technique;
        }

        public TileLayer SourceTileLayer { get; }

        public TileLayer TargetTileLayer { get; }

        public Guid TileLayerGuid => TargetTileLayer.Guid;

        /// <summary>The project folder; null takes the current project's.</summary>
        public string ProjectLocation { get; set; }

        protected override void Execute()
        {
            // An empty list is only refused when the job runs, not when it is made.
            if (planes.Count == 0)
                throw new InvalidOperationException("No plane of '" + SourceTileLayer.DisplayName + "' was chosen for the projection.");
            string projectDir = ProjectLocation ?? JobContext.GetProject().FileSystemLocation;
            // The target is made one-plane before any tile is written, so its display and
            // reference plane must both be 0.
            TargetTileLayer.Planes = 1;
            TargetTileLayer.DisplayPlane = 0;
            TargetTileLayer.ReferencePlane = 0;
            var tiles = SourceTileLayer.Tiles.Cast<TileData>().Where(t => t.Acquired).ToList();
            // A layer without channel definitions is still projected on channel 0.
            int channels = Math.Max(1, SourceTileLayer.ChannelDefinitions.Count);
            for (int i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];
                TileData target = TargetTileLayer.Tiles[tile.Column, tile.Row];
                for (int c = 0; c < channels; c++)
                {
                    for (int f = 0; f < SourceTileLayer.TimeFrames; f++)
                    {
                        // A stop leaves finished tiles acquired; the current tile is not marked.
                        if (StopRequested)
                            return;
                        using (var projection = Project(tile, projectDir, c, f))
                        {
                            // Null when none of the chosen planes has an image; nothing is saved
                            // then, yet the tile is still marked acquired.
                            if (projection != null)
                                TileImages.Save(projection, TargetTileLayer, target, projectDir, c, 0, f);
                        }
                    }
                }
                target.Acquired = true;
                // E.g. after the third of eight tiles the progress is 0.375.
                ReportProgress((i + 1.0) / tiles.Count, "Projecting tile " + (i + 1) + " of " + tiles.Count);
            }
        }

        /// <summary>The projection of one tile's planes, or null when none of its plane images exists.</summary>
        private RawImage Project(TileData tile, string projectDir, int channel, int timeFrame)
        {
            RawImage result = null;
            long[] sum = null;
            int count = 0;
            foreach (int plane in planes)
            {
                using (var image = TileImages.Load(SourceTileLayer, tile, projectDir, channel, plane, timeFrame))
                {
                    if (image == null)
                        continue;
                    var d = image.Descriptor;
                    if (result == null)
                    {
                        // Size, encoding and bit depth come from the first image found; a later
                        // image of another size adds only where it overlaps.
                        result = new RawImage(d.Width, d.Height, d.Encoding, d.Bits, RawImage.Access.ReadWrite);
                        sum = new long[d.Width * d.Height];
                        if (technique == ProjectionTechnique.MaximumIntensityProjection)
                        {
                            // Starting at long.MinValue lets the first plane's value win the
                            // maximum; a mean starts from 0.
                            for (int k = 0; k < sum.Length; k++)
                                sum[k] = long.MinValue;
                        }
                    }
                    count++;
                    // Inversion uses this image's largest sample value, e.g. with 255 an intensity
                    // of 200 becomes 55.
                    int max = image.MaxSampleValue;
                    for (int y = 0; y < Math.Min(d.Height, result.Descriptor.Height); y++)
                    {
                        for (int x = 0; x < Math.Min(d.Width, result.Descriptor.Width); x++)
                        {
                            int v = image.GetIntensity(x, y);
                            if (inverse)
                                v = max - v;
                            // Row-major index into the buffer, using the result's width.
                            int k = y * result.Descriptor.Width + x;
                            sum[k] = technique == ProjectionTechnique.MaximumIntensityProjection ? Math.Max(sum[k], v) : sum[k] + v;
                        }
                    }
                }
            }
            if (result == null)
                return null;
            int range = result.MaxSampleValue;
            for (int k = 0; k < sum.Length; k++)
            {
                // The mean divides by the number of images found, not planes chosen, rounding
                // halves away from zero: 3 and 4 give 3.5, stored as 4.
                long v = technique == ProjectionTechnique.MaximumIntensityProjection ? sum[k] : (long)Math.Round((double)sum[k] / count, MidpointRounding.AwayFromZero);
                // Inverted back against the result's largest sample value: with 255, intensities
                // 10 and 200 invert to 245 and 55, whose maximum 245 maps back to 10, the darker
                // one.
                result.SetIntensity(k % result.Descriptor.Width, k / result.Descriptor.Width, (int)(inverse ? range - v : v));
            }
            return result;
        }
    }
}
