/*
 * Runs the bot's combat behaviour each frame: it leans around corners, decides when and how to
 * fire, reloads, and handles healing, cover, flanking, parkour and grenade throws.
 * HandleWeaponAndFiringLogic gates firing on ammo, range, reaction time or suppressive memory, and
 * a clear line of fire. HandleFirePattern then paces shots by auto, burst or single pattern
 * through _lastFireTime, _burstFireTimer and _attackCooldown. ExecuteShot builds spread-randomised
 * directions and sends them to the server, which relays them to every peer to spawn bullets.
 * Healing, throwing and cover search share the target fields and switch currentAction back to
 * Combat when they finish or abort.
 */
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Collections;

public partial class EnemyAI : NetworkBehaviour
{
    /// <summary>
    /// Picks a lean angle toward the open side of the obstacle in front. The angle is only chosen
    /// here and written to _targetLeanAngle.
    /// </summary>
    void UpdateDynamicCornerLean(Vector3 targetPos)
    {
        // Leaning is only allowed while nearly stationary; moving faster than 0.6 always
        // straightens up.
        if (_currentSpeed > 0.6f) { _targetLeanAngle = 0f; return; }
        Vector3 eyePos = transform.position + Vector3.up * 1.2f;
        Vector3 dir = (targetPos - transform.position).normalized;
        // If the target is almost directly above or below, the method returns early and the
        // previous lean angle is kept.
        dir.y = 0f; if (dir.sqrMagnitude < 0.01f) return;

        // Cross(up, dir) points to the bot's right. For dir = (0,0,1) it gives (1,0,0).
        Vector3 worldRight = Vector3.Cross(Vector3.up, dir).normalized;
        // A hit within 2 m at eye height means something blocks the view forward, which is the
        // only case where a lean is considered.
        bool frontBlocked = Physics.Raycast(eyePos, dir, 2.0f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore);

        if (frontBlocked)
        {
            // Each side probe starts 0.65 m sideways and is slightly longer (2.6 m) than the front
            // probe, so it must clear the whole obstacle depth.
            bool freeRight = !Physics.Raycast(eyePos + (worldRight * 0.65f), dir, 2.6f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore);
            bool freeLeft = !Physics.Raycast(eyePos - (worldRight * 0.65f), dir, 2.6f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore);
            // Right is preferred when both sides are free (+13). If neither side is free, the bot
            // stays upright.
            if (freeRight) _targetLeanAngle = 13f; else if (freeLeft) _targetLeanAngle = -13f; else _targetLeanAngle = 0f;
        }
        else _targetLeanAngle = 0f;
    }

    /// <summary>
    /// Called per frame with the current target. It returns without firing when any gate fails, and
    /// clears a pending burst in most of those cases so a later burst starts fresh.
    /// </summary>
    void HandleWeaponAndFiringLogic(Vector3 targetPos, float distToTarget)
    {
        if (_equippedWeapon == null) return;
        // A dead or downed target stops fire immediately.
        if (_targetPlayerCombat != null && (_targetPlayerCombat.currentHP.Value <= 0 || _targetPlayerCombat.isDowned.Value)) { _burstsRemaining = 0; return; }

        if (_isReloading)
        {
            _burstsRemaining = 0; _reloadTimer -= Time.deltaTime;
            // When the countdown expires, the magazine refills to full capacity and the reload-in
            // sound of the equipped or default magazine plays.
            if (_reloadTimer <= 0) { _isReloading = false; _currentMagAmmo = GetActiveMaxMagazineCapacity(); var activeMag = _equippedMagazine != null ? _equippedMagazine : _equippedWeapon.defaultMagazine as MagazineData; if (activeMag != null && activeMag.reloadInSound != null) PlayEnemySound(activeMag.reloadInSound, "Weapon"); }
            return;
        }
        // An empty magazine starts a reload instead of firing. The reload timer is ticked on the
        // following frames.
        if (_currentMagAmmo <= 0) { StartBotReload(); return; }
        if (distToTarget > _equippedWeapon.range) { _burstsRemaining = 0; return; }

        // Direct fire needs continuous sight for at least _requiredReactionTime.
        bool hasReactedFully = _hasVisualOnPlayer && _visualReactionTimer >= _requiredReactionTime;
        // Suppressive fire is blind fire at remembered positions, allowed only until
        // _suppressiveFireEndTime.
        bool firingSuppressively = !_hasVisualOnPlayer && _hasMemoryOfPlayer && Time.time < _suppressiveFireEndTime;
        if (!hasReactedFully && !firingSuppressively) return;

        // The aim drops to 0.75 m above the target's origin while it crouches or slides, and sits
        // at 1.15 m otherwise.
        float targetHeightOffset = (_targetPlayerController != null && (_targetPlayerController.isCrouching || _targetPlayerController.isSliding)) ? 0.75f : 1.15f;
        // Without sight, the aim goes 1.1 m above the last known position.
        Vector3 aimPoint = (_hasVisualOnPlayer && _targetPlayer != null) ? (_targetPlayer.position + Vector3.up * targetHeightOffset) : (_lastKnownPlayerPos + Vector3.up * 1.1f);

        // The bot stops firing into nearby walls. The check is stricter when blind, as
        // IsLineOfFireClearOfSolidWalls shows.
        if (!IsLineOfFireClearOfSolidWalls(aimPoint, _hasVisualOnPlayer)) 
        {
            _burstsRemaining = 0; return;
        }
        // _attackCooldown is the rest period set by the fire patterns after a spray, burst or
        // single shot.
        if (Time.time > _attackCooldown) { HandleFirePattern(aimPoint, firingSuppressively); }
    }

