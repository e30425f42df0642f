using System;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.SAL;
using Rendario.Types;
using QAngle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A fiducial mark of the project's holder and what is known of it: where the project placed
    /// it, where it was found last, where this machine's calibration expects it. Locations are
    /// stage metres at stage rotation 0 and are turned to any rotation about the stage origin.
    /// </summary>
    public class FiducialInfo
    {
        private readonly HolderLayer holder;
        private bool isSelected;
        private Point? found, initial, project, targetOffset;
        private FiducialImage targetImage, initialImage;

        internal FiducialInfo(HolderLayer holder, FiducialDefinition definition)
        {
            this.holder = holder;
            Definition = definition;
        }

        public event EventHandler<FiducialChangedEventArgs> FiducialChanged;

        public FiducialDefinition Definition { get; }

        public string Name => Definition.Name;

        public bool IsSelected
        {
            get { return isSelected; }
            set { if (isSelected != value) { isSelected = value; OnChanged("IsSelected"); } }
        }

        /// <summary>Found by an acquisition in this project.</summary>
        public bool Acquired => found.HasValue;

        /// <summary>This machine's calibration knows where to expect it.</summary>
        public bool Initialized => initial.HasValue;

        /// <summary>Where in its image the user put the mark's target point (image metres from the centre), or null.</summary>
        public Point? TargetOffset => targetOffset;

        /// <summary>How far the last found location lies from where the holder definition puts it.</summary>
        public Point? LastLocationOffset => found.HasValue ? (Point)(found.Value - DefinedLocation()) : (Point?)null;

        /// <summary>How far the calibrated location lies from where the holder definition puts it.</summary>
        public Point? InitialLocationOffset => initial.HasValue ? (Point)(initial.Value - DefinedLocation()) : (Point?)null;

        /// <summary>The picture taken when the mark was last found.</summary>
        public FiducialImage TargetImage
        {
            get { return targetImage; }
            set { targetImage = value; OnChanged("TargetImage"); }
        }

        /// <summary>The picture taken when the holder was calibrated.</summary>
        public FiducialImage InitialImage
        {
            get { return initialImage; }
            set { initialImage = value; OnChanged("InitialImage"); }
        }

        /// <summary>The last picture shown as a layer, or null.</summary>
        public ImageLayer FiducialImageLayer { get; set; }

        /// <summary>A stage location the user gave for the mark (the acquisition starts there).</summary>
        public Position UserLocation { get; set; }

        /// <summary>The user location is where the mark is expected (rather than a search start).</summary>
        public bool IsLocationExpected { get; set; }

        public void SetTargetLocation(Point? offset)
        {
            targetOffset = offset;
            OnChanged("TargetOffset");
        }

        /// <summary>Records where an acquisition found the mark (stage metres at stage rotation <paramref name="stageDegrees"/>).</summary>
        public void SetFound(double x, double y, double stageDegrees, FiducialImage image)
        {
            found = Rotate(new Point(x, y), -stageDegrees);
            if (image != null)
                targetImage = image;
            OnChanged("Acquired");
            if (image != null)
                OnChanged("TargetImage");
        }

        public void ClearFound()
        {
            found = null;
            OnChanged("Acquired");
        }

        /// <summary>Keeps the found location as the project's own location of the mark.</summary>
        public void SaveLocation(string projectDir)
        {
            if (!found.HasValue)
                return;
            project = found;
            OnChanged("ProjectLocation");
        }

        /// <summary>Takes the found location (and picture) as this machine's calibration.</summary>
        internal void InitializeFromFound()
        {
            if (!found.HasValue)
                return;
            initial = found;
            initialImage = targetImage;
            OnChanged("InitialLocationOffset");
            OnChanged("InitialImage");
        }

        internal Point? CalibratedLocation
        {
            get { return initial; }
            set { initial = value; OnChanged("InitialLocationOffset"); }
        }

        public FiducialReferenceImage GetReferenceImage()
        {
            if (string.IsNullOrEmpty(Definition.ReferenceImage))
                return null;
            return new FiducialReferenceImage(ProgramFile(Definition.ReferenceImage), Definition.ReferencePixelSize);
        }

        public string GetGuidanceImagePath() => string.IsNullOrEmpty(Definition.GuidanceImage) ? null : ProgramFile(Definition.GuidanceImage);

        public QAngle GetDefinedFiducialAngle() => Units.QDegrees(Definition.AngleDegrees);

        /// <summary>The mark's angle on the stage at stage rotation <paramref name="stageAngle"/>.</summary>
        public QAngle GetFiducialAngle(QAngle stageAngle) => Units.QDegrees(Definition.AngleDegrees + Units.Degrees(stageAngle));

        /// <summary>Where the project placed the mark (its saved location, else the expected one).</summary>
        public PointLength GetProjectStageLocation(QAngle stageAngle) => At(project ?? ExpectedLocation(), Units.Degrees(stageAngle));

        public PointLength GetProjectStageLocation(Rendario.Types.Angle stageAngle) => At(project ?? ExpectedLocation(), Units.Degrees(stageAngle));

        /// <summary>Where the mark was found last (the expected location when never found).</summary>
        public PointLength GetFoundStageLocation(QAngle stageAngle) => At(found ?? ExpectedLocation(), Units.Degrees(stageAngle));

        /// <summary>Where this machine expects the mark: its calibration, else the holder definition.</summary>
        public PointLength GetExpectedStageLocation(Rendario.Types.Angle stageAngle) => At(ExpectedLocation(), Units.Degrees(stageAngle));

        internal XElement ToXml()
        {
            var e = new XElement("Fiducial", new XAttribute("Name", Name ?? string.Empty));
            Put(e, "Found", found);
            Put(e, "Project", project);
            Put(e, "Target", targetOffset);
            if (targetImage != null)
                e.Add(new XElement("TargetImage", new XAttribute("File", targetImage.FileName), Xml.Attr("Hfw", targetImage.FieldWidthMeters)));
            return e;
        }

        internal void ReadXml(XElement e)
        {
            found = Get(e, "Found");
            project = Get(e, "Project");
            targetOffset = Get(e, "Target");
            var image = e.Element("TargetImage");
            targetImage = image == null ? null : new FiducialImage(Xml.String(image, "File"), Xml.Double(image, "Hfw"));
        }

        internal static void Put(XElement e, string name, Point? p)
        {
            if (p.HasValue)
                e.Add(new XElement(name, Xml.Attr("X", p.Value.X), Xml.Attr("Y", p.Value.Y)));
        }

        internal static Point? Get(XElement e, string name)
        {
            var p = e.Element(name);
            return p == null ? (Point?)null : new Point(Xml.Double(p, "X"), Xml.Double(p, "Y"));
        }

        internal static Point Rotate(Point p, double degrees)
        {
            double a = degrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            return new Point(p.X * c - p.Y * s, p.X * s + p.Y * c);
        }

        private Point DefinedLocation() => holder.HolderToStage(Definition.X, Definition.Y);

        private Point ExpectedLocation() => initial ?? DefinedLocation();

        private static PointLength At(Point p, double stageDegrees)
        {
            Point r = Rotate(p, stageDegrees);
            return Units.Point(r.X, r.Y);
        }

        private static string ProgramFile(string relative) =>
            Path.Combine(Path.GetDirectoryName(typeof(FiducialInfo).Assembly.Location) ?? ".", relative);

        private void OnChanged(string name) => FiducialChanged?.Invoke(this, new FiducialChangedEventArgs(name));
    }
}
