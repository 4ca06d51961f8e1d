using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityStandardAssets.ImageEffects;
using Xunit;

// The plugin's modules keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimVisuals.Tests
{
    /// <summary>
    /// A small game world over the stand-ins, the plugin loaded into it as BepInEx loads it, and its log.
    /// Dispose shuts the plugin down (OnDestroy) and clears the world.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// A new GUID per Game gives each test its own config directory, so no test reads another's
        /// file.
        /// </summary>
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "vv-tests-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Captured before the redirect so Dispose can put the real console back.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;

        public VisualsPlugin Plugin;
        public Camera Camera;
        public PostProcessingProfile Profile;
        public DepthOfField Dof;
        public CameraEffects Effects;
        public EnvMan Env;
        public Light Sun;
        public ReflectionUpdate Refresher;
        public Material Water;
        public Material Rock;
        public Material Smoke;
        public Heightmap Terrain;
        public LODGroup Tree;

        /// <summary>
        /// Float properties declared on the water shader when AddWater first creates it.
        /// </summary>
        public static readonly string[] WaterProperties =
        {
            "_Tessellation", "_RefractionScale", "_RefractionMax", "_NormalPower", "_WaveLodDistance", "_FarSeaDistance",
            "_Smoothness", "_Metallic"
        };

        public Game(string config = null)
        {
            StubEngine.Reset();
            Directory.CreateDirectory(ConfigDir);
            // With a null config no file exists before the plugin loads.
            if (config != null) File.WriteAllText(ConfigPath, config);
            // From here on, console output lands in Log, where tests look for the plugin's
            // messages.
            Console.SetOut(_log);

            // The MainCamera tag lets Camera.main return this camera.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera = camera.AddComponent<Camera>();
            Camera.renderingPath = RenderingPath.DeferredShading;
            Profile = new PostProcessingProfile { name = "Game profile" };
            Profile.antialiasing.settings.taaSettings.stationaryBlending = 0.95f;
            camera.AddComponent<PostProcessingBehaviour>().profile = Profile;
            Dof = camera.AddComponent<DepthOfField>();
            Dof.maxBlurSize = 2f;
            Effects = camera.AddComponent<CameraEffects>();

            Env = new GameObject("_GameMain").AddComponent<EnvMan>();
            // The same light is the environment's directional light and the Sun whose command
            // buffers the tests count.
            Sun = Env.m_dirLight = new GameObject("Sun").AddComponent<Light>();
            Sun.shadows = LightShadows.Soft;
            Sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            Env.gameObject.AddComponent<ZoneSystem>();
            Env.gameObject.AddComponent<ClutterSystem>();

            Refresher = new GameObject("Reflections").AddComponent<ReflectionUpdate>();
            Refresher.m_probe1 = new GameObject("Probe 1").AddComponent<ReflectionProbe>();
            Refresher.m_probe2 = new GameObject("Probe 2").AddComponent<ReflectionProbe>();

            Water = AddWater();
            Terrain = new GameObject("Terrain").AddComponent<Heightmap>();
            Terrain.m_material = new Material(new Shader("Custom/Heightmap"));
            Rock = new Material(new Shader("Custom/StaticRock", "_BumpMap", "_BumpScale"));
            Rock.SetTexture("_BumpMap", new Texture2D(4, 4, TextureFormat.RGBA32, false, true));
            Rock.SetFloat("_BumpScale", 1f);
            Smoke = new Material(new Shader("Custom/LitParticles", "_Translucency", "_InvFade", "_Tess", "_LightNormalFactor"));
            Smoke.SetFloat("_Translucency", 0.5f);
            Smoke.SetFloat("_InvFade", 1f);
            Smoke.SetFloat("_Tess", 2f);
            Smoke.SetFloat("_LightNormalFactor", 0.2f);
            Tree = new GameObject("Beech", typeof(LODGroup)).GetComponent<LODGroup>();
            Tree.size = 10f;
            Tree.gameObject.AddComponent<TreeBase>();
            StubEngine.Step(0.1f); // the world's own Start
        }

        public string ConfigPath => Path.Combine(ConfigDir, VisualsPlugin.Guid + ".cfg");

        public string Log => _log.ToString();

        /// <summary>A water volume whose surface draws with a new material of the game's water shader.</summary>
        public Material AddWater()
        {
            // A later call reuses the water shader found by name. Only the first builds it with
            // WaterProperties.
            var material = new Material(Shader.Find("Custom/Water") ?? new Shader("Custom/Water", WaterProperties));
            // 4 is the game's tessellation, the value AssertGameLook expects.
            material.SetFloat("_Tessellation", 4f);
            material.SetFloat("_Metallic", 0f);
            var water = new GameObject("Water");
            water.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The volume's surface is the renderer that holds the new material.
            water.AddComponent<WaterVolume>().m_waterSurface = water.GetComponent<MeshRenderer>();
            return material;
        }

        /// <summary>The loader adds the plugin; then the first frame.</summary>
        public Game Load(int frames = 1)
        {
            // Must precede AddComponent: BaseUnityPlugin creates its config file under
            // Paths.ConfigPath when constructed, at the path that ConfigPath names.
            Paths.ConfigPath = ConfigDir;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<VisualsPlugin>();
            Frames(frames);
            return this;
        }

        /// <summary>The engine steps its behaviours, then the main camera renders.</summary>
        public void Frames(int count = 1, float seconds = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame advances by seconds (0.1 by default), so 60 frames are 6 seconds of
                // game time.
                StubEngine.Step(seconds);
                Camera.Render();
            }
        }

        /// <summary>Sets a config entry as the user would (ConfigurationManager), then one frame.</summary>
        public void Set<T>(string section, string key, T value)
        {
            // Bind returns the plugin's existing entry for that section and key, so setting Value
            // changes the plugin's own setting. The value passed as default only matters if the
            // entry was never bound.
            Cfg().Bind(section, key, value).Value = value;
            Frames();
        }

        /// <summary>
        /// BaseUnityPlugin's Config property is protected, hence the reflection with NonPublic and
        /// Instance.
        /// </summary>
        public BepInEx.Configuration.ConfigFile Cfg() =>
            (BepInEx.Configuration.ConfigFile)typeof(BaseUnityPlugin).GetProperty("Config",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Plugin);

        public void Dispose()
        {
            // Destroying the plugin's object runs its OnDestroy, the plugin's shutdown, before the
            // engine is reset.
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            StubEngine.Reset();
            Console.SetOut(_stdout);
            // Recursive, so the saved config file goes with the directory.
            Directory.Delete(ConfigDir, true);
        }
    }
}
