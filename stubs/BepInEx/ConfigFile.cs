// Stand-in for the BepInEx loader API (config file), written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of <c>[Section]</c> headers and <c>Key = value</c> lines. Values read from the file wait in
    /// <see cref="OrphanedEntries"/> until a Bind takes them; those never bound are written back by Save.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether each change of a bound value is saved at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Declares a setting; a value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }

            // Unlike BepInEx, which saves the file after a Bind while SaveOnConfigSet is on, this
            // stub writes nothing on Bind. The file is written only by Save or by a changed value.
            _entries[definition] = entry;
            return entry;
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var lines = new List<string>();
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    // Entries get only their description lines and a key = value line. BepInEx
                    // also writes a file header and comment lines giving each setting's type and
                    // default value.
                    if (entry.Description.Description.Length > 0)
                        lines.AddRange(entry.Description.Description.Split('\n').Select(l => "## " + l.TrimEnd('\r')));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }

                foreach (var pair in OrphanedEntries.Where(p => p.Key.Section == section))
                {
                    lines.Add(pair.Key.Key + " = " + pair.Value);
                    lines.Add("");
                }
            }

            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && _entries.ContainsKey(entry.Definition)) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split > 0)
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }
    }
}
