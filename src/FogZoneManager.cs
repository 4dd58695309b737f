/*
 * Runs a server-driven fog wall that trails behind the highway and hurts players caught behind it.
 * The server computes the wall's Z from the highway's safe-zone front and stores it, along with an
 * activation flag, in server-written network variables. Each peer builds its own sprite layers and
 * particle emitter at spawn, follows those variables through change callbacks, and retints the
 * visuals every frame from the biome and the hour. While the flag is set, the server drains HP and
 * teleports players who fall far behind. Each client pushes its own player forward and clamps it
 * to the wall. ResetFogStateServer clears the state so the next server update recaptures a new
 * starting position.
 */
using UnityEngine;
using Unity.Netcode;

public class FogZoneManager : NetworkBehaviour
{
    /// <summary>
    /// Set by the first Awake only; later instances do not replace it.
    /// </summary>
    public static FogZoneManager Instance;

    [Header("--- ВИЗУАЛЬНЫЕ НАСТРОЙКИ ---")]
    public Sprite fogWallSprite;
    public Material fogMaterial;
    public Vector3 spriteScale = new Vector3(120f, 60f, 1f);
    public Color fogColor = Color.white;
    public int spriteSortingOrder = 100;

    [Header("--- БАЛАНС: УРОН И ТОЛКАНИЕ ---")]
    public float damagePerSecond = 25f;
    public float pushForce = 6f;

    [Header("--- СМЕЩЕНИЕ ОТНОСИТЕЛЬНО ЧАНКА ---")]
    public float offsetBehindChunk = -5f;

