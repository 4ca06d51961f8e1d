// A stand-in for Unity's engine API (quality, render and graphics settings, system, screen, application), written from the plugin's calls.
using System;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, HardOnly, All }

    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public enum ShadowProjection { CloseFit, StableFit }

    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public enum ColorSpace { Gamma, Linear }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    /// <summary>Plain stored values; <see cref="StubEngine.Reset"/> puts back these defaults.</summary>
    public static class QualitySettings
    {
        public static ShadowQuality shadows;
        public static float shadowDistance;
        public static int shadowCascades;
        public static Vector3 shadowCascade4Split;
        public static ShadowResolution shadowResolution;
        public static ShadowProjection shadowProjection;
        public static float shadowNearPlaneOffset;
        public static int pixelLightCount;
        public static AnisotropicFiltering anisotropicFiltering;
        public static int globalTextureMipmapLimit;
        public static float streamingMipmapsMemoryBudget;
        public static float lodBias;
        public static bool realtimeReflectionProbes;
        public static ColorSpace activeColorSpace;

        static QualitySettings() => Reset();

        internal static void Reset()
        {
            shadows = ShadowQuality.All;
            shadowDistance = 150f;
            shadowCascades = 4;
            shadowCascade4Split = new Vector3(0.067f, 0.2f, 0.467f);
            shadowResolution = ShadowResolution.High;
            shadowProjection = ShadowProjection.StableFit;
            shadowNearPlaneOffset = 3f;
            pixelLightCount = 4;
            anisotropicFiltering = AnisotropicFiltering.Enable;
            globalTextureMipmapLimit = 0;
            streamingMipmapsMemoryBudget = 512f;
            lodBias = 1.5f;
            realtimeReflectionProbes = true;
            activeColorSpace = ColorSpace.Linear;
        }
    }

    public static class RenderSettings
    {
        public static float reflectionIntensity;

        static RenderSettings() => Reset();

        internal static void Reset() => reflectionIntensity = 1f;
    }

    /// <summary>
    /// Both values are fixed at true in this stub until changed, whereas Unity reports what the
    /// graphics device supports.
    /// </summary>
    public static class SystemInfo
    {
        public static bool supportsComputeShaders;
        public static bool usesReversedZBuffer;

        static SystemInfo() => Reset();

        internal static void Reset() => (supportsComputeShaders, usesReversedZBuffer) = (true, true);
    }

    /// <summary>
    /// A fixed 1920 by 1080 in this stub until changed, whereas Unity reports the actual window or
    /// screen size.
    /// </summary>
    public static class Screen
    {
        public static int width;
        public static int height;

        static Screen() => Reset();

        internal static void Reset() => (width, height) = (1920, 1080);
    }

    public static class Application
    {
        public static RuntimePlatform platform;

        static Application() => Reset();

        internal static void Reset() =>
            platform = OperatingSystem.IsLinux() ? RuntimePlatform.LinuxPlayer
                : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.WindowsPlayer;
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static bool lightsUseLinearIntensity;

        internal static void Reset() => lightsUseLinearIntensity = false;
    }
}
