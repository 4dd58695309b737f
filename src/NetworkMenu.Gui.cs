/*
 * Runs the menu's per-frame logic and draws it with Unity's immediate-mode GUI. Update handles a
 * debug squad toggle, the press-any-key step into the lobby (starting a host if not yet
 * networked), a client connection timeout, and a return to the title screen once networking has
 * stopped during a match. OnGUI builds its styles on first use, applies queued modal changes,
 * scales everything to a fixed virtual height, and draws the screen that matches _currentState.
 * The two methods share _currentState and IsGameActive: Update changes them, and OnGUI reads a
 * snapshot of them on each pass.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

public partial class NetworkMenu : NetworkBehaviour
{
    /// <summary>
    /// Runs the frame's steps in a fixed order: audio, the debug toggle, squad visuals, the
    /// title-screen key check, the connection timeout, then the in-game exit check.
    /// </summary>
    private void Update()
    {
        // Menu loop audio is updated on every frame, whatever the state.
        UpdateMenuLoopAudio();

        // ===== БЫСТРОЕ ЗАПОЛНЕНИЕ ПОЛНОГО ОТРЯДА =====
        if (debugSquadTesting && (_currentState == MenuState.PressAnyKey || _currentState == MenuState.MainLobby) && !IsGameActive)
        {
            // F3 counts only when debugSquadTesting is on, the state is PressAnyKey or MainLobby,
            // and no game is active.
            if (Input.GetKeyDown(KeyCode.F3))
            {
                _debugSquadActive = !_debugSquadActive;
                // A new random squad is made only when the toggle turns on; turning it off does
                // not clear or rebuild the squad.
                if (_debugSquadActive) RandomizeDebugSquad();
                
                if (menuClickSound != null && _menuAudio != null)
                {
                    // The pitch marks which way the toggle went, higher for on and lower for off.
                    // Nothing in this method sets the pitch back, so it stays on _menuAudio after
                    // this.
                    _menuAudio.pitch = _debugSquadActive ? 1.25f : 0.85f;
                    _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                }
            }
        }

        // Runs after the toggle, so a squad toggled on this frame is shown in the same frame.
        Update3DSquadVisuals();

        bool isPressAnyKeyState = (_currentState == MenuState.PressAnyKey);

        // Press Any Button to Enter Main Lobby (Only in Menu)
        if (isPressAnyKeyState)
        {
            // Mouse buttons are tested as well as Input.anyKeyDown, so a click also leaves the
            // title screen.
            if (Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            {
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                _currentState = MenuState.MainLobby;

                // Auto-start host if not already networking
                if (_networkManager != null && !_networkManager.IsClient && !_networkManager.IsServer)
                {
                    // A host is started only when the NetworkManager is neither client nor server,
                    // so an existing session is kept when this screen is reached again.
                    StartCoroutine(HostSequence(false));
                }
            }
        }

        if (_isAttemptingConnection)
        {
            // Time is counted only while a connection attempt is flagged.
            _connectionTimer += Time.deltaTime;
            if (_connectionTimer >= CONNECTION_TIMEOUT)
            {
                // Shutdown happens only if the client is still not connected at the timeout. If it
                // did connect, this block leaves the flag set, so the comparison runs again on
                // every later frame while the flag stays set.
                if (!_networkManager.IsConnectedClient)
                {
                    _networkManager.Shutdown();
                    _isAttemptingConnection = false;
                    // The loading screen is hidden only on this timeout path.
                    if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
                }
            }
        }

        // Автовыход из боя
        if (_currentState == MenuState.InGame && !_networkManager.IsClient && !_networkManager.IsServer)
        {
            // Once the NetworkManager is neither client nor server during a match, the menu
            // returns to the title screen. The next key press there starts a host again.
            _currentState = MenuState.PressAnyKey;
            IsGameActive = false;
            
            IsEscMenuOpen = false;
            _msgSetupDone = false; // Сброс для коррекного отображения поиска хоста
            
            // Unlocks and shows the cursor so the menu screens can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Builds every GUIStyle once, guarded by _stylesInitialized. It reads GUI.skin, which Unity
    /// allows only during OnGUI, so it is called from OnGUI and not from Update.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInitialized) return;

        // Palette
        Color accentGold = new Color(0.96f, 0.78f, 0.22f, 1f);
        Color bodyText = new Color(0.88f, 0.85f, 0.75f, 1f);
        Color panelMain = new Color(0.08f, 0.1f, 0.09f, 0.98f);
        Color panelCard = new Color(0.12f, 0.15f, 0.13f, 0.92f);
        Color panelOverlay = new Color(0.03f, 0.04f, 0.03f, 0.92f);
        Color brightWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color dimLabelText = new Color(0.68f, 0.76f, 0.7f, 1f);

        // Boxes
        _screenBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.05f, 0.07f, 0.06f, 1f)) } };
        _modalOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, panelOverlay) } };
        _panelMainStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, panelMain) } };
        _cardBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, panelCard) } };
        _statCardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.1f, 0.13f, 0.11f, 0.95f)) }, padding = new RectOffset(12, 12, 8, 8) };

        // Labels
        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = accentGold } };
        _subTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = bodyText } };
        _brightHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = accentGold } };
        _centeredHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = accentGold } };
        _pressAnyKeyStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = brightWhite } };
        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = brightWhite }, richText = true };
        // With no word wrap and Overflow clipping, long text runs past the label's rect and is
        // neither wrapped nor cut off.
        _dimLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = dimLabelText }, richText = true };

        // Buttons
        _btnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.92f, 0.74f, 0.18f, 1f)), textColor = Color.black },
            hover = { background = MakeTex(2, 2, new Color(1f, 0.84f, 0.28f, 1f)), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.78f, 0.6f, 0.12f, 1f)), textColor = Color.black },
            fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };
        _btnSecondary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.18f, 0.95f)), textColor = bodyText },
            hover = { background = MakeTex(2, 2, new Color(0.24f, 0.34f, 0.26f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 1f)), textColor = accentGold },
            fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(10, 10, 5, 5)
        };

        // NAV Bar Tab Buttons
        _navBtnStyle = new GUIStyle(_btnSecondary) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow, padding = new RectOffset(6, 6, 8, 8) };
        // The nav styles copy the secondary and primary buttons, so the active tab looks like a
        // primary button and the inactive ones like secondary buttons.
        _navBtnActiveStyle = new GUIStyle(_btnPrimary) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow, padding = new RectOffset(6, 6, 8, 8) };

        _compactBtnStyle = new GUIStyle(_btnSecondary) { padding = new RectOffset(6, 6, 4, 4), fontSize = 13 };
        _arrowBtnStyle = new GUIStyle(_btnSecondary) { padding = new RectOffset(0, 0, 0, 0), fontSize = 15, alignment = TextAnchor.MiddleCenter };

        // Close Modal Button
        _btnCloseModalStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.85f, 0.18f, 0.18f, 0.95f)), textColor = Color.white },
            hover = { background = MakeTex(2, 2, new Color(1f, 0.3f, 0.3f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.65f, 0.12f, 0.12f, 1f)), textColor = Color.white },
            fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Text Field
        _inputStyle = new GUIStyle(GUI.skin.textField)
        {
            normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.14f, 1f)), textColor = bodyText },
            focused = { background = MakeTex(2, 2, new Color(0.18f, 0.25f, 0.2f, 1f)), textColor = Color.white },
            fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 6, 6)
        };

        // Settings Boxes
        Color settingsBorderColor = new Color(0.24f, 0.38f, 0.26f, 0.9f);
        Color settingsFillColor = new Color(0.08f, 0.11f, 0.09f, 0.95f);
        _settingsBoxStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderedTex(16, 16, settingsBorderColor, settingsFillColor, 1) },
            padding = new RectOffset(14, 14, 10, 10),
            margin = new RectOffset(4, 4, 6, 6)
        };

        Color sliderBorderColor = new Color(0.28f, 0.44f, 0.30f, 0.9f);
        Color sliderFillColor = new Color(0.06f, 0.09f, 0.07f, 0.96f);
        // The 2-pixel border tells Unity not to stretch the outer edge of the texture when the box
        // is resized.
        _sliderBoxStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderedTex(16, 16, sliderBorderColor, sliderFillColor, 1) },
            border = new RectOffset(2, 2, 2, 2),
            padding = new RectOffset(12, 12, 8, 8),
            margin = new RectOffset(2, 2, 4, 4)
        };

        _settingsLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = bodyText } };

        // Tabs
        _tabInactiveStyle = new GUIStyle(_btnSecondary) { fontSize = 15 };
        _tabActiveStyle = new GUIStyle(_btnPrimary) { fontSize = 15, padding = new RectOffset(8, 8, 6, 6) };

        // Custom Slider Styles
        // Track: dark green background
        Color trackBorderColor = new Color(0.5f, 0.72f, 0.52f, 1f);
        Color trackFillColor = new Color(0.2f, 0.32f, 0.22f, 1f);
        // fixedHeight equals the texture height of 10, so the track is never stretched vertically.
        _sliderTrackStyle = new GUIStyle(GUI.skin.horizontalSlider)
        {
            normal = { background = MakeBorderedTex(16, 10, trackBorderColor, trackFillColor, 1) },
            border = new RectOffset(3, 3, 3, 3),
            fixedHeight = 10f,
            margin = new RectOffset(2, 2, 4, 4)
        };

        // Thumb: dark and golden, white on hover
        Color thumbBorderColor = accentGold;
        Color thumbFillColor = new Color(0.12f, 0.10f, 0.02f, 1f);
        // fixedWidth and fixedHeight match the 14 by 18 textures, so the thumb is drawn without
        // scaling.
        _sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb)
        {
            normal = { background = MakeBorderedTex(14, 18, thumbFillColor, thumbBorderColor, 1) },
            hover = { background = MakeBorderedTex(14, 18, new Color(0.15f, 0.15f, 0.15f, 1f), Color.white, 1) },
            active = { background = MakeBorderedTex(14, 18, thumbFillColor, new Color(0.85f, 0.68f, 0.18f, 1f), 1) },
            border = new RectOffset(0, 0, 0, 0),
            fixedWidth = 14f,
            fixedHeight = 18f
        };

        // Rebind Mode Button: bright green style when waiting for key press
        Color listenBorderColor = new Color(0.2f, 1f, 0.45f, 1f);
        Color listenFillColor = new Color(0.04f, 0.16f, 0.08f, 0.98f);
        _rebindListenStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderedTex(16, 16, listenBorderColor, listenFillColor, 2), textColor = new Color(0.35f, 1f, 0.65f, 1f) },
            hover = { background = MakeBorderedTex(16, 16, Color.white, new Color(0.06f, 0.22f, 0.12f, 1f), 2), textColor = Color.white },
            active = { background = MakeBorderedTex(16, 16, listenBorderColor, new Color(0.03f, 0.12f, 0.06f, 1f), 2), textColor = Color.white },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Rebind Conflict Button: Bright red warning style
        Color conflictBorderColor = new Color(1f, 0.25f, 0.25f, 1f);
        Color conflictFillColor = new Color(0.32f, 0.06f, 0.06f, 0.98f);
        _rebindConflictStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderedTex(16, 16, conflictBorderColor, conflictFillColor, 2), textColor = new Color(1f, 0.45f, 0.45f, 1f) },
            hover = { background = MakeBorderedTex(16, 16, Color.white, new Color(0.45f, 0.08f, 0.08f, 1f), 2), textColor = Color.white },
            active = { background = MakeBorderedTex(16, 16, conflictBorderColor, new Color(0.24f, 0.04f, 0.04f, 1f), 2), textColor = Color.white },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Conflict Warning Popup Box
        Color conflictPopupBorder = new Color(0.95f, 0.25f, 0.25f, 0.95f);
        Color conflictPopupFill = new Color(0.22f, 0.05f, 0.05f, 0.98f);
        _conflictBoxStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderedTex(16, 16, conflictPopupBorder, conflictPopupFill, 2) },
            border = new RectOffset(2, 2, 2, 2),
            padding = new RectOffset(14, 14, 10, 10)
        };

        // The flag is set only after every style exists. If anything above throws, the next OnGUI
        // call builds all the styles again.
        _stylesInitialized = true;
    }

    /// <summary>
    /// Unity may call OnGUI more than once per frame, once for each GUI event. Each call takes the
    /// same steps: styles, modal changes, scaling, then drawing for the current state.
    /// </summary>
    private void OnGUI()
    {
        // Nothing is drawn when there is no NetworkManager or while one is shutting down.
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return;

        // The state is read once here, so every part of this pass uses the same values even if a
        // draw call changes _currentState or IsGameActive partway through.
        MenuState currentStateRaw = _currentState;
        bool gameActiveRaw = IsGameActive;

        InitStyles();

        // Queued modal changes are applied before any drawing, so the layout and repaint passes
        // see the same modals.
        ApplyPendingModalChanges();

        // Setup scaling matrix for HD/UHD/4K resolutions
        Matrix4x4 oldMatrix = GUI.matrix;
        // Scales by height only. A screen twice the reference height gives a scale of 2, and a
        // screen 3840 wide then has a virtual width of 1920.
        float scaleFactor = (float)Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scaleFactor, scaleFactor, 1f));

        // Calculate virtual screen coordinates
        float vW = (float)Screen.width / scaleFactor; // Virtual Width
        // Drawing code works in virtual units, where the height is always REFERENCE_HEIGHT and the
        // width follows the aspect ratio.
        float vH = REFERENCE_HEIGHT; // Virtual Height

        // Draw FPS Counter in top-right corner
        if (EconomyManager.Profile != null && EconomyManager.Profile.showFPS && !gameActiveRaw)
        {
            // The FPS counter shows only when the profile turns it on and no game is active.
            DrawFPSCounter(vW);
        }

        if (currentStateRaw == MenuState.PressAnyKey)
        {
            DrawPressAnyKeyScreen(vW, vH);
        }
        else if (currentStateRaw == MenuState.MainLobby)
        {
            DrawMainLobbyScreen(vW, vH);
        }
        else if (currentStateRaw == MenuState.InGame && gameActiveRaw)
        {
            DrawInGameHUD();
        }

        // Restores the matrix so other GUI code is not drawn at this scale.
        GUI.matrix = oldMatrix; // Restore GUI matrix
    }

    /// <summary>
    /// Averages the call count over windows of about 0.25 seconds of unscaled time. For example, 60
    /// calls in 0.25 s shows 240 FPS. It counts only while the counter is being drawn.
    /// </summary>
    private void DrawFPSCounter(float vW)
    {
        _fpsAccumulator += Time.unscaledDeltaTime;
        _fpsFrames++;
        _fpsTimeLeft -= Time.unscaledDeltaTime;

        if (_fpsTimeLeft <= 0f)
        {
            // The Max keeps the division from using zero elapsed time.
            _displayedFPS = (float)_fpsFrames / Mathf.Max(0.0001f, _fpsAccumulator);
            _fpsAccumulator = 0f;
            _fpsFrames = 0;
            _fpsTimeLeft = 0.25f; // Update displayed FPS every 0.25 seconds
        }

        if (_fpsStyle == null)
        {
            _fpsStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperRight,
                normal = { textColor = new Color(0.68f, 0.68f, 0.68f, 0.85f) }
            };
        }

        // The 90-unit label is right-aligned, with its right edge 15 units in from the virtual
        // right edge.
        GUI.Label(new Rect(vW - 105f, 14f, 90f, 20f), $"{Mathf.RoundToInt(_displayedFPS)} FPS", _fpsStyle);
    }

    private void DrawPressAnyKeyScreen(float vw, float vh)
    {
        // The positions are fractions of the virtual height, so the layout stays the same at any
        // resolution.
        GUI.Label(new Rect(0f, vh * 0.35f, vw, 70f), projectName, _titleStyle);
        GUI.Label(new Rect(0f, vh * 0.43f, vw, 30f), companyName + " // TACTICAL SIMULATION MATRIX", _subTitleStyle);

        // PingPong on Time.time × 2 moves the alpha 0 to 1 to 0 once per second. At 0.25 s it is
        // 0.5, and at 0.5 s it is 1.
        float alpha = Mathf.PingPong(Time.time * 2.0f, 1.0f);
        Color oldColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.Label(new Rect(0f, vh * 0.78f, vw, 40f), "PRESS ANY KEY OR CLICK TO ENGAGE", _pressAnyKeyStyle);
        // GUI.color is put back so later GUI drawing is not faded.
        GUI.color = oldColor;
    }
}
