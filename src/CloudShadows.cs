/*
 * Darkens the sun's screen-space shadow mask where the sky dome's clouds lie. It reuses the game's
 * cloud material so the shadows follow its texture, opacity, rain and refraction settings. Apply
 * turns the pass on or off and builds it on first use. Each frame, Frame checks that the clouds
 * are live and copies their material properties. It measures the dome's radial height profile
 * whenever the mesh changes and re-records the blit only when the repeat count changes. Rain and
 * the preset strength scale the effect, and Stop empties the buffer when nothing needs drawing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals
{
    internal static class CloudShadows
    {
        private const string ShaderAsset = "Assets/Shaders/CloudShadows.shader";
        internal const int ProfileSamples = 33;

        private static readonly int CloudShadowId = Shader.PropertyToID("_VV_CloudShadow");
        private static readonly int DomeId = Shader.PropertyToID("_VV_Dome");
        private static readonly int DomeSpanId = Shader.PropertyToID("_VV_DomeSpan");
        private static readonly int ProfileId = Shader.PropertyToID("_VV_Profile");
        private static readonly int GameMainTex = Shader.PropertyToID("_MainTex");
        private static readonly int CloudTexId = Shader.PropertyToID("_VV_CloudTex");

        /// <summary>
        /// Cloud material textures copied under the same names onto this material; any the cloud
        /// material lacks become null.
        /// </summary>
        private static readonly int[] Textures =
        {
            Shader.PropertyToID("_RainTex"), Shader.PropertyToID("_RefractionNormal"),
        };

        /// <summary>
        /// Cloud material floats copied under the same names; any the cloud material lacks become
        /// 0.
        /// </summary>
        private static readonly int[] Floats =
        {
            Shader.PropertyToID("_UVScale"), Shader.PropertyToID("_Opacity"),
            Shader.PropertyToID("_Rain"), Shader.PropertyToID("_RainUVScale"),
            Shader.PropertyToID("_RainOpacity"), Shader.PropertyToID("_RefractionScale"),
            Shader.PropertyToID("_RefractionIntensity"), Shader.PropertyToID("_RefractionSpeed"),
        };

        /// <summary>
        /// Read separately so the shadows fade as rain rises.
        /// </summary>
        private static readonly int RainId = Shader.PropertyToID("_Rain");

        private static readonly float[] Profile = new float[ProfileSamples];

        private static PresetValues _v;
        private static bool _attempted;
        private static Material _material;
        private static ScreenPass _pass;
        private static CommandBuffer _draw;
        /// <summary>
        /// Repeat count the buffer is recorded for; 0 means empty, which Applied reports as false.
        /// </summary>
        private static int _builtFor;
        /// <summary>
        /// Mesh the profile was last built from; a reference comparison decides whether to rebuild.
        /// </summary>
        private static Mesh _profiled;
        /// <summary>
        /// The profile extremes in mesh units, padded by 0.01, which Frame scales into a
        /// world-space height span.
        /// </summary>
        private static float _profileTop;
        private static float _profileBottom;
        /// <summary>
        /// Horizontal radius of the dome mesh in mesh units, 1 until the first profile is built.
        /// </summary>
        private static float _meshRadius = 1f;

        internal static int Repeats = 1;
        internal static bool Applied => _builtFor > 0;

        public static void Apply(PresetValues v)
        {
            _v = v;
            if (!v.CloudShadowsEnabled || !EnsurePass())
            {
                Restore();
                return;
            }

            ScreenPasses.Enable(_pass);
        }

        private static bool EnsurePass()
        {
            if (_pass != null)
            {
                return true;
            }

            // A failed load is not retried until Shutdown clears _attempted.
            if (_attempted)
            {
                return false;
            }

            _attempted = true;
            var shader = ShaderBundle.Load<Shader>(ShaderAsset);
            if (shader == null || !shader.isSupported)
            {
                VisualsPlugin.Log.LogWarning(
                    "[cloud shadows] shader unavailable on this platform; cloud shadows stay off.");
                return false;
            }

            _material = new Material(shader)
            {
                name = "ValheimVisuals Cloud Shadows",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _pass = new ScreenPass("cloud shadows", 5) { Frame = Frame };
            // Drawn into the sun's screen-space shadow mask.
            _draw = _pass.OnSun(LightEvent.AfterScreenspaceMask);
            ScreenPasses.Register(_pass);
            return true;
        }

        private static void Frame(Camera cam, Light sun)
        {
            var clouds = EnvMan.instance != null ? EnvMan.instance.m_clouds : null;
            var material = clouds != null ? clouds.sharedMaterial : null;
            var filter = clouds != null ? clouds.GetComponent<MeshFilter>() : null;
            // Clouds count as live only when the renderer is enabled and active and has a material
            // and a mesh. If any piece is missing, the pass stops.
            var live = clouds != null && clouds.enabled && clouds.gameObject.activeInHierarchy
                       && material != null && filter != null && filter.sharedMesh != null;

            var rain = live && material.HasProperty(RainId) ? material.GetFloat(RainId) : 0f;
            // Strength 0.8 with rain 0.5 gives 0.4. Full rain or zero strength drops below 0.001
            // and stops drawing.
            var strength = Mathf.Clamp01(_v.CloudShadowStrength) * (1f - Mathf.Clamp01(rain));

            if (!live || strength <= 1e-3f)
            {
                Stop();
                return;
            }

            _material.SetTexture(CloudTexId,
                material.HasProperty(GameMainTex) ? material.GetTexture(GameMainTex) : null);

            foreach (var property in Textures)
            {
                _material.SetTexture(property, material.HasProperty(property)
                    ? material.GetTexture(property) : null);
            }

            foreach (var property in Floats)
            {
                _material.SetFloat(property, material.HasProperty(property)
                    ? material.GetFloat(property) : 0f);
            }

            UpdateProfile(filter.sharedMesh);

            var t = clouds.transform;
            var center = t.position;
            var scale = t.lossyScale;
            // The dome centre, and its world radius floored at 1: a scale.x of 500 on a mesh
            // radius of 1 gives 500.
            _material.SetVector(DomeId, new Vector4(center.x, center.y, center.z,
                                                    Mathf.Max(1f, scale.x * _meshRadius)));
            // The vertical scale, then the world heights of the profile top and bottom. With the
            // centre at y 0, scale.y 100 and a top of 0.51, the top is at 51.
            _material.SetVector(DomeSpanId, new Vector4(scale.y, center.y + scale.y * _profileTop,
                                                        center.y + scale.y * _profileBottom, 0));
            _material.SetFloatArray(ProfileId, Profile);
            _material.SetVector(CloudShadowId, new Vector4(strength, 0, 0, 0));

            var repeats = Mathf.Max(1, Repeats);
            // After Stop sets 0, any count of 1 or more triggers a re-record.
            if (repeats != _builtFor)
            {
                _builtFor = repeats;
                _draw.Clear();
                for (var r = 0; r < repeats; r++)
                {
                    _draw.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CurrentActive,
                               _material, 0);
                }
            }
        }

        // Rebuilt only when the cloud mesh changes.
        private static void UpdateProfile(Mesh mesh)
        {
            if (mesh == _profiled)
            {
                return;
            }
            _profiled = mesh;

            var bounds = mesh.bounds;
            // Horizontal radius from the bounds, at least 0.001; a readable mesh replaces it with
            // the vertex scan.
            _meshRadius = Mathf.Max(1e-3f, Mathf.Max(bounds.extents.x, bounds.extents.z));

            if (!mesh.isReadable)
            {
                // Unreadable mesh: approximate the dome from its bounds.
                for (var i = 0; i < ProfileSamples; i++)
                {
                    var u = i / (float)(ProfileSamples - 1);
                    // Heights fall from the top of the bounds at the centre to the bottom at the
                    // rim along u². At sample 16, u = 0.5, so the height is a quarter of the way
                    // down.
                    Profile[i] = Mathf.Lerp(bounds.max.y, bounds.min.y, u * u);
                }
            }
            else
            {
                _meshRadius = DomeProfile.Build(mesh.vertices, Profile);
            }

            _profileTop = float.MinValue;
            _profileBottom = float.MaxValue;
            foreach (var height in Profile)
            {
                _profileTop = Mathf.Max(_profileTop, height);
                _profileBottom = Mathf.Min(_profileBottom, height);
            }
            // The padding keeps the span non-zero even for a flat profile.
            _profileTop += 0.01f;
            _profileBottom -= 0.01f;

            VisualsPlugin.Log.LogInfo($"[cloud shadows] cloud dome {mesh.name}: " +
                                      $"{mesh.vertexCount} vertices, height {Profile[0]:F3} in " +
                                      $"the middle, {Profile[ProfileSamples / 2]:F3} half way, " +
                                      $"{Profile[ProfileSamples - 1]:F3} at the rim (mesh units).");
        }

        private static void Stop()
        {
            // If the buffer is already empty, clearing is skipped, so repeated stops cost nothing.
            if (_builtFor == 0)
            {
                return;
            }

            _draw.Clear();
            _builtFor = 0;
        }

        public static void Restore()
        {
            Stop();
            if (_pass != null) ScreenPasses.Disable(_pass);
        }

        public static void Shutdown()
        {
            Restore();
            if (_pass != null)
            {
                ScreenPasses.Unregister(_pass);
                _pass.Release();
            }
            _pass = null;
            _draw = null;
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null;
            // Cleared so a rebuilt pass measures the dome again.
            _profiled = null;
            _attempted = false;
        }
    }
}
