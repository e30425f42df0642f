/*
 * Keeps a layer's alignment transforms in order, composes them into one matrix, and writes them to
 * and reads them from XML. Add, Remove, Clear and CopyFrom raise Changed after they change the
 * list, so a listener such as the owning layer can react to each edit. Remove and Contains compare
 * by reference, so two entries with equal matrices stay distinct. FromXml fills a new history's
 * list directly without raising Changed, since nothing can be listening to it yet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The alignment transforms of a layer, oldest first. Entries are removed by reference, so an
    /// alignment session can take back exactly the entries it added.
    /// </summary>
    public class TransformHistory : IEnumerable<TransformData>
    {
        /// <summary>
        /// Index 0 is the oldest entry. Aggregate applies it first, and LatestPoints reaches it
        /// last.
        /// </summary>
        private readonly List<TransformData> items = new List<TransformData>();

        /// <summary>Raised after every change.</summary>
        public event EventHandler Changed;

        public int Count => items.Count;

        public TransformData this[int index] => items[index];

        public void Add(TransformData transform)
        {
            // Null is rejected here so that Aggregate, ToXml and LatestPoints can read each
            // entry's members without checks.
            if (transform == null)
                throw new ArgumentNullException(nameof(transform));
            items.Add(transform);
            OnChanged();
        }

        public bool Remove(TransformData transform)
        {
            // Uses reference equality, not Equals, so a separately created entry with the same
            // matrix and description is not removed. Only the first match goes, so an entry added
            // twice needs two calls.
            int index = items.FindIndex(t => ReferenceEquals(t, transform));
            if (index < 0)
                return false;
            items.RemoveAt(index);
            OnChanged();
            return true;
        }

        public bool Contains(TransformData transform) => items.Any(t => ReferenceEquals(t, transform));

        public void Clear()
        {
            // An empty list returns early, so Changed is not raised for a no-op.
            if (items.Count == 0)
                return;
            items.Clear();
            OnChanged();
        }

        /// <summary>All transforms applied in order (the oldest first).</summary>
        public Matrix Aggregate()
        {
            // WPF matrices act on row vectors, so in result × t.Matrix the earlier entries apply
            // first. With a shift by (1,0) and then a scale by 2, the point (0,0) goes to (1,0)
            // and then to (2,0).
            Matrix result = Matrix.Identity;
            foreach (var t in items)
                result = Matrix.Multiply(result, t.Matrix);
            return result;
        }

        /// <summary>The point pairs of the newest transform that has any, or null.</summary>
        public IList<PointMapping> LatestPoints()
        {
            // Scans from the newest entry back. An entry whose Points is null or empty is skipped,
            // so a transform made without point pairs does not hide older pairs.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i].Points != null && items[i].Points.Count > 0)
                    return items[i].Points;
            }
            return null;
        }

        public int LatestNumberOfPoints() => LatestPoints()?.Count ?? 0;

        /// <summary>Replaces the entries with those of another history (entries are immutable, so they are shared).</summary>
        public void CopyFrom(TransformHistory other)
        {
            items.Clear();
            // Both histories now hold the same entry objects. Changed is raised even when the
            // lists were already equal.
            items.AddRange(other.items);
            OnChanged();
        }

        public IEnumerator<TransformData> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public XElement ToXml(string elementName = "TransformHistory")
        {
            var root = new XElement(elementName);
            foreach (var t in items)
            {
                Matrix m = t.Matrix;
                // The six numbers are written in the order M11 M12 M21 M22 OffsetX OffsetY, the
                // order FromXml passes back to the Matrix constructor. Format uses "R" so each
                // double reads back exactly, and Created uses the round-trip "o" format.
                var e = new XElement("Transform",
                    new XAttribute("Description", t.Description ?? string.Empty),
                    new XAttribute("Created", t.Created.ToString("o", CultureInfo.InvariantCulture)),
                    new XAttribute("Matrix", string.Join(" ", new[] { m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY }.Select(Xml.Format))));
                // An entry without point pairs gets no Point children, and FromXml turns that back
                // into null Points.
                if (t.Points != null)
                {
                    foreach (var p in t.Points)
                    {
                        e.Add(new XElement("Point", Xml.Attr("RefX", p.ReferenceD.X), Xml.Attr("RefY", p.ReferenceD.Y),
                            Xml.Attr("MicX", p.MicroscopeD.X), Xml.Attr("MicY", p.MicroscopeD.Y)));
                    }
                }
                root.Add(e);
            }
            return root;
        }

        public static TransformHistory FromXml(XElement root)
        {
            var history = new TransformHistory();
            if (root == null)
                return history;
            foreach (var e in root.Elements("Transform"))
            {
                // A missing Matrix attribute or a number that does not parse throws here, ending
                // the whole load rather than skipping the entry.
                double[] v = ((string)e.Attribute("Matrix")).Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                var points = e.Elements("Point").Select(p => new PointMapping(
                    new Point(Xml.Double(p, "RefX"), Xml.Double(p, "RefY")),
                    new Point(Xml.Double(p, "MicX"), Xml.Double(p, "MicY")))).ToList();
                // An empty pair list becomes null, matching what ToXml wrote for a transform
                // without pairs.
                var t = new TransformData(new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]), Xml.String(e, "Description"), points.Count > 0 ? points : null);
                var created = e.Attribute("Created");
                // The constructor stamped the entry with the load time; this replaces it with the
                // stored time when there is one. RoundtripKind keeps the UTC or local kind that
                // the "o" format wrote.
                if (created != null)
                    t.Created = DateTime.Parse(created.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                history.items.Add(t);
            }
            return history;
        }

        private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
}
