using System.Windows;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One alignment point pair: where a point is in the layer (reference) and where it really is (microscope).</summary>
    public class PointMapping
    {
        public PointMapping(Point reference, Point microscope)
        {
            ReferenceD = reference;
            MicroscopeD = microscope;
        }

        public Point ReferenceD { get; }

        public Point MicroscopeD { get; }
    }
}
