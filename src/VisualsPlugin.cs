using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimVisuals
{
    [BepInPlugin(Guid, Name, Version)]
    public class VisualsPlugin : BaseUnityPlugin
    {
        public const string Guid = "ru.renvitia.valheimvisuals";
        public const string Name = "Valheim Visuals";
        public const string Version = "1.4.2";

        private static string _preset = "Off";
        public static string Preset
        {
            get { return _preset; }
            set { if (_preset != value) { _preset = value; _dirty = true; } }
        }
        internal static ManualLogSource Log;
        internal static VisualsConfig Cfg;
        private static bool _dirty;
        private float _nextSweepAt;
        private float _nextCameraCheckAt;
        private Harmony _harmony;

        internal static void MarkDirty() { _dirty = true; }

        private void Awake()
        {
            Log = Logger;
            Cfg = new VisualsConfig(Config);
            _preset = "Physical";

            _harmony = new Harmony(Guid);
            try { _harmony.PatchAll(); }
            catch (System.Exception e) { Log.LogError("PatchAll failed — settings may be overwritten by the game: " + e.Message); }
            _dirty = true;
        }

        private void LateUpdate()
        {
            // Flipped for comparing - never saved. "Off" alone doesn't switch the mod off,
            // only its look.
            if (Cfg.PresetKey.Value.IsDown()) Compare();

            // Cameras come and go, so the post effects are re-asserted twice a second.
            if (Cfg.Enabled.Value && Time.realtimeSinceStartup >= _nextCameraCheckAt)
            {
                _nextCameraCheckAt = Time.realtimeSinceStartup + 0.5f;
                PostFx.Apply(Cfg.Compose(Presets.Get(_preset)));
            }

            // Every five seconds the settings the game may take back are reapplied and
            // trees that are gone are dropped. Materials and particles are skipped while
            // their Apply would only restore.
            if (Cfg.Enabled.Value && Time.realtimeSinceStartup >= _nextSweepAt)
            {
                _nextSweepAt = Time.realtimeSinceStartup + 5f;
                PresetValues v = ValheimWaterBridge.Yield(WeatherOverhaulBridge.Yield(Cfg.Compose(Presets.Get(_preset))));
                Reflections.Apply(v);
                LodTuning.Prune();
                Water.Apply(v);
                DepthOfFieldTuning.Apply(v);
                if (v.NormalBoostEnabled && v.NormalIntensity > 0f) Materials.Apply(v);
                if (v.ParticlesEnabled) Particles.Apply(v);
            }

            if (Cfg.Enabled.Value) Water.Track();

            if (!_dirty) return;
            _dirty = false;
            ApplyNow();
        }

        private void ApplyNow()
        {
            if (!Cfg.Enabled.Value)
            {
                RestoreAll();
                return;
            }

            // The weather and water mods take over what they also handle.
            PresetValues v = ValheimWaterBridge.Yield(WeatherOverhaulBridge.Yield(Cfg.Compose(Presets.Get(_preset))));

            Shadows.Apply(v);
            Surfaces.Apply(v);
            TerrainSnowSpeckle.Apply(v);
            RenderScaling.Apply(v);
            LodTuning.Apply(v);
            CasSharpen.Apply(v);
            PostFx.Apply(v);
            DepthOfFieldTuning.Apply(v);
            Vegetation.Apply(v);
            Reflections.Apply(v);
            Water.Apply(v);
            ContactShadows.Apply(v);
            CloudShadows.Apply(v);
            Caustics.Apply(v);
            Gtao.Apply(v);
            IndirectLight.Apply(v);
            Materials.Apply(v);
            Particles.Apply(v);
        }

        private static void RestoreAll()
        {
            Shadows.Restore();
            Surfaces.Restore();
            TerrainSnowSpeckle.Restore();
            RenderScaling.Restore();
            LodTuning.Restore();
            CasSharpen.Restore();
            PostFx.Restore();
            DepthOfFieldTuning.Restore();
            Vegetation.Restore();
            Reflections.Restore();
            Water.Restore();
            ContactShadows.Restore();
            CloudShadows.Restore();
            Caustics.Restore();
            Gtao.Restore();
            IndirectLight.Restore();
            Materials.Restore();
            Particles.Restore();
        }

        private void Compare()
        {
            // Step around the preset list rather than toggling Off, so the key compares the
            // look you're actually running to the game's own and back.
            int i = System.Array.IndexOf(Presets.Names, _preset);
            Preset = Presets.Names[(i + 1) % Presets.Names.Length];
            Log.LogInfo(_preset == "Off" ? "[visuals] comparing: the game's own look (press again for the mod's)" : "[visuals] comparing: the mod's look");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(Guid);
            RestoreAll();
            RenderScaling.Shutdown();
            CasSharpen.Shutdown();
            ContactShadows.Shutdown();
            CloudShadows.Shutdown();
            Caustics.Shutdown();
            Gtao.Shutdown();
            IndirectLight.Shutdown();
            ShaderBundle.Unload();
        }
    }

    // The game rewrites quality settings in bulk; let go of what it overwrote and apply
    // again.
    [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
    internal static class Patch_GraphicsSettingsManager_ApplyQualitySettings
    {
        private static void Postfix()
        {
            Shadows.OnGameWroteSettings();
            LodTuning.OnGameWroteSettings();
            VisualsPlugin.MarkDirty();
        }
    }
}
