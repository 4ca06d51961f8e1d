/*
 * Routes every config entry of the plugin through one shared SettingsLayout, whose tables are
 * fixed data built once here. Each table names an entry by its section and key joined with a
 * slash, which is the same pair the callers pass to Bind. Adding or renaming an entry therefore
 * means editing its string in every table that names it. The two BindListed overloads differ only
 * in the kind of description they take. Both hand the config file, section, key, default value and
 * description to the layout's Bind unchanged, and return the entry it gives back.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ValheimMods.Shared;

namespace ValheimVisuals
{
    /// <summary>
    /// Binds this plugin's config entries through one shared layout. The layout sets the tabs,
    /// the names shown and the entries kept out of the menu.
    /// </summary>
    internal static class ConfigLayout
    {
        /// <summary>
        /// Extension on the plugin's ConfigFile for entries with a plain text description. The
        /// default value and its type T pass through as given. The returned entry is whatever the
        /// layout's Bind returns, so callers keep a typed handle for reading the setting.
        /// </summary>
        internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key, T value,
            string description)
        {
            // Layout is this class's only static field, so the language builds it before the first
            // call gets here, and it is never null at this point.
            return Layout.Bind(cfg, section, key, value, description);
        }

        /// <summary>
        /// Overload for entries that carry a full ConfigDescription, such as one with an
        /// acceptable-value range or tags. The description object is passed on whole instead of
        /// being rebuilt from text.
        /// </summary>
        internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key, T value,
            ConfigDescription description)
        {
            return Layout.Bind(cfg, section, key, value, description);
        }

        /// <summary>
        /// Categories tuples hold a tab, a group label or null, a bare key or null, and the entries
        /// in display order. A tab name repeats across tuples, so "02 - Shadows" gathers three
        /// groups. Where the third item is set, it names an entry in that group's own list, as
        /// "SsrEnabled" does for "PostFx/SsrEnabled". Switches and Needs map a full name to a bare
        /// key from the same section, such as "Surfaces/AnisoLimit" to "ForceAnisotropic". Hidden
        /// holds two listed entries plus "General/DefaultsVersion", which no category lists.
        /// Machine holds "Keys/PresetKey" and listed resolution, sample, scale, LOD and
        /// tessellation entries.
        /// </summary>
        private static readonly SettingsLayout Layout = new()
        {
            Words = SettingsRussian.Words,

            Categories = new[]
            {
                ("01 - General", null, null,
                    new[] { "General/Enabled", "Keys/PresetKey" }),

                ("02 - Shadows", null, null,
                    new[] { "Shadows/Enabled", "Shadows/Distance", "Shadows/UseDistance", "Shadows/UseCascades", "Shadows/Cascades",
                        "Shadows/UseCascadeSplit", "Shadows/CascadeSplit1", "Shadows/CascadeSplit2", "Shadows/CascadeSplit3",
                        "Shadows/UseResolution", "Shadows/Resolution", "Shadows/UseProjection", "Shadows/Projection",
                        "Shadows/UseNearPlaneOffset", "Shadows/NearPlaneOffset", "Shadows/UsePixelLightCount", "Shadows/PixelLightCount",
                        "Shadows/GrassShadows", "Shadows/GrassShadowDistance" }),
                ("02 - Shadows", "Contact shadows", null,
                    new[] { "ContactShadows/Enabled", "ContactShadows/Strength", "ContactShadows/Length",
                        "ContactShadows/Distance", "ContactShadows/Thickness" }),
                ("02 - Shadows", "Cloud shadows", null,
                    new[] { "CloudShadows/Enabled", "CloudShadows/Strength" }),

                ("03 - Light", "Indirect light", null,
                    new[] { "IndirectLight/Enabled", "IndirectLight/Intensity", "IndirectLight/Radius", "IndirectLight/Thickness",
                        "IndirectLight/Quality" }),
                ("03 - Light", "Reflections", null,
                    new[] { "Reflections/Enabled", "Reflections/Resolution", "Reflections/UseResolution", "Reflections/RefreshSeconds",
                        "Reflections/SmoothRefresh", "Reflections/DisableEnvironmentReflections", "Reflections/ForceRealtimeProbes" }),
                ("03 - Light", "Screen-space reflections", "SsrEnabled",
                    new[] { "PostFx/SsrEnabled", "PostFx/SsrIntensity", "PostFx/SsrResolution", "PostFx/SsrIterationCount",
                        "PostFx/SsrMaxDistance", "PostFx/DisableSsr" }),

                ("04 - Water", null, null,
                    new[] { "Water/Enabled", "Water/UseTessellation", "Water/Tessellation", "Water/UseRefraction",
                        "Water/RefractionScale", "Water/RefractionMax", "Water/UseNormalPower", "Water/NormalPower",
                        "Water/UseLodDistance", "Water/LodDistance", "Water/UseSmoothness", "Water/Smoothness",
                        "Water/UseMetallic", "Water/Metallic" }),
                ("04 - Water", "Caustics", null,
                    new[] { "Caustics/Enabled", "Caustics/Strength", "Caustics/Size", "Caustics/Speed",
                        "Caustics/MaxDepth", "Caustics/ColourSplit" }),

                ("05 - Surfaces", "Materials", null,
                    new[] { "Materials/NormalBoost", "Materials/NormalIntensity", "Surfaces/FixSnowSpeckle" }),
                ("05 - Surfaces", "Textures", null,
                    new[] { "Surfaces/Enabled", "Surfaces/ForceAnisotropic", "Surfaces/AnisoLimit", "Surfaces/UseMipmapLimit",
                        "Surfaces/MipmapLimit", "Surfaces/UseStreamingMipmapsMemoryBudget", "Surfaces/StreamingMipmapsMemoryBudget" }),
                ("05 - Surfaces", "Particles", null,
                    new[] { "Particles/Enabled", "Particles/UseTranslucency", "Particles/Translucency", "Particles/UseSoftness",
                        "Particles/Softness", "Particles/UseTessellation", "Particles/Tessellation",
                        "Particles/UseLightNormal", "Particles/LightNormalFactor" }),

                ("06 - Post-processing", null, null,
                    new[] { "PostFx/Enabled", "PostFx/Antialiasing", "PostFx/CasSharpen", "PostFx/CasSharpness" }),
                ("06 - Post-processing", "TAA", null,
                    new[] { "PostFx/UseTaaSharpen", "PostFx/TaaSharpen", "PostFx/UseTaaMotionBlending", "PostFx/TaaMotionBlending",
                        "PostFx/UseTaaStationaryBlending", "PostFx/TaaStationaryBlending", "PostFx/UseTaaSpread", "PostFx/TaaSpread" }),
                ("06 - Post-processing", "Ambient occlusion", "AmbientOcclusion",
                    new[] { "PostFx/AmbientOcclusion", "PostFx/AoEvenFar", "PostFx/UseAoIntensity", "PostFx/AoIntensity",
                        "PostFx/UseAoRadius", "PostFx/AoRadius", "PostFx/UseAoForwardCompatibility", "PostFx/AoForwardCompatibility",
                        "PostFx/UseAoIntensityFar", "PostFx/AoIntensityFar", "PostFx/UseAoFarDistance", "PostFx/AoFarDistance",
                        "PostFx/UseAoSampleCount", "PostFx/AoSampleCount", "PostFx/UseAoDownsampling", "PostFx/AoDownsampling",
                        "PostFx/UseAoHighPrecision", "PostFx/AoHighPrecision", "PostFx/UseAoAmbientOnly", "PostFx/AoAmbientOnly" }),
                ("06 - Post-processing", "Vignette", "Vignette",
                    new[] { "PostFx/Vignette", "PostFx/VignetteIntensity", "PostFx/VignetteSmoothness",
                        "PostFx/VignetteRoundness" }),
                ("06 - Post-processing", "Depth of field", null,
                    new[] { "DoF/Enabled", "DoF/MaxBlurSize", "DoF/FocalSize", "DoF/Aperture",
                        "DoF/HighResolution", "DoF/BlurSampleCount" }),

                ("07 - Rendering", null, null,
                    new[] { "Rendering/Enabled", "Rendering/UseRenderScale", "Rendering/RenderScale", "Rendering/Filter",
                        "Rendering/UseLodBias", "Rendering/LodBias", "Rendering/UseTreeLod", "Rendering/TreeLodMultiplier" }),
                ("07 - Rendering", "Grass", null,
                    new[] { "Vegetation/Enabled", "Vegetation/Distance", "Vegetation/UseDistance", "Vegetation/UseAmount", "Vegetation/Amount" })
            },

            Hidden = new HashSet<string> { "PostFx/DisableSsr", "General/DefaultsVersion", "Reflections/ForceRealtimeProbes" },

            Names = new Dictionary<string, string>
            {
                ["Keys/PresetKey"] = "Compare key"
            },

            Switches = new Dictionary<string, string>
            {
                ["Particles/LightNormalFactor"] = "UseLightNormal",
                ["Rendering/TreeLodMultiplier"] = "UseTreeLod"
            },

            Needs = new Dictionary<string, string>
            {
                ["Shadows/CascadeSplit1"] = "UseCascadeSplit",
                ["Shadows/CascadeSplit2"] = "UseCascadeSplit",
                ["Shadows/CascadeSplit3"] = "UseCascadeSplit",
                ["Shadows/GrassShadowDistance"] = "GrassShadows",
                ["Materials/NormalIntensity"] = "NormalBoost",
                ["Surfaces/AnisoLimit"] = "ForceAnisotropic",
                ["PostFx/CasSharpness"] = "CasSharpen"
            },

            Machine = new HashSet<string>
            {
                "Keys/PresetKey",
                "Shadows/UseCascades", "Shadows/Cascades", "Shadows/UseResolution", "Shadows/Resolution",
                "Shadows/UsePixelLightCount", "Shadows/PixelLightCount", "IndirectLight/Quality",
                "PostFx/UseAoSampleCount", "PostFx/AoSampleCount", "PostFx/UseAoDownsampling", "PostFx/AoDownsampling",
                "PostFx/UseAoHighPrecision", "PostFx/AoHighPrecision", "PostFx/SsrResolution", "PostFx/SsrIterationCount",
                "Reflections/UseResolution", "Reflections/Resolution", "Reflections/RefreshSeconds",
                "Surfaces/ForceAnisotropic", "Surfaces/AnisoLimit",
                "Surfaces/UseMipmapLimit", "Surfaces/MipmapLimit",
                "Surfaces/UseStreamingMipmapsMemoryBudget", "Surfaces/StreamingMipmapsMemoryBudget", "DoF/HighResolution", "DoF/BlurSampleCount",
                "Rendering/Enabled", "Rendering/UseRenderScale", "Rendering/RenderScale", "Rendering/Filter",
                "Rendering/UseLodBias", "Rendering/LodBias", "Rendering/UseTreeLod", "Rendering/TreeLodMultiplier",
                "Vegetation/UseDistance", "Vegetation/Distance",
                "Water/UseTessellation", "Water/Tessellation",
                "Water/UseLodDistance", "Water/LodDistance", "Particles/UseTessellation", "Particles/Tessellation"
            }
        };
    }
}
