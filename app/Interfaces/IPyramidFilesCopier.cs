/*
 * Declares a background copier for pyramid folders and the three event payloads it hands to
 * listeners. Started carries the source path and a cancel callback, ProgressChanged carries a
 * percentage, and Finished carries the source path, any exception and the destination layer. Each
 * payload is set once in its constructor and is read-only after that.
 */
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Copies the files of an HD view (pyramid folder) into the project on a worker thread.</summary>
    public interface IPyramidFilesCopier
    {
        event EventHandler<PyramidFilesCopyStartedEventArgs> Started;
        event EventHandler<PyramidFilesCopyProgressChangedEventArgs> ProgressChanged;
        event EventHandler<PyramidFilesCopyFinishedEventArgs> Finished;

        /// <summary>
        /// The method returns nothing, so the outcome reaches callers only through the events, and
        /// Finished carries the exception when the copy failed.
        /// </summary>
        void RunInBackground();
    }

    public class PyramidFilesCopyStartedEventArgs : EventArgs
    {
        public PyramidFilesCopyStartedEventArgs(string srcPath, EventHandler cancelHandler)
        {
            SrcPath = srcPath;
            CancelHandler = cancelHandler;
        }

        public string SrcPath { get; }

        /// <summary>Call to cancel the copy.</summary>
        public EventHandler CancelHandler { get; }
    }

    public class PyramidFilesCopyProgressChangedEventArgs : EventArgs
    {
        public PyramidFilesCopyProgressChangedEventArgs(double progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        /// <summary>0 to 100.</summary>
        public double ProgressPercentage { get; }
    }

    public class PyramidFilesCopyFinishedEventArgs : EventArgs
    {
        public PyramidFilesCopyFinishedEventArgs(string srcPath, Exception exception, ImagePyramidLayer destLayer)
        {
            SrcPath = srcPath;
            Exception = exception;
            DestLayer = destLayer;
        }

        public string SrcPath { get; }

        /// <summary>Null on success.</summary>
        public Exception Exception { get; }

        /// <summary>
        /// Nothing in this type ties DestLayer to Exception, so a listener should check Exception
        /// before it uses the layer.
        /// </summary>
        public ImagePyramidLayer DestLayer { get; }
    }
}
