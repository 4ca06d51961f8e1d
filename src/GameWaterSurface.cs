/*
 * Feeds the game's water state to this plugin's shaders. Level picks the surface height of the
 * nearest global-wind water volume. Bind keeps one 12 by 12 float texture of the volumes'
 * normalized corner depths, covering 11 zones per axis around the eye. It sets that texture on a
 * material together with its placement and the game's water animation time. The texture and the
 * zone it was filled for are shared static state, created on the first Bind and dropped by
 * Release.
 */
using HarmonyLib;
using ValheimMods.Shared;
using System.Reflection;
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// The game's own water surface and depths, read from its water volumes for this plugin's
    /// shaders.
    /// </summary>
    internal static class GameWaterSurface
    {
        // Zones on each side of the eye's zone that the depth texture covers.
        private const int Reach = 5;
        /// <summary>
        /// Eleven zones, the eye's own plus Reach on each side, span twelve corners per axis.
        /// </summary>
        private const int Corners = 12;

        /// <summary>
        /// Read by reflection. If the field is not found this is null, and every depth stays 0.
        /// </summary>
        private static readonly FieldInfo NormalizedDepth = AccessTools.Field(typeof(WaterVolume), "m_normalizedDepth");

        private static readonly int DepthId = Shader.PropertyToID("_VV_ZoneDepth");
        private static readonly int AreaId = Shader.PropertyToID("_VV_ZoneDepthArea");
        private static readonly int TimeId = Shader.PropertyToID("_VV_WaterTime");
        private static readonly int WaterTimeId = Shader.PropertyToID("_WaterTime");

        private static Texture2D _texture;
        private static readonly float[] Depths = new float[Corners * Corners];

        /// <summary>
        /// int.MinValue and -1 match no real origin or volume count, so the first Bind always fills
        /// the texture.
        /// </summary>
        private static int _originX = int.MinValue;
        private static int _originZ;
        private static int _volumes = -1;
        private static float _next;

        /// <summary>
        /// The surface height of the global-wind water volume nearest the eye on the ground
        /// plane, or the given sea level where there is none.
        /// </summary>
        public static float Level(Vector3 eye, float sea)
        {
            float nearest = float.MaxValue;

            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume == null || !volume.m_useGlobalWind)
                    continue;

                Vector3 position = volume.transform.position;
                float dx = position.x - eye.x, dz = position.z - eye.z;
                // Squared distance on the ground plane is enough for comparing; on a tie, the
                // earlier volume wins.
                float distance = (dx * dx) + (dz * dz);

                if (distance < nearest)
                {
                    nearest = distance;
                    sea = position.y + volume.m_surfaceOffset;
                }
            }

            return sea;
        }

        /// <summary>
        /// Binds a texture of the water volumes' normalized depths, one value per zone corner
        /// around the eye, with its area and the water's animation time. The texture is
        /// refilled when the eye changes zone, the volume count changes, or a second has passed.
        /// </summary>
        public static void Bind(Material material, Vector3 eye)
        {
            if (_texture == null)
            {
                _texture = new Texture2D(Corners, Corners, TextureFormat.RFloat, false, true)
                {
                    name = "ValheimVisuals zone depths"
                };

                _texture.filterMode = FilterMode.Bilinear;
                _texture.wrapMode = TextureWrapMode.Clamp;
                _texture.hideFlags = HideFlags.HideAndDontSave;
            }

            // Rounds to the nearest zone centre, since zones are centred on multiples of the zone
            // size S. An eye at x = 1.4S gives floor(1.9) = 1, so the origin is 1 − 5 = −4.
            int originX = Mathf.FloorToInt((eye.x + 0.5f * ZoneSystem.c_ZoneSize)
                / ZoneSystem.c_ZoneSize) - Reach;
            int originZ = Mathf.FloorToInt((eye.z + 0.5f * ZoneSystem.c_ZoneSize)
                / ZoneSystem.c_ZoneSize) - Reach;
            int volumes = WaterVolume.Instances.Count;

            if (originX != _originX || originZ != _originZ || volumes != _volumes
                || Time.unscaledTime >= _next)
            {
                _originX = originX;
                _originZ = originZ;
                _volumes = volumes;
                _next = Time.unscaledTime + 1f;
                Fill(originX, originZ);
            }

            material.SetTexture(DepthId, _texture);
            // x and y are the origin zone's lower corner in world space, z converts world units to
            // zones, and w is the corner count.
            material.SetVector(AreaId, new Vector4(
                originX * ZoneSystem.c_ZoneSize - 0.5f * ZoneSystem.c_ZoneSize,
                originZ * ZoneSystem.c_ZoneSize - 0.5f * ZoneSystem.c_ZoneSize,
                1f / ZoneSystem.c_ZoneSize, Corners));

            // The time the game's own water material animates with.
            float time = 0f;

            // Taken from the first water material that has _WaterTime; 0 when none does.
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                Material mat = volume != null && volume.m_waterSurface != null
                    ? volume.m_waterSurface.sharedMaterial : null;

                if (mat != null && mat.HasFloat(WaterTimeId))
                {
                    time = mat.GetFloat(WaterTimeId);
                    break;
                }
            }

            material.SetFloat(TimeId, time);
        }

        private static void Fill(int originX, int originZ)
        {
            System.Array.Clear(Depths, 0, Depths.Length);

            if (NormalizedDepth != null)
            {
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (volume == null || !volume.m_useGlobalWind)
                        continue;

                    // Volumes whose field is not a float array of at least four entries are
                    // skipped.
                    if (!(NormalizedDepth.GetValue(volume) is float[] depth) || depth.Length < 4)
                        continue;

                    Vector3 position = volume.transform.position;
                    int cellX = Mathf.FloorToInt((position.x + 0.5f * ZoneSystem.c_ZoneSize)
                        / ZoneSystem.c_ZoneSize) - originX;
                    int cellZ = Mathf.FloorToInt((position.z + 0.5f * ZoneSystem.c_ZoneSize)
                        / ZoneSystem.c_ZoneSize) - originZ;

                    // Keeps the volume's cell and its far corners inside the grid, so cells run
                    // from 0 to 10.
                    if (cellX < 0 || cellZ < 0 || cellX + 1 >= Corners || cellZ + 1 >= Corners)
                        continue;

                    // Corner 3 goes to the cell's low-x, low-z corner, 2 to high x and low z, 0 to
                    // low x and high z, and 1 to high x and high z. Rows run along z, and a corner
                    // shared with a neighbour takes the later volume's value.
                    Depths[(cellZ * Corners) + cellX] = depth[3];
                    Depths[(cellZ * Corners) + cellX + 1] = depth[2];
                    Depths[((cellZ + 1) * Corners) + cellX] = depth[0];
                    Depths[((cellZ + 1) * Corners) + cellX + 1] = depth[1];
                }
            }

            // One float per texel fills the RFloat format's 144 texels, and Apply(false) uploads
            // them without building mipmaps.
            _texture.SetPixelData(Depths, 0);
            _texture.Apply(false);
        }

        /// <summary>
        /// Destroys the depth texture and forces the next bind to refill it.
        /// </summary>
        public static void Release()
        {
            if (_texture != null)
                Object.Destroy(_texture);

            _texture = null;
            // Resetting these makes the next Bind create and fill a new texture.
            _originX = int.MinValue;
            _volumes = -1;
        }
    }
}
