using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Layer;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A folder of layers in the project tree (the last layer is drawn on top).</summary>
    public class LayerGroup : LayerBase, ILayerGroup, ICloneableLayer
    {
        public LayerGroup() : this(LayerPermission.All)
        {
        }

        protected LayerGroup(LayerPermission permissions) : base(permissions)
        {
            Layers = new ObservableCollection<ILayer>();
        }

        public ObservableCollection<ILayer> Layers { get; }

        /// <summary>A new group with this one's name and settings; with <paramref name="withContent"/> it also holds copies of the copyable layers.</summary>
        public ILayer Copy(bool withContent)
        {
            var copy = (LayerGroup)LayerXml.Read(LayerXml.Write(this));
            copy.Guid = System.Guid.NewGuid();
            copy.Layers.Clear();
            if (withContent)
            {
                foreach (var layer in Layers.OfType<ICloneableLayer>())
                    copy.Layers.Add(layer.Copy(true));
            }
            return copy;
        }

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            element.Add(new XElement("Layers", Layers.Select(LayerXml.Write)));
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            Layers.Clear();
            var layers = element.Element("Layers");
            if (layers != null)
            {
                foreach (var e in layers.Elements())
                    Layers.Add(LayerXml.Read(e));
            }
        }
    }
}
