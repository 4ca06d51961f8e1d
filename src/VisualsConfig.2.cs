/*
 * Binds the mod's visual settings to a BepInEx config file, taking each entry's default from the
 * Presets.Physical values, and turns the stored settings into the effective PresetValues the
 * plugin applies. The constructor binds the General keys, then fifteen section objects, then
 * removes retired keys and migrates old stored defaults; those last steps read and write section
 * entries, so they run after every section exists. Each entry bound through the local Bind helpers
 * calls VisualsPlugin.MarkDirty when its value changes, including changes made by the migrations.
 * Compose is the read path: it and-ed the per-feature switches into a preset and copies the
 * remaining values over it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AO = UnityEngine.PostProcessing.AmbientOcclusionModel;
using SSR = UnityEngine.PostProcessing.ScreenSpaceReflectionModel;

namespace ValheimVisuals
{
    /// <summary>
    /// Every field is readonly and set once in the constructor. The sections keep the ConfigEntry
    /// objects themselves rather than copies of their values, so any later read of .Value sees the
    /// current setting, including one edited while the game runs.
    /// </summary>
    internal class VisualsConfig
    {
        /// <summary>
        /// Bound through Bind, so switching it raises SettingChanged and marks the plugin dirty.
        /// Compose does not read this switch; RetirePresetSetting is the one place here that writes
        /// it.
        /// </summary>
        public readonly ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bound straight through ConfigLayout.BindListed rather than the local Bind, so no
        /// SettingChanged handler is attached and rebinding the key does not mark the plugin dirty.
        /// The default is the right arrow key.
        /// </summary>
        public readonly ConfigEntry<KeyboardShortcut> PresetKey;

        /// <summary>
        /// Each section object binds the entries of one config section in its constructor and
        /// exposes them as readonly fields. Compose reads every section; AdoptNewDefaults also
        /// writes to PostFx, ContactShadows and Water.
        /// </summary>
        public readonly ShadowsSection Shadows;
        public readonly SurfacesSection Surfaces;
        public readonly PostFxSection PostFx;
        public readonly DofSection DoF;
        public readonly VegetationSection Vegetation;
        public readonly ReflectionsSection Reflections;
        public readonly MaterialsSection Materials;
        public readonly WaterSection Water;
        public readonly ContactShadowsSection ContactShadows;
        public readonly CausticsSection Caustics;
        public readonly CloudShadowsSection CloudShadows;
        public readonly GtaoSection Gtao;
        public readonly IndirectLightSection IndirectLight;
        public readonly ParticlesSection Particles;
        public readonly RenderingSection Rendering;

        // [2] replaces blanket TAA sharpen/motion-blend overrides with per-effect
        // Use* toggles.
        // [3] Contact shadows: Strength 0.8 -> 0.2.
        // Water RefractionScale 0.3 -> 0.2.
        internal const int DefaultsVersion = 3;

        /// <summary>
        /// The order of steps matters. The General keys and all sections are bound first. The three
        /// cleanup calls then touch the orphan dictionary and the bound entries. Each cleanup call
        /// saves the file on its own path, so a failure in one does not undo the work of an earlier
        /// one.
        /// </summary>
        public VisualsConfig(ConfigFile cfg)
        {
            // Presets.Physical only supplies defaults. BepInEx's Bind returns an entry holding the
            // value already stored in the file when the key exists, so a user's saved value takes
            // priority over anything read from d. Some switches below ignore d and use literal
            // defaults (true or false) instead.
            var d = Presets.Physical;

            // The literal true default means a new file starts with the mod active whatever the
            // preset holds.
            Enabled = Bind(cfg, "General", "Enabled", true, "Master switch. Off restores every value the mod changed and stands down.");
            PresetKey = ConfigLayout.BindListed(cfg, "Keys", "PresetKey", new KeyboardShortcut(KeyCode.RightArrow),
                "Compare: switches the mod's look off and back on for this session, to judge what it changes (the config is not touched). " +
                "Taken elsewhere and deliberately avoided: F5 console, F6/F9/F11 perf probe, F8/F10 ValheimAcoustics, F7 DistantValheim diagnostics, PageDown Badgers, arrows and Insert/End/Delete DistantValheim.");

            // The sections are built in a fixed order but do not depend on each other. Each one
            // receives the same preset object d and reads only its own fields from it.
            Shadows = new ShadowsSection(cfg, d);
            Surfaces = new SurfacesSection(cfg, d);
            PostFx = new PostFxSection(cfg, d);
            DoF = new DofSection(cfg, d);
            Vegetation = new VegetationSection(cfg, d);
            Reflections = new ReflectionsSection(cfg, d);
            Materials = new MaterialsSection(cfg, d);
            Water = new WaterSection(cfg, d);
            ContactShadows = new ContactShadowsSection(cfg, d);
            Caustics = new CausticsSection(cfg, d);
            CloudShadows = new CloudShadowsSection(cfg, d);
            Gtao = new GtaoSection(cfg, d);
            IndirectLight = new IndirectLightSection(cfg, d);
            Particles = new ParticlesSection(cfg, d);
            Rendering = new RenderingSection(cfg, d);

            // The SSR key is never bound anywhere. Without this step it would stay in
            // OrphanedEntries and be written back on every save.
            DropRetiredSsrKey(cfg);
            RetirePresetSetting(cfg);
            // After the retire above: Preset=Off must survive as Enabled=false,
            // not be swallowed as a DefaultsVersion write in this same file.
            AdoptNewDefaults(cfg);
        }

        // A file written by an older build reaches this build's values where —
        // and only where — it still holds that build's default.
        // A value the user moved is never touched.
        private void AdoptNewDefaults(ConfigFile cfg)
        {
            // The definitions are built up front so the same section and key pair is used for the
            // orphan lookups and for the bind.
            var versionDef = new ConfigDefinition("General", "DefaultsVersion");
            // This older key may hold the version number written by earlier files. It is read only
            // from the orphans, because nothing binds it.
            var legacyDef = new ConfigDefinition("PostFx", "AntialiasingDefaults");
            try
            {
                // OrphanedEntries is a property BepInEx does not expose publicly, so it is reached
                // through Harmony's AccessTools. If the property cannot be found, the ?. leaves
                // orphans null, and every later use checks for that.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
                // Zero means no version on record. Both migration blocks below then run, though
                // each one changes only values that still equal an old default.
                int recorded = 0;
                // When the legacy key holds text that does not parse as an int, recorded stays 0,
                // but the key is still removed. A trimmed value such as " 1 " parses to 1.
                if (orphans != null && orphans.TryGetValue(legacyDef, out var legacy))
                {
                    if (int.TryParse(legacy.Trim(), out var n)) recorded = n;
                    // Removing the legacy orphan means the cfg.Save call below no longer writes
                    // the old key back into the file.
                    orphans.Remove(legacyDef);
                }
                // This check must run before the bind on the next line. BepInEx's Bind takes a
                // matching orphan's text as the entry's value and removes it from OrphanedEntries,
                // so after binding the key could no longer be told apart from one that was never
                // in the file.
                bool hadVersion = orphans != null && orphans.ContainsKey(versionDef);
                // The entry is bound with a default of 0 and without the Reapply hook, so writing
                // the version later does not mark the plugin dirty.
                var version = ConfigLayout.BindListed(cfg, versionDef.Section, versionDef.Key, 0,
                    "Service: the defaults this file has taken (" + DefaultsVersion + " in this build). Not a setting.");
                // Only a version actually read from the file counts. Math.Max keeps the higher of
                // the legacy and current records. For example, a legacy value of 1 and a stored
                // DefaultsVersion of 3 give a recorded value of 3, so no migration runs.
                if (hadVersion) recorded = Math.Max(recorded, version.Value);

                // Collects a short label for each value that was moved, so the log below can
                // report everything in one line.
                var changed = new List<string>();
                // Files recorded below 2 may still hold the old blanket TAA overrides. Each of the
                // three checks changes a value only if its switch is on and its number matches the
                // old default; a value the user moved is left as it is.
                if (recorded < 2)
                {
                    // Mathf.Approximately compares with a small tolerance, so a float that
                    // round-tripped through the config text still matches 0.6. Setting
                    // UseTaaSharpen to false raises SettingChanged, which marks the plugin dirty
                    // through the Bind hook.
                    if (PostFx.UseTaaSharpen.Value && Mathf.Approximately(PostFx.TaaSharpen.Value, 0.6f))
                    {
                        PostFx.UseTaaSharpen.Value = false;
                        changed.Add("TAA sharpen to the game's");
                    }
                    if (PostFx.UseTaaMotionBlending.Value && Mathf.Approximately(PostFx.TaaMotionBlending.Value, 0.75f))
                    {
                        PostFx.UseTaaMotionBlending.Value = false;
                        changed.Add("TAA motion blending to the game's");
                    }
                    // Sharpening that is switched on with a sharpness of exactly 0 is taken as the
                    // old default and switched off. CasSharpen's bind default is now false.
                    if (PostFx.CasSharpen.Value && Mathf.Approximately(PostFx.CasSharpness.Value, 0f))
                    {
                        PostFx.CasSharpen.Value = false;
                        changed.Add("contrast-adaptive sharpening off");
                    }
                }
                // This block runs for every file below 3, including one that just ran the block
                // above. For example, a file with a legacy AntialiasingDefaults of 1 and no
                // DefaultsVersion key gets both sets of changes.
                if (recorded < 3)
                {
                    // No Enabled or Use* switch guards these two checks. They compare only the
                    // stored number, so the value is rewritten even while contact shadows are
                    // switched off.
                    if (Mathf.Approximately(ContactShadows.Strength.Value, 0.8f))
                    {
                        ContactShadows.Strength.Value = 0.2f;
                        changed.Add("contact shadow strength 0.2");
                    }
                    // Refraction scale is rewritten only at exactly the old 0.3 (within
                    // tolerance). A user value such as 0.35 is kept.
                    if (Mathf.Approximately(Water.RefractionScale.Value, 0.3f))
                    {
                        Water.RefractionScale.Value = 0.2f;
                        changed.Add("water refraction 0.2");
                    }
                }
                // The version is written only when it differs, which avoids a needless
                // SettingChanged. After this line the stored version is 3, so a second start runs
                // neither block.
                if (version.Value != DefaultsVersion || recorded != DefaultsVersion)
                    version.Value = DefaultsVersion;
                // Saved every time, even when nothing changed. This is what drops the removed
                // legacy key from the file and writes out the new DefaultsVersion entry.
                cfg.Save();
                // The log lists only what actually moved. For example, a file at version 2 with
                // Strength 0.8 logs "contact shadow strength 0.2."
                if (changed.Count > 0)
                    VisualsPlugin.Log.LogInfo("[config] new defaults taken where the old ones stood: " +
                        string.Join(", ", changed) + ".");
            }
            catch (Exception e)
            {
                // Any exception, whether from reflection or from saving, is logged as a warning
                // and swallowed, so the constructor still finishes and the bound entries keep
                // whatever values they already hold.
                VisualsPlugin.Log.LogWarning("[config] could not take the new defaults: " + e.Message);
            }
        }

        // Preset=Off is gone; a file that still holds it becomes the
        // Enabled switch, once, through the same orphan handling as the SSR key.
        private void RetirePresetSetting(ConfigFile cfg)
        {
            // The retired key's location in the file. It is never bound, so it can only appear
            // among the orphans.
            var def = new ConfigDefinition("General", "Preset");
            try
            {
                var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                // The pattern match fails both when the property is missing (prop or its value is
                // null) and when the value is of an unexpected type. In either case the method
                // returns without saving.
                if (!(prop?.GetValue(cfg) is Dictionary<ConfigDefinition, string> orphans)) return;
                if (!orphans.TryGetValue(def, out var val)) return;
                // The orphan is removed whatever its value, so any old Preset setting leaves the
                // file on the save below. Only Off carries over.
                orphans.Remove(def);
                // The comparison trims and ignores case, so "off" and " OFF " both count. Any
                // other preset name is dropped without a log line.
                if (string.Equals(val.Trim(), "Off", StringComparison.OrdinalIgnoreCase))
                {
                    // Enabled is bound through Bind, so this write raises SettingChanged and marks
                    // the plugin dirty. The write happens before AdoptNewDefaults, and that method
                    // never touches Enabled, so the carried-over false survives.
                    Enabled.Value = false;
                    VisualsPlugin.Log.LogInfo("[config] Preset = Off is now Enabled = false; the Preset setting is retired (the Compare key compares with the game).");
                }
                // Saving here rewrites the file without the Preset key. Because the orphan is
                // gone, later starts return early at the TryGetValue check, which makes the
                // conversion happen only once.
                cfg.Save();
            }
            catch (Exception e)
            {
                VisualsPlugin.Log.LogWarning("[config] could not retire the Preset setting: " + e.Message);
            }
        }

        /// <summary>The effective values: the given preset, with the configured values and Enabled switches applied.</summary>
        public PresetValues Compose(PresetValues v)
        {
            // Compose follows two patterns. A feature switch uses &=, so it stays on only when
            // both the incoming preset and the config have it on: true &= false gives false, and
            // false &= true stays false. The config can therefore clear a preset's feature but
            // never add one. Every other value, including the Use* gates, is a plain assignment,
            // so the config replaces what the preset held.
            v.ShadowsEnabled &= Shadows.Enabled.Value;
            v.UseShadowDistance = Shadows.UseDistance.Value; v.ShadowDistance = Shadows.Distance.Value;
            v.UseShadowCascades = Shadows.UseCascades.Value; v.ShadowCascades = Shadows.Cascades.Value;
            v.UseCascadeSplit = Shadows.UseCascadeSplit.Value;
            // The three split entries are packed into one Vector3, x to z in order. Each split is
            // held only to its own AcceptableValueRange and is passed on as given.
            v.Cascade4Split = new Vector3(Shadows.CascadeSplit1.Value, Shadows.CascadeSplit2.Value, Shadows.CascadeSplit3.Value);
            v.UseShadowResolution = Shadows.UseResolution.Value; v.Resolution = Shadows.Resolution.Value;
            v.UseShadowProjection = Shadows.UseProjection.Value; v.Projection = Shadows.Projection.Value;
            v.UseNearPlaneOffset = Shadows.UseNearPlaneOffset.Value; v.NearPlaneOffset = Shadows.NearPlaneOffset.Value;
            v.UsePixelLightCount = Shadows.UsePixelLightCount.Value; v.PixelLightCount = Shadows.PixelLightCount.Value;

            // Surfaces follows the same scheme: the section switch, ForceAnisotropic and
            // FixSnowSpeckle are and-ed, while the limits and budgets are overwritten.
            v.SurfacesEnabled &= Surfaces.Enabled.Value;
            v.ForceAnisotropic &= Surfaces.ForceAnisotropic.Value;
            v.AnisoForcedLimit = Surfaces.AnisoLimit.Value;
            v.UseMipmapLimit = Surfaces.UseMipmapLimit.Value; v.MipmapLimit = Surfaces.MipmapLimit.Value;
            v.UseStreamingMipmapsMemoryBudget = Surfaces.UseStreamingMipmapsMemoryBudget.Value;
            v.StreamingMipmapsMemoryBudget = Surfaces.StreamingMipmapsMemoryBudget.Value;
            v.FixSnowSpeckle &= Surfaces.FixSnowSpeckle.Value;

            // AaMode is assigned, not and-ed. The Vanilla mode passes through like any other
            // value, and PostFx.Enabled does not change it here.
            v.PostFxEnabled &= PostFx.Enabled.Value;
            v.AaMode = PostFx.Antialiasing.Value;
            // The preset's CasEnabled must already be true for sharpening to happen. CasSharpen
            // only gates it, and its bind default is false.
            v.CasEnabled &= PostFx.CasSharpen.Value;
            v.CasSharpness = PostFx.CasSharpness.Value;
            v.UseTaaSharpen = PostFx.UseTaaSharpen.Value; v.TaaSharpen = PostFx.TaaSharpen.Value;
            v.UseTaaMotionBlending = PostFx.UseTaaMotionBlending.Value; v.TaaMotionBlending = PostFx.TaaMotionBlending.Value;
            v.UseTaaSpread = PostFx.UseTaaSpread.Value; v.TaaSpread = PostFx.TaaSpread.Value;
            v.Vignette = PostFx.Vignette.Value;
            v.VignetteIntensity = PostFx.VignetteIntensity.Value;
            v.VignetteSmoothness = PostFx.VignetteSmoothness.Value;
            v.VignetteRoundness = PostFx.VignetteRoundness.Value;
            // DisableSsr and Ssr are both copied unchanged. Compose does not resolve one against
            // the other.
            v.DisableSsr = PostFx.DisableSsr.Value;
            // The preset and the config must both have AO on here. The Gtao step below can still
            // force it off afterwards.
            v.Ao &= PostFx.AmbientOcclusion.Value;
            v.UseAoIntensity = PostFx.UseAoIntensity.Value; v.AoIntensity = PostFx.AoIntensity.Value;
            v.UseAoRadius = PostFx.UseAoRadius.Value; v.AoRadius = PostFx.AoRadius.Value;
            v.UseAoForwardCompatibility = PostFx.UseAoForwardCompatibility.Value;
            v.AoForwardCompatibility = PostFx.AoForwardCompatibility.Value;
            v.AoEvenFar = PostFx.AoEvenFar.Value;
            v.UseAoIntensityFar = PostFx.UseAoIntensityFar.Value; v.AoIntensityFar = PostFx.AoIntensityFar.Value;
            v.UseAoFarDistance = PostFx.UseAoFarDistance.Value; v.AoFarDistance = PostFx.AoFarDistance.Value;
            v.UseAoSampleCount = PostFx.UseAoSampleCount.Value; v.AoSampleCount = PostFx.AoSampleCount.Value;
            v.UseAoDownsampling = PostFx.UseAoDownsampling.Value; v.AoDownsampling = PostFx.AoDownsampling.Value;
            v.UseAoHighPrecision = PostFx.UseAoHighPrecision.Value; v.AoHighPrecision = PostFx.AoHighPrecision.Value;
            v.UseAoAmbientOnly = PostFx.UseAoAmbientOnly.Value; v.AoAmbientOnly = PostFx.AoAmbientOnly.Value;
            // Ssr is assigned directly from SsrEnabled with no &=, so the config alone decides it,
            // whatever the preset held.
            v.Ssr = PostFx.SsrEnabled.Value;
            v.SsrIntensity = PostFx.SsrIntensity.Value;
            v.SsrResolution = PostFx.SsrResolution.Value;
            v.SsrIterationCount = PostFx.SsrIterationCount.Value;
            v.SsrMaxDistance = PostFx.SsrMaxDistance.Value;

            // The DoF section switch's bind default is the preset's own DofEnabled rather than
            // true, and here it is and-ed with the same field of the preset being composed.
            v.DofEnabled &= DoF.Enabled.Value;
            v.DofMaxBlurSize = DoF.MaxBlurSize.Value;
            v.DofFocalSize = DoF.FocalSize.Value;
            v.DofAperture = DoF.Aperture.Value;
            v.DofHighResolution = DoF.HighResolution.Value;
            v.DofBlurSampleCount = DoF.BlurSampleCount.Value;

            v.VegetationEnabled &= Vegetation.Enabled.Value;
            v.UseClutterDistance = Vegetation.UseDistance.Value; v.ClutterDistance = Vegetation.Distance.Value;
            v.UseClutterAmount = Vegetation.UseAmount.Value; v.ClutterAmount = Vegetation.Amount.Value;

            v.ReflectionsEnabled &= Reflections.Enabled.Value;
            v.UseReflectionResolution = Reflections.UseResolution.Value; v.ReflectionResolution = Reflections.Resolution.Value;
            // Of the reflection values, ForceRealtimeProbes and SmoothRefresh are and-ed.
            // DisableEnvironmentReflections and RefreshSeconds are overwritten from the config.
            v.ForceRealtimeProbes &= Reflections.ForceRealtimeProbes.Value;
            v.DisableEnvironmentReflections = Reflections.DisableEnvironmentReflections.Value;
            v.ReflectionRefreshSeconds = Reflections.RefreshSeconds.Value;
            v.ReflectionSmoothRefresh &= Reflections.SmoothRefresh.Value;

            // Rendering's switch is and-ed, but RenderScale, Filter and the LOD values are copied
            // whether or not their Use* gates are on. The gates travel alongside the values.
            v.RenderingEnabled &= Rendering.Enabled.Value;
            v.UseRenderScale = Rendering.UseRenderScale.Value;
            v.RenderScale = Rendering.RenderScale.Value;
            v.UpscaleFilter = Rendering.Filter.Value;
            v.UseLodBias = Rendering.UseLodBias.Value; v.LodBias = Rendering.LodBias.Value;
            v.UseTreeLod = Rendering.UseTreeLod.Value; v.TreeLodMultiplier = Rendering.TreeLodMultiplier.Value;

            // The Materials section's single switch, stored under the key NormalBoost, maps onto
            // the preset's NormalBoostEnabled.
            v.NormalBoostEnabled &= Materials.Enabled.Value;
            v.NormalIntensity = Materials.NormalIntensity.Value;

            // Water copies every Use* gate together with its value. RefractionScale and
            // RefractionMax share the one UseRefraction gate.
            v.WaterEnabled &= Water.Enabled.Value;
            v.UseWaterTessellation = Water.UseTessellation.Value; v.WaterTessellation = Water.Tessellation.Value;
            v.UseWaterRefraction = Water.UseRefraction.Value;
            v.WaterRefractionScale = Water.RefractionScale.Value; v.WaterRefractionMax = Water.RefractionMax.Value;
            v.UseWaterNormalPower = Water.UseNormalPower.Value; v.WaterNormalPower = Water.NormalPower.Value;
            v.UseWaterLodDistance = Water.UseLodDistance.Value; v.WaterLodDistance = Water.LodDistance.Value;
            v.UseWaterSmoothness = Water.UseSmoothness.Value; v.WaterSmoothness = Water.Smoothness.Value;
            v.UseWaterMetallic = Water.UseMetallic.Value; v.WaterMetallic = Water.Metallic.Value;

            // Contact shadows have only the section switch. All four tuning values are copied
            // unconditionally.
            v.ContactShadowsEnabled &= ContactShadows.Enabled.Value;
            v.ContactShadowLength = ContactShadows.Length.Value;
            v.ContactShadowDistance = ContactShadows.Distance.Value;
            v.ContactShadowStrength = ContactShadows.Strength.Value;
            v.ContactShadowThickness = ContactShadows.Thickness.Value;

            v.CausticsEnabled &= Caustics.Enabled.Value;
            v.CausticsStrength = Caustics.Strength.Value;
            v.CausticsSize = Caustics.Size.Value;
            v.CausticsSpeed = Caustics.Speed.Value;
            v.CausticsMaxDepth = Caustics.MaxDepth.Value;
            v.CausticsColourSplit = Caustics.ColourSplit.Value;

            // CloudShadows.Enabled is bound with a literal false default, so with &= cloud shadows
            // need both the preset's flag and a user's switch.
            v.CloudShadowsEnabled &= CloudShadows.Enabled.Value;
            v.CloudShadowStrength = CloudShadows.Strength.Value;

            v.GtaoEnabled &= Gtao.Enabled.Value;
            v.GtaoRadius = Gtao.Radius.Value;
            v.GtaoStrength = Gtao.Strength.Value;
            v.GtaoThickness = Gtao.Thickness.Value;
            v.GtaoQuality = Gtao.Quality.Value;
            // This line must come after the Gtao &= above, because it reads the final GtaoEnabled.
            // While GTAO is on, the post-processing AO is cleared and the separate ForceAoOff flag
            // is raised. When GTAO is off, neither field is touched here, and ForceAoOff keeps
            // whatever value the preset held.
            if (v.GtaoEnabled) { v.Ao = false; v.ForceAoOff = true; }

            // IndirectLight.Enabled also defaults to false, so the same both-must-agree rule as
            // cloud shadows applies.
            v.IndirectEnabled &= IndirectLight.Enabled.Value;
            v.IndirectIntensity = IndirectLight.Intensity.Value;
            v.IndirectRadius = IndirectLight.Radius.Value;
            v.IndirectThickness = IndirectLight.Thickness.Value;
            v.IndirectQuality = IndirectLight.Quality.Value;

            // Each particle setting is copied with its own Use* gate. ParticlesEnabled is the only
            // and-ed field in this group.
            v.ParticlesEnabled &= Particles.Enabled.Value;
            v.UseParticleTranslucency = Particles.UseTranslucency.Value;
            v.ParticleTranslucency = Particles.Translucency.Value;
            v.UseParticleSoftness = Particles.UseSoftness.Value;
            v.ParticleSoftness = Particles.Softness.Value;
            v.UseParticleTessellation = Particles.UseTessellation.Value;
            v.ParticleTessellation = Particles.Tessellation.Value;
            v.UseParticleLightNormal = Particles.UseLightNormal.Value;
            v.ParticleLightNormal = Particles.LightNormal.Value;

            // The result is v with every field above set. Fields this method does not mention keep
            // the preset's values.
            return v;
        }

        // The retired ScreenSpaceReflections key stays behind in older files as
        // an orphan. Take it out of the orphans (BepInEx only reports them), and
        // tell the user if it was on, since reflections are now off by default.
        private static void DropRetiredSsrKey(ConfigFile cfg)
        {
            // The retired key's section and name. No entry in this build binds
            // PostFx.ScreenSpaceReflections.
            var def = new ConfigDefinition("PostFx", "ScreenSpaceReflections");
            try
            {
                var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                // Returns without saving when the orphan dictionary cannot be reached, so the key
                // stays in the file until a later start can remove it.
                if (!(prop?.GetValue(cfg) is Dictionary<ConfigDefinition, string> orphans)) return;
                if (!orphans.TryGetValue(def, out var val)) return;
                // Removing the orphan before Save is what keeps the key out of the rewritten file.
                // Saving only when the key was present avoids rewriting files that never held it.
                orphans.Remove(def);
                cfg.Save();
                // Only an old value of true gets a log line, compared after trimming and ignoring
                // case. A false value is dropped without comment.
                if (string.Equals(val.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    VisualsPlugin.Log.LogInfo("[config] Screen space reflections are now off by default. PostFx.SsrEnabled turns them back on.");
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the constructor goes on to
                // RetirePresetSetting either way.
                VisualsPlugin.Log.LogWarning("[config] could not remove the retired ScreenSpaceReflections key: " + e.Message);
            }
        }

        /// <summary>
        /// The unranged overload, used for bools, enums, shortcuts and any entry without limits. It
        /// binds through ConfigLayout.BindListed, then attaches Reapply, so every change to the
        /// entry marks the plugin dirty.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, string desc)
        {
            var e = ConfigLayout.BindListed(cfg, section, key, def, desc);
            e.SettingChanged += Reapply;
            return e;
        }

        /// <summary>
        /// The ranged overload. T must be IComparable because AcceptableValueRange requires it, and
        /// that range also requires min to be no greater than max. BepInEx clamps values read from
        /// the file, or set later, into [min, max]. For example, a stored Shadows.Distance of 1000
        /// comes back as 600.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, string desc, T min, T max)
            where T : IComparable
        {
            // The description string is wrapped in a ConfigDescription so it can carry the range.
            // The range is also written into the file's comment for that entry.
            var e = ConfigLayout.BindListed(cfg, section, key, def,
                new ConfigDescription(desc, new AcceptableValueRange<T>(min, max)));
            e.SettingChanged += Reapply;
            return e;
        }

        /// <summary>
        /// One static handler is shared by every entry. It ignores the sender and the arguments, so
        /// any change marks the plugin dirty in the same way.
        /// </summary>
        private static void Reapply(object sender, EventArgs e) => VisualsPlugin.MarkDirty();

        /// <summary>
        /// Shadow settings. Each Use* flag gates its companion value, and Compose copies both.
        /// Enabled is the and-ed section switch.
        /// </summary>
        internal class ShadowsSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> UseDistance;
            public readonly ConfigEntry<float> Distance;
            public readonly ConfigEntry<bool> UseCascades;
            public readonly ConfigEntry<int> Cascades;
            public readonly ConfigEntry<bool> UseCascadeSplit;
            /// <summary>
            /// Three separate entries, one per cascade boundary, combined in Compose into
            /// Cascade4Split.
            /// </summary>
            public readonly ConfigEntry<float> CascadeSplit1, CascadeSplit2, CascadeSplit3;
            public readonly ConfigEntry<bool> UseResolution;
            public readonly ConfigEntry<ShadowResolution> Resolution;
            public readonly ConfigEntry<bool> UseProjection;
            public readonly ConfigEntry<ShadowProjection> Projection;
            public readonly ConfigEntry<bool> UseNearPlaneOffset;
            public readonly ConfigEntry<float> NearPlaneOffset;
            public readonly ConfigEntry<bool> UsePixelLightCount;
            public readonly ConfigEntry<int> PixelLightCount;

            /// <summary>
            /// The section switch uses a literal true default. Every other entry takes its default
            /// from the matching preset field.
            /// </summary>
            public ShadowsSection(ConfigFile cfg, PresetValues p)
            {
                Enabled = Bind(cfg, "Shadows", "Enabled", true,
                    "Whether this mod touches shadows at all. Off hands every value below back to the game's own graphics settings.");
                UseDistance = Bind(cfg, "Shadows", "UseDistance", p.UseShadowDistance,
                    "First thing to turn off if distant ground and trees look flat and unshaded. The game uses 80/120/150 m for its three shadow " +
                    "steps; stretching that to 300 spreads the same shadow map over four times the area, and shadows too coarse to see read as no " +
                    "shadows at all.");
                Distance = Bind(cfg, "Shadows", "Distance", p.ShadowDistance,
                    "How far shadows are drawn, in metres. Vanilla tops out at 150.", 20f, 600f);
                UseCascades = Bind(cfg, "Shadows", "UseCascades", p.UseShadowCascades,
                    "Off leaves the cascade count the game chose (2, 3 or 4 by shadow quality).");
                // The range is 1 to 4. Any integer in it is accepted, including 3, and Compose
                // passes the value on unchanged.
                Cascades = Bind(cfg, "Shadows", "Cascades", p.ShadowCascades,
                    "Shadow map cascades. More cascades spend the map more evenly over distance; only 1, 2 and 4 are meaningful to Unity.", 1, 4);
                UseCascadeSplit = Bind(cfg, "Shadows", "UseCascadeSplit", p.UseCascadeSplit,
                    "Off restores Unity's own even-ish split. The game never writes this, so the mod owns it outright — and with Distance at 300 the " +
                    "front-loaded split below is what keeps near shadows sharp, so turning one off without the other changes the picture twice.");
                // The bind defaults come from the components of the preset's Cascade4Split,
                // mirroring how Compose rebuilds that vector.
                CascadeSplit1 = Bind(cfg, "Shadows", "CascadeSplit1", p.Cascade4Split.x,
                    "End of the first cascade as a fraction of Distance. 0.04 of 300 m = 12 m.", 0.01f, 0.5f);
                CascadeSplit2 = Bind(cfg, "Shadows", "CascadeSplit2", p.Cascade4Split.y,
                    "End of the second cascade. 0.12 of 300 m = 36 m.", 0.02f, 0.7f);
                CascadeSplit3 = Bind(cfg, "Shadows", "CascadeSplit3", p.Cascade4Split.z,
                    "End of the third cascade; the fourth covers the rest. 0.32 of 300 m = 96 m, leaving 204 m for the last one — " +
                    "raise this if the middle distance is where things look unshaded.", 0.05f, 0.9f);
                UseResolution = Bind(cfg, "Shadows", "UseResolution", p.UseShadowResolution,
                    "Off leaves the resolution the game picked (Low/Medium/High by shadow quality).");
                // The type is Unity's ShadowResolution enum, so BepInEx stores the value by name
                // and the file accepts only that enum's names.
                Resolution = Bind(cfg, "Shadows", "Resolution", p.Resolution,
                    "Shadow map resolution. Vanilla's top step is High; VeryHigh is the one setting that directly buys back what a longer " +
                    "Distance spends.");
                UseProjection = Bind(cfg, "Shadows", "UseProjection", p.UseShadowProjection,
                    "Off leaves the projection from the game's quality asset, which nothing in the game ever writes.");
                Projection = Bind(cfg, "Shadows", "Projection", p.Projection,
                    "StableFit stops shadow edges crawling as the camera moves; CloseFit is sharper but shimmers, and spends no resolution on " +
                    "staying stable — worth trying against a long Distance. Note that Valheim already uses StableFit, so leaving this at its default " +
                    "changes nothing.");
                UseNearPlaneOffset = Bind(cfg, "Shadows", "UseNearPlaneOffset", p.UseNearPlaneOffset,
                    "Off leaves the game's own value.");
                NearPlaneOffset = Bind(cfg, "Shadows", "NearPlaneOffset", p.NearPlaneOffset,
                    "Pulls the shadow camera back. Too small and objects lose the near end of their own shadow; too large and shadows detach from what casts them.", 0f, 10f);
                UsePixelLightCount = Bind(cfg, "Shadows", "UsePixelLightCount", p.UsePixelLightCount,
                    "Off by default and normally right: the game derives this from its Lights setting (2, 4 or 8) and is already at the top step here, " +
                    "so writing anything could only lower it.");
                // Ranged from 1 to 16. UsePixelLightCount gates it, and Compose copies both.
                PixelLightCount = Bind(cfg, "Shadows", "PixelLightCount", p.PixelLightCount,
                    "How many lights are computed per pixel rather than per vertex. Lights past the limit are not removed, only shaded more crudely — " +
                    "this changes precision, not how much light there is.", 1, 16);
            }
        }

        /// <summary>
        /// Texture filtering, mip limits, the streaming budget and the snow fix. Enabled,
        /// ForceAnisotropic and FixSnowSpeckle are and-ed in Compose; the rest are overwritten.
        /// </summary>
        internal class SurfacesSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> ForceAnisotropic;
            public readonly ConfigEntry<int> AnisoLimit;
            public readonly ConfigEntry<bool> UseMipmapLimit;
            public readonly ConfigEntry<int> MipmapLimit;
            public readonly ConfigEntry<bool> UseStreamingMipmapsMemoryBudget;
            public readonly ConfigEntry<float> StreamingMipmapsMemoryBudget;
            public readonly ConfigEntry<bool> FixSnowSpeckle;

            /// <summary>
            /// Apart from Enabled, which defaults to true, every default comes from the preset.
            /// </summary>
            public SurfacesSection(ConfigFile cfg, PresetValues p)
            {
                Enabled = Bind(cfg, "Surfaces", "Enabled", true, "Texture filtering and resolution. Off hands both back to the game.");
                ForceAnisotropic = Bind(cfg, "Surfaces", "ForceAnisotropic", p.ForceAnisotropic,
                    "Forces anisotropic filtering on every texture. The game can only switch anisotropy on and off and never chooses a level, " +
                    "so ground seen at a grazing angle is blurred for no reason but a missing setting.");
                // Stored as an int from 1 to 16. Compose writes it to AnisoForcedLimit, a
                // differently named field.
                AnisoLimit = Bind(cfg, "Surfaces", "AnisoLimit", p.AnisoForcedLimit,
                    "Forced anisotropic level. Forcing the mode alone is not enough — without raising the limits the level stays whatever each " +
                    "texture was imported with, usually 1.", 1, 16);
                UseMipmapLimit = Bind(cfg, "Surfaces", "UseMipmapLimit", p.UseMipmapLimit,
                    "Off leaves the game's own texture resolution setting alone.");
                // Ranged from 0 to 3, so at most three steps of resolution can be dropped. Each
                // step halves a texture's width and height: 0 on a 4096 texture keeps 4096, while
                // 2 leaves 1024.
                MipmapLimit = Bind(cfg, "Surfaces", "MipmapLimit", p.MipmapLimit, "0 means full resolution. Each step up throws away the top mip of every texture.", 0, 3);
                UseStreamingMipmapsMemoryBudget = Bind(cfg, "Surfaces", "UseStreamingMipmapsMemoryBudget", p.UseStreamingMipmapsMemoryBudget,
                    "For custom texture packs only. Vanilla Valheim currently has no loaded textures using Unity mipmap streaming, " +
                    "so this has no effect without a texture pack that explicitly enables streaming mipmaps. Off leaves the game's own budget alone.");
                // A float in MiB, clamped from 128 to 16384.
                StreamingMipmapsMemoryBudget = Bind(cfg, "Surfaces", "StreamingMipmapsMemoryBudget", p.StreamingMipmapsMemoryBudget,
                    "Texture-mipmap streaming cache, in MiB, for a compatible custom texture pack. 4096 is approximately 4 GiB: " +
                    "a cache ceiling, not a VRAM reservation and not a texture-quality multiplier. Use only with spare VRAM.",
                    128f, 16384f);
                FixSnowSpeckle = Bind(cfg, "Surfaces", "FixSnowSpeckle", p.FixSnowSpeckle,
                    "Fixes mountain snow breaking into small patches of shimmering noise. The game's terrain shader decides snow or rock per pixel " +
                    "from a value that rounding leaves at 0 or 0.0000001; this lifts the terrain's biome colours by 0.01% so it cannot. Off gives the " +
                    "game's meshes back unchanged.");
            }
        }

        /// <summary>
        /// Render scale, upscale filter and LOD controls. Only Enabled is and-ed in Compose.
        /// </summary>
        internal class RenderingSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> UseRenderScale;
            public readonly ConfigEntry<float> RenderScale;
            public readonly ConfigEntry<UpscaleFilter> Filter;
            public readonly ConfigEntry<bool> UseLodBias;
            public readonly ConfigEntry<float> LodBias;
            public readonly ConfigEntry<bool> UseTreeLod;
            public readonly ConfigEntry<float> TreeLodMultiplier;

            /// <summary>
            /// The Enabled default is a literal true; each override's Use* default comes from the
            /// preset.
            /// </summary>
            public RenderingSection(ConfigFile cfg, PresetValues p)
            {
                Enabled = Bind(cfg, "Rendering", "Enabled", true,
                    "Render scale, upscaling and optional LOD controls. All overrides are off by default.");
                UseRenderScale = Bind(cfg, "Rendering", "UseRenderScale", p.UseRenderScale,
                    "Use a custom internal resolution percentage instead of the game's fixed choices.");
                // A percentage from 25 to 100. Above 100 is clamped by the range, so 150 in the
                // file reads back as 100.
                RenderScale = Bind(cfg, "Rendering", "RenderScale", p.RenderScale,
                    "Percentage of screen width and height used for the 3D scene. UI stays at screen resolution. 100 is native; supersampling above 100 is not supported by the game's scaling path.", 25f, 100f);
                Filter = Bind(cfg, "Rendering", "Filter", p.UpscaleFilter,
                    "Vanilla, Bilinear, Pixelated or Bicubic. Used only while the 3D scene renders below screen resolution, including the game's own render scale.");
                UseLodBias = Bind(cfg, "Rendering", "UseLodBias", p.UseLodBias,
                    "Override the game's global LOD setting. Leave off when another mod manages LOD.");
                // Ranged from 0.25 to 5, and copied to the preset's LodBias whether or not
                // UseLodBias is on.
                LodBias = Bind(cfg, "Rendering", "LodBias", p.LodBias,
                    "Global LOD bias. Higher values retain detailed models farther away; does not load more world zones. Affects all LOD groups.", 0.25f, 5f);
                UseTreeLod = Bind(cfg, "Rendering", "UseTreeLod", p.UseTreeLod,
                    "Adjust LOD transitions of loaded TreeBase trees independently. Does not change distant-world vegetation or load distance.");
                TreeLodMultiplier = Bind(cfg, "Rendering", "TreeLodMultiplier", p.TreeLodMultiplier,
                    "Multiplier on tree LOD distances, in addition to the global bias. 1 preserves authored transitions. Higher values keep detailed trees longer and cost more GPU work.", 0.25f, 4f);
            }
        }

        /// <summary>
        /// Post-processing settings. The fields are declared in one order, but the constructor
        /// binds them in another.
        /// </summary>
        internal class PostFxSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<AaMethod> Antialiasing;
            public readonly ConfigEntry<bool> CasSharpen;
            public readonly ConfigEntry<float> CasSharpness;
            public readonly ConfigEntry<bool> UseTaaSharpen;
            public readonly ConfigEntry<float> TaaSharpen;
            public readonly ConfigEntry<bool> UseTaaMotionBlending;
            public readonly ConfigEntry<float> TaaMotionBlending;
            public readonly ConfigEntry<bool> UseTaaSpread;
            public readonly ConfigEntry<float> TaaSpread;
            public readonly ConfigEntry<EffectOverride> Vignette;
            public readonly ConfigEntry<float> VignetteIntensity, VignetteSmoothness, VignetteRoundness;
            public readonly ConfigEntry<bool> DisableSsr;
            public readonly ConfigEntry<bool> AmbientOcclusion;
            public readonly ConfigEntry<bool> AoEvenFar;
            public readonly ConfigEntry<bool> UseAoIntensity;
            public readonly ConfigEntry<float> AoIntensity;
            public readonly ConfigEntry<bool> UseAoRadius;
            public readonly ConfigEntry<float> AoRadius;
            public readonly ConfigEntry<bool> UseAoForwardCompatibility;
            public readonly ConfigEntry<bool> AoForwardCompatibility;
            public readonly ConfigEntry<bool> UseAoIntensityFar;
            public readonly ConfigEntry<float> AoIntensityFar;
            public readonly ConfigEntry<bool> UseAoFarDistance;
            public readonly ConfigEntry<float> AoFarDistance;
            public readonly ConfigEntry<bool> UseAoSampleCount;
            public readonly ConfigEntry<AO.SampleCount> AoSampleCount;
            public readonly ConfigEntry<bool> UseAoDownsampling;
            public readonly ConfigEntry<bool> AoDownsampling;
            public readonly ConfigEntry<bool> UseAoHighPrecision;
            public readonly ConfigEntry<bool> AoHighPrecision;
            public readonly ConfigEntry<bool> UseAoAmbientOnly;
            public readonly ConfigEntry<bool> AoAmbientOnly;
            public readonly ConfigEntry<bool> SsrEnabled;
            public readonly ConfigEntry<float> SsrIntensity;
            public readonly ConfigEntry<SSR.SSRResolution> SsrResolution;
            public readonly ConfigEntry<int> SsrIterationCount;
            public readonly ConfigEntry<float> SsrMaxDistance;

            /// <summary>
            /// The binding order here differs from the field order. No entry depends on another
            /// during binding, and each bind reads only its own preset field.
            /// </summary>
            public PostFxSection(ConfigFile cfg, PresetValues p)
            {
                // The TAA spread gate and its value come first, then the vignette, DisableSsr and
                // the section switch.
                UseTaaSpread = Bind(cfg, "PostFx", "UseTaaSpread", p.UseTaaSpread, "Override the spread of TAA jitter samples. Only applies when Antialiasing is Taa.");
                TaaSpread = Bind(cfg, "PostFx", "TaaSpread", p.TaaSpread,
                    "TAA jitter diameter in pixels. Lower is sharper but shimmers more; higher is steadier but softer.", 0.1f, 1f);
                // An EffectOverride enum, stored by name. Compose copies it to v.Vignette.
                Vignette = Bind(cfg, "PostFx", "Vignette", p.Vignette,
                    "Vanilla leaves the effect alone; Off explicitly disables it; On uses the controls below.");
                VignetteIntensity = Bind(cfg, "PostFx", "VignetteIntensity", p.VignetteIntensity,
                    "Strength of the vignette when Vignette is On.", 0f, 1f);
                VignetteSmoothness = Bind(cfg, "PostFx", "VignetteSmoothness", p.VignetteSmoothness,
                    "Softness of the vignette edge.", 0.01f, 1f);
                VignetteRoundness = Bind(cfg, "PostFx", "VignetteRoundness", p.VignetteRoundness,
                    "Vignette shape, from square-like to round.", 0f, 1f);
                // A separate bool from SsrEnabled. Both reach PresetValues unchanged.
                DisableSsr = Bind(cfg, "PostFx", "DisableSsr", p.DisableSsr,
                    "Explicitly disable screen-space reflections, including ones enabled in the original profile. Takes precedence over SsrEnabled. Environment reflections have a separate switch under Reflections.");
                // The section switch is a literal true default and is and-ed into PostFxEnabled.
                Enabled = Bind(cfg, "PostFx", "Enabled", true,
                    "Whether the mod edits the post-processing profile at all. Off gives the game back its untouched profile, " +
                    "which is the cleanest way to tell a post effect apart from a lighting change.");
                Antialiasing = Bind(cfg, "PostFx", "Antialiasing", p.AaMode,
                    "Vanilla, Taa or Fxaa. Vanilla means the mod does not touch antialiasing. TAA resolves edges by blending several jittered frames, " +
                    "so it is soft in motion and hits alpha-tested grass and leaves hardest — try Vanilla here first if foliage looks washed out or " +
                    "oddly lit while moving.");
                // Takes a literal false default rather than a preset value. AdoptNewDefaults also
                // clears it on old files where sharpening was on at 0.
                CasSharpen = Bind(cfg, "PostFx", "CasSharpen", false,
                    "Contrast-adaptive sharpening (AMD FidelityFX CAS) of the final image. Crisps edges without turning details smaller than a pixel " +
                    "into hard specks far off; while it is on, TAA's own sharpen is not used. Grass and foliage are left unsharpened (sharpening them makes them ripple). " +
                    "Off by default: the game's own TAA is the steadiest on grass.");
                CasSharpness = Bind(cfg, "PostFx", "CasSharpness", p.CasSharpness,
                    "Strength of the contrast-adaptive sharpening: 0 a little, 1 the most.", 0f, 1f);
                // AdoptNewDefaults turns this gate off on files recorded below 2 that held the old
                // 0.6 sharpen value.
                UseTaaSharpen = Bind(cfg, "PostFx", "UseTaaSharpen", p.UseTaaSharpen,
                    "Off leaves TAA's own sharpen value. Only matters when Antialiasing is Taa.");
                TaaSharpen = Bind(cfg, "PostFx", "TaaSharpen", p.TaaSharpen,
                    "Counter-sharpening applied by TAA, which is blurry by construction.", 0f, 3f);
                // AdoptNewDefaults likewise turns this gate off where the old 0.75 blend was
                // stored.
                UseTaaMotionBlending = Bind(cfg, "PostFx", "UseTaaMotionBlending", p.UseTaaMotionBlending,
                    "Off leaves TAA's own motion blending. Only matters when Antialiasing is Taa.");
                // The range stops at 0.99 rather than 1.
                TaaMotionBlending = Bind(cfg, "PostFx", "TaaMotionBlending", p.TaaMotionBlending,
                    "How much of the previous frame TAA keeps while the camera moves. Lower is crisper in motion and shimmers more; higher smears, " +
                    "which is what reads as a haze that clears when you stand still.", 0f, 0.99f);
                // Defaults to the preset's Ao flag. Compose and-s it into v.Ao, which a GTAO
                // switched on then overrides to false.
                AmbientOcclusion = Bind(cfg, "PostFx", "AmbientOcclusion", p.Ao,
                    "Configure and enable the game's ambient occlusion. Defaults use Medium samples with downsampling. Off returns control to the game's SSAO setting.");
                AoEvenFar = Bind(cfg, "PostFx", "AoEvenFar", p.AoEvenFar,
                    "Shade the distance as much as the foreground. The game's profile darkens everything past AoFarDistance with its own far intensity, " +
                    "many times the near one, so distant land reads darker than it is. On: the far intensity follows the near one. Has no effect while " +
                    "GTAO is on (it replaces this occlusion).");
                UseAoIntensity = Bind(cfg, "PostFx", "UseAoIntensity", p.UseAoIntensity,
                    "Off leaves the profile's own intensity.");
                AoIntensity = Bind(cfg, "PostFx", "AoIntensity", p.AoIntensity,
                    "Strength of ambient occlusion. Try 0.3 if the picture is hazy but AO is worth keeping.", 0f, 4f);
                UseAoRadius = Bind(cfg, "PostFx", "UseAoRadius", p.UseAoRadius,
                    "Off — the default — leaves the radius the game's own profile was authored with. This is the switch behind \"AO makes the grass look overlit\": occlusion samples in world units, " +
                    "so a wide radius throws them a metre out into open air around a blade of grass, finds nothing to occlude with, and loses the contact shading at the base that gives a grass patch its depth. " +
                    "The ground keeps being shaded, the plants stop, and the difference reads as the plants being too bright.");
                AoRadius = Bind(cfg, "PostFx", "AoRadius", p.AoRadius,
                    "How far ambient occlusion reaches, in world units, when the switch above is on. Valheim's own profile uses 0.15, and 0.3 here is the stack's default: both shade tight creases and contact points, which is what foliage needs. " +
                    "Around 1.0 it shades whole corners, which flatters buildings and flattens plants. Past that it stops looking like shadow and starts looking like dirt on the lens.", 0.05f, 4f);
                UseAoForwardCompatibility = Bind(cfg, "PostFx", "UseAoForwardCompatibility", p.UseAoForwardCompatibility,
                    "Off leaves the profile's own setting, which in this stack defaults to reading the G-buffer.");
                AoForwardCompatibility = Bind(cfg, "PostFx", "AoForwardCompatibility", p.AoForwardCompatibility,
                    "Compute occlusion from the depth buffer instead of the G-buffer. This is the setting behind \"AO makes the grass look overlit\": " +
                    "the G-buffer holds only what the deferred path drew, so anything rendered in the forward pass gets no usable normals there — grass and foliage come out unoccluded while the " +
                    "ground around them darkens, and that contrast reads as the plants being lit too brightly. On, occlusion covers the whole image. Costs a little more, and disables AmbientOnly.");
                UseAoIntensityFar = Bind(cfg, "PostFx", "UseAoIntensityFar", p.UseAoIntensityFar,
                    "Off leaves the profile's own far intensity — 1.5 in Valheim's, half again the near value, which is a quiet reason distance looks darker than the number above suggests.");
                AoIntensityFar = Bind(cfg, "PostFx", "AoIntensityFar", p.AoIntensityFar,
                    "Ambient occlusion strength past FarDistance. Set it equal to AoIntensity for occlusion that does not change with distance.", 0f, 4f);
                UseAoFarDistance = Bind(cfg, "PostFx", "UseAoFarDistance", p.UseAoFarDistance,
                    "Off leaves the profile's own far distance. The game itself writes 100 or 150 m here depending on its SSAO setting.");
                AoFarDistance = Bind(cfg, "PostFx", "AoFarDistance", p.AoFarDistance,
                    "Where ambient occlusion switches from AoIntensity to AoIntensityFar, in metres.", 10f, 500f);
                UseAoSampleCount = Bind(cfg, "PostFx", "UseAoSampleCount", p.UseAoSampleCount,
                    "Off leaves the sample count the game chose (Low or Medium by its SSAO setting).");
                // Uses the AO.SampleCount enum from the alias at the top of the file, so the file
                // stores its names.
                AoSampleCount = Bind(cfg, "PostFx", "AoSampleCount", p.AoSampleCount,
                    "Occlusion samples per pixel: Lowest 3, Low 6, Medium 10, High 16. Too few is what makes ambient occlusion look like grain rather than shading.");
                UseAoDownsampling = Bind(cfg, "PostFx", "UseAoDownsampling", p.UseAoDownsampling,
                    "Off leaves the game's own choice, which halves the resolution on its lower SSAO step.");
                AoDownsampling = Bind(cfg, "PostFx", "AoDownsampling", p.AoDownsampling,
                    "Halve the resolution of the occlusion pass. Cheaper, and blurs occlusion across edges — which on grass means a dark halo where there should be a shaded blade.");
                UseAoHighPrecision = Bind(cfg, "PostFx", "UseAoHighPrecision", p.UseAoHighPrecision,
                    "Off leaves the profile's own setting.");
                AoHighPrecision = Bind(cfg, "PostFx", "AoHighPrecision", p.AoHighPrecision,
                    "Sample the full-precision depth texture instead of packed depth+normals when forward compatibility is on. This stack still requests a depth+normals texture, so this is not a guarantee of a cheaper pass.");
                UseAoAmbientOnly = Bind(cfg, "PostFx", "UseAoAmbientOnly", p.UseAoAmbientOnly,
                    "Off leaves the profile's own setting.");
                AoAmbientOnly = Bind(cfg, "PostFx", "AoAmbientOnly", p.AoAmbientOnly,
                    "Apply occlusion only to ambient light rather than to the finished image. Physically the more correct of the two, and the one that misses forward-rendered objects hardest — it needs the G-buffer, so it does nothing while AoForwardCompatibility is on.");
                // Defaults to the preset's Ssr flag, and Compose assigns it to v.Ssr without
                // and-ing.
                SsrEnabled = Bind(cfg, "PostFx", "SsrEnabled", p.Ssr, "Screen space reflections, which the game never enables. Off by default: they are the most expensive effect here (about 4 ms of GPU time at 1440p) and barely visible. Water is transparent and never receives them, and most of Valheim's surfaces are too rough to show a sharp reflection — what remains is metal, slime and the like. One player measured 10 FPS lost and a stutter every few seconds with them on.");
                SsrIntensity = Bind(cfg, "PostFx", "SsrIntensity", p.SsrIntensity,
                    "Multiplier on how much the screen space reflection contributes. 1 is the stack's own default.", 0f, 2f);
                SsrResolution = Bind(cfg, "PostFx", "SsrResolution", p.SsrResolution,
                    "High traces at full screen resolution; Low traces at half resolution. Low is faster but may lose thin reflections and add edge artifacts.");
                // An int ranged from 16 to 1024.
                SsrIterationCount = Bind(cfg, "PostFx", "SsrIterationCount", p.SsrIterationCount,
                    "Maximum ray steps per screen-space reflection. Lower values reduce tracing work but can miss distant or off-angle reflections. The previous fixed value was 256.", 16, 1024);
                SsrMaxDistance = Bind(cfg, "PostFx", "SsrMaxDistance", p.SsrMaxDistance,
                    "Maximum SSR ray distance in world units. The previous fixed value was 100 m; shorter rays can miss distant reflections.", 0.1f, 300f);
            }
        }

        /// <summary>
        /// Depth-of-field settings. BlurSampleCount uses the enum of the standard-assets
        /// DepthOfField effect.
        /// </summary>
        internal class DofSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> MaxBlurSize;
            public readonly ConfigEntry<float> FocalSize;
            public readonly ConfigEntry<float> Aperture;
            public readonly ConfigEntry<bool> HighResolution;
            public readonly ConfigEntry<UnityStandardAssets.ImageEffects.DepthOfField.BlurSampleCount> BlurSampleCount;

            public DofSection(ConfigFile cfg, PresetValues p)
            {
                // Unlike most section switches, the default here is the preset's DofEnabled, not
                // true.
                Enabled = Bind(cfg, "DoF", "Enabled", p.DofEnabled,
                    "Apply the values below to Valheim's world camera. The game's own Depth of Field graphics switch still controls whether the effect runs. Off restores the camera's original values.");
                MaxBlurSize = Bind(cfg, "DoF", "MaxBlurSize", p.DofMaxBlurSize,
                    "Maximum blur radius. The measured world camera used 1.1; lower values make out-of-focus objects less blurry.", 0.1f, 3f);
                FocalSize = Bind(cfg, "DoF", "FocalSize", p.DofFocalSize,
                    "Width of the in-focus region. The measured world camera used 0.97.", 0f, 2f);
                // The range ends at 0.95, so a stored 1.0 comes back as 0.95.
                Aperture = Bind(cfg, "DoF", "Aperture", p.DofAperture,
                    "Transition from focus to blur. The measured world camera used 0.68. Keep this below 1 to avoid the image effect's singularity.", 0f, 0.95f);
                HighResolution = Bind(cfg, "DoF", "HighResolution", p.DofHighResolution,
                    "Render the blur at the image effect's higher resolution. Disable to trade blur quality for GPU time.");
                // An enum stored by name, and copied straight to DofBlurSampleCount.
                BlurSampleCount = Bind(cfg, "DoF", "BlurSampleCount", p.DofBlurSampleCount,
                    "Low, Medium or High disc-blur sample count. Valheim's measured world camera used Medium; High matches the author's " +
                    "current configuration and costs more GPU time.");
            }
        }

        /// <summary>
        /// Clutter settings: distance and density, each behind a Use* gate.
        /// </summary>
        internal class VegetationSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> UseDistance;
            public readonly ConfigEntry<float> Distance;
            public readonly ConfigEntry<bool> UseAmount;
            public readonly ConfigEntry<float> Amount;

            public VegetationSection(ConfigFile cfg, PresetValues p)
            {
                // The section switch is a literal true default.
                Enabled = Bind(cfg, "Vegetation", "Enabled", true,
                    "Grass and small props. This is near-field clutter only, not draw distance — that belongs to DistantValheim.");
                UseDistance = Bind(cfg, "Vegetation", "UseDistance", p.UseClutterDistance,
                    "Off leaves the game's own clutter radius (about 40 m: fewer than 200 grass renderers at a base against some 2400 at 200 m).");
                // Ranged from 20 to 400 metres.
                Distance = Bind(cfg, "Vegetation", "Distance", p.ClutterDistance,
                    "How far grass and small props are drawn, in metres. Every 8 m patch is its own draw each frame, so the cost grows with the area: at a large base " +
                    "(2560x1440, RTX 4070 SUPER, 12 threads) 200 m cost 3-4.7 ms of main thread and about 1 ms of GPU more than the game's 40 m, and 1 ms main plus 0.5 ms GPU more than 100 m. " +
                    "Raise it while watching frame time.", 20f, 400f);
                UseAmount = Bind(cfg, "Vegetation", "UseAmount", p.UseClutterAmount,
                    "Off leaves the game's own density. On, the multiplier below applies — and unlike most of this mod it costs CPU, not GPU.");
                // A multiplier from 0.1 to 5, copied to ClutterAmount.
                Amount = Bind(cfg, "Vegetation", "Amount", p.ClutterAmount, "Grass and undergrowth density multiplier. 1 is vanilla.", 0.1f, 5f);
            }
        }

        /// <summary>
        /// Reflection-probe settings. The fields are bound in an order that differs from their
        /// declaration order.
        /// </summary>
        internal class ReflectionsSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> UseResolution;
            public readonly ConfigEntry<int> Resolution;
            public readonly ConfigEntry<bool> ForceRealtimeProbes;
            public readonly ConfigEntry<bool> DisableEnvironmentReflections;
            public readonly ConfigEntry<float> RefreshSeconds;
            public readonly ConfigEntry<bool> SmoothRefresh;

            public ReflectionsSection(ConfigFile cfg, PresetValues p)
            {
                // Bound first, with a preset default. Compose assigns it, so it is not tied to the
                // section's Enabled switch there.
                DisableEnvironmentReflections = Bind(cfg, "Reflections", "DisableEnvironmentReflections", p.DisableEnvironmentReflections,
                    "Suppress environment reflection probes and the sky reflection fallback, and pause Valheim's reflection refreshes. Does not disable direct-light specular highlights or SSR. Yields to WeatherOverhaul when it owns reflection probes.");
                Enabled = Bind(cfg, "Reflections", "Enabled", true,
                    "Environment reflection probes. This is the one large system the game never configures, " +
                    "so unlike anisotropy or the light limit there is real headroom here.");
                UseResolution = Bind(cfg, "Reflections", "UseResolution", p.UseReflectionResolution,
                    "Off leaves every probe at the resolution it was authored with.");
                // An int from 16 to 2048. The range admits any integer in it, and Compose passes
                // the value on unchanged.
                Resolution = Bind(cfg, "Reflections", "Resolution", p.ReflectionResolution,
                    "Cubemap resolution of reflection probes; powers of two only. A cubemap is six scene renders, so cost grows with the square of this — " +
                    "it lands on the GPU, not the main thread.", 16, 2048);
                // Seconds from 0.25 to 3, copied to ReflectionRefreshSeconds.
                RefreshSeconds = Bind(cfg, "Reflections", "RefreshSeconds", p.ReflectionRefreshSeconds,
                    "How often the reflections are made again, in seconds, and how long they blend to the new one. The game: every 3 s with a 3 s blend, " +
                    "so reflections trailed up to 6 s behind. Lower follows the scene sooner and costs a few more busy frames " +
                    "(each refresh renders the scene six times, over several frames).", 0.25f, 3f);
                SmoothRefresh = Bind(cfg, "Reflections", "SmoothRefresh", p.ReflectionSmoothRefresh,
                    "Fade each new reflection in over the refresh time. The game's own blend sweeps out from the player and switches every spot it passes at once, " +
                    "so water and metal visibly jump at each refresh. A fraction of a millisecond on the GPU while fading.");
                // Defaults to the preset's value and is and-ed in Compose.
                ForceRealtimeProbes = Bind(cfg, "Reflections", "ForceRealtimeProbes", p.ForceRealtimeProbes,
                    "Forces QualitySettings.realtimeReflectionProbes on. Valheim already has it on, so this changes nothing there and exists as insurance against another mod " +
                    "or a quality preset turning it off — in which case the probe resolution below would be spent on cubemaps that never refresh.");
            }
        }

        /// <summary>
        /// Normal-map strength. The field is named Enabled, but its key in the file is NormalBoost.
        /// </summary>
        internal class MaterialsSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> NormalIntensity;

            public MaterialsSection(ConfigFile cfg, PresetValues p)
            {
                // The default comes from the preset's NormalBoostEnabled rather than being a
                // literal true. The key is Materials.NormalBoost.
                Enabled = Bind(cfg, "Materials", "NormalBoost", p.NormalBoostEnabled,
                    "Strengthen normal maps across every material that has one — buildings, rocks, creatures, props, foliage. " +
                    "The detail is already authored and already in memory: the log wall carries a 4096x4096 normal map applied at intensity 1.0. " +
                    "This only reads it harder, so it costs no geometry and no draw calls. " +
                    "It does change how every surface catches light, which makes it worth toggling when the lighting itself looks wrong.");
                // A multiplier from 0.1 to 4.
                NormalIntensity = Bind(cfg, "Materials", "NormalIntensity", p.NormalIntensity,
                    "Multiplier on each material's own normal intensity, not a flat replacement — a surface an artist deliberately kept subtle stays subtle. " +
                    "1 is vanilla. Past about 2 the lighting starts to look embossed rather than carved.", 0.1f, 4f);
            }
        }

        /// <summary>
        /// Water shader properties, each value paired with a Use* gate except RefractionMax, which
        /// shares UseRefraction.
        /// </summary>
        internal class WaterSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> UseTessellation;
            public readonly ConfigEntry<float> Tessellation;
            public readonly ConfigEntry<bool> UseRefraction;
            public readonly ConfigEntry<float> RefractionScale;
            public readonly ConfigEntry<float> RefractionMax;
            public readonly ConfigEntry<bool> UseNormalPower;
            public readonly ConfigEntry<float> NormalPower;
            public readonly ConfigEntry<bool> UseLodDistance;
            public readonly ConfigEntry<float> LodDistance;
            public readonly ConfigEntry<bool> UseSmoothness;
            public readonly ConfigEntry<float> Smoothness;
            public readonly ConfigEntry<bool> UseMetallic;
            public readonly ConfigEntry<float> Metallic;

            public WaterSection(ConfigFile cfg, PresetValues p)
            {
                // The section switch is a literal true default, and-ed into WaterEnabled.
                Enabled = Bind(cfg, "Water", "Enabled", true,
                    "Turn up the parts of the game's own water shader that ship almost switched off. Nothing here is invented: " +
                    "every value is a property Custom/Water declares, moved inside the range its author set.");
                UseTessellation = Bind(cfg, "Water", "UseTessellation", p.UseWaterTessellation,
                    "Off leaves the shader's own tessellation (4 of a possible 32).");
                Tessellation = Bind(cfg, "Water", "Tessellation", p.WaterTessellation,
                    "Real geometry for waves instead of a flat plane shaded to look bumpy. This is the single biggest change to how water reads, " +
                    "and it is paid in GPU time. Drop it if the shoreline starts costing frames.", 1f, 32f);
                UseRefraction = Bind(cfg, "Water", "UseRefraction", p.UseWaterRefraction,
                    "Off leaves the shader's own refraction, which is capped at 0.01 — close to none at all.");
                // AdoptNewDefaults rewrites a stored 0.3 to 0.2 on files recorded below 3.
                RefractionScale = Bind(cfg, "Water", "RefractionScale", p.WaterRefractionScale,
                    "How strongly the surface normal bends the view through it, before the cap below.", 0f, 2f);
                RefractionMax = Bind(cfg, "Water", "RefractionMax", p.WaterRefractionMax,
                    "Cap on that bend. Raise gently: past about 0.1 the bottom starts to wobble like jelly.", 0f, 0.5f);
                UseNormalPower = Bind(cfg, "Water", "UseNormalPower", p.UseWaterNormalPower,
                    "Off leaves the shader's own ripple strength (0.5 of 5).");
                NormalPower = Bind(cfg, "Water", "NormalPower", p.WaterNormalPower,
                    "Strength of the fine ripple on the surface. With tessellation giving the waves real geometry, " +
                    "strong normals on top read as noise rather than ripple.", 0f, 5f);
                UseLodDistance = Bind(cfg, "Water", "UseLodDistance", p.UseWaterLodDistance,
                    "Off leaves the shader's own LOD distance (120 m).");
                // Ranged from 50 to 350 metres.
                LodDistance = Bind(cfg, "Water", "LodDistance", p.WaterLodDistance,
                    "Metres from the camera where the waves hand over to the game's flat far sea; the far sea is set to the same distance, so " +
                    "the two do not overlap (left at 120 m it covered the troughs and the crests stood out as a dark band along the horizon). " +
                    "At most 350: the zones that carry the waves reach about that far. Costs GPU time for the extra wave surface drawn.",
                    50f, 350f);
                UseSmoothness = Bind(cfg, "Water", "UseSmoothness", p.UseWaterSmoothness,
                    "Off leaves the shader's own smoothness (0.94).");
                Smoothness = Bind(cfg, "Water", "Smoothness", p.WaterSmoothness,
                    "How mirror-like the surface is. The last stretch towards 1 is where a reflection stops being a soft sheen and starts showing the shoreline back. " +
                    "Costs nothing, but works with reflection probe resolution: a sharp mirror of a blurry cubemap is still blurry.", 0f, 1f);
                UseMetallic = Bind(cfg, "Water", "UseMetallic", p.UseWaterMetallic,
                    "Off leaves the shader's own value (0).");
                Metallic = Bind(cfg, "Water", "Metallic", p.WaterMetallic,
                    "Metallic tints reflections with the surface colour, and at 0.8 that reads as a real body of water rather than a sheet of glass — " +
                    "chosen by eye, against the initial assumption that it should be left alone.", 0f, 1f);
            }
        }

        /// <summary>
        /// Contact shadow settings. There are no Use* gates, so the four values always reach
        /// Compose.
        /// </summary>
        internal class ContactShadowsSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> Length;
            public readonly ConfigEntry<float> Distance;
            public readonly ConfigEntry<float> Strength;
            public readonly ConfigEntry<float> Thickness;

            public ContactShadowsSection(ConfigFile cfg, PresetValues p)
            {
                // The section switch is a literal true default.
                Enabled = Bind(cfg, "ContactShadows", "Enabled", true,
                    "Short sun shadows the shadow map is too coarse for: stones on the ground, plank edges, the foot of a post, grass at its roots. " +
                    "Traced on screen and written into the game's own sun shadows, so only direct sunlight is darkened. A shader of the mod's own. Needs the game's shadows on.");
                Length = Bind(cfg, "ContactShadows", "Length", p.ContactShadowLength,
                    "Metres each pixel looks towards the sun. Longer catches bigger things but starts drawing shadows the depth buffer can only guess.", 0.05f, 2f);
                Distance = Bind(cfg, "ContactShadows", "Distance", p.ContactShadowDistance,
                    "Metres from the camera where they have faded out.", 5f, 300f);
                // AdoptNewDefaults moves a stored 0.8 to 0.2 on files recorded below 3, whatever
                // the Enabled switch holds.
                Strength = Bind(cfg, "ContactShadows", "Strength", p.ContactShadowStrength, "1 is a full shadow; lower lets some sunlight through.", 0f, 1f);
                Thickness = Bind(cfg, "ContactShadows", "Thickness", p.ContactShadowThickness,
                    "How deep, in metres, a surface on screen is assumed to be. The screen has no depth behind what it shows: too thick and a post shadows the ground well " +
                    "behind it, too thin and solid things let the light through.", 0.02f, 2f);
            }
        }

        /// <summary>
        /// Caustics settings, with no Use* gates. All five values are copied in Compose.
        /// </summary>
        internal class CausticsSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> Strength;
            public readonly ConfigEntry<float> Size;
            public readonly ConfigEntry<float> Speed;
            public readonly ConfigEntry<float> MaxDepth;
            public readonly ConfigEntry<float> ColourSplit;

            public CausticsSection(ConfigFile cfg, PresetValues p)
            {
                Enabled = Bind(cfg, "Caustics", "Enabled", true,
                    "Rippling light on the sea floor and on whatever stands in shallow water, as the waves focus the sun. " +
                    "Follows the game's sunlight and its shadows (docks, hulls, trees). Works with any water.");
                // The range runs to 1.5, above the 1 the description calls the full pattern.
                Strength = Bind(cfg, "Caustics", "Strength", p.CausticsStrength,
                    "How much of the sunlight on the floor the ripples gather into lines (taken from between them: the floor gets as much light on average). " +
                    "1 is the full computed pattern, with nearly dark cells; 0.6 leaves the cells 40% of the sunlight, as the scattering of real water does.", 0f, 1.5f);
                Size = Bind(cfg, "Caustics", "Size", p.CausticsSize,
                    "Metres the ripples repeat over; the light's cells are a tenth to a twentieth of it. Larger ripples also gather the light deeper down.", 1f, 16f);
                Speed = Bind(cfg, "Caustics", "Speed", p.CausticsSpeed,
                    "How fast the ripples move, 1 being as fast as real water waves of their size. 0 freezes them.", 0f, 4f);
                MaxDepth = Bind(cfg, "Caustics", "MaxDepth", p.CausticsMaxDepth, "Metres under the surface where the light has faded out.", 1f, 20f);
                ColourSplit = Bind(cfg, "Caustics", "ColourSplit", p.CausticsColourSplit,
                    "Rainbow fringes along the bright lines, wider the deeper the light has gone. 0 keeps them white.", 0f, 3f);
            }
        }

        /// <summary>
        /// Cloud shadow settings: one switch and one strength.
        /// </summary>
        internal class CloudShadowsSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> Strength;
            public CloudShadowsSection(ConfigFile cfg, PresetValues p)
            {
                // Defaults to false regardless of the preset. Because Compose and-s it, cloud
                // shadows stay off until a user turns this on and the preset allows it.
                Enabled = Bind(cfg, "CloudShadows", "Enabled", false,
                    "The game's clouds cast moving shadows on the land, where they are on the sky. They fade out in rain, when the sky is one grey deck. " +
                    "Stands down while WeatherOverhaul draws the clouds (it casts its own clouds' shadows), and leaves the sun alone if another mod already puts a pattern (cookie) on it.");
                Strength = Bind(cfg, "CloudShadows", "Strength", p.CloudShadowStrength,
                    "How much sunlight a thick cloud takes away. 1 leaves none under it.", 0f, 1f);
            }
        }

        /// <summary>
        /// GTAO settings. Their effect on the AO fields is applied in Compose, not here.
        /// </summary>
        internal class GtaoSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> Radius;
            public readonly ConfigEntry<float> Strength;
            public readonly ConfigEntry<float> Thickness;
            public readonly ConfigEntry<int> Quality;

            public GtaoSection(ConfigFile cfg, PresetValues p)
            {
                // Defaults to true, so with a preset that allows it, Compose clears the
                // post-processing AO on a fresh file.
                Enabled = Bind(cfg, "Gtao", "Enabled", true,
                    "Ambient occlusion that darkens only the sky light, not the sun or torches: corners of rooms, under eaves, between roots, " +
                    "without the grey haze the post-processing occlusion gives the whole landscape. Replaces that occlusion " +
                    "(PostFx.AmbientOcclusion and the game's SSAO setting are overridden off while this is on). A shader of the mod's own.");
                Radius = Bind(cfg, "Gtao", "Radius", p.GtaoRadius, "Metres around each point that can shade it.", 0.2f, 5f);
                Strength = Bind(cfg, "Gtao", "Strength", p.GtaoStrength, "1 is the full measured occlusion; lower keeps some sky light in corners.", 0f, 1f);
                Thickness = Bind(cfg, "Gtao", "Thickness", p.GtaoThickness,
                    "How deep, in metres, a surface on screen is assumed to be. Thin things (grass, posts, branches) hide only what lies this close behind " +
                    "them, so they cast no dark halo on everything beyond.", 0.05f, 3f);
                // An int from 1 to 4, copied to GtaoQuality.
                Quality = Bind(cfg, "Gtao", "Quality", p.GtaoQuality,
                    "Directions sampled per pixel. Each one costs about as much as the first; the noise left over is blurred away.", 1, 4);
            }
        }

        /// <summary>
        /// Indirect-light settings, shaped like the Gtao section.
        /// </summary>
        internal class IndirectLightSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<float> Intensity;
            public readonly ConfigEntry<float> Radius;
            public readonly ConfigEntry<float> Thickness;
            public readonly ConfigEntry<int> Quality;

            public IndirectLightSection(ConfigFile cfg, PresetValues p)
            {
                // A literal false default. With &= in Compose, the effect needs both this switch
                // and the preset's IndirectEnabled.
                Enabled = Bind(cfg, "IndirectLight", "Enabled", false,
                    "Light bouncing between surfaces on screen: firelight off the walls onto the floor, sunlit ground lighting the underside of a roof, colour from grass on the trees beside it. " +
                    "The game lights everything with direct light plus one flat sky colour. Screen space: what is off screen or hidden does not bounce. " +
                    "The most expensive of the screen-space effects; a shader of the mod's own, off until switched on.");
                Intensity = Bind(cfg, "IndirectLight", "Intensity", p.IndirectIntensity, "1 is one physically scaled bounce. Above it reads stronger than real light would.", 0f, 3f);
                Radius = Bind(cfg, "IndirectLight", "Radius", p.IndirectRadius, "Metres light is gathered from. Wider reaches across rooms at the same cost, but gathers coarser.", 0.5f, 10f);
                Thickness = Bind(cfg, "IndirectLight", "Thickness", p.IndirectThickness,
                    "How deep, in metres, a surface on screen is assumed to be, as for Gtao.Thickness.", 0.05f, 3f);
                // An int from 1 to 4.
                Quality = Bind(cfg, "IndirectLight", "Quality", p.IndirectQuality, "Directions sampled per pixel. More is smoother and costs proportionally more.", 1, 4);
            }
        }

        /// <summary>
        /// Particle lighting settings, each value behind its own Use* gate.
        /// </summary>
        internal class ParticlesSection
        {
            public readonly ConfigEntry<bool> Enabled;
            public readonly ConfigEntry<bool> UseTranslucency;
            public readonly ConfigEntry<float> Translucency;
            public readonly ConfigEntry<bool> UseSoftness;
            public readonly ConfigEntry<float> Softness;
            public readonly ConfigEntry<bool> UseTessellation;
            public readonly ConfigEntry<float> Tessellation;
            public readonly ConfigEntry<bool> UseLightNormal;
            public readonly ConfigEntry<float> LightNormal;

            public ParticlesSection(ConfigFile cfg, PresetValues p)
            {
                // The section switch is a literal true default.
                Enabled = Bind(cfg, "Particles", "Enabled", true,
                    "Improve how smoke, mist and other particles are lit. Found by scanning shaders for values parked at the bottom of their own range: " +
                    "smoke ships with translucency at 0.19 out of 1.0.");
                UseTranslucency = Bind(cfg, "Particles", "UseTranslucency", p.UseParticleTranslucency,
                    "Off leaves each effect's own translucency and wrapped diffuse.");
                Translucency = Bind(cfg, "Particles", "Translucency", p.ParticleTranslucency,
                    "Multiplier on how much light passes through a particle. This is what makes smoke above a hearth glow from the fire inside it " +
                    "instead of hanging there as a grey blob. A multiplier, not a fixed value, so effects authored subtle stay subtle. 1 is vanilla.", 0f, 5f);
                UseSoftness = Bind(cfg, "Particles", "UseSoftness", p.UseParticleSoftness,
                    "Off leaves each effect's own soft-particle factor.");
                Softness = Bind(cfg, "Particles", "Softness", p.ParticleSoftness,
                    "Multiplier on the soft-particle factor, which fades a particle where it intersects solid geometry. Vanilla smoke cuts a hard line into the ground; " +
                    "the shader allows up to 3.", 0f, 3f);
                UseTessellation = Bind(cfg, "Particles", "UseTessellation", p.UseParticleTessellation,
                    "Off leaves the tessellated mist shader alone.");
                Tessellation = Bind(cfg, "Particles", "Tessellation", p.ParticleTessellation,
                    "Subdivisions for the tessellated mist shader used by Mistlands fog. The shader declares 1..13 and ships at 3.", 1f, 13f);
                UseLightNormal = Bind(cfg, "Particles", "UseLightNormal", p.UseParticleLightNormal,
                    "Off leaves the shader's own value, which for snow and rain is exactly 0.");
                // The field is LightNormal, but the key in the file is LightNormalFactor. Compose
                // copies it to ParticleLightNormal.
                LightNormal = Bind(cfg, "Particles", "LightNormalFactor", p.ParticleLightNormal,
                    "How much a particle's facing affects how it is lit. Snow and rain ship at 0 — a flake is lit identically whichever way it is turned, " +
                    "which is why falling snow reads as flat white specks. At 0.5 flakes facing a fire or the moon catch the light and those turned away stay dark. " +
                    "Set rather than multiplied, because vanilla is zero and scaling zero changes nothing.", 0f, 1f);
            }
        }
    }
}
