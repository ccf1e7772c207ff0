// Stand-in for BepInEx 6 (IL2CPP): the plug-in base with its log and config file, a config file
// that really reads and writes the .cfg text (sections, descriptions, Key = Value) and applies
// acceptable ranges and lists, a console log, the folder paths and the chainloader's plug-in list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public class PluginInfo
    {
        public object Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder of the game; here, BepInEx under the working directory unless set.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { }

        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// The source name given to the constructor is dropped, so lines show only the level,
        /// unlike BepInEx, whose console lines also name the source.
        /// </summary>
        private static void Log(string level, object data) => Console.WriteLine($"[{level}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Components added by plug-ins; the host's frame loop drives these.</summary>
        public static readonly List<Il2CppObjectBase> Components = new();

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public abstract void Load();

        /// <summary>Creates the injected type through its (IntPtr) constructor, on a game object of its own.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            if (component is Component c)
                c.gameObject = new GameObject(typeof(T).Name);
            Components.Add(component);
            return component;
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

        internal override string Describe() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", _min, _max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

        /// <summary>A value that is not listed becomes the first listed one.</summary>
        internal override object Clamp(object value) => _values.Any(v => v.Equals((T)value)) ? value : _values[0];

        internal override string Describe() => "# Acceptable values: " + string.Join(", ", _values);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
        internal abstract Type SettingType { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            // Unlike BepInEx, this setter raises no SettingChanged event, and it saves even when
            // the clamped value equals the old one.
            set
            {
                _value = Clamp(value);
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => ConfigFile.Write(_default);
        internal override string ValueText => ConfigFile.Write(_value);

        /// <summary>A value that does not parse leaves the entry as it was.</summary>
        internal override void Parse(string text)
        {
            try
            {
                object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : typeof(T) == typeof(string) ? text
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = Clamp((T)v);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
            }
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        var i = line.IndexOf('=');
                        _read[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value in the file wins over the default; binding a key twice gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // An entry bound earlier under another type fails this type test, so a second entry is
            // made for the same section and key; BepInEx never makes a second entry for a key.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var text)) entry.Parse(text);
            _entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };
    }
}
