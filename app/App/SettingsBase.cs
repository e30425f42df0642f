using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// A settings object: named values kept as invariant text and written, on every change, to one
    /// XML file. Subclasses expose them as typed properties and may keep extra XML content.
    /// </summary>
    public abstract class SettingsBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private string filePath;
        private bool loading;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Reads the file (when it exists) and saves to it from now on.</summary>
        internal void Attach(string path)
        {
            filePath = path;
            if (!File.Exists(path))
                return;
            loading = true;
            try
            {
                var root = XDocument.Load(path).Root;
                lock (values)
                {
                    foreach (var e in root.Elements("Value"))
                        values[(string)e.Attribute("Key")] = e.Value;
                }
                ReadExtra(root);
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>Writes the settings file.</summary>
        public void Save()
        {
            if (filePath == null || loading)
                return;
            XElement root;
            lock (values)
            {
                root = new XElement("Settings", new XAttribute("Type", GetType().Name),
                    values.OrderBy(v => v.Key).Select(v => new XElement("Value", new XAttribute("Key", v.Key), v.Value)));
            }
            WriteExtra(root);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            lock (this)
            {
                root.Save(filePath);
            }
        }

        /// <summary>Reads what <see cref="WriteExtra"/> wrote.</summary>
        protected virtual void ReadExtra(XElement root)
        {
        }

        /// <summary>Adds content beyond the named values to the file's root element.</summary>
        protected virtual void WriteExtra(XElement root)
        {
        }

        protected string GetString(string key, string defaultValue)
        {
            lock (values)
            {
                string text;
                return values.TryGetValue(key, out text) ? text : defaultValue;
            }
        }

        protected bool GetBool(string key, bool defaultValue) => Get(key, defaultValue, bool.Parse);

        protected int GetInt(string key, int defaultValue) => Get(key, defaultValue, s => int.Parse(s, CultureInfo.InvariantCulture));

        protected double GetDouble(string key, double defaultValue) => Get(key, defaultValue, s => double.Parse(s, CultureInfo.InvariantCulture));

        protected Guid GetGuid(string key, Guid defaultValue) => Get(key, defaultValue, Guid.Parse);

        private T Get<T>(string key, T defaultValue, Func<string, T> parse)
        {
            string text = GetString(key, null);
            if (text == null)
                return defaultValue;
            try
            {
                return parse(text);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>Stores a value; when it changed, raises PropertyChanged(<paramref name="key"/>) and saves.</summary>
        protected void Set(string key, object value)
        {
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (values)
            {
                string old;
                if (values.TryGetValue(key, out old) && old == text)
                    return;
                if (text == null)
                    values.Remove(key);
                else
                    values[key] = text;
            }
            Changed(key);
        }

        /// <summary>Saves and raises PropertyChanged.</summary>
        protected void Changed(string propertyName)
        {
            Save();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
