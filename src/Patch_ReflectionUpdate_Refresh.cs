/*
 * Harmony prefix that decides whether the game's reflection update runs: it is skipped while
 * reflections are suppressed or when ReflectionBlend.RefreshNow returns true, and runs otherwise.
 */
using HarmonyLib;

namespace ValheimVisuals
{
    [HarmonyPatch(typeof(ReflectionUpdate), nameof(ReflectionUpdate.UpdateReflection))]
    internal static class Patch_ReflectionUpdate_Refresh
    {
        private static bool Prefix(ReflectionUpdate __instance)
        {
            // Forced off, the vanilla refresh loop is refused outright.
            if (Reflections.Suppressed)
            {
                return false;
            }

            return !ReflectionBlend.RefreshNow(__instance);
        }
    }
}
