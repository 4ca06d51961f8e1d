using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimVisuals
{
    // _BumpScale is the lever the artist gave every material, so reading each one's
    // original value and only ever writing the product is exact rather than an estimate.
    // The original is remembered by instance, not by shader.
    //
    // Which materials qualify comes from the game's own list of normal-mapped shaders,
    // and a material also needs the lever and an assigned normal map.
    //
    // Rejections carry the shader they were made for, so a material that is moved to
    // another shader comes back to be checked again.
    internal static class Materials
    {
        private static readonly Dictionary<Material, float> Original = new Dictionary<Material, float>();
        private static float _applied;
        private static readonly int BumpScaleId = Shader.PropertyToID("_BumpScale");
        private static readonly int BumpMapId = Shader.PropertyToID("_BumpMap");

        private static readonly List<Material> Fresh = new List<Material>();
        private static readonly UnsuitedMaterials Unsuited = new UnsuitedMaterials();
        private static readonly List<Material> Left = new List<Material>();
        private static float _nextSweepAt;

        public static void Apply(PresetValues v)
        {
            // Disabled or at natural strength, the game's own values stand.
            if (!v.NormalBoostEnabled || v.NormalIntensity <= 0f)
            {
                Restore();
                return;
            }

            if (Time.realtimeSinceStartup >= _nextSweepAt)
            {
                _nextSweepAt = Time.realtimeSinceStartup + 20f;
                Sweep();
            }

            // New entries since the last apply (materials coming to life for the first
            // time) end up at the new value alongside everything else.
            bool changed = !Mathf.Approximately(_applied, v.NormalIntensity);
            if (!changed && Fresh.Count == 0) return;

            if (changed)
            {
                foreach (var pair in Original)
                {
                    if (pair.Key == null) continue;
                    pair.Key.SetFloat(BumpScaleId, pair.Value * v.NormalIntensity);
                }
            }
            else
            {
                foreach (Material mat in Fresh)
                {
                    if (mat == null) continue;
                    mat.SetFloat(BumpScaleId, Original[mat] * v.NormalIntensity);
                }
            }
            _applied = v.NormalIntensity;
            Fresh.Clear();
        }

        private static void Sweep()
        {
            // A recorded material whose shader no longer qualifies gets its original
            // value back and leaves the record.
            foreach (var pair in Original)
            {
                if (pair.Key == null) continue;
                if (!GameShaders.NormalMapped.Has(pair.Key)) Left.Add(pair.Key);
            }
            foreach (Material mat in Left)
            {
                mat.SetFloat(BumpScaleId, Original[mat]);
                Original.Remove(mat);
                Fresh.Remove(mat);
            }
            Left.Clear();

            foreach (Material mat in LoadedMaterials.Get())
            {
                if (mat == null) continue;
                Shader shader = mat.shader;
                if (shader == null || Unsuited.Contains(mat, shader)) continue;

                // Unrecorded only.
                if (!Original.ContainsKey(mat))
                {
                    if (!mat.HasFloat(BumpScaleId) || !mat.HasTexture(BumpMapId))
                    {
                        Unsuited.Add(mat, shader);
                        continue;
                    }
                    if (!GameShaders.NormalMapped.Has(mat)) continue;
                    if (mat.GetTexture(BumpMapId) == null) continue;
                    Original[mat] = mat.GetFloat(BumpScaleId);
                    Fresh.Add(mat);
                }
            }
        }

        public static void Restore()
        {
            foreach (var pair in Original)
                if (pair.Key != null) pair.Key.SetFloat(BumpScaleId, pair.Value);
            _applied = 0f;
        }
    }

    // All loaded materials, looked up at most once per frame. Shared by the normal and
    // particle sweeps.
    internal static class LoadedMaterials
    {
        private static int _frame = -1;
        private static Material[] _all;

        public static Material[] Get()
        {
            if (_frame != Time.frameCount || _all == null)
            {
                _all = Resources.FindObjectsOfTypeAll<Material>();
                _frame = Time.frameCount;
            }
            return _all;
        }
    }
}
