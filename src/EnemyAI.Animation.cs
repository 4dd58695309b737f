/*
 * Runs the bot's vault over obstacles, its per-frame sprite animation and the server side of
 * rescuing a civilian, all driven by the networked state fields declared at the top.
 * AttemptTraversal looks for a clear landing spot past the obstacle and stores a curved arc in the
 * traversal fields. It then turns off the NavMeshAgent and sets currentAction to Traversing, and
 * HandleTraversal moves the body along that arc each frame until it lands and hands control back
 * to the agent. AnimateVisualsAndCollider reads currentAction, speed, crouch and hit timers to
 * tint, squash, tilt and resize the sprite and collider, place the held item and play footsteps.
 * RescueCivilianServerRpc pays every client, parks the civilian far below the map and confirms
 * only to the client that sent the request.
 */
using System;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.AI;
using System.Collections.Generic;
using System.Linq;

public partial class EnemyAI : NetworkBehaviour
{
    // =========================================================
    // === СЕТЕВЫЕ ПЕРЕМЕННЫЕ (NetworkVariables) ===
    // =========================================================
    public NetworkVariable<AIState> archetype = new NetworkVariable<AIState>(AIState.Peaceful);
    public NetworkVariable<EnemyTier> currentTier = new NetworkVariable<EnemyTier>(EnemyTier.Tier1_Scavenger);
    public NetworkVariable<CombatRole> specialistRole = new NetworkVariable<CombatRole>(CombatRole.Civilian);
    public NetworkVariable<ActionState> currentAction = new NetworkVariable<ActionState>(ActionState.Seated);
    public NetworkVariable<MovementModifier> moveModifier = new NetworkVariable<MovementModifier>(MovementModifier.Normal);
    public NetworkVariable<FirePattern> firePattern = new NetworkVariable<FirePattern>(FirePattern.Single);
    public NetworkVariable<bool> crouchesInCombat = new NetworkVariable<bool>(false);
    
    public NetworkVariable<float> health = new NetworkVariable<float>(100f);
    public NetworkVariable<int> weaponIndex = new NetworkVariable<int>(-1);
    public NetworkVariable<Vector3> netPosition = new NetworkVariable<Vector3>();
    public NetworkVariable<float> netRotationY = new NetworkVariable<float>(0f);
    public NetworkVariable<bool> isWeaponDrawn = new NetworkVariable<bool>(false);
    public NetworkVariable<bool> isFacingLeft = new NetworkVariable<bool>(false);
    public NetworkVariable<bool> isCorpseLooted = new NetworkVariable<bool>(false);

    [Header("--- РАЗМЕР ВНУТРИ АВТОМОБИЛЯ ---")]
    [Tooltip("Масштаб спрайта врага, пока он сидит внутри машины")]
    public float seatedScale = 0.18f; 
    [Tooltip("Масштаб мертвого спрайта (Dead Sprite Scale)")]
    public float deadSpriteScale = 0.22f; 

    [Header("Настройки оружия и предметов (Визуал)")]
    public float weaponScale = 0.25f; 

    private float _maxHealthBase = 100f;

    public float explosionRadius = 8.5f;
    public float explosionMaxDamage = 210f;
    public float explosionArmorDamage = 135f;
    public int explosionPenetration = 4;
    public float kamikazeScorchScale = 2.0f;

    [Tooltip("Высота спрайта следа взрыва над землёй (по умолчанию 0.1)")]
    public float kamikazeScorchHeightOffset = 0.1f;
    public float kamikazeConcussionRadius = 15f;
    [Range(0.1f, 2f)] public float kamikazeConcussionIntensity = 1.15f;

    private int _maxAutoSprayBeforePause = 8; 

    private ulong _lastAttackerClientId = ulong.MaxValue;

    [Header("Логика Позиционирования и Зрения")]
    public float detectionRadius = 45f; 
    public float combatDetectionRadius = 90f; 
    public float provokeTime = 2f; 

    private Vector3 _lastKnownPlayerPos = Vector3.zero;
    private Vector3 _lastKnownPlayerVelocity = Vector3.zero;
    private Vector3 _prevTrackedPlayerPos = Vector3.zero;
    private float _lastSeenPlayerTime = -999f;
    private float _memoryDuration = 18f; 
    private float _requiredReactionTime = 0.25f;
    
