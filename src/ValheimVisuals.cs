/*
 * Draws cloud shadows by rendering the cloud dome's cover into a repeating 512×512 texture and
 * setting it as the sun's light cookie. Apply either enables a screen pass, creating the shader,
 * material, cookie and pass on first use, or calls Restore. Each frame the pass calls Frame, which
 * copies the dome material's textures and values, the dome's height profile and the sun's axes
 * into one material. It then records procedural draws into the cookie in a command buffer that
 * runs before the G-buffer. Take and Release hand the cookie to the sun and give the sun back its
 * own cookie size. Shutdown frees everything. DomeProfile turns the dome's vertices into average
 * heights by distance from its axis.
 */
#nullable disable
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using ValheimMods.Shared;

namespace ValheimVisuals
{
    // Cast shadows from the cloud canopy: a cookie on the main light carrying the cloud cover.
    internal static class CloudShadows
    {
        private const string ShaderAsset = "Assets/Shaders/CloudShadows.shader";
        // Cookie size on the sun; the cookie repeats every TileSize.
        internal const float TileSize = 4000f;
        internal const float UvOffset = 0.5f;
        /// <summary>
        /// Square cookie with no depth buffer; the shader fills it with procedural draws, not a
        /// mesh.
        /// </summary>
        private const int CookieResolution = 512;

        private static readonly int OriginId = Shader.PropertyToID("_VV_ShadowOrigin");
        private static readonly int RightId = Shader.PropertyToID("_VV_ShadowRight");
        private static readonly int UpId = Shader.PropertyToID("_VV_ShadowUp");
        private static readonly int ForwardId = Shader.PropertyToID("_VV_ShadowForward");
        private static readonly int CenterId = Shader.PropertyToID("_VV_ShadowCenter");
        private static readonly int DomeId = Shader.PropertyToID("_VV_Dome");
        private static readonly int DomeSpanId = Shader.PropertyToID("_VV_DomeSpan");
        private static readonly int ProfileId = Shader.PropertyToID("_VV_Profile");
        /// <summary>
        /// Copied from the cloud material every frame; a texture the material lacks is set to null.
        /// </summary>
        private static readonly int[] Textures =
        {
            Shader.PropertyToID("_MainTex"), Shader.PropertyToID("_RainTex"), Shader.PropertyToID("_RefractionNormal"),
        };
        /// <summary>
        /// Copied every frame; a value the material lacks is sent as 0. _Rain is also read on its
        /// own to fade the shadows.
        /// </summary>
        private static readonly int[] Floats =
        {
            Shader.PropertyToID("_UVScale"), Shader.PropertyToID("_Opacity"),
            Shader.PropertyToID("_Rain"), Shader.PropertyToID("_RainUVScale"), Shader.PropertyToID("_RainOpacity"),
            Shader.PropertyToID("_RefractionScale"), Shader.PropertyToID("_RefractionIntensity"), Shader.PropertyToID("_RefractionSpeed"),
        };
        private static readonly int RainId = Shader.PropertyToID("_Rain");

        // The cloud dome's height sampled across its radius, plus how many times the cookie is drawn.
        internal const int ProfileSamples = 33;
        /// <summary>
        /// One buffer shared by UpdateProfile and Frame; its samples are in mesh units and are
        /// uploaded as a float array each frame.
        /// </summary>
        private static readonly float[] Profile = new float[ProfileSamples];
        /// <summary>
        /// Dome radius in mesh units; Frame multiplies it by the dome's x scale to get the world
        /// radius.
        /// </summary>
        private static float _meshRadius = 1f;
        /// <summary>
        /// How many draw calls go into the cookie. Values below 1 count as 1, and a new value makes
        /// Frame record the command buffer again.
        /// </summary>
        internal static int Repeats = 1;

        private static PresetValues _v;
        /// <summary>
        /// Set before the shader is loaded, so a failed load is not retried until Shutdown clears
        /// it.
        /// </summary>
        private static bool _attempted;
        private static Material _material;
        private static RenderTexture _cookie;
        private static ScreenPass _pass;
        private static CommandBuffer _draw;
        /// <summary>
        /// True while _draw holds recorded draws; it stops the same commands being recorded every
        /// frame.
        /// </summary>
        private static bool _drawing;

