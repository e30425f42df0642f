// Stands in for the maker's multi-channel preprocessing parameter file (Rendario.Applications.Common).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Common
{
    /// <summary>The channel parameters of a tile set, kept in <see cref="FileName"/> inside its pyramid folder.</summary>
    public class MultiChannelPreprocessParameters
    {
        public const string FileName = "MultiChannelPreprocessParameters.xml";

        public MultiChannelPreprocessParameters(int channelCount)
        {
            for (int i = 0; i < channelCount; i++)
                Channels.Add(new ChannelParameters(Guid.NewGuid()));
        }

        public IList<ChannelParameters> Channels { get; } = new List<ChannelParameters>();

        public void WriteToFile(string directory)
        {
            var c = CultureInfo.InvariantCulture;
            new XElement("Channels", Channels.Select(ch => new XElement("Channel",
                new XAttribute("Guid", ch.Guid),
                new XAttribute("IsVisible", ch.IsVisible),
                new XAttribute("Color", ch.ColorArgb.ToString("X8", c)))))
                .Save(System.IO.Path.Combine(directory, FileName));
        }

        public static MultiChannelPreprocessParameters ReadFromFile(string directory)
        {
            var c = CultureInfo.InvariantCulture;
            var result = new MultiChannelPreprocessParameters(0);
            foreach (var e in XElement.Load(System.IO.Path.Combine(directory, FileName)).Elements("Channel"))
            {
                result.Channels.Add(new ChannelParameters((Guid)e.Attribute("Guid"))
                {
                    IsVisible = (bool)e.Attribute("IsVisible"),
                    ColorArgb = uint.Parse((string)e.Attribute("Color"), NumberStyles.HexNumber, c)
                });
            }
            return result;
        }
    }
}
