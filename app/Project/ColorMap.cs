using System.ComponentModel;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A colour given to one intensity sub-range of a channel.</summary>
    public class ColorMap : INotifyPropertyChanged
    {
        private int argb = unchecked((int)0xFFFFFFFF);
        private bool isSolid;
        private ushort userMin;
        private ushort userMax = ushort.MaxValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public System.Windows.Media.Color Color
        {
            get { return Argb.ToColor(argb); }
            set { SetArgb(Argb.FromColor(value)); }
        }

        /// <summary>The colour as 0xAARRGGBB.</summary>
        public int ColorArgb
        {
            get { return argb; }
            set { SetArgb(value); }
        }

        public bool IsSolid
        {
            get { return isSolid; }
            // Each property raises only when its value really changes.
            set { if (isSolid != value) { isSolid = value; OnPropertyChanged("IsSolid"); } }
        }

        public ushort UserMinPixelIntensity
        {
            get { return userMin; }
            set { if (userMin != value) { userMin = value; OnPropertyChanged("UserMinPixelIntensity"); } }
        }

        public ushort UserMaxPixelIntensity
        {
            get { return userMax; }
            set { if (userMax != value) { userMax = value; OnPropertyChanged("UserMaxPixelIntensity"); } }
        }

        private void SetArgb(int value)
        {
            if (argb == value)
                return;
            argb = value;
            // Only "Color" is raised; ColorArgb has no event of its own.
            OnPropertyChanged("Color");
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        internal XElement ToXml() => new XElement("ColorMap", new XAttribute("Color", argb), new XAttribute("Solid", isSolid),
            new XAttribute("Min", userMin), new XAttribute("Max", userMax));

        /// <summary>
        /// The fields are set directly, so no events are raised. An out-of-range Min or Max wraps
        /// in the ushort cast, as in ChannelDefinition.
        /// </summary>
        internal static ColorMap FromXml(XElement e) => new ColorMap
        {
            argb = Xml.Int(e, "Color"),
            isSolid = Xml.Bool(e, "Solid", false),
            userMin = (ushort)Xml.Int(e, "Min"),
            userMax = (ushort)Xml.Int(e, "Max", ushort.MaxValue)
        };
    }
}
