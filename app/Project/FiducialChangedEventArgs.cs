using System;

namespace Rendario.Applications.Perseus.Project
{
    public class FiducialChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the name of the fiducial property that changed; it is fixed once the instance is
        /// built.
        /// </summary>
        public FiducialChangedEventArgs(string propertyChangedName)
        {
            PropertyChangedName = propertyChangedName;
        }

        /// <summary>"TargetOffset", "TargetImage", "InitialImage", "InitialLocationOffset", "Acquired", ...</summary>
        public string PropertyChangedName { get; }
    }
}
