using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// An image stored as a multi-resolution pyramid in the project (imported image or HD view),
    /// possibly with several planes and time frames.
    /// </summary>
    public class ImagePyramidLayer : ImageLayerBase
    {
        private int currentPlane, currentTimeFrame, numPlanes = 1, numTimeFrames = 1;

        public ImagePyramidLayer()
        {
        }

        public ImagePyramidLayer(string displayName) : this()
        {
            DisplayName = displayName;
        }

        /// <param name="displayName">Name of the layer.</param>
        /// <param name="aligned">Whether the image's stage position is known.</param>
        /// <param name="sourceFile">The image the pyramid is made from.</param>
        public ImagePyramidLayer(string displayName, bool aligned, string sourceFile) : this(displayName)
        {
            IsAligned = aligned;
            FileName = sourceFile;
        }

        /// <summary>Width of the image on the stage (WidthMeters).</summary>
        public Rendario.Types.Length HorizontalFieldWidth
        {
            get { return Units.Meters(WidthMeters); }
            set { SetSize(Units.Meters(value), HeightMeters); OnPropertyChanged("HorizontalFieldWidth"); }
        }

        /// <summary>Height of the image on the stage (HeightMeters).</summary>
        public Rendario.Types.Length VerticalFieldWidth
        {
            get { return Units.Meters(HeightMeters); }
            set { SetSize(WidthMeters, Units.Meters(value)); OnPropertyChanged("VerticalFieldWidth"); }
        }

        public int NumPlanes
        {
            get { return numPlanes; }
            set { if (numPlanes != value) { numPlanes = value; OnPropertyChanged("NumPlanes"); } }
        }

        public int NumTimeFrames
        {
            get { return numTimeFrames; }
            set { if (numTimeFrames != value) { numTimeFrames = value; OnPropertyChanged("NumTimeFrames"); } }
        }

        /// <summary>The plane shown, 0..NumPlanes-1.</summary>
        public int CurrentPlane
        {
            get { return currentPlane; }
            set
            {
                int v = System.Math.Max(0, System.Math.Min(numPlanes - 1, value));
                if (currentPlane != v) { currentPlane = v; OnPropertyChanged("CurrentPlane"); }
            }
        }

        /// <summary>The time frame shown, 0..NumTimeFrames-1.</summary>
        public int CurrentTimeFrame
        {
            get { return currentTimeFrame; }
            set
            {
                int v = System.Math.Max(0, System.Math.Min(numTimeFrames - 1, value));
                if (currentTimeFrame != v) { currentTimeFrame = v; OnPropertyChanged("CurrentTimeFrame"); }
            }
        }

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            element.Add(new XElement("Pyramid", new XAttribute("Planes", numPlanes), new XAttribute("TimeFrames", numTimeFrames),
                new XAttribute("Plane", currentPlane), new XAttribute("TimeFrame", currentTimeFrame)));
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            var p = element.Element("Pyramid");
            if (p == null)
                return;
            numPlanes = Xml.Int(p, "Planes", 1);
            numTimeFrames = Xml.Int(p, "TimeFrames", 1);
            currentPlane = Xml.Int(p, "Plane");
            currentTimeFrame = Xml.Int(p, "TimeFrame");
        }
    }
}
