/*
 * Sets up an enemy on the server and handles what happens when it is hit. SetState clears the
 * per-life combat, perception and loadout fields, then rolls a combat role. From that role and the
 * tier it derives health, reaction profile, car-ambush style, movement, fire pattern and gear
 * drawn from per-tier lists, and finally asks every peer to reset visuals. TakeDamage sends each
 * hit through the armor, locks onto the attacker and reports the result to that player's
 * PlayerCombat, then may flip strafing, start a cover retreat, leave the car or die.
 * SnapCorpseToGround drops the body onto ground found by raycasts, or onto the NavMesh. Shared
 * state lives in network variables such as health, archetype, currentTier and currentAction, which
 * the rest of the partial class reads.
 */
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using System.Collections.Generic;

public partial class EnemyAI : NetworkBehaviour
{
    // ==========================================
    // ИНИЦИАЛИЗАЦИЯ И ПЕРСОНАЛЬНОСТЬ
    // ==========================================
    
    public void SetState(AIState newState, EnemyTier tier, bool isExploder)
    {
        // Only the server path goes on; every network-variable write below depends on this guard.
        if (!IsSafeServer()) return;
        // BuildAutoCatalog runs before any lookup into the tier lists below. The enemy starts
        // Seated, which is why later hits call ExitCar.
        BuildAutoCatalog(); currentAction.Value = ActionState.Seated; currentTier.Value = tier; _moneyLootedLocal = false;
        // ulong.MaxValue is the "no attacker" marker, the same value TakeDamage takes as its
        // default.
        _lastAttackerClientId = ulong.MaxValue; isCorpseLooted.Value = false;
        // The exploder flag overrides the requested state, and the role roll reads archetype, so
        // this line must come before RollSpecialistRole.
        archetype.Value = isExploder ? AIState.Kamikaze : newState;
        CombatRole rolledRole = RollSpecialistRole(archetype.Value, tier);
        specialistRole.Value = rolledRole;
        
        // 120 is kept only for a tier outside the three checked. Example: Tier2 rolls 200–230, and
        // a Heavy_Suppressor adds 20, giving 220–250.
        float initialMaxHP = 120f;
        if (tier == EnemyTier.Tier1_Scavenger) initialMaxHP = Random.Range(100f, 130f);
        else if (tier == EnemyTier.Tier2_Mercenary) initialMaxHP = Random.Range(200f, 230f);
        else if (tier == EnemyTier.Tier3_Elite) initialMaxHP = Random.Range(300f, 330f);
        // An exploder always rolls Kamikaze_Bomber, so the first two tests fail for it and its
        // health is a flat 125 whatever the tier.
        if (rolledRole == CombatRole.Heavy_Suppressor) initialMaxHP += 20f; else if (rolledRole == CombatRole.Breacher_Rusher) initialMaxHP += 10f; else if (isExploder) initialMaxHP = 125f;
        // _maxHealthBase is the reference for the 45%, 50% and 60% retreat thresholds in
        // TakeDamage.
        _maxHealthBase = initialMaxHP; health.Value = _maxHealthBase; isWeaponDrawn.Value = false;
        
        // -1 means no enemy layer was resolved, so the current layer is left as it is.
        if (_enemyLayer != -1) gameObject.layer = _enemyLayer;
        _col.isTrigger = false; _col.enabled = true; _agent.enabled = false; _rb.isKinematic = true;
        // Clears every flag and timer from a previous life, so a reused instance starts without
        // aim progress, memory or suppression.
        _hasExploded = false; _isEnragedKamikaze = false; _isSeekingCover = false; _isSuppressed = false; _isRepairingArmorNow = false;
        _hasVisualOnPlayer = false; _losGraceTimer = 0f; _hasMemoryOfPlayer = false; _lastKnownPlayerPos = Vector3.zero;
        _lastKnownPlayerVelocity = Vector3.zero; _visualReactionTimer = 0f; _aimFocusProgress = 0f; _shotsFiredSinceSight = 0;
        _autoSprayCounter = 0;
        _delayedCarExitTimer = -1f;
        _currentProvokeTimer = 0f; 
        
        // A coin flip picks the flank side, and strafing starts on the same side; TakeDamage later
        // flips _strafeSign for Tier2 and Tier3.
        _preferredFlankSign = Random.value > 0.5f ? 1 : -1;
        _strafeSign = _preferredFlankSign;

        // Higher tiers react faster, remember longer and spray more before pausing. An elite
        // Heavy_Suppressor gets 0.12–0.22 s reaction, 28 s memory and 14 rounds; Tier1 always gets
        // 4 rounds, whatever its role.
        if (tier == EnemyTier.Tier3_Elite) { _requiredReactionTime = Random.Range(0.12f, 0.22f); _memoryDuration = 28f; _maxAutoSprayBeforePause = rolledRole == CombatRole.Heavy_Suppressor ? 14 : 8; }
        else if (tier == EnemyTier.Tier2_Mercenary) { _requiredReactionTime = Random.Range(0.20f, 0.34f); _memoryDuration = 20f; _maxAutoSprayBeforePause = rolledRole == CombatRole.Heavy_Suppressor ? 10 : 6; }
        else { _requiredReactionTime = Random.Range(0.32f, 0.52f); _memoryDuration = 12f; _maxAutoSprayBeforePause = 4; }
        
        AssignCarAmbushPersonality(rolledRole, tier);
        
        // Every loadout slot is emptied first, so a slot whose roll fails below stays empty and a
        // Kamikaze ends with no gear at all.
        _equippedWeapon = null; _equippedMagazine = null; _equippedAmmo = null; _equippedArmor = null; _currentArmorHits = 0; _equippedExplosive = null; _explosivesRemaining = 0; _equippedMedkit = null; _medkitsRemaining = 0; _equippedArmorRepair = null; _armorRepairsRemaining = 0;

        // The three mobile roles always jump; every other role jumps with a 30% chance.
        if (rolledRole == CombatRole.Breacher_Rusher || rolledRole == CombatRole.Ghost_Flanker || rolledRole == CombatRole.Kamikaze_Bomber) moveModifier.Value = MovementModifier.Jumper;
        else moveModifier.Value = Random.value < 0.3f ? MovementModifier.Jumper : MovementModifier.Normal;
        
        // Snipers and stalkers start crouched and keep crouching in combat.
        bool aggressiveProning = (rolledRole == CombatRole.Marksman_Sniper || rolledRole == CombatRole.Stalker_Ambusher);
        _desiredCrouchState = aggressiveProning;
        crouchesInCombat.Value = aggressiveProning;

        // Civilians carry no weapon (index -1) and have an 85% chance of one medkit from the Tier1
        // list, whatever their tier.
        if (archetype.Value == AIState.Peaceful)
        {
            weaponIndex.Value = -1;
            if (_t1Meds != null && _t1Meds.Count > 0 && Random.value < 0.85f) { _equippedMedkit = _t1Meds[Random.Range(0, _t1Meds.Count)]; _medkitsRemaining = 1; }
        }
        else if (archetype.Value != AIState.Kamikaze)
        {
            List<WeaponData> tierWeapons = GetWeaponsForTier(tier);
            if (tierWeapons != null && tierWeapons.Count > 0)
            {
                _equippedWeapon = PickWeightedWeaponForRole(tierWeapons, rolledRole, tier);
                // weaponIndex is the pick's position in the tier list and falls back to 0 when the
                // pick is not found in it.
                int findIdx = tierWeapons.IndexOf(_equippedWeapon); weaponIndex.Value = findIdx >= 0 ? findIdx : 0;
                _equippedMagazine = PickMagazineForWeapon(_equippedWeapon, tier);
                _equippedAmmo = PickAmmoForWeapon(_equippedWeapon, tier);
                // Called after the magazine and ammo picks, so the starting round count is read
                // with the new magazine in place.
                _currentMagAmmo = GetActiveMaxMagazineCapacity();
                _equippedWeaponAttachments = GenerateRandomAttachmentsForWeapon(_equippedWeapon, tier);
                
                // The first matching branch wins. A Marksman_Sniper holding an LMG fires Auto
                // because the LMG test comes first. Fallbacks: Elite fires Auto 65% and Burst
                // otherwise, Tier2 fires Burst 75%, and Tier1 fires Single 65%.
                if (rolledRole == CombatRole.Heavy_Suppressor || (_equippedWeapon != null && _equippedWeapon.category == WeaponCategory.LMG)) firePattern.Value = FirePattern.Auto;
                else if (rolledRole == CombatRole.Marksman_Sniper || (_equippedWeapon != null && (_equippedWeapon.category == WeaponCategory.Sniper || _equippedWeapon.category == WeaponCategory.Marksman || _equippedWeapon.category == WeaponCategory.Shotgun))) firePattern.Value = FirePattern.Single;
                else if (rolledRole == CombatRole.Breacher_Rusher) firePattern.Value = _equippedWeapon != null && _equippedWeapon.isShotgun ? FirePattern.Single : FirePattern.Auto;
                else if (tier == EnemyTier.Tier3_Elite) firePattern.Value = Random.value > 0.35f ? FirePattern.Auto : FirePattern.Burst;
                else if (tier == EnemyTier.Tier2_Mercenary) firePattern.Value = Random.value > 0.25f ? FirePattern.Burst : FirePattern.Auto;
                else firePattern.Value = Random.value > 0.35f ? FirePattern.Single : FirePattern.Burst;
            }

            List<ArmorData> tierArmors = tier == EnemyTier.Tier3_Elite ? _t3Armors : (tier == EnemyTier.Tier2_Mercenary ? _t2Armors : _t1Armors);
            // Tier2 and Tier3 use 1.0, so their roll always passes when the list has armor.
            // Raising the chance to 0.75 only changes Tier1 Heavy and Breacher roles, which go
            // from 30% to 75%.
            float armorDropChance = tier == EnemyTier.Tier3_Elite ? 1.0f : (tier == EnemyTier.Tier2_Mercenary ? 1.0f : 0.3f);
            
            if (rolledRole == CombatRole.Heavy_Suppressor || rolledRole == CombatRole.Breacher_Rusher) armorDropChance = Mathf.Max(armorDropChance, 0.75f);

            if (tierArmors != null && tierArmors.Count > 0 && Random.value <= armorDropChance)
            {
                _equippedArmor = tierArmors[Random.Range(0, tierArmors.Count)];
                // Durability becomes a hit pool that TakeDamage wears down; armor with zero hits
                // left no longer absorbs.
                _currentArmorHits = _equippedArmor.armorDurability;
            }

            List<MedkitData> tierMeds = tier == EnemyTier.Tier3_Elite ? _t3Meds : (tier == EnemyTier.Tier2_Mercenary ? _t2Meds : _t1Meds);
            // Medkit odds are 80%, 60% and 30% by tier, rolled independently of the armor roll.
            float medDropChance = tier == EnemyTier.Tier3_Elite ? 0.80f : (tier == EnemyTier.Tier2_Mercenary ? 0.60f : 0.30f);
            if (tierMeds != null && tierMeds.Count > 0 && Random.value <= medDropChance)
            {
                _equippedMedkit = tierMeds[Random.Range(0, tierMeds.Count)];
                _medkitsRemaining = 1;
            }
            
            // An armor repair kit is only rolled for an enemy that actually got armor.
            if (_equippedArmor != null)
            {
                List<MedkitData> tierArmorRepairs = tier == EnemyTier.Tier3_Elite ? _t3ArmorRepairs : (tier == EnemyTier.Tier2_Mercenary ? _t2ArmorRepairs : _t1ArmorRepairs);
                float repDropChance = tier == EnemyTier.Tier3_Elite ? 0.70f : (tier == EnemyTier.Tier2_Mercenary ? 0.45f : 0.20f);
                if (tierArmorRepairs != null && tierArmorRepairs.Count > 0 && Random.value <= repDropChance)
                {
                    _equippedArmorRepair = tierArmorRepairs[Random.Range(0, tierArmorRepairs.Count)];
                    _armorRepairsRemaining = 1;
                }
            }

            List<ExplosiveData> tierExps = tier == EnemyTier.Tier3_Elite ? _t3Explosives : (tier == EnemyTier.Tier2_Mercenary ? _t2Explosives : _t1Explosives);
            if (tierExps != null && tierExps.Count > 0)
            {
                // A Grenadier always gets explosives (4 if Elite, else 3). Other Elites get 2 or
                // 3, because the integer Random.Range excludes 4. Tier2 has a 65% chance of 1–2,
                // and Tier1 a 25% chance of exactly 1.
                if (rolledRole == CombatRole.Grenadier_Demo) { _equippedExplosive = tierExps[Random.Range(0, tierExps.Count)]; _explosivesRemaining = tier == EnemyTier.Tier3_Elite ? 4 : 3; }
                else if (tier == EnemyTier.Tier3_Elite) { _equippedExplosive = tierExps[Random.Range(0, tierExps.Count)]; _explosivesRemaining = Random.Range(2, 4); }
                else if (tier == EnemyTier.Tier2_Mercenary && Random.value <= 0.65f) { _equippedExplosive = tierExps[Random.Range(0, tierExps.Count)]; _explosivesRemaining = Random.Range(1, 3); }
                else if (tier == EnemyTier.Tier1_Scavenger && Random.value <= 0.25f) { _equippedExplosive = tierExps[Random.Range(0, tierExps.Count)]; _explosivesRemaining = 1; }
            }
        }
        else { weaponIndex.Value = -1; _equippedAmmo = null; _equippedMagazine = null; }
        
        ApplySkinForTier(tier, isExploder);
        // Sent last, after every network variable above has been set.
        ResetVisualsClientRpc();
    }
    
