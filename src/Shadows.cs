using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// The shadow knobs on <c>QualitySettings</c>; they only move when a
    /// preset is applied.
    /// </summary>
    /// <remarks>
    /// The game also writes some of these knobs whenever its graphics settings
    /// are applied; <see cref="OnGameWroteSettings"/> resigns those knobs
    /// instead of fighting over them.
    /// </remarks>
    internal static class Shadows
    {
        private static readonly OwnedSetting<float> Distance =
            new OwnedSetting<float>(() => QualitySettings.shadowDistance, x => QualitySettings.shadowDistance = x);

        private static readonly OwnedSetting<int> Cascades =
            new OwnedSetting<int>(() => QualitySettings.shadowCascades, x => QualitySettings.shadowCascades = x);

        private static readonly OwnedSetting<Vector3> Split =
            new OwnedSetting<Vector3>(() => QualitySettings.shadowCascade4Split, x => QualitySettings.shadowCascade4Split = x);

        private static readonly OwnedSetting<ShadowResolution> Resolution =
            new OwnedSetting<ShadowResolution>(() => QualitySettings.shadowResolution, x => QualitySettings.shadowResolution = x);

        private static readonly OwnedSetting<ShadowProjection> Projection =
            new OwnedSetting<ShadowProjection>(() => QualitySettings.shadowProjection, x => QualitySettings.shadowProjection = x);

        private static readonly OwnedSetting<float> NearOffset =
            new OwnedSetting<float>(() => QualitySettings.shadowNearPlaneOffset, x => QualitySettings.shadowNearPlaneOffset = x);

        private static readonly OwnedSetting<int> PixelLights =
            new OwnedSetting<int>(() => QualitySettings.pixelLightCount, x => QualitySettings.pixelLightCount = x);

        /// <summary>Tracks the knobs the preset owns and leaves the rest alone.</summary>
        public static void Apply(PresetValues v)
        {
            // Disabled means disabled: the knobs go back to what the player had
            // set rather than being held at neutral.
            if (!v.ShadowsEnabled)
            {
                Restore();
                return;
            }

            Distance.Apply(v.UseShadowDistance, v.ShadowDistance);
            Cascades.Apply(v.UseShadowCascades, v.ShadowCascades);
            Split.Apply(v.UseCascadeSplit, v.Cascade4Split);
            Resolution.Apply(v.UseShadowResolution, v.Resolution);
            Projection.Apply(v.UseShadowProjection, v.Projection);
            NearOffset.Apply(v.UseNearPlaneOffset, v.NearPlaneOffset);
            PixelLights.Apply(v.UsePixelLightCount && v.PixelLightCount > 0, v.PixelLightCount);
        }

        /// <summary>
        /// The game has just rewritten the graphics settings.
        /// </summary>
        /// <remarks>
        /// This goes through <see cref="OwnedSetting{T}.Disown"/>: the knobs the
        /// game writes are resigned rather than rewritten.
        /// </remarks>
        public static void OnGameWroteSettings()
        {
            Distance.Disown();
            Cascades.Disown();
            Resolution.Disown();
            PixelLights.Disown();
        }

        /// <summary>Releases every shadow knob.</summary>
        public static void Restore()
        {
            Distance.Restore();
            Cascades.Restore();
            Split.Restore();
            Resolution.Restore();
            Projection.Restore();
            NearOffset.Restore();
            PixelLights.Restore();
        }
    }
}
