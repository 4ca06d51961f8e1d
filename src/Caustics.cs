/*
 * Renders animated underwater light caustics as a screen pass. A sum of ripples drives a grid mesh
 * that is drawn into a tiling field texture once per depth layer, and a full-screen blit after
 * lighting then brightens the scene from that field. Apply switches the pass on or off. The first
 * enable loads both shaders and creates the materials, field texture, grid and ripple set, once
 * only. Each frame, Frame advances a shared clock, scales the ripples to the wind and feeds sun
 * colour, cookie and water level to the shaders. It re-records the command buffers only when the
 * pass, repeat count or size changes. Shutdown frees everything so a later Apply can start over.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals
{
    internal static class Caustics
    {
        private const string ShaderAsset = "Assets/Shaders/Caustics.shader";
        private const string FieldShaderAsset = "Assets/Shaders/CausticsField.shader";
        /// <summary>
        /// Sent to the shader as the third component of _VV_Water.
        /// </summary>
        private const float FadeInDepth = 0.3f;
        /// <summary>
        /// Used with WaveRoom as the idle cutoff in Frame: a camera 210 units or more above the
        /// water level skips drawing, since posY - level - 10 &gt;= 200.
        /// </summary>
        private const float FarDistance = 200f;
        private const float WaveRoom = 10f;
        /// <summary>
        /// Side of the square field texture in texels, also published to shaders as
        /// _VW_CausticFieldSize.
        /// </summary>
        private const int FieldSize = 512;
        /// <summary>
        /// Quads per side of the grid mesh, giving 481 vertices per row.
        /// </summary>
        private const int GridCells = 480;
        /// <summary>
        /// The grid extends this far past the unit square on each side, so it spans -0.15 to 1.15.
        /// </summary>
        private const float Margin = 0.15f;
        /// <summary>
        /// Length of Waves, Omega and Current, and so of the array uploaded as _VW_Ripples.
        /// </summary>
        private const int Ripples = 24;

        /// <summary>
        /// One depth per field layer drawn in BuildField. Each depth is divided by the size to
        /// form that layer's offset, and the whole vector is also published as _VW_FieldDepths.
        /// </summary>
        internal static readonly Vector4 Depths = new(0.5f, 1.2f, 2.5f, 5f);

        private static readonly int WaterId = Shader.PropertyToID("_VV_Water");
        private static readonly int PatternId = Shader.PropertyToID("_VV_Pattern");
        private static readonly int SunColorId = Shader.PropertyToID("_VV_SunColor");
        private static readonly int CookieId = Shader.PropertyToID("_VV_Cookie");
        private static readonly int CookieMatrixId = Shader.PropertyToID("_VV_CookieMatrix");
        private static readonly int MaskId = Shader.PropertyToID("_VV_ShadowMask");
        private static readonly int MaskValidId = Shader.PropertyToID("_VV_ShadowValid");
        private static readonly int FieldId = Shader.PropertyToID("_VW_CausticField");
        private static readonly int FieldSizeId = Shader.PropertyToID("_VW_CausticFieldSize");
        private static readonly int FieldDepthsId = Shader.PropertyToID("_VW_FieldDepths");
        private static readonly int RipplesId = Shader.PropertyToID("_VW_Ripples");
        private static readonly int LightId = Shader.PropertyToID("_VW_RippleLight");
        private static readonly int OffsetId = Shader.PropertyToID("_Offset");

        // Number of times the pass is drawn per frame; 1 is normal rendering.
        internal static int Repeats = 1;

        /// <summary>
        /// When set, Frame never goes idle and the blit uses shader pass 2.
        /// </summary>
        internal static bool DebugView;

        /// <summary>
        /// Last preset passed to Apply. Frame reads speed, strength, size, maximum depth and colour
        /// split from it.
        /// </summary>
        private static PresetValues _v;
        /// <summary>
        /// Set by the first EnsurePass, so a failed shader load is not retried until Shutdown
        /// clears it.
        /// </summary>
        private static bool _attempted;
        private static Material _material;
        private static Material _fieldMaterial;
        private static RenderTexture _field;
        private static Mesh _grid;
        private static ScreenPass _pass;
        private static CommandBuffer _draw;
        private static CommandBuffer _fieldDraw;
        /// <summary>
        /// Animation clock advanced by frame time times CausticsSpeed. It is held as a double so
        /// the phase stays precise as it grows.
        /// </summary>
        private static double _time;
        /// <summary>
        /// Key of the recorded command buffers (shader pass + 4 × repeats), or -1 while they are
        /// empty. Comparing against it avoids re-recording every frame.
        /// </summary>
        private static int _builtFor = -1;
        /// <summary>
        /// Size the field was last built with. A change forces BuildField, because the layer
        /// offsets depend on it.
        /// </summary>
        private static float _builtSize = -1f;

        // Base ripples, their angular frequencies, and the per-frame values sent to the shaders.
        private static readonly Vector4[] Waves = new Vector4[Ripples];
        private static readonly double[] Omega = new double[Ripples];
        private static readonly Vector4[] Current = new Vector4[Ripples];

        internal const float FullLightLuminance = 2.5f;

        public static void Apply(PresetValues v)
        {
            _v = v;
            // A disabled preset and a pass that cannot be built both end in Restore, which only
            // disables a pass that already exists.
            if (!v.CausticsEnabled || !EnsurePass())
            {
                Restore();
                return;
            }

            ScreenPasses.Enable(_pass);
        }

        // Built lazily: the shaders are only loaded the first time caustics are turned on.
        private static bool EnsurePass()
        {
            if (_pass != null) return true;
            // After one failed load, later calls return false at once.
            if (_attempted) return false;
            _attempted = true;

            var shader = ShaderBundle.Load<Shader>(ShaderAsset);
            var fieldShader = ShaderBundle.Load<Shader>(FieldShaderAsset);
            // Both shaders are required. If either is missing or unsupported, nothing is created
            // and _pass stays null.
            if (shader == null || !shader.isSupported || fieldShader == null ||
                !fieldShader.isSupported)
            {
                VisualsPlugin.Log.LogWarning(
                    "[caustics] shader unavailable on this platform; caustics stay off.");
                return false;
            }

            _material = new Material(shader) { name = "ValheimVisuals Caustics", hideFlags = HideFlags.HideAndDontSave };
            _fieldMaterial = new Material(fieldShader) { name = "ValheimVisuals Caustic Field", hideFlags = HideFlags.HideAndDontSave };

            // Half-float linear texture with repeat wrapping so the field tiles across the water.
            // Trilinear and anisotropic filtering sample the mips that BuildField generates.
            _field = new RenderTexture(FieldSize, FieldSize, 0, RenderTextureFormat.ARGBHalf,
                                       RenderTextureReadWrite.Linear)
            {
                name = "ValheimVisuals caustic field",
                // Mips are generated explicitly once the field is built (see BuildField).
                useMipMap = true,
                autoGenerateMips = false,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };
            _field.Create();
            _grid = BuildGrid();
            // Fills Waves once with a fixed seed, so every run gets the same ripple set.
            MakeRipples(Waves);

            // These globals never change after creation, so they are set once here and not per
            // frame.
            Shader.SetGlobalTexture(FieldId, _field);
            Shader.SetGlobalVector(FieldSizeId, new Vector4(FieldSize, 0f));
            Shader.SetGlobalVector(FieldDepthsId, Depths);

            // Frame receives the camera and sun. The command buffers taken below stay empty until
            // Frame and BuildField record them.
            _pass = new ScreenPass("caustics", 20)
            {
                Frame = Frame
            };
            // The field is drawn before the G-buffer, so it is complete before the caustics blit
            // after lighting.
            _fieldDraw = _pass.OnCamera(CameraEvent.BeforeGBuffer);
            var target = _pass.OnCamera(CameraEvent.BeforeLighting);
            // Default: no shadow mask.
            target.SetGlobalTexture(MaskId, Texture2D.whiteTexture);
            target.SetGlobalFloat(MaskValidId, 0f);

            // Copy the sun's screen-space shadow mask for the caustics draw.
            var shadow = _pass.OnSun(LightEvent.AfterScreenspaceMask);
            // Temporary one-channel target at camera size (-1, -1), bound under the mask ID so the
            // copy below becomes the global texture the caustics shader reads.
            shadow.GetTemporaryRT(MaskId, -1, -1, 0, FilterMode.Point,
                                  RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
            shadow.Blit(BuiltinRenderTextureType.CurrentActive, MaskId);
            // Valid until the draw resets it after use.
            shadow.SetGlobalFloat(MaskValidId, 1f);

            // The caustics blit runs after lighting and is recorded by Frame.
            _draw = _pass.OnCamera(CameraEvent.AfterLighting);
            ScreenPasses.Register(_pass);
            return true;
        }

        // 481 x 481 vertices exceed the 16-bit index limit, hence 32-bit indices.
        internal static Mesh BuildGrid()
        {
            const int Row = GridCells + 1;
            const float Size = 1f + 2f * Margin;
            var vertices = new Vector3[Row * Row];
            for (var y = 0; y < Row; y++)
            {
                for (var x = 0; x < Row; x++)
                {
                    // Vertex x runs from -0.15 at x = 0 to 1.15 at x = 480, in steps of 1.3 / 480.
                    // Rows work the same in y.
                    vertices[y * Row + x] = new Vector3(
                        -Margin + Size * x / GridCells,
                        -Margin + Size * y / GridCells,
                        0f);
                }
            }

            // Two triangles per cell at three indices each: 480 × 480 × 6 = 1,382,400 indices.
            var indices = new int[GridCells * GridCells * 6];
            var n = 0;
            for (var j = 0; j < GridCells; j++)
            {
                for (var i = 0; i < GridCells; i++)
                {
                    var v = j * Row + i;
                    // The first triangle uses the cell's lower-left, upper-left and lower-right
                    // corners. The second uses lower-right, upper-left and upper-right, so the two
                    // share the diagonal with the same winding.
                    indices[n++] = v;
                    indices[n++] = v + Row;
                    indices[n++] = v + 1;
                    indices[n++] = v + 1;
                    indices[n++] = v + Row;
                    indices[n++] = v + Row + 1;
                }
            }

            var mesh = new Mesh
            {
                name = "ValheimVisuals caustic rays",
                indexFormat = IndexFormat.UInt32,
                hideFlags = HideFlags.HideAndDontSave,
                vertices = vertices,
            };
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            // Fixed oversized bounds keep the grid from being culled, whatever the camera
            // position.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 10000f);
            return mesh;
        }

        // Wave vector (x, y) on the integer lattice with a length of 2 to 14,
        // amplitude (z) falling off as 1 / r^2, and a random phase (w).
        internal static void MakeRipples(Vector4[] waves)
        {
            // The fixed seed makes the ripple set identical on every run.
            var random = new System.Random(20261009);
            for (var n = 0; n < waves.Length;)
            {
                var x = random.Next(-14, 15);
                var y = random.Next(-14, 15);
                var r = Mathf.Sqrt(x * x + y * y);
                // Candidates outside the ring are drawn again: (1, 1) with r ≈ 1.41 and (12, 10)
                // with r ≈ 15.6 are both rejected. The loop runs until every slot is filled.
                if (r < 2f || r > 14f)
                {
                    continue;
                }

                // No duplicate or antipodal wave vectors.
                var twin = false;
                for (var i = 0; i < n; i++)
                {
                    if (waves[i].x == x && waves[i].y == y || waves[i].x == -x && waves[i].y == -y)
                    {
                        twin = true;
                    }
                }
                if (twin)
                {
                    continue;
                }
                // An amplitude scale of 0.6 to 1.0 is divided by r². For (3, 4), r = 5, so the
                // amplitude lies between 0.024 and 0.04.
                var amplitude = (0.6f + 0.4f * (float)random.NextDouble()) / (r * r);
                waves[n] = new Vector4(x, y, amplitude, (float)(random.NextDouble() * Math.PI * 2.0));
                n++;
            }
        }

        // RMS slope of the wave sum at unit scale, used to normalise the amplitudes.
        internal static float BaseSlope(Vector4[] waves)
        {
            double squared = 0;
            foreach (var q in waves)
            {
                // One wave's slope amplitude is its amplitude times 2π|k|, and a sine of that
                // amplitude adds half its square to the mean square. Example: z = 0.04 with k =
                // (3, 4) gives 0.04 × 2π × 5 ≈ 1.257, which adds about 0.79.
                var frequency = q.z * 2.0 * Math.PI * Math.Sqrt(q.x * q.x + q.y * q.y);
                squared += frequency * frequency / 2.0;
            }
            return (float)Math.Sqrt(squared);
        }

        // Target slope from wind intensity: 0.04 when calm up to 0.09 at full wind.
        internal static float SlopeFor(float wind)
        {
            return Mathf.Lerp(0.04f, 0.09f, Mathf.Clamp01(wind));
        }

        // Draws the grid once per depth layer into the caustic field, then builds its mips.
        private static void BuildField(float size, int repeats)
        {
            // The buffer is re-recorded from scratch, so calling this again replaces the earlier
            // commands and does not add to them.
            _fieldDraw.Clear();
            _fieldDraw.SetRenderTarget(_field);
            for (var r = 0; r < repeats; r++)
            {
                // Each repeat clears colour only, because the field has no depth buffer.
                _fieldDraw.ClearRenderTarget(false, true, Color.clear);
                for (var layer = 0; layer < 4; layer++)
                {
                    // The layer index is also the shader pass number. The offset's z is depth over
                    // size, so layer 2 at size 2 gets 2.5 / 2 = 1.25.
                    var block = new MaterialPropertyBlock();
                    block.SetVector(OffsetId, new Vector4(0f, 0f, Depths[layer] / size, 0f));
                    _fieldDraw.DrawMesh(_grid, Matrix4x4.identity, _fieldMaterial, 0, layer, block);
                }
            }
            // Mips are built after all layers are drawn, so trilinear sampling sees the finished
            // field.
            _fieldDraw.GenerateMips(_field);
        }

        private static void Frame(Camera cam, Light sun)
        {
            // A speed of 0 freezes the ripples without stopping the draw.
            _time += Time.deltaTime * _v.CausticsSpeed;

            // An inactive sun counts as black, which makes the pass idle below.
            var light = sun.isActiveAndEnabled ? SunColor(sun) : Color.black;
            // Fade with the sun's brightness.
            light *= Visibility(light);

            var posY = cam.transform.position.y;
            var waterLevel = ZoneSystem.instance.m_waterLevel;
            var level = GameWaterSurface.Level(cam.transform.position, waterLevel);
            // Nothing to draw in the dark or far above the water.
            var idle = light.r + light.g + light.b <= 1e-5f ||
                       posY - level - WaveRoom >= FarDistance;
            // DebugView and Repeats above 1 force drawing even when idle or at zero strength.
            // Otherwise the buffers are emptied once and _builtFor is set to -1, so the next
            // active frame rebuilds them.
            if (!DebugView && Repeats <= 1 && (_v.CausticsStrength <= 0f || idle))
            {
                if (_builtFor != -1)
                {
                    _draw.Clear();
                    _fieldDraw.Clear();
                    _builtFor = -1;
                }
                return;
            }

            // The size is floored at 0.5, so the tiling 1 / size is at most 2 and the Omega
            // division never sees zero.
            var size = Mathf.Max(0.5f, _v.CausticsSize);

            // Shader pass: 2 for the debug view, 1 without HDR, 0 otherwise.
            var pass = DebugView ? 2 : cam.allowHDR ? 0 : 1;
            var repeats = Mathf.Max(1, Repeats);
            // Folds pass and repeats into one key: HDR with one repeat gives 4, non-HDR gives 5,
            // and debug with two repeats gives 10. Pairs never collide, because the pass is below
            // 4.
            var key = pass + 4 * repeats;

            // Rebuild the command buffers only when the pass, repeats or size change.
            if (key != _builtFor || size != _builtSize)
            {
                _builtFor = key;
                _builtSize = size;

                BuildField(size, repeats);

                _draw.Clear();
                // Each repeat blits the full screen onto the camera target with the chosen pass.
                for (var r = 0; r < repeats; r++)
                {
                    _draw.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CameraTarget,
                               _material, pass);
                }
                // This is recorded after the blits, so the mask copied from the sun counts for
                // this draw only, and each frame starts invalid until the sun's copy sets it
                // again.
                _draw.SetGlobalFloat(MaskValidId, 0f);
            }

            // Deep-water dispersion ω = sqrt(g·k). The wave number is the lattice length divided
            // by size, so a larger pattern moves more slowly.
            for (var i = 0; i < Ripples; i++)
            {
                // g * 2 pi
                Omega[i] = Math.Sqrt(61.638047863431744
                                     * Math.Sqrt(Waves[i].x * Waves[i].x
                                                 + Waves[i].y * Waves[i].y) / size);
            }
            // Scales the amplitudes so the RMS slope of the sum matches the wind target; at full
            // wind the factor is 0.09 / BaseSlope.
            var factor = SlopeFor(EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.3f)
                         / BaseSlope(Waves);
            for (var i = 0; i < Ripples; i++)
            {
                // The phase runs backward with time and is wrapped to one turn, which keeps the
                // float sent to the shader small.
                var phase = (Waves[i].w - Omega[i] * _time) % (Math.PI * 2.0);
                Current[i] = new Vector4(Waves[i].x, Waves[i].y,
                                         Waves[i].z * factor, (float)phase);
            }
            Shader.SetGlobalVectorArray(RipplesId, Current);

            // Light direction for the ripples, kept at least slightly downward.
            var toward = -sun.transform.forward;
            // The shader gets the light's travel direction with x and z first and the vertical
            // part last. The vertical part is capped at -0.05 before normalising, so a sun at or
            // below the horizon still lights the ripples.
            Shader.SetGlobalVector(LightId, new Vector4(-toward.x, -toward.z,
                Mathf.Min(-toward.y, -0.05f), 0f).normalized);

            // Water vector: surface level, maximum depth from the preset, fade-in depth and far
            // distance.
            _material.SetVector(WaterId, new Vector4(level, _v.CausticsMaxDepth,
                                                    FadeInDepth, FarDistance));
            GameWaterSurface.Bind(_material, cam.transform.position);
            // Tiling, strength and colour split.
            _material.SetVector(PatternId, new Vector4(1f / size, 0f, _v.CausticsStrength,
                _v.CausticsColourSplit));
            // The sun's own light, so a dimmer evening fades with it.
            _material.SetVector(SunColorId, light);
            // Without an active sun or a cookie, the white texture is used, which leaves the light
            // unmodulated.
            var cookie = sun.isActiveAndEnabled ? sun.cookie : null;
            _material.SetTexture(CookieId, cookie != null ? cookie : Texture2D.whiteTexture);

            // A scaled cookie shows a larger pattern, so this divides by the scale.
            var tiling = 1f / Mathf.Max(1f, sun.cookieSize);
            // Example: a cookieSize of 4 gives a tiling of 0.25, and sizes below 1 count as 1. The
            // sun's world-to-local matrix maps world positions into cookie space before the scale.
            _material.SetMatrix(CookieMatrixId, Matrix4x4.Scale(
                new Vector3(tiling, tiling, 1f)) * sun.transform.worldToLocalMatrix);
        }

        // 0 in the dark, 1 once the luminance reaches FullLightLuminance. CausticsStrength
        // multiplies this curve.
        internal static float Visibility(Color linear)
        {
            // Uses Rec. 709 luminance weights. A white light of intensity 1.25 has luminance 1.25
            // and visibility 0.5.
            var luminance = 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
            return Mathf.Clamp01(luminance / FullLightLuminance);
        }

        // Sun colour times intensity, converted to linear space where the project uses it.
        internal static Color SunColor(Light sun)
        {
            // With lightsUseLinearIntensity, only the colour is converted to linear and then
            // scaled. Otherwise the whole product is converted. Gamma projects use the plain
            // product.
            var light = QualitySettings.activeColorSpace == ColorSpace.Linear
                ? (GraphicsSettings.lightsUseLinearIntensity
                    ? sun.color.linear * sun.intensity
                    : (sun.color * sun.intensity).linear)
                : sun.color * sun.intensity;
            // Alpha is reset because multiplying by intensity scaled it too.
            light.a = 1f;
            return light;
        }

        public static void Restore()
        {
            // Materials, field and recorded buffers stay in place, so the next Apply only has to
            // re-enable the pass.
            if (_pass != null) ScreenPasses.Disable(_pass);
        }

        public static void Shutdown()
        {
            if (_pass != null)
            {
                ScreenPasses.Unregister(_pass);
                _pass.Release();
            }
            // Every cached key resets, and _attempted is cleared below, so a later Apply loads the
            // shaders again from scratch.
            _pass = null;
            _fieldDraw = null;
            _draw = null;
            _builtFor = -1;
            _builtSize = -1f;
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_fieldMaterial != null) UnityEngine.Object.Destroy(_fieldMaterial);
            if (_grid != null) UnityEngine.Object.Destroy(_grid);
            if (_field != null)
            {
                // Frees the GPU memory before the object is destroyed.
                _field.Release();
                UnityEngine.Object.Destroy(_field);
            }
            GameWaterSurface.Release();
            _fieldMaterial = null;
            _material = null;
            _grid = null;
            _field = null;
            _attempted = false;
        }
    }
}
