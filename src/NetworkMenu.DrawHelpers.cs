/*
 * Holds the menu's configuration fields, settings state and session-wide static flags, along with
 * the IMGUI helpers that draw the settings cards, key-binding rows, modals and primitive shapes.
 * Slider cards pass volume fields by ref into DrawSingleSliderColumn, which writes the slider
 * result straight back into them. Rebind rows arm _rebindingAction, and TryApplyBinding then
 * handles the next pressed key: it cancels, keeps listening, records a timed conflict, or stores
 * the binding. The primitive helpers tint Texture2D.whiteTexture through GUI.color and restore the
 * previous color afterwards. MakeTex and MakeBorderedTex build solid-color textures and cache them
 * in dictionaries so each distinct request is built once.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class NetworkMenu : NetworkBehaviour
{
    [Header("Project & System Configuration")]
    public string projectName = "PROJECT: HIGHWAY";
    public string companyName = "TACTICAL DEFENSE SYSTEMS";
    public string gameVersion = "OS v2.4.0";

    [Tooltip("Индивидуальные высоты Y для каждого из 4 слотов отряда")]
    public float[] squadHeights = new float[] { 0.95f, 0.95f, 0.95f, 0.95f };

    [Tooltip("Базовые 3D позиции слотов отряда на дороге (X, Y, Z)")]
    public Vector3[] squadPositions = new Vector3[]
    {
        new Vector3(0f, 0.95f, -2.2f),
        new Vector3(1.45f, 0.95f, -0.8f),
        new Vector3(-1.45f, 0.95f, -0.8f),
        new Vector3(-0.7f, 0.95f, 0.5f)
    };

    private GameObject[] _squadSockets = new GameObject[4];
    private SpriteRenderer[] _squadRenderers = new SpriteRenderer[4];
    /// <summary>
    /// Slot 0 has the highest order (10), slots 1 and 2 share 8, and slot 3 is lowest at 6, so the
    /// first slot draws on top of the others.
    /// </summary>
    private int[] _squadSortingOrders = new int[] { 10, 8, 8, 6 };
    private int[] _debugRandomSkinIndices = new int[] { -1, -1, -1 };

    [Range(0f, 1f)]
    public float menuLoopVolumeMod = 0.5f;

    private Dictionary<ulong, int> _lobbySkins = new Dictionary<ulong, int>();

    private string _fullDescTitle = "";
    private string _fullDescBody = "";
    private Vector2 _fullDescScrollPos = Vector2.zero;
    private Vector2 _settingsScrollPos = Vector2.zero;
    private Vector2 _operatorsScrollPos = Vector2.zero;
    private Vector2 _skinsScrollPos = Vector2.zero;
    private Vector2 _weaponsScrollPos = Vector2.zero;
    private Vector2 _weaponSkinsScrollPos = Vector2.zero;
    private Vector2 _opDossierScrollPos = Vector2.zero;
    private Vector2 _wpnDossierScrollPos = Vector2.zero;

    /// <summary>
    /// Each hover index has a pending twin. A value of -1 means no item is hovered.
    /// </summary>
    private int _hoveredOpModalIndex = -1;
    private int _pendingHoveredOpModalIndex = -1;
    private int _hoveredSkinVariantIndex = -1;
    private int _pendingHoveredSkinVariantIndex = -1;
    private int _hoveredWeaponVariantIndex = -1;
    private int _pendingHoveredWeaponVariantIndex = -1;
    private int _hoveredArsenalItemIndex = -1;
    private int _pendingHoveredArsenalItemIndex = -1;

    /// <summary>
    /// Five preset resolutions. _selectedResIndex starts at 2, which selects 1920x1080.
    /// </summary>
    private Vector2Int[] _commonResolutions = new Vector2Int[]
    {
        new Vector2Int(1280, 720),
        new Vector2Int(1600, 900),
        new Vector2Int(1920, 1080),
        new Vector2Int(2560, 1440),
        new Vector2Int(3840, 2160)
    };
    private int _selectedResIndex = 2;
    /// <summary>
    /// _selectedHzIndex starts at 3, which selects 144 in this list. The trailing -1 is a list
    /// entry like the others.
    /// </summary>
    private int[] _availableRefreshRates = new int[] { 60, 75, 120, 144, 165, 240, -1 };
    private int _selectedHzIndex = 3;

    private float _myVol = 1f;
    private float _teamVol = 0.6f;
    private float _enemyMoveVol = 1f;
    private float _myHitVol = 0.8f;
    private float _teamHitVol = 0.8f;
    private float _enemyHitVol = 1f;
    private float _myWpnVol = 1f;
    private float _teamWpnVol = 0.8f;
    private float _enemyWpnVol = 1f;
    private float _uiVol = 1f;
    private float _uiHoverVol = 0.8f;
    private float _worldEnvVol = 1f;
    private float _lootImpactVol = 1f;
    private float _bulletFlybyVol = 1f;
    private float _shellCasingVol = 1f;
    private float _surfaceImpactVol = 1f;
    private float _explosionVol = 1f;
    private float _concussionVol = 1f;

    private float _renderScale = 1f;
    private float _fieldOfView = 75f;
    private float _mouseSens = 1.8f;
    private float _adsSens1x = 1f;
    private float _adsSens1_2x = 1f;
    private float _adsSens4x = 1f;
    private float _adsSens8x = 1f;

    private string _conflictMessage = "";
    private float _fpsTimeLeft = 0.25f;
    private float _displayedFPS = 60f;
    private string _hoveredBtnId = "";

    private int _lastClickedOpIndex = -1;
    private int _lastClickedSkinVarIndex = -1;
    private int _lastClickedWpnIndex = -1;
    private int _lastClickedWpnSkinVarIndex = -1;

    /// <summary>
    /// Keyed by exact Color value, so two colors that differ in any channel produce separate
    /// textures.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();
    private Dictionary<string, Texture2D> _borderedTexCache = new Dictionary<string, Texture2D>();

    /// <summary>
    /// These statics belong to the type rather than an instance, so any code can read them without
    /// a NetworkMenu reference.
    /// </summary>
    public static int SelectedSkinIndex = 0;
    public static bool ChallengeNoCivilianCasualties = false;
    public static bool ChallengeTier1Only = false;
    public static bool ChallengeTier2Only = false;
    public static bool ChallengeTier3Only = false;
    public static bool MutatorIncreasedSpeed = false;
    public static bool MutatorAllEnemies = false;
    public static bool MutatorPerpetualSun = false;
    public static bool MutatorPerpetualNight = false;
    public static bool MutatorDisableSurvival = false;
    /// <summary>
    /// -1 sets every bit of the mask.
    /// </summary>
    public static int EnabledBiomeMask = -1;
    public static bool IsGameActive = false;
    public static bool IsEscMenuOpen = false;
    public static string Callsign = "OPERATIVE";
    public static bool AutoHostNext = false;
    public static bool AutoJoinNext = false;
    public static bool AutoDeployNext = false;
    /// <summary>
    /// The default is the IPv4 loopback address.
    /// </summary>
    private static string _ipAddress = "127.0.0.1";

    private void DrawOrdnanceAndConcussionAudioCard(float totalW, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label("ORDNANCE BLAST & CONCUSSION SHELLSHOCK", _settingsLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();

        // Four equal columns share the width after 36 px of spacing. For example, totalW 836 gives
        // (836-36)/4 = 200 px per column, and the flexible spaces absorb whatever is left over.
        float colW = (totalW - 36f) / 4f;
        DrawSingleSliderColumn("ORDNANCE EXPLOSIONS", ref _explosionVol, colW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();
        DrawSingleSliderColumn("CONCUSSION TINNITUS", ref _concussionVol, colW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();
        DrawSingleSliderColumn("LOOT IMPACTS", ref _lootImpactVol, colW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(GUILayout.Width(colW));
        GUILayout.Label("ACOUSTIC PRESETS", _dimLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("100% FULL", _compactBtnStyle, "btn_acous_full", GUILayout.Height(26f)))
        {
            // This preset passes 1 for five values at once through the shared volume helper.
            SetAdvancedBallisticVolumes(1f, 1f, 1f, 1f, 1f);
        }
        GUILayout.Space(4f);
        if (DrawLayoutBtn("LOW RING", _compactBtnStyle, "btn_acous_lowring", GUILayout.Height(26f)))
        {
            // This preset lowers only the concussion level to 35% and leaves the other sliders
            // unchanged.
            _concussionVol = 0.35f;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(6f);
    }

    /// <summary>
    /// Called with the key pressed while a row is listening; the target action comes from
    /// _rebindingAction.
    /// </summary>
    private void TryApplyBinding(KeyCode pressedKey)
    {
        // Escape stops listening and leaves the old binding in place, so Escape can never be
        // assigned through this path.
        if (pressedKey == KeyCode.Escape)
        {
            _rebindingAction = PlayerInputBindings.CombatAction.None;
            return;
        }
        // KeyCode.None is ignored and listening stays armed, so the next real key is still
        // captured.
        if (pressedKey == KeyCode.None)
        {
            return;
        }

        // A result other than None means the key already belongs to another action, and nothing is
        // rebound.
        PlayerInputBindings.CombatAction existing = PlayerInputBindings.GetActionBoundTo(pressedKey, _rebindingAction);
        if (existing != PlayerInputBindings.CombatAction.None)
        {
            // Storing both actions and the key lets DrawRebindableControlRow mark the existing
            // holder and the requested target in red for the 4.5 seconds of _conflictTimer.
            _conflictAction = existing;
            _conflictTargetAction = _rebindingAction;
            _conflictKey = pressedKey;
            _conflictTimer = 4.5f;
            _conflictMessage = "KEY CONFLICT: '" + PlayerInputBindings.FormatKey(pressedKey) + "' IS ALREADY ASSIGNED TO '" + PlayerInputBindings.GetActionLabel(existing) + "'!";
            _rebindingAction = PlayerInputBindings.CombatAction.None;
            if (_menuAudio != null && menuClickSound != null)
            {
                // A lowered pitch makes the conflict click sound distinct. The pitch is left set
                // on _menuAudio after this call.
                _menuAudio.pitch = 0.65f;
                _menuAudio.PlayOneShot(menuClickSound, 0.95f);
            }
            return;
        }

        PlayerInputBindings.SetBinding(_rebindingAction, pressedKey);
        _rebindingAction = PlayerInputBindings.CombatAction.None;
        // A successful bind clears any conflict highlight still counting down.
        _conflictTimer = 0f;
    }

    private void DrawControlRow(string key, string action)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label("[ " + key + " ]", _brightHeaderStyle, GUILayout.Width(240f));
        GUILayout.Label(action, _labelStyle);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(3f);
    }

    private void DrawRebindableControlRow(PlayerInputBindings.CombatAction action, string description)
    {
        // The states are checked in priority order: listening wins over conflict, and conflict
        // wins over the normal label.
        bool isListening = _rebindingAction == action;
        // Both rows in a conflict light up while the timer is positive: the action that already
        // held the key and the action that asked for it.
        bool isConflict = _conflictTimer > 0f && (action == _conflictAction || action == _conflictTargetAction);

        string btnText;
        GUIStyle btnStyle;
        if (isListening)
        {
            btnText = "<b>▶ PRESS ANY KEY ◀</b>";
            // If the dedicated style is null, the ?? operator falls back to a shared style.
            btnStyle = _rebindListenStyle ?? _tabActiveStyle;
        }
        else if (isConflict)
        {
            if (action == _conflictAction)
            {
                btnText = "<color=#FF5555><b>[ " + PlayerInputBindings.GetKeyName(action) + " ] (CONFLICT)</b></color>";
            }
            else
            {
                btnText = "<color=#FF5555><b>[ CONFLICT KEY! ]</b></color>";
            }
            btnStyle = _rebindConflictStyle ?? _btnSecondary;
        }
        else
        {
            btnText = "[ " + PlayerInputBindings.GetKeyName(action) + " ]";
            btnStyle = _compactBtnStyle;
        }

        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        // The action name is part of the button id, so each row tracks hover and click separately.
        if (DrawLayoutBtn(btnText, btnStyle, "rebind_net_" + action.ToString(), GUILayout.Width(240f), GUILayout.Height(32f)))
        {
            // Clicking a listening row cancels it. Clicking any other row moves listening to that
            // row and clears a pending conflict, because only one action can listen at a time.
            if (isListening)
            {
                _rebindingAction = PlayerInputBindings.CombatAction.None;
            }
            else
            {
                _rebindingAction = action;
                _conflictTimer = 0f;
            }
        }
        GUILayout.Space(12f);
        GUILayout.Label(description, _labelStyle, GUILayout.Height(32f));
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(3f);
    }

    private void DrawFixedControlRow(string keyName, string description)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUIStyle keyStyle = new GUIStyle(_brightHeaderStyle) { alignment = TextAnchor.MiddleCenter };
        // Drawn as a box rather than a button, so this key cannot be rebound from the menu.
        GUILayout.Box("[ " + keyName + " ]", keyStyle, GUILayout.Width(220f), GUILayout.Height(32f));
        GUILayout.Space(12f);
        GUILayout.Label(description, _labelStyle, GUILayout.Height(32f));
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(3f);
    }

    private void DrawCrosshairCustomizationCard(float cardWidth, GUIStyle boxStyle, GUIStyle labelStyle, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        // Settings are reloaded at the start of every draw, and each change below is saved
        // immediately, so the card always shows the persisted values.
        CrosshairSettings.Load();
        GUILayout.BeginVertical(boxStyle);
        GUILayout.Label("TACTICAL RETICLE / CROSSHAIR MATRIX", labelStyle);
        GUILayout.Space(8f);

        float halfW = (cardWidth - 30f) * 0.5f;
        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical(GUILayout.Width(halfW));
        GUILayout.Label("RETICLE COLOR PRESET", _dimLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_crosshair_prev", GUILayout.Width(36f), GUILayout.Height(32f)))
        {
            CrosshairSettings.CyclePrev();
        }
        // The preset name is looked up by CurrentColorIndex, which the arrow buttons above change.
        string presetName = CrosshairSettings.Presets[CrosshairSettings.CurrentColorIndex].name;
        string hex = ColorUtility.ToHtmlStringRGB(CrosshairSettings.DotColor);
        // The preset name is drawn as rich text tinted with the dot color's RGB hex, so the label
        // previews the reticle color.
        GUILayout.Label("<color=#" + hex + ">■ " + presetName + "</color>", _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
        if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_crosshair_next", GUILayout.Width(36f), GUILayout.Height(32f)))
        {
            CrosshairSettings.CycleNext();
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(halfW));
        GUILayout.BeginHorizontal();
        GUILayout.Label("CENTER DOT OPACITY", _dimLabelStyle);
        GUILayout.FlexibleSpace();
        GUIStyle valueStyle = new GUIStyle(_brightHeaderStyle) { alignment = TextAnchor.MiddleRight, fontSize = 14 };
        GUILayout.Label(string.Format("{0}%", Mathf.RoundToInt(CrosshairSettings.DotColor.a * 100f)), valueStyle, GUILayout.Width(50f));
        GUILayout.EndHorizontal();
        GUILayout.Space(2f);
        float dotAlpha = GUILayout.HorizontalSlider(CrosshairSettings.DotColor.a, 0f, 1f, trackStyle, thumbStyle);
        // Saving happens only when the slider moves by more than 0.005 (half a percent). A drag
        // from 0.500 to 0.503 is ignored, while a move to 0.510 is stored and saved.
        if (Mathf.Abs(dotAlpha - CrosshairSettings.DotColor.a) > 0.005f)
        {
            CrosshairSettings.DotColor.a = dotAlpha;
            CrosshairSettings.Save();
        }

        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        GUILayout.Label("RING OPACITY", _dimLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label(string.Format("{0}%", Mathf.RoundToInt(CrosshairSettings.RingColor.a * 100f)), valueStyle, GUILayout.Width(50f));
        GUILayout.EndHorizontal();
        GUILayout.Space(2f);
        float ringAlpha = GUILayout.HorizontalSlider(CrosshairSettings.RingColor.a, 0f, 1f, trackStyle, thumbStyle);
        if (Mathf.Abs(ringAlpha - CrosshairSettings.RingColor.a) > 0.005f)
        {
            CrosshairSettings.RingColor.a = ringAlpha;
            CrosshairSettings.Save();
        }

        GUILayout.Space(8f);
        // Rich-text colors show green for ENABLED and red for DISABLED. Each click flips the flag
        // and saves it.
        string dmgState = CrosshairSettings.ShowDamageNumbers ? "<color=#5CD65C>ENABLED</color>" : "<color=#FF4444>DISABLED</color>";
        if (DrawLayoutBtn("FLOATING DAMAGE NUMBERS: " + dmgState, _compactBtnStyle, "btn_net_toggle_dmg_nums", GUILayout.Height(30f)))
        {
            CrosshairSettings.ShowDamageNumbers = !CrosshairSettings.ShowDamageNumbers;
            CrosshairSettings.Save();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(8f);
    }

    public void DrawCompactAudio3ColCard(string title, ref float v1, string l1, ref float v2, string l2, ref float v3, string l3, float totalW, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(title, _settingsLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        // Three equal columns after 24 px of spacing. For example, totalW 624 gives (624-24)/3 =
        // 200 px each; the ref parameters carry the slider results back into the caller's fields.
        float colW = (totalW - 24f) / 3f;
        DrawSingleSliderColumn(l1, ref v1, colW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();
        DrawSingleSliderColumn(l2, ref v2, colW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();
        DrawSingleSliderColumn(l3, ref v3, colW, trackStyle, thumbStyle);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(6f);
    }

    public void DrawSingleSliderColumn(string label, ref float val, float width, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(width));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _dimLabelStyle);
        GUILayout.FlexibleSpace();
        GUIStyle valueStyle = new GUIStyle(_brightHeaderStyle) { alignment = TextAnchor.MiddleRight, fontSize = 13 };
        // Shows the value as a rounded percentage, for example 0.8 becomes "80%".
        GUILayout.Label(string.Format("{0}%", Mathf.RoundToInt(val * 100f)), valueStyle, GUILayout.Width(50f));
        GUILayout.EndHorizontal();
        GUILayout.Space(3f);
        // The slider range keeps the written value within 0 to 1.
        val = GUILayout.HorizontalSlider(val, 0f, 1f, trackStyle, thumbStyle);
        GUILayout.EndVertical();
    }

    private void DrawMutatorsModal(float vw, float vh)
    {
        // A full-viewport overlay box is drawn behind the modal panel.
        GUI.Box(new Rect(0f, 0f, vw, vh), "", _modalOverlayStyle);

        // The modal is capped at 1040x980 or the viewport minus margins, whichever is smaller, and
        // centered. On a 1920x1080 viewport it is 1040x980 at (440, 50).
        float modalW = Mathf.Min(1040f, vw - 80f);
        float modalH = Mathf.Min(980f, vh - 60f);
        Rect modalRect = new Rect((vw - modalW) * 0.5f, (vh - modalH) * 0.5f, modalW, modalH);
        DrawBorderedBox(modalRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.08f, 0.1f, 0.09f, 0.98f), 2f);

        Rect closeRect = new Rect(modalRect.x + modalRect.width - 44f, modalRect.y + 12f, 32f, 32f);
        bool closeClicked = GUI.Button(closeRect, "X", _btnCloseModalStyle);
        // The close button's click result and rect go to the shared hover/click helper under its
        // own id.
        CheckHoverAndClick("btn_close_mutators_modal", closeClicked, closeRect);
        if (closeClicked)
        {
            // Only the next modal state is written here; _nextModalState is set, not the current
            // state.
            _nextModalState = ModalState.None;
        }

        // The layout area is inset 22 px on each side and 16 px from the top, which leaves room
        // for the close button at the top right.
        GUILayout.BeginArea(new Rect(modalRect.x + 22f, modalRect.y + 16f, modalRect.width - 44f, modalRect.height - 28f));
        GUILayout.Label("COMBAT RULES & SESSION MODIFIERS MATRIX", _titleStyle, GUILayout.Height(30f));
        GUILayout.Space(8f);
        if (_mutatorsUI != null)
        {
            // The mutators column is drawn only when _mutatorsUI is assigned; otherwise the modal
            // shows just its title.
            _mutatorsUI.DrawMutatorsColumn(modalRect.width - 44f, modalH - 70f);
        }
        GUILayout.EndArea();
    }

    private void DrawInGameHUD()
    {
        // The HUD is drawn only when a network manager exists and reports this process as a
        // client.
        if (_networkManager == null || !_networkManager.IsClient)
        {
            return;
        }

        // Any open overlay or a lost match hides the uplink readout.
        bool hidden = IsEscMenuOpen || TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || PlayerCombat.IsMatchLost.Value;
        if (!hidden)
        {
            GUILayout.BeginArea(new Rect(30f, 30f, 500f, 150f));
            GUILayout.Label(string.Format("UPLINK ACTIVE | CLIENT: {0}", _networkManager.LocalClientId), _labelStyle);
            GUILayout.Label("CALLSIGN: " + Callsign, _labelStyle);
            GUILayout.EndArea();
        }
    }

    private void DrawBlueprintGrid(Rect area, float step, Color gridCol)
    {
        Color prevColor = GUI.color;
        GUI.color = gridCol;
        // Lines start at the area origin and stop before the far edge, so width 100 with step 25
        // draws x = 0, 25, 50 and 75. The step must be positive for these loops to end.
        for (float x = area.x; x < area.x + area.width; x += step)
        {
            GUI.DrawTexture(new Rect(x, area.y, 1f, area.height), Texture2D.whiteTexture);
        }
        for (float y = area.y; y < area.y + area.height; y += step)
        {
            GUI.DrawTexture(new Rect(area.x, y, area.width, 1f), Texture2D.whiteTexture);
        }
        GUI.color = prevColor;
    }

    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color prevColor = GUI.color;
        GUI.color = fillCol;
        // The fill is drawn first, and the four border strips are painted over it inside the rect,
        // so the border does not grow the box.
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // A clear border color or a non-positive width skips the border and leaves only the fill.
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = prevColor;
    }

    private void DrawSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        // Zero or negative segment counts draw nothing, which also avoids dividing by zero below.
        if (totalSegments <= 0)
        {
            return;
        }

        // Gaps are subtracted before segments are sized. Width 318 with 16 segments and gap 2
        // gives 30 px of gaps and 18 px per segment, and fillPercent 0.5 fills the first 8
        // segments.
        float totalGap = (totalSegments - 1) * gap;
        float segmentWidth = (position.width - totalGap) / totalSegments;
        int filledSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);
        Color prevColor = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            Rect segRect = new Rect(position.x + i * (segmentWidth + gap), position.y, segmentWidth, position.height);
            GUI.color = i < filledSegments ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = prevColor;
    }

    private Texture2D MakeTex(int width, int height, Color col)
    {
        Texture2D cached;
        // The cache key is the color alone, so a later call with the same color but another size
        // returns the first texture built. A cached texture that has been destroyed compares equal
        // to null and is rebuilt.
        if (_texCache.TryGetValue(col, out cached) && cached != null)
        {
            return cached;
        }

        Color[] pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = col;
        }
        Texture2D tex = new Texture2D(width, height);
        tex.SetPixels(pixels);
        tex.Apply();
        _texCache[col] = tex;
        return tex;
    }

    private Texture2D MakeBorderedTex(int width, int height, Color borderCol, Color fillCol, int borderWidth = 1)
    {
        // The key combines size, both color hash codes and border width, so varying any of these
        // builds a new texture.
        string key = string.Format("{0}x{1}_{2}_{3}_{4}", width, height, borderCol.GetHashCode(), fillCol.GetHashCode(), borderWidth);
        Texture2D cached;
        if (_borderedTexCache.TryGetValue(key, out cached) && cached != null)
        {
            return cached;
        }

        Color[] pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // A pixel is border if it lies within borderWidth of any edge. A 4x4 texture with
                // width 1 keeps only the central 2x2 pixels as fill.
                bool isBorder = x < borderWidth || x >= width - borderWidth || y < borderWidth || y >= height - borderWidth;
                // Pixels are stored row by row, at index y*width+x.
                pixels[y * width + x] = isBorder ? borderCol : fillCol;
            }
        }
        Texture2D tex = new Texture2D(width, height);
        tex.SetPixels(pixels);
        tex.Apply();
        _borderedTexCache[key] = tex;
        return tex;
    }
}
