/*
 * Inspects the command buffers each screen pass records on the main camera and the sun, finding
 * them by name and reading back each command's arguments. It checks the event each pass uses, the
 * temporary target sizes and blit pass indices, and material values derived from config and game
 * state. These cover CAS replacing TAA sharpening on the shown profile only, contact shadows
 * traced by compute or marched per pixel, cloud shadows fading with the sky's rain, caustics
 * following wind and water level, and the half-resolution GTAO and indirect-light chains.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimVisuals.Tests
{
    public class ScreenPassTests
    {
        /// <summary>The plugin's buffer of that pass among those at one event.</summary>
        internal static CommandBuffer Pass(CommandBuffer[] buffers, string name) =>
            Assert.Single(buffers, b => b.name == "ValheimVisuals " + name);

        /// <summary>The arguments of each recorded command of that name.</summary>
        internal static object[][] Calls(CommandBuffer buffer, string command) =>
            buffer.commands.Where(c => c.name == command).Select(c => c.args).ToArray();

        private static int Id(string name) => Shader.PropertyToID(name);

        [Fact]
        public void CasSharpen_RunsAfterImageEffectsAndZeroesTaaSharpen()
        {
            using var game = new Game("[General]\nDefaultsVersion = 5\n[PostFx]\nCasSharpen = true\n");
            game.Profile.antialiasing.settings.taaSettings.sharpen = 0.3f;
            game.Load();

            // The second Blit is the one written into the camera target, and its material carries
            // the peak value.
            var blits = Calls(Pass(game.Camera.GetCommandBuffers(CameraEvent.AfterImageEffects), "contrast-adaptive sharpen"), "Blit");
            Assert.Equal((RenderTargetIdentifier)BuiltinRenderTextureType.CameraTarget, blits[1][1]);
            Assert.Equal(-1f / 8f, ((Material)blits[1][2]).GetFloat(Id("_VV_CasPeak")));
            // TAA sharpen is zeroed only on the shown profile; the game's own profile keeps 0.3,
            // which comes back once CAS is off.
            Assert.Equal(0f, game.Camera.GetComponent<PostProcessingBehaviour>().profile.antialiasing.settings.taaSettings.sharpen);
            Assert.Equal(0.3f, game.Profile.antialiasing.settings.taaSettings.sharpen);

            game.Set("PostFx", "CasSharpen", false);
            Assert.Equal(0.3f, game.Camera.GetComponent<PostProcessingBehaviour>().profile.antialiasing.settings.taaSettings.sharpen);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void ContactShadows_TraceThenBlitIntoTheSunMask(bool compute, bool forceMarch)
        {
            using var game = new Game();
            // Changes static state for this test; ForceMarch is reset in finally so later tests
            // start with it off.
            SystemInfo.supportsComputeShaders = compute;
            ContactShadows.ForceMarch = forceMarch;
            try
            {
                game.Load();
                var trace = Pass(game.Camera.GetCommandBuffers(CameraEvent.BeforeLighting), "contact shadows");
                var mask = Pass(game.Sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask), "contact shadows");
                // Only compute support without ForceMarch takes the compute path.
                bool traced = compute && !forceMarch;

                Assert.Equal(traced, Calls(trace, "DispatchCompute").Length > 0);
                // The sun-mask Blit uses pass 1 for the traced result and 0 for the march, and
                // only the traced path has a temporary target to release after lighting.
                Assert.Equal(traced ? 1 : 0, (int)Assert.Single(Calls(mask, "Blit"))[3]);
                Assert.Equal(traced ? 1 : 0, Calls(Pass(game.Camera.GetCommandBuffers(CameraEvent.AfterLighting), "contact shadows"), "ReleaseTemporaryRT").Length);
                // The march is logged only when compute is unsupported, not when it is forced.
                Assert.Equal(!compute, game.Log.Contains("traced by the per-pixel march"));
            }
            finally
            {
                ContactShadows.ForceMarch = false;
            }
        }

        [Fact]
        public void CloudShadows_DrawIntoTheSunMaskAndFadeWithRain()
        {
            using var game = new Game("[CloudShadows]\nEnabled = true\n");
            var clouds = new GameObject("Clouds");
            // A three-vertex dome, with its tip at height 1 on the axis and two rim points at
            // height 0, whose profile appears in the log below.
            clouds.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = "dome", vertices = new[] { new Vector3(0f, 1f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, -1f) }
            };
            var sky = new Material(new Shader("Custom/Clouds", "_MainTex", "_Rain"));
            sky.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, false, false));
            (game.Env.m_clouds = clouds.AddComponent<MeshRenderer>()).sharedMaterial = sky;
            game.Load();

            var draw = Pass(game.Sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask), "cloud shadows");
            var material = (Material)Assert.Single(Calls(draw, "Blit"))[2];
            // Shadow strength is 0.7 with no rain and 0.35 at rain 0.5; at rain 1 the buffer is
            // left with no commands at all.
            Assert.Equal(0.7f, material.GetVector(Id("_VV_CloudShadow")).x, 4);
            Assert.Same(sky.GetTexture("_MainTex"), material.GetTexture(Id("_VV_CloudTex")));
            Assert.Contains("height 1.000 in the middle, 0.500 half way, 0.000 at the rim", game.Log);

            sky.SetFloat("_Rain", 0.5f);
            game.Frames();
            Assert.Equal(0.35f, material.GetVector(Id("_VV_CloudShadow")).x, 4);
            sky.SetFloat("_Rain", 1f);
            game.Frames();
            Assert.Empty(draw.commands);
        }

        [Fact]
        public void Caustics_FieldRipplesToTheWindAndWaterLevelBlitAfterLighting()
        {
            using var game = new Game();
            // The water level of 2 comes from this volume's y and reaches _VV_Water.x.
            WaterVolume.Instances[0].transform.position = new Vector3(10f, 2f, 0f);
            game.Load();

            var field = Pass(game.Camera.GetCommandBuffers(CameraEvent.BeforeGBuffer), "caustics");
            // Four mesh draws build the field, mips are generated once, and the field is published
            // as a global texture.
            Assert.Equal(4, Calls(field, "DrawMesh").Length);
            Assert.Single(Calls(field, "GenerateMips"));
            Assert.NotNull(Shader.GetGlobalTexture(Id("_VW_CausticField")));
            var blit = Assert.Single(Calls(Pass(game.Camera.GetCommandBuffers(CameraEvent.AfterLighting), "caustics"), "Blit"));
            Assert.Equal((RenderTargetIdentifier)BuiltinRenderTextureType.CameraTarget, blit[1]);
            Assert.Equal(2f, ((Material)blit[2]).GetVector(Id("_VV_Water")).x);
            // Before the wind changes, the ripples match SlopeFor(0.5); full wind gives 0.09, the
            // top of that range.
            Assert.Equal(Caustics.SlopeFor(0.5f), Caustics.BaseSlope(Shader.GetGlobalVectorArray(Id("_VW_Ripples"))), 4);

            game.Env.m_windIntensity = 1f;
            game.Frames();
            Assert.Equal(0.09f, Caustics.BaseSlope(Shader.GetGlobalVectorArray(Id("_VW_Ripples"))), 4);
        }

        [Fact]
        public void Gtao_HalfResolutionTermBlurredAndCompositedBeforeReflections()
        {
            using var game = new Game().Load();

            var ao = Pass(game.Camera.GetCommandBuffers(CameraEvent.BeforeReflections), "gtao");
            // Every temporary target is 960 by 540, the half-resolution chain.
            Assert.All(Calls(ao, "GetTemporaryRT"), rt => Assert.Equal((960, 540), ((int)rt[1], (int)rt[2])));
            var blits = Calls(ao, "Blit");
            // One term pass, a blur pass used twice, then pass 2, and pass 3 as the final
            // composite into GBuffer0.
            Assert.Equal(new[] { 0, 1, 1, 2, 3 }, blits.Select(b => (int)b[3]));
            Assert.Equal((RenderTargetIdentifier)BuiltinRenderTextureType.GBuffer0, blits[4][1]);
        }

        [Fact]
        public void IndirectLight_HalfResolutionGatherBlurredAfterLighting()
        {
            using var game = new Game("[IndirectLight]\nEnabled = true\n").Load();

            var gi = Pass(game.Camera.GetCommandBuffers(CameraEvent.AfterLighting), "indirect light");
            Assert.All(Calls(gi, "GetTemporaryRT"), rt => Assert.Equal((960, 540), ((int)rt[1], (int)rt[2])));
            var blits = Calls(gi, "Blit");
            // Pass -1 draws all of the material's passes; the chain ends in the camera target.
            Assert.Equal(new[] { -1, 0, 1, 1, 2 }, blits.Select(b => (int)b[3]));
            Assert.Equal((RenderTargetIdentifier)BuiltinRenderTextureType.CameraTarget, blits[4][1]);

            game.Set("IndirectLight", "Enabled", false);
            // Disabling removes this exact buffer object from AfterLighting.
            Assert.DoesNotContain(gi, game.Camera.GetCommandBuffers(CameraEvent.AfterLighting));
        }
    }
}
