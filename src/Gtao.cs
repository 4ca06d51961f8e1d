/*
 * Computes ambient occlusion at half the camera's resolution and blurs it. It is then composited
 * into the lit image and the first G-buffer target before reflections, or in debug view the term
 * itself is drawn after lighting. Apply keeps the preset and enables or disables a shared screen
 * pass, loading the shader once. Frame rebuilds both command buffers when the HDR mode, debug
 * flag, repeat count or half size changes, then uploads the texel size and tuning values.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals;

/// Ambient occlusion from the depth and the normals, computed at half resolution, blurred and
/// composited before reflections.
internal static class Gtao
{
    private static readonly int AoId = Shader.PropertyToID("_VV_Ao");
    private static readonly int AoTexId = Shader.PropertyToID("_VV_AoTex");
    private static readonly int AoTexelId = Shader.PropertyToID("_VV_AoTex_TexelSize");
    private static readonly int BlurDirId = Shader.PropertyToID("_VV_BlurDir");
    private static readonly int TempA = Shader.PropertyToID("_VV_AoA");
    private static readonly int TempB = Shader.PropertyToID("_VV_AoB");

    /// <summary>
    /// Takes effect through the rebuild key in Frame.
    /// </summary>
    internal static bool DebugView;
    internal static int Repeats = 1;

    private static PresetValues _v;
    private static bool _attempted;
    private static Material _material;
    private static ScreenPass _pass;
    private static CommandBuffer _compute, _show;
    /// <summary>
    /// Key of the last build; -1 matches no real key, so the first frame builds.
    /// </summary>
    private static long _builtFor = -1;
    /// <summary>
    /// Never cleared, so the LDR warning is logged at most once.
    /// </summary>
    private static bool _warnedLdr;

    public static void Apply(PresetValues v)
    {
        _v = v;

        if (!v.GtaoEnabled || !EnsurePass())
        {
            Restore();
            return;
        }

        ScreenPasses.Enable(_pass);
    }

    private static bool EnsurePass()
    {
        if (_pass != null) return true;
        if (_attempted) return false;
        _attempted = true;

        var shader = ShaderBundle.Load<Shader>("Assets/Shaders/Gtao.shader");
        if (shader == null || !shader.isSupported)
        {
            VisualsPlugin.Log.LogWarning("[gtao] shader unavailable on this platform; the game's own occlusion stays.");
            return false;
        }

        _material = new Material(shader)
        {
            name = "ValheimVisuals GTAO",
            hideFlags = HideFlags.HideAndDontSave,
        };

        _pass = new ScreenPass("gtao", order: 5) { Frame = Frame };

        // The term is computed and composited before reflections; the debug view is drawn after
        // lighting.
        _compute = _pass.OnCamera(CameraEvent.BeforeReflections);
        _show = _pass.OnCamera(CameraEvent.AfterLighting);
        ScreenPasses.Register(_pass);
        return true;
    }

    private static void Frame(Camera cam, Light sun)
    {
        var repeats = Mathf.Max(1, Repeats);
        // Integer halves of at least 1: a 1921 by 1081 camera gives 960 by 540.
        var width = Mathf.Max(1, cam.pixelWidth / 2);
        var height = Mathf.Max(1, cam.pixelHeight / 2);
        // One number stands for what the buffers depend on. With HDR, debug off, one repeat and a
        // 960 by 540 half size, it is 1 + 4 + 960·1024 + 540·8388608.
        var key = (cam.allowHDR ? 1L : 0L) + (DebugView ? 2L : 0L) + 4L * repeats + (1L << 10) * width + (1L << 23) * height;
        if (key != _builtFor)
        {
            _builtFor = key;
            Build(cam.allowHDR, repeats, width, height);
        }

        if (!cam.allowHDR && !_warnedLdr)
        {
            _warnedLdr = true;
            VisualsPlugin.Log.LogWarning("[gtao] the camera is not HDR; occlusion needs an HDR light buffer and is not drawn.");
        }

        // The half-resolution target's texel size, for the shader.
        Shader.SetGlobalVector(AoTexelId,
            new Vector4(1f / width, 1f / height, width, height));

        // Radius, strength and thickness go into x, y and z; quality is clamped to 1..4, so 6
        // becomes 4.
        _material.SetVector(AoId, new Vector4(_v.GtaoRadius, _v.GtaoStrength, _v.GtaoThickness,
                                              Mathf.Clamp(_v.GtaoQuality, 1, 4)));
    }

    /// The raw term, then a separable blur: one horizontal and one vertical pass through a second
    /// temporary target.
    private static void Build(bool hdr, int repeats, int width, int height)
    {
        _compute.Clear();
        _show.Clear();

        // Nothing is drawn without an HDR camera.
        if (!hdr) return;

        // Two half-size, two-channel half-float targets. A holds the term and B is the blur's
        // scratch target.
        _compute.GetTemporaryRT(TempA, width, height, 0, FilterMode.Point, RenderTextureFormat.RGHalf, RenderTextureReadWrite.Linear);
        _compute.GetTemporaryRT(TempB, width, height, 0, FilterMode.Point, RenderTextureFormat.RGHalf, RenderTextureReadWrite.Linear);

        // The raw term, drawn as many times as asked.
        for (var i = 0; i < repeats; i++)
            _compute.Blit(Texture2D.blackTexture, TempA, _material, 0);

        _compute.SetGlobalTexture(AoTexId, TempA);
        _compute.SetGlobalVector(BlurDirId, new Vector4(1f, 0f));
        // A horizontal blur from A into B, then a vertical one from B back into A. The blurred
        // term ends in A and stays bound as the global texture.
        _compute.Blit(Texture2D.blackTexture, TempB, _material, 1);

        _compute.SetGlobalTexture(AoTexId, TempB);
        _compute.SetGlobalVector(BlurDirId, new Vector4(0f, 1f));
        _compute.Blit(Texture2D.blackTexture, TempA, _material, 1);
        _compute.SetGlobalTexture(AoTexId, TempA);

        // B is done once the blur is; A stays alive for the composite or the debug view.
        _compute.ReleaseTemporaryRT(TempB);

        if (DebugView)
        {
            // The term itself, drawn over the camera target after lighting.
            _show.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CameraTarget, _material, 4);
        }
        else
        {
            // Composited onto the camera target, then into the first G-buffer target.
            _compute.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CameraTarget, _material, 2);
            // Pass 2 writes the camera target and pass 3 the first G-buffer target, both reading
            // the blurred term.
            _compute.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.GBuffer0, _material, 3);
        }

        // A is released in the after-lighting buffer, which runs after the before-reflections one,
        // so the debug view can still read it.
        _show.ReleaseTemporaryRT(TempA);
    }

    public static void Restore()
    {
        // Only disables the pass; the material and buffers are kept, so enabling it again needs no
        // reload.
        if (_pass != null) ScreenPasses.Disable(_pass);
    }

    public static void Shutdown()
    {
        if (_pass != null)
        {
            ScreenPasses.Unregister(_pass);
            _pass.Release();
        }
        _pass = null;
        _show = null;
        _compute = null;
        _builtFor = -1;

        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null;
        _attempted = false;
    }
}
