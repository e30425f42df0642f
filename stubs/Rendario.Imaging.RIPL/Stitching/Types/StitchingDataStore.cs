// Stands in for the maker's stitching data of one tile set (Rendario.Stitching.Types.StitchingDataStore).
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Stitching.Types
{
    /// <summary>
    /// A tile set and its registrations, saved as XML. Readers and writers lock <see cref="SyncObject"/>.
    /// </summary>
    public class StitchingDataStore
    {
        public StitchingDataStore(TileSet tileSet)
        {
            TileSet = tileSet;
        }

        public object SyncObject { get; } = new object();

        public TileSet TileSet { get; set; }

        public TileRegistrations Registrations { get; } = new TileRegistrations();

        public void WriteTo(string path)
        {
            var c = CultureInfo.InvariantCulture;
            lock (SyncObject)
            {
                var root = new XElement("StitchingData");
                if (TileSet != null)
                {
                    root.Add(new XElement("TileSet",
                        new XAttribute("Rows", TileSet.Rows),
                        new XAttribute("Columns", TileSet.Columns),
                        new XAttribute("Folder", TileSet.TileImageFolder ?? ""),
                        TileSet.Tiles.Cast<Tile>().Where(t => t != null).Select(t => new XElement("Tile",
                            new XAttribute("Row", t.Row), new XAttribute("Column", t.Column), new XAttribute("File", t.ImageFile ?? "")))));
                }
                root.Add(new XElement("Registrations", Registrations.Pairs.Select(p => new XElement("Registration",
                    new XAttribute("Row1", p.First.Row), new XAttribute("Column1", p.First.Column),
                    new XAttribute("Row2", p.Second.Row), new XAttribute("Column2", p.Second.Column),
                    new XAttribute("X", p.Registration.RelativePosition.X.ToString("R", c)),
                    new XAttribute("Y", p.Registration.RelativePosition.Y.ToString("R", c)),
                    new XAttribute("Score", p.Registration.Score.ToString("R", c)),
                    new XAttribute("IsValid", p.Registration.IsValid),
                    new XAttribute("Method", p.Registration.RegistrationMethod)))));
                root.Save(path);
            }
        }

        public static StitchingDataStore ReadFrom(string path)
        {
            var c = CultureInfo.InvariantCulture;
            var root = XElement.Load(path);
            TileSet tileSet = null;
            var set = root.Element("TileSet");
            if (set != null)
            {
                tileSet = new TileSet((int)set.Attribute("Rows"), (int)set.Attribute("Columns"));
                string folder = (string)set.Attribute("Folder");
                tileSet.TileImageFolder = folder == "" ? null : folder;
                foreach (var t in set.Elements("Tile"))
                {
                    int row = (int)t.Attribute("Row"), column = (int)t.Attribute("Column");
                    tileSet.Tiles[row, column] = new Tile(row, column, (string)t.Attribute("File"));
                }
            }
            var store = new StitchingDataStore(tileSet);
            foreach (var r in root.Element("Registrations")?.Elements("Registration") ?? Enumerable.Empty<XElement>())
            {
                var registration = new TileRegistration(
                    new PointF(float.Parse((string)r.Attribute("X"), c), float.Parse((string)r.Attribute("Y"), c)),
                    float.Parse((string)r.Attribute("Score"), c),
                    (bool)r.Attribute("IsValid"),
                    (TileRegistrationMethod)System.Enum.Parse(typeof(TileRegistrationMethod), (string)r.Attribute("Method")));
                store.Registrations.SetRegistration(
                    new TileKey((int)r.Attribute("Row1"), (int)r.Attribute("Column1")),
                    new TileKey((int)r.Attribute("Row2"), (int)r.Attribute("Column2")),
                    registration);
            }
            return store;
        }
    }
}
