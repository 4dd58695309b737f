/*
 * Defines a weapon item asset that holds classification, handling, ballistics, effects and audio
 * settings, plus values derived from them. The tier is computed from damage and shot delay.
 * Penetration comes from the default magazine's ammo template, then the weapon's own template,
 * then a constant 2. Skin lookup asks the economy profile for the equipped skin id and falls back
 * to the first skin. Impact audio turns a hit collider into a clip by testing its own layer, its
 * ancestors' layers and its rigidbody's layer against an ordered list of layer masks, ending at a
 * default clip.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The private SyncCategory below maps each of these values to the AmmoCategory of the same name.
/// </summary>
public enum WeaponCategory
{
    Assault,    // 5.56 интегральные
    Marksman,   // 7.62 / .308 AR-10
    Sniper,     // .338 AXMC UKM-2000
    Pistol,     // 9mm / .45 ACP
    SMG,       // 9mm / 4.6mm / .45 ACP
    LMG,       // 7.62 / 5.56 ПКМ / М249
    Shotgun    // 12M / 20M
}

/// <summary>
/// Returned by weaponTier, which derives it from damage per second rather than storing it.
/// </summary>
public enum WeaponTier { Tier1, Tier2, Tier3 }

/// <summary>
/// Per-category handling modifiers; each is a multiplier where 1.0 leaves the base value unchanged,
/// and the Range attributes bound the inspector sliders.
/// </summary>
[System.Serializable]
public struct WeaponMastery
{
    public WeaponCategory category;
    
    [Tooltip("Множитель урона: 1.0 = 100% базового, 1.15 = +15% урона, 0.85 = -15% урона")]
    [Range(0.5f, 2.0f)] public float damageMult; // 1.0 = 100% базового урона
    
    [Tooltip("Множитель отдачи: 1.0 = норма, 0.8 = -20% отдачи (мягче), 1.3 = +30% отдачи (сильнее)")]
    [Range(0.2f, 2.5f)] public float recoilMult; // 1.0 = норма
    
    [Tooltip("Множитель разброса: 1.0 = норма, 0.7 = кучнее на 30%, 1.4 = больше разброс на 40%")]
    [Range(0.2f, 2.5f)] public float spreadMult; // 1.0 = норма
    
    [Tooltip("Множитель скорости прицеливания (ADS): 1.0 = норма, 1.25 = на 25% быстрее вход в прицел")]
    [Range(0.3f, 2.5f)] public float adsSpeedMult; // 1.0 = норма
    
    /// <summary>
    /// Hidden from the inspector, so it cannot be edited there and has to be set from code.
    /// </summary>
    [HideInInspector] public bool isProficient;
}

public enum FireMode
{
    Single,
    Burst,
    Auto
}

/// <summary>
/// The create-menu attribute requires a ScriptableObject, so each weapon is an editor asset made
/// through ItemData's base type.
/// </summary>
[CreateAssetMenu(fileName = "New Weapon", menuName = "MIL-TEC/Weapon Data")]
public class WeaponData : ItemData
{
    [Header("--- WEAPON CLASSIFICATION ---")]
    public WeaponCategory category;

    [Header("--- WEIGHT & ERGONOMICS (BODYCAM INERTIA) ---")]
    [Tooltip("Масса оружия в килограммах (кг). Напрямую влияет на занос на экране, инерцию при поворотах мыши, раскачку и скорость восстановления (Bodycam Effect).")]
    public float weightKg = 3.6f; // По умолчанию как М4/АК-12 (~3.5-3.8 кг)

    [Header("--- WEAPON SKINS VARIANTS ---")]
    public List<WeaponSkinVariant> skins = new List<WeaponSkinVariant>();

    [Header("--- LETHALITY & PERFORMANCE ---")]
    public float damage = 25f; // Урон одной пули / дроби
    public float fireRate = 0.1f; // Задержка между выстрелами в секундах
    public float range = 150f; // Максимальная дальность
    public float reloadTime = 1.0f; // Время перезарядки в секундах

    [Header("--- NO MAGAZINE / MANUAL RELOAD ---")]
    public bool noMagazineRequired = false; // True for weapons that use loose rounds
    public float insertRoundDuration = 0.5f; // Time it takes to insert a single round into the weapon

    [Header("--- SHOTGUN SETTINGS ---")]
    public bool isShotgun = false;
    [Range(1, 20)] public int pelletsCount = 8;

    [Header("--- FIRE MODES ---")]
    public List<FireMode> allowedFireModes = new List<FireMode> { FireMode.Single, FireMode.Auto };
    public int burstCount = 3;
    public float burstFireRate = 0.08f;

    [Header("--- RECOIL & SPREAD (HIP FIRE) ---")]
    public float hipSpread = 0.08f;
    public float hipVerticalRecoil = 2.0f;
    public float hipHorizontalRecoil = 0.5f;

    /// <summary>
    /// This is a computed property, not a stored field: ADS spread is always 65% of hip spread, so
    /// the default 0.08 gives 0.052, and changing hipSpread changes both.
    /// </summary>
    [HideInInspector] public float adsSpread => hipSpread * 0.65f;
    [Header("--- RECOIL & SPREAD (ADS MODE) ---")]
    public float adsVerticalRecoil = 0.5f;
    public float adsHorizontalRecoil = 0.1f;

    [Header("--- PROJECTILE & BALLISTICS ---")]
    public GameObject bulletPrefab;
    public float bulletScale = 0.5f;
    public float bulletSpeed = 150f;
    public float bulletDrop = 4f;

    [Header("--- VISUAL EFFECTS ---")]
    public GameObject decalPrefab;
    public float decalScale = 0.3f;
    public GameObject bloodPrefab;
    public float bloodScale = 0.5f;

    [Header("--- MODIFICATION & MAGS ---")]
    public GameObject viewPrefab;
    public List<AttachmentArchetype> availableSlots = new List<AttachmentArchetype>();
    public ItemData defaultMagazine;

    /// <summary>
    /// The tier comes from theoretical damage per second, which works out to damage / fireRate
    /// because rpm / 60 cancels back to shots per second. The delay is clamped to at least 0.015 s,
    /// so a zero or negative fireRate cannot divide by zero, which caps the rate at 4000 rpm.
    /// Example: damage 25 and fireRate 0.1 give 600 rpm and 250 DPS, which lands in Tier2 (200 up
    /// to under 340).
    /// </summary>
    [HideInInspector]
    public WeaponTier weaponTier
    {
        get
        {
            float rpm = 60f / Mathf.Max(0.015f, fireRate);
            float tdps = damage * (rpm / 60f);
            if (tdps >= 340f) return WeaponTier.Tier3;
            if (tdps >= 200f) return WeaponTier.Tier2;
            return WeaponTier.Tier1;
        }
    }
    // --- AMMO PENETRATION BRIDGE ---
    public int armorPenetration
    {
        get
        {
            // The default magazine's ammo template takes priority over the weapon's own template,
            // and 2 is used when neither is set.
            if (defaultMagazine != null && defaultMagazine.ammoBoxTemplate != null)
                return defaultMagazine.ammoBoxTemplate.ammoPenetration;
            if (ammoBoxTemplate != null)
                return ammoBoxTemplate.ammoPenetration;
            return 2;
        }
        // Assigned values are discarded, so every read recomputes the value from the templates.
        set { }
    }

    /// <summary>
    /// Returns the first non-null skin whose skinId equals the given id. If nothing matches, a
    /// non-empty list returns its first entry, so an unknown or removed id still resolves to a
    /// skin; a null list returns null.
    /// </summary>
    public WeaponSkinVariant GetVariantById(string targetSkinId)
    {
        if (skins != null)
        {
            foreach (var skin in skins)
            {
                if (skin != null && skin.skinId == targetSkinId) return skin;
            }
            if (skins.Count > 0) return skins[0];
        }
        return null;
    }

    /// <summary>
    /// A weapon with no skins returns null here without consulting the profile.
    /// </summary>
    public WeaponSkinVariant GetActiveVariant()
    {
        if (skins != null && skins.Count > 0)
        {
            // Without a loaded economy profile the id "weapon_default" is used, and if no skin
            // carries that id, GetVariantById still falls back to the first skin.
            string equippedId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(itemName) : "weapon_default";
            return GetVariantById(equippedId);
        }
        return null;
    }

    [Header("--- AUDIO (БАЗОВЫЕ ЗВУКИ ОРУЖИЯ) ---")]
    // Звуки не должны быть громкими, они должны быть только ощущением от оружия
    public AudioClip fireSound;
    public AudioClip equipSound;
    public AudioClip unequipSound;
    public AudioClip adsSound;
    public AudioClip adsOutSound;
    public AudioClip bulletHitFlesh;
    [Tooltip("Звук попадания по окружению по умолчанию (если слой не найден в списке ниже)")]
    public AudioClip bulletHitEnv;

    [Header("--- SHELL CASINGS AUDIO (ЗВУКИ ПАДЕНИЯ ГИЛЬЗ) ---")]
    [Tooltip("Звуки падения стреляной гильзы (воспроизводятся сразу от оружия при создании пули)")]
    public AudioClip[] shellCasingClips;
    [Tooltip("Дополнительная задержка (0 = воспроизводится мгновенно при создании пули)")]
    [Range(0f, 0.5f)] public float shellDropDelay = 0f;

    [Header("--- BULLET FLIGHT & FLYBY AUDIO (ПОЛЕТ И СВИСТ ПУЛИ МИМО НАС) ---")]
    [Tooltip("Зацикленный звук рассекания воздуха летящей пулей")]
    public AudioClip bulletFlightLoop;
    [Tooltip("Звуки резкого свиста/щелчка, когда пуля пролетает рядом с головой игрока")]
    public AudioClip[] bulletFlybyClips;
    [Tooltip("Дистанция от камеры игрока (в метрах), внутри которой срабатывает звук пролёта пули мимо")]
    [Range(0.5f, 12f)] public float bulletFlybyRadius = 4.5f;

    [Header("--- LAYER IMPACT SOUNDS (ЗВУКИ ПОПАДАНИЯ ПО СЛОЯМ) ---")]
    [Tooltip("Список слоёв и звуков попадания пули по ним.")]
    public List<LayerImpactSound> layerImpactSounds = new List<LayerImpactSound>();

    // --- Вспомогательные методы для доступа к рандомным звукам ---
    public AudioClip GetRandomShellCasingClip()
    {
        // With integer arguments Random.Range excludes the upper bound, so every index from 0 to
        // Length - 1 can be picked; a missing or empty array gives null.
        if (shellCasingClips != null && shellCasingClips.Length > 0)
            return shellCasingClips[Random.Range(0, shellCasingClips.Length)];
        return null;
    }

    public AudioClip GetRandomFlybyClip()
    {
        // Picks the same way as the shell casing clips, but from the flyby array.
        if (bulletFlybyClips != null && bulletFlybyClips.Length > 0)
            return bulletFlybyClips[Random.Range(0, bulletFlybyClips.Length)];
        return null;
    }

    public AudioClip FindMatchingLayerClip(int layer)
    {
        // Layer indices outside 0 to 31 are rejected because a 32-bit mask has no bit for them.
        if (layer < 0 || layer > 31 || layerImpactSounds == null || layerImpactSounds.Count == 0) return null;
        // Example: layer 8 gives mask 256, which matches any entry whose LayerMask has bit 8 set.
        int mask = 1 << layer;
        // Entries are tried in list order, and the first one that covers the layer and holds at
        // least one non-null clip wins. An entry with only null clips is passed over, so a later
        // entry can still match.
        for (int i = 0; i < layerImpactSounds.Count; i++)
        {
            LayerImpactSound entry = layerImpactSounds[i];
            if (entry != null && entry.layerMask.value != 0 && (entry.layerMask.value & mask) != 0)
            {
                if (entry.impactClips != null && entry.impactClips.Length > 0)
                {
                    // Null slots are filtered out first, so the random pick never returns null
                    // while the entry has a valid clip.
                    List<AudioClip> validClips = new List<AudioClip>();
                    for (int j = 0; j < entry.impactClips.Length; j++)
                    {
                        if (entry.impactClips[j] != null) validClips.Add(entry.impactClips[j]);
                    }
                    if (validClips.Count > 0) return validClips[Random.Range(0, validClips.Count)];
                }
            }
        }
        return null;
    }

    public AudioClip GetImpactSoundForCollider(Collider hitCol)
    {
        // With no collider or no layer entries, the default environment clip is returned without
        // any layer checks.
        if (hitCol == null || layerImpactSounds == null || layerImpactSounds.Count == 0)
            return bulletHitEnv;

        // 1. Check collider's own layer
        if (hitCol.gameObject.layer != 0)
        {
            // Layer 0 is skipped here and in steps 2 and 3, so a collider on layer 0 takes its
            // sound from the nearest ancestor or rigidbody whose non-zero layer matches.
            AudioClip clip = FindMatchingLayerClip(hitCol.gameObject.layer);
            if (clip != null) return clip;
        }

        // 2. Check parent's hierarchy layers (nearest parent first, up to the root)
        Transform parent = hitCol.transform.parent;
        // Walks upward one parent at a time and stops at the first ancestor with a matching clip,
        // so a nearer parent's layer beats the root's.
        while (parent != null)
        {
            if (parent.gameObject.layer != 0)
            {
                AudioClip clip = FindMatchingLayerClip(parent.gameObject.layer);
                if (clip != null) return clip;
            }
            parent = parent.parent;
        }

        // 3. Check Rigidbody layer
        if (hitCol.attachedRigidbody != null && hitCol.attachedRigidbody.gameObject.layer != 0)
        {
            AudioClip clip = FindMatchingLayerClip(hitCol.attachedRigidbody.gameObject.layer);
            if (clip != null) return clip;
        }

        // 4. Fallback default layer check
        AudioClip defaultCheck = FindMatchingLayerClip(hitCol.gameObject.layer);
        // Reached only when nothing above matched. A non-zero own layer was already tested in step
        // 1, so this step in effect gives layer 0 its chance to match an entry.
        if (defaultCheck != null) return defaultCheck;

        return bulletHitEnv;
    }

    public AudioClip GetImpactSoundForLayer(int hitLayer)
    {
        // A layer-only lookup without the hierarchy walk; an invalid or unmatched layer falls back
        // to bulletHitEnv.
        AudioClip clip = FindMatchingLayerClip(hitLayer);
        return clip != null ? clip : bulletHitEnv;
    }

    /// <summary>
    /// Awake and OnValidate both force the inherited type to Weapon, so it is reset whenever the
    /// asset is created or loaded and after inspector edits.
    /// </summary>
    private void Awake()
    {
        type = ItemType.Weapon;
    }

    private void OnValidate()
    {
        type = ItemType.Weapon;
    }

    private void SyncCategory()
    {
        // Any category outside the listed cases leaves ammoCategory unchanged.
        switch (category)
        {
            case WeaponCategory.Pistol: ammoCategory = AmmoCategory.Pistol; break;
            case WeaponCategory.SMG: ammoCategory = AmmoCategory.SMG; break;
            case WeaponCategory.Assault: ammoCategory = AmmoCategory.Assault; break;
            case WeaponCategory.Marksman: ammoCategory = AmmoCategory.Marksman; break;
            case WeaponCategory.Sniper: ammoCategory = AmmoCategory.Sniper; break;
            case WeaponCategory.LMG: ammoCategory = AmmoCategory.LMG; break;
            case WeaponCategory.Shotgun: ammoCategory = AmmoCategory.Shotgun; break;
        }
    }
}
