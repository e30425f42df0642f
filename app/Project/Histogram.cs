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
        public double GetPixelMin(double tailPercent) => TailEnd(tailPercent, false);

        /// <summary>The intensity above which <paramref name="tailPercent"/> percent of the pixels lie.</summary>
        public double GetPixelMax(double tailPercent) => TailEnd(tailPercent, true);

        /// <summary>The intensity of the bin where the pixels counted from the low (or <paramref name="fromTop"/>) end pass <paramref name="tailPercent"/> percent.</summary>
        private double TailEnd(double tailPercent, bool fromTop)
        {
            long[] bins = (long[])Bins.Clone();
            long total = bins.Sum();
            if (total == 0)
                return fromTop ? MaxPixelIntensity : MinPixelIntensity;
            long sum = 0;
            for (int k = 0; k < bins.Length; k++)
            {
                int i = fromTop ? bins.Length - 1 - k : k;
                sum += bins[i];
                if (sum > total * tailPercent / 100.0)
                    return BinIntensity(i);
            }
            return fromTop ? MinPixelIntensity : MaxPixelIntensity;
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
