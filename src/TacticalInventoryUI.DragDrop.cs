/*
 * Finishes an inventory drag started elsewhere in the class: EndDrag works out where the dragged
 * item was released and moves it there, rejects the move, or drops it on the ground through a
 * server RPC. It has two separate paths. One handles items taken from a loot container grid (drag
 * source 10), the other handles items dragged from the backpack or equipment slots. Both share the
 * class's slot fields, the backpack list, _draggedItem and the UI sounds. Every exit clears
 * _draggedItem. The rest of the file binds consumables and grenades to five quick slots and uses
 * them, and reports or cancels medkit progress.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using System.Linq;

public partial class TacticalInventoryUI : NetworkBehaviour
{

    // ====================================================================
    // DRAG & DROP ENGINE LOGIC
    // ====================================================================
    private void EndDrag(Vector2 m, Rect dragRect, float gX, float backY,
                         Rect pR, Rect sR, Rect hR, Rect vR, Rect pistolRect, Rect tacRect, InventoryItem hoveredItem,
                         Rect leftDockRect, Rect rightDockRect)
    {
        // With no dragged item or no item data there is nothing to place, so the drop is ignored
        // and the drag state is left as it is.
        if (_draggedItem == null || _draggedItem.data == null) return;

        // --- Handling Container Grid Drag And Drop ---
        if (_dragSource == 10)
        {
            // The lambda reads _draggedItem when it runs, not when it is created. That is why each
            // branch below calls it before clearing _draggedItem; called afterwards it would pass
            // null.
            System.Action RemoveDraggedFromGridLocal = () => RemoveItemFromAnySource(_draggedItem);

            // Если отпущено мимо контейнера и не в сетку контейнера — выбрасываем на пол
            if (!leftDockRect.Contains(m) && !rightDockRect.Contains(m))
            {
                // Dropped outside both docks: the item leaves the container and is spawned on the
                // ground. The magazine round count is sent, or -2 for a weapon with no magazine and
                // -1 otherwise, along with the weapon's attachments.
                RemoveDraggedFromGridLocal();
                // Magazine field for the spawned drop. A loaded magazine sends its round count. If
                // there is no magazine, a weapon sends -2 and any other item sends -1. Example: a
                // weapon whose attached magazine holds 17 rounds sends 17, the same weapon without
                // a magazine sends -2, and a medkit sends -1.
                int magAmmo = _draggedItem.attachedMagazine != null && _draggedItem.attachedMagazine.data != null ? _draggedItem.attachedMagazine.currentAmmo : (_draggedItem.data.type == ItemType.Weapon ? -2 : -1);
                // Builds comma-separated "slot:itemName" pairs from the weapon's attachment
                // dictionary and skips empty slots. Two attachments give "A:NameA,B:NameB".
                // Non-weapons and weapons without a dictionary send an empty string.
                string contAttStr = _draggedItem.data.type == ItemType.Weapon && _draggedItem.attachments != null ? string.Join(",", _draggedItem.attachments.Where(a => a.Value != null && a.Value.data != null).Select(a => $"{a.Key}:{a.Value.data.itemName}")) : "";
                // The true flag is passed for every container drop, whatever the item's own
                // inspected state.
                SpawnDropServerRpc(_draggedItem.data.itemName, _draggedItem.currentAmmo, true, magAmmo, contAttStr, _draggedItem.skinId);
                Notify("DROPPED " + _draggedItem.data.itemName.ToUpper() + " ON GROUND");
                
                // The sound plays only when a sound manager exists. A null manager only silences
                // feedback and does not block the move.
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                _draggedItem = null;
                return;
            }

            // Попали по левому или правому снаряжению
            WeaponData pw = _draggedItem.data as WeaponData;
            // When dragging from a container, the primary slot takes any WeaponData that is not a
            // pistol, and only while the slot is empty. There is no swap here: dropping on an
            // occupied slot falls through to the grid checks below.
            if (pR.Contains(m) && equippedPrimary == null && pw != null && pw.category != WeaponCategory.Pistol)
            {
                // The item leaves the container list first. The grid coordinates are then set to
                // -1 because an equipped item has no backpack cell.
                RemoveDraggedFromGridLocal(); equippedPrimary = _draggedItem; equippedPrimary.gridX = -1; equippedPrimary.gridY = -1; Notify("EQUIPPED " + _draggedItem.data.itemName.ToUpper() + " [PRIMARY]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
            }
            // Same rule as the primary slot, for the secondary slot: a non-pistol weapon into an
            // empty slot only.
            WeaponData sw = _draggedItem.data as WeaponData;
            if (sR.Contains(m) && equippedSecondary == null && sw != null && sw.category != WeaponCategory.Pistol)
            {
                // Like the primary case, the item leaves the container list before it is equipped,
                // and gridX/gridY become -1 because it no longer has a backpack cell.
                RemoveDraggedFromGridLocal(); equippedSecondary = _draggedItem; equippedSecondary.gridX = -1; equippedSecondary.gridY = -1; Notify("EQUIPPED " + _draggedItem.data.itemName.ToUpper() + " [SECONDARY]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
            }
            // Only a weapon whose category is Pistol can go into the sidearm slot, which is the
            // opposite of the two rifle slots above.
            WeaponData pistw = _draggedItem.data as WeaponData;
            if (pistolRect.Contains(m) && equippedPistol == null && pistw != null && pistw.category == WeaponCategory.Pistol)
            {
                // As with the rifle slots, the pistol leaves the container before it is equipped
                // and loses its backpack cell coordinates.
                RemoveDraggedFromGridLocal(); equippedPistol = _draggedItem; equippedPistol.gridX = -1; equippedPistol.gridY = -1; Notify("EQUIPPED " + _draggedItem.data.itemName.ToUpper() + " [SIDEARM]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
            }
            // Helmets are recognised by EquipSlot.Helmet or by a case-insensitive "helmet" in the
            // name, the same test as dragItemHasHelmet.
            if (hR.Contains(m) && (_draggedItem.data.equipSlot == EquipSlot.Helmet || _draggedItem.data.itemName.ToLower().Contains("helmet")))
            {
                // An empty helmet slot equips the item straight away. An occupied one needs
                // backpack room for the current helmet before a swap can start.
                if (equippedHelmet == null)
                {
                    // Equipping from a container removes the item from the container grid first
                    // and clears its backpack coordinates to -1.
                    RemoveDraggedFromGridLocal(); equippedHelmet = _draggedItem; equippedHelmet.gridX = -1; equippedHelmet.gridY = -1; Notify("EQUIPPED " + _draggedItem.data.itemName.ToUpper() + " [HELMET]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
                }
                else if (HasSpaceFor(equippedHelmet.data))
                {
                    // The reference is kept before _draggedItem is cleared, because
                    // RemoveDraggedFromGridLocal reads the field. The swap gets -1,-1 because the
                    // item came from a container and has no backpack cell to return to.
                    InventoryItem draggedItemTemp = _draggedItem; RemoveDraggedFromGridLocal(); _draggedItem = null; InitiateArmorSwap(draggedItemTemp, equippedHelmet, -1, -1); return;
                }
                else { Notify("NO SPACE IN BACKPACK TO SWAP HELMET!"); ReturnContainerItem(); _draggedItem = null; return; }
            }
            // Vest match: EquipSlot.Vest, or an item that fails the helmet test and is Armor type
            // or has "vest" or "armor" in its name. Without the helmet exclusion, a helmet of type
            // Armor would also qualify for the vest slot.
            if (vR.Contains(m) && (_draggedItem.data.equipSlot == EquipSlot.Vest || (!dragItemHasHelmet(_draggedItem.data) && (_draggedItem.data.type == ItemType.Armor || _draggedItem.data.itemName.ToLower().Contains("vest") || _draggedItem.data.itemName.ToLower().Contains("armor")))))
            {
                // Same flow as the helmet slot: equip if empty, swap if the backpack can hold the
                // current vest, otherwise send the item back to the container.
                if (equippedVest == null)
                {
                    // Equipping a vest from a container follows the helmet steps: remove from the
                    // container grid, then clear the backpack coordinates to -1.
                    RemoveDraggedFromGridLocal(); equippedVest = _draggedItem; equippedVest.gridX = -1; equippedVest.gridY = -1; Notify("EQUIPPED " + _draggedItem.data.itemName.ToUpper() + " [ARMOR]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
                }
                else if (HasSpaceFor(equippedVest.data))
                {
                    // As with the helmet, the dragged item is stored before the field is cleared,
                    // and -1,-1 marks it as having no backpack origin.
                    InventoryItem draggedItemTemp = _draggedItem; RemoveDraggedFromGridLocal(); _draggedItem = null; InitiateArmorSwap(draggedItemTemp, equippedVest, -1, -1); return;
                }
                else { Notify("NO SPACE IN BACKPACK TO SWAP BODY ARMOR!"); ReturnContainerItem(); _draggedItem = null; return; }
            }
            // The tactical slot takes Explosive-typed items, ExplosiveData assets or anything with
            // EquipSlot.Tactical, and only while it is empty. This is stricter than the backpack
            // path, which replaces an occupied tactical slot.
            if (tacRect.Contains(m) && equippedTactical == null && (_draggedItem.data.type == ItemType.Explosive || _draggedItem.data is ExplosiveData || _draggedItem.data.equipSlot == EquipSlot.Tactical))
            {
                RemoveDraggedFromGridLocal(); equippedTactical = _draggedItem; equippedTactical.gridX = -1; equippedTactical.gridY = -1; Notify("EQUIPPED " + _draggedItem.data.itemName.ToUpper() + " [TACTICAL]"); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
            }

            // Попали в сетку рюкзака!
            int pGX = Mathf.FloorToInt((dragRect.x - gX + (cellSize * 0.5f)) / cellSize);
            // Snaps the dragged rectangle's top-left corner to the nearest backpack cell by adding
            // half a cell before flooring. With a cellSize of 50, an offset of 70 px gives
            // floor(95/50) = 1, and an offset of 80 px gives floor(105/50) = 2.
            int pGY = Mathf.FloorToInt((dragRect.y - backY + (cellSize * 0.5f)) / cellSize);
            // The bounds are checked explicitly before CanFit, so an item hanging past the right
            // or bottom edge is rejected. Example: with 6 columns, a 2-wide item fits at column 4
            // (4+2 = 6) but not at column 5.
            if (pGX >= 0 && pGY >= 0 && pGX + _draggedItem.data.gridWidth <= backpackCols && pGY + _draggedItem.data.gridHeight <= backpackRows && CanFit(_draggedItem, pGX, pGY, backpackItems, backpackCols, backpackRows))
            {
                RemoveDraggedFromGridLocal(); _draggedItem.gridX = pGX; _draggedItem.gridY = pGY; backpackItems.Add(_draggedItem); Notify("LOOTED " + _draggedItem.data.itemName.ToUpper()); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; return;
            }
            // Попали на правый док (но не на карту)
            if (rightDockRect.Contains(m))
            {
                // Dropping anywhere on the right dock outside a valid cell auto-places the item in
                // the first free spot. The scan goes row by row from the top-left, and the first
                // fit wins.
                bool dropPlaced = false;
                // The row limit backpackRows - gridHeight keeps the item inside the grid. The
                // !dropPlaced test stops the outer loop once the inner loop has broken out.
                for (int r = 0; r <= backpackRows - _draggedItem.data.gridHeight && !dropPlaced; r++)
                {
                    // The columns stop at backpackCols - gridWidth for the same reason. A 2-wide
                    // item in 6 columns is tried at columns 0 to 4.
                    for (int c = 0; c <= backpackCols - _draggedItem.data.gridWidth; c++)
                    {
                        // CanFit decides whether the candidate cell is free. The first cell it
                        // accepts is used and the scan stops.
                        if (CanFit(_draggedItem, c, r, backpackItems, backpackCols, backpackRows))
                        {
                            // A successful auto-placement removes the item from the container and
                            // then adds it to the backpack at the scanned cell. The inner break
                            // ends this row, and dropPlaced ends the outer loop.
                            RemoveDraggedFromGridLocal(); _draggedItem.gridX = c; _draggedItem.gridY = r; backpackItems.Add(_draggedItem); Notify("LOOTED " + _draggedItem.data.itemName.ToUpper()); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); _draggedItem = null; dropPlaced = true; break;
                        }
                    }
                }
                // On failure the warning is shown and the code goes on to the left-dock check and
                // then the final return to the container.
                if (dropPlaced) return;
                // The item is not lost here: it falls through to the container checks below.
                Notify("NO ROOM IN RUCK FOR ITEM!");
            }
            // Попали на левый док: добавляем в контейнер!
            if (leftDockRect.Contains(m))
            {
                // The left dock's grid origin is 20 px in from its left edge and 76 px down from
                // its top. These offsets must match wherever the container grid is drawn.
                float ls2 = leftDockRect.x + 20f;
                // A container counts as a body when it has an EnemyAI component or its name
                // contains CORPSE, BODY or ENEMY. This switches the grid height between
                // corpsePackRows and crateRows.
                bool isAnyCrateThing2 = ((_lootingContainer != null && _lootingContainer.GetComponent<EnemyAI>() != null) || _lootingContainerName.ToUpper().Contains("CORPSE") || _lootingContainerName.ToUpper().Contains("BODY") || _lootingContainerName.ToUpper().Contains("ENEMY"));
                // The grid's top edge sits 76 px below the top of the left dock.
                float tStart = leftDockRect.y + 76f;
                // The row count depends on the body test above: corpsePackRows for bodies,
                // crateRows for everything else.
                int pRows = isAnyCrateThing2 ? corpsePackRows : crateRows;
                // Uses the same half-cell rounding as the backpack snap, measured from the
                // container grid origin.
                int pGXLoot = Mathf.FloorToInt((dragRect.x - ls2 + (cellSize * 0.5f)) / cellSize);
                // The row index uses the same half-cell rounding, measured from tStart.
                int pGYLoot = Mathf.FloorToInt((dragRect.y - tStart + (cellSize * 0.5f)) / cellSize);
                
                // The item is never removed from _containerGridItems on this path before Add is
                // called. The list is left to CanFit and the add below.
                if (pGXLoot >= 0 && pGYLoot >= 0 && pGXLoot + _draggedItem.data.gridWidth <= containerCols && pGYLoot + _draggedItem.data.gridHeight <= pRows && CanFit(_draggedItem, pGXLoot, pGYLoot, _containerGridItems, containerCols, pRows))
                {
                    // Помещаем назад в контейнер
                    _draggedItem.gridX = pGXLoot;
                    // The new coordinates are set before the item is added, so the grid sees it at
                    // its new cell.
                    _draggedItem.gridY = pGYLoot;
                    // The item joins the container list at the snapped cell.
                    _containerGridItems.Add(_draggedItem);
                    // The drop into the container plays the same placement sound as a successful
                    // equip.
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                    // This return skips ReturnContainerItem, because the item already has its new
                    // cell.
                    _draggedItem = null; return;
                }
            }
            
            // Если все равно не вышло, оставляем в контейнере
            ReturnContainerItem();
            // Any container drop that reaches this point goes back to where it was in the
            // container.
            _draggedItem = null; return;
        }

        // --- BACKPACK DRAG-AND-DROP VALIDATION ---
        bool itemPlaced = false;

        // ADDED HIGH HOTBAR DOCK DETECTOR
        float hotBarW = 84f; float hotBarGap = 16f;
        // The five quick-slot squares sit above the backpack grid. Each is 84 px, and their left
        // edges are 100 px apart (84 + 16 gap), starting at gX. Slot 2's left edge is at gX + 200.
        float qStartX_Hover = gX;
        // Row top = backY - (84 + 36) + 22 = backY - 98, so the 84 px squares end 14 px above the
        // backpack grid.
        float qBarY_Hover = backY - (hotBarW + 36f) + 22f;
        // The loop stops at the first quick slot under the cursor. Every outcome for that slot
        // ends the drag there.
        for (int i = 0; i < 5; i++)
        {
            // Each square is offset by i full steps of width plus gap.
            Rect qR = new Rect(qStartX_Hover + i * (hotBarW + hotBarGap), qBarY_Hover, hotBarW, hotBarW);
            // The first square that contains the release point handles the drop.
            if (qR.Contains(m))
            {
                // Zip Ties are matched by exact item name and refused, even though other checks
                // might accept them.
                if (_draggedItem.data.itemName == "Zip Ties")
                {
                    // The tie is sent back to its slot after the message.
                    Notify("ZIP TIES CANNOT BE BOUND TO QUICK SLOTS!");
                    // The item goes back to its origin and the drag ends without binding.
                    ReturnItem(); _draggedItem = null;
                    return;
                }

                // Medkits, explosives, food, drink, tactical-slot items and ExplosiveData can be
                // bound. Anything else only gets the warning.
                if (_draggedItem.data.type == ItemType.Medkit || _draggedItem.data.type == ItemType.Explosive || _draggedItem.data.type == ItemType.Food || _draggedItem.data.type == ItemType.Drink || _draggedItem.data.equipSlot == EquipSlot.Tactical || _draggedItem.data is ExplosiveData)
                {
                    // Unbind duplicate elsewhere in hotbar
                    for (int dupChk = 0; dupChk < 5; dupChk++)
                    {
                        // Bindings are unique by item name. Binding a second item with the same
                        // name clears any slot already holding that name, so one name never sits
                        // in two slots.
                        if (quickHotbars[dupChk] != null && quickHotbars[dupChk].data != null && quickHotbars[dupChk].data.itemName == _draggedItem.data.itemName)
                            quickHotbars[dupChk] = null;
                    }
                    // The quick slot stores a reference to the item; the item itself stays where
                    // it is.
                    quickHotbars[i] = _draggedItem;
                    // The slot label shown is the index plus 4, so slot 0 reads [4] and slot 4
                    // reads [8].
                    Notify($"BOUND TO QUICK POUCH [{i + 4}]");
                    // This flag marks the bind as successful, though the return below ends the
                    // drag either way.
                    itemPlaced = true;
                }
                else Notify("QUICK SLOTS ACCEPT PROVISIONS, MEDS & GRENADES!");

                // ReturnItem runs in both cases because binding only adds a reference. The item
                // always goes back to its slot of origin.
                ReturnItem();
                // The drag ends here for every quick-slot drop.
                _draggedItem = null; return;
            }
        }

        // Magical Auto-Swap drops on equipped HELMET / VEST slot
        if (hR.Contains(m) && _dragSource == 0 && (_draggedItem.data.equipSlot == EquipSlot.Helmet || _draggedItem.data.itemName.ToLower().Contains("helmet")))
        {
            // Dropping a backpack helmet (source 0) on the helmet slot always starts a swap, even
            // when no helmet is equipped; equippedHelmet is passed as it is, null or not.
            InventoryItem oldHel = _draggedItem;
            // The origin cell is read now, so the swap receives the coordinates the helmet came
            // from.
            int oOldX = _originalX;
            // Paired with the X value above, this is the backpack cell the helmet came from.
            int oOldY = _originalY;
            // The item is sent back first so the backpack stays consistent while the swap is set
            // up.
            ReturnItem();
            // The field is cleared before the swap begins; the helmet reference is kept in oldHel.
            _draggedItem = null;
            // The item's original backpack cell is passed to the swap.
            InitiateArmorSwap(oldHel, equippedHelmet, oOldX, oOldY);
            return;
        }
        // Uses the same vest test as the container path, including the helmet exclusion.
        if (vR.Contains(m) && _dragSource == 0 && ((_draggedItem.data.equipSlot == EquipSlot.Vest || (!dragItemHasHelmet(_draggedItem.data) && (_draggedItem.data.type == ItemType.Armor || _draggedItem.data.itemName.ToLower().Contains("vest") || _draggedItem.data.itemName.ToLower().Contains("armor"))))))
        {
            // Same order as the helmet swap: keep the item and its origin, put it back, clear the
            // drag, then start the swap with the old vest.
            InventoryItem oldVest = _draggedItem;
            // The origin X is captured so the swap can use the vest's original cell.
            int v_oldX = _originalX;
            // The origin Y is captured alongside X for the same reason.
            int v_oldY = _originalY;
            // As in the helmet case, the vest goes back to its slot before the swap.
            ReturnItem();
            // The drag is cleared; oldVest still holds the item for the swap.
            _draggedItem = null;
            // The original backpack cell and the equipped vest are handed to the swap.
            InitiateArmorSwap(oldVest, equippedVest, v_oldX, v_oldY);
            return;
        }

        // Drag from helmet slot onto backpack grid
        if (_dragSource == 3 && m.x >= gX && m.x <= gX + backpackCols * cellSize && m.y >= backY && m.y <= backY + backpackRows * cellSize)
        {
            // The cell is the one under the cursor, floored without the half-cell bias used
            // elsewhere. The drop test above keeps both indices inside the grid.
            int swapGridX = Mathf.FloorToInt((m.x - gX) / cellSize);
            // The row works the same way, counted from backY, so it stays within the grid rows.
            int swapGridY = Mathf.FloorToInt((m.y - backY) / cellSize);
            // The item is put back into its equipment slot first. The unequip happens through
            // StartAction.
            ReturnItem();
            // The helmet goes to the chosen cell if it fits there. Otherwise -1,-1 is passed
            // whenever HasSpaceFor finds room somewhere, and only a full backpack refuses.
            if (CanFit(_draggedItem, swapGridX, swapGridY, backpackItems, backpackCols, backpackRows))
                StartAction(ActionType.UnequipArmor, _draggedItem, null, swapGridX, swapGridY);
            else if (HasSpaceFor(_draggedItem.data))
                StartAction(ActionType.UnequipArmor, _draggedItem, null, -1, -1);
            else Notify("NO SPACE IN BACKPACK TO UNEQUIP!");
            // The drag ends whatever the unequip result.
            _draggedItem = null; return;
        }
        // Drag from vest slot onto backpack grid
        else if (_dragSource == 4 && m.x >= gX && m.x <= gX + backpackCols * cellSize && m.y >= backY && m.y <= backY + backpackRows * cellSize)
        {
            // Same cell arithmetic as the helmet unequip above.
            int swapGridX = Mathf.FloorToInt((m.x - gX) / cellSize);
            // Row under the cursor, as in the helmet case.
            int swapGridY = Mathf.FloorToInt((m.y - backY) / cellSize);
            // The vest returns to its slot before the timed unequip action is queued.
            ReturnItem();
            // Same order of choices: the chosen cell, then any free space, then a refusal.
            if (CanFit(_draggedItem, swapGridX, swapGridY, backpackItems, backpackCols, backpackRows))
                StartAction(ActionType.UnequipArmor, _draggedItem, null, swapGridX, swapGridY);
            else if (HasSpaceFor(_draggedItem.data))
                StartAction(ActionType.UnequipArmor, _draggedItem, null, -1, -1);
            else Notify("NO SPACE IN BACKPACK TO UNEQUIP!");
            // This ends the vest-slot drag.
            _draggedItem = null; return;
        }

        // 1. AMMO BOXES
        if (hoveredItem != null && _draggedItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.AmmoBox && hoveredItem.data.type == ItemType.AmmoBox && _draggedItem.data == hoveredItem.data && _draggedItem != hoveredItem)
        {
            // Merging boxes needs the same ammo asset and two separate items. Example: a 60-round
            // box holding 45 takes 15 from a dragged box of 30, leaving 15 in it.
            int spaceLeft = hoveredItem.data.maxCapacity - hoveredItem.currentAmmo;
            // Nothing moves when the target box is already full. That case falls through to the
            // slot checks further down.
            if (spaceLeft > 0)
            {
                // The amount moved is limited by both the target's free room and the dragged box's
                // rounds.
                int transfer = Mathf.Min(spaceLeft, _draggedItem.currentAmmo);
                // Rounds are moved one for one, so the total across the two boxes stays the same.
                hoveredItem.currentAmmo += transfer; _draggedItem.currentAmmo -= transfer;
                // A box emptied by the merge is removed from the backpack instead of being
                // returned. A partly used box goes back to its slot.
                if (_draggedItem.currentAmmo <= 0) { if (backpackItems.Contains(_draggedItem)) backpackItems.Remove(_draggedItem); }
                else ReturnItem();
                // itemPlaced keeps the later grid logic from running once the merge is done.
                itemPlaced = true; _draggedItem = null; if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); return;
            }
        }
        else if (hoveredItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.AmmoBox)
        {
            // LOADING AMMO INTO MAGAZINE
            if (hoveredItem.data.type == ItemType.Magazine)
            {
                // The hovered magazine is the target of the load.
                InventoryItem targetMag = hoveredItem;
                // Caliber is checked first, then ammo category, then fullness, then mixing. Only
                // the first failing check produces a message.
                AmmoCategory draggedCategory = _draggedItem.data.GetEffectiveAmmoCategory();
                // The magazine's effective ammo category must equal the box's.
                AmmoCategory magCategory = targetMag.data.GetEffectiveAmmoCategory();

                // The caliber check applies only when both sides name a caliber. AmmoCaliber.None
                // on either side skips it.
                if (targetMag.data.caliber != AmmoCaliber.None && _draggedItem.data.caliber != AmmoCaliber.None && targetMag.data.caliber != _draggedItem.data.caliber)
                {
                    // The message names the caliber the magazine requires.
                    Notify("CALIBER MISMATCH! REQUIRED: " + ItemData.GetCaliberDisplayName(targetMag.data.caliber));
                }
                else if (draggedCategory == magCategory)
                {
                    // A magazine with 0 rounds accepts any matching box. With rounds loaded, it
                    // accepts only the same ammo asset that is already in it.
                    if (targetMag.currentAmmo >= targetMag.data.maxCapacity)
                    {
                        Notify("MAGAZINE IS ALREADY FULL!");
                    }
                    else if (targetMag.currentAmmo > 0 && targetMag.loadedAmmoData != null && targetMag.loadedAmmoData != _draggedItem.data)
                    {
                        // The message names the ammo already loaded.
                        Notify("CANNOT MIX AMMO! LOADED: " + targetMag.loadedAmmoData.itemName.ToUpper());
                    }
                    else
                    {
                        // RESTORE BOX TO SLOT SO IT IS NOT LOST
                        ReturnItem();
                        // The load is a timed action that takes the magazine and the box. The box
                        // is returned to its slot first, so it still exists while rounds are taken
                        // from it.
                        StartAction(ActionType.LoadMag, targetMag, _draggedItem, -1, -1);
                        // A queued load counts as placement, so the box is not returned or dropped
                        // again.
                        itemPlaced = true;
                    }
                }
                else
                {
                    Notify("AMMO CATEGORY MISMATCH!");
                }
            }
            // LOADING AMMO DIRECTLY INTO WEAPON
            else if (hoveredItem.data.type == ItemType.Weapon)
            {
                // A hovered weapon without WeaponData skips the caliber test and the direct-load
                // branch, and goes to the attached-magazine branch.
                WeaponData wd = hoveredItem.data as WeaponData;
                // Weapons flagged noMagazineRequired take rounds straight into the weapon's own
                // currentAmmo. All other weapons load into their attached magazine.
                bool isBoltOrOpenChamber = wd != null && wd.noMagazineRequired;

                // As with magazines, either side having AmmoCaliber.None skips the caliber check.
                if (wd != null && wd.caliber != AmmoCaliber.None && _draggedItem.data.caliber != AmmoCaliber.None && wd.caliber != _draggedItem.data.caliber)
                {
                    // The message names the weapon's required caliber.
                    Notify("CALIBER MISMATCH! REQUIRED: " + ItemData.GetCaliberDisplayName(wd.caliber));
                }
                else if (isBoltOrOpenChamber)
                {
                    // For direct loading, the box's category is compared with the weapon's, not a
                    // magazine's.
                    AmmoCategory draggedCategory = _draggedItem.data.GetEffectiveAmmoCategory();
                    // The weapon's own effective category is used because there is no magazine to
                    // ask.
                    AmmoCategory weaponCategory = wd.GetEffectiveAmmoCategory();
                    // Same category gate as for magazines.
                    if (draggedCategory == weaponCategory)
                    {
                        // The weapon's own round count and capacity decide whether it is full.
                        if (hoveredItem.currentAmmo >= hoveredItem.data.maxCapacity)
                        {
                            Notify("WEAPON IS ALREADY FULL!");
                        }
                        else if (hoveredItem.currentAmmo > 0 && hoveredItem.loadedAmmoData != null && hoveredItem.loadedAmmoData != _draggedItem.data)
                        {
                            // Mixing is refused only when rounds are loaded and the ammo asset
                            // differs.
                            Notify("CANNOT MIX AMMO! LOADED: " + hoveredItem.loadedAmmoData.itemName.ToUpper());
                        }
                        else
                        {
                            // RESTORE BOX TO SLOT SO IT IS NOT LOST
                            ReturnItem();
                            // The same LoadMag action is used with the weapon itself as the
                            // target.
                            StartAction(ActionType.LoadMag, hoveredItem, _draggedItem, -1, -1);
                            itemPlaced = true;
                        }
                    }
                    else
                    {
                        Notify("AMMO CATEGORY MISMATCH!");
                    }
                }
                else if (hoveredItem.attachedMagazine != null && hoveredItem.attachedMagazine.data != null)
                {
                    // With a magazine inserted, the ammo is loaded into that magazine under the
                    // same rules as a loose magazine.
                    InventoryItem targetMag = hoveredItem.attachedMagazine;
                    // Category of the box, compared with the inserted magazine's.
                    AmmoCategory draggedCategory = _draggedItem.data.GetEffectiveAmmoCategory();
                    // The attached magazine's category, not the weapon's, decides the match.
                    AmmoCategory magCategory = targetMag.data.GetEffectiveAmmoCategory();

                    // Caliber here is the magazine's, not the weapon's.
                    if (targetMag.data.caliber != AmmoCaliber.None && _draggedItem.data.caliber != AmmoCaliber.None && targetMag.data.caliber != _draggedItem.data.caliber)
                    {
                        // The required caliber is taken from the inserted magazine.
                        Notify("CALIBER MISMATCH! REQUIRED: " + ItemData.GetCaliberDisplayName(targetMag.data.caliber));
                    }
                    else if (draggedCategory == magCategory)
                    {
                        // A full inserted magazine refuses more rounds.
                        if (targetMag.currentAmmo >= targetMag.data.maxCapacity)
                        {
                            // A refused box is sent back by the fallback below.
                            Notify("MAGAZINE IS ALREADY FULL!");
                        }
                        else if (targetMag.currentAmmo > 0 && targetMag.loadedAmmoData != null && targetMag.loadedAmmoData != _draggedItem.data)
                        {
                            // The loaded ammo's name is shown so the player knows what is inside.
                            Notify("CANNOT MIX AMMO! LOADED: " + targetMag.loadedAmmoData.itemName.ToUpper());
                        }
                        else
                        {
                            // RESTORE BOX TO SLOT SO IT IS NOT LOST
                            ReturnItem();
                            // The inserted magazine is the target, and the box is the source.
                            StartAction(ActionType.LoadMag, targetMag, _draggedItem, -1, -1);
                            // A queued load ends the ammo handling.
                            itemPlaced = true;
                        }
                    }
                    else
                    {
                        // A category mismatch leaves the box unplaced for the fallback.
                        Notify("AMMO CATEGORY MISMATCH!");
                    }
                }
                else
                {
                    // Weapons without a magazine get no load, so the box falls through to the
                    // return below.
                    Notify("NO MAGAZINE INSERTED IN WEAPON!");
                }
            }
            // Any refused load onto a magazine or weapon returns the box and sets itemPlaced, so
            // it is not dropped or moved by the slot checks below. A box over some other item type
            // is not caught here.
            if (!itemPlaced && (hoveredItem.data.type == ItemType.Magazine || hoveredItem.data.type == ItemType.Weapon)) { ReturnItem(); itemPlaced = true; }
        }
        // 2. MAGAZINES INTO WEAPON
        else if (hoveredItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.Magazine && hoveredItem.data.type == ItemType.Weapon)
        {
            // A hovered item that is not WeaponData skips the first two checks and is judged on
            // category alone.
            WeaponData wd = hoveredItem.data as WeaponData;
            // Weapons that load rounds directly refuse magazines.
            if (wd != null && wd.noMagazineRequired)
            {
                Notify("THIS WEAPON DOES NOT ACCEPT MAGAZINES!");
            }
            else if (wd != null && wd.caliber != AmmoCaliber.None && _draggedItem.data.caliber != AmmoCaliber.None && wd.caliber != _draggedItem.data.caliber)
            {
                // Caliber mismatch is skipped when either side uses AmmoCaliber.None.
                Notify("MAGAZINE CALIBER MISMATCH! REQUIRED: " + ItemData.GetCaliberDisplayName(wd.caliber));
            }
            else if (_draggedItem.data.GetEffectiveAmmoCategory() == hoveredItem.data.GetEffectiveAmmoCategory())
            {
                // RESTORE MAG TO SLOT SO IT IS NOT LOST
                ReturnItem();
                // Insertion is a timed InsertMag action on the weapon, with the magazine put back
                // in its slot first.
                StartAction(ActionType.InsertMag, hoveredItem, _draggedItem, -1, -1);
                // A queued insertion counts as placed.
                itemPlaced = true;
            }
            else
            {
                // A category mismatch refuses the magazine.
                Notify("MAGAZINE CATEGORY MISMATCH!");
            }
            // Every refused magazine-to-weapon drop goes back to its origin, so the slot and grid
            // logic never sees it.
            if (!itemPlaced) { ReturnItem(); itemPlaced = true; }
        }

        // 3. EQUIPPED SLOTS & GRID
        if (!itemPlaced)
        {
            // In this path the primary and secondary slots accept any Weapon-type item, pistols
            // included, but only into an empty slot or one whose item has no data. A weapon
            // dropped on an occupied slot gets a message and then falls through to the drop or
            // return logic.
            if (pR.Contains(m)) { if (_draggedItem.data.type == ItemType.Weapon) { if (equippedPrimary == null || equippedPrimary.data == null) { equippedPrimary = _draggedItem; itemPlaced = true; } else Notify("PRIMARY SLOT OCCUPIED!"); } else Notify("NOT A VALID WEAPON CLASS!"); }
            else if (sR.Contains(m)) { if (_draggedItem.data.type == ItemType.Weapon) { if (equippedSecondary == null || equippedSecondary.data == null) { equippedSecondary = _draggedItem; itemPlaced = true; } else Notify("SECONDARY SLOT OCCUPIED!"); } else Notify("NOT A VALID WEAPON CLASS!"); }
            else if (pistolRect.Contains(m)) { if (_draggedItem.data.type == ItemType.Weapon && _draggedItem.data is WeaponData pw && pw.category == WeaponCategory.Pistol) { if (equippedPistol == null || equippedPistol.data == null) { equippedPistol = _draggedItem; itemPlaced = true; } else Notify("PISTOL SLOT OCCUPIED!"); } else Notify("SLOT EXCLUSIVELY FOR PISTOLS!"); }
            else if (tacRect.Contains(m))
            {
                // Only Explosive-typed or ExplosiveData items are accepted. Unlike the container
                // path, an occupied tactical slot is replaced, not refused.
                if (_draggedItem.data.type == ItemType.Explosive || _draggedItem.data is ExplosiveData)
                {
                    // The previous tactical item is kept so it can be re-stored after the new one
                    // is equipped.
                    InventoryItem oldTac = equippedTactical;
                    // The dragged item takes the slot at once, whatever was there before.
                    equippedTactical = _draggedItem;
                    // Equipped items use -1 grid coordinates because they have no backpack cell.
                    equippedTactical.gridX = -1;
                    // Y is set to -1 together with X to mark the item as equipped.
                    equippedTactical.gridY = -1;
                    // The new item counts as placed whatever happens to the old one.
                    itemPlaced = true;

                    // The old item is kept only if its currentAmmo count is above zero. A spent
                    // one is simply dropped from the slot.
                    if (oldTac != null && oldTac.data != null && oldTac.currentAmmo > 0)
                    {
                        // The old item goes back into the backpack if it fits. Otherwise it is
                        // spawned on the ground as a plain item with magazine field -1 and no
                        // attachments.
                        if (!TryAddExistingItem(oldTac))
                        {
                            // The previous grenade's inspected state is passed along, unlike the
                            // true flag used for dragged drops.
                            SpawnDropServerRpc(oldTac.data.itemName, oldTac.currentAmmo, oldTac.isInspected, -1, "", oldTac.skinId);
                            // The message tells the player the old grenade is now on the ground.
                            Notify("NO SPACE FOR PREVIOUS GRENADE! DROPPED.");
                        }
                    }
                }
                else
                {
                    // Non-tactical items leave itemPlaced false and fall through to the drop or
                    // return logic.
                    Notify("NOT A TACTICAL ITEM!");
                }
            }
            else if (m.x >= gX && m.x <= gX + backpackCols * cellSize && m.y >= backY && m.y <= backY + backpackRows * cellSize)
            {
                // The target cell is the one under the cursor, not the half-cell-rounded item
                // corner used for container drops.
                int gridX = Mathf.FloorToInt((m.x - gX) / cellSize);
                // The row is found the same way, counted from backY.
                int gridY = Mathf.FloorToInt((m.y - backY) / cellSize);
                // Placement adds the item to backpackItems at the new cell.
                if (CanFit(_draggedItem, gridX, gridY, backpackItems, backpackCols, backpackRows)) { _draggedItem.gridX = gridX; _draggedItem.gridY = gridY; backpackItems.Add(_draggedItem); itemPlaced = true; }
                else Notify("NO SPACE IN BACKPACK!");
            }

            // If not placed in bags or equipped slots
            if (!itemPlaced)
            {
                // Check if drop landed on sidebar flanks without snapping back
                if (!leftDockRect.Contains(m) && !rightDockRect.Contains(m))
                {
                    // Отправляем на сервер с флагом hasAuthoritativeExact=true (мгновенное исчезновение визуалки)
                    string attStr = "";
                    // Default magazine field -1 for any item that is not a weapon.
                    int magRounds = -1;
                    if (_draggedItem.data.type == ItemType.Weapon)
                    {
                        // A weapon sends its magazine's round count, or -2 when none is attached,
                        // the same rule as the container drop.
                        magRounds = _draggedItem.attachedMagazine != null && _draggedItem.attachedMagazine.data != null ? _draggedItem.attachedMagazine.currentAmmo : -2;
                        // Attachments are only gathered when the weapon has an attachment
                        // dictionary.
                        if (_draggedItem.attachments != null)
                        {
                            // Produces the same "slot:itemName" list as the LINQ join used for
                            // container drops.
                            foreach (var slt in _draggedItem.attachments)
                            {
                                // Empty slots and attachments without data are skipped.
                                if (slt.Value != null && slt.Value.data != null)
                                {
                                    // A comma goes before every pair except the first.
                                    if (attStr != "") attStr += ",";
                                    // Each pair is the slot key and the attachment's item name.
                                    attStr += $"{slt.Key}:{slt.Value.data.itemName}";
                                }
                            }
                        }
                    }
                    // The inspected flag is always true for dragged drops, as on the container
                    // path.
                    SpawnDropServerRpc(_draggedItem.data.itemName, _draggedItem.currentAmmo, true, magRounds, attStr, _draggedItem.skinId);
                    // The ground drop is announced with the item name in capitals.
                    Notify("DROPPED " + _draggedItem.data.itemName.ToUpper() + " ON GROUND");
                    // The placement sound marks the drop.
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                }
                else
                {
                    // A refused drop over either dock is not dropped on the ground. The item
                    // returns to its origin.
                    ReturnItem();
                }
            }
            else
            {
                // Success only plays the sound; the item's new location was set in the branch
                // above.
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
            }
        }
        // Every path that reaches the end clears the drag state here.
        _draggedItem = null;
    }

    /// <summary>
    /// Returns true for Helmet-slot items or names containing "helmet" in any case, and false for
    /// null data. The vest tests use it so helmets never count as vests.
    /// </summary>
    private bool dragItemHasHelmet(ItemData d)
    {
        // Null data counts as not a helmet.
        if (d == null) return false;
        // The name match is case-insensitive: "Helmet" and "HELMET" both count.
        return d.equipSlot == EquipSlot.Helmet || d.itemName.ToLower().Contains("helmet");
    }

    /// <summary>
    /// Activates quick slot idx (0 to 4). Consumables start a timed UseMedkit action, and grenades
    /// move into the tactical slot, displacing the current one.
    /// </summary>
    public void UseHotbarSlot(int idx)
    {
        // Out-of-range indices and empty or data-less slots do nothing.
        if (idx < 0 || idx >= 5 || quickHotbars[idx] == null || quickHotbars[idx].data == null) return;
        // A quick slot holds a reference to an inventory item.
        InventoryItem item = quickHotbars[idx];

        // Проверяем, находится ли этот предмет в инвентаре (рюкзак/слоты) или перетаскивается.
        // Если его нет - это фантомный предмет - удаляем его из хотбара.
        if (!backpackItems.Contains(item) && equippedPrimary != item && equippedSecondary != item && equippedPistol != item && equippedTactical != item && _draggedItem != item)
        {
            // The binding points at an item no longer in the backpack, weapon, pistol or tactical
            // slots, or being dragged, so it is cleared without acting.
            quickHotbars[idx] = null;
            // Nothing is used for a stale binding.
            return;
        }

        // Medkits, food and drink share the timed consumable flow.
        if (item.data.type == ItemType.Medkit || item.data.type == ItemType.Food || item.data.type == ItemType.Drink)
        {
            // Only one consumable may run at a time, checked against both the current action and
            // the combat component's healing flag.
            if (_currentAction == ActionType.UseMedkit || (_combat != null && _combat.isHealing)) { Notify("ACTION ALREADY IN PROGRESS."); return; }

            // Проверяем состояние здоровья/ресурсов, чтобы не тратить аптечки впустую
            MedkitData pmd = item.data as MedkitData;
            // The player controller supplies the stamina values.
            PlayerController medPc = GetComponent<PlayerController>();
            if (pmd != null)
            {
                // Missing components fall back to maxima of 100.
                float maxH = _combat != null ? _combat.maxHP : 100f;
                float maxSt = medPc != null ? medPc.maxStamina : 100f;
                // Each can* flag needs the item to restore that resource and the resource to be
                // below full, with small margins. Health must be under max - 0.1, so 99.95 of 100
                // counts as full. Hunger and water use a fixed 99.9 limit, stamina max - 0.5.
                bool canHeal = pmd.healthPerSecond > 0 && _combat.currentHP.Value < maxH - 0.1f;
                bool canHunger = pmd.hungerPerSecond > 0 && _combat.currentHunger.Value < 99.9f;
                bool canWater = pmd.waterPerSecond > 0 && _combat.currentWater.Value < 99.9f;
                bool canStamina = medPc != null && pmd.staminaRestore > 0f && medPc.currentStamina < maxSt - 0.5f;
                // Armor repair counts when the vest or helmet's currentAmmo, used as durability,
                // is below that item's maxCapacity.
                bool canArmorFix = pmd.armorRepairPerSecond > 0f && ((equippedVest != null && equippedVest.data != null && equippedVest.currentAmmo < equippedVest.data.maxCapacity) || 
                                                                     (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity));
                
                // allowUseAtFullMetrics lets an item be used even when every resource is already
                // full.
                bool canAnyBeUsed = pmd.allowUseAtFullMetrics || canHeal || canHunger || canWater || canStamina || canArmorFix;
                // If nothing would be restored, a reason is shown and the item is kept.
                if (!canAnyBeUsed)
                {
                    // The message is picked by the first matching flag: armor repair, then
                    // stimulant, then provision, then health.
                    if (pmd.IsArmorRepair) { Notify("ARMOR AT MAXIMUM INTEGRITY."); return; }
                    else if (pmd.IsStimulant) { Notify("STAMINA ALREADY AT MAXIMUM."); return; }
                    else if (pmd.IsProvision) { Notify("SURVIVAL METRICS SATISFIED."); return; }
                    else { Notify("HEALTH ALREADY AT MAXIMUM."); return; }
                }
            }

            // The item is passed to the timed action; the isHealing flag set next blocks a second
            // use until it is cleared elsewhere.
            StartAction(ActionType.UseMedkit, item, null, -1, -1);
            // isHealing is only set when the combat component exists.
            if (_combat != null) _combat.isHealing = true;
        }
        else if (item.data.type == ItemType.Explosive || item.data is ExplosiveData)
        {
            // The grenade is removed from the backpack if it is there, then becomes the tactical
            // item.
            backpackItems.Remove(item);
            // The previous tactical item is kept before the slot is overwritten.
            InventoryItem oldTac = equippedTactical; equippedTactical = item; equippedTactical.gridX = -1; equippedTactical.gridY = -1;
            // oldTac != item stops a grenade already in the slot from being added back to the
            // backpack. Only a count above zero is kept.
            if (oldTac != null && oldTac != item && oldTac.data != null && oldTac.currentAmmo > 0)
            {
                // A displaced grenade goes to the backpack, or onto the ground with magazine field
                // -1 and no attachments when it does not fit.
                if (!TryAddExistingItem(oldTac)) SpawnDropServerRpc(oldTac.data.itemName, oldTac.currentAmmo, oldTac.isInspected, -1, "", oldTac.skinId);
            }
            // The confirmation message tags the item with [G].
            Notify("EQUIPPED: " + item.data.itemName.ToUpper() + " [G]");
        }
    }

    /// <summary>
    /// Stops only a consumable action. Any other current action is left running.
    /// </summary>
    public void CancelMedkitAction()
    {
        // Other action types are not touched.
        if (_currentAction == ActionType.UseMedkit)
        {
            // The action is cancelled before the message is shown.
            CancelAction();
            // The player is told the consumable was interrupted.
            Notify("ACTION INTERRUPTED.");
        }
    }

    /// <summary>
    /// Progress comes from the view model's consumable animation during a medkit action, and from
    /// _visualProgress otherwise or when no view model exists.
    /// </summary>
    public float GetMedicalProgress()
    {
        // The view-model value is used only while a medkit action is running and a view model is
        // present.
        if (_currentAction == ActionType.UseMedkit && _viewModel != null)
            return _viewModel.GetConsumableProgress();
        // Otherwise the shared visual progress value is returned.
        return _visualProgress;
    }
}