    /// <summary>
    /// Archetype is checked before tier, so Ambusher and Trickster ignore tier. The thresholds are
    /// cumulative: Ambusher gives 45% Marksman_Sniper, 35% Stalker_Ambusher and 20% Grenadier_Demo.
    /// </summary>
    private CombatRole RollSpecialistRole(AIState state, EnemyTier tier)
    {
        if (state == AIState.Peaceful) return CombatRole.Civilian;
        if (state == AIState.Kamikaze) return CombatRole.Kamikaze_Bomber;
        float r = Random.value;
        if (state == AIState.Ambusher) { if (r < 0.45f) return CombatRole.Marksman_Sniper; if (r < 0.80f) return CombatRole.Stalker_Ambusher; return CombatRole.Grenadier_Demo; }
        if (state == AIState.Trickster) { if (r < 0.45f) return CombatRole.Ghost_Flanker; if (r < 0.75f) return CombatRole.Stalker_Ambusher; return CombatRole.Breacher_Rusher; }
        // Elite split: 25% Breacher, 25% Heavy, 25% Riot_Tactician, 15% Grenadier, 10%
        // Ghost_Flanker.
        if (tier == EnemyTier.Tier3_Elite) { if (r < 0.25f) return CombatRole.Breacher_Rusher; if (r < 0.50f) return CombatRole.Heavy_Suppressor; if (r < 0.75f) return CombatRole.Riot_Tactician; if (r < 0.90f) return CombatRole.Grenadier_Demo; return CombatRole.Ghost_Flanker; }
        if (tier == EnemyTier.Tier2_Mercenary) { if (r < 0.22f) return CombatRole.Breacher_Rusher; if (r < 0.42f) return CombatRole.Heavy_Suppressor; if (r < 0.65f) return CombatRole.Riot_Tactician; if (r < 0.85f) return CombatRole.Ghost_Flanker; return CombatRole.Grenadier_Demo; }
        // Tier1 default: 35% Breacher, 30% Ghost_Flanker, 20% Stalker, 15% Riot_Tactician.
        if (r < 0.35f) return CombatRole.Breacher_Rusher; if (r < 0.65f) return CombatRole.Ghost_Flanker; if (r < 0.85f) return CombatRole.Stalker_Ambusher; return CombatRole.Riot_Tactician;
    }
    
