using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace ValheimVisuals;

/// Adds a visual tree to BepInEx.ConfigurationManager's F1 window.
///
/// BepInEx.ConfigurationManager flattens every section in config-file order. Its tags are a public
/// contract, and its order tag is what reorders the list.
///
/// The sections stay where BepInEx wrote them, so the file is untouched. Everything here is a
/// display detail.
internal static class ConfigLayout
{
    /// The order the list should read in. Names the sections and the entries in them as they sit
    /// in the file. The numbers are the distance from the top of the list, reversed.
    private static readonly (string Category, string[] Entries)[] Layout =
    {
        ("01 - General", new[] { "General/Enabled", "Keys/PresetKey" }),
        ("02 - Contact shadows", new[] { "ContactShadows/Enabled", "ContactShadows/Strength", "ContactShadows/Length", "ContactShadows/Distance", "ContactShadows/Thickness" }),
        ("03 - GTAO", new[] { "Gtao/Enabled", "Gtao/Strength", "Gtao/Radius", "Gtao/Thickness", "Gtao/Quality" }),
        ("04 - Indirect light", new[] { "IndirectLight/Enabled", "IndirectLight/Intensity", "IndirectLight/Radius", "IndirectLight/Thickness", "IndirectLight/Quality" }),
        ("05 - Caustics", new[] { "Caustics/Enabled", "Caustics/Strength", "Caustics/Size", "Caustics/Speed", "Caustics/MaxDepth", "Caustics/ColourSplit" }),
        ("06 - Cloud shadows", new[] { "CloudShadows/Enabled", "CloudShadows/Strength" }),
        ("07 - Materials", new[] { "Materials/NormalBoost", "Materials/NormalIntensity", "Surfaces/FixSnowSpeckle" }),
        ("08 - Particles", new[] { "Particles/Enabled", "Particles/UseTranslucency", "Particles/Translucency", "Particles/UseSoftness", "Particles/Softness", "Particles/UseTessellation", "Particles/Tessellation", "Particles/UseLightNormal", "Particles/LightNormalFactor" }),
        ("09 - Water", new[] { "Water/Enabled", "Water/UseTessellation", "Water/Tessellation", "Water/UseRefraction", "Water/RefractionScale", "Water/RefractionMax", "Water/UseNormalPower", "Water/NormalPower", "Water/UseLodDistance", "Water/LodDistance", "Water/UseSmoothness", "Water/Smoothness", "Water/UseMetallic", "Water/Metallic" }),
        ("10 - Shadows", new[] { "Shadows/Enabled", "Shadows/Distance", "Shadows/UseDistance", "Shadows/UseCascades", "Shadows/Cascades", "Shadows/UseCascadeSplit", "Shadows/CascadeSplit1", "Shadows/CascadeSplit2", "Shadows/CascadeSplit3", "Shadows/UseResolution", "Shadows/Resolution", "Shadows/UseProjection", "Shadows/Projection", "Shadows/UseNearPlaneOffset", "Shadows/NearPlaneOffset", "Shadows/UsePixelLightCount", "Shadows/PixelLightCount" }),
        ("11 - Post-processing", new[] { "PostFx/Enabled", "PostFx/Antialiasing", "PostFx/CasSharpen", "PostFx/CasSharpness", "PostFx/AmbientOcclusion", "PostFx/AoEvenFar", "PostFx/UseAoIntensity", "PostFx/AoIntensity", "PostFx/UseAoRadius", "PostFx/AoRadius", "PostFx/UseAoForwardCompatibility", "PostFx/AoForwardCompatibility", "PostFx/UseAoIntensityFar", "PostFx/AoIntensityFar", "PostFx/UseAoFarDistance", "PostFx/AoFarDistance", "PostFx/UseAoSampleCount", "PostFx/AoSampleCount", "PostFx/UseAoDownsampling", "PostFx/AoDownsampling", "PostFx/UseAoHighPrecision", "PostFx/AoHighPrecision", "PostFx/UseAoAmbientOnly", "PostFx/AoAmbientOnly", "PostFx/UseTaaSharpen", "PostFx/TaaSharpen", "PostFx/UseTaaMotionBlending", "PostFx/TaaMotionBlending", "PostFx/UseTaaSpread", "PostFx/TaaSpread", "PostFx/Vignette", "PostFx/VignetteIntensity", "PostFx/VignetteSmoothness", "PostFx/VignetteRoundness", "PostFx/SsrEnabled", "PostFx/SsrIntensity", "PostFx/SsrResolution", "PostFx/SsrIterationCount", "PostFx/SsrMaxDistance", "PostFx/DisableSsr" }),
        ("12 - Grass", new[] { "Vegetation/Enabled", "Vegetation/Distance", "Vegetation/UseDistance", "Vegetation/UseAmount", "Vegetation/Amount" }),
        ("13 - Reflections", new[] { "Reflections/Enabled", "Reflections/Resolution", "Reflections/UseResolution", "Reflections/RefreshSeconds", "Reflections/SmoothRefresh", "Reflections/DisableEnvironmentReflections", "Reflections/ForceRealtimeProbes" }),
        ("14 - Textures", new[] { "Surfaces/Enabled", "Surfaces/ForceAnisotropic", "Surfaces/AnisoLimit", "Surfaces/UseMipmapLimit", "Surfaces/MipmapLimit", "Surfaces/UseStreamingMipmapsMemoryBudget", "Surfaces/StreamingMipmapsMemoryBudget" }),
        ("15 - Depth of field", new[] { "DoF/Enabled", "DoF/MaxBlurSize", "DoF/FocalSize", "DoF/Aperture", "DoF/HighResolution", "DoF/BlurSampleCount" }),
        ("16 - Rendering", new[] { "Rendering/Enabled", "Rendering/UseRenderScale", "Rendering/RenderScale", "Rendering/Filter", "Rendering/UseLodBias", "Rendering/LodBias", "Rendering/UseTreeLod", "Rendering/TreeLodMultiplier" }),
    };

