using System;
using System.Collections.Generic;
using Rendario.Applications.Common.ImageAnalysis;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Keeps the image analysers (e.g. histogram calculators) of the project's images.</summary>
    public interface IImageAnalysisManager
    {
        /// <summary>Analysers were added to or removed from an image (Guid in the args).</summary>
        event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged;

        /// <summary>The analysers of type <paramref name="analyzerType"/> for the image <paramref name="guid"/>.</summary>
        IEnumerable<IImageAnalyzer> GetAnalyzers(Guid guid, Type analyzerType);
    }
}
