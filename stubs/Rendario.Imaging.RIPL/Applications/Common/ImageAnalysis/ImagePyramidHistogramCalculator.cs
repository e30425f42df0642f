// Stands in for the maker's pyramid histogram calculator (Rendario.Applications.Common.ImageAnalysis).
using Rendario.Applications.Common.Pyramid;

namespace Rendario.Applications.Common.ImageAnalysis
{
    /// <summary>Fills a histogram from the full-resolution level of a pyramid, on a worker thread.</summary>
    public class ImagePyramidHistogramCalculator : BackgroundProcess
    {
        private ImagePyramid pyramid;
        private HistogramData histogram;

        public void Initialize(ImagePyramid source, HistogramData target)
        {
            pyramid = source;
            histogram = target;
        }

        protected override void DoWork()
        {
            using (RawImage level = pyramid?.LoadLevel(0))
                HistogramFill.Fill(level, histogram, ReportProgress);
        }
    }
}