    private float _delayedCarExitTimer = -1f;
    private Vector3 _coverHidePos = Vector3.zero;
    private Vector3 _coverPeekPos = Vector3.zero;
    private int _preferredFlankSign = 1;
    private int _strafeSign = 1;
    private Vector3 _weaponRecoilOffset = Vector3.zero;
    private float _zigzagFrequency = 6f;
    private Vector3 _lastSetDestination = Vector3.zero;
    private string _equippedWeaponAttachments = "";

    private static int _enemyLayer = -1;
    private static int _lootLayer = -1;
    private static int _decalLayer = -1;
    private static int _ignoreRaycastMask = -1;

    /// <summary>
    /// Static, so one list is shared by every bot instance rather than held per bot.
    /// </summary>
    private static readonly List<EnemyAI> _activeBotsRegistry = new List<EnemyAI>();
    /// <summary>
    /// A single 64-slot array shared by all instances.
    /// </summary>
    private static readonly Collider[] _sharedOverlapBuffer = new Collider[64];

    /// <summary>
    /// The per-tier catalogs below are static, so every bot shares them.
    /// </summary>
    private static bool _autoCatalogBuilt = false;
    private static List<WeaponData> _t1Weapons = new List<WeaponData>();
    private static List<WeaponData> _t2Weapons = new List<WeaponData>();
    private static List<WeaponData> _t3Weapons = new List<WeaponData>();
    private static Dictionary<AmmoCategory, List<MagazineData>> _t1Magazines = new Dictionary<AmmoCategory, List<MagazineData>>();
    private static Dictionary<AmmoCategory, List<MagazineData>> _t2Magazines = new Dictionary<AmmoCategory, List<MagazineData>>();
    private static Dictionary<AmmoCategory, List<MagazineData>> _t3Magazines = new Dictionary<AmmoCategory, List<MagazineData>>();
    private static List<ItemData> _t1Ammo = new List<ItemData>();
    private static List<ItemData> _t2Ammo = new List<ItemData>();
    private static List<ItemData> _t3Ammo = new List<ItemData>();
    private static List<ArmorData> _t1Armors = new List<ArmorData>();
    private static List<ArmorData> _t2Armors = new List<ArmorData>();
    private static List<ArmorData> _t3Armors = new List<ArmorData>();
    private static List<MedkitData> _t1Meds = new List<MedkitData>();
    private static List<MedkitData> _t2Meds = new List<MedkitData>();
    private static List<MedkitData> _t3Meds = new List<MedkitData>();
    private static List<MedkitData> _t1ArmorRepairs = new List<MedkitData>();
    private static List<MedkitData> _t2ArmorRepairs = new List<MedkitData>();
    private static List<MedkitData> _t3ArmorRepairs = new List<MedkitData>();
    private static List<ExplosiveData> _t1Explosives = new List<ExplosiveData>();
    private static List<ExplosiveData> _t2Explosives = new List<ExplosiveData>();
    private static List<ExplosiveData> _t3Explosives = new List<ExplosiveData>();
    private static Dictionary<AttachmentArchetype, List<ItemData>> _attachmentsByArchetype = new Dictionary<AttachmentArchetype, List<ItemData>>();

