/*
 * Runs timed inventory actions and places items on the grid those actions use. The actions are
 * inspecting, loading or emptying rounds, inserting or detaching magazines, using consumables, and
 * donning or doffing armor. StartAction queues a request if an action is already live; otherwise
 * it records the shared action fields and computes _actionDuration. CompleteAction applies the
 * outcome, resets the state and starts the first queued request that still applies. CancelAction
 * drops the queue and puts armor that was waiting to be donned back into the backpack. CanFit,
 * SpawnInGrid and TryAddExistingItem place items on a column/row grid by rectangle overlap.
 */
using Unity.Netcode;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    /// <summary>
    /// Requests made while another action is live are kept here and replayed first-in, first-out by
    /// CompleteAction. CancelAction empties it. While it holds anything, ResetActionState keeps the
    /// armor swap cell so a queued unequip can still use it.
    /// </summary>
    private readonly Queue<QueuedAction> _pendingActionQueue = new Queue<QueuedAction>();

    // --- ЛОГИКА СТАРТА ДЕЙСТВИЙ ---
    private void StartAction(ActionType type, InventoryItem target, InventoryItem source = null, int dropX = -1, int dropY = -1)
    {
        // Проверка состояния аниматоров перед стартом (интерфейс блокируется во время действий)
        if (_viewModel != null)
        {
            // These view-model guards drop the request outright instead of queueing it. Tapping a
            // medkit while the consumable animation plays is therefore ignored, not deferred.
            if (type == ActionType.UseMedkit && _viewModel.IsConsumableActive)
            {
                return; // Уже выполняется лечение!
            }
            if ((type == ActionType.EquipArmor || type == ActionType.UnequipArmor) && _viewModel.IsArmorAnimationActive)
            {
                return; // Идет одевание/снятие брони!
            }
        }

        // While any action is live the request is queued. Medkit and armor requests are
        // deduplicated, so at most one of each of these types is running or waiting. Tapping a
        // medkit three times during a reload queues it once, while other action types can pile up.
        if (_currentAction != ActionType.None)
        {
            // Если медкит или броня в слоте - проверяем на идентичность действия, чтобы юзер не спамил UI лимитированную очередь.
            if (type == ActionType.UseMedkit || type == ActionType.EquipArmor || type == ActionType.UnequipArmor)
            {
                if (_currentAction == type) return;
                foreach (var q in _pendingActionQueue)
                {
                    if (q.type == type) return;
                }
            }

            // Бросаем в очередь если заняты
            _pendingActionQueue.Enqueue(new QueuedAction { type = type, target = target, source = source, dropX = dropX, dropY = dropY });
            // Returning here leaves the live action's fields and timer untouched.
            return;
        }

        // The request becomes the live action from here on. All shared fields are overwritten,
        // including ones this branch never uses, so nothing carries over from the previous action.
        _currentAction = type;
        _actionTargetItem = target;
        _actionSourceItem = source;
        _actionStartTime = Time.time;
        _visualProgress = 0f;
        _roundsProcessedCount = 0;
        _isPackingCycleStarted = false;
        _targetDropX = dropX;
        _targetDropY = dropY;

        // Only the Inspect branch reads this local.
        int ammo = 0;

        if (type == ActionType.Inspect)
        {
            ammo = target.currentAmmo;

            // Магазины, коробки патронов и оружие без магазина осматриваются с задержкой
            if ((target.data.type == ItemType.Magazine || target.data.type == ItemType.AmmoBox) || ((target.data as WeaponData)?.noMagazineRequired == true))
            {
                // The delay scales with the count and has a 0.5 s floor. Forty rounds take 40 ×
                // 0.05 = 2 s, and anything under 10 rounds takes 0.5 s. The item is marked
                // inspected only in CompleteAction, after this time has passed.
                _actionDuration = Mathf.Max(0.5f, ammo * 0.05f);
                Notify("INSPECTING...");
                return;
            }

            // Обычный осмотр - мгновенный
            target.isInspected = true;
            
            // The first matching rule wins, so an armor-repair kit reads PTS ahead of the generic
            // Medkit rule. ROUNDS is the fallback. CompleteAction uses the same order, so instant
            // and delayed inspections report the same unit.
            string unit = "ROUNDS";
            if (target.data.itemName == "Zip Ties") unit = "PCS";
            else if (target.data is MedkitData md && md.IsArmorRepair) unit = "PTS";
            else if (target.data.type == ItemType.Medkit) unit = "HP LEFT";
            else if (target.data.type == ItemType.Food || target.data.type == ItemType.Drink) unit = "UNITS LEFT";
            else if (target.data.type == ItemType.Armor) unit = "HITS LEFT";
            else if (target.data.equipSlot == EquipSlot.Tactical) unit = "PCS"; // Гранаты и мини-мины
            
            Notify($"CAPACITY: {target.currentAmmo} {unit}.");
            // An instant inspection ends through CancelAction. That call cancels any view-model
            // animation, empties the pending queue and leaves no action running.
            CancelAction();
            return;
        }

        if (type == ActionType.UnloadWeapon) // Detach магазина
        {
            var w = target.data as WeaponData;
            // Detaching takes the weapon's reloadTime with a 0.5 s floor, or 1.5 s when the target
            // has no WeaponData.
            _actionDuration = Mathf.Max(0.5f, w != null ? w.reloadTime : 1.5f);
            Notify("DETACHING MAGAZINE...");
            return;
        }

        if (type == ActionType.EmptyMag) // Разгрузка целиком
        {
            // Every round in the target is to be removed. Each round is paced by roundInterval:
            // 0.05 s for magazines and boxes, or the weapon's insertRoundDuration for a weapon.
            _roundsToProcessTotal = target.currentAmmo;
            float roundInterval = 0.05f;

            bool isWeapon = target.data is WeaponData;
            if (isWeapon)
            {
                var wData = target.data as WeaponData;
                if (wData != null) roundInterval = wData.insertRoundDuration;
            }

            // Пехотинцы получают бонус к скорости
            if (_combat != null && _combat.currentOperatorClass == OperatorClass.Trooper)
            {
                // Troopers work 25% faster, so the 0.05 s default becomes 0.0375 s per round.
                roundInterval *= 0.75f;
            }

            // Thirty rounds at 0.0375 s give 1.125 s, while an empty target still takes the 0.2 s
            // floor. The accumulator below starts from zero for the per-round pacing.
            _actionDuration = Mathf.Max(0.2f, _roundsToProcessTotal * roundInterval);
            _ammoActionAccumulator = 0f;
            Notify(isWeapon ? "EXTRACTING ROUNDS..." : "UNLOADING AMMO...");

            // Запоминаем оригинальный тип патрона ("из какого запаса пришли")
            ItemData bestTemplate = target.loadedAmmoData; 
            // The ammo template is resolved in a fixed order: ammo already loaded, then the item's
            // ammoBoxTemplate, then defaultAmmoBoxData. It is only used to pick what the animation
            // shows.
            if (bestTemplate == null && target.data != null)
            {
                bestTemplate = target.data.ammoBoxTemplate; // Берем шаблон из Scriptable Object оружия!
            }
            
            // Если не смогли определить шаблон, используем назначенный в инспекторе
            if (bestTemplate == null)
            {
                bestTemplate = defaultAmmoBoxData;
            }

            // Если шаблон нераспознан, ищем подходящий АмморБокс в базе данных
            if (bestTemplate == null && allGameItems != null)
            {
                // As a last resort the first AmmoBox in allGameItems is taken. It must match the
                // caliber, or, when the target has caliber None, the effective ammo category.
                AmmoCaliber targetCal = target.data.caliber;
                AmmoCategory targetCat = target.data.GetEffectiveAmmoCategory();
                
                bestTemplate = allGameItems.Find(it => 
                   it != null && it.type == ItemType.AmmoBox && 
                   ((targetCal != AmmoCaliber.None && it.caliber == targetCal)
                   || (targetCal == AmmoCaliber.None && it.GetEffectiveAmmoCategory() == targetCat)));
            }

            if (_viewModel != null && !isWeapon)
            {
                // A zero-count item built from the template tells the view model which ammo comes
                // out. If no template was found, null is passed. Weapons skip the packing
                // animation.
                InventoryItem displayAmmo = bestTemplate != null ? new InventoryItem(bestTemplate, -1, -1, 0) : null;
                _viewModel.StartMagazinePackingAnimation(target, displayAmmo, true, roundInterval);
            }
        }
        else if (type == ActionType.LoadMag) // Заправка магазина
        {
            // Moves as many rounds as both sides allow; source must be non-null for this type. A
            // 50-round source into a 30-round magazine holding 12 gives min(50, 30 − 12) = 18.
            _roundsToProcessTotal = Mathf.Min(source.currentAmmo, target.data.maxCapacity - target.currentAmmo);
            float roundInterval = 0.05f;
            
            bool isWeapon = target.data is WeaponData;
            if (isWeapon)
            {
                var wData = target.data as WeaponData;
                if (wData != null) roundInterval = wData.insertRoundDuration;
            }

            if (_combat != null && _combat.currentOperatorClass == OperatorClass.Trooper)
            {
                roundInterval *= 0.75f;
            }

            _actionDuration = Mathf.Max(0.2f, _roundsToProcessTotal * roundInterval);
            _ammoActionAccumulator = 0f;
            Notify(isWeapon ? $"LOADING TUBE: {_roundsToProcessTotal} ROUNDS..." : $"LOADING {_roundsToProcessTotal} ROUNDS...");

            // The real source item is passed here, unlike emptying, which builds a display item
            // from a template.
            if (_viewModel != null && !isWeapon) _viewModel.StartMagazinePackingAnimation(target, source, false, roundInterval); // <-- Передаем source
        }
        else if (type == ActionType.InsertMag) // Установка магазина в ствол
        {
            var w = target.data as WeaponData;
            // The insert time is the weapon's reloadTime plus the magazine's own reloadTime. The
            // magazine part is 2 s when the source is not MagazineData, and the weapon part is 1 s
            // without WeaponData. For example, 2.5 + 1.2 gives 3.7 s, with a 0.5 s floor.
            float mInsert = 2.0f;
            if (source != null && source.data is MagazineData magData)
            {
                mInsert = magData.reloadTime;
            }
            _actionDuration = Mathf.Max(0.5f, (w != null ? w.reloadTime : 1.0f) + mInsert);
            Notify("INSERTING MAGAZINE...");
        }
        else if (type == ActionType.UseMedkit || type == ActionType.EquipArmor || type == ActionType.UnequipArmor)
        {
            if (type == ActionType.UseMedkit)
            {
                // Counted once for every started use, including uses chained automatically or
                // replayed from the queue.
                MatchDebriefManager.RegisterMedAction();

                var med = target.data as MedkitData;
                PlayerController p = GetComponent<PlayerController>();
                
                float maxH = _combat != null ? _combat.maxHP : 100f;
                float maxStam = p != null ? p.maxStamina : 100f;

                float hpNeeded = Mathf.Max(0f, maxH - _combat.currentHP.Value);
                float hungerNeeded = Mathf.Max(0f, 100f - _combat.currentHunger.Value);
                float waterNeeded = Mathf.Max(0f, 100f - _combat.currentWater.Value);
                float staminaNeeded = p != null ? Mathf.Max(0f, maxStam - p.currentStamina) : 0f;
                
                float armorNeeded = 0f;
                if (med != null && med.armorRepairPerSecond > 0f)
                {
                    if (equippedVest != null && equippedVest.data != null) armorNeeded += Mathf.Max(0f, equippedVest.data.maxCapacity - equippedVest.currentAmmo);
                    if (equippedHelmet != null && equippedHelmet.data != null) armorNeeded += Mathf.Max(0f, equippedHelmet.data.maxCapacity - equippedHelmet.currentAmmo);
                }

                // The duration comes wholly from CalculateConsumableDuration.
                _actionDuration = CalculateConsumableDuration(target);

                // The five accumulators collect fractional effects between frames. CompleteAction
                // rounds up what is left in each, so every use must start them at zero or an
                // earlier use's remainder would be applied again.
                _medkitHpAccumulator = 0f;
                _hungerActionAccumulator = 0f;
                _waterActionAccumulator = 0f;
                _staminaActionAccumulator = 0f;
                _armorActionAccumulator = 0f;

                Notify($"USING {target.data.itemName.ToUpper()}...");
                
                if (_viewModel != null)
                {
                    // The animation gets the same duration, so the visual and the action timer end
                    // together.
                    _viewModel.StartConsumableAnimation(target, _actionDuration);
                }
            }
            else if (type == ActionType.EquipArmor)
            {
                var aData = target.data as ArmorData;
                // equipDuration counts only when above 0.1 s, otherwise 1.6 s applies. Troopers
                // take 80% of that, for example 1.6 s becomes 1.28 s.
                _actionDuration = (aData != null && aData.equipDuration > 0.1f) ? aData.equipDuration : 1.6f;
                if (_combat != null && _combat.currentOperatorClass == OperatorClass.Trooper)
                {
                    _actionDuration *= 0.8f;
                }
                // The helmet check here only picks the message. CompleteAction chooses the slot
                // itself, through itemDataHasHelmet.
                bool isHelmetEq = target.data.equipSlot == EquipSlot.Helmet || target.data.itemName.ToLower().Contains("helmet");
                Notify(isHelmetEq ? "DONNING HELMET..." : "DONNING BODY ARMOR...");
                
                if (_viewModel != null)
                {
                    // The flag is false for putting armor on and true for taking it off, as in the
                    // doffing branch below.
                    _viewModel.StartArmorAnimation(target, false, _actionDuration);
                }
            }
            else if (type == ActionType.UnequipArmor)
            {
                var aData = target.data as ArmorData;
                _actionDuration = (aData != null && aData.equipDuration > 0.1f) ? aData.equipDuration : 1.6f;
                if (_combat != null && _combat.currentOperatorClass == OperatorClass.Trooper) _actionDuration *= 0.8f;
                
                // Doffing uses the same duration rule as donning.
                bool isHelmetUneq = target.data.equipSlot == EquipSlot.Helmet || target.data.itemName.ToLower().Contains("helmet");
                Notify(isHelmetUneq ? "DOFFING HELMET..." : "DOFFING BODY ARMOR...");
                
                if (_viewModel != null) _viewModel.StartArmorAnimation(target, true, _actionDuration);
            }
        }
    }

    /// <summary>
    /// Applies the live action's result once its timer is up, then resets state and drains the
    /// queue. The medkit branch may instead chain straight into the next consumable and return
    /// before the queue is touched.
    /// </summary>
    private void CompleteAction()
    {
        if (_currentAction == ActionType.Inspect)
        {
            // This is the end of a delayed inspection of magazines, ammo boxes and tube-fed
            // weapons. It uses the same unit rules as an instant inspection.
            _actionTargetItem.isInspected = true;
            string unit = "ROUNDS";
            if (_actionTargetItem.data.itemName == "Zip Ties") unit = "PCS";
            else if (_actionTargetItem.data is MedkitData md && md.IsArmorRepair) unit = "PTS";
            else if (_actionTargetItem.data.type == ItemType.Medkit) unit = "HP LEFT";
            else if (_actionTargetItem.data.type == ItemType.Food || _actionTargetItem.data.type == ItemType.Drink) unit = "UNITS LEFT";
            else if (_actionTargetItem.data.type == ItemType.Armor) unit = "HITS LEFT";
            else if (_actionTargetItem.data.equipSlot == EquipSlot.Tactical) unit = "PCS"; // Гранаты и мини-мины

            Notify($"CAPACITY: {_actionTargetItem.currentAmmo} {unit}.");
        }
        else if (_currentAction == ActionType.InsertMag)
        {
            // 1. Запоминаем старый магазин (если он там был)
            InventoryItem oldMag = _actionTargetItem.attachedMagazine; 

            // 2. Помещаем новый (тот, что мы перетащили) в ствол
            _actionTargetItem.attachedMagazine = _actionSourceItem;
            
            // Удаляем предмет из рюкзака, чтобы не дублировался:
            if (backpackItems.Contains(_actionSourceItem)) backpackItems.Remove(_actionSourceItem);

            // 3. Возвращаем старый магазин в рюкзак с сохранением патронов!
            if (oldMag != null && oldMag.data != null)
            {
                // Сначала проверяем, остались ли прежние координаты свободными.
                // Если да, возвращаем на то же место. Если занято - ищем новое место.
                if (CanFit(oldMag, _actionSourceItem.gridX, _actionSourceItem.gridY, backpackItems, backpackCols, backpackRows))
                {
                    // The replaced magazine takes the cell the new one was dragged from if it
                    // fits. The new magazine was already removed from backpackItems, so its old
                    // footprint does not block this check; doing the removal after the check would
                    // make the cell look taken.
                    oldMag.gridX = _actionSourceItem.gridX;
                    oldMag.gridY = _actionSourceItem.gridY;
                    backpackItems.Add(oldMag);
                }
                else if (!TryAddExistingItem(oldMag))
                {
                    // When neither the vacated cell nor any free cell fits, the magazine is
                    // dropped through the server RPC. Its rounds, inspected flag and skin go with
                    // it.
                    Notify("NO SPACE FOR DETACHED MAG! DROPPED.");
                    SpawnDropServerRpc(oldMag.data.itemName, oldMag.currentAmmo, oldMag.isInspected, -1, "", oldMag.skinId);
                }
            }

            Notify("MAGAZINE INSERTED.");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
        }
        else if (_currentAction == ActionType.UnloadWeapon)
        {
            // The magazine is detached only once it has a backpack cell. With no room it stays
            // attached and the weapon is unchanged.
            var oldMag = _actionTargetItem.attachedMagazine;
            if (oldMag != null) 
            {
                if (TryAddExistingItem(oldMag))
                {
                   _actionTargetItem.attachedMagazine = null;
                   Notify("MAGAZINE DETACHED.");
                }
                else
                {
                   Notify("NO SPACE FOR MAGAZINE!");
                }
            }
        }
        else if (_currentAction == ActionType.EmptyMag)
        {
            // Only a fully emptied target forgets its ammo type, so the next load can set a new
            // one. A partly emptied target keeps it.
            if (_actionTargetItem != null && _actionTargetItem.currentAmmo <= 0)
            {
                _actionTargetItem.loadedAmmoData = null;
            }
            Notify("UNLOAD COMPLETE.");
        }
        else if (_currentAction == ActionType.LoadMag)
        {
            // No inventory change is made here for loading; only the message is shown.
            Notify("LOAD COMPLETE."); 
        }
        else if (_currentAction == ActionType.UseMedkit)
        {
            // Применяем накопившиеся дробные эффекты масштабированного лечения и расхода!
            MedkitData med = _actionTargetItem != null ? _actionTargetItem.data as MedkitData : null;
            // Remainders left in the accumulators are applied in this order: HP, hunger, water,
            // armor, then stamina. Charges run out in that order, so a nearly spent item covers
            // the earlier effects first.
            if (med != null)
            {
                PlayerController p = GetComponent<PlayerController>();
                float maxH = _combat != null ? _combat.maxHP : 100f;
                float maxS = p != null ? p.maxStamina : 100f;

                // Each remainder above 0.05 is rounded up and capped by the charges left. A 2.3 HP
                // remainder heals 3 and costs 3 charges, but only 2 when 2 charges are left.
                // Remainders of 0.05 or less cost nothing.
                if (_medkitHpAccumulator > 0.05f && _actionTargetItem.currentAmmo > 0)
                {
                    int dmgHP = Mathf.CeilToInt(_medkitHpAccumulator);
                    dmgHP = Mathf.Min(dmgHP, _actionTargetItem.currentAmmo);
                    // maxH is passed with the heal as the HP cap.
                    if (dmgHP > 0) { _combat.HealServerRpc(dmgHP, maxH); _actionTargetItem.currentAmmo -= dmgHP; }
                }
                if (_hungerActionAccumulator > 0.05f && _actionTargetItem.currentAmmo > 0)
                {
                    int dmgHunger = Mathf.CeilToInt(_hungerActionAccumulator);
                    dmgHunger = Mathf.Min(dmgHunger, _actionTargetItem.currentAmmo);
                    // Hunger and water use separate argument positions of the same survival RPC.
                    if (dmgHunger > 0) { _combat.ConsumeSurvivalMetricsServerRpc(0, dmgHunger, 0); _actionTargetItem.currentAmmo -= dmgHunger; }
                }
                if (_waterActionAccumulator > 0.05f && _actionTargetItem.currentAmmo > 0)
                {
                    int dmgWater = Mathf.CeilToInt(_waterActionAccumulator);
                    dmgWater = Mathf.Min(dmgWater, _actionTargetItem.currentAmmo);
                    if (dmgWater > 0) { _combat.ConsumeSurvivalMetricsServerRpc(0, 0, dmgWater); _actionTargetItem.currentAmmo -= dmgWater; }
                }
                if (_armorActionAccumulator > 0.05f && _actionTargetItem.currentAmmo > 0)
                {
                    InventoryItem armToFix = null;
                    // The vest is repaired before the helmet, and only one of them gets the
                    // remainder.
                    if (equippedVest != null && equippedVest.data != null && equippedVest.currentAmmo < equippedVest.data.maxCapacity) armToFix = equippedVest;
                    else if (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity) armToFix = equippedHelmet;

                    if (armToFix != null)
                    {
                        // Charges are spent at the unboosted count while Gunners restore 25% more.
                        // For example, 4 charges repair RoundToInt(5.0) = 5 points, capped at
                        // maxCapacity.
                        float gunnerBonus = (_combat != null && _combat.currentOperatorClass == OperatorClass.Gunner) ? 1.25f : 1.0f;
                        int dmgRepair = Mathf.CeilToInt(_armorActionAccumulator);
                        dmgRepair = Mathf.Min(dmgRepair, _actionTargetItem.currentAmmo);
                        if (dmgRepair > 0)
                        {
                            int actualRepair = Mathf.RoundToInt(dmgRepair * gunnerBonus);
                            armToFix.currentAmmo = Mathf.Min(armToFix.data.maxCapacity, armToFix.currentAmmo + actualRepair);
                            _actionTargetItem.currentAmmo -= dmgRepair;
                            // Ремонт подтверждает характеристики обоих предметов
                            _actionTargetItem.isInspected = true;
                            armToFix.isInspected = true;
                        }
                    }
                }
                if (_staminaActionAccumulator > 0.05f && _actionTargetItem.currentAmmo > 0 && p != null)
                {
                    int dmgStam = Mathf.CeilToInt(_staminaActionAccumulator);
                    dmgStam = Mathf.Min(dmgStam, _actionTargetItem.currentAmmo);
                    // Stamina is set locally and clamped to the range 0 to maxS.
                    if (dmgStam > 0) { p.currentStamina = Mathf.Clamp(p.currentStamina + dmgStam, 0, maxS); _actionTargetItem.currentAmmo -= dmgStam; }
                }

                // A spent item leaves the backpack. If any of its effects still has room to work,
                // a replacement is looked for.
                if (_actionTargetItem.currentAmmo <= 0)
                {
                    InventoryItem depletedItem = _actionTargetItem;
                    backpackItems.Remove(depletedItem);
                    Notify("ITEM DEPLETED.");

                    // Each flag is true when that effect no longer matters: the item doesn't
                    // provide it, or the metric is at its cap within a small margin. Stamina
                    // counts as met when there is no PlayerController.
                    bool hpSatisfied = med.healthPerSecond <= 0f || _combat != null && _combat.currentHP.Value >= maxH - 0.1f;
                    bool hungerSatisfied = med.hungerPerSecond <= 0f || _combat != null && _combat.currentHunger.Value >= 99.9f;
                    bool waterSatisfied = med.waterPerSecond <= 0f || _combat != null && _combat.currentWater.Value >= 99.9f;
                    bool staminaSatisfied = p == null || med.staminaRestore <= 0f || p.currentStamina >= (maxS - 0.5f);
                    bool armorSatisfied = med.armorRepairPerSecond <= 0f || ((equippedVest == null || equippedVest.currentAmmo >= equippedVest.data.maxCapacity) && (equippedHelmet == null || equippedHelmet.currentAmmo >= equippedHelmet.data.maxCapacity));

                    if (!hpSatisfied || !hungerSatisfied || !waterSatisfied || !staminaSatisfied || !armorSatisfied)
                    {
                        // FindNextCompatibleConsumable is given the spent item's data and the
                        // spent item itself.
                        InventoryItem next = FindNextCompatibleConsumable(med, depletedItem);
                        if (next != null)
                        {
                            // Автоматически записываем следующую аптечку в быстрый пояс
                            for (int i = 0; i < quickHotbars.Length; i++)
                            {
                                // Every hotbar slot that pointed at the spent item now points at
                                // its replacement.
                                if (quickHotbars[i] == depletedItem) quickHotbars[i] = next;
                            }

                            // The reset must come first, because StartAction queues whenever an
                            // action is live. The reset also clears isHealing, so it is set again
                            // after the restart. The early return leaves the pending queue for
                            // when the chained use completes.
                            ResetActionState(); // Сбрасываем для запуска следующей
                            StartAction(ActionType.UseMedkit, next);
                            if (_combat != null) _combat.isHealing = true;
                            Notify($"AUTO-EQUIPPED {next.data.itemName.ToUpper()}");
                            return;
                        }
                    }
                }
            }
        }
        else if (_currentAction == ActionType.EquipArmor)
        {
            if (_actionTargetItem != null && _actionTargetItem.data != null)
            {
                // The helmet slot is chosen by equip slot, ArmorData slot, or "helmet" in the
                // name. Everything else goes to the vest slot.
                if (_actionTargetItem.data.equipSlot == EquipSlot.Helmet || itemDataHasHelmet(_actionTargetItem.data))
                {
                    SwapEquipSlot(ref equippedHelmet, _actionTargetItem);
                    Notify("HELMET EQUIPPED.");
                }
                else
                {
                    SwapEquipSlot(ref equippedVest, _actionTargetItem);
                    Notify("BODY ARMOR EQUIPPED.");
                }
            }
        }
        else if (_currentAction == ActionType.UnequipArmor)
        {
            if (_actionTargetItem != null && _actionTargetItem.data != null)
            {
                // Reference equality means only an item that really sits in a slot is taken off.
                // Any other target does nothing here.
                bool isHelmet = (_actionTargetItem == equippedHelmet);
                bool isVest = (_actionTargetItem == equippedVest);

                if (isHelmet || isVest)
                {
                    // Снимаем надетый предмет бронирования, кладем в выбранную ячейку (если есть), либо в TryAddExistingItem!
                    bool success = false;
                    // The destination is the armor swap cell when that swap belongs to this same
                    // item and is set. Otherwise it is the cell given with the request. A -1 means
                    // no cell was given, and the first free backpack cell is used instead.
                    int destX = (_armorSwapItem == _actionTargetItem && _armorSwapX >= 0) ? _armorSwapX : _targetDropX;
                    int destY = (_armorSwapItem == _actionTargetItem && _armorSwapY >= 0) ? _armorSwapY : _targetDropY;

                    if (destX >= 0 && destY >= 0 && CanFit(_actionTargetItem, destX, destY, backpackItems, backpackCols, backpackRows))
                    {
                        _actionTargetItem.gridX = destX;
                        _actionTargetItem.gridY = destY;
                        backpackItems.Add(_actionTargetItem);
                        success = true;
                    }
                    else if (TryAddExistingItem(_actionTargetItem))
                    {
                        success = true;
                    }

                    if (success)
                    {
                        if (isHelmet) equippedHelmet = null;
                        if (isVest) equippedVest = null;
                        
                        Notify(isHelmet ? "HELMET UNEQUIPPED." : "BODY ARMOR UNEQUIPPED.");
                        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                    }
                    else
                    {
                        // On failure the slot keeps its item and the backpack is unchanged.
                        Notify("NO SPACE IN BACKPACK! ACTION REVERTED.");
                        // Элемент остается в надетом слоте _actionTargetItem!
                    }
                }
            }
            // The swap cell is cleared after every unequip attempt, whether it succeeded or not.
            _armorSwapItem = null;
            _armorSwapX = -1;
            _armorSwapY = -1;
        }

        // The state must be reset before draining, or StartAction below would see a live action
        // and queue the request again.
        ResetActionState();
        
        // ПРОЦЕССИНГ ОЧЕРЕДИ: если в очереди есть лимитированные действия, запускаем следующее!
        while (_pendingActionQueue.Count > 0)
        {
            var nextAction = _pendingActionQueue.Dequeue();
            if (nextAction.target != null)
            {
                // Пропускаем расходники, которые больше не нужны
                if (nextAction.type == ActionType.UseMedkit)
                {
                    // Requests with a null target, and consumables that are already spent, are
                    // discarded without starting.
                    if (nextAction.target.currentAmmo <= 0) continue; // предмет иссяк, выкидываем из очереди

                    MedkitData tdata = nextAction.target.data as MedkitData;
                    if (tdata != null)
                    {
                        float maxH = _combat != null ? _combat.maxHP : 100f;
                        PlayerController p = GetComponent<PlayerController>();
                        float maxS = p != null ? p.maxStamina : 100f;

                        // Here each flag is true when the item provides that effect and the metric
                        // is still below its cap, meaning a use would help.
                        bool hpSatisfied = tdata.healthPerSecond > 0f && _combat.currentHP.Value < maxH - 0.1f;
                        bool hungerSatisfied = tdata.hungerPerSecond > 0f && _combat.currentHunger.Value < 99.9f;
                        bool waterSatisfied = tdata.waterPerSecond > 0f && _combat.currentWater.Value < 99.9f;
                        bool staminaSatisfied = p != null && tdata.staminaRestore > 0f && p.currentStamina < (maxS - 0.5f);
                        bool armorSatisfied = tdata.armorRepairPerSecond > 0f && ((equippedVest != null && equippedVest.data != null && equippedVest.currentAmmo < equippedVest.data.maxCapacity) || (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity));

                        // Items flagged allowUseAtFullMetrics start even when nothing needs
                        // restoring.
                        bool applies = tdata.allowUseAtFullMetrics || hpSatisfied || hungerSatisfied || waterSatisfied || staminaSatisfied || armorSatisfied;

                        if (!applies) continue; // Лечение не требуется - переходим к следующему действию
                    }
                }
                
                // Only the first surviving request is started. The rest stay queued for the next
                // completion.
                StartAction(nextAction.type, nextAction.target, nextAction.source, nextAction.dropX, nextAction.dropX == -1 ? nextAction.dropY : nextAction.dropY); // dropX, dropY
                return;
            }
        }
    }
    
    /// <summary>
    /// Returns true when the name contains "helmet" in any case, or when the item is ArmorData in
    /// the Helmet slot. Null data gives false.
    /// </summary>
    private bool itemDataHasHelmet(ItemData d)
    {
        if (d == null) return false;
        return d.itemName.ToLower().Contains("helmet") || (d is ArmorData a && a.equipSlot == EquipSlot.Helmet);
    }

    /// <summary>
    /// Returns the action slot to idle. Only the armor accumulator is cleared here; the other
    /// consumable accumulators are zeroed when StartAction begins a medkit use.
    /// </summary>
    private void ResetActionState()
    {
        _currentAction = ActionType.None;
        _actionTargetItem = null;
        _actionSourceItem = null;
        _visualProgress = 0f;
        _roundsToProcessTotal = 0;
        _roundsProcessedCount = 0;
        _isPackingCycleStarted = false;
        _targetDropX = -1;
        _targetDropY = -1;
        
        _armorActionAccumulator = 0f;

        // В очереди есть действия на умном перекидывании брони - не чистим временные координаты!
        if (_pendingActionQueue.Count == 0)
        {
            _armorSwapItem = null;
            _armorSwapX = -1;
            _armorSwapY = -1;
        }
        
        // isHealing is cleared on every reset, including the reset just before a chained medkit
        // restart.
        if (_combat != null) _combat.isHealing = false;
    }

    /// <summary>
    /// Aborts the live action and every queued one, cancelling any running view-model animation
    /// first.
    /// </summary>
    private void CancelAction()
    {
        // Отменяем анимации вьюмодели
        if (_viewModel != null)
        {
            if (_viewModel.IsConsumableActive) _viewModel.CancelConsumableAnimation();
            if (_viewModel.IsMagazinePackingActive) _viewModel.CancelMagazinePackingAnimation();
            if (_viewModel.IsArmorAnimationActive) _viewModel.CancelArmorAnimation();
        }

        // Возвращаем броню в рюкзак во всех отмененных запланированных одеваниях
        foreach (var act in _pendingActionQueue)
        {
            // A queued armor item that is in neither the backpack nor a slot is placed in the
            // first free backpack cell. A queued item that is already in one of those places is
            // left alone.
            if (act.type == ActionType.EquipArmor && act.target != null)
            {
                if (!backpackItems.Contains(act.target) && equippedHelmet != act.target && equippedVest != act.target)
                {
                    TryAddExistingItem(act.target);
                }
            }
        }

        // Возвращаем текущую броню в рюкзак, если она еще не обработана по таймеру
        if (_currentAction == ActionType.EquipArmor && _actionTargetItem != null)
        {
            // The live donning gets the same treatment when its item is not yet in a slot.
            if (!backpackItems.Contains(_actionTargetItem) && equippedHelmet != _actionTargetItem && equippedVest != _actionTargetItem)
            {
                TryAddExistingItem(_actionTargetItem);
            }
        }

        // The queue is cleared only after the loop above has finished iterating it.
        _pendingActionQueue.Clear(); // отмена ЦЕЛЫХ очередей при перетягивании или клике
        _armorSwapItem = null;
        _armorSwapX = -1;
        _armorSwapY = -1;
        ResetActionState();
    }

    /// <summary>
    /// Creates a new item of type d in the first free cell of list l, scanning rows top to bottom
    /// and cells left to right. It returns false when nothing fits. An ammo value of -1 means a
    /// full maxCapacity.
    /// </summary>
    private bool SpawnInGrid(ItemData d, List<InventoryItem> l, int c, int r, int ammo = -1, string customSkinId = "")
    {
        int pAmmo = ammo == -1 ? d.maxCapacity : ammo;
        
        // Взрывчатка без явно заданного числа получает default 1, чтобы count-UI показал полезное значение
        // Учитываются ItemType.Explosive, tactical-слот и ExplosiveData.
        if ((d.type == ItemType.Explosive || d.equipSlot == EquipSlot.Tactical || d is ExplosiveData) && pAmmo <= 0)
        {
            // Explosives and tactical items with no positive count get their maxCapacity, or 1
            // when that is 0 or less.
            pAmmo = d.maxCapacity > 0 ? d.maxCapacity : 1;
        }

        if (d is WeaponData w && w.noMagazineRequired) 
        {
            // Tube-fed weapons cannot start above their capacity or below zero.
            pAmmo = Mathf.Clamp(pAmmo, 0, w.maxCapacity);
        }

        // The loop bounds keep the footprint inside the grid. The probe item at 0,0 is used only
        // for its size.
        for (int y = 0; y <= r - d.gridHeight; y++)
            for (int x = 0; x <= c - d.gridWidth; x++)
                if (CanFit(new InventoryItem(d, 0, 0), x, y, l, c, r))
                {
                    l.Add(new InventoryItem(d, x, y, pAmmo, customSkinId));
                    return true;
                }
        return false;
    }

    /// <summary>
    /// Places an existing item in the first free backpack cell using the same scan. On success it
    /// sets the item's position and adds it. On false the item is neither moved nor added.
    /// </summary>
    public bool TryAddExistingItem(InventoryItem item)
    {
        for (int y = 0; y <= backpackRows - item.data.gridHeight; y++)
            for (int x = 0; x <= backpackCols - item.data.gridWidth; x++)
                if (CanFit(item, x, y, backpackItems, backpackCols, backpackRows))
                {
                    item.gridX = x; item.gridY = y;
                    backpackItems.Add(item);
                    return true;
                }
        return false;
    }

    /// <summary>
    /// Returns false when the footprint would leave the grid or overlap another item. Rectangles
    /// are half-open: an item at x = 2 with width 2 covers columns 2 and 3, so an item starting at
    /// x = 4 does not overlap it.
    /// </summary>
    public bool CanFit(InventoryItem i, int tx, int ty, List<InventoryItem> l, int mc, int mr)
    {
        if (tx < 0 || ty < 0 || tx + i.data.gridWidth > mc || ty + i.data.gridHeight > mr) return false;
        
        // --- ЗАЩИТА ОТ МАГАЗИНА ВО ВРЕМЯ ПЕРЕЗАРЯДКИ ---
        if (_combat != null && _combat.isReloading && _combat.TempMag != null && _combat.TempMag.data != null)
        {
            // During a reload, the cell of the magazine being swapped is treated as taken even
            // though that magazine may not be in any list.
            int mx = _combat.MagSwapX;
            int my = _combat.MagSwapY;
            int mw = _combat.TempMag.data.gridWidth;
            int mh = _combat.TempMag.data.gridHeight;

            if (tx < (mx + mw) && (tx + i.data.gridWidth) > mx && ty < (my + mh) && (ty + i.data.gridHeight) > my)
            {
                return false;
            }
        }
        // -------------------------------------------

        foreach (var e in l)
        {
            // Null-check guards against a container list carrying an empty placeholder.
            if (e == null || e.data == null) continue;
            // Both axes must overlap for a clash. For example, items at 0,0 sized 2×2 and 1,1
            // sized 1×1 clash, while 2,0 and 0,0 sized 2×2 do not.
            if (tx < (e.gridX + e.data.gridWidth) && (tx + i.data.gridWidth) > e.gridX && ty < (e.gridY + e.data.gridHeight) && (ty + i.data.gridHeight) > e.gridY) return false;
        }
        return true;
    }
    private void ReturnContainerItem()
    {
        // Only drags that came from the container view, source 10, are handled here.
        if (_dragSource != 10 || _draggedItem == null) return;

        if (_originalX == 101) _corpsePrimary = _draggedItem; // 101 - Секциональный индикатор для PRIMARY
        else if (_originalX == 102) _corpseSecondary = _draggedItem; // 102 - Секция для SECONDARY
        else if (_originalX == 103) _corpsePistol = _draggedItem; // 103 - Секция для PISTOL
        else if (_originalX == 104) _corpseHelmet = _draggedItem; // 104 - Секция для HELMET
        else if (_originalX == 105) _corpseVest = _draggedItem; // 105 - Секция для VEST
        else if (_originalX == 106) _corpseTactical = _draggedItem; // 106 - Секция для TACTICAL
        else
        {
            // A container-grid item goes back to its original cell. It is added only if it is not
            // already in the list.
            _draggedItem.gridX = _originalX;
            _draggedItem.gridY = _originalY;
            if (!_containerGridItems.Contains(_draggedItem)) _containerGridItems.Add(_draggedItem);
        }

        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    private void ReturnItem()
    {
        // Container drags are handled by ReturnContainerItem.
        if (_dragSource == 10) return; // Обработка из ContainerGrid выполняется отдельно

        // Source codes map to places: 0 is the backpack, 1 primary, 2 secondary, 3 helmet, 4 vest,
        // 5 pistol and 6 tactical. Any other code restores no place.
        if (_dragSource == 0) backpackItems.Add(_draggedItem);
        else if (_dragSource == 1) equippedPrimary = _draggedItem;
        else if (_dragSource == 2) equippedSecondary = _draggedItem;
        else if (_dragSource == 3) equippedHelmet = _draggedItem;
        else if (_dragSource == 4) equippedVest = _draggedItem;
        else if (_dragSource == 5) equippedPistol = _draggedItem;
        else if (_dragSource == 6) equippedTactical = _draggedItem; // Возврат при страховом отбое драг
        // The original grid coordinates are restored for every source, slot items included.
        _draggedItem.gridX = _originalX; _draggedItem.gridY = _originalY;
        if(_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// The message stays for three seconds, and a later call replaces an earlier one at once.
    /// </summary>
    public void Notify(string m) { _notification = m; _notifTimer = Time.time + 3f; }
}
