using Rendario.Types;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>A fiducial mark on a holder: where it is (holder coordinates, metres), how big, at what angle, and its images.</summary>
    public class FiducialDefinition
    {
        public string Name { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>The mark's own rotation on the holder, degrees.</summary>
        public double AngleDegrees { get; set; }

        /// <summary>Picture of the mark to find, relative to the program folder (may be empty).</summary>
        public string ReferenceImage { get; set; }

        /// <summary>Metres per pixel of the reference picture.</summary>
        public double ReferencePixelSize { get; set; }

        /// <summary>Picture that helps the user find the mark (may be empty).</summary>
        public string GuidanceImage { get; set; }

        public SizeLength Size => new SizeLength(new Length(Width, LinearUnit.Meters), new Length(Height, LinearUnit.Meters));
    }
}
