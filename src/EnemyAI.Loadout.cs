/*
 * Handles an enemy's reactions to suppression and shared alerts, picks its skin, chooses its
 * loadout and plays its sounds. Suppression, crouch changes and alerts act only when IsSafeServer
 * passes. AlertNearbyAllies walks the shared _activeBotsRegistry and calls ReceiveTacticalAlert on
 * each living ally in range, which updates that ally's memory of the player. Skins come from the
 * biome pools given by HighwayManager first, then from the arrays set by ApplyBiomeSkins.
 * UpdateWeaponVisual indexes the tier weapon list and, on the server, equips that weapon once,
 * then picks a magazine, then ammo that may fall back to the magazine's template.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public partial class EnemyAI : NetworkBehaviour {
    /// <summary>
    /// Ignored for dead bots and kamikazes. The end time is stored as an absolute Time.time
    /// deadline, and aim focus is knocked back at once.
    /// </summary>
    public void ApplySuppression(float duration = 3.0f) {
        if (!IsSafeServer() || currentAction.Value == ActionState.Dead || archetype.Value == AIState.Kamikaze) return;
        // Breacher and Heavy roles shrug off most suppression: the duration drops to 40%.
        if (specialistRole.Value == CombatRole.Breacher_Rusher || specialistRole.Value == CombatRole.Heavy_Suppressor) duration *= 0.4f;
        // With the default 3 s, an elite is suppressed 3 × 0.45 = 1.35 s, a Tier2 2.25 s and any
        // other tier 3.45 s. An elite Breacher gets 3 × 0.4 × 0.45 = 0.54 s.
        float toleranceMultiplier = currentTier.Value == EnemyTier.Tier3_Elite ? 0.45f : currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.75f : 1.15f;
        _suppressionTimer = Time.time + (duration * toleranceMultiplier);
        _isSuppressed = true;
        // Focus loses 0.35 but stays at or above 0.2, so 0.9 becomes 0.55 and 0.5 becomes 0.2.
        _aimFocusProgress = Mathf.Max(0.2f, _aimFocusProgress - 0.35f);
        // Suppression forces a crouch and locks it for 1.5 s, unless a previous crouch change is
        // still inside its own lock.
        SetCrouchControlled(true, 1.5f);
    }

    /// <summary>
    /// Only a real change of state writes the networked crouchesInCombat and starts a new lock of
    /// minLockDuration seconds. A change requested during a lock is dropped, not queued, so the
    /// caller must ask again later.
    /// </summary>
    void SetCrouchControlled(bool wantCrouch, float minLockDuration = 1.2f) {
        if (!IsSafeServer()) return;
        if (Time.time < _crouchChangeCooldown && _desiredCrouchState != wantCrouch) return;
        if (_desiredCrouchState != wantCrouch) {
            _desiredCrouchState = wantCrouch;
            crouchesInCombat.Value = wantCrouch;
            _crouchChangeCooldown = Time.time + minLockDuration;
        }
    }

    /// <summary>
    /// Only the first alert seeds memory and a target. Later alerts only nudge the last known
    /// position, and only while the bot cannot see the player. A seated bot close enough may also
    /// schedule a car exit.
    /// </summary>
    public void ReceiveTacticalAlert(Vector3 reportedPlayerPos, Transform reportedTarget) {
        // Peaceful enemies never react to alerts.
        if (!IsSafeServer() || currentAction.Value == ActionState.Dead || archetype.Value == AIState.Peaceful) return;
        if (!_hasMemoryOfPlayer) {
            _hasMemoryOfPlayer = true;
            _lastKnownPlayerPos = reportedPlayerPos;
            _lastSeenPlayerTime = Time.time;
            // An existing target is never replaced, and a null reportedTarget leaves the target
            // empty while the position is still recorded.
            if (_targetPlayer == null && reportedTarget != null) {
                _targetPlayer = reportedTarget;
                _targetPlayerCombat = reportedTarget.GetComponent<PlayerCombat>();
                _targetPlayerController = reportedTarget.GetComponent<PlayerController>();
            }
        } else if (!_hasVisualOnPlayer) {
            // Blends 75% toward the report, so a memory at (0,0,0) with a report at (10,0,0)
            // becomes (7.5,0,0). With line of sight the report is ignored.
            _lastKnownPlayerPos = Vector3.Lerp(_lastKnownPlayerPos, reportedPlayerPos, 0.75f);
            _lastSeenPlayerTime = Time.time;
        }
        // A negative _delayedCarExitTimer means no exit is pending, so repeated alerts do not push
        // back an exit already scheduled.
        if (currentAction.Value == ActionState.Seated && _delayedCarExitTimer < 0f) {
            if (_carAmbushStyle == CarAmbushStyle.StandardWatch || _carAmbushStyle == CarAmbushStyle.Opportunist) {
                // Only reports within 90% of detectionRadius count, for example 18 units when the
                // radius is 20.
                if (Vector3.Distance(transform.position, reportedPlayerPos) <= detectionRadius * 0.9f) {
                    // The random 0.15–0.85 s delay staggers exits so bots in the same car do not
                    // leave in the same frame.
                    _delayedCarExitTimer = Time.time + Random.Range(0.15f, 0.85f);
                }
            }
        }
    }

    // --- ВОЕННЫЙ ПРОТОКОЛ ЭСКАЛАЦИИ (ПРИЗЫВ ГРУППЫ В БОЙ) ---
    void AlertNearbyAllies(Vector3 playerPos, float radius = 26f) {
        if (!IsSafeServer()) return;
        // Squared distances avoid a square root per ally and give the same in-range result.
        float sqrRadius = radius * radius;
        for (int i = 0; i < _activeBotsRegistry.Count; i++) {
            EnemyAI ally = _activeBotsRegistry[i];
            // Bots parked below y = -100 are treated as inactive and skipped along with null, dead
            // and self entries.
            if (ally == null || ally == this || ally.transform.position.y < -100f || ally.currentAction.Value == ActionState.Dead) continue;
            if ((ally.transform.position - transform.position).sqrMagnitude <= sqrRadius) {
                // Passes this bot's own target, which may be null. Receivers do not call
                // AlertNearbyAllies themselves, so an alert spreads only one hop.
                ally.ReceiveTacticalAlert(playerPos, _targetPlayer);
            }
        }
    }

    /// <summary>
    /// A null or empty array leaves the current pool for that slot in place, so callers can replace
    /// only some tiers. The skin is re-picked at once.
    /// </summary>
    public void ApplyBiomeSkins(EnemySkinConfig[] tier1Skins, EnemySkinConfig[] tier2Skins, EnemySkinConfig[] tier3Skins, EnemySkinConfig[] exploderSkins) {
        if (tier1Skins != null && tier1Skins.Length > 0) skinsTier1 = tier1Skins;
        if (tier2Skins != null && tier2Skins.Length > 0) skinsTier2 = tier2Skins;
        if (tier3Skins != null && tier3Skins.Length > 0) skinsTier3 = tier3Skins;
        if (exploderSkins != null && exploderSkins.Length > 0) skinsExploder = exploderSkins;
        ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze);
    }

    /// <summary>
    /// Pool priority is Peaceful, then exploder, then Tier3, Tier2 and finally Tier1, each taken
    /// only if non-empty. The biome at the bot's z takes precedence over the instance arrays.
    /// </summary>
    void ApplySkinForTier(EnemyTier tier, bool isExploder) {
        if (spriteRenderer == null) return;
        EnemySkinConfig[] activePool = null;
        if (HighwayManager.Instance != null) {
            BiomeData biome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
            if (biome != null) {
                // Peaceful enemies take the Tier1 pool whatever their tier.
                if (archetype.Value == AIState.Peaceful && biome.biomeSkinsTier1 != null && biome.biomeSkinsTier1.Length > 0) activePool = biome.biomeSkinsTier1;
                else if (isExploder && biome.biomeSkinsExploder != null && biome.biomeSkinsExploder.Length > 0) activePool = biome.biomeSkinsExploder;
                else if (tier == EnemyTier.Tier3_Elite && biome.biomeSkinsTier3 != null && biome.biomeSkinsTier3.Length > 0) activePool = biome.biomeSkinsTier3;
                else if (tier == EnemyTier.Tier2_Mercenary && biome.biomeSkinsTier2 != null && biome.biomeSkinsTier2.Length > 0) activePool = biome.biomeSkinsTier2;
                else if (biome.biomeSkinsTier1 != null && biome.biomeSkinsTier1.Length > 0) activePool = biome.biomeSkinsTier1;
            }
        }
        // Falls back to the instance arrays when no biome pool applied. A Peaceful bot takes
        // skinsTier1 even if it is empty, and then no skin is applied.
        if (activePool == null || activePool.Length == 0) {
            if (archetype.Value == AIState.Peaceful) activePool = skinsTier1;
            else if (isExploder && skinsExploder != null && skinsExploder.Length > 0) activePool = skinsExploder;
            else if (tier == EnemyTier.Tier3_Elite && skinsTier3 != null && skinsTier3.Length > 0) activePool = skinsTier3;
            else if (tier == EnemyTier.Tier2_Mercenary && skinsTier2 != null && skinsTier2.Length > 0) activePool = skinsTier2;
            else if (skinsTier1 != null && skinsTier1.Length > 0) activePool = skinsTier1;
        }
        if (activePool != null && activePool.Length > 0) {
            // The index comes from NetworkObjectId rather than Random, so every peer picks the
            // same skin. Id 13 with a pool of 4 gives index 1.
            int selectedIndex = (int)(NetworkObjectId % (ulong)activePool.Length);
            EnemySkinConfig chosen = activePool[selectedIndex];
            spriteRenderer.sprite = chosen.skinSprite;
            // Scales at or below 0.01 are treated as unset and replaced by 0.25.
            float appliedScale = chosen.scale <= 0.01f ? 0.25f : chosen.scale;
            _baseScale = new Vector3(appliedScale, appliedScale, appliedScale);
            // Seated or dead bots keep their current visual scale, but _baseScale is still updated
            // for later use.
            if (currentAction.Value != ActionState.Seated && currentAction.Value != ActionState.Dead && visualsTransform != null) {
                visualsTransform.localScale = _baseScale;
            }
            // The collider follows the scaled sprite bounds: a 2 × 4 sprite at scale 0.5 gives
            // height 2, radius min(1, 2) × 0.35 = 0.35 and centre y equal to the sprite centre ×
            // 0.5.
            if (spriteRenderer.sprite != null && _col != null) {
                Vector2 dims = spriteRenderer.sprite.bounds.size * appliedScale;
                _baseColliderHeight = dims.y;
                _col.height = _baseColliderHeight;
                _col.radius = Mathf.Min(dims.x, dims.y) * 0.35f;
                _baseColliderCenterY = spriteRenderer.sprite.bounds.center.y * appliedScale;
                _col.center = new Vector3(0f, _baseColliderCenterY, 0f);
            }
        }
        // Runs even when no skin was found.
        FixWeaponSortingOrder();
    }

    /// <summary>
    /// Plays nothing without a spatial source, a clip or an economy profile. An unrecognised type
    /// keeps a base volume of 1 before normalisation.
    /// </summary>
    public void PlayEnemySound(AudioClip clip, string type) {
        if (spatialSource == null || clip == null || EconomyManager.Profile == null) return;
        float baseVol = 1.0f;
        if (type == "Move") baseVol = EconomyManager.Profile.enemyMoveVol;
        else if (type == "Hit") baseVol = EconomyManager.Profile.enemyHitVol;
        else if (type == "Weapon") baseVol = EconomyManager.Profile.enemyWpnVol;
        // A ±4% pitch spread keeps repeated clips from sounding identical.
        spatialSource.pitch = Random.Range(0.96f, 1.04f);
        baseVol *= AudioNormalizer.GetGain(clip);
        spatialSource.PlayOneShot(clip, baseVol);
    }

    /// <summary>
    /// Sent to everyone, so each peer, the host included, picks its own random clip. vaultSound is
    /// used when no jump sounds exist.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayEnemyJumpRpc() {
        AudioClip clip = (jumpSounds != null && jumpSounds.Length > 0) ? jumpSounds[Random.Range(0, jumpSounds.Length)] : vaultSound;
        if (clip != null) PlayEnemySound(clip, "Move");
    }

    [Rpc(SendTo.Everyone)]
    private void PlayEnemyLandRpc() {
        // Prefers a land clip and falls back to a random footstep, or stays silent if both arrays
        // are empty.
        AudioClip landPool = (landSounds != null && landSounds.Length > 0) ? landSounds[Random.Range(0, landSounds.Length)] : null;
        if (landPool != null) PlayEnemySound(landPool, "Move");
        else if (footstepSounds != null && footstepSounds.Length > 0) PlayEnemySound(footstepSounds[Random.Range(0, footstepSounds.Length)], "Move");
    }

    public void PlayWeaponShellCasing(WeaponData wd) {
        if (wd == null) return;
        // Only one casing sound plays at a time, and a new one is skipped rather than queued.
        if (_casingSource != null && _casingSource.isPlaying) return; 
        AudioClip casingClip = wd.GetRandomShellCasingClip();
        if (casingClip == null) return;
        // The delay is clamped to at least 0.02 s so the casing never lands in the same instant as
        // the shot.
        StartCoroutine(ShellCasingDropRoutine(casingClip, Mathf.Max(0.02f, wd.shellDropDelay)));
    }

    IEnumerator ShellCasingDropRoutine(AudioClip clip, float delay) {
        yield return new WaitForSeconds(delay);
        if (clip == null) yield break;
        // Checked again after the wait because another casing may have started during the delay.
        if (_casingSource != null && _casingSource.isPlaying) yield break;
        float shellVol = EconomyManager.Profile != null ? EconomyManager.Profile.shellCasingVol : 1f;
        float wpnVol = EconomyManager.Profile != null ? EconomyManager.Profile.enemyWpnVol : 1f;
        float finalBaseVol = shellVol * wpnVol;
        // The product of two profile volumes, both 1 when there is no profile. Near-zero results
        // skip playback entirely.
        if (finalBaseVol <= 0.001f) yield break;
        Vector3 drop = weaponTransform != null ? weaponTransform.position : transform.position;
        if (_casingSource != null) {
            _casingSource.transform.position = drop;
            _casingSource.pitch = Random.Range(0.94f, 1.06f);
            // Uses clip plus Play rather than PlayOneShot, so isPlaying reflects this casing and
            // the busy checks above work.
            _casingSource.clip = clip;
            _casingSource.volume = finalBaseVol;
            _casingSource.Play();
        }
    }

    /// <summary>
    /// Rate-limited by _nextCombatShoutTime. force bypasses the wait, but the next time is still
    /// rescheduled.
    /// </summary>
    void ShoutingTacticalVoice(bool force = false) {
        if (Time.time < _nextCombatShoutTime && !force) return;
        // Kamikazes scream every 1.8–3.5 s, others shout every 5–11 s.
        float minInterval = archetype.Value == AIState.Kamikaze ? 1.8f : 5.0f;
        float maxInterval = archetype.Value == AIState.Kamikaze ? 3.5f : 11.0f;
        _nextCombatShoutTime = Time.time + Random.Range(minInterval, maxInterval);
        AudioClip[] targetPool = null;
        if (archetype.Value == AIState.Kamikaze) targetPool = voiceKamikazeScream;
        else if (currentTier.Value == EnemyTier.Tier1_Scavenger) targetPool = voiceCombatT1;
        else if (currentTier.Value == EnemyTier.Tier2_Mercenary) targetPool = voiceCombatT2;
        else if (currentTier.Value == EnemyTier.Tier3_Elite) targetPool = voiceCombatT3;
        // A tier with no voice pool, or an empty pool, stays silent while still consuming the
        // interval.
        if (targetPool != null && targetPool.Length > 0) {
            // Voice clips are mixed with the enemy weapon volume.
            PlayEnemySound(targetPool[Random.Range(0, targetPool.Length)], "Weapon");
        }
    }

    // --- АВТОМАТИЧЕСКИЙ КАТАЛОГ ОРУЖИЯ ВСЕХ ТИРОВ ---
    List<WeaponData> GetWeaponsForTier(EnemyTier tier) {
        // The catalog is built before the tier lists are read.
        BuildAutoCatalog();
        List<WeaponData> pool = tier == EnemyTier.Tier3_Elite ? _t3Weapons : tier == EnemyTier.Tier2_Mercenary ? _t2Weapons : _t1Weapons;
        // A non-empty catalog list is returned as the same instance, so callers must not modify
        // it.
        if (pool != null && pool.Count > 0) return pool;
        // Фоллбэк запрашиваем локально, если каталог пуст
        List<WeaponData> generatedPool = new List<WeaponData>();
        // The fallback is rebuilt on every call from NetworkMenu's availableWeapons and is not
        // cached.
        NetworkMenu menu = Object.FindFirstObjectByType<NetworkMenu>();
        if (menu != null && menu.availableWeapons != null) {
            // Maps Tier3, Tier2 and other tiers to WeaponTier values 2, 1 and 0.
            WeaponTier reqTier = (WeaponTier)(tier == EnemyTier.Tier3_Elite ? 2 : tier == EnemyTier.Tier2_Mercenary ? 1 : 0);
            foreach (WeaponData w in menu.availableWeapons) {
                if (w != null && w.weaponTier == reqTier) generatedPool.Add(w);
            }
            // Ordinal sort by name makes index positions independent of availableWeapons order,
            // since UpdateWeaponVisual selects weapons by index.
            generatedPool.Sort((a, b) => string.CompareOrdinal(a.itemName, b.itemName));
        }
        return generatedPool;
    }

    // --- РОЛЕВАЯ МАТРИЦА ВЫБОРА ОРУЖИЯ ---
    WeaponData PickWeightedWeaponForRole(List<WeaponData> pool, CombatRole role, EnemyTier tier) {
        if (pool == null || pool.Count == 0) return null;
        Dictionary<WeaponCategory, List<WeaponData>> byCategory = new Dictionary<WeaponCategory, List<WeaponData>>();
        // Every enum value gets a list, so later lookups by category never miss.
        foreach (WeaponCategory cat in System.Enum.GetValues(typeof(WeaponCategory))) byCategory[cat] = new List<WeaponData>();
        foreach (WeaponData w in pool) {
            if (w != null && byCategory.ContainsKey(w.category)) byCategory[w.category].Add(w);
        }
        // These defaults apply to roles not named in the switch below.
        float wAssault = 40f, wSmg = 25f, wPistol = 10f, wLmg = 8f, wShotgun = 10f, wSniper = 7f;
        switch (role) {
            case CombatRole.Breacher_Rusher: wShotgun = 55f; wSmg = 40f; wAssault = 5f; wPistol = 0f; wLmg = 0f; wSniper = 0f; break;
            case CombatRole.Heavy_Suppressor: wLmg = 65f; wAssault = 35f; wSmg = 0f; wShotgun = 0f; wPistol = 0f; wSniper = 0f; break;
            case CombatRole.Ghost_Flanker: wSmg = 55f; wAssault = 30f; wPistol = 15f; wShotgun = 0f; wLmg = 0f; wSniper = 0f; break;
            case CombatRole.Marksman_Sniper: wSniper = 75f; wAssault = 25f; wSmg = 0f; wShotgun = 0f; wPistol = 0f; wLmg = 0f; break;
            case CombatRole.Stalker_Ambusher: wSmg = 45f; wShotgun = 35f; wPistol = 20f; wAssault = 0f; wSniper = 0f; wLmg = 0f; break;
            case CombatRole.Grenadier_Demo:
            case CombatRole.Riot_Tactician: wAssault = 60f; wSmg = 25f; wShotgun = 10f; wLmg = 5f; wPistol = 0f; wSniper = 0f; break;
        }
        // Elites rarely carry pistols (weight × 0.1), and Tier1 adds 15, so a Tier1 Breacher has
        // pistol weight 15 instead of 0.
        if (tier == EnemyTier.Tier3_Elite) wPistol *= 0.1f; else if (tier == EnemyTier.Tier1_Scavenger) wPistol += 15f; 
        // Marksman and Sniper categories share the sniper weight.
        var weights = new List<KeyValuePair<WeaponCategory, float>> {
            new KeyValuePair<WeaponCategory, float>(WeaponCategory.Assault, wAssault), new KeyValuePair<WeaponCategory, float>(WeaponCategory.SMG, wSmg),
            new KeyValuePair<WeaponCategory, float>(WeaponCategory.Pistol, wPistol), new KeyValuePair<WeaponCategory, float>(WeaponCategory.LMG, wLmg),
            new KeyValuePair<WeaponCategory, float>(WeaponCategory.Shotgun, wShotgun), new KeyValuePair<WeaponCategory, float>(WeaponCategory.Marksman, wSniper),
            new KeyValuePair<WeaponCategory, float>(WeaponCategory.Sniper, wSniper)
        };
        float total = 0f;
        // Only categories present in the pool add to the total. If the pool holds only Assault and
        // SMG with default weights, the total is 65: a roll of 30 gives Assault and a roll of 50
        // gives SMG.
        foreach (var item in weights) if (byCategory[item.Key].Count > 0) total += item.Value;
        // When every present category has zero weight, the pick is uniform over the whole pool.
        if (total <= 0f) return pool[Random.Range(0, pool.Count)];
        float roll = Random.Range(0f, total);
        float cumulative = 0f;
        foreach (var item in weights) {
            if (byCategory[item.Key].Count == 0) continue;
            cumulative += item.Value;
            if (roll <= cumulative) {
                List<WeaponData> catPool = byCategory[item.Key];
                return catPool[Random.Range(0, catPool.Count)];
            }
        }
        // Reached only if float rounding leaves the roll above the final cumulative sum.
        return pool[Random.Range(0, pool.Count)];
    }

    // --- ВЫБОР СОВМЕСТИМОГО МАГАЗИНА И ПАТРОНОВ ---
    MagazineData PickMagazineForWeapon(WeaponData weapon, EnemyTier tier) {
        // Returns null for weapons that need no magazine.
        if (weapon == null || weapon.noMagazineRequired) return null;
        BuildAutoCatalog();
        AmmoCategory targetCategory = weapon.GetEffectiveAmmoCategory();
        // Heavy Suppressors always use the Tier3 magazine pool.
        EnemyTier lookupTier = (specialistRole.Value == CombatRole.Heavy_Suppressor) ? EnemyTier.Tier3_Elite : tier;
        Dictionary<AmmoCategory, List<MagazineData>> pool = lookupTier == EnemyTier.Tier3_Elite ? _t3Magazines : lookupTier == EnemyTier.Tier2_Mercenary ? _t2Magazines : _t1Magazines;
        if (pool != null && pool.TryGetValue(targetCategory, out List<MagazineData> mags) && mags != null && mags.Count > 0) return mags[Random.Range(0, mags.Count)];
        // Fallback goes to Tier2 and then Tier1 by ammo category. Tier3 is never used as a
        // fallback.
        if (_t2Magazines.TryGetValue(targetCategory, out List<MagazineData> fallT2) && fallT2.Count > 0) return fallT2[Random.Range(0, fallT2.Count)];
        if (_t1Magazines.TryGetValue(targetCategory, out List<MagazineData> fallT1) && fallT1.Count > 0) return fallT1[Random.Range(0, fallT1.Count)];
        // Returns the weapon's default magazine, which may be null.
        return weapon.defaultMagazine as MagazineData;
    }

    /// <summary>
    /// Prefers an exact caliber match over an ammo-category match. Other tiers are searched only if
    /// neither search finds a box.
    /// </summary>
    ItemData PickAmmoForWeapon(WeaponData weapon, EnemyTier tier) {
        if (weapon == null) return null;
        BuildAutoCatalog();
        AmmoCategory targetCategory = weapon.GetEffectiveAmmoCategory();
        AmmoCaliber targetCaliber = weapon.caliber;
        List<ItemData> exactCaliberPool = new List<ItemData>();
        List<ItemData> categoryMatchPool = new List<ItemData>();
        // One candidate can be added to both lists, and only AmmoBox items count.
        void CollectMatching(List<ItemData> source) {
            if (source == null) return;
            foreach (ItemData candidate in source) {
                if (candidate == null || candidate.type != ItemType.AmmoBox) continue;
                // A weapon with caliber None never fills the exact-caliber list.
                if (targetCaliber != AmmoCaliber.None && candidate.caliber == targetCaliber) exactCaliberPool.Add(candidate);
                if (candidate.GetEffectiveAmmoCategory() == targetCategory) categoryMatchPool.Add(candidate);
            }
        }
        // The fallback tier is Tier2 for both Tier3 and Tier1, and Tier1 for Tier2.
        if (tier == EnemyTier.Tier3_Elite) {
            CollectMatching(_t3Ammo);
            if (exactCaliberPool.Count == 0 && categoryMatchPool.Count == 0) CollectMatching(_t2Ammo);
        } else if (tier == EnemyTier.Tier2_Mercenary) {
            CollectMatching(_t2Ammo);
            if (exactCaliberPool.Count == 0 && categoryMatchPool.Count == 0) CollectMatching(_t1Ammo);
        } else {
            CollectMatching(_t1Ammo);
            if (exactCaliberPool.Count == 0 && categoryMatchPool.Count == 0) CollectMatching(_t2Ammo);
        }
        if (exactCaliberPool.Count > 0) return exactCaliberPool[Random.Range(0, exactCaliberPool.Count)];
        if (categoryMatchPool.Count > 0) return categoryMatchPool[Random.Range(0, categoryMatchPool.Count)];
        // Depends on _equippedMagazine, so the magazine must be chosen before the ammo.
        if (_equippedMagazine != null && _equippedMagazine.ammoBoxTemplate != null) return _equippedMagazine.ammoBoxTemplate;
        if (weapon.defaultMagazine != null && weapon.defaultMagazine.ammoBoxTemplate != null) return weapon.defaultMagazine.ammoBoxTemplate;
        return weapon.ammoBoxTemplate;
    }

    /// <summary>
    /// Returns the capacity from the fitted magazine first, then the default magazine, then the
    /// weapon. The fallbacks never go below 1, including when no weapon is equipped.
    /// </summary>
    int GetActiveMaxMagazineCapacity() {
        if (_equippedWeapon == null) return 1;
        if (_equippedWeapon.noMagazineRequired) return Mathf.Max(1, _equippedWeapon.maxCapacity);
        if (_equippedMagazine != null && _equippedMagazine.maxCapacity > 0) return _equippedMagazine.maxCapacity;
        if (_equippedWeapon.defaultMagazine != null && _equippedWeapon.defaultMagazine.maxCapacity > 0) return _equippedWeapon.defaultMagazine.maxCapacity;
        return Mathf.Max(1, _equippedWeapon.maxCapacity); 
    }

    /// <summary>
    /// A negative index hides the weapon. An index beyond the pool changes nothing.
    /// </summary>
    void UpdateWeaponVisual(int index) {
        if (weaponSpriteRenderer == null || weaponTransform == null) return;
        if (index < 0) { weaponSpriteRenderer.enabled = false; return; }
        List<WeaponData> pool = GetWeaponsForTier(currentTier.Value);
        if (pool != null && index < pool.Count) {
            WeaponData w = pool[index];
            if (w != null && w.icon != null) {
                Rect r = new Rect(0, 0, w.icon.width, w.icon.height);
                // Creates a new sprite from the full icon with a centred pivot on every call.
                weaponSpriteRenderer.sprite = Sprite.Create(w.icon, r, new Vector2(0.5f, 0.5f));
                weaponTransform.localScale = new Vector3(weaponScale, weaponScale, weaponScale);
                FixWeaponSortingOrder();
                // The loadout is picked only on the server and only once. The magazine comes
                // before ammo so PickAmmoForWeapon can fall back to its box template.
                if (IsSafeServer() && _equippedWeapon == null) {
                    _equippedWeapon = w;
                    _equippedMagazine = PickMagazineForWeapon(_equippedWeapon, currentTier.Value);
                    _equippedAmmo = PickAmmoForWeapon(_equippedWeapon, currentTier.Value);
                    _equippedWeaponAttachments = GenerateRandomAttachmentsForWeapon(_equippedWeapon, currentTier.Value);
                }
            }
        }
    }
}
