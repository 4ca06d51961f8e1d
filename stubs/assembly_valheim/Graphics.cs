// Stand-in for the game Valheim's graphics classes (camera effects, settings, upscaled frame buffer), written from the plugin's calls.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;

/// <summary>The game's effects on its camera; add the PostProcessingBehaviour before this.</summary>
public class CameraEffects : MonoBehaviour
{
    public bool m_forceDof;
    public bool m_dof = true;
    public bool m_ssao = true;
    public bool m_antiAliasing = true;
    private PostProcessingBehaviour m_postProcessing;

    private void Awake() => m_postProcessing = GetComponent<PostProcessingBehaviour>();

    /// <summary>Writes the game's options onto the camera's depth of field and post-processing profile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySettings()
    {
        DepthOfField dof = GetComponent<DepthOfField>();
        if (dof != null) dof.enabled = m_dof || m_forceDof;
        PostProcessingProfile profile = m_postProcessing != null ? m_postProcessing.profile : null;
        if (profile == null) return;
        profile.antialiasing.enabled = m_antiAliasing;
        profile.ambientOcclusion.enabled = m_ssao;
    }
}

/// <summary>The game's graphics options, written into Unity by the Apply methods.</summary>
public class GraphicsSettingsManager : MonoBehaviour
{
    private static readonly float[] ShadowDistances = { 80f, 120f, 150f };

    /// <summary>0 to 2.</summary>
    public int m_shadowQuality = 2;
    /// <summary>0 to 2: 2, 4 or 8 pixel lights.</summary>
    public int m_lights = 2;
    public float m_lodBias = 2f;
    public bool m_autoTargetResolution;
    public uint m_targetResolutionVertical = 1080;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyQualitySettings()
    {
        QualitySettings.shadowDistance = ShadowDistances[m_shadowQuality];
        QualitySettings.shadowCascades = m_shadowQuality + 2;
        QualitySettings.shadowResolution = (ShadowResolution)m_shadowQuality;
        QualitySettings.pixelLightCount = 2 << m_lights;
        QualitySettings.lodBias = m_lodBias;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyTargetResolutionSetting()
    {
        UpscaledFrameBuffer.m_autoTargetResolution = m_autoTargetResolution;
        UpscaledFrameBuffer.m_targetResolutionVertical = m_targetResolutionVertical;
    }
}

public enum UpscalingAlgorithm { Bilinear, Retro }

public class UpscaledFrameBuffer : MonoBehaviour
{
    public static bool m_autoTargetResolution;
    public static uint m_targetResolutionVertical = 1080;
    public static UpscalingAlgorithm m_upscalingAlgorithm = UpscalingAlgorithm.Bilinear;
    public static float m_currentRenderScale = 1f;

    /// <summary>Without the auto flag the scene renders at the target height, never above the screen's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCurrentRenderScale()
    {
        m_currentRenderScale = m_autoTargetResolution ? 1f : Mathf.Min(1f, m_targetResolutionVertical / (float)Screen.height);
    }
}

/// <summary>Shows the upscaled frame buffer on its RawImage.</summary>
public class FrameBufferScaler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBufferCreated(RenderTexture buffer)
    {
        RawImage image = GetComponent<RawImage>();
        if (image != null) image.texture = buffer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBufferDestroyed()
    {
        RawImage image = GetComponent<RawImage>();
        if (image != null) image.texture = null;
    }
}
