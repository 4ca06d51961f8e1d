using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimVisuals.Tests
{
    /// <summary>
    /// The bridges look for the other mods once per process, so each test starts them afresh, and a mod
    /// stand-in is loaded into a context of its own that is unloaded again after the test.
    /// </summary>
    public sealed class BridgeTests : IDisposable
    {
        /// <summary>
        /// DefaultsVersion 5 means no defaults rung runs on load, so values stay as written.
        /// Environment reflections are disabled, which is why reflectionIntensity reads 0 whenever
        /// the plugin holds the probes.
        /// </summary>
        private const string Config = "[General]\nDefaultsVersion = 5\n[CloudShadows]\nEnabled = true\n" +
                                      "[Reflections]\nDisableEnvironmentReflections = true\n";

        /// <summary>
        /// Stays null in a test that loads no mod; Dispose checks for that before unloading.
        /// </summary>
        private AssemblyLoadContext _mods;

        public BridgeTests() => Forget();

        private static void Forget()
        {
            // Each non-public static field of both bridges goes back to its type's default: a new
            // default value for value types (false, 0) and null for references.
            foreach (Type bridge in new[] { typeof(ValheimWaterBridge), typeof(WeatherOverhaulBridge) })
            {
                foreach (FieldInfo f in bridge.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                    f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Type Mod(string name, string type)
        {
            // The true argument makes the context collectible, so Dispose can unload it. The DLL
            // is looked up beside the test assembly under the mod's name, for example
            // ValheimWater.dll.
            _mods = new AssemblyLoadContext(name, true);
            return _mods.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name + ".dll")).GetType(type);
        }

        private static void Say(Type mod, string property, bool value) => mod.GetProperty(property).SetValue(null, value);

        /// <summary>
        /// True while the sun carries an AfterScreenspaceMask buffer whose name ends in "cloud
        /// shadows", that is, while the plugin's cloud shadow pass is installed.
        /// </summary>
        private static bool CloudShadowsOn(Game game) =>
            game.Sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask).Any(b => b.name.EndsWith("cloud shadows"));

        public void Dispose()
        {
            // Forget runs before Unload, so no bridge static still points into the mod assembly;
            // such a reference would keep the context alive.
            Forget();
            if (_mods == null) return;
            // The weak reference shows when the context has been collected. The loop runs at most
            // 20 collect-and-finalize rounds and stops early once the context is gone.
            var unloaded = new WeakReference(_mods);
            _mods.Unload();
            _mods = null;
            for (int i = 0; unloaded.IsAlive && i < 20; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        [Fact]
        public void ValheimWater_DrawingTheWater_StandsTheWaterDownAtOnce_AndBack()
        {
            Type mod = Mod("ValheimWater", "ValheimWater.WaterOwnership");
            using var game = new Game(Config).Load();
            Assert.Contains("ValheimWater found", game.Log);
            // 16 is the plugin's value; AddWater gave the material the game's 4.
            Assert.Equal(16f, game.Water.GetFloat("_Tessellation"));

            Say(mod, "Surface", true);
            game.Frames();
            // One frame after the claim the water already shows the game's 4 again.
            Assert.Equal(4f, game.Water.GetFloat("_Tessellation"));
            game.Frames(60);
            // Sixty more frames still hold just one takeover message, so the bridge does not log
            // it again each frame.
            Assert.Single(Regex.Matches(game.Log, "ValheimWater draws the water"));
            // Cloud shadows are not part of the water claim and stay installed.
            Assert.True(CloudShadowsOn(game));

            Say(mod, "Surface", false);
            game.Frames();
            Assert.Equal(16f, game.Water.GetFloat("_Tessellation"));
            Assert.Contains("ValheimWater no longer draws the water", game.Log);
        }

        [Fact]
        public void WeatherOverhaul_OwningCloudsAndProbes_StandsThoseDownAtOnce_AndBack()
        {
            Type mod = Mod("WeatherOverhaul", "WeatherOverhaul.WeatherOwnership");
            using var game = new Game(Config).Load();
            Assert.Contains("WeatherOverhaul found", game.Log);
            Assert.True(CloudShadowsOn(game));
            Assert.Equal(0f, RenderSettings.reflectionIntensity);

            Say(mod, "Clouds", true);
            game.Frames();
            Assert.False(CloudShadowsOn(game));
            // Claiming the clouds leaves reflections alone: they stay at 0 until the probes are
            // claimed.
            Assert.Equal(0f, RenderSettings.reflectionIntensity);

            Say(mod, "ReflectionProbes", true);
            game.Frames();
            // Once WeatherOverhaul owns the probes, both the global intensity and the first
            // probe's intensity are back at 1.
            Assert.Equal((1f, 1f), (RenderSettings.reflectionIntensity, game.Refresher.m_probe1.intensity));
            Assert.Contains("WeatherOverhaul draws the clouds", game.Log);
            Assert.Contains("WeatherOverhaul owns the reflection probes", game.Log);

            Say(mod, "Clouds", false);
            Say(mod, "ReflectionProbes", false);
            game.Frames();
            Assert.True(CloudShadowsOn(game));
            // After both releases the plugin takes the probes back, and both intensities return to
            // 0.
            Assert.Equal((0f, 0f), (RenderSettings.reflectionIntensity, game.Refresher.m_probe1.intensity));
            Assert.Contains("WeatherOverhaul no longer draws the clouds", game.Log);
            Assert.Contains("WeatherOverhaul no longer owns the reflection probes", game.Log);
        }

        [Fact]
        public void WithoutTheMods_BothBridgesStayDormant()
        {
            // Fails if a mod assembly is still loaded, for instance from an earlier test whose
            // context did not unload.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name is "ValheimWater" or "WeatherOverhaul");
            using var game = new Game(Config).Load();
            // With neither mod present no bridge writes to the log, and the plugin's values stay:
            // tessellation 16, cloud shadows on, reflections 0.
            Assert.DoesNotContain("ValheimWater", game.Log);
            Assert.DoesNotContain("WeatherOverhaul", game.Log);
            Assert.Equal(16f, game.Water.GetFloat("_Tessellation"));
            Assert.True(CloudShadowsOn(game));
            Assert.Equal(0f, RenderSettings.reflectionIntensity);
        }
    }
}
