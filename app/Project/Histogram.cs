using System;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Common.ImageAnalysis;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A channel's pixel counts in equal bins spanning MinPixelIntensity..MaxPixelIntensity, with
    /// the smallest and largest pixel value found (PixelMin, PixelMax). The histogram
    /// calculators fill it through the base class.
    /// </summary>
    public class Histogram : HistogramData
    {
        /// <summary>An empty 8-bit histogram.</summary>
        public Histogram() : base(256, 0, 255)
        {
        }

        public Histogram(long[] bins, double minPixelIntensity, double maxPixelIntensity, double pixelMin, double pixelMax)
            : base(bins, minPixelIntensity, maxPixelIntensity, pixelMin, pixelMax)
        {
        }

        public Histogram Clone()
        {
            var copy = new Histogram();
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>The intensity below which <paramref name="tailPercent"/> percent of the pixels lie.</summary>
        public double GetPixelMin(double tailPercent)
        {
            long[] bins = (long[])Bins.Clone();
            long total = bins.Sum();
            if (total == 0)
                return MinPixelIntensity;
            long sum = 0;
            for (int i = 0; i < bins.Length; i++)
            {
                sum += bins[i];
                if (sum > total * tailPercent / 100.0)
                    return BinIntensity(i);
            }
            return MaxPixelIntensity;
        }

        /// <summary>The intensity above which <paramref name="tailPercent"/> percent of the pixels lie.</summary>
        public double GetPixelMax(double tailPercent)
        {
            long[] bins = (long[])Bins.Clone();
            long total = bins.Sum();
            if (total == 0)
                return MaxPixelIntensity;
            long sum = 0;
            for (int i = bins.Length - 1; i >= 0; i--)
            {
                sum += bins[i];
                if (sum > total * tailPercent / 100.0)
                    return BinIntensity(i);
            }
            return MinPixelIntensity;
        }

        private double BinIntensity(int bin) => MinPixelIntensity + bin * (MaxPixelIntensity - MinPixelIntensity) / (NumBins - 1);

        internal XElement ToXml()
        {
            return new XElement("Histogram", Xml.Attr("Min", MinPixelIntensity), Xml.Attr("Max", MaxPixelIntensity),
                Xml.Attr("PixelMin", PixelMin), Xml.Attr("PixelMax", PixelMax), string.Join(" ", Bins));
        }

        internal static Histogram FromXml(XElement e)
        {
            long[] values = e?.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
            if (values == null || values.Length < 2)
                return new Histogram();
            return new Histogram(values, Xml.Double(e, "Min"), Xml.Double(e, "Max", 255), Xml.Double(e, "PixelMin"), Xml.Double(e, "PixelMax"));
        }
    }
}