    /// <summary>
    /// Clears the burst and spray counters so firing restarts cleanly after the reload, and sets
    /// the reload duration from weapon, magazine and tier.
    /// </summary>
    void StartBotReload()
    {
        _isReloading = true; _burstsRemaining = 0; _autoSprayCounter = 0;
        var activeMag = _equippedMagazine != null ? _equippedMagazine : _equippedWeapon.defaultMagazine as MagazineData;
        // The magazine adds 40% of its own reload time, or a flat 0.6 s when it has none.
        float magReloadBonus = activeMag != null && activeMag.reloadTime > 0 ? activeMag.reloadTime * 0.4f : 0.6f;
        _reloadTimer = _equippedWeapon.reloadTime + magReloadBonus;
        // Example: a 2.0 s weapon with a 1.5 s magazine gives 2.0 + 0.6 = 2.6 s. Elite makes it
        // 1.56 s, mercenary 2.132 s, and other tiers 2.86 s.
        if (currentTier.Value == EnemyTier.Tier3_Elite) _reloadTimer *= 0.6f; else if (currentTier.Value == EnemyTier.Tier2_Mercenary) _reloadTimer *= 0.82f; else _reloadTimer *= 1.1f;
        if (activeMag != null && activeMag.reloadOutSound != null) PlayEnemySound(activeMag.reloadOutSound, "Weapon");
    }

    /// <summary>
    /// Returns false when solid geometry sits close in front of the muzzle. Distant cover is not
    /// checked, so shots still go at targets behind far walls.
    /// </summary>
    bool IsLineOfFireClearOfSolidWalls(Vector3 targetPoint, bool hasDirectVisual)
    {
        Vector3 muzzle = transform.position + Vector3.up * 1.3f;
        Vector3 dir = (targetPoint - muzzle); float dist = dir.magnitude;
        // A target under 1.2 m away is always considered clear.
        if (dist < 1.2f) return true; Vector3 dirNorm = dir / dist;
        // Within 2 m, hitting a player counts as clear. A CarSeats hit counts only with direct
        // sight. Anything else blocks.
        if (Physics.Raycast(muzzle, dirNorm, out RaycastHit closeHit, Mathf.Min(2.0f, dist), _ignoreRaycastMask, QueryTriggerInteraction.Ignore)) { if (closeHit.collider.GetComponentInParent<PlayerCombat>() != null) return true; if (hasDirectVisual && closeHit.collider.GetComponentInParent<CarSeats>() != null) return true; return false; }
        // When blind, the probe extends to 4 m and any non-player hit blocks the shot.
        if (!hasDirectVisual && Physics.Raycast(muzzle, dirNorm, out RaycastHit wideHit, Mathf.Min(4.0f, dist), _ignoreRaycastMask, QueryTriggerInteraction.Ignore)) { if (wideHit.collider.GetComponentInParent<PlayerCombat>() == null) return false; }
        return true;
    }