    /// Bookkeeping entries with no place in the list.
    private static readonly HashSet<string> Hidden = new()
    {
        "PostFx/DisableSsr",
        "General/DefaultsVersion",
        "Reflections/ForceRealtimeProbes",
    };

    /// Title-cased runs that are all acronym: "Ao" -> "AO", "Taa" -> "TAA".
    private static readonly Dictionary<string, string> Acronyms = new()
    {
        ["Ao"] = "AO", ["Taa"] = "TAA", ["Ssr"] = "SSR", ["Lod"] = "LOD", ["Gtao"] = "GTAO",
        ["Fxaa"] = "FXAA", ["Cas"] = "CAS", ["Do"] = "DoF", ["Aniso"] = "Anisotropic",
    };

    /// Overrides where spacing alone would read wrongly.
    private static readonly Dictionary<string, string> Names = new()
    {
        ["Keys/PresetKey"] = "Compare key",
    };

    /// Binds one setting in a given section: the section and key the file already understands,
    /// plus where that key sits in the list. The given tags are kept, so the typed slider ranges
    /// still apply.
    internal static ConfigEntry<T> BindListed<T>(
        this ConfigFile cfg, string section, string key, T value, string description) =>
        cfg.BindListed(section, key, value,
            new ConfigDescription(description));

    internal static ConfigEntry<T> BindListed<T>(
        this ConfigFile cfg, string section, string key, T value, ConfigDescription description) =>
        cfg.Bind(section, key, value, new ConfigDescription(
            description.Description,
            description.AcceptableValues,
            description.Tags.Append(Attributes(section, key)).ToArray()));

    /// The attributes one setting is given: its label, its category and place in the list, and
    /// whether it is shown at all.
    internal static ConfigurationManagerAttributes Attributes(string section, string key)
    {
        var path = section + "/" + key;
        var attributes = new ConfigurationManagerAttributes
        {
            DispName = Names.TryGetValue(path, out var name) ? name : Words(key),
        };

        foreach (var (category, entries) in Layout)
        {
            var at = System.Array.IndexOf(entries, path);
            if (at < 0) continue;
            attributes.Category = category;
            attributes.Order = 1000 - at;
        }

        if (Hidden.Contains(path)) attributes.Browsable = false;

        return attributes;
    }

    /// A settings key rendered as a label: "DisableSsr" -> "Disable SSR".
    internal static string Words(string key)
    {
        if (key.Contains(" ")) return key;

        var runs = new List<string>();
        var run = new StringBuilder();
        for (var i = 0; i < key.Length; i++)
        {
            var c = key[i];
            var breaks = i > 0 && ((char.IsUpper(c) && !char.IsUpper(key[i - 1]))
                                || (char.IsDigit(c) && !char.IsDigit(key[i - 1])));
            if (breaks)
            {
                runs.Add(run.ToString());
                run.Clear();
            }
            run.Append(c);
        }
        runs.Add(run.ToString());

        for (var i = 0; i < runs.Count; i++)
        {
            if (Acronyms.TryGetValue(runs[i], out var acronym)) runs[i] = acronym;
            else if (i > 0 && runs[i].Length > 1 && !runs[i].All(char.IsUpper))
                runs[i] = char.ToLowerInvariant(runs[i][0]) + runs[i][1..];
        }

        return string.Join(" ", runs);
    }
}
