/*
 * Prepares networked enemy bots and, once per process, sorts every loaded item asset into three
 * tiered equipment pools. BuildAutoCatalog classifies items by fixed stat thresholds, then
 * EnsureTierPoolsPopulated fills any empty tier from a list sorted weakest to strongest.
 * OnNetworkSpawn runs on the server and on every client: it adds the bot to a shared registry,
 * which OnNetworkDespawn clears, and caches layer indices and a raycast mask. It also hooks
 * replicated values so sprites, scale and corpse visibility follow network state. The pool methods
 * flip isCorpseLooted, whose callback hides or shows the corpse, and toggle collider and renderers
 * directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.AI;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(Rigidbody))]  
[RequireComponent(typeof(CapsuleCollider))]
[RequireComponent(typeof(NavMeshAgent))]
public partial class EnemyAI : NetworkBehaviour
{
    [Header("Визуал и Скины (Общие)")]
    public Transform visualsTransform;
    public SpriteRenderer spriteRenderer;
    public Sprite deadSprite;

    [Header("--- РУЧНЫЕ СКИНЫ (ИНСПЕКТОР) ---")]
    public EnemySkinConfig[] skinsTier1;
    public EnemySkinConfig[] skinsTier2;
    public EnemySkinConfig[] skinsTier3;
    public EnemySkinConfig[] skinsExploder;

    public Transform weaponTransform;
    public SpriteRenderer weaponSpriteRenderer;

    [Header("--- ТЕКУЩЕЕ СНАРЯЖЕНИЕ ---")]
    public AudioClip armorHitSound;
    public AudioClip healSound;

    private WeaponData _equippedWeapon;
    private MagazineData _equippedMagazine;
    private ItemData _equippedAmmo;
    private ArmorData _equippedArmor;
    private int _currentArmorHits;
    private MedkitData _equippedMedkit;
    private int _medkitsRemaining;
    private MedkitData _equippedArmorRepair;
    private int _armorRepairsRemaining;
    private bool _isRepairingArmorNow;

    private ExplosiveData _equippedExplosive;
    private int _explosivesRemaining;
    private float _nextGrenadeTime;
    private float _throwAnimationTimer;
    private bool _isSeekingCover;

    [Header("=== Р—Р’РЈРљР\u0098 Р”Р’Р\u0098Р–Р•РќР\u0098РЇ Р’Р\u00A0РђР“Рђ (РЁРђР“Р\u0098, РџР\u00A0Р\u0098РЎРЇР”, РџР\u00A0Р«Р–РљР\u0098, РџР\u00A0Р\u0098Р—Р•РњР›Р•РќР\u0098Р•) ===")]
    [Tooltip("РћР±С‹С‡РЅС‹Рµ С€Р°РіРё РІСЂР°РіР° РїСЂРё С…РѕРґСЊР±Рµ/Р±РµРіРµ")]
    public AudioClip[] footstepSounds;
    [Tooltip("Р—РІСѓРєРё С€Р°РіРѕРІ РєСЂР°РґСѓС‡РёСЃСЊ/РЅР° РєРѕСЂС‚РѕС‡РєР°С… (pl_stepSneak1 - 2 - 3)")]
    public AudioClip[] crouchFootstepSounds;
    [Tooltip("Р—РІСѓРєРё РїСЂС‹Р¶РєР° РІСЂР°РіР° РїСЂРё РїСЂРµРѕРґРѕР»РµРЅРёРё РїСЂРµРїСЏС‚СЃС‚РІРёР№/РІС‹РїСЂС‹РіРёРІР°РЅРёРё РёР· РјР°С€РёРЅ (Pl_jump 1 - 2 - 3)")]
    public AudioClip[] jumpSounds;
    [Tooltip("Р—РІСѓРєРё РїСЂРёР·РµРјР»РµРЅРёСЏ РІСЂР°РіР° РЅР° Р·РµРјР»СЋ (PL_land1 - 2)")]
    public AudioClip[] landSounds;
    [Tooltip("Р—РІСѓРє РїРµСЂРµР»РµР·Р°РЅРёСЏ (РІРѕР»СЊС‚РёРЅРі) С‡РµСЂРµР· РїСЂРµРїСЏС‚СЃС‚РІРёРµ")]
    public AudioClip vaultSound;

    [Header("--- Р—Р’РЈРљР\u0098 РџРћР›РЈР§Р•РќР\u0098РЇ РЈР\u00A0РћРќРђ Р\u0098 РЎРњР•Р\u00A0РўР\u0098 ---")]
    public AudioClip[] hurtSounds;
    public AudioClip deathSound;
    
    /// <summary>
    /// If this is left unassigned, OnNetworkSpawn adds a fully 3D source with linear falloff from 2
    /// to 28 units and no Doppler.
    /// </summary>
    public AudioSource spatialSource; 
    /// <summary>
    /// Created at spawn on a child object at the bot's origin, with a shorter 1.5 to 18 range and
    /// priority 220, so Unity drops it before spatialSource (priority 65) when voices run short.
    /// </summary>
    private AudioSource _casingSource;

    [Header("--- TACTICAL VOICE BANKS ---")]
    public AudioClip[] voiceCombatT1;
    public AudioClip[] voiceCombatT2;
    public AudioClip[] voiceCombatT3;
    public AudioClip[] voiceKamikazeScream;
    public AudioClip[] civilianPanicSounds;
    public AudioClip[] carChatterSounds;

    [Header("--- EXPLODER SETTINGS (КАМИКАДЗЕ) ---")]
    public GameObject explosionVfxPrefab;
    public AudioClip explosionSound;

    [Header("--- KAMIKAZE SCORCH DECAL & CONCUSSION (СЛЕД И КОНТУЗИЯ) ---")]
    [Tooltip("Префаб со спрайтом воронки/гари на земле после подрыва камикадзе")]
    public GameObject kamikazeScorchPrefab;
    [Tooltip("Звук контузии при взрыве камикадзе рядом с игроком (эффект длится ровно по длине клипа)")]
    public AudioClip kamikazeConcussionSound;

    private bool _hasExploded;
    private bool _isEnragedKamikaze;
    private float _enemyStepTimer;

    private int _currentMagAmmo;
    private bool _isReloading;
    private float _reloadTimer;
    private float _lastFireTime;
    private float _attackCooldown;
    
    private int _burstsRemaining;
    private float _burstFireTimer;
    private int _autoSprayCounter;
    
    private float _suppressiveFireEndTime;
    private bool _isSuppressed;
    private float _suppressionTimer;

    private bool _moneyLootedLocal;

    private Rigidbody _rb;
    private CapsuleCollider _col;
    private NavMeshAgent _agent;
    /// <summary>
    /// Read from the collider only while it is still 0.01 or less, so later pool respawns keep the
    /// first height recorded; the center Y is re-read on every spawn.
    /// </summary>
    private float _baseColliderHeight;
    private float _baseColliderCenterY;

    private float _currentProvokeTimer;
    private Transform _targetPlayer;
    private PlayerCombat _targetPlayerCombat;
    private PlayerController _targetPlayerController;
    private bool _hasVisualOnPlayer;
    private float _losGraceTimer;
    private bool _hasMemoryOfPlayer;
    private float _visualReactionTimer;
    private float _aimFocusProgress;

    private int _shotsFiredSinceSight;

    private float _coverPeekLeanDir;
    private float _maneuverStateTimer;
    private float _nextStrafeSwitchTime;
    private float _nextCombatWeaveCrouchTime;
    private CarAmbushStyle _carAmbushStyle;
    private TacticalManeuver _currentManeuver;

    /// <summary>
    /// Restored whenever the action changes to anything but Seated, but only once its x is at least
    /// 0.15, so an unset zero scale never shrinks the sprite to nothing.
    /// </summary>
    private Vector3 _baseScale;
    /// <summary>
    /// Captured at spawn before any death offset; the death pose sits 0.1 below it.
    /// </summary>
    private Vector3 _baseLocalPos;
    /// <summary>
    /// Randomized between 0 and 10 at spawn, so bots spawned together start their animation at
    /// different phases.
    /// </summary>
    private float _animationTimer;
    
    private float _crouchProgress;
    private float _crouchChangeCooldown;
    private bool _desiredCrouchState;
    private float _currentLeanAngle;
    private float _targetLeanAngle;
    
    private float _stuckTimer;
    private Vector3 _traversalStart;
    private Vector3 _traversalEnd;
    private Vector3 _traversalMidPoint;
    private float _traversalProgress;
    
    private float _repositionTimer;
    private Vector3 _tacticalTargetPos;
    private Vector3 _lastPos;
    private float _currentSpeed;
    
    private float _nextCarChatterTime;
    private float _nextCombatShoutTime;
    private float _nextCivilianPanicTime;
    
    private float _hitFlinchAngle;
    private float _hitFlashTimer;
    private float _hitStretchTimer;

    /// <summary>
    /// Set at spawn to a random 0 to 0.15 seconds ahead, spreading the first searches of bots
    /// spawned in the same frame.
    /// </summary>
    private float _nextTargetSearchTime;

    private float _nextNavMeshSetDestinationTime;

    /// <summary>
    /// The flag is set before any work, so a second call returns at once even if the first stopped
    /// early because no assets were found. The magazine lists are replaced and the attachment map
    /// is cleared here, while every other pool is only appended to.
    /// </summary>
    private static void BuildAutoCatalog()
    {
        if (_autoCatalogBuilt)
            return;
        _autoCatalogBuilt = true;

        // Every magazine category gets its three tier lists up front, so the later indexing by
        // category at the distribution step cannot miss a key.
        foreach (AmmoCategory category in Enum.GetValues(typeof(AmmoCategory)))
        {
            _t1Magazines[category] = new List<MagazineData>();
            _t2Magazines[category] = new List<MagazineData>();
            _t3Magazines[category] = new List<MagazineData>();
        }

        _attachmentsByArchetype.Clear();
        foreach (AttachmentArchetype attachmentType in Enum.GetValues(typeof(AttachmentArchetype)))
        {
            _attachmentsByArchetype[attachmentType] = new List<ItemData>();
        }

        // Only ItemData assets already loaded in memory at this moment are found, including ones
        // not placed in any scene.
        ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
        if (allItems == null)
            return;

        var allWeapons = new List<WeaponData>();
        var allArmors = new List<ArmorData>();
        var allMeds = new List<MedkitData>();
        var allArmorRepairs = new List<MedkitData>();
        var allExplosives = new List<ExplosiveData>();
        var magazinesByCategory = new Dictionary<AmmoCategory, List<MagazineData>>();
        foreach (AmmoCategory category in Enum.GetValues(typeof(AmmoCategory)))
        {
            magazinesByCategory[category] = new List<MagazineData>();
        }

        foreach (ItemData item in allItems)
        {
            if (item == null || string.IsNullOrEmpty(item.itemName) || item.type == ItemType.Food || item.type == ItemType.Drink)
                continue;

            if (item is WeaponData weapon)
            {
                allWeapons.Add(weapon);
                // Weapons go straight to the pool named by their weaponTier, and any value other
                // than Tier2 or Tier3 lands in tier 1.
                if (weapon.weaponTier == WeaponTier.Tier3)
                    _t3Weapons.Add(weapon);
                else if (weapon.weaponTier == WeaponTier.Tier2)
                    _t2Weapons.Add(weapon);
                else
                    _t1Weapons.Add(weapon);
            }
            else if (item is MagazineData magazine)
            {
                // Magazines are only gathered here; their tiers come later, purely from their rank
                // by capacity and price.
                AmmoCategory category = magazine.GetEffectiveAmmoCategory();
                if (category != AmmoCategory.None && magazinesByCategory.ContainsKey(category))
                    magazinesByCategory[category].Add(magazine);
            }
            else if (item is ArmorData armor)
            {
                allArmors.Add(armor);
                // Either stat alone promotes an armor: durability 50 with 56% absorption is tier
                // 3, and durability 80 with 20% is tier 2 because 80 is at least 60.
                if (armor.armorDurability >= 110 || armor.damageAbsorptionPercent >= 55f)
                    _t3Armors.Add(armor);
                else if (armor.armorDurability >= 60 || armor.damageAbsorptionPercent >= 32f)
                    _t2Armors.Add(armor);
                else
                    _t1Armors.Add(armor);
            }
            else if (item is MedkitData medkit)
            {
                // Medkits whose lowercased name contains "zip", and provisions and stimulants,
                // never reach any pool. Of the rest, only repairs with a positive repair rate or
                // medical items with a positive heal rate are kept.
                if (medkit.itemName.ToLower().Contains("zip") || medkit.IsProvision || medkit.IsStimulant)
                    continue;

                if (medkit.IsArmorRepair && medkit.armorRepairPerSecond > 0f)
                    allArmorRepairs.Add(medkit);
                else if (medkit.IsMedical && medkit.healthPerSecond > 0f)
                    allMeds.Add(medkit);
            }
            else if (item.type == ItemType.AmmoBox)
            {
                // Penetration 5 or more is tier 3, and so is penetration 4 at a price of 1400 or
                // more. Penetration 4 at price 1200 falls to tier 2 with penetration 3, and
                // anything below 3 is tier 1.
                if (item.ammoPenetration >= 5 || (item.ammoPenetration == 4 && item.price >= 1400))
                    _t3Ammo.Add(item);
                else if (item.ammoPenetration >= 3)
                    _t2Ammo.Add(item);
                else
                    _t1Ammo.Add(item);
            }
            else if (item is ExplosiveData explosive)
            {
                // Shields and mines are left out of the throwable pool.
                if (!explosive.isShield && !explosive.isMine)
                    allExplosives.Add(explosive);
            }
            else if (item.type == ItemType.Attachment && item.attachmentArchetype != AttachmentArchetype.None)
            {
                if (!_attachmentsByArchetype.ContainsKey(item.attachmentArchetype))
                    _attachmentsByArchetype[item.attachmentArchetype] = new List<ItemData>();
                _attachmentsByArchetype[item.attachmentArchetype].Add(item);
            }
        }

        if (allWeapons.Count > 0)
        {
            // Ascending order puts the weakest weapon at index 0 and the strongest last, which the
            // backfill in EnsureTierPoolsPopulated depends on.
            allWeapons.Sort((a, b) => GetWeaponScore(a).CompareTo(GetWeaponScore(b)));
            EnsureTierPoolsPopulated(allWeapons, _t1Weapons, _t2Weapons, _t3Weapons);
        }

        // Sorting each tier by name gives an order that does not depend on asset load order.
        _t1Weapons.Sort((a, b) => string.CompareOrdinal(a.itemName, b.itemName));
        _t2Weapons.Sort((a, b) => string.CompareOrdinal(a.itemName, b.itemName));
        _t3Weapons.Sort((a, b) => string.CompareOrdinal(a.itemName, b.itemName));

        foreach (KeyValuePair<AmmoCategory, List<MagazineData>> entry in magazinesByCategory)
        {
            AmmoCategory category = entry.Key;
            List<MagazineData> magazines = entry.Value;
            if (magazines.Count == 0)
                continue;

            // Ties in capacity are broken by price. The tier lists for each category start empty,
            // so these magazines are always split into thirds by this ranking.
            magazines.Sort((a, b) =>
            {
                int byCapacity = a.maxCapacity.CompareTo(b.maxCapacity);
                return byCapacity != 0 ? byCapacity : a.price.CompareTo(b.price);
            });
            EnsureTierPoolsPopulated(magazines, _t1Magazines[category], _t2Magazines[category], _t3Magazines[category]);
        }

        if (allArmors.Count > 0)
        {
            allArmors.Sort((a, b) => GetArmorScore(a).CompareTo(GetArmorScore(b)));
            EnsureTierPoolsPopulated(allArmors, _t1Armors, _t2Armors, _t3Armors);
        }

        if (allMeds.Count > 0)
        {
            // Sorting by total healing (capacity times rate) matters only for the backfill; the
            // tiers themselves come from the thresholds below.
            allMeds.Sort((a, b) => (a.maxCapacity * a.healthPerSecond).CompareTo(b.maxCapacity * b.healthPerSecond));
            foreach (MedkitData med in allMeds)
            {
                // For example, capacity 50 at 10 per second is tier 2 because 50 is at least 40,
                // and capacity 30 at 36 per second is tier 3 because of its rate.
                if (med.maxCapacity >= 80 || med.healthPerSecond >= 35f)
                    _t3Meds.Add(med);
                else if (med.maxCapacity >= 40 || med.healthPerSecond >= 22f)
                    _t2Meds.Add(med);
                else
                    _t1Meds.Add(med);
            }
            EnsureTierPoolsPopulated(allMeds, _t1Meds, _t2Meds, _t3Meds);
        }

        if (allArmorRepairs.Count > 0)
        {
            // Ranked by total repair, capacity times rate, for the backfill that follows the
            // threshold split.
            allArmorRepairs.Sort((a, b) => (a.maxCapacity * a.armorRepairPerSecond).CompareTo(b.maxCapacity * b.armorRepairPerSecond));
            foreach (MedkitData repair in allArmorRepairs)
            {
                if (repair.maxCapacity >= 80 || repair.armorRepairPerSecond >= 25f)
                    _t3ArmorRepairs.Add(repair);
                else if (repair.maxCapacity >= 45 || repair.armorRepairPerSecond >= 15f)
                    _t2ArmorRepairs.Add(repair);
                else
                    _t1ArmorRepairs.Add(repair);
            }
            EnsureTierPoolsPopulated(allArmorRepairs, _t1ArmorRepairs, _t2ArmorRepairs, _t3ArmorRepairs);
        }

        if (allExplosives.Count > 0)
        {
            // Ranked by damage times penetration; an item meeting either threshold below is
            // promoted.
            allExplosives.Sort((a, b) => (a.damage * a.penetration).CompareTo(b.damage * b.penetration));
            foreach (ExplosiveData explosive in allExplosives)
            {
                if (explosive.penetration >= 5 || explosive.damage >= 160f)
                    _t3Explosives.Add(explosive);
                else if (explosive.penetration >= 3 || explosive.damage >= 110f)
                    _t2Explosives.Add(explosive);
                else
                    _t1Explosives.Add(explosive);
            }
            EnsureTierPoolsPopulated(allExplosives, _t1Explosives, _t2Explosives, _t3Explosives);
        }
    }

    /// <summary>
    /// fireRate is treated as seconds per shot, floored at 0.015 (4000 rounds per minute). Damage
    /// 30 at 0.1 seconds gives 600 rpm, that is 10 shots per second, so 300, plus 0.05 of a price
    /// of 2000 (100), making a score of 400.
    /// </summary>
    private static float GetWeaponScore(WeaponData wd)
    {
        float roundsPerMinute = 60f / Mathf.Max(0.015f, wd.fireRate);
        return wd.damage * (roundsPerMinute / 60f) + wd.price * 0.05f;
    }

    /// <summary>
    /// For example, durability 80, absorption 30% and full-block 10% score 80 + 75 + 15 = 170.
    /// </summary>
    private static float GetArmorScore(ArmorData ad)
    {
        return ad.armorDurability + ad.damageAbsorptionPercent * 2.5f + ad.fullBlockChancePercent * 1.5f;
    }

    /// <summary>
    /// Expects sortedAll ordered weakest first. When all three tiers are empty it splits the list
    /// into bands. Otherwise it only fills each empty tier with the weakest, middle or strongest
    /// item, so one item can end up in more than one tier.
    /// </summary>
    private static void EnsureTierPoolsPopulated<T>(List<T> sortedAll, List<T> t1, List<T> t2, List<T> t3)
    {
        if (sortedAll == null || sortedAll.Count == 0)
            return;

        int total = sortedAll.Count;

        if (t1.Count == 0 && t2.Count == 0 && t3.Count == 0)
        {
            // One item fills every tier, and with two items tier 2 gets both while the weaker goes
            // to tier 1 and the stronger to tier 3.
            if (total == 1)
            {
                t1.Add(sortedAll[0]);
                t2.Add(sortedAll[0]);
                t3.Add(sortedAll[0]);
                return;
            }

            if (total == 2)
            {
                t1.Add(sortedAll[0]);
                t2.Add(sortedAll[0]);
                t2.Add(sortedAll[1]);
                t3.Add(sortedAll[1]);
                return;
            }

            // Integer thirds: with 7 items the band is 2, so indices 0 and 1 go to tier 1, 2 to 4
            // to tier 2, and 5 and 6 to tier 3. With 4 items tier 2 gets the middle two.
            int bandSize = Mathf.Max(1, total / 3);
            for (int i = 0; i < total; i++)
            {
                if (i < bandSize)
                    t1.Add(sortedAll[i]);
                else if (i < total - bandSize)
                    t2.Add(sortedAll[i]);
                else
                    t3.Add(sortedAll[i]);
            }
            return;
        }

        // For example, with five weapons tagged only Tier1 and Tier3, tier 2 receives
        // sortedAll[2], the middle-ranked weapon.
        if (t1.Count == 0)
            t1.Add(sortedAll[0]);
        if (t2.Count == 0)
            t2.Add(sortedAll[total / 2]);
        if (t3.Count == 0)
            t3.Add(sortedAll[total - 1]);
    }

    public override void OnNetworkSpawn()
    {
        if (!_activeBotsRegistry.Contains(this))
            _activeBotsRegistry.Add(this);

        _rb = GetComponent<Rigidbody>();
        _col = GetComponent<CapsuleCollider>();
        _agent = GetComponent<NavMeshAgent>();

        // NameToLayer returns -1 for an undefined layer, so a missing layer keeps its -1 and is
        // looked up again on the next spawn.
        if (_enemyLayer == -1)
            _enemyLayer = LayerMask.NameToLayer("Enemy");
        if (_lootLayer == -1)
            _lootLayer = LayerMask.NameToLayer("Loot");
        if (_decalLayer == -1)
            _decalLayer = LayerMask.NameToLayer("Decal");

        if (_ignoreRaycastMask == -1)
        {
            // The mask is inverted, so raycasts using it hit every layer except Ignore Raycast,
            // Loot, Enemy and Decal, and any of those three custom layers that are undefined are
            // simply not excluded.
            int ignoredLayers = 1 << LayerMask.NameToLayer("Ignore Raycast");
            if (_lootLayer != -1)
                ignoredLayers |= 1 << _lootLayer;
            if (_enemyLayer != -1)
                ignoredLayers |= 1 << _enemyLayer;
            if (_decalLayer != -1)
                ignoredLayers |= 1 << _decalLayer;
            _ignoreRaycastMask = ~ignoredLayers;
        }

        // The body starts kinematic with rotation frozen and the agent off. With updateRotation
        // false the agent never turns the transform; facing comes from netRotationY on clients.
        _rb.isKinematic = true;
        _rb.constraints = RigidbodyConstraints.FreezeRotation;
        _agent.enabled = false;
        _agent.updateRotation = false;

        weaponIndex.OnValueChanged += (oldVal, newVal) => UpdateWeaponVisual(newVal);
        // The skin depends on both tier and archetype, so each of these two callbacks passes the
        // other's current value to ApplySkinForTier.
        currentTier.OnValueChanged += (oldVal, newVal) => ApplySkinForTier(newVal, archetype.Value == AIState.Kamikaze);
        archetype.OnValueChanged += (oldVal, newVal) => ApplySkinForTier(currentTier.Value, newVal == AIState.Kamikaze);
        isCorpseLooted.OnValueChanged += (oldVal, newVal) =>
        {
            if (newVal)
                HideCorpseVisuals();
            else
                ShowCorpseVisuals();
        };
        currentAction.OnValueChanged += (oldVal, newVal) =>
        {
            if (newVal == ActionState.Dead)
            {
                // An exploded kamikaze keeps its current sprite instead of switching to the corpse
                // sprite.
                if (spriteRenderer != null && deadSprite != null && !_hasExploded)
                    spriteRenderer.sprite = deadSprite;

                if (visualsTransform != null)
                {
                    // The death pose drops the sprite 0.1 below its base, scales it uniformly by
                    // deadSpriteScale and clears any lean before the corpse is snapped to the
                    // ground.
                    visualsTransform.localPosition = _baseLocalPos + new Vector3(0f, -0.1f, 0f);
                    visualsTransform.localScale = new Vector3(deadSpriteScale, deadSpriteScale, deadSpriteScale);
                    visualsTransform.localRotation = Quaternion.identity;
                }
                SnapCorpseToGround();
                return;
            }

            // Any change to an action other than Seated or Dead restores the standing scale, which
            // undoes both the seated scale and the death scale on reuse.
            if (newVal != ActionState.Seated && visualsTransform != null && _baseScale.x >= 0.15f)
                visualsTransform.localScale = _baseScale;
        };

        // Fallback when either reference is unassigned: the first child with a SpriteRenderer
        // other than the weapon's becomes the body sprite and visuals root.
        if (spriteRenderer == null || visualsTransform == null)
        {
            foreach (Transform child in transform)
            {
                SpriteRenderer childRenderer = child.GetComponent<SpriteRenderer>();
                if (childRenderer != null && childRenderer != weaponSpriteRenderer)
                {
                    spriteRenderer = childRenderer;
                    visualsTransform = child;
                    break;
                }
            }
        }

        // Puts the weapon on the body's sorting layer, two orders above it, so it draws in front.
        FixWeaponSortingOrder();

        if (visualsTransform != null)
        {
            _baseLocalPos = visualsTransform.localPosition;
            ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
            // A bot already seated at spawn takes seatedScale; otherwise the standing base scale
            // is applied.
            if (currentAction.Value == ActionState.Seated)
                visualsTransform.localScale = new Vector3(seatedScale, seatedScale, seatedScale);
            else
                visualsTransform.localScale = _baseScale;
        }

        _baseColliderHeight = _baseColliderHeight <= 0.01f ? _col.height : _baseColliderHeight;
        _baseColliderCenterY = _col.center.y;

        // The weapon sprite stays hidden until a weapon index other than -1 is shown by
        // UpdateWeaponVisual.
        if (weaponSpriteRenderer != null)
            weaponSpriteRenderer.enabled = false;
        if (weaponIndex.Value != -1)
            UpdateWeaponVisual(weaponIndex.Value);

        _animationTimer = UnityEngine.Random.Range(0f, 10f);
        _lastPos = transform.position;
        // The flank side is a random +1 or -1, and strafing starts toward the same side.
        _preferredFlankSign = UnityEngine.Random.value > 0.5f ? 1 : -1;
        _strafeSign = _preferredFlankSign;

        if (spatialSource == null)
        {
            spatialSource = gameObject.AddComponent<AudioSource>();
            spatialSource.spatialBlend = 1f;
            spatialSource.rolloffMode = AudioRolloffMode.Linear;
            spatialSource.minDistance = 2f;
            spatialSource.maxDistance = 28f;
            spatialSource.dopplerLevel = 0f;
            spatialSource.priority = 65;
        }

        if (_casingSource == null)
        {
            GameObject casingObject = new GameObject("EnemyShellCasingSource");
            casingObject.transform.SetParent(transform);
            casingObject.transform.localPosition = Vector3.zero;
            _casingSource = casingObject.AddComponent<AudioSource>();
            _casingSource.spatialBlend = 1f;
            _casingSource.rolloffMode = AudioRolloffMode.Linear;
            _casingSource.minDistance = 1.5f;
            _casingSource.maxDistance = 18f;
            _casingSource.dopplerLevel = 0f;
            _casingSource.priority = 220;
            _casingSource.playOnAwake = false;
        }

        // Clients apply the replicated pose, skin and corpse state at once, because OnValueChanged
        // fires only for changes made after spawn, not for the initial values.
        if (!IsSafeServer())
        {
            transform.position = netPosition.Value;
            transform.rotation = Quaternion.Euler(0f, netRotationY.Value, 0f);
            ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
            if (isCorpseLooted.Value)
                HideCorpseVisuals();
            else
                ShowCorpseVisuals();
        }

        // A bot spawned below -100 in Y starts with its agent, collider and both sprites disabled.
        if (transform.position.y < -100f)
        {
            if (_agent != null)
                _agent.enabled = false;
            if (_col != null)
                _col.enabled = false;
            if (spriteRenderer != null)
                spriteRenderer.enabled = false;
            if (weaponSpriteRenderer != null)
                weaponSpriteRenderer.enabled = false;
        }

        // First chatter is 4 to 14 seconds after spawn.
        _nextCarChatterTime = Time.time + UnityEngine.Random.Range(4f, 14f);
        _nextTargetSearchTime = Time.time + UnityEngine.Random.Range(0f, 0.15f);
    }

    /// <summary>
    /// Prefers the local player's camera while it is enabled, then Camera.main unless it is the
    /// object named MainMenuCamera, and otherwise returns null; nothing is stored between calls.
    /// </summary>
    public static Camera CachedMainCam
    {
        get
        {
            if (PlayerController.LocalCamera != null && PlayerController.LocalCamera.enabled)
                return PlayerController.LocalCamera;

            if (Camera.main != null && Camera.main.gameObject.name != "MainMenuCamera")
                return Camera.main;

            return null;
        }
    }

    /// <summary>
    /// When a camera is found this is the distance to that local viewer only; the scan over every
    /// connected player's object runs only on a server with no usable camera.
    /// </summary>
    public float GetDistanceToNearestPlayer()
    {
        Camera cam = CachedMainCam;
        if (cam != null)
            return Vector3.Distance(transform.position, cam.transform.position);

        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && NetworkManager.Singleton.ConnectedClientsList != null)
        {
            IReadOnlyList<NetworkClient> clients = NetworkManager.Singleton.ConnectedClientsList;
            // float.MaxValue marks that no player object was measured, so the method falls through
            // to the final return.
            float nearest = float.MaxValue;
            for (int i = 0; i < clients.Count; i++)
            {
                NetworkClient client = clients[i];
                if (client == null || client.PlayerObject == null)
                    continue;

                float distance = Vector3.Distance(transform.position, client.PlayerObject.transform.position);
                if (distance < nearest)
                    nearest = distance;
            }

            if (nearest < float.MaxValue)
                return nearest;
        }

        // With no camera and no player objects, or on a client, where the client list is the
        // server's alone, this returns 0, the same as a player standing on the bot.
        return 0f;
    }

    /// <summary>
    /// Setting isCorpseLooted to true hides the corpse through its change callback before the
    /// agent, collider and sprites are switched off.
    /// </summary>
    public void OnReturnToPool()
    {
        isCorpseLooted.Value = true;
        if (_agent != null)
            _agent.enabled = false;
        if (_col != null)
            _col.enabled = false;
        if (spriteRenderer != null)
            spriteRenderer.enabled = false;
        if (weaponSpriteRenderer != null)
            weaponSpriteRenderer.enabled = false;
    }

    /// <summary>
    /// Restores a solid, non-trigger collider and the body sprite, and flips isCorpseLooted back so
    /// the corpse visuals return. The weapon sprite is not re-enabled here.
    /// </summary>
    public void OnSpawnFromPool()
    {
        if (_col != null)
        {
            _col.isTrigger = false;
            _col.enabled = true;
        }
        if (spriteRenderer != null)
            spriteRenderer.enabled = true;

        isCorpseLooted.Value = false;
        ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
    }

    /// <summary>
    /// Removes the bot from the shared registry before the base despawn runs.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        _activeBotsRegistry.Remove(this);
        base.OnNetworkDespawn();
    }

    private void FixWeaponSortingOrder()
    {
        if (weaponSpriteRenderer == null || spriteRenderer == null)
            return;

        weaponSpriteRenderer.sortingLayerID = spriteRenderer.sortingLayerID;
        weaponSpriteRenderer.sortingOrder = spriteRenderer.sortingOrder + 2;
    }

    /// <summary>
    /// Returns false when no NetworkManager exists, so such a bot takes the client path in
    /// OnNetworkSpawn.
    /// </summary>
    private bool IsSafeServer()
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }
}
