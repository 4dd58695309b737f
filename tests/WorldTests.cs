using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The match world as the player walks it: the highway, traffic and crews, the fog zone (jobs 13, 14, 24).</summary>
public class WorldTests
{
    [Fact] public void WalkingForwardRecyclesTheRearmostChunkAheadAndRaisesRunDistance() => Isolation.Run(typeof(WorldTests), nameof(WalkForward));
    static void WalkForward()
    {
        var play = DeployOnEmptyHighway(enemyPool: true);
        var highway = HighwayManager.Instance;
        float[] before = ChunkZs();
        Assert.Equal(0f, highway.runDistance.Value);
        int pooled = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Length;
        Assert.True(pooled > 0);

        play.Do("hold W", "wait 1600", "release W");

        float z = PlayerController.LocalInstance.transform.position.z;
        float[] after = ChunkZs();
        Assert.True(z > before[0] + highway.chunkLength * 1.5f, $"the walk ended at z={z}");
        Assert.Equal(before.Length, after.Length);
        Assert.DoesNotContain(before[0], after);
        Assert.Equal(before.Last() + highway.chunkLength, after.Last());
        Assert.InRange(highway.runDistance.Value, z - 5.5f, z - 4.5f); // the walk started at z=5
        // The chunk laid ahead is dressed: scenery beside the road and grass on it.
        var front = Object.FindObjectsByType<ChunkSettings>(FindObjectsSortMode.None).First(c => c.transform.position.z == after.Last());
        Assert.True(front.transform.Find("SceneryContainer").childCount > 0);
        Assert.NotEmpty(front.GetComponentsInChildren<GrassBillboard>());
        // The enemies waiting in the pool below the road are still there after the recycle.
        Assert.Equal(pooled, Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Length);
    }

    [Fact] public void GeneratedChunksCarryCarsLaidOutByPatternWithCrewsSeatedByTier() => Isolation.Run(typeof(WorldTests), nameof(TrafficAndCrews));
    static void TrafficAndCrews()
    {
        // Read a few frames after the deploy, before the crews near the start see the player and get out.
        Play.Start().Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 10");
        var highway = HighwayManager.Instance;
        float half = highway.chunkLength / 2f;
        float[] chunks = ChunkZs();
        // Pooled cars and enemies wait far below the road.
        var cars = Object.FindObjectsByType<CarSeats>(FindObjectsSortMode.None).Where(c => c.transform.position.y > -100f).ToArray();
        var crews = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).Where(e => e.transform.position.y > -100f).ToArray();

        // The start is clear: the first chunk gets no traffic (the next chunk's cars may reach 2 m over its seam).
        Assert.DoesNotContain(cars, c => c.transform.position.z < chunks[0] + half - 5f);
        foreach (float chunkZ in chunks.Skip(1))
            Assert.Contains(cars, c => Mathf.Abs(c.transform.position.z - chunkZ) <= half);
        foreach (var a in cars)
            foreach (var b in cars.Where(b => b != a))
            {
                float dx = Mathf.Abs(a.transform.position.x - b.transform.position.x), dz = Mathf.Abs(a.transform.position.z - b.transform.position.z);
                Assert.False((dx < 1.8f && dz < 7.5f) || (dx < 3.8f && dz < 5.5f) || (dx < 5.5f && dz < 5.2f), $"cars too close at {a.transform.position} and {b.transform.position}");
            }

