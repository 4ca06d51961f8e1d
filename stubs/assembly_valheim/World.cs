// Stand-in for the game Valheim's world classes (environment, zones, network position, clutter, trees, terrain, water, language), written from the plugin's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The render mesh here is one flat quad, a zone wide, with one colour per corner. The game's
/// Heightmap builds its mesh from its height samples.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public Light m_dirLight;
    public MeshRenderer m_clouds;
    public float m_windIntensity = 0.5f;

    public float GetWindIntensity() => m_windIntensity;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance { get; private set; }

    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    /// <summary>Where the local player is; reflections are rendered around it.</summary>
    public Vector3 m_referencePosition;

    public Vector3 GetReferencePosition() => m_referencePosition;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    public float m_distance = 40f;
    public float m_amountScale = 1f;
    private bool m_forceRebuild;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class TreeBase : MonoBehaviour
{
    /// <summary>
    /// Empty in this stub. The game's TreeBase sets itself up in Awake.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

/// <summary>A terrain tile; its render mesh carries byte vertex colours.</summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Material m_material;
    public Color32[] m_cornerColors =
    {
        new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255),
        new Color32(0, 0, 255, 255), new Color32(255, 255, 255, 0)
    };

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    private void Awake() => s_heightmaps.Add(this);

    private void Start() => RebuildRenderMesh();

    private void OnDestroy() => s_heightmaps.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        if (meshRenderer == null) meshRenderer = gameObject.AddComponent<MeshRenderer>();

        Mesh mesh = new Mesh
        {
            vertices = new[] { Vector3.zero, Vector3.right * ZoneSystem.c_ZoneSize, Vector3.forward * ZoneSystem.c_ZoneSize, (Vector3.right + Vector3.forward) * ZoneSystem.c_ZoneSize }
        };
        mesh.SetIndices(new[] { 0, 2, 1, 1, 2, 3 }, MeshTopology.Triangles, 0);
        mesh.SetColors(new List<Color32>(m_cornerColors));
        filter.sharedMesh = mesh;
        meshRenderer.sharedMaterial = m_material;
    }
}

public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;
    private float[] m_normalizedDepth = new float[4];

    public static List<WaterVolume> Instances => s_instances;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);
}

public class Localization
{
    private static readonly Localization s_instance = new Localization();

    private string m_language = "English";

    public static Localization instance => s_instance;

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;
}
