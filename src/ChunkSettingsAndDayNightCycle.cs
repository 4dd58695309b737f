/*
 * Two scene components for the highway. ChunkSettings gives each chunk a two-way NavMeshLink
 * across the seam at its forward edge, so agents can path into the next chunk, and hands out its
 * lane X positions sorted left to right. DayNightCycle advances a 0–24 hour clock every frame. It
 * drives the directional light, ambient light, fog colour and fog particles from gradients built
 * once from a server-chosen seed, and raises an event when night starts or ends. The server owns
 * the start time and seed through network variables and pushes its clock every 180 frames. Clients
 * run their own clock and snap to the server only when drift exceeds 1.5 hours.
 */
using System;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// The attribute makes Unity keep a link component on the object, so SetupBoundaryLink normally
/// finds one; its AddComponent branch only covers objects where none is present.
/// </summary>
[RequireComponent(typeof(Unity.AI.Navigation.NavMeshLink))]
public class ChunkSettings : MonoBehaviour
{
    [Header("--- НАСТРОЙКИ ПОЛОС ---")]
    [Tooltip("Координаты X для спавна машин в мировом пространстве дороги.")]
    public float[] lanes = new float[] { -5.5f, -3.3f, -1.2f, 1.2f, 3.3f, 5.5f };

    [Header("--- СШИВКА NAVMESH НА СТЫКАХ ---")]
    [Tooltip("Длина чанка (должна совпадать с HighwayManager)")]
    public float chunkLength = 50f;
    [Tooltip("Ширина зоны перехода (во всю дорогу)")]
    public float bridgeWidth = 16f;

    private Unity.AI.Navigation.NavMeshLink _link;

    /// <summary>
    /// Runs on every instance, so each spawned chunk configures its link as soon as it exists; the
    /// context menu entry reruns the same setup in the editor.
    /// </summary>
    private void Awake()
    {
        SetupBoundaryLink();
    }

    [ContextMenu("Настроить мост стыка (NavMeshLink)")]
    public void SetupBoundaryLink()
    {
        _link = GetComponent<Unity.AI.Navigation.NavMeshLink>();
        if (_link == null) 
        {
            _link = gameObject.AddComponent<Unity.AI.Navigation.NavMeshLink>();
        }

        // Мост на стыке чанков: две точки с Z по обе стороны границы,
        // ширина во всю дорогу — двусторонний линк соединяет NavMesh соседних чанков.
        float halfLength = chunkLength * 0.5f;
        // The two points sit 0.8 units either side of the forward edge at local Z = chunkLength /
        // 2. With the default 50 that is Z 24.2 and 25.8, so the link touches this chunk's NavMesh
        // and the next chunk's.
        _link.startPoint = new Vector3(0f, 0.15f, halfLength - 0.8f);
        _link.endPoint = new Vector3(0f, 0.15f, halfLength + 0.8f);
        _link.width = bridgeWidth;
        _link.bidirectional = true;
        _link.area = 0; // Walkable
        // autoUpdate makes the link follow its transform, which matters because the highway
        // teleports and flips chunks when it reuses them.
        _link.autoUpdate = true;
    }

    public float[] GetNormalizedWorldLanes()
    {
        // Null or empty lanes fall back to the same six defaults as the field initialiser, so
        // callers always receive a non-empty array.
        if (lanes == null || lanes.Length == 0)
            return new float[] { -5.5f, -3.3f, -1.2f, 1.2f, 3.3f, 5.5f };

        float[] normalized = new float[lanes.Length];
        // Sorting a copy leaves the inspector-edited array in its original order.
        System.Array.Copy(lanes, normalized, lanes.Length);
        System.Array.Sort(normalized);
        return normalized;
    }
}

/// <summary>
/// Scene-wide network singleton; other code reads Instance, IsNight and LocalTime or subscribes to
/// OnDayNightStateChanged.
/// </summary>
public class DayNightCycle : Unity.Netcode.NetworkBehaviour
{
    public static DayNightCycle Instance;

