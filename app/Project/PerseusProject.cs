using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Layer;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A project: a folder holding the project data file (XML) and the layers' files. The data
    /// file records the project's Guid, name, description, format version, holder, history and
    /// its layer groups with all their layers.
    /// </summary>
    public class PerseusProject : INotifyPropertyChanged
    {
        /// <summary>Format version written by this program.</summary>
        public static readonly Version CurrentVersion = new Version(2, 1);

        private HolderDefinition holderDefinition = HolderDefinition.GetEmptyHolderDefinition();
        private readonly List<ProjectHistoryEntry> history = new List<ProjectHistoryEntry>();
        private string displayName, description, lastAlignedOn;
        private ILayer currentLayer;

        public PerseusProject() : this(string.Empty, string.Empty, null)
        {
        }

        public PerseusProject(string displayName, string description, string fileSystemLocation)
        {
            Guid = Guid.NewGuid();
            DisplayName = displayName;
            Description = description;
            FileSystemLocation = fileSystemLocation;
            Version = CurrentVersion;
            LayerGroups = new ObservableCollection<LayerGroup>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; }

        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value, "DisplayName"); }
        }

        public string Description
        {
            get { return description; }
            set { Set(ref description, value, "Description"); }
        }

        /// <summary>The project folder.</summary>
        public string FileSystemLocation { get; set; }

        /// <summary>The format version the project was read in (CurrentVersion once written).</summary>
        public Version Version { get; private set; }

        public ObservableCollection<LayerGroup> LayerGroups { get; }

        /// <summary>The layer being worked on (not saved).</summary>
        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set { Set(ref currentLayer, value, "CurrentLayer"); }
        }

        /// <summary>The holder the samples sit in; the empty holder when there is none.</summary>
        public HolderDefinition HolderDefinition
        {
            get { return holderDefinition; }
            set
            {
                value = value ?? HolderDefinition.GetEmptyHolderDefinition();
                if (ReferenceEquals(value, holderDefinition) && (Holder != null) == !value.IsEmpty)
                    return;
                holderDefinition = value;
                if (Holder != null)
                    LayerGroups.Remove(Holder);
                Holder = value.IsEmpty ? null : new HolderLayer(value);
                if (Holder != null)
                    LayerGroups.Insert(0, Holder);
                OnPropertyChanged("HolderDefinition");
                OnPropertyChanged("Holder");
            }
        }

        /// <summary>The holder's layer (first of the layer groups), or null without a holder.</summary>
        public HolderLayer Holder { get; private set; }

        /// <summary>The openings of the project, oldest first.</summary>
        public IList<ProjectHistoryEntry> History => history;

        /// <summary>The machine the project was last aligned on.</summary>
        public string LastAlignedOn
        {
            get { return lastAlignedOn; }
            private set { Set(ref lastAlignedOn, value, "LastAlignedOn"); }
        }

        /// <summary>Records that the project is opened on this machine with the given microscope platform.</summary>
        public void AddHistoryEntry(Guid platform)
        {
            history.Add(new ProjectHistoryEntry(platform, Environment.MachineName, DateTime.Now));
        }

        /// <summary>The platform of the opening before the latest one, or Guid.Empty.</summary>
        public Guid FindPreviousPlatform() => history.Count > 1 ? history[history.Count - 2].Platform : Guid.Empty;

        /// <summary>Marks the project as aligned on this machine.</summary>
        public void SetAlignedStatus()
        {
            LastAlignedOn = Environment.MachineName;
        }

        /// <summary>Every layer of type T in the tree (groups included), depth first; with <paramref name="selectedOnly"/> only selected ones.</summary>
        public IEnumerable<T> AllLayers<T>(bool selectedOnly) where T : class
        {
            foreach (var group in LayerGroups.ToList())
            {
                foreach (var layer in Walk(group))
                {
                    if (layer is T t && (!selectedOnly || layer.IsSelected))
                        yield return t;
                }
            }
        }

        /// <summary>The group that holds <paramref name="layer"/>; a top-level group is its own owner.</summary>
        public LayerGroup FindOwnerGroup(ILayer layer)
        {
            if (layer == null)
                return null;
            if (layer is LayerGroup top && LayerGroups.Contains(top))
                return top;
            foreach (var group in AllLayers<LayerGroup>(false))
            {
                if (group.Layers.Contains(layer))
                    return group;
            }
            return null;
        }

        /// <summary>The group of the current layer, else the last top-level group that takes new layers.</summary>
        public LayerGroup FindActiveGroup()
        {
            var current = CurrentLayer as LayerGroup ?? FindOwnerGroup(CurrentLayer);
            if (current != null && !(current is HolderLayer) && !(current is HolderFiducialLayer))
                return current;
            return LayerGroups.LastOrDefault(g => !(g is HolderLayer) && !(g is PreviewLayer)) ?? LayerGroups.LastOrDefault();
        }

        /// <summary>
        /// <paramref name="name"/>, or "name (2)", "name (3)" ... so that no other layer of
        /// <paramref name="parent"/> (of the top-level groups when null) has it.
        /// </summary>
        public string GetUniqueLayerName(LayerGroup parent, string name, bool ignoreCase = false, ILayer renaming = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = "Layer";
            name = name.Trim();
            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            IEnumerable<ILayer> siblings = parent == null ? LayerGroups.Cast<ILayer>() : parent.Layers;
            var taken = new HashSet<string>(siblings.Where(l => !ReferenceEquals(l, renaming)).Select(l => l.DisplayName), comparer);
            if (!taken.Contains(name))
                return name;
            for (int i = 2; ; i++)
            {
                string candidate = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, i);
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }

        /// <summary>Gives <paramref name="layer"/> a name that is unique within <paramref name="parent"/>.</summary>
        public void AssignUniqueLayerName(LayerGroup parent, ILayer layer, bool ignoreCase = false)
        {
            layer.DisplayName = GetUniqueLayerName(parent, layer.DisplayName, ignoreCase, layer);
        }

        /// <summary>A path, relative to the project folder, for files named after a layer of a group.</summary>
        public static string GetProjectFileSystemPath(LayerGroup group, string layerName)
        {
            return Path.Combine(FileNameHelper.MakeValid(group?.DisplayName ?? "Layers"), FileNameHelper.MakeValid(layerName));
        }

        /// <summary>The folder that holds a layer's own files (tiles, pyramids) inside a project folder.</summary>
        public static string GetLayerDataFolder(string projectDir, Guid layerGuid)
        {
            return Path.Combine(projectDir ?? string.Empty, "Layers", layerGuid.ToString("N"));
        }

        public void WriteTo(string dataFilePath)
        {
            var root = new XElement("PerseusProject",
                new XAttribute("Version", CurrentVersion),
                new XAttribute("Guid", Guid),
                new XElement("Name", DisplayName ?? string.Empty),
                new XElement("Description", Description ?? string.Empty),
                new XElement("Holder", new XAttribute("Guid", holderDefinition.Guid)),
                new XElement("LastAlignedOn", LastAlignedOn ?? string.Empty),
                new XElement("History", history.Select(h => new XElement("Entry",
                    new XAttribute("Platform", h.Platform), new XAttribute("Machine", h.MachineName ?? string.Empty),
                    new XAttribute("Time", h.Time.ToString("o", CultureInfo.InvariantCulture))))),
                new XElement("LayerGroups", LayerGroups.Select(LayerXml.Write)));
            string folder = Path.GetDirectoryName(Path.GetFullPath(dataFilePath));
            Directory.CreateDirectory(folder);
            // Written beside the file first, so a failed write leaves the old file intact.
            string temp = dataFilePath + ".tmp";
            root.Save(temp);
            if (File.Exists(dataFilePath))
                File.Delete(dataFilePath);
            File.Move(temp, dataFilePath);
            Version = CurrentVersion;
        }

        public static PerseusProject ReadFrom(string dataFilePath)
        {
            var root = XDocument.Load(dataFilePath).Root;
            var project = new PerseusProject((string)root.Element("Name") ?? string.Empty, (string)root.Element("Description") ?? string.Empty,
                Path.GetDirectoryName(Path.GetFullPath(dataFilePath)))
            {
                Guid = Xml.Guid(root, "Guid"),
                Version = ReadVersion(root),
                LastAlignedOn = NullIfEmpty((string)root.Element("LastAlignedOn"))
            };
            foreach (var e in root.Element("History")?.Elements("Entry") ?? Enumerable.Empty<XElement>())
            {
                project.history.Add(new ProjectHistoryEntry(Xml.Guid(e, "Platform"), Xml.String(e, "Machine"),
                    DateTime.Parse(Xml.String(e, "Time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
            }
            foreach (var e in root.Element("LayerGroups")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var group = (LayerGroup)LayerXml.Read(e);
                if (group is HolderLayer holder)
                    project.Holder = holder;
                project.LayerGroups.Add(group);
            }
            var holderGuid = Xml.Guid(root.Element("Holder") ?? new XElement("Holder"), "Guid");
            project.holderDefinition = HolderManager.HolderManager.GetHolderManager().GetHolderTypeByGuid(holderGuid);
            if (project.Holder != null)
                project.Holder.Attach(project.holderDefinition);
            else if (!project.holderDefinition.IsEmpty)
                project.HolderDefinition = project.holderDefinition;
            return project;
        }

        public static string ReadName(string dataFilePath) => (string)XDocument.Load(dataFilePath).Root.Element("Name");

        public static Guid ReadGuid(string dataFilePath) => Xml.Guid(XDocument.Load(dataFilePath).Root, "Guid");

        /// <summary>The format version of a project data file; null for files that name none (the oldest format).</summary>
        public static Version ReadVersion(string dataFilePath) => ReadVersion(XDocument.Load(dataFilePath).Root);

        private static Version ReadVersion(XElement root)
        {
            var a = root.Attribute("Version");
            return a == null ? null : Version.Parse(a.Value);
        }

        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>The layer and, for a group, every layer below it, depth first.</summary>
        internal static IEnumerable<ILayer> Walk(ILayer layer)
        {
            yield return layer;
            if (layer is LayerGroup group)
            {
                foreach (var child in group.Layers.ToList())
                {
                    foreach (var l in Walk(child))
                        yield return l;
                }
            }
        }
    }
}
