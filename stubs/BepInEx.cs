// Stand-in for BepInEx, the plug-in loader that hosts Advanced Mod in Chrono Ark: the plug-in
// attributes, BaseUnityPlugin with its Config and Logger, the config file and its entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }

        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    fileValues[section + "\0" + Unescape(line.Substring(0, eq).Trim())] = Unescape(line.Substring(eq + 1).Trim());
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, configDescription);
            entries.Add(entry);
            entry.Value = fileValues.TryGetValue(section + "\0" + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            foreach (string section in entries.Select(e => e.Section).Distinct())
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section))
                {
                    lines.AddRange(entry.Description.Description.Split('\n').Select(d => "## " + d));
                    lines.Add(Escape(entry.Key) + " = " + Escape(entry.ValueText));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        private static string Escape(string text) => text.Replace("\n", "\\n");

        private static string Unescape(string text) => text.Replace("\\n", "\n");
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string ValueText { get; }

        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description)
            : base(file, section, key, description)
        {
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File.Save();
            }
        }

        internal override string ValueText => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}