    [Header("--- CORE SETTINGS ---")]
    [Tooltip("Длительность полных суток в минутах")]
    public float cycleDurationMinutes = 15f; 
    public Light directionalLight;
    
    [Header("--- FOG SETTINGS ---")]
    public ParticleSystem groundFogParticles;
    [Range(0f, 1f)] 
    public float particleFogAlpha = 0.3f; 

    private Gradient _lightColor;
    private Gradient _ambientColor;
    private Gradient _fogColor; 
    /// <summary>
    /// The curve and gradients are sampled with normalized time (hours / 24), so key 0.5 is noon
    /// and keys 0 and 1 are midnight; the colour keys mirror each other around noon.
    /// </summary>
    private AnimationCurve _lightIntensity;
    
    // Флаг: уже ли сгенерированы цвета и кривые, чтобы не обращаться к ним в Update() раньше времени
    private bool _isGenerated = false;

    /// <summary>
    /// Локальное время суток в часах (0–24).
    /// </summary>
    public float LocalTime { get; private set; } = 12f;

    /// <summary>
    /// Invoked with true when the clock enters night and false when it enters day, only on the
    /// frame of the change.
    /// </summary>
    public Action<bool> OnDayNightStateChanged;
    private bool _wasNightLastFrame = false;

    /// <summary>
    /// Night runs from 19:30 through midnight to 05:30, both ends inclusive, which is 10 of the 24
    /// hours.
    /// </summary>
    public bool IsNight => LocalTime >= 19.5f || LocalTime <= 5.5f;

