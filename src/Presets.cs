/*
 * Holds the two built-in presets and a lookup by name. Off is a fresh PresetValues with only Name
 * set, so every other member keeps whatever PresetValues gives by default. Physical fills in every
 * module's values. Many settings are paired with a Use flag, and the apply code writes a setting
 * only when its flag is set. For example, PostFx's antialiasing step leaves the profile's sharpen
 * untouched here because UseTaaSharpen is false, even though TaaSharpen carries 0.6.
 */
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityStandardAssets.ImageEffects;

namespace ValheimVisuals
{
    /// <summary>
    /// Built-in presets. "Off" leaves every module off (the game's own configuration) and is
    /// returned for any unknown name; "Physical" is the tuned full configuration.
    /// </summary>
    internal static class Presets
    {
        /// <summary>
        /// Display order of the preset names. Each entry matches a name that Get recognises, with
        /// Off first.
        /// </summary>
        public static readonly string[] Names = { "Off", "Physical" };

        /// <summary>
        /// Returned for every name Get does not match, so a mistyped or lowercase name falls back
        /// to the game's own configuration.
        /// </summary>
        private static readonly PresetValues Off = new PresetValues { Name = "Off" }; // every module off — the game's own configuration

        /// <summary>
        /// PostFx applies a value only when its Use flag is true, so AoRadius, TaaMotionBlending
        /// and the far-AO values here are carried but not written. Ssr is false, so
        /// ApplyReflections leaves the profile's SSR as it found it, and the Ssr* numbers stay
        /// unused. TaaSpread and the vignette values lie inside the ranges PostFx clamps to (0.1–1
        /// and 0–1), so they pass through unchanged.
        /// </summary>
        public static readonly PresetValues Physical = new PresetValues
        {
            Name = "Physical",
            RenderingEnabled = true, RenderScale = 100f, LodBias = 2f, TreeLodMultiplier = 1f,
            TaaSpread = 0.75f,
            VignetteIntensity = 0.45f, VignetteSmoothness = 0.2f, VignetteRoundness = 1f,
            ShadowsEnabled = true,
            UseShadowDistance = true, ShadowDistance = 300f,
            UseShadowCascades = true, ShadowCascades = 4,
            UseCascadeSplit = true, Cascade4Split = new Vector3(0.04f, 0.12f, 0.32f),
            UseShadowResolution = true, Resolution = ShadowResolution.VeryHigh,
            UseShadowProjection = true, Projection = ShadowProjection.StableFit,
            UseNearPlaneOffset = true, NearPlaneOffset = 2f,
            UsePixelLightCount = false, PixelLightCount = 8,
            SurfacesEnabled = true,
            ForceAnisotropic = true, AnisoForcedLimit = 16,
            UseMipmapLimit = true, MipmapLimit = 0,
            UseStreamingMipmapsMemoryBudget = true, StreamingMipmapsMemoryBudget = 4096f,
            FixSnowSpeckle = true,
            PostFxEnabled = true,
            AaMode = AaMethod.Taa,
            UseTaaSharpen = false, TaaSharpen = 0.6f,
            CasEnabled = true, CasSharpness = 0f,
            UseTaaMotionBlending = false, TaaMotionBlending = 0.75f,
            UseTaaStationaryBlending = true, TaaStationaryBlending = 0.99f,
            Ao = true,
            UseAoIntensity = true, AoIntensity = 0.1f,
            UseAoRadius = false, AoRadius = 0.3f,
            UseAoSampleCount = true, AoSampleCount = AmbientOcclusionModel.SampleCount.Medium,
            UseAoDownsampling = true, AoDownsampling = true,
            UseAoHighPrecision = true, AoHighPrecision = true,
            UseAoForwardCompatibility = true, AoForwardCompatibility = true,
            UseAoAmbientOnly = false, AoAmbientOnly = false,
            UseAoIntensityFar = false, AoIntensityFar = 2f,
            UseAoFarDistance = false, AoFarDistance = 100f,
            Ssr = false, SsrIntensity = 2f, SsrResolution = ScreenSpaceReflectionModel.SSRResolution.High,
            SsrIterationCount = 128, SsrMaxDistance = 100f,
            DofEnabled = true, DofMaxBlurSize = 1.1f, DofFocalSize = 0.97f, DofAperture = 0.68f,
            DofHighResolution = true, DofBlurSampleCount = DepthOfField.BlurSampleCount.High,
            ReflectionsEnabled = true,
            UseReflectionResolution = true, ReflectionResolution = 512,
            ForceRealtimeProbes = true,
            ReflectionRefreshSeconds = 1f, ReflectionSmoothRefresh = true,
            NormalBoostEnabled = true, NormalIntensity = 1.4f,
            ParticlesEnabled = true,
            UseParticleTranslucency = true, ParticleTranslucency = 1f,
            UseParticleSoftness = true, ParticleSoftness = 1f,
            UseParticleTessellation = true, ParticleTessellation = 3f,
            UseParticleLightNormal = true, ParticleLightNormal = 0.5f,
            WaterEnabled = true,
            UseWaterTessellation = true, WaterTessellation = 16f,
            UseWaterRefraction = true, WaterRefractionScale = 0.2f, WaterRefractionMax = 0.05f,
            UseWaterNormalPower = true, WaterNormalPower = 0.2f,
            UseWaterLodDistance = true, WaterLodDistance = 350f,
            UseWaterSmoothness = false, WaterSmoothness = 0.98f,
            UseWaterMetallic = true, WaterMetallic = 0.8f,
            ContactShadowsEnabled = true, ContactShadowLength = 0.15f, ContactShadowDistance = 80f,
            ContactShadowStrength = 0.3f, ContactShadowThickness = 0.2f,
            CloudShadowsEnabled = true, CloudShadowStrength = 0.7f,
            CausticsEnabled = true, CausticsStrength = 0.6f, CausticsSize = 4f, CausticsSpeed = 1f,
            CausticsMaxDepth = 6f, CausticsColourSplit = 1f,
            GtaoEnabled = true, GtaoRadius = 1.5f, GtaoStrength = 1f, GtaoThickness = 0.5f, GtaoQuality = 2,
            IndirectEnabled = true, IndirectIntensity = 1f, IndirectRadius = 4f, IndirectThickness = 0.5f, IndirectQuality = 2,
            VegetationEnabled = true,
            UseClutterDistance = true, ClutterDistance = 200f,
            UseClutterAmount = false, ClutterAmount = 1f
        };

        /// <summary>
        /// The comparison is exact and case-sensitive: "physical" or null yields Off. Physical is
        /// one shared static instance, so a caller that modifies the result changes the preset for
        /// every later Get.
        /// </summary>
        public static PresetValues Get(string name) => name == "Physical" ? Physical : Off;
    }
}
