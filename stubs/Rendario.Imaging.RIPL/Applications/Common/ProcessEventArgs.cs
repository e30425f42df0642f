// Stands in for the maker's background process event arguments (Rendario.Applications.Common).
using System;

namespace Rendario.Applications.Common
{
    public class ProcessProgressEventArgs : EventArgs
    {
        public ProcessProgressEventArgs(double progressPercentage, TimeSpan estimatedTimeLeft)
        {
            ProgressPercentage = progressPercentage;
            EstimatedTimeLeft = estimatedTimeLeft;
        }

        /// <summary>0 to 100.</summary>
        public double ProgressPercentage { get; }
        public TimeSpan EstimatedTimeLeft { get; }
    }

    public class ProcessFinishedEventArgs : EventArgs
    {
        public ProcessFinishedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        /// <summary>Null on success.</summary>
        public Exception Exception { get; }
    }
}