    /// <summary>
    /// Each call fires at most one shot. The pattern decides whether it is time and sets the rest
    /// periods that HandleWeaponAndFiringLogic checks through _attackCooldown.
    /// </summary>
    void HandleFirePattern(Vector3 aimPoint, bool isSuppressive)
    {
        if (_targetPlayerCombat != null && (_targetPlayerCombat.currentHP.Value <= 0 || _targetPlayerCombat.isDowned.Value)) { _burstsRemaining = 0; return; }
        ShoutingTacticalVoice(false);
        float ammoVertRecoil = _equippedAmmo != null ? _equippedAmmo.ammoVerticalRecoilModifier : 1.0f;
        // A small random horizontal kick and a downward kick scaled by the ammo's vertical recoil
        // modifier are applied every time this runs, even on calls that fire no shot.
        _weaponRecoilOffset = new Vector3(UnityEngine.Random.Range(-0.04f, 0.04f), -0.06f * ammoVertRecoil, 0f);

        if (firePattern.Value == FirePattern.Auto)
        {
            // Auto fires once per fireRate seconds and counts the shots in the current spray.
            if (Time.time > _lastFireTime + _equippedWeapon.fireRate) { ExecuteShot(aimPoint, isSuppressive); _lastFireTime = Time.time; _autoSprayCounter++;
                // After _maxAutoSprayBeforePause shots the spray pauses. Heavy suppressors pause
                // 0.15–0.3 s and others 0.25–0.5 s.
                if (_autoSprayCounter >= _maxAutoSprayBeforePause) { _autoSprayCounter = 0; float gunnerFatigue = specialistRole.Value == CombatRole.Heavy_Suppressor ? UnityEngine.Random.Range(0.15f, 0.3f) : UnityEngine.Random.Range(0.25f, 0.5f); _attackCooldown = Time.time + gunnerFatigue; }
            }
        }
        else if (firePattern.Value == FirePattern.Burst)
        {
            // A new burst holds 4 shots for elites and 3 otherwise.
            if (_burstsRemaining <= 0) _burstsRemaining = currentTier.Value == EnemyTier.Tier3_Elite ? 4 : 3;
            if (_burstsRemaining > 0 && Time.time > _burstFireTimer) {
                ExecuteShot(aimPoint, isSuppressive);
                _burstsRemaining--;
                // Shots inside a burst are spaced by fireRate but never closer than 0.075 s.
                _burstFireTimer = Time.time + Mathf.Max(0.075f, _equippedWeapon.fireRate);
                // The last shot of a burst sets a tier-based rest: elite 0.2–0.42 s, mercenary
                // 0.32–0.6 s, others 0.5–0.85 s.
                if (_burstsRemaining <= 0) { float burstRestingRest = currentTier.Value == EnemyTier.Tier3_Elite ? UnityEngine.Random.Range(0.2f, 0.42f) : (currentTier.Value == EnemyTier.Tier2_Mercenary ? UnityEngine.Random.Range(0.32f, 0.6f) : UnityEngine.Random.Range(0.5f, 0.85f)); _attackCooldown = Time.time + burstRestingRest;
                }
            }
        }
        else 
        {
            if (Time.time > _lastFireTime + _equippedWeapon.fireRate) { 
                ExecuteShot(aimPoint, isSuppressive); 
                // Single-shot rest defaults to 0.45–0.8 s and is overridden for mercenaries and
                // elites.
                float morentileCooldown = UnityEngine.Random.Range(0.45f, 0.8f); 
                if (currentTier.Value == EnemyTier.Tier2_Mercenary) morentileCooldown = UnityEngine.Random.Range(0.28f, 0.5f); 
                if (currentTier.Value == EnemyTier.Tier3_Elite) morentileCooldown = UnityEngine.Random.Range(0.18f, 0.34f); 
                _attackCooldown = Time.time + morentileCooldown; 
                _lastFireTime = Time.time; 
            }
        }
    }

