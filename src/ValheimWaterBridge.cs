using System;
using System.Reflection;
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// Stands our water settings down when ValheimWater has declared it draws the
    /// water surface.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This talks to ValheimWater over its public surface by reflection and is
    /// dormant without it.
    /// </para>
    /// <para>
    /// Only the water settings yield; every other field the user set stays theirs.
    /// </para>
    /// </remarks>
    internal static class ValheimWaterBridge
    {
        private static bool _probed;
        private static PropertyInfo _surface;
        private static bool _lastLogged;

        /// <summary>The preset with its water settings stood down, if ValheimWater answers.</summary>
        public static PresetValues Yield(PresetValues v)
        {
            bool yielded = Surface();
            if (yielded)
            {
                v.WaterEnabled = false;
            }

            if (yielded != _lastLogged)
            {
                _lastLogged = yielded;
                VisualsPlugin.Log.LogInfo(yielded
                    ? "[visuals] ValheimWater draws the water — the water settings stand down."
                    : "[visuals] ValheimWater no longer draws the water — the water settings apply again.");
            }

            return v;
        }

        private static bool Surface()
        {
            Probe();
            if (_surface == null)
            {
                return false;
            }

            try
            {
                return (bool)_surface.GetValue(null);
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
                Type type = asm.GetType("ValheimWater.WaterOwnership");
                if (type == null)
                {
                    continue;
                }

                _surface = type.GetProperty("Surface", BindingFlags.Public | BindingFlags.Static);

                // One refresh the moment the answer changes, so taking over
                // does not need the user to touch a control.
                type.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static)
                    ?.AddEventHandler(null, (Action)VisualsPlugin.MarkDirty);

                VisualsPlugin.Log.LogInfo("[visuals] ValheimWater found — the water settings follow what it draws.");
                return;
            }
        }
    }
}
