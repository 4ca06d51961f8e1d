using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// Reflection-probe settings: probe resolution, the game's refresh interval, the smooth
    /// cross-faded refresh (<see cref="ReflectionBlend"/>), forcing realtime probes, and switching
    /// environment reflections off (<c>DisableEnvironmentReflections</c> zeroes the sky and probe
    /// intensities; each previous value is restored the moment the flag clears).
    /// </summary>
    internal static class Reflections
    {
        internal static bool Suppressed { get; private set; }

        private static readonly Dictionary<ReflectionProbe, int> Original = new();
        private static readonly Dictionary<ReflectionProbe, OwnedSetting<float>> Intensities = new();
        private static readonly List<ReflectionProbe> Dead = new();

        private static readonly OwnedSetting<float> SkyIntensity = new(
            () => RenderSettings.reflectionIntensity, x => RenderSettings.reflectionIntensity = x);
        private static readonly OwnedSetting<bool> Realtime = new(
            () => QualitySettings.realtimeReflectionProbes, x => QualitySettings.realtimeReflectionProbes = x);
        // The game's ReflectionUpdate whose timing was changed, with the values to restore.
        private static ReflectionUpdate _timed;
        private static float _intervalWas, _transitionWas;

        public static void Apply(PresetValues v)
        {
            if (!v.ReflectionsEnabled) { Restore(); return; }

            Suppressed = v.DisableEnvironmentReflections;

            ReflectionBlend.Apply(!Suppressed && v.ReflectionSmoothRefresh, v.ReflectionRefreshSeconds);

            SkyIntensity.Apply(Suppressed, 0f);
            Realtime.Apply(Suppressed || v.ForceRealtimeProbes, !Suppressed);

            if (Suppressed)
            {
                RestoreProbes();
                Dead.Clear();
                foreach (var pair in Intensities) if (pair.Key == null) Dead.Add(pair.Key);
                foreach (var probe in Dead) Intensities.Remove(probe);
                Dead.Clear();
                foreach (var probe in UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (!Intensities.TryGetValue(probe, out var owned))
                        Intensities.Add(probe, owned = new OwnedSetting<float>(() => probe.intensity, x => probe.intensity = x));
                    owned.Apply(true, 0f);
                }
                return;
            }

            RestoreIntensities();
            ApplyTiming(v.ReflectionRefreshSeconds);

            if (!v.UseReflectionResolution || v.ReflectionResolution <= 0) { RestoreProbes(); return; }

            foreach (var probe in UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // ReflectionBlend's display probe owns its own resolution. A dead probe is skipped:
                // the component is gone with its scene.
                if (probe == null || probe == ReflectionBlend.Display) continue;
                if (!Original.ContainsKey(probe)) Original[probe] = probe.resolution;
                if (probe.resolution == v.ReflectionResolution) continue;

                probe.resolution = v.ReflectionResolution;
                probe.RenderProbe();
            }
        }

        // Sets the game's refresh interval, remembering the values of the ReflectionUpdate instance
        // it changed so they can be put back when the instance changes or the module is restored.
        private static void ApplyTiming(float seconds)
        {
            var u = ReflectionUpdate.instance;
            if (u != _timed) { RestoreTiming(); _timed = u; if (u != null) { _intervalWas = u.m_interval; _transitionWas = u.m_transitionDuration; } }
            if (u == null || !(seconds > 0f)) return;
            u.m_interval = seconds;
            u.m_transitionDuration = Mathf.Min(_transitionWas, seconds);
        }

        private static void RestoreTiming()
        {
            if (_timed != null) { _timed.m_interval = _intervalWas; _timed.m_transitionDuration = _transitionWas; }
            _timed = null;
        }

        public static void Restore()
        {
            ReflectionBlend.Apply(false, 0f);
            RestoreTiming();
            Suppressed = false;
            SkyIntensity.Restore();
            RestoreIntensities();
            Realtime.Restore();
            RestoreProbes();
        }

        private static void RestoreIntensities()
        {
            foreach (var pair in Intensities) if (pair.Key != null) pair.Value.Restore();
            Intensities.Clear();
        }

        private static void RestoreProbes()
        {
            if (Original.Count == 0) return;
            foreach (var pair in Original)
            {
                if (!pair.Key) continue;	// dead before we got here; restoring onto it would throw
                pair.Key.resolution = pair.Value;
                if (!Suppressed) pair.Key.RenderProbe();
            }
            Original.Clear();
        }
    }

    [HarmonyPatch(typeof(ReflectionUpdate), "Update")]
    internal static class Patch_ReflectionUpdate_Update
    {
        private static bool Prefix(ReflectionUpdate __instance)
        {
            // Suppressed: the probes are zeroed, so the game's updater is skipped entirely.
            if (Reflections.Suppressed) return false;

            // The smooth refresh replaces the game's update while it is running.
            if (ReflectionBlend.Tick(__instance)) return false;

            return true;
        }
    }

    [HarmonyPatch(typeof(ReflectionUpdate), "Start")]
    internal static class Patch_ReflectionUpdate_Start
    {
        private static void Postfix()
        {
            VisualsPlugin.MarkDirty();   // ReflectionUpdate only exists in world/dungeon scenes — catches those transitions
        }
    }
}
