/*
 * Draws short contact shadows into the sun's screen-space shadow mask through a shared screen
 * pass. Apply stores the preset and turns the pass on or off. The first Apply that needs the pass
 * loads the shader and registers it, and from then on Frame fills its command buffer and hands the
 * current settings to the material. Restore only disables the pass, while Shutdown frees
 * everything so a later Apply can try again.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMods.Shared;

namespace ValheimVisuals;

/// Short shadows in screen space.
///
/// It is a ray walked through the depth buffer for each shaded pixel, drawn into the sun's
/// screen-space shadow mask.
internal static class ContactShadows
{
    private static readonly int ContactId = Shader.PropertyToID("_VV_Contact");

    /// <summary>
    /// Blits per frame; values below 1 are treated as 1.
    /// </summary>
    internal static int Repeats = 1;

    private static PresetValues _v;
    private static bool _attempted;
    private static Material _material;
    private static ScreenPass _pass;
    private static CommandBuffer _draw;
    /// <summary>
    /// Repeat count the draw buffer was last filled for; -1 forces a fill on the next frame.
    /// </summary>
    private static int _builtFor = -1;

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
        if (_pass != null) return true;
        // A failed load is not retried until Shutdown clears this flag.
        if (_attempted) return false;
        _attempted = true;

        var shader = ShaderBundle.Load<Shader>("Assets/Shaders/ContactShadows.shader");
        if (shader == null || !shader.isSupported)
        {
            VisualsPlugin.Log.LogWarning("[contact shadows] shader unavailable on this platform; they stay off.");
            return false;
        }

        _material = new Material(shader)
        {
            name = "ValheimVisuals ContactShadows",
            hideFlags = HideFlags.HideAndDontSave,
        };

        // Into the sun's screen-space shadow mask once it is built, which is what makes it a
        // shadow rather than a light.
        _pass = new ScreenPass("contact shadows", order: 10) { Frame = Frame };
        _draw = _pass.OnSun(LightEvent.AfterScreenspaceMask);
        ScreenPasses.Register(_pass);
        return true;
    }

    private static void Frame(Camera cam, Light sun)
    {
        var repeats = Mathf.Max(1, Repeats);

        // Refilled only when the count changes: going from 1 to 3 clears the buffer and records
        // three blits.
        if (repeats != _builtFor)
        {
            _builtFor = repeats;
            _draw.Clear();
            for (var i = 0; i < repeats; i++)
                _draw.Blit(Texture2D.blackTexture,
                    (RenderTargetIdentifier)BuiltinRenderTextureType.CurrentActive, _material, 0);
        }

        // Length, distance, strength and thickness go into x, y, z and w of one vector.
        _material.SetVector(ContactId, new Vector4(
            _v.ContactShadowLength,
            _v.ContactShadowDistance,
            _v.ContactShadowStrength,
            _v.ContactShadowThickness));
    }

    public static void Restore()
    {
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
        _draw = null;
        // Reset so that a new pass gets its buffer filled on its first frame.
        _builtFor = -1;

        if (_material != null) UnityEngine.Object.Destroy(_material);
        _material = null;
        _attempted = false;
    }
}
