using System;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Layer
{
    /// <summary>
    /// Turns a layer (with its children, channels, tiles and transforms) into one XML element and
    /// back. The element name is the layer's class name in the Project namespace.
    /// </summary>
    public static class LayerXml
    {
        public static XElement Write(ILayer layer)
        {
            var layerBase = layer as LayerBase;
            if (layerBase == null)
                throw new NotSupportedException("Layer type " + layer.GetType().Name + " cannot be saved.");
            var element = new XElement(layer.GetType().Name);
            layerBase.WriteXml(element);
            return element;
        }

        public static ILayer Read(XElement element)
        {
            Type type = typeof(LayerBase).Assembly.GetType(typeof(LayerBase).Namespace + "." + element.Name.LocalName);
            if (type == null || !typeof(LayerBase).IsAssignableFrom(type) || type.IsAbstract)
                throw new FormatException("Unknown layer type '" + element.Name.LocalName + "'.");
            var layer = (LayerBase)Activator.CreateInstance(type, true);
            layer.ReadXml(element);
            return layer;
        }

        /// <summary>A copy of the layer with a new Guid (children get new Guids too).</summary>
        public static ILayer CopyWithNewGuids(ILayer layer)
        {
            var element = Write(layer);
            foreach (var e in element.DescendantsAndSelf())
            {
                if (e.Attribute("Guid") != null && e.Attribute("Name") != null && e.Attribute("Permissions") != null)
                    e.SetAttributeValue("Guid", Guid.NewGuid());
            }
            return Read(element);
        }
    }
}
