// Stand-in for BepInEx (the plug-in loader): the plug-in base class, its attribute, the folders, the main-thread
// helper and the configuration, which reads and writes its .cfg file for real. Not the loader's own code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        /// <summary>
        /// Only Config is set up here. BepInEx's BaseUnityPlugin also gives the plug-in its Info
        /// metadata and a Logger. The config file is named after the plug-in's GUID under the
        /// config folder in both.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // The loader roots every folder at the game folder it runs in.
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        // With no frame loop to hand work to, work runs on the thread that raises it.
        private class MainThread : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                method.DynamicInvoke(args);
                // This returns no IAsyncResult, so EndInvoke and any wait on the result have
                // nothing to work with. BepInEx's ThreadingHelper queues the delegate for the main
                // thread's next frame and returns a result object.
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;

            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description;
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // No characters are checked here. BepInEx's ConfigDefinition throws ArgumentException
            // for a section or key containing characters such as '=', brackets, quotes or line
            // breaks, and it defines its own equality. Here two definitions are equal only through
            // ConfigFile's DefinitionComparer.
            Section = section;
            Key = key;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                Debug.Log($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        public ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // In this stub a change only raises the entry's own SettingChanged, and the .cfg
                // file is not rewritten. In BepInEx the value is first clamped to the entry's
                // acceptable values. A change then also raises the ConfigFile's SettingChanged and
                // saves the file while SaveOnConfigSet is on.
                if (Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            // Strings are written and read back unchanged here. BepInEx's converter escapes
            // backslashes, quotes and line breaks in string settings when saving and unescapes
            // them when loading.
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            return type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>(new DefinitionComparer());
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>(new DefinitionComparer());
        private readonly object _ioLock = new object();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string serialized))
            {
                entry.SetSerializedValue(serialized);
                _orphans.Remove(definition);
            }
            Save();
            return entry;
        }

        // Reads the file again; every bound entry takes the value written there.
        public void Reload()
        {
            lock (_ioLock)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0)
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0)
                    {
                        continue;
                    }
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphans[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using (StreamWriter writer = new StreamWriter(ConfigFilePath))
                {
                    foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
                    {
                        writer.WriteLine($"[{section.Key}]");
                        writer.WriteLine();
                        foreach (ConfigEntryBase entry in section)
                        {
                            if (entry.Description != null)
                            {
                                writer.WriteLine($"## {entry.Description.Description}");
                            }
                            writer.WriteLine($"# Setting type: {entry.SettingType.Name}");
                            writer.WriteLine($"# Default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)}");
                            writer.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                            writer.WriteLine();
                        }
                    }
                }
            }
        }

        private class DefinitionComparer : IEqualityComparer<ConfigDefinition>
        {
            public bool Equals(ConfigDefinition a, ConfigDefinition b) => a.Section == b.Section && a.Key == b.Key;

            public int GetHashCode(ConfigDefinition d) => (d.Section + "\n" + d.Key).GetHashCode();
        }
    }
}
