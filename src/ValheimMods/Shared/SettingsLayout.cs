using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ValheimVisuals;

namespace ValheimMods.Shared {

    // One mod's settings screen: which tab and group each entry sits in and in what order, the
    // names shown, the entries kept out of the menu, and where the game runs in Russian, the
    // translated texts. Bind hands all of it to BepInEx.ConfigurationManager as one tag.
    internal sealed class SettingsLayout {

        // Tab, group label or null, the group's switch key or null, and the entries in order.
        public (string Tab, string Group, string Switch, string[] Entries)[] Categories { get; init; } =
            Array.Empty<(string, string, string, string[])>();

        public HashSet<string> Hidden { get; init; } = new HashSet<string>();

        public Dictionary<string, string> Names { get; init; } = new Dictionary<string, string>();

        // Kept as given: the ConfigurationManager tags have no field for these.
        public Dictionary<string, string> Switches { get; init; } = new Dictionary<string, string>();
        public Dictionary<string, string> Needs { get; init; } = new Dictionary<string, string>();
        public HashSet<string> Machine { get; init; } = new HashSet<string>();

        // (language, id) to translated text, or null to keep the English.
        public Func<string, string, string> Words { get; init; }

        // Title-cased runs that are all acronym: "Ao" -> "AO", "Taa" -> "TAA".
        private static readonly Dictionary<string, string> Acronyms = new Dictionary<string, string> {
            ["Ao"] = "AO", ["Taa"] = "TAA", ["Ssr"] = "SSR", ["Lod"] = "LOD", ["Gtao"] = "GTAO",
            ["Fxaa"] = "FXAA", ["Cas"] = "CAS", ["Do"] = "DoF", ["Aniso"] = "Anisotropic",
        };

        public ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, string description) {
            return Bind(cfg, section, key, value, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, ConfigDescription description) {
            string path = section + "/" + key;
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
            var attributes = new ConfigurationManagerAttributes {
                DispName = Say(language, "title/" + path) ?? (Names.TryGetValue(path, out var name) ? name : Spaced(key)),
            };

            int at = 0;
            string tab = null;
            foreach (var (category, group, _, entries) in Categories) {
                if (category != tab) {
                    tab = category;
                    at = 0;
                }
                int i = Array.IndexOf(entries, path);
                if (i < 0) {
                    at += entries.Length;
                    continue;
                }
                int dash = category.IndexOf(" - ", StringComparison.Ordinal);
                string tabName = Say(language, "tab/" + category.Substring(dash + 3));
                attributes.Category = tabName == null ? category : category.Substring(0, dash + 3) + tabName;
                attributes.Order = 1000 - (at + i);
                if (group != null) attributes.DispName = (Say(language, "group/" + group) ?? group) + ": " + attributes.DispName;
                break;
            }

            if (Hidden.Contains(path)) attributes.Browsable = false;

            return cfg.Bind(section, key, value, new ConfigDescription(
                Say(language, "description/" + path) ?? description.Description,
                description.AcceptableValues,
                (description.Tags ?? Array.Empty<object>()).Append(attributes).ToArray()));
        }

        private string Say(string language, string id) {
            return Words?.Invoke(language, id);
        }

        // A settings key rendered as a label: "DisableSsr" -> "Disable SSR".
        private static string Spaced(string key) {
            var runs = new List<string>();
            var run = new StringBuilder();
            for (int i = 0; i < key.Length; i++) {
                char c = key[i];
                bool breaks = i > 0 && ((char.IsUpper(c) && !char.IsUpper(key[i - 1]))
                                        || (char.IsDigit(c) && !char.IsDigit(key[i - 1])));
                if (breaks) {
                    runs.Add(run.ToString());
                    run.Clear();
                }
                run.Append(c);
            }
            runs.Add(run.ToString());

            for (int i = 0; i < runs.Count; i++) {
                if (Acronyms.TryGetValue(runs[i], out var acronym)) runs[i] = acronym;
                else if (i > 0 && runs[i].Length > 1 && !runs[i].All(char.IsUpper))
                    runs[i] = char.ToLowerInvariant(runs[i][0]) + runs[i].Substring(1);
            }

            return string.Join(" ", runs);
        }
    }
}
