// Stands in for the maker's image analyser contract (Rendario.Applications.Common.ImageAnalysis).
using System;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public interface IImageAnalyzer
    {
        /// <summary>The image (e.g. a tile set channel) this analyser works on.</summary>
        Guid Guid { get; }
    }

    public class AnalyzersChangedEventArgs : EventArgs
    {
        public AnalyzersChangedEventArgs(Guid guid)
        {
            Guid = guid;
        }

        /// <summary>The image whose analysers were added or removed.</summary>
        public Guid Guid { get; }
    }
}
