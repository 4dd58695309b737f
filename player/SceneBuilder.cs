// The scene builder: what the game's one scene ("Main", build index 0) holds, made in code on each
// load of the scene. The player registers it with PlayerLoop.RegisterScene(0, "Main", SceneBuilder.Build).
// The project's assets and prefabs are made once (SceneBuilder.Data/.Prefabs) and kept across loads.
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class SceneBuilder
{
    static SceneAssets s_Assets;

    /// <summary>The port the scene's UnityTransport hosts and joins at: the player's `--port N`, else the
    /// PLAYER_PORT environment variable, else the transport's own. The address stays the code's default.</summary>
    public static string Port;

    /// <summary>The project's assets and prefabs (made on first use, and again once destroyed).</summary>
    public static SceneAssets Assets
    {
        get
        {
            if (s_Assets == null || !s_Assets.Alive) s_Assets = MakeAssets();
            return s_Assets;
        }
    }

    /// <summary>Builds the scene's objects. Called by SceneManager when scene 0 loads.</summary>
    public static void Build()
    {
        SceneAssets a = Assets;

        // ---- camera and light ----
        var menuCamGo = new GameObject("MainMenuCamera");
        menuCamGo.tag = "MainCamera";
        menuCamGo.transform.position = new Vector3(0f, 1.75f, -6.5f);
        menuCamGo.transform.rotation = Quaternion.Euler(5f, 0f, 0f);
        var menuCam = menuCamGo.AddComponent<Camera>();
        menuCam.fieldOfView = 60f;
        menuCam.depth = 10f;
        menuCamGo.AddComponent<AudioListener>();

        var sunGo = new GameObject("Directional Light");
        sunGo.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        var sun = sunGo.AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.intensity = 1f;

        // ---- the network manager with the menu and the lobby panels that hold data ----
        var nmGo = new GameObject("NetworkManager");
        var networkManager = nmGo.AddComponent<NetworkManager>();
        var transport = nmGo.AddComponent<UnityTransport>();
        networkManager.NetworkConfig.PlayerPrefab = a.PlayerPrefab;
        networkManager.NetworkConfig.NetworkTransport = transport;
        if (ushort.TryParse(Port ?? System.Environment.GetEnvironmentVariable("PLAYER_PORT"), out ushort port)) transport.ConnectionData.Port = port;

        var menu = nmGo.AddComponent<NetworkMenu>();
        menu.menuBackgroundTexture = a.MenuBackground;
        menu.menuCamera = menuCam;
        menu.availableSkins = a.Operators;
        menu.availableWeapons = a.Weapons;
        menu.availableArsenalItems = ArsenalItems(a);
        menu.menuHoverSound = a.MenuHover;
        menu.menuClickSound = a.MenuClick;
        menu.menuBackgroundLoop = a.MenuLoop;

        var battlePass = nmGo.AddComponent<BattlePassUI>();
        battlePass.battlePasses = new List<BattlePassData> { a.BattlePass };
        var gacha = nmGo.AddComponent<GachaUI>();
        gacha.allBanners = new[] { a.Banner };
        // NetworkMenu.Awake adds LobbyMutatorsUI, LobbyLoadoutUI and PlayerStatsManager, and gives
        // the panels its menu sounds.

        // ---- screens and managers ----
        var loadingGo = new GameObject("LoadingScreen");
        var loading = loadingGo.AddComponent<LoadingScreen>();
        loading.loadingBackgroundTexture = a.LoadingBackground;

        var economyGo = new GameObject("EconomyManager");
        economyGo.AddComponent<NetworkObject>();
        economyGo.AddComponent<EconomyManager>();

        var highwayGo = new GameObject("HighwayManager");
        highwayGo.AddComponent<NetworkObject>();
        var highway = highwayGo.AddComponent<HighwayManager>();
        highway.biomes = Biomes(a);
        highway.chunkLength = 50f;
        highway.initialChunks = 7;
        highway.startBlockadePrefab = a.StartBlockadePrefab;
        highway.carPrefabs = a.CarPrefabs;
        highway.enemyPrefab = a.EnemyPrefab;
        // The pools are clamped to 80..250 by the script; the smallest keeps the start quick.
        highway.totalCarsInPool = 80;
        highway.totalEnemiesInPool = 80;
        highway.roadLayerMask = LayerMask.GetMask("Road");
        UnityEngine.StandIn.PlayerLoop.WalkableLayers = highway.roadLayerMask; // the navigation mesh is baked from the road

        var dayNightGo = new GameObject("DayNightCycle");
        dayNightGo.AddComponent<NetworkObject>();
        var dayNight = dayNightGo.AddComponent<DayNightCycle>();
        dayNight.directionalLight = sun;
        var groundFog = Child(dayNightGo, "GroundFog", new Vector3(0f, 0.5f, 0f));
        dayNight.groundFogParticles = groundFog.AddComponent<ParticleSystem>();

        var fogZoneGo = new GameObject("FogZoneManager");
        fogZoneGo.AddComponent<NetworkObject>();
        var fogZone = fogZoneGo.AddComponent<FogZoneManager>();
        fogZone.fogWallSprite = a.FogWallSprite;
        fogZone.fogMaterial = a.FogMaterial;

        var atmosphereGo = new GameObject("HighwayAtmosphere");
        atmosphereGo.AddComponent<HighwayAtmosphere>();

        var fogVisGo = new GameObject("FogVisualizer");
        fogVisGo.transform.position = new Vector3(0f, 30f, -100f);
        var fogVis = fogVisGo.AddComponent<FogVisualizer>(); // adds its ParticleSystem
        fogVis.fogColorOverTime = FogGradient();
        var dangerLight = Child(fogVisGo, "DangerLight", new Vector3(0f, 0f, 140f)).AddComponent<Light>();
        dangerLight.type = LightType.Point;
        dangerLight.color = new Color(1f, 0.15f, 0.1f);
        dangerLight.range = 80f;
        dangerLight.intensity = 10f;

        var volumeGo = new GameObject("Global Volume");
        var volume = volumeGo.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var horrorGo = new GameObject("HorrorAtmosphereURP");
        var horror = horrorGo.AddComponent<HorrorAtmosphereURP>();
        SetInspectorField(horror, "postProcessVolume", volume);

        new GameObject("MatchDebriefManager").AddComponent<MatchDebriefManager>();
    }


    /// <summary>What the arsenal lists besides the weapons: every other item asset.</summary>
    static ItemData[] ArsenalItems(SceneAssets a)
    {
        var items = new List<ItemData>();
        foreach (var item in a.AllItems) if (!(item is WeaponData)) items.Add(item);
        return items.ToArray();
    }

    static Gradient FogGradient()
    {
        var g = new Gradient();
        g.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.1f, 0.12f, 0.18f), 0f),
                new GradientColorKey(new Color(0.75f, 0.78f, 0.8f), 0.5f),
                new GradientColorKey(new Color(0.1f, 0.12f, 0.18f), 1f),
            },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        return g;
    }

    /// <summary>
    /// The biomes of the highway, each with its main and transfer chunk prefabs, its sounds and its
    /// enemy skins. A biome lasts 3 to 5 chunks, so a walk reaches the next biome soon.
    /// </summary>
    static BiomeData[] Biomes(SceneAssets a)
    {
        var list = new List<BiomeData>();
        foreach (var type in a.BiomeTypes)
        {
            string n = type.ToString();
            EnemySkinConfig[] Skins(string tier, Color c) => new[] { new EnemySkinConfig { skinSprite = Spr("Enemy_" + n + "_" + tier, c, 4, 8, 1f, 0f), scale = 0.25f } };
            list.Add(new BiomeData
            {
                biomeType = type,
                biomeName = BiomeDisplayName(type),
                minChunks = 3,
                maxChunks = 5,
                chunkPrefab = a.ChunkPrefabs[type],
                chunkPrefabs = new[] { a.ChunkPrefabs[type] },
                transferPrefab = a.TransferChunkPrefabs[type],
                transferPrefabs = new[] { a.TransferChunkPrefabs[type] },
                biomeAmbientClips = Clips("Ambient_" + n, 2, 3f),
                biomeLoopClip = Clip("AmbientLoop_" + n, 10f),
                skyClips = Clips("Sky_" + n, 2, 6f),
                biomeSkinsTier1 = Skins("Tier1", new Color(0.45f, 0.4f, 0.3f)),
                biomeSkinsTier2 = Skins("Tier2", new Color(0.3f, 0.35f, 0.3f)),
                biomeSkinsTier3 = Skins("Tier3", new Color(0.15f, 0.15f, 0.2f)),
                biomeSkinsExploder = Skins("Exploder", new Color(0.6f, 0.2f, 0.1f)),
            });
        }
        return list.ToArray();
    }

    static string BiomeDisplayName(BiomeType type)
    {
        switch (type)
        {
            case BiomeType.Outskirts: return "Outskirts";
            case BiomeType.AridDesert: return "Arid Desert";
            case BiomeType.LowlandMarsh: return "Lowland Marsh";
            default: return type.ToString();
        }
    }
}
