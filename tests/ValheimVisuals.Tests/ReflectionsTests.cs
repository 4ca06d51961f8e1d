/*
 * Exercises the reflection-probe handling around the game's refresher and its two probes. Applied
 * settings raise the probe resolution to 512, set the interval and transition to 1, and turn
 * realtime probes on. They can also zero every reflection intensity and stop renders; switching
 * the feature off restores 128, 3 and intensity 1. With SmoothRefresh the plugin moves both game
 * probes far below the world and renders into probe 1 only. It cross-fades through one extra
 * custom probe and hands both probes back when the option goes off.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class ReflectionsTests
    {
        private const string Stamp = "[General]\nDefaultsVersion = 5\n";

        [Fact]
        public void Reflections_SetProbesAndRefresh_SuppressTheEnvironment_AndRestore()
        {
            using var game = new Game(Stamp + "[Reflections]\nSmoothRefresh = false\n");
            // Set before Load, so the later checks show the plugin turning realtime probes on and
            // then restoring false.
            QualitySettings.realtimeReflectionProbes = false;
            game.Load();
            ReflectionProbe p1 = game.Refresher.m_probe1, p2 = game.Refresher.m_probe2;
            Assert.Equal((512, 512), (p1.resolution, p2.resolution));
            Assert.Equal((1f, 1f), (game.Refresher.m_interval, game.Refresher.m_transitionDuration));
            Assert.True(QualitySettings.realtimeReflectionProbes);

            game.Set("Reflections", "DisableEnvironmentReflections", true);
            Assert.Equal((0f, 0f, 0f), (RenderSettings.reflectionIntensity, p1.intensity, p2.intensity));
            // With environment reflections disabled, neither game probe renders, even through the
            // game's own UpdateReflection and 40 frames.
            int renders = p1.renderCount + p2.renderCount;
            game.Refresher.UpdateReflection();
            game.Frames(40);
            Assert.Equal(renders, p1.renderCount + p2.renderCount);

            game.Set("Reflections", "Enabled", false);
            Assert.Equal((128, 128), (p1.resolution, p2.resolution));
            Assert.Equal((3f, 3f), (game.Refresher.m_interval, game.Refresher.m_transitionDuration));
            Assert.Equal((1f, 1f, 1f), (RenderSettings.reflectionIntensity, p1.intensity, p2.intensity));
            Assert.False(QualitySettings.realtimeReflectionProbes);
            game.Refresher.UpdateReflection();
            Assert.Equal(renders + 1, p1.renderCount + p2.renderCount);
        }

        [Fact]
        public void SmoothRefresh_TakesOverTheProbes_CrossFades_AndHandsThemBack()
        {
            using var game = new Game(Stamp);
            // Called before Load, so probe 2 is the one the game last rendered; the takeover must
            // leave it untouched.
            game.Refresher.UpdateReflection(); // the game shows probe 2
            game.Load();
            ReflectionProbe p1 = game.Refresher.m_probe1, p2 = game.Refresher.m_probe2;
            int rendered1 = p1.renderCount, rendered2 = p2.renderCount;

            game.Frames(30);
            ReflectionProbe display = Assert.Single(game.Refresher.GetComponentsInChildren<ReflectionProbe>(true));
            Assert.Equal(ReflectionProbeMode.Custom, display.mode);
            Assert.Equal((new Vector3(0f, -100000f, 0f), new Vector3(0f, -100000f, 0f)), (p1.center, p2.center));
            // During takeover probe 1 alone renders, two or three times in 30 frames. The blend
            // list shows a partial fade into its texture, and the last blend targets the display
            // probe's custom texture.
            Assert.InRange(p1.renderCount - rendered1, 2, 3);
            Assert.Equal(rendered2, p2.renderCount);
            Assert.Contains(ReflectionProbe.blends, b => b.blend > 0f && b.blend < 1f && b.dst == p1.texture);
            Assert.Same(display.customBakedTexture, ReflectionProbe.blends[^1].target);

            game.Set("Reflections", "SmoothRefresh", false);
            // Turning SmoothRefresh off destroys the display probe and puts both game probes back
            // at zero offset.
            Assert.Empty(game.Refresher.GetComponentsInChildren<ReflectionProbe>(true));
            Assert.Equal((Vector3.zero, Vector3.zero), (p1.center, p2.center));
            rendered1 = p1.renderCount;
            game.Refresher.UpdateReflection(); // the game goes on from the probe rendered last
            Assert.Equal((rendered1, rendered2 + 1), (p1.renderCount, p2.renderCount));
        }

        [Fact]
        public void GameRefresh_WhileTakenOver_RendersAtOnceWithoutACrossFade()
        {
            using var game = new Game(Stamp).Load();
            game.Frames(5);
            ReflectionProbe p1 = game.Refresher.m_probe1, p2 = game.Refresher.m_probe2;
            int rendered1 = p1.renderCount, rendered2 = p2.renderCount;

            game.Refresher.UpdateReflection();
            game.Frames(2);
            // A game refresh during takeover renders probe 1 once, and the latest blend jumps
            // straight to 1.
            Assert.Equal((rendered1 + 1, rendered2), (p1.renderCount, p2.renderCount));
            Assert.Equal(1f, ReflectionProbe.blends[^1].blend);
        }
    }
}
