/*
 * Turns the traced-shadow settings into three command buffers on one screen pass. The first,
 * before lighting, clears and fills a temporary float target through compute dispatches. The
 * second, on the sun after its screen-space mask, blits the material into that mask. The third
 * frees the target after lighting. Apply stores the preset and creates the pass, loading shaders
 * only once. Frame then refreshes parameters and re-records the trace every frame, rebuilding the
 * blit only when the trace method or repeat count changes. Restore only disables the pass, while
 * Shutdown tears everything down so the next Apply starts fresh.
 */
using ValheimMods.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimVisuals
{
    /// <summary>
    /// Short traced shadows from the sun. A compute shader traces them into a temporary
    /// target before lighting; where compute shaders are unavailable, or the march is
    /// forced, the shader traces per pixel instead. The result is drawn into the sun's
    /// screen-space shadow mask.
    /// </summary>
    internal static class ContactShadows
    {
        /// <summary>
        /// Sent to the compute trace as the z of _VV_SssDepth; ShadowContrast below goes in its w.
        /// </summary>
        private const float BilinearThreshold = 0.02f;

        private const float ShadowContrast = 4f;

        /// <summary>
        /// How many times per frame the trace is dispatched and the mask blit recorded. Values
        /// below 1 count as 1, and a change rebuilds the blit buffer on the next frame.
        /// </summary>
        internal static int Repeats = 1;

        // Forces the per-pixel march even where compute shaders are available.
        internal static bool ForceMarch;

        private static readonly int ContactId = Shader.PropertyToID("_VV_Contact");

        private static readonly int DepthTextureId = Shader.PropertyToID("_CameraDepthTexture");
        private static readonly int NormalsId = Shader.PropertyToID("_CameraGBufferTexture2");
        private static readonly int OutId = Shader.PropertyToID("_VV_SssOut");

        private static readonly int LightId = Shader.PropertyToID("_VV_SssLight");
        private static readonly int WaveId = Shader.PropertyToID("_VV_SssWave");
        private static readonly int DepthId = Shader.PropertyToID("_VV_SssDepth");
        private static readonly int ThickId = Shader.PropertyToID("_VV_SssThick");
        private static readonly int ViewId = Shader.PropertyToID("_VV_SssView");
        private static readonly int SunId = Shader.PropertyToID("_VV_SssSun");
        private static readonly int SunWorldId = Shader.PropertyToID("_VV_SssSunWorld");

        /// <summary>
        /// Filled by ScreenShadowDispatch.Build, which returns how many of the eight slots it used.
        /// This array and the three below are refilled every frame instead of being allocated.
        /// </summary>
        private static readonly ScreenShadowDispatch.Dispatch[] Dispatches = new ScreenShadowDispatch.Dispatch[8];
        private static readonly float[] LightProjection = new float[4];
        private static readonly float[] LightCoordinate = new float[4];
        private static readonly int[] Wave = new int[4];

        /// <summary>
        /// Apply sets this before the pass first exists, and Frame runs only through the pass, so
        /// Frame always has a preset.
        /// </summary>
        private static PresetValues _v;
        /// <summary>
        /// Makes loading a one-shot. After a failed load, Apply keeps falling through to Restore
        /// without retrying or logging again, until Shutdown clears this flag.
        /// </summary>
        private static bool _attempted;
        private static Material _material;
        private static ComputeShader _compute;
        private static int _kernel;
        private static ScreenPass _pass;
        private static CommandBuffer _prepare;
        private static CommandBuffer _draw;
        private static CommandBuffer _release;
        /// <summary>
        /// The key of the trace method and repeat count that the blit buffer was recorded for. -1
        /// matches no key, so the first Frame always records the buffer.
        /// </summary>
        private static long _builtFor = -1L;

        public static void Apply(PresetValues v)
        {
            _v = v;

            if (!v.ContactShadowsEnabled || !EnsurePass())
            {
                Restore();
                return;
            }

            ScreenPasses.Enable(_pass);
        }

        private static bool EnsurePass()
        {
            if (_pass != null)
                return true;

            if (_attempted)
                return false;

            _attempted = true;
            Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/ContactShadows.shader");

            if (shader == null || !shader.isSupported)
            {
                VisualsPlugin.Log.LogWarning("[contact shadows] shader unavailable on this platform; "
                    + "they stay off.");

                return false;
            }

            _material = new Material(shader)
            {
                name = "ValheimVisuals ContactShadows",
                hideFlags = HideFlags.HideAndDontSave
            };

            // A null compute shader is not a failure: the pass is still built, and Frame uses
            // material pass 0 instead.
            _compute = LoadCompute(out _kernel);

            if (_compute == null)
            {
                VisualsPlugin.Log.LogWarning("[contact shadows] compute shaders unavailable; traced by "
                    + "the per-pixel march instead.");
            }

            _pass = new ScreenPass("contact shadows", 10)
            {
                Frame = Frame
            };

            // The target written before lighting must outlive the sun's mask draw and is freed
            // only after lighting, so these three events must stay in this order.
            _prepare = _pass.OnCamera(CameraEvent.BeforeLighting);
            _draw = _pass.OnSun(LightEvent.AfterScreenspaceMask);
            _release = _pass.OnCamera(CameraEvent.AfterLighting);
            ScreenPasses.Register(_pass);

            return true;
        }

        /// <summary>
        /// Returns null, with the kernel at -1, where compute shaders, the shader or its kernel
        /// are unavailable.
        /// </summary>
        private static ComputeShader LoadCompute(out int kernel)
        {
            kernel = -1;

            if (!SystemInfo.supportsComputeShaders)
                return null;

            ComputeShader shader = ShaderBundle.Load<ComputeShader>("Assets/Shaders/ContactShadows.compute");

            if (shader == null || !shader.HasKernel("Shadow"))
                return null;

            kernel = shader.FindKernel("Shadow");
            return shader.IsSupported(kernel) ? shader : null;
        }

        /// <summary>
        /// Rebuilds the draw buffer when the trace method or the repeat count changes, and
        /// re-records the compute trace every frame.
        /// </summary>
        private static void Frame(Camera cam, Light sun)
        {
            int repeats = Mathf.Max(1, Repeats);
            bool tracedOnGpu = !ForceMarch && _compute != null;
            // Odd keys mean the compute trace, and the rest of the key encodes the repeat count.
            // Compute with 2 repeats gives 5, the march with 2 gives 4, and compute with 1 gives
            // 3, so no two setups share a key.
            long build = (tracedOnGpu ? 1 : 0) + (2L * repeats);

            if (build != _builtFor)
            {
                _builtFor = build;
                _draw.Clear();

                for (int r = 0; r < repeats; r++)
                {
                    // Uses pass 1 with the compute trace and pass 0 for the per-pixel march. The
                    // black texture only serves as Blit's source; the destination is the target
                    // active at the sun event.
                    _draw.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CurrentActive,
                        _material, tracedOnGpu ? 1 : 0);
                }
            }

            // Set every frame, unlike the blit, so setting changes show without a rebuild; x to w
            // are length, distance, strength and thickness.
            _material.SetVector(ContactId, new Vector4(_v.ContactShadowLength, _v.ContactShadowDistance,
                _v.ContactShadowStrength, _v.ContactShadowThickness));

            // Both buffers are emptied together and refilled only by Project, so a temporary
            // target is never allocated without its matching release.
            _prepare.Clear();
            _release.Clear();

            // If the sun is inactive, casts no shadows, or shadows are off in quality settings,
            // both trace buffers stay empty for this frame.
            bool sunLit = sun.isActiveAndEnabled && sun.shadows != LightShadows.None
                && QualitySettings.shadows != ShadowQuality.Disable;

            if (tracedOnGpu && sunLit)
                Project(cam, sun, repeats);
        }

        /// <summary>
        /// Projects the sun's direction onto the screen and records the compute dispatches that
        /// trace the shadows into a temporary target, released again after lighting.
        /// </summary>
        private static void Project(Camera cam, Light sun, int repeats)
        {
            int width = cam.pixelWidth;
            int height = cam.pixelHeight;

            bool reversedZ = SystemInfo.usesReversedZBuffer;

            Vector3 sunToward = -sun.transform.forward;
            Vector4 sunEye = cam.worldToCameraMatrix * new Vector4(sunToward.x, sunToward.y, sunToward.z, 0f);

            Vector4 clip = cam.projectionMatrix * sunEye;
            // x, y and w come from the plain projection, but z comes from the GPU projection for a
            // render target. This makes the depth term follow the platform's depth convention.
            Vector4 gpu = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true) * sunEye;

            LightProjection[0] = clip.x;
            LightProjection[1] = clip.y;
            LightProjection[2] = gpu.z;
            LightProjection[3] = clip.w;

            int count = ScreenShadowDispatch.Build(LightProjection, width, height,
                !reversedZ, Dispatches, LightCoordinate);

            float near = cam.nearClipPlane;
            float far = cam.farClipPlane;
            // Once divided by far, these become the z and w of Unity's _ZBufferParams, which turn
            // a depth sample d into eye depth as 1/(z·d + w). With near 0.1 and far 1000 under
            // reversed Z they give 9.999 and 0.001, so d = 1 yields 0.1 and d = 0 yields 1000.
            float zc = reversedZ ? far / near - 1f : 1f - far / near;
            float zf = reversedZ ? 1f : far / near;

            // z is negated because Unity's camera space looks down negative z, giving a direction
            // whose z grows away from the eye.
            Vector3 toward = new Vector3(sunEye.x, sunEye.y, -sunEye.z).normalized;
            float tanHalfFov = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);

            _prepare.GetTemporaryRT(OutId, width, height, 0, FilterMode.Point,
                RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear, 1, true);
            _prepare.SetComputeVectorParam(_compute, LightId, new Vector4(LightCoordinate[0], LightCoordinate[1],
                LightCoordinate[2], LightCoordinate[3]));
            _prepare.SetComputeVectorParam(_compute, DepthId, new Vector4(
                reversedZ ? 0f : 1f, reversedZ ? 1f : 0f, BilinearThreshold, ShadowContrast));

            _prepare.SetComputeVectorParam(_compute, ThickId, new Vector4(
                _v.ContactShadowThickness * 0.5f,
                0.005f,
                zc / far, zf / far));

            // x and y are the half-width and half-height of the view at unit distance.
            _prepare.SetComputeVectorParam(_compute, ViewId, new Vector4(
                tanHalfFov * cam.aspect, tanHalfFov,
                _v.ContactShadowLength, _v.ContactShadowDistance));

            _prepare.SetComputeVectorParam(_compute, SunId, new Vector4(
                toward.x, toward.y, toward.z, _v.ContactShadowStrength));

            _prepare.SetComputeVectorParam(_compute, SunWorldId, sunToward);

            _prepare.SetComputeTextureParam(_compute, _kernel, DepthTextureId, BuiltinRenderTextureType.ResolvedDepth);
            _prepare.SetComputeTextureParam(_compute, _kernel, NormalsId, BuiltinRenderTextureType.GBuffer2);
            // Random write was enabled on the target when it was created, which lets the kernel
            // write to it here.
            _prepare.SetComputeTextureParam(_compute, _kernel, OutId, OutId);

            for (int r = 0; r < repeats; r++)
            {
                _prepare.SetRenderTarget(OutId);
                _prepare.ClearRenderTarget(clearDepth: false, clearColor: true, Color.white);

                for (int t = 0; t < count; t++)
                {
                    Wave[0] = Dispatches[t].OffsetX;
                    Wave[1] = Dispatches[t].OffsetY;
                    Wave[2] = width;
                    Wave[3] = height;

                    _prepare.SetComputeIntParams(_compute, WaveId, Wave);
                    _prepare.DispatchCompute(_compute, _kernel, Dispatches[t].X, Dispatches[t].Y, Dispatches[t].Z);
                }
            }

            _release.ReleaseTemporaryRT(OutId);
        }

        /// <summary>
        /// Stops the buffers being drawn.
        /// </summary>
        public static void Restore()
        {
            // The material, shaders and buffers are kept, so a later Apply re-enables the pass
            // without loading anything.
            if (_pass != null)
                ScreenPasses.Disable(_pass);
        }

        public static void Shutdown()
        {
            if (_pass != null)
            {
                ScreenPasses.Unregister(_pass);
                _pass.Release();
            }

            _pass = null;
            _release = null;
            _draw = null;
            _prepare = null;
            // Reset together with _attempted below, so a new pass loads its shaders and records
            // its blit on its first frame.
            _builtFor = -1L;

            if (_material != null)
                Object.Destroy(_material);

            _material = null;
            _compute = null;
            _attempted = false;
        }
    }
}
