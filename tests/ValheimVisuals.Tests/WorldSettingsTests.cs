/*
 * Tests that the plugin's world settings take effect and can be undone, using a disposable Game
 * fixture. Each test builds the fixture, optionally from a config text, and calls Load. It then
 * checks Unity quality settings and game components, sometimes after the game writes its own
 * values or after frames pass through Frames. Finally it turns an entry off with Set and checks
 * which values come back. Several tests read private fields by reflection to see state the plugin
 * keeps.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using Xunit;

namespace ValheimVisuals.Tests
{
    /// <summary>The settings the plugin writes into the game's world: quality, textures, terrain, scaling, LOD, DoF, clutter, materials.</summary>
    public class WorldSettingsTests
    {
        /// <summary>A config file already at this build's defaults, with these entries.</summary>
        private static string Config(string entries) => "[General]\nDefaultsVersion = 5\n" + entries;

        /// <summary>
        /// Builds a material whose shader is constructed with the _BumpMap and _BumpScale property
        /// names, with the given normal map and a scale of 1, so the normal-boost tests can vary
        /// shader name, map and properties one at a time.
        /// </summary>
        private static Material Bumped(string shader, Texture normalMap)
        {
            var material = new Material(new Shader(shader, "_BumpMap", "_BumpScale"));
            material.SetTexture("_BumpMap", normalMap);
            material.SetFloat("_BumpScale", 1f);
            return material;
        }

        [Fact]
        public void Shadows_AppliedAndTakenAgainAfterTheGameWritesQualitySettings()
        {
            using var game = new Game();
            // The player's own value of 2 cascades is set before Load, so the disabled check below
            // can show that the game's later write of 4 is what survives, not this one.
            QualitySettings.shadowCascades = 2;
            game.Load();
            Assert.Equal((300f, 4, new Vector3(0.04f, 0.12f, 0.32f)), (QualitySettings.shadowDistance, QualitySettings.shadowCascades, QualitySettings.shadowCascade4Split));
            Assert.Equal((ShadowResolution.VeryHigh, ShadowProjection.StableFit, 2f, 4), (QualitySettings.shadowResolution,
                QualitySettings.shadowProjection, QualitySettings.shadowNearPlaneOffset, QualitySettings.pixelLightCount));

            // The game's own ApplyQualitySettings overwrites the plugin's values at once (distance
            // 150). Only after Frames does the plugin take them back to 300 and VeryHigh.
            new GameObject("Settings").AddComponent<GraphicsSettingsManager>().ApplyQualitySettings();
            Assert.Equal(150f, QualitySettings.shadowDistance);
            game.Frames();
            Assert.Equal((300f, ShadowResolution.VeryHigh), (QualitySettings.shadowDistance, QualitySettings.shadowResolution));

            // Off: what the game wrote stands, including the 4 cascades it wrote over the player's 2.
            game.Set("Shadows", "Enabled", false);
            // The split 0.067, 0.2, 0.467 and near-plane offset 3 with High resolution are what
            // the game's ApplyQualitySettings wrote, not the values from before Load.
            Assert.Equal((150f, 4, new Vector3(0.067f, 0.2f, 0.467f)), (QualitySettings.shadowDistance, QualitySettings.shadowCascades, QualitySettings.shadowCascade4Split));
            Assert.Equal((ShadowResolution.High, 3f), (QualitySettings.shadowResolution, QualitySettings.shadowNearPlaneOffset));
        }

        [Fact]
        public void Surfaces_ForceFilteringWithLimitsAndReleaseThem()
        {
            using var game = new Game(Config("[Surfaces]\nAnisoLimit = 8\nMipmapLimit = 2\n")).Load();
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            // AnisoLimit = 8 sets both the minimum and the maximum limit to 8.
            Assert.Equal((8, 8), Texture.anisotropicFilteringLimits);
            Assert.Equal((2, 4096f), (QualitySettings.globalTextureMipmapLimit, QualitySettings.streamingMipmapsMemoryBudget));

            game.Set("Surfaces", "Enabled", false);
            Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);
            // Turning the entry off sets both limits to -1 and the mipmap limit and streaming
            // budget back to 0 and 512.
            Assert.Equal((-1, -1), Texture.anisotropicFilteringLimits);
            Assert.Equal((0, 512f), (QualitySettings.globalTextureMipmapLimit, QualitySettings.streamingMipmapsMemoryBudget));
        }

        [Fact]
        public void SnowSpeckle_LiftsTerrainColoursAndGivesEveryByteBack()
        {
            using var game = new Game();
            // Index i puts every byte value 0..255 in the red channel and different patterns in
            // the others, so the round trip below checks every byte in each channel.
            Color32[] colours = Enumerable.Range(0, 256).Select(i => new Color32((byte)i, (byte)(255 - i), (byte)(i * 7), (byte)(i ^ 0x5A))).ToArray();
            game.Terrain.m_cornerColors = colours;
            // A Heightmap whose material uses an unrelated shader shows that only terrain meshes
            // get the wider colour format.
            var piece = new GameObject("Not terrain").AddComponent<Heightmap>();
            piece.m_material = new Material(new Shader("Custom/Piece"));
            game.Load();
            Mesh MeshOf(Heightmap h) => h.GetComponent<MeshFilter>().sharedMesh;
            // Terrain colours move to Float32 so a channel can go above 1.0. The piece keeps
            // UNorm8, where 1.0 is the ceiling.
            Assert.Equal(VertexAttributeFormat.Float32, MeshOf(game.Terrain).GetVertexAttributeFormat(VertexAttribute.Color));
            Assert.Equal(VertexAttributeFormat.UNorm8, MeshOf(piece).GetVertexAttributeFormat(VertexAttribute.Color));

            game.Terrain.RebuildRenderMesh();
            var lifted = new List<Color>();
            MeshOf(game.Terrain).GetColors(lifted);
            // Red byte 255 reads 1.0 as a byte, but the lifted value is 1.0001, compared to six
            // decimals.
            Assert.Equal(1.0001, lifted[255].r, 6);

            game.Set("Surfaces", "FixSnowSpeckle", false);
            var back = new List<Color32>();
            MeshOf(game.Terrain).GetColors(back);
            Assert.Equal(VertexAttributeFormat.UNorm8, MeshOf(game.Terrain).GetVertexAttributeFormat(VertexAttribute.Color));
            // With the fix off the mesh is UNorm8 again and all 256 Color32 values match the
            // originals exactly.
            Assert.Equal(colours, back);
        }

        [Fact]
        public void RenderScaling_DrivesTheUpscalerThroughTheGamesHooks()
        {
            (UpscaledFrameBuffer.m_autoTargetResolution, UpscaledFrameBuffer.m_targetResolutionVertical) = (true, 1080);
            UpscaledFrameBuffer.m_upscalingAlgorithm = UpscalingAlgorithm.Retro;
            // RenderScale = 50 halves the screen height. At 1080 rows this gives 540, and the
            // Bicubic filter replaces Retro with Bilinear on the game's side.
            using var game = new Game(Config("[Rendering]\nUseRenderScale = true\nRenderScale = 50\nFilter = Bicubic\n"));
            RawImage Scaler(Texture shown)
            {
                var image = new GameObject("Scaler", typeof(RawImage)).GetComponent<RawImage>();
                (image.texture, image.material) = (shown, new Material(new Shader("UI/Default")));
                image.gameObject.AddComponent<FrameBufferScaler>();
                return image;
            }
            // This scaler exists before Load and so is switched at Load. Its own material is kept
            // in firstOwn for the final restore check.
            RawImage first = Scaler(new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default));
            Material firstOwn = first.material;
            game.Load();
            Assert.Equal((false, 540u, UpscalingAlgorithm.Bilinear), (UpscaledFrameBuffer.m_autoTargetResolution,
                UpscaledFrameBuffer.m_targetResolutionVertical, UpscaledFrameBuffer.m_upscalingAlgorithm));
            Assert.Equal("ValheimVisuals Bicubic", first.material.name);

            // At 1440 rows the game's render-scale update gives 50% of 1440, which is 720.
            Screen.height = 1440;
            new GameObject("Buffer").AddComponent<UpscaledFrameBuffer>().UpdateCurrentRenderScale();
            Assert.Equal(720u, UpscaledFrameBuffer.m_targetResolutionVertical);

            RawImage later = Scaler(null);
            Material laterOwn = later.material;
            // A scaler created after Load gets the Bicubic material when its buffer is created,
            // and gets its own material back when the buffer is destroyed.
            later.GetComponent<FrameBufferScaler>().OnBufferCreated(new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default));
            Assert.Equal("ValheimVisuals Bicubic", later.material.name);
            later.GetComponent<FrameBufferScaler>().OnBufferDestroyed();
            Assert.Same(laterOwn, later.material);

            var settings = new GameObject("Settings").AddComponent<GraphicsSettingsManager>();
            (settings.m_autoTargetResolution, settings.m_targetResolutionVertical) = (true, 900);
            // The game's target-resolution write (auto, 900) is visible at once. The plugin only
            // takes it back to fixed 720 after Frames.
            settings.ApplyTargetResolutionSetting();
            Assert.Equal((true, 900u), (UpscaledFrameBuffer.m_autoTargetResolution, UpscaledFrameBuffer.m_targetResolutionVertical));
            game.Frames();
            Assert.Equal((false, 720u), (UpscaledFrameBuffer.m_autoTargetResolution, UpscaledFrameBuffer.m_targetResolutionVertical));

            game.Set("Rendering", "Enabled", false);
            // When turned off, the values restored are the ones the game last wrote (auto, 900),
            // not the 1080 from before Load, together with the original Retro algorithm.
            Assert.Equal((true, 900u, UpscalingAlgorithm.Retro), (UpscaledFrameBuffer.m_autoTargetResolution,
                UpscaledFrameBuffer.m_targetResolutionVertical, UpscaledFrameBuffer.m_upscalingAlgorithm));
            Assert.Same(firstOwn, first.material);
        }

        /// <summary>
        /// NaN, infinity and 100% all give uint.MaxValue, meaning native height. 1081 × 50% = 540.5
        /// floors to 540. 1080 × 10% = 108 is raised to a quarter, 270. 20 × 25% = 5 is raised to
        /// eight rows.
        /// </summary>
        [Theory]
        [InlineData(1080, float.NaN, uint.MaxValue)]
        [InlineData(1080, float.PositiveInfinity, uint.MaxValue)]
        [InlineData(1080, 100f, uint.MaxValue)]
        [InlineData(1081, 50f, 540u)]
        [InlineData(1080, 10f, 270u)]
        [InlineData(20, 25f, 8u)]
        public void ScaleMath_NativeAboveRangeFlooredAtAQuarterAndEightRows(int screen, float percent, uint height)
        {
            Assert.Equal(height, ScaleMath.TargetHeight(screen, percent));
        }

        [Fact]
        public void Lod_BiasAndTreeSizesIncludingLaterTreesAndDeadOnesDropped()
        {
            using var game = new Game(Config("[Rendering]\nUseLodBias = true\nLodBias = 3\nUseTreeLod = true\nTreeLodMultiplier = 2\n")).Load();
            // Tree size 20 is its base 10 times multiplier 2. The same base gives 30 at multiplier
            // 3.
            Assert.Equal((3f, 20f), (QualitySettings.lodBias, game.Tree.size));

            var oak = new GameObject("Oak", typeof(LODGroup)).GetComponent<LODGroup>();
            oak.size = 5f;
            // Adding TreeBase to an LODGroup created after Load still scales it, from 5 to 10.
            oak.gameObject.AddComponent<TreeBase>();
            Assert.Equal(10f, oak.size);
            game.Set("Rendering", "TreeLodMultiplier", 3f);
            Assert.Equal((30f, 15f), (game.Tree.size, oak.size));

            Object.Destroy(game.Tree.gameObject);
            game.Frames(1, 5f);
            // Trees is a private static dictionary in LodTuning. After the tree is destroyed and a
            // frame passes, only the oak remains as a key.
            var trees = (IDictionary)typeof(LodTuning).GetField("Trees", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(new object[] { oak }, trees.Keys.Cast<object>());

            game.Set("Rendering", "Enabled", false);
            // Turning the entry off gives back lod bias 1.5 and the oak's own size 5.
            Assert.Equal((1.5f, 5f), (QualitySettings.lodBias, oak.size));
        }

        [Fact]
        public void DepthOfField_AppliedAndTheGamesBackWhenForcedOrOff()
        {
            using var game = new Game().Load();
            DepthOfField dof = game.Dof;
            Assert.Equal((1.1f, 0.97f, 0.68f, true, DepthOfField.BlurSampleCount.High),
                (dof.maxBlurSize, dof.focalSize, dof.aperture, dof.highResolution, dof.blurSampleCount));

            // While the game forces depth of field, its own values (2, 0, 0, low resolution, Low
            // samples) stand. The plugin's values return a frame after the force ends.
            game.Effects.m_forceDof = true;
            game.Frames(1, 5f);
            Assert.Equal((2f, 0f, 0f, false, DepthOfField.BlurSampleCount.Low),
                (dof.maxBlurSize, dof.focalSize, dof.aperture, dof.highResolution, dof.blurSampleCount));
            game.Effects.m_forceDof = false;
            game.Frames(1, 5f);
            Assert.Equal(1.1f, dof.maxBlurSize);

            game.Set("DoF", "Enabled", false);
            Assert.Equal(2f, dof.maxBlurSize);
        }

        [Fact]
        public void Vegetation_DistanceAndAmountWithARebuild()
        {
            // Amount = 2 sets the amount scale along with a clutter distance of 200. The private
            // m_forceRebuild flag is checked by reflection to prove a rebuild was requested.
            using var game = new Game(Config("[Vegetation]\nUseAmount = true\nAmount = 2\n")).Load();
            ClutterSystem clutter = ClutterSystem.instance;
            Assert.Equal((200f, 2f), (clutter.m_distance, clutter.m_amountScale));
            Assert.True((bool)typeof(ClutterSystem).GetField("m_forceRebuild", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(clutter));

            game.Set("Vegetation", "Enabled", false);
            Assert.Equal((40f, 1f), (clutter.m_distance, clutter.m_amountScale));
        }

        [Fact]
        public void Vegetation_RestoresOnlyWhatItTookAsCapturedWhenTaken()
        {
            using var game = new Game().Load();
            ClutterSystem clutter = ClutterSystem.instance;
            (clutter.m_distance, clutter.m_amountScale) = (60f, 3f);

            game.Set("Vegetation", "Enabled", false);
            // Distance returns to the 40 captured when it was taken. The amount of 3 stays,
            // because the default config did not take the amount.
            Assert.Equal((40f, 3f), (clutter.m_distance, clutter.m_amountScale));
        }

        [Fact]
        public void NormalBoost_ScalesTheOriginalAndPutsItBack()
        {
            using var game = new Game().Load();
            game.Frames(1, 20f);
            // With default settings the rock's bump scale of 1 becomes 1.4 after a frame.
            Assert.Equal(1.4f, game.Rock.GetFloat("_BumpScale"));

            game.Set("Materials", "NormalIntensity", 2f);
            // NormalIntensity 2 scales the original 1 to 2, not the boosted 1.4.
            Assert.Equal(2f, game.Rock.GetFloat("_BumpScale"));
            game.Set("Materials", "NormalBoost", false);
            Assert.Equal(1f, game.Rock.GetFloat("_BumpScale"));
        }

        [Fact]
        public void NormalBoost_RejectsUnfitMaterialsUntilTheyChange()
        {
            using var game = new Game().Load();
            Texture normalMap = game.Rock.GetTexture("_BumpMap");
            Material unmapped = Bumped("Custom/StaticRock", null);
            Material foreign = Bumped("Custom/OtherMod", normalMap);
            var leverless = new Material(new Shader("Standard"));
            leverless.SetFloat("_BumpScale", 1f);
            game.Frames(1, 20f);
            // A material with no normal map, one whose shader is another name, and one whose
            // shader lacks the bump properties all stay at 1.
            Assert.Equal(new[] { 1.4f, 1f, 1f, 1f }, new[] { game.Rock, unmapped, foreign, leverless }.Select(m => m.GetFloat("_BumpScale")));

            unmapped.SetTexture("_BumpMap", normalMap);
            leverless.shader = new Shader("Standard", "_BumpMap", "_BumpScale");
            leverless.SetTexture("_BumpMap", normalMap);
            // Once the first two gain a map and bump properties they are boosted. The rock, moved
            // onto the other shader, goes back to 1.
            game.Rock.shader = foreign.shader;
            game.Frames(1, 20f);
            Assert.Equal(new[] { 1f, 1.4f, 1.4f }, new[] { game.Rock, unmapped, leverless }.Select(m => m.GetFloat("_BumpScale")));
        }

        [Fact]
        public void Particles_ScaledAndOriginalsBack()
        {
            using var game = new Game(Config("[Particles]\nTranslucency = 1.5\nSoftness = 2\n")).Load();
            game.Frames(1, 20f);
            string[] levels = { "_Translucency", "_InvFade", "_Tess", "_LightNormalFactor" };
            // Translucency 1.5 takes 0.5 to 0.75, and Softness 2 takes _InvFade from 1 to 2. _Tess
            // and _LightNormalFactor move from 2 and 0.2 to 3 and 0.5.
            Assert.Equal(new[] { 0.75f, 2f, 3f, 0.5f }, levels.Select(game.Smoke.GetFloat));

            game.Set("Particles", "Enabled", false);
            Assert.Equal(new[] { 0.5f, 1f, 2f, 0.2f }, levels.Select(game.Smoke.GetFloat));
        }
    }
}
