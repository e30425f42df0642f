/*
 * Base for layers that show one image file: it sets the permissions these layers get, starts each
 * with one channel, and tracks an alignment flag and the image file name. Both are saved after the
 * base layer state. IsAligned joins the stored flag with the transform history, so a history
 * change raises IsAligned even when the flag is unchanged.
 */
using System.IO;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Layer;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A layer showing one image (or image pyramid) placed on the stage.</summary>
    public abstract class ImageLayerBase : VisibleLayer, ICloneableLayer
    {
        private bool aligned;
        private string fileName = string.Empty;

        /// <summary>
        /// Everything except adding or creating tile layers, being a stitch target, splitting
        /// channels, acting as a parent and creating layers.
        /// </summary>
        protected ImageLayerBase() : base(LayerPermission.All & ~(LayerPermission.AddTileLayer | LayerPermission.IsTileLayerCreationAllowed | LayerPermission.StitchTarget
            | LayerPermission.SplitChannels | LayerPermission.Parent | LayerPermission.CreateLayer))
        {
            ChannelDefinitions.Add(new ChannelDefinition("Channel 1"));
        }

        /// <summary>The layer's place on the stage is known (it has alignment transforms or was taken with the stage position).</summary>
        public bool IsAligned
        {
            // True when the flag is set or any transform exists, so setting it to false does not
            // clear it while transforms remain.
            get { return aligned || TransformHistory.Count > 0; }
            set
            {
                if (aligned == value)
                    return;
                aligned = value;
                OnPropertyChanged("IsAligned");
            }
        }

        /// <summary>The image file: relative to the project folder, or a full path.</summary>
        public string FileName
        {
            get { return fileName; }
            set { fileName = value ?? string.Empty; OnPropertyChanged("FileName"); }
        }

        public string GetFullImagePath(string projectDir)
        {
            // Empty names and rooted paths are returned unchanged; with no project folder a
            // relative name is returned unresolved.
            if (string.IsNullOrEmpty(fileName) || Path.IsPathRooted(fileName) || projectDir == null)
                return fileName;
            return Path.Combine(projectDir, fileName);
        }

        public ILayer Copy(bool withContent) => LayerXml.CopyWithNewGuids(this);

        protected override void OnTransformHistoryChanged()
        {
            OnPropertyChanged("IsAligned");
        }

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            element.SetAttributeValue("Aligned", aligned);
            element.SetAttributeValue("File", fileName);
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            // Fields are assigned directly, so loading raises no PropertyChanged; a missing
            // Aligned attribute reads as false.
            aligned = Xml.Bool(element, "Aligned", false);
            fileName = Xml.String(element, "File");
        }
    }
}
