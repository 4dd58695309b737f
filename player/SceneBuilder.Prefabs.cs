// The scene builder's prefabs: the player, the enemy, cars, highway chunks per biome, the start
// blockade, bullets, decals, pickups, the delivery crate, grenades and the explosion effect, with
// what their scripts look up (components, named children, layers) and what the inspector assigns.
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;

public static partial class SceneBuilder
{
    // ---------------------------------------------------------------- small props and effects

    static GameObject SpritePrefab(string name, Color color, int w, int h, float ppu, string layer = "Default")
    {
        // World size is pixels divided by ppu: 4 px at 16 ppu is 0.25 units.
        var go = PlayerLoop.CreatePrefab(name);
        go.layer = Layer(layer);
        go.AddComponent<SpriteRenderer>().sprite = Spr(name, color, w, h, ppu);
        return go;
    }

    static GameObject DecalPrefab(string name, Color color, float lifeTime)
    {
        // Every decal is 4x4 px at 16 ppu, which is 0.25 units square, on the Decal layer.
        // Scorches last 30 s; holes and blood last 15 s.
        var go = SpritePrefab(name, color, 4, 4, 16f, "Decal");
        go.AddComponent<DecalLife>().lifeTime = lifeTime;
        return go;
    }

    static void MakeEffects(SceneAssets a)
    {
        // 4 px at 64 ppu gives a 0.0625-unit bullet. Ignore Raycast keeps it out of default
        // raycasts.
        a.BulletPrefab = SpritePrefab("Bullet", new Color(1f, 0.85f, 0.4f), 4, 4, 64f, "Ignore Raycast");
        a.BulletPrefab.AddComponent<PhysicalBullet>();

        a.BulletHoleDecal = DecalPrefab("BulletHole", new Color(0.1f, 0.1f, 0.1f), 15f);
        a.BloodDecal = DecalPrefab("BloodSplat", new Color(0.5f, 0.05f, 0.05f), 15f);
        // The scorch decal is made before ExplosionFX, which reads it two lines below.
        a.ScorchDecal = DecalPrefab("GroundScorch", new Color(0.08f, 0.06f, 0.05f), 30f);

        a.ExplosionFxPrefab = PlayerLoop.CreatePrefab("ExplosionFX");
        var fx = a.ExplosionFxPrefab.AddComponent<ExplosionFX>();
        fx.groundScorchPrefab = a.ScorchDecal;
        fx.concussionSound = Clip("Explosion_Tinnitus", 2f);
        var flash = Child(a.ExplosionFxPrefab, "Flash", Vector3.up);
        flash.AddComponent<SpriteRenderer>();
        var flipbook = flash.AddComponent<Explosion2D>();
        // Each frame is 4 px at 2 ppu, so 2 units across. Four frames at 15 fps take about 0.27 s
        // per pass.
        flipbook.explosionFrames = new[]
        {
            Spr("Explosion_1", new Color(1f, 0.9f, 0.5f), 4, 4, 2f), Spr("Explosion_2", new Color(1f, 0.6f, 0.2f), 4, 4, 2f),
            Spr("Explosion_3", new Color(0.7f, 0.3f, 0.1f), 4, 4, 2f), Spr("Explosion_4", new Color(0.3f, 0.3f, 0.3f), 4, 4, 2f),
        };
        flipbook.fps = 15f;

        // Made here so that MakeItems can hand these prefabs to Explosive.
        a.GrenadePrefab = GrenadePrefab("Grenade_M67");
        a.ImpactGrenadePrefab = GrenadePrefab("Grenade_RGO");
    }

