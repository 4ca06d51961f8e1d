/*
 * Tests that the plugin can put the scene back to the game's own look and then apply its own
 * again, through the master switch, the compare key and shutdown. AssertGameLook and AssertModLook
 * check each look. The last test traces OwnedSetting's rule for when Restore writes back. Stamp
 * marks the config at defaults version 5, so no rung moves a value.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class LifecycleTests
    {
        private const string Stamp = "[General]\nDefaultsVersion = 5\n";

        /// <summary>
        /// Counts buffers over every camera event and every light event; 0 means neither the camera
        /// nor the sun carries a plugin pass.
        /// </summary>
        private static int Buffers(Game game) =>
            Enum.GetValues<CameraEvent>().Sum(e => game.Camera.GetCommandBuffers(e).Length)
            + Enum.GetValues<LightEvent>().Sum(e => game.Sun.GetCommandBuffers(e).Length);

        private static PostProcessingProfile Shown(Game game) => game.Camera.GetComponent<PostProcessingBehaviour>().profile;

        /// <summary>The world as the game set it up: no pass, the game's profile, shadows and water.</summary>
        private static void AssertGameLook(Game game)
        {
            Assert.Equal(0, Buffers(game));
            Assert.Same(game.Profile, Shown(game));
            // The game's quality 2 gives ShadowDistances[2] = 150 and (ShadowResolution)2 = High.
            Assert.Equal((150f, ShadowResolution.High), (QualitySettings.shadowDistance, QualitySettings.shadowResolution));
            Assert.Equal(4f, game.Water.GetFloat("_Tessellation"));
        }

        private static void AssertModLook(Game game)
        {
            Assert.NotEqual(0, Buffers(game));
            // The mod shows a profile of its own, with 300 and VeryHigh shadows and tessellation
            // 16.
            Assert.NotSame(game.Profile, Shown(game));
            Assert.Equal((300f, ShadowResolution.VeryHigh), (QualitySettings.shadowDistance, QualitySettings.shadowResolution));
            Assert.Equal(16f, game.Water.GetFloat("_Tessellation"));
        }

        [Fact]
        public void MasterSwitch_OffRestoresEverything_OnAppliesItAgain()
        {
            using var game = new Game(Stamp).Load();

            game.Set("General", "Enabled", false);
            AssertGameLook(game);

            game.Set("General", "Enabled", true);
            AssertModLook(game);
        }

        [Fact]
        public void CompareKey_StepsToTheGamesLookAndBack_WithoutTouchingTheConfig()
        {
            using var game = new Game(Stamp).Load();
            string config = File.ReadAllText(game.ConfigPath);

            // Each press of the right arrow toggles between the two looks.
            Input.Press(KeyCode.RightArrow);
            game.Frames();
            AssertGameLook(game);
            Assert.Contains("comparing: the game's own look", game.Log);

            Input.Press(KeyCode.RightArrow);
            game.Frames();
            AssertModLook(game);
            Assert.Contains("comparing: the mod's look", game.Log);
            // Comparing leaves the config file unchanged, byte for byte.
            Assert.Equal(config, File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void Shutdown_RemovesPatches_RestoresEveryModule_ReleasesPassesAndTheBundle()
        {
            using var game = new Game(Stamp).Load();
            Assert.True(Harmony.HasAnyPatches(VisualsPlugin.Guid));
            Assert.NotEmpty(Resources.FindObjectsOfTypeAll<AssetBundle>());

            // The assertions follow with no frame in between, so shutdown alone has to undo
            // everything.
            UnityEngine.Object.Destroy(game.Plugin.gameObject);

            Assert.False(Harmony.HasAnyPatches(VisualsPlugin.Guid));
            AssertGameLook(game);
            // 1 is the bump scale the harness gave the rock.
            Assert.Equal(1f, game.Rock.GetFloat("_BumpScale"));
            Assert.Empty(Resources.FindObjectsOfTypeAll<AssetBundle>());
        }

        [Fact]
        public void OwnedSetting_RestoresOnlyWhileItOwnsTheValue()
        {
            int world = 1;
            // The getter and setter work on a local int, so each step of the trace reads directly.
            var setting = new OwnedSetting<int>(() => world, v => world = v);

            setting.Apply(true, 5);
            // Disowning through Apply(false, ...) restores the 1 read before the first write.
            setting.Apply(false, 5);
            Assert.Equal(1, world);

            setting.Apply(true, 5);
            world = 7; // the game rewrote it: what it wrote is the value to go back to
            // Seeing 7 where it wrote 5, the setting takes 7 as the value to restore, then writes
            // 6.
            setting.Apply(true, 6);
            setting.Restore();
            Assert.Equal(7, world);

            setting.Apply(true, 5);
            world = 9; // rewritten after the last Apply: the game's to keep
            setting.Restore();
            Assert.Equal(9, world);

            setting.Apply(true, 5);
            // After Disown, Restore writes nothing and the 5 stays.
            setting.Disown();
            setting.Restore();
            Assert.Equal(5, world);
        }
    }
}
