using System;

namespace ValheimVisuals
{
    /// <summary>
    /// Turns a percentage into the height the upscaler renders at.
    /// Non-finite percentages and 100 or more give <see cref="uint.MaxValue"/>;
    /// otherwise the scale is floored at 25 percent and the height at 8 rows.
    /// </summary>
    internal static class ScaleMath
    {
        /// <summary>The height the upscaler should render at for <paramref name="percent"/>.</summary>
        public static uint TargetHeight(int screenHeight, float percent)
        {
            if (float.IsNaN(percent) || float.IsInfinity(percent) || percent >= 100f)
            {
                return uint.MaxValue;
            }

            double fraction = Math.Max(25f, percent) / 100.0;
            double height = Math.Max(0, screenHeight) * fraction;
            return (uint)Math.Max(8d, Math.Floor(height));
        }
    }
}
