/*
 * Drives one global URP post-processing volume and the scene fog every frame, so the picture
 * follows the current biome, the time of day and the local player's health. Awake registers the
 * singleton, makes sure a Volume with a profile and six effect overrides exists, and seeds the
 * smoothed state with daytime Outskirts values. Each Update first finds a usable camera, then
 * rebuilds the target settings for the biome and clock, moves the smoothed settings a fraction
 * toward them, and adds a separately smoothed saturation penalty from health. ApplySettingsToURP
 * then writes the result into the volume components and RenderSettings. SetBiome only changes
 * which target gets built, so the visible change arrives over later frames.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Атмосфера трассы: плавная смена цветокоррекции, тумана, виньетирования, зерна и хроматических аберраций
/// между биомами с учетом времени суток и здоровья локального игрока.
/// </summary>
public class HighwayAtmosphere : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake; a later instance destroys its own GameObject.
    /// </summary>
    public static HighwayAtmosphere Instance { get; private set; }

    [Header("--- НАСТРОЙКИ СМЕШИВАНИЯ ---")]
    [Tooltip("Скорость плавного перехода между палитрами биомов")]
    public float biomeTransitionSpeed = 2.0f;

    /// <summary>
    /// Component references are filled once by GetOrCreateEffects and then rewritten every frame by
    /// ApplySettingsToURP.
    /// </summary>
    private Volume _postProcessVolume;
    private ColorAdjustments _colorAdjustments;
    private Vignette _vignette;
    private FilmGrain _filmGrain;
    private ChromaticAberration _chromaticAberration;
    private LiftGammaGain _liftGammaGain;
    private LensDistortion _lensDistortion;

    /// <summary>
    /// Camera that had post-processing turned on. EnsureCameraSetup replaces it when it goes
    /// missing, becomes inactive or turns out to be a preview camera.
    /// </summary>
    private Camera _targetCamera;
    private UniversalAdditionalCameraData _cameraData;

    // Текущие сглаженные параметры для Lerp
    private BiomeVisualSettings _currentSettings;
    /// <summary>
    /// Rebuilt from scratch every Update, so the value seeded in Awake only matters until the first
    /// frame.
    /// </summary>
    private BiomeVisualSettings _targetSettings;
    /// <summary>
    /// Until SetBiome is called this holds the enum's zero value, which decides the target from the
    /// first Update on, whatever Awake seeded.
    /// </summary>
    private BiomeType _currentBiome;
    /// <summary>
    /// Saturation offset from low health, eased toward its target on its own timer so health steps
    /// don't snap the picture.
    /// </summary>
    private float _smoothHealthSaturationDelta = 0f;

    public BiomeType CurrentBiome => _currentBiome;

    /// <summary>
    /// The volume and its effects must exist before any Update, because ApplySettingsToURP writes
    /// into the stored component references.
    /// </summary>
    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);

        InitializeVolume();
        GetOrCreateEffects();

        // Дефолтные настройки старта (Окраины)
        _currentSettings = GetBiomeSettings(BiomeType.Outskirts, 12f);
        _targetSettings = _currentSettings;
    }

    /// <summary>
    /// Задает текущий биом.
    /// </summary>
    public void SetBiome(BiomeType newBiome)
    {
        // Setting the same biome again is a no-op, and a change does not restart or reset the
        // blend.
        if (_currentBiome != newBiome)
        {
            _currentBiome = newBiome;
        }
    }

    /// <summary>
    /// Reuses an existing Volume on this object or adds one. Making it global lets it apply
    /// wherever the camera is. Priority 999 puts it above volumes with a lower priority when URP
    /// blends them. A profile is created at runtime when none is assigned.
    /// </summary>
    private void InitializeVolume()
    {
        _postProcessVolume = GetComponent<Volume>();
        if (_postProcessVolume == null)
        {
            _postProcessVolume = gameObject.AddComponent<Volume>();
        }
        _postProcessVolume.isGlobal = true;
        _postProcessVolume.priority = 999;
        _postProcessVolume.weight = 1.0f;

        if (_postProcessVolume.profile == null)
        {
            _postProcessVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        }
    }

    /// <summary>
    /// TryGet returns an override that already sits in the profile. Otherwise Add creates one with
    /// no parameter overridden, and each value only takes effect once Override is called on it here
    /// or in ApplySettingsToURP.
    /// </summary>
    private void GetOrCreateEffects()
    {
        VolumeProfile profile = _postProcessVolume.profile;

        if (!profile.TryGet(out _colorAdjustments))
        {
            _colorAdjustments = profile.Add<ColorAdjustments>(false);
        }
        if (!profile.TryGet(out _vignette))
        {
            _vignette = profile.Add<Vignette>(false);
        }
        if (!profile.TryGet(out _filmGrain))
        {
            _filmGrain = profile.Add<FilmGrain>(false);
        }
        if (!profile.TryGet(out _chromaticAberration))
        {
            _chromaticAberration = profile.Add<ChromaticAberration>(false);
        }
        if (!profile.TryGet(out _liftGammaGain))
        {
            _liftGammaGain = profile.Add<LiftGammaGain>(false);
        }
        if (!profile.TryGet(out _lensDistortion))
        {
            _lensDistortion = profile.Add<LensDistortion>(false);
        }

        // Setting active forces each override on, even if a reused profile held it disabled.
        _colorAdjustments.active = true;
        _vignette.active = true;
        _filmGrain.active = true;
        // Grain type and lens distortion are fixed once here; Update never touches them again.
        _filmGrain.type.Override(FilmGrainLookup.Medium1);
        _chromaticAberration.active = true;
        _liftGammaGain.active = true;
        _lensDistortion.active = true;
        _lensDistortion.intensity.Override(-0.15f);
        _lensDistortion.scale.Override(1.02f);
    }

    /// <summary>
    /// Фиксированные параметры оттенков и контраста для каждого биома днем и ночью.
    /// </summary>
    private BiomeVisualSettings GetBiomeSettings(BiomeType type, float time)
    {
        // Hours from 20 through 5 count as night, wrapping over midnight. For example, 4.5 and 20
        // give night values, while 19.99 and 12 give day values.
        bool isNight = time >= 20f || time <= 5f;

        BiomeVisualSettings setting = new BiomeVisualSettings();

        // No default case, so a biome not listed returns a freshly constructed BiomeVisualSettings
        // with none of these fields set.
        switch (type)
        {
            case BiomeType.Outskirts:
                // Синеватая трава и желтоватое болезненное небо.
                setting.exposure = isNight ? -0.1f : 0.05f;
                setting.contrast = 22f;
                setting.saturation = -28f; // Резко обезвоженная, анемичная карта
                // Заливка: синеватый холод накатывает на пасмурные луга.
                setting.colorFilter = isNight ? new Color(0.68f, 0.75f, 0.72f) : new Color(0.78f, 0.85f, 0.80f);
                // For lift, gamma and gain, x, y and z shift the red, green and blue channels, and
                // w is a shift applied to all of them; every biome here leaves w at 0.
                setting.lift = new Vector4(-0.03f, 0.02f, 0.02f, 0f); // Зелено-голубые подъемы
                setting.gamma = new Vector4(0f, -0.01f, 0.01f, 0f); // Легкое сокращение красных примесей
                setting.gain = Vector4.zero;
                setting.vignetteIntensity = 0.35f;
                setting.grainIntensity = 0.25f;
                setting.chromaticIntensity = 0.10f;
                setting.fogColor = isNight ? new Color(0.02f, 0.03f, 0.04f) : new Color(0.68f, 0.76f, 0.72f);
                setting.fogDensity = 0.016f;
                break;

            case BiomeType.Underpass:
                // Темный бетонный тоннель.
                setting.exposure = isNight ? -0.75f : -0.5f; // Крайнее затемнение бетонного лабиринта
                setting.contrast = 45f; // Жесткий контраст
                setting.saturation = -55f; // Практически серая картинка
                // The Underpass filter is the same day and night; only exposure and fog change
                // with the clock.
                setting.colorFilter = new Color(0.2f, 0.38f, 0.55f); // Основа - мрачная синь и графит
                setting.lift = new Vector4(-0.12f, -0.06f, 0.02f, 0f); // Глубокие черные тени
                setting.gamma = new Vector4(-0.08f, -0.03f, 0.05f, 0f);
                setting.gain = new Vector4(-0.05f, 0f, 0.05f, 0f);
                setting.vignetteIntensity = 0.55f; // Угнетающая темная оправа
                setting.grainIntensity = 0.45f; // Грубый пленочный шум подземки
                setting.chromaticIntensity = 0.35f;
                setting.fogColor = isNight ? new Color(0.01f, 0.02f, 0.03f) : new Color(0.25f, 0.36f, 0.42f);
                setting.fogDensity = 0.035f;
                break;

            case BiomeType.BackwaterTown:
                // Провинциальный городок: светлый, тихий, послеполуденный.
                setting.exposure = isNight ? 0.0f : 0.1f; // Умеренная экспозиция
                setting.contrast = 20f;
                setting.saturation = -20f; // Мягко-блеклая подложка
                // Заливка: теплая охра днем, сиреневатый холод ночью
                setting.colorFilter = isNight ? new Color(0.65f, 0.6f, 0.68f) : new Color(0.9f, 0.85f, 0.78f);
                setting.lift = new Vector4(0.02f, 0f, 0.02f, 0f);
                setting.gamma = Vector4.zero;
                setting.gain = Vector4.zero;
                setting.vignetteIntensity = 0.30f; // Едва заметное виньетирование
                setting.grainIntensity = 0.20f;
                setting.chromaticIntensity = 0.08f;
                setting.fogColor = isNight ? new Color(0.03f, 0.025f, 0.04f) : new Color(0.72f, 0.68f, 0.62f);
                setting.fogDensity = 0.022f;
                break;

            case BiomeType.AridDesert:
                // Засушливая пустыня: щедрое солнце и перегретый камень.
                setting.exposure = isNight ? 0.25f : 0.3f; // Резкая яркость полуденной инсоляции
                setting.contrast = 30f;
                setting.saturation = 15f; // Повышенная насыщенность
                // Заливка: нагретый песок днем, холодная синева ночью
                setting.colorFilter = isNight ? new Color(0.8f, 0.85f, 1.0f) : new Color(1.0f, 0.88f, 0.6f);
                setting.lift = new Vector4(-0.04f, -0.01f, 0.06f, 0f);
                setting.gamma = new Vector4(0.02f, 0.01f, -0.02f, 0f);
                setting.gain = new Vector4(0.1f, 0.06f, -0.02f, 0f);
                setting.vignetteIntensity = 0.22f; // Легкое затенение контуров
                setting.grainIntensity = 0.12f; // Чистая картинка почти без зерна
                setting.chromaticIntensity = 0.05f;
                setting.fogColor = isNight ? new Color(0.04f, 0.035f, 0.05f) : new Color(0.88f, 0.78f, 0.58f);
                setting.fogDensity = 0.020f; // Умеренно прозрачный воздух
                break;

            case BiomeType.LowlandMarsh:
                // Мрачные низинные болота: циан и охра, широкая тенистая полоса.
                setting.exposure = isNight ? -0.2f : -0.1f; // Сдавленные, заболоченные светы
                setting.contrast = 28f;
                setting.saturation = -35f; // Отсыревшая, блеклая поверхность
                // Заливка: зеленоватая сырость
                setting.colorFilter = isNight ? new Color(0.48f, 0.6f, 0.52f) : new Color(0.6f, 0.7f, 0.52f);
                setting.lift = new Vector4(-0.02f, 0.03f, -0.01f, 0f);
                setting.gamma = new Vector4(0f, 0.02f, 0f, 0f);
                setting.gain = Vector4.zero;
                setting.vignetteIntensity = 0.38f; // Мрачная оправа трясины
                setting.grainIntensity = 0.28f;
                setting.chromaticIntensity = 0.15f;
                setting.fogColor = isNight ? new Color(0.015f, 0.025f, 0.02f) : new Color(0.45f, 0.55f, 0.46f);
                setting.fogDensity = 0.038f; // Серо-зеленая взвесь болот
                break;

            case BiomeType.Southshore:
                // Теплое южное побережье: терракота и прогретый воздух.
                setting.exposure = isNight ? 0.1f : 0.4f;
                setting.contrast = 32f;
                setting.saturation = 22f; // Насыщенные теплые тона
                // Заливка: теплая терракота и солнечный свет
                setting.colorFilter = isNight ? new Color(0.9f, 0.78f, 0.65f) : new Color(1.0f, 0.88f, 0.62f);
                setting.lift = new Vector4(0.04f, 0.01f, -0.03f, 0f); // Подъем красных и зеленых теней
                setting.gamma = new Vector4(0.05f, 0.02f, -0.02f, 0f);
                setting.gain = new Vector4(0.1f, 0.06f, 0f, 0f);
                setting.vignetteIntensity = 0.20f; // Легкое виньетирование
                setting.grainIntensity = 0.10f; // Гладкая картинка
                setting.chromaticIntensity = 0.06f;
                setting.fogColor = isNight ? new Color(0.04f, 0.03f, 0.025f) : new Color(0.92f, 0.8f, 0.52f);
                setting.fogDensity = 0.012f; // Прогретый полуденный воздух
                break;
        }

        return setting;
    }

    /// <summary>
    /// Order matters: the camera is checked first, then both blends run, and only then are the
    /// values written, so each frame pushes fully updated numbers.
    /// </summary>
    private void Update()
    {
        EnsureCameraSetup();

        // ПЛАВНОЕ СМЕШИВАНИЕ ПАЛИТРЫ, КОНТРАСТА И ТУМАНА
        float localTime = DayNightCycle.Instance != null ? DayNightCycle.Instance.LocalTime : 12f;
        _targetSettings = GetBiomeSettings(_currentBiome, localTime);

        // Each frame closes the same fraction of the remaining gap, so values approach the target
        // gradually and never land on it at a fixed moment. With speed 2 at 60 fps the factor is
        // about 0.033, and after one second about 13% of the original gap is left.
        float dt = Time.deltaTime * biomeTransitionSpeed;
        
        _currentSettings.exposure = Mathf.Lerp(_currentSettings.exposure, _targetSettings.exposure, dt);
        _currentSettings.contrast = Mathf.Lerp(_currentSettings.contrast, _targetSettings.contrast, dt);
        _currentSettings.saturation = Mathf.Lerp(_currentSettings.saturation, _targetSettings.saturation, dt);
        _currentSettings.colorFilter = Color.Lerp(_currentSettings.colorFilter, _targetSettings.colorFilter, dt);
        _currentSettings.lift = Vector4.Lerp(_currentSettings.lift, _targetSettings.lift, dt);
        _currentSettings.gamma = Vector4.Lerp(_currentSettings.gamma, _targetSettings.gamma, dt);
        _currentSettings.gain = Vector4.Lerp(_currentSettings.gain, _targetSettings.gain, dt);
        _currentSettings.vignetteIntensity = Mathf.Lerp(_currentSettings.vignetteIntensity, _targetSettings.vignetteIntensity, dt);
        _currentSettings.grainIntensity = Mathf.Lerp(_currentSettings.grainIntensity, _targetSettings.grainIntensity, dt);
        _currentSettings.chromaticIntensity = Mathf.Lerp(_currentSettings.chromaticIntensity, _targetSettings.chromaticIntensity, dt);
        _currentSettings.fogColor = Color.Lerp(_currentSettings.fogColor, _targetSettings.fogColor, dt);
        _currentSettings.fogDensity = Mathf.Lerp(_currentSettings.fogDensity, _targetSettings.fogDensity, dt);

        // ЭФФЕКТ ЗДОРОВЬЯ ПЕРСОНАЖА: ОБЕСЦВЕЧИВАНИЕ ПРИ НИЗКОМ HP
        float healthSaturationDelta = 0f;
        // Only the owning local player counts. The maxHP check keeps the division below away from
        // zero.
        if (PlayerCombat.LocalInstance != null && PlayerCombat.LocalInstance.IsOwner && PlayerCombat.LocalInstance.maxHP > 0.1f)
        {
            float hpRatio = Mathf.Clamp01(PlayerCombat.LocalInstance.currentHP.Value / PlayerCombat.LocalInstance.maxHP);
            // Two bands with a step at each edge. At 10% HP, severity 0.4 gives -85 + 35·0.4 =
            // -71, and at 25% it gives -50. Just above 25% the value drops to about -35. At 40%,
            // -35 + 25·0.6 = -20. Above 50% there is no penalty. The smoothing below softens these
            // steps.
            if (hpRatio <= 0.25f)
            {
                float severity = hpRatio / 0.25f;
                healthSaturationDelta = Mathf.Lerp(-85f, -50f, severity);
            }
            else if (hpRatio <= 0.5f)
            {
                float severity = (hpRatio - 0.25f) / 0.25f;
                healthSaturationDelta = Mathf.Lerp(-35f, -10f, severity);
            }
        }
        // Eases at 3.5 per second, faster than the default biome blend speed of 2, so health
        // reacts sooner than a biome change.
        _smoothHealthSaturationDelta = Mathf.Lerp(_smoothHealthSaturationDelta, healthSaturationDelta, Time.deltaTime * 3.5f);

        ApplySettingsToURP();
    }

    /// <summary>
    /// Привязывает постпроцессинг профиль к рендер-камере Universal Render Pipeline.
    /// </summary>
    public void SetTargetCamera(Camera cam)
    {
        // A null camera is ignored and the previous target is kept.
        if (cam == null) return;
        _targetCamera = cam;
        _cameraData = cam.GetUniversalAdditionalCameraData();
        if (_cameraData != null)
        {
            _cameraData.renderPostProcessing = true;
            // A mask of -1 sets every bit, so volumes on any layer, this one included, affect the
            // camera.
            _cameraData.volumeLayerMask = -1; 
        }
    }

    /// <summary>
    /// Acts only when the current camera is missing, inactive or a preview. Objects whose name
    /// contains "Preview" or that sit under a WeaponModelPreviewGenerator count as previews. The
    /// order tried is the local player's camera, then Camera.main, then any other camera in the
    /// scene.
    /// </summary>
    private void EnsureCameraSetup()
    {
        if (_targetCamera == null || !_targetCamera.gameObject.activeInHierarchy || 
            _targetCamera.name.Contains("Preview") || 
            _targetCamera.GetComponentInParent<WeaponModelPreviewGenerator>() != null)
        {
            if (PlayerController.LocalCamera != null && PlayerController.LocalCamera.gameObject.activeInHierarchy)
            {
                _targetCamera = PlayerController.LocalCamera;
            }
            else
            {
                _targetCamera = Camera.main;
            }

            // Extra fallback search among all active cameras in scene
            if (_targetCamera == null || _targetCamera.name.Contains("Preview") || 
                _targetCamera.GetComponentInParent<WeaponModelPreviewGenerator>() != null)
            {
                _targetCamera = null;
                // With FindObjectsSortMode.None the order is not defined, so when several cameras
                // qualify, which one is taken is not fixed.
                Camera[] allCams = FindObjectsByType<Camera>(FindObjectsSortMode.None);
                foreach (Camera cam in allCams)
                {
                    if (cam != null && !cam.name.Contains("Preview") && 
                        cam.GetComponentInParent<WeaponModelPreviewGenerator>() == null)
                    {
                        _targetCamera = cam;
                        break;
                    }
                }
            }

            // If nothing qualified, the target stays null and the whole search, scene scan
            // included, runs again next frame.
            if (_targetCamera != null)
            {
                _cameraData = _targetCamera.GetUniversalAdditionalCameraData();
                if (_cameraData != null)
                {
                    _cameraData.renderPostProcessing = true;
                    _cameraData.volumeLayerMask = -1;
                }
            }
        }
    }

    /// <summary>
    /// Each component is null-checked before writing. Override also marks the parameter as
    /// overridden, so these values replace the defaults.
    /// </summary>
    private void ApplySettingsToURP()
    {
        if (_colorAdjustments != null)
        {
            _colorAdjustments.postExposure.Override(_currentSettings.exposure);
            _colorAdjustments.contrast.Override(_currentSettings.contrast);
            // The health penalty is added here rather than stored in the blended settings, and the
            // sum is kept within -100 to 100. Example: Outskirts at -28 plus a -85 penalty gives
            // -113, which is clamped to -100.
            _colorAdjustments.saturation.Override(Mathf.Clamp(_currentSettings.saturation + _smoothHealthSaturationDelta, -100f, 100f));
            _colorAdjustments.colorFilter.Override(_currentSettings.colorFilter);
        }

        if (_liftGammaGain != null)
        {
            _liftGammaGain.lift.Override(_currentSettings.lift);
            _liftGammaGain.gamma.Override(_currentSettings.gamma);
            _liftGammaGain.gain.Override(_currentSettings.gain);
        }

        if (_vignette != null)
        {
            // Intensities are clamped to 0 to 1; every biome value already falls inside that
            // range.
            _vignette.intensity.Override(Mathf.Clamp01(_currentSettings.vignetteIntensity));
        }

        if (_filmGrain != null)
        {
            _filmGrain.intensity.Override(Mathf.Clamp01(_currentSettings.grainIntensity));
        }

        if (_chromaticAberration != null)
        {
            _chromaticAberration.intensity.Override(Mathf.Clamp01(_currentSettings.chromaticIntensity));
        }

        // Fog is switched on every frame, so code elsewhere that turns it off is undone on the
        // next frame. The fog mode is left as the scene set it, and fogDensity only has an effect
        // in the exponential modes.
        RenderSettings.fog = true;
        RenderSettings.fogColor = _currentSettings.fogColor;
        RenderSettings.fogDensity = _currentSettings.fogDensity;
    }
}
