using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// Writes the draw distance and the amount-of-clutter multiplier, remembering
    /// what Valheim had selected.
    /// </summary>
    /// <remarks>
    /// <c>m_forceRebuild</c> is private, so the rebuild is requested through
    /// reflection.
    /// </remarks>
    internal static class Vegetation
    {
        private static bool _ownsDistance;
        private static float _distance;
        private static bool _ownsAmount;
        private static float _amount;

        /// <summary>Tracks both vegetation knobs, rebuilding only when one actually moves.</summary>
        public static void Apply(PresetValues v)
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null)
            {
                return;
            }

            // Disabled hands both knobs back. Without this, turning Vegetation off would
            // strand whatever the last preset wrote — the player's own values included.
            if (!v.VegetationEnabled)
            {
                Restore();
                return;
            }

            bool changed = false;

            if (v.UseClutterDistance)
            {
                if (!_ownsDistance)
                {
                    _distance = cs.m_distance;
                    _ownsDistance = true;
                }

                changed |= Write(ref cs.m_distance, v.ClutterDistance);
            }
            else if (_ownsDistance)
            {
                changed |= Write(ref cs.m_distance, _distance);
                _ownsDistance = false;
            }

            if (v.UseClutterAmount)
            {
                if (!_ownsAmount)
                {
                    _amount = cs.m_amountScale;
                    _ownsAmount = true;
                }

                changed |= Write(ref cs.m_amountScale, v.ClutterAmount);
            }
            else if (_ownsAmount)
            {
                changed |= Write(ref cs.m_amountScale, _amount);
                _ownsAmount = false;
            }

            if (changed)
            {
                ForceRebuild(cs);
            }
        }

        private static bool Write(ref float field, float value)
        {
            if (Mathf.Approximately(field, value))
            {
                return false;
            }

            field = value;
            return true;
        }

        /// <summary>Releases both knobs; the cached values were captured at apply time.</summary>
        public static void Restore()
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null)
            {
                _ownsDistance = false;
                _ownsAmount = false;
                return;
            }

            bool changed = false;

            if (_ownsDistance)
            {
                changed |= Write(ref cs.m_distance, _distance);
                _ownsDistance = false;
            }

            if (_ownsAmount)
            {
                changed |= Write(ref cs.m_amountScale, _amount);
                _ownsAmount = false;
            }

            if (changed)
            {
                ForceRebuild(cs);
            }
        }

        private static void ForceRebuild(ClutterSystem cs)
        {
            FieldInfo field = AccessTools.Field(typeof(ClutterSystem), "m_forceRebuild");
            if (field == null)
            {
                // A game update can rename it, and without it grass only changes
                // after the player walks away. Say so rather than quietly not working.
                VisualsPlugin.Log.LogWarning("[vegetation] m_forceRebuild not found — grass will only change after moving away and back");
                return;
            }

            field.SetValue(cs, true);
        }
    }
}
