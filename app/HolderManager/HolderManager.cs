/*
 * Builds the catalogue of holder types the first time it is asked for. The definitions come from a
 * Holders.xml in the application base folder or the assembly folder, then from an embedded
 * resource whose name ends in Holders.xml, and otherwise from an empty Holders root. Each Holder
 * element is parsed with its SampleArea and Fiducial children, and every length is changed from
 * millimetres to metres. The holders are kept by Guid together with the empty holder, so a lookup
 * of an unknown Guid falls back to it. The single instance is made under a lock and is never
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>
    /// The catalogue of holder types, read once from the holder definitions file that ships with
    /// the program (Holders.xml, embedded in this assembly; a Holders.xml in the program folder
    /// takes its place when present).
    /// </summary>
    public class HolderManager
    {
        /// <summary>
        /// Guards the lazy creation of the shared instance.
        /// </summary>
        private static readonly object Sync = new object();
        private static HolderManager instance;

        private HolderManager(IEnumerable<HolderDefinition> holders)
        {
            // The empty holder is stored before the parsed ones, so a file entry with the same
            // Guid replaces it. Among duplicate Guids in the file, the last one wins.
            var all = new Dictionary<Guid, HolderDefinition>();
            var empty = HolderDefinition.GetEmptyHolderDefinition();
            all[empty.Guid] = empty;
            // Parse is lazy, so the XML is only read while this loop runs, and any parse error is
            // thrown from here.
            foreach (var h in holders)
                all[h.Guid] = h;
            AvailableHolders = all;
        }

        /// <summary>Every holder type by Guid, the empty holder ("None") first.</summary>
        public IDictionary<Guid, HolderDefinition> AvailableHolders { get; }

        public static HolderManager GetHolderManager()
        {
            lock (Sync)
            {
                // If loading or parsing throws, instance stays null and the next call tries again.
                if (instance == null)
                    instance = new HolderManager(Parse(LoadDefinitionsFile()));
                return instance;
            }
        }

        /// <summary>The holder type with this Guid; the empty holder when there is none.</summary>
        public HolderDefinition GetHolderTypeByGuid(Guid guid)
        {
            HolderDefinition holder;
            return AvailableHolders.TryGetValue(guid, out holder) ? holder : HolderDefinition.GetEmptyHolderDefinition();
        }

        private static XDocument LoadDefinitionsFile()
        {
            // The base folder is checked before the assembly folder. A null folder name becomes
            // ".", the current directory.
            foreach (string folder in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(HolderManager).Assembly.Location) })
            {
                string beside = Path.Combine(folder ?? ".", "Holders.xml");
                if (File.Exists(beside))
                    return XDocument.Load(beside);
            }
            var assembly = typeof(HolderManager).Assembly;
            // The first resource ending in Holders.xml is taken, ignoring case.
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Holders.xml", StringComparison.OrdinalIgnoreCase));
            // With no file and no resource, the catalogue holds only the empty holder.
            if (name == null)
                return new XDocument(new XElement("Holders"));
            using (var stream = assembly.GetManifestResourceStream(name))
                return XDocument.Load(stream);
        }

        /// <summary>Reads holder definitions; lengths in the file are millimetres.</summary>
        internal static IEnumerable<HolderDefinition> Parse(XDocument document)
        {
            // Only direct Holder children of the root are read. A missing or malformed Guid
            // attribute makes Guid.Parse throw.
            foreach (var h in document.Root.Elements("Holder"))
            {
                var holder = new HolderDefinition
                {
                    Guid = Guid.Parse((string)h.Attribute("Guid")),
                    Name = (string)h.Attribute("Name"),
                    Manufacturer = (string)h.Attribute("Manufacturer"),
                    MfrPartNumber = (string)h.Attribute("PartNumber"),
                    VersionNumber = (string)h.Attribute("Version"),
                    Width = Mm(h, "Width"),
                    Height = Mm(h, "Height")
                };
                foreach (var a in h.Elements("SampleArea"))
                {
                    // A missing Shape attribute means Rectangle. Enum.Parse matches names
                    // case-sensitively, and any other name throws.
                    var shape = new SampleAreaShape((ShapeTypeEnum)Enum.Parse(typeof(ShapeTypeEnum), (string)a.Attribute("Shape") ?? "Rectangle"),
                        Mm(a, "Width"), Mm(a, "Height"));
                    holder.SampleAreaDefinitons.Add(new SampleAreaDefinition((string)a.Attribute("Name"), Mm(a, "Left"), Mm(a, "Top"), shape));
                }
                foreach (var f in h.Elements("Fiducial"))
                {
                    holder.FiducialDefinitions.Add(new FiducialDefinition
                    {
                        Name = (string)f.Attribute("Name"),
                        X = Mm(f, "X"),
                        Y = Mm(f, "Y"),
                        Width = Mm(f, "Width"),
                        Height = Mm(f, "Height"),
                        AngleDegrees = Project.Xml.Double(f, "Angle"),
                        ReferenceImage = (string)f.Attribute("ReferenceImage") ?? string.Empty,
                        ReferencePixelSize = Mm(f, "ReferencePixelSize"),
                        GuidanceImage = (string)f.Attribute("GuidanceImage") ?? string.Empty
                    });
                }
                yield return holder;
            }
        }

        /// <summary>
        /// For example, Width="25" becomes 0.025 metres.
        /// </summary>
        private static double Mm(XElement e, string name) => Project.Xml.Double(e, name) / 1000.0;
    }
}
