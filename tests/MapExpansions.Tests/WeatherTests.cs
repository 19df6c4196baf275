/*
 * Checks how the expansion's weather handling behaves in a small harbor world that has a game
 * EnvironmentManager, two weather volumes and an effect controller with rain, cloud and sun
 * renderers. Each test enters that world, moves the main camera, runs frames, and then reads
 * renderer flags, the enclosure blend, the target volume and the answers to cover and profile
 * queries. Together the tests cover the cover query under a roof, positions projected from past
 * the game bounds, which roofs count, effects the game switched off or spawned under a roof,
 * turned cover areas, the rain height range and a throwing lookup. Every test leaves the host in a
 * finally block, so the next one starts from a fresh world.
 */
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Weather;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;
using Xunit;
using static MapExpansions.Tests.CopiesTests;
using static MapExpansions.Tests.PipelineWorld;
using Object = UnityEngine.Object;

namespace MapExpansions.Tests;

/// <summary>
/// The harbor of <see cref="PipelineWorld"/> (yard x 980..1020, z -20..20, a roof over x 995..1005, z -5..5) lies past the
/// game's weather bounds (x and z -200..200), where a calm volume covers x below 0 and a storm volume x above 0.
/// </summary>
public class WeatherTests
{
    /// <summary>
    /// UnderRoof is the centre of the roof's footprint, and OpenYard lies in the yard outside the
    /// roof, directly under the net cube that World adds.
    /// </summary>
    private static readonly Vector3 UnderRoof = new(1000f, 1.7f, 0f), OpenYard = new(1015f, 1.7f, 15f);

    /// <summary>
    /// Builds on MainWorld and gives the EnvironmentManager the camera as its player, so frames run
    /// with CameraAt steer the weather by camera position.
    /// </summary>
    private static void World(Scene s)
    {
        MainWorld(s);
        var env = new GameObject("Environment").AddComponent<EnvironmentManager>();
        env._weatherBounds = new Vector3(400f, 200f, 400f);
        env.Player = s.GetRootGameObjects().Single(r => r.name == "Camera").transform;
        // Each volume is 200 wide, centred at x -100 or x 100, so together they cover the
        // -200..200 bounds with the seam at x 0. Index 0 is Calm and index 1 is Storm, and later
        // tests read them by index.
        foreach (var (name, x) in new[] { ("Calm", -100f), ("Storm", 100f) })
        {
            var volume = Go(name, env.transform, new Vector3(x, 0f, 0f)).AddComponent<WeatherVolume>();
            volume.VolumeSize = volume.WeatherBounds = new Vector3(200f, 200f, 400f);
            volume.BlendAmount = 10f;
            volume.WeatherProfile = new WeatherProfile { Conditions = { Name = name } };
            env._activeWeatherVolumes.Add(volume);
        }
        // The single handler is what visualEffects[0] reads later. The children are found by name:
        // RainEffect carries a VisualEffect whose MinMaxHeight starts at (0, 80), Layer sits under
        // LowCloudsMesh, and Sun is meant to stay on under cover.
        var effects = Go("Effects", env.transform).AddComponent<WeatherEffectController>();
        effects.visualEffects.Add(new WeatherEffectHandler());
        var rain = Go("RainEffect", effects.transform);
        rain.AddComponent<MeshRenderer>();
        rain.AddComponent<VisualEffect>().visualEffectAsset = new VisualEffectAsset().Expose("MinMaxHeight", new Vector2(0f, 80f));
        Go("Layer", Go("LowCloudsMesh", effects.transform).transform).AddComponent<MeshRenderer>();
        Go("Sun", effects.transform).AddComponent<MeshRenderer>();
        // A net over the open yard on the Water layer: the game's own query takes it for a roof, ours does not.
        Cube("net", new Vector3(1015f, 6f, 15f), Vector3.one * 2f).layer = 4;
    }

    /// <summary>
    /// These look the scene up on every call instead of caching, so each test sees the objects of
    /// its own freshly entered world.
    /// </summary>
    private static EnvironmentManager Env => Object.FindObjectOfType<EnvironmentManager>();
    /// <summary>
    /// Includes inactive children, and Single throws if the name matches no renderer or several.
    /// </summary>
    private static Renderer Effect(string name) => Env.GetComponentsInChildren<Renderer>(true).Single(r => r.name == name);
    private static float Blend => Env.GetComponentInChildren<WeatherEffectController>()._enclosureBlend;

    /// <summary>
    /// The default of 60 frames lets the enclosure blend settle, while a count of 1 checks the
    /// answer from a single frame.
    /// </summary>
    private static void CameraAt(Vector3 p, int frames = 60)
    {
        Camera.main.transform.position = p;
        HostRuntime.RunFrames(frames);
    }

