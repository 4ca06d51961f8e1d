// Stand-in for the game Valheim's reflection refresher, written from the plugin's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Renders its two probes in turn, one every <see cref="m_interval"/> seconds, above the reference position.
/// m_updateTimer holds the seconds since the last render.
/// </summary>
public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance { get; private set; }

    public ReflectionProbe m_probe1;
    public ReflectionProbe m_probe2;
    public float m_interval = 3f;
    public float m_transitionDuration = 3f;
    public float m_reflectionHeight = 5f;
    private ReflectionProbe m_current;
    private int m_renderID;
    private float m_updateTimer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        UpdateReflection();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer > m_interval) UpdateReflection();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReflection()
    {
        m_current = m_current == m_probe1 ? m_probe2 : m_probe1;
        Vector3 position = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : transform.position;
        m_current.transform.position = position + Vector3.up * m_reflectionHeight;
        m_renderID = m_current.RenderProbe();
        m_updateTimer = 0f;
    }
}
