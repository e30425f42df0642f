using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Saved settings for new tile sets: the grid's tile size, overlap, scan resolution, planes and
    /// channels, plus settings of the acquisition plug-in that owns it (by key).
    /// </summary>
    public class TileSetTemplate : INotifyPropertyChanged
    {
        private string displayName = string.Empty;
        private bool isDefault;

        public TileSetTemplate()
        {
            Guid = Guid.NewGuid();
            Settings = new Dictionary<string, string>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; }

        public string DisplayName
        {
            get { return displayName; }
            set { if (displayName != value) { displayName = value; OnPropertyChanged("DisplayName"); } }
        }

        public bool IsDefault
        {
            get { return isDefault; }
            set { if (isDefault != value) { isDefault = value; OnPropertyChanged("IsDefault"); } }
        }

        /// <summary>The plug-in (tile layer manager) the template belongs to.</summary>
        public Guid PluginGuid { get; set; }

        /// <summary>The layer settings, as a TileLayer element of the project file.</summary>
        public XElement LayerSettings { get; set; }

        /// <summary>Plug-in settings by name.</summary>
        public IDictionary<string, string> Settings { get; }

        /// <summary>Takes the grid settings (not the tiles) of <paramref name="layer"/>.</summary>
        public void CopyFrom(TileLayer layer)
        {
            var copy = layer.Copy(true, true);
            LayerSettings = Layer.LayerXml.Write(copy);
            OnPropertyChanged("LayerSettings");
        }

        /// <summary>A new tile layer of <paramref name="columns"/> x <paramref name="rows"/> tiles with this template's settings.</summary>
        public TileLayer CreateLayer(string displayName, int columns, int rows)
        {
            var layer = LayerSettings == null ? new TileLayer() : (TileLayer)Layer.LayerXml.Read(new XElement(LayerSettings));
            layer.RenewGuids();
            layer.DisplayName = displayName;
            layer.Resize(null, (uint)columns, (uint)rows, false, false, false, null);
            layer.TransformHistory.Clear();
            return layer;
        }

        public XElement ToXml()
        {
            return new XElement("TileSetTemplate", new XAttribute("Guid", Guid), new XAttribute("Name", displayName ?? string.Empty),
                new XAttribute("Default", isDefault), new XAttribute("Plugin", PluginGuid),
                Settings.Select(s => new XElement("Setting", new XAttribute("Key", s.Key), s.Value)),
                LayerSettings == null ? null : new XElement("Layer", LayerSettings));
        }

        public static TileSetTemplate FromXml(XElement e)
        {
            var t = new TileSetTemplate
            {
                Guid = Xml.Guid(e, "Guid"),
                displayName = Xml.String(e, "Name"),
                isDefault = Xml.Bool(e, "Default", false),
                PluginGuid = Xml.Guid(e, "Plugin"),
                LayerSettings = e.Element("Layer")?.Elements().FirstOrDefault()
            };
            foreach (var s in e.Elements("Setting"))
                t.Settings[Xml.String(s, "Key")] = s.Value;
            return t;
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