    [Fact]
    public void UnderAnExpansionsRoofTheCoverQueryAndSoundAnswerAndRainAndCloudsGoOffUntilTheCameraLeaves()
    {
        try
        {
            Enter(World, Harbor());
            // The roof centre counts as covered. The open yard does not count, even though the
            // Water-layer net hangs over it.
            Assert.True(Env.IsPositionUnderCover(new Vector3(1000f, 1f, 0f)));
            Assert.False(Env.IsPositionUnderCover(new Vector3(1015f, 1f, 15f)));
            CameraAt(UnderRoof);
            Assert.False(Effect("RainEffect").enabled);
            Assert.False(Effect("Layer").enabled);
            Assert.True(Effect("Sun").enabled);
            // Under the roof the rain and the cloud layer go off, the sun stays on, and the blend
            // rises above 0.9. Back in the open yard both effects return and the blend falls below
            // 0.1.
            Assert.True(Blend > 0.9f);
            CameraAt(OpenYard);
            Assert.True(Effect("RainEffect").enabled && Effect("Layer").enabled);
            Assert.True(Blend < 0.1f);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void PastTheGameBoundsInAnExpansionTheWeatherIsThatOfTheProjectedPointAndEffectsDrawWider()
    {
        try
        {
            Enter(World, Harbor());
            CameraAt(OpenYard, 1);
            // At x 1015 the camera is far past the bounds, yet a single frame already targets
            // Storm, the volume on the positive-x side.
            Assert.Equal("Storm", Env._targetWeatherVolume.name);
            Assert.Equal("Storm", Env.GetWeatherProfileFromPosition(new Vector3(1010f, 0f, -10f)).Conditions.Name);
            // A point at x -1000 gets no profile at all, even though the Calm volume lies on that
            // side.
            Assert.Null(Env.GetWeatherProfileFromPosition(new Vector3(-1000f, 0f, 0f)));
            var storm = Env._activeWeatherVolumes[1];
            var effects = Env.GetComponentInChildren<WeatherEffectController>();
            effects.Initialise(storm);
            var vectors = effects.visualEffects[0].Vectors;
            // Initialise on the storm volume writes sizes much wider than the volume's own 200 x
            // 200 x 400 into the handler's vectors.
            Assert.Equal(new Vector3(2400f, 200f, 2400f), vectors["WeatherBounds"]);
            Assert.Equal(new Vector3(210f, 1f, 2400f), vectors["WeatherOverlapSize"]);
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void OurRayAnswersOnlyInsideExpansionAndStateAreasAndCountsOnlySolidRoofsOnItsLayersAboveTheClearance()
    {
        try
        {
            // The state's cover box spans x 1080..1120, y -5..5 and z -20..20 around the shed, and
            // the water roof sits inside it over the queried point.
            var def = new ExpansionDefinition { Id = "shed", At = new LocalPoint(new Vector3(1100f, 0f, 0f)) };
            def.WorldStates.Add(new WorldStateDefinition { Id = "shed", WeatherCover = { new Bounds(new Vector3(1100f, 0f, 0f), new Vector3(40f, 10f, 40f)) } });
            Enter(s =>
            {
                World(s);
                Cube("water roof", new Vector3(1100f, 5f, 12f), Vector3.one * 2f).layer = 4;
                Cube("awning", new Vector3(1012f, 5f, -12f), Vector3.one * 2f).GetComponent<Collider>().isTrigger = true;
                Cube("floor", new Vector3(1016f, 0.1f, -16f), new Vector3(2f, 0.2f, 2f));
            }, Harbor(), def);
            bool Covered(float x, float y, float z) => Env.IsPositionUnderCover(new Vector3(x, y, z));
            // A trigger awning does not count as a roof. Neither does the thin floor slab just
            // above the query point at y 0.
            Assert.False(Covered(1012f, 1f, -12f));
            Assert.False(Covered(1016f, 0f, -16f));
            Assert.True(Covered(1100f, 1f, 12f));
            // With no state selected, the point under the water roof counts as covered. Selecting
            // "shed" makes it uncovered, and clearing the state with null restores the cover.
            Assert.True(MapExpansionsApi.SelectWorldState("shed", "shed", out var error), error);
            Assert.False(Covered(1100f, 1f, 12f));
            Assert.True(MapExpansionsApi.SelectWorldState("shed", null, out error), error);
            Assert.True(Covered(1100f, 1f, 12f));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void EffectsTheGameSwitchedOffStayOffEffectsAppearingUnderTheRoofAreCaughtAndATunnelIsARoof()
    {
        try
        {
            Enter(World, Harbor());
            // A renderer the game itself switched off must stay off after the camera leaves the
            // roof.
            Effect("Layer").enabled = false;
            CameraAt(UnderRoof);
            var drops = Go("Drops", Effect("RainEffect").transform).AddComponent<MeshRenderer>();
            // Drops created under the rain while the camera is under the roof stay on after 10
            // frames and are switched off within the next 50.
            CameraAt(UnderRoof, 10);
            Assert.True(drops.enabled);
            CameraAt(UnderRoof, 50);
            Assert.False(drops.enabled || Effect("RainEffect").enabled);
            CameraAt(OpenYard);
            Assert.True(drops.enabled && Effect("RainEffect").enabled);
            Assert.False(Effect("Layer").enabled);
            // At y 14, z -100 the camera counts as inside the harbor's connection road, which
            // hides the rain like a roof and is logged. At y 8, z -50 the rain is back.
            CameraAt(new Vector3(1000f, 14f, -100f), 1);
            Assert.False(Effect("RainEffect").enabled);
            Assert.True(TestHost.Logged("tunnel: camera inside 'harbor' connection road"));
            CameraAt(new Vector3(1000f, 8f, -50f), 1);
            Assert.True(Effect("RainEffect").enabled);
        }
        finally { TestHost.Leave(); }
    }

    /// <summary>Turned by 90°, local (x, z) stands at world (x0 + z, -x).</summary>
    [Fact]
    public void CoverAreasOfRegionsAndGroundPlatesTurnWithTheExpansion()
    {
        try
        {
            // With the expansion at x0 = 2000 turned by 90°, the region's local x 0..40, z 0..10
            // lands at world x 2000..2010, z -40..0. The plate's local x -30..-20, z 0..4 lands at
            // x 2000..2004, z 20..30.
            var turned = new ExpansionDefinition { Id = "turned", At = new LocalPoint(new Vector3(2000f, 0f, 0f), 90f) };
            var region = new RegionDefinition { Name = "lot" };
            region.Polygon.AddRange(new[] { new Vector2(0f, 0f), new Vector2(40f, 0f), new Vector2(40f, 10f), new Vector2(0f, 10f) });
            turned.Regions.Add(region);
            turned.GroundPlates.Add(new GroundPlateDefinition { Name = "pad", LocalArea = new Rect(-30f, 0f, 10f, 4f) });
            Enter(World, Harbor(), turned);
            // (2005, -35) is local (35, 5), inside the region. (2035, 5) is local (-5, 35),
            // outside it. (2002, 25) is local (-25, 2), on the plate. (1975, 2) is local (-2,
            // -25), outside everything.
            Assert.True(WeatherCover.InArea(new Vector3(2005f, 0f, -35f)));
            Assert.False(WeatherCover.InArea(new Vector3(2035f, 0f, 5f)));
            Assert.True(WeatherCover.InArea(new Vector3(2002f, 0f, 25f)));
            Assert.False(WeatherCover.InArea(new Vector3(1975f, 0f, 2f)));
        }
        finally { TestHost.Leave(); }
    }

    [Fact]
    public void TheRainIgnoresTheHeightMapOnlyInAnExpansionAndAThrowingLookupAnswersNoProfile()
    {
        try
        {
            Enter(World, Harbor());
            var rain = Env.GetComponentInChildren<VisualEffect>();
            CameraAt(OpenYard, 1);
            // In the open yard, outside the game bounds, MinMaxHeight is replaced by (-2000,
            // -1000). Inside the bounds at x -50 the asset's (0, 80) comes back.
            Assert.Equal(new Vector2(-2000f, -1000f), rain.GetVector2("MinMaxHeight"));
            CameraAt(new Vector3(-50f, 2f, 0f), 1);
            Assert.Equal(new Vector2(0f, 80f), rain.GetVector2("MinMaxHeight"));
            // Destroying the Calm volume makes the lookup throw, and the call answers null
            // instead. The second failing call adds no log line of its own, and the count in the
            // log reads 1.
            Object.DestroyImmediate(Env._activeWeatherVolumes[0].gameObject);
            Assert.Null(Env.GetWeatherProfileFromPosition(new Vector3(50f, 0f, 0f)));
            Assert.Null(Env.GetWeatherProfileFromPosition(new Vector3(50f, 0f, 0f)));
            Assert.Single(HostRuntime.LogLines, l => l.Contains("weather lookup threw"));
            Assert.True(TestHost.Logged("weather lookup threw 1 time(s) so far"));
        }
        finally { TestHost.Leave(); }
    }
}
