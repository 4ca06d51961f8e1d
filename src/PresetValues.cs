/*
 * Holds every visual setting as plain fields, grouped by area, with a section switch such as
 * WaterEnabled leading each group and Use flags beside the values they guard. Modules take it by
 * value and read only their own group. Water.Apply restores its materials when WaterEnabled is
 * off. WeatherOverhaulBridge.Yield clears two flags in its copy and returns that copy.
 */
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityStandardAssets.ImageEffects;

namespace ValheimVisuals
{
    /// <summary>How the camera's antialiasing is chosen; Vanilla leaves the game's own.</summary>
    internal enum AaMethod { Vanilla, Taa, Fxaa }

    /// <summary>An effect left to the game, forced off or forced on.</summary>
    internal enum EffectOverride { Vanilla, Off, On }

    /// <summary>The filter the scaled frame is drawn with; Vanilla leaves the game's own.</summary>
    internal enum UpscaleFilter { Vanilla, Bilinear, Pixelated, Bicubic }

    /// <summary>
    /// The values every module reads: a preset from <see cref="Presets"/>, composed with the config
    /// by <see cref="VisualsConfig.Compose"/> and handed through the bridges. A struct, so that
    /// composing changes a copy and never the preset itself.
    /// </summary>
    internal struct PresetValues
    {
        public string Name;

        /// <summary>
        /// Each Use flag decides whether its value is written at all; while it is off, the game's
        /// own value is left in place. Water shows this by handing the flag and its value together
        /// to each OwnedSetting.
        /// </summary>
        public bool RenderingEnabled, UseRenderScale, UseLodBias, UseTreeLod;
        public float RenderScale, LodBias, TreeLodMultiplier;
        public UpscaleFilter UpscaleFilter;

        public bool ShadowsEnabled, UseShadowDistance, UseShadowCascades, UseCascadeSplit, UseShadowResolution,
            UseShadowProjection, UseNearPlaneOffset, UsePixelLightCount, GrassShadows;
        public float ShadowDistance, NearPlaneOffset, GrassShadowDistance;
        public int ShadowCascades, PixelLightCount;
        /// <summary>
        /// The three split points, in the shape of QualitySettings.shadowCascade4Split, which the
        /// host prints after the frames.
        /// </summary>
        public Vector3 Cascade4Split;
        public ShadowResolution Resolution;
        public ShadowProjection Projection;

        public bool SurfacesEnabled, ForceAnisotropic, UseMipmapLimit, UseStreamingMipmapsMemoryBudget, FixSnowSpeckle;
        public int AnisoForcedLimit, MipmapLimit;
        public float StreamingMipmapsMemoryBudget;

        public bool PostFxEnabled, CasEnabled, UseTaaSharpen, UseTaaMotionBlending, UseTaaStationaryBlending, UseTaaSpread;
        public AaMethod AaMode;
        public float CasSharpness, TaaSharpen, TaaMotionBlending, TaaStationaryBlending, TaaSpread;
        public EffectOverride Vignette;
        public float VignetteIntensity, VignetteSmoothness, VignetteRoundness;

        public bool Ao, ForceAoOff, UseAoIntensity, UseAoRadius, UseAoSampleCount, UseAoDownsampling, AoDownsampling,
            UseAoHighPrecision, AoHighPrecision, UseAoForwardCompatibility, AoForwardCompatibility, UseAoAmbientOnly,
            AoAmbientOnly, AoEvenFar, UseAoIntensityFar, UseAoFarDistance;
        public float AoIntensity, AoRadius, AoIntensityFar, AoFarDistance;
        public AmbientOcclusionModel.SampleCount AoSampleCount;

        public bool Ssr, DisableSsr;
        public float SsrIntensity, SsrMaxDistance;
        public int SsrIterationCount;
        public ScreenSpaceReflectionModel.SSRResolution SsrResolution;

        public bool DofEnabled, DofHighResolution;
        public float DofMaxBlurSize, DofFocalSize, DofAperture;
        public DepthOfField.BlurSampleCount DofBlurSampleCount;

        /// <summary>
        /// WeatherOverhaulBridge.Yield sets DisableEnvironmentReflections to false in its copy
        /// while WeatherOverhaul reports that it owns the reflection probes.
        /// </summary>
        public bool ReflectionsEnabled, UseReflectionResolution, ForceRealtimeProbes, DisableEnvironmentReflections,
            ReflectionSmoothRefresh;
        public int ReflectionResolution;
        public float ReflectionRefreshSeconds;

        public bool NormalBoostEnabled;
        public float NormalIntensity;

        public bool ParticlesEnabled, UseParticleTranslucency, UseParticleSoftness, UseParticleTessellation,
            UseParticleLightNormal;
        public float ParticleTranslucency, ParticleSoftness, ParticleTessellation, ParticleLightNormal;

        /// <summary>
        /// Water writes its eight shader properties from these. UseWaterRefraction covers both
        /// refraction values, and UseWaterLodDistance writes WaterLodDistance into both the wave
        /// LOD distance and the far-sea distance, so six flags drive eight properties.
        /// </summary>
        public bool WaterEnabled, UseWaterTessellation, UseWaterRefraction, UseWaterNormalPower, UseWaterLodDistance,
            UseWaterSmoothness, UseWaterMetallic;
        public float WaterTessellation, WaterRefractionScale, WaterRefractionMax, WaterNormalPower, WaterLodDistance,
            WaterSmoothness, WaterMetallic;

        public bool ContactShadowsEnabled;
        public float ContactShadowLength, ContactShadowDistance, ContactShadowStrength, ContactShadowThickness;

        /// <summary>
        /// Yield turns CloudShadowsEnabled off in its copy while WeatherOverhaul draws the clouds;
        /// CloudShadowStrength stays as it was set.
        /// </summary>
        public bool CloudShadowsEnabled;
        public float CloudShadowStrength;

        public bool CausticsEnabled;
        public float CausticsStrength, CausticsSize, CausticsSpeed, CausticsMaxDepth, CausticsColourSplit;

        public bool GtaoEnabled;
        public float GtaoRadius, GtaoStrength, GtaoThickness;
        public int GtaoQuality;

        public bool IndirectEnabled;
        public float IndirectIntensity, IndirectRadius, IndirectThickness;
        public int IndirectQuality;

        public bool VegetationEnabled, UseClutterDistance, UseClutterAmount;
        public float ClutterDistance, ClutterAmount;
    }
}
