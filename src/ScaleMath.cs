/*
 * Turns a render-scale percent into a pixel height (50 on 1080 gives 540), clamped to at least 25
 * % and 8 pixels.
 */
using System;

namespace ValheimVisuals;

internal static class ScaleMath
{
    public static uint TargetHeight(int screenHeight, float percent)
    {
        if (float.IsNaN(percent) || float.IsInfinity(percent) || percent >= 100f) return uint.MaxValue;
        double fraction = Math.Max(25f, percent) / 100d;
        return (uint)Math.Max(8, Math.Floor(Math.Max(0, screenHeight) * fraction));
    }
}
