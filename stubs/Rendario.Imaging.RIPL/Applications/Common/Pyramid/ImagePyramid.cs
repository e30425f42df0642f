// Stands in for the maker's multi-resolution image store (Rendario.Applications.Common.Pyramid.ImagePyramid).
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Rendario.Imaging.IO;
using Rendario.Types;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// A folder holding an image at several resolutions: "pyramid.xml" describes it and
    /// "level_N.raw" holds level N, each level half the size of the one before (level 0 = full size).
    /// </summary>
    public class ImagePyramid
    {
        public const string DescriptorFileName = "pyramid.xml";

        public ImagePyramid(string location, Size imageSize, int levelCount, SizeLength physicalSize)
        {
            Location = location;
            ImageSize = imageSize;
            LevelCount = levelCount;
            PhysicalSize = physicalSize;
        }

        public string Location { get; }

        /// <summary>Pixel size of level 0.</summary>
        public Size ImageSize { get; }

        public int LevelCount { get; }

        /// <summary>The imaged area's real size, or null when the source did not say.</summary>
        public SizeLength PhysicalSize { get; }

        public static bool IsPyramid(string location) => File.Exists(System.IO.Path.Combine(location, DescriptorFileName));

        public static string LevelFileName(int level) => "level_" + level + ".raw";

        public static ImagePyramid Open(string location)
        {
            var root = XElement.Load(System.IO.Path.Combine(location, DescriptorFileName));
            SizeLength physical = null;
            if (root.Attribute("PhysicalWidth") != null)
            {
                physical = new SizeLength(
                    double.Parse((string)root.Attribute("PhysicalWidth"), CultureInfo.InvariantCulture),
                    double.Parse((string)root.Attribute("PhysicalHeight"), CultureInfo.InvariantCulture),
                    LinearUnit.Meters);
            }
            return new ImagePyramid(location, new Size((int)root.Attribute("Width"), (int)root.Attribute("Height")), (int)root.Attribute("Levels"), physical);
        }

        public void WriteDescriptor()
        {
            var root = new XElement("Pyramid",
                new XAttribute("Width", ImageSize.Width),
                new XAttribute("Height", ImageSize.Height),
                new XAttribute("Levels", LevelCount));
            if (PhysicalSize != null)
            {
                root.Add(new XAttribute("PhysicalWidth", PhysicalSize.Width.RawValue.ToString("R", CultureInfo.InvariantCulture)));
                root.Add(new XAttribute("PhysicalHeight", PhysicalSize.Height.RawValue.ToString("R", CultureInfo.InvariantCulture)));
            }
            Directory.CreateDirectory(Location);
            root.Save(System.IO.Path.Combine(Location, DescriptorFileName));
        }

        public RawImage LoadLevel(int level)
        {
            if (level < 0 || level >= LevelCount)
                throw new ArgumentOutOfRangeException(nameof(level));
            return ImageFileReader.Load(System.IO.Path.Combine(Location, LevelFileName(level)));
        }
    }
}
