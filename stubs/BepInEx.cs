// Stand-in for BepInEx: the plugin attributes, BaseUnityPlugin with its Config and Logger,
// a ConfigFile kept in "[section]" / "Key = value" lines, and a console log source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays the string given, whereas BepInEx's BepInPlugin parses it into a
        /// System.Version.
        /// </summary>
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID;
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    /// <summary>
    /// ConfigPath here is a settable field that starts relative to the working folder; in BepInEx
    /// it is a read-only property under BepInEx's own root folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>Folder of the plugins' .cfg files; set by the host.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        internal ConfigFile File;
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        public string GetSerializedValue() => BoxedValue.ToString();

        public void SetSerializedValue(string value) => BoxedValue = Parse(value);

        /// <summary>
        /// Text is converted with Convert.ChangeType in the current culture, and enums with
        /// Enum.Parse ignoring case, where BepInEx converts through its TomlTypeConverter.
        /// </summary>
        internal object Parse(string value) => SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Sets the value read from the file, without saving or raising SettingChanged.</summary>
        internal void Load(T value) => m_value = Clamp(value);
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_stored = new Dictionary<string, string>();
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    m_stored[section + "|" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call adds a new entry and rewrites the file, even for a section and key already
        /// bound, whereas BepInEx returns the entry already bound for that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, File = this };
            T value = defaultValue;
            if (m_stored.TryGetValue(section + "|" + key, out string stored))
            {
                try { value = (T)entry.Parse(stored); }
                catch (Exception) { } // an unreadable value keeps the default
            }
            entry.Load(value);
            Entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Each entry gets only its description line and key line, where BepInEx also writes the
        /// setting type, default value and acceptable values as comments.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in Entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(m_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
    }
}
