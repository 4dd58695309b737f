using UnityEngine;
using Unity.Netcode;

/// <summary>
/// First-person hands of the local player: the timed animations the inventory waits on
/// (consumables, manual magazine packing, armor), the bodycam aim drift, the visual recoil and the
/// muzzle point. All timers advance in Update; TacticalInventoryUI finishes its actions when the
/// matching Is...Active flag drops.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class PlayerWeaponViewModel : NetworkBehaviour
{
    public static PlayerWeaponViewModel LocalInstance { get; private set; }

    [Header("Weapon Model Scale")]
    [Tooltip("Scale of the weapon model in hand. The HUD and workbench previews copy it.")]
    public Vector3 weaponScale = Vector3.one;

    [Header("Attachment Scale On The Weapon")]
    public Vector3 sightScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 muzzleScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 gripScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 laserScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 stockScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);

    [Header("Muzzle & Flash")]
    [Tooltip("Muzzle point in camera space (right, up, forward) when firing from the hip.")]
    public Vector3 hipMuzzleOffset = new Vector3(0.12f, -0.10f, 0.8f);
    [Tooltip("Muzzle point in camera space while aiming down sights.")]
    public Vector3 adsMuzzleOffset = new Vector3(0f, -0.04f, 0.8f);
    [Tooltip("Optional flash object, shown for muzzleFlashDuration after each shot.")]
    public GameObject muzzleFlashObject;
    public float muzzleFlashDuration = 0.05f;

    [Header("Bodycam: Recoil & Inertia")]
    [Tooltip("Screen fraction the aim point kicks up per unit of the weapon's vertical recoil.")]
    public float recoilToOffset = 0.004f;
    [Tooltip("How far the gun is pushed back toward the camera per shot (metres).")]
    public float recoilKickBack = 0.03f;
    [Tooltip("Screen fraction the aim point lags per degree the camera turned in one frame.")]
    public float swayPerDegree = 0.0025f;
    [Tooltip("Recovery speed for a 3.6 kg weapon; heavier weapons settle slower.")]
    public float recoverySpeed = 9f;
    [Tooltip("Largest drift of the aim point from the screen centre (fraction of the screen).")]
    public float maxBodycamOffset = 0.08f;
    [Tooltip("Share of the drift left while aiming down sights.")]
    [Range(0f, 1f)] public float adsOffsetScale = 0.25f;

    [Header("Hands Animation Timings")]
    public float consumableRaiseTime = 0.35f;
    public float consumableLowerTime = 0.3f;
    public float magazineRaiseTime = 0.3f;
    public float magazineLowerTime = 0.25f;

    private enum HandsPhase { None, Raise, Loop, Lower }

    private PlayerCombat _combat;
    private TacticalInventoryUI _inv;
    private Camera _cam;
    private AudioSource _handsSource;
    private AudioSource _loopSource;

    // Consumable: Raise -> Loop (the inventory applies the item only here) -> Lower.
    private HandsPhase _consumablePhase = HandsPhase.None;
    private float _consumableTimer;
    private float _consumableLoopDuration;
    private InventoryItem _consumableItem;

    // Manual magazine packing: Raise -> Loop (rounds move only here) -> Lower. The loop runs until
    // the inventory calls StopMagazinePackingEarly.
    private HandsPhase _magPhase = HandsPhase.None;
    private float _magTimer;
    private float _magRoundInterval;
    private float _magNextRoundSoundTime;
    private bool _magUnloading;
    private InventoryItem _magTarget;

    // Armor: one timed action of the given duration.
    private bool _armorActive;
    private bool _armorUnequip;
    private float _armorTimer;
    private float _armorDuration;
    private InventoryItem _armorItem;

    private Vector2 _recoilOffset;
    private Vector2 _swayOffset;
    private float _kickBack;
    private float _muzzleFlashTimer;
    private bool _hasLastCamAngles;
    private Vector2 _lastCamAngles;

    public bool IsConsumableActive => _consumablePhase != HandsPhase.None;
    public bool IsConsumingLoopActive => _consumablePhase == HandsPhase.Loop;
    public bool IsMagazinePackingActive => _magPhase != HandsPhase.None;
    public bool IsMagCycleActive => _magPhase == HandsPhase.Loop;
    public bool IsArmorAnimationActive => _armorActive;

    private void Awake()
    {
        _combat = GetComponent<PlayerCombat>();
        _inv = GetComponent<TacticalInventoryUI>();

        _handsSource = gameObject.AddComponent<AudioSource>();
        _handsSource.spatialBlend = 0f;
        _handsSource.playOnAwake = false;

        _loopSource = gameObject.AddComponent<AudioSource>();
        _loopSource.spatialBlend = 0f;
        _loopSource.playOnAwake = false;
        _loopSource.loop = true;

        if (muzzleFlashObject != null) muzzleFlashObject.SetActive(false);
    }

    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            LocalInstance = this;
            _cam = GetComponentInChildren<Camera>(true);
            if (_cam == null) _cam = PlayerController.LocalCamera;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (LocalInstance == this) LocalInstance = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        TickConsumable(dt);
        TickMagazinePacking(dt);
        TickArmor(dt);
        TickBodycam(dt);

        if (_muzzleFlashTimer > 0f)
        {
            _muzzleFlashTimer -= dt;
            if (_muzzleFlashTimer <= 0f && muzzleFlashObject != null) muzzleFlashObject.SetActive(false);
        }
    }

    // =====================================================================
    // CONSUMABLES (medkits, food, drink, armor repair)
    // =====================================================================

    public void StartConsumableAnimation(InventoryItem item, float duration)
    {
        _consumableItem = item;
        _consumableLoopDuration = Mathf.Max(0.01f, duration);
        _consumablePhase = HandsPhase.Raise;
        _consumableTimer = 0f;
        MedkitData med = item != null ? item.data as MedkitData : null;
        if (med != null) PlayHandsClip(med.openSound);
    }

    /// <summary>
    /// The previous item ran out and the next one continues the same use: the loop restarts with
    /// the new duration and the hands stay up.
    /// </summary>
    public void SwitchActiveConsumableItem(InventoryItem item, float duration)
    {
        _consumableItem = item;
        _consumableLoopDuration = Mathf.Max(0.01f, duration);
        _consumableTimer = 0f;
        SetConsumablePhase(HandsPhase.Loop);
    }

    /// <summary>
    /// Ends the use loop now (item empty or the player is full); the hands still lower before
    /// IsConsumableActive drops.
    /// </summary>
    public void StopConsumableLoopEarly()
    {
        if (_consumablePhase == HandsPhase.Raise || _consumablePhase == HandsPhase.Loop)
        {
            _consumableTimer = 0f;
            SetConsumablePhase(HandsPhase.Lower);
        }
    }

    public void CancelConsumableAnimation()
    {
        _consumablePhase = HandsPhase.None;
        _consumableItem = null;
        StopLoopClip();
    }

    /// <summary>
    /// 0 while the item is raised, then the share of the use loop done, 1 while lowering.
    /// </summary>
    public float GetConsumableProgress()
    {
        switch (_consumablePhase)
        {
            case HandsPhase.Loop: return Mathf.Clamp01(_consumableTimer / Mathf.Max(0.01f, _consumableLoopDuration));
            case HandsPhase.Lower: return 1f;
            default: return 0f;
        }
    }

    private void TickConsumable(float dt)
    {
        if (_consumablePhase == HandsPhase.None) return;
        _consumableTimer += dt;

        if (_consumablePhase == HandsPhase.Raise && _consumableTimer >= consumableRaiseTime)
        {
            _consumableTimer = 0f;
            SetConsumablePhase(HandsPhase.Loop);
        }
        else if (_consumablePhase == HandsPhase.Loop && _consumableTimer >= _consumableLoopDuration)
        {
            _consumableTimer = 0f;
            SetConsumablePhase(HandsPhase.Lower);
        }
        else if (_consumablePhase == HandsPhase.Lower && _consumableTimer >= consumableLowerTime)
        {
            _consumablePhase = HandsPhase.None;
            _consumableItem = null;
        }
    }

    private void SetConsumablePhase(HandsPhase phase)
    {
        if (_consumablePhase == phase) return;
        _consumablePhase = phase;
        MedkitData med = _consumableItem != null ? _consumableItem.data as MedkitData : null;
        if (phase == HandsPhase.Loop)
        {
            if (med != null) PlayLoopClip(med.useLoopSound);
        }
        else if (phase == HandsPhase.Lower)
        {
            StopLoopClip();
            if (med != null) PlayHandsClip(med.closeSound);
        }
    }

    // =====================================================================
    // MANUAL MAGAZINE PACKING / UNPACKING
    // =====================================================================

    /// <summary>
    /// ammo is the box the rounds come from (loading) or go to (unloading); it may be null.
    /// </summary>
    public void StartMagazinePackingAnimation(InventoryItem magazine, InventoryItem ammo, bool unloading, float roundInterval)
    {
        _magTarget = magazine;
        _magUnloading = unloading;
        _magRoundInterval = Mathf.Max(0.01f, roundInterval);
        _magPhase = HandsPhase.Raise;
        _magTimer = 0f;
        MagazineData mag = magazine != null ? magazine.data as MagazineData : null;
        if (mag != null) PlayHandsClip(mag.magDrawSound);
    }

    /// <summary>
    /// The inventory moved its last round: leave the cycle and lower the magazine.
    /// </summary>
    public void StopMagazinePackingEarly()
    {
        if (_magPhase == HandsPhase.Raise || _magPhase == HandsPhase.Loop)
        {
            _magPhase = HandsPhase.Lower;
            _magTimer = 0f;
            MagazineData mag = _magTarget != null ? _magTarget.data as MagazineData : null;
            if (mag != null) PlayHandsClip(mag.magHolsterSound);
        }
    }

    public void CancelMagazinePackingAnimation()
    {
        _magPhase = HandsPhase.None;
        _magTarget = null;
    }

    private void TickMagazinePacking(float dt)
    {
        if (_magPhase == HandsPhase.None) return;
        _magTimer += dt;

        if (_magPhase == HandsPhase.Raise)
        {
            if (_magTimer >= magazineRaiseTime)
            {
                _magPhase = HandsPhase.Loop;
                _magTimer = 0f;
                _magNextRoundSoundTime = 0f;
            }
        }
        else if (_magPhase == HandsPhase.Loop)
        {
            // One press or extraction per round; the clip is limited to one every 0.18 s so fast
            // packing does not stack sounds.
            if (_magTimer >= _magNextRoundSoundTime)
            {
                _magNextRoundSoundTime = _magTimer + Mathf.Max(_magRoundInterval, 0.18f);
                MagazineData mag = _magTarget != null ? _magTarget.data as MagazineData : null;
                if (mag != null) PlayHandsClip(_magUnloading ? mag.roundExtractSound : mag.roundInsertSound);
            }
        }
        else if (_magPhase == HandsPhase.Lower && _magTimer >= magazineLowerTime)
        {
            _magPhase = HandsPhase.None;
            _magTarget = null;
            }
    }

    // =====================================================================
    // ARMOR (equip / unequip)
    // =====================================================================

    public void StartArmorAnimation(InventoryItem item, bool unequip, float duration)
    {
        _armorItem = item;
        _armorUnequip = unequip;
        _armorDuration = Mathf.Max(0.01f, duration);
        _armorTimer = 0f;
        _armorActive = true;
        ArmorData armor = item != null ? item.data as ArmorData : null;
        if (armor != null) PlayHandsClip(unequip ? armor.unequipStartSound : armor.drawSound);
    }

    public void CancelArmorAnimation()
    {
        _armorActive = false;
        _armorItem = null;
    }

    public float GetArmorActionProgress()
    {
        if (!_armorActive) return 0f;
        return Mathf.Clamp01(_armorTimer / _armorDuration);
    }

    private void TickArmor(float dt)
    {
        if (!_armorActive) return;
        _armorTimer += dt;
        if (_armorTimer >= _armorDuration)
        {
            _armorActive = false;
            ArmorData armor = _armorItem != null ? _armorItem.data as ArmorData : null;
            if (armor != null) PlayHandsClip(_armorUnequip ? armor.holsterSound : armor.equipFinishSound);
            _armorItem = null;
        }
    }

    // =====================================================================
    // BODYCAM AIM, RECOIL AND MUZZLE
    // =====================================================================

    /// <summary>
    /// Drift of the aim point from the screen centre as a fraction of the screen; x to the right,
    /// y downward. PlayerCombat casts its shot ray through this point.
    /// </summary>
    public Vector2 GetBodycamNormalizedOffset()
    {
        Vector2 offset = _recoilOffset + _swayOffset;
        if (_combat != null && _combat.isADS) offset *= adsOffsetScale;
        return ClampOffset(offset);
    }

    /// <summary>
    /// The same drift in pixels of a vW × vH virtual screen, so the crosshair sits where the
    /// shot goes.
    /// </summary>
    public Vector2 GetBodycamCrosshairOffset(float vW, float vH)
    {
        Vector2 n = GetBodycamNormalizedOffset();
        return new Vector2(n.x * vW, n.y * vH);
    }

    public Vector3 GetTrueMuzzlePosition()
    {
        Camera cam = GetCamera();
        if (cam == null) return transform.position + Vector3.up * 1.5f + transform.forward * 0.8f;

        bool ads = _combat != null && _combat.isADS;
        Vector3 local = ads ? adsMuzzleOffset : hipMuzzleOffset;
        local.z -= _kickBack;
        return cam.transform.position + cam.transform.rotation * local;
    }

    /// <summary>
    /// One shot: the aim point kicks up by the active weapon's recoil (a small random sideways
    /// part) and the gun is pushed back. Update eases both back; heavier weapons settle slower.
    /// </summary>
    public void TriggerVisualRecoil()
    {
        WeaponData wd = GetActiveWeaponData();
        bool ads = _combat != null && _combat.isADS;
        float vertical = wd != null ? (ads ? wd.adsVerticalRecoil : wd.hipVerticalRecoil) : 1f;
        float horizontal = wd != null ? (ads ? wd.adsHorizontalRecoil : wd.hipHorizontalRecoil) : 0.3f;

        _recoilOffset.y -= vertical * recoilToOffset;
        _recoilOffset.x += Random.Range(-horizontal, horizontal) * recoilToOffset;
        _recoilOffset = ClampOffset(_recoilOffset);
        _kickBack = Mathf.Min(_kickBack + recoilKickBack, recoilKickBack * 3f);
    }

    public void PlayMuzzleFlash()
    {
        _muzzleFlashTimer = muzzleFlashDuration;
        if (muzzleFlashObject != null) muzzleFlashObject.SetActive(true);
    }

    private void TickBodycam(float dt)
    {
        WeaponData wd = GetActiveWeaponData();
        float weight = wd != null ? Mathf.Max(0.5f, wd.weightKg) : 3.6f;
        float settle = Mathf.Clamp01(dt * recoverySpeed * (3.6f / weight));

        _recoilOffset = Vector2.Lerp(_recoilOffset, Vector2.zero, settle);
        _kickBack = Mathf.Lerp(_kickBack, 0f, settle);

        // Turning drags the gun behind the camera: the aim point lags opposite to the turn, more
        // for heavier weapons, and catches up when the turn stops.
        Vector2 swayTarget = Vector2.zero;
        Camera cam = IsOwner ? GetCamera() : null;
        if (cam != null)
        {
            Vector3 e = cam.transform.eulerAngles;
            Vector2 angles = new Vector2(e.y, e.x);
            if (_hasLastCamAngles)
            {
                float dYaw = Mathf.DeltaAngle(_lastCamAngles.x, angles.x);
                float dPitch = Mathf.DeltaAngle(_lastCamAngles.y, angles.y);
                swayTarget = new Vector2(-dYaw, -dPitch) * swayPerDegree * (weight / 3.6f);
                swayTarget = ClampOffset(swayTarget);
            }
            _lastCamAngles = angles;
            _hasLastCamAngles = true;
        }
        _swayOffset = Vector2.Lerp(_swayOffset, swayTarget, settle);
    }

    private Vector2 ClampOffset(Vector2 offset)
    {
        return offset.magnitude > maxBodycamOffset ? offset.normalized * maxBodycamOffset : offset;
    }

    private WeaponData GetActiveWeaponData()
    {
        // GetActiveWeapon reads the inventory's slots, so both components must be present.
        if (_combat == null || _inv == null) return null;
        InventoryItem w = _combat.GetActiveWeapon();
        return w != null ? w.data as WeaponData : null;
    }

    private Camera GetCamera()
    {
        if (_cam == null)
        {
            _cam = GetComponentInChildren<Camera>(true);
            if (_cam == null && IsOwner) _cam = PlayerController.LocalCamera;
        }
        return _cam;
    }

    // =====================================================================
    // SOUNDS OF THE HANDS (local player only)
    // =====================================================================

    private void PlayHandsClip(AudioClip clip)
    {
        if (clip == null || _handsSource == null || !IsOwner) return;
        float volume = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f;
        _handsSource.pitch = Random.Range(0.96f, 1.04f);
        _handsSource.PlayOneShot(clip, volume * AudioNormalizer.GetGain(clip));
    }

    private void PlayLoopClip(AudioClip clip)
    {
        if (clip == null || _loopSource == null || !IsOwner) return;
        float volume = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f;
        _loopSource.clip = clip;
        _loopSource.volume = volume * AudioNormalizer.GetGain(clip);
        _loopSource.Play();
    }

    private void StopLoopClip()
    {
        if (_loopSource != null && _loopSource.isPlaying) _loopSource.Stop();
    }
}
