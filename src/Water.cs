using System.Collections.Generic;
using UnityEngine;

namespace ValheimVisuals
{
    // Writes the [Water] values into the game's own water shader, Custom/Water. Each
    // property is written only while its Use flag is on, and each material's own value
    // is kept the first time it is written (OwnedSetting) and goes back when the flag
    // turns off, when the section is off or yields to ValheimWater, and on Restore.
    //
    // Water loads with its zones, so Track gives the current values to the surfaces of
    // water volumes that appeared since the last Apply; Apply sweeps every loaded
    // material.
    internal static class Water
    {
        private static readonly ShaderSet WaterShader = new ShaderSet("Custom/Water");
        private static readonly int TessellationId = Shader.PropertyToID("_Tessellation");
        private static readonly int RefractionScaleId = Shader.PropertyToID("_RefractionScale");
        private static readonly int RefractionMaxId = Shader.PropertyToID("_RefractionMax");
        private static readonly int NormalPowerId = Shader.PropertyToID("_NormalPower");
        private static readonly int WaveLodDistanceId = Shader.PropertyToID("_WaveLodDistance");
        private static readonly int FarSeaDistanceId = Shader.PropertyToID("_FarSeaDistance");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int[] Ids =
        {
            TessellationId, RefractionScaleId, RefractionMaxId, NormalPowerId,
            WaveLodDistanceId, FarSeaDistanceId, SmoothnessId, MetallicId
        };

        private static readonly Dictionary<Material, OwnedSetting<float>[]> Owned = new Dictionary<Material, OwnedSetting<float>[]>();
        private static PresetValues _applied;
        private static bool _active;

        public static void Apply(PresetValues v)
        {
            if (!v.WaterEnabled)
            {
                Restore();
                return;
            }

            _applied = v;
            _active = true;
            foreach (Material mat in LoadedMaterials.Get())
            {
                if (mat != null && WaterShader.Has(mat)) Write(mat, v);
            }
        }

        public static void Track()
        {
            if (!_active) return;
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                Material mat = volume != null && volume.m_waterSurface != null
                    ? volume.m_waterSurface.sharedMaterial : null;
                if (mat != null && !Owned.ContainsKey(mat) && WaterShader.Has(mat)) Write(mat, _applied);
            }
        }

        public static void Restore()
        {
            foreach (KeyValuePair<Material, OwnedSetting<float>[]> pair in Owned)
            {
                if (pair.Key == null) continue;
                foreach (OwnedSetting<float> s in pair.Value) s.Restore();
            }
            Owned.Clear();
            _active = false;
        }

        private static void Write(Material mat, PresetValues v)
        {
            if (!Owned.TryGetValue(mat, out OwnedSetting<float>[] s))
            {
                s = new OwnedSetting<float>[Ids.Length];
                for (int i = 0; i < Ids.Length; i++)
                {
                    int id = Ids[i];
                    s[i] = new OwnedSetting<float>(() => mat.GetFloat(id), x => mat.SetFloat(id, x));
                }
                Owned.Add(mat, s);
            }

            s[0].Apply(v.UseWaterTessellation, v.WaterTessellation);
            s[1].Apply(v.UseWaterRefraction, v.WaterRefractionScale);
            s[2].Apply(v.UseWaterRefraction, v.WaterRefractionMax);
            s[3].Apply(v.UseWaterNormalPower, v.WaterNormalPower);
            // The waves hand over to the far sea at the same distance, so the two meet.
            s[4].Apply(v.UseWaterLodDistance, v.WaterLodDistance);
            s[5].Apply(v.UseWaterLodDistance, v.WaterLodDistance);
            s[6].Apply(v.UseWaterSmoothness, v.WaterSmoothness);
            s[7].Apply(v.UseWaterMetallic, v.WaterMetallic);
        }
    }
}
