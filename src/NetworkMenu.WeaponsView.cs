/*
 * Draws the arsenal screen of the network menu with Unity's immediate-mode GUI: a row of category
 * tabs, then three columns holding a scrollable catalog of item cards grouped under section
 * headers, a preview panel with a large icon and skin button, and a stat dossier. Items come from
 * GetAllArsenalItems, are grouped by GetCategorizedArsenalGroups and are flattened so every card
 * has one running index shared by selection, hover, click and double-click tracking. Selection,
 * hover, scroll positions and click timing live in fields, so they persist across the repeated GUI
 * passes of each frame. The preview and dossier show the hovered card when
 * _hoveredArsenalItemIndex is in range, otherwise the selected one, and stat rows compare it
 * against the selected card.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Collections;

public partial class NetworkMenu : NetworkBehaviour
{
    #region Arsenal & Weapons Operations Center

    /// <summary>
    /// mw and mh are the width and height available to the view. The method runs for every GUI
    /// event, so each Begin call below must be paired with its End call on every path, or Unity's
    /// layout stack breaks.
    /// </summary>
    private void DrawMainWeaponsView(float mw, float mh)
    {
        // Height of the title bar; it is subtracted again when rowH is derived, so the two must
        // stay in step.
        float barH = 36f;

        // 1. Arsenal Category Tabs
        GUILayout.Label("TACTICAL ARSENAL & MATERIEL TELEMETRY", _titleStyle, GUILayout.Height(barH));
        GUILayout.Space(6f);

        // The tab row; catIdx doubles as the value stored in _arsenalCategoryTab, so the order of
        // catNames defines what each tab number means.
        GUILayout.BeginHorizontal(GUILayout.Height(32f));
        string[] catNames = { "WEAPONS", "AMMO", "MAGAZINES", "ARMOR", "ORDNANCE", "MEDS & FOOD", "MODULES" };
        for (int catIdx = 0; catIdx < catNames.Length; catIdx++)
        {
            // The active tab is drawn with the highlighted nav style, every other tab with the
            // secondary button style.
            GUIStyle catStyle = (_arsenalCategoryTab == catIdx) ? _navBtnActiveStyle : _btnSecondary;
            if (DrawLayoutBtn(catNames[catIdx], catStyle, "ars_cat_tab_" + catIdx, GUILayout.ExpandWidth(true), GUILayout.Height(30f)))
            {
                // Switching tabs resets selection to the first card, clears both hover indices and
                // scrolls the catalog back to the top, so an index from the previous tab's list is
                // not carried into the new one.
                _arsenalCategoryTab = catIdx;
                _selectedArsenalItemIndex = 0;
                _hoveredArsenalItemIndex = -1;
                _pendingHoveredArsenalItemIndex = -1;
                _weaponsScrollPos = Vector2.zero;
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(10f);
        // Column height is what remains after the title bar and about 48 px for the tab row and
        // its spacing.
        float rowH = mh - barH - 48f;
        // The 36 px held back matches the two 18 px gaps placed between the three columns later
        // on.
        float totalAvailW = mw - 36f;
        // The three widths split the remaining width roughly 40/36/24, with the dossier taking the
        // rounding remainder; for mw = 1000, totalAvailW = 964, leftW = 386, rightW = 347 and
        // blueprintW = 231.
        float leftW = Mathf.Round(totalAvailW * 0.40f);
        float rightW = Mathf.Round(totalAvailW * 0.36f);
        float blueprintW = totalAvailW - leftW - rightW;

        // The items are fetched and grouped again on every GUI pass, so the sections always
        // reflect the current data.
        List<ItemData> allItems = GetAllArsenalItems();
        List<ArsenalSectionGroup> groupedSections = GetCategorizedArsenalGroups(allItems);

        // Flatten for selection index safety
        List<ItemData> flattenedItems = new List<ItemData>();
        // Sections are concatenated in the same order the render loop walks them, so a position in
        // flattenedItems equals the overallIdx a card gets below; the preview lookups rely on this
        // match.
        foreach (var grp in groupedSections)
        {
            flattenedItems.AddRange(grp.items);
        }

        float cardW = 155f;
        // Each card needs its 155 px width plus the 12 px space after it, with 30 px held back as
        // margin; for leftW = 386, (386 - 30) / 167 = 2.13, giving 2 columns, and at least one
        // column is kept for narrow widths.
        int columns = Mathf.Max(1, Mathf.FloorToInt((leftW - 30f) / (cardW + 12f)));

        GUILayout.BeginHorizontal(GUILayout.Height(rowH));

        // --- LEFT COLUMN: ITEM CATALOG GRID (40%) ---
        GUILayout.BeginVertical(GUILayout.Width(leftW), GUILayout.Height(rowH));
        // The returned scroll position is stored back into the field so the catalog scroll
        // survives between frames.
        _weaponsScrollPos = GUILayout.BeginScrollView(_weaponsScrollPos, GUILayout.Width(leftW), GUILayout.Height(rowH));

        // Collects the card under the mouse during this pass; it stays -1 if no card is hovered.
        int tempHoverIdx = -1;
        // Read after BeginScrollView, so the mouse position is in the scroll view's content
        // coordinates, the same space as the card rects compared against it.
        Vector2 guiMousePos = Event.current.mousePosition;

        // Render categories with Headers
        int flattenedRunningIdx = 0;
        // Each section gets a header and its own horizontal rows, so a section always starts on a
        // fresh row.
        foreach (var section in groupedSections)
        {
            GUILayout.Space(6f);
            GUILayout.Label($"// {section.sectionTitle}", _brightHeaderStyle);
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            int colCounter = 0;
            for (int localIdx = 0; localIdx < section.items.Count; localIdx++)
            {
                // Starts a new row before every card whose count within the section is a multiple
                // of columns; with 2 columns, cards 0 and 1 share a row and a break comes before
                // card 2.
                if (colCounter > 0 && colCounter % columns == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(12f);
                    GUILayout.BeginHorizontal();
                }

                // The running index continues across sections, so cards in later sections keep
                // unique indices for selection and click tracking.
                int overallIdx = flattenedRunningIdx;
                ItemData item = section.items[localIdx];
                bool isSelectedCard = (overallIdx == _selectedArsenalItemIndex);

                // Only weapons can be locked; every other item type is treated as unlocked.
                bool unlocked = true;
                WeaponData wpnItem = item as WeaponData;
                if (wpnItem != null)
                {
                    unlocked = IsWeaponUnlocked(wpnItem);
                }

                // Gold border for the selected card, green for unlocked cards and red for locked
                // weapons; the background follows the same three-way choice.
                Color borderColor = isSelectedCard ? new Color(0.96f, 0.78f, 0.22f, 1f) : 
                                   (unlocked ? new Color(0.25f, 0.35f, 0.28f, 0.85f) : new Color(0.55f, 0.2f, 0.2f, 0.85f));
                Color bgColor = isSelectedCard ? new Color(0.18f, 0.24f, 0.16f, 0.98f) : 
                               (unlocked ? new Color(0.11f, 0.14f, 0.12f, 0.90f) : new Color(0.14f, 0.08f, 0.08f, 0.90f));

                // Each card is a fixed 155 x 165 box with a background texture built from the
                // chosen colour.
                GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, bgColor) }, padding = new RectOffset(6, 6, 6, 6) }, GUILayout.Width(cardW), GUILayout.Height(165f));

                // Reserves a 115 px area inside the card that the stat line, thumbnail and lock
                // overlay are drawn into with absolute-position GUI calls.
                Rect cardProtoRect = GUILayoutUtility.GetRect(cardW - 12f, 115f);
                // The border sits 2 px outside the reserved area on every side.
                DrawBorderedBox(new Rect(cardProtoRect.x - 2f, cardProtoRect.y - 2f, cardProtoRect.width + 4f, cardProtoRect.height + 4f), borderColor, Color.clear, 1f);

                // Caption on the card's top line; "GEAR" stays only for items that match none of
                // the branches below.
                string priceText = "GEAR";
                WeaponData itemWpn = item as WeaponData;
                if (itemWpn != null)
                {
                    // Weapons are tested first, so a weapon always shows its mass even if it would
                    // match a later case.
                    priceText = $"MASS: {itemWpn.weightKg:0.0}KG";
                }
                else if (item.type == ItemType.AmmoBox)
                {
                    // Ammo is matched by its type value rather than a subclass and shows
                    // penetration with the damage multiplier.
                    priceText = $"AP: {item.ammoPenetration} | x{item.ammoDamageMultiplier:0.##}";
                }
                else if (item is MagazineData mag)
                {
                    priceText = $"CAP: {mag.maxCapacity} RND";
                }
                else if (item is ArmorData arm)
                {
                    priceText = $"DUR: {arm.armorDurability} | {arm.damageAbsorptionPercent:0}%";
                }
                else if (item is ExplosiveData exp)
                {
                    priceText = $"RAD: {exp.explosionRadius:0}M | {exp.damage:0}HP";
                }
                else if (item is MedkitData med)
                {
                    // Consumables pick one caption in this order: stimulant, then food, then
                    // drink, then health rate; food or drink is also chosen when the matching
                    // per-second rate is positive, regardless of type.
                    if (med.IsStimulant) priceText = $"STIM: +{med.staminaRestore:0}/S";
                    else if (med.type == ItemType.Food || med.hungerPerSecond > 0) priceText = $"FOOD: +{med.hungerPerSecond:0}/S";
                    else if (med.type == ItemType.Drink || med.waterPerSecond > 0) priceText = $"H2O: +{med.waterPerSecond:0}/S";
                    else priceText = $"HP: +{med.healthPerSecond:0}/S";
                }

                // A fresh style is created per card so the size, alignment and gold colour do not
                // alter the shared dim label style.
                GUIStyle priceLblStyle = new GUIStyle(_dimLabelStyle) { fontSize = 10, alignment = TextAnchor.UpperLeft };
                priceLblStyle.normal.textColor = new Color(0.92f, 0.78f, 0.22f, 1f);
                GUI.Label(new Rect(cardProtoRect.x + 6f, cardProtoRect.y + 4f, cardProtoRect.width - 12f, 16f), priceText, priceLblStyle);

                // Thumbnail
                Rect thumbRect = new Rect(cardProtoRect.x + 8f, cardProtoRect.y + 24f, cardProtoRect.width - 16f, 84f);
                // The base icon is the default; a weapon's active skin variant replaces it when
                // that variant has its own icon.
                Texture2D displayIcon = item.icon;
                
                WeaponData wpnVar = item as WeaponData;
                if (wpnVar != null)
                {
                    WeaponSkinVariant clientVar = wpnVar.GetActiveVariant();
                    if (clientVar != null && clientVar.icon != null)
                    {
                        displayIcon = clientVar.icon;
                    }
                }
                
                if (displayIcon != null)
                {
                    // The previous GUI colour is saved and restored so the grey tint for locked
                    // items affects only this thumbnail.
                    Color preColor = GUI.color;
                    if (!unlocked) GUI.color = new Color(0.28f, 0.28f, 0.28f, 0.85f);
                    GUI.DrawTexture(thumbRect, displayIcon, ScaleMode.ScaleToFit);
                    GUI.color = preColor;
                }

                // Overlays for locked weapons
                if (!unlocked)
                {
                    // Locked weapons get a red "LOCKED" caption drawn over the thumbnail area.
                    GUIStyle lockOverlayLbl = new GUIStyle(_pressAnyKeyStyle) { fontSize = 16, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1f) } };
                    GUI.Label(thumbRect, "LOCKED", lockOverlayLbl);
                }

                GUILayout.Space(4f);
                // The selected card's name uses the brighter label style; names wrap within a 30
                // px band at the card's bottom.
                GUIStyle itemLbl = new GUIStyle(isSelectedCard ? _labelStyle : _dimLabelStyle) { fontSize = 12, alignment = TextAnchor.LowerCenter, wordWrap = true, clipping = TextClipping.Overflow };
                GUILayout.Label(item.itemName.ToUpper(), itemLbl, GUILayout.Width(cardW - 12f), GUILayout.Height(30f));

                GUILayout.EndVertical();
                // The rect of the whole card box just closed; it drives both hover detection and
                // the invisible click button.
                Rect finalCardRect = GUILayoutUtility.GetLastRect();

                // Hover is only recorded during repaint, when the layout rects are final.
                if (Event.current.type == EventType.Repaint)
                {
                    if (finalCardRect.Contains(guiMousePos)) tempHoverIdx = overallIdx;
                }

                // An invisible button covering the whole card turns any click on it into a
                // selection; it is created after the card contents so it lies over them.
                bool isClicked = GUI.Button(finalCardRect, GUIContent.none, GUIStyle.none);
                CheckHoverAndClick("arsenal_item_" + overallIdx, isClicked, new Rect?(finalCardRect));
                if (isClicked)
                {
                    // A double click is a second click on the same card within
                    // DOUBLE_CLICK_THRESHOLD seconds of the last one; for example clicks at 10.0 s
                    // and 10.2 s on one card count as a double click when the threshold exceeds
                    // 0.2.
                    float nowTime = Time.time;
                    float timeDiff = nowTime - _lastWpnClickTime;
                    bool isDoubleClick = (_lastClickedWpnIndex == overallIdx && timeDiff < DOUBLE_CLICK_THRESHOLD);
                    
                    // Index and time are recorded after the comparison, so the first click of a
                    // pair only arms the check.
                    _lastClickedWpnIndex = overallIdx;
                    _lastWpnClickTime = nowTime;
                    _selectedArsenalItemIndex = overallIdx;
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                    // Double-clicking opens the skins modal only for unlocked weapons.
                    if (isDoubleClick && item is WeaponData && unlocked)
                    {
                        // The skins modal takes the weapon's position in availableWeapons, not the
                        // catalog index; if the weapon is not found there, or the array is null,
                        // nothing opens.
                        int realWeaponIdx = (availableWeapons != null) ? Array.IndexOf(availableWeapons, item) : -1;
                        if (realWeaponIdx >= 0)
                        {
                            OpenWeaponSkinsSubModal(realWeaponIdx);
                        }
                    }
                }
                // The 12 px gap after each card is the spacing assumed in the column count above.
                GUILayout.Space(12f);

                // Both counters advance once per card, keeping the row break and the overall index
                // in step.
                colCounter++;
                flattenedRunningIdx++;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
        }

        // Closes the catalog scroll view and column before the other columns, matching the Begin
        // calls above.
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        // On repaint the hover sound plays only when the hovered card changes to a real card,
        // compared with the value stored on the previous repaint; moving off all cards is silent.
        if (Event.current.type == EventType.Repaint)
        {
            if (tempHoverIdx != _pendingHoveredArsenalItemIndex && tempHoverIdx >= 0) PlayMenuHover(0.3f);
            // The pending index is stored on every repaint, so -1 is recorded once the mouse
            // leaves the cards.
            _pendingHoveredArsenalItemIndex = tempHoverIdx;
        }

        // --- MIDDLE COLUMN: ITEM PREVIEW PANEL (36%) ---
        GUILayout.Space(18f);

        // The preview follows _hoveredArsenalItemIndex when it is a valid position, otherwise the
        // selected card.
        int effectiveHoverIdx = (_hoveredArsenalItemIndex >= 0 && _hoveredArsenalItemIndex < flattenedItems.Count) ? _hoveredArsenalItemIndex : _selectedArsenalItemIndex;
        // An out-of-range result falls back to the first item; with an empty list the index is 0
        // and the next line yields null.
        if (effectiveHoverIdx < 0 || effectiveHoverIdx >= flattenedItems.Count) effectiveHoverIdx = 0;
        
        ItemData displayedItem = (flattenedItems.Count > 0 && effectiveHoverIdx < flattenedItems.Count) ? flattenedItems[effectiveHoverIdx] : null;
        // The selected card is the comparison baseline for every stat row in the dossier.
        ItemData pinnedItem = (_selectedArsenalItemIndex >= 0 && _selectedArsenalItemIndex < flattenedItems.Count) ? flattenedItems[_selectedArsenalItemIndex] : null;
        // Comparison mode is on only when the previewed item differs from the selected one, which
        // happens while another card is hovered.
        bool isPinned = pinnedItem != null && effectiveHoverIdx != _selectedArsenalItemIndex && pinnedItem != displayedItem;

        bool itemUnlocked = true;
        WeaponData displayWpn = displayedItem as WeaponData;
        if (displayWpn != null)
        {
            itemUnlocked = IsWeaponUnlocked(displayWpn);
        }

        // The preview column is always opened and closed, even with no item, so the layout keeps
        // its width.
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(rightW), GUILayout.Height(rowH));

        if (displayedItem != null)
        {
            GUILayout.Label($"MATERIEL: <color=#F5C839>{displayedItem.itemName.ToUpper()}</color>", _brightHeaderStyle, GUILayout.Height(24f));
            // The valuation comes from EconomyManager's auto-scaled price, formatted with
            // thousands separators.
            GUILayout.Label($"CATEGORY: {displayedItem.type.ToString().ToUpper()} // VALUATION: ${EconomyManager.GetAutoScaledPrice(displayedItem):N0}", _dimLabelStyle, GUILayout.Height(18f));
            GUILayout.Space(4f);

            // The icon area takes the column height minus about 150 px for labels and the button,
            // but never less than 100 px.
            float holoH = Mathf.Max(100f, rowH - 150f);
            Rect holoArea = GUILayoutUtility.GetRect(rightW - 32f, holoH);
            DrawBorderedBox(holoArea, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1.5f);
            DrawBlueprintGrid(holoArea, 38f, new Color(0.18f, 0.28f, 0.2f, 0.28f));

            // Icon choice follows the same skin-variant rule as the catalog cards.
            Texture2D holoTex = displayedItem.icon;
            WeaponData displayWpnVar = displayedItem as WeaponData;
            if (displayWpnVar != null)
            {
                WeaponSkinVariant clientVar = displayWpnVar.GetActiveVariant();
                if (clientVar != null && clientVar.icon != null)
                {
                    holoTex = clientVar.icon;
                }
            }

            if (holoTex != null)
            {
                Color preColor = GUI.color;
                // Locked weapons are tinted grey here too, and the colour is restored straight
                // after drawing.
                if (!itemUnlocked) GUI.color = new Color(0.28f, 0.28f, 0.28f, 0.85f);
                GUI.DrawTexture(new Rect(holoArea.x + 20f, holoArea.y + 20f, holoArea.width - 40f, holoArea.height - 40f), holoTex, ScaleMode.ScaleToFit);
                GUI.color = preColor;
            }

            // Overlay for locked weapons
            if (!itemUnlocked)
            {
                WeaponData lockVar = displayedItem as WeaponData;
                if (lockVar != null)
                {
                    // Locked weapons show text from GetUnlockSourceDescription over the icon area
                    // instead of a plain locked label.
                    string reqDetails = GetUnlockSourceDescription(null, null, lockVar);
                    GUIStyle holoLockLbl = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1f) } };
                    GUI.Label(holoArea, reqDetails, holoLockLbl);
                }
            }

            // Flexible space pushes the action button to the bottom of the preview column.
            GUILayout.FlexibleSpace();

            if (displayedItem is WeaponData)
            {
                if (DrawLayoutBtn("CUSTOMIZE WEAPON SKINS ▶", _btnPrimary, "btn_open_wpn_skins_arsenal", GUILayout.Height(40f)))
                {
                    // The same catalog-to-availableWeapons lookup as the double-click path; an
                    // unknown weapon opens nothing.
                    int realWeaponIdx = (availableWeapons != null) ? Array.IndexOf(availableWeapons, displayedItem) : -1;
                    if (realWeaponIdx >= 0)
                    {
                        OpenWeaponSkinsSubModal(realWeaponIdx);
                    }
                }
            }
            else
            {
                // Non-weapon items show a fixed caption box in place of the skins button.
                GUILayout.Box("MIL-TEC FIELD EQUIPMENT SPECIFICATION", _statCardStyle, GUILayout.Height(40f));
            }
            GUILayout.Space(4f);
        }
        GUILayout.EndVertical();

        // --- DYNAMIC SPECIFICATION DOSSIER (24%) ---
        GUILayout.Space(18f);

        // The dossier column uses the width left over after the other two columns.
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(blueprintW), GUILayout.Height(rowH));

        if (displayedItem != null)
        {
            GUILayout.BeginVertical(_statCardStyle);
            GUILayout.Label("SPECIFICATION DOSSIER", _brightHeaderStyle);
            GUILayout.Space(4f);

            GUILayout.Label($"NOMENCLATURE : <color=#F5C839>{displayedItem.itemName.ToUpper()}</color>", _dimLabelStyle);
            GUILayout.Label($"SUPPLY CLASS : <color=#FFFFFF>{displayedItem.type.ToString().ToUpper()}</color>", _dimLabelStyle);
            GUILayout.Label($"GRID OCCUPY  : <color=#5CD65C>{displayedItem.gridWidth}x{displayedItem.gridHeight} CELLS</color>", _dimLabelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            // The stat scroll view fills the column below the summary card, never shorter than 100
            // px.
            float scrollH = Mathf.Max(100f, rowH - 120f);
            // The BeginScrollView here is closed inside the same if block, so both calls happen
            // only when an item is shown.
            _wpnDossierScrollPos = GUILayout.BeginScrollView(_wpnDossierScrollPos, GUILayout.Width(blueprintW - 28f), GUILayout.Height(scrollH));

            WeaponData itemWpn = displayedItem as WeaponData;
            if (itemWpn != null)
            {
                WeaponData pinWpn = pinnedItem as WeaponData;
                // Each pinned value falls back to the displayed weapon's own value when the
                // selected item is not a weapon, so the rows then compare an item with itself.
                float pinnedDamage = (pinWpn != null) ? pinWpn.damage : itemWpn.damage;
                // fireRate is treated as seconds between shots and turned into rounds per minute,
                // with a small floor that avoids dividing by zero; fireRate 0.1 gives 600 RPM.
                float pinnedRPM = 60f / Mathf.Max(0.001f, itemWpn.fireRate);
                float pinnedROFRPM = (pinWpn != null) ? 60f / Mathf.Max(0.001f, pinWpn.fireRate) : pinnedRPM;
                float pinnedRange = (pinWpn != null) ? pinWpn.range : itemWpn.range;
                float pinnedWeight = (pinWpn != null) ? pinWpn.weightKg : itemWpn.weightKg;

                GUILayout.Label("BALLISTIC PERFORMANCE", _brightHeaderStyle);
                // DrawWpnStatRow gets the label, the displayed and baseline values, the range the
                // bar spans, a unit, a flag that is true for stats such as damage and range but
                // false for weight, spread and recoil, the comparison switch and a number format.
                DrawWpnStatRow("BULLET IMPACT", itemWpn.damage, pinnedDamage, 10f, 120f, "HP", true, isPinned, "0.##");
                DrawWpnStatRow("FIRE RATE", pinnedRPM, pinnedROFRPM, 150f, 1200f, "RPM", true, isPinned, "F0");
                DrawWpnStatRow("EFFECTIVE RANGE", itemWpn.range, pinnedRange, 20f, 150f, "M", true, isPinned, "0.##");
                DrawWpnStatRow("CHASSIS WEIGHT", itemWpn.weightKg, pinnedWeight, 0.5f, 12f, "KG", false, isPinned, "0.0");
                
                GUILayout.Space(6f);
                GUILayout.Label("STABILITY & RECOIL PROFILE", _brightHeaderStyle);
                // Spread multipliers are scaled by 100 so they read as percentages.
                float pinnedSpread = (pinWpn != null) ? pinWpn.hipSpread * 100f : itemWpn.hipSpread * 100f;
                float pinnedVRecoil = (pinWpn != null) ? pinWpn.adsVerticalRecoil : itemWpn.adsVerticalRecoil;
                DrawWpnStatRow("HIPFIRE SPREAD", itemWpn.hipSpread * 100f, pinnedSpread, 1f, 15f, "%", false, isPinned, "0.##");
                DrawWpnStatRow("ADS SPREAD (-35%)", itemWpn.adsSpread * 100f, pinnedSpread * 0.65f, 0.2f, 10f, "%", false, isPinned, "0.##");
                DrawWpnStatRow("ADS VERT RECOIL", itemWpn.adsVerticalRecoil, pinnedVRecoil, 0.05f, 1.5f, "", false, isPinned, "0.##");
            }
            else if (displayedItem.type == ItemType.AmmoBox)
            {
                // Ammo is compared only against a selected item that is also ammo; otherwise the
                // displayed values serve as their own baseline.
                ItemData pinAmmo = (pinnedItem != null && pinnedItem.type == ItemType.AmmoBox) ? pinnedItem : null;
                float pinPen = (pinAmmo != null) ? pinAmmo.ammoPenetration : displayedItem.ammoPenetration;
                // Ammo modifiers are multipliers and are shown as percentages; a damage multiplier
                // of 1.2 reads as 120%.
                float pinDmg = (pinAmmo != null) ? pinAmmo.ammoDamageMultiplier * 100f : displayedItem.ammoDamageMultiplier * 100f;
                float pinVRec = (pinAmmo != null) ? pinAmmo.ammoVerticalRecoilModifier * 100f : displayedItem.ammoVerticalRecoilModifier * 100f;
                float pinHRec = (pinAmmo != null) ? pinAmmo.ammoHorizontalRecoilModifier * 100f : displayedItem.ammoHorizontalRecoilModifier * 100f;
                float pinHip = (pinAmmo != null) ? pinAmmo.ammoHipSpreadModifier * 100f : displayedItem.ammoHipSpreadModifier * 100f;
                float pinAds = (pinAmmo != null) ? pinAmmo.ammoAdsSpreadModifier * 100f : displayedItem.ammoAdsSpreadModifier * 100f;
                float pinCap = (pinAmmo != null) ? pinAmmo.maxCapacity : displayedItem.maxCapacity;

                GUILayout.Label("AMMUNITION & PENETRATION METRICS", _brightHeaderStyle);
                DrawWpnStatRow("AP CLASS (PEN)", displayedItem.ammoPenetration, pinPen, 1f, 6f, "AP", true, isPinned, "F0");
                DrawWpnStatRow("DAMAGE MULTIPLIER", displayedItem.ammoDamageMultiplier * 100f, pinDmg, 40f, 250f, "%", true, isPinned, "F0");
                DrawWpnStatRow("VERTICAL RECOIL", displayedItem.ammoVerticalRecoilModifier * 100f, pinVRec, 20f, 200f, "%", false, isPinned, "F0");
                DrawWpnStatRow("HORIZONTAL RECOIL", displayedItem.ammoHorizontalRecoilModifier * 100f, pinHRec, 20f, 200f, "%", false, isPinned, "F0");
                DrawWpnStatRow("HIPFIRE SPREAD", displayedItem.ammoHipSpreadModifier * 100f, pinHip, 20f, 200f, "%", false, isPinned, "F0");
                DrawWpnStatRow("ADS SPREAD ACC", displayedItem.ammoAdsSpreadModifier * 100f, pinAds, 20f, 200f, "%", false, isPinned, "F0");
                DrawWpnStatRow("PACK CAPACITY", displayedItem.maxCapacity, pinCap, 10f, 100f, "RND", true, isPinned, "F0");
            }
            else if (displayedItem is MagazineData mag)
            {
                // Pattern casts to the selected item's type leave null when types differ, and the
                // ternaries then use the displayed item's values.
                MagazineData pinMag = (pinnedItem as MagazineData);
                float pinCap = (pinMag != null) ? pinMag.maxCapacity : mag.maxCapacity;
                GUILayout.Label("MAGAZINE METRICS", _brightHeaderStyle);
                DrawWpnStatRow("MAG CAPACITY", mag.maxCapacity, pinCap, 5f, 100f, "RND", true, isPinned, "F0");
            }
            else if (displayedItem is ArmorData arm)
            {
                ArmorData pinArm = (pinnedItem as ArmorData);
                float pinDurability = (pinArm != null) ? pinArm.armorDurability : arm.armorDurability;
                float pinAbsorption = (pinArm != null) ? pinArm.damageAbsorptionPercent : arm.damageAbsorptionPercent;
                float pinBlock = (pinArm != null) ? pinArm.fullBlockChancePercent : arm.fullBlockChancePercent;
                float pinSpeed = (pinArm != null) ? pinArm.speedModifierPercent : arm.speedModifierPercent;

                GUILayout.Label("BALLISTIC PROTECTION METRICS", _brightHeaderStyle);
                DrawWpnStatRow("ARMOR DURABILITY", arm.armorDurability, pinDurability, 20f, 250f, "PTS", true, isPinned, "F0");
                DrawWpnStatRow("DAMAGE ABSORPTION", arm.damageAbsorptionPercent, pinAbsorption, 10f, 90f, "%", true, isPinned, "F0");
                DrawWpnStatRow("RICOCHET CHANCE", arm.fullBlockChancePercent, pinBlock, 0f, 50f, "%", true, isPinned, "F0");
                // Mobility impact can be negative, so its bar spans -15% to +10% with one decimal.
                DrawWpnStatRow("MOBILITY IMPACT", arm.speedModifierPercent, pinSpeed, -15f, 10f, "%", true, isPinned, "F1");
            }
            else if (displayedItem is ExplosiveData exp)
            {
                ExplosiveData pinExp = (pinnedItem as ExplosiveData);
                float pinDmg = (pinExp != null) ? pinExp.damage : exp.damage;
                float pinRad = (pinExp != null) ? pinExp.explosionRadius : exp.explosionRadius;
                float pinArmDmg = (pinExp != null) ? pinExp.armorDamage : exp.armorDamage;
                float pinFuse = (pinExp != null) ? pinExp.fuseTime : exp.fuseTime;

                GUILayout.Label("ORDNANCE PERFORMANCE", _brightHeaderStyle);
                DrawWpnStatRow("DETONATION DAMAGE", exp.damage, pinDmg, 20f, 300f, "HP", true, isPinned, "F0");
                DrawWpnStatRow("BLAST RADIUS", exp.explosionRadius, pinRad, 2f, 20f, "M", true, isPinned, "F1");
                DrawWpnStatRow("ARMOR DESTRUCTION", exp.armorDamage, pinArmDmg, 1f, 10f, "AP", true, isPinned, "F0");
                // Fuse delay is flagged false, like weight, spread and recoil.
                DrawWpnStatRow("FUSE DELAY", exp.fuseTime, pinFuse, 0.5f, 6f, "sec", false, isPinned, "F1");
            }
            else if (displayedItem is MedkitData med)
            {
                MedkitData pinMed = (pinnedItem as MedkitData);
                float pinHP = (pinMed != null) ? pinMed.healthPerSecond : med.healthPerSecond;
                float pinStam = (pinMed != null) ? pinMed.staminaRestore : med.staminaRestore;
                float pinHunger = (pinMed != null) ? pinMed.hungerPerSecond : med.hungerPerSecond;
                float pinWater = (pinMed != null) ? pinMed.waterPerSecond : med.waterPerSecond;
                float pinCap = (pinMed != null) ? pinMed.maxCapacity : med.maxCapacity;

                GUILayout.Label("SUSTENANCE & MEDICAL EFFICACY", _brightHeaderStyle);
                // A consumable stat row appears when either the displayed or the selected item has
                // a positive value for it, so a comparison is not hidden by a zero on one side.
                if (med.healthPerSecond > 0 || (pinMed != null && pinMed.healthPerSecond > 0))
                {
                    DrawWpnStatRow("HEALTH RECOVERY", med.healthPerSecond, pinHP, 5f, 80f, "HP/s", true, isPinned, "0.##");
                }
                if (med.staminaRestore > 0 || (pinMed != null && pinMed.staminaRestore > 0))
                {
                    DrawWpnStatRow("STAMINA BOOST", med.staminaRestore, pinStam, 5f, 80f, "SP/s", true, isPinned, "0.##");
                }
                if (med.hungerPerSecond > 0 || (pinMed != null && pinMed.hungerPerSecond > 0))
                {
                    DrawWpnStatRow("NUTRITION RATE", med.hungerPerSecond, pinHunger, 5f, 60f, "FOOD/s", true, isPinned, "0.##");
                }
                if (med.waterPerSecond > 0 || (pinMed != null && pinMed.waterPerSecond > 0))
                {
                    DrawWpnStatRow("HYDRATION RATE", med.waterPerSecond, pinWater, 5f, 60f, "H2O/s", true, isPinned, "0.##");
                }
                // Charge count is always listed for consumables, whatever their effects.
                DrawWpnStatRow("TOTAL CHARGES", med.maxCapacity, pinCap, 10f, 100f, "UNITS", true, isPinned, "F0");
            }
            else if (displayedItem.type == ItemType.Attachment)
            {
                ItemData pinAttach = (pinnedItem != null && pinnedItem.type == ItemType.Attachment) ? pinnedItem : null;
                // Attachment modifiers are multipliers turned into percentage damping: 0.8 gives
                // 20%, and 1.2 gives -20%, an increase.
                float pinVRec = (pinAttach != null) ? (1.0f - pinAttach.verticalRecoilModifier) * 100f : (1.0f - displayedItem.verticalRecoilModifier) * 100f;
                float pinHRec = (pinAttach != null) ? (1.0f - pinAttach.horizontalRecoilModifier) * 100f : (1.0f - displayedItem.horizontalRecoilModifier) * 100f;
                float pinSpread = (pinAttach != null) ? (1.0f - pinAttach.spreadModifier) * 100f : (1.0f - displayedItem.spreadModifier) * 100f;
                float pinDmg = (pinAttach != null) ? pinAttach.damageBonus : displayedItem.damageBonus;

                GUILayout.Label("MODIFICATION & ATTACHMENT METRICS", _brightHeaderStyle);
                GUILayout.Label($"MOUNT ARCHETYPE : <color=#F5C839>{displayedItem.attachmentArchetype.ToString().ToUpper()}</color>", _dimLabelStyle);
                GUILayout.Space(4f);

                DrawWpnStatRow("VERT RECOIL DAMPING", (1.0f - displayedItem.verticalRecoilModifier) * 100f, pinVRec, -30f, 60f, "%", true, isPinned, "F0");
                DrawWpnStatRow("HORIZ RECOIL DAMPING", (1.0f - displayedItem.horizontalRecoilModifier) * 100f, pinHRec, -30f, 60f, "%", true, isPinned, "F0");
                DrawWpnStatRow("SPREAD ACCURACY", (1.0f - displayedItem.spreadModifier) * 100f, pinSpread, -30f, 60f, "%", true, isPinned, "F0");
                // The damage bonus row is shown only when either item has a non-zero bonus.
                if (displayedItem.damageBonus != 0 || (pinAttach != null && pinAttach.damageBonus != 0))
                {
                    DrawWpnStatRow("BALLISTIC DAMAGE BONUS", displayedItem.damageBonus, pinDmg, -5f, 25f, "HP", true, isPinned, "F0");
                }
            }

            GUILayout.Space(8f);
            GUILayout.Label("FIELD RECONNAISSANCE NOTES", _brightHeaderStyle);
            
            // Resolve human-readable description, supporting both custom UI overrides and native item definitions
            string itemDesc = TacticalInventoryUI.GetTacticalItemDescription(displayedItem);
            // Descriptions fall back from the tactical inventory text to the item's own
            // description, then to a fixed default line.
            if (string.IsNullOrEmpty(itemDesc))
            {
                itemDesc = !string.IsNullOrEmpty(displayedItem.description) ? displayedItem.description : "Standard issue equipment requisitioned for sector operations.";
            }
            GUIStyle descStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
            GUILayout.BeginVertical(_statCardStyle);
            GUILayout.Label(itemDesc, descStyle);
            GUILayout.EndVertical();
            
            // Closes the dossier scroll view opened inside this same block.
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();

        // Closes the horizontal group that holds all three columns.
        GUILayout.EndHorizontal();
    }

    #endregion
}
