/*
 * Drives one player's combat and survival state in a networked match. On the owning client, Update
 * reads input each frame to raise and aim the weapon, switch slots, reload, fire, throw tacticals
 * and revive teammates. It returns early at fixed points: non-owner, match lost, downed, dead,
 * menu open, or busy reloading, switching or healing. The server owns HP, hunger, water, downed
 * state and flashlight settings in NetworkVariables, so clients change them only through server
 * RPCs. Shots are spawned locally by the shooter and relayed by the server to every other client.
 * Incoming hits go from server to owner, where the equipped armor is resolved, and the remaining
 * damage goes back to the server.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Awake reads PlayerController, the inventory, skin, sound, view-model and HUD components from
/// this GameObject, and nearly every combat path dereferences the inventory.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class PlayerCombat : NetworkBehaviour
{
    /// <summary>
    /// Set in OnNetworkSpawn only on the owning client, so it points at the locally controlled
    /// player.
    /// </summary>
    public static PlayerCombat LocalInstance { get; private set; }

    [Header("Class Alignment")]
    public OperatorClass currentOperatorClass = OperatorClass.Breacher;

    // --- REVIVE STATE ---
    [HideInInspector] public PlayerCombat targetToRevive = null;
    /// <summary>
    /// Counts up only while the interact key is held on a downed teammate in reach. It resets when
    /// the key is released or the aim leaves the target, and at 5 s a revive is requested and the
    /// timer starts again.
    /// </summary>
    [HideInInspector] public float reviveTimer = 0f;
    private const float REVIVE_TIME_REQUIRED = 5f;

    // --- SAFE ZONE FOG TIMER ---
    [HideInInspector] public float fogTimer = 0f;
    /// <summary>
    /// Counts only while the player is past the safe zone's front Z and resets as soon as they step
    /// back. From 5 s on, Update sends lethal damage every frame until the player is downed or
    /// dead.
    /// </summary>
    private const float MAX_FOG_TIME = 5f;  // 5 seconds in the fog = instant elimination

    /// <summary>
    /// Cached in Awake; _cam is the exception, resolved in OnNetworkSpawn for the owner and
    /// re-resolved lazily in ExecuteShot and ThrowTactical.
    /// </summary>
    private TacticalInventoryUI _inv;
    private Camera _cam;
    private PlayerController _controller;
    private PlayerSkinManager _skinManager;
    private PlayerSoundManager _soundManager;
    private PlayerWeaponViewModel _viewModel;
    private PlayerHUD _hud;

    // == Weapon Slots ==
    public int activeSlot = 0;
    /// <summary>
    /// Slot chosen by StartSwitching; it is copied into activeSlot only when the switch timer
    /// expires, so the old weapon stays active during the switch.
    /// </summary>
    private int _targetSlot = 0;

    // == Actions ==
    public bool isReloading = false;
    /// <summary>
    /// Blocks aiming and firing while true, and GetSpeedMultiplier drops movement to 0.3 for its
    /// duration.
    /// </summary>
    public bool isSwitching = false;

    // == Weapon Ready & Aim States ==
    [Header("== Weapon Ready & Aim States ==")]
    [Tooltip("Оружие поднято на боевой взвод (удержание ПКМ)")]
    public bool isReady = false; // Weapon raised to combat ready (hold RMB)
    [Tooltip("Точный оптический/механический прицел (удержание ПКМ + Пробел)")]
    public bool isADS = false;   // Weapon precise scoped sights (hold RMB + Space)
    /// <summary>
    /// Compared with isADS each frame so the ADS start and stop sounds are sent once per transition
    /// instead of every frame.
    /// </summary>
    private bool _wasADS = false; // Флаг прошлого кадра - отлавливает старт/стоп ADS
    public bool isHealing = false;
    /// <summary>
    /// Absolute Time.time at which the current switch or magazine reload completes; actionDuration
    /// is the full length, used to turn the remaining time into a progress fraction.
    /// </summary>
    public float actionEndTime = 0f;
    public float actionDuration = 1f;

    private float _defaultFOV = 60f;
    /// <summary>
    /// Earliest time a new trigger pull may fire; it is pushed forward by the fire rate, by a burst
    /// (twice the rate), and by 0.2 s when a reload is cancelled by a click.
    /// </summary>
    private float _nextFireTime = 0f;

    // Track physical magazine swap state during reload
    private InventoryItem _magToLoad = null;
    /// <summary>
    /// During a magazine reload the incoming magazine has already left the backpack (_magToLoad),
    /// and the old one has left the weapon (_tempMag). Neither is in the inventory until
    /// FinishReload or CancelReload places them.
    /// </summary>
    private InventoryItem _tempMag = null;

    // Internal rifle loop states
    private bool _isInternalReload = false;
    /// <summary>
    /// Per-round loading state for weapons without magazines; UpdateInternalReload consumes it and
    /// FinishInternalReload clears it.
    /// </summary>
    private InventoryItem _internalReloadWeapon = null;
    private InventoryItem _internalReloadAmmoSource = null;
    private float _internalReloadTimer = 0f;

    // Track physical spot in backpack grid where removed mag was sitting
    private int _magSwapX = -1;
    /// <summary>
    /// Backpack cell chosen for the outgoing magazine when the reload starts; -1 means no free cell
    /// was found, and FinishReload then falls back to TryAddExistingItem.
    /// </summary>
    private int _magSwapY = -1;

    // Public fields used directly by PlayerHUD for grid coordinates drawing
    public InventoryItem TempMag => _tempMag;
    public int MagSwapX => _magSwapX;
    public int MagSwapY => _magSwapY;

    // == Mechanical Accuracy & Stabilization ==
    public float aimSettleDuration = 1.5f;  // Time to stabilize when stationary
    /// <summary>
    /// Grows while the controller reports no movement and resets on any movement. Once it reaches
    /// aimSettleDuration, ExecuteShot halves spread and cuts recoil by 20%.
    /// </summary>
    public float aimSettleTimer = 0f;
    /// <summary>
    /// Makes the Overwatch stationary penetration bonus apply to the first shot of each stationary
    /// stretch only; movement clears it.
    /// </summary>
    private bool _hasFiredStationaryShot = false;

    // == Burst Fire ==
    private int _burstShotsRemaining = 0;
    /// <summary>
    /// A burst keeps firing from _burstWeapon, the weapon captured when the trigger was pulled, at
    /// _nextBurstShotTime intervals until _burstShotsRemaining reaches zero.
    /// </summary>
    private float _nextBurstShotTime = 0f;
    private InventoryItem _burstWeapon = null;  // Захват оружия для очереди

    // Сетевая синхронизация HP, голода, жажды и боевого статуса
    public NetworkVariable<float> currentHP = new NetworkVariable<float>(100f,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<float> currentHunger = new NetworkVariable<float>(100f,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<float> currentWater = new NetworkVariable<float>(100f,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// While true the player has 1 HP, is forced to the pistol slot and cannot act; ReviveServerRpc
    /// clears it.
    /// </summary>
    public NetworkVariable<bool> isDowned = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// The owner decides from its weapon's attachments and asks the server to set this; every
    /// instance then applies it to its own Light in SyncTacticalLightVisuals.
    /// </summary>
    public NetworkVariable<bool> isTacticalLightOn = new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Общий флаг проигранного матча: он живёт на сетевом объекте HighwayManager, так его видят и клиенты
    public static NetworkVariable<bool> IsMatchLost => HighwayManager.Instance != null ? HighwayManager.Instance.isMatchLost : new NetworkVariable<bool>(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Recomputed on each read, so it follows skin changes without caching.
    /// </summary>
    public float maxHP => GetMaxHP();
    /// <summary>
    /// Local flag set by the owner's Update when HP is 0 without being downed; it guards the
    /// one-time death stat and sound, and clears once HP is above 0 again.
    /// </summary>
    private bool _isDead = false;
    /// <summary>
    /// Edge detector so the downed sound plays once per down rather than every frame.
    /// </summary>
    private bool _wasDownedLocally = false;

    // Фонарик бойца - виден всем клиентам
    private Light _tacticalLight;
    /// <summary>
    /// Synced so that remote copies of the light use the same range and cone as the owner's
    /// attachment.
    /// </summary>
    public NetworkVariable<float> tacticalLightRange = new NetworkVariable<float>(40f,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<float> tacticalLightAngle = new NetworkVariable<float>(50f,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Маска луча: игнорирует слои Ignore Raycast, Loot, Decal и Player
    private static int _combatIgnoreMask = -1;

    // Таймер опроса врагов в поле зрения для голосовых реплик
    private float _enemySpotScanTimer = 0f;

    /// <summary>
    /// Runs on every instance, owner or not; the component lookups assume all of them sit on this
    /// same GameObject.
    /// </summary>
    void Awake()
    {
        _inv = GetComponent<TacticalInventoryUI>();
        _controller = GetComponent<PlayerController>();
        _skinManager = GetComponent<PlayerSkinManager>();
        _soundManager = GetComponent<PlayerSoundManager>();
        _viewModel = GetComponent<PlayerWeaponViewModel>();
        _hud = GetComponent<PlayerHUD>();

        // Маска строится один раз
        if (_combatIgnoreMask == -1)
        {
            int layerIgnoreRaycast = LayerMask.NameToLayer("Ignore Raycast");
            int layerLoot = LayerMask.NameToLayer("Loot");
            int layerDecal = LayerMask.NameToLayer("Decal");
            int layerPlayer = LayerMask.NameToLayer("Player");
            // The mask keeps every layer except those four. If a layer name is not defined,
            // NameToLayer returns -1, and C# masks the shift count, so 1 << -1 clears bit 31
            // instead. Because the field is static, the first instance to wake builds it for all
            // players.
            _combatIgnoreMask = ~((1 << layerIgnoreRaycast) | (1 << layerLoot) |
                                 (1 << layerDecal) | (1 << layerPlayer));
        }
    }

    /// <summary>
    /// Only the settle duration is stored here (0.4 s for Overwatch, 1.5 s otherwise); every other
    /// class bonus checks currentOperatorClass when it applies.
    /// </summary>
    public void SetOperatorClass(OperatorClass newClass)
    {
        currentOperatorClass = newClass;
        aimSettleDuration = newClass == OperatorClass.Overwatch ? 0.4f : 1.5f;
    }

    /// <summary>
    /// Runs once the object is networked. The owner wires up its camera and UI, every instance
    /// builds its own flashlight, and the server resets the shared loss flag and this player's HP.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            LocalInstance = this;
            _cam = GetComponentInChildren<Camera>(true);

            // Если локальная камера бойца ещё не прицепилась к иерархии — подтягиваем обязательный хук в PlayerController
            if (_cam == null)
            {
                // The camera may not be parented under this player yet, so the controller's static
                // reference is tried next; it can still be null here.
                _cam = PlayerController.LocalCamera;
            }

            if (_cam != null)
            {
                _defaultFOV = _cam.fieldOfView;
            }

            // Clears the static menu flags left from the lobby so Update does not treat the match
            // as paused behind a menu.
            NetworkMenu.IsEscMenuOpen = false;

            if (LoadingScreen.Instance != null)
            {
                LoadingScreen.Instance.Hide();
            }
        }

        // Фонарик: у владельца на камере, у остальных на высоте головы
        GameObject go = new GameObject("TacticalLight");
        // On the owner the light hangs off the camera so it follows view pitch; remote copies sit
        // at head height on the body and only turn with the body.
        if (IsOwner && _cam != null)
        {
            go.transform.SetParent(_cam.transform);
            go.transform.localPosition = new Vector3(0.1f, -0.1f, 0.35f);
            go.transform.localRotation = Quaternion.identity;
        }
        else
        {
            go.transform.SetParent(transform);
            go.transform.localPosition = new Vector3(0, 1.5f, 0.35f);
            go.transform.localRotation = Quaternion.identity;
        }
        int layerIgnore = LayerMask.NameToLayer("Ignore Raycast");
        // If the layer does not exist the object stays on its default layer.
        if (layerIgnore != -1) go.layer = layerIgnore;

        _tacticalLight = go.AddComponent<Light>();
        _tacticalLight.type = LightType.Spot;
        _tacticalLight.shadows = LightShadows.Soft;
        _tacticalLight.shadowBias = 0.02f;
        _tacticalLight.shadowNormalBias = 0.1f;
        _tacticalLight.shadowNearPlane = 0.1f;
        _tacticalLight.cullingMask = -1;
        // Starts off; SyncTacticalLightVisuals turns it on each frame only when every condition
        // holds.
        _tacticalLight.enabled = false;

        if (IsServer)
        {
            // Every time a player spawns on the server, the shared loss flag is reset and that
            // player's HP is set to the maximum for the current skin.
            IsMatchLost.Value = false;
            currentHP.Value = GetMaxHP();
        }
    }

    /// <summary>
    /// Start runs after OnNetworkSpawn for objects spawned with the scene, so IsOwner is already
    /// known here.
    /// </summary>
    void Start()
    {
        if (IsOwner)
        {
            AutoSelectFirstAvailableWeapon();
        }
    }

    // Возвращает максимальное HP бойца по выбранному скину оператора
    public float GetMaxHP()
    {
        // The returned hpBonus is the full maximum, not an addition to 100. A skin with hpBonus
        // 120 gives 120 max HP. The networked skin index is tried first; if it is out of range or
        // its entry is empty, the profile's selected operator is looked up in the menu's skin
        // list, and only then is 100 used.
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            int skinIndex = _skinManager.currentSkinIndex != null ? _skinManager.currentSkinIndex.Value : 0;
            if (skinIndex >= 0 && skinIndex < _skinManager.availableSkins.Length)
            {
                if (_skinManager.availableSkins[skinIndex] != null)
                {
                    return _skinManager.availableSkins[skinIndex].hpBonus;
                }
            }
        }

        // Fallback for when the skin manager has no skins yet, for example before its index syncs.
        if (EconomyManager.Profile != null)
        {
            int profSkinIdx = EconomyManager.Profile.selectedOperatorIndex;
            NetworkMenu menu = UnityEngine.Object.FindFirstObjectByType<NetworkMenu>();
            if (menu != null && menu.availableSkins != null && profSkinIdx >= 0 && profSkinIdx < menu.availableSkins.Length)
            {
                if (menu.availableSkins[profSkinIdx] != null)
                {
                    // HP считаем только по бонусу HP
                    return menu.availableSkins[profSkinIdx].hpBonus;
                }
            }
        }
        return 100f;
    }

    /// <summary>
    /// Slot 0 is primary, 1 secondary, 2 pistol; any other slot number is false. An item with no
    /// data counts as empty.
    /// </summary>
    public bool HasWeaponInSlot(int slot)
    {
        if (_inv == null) return false;
        if (slot == 0) return _inv.equippedPrimary != null && _inv.equippedPrimary.data != null;
        if (slot == 1) return _inv.equippedSecondary != null && _inv.equippedSecondary.data != null;
        if (slot == 2) return _inv.equippedPistol != null && _inv.equippedPistol.data != null;
        return false;
    }

    /// <summary>
    /// Checks primary, then secondary, then pistol and takes the first filled one; with no weapons
    /// activeSlot keeps its old value.
    /// </summary>
    public void AutoSelectFirstAvailableWeapon()
    {
        if (HasWeaponInSlot(0)) { activeSlot = 0; return; }
        if (HasWeaponInSlot(1)) { activeSlot = 1; return; }
        if (HasWeaponInSlot(2)) { activeSlot = 2; return; }
        // Ни одного оружия - слот остается без изменений
    }

    /// <summary>
    /// Returns the first ammo box of that caliber with rounds left, in backpack list order, or
    /// null; both reload paths depend on that order.
    /// </summary>
    private InventoryItem FindAmmoForCaliber(AmmoCaliber caliber)
    {
        if (_inv == null || _inv.backpackItems == null) return null;
        return _inv.backpackItems.Find(item =>
            item != null && item.data != null && item.data.type == ItemType.AmmoBox &&
            item.data.caliber == caliber && item.currentAmmo > 0
        );
    }

    /// <summary>
    /// Weapons flagged noMagazineRequired keep their rounds on the weapon itself; everything else,
    /// including items that are not WeaponData, reads the attached magazine and reports 0 without
    /// one.
    /// </summary>
    private int GetCurrentWeaponAmmo(InventoryItem w)
    {
        if (w == null || w.data == null) return 0;
        WeaponData wData = w.data as WeaponData;
        if (wData != null && wData.noMagazineRequired)
        {
            return w.currentAmmo;
        }
        return w.attachedMagazine != null ? w.attachedMagazine.currentAmmo : 0;
    }

    /// <summary>
    /// Any client may call this. The server adds this player's NetworkObjectId and broadcasts, so
    /// every machine plays the sound on the right player object.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayHandlingSoundServerRpc(int actionId, string itemName)
    {
        PlayHandlingSoundClientRpc(actionId, itemName, NetworkObject.NetworkObjectId);
    }

    /// <summary>
    /// Action ids are 0 equip, 1 unequip, 2 magazine out, 3 magazine in, 4 ADS start and 5 ADS end.
    /// The item is found by name in the catalog, and a wrong type for the id or an unknown name
    /// plays nothing.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayHandlingSoundClientRpc(int actionId, string itemName, ulong playerId)
    {
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject obj))
            return;

        PlayerSoundManager soundManager = obj.GetComponent<PlayerSoundManager>();
        if (soundManager == null) return;

        ItemData targetItem = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (ItemData item in _inv.allGameItems)
            {
                if (item != null && item.itemName == itemName)
                {
                    targetItem = item;
                    break;
                }
            }
        }

        if (targetItem == null) return;

        AudioClip clip = null;
        // ADS end uses adsOutSound when present and otherwise reuses the ADS start clip.
        if (actionId == 0 && targetItem is WeaponData w) clip = w.equipSound;
        else if (actionId == 1 && targetItem is WeaponData w2) clip = w2.unequipSound;
        else if (actionId == 2 && targetItem is MagazineData m1) clip = m1.reloadOutSound;
        else if (actionId == 3 && targetItem is MagazineData m2) clip = m2.reloadInSound;
        else if (actionId == 4 && targetItem is WeaponData w3) clip = w3.adsSound;
        else if (actionId == 5 && targetItem is WeaponData w4) clip = w4.adsOutSound != null ? w4.adsOutSound : w4.adsSound;

        if (clip != null)
        {
            // The owner flag passed in lets the sound manager play the clip as a first-person
            // sound for the shooter's own machine.
            soundManager.PlayWeaponClip(clip, soundManager.IsOwner, false);
        }
    }

    /// <summary>
    /// Runs every frame on every copy of the player. The synced on-flag is combined with local
    /// game, downed, death and match state, so a remote light turns off as soon as any of those
    /// change.
    /// </summary>
    private void SyncTacticalLightVisuals()
    {
        if (_tacticalLight == null) return;
        bool canShow = isTacticalLightOn.Value && NetworkMenu.IsGameActive && !isDowned.Value && !_isDead && !IsMatchLost.Value;
        _tacticalLight.enabled = canShow;
        if (canShow)
        {
            _tacticalLight.range = tacticalLightRange.Value;
            _tacticalLight.spotAngle = tacticalLightAngle.Value;
            // The inner cone is 60% of the outer one, so a 50° light has a 30° fully bright core.
            _tacticalLight.innerSpotAngle = tacticalLightAngle.Value * 0.6f;
            _tacticalLight.color = new Color(1f, 0.96f, 0.92f);
            _tacticalLight.intensity = 150f;
        }
    }

    /// <summary>
    /// The order of the early returns matters. Server survival ticking comes first so it runs for
    /// every player; then come non-owner and loss exits, fog, downed, death, menus and busy
    /// actions, and only after all of them input for aiming, switching and shooting.
    /// </summary>
    void Update()
    {
        // Каждый кадр обновляем видимость фонарика
        SyncTacticalLightVisuals();

        // Only these four menus block combat input here; GetSpeedMultiplier checks the first three
        // but not the escape menu.
        bool isAnyMenuOpen = (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen);

        // 1. Серверный цикл отсчета голода-жажды и урона от истощения
        if (IsServer && NetworkMenu.IsGameActive && !NetworkMenu.MutatorDisableSurvival && currentHP.Value > 0 && !isDowned.Value)
        {
            // Server-only drain, so hunger and water run on the host's clock regardless of who
            // owns the player; sprinting makes both drain 1.5 times faster.
            float hungerMult = _controller != null && _controller.isSprinting ? 1.5f : 1.0f;
            float waterMult = _controller != null && _controller.isSprinting ? 1.5f : 1.0f;

            // Per-second rates. From 100, hunger empties in about 1800 s and water in about 900 s;
            // sprinting cuts that to about 1200 s and 600 s.
            float hungerRate = 0.05556f * hungerMult;
            float waterRate = 0.11111f * waterMult;

            currentHunger.Value = Mathf.Clamp(currentHunger.Value - Time.deltaTime * hungerRate, 0f, 100f);
            currentWater.Value = Mathf.Clamp(currentWater.Value - Time.deltaTime * waterRate, 0f, 100f);

            if (currentHunger.Value <= 0f || currentWater.Value <= 0f)
            {
                // Starvation costs 1.5 HP per second with one meter empty and 3 HP per second with
                // both, so 100 HP with both empty lasts about 33 s.
                float damageMult = 1.5f;
                if (currentHunger.Value <= 0f && currentWater.Value <= 0f)
                {
                    damageMult *= 2.0f;
                }
                currentHP.Value = Mathf.Clamp(currentHP.Value - Time.deltaTime * damageMult, 0f, GetMaxHP());

                if (currentHP.Value <= 0f)
                {
                    // Same down-or-lose rule as ApplyDamageServerRpc. With more than one connected
                    // client the player is downed at 1 HP; a lone player loses the match outright.
                    if (NetworkManager.Singleton.ConnectedClients.Count > 1)
                    {
                        isDowned.Value = true;
                        currentHP.Value = 1f;
                        PlayerStatsManager.RecordDown();
                        CheckForSquadWipe();
                    }
                    else
                    {
                        IsMatchLost.Value = true;
                        PlayerStatsManager.RecordDeath();
                    }
                }
            }
        }

        // Everything below is local input, so other players' copies and the pre-match lobby only
        // clear their aim flags here.
        if (!IsOwner || !NetworkMenu.IsGameActive)
        {
            isReady = false;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            return;
        }

        if (IsMatchLost.Value)
        {
            isReady = false;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            return;
        }

        // --- SAFE ZONE FOG HEALTH DRAIN ---
        if (HighwayManager.Instance != null && transform.position.z > HighwayManager.Instance.safeZoneFrontZ.Value)
        {
            // Accumulates on the owner while beyond the zone front; the lethal damage request
            // repeats each frame after 5 s, and ApplyDamageServerRpc ignores it once the player is
            // downed.
            fogTimer += Time.deltaTime;
            if (fogTimer >= MAX_FOG_TIME && !isDowned.Value && !_isDead)
            {
                // The fog eliminates operators instantly
                ApplyDamageServerRpc(9999f);
            }
        }
        else
        {
            fogTimer = 0f;
        }

        // --- DOWNED SOUND ---
        if (isDowned.Value)
        {
            // _wasDownedLocally makes the downed sound play on the first downed frame only and
            // re-arms it after a revive.
            if (!_wasDownedLocally)
            {
                _wasDownedLocally = true;
                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Downed, 1f);
            }
        }
        else
        {
            if (_wasDownedLocally) _wasDownedLocally = false;
        }

        // --- DOWNED STATE HANDLING ---
        if (isDowned.Value)
        {
            // The slot is set directly, without the switch timer, so a downed player holds the
            // pistol at once.
            if (activeSlot != 2)
            {
                activeSlot = 2; // Auto-switch to Sidearm Pistol
            }
            isReady = false;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            targetToRevive = null;
            reviveTimer = 0f;
            HandleCameraZoom();

            // Cancelling instead of dropping the flag puts any magazine that is out mid-reload
            // back into the backpack.
            if (isReloading) CancelReload();
            isHealing = false;
            return; // Exit update loop - operator cannot attack, sprint, or perform actions while bleeding
        }

        // --- DEATH STATE ---
        if (currentHP.Value <= 0f && !isDowned.Value)
        {
            // The death stat and sound fire once per death; _isDead stays set until HP rises above
            // 0, which clears it below.
            if (!_isDead)
            {
                _isDead = true;
                PlayerStatsManager.RecordDeath();
                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Death, 1f);
            }
            isReady = false;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            isHealing = false;
            if (isReloading) CancelReload();
            return;
        }

        _isDead = false;

        // --- HEAL CANCEL & WEAPON SWITCH TIMER ---
        if (isHealing && !isAnyMenuOpen && Input.GetMouseButtonDown(1))
        {
            // Right mouse during a heal asks the inventory to abort the medkit action; the same
            // press cannot aim this frame because isHealing still blocks aiming further down.
            if (_inv != null) _inv.CancelMedkitAction();
        }
        // Switching finishes here, so activeSlot changes only after the full switch time; the
        // equip sound then plays for the weapon now in hand.
        if (isSwitching && Time.time >= actionEndTime)
        {
            isSwitching = false;
            activeSlot = _targetSlot;

            InventoryItem sw = GetActiveWeapon();
            if (sw != null && sw.data != null)
            {
                PlayHandlingSoundServerRpc(0, sw.data.itemName);
            }
        }

        // --- INTERRUPTION & TIMERS ---
        if (isReloading)
        {
            // A click aborts a reload. The 0.2 s fire delay keeps the same click from firing later
            // this frame, since isReloading is already false by the time HandleShooting runs.
            if (!isAnyMenuOpen && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
            {
                CancelReload();
                _nextFireTime = Time.time + 0.2f;
            }
            else
            {
                if (_isInternalReload)
                {
                    // A round-by-round reload stops if its weapon is no longer in any of the three
                    // weapon slots, for example after the player unequips it.
                    if (_internalReloadWeapon == null || _inv == null ||
                        (_internalReloadWeapon != _inv.equippedPrimary &&
                         _internalReloadWeapon != _inv.equippedSecondary &&
                         _internalReloadWeapon != _inv.equippedPistol))
                    {
                        CancelReload();
                    }
                    else
                    {
                        UpdateInternalReload();
                    }
                }
                else
                {
                    // Magazine reloads complete on the timer; round-by-round reloads instead
                    // finish inside UpdateInternalReload when the weapon is full or ammo runs out.
                    if (Time.time >= actionEndTime) FinishReload();
                }
            }
        }
        // Hotbar slots 0 to 4 map to rig keys 4 to 8. The healing voice plays only if the hotbar
        // use actually started a heal.
        if (_inv != null)
        {
            if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.RigSlot4)) { _inv.UseHotbarSlot(0); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, false); }
            if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.RigSlot5)) { _inv.UseHotbarSlot(1); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, false); }
            if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.RigSlot6)) { _inv.UseHotbarSlot(2); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, false); }
            if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.RigSlot7)) { _inv.UseHotbarSlot(3); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, false); }
            if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.RigSlot8)) { _inv.UseHotbarSlot(4); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, false); }
        }

        // Прицеливание и боевые действия только при закрытых меню
        if (isAnyMenuOpen)
        {
            // An open menu disables aiming and everything after this point, including revives, but
            // reload and switch timers above keep running.
            isReady = false;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            return;
        }

        // Поднятие раненых союзников
        HandleReviveInteraction();

        // Голосовые реплики при обнаружении врагов
        ScanForEnemiesInSight();

        // Таймер стабилизации прицела на месте
        if (_controller != null && !_controller.IsMoving())
        {
            // The settle timer keeps running during reloads and switches below, so a player can
            // come out of a reload already settled.
            aimSettleTimer += Time.deltaTime;
        }
        else
        {
            aimSettleTimer = 0f;
            _hasFiredStationaryShot = false;
        }

        // Block aiming/firing during active reload or weapon switching
        if (isReloading || isSwitching || isHealing)
        {
            // Aim is dropped while busy, but the burst and shooting handlers further down are
            // skipped too because of this return.
            isReady = false;
            isADS = false;
            _wasADS = false;
            HandleCameraZoom();
            return;
        }

        // Fires when the active slot was emptied, for example by moving the weapon in the
        // inventory.
        if (!HasWeaponInSlot(activeSlot) && !isSwitching)
        {
            AutoSelectFirstAvailableWeapon();
        }

        InventoryItem currentW = GetActiveWeapon();
        bool isEquipped = currentW != null && currentW.data != null;
        // For magazine weapons this only requires an attached magazine, even an empty one; for
        // round-loaded weapons it requires at least one round. ADS below depends on it.
        bool hasAmmo;
        if (currentW != null)
        {
            WeaponData w = currentW.data as WeaponData;
            if (w != null && w.noMagazineRequired)
            {
                hasAmmo = currentW.currentAmmo > 0;
            }
            else
            {
                hasAmmo = currentW.attachedMagazine != null;
            }
        }
        else
        {
            hasAmmo = false;
        }

        // isReady needs the right mouse button held on an equipped weapon; ADS additionally needs
        // Space or the ADS binding and ammo.
        bool canAim = isEquipped && !isReloading && !isSwitching && !isHealing && !isDowned.Value && !isAnyMenuOpen;

        // RMB raises weapon to tactical combat ready state
        isReady = canAim && Input.GetMouseButton(1);
        // Space or the ADS binding over RMB activates precise ADS scope alignment
        isADS = isReady && (Input.GetKey(KeyCode.Space) || PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.ADS)) && hasAmmo;

        // Edge detection against last frame's ADS state, so the start and end sounds are sent once
        // per change.
        if (isADS && !_wasADS && currentW != null && currentW.data != null)
        {
            PlayHandlingSoundServerRpc(4, currentW.data.itemName); // ADS Start
        }
        else if (!isADS && _wasADS && currentW != null && currentW.data != null)
        {
            PlayHandlingSoundServerRpc(5, currentW.data.itemName); // ADS End
        }
        // Must be stored after both edge checks so the next frame compares against this frame.
        _wasADS = isADS;

        // The light is updated only on frames that reach this point, so it keeps its last state
        // while the player is busy or in a menu.
        HandleCameraZoom();
        UpdateTacticalLight();

        // A slot key does nothing if that slot is already active or empty.
        if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Slot1) && activeSlot != 0 && HasWeaponInSlot(0))
        {
            StartSwitching(0);
        }
        if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Slot2) && activeSlot != 1 && HasWeaponInSlot(1))
        {
            StartSwitching(1);
        }
        if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Slot3) && activeSlot != 2 && HasWeaponInSlot(2))
        {
            StartSwitching(2);
        }

        // StartReload itself rejects calls while healing or already reloading.
        if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Reload))
        {
            StartReload();
        }

        // FireMode
        if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.FireMode))
        {
            // Cycling changes the mode index stored on the weapon item, so each weapon remembers
            // its own mode.
            CycleFireMode();
        }

        // Tactical Throw - throws equipped grenade/flashbang directly from bandolier
        if (PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Tactical) && _inv != null && _inv.equippedTactical != null && !isReloading && !isSwitching && !isDowned.Value)
        {
            // Throwing is allowed without raising the weapon; the reload and switch checks repeat
            // guards that the earlier busy return already enforces.
            ThrowTactical();
        }

        // HandleBurst runs first, so pending burst rounds fire before HandleShooting, which
        // refuses new trigger pulls while a burst is running.
        HandleBurst();
        HandleShooting();
    }

    /// <summary>
    /// Moves one round per roundTime from the current ammo box into the weapon. The leftover time
    /// is carried over by subtraction, but at most one round moves per frame. With
    /// insertRoundDuration 0.4 a Trooper waits 0.3 s per round. The reload ends when the weapon is
    /// full or no box of that caliber is left, not when actionEndTime passes.
    /// </summary>
    private void UpdateInternalReload()
    {
        if (_internalReloadWeapon == null || _internalReloadWeapon.data == null)
        {
            FinishInternalReload();
            return;
        }

        WeaponData wData = _internalReloadWeapon.data as WeaponData;
        // Very small durations are raised to 0.05 s so a round cannot load in zero time.
        float roundTime = (wData != null) ? Mathf.Max(0.05f, wData.insertRoundDuration) : 0.5f;

        if (currentOperatorClass == OperatorClass.Trooper)
        {
            roundTime *= 0.75f; // Trooper Ranger bonus: 25% faster rounds insertion
        }

        _internalReloadTimer += Time.deltaTime;
        if (_internalReloadTimer >= roundTime)
        {
            _internalReloadTimer -= roundTime;

            // If the box in use is empty, the next matching box in backpack order is picked before
            // the round is moved.
            if (_internalReloadAmmoSource == null || _internalReloadAmmoSource.currentAmmo <= 0)
            {
                _internalReloadAmmoSource = FindAmmoForCaliber(wData.caliber);
            }

            if (_internalReloadAmmoSource != null && _internalReloadAmmoSource.currentAmmo > 0 && _internalReloadWeapon.currentAmmo < wData.maxCapacity)
            {
                _internalReloadAmmoSource.currentAmmo--;
                _internalReloadWeapon.currentAmmo++;

                _internalReloadWeapon.isInspected = true;
                _internalReloadAmmoSource.isInspected = true;

                if (_soundManager != null)
                {
                    _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                }

                // An emptied box is taken out of the backpack straight away, and the search moves
                // on to the next box of the same caliber.
                if (_internalReloadAmmoSource.currentAmmo <= 0 && _inv != null)
                {
                    _inv.backpackItems.Remove(_internalReloadAmmoSource);
                    _internalReloadAmmoSource = FindAmmoForCaliber(wData.caliber);
                }
            }

            // Ends the reload as soon as the weapon is full or no box is left.
            if (_internalReloadWeapon.currentAmmo >= wData.maxCapacity || _internalReloadAmmoSource == null)
            {
                FinishInternalReload();
            }
        }
    }

    /// <summary>
    /// Clears only the round-by-round state; rounds already loaded stay in the weapon.
    /// </summary>
    private void FinishInternalReload()
    {
        isReloading = false;
        _isInternalReload = false;
        _internalReloadWeapon = null;
        _internalReloadAmmoSource = null;
        _internalReloadTimer = 0f;
    }

    /// <summary>
    /// For a magazine reload the weapon is left with no magazine at all, and both the old and the
    /// incoming magazine go back into the backpack, or are dropped at the player's feet if they do
    /// not fit. A round-by-round reload just stops, keeping rounds already loaded.
    /// </summary>
    public void CancelReload()
    {
        if (isReloading && !_isInternalReload)
        {
            // Synchronous restoration of physical magazines
            InventoryItem magToRestore = _magToLoad;
            // The magazine fields are copied to locals because all reload state is cleared before
            // the magazines are restored.
            InventoryItem tempMagToRestore = _tempMag;
            int savedGridX = _magSwapX;
            int savedGridY = _magSwapY;

            isReloading = false;
            _isInternalReload = false;
            _internalReloadWeapon = null;
            _internalReloadAmmoSource = null;
            _internalReloadTimer = 0f;
            _magToLoad = null;
            _tempMag = null;
            actionDuration = 0f;
            actionEndTime = 0f;

            InventoryItem wActive = GetActiveWeapon();
            // The weapon ends this path with no magazine attached, so the player must reload again
            // before firing.
            if (wActive != null) wActive.attachedMagazine = null;

            if (tempMagToRestore != null && _inv != null)
            {
                // If the backpack has no room the magazine is dropped in the world with its
                // current rounds; -1 and the empty string are passed for the magazine-ammo and
                // attachment fields.
                if (!_inv.TryAddExistingItem(tempMagToRestore))
                {
                    SpawnDropServerRpc(tempMagToRestore.data.itemName, tempMagToRestore.currentAmmo, tempMagToRestore.isInspected, -1, "", tempMagToRestore.skinId);
                }
            }

            // The backpack check keeps the incoming magazine from being added a second time; it
            // gets the swap cell that was chosen for the old magazine as its coordinates.
            if (magToRestore != null && _inv != null && !_inv.backpackItems.Contains(magToRestore))
            {
                magToRestore.gridX = savedGridX;
                magToRestore.gridY = savedGridY;
                if (!_inv.TryAddExistingItem(magToRestore))
                {
                    SpawnDropServerRpc(magToRestore.data.itemName, magToRestore.currentAmmo, magToRestore.isInspected, -1, "", magToRestore.skinId);
                }
            }
        }
        else
        {
            isReloading = false;
            _isInternalReload = false;
            _internalReloadWeapon = null;
            _internalReloadAmmoSource = null;
            _internalReloadTimer = 0f;
            _magToLoad = null;
            _tempMag = null;
            actionDuration = 0f;
            actionEndTime = 0f;
        }
    }

    // Раз в 0.5 с проверяем врага в прицеле для голосовых реплик
    private void ScanForEnemiesInSight()
    {
        // Throttled to one raycast every 0.5 s. The 40 m ray from the camera has no layer mask, so
        // the first collider in view decides what is spotted.
        if (Time.time < _enemySpotScanTimer) return;
        _enemySpotScanTimer = Time.time + 0.5f;

        if (_cam == null || _soundManager == null) return;
        Ray ray = new Ray(_cam.transform.position, _cam.transform.forward);
        if (Physics.Raycast(ray, out RaycastHit hit, 40f))
        {
            EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAI>();
            // Dead and searching enemies are skipped. A kamikaze archetype takes priority over the
            // tier callouts, and an enemy of any other tier plays nothing.
            if (enemy != null && enemy.currentAction.Value != EnemyAI.ActionState.Dead && enemy.currentAction.Value != EnemyAI.ActionState.Searching)
            {
                if (enemy.archetype.Value == EnemyAI.AIState.Kamikaze)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedKamikaze, false);
                    return;
                }
                if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier1_Scavenger)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier1, false);
                    return;
                }
                else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier2_Mercenary)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier2, false);
                    return;
                }
                else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier3_Elite)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier3, false);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Owner-only. The light is on when the active weapon carries a laser attachment flagged as a
    /// flashlight, using the first such attachment's range and angle. Otherwise it is off, with
    /// defaults of 40 and 50 sent.
    /// </summary>
    private void UpdateTacticalLight()
    {
        if (!IsOwner) return;

        bool hasFlashlight = false;
        float lightRange = 40f;
        float lightAngle = 50f;

        InventoryItem w = GetActiveWeapon();
        if (w != null && w.attachments != null && !isDowned.Value && !_isDead && !IsMatchLost.Value)
        {
            foreach (var att in w.attachments.Values)
            {
                if (att.data != null && att.data.attachmentArchetype == AttachmentArchetype.Laser && att.data.isFlashlight)
                {
                    hasFlashlight = true;
                    lightRange = att.data.lightRange;
                    lightAngle = att.data.lightAngle;
                    break;
                }
            }
        }

        // The RPC is sent only when the wanted state differs from the synced values by more than
        // 0.01, which avoids sending it every frame once the server has applied it.
        if (hasFlashlight != isTacticalLightOn.Value ||
            Mathf.Abs(lightRange - tacticalLightRange.Value) > 0.01f ||
            Mathf.Abs(lightAngle - tacticalLightAngle.Value) > 0.01f)
        {
            SetTacticalLightServerRpc(hasFlashlight, lightRange, lightAngle);
        }
    }

    /// <summary>
    /// Any client may call this; the server stores the three values, and every instance picks them
    /// up in SyncTacticalLightVisuals.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SetTacticalLightServerRpc(bool isOn, float range, float angle)
    {
        isTacticalLightOn.Value = isOn;
        tacticalLightRange.Value = range;
        tacticalLightAngle.Value = angle;
    }

    // Поднятие раненого союзника удержанием клавиши взаимодействия
    private void HandleReviveInteraction()
    {
        // Without a camera nothing is reset, so targetToRevive and reviveTimer keep their last
        // values.
        if (_cam == null)
        {
            return;
        }

        Ray ray = new Ray(_cam.transform.position, _cam.transform.forward);
        // Teammates stand on the Player layer that the combat mask leaves out, so it is added back here
        if (Physics.Raycast(ray, out RaycastHit hit, 3.5f, _combatIgnoreMask | (1 << LayerMask.NameToLayer("Player"))))
        {
            PlayerCombat target = hit.collider.GetComponentInParent<PlayerCombat>();
            // Only a downed player other than this one counts; looking at anything else within 3.5
            // m clears the target and the progress.
            if (target != null && target.isDowned.Value && target != this)
            {
                targetToRevive = target;

                // Holding F or the Interact binding adds frame time. After 5 s held, the revive is
                // requested and the timer restarts, so keeping the key down asks again every 5 s
                // until the target's downed flag clears.
                if (Input.GetKey(KeyCode.F) || PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.Interact))
                {
                    reviveTimer += Time.deltaTime;
                    if (reviveTimer >= REVIVE_TIME_REQUIRED)
                    {
                        ReviveServerRpc(target.NetworkObjectId);
                        reviveTimer = 0f;
                    }
                }
                else
                {
                    reviveTimer = 0f;
                }
            }
            else
            {
                targetToRevive = null;
                reviveTimer = 0f;
            }
        }
        else
        {
            targetToRevive = null;
            reviveTimer = 0f;
        }
    }

    /// <summary>
    /// Checks on the server that the target is still downed, so a second request arriving after the
    /// first has no effect.
    /// </summary>
    [Rpc(SendTo.Server)]
    public void ReviveServerRpc(ulong targetId)
    {
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject obj))
        {
            PlayerCombat pc = obj.GetComponent<PlayerCombat>();
            if (pc != null && pc.isDowned.Value)
            {
                pc.isDowned.Value = false;
                // The revived player comes back with a quarter of their own max HP, for example 30
                // HP for a 120 HP operator.
                pc.currentHP.Value = pc.GetMaxHP() * 0.25f; // Restore 25% HP on revive
            }
        }
    }

    /// <summary>
    /// Computes the ADS field of view from the strongest magnification among the weapon and its
    /// attachments. The result is 0.65 × BaseFOV ÷ zoom: with BaseFOV 75, no optic gives 48.75 and
    /// a 4x optic about 12.2. Only the ADS branch writes the FOV.
    /// </summary>
    private void HandleCameraZoom()
    {
        if (_cam == null)
        {
            return;
        }

        // Default ADS transition speed (slower, more tactical)
        float transitionSpeed = 12f;
        float rawZoom = 0.65f;

        InventoryItem w = GetActiveWeapon();
        if (w != null)
        {
            WeaponData wData = w.data as WeaponData;
            if (wData != null)
            {
                float weaponZoom = wData.adsZoomMultiplier;

                if (w.attachments != null)
                {
                    // The strongest magnification wins rather than a product, while every
                    // attachment's ADS speed modifier is multiplied in, so two modifiers of 1.2
                    // give 12 × 1.44 = 17.28.
                    foreach (InventoryItem att in w.attachments.Values)
                    {
                        // Only takes target if it gives greater magnification
                        if (att.data.adsZoomMultiplier > weaponZoom)
                        {
                            weaponZoom = att.data.adsZoomMultiplier;
                        }
                        // Cumulative speed from foregrip + stock
                        transitionSpeed *= att.data.adsSpeedModifier;
                    }
                }

                // Optic magnification (1x - 10x)
                if (weaponZoom > 0.1f)
                    rawZoom /= weaponZoom;

                // Apply skin weapon mastery ADS speed
                if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
                {
                    // The skin index is clamped into the array, so an out-of-range synced index
                    // uses the first or last skin instead of throwing.
                    int skinIndex = _skinManager.currentSkinIndex != null
                        ? Mathf.Clamp(_skinManager.currentSkinIndex.Value, 0, _skinManager.availableSkins.Length - 1)
                        : 0;
                    SkinData equippedSkin = _skinManager.availableSkins[skinIndex];
                    if (equippedSkin != null && wData != null)
                    {
                        WeaponMastery mastery = equippedSkin.GetMasteryFor(wData.category);
                        // Mastery multipliers at or below 0.01 are treated as unset and ignored.
                        if (mastery.adsSpeedMult > 0.01f)
                        {
                            transitionSpeed *= mastery.adsSpeedMult;
                        }
                    }
                }
            }
        }

        if (isADS)
        {
            float zoomLevel = _controller != null ? _controller.BaseFOV : 75f;
            float targetFOV = zoomLevel * rawZoom;

            if (_cam != null)
            {
                // Lerp with deltaTime × speed moves the FOV part of the way each frame; when that
                // product reaches 1 Lerp clamps and the FOV snaps to the target.
                _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, targetFOV, Time.deltaTime * transitionSpeed);
            }
        }
    }

    // Optic magnification (1x/1.25x/4x/8x) for ADS sensitivity scaling
    public float GetCurrentOpticZoom()
    {
        // Same strongest-magnification rule as HandleCameraZoom, but it skips null attachments and
        // reports 1 for values at or below 0.05, so the result is always a usable zoom.
        InventoryItem w = GetActiveWeapon();
        if (w == null || !(w.data is WeaponData wData))
            return 1f;
        float weaponZoom = wData.adsZoomMultiplier;
        if (w.attachments != null)
        {
            foreach (InventoryItem att in w.attachments.Values)
            {
                if (att != null && att.data != null && att.data.adsZoomMultiplier > weaponZoom)
                    weaponZoom = att.data.adsZoomMultiplier;
            }
        }
        return weaponZoom > 0.05f ? weaponZoom : 1f;
    }

    // Optical-sight mouse sensitivity multiplier from profile (1x / 1.25x / 4x / 8x)
    // Non-optical sights (Iron / Red Dot / Holo, zoom == 1) use the 1x setting
    public float GetActiveAdsSensitivityMultiplier()
    {
        // Zoom picks a profile setting by band: up to 1.05 uses the 1x value, up to 2 the 1.25x
        // value, up to 5 the 4x value, and anything higher the 8x value. A 3x optic therefore uses
        // the 4x setting. Without a profile the multiplier is 1.
        if (EconomyManager.Profile == null)
            return 1f;
        float zoom = GetCurrentOpticZoom();
        if (zoom <= 1.05f)
            return EconomyManager.Profile.adsSens1x;
        if (zoom <= 2f)
            return EconomyManager.Profile.adsSens1_2x;
        if (zoom <= 5f)
            return EconomyManager.Profile.adsSens4x;
        return EconomyManager.Profile.adsSens8x;
    }

    /// <summary>
    /// With three allowed modes, index 2 wraps back to 0; weapons with one mode or none are left
    /// unchanged and play no sound.
    /// </summary>
    private void CycleFireMode()
    {
        InventoryItem w = GetActiveWeapon();
        if (w == null || w.data == null) return;
        WeaponData wData = w.data as WeaponData;
        if (wData == null) return;

        if (wData.allowedFireModes == null || wData.allowedFireModes.Count <= 1) return;

        w.currentFireModeIndex++;
        if (w.currentFireModeIndex >= wData.allowedFireModes.Count)
        {
            w.currentFireModeIndex = 0;
        }

        if (_soundManager != null)
        {
            _soundManager.PlayUISound(PlayerSoundManager.UISound.SwitchMode);
        }
    }

    /// <summary>
    /// Cancels any reload and burst, then starts a timed switch: 0.5 s to the pistol slot and 1.5 s
    /// otherwise, or 0.325 s and 0.975 s for a Breacher. The equip sound here is for the weapon
    /// being put away; the new weapon's sound plays when Update completes the switch.
    /// </summary>
    private void StartSwitching(int newSlot)
    {
        if (!HasWeaponInSlot(newSlot)) return;
        if (isReloading) CancelReload();
        _burstShotsRemaining = 0;

        isSwitching = true;
        _targetSlot = newSlot;
        actionDuration = newSlot == 2 ? 0.5f : 1.5f;
        if (currentOperatorClass == OperatorClass.Breacher)
        {
            actionDuration *= 0.65f; // Breacher class 35% quick swap
        }
        actionEndTime = Time.time + actionDuration;

        InventoryItem w = GetActiveWeapon();
        if (w != null && w.data != null)
        {
            PlayHandlingSoundServerRpc(0, w.data.itemName);
        }

        if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SwitchWeapon);
    }

    /// <summary>
    /// Either starts a round-by-round load for weapons without magazines or swaps in the first
    /// magazine GetMagFor returns. If no magazine is found, the magazine path does nothing, with no
    /// callout or message.
    /// </summary>
    private void StartReload()
    {
        if (isHealing || isReloading) return;
        _burstShotsRemaining = 0; // Abort any active burst rounds before reload
        InventoryItem w = GetActiveWeapon();
        if (w == null || w.data == null) return;

        WeaponData wData = w.data as WeaponData;
        if (wData == null) return;

        // --- NO-MAGAZINE INTERNAL LOADING ---
        if (wData.noMagazineRequired)
        {
            // A full weapon returns quietly; an empty backpack triggers the out-of-ammo voice and
            // message instead.
            int freeSpace = wData.maxCapacity - w.currentAmmo;
            if (freeSpace <= 0) return;

            InventoryItem ammoItem = FindAmmoForCaliber(wData.caliber);
            if (ammoItem == null || ammoItem.currentAmmo <= 0)
            {
                if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.OutOfAmmo, false);
                if (_inv != null) _inv.Notify("NO AMMO IN BACKPACK!");
                return;
            }

            // Sizes the reload from the current box only. Capacity 5 with 2 loaded and 10 in the
            // box loads 3 rounds. actionDuration becomes 3 × roundTime, which drives only the
            // progress bar.
            int roundsToLoad = Mathf.Min(freeSpace, ammoItem.currentAmmo);
            if (roundsToLoad <= 0) return;

            float roundTime = Mathf.Max(0.05f, wData.insertRoundDuration);
            if (currentOperatorClass == OperatorClass.Trooper)
            {
                roundTime *= 0.75f; // Trooper Ranger bonus: 25% faster rounds insertion
            }

            isReloading = true;
            _isInternalReload = true;
            _internalReloadWeapon = w;
            _internalReloadAmmoSource = ammoItem;
            _internalReloadTimer = 0f;

            actionDuration = roundsToLoad * roundTime;
            actionEndTime = Time.time + actionDuration;

            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Reloading, false);
            return;
        }

        // --- NORMAL MAGAZINE-BASED RELOAD ---
        InventoryItem foundMag = _inv.GetMagFor(wData.caliber);
        // The old magazine comes off the weapon now, so even a cancelled reload leaves the weapon
        // without one.
        if (foundMag != null)
        {
            _tempMag = w.attachedMagazine;
            w.attachedMagazine = null;

            float magTime = 2.0f;
            MagazineData magData = foundMag.data as MagazineData;
            if (magData != null)
            {
                magTime = magData.reloadTime;
                PlayHandlingSoundServerRpc(2, magData.itemName);
            }

            isReloading = true;
            _isInternalReload = false;

            // Weapon time values at or below 0.1 fall back to 1.5 s, and a found item that is not
            // MagazineData adds 2 s. A 2.5 s weapon with a 1.5 s magazine takes 4 s, or 3.2 s for
            // a Trooper.
            float weaponTime = wData.reloadTime > 0.1f ? wData.reloadTime : 1.50f;
            actionDuration = (weaponTime) + magTime;
            if (currentOperatorClass == OperatorClass.Trooper)
            {
                actionDuration *= 0.8f; // Trooper Ranger bonus: 20% faster magazine changes
            }
            actionEndTime = Time.time + actionDuration;
            // The new magazine leaves the backpack at the start of the reload, which frees its
            // cell for the outgoing magazine.
            _inv.backpackItems.Remove(foundMag);
            _magToLoad = foundMag;

            // Pick the backpack cell for the removed magazine
            _magSwapX = -1;
            // -1 marks that no cell was found; it stays that way when there was no old magazine.
            _magSwapY = -1;
            if (_tempMag != null && _tempMag.data != null && _inv != null)
            {
                // The old magazine goes where the new one sat if it fits there; otherwise the grid
                // is scanned row by row, left to right, for the first cell it fits.
                if (foundMag.gridX >= 0 && foundMag.gridY >= 0 &&
                    _inv.CanFit(_tempMag, foundMag.gridX, foundMag.gridY, _inv.backpackItems, _inv.backpackCols, _inv.backpackRows))
                {
                    _magSwapX = foundMag.gridX;
                    _magSwapY = foundMag.gridY;
                }
                else
                {
                    bool found = false;
                    for (int y = 0; y <= _inv.backpackRows - _tempMag.data.gridHeight; y++)
                    {
                        for (int x = 0; x <= _inv.backpackCols - _tempMag.data.gridWidth; x++)
                        {
                            if (_inv.CanFit(_tempMag, x, y, _inv.backpackItems, _inv.backpackCols, _inv.backpackRows))
                            {
                                _magSwapX = x;
                                _magSwapY = y;
                                found = true;
                                break;
                            }
                        }
                        if (found) break;
                    }
                }
            }

            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Reloading, false);
        }
    }

    /// <summary>
    /// Attaches the new magazine to whatever weapon is active now and files the old one into the
    /// saved cell. If that cell is no longer free, it is added anywhere, and if the backpack is
    /// full it is dropped with a notice.
    /// </summary>
    private void FinishReload()
    {
        isReloading = false;

        if (_isInternalReload)
        {
            FinishInternalReload();
            return;
        }

        if (_magToLoad != null)
        {
            MagazineData magData = _magToLoad.data as MagazineData;
            if (magData != null) PlayHandlingSoundServerRpc(3, magData.itemName);
        }

        InventoryItem w = GetActiveWeapon();
        if (w != null)
        {
            w.attachedMagazine = _magToLoad;

            if (_tempMag != null && _tempMag.data != null && _inv != null)
            {
                // The cell is checked again because the backpack may have changed during the
                // reload.
                if (_magSwapX >= 0 && _magSwapY >= 0 && _inv.CanFit(_tempMag, _magSwapX, _magSwapY, _inv.backpackItems, _inv.backpackCols, _inv.backpackRows))
                {
                    _tempMag.gridX = _magSwapX;
                    _tempMag.gridY = _magSwapY;
                    _inv.backpackItems.Add(_tempMag);
                }
                else
                {
                    if (!_inv.TryAddExistingItem(_tempMag))
                    {
                        SpawnDropServerRpc(_tempMag.data.itemName, _tempMag.currentAmmo, _tempMag.isInspected, -1, "", _tempMag.skinId);
                        _inv.Notify("<color=#FF9800>NO SPACE FOR MAGAZINE! DROPPED TO GROUND</color>");
                    }
                }
            }
        }

        _magToLoad = null;
        _tempMag = null;
    }

    /// <summary>
    /// Fires the queued burst rounds one at a time from the captured weapon. The interval is
    /// burstFireRate times every attachment's fireRateModifier, and never less than 0.08 s. A burst
    /// that runs dry is cancelled.
    /// </summary>
    private void HandleBurst()
    {
        if (_burstShotsRemaining > 0 && Time.time >= _nextBurstShotTime)
        {
            InventoryItem wBurst = _burstWeapon;
            int ammoBurst = GetCurrentWeaponAmmo(wBurst);

            if (wBurst != null && ammoBurst > 0)
            {
                WeaponData wDataBurst = wBurst.data as WeaponData;
                float burstRateBurst = wDataBurst.burstFireRate;

                if (wBurst.attachments != null)
                {
                    foreach (InventoryItem att in wBurst.attachments.Values)
                    {
                        if (att != null && att.data != null)
                        {
                            burstRateBurst *= att.data.fireRateModifier;
                        }
                    }
                }

                burstRateBurst = Mathf.Max(0.08f, burstRateBurst);
                ExecuteShot(wBurst, wDataBurst);
                _burstShotsRemaining--;
                _nextBurstShotTime = Time.time + burstRateBurst;
            }
            else
            {
                _burstShotsRemaining = 0;
            }
        }
    }

    /// <summary>
    /// Needs the weapon raised (right mouse held), not sprinting, and no burst in progress. Auto
    /// fires while the left button is held; every other mode fires once per click.
    /// </summary>
    private void HandleShooting()
    {
        if (_controller != null && _controller.isSprinting)
        {
            return; // Cannot fire primary weapons while sprinting!
        }
        if (_burstShotsRemaining > 0) return;

        if (!isReady) return;

        InventoryItem w = GetActiveWeapon();
        if (w == null || w.data == null) return;

        WeaponData wData = w.data as WeaponData;
        if (wData == null) return;

        int ammo = GetCurrentWeaponAmmo(w);
        // A click with an empty weapon plays the out-of-ammo callout and does nothing else.
        if (Input.GetMouseButtonDown(0) && ammo <= 0)
        {
            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.OutOfAmmo, false);
            return;
        }

        if (wData.allowedFireModes == null || wData.allowedFireModes.Count == 0) return;
        // An index left out of range, for example after the weapon's mode list shrank, is reset to
        // the first mode.
        if (w.currentFireModeIndex >= wData.allowedFireModes.Count)
        {
            w.currentFireModeIndex = 0;
        }

        FireMode currentMode = wData.allowedFireModes[w.currentFireModeIndex];

        // fireRate is seconds between shots, so attachment modifiers below 1 make the weapon fire
        // faster.
        float fireRate = wData.fireRate;
        if (w.attachments != null)
        {
            foreach (InventoryItem att in w.attachments.Values)
            {
                if (att != null && att.data != null)
                {
                    fireRate *= att.data.fireRateModifier;
                }
            }
        }

        bool shootInput = (currentMode == FireMode.Auto) ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0);

        if (shootInput && Time.time >= _nextFireTime && ammo > 0)
        {
            // A burst queues up to three rounds, fewer if ammo is short, for example 2 when only 2
            // remain. The first round fires on the next frame's HandleBurst, and the trigger stays
            // locked for twice the fire rate.
            if (currentMode == FireMode.Burst)
            {
                _burstWeapon = w;
                _burstShotsRemaining = Mathf.Min(3, ammo);
                _nextBurstShotTime = Time.time;
                _nextFireTime = Time.time + fireRate * 2f;
            }
            else
            {
                ExecuteShot(w, wData);
                _nextFireTime = Time.time + fireRate;
            }
        }
    }

    /// <summary>
    /// Uses up a round and works out penetration, damage, spread and recoil from the weapon, ammo,
    /// attachments, skin mastery, stance and settle time. It then casts a ray to find what the
    /// crosshair covers and aims the bullet from the muzzle at that point. It renders the shot
    /// locally and asks the server to show it to everyone else.
    /// </summary>
    private void ExecuteShot(InventoryItem w, WeaponData wData)
    {
        if (w == null || wData == null) return;

        // The round is taken before the checks below, so the low-ammo and ammo-type logic see the
        // count after this shot.
        if (wData.noMagazineRequired)
        {
            w.currentAmmo--;
        }
        else
        {
            if (w.attachedMagazine != null)
            {
                w.attachedMagazine.currentAmmo--;
            }
        }

        PlayerStatsManager.RecordShot(wData.itemName);
        MatchDebriefManager.RegisterShot(wData.itemName);

        int currentAmmo = GetCurrentWeaponAmmo(w);
        // The low-ammo callout plays when 1 up to 15% of capacity, rounded up, remain: for a
        // 30-round weapon that is 5 rounds or fewer.
        if (currentAmmo > 0 && currentAmmo <= Mathf.CeilToInt(wData.maxCapacity * 0.15f))
        {
            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.LowAmmo, false);
        }

        // Ammo stats come from the ammo loaded in the weapon or magazine, then the magazine's or
        // weapon's ammo template. For round-loaded weapons, a matching box in the backpack is
        // tried before the weapon template. Once the last round is fired, the recorded ammo type
        // is cleared.
        ItemData ammoData = null;
        if (wData.noMagazineRequired)
        {
            ammoData = w.loadedAmmoData;
            if (ammoData == null)
            {
                var ammoAuto = FindAmmoForCaliber(wData.caliber);
                ammoData = ammoAuto != null ? ammoAuto.data : null;
            }
            if (ammoData == null)
                ammoData = wData.ammoBoxTemplate;

            if (w.currentAmmo <= 0)
            {
                w.loadedAmmoData = null;
            }
        }
        else
        {
            if (w.attachedMagazine != null)
            {
                ammoData = w.attachedMagazine.loadedAmmoData;
                if (ammoData == null && w.attachedMagazine.data != null)
                    ammoData = w.attachedMagazine.data.ammoBoxTemplate;
                if (ammoData == null)
                    ammoData = wData.ammoBoxTemplate;

                if (w.attachedMagazine.currentAmmo <= 0)
                {
                    w.attachedMagazine.loadedAmmoData = null;
                }
            }
        }

        // Penetration is at least 1, or 2 when no ammo data is found.
        int actualPenetration = ammoData != null ? Mathf.Max(1, ammoData.ammoPenetration) : 2;
        if (currentOperatorClass == OperatorClass.Overwatch)
        {
            bool isStationary = _controller != null && !_controller.IsMoving();
            if (isStationary && !_hasFiredStationaryShot)
            {
                actualPenetration += 1; // Overwatch Marksman bonus: +1 penetration when stationary
                _hasFiredStationaryShot = true;
            }
        }
        // Floors keep bad ammo data from zeroing damage, recoil or spread: damage never drops
        // below 20% and the others below 10%.
        float ammoMultDamage = ammoData != null ? Mathf.Max(0.2f, ammoData.ammoDamageMultiplier) : 1.0f;
        float ammoMultVertRecoil = ammoData != null ? Mathf.Max(0.1f, ammoData.ammoVerticalRecoilModifier) : 1.0f;
        float ammoMultHorzRecoil = ammoData != null ? Mathf.Max(0.1f, ammoData.ammoHorizontalRecoilModifier) : 1.0f;
        float ammoMultHipSpread = ammoData != null ? Mathf.Max(0.1f, ammoData.ammoHipSpreadModifier) : 1.0f;
        float ammoMultAdsSpread = ammoData != null ? Mathf.Max(0.1f, ammoData.ammoAdsSpreadModifier) : 1.0f;

        // ADS spread is 65% of hip spread with the ADS ammo modifier. A raised weapon that is not
        // in ADS gets 80% of hip spread.
        float currentSpread = (isADS) ? wData.hipSpread * 0.65f * ammoMultAdsSpread : wData.hipSpread * ammoMultHipSpread;
        if (!isADS && isReady)
        {
            currentSpread *= 0.8f;
        }

        float verticalRecoil = isADS ? wData.adsVerticalRecoil * ammoMultVertRecoil : wData.hipVerticalRecoil * ammoMultVertRecoil;
        float horizontalRecoil = isADS ? wData.adsHorizontalRecoil * ammoMultHorzRecoil : wData.hipHorizontalRecoil * ammoMultHorzRecoil;
        float actualDamage = wData.damage * ammoMultDamage;

        // Attachments multiply spread and recoil but add damage flatly, after the ammo multiplier
        // and before mastery. For example 40 × 1.2 = 48, plus 5 is 53, times a 1.1 mastery gives
        // 58.3.
        if (w.attachments != null)
        {
            foreach (var att in w.attachments.Values)
            {
                if (att != null && att.data != null)
                {
                    currentSpread *= att.data.spreadModifier;
                    verticalRecoil *= att.data.verticalRecoilModifier;
                    horizontalRecoil *= att.data.horizontalRecoilModifier;
                    actualDamage += att.data.damageBonus;
                }
            }
        }

        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            int skinIndex = _skinManager.currentSkinIndex != null
                ? Mathf.Clamp(_skinManager.currentSkinIndex.Value, 0, _skinManager.availableSkins.Length - 1)
                : 0;
            SkinData equippedSkin = _skinManager.availableSkins[skinIndex];
            if (equippedSkin != null && wData != null)
            {
                WeaponMastery mastery = equippedSkin.GetMasteryFor(wData.category);
                if (mastery.damageMult > 0.01f) actualDamage *= mastery.damageMult;
                if (mastery.spreadMult > 0.01f) currentSpread *= mastery.spreadMult;
                if (mastery.recoilMult > 0.01f)
                {
                    verticalRecoil *= mastery.recoilMult;
                    horizontalRecoil *= mastery.recoilMult;
                }
            }
        }

        // Crouching and being settled stack: crouched and settled spread is 0.65 × 0.5 = 0.325 of
        // the value before them.
        if (_controller != null && _controller.isCrouching)
        {
            currentSpread *= 0.65f;
            verticalRecoil *= 0.75f;
            horizontalRecoil *= 0.75f;
        }

        if (aimSettleTimer >= aimSettleDuration)
        {
            currentSpread *= 0.5f;
            verticalRecoil *= 0.8f;
            horizontalRecoil *= 0.8f;
        }

        // --- CAMERA FALLBACK ---
        if (_cam == null)
        {
            // The camera is looked up again here because a shot can happen before the camera was
            // attached at spawn; a camera named MainMenuCamera is not used.
            _cam = GetComponentInChildren<Camera>(true);

            // Fallback to local single-player instance
            if (_cam == null)
            {
                _cam = PlayerController.LocalCamera;
            }

            // Fallback for designer scenes without prefab hook
            if (_cam == null && Camera.main != null && Camera.main.gameObject.name != "MainMenuCamera")
                _cam = Camera.main;
        }

        if (_cam == null) return;

        // 1. Raw physics beam from camera center
        Vector3 camOrigin = _cam.transform.position;
        // The ray starts at the screen center shifted by the view model's bodycam offset, so shots
        // follow where that view actually points.
        Vector2 bodycamOffset = _viewModel != null ? _viewModel.GetBodycamNormalizedOffset() : Vector2.zero;
        Ray physicsRay = _cam.ViewportPointToRay(new Vector3(0.5f + bodycamOffset.x, 0.5f - bodycamOffset.y, 0f));

        // With no hit within weapon range, the target is the point at full range along the ray.
        Vector3 virtualTargetPoint = physicsRay.origin + physicsRay.direction * wData.range;
        if (Physics.Raycast(physicsRay, out RaycastHit hit, wData.range, _combatIgnoreMask, QueryTriggerInteraction.Ignore))
        {
            virtualTargetPoint = hit.point;
        }

        // 2. Wall Pop-Through Correction
        Vector3 actualMuzzlePos = _viewModel != null ? _viewModel.GetTrueMuzzlePosition() : camOrigin + _cam.transform.forward * 0.8f;
        // Aiming from the real muzzle toward the crosshair point makes the bullet converge on what
        // the crosshair covers, even though the muzzle is offset from the camera.
        Vector3 baseShotDir = (virtualTargetPoint - actualMuzzlePos).normalized;

        // 3. Calculate directions with spread
        int pellets = wData.isShotgun ? wData.pelletsCount : 1;
        // Shotguns get one direction per pellet, other weapons one. Each axis gets up to ±spread
        // added before normalising, so a spread of 0.02 tilts each axis by at most about 1.1°.
        Vector3[] spreadDirs = new Vector3[pellets];
        for (int i = 0; i < pellets; i++)
        {
            Vector3 d = baseShotDir;
            d.x += Random.Range(-currentSpread, currentSpread);
            d.y += Random.Range(-currentSpread, currentSpread);
            d.z += Random.Range(-currentSpread, currentSpread);
            spreadDirs[i] = d.normalized;
        }

        // 4. Decoupled Recoil & Animation
        if (_controller != null)
        {
            // Camera recoil and view-model kick happen once per shot, whatever the pellet count.
            _controller.ApplyRecoil(verticalRecoil, horizontalRecoil);
        }
        if (_viewModel != null)
        {
            _viewModel.TriggerVisualRecoil();
            _viewModel.PlayMuzzleFlash();
        }

        // 5. Local client-side instant rendering
        SpawnBulletLocally(actualMuzzlePos, spreadDirs, wData.itemName, actualDamage, actualPenetration, NetworkObjectId);

        // 6. Server-authoritative process
        ShootServerRpc(actualMuzzlePos, spreadDirs, wData.itemName, actualDamage, actualPenetration);
    }

    /// <summary>
    /// Any client may call this. The server only relays the shot to all clients tagged with this
    /// player's object id; damage values are passed through as sent.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void ShootServerRpc(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, int bulletPenetration, RpcParams rpcParams = default)
    {
        SpawnBulletClientRpc(origin, directions, weaponName, actualDamage, bulletPenetration, NetworkObjectId);
    }

    /// <summary>
    /// Runs on every client including the host; the owner skips it because ExecuteShot already
    /// spawned the bullets there.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void SpawnBulletClientRpc(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, int bulletPenetration, ulong shooterObjId)
    {
        // Local owner already rendered the tracer instantly
        if (IsOwner && shooterObjId == NetworkObjectId)
        {
            return;
        }

        SpawnBulletLocally(origin, directions, weaponName, actualDamage, bulletPenetration, shooterObjId);
    }

    /// <summary>
    /// Spawns the same bullets on each machine. The weapon is found by name in the catalog, and the
    /// shooter object by network id, so sounds come from the shooter's position.
    /// </summary>
    private void SpawnBulletLocally(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, int bulletPenetration, ulong shooterObjId)
    {
        // Global resolution of weapon configurations in items
        ItemData targetItem = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (ItemData item in _inv.allGameItems)
            {
                if (item != null && item.itemName == weaponName)
                {
                    targetItem = item;
                    break;
                }
            }
        }

        // Find shooter GameObject to route 3D audio channel correctly
        GameObject shooterGo = null;
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(shooterObjId, out NetworkObject shooterNetObj))
        {
            shooterGo = shooterNetObj.gameObject;
        }

        if (targetItem is WeaponData wData)
        {
            // 1. Audio effects playback routed through the shooter's sound channel
            if (shooterGo != null)
            {
                PlayerSoundManager soundManager = shooterGo.GetComponent<PlayerSoundManager>();
                EnemyAI enemyAI = shooterGo.GetComponent<EnemyAI>();

                // A player shooter plays through its sound manager, with shell casings ejected
                // from the camera when the shooter is the local player; shooters with EnemyAI use
                // the enemy's own sound calls instead.
                if (soundManager != null)
                {
                    soundManager.PlayWeaponClip(wData.fireSound, soundManager.IsOwner, false);
                    Transform ejectionTransform = shooterGo.transform;
                    if (soundManager.IsOwner && _cam != null)
                    {
                        ejectionTransform = _cam.transform;
                    }
                    soundManager.PlayWeaponShellCasing(wData, ejectionTransform, soundManager.IsOwner, false);
                }
                else if (enemyAI != null)
                {
                    enemyAI.PlayEnemySound(wData.fireSound, "Weapon");
                    enemyAI.PlayWeaponShellCasing(wData);
                }
            }

            // 2. Physical projectile instantiation
            if (wData.bulletPrefab != null)
            {
                PlayerCombat sPc = shooterGo != null ? shooterGo.GetComponent<PlayerCombat>() : null;
                // Overwatch shooters with sniper or marksman weapons get bullets with zero drop;
                // everyone else uses the weapon's drop.
                float actBulletDrop = (sPc != null && sPc.currentOperatorClass == OperatorClass.Overwatch)
                    && (wData.category == WeaponCategory.Sniper || wData.category == WeaponCategory.Marksman) ? 0f : wData.bulletDrop;

                foreach (Vector3 dir in directions)
                {
                    // One bullet object per direction; the PhysicalBullet component is added if
                    // the prefab lacks it.
                    GameObject go = Instantiate(wData.bulletPrefab, origin, Quaternion.LookRotation(dir));
                    PhysicalBullet pb = go.GetComponent<PhysicalBullet>();
                    if (pb == null)
                    {
                        pb = go.AddComponent<PhysicalBullet>();
                    }

                    pb.Setup(dir, wData.bulletSpeed, actBulletDrop, actualDamage, bulletPenetration, wData.decalPrefab, wData.decalScale, wData.bloodPrefab, wData.bloodScale, wData.bulletScale, IsServer, shooterGo, wData.bulletHitFlesh, wData.bulletHitEnv, wData);
                }
            }
        }
    }

    // Movement speed multiplier from menus, actions, survival state and armor
    public float GetSpeedMultiplier()
    {
        // Checks run in order: an open inventory, shop or mod menu or any reload, switch or heal
        // gives 0.3. Being downed gives 0.15. Otherwise the aim stance sets the base, and survival
        // and armor penalties multiply it. For example ADS 0.55, starving × 0.6 and −15% armor
        // give 0.28.
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || isReloading || isSwitching || isHealing) return 0.3f;
        if (isDowned.Value) return 0.15f; // Crawl speed (dragging body on hands)
        float mult = isADS ? 0.55f : (isReady ? 0.82f : 1f);

        // --- HUNGER & THIRST PERSONNEL PENALTY ---
        if (!NetworkMenu.MutatorDisableSurvival)
        {
            // If either metric is at 0, movement speed is slowed down by 40%
            if (currentHunger.Value <= 0f || currentWater.Value <= 0f)
            {
                mult *= 0.6f;
            }
        }

        // --- GEAR WEIGHT / ENCUMBRANCE PENALTY ---
        // Helmet / vest speedModifierPercent из инвентаря
        if (_inv != null)
        {
            // Armor percentages are summed and added to 1, so negative values slow the player; −10
            // and −5 give 0.85, and the result never goes below 0.1.
            float totalArmorPenaltyPercent = 0f;
            ArmorData ad;
            if (_inv.equippedHelmet != null)
            {
                ad = _inv.equippedHelmet.data as ArmorData;
                if (ad != null) totalArmorPenaltyPercent += ad.speedModifierPercent;
            }
            if (_inv.equippedVest != null)
            {
                ad = _inv.equippedVest.data as ArmorData;
                if (ad != null) totalArmorPenaltyPercent += ad.speedModifierPercent;
            }

            float encumbranceMult = 1.0f + (totalArmorPenaltyPercent / 100.0f);
            mult *= Mathf.Max(0.1f, encumbranceMult);
        }

        return mult;
    }

    /// <summary>
    /// Slot 0 is the primary, 1 the secondary and 2 the pistol; any other slot gives null. An empty
    /// slot also gives null.
    /// </summary>
    public InventoryItem GetActiveWeapon()
    {
        if (activeSlot == 0) return _inv.equippedPrimary;
        if (activeSlot == 1) return _inv.equippedSecondary;
        if (activeSlot == 2) return _inv.equippedPistol;
        return null;
    }

    /// <summary>
    /// Returns the fraction of a switch or magazine reload done. With a 2 s action ending at 12 s,
    /// the value at 11 s is 0.5. It is 0 when neither action runs or the duration is about 0.
    /// </summary>
    public float GetActionProgress()
    {
        if (!isReloading && !isSwitching) return 0f;
        if (actionDuration <= 0.001f) return 0f;
        float remaining = actionEndTime - Time.time;
        return Mathf.Clamp01(1f - (remaining / actionDuration));
    }

    /// <summary>
    /// The cap is this player's max HP as computed on the server, not anything sent by the caller.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void HealServerRpc(float amount, float maxHp)
    {
        // Предел лечения - собственный максимум HP бойца, вычисленный на сервере
        float hpCap = GetMaxHP();
        currentHP.Value = Mathf.Clamp(currentHP.Value + amount, 0f, hpCap);
    }

    /// <summary>
    /// Amounts are signed deltas. HP is clamped to the server-side max, and hunger and water to
    /// 0–100. The voice line plays only where the server instance is also the owner, that is on the
    /// host's own player.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void ConsumeSurvivalMetricsServerRpc(float hpAmt, float hungerAmt, float waterAmt)
    {
        currentHP.Value = Mathf.Clamp(currentHP.Value + hpAmt, 0f, GetMaxHP());
        currentHunger.Value = Mathf.Clamp(currentHunger.Value + hungerAmt, 0f, 100f);
        currentWater.Value = Mathf.Clamp(currentWater.Value + waterAmt, 0f, 100f);

        if (IsOwner && _soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, false);
        }
    }

    // --- LOCALIZED VEST & HELMET HIT ABSORPTION ---
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void TakeHitServerRpc(float damage, int bulletPenetration = 2)
    {
        // Armor lives in the owner's inventory, so the server only forwards the hit to the owning
        // client, which works out the final damage.
        TakeHitClientRpc(damage, bulletPenetration);
    }

    /// <summary>
    /// The vest is checked first, then the helmet, so both can reduce the same hit; the item's
    /// currentAmmo serves as armor durability. A full block by either piece costs 1 durability and
    /// ends the hit with no damage. Otherwise the remaining damage, at least 1, goes to
    /// ApplyDamageServerRpc.
    /// </summary>
    [Rpc(SendTo.Owner)]
    private void TakeHitClientRpc(float damage, int bulletPenetration)
    {
        if (_inv == null) return;

        // APPLY 80% DAMAGE REDUCTION WHILE SLIDING
        if (_controller != null && _controller.isSliding)
        {
            damage *= 0.2f;
        }

        bool armorDamaged = false;

        // 1. Check equipped Vest
        if (_inv.equippedVest != null && _inv.equippedVest.currentAmmo > 0)
        {
            ArmorData vData = _inv.equippedVest.data as ArmorData;
            if (vData != null)
            {
                // The roll is 0 to 100 against the block percent, so 25 gives roughly a
                // one-in-four chance.
                if (Random.Range(0f, 100f) <= vData.fullBlockChancePercent)
                {
                    _inv.equippedVest.currentAmmo = Mathf.Max(0, _inv.equippedVest.currentAmmo - 1);
                    if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);
                    if (_controller != null) _controller.TriggerHitFlinch(10f, true);
                    if (_hud != null) _hud.TriggerHitVignette(10f, true);
                    if (_inv != null) _inv.Notify("<color=#5CD65C>★ VEST RICOCHET! 100% DAMAGE DEFLECTED</color>");
                    return; // Bulletproofed completely
                }

                // Durability loss grows with penetration: penetration 2 costs the vest 3 points
                // and the helmet 2 points (2 × 1.2 rounded).
                int TotalArmorDamage = Mathf.Max(1, Mathf.RoundToInt(bulletPenetration * 1.5f));
                _inv.equippedVest.currentAmmo = Mathf.Max(0, _inv.equippedVest.currentAmmo - TotalArmorDamage);

                // Absorption is read even when this hit used up the last durability. The Gunner
                // bonus adds 15 points, capped at 100%. For example 40% + 15% on 50 damage
                // mitigates 27.5 and leaves 22.5.
                float vestAbsorption = Mathf.Clamp01(vData.damageAbsorptionPercent / 100f);
                if (currentOperatorClass == OperatorClass.Gunner)
                {
                    vestAbsorption = Mathf.Clamp01(vestAbsorption + 0.15f);
                }

                float vestMitigated = damage * vestAbsorption;
                damage = Mathf.Max(1f, damage - vestMitigated);

                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);

                if (_inv.equippedVest.currentAmmo <= 0)
                {
                    _inv.Notify("<color=#FF4444>VEST COMPROMISED / SHREDDED!</color>");
                }
                else
                {
                    _inv.Notify($"VEST ABSORBED -{vestMitigated:F0} HP! [{_inv.equippedVest.currentAmmo} DUR]");
                }
            }
        }

        // 2. Check equipped Helmet
        if (_inv.equippedHelmet != null && _inv.equippedHelmet.currentAmmo > 0)
        {
            ArmorData hData = _inv.equippedHelmet.data as ArmorData;
            if (hData != null)
            {
                if (Random.Range(0f, 100f) <= hData.fullBlockChancePercent)
                {
                    _inv.equippedHelmet.currentAmmo = Mathf.Max(0, _inv.equippedHelmet.currentAmmo - 1);
                    if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);
                    if (_controller != null) _controller.TriggerHitFlinch(10f, true);
                    if (_hud != null) _hud.TriggerHitVignette(10f, true);
                    if (_inv != null) _inv.Notify("<color=#5CD65C>★ HELMET RICOCHET! 100% DEFLECTED</color>");
                    return; // Bulletproofed completely
                }

                int TotalArmorDamage = Mathf.Max(1, Mathf.RoundToInt(bulletPenetration * 1.2f));
                _inv.equippedHelmet.currentAmmo = Mathf.Max(0, _inv.equippedHelmet.currentAmmo - TotalArmorDamage);

                float helmetAbsorption = Mathf.Clamp01(hData.damageAbsorptionPercent / 100f);
                float helmetMitigated = damage * helmetAbsorption;
                damage = Mathf.Max(1f, damage - helmetMitigated);

                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);
            }
        }

        // Flinch & HUD feedback, flagged by whether armor is still intact
        armorDamaged = (_inv.equippedVest != null && _inv.equippedVest.currentAmmo > 0) || (_inv.equippedHelmet != null && _inv.equippedHelmet.currentAmmo > 0);

        // The flag passed on is true when any armor still has durability after the hit, which
        // changes how the flinch and vignette are shown.
        if (_controller != null) _controller.TriggerHitFlinch(damage, armorDamaged);
        if (_hud != null) _hud.TriggerHitVignette(damage, armorDamaged);
        if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Hurt, 1f);

        ApplyDamageServerRpc(damage);
    }

    /// <summary>
    /// Sent only to the owner of this player, who records damage dealt to an enemy in the HUD; the
    /// HUD reference is fetched lazily if Awake did not find it.
    /// </summary>
    [Rpc(SendTo.Owner)]
    public void ConfirmEnemyHitClientRpc(ulong enemyNetId, float hpDamage, float absorbedDamage)
    {
        if (_hud == null) _hud = GetComponent<PlayerHUD>();
        if (_hud != null) _hud.RegisterEnemyDamage(enemyNetId, hpDamage, absorbedDamage);
    }

    /// <summary>
    /// As with bullets, the server only forwards the blast to the owner, whose inventory holds the
    /// armor.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void TakeExplosionHitServerRpc(float damage, int penetration, float durabilityDamage)
    {
        TakeExplosionHitClientRpc(damage, penetration, durabilityDamage);
    }

    /// <summary>
    /// Same vest-then-helmet order as bullet hits, but penetration lowers each block chance and
    /// blast durability damage scales the wear. A vest block ends the hit with no damage. A helmet
    /// block only spares the helmet's share, and the damage left after the vest still reaches the
    /// player.
    /// </summary>
    [Rpc(SendTo.Owner)]
    private void TakeExplosionHitClientRpc(float damage, int penetration, float durabilityDamage)
    {
        if (_inv == null) return;

        // APPLY 80% EXPLOSION DAMAGE REDUCTION WHILE SLIDING
        if (_controller != null && _controller.isSliding)
        {
            damage *= 0.2f;
            durabilityDamage *= 0.2f;
        }

        bool armorDamaged = false;

        // 1. Check equipped Vest against Explosion
        if (_inv.equippedVest != null && _inv.equippedVest.currentAmmo > 0)
        {
            ArmorData vData = _inv.equippedVest.data as ArmorData;
            if (vData != null)
            {
                // Each point of penetration removes 2.5 points of block chance, so a 30% vest
                // against penetration 4 blocks at 20%.
                float instantBlockChance = Mathf.Max(0f, vData.fullBlockChancePercent - (penetration * 2.5f));
                if (Random.Range(0f, 100f) <= instantBlockChance)
                {
                    // A vest block still costs 25% of the durability damage, and at least 1.
                    int minimalWear = Mathf.Max(1, Mathf.RoundToInt(durabilityDamage * 0.25f));
                    _inv.equippedVest.currentAmmo = Mathf.Max(0, _inv.equippedVest.currentAmmo - minimalWear);
                    if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);
                    _inv.Notify("<color=#5CD65C>★ VEST RICOCHET! EXPLOSION DEFLECTED</color>");
                    return;
                }

                // Wear rises with penetration. Durability damage 20 at penetration 4 gives 20 ×
                // 0.7 × 1.6 = 22.4, so 22 points off the vest.
                float penaltyFactor = 1.0f + (penetration * 0.15f);
                int totalArmorDurability = Mathf.Max(1, Mathf.RoundToInt(durabilityDamage * 0.7f * penaltyFactor));
                _inv.equippedVest.currentAmmo = Mathf.Max(0, _inv.equippedVest.currentAmmo - totalArmorDurability);

                float absorption = Mathf.Clamp01(vData.damageAbsorptionPercent / 100f);
                if (currentOperatorClass == OperatorClass.Gunner)
                {
                    absorption = Mathf.Clamp01(absorption + 0.15f);
                }

                float vestMitigated = damage * absorption;
                damage = Mathf.Max(1f, damage - vestMitigated);

                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);

                if (_inv.equippedVest.currentAmmo <= 0)
                {
                    _inv.Notify("<color=#FF4444>VEST COMPROMISED BY BLAST!</color>");
                }
                else
                {
                    _inv.Notify($"VEST ABSORBED -{vestMitigated:F0} BLAST DMG! [{_inv.equippedVest.currentAmmo} DUR]");
                }
            }
        }

        // 2. Check equipped Helmet against Explosion
        if (_inv.equippedHelmet != null && _inv.equippedHelmet.currentAmmo > 0)
        {
            ArmorData hData = _inv.equippedHelmet.data as ArmorData;
            if (hData != null)
            {
                // The helmet uses the same reduced block chance as the vest, but a block wears
                // only 15% of the durability damage.
                float helmetBlockChance = Mathf.Max(0f, hData.fullBlockChancePercent - (penetration * 2.5f));
                if (Random.Range(0f, 100f) <= helmetBlockChance)
                {
                    int minimalWear = Mathf.Max(1, Mathf.RoundToInt(durabilityDamage * 0.15f));
                    _inv.equippedHelmet.currentAmmo = Mathf.Max(0, _inv.equippedHelmet.currentAmmo - minimalWear);
                    if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);
                    _inv.Notify("<color=#5CD65C>★ HELMET SHIELDED BLAST!</color>");
                }
                else
                {
                    // Helmet wear is lighter than the vest's: 0.3 of the durability damage, raised
                    // by 12% per point of penetration.
                    float penaltyFactor = 1.0f + (penetration * 0.12f);
                    int totalArmorDurability = Mathf.Max(1, Mathf.RoundToInt(durabilityDamage * 0.3f * penaltyFactor));
                    _inv.equippedHelmet.currentAmmo = Mathf.Max(0, _inv.equippedHelmet.currentAmmo - totalArmorDurability);

                    float absorption = Mathf.Clamp01(hData.damageAbsorptionPercent / 100f);
                    float helmetMitigated = damage * absorption;
                    damage = Mathf.Max(1f, damage - helmetMitigated);

                    if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit, 1f);
                }
            }
        }

        // True when any armor still has durability after the blast, used below for flinch and
        // vignette.
        armorDamaged = (_inv.equippedVest != null && _inv.equippedVest.currentAmmo > 0) || (_inv.equippedHelmet != null && _inv.equippedHelmet.currentAmmo > 0);

        if (_controller != null) _controller.TriggerHitFlinch(damage, armorDamaged);
        if (_hud != null) _hud.TriggerHitVignette(damage, armorDamaged);
        if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Hurt, 1f);

        ApplyDamageServerRpc(damage);
    }

    /// <summary>
    /// Применяет урон на сервере; при нуле HP боец ранен (в команде) или матч проигран (соло)
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void ApplyDamageServerRpc(float damage)
    {
        // Hits on a player already downed, locally dead or in a lost match are ignored. HP is
        // clamped to 0 and the player's max; at 0 the player is downed at 1 HP when more than one
        // client is connected, and otherwise the match is lost.
        if (_isDead || isDowned.Value || IsMatchLost.Value) return;

        currentHP.Value = Mathf.Clamp(currentHP.Value - damage, 0f, GetMaxHP());

        if (currentHP.Value <= 0f)
        {
            if (NetworkManager.Singleton.ConnectedClients.Count > 1)
            {
                // В команде - ранение вместо смерти
                isDowned.Value = true;
                currentHP.Value = 1f;
                PlayerStatsManager.RecordDown();
                CheckForSquadWipe();
            }
            else
            {
                // Solo player - match lost
                IsMatchLost.Value = true;
                PlayerStatsManager.RecordDeath();
            }
        }
    }

    /// <summary>
    /// Если в команде не осталось ни одного бойца на ногах, матч проигран.
    /// </summary>
    private void CheckForSquadWipe()
    {
        // The match is lost when no connected client's player object is on its feet; each player
        // counts as up unless downed or flagged dead.
        if (!IsServer) return;

        bool aliveFound = false;
        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            PlayerCombat pc = client.PlayerObject.GetComponent<PlayerCombat>();
            if (pc != null && !pc.isDowned.Value && !pc._isDead)
            {
                aliveFound = true;
                break;
            }
        }

        if (!aliveFound)
        {
            IsMatchLost.Value = true;
            PlayerStatsManager.RecordDeath();
        }
    }

    /// <summary>
    /// Only explosive items can be thrown; anything else in the tactical slot is ignored.
    /// </summary>
    private void ThrowTactical()
    {
        if (_inv.equippedTactical == null || _inv.equippedTactical.data == null) return;

        ExplosiveData expData = _inv.equippedTactical.data as ExplosiveData;
        if (expData == null) return;

        // --- CAMERA FALLBACK ---
        if (_cam == null)
        {
            _cam = GetComponentInChildren<Camera>(true);

            // Fallback to local single-player instance
            if (_cam == null)
            {
                _cam = PlayerController.LocalCamera;
            }

            // Fallback for designer scenes without prefab hook
            if (_cam == null && Camera.main != null && Camera.main.gameObject.name != "MainMenuCamera")
                _cam = Camera.main;
        }

        if (_cam == null) return;

        // Spawn/throw from hand
        Vector3 throwPosition = _cam.transform.position + _cam.transform.forward * 0.5f;

        // The throw is forward force plus an upward lift: 15 and 3 normally, 18 and 3.6 for a
        // Trooper.
        float actualThrowForce = (currentOperatorClass == OperatorClass.Trooper) ? 18f : 15f;
        float actualArcHeight = (currentOperatorClass == OperatorClass.Trooper) ? 3.6f : 3f;
        Vector3 throwVelocity = _cam.transform.forward * actualThrowForce + Vector3.up * actualArcHeight;
        
        // The player's current movement is added, so a grenade thrown while running carries that
        // speed.
        if (_controller != null)
        {
            // Inherit character movement momentum when throwing while running
            throwVelocity += _controller.GetComponent<CharacterController>().velocity;
        }

        // The server spawns the networked explosive; the item is used up on this client right
        // after the request is sent.
        SpawnTacticalServerRpc(expData.itemName, throwPosition, throwVelocity);

        // -- FALLBACK ON LAST OPERATIONAL IN HAND --
        string thrownItemName = _inv.equippedTactical.data.itemName;
        InventoryItem thrownItem = _inv.equippedTactical;

        // currentAmmo holds how many of this tactical remain.
        _inv.equippedTactical.currentAmmo--;

        if (_inv.equippedTactical.currentAmmo <= 0)
        {
            _inv.backpackItems.Remove(thrownItem);
            _inv.equippedTactical = null;

            // Автоматически берём следующий такой же предмет из рюкзака
            InventoryItem fallbackItem = null;
            // The replacement must match by name and have a count above zero; the first one in
            // backpack order is equipped.
            foreach (var invItem in _inv.backpackItems)
            {
                if (invItem != null && invItem.data != null && invItem.data.itemName == thrownItemName && invItem.currentAmmo > 0)
                {
                    fallbackItem = invItem;
                    _inv.equippedTactical = invItem;
                    _inv.Notify("AUTO-EQUIPPED NEXT: " + thrownItemName);
                    break;
                }
            }

            // Обновляем ссылки в быстрых слотах
            for (int i = 0; i < 5; i++)
            {
                // Hotbar slots that pointed at the spent item now point at the replacement, or at
                // null when none was found.
                if (_inv.quickHotbars[i] == thrownItem) _inv.quickHotbars[i] = fallbackItem;
            }
        }

        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }

    /// <summary>
    /// Looks up the explosive by name, then instantiates and network-spawns it before Initialize
    /// receives the throw velocity.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SpawnTacticalServerRpc(string itemName, Vector3 pos, Vector3 vel)
    {
        ItemData targetItem = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (ItemData item in _inv.allGameItems)
            {
                if (item != null && item.itemName == itemName)
                {
                    targetItem = item;
                    break;
                }
            }
        }

        if (targetItem is ExplosiveData expData && expData.physicalPrefab != null)
        {
            GameObject expObj = Instantiate(expData.physicalPrefab, pos, Quaternion.identity);

            NetworkObject no = expObj.GetComponent<NetworkObject>();
            if (no != null)
            {
                // The item count is reduced on the client right after the spawn request; once it
                // hits zero, the next backpack item with the same name and count above zero is
                // equipped, and hotbar slots that pointed at the spent item are updated.
                no.Spawn(false);
            }

            NetworkExplosive netExp = expObj.GetComponent<NetworkExplosive>();
            if (netExp != null)
            {
                netExp.Initialize(expData, vel);
            }
        }
    }

    /// <summary>
    /// Spawns the named item's drop prefab 1.2 m in front of and above the player and passes the
    /// saved rounds, inspected flag, magazine rounds, attachments and skin to its pickup. Unknown
    /// names or items without a drop prefab spawn nothing.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SpawnDropServerRpc(string targetItemName, int ammo, bool inspected, int magAmmo, string attData, string skinId = "weapon_default")
    {
        ItemData targetItem = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (ItemData item in _inv.allGameItems)
            {
                if (item != null && item.itemName == targetItemName)
                {
                    targetItem = item;
                    break;
                }
            }
        }

        if (targetItem != null && targetItem.dropPrefab != null)
        {
            Vector3 dropPos = transform.position + (transform.forward * 1.2f) + (Vector3.up * 1.2f);
            GameObject worldObj = Instantiate(targetItem.dropPrefab, dropPos, Quaternion.identity);
            worldObj.GetComponent<NetworkObject>().Spawn(false);

            PickupItem pickup = worldObj.GetComponent<PickupItem>();
            if (pickup != null)
            {
                pickup.Setup(ammo, inspected, magAmmo, attData, skinId, false);
            }
        }
    }

    /// <summary>
    /// Plays only on the owning client.
    /// </summary>
    public void PlayRescueCivilianVoice()
    {
        if (IsOwner && _soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.RescueCivilian, true);
        }
    }
}