    // =========================================================
    // === ОБЕХОД ПРЕПЯТСТВИЙ (ПЕРЕПРЫГ ЧЕРЕЗ МАШИНУ) ===
    // =========================================================
    private void AttemptTraversal()
    {
        // Aim at the visible player, else at the remembered position, else at a point 6 m straight
        // ahead. The direction is normalized before y is zeroed, so it can be shorter than 1 when
        // the target sits above or below.
        Vector3 targetPos = (_hasVisualOnPlayer && _targetPlayer != null) ? _targetPlayer.position : (_hasMemoryOfPlayer ? _lastKnownPlayerPos : transform.position + transform.forward * 6f);
        Vector3 dir = (targetPos - transform.position).normalized;
        dir.y = 0;
        
        // A target almost straight above or below leaves a near-zero flat direction, so fall back
        // to facing forward.
        if (dir.sqrMagnitude < 0.001f) dir = transform.forward;

        Vector3 jumpTarget = Vector3.zero;
        bool foundPoint = false;

        // Взрывники и рашеры ищут точку приземления дальше, чтобы быстрее сблизиться с игроком.
        float[] checkDistances = (archetype.Value == EnemyAI.AIState.Kamikaze || specialistRole.Value == EnemyAI.CombatRole.Breacher_Rusher) 
            ? new float[] { 5.5f, 7f, 8.5f, 10f }
            : new float[] { 4.5f, 6f, 7.5f, 9f };
        // Angles form the outer loop, so any straight-ahead landing spot wins over every angled
        // one, and nearer distances win within each angle. For a normal bot the first probe is 0°
        // at 4.5 m, then 6 m, 7.5 m and 9 m, and only then 20°.
        float[] sideAngles = { 0f, 20f, -20f, 40f, -40f, 60f, -60f };
        
        foreach (float angle in sideAngles)
        {
            foreach (float dist in checkDistances)
            {
                Vector3 checkDir = Quaternion.Euler(0, angle, 0) * dir;
                Vector3 checkPos = transform.position + checkDir * dist;
                
                // _ignoreRaycastMask is used as the layer mask, and an int of -1 has every bit
                // set, which selects all layers. The ray starts 10 m above the probe and runs 16 m
                // down, so it finds ground from 10 m above to 6 m below it.
                if (Physics.Raycast(checkPos + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 16f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
                {
                    // A hit on anything under a CarSeats parent is skipped, so the bot never lands
                    // on the vehicle it is vaulting.
                    if (hit.collider.GetComponentInParent<CarSeats>() != null) continue;

                    if (NavMesh.SamplePosition(hit.point, out NavMeshHit navHit, 2.2f, NavMesh.AllAreas))
                    {
                        // Requires open space for a body: a 0.45 m sphere 0.8 m above the NavMesh
                        // point must touch nothing.
                        if (!Physics.CheckSphere(navHit.position + Vector3.up * 0.8f, 0.45f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
                        {
                            jumpTarget = navHit.position;
                            foundPoint = true;
                            // This break leaves only the distance loop; the foundPoint check below
                            // ends the angle loop.
                            break;
                        }
                    }
                }
            }
            if (foundPoint) break;
        }
        
        if (foundPoint)
        {
            _traversalStart = transform.position;
            _traversalEnd = jumpTarget;
            _traversalProgress = 0f;
            
            Vector3 midPoint = (_traversalStart + _traversalEnd) * 0.5f;
            // The arc's base height is the higher end, raised further by whatever the midpoint ray
            // hits, such as a car roof.
            float groundAlongPath = Mathf.Max(_traversalStart.y, _traversalEnd.y);

            if (Physics.Raycast(midPoint + Vector3.up * 10f, Vector3.down, out RaycastHit roof, 15f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
            {
                groundAlongPath = Mathf.Max(groundAlongPath, roof.point.y);
            }

            float arcAdd = archetype.Value == EnemyAI.AIState.Kamikaze ? 2.8f : 2.2f;
            // This is the control point of a quadratic curve. The curve itself reaches only
            // halfway toward it: with both ends at 0 and a 1.6 m roof, the control point is at 3.8
            // m and the peak at t = 0.5 is 1.9 m.
            _traversalMidPoint = new Vector3(midPoint.x, groundAlongPath + arcAdd, midPoint.z);
            
            // The agent is disabled so it does not pull the transform back while HandleTraversal
            // moves it by hand.
            _agent.enabled = false;
            if (_col != null) _col.isTrigger = false; 
            currentAction.Value = ActionState.Traversing;
            
            PlayEnemyJumpRpc();
        }
        else
        {
            // With no landing spot, walk toward a bypass position instead and keep repositioning
            // for a second.
            _repositionTimer = Time.time + 1.0f;
            _tacticalTargetPos = FindBypassPosition();
            SetAgentDestinationSafe(_tacticalTargetPos, true);
        }
    }

    private void HandleTraversal()
    {
        // Progress rises at this rate per second, so a kamikaze or rusher vault takes about 1/2.15
        // ≈ 0.47 s and any other about 0.65 s.
        float vaultMul = archetype.Value == EnemyAI.AIState.Kamikaze || specialistRole.Value == EnemyAI.CombatRole.Breacher_Rusher ? 2.15f : 1.55f;
        _traversalProgress += Time.deltaTime * vaultMul;
        
        // Two nested Lerps evaluate the quadratic curve through the control point. Vector3.Lerp
        // clamps t to 1, so the frame that overshoots 1 still lands exactly on _traversalEnd.
        Vector3 p1 = Vector3.Lerp(_traversalStart, _traversalMidPoint, _traversalProgress);
        Vector3 p2 = Vector3.Lerp(_traversalMidPoint, _traversalEnd, _traversalProgress);
        transform.position = Vector3.Lerp(p1, p2, _traversalProgress);

        if (_traversalProgress >= 1f)
        {
            Vector3 finalPos = _traversalEnd;
            // Snap to the NavMesh within 4 m of the landing point, else within a wider 8 m of the
            // current position. If neither is found, the agent stays disabled.
            bool hasNavMesh = NavMesh.SamplePosition(_traversalEnd, out NavMeshHit hit, 4.0f, NavMesh.AllAreas);
            
            if (!hasNavMesh)
            {
                hasNavMesh = NavMesh.SamplePosition(transform.position, out hit, 8.0f, NavMesh.AllAreas);
            }
            
            if (hasNavMesh)
            {
                finalPos = hit.position;
            }
            
            transform.position = finalPos;
            if (_col != null) _col.isTrigger = false; 

            if (_agent != null)
            {
                if (hasNavMesh)
                {
                    _agent.enabled = true;
                    // Warp places the re-enabled agent at the landing point rather than leaving it
                    // at its last NavMesh position.
                    _agent.Warp(finalPos);
                }
                else
                {
                    _agent.enabled = false;
                }
            }
            
            // Speed and skin are applied again after the vault and before combat resumes.
            ApplyMovementSpeedByRoleAndTier();
            bool isKamikaze = archetype.Value == EnemyAI.AIState.Kamikaze;
            ApplySkinForTier(currentTier.Value, isKamikaze);

            currentAction.Value = ActionState.Combat;
            PlayEnemyLandRpc();
        }
    }

    private void AnimateVisualsAndCollider()
    {
        // A looted corpse is hidden completely and skips all other animation.
        if (isCorpseLooted.Value)
        {
            if (spriteRenderer != null) spriteRenderer.enabled = false;
            if (weaponSpriteRenderer != null) weaponSpriteRenderer.enabled = false;
            return;
        }

        if (spriteRenderer != null)
        {
            if (_hitFlashTimer > 0f)
            {
                // The flash fades from red to white as the timer runs down. With 0.11 s left,
                // flashRatio is 0.5 and the tint is halfway between the two.
                float flashRatio = _hitFlashTimer / 0.22f;
                spriteRenderer.color = Color.Lerp(Color.white, new Color(1f, 0.25f, 0.25f, 1f), flashRatio);
            }
            else if (archetype.Value == EnemyAI.AIState.Kamikaze && _isEnragedKamikaze)
            {
                // PingPong gives 0 to 0.45, so green and blue swing between 1 and 0.55 for a fast
                // red pulse.
                float pulse = Mathf.PingPong(Time.time * 8.0f, 0.45f);
                spriteRenderer.color = new Color(1f, 1f - pulse, 1f - pulse, 1f);
            }
            else
            {
                spriteRenderer.color = Color.white;
            }
        }

        if (currentAction.Value == ActionState.Dead)
        {
            // An exploded bot keeps its current sprite; others switch to the dead sprite. The
            // collider becomes a half-height trigger so the body no longer blocks movement.
            if (deadSprite != null && !_hasExploded) spriteRenderer.sprite = deadSprite;
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0, -0.1f, 0);
            visualsTransform.localScale = new Vector3(deadSpriteScale, deadSpriteScale, deadSpriteScale);
            visualsTransform.localRotation = Quaternion.identity;
            if (_col != null) { _col.isTrigger = true; _col.height = _baseColliderHeight * 0.5f; _col.center = new Vector3(0f, _baseColliderCenterY * 0.5f, 0f); }
            return;
        }

        _animationTimer += Time.deltaTime;

        Vector3 currentScale = _baseScale;
        // A base scale under 0.2 on x makes the code call ApplySkinForTier and read _baseScale
        // again.
        if (currentScale.x < 0.2f)
        {
            ApplySkinForTier(currentTier.Value, archetype.Value == EnemyAI.AIState.Kamikaze);
            currentScale = _baseScale;
        }

        if (_hitStretchTimer > 0f)
        {
            // The squash follows half a sine over 0.18 s. At its peak, with 0.09 s left, x grows
            // by 18% and y shrinks by 14%.
            float stretchRatio = Mathf.Sin((0.18f - _hitStretchTimer) / 0.18f * Mathf.PI);
            currentScale.x *= (1f + stretchRatio * 0.18f);
            currentScale.y *= (1f - stretchRatio * 0.14f);
        }

        bool isRunning = _currentSpeed > 2.2f;
        // Crouch only when set to crouch in combat or suppressed, and only while not running
        // (speed up to 2.2), not a kamikaze, and not throwing, vaulting or exiting a car.
        float targetCrouch = (crouchesInCombat.Value || _isSuppressed) && !isRunning && archetype.Value != EnemyAI.AIState.Kamikaze 
            && currentAction.Value != ActionState.Throwing && currentAction.Value != ActionState.Traversing && currentAction.Value != ActionState.Exiting ? 1f : 0f;
        // At 4.2 per second a full crouch or stand-up takes about 0.24 s; SmoothStep then eases
        // that progress. At full crouch the sprite drops 0.11.
        _crouchProgress = Mathf.MoveTowards(_crouchProgress, targetCrouch, Time.deltaTime * 4.2f);

        float smoothProgress = Mathf.SmoothStep(0f, 1f, _crouchProgress);
        float crouchVisualDrop = smoothProgress * 0.11f;

        _currentLeanAngle = Mathf.Lerp(_currentLeanAngle, _targetLeanAngle, Time.deltaTime * 7f);

        // Высота хвата считается от центра активного спрайта; без спрайта — фолбэк 0.5.
        float spriteCenterY = 0.5f;
        if (spriteRenderer != null && spriteRenderer.sprite != null)
        {
            spriteCenterY = spriteRenderer.sprite.bounds.center.y * _baseScale.y;
        }
        // The hand height sits at 84% of the sprite centre and lowers slightly in a crouch. A
        // centre of 0.5 gives 0.42 standing and about 0.354 fully crouched.
        float feetAnchor = spriteCenterY * 0.84f - (crouchVisualDrop * 0.6f);

        if (currentAction.Value == ActionState.Healing)
        {
            // Shows the armor repair kit's icon while repairing armor, otherwise the medkit's.
            MedkitData consumeItem = _isRepairingArmorNow ? _equippedArmorRepair : _equippedMedkit;
            if (weaponSpriteRenderer != null && consumeItem != null && consumeItem.icon != null)
            {
                // A new Sprite is built only when the shown texture differs from the item icon,
                // not on every frame.
                if (weaponSpriteRenderer.sprite == null || weaponSpriteRenderer.sprite.texture != consumeItem.icon)
                {
                    Rect healRect = new Rect(0, 0, consumeItem.icon.width, consumeItem.icon.height);
                    weaponSpriteRenderer.sprite = Sprite.Create(consumeItem.icon, healRect, new Vector2(0.5f, 0.5f));
                }
                // The item bobs ±0.03 and rocks ±8° while it is being used.
                float osc = Mathf.Sin(_animationTimer * 7f) * 0.03f;

                weaponTransform.localPosition = new Vector3(0f, feetAnchor + osc, -0.06f);
                weaponTransform.localScale = new Vector3(weaponScale * 0.85f, weaponScale * 0.85f, weaponScale * 0.85f);
                weaponTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(_animationTimer * 5f) * 8f);
            }
        }
        else if (weaponTransform != null && weaponIndex.Value != -1)
        {
            if (currentAction.Value == EnemyAI.ActionState.Seated)
            {
                float xSide = isFacingLeft.Value ? -0.12f : 0.12f;
                // While seated, the weapon rests lower, at 70% of the sprite centre height, and
                // tilts 15° toward the facing side.
                weaponTransform.localPosition = new Vector3(xSide, spriteCenterY * 0.7f, -0.06f);
                weaponTransform.localRotation = Quaternion.Euler(0, 0, isFacingLeft.Value ? 15f : -15f);
            }
            else
            {
                float xOffset = isFacingLeft.Value ? -0.16f : 0.16f;
                // Recoil offset is added only in this standing pose.
                weaponTransform.localPosition = new Vector3(xOffset, feetAnchor, -0.06f) + _weaponRecoilOffset;
                weaponTransform.localRotation = Quaternion.Euler(0, 0, isFacingLeft.Value ? 8f : -8f);
            }
        }

        if (currentAction.Value == ActionState.Traversing || currentAction.Value == ActionState.Exiting)
        {
            // During a vault or car exit the sprite stretches 35% taller and 20% narrower, and the
            // collider grows to match. A base height of 2 becomes 2.7 and its centre rises by
            // 0.35.
            float stretchY = 1.35f;
            float squashX = 0.8f;
            visualsTransform.localScale = new Vector3(currentScale.x * squashX, currentScale.y * stretchY, currentScale.z);
            float extraHeight = _baseColliderHeight * (stretchY - 1f);
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0f, extraHeight / 2f, 0f);
            visualsTransform.localRotation = Quaternion.Euler(0f, 0f, _hitFlinchAngle);
            if (_col != null)
            {
                _col.isTrigger = false;
                _col.height = _baseColliderHeight * stretchY;
                _col.center = new Vector3(0f, _baseColliderCenterY + extraHeight * 0.5f, 0f);
            }
        }
        else if (currentAction.Value == ActionState.Seated)
        {
            // These two ambush styles sit 0.025 lower.
            float ambushCrouch = _carAmbushStyle == EnemyAI.CarAmbushStyle.SneakyBackstabber || _carAmbushStyle == EnemyAI.CarAmbushStyle.CloseTrap ? -0.025f : 0f;
            float breathe = Mathf.Sin(_animationTimer * 3.5f) * 0.025f;
            // Seated scale is absolute rather than based on _baseScale; width and height breathe
            // ±0.025 in opposite directions.
            visualsTransform.localScale = new Vector3(seatedScale + breathe, seatedScale - breathe + ambushCrouch, seatedScale);
            visualsTransform.localRotation = Quaternion.identity; 
        }
        else if (currentAction.Value == ActionState.Combat || currentAction.Value == ActionState.Throwing || currentAction.Value == ActionState.Healing)
        {
            // Walking motion is faded in by speed: zero at 0.08 or below and full from 0.68.
            // Cadence follows speed relative to the agent's own speed, clamped to 0.5x–1.5x.
            float moveWeight = Mathf.Clamp01((_currentSpeed - 0.08f) / 0.6f);
            float agentSpeed = (_agent != null && _agent.speed > 0.1f) ? Mathf.Clamp(_currentSpeed / _agent.speed, 0.5f, 1.5f) : 1f;
            float time = _animationTimer * 11f * agentSpeed; 

            float bounce = Mathf.Abs(Mathf.Sin(time)) * 0.04f * moveWeight;
            // Body tilt adds the walk sway (±4.2°), the hit flinch and the current lean.
            float zigzag = Mathf.Sin(time) * 4.2f * moveWeight + _hitFlinchAngle + _currentLeanAngle;
            float breathe = 1f + Mathf.Sin(time * 2f) * 0.025f * moveWeight;
            float stretch = 1f - Mathf.Sin(time * 2f) * 0.025f * moveWeight;

            visualsTransform.localPosition = _baseLocalPos + new Vector3(_currentLeanAngle * -0.012f, bounce - crouchVisualDrop, 0f);
            visualsTransform.localScale = new Vector3(currentScale.x * breathe, currentScale.y * stretch - crouchVisualDrop, currentScale.z);
            visualsTransform.localRotation = Quaternion.Euler(0f, 0f, zigzag);

            if (_col != null)
            {
                // The collider shrinks to 72% of its height and centre at full crouch, following
                // the eased crouch progress.
                _col.height = Mathf.Lerp(_baseColliderHeight, _baseColliderHeight * 0.72f, smoothProgress);
                _col.center = new Vector3(0f, Mathf.Lerp(_baseColliderCenterY, _baseColliderCenterY * 0.72f, smoothProgress), 0f);
            }

            if (_currentSpeed > 0.15f)
            {
                // The timer gains speed times time, so it tracks distance walked. At speed 3.5 a
                // standing step comes every 1.4/3.5 = 0.4 s.
                _enemyStepTimer += Time.deltaTime * _currentSpeed;
                
                // crouchesInCombat alone counts as crouching here, even while running with no
                // visual crouch, so it selects the slower, quieter step.
                bool isActuallyCrouching = smoothProgress > 0.45f || crouchesInCombat.Value; 
                
                float stepInterval = isActuallyCrouching ? 1.75f : 1.4f; 
                
                if (_enemyStepTimer > stepInterval)
                {
                    _enemyStepTimer = 0f;
                    
                    if (isActuallyCrouching && crouchFootstepSounds != null && crouchFootstepSounds.Length > 0)
                    {
                        PlayEnemySound(crouchFootstepSounds[UnityEngine.Random.Range(0, crouchFootstepSounds.Length)], "Move");
                    }
                    else if (footstepSounds != null && footstepSounds.Length > 0)
                    {
                        AudioClip clip = footstepSounds[UnityEngine.Random.Range(0, footstepSounds.Length)];
                        // With no crouch clips, a normal footstep is played straight on the
                        // spatial source at 55% of the move volume with slight pitch jitter. This
                        // only happens when a profile is present.
                        if (isActuallyCrouching)
                        {
                            if (spatialSource != null && EconomyManager.Profile != null)
                            {
                                spatialSource.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
                                spatialSource.PlayOneShot(clip, EconomyManager.Profile.enemyMoveVol * 0.55f);
                            }
                        }
                        else PlayEnemySound(clip, "Move");
                    }
                }
            }
            else _enemyStepTimer = 0f;
        }
    }

    /// <summary>
    /// Runs on the server and can be called by any client, since ownership is not required.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = false)]
    public void RescueCivilianServerRpc(RpcParams rpcParams = default)
    {
        // Only a living peaceful bot can be rescued.
        if (archetype.Value != AIState.Peaceful || currentAction.Value == ActionState.Dead) return;
        // Уже спасённый гражданский убран под карту — повторно не награждаем.
        if (transform.position == new Vector3(0, -1000f, 0)) return;
        
        // The int overload of Random.Range excludes its upper bound, so the reward is 60 to 80.
        int rescueAmount = UnityEngine.Random.Range(60, 81); 
        if (EconomyManager.Instance != null) EconomyManager.Instance.AddMoneyToAllClientRpc(rescueAmount);
        
        PlayerStatsManager.RecordCivilianRescued();

        _agent.enabled = false;
        // The rescued civilian is parked at y = -1000. Writing netPosition passes the move to
        // clients, and the check above relies on this exact position to block a second reward.
        transform.position = new Vector3(0, -1000f, 0);
        netPosition.Value = transform.position;
        currentAction.Value = ActionState.Seated;

        // The confirmation goes only to the client that sent the rescue request.
        ClientRpcParams clientParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } } };
        ConfirmRescueClientRpc(rescueAmount, clientParams);
    }

    [ClientRpc]
    private void ConfirmRescueClientRpc(int amount, ClientRpcParams clientRpcParams = default)
    {
        // Runs on the receiving client and uses its own local player object for the notice and the
        // voice line.
        if (NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            var inv = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<TacticalInventoryUI>();
            if (inv != null) inv.Notify($"SECURED CIVILIAN: +${amount}");
            var combat = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerCombat>(); if (combat != null) combat.PlayRescueCivilianVoice();
        }
    }
}
