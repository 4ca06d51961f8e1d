using HarmonyLib;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace ValheimVisuals;

/// Retunes the game's own depth of field.
///
/// Left alone while the game forces it.
///
/// The original values are saved before they are overwritten and put back on the way out.
internal static class DepthOfFieldTuning
{
    private static DepthOfField _dof;
    private static float _originalMaxBlurSize, _originalFocalSize, _originalAperture;
    private static bool _originalHighResolution;
    private static DepthOfField.BlurSampleCount _originalBlurSampleCount;

    public static void Apply(PresetValues v)
    {
        var effects = WorldCamera.Effects;
        if (!v.DofEnabled || effects == null || effects.m_forceDof)
        {
            Restore();
            return;
        }

        // Found with GetComponent rather than trusted to a cached field, so a rebuilt rig is
        // picked up without anything having to notice.
        var dof = effects.GetComponent<DepthOfField>();
        if (dof == null)
        {
            Restore();
            return;
        }

        if (_dof != dof)
        {
            Restore();
            _dof = dof;
            _originalMaxBlurSize = dof.maxBlurSize;
            _originalFocalSize = dof.focalSize;
            _originalAperture = dof.aperture;
            _originalHighResolution = dof.highResolution;
            _originalBlurSampleCount = dof.blurSampleCount;
        }

        dof.maxBlurSize = v.DofMaxBlurSize;
        dof.focalSize = v.DofFocalSize;
        dof.aperture = v.DofAperture;
        dof.highResolution = v.DofHighResolution;
        dof.blurSampleCount = v.DofBlurSampleCount;
    }

    public static void Restore()
    {
        if (_dof != null)
        {
            _dof.maxBlurSize = _originalMaxBlurSize;
            _dof.focalSize = _originalFocalSize;
            _dof.aperture = _originalAperture;
            _dof.highResolution = _originalHighResolution;
            _dof.blurSampleCount = _originalBlurSampleCount;
        }

        _dof = null;
    }
}
