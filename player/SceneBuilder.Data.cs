// The scene builder's data assets: what the project's ScriptableObject assets hold, with the fields
// set as a designer sets them in the inspector. They are made once and kept across scene loads, as
// assets are; they are made again only once they have been destroyed (between tests).
using System.Collections.Generic;
using UnityEngine;

/// <summary>The project's assets and prefabs, as the player's scene builder made them.</summary>
public sealed class SceneAssets
{
    // ---- operators (index = NetworkMenu.SelectedSkinIndex) ----
    public SkinData Breacher, Trooper, Overwatch, Gunner;
    /// <summary>An operator that starts locked (its first skin is not a default one): the gacha's operator lot.</summary>
    public SkinData Specter;
    /// <summary>
    /// Order matters: PlayerSkinManager.availableSkins takes this array as it is, and the class
    /// note ties its index to NetworkMenu.SelectedSkinIndex. Inserting or reordering an operator
    /// changes which one an index picks.
    /// </summary>
    public SkinData[] Operators;

    // ---- weapons, one per category the code branches on, plus one locked rifle ----
    public WeaponData Pistol, Smg, Rifle, Dmr, Sniper, Lmg, Shotgun, LockedRifle;
    /// <summary>
    /// Holds the same eight weapons, in the same order, as the shop's weaponsList in MakePlayer. It
    /// stays null until MakeItems has built every weapon.
    /// </summary>
    public WeaponData[] Weapons;

    // ---- magazines and ammunition ----
    public MagazineData PistolMag, SmgMag, RifleMag, RifleDrumMag, DmrMag, SniperMag, LmgMag;
    public ItemData Ammo9mm, Ammo46, Ammo556, Ammo556AP, Ammo545, Ammo308, Ammo338, Ammo762R, Ammo12Ga;

    // ---- equipment and consumables ----
    public ArmorData Helmet, Vest, HeavyVest;
    public MedkitData Medkit, SurgicalKit, Food, Drink, ArmorRepair, Stimulant, ZipTies;
    public ExplosiveData Grenade, ImpactGrenade;

    // ---- attachments, at least one of each archetype ----
    public ItemData RedDot, Scope4x, Foregrip, Suppressor, Stock, Flashlight, Laser;
    public ItemData[] Attachments;

    /// <summary>Every item asset (TacticalInventoryUI.allGameItems).</summary>
    public List<ItemData> AllItems = new List<ItemData>();

    // ---- progression data ----
    public BattlePassData BattlePass;
    public GachaBannerData Banner;

    // ---- prefabs ----
    public GameObject PlayerPrefab, EnemyPrefab, StartBlockadePrefab, DeliveryCratePrefab;
    public GameObject[] CarPrefabs;
    public GameObject BulletPrefab, BulletHoleDecal, BloodDecal, ScorchDecal, ExplosionFxPrefab;
    public GameObject GrenadePrefab, ImpactGrenadePrefab;
    public GameObject GrassPrefab, MossPrefab, TrashPrefab, BuildingPrefab, TreePrefab, VinePrefab;
    /// <summary>Per biome, the main chunk prefab and the transfer chunk prefab.</summary>
    public Dictionary<BiomeType, GameObject> ChunkPrefabs = new Dictionary<BiomeType, GameObject>();
    public Dictionary<BiomeType, GameObject> TransferChunkPrefabs = new Dictionary<BiomeType, GameObject>();
    /// <summary>
    /// These are the only biomes MakeAssets builds a main and a transfer chunk for. A biome left
    /// out of this list has no entry in either dictionary.
    /// </summary>
    public BiomeType[] BiomeTypes = { BiomeType.Outskirts, BiomeType.AridDesert, BiomeType.LowlandMarsh };

    // ---- art shared by scene objects ----
    public Texture2D MenuBackground, LoadingBackground;
    public AudioClip MenuHover, MenuClick, MenuLoop;
    public Sprite FogWallSprite;
    public Material FogMaterial;

    /// <summary>False once Unity would have unloaded them (destroyed between tests).</summary>
    public bool Alive => Breacher != null && Rifle != null && Banner != null && PlayerPrefab != null && EnemyPrefab != null;

    /// <summary>
    /// Returns the first item whose itemName matches exactly, or null. Null entries are skipped,
    /// and Unity's == reports destroyed objects as null, so destroyed items are skipped too. Every
    /// name built here is unique; a duplicate would be hidden behind whichever was created first.
    /// </summary>
    public ItemData FindItem(string itemName) => AllItems.Find(i => i != null && i.itemName == itemName);
}

