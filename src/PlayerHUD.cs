/*
 * Draws the owning player's heads-up display with Unity's immediate-mode GUI and runs the
 * end-of-match flow. On the owner only, Update measures movement speed, turns drops in the loaded
 * round count into crosshair bloom, and reports match end once per spawn. OnGUI scales everything
 * onto a virtual canvas 850 units tall and builds styles and procedural textures through
 * InitStyles. It then either shows the debrief modal or layers the vignettes, vital pylons, weapon
 * dock, center progress widgets and crosshair. TriggerHitVignette and RegisterEnemyDamage feed
 * shared fields that the draw methods decay, and the debrief buttons hand off to a
 * RestartSequenceRunner that shuts networking down and reloads the scene.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

/// <summary>
/// Unity adds PlayerCombat and PlayerController when this component is attached, so Awake can read
/// both directly. The skin manager, weapon view model and sound manager are not required, and every
/// use of them below checks for null first.
/// </summary>
[RequireComponent(typeof(PlayerCombat))]
[RequireComponent(typeof(PlayerController))]
public class PlayerHUD : NetworkBehaviour
{
    private PlayerCombat _combat;
    private PlayerController _controller;
    /// <summary>
    /// Assigned only in OnNetworkSpawn on the owner, so it stays null on every other copy of the
    /// player and DrawBtn plays no sounds there.
    /// </summary>
    private PlayerSoundManager _soundManager;
    private PlayerSkinManager _skinManager;
    private PlayerWeaponViewModel _viewModel;
    /// <summary>
    /// Runs from 0 to 1, moves toward 1 while ready or aiming down sights, and scales the ring's
    /// alpha fully and the dot's alpha from 0.25 up to 1.
    /// </summary>
    private float _crosshairStanceFade = 0f;

    /// <summary>
    /// Id of the button the pointer was last over. The hover sound plays only when this changes to
    /// a new id; an empty string means no button is hovered.
    /// </summary>
    private string _hoveredBtnId = "";
    /// <summary>
    /// Seconds left before the FPS readout refreshes. Each refresh window is 0.25 s.
    /// </summary>
    private float _fpsTimeLeft = 0.25f;
    private float _displayedFPS = 60f;
    /// <summary>
    /// BeginScrollView returns the new offset, so the offset has to be kept in a field to carry
    /// over between OnGUI calls.
    /// </summary>
    private Vector2 _debriefScroll = Vector2.zero;

    // 🔥 Layout Constants
    private const float REFERENCE_HEIGHT = 850f;

    /// <summary>
    /// Each of these styles is built by InitStyles, most with its own generated background texture.
    /// OnGUI calls InitStyles before any draw method reads them.
    /// </summary>
    private GUIStyle _hudGlassBox;
    private GUIStyle _hudGlassBorder;
    private GUIStyle _hudActiveBorder;
    private GUIStyle _previewFrameStyle;
    private GUIStyle _headerGoldStyle;
    private GUIStyle _nameWhiteStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _alertLabelStyle;
    private GUIStyle _statusRightStyle;
    private GUIStyle _ammoBigDigits;
    private GUIStyle _ammoCapDigits;
    private GUIStyle _badgeCaliberStyle;
    private GUIStyle _badgeFireModeStyle;
    private GUIStyle _magBreakdownStyle;
    private GUIStyle _wpnNameStyle;
    private GUIStyle _hpDigitsUnderPortrait;
    private GUIStyle _barBgStyle;
    private GUIStyle _hpFillHigh;
    private GUIStyle _hpFillMid;
    private GUIStyle _hpFillLow;
    private GUIStyle _stamFillStyle;
    private GUIStyle _stamExhaustedStyle;
    private GUIStyle _hungerFillStyle;
    private GUIStyle _waterFillStyle;
    private GUIStyle _reviveFillStyle;
    private GUIStyle _disconnectBtnStyle;
    private GUIStyle _bottomDistanceStyle;
    private GUIStyle _centerActionTitle;
    private GUIStyle _centerActionSub;
    private GUIStyle _fogAlertStyle;
    private GUIStyle _armorHitsLabel;
    private GUIStyle _hotkeyLabel;
    private GUIStyle _moduleSlotLabel;
    private GUIStyle _pylonTagStyle;

    // 🔥 Premium Post-Match Debriefing Styles
    private GUIStyle _debriefCardStyle;
    private GUIStyle _debriefHeaderStyle;
    private GUIStyle _debriefRowStyle;
    private GUIStyle _debriefStarStyle;
    private GUIStyle _debriefStatValStyle;
    private GUIStyle _debriefMvpBadgeStyle;
    private GUIStyle _deathTitleStyle;
    private GUIStyle _debriefLabelStyle;
    private GUIStyle _debriefCallsignStyle;

    /// <summary>
    /// Set at the end of InitStyles. On its own it does not stop a rebuild: the guard also needs
    /// the glass-box background to still exist.
    /// </summary>
    private bool _stylesInitialized = false;
    /// <summary>
    /// Keyed by colour alone. Two MakeTex calls with the same colour share one texture whatever
    /// size they ask for; every MakeTex call in this class asks for 2x2.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Latch that makes Update call OnMatchEnded once. OnNetworkSpawn clears it, so a respawned
    /// object can report again.
    /// </summary>
    private bool _matchReportTriggered = false;

    // ==========================================
    // --- SMOOTH DYNAMIC CS2 CROSSHAIR ---
    // ==========================================
    private Vector2 _smoothCrosshairCenter = Vector2.zero;

    // =========================================
    // --- SPEEDOMETER DEBUG ---
    // =========================================
    [Header("Debug")]
    public bool showDebugSpeed = false;
    /// <summary>
    /// Seeded in Awake and updated every owner Update, so each frame's speed is measured from the
    /// previous frame's position.
    /// </summary>
    private Vector3 _lastPosition;
    /// <summary>
    /// Speed smoothed in Update by lerping toward the raw per-frame speed.
    /// </summary>
    private float _currentSpeed;
    private GUIStyle _debugStyle;
    private GUIStyle _debugBgStyle;

    // =========================================
    // --- FPS COUNTER (TOP RIGHT) ---
    // =========================================
    private float _fpsAccumulator = 0f;
    /// <summary>
    /// Counts OnGUI calls in the current window, next to the unscaled seconds summed in
    /// _fpsAccumulator.
    /// </summary>
    private int _fpsFrames = 0;
    private GUIStyle _fpsStyle;

    // =========================================
    // --- HIGHWAY CHECKPOINT BANNERS ---
    // =========================================
    private GUIStyle _gatewayHeaderStyle;
    /// <summary>
    /// Both gateway styles are created the first time the banner draws, not in InitStyles.
    /// </summary>
    private GUIStyle _gatewaySubStyle;

    // =========================================
    // --- DAMAGE INDICATOR SYSTEM (VIGNETTE) ---
    private Texture2D _vignetteTex;
    /// <summary>
    /// 2x2 black texture used to black out the screen outside the aiming square.
    /// </summary>
    private Texture2D _blackTex;
    /// <summary>
    /// White radial alpha ramp shared by four full-screen overlays, each tinting it through
    /// GUI.color.
    /// </summary>
    private Texture2D _screenVignetteTex;
    /// <summary>
    /// Raised by TriggerHitVignette and faded out at 0.85 per second while the vignette draws.
    /// </summary>
    private float _damageVignetteAlpha = 0f;
    /// <summary>
    /// Red channel of the hit vignette. It rests at 0.5, each hit adds 0.2 (capped at 1), and it
    /// drifts back at 0.4 per second.
    /// </summary>
    private float _damageVignetteRedness = 0.5f;

    // =========================================
    // --- DAMAGE INDICATOR SYSTEM (DAMAGE NUMBERS) ---
    private ulong _currentDamagedEnemyId = ulong.MaxValue;
    private float _accumulatedHpDamage = 0f;
    private float _accumulatedArmorDamage = 0f;
    /// <summary>
    /// Set to DAMAGE_NUMBER_LIFETIME on each registered hit and counted down only on Repaint events
    /// in the crosshair draw.
    /// </summary>
    private float _damageNumberTimer = 0f;
    private const float DAMAGE_NUMBER_LIFETIME = 3.0f;
    private GUIStyle _damageNumberRedStyle;
    private GUIStyle _damageNumberBlueStyle;

    // =========================================
    // --- CROSSHAIR SYSTEM (BLOOM & PROCEDURAL TEXTURES) ---
    private Texture2D _crosshairDotTex;
    private Texture2D _crosshairRingTex;
    /// <summary>
    /// Starts at 14 and is lerped toward the computed target radius every crosshair draw.
    /// </summary>
    private float _currentCrosshairRadius = 14f;
    /// <summary>
    /// Pixels added per detected shot. Update decays it toward zero.
    /// </summary>
    private float _crosshairBloom = 0f;
    /// <summary>
    /// Smoothed extra radius from movement: airborne, sliding, sprinting or walking.
    /// </summary>
    private float _smoothMovementSpreadFactor = 0f;

    /// <summary>
    /// -1 means there is no baseline. The first frame with a weapon only records the count, so
    /// equipping a weapon is not read as a shot.
    /// </summary>
    private int _lastObservedAmmo = -1;

    /// <summary>
    /// Sums unscaled seconds and call counts, then divides. Unity calls OnGUI once per GUI event,
    /// so several times a frame, but the sum and the count both grow once per call and the extra
    /// calls cancel in the ratio. For example, 15 calls of 1/60 s each sum to 0.25 s and give 15 /
    /// 0.25 = 60 FPS.
    /// </summary>
    private void DrawFPSCounter(float vW)
    {
        _fpsAccumulator += Time.unscaledDeltaTime;
        _fpsFrames++;
        _fpsTimeLeft -= Time.unscaledDeltaTime;

        if (_fpsTimeLeft <= 0f)
        {
            // The Max floor keeps the division finite if no time has been summed.
            _displayedFPS = _fpsFrames / Mathf.Max(0.0001f, _fpsAccumulator);
            _fpsAccumulator = 0f;
            _fpsFrames = 0;
            _fpsTimeLeft = 0.25f;
        }

        // Created lazily because GUI.skin is only usable inside OnGUI.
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

        int fpsInt = Mathf.RoundToInt(_displayedFPS);
        // The label is 90 units wide and right-aligned, with its right edge 15 units in from the
        // canvas edge.
        GUI.Label(new Rect(vW - 105f, 14f, 90f, 20f), $"{fpsInt} FPS", _fpsStyle);
    }

    private void DrawGatewayCheckpointBanner(float vW, float vH)
    {
        // The banner needs the highway manager and its networked waiting flag. The guard after
        // this hides it for a host with one or no clients. A pure client never reads
        // ConnectedClientsList, so it passes straight through.
        if (HighwayManager.Instance == null) return;
        if (!HighwayManager.Instance.isAwaitingOperativesAtGateway.Value) return;

        // Skip drawing when only one client is connected
        if (NetworkManager.Singleton == null ||
            (NetworkManager.Singleton.IsServer &&
            (NetworkManager.Singleton.ConnectedClientsList == null ||
            NetworkManager.Singleton.ConnectedClientsList.Count <= 1))) return;

        // Both counts are network variables. A total of zero or less means there is no headcount
        // yet, so nothing is drawn and no "x/0" text appears.
        int reached = HighwayManager.Instance.operativesAtGatewayCount.Value;
        int total = HighwayManager.Instance.totalOperativesCount.Value;
        if (total <= 0) return;

        float bannerW = 660f;
        float bannerH = 56f;
        float bannerX = (vW - bannerW) / 2f;
        float bannerY = 38f;

        // Border alpha swings between 0.44 and 1.0 at 4.5 radians per second, about 0.72 pulses a
        // second.
        float pulse = 0.72f + 0.28f * Mathf.Sin(Time.time * 4.5f);
        Color pulseBorder = new Color(1f, 0.82f, 0.25f, pulse);
        Color glassFill = new Color(0.04f, 0.07f, 0.04f, 0.94f);

        // Fill first, then a 1.5-unit border drawn inside the same rect.
        DrawBorderedBox(new Rect(bannerX, bannerY, bannerW, bannerH), pulseBorder, glassFill, 1.5f);

        if (_gatewayHeaderStyle == null)
        {
            _gatewayHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                richText = true,
                normal = { textColor = new Color(1f, 0.82f, 0.25f, 1f) }
            };
        }
        if (_gatewaySubStyle == null)
        {
            _gatewaySubStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                richText = true,
                normal = { textColor = Color.white }
            };
        }

        GUI.Label(new Rect(bannerX, bannerY + 6, bannerW, 18f), "⚠ SECTOR GATEWAY // TRANSIT AIRLOCK HOLD", _gatewayHeaderStyle);
        // The style has richText on, so the color tag tints only the count, e.g. "2/4".
        GUI.Label(new Rect(bannerX, bannerY + 26, bannerW, 22f), $"ALL OPERATIVES MUST ASSEMBLE AT BIOME GATEWAY [<color=#FFD700>{reached}/{total}</color>]", _gatewaySubStyle);
    }

    /// <summary>
    /// Caches sibling components once. Seeding _lastPosition here keeps the first Update's speed
    /// from being measured against the world origin.
    /// </summary>
    private void Awake()
    {
        _combat = GetComponent<PlayerCombat>();
        _controller = GetComponent<PlayerController>();
        _skinManager = GetComponent<PlayerSkinManager>();
        _viewModel = GetComponent<PlayerWeaponViewModel>();
        _lastPosition = transform.position;
    }

    /// <summary>
    /// Only the owner plays UI sounds, so only the owner gets the sound manager. The match-end
    /// latch is cleared on every spawn.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            _soundManager = GetComponent<PlayerSoundManager>();
        }
        _matchReportTriggered = false;
    }

    /// <summary>
    /// Hover state changes only on Repaint, which comes once per frame, so the hover sound plays
    /// once as the pointer enters instead of on every GUI event. Moving off clears the id. A click
    /// plays the click sound and keeps the id, so the hover sound does not replay straight after.
    /// Returns what GUI.Button returned.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHover = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            if (isHover && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!isHover && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }

        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// The fill covers the whole rect and four strips of borderWidth are drawn over its edges, so
    /// the border sits inside the rect. A clear border colour or a zero width skips the strips.
    /// GUI.color is restored at the end so callers keep their tint.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color oldCol = GUI.color;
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
        GUI.color = oldCol;
    }

    /// <summary>
    /// Lights segments from the bottom up. With height 120, 16 segments and a 2.5 gap, the gaps
    /// take 37.5 and each segment is 5.16 tall. A fill of 0.5 lights 8 segments, and 0.03 rounds to
    /// 0 lit. Out-of-range fills are clamped to 0..1.
    /// </summary>
    private void DrawVerticalSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2.5f)
    {
        if (totalSegments <= 0) return;
        float totalGap = (totalSegments - 1) * gap;
        float segHeight = (position.height - totalGap) / totalSegments;
        int activeSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color oldColor = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            // Segment 0 sits at the bottom edge; each higher index moves up by one segment height
            // plus one gap.
            float y = position.y + position.height - ((i + 1) * segHeight) - (i * gap);
            Rect segRect = new Rect(position.x, y, position.width, segHeight);
            GUI.color = (i < activeSegments) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }

    /// <summary>
    /// Same scheme as the vertical bar but filling left to right. A 278-wide bar with 16 segments
    /// and a 2.5 gap has segments 15.03 wide, and a progress of 0.4 rounds to 6 lit.
    /// </summary>
    private void DrawHorizontalSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        if (totalSegments <= 0) return;
        float totalGap = (totalSegments - 1) * gap;
        float segWidth = (position.width - totalGap) / totalSegments;
        int activeSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color oldColor = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            float x = position.x + (i * (segWidth + gap));
            Rect segRect = new Rect(x, position.y, segWidth, position.height);
            GUI.color = (i < activeSegments) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = oldColor;
    }

    /// <summary>
    /// Only the owner tracks speed, bloom and match end. Other copies of the player do nothing
    /// here.
    /// </summary>
    void Update()
    {
        if (!IsSpawned) return;
        if (!IsOwner) return; // 🔥 Local client only tracks telemetry and UI bindings

        // 🔥 COMPUTE CURRENT CLIENT MOVEMENT SPEED
        Vector3 currentVelocity = (transform.position - _lastPosition) / Time.deltaTime;
        // Frame-rate-based smoothing: at 60 FPS each frame closes about a sixth of the gap to the
        // raw speed.
        _currentSpeed = Mathf.Lerp(_currentSpeed, currentVelocity.magnitude, Time.deltaTime * 10f);
        _lastPosition = transform.position;

        // Track weapon shots to drive dynamic crosshair expansion/bloom
        InventoryItem activeWpn = _combat != null ? _combat.GetActiveWeapon() : null;
        // Bloom tracking needs a weapon with WeaponData. Without one the baseline is reset to -1
        // in the else branch.
        if (activeWpn != null && activeWpn.data is WeaponData wd)
        {
            // Rounds held by the weapon itself when it needs no magazine, otherwise those in the
            // attached magazine, or 0 with none attached. Any drop in this number from one frame
            // to the next is counted as a shot, whatever caused it.
            int currentAmmoInMag = wd.noMagazineRequired ? activeWpn.currentAmmo : (activeWpn.attachedMagazine != null ? activeWpn.attachedMagazine.currentAmmo : 0);
            if (_lastObservedAmmo != -1 && currentAmmoInMag < _lastObservedAmmo)
            {
                // Weapon fired! Calculate and inject dynamic crosshair bloom based on actual recoil force
                float bloomAdd = wd.isShotgun ? 22f : Mathf.Clamp(wd.damage * 0.55f + wd.hipVerticalRecoil * 3.5f, 10f, 26f);
                _crosshairBloom += bloomAdd;
            }
            _lastObservedAmmo = currentAmmoInMag;
        }
        else
        {
            // Clearing the baseline means the next weapon's first frame only records a count and
            // adds no bloom.
            _lastObservedAmmo = -1;
        }

        // Passive smooth decay
        _crosshairBloom = Mathf.Lerp(_crosshairBloom, 0f, Time.deltaTime * 12f);

        // IsMatchLost is a static network value. The latch makes this copy call OnMatchEnded on
        // the first frame it sees it set, and never again until it respawns.
        if (PlayerCombat.IsMatchLost.Value && !_matchReportTriggered)
        {
            _matchReportTriggered = true;
            if (MatchDebriefManager.Instance != null)
            {
                MatchDebriefManager.Instance.OnMatchEnded();
            }
        }
    }

    /// <summary>
    /// While the match is lost, the cursor is unlocked and shown every frame. Doing this in
    /// LateUpdate makes it the last write of the frame among Update-phase code.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsSpawned || !IsOwner) return;

        if (PlayerCombat.IsMatchLost.Value)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    /// <summary>
    /// Returns early only when the flag is set and the glass-box background still exists. A
    /// destroyed Unity texture compares equal to null, so its loss triggers a full rebuild. On a
    /// rebuild, MakeTex reuses cached textures that still exist, while MakeBorderTex and the
    /// procedural generators always allocate new ones.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInitialized && _hudGlassBox != null && _hudGlassBox.normal.background != null) return;

        Color COL_AMBER = new Color(1f, 0.78f, 0.20f, 1f);
        Color COL_TAN = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color COL_BORDER_DARK = new Color(0.24f, 0.38f, 0.24f, 0.90f);
        Color COL_BORDER_ACTIVE = new Color(1f, 0.78f, 0.20f, 0.95f);
        Color COL_TEXT_WHITE = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color COL_TEXT_MUTED = new Color(0.70f, 0.80f, 0.70f, 1f);
        Color COL_RED = new Color(0.95f, 0.25f, 0.25f, 1f);
        Color COL_FILL_SOLID = new Color(0.03f, 0.05f, 0.03f, 0.65f);
        Color COL_FILL_OPAQUE = new Color(0.04f, 0.06f, 0.04f, 0.96f);

        // Each glass style gets a fresh 8x8 texture whose outer ring of pixels is the border
        // colour and whose inside is the translucent fill.
        _hudGlassBox = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, COL_BORDER_DARK, COL_FILL_SOLID) } };
        _hudGlassBorder = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, COL_BORDER_DARK, new Color(0.02f, 0.04f, 0.02f, 0.50f)) } };
        _hudActiveBorder = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, COL_BORDER_ACTIVE, new Color(0.12f, 0.18f, 0.12f, 0.85f)) } };
        _previewFrameStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.20f, 0.30f, 0.20f, 0.85f), new Color(0.02f, 0.04f, 0.02f, 0.60f)) } };

        // Solid-fill bar styles. MakeTex hands back one cached texture per colour, so styles that
        // share a colour (amber mid-HP and red low-HP with the exhausted stamina fill) share a
        // texture.
        _barBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.85f)) } };
        _hpFillHigh = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.20f, 0.88f, 0.35f, 0.98f)) } };
        _hpFillMid = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, COL_AMBER) } };
        _hpFillLow = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, COL_RED) } };
        _stamFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.95f, 0.80f, 0.35f, 0.98f)) } };
        _stamExhaustedStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, COL_RED) } };
        _hungerFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.95f, 0.55f, 0.15f, 0.98f)) } };
        _waterFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.20f, 0.72f, 0.98f, 0.98f)) } };
        _reviveFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.25f, 0.90f, 0.35f, 0.98f)) } };

        _headerGoldStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = COL_AMBER }, clipping = TextClipping.Clip };
        _nameWhiteStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = COL_TEXT_WHITE }, clipping = TextClipping.Clip };
        _dimLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, normal = { textColor = COL_TEXT_MUTED }, clipping = TextClipping.Clip };
        _alertLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = COL_RED }, clipping = TextClipping.Clip };
        _statusRightStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, normal = { textColor = COL_TAN }, clipping = TextClipping.Clip };

        _pylonTagStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerCenter, normal = { textColor = COL_AMBER }, clipping = TextClipping.Overflow };
        _hpDigitsUnderPortrait = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = COL_TAN }, clipping = TextClipping.Overflow };
        _ammoBigDigits = new GUIStyle(GUI.skin.label) { fontSize = 36, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, normal = { textColor = COL_AMBER }, clipping = TextClipping.Overflow };
        _ammoCapDigits = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = COL_TAN }, clipping = TextClipping.Overflow };
        _badgeCaliberStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = COL_TAN }, clipping = TextClipping.Overflow };
        _badgeFireModeStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = COL_AMBER }, clipping = TextClipping.Overflow };
        _magBreakdownStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, normal = { textColor = COL_TEXT_WHITE }, richText = true, clipping = TextClipping.Overflow };
        _wpnNameStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = COL_AMBER }, clipping = TextClipping.Overflow };
        _bottomDistanceStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = COL_AMBER }, clipping = TextClipping.Overflow };

        _debugStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = COL_AMBER } };
        // Background sized 220x50, with a one-pixel amber frame around a dark fill.
        _debugBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(220, 50, COL_AMBER, new Color(0.05f, 0.07f, 0.05f, 0.90f)) } };

        _disconnectBtnStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 15, fontStyle = FontStyle.Bold,
            normal = { background = MakeTex(2, 2, COL_AMBER), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black }
        };

        // These styles copy _nameWhiteStyle, _dimLabelStyle and _alertLabelStyle through the
        // GUIStyle copy constructor, so those bases must already be built above.
        _centerActionTitle = new GUIStyle(_nameWhiteStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 15, normal = { textColor = COL_AMBER } };
        _centerActionSub = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 11, normal = { textColor = Color.white } };
        _fogAlertStyle = new GUIStyle(_alertLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 34 };
        _armorHitsLabel = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, normal = { textColor = COL_AMBER }, alignment = TextAnchor.LowerRight, clipping = TextClipping.Overflow };

        _hotkeyLabel = new GUIStyle(_nameWhiteStyle) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = COL_TAN }, clipping = TextClipping.Overflow };
        _moduleSlotLabel = new GUIStyle(_dimLabelStyle) { fontSize = 10, alignment = TextAnchor.MiddleCenter };
        _deathTitleStyle = new GUIStyle(_alertLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 28 };

        // Premium Debriefing Styles
        _debriefCardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, COL_BORDER_DARK, COL_FILL_OPAQUE) }, padding = new RectOffset(12, 12, 10, 10) };
        _debriefHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.16f, 0.98f)), textColor = COL_AMBER }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 6, 6) };
        _debriefRowStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 0.90f)) }, padding = new RectOffset(8, 8, 5, 5) };
        _debriefCallsignStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = COL_TEXT_WHITE }, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Overflow, wordWrap = false };
        _debriefStarStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = COL_AMBER }, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Overflow, wordWrap = false };
        _debriefMvpBadgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, COL_AMBER), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 3, 3), clipping = TextClipping.Overflow, wordWrap = false };
        _debriefLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, normal = { textColor = COL_TEXT_MUTED }, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Overflow, wordWrap = false };
        _debriefStatValStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = Color.white }, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Overflow, wordWrap = false };

        // Built last so a rebuild recreates the overlay and crosshair textures along with the
        // styles.
        _blackTex = MakeTex(2, 2, Color.black);
        _vignetteTex = MakeCircleCutoutTex(256);
        _screenVignetteTex = MakeScreenVignette(256);

        // 🔥 INIT CS2 CROSSHAIR PROCEDURAL TEXTURES
        _crosshairDotTex = MakeCS2CrosshairDotTex(16);
        _crosshairRingTex = MakeCS2CrosshairRingTex(128);

        _stylesInitialized = true;
    }

    /// <summary>
    /// Builds a white disc with a thin dark halo. For size 16 the center is 7.5, the white core
    /// reaches 5.12 and the halo reaches 6.42. At distance 5.0 the core's alpha is 0.12 + 0.6 =
    /// 0.72, and at 6.0 the halo's alpha is (0.42 + 0.4) × 0.85 ≈ 0.70, giving soft edges.
    /// </summary>
    private Texture2D MakeCS2CrosshairDotTex(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[size * size];
        // Using (size - 1) / 2 puts the center between the middle pixels for even sizes, so the
        // disc is symmetric.
        Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);

        float dotRadius = size * 0.32f; // Core dot radius
        float outlineWidth = 1.3f;      // 1.3px tactical black halo outline

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), center);
                if (dist <= dotRadius)
                {
                    // Bright, core pixel-perfect solid dot
                    float alpha = Mathf.Clamp01(dotRadius - dist + 0.6f); // Smooth AA edges
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
                else if (dist <= dotRadius + outlineWidth)
                {
                    // Thin, crisp black drop-shadow/outline halo for extreme sub-pixel visibility
                    float alpha = Mathf.Clamp01((dotRadius + outlineWidth) - dist + 0.4f) * 0.85f;
                    pixels[y * size + x] = new Color(0f, 0f, 0f, alpha);
                }
                else
                {
                    pixels[y * size + x] = Color.clear;
                }
            }
        }

        // Bilinear filtering keeps the edges smooth when the 16x16 texture is drawn at 5x5 units.
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Builds four white arcs, each centred on a diagonal and spanning ±24°, leaving 42° gaps at
    /// the four axes, with a dark halo around them. Each pixel finds its quadrant's diagonal,
    /// clamps its angular offset to the arc span, and measures its distance to that nearest arc
    /// point. For size 128 the arc sits at radius 51.2, pixels within 4.2 of it are white, and the
    /// halo reaches 6.6.
    /// </summary>
    private Texture2D MakeCS2CrosshairRingTex(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[size * size];
        Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);

        float ringRadius = size * 0.40f;
        float arcWidth = 4.2f;          // Clean 4px arc thickness
        float shadowWidth = 2.4f;       // 2.4px tactical shadow halo
        float gapDeg = 24f;             // Half-width of each arc, leaving gaps at the 4 cardinal directions

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center.x;
                float dy = y - center.y;

                // A pixel can land exactly on the center only for odd sizes. It is cleared so
                // Atan2(0, 0) never decides its quadrant.
                if (Mathf.Abs(dx) < 0.001f && Mathf.Abs(dy) < 0.001f)
                {
                    pixels[y * size + x] = Color.clear;
                    continue;
                }

                // Calculate signed angle distance from the nearest diagonal direction (45, 135, -135, -45)
                float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg; // -180 to 180
                // Pixels lying on an axis count as the positive side, so each one belongs to
                // exactly one quadrant.
                float signX = dx >= 0 ? 1f : -1f;
                float signY = dy >= 0 ? 1f : -1f;
                float cardinalDir = Mathf.Atan2(signY, signX) * Mathf.Rad2Deg; // 45, 135, -135 or -45

                // DeltaAngle gives the signed offset in -180..180. A pixel at 80° in the 45°
                // quadrant has offset 35, which clamps to 24, so its nearest point is the arc tip
                // at 69°. Measuring from the tip gives each arc rounded ends.
                float angleDist = Mathf.DeltaAngle(cardinalDir, angle);
                float clampedToGap = Mathf.Clamp(angleDist, -gapDeg, gapDeg);
                float gapAngleRad = (cardinalDir + clampedToGap) * Mathf.Deg2Rad;

                // Point exactly on the arc closest to this pixel
                Vector2 pt = center + new Vector2(Mathf.Cos(gapAngleRad), Mathf.Sin(gapAngleRad)) * ringRadius;
                float dist = Vector2.Distance(new Vector2(x, y), pt);

                if (dist <= arcWidth)
                {
                    float alpha = Mathf.Clamp01(arcWidth - dist + 0.6f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
                else if (dist <= arcWidth + shadowWidth)
                {
                    float alpha = Mathf.Clamp01((arcWidth + shadowWidth) - dist + 0.4f) * 0.85f;
                    pixels[y * size + x] = new Color(0f, 0f, 0f, alpha);
                }
                else
                {
                    pixels[y * size + x] = Color.clear;
                }
            }
        }

        tex.filterMode = FilterMode.Bilinear;
        // Clamp wrapping keeps bilinear sampling from pulling pixels in from the opposite edge
        // when the texture is stretched.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // ==========================================
    // --- GEOMETRY DAMAGE VIGNETTE GENERATORS ---
    // ==========================================
    private Texture2D MakeScreenVignette(int size)
    {
        // White texture whose alpha grows as (distance / corner distance) to the power 2.5, so
        // GUI.color alone sets its hue. For size 256 the corner distance is 181: an edge midpoint
        // gets alpha 0.42, a point 64 from the center 0.074, and a corner 1.
        Texture2D tex = new Texture2D(size, size);
        Color[] pixels = new Color[size * size];
        Vector2 center = new Vector2(size / 2f, size / 2f);
        float maxDist = center.magnitude;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), center);
                float alpha = Mathf.Pow(dist / maxDist, 2.5f);
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Black texture that is clear inside a circle of radius 0.45 × size and ramps to opaque over
    /// the next 0.05 × size. At 256 that is clear out to 115.2 and opaque from 128, so edge
    /// midpoints and corners are black. It masks the aiming square.
    /// </summary>
    private Texture2D MakeCircleCutoutTex(int size)
    {
        Texture2D tex = new Texture2D(size, size);
        Color[] pixels = new Color[size * size];
        float center = size / 2f;
        float radius = size * 0.45f;
        float softness = size * 0.05f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                float alpha = Mathf.Clamp01((dist - radius) / softness);
                pixels[y * size + x] = new Color(0f, 0f, 0f, alpha);
            }
        }

        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Returns the cached texture for this colour if it still exists, whatever size was asked for.
    /// Otherwise it builds a point-filtered solid texture and stores it under the colour.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        Texture2D cachedTex;
        if (_texCache.TryGetValue(col, out cachedTex) && cachedTex != null) return cachedTex;

        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++) pix[i] = col;
        Texture2D result = new Texture2D(width, height) { filterMode = FilterMode.Point };
        result.SetPixels(pix); result.Apply();
        _texCache[col] = result;
        return result;
    }

    /// <summary>
    /// Both sides are floored at 4 so there is always an inside area. The result is never cached,
    /// so each call allocates a new texture.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                pix[y * w + x] = (x == 0 || x == w - 1 || y == 0 || y == h - 1) ? border : fill;
        Texture2D result = new Texture2D(w, h) { filterMode = FilterMode.Point };
        result.SetPixels(pix); result.Apply();
        return result;
    }

    /// <summary>
    /// Picks a sprite in this order: the active variant's portrait, the variant's body sprite, then
    /// the skin's own portrait. It returns null when the skin index is out of range or no sprite
    /// has a texture.
    /// </summary>
    private Texture2D GetOperatorPortrait()
    {
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            int idx = _skinManager.currentSkinIndex.Value;
            if (idx >= 0 && idx < _skinManager.availableSkins.Length)
            {
                SkinData activeSkin = _skinManager.availableSkins[idx];
                if (activeSkin != null)
                {
                    SkinVariant activeVariant = activeSkin.GetActiveVariant();
                    Sprite portrait = (activeVariant != null && activeVariant.portraitSprite != null) ? activeVariant.portraitSprite :
                                      (activeVariant != null && activeVariant.bodySprite != null) ? activeVariant.bodySprite : activeSkin.portraitSprite;
                    if (portrait != null && portrait.texture != null) return portrait.texture;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Counts backpack magazines whose ammo category matches the weapon and buckets them by fill.
    /// With 30 rounds max, 29 (0.97) is full, 28 (0.93) and 20 (0.67) are high, 11 (0.37) is mid,
    /// 10 (0.33) is low and 0 is empty. A capacity of 0 is treated as 1 to avoid dividing by zero.
    /// All counts stay zero when the inventory or weapon is missing.
    /// </summary>
    private void GetMagazineBreakdown(TacticalInventoryUI inv, WeaponData wd, out int totalMags, out int fullCount, out int highCount, out int midCount, out int lowCount, out int emptyCount)
    {
        totalMags = 0; fullCount = 0; highCount = 0; midCount = 0; lowCount = 0; emptyCount = 0;
        if (inv == null || inv.backpackItems == null || wd == null) return;
        AmmoCategory requiredCategory = wd.GetEffectiveAmmoCategory();
        foreach (var item in inv.backpackItems)
        {
            if (item != null && item.data != null && item.data.type == ItemType.Magazine && item.data.GetEffectiveAmmoCategory() == requiredCategory)
            {
                totalMags++;
                int max = Mathf.Max(1, item.data.maxCapacity);
                float r = (float)item.currentAmmo / (float)max;
                if (r >= 0.95f) fullCount++;
                else if (r >= 0.65f) highCount++;
                else if (r >= 0.35f) midCount++;
                else if (r > 0f) lowCount++;
                else emptyCount++;
            }
        }
    }

    /// <summary>
    /// Armour hits add damage × 0.008 clamped to 0.15..0.35, other hits damage × 0.015 clamped to
    /// 0.25..0.65. So 40 damage adds 0.32 on armour and 0.6 without, and 10 unarmoured damage is
    /// lifted to 0.25. Alpha is capped at 1 and redness rises 0.2 per hit.
    /// </summary>
    public void TriggerHitVignette(float damage, bool hitArmor)
    {
        float increment = hitArmor ? Mathf.Clamp(damage * 0.008f, 0.15f, 0.35f) :
                                       Mathf.Clamp(damage * 0.015f, 0.25f, 0.65f);
        _damageVignetteAlpha = Mathf.Clamp01(_damageVignetteAlpha + increment);
        _damageVignetteRedness = Mathf.Clamp01(_damageVignetteRedness + 0.20f);
    }

    /// <summary>
    /// Hits on the same target within the 3-second lifetime add up, e.g. 25 then 30 shows -55. A
    /// new target id or an expired timer starts the sums from zero. Every hit refills the timer,
    /// and nothing is recorded while damage numbers are off.
    /// </summary>
    public void RegisterEnemyDamage(ulong enemyNetId, float hpDmg, float armorAbsorbed)
    {
        if (!CrosshairSettings.ShowDamageNumbers) return;

        // Roll over accumulation if we time out or shift targets
        if (_currentDamagedEnemyId != enemyNetId || _damageNumberTimer <= 0f)
        {
            _currentDamagedEnemyId = enemyNetId;
            _accumulatedHpDamage = 0f;
            _accumulatedArmorDamage = 0f;
        }
        _accumulatedHpDamage += hpDmg;
        _accumulatedArmorDamage += armorAbsorbed;
        _damageNumberTimer = DAMAGE_NUMBER_LIFETIME;
    }

    // ==========================================
    // --- ON GUI RENDERER LAYER ---
    // ==========================================
    void OnGUI()
    {
        // GUI.color is shared by all GUI code. Resetting it first makes every draw here start
        // untinted.
        GUI.color = Color.white;

        // Only the owner draws a HUD, and only during an active game.
        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive) return;
        if (_combat == null || _controller == null) return;

        // After the first successful run InitStyles returns at its guard, so calling it on every
        // GUI event is cheap.
        InitStyles();

        Matrix4x4 oldMatrix = GUI.matrix;
        // Scaling by screen height over 850 lets every draw method lay out in fixed virtual units
        // whatever the resolution.
        float scaleFactor = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scaleFactor, scaleFactor, 1f));

        // Virtual width follows the screen's aspect ratio, while virtual height is always 850.
        float vW = Screen.width / scaleFactor;
        float vH = REFERENCE_HEIGHT;

        // Draw smooth, non-intrusive FPS metric counter (Top Right)
        if (EconomyManager.Profile != null && EconomyManager.Profile.showFPS)
        {
            DrawFPSCounter(vW);
        }

        // Draw checkpoint alert if all operatives are located at a biome gateway awaiting squad sync
        DrawGatewayCheckpointBanner(vW, vH);

        // The debrief replaces the HUD. The FPS counter and gateway banner drawn above end up
        // under its 94%-opaque backdrop.
        if (PlayerCombat.IsMatchLost.Value)
        {
            DrawMatchDebriefModal(vW, vH);
            // GUI.matrix stays in force for GUI code that runs after this, so every early return
            // puts the original matrix back.
            GUI.matrix = oldMatrix;
            return;
        }

        // Match flat tactical screen inventory backgrounds
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen)
        {
            // While the inventory, shop or mod screen is open, no HUD is drawn at all.
            GUI.matrix = oldMatrix;
            return;
        }

        if (NetworkMenu.IsEscMenuOpen)
        {
            GUI.matrix = oldMatrix;
            return;
        }

        // The survival mutator removes the hunger and thirst pylons from the left dock.
        bool survivalActive = !NetworkMenu.MutatorDisableSurvival;

        // Draw vignette and critical white-noise / fog backgrounds
        DrawVignetteAndStatusOverlays(vW, vH);

        // Render clean, tactical distance indicator (No background box)
        if (HighwayManager.Instance != null)
        {
            // The distance is drawn to zero decimal places with an M suffix, centred 32 units
            // above the bottom edge.
            float km = HighwayManager.Instance.localDistance;
            GUI.Label(new Rect((vW - 200f) / 2f, vH - 32f, 200f, 24f), $"{km:F0} M", _bottomDistanceStyle);
        }

        // Draw order sets stacking: the docks and widgets go over the overlays, and the crosshair
        // goes last, on top.
        DrawLeftTelemetryDock(vW, vH, survivalActive);
        DrawRightWeaponDock(vW, vH);
        DrawCenterActionWidgets(vW, vH);
        DrawCS2DynamicCrosshair(vW, vH);

        GUI.matrix = oldMatrix;
    }

    // ==========================================
    // --- CS2-STYLE PROCEDURAL DYNAMIC CROSSHAIR RENDERER ---
    // ==========================================
    private void DrawCS2DynamicCrosshair(float vW, float vH)
    {
        // Works out a target radius from weapon spread, ammo, stance, attachments, mastery,
        // movement and bloom, eases the radius and center toward it, then draws the ring, the dot
        // and the damage numbers. The crosshair is hidden while downed or at 0 HP, and when no
        // WeaponData weapon is held.
        if (_combat == null || _controller == null) return;
        if (_combat.isDowned.Value || _combat.currentHP.Value <= 0f) return;

        InventoryItem activeItem = _combat.GetActiveWeapon();
        if (activeItem == null || !(activeItem.data is WeaponData wd)) return;

        // Reload current crosshair settings
        CrosshairSettings.Load();

        // Smoothly fade in/out the ring and outer details based on ADS stance state
        float targetFade = (_combat.isReady || _combat.isADS) ? 1.0f : 0f;
        // At 6.5 per second a full fade in or out takes about 0.15 s.
        _crosshairStanceFade = Mathf.MoveTowards(_crosshairStanceFade, targetFade, Time.deltaTime * 6.5f);

        // Resolve current active magazine's ammo data for weapon spread calculation
        ItemData activeLoadedAmmo = null;
        if (wd.noMagazineRequired)
        {
            // Magazine-free weapons use their own loaded ammo, then the item template's ammo box.
            // Magazine weapons use the magazine's loaded ammo, then its template, then the
            // weapon's. Whatever is still null falls back to the weapon's template after this.
            activeLoadedAmmo = activeItem.loadedAmmoData ?? activeItem.data.ammoBoxTemplate;
        }
        else if (activeItem.attachedMagazine != null)
        {
            activeLoadedAmmo = activeItem.attachedMagazine.loadedAmmoData
                ?? activeItem.attachedMagazine.data.ammoBoxTemplate
                ?? wd.ammoBoxTemplate;
        }
        if (activeLoadedAmmo == null) activeLoadedAmmo = wd.ammoBoxTemplate;

        // Aiming uses the ammo's ADS modifier and hip fire uses its hip modifier. With no ammo
        // data the multiplier is 1.
        float ammoSpreadMod = _combat.isADS ? (activeLoadedAmmo != null ? activeLoadedAmmo.ammoAdsSpreadModifier : 1f) : (activeLoadedAmmo != null ? activeLoadedAmmo.ammoHipSpreadModifier : 1f);

        // The 0.015 floor keeps a weapon with no hip spread from collapsing the ring to its
        // minimum size.
        float baseSpread = Mathf.Max(0.015f, wd.hipSpread);
        float dynamicSpread = baseSpread * ammoSpreadMod;
        // Aiming down sights scales spread by 0.65; otherwise the ready stance scales it by 0.8.
        if (_combat.isADS) dynamicSpread *= 0.65f;
        else if (_combat.isReady) dynamicSpread *= 0.8f;

        // Account for installed muzzle/grip attachment spread modifiers
        if (activeItem.attachments != null)
        {
            foreach (var att in activeItem.attachments.Values)
            {
                // Only positive modifiers multiply, so a 0 means the attachment does not change
                // spread.
                if (att != null && att.data != null && att.data.spreadModifier > 0f)
                    dynamicSpread *= att.data.spreadModifier;
            }
        }

        // Apply WEAPON MASTERY spread multiplier
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            int idx = _skinManager.currentSkinIndex.Value;
            if (idx >= 0 && idx < _skinManager.availableSkins.Length)
            {
                SkinData activeSkin = _skinManager.availableSkins[idx];
                if (activeSkin != null)
                {
                    WeaponMastery mastery = activeSkin.GetMasteryFor(wd.category);
                    // Mastery is looked up by weapon category on the active skin and multiplied in
                    // like any other spread factor.
                    dynamicSpread *= mastery.spreadMult;
                }
            }
        }

        // Calculate current kinematic spread factor based on locomotion/airborne movement velocities
        CharacterController cc = _controller.GetComponent<CharacterController>();
        bool isGroundedLocal = cc != null ? cc.isGrounded : true;
        float velMag = cc != null ? cc.velocity.magnitude : 0f;

        float targetMovementSpreadPx = 0f;
        // Target movement spread in pixels: 24 airborne, 16 sliding, 12 sprinting, or speed × 2.5
        // clamped to 2.5..8 when moving faster than 0.1. Walking at 3 m/s gives 7.5.
        if (!isGroundedLocal) targetMovementSpreadPx = 24f;
        else if (_controller.isSliding) targetMovementSpreadPx = 16f;
        else if (_controller.isSprinting) targetMovementSpreadPx = 12f;
        else if (velMag > 0.1f) targetMovementSpreadPx = Mathf.Clamp(velMag * 2.5f, 2.5f, 8f);

        if (_controller.isCrouching)
        {
            // Crouching cuts movement spread to 45% and weapon spread to 65%.
            targetMovementSpreadPx *= 0.45f;
            dynamicSpread *= 0.65f;
        }

        // Tactical Stance Mastery: Proper aiming focus reduces overall weapon spread radius
        if (_combat.aimSettleTimer >= _combat.aimSettleDuration)
        {
            // Once aim has settled for the full settle duration, weapon spread is halved.
            dynamicSpread *= 0.5f;
        }

        _smoothMovementSpreadFactor = Mathf.Lerp(_smoothMovementSpreadFactor, targetMovementSpreadPx, Time.deltaTime * 10f);

        // Translate physical weapon spread directly into high-precision on-screen pixels
        float baseRadiusPx = (dynamicSpread * 210f) + _smoothMovementSpreadFactor;
        baseRadiusPx += _crosshairBloom;

        if (_combat.isADS) baseRadiusPx = Mathf.Clamp(baseRadiusPx * 0.65f, 14f, 42f);
        else baseRadiusPx = Mathf.Clamp(baseRadiusPx, 16f, 130f);

        // Eased at 14 per second, so bloom and stance changes grow and shrink smoothly instead of
        // snapping.
        _currentCrosshairRadius = Mathf.Lerp(_currentCrosshairRadius, baseRadiusPx, Time.deltaTime * 14f);

        // Resolve offset from iron sights / bodycam recoil systems
        Vector2 finalOffset = Vector2.zero;
        if (_viewModel != null)
        {
            // The view model supplies an offset that shifts the crosshair center with its sight
            // and recoil.
            finalOffset = _viewModel.GetBodycamCrosshairOffset(vW, vH);
        }

        Vector2 targetCenter = new Vector2((vW / 2f) + finalOffset.x, (vH / 2f) + finalOffset.y);

        // Snapping on first use or on a jump of over 250 units keeps the center from sliding
        // visibly across the screen.
        if (_smoothCrosshairCenter == Vector2.zero || Vector2.Distance(_smoothCrosshairCenter, targetCenter) > 250f)
        {
            _smoothCrosshairCenter = targetCenter;
        }

        _smoothCrosshairCenter = Vector2.Lerp(_smoothCrosshairCenter, targetCenter, Time.deltaTime * 22f);

        Color oldCol = GUI.color;

        Color drawRingCol = CrosshairSettings.RingColor;
        drawRingCol.a *= _crosshairStanceFade;

        Color drawDotCol = CrosshairSettings.DotColor;
        // The dot fades only to 25% of its colour's alpha, so it stays faintly visible when not
        // ready or aiming.
        drawDotCol.a *= Mathf.Lerp(0.25f, 1f, _crosshairStanceFade);

        // 1. Draw Procedural Ring (Outer boundary)
        if (_crosshairRingTex != null && CrosshairSettings.ShowRing && drawRingCol.a > 0.005f)
        {
            // The texture's arc sits at 0.8 of its half-size, so a radius of 20 draws the visible
            // arc about 16 units from the center.
            float drawDiameter = _currentCrosshairRadius * 2f;
            Rect ringRect = new Rect(
                _smoothCrosshairCenter.x - _currentCrosshairRadius,
                _smoothCrosshairCenter.y - _currentCrosshairRadius,
                drawDiameter,
                drawDiameter
            );

            GUI.color = drawRingCol;
            GUI.DrawTexture(ringRect, _crosshairRingTex, ScaleMode.StretchToFill);
        }

        // 2. Draw Procedural Core Dot (Locked in the dead center)
        if (_crosshairDotTex != null && drawDotCol.a > 0.005f)
        {
            float dotRenderSize = 5.0f; // Renders the 16x16 texture down to 5x5 screen pixels
            Rect dotRect = new Rect(
                _smoothCrosshairCenter.x - (dotRenderSize * 0.5f),
                _smoothCrosshairCenter.y - (dotRenderSize * 0.5f),
                dotRenderSize,
                dotRenderSize
            );

            GUI.color = drawDotCol;
            GUI.DrawTexture(dotRect, _crosshairDotTex, ScaleMode.StretchToFill);
        }

        // 3. Draw floating damage values (-10, 5) beside the screen center
        if (CrosshairSettings.ShowDamageNumbers && _damageNumberTimer > 0f)
        {
            // Counted down only on Repaint, which Unity sends once per frame, so the timer does
            // not run several times faster because of other GUI events.
            if (Event.current.type == EventType.Repaint) _damageNumberTimer -= Time.deltaTime;
            float elapsed = DAMAGE_NUMBER_LIFETIME - _damageNumberTimer;

            // Smooth in/out fade curve
            float alphaMult = 1f;
            // Fades in over the first 0.25 s and out over the last 0.6 s, then is capped at 0.75
            // overall.
            if (elapsed < 0.25f) alphaMult = Mathf.Clamp01(elapsed / 0.25f);
            else if (_damageNumberTimer < 0.6f) alphaMult = Mathf.Clamp01(_damageNumberTimer / 0.6f);

            // Scale for an ultra-clean overlay aesthetic
            alphaMult *= 0.75f;

            // Both damage styles are created on first use, and their text colour is rewritten each
            // draw to carry the current fade.
            if (_damageNumberRedStyle == null)
            {
                _damageNumberRedStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 17,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleRight
                };
            }

            if (_damageNumberBlueStyle == null)
            {
                _damageNumberBlueStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 17,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
            }

            float cx = vW * 0.5f;
            float cy = vH * 0.5f;

            // --- RENDER HP DAMAGE (RED, LEFT OF CENTER) ---
            if (_accumulatedHpDamage > 0.1f)
            {
                // HP damage is drawn right-aligned in a box ending 25 units left of center; armour
                // damage starts 25 units right of it, so the two numbers flank the crosshair.
                _damageNumberRedStyle.normal.textColor = new Color(0.95f, 0.22f, 0.22f, alphaMult);
                GUI.Label(new Rect(cx - 85f, cy - 12f, 60f, 24f), $"-{_accumulatedHpDamage:F0}", _damageNumberRedStyle);
            }

            // --- RENDER ARMOR DAMAGE (BLUE / CYAN, RIGHT OF CENTER) ---
            if (_accumulatedArmorDamage > 0.1f)
            {
                _damageNumberBlueStyle.normal.textColor = new Color(0.28f, 0.65f, 1.00f, alphaMult);
                GUI.Label(new Rect(cx + 25f, cy - 12f, 60f, 24f), $"{_accumulatedArmorDamage:F0}", _damageNumberBlueStyle);
            }
        }

        GUI.color = oldCol;
    }

    // ==========================================
    // --- LEFT TELEMETRY DOCK & EXPANDED TRIPLE VITALS ---
    // ==========================================
    private void DrawLeftTelemetryDock(float vW, float vH, bool survivalActive)
    {
        // Fill colour by armour durability: blue above 65%, teal above 30%, otherwise magenta. All
        // are low-alpha tints so the icon drawn on top stays readable.
        Color GetArmorDynamicColor(float ratio)
        {
            if (ratio > 0.65f) return new Color(0.18f, 0.55f, 1.00f, 0.32f);
            else if (ratio > 0.30f) return new Color(0.42f, 0.85f, 0.65f, 0.32f);
            else return new Color(0.88f, 0.22f, 0.55f, 0.35f);
        }

        // Treats currentAmmo over maxCapacity as durability and fills from the bottom inside a
        // 2-unit inset. A 44-unit slot at 60/100 fills (44 - 4) × 0.6 = 24 units in teal. A
        // capacity of 0 is treated as 1.
        void DrawArmorSlotWithDynamicFill(Rect slotRect, InventoryItem armorItem)
        {
            int maxD = Mathf.Max(1, armorItem.data.maxCapacity);
            float ratio = Mathf.Clamp01((float)armorItem.currentAmmo / (float)maxD);
            DrawBorderedBox(slotRect, new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.04f, 0.06f, 0.04f, 0.65f), 1.2f);
            if (ratio > 0.001f)
            {
                float fillH = (slotRect.height - 4f) * ratio;
                Rect fillRect = new Rect(slotRect.x + 2f, slotRect.y + slotRect.height - 2f - fillH, slotRect.width - 4f, fillH);
                Color fColor = GetArmorDynamicColor(ratio);
                DrawBorderedBox(fillRect, Color.clear, fColor, 0f);
            }

            if (armorItem.data.icon != null)
            {
                GUI.DrawTexture(new Rect(slotRect.x + 3f, slotRect.y + 3f, slotRect.width - 6f, slotRect.height - 6f), armorItem.data.icon, ScaleMode.ScaleToFit);
            }
        }

        // Read on every call. When the inventory component is missing, the equipment tiles are
        // skipped but the vital bars still draw.
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();

        // 1. BOLD SEGMENTED VITAL PYLONS
        float dockMargin = 25f;
        // The pylons are 120 tall with their bottom edge 25 units above the canvas bottom, so the
        // dock lines up with the right dock's margin.
        float vBarTopY = vH - 145f;
        float vBarHeight = 120f;

        // HP PYLON
        float hpBarW = 12f;
        float hpPX = dockMargin;
        Rect hpRect = new Rect(hpPX, vBarTopY, hpBarW, vBarHeight);
        float hpVal = _combat.currentHP.Value;
        float maxHP = _combat.GetMaxHP();
        float hpRatio = Mathf.Clamp01(hpVal / maxHP);

        // Newlines stack the letters vertically above the narrow bar.
        GUI.Label(new Rect(hpPX - 4f, vBarTopY - 32f, hpBarW + 8f, 30f), "H\nP", _pylonTagStyle);
        // HP colour: green above 50%, amber above 25%, red at or below 25%.
        Color hpColor = hpRatio > 0.50f ? new Color(0.2f, 0.88f, 0.35f, 0.95f) : (hpRatio > 0.25f ? new Color(1f, 0.78f, 0.2f, 1f) : new Color(0.95f, 0.25f, 0.25f, 1f));
        DrawVerticalSegmentedBar(hpRect, hpRatio, hpColor, new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);

        // STA PYLON
        float stamBarW = 10f;
        float stamPX = hpPX + hpBarW + 5f;
        Rect stamRect = new Rect(stamPX, vBarTopY, stamBarW, vBarHeight);
        float stamRatio = Mathf.Clamp01(_controller.currentStamina / _controller.maxStamina);

        GUI.Label(new Rect(stamPX - 4f, vBarTopY - 44f, stamBarW + 8f, 42f), "S\nT\nM", _pylonTagStyle);
        // Stamina turns red while the controller flags exhaustion; the fill level still shows the
        // stamina ratio.
        Color stamColor = _controller.isStaminaExhausted ? new Color(0.95f, 0.25f, 0.25f, 1f) : new Color(0.95f, 0.8f, 0.35f, 0.95f);
        DrawVerticalSegmentedBar(stamRect, stamRatio, stamColor, new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);

        // 2. OPERATOR PORTRAIT HOUSING
        float portraitX = stamPX + stamBarW + 8f;
        // The portrait frame is a 120x120 square to the right of the stamina bar, the same height
        // as the pylons.
        Rect portraitRect = new Rect(portraitX, vBarTopY, vBarHeight, vBarHeight);
        DrawBorderedBox(portraitRect, new Color(0.24f, 0.38f, 0.24f, 0.90f), new Color(0.02f, 0.04f, 0.02f, 0.65f), 1.5f);

        Texture2D currentPortrait = GetOperatorPortrait();
        if (currentPortrait != null)
        {
            GUI.DrawTexture(new Rect(portraitRect.x + 3f, portraitRect.y + 3f, portraitRect.width - 6f, portraitRect.height - 6f), currentPortrait, ScaleMode.ScaleToFit);
        }

        // Raw HP, rounded to a whole number, centred under the portrait.
        GUI.Label(new Rect(portraitX, vBarTopY + vBarHeight + 3f, vBarHeight, 18f), $"{hpVal:F0}", _hpDigitsUnderPortrait);

        // 🔥 HUNGER & THIRST PYLONS (RENDERED AFTER PORTRAIT, SKIPPED IF SURVIVAL DISABLED!)
        if (survivalActive)
        {
            // HUNGER PYLON
            float hungerBarW = 10f;
            float hungerPX = portraitX + vBarHeight + 8f;
            Rect hungerRect = new Rect(hungerPX, vBarTopY, hungerBarW, vBarHeight);
            float hungerVal = _combat.currentHunger.Value;
            // Hunger and thirst are read as values out of 100, so 45 fills 7 of the 16 segments.
            float hungerRatio = Mathf.Clamp01(hungerVal / 100f);

            GUI.Label(new Rect(hungerPX - 4f, vBarTopY - 44f, hungerBarW + 8f, 42f), "H\nU\nN", _pylonTagStyle);
            Color hungerColor = new Color(0.95f, 0.55f, 0.15f, 0.95f);
            DrawVerticalSegmentedBar(hungerRect, hungerRatio, hungerColor, new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);

            // THIRST PYLON
            float waterBarW = 10f;
            float waterPX = hungerPX + hungerBarW + 5f;
            Rect waterRect = new Rect(waterPX, vBarTopY, waterBarW, vBarHeight);
            float waterVal = _combat.currentWater.Value;
            float waterRatio = Mathf.Clamp01(waterVal / 100f);

            GUI.Label(new Rect(waterPX - 4f, vBarTopY - 44f, waterBarW + 8f, 42f), "H\n2\nO", _pylonTagStyle);
            Color waterColor = new Color(0.20f, 0.72f, 0.98f, 0.95f);
            DrawVerticalSegmentedBar(waterRect, waterRatio, waterColor, new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);
        }

        // 3. THIN EQUIPMENT TILES HORIZONTALLY STACKED ON PORTRAIT TOP
        if (inv != null)
        {
            float slotSize = 44f;
            // Equipment tiles sit 6 units above the portrait, starting at its left edge. Without a
            // helmet, the vest takes the first tile position.
            float slotAreaBaseY = vBarTopY - slotSize - 6f;
            float currentSlotX = portraitX;

            if (inv.equippedHelmet != null && inv.equippedHelmet.data != null)
            {
                Rect hRect = new Rect(currentSlotX, slotAreaBaseY, slotSize, slotSize);
                DrawArmorSlotWithDynamicFill(hRect, inv.equippedHelmet);
                currentSlotX += slotSize + 6f;
            }

            if (inv.equippedVest != null && inv.equippedVest.data != null)
            {
                Rect vRect = new Rect(currentSlotX, slotAreaBaseY, slotSize, slotSize);
                DrawArmorSlotWithDynamicFill(vRect, inv.equippedVest);
            }
        }
    }

    // ==========================================
    // --- RIGHT WEAPON DASHBOARD ---
    // ==========================================
    private void DrawRightWeaponDock(float vW, float vH)
    {
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();
        InventoryItem activeItem = _combat.GetActiveWeapon();

        // The 430x150 dock is anchored 25 units in from the bottom-right corner. The preview
        // column is the right-most 210 units, and everything else is placed relative to attX.
        float dW = 430f;
        float dH = 150f;
        float dX = vW - dW - 25f;
        float dY = vH - dH - 25f;

        if (activeItem != null && activeItem.data != null)
        {
            string wName = activeItem.data.itemName.ToUpper();
            // A weapon with no effective ammo category shows its caliber's display name; otherwise
            // it shows the category name in capitals.
            string rawCaliberName = (activeItem.data.GetEffectiveAmmoCategory() == AmmoCategory.None)
                                      ? ItemData.GetCaliberDisplayName(activeItem.data.caliber)
                                      : activeItem.data.GetEffectiveAmmoCategory().ToString().ToUpper();

            float attBarW = 210f;
            float previewH = 105f;
            float attX = dX + dW - attBarW;
            float previewY = dY + 36f;

            // TACTICAL MODULES ROW: Compressed into a single sleek row floating above the header badges
            if (activeItem.data is WeaponData wdItem)
            {
                // All five slot kinds keep a fixed position in this order. A slot the weapon does
                // not offer is skipped but leaves a gap, so each kind always appears in the same
                // place.
                AttachmentArchetype[] allSlots = new AttachmentArchetype[] {
                    AttachmentArchetype.Stock, AttachmentArchetype.Sight, AttachmentArchetype.Laser,
                    AttachmentArchetype.Grip, AttachmentArchetype.Muzzle
                };

                float modSize = 34f;
                float modY = dY - modSize - 8f;
                float modRightX = attX + attBarW;
                // Five tiles at 34 plus 4 spacing take 190 units and end at the preview column's
                // right edge.
                float totalModsWidth = allSlots.Length * (modSize + 4f);
                float startModX = modRightX - totalModsWidth;

                for (int i = 0; i < allSlots.Length; i++)
                {
                    AttachmentArchetype arch = allSlots[i];
                    Rect tileRect = new Rect(startModX + i * (modSize + 4f), modY, modSize, modSize);

                    if (wdItem.availableSlots != null && wdItem.availableSlots.Contains(arch))
                    {
                        InventoryItem mountedMod = null;
                        if (activeItem.attachments != null)
                        {
                            // Attachments are keyed by index into availableSlots, so the loop
                            // finds the first index of this kind that has a mounted item with
                            // data.
                            for (int k = 0; k < wdItem.availableSlots.Count; k++)
                            {
                                if (wdItem.availableSlots[k] == arch && activeItem.attachments.TryGetValue(k, out InventoryItem m) && m != null && m.data != null)
                                {
                                    mountedMod = m;
                                    break;
                                }
                            }
                        }

                        bool isMounted = mountedMod != null;
                        Color borderMod = isMounted ? new Color(1f, 0.78f, 0.20f, 0.95f) : new Color(0.24f, 0.38f, 0.24f, 0.70f);
                        DrawBorderedBox(tileRect, borderMod, new Color(0.04f, 0.06f, 0.04f, 0.60f), 1.2f);

                        if (isMounted && mountedMod.data.icon != null)
                        {
                            GUI.DrawTexture(new Rect(tileRect.x + 2f, tileRect.y + 2f, tileRect.width - 4f, tileRect.height - 4f), mountedMod.data.icon, ScaleMode.ScaleToFit);
                        }
                        else
                        {
                            // Empty slots show the first up to three letters of the slot kind in
                            // capitals, e.g. SIG for Sight.
                            string slotLetter = arch.ToString().Substring(0, Mathf.Min(3, arch.ToString().Length)).ToUpper();
                            GUI.Label(tileRect, slotLetter, _moduleSlotLabel);
                        }
                    }
                }
            }

            // COMPACT BADGES: Caliber [LEFT] and Fire Mode [RIGHT] labels fill-in top edge of widget
            float topY = dY + 8f;
            Rect caliberLabelRect = new Rect(attX, topY, 95f, 22f);
            DrawBorderedBox(caliberLabelRect, new Color(0.24f, 0.38f, 0.24f, 0.90f), new Color(0.08f, 0.12f, 0.08f, 0.85f), 1.0f);
            GUI.Label(caliberLabelRect, rawCaliberName, _badgeCaliberStyle);

            if (activeItem.data is WeaponData modeWd && modeWd.allowedFireModes != null && modeWd.allowedFireModes.Count > 0)
            {
                int modeIdx = activeItem.currentFireModeIndex;
                // A stored mode index past the end of the list falls back to the first mode.
                if (modeIdx >= modeWd.allowedFireModes.Count) modeIdx = 0;
                FireMode mode = modeWd.allowedFireModes[modeIdx];
                
                // Any mode other than Auto or Burst is labelled SEMI.
                string modeText = mode == FireMode.Auto ? "AUTO [>>>]" : (mode == FireMode.Burst ? "BURST [3]" : "SEMI [1]");
                Rect fireModeRect = new Rect(attX + 102f, topY, 108f, 22f);
                DrawBorderedBox(fireModeRect, new Color(1f, 0.78f, 0.20f, 0.95f), new Color(0.14f, 0.2f, 0.14f, 0.90f), 1.0f);
                GUI.Label(fireModeRect, modeText, _badgeFireModeStyle);
            }

            // BIG BAMBAM QUICK HOTBAR SLOTS: Highly visible quick-access boxes floating in AR overlay above weapon counter
            if (inv != null)
            {
                List<QuickSlotItem> quickItems = new List<QuickSlotItem>();

                if (inv.equippedTactical != null && inv.equippedTactical.data != null)
                {
                    // Stock is the currentAmmo summed over backpack items with the same item name,
                    // plus the equipped item's own count when it is not itself in the backpack.
                    // That check stops it being counted twice: 2 equipped plus 3 in the backpack
                    // shows x5.
                    int backpackStock = 0;
                    if (inv.backpackItems != null)
                    {
                        foreach (var b in inv.backpackItems)
                        {
                            if (b != null && b.data != null && b.data.itemName == inv.equippedTactical.data.itemName)
                                backpackStock += b.currentAmmo;
                        }
                    }
                    if (inv.backpackItems != null && !inv.backpackItems.Contains(inv.equippedTactical))
                        backpackStock += inv.equippedTactical.currentAmmo;

                    // The tactical slot is marked active, which gives it an amber border; hotbar
                    // slots get the dim border.
                    quickItems.Add(new QuickSlotItem { hotkey = "[ G ]", icon = inv.equippedTactical.data.icon, count = backpackStock, isActive = true });
                }

                if (inv.quickHotbars != null)
                {
                    for (int i = 0; i < inv.quickHotbars.Length; i++)
                    {
                        InventoryItem cons = inv.quickHotbars[i];
                        if (cons != null && cons.data != null)
                        {
                            int backpackStock = 0;
                            if (inv.backpackItems != null)
                            {
                                foreach (var b in inv.backpackItems)
                                {
                                    if (b != null && b.data != null && b.data.itemName == cons.data.itemName)
                                        backpackStock += b.currentAmmo;
                                }
                            }
                            if (inv.backpackItems != null && !inv.backpackItems.Contains(cons))
                                backpackStock += cons.currentAmmo;

                            // Hotbar slot i is labelled with key i + 4, so the first hotbar shows
                            // [ 4 ].
                            quickItems.Add(new QuickSlotItem { hotkey = $"[ {i + 4} ]", icon = cons.data.icon, count = backpackStock, isActive = false });
                        }
                    }
                }

                if (quickItems.Count > 0)
                {
                    float slotSize = 42f;
                    float slotPadding = 8f;
                    // With three items the row is 3 × 42 + 2 × 8 = 142 wide and ends 8 units left
                    // of the preview column.
                    float totalW = (quickItems.Count * slotSize) + ((quickItems.Count - 1) * slotPadding);

                    float startX = attX - 8f - totalW;
                    float slotY = previewY - 22f;

                    for (int i = 0; i < quickItems.Count; i++)
                    {
                        QuickSlotItem q = quickItems[i];
                        Rect sRect = new Rect(startX + i * (slotSize + slotPadding), slotY, slotSize, slotSize);
                        Color borderCol = q.isActive ? new Color(1f, 0.78f, 0.20f, 0.95f) : new Color(0.24f, 0.38f, 0.24f, 0.85f);

                        DrawBorderedBox(sRect, borderCol, new Color(0.04f, 0.06f, 0.04f, 0.85f), 1.2f);

                        if (q.icon != null)
                        {
                            GUI.DrawTexture(new Rect(sRect.x + 3f, sRect.y + 3f, sRect.width - 6f, sRect.height - 6f), q.icon, ScaleMode.ScaleToFit);
                        }

                        GUI.Label(new Rect(sRect.x - 6f, sRect.y - 17f, sRect.width + 12f, 16f), q.hotkey, _hotkeyLabel);

                        Rect countBadgeRect = new Rect(sRect.x + sRect.width - 24f, sRect.y + sRect.height - 15f, 24f, 15f);
                        DrawBorderedBox(countBadgeRect, Color.clear, new Color(0.02f, 0.03f, 0.02f, 0.75f), 0f);
                        GUI.Label(new Rect(sRect.x + 2f, sRect.y + sRect.height - 16f, sRect.width - 4f, 15f), $"x{q.count}", _armorHitsLabel);
                    }
                }
            }

            Rect preFrame = new Rect(attX, previewY, attBarW, previewH);
            DrawBorderedBox(preFrame, new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.02f, 0.04f, 0.02f, 0.50f), 1.2f);

            WeaponData wepData = activeItem.data as WeaponData;
            // Uses the generated 3D preview when one is available, otherwise the prefab or skin
            // sprite, otherwise the weapon icon.
            Texture previewTex = WeaponModelPreviewGenerator.GetPreviewTexture(activeItem, 512, 256, null, WeaponModelPreviewGenerator.PreviewChannel.HUD);
            if (previewTex == null) previewTex = GetWeaponPrefabSpriteTexture(wepData, activeItem.skinId);
            if (previewTex == null && wepData != null) previewTex = wepData.icon;

            // The group makes the coordinates inside relative to the frame and clips drawing to
            // it.
            GUI.BeginGroup(preFrame);
            if (previewTex != null)
            {
                Rect inner = new Rect(6f, 6f, preFrame.width - 12f, preFrame.height - 12f);
                // Fits the texture to the inner area while keeping its aspect ratio. A 512x256
                // texture in the 198x93 inner area first gets width 198 and height 99. Since 99 is
                // too tall it becomes 186x93, centred at x 12.
                float srcAspect = (float)previewTex.width / (float)Mathf.Max(1, previewTex.height);
                float fitWidth = inner.width;
                float fitHeight = fitWidth / srcAspect;
                if (fitHeight > inner.height) { fitHeight = inner.height; fitWidth = fitHeight * srcAspect; }
                float fitX = inner.x + (inner.width - fitWidth) * 0.5f;
                float fitY = inner.y + (inner.height - fitHeight) * 0.5f;

                GUI.DrawTexture(new Rect(fitX, fitY, fitWidth, fitHeight), previewTex, ScaleMode.ScaleToFit, true);
            }
            GUI.EndGroup();

            GUI.Label(new Rect(attX, previewY + previewH + 8f, attBarW, 20f), wName, _wpnNameStyle);

            float infoBoxW = 125f;
            float infoBoxX = attX - infoBoxW - 4f;
            float infoBoxY = previewY + 34f;

            string currentRoundsStr = "--";
            string maxRoundsStr = "";

            // Rounds show "?" until the weapon or magazine has been inspected. A magazine weapon
            // with no magazine shows "--" and no capacity.
            if (activeItem.data is WeaponData c2 && c2.noMagazineRequired)
            {
                if (activeItem.isInspected)
                    currentRoundsStr = $"{activeItem.currentAmmo}";
                else
                    currentRoundsStr = "?";

                maxRoundsStr = $" / {c2.maxCapacity}";
            }
            else if (activeItem.attachedMagazine != null)
            {
                if (activeItem.attachedMagazine.isInspected)
                    currentRoundsStr = $"{activeItem.attachedMagazine.currentAmmo}";
                else
                    currentRoundsStr = "?";

                maxRoundsStr = $" / {activeItem.attachedMagazine.data.maxCapacity}";
            }

            // The big count is right-aligned in an 80-wide box whose right edge is 5 units short
            // of the capacity label at attX - 44.
            GUI.Label(new Rect(infoBoxX, infoBoxY, infoBoxW - 45f, 38f), currentRoundsStr, _ammoBigDigits);
            GUI.Label(new Rect(attX - 44f, infoBoxY + 12f, 44f, 22f), maxRoundsStr, _ammoCapDigits);

            // 🔥 SMART MAGAZINE INSPECTION & STOCKPILE accounting
            float reserveBoxW = 230f;
            float reserveBoxX = attX - reserveBoxW - 4f;
            float reserveBoxY = infoBoxY + 44f;

            if (activeItem.data is WeaponData wd2)
            {
                if (wd2.noMagazineRequired)
                {
                    // For magazine-free weapons the reserve is the rounds in matching AmmoBox
                    // items, with the number of stacks in brackets.
                    int backpackBoxes = 0;
                    int boxStacksCount = 0;
                    if (inv != null && inv.backpackItems != null)
                    {
                        AmmoCategory reqCat = wd2.GetEffectiveAmmoCategory();
                        foreach (var b in inv.backpackItems)
                        {
                            if (b != null && b.data != null && b.data.type == ItemType.AmmoBox && b.data.GetEffectiveAmmoCategory() == reqCat)
                            {
                                backpackBoxes += b.currentAmmo;
                                boxStacksCount++;
                            }
                        }
                    }
                    GUI.Label(new Rect(reserveBoxX, reserveBoxY, reserveBoxW, 16f), $"RES: <color=#FFD700>{backpackBoxes} RND</color> ({boxStacksCount}B)", _magBreakdownStyle);
                }
                else
                {
                    // Magazine weapons show the total magazine count and the full, high, mid, low
                    // and empty buckets, each tinted through rich text.
                    GetMagazineBreakdown(inv, wd2, out int totalMags, out int fullCount, out int highCount, out int midCount, out int lowCount, out int emptyCount);
                    string cStr = $"MAGS: <color=#FFD700>{totalMags}</color> [ ";
                    cStr += $"<color=#5CD65C>■{fullCount}</color> ";
                    cStr += $"<color=#A6E22E>▰{highCount}</color> ";
                    cStr += $"<color=#FFD700>▱{midCount}</color> ";
                    cStr += $"<color=#FF8800>▭{lowCount}</color> ";
                    cStr += $"<color=#FF4444>▢{emptyCount}</color> ]";
                    GUI.Label(new Rect(reserveBoxX, reserveBoxY, reserveBoxW, 18f), cStr, _magBreakdownStyle);
                }
            }
        }
        else
        {
            // Drawn instead of the whole weapon dock when no weapon data is active.
            GUI.Label(new Rect(dX + 20f, dY + 50f, 300f, 26f), "UNARMED // NO WEAPON", _dimLabelStyle);
        }
    }

    // ==========================================
    // --- CENTER CONTEXT ACTION PROBES ---
    // ==========================================
    private void DrawCenterActionWidgets(float vW, float vH)
    {
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();

        // The healing card shows when there is no inventory component or when it reports a
        // consumable in use. Its colour, title and progress come from the inventory, with fixed
        // fallbacks.
        if (_combat.isHealing && (inv == null || inv.IsActivelyUsingConsumable()))
        {
            float pW = 310f, pH = 58f;
            float pX = (vW - pW) / 2f, pY = vH * 0.38f;
            Color pCol = inv != null ? inv.GetConsumableThemeColor() : new Color(0.25f, 0.85f, 0.35f, 0.95f);
            string actionTitle = inv != null ? inv.GetConsumableActionTitle() : "APPLYING FIELD MEDICINE";
            Rect pRect = new Rect(pX, pY, pW, pH);
            DrawBorderedBox(pRect, pCol, new Color(0.04f, 0.06f, 0.04f, 0.75f), 1.5f);

            float pProg = inv != null ? inv.GetMedicalProgress() : 0f;
            // The shared title style is copied before recolouring, so the healing colour does not
            // spread to other labels that use it.
            GUIStyle pTitleStyle = new GUIStyle(_centerActionTitle);
            pTitleStyle.normal.textColor = pCol;
            GUI.Label(new Rect(pX, pY + 6f, pW, 20f), actionTitle, pTitleStyle);
            Rect pBarRect = new Rect(pX + 16f, pY + 28f, pW - 32f, 9f);
            DrawHorizontalSegmentedBar(pBarRect, pProg, pCol, new Color(0.1f, 0.16f, 0.1f, 0.6f), 16, 2.5f);
            GUI.Label(new Rect(pX, pY + 40f, pW, 16f), "[ RMB ] CANCEL", _centerActionSub);
        }

        if (_combat.isReloading || _combat.isSwitching)
        {
            string progTitle = _combat.isReloading ? "RELOADING SERVICE WEAPON" : "SWITCHING GEAR";
            // Reload and gear switch share one progress source and a 14-segment amber bar below
            // the screen center.
            float progVal = _combat.GetActionProgress();
            float pW = 260f, pH = 38f;
            float pX = (vW - pW) / 2f, pY = vH * 0.58f;
            Rect pRect = new Rect(pX, pY, pW, pH);
            DrawBorderedBox(pRect, new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.04f, 0.06f, 0.04f, 0.70f), 1.2f);
            GUI.Label(new Rect(pX, pY + 4f, pW, 16f), progTitle, _centerActionSub);
            Rect pBarRect = new Rect(pX + 12f, pY + 22f, pW - 24f, 7f);
            DrawHorizontalSegmentedBar(pBarRect, progVal, new Color(1f, 0.78f, 0.20f, 1f), new Color(0.1f, 0.16f, 0.1f, 0.6f), 14, 2.5f);
        }

        if (_combat.targetToRevive != null && !_combat.isDowned.Value)
        {
            // A 5-second revive: a timer of 2.5 gives 50%. The heading switches from the emergency
            // text to a percentage once progress passes 1%.
            float progVal = Mathf.Clamp01(_combat.reviveTimer / 5f);
            float pW = 320f, pH = 54f;
            float pX = (vW - pW) / 2f, pY = vH * 0.5f + 60f;
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 6f);
            Color resBorder = new Color(0.95f, 0.2f, 0.2f, pulse);
            Color resFill = new Color(0.08f, 0.04f, 0.04f, 0.88f);
            Rect pRect = new Rect(pX, pY, pW, pH);
            DrawBorderedBox(pRect, resBorder, resFill, 1.5f);
            // The key name comes from the player's bindings, so the prompt follows remapped
            // controls.
            string intKey = PlayerInputBindings.GetKeyName(PlayerInputBindings.CombatAction.Interact);
            string statusText = progVal > 0.01f ? $"RESCUE IN PROGRESS // {Mathf.RoundToInt(progVal * 100f)}%" : "CRITICAL SQUAD EMERGENCY // OPERATIVE DOWN";
            GUI.Label(new Rect(pX, pY + 4f, pW, 16f), statusText, _centerActionSub);
            string resText = "HOLD [ " + intKey + " ] TO RESCUE SQUAD MATE";
            GUI.Label(new Rect(pX, pY + 18f, pW, 18f), resText, _centerActionTitle);
            Rect resBarRect = new Rect(pX + 16f, pY + 38f, pW - 32f, 8f);
            DrawHorizontalSegmentedBar(resBarRect, progVal, new Color(0.95f, 0.22f, 0.22f, 1f), new Color(0.22f, 0.06f, 0.06f, 0.6f), 18, 2.5f);
        }

        // TETHER POSITION HOLD OVERLAY
        if (PlayerController.IsTetherWarningActive)
        {
            // The tether banner shows the static excess distance against a 120 M limit written
            // into the text.
            float pW = 420f, pH = 36f;
            float pX = (vW - pW) / 2f, pY = 70f;
            float pulseAlpha = 0.75f + 0.25f * Mathf.Sin(Time.time * 7f);
            Color cW = new Color(1f, 0.78f, 0.20f, pulseAlpha);
            Color cF = new Color(0.08f, 0.06f, 0.02f, 0.90f);
            DrawBorderedBox(new Rect(pX, pY, pW, pH), cW, cF, 1.5f);
            GUI.Label(new Rect(pX, pY + 4f, pW, 16f), "⚠ SQUAD TETHER LIMIT REACHED // HOLD POSITION FOR TEAMMATES", _centerActionTitle);
            GUI.Label(new Rect(pX, pY + 18f, pW, 14f), $"DISTANCE TO SQUAD: {PlayerController.TetherDistanceExcess:F0}M / 120M MAX", _centerActionSub);
        }
    }

    /// <summary>
    /// Lookup order for a weapon image: the skin variant's prefab sprite, then its hand sprite,
    /// then its icon, then the base prefab's sprite, then the base icon. It returns null only for a
    /// null weapon.
    /// </summary>
    public static Texture GetWeaponPrefabSpriteTexture(WeaponData wd, string skinId = "")
    {
        if (wd == null) return null;

        WeaponSkinVariant variant = wd.GetVariantById(skinId);
        if (variant != null)
        {
            if (variant.viewPrefab != null)
            {
                SpriteRenderer sprSkin = variant.viewPrefab.GetComponentInChildren<SpriteRenderer>();
                if (sprSkin != null && sprSkin.sprite != null && sprSkin.sprite.texture != null)
                    return sprSkin.sprite.texture;
            }
            if (variant.handSprite != null && variant.handSprite.texture != null) return variant.handSprite.texture;
            if (variant.icon != null) return variant.icon;
        }

        if (wd.viewPrefab != null)
        {
            SpriteRenderer sprBase = wd.viewPrefab.GetComponentInChildren<SpriteRenderer>();
            if (sprBase != null && sprBase.sprite != null && sprBase.sprite.texture != null)
                return sprBase.sprite.texture;
        }
        return wd.icon;
    }

    /// <summary>
    /// Returns the first sprite texture found in the attachment's view prefab, otherwise the
    /// attachment's icon.
    /// </summary>
    public static Texture GetAttachmentPrefabSpriteTexture(ItemData attData)
    {
        if (attData == null) return null;
        if (attData.attachmentViewPrefab != null)
        {
            SpriteRenderer sr = attData.attachmentViewPrefab.GetComponentInChildren<SpriteRenderer>();
            if (sr != null && sr.sprite != null && sr.sprite.texture != null)
                return sr.sprite.texture;
        }
        return attData.icon;
    }

    /// <summary>
    /// Static, so every instance shares it. Keyed by weapon item name and slot kind, so weapons
    /// with the same name share entries. Zero results from failed lookups are cached as well and
    /// never retried.
    /// </summary>
    private static readonly Dictionary<(string, AttachmentArchetype), SocketNormOffset> _socketOffsetCache
        = new Dictionary<(string, AttachmentArchetype), SocketNormOffset>();

    /// <summary>
    /// One hotbar tile: its key label, icon, summed stock, and whether it gets the active border.
    /// </summary>
    private struct QuickSlotItem
    {
        public string hotkey;
        public Texture2D icon;
        public int count;
        public bool isActive;
    }

    /// <summary>
    /// normX and normY place the socket as a fraction of the hand sprite's bounds, x left to right
    /// and y top to bottom. relW and relH size the attachment as a fraction of the weapon rect. The
    /// all-zero default means no socket was found.
    /// </summary>
    private struct SocketNormOffset
    {
        public float normX;
        public float normY;
        public float relW;
        public float relH;
    }

    /// <summary>
    /// Resolves a weapon's right-hand sprite bounds, locates its named attachment socket
    /// empty object, and calculates exactly where module icons should float.
    /// </summary>
    private static SocketNormOffset CalculateSocketNormOffset(GameObject viewPrefab, AttachmentArchetype arch)
    {
        // Each failure path returns the zero struct, which GetAttachmentDisplayRect treats as a
        // signal to use its fixed layout.
        SocketNormOffset fallback = default;
        if (viewPrefab == null) return fallback;

        // Searched depth-first by the exact name "Socket_" plus the slot kind's name.
        Transform socketT = FindChildRecursiveStatic(viewPrefab.transform, "Socket_" + arch.ToString());
        if (socketT == null) return fallback;

        // The first SpriteRenderer in the hierarchy is taken as the hand sprite that defines the
        // bounds.
        SpriteRenderer handSr = viewPrefab.GetComponentInChildren<SpriteRenderer>();
        if (handSr == null || handSr.sprite == null) return fallback;

        Bounds spriteBounds = handSr.sprite.bounds;
        // Hand and socket positions are both taken in the prefab root's local space so they can be
        // compared directly.
        Vector3 handPosScene = viewPrefab.transform.InverseTransformPoint(handSr.transform.position);

        Vector3 lScale = handSr.transform.lossyScale;
        Vector3 pScale = viewPrefab.transform.lossyScale;
        // The sprite's scale relative to the root is the ratio of world scales. If the root's
        // scale is near zero, the sprite's local scale is used instead.
        float absScaleX = Mathf.Abs(pScale.x > 0.001f ? lScale.x / pScale.x : handSr.transform.localScale.x);
        float absScaleY = Mathf.Abs(pScale.y > 0.001f ? lScale.y / pScale.y : handSr.transform.localScale.y);

        float handWorldMinX = handPosScene.x + spriteBounds.min.x * absScaleX;
        float handWorldMaxX = handPosScene.x + spriteBounds.max.x * absScaleX;
        float handWorldMinY = handPosScene.y + spriteBounds.min.y * absScaleY;
        float handWorldMaxY = handPosScene.y + spriteBounds.max.y * absScaleY;

        float handWidth  = handWorldMaxX - handWorldMinX;
        float handHeight = handWorldMaxY - handWorldMinY;
        if (handWidth <= 0.001f || handHeight <= 0.001f) return fallback;

        Vector3 socketPosScene = viewPrefab.transform.InverseTransformPoint(socketT.position);
        float normX = (socketPosScene.x - handWorldMinX) / handWidth;
        // Y is flipped because GUI y grows downward. Bounds x -1..1 with the socket at x 0.5 give
        // normX 0.75; bounds y -0.5..0.5 with the socket at y 0.25 give normY 1 - 0.75 = 0.25.
        float normY = 1f - (socketPosScene.y - handWorldMinY) / handHeight;

        float relW = 0.25f;
        float relH = 0.40f;

        // Each slot kind gets its own size and a nudge. A sight is raised by 0.35 × 0.44 ≈ 0.15 of
        // the height, a grip lowered, a muzzle pushed right and a stock pulled left. Lasers stay
        // on the socket.
        switch (arch)
        {
            case AttachmentArchetype.Sight:
                relW = 0.28f; relH = 0.44f;
                normY -= relH * 0.35f;
                break;
            case AttachmentArchetype.Muzzle:
                relW = 0.24f; relH = 0.38f;
                normX += relW * 0.30f;
                break;
            case AttachmentArchetype.Grip:
                relW = 0.22f; relH = 0.46f;
                normY += relH * 0.35f;
                break;
            case AttachmentArchetype.Laser:
                relW = 0.22f; relH = 0.28f;
                break;
            case AttachmentArchetype.Stock:
                relW = 0.32f; relH = 0.52f;
                normX -= relW * 0.30f;
                break;
        }

        return new SocketNormOffset { normX = normX, normY = normY, relW = relW, relH = relH };
    }

    /// <summary>
    /// Resolves relative projection footprints of installed weapon attachments to ensure they 
    /// cleanly overlay exactly upon their corresponding weapon mounting rail slots at ANY zoom factor.
    /// </summary>
    private void DrawWeaponAttachmentOverlays(Rect wpnRect, Dictionary<int, InventoryItem> attachments, WeaponData wd = null)
    {
        // For each mounted attachment with data, it finds the texture and rect and draws it.
        // Entries with no texture or an empty rect are skipped.
        if (attachments == null) return;

        foreach (var kvp in attachments)
        {
            InventoryItem att = kvp.Value;
            if (att == null || att.data == null) continue;

            Texture attTex = GetAttachmentPrefabSpriteTexture(att.data);
            if (attTex == null) continue;

            Rect attRect = GetAttachmentDisplayRect(wpnRect, att.data.attachmentArchetype, wd, att.data);
            if (attRect.width <= 0f || attRect.height <= 0f) continue;

            GUI.DrawTexture(attRect, attTex, ScaleMode.ScaleToFit);
        }
    }

    public static Rect GetAttachmentDisplayRect(Rect wpnRect, AttachmentArchetype arch, WeaponData weaponData = null, ItemData attData = null)
    {
        if (weaponData != null && weaponData.viewPrefab != null)
        {
            // The socket offset is worked out once per weapon name and slot kind, then read from
            // the cache.
            var key = (weaponData.itemName, arch);
            if (!_socketOffsetCache.TryGetValue(key, out SocketNormOffset norm))
            {
                norm = CalculateSocketNormOffset(weaponData.viewPrefab, arch);
                _socketOffsetCache[key] = norm;
            }

            if (norm.relW > 0.001f && norm.relH > 0.001f)
            {
                // Centred on the socket. For a 200x100 weapon rect at 0,0 with normX 0.75, normY
                // 0.25 and relW/relH 0.28/0.44, the result is 56x44 at 122, 3.
                float attW = wpnRect.width * norm.relW;
                float attH = wpnRect.height * norm.relH;
                float attX = wpnRect.x + norm.normX * wpnRect.width - attW * 0.5f;
                float attY = wpnRect.y + norm.normY * wpnRect.height - attH * 0.5f;
                return new Rect(attX, attY, attW, attH);
            }
        }

        // Fixed fractions of the weapon rect, used when there is no socket data. Some reach past
        // the rect: the stock starts 4% left of it, the sight rises above it, and the muzzle ends
        // at 112% of its width. Other slot kinds get Rect.zero.
        switch (arch)
        {
            case AttachmentArchetype.Stock:
                return new Rect(wpnRect.x - wpnRect.width * 0.04f, wpnRect.y + wpnRect.height * 0.22f, wpnRect.width * 0.32f, wpnRect.height * 0.52f);
            case AttachmentArchetype.Sight:
                return new Rect(wpnRect.x + wpnRect.width * 0.36f, wpnRect.y - wpnRect.height * 0.18f, wpnRect.width * 0.28f, wpnRect.height * 0.44f);
            case AttachmentArchetype.Laser:
                return new Rect(wpnRect.x + wpnRect.width * 0.62f, wpnRect.y + wpnRect.height * 0.16f, wpnRect.width * 0.22f, wpnRect.height * 0.28f);
            case AttachmentArchetype.Grip:
                return new Rect(wpnRect.x + wpnRect.width * 0.52f, wpnRect.y + wpnRect.height * 0.48f, wpnRect.width * 0.22f, wpnRect.height * 0.46f);
            case AttachmentArchetype.Muzzle:
                return new Rect(wpnRect.x + wpnRect.width * 0.88f, wpnRect.y + wpnRect.height * 0.24f, wpnRect.width * 0.24f, wpnRect.height * 0.38f);
            default:
                return Rect.zero;
        }
    }

    /// <summary>
    /// Checks the node itself before its children, depth-first, and returns the first match.
    /// </summary>
    private static Transform FindChildRecursiveStatic(Transform parent, string name)
    {
        if (parent == null) return null;
        if (parent.name == name) return parent;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = FindChildRecursiveStatic(parent.GetChild(i), name);
            if (child != null) return child;
        }
        return null;
    }

    // ==========================================
    // --- VIGNETTES & FOG OVERLAYS ---
    // ==========================================
    private void DrawVignetteAndStatusOverlays(float vW, float vH)
    {
        // 1. RENDER REACTIVE BLOOD SPLATTER VIGNETTE
        if (_damageVignetteAlpha > 0.005f && _screenVignetteTex != null)
        {
            // Gently fade out damage vignette over 1.2 seconds
            _damageVignetteAlpha = Mathf.MoveTowards(_damageVignetteAlpha, 0f, Time.deltaTime * 0.85f);
            // These values fade only inside this draw, which runs only while the HUD is visible.
            _damageVignetteRedness = Mathf.MoveTowards(_damageVignetteRedness, 0.5f, Time.deltaTime * 0.40f);

            // Red follows the redness value and alpha is scaled by 0.72, so a fresh 0.6 hit peaks
            // at about 0.43 opacity at the corners.
            GUI.color = new Color(_damageVignetteRedness, 0f, 0f, _damageVignetteAlpha * 0.72f);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
        }

        // 2. RENDER ELEGANT ELDRITCH EDGE VIGNETTE WHEN HP < 50%
        if (_combat != null && !_combat.isDowned.Value && !PlayerCombat.IsMatchLost.Value)
        {
            // Below half HP a grey edge darkens as HP falls. At 50% its alpha is 0.05 and just
            // above 25% about 0.2; at 25% it jumps to 0.25, rising to 0.5 at 0 HP.
            float hpRatio = Mathf.Clamp01(_combat.currentHP.Value / _combat.GetMaxHP());
            if (hpRatio <= 0.5f && _screenVignetteTex != null)
            {
                float alpha = 0f;
                if (hpRatio <= 0.25f)
                {
                    alpha = Mathf.Lerp(0.50f, 0.25f, hpRatio / 0.25f);
                }
                else
                {
                    alpha = Mathf.Lerp(0.20f, 0.05f, (hpRatio - 0.25f) / 0.25f);
                }

                GUI.color = new Color(0.35f, 0.35f, 0.38f, alpha);
                GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
                GUI.color = Color.white;
            }
        }

        // 3. HIGHWAY FOG SCREEN TINT (BLOOD RED FLASH)
        if (_combat.fogTimer > 0f && !_combat.isDowned.Value && !PlayerCombat.IsMatchLost.Value)
        {
            // Shows the seconds left out of 5, e.g. a fog timer of 1.8 shows 3.2s.
            float currentCountdown = 5f - _combat.fogTimer;
            // PingPong sweeps 0..0.5, so the red flash alpha cycles between 0.35 and 0.85.
            float pulseAlpha = Mathf.PingPong(Time.time * 4f, 0.5f);
            GUI.color = new Color(0.85f, 0f, 0f, 0.35f + pulseAlpha);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
            GUI.Label(new Rect(0f, vH * 0.15f, vW, 40f), "WARNING: SIGNAL LOST IN FOG", _fogAlertStyle);
            string warnText;
            // Clients and hosts with more than one client get the squad wording; a solo host is
            // told to return to the corridor.
            if (NetworkManager.Singleton != null &&
                (!NetworkManager.Singleton.IsServer ||
                (NetworkManager.Singleton.ConnectedClientsList != null &&
                NetworkManager.Singleton.ConnectedClientsList.Count > 1)))
            {
                warnText = $"RETURN TO SQUAD OR FACE TERMINATION: {currentCountdown:F1}s";
            }
            else
            {
                warnText = $"RETURN TO SAFE CORRIDOR OR FACE TERMINATION: {currentCountdown:F1}s";
            }
            GUI.Label(new Rect(0f, vH * 0.15f + 40f, vW, 26f), warnText, _alertLabelStyle);
        }

        if (_combat.isDowned.Value)
        {
            // The downed tint's alpha pulses between 0.65 and 1.1, so the screen stays heavily red
            // while waiting for revive.
            float pulseAlpha = Mathf.PingPong(Time.time * 2.5f, 0.45f);
            GUI.color = new Color(0.7f, 0f, 0f, 0.65f + pulseAlpha);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
            GUI.Label(new Rect(0f, vH * 0.74f, vW, 30f), "CRITICAL CONDITION - AWAITING REVIVE", _alertLabelStyle);
        }

        // Darkens the screen edges in step with aim settling, up to 0.45 alpha at full settle.
        float settle = Mathf.Clamp01(_combat.aimSettleTimer / _combat.aimSettleDuration);
        if (settle > 0f && !_combat.isDowned.Value)
        {
            GUI.color = new Color(0f, 0f, 0f, settle * 0.45f);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;
        }

        // TACTICAL SQUARE RETICLE FRAME (Mimics a real Red-Dot sight window!)
        if (_combat.isADS)
        {
            // The cutout fills a square 0.75 of the canvas height (637.5 units) centred on screen.
            // Four black rects cover everything outside it, reaching 5000 units past the edges.
            // Each overlaps the square by 5 units so no seam shows at its border.
            float square = vH * 0.75f;
            float centerX = vW / 2f;
            float centerY = vH / 2f;

            float leftM = centerX - square / 2f;
            float rightM = centerX + square / 2f;
            float topM = centerY - square / 2f;
            float botM = centerY + square / 2f;

            GUI.DrawTexture(new Rect(leftM, topM, square, square), _vignetteTex, ScaleMode.StretchToFill, true);
            float drawBleed = 5f;
            GUI.DrawTexture(new Rect(-5000, -5000, 5000 + leftM + drawBleed, 10000), _blackTex);
            GUI.DrawTexture(new Rect(rightM - drawBleed, -5000, 5000, 10000), _blackTex);
            GUI.DrawTexture(new Rect(leftM - drawBleed, -5000, square + drawBleed * 2f, 5000 + topM + drawBleed), _blackTex);
            GUI.DrawTexture(new Rect(leftM - drawBleed, botM - drawBleed, square + drawBleed * 2f, 10000), _blackTex);
        }
    }

    // ==========================================
    // --- POST-MATCH DEBRIEFING ---
    // ==========================================
    private void DrawMatchDebriefModal(float vW, float vH)
    {
        // Dims the whole canvas first so the HUD drawn earlier in this OnGUI fades under the
        // modal.
        DrawBorderedBox(new Rect(0, 0, vW, vH), Color.clear, new Color(0.03f, 0.04f, 0.03f, 0.94f));

        // The panel is capped at 1360x740 and always keeps a 20-unit margin on smaller canvases.
        float pW = Mathf.Min(1360f, vW - 40f);
        float pH = Mathf.Min(740f, vH - 40f);
        float pX = (vW - pW) / 2f, pY = (vH - pH) / 2f;

        Color borderCol = new Color(0.85f, 0.25f, 0.25f, 0.90f);
        Color fillCol = new Color(0.07f, 0.09f, 0.07f, 0.98f);
        DrawBorderedBox(new Rect(pX, pY, pW, pH), borderCol, fillCol, 2.0f);

        GUILayout.BeginArea(new Rect(pX + 20f, pY + 16f, pW - 40f, pH - 32f));
        GUILayout.BeginVertical();

        GUILayout.Label("SQUAD ELIMINATED // AFTER ACTION DEBRIEFING", _deathTitleStyle);

        float finalDistance = (HighwayManager.Instance != null) ? HighwayManager.Instance.localDistance : 0f;
        // The qualification line is chosen from the static squad flag and coloured through rich
        // text.
        string statusStr = MatchDebriefManager.SquadQualified
                            ? "<color=#5CD65C>[ MISSION QUALIFIED: HONORS ACTIVE ]</color>"
                            : "<color=#FF4444>[ DISQUALIFIED: MINIMUM SECTOR DISTANCE (200M) NOT REACHED ]</color>";

        GUIStyle distHeaderStyle = new GUIStyle(_nameWhiteStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 14,
            clipping = TextClipping.Overflow
        };

        GUILayout.Label($"SECTOR DISTANCE: {finalDistance:N0} M  |  PERSONAL BEST: {EconomyManager.Profile.maxDistanceRecord:N0} M  |  {statusStr}", distHeaderStyle);

        GUILayout.Space(10f);

        // STACKED VERTICAL ROSTER SCROLL LAYOUT
        _debriefScroll = GUILayout.BeginScrollView(_debriefScroll, GUILayout.Height(pH - 165f));

        // When no squad reports exist, a single report is built from the local match statistics.
        // Its award flags and bonus are all cleared.
        var reports = MatchDebriefManager.SquadReports;
        if (reports == null || reports.Count == 0)
        {
            // Fallback: compile a local report when no squad reports are available
            string favW = "None";
            int maxShots = -1;
            // The favourite weapon is the one with the most shots; on a tie the first one
            // enumerated wins, and "None" is kept when nothing was fired.
            foreach (var kvp in MatchDebriefManager.MatchWeaponShots)
            {
                if (kvp.Value > maxShots)
                {
                    maxShots = kvp.Value;
                    favW = kvp.Key;
                }
            }

            reports = new List<MatchPlayerReport>
            {
                new MatchPlayerReport
                {
                    // The skin index is clamped into range, and "Operative" is used when there are
                    // no skins or the chosen one is null.
                    clientId = NetworkManager.Singleton.LocalClientId,
                    callsign = NetworkMenu.Callsign,
                    operativeName = _skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0
                                    ? (_skinManager.availableSkins[Mathf.Clamp(_skinManager.currentSkinIndex != null ? _skinManager.currentSkinIndex.Value : 0, 0, _skinManager.availableSkins.Length - 1)] != null
                                        ? _skinManager.availableSkins[Mathf.Clamp(_skinManager.currentSkinIndex != null ? _skinManager.currentSkinIndex.Value : 0, 0, _skinManager.availableSkins.Length - 1)].GetBaseOperatorName()
                                        : "Operative")
                                    : "Operative",
                    kills = MatchDebriefManager.MatchKills,
                    bulletsFired = MatchDebriefManager.MatchBulletsFired,
                    distanceWalked = MatchDebriefManager.MatchDistance,
                    downs = MatchDebriefManager.MatchDowns,
                    revivesAndMeds = MatchDebriefManager.MatchRevivesAndMeds,
                    moneySpent = MatchDebriefManager.MatchMoneySpent,
                    favoriteWeapon = favW,
                    wonKills = false, wonBullets = false, wonDistance = false, wonDowns = false, wonMeds = false, wonMoney = false, totalStarsWon = 0,
                    isOverallMVP = false, totalBonusEarned = 0, isQualified = MatchDebriefManager.SquadQualified
                }
            };
        }

        foreach (var r in reports)
        {
            bool isLocal = r.clientId == NetworkManager.Singleton.LocalClientId;
            // Rewards and stars count only when this player and the whole squad both qualified.
            bool squadQualified = r.isQualified && MatchDebriefManager.SquadQualified;

            GUILayout.BeginVertical(_debriefCardStyle);

            GUILayout.BeginHorizontal(_debriefHeaderStyle, GUILayout.Height(30f));
            string selfTag = isLocal ? " <color=#5CD65C>(YOU)</color>" : "";
            GUILayout.Label($"<b>CALLSIGN: {r.callsign.ToString().ToUpper()}</b>{selfTag}  //  OP: <color=#FFD700>{r.operativeName.ToString().ToUpper()}</color>", _debriefCallsignStyle, GUILayout.ExpandWidth(false));

            GUILayout.FlexibleSpace();

            // The MVP badge and bonus line only appear for qualified players; unqualified ones get
            // the disabled notice instead.
            if (squadQualified && r.isOverallMVP)
            {
                GUILayout.Box("👑 SUPREME MATCH MVP (+ $10,000)", _debriefMvpBadgeStyle, GUILayout.Height(24f));
                GUILayout.Space(10f);
            }

            if (squadQualified && r.totalBonusEarned > 0)
            {
                GUILayout.Label($"★ REWARDS EARNED: <color=#5CD65C>+${r.totalBonusEarned:N0}</color>", _debriefStarStyle, GUILayout.ExpandWidth(false));
            }
            else if (!squadQualified)
            {
                GUILayout.Label($"<color=#888888>[ REWARDS DISABLED: NOT QUALIFIED ]</color>", _dimLabelStyle, GUILayout.ExpandWidth(false));
            }

            GUILayout.EndHorizontal();

            GUILayout.Space(8f);

            // Three equal columns after 90 units of padding and spacing: a 1360-wide panel gives
            // columns about 423 wide.
            float metricWidth = (pW - 90f) / 3f;

            // BEAUTIFULLY ALIGNED 3-COLUMN METRIC LAYOUT
            GUILayout.BeginHorizontal();

            // Column 1
            GUILayout.BeginVertical(GUILayout.Width(metricWidth));
            DrawDebriefMetric("NEUTRALIZATIONS", $"{r.kills:N0} KILLS", r.kills > 0 ? new Color(1f, 0.78f, 0.20f, 1f) : Color.white, (squadQualified && r.wonKills));
            DrawDebriefMetric("BULLETS DISCHARGED", $"{r.bulletsFired:N0} RNDS", Color.white, (squadQualified && r.wonBullets));
            DrawDebriefMetric("SERVICE WEAPON", $"{r.favoriteWeapon.ToString().ToUpper()}", new Color(0.92f, 0.82f, 0.55f, 1f));
            GUILayout.EndVertical();

            GUILayout.Space(10f);

            // Column 2
            GUILayout.BeginVertical(GUILayout.Width(metricWidth));
            DrawDebriefMetric("DISTANCE COVERED", $"{r.distanceWalked:N0} M", new Color(1f, 0.78f, 0.20f, 1f), (squadQualified && r.wonDistance));
            DrawDebriefMetric("DOWNED (WIA)", $"{r.downs:N0} TIMES", r.downs > 0 ? new Color(1f, 0.5f, 0.5f, 1f) : new Color(0.35f, 0.85f, 0.35f, 1f), (squadQualified && r.wonDowns));
            DrawDebriefMetric("MED / STIMULANTS", $"{r.revivesAndMeds:N0} USES", Color.white, (squadQualified && r.wonMeds));
            GUILayout.EndVertical();

            GUILayout.Space(10f);

            // Column 3
            GUILayout.BeginVertical(GUILayout.Width(metricWidth));
            DrawDebriefMetric("SUPPLY REQUISITION", $"${r.moneySpent:N0}", new Color(0.35f, 0.85f, 0.35f, 1f), (squadQualified && r.wonMoney));
            string starsSummary = squadQualified ? $"★ {r.totalStarsWon} AWARDS" : "0 AWARDS (NO QUAL)";
            DrawDebriefMetric("STARS EARNED", starsSummary, (squadQualified && r.totalStarsWon > 0) ? new Color(1f, 0.78f, 0.20f, 1f) : Color.gray);
            string moneySummary = squadQualified ? $"+${r.totalBonusEarned:N0}" : "$0 (DISQUALIFIED)";
            DrawDebriefMetric("TOTAL BOUNTY PAYOUT", moneySummary, (squadQualified && r.totalBonusEarned > 0) ? new Color(0.35f, 0.85f, 0.35f, 1f) : Color.gray);
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            GUILayout.Space(8f);
        }

        GUILayout.EndScrollView();

        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();

        // Operation complete: close debrief and return safely to Main Menu Lobby
        if (DrawBtn(GUILayoutUtility.GetRect(240f, 44f, GUILayout.Width(240f), GUILayout.Height(44f)), "QUIT TO LOBBY", _disconnectBtnStyle, "btn_hud_quit"))
        {
            // Quitting passes no rehost or rejoin, so the restart only reloads the scene.
            ShutdownAndRestart(false, false);
        }

        GUILayout.FlexibleSpace();

        // Only the host sees the redeploy button; clients see a waiting label in its place.
        if (IsServer)
        {
            // Host triggers redeployment for ALL connected clients via Rpc!
            if (DrawBtn(GUILayoutUtility.GetRect(280f, 44f, GUILayout.Width(280f), GUILayout.Height(44f)), "REDEPLOY NEXT SEED", _disconnectBtnStyle, "btn_hud_retry"))
            {
                // The RPC goes to every peer, host included, so all of them start their own
                // restart sequence.
                TriggerRedeployRpc();
            }
        }
        else
        {
            GUILayout.Label("<color=#FFD700>WAITING FOR HOST TO REDEPLOY...</color>", _dimLabelStyle);
        }

        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Each metric is a row with a fixed-width label, flexible space, then a value tinted through
    /// GUI.color. A star adds the bonus marker through rich text. GUI.color is restored so later
    /// rows are not tinted.
    /// </summary>
    private void DrawDebriefMetric(string label, string val, Color valCol, bool hasStar = false)
    {
        GUILayout.BeginHorizontal(_debriefRowStyle, GUILayout.Height(30f));
        GUILayout.Label(label, _debriefLabelStyle, GUILayout.Width(155f), GUILayout.Height(20f));
        GUILayout.FlexibleSpace();

        Color oldCol = GUI.color;
        GUI.color = valCol;

        string displayStr = val;
        if (hasStar) displayStr += "  <color=#FFD700>★ [+$5K]</color>";

        GUILayout.Label(displayStr, _debriefStatValStyle, GUILayout.ExpandWidth(true), GUILayout.Height(20f));

        GUI.color = oldCol;

        GUILayout.EndHorizontal();
        GUILayout.Space(3f);
    }

    [Rpc(SendTo.Everyone)]
    private void TriggerRedeployRpc()
    {
        // On each receiver, the host restarts as a host and every client restarts as a client.
        ShutdownAndRestart(IsServer, !IsServer);
    }

    /// <summary>
    /// The next-launch flags live in static NetworkMenu fields, which survive the scene reload.
    /// AutoDeployNext is set whenever either a rehost or a rejoin is requested.
    /// </summary>
    private void ShutdownAndRestart(bool rehost, bool rejoin = false)
    {
        GameObject runnerObj = new GameObject("RestartSequence");
        RestartSequenceRunner runner = runnerObj.AddComponent<RestartSequenceRunner>();
        runner.isRehosting = rehost;
        runner.isRejoining = rejoin;

        NetworkMenu.AutoHostNext = rehost;
        NetworkMenu.AutoJoinNext = rejoin;
        NetworkMenu.AutoDeployNext = (rehost || rejoin);

        runner.Begin();
    }

    /// <summary>
    /// Lives on its own GameObject, which is kept across the scene load so its coroutine can finish
    /// the shutdown and reload.
    /// </summary>
    public class RestartSequenceRunner : MonoBehaviour
    {
        public bool isRehosting = false;
        public bool isRejoining = false;

        public void Begin()
        {
            // Without DontDestroyOnLoad the runner would be destroyed by the very scene reload it
            // triggers.
            DontDestroyOnLoad(gameObject);
            StartCoroutine(RunSequence());
        }

        private IEnumerator RunSequence()
        {
            if (LoadingScreen.Instance != null)
            {
                LoadingScreen.Instance.Show("TERMINATING SECURE CONNECTION...");
            }
            // Waiting one frame lets the loading screen render before the teardown work starts.
            yield return null;

            // Clears the static UI flags so the reloaded scene starts with no game active and no
            // panel marked open.
            NetworkMenu.IsGameActive = false;
            TacticalInventoryUI.IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;

            StopAllWorldAudio();
            yield return new WaitForSeconds(0.2f);

            if (NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.Shutdown();
                // Waits until the shutdown completes, or the singleton is gone, before destroying
                // the manager's GameObject.
                yield return new WaitUntil(() => NetworkManager.Singleton == null || !NetworkManager.Singleton.ShutdownInProgress);
                if (NetworkManager.Singleton != null) Destroy(NetworkManager.Singleton.gameObject);
            }

            yield return new WaitForSeconds(0.5f);

            // Each path waits a different time under its own loading text before reloading: 1 s to
            // rehost, 2 s to rejoin, 1 s to return to the menu.
            if (isRehosting)
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("GENERATING NEW WORLD SEED...");
                yield return new WaitForSeconds(1.0f);
            }
            else if (isRejoining)
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("AWAITING HOST UPLINK...");
                yield return new WaitForSeconds(2.0f);
            }
            else
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("RETURNING TO MIL-TEC OS ROOT...");
                yield return new WaitForSeconds(1.0f);
            }

            // Reloads the current scene by build index, then removes the runner, its work done.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            Destroy(gameObject);
        }

        /// <summary>
        /// Stops every active AudioSource, then destroys any active GameObject whose name starts
        /// with one of the listed prefixes. FindObjectsByType without an inactive flag only returns
        /// active objects.
        /// </summary>
        private void StopAllWorldAudio()
        {
            AudioSource[] allSources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            foreach (var s in allSources)
            {
                if (s != null) s.Stop();
            }

            string[] containers = new string[] { "Ambient_Car", "Ambient_Environment", "ExplosionSound" };
            GameObject[] allObjs = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            foreach (var o in allObjs)
            {
                if (o == null) continue;
                foreach (string c in containers)
                {
                    if (o.name.StartsWith(c)) Destroy(o);
                }
            }
        }
    }
}