    /// <summary>
    /// The style depends only on the role. Stalkers get Opportunist 65% of the time, Ghost_Flanker
    /// gets SneakyBackstabber 55%, and every other role, Civilian included, falls to the default of
    /// 25% SneakyBackstabber.
    /// </summary>
    private void AssignCarAmbushPersonality(CombatRole role, EnemyTier tier)
    {
        switch (role) {
            case CombatRole.Stalker_Ambusher: _carAmbushStyle = Random.value < 0.65f ? CarAmbushStyle.Opportunist : CarAmbushStyle.CloseTrap; break;
            case CombatRole.Breacher_Rusher: case CombatRole.Kamikaze_Bomber: _carAmbushStyle = Random.value < 0.50f ? CarAmbushStyle.CloseTrap : CarAmbushStyle.StandardWatch; break;
            case CombatRole.Ghost_Flanker: _carAmbushStyle = Random.value < 0.55f ? CarAmbushStyle.SneakyBackstabber : CarAmbushStyle.Opportunist; break;
            default: _carAmbushStyle = Random.value < 0.25f ? CarAmbushStyle.SneakyBackstabber : CarAmbushStyle.StandardWatch; break;
        }
    }
    
    /// <summary>
    /// Returns comma-joined "slotIndex:itemName" pairs, where the index is the position in
    /// availableSlots. Unset (None) slots are skipped, and the result is empty if nothing is attached.
    /// </summary>
    private static string GenerateRandomAttachmentsForWeapon(WeaponData wd, EnemyTier tier)
    {
        if (wd == null || wd.availableSlots == null || wd.availableSlots.Count == 0) return "";
        List<string> chosenMods = new List<string>();
        // The chance is rolled once per slot, not once per weapon.
        float attachChance = tier == EnemyTier.Tier3_Elite ? 0.85f : (tier == EnemyTier.Tier2_Mercenary ? 0.60f : 0.30f);

        for (int i = 0; i < wd.availableSlots.Count; i++)
        {
            AttachmentArchetype arch = wd.availableSlots[i];
            // Example: slots [Scope, None, Grip] on an Elite. Slot 1 is skipped, and if both other
            // rolls pass the result is "0:scopeName,2:gripName".
            if (arch != AttachmentArchetype.None && Random.value < attachChance)
            {
                if (_attachmentsByArchetype.TryGetValue(arch, out List<ItemData> options))
                {
                    if (options != null && options.Count > 0)
                    {
                        ItemData chosen = options[Random.Range(0, options.Count)];
                        // A chosen item with an empty name is dropped even though its roll
                        // succeeded, so fewer mods than passed rolls can appear.
                        if (chosen != null && !string.IsNullOrEmpty(chosen.itemName)) chosenMods.Add($"{i}:{chosen.itemName}");
                    }
                }
            }
        }
        return string.Join(",", chosenMods);
    }

