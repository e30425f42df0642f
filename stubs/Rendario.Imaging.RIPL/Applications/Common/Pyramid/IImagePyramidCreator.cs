// Stands in for the maker's pyramid builder contract (Rendario.Applications.Common.Pyramid).
using System;

namespace Rendario.Applications.Common.Pyramid
{
    public interface IImagePyramidCreator : IBackgroundProcess
    {
        event EventHandler Started;
        event EventHandler<ProcessProgressEventArgs> ProgressChanged;
        event EventHandler<ProcessFinishedEventArgs> Finished;

        /// <summary>The folder the pyramid is written to.</summary>
        string PyramidLocation { get; }

        void Run();
    }
}
