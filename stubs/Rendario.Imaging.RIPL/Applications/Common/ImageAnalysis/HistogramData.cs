// Stands in for the maker's histogram store (Rendario.Applications.Common.ImageAnalysis); the
// program's own Histogram type derives from it so that the calculators here can fill it.
using System;
using System.Linq;

namespace Rendario.Applications.Common.ImageAnalysis
{
    /// <summary>
    /// Pixel counts in NumBins bins spread evenly over [MinPixelIntensity, MaxPixelIntensity]:
    /// bin i is centred on Min + i * (Max - Min) / (NumBins - 1), so a value goes to the nearest
    /// bin and values outside the range go to the end bins. PixelMin/PixelMax are the smallest
    /// and largest values added (Max/Min intensity while empty).
    /// </summary>
    public class HistogramData
    {
        private readonly object sync = new object();

        public HistogramData(int numBins, double minPixelIntensity, double maxPixelIntensity)
            : this(new long[numBins], minPixelIntensity, maxPixelIntensity, maxPixelIntensity, minPixelIntensity)
        {
        }

        public HistogramData(long[] bins, double minPixelIntensity, double maxPixelIntensity, double pixelMin, double pixelMax)
        {
            if (bins == null || bins.Length < 2)
                throw new ArgumentException("A histogram needs at least two bins.", nameof(bins));
            if (maxPixelIntensity <= minPixelIntensity)
                throw new ArgumentException("The intensity range is empty.");
            Bins = bins;
            MinPixelIntensity = minPixelIntensity;
            MaxPixelIntensity = maxPixelIntensity;
            PixelMin = pixelMin;
            PixelMax = pixelMax;
        }

        public long[] Bins { get; protected set; }
        public int NumBins => Bins.Length;
        public double MinPixelIntensity { get; protected set; }
        public double MaxPixelIntensity { get; protected set; }
        public double PixelMin { get; protected set; }
        public double PixelMax { get; protected set; }

        /// <summary>Number of values counted.</summary>
        public long NumValues
        {
            get { lock (sync) return Bins.Sum(); }
        }

        public int GetBinIndex(double value)
        {
            double position = (value - MinPixelIntensity) / (MaxPixelIntensity - MinPixelIntensity) * (NumBins - 1);
            return (int)Math.Max(0, Math.Min(NumBins - 1, Math.Round(position)));
        }

        public void Add(double value)
        {
            lock (sync)
            {
                Bins[GetBinIndex(value)]++;
                if (value < PixelMin) PixelMin = value;
                if (value > PixelMax) PixelMax = value;
            }
        }

        /// <summary>Adds every pixel's intensity (see RawImage.GetIntensity); see <see cref="FitRange"/>.</summary>
        public void Add(RawImage image)
        {
            FitRange(image);
            for (int y = 0; y < image.Descriptor.Height; y++)
                for (int x = 0; x < image.Descriptor.Width; x++)
                    Add(image.GetIntensity(x, y));
        }

        /// <summary>
        /// While nothing is counted, an image whose samples reach beyond the range (12 or 16 bits
        /// against the initial 0..255) widens it to 0..its largest sample value.
        /// </summary>
        public void FitRange(RawImage image)
        {
            lock (sync)
            {
                if (image.MaxSampleValue <= MaxPixelIntensity || Bins.Any(b => b != 0))
                    return;
                MinPixelIntensity = 0;
                MaxPixelIntensity = PixelMin = image.MaxSampleValue;
                PixelMax = 0;
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                Array.Clear(Bins, 0, Bins.Length);
                PixelMin = MaxPixelIntensity;
                PixelMax = MinPixelIntensity;
            }
        }

        /// <summary>Makes this histogram an independent copy of <paramref name="other"/>.</summary>
        protected void CopyFrom(HistogramData other)
        {
            lock (other.sync)
            {
                Bins = (long[])other.Bins.Clone();
                MinPixelIntensity = other.MinPixelIntensity;
                MaxPixelIntensity = other.MaxPixelIntensity;
                PixelMin = other.PixelMin;
                PixelMax = other.PixelMax;
            }
        }
    }
}