    public void TakeDamage(float damage, int bulletPenetration = 2, ulong attackerClientId = ulong.MaxValue)
    {
        if (!IsSafeServer()) return;
        // Hits on a dead enemy change nothing and send no feedback.
        if (currentAction.Value == ActionState.Dead) return;
        if (attackerClientId != ulong.MaxValue) { _lastAttackerClientId = attackerClientId; }
        PlayHitVisualClientRpc();

        // A known, connected attacker becomes the target with full awareness: visual contact, a
        // 1.2 s line-of-sight grace period and remembered position. Allies within 28 units are
        // alerted.
        if (attackerClientId != ulong.MaxValue && NetworkManager.Singleton != null && NetworkManager.Singleton.ConnectedClients.TryGetValue(attackerClientId, out var client) && client.PlayerObject != null)
        {
            _targetPlayer = client.PlayerObject.transform; _targetPlayerCombat = client.PlayerObject.GetComponent<PlayerCombat>(); _targetPlayerController = client.PlayerObject.GetComponent<PlayerController>();
            _hasVisualOnPlayer = true; _losGraceTimer = 1.2f; _hasMemoryOfPlayer = true; _lastKnownPlayerPos = _targetPlayer.position; _lastSeenPlayerTime = Time.time; _visualReactionTimer = _requiredReactionTime;
            AlertNearbyAllies(_lastKnownPlayerPos, 28f);
        }

        // The flag makes the 1.35× speed boost and shout happen only on the first hit a Kamikaze
        // takes.
        if (archetype.Value == AIState.Kamikaze && !_isEnragedKamikaze) { _isEnragedKamikaze = true; if (_agent != null && _agent.isOnNavMesh) _agent.speed *= 1.35f; ShoutingTacticalVoice(true); }

        float rawDamage = damage; float absorbed = 0f;
        if (_equippedArmor != null && _currentArmorHits > 0)
        {
            // ПОЛНЫЙ БЛОК (FULL BLOCK HIT MECHANIC)
            // Шанс берётся из fullBlockChancePercent брони и убывает с повышением класса пробития.
            float effectiveFullBlockChance = Mathf.Clamp(_equippedArmor.fullBlockChancePercent * 0.35f - (bulletPenetration * 2.5f), 0, 12f);
            // The roll is on a 0–100 scale to match the percent. Example: fullBlockChancePercent
            // 20 with penetration 2 gives 7 − 5 = 2%, and the clamp caps the chance at 12%.
            float randomRoll = Random.Range(0f, 100f);

            if (effectiveFullBlockChance > 0f && randomRoll <= effectiveFullBlockChance)
            {
                // A full block deals no health damage but costs at least 15 durability, or 45% of
                // the damage; 40 damage costs 18. The early return skips the hurt sound, the
                // retreat logic and the death check.
                int assignedDegradation = Mathf.Max(15, Mathf.RoundToInt(damage * 0.45f));
                _currentArmorHits = Mathf.Max(0, _currentArmorHits - assignedDegradation);
                absorbed = rawDamage;
                if (armorHitSound != null) PlayEnemySound(armorHitSound, "Hit");
                if (currentAction.Value == ActionState.Seated) ExitCar();
                SendHitFeedbackToAttacker(attackerClientId, 0f, absorbed);
                return;
            }

            // Absorption is clamped to 20–65%. Example: 50% armor and 40 damage gives 20 absorbed
            // and 20 dealt, with wear max(10, round(17 + 8)) = 25 at penetration 2. The 5-point
            // floor means a 6-damage hit deals 5 even though 3 was absorbed.
            float absorptionRatio = Mathf.Clamp(_equippedArmor.damageAbsorptionPercent / 100f, 0.20f, 0.65f);
            absorbed = rawDamage * absorptionRatio; damage = Mathf.Max(5f, rawDamage - absorbed);
            int deg = Mathf.Max(10, Mathf.RoundToInt((absorbed * 0.85f) + (bulletPenetration * 4f))); _currentArmorHits = Mathf.Max(0, _currentArmorHits - deg);
            if (armorHitSound != null) PlayEnemySound(armorHitSound, "Hit");
            if (currentAction.Value == ActionState.Seated) ExitCar();
        }

        // Health can go below zero here; the death check at the end reads it.
        health.Value -= damage;
        
        SendHitFeedbackToAttacker(attackerClientId, damage, absorbed);
        
        if (hurtSounds != null && hurtSounds.Length > 0) PlayEnemySound(hurtSounds[Random.Range(0, hurtSounds.Length)], "Hit");

        // Hit reactions apply only in Combat and only to armed archetypes. Elite flips strafe,
        // calls SetCrouchControlled with the opposite of its desired crouch, and retreats below
        // 45%. Tier2 retreats below 50% with 65% odds. Tier1 retreats below 60% with 55% odds,
        // also applies suppression, and does not exempt Breachers.
        if (currentAction.Value == ActionState.Combat && archetype.Value != AIState.Kamikaze && archetype.Value != AIState.Peaceful)
        {
            if (currentTier.Value == EnemyTier.Tier3_Elite) { _strafeSign = -_strafeSign; SetCrouchControlled(!_desiredCrouchState, 0.75f); if (health.Value < _maxHealthBase * 0.45f && specialistRole.Value != CombatRole.Breacher_Rusher) { InitiateCoverRetreat(); } }
            else if (currentTier.Value == EnemyTier.Tier2_Mercenary) { _strafeSign = -_strafeSign; if (health.Value < _maxHealthBase * 0.5f && Random.value < 0.65f && specialistRole.Value != CombatRole.Breacher_Rusher) { InitiateCoverRetreat(); } }
            else if (currentTier.Value == EnemyTier.Tier1_Scavenger) { if (health.Value < _maxHealthBase * 0.6f && Random.value < 0.55f) { ApplySuppression(2f); InitiateCoverRetreat(); } }
        }
        // A hit that does not kill still makes a seated enemy leave the car.
        if (health.Value <= 0) Die(); else if (currentAction.Value == ActionState.Seated) ExitCar();
    }
    
private void InitiateCoverRetreat()
    {
        // При получении хита ищем укрытие с точкой выглядывания, иначе просто ближайшее укрытие
        if (TryFindTacticalCoverAndPeek(out Vector3 hidePos, out Vector3 peekPos, out float leanDir))
        {
            _coverHidePos = hidePos;
            _coverPeekPos = peekPos;
            _coverPeekLeanDir = leanDir;
            _currentManeuver = TacticalManeuver.MoveToCover;
            // The timer is an absolute time. The peek route waits a random 1.6–2.8 s, and the
            // fallback route waits a fixed 2 s.
            _maneuverStateTimer = Time.time + Random.Range(1.6f, 2.8f);
            SetAgentDestinationSafe(_coverHidePos, true);
        }
        else
        {
            // The fallback writes _tacticalTargetPos, not _coverHidePos, so the peek fields keep
            // whatever values they had before.
            _tacticalTargetPos = FindCoverPosition();
            _currentManeuver = TacticalManeuver.MoveToCover;
            _maneuverStateTimer = Time.time + 2f;
            SetAgentDestinationSafe(_tacticalTargetPos, true);
        }
    }

