/*
 * Overrides reflection probes and the game's ReflectionUpdate from a preset, and undoes all of it
 * when reflections are switched off. Apply takes one of two paths: it suppresses environment
 * reflections, which also makes the Harmony prefixes skip ReflectionUpdate's Update and
 * UpdateReflection, or it sets the refresh interval and probe resolution. Probe state is keyed by
 * probe and captured on first touch, so repeated Apply calls keep the true original. Destroyed
 * probes and replaced instances are caught with Unity's null check.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimVisuals;

internal static class Reflections
{
    /// <summary>
    /// Holds the resolution each probe had before its first change; RestoreProbes empties it.
    /// </summary>
    private static readonly Dictionary<ReflectionProbe, int> Original = [];
    private static readonly Dictionary<ReflectionProbe, OwnedSetting<float>> Intensities = [];
    /// <summary>
    /// Scratch list, because Intensities cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly List<ReflectionProbe> Dead = [];

    private static readonly OwnedSetting<float> SkyIntensity = new(
        () => RenderSettings.reflectionIntensity,
        x => RenderSettings.reflectionIntensity = x);

    private static readonly OwnedSetting<bool> Realtime = new(
        () => QualitySettings.realtimeReflectionProbes,
        x => QualitySettings.realtimeReflectionProbes = x);

    /// <summary>
    /// The instance whose interval and transition were captured into the two fields below.
    /// </summary>
    private static ReflectionUpdate _timed;
    private static float _intervalWas;
    private static float _transitionWas;

    internal static bool Suppressed { get; private set; }

    public static void Apply(PresetValues v)
    {
        if (!v.ReflectionsEnabled)
        {
            Restore();
            return;
        }

        Suppressed = v.DisableEnvironmentReflections;
        ReflectionBlend.Apply(!Suppressed && v.ReflectionSmoothRefresh, v.ReflectionRefreshSeconds);
        SkyIntensity.Apply(Suppressed, 0f);
        Realtime.Apply(Suppressed || v.ForceRealtimeProbes, !Suppressed);

        if (Suppressed)
        {
            // Suppressed is already true here, so probes get their old resolution back without a
            // RenderProbe call.
            RestoreProbes();

            // Scene unload destroys captured probes. Dropping the records keeps Apply() idempotent and
            // keeps restore from touching objects that no longer exist.
            Dead.Clear();
            foreach (KeyValuePair<ReflectionProbe, OwnedSetting<float>> pair in Intensities)
            {
                // Unity's equality reports destroyed objects as null.
                if (pair.Key == null) Dead.Add(pair.Key);
            }

            foreach (ReflectionProbe d in Dead) Intensities.Remove(d);
            Dead.Clear();

            // Inactive probes are included, and probes seen before reuse their existing
            // OwnedSetting.
            ReflectionProbe[] all = Object.FindObjectsByType<ReflectionProbe>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                ReflectionProbe probe = all[i];
                if (!Intensities.TryGetValue(probe, out OwnedSetting<float> s))
                {
                    s = new OwnedSetting<float>(() => probe.intensity, x => probe.intensity = x);
                    Intensities.Add(probe, s);
                }

                s.Apply(true, 0f);
            }

            return;
        }

        RestoreIntensities();

        ApplyTiming(v.ReflectionRefreshSeconds);

        // A resolution of zero or less counts as off.
        if (!v.UseReflectionResolution || v.ReflectionResolution <= 0)
        {
            RestoreProbes();
            return;
        }

        ReflectionProbe[] probes = Object.FindObjectsByType<ReflectionProbe>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        foreach (ReflectionProbe probe in probes)
        {
            if (probe == null || probe == ReflectionBlend.Display) continue;
            if (!Original.ContainsKey(probe)) Original[probe] = probe.resolution;
            // Probes already at the target are not re-rendered, so repeated Apply calls cost no
            // renders.
            if (probe.resolution != v.ReflectionResolution)
            {
                probe.resolution = v.ReflectionResolution;
                probe.RenderProbe();
            }
        }
    }

    private static void ApplyTiming(float seconds)
    {
        // When the instance changes, the previous one gets its values back and the new one's
        // interval and transition are captured once.
        ReflectionUpdate current = ReflectionUpdate.instance;
        if (current != _timed)
        {
            RestoreTiming();
            _timed = current;
            if (current != null)
            {
                _intervalWas = current.m_interval;
                _transitionWas = current.m_transitionDuration;
            }
        }

        // A zero, negative or NaN interval leaves the instance as it is. The transition is capped
        // by the interval: a captured 3 with seconds 1 gives 1.
        if (current == null || !(seconds > 0f)) return;

        current.m_interval = seconds;
        current.m_transitionDuration = Mathf.Min(_transitionWas, seconds);
    }

    private static void RestoreTiming()
    {
        if (_timed != null)
        {
            _timed.m_interval = _intervalWas;
            _timed.m_transitionDuration = _transitionWas;
        }

        _timed = null;
    }

    public static void Restore()
    {
        ReflectionBlend.Apply(false, 0f);
        RestoreTiming();
        // Cleared before RestoreProbes so that restored probes are re-rendered.
        Suppressed = false;
        SkyIntensity.Restore();
        RestoreIntensities();
        Realtime.Restore();
        RestoreProbes();
    }

    private static void RestoreIntensities()
    {
        foreach (KeyValuePair<ReflectionProbe, OwnedSetting<float>> pair in Intensities)
        {
            if (pair.Key != null) pair.Value.Restore();
        }

        Intensities.Clear();
    }

    private static void RestoreProbes()
    {
        if (Original.Count == 0) return;

        foreach (KeyValuePair<ReflectionProbe, int> pair in Original)
        {
            if (pair.Key == null) continue;
            pair.Key.resolution = pair.Value;
            if (!Suppressed) pair.Key.RenderProbe();
        }

        Original.Clear();
    }
}

[HarmonyPatch(typeof(ReflectionUpdate), "Update")]
internal static class Patch_ReflectionUpdate_Update
{
    /// <summary>
    /// Returning false skips the game's Update. That happens always while suppressed, and otherwise
    /// whenever ReflectionBlend.Tick returns true.
    /// </summary>
    private static bool Prefix(ReflectionUpdate __instance)
    {
        return !Reflections.Suppressed && !ReflectionBlend.Tick(__instance);
    }
}

[HarmonyPatch(typeof(ReflectionUpdate), "Start")]
internal static class Patch_ReflectionUpdate_Start
{
    /// <summary>
    /// Calls MarkDirty after each Start; ApplyTiming only sees a new instance when Apply runs
    /// again.
    /// </summary>
    private static void Postfix() => VisualsPlugin.MarkDirty();
}

[HarmonyPatch(typeof(ReflectionUpdate), "UpdateReflection")]
internal static class Patch_ReflectionUpdate_Refresh
{
    /// <summary>
    /// Applies the same gate to UpdateReflection, with ReflectionBlend.RefreshNow in place of Tick.
    /// </summary>
    private static bool Prefix(ReflectionUpdate __instance)
    {
        return !Reflections.Suppressed && !ReflectionBlend.RefreshNow(__instance);
    }
}
