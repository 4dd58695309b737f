/*
 * Moves an enemy over the navmesh through its NavMeshAgent: first it finishes a curved exit move,
 * then each frame it picks a combat maneuver and sends the agent to new destinations.
 * HandleExiting runs a quadratic curve from _traversalStart through _traversalMidPoint to
 * _traversalEnd. At the end it snaps the enemy onto the navmesh, restores the agent, speed and
 * cooldowns, and sets currentAction to Combat. HandleCombatMovement branches by archetype and may
 * turn aside into healing, armor repair or a grenade throw. Otherwise it hands off to
 * UpdateTacticalManeuverState, a state machine over _currentManeuver whose timers
 * (_maneuverStateTimer, _repositionTimer, _nextStrafeSwitchTime) carry over between calls. Every
 * destination passes through SetAgentDestinationSafe, which throttles path requests, while
 * TryFindTacticalCoverAndPeek and ComputeFlankPosition supply cover and flank points.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyAI : NetworkBehaviour
{
    /// <summary>
    /// Each call advances the exit by 2.35 per second of frame time, so the whole move lasts about
    /// 1 / 2.35 ≈ 0.43 s; the block after the curve runs on any call where progress has reached 1.
    /// </summary>
    private void HandleExiting()
    {
        _traversalProgress += Time.deltaTime * 2.35f;
        // Two nested lerps give a quadratic Bézier: at progress 0.5 the point is 0.25·start +
        // 0.5·mid + 0.25·end, bent toward the midpoint without passing through it. Vector3.Lerp
        // clamps t, so progress past 1 simply yields _traversalEnd.
        Vector3 a1 = Vector3.Lerp(_traversalStart, _traversalMidPoint, _traversalProgress);
        Vector3 b1 = Vector3.Lerp(_traversalMidPoint, _traversalEnd, _traversalProgress);
        transform.position = Vector3.Lerp(a1, b1, _traversalProgress);
        if (_traversalProgress >= 1f)
        {
            // The landing spot is snapped to the navmesh: first within 4 m of _traversalEnd, then
            // within 8 m of the current position; if both samples fail, the raw end point is kept.
            Vector3 safeEnd = _traversalEnd;
            bool navOk = NavMesh.SamplePosition(_traversalEnd, out NavMeshHit hit, 4f, NavMesh.AllAreas);
            if (!navOk)
                navOk = NavMesh.SamplePosition(transform.position, out hit, 8f, NavMesh.AllAreas);
            if (navOk)
                safeEnd = hit.position;

            // The collider goes back to solid (isTrigger off) only once the body stands at its
            // final landing point.
            transform.position = safeEnd;
            if (_col != null)
                _col.isTrigger = false;

            if (_agent != null)
            {
                // Warp places the agent directly at the snapped point without planning a path;
                // with no navmesh point found, the agent stays disabled rather than being enabled
                // somewhere it cannot be placed.
                if (navOk)
                {
                    _agent.enabled = true;
                    _agent.Warp(safeEnd);
                }
                else
                    _agent.enabled = false;
            }

            ApplyMovementSpeedByRoleAndTier();
            ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
            currentAction.Value = ActionState.Combat;
            PlayEnemyLandRpc();

            // First attack is held back by tier: Elite 0.15 s, Mercenary 0.3 s, and every other
            // tier 0.5 s after landing.
            float landingCooldown = currentTier.Value == EnemyTier.Tier3_Elite ? 0.15f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.3f : 0.5f);
            _attackCooldown = Time.time + landingCooldown;
            _visualReactionTimer = _requiredReactionTime * 0.7f;
            // Setting the timer to now lets the next "Time.time > _repositionTimer" check pass at
            // once, so a reposition can be chosen on the first combat frame.
            _repositionTimer = Time.time;
            // Grenadiers may throw 1.5 s after landing; every other role waits a random 3.5 to 7
            // s.
            _nextGrenadeTime = Time.time + ((specialistRole.Value == CombatRole.Grenadier_Demo) ? 1.5f : Random.Range(3.5f, 7.0f));

            // Peaceful enemies and Kamikazes land with weapons holstered and keep their current
            // maneuver.
            if (archetype.Value != AIState.Peaceful && archetype.Value != AIState.Kamikaze)
            {
                isWeaponDrawn.Value = true;
                SelectInitialManeuverOnExit();
            }

            // Only the SneakyBackstabber ambush style lands without the tactical shout.
            if (_carAmbushStyle != CarAmbushStyle.SneakyBackstabber)
                ShoutingTacticalVoice(true);
        }
    }

    /// <summary>
    /// Speed is the role's base times a tier multiplier (Elite 1.4, Mercenary 1.18, any other tier
    /// 0.96). Example: a Breacher_Rusher Elite gets 4.3 × 1.4 = 6.02 m/s, and 9.03 with the speed
    /// mutator; a default-role Scavenger gets 3.6 × 0.96 ≈ 3.46.
    /// </summary>
    private void ApplyMovementSpeedByRoleAndTier()
    {
        if (_agent == null)
            return;

        float tierSpeedMult = currentTier.Value == EnemyTier.Tier3_Elite ? 1.4f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 1.18f : 0.96f);
        float baseSpd = 3.6f;
        switch (specialistRole.Value)
        {
            case CombatRole.Kamikaze_Bomber:
                baseSpd = 4.6f;
                break;
            case CombatRole.Breacher_Rusher:
                baseSpd = 4.3f;
                break;
            case CombatRole.Ghost_Flanker:
                baseSpd = 4.1f;
                break;
            case CombatRole.Heavy_Suppressor:
                baseSpd = 3.2f;
                break;
            case CombatRole.Marksman_Sniper:
                baseSpd = 3.4f;
                break;
            default:
                baseSpd = 3.6f;
                break;
        }

        _agent.speed = baseSpd * tierSpeedMult;
        _agent.acceleration = 18f;

        // The mutator is applied after the role and tier product, so the three factors multiply
        // together.
        if (NetworkMenu.MutatorIncreasedSpeed)
            _agent.speed *= 1.5f;
    }

    /// <summary>
    /// Picks the first maneuver after landing. Breachers get no timer because the AggressivePush
    /// branch never reads _maneuverStateTimer. Marksmen try car cover first and fall back to
    /// AdvanceOrFlank when none is found.
    /// </summary>
    private void SelectInitialManeuverOnExit()
    {
        switch (specialistRole.Value)
        {
            case CombatRole.Breacher_Rusher:
                _currentManeuver = TacticalManeuver.AggressivePush;
                break;
            case CombatRole.Ghost_Flanker:
                _currentManeuver = TacticalManeuver.CombatStrafe;
                _maneuverStateTimer = Time.time + Random.Range(2.0f, 3.5f);
                break;
            case CombatRole.Marksman_Sniper:
                // Finding cover needs a seen or remembered player position; without one, the
                // marksman starts in AdvanceOrFlank.
                if (TryFindTacticalCoverAndPeek(out Vector3 hideP, out Vector3 peekP, out float leanD))
                {
                    _coverHidePos = hideP;
                    _coverPeekPos = peekP;
                    _coverPeekLeanDir = leanD;
                    _currentManeuver = TacticalManeuver.HoldCornerAngle;
                    // The corner is held for 4 s before UpdateTacticalManeuverState switches the
                    // enemy to strafing.
                    _maneuverStateTimer = Time.time + 4.0f;
                }
                else
                    _currentManeuver = TacticalManeuver.AdvanceOrFlank;
                break;
            default:
                _currentManeuver = TacticalManeuver.CombatStrafe;
                _maneuverStateTimer = Time.time + Random.Range(1.5f, 2.8f);
                break;
        }
    }

    /// <summary>
    /// Gate for every destination. It returns quietly without an agent on the navmesh. It clears
    /// isStopped on each call, even when no new path is sent, so an enemy stopped by a throw or by
    /// hiding moves again. A new path is sent when forced, when the agent has no path, when the
    /// interval has passed, or when the target moved more than √1.2 ≈ 1.1 m.
    /// </summary>
    private void SetAgentDestinationSafe(Vector3 targetPos, bool force = false)
    {
        if (_agent == null || !_agent.isOnNavMesh)
            return;
        _agent.isStopped = false;

        if (force || !_agent.hasPath || Time.time >= _nextNavMeshSetDestinationTime ||
            (_lastSetDestination - targetPos).sqrMagnitude > 1.2f)
        {
            // The interval is 0.16 s plus a per-instance stagger of 0 to 0.12 s, which spreads
            // path requests across enemies; for instance ID 7, 7 % 5 = 2, so the interval is 0.22
            // s.
            _nextNavMeshSetDestinationTime =
                Time.time + 0.16f + (Mathf.Abs(GetInstanceID()) % 5) * 0.03f;
            _lastSetDestination = targetPos;
            _agent.SetDestination(targetPos);
        }
    }

    /// <summary>
    /// Per-frame combat movement. It reads _agent directly, unlike SetAgentDestinationSafe, so
    /// _agent must already be set. Order matters: targeting, then the archetype branches, then
    /// firing, sustain, throwing, and finally maneuvering.
    /// </summary>
    private void HandleCombatMovement()
    {
        if (!_agent.isOnNavMesh)
            return;

        // With no target, or a target neither seen nor remembered, the enemy grabs the nearest
        // valid player in range, heads for them, and straightens its lean.
        if (_targetPlayer == null || (!_hasVisualOnPlayer && !_hasMemoryOfPlayer))
        {
            FindNearestFallbackPlayer();
            if (_targetPlayer != null)
                SetAgentDestinationSafe(_targetPlayer.position);
            _targetLeanAngle = 0f;
            return;
        }

        // A live position is used while the player is visible; otherwise the last known one.
        // Facing is decided by the x axis alone.
        Vector3 rawTargetPos = _hasVisualOnPlayer ? _targetPlayer.position : _lastKnownPlayerPos;
        float distToTarget = Vector3.Distance(transform.position, rawTargetPos);
        isFacingLeft.Value = rawTargetPos.x < transform.position.x;

        if (archetype.Value == AIState.Peaceful)
        {
            SetCrouchControlled(true, 3.0f);
            // Peaceful enemies crouch and pick fresh cover once their path ends or has under 1.5 m left.
            if (!_agent.hasPath || _agent.remainingDistance < 1.5f)
            {
                // Passing force sends each new cover point at once, bypassing the throttle.
                Vector3 coverCandidate = FindCoverPosition();
                SetAgentDestinationSafe(coverCandidate, true);
            }
            return;
        }

        // Kamikazes chase the player's live transform even when only remembered, not rawTargetPos,
        // and they skip firing, healing and throwing entirely.
        if (archetype.Value == AIState.Kamikaze)
        {
            SetCrouchControlled(false, 2.0f);
            Vector3 targetPlayerPos = _targetPlayer.position;
            float distToPlayerLocal = Vector3.Distance(transform.position, targetPlayerPos);

            Vector3 dirToPlayer = (targetPlayerPos - transform.position).normalized;
            Vector3 sideVector = Vector3.Cross(Vector3.up, dirToPlayer);
            // The sideways offset swings on a sine across the player's ground-plane perpendicular,
            // with amplitude 3.2 m, or 1.2 m when enraged; at sin = 0.5 that is 1.6 m or 0.6 m to
            // the side.
            float zigzagOffset = Mathf.Sin(Time.time * _zigzagFrequency) * (_isEnragedKamikaze ? 1.2f : 3.2f);
            Vector3 zigZagTarget = targetPlayerPos + (sideVector * zigzagOffset);

            // The zigzag point is used only if it lies within 3 m of the navmesh; otherwise the
            // kamikaze runs straight at the player.
            if (NavMesh.SamplePosition(zigZagTarget, out NavMeshHit zHit, 3.0f, NavMesh.AllAreas))
                SetAgentDestinationSafe(zHit.position);
            else
                SetAgentDestinationSafe(targetPlayerPos);

            ShoutingTacticalVoice(false);
            // Within 2.8 m the kamikaze calls Die() and does nothing more this frame.
            if (distToPlayerLocal <= 2.8f)
            {
                Die();
                return;
            }

            CheckObstacleAndParkour(distToPlayerLocal);
            return;
        }

        // Firing logic runs before the sustain and throw checks, so it still runs on frames where
        // those branches return early.
        HandleWeaponAndFiringLogic(rawTargetPos, distToTarget);

        // Sustain is tried only beyond 7.5 m. Healing needs health at or below 45% of
        // _maxHealthBase, e.g. 45 or less out of 100. Because it is checked first, it wins over
        // armor repair.
        if (distToTarget > 7.5f)
        {
            if (health.Value <= (_maxHealthBase * 0.45f) && _medkitsRemaining > 0 && _equippedMedkit != null && _equippedMedkit.healthPerSecond > 0)
            {
                _isRepairingArmorNow = false;
                currentAction.Value = ActionState.Healing;
                _isSeekingCover = false;
                isWeaponDrawn.Value = false;
                _burstsRemaining = 0;
                return;
            }

            // Armor repair needs remaining hits at or below 30% of durability (≤ 6 of 20) and
            // health above 55%. Both branches set Healing, and _isRepairingArmorNow tells them
            // apart.
            if (_equippedArmor != null && _currentArmorHits <= (_equippedArmor.armorDurability * 0.30f) && _armorRepairsRemaining > 0 && _equippedArmorRepair != null && _equippedArmorRepair.armorRepairPerSecond > 0 && health.Value > (_maxHealthBase * 0.55f))
            {
                _isRepairingArmorNow = true;
                currentAction.Value = ActionState.Healing;
                _isSeekingCover = false;
                isWeaponDrawn.Value = false;
                _burstsRemaining = 0;
                return;
            }
        }

        // A throw is possible only between 6.5 and 28 m, with explosives left and the grenade
        // cooldown passed.
        bool canThrow = _explosivesRemaining > 0 && _equippedExplosive != null && Time.time > _nextGrenadeTime && distToTarget > 6.5f && distToTarget < 28f;
        if (canThrow)
        {
            // Pressure means the player was lost from sight less than 6 s ago. Grenadiers always
            // qualify; others qualify under pressure or on a 35% roll, rolled again on every frame
            // the throw is possible.
            bool pressureScenario = !_hasVisualOnPlayer && (Time.time - _lastSeenPlayerTime < 6.0f);
            if (specialistRole.Value == CombatRole.Grenadier_Demo || pressureScenario || Random.value < 0.35f)
            {
                // A 2.2 m ray from head height toward the target must hit nothing on
                // _ignoreRaycastMask, so the throw is not launched into an obstacle right in
                // front.
                if (!Physics.Raycast(transform.position + Vector3.up * 1.6f, (rawTargetPos - transform.position).normalized, 2.2f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
                {
                    _agent.isStopped = true;
                    isWeaponDrawn.Value = false;
                    _burstsRemaining = 0;
                    currentAction.Value = ActionState.Throwing;
                    // The enemy stops and holsters for the throw windup: 0.3 s for Elite, 0.65 s
                    // for every other tier.
                    _throwAnimationTimer = currentTier.Value == EnemyTier.Tier3_Elite ? 0.3f : 0.65f;
                    return;
                }
            }
        }

        UpdateTacticalManeuverState(rawTargetPos, distToTarget);
        CheckObstacleAndParkour(distToTarget);
    }

    /// <summary>
    /// Scans connected clients and skips any without a player object or PlayerCombat, and any
    /// downed or at zero HP. It keeps the strictly closest one inside combatDetectionRadius and
    /// marks it as freshly seen and remembered. If none qualifies, the previous target fields stay
    /// as they were.
    /// </summary>
    private void FindNearestFallbackPlayer()
    {
        if (NetworkManager.Singleton == null)
            return;
        float closestDist = combatDetectionRadius;
        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client == null || client.PlayerObject == null)
                continue;
            PlayerCombat pCombat = client.PlayerObject.GetComponent<PlayerCombat>();
            if (pCombat == null || pCombat.isDowned.Value || pCombat.currentHP.Value <= 0)
                continue;

            float dist = Vector3.Distance(transform.position, client.PlayerObject.transform.position);
            if (dist < closestDist)
            {
                closestDist = dist;
                _targetPlayer = client.PlayerObject.transform;
                _targetPlayerCombat = pCombat;
                _targetPlayerController = client.PlayerObject.GetComponent<PlayerController>();
                _hasMemoryOfPlayer = true;
                _lastKnownPlayerPos = _targetPlayer.position;
                _lastSeenPlayerTime = Time.time;
            }
        }
    }

    /// <summary>
    /// First derives a distance band (optimal, minimum safe, maximum) from the weapon and then the
    /// role. Next come the forced transitions: push, close-range exit from cover, and reload cover.
    /// Then the memory-only behaviours, and finally the per-maneuver branch, which may move
    /// _currentManeuver on for the next frame.
    /// </summary>
    private void UpdateTacticalManeuverState(Vector3 targetPos, float distToTarget)
    {
        CombatRole role = specialistRole.Value;

        // Defaults apply when no weapon is equipped or its category is not listed below.
        float optimalDist = 13f;
        float minSafeDist = 7f;
        float maxDist = 20f;

        if (_equippedWeapon != null)
        {
            switch (_equippedWeapon.category)
            {
                case WeaponCategory.Shotgun:
                    optimalDist = 4.5f;
                    minSafeDist = 2.2f;
                    maxDist = 8.0f;
                    break;
                case WeaponCategory.SMG:
                    optimalDist = 8.5f;
                    minSafeDist = 4.5f;
                    maxDist = 14.0f;
                    break;
                case WeaponCategory.Pistol:
                    optimalDist = 10.0f;
                    minSafeDist = 5.5f;
                    maxDist = 15.0f;
                    break;
                case WeaponCategory.Assault:
                    optimalDist = 13.5f;
                    minSafeDist = 7.5f;
                    maxDist = 21.0f;
                    break;
                case WeaponCategory.LMG:
                    optimalDist = 15.0f;
                    minSafeDist = 9.0f;
                    maxDist = 24.0f;
                    break;
                case WeaponCategory.Marksman:
                case WeaponCategory.Sniper:
                    optimalDist = 26.0f;
                    minSafeDist = 16.0f;
                    maxDist = 36.0f;
                    break;
            }
        }

        // The role overrides the weapon band, so a Breacher always keeps close range (2 to 7.5 m)
        // whatever it carries.
        if (role == CombatRole.Breacher_Rusher)
        {
            optimalDist = 4.2f;
            minSafeDist = 2.0f;
            maxDist = 7.5f;
        }
        else if (role == CombatRole.Marksman_Sniper)
        {
            optimalDist = 26.0f;
            minSafeDist = 15.0f;
            maxDist = 38.0f;
        }

        bool playerIsVulnerable = _targetPlayerCombat != null && (_targetPlayerCombat.isReloading || _targetPlayerCombat.isHealing || _targetPlayerCombat.isDowned.Value);

        // Breachers, and non-Scavenger tiers facing a reloading, healing or downed player, push
        // unless reloading themselves; this is reapplied every frame, overriding other maneuvers.
        if (role == CombatRole.Breacher_Rusher || (playerIsVulnerable && currentTier.Value != EnemyTier.Tier1_Scavenger))
        {
            if (!_isReloading)
                _currentManeuver = TacticalManeuver.AggressivePush;
        }

        // Under 8 m, the static cover maneuvers are dropped for a push (Breacher) or a strafe with
        // a 2.5 s timer.
        if (distToTarget < 8.0f)
        {
            if (_currentManeuver == TacticalManeuver.HideInCover || _currentManeuver == TacticalManeuver.HoldCornerAngle || _currentManeuver == TacticalManeuver.PeekFromCover)
            {
                _currentManeuver = (role == CombatRole.Breacher_Rusher) ? TacticalManeuver.AggressivePush : TacticalManeuver.CombatStrafe;
                _maneuverStateTimer = Time.time + 2.5f;
            }
        }

        // Reloading beyond 6.5 m sends the enemy to cover unless it is already there or on the
        // way; the forced path and early return skip the rest of this frame's logic.
        if (_isReloading && distToTarget > 6.5f && _currentManeuver != TacticalManeuver.HideInCover && _currentManeuver != TacticalManeuver.MoveToCover)
        {
            if (TryFindTacticalCoverAndPeek(out Vector3 hidePos, out Vector3 peekPos, out float leanDir))
            {
                _coverHidePos = hidePos;
                _coverPeekPos = peekPos;
                _coverPeekLeanDir = leanDir;
                _currentManeuver = TacticalManeuver.MoveToCover;
                _maneuverStateTimer = Time.time + 2.0f;
                SetAgentDestinationSafe(_coverHidePos, true);
                return;
            }
        }

        if (!_hasVisualOnPlayer && _hasMemoryOfPlayer)
        {
            float memDurationSeconds = Time.time - _lastSeenPlayerTime;
            // Flankers and ambushers flip flank side every 2 s and head for a flank point at 85%
            // of optimal range (Assault: 13.5 × 0.85 ≈ 11.5 m). They always return here, so while
            // the player is unseen they never reach the maneuver branch.
            if (role == CombatRole.Ghost_Flanker || role == CombatRole.Stalker_Ambusher)
            {
                if (Time.time > _repositionTimer)
                {
                    _repositionTimer = Time.time + 2.0f;
                    _preferredFlankSign = -_preferredFlankSign;
                    _tacticalTargetPos = ComputeFlankPosition(targetPos, optimalDist * 0.85f, _preferredFlankSign);
                    SetCrouchControlled(false, 1.0f);
                    SetAgentDestinationSafe(_tacticalTargetPos, true);
                }
                return;
            }
            else if (role == CombatRole.Marksman_Sniper && memDurationSeconds < 7.0f)
            {
                // A sniper remembered for under 7 s goes back to its peek spot if it has one; a
                // zero peek position means none was set, and the code falls through to the
                // maneuver branch.
                if (_coverPeekPos != Vector3.zero)
                {
                    SetAgentDestinationSafe(_coverPeekPos);
                    SetCrouchControlled(true, 1.5f);
                    _targetLeanAngle = _coverPeekLeanDir * 14f;
                    return;
                }
            }
            else if (memDurationSeconds > 0.9f)
            {
                // After 0.9 s without sight, every 1.5 s the enemy heads for a point near the last
                // known position, rotated 30° toward its flank side. The distance is
                // clamp(minSafeDist × 0.6, 2.5, 6): Assault gives 4.5 m, and a sniper's 9.6 is
                // clamped to 6.
                if (Time.time > _repositionTimer)
                {
                    _repositionTimer = Time.time + 1.5f;
                    Vector3 invPos = (transform.position - targetPos).normalized;
                    Vector3 offsetDir = Quaternion.Euler(0, _preferredFlankSign * 30f, 0) * invPos;
                    Vector3 invAreaSearch = targetPos + offsetDir * Mathf.Clamp(minSafeDist * 0.6f, 2.5f, 6.0f);
                    if (NavMesh.SamplePosition(invAreaSearch, out NavMeshHit invHit, 4f, NavMesh.AllAreas))
                        _tacticalTargetPos = invHit.position;
                    else
                        _tacticalTargetPos = targetPos;

                    SetCrouchControlled(false, 1.0f);
                    SetAgentDestinationSafe(_tacticalTargetPos, true);
                }
                return;
            }
        }

        switch (_currentManeuver)
        {
            case TacticalManeuver.AggressivePush:
                // The push target stands minSafeDist short of the player and wiggles ±2.2 m
                // sideways; the NetworkObjectId % 5 phase keeps a group from swaying in step.
                SetCrouchControlled(false, 0.8f);
                _targetLeanAngle = 0f;
                Vector3 pushingDir = (targetPos - transform.position).normalized;
                Vector3 pushStrafe = Vector3.Cross(Vector3.up, pushingDir);
                float pushWiggle = Mathf.Sin(Time.time * 4.5f + (float)(NetworkObjectId % 5)) * 2.2f;
                Vector3 pushTarget = targetPos - (pushingDir * minSafeDist) + (pushStrafe * pushWiggle);
                if (NavMesh.SamplePosition(pushTarget, out NavMeshHit pHit, 3.5f, NavMesh.AllAreas))
                    SetAgentDestinationSafe(pHit.position);
                else
                    SetAgentDestinationSafe(targetPos);

                // Non-breachers switch to strafing once within minSafeDist + 1.5 m, e.g. 6 m with
                // an SMG.
                if (distToTarget <= (minSafeDist + 1.5f) && role != CombatRole.Breacher_Rusher)
                {
                    _currentManeuver = TacticalManeuver.CombatStrafe;
                    _maneuverStateTimer = Time.time + Random.Range(2.0f, 3.5f);
                }
                break;

            case TacticalManeuver.CombatStrafe:
                // Strafe direction flips every 0.75 to 1.35 s for Elite and every 1.2 to 2.1 s for
                // other tiers.
                if (Time.time >= _nextStrafeSwitchTime)
                {
                    float switchInterval = (currentTier.Value == EnemyTier.Tier3_Elite) ? Random.Range(0.75f, 1.35f) : Random.Range(1.2f, 2.1f);
                    _nextStrafeSwitchTime = Time.time + switchInterval;
                    _strafeSign = -_strafeSign;
                }

                if (currentTier.Value == EnemyTier.Tier3_Elite || role == CombatRole.Riot_Tactician)
                {
                    // Elite and Riot_Tactician enemies also toggle crouch every 1.1 to 2.2 s while
                    // strafing.
                    if (Time.time >= _nextCombatWeaveCrouchTime)
                    {
                        _nextCombatWeaveCrouchTime = Time.time + Random.Range(1.1f, 2.2f);
                        SetCrouchControlled(!_desiredCrouchState, 0.7f);
                    }
                }

                Vector3 dirToTarget = (targetPos - transform.position).normalized;
                Vector3 strafeVector = Vector3.Cross(Vector3.up, dirToTarget).normalized * _strafeSign;
                // The depth step closes 3.2 m beyond maxDist and backs off 3.2 m inside
                // minSafeDist; within the band the movement is purely sideways.
                float depthMove = 0f;
                if (distToTarget > maxDist)
                    depthMove = 3.2f;
                else if (distToTarget < minSafeDist)
                    depthMove = -3.2f;

                float sideMove = (currentTier.Value == EnemyTier.Tier1_Scavenger) ? 1.5f : 3.6f;
                // If the strafe point cannot be sampled within 3.5 m, no new destination is sent
                // this frame.
                if (NavMesh.SamplePosition(transform.position + strafeVector * sideMove + dirToTarget * depthMove, out NavMeshHit sLoc, 3.5f, NavMesh.AllAreas))
                    SetAgentDestinationSafe(sLoc.position);
                _targetLeanAngle = _strafeSign * 6.0f;

                // When the timer expires, roles other than Breacher and Heavy take cover beyond
                // 8.5 m on a 55% roll if cover exists. Otherwise they advance, and resetting
                // _repositionTimer to 0 makes that branch pick a flank point on the next frame.
                if (Time.time >= _maneuverStateTimer && role != CombatRole.Breacher_Rusher && role != CombatRole.Heavy_Suppressor)
                {
                    if (distToTarget > 8.5f && Random.value < 0.55f && TryFindTacticalCoverAndPeek(out Vector3 hRally, out Vector3 pRally, out float lRally))
                    {
                        _coverHidePos = hRally;
                        _coverPeekPos = pRally;
                        _coverPeekLeanDir = lRally;
                        _currentManeuver = TacticalManeuver.MoveToCover;
                        _maneuverStateTimer = Time.time + 2.2f;
                    }
                    else
                    {
                        _currentManeuver = TacticalManeuver.AdvanceOrFlank;
                        _repositionTimer = 0f;
                    }
                }
                break;

            case TacticalManeuver.MoveToCover:
                SetCrouchControlled(false, 0.8f);
                _targetLeanAngle = 0f;
                SetAgentDestinationSafe(_coverHidePos);
                // Arrival within 1.2 m or the 2.2 s timeout both count as reaching cover, so a
                // blocked path cannot trap the enemy here.
                if (Vector3.Distance(transform.position, _coverHidePos) <= 1.2f || Time.time > _maneuverStateTimer)
                {
                    _currentManeuver = TacticalManeuver.HideInCover;
                    // The hide dwell is 1.8 s while reloading, otherwise 0.55 to 1.15 s; Elite
                    // scales it by 0.65, so 1.8 becomes 1.17 s.
                    float hideDwellSec = _isReloading
                        ? 1.8f
                        : Random.Range(0.55f, 1.15f);
                    if (currentTier.Value == EnemyTier.Tier3_Elite)
                        hideDwellSec *= 0.65f;
                    _maneuverStateTimer = Time.time + hideDwellSec;
                }
                break;

            case TacticalManeuver.HideInCover:
                // This branch sets no destination; the PeekFromCover branch sends the agent to the
                // peek spot on the next frame.
                if (_hasVisualOnPlayer && !_isReloading)
                {
                    _currentManeuver = TacticalManeuver.PeekFromCover;
                    _maneuverStateTimer = Time.time + Random.Range(1.8f, 3.0f);
                    return;
                }
                else
                {
                    // The stop holds only until the next SetAgentDestinationSafe call, which
                    // clears isStopped.
                    _agent.isStopped = true;
                    SetCrouchControlled(true, 1.0f);
                    _targetLeanAngle = 0f;
                    if (!_isReloading && Time.time >= _maneuverStateTimer)
                    {
                        // Peeking is used only when the peek spot is within 5.5 m of the hide
                        // spot; otherwise the enemy strafes instead.
                        if (_coverPeekPos != Vector3.zero && Vector3.Distance(_coverHidePos, _coverPeekPos) < 5.5f)
                        {
                            _currentManeuver = TacticalManeuver.PeekFromCover;
                            _maneuverStateTimer = Time.time + Random.Range(2.0f, 3.6f);
                            SetAgentDestinationSafe(_coverPeekPos, true);
                        }
                        else
                        {
                            _currentManeuver = TacticalManeuver.CombatStrafe;
                            _maneuverStateTimer = Time.time + 2.5f;
                        }
                    }
                }
                break;

            case TacticalManeuver.PeekFromCover:
                SetAgentDestinationSafe(_coverPeekPos);
                if (Vector3.Distance(transform.position, _coverPeekPos) <= 0.9f)
                {
                    // Lean and crouch apply only within 0.9 m of the peek spot. Snipers always
                    // crouch, while others crouch on a 40% roll repeated every frame.
                    SetCrouchControlled(role == CombatRole.Marksman_Sniper || Random.value < 0.4f, 1.2f);
                    _targetLeanAngle = _coverPeekLeanDir * 14f;
                }

                if (Time.time >= _maneuverStateTimer || _isReloading)
                {
                    // A reload sends the enemy back to cover only if a hide spot exists; otherwise
                    // it strafes.
                    if (_isReloading && _coverHidePos != Vector3.zero)
                    {
                        _currentManeuver = TacticalManeuver.MoveToCover;
                        _maneuverStateTimer = Time.time + 1.8f;
                        SetAgentDestinationSafe(_coverHidePos, true);
                    }
                    else
                    {
                        _currentManeuver = TacticalManeuver.CombatStrafe;
                        _maneuverStateTimer = Time.time + Random.Range(2.0f, 3.5f);
                    }
                }
                break;

            case TacticalManeuver.HoldCornerAngle:
                // A sniper under 14 m abandons the corner at once and strafes.
                if (role == CombatRole.Marksman_Sniper && distToTarget < 14.0f)
                {
                    _currentManeuver = TacticalManeuver.CombatStrafe;
                    _maneuverStateTimer = Time.time + 2.5f;
                    return;
                }

                if (_coverPeekPos != Vector3.zero)
                {
                    SetAgentDestinationSafe(_coverPeekPos);
                    if (Vector3.Distance(transform.position, _coverPeekPos) <= 0.95f)
                    {
                        SetCrouchControlled(true, 1.5f);
                        _targetLeanAngle = _coverPeekLeanDir * 14f;
                    }
                }

                if (Time.time > _maneuverStateTimer)
                {
                    _currentManeuver = TacticalManeuver.CombatStrafe;
                    _maneuverStateTimer = Time.time + 2.5f;
                }
                break;

            case TacticalManeuver.AdvanceOrFlank:
            case TacticalManeuver.InvestigateLKP:
            default:
                if (Time.time > _repositionTimer)
                {
                    // The reposition interval is random within a 1 s window that starts at 1.3 s
                    // for Elite, 1.8 s for Mercenary and 2.5 s for other tiers.
                    float tierRepA = currentTier.Value == EnemyTier.Tier3_Elite
                        ? 1.3f
                        : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 1.8f : 2.5f);
                    _repositionTimer = Time.time + Random.Range(tierRepA, tierRepA + 1.0f);
                    _tacticalTargetPos = ComputeFlankPosition(targetPos, optimalDist, _preferredFlankSign);
                    SetAgentDestinationSafe(_tacticalTargetPos, true);

                    // When the player is visible within 115% of maxDist (Assault: 21 × 1.15 =
                    // 24.15 m), the enemy moves on to strafing.
                    if (_hasVisualOnPlayer && distToTarget <= maxDist * 1.15f)
                    {
                        _currentManeuver = TacticalManeuver.CombatStrafe;
                        _maneuverStateTimer = Time.time + Random.Range(2.2f, 4.0f);
                    }
                }
                UpdateDynamicCornerLean(targetPos);
                break;
        }
    }

    /// <summary>
    /// Returns a navmesh point for flanking. Close-range fighters try a spot 3 to 5 m in front of
    /// the target and 2 to 4.5 m to the side. Long-range fighters within 16 m try backing off 8 to
    /// 14 m. If either sample fails, or neither rule applies, the general flank rule is used, and
    /// as a last resort the target position itself.
    /// </summary>
    private Vector3 ComputeFlankPosition(Vector3 targetPos, float optimalDist, int flankSign)
    {
        Vector3 dirToTarget = (targetPos - transform.position).normalized;
        float dist = Vector3.Distance(transform.position, targetPos);

        if (specialistRole.Value == CombatRole.Breacher_Rusher || (_equippedWeapon != null && _equippedWeapon.category == WeaponCategory.Shotgun))
        {
            Vector3 strafeDir = Vector3.Cross(Vector3.up, dirToTarget) * flankSign;
            if (NavMesh.SamplePosition(targetPos - dirToTarget * Random.Range(3.0f, 5.0f) + strafeDir * Random.Range(2.0f, 4.5f), out NavMeshHit bHit, 5.0f, NavMesh.AllAreas))
                return bHit.position;
        }
        else if (specialistRole.Value == CombatRole.Marksman_Sniper || (_equippedWeapon != null && (_equippedWeapon.category == WeaponCategory.Sniper || _equippedWeapon.category == WeaponCategory.Marksman)))
        {
            if (dist < 16.0f && NavMesh.SamplePosition(transform.position - dirToTarget * Random.Range(8.0f, 14.0f), out NavMeshHit sHit, 5.0f, NavMesh.AllAreas))
                return sHit.position;
        }

        float angle = (specialistRole.Value == CombatRole.Ghost_Flanker ? Random.Range(65f, 105f) : Random.Range(35f, 75f)) * flankSign;
        // Rotating the target-to-self vector by 35° to 75° (65° to 105° for Ghost_Flanker) on the
        // flankSign side swings the point around the player; the radius is clamped to 6 to 22 m,
        // so a sniper's 26 becomes 22.
        Vector3 flankDir = Quaternion.Euler(0, angle, 0) * (-dirToTarget);
        Vector3 candidate = targetPos + flankDir * Mathf.Clamp(optimalDist, 6.0f, 22.0f);
        if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 6.0f, NavMesh.AllAreas))
            return hit.position;

        return targetPos;
    }

    /// <summary>
    /// Uses cars within 11 m as cover. It returns false with zeroed outputs when no player position
    /// is known or no usable car is found. Once a hide spot is found it always returns true, even
    /// if no peek spot passes the line-of-sight test.
    /// </summary>
    private bool TryFindTacticalCoverAndPeek(out Vector3 hidePos, out Vector3 peekPos, out float leanDir)
    {
        hidePos = Vector3.zero;
        peekPos = Vector3.zero;
        leanDir = 0f;
        Vector3 enemyLKP = _hasVisualOnPlayer && _targetPlayer != null ? _targetPlayer.position : (_hasMemoryOfPlayer ? _lastKnownPlayerPos : Vector3.zero);
        if (enemyLKP == Vector3.zero)
            return false;

        // Results are limited by the size of _sharedOverlapBuffer; any colliders beyond it are not
        // seen.
        int qCount = Physics.OverlapSphereNonAlloc(transform.position, 11.0f, _sharedOverlapBuffer);
        Transform bestCar = null;
        float minCDist = float.MaxValue;

        for (int k = 0; k < qCount; k++)
        {
            Collider col = _sharedOverlapBuffer[k];
            if (col == null)
                continue;
            CarSeats car = col.GetComponentInParent<CarSeats>();
            if (car == null)
                continue;

            float dist = Vector3.Distance(transform.position, car.transform.position);
            // Cars within 5 m of the player or over 10.5 m from the enemy are skipped; of the
            // rest, the nearest wins. Several colliders of the same car just repeat the same
            // check.
            if (Vector3.Distance(enemyLKP, car.transform.position) < 5.0f || dist > 10.5f || dist >= minCDist)
                continue;

            minCDist = dist;
            bestCar = car.transform;
        }

        if (bestCar != null)
        {
            // The hide spot is 2.4 m beyond the car on the side facing away from the player.
            // Because y is zeroed after normalizing, a height difference shortens that offset. If
            // the player is right above the car, forward is used instead.
            Vector3 awayDir = (bestCar.position - enemyLKP).normalized;
            awayDir.y = 0;
            if (awayDir.sqrMagnitude < 0.01f)
                awayDir = Vector3.forward;

            Vector3 lateralDir = Vector3.Cross(Vector3.up, awayDir).normalized;
            if (NavMesh.SamplePosition(bestCar.position + awayDir * 2.4f, out NavMeshHit hHit, 2.5f, NavMesh.AllAreas))
            {
                hidePos = hHit.position;
                int side = _preferredFlankSign;
                // Tries a peek spot 2.3 m to the preferred side and then to the other side. A spot
                // is accepted when a 2.2 m ray from it toward the player's chest height hits
                // nothing on _ignoreRaycastMask.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (NavMesh.SamplePosition(bestCar.position + lateralDir * (side * 2.3f) + awayDir * 0.6f, out NavMeshHit pHit, 2.2f, NavMesh.AllAreas))
                    {
                        Vector3 peekOrigin = pHit.position + Vector3.up * 1.25f;
                        Vector3 peekDir = ((enemyLKP + Vector3.up * 1.2f) - peekOrigin).normalized;
                        if (!Physics.Raycast(peekOrigin, peekDir, 2.2f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
                        {
                            peekPos = pHit.position;
                            leanDir = side * 1.0f;
                            return true;
                        }
                    }
                    side = -side;
                }
                // With both sides rejected, the peek spot is an unsampled point 1.8 m to the
                // preferred side of the hide spot.
                peekPos = hidePos + lateralDir * (_preferredFlankSign * 1.8f);
                leanDir = _preferredFlankSign;
                return true;
            }
        }
        return false;
    }
}