    [Rpc(SendTo.Everyone)]
    private void PlayHitVisualClientRpc()
    {
        // Max stops repeated hits from cutting short a longer flash or stretch that is already
        // running; the flinch angle is rerolled on every hit.
        _hitFlashTimer   = Mathf.Max(_hitFlashTimer, 0.30f);
        _hitStretchTimer = Mathf.Max(_hitStretchTimer, 0.24f);
        _hitFlinchAngle  = (Random.value > 0.5f ? 1f : -1f) * Random.Range(22f, 34f);
    }

    // ==========================================
    // ОТПРАВКА ИНФОРМАЦИИ ОБ УРОНЕ АТАКУЮЩЕМУ ИГРОКУ
    // ==========================================
    private void SendHitFeedbackToAttacker(ulong attackerClientId, float hpDamage, float absorbedDamage)
    {
        // With no attacker or no NetworkManager, no feedback is sent.
        if (attackerClientId == ulong.MaxValue || NetworkManager.Singleton == null) return;
        if (NetworkManager.Singleton.ConnectedClients.TryGetValue(attackerClientId, out var client) && client.PlayerObject != null)
        {
            PlayerCombat attackerCombat = client.PlayerObject.GetComponent<PlayerCombat>();
            if (attackerCombat != null)
            {
                // The enemy's NetworkObjectId lets the attacker's client tell which enemy took the
                // hit; a full block arrives as 0 health damage.
                attackerCombat.ConfirmEnemyHitClientRpc(this.NetworkObjectId, hpDamage, absorbedDamage);
            }
        }
    }

