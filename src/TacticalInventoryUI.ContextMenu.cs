/*
 * Draws the right-click menu for an inventory item and carries out the chosen command: checking
 * capacity, unloading, equipping armor or a grenade, opening weapon modifications, consuming,
 * selling or dropping. Every command that takes an item out of the inventory goes through one
 * local helper. That helper clears the item from the backpack, equipped slots, corpse slots and
 * container lists, and keeps container slot indices contiguous. Dropping asks the server to spawn
 * the item's drop prefab in front of the player and pass the item's ammo, inspection flag,
 * magazine rounds, attachments and skin to its pickup. The menu is drawn on each GUI pass while
 * the context flag is set, and any command or a click outside clears that flag.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;
using System;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    // --- СЕТЕВОЙ СПАВН В ТОЧКЕ ВЫБРОСА ---
    [Rpc(SendTo.Server)]
    private void SpawnDropServerRpc(string targetItemName, int ammo, bool inspected, int magAmmo, string attData, string skinId = "weapon_default")
    {
        // Linear search by name, where the first match wins, so duplicate names resolve to the
        // earliest catalog entry; with no match or no drop prefab the call spawns nothing.
        ItemData foundData = null;
        foreach (var data in allGameItems)
        {
            if (data != null && data.itemName == targetItemName)
            {
                foundData = data;
                break;
            }
        }

        if (foundData != null && foundData.dropPrefab != null)
        {
            // The drop appears 1.2 units ahead of and 1.2 units above this object, e.g. a player
            // at the origin facing +Z drops at (0, 1.2, 1.2).
            Vector3 dropPos = transform.position + transform.forward * 1.2f + Vector3.up * 1.2f;
            GameObject drop = Instantiate(foundData.dropPrefab, dropPos, Quaternion.identity);
            drop.GetComponent<NetworkObject>().Spawn();

            // The pickup component may sit on a child or a parent of the spawned root, so both
            // directions are searched; without one the drop keeps its prefab defaults.
            PickupItem pickupComp = drop.GetComponentInChildren<PickupItem>();
            if (pickupComp == null) pickupComp = drop.GetComponentInParent<PickupItem>();

            if (pickupComp != null)
                pickupComp.Setup(ammo, inspected, magAmmo, attData, skinId, false);
        }
    }


    // --- ЛОКАЛЬНОЕ УДАЛЕНИЕ, ОЧИСТКА СЛОТОВ И СДВИГ ИНДЕКСОВ ---
    private void RemoveItemFromAnySource(InventoryItem item)
    {
        // Nothing to remove for a null item.
        if (item == null) return;

        // The backpack and the five equipped slots form an else-if chain, so only the first holder
        // found is cleared; the tactical slot, each corpse slot and the container grid list are
        // checked independently after it.
        if (backpackItems.Contains(item)) backpackItems.Remove(item);
        else if (equippedPrimary == item) equippedPrimary = null;
        else if (equippedSecondary == item) equippedSecondary = null;
        else if (equippedPistol == item) equippedPistol = null;
        else if (equippedHelmet == item) equippedHelmet = null;
        else if (equippedVest == item) equippedVest = null;

        if (equippedTactical == item) equippedTactical = null;
        
        if (_corpsePrimary == item) _corpsePrimary = null;
        if (_corpseSecondary == item) _corpseSecondary = null;
        if (_corpsePistol == item) _corpsePistol = null;
        if (_corpseHelmet == item) _corpseHelmet = null;
        if (_corpseVest == item) _corpseVest = null;
        if (_corpseTactical == item) _corpseTactical = null;

        if (_containerGridItems.Contains(item))
            _containerGridItems.Remove(item);

        // A non-negative containerSlotIndex marks an item taken from the looted container's list,
        // and -1 marks none.
        if (item.containerSlotIndex >= 0)
        {
            // The server removal is sent with the old index, before any local index is shifted.
            if (_lootingContainer != null)
                _lootingContainer.RemoveContainerItemServerRpc(item.containerSlotIndex);

            int removedIdx = item.containerSlotIndex;
            // Reset to -1 so a later call with the same item does not repeat the container
            // removal.
            item.containerSlotIndex = -1;

            if (removedIdx >= 0 && removedIdx < _containerItems.Count)
            {
                // RemoveAt shifts every later entry down by one, so every grid item and corpse
                // item with a higher index is decremented to keep pointing at its own entry. For
                // example, removing slot 2 from slots 0 to 4 turns indices 3 and 4 into 2 and 3,
                // and slots 0 and 1 stay.
                _containerItems.RemoveAt(removedIdx);

                foreach (var gridItem in _containerGridItems)
                {
                    if (gridItem != null && gridItem.containerSlotIndex > removedIdx)
                        gridItem.containerSlotIndex--;
                }

                if (_corpsePrimary != null && _corpsePrimary.containerSlotIndex > removedIdx) _corpsePrimary.containerSlotIndex--;
                if (_corpseSecondary != null && _corpseSecondary.containerSlotIndex > removedIdx) _corpseSecondary.containerSlotIndex--;
                if (_corpsePistol != null && _corpsePistol.containerSlotIndex > removedIdx) _corpsePistol.containerSlotIndex--;
                if (_corpseHelmet != null && _corpseHelmet.containerSlotIndex > removedIdx) _corpseHelmet.containerSlotIndex--;
                if (_corpseVest != null && _corpseVest.containerSlotIndex > removedIdx) _corpseVest.containerSlotIndex--;
                if (_corpseTactical != null && _corpseTactical.containerSlotIndex > removedIdx) _corpseTactical.containerSlotIndex--;
            }
        }
    }


    // --- UI RENDERING ---

    private void DrawContextMenu(float vW, float vH)
    {
        // Without a target and its data there is nothing to show.
        if (_contextTarget == null || _contextTarget.data == null) return;
        float menuW = 190;
        float btnH = 36;
        WeaponData contextWp = _contextTarget.data as WeaponData;
        // A weapon with noMagazineRequired keeps its rounds directly in currentAmmo instead of in
        // an attached magazine.
        bool isInternalMag = contextWp != null && contextWp.noMagazineRequired;

        // Unload is offered for every magazine-fed weapon, for loose magazines, and for
        // internal-magazine weapons only while they hold rounds.
        bool isMagContext = (_contextTarget.data.type == ItemType.Weapon && !isInternalMag) || _contextTarget.data.type == ItemType.Magazine || (isInternalMag && _contextTarget.currentAmmo > 0);

        // Zip Ties are excluded from the consume row even when their type is Medkit, Food or
        // Drink.
        bool isHealOrFood = (_contextTarget.data.type == ItemType.Medkit || _contextTarget.data.type == ItemType.Food || _contextTarget.data.type == ItemType.Drink) && _contextTarget.data.itemName != "Zip Ties";
        bool isWpn = _contextTarget.data.type == ItemType.Weapon;
        bool isTactical = _contextTarget.data.type == ItemType.Explosive || _contextTarget.data is ExplosiveData;
        // Any one of the data class, type, equip slot or a case-insensitive name fragment is
        // enough to treat the item as armor.
        bool isArmorOrBackpack = (_contextTarget.data is ArmorData) || _contextTarget.data.type == ItemType.Armor || _contextTarget.data.equipSlot == EquipSlot.Helmet || _contextTarget.data.equipSlot == EquipSlot.Vest || _contextTarget.data.itemName.ToLower().Contains("helmet") || _contextTarget.data.itemName.ToLower().Contains("vest") || _contextTarget.data.itemName.ToLower().Contains("armor");
        
        // Only the helmet and vest slots count as equipped here, and that decides both the equip
        // label and whether Sell appears.
        bool isEquipped = _contextTarget == equippedHelmet || _contextTarget == equippedVest;

        // Check and Drop are always present, plus one for unload, one for the single action row
        // and one for Sell. An unequipped magazine-fed rifle gets 5 rows, so the height is 5 * 36
        // + 28 = 208.
        int btnCount = 2; 
        if (isMagContext) btnCount++;
        if (isWpn || isHealOrFood || isTactical || isArmorOrBackpack) btnCount++;
        if (!isEquipped) btnCount++; 

        float menuH = (btnCount * btnH) + 28;
        Vector2 finalPos = _contextPos;
        // The menu flips to the left of the cursor when it would cross the right margin. With a
        // width of 1280 and a click at x 1150, 1150 + 190 exceeds 1270, so x becomes 960.
        if (finalPos.x + menuW > vW - 10) finalPos.x = _contextPos.x - menuW;
        
        // Если меню выходит по низу экрана, поднимаем его так, чтобы последняя кнопка Т.А.К. ВСЕГДА видна
        if (finalPos.y + menuH > vH - 10)
        {
            finalPos.y = _contextPos.y - menuH;
        }
        
        // Финальное ограничение геометрии, чтобы строка меню не уезжала за пределы экрана по высоте
        finalPos.x = Mathf.Clamp(finalPos.x, 10, vW - menuW - 10);
        // After flipping, clamping keeps the whole box inside a 10-pixel margin on every side.
        finalPos.y = Mathf.Clamp(finalPos.y, 10, vH - menuH - 10);

        Rect cr = new Rect(finalPos.x, finalPos.y, menuW, menuH);
        DrawBorderedBox(cr, new Color(1f, 0.78f, 0.2f, 0.95f), new Color(0.06f, 0.09f, 0.06f, 0.98f), 1.5f);
        GUI.Label(new Rect(cr.x, cr.y, menuW, 26), "// " + _contextTarget.data.itemName.ToUpper(), _contextHeaderStyle);

        // Rows start below the 28-pixel header, and each drawn row advances currentY by one button
        // height, so the rows drawn here must match the count used for the height.
        float currentY = 28;
        if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), "• CHECK CAP", _contextBtnStyle, "ctx_check"))
        {
            if (contextWp != null && contextWp.noMagazineRequired)
            {
                Notify($"INTERNAL MAG: {_contextTarget.currentAmmo} / {contextWp.maxCapacity} ROUNDS.");
            }
            else
            {
                if (_contextTarget.data.type == ItemType.Weapon && (_contextTarget.attachedMagazine == null || _contextTarget.attachedMagazine.data == null))
                {
                    Notify("NO MAGAZINE INSERTED.");
                }
                else
                {
                    // A weapon reports its attached magazine, and any other item reports itself.
                    InventoryItem target = (_contextTarget.data.type == ItemType.Weapon) ? _contextTarget.attachedMagazine : _contextTarget;
                    if (target != null && target.data != null)
                    {
                        // The first matching rule picks the unit, since currentAmmo stands for
                        // rounds, charges, points or hits depending on the item.
                        string units = "ROUNDS";
                        if (target.data.itemName == "Zip Ties") units = "PCS";
                        else if (target.data is MedkitData mdInfo && mdInfo.IsArmorRepair) units = "PTS";
                        else if (target.data.type == ItemType.Medkit) units = "HP";
                        else if (target.data.type == ItemType.Food || target.data.type == ItemType.Drink) units = "UNT";
                        else if (target.data.type == ItemType.Armor) units = "HITS";
                        else if (target.data.equipSlot == EquipSlot.Tactical) units = "PCS";

                        // When maxCapacity is zero or less, the current amount is shown as the
                        // maximum, e.g. "3 / 3".
                        int dynMax = target.data.maxCapacity > 0 ? target.data.maxCapacity : target.currentAmmo;
                        Notify($"CAPACITY: {target.currentAmmo} / {dynMax} {units}.");
                    }
                }
            }
            // Any press of this row closes the menu, whatever message was shown.
            _showContext = false;
        }
        currentY += btnH;

        if (isMagContext)
        {
            if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), "• UNLOAD AMMO", _contextBtnStyle, "ctx_unload"))
            {
                if (contextWp != null && contextWp.noMagazineRequired)
                {
                    if (_contextTarget.currentAmmo > 0) StartAction(ActionType.EmptyMag, _contextTarget);
                    else Notify("INTERNAL MAGAZINE EMPTY.");
                }
                else if (_contextTarget.data.type == ItemType.Weapon)
                {
                    if (_contextTarget.attachedMagazine != null && _contextTarget.attachedMagazine.data != null)
                        StartAction(ActionType.UnloadWeapon, _contextTarget);
                    else
                        Notify("ALREADY UNLOADED.");
                }
                else if (_contextTarget.data.type == ItemType.Magazine)
                {
                    if (_contextTarget.currentAmmo > 0) StartAction(ActionType.EmptyMag, _contextTarget);
                    else Notify("ALREADY EMPTY.");
                }
                _showContext = false;
            }
            currentY += btnH;
        }

        if (isArmorOrBackpack)
        {
            string btnLabel = isEquipped ? "• UNEQUIP ARMOR" : "• EQUIP ARMOR";
            if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), btnLabel, _contextBtnStyle, "ctx_armor_action"))
            {
                if (isEquipped)
                {
                    // Unequipping needs room for the item, checked through HasSpaceFor, before the
                    // action is queued.
                    if (HasSpaceFor(_contextTarget.data))
                        StartAction(ActionType.UnequipArmor, _contextTarget);
                    else
                        Notify("NO SPACE IN BACKPACK TO UNEQUIP!");
                }
                else
                {
                    // The item goes to the helmet slot if its slot or name says helmet, and every
                    // other armor piece is swapped against the vest slot.
                    bool slotIsHelmetCat = _contextTarget.data.equipSlot == EquipSlot.Helmet || (_contextTarget.data is ArmorData ad && ad.equipSlot == EquipSlot.Helmet) || _contextTarget.data.itemName.ToLower().Contains("helmet");
                    InitiateArmorSwap(_contextTarget, slotIsHelmetCat ? equippedHelmet : equippedVest);
                }
                _showContext = false;
            }
            currentY += btnH;
        }
        else if (isWpn)
        {
            if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), "• MODIFICATIONS", _contextBtnStyle, "ctx_attach"))
            {
                // Hides this inventory and opens the modification screen on this weapon through
                // its static fields.
                IsLocalOpen = false;
                TacticalModUI.TargetWeapon = _contextTarget;
                TacticalModUI.IsLocalOpen = true;
                _showContext = false;
            }
            currentY += btnH;
        }
        else if (isHealOrFood)
        {
            if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), "• CONSUME / USE", _contextBtnStyle, "ctx_heal"))
            {
                MedkitData md = _contextTarget.data as MedkitData;
                PlayerController pc = GetComponent<PlayerController>();

                if (md != null)
                {
                    // Maximums fall back to 100 when the combat or player component is missing.
                    float effMaxHp = _combat != null ? _combat.maxHP : 100f;
                    float effMaxStam = pc != null ? pc.maxStamina : 100f;

                    // Each flag asks whether the effect would change something, with small
                    // tolerances that treat near-full as full: 99.95 of 100 HP, or hunger at
                    // 99.95, already counts as full.
                    bool canHeal = md.healthPerSecond > 0 && _combat.currentHP.Value < effMaxHp - 0.1f;
                    bool canFood = md.hungerPerSecond > 0 && _combat.currentHunger.Value < 99.9f;
                    bool canWater = md.waterPerSecond > 0 && _combat.currentWater.Value < 99.9f;
                    bool canStam = pc != null && md.staminaRestore > 0 && pc.currentStamina < effMaxStam - 0.5f;
                    bool canRepairArmor = md.armorRepairPerSecond > 0 && ((equippedVest != null && equippedVest.data != null && equippedVest.currentAmmo < equippedVest.data.maxCapacity) || (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity));

                    // Use is refused only when no effect would help and the item does not set
                    // allowUseAtFullMetrics, and the message follows the first matching category.
                    if (!md.allowUseAtFullMetrics && !canHeal && !canFood && !canWater && !canStam && !canRepairArmor)
                    {
                        if (md.IsArmorRepair) Notify("ARMOR AT MAXIMUM INTEGRITY.");
                        else if (md.IsStimulant) Notify("STAMINA ALREADY AT MAXIMUM.");
                        else if (md.IsProvision) Notify("SURVIVAL METRICS SATISFIED.");
                        else Notify("HEALTH ALREADY AT MAXIMUM.");
                    }
                    else
                    {
                        // Refuses a second use while a medkit action is current or combat already
                        // reports healing.
                        if (_currentAction == ActionType.UseMedkit || (_combat != null && _combat.isHealing))
                        {
                            Notify("ACTION ALREADY IN PROGRESS.");
                        }
                        else
                        {
                            StartAction(ActionType.UseMedkit, _contextTarget);
                            // isHealing is raised right after starting, so a repeated press is
                            // refused before the action finishes.
                            if (_combat != null)
                                _combat.isHealing = true;
                        }
                    }
                }
                // Food or drink whose data is not MedkitData only closes the menu here.
                _showContext = false;
            }
            currentY += btnH;
        }
        else if (isTactical)
        {
            if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), "• EQUIP GRENADE", _contextBtnStyle, "ctx_equip_tac"))
            {
                // The grenade leaves its old place first, which also clears the tactical slot if
                // it was already there, so oldG is then null. Grid coordinates of -1 keep it off
                // the grid.
                RemoveItemFromAnySource(_contextTarget);
                InventoryItem oldG = equippedTactical; equippedTactical = _contextTarget; equippedTactical.gridX = -1; equippedTactical.gridY = -1;
                // The replaced grenade goes back into the inventory only if it has charges left,
                // and it is dropped through the server when there is no room. A grenade with no
                // charges is simply released.
                if (oldG != null && oldG.data != null && oldG.currentAmmo > 0)
                {
                    if (!TryAddExistingItem(oldG))
                        SpawnDropServerRpc(oldG.data.itemName, oldG.currentAmmo, oldG.isInspected, -1, "", oldG.skinId);
                }
                Notify("TACTICAL READY [G]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                _showContext = false;
            }
            currentY += btnH;
        }

        if (!isEquipped)
        {
            // The price comes from the catalog entry with the same name, falling back to the
            // item's own price when that entry is missing or not positive.
            ItemData baseMarketData = allGameItems.Find(x => x != null && x.itemName == _contextTarget.data.itemName);
            int currentPrice = (baseMarketData != null && baseMarketData.price > 0) ? baseMarketData.price : _contextTarget.data.price;
            // Sells for 15 percent, rounded, and never below 1: 1000 gives 150, while 3 gives
            // 0.45, which rounds to 0 and becomes 1.
            int sellPrice = Mathf.Max(1, Mathf.RoundToInt(currentPrice * 0.15f));

            if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), $"• SELL (+${sellPrice:N0})", _contextBtnStyle, "ctx_sell"))
            {
                // The item counts as locked when it, or a weapon's attached magazine, is the
                // current action's target or source or the pending armor swap. It is also locked
                // when any queued action refers to it, and then the action is cancelled before the
                // item leaves the inventory.
                bool targetLocked = _contextTarget == _actionTargetItem || _contextTarget == _actionSourceItem || _contextTarget == _armorSwapItem || (_contextTarget.data.type == ItemType.Weapon && _contextTarget.attachedMagazine != null && (_contextTarget.attachedMagazine == _actionTargetItem || _contextTarget.attachedMagazine == _actionSourceItem));
                if (!targetLocked) { foreach (var qAct in _pendingActionQueue) { if (qAct.target == _contextTarget || qAct.source == _contextTarget) { targetLocked = true; break; } } }
                if (targetLocked) CancelAction();

                // Money and 10 XP go through the live EconomyManager when one exists, otherwise
                // straight into the static profile, which is then saved.
                if (EconomyManager.Instance != null) { EconomyManager.Instance.AddMoneyLocal(sellPrice); EconomyManager.Instance.AddXPLocal(10); }
                else if (EconomyManager.Profile != null) { EconomyManager.Profile.totalMoney += sellPrice; EconomyManager.Profile.currentXP += 10; EconomyManager.SaveProfile(); }

                RemoveItemFromAnySource(_contextTarget);

                Notify($"SOLD FOR ${sellPrice:N0}");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);
                _showContext = false;
            }
            currentY += btnH;
        }

        if (DrawBtn(new Rect(cr.x + 2, cr.y + currentY, menuW - 4, btnH), "• DROP TO GROUND", _contextBtnStyle, "ctx_drop"))
        {
            bool targetLocked = _contextTarget == _actionTargetItem || _contextTarget == _actionSourceItem || _contextTarget == _armorSwapItem || (_contextTarget.data.type == ItemType.Weapon && _contextTarget.attachedMagazine != null && (_contextTarget.attachedMagazine == _actionTargetItem || _contextTarget.attachedMagazine == _actionSourceItem));
            if (!targetLocked) { foreach (var qAct in _pendingActionQueue) { if (qAct.target == _contextTarget || qAct.source == _contextTarget) { targetLocked = true; break; } } }
            if (targetLocked) CancelAction();

            // The magazine field carries -1 for non-weapons, the attached magazine's rounds for a
            // loaded weapon, and -2 for a weapon without a magazine.
            int bulletsToSend = -1;
            if (_contextTarget.data.type == ItemType.Weapon)
            {
                if (_contextTarget.attachedMagazine != null && _contextTarget.attachedMagazine.data != null) bulletsToSend = _contextTarget.attachedMagazine.currentAmmo;
                else bulletsToSend = -2;
            }

            string attStr = "";
            // Attachments become comma-separated "key:itemName" pairs, e.g. two attachments give
            // "a:X,b:Y", and no attachments give an empty string.
            if (_contextTarget.attachments != null) { foreach (var kv in _contextTarget.attachments) { if (attStr != "") attStr += ","; attStr += $"{kv.Key}:{kv.Value.data.itemName}"; } }

            SpawnDropServerRpc(_contextTarget.data.itemName, _contextTarget.currentAmmo, _contextTarget.isInspected, bulletsToSend, attStr, _contextTarget.skinId);
            // Local removal follows the spawn request and also releases any container slot the
            // item held.
            RemoveItemFromAnySource(_contextTarget); Notify("ITEM DROPPED."); _showContext = false;
        }

        // A mouse press outside the box closes the menu, while presses inside are left to the
        // buttons.
        if (Event.current.type == EventType.MouseDown && !cr.Contains(Event.current.mousePosition))
        {
            _showContext = false;
        }
    }
}
