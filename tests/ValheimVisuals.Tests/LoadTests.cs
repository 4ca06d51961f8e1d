/*
 * Loads the plugin into a fresh simulated game that has no config file. It then checks what the
 * first load produces: the written config file with every section header, the Harmony postfix on
 * the game's quality-settings method, and the shadow and water values pushed into Unity.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_WritesConfigInstallsPatchesAndAppliesPhysical()
        {
            using var game = new Game().Load();

            string file = File.ReadAllText(game.ConfigPath);
            foreach (string section in new[] { "General", "Keys", "Shadows", "Surfaces", "PostFx", "DoF", "Vegetation", "Reflections",
                         "Materials", "Water", "ContactShadows", "Caustics", "CloudShadows", "IndirectLight", "Particles", "Rendering" })
                Assert.Contains("[" + section + "]", file);
            Assert.Contains("DefaultsVersion = 5", file);
            Assert.Contains("Distance = 300", file);
            // A file written from scratch already carries the current stamp, so the defaults
            // upgrade must not run.
            Assert.DoesNotContain("new defaults taken", game.Log); // a new file is already at them

            Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(typeof(GraphicsSettingsManager).GetMethod("ApplyQualitySettings")).Postfixes);
            Assert.Equal(300f, QualitySettings.shadowDistance);
            Assert.Equal(ShadowResolution.VeryHigh, QualitySettings.shadowResolution);
            Assert.Equal(16f, game.Water.GetFloat("_Tessellation"));
        }
    }
}
