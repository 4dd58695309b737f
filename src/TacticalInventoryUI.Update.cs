/*
 * Runs once per frame for the local player's inventory UI and drives everything that depends on
 * time or input. It handles the hotkeys and keeps hotbar and tactical-slot references pointing at
 * live, stocked items. It locks or frees the cursor when a match starts or stops, advances
 * whichever timed action is running, then raycasts from the camera to find loot, containers or
 * peaceful enemies and handles the interact and inventory keys. Timed actions share one set of
 * fields (_currentAction, the target and source items, accumulators, round counters,
 * _visualProgress). Each action ends through CompleteAction, CancelAction, or a viewmodel stop
 * request whose end is detected on a later frame. OpenLootContainer sizes the looting grids and
 * asks the server for the container's contents.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    /// <summary>
    /// Carries the fractional part of the Gunner's multiplied armor repair from one tick to the
    /// next, so the 1.25x bonus is not lost to flooring. Example: four ticks of 1 point give 1.25
    /// each time, and the carried 0.25s add up to a fifth point, so 5 armor is restored from 4
    /// charges. This file never resets it.
    /// </summary>
    private float _armorRepairRemainder;

    /// <summary>
    /// Step order matters: the hotkeys and the hotbar and tactical upkeep run before the
    /// game-active check. Cursor handling, action ticking, looting and the Tab key run only after
    /// that check passes.
    /// </summary>
    private void Update()
    {
        // Copies of this player on other clients stop here, so input, cursor changes and inventory
        // edits happen only on the owning client.
        if (!IsOwner) return;

        // ── GLOBAL HOTKEYS ──
        if (IsLocalOpen)
        {
            // The top-row or keypad 1 sorts the backpack; like key 2, it only works while the
            // inventory is open.
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
            {
                AutoSortBackpack();
            }
            // The top-row or keypad 2 flips the auto-load flag tested just below.
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
            {
                ToggleAutoLoadMags();
            }
            // Start the next magazine load while auto-loading is on and nothing else is going on
            if (autoLoadMags && _currentAction == ActionType.None && _draggedItem == null)
            {
                // This is checked every frame while the inventory is open and idle, so loads
                // chain: the next magazine load begins on the first frame that _currentAction is
                // None again and nothing is being dragged.
                TryAutoLoadNextMagazine();
            }
        }

        // ── Interaction Interruptions ──
        if (_currentAction != ActionType.None)
        {
            // Right click cancels any running action, but not on the frame the context menu is
            // showing, so the same click cannot both open the menu and interrupt the action.
            if (Input.GetMouseButtonDown(1) && !_showContext) // Right click interrupt (skip if context menu just opened)
            {
                CancelAction();
                Notify("ACTION INTERRUPTED [RMB].");
            }
        }

        // ── AUTO-EQUIP TACTICAL SYSTEMS ──
        if (_combat != null && NetworkMenu.IsGameActive)
        {
            // 1. Purge depleted or removed item references in hotbars
            for (int h = 0; h < 5; h++)
            {
                // Walks a fixed five slots. Empty slots, and slots whose item has no data, are
                // left as they are.
                if (quickHotbars[h] != null && quickHotbars[h].data != null)
                {
                    // A slot is refreshed when its item has no charges left or is no longer in the
                    // backpack. An item currently being dragged still counts as owned, so picking
                    // it up with the mouse does not wipe its slot.
                    if (quickHotbars[h].currentAmmo <= 0 || (!backpackItems.Contains(quickHotbars[h]) && _draggedItem != quickHotbars[h]))
                    {
                        string savedName = quickHotbars[h].data.itemName;
                        // The replacement is matched by item name rather than by reference, so
                        // another stack with the same name and charges left takes over the slot.
                        // The first such item in backpack order wins; with none, the slot is
                        // cleared.
                        InventoryItem replacement = backpackItems.Find(b => b != null && b.data != null && b.data.itemName == savedName && b.currentAmmo > 0);
                        if (replacement != null)
                        {
                            quickHotbars[h] = replacement;
                        }
                        else
                        {
                            quickHotbars[h] = null;
                        }
                    }
                }
            }

            // 1.5 Purge depleted or lost equipped tactical reference
            if (equippedTactical != null)
            {
                // A tactical item whose data is gone or whose count reached zero is dropped here,
                // so step 2 can refill the slot in the same frame.
                if (equippedTactical.data == null || equippedTactical.currentAmmo <= 0)
                {
                    equippedTactical = null;
                }
            }

            // 2. Automatic repopulation of empty tactical slot
            if (equippedTactical == null)
            {
                // Takes the first backpack item with charges left that counts as an explosive,
                // either by its type field or by its data being ExplosiveData.
                InventoryItem found = backpackItems.Find(b => b != null && b.data != null && 
                    b.currentAmmo > 0 && 
                    (b.data.type == ItemType.Explosive || b.data is ExplosiveData));
                if (found != null)
                {
                    // The item leaves the backpack list and lives only in the tactical slot. Grid
                    // coordinates of -1 mark it as not placed on any grid.
                    backpackItems.Remove(found);
                    equippedTactical = found;
                    equippedTactical.gridX = -1;
                    equippedTactical.gridY = -1;
                }
            }
        }

        // ── MENU / DOWNED STATE ──
        bool isPlayerDowned = _combat != null && _combat.currentHP.Value <= 0f;
        // isAnyMenuOpen also counts being downed and a lost match. Those states therefore free the
        // cursor and switch off the looting raycast, the same as an open menu.
        bool isMatchLost = PlayerCombat.IsMatchLost.Value;
        bool isAnyMenuOpen = IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isPlayerDowned || isMatchLost;

        // ── GAME ACTIVE STATE LOCK ──
        if (!NetworkMenu.IsGameActive)
        {
            // _wasGameActive remembers the previous frame's match state, so cursor changes and the
            // starter-gear call run once per transition rather than every frame.
            if (_wasGameActive)
            {
                // Pre-match transition: Show mouse cursor and set to None mode
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                _wasGameActive = false;
            }
            // While no match is active, the rest of the frame is skipped: no action ticking, no
            // looting and no Tab toggle.
            return;
        }
        else if (!_wasGameActive)
        {
            // Transition from pre-game to in-match: Re-lock and clear cursor
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Starting a match forces every menu flag closed. The starter-gear call that follows
            // runs once per change from inactive to active.
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = false;
            // This flag is set before the starter gear is handed out, so the next frame takes the
            // else-if path no more.
            _wasGameActive = true;
            
            // Inject starter gear on new match start
            InitializeStarterGear(true);
        }

        // Keep cursor visibility and lock in sync with the menu state
        if (Cursor.visible != isAnyMenuOpen)
        {
            // The cursor is written only when its visibility disagrees with the menu state. Lock
            // mode follows visibility: a visible cursor is free, a hidden one is locked.
            Cursor.visible = isAnyMenuOpen;
            Cursor.lockState = isAnyMenuOpen ? CursorLockMode.None : CursorLockMode.Locked;
        }

        // Medkit tick progression & Locked Consumable animations
        if (_currentAction != ActionType.None)
        {
            // Medkit charges move only while the viewmodel reports its consuming loop as active,
            // or at every frame when there is no viewmodel. During the draw or holster part of the
            // animation, nothing is consumed.
            if (_currentAction == ActionType.UseMedkit && _actionTargetItem != null && _actionTargetItem.data != null)
            {
                if (_viewModel == null || _viewModel.IsConsumingLoopActive)
                {
                    // If the item's data is not MedkitData, no attribute ticks run and only the
                    // exit checks further down apply.
                    MedkitData kit = _actionTargetItem.data as MedkitData;
                if (kit != null)
                {
                    PlayerController pc = GetComponent<PlayerController>();
                    float maxHP = _combat.maxHP;
                    // Without a PlayerController, the stamina ceiling falls back to 100 and the
                    // stamina tick is skipped.
                    float maxStam = (pc != null) ? pc.maxStamina : 100f;

                    // --- TICK HEALTH ---
                    if (kit.healthPerSecond > 0f && _actionTargetItem.currentAmmo > 0 && _combat.currentHP.Value < maxHP)
                    {
                        // The frame's amount is the rate times deltaTime, capped by the missing HP
                        // and by the kit's remaining charges (currentAmmo). Example: 20 HP/s at
                        // deltaTime 0.016 gives 0.32 per frame, so the first whole point is sent
                        // on the fourth frame.
                        float tickVal = kit.healthPerSecond * Time.deltaTime;
                        float hpDiff = maxHP - _combat.currentHP.Value;
                        tickVal = Mathf.Min(tickVal, hpDiff);
                        tickVal = Mathf.Min(tickVal, (float)_actionTargetItem.currentAmmo);
                        if (tickVal > 0f)
                        {
                            _medkitHpAccumulator += tickVal;
                            // Only whole points are applied. The fraction stays in
                            // _medkitHpAccumulator, so small per-frame amounts still add up, and
                            // the kit loses exactly as many charges as HP it heals. Example: an
                            // accumulator of 1.28 heals 1 and keeps 0.28.
                            int intHealAmount = Mathf.FloorToInt(_medkitHpAccumulator);
                            if (intHealAmount > 0)
                            {
                                _medkitHpAccumulator -= intHealAmount;
                                // Healing is asked of the server by RPC, with maxHP passed along,
                                // while the kit's charges are taken locally at once.
                                _combat.HealServerRpc(intHealAmount, maxHP);
                                _actionTargetItem.currentAmmo -= intHealAmount;
                                _actionTargetItem.isInspected = true;
                            }
                        }
                    }

                    // --- TICK HUNGER ---
                    if ((kit.hungerPerSecond > 0f) && _actionTargetItem.currentAmmo > 0 && _combat.currentHunger.Value < 100f)
                    {
                        // Hunger uses the same accumulate-and-floor scheme with its own
                        // accumulator and a fixed ceiling of 100. The whole amount goes in the
                        // second argument of ConsumeSurvivalMetricsServerRpc, with the other two
                        // set to 0.
                        float tickVal = kit.hungerPerSecond * Time.deltaTime;
                        float diff = 100f - _combat.currentHunger.Value;
                        tickVal = Mathf.Min(tickVal, diff);
                        tickVal = Mathf.Min(tickVal, (float)_actionTargetItem.currentAmmo);
                        if (tickVal > 0f)
                        {
                            _hungerActionAccumulator += tickVal;
                            int intVal = Mathf.FloorToInt(_hungerActionAccumulator);
                            if (intVal > 0)
                            {
                                _hungerActionAccumulator -= intVal;
                                _combat.ConsumeSurvivalMetricsServerRpc(0f, intVal, 0f);
                                _actionTargetItem.currentAmmo -= intVal;
                                _actionTargetItem.isInspected = true;
                            }
                        }
                    }

                    // --- TICK WATER ---
                    if (kit.waterPerSecond > 0f && _actionTargetItem.currentAmmo > 0 && _combat.currentWater.Value < 100f)
                    {
                        // Water works like hunger, with a ceiling of 100 and its own accumulator,
                        // but its whole amount goes in the third argument of the RPC.
                        float tickVal = kit.waterPerSecond * Time.deltaTime;
                        float diff = 100f - _combat.currentWater.Value;
                        tickVal = Mathf.Min(tickVal, diff);
                        tickVal = Mathf.Min(tickVal, (float)_actionTargetItem.currentAmmo);
                        if (tickVal > 0f)
                        {
                            _waterActionAccumulator += tickVal;
                            int intVal = Mathf.FloorToInt(_waterActionAccumulator);
                            if (intVal > 0)
                            {
                                _waterActionAccumulator -= intVal;
                                _combat.ConsumeSurvivalMetricsServerRpc(0f, 0f, intVal);
                                _actionTargetItem.currentAmmo -= intVal;
                                _actionTargetItem.isInspected = true;
                            }
                        }
                    }

                    // --- TICK STAMINA ---
                    if (kit.staminaRestore > 0f && _actionTargetItem.currentAmmo > 0 && pc != null && pc.currentStamina < maxStam)
                    {
                        // Stamina is written straight onto the local PlayerController without an
                        // RPC, and the result is clamped to the range 0 to maxStam.
                        float tickVal = kit.staminaRestore * Time.deltaTime;
                        tickVal = Mathf.Min(tickVal, maxStam - pc.currentStamina);
                        tickVal = Mathf.Min(tickVal, (float)_actionTargetItem.currentAmmo);
                        if (tickVal > 0f)
                        {
                            _staminaActionAccumulator += tickVal;
                            int intVal = Mathf.FloorToInt(_staminaActionAccumulator);
                            if (intVal > 0)
                            {
                                _staminaActionAccumulator -= intVal;
                                pc.currentStamina = Mathf.Clamp(pc.currentStamina + intVal, 0f, maxStam);
                                _actionTargetItem.currentAmmo -= intVal;
                                _actionTargetItem.isInspected = true;
                            }
                        }
                    }

                    // --- TICK ARMOR REPAIR ---
                    if (kit.armorRepairPerSecond > 0f && _actionTargetItem.currentAmmo > 0)
                    {
                        // The vest has priority: the helmet is repaired only when the vest is
                        // missing or already full.
                        InventoryItem targetArmor = null;
                        if (equippedVest != null && equippedVest.data != null && equippedVest.currentAmmo < equippedVest.data.maxCapacity)
                            targetArmor = equippedVest;
                        else if (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity)
                            targetArmor = equippedHelmet;

                        if (targetArmor != null)
                        {
                            // A Gunner's repair is worth 1.25 points per charge; every other class
                            // gets 1.
                            float repairMult = (_combat != null && _combat.currentOperatorClass == OperatorClass.Gunner) ? 1.25f : 1.0f;
                            float tickVal = kit.armorRepairPerSecond * Time.deltaTime;
                            // The cap uses the armor's raw missing capacity, but the multiplied
                            // repair can be larger, so the write below clamps to maxCapacity.
                            // Charges are always taken at the unmultiplied intVal.
                            float diff = (float)targetArmor.data.maxCapacity - targetArmor.currentAmmo;
                            tickVal = Mathf.Min(tickVal, diff);
                            tickVal = Mathf.Min(tickVal, (float)_actionTargetItem.currentAmmo);
                            if (tickVal > 0f)
                            {
                                _armorActionAccumulator += tickVal;
                                int intVal = Mathf.FloorToInt(_armorActionAccumulator);
                                if (intVal > 0)
                                {
                                    _armorActionAccumulator -= intVal;
                                    // Gunner ups the per-tick yield by 25%, but does not raise max capacity
                                    float repairExact = intVal * repairMult + _armorRepairRemainder;
                                    int effectiveRepair = Mathf.FloorToInt(repairExact);
                                    _armorRepairRemainder = repairExact - effectiveRepair;
                                    targetArmor.currentAmmo = Mathf.Min(targetArmor.data.maxCapacity, targetArmor.currentAmmo + effectiveRepair);
                                    _actionTargetItem.currentAmmo -= intVal;
                                    _actionTargetItem.isInspected = true;
                                    targetArmor.isInspected = true;
                                }
                            }
                        }
                    }

                    // Check if all active attributes are full (immediate completion break)
                    bool hpFilled = kit.healthPerSecond <= 0f || _combat.currentHP.Value >= (maxHP - 0.1f);
                    bool hungerFilled = kit.hungerPerSecond <= 0f || _combat.currentHunger.Value >= 99.9f;
                    bool waterFilled = kit.waterPerSecond <= 0f || _combat.currentWater.Value >= 99.9f;
                    bool stamFilled = (pc == null) || kit.staminaRestore <= 0f || pc.currentStamina >= (maxStam - 0.5f);
                    // Armor counts as full only when the vest and the helmet are each missing or
                    // at maxCapacity.
                    bool armorFilled = kit.armorRepairPerSecond <= 0f || 
                                       ((equippedVest == null || equippedVest.currentAmmo >= equippedVest.data.maxCapacity) && 
                                        (equippedHelmet == null || !(equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity)));

                    bool attributesFull = hpFilled && hungerFilled && waterFilled && stamFilled && armorFilled;

                    // Once the current item is spent and something still needs filling, the action
                    // moves on to another compatible consumable instead of ending.
                    if (_actionTargetItem.currentAmmo <= 0)
                    {
                        // Find next compatible consumable in inventory to seamlessly continue
                        InventoryItem nextItem = null;
                        // When every attribute is already full, no successor is looked up, so a
                        // new item is never opened for nothing.
                        if (!attributesFull)
                        {
                            nextItem = FindNextCompatibleConsumable(kit, _actionTargetItem);
                        }

                        if (nextItem != null)
                        {
                            InventoryItem depleted = _actionTargetItem;
                            // The spent item leaves the backpack, and any hotbar slot that pointed
                            // at it now points at its successor.
                            backpackItems.Remove(depleted);

                            // Clear old references in hotbars
                            for (int h = 0; h < quickHotbars.Length; h++)
                            {
                                if (quickHotbars[h] == depleted) quickHotbars[h] = nextItem;
                            }

                            // Switch to next item seamlessly
                            _actionTargetItem = nextItem;
                            // The start time and duration are reset for the new item, so the
                            // no-viewmodel timeout below measures the new item rather than the old
                            // one.
                            _actionStartTime = Time.time;
                            _actionDuration = CalculateConsumableDuration(nextItem);
                            Notify("CONTINUING WITH " + nextItem.data.itemName.ToUpper());

                            // Hook into viewmodel processing
                            if (_viewModel != null)
                            {
                                // The viewmodel is handed the new item and duration, so its loop
                                // keeps running without restarting the action.
                                _viewModel.SwitchActiveConsumableItem(nextItem, _actionDuration);
                            }
                        }
                        else
                        {
                            if (_viewModel != null)
                            {
                                // With a viewmodel, ending is only requested here. The action
                                // completes in the check below once IsConsumableActive turns
                                // false. Without a viewmodel, it completes at once.
                                _viewModel.StopConsumableLoopEarly();
                            }
                            else
                            {
                                CompleteAction();
                            }
                        }
                    }
                    else if (attributesFull)
                    {
                        // The message is picked by the first matching kit category: armor repair,
                        // stimulant, provision, and otherwise general treatment.
                        if (kit.IsArmorRepair) Notify("ARMOR FULLY RESTORED.");
                        else if (kit.IsStimulant) Notify("STAMINA FULLY RESTORED.");
                        else if (kit.IsProvision) Notify("SURVIVAL METRICS SATISFIED.");
                        else Notify("TREATMENT COMPLETE.");

                        if (_viewModel != null)
                        {
                            _viewModel.StopConsumableLoopEarly();
                        }
                        else
                        {
                            CompleteAction();
                        }
                    }
                }
                }

                // Break loop if unsheathe transition concluded
                if (_viewModel != null && !_viewModel.IsConsumableActive)
                {
                    // This exit check runs every frame after the ticks. With a viewmodel, the
                    // action ends when the consumable animation is no longer active; without one,
                    // it ends once _actionDuration has passed since _actionStartTime.
                    CompleteAction();
                }
                else if (_viewModel == null && Time.time >= _actionStartTime + _actionDuration)
                {
                    CompleteAction();
                }
            }
            else if (_currentAction == ActionType.LoadMag && _actionTargetItem != null && _actionSourceItem != null)
            {
                // When the target is a weapon itself (its data is WeaponData), rounds go in
                // without waiting for the viewmodel. Separate magazines wait until the viewmodel's
                // magazine cycle is active.
                bool isWeaponMag = _actionTargetItem.data is WeaponData;
                if (!isWeaponMag && _viewModel != null && !_viewModel.IsMagCycleActive)
                {
                    // While waiting, progress shows 0 before the cycle has begun and 1 after it
                    // has finished, so the bar does not fall back to 0 at the end.
                    _visualProgress = _isPackingCycleStarted ? 1f : 0f;
                } 
                else
                {
                    _isPackingCycleStarted = true;
                    // Frame time builds up here, and each singleRoundTime's worth moves one round.
                    _ammoActionAccumulator += Time.deltaTime;

                    // The default is 0.05 s per round. A weapon flagged noMagazineRequired uses
                    // its own insertRoundDuration instead.
                    float singleRoundTime = 0.05f;
                    WeaponData loadingWpn = _actionTargetItem.data as WeaponData;
                    if (loadingWpn != null && loadingWpn.noMagazineRequired)
                    {
                        singleRoundTime = loadingWpn.insertRoundDuration;
                    }

                    // Trooper loads each round in 75% of the time
                    if (_combat != null && _combat.currentOperatorClass == OperatorClass.Trooper)
                    {
                        // Example: the default 0.05 s becomes 0.0375 s per round for a Trooper.
                        singleRoundTime *= 0.75f;
                    }

                    float currentRoundProgress = Mathf.Clamp01(_ammoActionAccumulator / singleRoundTime);
                    // Progress is (finished rounds plus the fraction of the current round) divided
                    // by the planned total; Max(1, total) keeps the divisor from being zero.
                    // Example: 3 rounds done, halfway into the 4th, 10 planned gives 0.35.
                    _visualProgress = Mathf.Clamp01((_roundsProcessedCount + currentRoundProgress) / Mathf.Max(1f, _roundsToProcessTotal));

                    // At most one round moves per frame, and any extra time stays in the
                    // accumulator for the frames after.
                    if (_ammoActionAccumulator >= singleRoundTime)
                {
                    _ammoActionAccumulator -= singleRoundTime;

                    if (_actionSourceItem.currentAmmo > 0 && _actionTargetItem.currentAmmo < _actionTargetItem.data.maxCapacity)
                    {
                        // The target records the data of the last round put in. EmptyMag later
                        // uses it as the first choice of box template.
                        _actionTargetItem.loadedAmmoData = _actionSourceItem.data;

                        _actionSourceItem.currentAmmo--;
                        _actionTargetItem.currentAmmo++;

                        _actionTargetItem.isInspected = true;
                        _actionSourceItem.isInspected = true;

                        _roundsProcessedCount++;

                        // The loading sound plays at most once every 0.18 s, however short the
                        // round time.
                        if (Time.time >= _nextAmmoSoundTime)
                        {
                            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                            _nextAmmoSoundTime = Time.time + 0.18f;
                        }

                        // Check if source box is depleted, or target magazine is full
                        if (_actionSourceItem.currentAmmo <= 0)
                        {
                            // An emptied source box is removed from the backpack, and the load
                            // then ends.
                            backpackItems.Remove(_actionSourceItem);
                            _visualProgress = 1f;
                            // For a separate magazine with a viewmodel, a stop is only requested,
                            // and the action completes when IsMagazinePackingActive turns false.
                            // Otherwise it completes now.
                            if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                            else CompleteAction();
                        }
                        else if (_actionTargetItem.currentAmmo >= _actionTargetItem.data.maxCapacity || _roundsProcessedCount >= _roundsToProcessTotal)
                        {
                            _visualProgress = 1f;
                            if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                            else CompleteAction();
                        }
                    }
                    else
                    {
                        // If the source is already empty or the target already full when a round
                        // comes due, the load ends without moving anything.
                        _visualProgress = 1f;
                        if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                        else CompleteAction();
                    }
                }
                }

                // Break loop if camera reload animation transition concluded (Check after processing to prevent 1-frame skipping)
                if (_viewModel != null && !isWeaponMag)
                {
                    // This check runs after the round step, so the round that ends the animation
                    // is still counted before CompleteAction.
                    if (!_viewModel.IsMagazinePackingActive)
                    {
                        CompleteAction();
                    }
                }
                else
                {
                    // Without the viewmodel path, the end conditions are checked again every
                    // frame. They include a null source or target and the planned round count
                    // being reached.
                    if (_roundsProcessedCount >= _roundsToProcessTotal || _actionSourceItem == null || _actionSourceItem.currentAmmo <= 0 || 
                        _actionTargetItem == null || _actionTargetItem.currentAmmo >= _actionTargetItem.data.maxCapacity)
                    {
                        CompleteAction();
                    }
                }

            }
            else if (_currentAction == ActionType.EmptyMag && _actionTargetItem != null)
            {
                // This mirrors LoadMag but moves rounds out of the target, one at a time, into
                // ammo boxes in the backpack.
                bool isWeaponMag = _actionTargetItem.data is WeaponData;
                if (!isWeaponMag && _viewModel != null && !_viewModel.IsMagCycleActive)
                {
                    _visualProgress = _isPackingCycleStarted ? 1f : 0f;
                }
                else
                {
                    _isPackingCycleStarted = true;
                    _ammoActionAccumulator += Time.deltaTime;

                    float singleRoundTime = 0.05f;
                    // Only a weapon target uses its insertRoundDuration; separate magazines keep
                    // the 0.05 s default.
                    if (isWeaponMag)
                    {
                        WeaponData emptyingWpn = _actionTargetItem.data as WeaponData;
                        if (emptyingWpn != null)
                        {
                            singleRoundTime = emptyingWpn.insertRoundDuration;
                        }
                    }

                    // Trooper unloads each round in 75% of the time
                    if (_combat != null && _combat.currentOperatorClass == OperatorClass.Trooper)
                    {
                        singleRoundTime *= 0.75f;
                    }

                    float currentRoundProgress = Mathf.Clamp01(_ammoActionAccumulator / singleRoundTime);
                    _visualProgress = Mathf.Clamp01((_roundsProcessedCount + currentRoundProgress) / Mathf.Max(1f, _roundsToProcessTotal));

                    if (_ammoActionAccumulator >= singleRoundTime)
                {
                    _ammoActionAccumulator -= singleRoundTime;

                    if (_actionTargetItem.currentAmmo > 0)
                    {
                        // Determine standard ammo box template
                        ItemData boxTemplate = _actionTargetItem.loadedAmmoData;
                        // The box template is chosen in order: the data last loaded, the item's
                        // ammoBoxTemplate, defaultAmmoBoxData, and finally the first AmmoBox in
                        // allGameItems with a matching caliber (or, when the caliber is None, a
                        // matching ammo category).
                        if (boxTemplate == null && _actionTargetItem.data != null)
                        {
                            boxTemplate = _actionTargetItem.data.ammoBoxTemplate;
                        }
                        if (boxTemplate == null) boxTemplate = defaultAmmoBoxData;
                        if (boxTemplate == null && allGameItems != null)
                        {
                            // These values are read once so the Find lambda below compares against
                            // fixed values.
                            AmmoCaliber targetCal = _actionTargetItem.data.caliber;
                            AmmoCategory targetCat = _actionTargetItem.data.GetEffectiveAmmoCategory();
                            boxTemplate = allGameItems.Find(it => it != null && it.type == ItemType.AmmoBox &&
                                ((targetCal != AmmoCaliber.None && it.caliber == targetCal) ||
                                 (targetCal == AmmoCaliber.None && it.GetEffectiveAmmoCategory() == targetCat)));
                        }

                        if (boxTemplate == null)
                        {
                            Notify("ERROR: NO MATCHING AMMO BOX TEMPLATE!");
                            if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                            else CancelAction();
                            // The return ends the whole Update for this frame, so looting and the
                            // Tab key are also skipped until the next frame.
                            return;
                        }

                        // Find stackable partially loaded ammo box
                        bool unloadedInto = false;
                        // A round goes into the first backpack box with the same data that still
                        // has room. Only one round is added per step.
                        foreach (var box in backpackItems)
                        {
                            if (box != null && box.data != null && box.data == boxTemplate && (box.data.maxCapacity - box.currentAmmo) > 0)
                            {
                                box.currentAmmo++;
                                box.isInspected = true;
                                unloadedInto = true;
                                break;
                            }
                        }

                        // Spawn a new ammo box if no stackable box was found
                        if (!unloadedInto)
                        {
                            // When no box has room, a new box is spawned in the backpack grid with
                            // 1 passed in. After that, the last entry in the list is marked as
                            // inspected.
                            bool spawned = SpawnInGrid(boxTemplate, backpackItems, backpackCols, backpackRows, 1, "");
                            if (spawned)
                            {
                                backpackItems[backpackItems.Count - 1].isInspected = true;
                                unloadedInto = true;
                            }
                            else
                            {
                                // If there is no grid space, the round stays in the magazine and
                                // the action stops.
                                Notify("NO SPACE FOR NEW AMMO BOXES!");
                                if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                                else CancelAction();
                            }
                        }

                        if (unloadedInto)
                        {
                            // The round leaves the magazine only after it has found a box, so the
                            // total number of rounds stays the same.
                            _actionTargetItem.currentAmmo--;
                            _actionTargetItem.isInspected = true;

                            _roundsProcessedCount++;

                            if (_actionTargetItem.currentAmmo <= 0)
                            {
                                // An empty magazine forgets its loaded ammo data, so the next
                                // unload falls back to the template chain above.
                                _actionTargetItem.loadedAmmoData = null;
                            }

                            if (Time.time >= _nextAmmoSoundTime)
                            {
                                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                                _nextAmmoSoundTime = Time.time + 0.18f;
                            }

                                // Check if the magazine is empty or maximum rounds limit reached
                                if (_actionTargetItem.currentAmmo <= 0 || _roundsProcessedCount >= _roundsToProcessTotal)
                                {
                                    // Reaching an empty magazine or the planned round count ends
                                    // the unload, using the same viewmodel stop-or-complete split
                                    // as loading.
                                    _visualProgress = 1f;
                                    if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                                    else CompleteAction();
                                }
                            }
                        }
                        else
                        {
                            // If the magazine is already empty when a round comes due, the unload
                            // simply ends.
                            _visualProgress = 1f;
                            if (_viewModel != null && !isWeaponMag) _viewModel.StopMagazinePackingEarly();
                            else CompleteAction();
                        }
                    }
                }

                // Break loop if camera reload animation transition concluded (Check after processing)
                if (_viewModel != null && !isWeaponMag)
                {
                    // As in loading, this check runs after the step. With a viewmodel the action
                    // ends when packing stops; otherwise it ends on the count, a null target or an
                    // empty magazine.
                    if (!_viewModel.IsMagazinePackingActive)
                    {
                        CompleteAction();
                    }
                }
                else
                {
                    if (_roundsProcessedCount >= _roundsToProcessTotal || _actionTargetItem == null || _actionTargetItem.currentAmmo <= 0)
                    {
                        CompleteAction();
                    }
                }
            }
            else if (_currentAction == ActionType.EquipArmor || _currentAction == ActionType.UnequipArmor)
            {
                if (_viewModel != null)
                {
                    // Armor equip and unequip take their progress from the viewmodel animation and
                    // complete when it is no longer active.
                    _visualProgress = _viewModel.GetArmorActionProgress();
                    if (!_viewModel.IsArmorAnimationActive)
                    {
                        CompleteAction();
                    }
                }
                else
                {
                    // Without a viewmodel, progress is elapsed time divided by duration, and the
                    // 0.001 floor keeps a zero duration from dividing by zero. Example: started at
                    // 10.0 with a duration of 2, at 11.0 the progress is 0.5.
                    _visualProgress = Mathf.Clamp01((Time.time - _actionStartTime) / Mathf.Max(0.001f, _actionDuration));
                    if (Time.time >= _actionStartTime + _actionDuration)
                    {
                        CompleteAction();
                    }
                }
            }
            else
            {
                // Every other action type is purely timed and completes once its duration has
                // passed.
                float p = Mathf.Clamp01((Time.time - _actionStartTime) / Mathf.Max(0.001f, _actionDuration));
                _visualProgress = p;

                if (Time.time >= _actionStartTime + _actionDuration)
                {
                    CompleteAction();
                }
            }
        }

        // ── SCAVENGING / LOOTING INTERACTION ──
        if (!isAnyMenuOpen && _cam != null)
        {
            // Looting aims along the camera's forward ray, and only when no menu or downed state
            // is active.
            Ray ray = new Ray(_cam.transform.position, _cam.transform.forward);
            int enemyLayer = LayerMask.NameToLayer("Enemy");
            int lootLayer = LayerMask.NameToLayer("Loot");
            int defaultLayer = LayerMask.NameToLayer("Default");

            // The mask starts from pickupLayer, or every layer (-1) if it is unset. It adds the
            // Enemy, Loot and Default layers where they exist (NameToLayer returns -1 for a
            // missing name) and then removes Ignore Raycast.
            int lootingMask = pickupLayer.value;
            if (lootingMask == 0) lootingMask = -1;
            if (enemyLayer != -1) lootingMask |= (1 << enemyLayer);
            if (lootLayer != -1) lootingMask |= (1 << lootLayer);
            if (defaultLayer != -1) lootingMask |= (1 << defaultLayer);
            // Completely ignore Ignore Raycast layer in looting mask
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            if (ignoreRaycastLayer != -1) lootingMask &= ~(1 << ignoreRaycastLayer);

            RaycastHit hit = default(RaycastHit);
            bool hitFound = false;
            // RaycastAll includes trigger colliders and does not return hits in order, so they are
            // sorted by distance. The nearest hit outside this player's own hierarchy wins.
            RaycastHit[] hits = Physics.RaycastAll(ray, interactDistance, lootingMask, QueryTriggerInteraction.Collide);
            if (hits != null && hits.Length > 0)
            {
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var h in hits)
                {
                    if (h.collider == null) continue;
                    // A collider is skipped when it sits under this player's transform or shares
                    // its root, so the player's own body and held items never count as targets.
                    if (h.collider.transform.IsChildOf(transform) || h.collider.transform.root == transform.root) continue;
                    hit = h;
                    hitFound = true;
                    break;
                }
            }

            if (!hitFound)
            {
                // When the thin ray finds nothing, a sphere of radius 0.18 is cast with the same
                // mask and the same self-filter. This makes small or thin targets easier to aim
                // at.
                RaycastHit[] sphereHits = Physics.SphereCastAll(ray, 0.18f, interactDistance, lootingMask, QueryTriggerInteraction.Collide);
                if (sphereHits != null && sphereHits.Length > 0)
                {
                    System.Array.Sort(sphereHits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (var h in sphereHits)
                    {
                        if (h.collider == null) continue;
                        if (h.collider.transform.IsChildOf(transform) || h.collider.transform.root == transform.root) continue;
                        hit = h;
                        hitFound = true;
                        break;
                    }
                }
            }

            if (hitFound && hit.collider != null)
            {
                // The pickup is looked for on the hit collider's parents first, then its children.
                // A pickup belonging to this player is rejected.
                PickupItem pickup = hit.collider.GetComponentInParent<PickupItem>();
                if (pickup == null) pickup = hit.collider.GetComponentInChildren<PickupItem>();
                
                if (pickup != null)
                {
                    if (pickup.transform.IsChildOf(transform) || pickup.transform.root == transform.root) pickup = null;
                }
                // All three hover fields are rebuilt from the one hit each frame, and a single hit
                // can set more than one of them. The interact key tries the civilian first, then
                // the item, then the container.
                _hoveredWorldItem = pickup;

                LootContainer container = hit.collider.GetComponentInParent<LootContainer>();
                if (container != null)
                {
                    if (container.transform.IsChildOf(transform) || container.transform.root == transform.root) container = null;
                }
                _hoveredContainer = container;

                // Check if hovered target is a hostage/civilian
                EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAI>();
                // An enemy counts as a rescuable civilian only if its networked archetype is
                // Peaceful and it is not Dead.
                if (enemy != null && enemy.archetype.Value == EnemyAI.AIState.Peaceful &&
                    enemy.currentAction.Value != EnemyAI.ActionState.Dead && !enemy.transform.IsChildOf(transform))
                {
                    _hoveredCivilian = enemy;
                }
                else
                {
                    _hoveredCivilian = null;
                }
            }
            else
            {
                _hoveredWorldItem = null;
                _hoveredContainer = null;
                _hoveredCivilian = null;
            }

            // Interact key (F)
            if (Input.GetKeyDown(KeyCode.F) || PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Interact))
            {
                if (_hoveredCivilian != null)
                {
                    // Interact with Hostage!
                    InventoryItem zipItem = backpackItems.Find(item => item != null && item.data != null && 
                                                               item.data.itemName == "Zip Ties" && item.currentAmmo > 0);
                    // A rescue needs an item whose name is exactly "Zip Ties" with charges left;
                    // without one, pressing F does nothing. Each rescue uses one charge.
                    if (zipItem != null)
                    {
                        zipItem.currentAmmo--;
                        if (zipItem.currentAmmo <= 0)
                        {
                            // A used-up zip-tie item leaves the backpack and every hotbar slot
                            // that held it.
                            backpackItems.Remove(zipItem);
                            for (int h = 0; h < quickHotbars.Length; h++)
                            {
                                if (quickHotbars[h] == zipItem) quickHotbars[h] = null;
                            }
                        }

                        // The rescue runs on the server through the RPC, after the zip tie has
                        // already been taken locally.
                        _hoveredCivilian.RescueCivilianServerRpc();
                    }
                }
                else if (_hoveredWorldItem != null && _hoveredWorldItem.itemData != null)
                {
                    // An explosive or tactical-slot item can be picked up with a full backpack as
                    // long as the tactical slot is empty.
                    bool autoEquipTactical = (equippedTactical == null) && 
                                             (_hoveredWorldItem.itemData.type == ItemType.Explosive || _hoveredWorldItem.itemData is ExplosiveData || _hoveredWorldItem.itemData.equipSlot == EquipSlot.Tactical);
                    if (HasSpaceFor(_hoveredWorldItem.itemData) || autoEquipTactical)
                    {
                        // The pickup is sent to the server by NetworkObjectId, looked for on the
                        // parents first and then on the object itself. If no NetworkObject is
                        // found, the key press does nothing.
                        NetworkObject netObj = _hoveredWorldItem.GetComponentInParent<NetworkObject>();
                        if (netObj == null) netObj = _hoveredWorldItem.GetComponent<NetworkObject>();
                        
                        if (netObj != null)
                        {
                            TryPickupServerRpc(netObj.NetworkObjectId);
                        }
                    }
                    else
                    {
                        Notify("NO SPACE IN BACKPACK!");
                    }
                }
                else if (_hoveredContainer != null && _hoveredContainer.isSearchable.Value)
                {
                    // A container opens only while its networked isSearchable flag is true.
                    OpenLootContainer(_hoveredContainer);
                }
            }
        }
        else
        {
            // With a menu open or a downed state, hover targets are cleared, and the F key check
            // above is not reached.
            _hoveredWorldItem = null;
            _hoveredContainer = null;
            _hoveredCivilian = null;
        }

        // ── UNIVERSAL TOGGLE KEY (TAB) ──
        if (Input.GetKeyDown(KeyCode.Tab) || PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Inventory))
        {
            // The Tab key does nothing while the player is downed.
            if (!isPlayerDowned)
            {
                // Close any other open menu first; otherwise toggle the inventory
                if (TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen)
                {
                    // If the shop, mod or Esc menu is open, Tab closes all of them and leaves the
                    // inventory closed, rather than switching straight to it.
                    TacticalShopUI.IsLocalOpen = false;
                    TacticalModUI.IsLocalOpen = false;
                    NetworkMenu.IsEscMenuOpen = false;
                    IsLocalOpen = false;
                }
                else
                {
                    IsLocalOpen = !IsLocalOpen;
                }

                if (!IsLocalOpen)
                {
                    // Closing the inventory ends looting and returns any dragged item to where it
                    // was taken from.
                    CloseLooting();
                    if (_draggedItem != null)
                    {
                        ReturnItem();
                    }

                    // Cancel camera animation actions if closing inventory with Tab
                    if (_currentAction == ActionType.LoadMag || _currentAction == ActionType.EmptyMag || _currentAction == ActionType.UnloadWeapon)
                    {
                        // Only the load, empty and unload actions are cancelled when the inventory
                        // closes; a medkit or armor action keeps running.
                        CancelAction();
                    }
                }
                // Any Tab press that is acted on hides the context menu.
                _showContext = false;
            }
        }
    }

    /// <summary>
    /// Opens the inventory in looting mode for one container. The grid sizes are set first: the
    /// container is as wide as the backpack, corpse bags use the backpack's row count, and crates
    /// always get 8 rows.
    /// </summary>
    public void OpenLootContainer(LootContainer container)
    {
        if (container == null) return;
        containerCols = backpackCols; // Mirror backpack width for lootable grids
        corpsePackRows = backpackRows; // Sync with player's backpack row size for dynamic corpse bags
        crateRows = 8; // Crate storage always has 8 rows
        _lootingContainer = container;
        IsLocalOpen = true;
        // The loot view scrolls back to the top for each newly opened container.
        _lootingScrollPos = Vector2.zero;
        
        // Request server sync of the container's loot
        container.RequestContainerLootServerRpc();

        // A grab sound plays when a sound manager is present.
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }

}
