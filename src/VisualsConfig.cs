/*
 * Binds every user setting of the mod to a BepInEx config file, brings older files onto the
 * current defaults, and folds the stored values into a preset on request. The constructor binds
 * the fourteen sections with defaults taken from one preset. It then clears retired keys out of
 * the orphan table and runs the defaults ladder, which stamps the file with the schema number.
 * Every setting bound through the local Bind helpers marks the plugin dirty when it changes, and
 * Compose is the single point that reads the live entries into a PresetValues. The section classes
 * hold readonly entries and keep no other state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityStandardAssets.ImageEffects;

namespace ValheimVisuals;

/// <summary>
/// All user settings. Sections mirror what the overlays touch, so someone tuning one overlay rarely has to read
/// another's settings. Descriptions say what each value does and which way is "better".
///
/// Adding a setting: bind it here, read it in <see cref="VisualsConfig.Compose"/>, and it is decided next Apply.
/// There is deliberately no per-setting "push to the running game" step.
/// </summary>
internal class VisualsConfig
{
    /// <summary>
    /// The defaults schema this build brings a config file to. A new default reaches an existing file exactly
    /// once: when this number isn't the one the last run wrote.
    /// </summary>
    internal const int DefaultsVersion = 5;

    // ----- General -----
    public readonly ConfigEntry<bool> Enabled;

    // ----- Keys -----
    public readonly ConfigEntry<KeyboardShortcut> PresetKey;

    /// <summary>
    /// One object per config section, each created once in the constructor and never replaced, so a
    /// reference taken to any entry stays valid for the life of this config. Compose and the
    /// defaults ladder reach the settings only through these fields, so a section must be assigned
    /// before either of them runs.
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
    public readonly IndirectLightSection IndirectLight;
    public readonly ParticlesSection Particles;
    public readonly RenderingSection Rendering;

    /// <summary>
    /// The order inside the constructor matters. The general Enabled entry is bound first because
    /// RetirePresetSetting may write it. The sections are bound before the ladder because
    /// AdoptNewDefaults reads and assigns entries of PostFx, ContactShadows, Water and Shadows. A
    /// section still null at that point would throw inside the ladder's try block, and the failure
    /// would only be logged as a warning.
    /// </summary>
    public VisualsConfig(ConfigFile cfg)
    {
        // Most defaults are read from this preset, so a fresh file is written with the values
        // Presets.Physical holds. A handful of entries use literal defaults instead: most section
        // switches, GrassShadows, GrassShadowDistance, CasSharpen, AmbientOcclusion, and the cloud shadow and
        // indirect light switches, which start off.
        var v = Presets.Physical;

        // ----- General -----
        Enabled = Bind(cfg, "General", "Enabled", true,
            "Master switch. Off restores every value the mod changed and stands down.");

        // ----- Keys -----
        // Compare with the game, for the session: flip the mod's look off and back on without touching this
        // config, to judge what each overlay actually changes.
        PresetKey = ConfigLayout.BindListed(cfg, "Keys", "PresetKey",
            new KeyboardShortcut(KeyCode.RightArrow),
            "Compare: switches the mod's look off and back on for this session, to judge what it changes (the config is not touched).");

        // Each section constructor takes the same ConfigFile and preset and binds only its own
        // keys. The order of these calls decides the order in which entries are registered, not
        // any value.
        Shadows = new ShadowsSection(cfg, v);
        Surfaces = new SurfacesSection(cfg, v);
        PostFx = new PostFxSection(cfg, v);
        DoF = new DofSection(cfg, v);
        Vegetation = new VegetationSection(cfg, v);
        Reflections = new ReflectionsSection(cfg, v);
        Materials = new MaterialsSection(cfg, v);
        Water = new WaterSection(cfg, v);
        ContactShadows = new ContactShadowsSection(cfg, v);
        Caustics = new CausticsSection(cfg, v);
        CloudShadows = new CloudShadowsSection(cfg, v);
        IndirectLight = new IndirectLightSection(cfg, v);
        Particles = new ParticlesSection(cfg, v);
        Rendering = new RenderingSection(cfg, v);
        // Each cleanup pass pulls one retired key or section out of the orphan table and saves
        // only if it found something. They don't depend on one another. Each catches its own
        // exception and logs a warning, so a failure in one doesn't stop the next from running.
        DropRetiredSsrKey(cfg);
        RetirePresetSetting(cfg);
        DropRetiredGtao(cfg);

        // Runs last, once every section entry exists, because its rungs read and assign those
        // entries and it finishes by saving the whole file.
        AdoptNewDefaults(cfg);
    }

    /// <summary>
    /// Takes every defaults step the file has not taken yet. Each branch compares the stored value against the
    /// known older default, so a value the player chose by hand stays; whatever was moved is logged in one line.
    /// Afterwards the file is stamped with <see cref="DefaultsVersion"/>.
    /// </summary>
    private void AdoptNewDefaults(ConfigFile cfg)
    {
        // Raw definition lookup without binding: a bind here would write an entry into every pre-schema
        // file, so the file could no longer be told apart from one that was already stamped.
        var marker = new ConfigDefinition("General", "DefaultsVersion");
        // The older schema marker, stored under PostFx. It is only looked up in the orphan table
        // and removed, never bound, so it leaves the file on the save at the end of this method.
        var legacy = new ConfigDefinition("PostFx", "AntialiasingDefaults");
        // Everything from the orphan lookup to the save sits in one try. An exception before the
        // stamp is assigned leaves the stamp at its old value, so the remaining rungs are tried
        // again on the next start. Because every rung compares the current value first, a rung
        // that already ran finds nothing left to move.
        try
        {
            // An older marker under PostFx seeds the schema number, so the early rungs don't run again
            // for a file that already took them.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg)
                               as Dictionary<ConfigDefinition, string>;
            // last is the highest defaults rung this file has already taken. At 0 every rung below
            // runs, which is what happens to a file with neither the legacy marker nor a stamp.
            int last = 0;
            if (orphaned != null && orphaned.TryGetValue(legacy, out var legacyText))
            {
                // A legacy value that doesn't parse as an integer leaves last at 0, and the entry
                // is still removed. A stored 3, for example, skips rungs 2 and 3 so that only 4
                // and 5 run.
                if (int.TryParse(legacyText.Trim(), out var legacyValue))
                    last = legacyValue;
                // Removed from the orphan table so that BepInEx doesn't write the old marker back
                // when the file is saved.
                orphaned.Remove(legacy);
            }

            // Checked before the stamp is bound, because binding takes the stored text over from
            // the orphan table. When the key is absent, the bound entry holds its default of 0,
            // and only a stamp actually stored in the file may raise last.
            bool existed = orphaned != null && orphaned.ContainsKey(marker);
            // Bound through ConfigLayout directly instead of the local Bind, so writing the stamp
            // never raises Reapply or marks the plugin dirty.
            var stamp = ConfigLayout.BindListed(cfg, marker.Section, marker.Key, 0,
                "Service: the defaults this file has taken (" + DefaultsVersion + " in this build). Not a setting.");
            // Math.Max keeps whichever record is further along. A legacy marker of 3 and a stamp
            // of 4 give last = 4, so only rung 5 runs.
            if (existed)
                last = Math.Max(last, stamp.Value);

            // Gathers a short phrase for each value that was moved, so the whole run produces one
            // log line instead of one per setting.
            var taken = new List<string>();

            // --- rung 2: TAA defaults handed back to the game ---
            if (last < 2)
            {
                // Rung 2. Each TAA override is handed back only when its switch is on and its
                // value still equals the old default. Mathf.Approximately absorbs float error from
                // the text round trip, so a stored 0.6 still matches while a player's 0.7 keeps
                // its override. Only the switch is turned off; the number stays in the file.
                if (PostFx.UseTaaSharpen.Value && Mathf.Approximately(PostFx.TaaSharpen.Value, 0.6f))
                {
                    PostFx.UseTaaSharpen.Value = false;
                    taken.Add("TAA sharpen to the game's");
                }
                // Same test for motion blending against the old 0.75. The switch goes off and the
                // stored number is kept.
                if (PostFx.UseTaaMotionBlending.Value && Mathf.Approximately(PostFx.TaaMotionBlending.Value, 0.75f))
                { PostFx.UseTaaMotionBlending.Value = false; taken.Add("TAA motion blending to the game's"); }
                // Here the switch is CAS itself, and the old default was a sharpness of 0. With
                // CasSharpen off, the &= in Compose removes CAS from the composed look whatever
                // the preset holds.
                if (PostFx.CasSharpen.Value && Mathf.Approximately(PostFx.CasSharpness.Value, 0f))
                {
                    PostFx.CasSharpen.Value = false;
                    taken.Add("contrast-adaptive sharpening off");
                }
            }

            // --- rung 3: contact shadows and water tightened ---
            if (last < 3)
            {
                // Rung 3 moves contact shadow strength only from the old default of 0.8. A value
                // set by hand to exactly 0.8 can't be told apart from the default and moves as
                // well.
                if (Mathf.Approximately(ContactShadows.Strength.Value, 0.8f))
                {
                    ContactShadows.Strength.Value = 0.2f;
                    taken.Add("contact shadow strength 0.2");
                }
                // Water refraction moves from the old 0.3 to 0.2 under the same rule. Any other
                // stored value is left untouched.
                if (Mathf.Approximately(Water.RefractionScale.Value, 0.3f))
                {
                    Water.RefractionScale.Value = 0.2f;
                    taken.Add("water refraction 0.2");
                }
            }

            // --- rung 4: contact shadows retuned ---
            if (last < 4)
            {
                // Rung 4 shortens the contact shadow length from the old 0.35 to 0.15 by the same
                // equality test.
                if (Mathf.Approximately(ContactShadows.Length.Value, 0.35f)) { ContactShadows.Length.Value = 0.15f; taken.Add("contact shadow length 0.15"); }
                // A file starting below 3 with strength 0.8 passes through both rungs in a single
                // run. Rung 3 sets 0.2, this test then sees 0.2 and sets 0.3, and the log line
                // lists both steps.
                if (Mathf.Approximately(ContactShadows.Strength.Value, 0.2f))
                {
                    ContactShadows.Strength.Value = 0.3f;
                    taken.Add("contact shadow strength 0.3");
                }
                // Thickness goes from the old 0.1 to 0.2, the last of the three contact shadow
                // values rung 4 retunes.
                if (Mathf.Approximately(ContactShadows.Thickness.Value, 0.1f)) { ContactShadows.Thickness.Value = 0.2f; taken.Add("contact shadow thickness 0.2"); }
            }

            // --- rung 5: post occlusion off as the game has it, grass shadows on ---
            if (last < 5)
            {
                // Rung 5 tests only the current value, not an old default. Every file below 5 that
                // has post-processing occlusion on gets it switched off.
                if (PostFx.AmbientOcclusion.Value)
                {
                    PostFx.AmbientOcclusion.Value = false;
                    taken.Add("post-processing occlusion off, as the game has it");
                }
                // Likewise, grass shadows are switched on for any file below 5 that has them off.
                if (!Shadows.GrassShadows.Value)
                {
                    Shadows.GrassShadows.Value = true;
                    taken.Add("grass shadows on");
                }
            }

            // The stamp is written whenever it or last differs from this build's number. Both are
            // checked because last can run ahead of the stamp through the legacy marker. A file
            // stamped higher than this build is set back to DefaultsVersion as well.
            if (stamp.Value != DefaultsVersion || last != DefaultsVersion)
                stamp.Value = DefaultsVersion;

            // Saved unconditionally, so the removal of the legacy marker and any rung changes
            // reach the disk even when no value was moved.
            cfg.Save();

            // Silent when every stored value already differed from the old defaults. A fresh file
            // from the current preset usually logs nothing.
            if (taken.Count > 0)
                VisualsPlugin.Log.LogInfo("[config] new defaults taken where the old ones stood: "
                                          + string.Join(", ", taken) + ".");
        }
        catch (Exception e)
        {
            // Only the message is logged. Values a rung assigned before the failure keep their new
            // value in memory.
            VisualsPlugin.Log.LogWarning("[config] could not take the new defaults: " + e.Message);
        }
    }

    /// <summary>
    /// Removes the settings of the retired Gtao section. BepInEx keeps keys the config object doesn't declare
    /// under <c>OrphanedEntries</c> and writes them back untouched, so they have to be taken out there.
    /// </summary>
    private static void DropRetiredGtao(ConfigFile cfg)
    {
        // Any exception during the lookup, the removal or the save is caught and logged as a
        // warning, and loading carries on.
        try
        {
            // Reached through AccessTools. If the property can't be found or its value isn't that
            // dictionary type, orphaned is null and the file is left alone.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg)
                               as Dictionary<ConfigDefinition, string>;
            if (orphaned is null) return;
            // Keys are gathered first and removed in a second loop, because removing from a
            // Dictionary while enumerating its Keys throws InvalidOperationException.
            var lost = new List<ConfigDefinition>();
            foreach (var key in orphaned.Keys)
                if (key.Section == "Gtao") lost.Add(key);
            // With no Gtao keys there is no save and no log line, so a file that is already clean
            // isn't rewritten on every start.
            if (lost.Count == 0) return;
            foreach (var key in lost) orphaned.Remove(key);
            // Saved immediately so the removal reaches the disk even if no later step saves the
            // file.
            cfg.Save();
            VisualsPlugin.Log.LogInfo("[config] GTAO is removed; its settings left the file.");
        }
        catch (Exception e)
        {
            VisualsPlugin.Log.LogWarning("[config] could not drop the GTAO settings: " + e.Message);
        }
    }

    /// <summary>
    /// Consume <c>General.Preset</c> from a pre-retirement file. <c>Off</c> becomes <c>Enabled = false</c>, so
    /// nobody's mod flips back on through the upgrade. The consumed line is removed from the file either way.
    /// </summary>
    private void RetirePresetSetting(ConfigFile cfg)
    {
        var def = new ConfigDefinition("General", "Preset");
        // The whole retirement sits in one try. A failure leaves Enabled as it was and only logs a
        // warning.
        try
        {
            // Raw orphan lookup without declaring the key: a declared-but-removed setting would get written back
            // on the next Save.
            var orphanedProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            // Returns without saving when the property is missing or the key isn't in the file,
            // which is the case for every file after its first upgraded run.
            if (orphanedProp?.GetValue(cfg) is not Dictionary<ConfigDefinition, string> orphaned
                || !orphaned.TryGetValue(def, out var value))
                return;
            // Removed before the value is acted on, so the save below drops the line whatever it
            // held.
            orphaned.Remove(def);
            // Trimming and a case-insensitive comparison accept " off " or "OFF" alike. Any other
            // preset name is dropped without changing Enabled.
            if (string.Equals(value.Trim(), "Off", StringComparison.OrdinalIgnoreCase))
            {
                // Goes through the Enabled entry bound with Reapply, so it raises SettingChanged
                // and marks the plugin dirty like any edit the player makes.
                Enabled.Value = false;
                VisualsPlugin.Log.LogInfo("[config] Preset = Off is now Enabled = false; the Preset setting is retired (the Compare key compares with the game).");
            }
            cfg.Save();
        }
        catch (Exception e)
        {
            VisualsPlugin.Log.LogWarning("[config] could not retire the Preset setting: " + e.Message);
        }
    }

    /// <summary>
    /// Apply the section switches and the settings onto a preset. A section switch only ever turns a section
    /// <i>off</i>.
    ///
    /// This is the only place the config is read on the Valheim side, so adding a setting means reading it here
    /// and nowhere else.
    /// </summary>
    public PresetValues Compose(PresetValues v)
    {
        // Section switches and a few feature switches combine with &=, so they can only take a
        // feature away from the preset. A preset true with a config false gives false, and a
        // preset false stays false whatever the config says. Plain assignments replace the
        // preset's value outright.
        v.ShadowsEnabled         &= Shadows.Enabled.Value;
        v.UseShadowDistance       = Shadows.UseDistance.Value;
        v.ShadowDistance          = Shadows.Distance.Value;
        v.UseShadowCascades       = Shadows.UseCascades.Value;
        v.ShadowCascades          = Shadows.Cascades.Value;
        v.UseCascadeSplit         = Shadows.UseCascadeSplit.Value;
        // The three split entries become the x, y and z of the four-cascade split vector, in that
        // order.
        v.Cascade4Split           = new Vector3(Shadows.CascadeSplit1.Value,
                                                Shadows.CascadeSplit2.Value,
                                                Shadows.CascadeSplit3.Value);
        v.UseShadowResolution     = Shadows.UseResolution.Value;
        v.Resolution              = Shadows.Resolution.Value;
        v.UseShadowProjection     = Shadows.UseProjection.Value;
        v.Projection              = Shadows.Projection.Value;
        v.UseNearPlaneOffset      = Shadows.UseNearPlaneOffset.Value;
        v.NearPlaneOffset         = Shadows.NearPlaneOffset.Value;
        v.UsePixelLightCount      = Shadows.UsePixelLightCount.Value;
        v.PixelLightCount         = Shadows.PixelLightCount.Value;
        // GrassShadows and its distance are plain assignments, so the config's value replaces the
        // preset's even when the preset has grass shadows off.
        v.GrassShadows            = Shadows.GrassShadows.Value;
        v.GrassShadowDistance     = Shadows.GrassShadowDistance.Value;

        v.SurfacesEnabled            &= Surfaces.Enabled.Value;
        // ForceAnisotropic and FixSnowSpeckle combine with &= like the section switch: the config
        // can drop them from the preset but never add them.
        v.ForceAnisotropic           &= Surfaces.ForceAnisotropic.Value;
        v.AnisoForcedLimit            = Surfaces.AnisoLimit.Value;
        v.UseMipmapLimit              = Surfaces.UseMipmapLimit.Value;
        v.MipmapLimit                 = Surfaces.MipmapLimit.Value;
        v.UseStreamingMipmapsMemoryBudget = Surfaces.UseStreamingMipmapsMemoryBudget.Value;
        v.StreamingMipmapsMemoryBudget    = Surfaces.StreamingMipmapsMemoryBudget.Value;
        v.FixSnowSpeckle              &= Surfaces.FixSnowSpeckle.Value;

        v.PostFxEnabled      &= PostFx.Enabled.Value;
        v.AaMode              = PostFx.Antialiasing.Value;
        // CasEnabled follows the same &= rule, which is why rung 2 of the ladder only needed to
        // turn CasSharpen off to remove CAS.
        v.CasEnabled         &= PostFx.CasSharpen.Value;
        v.CasSharpness        = PostFx.CasSharpness.Value;
        // Each Use flag is copied next to its value so the consumer can tell an override from a
        // value to leave alone. The value is copied even while its flag is off.
        v.UseTaaSharpen       = PostFx.UseTaaSharpen.Value;
        v.TaaSharpen          = PostFx.TaaSharpen.Value;
        v.UseTaaMotionBlending = PostFx.UseTaaMotionBlending.Value;
        v.TaaMotionBlending   = PostFx.TaaMotionBlending.Value;
        v.UseTaaStationaryBlending = PostFx.UseTaaStationaryBlending.Value;
        v.TaaStationaryBlending   = PostFx.TaaStationaryBlending.Value;
        v.UseTaaSpread        = PostFx.UseTaaSpread.Value;
        v.TaaSpread           = PostFx.TaaSpread.Value;
        v.Vignette            = PostFx.Vignette.Value;
        v.VignetteIntensity   = PostFx.VignetteIntensity.Value;
        v.VignetteSmoothness  = PostFx.VignetteSmoothness.Value;
        v.VignetteRoundness   = PostFx.VignetteRoundness.Value;
        // DisableSsr and Ssr are copied independently of each other; which one prevails is decided
        // where the composed values are applied.
        v.DisableSsr          = PostFx.DisableSsr.Value;
        // Ao combines with &=. Off in the config removes occlusion even when the preset has it; on
        // only keeps what the preset already enables.
        v.Ao                 &= PostFx.AmbientOcclusion.Value;
        v.UseAoIntensity      = PostFx.UseAoIntensity.Value;
        v.AoIntensity         = PostFx.AoIntensity.Value;
        v.UseAoRadius         = PostFx.UseAoRadius.Value;
        v.AoRadius            = PostFx.AoRadius.Value;
        v.UseAoForwardCompatibility = PostFx.UseAoForwardCompatibility.Value;
        v.AoForwardCompatibility    = PostFx.AoForwardCompatibility.Value;
        v.AoEvenFar                 = PostFx.AoEvenFar.Value;
        v.UseAoIntensityFar          = PostFx.UseAoIntensityFar.Value;
        v.AoIntensityFar             = PostFx.AoIntensityFar.Value;
        v.UseAoFarDistance    = PostFx.UseAoFarDistance.Value;
        v.AoFarDistance       = PostFx.AoFarDistance.Value;
        v.UseAoSampleCount    = PostFx.UseAoSampleCount.Value;
        v.AoSampleCount       = PostFx.AoSampleCount.Value;
        v.UseAoDownsampling   = PostFx.UseAoDownsampling.Value;
        v.AoDownsampling      = PostFx.AoDownsampling.Value;
        v.UseAoHighPrecision  = PostFx.UseAoHighPrecision.Value;
        v.AoHighPrecision     = PostFx.AoHighPrecision.Value;
        v.UseAoAmbientOnly    = PostFx.UseAoAmbientOnly.Value;
        v.AoAmbientOnly       = PostFx.AoAmbientOnly.Value;
        v.Ssr                 = PostFx.SsrEnabled.Value;
        v.SsrIntensity        = PostFx.SsrIntensity.Value;
        v.SsrResolution       = PostFx.SsrResolution.Value;
        v.SsrIterationCount   = PostFx.SsrIterationCount.Value;
        v.SsrMaxDistance      = PostFx.SsrMaxDistance.Value;

        // DoF values are copied as they stand. Only the switch combines with &=, so the blur
        // settings pass through even while the section is off.
        v.DofEnabled            &= DoF.Enabled.Value;
        v.DofMaxBlurSize         = DoF.MaxBlurSize.Value;
        v.DofFocalSize           = DoF.FocalSize.Value;
        v.DofAperture            = DoF.Aperture.Value;
        v.DofHighResolution      = DoF.HighResolution.Value;
        v.DofBlurSampleCount     = DoF.BlurSampleCount.Value;

        v.VegetationEnabled      &= Vegetation.Enabled.Value;
        v.UseClutterDistance      = Vegetation.UseDistance.Value;
        v.ClutterDistance         = Vegetation.Distance.Value;
        v.UseClutterAmount        = Vegetation.UseAmount.Value;
        v.ClutterAmount           = Vegetation.Amount.Value;

        v.ReflectionsEnabled             &= Reflections.Enabled.Value;
        v.UseReflectionResolution         = Reflections.UseResolution.Value;
        v.ReflectionResolution            = Reflections.Resolution.Value;
        // ForceRealtimeProbes and ReflectionSmoothRefresh combine with &= as well, so the config
        // can switch either off but can't switch on what the preset leaves off.
        v.ForceRealtimeProbes            &= Reflections.ForceRealtimeProbes.Value;
        v.DisableEnvironmentReflections   = Reflections.DisableEnvironmentReflections.Value;
        v.ReflectionRefreshSeconds        = Reflections.RefreshSeconds.Value;
        v.ReflectionSmoothRefresh        &= Reflections.SmoothRefresh.Value;

        // The render scale, filter and LOD values are copied unconditionally. Their Use flags
        // decide downstream whether each one is applied.
        v.RenderingEnabled &= Rendering.Enabled.Value;
        v.UseRenderScale    = Rendering.UseRenderScale.Value;
        v.RenderScale       = Rendering.RenderScale.Value;
        v.UpscaleFilter     = Rendering.Filter.Value;
        v.UseLodBias        = Rendering.UseLodBias.Value;
        v.LodBias           = Rendering.LodBias.Value;
        v.UseTreeLod        = Rendering.UseTreeLod.Value;
        v.TreeLodMultiplier = Rendering.TreeLodMultiplier.Value;

        // Materials.Enabled is the entry stored under the key NormalBoost, and it gates
        // NormalBoostEnabled here.
        v.NormalBoostEnabled       &= Materials.Enabled.Value;
        v.NormalIntensity           = Materials.NormalIntensity.Value;

        v.WaterEnabled                &= Water.Enabled.Value;
        v.UseWaterTessellation         = Water.UseTessellation.Value;
        v.WaterTessellation            = Water.Tessellation.Value;
        v.UseWaterRefraction           = Water.UseRefraction.Value;
        v.WaterRefractionScale         = Water.RefractionScale.Value;
        v.WaterRefractionMax           = Water.RefractionMax.Value;
        v.UseWaterNormalPower          = Water.UseNormalPower.Value;
        v.WaterNormalPower             = Water.NormalPower.Value;
        v.UseWaterLodDistance          = Water.UseLodDistance.Value;
        v.WaterLodDistance             = Water.LodDistance.Value;
        v.UseWaterSmoothness           = Water.UseSmoothness.Value;
        v.WaterSmoothness              = Water.Smoothness.Value;
        v.UseWaterMetallic             = Water.UseMetallic.Value;
        v.WaterMetallic                = Water.Metallic.Value;

        // Contact shadows take their four tuning values straight from the entries the ladder's
        // rungs 3 and 4 may have moved.
        v.ContactShadowsEnabled      &= ContactShadows.Enabled.Value;
        v.ContactShadowLength         = ContactShadows.Length.Value;
        v.ContactShadowDistance       = ContactShadows.Distance.Value;
        v.ContactShadowStrength       = ContactShadows.Strength.Value;
        v.ContactShadowThickness      = ContactShadows.Thickness.Value;

        v.CausticsEnabled               &= Caustics.Enabled.Value;
        v.CausticsStrength              = Caustics.Strength.Value;
        v.CausticsSize                  = Caustics.Size.Value;
        v.CausticsSpeed                 = Caustics.Speed.Value;
        v.CausticsMaxDepth              = Caustics.MaxDepth.Value;
        v.CausticsColourSplit           = Caustics.ColourSplit.Value;

        v.CloudShadowsEnabled        &= CloudShadows.Enabled.Value;
        v.CloudShadowStrength         = CloudShadows.Strength.Value;

        v.IndirectEnabled            &= IndirectLight.Enabled.Value;
        v.IndirectIntensity           = IndirectLight.Intensity.Value;
        v.IndirectRadius              = IndirectLight.Radius.Value;
        v.IndirectThickness           = IndirectLight.Thickness.Value;
        v.IndirectQuality             = IndirectLight.Quality.Value;

        v.ParticlesEnabled              &= Particles.Enabled.Value;
        v.UseParticleTranslucency        = Particles.UseTranslucency.Value;
        v.ParticleTranslucency           = Particles.Translucency.Value;
        v.UseParticleSoftness            = Particles.UseSoftness.Value;
        v.ParticleSoftness               = Particles.Softness.Value;
        v.UseParticleTessellation        = Particles.UseTessellation.Value;
        v.ParticleTessellation           = Particles.Tessellation.Value;
        v.UseParticleLightNormal         = Particles.UseLightNormal.Value;
        v.ParticleLightNormal            = Particles.LightNormal.Value;

        // Every field is rewritten from the current entries on each call, so the same preset with
        // unchanged settings always composes to the same result.
        return v;
    }

    /// <summary>
    /// Removes a retired <c>[PostFx] ScreenSpaceReflections</c> line from an older config file. If it was on,
    /// the log says where SSR is switched on now.
    /// </summary>
    private static void DropRetiredSsrKey(ConfigFile cfg)
    {
        // The retired key is looked up under its old section and name. It is never bound, so it
        // can only be found in the orphan table.
        var def = new ConfigDefinition("PostFx", "ScreenSpaceReflections");
        try
        {
            // Raw orphan lookup without declaring the key: a declared-but-removed setting would get written back
            // on the next Save.
            var orphanedProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            // Returns without saving when the property is missing or the key isn't present.
            if (orphanedProp?.GetValue(cfg) is not Dictionary<ConfigDefinition, string> orphaned
                || !orphaned.TryGetValue(def, out var oldValue))
                return;
            // Removed and saved before the log decision, so the line leaves the file whether it
            // held true, false or something unparsable.
            orphaned.Remove(def);
            cfg.Save();
            // Only a stored true is logged, pointing to SsrEnabled. The new entry keeps its bound
            // value, so the old key never switches reflections on.
            if (string.Equals(oldValue.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                VisualsPlugin.Log.LogInfo("[config] Screen space reflections are now off by default. PostFx.SsrEnabled turns them back on.");
        }
        catch (Exception e)
        {
            VisualsPlugin.Log.LogWarning("[config] could not remove the retired ScreenSpaceReflections key: " + e.Message);
        }
    }

    /// <summary>
    /// Every setting passes through here or the range overload, so each one's SettingChanged calls
    /// Reapply. Entries bound through ConfigLayout directly, like the Compare key and the defaults
    /// stamp, don't mark the plugin dirty when they change.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, string desc)
    {
        var e = ConfigLayout.BindListed(cfg, section, key, def, desc);
        e.SettingChanged += Reapply;
        return e;
    }

    /// <summary>
    /// Range variant. AcceptableValueRange makes BepInEx clamp out-of-range values, so a
    /// Shadows.Distance of 700 in the file is read as 600. T must be IComparable for the range
    /// check.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T def, string desc,
        T min, T max) where T : IComparable
    {
        var e = ConfigLayout.BindListed(cfg, section, key, def, new ConfigDescription(desc, new AcceptableValueRange<T>(min, max)));
        e.SettingChanged += Reapply;
        return e;
    }

    /// <summary>
    /// A change only calls MarkDirty. Nothing is recomputed inside the event handler itself.
    /// </summary>
    private static void Reapply(object sender, EventArgs e) => VisualsPlugin.MarkDirty();

    // ================================ settings ================================

    internal class ShadowsSection
    {
        // Whether this mod touches shadows at all. Off hands every shadow value back to the game.
        public readonly ConfigEntry<bool> Enabled;

        /// <summary>
        /// Most settings come as a Use flag plus a value. The flag decides whether the value is
        /// applied, and the value stays in the file either way, so turning the flag back on
        /// restores the number the player last set.
        /// </summary>
        public readonly ConfigEntry<bool> UseDistance;
        public readonly ConfigEntry<float> Distance;
        public readonly ConfigEntry<bool> UseCascades;
        public readonly ConfigEntry<int> Cascades;
        public readonly ConfigEntry<bool> UseCascadeSplit;
        public readonly ConfigEntry<float> CascadeSplit1, CascadeSplit2, CascadeSplit3;
        public readonly ConfigEntry<bool> UseResolution;
        public readonly ConfigEntry<ShadowResolution> Resolution;
        public readonly ConfigEntry<bool> UseProjection;
        public readonly ConfigEntry<ShadowProjection> Projection;
        public readonly ConfigEntry<bool> UseNearPlaneOffset;
        public readonly ConfigEntry<float> NearPlaneOffset;
        public readonly ConfigEntry<bool> UsePixelLightCount;
        public readonly ConfigEntry<int> PixelLightCount;
        public readonly ConfigEntry<bool> GrassShadows;
        public readonly ConfigEntry<float> GrassShadowDistance;

        public ShadowsSection(ConfigFile cfg, PresetValues p)
        {
            Enabled = Bind(cfg, "Shadows", "Enabled", true,
                "Whether this mod touches shadows at all. Off hands every value below back to the game's own graphics settings.");

            // The defaults come from the preset passed in, so a fresh file starts with that
            // preset's shadow flags and distance.
            UseDistance = Bind(cfg, "Shadows", "UseDistance", p.UseShadowDistance,
                "First thing to turn off if distant ground and trees look flat and unshaded. The game uses " +
                "80/120/150 m for its three shadow steps; stretching that to 300 spreads the same shadow map over " +
                "four times the area, and shadows too coarse to see read as no shadows at all.");
            // Clamped to 20–600 m. At 300 the shadow map is spread over four times the area it
            // covers at 150, since area grows with the square of the distance.
            Distance = Bind(cfg, "Shadows", "Distance", p.ShadowDistance,
                "How far shadows are drawn, in metres. Vanilla tops out at 150.", 20f, 600f);

            UseCascades = Bind(cfg, "Shadows", "UseCascades", p.UseShadowCascades,
                "Off leaves the cascade count the game chose (2, 3 or 4 by shadow quality).");
            // An int clamped to 1–4; Compose copies it unchanged into ShadowCascades.
            Cascades = Bind(cfg, "Shadows", "Cascades", p.ShadowCascades,
                "Shadow map cascades. More cascades spend the map more evenly over distance; only 1, 2 and 4 are " +
                "meaningful to Unity.", 1, 4);

            UseCascadeSplit = Bind(cfg, "Shadows", "UseCascadeSplit", p.UseCascadeSplit,
                "Off restores Unity's own even-ish split. The game never writes this, so the mod owns it " +
                "outright — and with Distance at 300 the front-loaded split below is what keeps near shadows " +
                "sharp, so turning one off without the other changes the picture twice.");
            // Each split is a fraction of Distance, clamped only to its own range. With Distance
            // 200, a first split of 0.04 ends the first cascade at 8 m.
            CascadeSplit1 = Bind(cfg, "Shadows", "CascadeSplit1", p.Cascade4Split.x,
                "End of the first cascade as a fraction of Distance. 0.04 of 300 m = 12 m.", 0.01f, 0.5f);
            CascadeSplit2 = Bind(cfg, "Shadows", "CascadeSplit2", p.Cascade4Split.y,
                "End of the second cascade. 0.12 of 300 m = 36 m.", 0.02f, 0.7f);
            CascadeSplit3 = Bind(cfg, "Shadows", "CascadeSplit3", p.Cascade4Split.z,
                "End of the third cascade; the fourth covers the rest. 0.32 of 300 m = 96 m, leaving 204 m for " +
                "the last one — raise this if the middle distance is where things look unshaded.", 0.05f, 0.9f);

            UseResolution = Bind(cfg, "Shadows", "UseResolution", p.UseShadowResolution,
                "Off leaves the resolution the game picked (Low/Medium/High by shadow quality).");
            // An enum entry, so BepInEx accepts only ShadowResolution's named values and needs no
            // range.
            Resolution = Bind(cfg, "Shadows", "Resolution", p.Resolution,
                "Shadow map resolution. Vanilla's top step is High; VeryHigh is the one setting that directly " +
                "buys back what a longer Distance spends.");

            UseProjection = Bind(cfg, "Shadows", "UseProjection", p.UseShadowProjection,
                "Off leaves the projection from the game's quality asset, which nothing in the game ever writes.");
            Projection = Bind(cfg, "Shadows", "Projection", p.Projection,
                "StableFit stops shadow edges crawling as the camera moves; CloseFit is sharper but shimmers, " +
                "and spends no resolution on staying stable — worth trying against a long Distance. Note that " +
                "Valheim already uses StableFit, so leaving this at its default changes nothing.");

            UseNearPlaneOffset = Bind(cfg, "Shadows", "UseNearPlaneOffset", p.UseNearPlaneOffset,
                "Off leaves the game's own value.");
            // Clamped to 0–10. Used only while UseNearPlaneOffset is on.
            NearPlaneOffset = Bind(cfg, "Shadows", "NearPlaneOffset", p.NearPlaneOffset,
                "Pulls the shadow camera back. Too small and objects lose the near end of their own shadow; too large and " +
                "shadows detach from what casts them.", 0f, 10f);

            UsePixelLightCount = Bind(cfg, "Shadows", "UsePixelLightCount", p.UsePixelLightCount,
                "Off by default and normally right: the game derives this from its Lights setting (2, 4 or 8) and is already " +
                "at the top step here, so writing anything could only lower it.");
            // Clamped to 1–16, and applied only while UsePixelLightCount is on, which the
            // description says is off by default.
            PixelLightCount = Bind(cfg, "Shadows", "PixelLightCount", p.PixelLightCount,
                "How many lights are computed per pixel rather than per vertex. Lights past the limit are not removed, only " +
                "shaded more crudely — this changes precision, not how much light there is.", 1, 16);

            // A literal true default rather than the preset's value. The ladder's rung 5 also
            // turns it on in older files that have it off.
            GrassShadows = Bind(cfg, "Shadows", "GrassShadows", true,
                "The near grass casts the sun's shadows, as in Horizon Zero Dawn: the blades shade each other and " +
                "the ground between them. The game's grass casts none. Drawn into the two nearest shadow cascades " +
                "only, and only where the grass is drawn on the GPU (SteadyFrame or FarLands).");
            // A literal default of 25 m, clamped to 8–60. With the fade over the last 40%, grass
            // shadows at 25 m begin to fade at 15 m, since 0.6 × 25 = 15.
            GrassShadowDistance = Bind(cfg, "Shadows", "GrassShadowDistance", 25f,
                "How far the grass casts them, in metres; they fade out over the last 40%. Never past the end of the " +
                "second cascade (CascadeSplit2 of Distance: 36 m at 0.12 of 300).",
                8f, 60f);
        }
    }

    /// <summary>
    /// Texture filtering and resolution. Besides the section switch, ForceAnisotropic and
    /// FixSnowSpeckle combine with &amp;= in Compose.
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

        public SurfacesSection(ConfigFile cfg, PresetValues p)
        {
            Enabled = Bind(cfg, "Surfaces", "Enabled", true,
                "Texture filtering and resolution. Off hands both back to the game.");

            ForceAnisotropic = Bind(cfg, "Surfaces", "ForceAnisotropic", p.ForceAnisotropic,
                "Forces anisotropic filtering on every texture. The game can only switch anisotropy on and off " +
                "and never chooses a level, so ground seen at a grazing angle is blurred for no reason but a " +
                "missing setting.");
            // Clamped to 1–16. The level only matters while ForceAnisotropic survives the &= in
            // Compose.
            AnisoLimit = Bind(cfg, "Surfaces", "AnisoLimit", p.AnisoForcedLimit,
                "Forced anisotropic level. Forcing the mode alone is not enough — without raising the limits the level " +
                "stays whatever each texture was imported with, usually 1.", 1, 16);

            UseMipmapLimit = Bind(cfg, "Surfaces", "UseMipmapLimit", p.UseMipmapLimit,
                "Off leaves the game's own texture resolution setting alone.");
            // Clamped to 0–3. Each step drops one mip level, so at 2 a 2048-pixel texture is used
            // from its 512-pixel mip.
            MipmapLimit = Bind(cfg, "Surfaces", "MipmapLimit", p.MipmapLimit,
                "0 means full resolution. Each step up throws away the top mip of every texture.", 0, 3);

            UseStreamingMipmapsMemoryBudget = Bind(cfg, "Surfaces", "UseStreamingMipmapsMemoryBudget",
                p.UseStreamingMipmapsMemoryBudget,
                "For custom texture packs only. Vanilla Valheim currently has no loaded textures using Unity mipmap streaming, " +
                "so this has no effect without a texture pack that explicitly enables streaming mipmaps. Off leaves the game's " +
                "own budget alone.");
            // A float in MiB, clamped to 128–16384. The default is read from the preset; 4096 MiB
            // is 4 GiB.
            StreamingMipmapsMemoryBudget = Bind(cfg, "Surfaces", "StreamingMipmapsMemoryBudget",
                p.StreamingMipmapsMemoryBudget,
                "Texture-mipmap streaming cache, in MiB, for a compatible custom texture pack. 4096 is approximately " +
                "4 GiB: a cache ceiling, not a VRAM reservation and not a texture-quality multiplier. Use only with spare VRAM.",
                128f, 16384f);

            // From the preset, and able only to switch the fix off in Compose, never on.
            FixSnowSpeckle = Bind(cfg, "Surfaces", "FixSnowSpeckle", p.FixSnowSpeckle,
                "Fixes mountain snow breaking into small patches of shimmering noise. The game's terrain shader " +
                "decides snow or rock per pixel from a value that rounding leaves at 0 or 0.0000001; this lifts " +
                "the terrain's biome colours by 0.01% so it cannot. Off gives the game's meshes back unchanged.");
        }
    }

    /// <summary>
    /// Render scale, upscale filter and LOD overrides. Each value is paired with a Use flag except
    /// the filter, which Compose copies as it stands.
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

        public RenderingSection(ConfigFile cfg, PresetValues p)
        {
            Enabled = Bind(cfg, "Rendering", "Enabled", true,
                "Render scale, upscaling and optional LOD controls. All overrides are off by default.");
            UseRenderScale = Bind(cfg, "Rendering", "UseRenderScale", p.UseRenderScale,
                "Use a custom internal resolution percentage instead of the game's fixed choices.");
            // Clamped to 25–100, as a percentage of each axis. At 50 a 2560x1440 screen renders
            // the scene at 1280x720, a quarter of the pixels.
            RenderScale = Bind(cfg, "Rendering", "RenderScale", p.RenderScale,
                "Percentage of screen width and height used for the 3D scene. UI stays at screen resolution. 100 is native; " +
                "supersampling above 100 is not supported by the game's scaling path.",
                25f, 100f);
            // An UpscaleFilter enum entry with no range; Compose copies it into UpscaleFilter.
            Filter = Bind(cfg, "Rendering", "Filter", p.UpscaleFilter,
                "Vanilla, Bilinear, Pixelated or Bicubic. Used only while the 3D scene renders below screen resolution, " +
                "including the game's own render scale.");
            UseLodBias = Bind(cfg, "Rendering", "UseLodBias", p.UseLodBias,
                "Override the game's global LOD setting. Leave off when another mod manages LOD.");
            // Clamped to 0.25–5 and applied only while UseLodBias is on.
            LodBias = Bind(cfg, "Rendering", "LodBias", p.LodBias,
                "Global LOD bias. Higher values retain detailed models farther away; does not load more world zones. " +
                "Affects all LOD groups.", 0.25f, 5f);
            UseTreeLod = Bind(cfg, "Rendering", "UseTreeLod", p.UseTreeLod,
                "Adjust LOD transitions of loaded TreeBase trees independently. Does not change distant-world vegetation or load distance.");
            // Clamped to 0.25–4; at 1 the authored tree LOD distances are used as they are.
            TreeLodMultiplier = Bind(cfg, "Rendering", "TreeLodMultiplier", p.TreeLodMultiplier,
                "Multiplier on tree LOD distances, in addition to the global bias. 1 preserves authored transitions. " +
                "Higher values keep detailed trees longer and cost more GPU work.", 0.25f, 4f);
        }
    }

    /// <summary>
    /// The largest section. Its TAA spread, vignette and SSR-disable entries are bound before
    /// Enabled, which changes only the order of registration, not any value.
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
        public readonly ConfigEntry<bool> UseTaaStationaryBlending;
        public readonly ConfigEntry<float> TaaStationaryBlending;
        public readonly ConfigEntry<bool> UseTaaSpread;
        public readonly ConfigEntry<float> TaaSpread;
        public readonly ConfigEntry<EffectOverride> Vignette;
        public readonly ConfigEntry<float> VignetteIntensity;
        public readonly ConfigEntry<float> VignetteSmoothness;
        public readonly ConfigEntry<float> VignetteRoundness;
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
        public readonly ConfigEntry<AmbientOcclusionModel.SampleCount> AoSampleCount;
        public readonly ConfigEntry<bool> UseAoDownsampling;
        public readonly ConfigEntry<bool> AoDownsampling;
        public readonly ConfigEntry<bool> UseAoHighPrecision;
        public readonly ConfigEntry<bool> AoHighPrecision;
        public readonly ConfigEntry<bool> UseAoAmbientOnly;
        public readonly ConfigEntry<bool> AoAmbientOnly;
        public readonly ConfigEntry<bool> SsrEnabled;
        public readonly ConfigEntry<float> SsrIntensity;
        public readonly ConfigEntry<ScreenSpaceReflectionModel.SSRResolution> SsrResolution;
        public readonly ConfigEntry<int> SsrIterationCount;
        public readonly ConfigEntry<float> SsrMaxDistance;

        public PostFxSection(ConfigFile cfg, PresetValues p)
        {
            UseTaaSpread = Bind(cfg, "PostFx", "UseTaaSpread", p.UseTaaSpread,
                "Override the spread of TAA jitter samples. Only applies when Antialiasing is Taa.");
            // Clamped to 0.1–1 pixel, and used only while UseTaaSpread is on.
            TaaSpread = Bind(cfg, "PostFx", "TaaSpread", p.TaaSpread,
                "TAA jitter diameter in pixels. Lower is sharper but shimmers more; higher is steadier but softer.",
                0.1f, 1f);
            // An EffectOverride enum with three states, so leaving the effect alone is a value of
            // its own and not the absence of one.
            Vignette = Bind(cfg, "PostFx", "Vignette", p.Vignette,
                "Vanilla leaves the effect alone; Off explicitly disables it; On uses the controls below.");
            VignetteIntensity = Bind(cfg, "PostFx", "VignetteIntensity", p.VignetteIntensity,
                "Strength of the vignette when Vignette is On.", 0f, 1f);
            VignetteSmoothness = Bind(cfg, "PostFx", "VignetteSmoothness", p.VignetteSmoothness,
                "Softness of the vignette edge.", 0.01f, 1f);
            VignetteRoundness = Bind(cfg, "PostFx", "VignetteRoundness", p.VignetteRoundness,
                "Vignette shape, from square-like to round.", 0f, 1f);
            // Copied into DisableSsr independently of SsrEnabled. Its description states it wins,
            // but that precedence is settled where the values are applied.
            DisableSsr = Bind(cfg, "PostFx", "DisableSsr", p.DisableSsr,
                "Explicitly disable screen-space reflections, including ones enabled in the original profile. " +
                "Takes precedence over SsrEnabled. Environment reflections have a separate switch under Reflections.");

            Enabled = Bind(cfg, "PostFx", "Enabled", true,
                "Whether the mod edits the post-processing profile at all. Off gives the game back its untouched " +
                "profile, which is the cleanest way to tell a post effect apart from a lighting change.");
            Antialiasing = Bind(cfg, "PostFx", "Antialiasing", p.AaMode,
                "Vanilla, Taa or Fxaa. Vanilla means the mod does not touch antialiasing. TAA resolves edges by blending several jittered frames, " +
                "so it is soft in motion and hits alpha-tested grass and leaves hardest — try Vanilla here first if foliage looks " +
                "washed out or oddly lit while moving.");
            // A literal false default, not the preset's. Through the &= in Compose, leaving it off
            // removes CAS whatever the preset holds.
            CasSharpen = Bind(cfg, "PostFx", "CasSharpen", false,
                "Contrast-adaptive sharpening (AMD FidelityFX CAS) of the final image. Crisps " +
                "edges without turning details smaller than a pixel into hard specks far off; while it is on, TAA's " +
                "own sharpen is not used. Grass and foliage are left unsharpened (sharpening them makes them ripple). " +
                "Off by default: the game's own TAA is the steadiest on grass.");
            CasSharpness = Bind(cfg, "PostFx", "CasSharpness", p.CasSharpness,
                "Strength of the contrast-adaptive sharpening: 0 a little, 1 the most.", 0f, 1f);
            UseTaaSharpen = Bind(cfg, "PostFx", "UseTaaSharpen", p.UseTaaSharpen,
                "Off leaves TAA's own sharpen value. Only matters when Antialiasing is Taa.");
            // Clamped to 0–3. Rung 2 of the ladder hands this override back when it still holds
            // the old 0.6.
            TaaSharpen = Bind(cfg, "PostFx", "TaaSharpen", p.TaaSharpen,
                "Counter-sharpening applied by TAA, which is blurry by construction.", 0f, 3f);

            UseTaaMotionBlending = Bind(cfg, "PostFx", "UseTaaMotionBlending", p.UseTaaMotionBlending,
                "Off leaves TAA's own motion blending. Only matters when Antialiasing is Taa.");
            // Clamped to 0–0.99, so a full carry-over of the previous frame can't be configured.
            TaaMotionBlending = Bind(cfg, "PostFx", "TaaMotionBlending", p.TaaMotionBlending,
                "How much of the previous frame TAA keeps while the camera moves. Lower is crisper in motion and " +
                "shimmers more; higher smears, which is what reads as a haze that clears when you stand still.",
                0f, 0.99f);

            UseTaaStationaryBlending = Bind(cfg, "PostFx", "UseTaaStationaryBlending", p.UseTaaStationaryBlending,
                "On by default. Off leaves TAA's own stationary blending (0.95). Only matters when Antialiasing is Taa.");
            // Clamped to 0.8–0.99 and used only while UseTaaStationaryBlending is on.
            TaaStationaryBlending = Bind(cfg, "PostFx", "TaaStationaryBlending", p.TaaStationaryBlending,
                "How much of the previous frame TAA keeps while the camera stands still. 0.99 calms " +
                "the grainy shimmer of far grass by about a third without blurring it; what moves on its own " +
                "without the game telling TAA about it — water, smoke, fire, swaying leaves — may leave a faint trail. " +
                "Does nothing while the camera turns or moves.",
                0.8f, 0.99f);

            // A literal false default, as the description says: off. In Compose it can only switch
            // occlusion off, and rung 5 of the ladder turns it off in every file below 5.
            AmbientOcclusion = Bind(cfg, "PostFx", "AmbientOcclusion", false,
                "Configure and enable the post-processing ambient occlusion. Defaults use Medium samples with downsampling. " +
                "Off (default) leaves it as the game's profile has it: off. The game's SSAO setting is a different " +
                "occlusion (Amplify Occlusion), not this one.");
            AoEvenFar = Bind(cfg, "PostFx", "AoEvenFar", p.AoEvenFar,
                "Shade the distance as much as the foreground. The game's profile darkens everything past " +
                "AoFarDistance with its own far intensity, many times the near one, so distant land reads darker than it is. " +
                "On: the far intensity follows the near one.");
            UseAoIntensity = Bind(cfg, "PostFx", "UseAoIntensity", p.UseAoIntensity,
                "Off leaves the profile's own intensity.");
            // Clamped to 0–4; 0 keeps occlusion enabled with no visible strength.
            AoIntensity = Bind(cfg, "PostFx", "AoIntensity", p.AoIntensity,
                "Strength of ambient occlusion. Try 0.3 if the picture is hazy but AO is worth keeping.", 0f, 4f);
            UseAoRadius = Bind(cfg, "PostFx", "UseAoRadius", p.UseAoRadius,
                "Off — the default — leaves the radius the game's own profile was authored with. This is the switch " +
                "behind \"AO makes the grass look overlit\": occlusion samples in world units, so a wide radius throws " +
                "them a metre out into open air around a blade of grass, finds nothing to occlude with, and loses the " +
                "contact shading at the base that gives a grass patch its depth. The ground keeps being shaded, the " +
                "plants stop, and the difference reads as the plants being too bright.");
            // Clamped to 0.05–4 world units, and applied only while UseAoRadius is on.
            AoRadius = Bind(cfg, "PostFx", "AoRadius", p.AoRadius,
                "How far ambient occlusion reaches, in world units, when the switch above is on. Valheim's own profile " +
                "uses 0.15, and 0.3 here is the stack's default: both shade tight creases and contact points, which is " +
                "what foliage needs. Around 1.0 it shades whole corners, which flatters buildings and flattens plants. " +
                "Past that it stops looking like shadow and starts looking like dirt on the lens.",
                0.05f, 4f);
            UseAoForwardCompatibility = Bind(cfg, "PostFx", "UseAoForwardCompatibility", p.UseAoForwardCompatibility,
                "Off leaves the profile's own setting, which in this stack defaults to reading the G-buffer.");
            AoForwardCompatibility = Bind(cfg, "PostFx", "AoForwardCompatibility", p.AoForwardCompatibility,
                "Compute occlusion from the depth buffer instead of the G-buffer. This is the setting behind " +
                "\"AO makes the grass look overlit\": the G-buffer holds only what the deferred path drew, so " +
                "anything rendered in the forward pass gets no usable normals there — grass and foliage come " +
                "out unoccluded while the ground around them darkens, and that contrast reads as the plants " +
                "being lit too brightly. On, occlusion covers the whole image. Costs a little more, and " +
                "disables AmbientOnly.");
            UseAoIntensityFar = Bind(cfg, "PostFx", "UseAoIntensityFar", p.UseAoIntensityFar,
                "Off leaves the profile's own far intensity — 1.5 in Valheim's, half again the near value, which is a " +
                "quiet reason distance looks darker than the number above suggests.");
            // Clamped to 0–4. Setting it equal to AoIntensity gives occlusion that doesn't change
            // with distance.
            AoIntensityFar = Bind(cfg, "PostFx", "AoIntensityFar", p.AoIntensityFar,
                "Ambient occlusion strength past FarDistance. Set it equal to AoIntensity for " +
                "occlusion that does not change with distance.", 0f, 4f);
            UseAoFarDistance = Bind(cfg, "PostFx", "UseAoFarDistance", p.UseAoFarDistance,
                "Off leaves the profile's own far distance. The game itself writes 100 or 150 m here depending on its SSAO setting.");
            // Clamped to 10–500 m; the far intensity takes over beyond this distance.
            AoFarDistance = Bind(cfg, "PostFx", "AoFarDistance", p.AoFarDistance,
                "Where ambient occlusion switches from AoIntensity to AoIntensityFar, in metres.", 10f, 500f);
            UseAoSampleCount = Bind(cfg, "PostFx", "UseAoSampleCount", p.UseAoSampleCount,
                "Off leaves the sample count the game chose (Low or Medium by its SSAO setting).");
            // An enum from the post-processing stack's ambient occlusion model, so only its named
            // sample counts are accepted.
            AoSampleCount = Bind(cfg, "PostFx", "AoSampleCount", p.AoSampleCount,
                "Occlusion samples per pixel: Lowest 3, Low 6, Medium 10, High 16. Too few is what makes ambient " +
                "occlusion look like grain rather than shading.");
            UseAoDownsampling = Bind(cfg, "PostFx", "UseAoDownsampling", p.UseAoDownsampling,
                "Off leaves the game's own choice, which halves the resolution on its lower SSAO step.");
            AoDownsampling = Bind(cfg, "PostFx", "AoDownsampling", p.AoDownsampling,
                "Halve the resolution of the occlusion pass. Cheaper, and blurs occlusion across edges — which on " +
                "grass means a dark halo where there should be a shaded blade.");
            UseAoHighPrecision = Bind(cfg, "PostFx", "UseAoHighPrecision", p.UseAoHighPrecision,
                "Off leaves the profile's own setting.");
            AoHighPrecision = Bind(cfg, "PostFx", "AoHighPrecision", p.AoHighPrecision,
                "Sample the full-precision depth texture instead of packed depth+normals when forward compatibility is on. " +
                "This stack still requests a depth+normals texture, so this is not a guarantee of a cheaper pass.");
            UseAoAmbientOnly = Bind(cfg, "PostFx", "UseAoAmbientOnly", p.UseAoAmbientOnly,
                "Off leaves the profile's own setting.");
            AoAmbientOnly = Bind(cfg, "PostFx", "AoAmbientOnly", p.AoAmbientOnly,
                "Apply occlusion only to ambient light rather than to the finished image. Physically the more " +
                "correct of the two, and the one that misses forward-rendered objects hardest — it needs the " +
                "G-buffer, so it does nothing while AoForwardCompatibility is on.");

            // Defaults to the preset's Ssr and is copied into Ssr; the SSR values below only
            // matter while it is on.
            SsrEnabled = Bind(cfg, "PostFx", "SsrEnabled", p.Ssr,
                "Screen space reflections, which the game never enables. Off by default: they are the most " +
                "expensive effect here (about 4 ms of GPU time at 1440p) and barely visible. Water is transparent " +
                "and never receives them, and most of Valheim's surfaces are too rough to show a sharp reflection — " +
                "what remains is metal, slime and the like. One player measured 10 FPS lost and a stutter every few " +
                "seconds with them on.");
            SsrIntensity = Bind(cfg, "PostFx", "SsrIntensity", p.SsrIntensity,
                "Multiplier on how much the screen space reflection contributes. 1 is the stack's own default.",
                0f, 2f);
            SsrResolution = Bind(cfg, "PostFx", "SsrResolution", p.SsrResolution,
                "High traces at full screen resolution; Low traces at half resolution. Low is faster but may lose " +
                "thin reflections and add edge artifacts.");
            // An int clamped to 16–1024 ray steps.
            SsrIterationCount = Bind(cfg, "PostFx", "SsrIterationCount", p.SsrIterationCount,
                "Maximum ray steps per screen-space reflection. Lower values reduce tracing work but can miss distant " +
                "or off-angle reflections. The previous fixed value was 256.",
                16, 1024);
            // Clamped to 0.1–300 world units.
            SsrMaxDistance = Bind(cfg, "PostFx", "SsrMaxDistance", p.SsrMaxDistance,
                "Maximum SSR ray distance in world units. The previous fixed value was 100 m; shorter rays can miss " +
                "distant reflections.", 0.1f, 300f);
        }
    }

    /// <summary>
    /// Unlike most sections, the switch here defaults to the preset's DofEnabled instead of a
    /// literal true.
    /// </summary>
    internal class DofSection
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<float> MaxBlurSize;
        public readonly ConfigEntry<float> FocalSize;
        public readonly ConfigEntry<float> Aperture;
        public readonly ConfigEntry<bool> HighResolution;
        public readonly ConfigEntry<DepthOfField.BlurSampleCount> BlurSampleCount;

        public DofSection(ConfigFile cfg, PresetValues p)
        {
            Enabled = Bind(cfg, "DoF", "Enabled", p.DofEnabled,
                "Apply the values below to Valheim's world camera. The game's own Depth of Field graphics switch still " +
                "controls whether the effect runs. Off restores the camera's original values.");
            // Clamped to 0.1–3, and copied into DofMaxBlurSize even while the section is off.
            MaxBlurSize = Bind(cfg, "DoF", "MaxBlurSize", p.DofMaxBlurSize,
                "Maximum blur radius. The measured world camera used 1.1; lower values make out-of-focus objects less blurry.", 0.1f, 3f);
            FocalSize = Bind(cfg, "DoF", "FocalSize", p.DofFocalSize,
                "Width of the in-focus region. The measured world camera used 0.97.", 0f, 2f);
            // Clamped to 0–0.95, which keeps the aperture below 1.
            Aperture = Bind(cfg, "DoF", "Aperture", p.DofAperture,
                "Transition from focus to blur. The measured world camera used 0.68. Keep this below 1 to avoid the image effect's singularity.", 0f, 0.95f);
            HighResolution = Bind(cfg, "DoF", "HighResolution", p.DofHighResolution,
                "Render the blur at the image effect's higher resolution. Disable to trade blur quality for GPU time.");
            // An enum from the depth of field image effect, so only Low, Medium and High are
            // accepted.
            BlurSampleCount = Bind(cfg, "DoF", "BlurSampleCount", p.DofBlurSampleCount,
                "Low, Medium or High disc-blur sample count. Valheim's measured world camera used Medium; " +
                "High matches the author's current configuration and costs more GPU time.");
        }
    }

    /// <summary>
    /// Near-field grass and props; each value applies only while its Use flag is on.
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
            Enabled = Bind(cfg, "Vegetation", "Enabled", true,
                "Grass and small props. This is near-field clutter only, not draw distance — that belongs to DistantValheim.");

            UseDistance = Bind(cfg, "Vegetation", "UseDistance", p.UseClutterDistance,
                "Off leaves the game's own clutter radius (about 40 m: fewer than 200 grass renderers at a base against " +
                "some 2400 at 200 m). On applies only while SteadyFrame draws the grass on the GPU.");
            // Clamped to 20–400 m. The cost grows with area, so going from 100 m to 200 m draws
            // about four times as many patches.
            Distance = Bind(cfg, "Vegetation", "Distance", p.ClutterDistance,
                "How far grass and small props are drawn, in metres. Every 8 m patch is its own draw each frame, so the " +
                "cost grows with the area: at a large base (2560x1440, RTX 4070 SUPER, 12 threads) 200 m cost 3-4.7 ms " +
                "of main thread and about 1 ms of GPU more than the game's 40 m, and 1 ms main plus 0.5 ms GPU more than " +
                "100 m. With this on, the kinds that stop at 100 m of their own run to the radius too: at 200 m on open " +
                "Plains a further 1.6 ms a frame, or 0.3 ms with SteadyFrame drawing the grass on the GPU. Only while " +
                "SteadyFrame draws the grass on the GPU: without it the game's own radius stays, the cost being the main " +
                "thread's. Raise it while watching frame time.",
                20f, 400f);
            UseAmount = Bind(cfg, "Vegetation", "UseAmount", p.UseClutterAmount,
                "Off leaves the game's own density. On, the multiplier below applies — and unlike most of this mod it " +
                "costs CPU, not GPU.");
            // Clamped to 0.1–5; 1 keeps the game's density.
            Amount = Bind(cfg, "Vegetation", "Amount", p.ClutterAmount,
                "Grass and undergrowth density multiplier. 1 is vanilla.",
                0.1f, 5f);
        }
    }

    /// <summary>
    /// Reflection probe settings. Only the section switch and two feature switches combine with
    /// &amp;= in Compose.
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
            // Bound first in this section. Compose copies it as a plain value, so it isn't gated
            // by the section switch here.
            DisableEnvironmentReflections = Bind(cfg, "Reflections", "DisableEnvironmentReflections",
                p.DisableEnvironmentReflections,
                "Suppress environment reflection probes and the sky reflection fallback, and pause Valheim's " +
                "reflection refreshes. Does not disable direct-light specular highlights or SSR. " +
                "Yields to WeatherOverhaul when it owns reflection probes.");
            Enabled = Bind(cfg, "Reflections", "Enabled", true,
                "Environment reflection probes. This is the one large system the game never configures, so unlike " +
                "anisotropy or the light limit there is real headroom here.");
            UseResolution = Bind(cfg, "Reflections", "UseResolution", p.UseReflectionResolution,
                "Off leaves every probe at the resolution it was authored with.");
            // An int clamped to 16–2048. Only the bounds are enforced at binding. Doubling the
            // resolution quadruples the pixels in each cubemap face.
            Resolution = Bind(cfg, "Reflections", "Resolution", p.ReflectionResolution,
                "Cubemap resolution of reflection probes; powers of two only. A cubemap is six scene renders, so " +
                "cost grows with the square of this — it lands on the GPU, not the main thread.",
                16, 2048);
            // Clamped to 0.25–3 s. The same number sets both the refresh interval and the blend
            // time.
            RefreshSeconds = Bind(cfg, "Reflections", "RefreshSeconds", p.ReflectionRefreshSeconds,
                "How often the reflections are made again, in seconds, and how long they blend to the new one. The " +
                "game: every 3 s with a 3 s blend, so reflections trailed up to 6 s behind. Lower follows the scene " +
                "sooner and costs a few more busy frames (each refresh renders the scene six times, over several " +
                "frames).",
                0.25f, 3f);
            SmoothRefresh = Bind(cfg, "Reflections", "SmoothRefresh", p.ReflectionSmoothRefresh,
                "Fade each new reflection in over the refresh time. The game's own blend sweeps out from the player " +
                "and switches every spot it passes at once, so water and metal visibly jump at each refresh. A " +
                "fraction of a millisecond on the GPU while fading.");
            // From the preset, and able only to switch the forcing off in Compose, never on.
            ForceRealtimeProbes = Bind(cfg, "Reflections", "ForceRealtimeProbes", p.ForceRealtimeProbes,
                "Forces QualitySettings.realtimeReflectionProbes on. Valheim already has it on, so this changes " +
                "nothing there and exists as insurance against another mod or a quality preset turning it off — in " +
                "which case the probe resolution below would be spent on cubemaps that never refresh.");
        }
    }

    /// <summary>
    /// Normal map strength for every material; its switch is stored under a key that differs from
    /// the field's name.
    /// </summary>
    internal class MaterialsSection
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<float> NormalIntensity;

        public MaterialsSection(ConfigFile cfg, PresetValues p)
        {
            // The field is called Enabled, but the key in the file is Materials.NormalBoost, and
            // Compose gates NormalBoostEnabled with it.
            Enabled = Bind(cfg, "Materials", "NormalBoost", p.NormalBoostEnabled,
                "Strengthen normal maps across every material that has one — buildings, rocks, creatures, props, " +
                "foliage. The detail is already authored and already in memory: the log wall carries a 4096x4096 " +
                "normal map applied at intensity 1.0. This only reads it harder, so it costs no geometry and no draw " +
                "calls. It does change how every surface catches light, which makes it worth toggling when the " +
                "lighting itself looks wrong.");
            // A multiplier clamped to 0.1–4. A material authored at 0.5 with a multiplier of 2
            // ends up at 1.0.
            NormalIntensity = Bind(cfg, "Materials", "NormalIntensity", p.NormalIntensity,
                "Multiplier on each material's own normal intensity, not a flat replacement — a surface an artist " +
                "deliberately kept subtle stays subtle. 1 is vanilla. Past about 2 the lighting starts to look " +
                "embossed rather than carved.",
                0.1f, 4f);
        }
    }

    /// <summary>
    /// Water shader overrides, each with a Use flag. Leaving a flag off keeps the shader's own
    /// value.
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
            Enabled = Bind(cfg, "Water", "Enabled", true,
                "Turn up the parts of the game's own water shader that ship almost switched off. Nothing here is " +
                "invented: every value is a property Custom/Water declares, moved inside the range its author set.");

            UseTessellation = Bind(cfg, "Water", "UseTessellation", p.UseWaterTessellation,
                "Off leaves the shader's own tessellation (4 of a possible 32).");
            // Clamped to 1–32, and applied only while UseTessellation is on.
            Tessellation = Bind(cfg, "Water", "Tessellation", p.WaterTessellation,
                "Real geometry for waves instead of a flat plane shaded to look bumpy. This is the single biggest " +
                "change to how water reads, and it is paid in GPU time. Drop it if the shoreline starts costing frames.",
                1f, 32f);
            UseRefraction = Bind(cfg, "Water", "UseRefraction", p.UseWaterRefraction,
                "Off leaves the shader's own refraction, which is capped at 0.01 — close to none at all.");
            // Clamped to 0–2. Rung 3 of the ladder moves the old default of 0.3 to 0.2.
            RefractionScale = Bind(cfg, "Water", "RefractionScale", p.WaterRefractionScale,
                "How strongly the surface normal bends the view through it, before the cap below.",
                0f, 2f);
            // Clamped to 0–0.5, and shares UseRefraction with RefractionScale.
            RefractionMax = Bind(cfg, "Water", "RefractionMax", p.WaterRefractionMax,
                "Cap on that bend. Raise gently: past about 0.1 the bottom starts to wobble like jelly.",
                0f, 0.5f);
            UseNormalPower = Bind(cfg, "Water", "UseNormalPower", p.UseWaterNormalPower,
                "Off leaves the shader's own ripple strength (0.5 of 5).");
            NormalPower = Bind(cfg, "Water", "NormalPower", p.WaterNormalPower,
                "Strength of the fine ripple on the surface. With tessellation giving the waves real geometry, strong " +
                "normals on top read as noise rather than ripple.",
                0f, 5f);
            UseLodDistance = Bind(cfg, "Water", "UseLodDistance", p.UseWaterLodDistance,
                "Off leaves the shader's own LOD distance (120 m).");
            // Clamped to 50–350 m and applied only while UseLodDistance is on.
            LodDistance = Bind(cfg, "Water", "LodDistance", p.WaterLodDistance,
                "Metres from the camera where the waves hand over to the game's flat far sea; the far sea is set to " +
                "the same distance, so the two do not overlap (left at 120 m it covered the troughs and the crests " +
                "stood out as a dark band along the horizon). At most 350: the zones that carry the waves reach about " +
                "that far. Costs GPU time for the extra wave surface drawn.",
                50f, 350f);
            UseSmoothness = Bind(cfg, "Water", "UseSmoothness", p.UseWaterSmoothness,
                "Off leaves the shader's own smoothness (0.94).");
            // Clamped to 0–1 and applied only while UseSmoothness is on.
            Smoothness = Bind(cfg, "Water", "Smoothness", p.WaterSmoothness,
                "How mirror-like the surface is. The last stretch towards 1 is where a " +
                "reflection stops being a soft sheen and starts showing the shoreline back. Costs nothing, but works " +
                "with reflection probe resolution: a sharp mirror of a blurry cubemap is still blurry.",
                0f, 1f);
            UseMetallic = Bind(cfg, "Water", "UseMetallic", p.UseWaterMetallic,
                "Off leaves the shader's own value (0).");
            // Clamped to 0–1 and applied only while UseMetallic is on.
            Metallic = Bind(cfg, "Water", "Metallic", p.WaterMetallic,
                "Metallic tints reflections with the surface colour, and at 0.8 that reads as a real body of water rather " +
                "than a sheet of glass — chosen by eye, against the initial assumption that it should be left alone.",
                0f, 1f);
        }
    }

    /// <summary>
    /// Screen-space contact shadows. The ladder's rungs 3 and 4 compare Length, Strength and
    /// Thickness against their older defaults.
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
            Enabled = Bind(cfg, "ContactShadows", "Enabled", true,
                "Short sun shadows the shadow map is too coarse for: stones on the ground, plank edges, the foot " +
                "of a post, grass at its roots. Traced on screen and written into the game's own sun shadows, so " +
                "only direct sunlight is darkened. A shader of the mod's own. Needs the game's shadows on.");
            // Clamped to 0.05–2 m. Rung 4 moves the old 0.35 to 0.15.
            Length = Bind(cfg, "ContactShadows", "Length", p.ContactShadowLength,
                "Metres each pixel looks towards the sun. Longer catches bigger things but starts drawing shadows " +
                "the depth buffer can only guess.", 0.05f, 2f);
            // Clamped to 5–300 m; the shadows have faded out completely at this distance.
            Distance = Bind(cfg, "ContactShadows", "Distance", p.ContactShadowDistance,
                "Metres from the camera where they have faded out.",
                5f, 300f);
            // Clamped to 0–1. Through the ladder, the old 0.8 ends at 0.3 by way of 0.2.
            Strength = Bind(cfg, "ContactShadows", "Strength", p.ContactShadowStrength,
                "1 is a full shadow; lower lets some sunlight through.", 0f, 1f);
            // Clamped to 0.02–2 m. Rung 4 moves the old 0.1 to 0.2.
            Thickness = Bind(cfg, "ContactShadows", "Thickness", p.ContactShadowThickness,
                "How deep, in metres, a surface on screen is assumed to be. The screen has no depth behind what " +
                "it shows: too thick and a post shadows the ground well behind it, too thin and solid things let " +
                "the light through.", 0.02f, 2f);
        }
    }

    /// <summary>
    /// Sea-floor caustics; every value is copied straight into the composed look.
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
                "Rippling light on the sea floor and on whatever stands in shallow water, as the waves focus the " +
                "sun. Follows the game's sunlight and its shadows (docks, hulls, trees). Works with any water.");
            // Clamped to 0–1.5. At 0.6 the cells between the lines keep 40% of the sunlight, as 1
            // − 0.6 = 0.4.
            Strength = Bind(cfg, "Caustics", "Strength", p.CausticsStrength,
                "How much of the sunlight on the floor the ripples gather into lines (taken from between them: the " +
                "floor gets as much light on average). 1 is the full computed pattern, with nearly dark cells; 0.6 " +
                "leaves the cells 40% of the sunlight, as the scattering of real water does.", 0f, 1.5f);
            // Clamped to 1–16 m. At 8 m the light cells measure between 0.4 and 0.8 m, a twentieth
            // to a tenth of the repeat.
            Size = Bind(cfg, "Caustics", "Size", p.CausticsSize,
                "Metres the ripples repeat over; the light's cells are a tenth to a twentieth of it. Larger ripples " +
                "also gather the light deeper down.", 1f, 16f);
            // Clamped to 0–4; 0 freezes the ripples.
            Speed = Bind(cfg, "Caustics", "Speed", p.CausticsSpeed,
                "How fast the ripples move, 1 being as fast as real water waves of their size. 0 freezes them.", 0f, 4f);
            // Clamped to 1–20 m below the surface.
            MaxDepth = Bind(cfg, "Caustics", "MaxDepth", p.CausticsMaxDepth,
                "Metres under the surface where the light has faded out.", 1f, 20f);
            // Clamped to 0–3; 0 keeps the bright lines white.
            ColourSplit = Bind(cfg, "Caustics", "ColourSplit", p.CausticsColourSplit,
                "Rainbow fringes along the bright lines, wider the deeper the light has gone. 0 keeps them white.", 0f, 3f);
        }
    }

    /// <summary>
    /// The switch defaults to a literal false, so cloud shadows stay off until the player turns
    /// them on.
    /// </summary>
    internal class CloudShadowsSection
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<float> Strength;

        public CloudShadowsSection(ConfigFile cfg, PresetValues p)
        {
            Enabled = Bind(cfg, "CloudShadows", "Enabled", false,
                "The game's clouds cast moving shadows on the land, where they are on the sky. They fade out in rain, " +
                "when the sky is one grey deck. They reach as far as the game's sun shadows (about 300 m) and need " +
                "them on. Stands down while WeatherOverhaul draws the clouds (it casts its own clouds' shadows).");
            // Clamped to 0–1; at 1 no sunlight remains under a thick cloud.
            Strength = Bind(cfg, "CloudShadows", "Strength", p.CloudShadowStrength,
                "How much sunlight a thick cloud takes away. 1 leaves none under it.", 0f, 1f);
        }
    }

    /// <summary>
    /// Bounce lighting. The switch defaults to a literal false, and through the &amp;= in Compose
    /// the preset can't turn it on by itself.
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
            Enabled = Bind(cfg, "IndirectLight", "Enabled", false,
                "Light bouncing between surfaces on screen: firelight off the walls onto the floor, sunlit ground " +
                "lighting the underside of a roof, colour from grass on the trees beside it. The game lights " +
                "everything with direct light plus one flat sky colour. Screen space: what is off screen or hidden " +
                "does not bounce. The most expensive of " +
                "the screen-space effects; a shader of the mod's own, off until switched on.");
            // Clamped to 0–3; 1 is one physically scaled bounce.
            Intensity = Bind(cfg, "IndirectLight", "Intensity", p.IndirectIntensity,
                "1 is one physically scaled bounce. Above it reads stronger than real light would.", 0f, 3f);
            // Clamped to 0.5–10 m.
            Radius = Bind(cfg, "IndirectLight", "Radius", p.IndirectRadius,
                "Metres light is gathered from. Wider reaches across rooms at the same cost, but gathers coarser.",
                0.5f, 10f);
            // Clamped to 0.05–3 m.
            Thickness = Bind(cfg, "IndirectLight", "Thickness", p.IndirectThickness,
                "How deep, in metres, a surface on screen is assumed to be. Thin things (grass, posts, branches) " +
                "hide only what lies this close behind them.",
                0.05f, 3f);
            // An int clamped to 1–4 directions per pixel. The cost scales with it, so 4 costs
            // about four times as much as 1.
            Quality = Bind(cfg, "IndirectLight", "Quality", p.IndirectQuality,
                "Directions sampled per pixel. More is smoother and costs proportionally more.", 1, 4);
        }
    }

    /// <summary>
    /// Particle lighting overrides. Three of the four values are multipliers on each effect's own
    /// setting; the light-normal factor is set outright.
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
            Enabled = Bind(cfg, "Particles", "Enabled", true,
                "Improve how smoke, mist and other particles are lit. Found by scanning shaders for values parked at " +
                "the bottom of their own range: smoke ships with translucency at 0.19 out of 1.0.");
            UseTranslucency = Bind(cfg, "Particles", "UseTranslucency", p.UseParticleTranslucency,
                "Off leaves each effect's own translucency and wrapped diffuse.");
            // A multiplier clamped to 0–5. Smoke shipped at 0.19 becomes 0.38 at a multiplier of
            // 2.
            Translucency = Bind(cfg, "Particles", "Translucency", p.ParticleTranslucency,
                "Multiplier on how much light passes through a particle. This is what makes smoke above a hearth glow " +
                "from the fire inside it instead of hanging there as a grey blob. A multiplier, not a fixed value, " +
                "so effects authored subtle stay subtle. 1 is vanilla.", 0f, 5f);
            UseSoftness = Bind(cfg, "Particles", "UseSoftness", p.UseParticleSoftness,
                "Off leaves each effect's own soft-particle factor.");
            // A multiplier clamped to 0–3.
            Softness = Bind(cfg, "Particles", "Softness", p.ParticleSoftness,
                "Multiplier on the soft-particle factor, which fades a particle where it intersects solid geometry. " +
                "Vanilla smoke cuts a hard line into the ground; the shader allows up to 3.", 0f, 3f);
            UseTessellation = Bind(cfg, "Particles", "UseTessellation", p.UseParticleTessellation,
                "Off leaves the tessellated mist shader alone.");
            // Clamped to 1–13, matching the range the mist shader declares.
            Tessellation = Bind(cfg, "Particles", "Tessellation", p.ParticleTessellation,
                "Subdivisions for the tessellated mist shader used by Mistlands fog. The shader declares 1..13 and ships at 3.", 1f, 13f);
            UseLightNormal = Bind(cfg, "Particles", "UseLightNormal", p.UseParticleLightNormal,
                "Off leaves the shader's own value, which for snow and rain is exactly 0.");
            // The field is LightNormal, but the key in the file is LightNormalFactor. Clamped to
            // 0–1 and written as an absolute value, not a multiplier.
            LightNormal = Bind(cfg, "Particles", "LightNormalFactor", p.ParticleLightNormal,
                "How much a particle's facing affects how it is lit. Snow and rain ship at 0 — a flake is lit " +
                "identically whichever way it is turned, which is why falling snow reads as flat white specks. At " +
                "0.5 flakes facing a fire or the moon catch the light and those turned away stay dark. Set rather " +
                "than multiplied, because vanilla is zero and scaling zero changes nothing.", 0f, 1f);
        }
    }
}
