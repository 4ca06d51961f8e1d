/*
 * Draws animated underwater caustics with deferred shading, using two shaders. On first enable it
 * builds a dense grid mesh and a tiling 512x512 field texture. Whenever the chosen pass, repeat
 * count or size changes, it records commands that draw the grid into the field at four depths
 * before the G-buffer, then blit caustics over the camera target after lighting. Every frame it
 * advances a sum of 24 fixed waves, scales them to a wind-dependent slope, and pushes them to
 * shaders with the light direction, sun colour and water settings. The sun's screen-space shadow
 * mask is copied each frame, along with a flag saying whether one exists.
 */
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals {

    internal static class Caustics {

        private const string ShaderAsset = "Assets/Shaders/Caustics.shader";
        private const string FieldShaderAsset = "Assets/Shaders/CausticsField.shader";
        /// <summary>
        /// FadeInDepth and FarDistance are sent as z and w of _VV_Water. FarDistance together with
        /// WaveRoom also skips frames when the camera is high: sea level 30 and camera height 240
        /// give 240 - 30 - 10 = 200, which reaches FarDistance.
        /// </summary>
        private const float FadeInDepth = 0.3f;
        private const float FarDistance = 200f;
        private const float WaveRoom = 10f;
        private const int FieldSize = 512;
        /// <summary>
        /// With 481 x 481 vertices the grid exceeds 65535 vertices, which is why BuildGrid uses
        /// 32-bit indices.
        /// </summary>
        private const int GridCells = 480;
        private const float Margin = 0.15f;
        /// <summary>
        /// Must match the length of Waves, Omega and Current, which Frame loops over by this count.
        /// </summary>
        private const int Ripples = 24;

        private static readonly int WaterId = Shader.PropertyToID("_VV_Water");
        private static readonly int PatternId = Shader.PropertyToID("_VV_Pattern");
        private static readonly int SunColorId = Shader.PropertyToID("_VV_SunColor");

        private static readonly int CookieId = Shader.PropertyToID("_VV_Cookie");
        private static readonly int CookieMatrixId = Shader.PropertyToID("_VV_CookieMatrix");

        private static readonly int MaskId = Shader.PropertyToID("_VV_ShadowMask");
        private static readonly int MaskValidId = Shader.PropertyToID("_VV_ShadowValid");

        private static readonly int FieldId = Shader.PropertyToID("_VW_CausticField");
        private static readonly int FieldSizeId = Shader.PropertyToID("_VW_CausticFieldSize");

        private static readonly int RipplesId = Shader.PropertyToID("_VW_Ripples");
        private static readonly int LightId = Shader.PropertyToID("_VW_RippleLight");

        private static readonly int OffsetId = Shader.PropertyToID("_Offset");

        /// <summary>
        /// Four depths, one per field draw in BuildField, each divided by the caustic size before
        /// use. They are also published globally as _VW_FieldDepths.
        /// </summary>
        internal static readonly Vector4 Depths = new Vector4(0.5f, 1.2f, 2.5f, 5f);

        /// <summary>
        /// A sun whose luminance reaches this counts as full light in Visibility.
        /// </summary>
        internal const float FullLightLuminance = 2.5f;

        /// <summary>
        /// Number of times the field and the caustic blit are repeated per frame. A value above 1
        /// also bypasses the early exit in Frame.
        /// </summary>
        internal static int Repeats = 1;

        /// <summary>
        /// Key of the commands currently recorded (pass + 4 x repeats) and the size they used; -1
        /// means nothing is recorded.
        /// </summary>
        private static int _builtFor = -1;
        private static float _builtSize = -1f;

        /// <summary>
        /// Waves holds the fixed set from MakeRipples. Omega holds each wave's angular speed for
        /// the current size. Current is the per-frame copy with scaled amplitude and advanced phase
        /// that gets uploaded.
        /// </summary>
        private static readonly Vector4[] Waves = new Vector4[24];

        private static readonly double[] Omega = new double[24];

        private static readonly Vector4[] Current = new Vector4[24];

        private static PresetValues _v;

        public static void Apply(PresetValues v) {
            _v = v;
            if (!v.CausticsEnabled || !EnsurePass()) {
                Restore();
                return;
            }
            ScreenPasses.Enable(_pass);
        }

        private static bool EnsurePass() {
            if (_pass != null) {
                return true;
            }
            if (_attempted) {
                return false;
            }
            // Set before loading so an unavailable shader is reported once and not retried until
            // Shutdown.
            _attempted = true;
            var shader = ShaderBundle.Load<Shader>(ShaderAsset);
            var fieldShader = ShaderBundle.Load<Shader>(FieldShaderAsset);
            if (shader == null || !shader.isSupported || fieldShader == null || !fieldShader.isSupported) {
                VisualsPlugin.Log.LogWarning("[caustics] shader unavailable on this platform; caustics stay off.");
                return false;
            }
            _material = new Material(shader) {
                name = "ValheimVisuals Caustics",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _fieldMaterial = new Material(fieldShader) {
                name = "ValheimVisuals Caustic Field",
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Repeat wrapping lets the field tile. Automatic mips are off because BuildField
            // generates them itself after drawing.
            _field = new RenderTexture(FieldSize, FieldSize, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) {
                name = "ValheimVisuals caustic field",
                useMipMap = true,
                autoGenerateMips = false,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };
            _field.Create();
            _grid = BuildGrid();
            MakeRipples(Waves);
            Shader.SetGlobalTexture(FieldId, _field);
            Shader.SetGlobalVector(FieldSizeId, new Vector4(FieldSize, 0f));
            Shader.SetGlobalVector(FieldDepthsId, Depths);

            _pass = new ScreenPass("caustics", 20) {
                Frame = Frame,
            };
            // Left empty here; BuildField records into it once Frame first decides to draw.
            _fieldDraw = _pass.OnCamera(CameraEvent.BeforeGBuffer);

            // No sun mask until the light has drawn one this frame.
            var resetMask = _pass.OnCamera(CameraEvent.BeforeLighting);
            resetMask.SetGlobalTexture(MaskId, Texture2D.whiteTexture);
            resetMask.SetGlobalFloat(MaskValidId, 0f);

            var copyMask = _pass.OnSun(LightEvent.AfterScreenspaceMask);
            // Width and height of -1 take the camera's size; a single 8-bit channel holds the
            // mask.
            copyMask.GetTemporaryRT(MaskId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
            copyMask.Blit(BuiltinRenderTextureType.CurrentActive, MaskId);
            copyMask.SetGlobalFloat(MaskValidId, 1f);

            // Filled by Frame with one caustic blit per repeat.
            _draw = _pass.OnCamera(CameraEvent.AfterLighting);
            ScreenPasses.Register(_pass);
            return true;
        }

        // A flat grid over the unit square plus Margin on every side, one vertex per ray.
        internal static Mesh BuildGrid() {
            // With 480 cells a side has 481 vertices, giving 231,361 vertices in all and 1,382,400
            // indices for two triangles per cell.
            int side = GridCells + 1;
            var vertices = new Vector3[side * side];
            // Span is 1 + 2 x Margin, so column 0 sits at -0.15 and column 480 at 1.15.
            float span = 1.3f;
            for (int row = 0; row < side; row++) {
                for (int column = 0; column < side; column++) {
                    vertices[row * side + column] = new Vector3(-Margin + span * column / GridCells, -Margin + span * row / GridCells, 0f);
                }
            }
            var indices = new int[GridCells * GridCells * 6];
            int next = 0;
            for (int row = 0; row < GridCells; row++) {
                for (int column = 0; column < GridCells; column++) {
                    int corner = row * side + column;
                    // Each cell splits into triangles (corner, above, right) and (right, above,
                    // above-right), where "above" is one row further on.
                    indices[next++] = corner;
                    indices[next++] = corner + side;
                    indices[next++] = corner + 1;
                    indices[next++] = corner + 1;
                    indices[next++] = corner + side;
                    indices[next++] = corner + side + 1;
                }
            }
            var mesh = new Mesh {
                name = "ValheimVisuals caustic rays",
                indexFormat = IndexFormat.UInt32,
                hideFlags = HideFlags.HideAndDontSave,
            };
            mesh.vertices = vertices;
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000f);
            return mesh;
        }

        // Fills waves with distinct wave vectors (x, y), an amplitude (z) and a starting phase (w), the same set every run.
        internal static void MakeRipples(Vector4[] waves) {
            var random = new System.Random(20261009);
            int count = 0;
            while (count < waves.Length) {
                // Next(-14, 15) yields integers from -14 to 14 inclusive.
                int kx = random.Next(-14, 15);
                int ky = random.Next(-14, 15);
                float length = Mathf.Sqrt(kx * kx + ky * ky);
                // Keeps only lengths from 2 to 14, dropping the shortest vectors and the diagonal
                // ones beyond 14.
                if (length < 2f || length > 14f) {
                    continue;
                }
                bool taken = false;
                for (int i = 0; i < count; i++) {
                    // A vector and its negation lie along the same line, so either one counts as
                    // already taken.
                    if (waves[i].x == kx && waves[i].y == ky || waves[i].x == -kx && waves[i].y == -ky) {
                        taken = true;
                    }
                }
                if (taken) {
                    continue;
                }
                // Amplitude falls with the square of the length: (3, 4) has length 5 and gets
                // between 0.024 and 0.04.
                float amplitude = (0.6f + 0.4f * (float)random.NextDouble()) / (length * length);
                waves[count] = new Vector4(kx, ky, amplitude, (float)(random.NextDouble() * System.Math.PI * 2d));
                count++;
            }
        }

        private static bool _attempted;

        private static Material _material;
        private static Material _fieldMaterial;
        private static RenderTexture _field;
        private static Mesh _grid;
        private static ScreenPass _pass;
        private static CommandBuffer _draw;
        private static CommandBuffer _fieldDraw;

        private static double _time;

        internal static bool DebugView;

        private static readonly int FieldDepthsId = Shader.PropertyToID("_VW_FieldDepths");

        /// <summary>
        /// Root-mean-square slope of the summed waves. Each wave's peak slope is amplitude x 2π x
        /// |k|, and a sine's square averages to half its peak squared.
        /// </summary>
        internal static float BaseSlope(Vector4[] waves) {
            double sum = 0d;
            foreach (var w in waves) {
                double d = w.z * 2d * System.Math.PI * System.Math.Sqrt(w.x * w.x + w.y * w.y);
                sum += d * d / 2d;
            }
            return (float)System.Math.Sqrt(sum);
        }

        /// <summary>
        /// Target RMS slope: wind 0 gives 0.04, wind 1 gives 0.09, and the 0.3 fallback used in
        /// Frame gives 0.055.
        /// </summary>
        internal static float SlopeFor(float wind) {
            return Mathf.Lerp(0.04f, 0.09f, Mathf.Clamp01(wind));
        }

        private static void Frame(Camera cam, Light sun) {
            _time += Time.deltaTime * _v.CausticsSpeed;
            var sunColour = sun.isActiveAndEnabled ? SunColor(sun) : Color.black;
            // Dimming by Visibility fades caustics as the sun weakens; a sun at half of full light
            // contributes half its colour.
            sunColour *= Visibility(sunColour);
            float seaLevel = ZoneSystem.instance.m_waterLevel;

            // Debug and repeated draws always run.
            if (!DebugView && Repeats <= 1) {
                // When nothing would show, the recorded commands are cleared once and _builtFor is
                // reset, so the next visible frame records them again.
                if (_v.CausticsStrength <= 0f || sunColour.r + sunColour.g + sunColour.b <= 1e-5f || cam.transform.position.y - seaLevel - WaveRoom >= FarDistance) {
                    if (_builtFor != -1) {
                        _draw.Clear();
                        _fieldDraw.Clear();
                        _builtFor = -1;
                    }
                    return;
                }
            }
            float size = Mathf.Max(0.5f, _v.CausticsSize);
            // Shader pass 2 is the debug view, pass 0 targets HDR and pass 1 targets LDR.
            int pass = DebugView ? 2 : (cam.allowHDR ? 0 : 1);
            int repeats = Mathf.Max(1, Repeats);
            // pass is at most 2, so multiplying repeats by 4 keeps keys distinct: pass 1 with 3
            // repeats gives 13.
            int forKey = pass + 4 * repeats;
            if (forKey != _builtFor || size != _builtSize) {
                _builtFor = forKey;
                _builtSize = size;
                BuildField(size, repeats);
                _draw.Clear();
                for (int i = 0; i < repeats; i++) {
                    _draw.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CameraTarget, _material, pass);
                }
                // Clears the mask flag once the blits are done, so it reads as unset until the sun
                // copies a mask again.
                _draw.SetGlobalFloat(MaskValidId, 0f);
            }

            // Deep-water dispersion: 61.638... is 2 pi times g = 9.81.
            for (int i = 0; i < Ripples; i++) {
                Omega[i] = System.Math.Sqrt(61.638047863431744 * System.Math.Sqrt(Waves[i].x * Waves[i].x + Waves[i].y * Waves[i].y) / size);
            }
            // Rescales the fixed amplitudes so the summed waves reach the wind's target RMS slope.
            float strengthMul = SlopeFor(EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.3f) / BaseSlope(Waves);
            for (int i = 0; i < Ripples; i++) {
                // Wrapping the phase into one turn keeps it small enough to survive the cast to
                // float as _time grows. C# % keeps the sign, so the result may be negative.
                double phase = (Waves[i].w - Omega[i] * _time) % (2.0 * System.Math.PI);
                Current[i] = new Vector4(Waves[i].x, Waves[i].y, Waves[i].z * strengthMul, (float)phase);
            }
            Shader.SetGlobalVectorArray(RipplesId, Current);

            // The direction the light travels, kept pointing downwards.
            Vector3 toSun = -sun.transform.forward;
            // Packed as horizontal x and z, then vertical. The vertical part is capped at -0.05,
            // so even a sun at or below the horizon gives a downward ray before normalising.
            Shader.SetGlobalVector(LightId, new Vector4(-toSun.x, -toSun.z, Mathf.Min(-toSun.y, -0.05f), 0f).normalized);

            _material.SetVector(WaterId, new Vector4(seaLevel, _v.CausticsMaxDepth, FadeInDepth, FarDistance));

            GameWaterSurface.Bind(_material, cam.transform.position);
            _material.SetVector(PatternId, new Vector4(1f / size, 0f, _v.CausticsStrength, _v.CausticsColourSplit));
            _material.SetVector(SunColorId, sunColour);

            var mask = sun.isActiveAndEnabled ? sun.cookie : null;
            // Without an active sun cookie, a white texture leaves the light unmasked.
            _material.SetTexture(CookieId, mask != null ? mask : Texture2D.whiteTexture);

            // A cookie size below 1 is treated as 1; a size of 40 gives scale 0.025 after the
            // world-to-light transform.
            float scale = 1f / Mathf.Max(1f, sun.cookieSize);
            _material.SetMatrix(CookieMatrixId, Matrix4x4.Scale(new Vector3(scale, scale, 1f)) * sun.transform.worldToLocalMatrix);
        }

        private static void BuildField(float size, int repeats) {
            // Each repeat clears the field and then draws the grid four times, once per shader
            // pass, each with its own depth offset.
            _fieldDraw.Clear();
            _fieldDraw.SetRenderTarget(_field);
            for (int i = 0; i < repeats; i++) {
                _fieldDraw.ClearRenderTarget(false, true, Color.clear);
                for (int b = 0; b < 4; b++) {
                    var props = new MaterialPropertyBlock();
                    // Offset z is depth divided by size: size 2 puts the four passes at 0.25, 0.6,
                    // 1.25 and 2.5.
                    props.SetVector(OffsetId, new Vector4(0f, 0f, Depths[b] / size, 0f));
                    _fieldDraw.DrawMesh(_grid, Matrix4x4.identity, _fieldMaterial, 0, b, props);
                }
            }
            // Mips are generated once, after all draws.
            _fieldDraw.GenerateMips(_field);
        }

        // Luminance of the sun colour relative to full light, clamped to 0..1.
        internal static float Visibility(Color linear) {
            // Uses Rec. 709 luminance weights: a linear white at intensity 1.25 has luminance 1.25
            // and gives 0.5.
            return Mathf.Clamp01((0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b) / FullLightLuminance);
        }

        internal static Color SunColor(Light sun) {
            Color sunColour;
            // In gamma space the colour is used as is. In linear space, intensity is applied
            // before or after converting the colour, following the graphics setting for linear
            // light intensity.
            if (QualitySettings.activeColorSpace != ColorSpace.Linear) {
                sunColour = sun.color * sun.intensity;
            } else {
                sunColour = GraphicsSettings.lightsUseLinearIntensity
                    ? sun.color.linear * sun.intensity
                    : (sun.color * sun.intensity).linear;
            }
            // Alpha is forced to 1 whatever the light colour holds.
            sunColour.a = 1f;
            return sunColour;
        }

        public static void Restore() {
            if (_pass != null) {
                ScreenPasses.Disable(_pass);
            }
        }

        public static void Shutdown() {
            // Unregister also disables the pass and takes its buffers off the camera and sun
            // before they are released.
            if (_pass != null) {
                ScreenPasses.Unregister(_pass);
                _pass.Release();
            }
            _pass = null;
            _fieldDraw = null;
            _draw = null;
            // Reset so a pass built later records its commands afresh.
            _builtFor = -1;
            _builtSize = -1f;

            if (_material != null) {
                Object.Destroy(_material);
            }
            if (_fieldMaterial != null) {
                Object.Destroy(_fieldMaterial);
            }
            if (_grid != null) {
                Object.Destroy(_grid);
            }
            if (_field != null) {
                _field.Release();
                Object.Destroy(_field);
            }
            GameWaterSurface.Release();
            _fieldMaterial = null;
            _material = null;
            _grid = null;
            _field = null;
            // Lets the next Apply try loading the shaders again.
            _attempted = false;
        }
    }
}
