/*
 * Recognises materials by their shader. Each ShaderSet answers whether a material's shader name is
 * in a fixed list, checking the name once per shader instance. UnsuitedMaterials records a
 * material together with the shader it had, so the record no longer applies once that material's
 * shader changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// The shader names of this game's own, for telling game materials apart from everything
    /// else that shares the material list.
    /// </summary>
    internal static class GameShaders
    {
        /// <summary>
        /// The shaders whose materials take normal-map changes.
        /// </summary>
        public static readonly ShaderSet NormalMapped = new ShaderSet(
            "Autodesk Interactive",
            "Custom/AlphaParticle", "Custom/Blob", "Custom/Bonemass", "Custom/Creature",
            "Custom/Flow", "Custom/FlowOpaque", "Custom/Grass", "Custom/Piece", "Custom/Rug",
            "Custom/ShadowBlob", "Custom/SkyObject", "Custom/StaticRock", "Custom/Tar",
            "Custom/Trilinearmap", "Custom/Vegetation", "Custom/Yggdrasil", "Custom/Yggdrasil_root",
            "Valheim/Snow Mesh",
            "Particles/Standard Surface2", "Particles/Standard Unlit", "Particles/Standard Unlit2",
            "Standard", "Standard (Specular setup)", "Standard TwoSided");

        /// <summary>
        /// Terrain's shader.
        /// </summary>
        public static readonly ShaderSet Terrain = new ShaderSet("Custom/Heightmap");

        /// <summary>
        /// The particle, cloud and mist shaders.
        /// </summary>
        public static readonly ShaderSet Particles = new ShaderSet(
            "Lux Lit Particles/ Bumped", "Lux Lit Particles/ Tess Bumped",
            "Custom/LitParticles", "Custom/Clouds",
            "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Alpha Blended Premultiply");
    }

    /// <summary>Materials kept as they are, each with the shader it had when it was added.</summary>
    internal sealed class UnsuitedMaterials
    {
        /// <summary>
        /// Maps a material's instance id to the instance id of the shader it had when added.
        /// </summary>
        private readonly Dictionary<int, int> _shaderOf = new Dictionary<int, int>();

        public bool Contains(Material mat, Shader shader)
        {
            // Returns false for materials never added and for ones whose shader has since been
            // swapped.
            return _shaderOf.TryGetValue(mat.GetInstanceID(), out int id) && id == shader.GetInstanceID();
        }

        public void Add(Material mat, Shader shader)
        {
            // Adding the same material again overwrites the recorded shader, so only the latest
            // one counts.
            _shaderOf[mat.GetInstanceID()] = shader.GetInstanceID();
        }
    }

    /// <summary>
    /// A set of shader names, with the answer memoised per shader instance.
    /// </summary>
    internal sealed class ShaderSet
    {
        private readonly HashSet<string> _names;
        /// <summary>
        /// Maps a shader instance id to its membership. This is never cleared, so each shader's
        /// name is compared at most once.
        /// </summary>
        private readonly Dictionary<int, bool> _known = new Dictionary<int, bool>();

        public ShaderSet(params string[] names)
        {
            _names = new HashSet<string>(names);
        }

        public bool Has(Material mat)
        {
            Shader shader = mat.shader;

            // A material without a shader is never in a set, and nothing is cached for it.
            if (shader == null)
                return false;

            int id = shader.GetInstanceID();

            // Two shaders that share a name get separate entries with the same answer.
            if (!_known.TryGetValue(id, out bool has))
                _known[id] = has = _names.Contains(shader.name);

            return has;
        }
    }
}
