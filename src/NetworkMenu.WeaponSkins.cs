/*
 * Draws three parts of the menu with Unity's immediate-mode GUI: a weapon stat row with a
 * comparison tag and fill bar, a camouflage screen for the weapon chosen by _selectedWeaponIndex,
 * and a direct-IP connect modal. The camouflage screen lays skin cards out in a scrolling grid and
 * shows a preview pane for the hovered or inspected card. On Repaint it stores the hovered card in
 * _pendingHoveredWeaponVariantIndex, while highlighting and preview read
 * _hoveredWeaponVariantIndex. Equipping writes the skin id to EconomyManager.Profile and saves it.
 * Navigation sets _nextModalState instead of switching screens directly.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using System.Net.Sockets;
using System.Collections.Generic;

public partial class NetworkMenu : NetworkBehaviour
{
    private void DrawWpnStatRow(string label, float activeVal, float baseVal, float minBound, float maxBound, string unit, bool higherIsBetter, bool hasCompare, string format = "0.##")
    {
        float diff = activeVal - baseVal;
        // Gaps of 0.001 or less count as equal, so float rounding noise shows no tag.
        bool showDiff = hasCompare && Mathf.Abs(diff) > 0.001f;
        
        // With higherIsBetter false the test flips. For active 8 and base 10, diff is -2 but the
        // row counts as better.
        bool isBetter = higherIsBetter ? (activeVal > baseVal) : (activeVal < baseVal);
        bool isWorse = higherIsBetter ? (activeVal < baseVal) : (activeVal > baseVal);

        // This neutral colour stays in use when there is no comparison or the values match.
        Color valColor = new Color(0.92f, 0.88f, 0.78f, 1f);
        string diffText = "";
        if (showDiff)
        {
            if (isBetter)
            {
                valColor = new Color(0.28f, 0.88f, 0.44f, 1f);
                // Better values show the size of the change with a plus sign. In the 8 versus 10
                // lower-is-better case this prints "[+2 ▲]" even though diff is negative.
                diffText = $" <color=#5CD65C>[+{(diff > 0 ? diff : -diff).ToString(format)} \u25b2]</color>";
            }
            else if (isWorse)
            {
                valColor = new Color(0.92f, 0.32f, 0.32f, 1f);
                // Worse values keep the raw sign. Lower-is-better with active 12 and base 10 gives
                // "[+2 ▼]" in red.
                diffText = $" <color=#FF4444>[{(diff > 0 ? "+" + diff.ToString(format) : diff.ToString(format))} \u25bc]</color>";
            }
        }
        
        GUILayout.BeginVertical(_statCardStyle, GUILayout.Height(36));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _dimLabelStyle, GUILayout.Width(140));
        
        // A new style is built on each call because the text colour depends on the comparison
        // result.
        GUIStyle valStyle = new GUIStyle(_labelStyle)
        {
            fontSize = 13,
            normal = { textColor = valColor },
            alignment = TextAnchor.MiddleRight
        };
        GUILayout.Label(activeVal.ToString(format) + " " + unit + diffText, valStyle);
        
        GUILayout.EndHorizontal();
        
        // The bar fill is the value's position between the bounds. With bounds 0 and 100, an
        // active value of 40 gives 0.4. The Max guard stops a divide by zero when the bounds are
        // equal. Clamp01 pins values outside the bounds to an empty or full bar.
        float ratio = Mathf.Clamp01((activeVal - minBound) / Mathf.Max(0.001f, (maxBound - minBound)));
        Rect barRect = GUILayoutUtility.GetRect(220, 4);
        // Moves the bar up 2 pixels toward the text row above it.
        barRect.y -= 2;
        DrawSegmentedBar(barRect, ratio, valColor, new Color(0.16f, 0.20f, 0.17f, 0.75f), 16, 2f);
        
        GUILayout.EndVertical();
        GUILayout.Space(2);
    }

    private void DrawWeaponSkinsSubView(float mw, float mh)
    {
        // With no weapons nothing is drawn, not even the back button.
        if (availableWeapons == null || availableWeapons.Length == 0) return;
        // A stale selection falls back to the first weapon, and the field keeps the corrected
        // value.
        if (_selectedWeaponIndex < 0 || _selectedWeaponIndex >= availableWeapons.Length) _selectedWeaponIndex = 0;
        WeaponData weapon = availableWeapons[_selectedWeaponIndex];

        GUIStyle headLabel = new GUIStyle(_subTitleStyle) { fontSize = 20, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        GUILayout.Label($"CUSTOM CAMOUFLAGE // <color=#F5C839>{weapon.itemName.ToUpper()}</color> ({weapon.category.ToString().ToUpper()})", headLabel);
        GUILayout.Space(12);

        List<WeaponSkinVariant> skins = weapon.skins;
        // Weapons with no skins get a one-card default list. It is rebuilt on each call and never
        // stored on the weapon.
        if (skins == null || skins.Count == 0)
        {
            skins = new List<WeaponSkinVariant>
            {
                new WeaponSkinVariant { skinId = "weapon_default", skinName = "Standard Issue", icon = weapon.icon }
            };
        }

        // Resets the inspected card if the list is now shorter than the saved index.
        if (_inspectWeaponVariantIndex < 0 || _inspectWeaponVariantIndex >= skins.Count) _inspectWeaponVariantIndex = 0;

        float totalContentH = mh - 130f;
        float totalContentW = mw - 36f;
        float leftWidth = Mathf.Round(totalContentW * 0.5f);
        float rightWidth = totalContentW - leftWidth;
        
        float itemWidth = 155f;
        // Columns fit into the left half. For leftWidth 500, (500 - 30) / 169 = 2.78, which floors
        // to 2. The Max keeps at least one column, so the modulo below never divides by zero.
        int columns = Mathf.Max(1, Mathf.FloorToInt((leftWidth - 30f) / (itemWidth + 14f)));

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(leftWidth));
        _weaponSkinsScrollPos = GUILayout.BeginScrollView(_weaponSkinsScrollPos, GUILayout.Width(leftWidth), GUILayout.Height(totalContentH));
        
        GUILayout.BeginHorizontal();
        int currentInRow = 0;
        int hoveredResult = -1;
        
        for (int i = 0; i < skins.Count; i++)
        {
            // Starts a new row after every full set of columns. The currentInRow > 0 check stops
            // an empty row before the first card.
            if (currentInRow > 0 && currentInRow % columns == 0)
            {
                GUILayout.EndHorizontal();
                GUILayout.Space(14);
                GUILayout.BeginHorizontal();
            }
            
            WeaponSkinVariant skin = skins[i];
            // A valid hover index takes priority over the clicked card for the gold highlight.
            int activeHoveredIndex = (_hoveredWeaponVariantIndex >= 0 && _hoveredWeaponVariantIndex < skins.Count) ? _hoveredWeaponVariantIndex : _inspectWeaponVariantIndex;
            
            // The first card and the two default ids are unlocked without a profile. Any other
            // skin needs its id in the profile's unlockedSkins. With no profile, only those
            // defaults are unlocked.
            bool isSkinUnlocked = (i == 0) || skin.skinId == "weapon_default" || skin.skinId == "default" || 
                                  (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(skin.skinId));
            bool isInspected = (i == activeHoveredIndex);
            
            Color skinBorderColor = isInspected ? new Color(0.96f, 0.78f, 0.22f, 1f) : isSkinUnlocked ? new Color(0.25f, 0.35f, 0.28f, 0.85f) : new Color(0.55f, 0.20f, 0.20f, 0.85f);
            Color skinBgColor = isInspected ? new Color(0.20f, 0.22f, 0.14f, 0.95f) : new Color(0.11f, 0.14f, 0.12f, 0.85f);
            // A small solid-colour texture is made for each card on every GUI pass.
            Texture2D skinCardBg = MakeTex(2, 2, skinBgColor);

            GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { normal = { background = skinCardBg }, padding = new RectOffset(6, 6, 6, 6) }, GUILayout.Width(itemWidth), GUILayout.Height(165));
            
            Rect imgRect = GUILayoutUtility.GetRect(itemWidth - 12, 115);
            // Hover is checked on the image first and then on the whole card after the group
            // closes.
            if (imgRect.Contains(Event.current.mousePosition)) hoveredResult = i;
            GUI.DrawTexture(imgRect, MakeTex(2, 2, skinBorderColor));
            Rect innerImgRect = new Rect(imgRect.x + 2, imgRect.y + 2, imgRect.width - 4, imgRect.height - 4);
            
            Texture2D displayIcon = skin.icon != null ? skin.icon : weapon.icon;
            if (displayIcon != null)
            {
                Color oldColor = GUI.color;
                // Locked icons are drawn darkened. GUI.color is restored afterwards so later
                // drawing keeps its normal tint.
                if (!isSkinUnlocked) GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.85f);
                GUI.DrawTexture(innerImgRect, displayIcon, ScaleMode.ScaleToFit);
                GUI.color = oldColor;
            }
            
            if (!isSkinUnlocked)
            {
                GUIStyle lockStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 16, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1f) } };
                GUI.Label(innerImgRect, "LOCKED", lockStyle);
            }
            
            GUILayout.Space(4);
            GUIStyle skinLabelStyle = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUILayout.Label(skin.GetFormattedName(), skinLabelStyle, GUILayout.Width(itemWidth - 12));
            GUILayout.EndVertical();
            
            // GetLastRect returns the rect of the vertical group just closed, so the click area
            // covers the whole card.
            Rect skinHitRect = GUILayoutUtility.GetLastRect();
            if (skinHitRect.Contains(Event.current.mousePosition)) hoveredResult = i;
            // With GUIStyle.none the button draws nothing and only catches clicks over the card.
            bool skinClicked = GUI.Button(skinHitRect, GUIContent.none, GUIStyle.none);
            CheckHoverAndClick("wpn_var_" + i, skinClicked, skinHitRect);
            
            if (skinClicked)
            {
                float now = Time.time;
                // A double-click means the same card index clicked again within
                // DOUBLE_CLICK_THRESHOLD seconds of Time.time. A click on a different card resets
                // the pairing.
                bool isDoubleClick = (_lastClickedWpnSkinVarIndex == i) && ((now - _lastWpnSkinVarClickTime) < DOUBLE_CLICK_THRESHOLD);
                
                _lastClickedWpnSkinVarIndex = i;
                _lastWpnSkinVarClickTime = now;
                _inspectWeaponVariantIndex = i;
                
                // A single click only inspects the card. A double-click also equips it, but only
                // when both the skin and its base weapon are unlocked.
                if (isDoubleClick && isSkinUnlocked && IsWeaponUnlocked(weapon))
                {
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.SetEquippedWeaponSkinId(weapon.itemName, skin.skinId);
                        EconomyManager.SaveProfile();
                    }
                }
            }
            
            GUILayout.Space(14);
            currentInRow++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        
        // The hover result is stored only on Repaint. The hover sound plays when the pointer lands
        // on a new card, and moving off all cards (-1) plays nothing.
        if (Event.current.type == EventType.Repaint)
        {
            if (hoveredResult != _pendingHoveredWeaponVariantIndex && hoveredResult >= 0) PlayMenuHover(0.3f);
            _pendingHoveredWeaponVariantIndex = hoveredResult;
        }

        // The preview follows the same hover-then-inspected rule as the highlight, with card 0 as
        // the last fallback.
        int previewIndex = (_hoveredWeaponVariantIndex >= 0 && _hoveredWeaponVariantIndex < skins.Count) ? _hoveredWeaponVariantIndex : _inspectWeaponVariantIndex;
        if (previewIndex < 0 || previewIndex >= skins.Count) previewIndex = 0;

        GUILayout.Space(24);

        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(rightWidth), GUILayout.Height(totalContentH));
        if (previewIndex >= 0 && previewIndex < skins.Count)
        {
            WeaponSkinVariant iv = skins[previewIndex];
            // This is the same unlock rule as the grid, applied to the previewed card.
            bool isSkinUnlocked = (previewIndex == 0) || iv.skinId == "weapon_default" || iv.skinId == "default" || 
                                  (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(iv.skinId));

            GUILayout.Label($"CAMOUFLAGE: <color=#F5C839>{iv.GetFormattedName().ToUpper()}</color>", _brightHeaderStyle);
            GUILayout.Label("CHASSIS: " + weapon.itemName.ToUpper(), _dimLabelStyle);
            GUILayout.Space(6);
            
            // The image area leaves 130 pixels of the column for the headers and the equip
            // controls below.
            float ivH = totalContentH - 130f;
            Rect ivRect = GUILayoutUtility.GetRect(rightWidth - 30f, ivH);
            DrawBorderedBox(ivRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1.5f);
            DrawBlueprintGrid(ivRect, 38f, new Color(0.18f, 0.28f, 0.20f, 0.28f));
            
            Texture2D displayIcon = iv.icon != null ? iv.icon : weapon.icon;
            if (displayIcon != null)
            {
                Color oldColor = GUI.color;
                if (!isSkinUnlocked) GUI.color = new Color(0.28f, 0.28f, 0.28f, 0.85f);
                Rect imgRect = new Rect(ivRect.x + 20, ivRect.y + 20, ivRect.width - 40, ivRect.height - 40);
                GUI.DrawTexture(imgRect, displayIcon, ScaleMode.ScaleToFit);
                GUI.color = oldColor;
            }
            
            if (!isSkinUnlocked)
            {
                GUIStyle lockStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1f) } };
                // Locked skins show text from GetUnlockSourceDescription over the preview.
                GUI.Label(ivRect, GetUnlockSourceDescription(null, iv.skinId, weapon), lockStyle);
            }

            GUILayout.Space(8);
            GUILayout.FlexibleSpace();
            if (isSkinUnlocked)
            {
                bool itemUnlocked = IsWeaponUnlocked(weapon);
                // With no profile the equipped id counts as "weapon_default", so that default card
                // reads as equipped.
                bool isEquipped = (EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(weapon.itemName) : "weapon_default") == iv.skinId;
                
                // A skin is not offered for equipping until its base weapon is unlocked.
                if (!itemUnlocked)
                {
                    GUILayout.Label("<color=#FF8800>BASE WEAPON NOT ACQUIRED</color>", _brightHeaderStyle);
                    GUILayout.Label("Unlock base chassis to equip custom skin patterns.", _dimLabelStyle);
                }
                else if (isEquipped)
                {
                    GUILayout.Label("<color=#5CD65C>CURRENTLY FIELD EQUIPPED</color>", _brightHeaderStyle);
                }
                else
                {
                    // The equip button appears only for an unlocked skin on an owned weapon that
                    // is not already equipped. It saves the profile and plays the click sound if
                    // one is assigned.
                    if (DrawLayoutBtn("EQUIP CAMOUFLAGE", _btnPrimary, "btn_equip_inspected_wpn_skin", GUILayout.Height(48)))
                    {
                        if (EconomyManager.Profile != null)
                        {
                            EconomyManager.Profile.SetEquippedWeaponSkinId(weapon.itemName, iv.skinId);
                            EconomyManager.SaveProfile();
                        }
                        if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                    }
                }
            }
            else
            {
                GUILayout.Label("<color=#FF4444>CAMOUFLAGE PATTERN IS LOCKED</color>", _brightHeaderStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.Space(10);
        GUILayout.BeginHorizontal(GUILayout.Height(44));
        // Sets the next modal state rather than changing screens in the middle of drawing.
        if (DrawLayoutBtn("< RETURN TO ARSENAL", _btnSecondary, "btn_wpn_skins_back", GUILayout.Width(220), GUILayout.Height(44))) _nextModalState = ModalState.Weapons;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
    
    private void DrawIPModal(float vw, float vH)
    {
        // A full-screen overlay box sits behind the centred dialog.
        GUI.Box(new Rect(0, 0, vw, vH), "", _modalOverlayStyle);
        float w = 520, h = 290;
        // Centres the fixed 520 by 290 dialog. For a 1920 by 1080 view the dialog starts at (700,
        // 395).
        Rect modalRect = new Rect((vw - w) * 0.5f, (vH - h) * 0.5f, w, h);
        DrawBorderedBox(modalRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.08f, 0.10f, 0.09f, 0.98f), 2f);

        // Content is inset 24 pixels inside the bordered box.
        GUILayout.BeginArea(new Rect(modalRect.x + 24, modalRect.y + 24, modalRect.width - 48, modalRect.height - 48));
        GUILayout.BeginVertical();
        GUILayout.Label("CONNECT VIA DIRECT IP", _labelStyle);
        GUILayout.Space(16);
        
        // While an attempt is running, the text field and buttons are hidden, so a second connect
        // cannot be started from here.
        if (_isAttemptingConnection)
        {
            GUILayout.Label("CONNECTING TO " + _ipAddress + "...", _dimLabelStyle);
            // Shows the seconds left as CONNECTION_TIMEOUT minus _connectionTimer, to one decimal
            // place.
            GUILayout.Label($"TIMEOUT IN: {(CONNECTION_TIMEOUT - _connectionTimer):F1}s", _dimLabelStyle);
        }
        else
        {
            GUILayout.Label("HOST IP ADDRESS:", _dimLabelStyle);
            // TextField returns the edited text each pass, so it must be written back to keep what
            // the user typed.
            _ipAddress = GUILayout.TextField(_ipAddress, _inputStyle, GUILayout.Height(40));
            
            GUILayout.Space(25);
            GUILayout.BeginHorizontal();
            if (DrawLayoutBtn("< CANCEL", _btnSecondary, "btn_ip_back", GUILayout.Width(210), GUILayout.Height(48))) _nextModalState = ModalState.None;
            GUILayout.FlexibleSpace();
            // Starts ConnectSequence as a coroutine on this behaviour.
            if (DrawLayoutBtn("CONNECT", _btnPrimary, "btn_ip_accept", GUILayout.Width(210), GUILayout.Height(48))) StartCoroutine(ConnectSequence());
            GUILayout.EndHorizontal();
        }
        
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
}
