// path: Scripts/Networking/NetworkMenu.cs
using UnityEngine;
using Unity.Netcode;

public partial class NetworkMenu : NetworkBehaviour
{
    // ==========================================
    // PAGE 2: RESPONSIVE OPERATOR DOSSIERS VIEW
    // ==========================================
    private void DrawMainOperatorsView(float mw, float mh)
    {
        // The header height and the gap below it are taken from mh, and the rest becomes contentH,
        // the one height all three panels share. For example, mh = 600 gives contentH = 600 - 36 -
        // 10 = 554.
        float headerH = 36f;
        float descH = 10f;
        float contentH = mh - headerH - descH;
        
        GUILayout.Label("OPERATIVE DOSSIER & SELECTION MATRIX", _titleStyle, GUILayout.Height(headerH));
        GUILayout.Space(descH);

        GUILayout.BeginHorizontal(GUILayout.Height(contentH));
        
        // The 36 subtracted here matches the two 18-pixel spaces inserted between the left/middle
        // and middle/right panels further down.
        float panelsTotalW = mw - 36f; 
        
        // 40% / 36% split rounded to integers, remainder to the right panel
        float leftW = Mathf.Round(panelsTotalW * 0.40f);
        // The right panel takes whatever is left after rounding, so the three widths always add up
        // exactly to panelsTotalW. For example, panelsTotalW = 1000 gives leftW = 400, midW = 360
        // and rightW = 240.
        float midW  = Mathf.Round(panelsTotalW * 0.36f);
        float rightW = panelsTotalW - leftW - midW; 

        // GRID CONFIG (Clean dynamic wrap based on actual leftW width)
        float cardW = 145f;
        // Column count is how many 145-wide cards plus 12 of spacing fit in leftW after 30 of
        // margin, never below 1. That minimum keeps the modulo in the row-wrap check from dividing
        // by zero. For example, leftW = 400 gives floor(370 / 157) = 2 columns.
        int columns = Mathf.Max(1, Mathf.FloorToInt((leftW - 30f) / (cardW + 12f)));
        // Stays -1 unless a card is under the mouse during this frame's Repaint event, so -1 means
        // nothing hovered.
        int groupHoveredThisFrame = -1;

        GUILayout.BeginVertical(GUILayout.Width(leftW), GUILayout.Height(contentH));
        {
            // The scroll offset is kept in a field so the grid stays scrolled between frames.
            _operatorsScrollPos = GUILayout.BeginScrollView(_operatorsScrollPos, GUILayout.Width(leftW), GUILayout.Height(contentH));
            
            // Read once inside the scroll view, so the position is in the same scrolled content
            // space as the card rects from GetLastRect.
            Vector2 mousePos = Event.current.mousePosition;
            
            // Divisions are visited in enum declaration order, and each one becomes a labelled
            // group holding only the skins of that class.
            foreach (OperatorClass divisionClass in System.Enum.GetValues(typeof(OperatorClass)))
            {
                // Positions in availableSkins are stored, not the skins, because selection, button
                // ids and the hover index all refer to the array position.
                System.Collections.Generic.List<int> divisionIndices = new System.Collections.Generic.List<int>();
                if (availableSkins != null)
                {
                    for (int i = 0; i < availableSkins.Length; i++)
                    {
                        if (availableSkins[i] != null && availableSkins[i].operatorClass == divisionClass)
                        {
                            divisionIndices.Add(i);
                        }
                    }
                }

                // A division with no matching skin is skipped entirely, heading included.
                if (divisionIndices.Count == 0) continue;

                GUILayout.Label($"DIVISION: {divisionClass.ToString().ToUpper()}", _brightHeaderStyle);
                GUILayout.Space(6f);

                GUILayout.BeginHorizontal();
                int placedInRow = 0;

                foreach (int i in divisionIndices)
                {
                    // Closes the row and opens a new one after every full set of columns. With 2
                    // columns, cards 0 and 1 share the first row, and the third card (placedInRow
                    // = 2) starts the second.
                    if (placedInRow > 0 && placedInRow % columns == 0)
                    {
                        GUILayout.EndHorizontal();
                        GUILayout.Space(12f);
                        GUILayout.BeginHorizontal();
                    }

                    SkinData skin = availableSkins[i];
                    // Active means this is the selected operator, whether or not the mouse is over
                    // it.
                    bool isActive = (i == SelectedSkinIndex);
                    bool isUnlocked = IsOperatorUnlocked(skin);

                    var borderRed = new Color(0.55f, 0.20f, 0.20f, 0.85f);
                    var bgRed = new Color(0.14f, 0.08f, 0.08f, 0.90f);
                    // The active colours take precedence, then unlocked, and locked cards get the
                    // red pair.
                    Color borderCol = isActive ? new Color(0.96f, 0.78f, 0.22f, 1f) : (isUnlocked ? new Color(0.25f, 0.35f, 0.28f, 0.85f) : borderRed);
                    Color bgCol = isActive ? new Color(0.18f, 0.25f, 0.16f, 0.98f) : (isUnlocked ? new Color(0.11f, 0.14f, 0.12f, 0.90f) : bgRed);

                    // A small solid texture in the card colour is built here and used as the box
                    // background for this card.
                    Texture2D opTex = MakeTex(2, 2, bgCol);
                    GUIStyle opBoxStyle = new GUIStyle(GUI.skin.box) {
                        normal = { background = opTex },
                        padding = new RectOffset(6, 6, 6, 6)
                    };

                    GUILayout.BeginVertical(opBoxStyle, GUILayout.Width(cardW), GUILayout.Height(175f));
                    
                    // The 125-high thumbnail slot is filled with the border colour, and innerFill
                    // is inset 2 pixels on every side, leaving a 2-pixel frame once the sprite is
                    // drawn over it.
                    Rect renderRect = GUILayoutUtility.GetRect(cardW - 12f, 125f);
                    GUI.DrawTexture(renderRect, MakeTex(2, 2, borderCol));
                    Rect innerFill = new Rect(renderRect.x + 2f, renderRect.y + 2f, renderRect.width - 4f, renderRect.height - 4f);
                    
                    SkinVariant activeVariant = skin.GetActiveVariant();
                    // Thumbnail fallback order is the active variant's portrait, then the
                    // variant's body sprite, then the skin's own portrait.
                    Sprite thumb = (activeVariant != null && activeVariant.portraitSprite != null) ? activeVariant.portraitSprite : 
                                   (activeVariant != null && activeVariant.bodySprite != null) ? activeVariant.bodySprite : skin.portraitSprite;

                    if (thumb != null && thumb.texture != null)
                    {
                        Texture2D tex = thumb.texture;
                        Rect uvRect = thumb.textureRect;
                        // textureRect is in pixels, while DrawTextureWithTexCoords needs 0–1 UVs,
                        // so only the sprite's region of an atlas is drawn. For example, x = 256
                        // on a 1024-wide texture becomes 0.25.
                        Rect uvCoord = new Rect(uvRect.x / tex.width, uvRect.y / tex.height, uvRect.width / tex.width, uvRect.height / tex.height);
                        
                        // GUI.color is global, so it is saved and restored to keep the grey tint
                        // on locked thumbnails from affecting later drawing.
                        Color prevCol = GUI.color;
                        if (!isUnlocked) GUI.color = new Color(0.28f, 0.28f, 0.28f, 0.85f);
                        
                        GUI.DrawTextureWithTexCoords(innerFill, tex, uvCoord);
                        GUI.color = prevCol;
                    }
                    
                    if (!isUnlocked)
                    {
                        var redAccentText = new Color(0.92f, 0.35f, 0.35f, 1f);
                        GUIStyle lockTextStyle = new GUIStyle(_pressAnyKeyStyle) { 
                            fontSize = 16,
                            normal = { textColor = redAccentText }
                        };
                        // Drawn over the thumbnail area, on top of the dimmed sprite.
                        GUI.Label(innerFill, "LOCKED", lockTextStyle);
                    }
                    
                    GUILayout.Space(4f);

                    GUIStyle nameStyle = new GUIStyle(isActive ? _labelStyle : _dimLabelStyle) {
                        fontSize = 13,
                        alignment = TextAnchor.MiddleCenter
                    };
                    // The label width matches the card width minus the box padding (6 + 6).
                    GUILayout.Label(skin.GetBaseOperatorName().ToUpper(), nameStyle, GUILayout.Width(cardW - 12f));
                    
                    GUILayout.EndVertical();

                    // Taken right after EndVertical, this is the rect of the whole card box, which
                    // is then used for hovering and clicking.
                    Rect cardRect = GUILayoutUtility.GetLastRect();
                    // Hover is recorded only on Repaint, when layout rects hold their final
                    // positions.
                    bool isHoveringCard = (Event.current.type == EventType.Repaint && cardRect.Contains(mousePos));
                    if (isHoveringCard)
                    {
                        groupHoveredThisFrame = i;
                    }

                    // An invisible button laid over the card captures clicks without drawing
                    // anything.
                    bool clicked = GUI.Button(cardRect, GUIContent.none, GUIStyle.none);
                    // The id includes the skin index, so each card is tracked separately.
                    CheckHoverAndClick($"op_card_{i}", clicked, cardRect);
                    
                    if (clicked)
                    {
                        if (isUnlocked)
                        {
                            // The delta is computed before the last-click fields are overwritten,
                            // so it is measured against the previous click. A second click on the
                            // same card within DOUBLE_CLICK_THRESHOLD seconds counts as a double
                            // click.
                            float clickDelta = Time.time - _lastOpClickTime;
                            bool isDoubleClick = (_lastClickedOpIndex == i && clickDelta < DOUBLE_CLICK_THRESHOLD);
                            // Updated on every accepted click, so a click on a different card
                            // resets the pairing.
                            _lastClickedOpIndex = i; _lastOpClickTime = Time.time;

                            // Clicks on locked cards fall through and change nothing. An unlocked
                            // click sets the selection, writes it to the profile and saves it when
                            // a profile exists, then sends the skin update.
                            SelectedSkinIndex = i;
                            
                            if (EconomyManager.Profile != null)
                            {
                                EconomyManager.Profile.selectedOperatorIndex = i;
                                EconomyManager.SaveProfile();
                            }

                            SendSkinUpdate();
                            
                            if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                            // DOUBLE-CLICK: OPENS DEDICATED SKINS SUB-MODAL DIRECTLY
                            if (isDoubleClick) OpenOperatorSkinsSubModal(i);
                        }
                    }
                    
                    GUILayout.Space(12f);
                    placedInRow++;
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(16f);
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();
        
        // After the grid is drawn, the hover sound plays only when the hovered card changes to a
        // real card. Because -1 is also stored when the mouse leaves, moving off a card and back
        // onto it plays the sound again.
        if (Event.current.type == EventType.Repaint)
        {
            if (groupHoveredThisFrame != _pendingHoveredOpModalIndex && groupHoveredThisFrame >= 0)
            {
                PlayMenuHover(0.30f);
            }
            _pendingHoveredOpModalIndex = groupHoveredThisFrame;
        }

        GUILayout.Space(18f);

        // ---- MIDDLE PANEL: CALLSIGN DETAILS + CUSTOMIZATION TRIGGERS ----
        int previewIndex = (availableSkins != null && _hoveredOpModalIndex >= 0 && _hoveredOpModalIndex < availableSkins.Length) ? _hoveredOpModalIndex : SelectedSkinIndex;
        // Null when the array is missing or the index is out of range, in which case the middle
        // and right panels draw only their empty boxes.
        var focusedSkin = (availableSkins != null && previewIndex >= 0 && previewIndex < availableSkins.Length) ? availableSkins[previewIndex] : null;
        var savedOperatorSkin = (availableSkins != null && SelectedSkinIndex >= 0 && SelectedSkinIndex < availableSkins.Length) ? availableSkins[SelectedSkinIndex] : null;
        
        bool focusedIsUnlocked = (focusedSkin != null && IsOperatorUnlocked(focusedSkin));
        // True only when previewing an operator other than the saved one; this turns on the stat
        // comparison deltas.
        bool isInspectingAlternate = (focusedSkin != null && savedOperatorSkin != null && previewIndex != SelectedSkinIndex);

        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(midW), GUILayout.Height(contentH));
        {
            if (focusedSkin != null)
            {
                GUILayout.Label("CALLSIGN: <color=#F5C839>" + focusedSkin.GetBaseOperatorName().ToUpper() + "</color>", _brightHeaderStyle, GUILayout.Height(24f));
                GUILayout.Label("DIVISION: <color=#FFFFFF>" + focusedSkin.operatorClass.ToString().ToUpper() + "</color>", _dimLabelStyle, GUILayout.Height(18f));
                GUILayout.Space(6f);

                // The portrait slot takes what is left below the text and button, but never less
                // than 120.
                float slotH = Mathf.Max(120f, contentH - 120f);
                Rect portraitRect = GUILayoutUtility.GetRect(midW - 32f, slotH);
                DrawBorderedBox(portraitRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1.5f);
                DrawBlueprintGrid(portraitRect, 38f, new Color(0.18f, 0.28f, 0.20f, 0.28f));
                
                // Use ACTIVE WEARABLE VARIANT body sprite for inspect preview!
                SkinVariant activeVariantInspect = focusedSkin.GetActiveVariant();
                Sprite previewBody = (activeVariantInspect != null && activeVariantInspect.bodySprite != null) ? activeVariantInspect.bodySprite : 
                                     (activeVariantInspect != null && activeVariantInspect.portraitSprite != null) ? activeVariantInspect.portraitSprite :
                                     (focusedSkin.skinSprite != null ? focusedSkin.skinSprite : focusedSkin.portraitSprite);

                if (previewBody != null && previewBody.texture != null)
                {
                    Texture2D tex = previewBody.texture;
                    Rect uvRect = previewBody.textureRect;
                    // The aspect ratio comes from the sprite's own rect, not the whole texture.
                    float spriteAspect = uvRect.width / uvRect.height;
                    
                    // The sprite is first fitted by height with a 30-pixel margin, and if too wide
                    // it is refitted by width. For example, in a 300×400 slot an aspect of 2 gives
                    // 370×740, which is too wide, so it becomes 270×135, centred in the slot.
                    float drawH = portraitRect.height - 30f;
                    float drawW = drawH * spriteAspect;
                    
                    if (drawW > portraitRect.width - 30f)
                    {
                        drawW = portraitRect.width - 30f;
                        drawH = drawW / spriteAspect;
                    }
                    
                    Rect fitDisplay = new Rect(
                        portraitRect.x + (portraitRect.width - drawW) * 0.5f,
                        portraitRect.y + (portraitRect.height - drawH) * 0.5f,
                        drawW, drawH
                    );
                    
                    Rect uvCoord = new Rect(uvRect.x / tex.width, uvRect.y / tex.height, uvRect.width / tex.width, uvRect.height / tex.height);
                    
                    Color prevCol = GUI.color;
                    if (!focusedIsUnlocked) GUI.color = new Color(0.28f, 0.28f, 0.28f, 0.85f);
                    
                    // The final argument enables alpha blending, so transparent sprite pixels show
                    // the grid behind.
                    GUI.DrawTextureWithTexCoords(fitDisplay, tex, uvCoord, true);
                    GUI.color = prevCol;
                }
                
                if (!focusedIsUnlocked)
                {
                    var redAccentText2 = new Color(0.92f, 0.35f, 0.35f, 1f);
                    GUIStyle lockTextStyle2 = new GUIStyle(_pressAnyKeyStyle) { 
                        fontSize = 18,
                        normal = { textColor = redAccentText2 }
                    };
                    // Locked operators get their unlock-source text centred over the whole
                    // portrait slot.
                    GUI.Label(portraitRect, GetUnlockSourceDescription(focusedSkin), lockTextStyle2);
                }

                GUILayout.Space(8f);

                if (focusedIsUnlocked)
                {
                    // Opens the skins sub-modal for the previewed operator, which can differ from
                    // the selected one.
                    if (DrawLayoutBtn("CUSTOMIZE OPERATIVE SKINS ▶", _btnPrimary, "btn_open_skins_sub", GUILayout.Height(40f)))
                    {
                        OpenOperatorSkinsSubModal(previewIndex);
                    }
                }
                else
                {
                    var redAccentText3 = new Color(0.92f, 0.35f, 0.35f, 1f);
                    
                    GUIStyle lockedActionStyle = new GUIStyle(_cardBoxStyle) {
                        alignment = TextAnchor.MiddleCenter,
                        fontSize = 15,
                        normal = { 
                            textColor = redAccentText3
                        }
                    };
                    GUILayout.Box("LOCKED IN BATTLEPASS / MISSIONS", lockedActionStyle, GUILayout.Height(46f));
                }
            }
        }
        GUILayout.EndVertical();

        GUILayout.Space(18f);
        
        // ---- RIGHT PANEL: SPECIALIST STATS & MASTERY MATRIX ----
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(rightW), GUILayout.Height(contentH));
        {
            if (focusedSkin != null)
            {
                GUILayout.BeginVertical(_statCardStyle);
                GUILayout.Label("PERSONNEL DOSSIER", _brightHeaderStyle);
                GUILayout.Space(4f);
                GUILayout.Label("CALLSIGN : <color=#F5C839>" + focusedSkin.GetBaseOperatorName().ToUpper() + "</color>", _dimLabelStyle);
                GUILayout.Label("NAME     : <color=#FFFFFF>" + focusedSkin.GetFullName().ToUpper() + "</color>", _dimLabelStyle);
                GUILayout.Label($"AGE      : <color=#F5C839>{focusedSkin.age} YEARS</color>", _dimLabelStyle);
                GUILayout.Label("DIVISION : <color=#5CD65C>" + focusedSkin.operatorClass.ToString().ToUpper() + "</color>", _dimLabelStyle);
                GUILayout.EndVertical();
                
                GUILayout.Space(6f);

                // The stats scroll area fills the remaining height but never drops below 100.
                float statsScrollH = Mathf.Max(100f, contentH - 120f); 
                _opDossierScrollPos = GUILayout.BeginScrollView(_opDossierScrollPos, GUILayout.Width(rightW - 28f), GUILayout.Height(statsScrollH));
                
                GUILayout.Label("BIOMETRIC ATTRIBUTES", _brightHeaderStyle);

                // Each "held" value comes from the saved operator, falling back to the focused
                // one. With no saved operator the difference is zero, and hasCompare is false
                // anyway.
                float heldHealthBonus = (savedOperatorSkin != null) ? savedOperatorSkin.hpBonus : focusedSkin.hpBonus;
                // The min and max bounds passed per stat set where the bar reads empty and full.
                DrawOpStatRow("MAX HEALTH", focusedSkin.hpBonus, heldHealthBonus, 80f, 250f, "HP", true, isInspectingAlternate);
                float heldStamBonus = (savedOperatorSkin != null) ? savedOperatorSkin.staminaBonus : focusedSkin.staminaBonus;
                DrawOpStatRow("TACTICAL STAMINA", focusedSkin.staminaBonus, heldStamBonus, 80f, 250f, "SP", true, isInspectingAlternate);
                float heldRegen = (savedOperatorSkin != null) ? savedOperatorSkin.staminaRegenBase : focusedSkin.staminaRegenBase;
                DrawOpStatRow("STAMINA RECOVERY", focusedSkin.staminaRegenBase, heldRegen, 5.0f, 30.0f, "SP/s", true, isInspectingAlternate);
                
                float heldWalkSpeed = (savedOperatorSkin != null) ? savedOperatorSkin.walkSpeedBase : focusedSkin.walkSpeedBase;
                DrawOpStatRow("COMBAT WALK", focusedSkin.walkSpeedBase, heldWalkSpeed, 1.5f, 6.0f, "m/s", true, isInspectingAlternate);
                
                float heldSprintSpeed = (savedOperatorSkin != null) ? savedOperatorSkin.sprintSpeedBase : focusedSkin.sprintSpeedBase;
                DrawOpStatRow("SPRINT PACE", focusedSkin.sprintSpeedBase, heldSprintSpeed, 3.0f, 9.0f, "m/s", true, isInspectingAlternate);
                
                float heldAimSettle = (savedOperatorSkin != null) ? savedOperatorSkin.aimSettleDuration : focusedSkin.aimSettleDuration;
                // higherIsBetter is false here, so a shorter settle time counts as an improvement.
                DrawOpStatRow("AIM SETTLE TIME", focusedSkin.aimSettleDuration, heldAimSettle, 0.1f, 2.0f, "sec", false, isInspectingAlternate);

                GUILayout.Space(6f);
                GUILayout.Label("WEAPON SPECIALIZATION MATRIX", _brightHeaderStyle);
                
                // Proficient categories are shown in green with a star; the rest are shown with
                // red multipliers.
                foreach (var m in focusedSkin.GetAllEffectiveMasteries())
                {
                    string currentMline = m.category.ToString().ToUpper();
                    if (m.isProficient)
                    {
                        GUILayout.Label($"<color=#5CD65C>★ [{currentMline}]</color> DMG: <color=#5CD65C>x{m.damageMult:0.##}</color> | REC: <color=#5CD65C>x{m.recoilMult:0.##}</color> | SPR: <color=#5CD65C>x{m.spreadMult:0.##}</color> | ADS: <color=#5CD65C>x{m.adsSpeedMult:0.##}</color>", _dimLabelStyle);
                    }
                    else
                    {
                        GUILayout.Label($"<color=#888888>• [{currentMline}]</color> DMG: <color=#FF4444>x{m.damageMult:0.##}</color> | REC: <color=#FF4444>x{m.recoilMult:0.##}</color> | SPR: <color=#FF4444>x{m.spreadMult:0.##}</color> | ADS: <color=#FF4444>x{m.adsSpeedMult:0.##}</color>", _dimLabelStyle);
                    }
                }
                
                GUILayout.Space(8f);
                GUILayout.Label("COMBAT RECORD SUMMARY", _brightHeaderStyle);
                // A null description becomes empty. Longer texts are cut to 120 characters,
                // trailing whitespace is trimmed, and "..." is appended, so a 200-character text
                // shows 120 or fewer characters plus the ellipsis.
                string rawText = focusedSkin.description ?? "";
                int limitChars = 120;
                bool overflows = rawText.Length > limitChars;
                string clippedText = overflows ? rawText.Substring(0, limitChars).TrimEnd() + "..." : rawText;
                GUILayout.BeginVertical(_statCardStyle);
                GUIStyle compactDescStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
                GUILayout.Label(clippedText, compactDescStyle);
                GUILayout.EndVertical();
                
                // The full dossier button appears only when the text was clipped.
                if (overflows)
                {
                    GUILayout.Space(4f);
                    // UNIFIED DOSSIER BUTTON — routes via _nextModalState
                    if (DrawLayoutBtn("[ VIEW FULL DOSSIER ]", _btnSecondary, "btn_open_fulldesc", GUILayout.Height(28f)))
                    {
                        _fullDescTitle = focusedSkin.GetBaseOperatorName().ToUpper() + " // PERSONNEL DOSSIER";
                        _fullDescBody = rawText;
                        // The modal's scroll is reset to the top each time it opens. The modal
                        // switch is queued through _nextModalState instead of being applied
                        // mid-draw.
                        _fullDescScrollPos = Vector2.zero;
                        _nextModalState = ModalState.FullDesc;
                    }
                }
                GUILayout.EndScrollView();
            }
        }
        GUILayout.EndVertical();
        
        GUILayout.EndHorizontal();
    }

    private void DrawOpStatRow(string label, float activeVal, float baseVal,
                               float minBound, float maxBound, string unit,
                               bool higherIsBetter, bool hasCompare)
    {
        // A positive diff means the inspected operator's value is larger than the held one.
        float diff = activeVal - baseVal;
        // Deltas show only when comparing, and differences of 0.001 or less are treated as equal,
        // avoiding float noise.
        bool hasDelta = hasCompare && Mathf.Abs(diff) > 0.001f;

        // Better and worse depend on direction, and when values are equal both are false.
        bool isBetter  = higherIsBetter ? (activeVal > baseVal) : (activeVal < baseVal);
        bool isWorse   = higherIsBetter ? (activeVal < baseVal) : (activeVal > baseVal);

        var valueColor = new Color(0.92f, 0.88f, 0.78f, 1f);
        string deltaText = "";

        if (hasDelta)
        {
            if (isBetter)
            {
                valueColor = new Color(0.28f, 0.88f, 0.44f, 1f);
                // Improvements always show as a positive amount. For aim settle, active 0.5
                // against held 0.8 gives diff -0.3, shown as "+0.3 ▲".
                deltaText = $" <color=#5CD65C>[+{Mathf.Abs(diff):0.##} ▲]</color>";
            }
            else if (isWorse)
            {
                valueColor = new Color(0.92f, 0.32f, 0.32f, 1f);
                // Regressions show the signed diff. For health, 100 against 150 gives "-50 ▼"; for
                // aim settle, 1.0 against 0.5 gives "+0.5 ▼".
                deltaText = $" <color=#FF4444>[{(diff > 0 ? "+" : "")}{diff:0.##} ▼]</color>";
            }
        }

        GUILayout.BeginVertical(_statCardStyle, GUILayout.Height(36f));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _dimLabelStyle, GUILayout.Width(140f));
        GUIStyle valStyle = new GUIStyle(_labelStyle) { 
            fontSize = 13, 
            normal = { textColor = valueColor },
            alignment = TextAnchor.MiddleRight
        };
        GUILayout.Label($"{activeVal:0.##} {unit}{deltaText}", valStyle);
        GUILayout.EndHorizontal();

        // The value is normalised into 0–1 for the bar. For example, 165 HP between 80 and 250
        // gives 85 / 170 = 0.5. The Max guard avoids dividing by zero when the bounds are equal,
        // and values outside the range are clamped.
        float t = Mathf.Clamp01((activeVal - minBound) / Mathf.Max(0.001f, maxBound - minBound));
        var barBgColor = new Color(0.16f, 0.20f, 0.17f, 0.75f);
        Rect statRect = GUILayoutUtility.GetRect(220f, 4f);
        // The bar is nudged up 2 pixels to sit closer to the value text.
        statRect.y -= 2f; 
        // The bar is drawn in 16 segments in the same colour as the value text, so better or worse
        // stats are tinted to match.
        DrawSegmentedBar(statRect, t, valueColor, barBgColor, 16, 2f);
        GUILayout.EndVertical();
        GUILayout.Space(2f);
    }