    public void SnapCorpseToGround()
    {
        // Ищем землю под телом, пропуская собственные коллайдеры, других ИИ и игроков.
        RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 30f, _ignoreRaycastMask, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so sorting by distance makes the first accepted
        // hit the nearest one.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        Vector3 targetGroundPos = transform.position;
        bool foundGround = false;

        // 1) Ближайшее попадание, не относящееся к себе, другим ИИ, игрокам и машинам.
        for (int i = 0; i < hits.Length; i++)
        {
            // Comparing roots skips colliders of this enemy's own hierarchy.
            if (hits[i].collider.transform.root == transform.root) continue;
            if (hits[i].collider.GetComponentInParent<EnemyAI>() != null) continue;
            if (hits[i].collider.GetComponentInParent<PlayerCombat>() != null) continue;
            if (hits[i].collider.GetComponentInParent<CarSeats>() != null) continue;
            targetGroundPos = hits[i].point;
            foundGround = true;
            break;
        }

        // 2) Если ничего не найдено — допускаем и геометрию машин.
        if (!foundGround && hits.Length > 0)
        {
            // The second pass allows car colliders, so a body lying over a vehicle can rest on it.
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider.transform.root == transform.root) continue;
                if (hits[i].collider.GetComponentInParent<EnemyAI>() != null) continue;
                if (hits[i].collider.GetComponentInParent<PlayerCombat>() != null) continue;
                targetGroundPos = hits[i].point;
                foundGround = true;
                break;
            }
        }

        // 3) Fallback: ближайшая точка NavMesh в радиусе 15м, если лучом земля не найдена.
        if (!foundGround)
        {
            // Used only when no raycast hit passed; it takes the nearest NavMesh point within 15
            // units.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit navHit, 15f, NavMesh.AllAreas))
            {
                targetGroundPos = navHit.position;
                foundGround = true;
            }
        }

        if (foundGround)
        {
            transform.position = targetGroundPos;
            // The transform moves wherever this runs, but netPosition is written only on the
            // server. If every search fails, the body stays where it is.
            if (IsSafeServer()) netPosition.Value = targetGroundPos;
        }
    }
}
