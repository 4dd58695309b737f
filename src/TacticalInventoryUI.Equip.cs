/*
 * These methods move inventory items between the backpack list, the equip slot fields and a looted
 * container, in response to clicks and drags. TryEquipItem routes a click. A container item is
 * handed to the server by RPC. An equipped item goes back to the backpack. A backpack item goes to
 * the slot its data selects. UnequipToBackpack and SwapEquipSlot take the slot field by ref so
 * they can clear or replace it, and they fall back to SpawnDropServerRpc when the backpack has no
 * room. CheckHover draws grid items and reports the one under the mouse. StartDrag detaches an
 * item from its source and records that source in _dragSource and _originalX/_originalY.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    /// <summary>
    /// The order of checks matters. Container items are handled first. Then clicks on equipped
    /// items unequip them before any equip rule runs, so clicking an equipped helmet never matches
    /// the helmet equip rule below.
    /// </summary>
    void TryEquipItem(InventoryItem item)
    {
        if (item == null || item.data == null) return;

        // 0. Handle Container Item (Loot to Backpack)
        if (item.containerSlotIndex >= 0)
        {
            if (_lootingContainer != null)
            {
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
                // Only the RPC is sent here. No local list changes, so the item moves only when
                // the server acts on the request.
                _lootingContainer.TakeContainerItemServerRpc(item.containerSlotIndex);
            }
            return;
        }

        // 0.1 Reload Interrupt: Clicking the weapon being reloaded cancels reload
        if (_combat != null && _combat.isReloading)
        {
            InventoryItem activeItem = _combat.GetActiveWeapon();
            // Cancelling the reload does not return, so the same click still goes on to the
            // unequip or equip logic below.
            if (item == activeItem)
            {
                _combat.CancelReload();
            }
        }

        // 1. Unequip Armor (Default Click)
        if (item == equippedHelmet) { if (HasSpaceFor(item.data)) StartAction(ActionType.UnequipArmor, equippedHelmet); else Notify("NO SPACE IN BACKPACK TO UNEQUIP!"); return; }
        // Armor, like the helmet above, is not moved at once. HasSpaceFor is checked first, then a
        // timed UnequipArmor action is started, while weapons and the tactical below move
        // immediately.
        if (item == equippedVest) { if (HasSpaceFor(item.data)) StartAction(ActionType.UnequipArmor, equippedVest); else Notify("NO SPACE IN BACKPACK TO UNEQUIP!"); return; }

        // 2. Unequip Weapon/Tactical (Default Click)
        if (item == equippedPrimary) { UnequipToBackpack(ref equippedPrimary); return; }
        // Passing the slot by ref lets UnequipToBackpack set this field to null, but only if the
        // item fits in the backpack.
        if (item == equippedSecondary) { UnequipToBackpack(ref equippedSecondary); return; }
        if (item == equippedPistol) { UnequipToBackpack(ref equippedPistol); return; }
        if (item == equippedTactical) { UnequipToBackpack(ref equippedTactical); return; }

        // 3. Equip Logic (From Backpack)

        // 3.1 Armor Equip Logic
        bool isHelmet = (item.data.equipSlot == EquipSlot.Helmet) || (item.data is ArmorData armH && armH.equipSlot == EquipSlot.Helmet) || item.data.itemName.ToLower().Contains("helmet");
        bool isVest = (item.data.equipSlot == EquipSlot.Vest) || (item.data.type == ItemType.Armor && !item.data.itemName.ToLower().Contains("helmet")) || (item.data is ArmorData armV && armV.equipSlot == EquipSlot.Vest) || item.data.itemName.ToLower().Contains("vest") || item.data.itemName.ToLower().Contains("armor");

        // The current occupant, possibly null, is passed so InitiateArmorSwap can handle an empty
        // slot or a swap.
        if (isHelmet) { InitiateArmorSwap(item, equippedHelmet); return; }
        if (isVest) { InitiateArmorSwap(item, equippedVest); return; }

        // 3.2 Weapon Equip Logic
        if (item.data.type == ItemType.Weapon)
        {
            // A Weapon-type item whose data is not WeaponData gives null here and skips the pistol
            // check, taking the rifle path.
            WeaponData wData = item.data as WeaponData;

            // Check if Pistol
            if (wData != null && wData.category == WeaponCategory.Pistol)
            {
                SwapEquipSlot(ref equippedPistol, item);
                return;
            }

            // If not pistol, normal rifle logic
            if (equippedPrimary == null || equippedPrimary.data == null)
            {
                // Primary is filled first, then secondary. When both are occupied, the primary is
                // replaced through SwapEquipSlot and the old primary goes back to the backpack or
                // the ground.
                backpackItems.Remove(item);
                equippedPrimary = item;

                // SOUND: Equip
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
            }
            else if (equippedSecondary == null || equippedSecondary.data == null)
            {
                backpackItems.Remove(item);
                equippedSecondary = item;

                // SOUND: Equip
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
            }
            else
            {
                SwapEquipSlot(ref equippedPrimary, item);
            }
        }
        // 3.3 Tactical Equip Logic
        else if (item.data.type == ItemType.Explosive || item.data is ExplosiveData)
        {
            backpackItems.Remove(item);
            InventoryItem old = equippedTactical;
            equippedTactical = item;

            // -1 marks the item as outside the backpack grid.
            equippedTactical.gridX = -1;
            equippedTactical.gridY = -1;

            if (old != null && old.data != null)
            {
                // An old tactical with currentAmmo of 0 is neither re-added nor dropped. It is
                // only replaced.
                if (old.currentAmmo > 0)
                {
                    if (!TryAddExistingItem(old))
                    {
                        SpawnDropServerRpc(old.data.itemName, old.currentAmmo, old.isInspected, -1, "", old.skinId);
                        Notify("NO SPACE IN BACKPACK! PREVIOUS GRENADE DROPPED.");
                    }
                }
            }
            // Shown even after the drop notice above, so a drop produces two messages in a row.
            Notify("TACTICAL READY [G]");

            // SOUND: Equip
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }
    }

    /// <summary>
    /// The slot is cleared only when TryAddExistingItem succeeds. On failure the item stays
    /// equipped and only a notice is shown.
    /// </summary>
    void UnequipToBackpack(ref InventoryItem equippedSlot)
    {
        InventoryItem targetItem = equippedSlot;
        if (targetItem == null || targetItem.data == null) return;

        if (TryAddExistingItem(targetItem))
        {
            equippedSlot = null;
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }
        else
        {
            Notify("NO SPACE IN BACKPACK TO UNEQUIP!");
        }
    }

    void SwapEquipSlot(ref InventoryItem equippedSlot, InventoryItem backpackItem)
    {
        // Removing the new item first frees its cells, so the CanFit check below can reuse exactly
        // that space for the old item.
        backpackItems.Remove(backpackItem);
        InventoryItem old = equippedSlot;
        equippedSlot = backpackItem;

        if (old != null && old.data != null)
        {
            // The old item tries the vacated position first. For example, a 2x3 item at (4,2)
            // swapped for a 2x3 old one always fits there. A larger old item fits only if the
            // extra cells are free, otherwise TryAddExistingItem searches elsewhere.
            old.gridX = backpackItem.gridX;
            old.gridY = backpackItem.gridY;

            if (CanFit(old, old.gridX, old.gridY, backpackItems, backpackCols, backpackRows))
            {
                backpackItems.Add(old);
            }
            else if (!TryAddExistingItem(old))
            {
                Notify("NO SPACE FOR OLD ITEM! DROPPED.");
                // The attached magazine's ammo is passed along, with -2 when there is no magazine.
                SpawnDropServerRpc(
                    old.data.itemName,
                    old.currentAmmo,
                    old.isInspected,
                    old.attachedMagazine != null ? old.attachedMagazine.currentAmmo : -2,
                    "",
                    old.skinId
                );
            }
        }

        // SOUND: Swap
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Draws every listed item and returns the last one whose rect contains the mouse. Starting
    /// from currentHover lets the caller chain several lists, with later matches overriding earlier
    /// ones. The dragged item is skipped, so it is neither drawn in its slot nor hovered.
    /// </summary>
    InventoryItem CheckHover(List<InventoryItem> list, float startX, float startY, InventoryItem currentHover, Vector2 mousePos)
    {
        foreach (var item in list)
        {
            if (item == null || item.data == null) continue;
            if (item == _draggedItem) continue;

            // With startX 10, cellSize 50, gridX 2 and gridWidth 2, the rect starts at x 110 and
            // is 100 wide.
            Rect r = new Rect(startX + (item.gridX * cellSize), startY + (item.gridY * cellSize), item.data.gridWidth * cellSize, item.data.gridHeight * cellSize);
            DrawItem(item, r, false);
            if (r.Contains(mousePos)) currentHover = item;
        }
        return currentHover;
    }

    // =========================================================
    // ACTION SYSTEM CORE
    // =========================================================

    void StartDrag(InventoryItem item)
    {
        if (item == null || item.data == null) return;

        // Check if interacting with Active Action Source/Target
        if (item == _actionTargetItem || item == _actionSourceItem ||
            (item.data.type == ItemType.Weapon && item.attachedMagazine != null &&
            (item.attachedMagazine == _actionTargetItem || item.attachedMagazine == _actionSourceItem)))
        {
            // An item tied to a running action cannot be dragged mid-action. Grabbing it, or a
            // weapon whose attached magazine is the action's source or target, cancels that
            // action.
            CancelAction();
        }

        // Interrupt reload if dragging active weapon OR magazine involved in reload
        if (_combat != null && _combat.isReloading)
        {
            InventoryItem activeWpn = _combat.GetActiveWeapon();

            // TempMag is the magazine held by the reload in progress, so dragging it also stops
            // the reload.
            if (item == activeWpn || item == _combat.TempMag)
            {
                _combat.CancelReload();
            }
        }

        _draggedItem = item;
        _originalX = item.gridX;
        _originalY = item.gridY;

        // Source codes are 0 for the backpack, 1 to 6 for the equip slots and 10 for any
        // container. The item is removed from its source here, so the drop logic must put it
        // somewhere.
        if (backpackItems.Contains(item)) { _dragSource = 0; backpackItems.Remove(item); }
        else if (equippedPrimary != null && item == equippedPrimary) { _dragSource = 1; equippedPrimary = null; }
        else if (equippedSecondary != null && item == equippedSecondary) { _dragSource = 2; equippedSecondary = null; }
        else if (equippedHelmet != null && item == equippedHelmet) { _dragSource = 3; equippedHelmet = null; }
        else if (equippedVest != null && item == equippedVest) { _dragSource = 4; equippedVest = null; }
        else if (equippedPistol != null && item == equippedPistol) { _dragSource = 5; equippedPistol = null; }
        else if (equippedTactical != null && item == equippedTactical) { _dragSource = 6; equippedTactical = null; }

        // Container Slots (Dedicated)
        else if (item == _corpsePrimary) { _dragSource = 10; _originalX = 101; _draggedContainerIndex = item.containerSlotIndex; _corpsePrimary = null; }
        else if (item == _corpseSecondary) { _dragSource = 10; _originalX = 102; _draggedContainerIndex = item.containerSlotIndex; _corpseSecondary = null; }
        else if (item == _corpsePistol) { _dragSource = 10; _originalX = 103; _draggedContainerIndex = item.containerSlotIndex; _corpsePistol = null; }
        else if (item == _corpseHelmet) { _dragSource = 10; _originalX = 104; _draggedContainerIndex = item.containerSlotIndex; _corpseHelmet = null; }
        else if (item == _corpseVest) { _dragSource = 10; _originalX = 105; _draggedContainerIndex = item.containerSlotIndex; _corpseVest = null; }
        else if (item == _corpseTactical) { _dragSource = 10; _originalX = 106; _draggedContainerIndex = item.containerSlotIndex; _corpseTactical = null; }

        // Container Grid (Fallback/Backpack)
        else if (_containerGridItems.Contains(item) || item.containerSlotIndex >= 0)
        {
            // Unlike the dedicated corpse slots above, which store 101 to 106 in _originalX to
            // mark their slot, container grid items keep their real grid position.
            _dragSource = 10; _originalX = item.gridX; _originalY = item.gridY;
            _draggedContainerIndex = item.containerSlotIndex;
            _containerGridItems.Remove(item);
        }

        // The grab offset is a fixed 20 by 20 pixels, not measured from where the mouse hit the
        // item.
        _dragOffset = new Vector2(20f, 20f);

        // SOUND: Grab
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }
}
