/*
 * Draws a gacha interface with Unity IMGUI in two forms: a small rotating banner card for the main
 * menu, and a full-screen modal. The modal switches between a catalog of every banner and a
 * three-column terminal for one chosen banner. Update runs the card's hold-then-cross-fade
 * rotation only while the modal is closed, and it counts down the auto-close timer of the spin
 * result popup. A spin in the terminal takes one gold, rolls the selected banner through
 * GachaRoller and opens the result popup on top of the terminal, and the controls underneath are
 * disabled while it shows. Both public draw methods call GUI and GUILayout and build their styles
 * lazily, so they only work during an OnGUI pass. Ownership checks all go through
 * GachaRoller.IsItemOwned, and every UI sound goes through one AudioSource with a time-based hover
 * debounce.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A MonoBehaviour so that Unity calls Awake and Update on it; all view state lives on the instance
/// except IsOpen, which is static.
/// </summary>
public class GachaUI : MonoBehaviour
{
    /// <summary>
    /// Static, so every instance and any other class sees the same flag. DrawGachaModal draws
    /// nothing while it is false, and Update rotates banners only while it is false. The widget
    /// sets it to true and the modal's X button sets it to false.
    /// </summary>
    public static bool IsOpen = false;
    /// <summary>
    /// DrawGachaModal branches on this value, and DrawBannerTerminalView resets any value past the
    /// end of allBanners to 0 before indexing.
    /// </summary>
    private int _selectedBannerIndex = -1; // -1 means Catalog Selector View, 0+ means Terminal Bay View
    /// <summary>
    /// The hover index the terminal view actually reads this frame. It changes only at the start of
    /// a Layout event, so Layout and Repaint see the same value and GUILayout sees the same
    /// controls in both passes even though the dossier column draws different rows for different
    /// item types.
    /// </summary>
    private int _hoveredRewardIndex = -1;
    /// <summary>
    /// Written from the hit test during Repaint and copied into _hoveredRewardIndex at the next
    /// Layout event, which delays it by one event pair.
    /// </summary>
    private int _pendingHoveredRewardIndex = -1;
    /// <summary>
    /// 1 means the current banner is fully visible; it drops to 0 on a switch and climbs back at
    /// CROSS_FADE_SPEED per second, so a fade lasts about 1 / 0.85 ≈ 1.18 s.
    /// </summary>
    private float _crossFadeAlpha = 1f;
    private Vector2 _catalogScrollPos = Vector2.zero;
    private Vector2 _rewardsScrollPos = Vector2.zero;
    private Vector2 _dossierScrollPos = Vector2.zero;

    /// <summary>
    /// Id of the control the pointer was last seen over. A hover sound plays only when this changes
    /// to a new id, and an empty string means nothing is hovered.
    /// </summary>
    private string _hoveredButtonId = "";
    /// <summary>
    /// Index of the catalog card under the pointer, or -1. The card highlight reads it before it is
    /// updated, so the highlight trails the hit test by one repaint.
    /// </summary>
    private int _hoveredCatalogCardIndex = -1;
    
    /// <summary>
    /// Caches one texture per colour, so styles rebuilt every OnGUI call reuse textures instead of
    /// creating new ones. Width and height are not part of the key, so the first size made for a
    /// colour is returned for later requests of that colour.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    [Header("--- GACHA BANNERS CATALOG ---")]
    public GachaBannerData[] allBanners;

    [Header("--- AUDIO ---")]
    public AudioClip buySound;
    public AudioClip clickSound;
    public AudioClip hoverSound;

    /// <summary>
    /// Created in Awake rather than assigned in the Inspector.
    /// </summary>
    private AudioSource _audioSource;
    /// <summary>
    /// Banner shown at full strength on the widget once a fade ends. Both views also set it to the
    /// opened banner, so rotation resumes from there after the modal closes.
    /// </summary>
    private int _currentBannerIndex = 0;
    /// <summary>
    /// Banner being faded out, drawn at 1 - _crossFadeAlpha under the current one.
    /// </summary>
    private int _previousBannerIndex = 0;
    /// <summary>
    /// Index into the sorted and filtered display list of the terminal view, not into lootPool.
    /// Values outside that list are replaced by 0 when read.
    /// </summary>
    private int _inspectedRewardIndex = 0;
    /// <summary>
    /// 0 shows all rewards, 1 shows operators and operator skins, and 2 shows weapons and weapon
    /// skins.
    /// </summary>
    private int _categoryFilter = 0; 

    /// <summary>
    /// Seconds spent holding the current banner. It grows only once the fade has finished, so one
    /// cycle per banner is about 7 s of hold plus about 1.18 s of fade.
    /// </summary>
    private float _bannerCycleTimer = 0f;
    private const float BANNER_HOLD_DURATION = 7f;
    private const float CROSS_FADE_SPEED = 0.85f;

    /// <summary>
    /// While true, DrawGachaModal disables the terminal controls and draws DrawResultPopup on top.
    /// </summary>
    private bool _showResultModal = false;
    /// <summary>
    /// Set to RESULT_AUTO_CLOSE_DURATION on each spin and decremented in Update whether or not the
    /// modal is open.
    /// </summary>
    private float _resultAutoCloseTimer = 0f;
    private const float RESULT_AUTO_CLOSE_DURATION = 5f;
    /// <summary>
    /// Holds the last roll. The popup reads _lastResult.entry, so it must be set before
    /// _showResultModal becomes true.
    /// </summary>
    private GachaRoller.SpinResult _lastResult;

    private GUIStyle _screenBgStyle;
    private GUIStyle _modalOverlayStyle;
    private GUIStyle _panelMainStyle;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _statCardStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _brightHeaderStyle; // MIL-TEC BRIGHT WHITE/YELLOW HEADERS (NEVER GRAY)
    private GUIStyle _centeredHeaderStyle; // PERFECTLY CENTERED HEADERS
    private GUIStyle _labelStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _navBtnStyle;
    private GUIStyle _navBtnActiveStyle;
    private GUIStyle _btnCloseModalStyle;
    private GUIStyle _orderBadgeStyle;
    private GUIStyle _badgeClaimedStyle;
    private GUIStyle _badgeReadyStyle;
    private GUIStyle _settingsBoxStyle;
    private GUIStyle _settingsLabelStyle;
    private GUIStyle _widgetBtnStyle; // NON-ZERO COMPACT BUTTON PADDING
    private GUIStyle _spinBtnStyle; // NON-ZERO POP-OUT BUTTON PADDING

    /// <summary>
    /// Makes InitStyles run its body once. The styles can only be built during OnGUI because
    /// GUI.skin is read there.
    /// </summary>
    private bool _stylesInit = false;
    /// <summary>
    /// Starts negative so the first hover sound always passes the 0.08 s debounce in PlaySound.
    /// </summary>
    private float _lastHoverSoundTime = -1f;

/// <summary>
/// Adds the AudioSource at runtime. A spatialBlend of 0 makes it a pure 2D source, so UI sounds
/// play at the same level wherever this object sits. Clips left empty are then borrowed from
/// NetworkMenu if it exists yet.
/// </summary>
private void Awake()
    {
        _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.spatialBlend = 0f;
        EnsureAudioClips();
    }

/// <summary>
/// Runs two timers. The popup countdown runs on its own. Banner rotation runs only with the modal
/// closed and more than one banner, and it alternates two phases: while _crossFadeAlpha is below 1
/// it fades in, otherwise it counts hold time. For example, with 3 banners and the current index at
/// 2, a finished hold makes 2 the previous index, wraps the current index to (2 + 1) % 3 = 0 and
/// restarts the fade from 0.
/// </summary>
private void Update()
    {
        if (_showResultModal)
        {
            _resultAutoCloseTimer -= Time.deltaTime;
            if (_resultAutoCloseTimer <= 0f)
            {
                _showResultModal = false;
            }
        }

        if (!IsOpen && allBanners != null && allBanners.Length > 1)
        {
            if (_crossFadeAlpha < 1f)
            {
                // MoveTowards stops exactly at 1, so the else branch starts counting hold time on
                // the next frame.
                _crossFadeAlpha = Mathf.MoveTowards(_crossFadeAlpha, 1f, Time.deltaTime * CROSS_FADE_SPEED);
            }
            else
            {
                _bannerCycleTimer += Time.deltaTime;
                if (_bannerCycleTimer >= BANNER_HOLD_DURATION)
                {
                    _bannerCycleTimer = 0f;
                    _previousBannerIndex = _currentBannerIndex;
                    _currentBannerIndex = (_currentBannerIndex + 1) % allBanners.Length;
                    _crossFadeAlpha = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Builds every shared GUIStyle once from GUI.skin and a small palette, with solid backgrounds
    /// from MakeTex. The order matters: _widgetBtnStyle, _spinBtnStyle and _navBtnActiveStyle copy
    /// _btnPrimary, and _navBtnStyle copies _btnSecondary, so those two must be fully set up before
    /// they are copied.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        // Palette reused across several styles below. The textures built from these colours are
        // shared through the MakeTex cache.
        Color yellowBright = new Color(0.96f, 0.78f, 0.22f, 1f); 
        Color greenBright = new Color(0.88f, 0.85f, 0.75f, 1f);
        Color bgDark = new Color(0.08f, 0.10f, 0.09f, 0.98f);
        Color cardBg = new Color(0.12f, 0.15f, 0.13f, 0.92f);
        Color modalOv = new Color(0.03f, 0.04f, 0.03f, 0.92f);
        Color brightWhite = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color grayText = new Color(0.68f, 0.76f, 0.70f, 1f);

        _screenBgStyle = new GUIStyle(GUI.skin.box);
        _screenBgStyle.normal.background = MakeTex(2, 2, new Color(0.05f, 0.07f, 0.06f, 1f));

        _modalOverlayStyle = new GUIStyle(GUI.skin.box);
        _modalOverlayStyle.normal.background = MakeTex(2, 2, modalOv);

        _panelMainStyle = new GUIStyle(GUI.skin.box);
        _panelMainStyle.normal.background = MakeTex(2, 2, bgDark);

        _cardBoxStyle = new GUIStyle(GUI.skin.box);
        _cardBoxStyle.normal.background = MakeTex(2, 2, cardBg);

        _statCardStyle = new GUIStyle(GUI.skin.box);
        _statCardStyle.normal.background = MakeTex(2, 2, new Color(0.10f, 0.13f, 0.11f, 0.95f));
        _statCardStyle.padding = new RectOffset(12, 12, 8, 8);

        _titleStyle = new GUIStyle(GUI.skin.label);
        _titleStyle.fontSize = 24;
        _titleStyle.fontStyle = FontStyle.Bold;
        _titleStyle.alignment = TextAnchor.MiddleLeft;
        _titleStyle.normal.textColor = yellowBright;
        _titleStyle.clipping = TextClipping.Overflow;

        _subTitleStyle = new GUIStyle(GUI.skin.label);
        _subTitleStyle.fontSize = 15;
        _subTitleStyle.fontStyle = FontStyle.Bold;
        _subTitleStyle.alignment = TextAnchor.MiddleLeft;
        _subTitleStyle.normal.textColor = greenBright;
        _subTitleStyle.clipping = TextClipping.Overflow;

        _brightHeaderStyle = new GUIStyle(GUI.skin.label);
        _brightHeaderStyle.fontSize = 15;
        _brightHeaderStyle.fontStyle = FontStyle.Bold;
        _brightHeaderStyle.alignment = TextAnchor.MiddleLeft;
        _brightHeaderStyle.normal.textColor = yellowBright;
        _brightHeaderStyle.clipping = TextClipping.Overflow;

        _centeredHeaderStyle = new GUIStyle(GUI.skin.label);
        _centeredHeaderStyle.fontSize = 14;
        _centeredHeaderStyle.fontStyle = FontStyle.Bold;
        _centeredHeaderStyle.alignment = TextAnchor.MiddleCenter;
        _centeredHeaderStyle.normal.textColor = yellowBright;

        _labelStyle = new GUIStyle(GUI.skin.label);
        _labelStyle.fontSize = 14;
        _labelStyle.fontStyle = FontStyle.Bold; 
        _labelStyle.alignment = TextAnchor.MiddleLeft;
        _labelStyle.normal.textColor = brightWhite;
        _labelStyle.richText = true;

        _dimLabelStyle = new GUIStyle(GUI.skin.label);
        _dimLabelStyle.fontSize = 12;
        _dimLabelStyle.fontStyle = FontStyle.Bold;
        _dimLabelStyle.alignment = TextAnchor.MiddleLeft;
        _dimLabelStyle.normal.textColor = grayText;
        _dimLabelStyle.richText = true;
        _dimLabelStyle.wordWrap = false;
        _dimLabelStyle.clipping = TextClipping.Overflow; 

// The primary button has separate textures for the normal, hover and pressed states; in each of
// them a dark text colour sits on a bright fill.
_btnPrimary = new GUIStyle(GUI.skin.button);
        _btnPrimary.normal.background = MakeTex(2, 2, new Color(0.92f, 0.74f, 0.18f, 1.0f));
        _btnPrimary.normal.textColor = Color.black;
        _btnPrimary.hover.background = MakeTex(2, 2, new Color(1.0f, 0.84f, 0.28f, 1.0f));
        _btnPrimary.hover.textColor = Color.black;
        _btnPrimary.active.background = MakeTex(2, 2, new Color(0.78f, 0.60f, 0.12f, 1.0f));
        _btnPrimary.active.textColor = Color.black;
        _btnPrimary.fontSize = 14;
        _btnPrimary.fontStyle = FontStyle.Bold;
        _btnPrimary.alignment = TextAnchor.MiddleCenter;
        _btnPrimary.clipping = TextClipping.Overflow;
        _btnPrimary.padding = new RectOffset(10, 10, 5, 5);

// The secondary button has a dark fill, and each state gets its own text colour as well as its own
// background.
_btnSecondary = new GUIStyle(GUI.skin.button);
        _btnSecondary.normal.background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.18f, 0.95f));
        _btnSecondary.normal.textColor = greenBright;
        _btnSecondary.hover.background = MakeTex(2, 2, new Color(0.24f, 0.34f, 0.26f, 1.0f));
        _btnSecondary.hover.textColor = Color.white;
        _btnSecondary.active.background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 1.0f));
        _btnSecondary.active.textColor = yellowBright;
        _btnSecondary.fontSize = 13;
        _btnSecondary.fontStyle = FontStyle.Bold;
        _btnSecondary.alignment = TextAnchor.MiddleCenter;
        _btnSecondary.padding = new RectOffset(10, 10, 5, 5);
        _btnSecondary.clipping = TextClipping.Overflow;

        // The GUIStyle copy constructor takes every _btnPrimary setting, including its state
        // textures, and then only font size and padding are changed.
        _widgetBtnStyle = new GUIStyle(_btnPrimary);
        _widgetBtnStyle.fontSize = 12;
        _widgetBtnStyle.padding = new RectOffset(6, 6, 2, 2);
        _widgetBtnStyle.clipping = TextClipping.Overflow;
        _widgetBtnStyle.wordWrap = false;

        _spinBtnStyle = new GUIStyle(_btnPrimary);
        _spinBtnStyle.fontSize = 14;
        _spinBtnStyle.padding = new RectOffset(10, 10, 6, 6);
        _spinBtnStyle.clipping = TextClipping.Overflow;
        _spinBtnStyle.wordWrap = false;

        _navBtnStyle = new GUIStyle(_btnSecondary);
        _navBtnStyle.fontSize = 13;
        _navBtnStyle.padding = new RectOffset(12, 12, 6, 6);

        _navBtnActiveStyle = new GUIStyle(_btnPrimary);
        _navBtnActiveStyle.fontSize = 13;
        _navBtnActiveStyle.padding = new RectOffset(12, 12, 6, 6);

        _btnCloseModalStyle = new GUIStyle(GUI.skin.button);
        _btnCloseModalStyle.normal.background = MakeTex(2, 2, new Color(0.85f, 0.18f, 0.18f, 0.95f));
        _btnCloseModalStyle.normal.textColor = Color.white;
        _btnCloseModalStyle.hover.background = MakeTex(2, 2, new Color(1.0f, 0.30f, 0.30f, 1.0f));
        _btnCloseModalStyle.hover.textColor = Color.white;
        _btnCloseModalStyle.active.background = MakeTex(2, 2, new Color(0.65f, 0.12f, 0.12f, 1.0f));
        _btnCloseModalStyle.active.textColor = Color.white;
        _btnCloseModalStyle.fontSize = 18;
        _btnCloseModalStyle.fontStyle = FontStyle.Bold;
        _btnCloseModalStyle.alignment = TextAnchor.MiddleCenter;

        _orderBadgeStyle = new GUIStyle(GUI.skin.box);
        _orderBadgeStyle.normal.background = MakeTex(2, 2, new Color(0.06f, 0.09f, 0.07f, 0.95f));
        _orderBadgeStyle.normal.textColor = yellowBright;
        _orderBadgeStyle.fontSize = 11;
        _orderBadgeStyle.fontStyle = FontStyle.Bold;
        _orderBadgeStyle.alignment = TextAnchor.MiddleCenter;

        _badgeClaimedStyle = new GUIStyle(GUI.skin.box);
        _badgeClaimedStyle.normal.background = MakeTex(2, 2, new Color(0.18f, 0.44f, 0.22f, 0.95f));
        _badgeClaimedStyle.normal.textColor = Color.white;
        _badgeClaimedStyle.fontSize = 11;
        _badgeClaimedStyle.fontStyle = FontStyle.Bold;
        _badgeClaimedStyle.alignment = TextAnchor.MiddleCenter;

        _badgeReadyStyle = new GUIStyle(GUI.skin.box);
        _badgeReadyStyle.normal.background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.18f, 0.95f));
        _badgeReadyStyle.normal.textColor = greenBright;
        _badgeReadyStyle.fontSize = 11;
        _badgeReadyStyle.fontStyle = FontStyle.Bold;
        _badgeReadyStyle.alignment = TextAnchor.MiddleCenter;

        _settingsBoxStyle = new GUIStyle(GUI.skin.box);
        _settingsBoxStyle.normal.background = MakeTex(2, 2, new Color(0.11f, 0.14f, 0.12f, 0.95f));
        _settingsBoxStyle.padding = new RectOffset(14, 14, 10, 10);

        _settingsLabelStyle = new GUIStyle(GUI.skin.label);
        _settingsLabelStyle.fontSize = 14;
        _settingsLabelStyle.fontStyle = FontStyle.Bold;
        _settingsLabelStyle.alignment = TextAnchor.MiddleLeft;
        _settingsLabelStyle.normal.textColor = greenBright;

        _stylesInit = true;
    }

    /// <summary>
    /// Sort key for the terminal grid: operator skins first, then operators, weapon skins and
    /// weapons, and any other reward type last.
    /// </summary>
    private static int GetRewardTypePriority(GachaRewardType type)
    {
        switch (type)
        {
            case GachaRewardType.OperatorSkin: return 0;
            case GachaRewardType.Operator: return 1;
            case GachaRewardType.WeaponSkin: return 2;
            case GachaRewardType.Weapon: return 3;
            default: return 4;
        }
    }

    /// <summary>
    /// Draws the fixed-size card in the top-right corner and returns at once if there are no
    /// banners. For vw = 1920 the card starts at x = 1920 - 410 - 30 = 1480, y = 100. The dominant
    /// banner, meaning the one more visible in the current fade, supplies the title, the dots, the
    /// claimed state and the banner that opens.
    /// </summary>
    public void DrawMainMenuWidget(float vw, float vh)
    {
        if (allBanners == null || allBanners.Length == 0) return;
        InitStyles();

        // Clamp indices defensively so stale data from previous servers or sessions doesn't crash
        if (_currentBannerIndex < 0 || _currentBannerIndex >= allBanners.Length)
            _currentBannerIndex = 0;
        // The previous index gets the same range check because it indexes allBanners just below.
        if (_previousBannerIndex < 0 || _previousBannerIndex >= allBanners.Length)
            _previousBannerIndex = 0;

        GachaBannerData mainBanner = allBanners[_currentBannerIndex];
        GachaBannerData prevBanner = allBanners[_previousBannerIndex];
        // A null current entry hides the whole widget for this frame.
        if (mainBanner == null) return;

        // Switches at the midpoint of the fade. With alpha 0.3 just after a switch the outgoing
        // banner still owns the text, and from 0.5 on the incoming one does.
        int dominantIdx = _crossFadeAlpha >= 0.5f ? _currentBannerIndex : _previousBannerIndex;
        GachaBannerData dom = allBanners[dominantIdx];
        // Computed once here and used only for the cost or claimed label further down.
        bool domFullyClaimed = IsBannerFullyClaimed(dom);

        float wW = 410f, hW = 195f;
        float posX = vw - wW - 30f;
        float posY = 100f;
        Rect widgetRect = new Rect(posX, posY, wW, hW);
        
        // Draws the frame and fill first, so the grid, art and dark overlay all sit inside it.
        DrawBorderedBox(widgetRect, new Color(0.96f, 0.78f, 0.22f, 0.85f), new Color(0.08f, 0.10f, 0.09f, 0.95f), 1.5f);
        Rect innerGrid = new Rect(posX + 4, posY + 4, wW - 8, hW - 8);
        // Without cover art the grid stays visible; with art, ScaleAndCrop covers it completely.
        DrawBlueprintGrid(innerGrid, 28f, new Color(0.18f, 0.28f, 0.20f, 0.22f));

        // Cross-fade: the outgoing art is drawn at 1 - alpha and the incoming art over it at
        // alpha, tinted through GUI.color. The colour is restored each time so later text is not
        // faded.
        if (_crossFadeAlpha < 1f && prevBanner != null && prevBanner.bannerCoverArt != null)
        {
            Color prevColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 1f - _crossFadeAlpha);
            GUI.DrawTexture(innerGrid, prevBanner.bannerCoverArt, ScaleMode.ScaleAndCrop);
            GUI.color = prevColor;
        }

        if (mainBanner.bannerCoverArt != null)
        {
            Color curColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _crossFadeAlpha);
            GUI.DrawTexture(innerGrid, mainBanner.bannerCoverArt, ScaleMode.ScaleAndCrop);
            GUI.color = curColor;
        }
        
        // TRANSPARENT OVERLAY
GUI.Box(innerGrid, "", new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.04f, 0.06f, 0.05f, 0.78f)) } });

        // Insets the layout area 16 px horizontally and 14 px vertically so the text stays inside
        // the border and overlay.
        GUILayout.BeginArea(new Rect(posX + 16, posY + 14, wW - 32, hW - 28));
        GUILayout.BeginVertical();
        GUILayout.Label("SUPPLY AIRDROP // " + dom.bannerTitle.ToUpper(), _brightHeaderStyle);
        GUILayout.Space(2);
        GUILayout.Label(dom.bannerSubtitle, _dimLabelStyle);

        // One dot per banner, filled for the dominant one; the colour tags work because
        // _dimLabelStyle has richText enabled. A single banner shows no dots.
        if (allBanners.Length > 1)
        {
            string dots = "";
            for (int i = 0; i < allBanners.Length; i++)
            {
                dots += (i == dominantIdx) ? " <color=#F5C839>●</color>" : " <color=#667766>○</color>";
            }
            GUILayout.Label(dots.TrimStart(), new GUIStyle(_dimLabelStyle) { fontSize = 11 });
        }

        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        // Fixed width so the label and the button share the bottom row. The cost text is a fixed
        // string and is not read from the banner.
        GUILayout.Label(domFullyClaimed ? "<color=#5CD65C>100% CLAIMED</color>" : "COST: <color=#F5C839>1.0 ✪ GOLD</color>", _labelStyle, GUILayout.Width(170));
        GUILayout.FlexibleSpace();
        // Opens the terminal on the dominant banner rather than the current index, so a click
        // during the first half of a fade opens the banner the player can still see. It also
        // aligns _currentBannerIndex with it and resets the inspected slot.
        if (DrawLayoutBtn("OPEN TERMINAL ▶", _widgetBtnStyle, "widget_open_gacha", GUILayout.Width(180), GUILayout.Height(36)))
        {
            _selectedBannerIndex = dominantIdx;
            _currentBannerIndex = dominantIdx;
            _inspectedRewardIndex = 0;
            IsOpen = true;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.EndArea();

        // An invisible button over the whole card. The layout button above is handled first in the
        // same event and takes its clicks, so this one catches clicks on the rest of the card. It
        // sets the same state and plays the click sound itself.
        if (GUI.Button(widgetRect, GUIContent.none, GUIStyle.none))
        {
            _selectedBannerIndex = dominantIdx;
            _currentBannerIndex = dominantIdx;
            _inspectedRewardIndex = 0;
            IsOpen = true;
            PlaySound(clickSound);
        }
    }

    /// <summary>
    /// Dims the whole screen, frames the area inset 30 px, draws the close button, then lays out
    /// either the catalog or the terminal inside a GUILayout area. While the result popup is shown,
    /// everything except the X is disabled, and the popup is drawn last so it sits on top and
    /// receives input.
    /// </summary>
    public void DrawGachaModal(float vw, float vh)
    {
        if (!IsOpen) return;
        InitStyles();

        // Copies the hover result collected during the last Repaint. Doing it only at Layout keeps
        // the inspected item fixed across the Layout and Repaint of one frame.
        if (Event.current.type == EventType.Layout)
        {
            _hoveredRewardIndex = _pendingHoveredRewardIndex;
        }

        GUI.Box(new Rect(0f, 0f, vw, vh), "", _modalOverlayStyle);

        float fullW = vw - 60f;
        float fullH = vh - 60f;
        Rect overlayRect = new Rect(30f, 30f, fullW, fullH);
        
        // SHARP MILITARY RECTANGLE (NO ROUNDED EDGES)
        
        DrawBorderedBox(overlayRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);

        // SHARP OPAQUE CLOSE BUTTON
Rect xRect = new Rect(overlayRect.x + overlayRect.width - 50, overlayRect.y + 14, 36, 36);
        // Drawn before GUI.enabled is cleared, so it stays clickable while the result popup is up.
        // Closing then leaves _showResultModal to expire through the Update timer. It passes an
        // explicit rect because a plain GUI.Button leaves no layout rect for GetLastRect.
        bool xClicked = GUI.Button(xRect, "X", _btnCloseModalStyle);
        CheckHoverAndClick("gacha_modal_close_btn", xClicked, xRect);
        if (xClicked)
        {
            IsOpen = false;
        }

        // Saves the enabled state so it can be restored exactly rather than forced to true.
        bool prevEnabled = GUI.enabled;
        if (_showResultModal)
        {
            GUI.enabled = false;
        }

        GUILayout.BeginArea(new Rect(overlayRect.x + 18, overlayRect.y + 16, overlayRect.width - 36, overlayRect.height - 32));

        // The early return still closes the area and restores GUI.enabled, because BeginArea must
        // be matched by EndArea in the same event.
        if (allBanners == null || allBanners.Length == 0)
        {
            GUILayout.Label("NO ACTIVE SUPPLY REQUISITIONS CLASSIFIED", _titleStyle);
            GUILayout.EndArea();
            if (_showResultModal) GUI.enabled = prevEnabled;
            return;
        }

        if (_selectedBannerIndex == -1)
        {
            // Both views get the area size, which is the frame size minus the 18 + 18 and 16 + 16
            // px insets of BeginArea.
            DrawBannersCatalogView(fullW - 36f, fullH - 32f);
        }
        else
        {
            DrawBannerTerminalView(fullW - 36f, fullH - 32f);
        }

        GUILayout.EndArea();

        // Enabled is restored before the popup is drawn so that the popup's own buttons respond.
        if (_showResultModal)
        {
            GUI.enabled = prevEnabled;
        }

        if (_showResultModal)
        {
            DrawResultPopup(vw, vh);
        }
    }

    /// <summary>
    /// Stacks one 215 px card per banner in a vertical scroll view. Each card reserves its rect
    /// with GUILayoutUtility.GetRect and is then drawn with absolute GUI calls at offsets from that
    /// rect: cover art on the left, then title, progress and up to four reward previews, then the
    /// fee and an open button on the right.
    /// </summary>
    private void DrawBannersCatalogView(float mw, float mh)
    {
        float headerH = 44f;
        GUILayout.BeginHorizontal(GUILayout.Height(headerH));
        GUILayout.Label("MIL-TEC REQUISITION MATRIX // SUPPLY CONTRACTS CATALOG", _titleStyle, GUILayout.Width(700));
        GUILayout.FlexibleSpace();
        // Without a loaded profile the funds label is left out and the header keeps only the
        // title.
        if (EconomyManager.Profile != null)
        {
            GUILayout.Label(string.Format("FUNDS: <color=#5CD65C>${0:N0}</color>   |   GOLD: <color=#F5C839>{1:0.#} ✪</color>", EconomyManager.Profile.totalMoney, EconomyManager.Profile.goldCoins), _subTitleStyle, GUILayout.Height(36));
        }

        // A 55 px right margin keeps the currency label clear of the X button, which overlaps the
        // last 32 px of this area's width.
        GUILayout.Space(55f);
        GUILayout.EndHorizontal();
        GUILayout.Space(8);

        float catalogH = mh - headerH - 12;
        // The scroll view is given the full area width, and its height leaves 12 px under the 44
        // px header.
        _catalogScrollPos = GUILayout.BeginScrollView(_catalogScrollPos, GUILayout.Width(mw), GUILayout.Height(catalogH));

        // Read after BeginScrollView, so the position is already in scroll-content coordinates,
        // the same space as the card rects from GetRect.
        Vector2 mousePos = Event.current.mousePosition;
        for (int i = 0; i < allBanners.Length; i++)
        {
            GachaBannerData banner = allBanners[i];
            bool fullyClaimed = IsBannerFullyClaimed(banner);

            // Ownership is counted here as well as inside IsBannerFullyClaimed. That means two
            // passes over the pool per card per event.
            int ownedItemsCount = 0;
            if (banner.lootPool != null)
            {
                foreach (var r in banner.lootPool)
                {
                    if (IsItemOwned(r))
                        ownedItemsCount++;
                }
            }
            int totalItemsCount = banner.lootPool != null ? banner.lootPool.Count : 0;

            // The highlight uses the hover state from before this card's hit test, which runs
            // after the card is drawn.
            bool isHoveringCard = (_hoveredCatalogCardIndex == i);
            Color borderCol = isHoveringCard ? new Color(0.96f, 0.78f, 0.22f, 1f) : new Color(0.24f, 0.35f, 0.26f, 0.85f);
            Color fillCol = isHoveringCard ? new Color(0.13f, 0.17f, 0.14f, 0.98f) : new Color(0.09f, 0.12f, 0.10f, 0.95f);

            // Cards are 24 px narrower than the view and a fixed 215 px tall.
            Rect cardRect = GUILayoutUtility.GetRect(mw - 24f, 215f);
            
            // NO DROP SHADOWS - FLAT SQUARE HIGHLIGHT CARD
            
            DrawBorderedBox(cardRect, borderCol, fillCol, 1.5f);
            
            // Hover is tested only during Repaint, when rects and mouse position are final.
            // Entering a card plays a debounced hover sound at 0.3 volume, and leaving clears the
            // index only if it still points at this card.
            if (Event.current.type == EventType.Repaint)
            {
                bool mouseOver = cardRect.Contains(mousePos);
                if (mouseOver && _hoveredCatalogCardIndex != i)
                {
                    _hoveredCatalogCardIndex = i;
                    PlaySound(hoverSound, 0.3f, true); // SMOOTH PERMANENT SOUND DEBOUNCER
                }
                else if (!mouseOver && _hoveredCatalogCardIndex == i)
                {
                    _hoveredCatalogCardIndex = -1;
                }
            }

            // A 12 px pad inset on a 215 px card makes the thumbnail 215 - 24 = 191 px tall.
            float pad = 12f;
            float thumbW = 340f;
            float thumbH = cardRect.height - pad * 2;
            Rect thumbRect = new Rect(cardRect.x + pad, cardRect.y + pad, thumbW, thumbH);
            
            DrawBorderedBox(thumbRect, new Color(0.20f, 0.30f, 0.22f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1f);
            DrawBlueprintGrid(thumbRect, 28f, new Color(0.18f, 0.28f, 0.20f, 0.22f));

            if (banner.bannerCoverArt != null)
            {
                GUI.DrawTexture(thumbRect, banner.bannerCoverArt, ScaleMode.ScaleAndCrop);
            }
            else
            {
                GUI.Label(thumbRect, "AIRDROP REQUISITION\n// MATERIEL CONTRACT", new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleCenter });
            }

            float rightX = thumbRect.x + thumbW + 18f;
            float actionW = 260f;
            // The info column takes whatever width the thumbnail and action columns leave. For a
            // 1500 px card that is 1500 - 340 - 260 - 24 - 36 = 840 px.
            float infoW = cardRect.width - thumbW - actionW - pad * 2 - 36f;
            
            GUI.Label(new Rect(rightX, cardRect.y + pad, infoW, 26), banner.bannerTitle.ToUpper(), _titleStyle);
            GUI.Label(new Rect(rightX, cardRect.y + pad + 28, infoW, 18), banner.bannerSubtitle, _dimLabelStyle);

            // An empty pool gives 0 instead of dividing by zero. For example, 3 of 8 owned gives
            // 0.375, which lights RoundToInt(0.375 × 24) = 9 of the 24 bar segments.
            float ownedPercent = totalItemsCount > 0 ? (float)ownedItemsCount / totalItemsCount : 0f;
            string statusText = fullyClaimed ? "<color=#5CD65C>100% REQUISITIONS SECURED</color>" : $"CONTRACT STATUS: <color=#F5C839>{ownedItemsCount} / {totalItemsCount}</color> LOTS UNLOCKED";
            GUI.Label(new Rect(rightX, cardRect.y + pad + 50, infoW, 18), statusText, _dimLabelStyle);

            Rect barRect = new Rect(rightX, cardRect.y + pad + 72, infoW - 10, 10);
            DrawSegmentedBar(barRect, ownedPercent, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.16f, 0.20f, 0.17f, 0.85f), 24, 2f);

            GUI.Label(new Rect(rightX, cardRect.y + pad + 92, infoW, 18), "SUPPLY DROP MATERIEL CONTENTS:", _dimLabelStyle);
            int mCount = 0;
            if (banner.lootPool != null)
            {
                float mSize = 54f;
                float mGap = 8f;
                // Shows at most the first four pool entries in pool order, not sorted. Each tile
                // is 54 px with an 8 px gap, so tiles start at x offsets 0, 62, 124 and 186.
                for (int r = 0; r < banner.lootPool.Count && mCount < 4; r++, mCount++)
                {
                    GachaItemEntry reward = banner.lootPool[r];
                    Rect rRect = new Rect(rightX + mCount * (mSize + mGap), cardRect.y + pad + 114, mSize, mSize);
                    DrawBorderedBox(rRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.06f, 0.08f, 0.07f, 0.95f), 1f);
                    DrawRewardIcon(new Rect(rRect.x + 3, rRect.y + 3, rRect.width - 6, rRect.height - 6), reward);
                }
            }

            // The action column is right-aligned inside the card's padding.
            float actionX = cardRect.x + cardRect.width - pad - actionW;
            GUIStyle feeStyle = new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(actionX, cardRect.y + pad + 40, actionW, 24), "REQUISITION FEE: <color=#F5C839>1.0 ✪ GOLD</color>", feeStyle);

            Rect btnRect = new Rect(actionX, cardRect.y + pad + 72, actionW, 46);
            bool btnClicked = GUI.Button(btnRect, "OPEN TERMINAL BAY ▶", _btnPrimary);
            // The id includes the banner index so that moving between cards' buttons registers as
            // a new hover and plays a sound.
            CheckHoverAndClick("btn_open_banner_terminal_" + i, btnClicked, btnRect);
            
            // Opening from the catalog also resets the category filter, which the widget's open
            // path does not do.
            if (btnClicked)
            {
                _selectedBannerIndex = i;
                _currentBannerIndex = i;
                _inspectedRewardIndex = 0;
                _categoryFilter = 0; 
            }
            GUILayout.Space(14f);
        }
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Shows one banner as three columns. The left column is a sorted, filterable grid of rewards.
    /// The centre column previews the hovered or selected reward and holds the spin button. The
    /// right column shows odds and stats. The odds use a total weight built only from unowned
    /// entries, so owned items do not count toward the percentages.
    /// </summary>
    private void DrawBannerTerminalView(float mw, float mh)
    {
        // Replaces a stale index with 0 before indexing, and mirrors the selection into
        // _currentBannerIndex so the widget picks up from here.
        if (_selectedBannerIndex < 0 || _selectedBannerIndex >= allBanners.Length)
        {
            _selectedBannerIndex = 0;
        }
        _currentBannerIndex = _selectedBannerIndex;
        GachaBannerData b = allBanners[_selectedBannerIndex];

        float topBarH = 44f;
        GUILayout.BeginHorizontal(GUILayout.Height(topBarH));
        // The back button closes its horizontal group before returning, so Begin and End stay
        // balanced when the rest of the view is skipped for this event.
        if (DrawLayoutBtn("< RETURN TO CATALOG", _btnSecondary, "btn_gacha_back_catalog", GUILayout.Width(220), GUILayout.Height(38)))
        {
            _selectedBannerIndex = -1;
            GUILayout.EndHorizontal();
            return;
        }

        GUILayout.Space(16);
        GUILayout.Label(b.bannerTitle.ToUpper(), _titleStyle, GUILayout.Height(38));
        GUILayout.FlexibleSpace();

        if (EconomyManager.Profile != null)
        {
            GUILayout.Label(string.Format("FUNDS: <color=#5CD65C>${0:N0}</color>   |   GOLD: <color=#F5C839>{1:0.#} ✪</color>", EconomyManager.Profile.totalMoney, EconomyManager.Profile.goldCoins), _subTitleStyle, GUILayout.Height(38));
        }

        GUILayout.Space(55f);
        GUILayout.EndHorizontal();

        GUILayout.Space(4f);

        // Sorts a copy, so the banner's lootPool keeps its own order. Entries are ordered by type
        // priority and then by name, ordinal and case-insensitive. For example, a weapon skin
        // named "a" still sorts after an operator named "z", because priority 2 comes after 1.
        List<GachaItemEntry> sortedLoot = new List<GachaItemEntry>(b.lootPool);
        sortedLoot.Sort((left, right) =>
        {
            int pA = GetRewardTypePriority(left.rewardType);
            int pB = GetRewardTypePriority(right.rewardType);
            if (pA != pB) return pA.CompareTo(pB);
            return string.Compare(left.rewardName, right.rewardName, StringComparison.OrdinalIgnoreCase);
        });

        // Owned entries count toward progress, and unowned ones add their weight to the odds
        // denominator. A dropWeight of 0 or less falls back to the default weight for the reward
        // type.
        int totalItems = sortedLoot.Count;
        int ownedCount = 0;
        float totalWeight = 0f;
        foreach (var r in sortedLoot)
        {
            if (IsItemOwned(r))
            {
                ownedCount++;
            }
            else
            {
                totalWeight += r.dropWeight > 0f ? r.dropWeight : GachaItemEntry.GetDefaultWeight(r.rewardType);
            }
        }
        // An empty pool never counts as fully claimed, which keeps the spin button path available.
        bool bannerFullyClaimed = totalItems > 0 && ownedCount == totalItems;

        GUILayout.BeginHorizontal(GUILayout.Height(32));
        GUILayout.Label("CATEGORY FILTER:", _dimLabelStyle, GUILayout.Width(130), GUILayout.Height(28));
        // The active filter is drawn with the primary-coloured nav style and the others with the
        // secondary style. A click takes effect on the next event.
        if (DrawLayoutBtn("ALL MATERIEL", _categoryFilter == 0 ? _navBtnActiveStyle : _btnSecondary, "btn_filter_all", GUILayout.Width(130), GUILayout.Height(28))) _categoryFilter = 0;
        GUILayout.Space(6);
        if (DrawLayoutBtn("OPERATIVES", _categoryFilter == 1 ? _navBtnActiveStyle : _btnSecondary, "btn_filter_ops", GUILayout.Width(130), GUILayout.Height(28))) _categoryFilter = 1;
        GUILayout.Space(6);
        if (DrawLayoutBtn("ARSENAL", _categoryFilter == 2 ? _navBtnActiveStyle : _btnSecondary, "btn_filter_wpn", GUILayout.Width(130), GUILayout.Height(28))) _categoryFilter = 2;
        GUILayout.FlexibleSpace();
        GUILayout.Label(bannerFullyClaimed ? "<color=#5CD65C>100% REQUISITIONS SECURED</color>" : $"SUPPLY PROGRESS: <color=#F5C839>{ownedCount} / {totalItems}</color> LOTS", _subTitleStyle, GUILayout.Height(28));
        GUILayout.EndHorizontal();

        GUILayout.Space(8);

        // Indices into this filtered list are what the selection and hover fields store. After a
        // filter change the same index can point at a different item.
        List<GachaItemEntry> displayedRewards = new List<GachaItemEntry>();
        for (int i = 0; i < sortedLoot.Count; i++)
        {
            GachaItemEntry rw = sortedLoot[i];
            if (_categoryFilter == 1 && rw.rewardType != GachaRewardType.Operator && rw.rewardType != GachaRewardType.OperatorSkin) continue;
            if (_categoryFilter == 2 && rw.rewardType != GachaRewardType.Weapon && rw.rewardType != GachaRewardType.WeaponSkin) continue;
            displayedRewards.Add(rw);
        }

        // Column height subtracts the top bar and the filter row with its spacing. availW
        // subtracts the two 18 px gaps between columns, and the split is 40/36/remaining percent:
        // with availW = 1000 that gives 400, 360 and 240.
        float mainH = mh - 32f - topBarH - 52f;
        float availW = mw - 36f;
        float leftW = Mathf.Round(availW * 0.40f);
        float centerW = Mathf.Round(availW * 0.36f);
        float rightW = availW - leftW - centerW;

        GUILayout.BeginHorizontal(GUILayout.Height(mainH));

        float cardWidth = 145f;
        // With a 145 px card plus 12 px spacing: (400 - 30) / 157 = 2.36, which floors to 2
        // columns. Max keeps at least one column in narrow windows.
        int colsPerRow = Mathf.Max(1, Mathf.FloorToInt((leftW - 30f) / (cardWidth + 12f)));

        GUILayout.BeginVertical(GUILayout.Width(leftW), GUILayout.Height(mainH));
        _rewardsScrollPos = GUILayout.BeginScrollView(_rewardsScrollPos, GUILayout.Width(leftW), GUILayout.Height(mainH));

        int hoveredThisFrame = -1;
        // While the popup is open the pointer is moved far outside every card, so no card
        // registers a hover.
        Vector2 mousePos = _showResultModal ? new Vector2(-9999, -9999) : Event.current.mousePosition;

        if (displayedRewards.Count > 0)
        {
            GUILayout.BeginHorizontal();
            int colCount = 0;
            for (int displayIdx = 0; displayIdx < displayedRewards.Count; displayIdx++)
            {
                // Starts a new row each time colCount reaches a multiple of colsPerRow, but not
                // before the first card, which keeps one open horizontal group at all times.
                if (colCount > 0 && colCount % colsPerRow == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.Space(12);
                    GUILayout.BeginHorizontal();
                }

                GachaItemEntry r = displayedRewards[displayIdx];
                bool claimed = IsItemOwned(r);
                bool isSelected = (displayIdx == _inspectedRewardIndex);

                Color borderColor = isSelected ? new Color(0.96f, 0.78f, 0.22f, 1f) : (claimed ? new Color(0.25f, 0.45f, 0.28f, 0.9f) : new Color(0.24f, 0.35f, 0.26f, 0.85f));
                Color bgColor = isSelected ? new Color(0.18f, 0.24f, 0.16f, 0.98f) : (claimed ? new Color(0.10f, 0.14f, 0.11f, 0.92f) : new Color(0.11f, 0.14f, 0.12f, 0.9f));

                // A new style is built per card per event; its background texture comes from the
                // MakeTex cache.
                GUIStyle cardStyle = new GUIStyle(GUI.skin.box);
                cardStyle.normal.background = MakeTex(2, 2, bgColor);
                cardStyle.padding = new RectOffset(6, 6, 6, 6);

                GUILayout.BeginVertical(cardStyle, GUILayout.Width(cardWidth), GUILayout.Height(175));
                Rect iconRect = GUILayoutUtility.GetRect(cardWidth - 12, 115);
                // A clear fill with a coloured edge draws only the frame around the icon area, and
                // the colour marks selection and claimed state.
                DrawBorderedBox(new Rect(iconRect.x - 2, iconRect.y - 2, iconRect.width + 4, iconRect.height + 4), borderColor, Color.clear, 1.0f);
                // Badge numbers are 1-based positions in the filtered list, padded to two digits:
                // index 2 shows as #03.
                GUI.Box(new Rect(iconRect.x + 4, iconRect.y + 4, 34, 18), $"#{displayIdx + 1:D2}", _orderBadgeStyle);

                Rect spriteRect = new Rect(iconRect.x + 6, iconRect.y + 24, iconRect.width - 12, 86);
                Color oldColor = GUI.color;
                // Unclaimed items are drawn slightly dimmed; the tint is restored right after so
                // it does not spread to later draws.
                if (!claimed) GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.92f);
                DrawRewardIcon(spriteRect, r);
                GUI.color = oldColor;

                GUILayout.Space(2);
                GUIStyle nameStyle = new GUIStyle(isSelected ? _labelStyle : _dimLabelStyle);
                nameStyle.fontSize = 11;
                nameStyle.alignment = TextAnchor.MiddleCenter;
                nameStyle.wordWrap = false;
                nameStyle.clipping = TextClipping.Clip;
                GUILayout.Label(r.rewardName.ToUpper(), nameStyle, GUILayout.Width(cardWidth - 12));

                Rect badgeRect = GUILayoutUtility.GetRect(cardWidth - 12, 20);
                if (claimed)
                {
                    GUI.Box(badgeRect, "CLAIMED ✓", _badgeClaimedStyle);
                }
                else
                {
                    GUI.Box(badgeRect, "AVAILABLE", _badgeReadyStyle);
                }

                GUILayout.EndVertical();

                // After EndVertical, GetLastRect returns the rect of the whole card. It is used
                // both for the hover test and for an invisible button covering the card.
                Rect cardRect = GUILayoutUtility.GetLastRect();
                if (!_showResultModal && Event.current.type == EventType.Repaint)
                {
                    if (cardRect.Contains(mousePos))
                    {
                        hoveredThisFrame = displayIdx;
                    }
                }

                // The && skips GUI.Button entirely while the popup shows, so the covered cards
                // take no clicks.
                bool cardClicked = !_showResultModal && GUI.Button(cardRect, GUIContent.none, GUIStyle.none);
                CheckHoverAndClick("gacha_reward_slot_" + displayIdx, cardClicked, cardRect);
                if (cardClicked)
                {
                    _inspectedRewardIndex = displayIdx;
                }

                GUILayout.Space(12);
                colCount++;
            }
            GUILayout.EndHorizontal();
        }

        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        // The hover result is published only after a full Repaint pass and picked up at the next
        // Layout in DrawGachaModal.
        if (Event.current.type == EventType.Repaint)
        {
            _pendingHoveredRewardIndex = hoveredThisFrame;
        }

        GUILayout.Space(18);

        // A hovered card takes priority over the clicked selection for the preview and the
        // dossier. Any index out of range falls back to 0: with 5 items, no hover and an inspected
        // index of 7 left from another filter, slot 0 is shown.
        int inspectIdx = _hoveredRewardIndex >= 0 && _hoveredRewardIndex < displayedRewards.Count 
                             ? _hoveredRewardIndex 
                             : _inspectedRewardIndex;
                             
        if (inspectIdx < 0 || inspectIdx >= displayedRewards.Count) inspectIdx = 0;
        
        // Null when the current filter matches nothing, in which case both side columns draw only
        // their empty boxes.
        GachaItemEntry active = displayedRewards.Count > 0 && inspectIdx < displayedRewards.Count ? displayedRewards[inspectIdx] : null;

        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(centerW), GUILayout.Height(mainH));
        if (active != null)
        {
            bool activeOwned = IsItemOwned(active);
            string partTypeFull = "REQUISITION // " + active.rewardType.ToString().ToUpper();
            // A linked operator or weapon replaces the generic type label, and the operator check
            // wins if both are set.
            if (active.targetOperator != null) partTypeFull = "OPERATIVE CAMOUFLAGE (" + active.targetOperator.GetBaseOperatorName().ToUpper() + ")";
            else if (active.targetWeapon != null) partTypeFull = "WEAPON CHASSIS (" + active.targetWeapon.itemName.ToUpper() + ")";

            GUILayout.Label("LOT: <color=#F5C839>" + active.rewardName.ToUpper() + "</color>", _brightHeaderStyle, GUILayout.Height(22));
            GUILayout.Label(partTypeFull, _dimLabelStyle, GUILayout.Height(16));
            GUILayout.Space(6);

            // The preview square grows with the column but never below 120 px. With mainH = 500 it
            // is 335 px tall.
            float squareSide = Mathf.Max(120f, mainH - 165f);
            Rect squareRect = GUILayoutUtility.GetRect(centerW - 32, squareSide);
            DrawBorderedBox(squareRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1.5f);
            DrawBlueprintGrid(squareRect, 38f, new Color(0.18f, 0.28f, 0.20f, 0.28f));

            Color oldC = GUI.color;
            if (!activeOwned) GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.95f);

            DrawRewardIcon(new Rect(squareRect.x + 20, squareRect.y + 20, squareRect.width - 40, squareRect.height - 40), active, true);
            GUI.color = oldC;

            GUILayout.Space(10);

            // The spin needs a loaded profile with at least 1.0 gold, a banner that still has
            // unowned items, and no popup already showing.
            bool canAffordClick = bannerFullyClaimed == false && EconomyManager.Profile != null && EconomyManager.Profile.goldCoins >= 1.0f && !bannerFullyClaimed && !_showResultModal;
            if (bannerFullyClaimed)
            {
                GUIStyle claimedFullStyle = new GUIStyle(_settingsBoxStyle);
                claimedFullStyle.alignment = TextAnchor.MiddleCenter;
                claimedFullStyle.normal.textColor = new Color(0.36f, 0.85f, 0.36f, 1f);
                GUILayout.Box("✓ ALL BANNER LOTS ACQUIRED", claimedFullStyle, GUILayout.Height(44));
            }
            else
            {
                GUI.enabled = canAffordClick;
                string spinBtnText = "LAUNCH REQUISITION // -1.0 ✪ GOLD";
                // Deducts one gold before rolling. Through EconomyManager.Instance this calls
                // RemoveGoldCoinsLocal(1). Without an instance the profile is edited directly,
                // clamped at 0 and rounded to two decimals (2.5 becomes 1.5), then saved.
                if (DrawLayoutBtn(spinBtnText, _spinBtnStyle, "btn_gacha_spin", GUILayout.Height(44)))
                {
                    if (EconomyManager.Instance != null)
                    {
                        EconomyManager.Instance.RemoveGoldCoinsLocal(1f);
                    }
                    else if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.goldCoins = (float)Math.Round(Mathf.Max(0, EconomyManager.Profile.goldCoins - 1f), 2);
                        EconomyManager.SaveProfile();
                    }

                    // The result must be stored before _showResultModal is set, because the popup
                    // reads _lastResult.entry when it draws.
                    _lastResult = GachaRoller.Roll(b);
                    _showResultModal = true;
                    // Resetting the timer here gives each spin a fresh 5 s popup.
                    _resultAutoCloseTimer = RESULT_AUTO_CLOSE_DURATION; 
                    PlaySound(buySound);
                }
                GUI.enabled = true;
            }
        }
        GUILayout.EndVertical();

        GUILayout.Space(18);

        // RIGHT COLUMN STATS PANEL
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(rightW), GUILayout.Height(mainH));
        if (active != null)
        {
            bool activeOwned = IsItemOwned(active);
            // Uses the same weight rule as the totalWeight sum so that the shown percentages match
            // that denominator. For example, unowned weights 10, 30 and 60 give the 60 entry 60 /
            // 100 × 100 = 60.0%, and owned entries show 0.0%.
            float wPerc = active.dropWeight > 0 ? active.dropWeight : GachaItemEntry.GetDefaultWeight(active.rewardType);
            float percentage = 0f;
            if (!activeOwned && totalWeight > 0)
            {
                percentage = (wPerc / totalWeight) * 100f;
            }
            string displayOddsStr = activeOwned ? "<color=#888888>0.0% (CLAIMED)</color>" : $"<color=#5CD65C>{percentage:F1}% PROBABILITY</color>";
            string poolStatusStr = activeOwned ? "<color=#5CD65C>ACQUIRED (REMOVED FROM POOL)</color>" : "<color=#F5C839>AVAILABLE IN POOL</color>";

            GUILayout.BeginVertical(_statCardStyle);
            GUILayout.Label("SUPPLY DOSSIER & ODDS", _brightHeaderStyle);
            GUILayout.Space(4);
            GUILayout.Label("REWARD   : <color=#F5C839>" + active.rewardName.ToUpper() + "</color>", _dimLabelStyle);
            GUILayout.Label("ODDS     : " + displayOddsStr, _dimLabelStyle);
            GUILayout.Label("STATUS   : " + poolStatusStr, _dimLabelStyle);
            GUILayout.EndVertical();
            GUILayout.Space(6);

            // The scroll area takes the column height minus room for the odds card, with at least
            // 100 px.
            float maxInfoH = Mathf.Max(100f, mainH - 120f);
            _dossierScrollPos = GUILayout.BeginScrollView(_dossierScrollPos, GUILayout.Width(rightW - 28), GUILayout.Height(maxInfoH));
            
            if (active.targetOperator != null)
            {
                SkinData os = active.targetOperator;
                GUILayout.Label("BIOMETRIC ATTRIBUTES", _brightHeaderStyle);
                // Health and stamina are shown as a base of 100 plus the operator's bonus, with
                // bars scaled to 80–150 and 80–160.
                float hpKg = 100f + os.hpBonus;
                DrawStatRow("MAX HEALTH", hpKg, 80f, 150f, "HP", true, "0.##");
                float spKg = 100f + os.staminaBonus;
                DrawStatRow("TACTICAL STAMINA", spKg, 80f, 160f, "SP", true, "0.##");
                DrawStatRow("STAMINA RECOVERY", os.staminaRegenBase, 10f, 40f, "SP/s", true, "0.##");
                DrawStatRow("COMBAT WALK", os.walkSpeedBase, 3.0f, 6.0f, "m/s", true, "0.##");
                DrawStatRow("SPRINT PACE", os.sprintSpeedBase, 5.0f, 10.0f, "m/s", true, "0.##");
                DrawStatRow("AIM SETTLE TIME", os.aimSettleDuration, 0.1f, 0.4f, "sec", false, "0.##");
                GUILayout.Space(6);
                GUILayout.Label("WEAPON SPECIALIZATION", _brightHeaderStyle);
                if (os.masteries != null && os.masteries.Length > 0)
                {
                    foreach (var m in os.masteries)
                    {
                        GUILayout.Label($"• {m.category}: Recoil x{m.recoilMult:0.##} | Spread x{m.spreadMult:0.##}", _dimLabelStyle);
                    }
                }
                else GUILayout.Label("• Standard Multi-Weapon Proficiency", _dimLabelStyle);
            }
            else if (active.targetWeapon != null)
            {
                WeaponData ws = active.targetWeapon;
                // fireRate is read as seconds per shot: 0.1 gives 60 / 0.1 = 600 RPM. Max keeps a
                // zero rate from dividing by zero.
                float realRPM = 60f / Mathf.Max(0.001f, ws.fireRate);
                GUILayout.Label("BALLISTIC PERFORMANCE", _brightHeaderStyle);
                DrawStatRow("BULLET IMPACT", ws.damage, 10f, 120f, "HP", true, "0.##");
                DrawStatRow("FIRE RATE", realRPM, 150f, 1200f, "RPM", true, "F0");
                DrawStatRow("EFFECTIVE RANGE", ws.range, 20f, 150f, "M", true, "0.##");
                DrawStatRow("CHASSIS WEIGHT", ws.weightKg, 0.5f, 12.0f, "KG", false, "0.0");
                GUILayout.Space(6);
                GUILayout.Label("STABILITY & RECOIL PROFILE", _brightHeaderStyle);
                // hipSpread is multiplied by 100 so a value of 0.05 reads as 5 %.
                DrawStatRow("HIPFIRE SPREAD", ws.hipSpread * 100f, 1.0f, 15.0f, "%", false, "0.##");
                DrawStatRow("ADS VERT RECOIL", ws.adsVerticalRecoil, 0.05f, 1.50f, "", false, "0.##");
            }
            else
            {
                // Rewards with neither an operator nor a weapon show their description, or a fixed
                // default text when it is empty.
                GUILayout.Label("SUPPLY REQUISITION BRIEFING", _brightHeaderStyle);
                GUILayout.BeginVertical(_statCardStyle);
                GUIStyle descStyle = new GUIStyle(_dimLabelStyle);
                descStyle.fontSize = 13;
                descStyle.alignment = TextAnchor.UpperLeft;
                descStyle.wordWrap = true;
                GUILayout.Label(!string.IsNullOrEmpty(active.description) ? active.description : "Classified military ordnance delivered via air drop contract.", descStyle);
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Draws a centred popup, at most 620 × 700 and at least 30 px in from each screen edge,
    /// showing the rolled entry's large icon and its name. It closes through the X, the confirm
    /// button or the Update timer, and each of these clears _showResultModal.
    /// </summary>
    private void DrawResultPopup(float vw, float vh)
    {
        // A second full-screen dim goes over the already dimmed modal, so the terminal behind
        // reads as inactive.
        GUI.Box(new Rect(0f, 0f, vw, vh), "", _modalOverlayStyle);
        float fullW = Mathf.Min(620f, vw - 60f);
        float fullH = Mathf.Min(700f, vh - 60f);
        // Centres the box: with vw = 1920 and width 620 the box starts at x = (1920 - 620) / 2 =
        // 650.
        Rect overlayRect = new Rect((vw - fullW) * 0.5f, (vh - fullH) * 0.5f, fullW, fullH);
        DrawBorderedBox(overlayRect, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.08f, 0.10f, 0.09f, 0.98f), 2.5f);

        float pad = 20f;
        Rect inner = new Rect(overlayRect.x + pad, overlayRect.y + pad, overlayRect.width - pad * 2, overlayRect.height - pad * 2);
        float tY = inner.y;

        GUI.Label(new Rect(inner.x, tY, inner.width - 40f, 26), "SUPPLY AIRDROP // DECRYPTED", _titleStyle);
        if (GUI.Button(new Rect(inner.x + inner.width - 34, tY, 34, 26), "X", _btnCloseModalStyle))
        {
            _showResultModal = false;
            PlaySound(clickSound);
        }
        tY += 34;

        float actH = 46f;
        float stageH = 340f;
        Rect stageRect = new Rect(inner.x, tY, inner.width, stageH);
        
        // NO ROUNDED EDGES
        
        DrawBorderedBox(stageRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.04f, 0.06f, 0.05f, 0.98f), 1.5f);
        DrawBlueprintGrid(stageRect, 36f, new Color(0.18f, 0.28f, 0.20f, 0.28f));
        DrawRewardIcon(new Rect(stageRect.x + 16, stageRect.y + 16, stageRect.width - 32, stageRect.height - 32), _lastResult.entry, true);
        tY += stageH + 14;

        GUIStyle winnerStyle = new GUIStyle(_titleStyle);
        winnerStyle.fontSize = 22;
        winnerStyle.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new Rect(inner.x, tY, inner.width, 28), "SECURED: <color=#F5C839>" + _lastResult.entry.rewardName.ToUpper() + "</color>", winnerStyle);
        tY += 32;

        GUIStyle msgStyle = new GUIStyle(_dimLabelStyle);
        msgStyle.fontSize = 13;
        msgStyle.alignment = TextAnchor.MiddleCenter;
        msgStyle.normal.textColor = new Color(0.35f, 0.85f, 0.35f, 1f);
        GUI.Label(new Rect(inner.x, tY, inner.width, 22), "✓ NEW UNIQUE MATERIEL SECURED IN OPERATIVE ARSENAL", msgStyle);

        // The confirm button is anchored to the bottom of the inner rect, so extra height becomes
        // empty space above it instead of moving it.
        Rect okRect = new Rect(inner.x, inner.y + inner.height - actH, inner.width, actH);
        // Ceil with a floor of 1 never shows 0 s: a timer of 4.2 shows 5s and 0.3 shows 1s.
        int secondsLeft = Mathf.Max(1, Mathf.CeilToInt(_resultAutoCloseTimer));
        if (GUI.Button(okRect, $"CONFIRM REQUISITION ({secondsLeft}s)", _btnPrimary))
        {
            _showResultModal = false;
            PlaySound(clickSound);
        }
    }

    /// <summary>
    /// Draws one stat as a label and a right-aligned value with its unit, then a 16-segment bar for
    /// where the value sits between the two bounds. For example, a walk speed of 4.5 within 3–6
    /// gives (4.5 - 3) / 3 = 0.5, which lights 8 segments.
    /// </summary>
    private void DrawStatRow(string label, float activeVal, float minBound, float maxBound, string unit, bool higherIsBetter = true, string format = "0.##")
    {
        Color actualGreen = new Color(0.92f, 0.88f, 0.78f, 1f); // CLEAN BRIGHT CREAM/WHITE OPERATIONAL
        GUILayout.BeginVertical(_statCardStyle, GUILayout.Height(36));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _dimLabelStyle, GUILayout.Width(130));
        GUIStyle valStyle = new GUIStyle(_labelStyle);
        valStyle.fontSize = 13;
        valStyle.normal.textColor = actualGreen;
        valStyle.alignment = TextAnchor.MiddleRight;
        GUILayout.Label(activeVal.ToString(format) + " " + unit, valStyle);
        GUILayout.EndHorizontal();
        // Clamp01 pins values outside the bounds to an empty or full bar, and the 0.001 floor
        // keeps equal bounds from dividing by zero.
        float p = Mathf.Clamp01((activeVal - minBound) / Mathf.Max(0.001f, maxBound - minBound));
        Rect bRect = GUILayoutUtility.GetRect(220f, 4);
        // The bar rect is moved up 2 px to sit tighter under the value row.
        bRect.y -= 2;
        DrawSegmentedBar(bRect, p, new Color(0.96f, 0.78f, 0.22f, 1.0f), new Color(0.16f, 0.20f, 0.17f, 0.75f), 16, 2f);
        GUILayout.EndVertical();
        GUILayout.Space(2);
    }

    /// <summary>
    /// Must run right after the button it wraps, because CheckHoverAndClick reads
    /// GUILayoutUtility.GetLastRect when no rect is given.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        CheckHoverAndClick(id, clicked);
        return clicked;
    }

    /// <summary>
    /// Does nothing while GUI is disabled, so dimmed controls make no sound. On Repaint, entering a
    /// new control plays one debounced hover sound at 0.4 volume and leaving clears the id. A click
    /// plays the click sound and keeps the id as hovered, so no hover sound follows the click.
    /// </summary>
    private void CheckHoverAndClick(string id, bool clicked, Rect? explicitRect = null)
    {
        if (!GUI.enabled) return;

        if (Event.current.type == EventType.Repaint)
        {
            // Without an explicit rect this falls back to the last layout rect, which is the
            // button just drawn when called through DrawLayoutBtn.
            Rect area = explicitRect.HasValue ? explicitRect.Value : GUILayoutUtility.GetLastRect();
            bool hovering = area.Contains(Event.current.mousePosition);

            if (hovering && _hoveredButtonId != id)
            {
                _hoveredButtonId = id;
                PlaySound(hoverSound, 0.4f, true); // PERFECT TIME-BASED DEBOUNCER
            }
            else if (!hovering && _hoveredButtonId == id)
            {
                _hoveredButtonId = "";
            }
        }

        if (clicked)
        {
            // Only a clip assigned at this point plays here, so a click with no click clip stays
            // silent instead of going through PlaySound's fallback.
            if (clickSound != null) PlaySound(clickSound);
            _hoveredButtonId = id;
        }
    }

    /// <summary>
    /// Null, missing or empty pools count as not claimed. Otherwise it is true only when every
    /// entry is owned, stopping at the first unowned one.
    /// </summary>
    private bool IsBannerFullyClaimed(GachaBannerData banner)
    {
        if (banner == null || banner.lootPool == null || banner.lootPool.Count == 0)
        {
            return false;
        }

        foreach (var rw in banner.lootPool)
        {
            if (!IsItemOwned(rw))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Routes every ownership check in this class through GachaRoller.
    /// </summary>
    private bool IsItemOwned(GachaItemEntry item)
    {
        return GachaRoller.IsItemOwned(item);
    }

    /// <summary>
    /// Draws the best available image for a reward, and stops after the first one drawn. With
    /// preferFullBody the reward's own full sprite wins. Operator rewards then try, for full body:
    /// the variant body, the variant portrait, then the operator's skin sprite or portrait. Without
    /// preferFullBody they try the variant portrait or body, or the operator portrait when no
    /// variant matches. If nothing is found, it falls through to the weapon icon and finally to
    /// previewIcon.
    /// </summary>
    private void DrawRewardIcon(Rect position, GachaItemEntry reward, bool preferFullBody = false)
    {
        if (reward == null) return;

        // 1. Explicitly check fullSizeSprite if preferFullBody is true
        if (preferFullBody && reward.fullSizeSprite != null)
        {
            DrawSprite(position, reward.fullSizeSprite);
            return;
        }

        // 2. PRIORITY: OPERATOR SPAWNS
        if (reward.targetOperator != null)
        {
            // The variant is looked up by the reward's targetSkinId; a null result sends the code
            // to the operator's own sprites.
            SkinVariant chosen = reward.targetOperator.GetVariantById(reward.targetSkinId);
            Sprite chosenSprite = null;
            if (preferFullBody)
            {
                if (reward.fullSizeSprite != null) chosenSprite = reward.fullSizeSprite;
                else if (chosen != null && chosen.bodySprite != null) chosenSprite = chosen.bodySprite;
                else if (chosen != null && chosen.portraitSprite != null) chosenSprite = chosen.portraitSprite;
                else chosenSprite = reward.targetOperator.skinSprite != null ? reward.targetOperator.skinSprite : reward.targetOperator.portraitSprite;
            }
            else
            {
                chosenSprite = chosen != null ? (chosen.portraitSprite != null ? chosen.portraitSprite : chosen.bodySprite) : reward.targetOperator.portraitSprite;
            }

            if (chosenSprite != null)
            {
                DrawSprite(position, chosenSprite);
                return;
            }
        }

        // 3. WEAPON SKINS & METALLIC WEAPONS
        if (reward.targetWeapon != null)
        {
            // A reward-specific preview icon is preferred over the weapon's generic icon.
            Texture2D fallbackIcon = reward.previewIcon != null ? reward.previewIcon : reward.targetWeapon.icon;
            if (fallbackIcon != null)
            {
                GUI.DrawTexture(position, fallbackIcon, ScaleMode.ScaleToFit);
                return;
            }
        }

        // 4. GENERIC UPGRADE ITEMS
        if (reward.previewIcon != null)
        {
            GUI.DrawTexture(position, reward.previewIcon, ScaleMode.ScaleToFit);
        }
    }

    /// <summary>
    /// Draws only the sprite's region of its texture, by turning its pixel textureRect into UV
    /// fractions, and fits it inside the rect keeping its aspect ratio, centred. A 200×400 sprite
    /// in a 300×300 rect draws 150×300 offset 75 px from the left. A 400×200 sprite first computes
    /// 600 px wide, which is over 300, so it becomes 300×150 offset 75 px from the top.
    /// </summary>
    private void DrawSprite(Rect position, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return;

        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        
        // A zero-sized rect would make the aspect ratio divide by zero, so such sprites are
        // skipped.
        if (r.width <= 0f || r.height <= 0f) return;

        Rect uv = new Rect(
            r.x / tex.width,
            r.y / tex.height,
            r.width / tex.width,
            r.height / tex.height
        );
        
        float spriteAspect = r.width / r.height;
        
        float drawH = position.height;
        float drawW = drawH * spriteAspect;
        
        if (drawW > position.width)
        {
            drawW = position.width;
            drawH = drawW / spriteAspect;
        }
        
        Rect drawRect = new Rect(
            position.x + (position.width - drawW) * 0.5f,
            position.y + (position.height - drawH) * 0.5f,
            drawW,
            drawH
        );
        
        GUI.DrawTextureWithTexCoords(drawRect, tex, uv, true);
    }

    /// <summary>
    /// Draws 1 px lines in the tint colour every step pixels, starting at the rect's left and top
    /// edges, using the white texture tinted through GUI.color. A step of 0 or less would never
    /// advance the loops.
    /// </summary>
    private void DrawBlueprintGrid(Rect area, float step, Color gridCol)
    {
        Color old = GUI.color;
        GUI.color = gridCol;
        for (float x = area.x; x < area.x + area.width; x += step)
        {
            GUI.DrawTexture(new Rect(x, area.y, 1f, area.height), Texture2D.whiteTexture);
        }
        for (float y = area.y; y < area.y + area.height; y += step)
        {
            GUI.DrawTexture(new Rect(area.x, y, area.width, 1f), Texture2D.whiteTexture);
        }
        GUI.color = old;
    }

    /// <summary>
    /// Fills the rect first and then draws four edges of borderWidth inside it, so the border sits
    /// on top and the rect's outer size is unchanged. A Color.clear border skips the edges, and a
    /// clear fill leaves only the frame.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color old = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = old;
    }

    /// <summary>
    /// Splits the width into equal segments separated by gaps and lights RoundToInt(fill × count)
    /// of them from the left. For width 220, 16 segments and a 2 px gap: (220 - 15 × 2) / 16 =
    /// 11.875 px per segment, and a fill of 0.5 lights 8 of them.
    /// </summary>
    private void DrawSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        if (totalSegments <= 0) return;
        float totalGapsW = (totalSegments - 1) * gap;
        float segW = (position.width - totalGapsW) / totalSegments;
        int activeSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);
        Color old = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            Rect segRect = new Rect(position.x + i * (segW + gap), position.y, segW, position.height);
            GUI.color = (i < activeSegments) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = old;
    }

/// <summary>
/// Fills only the clips still unassigned, and buySound reuses the menu click sound. It runs from
/// Awake and again from PlaySound whenever a requested clip is null.
/// </summary>
public void EnsureAudioClips()
    {
        if (NetworkMenu.Instance != null)
        {
            if (hoverSound == null) hoverSound = NetworkMenu.Instance.menuHoverSound;
            if (clickSound == null) clickSound = NetworkMenu.Instance.menuClickSound;
            if (buySound == null) buySound = NetworkMenu.Instance.menuClickSound;
        }
    }

    /// <summary>
    /// Plays a clip once on the shared source. Hover sounds are dropped if another started within
    /// 0.08 s of unscaled time, so the debounce still works when Time.timeScale is 0. Volume is the
    /// profile's hover or UI level (0.8 or 1.0 without a profile), times the clip's normaliser gain
    /// capped at 1, times volumeMult. For example, uiVol 0.9, gain 1.4 and mult 0.4 give 0.9 × 1 ×
    /// 0.4 = 0.36. Pitch is randomised by ±3% on each play.
    /// </summary>
    private void PlaySound(AudioClip clip, float volumeMult = 1.0f, bool isHover = false)
    {
        if (isHover)
        {
            if (Time.unscaledTime - _lastHoverSoundTime < 0.08f) return;
            _lastHoverSoundTime = Time.unscaledTime;
        }

        if (clip == null)
        {
            EnsureAudioClips();
            // A missing clip is replaced by the hover or click clip depending on the call type. If
            // that is still null, nothing plays.
            clip = isHover ? hoverSound : clickSound;
        }
        if (clip != null && _audioSource != null)
        {
            float vol = isHover ? (EconomyManager.Profile != null ? EconomyManager.Profile.uiHoverVol : 0.8f) : (EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1.0f);
            _audioSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
            float gain = AudioNormalizer.GetGain(clip);
            _audioSource.PlayOneShot(clip, Mathf.Clamp01(vol) * Mathf.Min(gain, 1.0f) * volumeMult);
        }
    }

    /// <summary>
    /// Returns the cached texture for this colour if it still exists; a texture Unity has destroyed
    /// compares equal to null and gets rebuilt. Otherwise it fills w × h pixels with the colour,
    /// uploads them with Apply and stores the result under the colour.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null)
        {
            return cached;
        }

        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D result = new Texture2D(w, h);
        result.SetPixels(pix);
        result.Apply();
        _texCache[c] = result;
        return result;
    }
}
