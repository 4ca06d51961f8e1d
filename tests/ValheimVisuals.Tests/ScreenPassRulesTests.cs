/*
 * Covers when the plugin's screen passes attach and the pure helpers behind them. Command buffers
 * attach only to a deferred main camera while the environment has a sun light and a ZoneSystem.
 * They are removed, and the depth texture mode is reset, as soon as any of these goes away. An
 * unsupported shader drops only its own pass and logs one warning. The remaining tests call the
 * static builders directly: the cloud-dome height profile, the compute dispatch split around a
 * projected light, the caustic ripple set and slope mapping, and the water level and zone-depth
 * texture read from WaterVolume instances.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class ScreenPassRulesTests
    {
        /// <summary>
        /// Every buffer the plugin could have added: those at all camera events, plus those at the
        /// sun's after-screenspace-mask event where the shadow passes go.
        /// </summary>
        private static CommandBuffer[] Attached(Camera camera, Light sun) =>
            Enum.GetValues<CameraEvent>().SelectMany(camera.GetCommandBuffers).Concat(sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask)).ToArray();

        [Theory]
        [InlineData("forward")]
        [InlineData("no sun")]
        [InlineData("no zones")]
        public void ScreenPasses_AttachOnlyToADeferredMainCameraWithSunAndZones(string change)
        {
            using var game = new Game().Load();
            Assert.NotEmpty(Attached(game.Camera, game.Sun));
            // Attaching asks the camera for a depth texture; removing the passes must set the mode
            // back to None.
            Assert.Equal(DepthTextureMode.Depth, game.Camera.depthTextureMode);

            if (change == "forward") game.Camera.renderingPath = RenderingPath.Forward;
            else if (change == "no sun") game.Env.m_dirLight = null;
            else UnityEngine.Object.Destroy(game.Env.GetComponent<ZoneSystem>());
            game.Frames();
            Assert.Empty(Attached(game.Camera, game.Sun));
            Assert.Equal(DepthTextureMode.None, game.Camera.depthTextureMode);

            if (change == "forward") game.Camera.renderingPath = RenderingPath.DeferredShading;
            else if (change == "no sun") game.Env.m_dirLight = game.Sun;
            else game.Env.gameObject.AddComponent<ZoneSystem>();
            game.Frames();
            Assert.NotEmpty(Attached(game.Camera, game.Sun));

            // A second deferred camera rendering on its own gets no buffers, so only the main
            // camera is used.
            var other = new GameObject("Minimap").AddComponent<Camera>();
            other.renderingPath = RenderingPath.DeferredShading;
            other.Render();
            Assert.Empty(Enum.GetValues<CameraEvent>().SelectMany(other.GetCommandBuffers));
        }

        [Theory]
        [InlineData("CasSharpen.shader", "contrast-adaptive sharpen", "[sharpen] shader unavailable")]
        [InlineData("ContactShadows.shader", "contact shadows", "[contact shadows] shader unavailable")]
        [InlineData("CloudShadows.shader", "cloud shadows", "[cloud shadows] shader unavailable")]
        [InlineData("Caustics.shader", "caustics", "[caustics] shader unavailable")]
        [InlineData("Gtao.shader", "gtao", "[gtao] shader unavailable")]
        [InlineData("IndirectLight.shader", "indirect light", "[indirect light] shader unavailable")]
        public void ScreenPasses_AnUnsupportedShaderLeavesThatPassOffWithOneWarning(string asset, string pass, string warning)
        {
            // CasSharpen, cloud shadows and indirect light are switched on so that all six passes
            // would attach if supported; each case makes one shader unsupported.
            using var game = new Game("[General]\nDefaultsVersion = 5\n[PostFx]\nCasSharpen = true\n"
                                      + "[CloudShadows]\nEnabled = true\n[IndirectLight]\nEnabled = true\n");
            ShaderBundle.Load<Shader>("Assets/Shaders/" + asset).isSupported = false;
            game.Load();
            // Toggling General off and on rebuilds the passes, and 60 frames give repeated chances
            // to warn, so the single-match check proves the warning is not repeated.
            game.Set("General", "Enabled", false);
            game.Set("General", "Enabled", true);
            game.Frames(60);

            var attached = Attached(game.Camera, game.Sun);
            // Five distinct buffer names remain: the six passes minus the one whose shader is
            // unsupported.
            Assert.Equal(5, attached.Select(b => b.name).Distinct().Count());
            Assert.DoesNotContain(attached, b => b.name == "ValheimVisuals " + pass);
            Assert.Single(Regex.Matches(game.Log, Regex.Escape(warning)));
        }

        [Fact]
        public void DomeProfile_AveragesBinsFillsEmptyOnesAndFlattensADegenerateDome()
        {
            var profile = new float[5];
            // The horizontal distances are 2, 2 and 4, so the radius is 4. The two vertices at
            // half radius share bin 2, which averages heights 3 and 5 to 4, and the rim vertex
            // gives 1 in bin 4. Bins 0 and 1 copy the 4, and bin 3 takes 2.5, midway between its
            // neighbours.
            float radius = DomeProfile.Build(new[] { new Vector3(2f, 3f, 0f), new Vector3(0f, 5f, 2f), new Vector3(0f, 1f, -4f) }, profile);
            Assert.Equal(4f, radius);
            Assert.Equal(new[] { 4f, 4f, 4f, 2.5f, 1f }, profile);

            // A single vertex on the axis has horizontal radius zero, so Build returns 1 and
            // leaves every bin at 0.
            Assert.Equal(1f, DomeProfile.Build(new[] { new Vector3(0f, 7f, 0f) }, profile));
            Assert.Equal(new float[5], profile);
        }

        [Fact]
        public void ScreenShadowDispatch_SplitsTheScreenAroundTheLight()
        {
            // Build fills list with up to eight dispatches and returns the count; light receives
            // the light's pixel position, depth and w.
            var list = new ScreenShadowDispatch.Dispatch[8];
            var light = new float[4];

            // Centred: four quadrants of 160 groups, the two off the diagonal split in two.
            Assert.Equal(6, ScreenShadowDispatch.Build(new[] { 0f, 0f, 0.5f, 1f }, 1920, 1080, false, list, light));
            // Clip-space (0, 0) maps to the screen centre, 960 by 540, for 1920 by 1080.
            Assert.Equal(new[] { 960f, 540f, 0.5f, 1f }, light);
            // The first dispatch runs left from the centre: -1024 is 16 steps of 64, matching its
            // Y of 16.
            Assert.Equal((64, 16, 10, -1024, 0), (list[0].X, list[0].Y, list[0].Z, list[0].OffsetX, list[0].OffsetY));
            Assert.Equal(640, list.Take(6).Sum(d => d.Y * d.Z));
            // Every dispatch is 64 wide, and its offsets lie on the 64-pixel grid.
            Assert.All(list.Take(6), d => Assert.Equal((64, 0, 0), (d.X, d.OffsetX % 64, d.OffsetY % 64)));

            // Off screen to the right: only waves running left from the light.
            int count = ScreenShadowDispatch.Build(new[] { 3f, 0f, 0.5f, 1f }, 1920, 1080, false, list, light);
            Assert.Equal(2, count);
            // For each wave, the offset plus 64 times Y stays at or below zero, so every wave lies
            // left of the light's column.
            Assert.All(list.Take(count), d => Assert.True(d.OffsetX + 64 * d.Y <= 0));

            // Behind the camera: x and y flip with w, the depth is expanded, the sign is kept.
            Assert.True(ScreenShadowDispatch.Build(new[] { 0.2f, 0f, 0.5f, -1f }, 1920, 1080, true, list, light) > 0);
            // x is divided by w of -1, so 0.2 becomes -0.2 and gives 960 × 0.8 = 768; with the
            // flag true, depth 0.5 comes out as 0.25, and w keeps -1.
            Assert.Equal(new[] { 768f, 540f, 0.25f, -1f }, light);
        }

        [Fact]
        public void Caustics_RippleSetSlopesAndVisibility()
        {
            var waves = new Vector4[24];
            Caustics.MakeRipples(waves);
            var again = new Vector4[24];
            Caustics.MakeRipples(again);
            // Two calls fill identical arrays, so the ripple set is the same on every run.
            Assert.Equal(waves, again);
            for (int i = 0; i < waves.Length; i++)
            {
                float r = Mathf.Sqrt(waves[i].x * waves[i].x + waves[i].y * waves[i].y);
                // Each wave has integer x and y and a length from 2 to 14; z times the length
                // squared lies in 0.6 to 1, and w is a phase in 0 to 2π.
                Assert.True(waves[i].x == MathF.Round(waves[i].x) && waves[i].y == MathF.Round(waves[i].y) && r >= 2f && r <= 14f);
                Assert.InRange(waves[i].z * r * r, 0.6f, 1f);
                Assert.InRange(waves[i].w, 0f, 2f * MathF.PI);
                for (int j = 0; j < i; j++)
                    Assert.False(waves[j].x == waves[i].x && waves[j].y == waves[i].y || waves[j].x == -waves[i].x && waves[j].y == -waves[i].y);
            }

            // One wave (3, 4) of length 5 and amplitude 0.04 gives 0.04 × 2π × 5 / √2; adding a
            // second equal wave multiplies the slope by √2.
            Assert.Equal(0.04f * 2f * MathF.PI * 5f / Mathf.Sqrt(2f), Caustics.BaseSlope(new[] { new Vector4(3f, 4f, 0.04f, 1f) }), 5);
            Assert.Equal(Mathf.Sqrt(2f) * 0.04f * 2f * MathF.PI * 5f / Mathf.Sqrt(2f),
                Caustics.BaseSlope(new[] { new Vector4(3f, 4f, 0.04f, 1f), new Vector4(0f, -5f, 0.04f, 2f) }), 5);

            // SlopeFor clamps its input to 0 to 1 and maps it linearly from 0.04 to 0.09, so 0.5
            // gives 0.065.
            Assert.Equal(new[] { 0.04f, 0.04f, 0.065f, 0.09f, 0.09f }, new[] { -1f, 0f, 0.5f, 1f, 2f }.Select(Caustics.SlopeFor), new FloatClose());
            // Visibility gives 0 at black, 0.5 at white × 1.25 and 1 at white × 4.
            Assert.Equal(new[] { 0f, 0.5f, 1f }, new[] { Color.black, Color.white * 1.25f, Color.white * 4f }.Select(Caustics.Visibility), new FloatClose());
        }

        [Fact]
        public void GameWaterSurface_LevelOfTheNearestGlobalWindVolume()
        {
            using var game = new Game();
            var origin = WaterVolume.Instances[0];
            // The harness already holds one volume at the origin; its level, 0, is found for a
            // point 50 m above it.
            Assert.Equal(0f, GameWaterSurface.Level(new Vector3(0f, 50f, 0f), 30f));

            var far = new GameObject("Lake").AddComponent<WaterVolume>();
            far.transform.position = new Vector3(100f, 8f, 0f);
            far.m_surfaceOffset = 0.5f;
            var still = new GameObject("Pond").AddComponent<WaterVolume>();
            still.transform.position = new Vector3(95f, 3f, 0f);
            still.m_useGlobalWind = false;
            // From x 90 the pond at x 95 is nearer but is skipped because it ignores global wind,
            // so the lake at x 100 gives 8 + 0.5.
            Assert.Equal(8.5f, GameWaterSurface.Level(new Vector3(90f, -200f, 0f), 30f));

            foreach (var volume in new[] { origin, far, still }) UnityEngine.Object.Destroy(volume.gameObject);
            // With no volumes left, the fallback argument, 30, is returned.
            Assert.Equal(30f, GameWaterSurface.Level(Vector3.zero, 30f));
        }

        [Fact]
        public void GameWaterSurface_DepthTextureHoldsTheCornerDepthsAroundTheEye()
        {
            using var game = new Game();
            GameWaterSurface.Release();
            // Gives the origin volume four corner depths through its private field.
            typeof(WaterVolume).GetField("m_normalizedDepth", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(WaterVolume.Instances[0], new[] { 0.1f, 0.2f, 0.3f, 0.4f });
            var material = new Material(new Shader("Test"));

            GameWaterSurface.Bind(material, new Vector3(70f, 0f, -20f));
            var depths = ((Texture2D)material.GetTexture("_VV_ZoneDepth")).GetPixelData<float>(0);
            Assert.Equal(4, depths.Count(d => d != 0f));
            // The origin volume falls in columns 4 and 5 of rows 5 and 6 of a 12-cell grid, and
            // its four depths are placed there in the order shown; every other cell stays 0.
            Assert.Equal((0.4f, 0.3f, 0.1f, 0.2f), (depths[5 * 12 + 4], depths[5 * 12 + 5], depths[6 * 12 + 4], depths[6 * 12 + 5]));
            // The area vector holds the grid origin -288, -352, a scale of 1/64 per metre and 12
            // cells a side.
            Assert.Equal(new Vector4(-288f, -352f, 1f / 64f, 12f), material.GetVector(Shader.PropertyToID("_VV_ZoneDepthArea")));

            GameWaterSurface.Bind(material, new Vector3(1000f, 0f, 0f));
            // An eye far from every volume gives an all-zero texture.
            Assert.All(((Texture2D)material.GetTexture("_VV_ZoneDepth")).GetPixelData<float>(0), d => Assert.Equal(0f, d));
            GameWaterSurface.Release();
        }

        /// <summary>
        /// Treats floats within 1e-5 as equal; the constant hash keeps every value in one bucket,
        /// so near-equal values are still compared.
        /// </summary>
        private sealed class FloatClose : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-5f;

            public int GetHashCode(float f) => 0;
        }
    }
}
