/*
 * Writes the preset's depth-of-field values onto the camera's DepthOfField component. The game's
 * own values go back when the setting is off, the component is missing, or the game's m_forceDof
 * is set.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using static UnityStandardAssets.ImageEffects.DepthOfField;

namespace ValheimVisuals
{
    internal static class DepthOfFieldTuning
    {
        private static DepthOfField _dof;
        private static float _originalMaxBlurSize;
        private static float _originalFocalSize;
        private static float _originalAperture;
        private static bool _originalHighResolution;
        private static BlurSampleCount _originalBlurSampleCount;

        public static void Apply(PresetValues v)
        {
            CameraEffects effects = WorldCamera.Effects;

            if (!v.DofEnabled || effects == null || effects.m_forceDof)
            {
                Restore();
                return;
            }

            DepthOfField dof = effects.GetComponent<DepthOfField>();

            if (dof == null)
            {
                Restore();
                return;
            }

            // On first use, or when the component has changed, the previous component is restored
            // before the new one's values are saved. This way the saved values are always the
            // game's, never ones written here.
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

        /// <summary>
        /// Does nothing to any component when none is held. Afterwards the next Apply saves values
        /// afresh.
        /// </summary>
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
}
