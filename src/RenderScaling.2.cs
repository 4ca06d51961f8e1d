/*
 * Drives the game's upscaler from a preset by writing UpscaledFrameBuffer's static knobs through
 * OwnedSetting wrappers and, for the bicubic filter, putting a custom material on each
 * FrameBufferScaler's RawImage. Apply stores the preset in static fields, and RefreshScale reuses
 * them each time the render-scale prefix fires, so the height follows the live Screen.height. The
 * buffer creation postfix and destruction prefix call OnBufferCreated and OnBufferDestroyed, which
 * keep the Images dictionary in step with live images. Restore hands the knobs back and clears the
 * cached state, and Shutdown also destroys the material and lets the shader load be tried again.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimVisuals
{
    /// <summary>
    /// The render scale and its upscale filter, applied by writing the game's
    /// own knobs.
    /// </summary>
    internal static class RenderScaling
    {
        private static readonly OwnedSetting<bool> Auto =
            new OwnedSetting<bool>(() => UpscaledFrameBuffer.m_autoTargetResolution, x => UpscaledFrameBuffer.m_autoTargetResolution = x);

        private static readonly OwnedSetting<uint> Height =
            new OwnedSetting<uint>(() => UpscaledFrameBuffer.m_targetResolutionVertical, x => UpscaledFrameBuffer.m_targetResolutionVertical = x);

        private static readonly OwnedSetting<UpscalingAlgorithm> Algorithm =
            new OwnedSetting<UpscalingAlgorithm>(() => UpscaledFrameBuffer.m_upscalingAlgorithm, x => UpscaledFrameBuffer.m_upscalingAlgorithm = x);

        private static Material _bicubic;
        private static bool _attemptedShader;
        private static bool _useScale;
        private static float _percent;
        private static UpscaleFilter _filter;
        private static readonly Dictionary<RawImage, OwnedSetting<Material>> Images = new Dictionary<RawImage, OwnedSetting<Material>>();

        /// <summary>Tracks the preset's render scale, filter and algorithm.</summary>
        public static void Apply(PresetValues v)
        {
            // Scale is only held when both rendering and render scale are on, but the percent is
            // stored either way.
            _useScale = v.RenderingEnabled && v.UseRenderScale;
            _percent = v.RenderScale;
            // With rendering off the filter becomes Vanilla, which releases the algorithm knob and
            // every swapped material below.
            _filter = v.RenderingEnabled ? v.UpscaleFilter : UpscaleFilter.Vanilla;

            RefreshScale();
            // Pixelated maps to HardwareScaling and any other non-vanilla filter, Bicubic
            // included, to SoftwareScaling; Vanilla passes false, so the algorithm is not held.
            Algorithm.Apply(_filter != UpscaleFilter.Vanilla,
                _filter == UpscaleFilter.Pixelated ? UpscalingAlgorithm.HardwareScaling : UpscalingAlgorithm.SoftwareScaling);

            // Any filter but Bicubic puts the original materials back and empties the dictionary.
            if (_filter != UpscaleFilter.Bicubic)
            {
                RestoreImages();
                return;
            }

            // Buffers that already exist get the material now; new ones get
            // it in the creation postfix.
            foreach (FrameBufferScaler scaler in Object.FindObjectsByType<FrameBufferScaler>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                OnBufferCreated(scaler);
            }
        }

        /// <summary>Called by the prefix so the height follows the live screen height.</summary>
        public static void RefreshScale()
        {
            Auto.Apply(_useScale, false);
            // For example, a 1440-row screen at 50 percent gives 720, while 100 percent or more
            // gives uint.MaxValue.
            Height.Apply(_useScale, ScaleMath.TargetHeight(Screen.height, _percent));
        }

        internal static void OnBufferCreated(FrameBufferScaler scaler)
        {
            // The null check also catches scalers Unity has already destroyed.
            if (_filter != UpscaleFilter.Bicubic || scaler == null) return;

            RawImage image = scaler.GetComponent<RawImage>();
            // Only images that display a RenderTexture get the material.
            if (image == null || !(image.texture is RenderTexture)) return;
            if (!EnsureShader()) return;

            // Keyed by image, so a second call for the same image reuses its setting instead of
            // wrapping it again.
            if (!Images.TryGetValue(image, out OwnedSetting<Material> setting))
            {
                setting = new OwnedSetting<Material>(() => image.material, x => image.material = x);
                Images.Add(image, setting);
            }

            setting.Apply(true, _bicubic);
        }

        internal static void OnBufferDestroyed(FrameBufferScaler scaler)
        {
            if (scaler == null) return;

            RawImage image = scaler.GetComponent<RawImage>();
            if (image != null && Images.TryGetValue(image, out OwnedSetting<Material> setting))
            {
                setting.Restore();
                // Dropped after restoring so a later creation of the same image starts with a
                // fresh setting.
                Images.Remove(image);
            }
        }

        private static bool EnsureShader()
        {
            if (_bicubic != null) return true;
            // A failed load is tried only once; the flag stays set until Shutdown clears it, so
            // the warning is logged once.
            if (_attemptedShader) return false;
            _attemptedShader = true;

            Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/Bicubic.shader");
            if (shader == null || !shader.isSupported)
            {
                VisualsPlugin.Log.LogWarning("[rendering] Bicubic unavailable; using bilinear.");
                return false;
            }

            // HideAndDontSave keeps the material out of the hierarchy and scene unloads, so
            // Shutdown destroys it explicitly.
            _bicubic = new Material(shader)
            {
                name = "ValheimVisuals Bicubic",
                hideFlags = HideFlags.HideAndDontSave
            };
            return true;
        }

        private static void RestoreImages()
        {
            foreach (KeyValuePair<RawImage, OwnedSetting<Material>> kv in Images)
            {
                // Images Unity has destroyed are skipped, and the dictionary is cleared either
                // way.
                if (kv.Key != null) kv.Value.Restore();
            }
            Images.Clear();
        }

        /// <summary>Releases the upscaler's globals.</summary>
        public static void Restore()
        {
            // Cleared first so that RefreshScale, called by the render-scale prefix while the game
            // applies its own resolution, passes false and does not take the knobs back.
            _useScale = false;
            _filter = UpscaleFilter.Vanilla;
            Auto.Restore();
            Height.Restore();
            Algorithm.Restore();
            RestoreImages();
        }

        /// <summary>Releases all globals and every mutated RawImage and material.</summary>
        public static void Shutdown()
        {
            Restore();
            // Only the material is destroyed here; the shader stays with ShaderBundle.
            if (_bicubic != null) Object.Destroy(_bicubic);
            _bicubic = null;
            // Lets the next bicubic Apply try to load the shader again.
            _attemptedShader = false;
        }
    }
}
