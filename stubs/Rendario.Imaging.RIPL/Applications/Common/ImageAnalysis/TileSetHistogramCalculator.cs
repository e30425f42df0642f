// Stands in for the maker's tile-set histogram analyser (Rendario.Applications.Common.ImageAnalysis).
using System;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public enum HistogramChangeReason
    {
        TilesChanged,
        Reset
    }

    public class HistogramChangeEventArgs : EventArgs
    {
        public HistogramChangeEventArgs(HistogramChangeReason reason)
        {
            Reason = reason;
        }

        public HistogramChangeReason Reason { get; }
    }

    /// <summary>
    /// Keeps the histogram of one tile set channel up to date as tiles arrive. HistogramChanged
    /// is raised on the thread that added the tile.
    /// </summary>
    public class TileSetHistogramCalculator : IImageAnalyzer
    {
        public TileSetHistogramCalculator(Guid guid, HistogramData histogram)
        {
            Guid = guid;
            Histogram = histogram ?? throw new ArgumentNullException(nameof(histogram));
        }

        public event EventHandler<HistogramChangeEventArgs> HistogramChanged;

        public Guid Guid { get; }

        public HistogramData Histogram { get; }

        public void AddTile(RawImage tile)
        {
            Histogram.Add(tile);
            HistogramChanged?.Invoke(this, new HistogramChangeEventArgs(HistogramChangeReason.TilesChanged));
        }

        public void Reset()
        {
            Histogram.Clear();
            HistogramChanged?.Invoke(this, new HistogramChangeEventArgs(HistogramChangeReason.Reset));
        }
    }
}