    // Координата Z спавна тумана
    private NetworkVariable<float> _currentFogZ = new NetworkVariable<float>(-9999f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private NetworkVariable<bool> _isFogActivated = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Локальная ссылка на контейнер спрайтов
    private GameObject _visualContainer;

    // --- Многоуровневый массив пластов, трансформов и множителей альфа-канала ---
    private readonly System.Collections.Generic.List<SpriteRenderer> _fogRenderers = new System.Collections.Generic.List<SpriteRenderer>();
    /// <summary>
    /// These three lists and _fogRenderers are parallel: CreateFogLayer appends to all four, so
    /// index i refers to the same layer in each.
    /// </summary>
    private readonly System.Collections.Generic.List<Transform> _layerTransforms = new System.Collections.Generic.List<Transform>();
    private readonly System.Collections.Generic.List<Vector3> _layerBaseOffsets = new System.Collections.Generic.List<Vector3>();
    private readonly System.Collections.Generic.List<float> _layerAlphaFactors = new System.Collections.Generic.List<float>();

    // --- Система частиц тумана ---
    private ParticleSystem _fogParticles;
    private ParticleSystem.MainModule _particleMain;
    private ParticleSystem.ColorOverLifetimeModule _particleColorLifetime;

    /// <summary>
    /// Baseline captured on the server's first update; activation is measured against it.
    /// </summary>
    private float _initialMinChunkZ = -9999f;
    private bool _hasCapturedInitialZ = false;

    // Параметры текущей динамической окраски тумана (без переключателей вкл/выкл)
    private Color _currentBiomeColor = Color.white;
    private Color _targetBiomeColor = Color.white;

    private void Awake()
    {
        if (Instance == null) Instance = this;
    }

    public override void OnNetworkSpawn()
    {
        // Runs on every peer, so each one owns local, unsynchronised copies of the fog visuals.
        CreateFogVisuals();
        _currentFogZ.OnValueChanged += OnFogPositionChanged;
        _isFogActivated.OnValueChanged += OnFogActivationChanged;

        // Синхронно и моментально мигрируем позицию объекта тумана для всех подключающихся игроков
        transform.position = new Vector3(0, transform.position.y, _currentFogZ.Value);
        ToggleVisuals(_isFogActivated.Value);
    }

    private void OnFogPositionChanged(float oldVal, float newVal)
    {
        transform.position = new Vector3(0, transform.position.y, newVal);
    }

    private void OnFogActivationChanged(bool oldVal, bool newVal)
    {
        ToggleVisuals(newVal);
    }

    public override void OnNetworkDespawn()
    {
        _currentFogZ.OnValueChanged -= OnFogPositionChanged;
        _isFogActivated.OnValueChanged -= OnFogActivationChanged;
    }

    public void ResetFogStateServer()
    {
        if (!IsServer) return;
        // Setting the flag to false hides the visuals on every peer through
        // OnFogActivationChanged; clearing the capture flag makes the next UpdateFogLogicServer
        // take a fresh baseline.
        _isFogActivated.Value = false;
        _currentFogZ.Value = -9999f;
        _initialMinChunkZ = -9999f;
        _hasCapturedInitialZ = false;
    }

    private void CreateFogVisuals()
    {
        _visualContainer = new GameObject("Fog_Layers_Container");
        _visualContainer.transform.SetParent(transform);
        _visualContainer.transform.localPosition = Vector3.zero;
        // A 180° turn about Y maps local (x, y, z) to (-x, y, -z), so a positive layer Z offset
        // lies toward world -Z.
        _visualContainer.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        _fogRenderers.Clear();
        _layerTransforms.Clear();
        _layerBaseOffsets.Clear();
        _layerAlphaFactors.Clear();

        // 1. Основная передняя стена (абсолютно сплошная)
        CreateFogLayer("Fog_Layer_Core", new Vector3(0f, 0f, 0f), spriteScale * 0.95f, 0.95f);

        // 2. Глубокий пласт фона (бесшовные наплывы)
        CreateFogLayer("Fog_Layer_Deep", new Vector3(1.5f, 1.2f, -3.5f), spriteScale * 1.05f, 0.7f);

        // 3. Передовой набегающий густой пласт (большая прозрачность, закатывается к горизонту)
        CreateFogLayer("Fog_Layer_RollingFront", new Vector3(-1.8f, -0.8f, 3.5f), spriteScale * 0.9f, 0.65f);

        // 4. Легкий авангардный парящий хвост на заднем плане
        CreateFogLayer("Fog_Layer_Vanguard", new Vector3(0.5f, 0.5f, 6.5f), spriteScale * 0.85f, 0.45f);

        // --- Создание эндлес-системы частиц объемного тумана ---
        SetupVolumetricParticleSystem();
    }

    private void SetupVolumetricParticleSystem()
    {
        GameObject particlesObj = new GameObject("Volumetric_Fog_Emitter");
        particlesObj.transform.SetParent(_visualContainer.transform);
        particlesObj.transform.localPosition = new Vector3(0f, 6f, 0f);
        particlesObj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        // Kept inactive while its modules are configured, then activated and played at the end of
        // setup.
        particlesObj.SetActive(false);

        _fogParticles = particlesObj.AddComponent<ParticleSystem>();
        var renderer = particlesObj.GetComponent<ParticleSystemRenderer>();

        if (fogMaterial != null)
        {
            renderer.material = fogMaterial;
        }

        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;

        // Настройка Главного модуля
        _particleMain = _fogParticles.main;
        _particleMain.loop = true;
        // At 14 particles a second with 4–6.5 s lifetimes, about 56–91 would be alive at once, so
        // the cap of 65 is reached with longer lifetimes.
        _particleMain.startLifetime = new ParticleSystem.MinMaxCurve(4.0f, 6.5f);
        _particleMain.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
        _particleMain.startSize = new ParticleSystem.MinMaxCurve(18.0f, 28.0f);
        // Start rotation is given in radians, so this covers a full random turn.
        _particleMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        _particleMain.maxParticles = 65;
        // In world space, emitted particles stay where they were born when the wall moves, leaving
        // a trail rather than sliding with it.
        _particleMain.simulationSpace = ParticleSystemSimulationSpace.World;
        _particleMain.playOnAwake = true;

        // Настройка Эмиссии
        var emission = _fogParticles.emission;
        emission.enabled = true;
        emission.rateOverTime = 14f;

        // Основной контур Формы (Тонкий плоский слой)
        var shape = _fogParticles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(110f, 14f, 6f);

        // Вращение
        var rotation = _fogParticles.rotationOverLifetime;
        rotation.enabled = true;
        rotation.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

        // Масштабирование
        var sizeOverLife = _fogParticles.sizeOverLifetime;
        sizeOverLife.enabled = true;
        AnimationCurve scaleCurve = new AnimationCurve();
        scaleCurve.AddKey(0f, 0.7f);
        scaleCurve.AddKey(0.4f, 1.15f);
        scaleCurve.AddKey(1f, 1.35f);
        // Multiplies the start size over the lifetime: a 20-unit particle starts at 14, reaches 23
        // at 40% and ends at 27.
        sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, scaleCurve);

        // Управление временем жизни цвета
        _particleColorLifetime = _fogParticles.colorOverLifetime;
        _particleColorLifetime.enabled = true;

        // Шумовые искажения
        var noise = _fogParticles.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 0.08f;
        noise.scrollSpeed = 0.20f;
        noise.damping = true;

        particlesObj.SetActive(true);
        _fogParticles.Play();
    }

