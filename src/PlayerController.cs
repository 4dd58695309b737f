/*
 * Drives the locally owned networked player. Each frame, Update reads mouse and movement input,
 * turns the body, and moves a CharacterController using smoothed velocity, stamina, slides, jumps,
 * gravity and a forward Z limit. LateUpdate then builds the camera's local pose from lean, tilt,
 * inertia, head bob, step and landing springs, hit flinch, explosion shake and concussion sway.
 * OnNetworkSpawn must run first on the owner: it creates the camera, listener, concussion audio
 * source and overlay texture that the per-frame methods use. Non-owner instances skip that setup,
 * and Update, LateUpdate and OnGUI return early for them.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Unity.Netcode;

/// <summary>
/// The CharacterController is guaranteed here, but _cc is only fetched in the owner branch of
/// OnNetworkSpawn, so remote copies never hold it.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class PlayerController : NetworkBehaviour
{
    // ==========================================
    // КЛАССОВЫЕ СПЕЦИАЛЬНОСТИ БОЙЦОВ
    // ==========================================
    [Header("Class Alignment")]
    public OperatorClass currentOperatorClass = OperatorClass.Breacher;

    [Header("Movement Speeds (Set by Skin)")]
    public float walkSpeed = 3.0f;
    public float sprintSpeed = 4.5f;
    public float crouchSpeed = 1.5f;
    public float slideSpeed = 6.2f;
    /// <summary>
    /// strafeSlowdown is the multiplier for pure sideways input. It blends toward 1 as input turns
    /// forward, or toward backwardSlowdown as it turns backward.
    /// </summary>
    public float strafeSlowdown = 0.85f;
    public float backwardSlowdown = 0.75f;

    [Header("Physics (Auto-scaled)")]
    public float gravity = -18.0f;
    public float jumpForce = 5.5f;
    /// <summary>
    /// While grounded, any negative vertical speed is replaced by this value so the controller
    /// keeps pressing into the ground and stays grounded on slopes.
    /// </summary>
    public float groundedDownForce = -8f;
    /// <summary>
    /// Rewritten by ApplySkinMetrics. The crouch and slide collider heights in HandleMovement are
    /// 0.52 and 0.38 of this value.
    /// </summary>
    [HideInInspector] public float baseColliderHeight = 2.0f;
    [HideInInspector] public float baseColliderRadius = 0.4f;

    [Header("Stamina System (Set by Skin)")]
    public float maxStamina = 100f;
    public float staminaDrain = 18f;
    public float staminaRegen = 12f;
    public float jumpStaminaCost = 15f;
    public float slideStaminaCost = 20f;
    /// <summary>
    /// Filled to maxStamina on spawn and clamped to 0..maxStamina at the end of every
    /// HandleMovement frame.
    /// </summary>
    public float currentStamina;
    /// <summary>
    /// Uses hysteresis: it turns on when stamina hits 0 and turns off only once stamina is back to
    /// 25% of max (25 with the default 100). While on, it blocks sprinting and speeds up idle
    /// breathing.
    /// </summary>
    [HideInInspector] public bool isStaminaExhausted = false;
    /// <summary>
    /// Set to 1 second by every stamina spend. Regeneration only starts once HandleMovement has
    /// counted it down to zero.
    /// </summary>
    private float _staminaRegenDelayTimer = 0f;

    [Header("Jump Mechanics")]
    public float jumpCooldown = 2.5f;
    /// <summary>
    /// The Time.time value before which a new jump is refused; each jump sets it jumpCooldown
    /// seconds ahead.
    /// </summary>
    private float _nextJumpTime = 0f;

    [Header("Camera & Look")]
    public float mouseSensitivity = 1.8f;
    public float upDownRange = 85f;

    /// <summary>
    /// Camera local heights above the player pivot. ApplySkinMetrics replaces them with fractions
    /// of the skin height.
    /// </summary>
    [HideInInspector] public float normalHeight = 1.8f;
    [HideInInspector] public float crouchHeight = 1.0f;
    [HideInInspector] public float slideHeight = 0.65f;

    [Header("Tactical Camera FX")]
    public float leanDistance = 0.4f;
    public float leanAngle = 12f;

    [Header("== Dynamic FOV Modifiers ==")]
    [Tooltip("На сколько градусов сужается FOV при открытии тактических интерфейсов")]
    public float inventoryFovZoom = 10f;
    
    [Tooltip("Смещение FOV при обычной ходьбе / движении")]
    public float walkFovOffset = 2f;
    
    [Tooltip("Смещение FOV при спринте (ускорение)")]
    public float sprintFovOffset = 6f;
    
    [Tooltip("Смещение FOV в присяде")]
    public float crouchFovOffset = -3f;
    
    [Tooltip("Смещение FOV при скольжении / подкате")]
    public float slideFovOffset = 8f;
    
    [Tooltip("Скорость плавного перехода угла обзора камеры")]
    public float fovTransitionSpeed = 8f;

    [Header("== Тактическая обвязка и Реалистичная Инерция ==")]
    [Tooltip("Плавность разгона в эйро (чем выше, тем быстрее набираем ход)")]
    public float tacticalAcceleration = 4.8f;
    [Tooltip("Плавность торможения (меньше значение создает вес тела через затухание)")]
    public float tacticalDeceleration = 6.2f;
    [Tooltip("Сила потери импульса при резкой смене направления (A/D или прыжок назад)")]
    public float directionChangeInertia = 5.5f;
    [Tooltip("Сила наклона корпуса вперед или назад в ответ на разгон и резкое торможение")]
    public float bodyInertiaPitchMultiplier = 1.6f;
    [Tooltip("Сила крена корпуса для имитации наваливания в стороны")]
    public float bodyInertiaRollMultiplier = 2.2f;
    [Tooltip("Глубина физического проседания камеры на каждом шаге ног в забеге")]
    public float stepImpactDipDepth = 0.045f;
    [Tooltip("Скорость возвращения пружины камеры вверх после шага ногой")]
    public float stepImpactSpringSpeed = 14f;

    [Header("Tarkov Camera Sway & Bobbing")]
    public float bobSpeed = 8.8f;
    public float bobAmountX = 0.052f;
    public float bobAmountY = 0.038f;
    public float strafeTiltAngle = 3.2f;
    public float mouseTiltAngle = 2.0f;
    public float tiltSmoothing = 8f;
    public float airControlFactor = 0.25f;

    [Header("Landing Impact & Spring FX")]
    public float landingImpactMultiplier = 0.032f;
    public float maxLandingCompression = 0.24f;
    public float springRecoverySpeed = 8f;
    /// <summary>
    /// Defaults to 1 so the remaining/total ratios never divide by zero before the first
    /// concussion; TriggerConcussion keeps it at 0.1 or more.
    /// </summary>
    private float _concussionTotalDuration = 1f;
    private float _concussionMaxPower = 1f;
    private Vector3 _explosionShakeOffset = Vector3.zero;
    private float _explosionShakeDuration = 0.5f;
    private float _explosionShakeIntensity = 0.4f;
    
    /// <summary>
    /// Head-bob offset eased toward the per-frame bob target. Its x is added to camera x and its y
    /// to camera height.
    /// </summary>
    private Vector2 _smoothBobVector = Vector2.zero;
    /// <summary>
    /// Grounded state from the previous movement frame, compared with the current one to detect a
    /// landing.
    /// </summary>
    private bool _wasGrounded = true;

    /// <summary>
    /// Player's chosen FOV, kept within 50..115 by OnNetworkSpawn and SetBaseFOV. All dynamic FOV
    /// targets are offsets from it.
    /// </summary>
    private float _baseCameraFOV = 75f;
    /// <summary>
    /// Hit kick in degrees: x is added to camera pitch and y to yaw. Both camera paths decay it
    /// toward zero at rate 12.
    /// </summary>
    private Vector2 _hitKickAngle = Vector2.zero;

    // ==========================================
    // LOCAL SINGLETON ACCESSORS
    // ==========================================
    public static PlayerController LocalInstance { get; private set; }
    public static Camera LocalCamera { get; private set; }
    public static AudioListener LocalAudioListener { get; private set; }
    /// <summary>
    /// Reset to false and 0 at the start of the boundary step in every HandleMovement frame, then
    /// set again if the player is too far ahead of allies.
    /// </summary>
    public static bool IsTetherWarningActive { get; private set; } = false;
    public static float TetherDistanceExcess { get; private set; } = 0f;

    /// <summary>
    /// Null on non-owner copies, because _cam is only created in the owner branch of
    /// OnNetworkSpawn.
    /// </summary>
    public Camera ActiveCamera => _cam;
    
    public float CurrentLeanPos => _currentLeanPos;
    public float CurrentLeanRot => _currentLeanRot;
    /// <summary>
    /// Reports false whenever _cc was never fetched, which is the case on non-owner copies.
    /// </summary>
    public bool IsGrounded => _cc != null && _cc.isGrounded;
    public float VerticalVelocity => _velocity.y;
    /// <summary>
    /// Horizontal speed only: vertical motion is kept separately in _velocity.
    /// </summary>
    public float CurrentSpeed => _currentMoveVelocity.magnitude;

    public float GetCurrentSlideDuration()
    {
        return currentOperatorClass == OperatorClass.Breacher ? BREACHER_SLIDE_DURATION : BASE_SLIDE_DURATION;
    }

    public void SetOperatorClass(OperatorClass newClass)
    {
        currentOperatorClass = newClass;
    }

    /// <summary>
    /// Adds 35% of maxStamina, clears exhaustion and skips the regen delay. With max 100, stamina
    /// 10 becomes 45, and 80 is clamped to 100.
    /// </summary>
    public void TriggerAdrenalineRush()
    {
        _staminaRegenDelayTimer = 0f;
        isStaminaExhausted = false;
        currentStamina = Mathf.Clamp(currentStamina + (maxStamina * 0.35f), 0f, maxStamina);
    }

    /// <summary>
    /// Same effect as TriggerAdrenalineRush.
    /// </summary>
    public void ResetStaminaDelayOnKill()
    {
        TriggerAdrenalineRush();
    }

    private CharacterController _cc;
    private Camera _cam;
    private PlayerCombat _combat;
    private PlayerSoundManager _soundManager;
    private RetroTerminalVisuals _retroVisuals;

    private float _verticalRotation = 0f;
    /// <summary>
    /// Only the y component is used here, for gravity and jumps; horizontal motion lives in
    /// _currentMoveVelocity.
    /// </summary>
    private Vector3 _velocity;
    private Vector3 _currentMoveVelocity;
    /// <summary>
    /// Holds the per-second change of _currentMoveVelocity (an acceleration), written by
    /// HandleMovement and read by HandleTacticalCamera for body pitch and roll.
    /// </summary>
    private Vector3 _lastMoveVelocity;

    /// <summary>
    /// StartSlide clears the other two flags, a slide ends into crouching, and being downed forces
    /// crouching every frame.
    /// </summary>
    public bool isCrouching = false;
    public bool isSprinting = false;
    public bool isSliding = false;

    private float _slideTimer = 0f;
    private const float BASE_SLIDE_DURATION = 0.75f;
    private const float BREACHER_SLIDE_DURATION = 1.35f;

    /// <summary>
    /// Fixed when the slide starts, so steering input has no effect until the slide ends.
    /// </summary>
    private Vector3 _slideDirection;
    private float _targetHeight;
    /// <summary>
    /// Eased toward _targetHeight each tactical camera frame; HandleMenuCamera holds it where it
    /// was.
    /// </summary>
    private float _currentCameraHeight;

    /// <summary>
    /// _bobTimer is the bob phase in radians, advanced by speed. _bobWeight fades bobbing in and
    /// out between 0 and 1.
    /// </summary>
    private float _bobTimer = 0f;
    private float _bobWeight = 0f;
    private float _breathTimer = 0f;

    private float _currentLeanPos = 0f;
    private float _currentLeanRot = 0f;
    private float _currentStrafeTilt = 0f;
    private float _currentMouseTilt = 0f;
    private float _currentAccelPitch = 0f;
    private float _currentAccelRoll = 0f;
    private float _flinchIntensity = 0f;

    /// <summary>
    /// Raw mouse X and strafe input cached by Update for the roll tilt in LateUpdate; zeroed while
    /// a menu is open.
    /// </summary>
    private float _mouseXFrame = 0f;
    private float _inputXFrame = 0f;

    /// <summary>
    /// Planar distance walked since the last step; compared with a threshold to fire step dips,
    /// sounds and distance stats.
    /// </summary>
    private float _stepDistanceCounter = 0f;
    private Vector3 _lastFlatPos = Vector3.zero;
    private float _stepSpringOffset = 0f;

    private float _landingOffset = 0f;
    /// <summary>
    /// Vertical speed from the previous frame. On the landing frame it still holds the last
    /// airborne speed, which sets the landing impact.
    /// </summary>
    private float _lastVerticalVelocity = 0f;
    private float _airTime = 0f;

    private AudioSource _concussionAudioSource = null;
    private float _concussionRemainingTime = 0f;
    private float _concussionSwayPhase = 0f;
    private float _explosionShakeTimer = 0f;
    /// <summary>
    /// A 2x2 white texture, tinted by GUI.color in OnGUI to draw the concussion flash.
    /// </summary>
    private Texture2D _concussionOverlayTex = null;

    public override void OnNetworkSpawn()
    {
        // All setup is owner-only, so remote player copies get no camera, listener or effects.
        if (IsOwner)
        {
            LocalInstance = this;
            _cc = GetComponent<CharacterController>();
            _combat = GetComponent<PlayerCombat>();
            _soundManager = GetComponent<PlayerSoundManager>();

            currentStamina = maxStamina;
            isStaminaExhausted = false;

            // PHASE 1: SAFE CAMERA & LISTENER ARCHITECTURE SWITCHING (PREVENTS BLACK SCREEN)
            // 1. Remove all existing scene AudioListeners except the main menu one
            AudioListener[] existingListeners = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
            // Removes only the AudioListener components, not their GameObjects, leaving the menu
            // camera's listener plus the one added below as the candidates for the active
            // listener.
            foreach (AudioListener al in existingListeners)
            {
                if (al != null && al.gameObject.name != "MainMenuCamera")
                {
                    Destroy(al);
                }
            }

            // 2. Untag scene cameras other than the main menu camera
            Camera[] allCams = FindObjectsByType<Camera>(FindObjectsSortMode.None);
            // Clearing other MainCamera tags lets Camera.main resolve to the player camera instead
            // of a scene camera.
            foreach (Camera cam in allCams)
            {
                if (cam != null && cam.gameObject.name != "MainMenuCamera" && cam.CompareTag("MainCamera"))
                {
                    cam.tag = "Untagged";
                }
            }
            
            // Create dedicated local player camera container
            GameObject camObj = new GameObject("PlayerLocalCamera");
            // This tag is overwritten just below, depending on whether the game is active.
            camObj.tag = "MainCamera"; // Configures gameplay camera via code
            _cam = camObj.AddComponent<Camera>();
            _cam.depth = 0; 
            LocalCamera = _cam;

            // 3. Create fresh AudioListener
            AudioListener listener = camObj.AddComponent<AudioListener>();
            LocalAudioListener = listener;

            // 4. Set parent to trap local root to guarantee tracking
            camObj.transform.SetParent(transform);

            // 5. Enable only while the game is active
            bool isGameActiveNow = NetworkMenu.IsGameActive;
            // Camera and listener mirror the game-active flag. Update re-applies them, along with
            // the tag, whenever the flag changes.
            _cam.enabled = isGameActiveNow;
            listener.enabled = isGameActiveNow;

            if (isGameActiveNow)
            {
                camObj.tag = "MainCamera";
                if (HighwayAtmosphere.Instance != null) HighwayAtmosphere.Instance.SetTargetCamera(_cam);
            }
            else
            {
                camObj.tag = "Untagged";
            }

            // The near plane of 0.03 sits close to the eye so nearby geometry is less likely to be
            // clipped at the lowered crouch and slide heights.
            _cam.nearClipPlane = 0.03f;
            _cam.farClipPlane = 1000f;
            _cam.useOcclusionCulling = true;

            _concussionAudioSource = camObj.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the concussion sound fully 2D, so its loudness does not
            // depend on where the camera is.
            _concussionAudioSource.spatialBlend = 0f;
            _concussionAudioSource.playOnAwake = false;
            _concussionAudioSource.loop = false;

            _concussionOverlayTex = new Texture2D(2, 2);
            _concussionOverlayTex.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
            _concussionOverlayTex.Apply();

            // Enable URP post-processing on the player camera
            UniversalAdditionalCameraData camData = _cam != null ? _cam.GetUniversalAdditionalCameraData() : null;
            if (camData != null)
            {
                camData.renderPostProcessing = true;
                // -1 sets every layer bit, so volumes on any layer affect this camera.
                camData.volumeLayerMask = -1; // Capture ALL global volumes in the scene for city/highway atmosphere
            }

            // Dynamic URP Highway & Night Sky Atmosphere binding
            if (HighwayAtmosphere.Instance != null)
            {
                HighwayAtmosphere.Instance.SetTargetCamera(_cam);
            }

            // Low-res 90s CRT terminal visuals
            _retroVisuals = camObj.AddComponent<RetroTerminalVisuals>();
            _retroVisuals.targetHorizontalResolution = 640;
            _retroVisuals.lock16x9Aspect = true;
            _retroVisuals.ditherIntensity = 0.10f;
            _retroVisuals.ditherPixelScale = 1;
            _retroVisuals.blackCrush = 0f;
            _retroVisuals.contrastBoost = 0f;
            _retroVisuals.phosphorGrid = 0.1f;
            _retroVisuals.vignetteDepth = 0.1f;

            // PHASE 2: FIELD OF VIEW FROM THE PLAYER PROFILE
            if (EconomyManager.Profile != null && EconomyManager.Profile.fieldOfView >= 50f)
            {
                _baseCameraFOV = Mathf.Clamp(EconomyManager.Profile.fieldOfView, 50f, 115f);
            }
            else
            {
                _baseCameraFOV = 75f;
            }
            _cam.fieldOfView = _baseCameraFOV;

            // Camera height starts at the standing height with no easing, so the first frame does
            // not slide up from zero.
            _targetHeight = normalHeight;
            _currentCameraHeight = normalHeight;
            camObj.transform.localPosition = new Vector3(0f, _targetHeight, 0f);

            // Damage flinch is driven by the HP network variable; OnNetworkDespawn removes this
            // subscription.
            _combat.currentHP.OnValueChanged += OnHealthChanged;
            // Seeds the step-distance reference so the first walking frame does not count the
            // distance from the world origin.
            _lastFlatPos = new Vector3(transform.position.x, 0f, transform.position.z);
            _currentMoveVelocity = Vector3.zero;
            _lastMoveVelocity = Vector3.zero;
        }
    }

    public override void OnNetworkDespawn()
    {
        if (IsOwner)
        {
            // Clears the statics only if they still refer to this player. LocalAudioListener is
            // cleared unconditionally.
            if (LocalInstance == this) LocalInstance = null;
            if (LocalCamera == _cam) LocalCamera = null;
            LocalAudioListener = null;
            if (_combat != null) _combat.currentHP.OnValueChanged -= OnHealthChanged;
        }
    }

    /// <summary>
    /// Ignored for non-owners and for players who are dead but not downed. A new call restarts the
    /// effect and replaces the clip. Duration comes from the clip length (at least 0.1 s) and power
    /// is clamped to 0.15..1.6. For example, power 0.5 with profile volume 0.8 gives a volume of
    /// 0.8 × 0.575 = 0.46.
    /// </summary>
    public void TriggerConcussion(AudioClip clip, float power)
    {
        if (!IsOwner || clip == null) return;
        if (_combat != null && _combat.currentHP.Value <= 0f && !_combat.isDowned.Value) return;

        float duration = Mathf.Max(0.1f, clip.length);
        _concussionTotalDuration = duration;
        _concussionRemainingTime = duration;
        _concussionMaxPower = Mathf.Clamp(power, 0.15f, 1.6f);

        float vol = EconomyManager.Profile != null ? EconomyManager.Profile.concussionVol : 1f;

        if (_concussionAudioSource != null)
        {
            _concussionAudioSource.Stop();
            _concussionAudioSource.clip = clip;
            _concussionAudioSource.volume = Mathf.Clamp01(vol * Mathf.Clamp01(power * 1.15f));
            _concussionAudioSource.Play();
        }
    }

    public void TriggerExplosionShake(float duration, float intensity)
    {
        if (!IsOwner) return;

        // Each call replaces any running shake. Duration is kept at 0.1 s or more to avoid
        // dividing by zero in the decay ratio. Intensity is used as given.
        _explosionShakeDuration = Mathf.Max(0.1f, duration);
        _explosionShakeTimer = _explosionShakeDuration;
        _explosionShakeIntensity = intensity;
    }

    public float BaseFOV => _baseCameraFOV;

    /// <summary>
    /// Only stores the base value. The camera eases toward it in LateUpdate instead of jumping.
    /// </summary>
    public void SetBaseFOV(float newFov)
    {
        _baseCameraFOV = Mathf.Clamp(newFov, 50f, 115f);
    }

    /// <summary>
    /// Derives collider and camera sizes from the skin sprite. For height 2.0 and width 1.0, the
    /// collider is 2.0 tall with radius 0.35, and the camera sits at 1.76 standing, 1.04 crouched
    /// and 0.76 sliding. Collider height never drops below 1.2, but camera heights follow the raw
    /// height.
    /// </summary>
    public void ApplySkinMetrics(float spriteHeight, float spriteWidth)
    {
        baseColliderHeight = Mathf.Max(1.2f, spriteHeight);
        baseColliderRadius = Mathf.Clamp(spriteWidth * 0.35f, 0.25f, 0.55f);

        normalHeight = spriteHeight * 0.88f;
        crouchHeight = spriteHeight * 0.52f;
        slideHeight = spriteHeight * 0.38f;

        // Without _cc (before owner spawn or on remote copies) only the fields are stored; the
        // collider is left as it is.
        if (_cc != null)
        {
            _cc.height = baseColliderHeight;
            _cc.radius = baseColliderRadius;
            // Centering at half height keeps the collider's bottom on the transform pivot.
            _cc.center = new Vector3(0, baseColliderHeight * 0.5f, 0);
        }

        _targetHeight = normalHeight;
        _currentCameraHeight = normalHeight;
        if (_cam != null)
        {
            _cam.transform.localPosition = new Vector3(0f, normalHeight, 0f);
        }
    }

    /// <summary>
    /// Only damage of 2 HP or more causes a flinch; heals and smaller hits are ignored. Intensity
    /// is 0.35 per HP clamped to 3..12, so 5 damage gives 3, 20 gives 7 and 50 gives 12. It then
    /// decays in HandleTacticalCamera.
    /// </summary>
    private void OnHealthChanged(float previousValue, float newValue)
    {
        if (newValue < previousValue)
        {
            float damageTaken = previousValue - newValue;
            if (damageTaken >= 2f)
            {
                _flinchIntensity = Mathf.Clamp(damageTaken * 0.35f, 3f, 12f);
            }
        }
    }

    private void Update()
    {
        if (!IsOwner) return;

        // PHASE 3: SHARP ACTIVE LIFECYCLE SWITCHING & AUDIO DEFENSE
        bool isGameActiveNow = NetworkMenu.IsGameActive;
        // Runs only when the game-active flag differs from the camera state, so tags and the
        // atmosphere binding are applied once per switch.
        if (_cam != null && _cam.enabled != isGameActiveNow)
        {
            _cam.enabled = isGameActiveNow;
            if (LocalAudioListener != null) LocalAudioListener.enabled = isGameActiveNow;

            if (isGameActiveNow)
            {
                _cam.gameObject.tag = "MainCamera";
                if (HighwayAtmosphere.Instance != null) HighwayAtmosphere.Instance.SetTargetCamera(_cam);
            }
            else
            {
                _cam.gameObject.tag = "Untagged";
            }
        }

        if (!isGameActiveNow) return;

        // The global match-lost flag is consulted only once the combat component exists.
        bool matchIsLost = _combat != null && PlayerCombat.IsMatchLost.Value;

        bool anyUIOpen = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || 
                         TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || matchIsLost;

        // While any menu is open there is no look input, horizontal speed decays at the
        // deceleration rate, and gravity still applies, so the player cannot freeze in mid-air.
        if (anyUIOpen)
        {
            _mouseXFrame = 0f;
            _inputXFrame = 0f;
            _currentMoveVelocity = Vector3.Lerp(_currentMoveVelocity, Vector3.zero, Time.deltaTime * tacticalDeceleration);

            if (_cc.isGrounded && _velocity.y < 0f) _velocity.y = groundedDownForce;
            _velocity.y += gravity * Time.deltaTime;
            _cc.Move((_currentMoveVelocity + _velocity) * Time.deltaTime);
            return;
        }

        // Look runs before movement so this frame's yaw is already in transform.right and forward
        // when the movement direction is built.
        HandleLook();
        HandleMovement();
    }

    /// <summary>
    /// LateUpdate runs after Update, so the camera pose reflects this frame's movement and look
    /// values.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsOwner || !NetworkMenu.IsGameActive) return;

        bool matchIsLost = _combat != null && PlayerCombat.IsMatchLost.Value;
        bool anyUIOpen = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || 
                         TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || matchIsLost;

        if (anyUIOpen)
        {
            HandleMenuCamera(anyUIOpen);
            return;
        }

        HandleTacticalCamera();
    }

    /// <summary>
    /// Menu-time camera: lean, tilt, inertia, bob and hit kick ease to zero with no step, landing,
    /// flinch or shake. Concussion sway keeps playing. FOV narrows to base minus 15, never below
    /// 35, while an inventory, shop or mod grid is open, so base 75 gives 60 and base 50 gives 35.
    /// For the escape menu or a lost match it returns to the base FOV.
    /// </summary>
    private void HandleMenuCamera(bool anyUIOpen)
    {
        if (_cam == null) return;

        _currentLeanPos = Mathf.Lerp(_currentLeanPos, 0f, Time.deltaTime * 9f);
        _currentLeanRot = Mathf.Lerp(_currentLeanRot, 0f, Time.deltaTime * 9f);
        _currentStrafeTilt = Mathf.Lerp(_currentStrafeTilt, 0f, Time.deltaTime * tiltSmoothing);
        _currentMouseTilt = Mathf.Lerp(_currentMouseTilt, 0f, Time.deltaTime * tiltSmoothing);
        _currentAccelPitch = Mathf.Lerp(_currentAccelPitch, 0f, Time.deltaTime * 8f);
        _currentAccelRoll = Mathf.Lerp(_currentAccelRoll, 0f, Time.deltaTime * 8f);
        _smoothBobVector = Vector2.Lerp(_smoothBobVector, Vector2.zero, Time.deltaTime * 10f);
        _hitKickAngle = Vector2.Lerp(_hitKickAngle, Vector2.zero, Time.deltaTime * 12f);

        float swayUiYaw = 0f;
        float swayUiPitch = 0f;
        float zoomCloseness = 0f;
        float zoomFovDecay = 0f;

        if (_concussionRemainingTime > 0f)
        {
            _concussionRemainingTime -= Time.deltaTime;
            // The menu path shapes the concussion fade with a power of 1.4, while the tactical
            // path uses SmoothStep. Only one path runs per frame, so the timer is decremented
            // once.
            float remainingNorm = Mathf.Pow(Mathf.Clamp01(_concussionRemainingTime / _concussionTotalDuration), 1.4f);
            float currentIntensity = remainingNorm * _concussionMaxPower;

            _concussionSwayPhase += Time.deltaTime * Mathf.Lerp(1.8f, 5.5f, currentIntensity);
            swayUiYaw = Mathf.Sin(_concussionSwayPhase * 0.85f) * 4.2f * currentIntensity;
            swayUiPitch = Mathf.Cos(_concussionSwayPhase * 0.65f) * 5f * currentIntensity;
            zoomCloseness = Mathf.Sin(_concussionSwayPhase * 1.15f) * 6.5f * currentIntensity;
            zoomFovDecay = Mathf.Sin(_concussionSwayPhase * 1.4f) * 4.5f * currentIntensity;
        }

        // Anchor camera securely to player root without top-level parent destruction
        _cam.transform.localPosition = new Vector3(_currentLeanPos, _currentCameraHeight, 0f);
        float finalRollUi = _currentLeanRot + _currentStrafeTilt + _currentMouseTilt + _currentAccelRoll + zoomCloseness;
        // Euler takes (pitch, yaw, roll). The x term sums pitch contributions, including
        // swayUiYaw, and y holds swayUiPitch plus the kick.
        Quaternion finalRotationUi = Quaternion.Euler(_verticalRotation + _currentAccelPitch + swayUiYaw + _hitKickAngle.x, swayUiPitch + _hitKickAngle.y, finalRollUi);
        _cam.transform.localRotation = finalRotationUi;

        bool isGridMenuOpen = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen;
        float minZoomFovLimit = Mathf.Max(35f, _baseCameraFOV - 15f);
        float targetUiFov = isGridMenuOpen ? (minZoomFovLimit + zoomFovDecay) : (_baseCameraFOV + zoomFovDecay);
        _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, targetUiFov, Time.deltaTime * fovTransitionSpeed);
    }

    private void HandleLook()
    {
        // Profile sensitivity replaces the inspector value whenever a profile exists.
        float sensToUse = EconomyManager.Profile != null ? EconomyManager.Profile.mouseSens : mouseSensitivity;

        if (_concussionRemainingTime > 0f)
        {
            float remainingNorm = Mathf.Clamp01(_concussionRemainingTime / _concussionTotalDuration);
            // Concussion slows aiming by up to 28%. Right after a power-1 hit the factor is 0.72;
            // halfway through it is 0.86.
            sensToUse *= Mathf.Lerp(1.0f, 0.72f, remainingNorm * Mathf.Clamp01(_concussionMaxPower));
        }

        _mouseXFrame = Input.GetAxisRaw("Mouse X");
        float mouseX = _mouseXFrame * sensToUse;
        float mouseY = Input.GetAxisRaw("Mouse Y") * sensToUse;

        if (_combat != null && _combat.isADS)
        {
            float hfl_adsSens = _combat != null ? _combat.GetActiveAdsSensitivityMultiplier() : 
                                (EconomyManager.Profile != null ? EconomyManager.Profile.adsSens1x : 1.0f);

            mouseX *= hfl_adsSens;
            mouseY *= hfl_adsSens;
        }
        else if (_combat != null && _combat.isReady)
        {
            mouseX *= 0.85f;
            mouseY *= 0.85f;
        }

        // Moving the mouse up lowers the stored pitch, which tilts the camera up. The pitch is
        // clamped to ±upDownRange and applied only to the camera, while yaw turns the whole body.
        _verticalRotation -= mouseY;
        _verticalRotation = Mathf.Clamp(_verticalRotation, -upDownRange, upDownRange);
        transform.Rotate(0, mouseX, 0);
    }

    public bool IsMoving()
    {
        // The threshold of 0.05 on squared speed means about 0.22 m/s.
        return _currentMoveVelocity.sqrMagnitude > 0.05f;
    }

    private void HandleMovement()
    {
        // A downed player is forced into crouch each frame and cannot toggle it or slide.
        if (_combat != null && _combat.isDowned.Value)
        {
            isCrouching = true;
            isSprinting = false;
            isSliding = false;
        }
        else if (Input.GetKeyDown(KeyCode.LeftControl) || PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Crouch))
        {
            // Crouch while sprinting faster than walkSpeed × 1.1 (3.3 by default) with at least
            // slideStaminaCost stamina starts a slide. Otherwise the key toggles crouch, and it
            // does nothing during a slide.
            if (isSprinting && _currentMoveVelocity.magnitude > walkSpeed * 1.1f && !isSliding && currentStamina >= slideStaminaCost)
            {
                StartSlide();
            }
            else if (!isSliding)
            {
                isCrouching = !isCrouching;
            }
        }

        float horizontal = 0f;
        float vertical = 0f;
        
        // Bound keys come first. The raw axes are read only when no bound key gives any input, so
        // the two sources are never added together.
        if (PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.MoveForward)) vertical += 1f;
        if (PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.MoveBackward)) vertical -= 1f;
        if (PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.MoveRight)) horizontal += 1f;
        if (PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.MoveLeft)) horizontal -= 1f;

        if (Mathf.Approximately(horizontal, 0f) && Mathf.Approximately(vertical, 0f))
        {
            horizontal = Input.GetAxisRaw("Horizontal");
            vertical = Input.GetAxisRaw("Vertical");
        }

        _inputXFrame = horizontal;
        float currentInputY = vertical;
        // Normalizing keeps diagonals from being faster; W+D becomes about (0.707, 0.707).
        Vector2 inputVector = new Vector2(_inputXFrame, currentInputY).normalized;
        bool isPushingInput = inputVector.sqrMagnitude > 0.01f;

        bool weaponAimingLock = _combat != null && (_combat.isReady || _combat.isADS);
        bool isWantingToSprint = (Input.GetKey(KeyCode.LeftShift) || PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.Sprint)) && 
                                 isPushingInput && !weaponAimingLock && !isStaminaExhausted && !isCrouching;
        // Sprinting also requires stamina above zero and no slide in progress. StartSlide clears
        // it as well.
        isSprinting = isWantingToSprint && currentStamina > 0f && !_combat.isDowned.Value && !isSliding;

        Vector3 targetSpeedVector = Vector3.zero;

        // Slide speed eases from slideSpeed (6.82 for Breacher) down to crouchSpeed along
        // SmoothStep. For a non-Breacher halfway through, that is (6.2 + 1.5) / 2 = 3.85. Slides
        // drain 1.5 × staminaDrain, which is 27 per second by default.
        if (isSliding)
        {
            _slideTimer += Time.deltaTime;
            float dur = GetCurrentSlideDuration();
            float progress = _slideTimer / dur;
            float currentSlideSpeed = Mathf.Lerp(currentOperatorClass == OperatorClass.Breacher ? (slideSpeed * 1.1f) : slideSpeed, crouchSpeed, Mathf.SmoothStep(0f, 1f, progress));
            targetSpeedVector = _slideDirection * currentSlideSpeed;
            currentStamina -= staminaDrain * 1.5f * Time.deltaTime;
            _staminaRegenDelayTimer = 1.0f;

            // A slide ends in crouch once its duration passes, or right away if the weapon is
            // readied or aimed.
            if (_slideTimer >= dur || weaponAimingLock)
            {
                isSliding = false;
                isCrouching = true;
            }
        }
        else
        {
            float finalSpeed = isCrouching ? crouchSpeed : (isSprinting ? sprintSpeed : walkSpeed);
            if (isPushingInput)
            {
                float directionMultiplier = 1.0f;
                // Direction factor: pure forward 1.0, pure strafe 0.85, pure backward 0.75, and
                // forward-diagonal lerp(0.85, 1, 0.707), about 0.956.
                if (inputVector.y >= 0f)
                {
                    directionMultiplier = Mathf.Lerp(strafeSlowdown, 1.0f, inputVector.y);
                }
                else
                {
                    directionMultiplier = Mathf.Lerp(strafeSlowdown, backwardSlowdown, -inputVector.y);
                }
                finalSpeed *= directionMultiplier;
            }

            float liveHP = _combat.currentHP.Value;
            // Health slows movement: at 25 HP or less speed is 55%, at 50 HP or less 80%. Walking
            // forward at 40 HP gives 3.0 × 0.8 = 2.4.
            if (liveHP <= 25f)
            {
                finalSpeed *= 0.55f;
            }
            else if (liveHP <= 50f)
            {
                finalSpeed *= 0.80f;
            }

            if (_combat != null) { finalSpeed *= _combat.GetSpeedMultiplier(); }
            if (NetworkMenu.MutatorIncreasedSpeed) { finalSpeed *= 1.5f; }
            // The target velocity is built from body axes, so it follows the yaw applied in
            // HandleLook this frame.
            targetSpeedVector = (transform.right * inputVector.x + transform.forward * inputVector.y) * finalSpeed;
        }

        float targetAcceleration;
        if (targetSpeedVector.sqrMagnitude > 0.01f)
        {
            // A turn of more than 35° while moving faster than 1.2 m/s uses
            // directionChangeInertia. With no target input, tacticalDeceleration is used.
            if (Vector3.Angle(_currentMoveVelocity, targetSpeedVector) > 35f && _currentMoveVelocity.magnitude > 1.2f)
            {
                targetAcceleration = directionChangeInertia;
            }
            else
            {
                targetAcceleration = tacticalAcceleration;
            }
        }
        else
        {
            targetAcceleration = tacticalDeceleration;
        }

        if (!_cc.isGrounded)
        {
            // In the air every rate is scaled by airControlFactor, which is a quarter by default,
            // so mid-air steering is sluggish.
            targetAcceleration *= airControlFactor;
        }

        Vector3 prevMoveVelocity = _currentMoveVelocity;
        // Lerp with deltaTime × rate closes a fixed fraction of the gap each frame, about 8% at 60
        // fps with rate 4.8. If deltaTime × rate exceeds 1, Lerp clamps and the velocity snaps to
        // the target.
        _currentMoveVelocity = Vector3.Lerp(_currentMoveVelocity, targetSpeedVector, Time.deltaTime * targetAcceleration);
        // The Max guard avoids dividing by zero on a zero-length frame.
        _lastMoveVelocity = (_currentMoveVelocity - prevMoveVelocity) / Mathf.Max(0.0001f, Time.deltaTime);

        // Sprinting drains staminaDrain per second (18). Otherwise, after the 1 s delay, stamina
        // regenerates at 12/s while standing or crouching and at 12 × 0.45 = 5.4/s while walking.
        if (isSprinting && targetSpeedVector.magnitude > 0.1f)
        {
            currentStamina -= staminaDrain * Time.deltaTime;
            _staminaRegenDelayTimer = 1.0f;
        }
        else if (!isSliding && currentStamina < maxStamina)
        {
            if (_staminaRegenDelayTimer > 0f)
            {
                _staminaRegenDelayTimer -= Time.deltaTime;
            }
            else
            {
                float regenMult = targetSpeedVector.magnitude < 0.1f || isCrouching ? 1.0f : 0.45f;
                currentStamina += staminaRegen * regenMult * Time.deltaTime;
            }
        }
        currentStamina = Mathf.Clamp(currentStamina, 0f, maxStamina);

        // When stamina is between 0 and 25% of max, the exhaustion flag keeps its previous value.
        if (currentStamina <= 0f)
        {
            isStaminaExhausted = true;
        }
        else if (currentStamina >= maxStamina * 0.25f)
        {
            isStaminaExhausted = false;
        }

        // A jump needs no crouch, no aiming, the cooldown over (2.5 s by default), at least
        // jumpStaminaCost stamina and ground contact.
        bool canJump = !isCrouching && !weaponAimingLock && Time.time >= _nextJumpTime;
        if ((Input.GetButtonDown("Jump") || PlayerInputBindings.GetKeyDown(PlayerInputBindings.CombatAction.Jump)) && currentStamina >= jumpStaminaCost && canJump && _cc.isGrounded)
        {
            _velocity.y = jumpForce;
            currentStamina -= jumpStaminaCost;
            _staminaRegenDelayTimer = 1.0f;
            if (currentStamina <= 0f) isStaminaExhausted = true;
            _nextJumpTime = Time.time + jumpCooldown;

            if (_soundManager != null)
            {
                _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Jump, 1f);
            }
        }

        // A landing effect fires only after more than 0.2 s in the air. A fall speed of 10 gives a
        // dip of 0.32, clamped to 0.24, with sound intensity 1. A fall speed of 3 gives a 0.096
        // dip with intensity 0.45.
        bool groundedNow = _cc.isGrounded;
        if (!groundedNow)
        {
            _airTime += Time.deltaTime;
            _velocity.y += gravity * Time.deltaTime;
        }
        else
        {
            if (!_wasGrounded && _airTime > 0.2f)
            {
                float fallSpeed = Mathf.Abs(_lastVerticalVelocity);
                _landingOffset = Mathf.Clamp(fallSpeed * landingImpactMultiplier, 0.04f, maxLandingCompression);

                if (_soundManager != null)
                {
                    float landIntensity = Mathf.Clamp(fallSpeed / 10.0f, 0.45f, 1.0f);
                    _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Land, landIntensity);
                }
            }
            _airTime = 0f;

            // On a jump frame y is positive, so it is not replaced here and the jump survives its
            // first frame.
            if (_velocity.y < 0f)
            {
                _velocity.y = groundedDownForce;
            }
        }
        _lastVerticalVelocity = _velocity.y;
        _wasGrounded = groundedNow;

        Vector3 finalMove = (_currentMoveVelocity + _velocity) * Time.deltaTime;

        // Tactical Boundary Constraints: Protect the Blockade & Elastic Tether
        IsTetherWarningActive = false;
        TetherDistanceExcess = 0f;

        if (IsOwner)
        {
            float blockadeZ = float.MaxValue;
            if (HighwayManager.Instance != null)
            {
                blockadeZ = HighwayManager.Instance.safeZoneFrontZ.Value;
            }

            // Calculate elastic squad tether barrier if multiple players are in the session
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && NetworkManager.Singleton.ConnectedClientsList != null && NetworkManager.Singleton.ConnectedClientsList.Count > 1)
            {
                float tetherFrontZ = float.MaxValue;
                bool foundAlly = false;
                foreach (var c in NetworkManager.Singleton.ConnectedClientsList)
                {
                    if (c != null && c.ClientId != OwnerClientId && c.PlayerObject != null)
                    {
                        var otherCombat = c.PlayerObject.GetComponent<PlayerCombat>();
                        // Dead players who are not downed do not anchor the tether; downed ones
                        // still do.
                        if (otherCombat != null && otherCombat.currentHP.Value <= 0f && !otherCombat.isDowned.Value)
                        {
                            continue; 
                        }
                        // The minimum Z is the rearmost ally, and the tether is measured from that
                        // player.
                        tetherFrontZ = Mathf.Min(tetherFrontZ, c.PlayerObject.transform.position.z);
                        foundAlly = true;
                    }
                }

                if (foundAlly && tetherFrontZ < float.MaxValue)
                {
                    // With the rearmost ally at z = 50, the warning starts past 155 and movement
                    // stops at 170 unless the safe zone is nearer. TetherDistanceExcess is the
                    // full gap to that ally, so at z = 160 it is 110.
                    float dynamicTetherLimit = tetherFrontZ + 120.0f;
                    if (dynamicTetherLimit < blockadeZ)
                    {
                        blockadeZ = dynamicTetherLimit;
                    }

                    if (transform.position.z > tetherFrontZ + 105.0f)
                    {
                        IsTetherWarningActive = true;
                        TetherDistanceExcess = transform.position.z - tetherFrontZ;
                    }
                }
            }

            // Enforce hard stop at absolute frontmost tether boundary
            if (transform.position.z >= blockadeZ && finalMove.z > 0f)
            {
                finalMove.z = 0f;
                _currentMoveVelocity.z = Mathf.Min(0f, _currentMoveVelocity.z);
            }
        }

        _cc.Move(finalMove);

        float targetColliderHeight = isSliding ? baseColliderHeight * 0.38f : (isCrouching ? baseColliderHeight * 0.52f : baseColliderHeight);
        // The collider eases toward its target height and its center is recalculated so the feet
        // stay at the pivot. A gap of 0.01 or less is left alone.
        if (Mathf.Abs(_cc.height - targetColliderHeight) > 0.01f)
        {
            _cc.height = Mathf.Lerp(_cc.height, targetColliderHeight, Time.deltaTime * 10f);
            _cc.center = new Vector3(0, _cc.height * 0.5f, 0);
        }
    }

    private void StartSlide()
    {
        isSliding = true;
        isSprinting = false;
        isCrouching = false;
        _slideTimer = 0f;
        // The slide follows the current movement direction, or the body's forward when nearly
        // still, and keeps that direction for the whole slide.
        _slideDirection = _currentMoveVelocity.magnitude > 0.1f ? _currentMoveVelocity.normalized : transform.forward;

        // Slide cost is paid once here, on top of the per-second slide drain in HandleMovement.
        currentStamina -= slideStaminaCost;
        _staminaRegenDelayTimer = 1.0f;
        if (currentStamina <= 0f) isStaminaExhausted = true;

        if (_soundManager != null)
        {
            _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Vault, 1.0f);
        }
    }

    /// <summary>
    /// Builds the in-game camera pose each LateUpdate from state that HandleLook, HandleMovement
    /// and the public trigger methods wrote earlier in the frame.
    /// </summary>
    private void HandleTacticalCamera()
    {
        if (isSliding) _targetHeight = slideHeight;
        else if (isCrouching) _targetHeight = crouchHeight;
        else _targetHeight = normalHeight;

        _currentCameraHeight = Mathf.Lerp(_currentCameraHeight, _targetHeight, Time.deltaTime * 10f);

        float leanInput = 0f;
        if (Input.GetKey(KeyCode.Q) || PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.LeanLeft)) leanInput = -1f;
        // If both lean keys are held, right wins because it is checked last. Leaning is disabled
        // while sprinting or sliding.
        if (Input.GetKey(KeyCode.E) || PlayerInputBindings.GetKey(PlayerInputBindings.CombatAction.LeanRight)) leanInput = 1f;
        if (isSprinting || isSliding) leanInput = 0f;

        _currentLeanPos = Mathf.Lerp(_currentLeanPos, leanInput * leanDistance, Time.deltaTime * 9f);
        _currentLeanRot = Mathf.Lerp(_currentLeanRot, leanInput * -leanAngle, Time.deltaTime * 9f);

        float accelZ = Vector3.Dot(_lastMoveVelocity, transform.forward);
        float accelX = Vector3.Dot(_lastMoveVelocity, transform.right);

        // Acceleration tilts the view: speeding up forward at 10 m/s² gives a pitch target of -10
        // × 0.18 × 1.6 = -2.88°, clamped to ±3.5°. Roll is clamped to ±4°.
        float targetPitch = Mathf.Clamp(-accelZ * 0.18f * bodyInertiaPitchMultiplier, -3.5f, 3.5f);
        float targetRoll = Mathf.Clamp(-accelX * 0.15f * bodyInertiaRollMultiplier, -4.0f, 4.0f);

        _currentAccelPitch = Mathf.Lerp(_currentAccelPitch, targetPitch, Time.deltaTime * 7f);
        _currentAccelRoll = Mathf.Lerp(_currentAccelRoll, targetRoll, Time.deltaTime * 7f);

        // Roll tilts against the input, so strafing right with the default 3.2 gives a roll target
        // of -3.2°.
        float targetStrafeTilt = -(_inputXFrame * strafeTiltAngle);
        float targetMouseTilt = -(_mouseXFrame * mouseTiltAngle);

        if (isSliding)
        {
            targetStrafeTilt += 3.5f; 
        }

        _currentStrafeTilt = Mathf.Lerp(_currentStrafeTilt, targetStrafeTilt, Time.deltaTime * tiltSmoothing);
        _currentMouseTilt = Mathf.Lerp(_currentMouseTilt, targetMouseTilt, Time.deltaTime * tiltSmoothing);

        float currentSpeedMag = _currentMoveVelocity.magnitude;
        // Bobbing and step detection need ground contact, a speed above 0.15, a combat component,
        // not being downed and not sliding.
        bool isActuallySimulatingWalk = _cc.isGrounded && currentSpeedMag > 0.15f && _combat != null && !_combat.isDowned.Value && !isSliding;

        float targetBobWeight = isActuallySimulatingWalk ? 1.0f : 0f;
        _bobWeight = Mathf.Lerp(_bobWeight, targetBobWeight, Time.deltaTime * 8f);

        // With the defaults the references are 3 and 4.5. maxMovementRef always stays at least 0.5
        // above minMovementRef, so the sprint ratio never divides by a tiny span.
        float minMovementRef = Mathf.Max(0.5f, walkSpeed);
        float maxMovementRef = Mathf.Max(minMovementRef + 0.5f, sprintSpeed);

        if (_bobWeight > 0.01f)
        {
            // The bob phase rate follows speed: 1.5 m/s gives 5.2 × 0.5 = 2.6 rad/s, 3 m/s gives
            // 5.2, and 3.75 m/s, halfway to sprint, gives 6.8.
            float normVel = currentSpeedMag / minMovementRef;
            float adaptiveSpeed;
            if (currentSpeedMag <= minMovementRef)
            {
                adaptiveSpeed = 5.2f * normVel; 
            }
            else
            {
                float sprintNorm = Mathf.Clamp01((currentSpeedMag - minMovementRef) / Mathf.Max(0.1f, maxMovementRef - minMovementRef));
                adaptiveSpeed = Mathf.Lerp(5.2f, 8.4f, sprintNorm);
            }
            _bobTimer += Time.deltaTime * adaptiveSpeed;
        }

        Vector2 weightedBobVector = Vector2.zero;
        float targetTrackRollBob = 0f;

        if (_bobWeight > 0.01f)
        {
            float gaitMultiplier = Mathf.Clamp(currentSpeedMag / minMovementRef, 0.25f, 1.4f);
            float runModifier = isSprinting ? 1.45f : (isCrouching ? 0.65f : 1.15f);
            
            weightedBobVector.x = Mathf.Sin(_bobTimer) * (bobAmountX * _bobWeight * gaitMultiplier * runModifier);
            // (cos 2t − 1) / 2 ranges from -1 to 0, so the vertical bob only dips below eye
            // height, twice per side-to-side cycle.
            weightedBobVector.y = (Mathf.Cos(_bobTimer * 2f) - 1f) * 0.5f * (bobAmountY * _bobWeight * gaitMultiplier * runModifier);
            // Roll bob is not smoothed or stored. It is added straight into this frame's roll.
            targetTrackRollBob = Mathf.Sin(_bobTimer) * (_bobWeight * 1.35f * runModifier * gaitMultiplier);
        }

        // Idle breathing takes over once bobbing fades below half weight, and is faster and deeper
        // while exhausted.
        if (_bobWeight < 0.5f) 
        {
            float breathSpeed = isStaminaExhausted ? 4.5f : 2.0f;
            float breathIntensity = isStaminaExhausted ? 0.012f : 0.004f;
            
            _breathTimer += Time.deltaTime * breathSpeed;
            weightedBobVector.y += Mathf.Sin(_breathTimer) * breathIntensity;
        }

        _smoothBobVector = Vector2.Lerp(_smoothBobVector, weightedBobVector, Time.deltaTime * 12f);

        if (isActuallySimulatingWalk)
        {
            Vector3 currentFlatPos = new Vector3(transform.position.x, 0f, transform.position.z);
            float distanceCovered = Vector3.Distance(currentFlatPos, _lastFlatPos);
            _lastFlatPos = currentFlatPos;

            _stepDistanceCounter += distanceCovered;
            
            // Steps are counted by distance. At walkSpeed 3 the ratio is 1, giving thresholds of
            // 0.85 m crouched, 1.6 m sprinting and 1.25 m walking.
            float stepRatio = Mathf.Clamp(minMovementRef / 3.0f, 0.8f, 1.25f);
            float stepThreshold = isCrouching ? (0.85f * stepRatio) : (isSprinting ? (1.6f * stepRatio) : (1.25f * stepRatio));

            if (_stepDistanceCounter >= stepThreshold)
            {
                float dynamicForce = isSprinting ? 1.45f : (isCrouching ? 0.45f : 1.15f);
                float speedFrame = Mathf.Clamp(currentSpeedMag / minMovementRef, 0.75f, 1.35f);
                _stepSpringOffset = stepImpactDipDepth * dynamicForce * speedFrame;

                // Trigger movement step sounds sync with walking cadence
                if (_soundManager != null)
                {
                    float stepVolume = isSprinting ? 1.0f : (isCrouching ? 0.35f : 0.75f);
                    _soundManager.ExecuteStep(stepVolume, isCrouching);
                }

                if (EconomyManager.Instance != null)
                {
                    // Each detected step grants 10 to 30 money, since the integer Range excludes
                    // its upper bound, and reports the walked distance to the stats managers.
                    int earned = UnityEngine.Random.Range(10, 31);
                    EconomyManager.Instance.AddMoneyLocal(earned);
                }

                PlayerStatsManager.RecordDistance(_stepDistanceCounter);
                MatchDebriefManager.RegisterDistance(_stepDistanceCounter);

                // Any distance beyond the threshold is dropped rather than carried into the next
                // step.
                _stepDistanceCounter = 0f;
            }
        }
        else
        {
            // While not walking, the reference follows the player, so distance covered in the air
            // or while sliding is never counted later as a step.
            _lastFlatPos = new Vector3(transform.position.x, 0f, transform.position.z);
        }

        _stepSpringOffset = Mathf.Lerp(_stepSpringOffset, 0f, Time.deltaTime * stepImpactSpringSpeed);

        _landingOffset = Mathf.Lerp(_landingOffset, 0f, Time.deltaTime * springRecoverySpeed);

        // These factors multiply stored state every frame, so while aiming the tilts and springs
        // collapse to near zero within a few frames, not just a scaled copy.
        if (_combat != null && _combat.isADS)
        {
            _currentStrafeTilt *= 0.12f; 
            _currentMouseTilt *= 0.12f; 
            _smoothBobVector *= 0.08f; 
            targetTrackRollBob *= 0.08f; 
            _landingOffset *= 0.15f; 
            _stepSpringOffset *= 0.2f; 
        }
        else if (_combat != null && _combat.isReady)
        {
            _currentStrafeTilt *= 0.5f;
            _currentMouseTilt *= 0.5f;
            _smoothBobVector *= 0.5f;
            _stepSpringOffset *= 0.6f;
        }

        _flinchIntensity = Mathf.Lerp(_flinchIntensity, 0f, Time.deltaTime * 10f);
        // A new random offset within ±intensity is drawn every frame, giving jitter that decays at
        // rate 10.
        float flinchPitch = Random.Range(-_flinchIntensity, _flinchIntensity);
        float flinchYaw = Random.Range(-_flinchIntensity, _flinchIntensity);
        float flinchRoll = Random.Range(-_flinchIntensity, _flinchIntensity);

        if (_explosionShakeTimer > 0f)
        {
            _explosionShakeTimer -= Time.deltaTime;
            float decayProg = Mathf.Clamp01(_explosionShakeTimer / _explosionShakeDuration);
            float currentMag = decayProg * _explosionShakeIntensity;
            
            // Shake is re-randomized each frame at a magnitude that falls linearly to zero, and it
            // pulls the camera back along local z by 0.15 of that magnitude.
            _explosionShakeOffset = new Vector3(
                Random.Range(-1f, 1f) * currentMag,
                Random.Range(-1f, 1f) * currentMag,
                -0.15f * currentMag
            );
        }
        else
        {
            _explosionShakeOffset = Vector3.Lerp(_explosionShakeOffset, Vector3.zero, Time.deltaTime * 15f);
        }

        float swayYaw = 0f;
        float swayPitch = 0f;
        float zoomCloseness = 0f;
        float zoomFovDecay = 0f;

        if (_concussionRemainingTime > 0f)
        {
            _concussionRemainingTime -= Time.deltaTime;
            float remainingNorm = Mathf.Clamp01(_concussionRemainingTime / _concussionTotalDuration);
            float currentIntensity = Mathf.SmoothStep(0f, 1f, remainingNorm) * _concussionMaxPower;

            _concussionSwayPhase += Time.deltaTime * (3.5f + currentIntensity * 2.5f);
            
            zoomCloseness = Mathf.Sin(_concussionSwayPhase * 1.7f) * 8.5f * currentIntensity;
            swayYaw = Mathf.Cos(_concussionSwayPhase * 1.3f) * 5.0f * currentIntensity;
            swayPitch = Mathf.Sin(_concussionSwayPhase * 0.9f) * 6.0f * currentIntensity;
            zoomFovDecay = Mathf.Sin(_concussionSwayPhase * 2.2f) * 4.5f * currentIntensity;

            // Over the last 15% of the concussion the sound fades linearly. At 7.5% remaining its
            // volume is half of profile volume × power, capped at 1.
            if (_concussionAudioSource != null && _concussionAudioSource.isPlaying && remainingNorm < 0.15f)
            {
                float vol = EconomyManager.Profile != null ? EconomyManager.Profile.concussionVol : 1f;
                _concussionAudioSource.volume = Mathf.Clamp01(vol * _concussionMaxPower * (remainingNorm / 0.15f));
            }
        }

        Vector3 finalCamLocalPos = new Vector3(
            _currentLeanPos + _smoothBobVector.x,
            _currentCameraHeight + _smoothBobVector.y - _landingOffset - _stepSpringOffset,
            0f
        ) + _explosionShakeOffset;
        _cam.transform.localPosition = finalCamLocalPos;

        _hitKickAngle = Vector2.Lerp(_hitKickAngle, Vector2.zero, Time.deltaTime * 12f);
        float finalRoll = _currentLeanRot + _currentStrafeTilt + _currentMouseTilt + _currentAccelRoll + targetTrackRollBob + flinchRoll + zoomCloseness;
        // Euler takes (pitch, yaw, roll). Flinch, sway and hit kick are added on top of the pitch
        // stored by HandleLook, so they never change the aim value itself.
        Quaternion finalRotation = Quaternion.Euler(_verticalRotation + _currentAccelPitch + flinchPitch + swayYaw + _hitKickAngle.x, flinchYaw + swayPitch + _hitKickAngle.y, finalRoll);
        _cam.transform.localRotation = finalRotation;

        if (_cam != null)
        {
            // While aiming, this method leaves fieldOfView alone. Otherwise the first matching
            // state wins in the order slide, sprint, crouch, walk, so sprinting at base 75 targets
            // 81.
            if (_combat == null || !_combat.isADS)
            {
                float targetMoveFov = zoomFovDecay;
                if (isSliding) targetMoveFov += slideFovOffset;
                else if (isSprinting) targetMoveFov += sprintFovOffset;
                else if (isCrouching) targetMoveFov += crouchFovOffset;
                else if (IsMoving() && _cc.isGrounded) targetMoveFov += walkFovOffset;

                float finalFov = _baseCameraFOV + targetMoveFov;
                _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, finalFov, Time.deltaTime * fovTransitionSpeed);
            }
        }
    }

    /// <summary>
    /// Draws a pulsing cream flash during concussion. Its alpha is remaining^1.5 × 0.42 × power ×
    /// pulse, so a fresh power-1 hit peaks at 0.42 and halfway through reaches about 0.15 before
    /// the pulse.
    /// </summary>
    private void OnGUI()
    {
        if (!IsOwner || !NetworkMenu.IsGameActive || _concussionRemainingTime <= 0f) return;

        float remainingNorm = Mathf.Clamp01(_concussionRemainingTime / _concussionTotalDuration);
        float pulse = 0.85f + Mathf.Sin(Time.time * 10f) * 0.15f;
        float alpha = Mathf.Pow(remainingNorm, 1.5f) * 0.42f * _concussionMaxPower * pulse;

        if (alpha > 0.005f && _concussionOverlayTex != null)
        {
            // The GUI matrix and color are reset for the full-screen rect and then restored, so
            // other OnGUI drawing is not affected.
            Matrix4x4 originalMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            Color origColor = GUI.color;
            
            GUI.color = new Color(0.96f, 0.93f, 0.86f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _concussionOverlayTex, ScaleMode.StretchToFill);
            
            GUI.color = origColor;
            GUI.matrix = originalMatrix;
        }
    }

    public void TriggerHitFlinch(float damage, bool hitArmor)
    {
        if (!IsOwner) return;

        // Armor softens the hit. 30 damage without armor gives a magnitude of 12, an upward kick
        // of 7.2 to 13.2 degrees, a sideways kick within ±8.4, and a flinch of at least 9.
        float flinchMagnitude = hitArmor ? Mathf.Clamp(damage * 0.18f, 1.8f, 6.5f) : Mathf.Clamp(damage * 0.4f, 3.0f, 16.0f);
        float kickX = -Random.Range(flinchMagnitude * 0.6f, flinchMagnitude * 1.1f);
        float kickY = Random.Range(-flinchMagnitude * 0.7f, flinchMagnitude * 0.7f);
        // Kicks add to any kick not yet decayed, so rapid hits stack before the camera pulls back.
        _hitKickAngle += new Vector2(kickX, kickY);
        _flinchIntensity = Mathf.Max(_flinchIntensity, flinchMagnitude * 0.75f);
    }

    public void ApplyRecoil(float vRecoil, float hRecoil)
    {
        // Vertical recoil shifts the stored pitch itself, so it stays until the player moves the
        // mouse. The next HandleLook re-clamps it to ±upDownRange.
        _verticalRotation -= vRecoil;
        float hRecoilNudge = Random.Range(-hRecoil, hRecoil);
        // Horizontal recoil is a random yaw nudge within ±hRecoil applied to the whole body.
        transform.Rotate(0, hRecoilNudge, 0);
    }
}
