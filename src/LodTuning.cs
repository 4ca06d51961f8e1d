using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimVisuals
{
    // Two knobs the game otherwise decides for itself.
    //
    // QualitySettings.lodBias: raising it keeps mid-distance props on their detailed model
    // instead of switching early. It costs frame rate.
    //
    // Tree LOD groups: their size is scaled by a multiplier, so trees keep their detailed
    // model further out.
    //
    // QualitySettings.lodBias is also written by the game whenever quality settings are
    // applied. While application is on we take the current value as the game's baseline
    // whenever it is not what we last wrote, and restore exactly the captured baseline when
    // the boost turns off. OnGameWroteSettings drops ownership so the next apply recaptures
    // the game's value rather than leaking our boost into the baseline.
    internal static class LodTuning
    {
        private static readonly OwnedSetting<float> Bias = new OwnedSetting<float>(
            () => QualitySettings.lodBias, v => QualitySettings.lodBias = v);

        private static readonly Dictionary<LODGroup, OwnedSetting<float>> Trees = new Dictionary<LODGroup, OwnedSetting<float>>();
        private static readonly List<LODGroup> Dead = new List<LODGroup>();
        private static float _multiplier = 1f;
        private static bool _useTrees;

        public static void Apply(PresetValues v)
        {
            Bias.Apply(v.RenderingEnabled && v.UseLodBias, Mathf.Clamp(v.LodBias, 0.25f, 5f));

            bool wereOn = _useTrees;
            _useTrees = v.RenderingEnabled && v.UseTreeLod;
            _multiplier = Mathf.Clamp(v.TreeLodMultiplier, 0.25f, 4f);

            if (!_useTrees)
            {
                RestoreTrees();
                return;
            }
            if (!wereOn)
            {
                foreach (TreeBase tree in Object.FindObjectsByType<TreeBase>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    Register(tree);
            }
            Prune();
            foreach (var pair in Trees)
            {
                pair.Value.Restore();
                pair.Value.Apply(true, pair.Key.size * _multiplier);
            }
        }

        public static void Prune()
        {
            Dead.Clear();
            foreach (var pair in Trees)
                if (pair.Key == null) Dead.Add(pair.Key);
            foreach (LODGroup g in Dead) Trees.Remove(g);
            Dead.Clear();
        }

        internal static void Register(TreeBase tree)
        {
            if (!_useTrees || tree == null) return;
            LODGroup[] groups = tree.GetComponentsInChildren<LODGroup>(true);
            for (int i = 0; i < groups.Length; i++)
            {
                LODGroup g = groups[i];
                if (Trees.ContainsKey(g)) continue;
                OwnedSetting<float> setting = new OwnedSetting<float>(() => g.size, v => g.size = v);
                Trees.Add(g, setting);
                setting.Apply(true, g.size * _multiplier);
            }
        }

        private static void RestoreTrees()
        {
            foreach (var pair in Trees)
                if (pair.Key != null) pair.Value.Restore();
            Trees.Clear();
        }

        public static void Restore()
        {
            Bias.Restore();
            _useTrees = false;
            RestoreTrees();
        }

        // QualitySettings is shared global state the game rewrites in bulk - see the type's
        // header. Lets go so the value recaptured on the next apply is the game's rather
        // than ours.
        public static void OnGameWroteSettings()
        {
            Bias.Disown();
        }
    }


    [HarmonyPatch(typeof(TreeBase), "Awake")]
    internal static class Patch_TreeBase_Awake
    {
        private static void Postfix(TreeBase __instance)
        {
            LodTuning.Register(__instance);
        }
    }
}
