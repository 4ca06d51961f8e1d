/*
 * Adds a contrast-adaptive sharpen that runs on the camera after image effects. Apply builds the
 * pass lazily and then enables or disables it to match the preset. Each frame the pass sets the
 * sharpen strength from the preset stored by the last Apply. A failed shader load is remembered,
 * so later calls skip it until Shutdown resets the state.
 */
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals {

    internal static class CasSharpen {

        private static PresetValues _v;
        private static bool _attempted;
        private static Material _material;

        private static ScreenPass _pass;

        private static readonly int PeakId = Shader.PropertyToID("_VV_CasPeak");

        private static readonly int SourceId = Shader.PropertyToID("_VV_CasSource");


        public static void Apply(PresetValues v) {
            _v = v;
            if (!v.PostFxEnabled || !v.CasEnabled || !EnsurePass()) {
                Restore();
                return;
            }
            ScreenPasses.Enable(_pass);
        }

        private static bool EnsurePass() {
            if (_pass != null) {
                return true;
            }
            if (_attempted) {
                return false;
            }
            // Set before the load so a missing or unsupported shader is tried and reported once,
            // not on every Apply.
            _attempted = true;
            var shader = ShaderBundle.Load<Shader>("Assets/Shaders/CasSharpen.shader");
            if (shader == null || !shader.isSupported) {
                VisualsPlugin.Log.LogWarning("[sharpen] shader unavailable on this platform; TAA keeps its own sharpen.");
                return false;
            }
            _material = new Material(shader) {
                name = "ValheimVisuals CasSharpen",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _pass = new ScreenPass("contrast-adaptive sharpen", 50) {
                Frame = Frame,
            };
            var draw = _pass.OnCamera(CameraEvent.AfterImageEffects);

            // Width and height of -1 take the camera's size. Copying the frame first lets the
            // material read a copy while it writes back to the camera target.
            draw.GetTemporaryRT(SourceId, -1, -1, 0, FilterMode.Point);
            draw.Blit(BuiltinRenderTextureType.CameraTarget, SourceId);
            draw.Blit(SourceId, BuiltinRenderTextureType.CameraTarget, _material, 0);
            draw.ReleaseTemporaryRT(SourceId);

            ScreenPasses.Register(_pass);
            return true;
        }

        // Maps the preset's 0..1 sharpness onto a peak between -1/8 and -1/5.
        private static void Frame(Camera cam, Light sun) {
            // Worked values: sharpness 0 gives -1/8 = -0.125, 0.5 gives -1/6.5 ≈ -0.154, and 1
            // gives -0.2. Values outside 0..1 are clamped first.
            _material.SetFloat(PeakId, -1f / Mathf.Lerp(8f, 5f, Mathf.Clamp01(_v.CasSharpness)));
        }

        /// <summary>
        /// Never builds the pass, so this stays false until an Apply has built it successfully.
        /// </summary>
        public static bool ReplacesTaaSharpen(PresetValues v) {
            return v.PostFxEnabled && v.CasEnabled && _pass != null;
        }

        public static void Restore() {
            if (_pass != null) {
                ScreenPasses.Disable(_pass);
            }
        }

        public static void Shutdown() {
            Restore();
            if (_pass != null) {
                ScreenPasses.Unregister(_pass);
                _pass.Release();
            }
            _pass = null;
            if (_material != null) {
                Object.Destroy(_material);
            }
            _material = null;
            _attempted = false;
        }
    }
}
