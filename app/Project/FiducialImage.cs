using System.IO;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A picture of a fiducial taken by the microscope: its file (relative to the project folder) and field width.</summary>
    public class FiducialImage
    {
        public FiducialImage(string fileName, double horizontalFieldWidthMeters)
        {
            FileName = fileName;
            FieldWidthMeters = horizontalFieldWidthMeters;
        }

        public string FileName { get; }

        public double FieldWidthMeters { get; }

        public Length HorizontalFieldWidth => Units.Meters(FieldWidthMeters);

        public string GetFullImagePath(string projectDir) => Path.IsPathRooted(FileName) ? FileName : Path.Combine(projectDir ?? string.Empty, FileName);
    }
}
