// Stand-in for BepInEx, the plug-in loader: the plug-in base class, its config file and its log.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _inFile = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            var section = "";
            foreach (var line in File.Exists(_path) ? File.ReadAllLines(_path).Select(l => l.Trim()) : new string[0])
            {
                section = line.StartsWith("[") ? line.Trim('[', ']') : section;
                if (!line.StartsWith("#") && line.IndexOf('=') is var at && at > 0)
                {
                    _inFile[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, where BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_inFile.TryGetValue((section, key), out var text))
            {
                entry.SetSerializedValue(text);
            }

            _entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        /// <summary>
        /// BepInEx writes each setting's description as a comment above it; this stub writes only
        /// section headers and key = value lines.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Definition.Section).SelectMany(s => s.Select(e => e.Definition.Key + " = " + e.GetSerializedValue()).Prepend("[" + s.Key + "]")));
        }
    }

    public class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// A text that does not convert throws here, whereas BepInEx catches the failure and logs a
        /// warning.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value, BoxedValue.GetType(), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(configFile, definition, description)
    {
        private T _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (!Equals(_value, value))
                {
                    _value = value;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                    if (ConfigFile.SaveOnConfigSet)
                    {
                        ConfigFile.Save();
                    }
                }
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}