    /// <summary>
    /// Consumes one round and builds one randomised direction per projectile, then hands origin,
    /// directions, damage and penetration to the server.
    /// </summary>
    void ExecuteShot(Vector3 targetCenter, bool isSuppressive)
    {
        _currentMagAmmo--; _shotsFiredSinceSight++; Vector3 muzzle = transform.position + Vector3.up * 1.22f;
        // With a weapon transform, the muzzle uses its position but is never lower than 1.18 m
        // above the bot's feet.
        if (weaponTransform != null) muzzle = new Vector3(weaponTransform.position.x, Mathf.Max(weaponTransform.position.y, transform.position.y + 1.18f), weaponTransform.position.z);
        // Suppressive shots move the aim point up to 1.2 m sideways and from 0.15 m below to 0.45
        // m above, so blind fire sprays the remembered area.
        if (isSuppressive) { Vector3 suppressedDir = (targetCenter - muzzle).normalized; Vector3 suppressionSpreadOffset = Vector3.Cross(Vector3.up, suppressedDir); targetCenter += suppressionSpreadOffset * UnityEngine.Random.Range(-1.2f, 1.2f) + (Vector3.up * UnityEngine.Random.Range(-0.15f, 0.45f)); }

        // The projectile spawns 0.55 m ahead of the muzzle along the aim.
        Vector3 aimDir = (targetCenter - muzzle).normalized; Vector3 spawnPos = muzzle + (aimDir * 0.55f);
        float ammoHipSpread = _equippedAmmo != null ? _equippedAmmo.ammoHipSpreadModifier : 1.0f;
        float ammoAdsSpread = _equippedAmmo != null ? _equippedAmmo.ammoAdsSpreadModifier : 1.0f;
        // The low-speed case (under 0.35) uses the tighter ADS spread. Otherwise hip spread is
        // used, and breachers and elites reduce it by 35%.
        bool isPointBlank = _currentSpeed < 0.35f;
        float finalSpread = isPointBlank ? (_equippedWeapon.adsSpread * ammoAdsSpread) : (_equippedWeapon.hipSpread * ammoHipSpread);
        
        if (!isPointBlank) {
            if (specialistRole.Value == CombatRole.Breacher_Rusher || currentTier.Value == EnemyTier.Tier3_Elite) finalSpread *= 0.65f;
        }

        // The tier penalty is split. 45% of it always applies, and the rest scales with how
        // unfocused the aim is.
        float tierPenalty = currentTier.Value == EnemyTier.Tier3_Elite ? 0.038f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.072f : 0.125f);
        if (specialistRole.Value == CombatRole.Marksman_Sniper) tierPenalty *= 0.55f;
        // Example: an elite with _aimFocusProgress 0.5 adds 0.038·0.45 + 0.5·0.038 = 0.0361.
        float dynamicReactivePenalty = (1f - _aimFocusProgress) * tierPenalty; finalSpread += (tierPenalty * 0.45f) + dynamicReactivePenalty;

        float dist = Vector3.Distance(spawnPos, targetCenter);
        // Only the first shot after regaining sight gets the long-range penalty, when the target
        // is beyond 10 m.
        if (_shotsFiredSinceSight <= 1 && dist > 10f) { float longDistPenalty = currentTier.Value == EnemyTier.Tier3_Elite ? 0.035f : (currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.06f : 0.095f); finalSpread += longDistPenalty; }
        if (_targetPlayerController != null) { if (_targetPlayerController.isSliding) finalSpread += 0.065f; else if (_targetPlayerController.isSprinting) finalSpread += 0.04f; }
        if (_isSuppressed) { finalSpread += 0.09f; }

        int totalPellets = _equippedWeapon.isShotgun ? _equippedWeapon.pelletsCount : 1;
        Vector3[] calculatedDirs = new Vector3[totalPellets];
        for (int i = 0; i < totalPellets; i++)
        {
            Vector3 dir = (targetCenter - spawnPos).normalized;
            // Random offsets are added per axis to the unit direction before it is renormalised.
            // The vertical offset is limited to 70% of the horizontal.
            dir.x += UnityEngine.Random.Range(-finalSpread, finalSpread); dir.y += UnityEngine.Random.Range(-finalSpread * 0.7f, finalSpread * 0.7f); dir.z += UnityEngine.Random.Range(-finalSpread, finalSpread);
            calculatedDirs[i] = dir.normalized;
        }

        float ammoDamageMod = _equippedAmmo != null ? _equippedAmmo.ammoDamageMultiplier : 1.0f;
        // Without ammo data, penetration falls back to 2 and the damage multiplier to 1.
        int ammoPen = _equippedAmmo != null ? _equippedAmmo.ammoPenetration : 2;
        float actualDamage = _equippedWeapon.damage * ammoDamageMod;
        
