using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimVisuals
{
    /// <summary>
    /// Stores terrain vertex colours as slightly lifted floats so snow-covered
    /// terrain does not speckle, and puts the byte colours back when off.
    /// Only meshes drawn with a terrain shader are lifted.
    /// </summary>
    internal static class TerrainSnowSpeckle
    {
        /// <summary>The factor the colours are scaled by while lifted.</summary>
        private const float Lift = 1.0001f;

        /// <summary>What the meshes currently carry, so the rewrite can skip when nothing changed.</summary>
        private static bool _enabled;

        /// <summary>Logged once per session; the first failed rewrite is the interesting one.</summary>
        private static bool _warned;

        /// <summary>Re-reads all current heightmap colours and rewrites them per the resolved lift.</summary>
        public static void Apply(PresetValues v)
        {
            bool want = v.SurfacesEnabled && v.FixSnowSpeckle;
            if (want == _enabled)
            {
                return;
            }

            _enabled = want;
            RewriteAll(want);
        }

        /// <summary>Turns the lift off; a no-op if nothing was lifted.</summary>
        public static void Restore()
        {
            if (!_enabled)
            {
                return;
            }

            _enabled = false;
            RewriteAll(false);
        }

        /// <summary>Reapplies the lift to a heightmap whose mesh was just rebuilt.</summary>
        internal static void OnRebuilt(Heightmap hm)
        {
            if (_enabled)
            {
                Rewrite(hm, true);
            }
        }

        /// <summary>Walks every live heightmap, counting the ones actually rewritten.</summary>
        private static void RewriteAll(bool lifted)
        {
            int touched = 0;

            foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
            {
                if (hm != null && Rewrite(hm, lifted))
                {
                    touched++;
                }
            }

            VisualsPlugin.Log.LogInfo(
                $"[surfaces] snow speckle fix {(lifted ? "on" : "off")}: {touched} terrain meshes rewritten");
        }

        /// <summary>
        /// Converts one heightmap's colours to lifted floats or back to bytes;
        /// false when the mesh cannot be read or already has the wanted form.
        /// </summary>
        private static bool Rewrite(Heightmap hm, bool lifted)
        {
            MeshFilter mf = hm.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null || !mesh.isReadable ||
                !mesh.HasVertexAttribute(VertexAttribute.Color))
            {
                return false;
            }

            // The shader is read from the renderer's material, falling back to
            // the heightmap's own.
            MeshRenderer mr = hm.GetComponent<MeshRenderer>();
            Material material = mr != null && mr.sharedMaterial != null ? mr.sharedMaterial : hm.m_material;
            if (lifted && (material == null || !GameShaders.Terrain.Has(material)))
            {
                lifted = false;
            }

            bool isFloat = mesh.GetVertexAttributeFormat(VertexAttribute.Color) == VertexAttributeFormat.Float32;
            if (isFloat == lifted)
            {
                return false;
            }

            if (lifted)
            {
                mesh.GetColors(bytes);
                floats.Clear();
                for (int i = 0; i < bytes.Count; i++)
                {
                    Color32 c = bytes[i];
                    floats.Add(new Color(
                        c.r / 255f * Lift, c.g / 255f * Lift,
                        c.b / 255f * Lift, c.a / 255f * Lift));
                }

                mesh.SetColors(floats);
                if (mesh.GetVertexAttributeFormat(VertexAttribute.Color)
                    != VertexAttributeFormat.Float32 && !_warned)
                {
                    _warned = true;
                    VisualsPlugin.Log.LogWarning(
                        "[surfaces] terrain colours did not stay float; the snow speckle fix has no effect");
                }
            }
            else
            {
                mesh.GetColors(floats);
                bytes.Clear();
                for (int i = 0; i < floats.Count; i++)
                {
                    Color c = floats[i];
                    bytes.Add(new Color(c.r / Lift, c.g / Lift, c.b / Lift, c.a / Lift));
                }

                mesh.SetColors(bytes);
            }

            return true;
        }

        private static readonly List<Color32> bytes = new List<Color32>();

        private static readonly List<Color> floats = new List<Color>();
    }

    /// <summary>
    /// Re-applies the lift the instant a heightmap's mesh is rebuilt.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
    internal static class Patch_Heightmap_RebuildRenderMesh
    {
        private static void Postfix(Heightmap __instance)
        {
            TerrainSnowSpeckle.OnRebuilt(__instance);
        }
    }
}
