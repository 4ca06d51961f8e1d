using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimVisuals;

/// Which materials a fix is for, kept in one place.
internal static class GameShaders
{
    public static readonly ShaderSet NormalMapped = new(
        "Autodesk Interactive",
        "Custom/AlphaParticle",
        "Custom/Blob",
        "Custom/Bonemass",
        "Custom/Creature",
        "Custom/Flow",
        "Custom/FlowOpaque",
        "Custom/Grass",
        "Custom/Piece",
        "Custom/Rug",
        "Custom/ShadowBlob",
        "Custom/SkyObject",
        "Custom/StaticRock",
        "Custom/Tar",
        "Custom/Trilinearmap",
        "Custom/Vegetation",
        "Custom/Yggdrasil",
        "Custom/Yggdrasil_root",
        "Valheim/Snow Mesh",
        "Particles/Standard Surface2",
        "Particles/Standard Unlit",
        "Particles/Standard Unlit2",
        "Standard",
        "Standard (Specular setup)",
        "Standard TwoSided");

    public static readonly ShaderSet Terrain = new("Custom/Heightmap");

    public static readonly ShaderSet Particles = new(
        "Lux Lit Particles/ Bumped",
        "Lux Lit Particles/ Tess Bumped",
        "Custom/LitParticles",
        "Custom/Clouds",
        "Legacy Shaders/Particles/Additive",
        "Legacy Shaders/Particles/Alpha Blended",
        "Legacy Shaders/Particles/Alpha Blended Premultiply");
}

/// Materials found unsuited to a fix, remembered together with the shader they had at the time,
/// so a material whose shader changes is looked at again.
internal sealed class UnsuitedMaterials
{
    private readonly Dictionary<int, int> _shaderOf = new();

    public bool Contains(Material mat, Shader shader) =>
        _shaderOf.TryGetValue(mat.GetInstanceID(), out var id) && id == shader.GetInstanceID();

    public void Add(Material mat, Shader shader) =>
        _shaderOf[mat.GetInstanceID()] = shader.GetInstanceID();
}

/// A set of shaders by name, with the answer cached for each shader.
internal sealed class ShaderSet
{
    private readonly HashSet<string> _names;
    private readonly Dictionary<int, bool> _known = new();

    public ShaderSet(params string[] names) => _names = new(names);

    public bool Has(Material mat)
    {
        var shader = mat.shader;
        if (shader == null) return false;

        // Cached by the shader's instance id, so its name is looked up once.
        var id = shader.GetInstanceID();
        if (!_known.TryGetValue(id, out var known)) _known[id] = known = _names.Contains(shader.name);
        return known;
    }
}
