// Stand-in for BepInEx's ConfigFile: reads the .cfg on construction, binds settings, writes the whole file in BepInEx's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _binding;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the existing entry, or adds one (taking the value read from the file) and saves the file.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // This stub never checks whether T can be converted. BepInEx's Bind first throws
            // ArgumentException for a type TomlTypeConverter cannot handle.
            if (_entries.TryGetValue(configDefinition, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string text))
            {
                _binding = true;
                try
                {
                    entry.SetSerializedValue(text);
                }
                finally
                {
                    _binding = false;
                }
                _orphans.Remove(configDefinition);
            }
            // The stub always saves here and on every change. BepInEx saves only while
            // SaveOnConfigSet is true, which is its default.
            Save();
            return entry;
        }

        /// <summary>Writes every bound and every unknown (orphaned) setting, sections in name order.</summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (directory != null)
            {
                Directory.CreateDirectory(directory);
            }
            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                writer.WriteLine();
            }
            var all = _entries.Select(x => (x.Key, Entry: x.Value, Text: x.Value.GetSerializedValue()))
                .Concat(_orphans.Select(x => (x.Key, Entry: (ConfigEntryBase)null, Text: x.Value)));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var item in section)
                {
                    writer.WriteLine();
                    item.Entry?.WriteDescription(writer);
                    writer.WriteLine($"{item.Key.Key} = {item.Text}");
                }
                writer.WriteLine();
            }
        }

        internal void OnSettingChanged()
        {
            if (!_binding)
            {
                Save();
            }
        }

        /// <summary>
        /// Reload is private here. BepInEx exposes it publicly and raises ConfigReloaded when it
        /// finishes.
        /// </summary>
        private void Reload()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, split[0].Trim());
                string value = split[1].Trim();
                if (_entries.TryGetValue(definition, out var entry))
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
}
