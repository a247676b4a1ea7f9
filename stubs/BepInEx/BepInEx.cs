// Stand-in for BepInEx 5 (BepInEx.dll): the plugin attribute, BaseUnityPlugin with its Logger and
// Config, the config file kept as BepInEx/config/<GUID>.cfg beside the running program (a value found
// there wins, the defaults are written), and the log source, which writes to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_found = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_found[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T>(this, section, key, description, defaultValue);
            string text;
            if (m_found.TryGetValue(section + "." + key, out text)) e.Load(text);
            m_entries.Add(e);
            Save();
            return e;
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in m_entries)
            {
                if (e.Section != section) sb.AppendLine("[" + e.Section + "]").AppendLine();
                section = e.Section;
                sb.AppendLine("## " + e.Description).AppendLine(e.Key + " = " + e.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            m_file = file;
            Section = section;
            Key = key;
            Description = description;
            m_value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => Convert.ToString(m_value, CultureInfo.InvariantCulture);

        internal void Load(string text)
        {
            // A text that Convert.ChangeType cannot parse throws here and out of Bind in this
            // stub; real BepInEx logs a warning and keeps the default value.
            m_value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string sourceName)
        {
            m_name = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }

        private void Log(string level, object data)
        {
            System.Console.Error.WriteLine("[" + level.PadRight(7) + ":" + m_name + "] " + data);
        }
    }
}