    // --- СЕТЕВЫЕ ПЕРЕМЕННЫЕ ---
    public NetworkVariable<int> weatherSeed = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Переменная синхронизации времени
    public NetworkVariable<float> syncTime = new NetworkVariable<float>(12f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Keeps the first instance; a later one destroys its whole GameObject, not only this
    /// component.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public override void OnNetworkSpawn()
    {
        // Only the server may write the network variables. It picks the start hour by mutator and
        // a seed from 1000 to 999998 (integer Range excludes its upper bound), so the seed is
        // never 0, the value clients treat as not yet set.
        if (IsServer)
        {
            // Равномерный случайный старт с привязкой к мутаторам
            if (NetworkMenu.MutatorPerpetualSun)
            {
                syncTime.Value = 12f;
            }
            else if (NetworkMenu.MutatorPerpetualNight)
            {
                syncTime.Value = 0f;
            }
            else
            {
                syncTime.Value = UnityEngine.Random.Range(6f, 18f); 
            }
            
            weatherSeed.Value = UnityEngine.Random.Range(1000, 999999);
            LocalTime = syncTime.Value;
            GenerateLightingProfile(weatherSeed.Value);
        }
        else
        {
            // Локальная инициализация значений на клиенте из текущих переменных сети
            LocalTime = syncTime.Value;
            
            // A client that sees seed 0 here builds the profile later, from the seed's change
            // callback below.
            if (weatherSeed.Value != 0)
            {
                GenerateLightingProfile(weatherSeed.Value);
            }
        }

        // Подписываемся на обновление переменной времени для плавной синхронизации клиента с сервером
        syncTime.OnValueChanged += (float oldVal, float newVal) => 
        {
            // Small differences are ignored so the client's own clock keeps moving smoothly. Only
            // drift above 1.5 hours snaps it, for example a local 10.2 against a server 12.0.
            if (Mathf.Abs(LocalTime - newVal) > 1.5f)
                LocalTime = newVal;
        };

        // Подписываемся на изменения сида
        weatherSeed.OnValueChanged += (int oldVal, int newVal) => 
        {
            GenerateLightingProfile(newVal);
        };

        // Setting the previous state here stops Update from firing the event on its first frame.
        _wasNightLastFrame = IsNight;
    }

    /// <summary>
    /// Детерминированная генерация палитры освещения и кривых теней, идентичная на всех клиентах.
    /// Инициализирует UnityEngine.Random переданным сидом и восстанавливает его прежнее состояние по окончании.
    /// </summary>
    private void GenerateLightingProfile(int seed)
    {
        // Seed 0 means no seed has arrived yet, so the profile stays unbuilt and Update keeps
        // returning early.
        if (seed == 0)
            return;

        // Сохраняем состояние генератора и инициализируем его сидом
        UnityEngine.Random.State originalState = UnityEngine.Random.state;
        // The earlier generator state is restored at the end, so seeding here does not change the
        // random sequence that other code sees afterwards.
        UnityEngine.Random.InitState(seed);

        // 1. Динамическая интенсивность света (0.01 ночью -> до 1.8 в полдень)
        _lightIntensity = new AnimationCurve(
            new Keyframe(0.0f,  0.01f),
            new Keyframe(0.22f, 0.4f),
            new Keyframe(0.5f,  1.8f),
            new Keyframe(0.78f, 0.4f),
            new Keyframe(1.0f,  0.01f));

        // 2. Цвета направленного света (Глубокая полночь -> Закат -> Яркий полдень)
        _lightColor = new Gradient();
        Color nightLight = new Color(0.05f, 0.12f, 0.28f); 
        Color sunsetLight = new Color(1.0f, 0.45f, 0.15f); 
        Color noonLight = new Color(1.0f, 0.98f, 0.92f); 
        
        GradientColorKey[] lightKeys = new GradientColorKey[5];
        lightKeys[0] = new GradientColorKey(nightLight, 0.0f);
        lightKeys[1] = new GradientColorKey(sunsetLight, 0.23f);
        lightKeys[2] = new GradientColorKey(noonLight, 0.5f);
        lightKeys[3] = new GradientColorKey(sunsetLight, 0.77f);
        lightKeys[4] = new GradientColorKey(nightLight, 1.0f);
        _lightColor.SetKeys(lightKeys, new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });

        // 3. Окружающий свет неба (Реалистичный ambient)
        _ambientColor = new Gradient();
        Color nightAmbient = new Color(0.005f, 0.008f, 0.02f); 
        Color sunsetAmbient = new Color(0.35f, 0.18f, 0.12f);
        Color noonAmbient = new Color(0.5f, 0.52f, 0.55f);     
        
        GradientColorKey[] ambKeys = new GradientColorKey[5];
        ambKeys[0] = new GradientColorKey(nightAmbient, 0.0f);
        ambKeys[1] = new GradientColorKey(sunsetAmbient, 0.23f);
        ambKeys[2] = new GradientColorKey(noonAmbient, 0.5f);
        ambKeys[3] = new GradientColorKey(sunsetAmbient, 0.77f);
        ambKeys[4] = new GradientColorKey(nightAmbient, 1.0f);
        _ambientColor.SetKeys(ambKeys, new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });

        // 4. Цвет тумана
        _fogColor = new Gradient();
        Color nightFog = new Color(0.01f, 0.015f, 0.03f);
        Color sunsetFog = new Color(0.45f, 0.25f, 0.2f); 
        Color noonFog = new Color(0.65f, 0.68f, 0.72f); 