        // The sun we occupy, with its own cookie size, so it goes back the way the game set it.
        private static Light _light;
        private static float _sizeWas;
        /// <summary>
        /// The last sun found with a foreign cookie; it keeps the notice to one log line per sun.
        /// </summary>
        private static Light _yieldedTo;

        // The last mesh that gave the profile above, so it is not recomputed every frame.
        private static Mesh _profiled;
        /// <summary>
        /// Highest and lowest profile heights, each widened by 0.01, sent as the dome's vertical
        /// span.
        /// </summary>
        private static float _profileTop;
        private static float _profileBottom;
        private static int _drawnRepeats;

        internal static bool Applied =>
            _light != null && _light.cookie == _cookie && _cookie != null;

        public static void Apply(PresetValues v)
        {
            // Stored before the checks, so a pass that is already running picks up the new
            // strength at once.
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

            if (_attempted)
            {
                return false; // shader missing from an older bundle; do not retry every preset
            }

            _attempted = true;
            Shader shader = ShaderBundle.Load<Shader>(ShaderAsset);
            if (shader == null || !shader.isSupported)
            {
                VisualsPlugin.Log.LogWarning("[cloud shadows] shader unavailable on this platform; cloud shadows stay off.");
                return false;
            }

            _material = new Material(shader) { name = "ValheimVisuals Cloud Shadows", hideFlags = HideFlags.HideAndDontSave };
            // Repeat wrapping lets the cookie tile across the TileSize the sun is given.
            _cookie = new RenderTexture(CookieResolution, CookieResolution, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                name = "ValheimVisuals cloud shadows",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Cleared to white right away, so the sun is not darkened before the first draw.
            _cookie.Create();
            Clear();

            _pass = new ScreenPass("cloud shadows", 5) { Frame = Frame };
            // The command buffer that Frame fills; it runs at the before-G-buffer camera event.
            _draw = _pass.OnCamera(CameraEvent.BeforeGBuffer);
            ScreenPasses.Register(_pass);
            return true;
        }

        private static void Frame(Camera cam, Light sun)
        {
            MeshRenderer clouds = EnvMan.instance != null ? EnvMan.instance.m_clouds : null;
            Material m = clouds != null ? clouds.sharedMaterial : null;
            MeshFilter filter = clouds != null ? clouds.GetComponent<MeshFilter>() : null;
            // The dome counts only if it is enabled, active and has both a material and a mesh.
            bool live = clouds != null && clouds.enabled && clouds.gameObject.activeInHierarchy &&
                        m != null && filter != null && filter.sharedMesh != null;
            // Rain fades the shadows out.
            float rain = live && m.HasProperty(RainId) ? m.GetFloat(RainId) : 0f;
            // Strength 0.8 with rain 0.5 gives 0.4; full rain gives 0, which stops the pass.
            float strength = Mathf.Clamp01(_v.CloudShadowStrength) * (1f - Mathf.Clamp01(rain));
            // Take is reached only when the dome is live and strong enough, so a weak or hidden
            // dome never claims the sun.
            if (!live || strength <= 0.001f || !Take(sun))
            {
                Stop();
                return;
            }

            // The cloud dome's own textures and its per frame wind, gain and fade, copied from its material.
            foreach (int id in Textures)
            {
                _material.SetTexture(id, m.HasProperty(id) ? m.GetTexture(id) : null);
            }
            foreach (int id in Floats)
            {
                _material.SetFloat(id, m.HasProperty(id) ? m.GetFloat(id) : 0f);
            }

            UpdateProfile(filter.sharedMesh);
            Transform dome = clouds.transform;
            Vector3 domePos = dome.position;
            Vector3 domeScale = dome.lossyScale;
            // The w value is the dome's world radius, at least 1: an x scale of 100 and a mesh
            // radius of 2 give 200.
            _material.SetVector(DomeId, new Vector4(domePos.x, domePos.y, domePos.z, Mathf.Max(1f, domeScale.x * _meshRadius)));
            // World heights of the profile's top and bottom: y 50, scale 10 and a top of 1.01 give
            // 60.1.
            _material.SetVector(DomeSpanId, new Vector4(domeScale.y, domePos.y + domeScale.y * _profileTop, domePos.y + domeScale.y * _profileBottom, 0f));
            _material.SetFloatArray(ProfileId, Profile);

            Transform t = sun.transform;
            // The camera's position in the sun's own frame, whose x and y run across the cookie.
            Vector3 local = t.InverseTransformPoint(cam.transform.position);
            // The camera's cookie coordinate with the sun's origin at 0.5. A camera 1000 units to
            // the sun's right gives 1000/4000 + 0.5 = 0.75.
            var center = new Vector2(local.x / TileSize + 0.5f, local.y / TileSize + 0.5f);
            _material.SetVector(OriginId, new Vector4(t.position.x, t.position.y, t.position.z, TileSize));
            // The fade strength travels in the spare w value.
            _material.SetVector(RightId, new Vector4(t.right.x, t.right.y, t.right.z, strength));
            _material.SetVector(UpId, new Vector4(t.up.x, t.up.y, t.up.z, 0f));
            _material.SetVector(ForwardId, new Vector4(t.forward.x, t.forward.y, t.forward.z, 0f));
            _material.SetVector(CenterId, new Vector4(center.x, center.y, UvOffset, 0f));

            int repeats = Mathf.Max(1, Repeats);
            // Other frames only change material values, and the draws already recorded use
            // _material, so those values reach them without recording again.
            if (!_drawing || repeats != _drawnRepeats)
            {
                _draw.Clear();
                _draw.SetRenderTarget(_cookie);
                for (int i = 0; i < repeats; i++)
                {
                    // Three procedural vertices, one triangle per repeat, with positions made by
                    // the shader's pass 0.
                    _draw.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
                }

                _drawing = true;
                _drawnRepeats = repeats;
            }
        }

        private static bool Take(Light sun)
        {
            if (sun != _light)
            {
                // A change of sun first gives the old sun back its cookie and size.
                Release();
            }

            // Another cookie on the sun wins; the sun is left alone, and Frame then stops drawing.
            if (sun.cookie != null && sun.cookie != _cookie)
            {
                if (_yieldedTo != sun)
                {
                    _yieldedTo = sun;
                    VisualsPlugin.Log.LogInfo($"[cloud shadows] the sun already carries a cookie ({sun.cookie.name}) from another mod; leaving it to that mod.");
                }

                _light = null;
                return false;
            }

            // The original size is saved only when the sun is first claimed, so the TileSize
            // written each frame never overwrites it.
            if (_light == null)
            {
                _light = sun;
                _sizeWas = sun.cookieSize;
            }

            sun.cookie = _cookie;
            sun.cookieSize = TileSize;
            return true;
        }

        // Read the dome mesh's height profile once per mesh.
        private static void UpdateProfile(Mesh mesh)
        {
            // The same mesh object skips the work, so a profile is built once per mesh.
            if (mesh == _profiled)
            {
                return;
            }

            _profiled = mesh;
            Bounds b = mesh.bounds;
            // The bounds give the radius when the vertices cannot be read; Build replaces it when
            // they can.
            _meshRadius = Mathf.Max(0.001f, Mathf.Max(b.extents.x, b.extents.z));
            if (!mesh.isReadable)
            {
                // No CPU copy of the vertices: a quadratic falloff from the highest point to the lowest.
                for (int i = 0; i < ProfileSamples; i++)
                {
                    // Middle sample i = 16 gives t = 0.5, so the height lies a quarter of the way
                    // from the top to the bottom.
                    float t = i / (float)(ProfileSamples - 1);
                    Profile[i] = Mathf.Lerp(b.max.y, b.min.y, t * t);
                }
            }
            else
            {
                _meshRadius = DomeProfile.Build(mesh.vertices, Profile);
            }

            _profileTop = float.MinValue;
            _profileBottom = float.MaxValue;
            foreach (float h in Profile)
            {
                _profileTop = Mathf.Max(_profileTop, h);
                _profileBottom = Mathf.Min(_profileBottom, h);
            }

            // The small margin keeps the span strictly wider than any profile height.
            _profileTop += 0.01f;
            _profileBottom -= 0.01f;
            VisualsPlugin.Log.LogInfo($"[cloud shadows] cloud dome {mesh.name}: {mesh.vertexCount} vertices, height {Profile[0]:F3} in the middle, {Profile[ProfileSamples / 2]:F3} half way, {Profile[ProfileSamples - 1]:F3} at the rim (mesh units).");
        }

        private static void Stop()
        {
            // Clearing the buffer stops any further draws into the cookie while the pass is idle.
            Release();
            if (_drawing)
            {
                _draw.Clear();
                _drawing = false;
            }
        }

        private static void Release()
        {
            // The sun is changed only while it still carries our cookie, so a cookie set by
            // another mod stays in place.
            if (_light != null && _light.cookie == _cookie)
            {
                _light.cookie = null;
                _light.cookieSize = _sizeWas;
            }

            _light = null;
        }

        private static void Clear()
        {
            if (_cookie == null)
            {
                return;
            }

            // The active render target is saved and put back, so other rendering is not
            // redirected.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = _cookie;
            GL.Clear(clearDepth: false, clearColor: true, Color.white); // fully lit where nothing paints
            RenderTexture.active = was;
        }

        public static void Restore()
        {
            Stop();
            // The cookie is left white, so turning the effect on again starts from full light.
            Clear();
            if (_pass != null)
            {
                ScreenPasses.Disable(_pass);
            }
        }

        // Plugin teardown.
        public static void Shutdown()
        {
            // The sun is given back its settings before the material and cookie are destroyed.
            Restore();
            if (_pass != null)
            {
                ScreenPasses.Unregister(_pass);
                _pass.Release();
            }

            _pass = null;
            _draw = null;
            if (_material != null)
            {
                Object.Destroy(_material);
            }

            if (_cookie != null)
            {
                _cookie.Release();
                Object.Destroy(_cookie);
            }

            _material = null;
            _cookie = null;
            _profiled = null;
            _yieldedTo = null;
            // Cleared so a later Apply tries to load the shader again.
            _attempted = false;
        }
    }