    /// <summary>
    /// Layers must all be created before the first tint update, because that update walks the lists
    /// by index.
    /// </summary>
    private void CreateFogLayer(string layerName, Vector3 localOffset, Vector3 scale, float alphaFactor)
    {
        GameObject layerObj = new GameObject(layerName);
        layerObj.transform.SetParent(_visualContainer.transform);
        layerObj.transform.localPosition = localOffset;
        layerObj.transform.localRotation = Quaternion.identity;
        layerObj.transform.localScale = scale;

        SpriteRenderer sr = layerObj.AddComponent<SpriteRenderer>();
        sr.sprite = fogWallSprite;
        sr.color = fogColor;
        sr.sortingOrder = spriteSortingOrder;

        if (fogMaterial != null)
        {
            sr.material = fogMaterial;
        }

        _fogRenderers.Add(sr);
        _layerTransforms.Add(layerObj.transform);
        _layerBaseOffsets.Add(localOffset);
        _layerAlphaFactors.Add(alphaFactor);
    }

    private void ToggleVisuals(bool isVisible)
    {
        // The container exists only after OnNetworkSpawn, so earlier calls do nothing.
        if (_visualContainer != null)
        {
            _visualContainer.SetActive(isVisible);
        }
    }

    private Color GetBiomeFogTint(BiomeType type)
    {
        switch (type)
        {
            case BiomeType.Outskirts: return new Color(0.80f, 0.90f, 0.85f);
            case BiomeType.Underpass: return new Color(0.25f, 0.35f, 0.30f);
            case BiomeType.BackwaterTown: return new Color(0.95f, 0.80f, 0.60f); 
            case BiomeType.AridDesert: return new Color(1f, 0.85f, 0.6f);
            case BiomeType.LowlandMarsh: return new Color(0.48f, 0.60f, 0.52f);
            case BiomeType.Southshore: return new Color(1f, 0.80f, 0.48f);
            default: return Color.white;
        }
    }

    private void Update()
    {
        // While the game is inactive, nothing runs, including retinting, movement and damage.
        if (!NetworkMenu.IsGameActive) return;

        if (IsServer)
        {
            UpdateFogLogicServer();
        }

        // Все наши клиенты мгновенно перекрашивают наплывы в согласованном биоме
        UpdateFogVisualTint();

        // On a host both branches run, so the server damage and the local push apply to the host's
        // own player in the same frame.
        if (_isFogActivated.Value)
        {
            if (IsServer)
            {
                HandleServerDamage();
            }

            if (IsClient)
            {
                HandleClientPushAndLock();
            }
        }
    }

