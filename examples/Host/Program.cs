// Starts the plugin outside the game: does the loader's part (BepInEx adds VisualsPlugin to a game
// object) and the game's part (a small world, frames stepped, the main camera rendered) over the
// stand-ins in stubs/, then prints what the plugin changed in that world.
// Usage: dotnet run --project examples/Host -- <config dir>
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using ValheimVisuals;

// This has to be set before the plugin component is added below, because the BaseUnityPlugin
// constructor builds its ConfigFile from Paths.ConfigPath plus the GUID and ".cfg". A later change
// would not reach it. With no argument the folder is "config", relative to the working directory.
Paths.ConfigPath = args.Length > 0 ? args[0] : "config";

// The game's world.
var camera = new GameObject("Main Camera") { tag = "MainCamera" };
// The MainCamera tag is what lets Camera.main find this object. WorldCamera.Effects goes through
// Camera.main to reach the CameraEffects added below.
Camera cam = camera.AddComponent<Camera>();
cam.renderingPath = RenderingPath.DeferredShading;
// The profile gets a name so the printouts after the frames and after shutdown show whether the
// behaviour still holds this same game profile.
camera.AddComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile { name = "Game profile" };
// A known starting blur size of 2, so the depth-of-field line printed later shows whether it
// changed.
DepthOfField dof = camera.AddComponent<DepthOfField>();
dof.maxBlurSize = 2f;
camera.AddComponent<CameraEffects>();

var env = new GameObject("_GameMain").AddComponent<EnvMan>();
// EnvMan's sun and cloud renderer are set by hand. The sun casts soft shadows at a 50° pitch and
// 30° yaw.
env.m_dirLight = new GameObject("Sun").AddComponent<Light>();
env.m_dirLight.shadows = LightShadows.Soft;
env.m_dirLight.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
var clouds = new GameObject("Clouds");
clouds.AddComponent<MeshFilter>().sharedMesh = new Mesh
{
    name = "cloud dome",
    vertices = new[] { new Vector3(0f, 1f, 0f), new Vector3(0.7f, 0.8f, 0f), new Vector3(0f, 0.5f, 1f), new Vector3(-1f, 0.2f, 0f) }
};
env.m_clouds = clouds.AddComponent<MeshRenderer>();
env.m_clouds.sharedMaterial = new Material(new Shader("Custom/Clouds", "_MainTex", "_Rain"));
env.m_clouds.transform.localScale = new Vector3(2000f, 400f, 2000f);
env.gameObject.AddComponent<ZoneSystem>();
env.gameObject.AddComponent<ZNet>();
env.gameObject.AddComponent<ClutterSystem>();

var reflections = new GameObject("Reflections");
// Two probes sit on separate objects. The reflections printout reads the first probe's resolution
// and the updater's interval.
ReflectionUpdate refresher = reflections.AddComponent<ReflectionUpdate>();
refresher.m_probe1 = new GameObject("Probe 1").AddComponent<ReflectionProbe>();
refresher.m_probe2 = new GameObject("Probe 2").AddComponent<ReflectionProbe>();

// The name matches the ShaderSet that Water builds, and the shader declares all eight properties
// in Water's Ids.
var waterShader = new Shader("Custom/Water", "_Tessellation", "_RefractionScale", "_RefractionMax", "_NormalPower",
    "_WaveLodDistance", "_FarSeaDistance", "_Smoothness", "_Metallic");
var waterMaterial = new Material(waterShader) { name = "water" };
// These are the material's own starting values, tessellation 4 and metallic 0. The water line
// after the frames and the one after shutdown show what it holds at each point.
waterMaterial.SetFloat("_Tessellation", 4f);
waterMaterial.SetFloat("_Metallic", 0f);
var water = new GameObject("Water");
water.AddComponent<MeshRenderer>().sharedMaterial = waterMaterial;
// Water.Track reaches materials through WaterVolume.Instances and each volume's m_waterSurface, so
// the surface points at this object's own renderer and through it at waterMaterial.
water.AddComponent<WaterVolume>().m_waterSurface = water.GetComponent<MeshRenderer>();

var terrain = new GameObject("Terrain");
terrain.AddComponent<Heightmap>().m_material = new Material(new Shader("Custom/Heightmap"));

// This GameObject constructor adds the LODGroup along with the object. The size of 10 is the value
// the tree line prints later.
var tree = new GameObject("Beech", typeof(LODGroup));
tree.GetComponent<LODGroup>().size = 10f;
tree.AddComponent<TreeBase>();

// Two materials attached to no object. The rock has a 4×4 RGBA32 normal map with no mip chain, in
// linear space, and a bump scale of 1; the smoke has a translucency of 0.5. Their printed values
// show whether they were changed.
var rock = new Material(new Shader("Custom/StaticRock", "_BumpMap", "_BumpScale")) { name = "rock" };
rock.SetTexture("_BumpMap", new Texture2D(4, 4, TextureFormat.RGBA32, false, true));
rock.SetFloat("_BumpScale", 1f);
var smoke = new Material(new Shader("Custom/LitParticles", "_Translucency", "_InvFade", "_LightNormalFactor")) { name = "smoke" };
smoke.SetFloat("_Translucency", 0.5f);
smoke.SetFloat("_InvFade", 1f);

