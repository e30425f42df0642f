/*
 * Reports how an export ended as a state, the target project and an exception that may be null.
 */
using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.LayerManager
{
    /// <summary>How a layer export ended.</summary>
    public class ExportLayersResult
    {
        /// <summary>
        /// LayerExporter returns Failed with the caught exception, and it returns Cancel and
        /// Success with Exception left null.
        /// </summary>
        public enum ExportState
        {
            Success,
            Cancel,
            Failed
        }

        public ExportLayersResult(ExportState result, PerseusProject targetProject, Exception exception = null)
        {
            Result = result;
            TargetProject = targetProject;
            Exception = exception;
        }

        public ExportState Result { get; }

        public PerseusProject TargetProject { get; }

        public Exception Exception { get; }
    }
}
