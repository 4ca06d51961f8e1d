// A stand-in for Unity's engine API (shaders, materials, textures, meshes, renderers, asset bundles), written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum TextureFormat { RGBA32, RFloat }

    public enum RenderTextureFormat { ARGB32, ARGBHalf, Default, RGHalf, RFloat, R8 }

    public enum RenderTextureReadWrite { Default, Linear }

    public enum MeshTopology { Triangles }

    /// <summary>A shader declares property names; materials answer HasProperty by them.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        internal readonly HashSet<int> Properties;

        /// <summary>Stand-in only: a shader of that name declaring those properties.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = new HashSet<int>(properties.Select(PropertyToID));
        }

        /// <summary>
        /// Settable and true by default here, whereas Unity's isSupported is read-only and reports
        /// whether the shader can run on the current GPU.
        /// </summary>
        public bool isSupported { get; set; } = true;

        /// <summary>The latest live shader of that name.</summary>
        public static Shader Find(string name) => Live.OfType<Shader>().LastOrDefault(s => s.name == name);

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;

        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals[nameID] = value;

        public static void SetGlobalTexture(int nameID, Texture value) => Globals[nameID] = value;

        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals[nameID] = values.Clone();

        public static Vector4 GetGlobalVector(int nameID) => Global<Vector4>(nameID);

        public static Matrix4x4 GetGlobalMatrix(int nameID) => Global<Matrix4x4>(nameID);

        public static Texture GetGlobalTexture(int nameID) => Global<Texture>(nameID);

        public static Vector4[] GetGlobalVectorArray(int nameID) => Global<Vector4[]>(nameID);

        private static T Global<T>(int nameID) => Globals.TryGetValue(nameID, out object value) && value is T t ? t : default;
    }

    public sealed class ComputeShader : Object
    {
        private readonly string[] _kernels;

        public ComputeShader(string name, params string[] kernels)
        {
            this.name = name;
            _kernels = kernels;
        }

        public bool HasKernel(string name) => Array.IndexOf(_kernels, name) >= 0;

        public int FindKernel(string name) =>
            HasKernel(name) ? Array.IndexOf(_kernels, name) : throw new ArgumentException("Kernel '" + name + "' not found.");

        /// <summary>
        /// This only checks that the index is in range, whereas Unity's IsSupported also reports
        /// whether the kernel can run on the current GPU.
        /// </summary>
        public bool IsSupported(int kernelIndex) => kernelIndex >= 0 && kernelIndex < _kernels.Length;
    }

    /// <summary>Keeps every value written to it; properties the shader does not declare are kept too, as in Unity.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _values;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
        }

        public Shader shader { get; set; }

        public bool HasProperty(int nameID) => shader != null && shader.Properties.Contains(nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Any property the shader declares counts for HasFloat and HasTexture here, whereas
        /// Unity's versions also require the property to be of that type.
        /// </summary>
        public bool HasFloat(int nameID) => HasProperty(nameID);

        public bool HasTexture(int nameID) => HasProperty(nameID);

        public void SetFloat(int nameID, float value) => _values[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => Get<float>(nameID);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;

        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);

        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public Texture GetTexture(int nameID) => Get<Texture>(nameID);

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void SetMatrix(int nameID, Matrix4x4 value) => _values[nameID] = value;

        public Matrix4x4 GetMatrix(int nameID) => Get<Matrix4x4>(nameID);

        public void SetFloatArray(int nameID, float[] values) => _values[nameID] = values.Clone();

        public float[] GetFloatArray(int nameID) => Get<float[]>(nameID);

        private T Get<T>(int nameID) => _values.TryGetValue(nameID, out object value) && value is T t ? t : default;

        internal override Object Copy() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();

        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;

        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out Vector4 value) ? value : default;
    }

    public class Texture : Object
    {
        /// <summary>Stand-in only: what SetGlobalAnisotropicFilteringLimits last set; -1, -1 is Unity's own.</summary>
        public static (int forcedMin, int globalMax) anisotropicFilteringLimits { get; internal set; } = (-1, -1);

        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) => anisotropicFilteringLimits = (forcedMin, globalMax);

        public int width { get; set; }

        public int height { get; set; }

        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }

        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _black, _white;
        private Array _pixels;

        /// <summary>
        /// Only the size is kept here: the format, mip chain and linear arguments are dropped,
        /// while Unity creates the texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D blackTexture => _black != null ? _black : _black = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "black" };

        public static Texture2D whiteTexture => _white != null ? _white : _white = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "white" };

        /// <summary>
        /// The mip level is ignored and the whole array is kept, and GetPixelData hands back a
        /// managed array, whereas Unity writes the given mip level and its GetPixelData returns a
        /// NativeArray.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel) => _pixels = (T[])data.Clone();

        /// <summary>A copy of what SetPixelData last wrote.</summary>
        public T[] GetPixelData<T>(int mipLevel) => (T[])_pixels?.Clone();

        /// <summary>Nothing to upload in the stand-in.</summary>
        public void Apply(bool updateMipmaps)
        {
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width;
        public int height;
        public int depthBufferBits;
        public GraphicsFormat graphicsFormat;
        public TextureDimension dimension;
        public bool useMipMap;
        public bool autoGenerateMips;
    }

    public sealed class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>
        /// The readWrite argument is ignored here, whereas Unity uses it to pick an sRGB or a
        /// linear format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            graphicsFormat = format switch
            {
                RenderTextureFormat.ARGBHalf => GraphicsFormat.R16G16B16A16_SFloat,
                RenderTextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
                RenderTextureFormat.RFloat => GraphicsFormat.R32_SFloat,
                RenderTextureFormat.R8 => GraphicsFormat.R8_UNorm,
                _ => GraphicsFormat.R8G8B8A8_UNorm,
            };
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            (width, height, depth, graphicsFormat) = (desc.width, desc.height, desc.depthBufferBits, desc.graphicsFormat);
            (dimension, useMipMap, autoGenerateMips) = (desc.dimension, desc.useMipMap, desc.autoGenerateMips);
        }

        public int depth { get; set; }

        public GraphicsFormat graphicsFormat { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        public int mipmapCount => useMipMap ? 1 + (int)Math.Log2(Math.Max(width, height)) : 1;

        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor
        {
            width = width, height = height, depthBufferBits = depth, graphicsFormat = graphicsFormat,
            dimension = dimension, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips,
        };

        /// <summary>
        /// Create and Release only flip a flag here, whereas Unity allocates and frees the
        /// texture's GPU memory.
        /// </summary>
        public bool Create() => _created = true;

        public void Release() => _created = false;

        public bool IsCreated() => _created;
    }

    /// <summary>Keeps its colours in the format they were set in: floats from Color, bytes from Color32.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Color[] _colors;
        private Color32[] _colors32;
        private int[] _indices;

        public IndexFormat indexFormat { get; set; }

        public bool isReadable { get; set; } = true;

        public Bounds bounds { get; set; }

        public int vertexCount => _vertices.Length;

        /// <summary>Setting the vertices recalculates the bounds, as in Unity.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])value.Clone();
                Vector3 min = _vertices.Length > 0 ? _vertices[0] : default, max = min;
                foreach (Vector3 v in _vertices) (min, max) = (Vector3.Min(min, v), Vector3.Max(max, v));
                bounds = new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>
        /// Topology and submesh are ignored, so each call replaces one shared index list and
        /// GetIndices returns it for any submesh, whereas Unity keeps indices per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => _indices = (int[])indices.Clone();

        public int[] GetIndices(int submesh) => (int[])_indices?.Clone();

        public bool HasVertexAttribute(VertexAttribute attr) =>
            attr == VertexAttribute.Position ? vertexCount > 0 : _colors != null || _colors32 != null;

        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) =>
            attr == VertexAttribute.Color && _colors32 != null ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;

        public void SetColors(IEnumerable<Color> inColors) => (_colors, _colors32) = (inColors.ToArray(), null);

        public void SetColors(IEnumerable<Color32> inColors) => (_colors, _colors32) = (null, inColors.ToArray());

        public void GetColors(List<Color> colors)
        {
            colors.Clear();
            colors.AddRange(_colors ?? _colors32?.Select(c => (Color)c) ?? new Color[0]);
        }

        public void GetColors(List<Color32> colors)
        {
            colors.Clear();
            colors.AddRange(_colors32 ?? _colors?.Select(c => (Color32)c) ?? new Color32[0]);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LODGroup : Component
    {
        public float size { get; set; } = 1f;
    }

    /// <summary>
    /// The stand-in's bundle is text, one asset a line: a name, then after a colon the kernels of a ".compute"
    /// asset or the properties of a shader, e.g. "ContactShadows.compute: Shadow". A line names an asset path
    /// that equals it or ends with "/" + it (a bare name also matches "/" + it + ".shader").
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> _listed = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var bundle = new AssetBundle();
            foreach (string line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string[] parts = line.Split(':', 2);
                if (parts[0].Trim().Length == 0) continue;
                bundle._listed[parts[0].Trim()] = parts.Length > 1
                    ? parts[1].Split(new[] { ' ', ',', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    : new string[0];
            }

            return bundle;
        }

        /// <summary>The same placeholder Shader or ComputeShader on every call; null for names not listed or of another type.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (KeyValuePair<string, string[]> asset in _listed)
            {
                if (name != asset.Key && !name.EndsWith("/" + asset.Key) && !name.EndsWith("/" + asset.Key + ".shader")) continue;
                if (!_loaded.TryGetValue(asset.Key, out Object loaded) || loaded == null)
                {
                    _loaded[asset.Key] = loaded = asset.Key.EndsWith(".compute")
                        ? new ComputeShader(asset.Key, asset.Value)
                        : new Shader(asset.Key, asset.Value);
                }

                return loaded as T;
            }

            return null;
        }

        /// <summary>The bundle is destroyed, and with true its loaded assets too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object loaded in _loaded.Values) DestroyImmediate(loaded);
            }

            DestroyImmediate(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D, Cube }

    public enum IndexFormat { UInt16, UInt32 }

    public enum VertexAttribute { Position, Color }

    public enum VertexAttributeFormat { Float32, UNorm8 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8_UNorm, R8G8B8A8_UNorm, R16G16_SFloat, R16G16B16A16_SFloat, R32_SFloat }
}
