/*
 * Holds one status-list entry, stamped with the local time at creation.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>One entry of a microscope manager's status list.</summary>
    public class MicroscopeMessage
    {
        public MicroscopeMessage(string text)
        {
            Time = DateTime.Now;
            Text = text;
        }

        public DateTime Time { get; }

        public string Text { get; }

        /// <summary>
        /// Shows the time in the culture's long-time pattern, two spaces, then the text.
        /// </summary>
        public override string ToString() => Time.ToString("T") + "  " + Text;
    }
}
