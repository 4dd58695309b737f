/*
 * Runs one enemy's per-frame behaviour under Netcode. Update throttles distant enemies, decays hit
 * effects, turns the body toward a look target, animates visuals less often at range, and copies
 * position and yaw from the server to clients through network variables. On the server it then
 * drops dead or downed targets, runs a perception scan whose rate depends on distance, advances
 * aim timers and dispatches on currentAction to a state handler. The scan picks the nearest seen
 * player, or else the nearest heard one, and keeps a last-known position with a short grace period
 * and a timed memory. Seated enemies use that state to schedule ExitCar, which finds an exit point
 * and sets up a jump arc.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Collections;

public partial class EnemyAI : NetworkBehaviour
{
    // ---------------- ЛОГИКА И УПРАВЛЕНИЕ ----------------
    private void Update()
    {
        // Bodies that have fallen far below the level skip all work, including network sync.
        if (transform.position.y < -100f) return;
        float distToPlayer = GetDistanceToNearestPlayer();

        if (distToPlayer > 110f && currentAction.Value != ActionState.Combat)
        {
            // Far enemies that are not fighting update one frame in three, and the instance ID
            // offsets which frame that is. For example, with frameCount 100 and ID 2 the sum is
            // 102, which divides by 3, so this enemy updates while ones with other IDs wait.
            if ((Time.frameCount + GetInstanceID()) % 3 != 0) return;
        }

        // Speed comes from displacement since the last processed frame. The Max keeps a zero
        // deltaTime from dividing by zero. For example, 0.05 m in 0.0167 s gives about 3 m/s.
        _currentSpeed = (transform.position - _lastPos).magnitude / Mathf.Max(0.0001f, Time.deltaTime);
        _lastPos = transform.position;

        // These lerps and countdowns ease hit flinch, flash, stretch and weapon recoil back to
        // rest each frame, so one hit gives a short decaying effect.
        _hitFlinchAngle = Mathf.Lerp(_hitFlinchAngle, 0f, Time.deltaTime * 9f);
        _hitFlashTimer = Mathf.Max(0f, _hitFlashTimer - Time.deltaTime);
        _hitStretchTimer = Mathf.Max(0f, _hitStretchTimer - Time.deltaTime);
        _weaponRecoilOffset = Vector3.Lerp(_weaponRecoilOffset, Vector3.zero, Time.deltaTime * 14f);

        // Suppression ends only on the server, once its timer passes.
        if (IsSafeServer() && _isSuppressed && Time.time > _suppressionTimer)
        {
            _isSuppressed = false;
            // Snipers and ambushers that are nearly still (under 0.8 m/s) stay crouched after
            // suppression ends. Every other role stands.
            bool shouldStayCrouched = (specialistRole.Value == CombatRole.Marksman_Sniper || specialistRole.Value == CombatRole.Stalker_Ambusher) && _currentSpeed < 0.8f;
            SetCrouchControlled(shouldStayCrouched, 1.2f);
        }

        Camera localCamera = CachedMainCam;

        if (currentAction.Value != ActionState.Dead)
        {
            // The look target stays unset until a branch below picks one. Vector3.zero is also
            // used as the "no remembered position" sentinel for _lastKnownPlayerPos.
            Vector3 lookTargetPos = Vector3.zero; 
            bool hasLookTarget = false;

            // Clients face their own camera. The server instead uses this priority: a visible
            // target, then the remembered position, then a point 4 m along the agent's velocity,
            // then the camera.
            if (!IsSafeServer() && localCamera != null)
            {
                lookTargetPos = localCamera.transform.position; 
                hasLookTarget = true;
            }
            else if (IsSafeServer()) 
            {
                if (_hasVisualOnPlayer && _targetPlayer != null) { lookTargetPos = _targetPlayer.position; hasLookTarget = true; }
                else if (_hasMemoryOfPlayer && _lastKnownPlayerPos != Vector3.zero) { lookTargetPos = _lastKnownPlayerPos; hasLookTarget = true; }
                else if (_agent != null && _agent.isOnNavMesh && _agent.velocity.sqrMagnitude > 0.2f) 
                {
                    lookTargetPos = transform.position + _agent.velocity.normalized * 4f; 
                    hasLookTarget = true;
                }
                else if (localCamera != null) 
                { 
                    lookTargetPos = localCamera.transform.position; 
                    hasLookTarget = true; 
                }
            }
            
            if (hasLookTarget)
            {
                Vector3 directionToLook = lookTargetPos - transform.position;
                // Flattening to the horizontal plane means the enemy only yaws. The 0.04 squared
                // threshold (0.2 m) avoids LookRotation on a near-zero vector when the target is
                // almost on top of it.
                directionToLook.y = 0;
                if (directionToLook.sqrMagnitude > 0.04f) 
                {
                    Quaternion lookRotation = Quaternion.LookRotation(directionToLook);
                    transform.rotation = Quaternion.Slerp(transform.rotation, lookRotation, Time.deltaTime * 12f);
                }
            }
        }

        // Visual animation is thinned by distance. Dead bodies and enemies within 45 m animate
        // every frame. Those within 90 m animate every other frame, staggered by instance ID.
        // Beyond 90 m they do not animate at all.
        if (visualsTransform != null && spriteRenderer != null)
        {
            if (currentAction.Value == ActionState.Dead) 
            {
                AnimateVisualsAndCollider(); 
            }
            else if (distToPlayer <= 45f) 
            {
                AnimateVisualsAndCollider();
            }
            else if (distToPlayer <= 90f && (Time.frameCount + GetInstanceID()) % 2 == 0)
            {
                AnimateVisualsAndCollider();
            }
        }

        if (weaponSpriteRenderer != null)
        {
            // The weapon shows while healing or drawn. A seated, non-peaceful enemy that holds a
            // weapon index also shows it. A looted corpse never shows it.
            bool shouldShowWeapon = !isCorpseLooted.Value && (currentAction.Value == ActionState.Healing || isWeaponDrawn.Value || 
                                  (currentAction.Value == ActionState.Seated && weaponIndex.Value != -1 && archetype.Value != AIState.Peaceful)); 
            weaponSpriteRenderer.enabled = shouldShowWeapon;
        }

        // Only clients poll for the loot key, because the input is read from the local player.
        if (!IsSafeServer() && currentAction.Value == ActionState.Dead) CheckLocalLooting();

        if (IsSafeServer())
        {
            // The server writes the network variables only past small thresholds: 0.0004 squared
            // is 2 cm, and the angle threshold is half a degree. Tiny jitter therefore does not
            // rewrite them every frame.
            if ((transform.position - netPosition.Value).sqrMagnitude > 0.0004f) netPosition.Value = transform.position;
            if (Mathf.Abs(Mathf.DeltaAngle(netRotationY.Value, transform.eulerAngles.y)) > 0.5f) netRotationY.Value = transform.eulerAngles.y;
        }
        else
        {
            // Clients snap when more than 3 m off, for example after a teleport. Otherwise they
            // smooth toward the server value at rate 15 per second.
            if (Vector3.Distance(transform.position, netPosition.Value) > 3f) transform.position = netPosition.Value;
            else transform.position = Vector3.Lerp(transform.position, netPosition.Value, Time.deltaTime * 15f);
            
            transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(0f, netRotationY.Value, 0f), Time.deltaTime * 15f);

            if (currentAction.Value != ActionState.Dead)
            {
                // Sprite flipping follows the networked facing flag on clients while the enemy is
                // alive.
                if (spriteRenderer != null) spriteRenderer.flipX = isFacingLeft.Value;
                if (weaponSpriteRenderer != null) weaponSpriteRenderer.flipX = isFacingLeft.Value;
            }
        }

        // Everything below is server-only decision logic for living enemies.
        if (!IsSafeServer() || currentAction.Value == ActionState.Dead) return;

        if (_targetPlayerCombat != null) 
        { 
            // A dead or downed target clears all tracking and pending fire. A fighting enemy also
            // falls back to Traversing, so it does not keep shooting at nothing.
            if (_targetPlayerCombat.currentHP.Value <= 0f || _targetPlayerCombat.isDowned.Value) 
            { 
                _targetPlayer = null; 
                _targetPlayerCombat = null; 
                _targetPlayerController = null; 
                _hasVisualOnPlayer = false; 
                _hasMemoryOfPlayer = false; 
                _burstsRemaining = 0; 
                _suppressiveFireEndTime = 0f;

                if (currentAction.Value == ActionState.Combat)
                {
                    currentAction.Value = ActionState.Traversing;
                }
            } 
        }

        if (Time.time >= _nextTargetSearchTime) 
        { 
            // The scan interval is 0.12 s within 45 m, 0.35 s within 90 m and 1 s beyond.
            // UpdateSensoryAndMemory's velocity estimate and grace decrement use the 0.12 s
            // figure.
            float scanInterval = 0.12f; 
            if (distToPlayer > 90f) scanInterval = 1.0f; 
            else if (distToPlayer > 45f) scanInterval = 0.35f; 
            
            _nextTargetSearchTime = Time.time + scanInterval; 
            UpdateSensoryAndMemory(); 
        }

        // Aim timers run every server frame so reaction and focus build smoothly between scans.
        UpdateAimReactionTimers();

        if (currentAction.Value == ActionState.Seated)
        {
            // EvaluateSeatedCarBehavior runs every frame while seated, because its provoke timer
            // accumulates Time.deltaTime.
            EvaluateSeatedCarBehavior();

            if (Time.time > _nextCarChatterTime && _carAmbushStyle == CarAmbushStyle.StandardWatch)
            {
                // Chatter repeats at random 12 to 28 s gaps, only for the StandardWatch ambush
                // style.
                _nextCarChatterTime = Time.time + UnityEngine.Random.Range(12f, 28f);
                if (carChatterSounds != null && carChatterSounds.Length > 0) PlayEnemySound(carChatterSounds[UnityEngine.Random.Range(0, carChatterSounds.Length)], "Move");
            }
        }

        // Peaceful enemies moving faster than 1.5 m/s play a panic sound at most once every 4 to
        // 10 s.
        if (archetype.Value == AIState.Peaceful && _currentSpeed > 1.5f && Time.time > _nextCivilianPanicTime)
        {
            _nextCivilianPanicTime = Time.time + UnityEngine.Random.Range(4.0f, 10.0f);
            if (civilianPanicSounds != null && civilianPanicSounds.Length > 0) PlayEnemySound(civilianPanicSounds[UnityEngine.Random.Range(0, civilianPanicSounds.Length)], "Move");
        }

        // Exactly one state handler runs per frame, chosen by currentAction. Seated and other
        // states have no handler in this chain.
        if (currentAction.Value == ActionState.Combat) { HandleCombatMovement(); }
        else if (currentAction.Value == ActionState.Traversing) { HandleTraversal(); }
        else if (currentAction.Value == ActionState.Throwing) { HandleThrowing(); }
        else if (currentAction.Value == ActionState.Healing) { HandleHealing(); }
        else if (currentAction.Value == ActionState.Exiting) { HandleExiting(); }
    }

    private void UpdateSensoryAndMemory()
    {
        // Without a NetworkManager there is no client list to scan.
        if (NetworkManager.Singleton == null) return;
        
        if (_targetPlayerCombat != null) 
        { 
            // This repeats Update's dead-target reset, but without changing currentAction, so a
            // scan never alters the state by itself.
            if (_targetPlayerCombat.currentHP.Value <= 0f || _targetPlayerCombat.isDowned.Value) 
            { 
                _targetPlayer = null; 
                _targetPlayerCombat = null; 
                _targetPlayerController = null; 
                _hasVisualOnPlayer = false; 
                _hasMemoryOfPlayer = false;
                _burstsRemaining = 0;
                _suppressiveFireEndTime = 0f;
            } 
        }

        // Combat widens or narrows the scan to combatDetectionRadius. Otherwise detectionRadius
        // applies.
        float scanRadius = (currentAction.Value == ActionState.Combat) ? combatDetectionRadius : detectionRadius;
        
        Transform bestVisualTarget = null;
        // Starting the best distances at the scan radius means only a player strictly closer than
        // it can be chosen.
        float closestVisualDist = scanRadius;
        
        Transform bestAudioTarget = null;
        float closestAudioDist = scanRadius;

        foreach (var client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client == null || client.PlayerObject == null) continue;
            var pc = client.PlayerObject.GetComponent<PlayerCombat>();
            // Downed or dead players are ignored entirely, so they can neither be seen nor heard.
            if (pc == null || pc.isDowned.Value || pc.currentHP.Value <= 0f) continue;

            Transform playerTrans = client.PlayerObject.transform;
            float pDist = Vector3.Distance(transform.position, playerTrans.position);
            if (pDist > scanRadius) continue;

            // Sight takes precedence. A player who is seen is never tested for sound, so audio
            // only ranks players who are not visible.
            if (CanVisuallySeePlayer(playerTrans, pc, pDist))
            {
                if (pDist < closestVisualDist)
                {
                    closestVisualDist = pDist;
                    bestVisualTarget = playerTrans;
                }
            }
            else if (CanHearPlayerActivity(playerTrans, pc, pDist))
            {
                if (pDist < closestAudioDist)
                {
                    closestAudioDist = pDist;
                    bestAudioTarget = playerTrans;
                }
            }
        }

        if (bestVisualTarget != null)
        {
            bool wasVisible = _hasVisualOnPlayer;
            Vector3 oldMemoryPos = _lastKnownPlayerPos;

            _targetPlayer = bestVisualTarget;
            _targetPlayerCombat = _targetPlayer.GetComponent<PlayerCombat>();
            _targetPlayerController = _targetPlayer.GetComponent<PlayerController>();
            
            Vector3 currentPos = _targetPlayer.position;
            if (_prevTrackedPlayerPos != Vector3.zero)
            {
                // Velocity is estimated as the change in position over 0.12 s. For example, 0.6 m
                // between scans gives 5 m/s. The zero check skips the first sighting, when no
                // previous position exists.
                _lastKnownPlayerVelocity = (currentPos - _prevTrackedPlayerPos) / 0.12f;
            }
            _prevTrackedPlayerPos = currentPos;

            // When a far target (over 9 m) reappears more than 4.5 m from where it was remembered,
            // the enemy must react again. The reaction timer goes negative by 0.1, 0.18 or 0.28 s
            // depending on tier, and aim focus restarts at 0.15.
            if (!wasVisible && _hasMemoryOfPlayer && closestVisualDist > 9.0f && Vector3.Distance(currentPos, oldMemoryPos) > 4.5f)
            {
                float baseDelay = currentTier.Value == EnemyTier.Tier3_Elite ? 0.1f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.18f : 0.28f);
                _visualReactionTimer = -baseDelay; 
                _aimFocusProgress = 0.15f;
                _shotsFiredSinceSight = 0;
            }

            _hasVisualOnPlayer = true; 
            // The grace of 0.45 s is spent in 0.12 steps per scan: 0.45, then 0.33, 0.21, 0.09,
            // then -0.03. Tracking therefore survives four unseen scans, and visual is lost on the
            // fifth.
            _losGraceTimer = 0.45f; 
            _hasMemoryOfPlayer = true; 
            _lastKnownPlayerPos = currentPos; 
            _lastSeenPlayerTime = Time.time;
            
            // Only fighting enemies alert allies within 22 m of the sighting.
            if (currentAction.Value == ActionState.Combat) AlertNearbyAllies(currentPos, 22.0f);
        }
        else
        {
            if (_losGraceTimer > 0f && _targetPlayer != null) 
            { 
                _losGraceTimer -= 0.12f; 
                // During grace the real player position is still followed, which lets the enemy
                // track briefly around cover.
                _lastKnownPlayerPos = _targetPlayer.position;
            }
            else if (_hasVisualOnPlayer) 
            { 
                _hasVisualOnPlayer = false; 
                _burstsRemaining = 0;
                Vector3 flatVel = new Vector3(_lastKnownPlayerVelocity.x, 0, _lastKnownPlayerVelocity.z);
                // On losing sight, the remembered point is pushed 1.4 m along the flat velocity.
                // This applies only when the squared speed lies between 0.5 and 64, that is, about
                // 0.71 to 8 m/s.
                if (flatVel.sqrMagnitude > 0.5f && flatVel.sqrMagnitude < 64f) _lastKnownPlayerPos += flatVel.normalized * 1.4f;

                // Some roles keep firing at the last spot after losing sight: heavies for 2.6 s,
                // elites and riot tacticians for 1.4 s.
                if (specialistRole.Value == CombatRole.Heavy_Suppressor) _suppressiveFireEndTime = Time.time + 2.6f;
                else if (currentTier.Value == EnemyTier.Tier3_Elite || specialistRole.Value == CombatRole.Riot_Tactician) _suppressiveFireEndTime = Time.time + 1.4f;
            }

            if (bestAudioTarget != null)
            {
                // A heard player replaces the current target, even during the grace period. The
                // remembered point is scattered within 1.2 m so the enemy searches near the noise
                // rather than exactly at it.
                _targetPlayer = bestAudioTarget;
                _targetPlayerCombat = _targetPlayer.GetComponent<PlayerCombat>();
                _targetPlayerController = _targetPlayer.GetComponent<PlayerController>();
                _hasMemoryOfPlayer = true; 
                Vector2 noise = UnityEngine.Random.insideUnitCircle * 1.2f;
                _lastKnownPlayerPos = bestAudioTarget.position + new Vector3(noise.x, 0, noise.y);
                _lastSeenPlayerTime = Time.time;
            }
            else if (_hasMemoryOfPlayer && Time.time - _lastSeenPlayerTime > _memoryDuration) 
            {
                _hasMemoryOfPlayer = false;
            }
        }
    }

    private bool CanVisuallySeePlayer(Transform playerTrans, PlayerCombat pc, float dist)
    {
        // In close combat (8.5 m or less), two rays to chest and head height decide visibility
        // before any radius, stealth or field-of-view rules apply.
        if (currentAction.Value == ActionState.Combat && dist <= 8.5f)
        {
            Vector3 enemyEyes = transform.position + Vector3.up * 1.25f;
            if (RaycastHitsPlayer(enemyEyes, playerTrans.position + Vector3.up * 1.1f, dist + 1f)) return true;
            if (RaycastHitsPlayer(enemyEyes, playerTrans.position + Vector3.up * 1.55f, dist + 1f)) return true;
        }

        PlayerController pctrl = playerTrans.GetComponent<PlayerController>();
        bool isStealthCrouchedOrSliding = pctrl != null && (pctrl.isCrouching || pctrl.isSliding);
        bool hasTacticalLightOn = pc != null && pc.isTacticalLightOn.Value;
        
        float effectiveDetection = (currentAction.Value == ActionState.Combat) ? combatDetectionRadius : detectionRadius;
        // Crouching or sliding without a light shrinks the radius to 78%, but only against seated
        // enemies. A tactical light multiplies the radius by 1.25 in every state. For example, a
        // radius of 40 becomes 31.2 or 50.
        if (isStealthCrouchedOrSliding && !hasTacticalLightOn && currentAction.Value == ActionState.Seated) effectiveDetection *= 0.78f; 
        if (hasTacticalLightOn) effectiveDetection *= 1.25f; 

        if (dist > effectiveDetection) return false;

        // The field-of-view test applies only to seated enemies farther than 6.5 m. They face
        // their remembered point, or world back (-Z) if they remember nothing. Vector3.Angle
        // ranges from 0 to 180, so 95 and 120 are half-angles of the cone.
        if (dist > 6.5f && currentAction.Value == ActionState.Seated)
        {
            Vector3 enemyFacingDir = _hasMemoryOfPlayer && _lastKnownPlayerPos != Vector3.zero ? (_lastKnownPlayerPos - transform.position).normalized : -Vector3.forward;
            Vector3 dirToPlayer = (playerTrans.position - transform.position).normalized;
            enemyFacingDir.y = 0; dirToPlayer.y = 0;
            float fov = hasTacticalLightOn ? 120f : 95f;
            if (enemyFacingDir.sqrMagnitude > 0.01f && Vector3.Angle(enemyFacingDir, dirToPlayer) > fov) return false;
        }

        Vector3 eyePos = transform.position + Vector3.up * 1.25f;
        // Ray targets drop when the player crouches or slides: the hip from 1.15 to 0.75 and the
        // head from 1.6 to 1.05. A low player therefore needs a clearer line of sight.
        Vector3 targetHip = playerTrans.position + Vector3.up * (isStealthCrouchedOrSliding ? 0.75f : 1.15f);
        Vector3 targetHead = playerTrans.position + Vector3.up * (isStealthCrouchedOrSliding ? 1.05f : 1.6f);

        if (RaycastHitsPlayer(eyePos, targetHip, dist + 1f)) return true;
        if (RaycastHitsPlayer(eyePos, targetHead, dist + 1f)) return true;
        return false;
    }

    private bool RaycastHitsPlayer(Vector3 start, Vector3 end, float maxDist)
    {
        Vector3 dir = (end - start);
        float dist = dir.magnitude;
        // Points under 5 cm apart count as a hit, which avoids normalizing a zero vector.
        if (dist < 0.05f) return true;
        dir /= dist;

        // The ray reaches 0.5 m past the target but never beyond maxDist, and trigger colliders
        // are ignored. A first hit on anything under a PlayerCombat counts as seeing the player.
        if (Physics.Raycast(start, dir, out RaycastHit hit, Mathf.Min(dist + 0.5f, maxDist), _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerCombat>() != null) return true;
            // A car collider within 2.4 m does not block sight. A second ray starts 0.9 m past
            // that hit and continues toward the player.
            if (hit.distance < 2.4f && hit.collider.GetComponentInParent<CarSeats>() != null)
            {
                if (Physics.Raycast(hit.point + dir * 0.9f, dir, out RaycastHit hit2, maxDist, _ignoreRaycastMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit2.collider.GetComponentInParent<PlayerCombat>() != null) return true;
                }
            }
        }
        return false;
    }

    private bool CanHearPlayerActivity(Transform playerTrans, PlayerCombat pc, float dist)
    {
        // The hearing ranges are: sprinting 22 m, sliding 18 m, walking upright 10 m, reloading or
        // healing 18 m. A crouched, walking player makes no sound.
        PlayerController pCtrl = playerTrans.GetComponent<PlayerController>();
        if (pCtrl != null)
        {
            if (pCtrl.isSprinting && dist <= 22f) return true;
            if (pCtrl.isSliding && dist <= 18f) return true;
            if (pCtrl.IsMoving() && !pCtrl.isCrouching && dist <= 10f) return true;
        }

        if (pc != null)
        {
            if (pc.isReloading || pc.isHealing) if (dist <= 18f) return true;
        }
        return false;
    }

    private void UpdateAimReactionTimers()
    {
        if (_hasVisualOnPlayer)
        {
            // Within 10 m the reaction timer runs 2.5 times faster, so close enemies respond
            // sooner.
            float scale = (_targetPlayer != null && Vector3.Distance(transform.position, _targetPlayer.position) < 10.0f) ? 2.5f : 1.0f;
            _visualReactionTimer += Time.deltaTime * scale;

            // Focus grows only after the reaction time is met. It grows by 0.95, 0.65 or 0.40 per
            // second by tier. For example, an elite goes from 0.15 to 1 in about 0.9 s, and the
            // lowest tier needs about 2.1 s.
            if (_visualReactionTimer >= _requiredReactionTime)
            {
                float growthSpeed = currentTier.Value == EnemyTier.Tier3_Elite ? 0.95f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.65f : 0.40f);
                _aimFocusProgress = Mathf.Clamp01(_aimFocusProgress + Time.deltaTime * growthSpeed);
            }
        }
        else
        {
            // Without sight, the reaction timer decays at 0.9 per second and focus at 0.6. The
            // shot count resets once the timer is nearly zero.
            _visualReactionTimer = Mathf.MoveTowards(_visualReactionTimer, 0f, Time.deltaTime * 0.9f);
            _aimFocusProgress = Mathf.MoveTowards(_aimFocusProgress, 0f, Time.deltaTime * 0.6f);
            if (_visualReactionTimer <= 0.05f) _shotsFiredSinceSight = 0;
        }
    }

    private void CheckLocalLooting()
    {
        // The local flag blocks a second loot before the networked isCorpseLooted value arrives
        // from the server.
        if (_moneyLootedLocal || isCorpseLooted.Value) return;
        
        if (Input.GetKeyDown(KeyCode.F) || PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Interact))
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClient != null && NetworkManager.Singleton.LocalClient.PlayerObject != null)
            {
                Transform pTrans = NetworkManager.Singleton.LocalClient.PlayerObject.transform;
                // The loot needs the local player within 3.5 m. Random.Range with ints excludes
                // the maximum, so the money is 25 to 219.
                if (Vector3.Distance(transform.position, pTrans.position) <= 3.5f)
                {
                    _moneyLootedLocal = true;
                    int lootedMoney = UnityEngine.Random.Range(25, 220);
                    if (EconomyManager.Instance != null) EconomyManager.Instance.AddMoneyLocal(lootedMoney);
                    var tInv = pTrans.GetComponent<TacticalInventoryUI>();
                    if (tInv != null) tInv.Notify($"FOUND ${lootedMoney}");
                    LootCorpseServerRpc();
                }
            }
        }
    }

    private void EvaluateSeatedCarBehavior()
    {
        if (currentAction.Value != ActionState.Seated || archetype.Value == AIState.Peaceful) return;
        
        // A positive _delayedCarExitTimer is the scheduled exit time, and -1 means none is
        // pending. While an exit is pending, no further triggers are evaluated.
        if (_delayedCarExitTimer > 0f)
        {
            if (Time.time >= _delayedCarExitTimer) { _delayedCarExitTimer = -1f; ExitCar(); }
            return;
        }
        
        if (_targetPlayer == null) return;

        float dist = Vector3.Distance(transform.position, _targetPlayer.position);
        // No ambush style reacts to a target outside detectionRadius.
        if (dist > detectionRadius) return;

        switch (_carAmbushStyle)
        {
            case CarAmbushStyle.SneakyBackstabber:
                // "Passed" is judged on the world Z axis: the player is more than 2.8 m beyond the
                // enemy in Z and within 25 m. Facing away means the player's forward vector points
                // away from the enemy (dot below -0.2) within 16 m.
                bool playerPassedThem = _targetPlayer.position.z > transform.position.z + 2.8f && dist < 25f;
                Vector3 dirFromPlayerBack = (transform.position - _targetPlayer.position).normalized;
                bool playerMovingAway = dist < 16f && Vector3.Dot(_targetPlayer.forward, dirFromPlayerBack) < -0.2f;
                if (playerPassedThem || playerMovingAway || dist < 5.5f) { _delayedCarExitTimer = Time.time + UnityEngine.Random.Range(0.1f, 0.4f); return; }
                break;

            case CarAmbushStyle.CloseTrap:
                // Kamikazes and breachers spring the trap from 14 m, others from 11 m. Either way
                // the enemy needs sight of the player, or the player within 7.5 m.
                float trapDist = (archetype.Value == AIState.Kamikaze || specialistRole.Value == CombatRole.Breacher_Rusher) ? 14f : 11f;
                if (dist <= trapDist) { if (_hasVisualOnPlayer || dist <= 7.5f) { _delayedCarExitTimer = Time.time + UnityEngine.Random.Range(0.05f, 0.25f); return; } }
                break;

            case CarAmbushStyle.Opportunist:
                // Opportunists leave when the target is reloading, healing or downed within 30 m,
                // or is visible within 18 m.
                if ((_targetPlayerCombat != null && (_targetPlayerCombat.isReloading || _targetPlayerCombat.isHealing || _targetPlayerCombat.isDowned.Value) && dist < 30f) || (_hasVisualOnPlayer && dist < 18f)) 
                { _delayedCarExitTimer = Time.time + UnityEngine.Random.Range(0.05f, 0.35f); return; }
                break;

            case CarAmbushStyle.StandardWatch:
            default:
                // Continuous sight within 36 m fills a provoke timer to 0.15, 0.35 or 0.75 s by
                // tier. Memory within 18 m triggers an exit at once. Otherwise the timer drains at
                // half speed.
                float provokeThreshold = (currentTier.Value == EnemyTier.Tier3_Elite) ? 0.15f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.35f : 0.75f);
                
                if (_hasVisualOnPlayer && dist < 36f)
                {
                    _currentProvokeTimer += Time.deltaTime;
                    if (_currentProvokeTimer >= provokeThreshold) { _delayedCarExitTimer = Time.time + UnityEngine.Random.Range(0.05f, 0.45f); return; }
                }
                else if (_hasMemoryOfPlayer && dist < 18f) { _delayedCarExitTimer = Time.time + UnityEngine.Random.Range(0.15f, 0.65f); return; }
                else { _currentProvokeTimer = Mathf.Max(0f, _currentProvokeTimer - Time.deltaTime * 0.5f); }
                break;
        }
    }

    private void ExitCar()
    {
        // The state changes before the search, so a repeated call cannot start a second exit.
        if (currentAction.Value != ActionState.Seated) return;
        currentAction.Value = ActionState.Exiting;

        // Nearby colliders are gathered into the shared buffer, so at most the buffer's length are
        // seen. Their CarSeats are deduplicated and sorted nearest first.
        int count = Physics.OverlapSphereNonAlloc(transform.position, 12f, _sharedOverlapBuffer);
        System.Collections.Generic.List<CarSeats> allCarSeats = new System.Collections.Generic.List<CarSeats>();
        for (int i = 0; i < count; i++)
        {
            var col = _sharedOverlapBuffer[i];
            if (col == null) continue;
            var cs = col.GetComponentInParent<CarSeats>();
            if (cs != null && !allCarSeats.Contains(cs)) allCarSeats.Add(cs);
        }
        allCarSeats.Sort((a, b) => Vector3.Distance(transform.position, a.transform.position).CompareTo(Vector3.Distance(transform.position, b.transform.position)));

        Vector3 targetExitPos = Vector3.zero;
        bool foundValidExit = false;

        foreach (var cs in allCarSeats)
        {
            LootContainer attachedLootTarget = cs.GetComponent<LootContainer>();
            // Each car visited before an exit is found, including the one that supplies it,
            // becomes a searchable container.
            if (attachedLootTarget != null) { attachedLootTarget.isSearchable.Value = true; attachedLootTarget.containerName = "ABANDONED CAR"; }

            int foundSeatIndex;
            Vector3 dynamicExit = cs.GetValidFreeExitPosition(transform.position, out foundSeatIndex);
            
            // A car's exit point is used only if it is not the zero sentinel, lies within 2.5 m of
            // the NavMesh, and the car reports it clear.
            if (dynamicExit != Vector3.zero && NavMesh.SamplePosition(dynamicExit, out NavMeshHit dynamicHit, 2.5f, NavMesh.AllAreas))
            {
                if (cs.IsExitPointClear(dynamicHit.position))
                {
                    targetExitPos = dynamicHit.position;
                    foundValidExit = true;
                    break;
                }
            }
        }

        if (!foundValidExit)
        {
            // If no car gives an exit, a ring search follows. It tries radii 2.5, 3.8, 5.1 and 6.4
            // m at 8 angles 45° apart, up to 32 samples, and rejects any point within 0.65 m of a
            // car collider.
            for (float range = 2.5f; range <= 6.5f && !foundValidExit; range += 1.3f)
            {
                for (int angle = 0; angle < 360; angle += 45)
                {
                    Vector3 checkPos = Quaternion.Euler(0, angle, 0) * Vector3.forward * range;
                    if (NavMesh.SamplePosition(transform.position + checkPos, out NavMeshHit vHit, 2.5f, NavMesh.AllAreas))
                    {
                        Collider[] spatialScan = Physics.OverlapSphere(vHit.position, 0.65f, _ignoreRaycastMask);
                        bool isObstructed = false;
                        foreach (Collider c in spatialScan) { if (c.GetComponentInParent<CarSeats>() != null) { isObstructed = true; break; } }
                        if (!isObstructed)
                        {
                            targetExitPos = vHit.position;
                            foundValidExit = true;
                            break;
                        }
                    }
                }
            }
        }

        if (!foundValidExit)
        {
            // The last resort is 2.5 m to the enemy's right, snapped to NavMesh within 5 m when
            // possible and otherwise used as it is.
            targetExitPos = transform.position + transform.right * 2.5f;
            if (NavMesh.SamplePosition(targetExitPos, out NavMeshHit qHit, 5f, NavMesh.AllAreas)) targetExitPos = qHit.position;
        }

        // The exit is a kinematic jump arc. Its peak is 1.8 m above the higher end, over the
        // midpoint. For example, a start at y 0.5 and an end at y 0 give a peak at y 2.3. The
        // agent stays disabled during the arc, which the Exiting state handles.
        _rb.isKinematic = true;
        _traversalStart = transform.position;
        _traversalEnd = targetExitPos;
        _traversalProgress = 0f;

        float baseHeight = Mathf.Max(_traversalStart.y, _traversalEnd.y) + 1.8f;
        Vector3 arcCenter = (_traversalStart + _traversalEnd) * 0.5f;
        _traversalMidPoint = new Vector3(arcCenter.x, baseHeight, arcCenter.z);

        _agent.enabled = false;
        if (_col != null) _col.isTrigger = false;

        PlayEnemyJumpRpc();
    }

    /// <summary>
    /// Netcode runs this on every peer, playing vaultSound through PlayEnemySound with the "Move"
    /// argument.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayEnemySoundRpc() { PlayEnemySound(vaultSound, "Move"); }
}