    /// <summary>The thrown grenade: a networked rigid body that NetworkExplosive arms and detonates.</summary>
    static GameObject GrenadePrefab(string name)
    {
        var g = PlayerLoop.CreatePrefab(name);
        g.AddComponent<NetworkObject>();
        g.AddComponent<NetworkTransform>();
        g.AddComponent<Rigidbody>().useGravity = true;
        g.AddComponent<SphereCollider>().radius = 0.08f;
        g.AddComponent<NetworkExplosive>();
        var visual = Child(g, "Visual", Vector3.zero);
        visual.AddComponent<SpriteRenderer>().sprite = Spr(name + "_Sprite", new Color(0.25f, 0.3f, 0.2f), 4, 4, 24f);
        // Thrown objects stay out of the players' and bullets' rays.
        SetLayer(g, "Ignore Raycast");
        return g;
    }

    static void MakeScenery(SceneAssets a)
    {
        a.GrassPrefab = PlayerLoop.CreatePrefab("Grass");
        a.GrassPrefab.AddComponent<GrassBillboard>();
        // 4 px at 8 ppu is 0.5 units, and the pivot is at the bottom, so the grass stands on the
        // ground.
        Child(a.GrassPrefab, "Sprite", Vector3.zero).AddComponent<SpriteRenderer>().sprite = Spr("Grass_Sprite", new Color(0.3f, 0.5f, 0.2f), 4, 4, 8f, 0f);
        a.MossPrefab = SpritePrefab("Moss", new Color(0.25f, 0.4f, 0.2f), 4, 4, 4f);
        a.TrashPrefab = SpritePrefab("Trash", new Color(0.4f, 0.35f, 0.3f), 4, 4, 8f);
        a.BuildingPrefab = PlayerLoop.CreatePrefab("Building");
        a.BuildingPrefab.AddComponent<MeshRenderer>().sharedMaterial = Mat("M_Concrete");
        a.TreePrefab = SpritePrefab("Tree", new Color(0.2f, 0.35f, 0.15f), 4, 8, 1f);
        a.TreePrefab.AddComponent<Billboard>();
        a.VinePrefab = SpritePrefab("PowerLine", new Color(0.1f, 0.1f, 0.1f), 4, 4, 4f);
    }

    // ---------------------------------------------------------------- item visuals and pickups

    /// <summary>A weapon's first-person model: the hand sprite and a socket per attachment slot.</summary>
    static GameObject WeaponViewPrefab(string weaponName)
    {
        var view = PlayerLoop.CreatePrefab("View_" + weaponName);
        Child(view, "Hand", Vector3.zero).AddComponent<SpriteRenderer>().sprite = Spr("Hand_" + weaponName, new Color(0.2f, 0.2f, 0.2f), 8, 4, 16f);
        // The socket names pair with the AttachmentArchetype values used in availableSlots, plus
        // one for the magazine.
        Child(view, "Socket_Sight", new Vector3(0.05f, 0.13f, 0f));
        Child(view, "Socket_Muzzle", new Vector3(0.26f, 0.03f, 0f));
        Child(view, "Socket_Grip", new Vector3(0.1f, -0.08f, 0f));
        Child(view, "Socket_Laser", new Vector3(0.16f, 0.01f, 0f));
        Child(view, "Socket_Stock", new Vector3(-0.24f, 0f, 0f));
        Child(view, "Socket_Magazine", new Vector3(0.02f, -0.1f, 0f));
        return view;
    }

    static GameObject AttachmentViewPrefab(string attachmentName)
    {
        var view = PlayerLoop.CreatePrefab("AttView_" + attachmentName);
        view.AddComponent<SpriteRenderer>().sprite = Spr("Att_" + attachmentName, new Color(0.15f, 0.15f, 0.15f), 4, 2, 16f);
        Child(view, "AnchorPoint", new Vector3(0f, -0.06f, 0f));
        return view;
    }

