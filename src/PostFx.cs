using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace ValheimVisuals
{
    /// <summary>
    /// PostProcessing-stack adjustments for the camera (TAA sharpen/blend/spread, ambient occlusion,
    /// SSR, vignette). The module works on a per-camera clone of the assigned profile, so the shared
    /// profile asset is never edited, and reverts to the original when the feature is disabled.
    /// </summary>
    internal static class PostFx
    {
        private static PostProcessingProfile _original;
        private static PostProcessingProfile _clone;
        private static PostProcessingBehaviour _behaviour;
        private static string _appliedKey;
        private static PostProcessingBehaviour _yieldedBehaviour;

        public static void Apply(PresetValues v)
        {
            if (!v.PostFxEnabled) { Restore(); _appliedKey = null; _yieldedBehaviour = null; return; }
            // Reclone when the values change; a replaced behaviour is handled by EnsureClone.
            string key = $"{v.AaMode}|{CasSharpen.ReplacesTaaSharpen(v)}|{v.UseTaaSharpen}:{v.TaaSharpen}|{v.UseTaaMotionBlending}:{v.TaaMotionBlending}|{v.UseTaaStationaryBlending}:{v.TaaStationaryBlending}|" +
                         $"{v.UseTaaSpread}:{v.TaaSpread}|{v.Vignette}:{v.VignetteIntensity}:{v.VignetteSmoothness}:{v.VignetteRoundness}|{v.DisableSsr}|" +
                         $"{v.Ao}|{v.UseAoIntensity}:{v.AoIntensity}|{v.UseAoRadius}:{v.AoRadius}|" +
                         $"{v.AoEvenFar}|{v.UseAoIntensityFar}:{v.AoIntensityFar}|{v.UseAoFarDistance}:{v.AoFarDistance}|" +
                         $"{v.UseAoSampleCount}:{v.AoSampleCount}|{v.UseAoDownsampling}:{v.AoDownsampling}|" +
                         $"{v.UseAoHighPrecision}:{v.AoHighPrecision}|{v.UseAoAmbientOnly}:{v.AoAmbientOnly}|{v.UseAoForwardCompatibility}:{v.AoForwardCompatibility}|{v.ForceAoOff}|" +
                         $"{v.Ssr}:{v.SsrIntensity}:{v.SsrResolution}:{v.SsrIterationCount}:{v.SsrMaxDistance}";
            if (_appliedKey != null && _appliedKey != key) { Restore(); _yieldedBehaviour = null; }
            _appliedKey = key;
            if (!EnsureClone()) return;

            ApplyAntialiasing(v);
            ApplyAmbientOcclusion(v);
            ApplyReflections(v);
            ApplyVignette(v);
        }

        /// <summary>
        /// Assigns a per-camera clone of the profile (so the shared profile asset is never edited).
        /// Uses the camera's existing PostProcessingBehaviour and never adds one. False while no
        /// camera, behaviour or profile exists (retry later).
        /// </summary>
        private static bool EnsureClone()
        {
            if (WorldCamera.Effects == null) { Restore(); return false; }
            var current = AccessTools.Field(typeof(CameraEffects), "m_postProcessing")?.GetValue(WorldCamera.Effects) as PostProcessingBehaviour;
            if (_clone != null && current != null && _behaviour == current)
            {
                if (_behaviour.profile == _clone) return true;
                Restore();
                return false;
            }
            if (_clone != null) Restore();  // camera replaced or the clone got dropped
            // Another system took ownership of the same behaviour after a loading-screen swap.
            // Do not stamp ourselves back over it every frame/Start; wait for settings to change or
            // for the camera to provide a different behaviour before asserting the clone again.
            if (current != null && current == _yieldedBehaviour) return false;
            _behaviour = current;
            if (_behaviour == null) { VisualsPlugin.Log.LogWarning("[postfx] CameraEffects has no PostProcessingBehaviour — module disabled"); return false; }
            if (_behaviour.profile == null) { VisualsPlugin.Log.LogWarning("[postfx] behaviour has no profile yet — will retry"); return false; }
            _original = _behaviour.profile;
            _clone = Object.Instantiate(_original);
            _clone.name = _original.name + " (ValheimVisuals)";
            _behaviour.profile = _clone;
            return true;
        }

        private static void ApplyAntialiasing(PresetValues v)
        {
            if (v.AaMode == AaMethod.Vanilla) return;
            var aa = _clone.antialiasing.settings;
            if (v.AaMode == AaMethod.Fxaa)
            {
                aa.method = AntialiasingModel.Method.Fxaa;
                _clone.antialiasing.settings = aa;
                _clone.antialiasing.enabled = true;
                return;
            }
            aa.method = AntialiasingModel.Method.Taa;
            if (CasSharpen.ReplacesTaaSharpen(v)) aa.taaSettings.sharpen = 0f; // CAS replaces the built-in sharpen
            else if (v.UseTaaSharpen) aa.taaSettings.sharpen = v.TaaSharpen;
            if (v.UseTaaMotionBlending) aa.taaSettings.motionBlending = v.TaaMotionBlending;
            if (v.UseTaaStationaryBlending) aa.taaSettings.stationaryBlending = v.TaaStationaryBlending;
            if (v.UseTaaSpread) aa.taaSettings.jitterSpread = Mathf.Clamp(v.TaaSpread, 0.1f, 1f);
            _clone.antialiasing.settings = aa;
            _clone.antialiasing.enabled = true;
        }

        private static void ApplyAmbientOcclusion(PresetValues v)
        {
            if (v.ForceAoOff)
            {
                _clone.ambientOcclusion.enabled = false;
                return;
            }
            if (!v.Ao) return;
            var ao = _clone.ambientOcclusion.settings;
            if (v.UseAoIntensity) ao.intensity = v.AoIntensity;
            if (v.UseAoRadius) ao.radius = v.AoRadius;
            if (v.UseAoIntensityFar) ao.intensityFar = v.AoIntensityFar;
            if (v.AoEvenFar) ao.intensityFar = ao.intensity;
            if (v.UseAoFarDistance) ao.farDistance = v.AoFarDistance;
            if (v.UseAoSampleCount) ao.sampleCount = v.AoSampleCount;
            if (v.UseAoDownsampling) ao.downsampling = v.AoDownsampling;
            if (v.UseAoHighPrecision) ao.highPrecision = v.AoHighPrecision;
            if (v.UseAoAmbientOnly) ao.ambientOnly = v.AoAmbientOnly;
            if (v.UseAoForwardCompatibility) ao.forceForwardCompatibility = v.AoForwardCompatibility;
            _clone.ambientOcclusion.settings = ao;
            _clone.ambientOcclusion.enabled = true;
        }

        private static void ApplyReflections(PresetValues v)
        {
            if (v.DisableSsr) { _clone.screenSpaceReflection.enabled = false; return; }
            if (!v.Ssr) return;
            var s = _clone.screenSpaceReflection.settings;
            s.reflection.reflectionQuality = v.SsrResolution;
            s.reflection.blendType = ScreenSpaceReflectionModel.SSRReflectionBlendType.PhysicallyBased;
            s.reflection.maxDistance = v.SsrMaxDistance;
            s.reflection.iterationCount = v.SsrIterationCount;
            s.reflection.stepSize = 3;
            s.intensity.reflectionMultiplier = v.SsrIntensity;
            s.intensity.fadeDistance = 100f;
            _clone.screenSpaceReflection.settings = s;
            _clone.screenSpaceReflection.enabled = true;
        }

        private static void ApplyVignette(PresetValues v)
        {
            if (v.Vignette == EffectOverride.Vanilla) return;
            _clone.vignette.enabled = v.Vignette == EffectOverride.On;
            if (v.Vignette != EffectOverride.On) return;
            var vg = _clone.vignette.settings;
            vg.mode = VignetteModel.Mode.Classic;
            vg.intensity = Mathf.Clamp01(v.VignetteIntensity);
            vg.smoothness = Mathf.Clamp(v.VignetteSmoothness, 0.01f, 1f);
            vg.roundness = Mathf.Clamp01(v.VignetteRoundness);
            _clone.vignette.settings = vg;
        }

        public static void Restore()
        {
            // If something else replaced the profile on our behaviour, remember that behaviour and
            // yield to it instead of fighting over the profile on every apply.
            if (_behaviour != null && _clone != null && _behaviour.profile != _clone && _yieldedBehaviour != _behaviour)
            {
                _yieldedBehaviour = _behaviour;
                VisualsPlugin.Log.LogWarning("[postfx] Another system replaced the profile; yielding until PostFx settings change or the camera is replaced.");
            }
            if (_behaviour != null && _original != null && _clone != null && _behaviour.profile == _clone)
                _behaviour.profile = _original;
            if (_clone != null) Object.Destroy(_clone);
            _clone = null; _original = null; _behaviour = null;
        }
    }

    [HarmonyPatch(typeof(CameraEffects), "ApplySettings")]
    internal static class Patch_CameraEffects_ApplySettings
    {
        private static void Prefix(CameraEffects __instance)
        {
            // The game may tweak profile settings on options/quality changes; drop our clone first so
            // the game edits the original profile and the next clone picks up that state.
            if (__instance == WorldCamera.Effects) PostFx.Restore();
        }

        private static void Postfix(CameraEffects __instance)
        {
            if (__instance == WorldCamera.Effects) VisualsPlugin.MarkDirty();   // re-apply after the game rewires the pipeline
        }
    }
}
