using System;
using System.Reflection;

namespace ValheimVisuals
{
    /// <summary>
    /// Stands the cloud shadows and the environment-reflection suppression down while
    /// WeatherOverhaul has declared it draws the clouds or owns the reflection probes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This talks to WeatherOverhaul over its public surface by reflection and is
    /// dormant without it.
    /// </para>
    /// <para>
    /// Only those two settings yield; every other field the user set stays theirs.
    /// </para>
    /// </remarks>
    internal static class WeatherOverhaulBridge
    {
        private static bool _probed;
        private static PropertyInfo _clouds;
        private static PropertyInfo _reflectionProbes;
        private static bool _lastClouds;
        private static bool _lastProbes;

        /// <summary>The preset with the settings WeatherOverhaul owns stood down, if it answers.</summary>
        public static PresetValues Yield(PresetValues v)
        {
            Probe();
            bool clouds = Read(_clouds);
            bool probes = Read(_reflectionProbes);
            if (clouds)
            {
                v.CloudShadowsEnabled = false;
            }

            if (probes)
            {
                v.DisableEnvironmentReflections = false;
            }

            if (clouds != _lastClouds)
            {
                _lastClouds = clouds;
                VisualsPlugin.Log.LogInfo(clouds
                    ? "[visuals] WeatherOverhaul draws the clouds — the cloud shadows stand down."
                    : "[visuals] WeatherOverhaul no longer draws the clouds — the cloud shadows apply again.");
            }

            if (probes != _lastProbes)
            {
                _lastProbes = probes;
                VisualsPlugin.Log.LogInfo(probes
                    ? "[visuals] WeatherOverhaul owns the reflection probes — environment reflections are left alone."
                    : "[visuals] WeatherOverhaul no longer owns the reflection probes — environment reflections follow the settings again.");
            }

            return v;
        }

        private static bool Read(PropertyInfo property)
        {
            if (property == null)
            {
                return false;
            }

            try
            {
                return (bool)property.GetValue(null);
            }
            catch
            {
                // Any reflection failure reads as "nobody is there".
                return false;
            }
        }

        private static void Probe()
        {
            if (_probed)
            {
                return;
            }

            _probed = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = asm.GetType("WeatherOverhaul.WeatherOwnership");
                if (type == null)
                {
                    continue;
                }

                _clouds = type.GetProperty("Clouds", BindingFlags.Public | BindingFlags.Static);
                _reflectionProbes = type.GetProperty("ReflectionProbes", BindingFlags.Public | BindingFlags.Static);

                // One refresh the moment an answer changes, so taking over
                // does not need the user to touch a control.
                type.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static)
                    ?.AddEventHandler(null, (Action)VisualsPlugin.MarkDirty);

                VisualsPlugin.Log.LogInfo("[visuals] WeatherOverhaul found — cloud shadows and reflections follow what it owns.");
                return;
            }
        }
    }
}
