/*
 * Checks the water material overrides. On load the properties in Game.WaterProperties take the
 * preset, and water created later gets it after one frame, apart from smoothness. Switching off
 * puts back each material's own values, or the value the game last rewrote.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class WaterTests
    {
        private const string Stamp = "[General]\nDefaultsVersion = 5\n";

        private static float[] Values(Material water) => Game.WaterProperties.Select(water.GetFloat).ToArray();

        [Fact]
        public void Water_GetsThePreset_NewWaterAtOnce_AndItsOwnValuesBackWhenOff()
        {
            using var game = new Game(Stamp);
            foreach (string property in Game.WaterProperties) game.Water.SetFloat(property, 1f);
            game.Load();
            // Ordered as Game.WaterProperties, starting with tessellation at 16.
            float[] preset = { 16f, 0.2f, 0.05f, 0.2f, 350f, 350f, 1f, 0.8f };
            Assert.Equal(preset, Values(game.Water));

            Material late = game.AddWater();
            game.Frames();
            preset[6] = 0f; // smoothness is left to the material
            Assert.Equal(preset, Values(late));

            game.Set("Water", "Enabled", false);
            Assert.Equal(Enumerable.Repeat(1f, 8), Values(game.Water));
            // The late material goes back to the values it had before the plugin wrote to it.
            Assert.Equal(new[] { 4f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }, Values(late));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Water_AValueTheGameRewrote_IsTheOneLeftWhenOff(bool reappliedSince)
        {
            using var game = new Game(Stamp).Load();
            game.Water.SetFloat("_Tessellation", 7f);
            if (reappliedSince)
            {
                // After 51 frames the plugin has written 16 over the game's 7 again.
                game.Frames(51);
                Assert.Equal(16f, game.Water.GetFloat("_Tessellation"));
            }

            game.Set("Water", "Enabled", false);
            // Either way the game's 7 is what is left, while _Metallic returns to its own 0.
            Assert.Equal((7f, 0f), (game.Water.GetFloat("_Tessellation"), game.Water.GetFloat("_Metallic")));
        }
    }
}
