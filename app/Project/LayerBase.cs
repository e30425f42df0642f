/*
 * Holds the state every layer shares and the code to change and save it. Setters go through Set,
 * which assigns and raises PropertyChanged only when Equals finds the value different, so repeated
 * assignments stay silent. WriteXml and ReadXml start a chain: subclasses call them first and then
 * add their own attributes. Reading assigns fields directly, so it raises no notifications.
 * Selection is neither written nor read.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// What every layer has: identity, name, visibility, opacity, permissions, change
    /// notification, and its part of the project's XML.
    /// </summary>
    public abstract class LayerBase : ILayer
    {
        /// <summary>
        /// A new layer gets a fresh Guid; ReadXml replaces it with the saved one.
        /// </summary>
        private Guid guid = Guid.NewGuid();
        private string displayName = string.Empty;
        private bool visible = true;
        private bool isExpanded;
        private bool isSelected;
        private double opacity = 1.0;
        private LayerPermission permissions;

        protected LayerBase(LayerPermission permissions)
        {
            this.permissions = permissions;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid
        {
            get { return guid; }
            protected internal set { guid = value; }
        }

        public string DisplayName
        {
            get { return displayName; }
            // A null name is stored as the empty string.
            set { Set(ref displayName, value ?? string.Empty, "DisplayName"); }
        }

        public bool Visible
        {
            get { return visible; }
            set { Set(ref visible, value, "Visible"); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { Set(ref isExpanded, value, "IsExpanded"); }
        }

        /// <summary>Selection in the layer tree; not saved.</summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value, "IsSelected"); }
        }

        public double Opacity
        {
            get { return opacity; }
            // The value is clamped to 0..1 before the comparison: 1.5 stores 1 and -0.2 stores 0,
            // and setting 1.5 when the opacity is already 1 raises nothing.
            set { Set(ref opacity, Math.Max(0, Math.Min(1, value)), "Opacity"); }
        }

        public LayerPermission Permissions
        {
            get { return permissions; }
            set { Set(ref permissions, value, "Permissions"); }
        }

        public override string ToString() => DisplayName;

        protected void Set<T>(ref T field, T value, string propertyName)
        {
            // The static object.Equals handles null fields and compares value types and strings by
            // value for any T.
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Writes this layer's state into its element of the project file.</summary>
        protected internal virtual void WriteXml(XElement element)
        {
            element.SetAttributeValue("Guid", guid);
            element.SetAttributeValue("Name", displayName);
            element.SetAttributeValue("Visible", visible);
            element.SetAttributeValue("Expanded", isExpanded);
            // Round-trip format with the invariant culture, so the value reads back exactly
            // whatever the machine's locale.
            element.SetAttributeValue("Opacity", opacity.ToString("R", CultureInfo.InvariantCulture));
            // Stored as the enum's numeric value.
            element.SetAttributeValue("Permissions", ((long)permissions).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Reads back what <see cref="WriteXml"/> wrote.</summary>
        protected internal virtual void ReadXml(XElement element)
        {
            guid = Xml.Guid(element, "Guid");
            displayName = Xml.String(element, "Name");
            visible = Xml.Bool(element, "Visible", true);
            isExpanded = Xml.Bool(element, "Expanded", false);
            opacity = Xml.Double(element, "Opacity", 1.0);
            // A missing Permissions attribute keeps the value passed to the constructor.
            permissions = (LayerPermission)Xml.Long(element, "Permissions", (long)permissions);
        }
    }
}
