/*
 * Keeps a particle fog and an optional child light named "DangerLight" positioned off the values
 * of HighwayManager.Instance each frame, and recolors the fog particles. Update moves the fog
 * toward a point 30 units up, at half the highway length behind the safe-zone front. It sets the
 * light 40 units ahead of that front and pulses its intensity. It multiplies a time-of-day
 * gradient colour by a biome tint that eases toward the biome found at the fog's target Z. Awake
 * must run first because it creates the gradient and key arrays that Update rewrites every frame
 * instead of allocating new ones.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class FogVisualizer : MonoBehaviour
{
    [Header("Настройки позиционирования")]
    public float followSpeed = 3f;
    
    [Header("Дневной цикл (Синхронизация цвета)")]
    public Gradient fogColorOverTime;
    
    [Header("Настройки Опасности (Красный свет впереди)")]
    public float lightPulseSpeed = 2f;
    public float minLightIntensity = 10f;
    public float maxLightIntensity = 60f;

    [Header("Скорость адаптации цвета под биом")]
    public float biomeColorLerpSpeed = 2.0f;

    private Light _dangerLight;
    private ParticleSystem _particleSystem;

    // Персональные переменные цветов визуализации
    private Color _currentBiomeFogTint = Color.white;
    private Color _targetBiomeFogTint = Color.white;

    // --- ОПТИМИЗАЦИЯ ГЕНЕРАЦИИ МУСОРА ---
    private Gradient _cachedGradient;
    private GradientColorKey[] _colorKeys;
    private GradientAlphaKey[] _alphaKeys;

    private void Awake()
    {
        _particleSystem = GetComponent<ParticleSystem>();
        Transform li = transform.Find("DangerLight");
        if (li != null) _dangerLight = li.GetComponent<Light>();

        // Инициализируем однократно в RAM
        _cachedGradient = new Gradient();
        _colorKeys = new GradientColorKey[2];
        // Four fixed alpha keys reused every frame: particles fade in from 0 to 0.8 by 30% of
        // their lifetime, hold, then fade out from 90% to the end.
        _alphaKeys = new GradientAlphaKey[]
        {
            new GradientAlphaKey(0f, 0f),
            new GradientAlphaKey(0.8f, 0.3f),
            new GradientAlphaKey(0.8f, 0.9f),
            new GradientAlphaKey(0f, 1f)
        };
    }

    private Color GetBiomeFogTint(BiomeType type)
    {
        switch (type)
        {
            case BiomeType.Outskirts: return new Color(0.85f, 0.95f, 0.9f);
            case BiomeType.Underpass: return new Color(0.4f, 0.55f, 0.5f);
            case BiomeType.BackwaterTown: return new Color(0.95f, 0.85f, 0.7f);
            case BiomeType.AridDesert: return new Color(1f, 0.92f, 0.75f);
            case BiomeType.LowlandMarsh: return new Color(0.48f, 0.6f, 0.52f);
            case BiomeType.Southshore: return new Color(1f, 0.85f, 0.55f);
            default: return Color.white;
        }
    }

    private void Update()
    {
        if (HighwayManager.Instance == null) return;

        // 1. Динамическая передвижка бесконечного тумана к самому краю
        float totalWorldLength = HighwayManager.Instance.initialChunks * HighwayManager.Instance.chunkLength;
        // Half the chunk span behind the front: 10 chunks of 20 units give 200, so a front at 500
        // yields 400.
        float worldMinZ = HighwayManager.Instance.safeZoneFrontZ.Value - (totalWorldLength / 2f);

        Vector3 targetPosition = new Vector3(0, 30f, worldMinZ);
        // Moves a fraction deltaTime × followSpeed of the remaining gap each frame, about 0.05 at
        // 60 fps with the default 3, so the fog eases in rather than jumping.
        transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * followSpeed);

        // 2. Позиция и пульсация интенсивности красного света опасности
        if (_dangerLight != null)
        {
            Vector3 lightTargetPos = new Vector3(0, 30f, HighwayManager.Instance.safeZoneFrontZ.Value + 40f);
            _dangerLight.transform.position = lightTargetPos;

            // PingPong sweeps 0→1→0; with speed 2 it peaks at Time.time 0.5, and at 0.25 it gives
            // 0.5, for an intensity of 35 between the defaults 10 and 60.
            float pingPong = Mathf.PingPong(Time.time * lightPulseSpeed, 1f);
            _dangerLight.intensity = Mathf.Lerp(minLightIntensity, maxLightIntensity, pingPong);
        }

        // 3. Плавная подстройка оттенка тумана под текущий биом
        BiomeData current = HighwayManager.Instance.GetBiomeAtZ(worldMinZ);
        // When no biome is found, the previous target tint is kept, and the current tint keeps
        // easing toward it.
        if (current != null)
        {
            _targetBiomeFogTint = GetBiomeFogTint(current.biomeType);
        }
        _currentBiomeFogTint = Color.Lerp(_currentBiomeFogTint, _targetBiomeFogTint, Time.deltaTime * biomeColorLerpSpeed);

        // 4. Обновление цвета частиц бесконечного тумана
        if (DayNightCycle.Instance != null && _particleSystem != null)
        {
            float currentTime = DayNightCycle.Instance.LocalTime;
            // Maps a 0–24 local time onto the gradient's 0–1 range, so 18 samples at 0.75.
            float normalizedTime = currentTime / 24f;
            
            // Получаем текущий цвет по времени суток
            Color baseFogColor = fogColorOverTime.Evaluate(normalizedTime);
            // Component-wise multiply, so a white gradient sample times the Underpass tint gives
            // exactly (0.4, 0.55, 0.5).
            Color finalFogColor = baseFogColor * _currentBiomeFogTint;

            // --- ПЕРЕЗАПИСЬ КЛЮЧЕЙ КЭШИРОВАННОГО ГРАДИЕНТА ---
            _colorKeys[0] = new GradientColorKey(finalFogColor, 0f);
            _colorKeys[1] = new GradientColorKey(finalFogColor, 1f);

            // Both colour keys are the same, so the particle colour is constant over its lifetime
            // and only the cached alpha keys vary it.
            _cachedGradient.SetKeys(_colorKeys, _alphaKeys);
            var col = _particleSystem.colorOverLifetime;
            col.color = _cachedGradient;
        }
    }
}