    /// <summary>What an item becomes on the ground: a networked PickupItem on the Loot layer.</summary>
    static GameObject DropPrefab(ItemData item)
    {
        var drop = PlayerLoop.CreatePrefab("Drop_" + item.itemName);
        drop.AddComponent<NetworkObject>();
        drop.AddComponent<NetworkTransform>();
        drop.AddComponent<Rigidbody>();
        var box = drop.AddComponent<BoxCollider>();
        // The collider grows by 0.25 per grid cell: a 3x3 vest gives 0.75 x 0.2 x 0.75, and a 1x1
        // box gives 0.25 square.
        box.size = new Vector3(0.25f * item.gridWidth, 0.2f, 0.25f * item.gridHeight);
        drop.AddComponent<PickupItem>().itemData = item;
        Child(drop, "Visual", Vector3.zero).AddComponent<SpriteRenderer>().sprite = SprFrom(item.icon);
        SetLayer(drop, "Loot");
        return drop;
    }

    static GameObject MakeDeliveryCrate(SceneAssets a)
    {
        var crate = PlayerLoop.CreatePrefab("DeliveryCrate");
        crate.AddComponent<NetworkObject>();
        crate.AddComponent<NetworkTransform>();
        crate.AddComponent<Rigidbody>();
        var box = crate.AddComponent<BoxCollider>();
        box.size = new Vector3(1f, 0.8f, 1f);
        // The collider is centred at half its height, so the crate's bottom sits on the pivot.
        box.center = new Vector3(0f, 0.4f, 0f);
        var loot = crate.AddComponent<LootContainer>();
        loot.containerName = "MIL-TEC DELIVERY";
        loot.openSound = Clip("Crate_Open", 0.6f);
        loot.impactSound = Clip("Crate_Impact", 0.5f);
        Child(crate, "Visual", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = Mat("M_Crate");
        SetLayer(crate, "Loot");
        return crate;
    }

    // ---------------------------------------------------------------- the world

    static LootItemSetup Loot(ItemData item, float chance, int min, int max)
        => new LootItemSetup { item = item, isMagazine = item is MagazineData, spawnChance = chance, minAmount = min, maxAmount = max, maxMagCapacity = item.maxCapacity };

    /// <summary>
    /// A parked car: crew seats and exits, the colliders generated in the editor
    /// (ProceduralCarColliders' container), a nav obstacle, a body that takes the random colour,
    /// engine and radio audio, and a trunk to search once abandoned.
    /// </summary>
    static GameObject MakeCar(SceneAssets a, string name, Vector3 size)
    {
        var car = PlayerLoop.CreatePrefab(name);
        car.AddComponent<NetworkObject>();
        car.AddComponent<NetworkTransform>();

        var body = Child(car, "Body", Vector3.zero);
        body.AddComponent<MeshRenderer>().sharedMaterial = Mat("M_CarBody");

        // The child name comes from ProceduralCarColliders.CONTAINER_NAME rather than a literal,
        // so the two cannot drift apart.
        var colliders = Child(car, ProceduralCarColliders.CONTAINER_NAME, Vector3.zero);
        var main = Child(colliders, "Col_Body", Vector3.zero).AddComponent<BoxCollider>();
        main.size = size;
        // Centring at half height puts the box's bottom on the pivot.
        main.center = new Vector3(0f, size.y * 0.5f, 0f);

        float halfW = size.x * 0.5f, halfL = size.z * 0.5f;
        var seats = new List<Transform>
        {
            Child(car, "SeatPoint_Driver", new Vector3(-0.4f, 0.45f, 0.3f)).transform,
            Child(car, "SeatPoint_Passenger", new Vector3(0.4f, 0.45f, 0.3f)).transform,
            Child(car, "SeatPoint_RearLeft", new Vector3(-0.4f, 0.45f, -0.7f)).transform,
            Child(car, "SeatPoint_RearRight", new Vector3(0.4f, 0.45f, -0.7f)).transform,
        };
        // Exits sit 1 m beyond the sides and 1.2 m beyond the ends. For the 1.9 x 4.6 sedan that
        // puts side exits at x = ±1.95 and end exits at z = ±3.5.
        var exits = new[]
        {
            Child(car, "ExitPoint_Left", new Vector3(-halfW - 1f, 0.9f, 0.3f)).transform,
            Child(car, "ExitPoint_Right", new Vector3(halfW + 1f, 0.9f, 0.3f)).transform,
            Child(car, "ExitPoint_Back", new Vector3(0f, 0.9f, -halfL - 1.2f)).transform,
            Child(car, "ExitPoint_Front", new Vector3(0f, 0.9f, halfL + 1.2f)).transform,
        };

        var carSeats = car.AddComponent<CarSeats>();
        carSeats.seatPoints = seats.ToArray();
        carSeats.exitPoints = exits;
        carSeats.carMainCollider = main;

        var obstacle = car.AddComponent<NavMeshObstacle>();
        // The obstacle is 0.25 larger in x and z than the body: 2.15 x 1.5 x 4.85 for the sedan.
        obstacle.size = size + new Vector3(0.25f, 0f, 0.25f);
        obstacle.center = new Vector3(0f, size.y * 0.5f, 0f);
        car.AddComponent<CarNavObstacle>().useManualSettings = true;
        // "Car" here, in SetLayer below and in Weapon's impact mask must stay the same name.
        car.AddComponent<ProceduralCarColliders>().targetLayerName = "Car";
        car.AddComponent<CarColorRandomizer>();
        var audio = car.AddComponent<VehicleAudio>();
        audio.engineClips = Clips(name + "_Engine", 2, 3f);
        audio.radioClips = Clips(name + "_Radio", 2, 4f);

        var trunk = car.AddComponent<LootContainer>();
        trunk.containerName = "ABANDONED CAR";
        trunk.openSound = Clip(name + "_TrunkOpen", 0.6f);
        trunk.impactSound = Clip(name + "_Impact", 0.5f);
        // Loot copies each item's maxCapacity into maxMagCapacity, so the RifleMag entry gets 30.
        trunk.possibleItems = new List<LootItemSetup>
        {
            Loot(a.Ammo9mm, 45f, 20, 40), Loot(a.Ammo556, 35f, 30, 60), Loot(a.Ammo12Ga, 25f, 8, 16),
            Loot(a.RifleMag, 20f, 1, 1), Loot(a.Medkit, 30f, 1, 1), Loot(a.Food, 40f, 1, 1), Loot(a.Drink, 40f, 1, 1),
            Loot(a.ZipTies, 15f, 1, 1), Loot(a.Grenade, 10f, 1, 1), Loot(a.Helmet, 8f, 1, 1),
        };
        trunk.possibleWeapons = new List<WeaponData> { a.Pistol, a.Smg, a.Rifle, a.Shotgun };

        SetLayer(car, "Car");
        return car;
    }

    /// <summary>
    /// The enemy: a networked nav agent with a kinematic body and a capsule, its body sprite and
    /// weapon sprite children, the skins per tier, its sounds, the kamikaze blast, and the corpse's
    /// loot container.
    /// </summary>
    static GameObject MakeEnemy(SceneAssets a)
    {
        var e = PlayerLoop.CreatePrefab("Enemy");
        e.AddComponent<NetworkObject>();
        e.AddComponent<NetworkTransform>();
        var rb = e.AddComponent<Rigidbody>();
        // Kinematic, so physics does not push the enemy; rotation is frozen as well.
        rb.isKinematic = true;
        rb.constraints = RigidbodyConstraints.FreezeRotation;
        var capsule = e.AddComponent<CapsuleCollider>();
        capsule.height = 2f;
        capsule.radius = 0.35f;
        // The capsule is 2 tall and centred at 1, so its bottom is on the pivot, where the sprites
        // put the feet.
        capsule.center = new Vector3(0f, 1f, 0f);
        var agent = e.AddComponent<NavMeshAgent>();
        agent.speed = 3.5f;
        agent.acceleration = 8f;

        // Enemy sprites are drawn large and scaled down by their skin's scale (0.25): 4x8 units
        // become a 1 m by 2 m body, feet at the pivot.
        EnemySkinConfig Skin(string id, Color c) => new EnemySkinConfig { skinSprite = Spr("Enemy_" + id, c, 4, 8, 1f, 0f), scale = 0.25f };

        var visuals = Child(e, "Visuals", Vector3.zero);
        var body = visuals.AddComponent<SpriteRenderer>();
        body.sortingOrder = 2;
        var weapon = Child(visuals, "WeaponVisual", new Vector3(0.25f, 1f, -0.05f));
        var weaponSr = weapon.AddComponent<SpriteRenderer>();
        // Order 4 is above the body's 2, so the weapon draws over the body.
        weaponSr.sortingOrder = 4;

        var ai = e.AddComponent<EnemyAI>();
        ai.visualsTransform = visuals.transform;
        ai.spriteRenderer = body;
        ai.weaponTransform = weapon.transform;
        ai.weaponSpriteRenderer = weaponSr;
        ai.skinsTier1 = new[] { Skin("Scavenger_A", new Color(0.45f, 0.4f, 0.3f)), Skin("Scavenger_B", new Color(0.4f, 0.35f, 0.3f)) };
        ai.skinsTier2 = new[] { Skin("Mercenary_A", new Color(0.3f, 0.35f, 0.3f)), Skin("Mercenary_B", new Color(0.3f, 0.3f, 0.35f)) };
        ai.skinsTier3 = new[] { Skin("Elite_A", new Color(0.15f, 0.15f, 0.2f)) };
        ai.skinsExploder = new[] { Skin("Kamikaze_A", new Color(0.6f, 0.2f, 0.1f)) };
        // This reads skinsTier1[0], so skinsTier1 must not be empty.
        body.sprite = ai.skinsTier1[0].skinSprite;
        ai.deadSprite = Spr("Enemy_Dead", new Color(0.3f, 0.1f, 0.1f), 8, 4, 1f, 0f);
        ai.armorHitSound = Clip("Enemy_ArmorHit", 0.3f);
        ai.healSound = Clip("Enemy_Heal", 1f);
        ai.footstepSounds = Clips("Enemy_Step", 3, 0.2f);
        ai.crouchFootstepSounds = Clips("Enemy_CrouchStep", 2, 0.2f);
        ai.jumpSounds = Clips("Enemy_Jump", 2, 0.3f);
        ai.landSounds = Clips("Enemy_Land", 2, 0.3f);
        ai.vaultSound = Clip("Enemy_Vault", 0.4f);
        ai.hurtSounds = Clips("Enemy_Hurt", 2, 0.4f);
        ai.deathSound = Clip("Enemy_Death", 0.8f);
        ai.voiceCombatT1 = Clips("Enemy_VoT1", 2, 0.8f);
        ai.voiceCombatT2 = Clips("Enemy_VoT2", 2, 0.8f);
        ai.voiceCombatT3 = Clips("Enemy_VoT3", 2, 0.8f);
        ai.voiceKamikazeScream = Clips("Enemy_Scream", 1, 1.2f);
        ai.civilianPanicSounds = Clips("Civilian_Panic", 2, 0.8f);
        ai.carChatterSounds = Clips("Enemy_Chatter", 2, 1.2f);
        // Reads the explosion and scorch prefabs that MakeEffects made, so MakeEffects must run
        // before MakeEnemy.
        ai.explosionVfxPrefab = a.ExplosionFxPrefab;
        ai.explosionSound = Clip("Kamikaze_Explosion", 1.5f);
        ai.kamikazeScorchPrefab = a.ScorchDecal;
        ai.kamikazeConcussionSound = Clip("Kamikaze_Tinnitus", 2f);

        var corpse = e.AddComponent<LootContainer>();
        corpse.containerName = "CORPSE";
        corpse.openSound = Clip("Corpse_Search", 0.6f);

        SetLayer(e, "Enemy");
        return e;
    }

    /// <summary>
    /// A highway chunk: the road (on the Road layer) between two walls, grass and scenery spawners,
    /// the seam link, and a trigger over the chunk that tells the atmosphere which biome the player
    /// is in.
    /// </summary>
    static GameObject MakeChunk(SceneAssets a, BiomeType biome, bool transfer)
    {
        // One length and one width feed ChunkSettings, ChunkScenery, the road, the walls and the
        // trigger, so all of them stay in step.
        const float length = 50f, width = 16f;
        // The names come from the enum, for example "Chunk_Outskirts" or
        // "TransferChunk_AridDesert".
        var chunk = PlayerLoop.CreatePrefab((transfer ? "TransferChunk_" : "Chunk_") + biome);
        chunk.AddComponent<NetworkObject>();
        var settings = chunk.AddComponent<ChunkSettings>();
        settings.chunkLength = length;
        settings.bridgeWidth = width;

        var grass = chunk.AddComponent<GrassSpawner>();
        grass.grassPrefabs = new[] { a.GrassPrefab };
        grass.grassPoolSize = 16;
        grass.mossPrefabs = new[] { a.MossPrefab };
        grass.mossPoolSize = 8;
        grass.trashPrefabs = new[] { a.TrashPrefab };
        grass.trashPoolSize = 4;

        var scenery = chunk.AddComponent<ChunkScenery>();
        scenery.buildingPrefabs = new[] { a.BuildingPrefab };
        scenery.treePrefabs = new[] { a.TreePrefab };
        scenery.vinePrefabs = new[] { a.VinePrefab };
        scenery.chunkLength = length;

        var road = Child(chunk, "Road", Vector3.zero);
        road.layer = Layer("Road");
        var roadBox = road.AddComponent<BoxCollider>();
        roadBox.size = new Vector3(width, 1f, length);
        // The road box is 1 thick and centred at -0.5, so its top face is at y = 0.
        roadBox.center = new Vector3(0f, -0.5f, 0f);
        road.AddComponent<MeshRenderer>().sharedMaterial = Mat("M_Road_" + biome);

        foreach (float side in new[] { -1f, 1f })
        {
            // Walls sit at ±(8 + 0.5) = ±8.5 and are 1 wide, so their inner faces meet the road
            // edges at ±8. Each is 3 tall, from y = 0.
            var wall = Child(chunk, side < 0 ? "Wall_Left" : "Wall_Right", new Vector3(side * (width * 0.5f + 0.5f), 0f, 0f));
            var wallBox = wall.AddComponent<BoxCollider>();
            wallBox.size = new Vector3(1f, 3f, length);
            wallBox.center = new Vector3(0f, 1.5f, 0f);
        }

        if (transfer)
        {
            // A transfer chunk marks the border between biomes with an overhead sign.
            Child(chunk, "GatewaySign", new Vector3(0f, 6f, 0f)).AddComponent<MeshRenderer>().sharedMaterial = Mat("M_GatewaySign");
        }

        // The trigger stays out of rays (Ignore Raycast), as triggers usually are.
        var triggerGo = Child(chunk, "BiomeTrigger", Vector3.zero);
        triggerGo.layer = Layer("Ignore Raycast");
        var trigger = triggerGo.AddComponent<BiomeTrigger>(); // adds its BoxCollider and Rigidbody
        trigger.biomeType = biome;
        // These GetComponent calls depend on BiomeTrigger having added both components; otherwise
        // they return null.
        var triggerBox = triggerGo.GetComponent<BoxCollider>();
        triggerBox.isTrigger = true;
        // The trigger covers the whole chunk footprint, 10 tall from y = 0.
        triggerBox.size = new Vector3(width, 10f, length);
        triggerBox.center = new Vector3(0f, 5f, 0f);
        var triggerBody = triggerGo.GetComponent<Rigidbody>();
        triggerBody.isKinematic = true;
        triggerBody.useGravity = false;
        return chunk;
    }

    static GameObject MakeStartBlockade()
    {
        var b = PlayerLoop.CreatePrefab("StartBlockade");
        b.AddComponent<NetworkObject>();
        b.AddComponent<NetworkTransform>();
        var box = b.AddComponent<BoxCollider>();
        // 17 wide spans ±8.5, reaching the centres of the walls on a 16-wide road.
        box.size = new Vector3(17f, 3f, 1f);
        box.center = new Vector3(0f, 1.5f, 0f);
        b.AddComponent<MeshRenderer>().sharedMaterial = Mat("M_Barrier");
        return b;
    }

    // ---------------------------------------------------------------- the player

    static ShopEntry Entry(ItemData item) => new ShopEntry { itemData = item, price = item.price, overrideAutoPrice = false };

    static List<ShopEntry> Entries(params ItemData[] items)
    {
        var list = new List<ShopEntry>();
        foreach (var i in items) list.Add(Entry(i));
        return list;
    }

    /// <summary>
    /// The networked player (NetworkConfig.PlayerPrefab): every component its scripts require or
    /// look up, on the Player layer, with its body sprite child "VisualSprite".
    /// </summary>
    static GameObject MakePlayer(SceneAssets a)
    {
        // Reads the delivery crate, every item and the operators, so it must run after they are
        // built.
        var p = PlayerLoop.CreatePrefab("Player");
        p.AddComponent<NetworkObject>();
        p.AddComponent<ClientNetworkTransform>();
        var cc = p.AddComponent<CharacterController>();
        cc.height = 2f;
        cc.radius = 0.4f;
        cc.center = new Vector3(0f, 1f, 0f);

        // PlayerController first: its OnNetworkSpawn makes the camera the others look for.
        p.AddComponent<PlayerController>();
        p.AddComponent<PlayerCombat>();

        var shop = p.AddComponent<TacticalShopUI>();
        // Same order as a.Weapons, and it includes the locked AK-12.
        shop.weaponsList = Entries(a.Pistol, a.Smg, a.Rifle, a.Dmr, a.Sniper, a.Lmg, a.Shotgun, a.LockedRifle);
        shop.ammoList = Entries(a.Ammo9mm, a.Ammo46, a.Ammo556, a.Ammo556AP, a.Ammo545, a.Ammo308, a.Ammo338, a.Ammo762R, a.Ammo12Ga);
        shop.magazinesList = Entries(a.PistolMag, a.SmgMag, a.RifleMag, a.RifleDrumMag, a.DmrMag, a.SniperMag, a.LmgMag);
        shop.medsList = Entries(a.Medkit, a.SurgicalKit, a.ArmorRepair, a.Stimulant);
        shop.armorList = Entries(a.Helmet, a.Vest, a.HeavyVest);
        shop.attachmentsList = Entries(a.Attachments);
        shop.miscList = Entries(a.Grenade, a.ImpactGrenade, a.ZipTies);
        shop.provisionsList = Entries(a.Food, a.Drink);
        shop.deliveryCratePrefab = a.DeliveryCratePrefab;

        var inv = p.AddComponent<TacticalInventoryUI>();
        // This is a copy, so items added to AllItems later would not reach the inventory.
        inv.allGameItems = new List<ItemData>(a.AllItems);
        inv.defaultAmmoBoxData = a.Ammo556;

        p.AddComponent<TacticalModUI>();

        var visual = Child(p, "VisualSprite", Vector3.zero);
        var bodySr = visual.AddComponent<SpriteRenderer>();
        // The player starts on the Trooper's first skin; the Trooper is index 1 in Operators.
        bodySr.sprite = a.Trooper.skins[0].bodySprite;
        bodySr.sortingOrder = 2;
        visual.AddComponent<Billboard>(); // PlayerSkinManager takes it off the player's own sprite

        var skins = p.AddComponent<PlayerSkinManager>();
        // This is the same array, so its order is the one NetworkMenu.SelectedSkinIndex indexes.
        skins.availableSkins = a.Operators;
        skins.playerSpriteRenderer = bodySr;

        var sound = p.AddComponent<PlayerSoundManager>();
        sound.armorHitSound = Clip("Player_ArmorHit", 0.3f);
        sound.jumpSounds = Clips("Player_Jump", 2, 0.3f);
        sound.landSounds = Clips("Player_Land", 2, 0.3f);
        sound.crouchFootstepSounds = Clips("Player_CrouchStep", 2, 0.2f);
        sound.uiHover = Clip("UI_Hover", 0.1f);
        sound.uiClick = Clip("UI_Click", 0.1f);
        sound.uiError = Clip("UI_Error", 0.2f);
        sound.uiBuy = Clip("UI_Buy", 0.3f);
        sound.itemGrab = Clip("UI_Grab", 0.15f);
        sound.itemPlace = Clip("UI_Place", 0.15f);
        sound.ammoLoad = Clip("UI_AmmoLoad", 0.2f);
        sound.medkitUse = Clip("UI_Medkit", 0.5f);
        sound.attachMod = Clip("UI_Attach", 0.3f);
        sound.detachMod = Clip("UI_Detach", 0.3f);
        sound.supplyCall = Clip("UI_SupplyCall", 1f);
        sound.uiSwitchMode = Clip("UI_SwitchMode", 0.15f);

        p.AddComponent<PlayerHUD>();
        p.AddComponent<InGameMenu>();
        var viewModel = p.AddComponent<PlayerWeaponViewModel>();
        var flash = Child(p, "MuzzleFlash", new Vector3(0.12f, 1.5f, 0.9f));
        flash.AddComponent<SpriteRenderer>().sprite = Spr("MuzzleFlash", new Color(1f, 0.8f, 0.3f), 4, 4, 32f);
        var flashLight = flash.AddComponent<Light>();
        flashLight.type = LightType.Point;
        flashLight.range = 6f;
        flashLight.color = new Color(1f, 0.75f, 0.35f);
        viewModel.muzzleFlashObject = flash;
        // Its sounds are placed around this object and follow the owner's biome, so it rides on
        // the player (see the report).
        p.AddComponent<AmbientSoundManager>();

        SetLayer(p, "Player");
        return p;
    }

    // ---------------------------------------------------------------- all at once

    static SceneAssets MakeAssets()
    {
        var a = new SceneAssets();
        a.MenuBackground = Tex("MenuBackground", new Color(0.08f, 0.1f, 0.08f));
        a.LoadingBackground = Tex("LoadingBackground", new Color(0.05f, 0.06f, 0.05f));
        a.MenuHover = Clip("Menu_Hover", 0.1f);
        a.MenuClick = Clip("Menu_Click", 0.15f);
        a.MenuLoop = Clip("Menu_Loop", 8f);
        a.FogWallSprite = Spr("FogWall", new Color(0.8f, 0.85f, 0.8f, 0.8f), 4, 4, 4f);
        a.FogMaterial = Mat("M_Fog");

        // Order matters. MakeEffects makes the prefabs that MakeItems and MakeEnemy read.
        // MakeItems and MakeOperators come before MakeProgression, whose rewards name their
        // assets.
        MakeEffects(a);
        MakeScenery(a);
        MakeItems(a);
        MakeOperators(a);
        MakeProgression(a);

        a.EnemyPrefab = MakeEnemy(a);
        a.CarPrefabs = new[]
        {
            MakeCar(a, "Car_Sedan", new Vector3(1.9f, 1.5f, 4.6f)),
            MakeCar(a, "Car_Van", new Vector3(2.1f, 2.2f, 5.4f)),
        };
        // Each biome in BiomeTypes gets one main chunk and one transfer chunk.
        foreach (var biome in a.BiomeTypes)
        {
            a.ChunkPrefabs[biome] = MakeChunk(a, biome, false);
            a.TransferChunkPrefabs[biome] = MakeChunk(a, biome, true);
        }
        a.StartBlockadePrefab = MakeStartBlockade();
        a.DeliveryCratePrefab = MakeDeliveryCrate(a);
        // The player is built last. Alive checks PlayerPrefab, so a build that stops before this
        // line reads as not alive.
        a.PlayerPrefab = MakePlayer(a);
        // The project's graphics settings: the URP asset the settings' render scale and upscaling reach.
        UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
        return a;
    }
}
