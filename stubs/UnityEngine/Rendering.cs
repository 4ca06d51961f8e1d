// A stand-in for Unity's rendering API (cameras, lights, reflection probes, command buffers), written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings, Forward, DeferredShading }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1 }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public enum MonoOrStereoscopicEye { Left, Right, Mono }

        /// <summary>Raised by <see cref="Render"/> before anything is drawn.</summary>
        public static CameraCallback onPreCull;

        private readonly List<(CameraEvent at, CommandBuffer buffer)> _buffers = new List<(CameraEvent, CommandBuffer)>();
        private float _aspect;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Width over height of the screen until set.</summary>
        public float aspect
        {
            get => _aspect > 0f ? _aspect : (float)pixelWidth / pixelHeight;
            set => _aspect = value;
        }

        /// <summary>
        /// This and pixelHeight are always the full screen size in this stub, ignoring the camera's
        /// viewport rect and any target texture, which Unity takes into account.
        /// </summary>
        public int pixelWidth => Screen.width;

        public int pixelHeight => Screen.height;

        public bool allowHDR { get; set; } = true;

        public RenderingPath renderingPath { get; set; }

        /// <summary>The player setting is deferred shading.</summary>
        public RenderingPath actualRenderingPath =>
            renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;

        public DepthTextureMode depthTextureMode { get; set; }

        /// <summary>Stand-in only: how many times <see cref="Render"/> ran.</summary>
        public int renderCount { get; private set; }

        /// <summary>World to view space, which looks down -z; the camera's scale does not count.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Rotate(Quaternion.Inverse(transform.rotation))
            * Matrix4x4.Translate(-transform.position);

        /// <summary>
        /// Read-only in this stub and rebuilt from the field of view, aspect and clip planes on
        /// each read; Unity also lets it be set, keeping the set matrix until it is reset.
        /// </summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        /// <summary>Bottom-left, top-left, top-right and bottom-right at distance z, in the camera's local space.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            float halfHeight = z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), halfWidth = halfHeight * aspect;
            float left = (2f * viewport.x - 1f) * halfWidth, right = (2f * (viewport.x + viewport.width) - 1f) * halfWidth;
            float bottom = (2f * viewport.y - 1f) * halfHeight, top = (2f * (viewport.y + viewport.height) - 1f) * halfHeight;
            outCorners[0] = new Vector3(left, bottom, z);
            outCorners[1] = new Vector3(left, top, z);
            outCorners[2] = new Vector3(right, top, z);
            outCorners[3] = new Vector3(right, bottom, z);
        }

        /// <summary>Raises <see cref="onPreCull"/> and counts the render; the command buffers are only kept, not run.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            renderCount++;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.RemoveAll(b => b.at == evt && b.buffer == buffer);

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.Where(b => b.at == evt).Select(b => b.buffer).ToArray();
    }

    public sealed class Light : Behaviour
    {
        private readonly List<(LightEvent at, CommandBuffer buffer)> _buffers = new List<(LightEvent, CommandBuffer)>();

        public LightShadows shadows { get; set; }

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public Texture cookie { get; set; }

        public float cookieSize { get; set; } = 10f;

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => _buffers.RemoveAll(b => b.at == evt && b.buffer == buffer);

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => _buffers.Where(b => b.at == evt).Select(b => b.buffer).ToArray();
    }

    public sealed class ReflectionProbe : Behaviour
    {
        private static readonly Dictionary<int, int> RenderedOnFrame = new Dictionary<int, int>();
        private static int _lastRenderId;
        private RenderTexture _target;

        /// <summary>Stand-in only: every BlendCubemap call, oldest first.</summary>
        public static readonly List<(Texture src, Texture dst, float blend, RenderTexture target)> blends =
            new List<(Texture, Texture, float, RenderTexture)>();

        public ReflectionProbeMode mode { get; set; }

        public int cullingMask { get; set; } = -1;

        public int resolution { get; set; } = 128;

        public bool hdr { get; set; } = true;

        public float intensity { get; set; } = 1f;

        public float blendDistance { get; set; } = 1f;

        public bool boxProjection { get; set; }

        public int importance { get; set; } = 1;

        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);

        public Vector3 center { get; set; }

        public Texture customBakedTexture { get; set; }

        /// <summary>Stand-in only: how many times <see cref="RenderProbe"/> ran.</summary>
        public int renderCount { get; private set; }

        /// <summary>The custom texture for a custom probe, otherwise the cube target the probe renders into.</summary>
        public Texture texture => mode == ReflectionProbeMode.Custom ? customBakedTexture : _target != null ? _target : _target = Target();

        /// <summary>Returns a new render id, finished once a later frame has begun.</summary>
        public int RenderProbe()
        {
            if (_target == null || _target.width != resolution)
            {
                Destroy(_target);
                _target = Target();
            }

            renderCount++;
            RenderedOnFrame[++_lastRenderId] = Time.frameCount;
            return _lastRenderId;
        }

        public bool IsFinishedRendering(int renderId) => RenderedOnFrame.TryGetValue(renderId, out int frame) && Time.frameCount > frame;

        /// <summary>
        /// Nothing is blended in this stub and the call always reports success; Unity blends the
        /// two cubemaps into the target.
        /// </summary>
        public static bool BlendCubemap(Texture src, Texture dst, float blend, RenderTexture target)
        {
            blends.Add((src, dst, blend, target));
            return true;
        }

        private RenderTexture Target() =>
            new RenderTexture(resolution, resolution, 16, hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                name = "Reflection Probe RenderTexture",
                dimension = TextureDimension.Cube,
                useMipMap = true,
            };
    }

    public static class GL
    {
        /// <summary>
        /// With a reversed depth buffer (the Direct3D-like platforms), clip z runs from w at the near plane to 0 at
        /// the far plane, and y is flipped when rendering into a texture; otherwise the projection is unchanged.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            if (!SystemInfo.usesReversedZBuffer) return proj;
            Matrix4x4 gpu = proj;
            (gpu.m20, gpu.m21, gpu.m22, gpu.m23) = (0.5f * (proj.m30 - proj.m20), 0.5f * (proj.m31 - proj.m21),
                0.5f * (proj.m32 - proj.m22), 0.5f * (proj.m33 - proj.m23));
            if (renderIntoTexture) (gpu.m10, gpu.m11, gpu.m12, gpu.m13) = (-proj.m10, -proj.m11, -proj.m12, -proj.m13);
            return gpu;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeGBuffer, BeforeLighting, AfterLighting, BeforeReflections, AfterImageEffects }

    public enum LightEvent { AfterScreenspaceMask }

    public enum BuiltinRenderTextureType { PropertyName, RenderTexture, CurrentActive, CameraTarget, ResolvedDepth, GBuffer0, GBuffer2 }

    public enum ReflectionProbeMode { Baked, Realtime, Custom }

    /// <summary>A built-in target, a temporary target by property id, or a texture.</summary>
    public readonly record struct RenderTargetIdentifier(BuiltinRenderTextureType type, int nameID, Texture texture)
    {
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type, -1, null);

        public static implicit operator RenderTargetIdentifier(int nameID) =>
            new RenderTargetIdentifier(BuiltinRenderTextureType.PropertyName, nameID, null);

        public static implicit operator RenderTargetIdentifier(Texture tex) =>
            new RenderTargetIdentifier(BuiltinRenderTextureType.RenderTexture, -1, tex);
    }

    /// <summary>Records its commands, by method name and arguments, for anyone to read; nothing is run.</summary>
    public class CommandBuffer
    {
        public readonly record struct Command(string name, object[] args);

        /// <summary>Stand-in only: the commands recorded since the last Clear, oldest first.</summary>
        public readonly List<Command> commands = new List<Command>();

        public string name { get; set; } = "";

        private void Record(string command, params object[] args) => commands.Add(new Command(command, args));

        public void Clear() => commands.Clear();

        /// <summary>
        /// Release only empties the recorded list in this stub, so the buffer can still be filled
        /// again; in Unity it frees the buffer.
        /// </summary>
        public void Release() => commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
            int antiAliasing = 1, bool enableRandomWrite = false) =>
            Record(nameof(GetTemporaryRT), nameID, width, height, depthBuffer, filter, format, readWrite, antiAliasing, enableRandomWrite);

        public void ReleaseTemporaryRT(int nameID) => Record(nameof(ReleaseTemporaryRT), nameID);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat = null, int pass = -1) =>
            Record(nameof(Blit), source, dest, mat, pass);

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Record(nameof(SetGlobalTexture), nameID, value);

        public void SetGlobalVector(int nameID, Vector4 value) => Record(nameof(SetGlobalVector), nameID, value);

        public void SetGlobalFloat(int nameID, float value) => Record(nameof(SetGlobalFloat), nameID, value);

        public void SetRenderTarget(RenderTargetIdentifier rt) => Record(nameof(SetRenderTarget), rt);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) =>
            Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass, properties);

        public void GenerateMips(RenderTargetIdentifier rt) => Record(nameof(GenerateMips), rt);

        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) =>
            Record(nameof(SetComputeVectorParam), computeShader, nameID, val);

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) =>
            Record(nameof(SetComputeTextureParam), computeShader, kernelIndex, nameID, rt);

        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) =>
            Record(nameof(SetComputeIntParams), computeShader, nameID, values.Clone());

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Record(nameof(DispatchCompute), computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);
    }
}