// The loader.
string file = System.IO.Path.Combine(Paths.ConfigPath, VisualsPlugin.Guid + ".cfg");
// This is checked before the plugin exists. The ConfigFile its base constructor opens reads the
// file if it is present, and with saveOnInit false it does not create one, so this line tells
// which case the run starts from.
Console.WriteLine((System.IO.File.Exists(file) ? "reading " : "writing ") + file);
VisualsPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<VisualsPlugin>();

// A few frames: the engine steps its behaviours, then the main camera renders.
for (int i = 0; i < 10; i++)
{
    // Each of the ten frames steps the behaviours by 0.1 s, one second in all, and then renders.
    // Anything set up per frame or at render time has therefore run before the printout.
    StubEngine.Step(0.1f);
    cam.Render();
}

// The profile is read now rather than kept from setup, since the behaviour may hold a different
// profile than the one assigned above.
PostProcessingProfile profile = camera.GetComponent<PostProcessingBehaviour>().profile;
Console.WriteLine("--- what the plugin changed ---");
Console.WriteLine($"shadows: distance {QualitySettings.shadowDistance}, cascades {QualitySettings.shadowCascades}, " +
                  $"split {QualitySettings.shadowCascade4Split}, resolution {QualitySettings.shadowResolution}, " +
                  $"projection {QualitySettings.shadowProjection}, near plane offset {QualitySettings.shadowNearPlaneOffset}");
Console.WriteLine($"surfaces: anisotropic {QualitySettings.anisotropicFiltering} {Texture.anisotropicFilteringLimits}, " +
                  $"mipmap limit {QualitySettings.globalTextureMipmapLimit}, streaming budget {QualitySettings.streamingMipmapsMemoryBudget}");
Console.WriteLine($"terrain colours: {terrain.GetComponent<MeshFilter>().sharedMesh.GetVertexAttributeFormat(VertexAttribute.Color)}");
Console.WriteLine($"profile: {profile.name}, AA {profile.antialiasing.settings.method} (sharpen {profile.antialiasing.settings.taaSettings.sharpen}, " +
                  $"stationary blending {profile.antialiasing.settings.taaSettings.stationaryBlending}, " +
                  $"spread {profile.antialiasing.settings.taaSettings.jitterSpread}), vignette {profile.vignette.enabled} {profile.vignette.settings.intensity}");
Console.WriteLine($"depth of field: max blur {dof.maxBlurSize}, focal size {dof.focalSize}, aperture {dof.aperture}, samples {dof.blurSampleCount}");
Console.WriteLine($"grass: distance {ClutterSystem.instance.m_distance}");
Console.WriteLine($"reflections: probe resolution {refresher.m_probe1.resolution}, interval {refresher.m_interval}, " +
                  $"realtime {QualitySettings.realtimeReflectionProbes}, sky intensity {RenderSettings.reflectionIntensity}");
Console.WriteLine($"water: tessellation {waterMaterial.GetFloat("_Tessellation")}, LOD {waterMaterial.GetFloat("_WaveLodDistance")}, " +
                  $"metallic {waterMaterial.GetFloat("_Metallic")}");
Console.WriteLine($"tree LOD size {tree.GetComponent<LODGroup>().size}, rock bump scale {rock.GetFloat("_BumpScale")}, " +
                  $"smoke translucency {smoke.GetFloat("_Translucency")}");
// Every camera and light event is walked, so each command buffer attached to the main camera or
// the sun is listed with its command count.
foreach (CameraEvent at in Enum.GetValues<CameraEvent>())
    foreach (CommandBuffer buffer in cam.GetCommandBuffers(at))
        Console.WriteLine($"camera {at}: {buffer.name} ({buffer.commands.Count} commands)");
foreach (LightEvent at in Enum.GetValues<LightEvent>())
    foreach (CommandBuffer buffer in env.m_dirLight.GetCommandBuffers(at))
        Console.WriteLine($"sun {at}: {buffer.name} ({buffer.commands.Count} commands)");

// The game quits.
UnityEngine.Object.Destroy(plugin.gameObject);
// Destroying the manager's object ends the plugin as the game's quit would; the next line reads
// the same values again to show what remains.
Console.WriteLine("--- after shutdown ---");
// Camera buffers are summed over every CameraEvent, so 0 means none is left on the camera.
Console.WriteLine($"shadow distance {QualitySettings.shadowDistance}, profile {camera.GetComponent<PostProcessingBehaviour>().profile.name}, " +
                  $"water tessellation {waterMaterial.GetFloat("_Tessellation")}, camera buffers {Enum.GetValues<CameraEvent>().Sum(e => cam.GetCommandBuffers(e).Length)}");
