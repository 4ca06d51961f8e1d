/*
 * Checks the configuration-manager metadata on each BepInEx config entry: tab category, display
 * order counting down from 1000 through a tab, display name and browsability. Names, tabs, groups
 * and descriptions come from English text, or from SettingsRussian lookups keyed as
 * prefix/section/key when the game language is Russian. The same text is written as comments into
 * the config file.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class SettingsLayoutTests
    {
        /// <summary>
        /// Each entry must carry exactly one attributes tag; Single fails otherwise.
        /// </summary>
        private static ConfigurationManagerAttributes Tag(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();

        [Fact]
        public void Layout_EachEntryCarriesItsTabOrderAndName_InEnglish()
        {
            using var game = new Game().Load();

            var distance = Tag(VisualsPlugin.Cfg.Shadows.Distance);
            Assert.Equal(("02 - Shadows", 999, "Distance"), (distance.Category, distance.Order, distance.DispName));
            // Browsable is left null for ordinary entries; only hidden ones set it.
            Assert.Null(distance.Browsable);
            Assert.Equal("Contact shadows: Enabled", Tag(VisualsPlugin.Cfg.ContactShadows.Enabled).DispName);
            Assert.Contains("## How far shadows are drawn, in metres.", File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void Layout_OrderCountsThroughTheTab_HiddenAndUnlistedEntries_KeysAsWords()
        {
            using var game = new Game().Load();
            var cfg = VisualsPlugin.Cfg;

            Assert.Equal(1000, Tag(cfg.Shadows.Enabled).Order);
            // Order keeps counting down across groups in a tab, so contact shadows come straight
            // after grass shadow distance.
            Assert.Equal(982, Tag(cfg.Shadows.GrassShadowDistance).Order);
            Assert.Equal(981, Tag(cfg.ContactShadows.Enabled).Order);
            Assert.Equal("Compare key", Tag(cfg.PresetKey).DispName);
            Assert.Equal("Cascade split 1", Tag(cfg.Shadows.CascadeSplit1).DispName);

            // Disable SSR sits in the Light tab with its group prefix but is hidden.
            var disableSsr = Tag(cfg.PostFx.DisableSsr);
            Assert.Equal(("03 - Light", "Screen-space reflections: Disable SSR", false),
                (disableSsr.Category, disableSsr.DispName, disableSsr.Browsable));
            // Binding the stamp again returns the existing entry: it has no tab and no order, and
            // it is hidden.
            var stamp = Tag(game.Cfg().Bind("General", "DefaultsVersion", 0));
            Assert.Equal((null, null, "Defaults version", false), (stamp.Category, stamp.Order, stamp.DispName, stamp.Browsable));
        }

        [Fact]
        public void Layout_InARussianGame_TakesNamesTabsGroupsAndDescriptionsFromSettingsRussian()
        {
            // The language is global, so finally sets English back for the other tests.
            Localization.instance.SetLanguage("Russian");
            try
            {
                using var game = new Game().Load();

                var distance = VisualsPlugin.Cfg.Shadows.Distance;
                Assert.Equal(("02 - Тени", "Дальность"), (Tag(distance).Category, Tag(distance).DispName));
                Assert.Equal(SettingsRussian.Words("Russian", "description/Shadows/Distance"), distance.Description.Description);
                Assert.Equal("Контактные тени: Включено", Tag(VisualsPlugin.Cfg.ContactShadows.Enabled).DispName);
                Assert.Contains("## Как далеко рисуются тени", File.ReadAllText(game.ConfigPath));
            }
            finally
            {
                Localization.instance.SetLanguage("English");
            }
        }

        [Fact]
        public void Words_PrefixBeforeTheFirstSlashPicksTheTable_AnythingElseIsNull()
        {
            Assert.Equal("Дальность", SettingsRussian.Words("Russian", "title/Shadows/Distance"));
            Assert.StartsWith("Как далеко", SettingsRussian.Words("Russian", "description/Shadows/Distance"));
            Assert.Equal("Тени", SettingsRussian.Words("Russian", "tab/Shadows"));
            // Only the title, description and tab prefixes are known; a key with no prefix, an
            // unknown key or tab, or a language other than Russian gives null.
            Assert.Null(SettingsRussian.Words("Russian", "Shadows"));
            Assert.Null(SettingsRussian.Words("Russian", "title/Shadows/Nothing"));
            Assert.Null(SettingsRussian.Words("Russian", "tab/Audio"));
            Assert.Null(SettingsRussian.Words("English", "tab/Shadows"));
        }
    }
}