    // ==========================================
    // PAGE 4: COMPLETE SCROLLING DOSSIER MODAL OVERLAY
    // ==========================================
    private void DrawFullDescriptionModal(float vw, float vh)
    {
        // A full-screen box behind the panel covers the view while the dossier is open.
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);

        float panelW = 720f;
        float panelH = 500f;
        // The fixed 720×500 panel is centred in the view.
        Rect descRect = new Rect((vw - panelW) * 0.5f, (vh - panelH) * 0.5f, panelW, panelH);
        
        DrawBorderedBox(descRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.08f, 0.10f, 0.09f, 0.98f), 2.0f);
        
        // Layout content sits in a 24-pixel inset inside the bordered panel.
        GUILayout.BeginArea(new Rect(descRect.x + 24f, descRect.y + 24f, descRect.width - 48f, descRect.height - 48f));
        GUILayout.BeginVertical();
        
        GUILayout.Label(_fullDescTitle, _brightHeaderStyle);
        GUILayout.Space(6f);
        // A 1-pixel-high rect drawn as a bordered box forms the divider under the title.
        DrawBorderedBox(GUILayoutUtility.GetRect(panelW - 48f, 1f), new Color(0.25f, 0.35f, 0.28f, 0.6f), Color.clear, 1f);
        GUILayout.Space(12f);

        // The body scrolls in a fixed 310-high area, and its offset is reset whenever the dossier
        // is opened.
        _fullDescScrollPos = GUILayout.BeginScrollView(_fullDescScrollPos, GUILayout.Height(310f));
        GUIStyle fullBodyStyle = new GUIStyle(_labelStyle) { 
            fontSize = 16, 
            wordWrap = true, 
            alignment = TextAnchor.UpperLeft 
        };
        GUILayout.Label(_fullDescBody, fullBodyStyle);
        GUILayout.EndScrollView();

        // Flexible space pushes the close button to the bottom of the panel area.
        GUILayout.FlexibleSpace();
        // CLOSE DOSSIER RETURNS TO THE OPERATORS MODAL
        if (DrawLayoutBtn("CLOSE DOSSIER", _btnPrimary, "btn_close_fulldesc", GUILayout.Height(46f)))
        {
            // Closing queues a return to the Operators modal instead of closing all modals.
            _nextModalState = ModalState.Operators;
        }
        
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }
}
