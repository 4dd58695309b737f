/*
 * Handles an enemy's death, its kamikaze explosion and the looting of its corpse. Die sets the
 * replicated action to Dead, freezes physics and navigation and restyles the body. Its server
 * branch then pays credits, sends XP and adrenaline RPCs, records stats and fills the corpse's
 * LootContainer with rolled items. Kamikazes skip all of that and go through TriggerExplosion,
 * which damages nearby players and enemies by distance, broadcasts effects through
 * ExplosionClientRpc and sends the body far below the map. LootCorpseServerRpc and
 * ResetVisualsClientRpc later hide or restore the body on every peer.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.AI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering.Universal;

public partial class EnemyAI : NetworkBehaviour
{
    private void Die()
    {
        // Once the action is Dead, a repeated call returns here, so this method grants rewards, XP
        // and loot at most once per death.
        if (currentAction.Value == ActionState.Dead) return; 

        currentAction.Value = ActionState.Dead;   
        isWeaponDrawn.Value = false; 
        _burstsRemaining = 0; 
        
        // Making the body kinematic, disabling the agent and making the collider a trigger stops
        // the corpse moving or being pushed, while its collider still reports trigger overlaps.
        _rb.isKinematic = true;   
        _agent.enabled = false;   
        _col.isTrigger = true;    

        // A value of -1 means no loot layer is set, and the corpse then keeps its current layer.
        if (_lootLayer != -1) gameObject.layer = _lootLayer; 
        
        SnapCorpseToGround(); 

        // Ставим спрайт трупа, если камикадзе ещё не взорвался
        if (spriteRenderer != null && deadSprite != null && !_hasExploded)
        {
            // If a kamikaze has already exploded, its body is hidden, so the dead sprite is not
            // applied.
            spriteRenderer.sprite = deadSprite;
        }

        if (visualsTransform != null) 
        { 
            // The corpse sprite sits 0.1 units below its base local position, is scaled evenly by
            // deadSpriteScale and loses any tilt.
            visualsTransform.localPosition = _baseLocalPos + new Vector3(0, -0.1f, 0); 
            visualsTransform.localScale = new Vector3(deadSpriteScale, deadSpriteScale, deadSpriteScale); 
            visualsTransform.localRotation = Quaternion.identity;
        }

        // The state and visual changes above run on every caller, but everything below runs only
        // where IsSafeServer is true.
        if (IsSafeServer())
        {
            if (archetype.Value == AIState.Kamikaze) 
            {
                if (!_hasExploded) TriggerExplosion();
                // Returning here means a kamikaze death gives no credits, XP, stats or corpse
                // loot.
                return; 
            }

            PlayEnemySound(deathSound, "Hit"); 

            // Killing a civilian while the no-casualties challenge is on sets the shared
            // match-lost flag.
            if (archetype.Value == AIState.Peaceful && NetworkMenu.ChallengeNoCivilianCasualties)
            {
                PlayerCombat.IsMatchLost.Value = true;
            }

            // =========================================================
            // НАЧИСЛЕНИЕ СРЕДСТВ
            // =========================================================
            if (EconomyManager.Instance != null)
            {
                // The integer Random.Range excludes its upper bound, so a civilian costs 20 to 44
                // credits and any other archetype pays 65 to 239, sent to all clients.
                int rewardCredits = archetype.Value == AIState.Peaceful ? -UnityEngine.Random.Range(20, 45) : UnityEngine.Random.Range(65, 240);
                EconomyManager.Instance.AddMoneyToAllClientRpc(rewardCredits);
            }

            // =========================================================
            // НАЧИСЛЕНИЕ ОПЫТА
            // =========================================================
            if (archetype.Value != AIState.Peaceful) 
            {
                // The RPC goes to every peer, and each peer decides on its own whether it is the
                // killer.
                AwardKillXPClientRpc(_lastAttackerClientId);

                // =========================================================
                // АДРЕНАЛИНОВЫЙ РЕСЕТ ДЛЯ БРИЧЕРА
                // =========================================================
                if (_lastAttackerClientId != ulong.MaxValue && NetworkManager.Singleton != null)
                {
                    if (NetworkManager.Singleton.ConnectedClients.TryGetValue(_lastAttackerClientId, out var networkClient))
                    {
                        // The killer's player object must be within 8 units of the corpse.
                        if (networkClient.PlayerObject != null && Vector3.Distance(transform.position, networkClient.PlayerObject.transform.position) <= 8f)
                        {
                            TriggerBreacherAdrenalineClientRpc(_lastAttackerClientId);
                        }
                    }
                }

                // "Highway" is kept as the biome name when there is no HighwayManager or the
                // detected biome has no name.
                string deathBiome = "Highway";
                if (HighwayManager.Instance != null)
                {
                    BiomeData detected = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
                    if (detected != null && !string.IsNullOrEmpty(detected.biomeName)) deathBiome = detected.biomeName;
                }
                
                // The tier enum name is recorded as the kill's tier label.
                PlayerStatsManager.RecordKill(currentTier.Value.ToString(), deathBiome, "");

                // Фиксируем убийство солдата для дебрифинга
                MatchDebriefManager.RegisterKill();
            }

            // Loot is only rolled when the enemy carries a LootContainer, and every drop below is
            // added only on the server.
            LootContainer corpseContainer = GetComponent<LootContainer>();
            if (corpseContainer != null)
            {
                corpseContainer.isSearchable.Value = true;
                
                if (archetype.Value == AIState.Peaceful)
                {
                    corpseContainer.containerName = "CIVILIAN CORPSE";
                    MedkitData medToDrop = _equippedMedkit;
                    // A civilian with no medkit falls back to the first tier-1 med, if that list
                    // has any entries.
                    if (medToDrop == null && _t1Meds != null && _t1Meds.Count > 0) medToDrop = _t1Meds[0];

                    if (medToDrop != null)
                    {
                        int maxCap = medToDrop.maxCapacity > 0 ? medToDrop.maxCapacity : 50;
                        // Uses run from 60% of capacity up to full, because of the +1 upper bound.
                        // For example, a capacity of 50 gives 30 to 50, and a capacity of 0 or
                        // less counts as 50.
                        int uses = UnityEngine.Random.Range(Mathf.RoundToInt(maxCap * 0.6f), maxCap + 1);
                        // This return leaves Die after the civilian medkit drop. No other loot
                        // applies to civilians.
                        corpseContainer.AddGuaranteedDrop(medToDrop, uses, -1); return; 
                    }
                }
                else
                {
                    corpseContainer.containerName = "CORPSE";
                    
                    if (_equippedWeapon != null)
                    {
                        // Weapons flagged noMagazineRequired drop no magazine and get a second
                        // ammo stack instead.
                        bool isIntegratedWeapon = _equippedWeapon.noMagazineRequired;
                        
                        if (!isIntegratedWeapon)
                        {
                            ItemData magToDrop = _equippedMagazine != null ? _equippedMagazine : _equippedWeapon.defaultMagazine;
                            
                            if (magToDrop != null) 
                            { 
                                int magMax = Mathf.Max(1, magToDrop.maxCapacity); 
                                // For a 30-round magazine this gives 15 to 30 rounds. The clamp
                                // keeps the lower bound between 1 and magMax, so a 1-round
                                // magazine gives exactly 1.
                                int bulletsInMag = UnityEngine.Random.Range(Mathf.Clamp(Mathf.RoundToInt(magMax * 0.5f), 1, magMax), magMax + 1); 
                                corpseContainer.AddGuaranteedDrop(magToDrop, bulletsInMag, -1); 
                            }
                        }

                        ItemData ammoToDrop = _equippedAmmo != null ? _equippedAmmo : _equippedWeapon.ammoBoxTemplate;
                        if (ammoToDrop != null) 
                        { 
                            int maxCap = ammoToDrop.maxCapacity > 0 ? ammoToDrop.maxCapacity : 30; 
                            // Reserve ammo runs from 40% of capacity to full. For example, a
                            // capacity of 30 gives 12 to 30, and a capacity of 0 or less counts as
                            // 30.
                            int uses = UnityEngine.Random.Range(Mathf.Clamp(Mathf.RoundToInt(maxCap * 0.4f), 1, maxCap), maxCap + 1); 
                            corpseContainer.AddGuaranteedDrop(ammoToDrop, uses, -1); 
                            
                            if (isIntegratedWeapon)
                            {
                                // The extra stack for integrated weapons runs from 30% to full.
                                // With a capacity of 30 that is 9 to 30, added as a second
                                // separate drop of the same item.
                                int extraReserve = UnityEngine.Random.Range(Mathf.Clamp(Mathf.RoundToInt(maxCap * 0.3f), 1, maxCap), maxCap + 1);
                                corpseContainer.AddGuaranteedDrop(ammoToDrop, extraReserve, -1);
                            }
                        }

                        // Elite enemies drop their weapon 28% of the time, mercenaries 16%, and
                        // every other tier 8%.
                        float weaponDropChance = currentTier.Value == EnemyTier.Tier3_Elite ? 0.28f :
                                                 currentTier.Value == EnemyTier.Tier2_Mercenary ? 0.16f : 0.08f;

                        if (UnityEngine.Random.value < weaponDropChance)
                        {
                            if (isIntegratedWeapon)
                            {
                                int weaponMax = Mathf.Max(1, _equippedWeapon.maxCapacity);
                                int bulletsInWeapon = UnityEngine.Random.Range(Mathf.Clamp(Mathf.CeilToInt(weaponMax * 0.5f), 1, weaponMax), weaponMax + 1);
                                // An integrated weapon drops with its rolled bullet count as the
                                // amount and -2 as the third argument. A magazine weapon drops as
                                // one item whose third argument is the rolled magazine condition.
                                corpseContainer.AddGuaranteedDrop(_equippedWeapon, bulletsInWeapon, -2, _equippedWeaponAttachments); 
                            }
                            else
                            {
                                int activeMagMax = GetActiveMaxMagazineCapacity();
                                // With an active capacity of 30, CeilToInt(12) gives a range of 12
                                // to 30.
                                int activeMagCondition = UnityEngine.Random.Range(Mathf.Clamp(Mathf.CeilToInt(activeMagMax * 0.4f), 1, activeMagMax), activeMagMax + 1);
                                corpseContainer.AddGuaranteedDrop(_equippedWeapon, 1, activeMagCondition, _equippedWeaponAttachments); 
                            }
                        }
                    }
                    
                    // Each extra item is rolled independently and needs remaining charges: medkit
                    // 50%, armor repair 45%, explosive 40%, and armor 38% with no count check.
                    if (_equippedMedkit != null && _medkitsRemaining > 0 && UnityEngine.Random.value < 0.5f) 
                    { 
                        int maxCap = _equippedMedkit.maxCapacity > 0 ? _equippedMedkit.maxCapacity : 50; 
                        int uses = UnityEngine.Random.Range(Mathf.RoundToInt(maxCap * 0.6f), maxCap + 1); 
                        corpseContainer.AddGuaranteedDrop(_equippedMedkit, uses, -1); 
                    }

                    if (_equippedArmorRepair != null && _armorRepairsRemaining > 0 && UnityEngine.Random.value < 0.45f) 
                    { 
                        int maxCap = _equippedArmorRepair.maxCapacity > 0 ? _equippedArmorRepair.maxCapacity : 50; 
                        int uses = UnityEngine.Random.Range(Mathf.RoundToInt(maxCap * 0.6f), maxCap + 1); 
                        corpseContainer.AddGuaranteedDrop(_equippedArmorRepair, uses, -1); 
                    }

                    if (_equippedExplosive != null && _explosivesRemaining > 0 && UnityEngine.Random.value < 0.40f)
                    {
                        corpseContainer.AddGuaranteedDrop(_equippedExplosive, 1, -1);
                    }

                    if (_equippedArmor != null && UnityEngine.Random.value < 0.38f) 
                    { 
                        // The armor drops with the larger of half its durability and
                        // _currentArmorHits. For example, durability 40 and 12 hits gives max(20,
                        // 12) = 20.
                        int dropAmmo = Mathf.Max(Mathf.RoundToInt(_equippedArmor.armorDurability * 0.5f), _currentArmorHits);
                        corpseContainer.AddGuaranteedDrop(_equippedArmor, dropAmmo, -1); 
                    }
                }
            }
        }
    }

    [Rpc(SendTo.Everyone)]
    void TriggerBreacherAdrenalineClientRpc(ulong killerClientId)
    {
        // Every peer receives this, but only the killer's peer acts, and only when its local
        // operator class is Breacher.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == killerClientId)
        {
            if (NetworkManager.Singleton.LocalClient != null && NetworkManager.Singleton.LocalClient.PlayerObject != null)
            {
                PlayerCombat localCombat = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerCombat>();
                PlayerController localCtrl = NetworkManager.Singleton.LocalClient.PlayerObject.GetComponent<PlayerController>();
                
                if (localCombat != null && localCombat.currentOperatorClass == OperatorClass.Breacher && localCtrl != null)
                {
                    localCtrl.ResetStaminaDelayOnKill();
                }
            }
        }
    }

    [Rpc(SendTo.Everyone)]
    void AwardKillXPClientRpc(ulong killerClientId)
    {
        if (EconomyManager.Instance != null)
        {
            // Without a NetworkManager the local id is taken as 0. The killer's peer gets 120 XP
            // and every other peer 15.
            if ((NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0) == killerClientId)
            {
                EconomyManager.Instance.AddXPLocal(120);
            }
            else
            {
                EconomyManager.Instance.AddXPLocal(15);
            }
        }
    }
    private void TriggerExplosion()
    {
        // The flag is set before any other work, so repeated calls, including the one from Die,
        // detonate only once.
        if (_hasExploded) return;
        _hasExploded = true;

        Vector3 explosionPos = transform.position;
        // Effects are broadcast before damage, using the position captured before the body is
        // moved away.
        ExplosionClientRpc(explosionPos);

        Collider[] colliders = Physics.OverlapSphere(explosionPos, explosionRadius);
        // A target with several colliders appears several times in the overlap results, so this
        // set limits each object to one hit.
        HashSet<GameObject> damagedTargets = new HashSet<GameObject>();

        foreach (var col in colliders)
        {
            // The player check comes first, so a collider under both a player and an enemy is
            // treated as a player.
            PlayerCombat hitPlayer = col.GetComponentInParent<PlayerCombat>();
            EnemyAI hitEnemy = col.GetComponentInParent<EnemyAI>();

            if (hitPlayer != null)
            {
                if (!damagedTargets.Contains(hitPlayer.gameObject))
                {
                    damagedTargets.Add(hitPlayer.gameObject);
                    float distance = Vector3.Distance(explosionPos, hitPlayer.transform.position);
                    // Damage falls off linearly to zero at the radius. With radius 10 and distance
                    // 4, the factor is 0.6, so a max damage of 100 deals 60.
                    float linearFactor = 1f - Mathf.Clamp01(distance / explosionRadius);
                    
                    float calculatedHealthDamage = explosionMaxDamage * linearFactor;
                    float calculatedArmorDamage = explosionArmorDamage * linearFactor;
                    
                    // Hits of 5 or less are dropped. With radius 10 and max damage 100, nothing
                    // past 9.5 units takes damage.
                    if (calculatedHealthDamage > 5f) 
                    {
                        hitPlayer.TakeExplosionHitServerRpc(calculatedHealthDamage, explosionPenetration, calculatedArmorDamage);
                    }
                }
            }
            else if (hitEnemy != null && hitEnemy != this)
            {
                // The exploding enemy is excluded above, so it never damages itself.
                if (!damagedTargets.Contains(hitEnemy.gameObject))
                {
                    damagedTargets.Add(hitEnemy.gameObject);
                    float distance = Vector3.Distance(explosionPos, hitEnemy.transform.position);
                    float calculatedDamage = explosionMaxDamage * (1f - Mathf.Clamp01(distance / explosionRadius));
                    
                    if (calculatedDamage > 5f) hitEnemy.TakeDamage(calculatedDamage, explosionPenetration);
                }
            }
        }

        // The body goes to y = -2000, netPosition is written so the replicated position follows,
        // and the corpse is marked looted so it cannot be searched.
        transform.position = new Vector3(0, -2000, 0);
        netPosition.Value = transform.position;
        isCorpseLooted.Value = true;
    }

    [Rpc(SendTo.Everyone)]
    void ExplosionClientRpc(Vector3 pos)
    {
        float masterVolume = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
        float explosionVolume = EconomyManager.Profile != null ? EconomyManager.Profile.explosionVol : 1f;
        // Effective volume is the world volume times the explosion volume, each defaulting to 1
        // without a profile.
        float calculatedExplosionVol = masterVolume * explosionVolume;

        // 1. ЗВУК ВЗРЫВА
        if (explosionSound != null)
        {
            GameObject soundObj = new GameObject("KamikazeExplosionSound");
            soundObj.transform.position = pos;
            AudioSource src = soundObj.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 6f;
            src.maxDistance = 55f;
            src.dopplerLevel = 0f;
            src.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            src.PlayOneShot(explosionSound, calculatedExplosionVol);
            // The temporary sound object is destroyed half a second after the clip ends.
            Destroy(soundObj, explosionSound.length + 0.5f);
        }

        // 2. ВИЗУАЛЬНЫЙ ВЗРЫВ (VFX)
        if (explosionVfxPrefab != null)
        {
            GameObject fx = Instantiate(explosionVfxPrefab, pos, Quaternion.identity);
            ExplosionFX vfxScript = fx.GetComponent<ExplosionFX>();
            
            if (vfxScript != null)
            {
                // The VFX script receives only masterVolume, not the combined volume used for the
                // sound.
                vfxScript.PlayEffect(null, masterVolume, null);
            }
            else
            {
                // Without an ExplosionFX component, the effect object is removed after 3 seconds.
                Destroy(fx, 3f);
            }
        }

        // 3. СТАТИЧЕСКИЙ СПАВН СЛЕДА СВОИМ ПРЕФАБОМ
        if (kamikazeScorchPrefab != null)
        {
            ExplosionFX.SpawnGroundScorchStatic(
                pos, 
                kamikazeScorchPrefab, 
                kamikazeScorchScale,       // Используем настройку из Инспектора
                kamikazeScorchHeightOffset
            );
        }

        // 4. КОНТУЗИЯ
        if (kamikazeConcussionSound != null)
        {
            ExplosionFX.TriggerConcussionStatic(
                pos, 
                kamikazeConcussionSound, 
                kamikazeConcussionRadius, 
                kamikazeConcussionIntensity
            );
        }

        // 5. СКРЫВАЕМ ТЕЛО КАМИКАДЗЕ
        if (spriteRenderer != null) spriteRenderer.enabled = false;
        // The renderers and collider are hidden the same way HideCorpseVisuals does, so the
        // kamikaze body vanishes on every peer.
        if (weaponSpriteRenderer != null) weaponSpriteRenderer.enabled = false;
        if (_col != null) _col.enabled = false;
    }

    [Rpc(SendTo.Everyone)]
    private void PlayHealSoundRpc()
    {
        // Because this is sent to everyone, each peer plays the heal sound locally.
        if (healSound != null) PlayEnemySound(healSound, "Hit"); 
    }

    public void HideCorpseVisuals()
    {
        if (spriteRenderer != null) spriteRenderer.enabled = false; 
        if (weaponSpriteRenderer != null) weaponSpriteRenderer.enabled = false; 
        if (_col != null) _col.enabled = false; 
    }

    public void ShowCorpseVisuals()
    {
        if (spriteRenderer != null) spriteRenderer.enabled = true; 
        // The weapon sprite shows only when a weapon is assigned and it is drawn, or when the
        // enemy is seated and not a civilian.
        if (weaponSpriteRenderer != null) weaponSpriteRenderer.enabled = (weaponIndex.Value != -1 && (isWeaponDrawn.Value || (currentAction.Value == ActionState.Seated && archetype.Value != AIState.Peaceful))); 
        // The collider is re-enabled together with the sprites.
        if (_col != null) _col.enabled = true; 
    }

    [Rpc(SendTo.Everyone)]
    public void ResetVisualsClientRpc() 
    { 
        ShowCorpseVisuals(); 
        // The skin is reapplied for the current tier, with true passed for kamikazes.
        ApplySkinForTier(currentTier.Value, archetype.Value == AIState.Kamikaze); 
        // A seated enemy keeps its current scale, and any other enemy returns to _baseScale.
        if (currentAction.Value != ActionState.Seated && visualsTransform != null) 
            visualsTransform.localScale = _baseScale; 
    }
    
    /// <summary>
    /// Any client may invoke this RPC, but it runs on the server.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void LootCorpseServerRpc()
    {
        // The first call marks the corpse looted, and later calls return before doing anything.
        if (isCorpseLooted.Value) return; 
        isCorpseLooted.Value = true;      
        LootContainer container = GetComponent<LootContainer>();
        // The container stops being searchable before every peer hides the corpse.
        if (container != null) container.isSearchable.Value = false; 
        HideCorpseClientRpc();
    }

    [Rpc(SendTo.Everyone)]
    private void HideCorpseClientRpc() 
    { 
        // Each peer disables the sprites and collider locally.
        HideCorpseVisuals(); 
    }
}
