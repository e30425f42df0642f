/*
 * A layer that marks a point or an area of the stage with notes, a fill opacity and a colour. Its
 * size is stored by the base layer as width and height in meters and exposed here as a SizeLength.
 * The annotation's own values are saved in an Annotation child element next to what the base layer
 * writes.
 */
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A marked site (a point) or area on the stage with a name, notes and a colour.</summary>
    public class AnnotationLayer : VisibleLayer, ICloneableLayer
    {
        private bool isArea;
        private string notes = string.Empty;
        private double fillOpacity = 0.3;
        private int colorArgb = unchecked((int)0xFFFFFF00);

        /// <summary>
        /// Starts from every permission and clears the six flags listed, so every other
        /// LayerPermission flag stays granted.
        /// </summary>
        public AnnotationLayer() : base(LayerPermission.All & ~(LayerPermission.AddTileLayer | LayerPermission.IsTileLayerCreationAllowed | LayerPermission.StitchTarget | LayerPermission.SplitChannels | LayerPermission.Parent | LayerPermission.CreateLayer))
        {
        }

        public SizeLength Size
        {
            get { return Units.Size(WidthMeters, HeightMeters); }
            set
            {
                // A null size sets both width and height to 0.
                SetSize(value == null ? 0 : Units.Meters(value.Width), value == null ? 0 : Units.Meters(value.Height));
                OnPropertyChanged("Size");
            }
        }

        /// <summary>An area has a size; a site is a point.</summary>
        public bool IsArea
        {
            get { return isArea; }
            set { Set(ref isArea, value, "IsArea"); }
        }

        public string Notes
        {
            get { return notes; }
            // A null value is stored as an empty string, so Notes never returns null.
            set { Set(ref notes, value ?? string.Empty, "Notes"); }
        }

        public double FillOpacity
        {
            get { return fillOpacity; }
            set { Set(ref fillOpacity, value, "FillOpacity"); }
        }

        public System.Drawing.Color Color
        {
            get { return System.Drawing.Color.FromArgb(colorArgb); }
            // The colour is stored as one ARGB int, which is also how it is written to XML.
            set { Set(ref colorArgb, value.ToArgb(), "Color"); }
        }

        public ILayer Copy(bool withContent) => Layer.LayerXml.CopyWithNewGuids(this);

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            // The notes are written as the element's text content, and the other values as
            // attributes.
            element.Add(new XElement("Annotation", new XAttribute("Area", isArea), Xml.Attr("Fill", fillOpacity),
                new XAttribute("Color", colorArgb), notes));
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            var a = element.Element("Annotation");
            // A layer saved without an Annotation element keeps its current values.
            if (a == null)
                return;
            // The fields are assigned directly, so reading raises no property notifications.
            isArea = Xml.Bool(a, "Area", false);
            fillOpacity = Xml.Double(a, "Fill", 0.3);
            // A missing Color attribute keeps the colour already set, while a missing Area or Fill
            // falls back to false or 0.3.
            colorArgb = Xml.Int(a, "Color", colorArgb);
            notes = a.Value;
        }
    }
}
