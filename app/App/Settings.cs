/*
 * Holds the program's settings groups, each a SettingsBase subclass that maps typed properties
 * onto named string values. A getter returns the given default when the key is absent or its text
 * fails to parse. A setter stores the value, saves the group's file and raises PropertyChanged,
 * but only when the stored text differs. Groups with lists or structured data keep them outside
 * the named values through ReadExtra and WriteExtra, and call Changed themselves when that data
 * changes. While SettingsBase.Attach is reading, Save does nothing, so adds made by ReadExtra do
 * not rewrite the file.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Project folder and file settings; the default folder comes from the constructor and is never
    /// read from or written to the file.
    /// </summary>
    internal sealed class ProjectSettings : SettingsBase, IProjectSettings
    {
        private readonly string defaultProjectDataFolder;

        public ProjectSettings(string defaultProjectDataFolder)
        {
            this.defaultProjectDataFolder = defaultProjectDataFolder;
        }

        public string ProjectDataFolder
        {
            get { return GetString(nameof(ProjectDataFolder), string.Empty); }
            set { Set(nameof(ProjectDataFolder), value); }
        }

        public string DefaultProjectDataFolder => defaultProjectDataFolder;

        /// <summary>
        /// Read-only here: the name can come from the file, but this class has no setter for it.
        /// </summary>
        public string ProjectDataFilename => GetString(nameof(ProjectDataFilename), "MapsProject.xml");

        public string DefaultImportProjectFolder
        {
            get { return GetString(nameof(DefaultImportProjectFolder), string.Empty); }
            set { Set(nameof(DefaultImportProjectFolder), value); }
        }

        public Guid DefaultHolderTypeGuid
        {
            get { return GetGuid(nameof(DefaultHolderTypeGuid), Guid.Empty); }
            set { Set(nameof(DefaultHolderTypeGuid), value); }
        }
    }

    /// <summary>The history list; saved whenever the list changes.</summary>
    internal sealed class ProjectHistory : SettingsBase, IProjectHistory
    {
        /// <summary>
        /// Any change to the list, whether an add, remove, move or replace, rewrites the whole file
        /// and raises PropertyChanged for Projects.
        /// </summary>
        public ProjectHistory()
        {
            Projects = new ObservableCollection<ProjectInfo>();
            Projects.CollectionChanged += (s, e) => Changed(nameof(Projects));
        }

        public ObservableCollection<ProjectInfo> Projects { get; }

        protected override void ReadExtra(XElement root)
        {
            foreach (var e in root.Elements("Project"))
            {
                Guid guid;
                // An entry whose Guid attribute is missing or not a valid Guid is skipped; a
                // missing Name or Location attribute gives null.
                if (Guid.TryParse((string)e.Attribute("Guid"), out guid))
                    Projects.Add(new ProjectInfo(guid, (string)e.Attribute("Name"), (string)e.Attribute("Location")));
            }
        }

        protected override void WriteExtra(XElement root)
        {
            // Iterates a copy of the list. Null names and locations are written as empty
            // attributes, so they read back as empty strings, not null.
            foreach (var p in Projects.ToList())
                root.Add(new XElement("Project", new XAttribute("Guid", p.Guid), new XAttribute("Name", p.DisplayName ?? string.Empty),
                    new XAttribute("Location", p.FileSystemLocation ?? string.Empty)));
        }
    }

    internal sealed class UserInterfaceSettings : SettingsBase, IUserInterfaceSettings
    {
        /// <summary>
        /// Kept as two keys. Each Set saves on its own, so assigning a point writes the file up to
        /// twice. It raises PropertyChanged for LastWindowX and LastWindowY, never for
        /// LastWindowPosition.
        /// </summary>
        public System.Windows.Point LastWindowPosition
        {
            get { return new System.Windows.Point(GetDouble("LastWindowX", 0), GetDouble("LastWindowY", 0)); }
            set
            {
                Set("LastWindowX", value.X);
                Set("LastWindowY", value.Y);
            }
        }

        public string CenterTileSelectedColor
        {
            get { return GetString(nameof(CenterTileSelectedColor), "Red"); }
            set { Set(nameof(CenterTileSelectedColor), value); }
        }

        public string NeighborTilesSelectedColor
        {
            get { return GetString(nameof(NeighborTilesSelectedColor), "Blue"); }
            set { Set(nameof(NeighborTilesSelectedColor), value); }
        }

        public bool UseTransparencyCenterTile
        {
            get { return GetBool(nameof(UseTransparencyCenterTile), true); }
            set { Set(nameof(UseTransparencyCenterTile), value); }
        }

        public bool UseTransparencyNeighborTiles
        {
            get { return GetBool(nameof(UseTransparencyNeighborTiles), true); }
            set { Set(nameof(UseTransparencyNeighborTiles), value); }
        }
    }

    internal sealed class ViewerSettings : SettingsBase, IViewerSettings
    {
        public ArgbColor CursorColor
        {
            // Stored as the Argb integer. The default literal is above int.MaxValue, so unchecked
            // reinterprets its 32 bits as a negative int.
            get { return new ArgbColor(GetInt(nameof(CursorColor), unchecked((int)0xFFFFFF00))); }
            set { Set(nameof(CursorColor), value.Argb); }
        }

        public bool Use360ScanRotationFormat
        {
            get { return GetBool(nameof(Use360ScanRotationFormat), false); }
            set { Set(nameof(Use360ScanRotationFormat), value); }
        }

        public bool AnimatePanAndZoom
        {
            get { return GetBool(nameof(AnimatePanAndZoom), true); }
            set { Set(nameof(AnimatePanAndZoom), value); }
        }
    }

    internal sealed class StitchingSettings : SettingsBase, IStitchingSettings
    {
        public int StitchingPreset
        {
            get { return GetInt(nameof(StitchingPreset), 0); }
            set { Set(nameof(StitchingPreset), value); }
        }

        public bool Autostitch
        {
            get { return GetBool(nameof(Autostitch), false); }
            set { Set(nameof(Autostitch), value); }
        }
    }

    internal sealed class HistogramSettings : SettingsBase, IHistogramSettings
    {
        public float WhiteTailPercent
        {
            // Written as float text, then read back as a double and cast to float; the default 0.1
            // becomes the float nearest 0.1.
            get { return (float)GetDouble(nameof(WhiteTailPercent), 0.1); }
            set { Set(nameof(WhiteTailPercent), value); }
        }

        public float BlackTailPercent
        {
            get { return (float)GetDouble(nameof(BlackTailPercent), 0.1); }
            set { Set(nameof(BlackTailPercent), value); }
        }
    }

    internal sealed class TileLayerSettings : SettingsBase, ITileLayerSettings
    {
        public bool PreferScanRotationForCreate
        {
            get { return GetBool(nameof(PreferScanRotationForCreate), false); }
            set { Set(nameof(PreferScanRotationForCreate), value); }
        }
    }

    internal sealed class NavigationSettings : SettingsBase, INavigationSettings
    {
        /// <summary>
        /// Starts as an empty instance; the setter never stores null.
        /// </summary>
        private TransformHistory navigationImageAlignment = new TransformHistory();

        public TransformHistory NavigationImageAlignment
        {
            get { return navigationImageAlignment; }
            set
            {
                // The stored object is a new instance filled by CopyFrom, never the caller's own,
                // and a null value leaves it empty. Edits made through the getter's instance do
                // not call Changed, so they reach the file only with the next save.
                navigationImageAlignment = new TransformHistory();
                if (value != null)
                    navigationImageAlignment.CopyFrom(value);
                Changed(nameof(NavigationImageAlignment));
            }
        }

        protected override void ReadExtra(XElement root)
        {
            // Without a TransformHistory element, the current instance is kept.
            var e = root.Element("TransformHistory");
            if (e != null)
                navigationImageAlignment = TransformHistory.FromXml(e);
        }

        protected override void WriteExtra(XElement root)
        {
            // One TransformHistory element is written on every save.
            root.Add(navigationImageAlignment.ToXml());
        }
    }

    /// <summary>The templates; saved when the list or one of its templates changes.</summary>
    internal sealed class TileSetTemplatesSettings : SettingsBase, ITileSetTemplatesSettings
    {
        /// <summary>
        /// Every template in the list is hooked, so editing a template's properties saves the file,
        /// not only changing the list.
        /// </summary>
        public TileSetTemplatesSettings()
        {
            Templates = new ObservableCollection<TileSetTemplate>();
            Templates.CollectionChanged += Templates_CollectionChanged;
        }

        public ObservableCollection<TileSetTemplate> Templates { get; }

        private void Templates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed templates are unhooked and added ones hooked, so a template taken out of the
            // list no longer triggers saves.
            foreach (TileSetTemplate t in e.OldItems ?? new TileSetTemplate[0])
                t.PropertyChanged -= Template_PropertyChanged;
            foreach (TileSetTemplate t in e.NewItems ?? new TileSetTemplate[0])
                t.PropertyChanged += Template_PropertyChanged;
            Changed(nameof(Templates));
        }

        /// <summary>
        /// Any property change on any listed template rewrites the whole file.
        /// </summary>
        private void Template_PropertyChanged(object sender, PropertyChangedEventArgs e) => Changed(nameof(Templates));

        protected override void ReadExtra(XElement root)
        {
            // Each Add runs the hook-up above and then Changed. The save is skipped during
            // loading, but PropertyChanged still fires.
            foreach (var e in root.Elements("TileSetTemplate"))
                Templates.Add(TileSetTemplate.FromXml(e));
        }

        protected override void WriteExtra(XElement root)
        {
            // Iterates a copy of the list.
            foreach (var t in Templates.ToList())
                root.Add(t.ToXml());
        }
    }
}
