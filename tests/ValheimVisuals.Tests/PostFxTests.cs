/*
 * Checks how post-processing settings reach the camera. On load the camera shows a renamed clone
 * of the game's profile, which carries the configured TAA, ambient occlusion, reflection and
 * vignette values, while the game keeps editing its own original. When the game reapplies its
 * options, the original is shown until the next frame, and then the clone returns. Turning PostFx
 * off leaves the original in place with default TAA settings. A profile installed by another
 * system is left alone until a PostFx setting changes, and from then on that profile is the one
 * cloned.
 */
using System.Text.RegularExpressions;
using UnityEngine.PostProcessing;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class PostFxTests
    {
        /// <summary>
        /// Marks the config as already at DefaultsVersion 5, the value a newly written file
        /// carries.
        /// </summary>
        private const string Stamp = "[General]\nDefaultsVersion = 5\n";

        /// <summary>
        /// The profile the camera renders with at this moment, which may be the game's original or
        /// the plugin's clone.
        /// </summary>
        private static PostProcessingProfile Shown(Game game) => game.Camera.GetComponent<PostProcessingBehaviour>().profile;

        [Fact]
        public void PostFx_ClonesTheProfile_LetsTheGameEditTheOriginal_AndGivesItBack()
        {
            using var game = new Game(Stamp + "[PostFx]\nUseTaaSharpen = true\nTaaSharpen = 0.4\nUseTaaMotionBlending = true\n" +
                                      "TaaMotionBlending = 0.5\nUseTaaSpread = true\nTaaSpread = 0.6\nVignette = On\nSsrEnabled = true\nAmbientOcclusion = true\n").Load();

            PostProcessingProfile clone = Shown(game);
            // The clone is a separate object, so edits to it never reach the game's profile.
            Assert.NotSame(game.Profile, clone);
            Assert.Equal("Game profile (ValheimVisuals)", clone.name);
            Assert.Equal(AntialiasingModel.Method.Taa, clone.antialiasing.settings.method);
            AntialiasingModel.TaaSettings taa = clone.antialiasing.settings.taaSettings;
            Assert.Equal((0.4f, 0.5f, 0.6f), (taa.sharpen, taa.motionBlending, taa.jitterSpread));
            Assert.True(clone.antialiasing.enabled && clone.ambientOcclusion.enabled && clone.screenSpaceReflection.enabled && clone.vignette.enabled);
            Assert.Equal((0.1f, AmbientOcclusionModel.SampleCount.Medium), (clone.ambientOcclusion.settings.intensity, clone.ambientOcclusion.settings.sampleCount));
            Assert.Equal(0.45f, clone.vignette.settings.intensity);

            game.Set("PostFx", "Antialiasing", AaMethod.Fxaa);
            Assert.Equal(AntialiasingModel.Method.Fxaa, Shown(game).antialiasing.settings.method);

            // The game writes its options onto its own profile; the clone is back the next frame.
            game.Effects.ApplySettings();
            // Right after the game's own options pass the original is on the camera again, with
            // the game's antialiasing and AO switched on.
            Assert.Same(game.Profile, Shown(game));
            Assert.True(game.Profile.antialiasing.enabled && game.Profile.ambientOcclusion.enabled);
            game.Frames();
            Assert.Equal("Game profile (ValheimVisuals)", Shown(game).name);
            Assert.Equal(AntialiasingModel.Method.Fxaa, Shown(game).antialiasing.settings.method);

            game.Set("PostFx", "Enabled", false);
            Assert.Same(game.Profile, Shown(game));
            // Equal to a fresh TaaSettings with only stationaryBlending set, so every other TAA
            // field is back at its default once the plugin lets go.
            Assert.Equal(new AntialiasingModel.TaaSettings { stationaryBlending = 0.95f }, game.Profile.antialiasing.settings.taaSettings);
            Assert.False(game.Profile.vignette.enabled || game.Profile.screenSpaceReflection.enabled);
        }

        [Fact]
        public void TaaStationaryBlending_FollowsTheConfig_OnTheCloneOnly()
        {
            using var game = new Game(Stamp + "[PostFx]\nUseTaaStationaryBlending = true\nTaaStationaryBlending = 0.99\n").Load();
            Assert.Equal(0.99f, Shown(game).antialiasing.settings.taaSettings.stationaryBlending);

            game.Set("PostFx", "TaaStationaryBlending", 0.85f);
            Assert.Equal(0.85f, Shown(game).antialiasing.settings.taaSettings.stationaryBlending);

            game.Set("PostFx", "UseTaaStationaryBlending", false);
            // With the override off the clone stays on the camera but holds the game's 0.95, the
            // same value the original has.
            Assert.NotSame(game.Profile, Shown(game));
            Assert.Equal(0.95f, Shown(game).antialiasing.settings.taaSettings.stationaryBlending);
            Assert.Equal(0.95f, game.Profile.antialiasing.settings.taaSettings.stationaryBlending);
        }

        [Fact]
        public void AnotherSystemsProfile_IsLeftAlone_LoggedOnce_UntilThePostFxSettingsChange()
        {
            using var game = new Game(Stamp).Load();
            var other = new PostProcessingProfile { name = "Other" };
            game.Camera.GetComponent<PostProcessingBehaviour>().profile = other;

            // Sixty frames with the foreign profile must leave exactly one log line, not one line
            // per frame.
            game.Frames(60);
            Assert.Same(other, Shown(game));
            Assert.Single(Regex.Matches(game.Log, "Another system replaced the profile"));

            game.Set("PostFx", "Vignette", EffectOverride.On);
            // A PostFx change makes the plugin clone the foreign profile under a suffixed name and
            // edit only that clone, so the other system's object stays unchanged.
            Assert.Equal("Other (ValheimVisuals)", Shown(game).name);
            Assert.True(Shown(game).vignette.enabled);
            Assert.False(other.vignette.enabled);
        }
    }
}