public static partial class SceneBuilder
{
    /// <summary>
    /// Every item is built through here, so AllItems holds the items in creation order. Each item
    /// gets an icon named "Icon_" + itemName. The asset name is kept equal to itemName, which is
    /// what FindItem searches by.
    /// </summary>
    static T Item<T>(SceneAssets a, string itemName, string description, int price, int gridW, int gridH) where T : ItemData
    {
        var item = ScriptableObject.CreateInstance<T>();
        item.name = itemName;
        item.itemName = itemName;
        item.description = description;
        item.price = price;
        item.gridWidth = gridW;
        item.gridHeight = gridH;
        item.icon = Tex("Icon_" + itemName, new Color(0.6f, 0.6f, 0.55f));
        a.AllItems.Add(item);
        return item;
    }

    /// <summary>
    /// maxCapacity is the number of rounds in the box. For example, "5.56x45mm M995 AP" is 60
    /// rounds at penetration 5 and costs 1600.
    /// </summary>
    static ItemData AmmoBox(SceneAssets a, string itemName, AmmoCaliber caliber, int rounds, int penetration, int price)
    {
        var box = Item<ItemData>(a, itemName, "Box of " + ItemData.GetCaliberDisplayName(caliber) + " rounds.", price, 1, 1);
        box.type = ItemType.AmmoBox;
        box.caliber = caliber;
        box.maxCapacity = rounds;
        box.ammoPenetration = penetration;
        return box;
    }

    static MagazineData Magazine(SceneAssets a, string itemName, AmmoCategory category, int capacity, float reloadTime, ItemData ammo, int gridH)
    {
        // Price grows with capacity as 60 + capacity * 3: the 30-round STANAG costs 150 and the
        // 100-round PKM box costs 360. Every magazine is one cell wide; only the height varies.
        var mag = Item<MagazineData>(a, itemName, "Detachable magazine.", 60 + capacity * 3, 1, gridH);
        mag.ammoCategory = category;
        mag.maxCapacity = capacity;
        mag.reloadTime = reloadTime;
        // This points at an ammo box built earlier, so MakeItems must build the ammo before the
        // magazines.
        mag.ammoBoxTemplate = ammo;
        mag.reloadOutSound = Clip(itemName + "_MagOut", 0.3f);
        mag.reloadInSound = Clip(itemName + "_MagIn", 0.3f);
        mag.magDrawSound = Clip(itemName + "_Draw", 0.2f);
        mag.magHolsterSound = Clip(itemName + "_Holster", 0.2f);
        mag.roundInsertSound = Clip(itemName + "_RoundIn", 0.1f);
        mag.roundExtractSound = Clip(itemName + "_RoundOut", 0.1f);
        return mag;
    }

