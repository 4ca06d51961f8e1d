using HarmonyLib;

namespace ValheimVisuals
{
    // Rewrites the target each time the game recomputes the render scale.
    [HarmonyPatch(typeof(UpscaledFrameBuffer), nameof(UpscaledFrameBuffer.UpdateCurrentRenderScale))]
    internal static class Patch_UpscaledFrameBuffer_Scale
    {
        private static void Prefix()
        {
            RenderScaling.RefreshScale();
        }
    }

    // Hands the knobs back while the game applies its own setting, then
    // asks for the preset to be applied again.
    [HarmonyPatch(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.ApplyTargetResolutionSetting))]
    internal static class Patch_GraphicsSettingsManager_RenderScale
    {
        private static void Prefix()
        {
            RenderScaling.Restore();
        }

        private static void Postfix()
        {
            VisualsPlugin.MarkDirty();
        }
    }

    // Creation applies the material once, destruction restores it once, and
    // steady state does no work.
    [HarmonyPatch(typeof(FrameBufferScaler), nameof(FrameBufferScaler.OnBufferCreated))]
    internal static class Patch_FrameBufferScaler_Created
    {
        private static void Postfix(FrameBufferScaler __instance)
        {
            RenderScaling.OnBufferCreated(__instance);
        }
    }

    [HarmonyPatch(typeof(FrameBufferScaler), nameof(FrameBufferScaler.OnBufferDestroyed))]
    internal static class Patch_FrameBufferScaler_Destroyed
    {
        private static void Prefix(FrameBufferScaler __instance)
        {
            RenderScaling.OnBufferDestroyed(__instance);
        }
    }
}
