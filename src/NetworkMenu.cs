/*
 * Runs the lobby front end on a NetworkBehaviour that sits next to a NetworkManager and a
 * UnityTransport. Awake loads the saved profile and stats, creates two 2D audio sources, finds or
 * adds the companion lobby UIs, and hooks the connect and disconnect callbacks that move
 * _currentState between PressAnyKey and MainLobby. Start consumes the auto-host and auto-join
 * flags, or starts hosting if no session is running, then builds the menu camera and four squad
 * sockets. Modals are requested by writing _nextModalState, and ApplyPendingModalChanges turns
 * that request into the show flags only during a Layout event. Static helpers set render scale,
 * frame cap and the target monitor.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

[RequireComponent(typeof(NetworkManager))]
[RequireComponent(typeof(UnityTransport))]
public partial class NetworkMenu : NetworkBehaviour
{
    /// <summary>
    /// Set in Awake to the most recently awakened menu, so other code reaches the lobby through
    /// this property rather than a scene search.
    /// </summary>
    public static NetworkMenu Instance { get; private set; }

    /// <summary>
    /// Alias with no storage of its own: reads and writes go straight to _adsSens1x, so both names
    /// always hold the same value.
    /// </summary>
    private float _adsMouseSens { get => _adsSens1x; set => _adsSens1x = value; }

    [HeaderAttribute("Visual Styling")]
    public Texture2D menuBackgroundTexture;
    
    [HeaderAttribute("3D Menu Environment & Squad View")]
    [Tooltip("Главная камера для меню, направленная на дорогу и отряд")]
    public Camera menuCamera;
    [Tooltip("Контейнер сокетов отряда (создается автоматически, если пуст)")]
    public GameObject squadSocketsContainer;
    
    [HeaderAttribute("Debug Squad Testing (F3)")]
    [Tooltip("Если включено, нажатие F3 в меню заполняет свободные слоты случайными оперативниками для проверки")]
    public bool debugSquadTesting = true;
    
    [HeaderAttribute("3D Squad Formation & Heights (Inspector Editable)")]
    [Tooltip("Общий сдвиг высоты (Y) для всех 4 оперативников сразу")]
    public float squadGlobalHeightOffset = 0.0f;
    
    /// <summary>
    /// Holds the camera that Setup3DMenuCameraAndSquad found by name or created when menuCamera was
    /// unassigned; it is then copied into menuCamera.
    /// </summary>
    private Camera _createdMenuCamera;
    /// <summary>
    /// Parent of the four Squad_Socket objects; Update3DSquadVisuals toggles it with the in-menu
    /// state so the squad disappears in one step.
    /// </summary>
    private GameObject _squadRoot;
    
    /// <summary>
    /// Only when this and debugSquadTesting are both true does Update3DSquadVisuals top up empty
    /// sockets from _debugRandomSkinIndices.
    /// </summary>
    private bool _debugSquadActive = false;
    
    [HeaderAttribute("Operator Roster")]
    public SkinData[] availableSkins;
    
    [HeaderAttribute("Weapon Arsenal")]
    public WeaponData[] availableWeapons;
    
    [HeaderAttribute("Optional Arsenal Items Database")]
    public ItemData[] availableArsenalItems;
    
    [HeaderAttribute("Audio Configuration")]
    public AudioClip menuHoverSound;
    public AudioClip menuClickSound;
    
    [Tooltip("Background menu and lobby audio loop")]
    public AudioClip menuBackgroundLoop;
    
    /// <summary>
    /// One-shot source for UI clicks and hovers, played through PlaySound with a small random
    /// pitch.
    /// </summary>
    private AudioSource _menuAudio;
    /// <summary>
    /// Looping source created in Awake; UpdateMenuLoopAudio stops it whenever it is playing.
    /// </summary>
    private AudioSource _menuLoopAudio;
    
    private NetworkManager _networkManager;
    private UnityTransport _transport;
    private LobbyMutatorsUI _mutatorsUI;
    private BattlePassUI _bpUI;
    private GachaUI _gachaUI;
    private LobbyLoadoutUI _loadoutUI;
    
    /// <summary>
    /// The local-connect callback moves this to MainLobby and the local-disconnect callback returns
    /// it to PressAnyKey.
    /// </summary>
    private MenuState _currentState = MenuState.PressAnyKey;
    private bool _isAttemptingConnection;
    private float _connectionTimer;
    private const float CONNECTION_TIMEOUT = 10.0f;
    
    private bool _hasDuplicateSkins = false;
    private bool _msgSetupDone;
    /// <summary>
    /// Pending modal request. ApplyPendingModalChanges rewrites every show flag from it on the next
    /// Layout event and then sets it back to Unchanged, so each request is applied once.
    /// </summary>
    private ModalState _nextModalState;

    /// <summary>
    /// These flags are all reassigned together from _nextModalState in ApplyPendingModalChanges,
    /// and IsAnyModalActive ORs them with the other UIs' static IsOpen flags.
    /// </summary>
    private bool _showOperatorsModal;
    private bool _showSkinsSubModal;
    private bool _showWeaponsModal;
    private bool _showWeaponSkinsSubModal;
    private bool _showIPModal;
    private bool _showSettingsModal;
    private bool _showMutatorsModal;
    private bool _showFullDescModal;

    private int _inspectSkinIndex;
    private int _inspectVariantIndex;
    private float _lastMenuHoverSoundTime;
    private int _arsenalCategoryTab;
    private int _selectedArsenalItemIndex;
    private int _selectedWeaponIndex;
    private int _inspectWeaponVariantIndex;
    private int _settingsCategoryTab;
    private int _selectedDisplayIndex;
    private bool _useFSR;
    private bool _enableRetroVisuals;
    private int _windowMode;
    private int _vsyncCount;

    private PlayerInputBindings.CombatAction _rebindingAction;
    private PlayerInputBindings.CombatAction _conflictAction;
    private PlayerInputBindings.CombatAction _conflictTargetAction;
    private KeyCode _conflictKey;
    private float _conflictTimer;
    private GUIStyle _rebindListenStyle;
    private GUIStyle _rebindConflictStyle;
    private GUIStyle _conflictBoxStyle;

    private float _fpsAccumulator;
    private int _fpsFrames;
    private GUIStyle _fpsStyle;

    private float _lastOpClickTime;
    private float _lastSkinVarClickTime;
    private float _lastWpnClickTime;
    private float _lastWpnSkinVarClickTime;
    private const float DOUBLE_CLICK_THRESHOLD = 0.35f;

    private GUIStyle _screenBgStyle;
    private GUIStyle _modalOverlayStyle;
    private GUIStyle _panelMainStyle;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _statCardStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _pressAnyKeyStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _brightHeaderStyle;
    private GUIStyle _centeredHeaderStyle;
    private GUIStyle _navBtnStyle;
    private GUIStyle _navBtnActiveStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _inputStyle;
    private GUIStyle _compactBtnStyle;
    private GUIStyle _arrowBtnStyle;
    private GUIStyle _btnCloseModalStyle;
    private GUIStyle _settingsBoxStyle;
    private GUIStyle _settingsLabelStyle;
    private GUIStyle _sliderBoxStyle;
    private GUIStyle _tabActiveStyle;
    private GUIStyle _tabInactiveStyle;
    private GUIStyle _sliderTrackStyle;
    private GUIStyle _sliderThumbStyle;
    private bool _stylesInitialized;
    private const float REFERENCE_HEIGHT = 1080f;

    /// <summary>
    /// Touches the render asset only when the active pipeline is URP; otherwise only the frame cap
    /// changes.
    /// </summary>
    public static void ApplyGraphicsPipelineSettings(float scale, bool useFSR, int targetHz)
    {
        UniversalRenderPipelineAsset urpAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (urpAsset != null)
        {
            // Clamped so that, for example, 0.3 becomes 0.5 and 1.2 becomes 1.0; the render scale
            // never rises above native resolution.
            urpAsset.renderScale = Mathf.Clamp(scale, 0.5f, 1.0f);
            urpAsset.upscalingFilter = useFSR ? UpscalingFilterSelection.FSR : UpscalingFilterSelection.Linear;
        }
        // A positive rate caps the frame rate, e.g. 144 gives 144; zero or a negative value sets
        // -1, Unity's platform default.
        if (targetHz > 0)
        {
            Application.targetFrameRate = targetHz;
        }
        else
        {
            Application.targetFrameRate = -1;
        }
    }

    /// <summary>
    /// Prefers the OS display layout; if that call throws or returns an empty list, falls back to
    /// Display.displays and never reports fewer than one display.
    /// </summary>
    public static int GetDisplayCount()
    {
        try
        {
            List<DisplayInfo> layout = new List<DisplayInfo>();
            Screen.GetDisplayLayout(layout);
            if (layout.Count > 0) return layout.Count;
        }
        catch { }
        return Mathf.Max(1, Display.displays.Length);
    }

    /// <summary>
    /// Builds a 1-based label from the layout entry, e.g. index 0 named "abc" at 2560x1440 gives
    /// "DISPLAY 1: ABC (2560x1440)". An empty name drops the name part. An out-of-range index or an
    /// exception gives just "DISPLAY n".
    /// </summary>
    public static string GetDisplayName(int index)
    {
        try
        {
            List<DisplayInfo> layout = new List<DisplayInfo>();
            Screen.GetDisplayLayout(layout);
            if (layout.Count > index && index >= 0)
            {
                string rawName = layout[index].name;
                if (!string.IsNullOrEmpty(rawName))
                {
                    return $"DISPLAY {index + 1}: {rawName.ToUpper()} ({layout[index].width}x{layout[index].height})";
                }
                return $"DISPLAY {index + 1} ({layout[index].width}x{layout[index].height})";
            }
        }
        catch { }
        return $"DISPLAY {index + 1}";
    }

    /// <summary>
    /// Moves the main window onto the chosen display. The index is clamped into the layout, so 5
    /// with two displays picks index 1. Any exception is logged as a warning rather than thrown.
    /// </summary>
    public static void ApplyDisplayMonitor(int monitorIndex)
    {
        try
        {
            List<DisplayInfo> layout = new List<DisplayInfo>();
            Screen.GetDisplayLayout(layout);
            if (layout.Count > 0)
            {
                int safeIdx = Mathf.Clamp(monitorIndex, 0, layout.Count - 1);
                DisplayInfo d = layout[safeIdx];
                // MoveMainWindowTo takes a position relative to the target display's top-left
                // corner, so half its width and height puts the window's corner at the display's
                // centre.
                Vector2Int pos = new Vector2Int(d.width / 2, d.height / 2);
                Screen.MoveMainWindowTo(ref d, pos);
            }
            else
            {
                // Fallback when no layout is reported: only secondary displays are activated,
                // since index 0 is the primary and is already active.
                if (monitorIndex > 0 && monitorIndex < Display.displays.Length)
                {
                    Display.displays[monitorIndex].Activate();
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[DisplayMonitor] Failed to switch monitor: {ex.Message}");
        }
    }

    /// <summary>
    /// Also counts the static IsOpen flags of the battle pass, stats, gacha and loadout UIs, so one
    /// call tells whether any overlay owns input. LobbyLoadoutUI.IsOpen is read here but is not
    /// among the flags that ApplyPendingModalChanges assigns.
    /// </summary>
    public bool IsAnyModalActive()
    {
        return _showOperatorsModal || _showSkinsSubModal || _showWeaponsModal || _showWeaponSkinsSubModal || 
               _showIPModal || _showSettingsModal || _showMutatorsModal || _showFullDescModal ||
               BattlePassUI.IsOpen || PlayerStatsManager.IsOpen || GachaUI.IsOpen || LobbyLoadoutUI.IsOpen;
    }

    /// <summary>
    /// Does nothing if the clip or the source is null. The pitch is re-randomised between 0.97 and
    /// 1.03 on each call, and the volume is the UI volume scaled by the argument.
    /// </summary>
    private void PlaySound(AudioClip clip, float volume = 1.0f)
    {
        if (clip != null && _menuAudio != null)
        {
            _menuAudio.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
            _menuAudio.PlayOneShot(clip, _uiVol * volume);
        }
    }

    /// <summary>
    /// Selects which operator to inspect and preselects the variant that is equipped. The index is
    /// clamped to the array: with 5 skins, 7 becomes 4, and with a null array the upper bound is
    /// Max(0, 1 - 1) = 0. Without a profile the equipped id is taken as "default". If no variant's
    /// skinId matches, variant 0 stays selected. Nothing opens until the pending OperatorSkins
    /// state is applied on the next Layout event.
    /// </summary>
    private void OpenOperatorSkinsSubModal(int opIndex)
    {
        _inspectSkinIndex = Mathf.Clamp(opIndex, 0, Mathf.Max(0, (availableSkins != null ? availableSkins.Length : 1) - 1));
        _inspectVariantIndex = 0;
        if (availableSkins != null && _inspectSkinIndex < availableSkins.Length)
        {
            SkinData skin = availableSkins[_inspectSkinIndex];
            if (skin != null)
            {
                string eqId = (EconomyManager.Profile != null) ? EconomyManager.Profile.GetEquippedSkinId(skin.operatorName) : "default";
                if (skin.skins != null)
                {
                    for (int i = 0; i < skin.skins.Count; i++)
                    {
                        if (skin.skins[i].skinId == eqId)
                        {
                            _inspectVariantIndex = i;
                            break;
                        }
                    }
                }
            }
        }
        _nextModalState = ModalState.OperatorSkins;
    }

    /// <summary>
    /// Weapon counterpart of OpenOperatorSkinsSubModal: clamps the weapon index, looks up the
    /// equipped skin by the weapon's itemName ("weapon_default" without a profile), and falls back
    /// to variant 0 when no id matches.
    /// </summary>
    private void OpenWeaponSkinsSubModal(int wpnIndex)
    {
        _selectedWeaponIndex = Mathf.Clamp(wpnIndex, 0, Mathf.Max(0, (availableWeapons != null ? availableWeapons.Length : 1) - 1));
        _inspectWeaponVariantIndex = 0;
        if (availableWeapons != null && _selectedWeaponIndex < availableWeapons.Length)
        {
            WeaponData wpn = availableWeapons[_selectedWeaponIndex];
            if (wpn != null)
            {
                string eqId = (EconomyManager.Profile != null) ? EconomyManager.Profile.GetEquippedWeaponSkinId(wpn.itemName) : "weapon_default";
                if (wpn.skins != null)
                {
                    for (int i = 0; i < wpn.skins.Count; i++)
                    {
                        if (wpn.skins[i].skinId == eqId)
                        {
                            _inspectWeaponVariantIndex = i;
                            break;
                        }
                    }
                }
            }
        }
        _nextModalState = ModalState.WeaponSkins;
    }

    /// <summary>
    /// IMGUI requires the same set of controls in the Layout and Repaint passes of a frame.
    /// Deferring hover indices and modal flags to the start of a Layout event keeps a click from
    /// changing the layout halfway through a frame.
    /// </summary>
    private void ApplyPendingModalChanges()
    {
        if (Event.current.type != EventType.Layout) return;
        
        _hoveredOpModalIndex = _pendingHoveredOpModalIndex;
        _hoveredArsenalItemIndex = _pendingHoveredArsenalItemIndex;
        _hoveredSkinVariantIndex = _pendingHoveredSkinVariantIndex;
        _hoveredWeaponVariantIndex = _pendingHoveredWeaponVariantIndex;
        
        // OperatorSkins sets both the operator flag and the skins sub-modal flag, so the sub-modal
        // stacks over the operator list; WeaponSkins does the same for weapons. Any other value,
        // including None, clears every flag it does not name, so at most one top-level modal is
        // left open.
        if (_nextModalState != ModalState.Unchanged)
        {
            _showOperatorsModal = (_nextModalState == ModalState.Operators || _nextModalState == ModalState.OperatorSkins);
            _showSkinsSubModal = (_nextModalState == ModalState.OperatorSkins);
            _showWeaponsModal = (_nextModalState == ModalState.Weapons || _nextModalState == ModalState.WeaponSkins);
            _showWeaponSkinsSubModal = (_nextModalState == ModalState.WeaponSkins);
            _showMutatorsModal = (_nextModalState == ModalState.GameRules);
            _showSettingsModal = (_nextModalState == ModalState.Settings);
            _showIPModal = (_nextModalState == ModalState.ConnectIP);
            _showFullDescModal = (_nextModalState == ModalState.FullDesc);
            BattlePassUI.IsOpen = (_nextModalState == ModalState.BattlePass);
            PlayerStatsManager.IsOpen = (_nextModalState == ModalState.Stats);
            GachaUI.IsOpen = (_nextModalState == ModalState.Gacha);
            
            // Only a fresh Operators or Weapons request resets its skins scroll, so stepping back
            // from a sub-modal to its parent list also starts that list's skin scroll from the
            // top.
            if (_nextModalState == ModalState.Operators)
            {
                _skinsScrollPos = Vector2.zero;
            }
            else if (_nextModalState == ModalState.Weapons)
            {
                _weaponSkinsScrollPos = Vector2.zero;
            }
            _nextModalState = ModalState.Unchanged;
        }
    }

    /// <summary>
    /// The profile and stats are loaded first so that SyncLocalVarsWithProfile and
    /// InitResolutionsAndHz run with saved data in memory.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        EconomyManager.LoadProfile();
        PlayerStatsManager.LoadStats();
        SyncLocalVarsWithProfile();
        InitResolutionsAndHz();

        // A spatialBlend of 0 makes both sources 2D, so menu sounds play at full level wherever
        // the listener is.
        _menuAudio = gameObject.AddComponent<AudioSource>();
        _menuAudio.spatialBlend = 0f;
        _menuAudio.playOnAwake = false;
        _menuLoopAudio = gameObject.AddComponent<AudioSource>();
        _menuLoopAudio.spatialBlend = 0f;
        _menuLoopAudio.loop = true;
        _menuLoopAudio.playOnAwake = false;

        _networkManager = GetComponent<NetworkManager>();
        _transport = GetComponent<UnityTransport>();
        // Each companion UI is reused if it is already on the object and added otherwise. Its
        // hover, click and buy sounds are filled from the menu clips only where unset, so clips
        // assigned in the Inspector take precedence.
        _mutatorsUI = GetComponent<LobbyMutatorsUI>();
        if (_mutatorsUI == null)
        {
            _mutatorsUI = gameObject.AddComponent<LobbyMutatorsUI>();
        }

        _bpUI = GetComponent<BattlePassUI>();
        if (_bpUI == null)
        {
            _bpUI = gameObject.AddComponent<BattlePassUI>();
        }
        if (_bpUI != null)
        {
            if (_bpUI.hoverSound == null) _bpUI.hoverSound = menuHoverSound;
            if (_bpUI.clickSound == null) _bpUI.clickSound = menuClickSound;
            if (_bpUI.buySound == null) _bpUI.buySound = menuClickSound;
        }

        _gachaUI = GetComponent<GachaUI>();
        if (_gachaUI == null)
        {
            _gachaUI = gameObject.AddComponent<GachaUI>();
        }
        if (_gachaUI != null)
        {
            if (_gachaUI.hoverSound == null) _gachaUI.hoverSound = menuHoverSound;
            if (_gachaUI.clickSound == null) _gachaUI.clickSound = menuClickSound;
            if (_gachaUI.buySound == null) _gachaUI.buySound = menuClickSound;
        }

        _loadoutUI = GetComponent<LobbyLoadoutUI>();
        if (_loadoutUI == null)
        {
            _loadoutUI = gameObject.AddComponent<LobbyLoadoutUI>();
        }
        if (_loadoutUI != null)
        {
            if (_loadoutUI.hoverSound == null) _loadoutUI.hoverSound = menuHoverSound;
            if (_loadoutUI.clickSound == null) _loadoutUI.clickSound = menuClickSound;
            if (_loadoutUI.buySound == null) _loadoutUI.buySound = menuClickSound;
        }

        if (GetComponent<PlayerStatsManager>() == null)
        {
            gameObject.AddComponent<PlayerStatsManager>();
        }

        IsGameActive = false;
        
        // Assigns this object's UnityTransport only when the config has no transport, leaving one
        // set in the Inspector untouched.
        if (_networkManager.NetworkConfig.NetworkTransport == null)
        {
            _networkManager.NetworkConfig.NetworkTransport = _transport;
        }

        // On a host the host's own connection also raises this callback with the local id, so it
        // takes the first branch. That branch closes all modals, enters the lobby, frees the
        // cursor, sets up messaging before sending this player's skin, and hides any loading
        // screen.
        _networkManager.OnClientConnectedCallback += (id) => {
            if (id == _networkManager.LocalClientId)
            {
                _isAttemptingConnection = false;
                _nextModalState = ModalState.None;
                _currentState = MenuState.MainLobby;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                SetupMessaging();
                SendSkinUpdate();
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
            }
            else if (_networkManager.IsServer)
            {
                _lobbySkins[id] = SelectedSkinIndex;
                BroadcastLobbyState();
                BroadcastMutatorsState();
            }
        };

        // A local disconnect returns the whole UI to the title state with the game and the Esc
        // menu closed. On the server a remote disconnect only removes that client's lobby entry
        // and rebroadcasts.
        _networkManager.OnClientDisconnectCallback += (id) => {
            if (id == _networkManager.LocalClientId)
            {
                IsGameActive = false;
                IsEscMenuOpen = false;
                _currentState = MenuState.PressAnyKey;
                _nextModalState = ModalState.None;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (_networkManager.IsServer)
            {
                if (_lobbySkins.ContainsKey(id)) _lobbySkins.Remove(id);
                BroadcastLobbyState();
            }
        };
    }

    /// <summary>
    /// The auto flags are cleared as they are read, so a scene reload hosts or joins once.
    /// AutoDeployNext is cleared on every path and is passed on only to an auto-host.
    /// </summary>
    void Start()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        RestoreSelectedOperator();
        if (AutoHostNext)
        {
            AutoHostNext = false;
            bool deploy = AutoDeployNext;
            AutoDeployNext = false;
            _currentState = MenuState.MainLobby;
            StartCoroutine(HostSequence(deploy));
        }
        else if (AutoJoinNext)
        {
            AutoJoinNext = false;
            AutoDeployNext = false;
            _currentState = MenuState.MainLobby;
            StartCoroutine(ConnectSequence());
        }
        else
        {
            AutoDeployNext = false;
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
            
            // With no auto flag and no running session, the menu starts hosting without deploying,
            // so the lobby has a live host even before the player acts.
            if (_networkManager != null && !_networkManager.IsClient && !_networkManager.IsServer)
            {
                StartCoroutine(HostSequence(false));
            }
        }
        Setup3DMenuCameraAndSquad();
    }

    /// <summary>
    /// Looks up "MainMenuCamera" by name and builds one only if none exists: skybox clear, 60° FOV,
    /// clip planes 0.1 to 500, depth 10, tagged MainCamera, post-processing on, and a volume mask
    /// of -1, which selects every layer. A found object supplies its own Camera component.
    /// </summary>
    private void Setup3DMenuCameraAndSquad()
    {
        if (menuCamera == null)
        {
            GameObject camGo = GameObject.Find("MainMenuCamera");
            if (camGo == null)
            {
                camGo = new GameObject("MainMenuCamera");
                _createdMenuCamera = camGo.AddComponent<Camera>();
                _createdMenuCamera.clearFlags = CameraClearFlags.Skybox;
                _createdMenuCamera.fieldOfView = 60f;
                _createdMenuCamera.nearClipPlane = 0.1f;
                _createdMenuCamera.farClipPlane = 500f;
                _createdMenuCamera.depth = 10f;
                camGo.tag = "MainCamera";
                
                UniversalAdditionalCameraData uacd = _createdMenuCamera.GetUniversalAdditionalCameraData();
                if (uacd != null)
                {
                    uacd.renderPostProcessing = true;
                    uacd.volumeLayerMask = -1;
                }
                
                if (camGo.GetComponent<AudioListener>() == null)
                {
                    camGo.AddComponent<AudioListener>();
                }
            }
            else
            {
                _createdMenuCamera = camGo.GetComponent<Camera>();
            }
            menuCamera = _createdMenuCamera;
        }

        // The camera is then forced to a fixed pose whether it came from the Inspector, the scene
        // or was created: 1.75 up, 6.5 back, pitched 5° downward, and handed to the highway
        // atmosphere if one exists.
        if (menuCamera != null)
        {
            menuCamera.transform.position = new Vector3(0f, 1.75f, -6.5f);
            menuCamera.transform.rotation = Quaternion.Euler(5f, 0f, 0f);
            menuCamera.fieldOfView = 60f;
            menuCamera.depth = 10f;
            menuCamera.tag = "MainCamera";
            
            if (HighwayAtmosphere.Instance != null)
            {
                HighwayAtmosphere.Instance.SetTargetCamera(menuCamera);
            }
        }

        if (squadSocketsContainer == null)
        {
            _squadRoot = GameObject.Find("Menu_Squad_Sockets");
            if (_squadRoot == null)
            {
                _squadRoot = new GameObject("Menu_Squad_Sockets");
            }
            squadSocketsContainer = _squadRoot;
        }
        else
        {
            _squadRoot = squadSocketsContainer;
        }

        // Sockets are reused by name (Squad_Socket_1 to _4) or created. Position comes from
        // squadPositions[i] or (0, 0.95, 0); the height in squadHeights[i], if present, replaces
        // y, and the global offset is added. Example: position (1.2, 0.9, 0.5), height 1.1 and
        // offset 0.2 give y = 1.3.
        for (int i = 0; i < 4; i++)
        {
            Transform tsocket = _squadRoot.transform.Find($"Squad_Socket_{i+1}");
            GameObject socketGo;
            if (tsocket == null)
            {
                socketGo = new GameObject($"Squad_Socket_{i+1}");
                socketGo.transform.SetParent(_squadRoot.transform, false);
            }
            else
            {
                socketGo = tsocket.gameObject;
            }

            Vector3 pos = (squadPositions != null && i < squadPositions.Length) 
                            ? squadPositions[i] 
                            : new Vector3(0f, 0.95f, 0f);
            
            float customHeight = (squadHeights != null && i < squadHeights.Length) 
                                 ? squadHeights[i] 
                                 : pos.y;
                                 
            pos.y = customHeight + squadGlobalHeightOffset;
            
            socketGo.transform.position = pos;
            socketGo.transform.rotation = Quaternion.identity;

            SpriteRenderer sr = socketGo.GetComponent<SpriteRenderer>();
            if (sr == null)
            {
                sr = socketGo.AddComponent<SpriteRenderer>();
            }
            sr.sortingOrder = _squadSortingOrders[i];
            
            _squadSockets[i] = socketGo;
            _squadRenderers[i] = sr;
        }
    }

    /// <summary>
    /// Fills three debug slots with distinct skins other than the player's own, drawn without
    /// replacement. With 3 skins and selection 0, the pool is {1, 2}, so two slots take those in
    /// random order and the third is a random index from 0 to 2, which may repeat one of them or be
    /// the player's own.
    /// </summary>
    private void RandomizeDebugSquad()
    {
        if (availableSkins == null || availableSkins.Length == 0) return;
        
        List<int> availableIndices = new List<int>();
        for (int i = 0; i < availableSkins.Length; i++)
        {
            if (i != SelectedSkinIndex) availableIndices.Add(i);
        }

        for (int i = 0; i < 3; i++)
        {
            if (availableIndices.Count > 0)
            {
                int randPos = UnityEngine.Random.Range(0, availableIndices.Count);
                _debugRandomSkinIndices[i] = availableIndices[randPos];
                availableIndices.RemoveAt(randPos);
            }
            else
            {
                _debugRandomSkinIndices[i] = UnityEngine.Random.Range(0, availableSkins.Length);
            }
        }
    }

    /// <summary>
    /// The menu counts as active only in PressAnyKey or MainLobby while no game runs. Outside it
    /// the camera stays enabled but culls nothing, clears nothing and drops to depth -10, so it
    /// adds nothing to the image; its listener is enabled only in the menu.
    /// </summary>
    private void Update3DSquadVisuals()
    {
        bool inMenu = (_currentState == MenuState.PressAnyKey || _currentState == MenuState.MainLobby) && !IsGameActive;

        if (menuCamera != null)
        {
            menuCamera.gameObject.SetActive(true);
            menuCamera.enabled = true;
            AudioListener al = menuCamera.GetComponent<AudioListener>();
            if (al != null)
            {
                al.enabled = inMenu;
            }

            if (inMenu)
            {
                menuCamera.cullingMask = -1;
                menuCamera.clearFlags = CameraClearFlags.Skybox;
                menuCamera.depth = 20f;
                menuCamera.tag = "MainCamera";
                
                HighwayAtmosphere.Instance?.SetTargetCamera(menuCamera);
            }
            else
            {
                menuCamera.cullingMask = 0;
                menuCamera.clearFlags = CameraClearFlags.Nothing;
                menuCamera.depth = -10f;
            }
        }

        if (_squadRoot != null)
        {
            _squadRoot.SetActive(inMenu);
        }

        if (!inMenu) return;

        // Socket 0 always shows the local player's operator with bob phase 0; the index is clamped
        // like the modal openers.
        int mySkinIdx = Mathf.Clamp(SelectedSkinIndex, 0, Mathf.Max(0, (availableSkins != null ? availableSkins.Length : 1) - 1));
        ApplySkinToSocket(0, mySkinIdx, 0f);

        // Other players' skins are gathered only while a session is running. The local id and
        // out-of-range indices are skipped, at most three are taken, and the order follows the
        // dictionary's enumeration.
        List<int> squadSkinList = new List<int>();
        if (_networkManager != null && (_networkManager.IsServer || _networkManager.IsClient))
        {
            ulong myId = _networkManager.LocalClientId;
            foreach (var kvp in _lobbySkins)
            {
                if (kvp.Key != myId && kvp.Value >= 0 && kvp.Value < (availableSkins != null ? availableSkins.Length : 0))
                {
                    squadSkinList.Add(kvp.Value);
                    if (squadSkinList.Count >= 3) break;
                }
            }
        }

        // Debug fill pads the list to three entries, using the list's current count as the slot
        // index. With one real teammate, debug slots 1 and 2 are used and slot 0 is skipped.
        if (_debugSquadActive && debugSquadTesting)
        {
            while (squadSkinList.Count < 3)
            {
                int dbgIdx = _debugRandomSkinIndices[squadSkinList.Count];
                if (dbgIdx >= 0 && dbgIdx < (availableSkins != null ? availableSkins.Length : 0))
                {
                    squadSkinList.Add(dbgIdx);
                }
                else
                {
                    squadSkinList.Add(UnityEngine.Random.Range(0, availableSkins != null ? availableSkins.Length : 1));
                }
            }
        }

        // Sockets 1 to 3 take list entries 0 to 2, each with a phase of i × 0.85 so the bobs stay
        // out of step. Sockets without an entry are hidden.
        for (int i = 1; i < 4; i++)
        {
            int listIdx = i - 1;
            if (listIdx < squadSkinList.Count && availableSkins != null)
            {
                int actualSkinIdx = squadSkinList[listIdx];
                ApplySkinToSocket(i, actualSkinIdx, i * 0.85f);
            }
            else
            {
                if (_squadSockets[i] != null)
                {
                    _squadSockets[i].SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Hides the socket when the skin index is out of range, the skin is null, or neither
    /// GetSpriteForSkin nor skin.skinSprite yields a sprite. The sprite is reassigned only when it
    /// differs from the current one.
    /// </summary>
    private void ApplySkinToSocket(int socketIndex, int skinIndex, float phaseOffset)
    {
        if (socketIndex < 0 || socketIndex >= 4 || _squadSockets[socketIndex] == null) return;

        if (availableSkins == null || skinIndex < 0 || skinIndex >= availableSkins.Length)
        {
            _squadSockets[socketIndex].SetActive(false);
            return;
        }

        SkinData skin = availableSkins[skinIndex];
        if (skin == null)
        {
            _squadSockets[socketIndex].SetActive(false);
            return;
        }

        Sprite activeSprite = GetSpriteForSkin(skinIndex);
        if (activeSprite == null)
        {
            activeSprite = skin.skinSprite;
        }

        if (activeSprite == null)
        {
            _squadSockets[socketIndex].SetActive(false);
            return;
        }

        _squadSockets[socketIndex].SetActive(true);

        if (_squadRenderers[socketIndex] != null)
        {
            if (_squadRenderers[socketIndex].sprite != activeSprite)
            {
                _squadRenderers[socketIndex].sprite = activeSprite;
            }
            _squadRenderers[socketIndex].sortingOrder = _squadSortingOrders[socketIndex];
        }

        float idleAmp = 0.018f;
        // Squash-and-stretch idle: with a base scale of 1 and bob at its peak of 0.018, x becomes
        // 1 − 0.0072 = 0.9928 and y becomes 1.018. The base scale never drops below 0.5.
        float bob = Mathf.Sin(Time.time * 2.2f + phaseOffset) * idleAmp;
        
        float baseScale = Mathf.Max(0.5f, skin.scaleMultiplier);
        Vector3 targetScale = new Vector3(
            baseScale * (1.0f - bob * 0.4f),
            baseScale * (1.0f + bob * 1.0f),
            baseScale
        );
        _squadSockets[socketIndex].transform.localScale = targetScale;

        // Recomputes the same resting position as Setup3DMenuCameraAndSquad each frame and adds
        // bob × 0.05, at most about 0.0009 units of vertical drift.
        Vector3 basePos = (squadPositions != null && socketIndex < squadPositions.Length)
                          ? squadPositions[socketIndex]
                          : new Vector3(0f, 0.95f, 0f);
                          
        float customHeight = (squadHeights != null && socketIndex < squadHeights.Length)
                             ? squadHeights[socketIndex]
                             : basePos.y;
                             
        basePos.y = customHeight + squadGlobalHeightOffset + (bob * 0.05f);
        
        _squadSockets[socketIndex].transform.position = basePos;
        _squadSockets[socketIndex].transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Stops the loop source whenever it is playing; this method never starts it.
    /// </summary>
    private void UpdateMenuLoopAudio()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying)
        {
            _menuLoopAudio.Stop();
        }
    }

    /// <summary>
    /// A saved index within range is used and any other index falls back to 0. Without a profile or
    /// skins, SelectedSkinIndex is left as it is, but the callsign is refreshed either way.
    /// </summary>
    private void RestoreSelectedOperator()
    {
        if (EconomyManager.Profile != null && availableSkins != null && availableSkins.Length > 0)
        {
            int savedIdx = EconomyManager.Profile.selectedOperatorIndex;
            if (savedIdx >= 0 && savedIdx < availableSkins.Length)
            {
                SelectedSkinIndex = savedIdx;
            }
            else
            {
                SelectedSkinIndex = 0;
            }
        }
        UpdateCallsignFromSelection();
    }

    /// <summary>
    /// The callsign is the selected operator's base name in upper case; an invalid or null
    /// selection gives "OPERATIVE".
    /// </summary>
    private void UpdateCallsignFromSelection()
    {
        if (availableSkins != null && SelectedSkinIndex >= 0 && SelectedSkinIndex < availableSkins.Length && availableSkins[SelectedSkinIndex] != null)
        {
            Callsign = availableSkins[SelectedSkinIndex].GetBaseOperatorName().ToUpper();
        }
        else
        {
            Callsign = "OPERATIVE";
        }
    }
}
