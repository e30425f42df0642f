/*
 * A job that registers a tile layer, places its tiles, and composes the chosen tiles into one
 * image per channel for each requested plane. For file output, each plane's channel images go to
 * Write, which picks the format and file names. For an import, BeginImport creates the new pyramid
 * layer before the loop, and each channel image is built into a pyramid for it. EndImport then
 * sizes, places and inserts that layer after the loop. A stop request ends the run between
 * channels without adding a layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Imaging.IO;
using Rendario.Stitching.Types;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>
    /// Stitches the acquired tiles of a tile layer (all, or those in a selection) into one image
    /// per channel and plane, placed by the layer's registrations, and writes it to a file or
    /// folder in the chosen format, or imports it into the project as an image pyramid layer.
    /// </summary>
    public class StitchJob : Job, ITileLayerJob
    {
        /// <summary>
        /// -1 means every plane; any other value is a zero-based index used as given.
        /// </summary>
        private readonly int planeIndex;
        private readonly int timeFrame;
        private readonly TileLayerSelection selection;
        private readonly string projectLocation;
        private readonly string outputPath;
        private readonly bool crop;
        private readonly bool blend;

        /// <param name="planeIndex">The plane to stitch, or -1 for every plane.</param>
        /// <param name="selection">The tiles to stitch, or null for all.</param>
        /// <param name="outputPath">The file or folder to write (for an import, its name names the new layer).</param>
        public StitchJob(TileLayer tileLayer, int planeIndex, int timeFrame, TileLayerSelection selection, string projectLocation,
            string outputPath, bool crop, bool blend)
            : base("Stitch " + tileLayer.DisplayName)
        {
            TileLayer = tileLayer;
            this.planeIndex = planeIndex;
            // A negative frame is raised to 0.
            this.timeFrame = Math.Max(0, timeFrame);
            this.selection = selection;
            this.projectLocation = projectLocation;
            this.outputPath = outputPath;
            this.crop = crop;
            this.blend = blend;
        }

        public TileLayer TileLayer { get; }

        public Guid TileLayerGuid => TileLayer.Guid;

        /// <summary>All channels are combined into one colour image (file output only).</summary>
        public bool Flattened { get; set; }

        /// <summary>The result becomes an image pyramid layer in the project instead of a file.</summary>
        public bool ImportPyramidToProject { get; set; }

        /// <summary>The file format; Unknown takes it from the file extension.</summary>
        public ImageFormat ImageFormat { get; set; }

        /// <summary>Width (pixels) the image is scaled down to; 0 keeps the full size.</summary>
        public int TargetImagePixelWidth { get; set; }

        /// <summary>The layer added by the last run when importing into the project.</summary>
        public ImagePyramidLayer ImportedLayer { get; private set; }

        protected override void Execute()
        {
            ReportProgress(0, "Placing tiles");
            // Registration runs first and can end early on a stop request. A null store ends the
            // job quietly, with no error.
            var store = StitchingDataStoreManager.RegisterAndSave(TileLayer, projectLocation, () => StopRequested);
            if (store == null)
                return;
            // Only tiles with a placed position are stitched. Acquired tiles that the placement
            // left out are skipped, not reported.
            var positions = TileLayerRegistration.Place(store, TileLayer);
            // An empty selection counts as no selection, so every acquired, placed tile is used.
            var tiles = TileLayer.Tiles.Cast<TileData>()
                .Where(t => t.Acquired && (selection == null || selection.IsEmpty || selection.Contains(t)) && positions.ContainsKey(new TileKey(t.Row, t.Column)))
                .ToList();
            if (tiles.Count == 0)
                throw new InvalidOperationException("The tile layer '" + TileLayer.DisplayName + "' has no acquired tiles to stitch.");

            // A layer without channel definitions is still stitched as one channel.
            int channels = Math.Max(1, TileLayer.ChannelDefinitions.Count);
            var planes = planeIndex < 0 ? Enumerable.Range(0, TileLayer.Planes).ToList() : new List<int> { planeIndex };
            if (ImportPyramidToProject)
                BeginImport(channels, planes.Count);

            for (int p = 0; p < planes.Count; p++)
            {
                var images = new List<RawImage>();
                for (int c = 0; c < channels; c++)
                {
                    if (StopRequested)
                        return;
                    // Progress counts plane-channel steps. With 2 planes and 3 channels, the
                    // second plane's third channel reports (1×3+2)/6 ≈ 0.83 before it starts.
                    ReportProgress((double)(p * channels + c) / (planes.Count * channels), "Stitching plane " + (planes[p] + 1) + ", channel " + (c + 1));
                    images.Add(Stitch(tiles, positions, c, planes[p]));
                }
                if (ImportPyramidToProject)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        // The location uses p, the position in the plane list, not the plane
                        // number. A single-plane run of plane 4 writes index 0, matching NumPlanes
                        // = 1 from BeginImport.
                        string location = PerseusImagePyramidManager.GetPyramidLocation(projectLocation, ImportedLayer.Guid, c, p);
                        PerseusImagePyramidManager.BuildPyramid(images[c], location, null);
                    }
                }
                else
                {
                    Write(images, planes[p]);
                }
                // Each plane's images are disposed before the next plane is stitched.
                images.ForEach(i => i.Dispose());
            }
            if (ImportPyramidToProject)
                EndImport();
        }

        private RawImage Stitch(IList<TileData> tiles, Dictionary<TileKey, System.Drawing.PointF> positions, int channel, int plane)
        {
            // A null mosaic becomes an exception, which ends the whole job.
            var mosaic = TileMosaic.Compose(TileLayer, tiles, positions, projectLocation, channel, plane, timeFrame, blend, crop)
                ?? throw new InvalidOperationException("There are no tile images to stitch.");
            // Scaling applies only to file output and only when it shrinks the image. A target of
            // 2000 on a 5000-pixel mosaic gives a 2000-wide preview, while a target of 6000 keeps
            // 5000. The full mosaic is disposed once the preview replaces it.
            if (!ImportPyramidToProject && TargetImagePixelWidth > 0 && TargetImagePixelWidth < mosaic.Descriptor.Width)
            {
                var scaled = new LargeRawImage(mosaic).GetPreview(TargetImagePixelWidth);
                mosaic.Dispose();
                mosaic = scaled;
            }
            return mosaic;
        }

        private void Write(List<RawImage> channelImages, int plane)
        {
            // Flattening happens only with more than one channel; a single channel is written as
            // it is.
            var pages = Flattened && channelImages.Count > 1 ? new List<RawImage> { Flatten(channelImages) } : channelImages;
            ImageFormat format = ImageFormat;
            string path = outputPath;
            if (format == ImageFormat.Unknown || format == ImageFormat.Invalid)
            {
                string extension = Path.GetExtension(path).ToLowerInvariant();
                // With no format chosen, the extension decides: ".raw" gives Raw, ".tif" or
                // ".tiff" gives Tiff, and anything else, including no extension, gives an HdView
                // pyramid folder.
                format = extension == ".raw" ? ImageFormat.Raw : extension == ".tif" || extension == ".tiff" ? ImageFormat.Tiff : ImageFormat.HdView;
            }
            // Creates the output's parent folder so each writer below can create its file or
            // folder there.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            switch (format)
            {
                case ImageFormat.Raw:
                    // WithExtension appends rather than replaces, so "out.dat" becomes
                    // "out.dat.raw". With several pages, "out.raw" gives "out_c0.raw",
                    // "out_c1.raw" and so on.
                    path = WithExtension(path, ".raw");
                    for (int i = 0; i < pages.Count; i++)
                    {
                        string file = pages.Count == 1 ? path : Path.ChangeExtension(path, null) + "_c" + i + ".raw";
                        ImageFileWriter.Save(pages[i], file);
                    }
                    break;
                case ImageFormat.HdView:
                    for (int i = 0; i < pages.Count; i++)
                    {
                        // A single page is built straight into the output path. Several pages go
                        // to Channel0, Channel1 and so on under it.
                        string folder = pages.Count == 1 ? path : Path.Combine(path, "Channel" + i);
                        PerseusImagePyramidManager.BuildPyramid(pages[i], folder, null);
                    }
                    break;
                // OME Tiff is chosen unless the path ends in plain ".tif". An OMETiff request for
                // "a.tif" falls to the default case and is written as plain Tiff, "a" becomes
                // "a.ome.tif", and "a.ome.tif" is kept as given.
                case ImageFormat.OMETiff when !path.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".ome.tif", StringComparison.OrdinalIgnoreCase):
                    path = path.EndsWith(".ome.tif", StringComparison.OrdinalIgnoreCase) ? path : WithExtension(path, ".ome.tif");
                    TiffWriter.Save(pages, path, OmeXml(pages, plane));
                    break;
                default:
                    // Covers Tiff and every other format value that reaches here.
                    path = WithExtension(path, ".tif");
                    TiffWriter.Save(pages, path);
                    break;
            }
        }

        /// <summary>One colour image: each channel scaled to its user range and tinted with its colour, added up.</summary>
        private RawImage Flatten(List<RawImage> channelImages)
        {
            // The first image sets the output size. Parts of other channels beyond it are skipped,
            // and smaller channels add nothing where they have no pixels.
            int width = channelImages[0].Descriptor.Width, height = channelImages[0].Descriptor.Height;
            var result = new RawImage(width, height, RawImage.Encoding.Bgra32, 8, RawImage.Access.ReadWrite);
            var sum = new double[width * height * 3];
            for (int c = 0; c < channelImages.Count; c++)
            {
                var definition = c < TileLayer.ChannelDefinitions.Count ? TileLayer.ChannelDefinitions[c] : null;
                // A channel without a definition gets argb -1, with all bits set, which tints it
                // white.
                int argb = definition?.IntensityColorArgb ?? -1;
                double min = definition?.UserMinPixelIntensity ?? 0, max = definition?.UserMaxPixelIntensity ?? 0;
                // Without a usable user range, the channel is scaled from 0 to its own
                // MaxSampleValue.
                if (max <= min)
                {
                    min = 0;
                    max = channelImages[c].MaxSampleValue;
                }
                // Bytes are taken from low to high (blue, green, red), the same order as the
                // Bgra32 bytes written below. For example, 0xFF00FF00 gives the tint 0, 1, 0.
                double[] tint = { (argb & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, ((argb >> 16) & 0xFF) / 255.0 };
                for (int y = 0; y < Math.Min(height, channelImages[c].Descriptor.Height); y++)
                {
                    for (int x = 0; x < Math.Min(width, channelImages[c].Descriptor.Width); x++)
                    {
                        // Each intensity is mapped into the range and clamped. With min 100 and
                        // max 300, an intensity of 250 gives 0.75.
                        double v = Math.Max(0, Math.Min(1, (channelImages[c].GetIntensity(x, y) - min) / (max - min)));
                        int i = (y * width + x) * 3;
                        for (int k = 0; k < 3; k++)
                            sum[i + k] += v * tint[k];
                    }
                }
            }
            for (int i = 0, p = 0; i < sum.Length; i += 3, p += 4)
            {
                for (int k = 0; k < 3; k++)
                    result.Data[p + k] = (byte)Math.Round(255 * Math.Min(1, sum[i + k]));
                result.Data[p + 3] = 255;
            }
            return result;
        }

        private string OmeXml(List<RawImage> pages, int plane)
        {
            var image = pages[0].Descriptor;
            // Any encoding other than Gray16 is declared as uint8.
            string type = image.Encoding == RawImage.Encoding.Gray16 ? "uint16" : "uint8";
            // Declares one plane and one time point, with SizeC equal to the page count and each
            // page mapped in order to its own IFD. The plane number appears only in the escaped
            // image name.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><OME xmlns=\"http://www.openmicroscopy.org/Schemas/OME/2016-06\">" +
                "<Image ID=\"Image:0\" Name=\"" + System.Security.SecurityElement.Escape(TileLayer.DisplayName) + " plane " + (plane + 1) + "\">" +
                "<Pixels ID=\"Pixels:0\" DimensionOrder=\"XYCZT\" Type=\"" + type + "\" SizeX=\"" + image.Width + "\" SizeY=\"" + image.Height +
                "\" SizeC=\"" + pages.Count + "\" SizeZ=\"1\" SizeT=\"1\">" +
                string.Concat(Enumerable.Range(0, pages.Count).Select(c => "<Channel ID=\"Channel:0:" + c + "\" SamplesPerPixel=\"" + (pages[c].IsColor ? 3 : 1) + "\"/>")) +
                string.Concat(Enumerable.Range(0, pages.Count).Select(c => "<TiffData IFD=\"" + c + "\" FirstC=\"" + c + "\" PlaneCount=\"1\"/>")) +
                "</Pixels></Image></OME>";
        }

        private void BeginImport(int channels, int planes)
        {
            // Trailing separators are trimmed, so a folder path such as "out\" still gives the
            // name "out".
            ImportedLayer = new ImagePyramidLayer(Path.GetFileName(outputPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
            {
                NumPlanes = planes,
                IsAligned = true,
                Angle = TileLayer.Angle
            };
            // Replaces the new layer's default channels with copies of the tile layer's. Named
            // placeholders fill in where the tile layer has fewer definitions than the channels
            // stitched.
            ImportedLayer.ChannelDefinitions.Clear();
            for (int c = 0; c < channels; c++)
                ImportedLayer.ChannelDefinitions.Add(c < TileLayer.ChannelDefinitions.Count ? TileLayer.ChannelDefinitions[c].Clone() : new ChannelDefinition("Channel " + (c + 1)));
        }

        /// <summary>Places the new layer where the tile layer lies and adds it beside it.</summary>
        private void EndImport()
        {
            var layer = ImportedLayer;
            // Size and stage position are copied from the tile layer as a whole, not from the
            // tiles that were stitched.
            layer.HorizontalFieldWidth = new Length(TileLayer.WidthMeters, LinearUnit.Meters);
            layer.VerticalFieldWidth = new Length(TileLayer.HeightMeters, LinearUnit.Meters);
            layer.StagePosition = TileLayer.StagePosition;
            var project = JobContext.GetProject();
            // Throws if the tile layer has no owner group in the project when the job ends.
            var group = project.FindOwnerGroup(TileLayer) ?? throw new InvalidOperationException("The tile layer is not in the current project.");
            project.AssignUniqueLayerName(group, layer);
            // The name is made unique within the group first, then the layer goes directly after
            // the tile layer.
            group.Layers.Insert(group.Layers.IndexOf(TileLayer) + 1, layer);
        }

        private static string WithExtension(string path, string extension)
        {
            // The comparison ignores case, so "OUT.TIF" is kept as it is for ".tif".
            return Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase) ? path : path + extension;
        }
    }
}