        GradientColorKey[] fogKeys = new GradientColorKey[5];
        fogKeys[0] = new GradientColorKey(nightFog, 0.0f);
        fogKeys[1] = new GradientColorKey(sunsetFog, 0.23f);
        fogKeys[2] = new GradientColorKey(noonFog, 0.5f);
        fogKeys[3] = new GradientColorKey(sunsetFog, 0.77f);
        fogKeys[4] = new GradientColorKey(nightFog, 1.0f);
        _fogColor.SetKeys(fogKeys, new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });

        // Восстановление прежнего состояния генератора Unity
        UnityEngine.Random.state = originalState;

        _isGenerated = true;
    }

    private void Update()
    {
        if (!_isGenerated) 
            return;

        // Мутаторы: Perpetual Sun / Perpetual Night — статичное время, цикл не меняется
        if (NetworkMenu.MutatorPerpetualSun)
        {
            LocalTime = 12f;
        }
        else if (NetworkMenu.MutatorPerpetualNight)
        {
            LocalTime = 0f;
        }
        else 
        {
            // Продвигаем время суток
            float speed = 24f / (cycleDurationMinutes * 60f);
            
            // Speed is in game hours per real second: 24 / (15 × 60) ≈ 0.0267 at the default 15
            // minutes, so a frame at 60 FPS adds about 0.00044 hours.
            LocalTime += Time.deltaTime * speed;
            // The modulo keeps the clock in [0, 24), so 24.01 becomes 0.01.
            if (LocalTime >= 24f) 
            {
                LocalTime %= 24f;
            }
        }

        bool isNight = IsNight;
        // Comparing with the previous frame makes the event fire once per transition, including
        // when a mutator jumps the clock.
        if (isNight != _wasNightLastFrame)
        {
            _wasNightLastFrame = isNight;
            OnDayNightStateChanged?.Invoke(isNight);
        }

        // ХОСТ: Редкая сверка сетевого времени (раз в 180 кадров)
        if (IsServer && Time.frameCount % 180 == 0) 
        {
            // The server pushes its clock periodically rather than every frame; clients apply it
            // through the drift check set up in OnNetworkSpawn.
            syncTime.Value = LocalTime;
        }

        UpdateVisuals(LocalTime);
    }

    private void UpdateVisuals(float time)
    {
        if (directionalLight == null) return;

        // The sun's X angle sweeps from -90 at midnight to 270 at the next midnight: 06:00 (0.25)
        // gives 0, level with the horizon, and noon (0.5) gives 90, pointing straight down.
        float normalizedTime = time / 24f;
        
        // 1. Вращение и цвет основного солнца (направленного света)
        float xAngle = Mathf.Lerp(-90, 270f, normalizedTime);
        directionalLight.transform.rotation = Quaternion.Euler(xAngle, 50f, 0);
        
        directionalLight.color = _lightColor.Evaluate(normalizedTime);
        float currentIntensity = _lightIntensity.Evaluate(normalizedTime);
        directionalLight.intensity = currentIntensity; 

        // Мягкие тени, сила зависит от интенсивности света
        directionalLight.shadows = LightShadows.Soft; 
        // Intensity above 1 is clamped, so strength stays at 0.95 from the midday 1.8 down to 1;
        // at the night value 0.01 it is about 0.41.
        directionalLight.shadowStrength = Mathf.Lerp(0.4f, 0.95f, Mathf.Clamp01(currentIntensity));
        
        // 2. Применение настроек окружения
        RenderSettings.ambientLight = _ambientColor.Evaluate(normalizedTime);
        
        // 3. Глобальный Fog Color (priority atmosphere override)
        Color currentFog = _fogColor.Evaluate(normalizedTime);
        
        // While a HighwayAtmosphere instance exists, the global fog colour is left to it; the
        // ground particles below still take this cycle's colour.
        if (HighwayAtmosphere.Instance == null)
        {
            RenderSettings.fogColor = currentFog;
        }

        // 4. Динамический контроль наземной дымки из частиц
        if (groundFogParticles != null)
        {
            ParticleSystem.MainModule main = groundFogParticles.main;
            // Takes the gradient's RGB but the inspector alpha, so the haze keeps a fixed opacity
            // while its tint follows the time of day.
            Color particleColor = new Color(currentFog.r, currentFog.g, currentFog.b, particleFogAlpha);
            main.startColor = new ParticleSystem.MinMaxGradient(particleColor);
        }
    }
}
