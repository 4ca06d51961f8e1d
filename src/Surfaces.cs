using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// Texture filtering and mip policy.
    /// </summary>
    /// <remarks>
    /// All three knobs are held by ownership, and forcing anisotropic
    /// filtering also writes the global filtering limits, which are put back
    /// to -1/-1 when released.
    /// </remarks>
    internal static class Surfaces
    {
        private static readonly OwnedSetting<AnisotropicFiltering> Filtering =
            new OwnedSetting<AnisotropicFiltering>(() => QualitySettings.anisotropicFiltering, x => QualitySettings.anisotropicFiltering = x);

        private static readonly OwnedSetting<int> MipmapLimit =
            new OwnedSetting<int>(() => QualitySettings.globalTextureMipmapLimit, x => QualitySettings.globalTextureMipmapLimit = x);

        private static readonly OwnedSetting<float> StreamingMipmapsMemoryBudget =
            new OwnedSetting<float>(() => QualitySettings.streamingMipmapsMemoryBudget, x => QualitySettings.streamingMipmapsMemoryBudget = x);

        /// <summary>
        /// Whether the global anisotropic filtering limits are ours to reset.
        /// </summary>
        private static bool _forcedLimits;

        /// <summary>Tracks the preset's filtering, mipmap limit and streaming budget.</summary>
        public static void Apply(PresetValues v)
        {
            if (!v.SurfacesEnabled)
            {
                Restore();
                return;
            }

            Filtering.Apply(v.ForceAnisotropic, AnisotropicFiltering.ForceEnable);

            // Forcing also writes the global filtering limits; unforcing puts
            // -1/-1 back.
            if (v.ForceAnisotropic)
            {
                Texture.SetGlobalAnisotropicFilteringLimits(v.AnisoForcedLimit, v.AnisoForcedLimit);
                _forcedLimits = true;
            }
            else if (_forcedLimits)
            {
                Texture.SetGlobalAnisotropicFilteringLimits(-1, -1);
                _forcedLimits = false;
            }

            MipmapLimit.Apply(v.UseMipmapLimit, v.MipmapLimit);

            StreamingMipmapsMemoryBudget.Apply(v.UseStreamingMipmapsMemoryBudget, v.StreamingMipmapsMemoryBudget);
        }

        /// <summary>Releases the filtering, mipmap limit and streaming budget.</summary>
        public static void Restore()
        {
            Filtering.Restore();
            MipmapLimit.Restore();
            StreamingMipmapsMemoryBudget.Restore();

            if (!_forcedLimits)
            {
                return;
            }

            Texture.SetGlobalAnisotropicFilteringLimits(-1, -1);
            _forcedLimits = false;
        }
    }
}