        foreach (var car in cars)
        {
            var crew = crews.Where(e => car.seatPoints.Any(s => Vector3.Distance(s.position, e.transform.position) < 0.01f)).ToArray();
            Assert.InRange(crew.Length, 1, highway.maxEnemiesPerCar);
            Assert.All(crew, e => Assert.Equal(EnemyAI.ActionState.Seated, e.currentAction.Value));
            Assert.Single(crew.Select(e => e.archetype.Value).Distinct());
        }
        Assert.Equal(crews.Length, cars.Sum(c => crews.Count(e => c.seatPoints.Any(s => Vector3.Distance(s.position, e.transform.position) < 0.01f))));
        // Within the first 300 m the elite and mercenary shares stay under 9% and 17%.
        Assert.True(crews.Count(e => e.currentTier.Value == EnemyAI.EnemyTier.Tier1_Scavenger) > crews.Length / 2);
    }

    [Fact] public void EnteringTheNextBiomesTriggerSwitchesTheAtmosphere() => Isolation.Run(typeof(WorldTests), nameof(NextBiome));
    static void NextBiome()
    {
        var play = DeployOnEmptyHighway();
        var atmosphere = HighwayAtmosphere.Instance;
        var triggers = Object.FindObjectsByType<BiomeTrigger>(FindObjectsSortMode.None).OrderBy(t => t.transform.position.z).ToArray();
        BiomeType start = triggers[0].biomeType;
        var next = triggers.First(t => t.biomeType != start);
        Assert.Equal(start, atmosphere.CurrentBiome);

        // Arranged: the player stands a few metres short of the next biome, where a walk of 150 to 250 m would bring them.
        Place(new Vector3(-3f, 0f, next.transform.position.z - HighwayManager.Instance.chunkLength / 2f - 3f));
        play.Do("wait 5");
        Assert.Equal(start, atmosphere.CurrentBiome);

        play.Do("hold W", "wait 90", "release W");
        Assert.Equal(next.biomeType, atmosphere.CurrentBiome);
    }

    [Fact] public void APlayerLeftBehindTheFogWallLosesHealthAndIsPushedForward() => Isolation.Run(typeof(WorldTests), nameof(FogZone));
    static void FogZone()
    {
        var play = DeployOnEmptyHighway();
        var fog = FogZoneManager.Instance;
        var wall = fog.transform.Find("Fog_Layers_Container").gameObject;
        Assert.False(wall.activeSelf);

        play.Do("hold W", "wait 1600", "release W");
        Assert.True(wall.activeSelf);
        float wallZ = fog.transform.position.z;
        var combat = PlayerCombat.LocalInstance;
        float hp = combat.currentHP.Value;

        // Arranged: the rear blockade keeps a walking player ahead of the wall, so the test sets them behind it, as a squadmate left behind would stand.
        Place(new Vector3(0f, 0f, wallZ - 5f));
        play.Do("wait 1");
        Assert.True(combat.currentHP.Value < hp);
        Assert.True(PlayerController.LocalInstance.transform.position.z >= wallZ);

        // Far behind the wall, the player is sent up the road, 15 m short of the safe-zone front.
        Place(new Vector3(0f, 0f, wallZ - 40f));
        play.Do("wait 1");
        Assert.Equal(HighwayManager.Instance.safeZoneFrontZ.Value - 15f, PlayerController.LocalInstance.transform.position.z, 1);
    }

    /// <summary>Starts the game and deploys onto a highway without traffic.</summary>
    static Play DeployOnEmptyHighway(bool enemyPool = false)
    {
        var play = Play.Start();
        // Arranged: no cars or crews, so a straight walk is neither blocked by cars nor cut short by crews (they engage within seconds).
        // Crews are seated only in cars, so a pool of enemies may stay.
        var highway = Object.FindFirstObjectByType<HighwayManager>();
        highway.carPrefabs = new GameObject[0];
        if (!enemyPool) highway.enemyPrefab = null;
        return play.Do("key Space", "wait 60", "click DEPLOY SQUAD", "wait 200");
    }

    static float[] ChunkZs() => Object.FindObjectsByType<ChunkSettings>(FindObjectsSortMode.None).Select(c => c.transform.position.z).OrderBy(z => z).ToArray();

    /// <summary>Moves the local player as the game's own teleport does: controller off, position set, controller on.</summary>
    static void Place(Vector3 position)
    {
        var player = PlayerController.LocalInstance;
        var cc = player.GetComponent<CharacterController>();
        cc.enabled = false;
        player.transform.position = position;
        cc.enabled = true;
    }
}
