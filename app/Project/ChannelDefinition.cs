/*
 * Holds one channel's display settings with its histogram and colour maps, and reports each change
 * through PropertyChanged. ChangesApplied is separate and fires only when ApplyChanges is called.
 * The channel is saved as a Channel XML element, and Clone round-trips through that element. A
 * clone therefore keeps the Guid but starts with no event subscribers.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One image channel of a layer and how it is displayed.</summary>
    public class ChannelDefinition : INotifyPropertyChanged
    {
        private string displayName;
        private int intensityArgb = unchecked((int)0xFFFFFFFF);
        private ushort userMin;
        /// <summary>
        /// With min 0 and max ushort.MaxValue, a new channel covers the whole 16-bit intensity
        /// range.
        /// </summary>
        private ushort userMax = ushort.MaxValue;
        private double opacity = 1.0;
        private bool isVisible = true;
        private double gamma = 1.0;
        private bool invertIntensity;

        public ChannelDefinition() : this("Channel")
        {
        }

        public ChannelDefinition(string displayName)
        {
            this.displayName = displayName;
            // Each new channel gets its own Guid; FromXml then replaces it with the stored one.
            Guid = Guid.NewGuid();
            Histogram = new Histogram();
            ColorMaps = new ObservableCollection<ColorMap>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised by <see cref="ApplyChanges"/>: the display settings are to be used from now on.</summary>
        public event EventHandler ChangesApplied;

        public Guid Guid { get; internal set; }

        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value, "DisplayName"); }
        }

        /// <summary>The colour the channel's intensities are drawn in.</summary>
        public System.Windows.Media.Color IntensityColor
        {
            get { return Argb.ToColor(intensityArgb); }
            // Goes through IntensityColorArgb so that the same-value check and both notifications
            // apply.
            set { IntensityColorArgb = Argb.FromColor(value); }
        }

        /// <summary>IntensityColor as 0xAARRGGBB.</summary>
        public int IntensityColorArgb
        {
            get { return intensityArgb; }
            set
            {
                // Setting the same value raises nothing.
                if (intensityArgb == value)
                    return;
                intensityArgb = value;
                OnPropertyChanged("IntensityColor");
                // DisplayColor is computed from the same int, so its change is announced too.
                OnPropertyChanged("DisplayColor");
            }
        }

        /// <summary>The colour that stands for the channel in lists (its intensity colour, opaque).</summary>
        public System.Windows.Media.Color DisplayColor => Argb.ToColor(intensityArgb | unchecked((int)0xFF000000));

        public ushort UserMinPixelIntensity
        {
            get { return userMin; }
            set { Set(ref userMin, value, "UserMinPixelIntensity"); }
        }

        public ushort UserMaxPixelIntensity
        {
            get { return userMax; }
            set { Set(ref userMax, value, "UserMaxPixelIntensity"); }
        }

        public double Opacity
        {
            get { return opacity; }
            set { Set(ref opacity, value, "Opacity"); }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { Set(ref isVisible, value, "IsVisible"); }
        }

        public double Gamma
        {
            get { return gamma; }
            set { Set(ref gamma, value, "Gamma"); }
        }

        public bool InvertIntensity
        {
            get { return invertIntensity; }
            set { Set(ref invertIntensity, value, "InvertIntensity"); }
        }

        public Histogram Histogram { get; private set; }

        public ObservableCollection<ColorMap> ColorMaps { get; private set; }

        /// <summary>
        /// Only raises the event and stores nothing, so subscribers read the current properties
        /// themselves.
        /// </summary>
        public void ApplyChanges() => ChangesApplied?.Invoke(this, EventArgs.Empty);

        /// <summary>A copy with the same Guid, settings, histogram and colour maps.</summary>
        public ChannelDefinition Clone() => FromXml(ToXml());

        private void Set<T>(ref T field, T value, string name)
        {
            // Compares with object.Equals, so value types compare by value and an equal value
            // raises no notification.
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        internal XElement ToXml()
        {
            // A null display name is written as an empty string so that the Name attribute is
            // always present.
            return new XElement("Channel",
                new XAttribute("Guid", Guid), new XAttribute("Name", displayName ?? string.Empty),
                new XAttribute("Color", intensityArgb), new XAttribute("Min", userMin), new XAttribute("Max", userMax),
                Xml.Attr("Opacity", opacity), new XAttribute("Visible", isVisible), Xml.Attr("Gamma", gamma),
                new XAttribute("Invert", invertIntensity),
                Histogram.ToXml(), ColorMaps.Select(m => m.ToXml()));
        }

        internal static ChannelDefinition FromXml(XElement e)
        {
            // The object initializer fills private fields directly, so building the channel raises
            // no PropertyChanged. A missing Color reads as -1, which has all bits set and equals a
            // new channel's default.
            var c = new ChannelDefinition(Xml.String(e, "Name"))
            {
                Guid = Xml.Guid(e, "Guid"),
                intensityArgb = Xml.Int(e, "Color", -1),
                userMin = (ushort)Xml.Int(e, "Min"),
                userMax = (ushort)Xml.Int(e, "Max", ushort.MaxValue),
                opacity = Xml.Double(e, "Opacity", 1),
                isVisible = Xml.Bool(e, "Visible", true),
                gamma = Xml.Double(e, "Gamma", 1),
                invertIntensity = Xml.Bool(e, "Invert", false),
                Histogram = Histogram.FromXml(e.Element("Histogram"))
            };
            // The colour maps are appended in their saved order to the empty collection the
            // constructor created.
            foreach (var m in e.Elements("ColorMap"))
                c.ColorMaps.Add(ColorMap.FromXml(m));
            return c;
        }
    }
}