    private void UpdateFogVisualTint()
    {
        // The atmosphere's current biome is preferred; the biome at the wall's own Z is used only
        // when no atmosphere exists, and the old target is kept if neither is available.
        if (HighwayAtmosphere.Instance != null)
        {
            _targetBiomeColor = GetBiomeFogTint(HighwayAtmosphere.Instance.CurrentBiome);
        }
        else if (HighwayManager.Instance != null)
        {
            BiomeData current = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
            if (current != null)
            {
                _targetBiomeColor = GetBiomeFogTint(current.biomeType);
            }
        }
        // Eases 1.5 × deltaTime of the gap per frame, so biome changes blend over a second or two.
        _currentBiomeColor = Color.Lerp(_currentBiomeColor, _targetBiomeColor, Time.deltaTime * 1.5f);

        Color dayNightColor = Color.white;
        if (DayNightCycle.Instance != null)
        {
            float localTime = DayNightCycle.Instance.LocalTime;
            // Night covers 20.5 or later and 5 or earlier, dawn covers above 5 and below 8.5, and
            // dusk covers 17.5 up to 20.5. Any other hour, such as 12, leaves white, while 19
            // gives (1, 0.7, 0.4).
            if (localTime >= 20.5f || localTime <= 5f)
            {
                dayNightColor = new Color(0.30f, 0.40f, 0.60f);
            }
            else if (localTime > 5f && localTime < 8.5f)
            {
                dayNightColor = new Color(0.90f, 0.60f, 0.70f);
            }
            else if (localTime >= 17.5f && localTime < 20.5f)
            {
                dayNightColor = new Color(1.0f, 0.70f, 0.40f);
            }
        }

        // White fog × Underpass (0.25, 0.35, 0.30) × night (0.30, 0.40, 0.60) gives roughly
        // (0.075, 0.14, 0.18).
        Color finalColor = fogColor * _currentBiomeColor * dayNightColor;

        // 1. Прогрессивная анимация толщи и плотности каждого отдельного пласта
        for (int i = 0; i < _fogRenderers.Count; i++)
        {
            if (_fogRenderers[i] != null)
            {
                float layerAlpha = i < _layerAlphaFactors.Count ? _layerAlphaFactors[i] : 1f;
                // Only alpha differs per layer: with an opaque fogColor, the core layer gets 0.95
                // and the vanguard layer gets 0.45.
                _fogRenderers[i].color = new Color(finalColor.r, finalColor.g, finalColor.b, finalColor.a * layerAlpha);
            }

            // Плавное перекатывание и колыхание локальных структур пласта в пространстве
            if (i < _layerTransforms.Count && _layerTransforms[i] != null)
            {
                Vector3 baseOffset = _layerBaseOffsets[i];
                float time = Time.time;
                // Each layer sways ±1.8 in X and ±0.8 in Y, with its phase shifted by its index so
                // that layers drift out of step.
                float waveX = Mathf.Sin(time * 0.35f + i * 1.2f) * 1.8f;
                float waveY = Mathf.Cos(time * 0.25f + i * 0.8f) * 0.8f;
                // Rebuilt from the stored base offset each frame, so the sway never accumulates
                // drift.
                _layerTransforms[i].localPosition = baseOffset + new Vector3(waveX, waveY, 0f);
            }
        }

        // 2. Обновление цвета объемного тумана
        if (_fogParticles != null)
        {
            // Start colour alpha 0.45 is multiplied by the lifetime gradient alpha, which peaks at
            // 0.6, giving a maximum of about 0.27.
            _particleMain.startColor = new Color(finalColor.r, finalColor.g, finalColor.b, 0.45f);

            Gradient grad = new Gradient();
            // The lifetime alpha ramps from 0 to 0.6 by 25%, holds, then returns to 0 from 75% to
            // death, while the colour stays flat.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(finalColor, 0f), new GradientColorKey(finalColor, 1f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.6f, 0.25f),
                    new GradientAlphaKey(0.6f, 0.75f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            _particleColorLifetime.color = grad;
        }
    }

    private void UpdateFogLogicServer()
    {
        if (HighwayManager.Instance == null) return;

        // The full chunk span behind the front: a front at 500 with 10 chunks of 20 units gives
        // 300, placing the wall at 295 with the default offset of -5.
        float expectedMinChunkZ = (HighwayManager.Instance.safeZoneFrontZ.Value) - 
                                  (HighwayManager.Instance.initialChunks * HighwayManager.Instance.chunkLength);

        if (!_hasCapturedInitialZ)
        {
            _initialMinChunkZ = expectedMinChunkZ;
            _hasCapturedInitialZ = true;
            // The first call only places the wall and records the baseline; it returns before any
            // activation check.
            _currentFogZ.Value = expectedMinChunkZ + offsetBehindChunk;
            return;
        }

        if (!_isFogActivated.Value)
        {
            // Activation waits until the front has moved more than 5 units past the baseline, so
            // with a baseline of 300 it triggers just past 305. Only ResetFogStateServer clears
            // the flag afterwards.
            if (expectedMinChunkZ > (_initialMinChunkZ + 5f))
            {
                _isFogActivated.Value = true;
            }
            else return;
        }

        // Once active, the wall tracks the highway every frame; before that, it stays at the first
        // captured position.
        _currentFogZ.Value = expectedMinChunkZ + offsetBehindChunk;
    }

    private void HandleServerDamage()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsList == null) return;