    // The dome's average height by distance from its vertical axis: sample 0 is the middle, the last sample the rim.
    internal static class DomeProfile
    {
        // Fills 'profile'; returns the mesh's rim radius (the largest distance from its vertical axis).
        public static float Build(Vector3[] vertices, float[] profile)
        {
            int samples = profile.Length;
            float radius = 0f;
            foreach (Vector3 v in vertices)
            {
                // The rim radius is the largest horizontal distance from the y axis over all
                // vertices.
                radius = Mathf.Max(radius, Mathf.Sqrt(v.x * v.x + v.z * v.z));
            }

            if (radius <= 0f)
            {
                // If every vertex lies on the axis, the profile is flat zero and the radius 1,
                // which avoids dividing by zero below.
                for (int i = 0; i < samples; i++)
                {
                    profile[i] = 0f;
                }

                return 1f;
            }

            var sum = new float[samples];
            var count = new int[samples];
            foreach (Vector3 v in vertices)
            {
                // With 33 samples and radius 10, a vertex 5 out falls in bin 5/10 × 32 = 16, and a
                // vertex on the rim falls in bin 32.
                int bin = Mathf.Clamp(Mathf.RoundToInt(Mathf.Sqrt(v.x * v.x + v.z * v.z) / radius * (samples - 1)), 0, samples - 1);
                sum[bin] += v.y;
                count[bin]++;
            }

            // Empty bins are interpolated between their filled neighbours; those before the first or after the last filled bin copy it.
            int last = -1;
            for (int i = 0; i < samples; i++)
            {
                if (count[i] == 0)
                {
                    continue;
                }

                profile[i] = sum[i] / count[i];
                if (last < 0)
                {
                    for (int j = 0; j < i; j++)
                    {
                        profile[j] = profile[i];
                    }
                }
                else
                {
                    for (int j = last + 1; j < i; j++)
                    {
                        // Filled bins 2 (height 10) and 5 (height 4) give bin 3 the height 10 + (4
                        // − 10) × 1/3 = 8.
                        profile[j] = Mathf.Lerp(profile[last], profile[i], (j - last) / (float)(i - last));
                    }
                }

                last = i;
            }

            // A positive radius means at least one vertex, so at least one bin is filled and last
            // is never −1 here.
            for (int j = last + 1; j < samples; j++)
            {
                profile[j] = profile[last];
            }

            return radius;
        }
    }
}
