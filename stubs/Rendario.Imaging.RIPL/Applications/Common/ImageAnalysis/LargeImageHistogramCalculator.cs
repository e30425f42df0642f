// Stands in for the maker's large-image histogram calculator (Rendario.Applications.Common.ImageAnalysis).
using System;
using Rendario.Applications.Common.LargeImage;

namespace Rendario.Applications.Common.ImageAnalysis
{
    /// <summary>Fills a histogram with every pixel of a large image, on a worker thread.</summary>
    public class LargeImageHistogramCalculator : BackgroundProcess
    {
        private RawImage image;
        private HistogramData histogram;

        public void Initialize(LargeRawImage largeImage, HistogramData target)
        {
            image = largeImage.Image;
            histogram = target;
        }

        protected override void DoWork()
        {
            HistogramFill.Fill(image, histogram, ReportProgress);
        }
    }

    internal static class HistogramFill
    {
        /// <summary>Clears the histogram and adds the image row by row, reporting progress every few rows.</summary>
        public static void Fill(RawImage image, HistogramData histogram, Action<double> progress)
        {
            if (image == null || histogram == null)
                throw new InvalidOperationException("Initialize must be called before Run.");
            histogram.Clear();
            histogram.FitRange(image);
            int height = image.Descriptor.Height;
            int step = Math.Max(1, height / 20);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < image.Descriptor.Width; x++)
                    histogram.Add(image.GetIntensity(x, y));
                if ((y + 1) % step == 0 || y + 1 == height)
                    progress(100.0 * (y + 1) / height);
            }
        }
    }
}
