/*
 * Tests of what the plugin does to its config file on load and how its switches combine with
 * presets. The defaults ladder has rungs up to 5. On load every rung not yet taken moves a value
 * only if it still holds that rung's old default, then the file is stamped DefaultsVersion 5.
 * Legacy keys and the Preset key are removed, and a legacy AntialiasingDefaults value seeds the
 * starting rung. Each test writes a config, loads a Game, and reads back the saved file through
 * Saved or checks the QualitySettings the plugin applied.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class ConfigTests
    {
        /// <summary>The value saved under [section] key, or null when the file has no such line.</summary>
        private static string Saved(Game game, string section, string key)
        {
            // Holds the section of the latest header line with its brackets trimmed. A key only
            // matches as "key = " at the start of a line, so "Strength = 0.3" under
            // [ContactShadows] yields "0.3", and the same key under another section is skipped.
            string at = null;
            foreach (string line in File.ReadAllLines(game.ConfigPath))
            {
                if (line.StartsWith("[")) at = line.Trim('[', ']');
                else if (at == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
            }
            return null;
        }

        [Fact]
        public void OlderFile_TakesTheLaterRungs_AndLosesItsRetiredSettings()
        {
            using var game = new Game("[General]\nPreset = Off\n[PostFx]\nAntialiasingDefaults = 2\nScreenSpaceReflections = true\n" +
                                      "[ContactShadows]\nStrength = 0.8\n[Water]\nRefractionScale = 0.25\n[Gtao]\nRadius = 2\n").Load();

            // Preset = Off becomes Enabled = false, leaving the game's shadow distance: quality 2
            // maps to 150 in GraphicsSettingsManager.
            Assert.Equal("false", Saved(game, "General", "Enabled"));
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.Equal("0.3", Saved(game, "ContactShadows", "Strength"));
            // Refraction scale's old default is 0.3 (see the rung cases below); this file holds
            // 0.25, so the value stays and the log line names no water.
            Assert.Equal("0.25", Saved(game, "Water", "RefractionScale"));
            Assert.Equal("false", Saved(game, "PostFx", "SsrEnabled"));
            Assert.Equal("5", Saved(game, "General", "DefaultsVersion"));
            string file = File.ReadAllText(game.ConfigPath);
            // The retired keys and the whole [Gtao] section are gone from the saved file.
            foreach (string gone in new[] { "Preset =", "AntialiasingDefaults", "ScreenSpaceReflections", "[Gtao]" })
                Assert.DoesNotContain(gone, file);
            // Exactly one log line reports the moved defaults.
            string moved = Assert.Single(game.Log.Split('\n'), l => l.Contains("new defaults taken"));
            Assert.Contains("contact shadow strength 0.2,", moved);
            Assert.Contains("contact shadow strength 0.3", moved);
            Assert.DoesNotContain("water", moved);
        }

        [Theory]
        // Rung 2: a TAA override still at its old default goes back to the game; one set by hand stays.
        [InlineData("[General]\nDefaultsVersion = 1\n[PostFx]\nUseTaaSharpen = true\nTaaSharpen = 0.6\nUseTaaMotionBlending = true\nTaaMotionBlending = 0.5",
            "PostFx/UseTaaSharpen=false PostFx/UseTaaMotionBlending=true")]
        [InlineData("[General]\nDefaultsVersion = 2\n[Water]\nRefractionScale = 0.3\n[ContactShadows]\nStrength = 0.5",
            "Water/RefractionScale=0.2 ContactShadows/Strength=0.5")]
        [InlineData("[General]\nDefaultsVersion = 3\n[ContactShadows]\nLength = 0.35\nThickness = 0.3",
            "ContactShadows/Length=0.15 ContactShadows/Thickness=0.3")]
        [InlineData("[General]\nDefaultsVersion = 4\n[Shadows]\nGrassShadows = false\n[PostFx]\nAmbientOcclusion = true",
            "Shadows/GrassShadows=true PostFx/AmbientOcclusion=false")]
        // A file that took every rung takes none again.
        [InlineData("[General]\nDefaultsVersion = 5\n[ContactShadows]\nStrength = 0.8\n[Shadows]\nGrassShadows = false",
            "ContactShadows/Strength=0.8 Shadows/GrassShadows=false")]
        // The legacy marker seeds the rung: 3 skips rung 3, rung 4 still runs.
        [InlineData("[PostFx]\nAntialiasingDefaults = 3\n[Water]\nRefractionScale = 0.3\n[ContactShadows]\nLength = 0.35",
            "Water/RefractionScale=0.3 ContactShadows/Length=0.15")]
        public void Ladder_MovesOnlyValuesAtTheOldDefaultOfRungsNotYetTaken(string config, string expected)
        {
            using var game = new Game(config).Load();

            // "PostFx/UseTaaSharpen=false" splits on '/' and '=' into section, key and expected
            // value.
            foreach (string[] pair in expected.Split(' ').Select(p => p.Split('/', '=')))
                Assert.Equal(pair[2], Saved(game, pair[0], pair[1]));
            // Whatever rung a file starts at, it ends stamped at 5 with no legacy marker left.
            Assert.Equal("5", Saved(game, "General", "DefaultsVersion"));
            Assert.Null(Saved(game, "PostFx", "AntialiasingDefaults"));
        }

        [Fact]
        public void RetiredPreset_OtherThanOff_LeavesTheFileAndTheModOn()
        {
            // Any retired preset other than Off is dropped without touching Enabled.
            using var game = new Game("[General]\nPreset = Physical\nDefaultsVersion = 5\n").Load();

            Assert.Null(Saved(game, "General", "Preset"));
            Assert.Equal("true", Saved(game, "General", "Enabled"));
            // 300 is the mod's shadow distance, against the game's 150.
            Assert.Equal(300f, QualitySettings.shadowDistance);
        }

        [Fact]
        public void Compose_ASwitchOnlyTakesAway_AndBringsBackWhatItTook()
        {
            using var game = new Game("[General]\nDefaultsVersion = 5\n").Load();
            // The Off preset composes with shadows off.
            Assert.False(VisualsPlugin.Cfg.Compose(Presets.Get("Off")).ShadowsEnabled);

            game.Set("Shadows", "Enabled", false);
            // With the switch off the game's 150 is back, while Presets.Physical still has shadows
            // on, so the switch changes the composed result and not the preset.
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.True(Presets.Physical.ShadowsEnabled);

            game.Set("Shadows", "Enabled", true);
            Assert.Equal(300f, QualitySettings.shadowDistance);
        }
    }
}
