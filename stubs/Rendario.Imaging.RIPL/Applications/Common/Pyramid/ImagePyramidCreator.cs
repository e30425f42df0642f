// Stands in for the maker's pyramid builder (Rendario.Applications.Common.Pyramid).
using System;
using System.Drawing;
using System.IO;
using Rendario.Applications.Common.LargeImage;
using Rendario.Imaging.IO;
using Rendario.Types;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// Builds an <see cref="ImagePyramid"/> on a worker thread: level 0 is the source, each next
    /// level halves it, down to a level no larger than <see cref="SmallestLevelSize"/> pixels.
    /// </summary>
    public class ImagePyramidCreator : BackgroundProcess, IImagePyramidCreator
    {
        public const int SmallestLevelSize = 256;

        private readonly string sourceFile;
        private readonly RawImage sourceImage;
        private readonly SizeLength physicalSize;

        /// <summary>Builds from an image file (read with ImageFileReader).</summary>
        public ImagePyramidCreator(string sourceFile, string pyramidLocation, SizeLength physicalSize = null)
        {
            this.sourceFile = sourceFile;
            this.physicalSize = physicalSize;
            PyramidLocation = pyramidLocation;
        }

        /// <summary>Builds from an image in memory.</summary>
        public ImagePyramidCreator(RawImage sourceImage, string pyramidLocation, SizeLength physicalSize = null)
        {
            this.sourceImage = sourceImage;
            this.physicalSize = physicalSize;
            PyramidLocation = pyramidLocation;
        }

        public string PyramidLocation { get; }

        /// <summary>The pyramid written, once Finished has been raised without an exception.</summary>
        public ImagePyramid Result { get; private set; }

        private static int LevelCountFor(int width, int height)
        {
            int levels = 1;
            while (Math.Max(width, height) > SmallestLevelSize)
            {
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
                levels++;
            }
            return levels;
        }

        protected override void DoWork()
        {
            RawImage level = sourceImage ?? ImageFileReader.Load(sourceFile);
            int width = level.Descriptor.Width, height = level.Descriptor.Height;
            int levels = LevelCountFor(width, height);
            Directory.CreateDirectory(PyramidLocation);
            for (int i = 0; i < levels; i++)
            {
                ThrowIfCancelled();
                ImageFileWriter.Save(level, System.IO.Path.Combine(PyramidLocation, ImagePyramid.LevelFileName(i)));
                if (i + 1 < levels)
                {
                    RawImage next = new LargeRawImage(level).GetPreview(Math.Max(1, level.Descriptor.Width / 2));
                    if (level != sourceImage)
                        level.Dispose();
                    level = next;
                }
                ReportProgress(100.0 * (i + 1) / levels);
            }
            if (level != sourceImage)
                level.Dispose();
            Result = new ImagePyramid(PyramidLocation, new Size(width, height), levels, physicalSize);
            Result.WriteDescriptor();
        }
    }
}
