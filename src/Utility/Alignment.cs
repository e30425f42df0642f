using System.Linq;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels.Utility
{
    public class Alignment
    {
        /// <summary>
        /// Replaces the newest alignment of a tile layer that was made from three or more point
        /// pairs by one made from its first two pairs only (shift, rotation and uniform scale), in
        /// the same place of the history. A layer without such an alignment is left as it is.
        /// </summary>
        public static void FallbackTileLayerAlignmentTo2Point(TileLayer tileLayer)
        {
            TransformHistory history = tileLayer.TransformHistory;
            TransformData latest = history.LastOrDefault(t => t.Points != null && t.Points.Count > 2);
            if (latest == null)
                return;

            var points = latest.Points.Take(2).ToList();
            var fallback = new TransformData(TransformData.CreateMatrix(points), "2 point alignment", points);
            var rebuilt = new TransformHistory();
            foreach (TransformData transform in history)
                rebuilt.Add(transform == latest ? fallback : transform);
            history.CopyFrom(rebuilt);
        }
    }
}
