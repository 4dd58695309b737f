/*
 * Draws the two IMGUI docks of the inventory screen. The left dock shows the callsign, the
 * operative name and health, with a health fill that rises from the bottom behind the character
 * sprite. The right dock shows the quick hotbar, the backpack grid, the loadout slots, an action
 * status bar and the sort and auto-load buttons. DrawRightBackpackLayout returns the hotbar rects,
 * the loadout slot rects and the grid's top Y to its caller through out parameters. Items go
 * through DrawItem, then DrawItemStatusLabels, and, for an item in a running action,
 * DrawActionProgress. Drawing also changes state: it drops stale hotbar bindings and handles
 * clicks that unbind a slot.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    // --- ДИНАМИЧЕСКИЙ ПРОГРЕСС-БАР ДЕЙСТВИЙ ---

    private void DrawLeftOperativeLayout(float dockX, float dockY, float dockW, float dockH)
    {
        // Outer frame of the left dock, with a 2px border.
        DrawBorderedBox(new Rect(dockX, dockY, dockW, dockH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.88f), 2f);

        string operativeName = "OPERATIVE";
        // Stays null when no skin data is selected, and then no figure is drawn.
        Sprite bodySprite = null;
        SkinData activeSkinData = GetSelectedSkinData();
        if (activeSkinData != null)
        {
            SkinVariant vart = activeSkinData.GetActiveVariant();
            // Sprite fallback order: the active variant's body sprite, then the skin sprite, then
            // the portrait sprite.
            bodySprite = (vart != null && vart.bodySprite != null) ? vart.bodySprite : (activeSkinData.skinSprite != null ? activeSkinData.skinSprite : activeSkinData.portraitSprite);
            operativeName = activeSkinData.GetBaseOperatorName().ToUpper();
        }

        // With no combat component the readout shows 0 / 100 HP and the fill stays empty.
        float currentHP = _combat != null ? _combat.currentHP.Value : 0f;
        float maxHP = _combat != null ? _combat.maxHP : 100f;
        // Clamp01 keeps the fraction in 0..1, so 150 of 100 HP fills the panel exactly and
        // negative HP shows no fill.
        float hpPct = Mathf.Clamp01(currentHP / maxHP);

        GUI.Label(new Rect(dockX + 20f, dockY + 16f, dockW - 40f, 28f), "CALLSIGN: <color=#FFD700>" + NetworkMenu.Callsign.ToUpper() + "</color>", _titleGoldStyle);
        GUI.Label(new Rect(dockX + 20f, dockY + 46f, dockW - 40f, 20f), "OPERATIVE: <color=#EBD18C>" + operativeName + "</color>", _headerKhakiStyle);

        // Above half is green, above a quarter is gold, anything lower is red; for example 30/100
        // gives 0.3, which is gold.
        string healthHex = hpPct > 0.5f ? "#5CD65C" : (hpPct > 0.25f ? "#FFD700" : "#FF4444");
        GUI.Label(new Rect(dockX + 20f, dockY + 70f, dockW - 40f, 20f), string.Format("HEALTH INTEGRITY: <color={0}>{1:F0} / {2:F0} HP</color>", healthHex, currentHP, maxHP), _hpStatusStyle);
        DrawBorderedBox(new Rect(dockX + 20f, dockY + 96f, dockW - 40f, 2f), new Color(0.24f, 0.38f, 0.24f, 0.6f), Color.clear);

        // The vitality panel runs from 108px below the dock top down to 20px above the dock
        // bottom.
        float centralTopY = dockY + 108f;
        float centralBottomY = dockY + dockH - 20f;
        float centralH = centralBottomY - centralTopY;

        Rect vitalityOuter = new Rect(dockX + 20f, centralTopY, dockW - 40f, centralH);
        DrawBorderedBox(vitalityOuter, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.03f, 0.05f, 0.03f, 0.75f));

        // These thresholds match the health text colour, so the fill, the cutoff line and the
        // readout always change colour together.
        Color fillTint = hpPct > 0.5f ? new Color(0.12f, 0.45f, 0.18f, 0.35f) : (hpPct > 0.25f ? new Color(0.55f, 0.45f, 0.10f, 0.40f) : new Color(0.60f, 0.12f, 0.12f, 0.45f));
        Color doorTint = hpPct > 0.5f ? new Color(0.20f, 0.88f, 0.35f, 0.85f) : (hpPct > 0.25f ? new Color(1.0f, 0.78f, 0.20f, 0.85f) : new Color(0.95f, 0.25f, 0.25f, 0.9f));

        // innerH leaves out the 2px border on top and bottom, and the fill is anchored to the
        // bottom edge. With an outer height of 400 and hpPct 0.5, innerH is 396, fillH is 198 and
        // the fill starts 200px above the outer bottom.
        float innerH = vitalityOuter.height - 4f;
        float fillH = innerH * hpPct;
        Rect vitalityFillRect = new Rect(vitalityOuter.x + 2f, (vitalityOuter.y + vitalityOuter.height) - 2f - fillH, vitalityOuter.width - 4f, fillH);
        DrawBorderedBox(vitalityFillRect, Color.clear, fillTint);

        // The bright cutoff line marks the fill surface only when health is partly filled, so it
        // never sits on the border at full or empty health.
        if (hpPct > 0.01f && hpPct < 0.99f)
        {
            Rect cutoffLine = new Rect(vitalityOuter.x + 2f, vitalityFillRect.y, vitalityOuter.width - 4f, 2f);
            DrawBorderedBox(cutoffLine, Color.clear, doorTint);
        }

        // The sprite is drawn after the fill, so the figure sits on top of the tinted health
        // level.
        if (bodySprite != null && bodySprite.texture != null)
        {
            Texture2D tex = bodySprite.texture;
            Rect texRect = bodySprite.textureRect;
            float aspect = texRect.width / texRect.height;

            // The sprite fits the height with a 12px margin on each side, then shrinks to the
            // width if it is too wide. In a 300x400 panel, aspect 0.5 gives 188x376, while aspect
            // 2 would need 752 wide, so it clamps to 276x138.
            float drawH = vitalityOuter.height - 24f;
            float drawW = drawH * aspect;
            if (drawW > vitalityOuter.width - 24f) { drawW = vitalityOuter.width - 24f; drawH = drawW / aspect; }

            Rect dstRect = new Rect(vitalityOuter.x + (vitalityOuter.width - drawW) * 0.5f, vitalityOuter.y + (vitalityOuter.height - drawH) * 0.5f, drawW, drawH);
            // Turns the sprite's pixel rect within its texture into 0..1 UV coordinates, so only
            // that sprite's region of a packed texture is drawn.
            Rect uvRect = new Rect(texRect.x / tex.width, texRect.y / tex.height, texRect.width / tex.width, texRect.height / tex.height);
            GUI.DrawTextureWithTexCoords(dstRect, tex, uvRect, true);
        }
    }

    /// <summary>
    /// Assigns every out parameter before returning, so the caller gets this frame's hotbar,
    /// loadout and grid geometry.
    /// </summary>
    private void DrawRightBackpackLayout(float dockX, float dockY, float dockW, float dockH, out float backY, out Rect[] hotbarRects, out Rect pRect, out Rect sRect, out Rect pistolRect, out Rect hRect, out Rect vRect, out Rect tacRect)
    {
        DrawBorderedBox(new Rect(dockX, dockY, dockW, dockH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.92f), 2f);

        // The header row uses GUILayout inside a fixed area. SHOP closes this screen and opens the
        // shop screen; CLOSE only closes this screen.
        GUILayout.BeginArea(new Rect(dockX + 20f, dockY + 14f, dockW - 40f, 36f));
        GUILayout.BeginHorizontal();
        GUILayout.Label("TACTICAL STORAGE & RIG", _titleGoldStyle, GUILayout.Width(360f));
        GUILayout.FlexibleSpace();
        if (DrawBtn(GUILayoutUtility.GetRect(100f, 34f), "SHOP", _btnStyle, "btn_inv_shop")) { IsLocalOpen = false; TacticalShopUI.IsLocalOpen = true; }
        GUILayout.Space(8f);
        if (DrawBtn(GUILayoutUtility.GetRect(100f, 34f), "CLOSE", _btnStyle, "btn_inv_close")) { IsLocalOpen = false; }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        float currentY = dockY + 54f;
        GUI.Label(new Rect(dockX + 20f, currentY, 340f, 18f), "// QUICK CHEST RIG [ 4 - 8 ]", _slotHeaderStyle);

        // Five quick slots, labelled 4 to 8 through i + 4.
        hotbarRects = new Rect[5];
        float slotSpacing = 16f;
        float hotbarStartX = dockX + 20f;
        float hbSlotSize = 84f;

        for (int i = 0; i < 5; i++)
        {
            // Slots step 100px apart (84px slot plus 16px gap), so slot 2 starts 200px right of
            // the first.
            Rect hbRect = new Rect(hotbarStartX + i * (hbSlotSize + slotSpacing), currentY + 22f, hbSlotSize, hbSlotSize);
            hotbarRects[i] = hbRect;

            bool hasItem = quickHotbars[i] != null && quickHotbars[i].data != null;
            Color borderC = hasItem ? new Color(1.0f, 0.78f, 0.2f, 0.95f) : new Color(0.2f, 0.3f, 0.2f, 0.6f);
            Color bgC = hasItem ? new Color(0.08f, 0.14f, 0.08f, 0.90f) : new Color(0.04f, 0.06f, 0.04f, 0.65f);
            DrawBorderedBox(hbRect, borderC, bgC, 1.2f);

            GUI.Label(new Rect(hbRect.x + 6f, hbRect.y + 4f, 30f, 18f), string.Format("[{0}]", i + 4), _hbNumberStyle);

            if (hasItem)
            {
                // A binding is kept only while its item is in the backpack, in the primary,
                // secondary, pistol or tactical slot, or being dragged.
                bool isInPocket = backpackItems.Contains(quickHotbars[i]) || (equippedPrimary == quickHotbars[i]) || (equippedSecondary == quickHotbars[i]) || (equippedPistol == quickHotbars[i]) || (equippedTactical == quickHotbars[i]) || (_draggedItem == quickHotbars[i]);
                if (!isInPocket) { quickHotbars[i] = null; }
                else
                {
                    Rect hbInner = new Rect(hbRect.x + 4f, hbRect.y + 4f, hbRect.width - 8f, hbRect.height - 8f);
                    DrawItem(quickHotbars[i], hbInner, true);

                    // A left click on a bound slot unbinds it, but only when no drag is in
                    // progress. Event.Use marks the click as handled, so later GUI code this frame
                    // does not act on it too.
                    if (hbRect.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown && Event.current.button == 0 && _draggedItem == null)
                    {
                        quickHotbars[i] = null; Notify("QUICK SLOT UNBOUND."); if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); Event.current.Use();
                    }
                }
            }
            else { GUI.Label(hbRect, "EMPTY", _hbTagStyle); }
        }

        // The grid starts 36px below the hotbar, and its header label sits 18px above that line.
        backY = currentY + hbSlotSize + 36f;
        GUI.Label(new Rect(dockX + 20f, backY - 18f, 400f, 18f), string.Format("// MAIN RUCK COMPARTMENT [ {0}x{1} CELLS ]", backpackCols, backpackRows), _slotHeaderStyle);

        float backX = dockX + 20f;
        // Draws each cell's background first, then orange overlays for cells held back for a
        // pending swap.
        for (int bx = 0; bx < backpackCols; bx++)
        {
            for (int by = 0; by < backpackRows; by++)
            {
                Rect cellRect = new Rect(backX + bx * cellSize, backY + by * cellSize, cellSize, cellSize);
                DrawBorderedBox(cellRect, new Color(0.18f, 0.28f, 0.18f, 0.55f), new Color(0.03f, 0.05f, 0.03f, 0.75f));

                // During a reload with a temporary magazine, the cells from MagSwapX/MagSwapY
                // across the magazine's grid size are marked as reserved.
                if (_combat != null && _combat.isReloading && _combat.TempMag != null && _combat.TempMag.data != null)
                {
                    int reservedX = _combat.MagSwapX; int reservedY = _combat.MagSwapY;
                    int reservedW = _combat.TempMag.data.gridWidth; int reservedH = _combat.TempMag.data.gridHeight;
                    // For example, a reservation at (2,2) with size 1x2 covers cells (2,2) and
                    // (2,3).
                    if (bx >= reservedX && bx < reservedX + reservedW && by >= reservedY && by < reservedY + reservedH)
                    {
                        DrawBorderedBox(cellRect, new Color(1.0f, 0.65f, 0.15f, 0.9f), new Color(0.25f, 0.12f, 0.04f, 0.65f));
                        // The label is drawn only from the top-left cell, sized to the whole
                        // footprint, so it appears once.
                        if (bx == reservedX && by == reservedY) GUI.Label(new Rect(cellRect.x, cellRect.y + 4f, reservedW * cellSize, reservedH * cellSize), "RESERVED", _slotHeaderStyle);
                    }
                }

                // Same reservation pattern for an armour swap; a negative coordinate means no
                // armour reservation.
                if (_armorSwapItem != null && _armorSwapItem.data != null && _armorSwapX >= 0 && _armorSwapY >= 0)
                {
                    int swX = _armorSwapX; int swY = _armorSwapY;
                    int swW = _armorSwapItem.data.gridWidth; int swH = _armorSwapItem.data.gridHeight;
                    if (bx >= swX && bx < swX + swW && by >= swY && by < swY + swH)
                    {
                        DrawBorderedBox(cellRect, new Color(1.0f, 0.65f, 0.15f, 0.9f), new Color(0.25f, 0.12f, 0.04f, 0.65f));
                        if (bx == swX && by == swY)
                        {
                            // An item counts as a helmet if its slot is Helmet or its name
                            // contains "helmet" in any letter case.
                            string label = (_armorSwapItem.data.equipSlot == EquipSlot.Helmet || _armorSwapItem.data.itemName.ToLower().Contains("helmet")) ? "HELMET" : "ARMOR";
                            GUI.Label(new Rect(cellRect.x, cellRect.y + 4f, swW * cellSize, swH * cellSize), label + "\nRESERVED", _slotHeaderStyle);
                        }
                    }
                }
            }
        }

        // The loadout area starts 22px below the last grid row.
        float loadoutStartY = backY + backpackRows * cellSize + 22f;
        GUI.Label(new Rect(dockX + 20f, loadoutStartY - 18f, 400f, 18f), "// OPERATIVE LOADOUT & RIG", _slotHeaderStyle);

        float gridWidth = backpackCols * cellSize;

        // Two weapon slots share the grid width with a 16px gap; a 400px grid gives 192px each.
        float w1 = (gridWidth - 16f) / 2f;
        float gridH1 = 120f;
        pRect = new Rect(dockX + 20f, loadoutStartY, w1, gridH1);
        DrawLoadoutSlotRegular(pRect, "PRIMARY WEAPON 1", equippedPrimary, "SLOT 1");
        sRect = new Rect(dockX + 20f + w1 + 16f, loadoutStartY, w1, gridH1);
        DrawLoadoutSlotRegular(sRect, "SECONDARY WEAPON 2", equippedSecondary, "SLOT 2");

        float w2StartY = loadoutStartY + gridH1 + 12f;
        float marginBetween = 14f;
        // Four slots with three 14px gaps; a 400px grid gives (400 - 42) / 4 = 89.5px each.
        float wSet = (gridWidth - (marginBetween * 3f)) / 4f;
        float gridH2 = 128f;

        pistolRect = new Rect(dockX + 20f, w2StartY, wSet, gridH2);
        DrawLoadoutSlotRegular(pistolRect, "PISTOL 3", equippedPistol, "SIDEARM");
        hRect = new Rect(dockX + 20f + (wSet + marginBetween) * 1f, w2StartY, wSet, gridH2);
        DrawLoadoutSlotRegular(hRect, "HELMET", equippedHelmet, "HEAD");
        vRect = new Rect(dockX + 20f + (wSet + marginBetween) * 2f, w2StartY, wSet, gridH2);
        DrawLoadoutSlotRegular(vRect, "VEST", equippedVest, "CHEST");
        tacRect = new Rect(dockX + 20f + (wSet + marginBetween) * 3f, w2StartY, wSet, gridH2);
        DrawLoadoutSlotRegular(tacRect, "TACTICAL", equippedTactical, "[ G ]");

        float statusBarY = w2StartY + gridH2 + 10f;
        float totalW = gridWidth;

        Rect statusBarRect = new Rect(dockX + 20f, statusBarY, totalW, 32f);
        DrawBorderedBox(statusBarRect, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.85f));

        // Status bar priority: an inventory action first, then a combat reload or weapon switch,
        // then a notification until _notifTimer, else the control hint.
        if (_currentAction != ActionType.None)
        {
            string actionLbl = "ACTION: " + _currentAction.ToString().ToUpper();
            // Round counts appear only when a total is set. A weapon target is labelled as loading
            // a tube or extracting rounds, and any other target as loading or unloading a
            // magazine. Armour actions use the same helmet test as the grid labels.
            if (_currentAction == ActionType.LoadMag && _roundsToProcessTotal > 0)
                actionLbl = (_actionTargetItem != null && _actionTargetItem.data is WeaponData) ? string.Format("ACTION: LOADING TUBE [{0}/{1}]", _roundsProcessedCount, _roundsToProcessTotal) : string.Format("ACTION: LOADING MAG [{0}/{1}]", _roundsProcessedCount, _roundsToProcessTotal);
            else if (_currentAction == ActionType.EmptyMag && _roundsToProcessTotal > 0)
                actionLbl = (_actionTargetItem != null && _actionTargetItem.data is WeaponData) ? string.Format("ACTION: EXTRACTING ROUNDS [{0}/{1}]", _roundsProcessedCount, _roundsToProcessTotal) : string.Format("ACTION: UNLOADING MAG [{0}/{1}]", _roundsProcessedCount, _roundsToProcessTotal);
            else if (_currentAction == ActionType.UseMedkit)
                actionLbl = "ACTION: " + GetConsumableActionTitle().ToUpper();
            else if (_currentAction == ActionType.EquipArmor)
                actionLbl = (_actionTargetItem != null && (_actionTargetItem.data.equipSlot == EquipSlot.Helmet || _actionTargetItem.data.itemName.ToLower().Contains("helmet"))) ? "ACTION: DONNING HELMET" : "ACTION: DONNING BODY ARMOR";
            else if (_currentAction == ActionType.UnequipArmor)
                actionLbl = (_actionTargetItem != null && (_actionTargetItem.data.equipSlot == EquipSlot.Helmet || _actionTargetItem.data.itemName.ToLower().Contains("helmet"))) ? "ACTION: DOFFING HELMET" : "ACTION: DOFFING BODY ARMOR";

            GUI.Label(new Rect(statusBarRect.x + 14f, statusBarRect.y + 6f, 260f, 22f), actionLbl, _textLightStyle);

            // The progress track starts 280px in, after the label, and leaves a 16px right margin.
            Rect swProgBarBg = new Rect(statusBarRect.x + 280f, statusBarRect.y + 8f, statusBarRect.width - 296f, 16f);
            DrawBorderedBox(swProgBarBg, new Color(0.12f, 0.18f, 0.12f, 0.5f), new Color(0.05f, 0.07f, 0.05f, 0.85f));

            // Consumable use reads its progress from the view model; every other inventory action
            // uses _visualProgress.
            float displayProgress = (_currentAction == ActionType.UseMedkit && _viewModel != null) ? _viewModel.GetConsumableProgress() : _visualProgress;
            // Values near zero draw no fill, which avoids a stray sliver.
            if (displayProgress > 0.001f)
            {
                Rect swProgBarFill = new Rect(swProgBarBg.x + 2f, swProgBarBg.y + 2f, (swProgBarBg.width - 4f) * Mathf.Clamp01(displayProgress), swProgBarBg.height - 4f);
                DrawBorderedBox(swProgBarFill, Color.clear, new Color(1.0f, 0.78f, 0.2f, 0.95f));
            }
        }
        else if (_combat != null && (_combat.isReloading || _combat.isSwitching))
        {
            string statusStr = _combat.isReloading ? "ACTION: RELOADING WEAPON" : "ACTION: SWITCHING GEAR";
            GUI.Label(new Rect(statusBarRect.x + 14f, statusBarRect.y + 6f, 260f, 22f), statusStr, _textLightStyle);
            Rect swProgBarBg = new Rect(statusBarRect.x + 280f, statusBarRect.y + 8f, statusBarRect.width - 296f, 16f);
            DrawBorderedBox(swProgBarBg, new Color(0.12f, 0.18f, 0.12f, 0.5f), new Color(0.05f, 0.07f, 0.05f, 0.85f));
            // Reload and switch progress come from the combat component itself.
            float prog = _combat.GetActionProgress();
            if (prog > 0.001f)
            {
                Rect swProgBarFill = new Rect(swProgBarBg.x + 2f, swProgBarBg.y + 2f, (swProgBarBg.width - 4f) * Mathf.Clamp01(prog), swProgBarBg.height - 4f);
                DrawBorderedBox(swProgBarFill, Color.clear, new Color(1.0f, 0.78f, 0.2f, 0.95f));
            }
        }
        else if (Time.time < _notifTimer)
        {
            // Shows the latest notification in upper case while the timer has not run out.
            GUI.Label(new Rect(statusBarRect.x + 14f, statusBarRect.y + 6f, statusBarRect.width - 28f, 22f), ">> " + _notification.ToUpper(), _headerKhakiStyle);
        }
        else
        {
            GUI.Label(new Rect(statusBarRect.x + 14f, statusBarRect.y + 6f, statusBarRect.width - 28f, 22f), "RUCK READY // DOUBLE-CLICK: EQUIP // RMB: ACTIONS / CANCEL", _textDimStyle);
        }

        float controlsY = statusBarRect.y + statusBarRect.height + 6f;
        float finalButtonW = 100f;
        float autoButtonW = 160f;
        float finalButtonH = 26f;

        // Buttons sit right-aligned under the status bar: auto-load flush right, and sort 8px to
        // its left.
        Rect sortBtn = new Rect(statusBarRect.x + statusBarRect.width - finalButtonW - autoButtonW - 8f, controlsY, finalButtonW, finalButtonH);
        if (DrawBtn(sortBtn, "[1] SORT", _subtleBtnStyle, "btn_inv_sort_below")) { AutoSortBackpack(); }

        Rect autoLoadBtn = new Rect(statusBarRect.x + statusBarRect.width - autoButtonW, controlsY, autoButtonW, finalButtonH);
        // The label and the style both reflect the current auto-load state.
        string autoLbl = autoLoadMags ? "[2] AUTO-LOAD [ON]" : "[2] AUTO-LOAD [OFF]";
        GUIStyle autoStyle = autoLoadMags ? _subtleActiveBtnStyle : _subtleBtnStyle;
        if (DrawBtn(autoLoadBtn, autoLbl, autoStyle, "btn_inv_autoload_below")) { ToggleAutoLoadMags(); }
    }

    private void DrawLoadoutSlotRegular(Rect slotRect, string title, InventoryItem item, string tag)
    {
        DrawBorderedBox(slotRect, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.75f), 1.2f);
        GUI.Label(new Rect(slotRect.x + 8f, slotRect.y + 6f, slotRect.width - 16f, 18f), title, _slotHeaderStyle);
        // The tag is drawn into the same rect as the title, using its own style.
        GUI.Label(new Rect(slotRect.x + 8f, slotRect.y + 6f, slotRect.width - 16f, 18f), tag, _slotSubStyle);

        // An item being dragged is left out of its slot, so it does not appear twice.
        if (item != null && item.data != null && item != _draggedItem)
        {
            Rect slotInner = new Rect(slotRect.x + 8f, slotRect.y + 26f, slotRect.width - 16f, slotRect.height - 34f);
            DrawItem(item, slotInner, false);
        }
    }

    private void DrawItem(InventoryItem item, Rect r, bool isHotbar = false)
    {
        if (item == null || item.data == null) return;

        // The equipped tactical item gets a green frame instead of the gold one.
        bool isEquippedTactical = (equippedTactical == item);
        Color borderCol = isEquippedTactical ? new Color(0.25f, 0.95f, 0.35f, 0.95f) : new Color(1.0f, 0.78f, 0.2f, 0.95f);
        Color bgCol = isEquippedTactical ? new Color(0.08f, 0.22f, 0.10f, 0.92f) : new Color(0.1f, 0.15f, 0.1f, 0.92f);

        DrawBorderedBox(r, borderCol, bgCol, 1.2f);

        Texture2D displayIcon = item.data.icon;
        // For a weapon, the icon of the variant picked by skinId replaces the base icon when it
        // has one.
        if (item.data is WeaponData w)
        {
            WeaponSkinVariant wVariant = w.GetVariantById(item.skinId);
            if (wVariant != null && wVariant.icon != null) displayIcon = wVariant.icon;
        }

        // With no icon, the item name is drawn instead.
        if (displayIcon != null) GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), displayIcon, ScaleMode.ScaleToFit);
        else GUI.Label(new Rect(r.x + 4f, r.y + 4f, r.width, 20f), item.data.itemName, _textLightStyle);

        // Shows only the lowest hotbar number bound to this item, because of the break.
        for (int i = 0; i < 5; i++)
        {
            if (quickHotbars[i] == item)
            {
                GUI.Label(new Rect(r.x + 6f, r.y + 4f, 35f, 18f), string.Format("[{0}]", i + 4), _hbNumberStyle);
                break;
            }
        }

        DrawItemStatusLabels(item, r, isHotbar);
    }

    private void DrawItemStatusLabels(InventoryItem item, Rect r, bool isHotbar = false)
    {
        string leftTag = "";
        string bottomRightTag = "";

        // An item is the target if it is the action target itself, or a weapon whose attached
        // magazine is the target.
        bool isTarget = (_actionTargetItem != null) && (item == _actionTargetItem || (item.data.type == ItemType.Weapon && item.attachedMagazine == _actionTargetItem));
        bool isSource = (_actionSourceItem != null) && (item == _actionSourceItem);

        if (item.data.type == ItemType.Weapon)
        {
            WeaponData wStat = item.data as WeaponData;
            // Weapons with no magazine show "INT" and their own ammo. Others show "RDY" or "EMP"
            // depending on whether a magazine is attached, plus that magazine's ammo. Counts are
            // hidden while the item is an action target.
            if (wStat != null && wStat.noMagazineRequired) { leftTag = "INT"; if (!isTarget) { bottomRightTag = string.Format("{0}", item.currentAmmo); } }
            else { leftTag = (item.attachedMagazine != null && item.attachedMagazine.data != null) ? "RDY" : "EMP"; if (item.attachedMagazine != null && item.attachedMagazine.data != null && !isTarget) { bottomRightTag = string.Format("{0}", item.attachedMagazine.currentAmmo); } }
        }
        else if (item.data.type == ItemType.Magazine || item.data.type == ItemType.AmmoBox || item.data.type == ItemType.Medkit || item.data.type == ItemType.Armor || item.data.equipSlot == EquipSlot.Tactical || item.data.type == ItemType.Food || item.data.type == ItemType.Drink || item.data.type == ItemType.Other || item.data.type == ItemType.Misc)
        {
            if (!isTarget && !isSource)
            {
                // In the hotbar, the count is the sum over all backpack items with the same item
                // name, plus the item itself if it is not in the backpack, so nothing is counted
                // twice. Stacks of 3 and 5 show "x8".
                if (isHotbar)
                {
                    int totalSum = 0;
                    foreach (var packItem in backpackItems) { if (packItem != null && packItem.data != null && packItem.data.itemName == item.data.itemName) totalSum += packItem.currentAmmo; }
                    if (!backpackItems.Contains(item)) totalSum += item.currentAmmo;
                    bottomRightTag = string.Format("x{0}", totalSum);
                }
                else bottomRightTag = string.Format("{0}", item.currentAmmo);
            }
        }

        if (leftTag != "")
        {
            // "EMP" is red; "RDY" and "INT" are green.
            GUIStyle tagStyle = new GUIStyle(_textDimStyle) { alignment = TextAnchor.LowerLeft, fontSize = 12 };
            tagStyle.normal.textColor = (leftTag == "EMP") ? new Color(0.95f, 0.25f, 0.25f, 1.0f) : new Color(0.2f, 0.85f, 0.3f, 1.0f);
            GUI.Label(new Rect(r.x + 6f, r.y, r.width - 12f, r.height - 4f), leftTag, tagStyle);
        }

        // Items in an active action show the progress box instead of a count or READY; the return
        // skips the bottom-right tag.
        if (isTarget || isSource) { DrawActionProgress(r, isTarget); return; }

        // The equipped tactical item shows READY in its loadout slot, but its count in the hotbar.
        if (equippedTactical == item && !isHotbar) { GUI.Label(new Rect(r.x, r.y + 3f, r.width - 6f, 18f), "READY", _slotSubStyle); return; }

        if (bottomRightTag != "")
        {
            GUIStyle bStyle = new GUIStyle(_textDimStyle) { alignment = TextAnchor.LowerRight, fontSize = 12 };
            bStyle.normal.textColor = new Color(0.92f, 0.82f, 0.55f, 1.0f);
            GUI.Label(new Rect(r.x + 6f, r.y, r.width - 12f, r.height - 4f), bottomRightTag, bStyle);
        }
    }

    private void DrawActionProgress(Rect itemRect, bool isTarget)
    {
        // A 24x20 box inset 5px from the item's bottom-right corner.
        float boxW = 24f; float boxH = 20f;
        float boxX = itemRect.x + itemRect.width - boxW - 5f;
        float boxY = itemRect.y + itemRect.height - boxH - 5f;
        Rect actionBox = new Rect(boxX, boxY, boxW, boxH);

        DrawBorderedBox(actionBox, new Color(1.0f, 0.78f, 0.2f, 0.95f), new Color(0.08f, 0.11f, 0.08f, 0.95f), 1f);

        float displayProgress = 0f;
        // Progress source order: the view model for consumables, _visualProgress for magazine and
        // armour actions, otherwise elapsed time over _actionDuration. The duration check avoids
        // dividing by zero.
        if (_currentAction == ActionType.UseMedkit && _viewModel != null) { displayProgress = _viewModel.GetConsumableProgress(); }
        else if (_currentAction == ActionType.LoadMag || _currentAction == ActionType.EmptyMag || _currentAction == ActionType.EquipArmor || _currentAction == ActionType.UnequipArmor) { displayProgress = _visualProgress; }
        else if (_actionDuration > 0.0001f) { displayProgress = Mathf.Clamp01((Time.time - _actionStartTime) / _actionDuration); }

        if (displayProgress > 0.001f)
        {
            // The box fills from the bottom up; at progress 0.5 it fills 9 of its 18 inner pixels.
            float fillH = (boxH - 2f) * displayProgress;
            Rect fillRect = new Rect(boxX + 1f, boxY + boxH - 1f - fillH, boxW - 2f, fillH);
            // GUI.color tints the white texture, and the old colour is put back so later GUI
            // drawing is not tinted.
            Color oldC = GUI.color; GUI.color = new Color(1.0f, 0.78f, 0.2f, 0.85f); GUI.DrawTexture(fillRect, Texture2D.whiteTexture); GUI.color = oldC;
        }

        // "+" marks the item receiving the action, "-" the item supplying it.
        string actionSymbol = isTarget ? "+" : "-";
        GUIStyle actionStyle = new GUIStyle(_textLightStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
        actionStyle.normal.textColor = Color.black;
        GUI.Label(actionBox, actionSymbol, actionStyle);
    }

    private void DrawStatComparisonRow(string label, float val, float compVal, string unit, bool higherIsBetter, bool isEquipped, bool hasComp, string format = "F0")
    {
        float diff = val - compVal;
        // A difference is shown only when a comparison value exists, the item is not the equipped
        // one, and the gap exceeds 0.001.
        bool isDiff = hasComp && !isEquipped && Mathf.Abs(diff) > 0.001f;
        string colorHex = "#FFFFFF";
        string suffix = "";

        if (isDiff)
        {
            // With val 30 and compVal 25, a higher-is-better stat shows "+5 ▲ BETTER" in green.
            // For a lower-is-better stat the same gap is red and WORSE.
            bool isBetter = higherIsBetter ? (diff > 0) : (diff < 0);
            // Negative differences get their minus sign from ToString, so only positive ones need
            // the "+" added.
            string diffStr = (diff > 0 ? "+" : "") + diff.ToString(format) + unit;
            if (isBetter) { colorHex = "#5CD65C"; suffix = " <color=#5CD65C>[" + diffStr + " ▲ BETTER]</color>"; }
            else { colorHex = "#FF4444"; suffix = " <color=#FF4444>[" + diffStr + " ▼ WORSE]</color>"; }
        }
        else if (hasComp && !isEquipped) { suffix = " <color=#888888>[=]</color>"; }

        // Uses GUILayout, so it must be called from within a layout group.
        GUILayout.Label("• " + label + ": <color=" + colorHex + ">" + val.ToString(format) + unit + "</color>" + suffix, _tooltipBodyStyle);
    }
}
