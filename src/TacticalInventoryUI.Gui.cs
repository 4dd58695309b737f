/*
 * Draws the owning player's inventory screen each GUI pass, plus the item-pickup, search and
 * rescue prompts shown while no menu is open. The whole GUI is scaled so layouts are authored at
 * REFERENCE_HEIGHT units tall. The right dock holds the backpack and equipment. The left dock
 * shows either the operative rig or a looted container. Hover is resolved region by region, and
 * each later match overrides earlier ones. That hovered item then drives equipping, dragging, the
 * context menu and the tooltip. RepackContainerGrid and CreateTempContainerItem turn the
 * container's flat slot list into temporary grid items. For corpses, they also fill six gear slots
 * first. GetTacticalItemDescription supplies fallback tooltip text.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Collections;


public partial class TacticalInventoryUI : NetworkBehaviour
{
    // --- GUI RENDERING & UI EVENT HANDLING ---
    void OnGUI()
    {
        // Инициализация премиальных военных стилей
        InitStyles();

        // Reset GUI colors and save the current matrix before scaling
        GUI.color = Color.white;
        GUI.contentColor = Color.white;
        
        // The matrix is saved so it can be restored at the end. Scaling by height makes every
        // coordinate below use reference units, and w is the screen width in those units. For
        // example, if REFERENCE_HEIGHT were 1080 on a 3840x2160 screen, scale is 2 and w is 1920.
        Matrix4x4 oldMatrix = GUI.matrix;
        float scale = (float)Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float w = Screen.width / scale;
        float h = REFERENCE_HEIGHT;

        // --- Подсказка подбора предмета ---
        if (!IsLocalOpen && !TacticalShopUI.IsLocalOpen && !TacticalModUI.IsLocalOpen && !NetworkMenu.IsEscMenuOpen)
        {
            // Copies the shared style so the per-frame alignment, size and color changes below do
            // not alter _textLightStyle itself.
            GUIStyle promptStyle = new GUIStyle(_textLightStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18
            };

            // The prompts are exclusive and checked in priority order: a world item first, then a
            // searchable container, then a civilian. Only the first match is drawn.
            if (_hoveredWorldItem != null && _hoveredWorldItem.itemData != null)
            {
                // Смотрим на лут в мире
                bool isExplosive = (equippedTactical == null && (_hoveredWorldItem.itemData.type == ItemType.Explosive || _hoveredWorldItem.itemData is ExplosiveData || _hoveredWorldItem.itemData.equipSlot == EquipSlot.Tactical));
                string keyName = PlayerInputBindings.GetKeyName(PlayerInputBindings.CombatAction.Interact);
            // Explosive-like items count as takeable whenever the tactical slot is empty, even if
            // the backpack has no room. Otherwise the prompt switches to the NO SPACE text and
            // color.
            bool hasSpace = HasSpaceFor(_hoveredWorldItem.itemData) || isExplosive;
                string promptText = hasSpace ? $"[ {keyName} ] TAKE: {_hoveredWorldItem.itemData.itemName.ToUpper()}" : $"[ NO SPACE ] {_hoveredWorldItem.itemData.itemName.ToUpper()}";
                promptStyle.normal.textColor = hasSpace ? new Color(1f, 0.78f, 0.2f, 1f) : new Color(0.95f, 0.25f, 0.25f, 1f);
                // The label is 400 units wide, centred horizontally and placed 40 units below
                // mid-screen. With w = 1920, x is 760.
                GUI.Label(new Rect((w - 400f) / 2f, h / 2f + 40f, 400f, 30f), promptText, promptStyle);
            }
            else if (_hoveredContainer != null && _hoveredContainer.isSearchable.Value)
            {
                // Смотрим на контейнер
                string keyName = PlayerInputBindings.GetKeyName(PlayerInputBindings.CombatAction.Interact);
                promptStyle.normal.textColor = new Color(1f, 0.78f, 0.2f, 1f);
                GUI.Label(new Rect((w - 400f) / 2f, h / 2f + 40f, 400f, 30f), $"[ {keyName} ] SEARCH {_hoveredContainer.containerName.ToUpper()}", promptStyle);
            }
            else if (_hoveredCivilian != null)
            {
                // Check if has zip ties
                bool hasZipTies = backpackItems.Exists(item => item != null && item.data != null && item.data.itemName == "Zip Ties" && item.currentAmmo > 0);
                // Zip ties are matched by exact item name, and their count is read from
                // currentAmmo. With none in the backpack, no civilian prompt is drawn at all.
                if (hasZipTies)
                {
                    string keyName = PlayerInputBindings.GetKeyName(PlayerInputBindings.CombatAction.Interact);
                    promptStyle.normal.textColor = new Color(0.2f, 0.95f, 0.3f, 1f); // Vitality green
                    GUI.Label(new Rect((w - 400f) / 2f, h / 2f + 40f, 400f, 30f), $"[ {keyName} ] RESCUE CIVILIAN", promptStyle);
                }
            }
        }

        // Если инвентарь не запущен локально - скрываем
        if (!IsSpawned || !IsOwner || !IsLocalOpen) 
        {
            // The prompts above are drawn before this check. Everything below requires a spawned,
            // owned instance with the inventory open.
            return;
        }

        // 1. PLAYER GEAR LAYOUT (Docked to Right)
        float backpackPxWidth = (backpackCols * cellSize) + 40f;
        // The backpack dock is as wide as its columns plus 40 units of padding. It is
        // right-aligned with a 35-unit margin and spans the height minus 35 at top and bottom. For
        // example, 8 columns of 50 give 440 wide, at x = 1445 when w = 1920.
        float backpackPxX = w - backpackPxWidth - 35f;
        float backpackPxY = 35f;
        float backpackPxH = h - 70f;
        
        float rightDockW = backpackPxWidth;

        // 2. DYNAMIC LEFT PANEL LAYOUT (Player Tactical Rig OR Looted Container)
        float leftDockX = 35f;
        float leftDockY = 35f;
        // While looting, the left dock copies the backpack width so both grids match. Otherwise it
        // uses a fixed 460-unit rig panel.
        float leftDockW = (_lootingContainer != null) ? rightDockW : 460f;
        float leftDockH = backpackPxH;

        // --- CALCULATE RIGHT BACKPACK & EQUIPMENT RECTS ---
        float backpackGridY;
        Rect[] quickSlotRects;
        Rect primaryRect, secondaryRect, pistolRect, helmetRect, vestRect, tacticalRect;
        
        // Draws the right dock and returns, through the out parameters, the grid origin and slot
        // rects used below for hover tests and drop targets.
        DrawRightBackpackLayout(backpackPxX, backpackPxY, backpackPxWidth, backpackPxH,
            out backpackGridY, out quickSlotRects,
            out primaryRect, out secondaryRect, out pistolRect, out helmetRect, out vestRect, out tacticalRect);

        Event e = Event.current;
        Vector2 mousePos = e.mousePosition;
        InventoryItem hoveredItem = null;

        // --- DRAW LEFT DOCKED PANEL ---
        if (_lootingContainer != null)
        {
            // Measured to the container's collider (its pivot without one), as F reaches it: a car's
            // trunk lies beyond 3.5 units of its pivot.
            Collider lootCol = _lootingContainer.GetComponentInChildren<Collider>();
            float dist = lootCol != null ? Mathf.Sqrt(lootCol.bounds.SqrDistance(transform.position)) : Vector3.Distance(transform.position, _lootingContainer.transform.position);
            if (dist > 3.5f)
            {
                // Player walked away from the container
                CloseLooting();
                // After walking out of range, the rig layout is drawn in the same frame, so the
                // left dock is not left blank.
                DrawLeftOperativeLayout(leftDockX, leftDockY, leftDockW, leftDockH);
            }
            else
            {
                DrawLeftLootContainerLayout(leftDockX, leftDockY, leftDockW, leftDockH, mousePos, ref hoveredItem);
            }
        }
        else
        {
            DrawLeftOperativeLayout(leftDockX, leftDockY, leftDockW, leftDockH);
        }

        // Integrated right-side backpack content
        float bpX = backpackPxX + 20f;
        // The left dock has already set hoveredItem through its ref argument. The backpack grid
        // check receives that value and its result replaces it. The equipment slot checks that
        // follow overwrite it only when the cursor is inside a filled slot.
        hoveredItem = CheckHover(backpackItems, bpX, backpackGridY, hoveredItem, mousePos);
        if (equippedPrimary != null && equippedPrimary.data != null && primaryRect.Contains(mousePos)) hoveredItem = equippedPrimary;
        if (equippedSecondary != null && equippedSecondary.data != null && secondaryRect.Contains(mousePos)) hoveredItem = equippedSecondary;
        if (equippedPistol != null && equippedPistol.data != null && pistolRect.Contains(mousePos)) hoveredItem = equippedPistol;
        if (equippedHelmet != null && equippedHelmet.data != null && helmetRect.Contains(mousePos)) hoveredItem = equippedHelmet;
        if (equippedVest != null && equippedVest.data != null && vestRect.Contains(mousePos)) hoveredItem = equippedVest;
        if (equippedTactical != null && equippedTactical.data != null && tacticalRect.Contains(mousePos)) hoveredItem = equippedTactical;

        // Check Quick Hotbar Slots (0 to 4)
        for (int i = 0; i < 5; i++)
        {
            // Hotbar slots are checked last, so they win over everything else. quickSlotRects and
            // quickHotbars must each hold at least five entries.
            if (quickSlotRects[i].Contains(mousePos) && quickHotbars[i] != null)
            {
                hoveredItem = quickHotbars[i];
            }
        }

        // Clicks are ignored while the context menu is open or nothing is under the cursor.
        if (e.type == EventType.MouseDown && !_showContext && hoveredItem != null)
        {
            // This flag lets a left-click on a filled hotbar slot start neither an equip nor a
            // drag. A right-click there still opens the context menu. Other buttons pass the test
            // but match neither branch.
            bool isHoveringHotbarSlot = false;
            for (int i = 0; i < 5; i++)
            {
                if (quickSlotRects[i].Contains(mousePos) && quickHotbars[i] != null)
                {
                    isHoveringHotbarSlot = true;
                }
            }
            if (!isHoveringHotbarSlot || e.button != 0)
            {
                if (e.button == 0)
                {
                    // The first click of a double-click arrives with clickCount 1 and starts a
                    // drag. The second click equips the item.
                    if (e.clickCount == 2)
                    {
                        TryEquipItem(hoveredItem);
                        // Using the event stops other GUI controls in this pass from also reacting
                        // to the same click.
                        e.Use();
                    }
                    else
                    {
                        StartDrag(hoveredItem);
                        e.Use();
                    }
                }
                else if (e.button == 1)
                {
                    // The menu's position and target are stored here, and the menu is drawn
                    // further down while _showContext stays set.
                    _showContext = true;
                    _contextPos = mousePos;
                    _contextTarget = hoveredItem;
                    e.Use();
                }
            }
        }

        if (_draggedItem != null && _draggedItem.data != null)
        {
            // The ghost follows the cursor, keeping the grab offset, and is sized from the item's
            // grid footprint. For example, a 2x3 item with 50-unit cells is 100x150.
            Rect ghostRect = new Rect(mousePos.x - _dragOffset.x, mousePos.y - _dragOffset.y, _draggedItem.data.gridWidth * cellSize, _draggedItem.data.gridHeight * cellSize);
            DrawItem(_draggedItem, ghostRect, false);

            if (e.type == EventType.MouseUp && e.button == 0)
            {
                // On left release, EndDrag gets every drop target: the backpack grid origin, each
                // equipment rect, the item under the cursor, and both dock rectangles. It uses
                // these to decide where the item lands.
                EndDrag(mousePos, ghostRect, bpX, backpackGridY, primaryRect, secondaryRect, helmetRect, vestRect, pistolRect, tacticalRect, hoveredItem,
                        new Rect(leftDockX, leftDockY, leftDockW, leftDockH),
                        new Rect(backpackPxX, backpackPxY, backpackPxWidth, backpackPxH));
                e.Use();
            }
        }

        // Drawn after the drag ghost so the menu sits on top.
        if (_showContext && _contextTarget != null)
        {
            DrawContextMenu(w, h);
        }

        // --- ENHANCED TOOLTIP CONTROLLER WITH HANDBOOK PANELS ---
        if (hoveredItem != null && _draggedItem == null && !_showContext)
        {
            // Tooltips are suppressed while dragging or while the context menu is open.
            if (hoveredItem.data != null)
            {
                DrawItemTooltip(hoveredItem, mousePos, w, h);
            }
        }

        // Restores the matrix saved at the top, so later GUI drawing is not scaled.
        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Builds a view-only InventoryItem from one container slot. Grid position starts at -1,-1
    /// until the packer places it. containerSlotIndex keeps the source index in _containerItems.
    /// Empty or unresolved slots give null.
    /// </summary>
    private InventoryItem CreateTempContainerItem(ContainerSlotItem itm, int originalIdx)
    {
        if (itm == null || itm.data == null) return null;
        InventoryItem temp = new InventoryItem(itm.data, -1, -1, itm.amount, itm.skinId);
        temp.isInspected = true;
        temp.containerSlotIndex = originalIdx;
        
        // A magAmmo of zero or more means an ammo value was recorded. A weapon with a default
        // magazine receives a new magazine item holding that ammo. Any other item stores the ammo
        // on itself. A negative value leaves both untouched.
        if (itm.magAmmo >= 0 && itm.data is WeaponData wData && wData.defaultMagazine != null)
        {
            temp.attachedMagazine = new InventoryItem(wData.defaultMagazine, -1, -1, itm.magAmmo);
            temp.attachedMagazine.isInspected = true;
        }
        else if (itm.magAmmo >= 0)
        {
            temp.currentAmmo = itm.magAmmo;
        }

        if (!string.IsNullOrEmpty(itm.attachments))
        {
            // Attachments come as comma-separated slot:name pairs. For example, "0:A,2:B" fills
            // slot 0 with the first catalogue item named A and slot 2 with the first named B.
            // Malformed pairs, non-numeric slots and unknown names are skipped.
            string[] slots = itm.attachments.Split(',');
            foreach (string slot in slots)
            {
                string[] parts = slot.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out int attachSlot))
                {
                    string attachName = parts[1];
                    foreach (var gi in allGameItems)
                    {
                        if (gi != null && gi.itemName == attachName)
                        {
                            // The attachment item is created with an amount of 0.
                            temp.attachments[attachSlot] = new InventoryItem(gi, -1, -1, 0);
                            break;
                        }
                    }
                }
            }
        }
        return temp;
    }

    /// <summary>
    /// Rebuilds every temporary grid item and corpse slot from _containerItems, so calling it again
    /// gives a fresh layout. Grid sizes are reset to 10 columns, 5 corpse rows and 8 crate rows
    /// here. DrawLeftLootContainerLayout later sets the column and corpse row counts to the
    /// backpack's values each frame.
    /// </summary>
    private void RepackContainerGrid()
    {
        containerCols = 10;
        corpsePackRows = 5;
        crateRows = 8;

        // The earlier layout is cleared first, so an empty or null source leaves an empty grid and
        // empty slots.
        _containerGridItems.Clear();
        _corpsePrimary = null;
        _corpseSecondary = null;
        _corpsePistol = null;
        _corpseHelmet = null;
        _corpseVest = null;
        _corpseTactical = null;

        if (_containerItems == null || _containerItems.Count == 0) return;

        // A container is treated as a corpse if it has an EnemyAI component, or if its name
        // contains CORPSE, BODY or ENEMY in any letter case.
        bool isCorpse = (_lootingContainer != null && _lootingContainer.GetComponent<EnemyAI>() != null) || 
                        (_lootingContainerName.ToUpper().Contains("CORPSE") || _lootingContainerName.ToUpper().Contains("BODY") || _lootingContainerName.ToUpper().Contains("ENEMY"));

        // Records which source indices went into gear slots, so the grid pass below skips them and
        // no item appears twice.
        HashSet<int> assignedIndices = new HashSet<int>();

        if (isCorpse)
        {
            for (int i = 0; i < _containerItems.Count; i++)
            {
                var cItem = _containerItems[i];
                if (cItem == null || cItem.data == null) continue;

                // The first pistol goes to the pistol slot. Any other weapon, including later
                // pistols, fills primary and then secondary. A weapon that finds all three slots
                // taken falls through to the grid.
                if (cItem.data is WeaponData wData)
                {
                    if (wData.category == WeaponCategory.Pistol && _corpsePistol == null)
                    {
                        _corpsePistol = CreateTempContainerItem(cItem, i); assignedIndices.Add(i);
                    }
                    else if (_corpsePrimary == null)
                    {
                        _corpsePrimary = CreateTempContainerItem(cItem, i); assignedIndices.Add(i);
                    }
                    else if (_corpseSecondary == null)
                    {
                        _corpseSecondary = CreateTempContainerItem(cItem, i); assignedIndices.Add(i);
                    }
                }
                else
                {
                    // Non-weapons are matched by equip slot or name substring in the order helmet,
                    // vest, tactical. Each slot keeps only the first match, and anything else goes
                    // to the grid.
                    if (_corpseHelmet == null && (cItem.data.equipSlot == EquipSlot.Helmet || cItem.data.itemName.ToLower().Contains("helmet")))
                    {
                        _corpseHelmet = CreateTempContainerItem(cItem, i); assignedIndices.Add(i);
                    }
                    else if (_corpseVest == null && (cItem.data.equipSlot == EquipSlot.Vest || cItem.data.itemName.ToLower().Contains("vest") || cItem.data.itemName.ToLower().Contains("armor")))
                    {
                        _corpseVest = CreateTempContainerItem(cItem, i); assignedIndices.Add(i);
                    }
                    else if (_corpseTactical == null && (cItem.data.equipSlot == EquipSlot.Tactical || cItem.data.type == ItemType.Explosive))
                    {
                        _corpseTactical = CreateTempContainerItem(cItem, i); assignedIndices.Add(i);
                    }
                }
            }

            // First-fit packing scans rows top to bottom and, within each row, columns left to
            // right. The item takes the first position CanFit accepts. For example, a 2x2 item in
            // a 10x5 grid tries rows 0 to 3 and columns 0 to 8.
            int currentRows = corpsePackRows;
            for (int i = 0; i < _containerItems.Count; i++)
            {
                if (assignedIndices.Contains(i)) continue;
                var cItem = _containerItems[i];
                if (cItem == null || cItem.data == null) continue;

                InventoryItem temp = CreateTempContainerItem(cItem, i);
                bool placed = false;

                // An item taller or wider than the grid gives an empty range here, so it goes
                // straight to the fallback below.
                for (int row = 0; row <= currentRows - temp.data.gridHeight; row++)
                {
                    for (int col = 0; col <= containerCols - temp.data.gridWidth; col++)
                    {
                        if (CanFit(temp, col, row, _containerGridItems, containerCols, currentRows))
                        {
                            temp.gridX = col;
                            temp.gridY = row;
                            _containerGridItems.Add(temp);
                            placed = true;
                            break;
                        }
                    }
                    if (placed) break;
                }

                // An item that fits nowhere is still added, stacked at the origin, so it stays in
                // the grid list and can still be hovered.
                if (!placed)
                {
                    temp.gridX = 0;
                    temp.gridY = 0;
                    _containerGridItems.Add(temp);
                }
            }
            return;
        }

        // Crates have no gear slots. Every non-empty slot, weapons and armour included, is packed
        // into the 8-row grid with the same first-fit scan.
        int cratePackRows = crateRows;
        for (int i = 0; i < _containerItems.Count; i++)
        {
            var cItem = _containerItems[i];
            if (cItem == null || cItem.data == null) continue;

            InventoryItem temp = CreateTempContainerItem(cItem, i);
            bool placed = false;

            for (int row = 0; row <= cratePackRows - temp.data.gridHeight; row++)
            {
                for (int col = 0; col <= containerCols - temp.data.gridWidth; col++)
                {
                    if (CanFit(temp, col, row, _containerGridItems, containerCols, cratePackRows))
                    {
                        temp.gridX = col;
                        temp.gridY = row;
                        _containerGridItems.Add(temp);
                        placed = true;
                        break;
                    }
                }
                if (placed) break;
            }

            if (!placed)
            {
                temp.gridX = 0;
                temp.gridY = 0;
                _containerGridItems.Add(temp);
            }
        }
    }



    /// <summary>
    /// Draws one labelled corpse gear card. The tag column is at most 60 units or 35% of the width,
    /// and the title gets the rest minus 16 units of padding. For example, a 120-wide card gives a
    /// 42-unit tag and a 62-unit title.
    /// </summary>
    private void DrawCorpseEquipSlot(Rect slotRect, string title, InventoryItem item, string tag, Vector2 mousePos, ref InventoryItem hoveredItem)
    {
        DrawBorderedBox(slotRect, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.75f), 1.2f);
        
        float tagWidth = Mathf.Min(60f, slotRect.width * 0.35f);
        float titleWidth = slotRect.width - 16f - tagWidth;
        GUI.Label(new Rect(slotRect.x + 8f, slotRect.y + 6f, titleWidth, 18f), title, _slotHeaderStyle);
        GUI.Label(new Rect(slotRect.x + slotRect.width - 8f - tagWidth, slotRect.y + 6f, tagWidth, 18f), tag, _slotSubStyle);
        
        // The item being dragged is not drawn in its slot and cannot be hovered there. It is shown
        // only as the cursor ghost.
        if (item != null && item.data != null && item != _draggedItem)
        {
            Rect itemDrawRect = new Rect(slotRect.x + 8f, slotRect.y + 26f, slotRect.width - 16f, slotRect.height - 34f);
            DrawItem(item, itemDrawRect, false);

            // The hover test uses the whole card, header included, not just the item area.
            if (slotRect.Contains(mousePos))
            {
                hoveredItem = item;
            }
        }
    }

    /// <summary>
    /// Draws the left dock for an open container and reports the hovered item through the ref
    /// argument. The button handlers may close looting and return early, before any grid is drawn.
    /// </summary>
    private void DrawLeftLootContainerLayout(float dockX, float dockY, float dockW, float dockH, Vector2 mousePos, ref InventoryItem hoveredItem)
    {
        // Unified dimensions with right backpack for visual symmetry
        containerCols = backpackCols;
        corpsePackRows = backpackRows;
        crateRows = 8;                          // 8 rows  — crate/box grid

        // Uses the same corpse test as RepackContainerGrid, so the layout chosen matches how the
        // items were split.
        bool isCorpse = (_lootingContainer != null && _lootingContainer.GetComponent<EnemyAI>() != null) || 
                        (_lootingContainerName.ToUpper().Contains("CORPSE") || _lootingContainerName.ToUpper().Contains("BODY") || _lootingContainerName.ToUpper().Contains("ENEMY"));

        float headerH = 72f;
        float packGridStartY = dockY + headerH + 4f;

        // Corpse mode height: header(72) + pack grid + label + weapon slots row + gear slots row + hint
        // Weapon row: gap + 120px slot. Gear row: gap + 128px slot. Hint row at bottom.
        float corpseBottomSection = 16f + 120f + 12f + 128f + 10f + 32f + 16f; // weapon slots + gap + gear slots + gap + hint bar
        float corpseWindowH = (packGridStartY + (corpsePackRows * cellSize) + 20f + corpseBottomSection) - dockY;
        float crateWindowH = (packGridStartY + (crateRows * cellSize) + 20f) - dockY;
        
        // Only the crate height is capped at the dock height. The corpse window uses its computed
        // height as is.
        float windowH = isCorpse ? corpseWindowH : Mathf.Min(dockH, crateWindowH);

        DrawBorderedBox(new Rect(dockX, dockY, dockW, windowH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.92f), 2.0f);

        string containerDisplayName = string.IsNullOrEmpty(_lootingContainerName) ? "CONTAINER" : _lootingContainerName.ToUpper();
        GUI.Label(new Rect(dockX + 20f, dockY + 16f, dockW - 220f, 26f), "// CONTAINER: <color=#F5C839>" + containerDisplayName + "</color>", _headerKhakiStyle);

        Rect takeAllRect = new Rect(dockX + dockW - 195f, dockY + 14f, 135f, 28f);
        // Take All asks the server to move everything, then clears the local lists and slots at
        // once and closes without waiting for a reply. The return skips drawing from the cleared
        // state.
        if (DrawBtn(takeAllRect, "TAKE ALL", _subtleActiveBtnStyle, "btn_dock_loot_take_all"))
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
            _lootingContainer.TakeAllContainerItemsServerRpc();
            _containerItems.Clear();
            _containerGridItems.Clear();
            _corpsePrimary = null; _corpseSecondary = null; _corpsePistol = null;
            _corpseHelmet = null; _corpseVest = null; _corpseTactical = null;
            CloseLooting();
            return;
        }

        Rect closeRect = new Rect(dockX + dockW - 50f, dockY + 14f, 32f, 28f);
        if (DrawBtn(closeRect, "X", _subtleBtnStyle, "btn_dock_loot_close"))
        {
            CloseLooting();
            return;
        }

        Rect tSep = new Rect(dockX + 16f, dockY + 48f, dockW - 32f, 1f);
        DrawBorderedBox(tSep, new Color(0.24f, 0.38f, 0.24f, 0.5f), new Color(0.24f, 0.38f, 0.24f, 0.5f), 1f);

        // The empty notice appears only when both lists and all six corpse slots are empty.
        if (_containerItems.Count == 0 && _containerGridItems.Count == 0 && _corpsePrimary == null && _corpseSecondary == null && _corpsePistol == null && _corpseHelmet == null && _corpseVest == null && _corpseTactical == null)
        {
            GUI.Label(new Rect(dockX + 24f, dockY + 70f, dockW - 48f, 30f), "// CONTAINER IS EMPTY", _textDimStyle);
            return;
        }

        if (isCorpse)
        {
            // ── Unified pocket & pack grid ──────────────────────────────────────
            // Sits at the very top of dock content, below the header.
            GUI.Label(new Rect(dockX + 20f, dockY + 54f, dockW - 40f, 20f),
                $"// POCKETS & PACK [ {containerCols}x{corpsePackRows} CELLS ]", _slotHeaderStyle);

            float gridStartX = dockX + 20f;
            float gridStartY = packGridStartY;

            // Cell backgrounds are drawn column by column. Cell (col, row) sits at the grid origin
            // plus col and row times cellSize.
            for (int col = 0; col < containerCols; col++)
            {
                for (int row = 0; row < corpsePackRows; row++)
                {
                    Rect cell = new Rect(gridStartX + col * cellSize, gridStartY + row * cellSize, cellSize, cellSize);
                    DrawBorderedBox(cell, new Color(0.18f, 0.28f, 0.18f, 0.55f), new Color(0.03f, 0.05f, 0.03f, 0.75f), 1f);
                }
            }
            // CheckHover is given this grid's origin so it can map the items' grid coordinates
            // onto screen positions.
            hoveredItem = CheckHover(_containerGridItems, gridStartX, gridStartY, hoveredItem, mousePos);

            // ── Separator ──────────────────────────────────────────────────────
            float equipSectionY = packGridStartY + (corpsePackRows * cellSize) + 20f;
            Rect equipTitleSep = new Rect(dockX + 16f, equipSectionY - 14f, dockW - 32f, 1f);
            DrawBorderedBox(equipTitleSep, new Color(0.24f, 0.38f, 0.24f, 0.5f), new Color(0.24f, 0.38f, 0.24f, 0.5f), 1f);
            GUI.Label(new Rect(dockX + 20f, equipSectionY - 8f, dockW - 40f, 20f), "// HOSTILE OPERATIVE GEAR & RIG", _slotHeaderStyle);

            // ── Weapon equip slots (side by side, same width as backpack rows) ─
            float equipAvailW = containerCols * cellSize;             // match container width
            float eqGap = 16f;
            // The two weapon cards split the grid width minus a 16-unit gap. For example, 8
            // columns of 50 give two cards 192 units wide.
            float weapW = (equipAvailW - eqGap) * 0.5f;
            float weapH = 120f;
            float weapY = equipSectionY + 16f;

            Rect primRect = new Rect(dockX + 20f, weapY, weapW, weapH);
            Rect secRect  = new Rect(dockX + 20f + weapW + eqGap, weapY, weapW, weapH);
            DrawCorpseEquipSlot(primRect, "PRIMARY WEAPON 1", _corpsePrimary, "SLOT 1", mousePos, ref hoveredItem);
            DrawCorpseEquipSlot(secRect,  "SECONDARY WEAPON 2", _corpseSecondary, "SLOT 2", mousePos, ref hoveredItem);

            // ── Gear slots: Pistol + Helmet + Vest + Tactical ───────────────────
            // Match container width with balanced gaps
            float gearCardGap = 14f;
            // Four gear cards share the grid width with three 14-unit gaps, giving (400 - 42) / 4
            // = 89.5 each for a 400-wide grid. Their x offsets place them pistol, helmet, vest,
            // tactical from left to right.
            float gearCardW = (equipAvailW - (gearCardGap * 3f)) / 4f;
            float gearCardH = 128f;
            float gearCardY = weapY + weapH + 12f; // positioned immediately below primary/sec slots

            Rect pistolRect = new Rect(dockX + 20f, gearCardY, gearCardW, gearCardH);
            Rect vestRect = new Rect(dockX + 20f + (gearCardW + gearCardGap) * 2f, gearCardY, gearCardW, gearCardH);
            Rect helmetRect = new Rect(dockX + 20f + gearCardW + gearCardGap, gearCardY, gearCardW, gearCardH);
            Rect tacticalRect = new Rect(dockX + 20f + (gearCardW + gearCardGap) * 3f, gearCardY, gearCardW, gearCardH);

            DrawCorpseEquipSlot(pistolRect, "PISTOL 3", _corpsePistol, "SIDEARM", mousePos, ref hoveredItem);
            DrawCorpseEquipSlot(helmetRect, "HELMET", _corpseHelmet, "HEAD", mousePos, ref hoveredItem);
            DrawCorpseEquipSlot(vestRect, "VEST", _corpseVest, "CHEST", mousePos, ref hoveredItem);
            DrawCorpseEquipSlot(tacticalRect, "TACTICAL", _corpseTactical, "[ G ]", mousePos, ref hoveredItem);

            // ── Info bar at very bottom of dock ────────────────────────────────
            float hintY = gearCardY + gearCardH + 10f;
            Rect hintBar = new Rect(dockX + 20f, hintY, equipAvailW, 32f);
            DrawBorderedBox(hintBar, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.85f), 1f);
            GUI.Label(new Rect(hintBar.x + 14f, hintBar.y + 6f, hintBar.width - 28f, 20f), "HOSTILE LOADOUT // DRAG OR DOUBLE-CLICK TO QUICK-TRANSFER", _textDimStyle);
            return;
        }

        // Standard crate grid
        GUI.Label(new Rect(dockX + 20f, dockY + 54f, dockW - 40f, 20f), $"// CONTAINER GRID [ {containerCols}x{crateRows} CELLS ]", _slotHeaderStyle);
        float crateStartX = dockX + 20f;
        float crateStartY = packGridStartY;
        for (int col = 0; col < containerCols; col++)
        {
            for (int row = 0; row < crateRows; row++)
            {
                Rect cell = new Rect(crateStartX + col * cellSize, crateStartY + row * cellSize, cellSize, cellSize);
                DrawBorderedBox(cell, new Color(0.18f, 0.28f, 0.18f, 0.55f), new Color(0.03f, 0.05f, 0.03f, 0.75f), 1f);
            }
        }
        // Crate mode has no gear cards, so only the grid contributes to hover.
        hoveredItem = CheckHover(_containerGridItems, crateStartX, crateStartY, hoveredItem, mousePos);
    }



    // Fallback description helper: return description if available, otherwise generate a dynamic factual stats description
    public static string GetTacticalItemDescription(ItemData data)
    {
        // A null item gets an empty string. Categories below are tested in order, and the first
        // match wins.
        if (data == null) return "";

        // If item has a unique, custom description (not default/vanilla filler), return it
        if (!string.IsNullOrWhiteSpace(data.description) &&
            data.description != "Standard issue." &&
            data.description != "Standard issue")
        {
            // Blank text and either form of the "Standard issue" text are treated as filler and
            // replaced by generated text.
            return data.description;
        }

        // Fallback dynamic military description
        // Weapons
        if (data is WeaponData wData)
        {
            string calName = ItemData.GetCaliberDisplayName(wData.caliber);
            // Treats fireRate as seconds per shot, so 0.1 gives 600 RPM. The 0.001 floor keeps a
            // zero rate from dividing by zero and caps the figure at 60000.
            int rpm = Mathf.RoundToInt(60f / Mathf.Max(0.001f, wData.fireRate));
            return $"Standard-issue {wData.category.ToString().ToUpper()} chambered in {calName}. Engineered for high reliability under harsh conditions. Delivers {wData.damage:F0} base ballistic damage with an effective engagement envelope out to {wData.range:F0}m at {rpm} RPM cyclic rate.";
        }

        // Armor
        if (data is ArmorData || data.type == ItemType.Armor || data.equipSlot == EquipSlot.Helmet || data.equipSlot == EquipSlot.Vest ||
            data.itemName.ToLower().Contains("helmet") || data.itemName.ToLower().Contains("vest"))
        {
            // Armor can match by type, slot or name. Without an equip slot, the text falls back to
            // the generic ballistic armor label, and maxCapacity is shown as durability.
            string slotName = data.equipSlot != EquipSlot.None ? data.equipSlot.ToString().ToUpper() : "BALLISTIC ARMOR";
            return $"MIL-SPEC composite ballistic protection matrix for {slotName}. Rated to absorb high-velocity shrapnel and projectile impacts with a durability reserve of {data.maxCapacity} points.";
        }

        // Magazines
        if (data is MagazineData mData)
        {
            // The magazine's capacity is taken from maxCapacity, and its weapon class comes from
            // GetEffectiveAmmoCategory.
            return $"High-tensile steel double-stack feed magazine with reinforced anti-tilt follower. Engineered for flawless cycling in {mData.GetEffectiveAmmoCategory().ToString().ToUpper()} weapons. Rated capacity: {mData.maxCapacity} rounds.";
        }

        // Ammo Boxes
        if (data.type == ItemType.AmmoBox)
        {
            string calName = ItemData.GetCaliberDisplayName(data.caliber);
            // For ammo boxes, maxCapacity is read as the cartridge count, shown next to the
            // penetration class.
            return $"Factory-sealed military surplus ordnance pack containing {data.maxCapacity} precision-machined {calName} cartridges. Class {data.ammoPenetration} armor penetration rating.";
        }

        // Medkits
        if (data is MedkitData || data.type == ItemType.Medkit)
        {
            return "Rapid-deployment trauma kit containing field hemostatics, sterile bandages, and coagulants. Protocol-compliant for severe gunshot wound stabilization and emergency squad vitality restoration.";
        }

        // Food / Rations
        if (data.type == ItemType.Food)
        {
            return "Hermetically sealed high-calorie tactical combat ration. Fortified with essential electrolytes and nutrients to maintain operative physical endurance during extended reconnaissance operations.";
        }

        // Drink / Water
        if (data.type == ItemType.Drink)
        {
            return "Purified electrolyte mineral hydration pouch. Formulated for rapid cellular rehydration and combat fatigue suppression in arid and high-stress battlefield environments.";
        }

        // Explosives / Grenades
        if (data is ExplosiveData || data.type == ItemType.Explosive || data.equipSlot == EquipSlot.Tactical)
        {
            // An item in the tactical slot reaches this text only if no earlier category, such as
            // armor by name, matched first.
            return "Defensive delay-fused fragmentation ordnance. Employs a serrated steel body casing that disperses lethal high-velocity fragments across a wide lethal blast radius upon detonation.";
        }

        // Attachments
        if (data.type == ItemType.Attachment)
        {
            return "Precision weapon modification module. Attaches directly to standard Picatinny/M-LOK receiver rails to significantly enhance recoil mitigation, target acquisition speed, and overall ballistic stability.";
        }

        // Generic fallback
        if (!string.IsNullOrEmpty(data.description))
        {
            // Filler such as "Standard issue." ends up here when no category matched, and is
            // returned unchanged.
            return data.description;
        }
        return "Tactical materiel salvaged from the highway transit corridor. Useful for survival maintenance, squad trading, or field operations.";
    }
}
