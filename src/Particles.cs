/*
 * Each Apply sweeps the loaded materials at most every 20 seconds, recording newly qualifying
 * particle materials and handing back those whose shader stopped qualifying. It then writes levels
 * derived from the recorded originals: to every recorded material when the settings changed, and
 * otherwise only to the fresh ones. Restore writes the originals back but keeps the record, so the
 * next Apply rewrites them all.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimVisuals
{
    // Scales the particle materials' translucency, softness, tessellation and light
    // normal factor. The original levels are remembered per material and put back when
    // a term is switched off, when the feature is off, or when a material's shader stops
    // qualifying.
    internal static class Particles
    {
        /// <summary>
        /// Every value written is computed from these saved levels, so repeated applies never
        /// compound.
        /// </summary>
        private static readonly Dictionary<Material, Saved> Original = new Dictionary<Material, Saved>();
        /// <summary>
        /// Materials recorded since the last write; Apply clears the list once they are written.
        /// </summary>
        private static readonly List<Material> Fresh = new List<Material>();
        private static readonly int TranslucencyId = Shader.PropertyToID("_Translucency");
        private static readonly int WrappedDiffuseId = Shader.PropertyToID("_WrappedDiffuse");
        private static readonly int InvFadeId = Shader.PropertyToID("_InvFade");
        private static readonly int TessId = Shader.PropertyToID("_Tess");
        private static readonly int LightNormalFactorId = Shader.PropertyToID("_LightNormalFactor");
        /// <summary>
        /// Null after Restore, so the next Apply counts as a change.
        /// </summary>
        private static string _applied;

        private static readonly UnsuitedMaterials Unsuited = new UnsuitedMaterials();
        private static readonly List<Material> Left = new List<Material>();
        /// <summary>
        /// Starts at 0, so the first Apply sweeps immediately.
        /// </summary>
        private static float _nextSweepAt;

        public static void Apply(PresetValues v)
        {
            if (!v.ParticlesEnabled)
            {
                Restore();
                return;
            }

            if (Time.realtimeSinceStartup >= _nextSweepAt)
            {
                _nextSweepAt = Time.realtimeSinceStartup + 20f;
                Sweep();
            }

            // Every term is contributed only while its own sub-enable is on:
            //   translucency  _Translucency, _WrappedDiffuse
            //   softness      _InvFade
            //   tessellation  _Tess (only where the material had a value)
            //   lighting      _LightNormalFactor
            string key = string.Format("{0}:{1}|{2}:{3}|",
                v.UseParticleTranslucency, v.ParticleTranslucency, v.UseParticleSoftness, v.ParticleSoftness) +
                string.Format("{0}:{1}|{2}:{3}", v.UseParticleTessellation, v.ParticleTessellation,
                    v.UseParticleLightNormal, v.ParticleLightNormal);
            // The eight settings are compared as text. Any difference rewrites every recorded
            // material, while an equal key with nothing fresh returns early.
            bool changed = _applied != key;
            if (!changed && Fresh.Count == 0) return;

            foreach (Material mat in changed ? (IEnumerable<Material>)Original.Keys : Fresh)
            {
                if (mat == null) continue;
                Saved was;
                if (!Original.TryGetValue(mat, out was)) continue;

                // Translucency terms are scaled and clamped to 0..1: at 1.5, an original of 0.8
                // gives 1.2, written as 1, and 0.4 gives 0.6.
                if (mat.HasFloat(TranslucencyId))
                    mat.SetFloat(TranslucencyId, v.UseParticleTranslucency
                        ? Mathf.Clamp01(was.Translucency * v.ParticleTranslucency) : was.Translucency);
                if (mat.HasFloat(WrappedDiffuseId))
                    mat.SetFloat(WrappedDiffuseId, v.UseParticleTranslucency
                        ? Mathf.Clamp01(was.WrappedDiffuse * v.ParticleTranslucency) : was.WrappedDiffuse);
                // Softness scales _InvFade within 0..3: an original of 2 at 2x gives 4, written as
                // 3.
                if (mat.HasFloat(InvFadeId))
                    mat.SetFloat(InvFadeId, v.UseParticleSoftness
                        ? Mathf.Clamp(was.InvFade * v.ParticleSoftness, 0f, 3f) : was.InvFade);
                // Tessellation is replaced, not scaled, clamped to 1..13: a setting of 20 writes
                // 13, and a setting of 0 or off puts the original back. A material whose original
                // was 0 is never touched.
                if (mat.HasFloat(TessId) && was.Tess > 0f)
                    mat.SetFloat(TessId, v.UseParticleTessellation && v.ParticleTessellation > 0f
                        ? Mathf.Clamp(v.ParticleTessellation, 1f, 13f) : was.Tess);
                // A negative setting keeps the original; otherwise the setting itself is written,
                // clamped to 0..1.
                if (mat.HasFloat(LightNormalFactorId))
                    mat.SetFloat(LightNormalFactorId, v.UseParticleLightNormal && v.ParticleLightNormal >= 0f
                        ? Mathf.Clamp01(v.ParticleLightNormal) : was.LightNormalFactor);
            }
            _applied = key;
            Fresh.Clear();
        }

        // A recorded material whose shader stops qualifying gets its levels back and
        // leaves the record; new qualifying materials are recorded.
        private static void Sweep()
        {
            // Departures are gathered into Left and removed in a second loop, so the dictionary is
            // not changed while it is enumerated.
            foreach (var pair in Original)
            {
                if (pair.Key == null) continue;
                if (!GameShaders.Particles.Has(pair.Key)) Left.Add(pair.Key);
            }
            foreach (Material mat in Left)
            {
                Put(mat, Original[mat]);
                Original.Remove(mat);
                Fresh.Remove(mat);
            }
            Left.Clear();

            foreach (Material mat in LoadedMaterials.Get())
            {
                if (mat == null) continue;
                Shader shader = mat.shader;
                if (shader == null || Unsuited.Contains(mat, shader) || Original.ContainsKey(mat)) continue;
                // A material with none of these three levels is rejected for its shader.
                bool hasT = mat.HasFloat(TranslucencyId);
                bool hasS = mat.HasFloat(InvFadeId);
                bool hasL = mat.HasFloat(LightNormalFactorId);
                if (!hasT && !hasS && !hasL)
                {
                    Unsuited.Add(mat, shader);
                    continue;
                }
                // A material that has the levels but whose shader does not qualify is not
                // rejected, so every sweep checks it again.
                if (!GameShaders.Particles.Has(mat)) continue;
                // Missing levels are saved as 0. Writes are guarded by HasFloat, and a Tess of 0
                // leaves tessellation alone.
                Original[mat] = new Saved
                {
                    Translucency = hasT ? mat.GetFloat(TranslucencyId) : 0f,
                    WrappedDiffuse = mat.HasFloat(WrappedDiffuseId) ? mat.GetFloat(WrappedDiffuseId) : 0f,
                    InvFade = hasS ? mat.GetFloat(InvFadeId) : 0f,
                    Tess = mat.HasFloat(TessId) ? mat.GetFloat(TessId) : 0f,
                    LightNormalFactor = hasL ? mat.GetFloat(LightNormalFactorId) : 0f
                };
                Fresh.Add(mat);
            }
        }

        /// <summary>
        /// Original is kept, so these materials are rewritten from the same saved levels when the
        /// feature comes back on.
        /// </summary>
        public static void Restore()
        {
            foreach (var pair in Original)
                if (pair.Key != null) Put(pair.Key, pair.Value);
            _applied = null;
        }

        private static void Put(Material mat, Saved was)
        {
            if (mat.HasFloat(TranslucencyId)) mat.SetFloat(TranslucencyId, was.Translucency);
            if (mat.HasFloat(WrappedDiffuseId)) mat.SetFloat(WrappedDiffuseId, was.WrappedDiffuse);
            if (mat.HasFloat(InvFadeId)) mat.SetFloat(InvFadeId, was.InvFade);
            // As in Apply, tessellation is only written back where the material had a positive
            // value.
            if (mat.HasFloat(TessId) && was.Tess > 0f) mat.SetFloat(TessId, was.Tess);
            if (mat.HasFloat(LightNormalFactorId)) mat.SetFloat(LightNormalFactorId, was.LightNormalFactor);
        }

        private struct Saved
        {
            public float Translucency;
            public float WrappedDiffuse;
            public float InvFade;
            public float Tess;
            public float LightNormalFactor;
        }
    }
}
