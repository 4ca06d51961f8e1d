using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMods.Shared;

namespace ValheimVisuals;

/// A map of the water volumes' corner depths around the camera, one cell per 64 m zone, handed to
/// the water material.
internal static class GameWaterSurface
{
    private const int Reach = 5;
    private const int Corners = Reach * 2 + 2;
    private const float ZoneSize = 64f;
    private const float HalfZoneSize = 32f;

    private static readonly FieldInfo NormalizedDepth = AccessTools.Field(typeof(WaterVolume), "m_normalizedDepth");

    private static readonly int DepthId = Shader.PropertyToID("_VV_ZoneDepth");
    private static readonly int AreaId = Shader.PropertyToID("_VV_ZoneDepthArea");
    private static readonly int TimeId = Shader.PropertyToID("_VV_WaterTime");
    private static readonly int WaterTimeId = Shader.PropertyToID("_WaterTime");

    private static readonly float[] Depths = new float[Corners * Corners];

    private static Texture2D _texture;
    private static int _originX = int.MinValue, _originZ, _volumes = -1;
    private static float _next;

    /// The material is the instance the surface refresh has just updated, with the camera's position.
    public static void Bind(Material material, Vector3 eye)
    {
        if (_texture == null)
        {
            // RFloat, so the depths go in as they are.
            _texture = new(Corners, Corners, TextureFormat.RFloat, false, true)
            {
                name = "ValheimVisuals zone depths",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }

        // Refilled when the camera crosses into another zone, when the set of volumes changes, or
        // once a second.
        var ox = Mathf.FloorToInt((eye.x + HalfZoneSize) / ZoneSize) - Reach;
        var oz = Mathf.FloorToInt((eye.z + HalfZoneSize) / ZoneSize) - Reach;
        var volumes = WaterVolume.Instances.Count;
        if (ox != _originX || oz != _originZ || volumes != _volumes || Time.unscaledTime >= _next)
        {
            _originX = ox;
            _originZ = oz;
            _volumes = volumes;
            _next = Time.unscaledTime + 1f;
            Fill(ox, oz);
        }

        material.SetTexture(DepthId, _texture);
        material.SetVector(AreaId, new(ox * ZoneSize - HalfZoneSize,
                                       oz * ZoneSize - HalfZoneSize,
                                       1f / ZoneSize, Corners));

        // The game's water time, taken from the first water surface that has it; zero when there
        // is none.
        var time = 0f;
        foreach (var water in WaterVolume.Instances)
            if (water != null && water.m_waterSurface != null)
            {
                var m = water.m_waterSurface.sharedMaterial;
                if (m != null && m.HasFloat(WaterTimeId)) { time = m.GetFloat(WaterTimeId); break; }
            }
        material.SetFloat(TimeId, time);
    }

    private static void Fill(int cx, int cz)
    {
        // Cells without a volume stay at zero.
        System.Array.Clear(Depths, 0, Depths.Length);

        if (NormalizedDepth != null)
            foreach (var volume in WaterVolume.Instances)
            {
                if (volume == null || !volume.m_useGlobalWind) continue;
                if (NormalizedDepth.GetValue(volume) is not float[] n || n.Length < 4) continue;

                var p = volume.transform.position;
                var gx = Mathf.FloorToInt((p.x + HalfZoneSize) / ZoneSize) - cx;
                var gz = Mathf.FloorToInt((p.z + HalfZoneSize) / ZoneSize) - cz;
                if (gx < 0 || gz < 0 || gx + 1 >= Corners || gz + 1 >= Corners) continue;

                // The volume's four corner depths, into the corners of its cell.
                Depths[(gz * Corners) + gx] = n[3];
                Depths[(gz * Corners) + gx + 1] = n[2];
                Depths[((gz + 1) * Corners) + gx] = n[0];
                Depths[((gz + 1) * Corners) + gx + 1] = n[1];
            }

        _texture.SetPixelData(Depths, 0);
        _texture.Apply(false);
    }

    /// Frees the texture; the next bind builds and fills a new one.
    public static void Release()
    {
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
        _texture = null;
        _originX = int.MinValue;
        _volumes = -1;
    }
}
