// Stand-in for BepInEx 5, the plugin loader that runs inside the game, which no registry here
// serves: the plugin attribute and base class, Paths, the .cfg config file and a log source that
// writes to standard output. Only what the plugin and its host's part call is here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, whose attribute keeps it
        /// as the plugin's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader creates the component, so the logger and the config file exist before Awake.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The host's part may point this at another folder before it loads a plugin.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _fileValues = ReadFile();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry here, unlike BepInEx,
            // which hands back the entry already bound for that key.
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            ApplyFileValue(entry);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Updates the entries already bound in place, so holders of an entry see the new value.
        public void Reload()
        {
            // No event is raised here, unlike BepInEx, whose Reload raises ConfigReloaded once the
            // values are read.
            _fileValues = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
                ApplyFileValue(entry);
        }

        // An entry the file does not mention keeps its current value.
        private void ApplyFileValue(ConfigEntryBase entry)
        {
            if (_fileValues.TryGetValue(entry.Section + "\n" + entry.Key, out string raw))
                entry.SetSerializedValue(raw);
        }

        // Values are keyed by section and key; comments and lines without '=' are skipped.
        private Dictionary<string, string> ReadFile()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
                return values;
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        private void Save()
        {
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (!sections.Contains(entry.Section))
                    sections.Add(entry.Section);
            }
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section)
                        continue;
                    // Only the description is written above each entry here, unlike BepInEx, which
                    // also writes the setting's type and default value as comment lines.
                    sb.Append("## ").AppendLine(entry.Description.Description);
                    sb.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        // An unreadable value leaves the current one in place.
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set { _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        public override string GetSerializedValue()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        public override void SetSerializedValue(string value)
        {
            try
            {
                Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// Any pair of bounds is accepted here, unlike BepInEx, which throws when the minimum is
        /// not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0)
                return _min;
            if (_max.CompareTo(value) < 0)
                return _max;
            return value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Lines go straight to standard output here, unlike BepInEx, which passes each line to
            // its log listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
        }
    }
}