        var clients = NetworkManager.Singleton.ConnectedClientsList;
        float fogZ = _currentFogZ.Value;

        for (int i = 0; i < clients.Count; i++)
        {
            var client = clients[i];
            if (client == null || client.PlayerObject == null) continue;

            Transform playerTransform = client.PlayerObject.transform;

            // Strictly behind the wall: a player exactly at fogZ takes no damage.
            if (playerTransform.position.z < fogZ)
            {
                PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
                if (combat != null && combat.isDowned != null && !combat.isDowned.Value)
                {
                    // Damage scales with frame time, so the default 25 removes about 0.42 HP per
                    // frame at 60 fps. Downed players, or those whose downed flag is null, are
                    // skipped.
                    combat.currentHP.Value -= damagePerSecond * Time.deltaTime;
                }

                // More than 35 units behind the wall, the player is moved 15 units behind the
                // safe-zone front at height 2 with rotation reset, whether downed or not.
                if (playerTransform.position.z < fogZ - 35f)
                {
                    Vector3 safePos = new Vector3(0, 2f, HighwayManager.Instance.safeZoneFrontZ.Value - 15f);
                    Unity.Netcode.Components.NetworkTransform netTransform = client.PlayerObject.GetComponent<Unity.Netcode.Components.NetworkTransform>();
                    if (netTransform != null)
                    {
                        netTransform.Teleport(safePos, Quaternion.identity, client.PlayerObject.transform.localScale);
                    }
                }
            }
        }
    }

    private void HandleClientPushAndLock()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.LocalClient == null || 
            NetworkManager.Singleton.LocalClient.PlayerObject == null) return;

        GameObject localPlayer = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
        float fogZ = _currentFogZ.Value;

        // Affects only the local player; other players' positions are handled by their own clients
        // and by the server damage loop.
        if (localPlayer.transform.position.z < fogZ)
        {
            CharacterController cc = localPlayer.GetComponent<CharacterController>();
            if (cc != null)
            {
                Vector3 pushMove = new Vector3(0, 0, pushForce * Time.deltaTime);
                // A forward push of pushForce × deltaTime through the CharacterController, 6 units
                // a second by default, which respects collisions.
                cc.Move(pushMove);
            }

            // Checked again after the push, so the snap applies only when the push did not clear
            // the wall.
            if (localPlayer.transform.position.z < fogZ)
            {
                Vector3 pos = localPlayer.transform.position;
                pos.z = fogZ;
                localPlayer.transform.position = pos;

                Unity.Netcode.Components.NetworkTransform netTransform = localPlayer.GetComponent<Unity.Netcode.Components.NetworkTransform>();
                if (netTransform != null)
                {
                    // The Z is snapped to the wall, and the position is also sent through
                    // NetworkTransform.Teleport, which moves the networked position there
                    // directly.
                    netTransform.Teleport(pos, localPlayer.transform.rotation, localPlayer.transform.localScale);
                }
            }
        }
    }
}
