// Stand-in for BepInEx's configuration: a .cfg file of [Section] and Key = value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            m_file = file;
            m_value = value;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                m_file.Save();
            }
        }

        internal override string Serialized { get { return Convert.ToString(m_value, CultureInfo.InvariantCulture); } }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        /// <summary>Values read from the file, keyed by "section/key".</summary>
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The file's value when it has one, else the default; the file is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (m_read.TryGetValue(section + "/" + key, out text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Keys read from the file but never bound are dropped when the file is rewritten; BepInEx
        /// keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in m_entries)
            {
                // Entries are written in bind order, so a section bound again after another
                // section gets a second header; BepInEx groups each section's entries under a
                // single header.
                if (e.Section != section)
                {
                    section = e.Section;
                    sb.Append('[').Append(section).Append("]\n\n");
                }
                sb.Append("## ").Append(e.Description).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}
