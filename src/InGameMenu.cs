/*
 * Runs the pause menu for the player object this client owns, drawn each frame with Unity's
 * immediate-mode GUI and shown only while the match is active. Update watches Escape, opens or
 * closes the menu and hands any requested tab change over to the tab OnGUI draws, so every GUI
 * pass of a frame sees the same tab. OnGUI scales the layout to a 1080-pixel-high virtual screen
 * and draws the main buttons or one of the audio, display and controls tabs. Most settings are
 * edited in local fields loaded from EconomyManager.Profile by SyncLocalVarsWithProfile, then
 * written back and saved by the two apply methods. A few controls, such as field of view, the FPS
 * counter, crosshair options and key bindings, take effect at once. Styles and their textures are
 * built on the first draw and cached for the component's lifetime.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;

public class InGameMenu : NetworkBehaviour
{
    /// <summary>
    /// Alias for the 1x ADS sensitivity: reading or writing it reads or writes _adsSens1x.
    /// </summary>
    private float _adsMouseSens { get { return _adsSens1x; } set { _adsSens1x = value; } }

    /// <summary>
    /// Main is the pause screen with its buttons; each other value selects one settings page drawn
    /// inside the same panel.
    /// </summary>
    private enum MenuTab { Main, Audio, DisplayInput, Controls }
    /// <summary>
    /// The tab OnGUI draws. It changes only in Update, which copies _nextTab into it once per
    /// frame, so the Layout and Repaint passes of one frame build the same controls.
    /// </summary>
    private MenuTab _currentTab = MenuTab.Main;
    /// <summary>
    /// Tab requested by buttons and by Escape while drawing or handling input; it becomes visible
    /// the next time Update runs.
    /// </summary>
    private MenuTab _nextTab = MenuTab.Main;

    /// <summary>
    /// Scroll offset shared by the audio and display tabs, so moving between them keeps the same
    /// vertical offset; x is forced to 0 before each use, which disables horizontal scrolling.
    /// </summary>
    private Vector2 _settingsScrollPos = Vector2.zero;
    /// <summary>
    /// Scroll offset of the controls tab, kept separately so the long bindings list keeps its
    /// place.
    /// </summary>
    private Vector2 _controlsScrollPos = Vector2.zero;

    // Hover Track
    private string _hoveredBtnId = "";
    /// <summary>
    /// Index of the monitor picked on the display tab; it is kept between 0 and the display count
    /// minus one, and applied only by ApplyAndSaveDisplaySettings.
    /// </summary>
    private int _selectedDisplayIndex = 0;
    /// <summary>
    /// Unscaled time of the last hover sound, used to space hover sounds at least 0.08 s apart.
    /// </summary>
    private float _lastMenuHoverSoundTime = 0f;

    /// <summary>
    /// Fixed list of resolutions offered on the display tab; _selectedResIndex points into it and
    /// the arrow buttons keep that index within 0 to 4.
    /// </summary>
    private Vector2Int[] _commonResolutions = new Vector2Int[]
    {
        new Vector2Int(1280, 720),
        new Vector2Int(1600, 900),
        new Vector2Int(1920, 1080),
        new Vector2Int(2560, 1440),
        new Vector2Int(3840, 2160)
    };
    /// <summary>
    /// Must stay aligned with the array above; index 2 is also the fallback used by
    /// InitResolutionsAndHz when the saved size is not in the list.
    /// </summary>
    private int _selectedResIndex = 2; // Default 1920x1080

    /// <summary>
    /// Refresh rates the arrows step through; -1 is shown as UNCAPPED and is passed on unchanged to
    /// the profile and to ApplyGraphicsPipelineSettings.
    /// </summary>
    private int[] _availableRefreshRates = new int[] { 60, 75, 120, 144, 165, 240, -1 };
    /// <summary>
    /// Index 3 of the rate array above is 144; if that array is reordered, this default and the one
    /// in InitResolutionsAndHz must change with it.
    /// </summary>
    private int _selectedHzIndex = 3; // Default 144Hz
    /// <summary>
    /// Kept between 0.5 and 1.0 by the slider and by SetRenderScale.
    /// </summary>
    private float _renderScale = 1.0f; // Default 100%
    /// <summary>
    /// Loaded from PlayerPrefs key RetroVisualsEnabled by SyncLocalVarsWithProfile, where a missing
    /// key counts as enabled.
    /// </summary>
    private bool _enableRetroVisuals = true;
    private bool _useFSR = false; // Default Off
    /// <summary>
    /// Kept between 50 and 115 by SetFieldOfView and the slider; a stored value below 50 is
    /// replaced with 75 on sync.
    /// </summary>
    private float _fieldOfView = 75f; // Default 75°
    /// <summary>
    /// Hipfire sensitivity, 0.1 to 5 on the slider and in SetSensitivity.
    /// </summary>
    private float _mouseSens = 1.8f; // Default Hipfire sensitivity
    /// <summary>
    /// Each ADS sensitivity ranges 0.1 to 3 on its slider; the 1x value is also mirrored into the
    /// profile's adsMouseSensMultiplier when saved.
    /// </summary>
    private float _adsSens1x = 1.0f; // Default ADS 1.0x
    private float _adsSens1_2x = 1.0f; // Default ADS 1.2x
    private float _adsSens4x = 1.0f; // Default ADS 4.0x
    private float _adsSens8x = 1.0f; // Default ADS 8.0x
    /// <summary>
    /// ApplyAndSaveDisplaySettings turns any value other than 1 or 2 into exclusive fullscreen.
    /// </summary>
    private int _windowMode = 0; // 0: Fullscreen, 1: Borderless, 2: Windowed
    /// <summary>
    /// Passed straight to QualitySettings.vSyncCount; the toggle only writes 0 or 1, but a synced
    /// profile value is copied as stored.
    /// </summary>
    private int _vsyncCount = 0; // 0: OFF, 1: ON

    // Control Bindings Tab State
    private PlayerInputBindings.CombatAction _rebindingAction = PlayerInputBindings.CombatAction.None;
    /// <summary>
    /// Action that already owned the key when a rebind collided; its row is drawn in the conflict
    /// style while _conflictTimer is above zero.
    /// </summary>
    private PlayerInputBindings.CombatAction _conflictAction = PlayerInputBindings.CombatAction.None;
    /// <summary>
    /// Action the player was trying to rebind when the collision happened; its row is highlighted
    /// as well.
    /// </summary>
    private PlayerInputBindings.CombatAction _conflictTargetAction = PlayerInputBindings.CombatAction.None;
    private KeyCode _conflictKey = KeyCode.None;
    /// <summary>
    /// Seconds left on the conflict banner, counted down with unscaled time only while the controls
    /// tab draws; 0 or below hides the banner and row highlights.
    /// </summary>
    private float _conflictTimer = 0f;
    /// <summary>
    /// Text of the conflict banner, built in TryApplyBinding from the key name and the owning
    /// action's label.
    /// </summary>
    private string _conflictMessage = "";
    /// <summary>
    /// Built in InitStyles; rows fall back to a general style with ?? if these are still null.
    /// </summary>
    private GUIStyle _rebindListenStyle;
    private GUIStyle _rebindConflictStyle;
    private GUIStyle _conflictBoxStyle;

    /// <summary>
    /// Volumes run 0 to 1. These defaults hold only until SyncLocalVarsWithProfile copies the saved
    /// values, and edits reach the profile only through ApplyAndSaveAudioSettings.
    /// </summary>
    private float _myVol = 0.7f;
    private float _teamVol = 0.5f;
    private float _enemyMoveVol = 1.0f;
    private float _myHitVol = 0.3f;
    private float _teamHitVol = 0.1f;
    private float _enemyHitVol = 0.6f;
    private float _myWpnVol = 1.0f;
    private float _teamWpnVol = 1.0f;
    private float _enemyWpnVol = 1.0f;
    private float _uiVol = 1.0f;
    /// <summary>
    /// Used, clamped to 0 to 1, as the volume of the hover sound in DrawLayoutBtn.
    /// </summary>
    private float _uiHoverVol = 0.8f;
    private float _worldEnvVol = 1.0f;
    private float _bulletFlybyVol = 1.0f;
    private float _shellCasingVol = 1.0f;
    private float _surfaceImpactVol = 1.0f;
    private float _explosionVol = 1.0f;
    private float _concussionVol = 1.0f;
    private float _lootImpactVol = 1.0f;

    /// <summary>
    /// Hover and click clips are taken from NetworkMenu when the owner spawns; while null,
    /// DrawLayoutBtn plays nothing.
    /// </summary>
    private AudioClip _menuHoverSound;
    private AudioClip _menuClickSound;
    /// <summary>
    /// Added in Awake; every menu sound plays through it with PlayOneShot.
    /// </summary>
    private AudioSource _audioSource;
    /// <summary>
    /// Menu-open state seen on the previous Update, used to detect the frame the menu opens.
    /// </summary>
    private bool _wasOpenedLastFrame = false;
    /// <summary>
    /// Used only to read the local player's current HP so the menu stays shut after death.
    /// </summary>
    private PlayerCombat _combat;

    /// <summary>
    /// Runs before spawn on every copy of the player, so the audio source and the resolution and
    /// rate indices exist before any draw.
    /// </summary>
    private void Awake()
    {
        _audioSource = gameObject.AddComponent<AudioSource>();
        // A spatial blend of 0 plays menu sounds as 2D, at the same level wherever the player
        // stands.
        _audioSource.spatialBlend = 0f;
        _combat = GetComponent<PlayerCombat>();
        
        // Without a profile this starts from the current screen size and 144 Hz.
        InitResolutionsAndHz();
    }

    /// <summary>
    /// Only the owner fetches sounds, because only the owner ever draws or uses this menu.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        // Remote copies of this player keep null clips.
        if (!IsOwner) return;
        
        // Find global references dynamically from the synced lobby manager
        NetworkMenu networkMenu = Object.FindFirstObjectByType<NetworkMenu>();
        // If no NetworkMenu is found the clips stay null and the menu runs silently.
        if (networkMenu != null)
        {
            _menuHoverSound = networkMenu.menuHoverSound;
            _menuClickSound = networkMenu.menuClickSound;
        }
    }

    /// <summary>
    /// Turns a saved or current screen size and refresh rate into list indices. Sizes not in the
    /// list fall back to 1920x1080; for example a saved 2560x1440 gives index 3, while 1366x768
    /// gives index 2.
    /// </summary>
    private void InitResolutionsAndHz()
    {
        // Initialize resolution index based on saved profile or current screen
        int currentW = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionWidth : Screen.width;
        // Without a profile the live screen size is matched instead, so a 1280x720 window picks
        // index 0.
        int currentH = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionHeight : Screen.height;
        
        // Reset first so an unmatched size never keeps an index from an earlier call.
        _selectedResIndex = 2; // Default 1920x1080
        for (int i = 0; i < _commonResolutions.Length; i++)
        {
            if (_commonResolutions[i].x == currentW && _commonResolutions[i].y == currentH)
            {
                _selectedResIndex = i;
                break;
            }
        }
        
        // A saved 165 gives index 4 and a saved -1 gives index 6; a rate not in the list, such as
        // 100, falls back to 144.
        int currentHz = EconomyManager.Profile != null ? EconomyManager.Profile.targetRefreshRate : 144;
        _selectedHzIndex = 3; // Default 144Hz
        for (int i = 0; i < _availableRefreshRates.Length; i++)
        {
            if (_availableRefreshRates[i] == currentHz)
            {
                _selectedHzIndex = i;
                break;
            }
        }

        // The saved display index is clamped to the displays now attached; a saved 3 with two
        // displays becomes 1. Mathf.Max keeps the upper bound at 0 or more when only one display,
        // or none, is reported.
        _selectedDisplayIndex = EconomyManager.Profile != null ? Mathf.Clamp(EconomyManager.Profile.selectedDisplayIndex, 0, Mathf.Max(0, NetworkMenu.GetDisplayCount() - 1)) : 0;
    }

    /// <summary>
    /// The menu is laid out for this virtual height and scaled to the real screen height in OnGUI.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;

    /// <summary>
    /// Handles Escape and tab hand-off once per frame for the owning player. Every return before
    /// the last lines also skips the open-edge sync and the tab copy, so those resume only when the
    /// player is alive and the match is still running.
    /// </summary>
    private void Update()
    {
        // 1. Strict Lobby Pause Enforcement
        // Input and pause operation is strictly prevented during pre-match lobby / deployment phase.
        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive) return;

        // HP at or below zero counts as dead; with no PlayerCombat on this object the player is
        // never treated as dead here.
        bool localPlayerIsDead = (_combat != null && _combat.currentHP.Value <= 0f);
        // When the match is lost, Escape stops opening this menu so the result screens stay in
        // front.
        bool isMatchLost = PlayerCombat.IsMatchLost.Value;

        // Esc pressing does not open standard ESC settings menu if match results / game over screens are triggered (Game Over or Extraction)
        if (localPlayerIsDead || isMatchLost)
        {
            // The menu state is left as it was; it is neither opened nor closed here.
            return;
        }

        // 2. Standard ESC Key Toggling
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // TryApplyBinding also treats an Escape key event as a cancel, so either path ends
            // listening without going back a tab in the same press.
            if (NetworkMenu.IsEscMenuOpen)
            {
                // Go back or close if already open. While a control row is listening, Escape only
                // cancels listening.
                if (_rebindingAction != PlayerInputBindings.CombatAction.None)
                    _rebindingAction = PlayerInputBindings.CombatAction.None;
                else if (_currentTab != MenuTab.Main)
                    _nextTab = MenuTab.Main;
                else
                    NetworkMenu.IsEscMenuOpen = false;
            }
            else
            {
                // When closed, Escape first shuts any open inventory, shop or mod window; all
                // three are cleared together and the pause menu opens only on a later press.
                if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen)
                {
                    TacticalInventoryUI.IsLocalOpen = false;
                    TacticalShopUI.IsLocalOpen = false;
                    TacticalModUI.IsLocalOpen = false;
                }
                else
                {
                    // Opening here is picked up a few lines below, on this same frame, by the
                    // open-edge check.
                    NetworkMenu.IsEscMenuOpen = true;
                }
            }
        }

        // Sync local sliders when menu is freshly opened
        if (NetworkMenu.IsEscMenuOpen && !_wasOpenedLastFrame)
        {
            // On the frame the menu opens, locals are reloaded from the profile and the Main tab
            // is shown, so edits left unapplied last time are dropped.
            SyncLocalVarsWithProfile();
            _currentTab = MenuTab.Main;
            _nextTab = MenuTab.Main;
        }
        // Stored after the check so the sync runs once per opening, not every frame.
        _wasOpenedLastFrame = NetworkMenu.IsEscMenuOpen;

        // Copied in Update, which runs before the frame's OnGUI events, so a button press seen in
        // one frame changes the drawn tab only on the next.
        _currentTab = _nextTab;
    }

    /// <summary>
    /// Copies the saved profile into the menu's local fields. With no profile the locals keep their
    /// current values, but the retro flag and the resolution, rate and display indices are still
    /// refreshed.
    /// </summary>
    public void SyncLocalVarsWithProfile()
    {
        PlayerProfileData p = EconomyManager.Profile;
        if (p != null)
        {
            _myVol = p.myMoveVol;
            _teamVol = p.teamMoveVol;
            _enemyMoveVol = p.enemyMoveVol;
            _myHitVol = p.myHitVol;
            _teamHitVol = p.teamHitVol;
            _enemyHitVol = p.enemyHitVol;
            _myWpnVol = p.myWpnVol;
            _teamWpnVol = p.teamWpnVol;
            _enemyWpnVol = p.enemyWpnVol;
            _uiVol = p.uiVol;
            _uiHoverVol = p.uiHoverVol;
            _worldEnvVol = p.worldEnvVol;
            _lootImpactVol = p.lootImpactVol;
            _bulletFlybyVol = p.bulletFlybyVol;
            _shellCasingVol = p.shellCasingVol;
            _surfaceImpactVol = p.surfaceImpactVol;
            _explosionVol = p.explosionVol;
            _concussionVol = p.concussionVol;
            _renderScale = p.renderScale;
            _useFSR = p.useFSR;
            // A stored FOV below 50, such as 0, becomes 75; 90 stays 90.
            _fieldOfView = p.fieldOfView >= 50f ? p.fieldOfView : 75f;
            _mouseSens = p.mouseSens;
            // Each optic uses its own saved value when above 0.05, else the single
            // adsMouseSensMultiplier when above 0.05, else 1.0. For example adsSens1x 0 with
            // multiplier 1.4 gives 1.4; both 0 gives 1.0.
            _adsSens1x = p.adsSens1x > 0.05f ? p.adsSens1x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _adsSens1_2x = p.adsSens1_2x > 0.05f ? p.adsSens1_2x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _adsSens4x = p.adsSens4x > 0.05f ? p.adsSens4x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _adsSens8x = p.adsSens8x > 0.05f ? p.adsSens8x : (p.adsMouseSensMultiplier > 0.05f ? p.adsMouseSensMultiplier : 1.0f);
            _windowMode = p.windowMode;
            _vsyncCount = p.vsyncCount;
        }
        // Stored as an int where 1 means on; a missing key defaults to on.
        _enableRetroVisuals = PlayerPrefs.GetInt("RetroVisualsEnabled", 1) == 1;
        // Rederives the list indices from the profile so the display tab starts from the saved
        // resolution, rate and monitor.
        InitResolutionsAndHz();
    }

    /// <summary>
    /// Clamps and applies a field of view at once: the value goes into the profile without saving
    /// and is sent to a PlayerController. For example 120 becomes 115 and 40 becomes 50.
    /// </summary>
    public void SetFieldOfView(float fov)
    {
        _fieldOfView = Mathf.Clamp(fov, 50f, 115f);
        if (EconomyManager.Profile != null)
        {
            // The profile is updated but not saved here; it is saved later by an apply method or
            // any other SaveProfile call.
            EconomyManager.Profile.fieldOfView = _fieldOfView;
        }

        // Prefers the controller on this player object and only then searches the scene for the
        // first one.
        PlayerController controller = GetComponent<PlayerController>();
        if (controller == null)
            controller = Object.FindFirstObjectByType<PlayerController>();

        if (controller != null)
        {
            controller.SetBaseFOV(_fieldOfView);
        }
    }

    /// <summary>
    /// Steps of 5 by default; from 112, IncreaseFOV gives 117 clamped to 115, and from 52,
    /// DecreaseFOV gives 47 clamped to 50.
    /// </summary>
    public void IncreaseFOV(float delta = 5f) => SetFieldOfView(_fieldOfView + delta);
    public void DecreaseFOV(float delta = 5f) => SetFieldOfView(_fieldOfView - delta);

    /// <summary>
    /// Clamps each value to 0 to 1 and stores it only in the local fields; nothing is applied or
    /// saved until ApplyAndSaveAudioSettings. For example 1.3 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public void SetMasterVolumes(float ui, float world, float loot)
    {
        _uiVol = Mathf.Clamp01(ui);
        _worldEnvVol = Mathf.Clamp01(world);
        _lootImpactVol = Mathf.Clamp01(loot);
    }

    /// <summary>
    /// Same clamping as the master setter, for the three movement channels.
    /// </summary>
    public void SetMovementVolumes(float local, float team, float enemy)
    {
        _myVol = Mathf.Clamp01(local);
        _teamVol = Mathf.Clamp01(team);
        _enemyMoveVol = Mathf.Clamp01(enemy);
    }

    /// <summary>
    /// Same clamping, for the three hit-confirm channels.
    /// </summary>
    public void SetCombatVolumes(float local, float team, float enemy)
    {
        _myHitVol = Mathf.Clamp01(local);
        _teamHitVol = Mathf.Clamp01(team);
        _enemyHitVol = Mathf.Clamp01(enemy);
    }

    /// <summary>
    /// Same clamping, for the three weapon-fire channels.
    /// </summary>
    public void SetWeaponVolumes(float local, float team, float enemy)
    {
        _myWpnVol = Mathf.Clamp01(local);
        _teamWpnVol = Mathf.Clamp01(team);
        _enemyWpnVol = Mathf.Clamp01(enemy);
    }

    /// <summary>
    /// Clamps the five ballistic and ordnance channels; loot impacts are not among them, so the
    /// 100% FULL preset leaves loot volume as it is.
    /// </summary>
    public void SetAdvancedBallisticVolumes(float flyby, float casings, float impacts, float explosions, float concussion)
    {
        _bulletFlybyVol = Mathf.Clamp01(flyby);
        _shellCasingVol = Mathf.Clamp01(casings);
        _surfaceImpactVol = Mathf.Clamp01(impacts);
        _explosionVol = Mathf.Clamp01(explosions);
        _concussionVol = Mathf.Clamp01(concussion);
    }

    /// <summary>
    /// Clamps scale to 0.5 to 1.0 and applies it to the graphics pipeline at once, together with
    /// the rate now selected, for example 0.4 becomes 0.5. The profile keeps its old values until
    /// ApplyAndSaveDisplaySettings.
    /// </summary>
    public void SetRenderScale(float scale, bool fsr)
    {
        _renderScale = Mathf.Clamp(scale, 0.5f, 1.0f);
        _useFSR = fsr;
        // The selected rate index is always within the array, since the arrows clamp it, so this
        // lookup stays in range.
        NetworkMenu.ApplyGraphicsPipelineSettings(_renderScale, _useFSR, _availableRefreshRates[_selectedHzIndex]);
    }

    /// <summary>
    /// Clamps hipfire sensitivity to 0.1 to 5 and writes it and all four current ADS values into
    /// the profile without saving.
    /// </summary>
    public void SetSensitivity(float sens)
    {
        _mouseSens = Mathf.Clamp(sens, 0.1f, 5f);
        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.mouseSens = _mouseSens;
            EconomyManager.Profile.adsSens1x = _adsSens1x;
            EconomyManager.Profile.adsSens1_2x = _adsSens1_2x;
            EconomyManager.Profile.adsSens4x = _adsSens4x;
            EconomyManager.Profile.adsSens8x = _adsSens8x;
            // The 1x ADS value is kept in the single multiplier field as well, matching the
            // fallback read in SyncLocalVarsWithProfile.
            EconomyManager.Profile.adsMouseSensMultiplier = _adsSens1x;
        }
    }

    /// <summary>
    /// Clamps the 1x ADS value to 0.1 to 3 and mirrors it into both of its profile fields, without
    /// saving; the other optics are untouched.
    /// </summary>
    public void SetAdsSensitivity(float adsSens)
    {
        _adsSens1x = Mathf.Clamp(adsSens, 0.1f, 3f);
        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.adsSens1x = _adsSens1x;
            EconomyManager.Profile.adsMouseSensMultiplier = _adsSens1x;
        }
    }

    /// <summary>
    /// Writes all eighteen local volumes into the profile and saves it. With no profile nothing is
    /// written or saved and the edits remain only in the locals.
    /// </summary>
    public void ApplyAndSaveAudioSettings()
    {
        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.myMoveVol = _myVol;
            EconomyManager.Profile.teamMoveVol = _teamVol;
            EconomyManager.Profile.enemyMoveVol = _enemyMoveVol;
            EconomyManager.Profile.myHitVol = _myHitVol;
            EconomyManager.Profile.teamHitVol = _teamHitVol;
            EconomyManager.Profile.enemyHitVol = _enemyHitVol;
            EconomyManager.Profile.myWpnVol = _myWpnVol;
            EconomyManager.Profile.teamWpnVol = _teamWpnVol;
            EconomyManager.Profile.enemyWpnVol = _enemyWpnVol;
            EconomyManager.Profile.uiVol = _uiVol;
            EconomyManager.Profile.uiHoverVol = _uiHoverVol;
            EconomyManager.Profile.worldEnvVol = _worldEnvVol;
            EconomyManager.Profile.lootImpactVol = _lootImpactVol;
            EconomyManager.Profile.bulletFlybyVol = _bulletFlybyVol;
            EconomyManager.Profile.shellCasingVol = _shellCasingVol;
            EconomyManager.Profile.surfaceImpactVol = _surfaceImpactVol;
            EconomyManager.Profile.explosionVol = _explosionVol;
            EconomyManager.Profile.concussionVol = _concussionVol;
            // Set on every audio apply, alongside the volumes.
            EconomyManager.Profile.audioV2Initialized = true;
            // One save after every field is written, so the saved profile never holds half of an
            // audio change.
            EconomyManager.SaveProfile();
        }
    }

    /// <summary>
    /// Writes the display tab's choices into the profile, applies them to the screen, quality
    /// settings, monitor, pipeline and camera, then saves. With no profile none of this happens,
    /// not even the resolution change.
    /// </summary>
    public void ApplyAndSaveDisplaySettings()
    {
        if (EconomyManager.Profile != null)
        {
            // Index is kept within the list by the arrow buttons and InitResolutionsAndHz.
            Vector2Int res = _commonResolutions[_selectedResIndex];
            EconomyManager.Profile.resolutionWidth = res.x;
            EconomyManager.Profile.resolutionHeight = res.y;

            // May be -1 for uncapped; it is stored and passed on unchanged.
            int targetHz = _availableRefreshRates[_selectedHzIndex];
            EconomyManager.Profile.targetRefreshRate = targetHz;

            EconomyManager.Profile.renderScale = _renderScale;
            EconomyManager.Profile.useFSR = _useFSR;

            // Sensitivities are saved here too, since their sliders sit on this tab and only
            // change locals.
            EconomyManager.Profile.fieldOfView = _fieldOfView;
            EconomyManager.Profile.mouseSens = _mouseSens;
            EconomyManager.Profile.adsSens1x = _adsSens1x;
            EconomyManager.Profile.adsSens1_2x = _adsSens1_2x;
            EconomyManager.Profile.adsSens4x = _adsSens4x;
            EconomyManager.Profile.adsSens8x = _adsSens8x;
            EconomyManager.Profile.adsMouseSensMultiplier = _adsSens1x;

            EconomyManager.Profile.windowMode = _windowMode;
            EconomyManager.Profile.vsyncCount = _vsyncCount;

            // Mode 1 gives a borderless full-screen window, 2 a normal window, and 0 or any other
            // value exclusive fullscreen.
            FullScreenMode fsMode = FullScreenMode.ExclusiveFullScreen;
            if (_windowMode == 1) fsMode = FullScreenMode.FullScreenWindow;
            else if (_windowMode == 2) fsMode = FullScreenMode.Windowed;

            // Uses the listed size even when it is larger than the monitor.
            Screen.SetResolution(res.x, res.y, fsMode);
            // Any positive count syncs to the refresh; 0 turns it off.
            QualitySettings.vSyncCount = _vsyncCount;

            EconomyManager.Profile.selectedDisplayIndex = _selectedDisplayIndex;
            // The monitor index is stored in the profile first and then handed to NetworkMenu to
            // apply.
            NetworkMenu.ApplyDisplayMonitor(_selectedDisplayIndex);
            // Uses the clamped scale and FSR choice from the tab, including slider edits that were
            // not yet applied.
            NetworkMenu.ApplyGraphicsPipelineSettings(_renderScale, _useFSR, targetHz);

            // Same lookup as SetFieldOfView: this object first, then any controller in the scene.
            PlayerController controller = GetComponent<PlayerController>();
            if (controller == null)
                controller = Object.FindFirstObjectByType<PlayerController>();

            if (controller != null)
            {
                controller.SetBaseFOV(_fieldOfView);
            }

            // Saved last, after every setting has been applied.
            EconomyManager.SaveProfile();
        }
    }

    /// <summary>
    /// Draws a filled rectangle and, unless the border colour is clear or the width is 0, four
    /// border strips inside its edges. For a 100x40 rect with width 2, the strips are 100x2 at the
    /// top and bottom and 2x40 at each side. GUI.color is restored afterwards.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color oldCol = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // With a clear fill and a 1-pixel-high rect, only these strips show, which is how the
        // header divider draws a single line.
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
    /// Draws a layout button and adds hover and click sounds. Ids must differ between buttons,
    /// since moving from one id to another is what counts as a new hover.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        // The button's rect is only valid once layout has run, so hover is tested during Repaint.
        if (Event.current.type == EventType.Repaint)
        {
            Rect r = GUILayoutUtility.GetLastRect();
            bool isHovering = r.Contains(Event.current.mousePosition);
            
            // A sound plays only when the pointer enters a button whose id differs from the last
            // one hovered, and at most once every 0.08 s of unscaled time, so sweeping across a
            // column does not stack sounds.
            if (isHovering && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_menuHoverSound != null && Time.unscaledTime - _lastMenuHoverSoundTime >= 0.08f)
                {
                    _lastMenuHoverSoundTime = Time.unscaledTime;
                    // A small random pitch of 0.97 to 1.03 keeps repeated sounds from sounding
                    // identical.
                    _audioSource.pitch = Random.Range(0.97f, 1.03f);
                    _audioSource.PlayOneShot(_menuHoverSound, Mathf.Clamp01(_uiHoverVol));
                }
            }
            else if (!isHovering && _hoveredBtnId == id)
            {
                // Clearing the id on exit lets the same button sound again when re-entered.
                _hoveredBtnId = "";
            }
        }
        if (clicked && _menuClickSound != null)
        {
            _audioSource.pitch = Random.Range(0.97f, 1.03f);
            // The click uses the UI volume as stored; the audio sliders keep it between 0 and 1.
            _audioSource.PlayOneShot(_menuClickSound, _uiVol);
        }
        return clicked;
    }

    /// <summary>
    /// Draws the menu only for the owner while the match is active and the menu is open. Styles are
    /// built here because GUI.skin can only be read inside OnGUI.
    /// </summary>
    private void OnGUI()
    {
        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive || !NetworkMenu.IsEscMenuOpen)
        {
            return;
        }

        InitStyles();

        // Everything below is drawn in virtual units and the previous matrix is put back at the
        // end.
        Matrix4x4 oldMatrix = GUI.matrix;
        // Uniform scale from the real height: 1440 pixels gives 1.333 and 720 gives 0.667.
        float scale = (float)Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        // Virtual width follows the aspect ratio: a 2560x1440 screen gives 1920 units, while
        // 3440x1440 gives 2580.
        float sw = Screen.width / scale;
        // The virtual height is always 1080, whatever the real resolution.
        float sh = REFERENCE_HEIGHT;

        // 1. Full screen overlay background (dense dim tint)
        GUI.Box(new Rect(0f, 0f, sw, sh), "", _modalOverlayStyle);

        // 2. Standardized bordered main terminal panel
        float cardW = Mathf.Min(1220f, sw - 60f);
        // The card is at most 1220x840 units with 30 units of room on each side, centred; on a
        // 1920-unit-wide screen it starts at x 350 and y 120.
        float cardH = Mathf.Min(840f, sh - 60f);
        float cardX = (sw - cardW) * 0.5f;
        float cardY = (sh - cardH) * 0.5f;
        Rect panelRect = new Rect(cardX, cardY, cardW, cardH);

        // Drawn with GUI directly, not layout, so the layout area below sits on top of it.
        DrawBorderedBox(panelRect, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);

        float horizMargin = 20f;
        // With a 1220-wide card this leaves 1180 units for the content.
        float innerW = panelRect.width - horizMargin * 2f;
        // Layout coordinates inside this area start at its top-left corner, 20 units in and 16
        // down from the card.
        GUILayout.BeginArea(new Rect(panelRect.x + horizMargin, panelRect.y + 16f, innerW, panelRect.height - 30f));
        
        // Header Bar with status counters
        GUILayout.BeginHorizontal();
        // Without a profile the header shows level 1 with 0 XP and no prestige.
        int playerLevel = EconomyManager.Profile != null ? EconomyManager.Profile.currentLevel : 1;
        int playerXP = EconomyManager.Profile != null ? EconomyManager.Profile.currentXP : 0;
        int playerPrestige = EconomyManager.Profile != null ? EconomyManager.Profile.prestige : 0;
        // Adds a prefix such as "P.2 " only when prestige is above zero.
        string prestigeStr = playerPrestige > 0 ? $"P.{playerPrestige} " : "";
        // XP is shown against a fixed 1500.
        string xpDetailsStr = $"{playerXP} / {1500} XP";

        GUILayout.BeginVertical();
        GUILayout.Label("TACTICAL COMMAND // FIELD TERMINAL OS", _titleStyle);
        // The colour tag renders because the dim label style has rich text enabled.
        GUILayout.Label($"OPERATIVE: <color=#FFFFFF>{NetworkMenu.Callsign}</color>   |   RANK {prestigeStr}LV.{playerLevel} [{xpDetailsStr}]", _dimLabelStyle);
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();
        // The right-hand heading names the drawn tab; Main keeps the default text.
        string headerTxt = "OPERATIONAL OVERRIDE";
        if (_currentTab == MenuTab.Audio) headerTxt = "AUDIO TELEMETRY";
        else if (_currentTab == MenuTab.DisplayInput) headerTxt = "DISPLAY, OPTICS (FOV) & GRAPHICS";
        else if (_currentTab == MenuTab.Controls) headerTxt = "TACTICAL CONTROLS";
        GUILayout.Label(headerTxt, _brightHeaderStyle, GUILayout.Height(30f));
        GUILayout.EndHorizontal();

        GUILayout.Space(8f);
        // Horizontal HUD divider line
        Rect titleDivider = GUILayoutUtility.GetRect(innerW, 1f);
        DrawBorderedBox(titleDivider, new Color(0.24f, 0.35f, 0.26f, 0.6f), Color.clear, 1f);
        GUILayout.Space(10f);

        // Settings tabs get a nested area 58 units below the top of the content area, with the
        // panel height less 95 as their height.
        if (_currentTab != MenuTab.Main)
        {
            float pw = innerW;
            // With an 840-high card this gives 745 units, which the tab drawers split into a
            // scroll view and a button row.
            float ph = panelRect.height - 95f;
            GUILayout.BeginArea(new Rect(0, 58f, pw, ph));
            
            if (_currentTab == MenuTab.Audio)
            {
                DrawSettingsMenu(pw, ph);
            }
            else if (_currentTab == MenuTab.DisplayInput)
            {
                DrawDisplayInputMenu(pw, ph);
            }
            else if (_currentTab == MenuTab.Controls)
            {
                DrawControlsMenu(pw, ph);
            }
            GUILayout.EndArea();
        }
        else
        {
            // The Main screen opens its own area, so it gets the same height but a different top
            // offset.
            DrawEscMenu(innerW, panelRect.height - 95f);
        }

        GUILayout.EndArea();

        // Restored so other GUI drawn later in the frame is not scaled.
        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Centres a column of pause buttons, at most 720 units wide and 80 narrower than the area,
    /// between flexible spaces. Button presses only request a tab through _nextTab or close the
    /// menu.
    /// </summary>
    private void DrawEscMenu(float sw, float sh)
    {
        GUILayout.BeginArea(new Rect(0, 36f, sw, sh));
        GUILayout.FlexibleSpace();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        
        float buttonWidth = Mathf.Min(720f, sw - 80f);
        GUILayout.BeginVertical(GUILayout.Width(buttonWidth));
        
        // Styles are copied from the shared ones on every draw so font size changes here do not
        // alter them.
        GUIStyle subLabelActive = new GUIStyle(_subTitleStyle);
        subLabelActive.fontSize = 17;
        subLabelActive.alignment = TextAnchor.MiddleCenter;
        GUILayout.Label("SYSTEM PAUSED // STANDBY PROTOCOL ENGAGED", subLabelActive);
        GUILayout.Space(26f);

        GUIStyle resumeBtnActive = new GUIStyle(_btnPrimary);
        resumeBtnActive.fontSize = 17;
        GUIStyle secondaryBtnActive = new GUIStyle(_btnSecondary);
        secondaryBtnActive.fontSize = 15;
        GUIStyle disconnectBtnActive = new GUIStyle(_disconnectButton);
        disconnectBtnActive.fontSize = 15;

        if (DrawLayoutBtn("RESUME", resumeBtnActive, "esc_1", GUILayout.Height(62f)))
        {
            // Closing resets nothing else; the open-edge check in Update resyncs and shows Main
            // the next time the menu opens.
            NetworkMenu.IsEscMenuOpen = false;
        }

        GUILayout.Space(14f);

        // Entering the controls tab does not sync locals, since it edits key bindings directly.
        if (DrawLayoutBtn("OPERATOR MANUAL & CONTROLS MATRIX", secondaryBtnActive, "esc_controls", GUILayout.Height(52f)))
        {
            _nextTab = MenuTab.Controls;
        }

        GUILayout.Space(14f);

        if (DrawLayoutBtn("AUDIO TELEMETRY CONFIGURATION", secondaryBtnActive, "esc_audio", GUILayout.Height(52f)))
        {
            // Resyncing before the switch drops unapplied audio edits from an earlier visit.
            SyncLocalVarsWithProfile();
            _nextTab = MenuTab.Audio;
        }

        GUILayout.Space(14f);

        if (DrawLayoutBtn("DISPLAY, OPTICS (FOV) & GRAPHICS PIPELINE", secondaryBtnActive, "esc_display", GUILayout.Height(52f)))
        {
            // Same resync for the display tab, which also rederives the resolution, rate and
            // monitor indices.
            SyncLocalVarsWithProfile();
            _nextTab = MenuTab.DisplayInput;
        }

        GUILayout.Space(24f);

        if (DrawLayoutBtn("DISCONNECT FROM HIGHWAY", disconnectBtnActive, "esc_4", GUILayout.Height(54f)))
        {
            // The menu is closed before disconnecting so it is not drawn during the sequence.
            NetworkMenu.IsEscMenuOpen = false;
            // The runner goes on a new GameObject of its own, not on this player object.
            GameObject runnerObj = new GameObject("DisconnectRunner");
            runnerObj.AddComponent<DisconnectSequenceRunner>().Begin();
        }
        
        GUILayout.EndVertical();
        
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        
        GUILayout.FlexibleSpace();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws the display, optics and input tab: a scrolling column of cards above a fixed BACK and
    /// APPLY row. Most controls only change locals until APPLY, but FOV, render-scale presets, the
    /// FPS toggle and crosshair options take effect at once.
    /// </summary>
    private void DrawDisplayInputMenu(float sw, float sh)
    {
        GUILayout.BeginVertical(GUILayout.Height(sh));

        // The custom slider styles are used only once built with a background texture; otherwise
        // the default skin's slider is used.
        GUIStyle currentTrackStyle = (_sliderTrackStyle != null && _sliderTrackStyle.normal.background != null) ? _sliderTrackStyle : GUI.skin.horizontalSlider;
        GUIStyle currentThumbStyle = (_sliderThumbStyle != null && _sliderThumbStyle.normal.background != null) ? _sliderThumbStyle : GUI.skin.horizontalSliderThumb;

        // The scroll view takes all but 60 units, which holds the bottom button row.
        float bottomH = sh - 60f;
        _settingsScrollPos.x = 0f;
        // Both scroll bars are hidden-by-default; only the vertical one is given a style, and x
        // was zeroed above.
        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Width(sw), GUILayout.Height(bottomH));
        
        // 36 units are left for the vertical scrollbar. With sw 1180 this gives 1144, and two
        // columns of (1144 - 30) / 2 = 557 with room for flexible space between them.
        float totalInnerW = sw - 36f;
        float colWidth = (totalInnerW - 30f) * 0.5f;

        GUILayout.BeginVertical(GUILayout.Width(totalInnerW));

        // CARD 1: FOV & OPTICS
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label("TACTICAL FIELD OF VIEW (FOV)", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        GUIStyle fovValStyle = new GUIStyle(_brightHeaderStyle);
        fovValStyle.alignment = TextAnchor.MiddleRight;
        GUILayout.Label($"<color=#F5C839>{Mathf.RoundToInt(_fieldOfView)}°</color>", fovValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(6f);

        GUILayout.BeginVertical(_sliderBoxStyle);
        // Remembered so a change can be told apart from an idle slider.
        float curFovSlider = _fieldOfView;
        _fieldOfView = GUILayout.HorizontalSlider(_fieldOfView, 50f, 115f, currentTrackStyle, currentThumbStyle, GUILayout.ExpandWidth(true));
        // A move of more than 0.01 degrees applies at once through SetFieldOfView, so the camera
        // follows while dragging and the profile holds the new FOV without being saved.
        if (Mathf.Abs(_fieldOfView - curFovSlider) > 0.01f)
        {
            SetFieldOfView(_fieldOfView);
        }
        GUILayout.EndVertical();

        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // A preset is highlighted when the current FOV is approximately its value; pressing one
        // applies it at once like the slider.
        if (DrawLayoutBtn("60° TACTICAL", Mathf.Approximately(_fieldOfView, 60f) ? _tabActiveStyle : _compactBtnStyle, "fov_60", GUILayout.Height(30f))) SetFieldOfView(60f);
        GUILayout.Space(6f);
        if (DrawLayoutBtn("75° STANDARD", Mathf.Approximately(_fieldOfView, 75f) ? _tabActiveStyle : _compactBtnStyle, "fov_75", GUILayout.Height(30f))) SetFieldOfView(75f);
        GUILayout.Space(6f);
        if (DrawLayoutBtn("90° ASSAULT", Mathf.Approximately(_fieldOfView, 90f) ? _tabActiveStyle : _compactBtnStyle, "fov_90", GUILayout.Height(30f))) SetFieldOfView(90f);
        GUILayout.Space(6f);
        if (DrawLayoutBtn("105° ULTRA WIDE", Mathf.Approximately(_fieldOfView, 105f) ? _tabActiveStyle : _compactBtnStyle, "fov_105", GUILayout.Height(30f))) SetFieldOfView(105f);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // CARD: CROSSHAIR RETICLE CUSTOMIZATION
        DrawCrosshairCustomizationCard(totalInnerW, _settingsBoxStyle, _settingsLabelStyle, currentTrackStyle, currentThumbStyle);

        // CARD 2: DISPLAY MODE (FULLSCREEN / BORDERLESS / WINDOWED)
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label("DISPLAY PRESENTATION MODE", _settingsLabelStyle);
        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        // Window mode buttons change only the local choice; nothing changes on screen until APPLY
        // SETTINGS.
        if (DrawLayoutBtn("EXCLUSIVE FULLSCREEN", _windowMode == 0 ? _tabActiveStyle : _btnSecondary, "win_mode_0", GUILayout.Height(32f))) _windowMode = 0;
        GUILayout.Space(8f);
        if (DrawLayoutBtn("BORDERLESS WINDOW", _windowMode == 1 ? _tabActiveStyle : _btnSecondary, "win_mode_1", GUILayout.Height(32f))) _windowMode = 1;
        GUILayout.Space(8f);
        if (DrawLayoutBtn("WINDOWED", _windowMode == 2 ? _tabActiveStyle : _btnSecondary, "win_mode_2", GUILayout.Height(32f))) _windowMode = 2;
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // CARD: DISPLAY MONITOR SELECTION CYCLIC DROPDOWN
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label("ACTIVE MONITOR / DISPLAY", _settingsLabelStyle);
        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_disp_prev", GUILayout.Width(36f), GUILayout.Height(32f)))
        {
            // The arrows stop at the ends and do not wrap around.
            _selectedDisplayIndex = Mathf.Max(0, _selectedDisplayIndex - 1);
        }
        // NetworkMenu supplies the name shown for the selected index.
        GUILayout.Label(NetworkMenu.GetDisplayName(_selectedDisplayIndex), _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
        if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_disp_next", GUILayout.Width(36f), GUILayout.Height(32f)))
        {
            // Upper limit is the display count minus one at the time of the press.
            _selectedDisplayIndex = Mathf.Min(NetworkMenu.GetDisplayCount() - 1, _selectedDisplayIndex + 1);
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // CARD 3: SCREEN RESOLUTION & REFRESH RATE
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        GUILayout.Label("SCREEN RESOLUTION", _settingsLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        // Steps through the resolution list, stopping at 1280x720 and 3840x2160.
        if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_res_prev", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedResIndex = Mathf.Max(0, _selectedResIndex - 1);
        Vector2Int r = _commonResolutions[_selectedResIndex];
        GUILayout.Label($"{r.x} x {r.y}", _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
        if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_res_next", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedResIndex = Mathf.Min(_commonResolutions.Length - 1, _selectedResIndex + 1);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        GUILayout.Label("TARGET REFRESH RATE", _settingsLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_hz_prev", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedHzIndex = Mathf.Max(0, _selectedHzIndex - 1);
        // Indices stay within 0 to 6, so this lookup is always in range.
        int hzVal = _availableRefreshRates[_selectedHzIndex];
        // -1 is the only rate not above zero, and it is shown as UNCAPPED.
        GUILayout.Label(hzVal > 0 ? $"{hzVal} HZ" : "UNCAPPED", _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
        if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_hz_next", GUILayout.Width(36f), GUILayout.Height(32f))) _selectedHzIndex = Mathf.Min(_availableRefreshRates.Length - 1, _selectedHzIndex + 1);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // CARD 4: DYNAMIC RENDER SCALE / FSR 1.0
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label("RENDER SCALE & AMD FSR 1.0", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        GUIStyle renderValStyle = new GUIStyle(_brightHeaderStyle);
        renderValStyle.alignment = TextAnchor.MiddleRight;
        GUILayout.Label($"<color=#F5C839>{Mathf.RoundToInt(_renderScale * 100f)}%</color>", renderValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        GUILayout.BeginVertical(_sliderBoxStyle);
        float prevRender = _renderScale;
        // The slider changes only the locals; the pipeline is updated only by a preset button or
        // APPLY SETTINGS.
        _renderScale = GUILayout.HorizontalSlider(_renderScale, 0.5f, 1.0f, currentTrackStyle, currentThumbStyle);
        if (Mathf.Abs(_renderScale - prevRender) > 0.001f)
        {
            // Dragging turns FSR on below 99% and off above it: 0.85 gives on, and 1.0 gives off,
            // replacing any manual toggle.
            _useFSR = (_renderScale < 0.99f);
        }
        GUILayout.EndVertical();
        GUILayout.Space(6f);
        
        GUILayout.BeginHorizontal();
        // Presets go through SetRenderScale, which applies the scale and FSR choice at once; 100%
        // turns FSR off and the others turn it on.
        if (DrawLayoutBtn("100% NATIVE", Mathf.Approximately(_renderScale, 1.0f) ? _tabActiveStyle : _compactBtnStyle, "scale_native", GUILayout.Height(28f))) SetRenderScale(1.0f, false);
        GUILayout.Space(4f);
        if (DrawLayoutBtn("ULTRA (77%)", Mathf.Approximately(_renderScale, 0.77f) ? _tabActiveStyle : _compactBtnStyle, "scale_ultra", GUILayout.Height(28f))) SetRenderScale(0.77f, true);
        GUILayout.Space(4f);
        if (DrawLayoutBtn("BALANCED (67%)", Mathf.Approximately(_renderScale, 0.67f) ? _tabActiveStyle : _compactBtnStyle, "scale_balanced", GUILayout.Height(28f))) SetRenderScale(0.67f, true);
        GUILayout.Space(4f);
        if (DrawLayoutBtn("PERF (50%)", Mathf.Approximately(_renderScale, 0.5f) ? _tabActiveStyle : _compactBtnStyle, "scale_perf", GUILayout.Height(28f))) SetRenderScale(0.5f, true);
        GUILayout.Space(8f);
        
        string fsrLabel = _useFSR ? "FSR: <color=#5CD65C>[ON]</color>" : "FSR: <color=#888888>[OFF]</color>";
        // The manual toggle flips only the local choice; a later slider move overrides it.
        if (DrawLayoutBtn(fsrLabel, _btnSecondary, "scale_fsr", GUILayout.Width(110f), GUILayout.Height(28f))) _useFSR = !_useFSR;
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // CARD 5: VSYNC, FPS COUNTER & MOUSE SENSITIVITY
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        bool vsyncOn = _vsyncCount > 0;
        GUILayout.Label("VERTICAL SYNC", _settingsLabelStyle);
        GUILayout.Space(4f);
        // Any positive stored count shows as enabled, and pressing writes 0 or 1.
        if (DrawLayoutBtn(vsyncOn ? "VSYNC: ENABLED" : "VSYNC: DISABLED", vsyncOn ? _tabActiveStyle : _btnSecondary, "vsync_toggle", GUILayout.Height(30f))) _vsyncCount = vsyncOn ? 0 : 1;
        GUILayout.EndVertical();
        
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        // Read straight from the profile each draw; with no profile it shows disabled and pressing
        // does nothing.
        bool fpsOn = EconomyManager.Profile != null && EconomyManager.Profile.showFPS;
        GUILayout.Label("FPS COUNTER DISPLAY", _settingsLabelStyle);
        GUILayout.Space(4f);
        if (DrawLayoutBtn(fpsOn ? "FPS COUNTER: [ENABLED]" : "FPS COUNTER: [DISABLED]", fpsOn ? _tabActiveStyle : _btnSecondary, "fps_toggle", GUILayout.Height(30f))) 
        {
            if (EconomyManager.Profile != null) 
            {
                // This toggle writes and saves the profile at once, independent of APPLY SETTINGS.
                EconomyManager.Profile.showFPS = !EconomyManager.Profile.showFPS;
                EconomyManager.SaveProfile();
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.Space(6f);
        GUILayout.BeginVertical(_sliderBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label("MOUSE SENSITIVITY", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        // Also reused for the four ADS value labels below.
        GUIStyle sensValStyle = new GUIStyle(_brightHeaderStyle);
        sensValStyle.alignment = TextAnchor.MiddleRight;
        GUILayout.Label($"<color=#F5C839>{_mouseSens:F2}</color>", sensValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        // Changes only the local value; it reaches the profile on APPLY SETTINGS.
        _mouseSens = GUILayout.HorizontalSlider(_mouseSens, 0.1f, 5f, currentTrackStyle, currentThumbStyle);
        GUILayout.EndVertical();

        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // CARD 6: TACTICAL ADS SENSITIVITY MATRIX
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label("// TACTICAL ADS SENSITIVITY MATRIX (PER OPTIC MAGNIFICATION)", _settingsLabelStyle);
        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        GUILayout.BeginHorizontal();
        GUILayout.Label("ADS 1.0x (IRON SIGHTS)", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label($"<color=#F5C839>{_adsSens1x:F2}x</color>", sensValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        // Each optic's slider runs 0.1 to 3 and changes only its local value until APPLY.
        _adsSens1x = GUILayout.HorizontalSlider(_adsSens1x, 0.1f, 3f, currentTrackStyle, currentThumbStyle);
        GUILayout.EndVertical();
        
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        GUILayout.BeginHorizontal();
        GUILayout.Label("ADS 1.2x (REFLEX / HOLO)", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label($"<color=#F5C839>{_adsSens1_2x:F2}x</color>", sensValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        _adsSens1_2x = GUILayout.HorizontalSlider(_adsSens1_2x, 0.1f, 3f, currentTrackStyle, currentThumbStyle);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        GUILayout.Space(6f);

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        GUILayout.BeginHorizontal();
        GUILayout.Label("ADS 4.0x (ACOG / LPVO)", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label($"<color=#F5C839>{_adsSens4x:F2}x</color>", sensValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        _adsSens4x = GUILayout.HorizontalSlider(_adsSens4x, 0.1f, 3f, currentTrackStyle, currentThumbStyle);
        GUILayout.EndVertical();
        
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(colWidth));
        GUILayout.BeginHorizontal();
        GUILayout.Label("ADS 8.0x (SNIPER SCOPES)", _settingsLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label($"<color=#F5C839>{_adsSens8x:F2}x</color>", sensValStyle, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        GUILayout.Space(4f);
        _adsSens8x = GUILayout.HorizontalSlider(_adsSens8x, 0.1f, 3f, currentTrackStyle, currentThumbStyle);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        // Closes the card column opened at the full inner width.
        GUILayout.EndVertical(); // End totalInnerW

        GUILayout.EndScrollView();
        GUILayout.Space(8f);

        GUILayout.BeginHorizontal();
        // BACK leaves unapplied locals as they are; they are replaced the next time a settings tab
        // is entered from the pause buttons. FOV changes already sent to the camera stay.
        if (DrawLayoutBtn("BACK", _btnSecondary, "btn_cancelDisplay", GUILayout.Width(140f), GUILayout.Height(44f)))
        {
            _nextTab = MenuTab.Main;
        }
        
        GUILayout.FlexibleSpace();
        
        if (DrawLayoutBtn("APPLY SETTINGS", _btnPrimary, "btn_applyDisplay", GUILayout.Width(280f), GUILayout.Height(44f)))
        {
            // Applies and saves the display settings, then saves the crosshair settings, before
            // going back.
            ApplyAndSaveDisplaySettings();
            CrosshairSettings.Save();
            _nextTab = MenuTab.Main;
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical(); // End overall vertical layout
    }

    /// <summary>
    /// Draws the crosshair card: colour preset arrows on the left, dot and ring opacity sliders and
    /// a damage-number toggle on the right. Opacity and toggle changes are saved at once.
    /// </summary>
    private void DrawCrosshairCustomizationCard(float cardWidth, GUIStyle boxStyle, GUIStyle labelStyle, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        // Loaded on every draw; since changes below are saved as they happen, each load starts
        // from the latest saved values.
        CrosshairSettings.Load();

        GUILayout.BeginVertical(boxStyle);
        GUILayout.Label("TACTICAL RETICLE / CROSSHAIR MATRIX", labelStyle);
        GUILayout.Space(8f);

        // Two columns with 30 units between them; a 1144-wide card gives 557 each.
        float itemW = (cardWidth - 30f) * 0.5f;

        GUILayout.BeginHorizontal();

        // Column 1: Color preset
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(itemW));
        GUILayout.Label("RETICLE COLOR PRESET", _dimLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("<", _arrowBtnStyle, "btn_crosshair_prev", GUILayout.Width(36f), GUILayout.Height(32f)))
        {
            CrosshairSettings.CyclePrev();
        }

        // The preset name comes from the current colour index, while the swatch uses DotColor's
        // RGB with its alpha left out.
        string currentPresetName = CrosshairSettings.Presets[CrosshairSettings.CurrentColorIndex].name;
        string htmlCol = ColorUtility.ToHtmlStringRGB(CrosshairSettings.DotColor);
        GUILayout.Label("<color=#" + htmlCol + ">■ " + currentPresetName + "</color>", _centeredHeaderStyle, GUILayout.ExpandWidth(true), GUILayout.Height(32f));

        if (DrawLayoutBtn(">", _arrowBtnStyle, "btn_crosshair_next", GUILayout.Width(36f), GUILayout.Height(32f)))
        {
            CrosshairSettings.CycleNext();
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        // Column 2: Dot opacity, ring opacity and damage numbers toggle
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(itemW));
        GUILayout.BeginHorizontal();
        GUILayout.Label("CENTER DOT OPACITY", _dimLabelStyle);
        GUILayout.FlexibleSpace();
        GUIStyle valStyle = new GUIStyle(_brightHeaderStyle);
        valStyle.alignment = TextAnchor.MiddleRight;
        valStyle.fontSize = 14;
        // Alpha is shown as a rounded percent, so 0.456 reads as 46%.
        GUILayout.Label($"{Mathf.RoundToInt(CrosshairSettings.DotColor.a * 100f)}%", valStyle, GUILayout.Width(50f));
        GUILayout.EndHorizontal();
        GUILayout.Space(2f);
        float prevDotAlpha = CrosshairSettings.DotColor.a;
        float newDotAlpha = GUILayout.HorizontalSlider(prevDotAlpha, 0f, 1f, trackStyle, thumbStyle);
        // Saves only when the slider moved by more than half a percent, so an idle slider causes
        // no writes.
        if (Mathf.Abs(newDotAlpha - prevDotAlpha) > 0.005f)
        {
            // Only the alpha changes; the preset's RGB stays as it is.
            CrosshairSettings.DotColor.a = newDotAlpha;
            CrosshairSettings.Save();
        }

        GUILayout.Space(6f);

        GUILayout.BeginHorizontal();
        GUILayout.Label("RING OPACITY", _dimLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.Label($"{Mathf.RoundToInt(CrosshairSettings.RingColor.a * 100f)}%", valStyle, GUILayout.Width(50f));
        GUILayout.EndHorizontal();
        GUILayout.Space(2f);
        float prevRingAlpha = CrosshairSettings.RingColor.a;
        float newRingAlpha = GUILayout.HorizontalSlider(prevRingAlpha, 0f, 1f, trackStyle, thumbStyle);
        // Same threshold and immediate save for the ring's alpha.
        if (Mathf.Abs(newRingAlpha - prevRingAlpha) > 0.005f)
        {
            CrosshairSettings.RingColor.a = newRingAlpha;
            CrosshairSettings.Save();
        }

        GUILayout.Space(8f);
        // The button text shows the current state in colour; one press flips and saves it.
        string dmgToggleTxt = CrosshairSettings.ShowDamageNumbers ? "<color=#5CD65C>ENABLED</color>" : "<color=#FF4444>DISABLED</color>";
        if (DrawLayoutBtn("FLOATING DAMAGE NUMBERS: " + dmgToggleTxt, _compactBtnStyle, "btn_toggle_dmg_nums", GUILayout.Height(30f)))
        {
            CrosshairSettings.ShowDamageNumbers = !CrosshairSettings.ShowDamageNumbers;
            CrosshairSettings.Save();
        }
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();

        GUILayout.EndVertical();

        GUILayout.Space(8f);
    }

    /// <summary>
    /// Handles a key captured while a row is listening. Escape cancels listening; None is ignored
    /// and listening goes on. A key already used by another action starts a 4.5 s conflict warning
    /// and ends listening without binding; any other key is bound at once.
    /// </summary>
    private void TryApplyBinding(KeyCode pressedKey)
    {
        if (pressedKey == KeyCode.Escape)
        {
            _rebindingAction = PlayerInputBindings.CombatAction.None;
            return;
        }

        // Text-character key events carry no key code, so they leave the row listening for a real
        // key.
        if (pressedKey == KeyCode.None) return;

        // A result other than None means another action already holds this key.
        PlayerInputBindings.CombatAction existingAction = PlayerInputBindings.GetActionBoundTo(pressedKey, _rebindingAction);
        if (existingAction != PlayerInputBindings.CombatAction.None)
        {
            // CONFLICT! Key already bound to another action!
            _conflictAction = existingAction;
            // Both actions are stored so both rows can be highlighted.
            _conflictTargetAction = _rebindingAction;
            _conflictKey = pressedKey;
            _conflictTimer = 4.5f; // Show conflict warning for 4.5s
            // Built once here; the banner shows this text until the timer runs out.
            _conflictMessage = $"KEY CONFLICT: '{PlayerInputBindings.FormatKey(pressedKey)}' IS ALREADY ASSIGNED TO '{PlayerInputBindings.GetActionLabel(existingAction)}'!";
            // The rebind is abandoned, so the old binding of the target action stays as it was.
            _rebindingAction = PlayerInputBindings.CombatAction.None; // Exit listening mode
            
            if (_audioSource != null && _menuClickSound != null)
            {
                // A lower pitch than the normal click marks the conflict; this volume is fixed and
                // does not follow the UI volume.
                _audioSource.pitch = 0.65f; // Warning conflict click
                _audioSource.PlayOneShot(_menuClickSound, 0.95f);
            }
        }
        else
        {
            // No conflict, safe to bind!
            PlayerInputBindings.SetBinding(_rebindingAction, pressedKey);
            // Listening ends after a successful bind.
            _rebindingAction = PlayerInputBindings.CombatAction.None;
            // Any banner still showing from an earlier conflict is cleared.
            _conflictTimer = 0f;
        }
    }

    /// <summary>
    /// Draws the controls tab. While a row is listening, key and extra mouse button presses are
    /// captured before any control is drawn. The tab then shows the conflict banner, a header with
    /// a reset button, the scrolling list of bindings and a BACK button.
    /// </summary>
    private void DrawControlsMenu(float sw, float sh)
    {
        // 1. High-fidelity tactical rebinding listener interceptor inside OnGUI context
        if (_rebindingAction != PlayerInputBindings.CombatAction.None)
        {
            // Capturing here, before the rows are drawn, lets Use() stop the same event from also
            // reaching the buttons below.
            Event currentEvent = Event.current;
            if (currentEvent != null)
            {
                if (currentEvent.isKey && currentEvent.type == EventType.KeyDown)
                {
                    // Every keyboard key-down is passed on, including Escape and character events
                    // with no key code.
                    TryApplyBinding(currentEvent.keyCode);
                    currentEvent.Use();
                }
                else if (currentEvent.isMouse && currentEvent.type == EventType.MouseDown)
                {
                    // Left and right clicks are not captured, so they still reach the buttons,
                    // including clicking the listening row to cancel it. Buttons 2 to 6 map to
                    // Mouse2 to Mouse6; a middle click binds Mouse2.
                    if (currentEvent.button == 2)
                    {
                        TryApplyBinding(KeyCode.Mouse2);
                        currentEvent.Use();
                    }
                    else if (currentEvent.button == 3)
                    {
                        TryApplyBinding(KeyCode.Mouse3);
                        currentEvent.Use();
                    }
                    else if (currentEvent.button == 4)
                    {
                        TryApplyBinding(KeyCode.Mouse4);
                        currentEvent.Use();
                    }
                    else if (currentEvent.button == 5)
                    {
                        TryApplyBinding(KeyCode.Mouse5);
                        currentEvent.Use();
                    }
                    else if (currentEvent.button == 6)
                    {
                        TryApplyBinding(KeyCode.Mouse6);
                        currentEvent.Use();
                    }
                }
            }
        }

        // Fixed height keeps the BACK row at the bottom of the area.
        GUILayout.BeginVertical(GUILayout.Height(sh));
        
        // 36 units left for the scrollbar, as on the other tabs.
        float panelWidth = sw - 36f;
        
        // Conflict Warning Banner
        if (_conflictTimer > 0f)
        {
            // Shown while the conflict timer is above zero.
            GUILayout.BeginVertical(_conflictBoxStyle);
            GUILayout.Label("<color=#FF4444><b>⚠ " + _conflictMessage + "</b></color>", _brightHeaderStyle);
            GUILayout.Label("<color=#FFAAAA>PLEASE SELECT A DIFFERENT KEY OR REASSIGN THE CONFLICTING ACTION FIRST.</color>", _dimLabelStyle);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        // Header Row
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label("OPERATOR MANUAL & TACTICAL KEY BINDINGS", _brightHeaderStyle);
        GUILayout.Label("CLICK ON ANY COMBAT KEY TO REBIND. PRESS ESCAPE TO CANCEL. FIXED SYSTEM CONTROLS REMAIN PROTECTED.", _dimLabelStyle);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        // Restores every binding to its default and clears listening and any conflict warning.
        if (DrawLayoutBtn("RESET ALL TO DEFAULT", _btnSecondary, "btn_reset_controls", GUILayout.Width(220f), GUILayout.Height(36f)))
        {
            PlayerInputBindings.ResetToDefaults();
            _rebindingAction = PlayerInputBindings.CombatAction.None;
            _conflictTimer = 0f;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(8f);

        // Main Scroll Viewport taking remaining height
        float scrollH = sh - 110f;
        // x is zeroed to disable horizontal scrolling.
        _controlsScrollPos.x = 0f;
        // 110 units are held back for the header card and BACK row below the list.
        _controlsScrollPos = GUILayout.BeginScrollView(_controlsScrollPos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Width(sw), GUILayout.Height(scrollH));
        
        GUILayout.BeginVertical(GUILayout.Width(panelWidth));

        // MOVEMENT GROUP
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveForward, "TACTICAL MOVE FORWARD");
        // Rebindable rows show the current key for each action; fixed rows are read-only.
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveBackward, "TACTICAL MOVE BACKWARD");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveLeft, "STRAFE LEFT");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.MoveRight, "STRAFE RIGHT");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Sprint, "TACTICAL OMNI-SPRINT (FORWARD, SIDES, BACKWARD)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Crouch, "CROUCH / TACTICAL SLIDE (DURING SPRINT)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Jump, "JUMP / VAULT OVER OBSTACLES (IN RELAXED STANCE)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.LeanLeft, "TACTICAL LEAN LEFT");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.LeanRight, "TACTICAL LEAN RIGHT");

        // FIXED Movement entry
        DrawFixedControlRow("MOUSE", "LOOK / FREE AIM (RELAXED LOW-READY)");

        // COMBAT AIMING GROUP
        DrawFixedControlRow("HOLD RIGHT CLICK", "COMBAT READY STANCE (RAISE WEAPON)");
        // Fixed rows only describe controls; they cannot be clicked or rebound.
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.ADS, "AIM DOWN SIGHTS (ADS PRECISION & OPTICS ZOOM)");
        DrawFixedControlRow("LEFT CLICK", "DISCHARGE FIREARM (REQUIRES READY STANCE [HOLD RMB])");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Reload, "RELOAD SERVICE WEAPON");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.FireMode, "CYCLE FIRE MODE (SEMI / BURST / AUTO)");

        // WEAPON SLOTS & QUICK-USE RIG POUCHES
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Slot1, "EQUIP PRIMARY WEAPON / SORT RUCK (IN INVENTORY)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Slot2, "EQUIP SECONDARY WEAPON / TOGGLE AUTO-LOAD (IN INVENTORY)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Slot3, "EQUIP SIDEARM (PISTOL)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot4, "QUICK USE RIG POUCH [4] (MEDS / RATIONS / STIMS)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot5, "QUICK USE RIG POUCH [5] (MEDS / RATIONS / STIMS)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot6, "QUICK USE RIG POUCH [6] (MEDS / RATIONS / STIMS)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot7, "QUICK USE RIG POUCH [7] (MEDS / RATIONS / STIMS)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.RigSlot8, "QUICK USE RIG POUCH [8] (MEDS / RATIONS / STIMS)");

        // TACTICAL INTERACTION & GAMEPLAY
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Interact, "INTERACT / RESCUE CIVILIAN / SEARCH CORPSE / LOOT CASH");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Tactical, "DEPLOY TACTICAL ORDNANCE (GRENADE / MINE / UTILITY)");
        DrawRebindableControlRow(PlayerInputBindings.CombatAction.Inventory, "OPEN / CLOSE TACTICAL RUCK & INVENTORY WORKBENCH");

        // FIXED Inventory & Menus
        DrawFixedControlRow("RIGHT CLICK (IN RUCK)", "CONTEXT ACTIONS / INTERRUPT PACKING OR TREATMENT");
        // Escape is listed as fixed because Update handles it directly.
        DrawFixedControlRow("ESC", "OPEN / CLOSE IN-GAME PAUSE MENU & RESUME COMBAT");

        GUILayout.EndVertical();
        GUILayout.EndScrollView();

        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("BACK", _btnSecondary, "btn_returnControls", GUILayout.Width(140f), GUILayout.Height(44f)))
        {
            // Leaving cancels any listening row and hides the conflict warning.
            _rebindingAction = PlayerInputBindings.CombatAction.None;
            _conflictTimer = 0f;
            _nextTab = MenuTab.Main;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();

        // The timer only counts down while this tab is being drawn, once per frame after the
        // Repaint pass, so every pass of a frame sees the same value.
        if (_conflictTimer > 0f && Event.current.type == EventType.Repaint)
        {
            // Counted by unscaled time so the banner lasts the same time whatever the time scale.
            _conflictTimer -= Time.unscaledDeltaTime;
        }
    }

    /// <summary>
    /// Draws one binding row. The button shows the action's key, a listening prompt or a conflict
    /// mark. Clicking it starts or stops listening for that action, and only one action can listen
    /// at a time since _rebindingAction holds a single action.
    /// </summary>
    private void DrawRebindableControlRow(PlayerInputBindings.CombatAction action, string description)
    {
        bool isListening = _rebindingAction == action;
        // A row is in conflict while the warning runs and it is either the action that already had
        // the key or the one being rebound.
        bool isConflict = _conflictTimer > 0f && (action == _conflictAction || action == _conflictTargetAction);
        
        string btnTxt;
        GUIStyle btnStyle;
        
        // Listening is checked first, but starting to listen clears the timer, so both cannot
        // apply to one row.
        if (isListening)
        {
            btnTxt = "<b>▶ PRESS ANY KEY ◀</b>";
            btnStyle = _rebindListenStyle ?? _tabActiveStyle;
        }
        else if (isConflict)
        {
            if (action == _conflictAction)
            {
                // The action that owns the key shows that key with a CONFLICT mark.
                btnTxt = "<color=#FF5555><b>[ " + PlayerInputBindings.GetKeyName(action) + " ] (CONFLICT)</b></color>";
            }
            else
            {
                // The action that was being rebound shows a generic conflict mark instead of a
                // key.
                btnTxt = "<color=#FF5555><b>[ CONFLICT KEY! ]</b></color>";
            }
            btnStyle = _rebindConflictStyle ?? _btnSecondary;
        }
        else
        {
            // Normal case: the key name comes from PlayerInputBindings each draw, so a new binding
            // shows at once.
            string boundKeyName = PlayerInputBindings.GetKeyName(action);
            btnTxt = "[ " + boundKeyName + " ]";
            btnStyle = _compactBtnStyle;
        }

        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        
        // Clickable button location (no GUI.enabled=false, so it stays bright!)
        if (DrawLayoutBtn(btnTxt, btnStyle, "rebind_" + action.ToString(), GUILayout.Width(240f), GUILayout.Height(32f)))
        {
            // Clicking the listening row again cancels without binding.
            if (isListening)
            {
                _rebindingAction = PlayerInputBindings.CombatAction.None;
            }
            else
            {
                // Starting to listen on any row hides a running conflict warning; the capture code
                // in DrawControlsMenu then waits for a key.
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

    /// <summary>
    /// Draws a read-only row: the key appears in a Box, not a button, so it has no hover or click
    /// sound and cannot be rebound.
    /// </summary>
    private void DrawFixedControlRow(string keyName, string description)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.BeginHorizontal();
        
        // Fixed, read-only, non-clickable location
        GUIStyle fixedKeyStyle = new GUIStyle(_brightHeaderStyle);
        fixedKeyStyle.alignment = TextAnchor.MiddleCenter;
        // Width 220, while rebindable buttons are 240, so fixed keys sit slightly narrower.
        GUILayout.Box("[ " + keyName + " ]", fixedKeyStyle, GUILayout.Width(220f), GUILayout.Height(32f));
        
        GUILayout.Space(12f);
        GUILayout.Label(description, _labelStyle, GUILayout.Height(32f));
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(3f);
    }

    /// <summary>
    /// Draws a row with the key and its text as plain labels, with no box around the key and no
    /// button.
    /// </summary>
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

    /// <summary>
    /// Draws the audio tab: six cards of sliders in a scroll view above BACK and APPLY AUDIO. The
    /// sliders write the local volume fields by reference, and nothing reaches the profile until
    /// APPLY AUDIO.
    /// </summary>
    private void DrawSettingsMenu(float sw, float sh)
    {
        GUILayout.BeginVertical(GUILayout.Height(sh));

        // Same fallback as the display tab: default skin sliders until the custom styles have
        // textures.
        GUIStyle currentTrackStyle = (_sliderTrackStyle != null && _sliderTrackStyle.normal.background != null) ? _sliderTrackStyle : GUI.skin.horizontalSlider;
        GUIStyle currentThumbStyle = (_sliderThumbStyle != null && _sliderThumbStyle.normal.background != null) ? _sliderThumbStyle : GUI.skin.horizontalSliderThumb;

        // 60 units are left for the bottom button row.
        float bottomH = sh - 60f;
        // Shares its scroll offset with the display tab; x is zeroed to disable horizontal
        // scrolling.
        _settingsScrollPos.x = 0f;
        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Width(sw), GUILayout.Height(bottomH));
        
        // 36 units are left for the scrollbar; cards are drawn 10 units narrower still.
        float totalInnerW = sw - 36f;

        GUILayout.BeginVertical(GUILayout.Width(totalInnerW));

        // CARD 1: MOVEMENT AUDIO
        DrawCompactAudio3ColCard("MOVEMENT AUDIO CHANNELS", ref _myVol, "LOCAL OPERATIVE", ref _teamVol, "SQUAD ALLIED", ref _enemyMoveVol, "HOSTILE THREATS", totalInnerW - 10f, currentTrackStyle, currentThumbStyle);

        // CARD 2: COMBAT DAMAGE / HIT CONFIRM AUDIO
        DrawCompactAudio3ColCard("COMBAT & IMPACT CHANNELS", ref _myHitVol, "LOCAL HIT CONFIRM", ref _teamHitVol, "SQUAD IMPACTS", ref _enemyHitVol, "HOSTILE DAMAGE", totalInnerW - 10f, currentTrackStyle, currentThumbStyle);

        // CARD 3: WEAPONS SOUND LAYERS
        DrawCompactAudio3ColCard("BALLISTIC WEAPONS AUDIO", ref _myWpnVol, "PRIMARY FIREARMS", ref _teamWpnVol, "SQUAD GUNFIRE", ref _enemyWpnVol, "HOSTILE COMBAT", totalInnerW - 10f, currentTrackStyle, currentThumbStyle);

        // CARD 4: UI & WORLD MASTERS
        DrawCompactAudio3ColCard("INTERFACE & INTERACTION", ref _uiVol, "UI CLICKS / SFX", ref _uiHoverVol, "UI HOVER SOUNDS", ref _worldEnvVol, "WORLD AMBIENT", totalInnerW - 10f, currentTrackStyle, currentThumbStyle);

        // CARD 5: ADVANCED BALLISTIC & ORDNANCE ACOUSTICS
        DrawCompactAudio3ColCard("BALLISTIC ACOUSTICS & LAYERS", ref _bulletFlybyVol, "BULLET FLYBY / WHIZZ", ref _shellCasingVol, "SHELL CASING DROPS", ref _surfaceImpactVol, "SURFACE LAYER IMPACTS", totalInnerW - 10f, currentTrackStyle, currentThumbStyle);

        // CARD 6: ORDNANCE BLAST & CONCUSSION LAYERS
        DrawOrdnanceAndConcussionAudioCard(totalInnerW - 10f, currentTrackStyle, currentThumbStyle);

        GUILayout.EndVertical();

        GUILayout.EndScrollView();
        GUILayout.Space(8f);

        GUILayout.BeginHorizontal();
        // BACK keeps unapplied edits in the locals only until the next resync from the profile.
        if (DrawLayoutBtn("BACK", _btnSecondary, "btn_cancelAudio", GUILayout.Width(140f), GUILayout.Height(44f)))
        {
            _nextTab = MenuTab.Main;
        }
        
        GUILayout.FlexibleSpace();
        
        if (DrawLayoutBtn("APPLY AUDIO", _btnPrimary, "btn_applySettings", GUILayout.Width(280f), GUILayout.Height(44f)))
        {
            // Writes and saves all volumes, then returns to the pause buttons.
            ApplyAndSaveAudioSettings();
            _nextTab = MenuTab.Main;
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical(); // End overall vertical layout
    }

    /// <summary>
    /// Draws explosion, concussion and loot sliders and a preset column in four equal columns. With
    /// totalW 1134, each column is (1134 - 36) / 4 = 274.5 units.
    /// </summary>
    private void DrawOrdnanceAndConcussionAudioCard(float totalW, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label("ORDNANCE BLAST & CONCUSSION SHELLSHOCK", _settingsLabelStyle);
        GUILayout.Space(4f);

        GUILayout.BeginHorizontal();
        float itemW = (totalW - 36f) / 4f;

        // Sliders here write the fields directly by reference, like the three-column cards.
        DrawSingleSliderColumn("ORDNANCE EXPLOSIONS", ref _explosionVol, itemW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();
        DrawSingleSliderColumn("CONCUSSION TINNITUS", ref _concussionVol, itemW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();
        DrawSingleSliderColumn("LOOT IMPACTS", ref _lootImpactVol, itemW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical(GUILayout.Width(itemW));
        GUILayout.Label("ACOUSTIC PRESETS", _dimLabelStyle);
        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("100% FULL", _compactBtnStyle, "vol_preset_full", GUILayout.Height(26f)))
        {
            // Sets flyby, casing, impact, explosion and concussion volumes to 100% but leaves loot
            // impacts unchanged.
            SetAdvancedBallisticVolumes(1f, 1f, 1f, 1f, 1f);
        }
        GUILayout.Space(4f);
        if (DrawLayoutBtn("LOW RING", _compactBtnStyle, "vol_preset_low", GUILayout.Height(26f)))
        {
            // Only the concussion volume changes, to 35%.
            _concussionVol = 0.35f;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
        GUILayout.Space(6f);
    }

    /// <summary>
    /// Draws a titled card with three labelled 0-to-1 sliders that write the three fields passed by
    /// reference. With totalW 1134, each column is (1134 - 24) / 3 = 370 units, with flexible space
    /// between.
    /// </summary>
    public void DrawCompactAudio3ColCard(string title, ref float v1, string l1, ref float v2, string l2, ref float v3, string l3, float totalW, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        // Bordered outer rectangle box
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(title, _settingsLabelStyle);
        GUILayout.Space(4f);

        GUILayout.BeginHorizontal();
        float itemW = (totalW - 24f) / 3f;

        DrawSingleSliderColumn(l1, ref v1, itemW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();

        DrawSingleSliderColumn(l2, ref v2, itemW, trackStyle, thumbStyle);
        GUILayout.FlexibleSpace();

        DrawSingleSliderColumn(l3, ref v3, itemW, trackStyle, thumbStyle);

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(6f);
    }

    /// <summary>
    /// Draws one labelled slider from 0 to 1 with its value as a rounded percent, so 0.456 reads
    /// 46%, and writes the result back through the reference.
    /// </summary>
    public void DrawSingleSliderColumn(string label, ref float val, float width, GUIStyle trackStyle, GUIStyle thumbStyle)
    {
        GUILayout.BeginVertical(_sliderBoxStyle, GUILayout.Width(width));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _dimLabelStyle);
        GUILayout.FlexibleSpace();
        // A fresh copy each draw keeps the smaller font off the shared header style.
        GUIStyle valStyle = new GUIStyle(_brightHeaderStyle);
        valStyle.alignment = TextAnchor.MiddleRight;
        valStyle.fontSize = 13;
        GUILayout.Label($"{Mathf.RoundToInt(val * 100f)}%", valStyle, GUILayout.Width(50f));
        GUILayout.EndHorizontal();
        GUILayout.Space(3f);
        val = GUILayout.HorizontalSlider(val, 0f, 1f, trackStyle, thumbStyle);
        GUILayout.EndVertical();
    }

    // ----------------------------------------------------
    // TACTICAL AMBER THEMED STYLES
    // ----------------------------------------------------
    private bool _stylesInitialized = false;
    /// <summary>
    /// All styles stay null until InitStyles runs on the first OnGUI draw.
    /// </summary>
    private GUIStyle _screenBgStyle;
    private GUIStyle _modalOverlayStyle;
    private GUIStyle _panelMainStyle;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _statCardStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _brightHeaderStyle;
    private GUIStyle _centeredHeaderStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _navBtnStyle;
    private GUIStyle _navBtnActiveStyle;
    private GUIStyle _disconnectButton;
    private GUIStyle _compactBtnStyle;
    private GUIStyle _arrowBtnStyle;
    private GUIStyle _settingsBoxStyle;
    private GUIStyle _settingsLabelStyle;
    private GUIStyle _sliderBoxStyle;
    private GUIStyle _tabActiveStyle;
    private GUIStyle _tabInactiveStyle;
    private GUIStyle _sliderTrackStyle;
    private GUIStyle _sliderThumbStyle;

    /// <summary>
    /// Textures are cached so styles never rebuild a texture for the same inputs; they are kept for
    /// the lifetime of the component.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();
    private Dictionary<string, Texture2D> _borderedTexCache = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Builds every style once, guarded by _stylesInitialized. Some styles copy others, such as the
    /// compact, arrow and tab styles copying a base button, so a base must be built before the
    /// styles that copy it.
    /// </summary>
    private void InitStyles()
    {
        // Skips rebuilding on later draws.
        if (_stylesInitialized) return;

        Color AmberYellow = new Color(0.96f, 0.78f, 0.22f, 1.0f);
        Color TacticalCream = new Color(0.88f, 0.85f, 0.75f, 1.0f);
        Color PanelDark = new Color(0.08f, 0.10f, 0.09f, 0.98f);
        Color BoxDark = new Color(0.12f, 0.15f, 0.13f, 0.92f);
        Color TacticalGrayOverlay = new Color(0.03f, 0.04f, 0.03f, 0.92f);

        Color TextPrimary = new Color(0.96f, 0.98f, 0.96f, 1.0f);
        Color TextMuted = new Color(0.68f, 0.76f, 0.70f, 1.0f);

        // Backgrounds
        _screenBgStyle = new GUIStyle(GUI.skin.box);
        // A 2x2 solid texture is stretched to fill whatever the style draws.
        _screenBgStyle.normal.background = MakeTex(2, 2, new Color(0.05f, 0.07f, 0.06f, 1.0f));

        _modalOverlayStyle = new GUIStyle(GUI.skin.box);
        _modalOverlayStyle.normal.background = MakeTex(2, 2, TacticalGrayOverlay);

        _panelMainStyle = new GUIStyle(GUI.skin.box);
        _panelMainStyle.normal.background = MakeTex(2, 2, PanelDark);

        _cardBoxStyle = new GUIStyle(GUI.skin.box);
        _cardBoxStyle.normal.background = MakeTex(2, 2, BoxDark);

        _statCardStyle = new GUIStyle(GUI.skin.box);
        _statCardStyle.normal.background = MakeTex(2, 2, new Color(0.10f, 0.13f, 0.11f, 0.95f));
        _statCardStyle.padding = new RectOffset(12, 12, 8, 8);

        // Titles
        _titleStyle = new GUIStyle(GUI.skin.label);
        _titleStyle.fontSize = 24;
        _titleStyle.fontStyle = FontStyle.Bold;
        _titleStyle.alignment = TextAnchor.MiddleLeft;
        _titleStyle.normal.textColor = AmberYellow;

        _subTitleStyle = new GUIStyle(GUI.skin.label);
        _subTitleStyle.fontSize = 16;
        _subTitleStyle.fontStyle = FontStyle.Bold;
        _subTitleStyle.alignment = TextAnchor.MiddleCenter;
        _subTitleStyle.normal.textColor = TacticalCream;

        _brightHeaderStyle = new GUIStyle(GUI.skin.label);
        _brightHeaderStyle.fontSize = 16;
        _brightHeaderStyle.fontStyle = FontStyle.Bold;
        _brightHeaderStyle.alignment = TextAnchor.MiddleLeft;
        _brightHeaderStyle.normal.textColor = AmberYellow;

        _centeredHeaderStyle = new GUIStyle(GUI.skin.label);
        _centeredHeaderStyle.fontSize = 15;
        _centeredHeaderStyle.fontStyle = FontStyle.Bold;
        _centeredHeaderStyle.alignment = TextAnchor.MiddleCenter;
        _centeredHeaderStyle.normal.textColor = AmberYellow;

        _labelStyle = new GUIStyle(GUI.skin.label);
        _labelStyle.fontSize = 16;
        _labelStyle.fontStyle = FontStyle.Bold;
        _labelStyle.alignment = TextAnchor.MiddleLeft;
        _labelStyle.normal.textColor = TextPrimary;
        _labelStyle.richText = true;

        _dimLabelStyle = new GUIStyle(GUI.skin.label);
        _dimLabelStyle.fontSize = 13;
        _dimLabelStyle.fontStyle = FontStyle.Bold;
        _dimLabelStyle.alignment = TextAnchor.MiddleLeft;
        _dimLabelStyle.wordWrap = false;
        _dimLabelStyle.clipping = TextClipping.Overflow;
        _dimLabelStyle.normal.textColor = TextMuted;
        _dimLabelStyle.richText = true;

        // Buttons
        _btnPrimary = new GUIStyle(GUI.skin.button);
        _btnPrimary.normal.background = MakeTex(2, 2, new Color(0.92f, 0.74f, 0.18f, 1.0f));
        _btnPrimary.normal.textColor = Color.black;
        _btnPrimary.hover.background = MakeTex(2, 2, new Color(1.0f, 0.84f, 0.28f, 1.0f));
        _btnPrimary.hover.textColor = Color.black;
        _btnPrimary.active.background = MakeTex(2, 2, new Color(0.78f, 0.60f, 0.12f, 1.0f));
        _btnPrimary.active.textColor = Color.black;
        _btnPrimary.fontSize = 16;
        _btnPrimary.fontStyle = FontStyle.Bold;
        _btnPrimary.alignment = TextAnchor.MiddleCenter;

        // The base for the compact, arrow, nav and inactive tab styles below, which copy it and
        // change font size or padding.
        _btnSecondary = new GUIStyle(GUI.skin.button);
        _btnSecondary.normal.background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.18f, 0.95f));
        _btnSecondary.normal.textColor = TacticalCream;
        _btnSecondary.hover.background = MakeTex(2, 2, new Color(0.24f, 0.34f, 0.26f, 1.0f));
        _btnSecondary.hover.textColor = Color.white;
        _btnSecondary.active.background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.13f, 1.0f));
        _btnSecondary.active.textColor = AmberYellow;
        _btnSecondary.fontSize = 14;
        _btnSecondary.fontStyle = FontStyle.Bold;
        _btnSecondary.alignment = TextAnchor.MiddleCenter;
        _btnSecondary.padding = new RectOffset(10, 10, 5, 5);

        // Copies the secondary button's backgrounds and colours and only shrinks the font and
        // padding.
        _compactBtnStyle = new GUIStyle(_btnSecondary);
        _compactBtnStyle.fontSize = 13;
        _compactBtnStyle.padding = new RectOffset(6, 6, 4, 4);

        _arrowBtnStyle = new GUIStyle(_btnSecondary);
        _arrowBtnStyle.padding = new RectOffset(0, 0, 0, 0);
        _arrowBtnStyle.fontSize = 15;
        _arrowBtnStyle.alignment = TextAnchor.MiddleCenter;

        _disconnectButton = new GUIStyle(GUI.skin.button);
        _disconnectButton.normal.background = MakeTex(2, 2, new Color(0.75f, 0.15f, 0.15f, 0.95f));
        _disconnectButton.normal.textColor = Color.white;
        _disconnectButton.hover.background = MakeTex(2, 2, new Color(0.95f, 0.25f, 0.25f, 1.0f));
        _disconnectButton.hover.textColor = Color.white;
        _disconnectButton.active.background = MakeTex(2, 2, new Color(0.55f, 0.10f, 0.10f, 1.0f));
        _disconnectButton.active.textColor = Color.white;
        _disconnectButton.fontSize = 15;
        _disconnectButton.fontStyle = FontStyle.Bold;
        _disconnectButton.alignment = TextAnchor.MiddleCenter;

        _navBtnStyle = new GUIStyle(_btnSecondary);
        _navBtnStyle.fontSize = 14;

        _navBtnActiveStyle = new GUIStyle(_btnPrimary);
        _navBtnActiveStyle.fontSize = 14;

        // Bordered boxes
        Color AmberBorder = new Color(0.24f, 0.38f, 0.26f, 0.9f);
        Color LiveAreaFill = new Color(0.08f, 0.11f, 0.09f, 0.95f);
        _settingsBoxStyle = new GUIStyle(GUI.skin.box);
        // A 16x16 texture with a 1-pixel edge gives the settings cards their thin border.
        _settingsBoxStyle.normal.background = MakeBorderedTex(16, 16, AmberBorder, LiveAreaFill, 1);
        _settingsBoxStyle.padding = new RectOffset(16, 16, 12, 12);
        _settingsBoxStyle.margin = new RectOffset(4, 4, 6, 6);

        Color AmberInnerBorder = new Color(0.28f, 0.44f, 0.30f, 0.9f);
        Color SliderFrameFill = new Color(0.06f, 0.09f, 0.07f, 0.96f);
        _sliderBoxStyle = new GUIStyle(GUI.skin.box);
        _sliderBoxStyle.normal.background = MakeBorderedTex(16, 16, AmberInnerBorder, SliderFrameFill, 1);
        // A 2-pixel style border keeps the edges of the texture from stretching when the box is
        // resized.
        _sliderBoxStyle.border = new RectOffset(2, 2, 2, 2);
        _sliderBoxStyle.padding = new RectOffset(12, 12, 8, 8);
        _sliderBoxStyle.margin = new RectOffset(2, 2, 4, 4);

        _settingsLabelStyle = new GUIStyle(GUI.skin.label);
        _settingsLabelStyle.fontSize = 15;
        _settingsLabelStyle.fontStyle = FontStyle.Bold;
        _settingsLabelStyle.alignment = TextAnchor.MiddleLeft;
        _settingsLabelStyle.normal.textColor = TacticalCream;

        _tabInactiveStyle = new GUIStyle(_btnSecondary);
        _tabInactiveStyle.fontSize = 15;

        _tabActiveStyle = new GUIStyle(_btnPrimary);
        _tabActiveStyle.fontSize = 15;
        _tabActiveStyle.padding = new RectOffset(8, 8, 6, 6);

        // Sliders
        Color TrackGreenBranch = new Color(0.5f, 0.72f, 0.52f, 1f);
        Color TrackFrameBorder = new Color(0.2f, 0.32f, 0.22f, 1f);
        _sliderTrackStyle = new GUIStyle(GUI.skin.horizontalSlider);
        // A 16x10 texture with a 1-pixel edge; the 3-pixel style border and fixed 10-unit height
        // keep its edges unstretched.
        _sliderTrackStyle.normal.background = MakeBorderedTex(16, 10, TrackGreenBranch, TrackFrameBorder, 1);
        _sliderTrackStyle.border = new RectOffset(3, 3, 3, 3);
        _sliderTrackStyle.fixedHeight = 10;
        _sliderTrackStyle.margin = new RectOffset(2, 2, 4, 4);

        _sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb);
        // The thumb's fixed 14x18 size matches its textures, so they are drawn without stretching.
        _sliderThumbStyle.normal.background = MakeBorderedTex(14, 18, new Color(0.12f, 0.10f, 0.02f, 1f), AmberYellow, 1);
        _sliderThumbStyle.hover.background = MakeBorderedTex(14, 18, new Color(0.15f, 0.15f, 0.15f, 1f), Color.white, 1);
        _sliderThumbStyle.active.background = MakeBorderedTex(14, 18, new Color(0.12f, 0.10f, 0.02f, 1f), new Color(0.85f, 0.68f, 0.18f, 1f), 1);
        // Zero border, since the thumb is drawn at texture size.
        _sliderThumbStyle.border = new RectOffset(0, 0, 0, 0);
        _sliderThumbStyle.fixedWidth = 14;
        _sliderThumbStyle.fixedHeight = 18;

        // Control Bindings Tab Highlight Styles
        Color EmeraldBorder = new Color(0.2f, 1.0f, 0.45f, 1.0f);
        Color EmeraldFill = new Color(0.04f, 0.16f, 0.08f, 0.98f);
        _rebindListenStyle = new GUIStyle(GUI.skin.button);
        // A 2-pixel edge makes the listening button stand out from the 1-pixel cards.
        _rebindListenStyle.normal.background = MakeBorderedTex(16, 16, EmeraldBorder, EmeraldFill, 2);
        _rebindListenStyle.normal.textColor = new Color(0.35f, 1f, 0.65f, 1f);
        _rebindListenStyle.hover.background = MakeBorderedTex(16, 16, Color.white, new Color(0.06f, 0.22f, 0.12f, 1f), 2);
        _rebindListenStyle.hover.textColor = Color.white;
        _rebindListenStyle.active.background = MakeBorderedTex(16, 16, EmeraldBorder, new Color(0.03f, 0.12f, 0.06f, 1f), 2);
        _rebindListenStyle.active.textColor = Color.white;
        _rebindListenStyle.fontSize = 13;
        _rebindListenStyle.fontStyle = FontStyle.Bold;
        _rebindListenStyle.alignment = TextAnchor.MiddleCenter;

        Color CrimsonBorder = new Color(1.0f, 0.25f, 0.25f, 1.0f);
        Color CrimsonFill = new Color(0.32f, 0.06f, 0.06f, 0.98f);
        _rebindConflictStyle = new GUIStyle(GUI.skin.button);
        // The conflict button uses the same build as the listening one, in red.
        _rebindConflictStyle.normal.background = MakeBorderedTex(16, 16, CrimsonBorder, CrimsonFill, 2);
        _rebindConflictStyle.normal.textColor = new Color(1f, 0.45f, 0.45f, 1f);
        _rebindConflictStyle.hover.background = MakeBorderedTex(16, 16, Color.white, new Color(0.45f, 0.08f, 0.08f, 1f), 2);
        _rebindConflictStyle.hover.textColor = Color.white;
        _rebindConflictStyle.active.background = MakeBorderedTex(16, 16, CrimsonBorder, new Color(0.24f, 0.04f, 0.04f, 1f), 2);
        _rebindConflictStyle.active.textColor = Color.white;
        _rebindConflictStyle.fontSize = 13;
        _rebindConflictStyle.fontStyle = FontStyle.Bold;
        _rebindConflictStyle.alignment = TextAnchor.MiddleCenter;

        Color ConflictBoxBorder = new Color(0.95f, 0.25f, 0.25f, 0.95f);
        Color ConflictBoxFill = new Color(0.22f, 0.05f, 0.05f, 0.98f);
        _conflictBoxStyle = new GUIStyle(GUI.skin.box);
        // The banner box uses a 2-pixel red edge with matching 2-pixel style borders.
        _conflictBoxStyle.normal.background = MakeBorderedTex(16, 16, ConflictBoxBorder, ConflictBoxFill, 2);
        _conflictBoxStyle.border = new RectOffset(2, 2, 2, 2);
        _conflictBoxStyle.padding = new RectOffset(14, 14, 10, 10);

        // Set last, so any failure above leaves the styles to be built again on the next draw.
        _stylesInitialized = true;
    }

    /// <summary>
    /// Returns a texture of one solid colour, cached by colour alone. A later call with the same
    /// colour returns the first texture whatever size it asks for; every call here uses 2x2.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
        if (_texCache.TryGetValue(col, out Texture2D cached) && cached != null)
            return cached;
            
        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++)
            pix[i] = col;
            
        // Apply uploads the pixels to the GPU; without it the texture would draw without them.
        Texture2D tex = new Texture2D(width, height);
        tex.SetPixels(pix);
        tex.Apply();
        // Overwrites any destroyed entry for this colour.
        _texCache[col] = tex;
        return tex;
    }

    /// <summary>
    /// Builds a texture with a border band of borderWidth pixels around a filled centre, cached by
    /// size, colour hash codes and width. Pixels are stored row by row as y times width plus x.
    /// </summary>
    private Texture2D MakeBorderedTex(int width, int height, Color borderCol, Color fillCol, int borderWidth = 1)
    {
        // The key uses the colours' hash codes, not their component values.
        string cacheKey = $"{width}x{height}_{borderCol.GetHashCode()}_{fillCol.GetHashCode()}_{borderWidth}";
        if (_borderedTexCache.TryGetValue(cacheKey, out Texture2D cached) && cached != null)
            return cached;

        Color[] pix = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // For 16x16 with width 1, pixels at x or y equal to 0 or 15 are border and the
                // rest fill; width 2 also makes 1 and 14 border.
                bool isBorder = x < borderWidth || x >= width - borderWidth || y < borderWidth || y >= height - borderWidth;
                pix[y * width + x] = isBorder ? borderCol : fillCol;
            }
        }
        Texture2D tex = new Texture2D(width, height);
        tex.SetPixels(pix);
        tex.Apply();
        // Stored by key so later styles asking for the same texture reuse it.
        _borderedTexCache[cacheKey] = tex;
        return tex;
    }
}
