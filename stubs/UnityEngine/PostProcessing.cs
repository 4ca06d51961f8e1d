// A stand-in for Unity's Post-processing Stack v1 and the standard-assets image effects, written from the plugin's calls.
namespace UnityEngine.PostProcessing
{
    /// <summary>A switch and a settings struct; copying the model copies its settings.</summary>
    public abstract class PostProcessingModel
    {
        public bool enabled;

        internal PostProcessingModel Copy() => (PostProcessingModel)MemberwiseClone();
    }

    public sealed class AntialiasingModel : PostProcessingModel
    {
        public enum Method { Fxaa, Taa }

        public struct TaaSettings
        {
            public float jitterSpread;
            public float sharpen;
            public float stationaryBlending;
            public float motionBlending;
        }

        public struct Settings
        {
            public Method method;
            public TaaSettings taaSettings;
        }

        public Settings settings;
    }

    public sealed class AmbientOcclusionModel : PostProcessingModel
    {
        public enum SampleCount { Lowest = 3, Low = 6, Medium = 10, High = 16 }

        public struct Settings
        {
            public float intensity;
            public float radius;
            public float intensityFar;
            public float farDistance;
            public SampleCount sampleCount;
            public bool downsampling;
            public bool forceForwardCompatibility;
            public bool ambientOnly;
            public bool highPrecision;
        }

        public Settings settings;
    }

    public sealed class ScreenSpaceReflectionModel : PostProcessingModel
    {
        public enum SSRResolution { High = 0, Low = 2 }

        public enum SSRReflectionBlendType { PhysicallyBased, Additive }

        public struct ReflectionSettings
        {
            public SSRReflectionBlendType blendType;
            public SSRResolution reflectionQuality;
            public float maxDistance;
            public int iterationCount;
            public int stepSize;
        }

        public struct IntensitySettings
        {
            public float reflectionMultiplier;
            public float fadeDistance;
        }

        public struct Settings
        {
            public ReflectionSettings reflection;
            public IntensitySettings intensity;
        }

        public Settings settings;
    }

    public sealed class VignetteModel : PostProcessingModel
    {
        public enum Mode { Classic, Masked }

        public struct Settings
        {
            public Mode mode;
            public float intensity;
            public float smoothness;
            public float roundness;
        }

        public Settings settings;
    }

    /// <summary>Object.Instantiate gives an independent copy of every model.</summary>
    public sealed class PostProcessingProfile : ScriptableObject
    {
        public AntialiasingModel antialiasing = new AntialiasingModel();
        public AmbientOcclusionModel ambientOcclusion = new AmbientOcclusionModel();
        public ScreenSpaceReflectionModel screenSpaceReflection = new ScreenSpaceReflectionModel();
        public VignetteModel vignette = new VignetteModel();

        internal override Object Copy() => new PostProcessingProfile
        {
            antialiasing = (AntialiasingModel)antialiasing.Copy(),
            ambientOcclusion = (AmbientOcclusionModel)ambientOcclusion.Copy(),
            screenSpaceReflection = (ScreenSpaceReflectionModel)screenSpaceReflection.Copy(),
            vignette = (VignetteModel)vignette.Copy(),
        };
    }

    /// <summary>
    /// Only holds the profile in this stub and draws nothing, unlike the real behaviour, which
    /// renders the profile's enabled effects on its camera.
    /// </summary>
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}

namespace UnityStandardAssets.ImageEffects
{
    using UnityEngine;

    /// <summary>
    /// Only stores these values in this stub; no depth of field is drawn, unlike the
    /// standard-assets effect, which blurs the image by them.
    /// </summary>
    public class DepthOfField : MonoBehaviour
    {
        public enum BlurSampleCount { Low, Medium, High }

        public float maxBlurSize;
        public float focalSize;
        public float aperture;
        public bool highResolution;
        public BlurSampleCount blurSampleCount;
    }
}
