/*
 * Reads typed attribute values from XML elements, returning a fallback only when the attribute is
 * absent, and writes doubles. Numbers use the invariant culture, so files read the same under any
 * locale.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>Attribute reading and writing with the invariant culture.</summary>
    internal static class Xml
    {
        public static string String(XElement e, string name, string fallback = "")
        {
            // Casting a missing attribute gives null, which falls back. An empty attribute returns
            // an empty string.
            return (string)e.Attribute(name) ?? fallback;
        }

        public static Guid Guid(XElement e, string name)
        {
            var a = e.Attribute(name);
            // A missing attribute gives Guid.Empty, while a malformed one throws. The System
            // prefix is needed because this class has its own Guid method.
            return a == null ? System.Guid.Empty : System.Guid.Parse(a.Value);
        }

        public static bool Bool(XElement e, string name, bool fallback)
        {
            var a = e.Attribute(name);
            return a == null ? fallback : bool.Parse(a.Value);
        }

        public static double Double(XElement e, string name, double fallback = 0)
        {
            var a = e.Attribute(name);
            // A present attribute that is not a number throws; only absence gives the fallback.
            return a == null ? fallback : double.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        public static int Int(XElement e, string name, int fallback = 0)
        {
            var a = e.Attribute(name);
            return a == null ? fallback : int.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        public static long Long(XElement e, string name, long fallback = 0)
        {
            var a = e.Attribute(name);
            return a == null ? fallback : long.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The "R" format keeps round-trip precision, so a value written here parses back to the
        /// same double in Double.
        /// </summary>
        public static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        public static XAttribute Attr(string name, double value) => new XAttribute(name, Format(value));
    }
}