        ShootServerRpc(spawnPos, calculatedDirs, weaponIndex.Value, actualDamage, ammoPen);
    }

    /// <summary>
    /// Only the owning peer may invoke this. The server relays the shot to every peer, including
    /// itself.
    /// </summary>
    [Rpc(SendTo.Server, RequireOwnership = true)]
    private void ShootServerRpc(Vector3 origin, Vector3[] directions, int wIndex, float actualDamage, int bulletPenetration)
    {
        SpawnBulletClientRpc(origin, directions, wIndex, actualDamage, bulletPenetration, NetworkObject.NetworkObjectId);
    }

    /// <summary>
    /// Runs on every peer. Each peer resolves the weapon from its own tier pool using the index,
    /// and spawns local bullet objects.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void SpawnBulletClientRpc(Vector3 origin, Vector3[] directions, int wIndex, float actualDamage, int bulletPenetration, ulong shooterObjId)
    {
        // A negative index or one outside the pool means no weapon, so no sound plays and no
        // bullets spawn.
        if (wIndex < 0) return; var weaponsPool = GetWeaponsForTier(currentTier.Value); WeaponData dToUse = (weaponsPool != null && wIndex < weaponsPool.Count) ? weaponsPool[wIndex] : null;
        GameObject shooterGo = null;
        // The shooter is looked up by network id. If it is missing, sound and casing are skipped
        // but bullets still spawn with a null shooter.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(shooterObjId, out var no)) shooterGo = no.gameObject;
        if (dToUse != null) { if (shooterGo != null) { var botAI = shooterGo.GetComponent<EnemyAI>(); if (botAI != null) { botAI.PlayEnemySound(dToUse.fireSound, "Weapon"); botAI.PlayWeaponShellCasing(dToUse); } }
            // One bullet is spawned per direction, so shotgun pellets each become a separate
            // bullet. A PhysicalBullet component is added when the prefab lacks one.
            if (dToUse.bulletPrefab != null) { foreach (var dir in directions) { var obj = Instantiate(dToUse.bulletPrefab, origin, Quaternion.LookRotation(dir)); var bullet = obj.GetComponent<PhysicalBullet>(); if (bullet == null) bullet = obj.AddComponent<PhysicalBullet>(); bullet.Setup(dir, dToUse.bulletSpeed, dToUse.bulletDrop, actualDamage, bulletPenetration, dToUse.decalPrefab, dToUse.decalScale, dToUse.bloodPrefab, dToUse.bloodScale, dToUse.bulletScale, IsSafeServer(), shooterGo, dToUse.bulletHitFlesh, dToUse.bulletHitEnv, dToUse); } }
        }
    }

    /// <summary>
    /// Triggers AttemptTraversal when the agent seems stuck, or occasionally for jumpers.
    /// </summary>
    void CheckObstacleAndParkour(float distToTarget)
    {
        // Deliberately stopping in cover or at a corner angle is not treated as stuck.
        if (_agent.isStopped && (_currentManeuver == TacticalManeuver.HideInCover || _currentManeuver == TacticalManeuver.HoldCornerAngle)) { _stuckTimer = 0; return; }
        // Being stuck means having a path with more than 1.4 m left while moving slower than 0.25,
        // or having only a partial path.
        if ((_agent.hasPath && _agent.remainingDistance > 1.4f && _currentSpeed < 0.25f) || _agent.pathStatus == NavMeshPathStatus.PathPartial)
        {
            _stuckTimer += Time.deltaTime;
            // The stuck time must build up past 0.3 s, and it resets after each traversal attempt.
            if (_stuckTimer > 0.3f) { AttemptTraversal(); _stuckTimer = 0; }
        }
        else
        {
            // The jump chance applies once per call, so its effect depends on how often the method
            // is called. Breachers use 1.8%, others 0.8%, and only beyond 5.5 m from the target.
            float jumpRoll = specialistRole.Value == CombatRole.Breacher_Rusher ? 0.018f : 0.008f;
            if (moveModifier.Value == MovementModifier.Jumper && distToTarget > 5.5f && UnityEngine.Random.value < jumpRoll) AttemptTraversal();
            _stuckTimer = 0;
        }
    }

    /// <summary>
    /// Multi-frame state: the first call chooses cover and returns, later calls wait for arrival
    /// and then heal or repair each frame until full.
    /// </summary>
    void HandleHealing()
    {
        MedkitData activeHeal = _isRepairingArmorNow ? _equippedArmorRepair : _equippedMedkit;
        // A visible target within 6.5 m aborts healing and returns to combat with the weapon
        // drawn.
        if (_targetPlayer != null && Vector3.Distance(transform.position, _targetPlayer.position) < 6.5f && _hasVisualOnPlayer) { _isSeekingCover = false; _isRepairingArmorNow = false; currentAction.Value = ActionState.Combat; isWeaponDrawn.Value = true; if (weaponIndex.Value != -1) UpdateWeaponVisual(weaponIndex.Value); return; }
        // Healing also aborts when the active item is missing or has no rate for the current mode.
        if (activeHeal == null || (_isRepairingArmorNow && activeHeal.armorRepairPerSecond <= 0f) || (!_isRepairingArmorNow && activeHeal.healthPerSecond <= 0f)) { _isSeekingCover = false; _isRepairingArmorNow = false; currentAction.Value = ActionState.Combat; isWeaponDrawn.Value = true; return; }
        if (_targetPlayer != null) { isFacingLeft.Value = _targetPlayer.position.x < transform.position.x; } _targetLeanAngle = 0f;

        // Runs once per healing attempt, because _isSeekingCover stays set until healing ends.
        if (!_isSeekingCover) { _isSeekingCover = true; Vector3 coverPos = FindCoverPosition(); SetCrouchControlled(false, 1f); SetAgentDestinationSafe(coverPos, true); return; }
        if (_agent.pathPending) return;
        if (_agent.remainingDistance < 0.8f)
        {
            // The isStopped check makes the crouch and heal sound happen only once, on arrival.
            if (!_agent.isStopped) { _agent.isStopped = true; SetCrouchControlled(true, 1.8f); PlayHealSoundRpc(); }
            if (_isRepairingArmorNow)
            {
                // Armor can only be repaired up to half its durability. Example: durability 40
                // gives a ceiling of 20.
                int repairCeiling = _equippedArmor != null ? Mathf.RoundToInt(_equippedArmor.armorDurability * 0.5f) : 0;
                // CeilToInt makes each frame restore at least one hit while the rate is positive.
                if (_equippedArmor != null && _currentArmorHits < repairCeiling) { float healPerSec = _equippedArmorRepair.armorRepairPerSecond * Time.deltaTime; _currentArmorHits = Mathf.Min(repairCeiling, _currentArmorHits + Mathf.CeilToInt(healPerSec)); }
                else { _armorRepairsRemaining--; _isSeekingCover = false; _isRepairingArmorNow = false; currentAction.Value = ActionState.Combat; isWeaponDrawn.Value = true; if (weaponIndex.Value != -1) UpdateWeaponVisual(weaponIndex.Value); }
            }
            else
            {
                // Elites heal 1.6 times faster, and health is capped at _maxHealthBase.
                if (_equippedMedkit != null && health.Value < _maxHealthBase) { float healVal = _equippedMedkit.healthPerSecond * Time.deltaTime; if (currentTier.Value == EnemyTier.Tier3_Elite) healVal *= 1.6f; health.Value = Mathf.Min(health.Value + healVal, _maxHealthBase); }
                else { _medkitsRemaining--; _isSeekingCover = false; currentAction.Value = ActionState.Combat; isWeaponDrawn.Value = true; if (weaponIndex.Value != -1) UpdateWeaponVisual(weaponIndex.Value); }
            }
        }
    }

    /// <summary>
    /// Tactical peek cover is preferred. The fallback samples 8 directions 45° apart at random 6–14
    /// m and keeps the highest score.
    /// </summary>
    Vector3 FindCoverPosition()
    {
        Vector3 threatCenter = _hasVisualOnPlayer && _targetPlayer != null ? _targetPlayer.position : (_hasMemoryOfPlayer ? _lastKnownPlayerPos : (transform.position + transform.forward * 10f));
        // The tactical result wins outright whenever one is found. Its origin and score are
        // ignored.
        if (TryFindTacticalCoverAndPeek(out Vector3 peekSpot, out Vector3 finalOrigin, out float tScore)) return peekSpot;

        Vector3 bestPos = transform.position; float bestScore = -999f;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * 45f * Mathf.Deg2Rad; Vector3 offsetVec = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            // The sample snaps to a NavMesh point within 4 m. A direction with no NavMesh is
            // skipped, and the bot's own position is returned if all fail.
            if (NavMesh.SamplePosition(transform.position + offsetVec * UnityEngine.Random.Range(6f, 14f), out NavMeshHit hit, 4.0f, NavMesh.AllAreas))
            {
                Vector3 candidateEye = hit.position + Vector3.up * 1.15f; Vector3 dirWorld = (threatCenter + Vector3.up * 1.15f) - candidateEye; Vector3 rayDir = dirWorld.normalized;
                float score = Vector3.Distance(hit.position, threatCenter) * 0.5f;
                // A candidate whose eye-level view of the threat is blocked by something other
                // than a player gains 100 points, which outweighs distance (half a point per
                // metre).
                if (Physics.Raycast(candidateEye, rayDir, out RaycastHit blockHit, 30f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore)) { if (blockHit.collider.GetComponentInParent<PlayerCombat>() == null) score += 100f; }
                if (score > bestScore) { bestScore = score; bestPos = hit.position; }
            }
        }
        return bestPos;
    }

    /// <summary>
    /// Finds a flanking point to the side of the threat, falling back to cover when none is free.
    /// </summary>
    Vector3 FindBypassPosition()
    {
        Vector3 threatPos = _hasVisualOnPlayer && _targetPlayer != null ? _targetPlayer.position : (_hasMemoryOfPlayer ? _lastKnownPlayerPos : (transform.position + transform.forward * 8f));
        Vector3 dirAwayPerimeter = (threatPos - transform.position).normalized; dirAwayPerimeter.y = 0; if (dirAwayPerimeter.sqrMagnitude < 0.01f) dirAwayPerimeter = transform.forward;
        Vector3 safePerpendicular = Vector3.Cross(Vector3.up, dirAwayPerimeter).normalized;
        // The radii tried are 4, 6.5, 9 and 11.5 m, with the left side before the right, all
        // pushed 2 m toward the threat.
        for (float radius = 4.0f; radius <= 12.0f; radius += 2.5f)
        {
            // A point is accepted only if a 0.5 m sphere at 0.8 m height touches nothing.
            for (int side = -1; side <= 1; side += 2) { if (NavMesh.SamplePosition(transform.position + (safePerpendicular * (side * radius)) + (dirAwayPerimeter * 2.0f), out NavMeshHit hit, 3.0f, NavMesh.AllAreas)) { if (!Physics.CheckSphere(hit.position + Vector3.up * 0.8f, 0.5f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore)) return hit.position; } }
        }
        return FindCoverPosition();
    }

    /// <summary>
    /// Counts down the throw animation, then spends an explosive, sets the next grenade time and
    /// spawns the projectile once.
    /// </summary>
    void HandleThrowing()
    {
        Vector3 throwTarget = _hasVisualOnPlayer && _targetPlayer != null ? _targetPlayer.position : _lastKnownPlayerPos;
        // A zero target position is treated as no target, and the bot returns to combat without
        // throwing.
        if (throwTarget == Vector3.zero) { currentAction.Value = ActionState.Combat; isWeaponDrawn.Value = true; return; }
        isFacingLeft.Value = throwTarget.x < transform.position.x; _throwAnimationTimer -= Time.deltaTime;
        if (_throwAnimationTimer <= 0)
        {
            _explosivesRemaining--; float grenadeAvailCooldown = specialistRole.Value == CombatRole.Grenadier_Demo ? UnityEngine.Random.Range(5.0f, 9.0f) : UnityEngine.Random.Range(10f, 16f);
            _nextGrenadeTime = Time.time + grenadeAvailCooldown;
            if (_equippedExplosive != null && _equippedExplosive.physicalPrefab != null)
            {
                Vector3 origin = transform.position + Vector3.up * 1.6f; GameObject grenadeObj = Instantiate(_equippedExplosive.physicalPrefab, origin, Quaternion.identity);
                // The distance includes height difference, while the direction is flattened.
                Vector3 flatDir = (throwTarget - origin); float dist = flatDir.magnitude; flatDir.y = 0; flatDir.Normalize();
                // The horizontal speed is 85% of the distance plus a fixed 5.8 upward. Example: a
                // target 10 m away gives 8.5 horizontal and 5.8 vertical.
                Vector3 launchVel = (flatDir * (dist * 0.85f)) + (Vector3.up * 5.8f);
                grenadeObj.GetComponent<NetworkObject>().Spawn(); NetworkExplosive netExp = grenadeObj.GetComponent<NetworkExplosive>(); if (netExp != null) netExp.Initialize(_equippedExplosive, launchVel);
            }
            isWeaponDrawn.Value = true; currentAction.Value = ActionState.Combat;
            if (specialistRole.Value == CombatRole.Grenadier_Demo) _currentManeuver = TacticalManeuver.AggressivePush;
        }
    }
}
