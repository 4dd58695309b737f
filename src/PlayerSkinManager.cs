/*
 * Drives how a networked player's 2D sprite looks on every machine. The owning client writes its
 * skin index, held weapon name, crouch and grounded state, vertical velocity and lean into
 * owner-writable NetworkVariables each frame. Every instance then squashes, stretches, bobs, leans
 * and tints the sprite from those values, or from the local PlayerController when it is the owner.
 * OnNetworkSpawn finds or creates the renderers, hides the owner's own third-person sprite,
 * optionally sets up a first-person body, subscribes to changes and applies the current skin and
 * weapon once. GhostFade fades and destroys the afterimages spawned for fast remote players.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using Unity.Collections;

/// <summary>
/// PlayerController, PlayerCombat and TacticalInventoryUI are all fetched with GetComponent here,
/// and Update calls PlayerCombat without a null check.
/// </summary>
[RequireComponent(typeof(PlayerController), typeof(PlayerCombat), typeof(TacticalInventoryUI))]
public class PlayerSkinManager : NetworkBehaviour
{
    /// <summary>
    /// Indexed by currentSkinIndex. An out-of-range index makes ApplySkin do nothing and makes
    /// GetCurrentClass fall back to currentOperatorClass.
    /// </summary>
    public SkinData[] availableSkins;

    // СЕТЕВЫЕ ПЕРЕМЕННЫЕ ДЛЯ СИНХРОНИЗАЦИИ СОСТОЯНИЙ МЕЖДУ ВСЕМИ КЛИЕНТАМИ И ХОСТОМ
    public NetworkVariable<int> currentSkinIndex = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// The fixed string holds a limited number of UTF-8 bytes, so names are passed through
    /// ClampToFixed32 before they are stored. UpdateWeaponVisual compares clamped item names
    /// against this value.
    /// </summary>
    public NetworkVariable<FixedString32Bytes> currentWeaponName = new NetworkVariable<FixedString32Bytes>("", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// isCrouchingNet is read by every instance, the owner included. The grounded, velocity and
    /// lean values below are read only by non-owners, because the owner reads its controller
    /// directly.
    /// </summary>
    public NetworkVariable<bool> isCrouchingNet = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public NetworkVariable<bool> isGroundedNet = new NetworkVariable<bool>(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public NetworkVariable<float> verticalVelocityNet = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public NetworkVariable<float> leanAngleNet = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public NetworkVariable<float> leanPosNet = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    [Tooltip("Оставь пустым, скрипт сам найдет дочерний объект VisualSprite")]
    public SpriteRenderer playerSpriteRenderer;
    [Tooltip("Масштаб иконки оружия в руках")]
    public float weaponScaleMultiplier = 0.35f;
    [Tooltip("Базовое смещение оружия относительно центра игрока (X - вправо/влево, Y - высота)")]
    public Vector2 weaponOffset = new Vector2(0.2f, 0.5f);

    [Header("Weapon Visuals")]
    public SpriteRenderer weaponSpriteRenderer;
    public Transform weaponTransform;

    [Header("First Person Body Settings")]
    [Tooltip("Отображать ли тело персонажа от 1-го лица. Отключено по умолчанию")]
    public bool showFirstPersonBody = false;
    [Tooltip("Ссылка на объект тела от 1-го лица. Можно перетаскивать прямо в Инспекторе или на сцене")]
    public GameObject fpBodyObject;
    [Tooltip("Настройка позиции тела от 1-го лица в Инспекторе (X - влево/вправо, Y - высота, Z - вперед/назад). Отрицательный Z сдвигает тело назад за камеру!")]
    public Vector3 fpBodyOffset = new Vector3(0f, 0.25f, -0.35f);
    [Tooltip("Базовый наклон тела от 1-го лица (X - наклон вперед/назад, Y - поворот, Z - крен)")]
    public Vector3 fpBodyRotation = new Vector3(18f, 0f, 0f);

    public OperatorClass currentOperatorClass;
    /// <summary>
    /// Rest scale that Update lerps toward. It is set only by ApplySkin when both a sprite renderer
    /// and a skin sprite exist, and it is zero before that.
    /// </summary>
    private Vector3 _baseScale;
    private Vector3 _baseLocalPos = Vector3.zero;
    private float _animTimer;
    /// <summary>
    /// Previous world position, used to derive speed from the displacement in each frame.
    /// </summary>
    private Vector3 _lastPos;
    /// <summary>
    /// Set to 1 when HP drops and decayed toward 0 in Update. It drives the red tint and the extra
    /// squash.
    /// </summary>
    private float _flinchIntensity;
    /// <summary>
    /// Countdown between ghost trail spawns; it only ticks while a remote player is moving fast.
    /// </summary>
    private float _ghostTimer;

    private GameObject _fpBodyObj;
    private SpriteRenderer _fpBodyRenderer;

    /// <summary>
    /// Keyed by the clamped weapon name, so Sprite.Create runs at most once per name for this
    /// player.
    /// </summary>
    private Dictionary<string, Sprite> _cachedWeaponSprites = new Dictionary<string, Sprite>();

    public override void OnNetworkSpawn()
    {
        // Поиск спрайта игрока, если он не задан в Инспекторе
        if (playerSpriteRenderer == null)
        {
            // Looks for the child "VisualSSprite", then "VisualSprite", then any SpriteRenderer
            // found by GetComponentInChildren, which also checks this object.
            Transform visTransform = transform.Find("VisualSSprite");
            if (visTransform == null)
            {
                visTransform = transform.Find("VisualSprite");
            }
            if (visTransform != null)
            {
                playerSpriteRenderer = visTransform.GetComponent<SpriteRenderer>();
            }
            else
            {
                playerSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
        }

        if (playerSpriteRenderer != null)
        {
            // Any Billboard on the sprite is disabled and destroyed; after that, Update sets the
            // sprite's local rotation from the lean angle alone.
            Billboard billboard = playerSpriteRenderer.GetComponent<Billboard>();
            if (billboard != null)
            {
                billboard.enabled = false;
                Destroy(billboard);
            }
        }

        if (weaponSpriteRenderer == null && playerSpriteRenderer != null)
        {
            // Parented under the sprite so the weapon follows its squash and lean. The sorting
            // order is one higher, and z -0.01 puts it just in front.
            GameObject wepVisObj = new GameObject("WeaponVisual");
            wepVisObj.transform.SetParent(playerSpriteRenderer.transform);
            wepVisObj.transform.localPosition = new Vector3(weaponOffset.x, weaponOffset.y, -0.01f);
            weaponSpriteRenderer = wepVisObj.AddComponent<SpriteRenderer>();
            weaponSpriteRenderer.sortingOrder = playerSpriteRenderer.sortingOrder + 1;
            weaponTransform = wepVisObj.transform;
        }

        // The owner hides both named third-person sprites on its own machine; UpdateWeaponVisual
        // hides the owner's weapon as well.
        if (IsOwner)
        {
            // Отключаем свой спрайт у себя
            if (playerSpriteRenderer != null)
            {
                playerSpriteRenderer.enabled = false;
            }

            Transform walkingModel = transform.Find("VisualSSprite");
            if (walkingModel != null)
            {
                SpriteRenderer wmr = walkingModel.GetComponent<SpriteRenderer>();
                if (wmr != null) wmr.enabled = false;
            }

            Transform idleModel = transform.Find("VisualSprite");
            if (idleModel != null)
            {
                SpriteRenderer imr = idleModel.GetComponent<SpriteRenderer>();
                if (imr != null) imr.enabled = false;
            }

            // Инициализация тела от 1-го лица
            if (fpBodyObject != null)
            {
                // An Inspector-assigned body is reused as is, and a SpriteRenderer is added if it
                // has none. Its offset and rotation are only applied once Update shows it.
                _fpBodyObj = fpBodyObject;
                _fpBodyRenderer = _fpBodyObj.GetComponent<SpriteRenderer>();
                if (_fpBodyRenderer == null)
                {
                    _fpBodyRenderer = _fpBodyObj.AddComponent<SpriteRenderer>();
                }
            }
            else if (_fpBodyObj == null)
            {
                // Otherwise a body child is built with the configured offset and rotation and
                // sorting order 4. It borrows the player sprite's material when one exists.
                _fpBodyObj = new GameObject("FirstPersonBodyVisual");
                _fpBodyObj.transform.SetParent(transform);
                _fpBodyObj.transform.localPosition = fpBodyOffset;
                _fpBodyObj.transform.localRotation = Quaternion.Euler(fpBodyRotation);
                _fpBodyRenderer = _fpBodyObj.AddComponent<SpriteRenderer>();
                _fpBodyRenderer.sortingOrder = 4;
                if (playerSpriteRenderer != null && playerSpriteRenderer.sharedMaterial != null)
                {
                    _fpBodyRenderer.sharedMaterial = playerSpriteRenderer.sharedMaterial;
                }
                fpBodyObject = _fpBodyObj;
            }

            // Hidden at spawn unless enabled; Update re-checks the flag every frame, so toggling
            // it at runtime works.
            if (!showFirstPersonBody && _fpBodyObj != null)
            {
                _fpBodyObj.SetActive(false);
            }
        }

        // These handlers let remote instances react when the owner writes a new skin or weapon.
        currentSkinIndex.OnValueChanged += (oldVal, newVal) => ApplySkin(newVal);
        currentWeaponName.OnValueChanged += (oldVal, newVal) => UpdateWeaponVisual(newVal.ToString());

        // Unsubscribed in OnNetworkDespawn. The value-change lambdas above are not removed there.
        GetComponent<PlayerCombat>().currentHP.OnValueChanged += OnDamageTaken;

        if (IsOwner)
        {
            // The owner pushes its menu choice. The calls below then apply the current values once
            // directly, so the spawn-time state shows without waiting for a change.
            currentSkinIndex.Value = NetworkMenu.SelectedSkinIndex;
            _lastPos = transform.position;
        }

        ApplySkin(currentSkinIndex.Value);
        UpdateWeaponVisual(currentWeaponName.Value.ToString());
    }

    public override void OnNetworkDespawn()
    {
        GetComponent<PlayerCombat>().currentHP.OnValueChanged -= OnDamageTaken;
    }

    void OnDamageTaken(float oldHp, float newHp)
    {
        // Only a decrease flinches; healing or an unchanged value leaves the intensity alone.
        if (newHp < oldHp)
        {
            _flinchIntensity = 1.0f;
        }
    }

    void Update()
    {
        // NetworkVariable values and IsOwner are only meaningful once spawned.
        if (!IsSpawned) return;

        PlayerController controller = GetComponent<PlayerController>();

        if (IsOwner)
        {
            // The menu selection can change mid-session; the owner writes it and applies the skin
            // at once.
            if (currentSkinIndex.Value != NetworkMenu.SelectedSkinIndex)
            {
                currentSkinIndex.Value = NetworkMenu.SelectedSkinIndex;
                ApplySkin(currentSkinIndex.Value);
            }

            if (controller != null)
            {
                isCrouchingNet.Value = controller.isCrouching;
                isGroundedNet.Value = controller.IsGrounded;
                verticalVelocityNet.Value = controller.VerticalVelocity;
                leanAngleNet.Value = controller.CurrentLeanRot;
                leanPosNet.Value = controller.CurrentLeanPos;
            }

            PlayerCombat combat = GetComponent<PlayerCombat>();
            InventoryItem activeWep = combat.GetActiveWeapon();
            // An empty string means no weapon. Clamping before the comparison keeps it consistent
            // with what the fixed string can store, and the write happens only when the name
            // changes.
            string wepName = ClampToFixed32((activeWep != null && activeWep.data != null) ? activeWep.data.itemName : "");
            if (currentWeaponName.Value.ToString() != wepName)
            {
                currentWeaponName.Value = wepName;
            }
        }

        // Everything below is visual animation. Without a player sprite, the body, first-person
        // and weapon animation are all skipped.
        if (playerSpriteRenderer == null) return;

        float dist = Vector3.Distance(transform.position, _lastPos);
        // Speed comes from the transform's movement per frame, so it works for remote players too.
        // For example, 0.05 units in 0.016 s gives about 3.1 units per second.
        float speed = dist / Time.deltaTime;
        _lastPos = transform.position;

        _animTimer += Time.deltaTime;

        // Exponential decay at rate dt*5. At 60 fps it falls by about 8% per frame, so from 1 it
        // drops under 0.05 after roughly 35 frames, about 0.6 s.
        _flinchIntensity = Mathf.Lerp(_flinchIntensity, 0f, Time.deltaTime * 5f);
        // Only remote sprites are tinted here, since the owner's sprite is hidden; the
        // first-person body is tinted further down.
        if (!IsOwner)
        {
            if (_flinchIntensity > 0.05f)
            {
                playerSpriteRenderer.color = Color.Lerp(Color.white, new Color(0.9f, 0.2f, 0.2f, 1f), _flinchIntensity);
            }
            else
            {
                playerSpriteRenderer.color = Color.white;
            }
        }

        // The owner reads its controller without network delay; other peers use the synced values.
        bool isAirborne = IsOwner ? !(controller != null && controller.IsGrounded) : !isGroundedNet.Value;
        float vy = IsOwner ? (controller != null ? controller.VerticalVelocity : 0f) : verticalVelocityNet.Value;

        Vector3 targetScale = _baseScale;
        Vector3 targetLocalPos = _baseLocalPos;

        // Poses are checked in priority order: airborne, then crouching, then moving, then idle
        // breathing.
        if (isAirborne)
        {
            // With vy = 1, the stretch is 1/7 ≈ 0.143: the sprite becomes 1.143 tall and 0.936
            // wide and is lifted 0.08. Falling at vy = -3.5 gives 0.5, which clamps to 0.26: 1.26
            // tall, 0.883 wide, lowered 0.04.
            float stretchDelta = Mathf.Clamp(Mathf.Abs(vy) / 7.0f, 0.08f, 0.26f);
            targetScale = new Vector3(_baseScale.x * (1.0f - stretchDelta * 0.45f), _baseScale.y * (1.0f + stretchDelta), _baseScale.z);
            targetLocalPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y + (vy > 0 ? 0.08f : -0.04f), _baseLocalPos.z);
        }
        else if (isCrouchingNet.Value)
        {
            targetScale = new Vector3(_baseScale.x * 1.08f, _baseScale.y * 0.78f, _baseScale.z);
            targetLocalPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y - _baseScale.y * 0.14f, _baseLocalPos.z);
        }
        else if (speed > 0.1f)
        {
            // The reference speed is walkSpeed with a floor of 0.5, or 3 when there is no
            // controller.
            float moveSpeed = controller != null ? Mathf.Max(0.5f, controller.walkSpeed) : 3.0f;
            float normalizedSpeed = Mathf.Clamp(speed / moveSpeed, 0.2f, 1.5f);
            // With walkSpeed 3 and speed 4.5, the speed counts as sprinting because 4.5 > 3.45.
            // normalizedSpeed is 1.5, so the frequency is 6*1.5*1.4 = 12.6 and the magnitude is
            // 0.055*1*1.4 = 0.077.
            bool isSprinting = speed > moveSpeed * 1.15f;
            float bobSpeedMul = isSprinting ? 1.4f : 1.0f;
            float bobFrequency = 6.0f * normalizedSpeed * bobSpeedMul;
            float bobMagnitude = 0.055f * Mathf.Clamp01(speed / moveSpeed) * bobSpeedMul;
            // Abs(sin) keeps the offset non-negative, so the body dips twice per sine period and
            // never rises above its rest pose.
            float bobOffset = Mathf.Abs(Mathf.Sin(_animTimer * bobFrequency)) * bobMagnitude;

            targetScale = new Vector3(_baseScale.x * (1.0f + bobOffset * 0.35f), _baseScale.y * (1.0f - bobOffset), _baseScale.z);
            targetLocalPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y - (bobOffset * _baseScale.y * 0.35f), _baseLocalPos.z);

            // Ghosts appear only for remote players above 1.2 times walkSpeed. The timer limits
            // them to one every 0.08 s.
            if (speed > moveSpeed * 1.2f && !IsOwner)
            {
                _ghostTimer -= Time.deltaTime;
                if (_ghostTimer <= 0f)
                {
                    SpawnGhostTrail();
                    _ghostTimer = 0.08f;
                }
            }
        }
        else
        {
            // Idle breathing trades ±0.012 between width and height over a period of about 2.86 s,
            // and the position target stays at rest.
            float idleBreath = Mathf.Sin(_animTimer * 2.2f) * 0.012f;
            targetScale = new Vector3(_baseScale.x + idleBreath, _baseScale.y - idleBreath, _baseScale.z);
        }

        // The flinch squash multiplies on top of any pose; at full intensity the height becomes
        // 0.8 and the width 1.2 of the target.
        targetScale.y *= 1f - _flinchIntensity * 0.2f;
        targetScale.x *= 1f + _flinchIntensity * 0.2f;

        float currentLeanRot = IsOwner ? (controller != null ? controller.CurrentLeanRot : 0f) : leanAngleNet.Value;
        float currentLeanPos = IsOwner ? (controller != null ? controller.CurrentLeanPos : 0f) : leanPosNet.Value;

        // Lean position shifts only X. The lean angle is applied as a Z rotation without
        // smoothing, while scale and position lerp at rate 14*dt.
        Vector3 finalTargetLocalPos = new Vector3(targetLocalPos.x + currentLeanPos, targetLocalPos.y, targetLocalPos.z);
        
        playerSpriteRenderer.transform.localScale = Vector3.Lerp(playerSpriteRenderer.transform.localScale, targetScale, Time.deltaTime * 14.0f);
        playerSpriteRenderer.transform.localPosition = Vector3.Lerp(playerSpriteRenderer.transform.localPosition, finalTargetLocalPos, Time.deltaTime * 14.0f);
        playerSpriteRenderer.transform.localRotation = Quaternion.Euler(0f, 0f, currentLeanRot);

        // ОБНОВЛЕНИЕ ТЕЛА ОТ 1-ГО ЛИЦА
        if (IsOwner && _fpBodyObj != null)
        {
            // Checked every frame so the Inspector flag can show or hide the body at runtime.
            if (!showFirstPersonBody)
            {
                if (_fpBodyObj.activeSelf) _fpBodyObj.SetActive(false);
            }
            else
            {
                if (!_fpBodyObj.activeSelf) _fpBodyObj.SetActive(true);
                
                if (_fpBodyRenderer != null)
                {
                    // Follows the same pose targets plus fpBodyOffset, with a faster position lerp
                    // at 18*dt.
                    Vector3 fpFinalTargetPos = new Vector3(targetLocalPos.x + currentLeanPos + fpBodyOffset.x, targetLocalPos.y + fpBodyOffset.y, targetLocalPos.z + fpBodyOffset.z);
                    _fpBodyObj.transform.localPosition = Vector3.Lerp(_fpBodyObj.transform.localPosition, fpFinalTargetPos, Time.deltaTime * 18.0f);
                    _fpBodyObj.transform.localScale = Vector3.Lerp(_fpBodyObj.transform.localScale, targetScale, Time.deltaTime * 14.0f);
                    // The base tilt from fpBodyRotation, with the lean angle added to its roll.
                    _fpBodyObj.transform.localRotation = Quaternion.Euler(fpBodyRotation.x, fpBodyRotation.y, currentLeanRot + fpBodyRotation.z);

                    if (_flinchIntensity > 0.05f)
                    {
                        _fpBodyRenderer.color = Color.Lerp(Color.white, new Color(0.9f, 0.2f, 0.2f, 1f), _flinchIntensity);
                    }
                    else
                    {
                        _fpBodyRenderer.color = Color.white;
                    }
                }
            }
        }

        // Анимация маятникового покачивания оружия в руках
        if (weaponTransform != null && weaponSpriteRenderer.enabled)
        {
            float mSpeed = controller != null ? Mathf.Max(0.5f, controller.walkSpeed) : 3.0f;
            // Standing still gives a slow idle sway at frequency 2 and magnitude 0.012.
            float weaponBobFreq = (speed > 0.1f) ? (5.2f * Mathf.Clamp(speed / mSpeed, 0.2f, 1.5f)) : 2.0f;
            float weaponBobMag = (speed > 0.1f) ? (0.04f * Mathf.Clamp01(speed / mSpeed)) : 0.012f;
            float weaponBobOffset = Mathf.Sin(_animTimer * weaponBobFreq) * weaponBobMag;
            weaponTransform.localPosition = Vector3.Lerp(weaponTransform.localPosition, new Vector3(weaponOffset.x, weaponOffset.y + weaponBobOffset, -0.01f), Time.deltaTime * 10.0f);
        }
    }

    private void SpawnGhostTrail()
    {
        if (playerSpriteRenderer == null) return;
        // Unparented copy of the sprite's world pose, drawn one sorting step behind the player and
        // tinted translucent blue. GhostFade removes it.
        GameObject ghost = new GameObject("GhostTrail");
        ghost.transform.position = playerSpriteRenderer.transform.position;
        ghost.transform.rotation = playerSpriteRenderer.transform.rotation;
        ghost.transform.localScale = playerSpriteRenderer.transform.localScale;

        SpriteRenderer ghostSr = ghost.AddComponent<SpriteRenderer>();
        ghostSr.sprite = playerSpriteRenderer.sprite;
        ghostSr.color = new Color(0.4f, 0.8f, 1f, 0.5f);
        ghostSr.sortingOrder = playerSpriteRenderer.sortingOrder - 1;

        ghost.AddComponent<GhostFade>();
    }

    public OperatorClass GetCurrentClass()
    {
        // Reads the class from the skin array when the index is valid. Otherwise it returns the
        // value cached by the last ApplySkin.
        if (availableSkins != null && currentSkinIndex.Value >= 0 && currentSkinIndex.Value < availableSkins.Length && availableSkins[currentSkinIndex.Value] != null)
        {
            return availableSkins[currentSkinIndex.Value].operatorClass;
        }
        return currentOperatorClass;
    }

    public void ApplySkin(int index)
    {
        // An invalid index is ignored and the previous skin stays in effect.
        if (availableSkins == null || index < 0 || index >= availableSkins.Length) return;

        SkinData skin = availableSkins[index];
        currentOperatorClass = skin.operatorClass;

        // These defaults reach ApplySkinMetrics when there is no sprite. Otherwise the sprite
        // bounds times the scale are used; a sprite 1.5 tall at scale 2 gives 3.
        float babaHalfHeight = 2.0f;
        float babaHalfWidth = 1.0f;

        if (playerSpriteRenderer != null && skin.skinSprite != null)
        {
            playerSpriteRenderer.sprite = skin.skinSprite;
            _baseScale = Vector3.one * skin.scaleMultiplier;
            playerSpriteRenderer.transform.localScale = _baseScale;
            _baseLocalPos = Vector3.zero; 
            babaHalfHeight = skin.skinSprite.bounds.size.y * skin.scaleMultiplier;
            babaHalfWidth = skin.skinSprite.bounds.size.x * skin.scaleMultiplier;
        }

        // ПРИМЕНЕНИЕ ТЕКСТУРЫ НА ТЕЛО ОТ 1-ГО ЛИЦА
        if (_fpBodyRenderer != null && skin.skinSprite != null)
        {
            _fpBodyRenderer.sprite = skin.skinSprite;
            // The first-person body's scale is reset to the new rest scale; Update then lerps it
            // from there.
            if (_fpBodyObj != null) _fpBodyObj.transform.localScale = _baseScale;
        }

        PlayerController controller = GetComponent<PlayerController>();
        PlayerCombat combat = GetComponent<PlayerCombat>();

        if (controller != null)
        {
            controller.walkSpeed = skin.walkSpeedBase;
            controller.sprintSpeed = skin.sprintSpeedBase;
            controller.crouchSpeed = skin.crouchSpeedBase;
            controller.maxStamina = skin.staminaBonus;
            controller.staminaRegen = skin.staminaRegenBase;
            controller.jumpStaminaCost = skin.jumpStaminaCost;

            // Stamina is refilled only when it is empty, so switching skins does not top up a
            // partly drained bar.
            if (controller.currentStamina <= 0f)
            {
                controller.currentStamina = skin.staminaBonus;
            }

            controller.ApplySkinMetrics(babaHalfHeight, babaHalfWidth);
            controller.SetOperatorClass(skin.operatorClass);
        }

        if (combat != null)
        {
            // Overwatch always gets a settle time of 0.4; other classes take theirs from the skin.
            combat.aimSettleDuration = (skin.operatorClass == OperatorClass.Overwatch) ? 0.4f : skin.aimSettleDuration;
            // Every skin application on the server sets current HP to the skin's hpBonus. If that
            // is lower than before, OnDamageTaken flinches the player.
            if (IsServer)
            {
                combat.currentHP.Value = skin.hpBonus;
            }
            combat.SetOperatorClass(skin.operatorClass);
        }
    }

    private static string ClampToFixed32(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // A name that fits, as every short one does, is returned without any copy (this runs each
        // frame for the owner).
        if (System.Text.Encoding.UTF8.GetByteCount(s) <= FixedString32Bytes.UTF8MaxLengthInBytes) return s;
        // Walks the string one code point at a time, keeping surrogate pairs together, and adds up
        // each one's UTF-8 byte count. It stops before the limit would be exceeded, so the cut
        // never splits a character.
        int cut = 0, bytes = 0;
        while (cut < s.Length)
        {
            // A high surrogate at the very end has no partner and is measured on its own.
            int len = (char.IsHighSurrogate(s[cut]) && cut + 1 < s.Length) ? 2 : 1;
            int size = System.Text.Encoding.UTF8.GetByteCount(s.Substring(cut, len));
            if (bytes + size > FixedString32Bytes.UTF8MaxLengthInBytes) break;
            bytes += size;
            cut += len;
        }
        return s.Substring(0, cut);
    }

    private void UpdateWeaponVisual(string wepName)
    {
        if (weaponSpriteRenderer == null || weaponTransform == null) return;

        // The owner never sees its own held weapon on this sprite.
        if (IsOwner)
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        if (string.IsNullOrEmpty(wepName))
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();
        if (inv == null || inv.allGameItems == null) return;

        // Linear search over all items, comparing clamped names so long item names still match the
        // clamped synced value. The first match with an icon wins, and no match hides the weapon.
        foreach (ItemData data in inv.allGameItems)
        {
            if (data != null && ClampToFixed32(data.itemName) == wepName && data.icon != null)
            {
                if (!_cachedWeaponSprites.ContainsKey(wepName))
                {
                    // The sprite covers the whole icon texture with a centred pivot.
                    Rect rect = new Rect(0, 0, data.icon.width, data.icon.height);
                    Sprite sp = Sprite.Create(data.icon, rect, new Vector2(0.5f, 0.5f));
                    _cachedWeaponSprites[wepName] = sp;
                }

                weaponSpriteRenderer.sprite = _cachedWeaponSprites[wepName];
                weaponSpriteRenderer.enabled = true;
                weaponTransform.localScale = new Vector3(weaponScaleMultiplier, weaponScaleMultiplier, weaponScaleMultiplier);
                return;
            }
        }
        weaponSpriteRenderer.enabled = false;
    }
}

/// <summary>
/// Fades the sprite's starting alpha by 1.5 per second and destroys the object after 0.4 s. A ghost
/// starting at 0.5 reaches zero alpha at about 0.33 s.
/// </summary>
public class GhostFade : MonoBehaviour
{
    private SpriteRenderer sr;
    private float alpha;

    void Start()
    {
        sr = GetComponent<SpriteRenderer>();
        alpha = sr.color.a;
        Destroy(gameObject, 0.4f);
    }

    void Update()
    {
        alpha -= Time.deltaTime * 1.5f;
        if (sr != null)
        {
            sr.color = new Color(sr.color.r, sr.color.g, sr.color.b, alpha);
        }
    }
}
