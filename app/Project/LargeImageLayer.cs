using System;
using System.Xml.Linq;
using Rendario.Applications.Common.LargeImage;
using Rendario.Imaging.IO;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A single large raw image (a .raw file or a navigation camera picture) shown as a layer.</summary>
    public class LargeImageLayer : ImageLayerBase
    {
        private ImageSource source = ImageSource.ORAMRawFile;
        private LargeRawImage content;

        /// <summary>Where the image came from.</summary>
        public enum ImageSource
        {
            ORAMRawFile,
            NavCam
        }

        public LargeImageLayer()
        {
        }

        public LargeImageLayer(string fileName)
        {
            FileName = fileName;
            DisplayName = System.IO.Path.GetFileNameWithoutExtension(fileName);
        }

        public ImageSource Source
        {
            get { return source; }
            set { if (source != value) { source = value; OnPropertyChanged("Source"); } }
        }

        /// <summary>The image, read from its file on first use and kept until <see cref="UnloadImageContent"/>.</summary>
        public LargeRawImage LargeImage
        {
            get
            {
                if (content == null)
                    content = new LargeRawImage(ImageFileReader.Load(GetFullImagePath(null)));
                return content;
            }
        }

        /// <summary>Frees the image read by <see cref="LargeImage"/>.</summary>
        public void UnloadImageContent()
        {
            content = null;
        }

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            element.SetAttributeValue("Source", source);
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            source = (ImageSource)Enum.Parse(typeof(ImageSource), Xml.String(element, "Source", "ORAMRawFile"));
        }
    }
}