    /// <summary>
    /// Reads a.BulletPrefab, a.BulletHoleDecal and a.BloodDecal, so MakeEffects must run first or
    /// these fields stay null.
    /// </summary>
    static WeaponData Weapon(SceneAssets a, string itemName, WeaponCategory category, float damage, float fireRate, float range,
        float reloadTime, int gridW, int gridH, int price, params FireMode[] modes)
    {
        var w = Item<WeaponData>(a, itemName, "Service weapon.", price, gridW, gridH);
        w.category = category;
        w.damage = damage;
        w.fireRate = fireRate;
        w.range = range;
        w.reloadTime = reloadTime;
        w.allowedFireModes = new List<FireMode>(modes);
        // Derived from width as 1 + gridW * 0.7: the 2-cell pistol weighs 2.4 kg and a 5-cell
        // rifle weighs 4.5 kg.
        w.weightKg = 1f + gridW * 0.7f;
        w.bulletPrefab = a.BulletPrefab;
        // Derived from range as 120 + range * 0.5: the pistol (range 60) gets 150 and the sniper
        // (range 400) gets 320.
        w.bulletSpeed = 120f + range * 0.5f;
        w.decalPrefab = a.BulletHoleDecal;
        w.bloodPrefab = a.BloodDecal;
        w.viewPrefab = WeaponViewPrefab(itemName);
        // This is the default slot list. Most callers replace it; the AK-12 keeps it.
        w.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Muzzle, AttachmentArchetype.Laser };
        // Every weapon starts with the "weapon_default" skin. A caller that replaces the whole
        // list drops that skin.
        w.skins = new List<WeaponSkinVariant> { WeaponSkin("weapon_default", "Standard Issue", w.icon) };
        w.fireSound = Clip(itemName + "_Fire", 0.5f);
        w.equipSound = Clip(itemName + "_Equip", 0.3f);
        w.unequipSound = Clip(itemName + "_Unequip", 0.3f);
        w.adsSound = Clip(itemName + "_AdsIn", 0.2f);
        w.adsOutSound = Clip(itemName + "_AdsOut", 0.2f);
        w.bulletHitFlesh = Clip(itemName + "_HitFlesh", 0.3f);
        w.bulletHitEnv = Clip(itemName + "_HitEnv", 0.3f);
        w.shellCasingClips = Clips(itemName + "_Casing", 2, 0.3f);
        w.bulletFlightLoop = Clip(itemName + "_Flight", 1f);
        w.bulletFlybyClips = Clips(itemName + "_Flyby", 2, 0.3f);
        // The "Car" layer name must match the layer MakeCar puts cars on. LayerMask.GetMask
        // returns 0 for an unknown name, and this entry would then match nothing.
        w.layerImpactSounds = new List<LayerImpactSound>
        {
            new LayerImpactSound { layerMask = LayerMask.GetMask("Car"), impactClips = Clips(itemName + "_HitMetal", 2, 0.3f) },
        };
        return w;
    }

    static WeaponSkinVariant WeaponSkin(string skinId, string skinName, Texture2D icon)
        => new WeaponSkinVariant { skinId = skinId, skinName = skinName, icon = icon };

    static ItemData Attachment(SceneAssets a, string itemName, AttachmentArchetype archetype, int price, int gridW)
    {
        var att = Item<ItemData>(a, itemName, "Weapon attachment.", price, gridW, 1);
        att.type = ItemType.Attachment;
        att.attachmentArchetype = archetype;
        att.attachmentViewPrefab = AttachmentViewPrefab(itemName);
        return att;
    }

    static MedkitData Consumable(SceneAssets a, string itemName, ItemType type, int capacity, float health, float stamina,
        float armorRepair, float hunger, float water, int price)
    {
        var m = Item<MedkitData>(a, itemName, "Field supply.", price, 1, 1);
        m.type = type;
        m.maxCapacity = capacity;
        m.healthPerSecond = health;
        m.staminaRestore = stamina;
        m.armorRepairPerSecond = armorRepair;
        m.hungerPerSecond = hunger;
        m.waterPerSecond = water;
        // The sprite is cut from the icon that Item has just made, so this line must follow that
        // call.
        m.consumableSprite = SprFrom(m.icon);
        m.openSound = Clip(itemName + "_Open", 0.3f);
        m.useLoopSound = Clip(itemName + "_UseLoop", 1f);
        m.closeSound = Clip(itemName + "_Close", 0.3f);
        return m;
    }

    static ArmorData Armor(SceneAssets a, string itemName, EquipSlot slot, int durability, float absorption, float fullBlock,
        float speedModifier, int gridW, int gridH, int price)
    {
        var ar = Item<ArmorData>(a, itemName, "Ballistic protection.", price, gridW, gridH);
        ar.equipSlot = slot;
        ar.armorDurability = durability;
        ar.maxCapacity = durability; // what ArmorData.OnValidate keeps in step in the editor
        ar.damageAbsorptionPercent = absorption;
        ar.fullBlockChancePercent = fullBlock;
        ar.speedModifierPercent = speedModifier;
        ar.armorCustomSprite = SprFrom(ar.icon);
        ar.drawSound = Clip(itemName + "_Draw", 0.3f);
        ar.equipFinishSound = Clip(itemName + "_Equip", 0.3f);
        ar.unequipStartSound = Clip(itemName + "_Unequip", 0.3f);
        ar.holsterSound = Clip(itemName + "_Holster", 0.3f);
        return ar;
    }

    static ExplosiveData Explosive(SceneAssets a, string itemName, bool impact, GameObject physicalPrefab, float damage, float radius,
        float fuse, int penetration, int price)
    {
        var e = Item<ExplosiveData>(a, itemName, "Hand grenade.", price, 1, 1);
        e.isImpact = impact;
        e.physicalPrefab = physicalPrefab;
        // Reads a.ExplosionFxPrefab and a.ScorchDecal, and callers pass a.GrenadePrefab;
        // MakeEffects makes all three.
        e.explosionVfxPrefab = a.ExplosionFxPrefab;
        e.explosionSound = Clip(itemName + "_Explosion", 1.5f);
        e.groundScorchPrefab = a.ScorchDecal;
        e.concussionSound = Clip(itemName + "_Tinnitus", 2f);
        e.damage = damage;
        e.explosionRadius = radius;
        e.fuseTime = fuse;
        e.penetration = penetration;
        // Armour damage is 60% of the blast damage: the M67's 140 gives 84 and the RGO's 120 gives
        // 72.
        e.armorDurabilityDamage = damage * 0.6f;
        e.maxCapacity = 1;
        return e;
    }

    /// <summary>
    /// The creation order here becomes the order of AllItems, and so of
    /// TacticalInventoryUI.allGameItems. The ammo comes before the magazines that point at it, and
    /// the drop prefabs are made last, once every item exists.
    /// </summary>
    static void MakeItems(SceneAssets a)
    {
        // Ammunition: the caliber decides the ammo class (ItemData.GetEffectiveAmmoCategory).
        a.Ammo9mm = AmmoBox(a, "9x19mm FMJ", AmmoCaliber.Caliber_9x19, 50, 2, 300);
        a.Ammo46 = AmmoBox(a, "4.6x30mm FMJ", AmmoCaliber.Caliber_46x30, 60, 3, 450);
        a.Ammo556 = AmmoBox(a, "5.56x45mm M855", AmmoCaliber.Caliber_556x45, 60, 3, 600);
        // Same caliber and box size as the M855. Only the penetration (5 against 3) and the price
        // differ.
        a.Ammo556AP = AmmoBox(a, "5.56x45mm M995 AP", AmmoCaliber.Caliber_556x45, 60, 5, 1600);
        a.Ammo545 = AmmoBox(a, "5.45x39mm 7N6", AmmoCaliber.Caliber_545x39, 60, 3, 550);
        a.Ammo308 = AmmoBox(a, ".308 Win Match", AmmoCaliber.Caliber_308Win, 40, 4, 900);
        a.Ammo338 = AmmoBox(a, ".338 Lapua Magnum", AmmoCaliber.Caliber_338Lapua, 20, 6, 1800);
        a.Ammo762R = AmmoBox(a, "7.62x54R LPS", AmmoCaliber.Caliber_762x54R, 100, 4, 1200);
        a.Ammo12Ga = AmmoBox(a, "12 Gauge Buckshot", AmmoCaliber.Shell_12Gauge, 24, 1, 250);

        // Magazines match by ammo class (MagazineData clears their caliber).
        a.PistolMag = Magazine(a, "M17 17-Round Magazine", AmmoCategory.Pistol, 17, 1.2f, a.Ammo9mm, 1);
        a.SmgMag = Magazine(a, "MP7 40-Round Magazine", AmmoCategory.SMG, 40, 1.4f, a.Ammo46, 2);
        a.RifleMag = Magazine(a, "STANAG 30-Round Magazine", AmmoCategory.Assault, 30, 1.6f, a.Ammo556, 2);
        // Shares the Assault class and the 5.56 box with the 30-round magazine, so by the
        // ammo-class rule it fits whatever that magazine fits. Its price is 60 + 60 * 3 = 240.
        a.RifleDrumMag = Magazine(a, "STANAG 60-Round Drum", AmmoCategory.Assault, 60, 2.4f, a.Ammo556, 2);
        a.DmrMag = Magazine(a, "SR-25 20-Round Magazine", AmmoCategory.Marksman, 20, 1.8f, a.Ammo308, 2);
        a.SniperMag = Magazine(a, "AXMC 5-Round Magazine", AmmoCategory.Sniper, 5, 2.0f, a.Ammo338, 1);
        a.LmgMag = Magazine(a, "PKM 100-Round Box", AmmoCategory.LMG, 100, 3.2f, a.Ammo762R, 2);

        // Weapons: one per category the code branches on. Tier follows damage / fireRate.
        a.Pistol = Weapon(a, "M17 Pistol", WeaponCategory.Pistol, 28f, 0.15f, 60f, 1.2f, 2, 1, 2500, FireMode.Single);
        a.Pistol.defaultMagazine = a.PistolMag;
        a.Pistol.ammoBoxTemplate = a.Ammo9mm;
        a.Pistol.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Muzzle, AttachmentArchetype.Laser };

        a.Smg = Weapon(a, "MP7 SMG", WeaponCategory.SMG, 22f, 0.075f, 80f, 1.4f, 3, 2, 5200, FireMode.Single, FireMode.Burst, FireMode.Auto);
        a.Smg.defaultMagazine = a.SmgMag;
        a.Smg.ammoBoxTemplate = a.Ammo46;
        a.Smg.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle, AttachmentArchetype.Stock, AttachmentArchetype.Laser };
        // This is added after "weapon_default". "mp7_urban" is the skin id the battle pass gives
        // at tier 4.
        a.Smg.skins.Add(WeaponSkin("mp7_urban", "Urban Grey", Tex("Skin_mp7_urban", new Color(0.5f, 0.5f, 0.55f))));

        a.Rifle = Weapon(a, "M4A1 Carbine", WeaponCategory.Assault, 30f, 0.09f, 150f, 1.6f, 4, 2, 7500, FireMode.Single, FireMode.Burst, FireMode.Auto);
        a.Rifle.defaultMagazine = a.RifleMag;
        a.Rifle.ammoBoxTemplate = a.Ammo556;
        a.Rifle.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle, AttachmentArchetype.Stock, AttachmentArchetype.Laser };
        // "m4_woodland" is the skin id of the battle pass tier 2 reward. Keep the two ids in step.
        a.Rifle.skins.Add(WeaponSkin("m4_woodland", "Woodland", Tex("Skin_m4_woodland", new Color(0.3f, 0.4f, 0.2f))));
        // "m4_desert" is the skin id the gacha's weapon-skin lot grants.
        a.Rifle.skins.Add(WeaponSkin("m4_desert", "Desert Tan", Tex("Skin_m4_desert", new Color(0.8f, 0.7f, 0.5f))));

        a.Dmr = Weapon(a, "SR-25 DMR", WeaponCategory.Marksman, 55f, 0.25f, 250f, 1.8f, 5, 2, 9800, FireMode.Single);
        a.Dmr.defaultMagazine = a.DmrMag;
        a.Dmr.ammoBoxTemplate = a.Ammo308;
        a.Dmr.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle, AttachmentArchetype.Stock };

        a.Sniper = Weapon(a, "AXMC Sniper Rifle", WeaponCategory.Sniper, 110f, 1.2f, 400f, 2.2f, 5, 2, 14000, FireMode.Single);
        a.Sniper.defaultMagazine = a.SniperMag;
        a.Sniper.ammoBoxTemplate = a.Ammo338;
        a.Sniper.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Muzzle, AttachmentArchetype.Stock };

        a.Lmg = Weapon(a, "PKM LMG", WeaponCategory.LMG, 32f, 0.075f, 200f, 3.2f, 5, 2, 12500, FireMode.Auto);
        a.Lmg.defaultMagazine = a.LmgMag;
        a.Lmg.ammoBoxTemplate = a.Ammo762R;
        a.Lmg.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle };

        // The shotgun takes loose shells: no magazine, rounds go straight into the tube.
        a.Shotgun = Weapon(a, "M870 Shotgun", WeaponCategory.Shotgun, 14f, 0.8f, 40f, 0.5f, 5, 1, 4200, FireMode.Single);
        a.Shotgun.isShotgun = true;
        a.Shotgun.pelletsCount = 8;
        a.Shotgun.noMagazineRequired = true;
        a.Shotgun.caliber = AmmoCaliber.Shell_12Gauge; // reload takes loose shells of the weapon's own caliber
        a.Shotgun.insertRoundDuration = 0.5f;
        a.Shotgun.maxCapacity = 6;
        a.Shotgun.ammoBoxTemplate = a.Ammo12Ga;
        a.Shotgun.hipSpread = 0.12f;
        a.Shotgun.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Laser };

        // A rifle that starts locked: its first skin is not a default one, so it must be won.
        a.LockedRifle = Weapon(a, "AK-12 Rifle", WeaponCategory.Assault, 33f, 0.1f, 160f, 1.7f, 4, 2, 8200, FireMode.Single, FireMode.Burst, FireMode.Auto);
        a.LockedRifle.defaultMagazine = a.RifleMag;
        a.LockedRifle.ammoBoxTemplate = a.Ammo545;
        // Replaces the whole list, so "weapon_default" is gone. "ak12_factory" is the skin id the
        // gacha's weapon lot grants.
        a.LockedRifle.skins = new List<WeaponSkinVariant> { WeaponSkin("ak12_factory", "Factory Finish", a.LockedRifle.icon) };

        // Built after every weapon exists. MakePlayer's shop lists the same eight weapons in the
        // same order.
        a.Weapons = new[] { a.Pistol, a.Smg, a.Rifle, a.Dmr, a.Sniper, a.Lmg, a.Shotgun, a.LockedRifle };

        // Armour: the slot decides helmet or vest.
        a.Helmet = Armor(a, "PASGT Helmet", EquipSlot.Helmet, 40, 25f, 10f, 0f, 2, 2, 1800);
        a.Vest = Armor(a, "Plate Carrier Vest", EquipSlot.Vest, 80, 40f, 15f, -3f, 3, 3, 4200);
        a.HeavyVest = Armor(a, "Heavy Assault Vest", EquipSlot.Vest, 130, 58f, 20f, -8f, 3, 3, 9000);

        // Medical and provisions (MedkitData, told apart by their rates).
        a.Medkit = Consumable(a, "IFAK Medkit", ItemType.Medkit, 50, 20f, 0f, 0f, 0f, 0f, 600);
        a.SurgicalKit = Consumable(a, "Surgical Kit", ItemType.Medkit, 100, 35f, 0f, 0f, 0f, 0f, 1500);
        a.Food = Consumable(a, "MRE Ration", ItemType.Food, 60, 0f, 0f, 0f, 15f, 0f, 200);
        a.Drink = Consumable(a, "Water Canteen", ItemType.Drink, 60, 0f, 0f, 0f, 0f, 20f, 150);
        a.ArmorRepair = Consumable(a, "Armor Repair Kit", ItemType.Medkit, 60, 0f, 0f, 12f, 0f, 0f, 900);
        a.Stimulant = Consumable(a, "Adrenaline Shot", ItemType.Medkit, 30, 0f, 40f, 0f, 0f, 0f, 700);
        // The code knows the zip ties by this exact name; their charges count the ties left.
        a.ZipTies = Consumable(a, "Zip Ties", ItemType.Medkit, 5, 0f, 0f, 0f, 0f, 0f, 150);
        // Replaces the generic "Field supply." text that Consumable sets.
        a.ZipTies.description = "Restraints for rescuing civilians.";

        // Explosives.
        a.Grenade = Explosive(a, "M67 Frag Grenade", false, a.GrenadePrefab, 140f, 8f, 3f, 4, 800);
        a.ImpactGrenade = Explosive(a, "RGO Impact Grenade", true, a.ImpactGrenadePrefab, 120f, 7f, 3f, 3, 950);

        // Attachments, at least one per archetype.
        a.RedDot = Attachment(a, "Red Dot Sight", AttachmentArchetype.Sight, 600, 1);
        a.RedDot.adsZoomMultiplier = 1.2f;
        a.RedDot.adsSpeedModifier = 1.05f;
        a.Scope4x = Attachment(a, "4x ACOG Scope", AttachmentArchetype.Sight, 1400, 2);
        a.Scope4x.adsZoomMultiplier = 4f;
        a.Scope4x.adsSpeedModifier = 0.85f;
        a.Foregrip = Attachment(a, "Vertical Foregrip", AttachmentArchetype.Grip, 500, 1);
        a.Foregrip.verticalRecoilModifier = 0.85f;
        a.Suppressor = Attachment(a, "Suppressor", AttachmentArchetype.Muzzle, 900, 2);
        a.Suppressor.spreadModifier = 0.95f;
        a.Suppressor.horizontalRecoilModifier = 0.9f;
        a.Stock = Attachment(a, "Tactical Stock", AttachmentArchetype.Stock, 550, 1);
        a.Stock.horizontalRecoilModifier = 0.85f;
        a.Flashlight = Attachment(a, "Tactical Flashlight", AttachmentArchetype.Laser, 400, 1);
        // Shares the Laser archetype with the PEQ-15, so it fits only weapons whose availableSlots
        // include Laser: the pistol, the SMG, the M4, the shotgun and the AK-12 (which keeps the
        // default list).
        a.Flashlight.isFlashlight = true;
        a.Flashlight.lightRange = 40f;
        a.Flashlight.lightAngle = 50f;
        a.Laser = Attachment(a, "PEQ-15 Laser", AttachmentArchetype.Laser, 650, 1);
        a.Laser.spreadModifier = 0.9f;
        // The shop's attachmentsList is built from this same array.
        a.Attachments = new[] { a.RedDot, a.Scope4x, a.Foregrip, a.Suppressor, a.Stock, a.Flashlight, a.Laser };

        // Each item drops as its own pickup prefab.
        foreach (var item in a.AllItems) item.dropPrefab = DropPrefab(item);
    }

    /// <summary>
    /// scaleMultiplier stays at 1 because the body sprite is already sized at 1 m by 2 m.
    /// </summary>
    static SkinVariant OperatorSkin(string skinId, string skinName, Color color)
    {
        return new SkinVariant
        {
            skinId = skinId,
            skinName = skinName,
            scaleMultiplier = 1f,
            portraitSprite = Spr("Portrait_" + skinId, color),
            // 4x8 pixels at 4 pixels per unit, feet at the pivot: a 1 m by 2 m body.
            bodySprite = Spr("Body_" + skinId, color, 4, 8, 4f, 0f),
        };
    }

    /// <summary>
    /// Each operator starts with exactly one skin, defaultSkinId; callers add the rest. Clip names
    /// are prefixed with the callsign, so each operator gets its own clips.
    /// </summary>
    static SkinData Operator(string callsign, OperatorClass opClass, string first, string last, int age, Color color,
        string defaultSkinId, params WeaponMastery[] masteries)
    {
        var op = ScriptableObject.CreateInstance<SkinData>();
        op.name = callsign;
        op.operatorName = callsign;
        op.operatorClass = opClass;
        op.firstName = first;
        op.lastName = last;
        op.age = age;
        // This is a generic line built from the callsign and class. The Breacher's is overwritten
        // below.
        op.description = callsign + " of the " + opClass.ToDisplayString() + " class.";
        // The four starting operators pass "operator_default". The Specter passes "specter_base",
        // which by the class note leaves it locked.
        op.skins = new List<SkinVariant> { OperatorSkin(defaultSkinId, "Default Gear", color) };
        op.masteries = masteries;
        op.footstepSounds = Clips(callsign + "_Step", 3, 0.2f);
        op.vaultSound = Clip(callsign + "_Vault", 0.4f);
        op.hurtSounds = Clips(callsign + "_Hurt", 2, 0.4f);
        op.downedSound = Clip(callsign + "_Downed", 0.8f);
        op.deathSound = Clip(callsign + "_Death", 0.8f);
        op.voiceOutOfAmmo = Clips(callsign + "_VoOutOfAmmo", 1, 0.8f);
        op.voiceLowAmmo = Clips(callsign + "_VoLowAmmo", 1, 0.8f);
        op.voiceReloading = Clips(callsign + "_VoReloading", 1, 0.8f);
        op.voiceHealing = Clips(callsign + "_VoHealing", 1, 0.8f);
        op.voiceSwitchWeapon = Clips(callsign + "_VoSwitch", 1, 0.8f);
        op.voiceRescueCivilian = Clips(callsign + "_VoRescue", 1, 0.8f);
        op.voiceAcknowledge = Clips(callsign + "_VoAck", 1, 0.8f);
        op.voiceSpottedKamikaze = Clips(callsign + "_VoKamikaze", 1, 0.8f);
        op.voiceSpottedTier1 = Clips(callsign + "_VoTier1", 1, 0.8f);
        op.voiceSpottedTier2 = Clips(callsign + "_VoTier2", 1, 0.8f);
        op.voiceSpottedTier3 = Clips(callsign + "_VoTier3", 1, 0.8f);
        op.voiceReactTeammateReload = Clips(callsign + "_VoTeamReload", 1, 0.8f);
        op.voiceReactTeammateHurt = Clips(callsign + "_VoTeamHurt", 1, 0.8f);
        op.voiceReactTeammateDowned = Clips(callsign + "_VoTeamDowned", 1, 0.8f);
        return op;
    }

    static WeaponMastery Mastery(WeaponCategory category, float damage, float recoil, float spread, float ads)
        => new WeaponMastery { category = category, damageMult = damage, recoilMult = recoil, spreadMult = spread, adsSpeedMult = ads };

    static void MakeOperators(SceneAssets a)
    {
        a.Breacher = Operator("Breacher", OperatorClass.Breacher, "Marcus", "Vance", 34, new Color(0.55f, 0.35f, 0.3f), "operator_default",
            Mastery(WeaponCategory.SMG, 1.1f, 0.9f, 0.9f, 1.1f), Mastery(WeaponCategory.Shotgun, 1.15f, 0.85f, 0.9f, 1.0f));
        // A dossier longer than the 120-character summary, so "[ VIEW FULL DOSSIER ]" has something to open.
        a.Breacher.description = "Door-kicker of the Breacher class. Fifteen years of close-quarters entry work, from "
            + "ship boardings to highway blockades; first through the door, last out of the vehicle.";
        // Only these operators set the bonus and speed fields. The Trooper sets none, so it keeps
        // SkinData's own field values.
        a.Breacher.hpBonus = 120f;
        a.Breacher.staminaBonus = 110f;
        a.Breacher.walkSpeedBase = 3.1f;
        a.Breacher.sprintSpeedBase = 4.7f;
        // "breacher_gold" is the skin id of the battle pass tier 1 reward.
        a.Breacher.skins.Add(OperatorSkin("breacher_gold", "Gold Breach", new Color(0.85f, 0.7f, 0.2f)));

        a.Trooper = Operator("Trooper", OperatorClass.Trooper, "Elena", "Ross", 29, new Color(0.35f, 0.45f, 0.3f), "operator_default",
            Mastery(WeaponCategory.Assault, 1.1f, 0.85f, 0.85f, 1.1f), Mastery(WeaponCategory.Pistol, 1.05f, 0.9f, 0.9f, 1.1f));
        // "trooper_arctic" is the skin id of the battle pass tier 3 reward.
        a.Trooper.skins.Add(OperatorSkin("trooper_arctic", "Arctic Patrol", new Color(0.85f, 0.9f, 0.95f)));

        a.Overwatch = Operator("Overwatch", OperatorClass.Overwatch, "Jonah", "Kessler", 38, new Color(0.4f, 0.4f, 0.3f), "operator_default",
            Mastery(WeaponCategory.Sniper, 1.15f, 0.8f, 0.7f, 1.2f), Mastery(WeaponCategory.Marksman, 1.1f, 0.85f, 0.8f, 1.15f));
        a.Overwatch.hpBonus = 90f;
        a.Overwatch.aimSettleDuration = 0.4f;
        // "overwatch_ghillie" is the skin id of the battle pass tier 5 reward.
        a.Overwatch.skins.Add(OperatorSkin("overwatch_ghillie", "Ghillie", new Color(0.3f, 0.4f, 0.2f)));

        a.Gunner = Operator("Gunner", OperatorClass.Gunner, "Dmitri", "Volkov", 41, new Color(0.45f, 0.35f, 0.25f), "operator_default",
            Mastery(WeaponCategory.LMG, 1.1f, 0.8f, 0.85f, 1.0f), Mastery(WeaponCategory.Assault, 1.0f, 0.95f, 0.95f, 1.0f));
        a.Gunner.hpBonus = 140f;
        a.Gunner.staminaBonus = 90f;
        a.Gunner.walkSpeedBase = 2.8f;
        a.Gunner.sprintSpeedBase = 4.1f;
        // "gunner_juggernaut" is the skin id of the featured battle pass tier 6 reward.
        a.Gunner.skins.Add(OperatorSkin("gunner_juggernaut", "Juggernaut", new Color(0.2f, 0.2f, 0.2f)));
        // "gunner_desert" is the skin id the gacha's operator-skin lot grants.
        a.Gunner.skins.Add(OperatorSkin("gunner_desert", "Desert Storm", new Color(0.8f, 0.7f, 0.45f)));

        // Locked until won at the requisition terminal (its first skin is not a default one).
        a.Specter = Operator("Specter", OperatorClass.Trooper, "Nadia", "Reyes", 31, new Color(0.2f, 0.25f, 0.35f), "specter_base",
            Mastery(WeaponCategory.Assault, 1.12f, 0.85f, 0.85f, 1.15f), Mastery(WeaponCategory.SMG, 1.05f, 0.9f, 0.9f, 1.1f));
        a.Specter.hpBonus = 105f;

        // The Specter is last, at index 4, so the starting operators keep indices 0 to 3.
        a.Operators = new[] { a.Breacher, a.Trooper, a.Overwatch, a.Gunner, a.Specter };
    }

    /// <summary>
    /// rewardId is zero-padded to two digits: tier 6 gives "BP1_REWARD_06" and tier 12 gives
    /// "BP1_REWARD_12". A tier of 100 or more would widen it. The icon is named "Reward_" + skinId.
    /// </summary>
    static BattlePassReward Reward(int tier, string rewardName, SkinData op, WeaponData weapon, string skinId, bool featured = false)
    {
        return new BattlePassReward
        {
            rewardId = "BP1_REWARD_" + tier.ToString("D2"),
            rewardName = rewardName,
            indexNumber = tier,
            skinId = skinId,
            operatorData = op,
            weaponData = weapon,
            isFeatured = featured,
            rewardIcon = Spr("Reward_" + skinId, new Color(0.8f, 0.65f, 0.2f)),
        };
    }

    static GachaItemEntry Lot(GachaRewardType type, string rewardName, SkinData op, WeaponData weapon, ItemData item, string skinId)
    {
        return new GachaItemEntry
        {
            rewardType = type,
            rewardName = rewardName,
            targetOperator = op,
            targetWeapon = weapon,
            targetItem = item,
            targetSkinId = skinId,
            previewIcon = Tex("Lot_" + rewardName, new Color(0.9f, 0.75f, 0.3f)),
            // What GachaBannerData.OnValidate sets while autoAssignWeightsByType is on.
            dropWeight = GachaItemEntry.GetDefaultWeight(type),
            description = "Requisition lot: " + rewardName + ".",
        };
    }

    static void MakeProgression(SceneAssets a)
    {
        // Every reward sets either an operator or a weapon, never both. Its skinId names a skin
        // added in MakeItems or MakeOperators, so those must run first.
        a.BattlePass = new BattlePassData
        {
            passId = "BP_SEASON_1",
            passTitle = "SEASON 1: DESERT APOCALYPSE",
            passPrice = 1500,
            bannerTexture = Tex("BattlePassBanner", new Color(0.7f, 0.55f, 0.3f)),
            rewards = new List<BattlePassReward>
            {
                Reward(1, "Gold Breach", a.Breacher, null, "breacher_gold"),
                Reward(2, "M4A1 Woodland", null, a.Rifle, "m4_woodland"),
                Reward(3, "Arctic Patrol", a.Trooper, null, "trooper_arctic"),
                Reward(4, "MP7 Urban Grey", null, a.Smg, "mp7_urban"),
                Reward(5, "Ghillie", a.Overwatch, null, "overwatch_ghillie"),
                Reward(6, "Juggernaut", a.Gunner, null, "gunner_juggernaut", true),
            },
        };

        // Alive checks this object, so a destroyed banner causes the whole set to be rebuilt.
        a.Banner = ScriptableObject.CreateInstance<GachaBannerData>();
        a.Banner.name = "Banner_DesertStorm";
        a.Banner.bannerTitle = "OPERATION: DESERT STORM";
        a.Banner.bannerSubtitle = "EXCLUSIVE OPERATIVE CONTRACTS & WEAPONS";
        a.Banner.bannerCoverArt = Tex("BannerCoverArt", new Color(0.75f, 0.6f, 0.35f));
        // "specter_base" is the Specter's first and only skin. The other skin ids match skins
        // added to the Gunner, the AK-12 and the M4 above.
        a.Banner.lootPool = new List<GachaItemEntry>
        {
            Lot(GachaRewardType.Operator, "Operator: Specter", a.Specter, null, null, "specter_base"),
            Lot(GachaRewardType.OperatorSkin, "Gunner: Desert Storm", a.Gunner, null, null, "gunner_desert"),
            Lot(GachaRewardType.Weapon, "AK-12 Rifle", null, a.LockedRifle, null, "ak12_factory"),
            Lot(GachaRewardType.WeaponSkin, "M4A1: Desert Tan", null, a.Rifle, null, "m4_desert"),
            Lot(GachaRewardType.InventoryItem, "Surgical Kit Crate", null, null, a.SurgicalKit, "default"),
        };
    }
}
