// Stand-in for the BepInEx plugin loader: the plugin's base class, its logger and its config file,
// with only the members that the plugin calls. The loader's own Harmony build is not served, so its
// UnpatchSelf hands on to the real Lib.Harmony.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new Logging.ManualLogSource(metadata.Name);
            // BepInEx/config/<GUID>.cfg under the program's folder.
            Config = new Configuration.ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed record ConfigDescription(string Description);

    /// <summary>An entry as it stands in the file; one read from the file and not bound keeps only its text.</summary>
    public class ConfigEntryBase
    {
        internal string Text;
        internal ConfigDescription Description;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value, ConfigDescription description)
        {
            _file = file;
            _value = value;
            Text = Convert.ToString(value, CultureInfo.InvariantCulture);
            Description = description;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                Text = Convert.ToString(value, CultureInfo.InvariantCulture);
                _file.Save();
            }
        }
    }

    /// <summary>
    /// The file is read when created, and every entry it holds is listed, those read from the file
    /// and not bound included. Binding and every change write the file back.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0)
                    _entries[new ConfigDefinition(section, line[..eq].Trim())] = new ConfigEntryBase { Text = line[(eq + 1)..].Trim() };
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Returns the value read from the file, else the default; one that doesn't parse keeps the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            if (_entries.TryGetValue(definition, out ConfigEntryBase found) && found is ConfigEntry<T> bound)
                return bound;

            T value = defaultValue;
            try
            {
                if (found != null)
                    value = (T)Convert.ChangeType(found.Text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }

            ConfigEntry<T> entry = new(this, value, description);
            _entries[definition] = entry;
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition definition)
        {
            bool removed = _entries.Remove(definition);
            Save();
            return removed;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using StreamWriter writer = new(_path);
            foreach (IGrouping<string, KeyValuePair<ConfigDefinition, ConfigEntryBase>> section in _entries.GroupBy(e => e.Key.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach ((ConfigDefinition definition, ConfigEntryBase entry) in section)
                {
                    if (entry.Description != null)
                        writer.WriteLine($"# {entry.Description.Description}");
                    writer.WriteLine($"{definition.Key} = {entry.Text}");
                }
                writer.WriteLine();
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>Removes every patch that this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
