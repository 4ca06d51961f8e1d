/*
 * Drives the game's upscaled frame buffer from a preset. The static auto flag and target height
 * set the render resolution, and the algorithm becomes Retro for Pixelated and Bilinear for any
 * other non-Vanilla filter. Bicubic also swaps the material on each FrameBufferScaler's RawImage.
 * The last preset values stay in fields because Harmony patches call RefreshScale and the buffer
 * hooks later, outside Apply, and Restore hands every setting back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimVisuals;

internal static class RenderScaling
{
    private static readonly OwnedSetting<bool> Auto = new(
        () => UpscaledFrameBuffer.m_autoTargetResolution,
        x => UpscaledFrameBuffer.m_autoTargetResolution = x);
    private static readonly OwnedSetting<uint> Height = new(
        () => UpscaledFrameBuffer.m_targetResolutionVertical,
        x => UpscaledFrameBuffer.m_targetResolutionVertical = x);
    private static readonly OwnedSetting<UpscalingAlgorithm> Algorithm = new(
        () => UpscaledFrameBuffer.m_upscalingAlgorithm,
        x => UpscaledFrameBuffer.m_upscalingAlgorithm = x);
    private static readonly Dictionary<RawImage, OwnedSetting<Material>> Images = [];
    private static Material _bicubic;
    private static bool _attemptedShader;
    private static bool _useScale;
    private static float _percent;
    private static UpscaleFilter _filter;

    public static void Apply(PresetValues v)
    {
        // Disabled rendering forces Vanilla, which releases the algorithm override and restores
        // image materials.
        _useScale = v.RenderingEnabled && v.UseRenderScale;
        _percent = v.RenderScale;
        _filter = v.RenderingEnabled ? v.UpscaleFilter : UpscaleFilter.Vanilla;

        RefreshScale();
        // Bicubic also gets Bilinear, which stays in effect when the shader cannot be loaded.
        Algorithm.Apply(_filter != UpscaleFilter.Vanilla,
            _filter == UpscaleFilter.Pixelated ? UpscalingAlgorithm.Retro : UpscalingAlgorithm.Bilinear);
        if (_filter != UpscaleFilter.Bicubic)
        {
            RestoreImages();
            return;
        }

        // Scalers that exist now are handled here; later ones arrive through the OnBufferCreated
        // hook.
        FrameBufferScaler[] scalers = Object.FindObjectsByType<FrameBufferScaler>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < scalers.Length; i++) OnBufferCreated(scalers[i]);
    }

    public static void RefreshScale()
    {
        Auto.Apply(_useScale, false);
        // The height follows the current Screen.height, and 100 % or more yields uint.MaxValue
        // from ScaleMath.
        Height.Apply(_useScale, ScaleMath.TargetHeight(Screen.height, _percent));
    }

    internal static void OnBufferCreated(FrameBufferScaler scaler)
    {
        if (_filter != UpscaleFilter.Bicubic || scaler == null) return;
        RawImage image = scaler.GetComponent<RawImage>();
        // Only images showing a RenderTexture get the material.
        if (image == null || image.texture is not RenderTexture) return;
        if (!EnsureShader()) return;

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
            Images.Remove(image);
        }
    }

    private static bool EnsureShader()
    {
        if (_bicubic != null) return true;
        // There is one load attempt: after a failure, later calls return false without reloading
        // or logging again, until Shutdown clears the flag.
        if (_attemptedShader) return false;

        _attemptedShader = true;
        Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/Bicubic.shader");
        if (shader == null || !shader.isSupported)
        {
            VisualsPlugin.Log.LogWarning("[rendering] Bicubic unavailable; using bilinear.");
            return false;
        }

        // HideAndDontSave keeps the material from being saved or unloaded as an unused asset, so
        // Shutdown destroys it.
        _bicubic = new Material(shader) { name = "ValheimVisuals Bicubic", hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    private static void RestoreImages()
    {
        foreach (KeyValuePair<RawImage, OwnedSetting<Material>> pair in Images)
        {
            if (pair.Key != null) pair.Value.Restore();
        }

        Images.Clear();
    }

    public static void Restore()
    {
        _useScale = false;
        _filter = UpscaleFilter.Vanilla;
        Auto.Restore();
        Height.Restore();
        Algorithm.Restore();
        RestoreImages();
    }

    public static void Shutdown()
    {
        Restore();
        // Restore runs first so no RawImage still uses the material when it is destroyed.
        if (_bicubic != null) Object.Destroy(_bicubic);
        _bicubic = null;
        _attemptedShader = false;
    }
}

[HarmonyPatch(typeof(UpscaledFrameBuffer), "UpdateCurrentRenderScale")]
internal static class Patch_UpscaledFrameBuffer_Scale
{
    /// <summary>
    /// Runs before the game recomputes its render scale, so the target height matches the current
    /// screen height.
    /// </summary>
    private static void Prefix() => RenderScaling.RefreshScale();
}

[HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyTargetResolutionSetting")]
internal static class Patch_GraphicsSettingsManager_RenderScale
{
    /// <summary>
    /// Restoring first lets the game apply its own resolution setting over the original values; the
    /// postfix then calls MarkDirty.
    /// </summary>
    private static void Prefix() => RenderScaling.Restore();

    private static void Postfix()
    {
        VisualsPlugin.MarkDirty();
    }
}

[HarmonyPatch(typeof(FrameBufferScaler), "OnBufferCreated")]
internal static class Patch_FrameBufferScaler_Created
{
    private static void Postfix(FrameBufferScaler __instance) => RenderScaling.OnBufferCreated(__instance);
}

[HarmonyPatch(typeof(FrameBufferScaler), "OnBufferDestroyed")]
internal static class Patch_FrameBufferScaler_Destroyed
{
    /// <summary>
    /// This is a prefix, so the RawImage still exists when its material is restored.
    /// </summary>
    private static void Prefix(FrameBufferScaler __instance) => RenderScaling.OnBufferDestroyed(__instance);
}
