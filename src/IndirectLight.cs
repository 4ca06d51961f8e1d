/*
 * Adds a half-resolution indirect light effect drawn from a command buffer at Unity's
 * AfterLighting camera event. Apply builds the shader, material and buffer once and then only
 * enables or disables the pass through ScreenPasses. Frame, the pass's per-frame callback,
 * rebuilds the buffer when its layout inputs change and sends the shader parameters every frame.
 * Shutdown tears everything down so that a later Apply starts over.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals
{
    internal static class IndirectLight
    {
        private static readonly int GiId = Shader.PropertyToID("_VV_Gi");
        private static readonly int GiTexId = Shader.PropertyToID("_VV_GiTex");
        private static readonly int GiTexelId = Shader.PropertyToID("_VV_GiTex_TexelSize");
        private static readonly int SourceId = Shader.PropertyToID("_VV_GiSource");
        private static readonly int BlurDirId = Shader.PropertyToID("_VV_BlurDir");
        private static readonly int TempA = Shader.PropertyToID("_VV_GiA");
        private static readonly int TempB = Shader.PropertyToID("_VV_GiB");

        internal static bool DebugView;
        /// <summary>
        /// Number of gather draws; Frame raises any value below 1 to 1.
        /// </summary>
        internal static int Repeats = 1;

        private static PresetValues _v;
        private static bool _attempted;
        private static Material _material;
        private static ScreenPass _pass;
        private static CommandBuffer _draw;
        /// <summary>
        /// Layout key of the current buffer contents. A real key is always positive, so -1 makes
        /// the first Frame build.
        /// </summary>
        private static long _builtFor = -1;

        public static void Apply(PresetValues v)
        {
            _v = v;
            if (!v.IndirectEnabled || !EnsurePass())
            {
                Restore();
                return;
            }
            ScreenPasses.Enable(_pass);
        }

        private static bool EnsurePass()
        {
            if (_pass != null) return true;
            // A failed shader load is not retried; only Shutdown clears this flag.
            if (_attempted) return false;
            _attempted = true;

            Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/IndirectLight.shader");
            if (shader == null || !shader.isSupported)
            {
                VisualsPlugin.Log.LogWarning("[indirect light] shader unavailable on this platform; it stays off.");
                return false;
            }
            _material = new Material(shader);
            _material.name = "ValheimVisuals IndirectLight";
            _material.hideFlags = HideFlags.HideAndDontSave;

            _pass = new ScreenPass("indirect light", 30) { Frame = Frame };
            _draw = _pass.OnCamera(CameraEvent.AfterLighting);
            ScreenPasses.Register(_pass);
            return true;
        }

        private static void Frame(Camera cam, Light sun)
        {
            int repeats = Mathf.Max(1, Repeats);
            // Half the camera's pixel size, never below 1: a 1920x1080 camera gathers at 960x540.
            int w = Mathf.Max(1, cam.pixelWidth / 2);
            int h = Mathf.Max(1, cam.pixelHeight / 2);

            // The command buffer depends on HDR, the debug view, the repeat count and the
            // resolution. Detecting a change per frame means changing the render scale
            // still ends up rebuilding the buffers.
            long key = (cam.allowHDR ? 1L : 0L) + (DebugView ? 2L : 0L) + 4L * repeats + 1024L * w + 8388608L * h;
            // With HDR, no debug view, one repeat and 960x540, the key is 1+4+983040+4529848320 =
            // 4530831365. The values set below change nothing in the buffer, so they never force a
            // rebuild.
            if (key != _builtFor)
            {
                _builtFor = key;
                Build(cam.allowHDR, repeats, w, h);
            }

            Shader.SetGlobalVector(GiTexelId, new Vector4(1f / w, 1f / h, w, h));
            // Quality is clamped to 1..4; radius, intensity and thickness pass through unclamped.
            _material.SetVector(GiId, new Vector4(_v.IndirectRadius, _v.IndirectIntensity,
                _v.IndirectThickness, Mathf.Clamp(_v.IndirectQuality, 1, 4)));
        }

        private static void Build(bool hdr, int repeats, int w, int h)
        {
            _draw.Clear();
            // Without HDR the buffer stays empty, so nothing is drawn until the key changes.
            if (!hdr) return;

            // The gather runs on its own copy at half resolution. Reading and writing the
            // same target in one blit is undefined in Unity, and half resolution keeps the
            // large number of dependent reads affordable.
            _draw.GetTemporaryRT(SourceId, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            _draw.Blit(BuiltinRenderTextureType.CameraTarget, SourceId);

            _draw.GetTemporaryRT(TempA, w, h, 0, FilterMode.Point, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            _draw.GetTemporaryRT(TempB, w, h, 0, FilterMode.Point, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);

            // Pass 0 is drawn into A once per repeat, each time with the black texture as the blit
            // source.
            for (int i = 0; i < repeats; i++)
                _draw.Blit(Texture2D.blackTexture, TempA, _material, 0);

            // Pass 1 blurs in two steps, horizontally from A into B and then vertically back into
            // A, reading _VV_GiTex in the direction set by _VV_BlurDir.
            _draw.SetGlobalTexture(GiTexId, TempA);
            _draw.SetGlobalVector(BlurDirId, new Vector4(1f, 0f));
            _draw.Blit(Texture2D.blackTexture, TempB, _material, 1);

            _draw.SetGlobalTexture(GiTexId, TempB);
            _draw.SetGlobalVector(BlurDirId, new Vector4(0f, 1f));
            _draw.Blit(Texture2D.blackTexture, TempA, _material, 1);

            _draw.SetGlobalTexture(GiTexId, TempA);
            // DebugView is read here at build time, which is why it is part of the key; pass 3
            // replaces the composite pass 2 while it is on.
            _draw.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CameraTarget, _material, DebugView ? 3 : 2);

            // The temporaries are released at the end of the buffer, so nothing is held between
            // executions.
            _draw.ReleaseTemporaryRT(TempA);
            _draw.ReleaseTemporaryRT(TempB);
            _draw.ReleaseTemporaryRT(SourceId);
        }

        public static void Restore()
        {
            // Only disables the pass; the material and the buffer stay ready for a later Apply.
            if (_pass != null) ScreenPasses.Disable(_pass);
        }

        public static void Shutdown()
        {
            if (_pass != null) { ScreenPasses.Unregister(_pass); _pass.Release(); }
            _pass = null;
            _draw = null;
            // Clearing the key and the attempt flag makes the next Apply build a new pass and
            // buffer.
            _builtFor = -1;
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null;
            _attempted = false;
        }
    }
}
