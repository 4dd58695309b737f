/*
 * Draws a tabbed settings dialog with Unity's immediate-mode GUI, rebuilding the whole layout on
 * every call: dim overlay, centred frame, three tab buttons, a vertical scroll view and a footer
 * button. Widgets read and write fields of the partial class directly, and _settingsCategoryTab
 * picks which one of the three content branches is laid out. A few changes take effect at once
 * (FOV through SetFieldOfView, render-scale presets through SetRenderScale, the FPS counter
 * through EconomyManager.SaveProfile, key bindings through TryApplyBinding). The rest are only
 * stored until the footer button calls ApplyAndSaveAllSettings and CrosshairSettings.Save and then
 * sets _nextModalState to None. Every Begin call must be matched by its End call on every branch,
 * because the closing calls after the branches are shared by all tabs.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Collections;
using Unity.Netcode.Components;
using UnityEngine.AI;

[RequireComponent(typeof(NetworkManager))]
[RequireComponent(typeof(UnityTransport))]
public partial class NetworkMenu : NetworkBehaviour
{
    // === Tabbed Settings Telemetry Audio Modal UI Renderer ===
    public void DrawSettingsModal(float vw, float vh)
    {
        // The overlay is drawn first because IMGUI draws in call order, so everything after this
        // call lands on top of the dimmed background.
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        
        // The dialog is capped at 1220 by 840 but keeps at least a 30px margin on each side of
        // smaller screens; for example, vw 1280 gives boxW 1220, while vw 1000 gives 940.
        float boxW = Mathf.Min(1220f, vw - 60);
        float boxH = Mathf.Min(840f, vh - 60);
        // Centres the frame; at 1920x1080 with boxW 1220 and boxH 840 this gives x 350 and y 120.
        Rect r = new Rect((vw - boxW) * 0.5f, (vh - boxH) * 0.5f, boxW, boxH);
        // The frame is painted with a green first color, a near-black second color and 2f before
        // any layout begins, so the layout content sits inside it.
        DrawBorderedBox(r, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);
        
        float pad = 20f;
        // With boxW 1220 the content width is 1180, which is 20px padding on each side.
        float cw = r.width - (pad * 2);
        // All GUILayout positions that follow are relative to this area, which starts 16px below
        // the frame top and is 30px shorter than the frame; it stays open until the EndArea at the
        // end.
        GUILayout.BeginArea(new Rect(r.x + pad, r.y + 16f, cw, r.height - 30f));
        GUILayout.Label("TACTICAL COMMAND // SYSTEM CONFIGURATION", _titleStyle, GUILayout.Height(30f));
        GUILayout.Space(8f);
        
        // 3 Column Layout Selector Tabs
        GUILayout.BeginHorizontal();
        // The three tabs share the row minus the two 8px gaps between them; cw 1180 gives (1180 -
        // 16) / 3 = 388 per tab.
        float tabW = (cw - 16f) / 3f;
        // Switching to a different tab resets the scroll position to the top. Clicking the tab
        // that is already active keeps the current scroll position.
        if (DrawLayoutBtn("1. AUDIO TELEMETRY", _settingsCategoryTab == 0 ? _tabActiveStyle : _tabInactiveStyle, "sett_tab_audio", GUILayout.Width(tabW), GUILayout.Height(38f))) { if (_settingsCategoryTab != 0) _settingsScrollPos = Vector2.zero; _settingsCategoryTab = 0; }
        GUILayout.Space(8f);
        if (DrawLayoutBtn("2. DISPLAY & OPTICS (FOV)", _settingsCategoryTab == 1 ? _tabActiveStyle : _tabInactiveStyle, "sett_tab_disp", GUILayout.Width(tabW), GUILayout.Height(38f))) { if (_settingsCategoryTab != 1) _settingsScrollPos = Vector2.zero; _settingsCategoryTab = 1; }
        GUILayout.Space(8f);
        if (DrawLayoutBtn("3. TACTICAL CONTROLS", _settingsCategoryTab == 2 ? _tabActiveStyle : _tabInactiveStyle, "sett_tab_ctrl", GUILayout.Width(tabW), GUILayout.Height(38f))) { if (_settingsCategoryTab != 2) _settingsScrollPos = Vector2.zero; _settingsCategoryTab = 2; }
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
        
        // The custom slider styles are used only when they exist and have a background texture;
        // otherwise the skin defaults keep the sliders visible.
        GUIStyle sTrack = (_sliderTrackStyle != null && _sliderTrackStyle.normal.background != null) ? _sliderTrackStyle : GUI.skin.horizontalSlider;
        GUIStyle sThumb = (_sliderThumbStyle != null && _sliderThumbStyle.normal.background != null) ? _sliderThumbStyle : GUI.skin.horizontalSliderThumb;
        
        // 175px of the frame height is kept for the title, tabs, footer and spacing, so boxH 840
        // leaves a 665px scroll region.
        float scrollH = boxH - 175f;
        
        // The horizontal offset is forced to zero on every call, and the horizontal scrollbar
        // style is GUIStyle.none, so the content can only scroll vertically.
        _settingsScrollPos.x = 0f;
        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Width(cw), GUILayout.Height(scrollH));
        
        // The content is 36px narrower than the scroll view to leave room for the vertical
        // scrollbar; cw 1180 gives 1144, and twoColW is then (1144 - 30) / 2 = 557 per column.
        float scrollContentW = cw - 36f;
        float twoColW = (scrollContentW - 30f) * 0.5f;
        
        GUILayout.BeginVertical(GUILayout.Width(scrollContentW));
        
        // Only one branch runs per call, and each branch balances its own Begin/End pairs before
        // the shared EndVertical and EndScrollView.
        if (_settingsCategoryTab == 0)
        {
            // Compact 3-Column Audio Telemetry Categorization
            DrawCompactAudio3ColCard("MOVEMENT AUDIO CHANNELS", ref _myVol, "LOCAL OPERATIVE", ref _teamVol, "SQUAD ALLIED", ref _enemyMoveVol, "HOSTILE THREATS", scrollContentW - 10f, sTrack, sThumb);
            // Each card receives three volume fields by ref, so slider changes inside the helper
            // are written straight back into these fields; cards are 10px narrower than the
            // content.
            DrawCompactAudio3ColCard("COMBAT & IMPACT CHANNELS", ref _myHitVol, "LOCAL HIT CONFIRM", ref _teamHitVol, "SQUAD IMPACTS", ref _enemyHitVol, "HOSTILE DAMAGE", scrollContentW - 10f, sTrack, sThumb);
            DrawCompactAudio3ColCard("BALLISTIC WEAPONS AUDIO", ref _myWpnVol, "PRIMARY FIREARMS", ref _teamWpnVol, "SQUAD GUNFIRE", ref _enemyWpnVol, "HOSTILE COMBAT", scrollContentW - 10f, sTrack, sThumb);
            DrawCompactAudio3ColCard("INTERFACE & INTERACTION", ref _uiVol, "UI CLICKS / SFX", ref _uiHoverVol, "UI HOVER SOUNDS", ref _worldEnvVol, "WORLD AMBIENT", scrollContentW - 10f, sTrack, sThumb);
            
            // Premium Ballistics & Acoustics Subgroup
            DrawCompactAudio3ColCard("BALLISTIC ACOUSTICS & LAYERS", ref _bulletFlybyVol, "BULLET FLYBY / WHIZZ", ref _shellCasingVol, "SHELL CASING DROPS", ref _surfaceImpactVol, "SURFACE LAYER IMPACTS", scrollContentW - 10f, sTrack, sThumb);
            
            // The ordnance and concussion card has its own helper but gets the same width and
            // slider styles as the cards above it.
            DrawOrdnanceAndConcussionAudioCard(scrollContentW - 10f, sTrack, sThumb);
        }
        else if (_settingsCategoryTab == 1)
        {
            // Tab 2: Optics & Display (FOV)
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("TACTICAL FIELD OF VIEW (FOV)", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            // A new right-aligned copy of the header style is made on each call to right-align the
            // value readout.
            var rightSlVal1 = new GUIStyle(_brightHeaderStyle) { alignment = TextAnchor.MiddleRight };
            // The value uses rich-text color tags and is rounded for display, so an FOV of 74.6 is
            // shown as 75°.
            GUILayout.Label($"<color=#F5C839>{Mathf.RoundToInt(_fieldOfView)}°</color>", rightSlVal1, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            
            GUILayout.BeginVertical(_sliderBoxStyle);
            float prevFOV = _fieldOfView;
            // The slider clamps FOV to 50–115.
            _fieldOfView = GUILayout.HorizontalSlider(_fieldOfView, 50f, 115f, sTrack, sThumb, GUILayout.ExpandWidth(true));
            // SetFieldOfView is called only when the slider moved by more than 0.01, so frames
            // where nothing changed do not re-apply the value.
            if (Mathf.Abs(_fieldOfView - prevFOV) > 0.01f) SetFieldOfView(_fieldOfView);
            GUILayout.EndVertical();
            
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // A preset is highlighted only when the FOV is approximately equal to it, so a dragged
            // value such as 75.3 does not light the 75° button.
            if (DrawLayoutBtn("60° TACTICAL", Mathf.Approximately(_fieldOfView, 60f) ? _tabActiveStyle : _compactBtnStyle, "btn_fov_60", GUILayout.Height(30f))) SetFieldOfView(60f);
            GUILayout.Space(6f);
            if (DrawLayoutBtn("75° STANDARD", Mathf.Approximately(_fieldOfView, 75f) ? _tabActiveStyle : _compactBtnStyle, "btn_fov_75", GUILayout.Height(30f))) SetFieldOfView(75f);
            GUILayout.Space(6f);
            if (DrawLayoutBtn("90° ASSAULT", Mathf.Approximately(_fieldOfView, 90f) ? _tabActiveStyle : _compactBtnStyle, "btn_fov_90", GUILayout.Height(30f))) SetFieldOfView(90f);
            GUILayout.Space(6f);
            if (DrawLayoutBtn("105° ULTRA WIDE", Mathf.Approximately(_fieldOfView, 105f) ? _tabActiveStyle : _compactBtnStyle, "btn_fov_105", GUILayout.Height(30f))) SetFieldOfView(105f);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            
            DrawCrosshairCustomizationCard(scrollContentW, _settingsBoxStyle, _settingsLabelStyle, sTrack, sThumb);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label("DISPLAY PRESENTATION MODE", _settingsLabelStyle);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Only the mode index 0, 1 or 2 is stored here; nothing in this method changes the
            // window itself.
            if (DrawLayoutBtn("EXCLUSIVE FULLSCREEN", _windowMode == 0 ? _tabActiveStyle : _btnSecondary, "btn_win_full", GUILayout.Height(32f))) _windowMode = 0;
            GUILayout.Space(8f);
            if (DrawLayoutBtn("BORDERLESS WINDOW", _windowMode == 1 ? _tabActiveStyle : _btnSecondary, "btn_win_borderless", GUILayout.Height(32f))) _windowMode = 1;
            GUILayout.Space(8f);
            if (DrawLayoutBtn("WINDOWED", _windowMode == 2 ? _tabActiveStyle : _btnSecondary, "btn_win_windowed", GUILayout.Height(32f))) _windowMode = 2;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            
            GUILayout.Space(8f);
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label("ACTIVE MONITOR / DISPLAY", _settingsLabelStyle);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // The index stops at 0 at the low end; the ">" button stops it at GetDisplayCount() -
            // 1.
            if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_disp_prev", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedDisplayIndex = Mathf.Max(0, _selectedDisplayIndex - 1);
            GUILayout.Label(GetDisplayName(_selectedDisplayIndex), _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
            if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_disp_next", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedDisplayIndex = Mathf.Min(GetDisplayCount() - 1, _selectedDisplayIndex + 1);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(twoColW));
            GUILayout.Label("SCREEN RESOLUTION", _settingsLabelStyle);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_res_prev", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedResIndex = Mathf.Max(0, _selectedResIndex - 1);
            // This read happens between the two arrow buttons, which clamp the index into 0 to
            // Length - 1, so it stays in range as long as the index started in range.
            Vector2Int curRes = _commonResolutions[_selectedResIndex];
            GUILayout.Label($"{curRes.x} x {curRes.y}", _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
            if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_res_next", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedResIndex = Mathf.Min(_commonResolutions.Length - 1, _selectedResIndex + 1);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(twoColW));
            GUILayout.Label("TARGET REFRESH RATE", _settingsLabelStyle);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_hz_prev", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedHzIndex = Mathf.Max(0, _selectedHzIndex - 1);
            int curHz = _availableRefreshRates[_selectedHzIndex];
            // A rate of zero or less is shown as UNCAPPED instead of a Hz figure.
            GUILayout.Label(curHz > 0 ? $"{curHz} HZ" : "UNCAPPED", _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
            if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_hz_next", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedHzIndex = Mathf.Min(_availableRefreshRates.Length - 1, _selectedHzIndex + 1);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("RENDER SCALE & AMD FSR 1.0", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            var rightSlVal = new GUIStyle(_brightHeaderStyle) { alignment = TextAnchor.MiddleRight };
            GUILayout.Label($"<color=#F5C839>{Mathf.RoundToInt(_renderScale * 100f)}%</color>", rightSlVal, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            GUILayout.BeginVertical(_sliderBoxStyle);
            float prevScale = _renderScale;
            // The render-scale slider runs from 0.5 to 1.0.
            _renderScale = GUILayout.HorizontalSlider(_renderScale, 0.5f, 1.0f, sTrack, sThumb);
            // FSR is recomputed only when the slider actually moved, so a manual FSR toggle is not
            // overwritten on idle frames.
            if (Mathf.Abs(_renderScale - prevScale) > 0.001f)
            {
                // Any scale below 0.99 turns FSR on; for example, 0.95 turns it on and 1.0 turns
                // it off.
                _useFSR = _renderScale < 0.99f;
            }
            GUILayout.EndVertical();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Preset buttons go through SetRenderScale with an explicit FSR flag instead of the
            // 0.99 slider rule.
            if (DrawLayoutBtn("100% NATIVE", Mathf.Approximately(_renderScale, 1.00f) ? _tabActiveStyle : _compactBtnStyle, "btn_scale_100", GUILayout.Height(28f))) SetRenderScale(1.00f, false);
            GUILayout.Space(4f);
            if (DrawLayoutBtn("ULTRA (77%)", Mathf.Approximately(_renderScale, 0.77f) ? _tabActiveStyle : _compactBtnStyle, "btn_scale_77", GUILayout.Height(28f))) SetRenderScale(0.77f, true);
            GUILayout.Space(4f);
            if (DrawLayoutBtn("BALANCED (67%)", Mathf.Approximately(_renderScale, 0.67f) ? _tabActiveStyle : _compactBtnStyle, "btn_scale_67", GUILayout.Height(28f))) SetRenderScale(0.67f, true);
            GUILayout.Space(4f);
            if (DrawLayoutBtn("PERF (50%)", Mathf.Approximately(_renderScale, 0.50f) ? _tabActiveStyle : _compactBtnStyle, "btn_scale_50", GUILayout.Height(28f))) SetRenderScale(0.50f, true);
            GUILayout.Space(8f);
            string fsrTgl = _useFSR ? "FSR: <color=#5CD65C>[ON]</color>" : "FSR: <color=#888888>[OFF]</color>";
            // Flips FSR regardless of the current scale; the next slider movement recomputes it
            // from the scale.
            if (DrawLayoutBtn(fsrTgl, _btnSecondary, "btn_fsr_toggle", GUILayout.Width(110f), GUILayout.Height(28f))) _useFSR = !_useFSR;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(twoColW));
            // Any vsync count above zero counts as enabled. A click writes only 0 or 1, so a
            // stored value such as 2 becomes 0.
            bool vsyncEnabled = _vsyncCount > 0;
            GUILayout.Label("VERTICAL SYNC", _settingsLabelStyle);
            GUILayout.Space(4f);
            if (DrawLayoutBtn(vsyncEnabled ? "VSYNC: ENABLED" : "VSYNC: DISABLED", vsyncEnabled ? _tabActiveStyle : _btnSecondary, "btn_vsync_toggle", GUILayout.Height(30f)))
            {
                _vsyncCount = vsyncEnabled ? 0 : 1;
            }
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(twoColW));
            // With no profile loaded, the counter shows as disabled and clicking it does nothing.
            bool fpsEnabled = EconomyManager.Profile != null && EconomyManager.Profile.showFPS;
            GUILayout.Label("FPS COUNTER DISPLAY", _settingsLabelStyle);
            GUILayout.Space(4f);
            if (DrawLayoutBtn(fpsEnabled ? "FPS COUNTER: [ENABLED]" : "FPS COUNTER: [DISABLED]", fpsEnabled ? _tabActiveStyle : _btnSecondary, "fps_toggle_net", GUILayout.Height(30f)))
            {
                // Unlike the other display options, this flag is written to the profile and saved
                // immediately.
                if (EconomyManager.Profile != null) { EconomyManager.Profile.showFPS = !EconomyManager.Profile.showFPS; EconomyManager.SaveProfile(); }
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.BeginVertical(_sliderBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("MOUSE SENSITIVITY", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            var rightSlVal2 = new GUIStyle(_brightHeaderStyle) { alignment = TextAnchor.MiddleRight };
            GUILayout.Label($"<color=#F5C839>{_mouseSens:F2}</color>", rightSlVal2, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            // Sensitivity is clamped to 0.1–5.0 and written on every call without a change check;
            // the readout shows two decimals.
            _mouseSens = GUILayout.HorizontalSlider(_mouseSens, 0.1f, 5.0f, sTrack, sThumb);
            GUILayout.EndVertical();
            
            // Closes the box opened before the vsync and FPS row, which also contains the mouse
            // sensitivity slider.
            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.BeginVertical(_settingsBoxStyle);
            // All four ADS multipliers below share the 0.1–3.0 range and reuse the right-aligned
            // readout style made for mouse sensitivity.
            GUILayout.Label("// TACTICAL ADS SENSITIVITY MATRIX (PER OPTIC MAGNIFICATION)", _settingsLabelStyle);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            
            // Two fixed-width columns per row; the FlexibleSpace between them pushes them to the
            // left and right edges.
            GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(twoColW));
            GUILayout.BeginHorizontal();
            GUILayout.Label("ADS 1.0x (IRON SIGHTS)", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label($"<color=#F5C839>{_adsSens1x:F2}x</color>", rightSlVal2, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            _adsSens1x = GUILayout.HorizontalSlider(_adsSens1x, 0.1f, 3.0f, sTrack, sThumb);
            GUILayout.EndVertical();
            
            GUILayout.FlexibleSpace();
            
            GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(twoColW));
            GUILayout.BeginHorizontal();
            GUILayout.Label("ADS 1.2x (REFLEX / HOLO)", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label($"<color=#F5C839>{_adsSens1_2x:F2}x</color>", rightSlVal2, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            _adsSens1_2x = GUILayout.HorizontalSlider(_adsSens1_2x, 0.1f, 3.0f, sTrack, sThumb);
            GUILayout.EndVertical();
            
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            
            GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(twoColW));
            GUILayout.BeginHorizontal();
            GUILayout.Label("ADS 4.0x (ACOG / LPVO)", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label($"<color=#F5C839>{_adsSens4x:F2}x</color>", rightSlVal2, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            _adsSens4x = GUILayout.HorizontalSlider(_adsSens4x, 0.1f, 3.0f, sTrack, sThumb);
            GUILayout.EndVertical();
            
            GUILayout.FlexibleSpace();
            
            GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(twoColW));
            GUILayout.BeginHorizontal();
            GUILayout.Label("ADS 8.0x (SNIPER SCOPES)", _settingsLabelStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label($"<color=#F5C839>{_adsSens8x:F2}x</color>", rightSlVal2, GUILayout.Width(80f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            _adsSens8x = GUILayout.HorizontalSlider(_adsSens8x, 0.1f, 3.0f, sTrack, sThumb);
            GUILayout.EndVertical();
            
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
        }
        else if (_settingsCategoryTab == 2)
        {
            // Tab 3: Tactical Controls (Rebindable Key Bindings Panel)
            
            // Interactive rebind listener interceptor
            if (_rebindingAction != PlayerInputBindings.CombatAction.None)
            {
                // While a rebind is pending, the current event is checked before any row is drawn,
                // so the captured input is used up before any button in this pass can react to it.
                Event ev = Event.current;
                if (ev != null)
                {
                    if (ev.isKey && ev.type == EventType.KeyDown)
                    {
                        // Every key press is forwarded, Escape included; what happens to that key
                        // is decided inside TryApplyBinding.
                        TryApplyBinding(ev.keyCode);
                        // Marking the event used stops controls laid out later in this pass from
                        // also handling the key.
                        ev.Use();
                    }
                    else if (ev.isMouse && ev.type == EventType.MouseDown)
                    {
                        // Only mouse buttons 2 to 6 are captured, each mapped to the matching
                        // KeyCode (button 2 to Mouse2). Left and right clicks (0 and 1) are not
                        // consumed and still reach the buttons below.
                        if (ev.button == 2)
                        {
                            TryApplyBinding(KeyCode.Mouse2);
                            ev.Use();
                        }
                        else if (ev.button == 3)
                        {
                            TryApplyBinding(KeyCode.Mouse3);
                            ev.Use();
                        }
                        else if (ev.button == 4)
                        {
                            TryApplyBinding(KeyCode.Mouse4);
                            ev.Use();
                        }
                        else if (ev.button == 5)
                        {
                            TryApplyBinding(KeyCode.Mouse5);
                            ev.Use();
                        }
                        else if (ev.button == 6)
                        {
                            TryApplyBinding(KeyCode.Mouse6);
                            ev.Use();
                        }
                    }
                }
            }

            // Conflict alert indicator
            bool showConflict = _conflictTimer > 0f;
            // The timer counts down only on Repaint events, so it ticks once per drawn frame
            // instead of once per layout or input event. It uses unscaled time, so it keeps
            // counting while time scale is zero.
            if (showConflict && Event.current != null && Event.current.type == EventType.Repaint)
            {
                _conflictTimer -= Time.unscaledDeltaTime;
            }
            // Visibility is read before the decrement, so the banner disappears on the frame after
            // the timer reaches zero.
            if (showConflict)
            {
                GUILayout.BeginVertical(_conflictBoxStyle);
                // The stored conflict text is wrapped in red bold rich-text tags.
                GUILayout.Label("<color=#FF4444><b>⚠ " + _conflictMessage + "</b></color>", _brightHeaderStyle);
                GUILayout.Label("<color=#FFAAAA>PLEASE SELECT A DIFFERENT KEY OR REASSIGN THE CONFLICTING ACTION FIRST.</color>", _dimLabelStyle);
                GUILayout.EndVertical();
                GUILayout.Space(8f);
            }

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label("OPERATOR MANUAL & TACTICAL KEY BINDINGS", _brightHeaderStyle);
            GUILayout.Label("CLICK ON ANY COMBAT KEY TO REBIND. PRESS ESCAPE TO CANCEL. FIXED SYSTEM CONTROLS REMAIN PROTECTED.", _dimLabelStyle);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (DrawLayoutBtn("RESET ALL TO DEFAULT", _btnSecondary, "btn_reset_controls_net", GUILayout.Width(220f), GUILayout.Height(36f)))
            {
                // Resetting also cancels any pending rebind and clears the conflict timer, so no
                // stale capture or banner remains afterwards.
                PlayerInputBindings.ResetToDefaults();
                _rebindingAction = PlayerInputBindings.CombatAction.None;
                _conflictTimer = 0f;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(8f);

            // Rebindable rows
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveForward, "TACTICAL MOVE FORWARD");
            // Rows are drawn in the order listed; each rebindable row is keyed by a CombatAction
            // value.
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveBackward, "TACTICAL MOVE BACKWARD");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveLeft, "STRAFE LEFT");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveRight, "STRAFE RIGHT");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Sprint, "TACTICAL OMNI-SPRINT (FORWARD, SIDES, BACKWARD)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Crouch, "CROUCH / TACTICAL SLIDE (DURING SPRINT)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Jump, "JUMP / VAULT OVER OBSTACLES (IN RELAXED STANCE)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.LeanLeft, "TACTICAL LEAN LEFT");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.LeanRight, "TACTICAL LEAN RIGHT");
            
            // Fixed rows
            DrawFixedControlRow("MOUSE", "LOOK / FREE AIM (RELAXED LOW-READY)");
            // Fixed rows only display a key label and a description and take no binding, so they
            // are interleaved with the rebindable rows purely for display order.
            DrawFixedControlRow("HOLD RIGHT CLICK", "COMBAT READY STANCE (RAISE WEAPON)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.ADS, "AIM DOWN SIGHTS (ADS PRECISION & OPTICS ZOOM)");
            DrawFixedControlRow("LEFT CLICK", "DISCHARGE FIREARM (REQUIRES READY STANCE [HOLD RMB])");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Reload, "RELOAD SERVICE WEAPON");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.FireMode, "CYCLE FIRE MODE (SEMI / BURST / AUTO)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Slot1, "EQUIP PRIMARY WEAPON / SORT RUCK (IN INVENTORY)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Slot2, "EQUIP SECONDARY WEAPON / TOGGLE AUTO-LOAD (IN INVENTORY)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Slot3, "EQUIP SIDEARM (PISTOL)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot4, "QUICK USE RIG POUCH [4] (MEDS / RATIONS / STIMS)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot5, "QUICK USE RIG POUCH [5] (MEDS / RATIONS / STIMS)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot6, "QUICK USE RIG POUCH [6] (MEDS / RATIONS / STIMS)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot7, "QUICK USE RIG POUCH [7] (MEDS / RATIONS / STIMS)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot8, "QUICK USE RIG POUCH [8] (MEDS / RATIONS / STIMS)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Interact, "INTERACT / RESCUE CIVILIAN / SEARCH CORPSE / LOOT CASH");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Tactical, "DEPLOY TACTICAL ORDNANCE (GRENADE / MINE / UTILITY)");
            DrawRebindableControlRow(PlayerInputBindings.CombatAction.Inventory, "OPEN / CLOSE TACTICAL RUCK & INVENTORY WORKBENCH");
            DrawFixedControlRow("RIGHT CLICK (IN RUCK)", "CONTEXT ACTIONS / INTERRUPT PACKING OR TREATMENT");
            DrawFixedControlRow("ESC", "OPEN / CLOSE IN-GAME PAUSE MENU & RESUME COMBAT");
        }
        
        // These closing calls run for every tab and match the BeginVertical and BeginScrollView
        // opened before the tab branches.
        GUILayout.EndVertical();
        GUILayout.EndScrollView();
        GUILayout.Space(10f);
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Only the label differs on the controls tab; the button runs the same save-and-close
        // action on every tab.
        string footerLabel = (_settingsCategoryTab == 2) ? "CLOSE SETTINGS [ RETURN TO LOBBY ]" : "SAVE PROFILE & APPLY SETTINGS";
        if (DrawLayoutBtn(footerLabel, _btnPrimary, "btn_sett_save", GUILayout.Width(440f), GUILayout.Height(44f)))
        {
            // General settings are applied and saved first, then the crosshair settings. The
            // dialog is closed last by requesting ModalState.None through _nextModalState rather
            // than changing the current state directly.
            ApplyAndSaveAllSettings();
            CrosshairSettings.Save();
            _nextModalState = ModalState.None;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        // Matches the BeginArea that positioned the padded content inside the frame.
        GUILayout.EndArea();
    }
}
