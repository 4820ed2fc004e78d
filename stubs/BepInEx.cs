// Stand-in for BepInEx, which can't run here: the plugin attribute, the plugin base class, its
// config file and its log, as the plugin calls them. The host sets the folders in Paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Folder of the plugin DLLs, set by the host.</summary>
        public static string PluginPath { get; set; }
        /// <summary>Folder of the .cfg files, set by the host.</summary>
        public static string ConfigPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // The Version argument is dropped in this stub, while BepInEx keeps it on the
            // attribute as the plugin's version.
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Info = new PluginInfo { Location = Path.Combine(Paths.PluginPath, Path.GetFileName(GetType().Assembly.Location)) };
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, while in BepInEx the setter clamps the value to the
        /// acceptable values, raises SettingChanged and can save the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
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
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value) =>
            _max.CompareTo(value) < 0 ? _max : _min.CompareTo(value) > 0 ? _min : value;
    }

    /// <summary>
    /// Settings kept in a .cfg file by section: what a user wrote there is read back on Bind, and
    /// every bound entry is written out with its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new();
        private readonly List<(string section, string key, string description, string value)> _entries = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0)
                    _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var value = defaultValue;
            if (_saved.TryGetValue(section + "." + key, out var text))
                value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            if (configDescription.AcceptableValues != null)
                value = (T)configDescription.AcceptableValues.Clamp(value);

            _entries.Add((section, key, configDescription.Description, Convert.ToString(value, CultureInfo.InvariantCulture)));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.description, $"{e.key} = {e.value}" });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T> { Value = value };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        /// <summary>
        /// Messages go straight to standard output here, while BepInEx hands them to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info: {_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning: {_name}] {data}");
    }
}
