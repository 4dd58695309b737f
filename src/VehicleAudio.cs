using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Vehicle audio controller: rolls a random engine hum or radio chatter
/// for the vehicle and only plays it while the listener is within range.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class VehicleAudio : MonoBehaviour
{
    /// <summary>
    /// None means nothing plays. Update and HandleRadioLogic do no work for that vehicle while it
    /// is None.
    /// </summary>
    public enum VehicleSoundType
    {
        None = 0,
        Engine = 1,
        Radio = 2
    }

    [Header("--- МИКШЕР И НАСТРОЙКИ (МЕНЮ) ---")]
    public AudioMixerGroup outputMixerGroup;

    // ---------------------------------------------------------
    // ЧАСТЬ СПАВНА КЛИПОВ (ТОЛЬКО ЗВУК)
    // Перетащи сюда только аудио файлы. Больше никаких префабов!
    // ---------------------------------------------------------
    public AudioClip[] engineClips;

    public AudioClip[] radioClips;

    [Header("--- ШАНСЫ СПАВНА ЗВУКА (%) ---")]
    [Range(0f, 100f)]
    public float engineChance = 25f; // Шанс гудения (0 - 100)

    [Range(0f, 100f)]
    public float radioChance = 40f; // Шанс радио (0 - 100)

    [Header("--- БАЛАНС ГРОМКОСТИ И КЛИПЫ ---")]
    [Range(0.01f, 1f)] // Ограничиваем диапазон ползунка
    public float engineMaxVolume = 0.7f;

    [Space(5)]
    [Range(0.01f, 1f)] // Ограничиваем диапазон ползунка
    public float radioMaxVolume = 0.5f;

    [Header("--- НАСТРОЙКИ ПАУЗ ДЛЯ РАДИО (СЕКУНДЫ) ---")]
    public float minRadioPause = 4f;
    public float maxRadioPause = 15f;

    [Header("--- НАСТРОЙКИ 3D ЗВУЧАНИЯ ---")]
    public float minDistance = 2f;
    public float maxDistance = 35f;
    // Sentinel deep below the world so the re-roll branch in Update
    // always trips on the first frame.
    Vector3 _lastInitializedPos = new Vector3(0, -9999f, 0);

    /// <summary>
    /// Volume from the profile is applied at each start and on each 0.25 s range check.
    /// </summary>
    private AudioSource _audioSource;
    private VehicleSoundType _activeType;

    private bool _isWaitingForNextRadio;
    private float _nextRadioPlayTime;

    // Оптимизированный поиск слушателя и таймер слежения за дистанцией
    private static AudioListener _cachedListener;
    private float _distanceCheckTimer;

    private void Awake()
    {
        _audioSource = GetComponent<AudioSource>();
        ConfigureAudioSource();
    }

    private void ConfigureAudioSource()
    {
        if (_audioSource == null) return;

        _audioSource.playOnAwake = false;
        _audioSource.spatialBlend = 1f;
        _audioSource.rolloffMode = AudioRolloffMode.Linear;
        _audioSource.minDistance = minDistance;
        _audioSource.maxDistance = maxDistance;
        // No doppler shift, since the vehicle is parked.
        _audioSource.dopplerLevel = 0f;
        // In Unity, 256 is the lowest priority. At 200, vehicle sounds are among the first dropped
        // when voices run out.
        _audioSource.priority = 200;

        if (outputMixerGroup != null)
        {
            _audioSource.outputAudioMixerGroup = outputMixerGroup;
        }
    }

    private void Update()
    {
        // Re-roll the audio whenever the vehicle has been moved more than
        // 5 units since the last roll (and is above the world).
        if (transform.position.y > -100f && Vector3.Distance(transform.position, _lastInitializedPos) > 5f)
        {
            // Runs on the first frame because of the sentinel, then again after each move of more
            // than 5 units. Vehicles below y = −100 never roll.
            _lastInitializedPos = transform.position;
            SetupRandomVehicleAudio();
        }

        if (_audioSource == null || _activeType == VehicleSoundType.None || transform.position.y < -100f) return;

        // Optimization Cache: Run distance logic only every 0.25 seconds, not every frame!
        _distanceCheckTimer -= Time.deltaTime;
        // The timer starts at 0, so the first range check runs on the first frame.
        if (_distanceCheckTimer <= 0f)
        {
            _distanceCheckTimer = 0.25f;
            
            // Cache it globally to avoid the same heavy lookup in every single vehicle
            if (_cachedListener == null || !_cachedListener.gameObject.activeInHierarchy)
            {
                // The listener is shared across all vehicles. It is looked up again only when it
                // is destroyed or inactive.
                _cachedListener = PlayerController.LocalAudioListener;
                if (_cachedListener == null)
                {
                    _cachedListener = FindAnyObjectByType<AudioListener>();
                }
            }
            
            if (_cachedListener != null)
            {
                float distSq = (_cachedListener.transform.position - transform.position).sqrMagnitude;
                float maxDistSq = maxDistance * maxDistance;

                // Out of range: stop the sound and return, which also skips UpdateVolume and the
                // radio logic for this frame.
                if (distSq > maxDistSq)
                {
                    if (_audioSource.isPlaying) _audioSource.Stop();
                    return; 
                }
                else
                {
                    // Only the engine restarts here. Radio resumes through the pause scheduling in
                    // HandleRadioLogic.
                    if (!_audioSource.isPlaying && _activeType == VehicleSoundType.Engine)
                    {
                        UpdateVolume();
                        _audioSource.Play();
                    }

                }
            }

            UpdateVolume();
        }

        if (_activeType == VehicleSoundType.Radio)
        {
            HandleRadioLogic();
        }
    }


    /// <summary>
    /// Rolls which sound (engine, radio or none) this vehicle plays and
    /// starts it.
    /// </summary>
    public void SetupRandomVehicleAudio()
    {
        // Wipe any prior clip first so re-rolled vehicles don't end up
        // with dual-layered engine noise on top of each other.
        StopAudio();

        // Skip vehicles parked below the world.
        if (transform.position.y < -100f) return;

        // Bands are [0, engineChance) for engine and [engineChance, engineChance + radioChance)
        // for radio. With 25 and 40 that is 25% engine, 40% radio, 35% none. With no engine clips,
        // a roll under 25 still falls into the radio band.
        float roll = Random.Range(0f, 100f);

        if (roll < engineChance && engineClips != null && engineClips.Length > 0)
        {
            _activeType = VehicleSoundType.Engine;
            int randomIndex = Random.Range(0, engineClips.Length);
            PlayClip(engineClips[randomIndex], true);
        }
        else if (roll < engineChance + radioChance && radioClips != null && radioClips.Length > 0)
        {
            _activeType = VehicleSoundType.Radio;
            int randomIndex = Random.Range(0, radioClips.Length);
            PlayClip(radioClips[randomIndex], false);
        }
        else
        {
            _activeType = VehicleSoundType.None;
        }
    }

    private void PlayClip(AudioClip clip, bool loop)
    {
        if (clip == null || _audioSource == null) return;

        _audioSource.clip = clip;
        _audioSource.loop = loop;
        // Starts somewhere in the first 70% of the clip, so vehicles playing the same clip don't
        // play in unison.
        _audioSource.time = Random.Range(0f, Mathf.Max(0.1f, clip.length * 0.7f));

        UpdateVolume();
        _audioSource.Play();
    }

    private void HandleRadioLogic()
    {
        if (_audioSource == null) return;

        // A new pause is rolled once, each time a radio clip ends.
        if (!_audioSource.isPlaying && !_isWaitingForNextRadio)
        {
            _isWaitingForNextRadio = true;
            _nextRadioPlayTime = Time.time + Random.Range(minRadioPause, maxRadioPause);
        }

        if (_isWaitingForNextRadio && Time.time >= _nextRadioPlayTime)
        {
            _isWaitingForNextRadio = false;

            if (radioClips != null && radioClips.Length > 0)
            {
                int nextIndex = Random.Range(0, radioClips.Length);
                PlayClip(radioClips[nextIndex], false);
            }
        }
    }

    /// <summary>
    /// Берёт громкость из инспектора (0.01 - 1.0) и умножает на громкость окружения из профиля
    /// </summary>
    private void UpdateVolume()
    {
        if (_audioSource == null) return;

        float envBus = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
        float targetVolume = (_activeType == VehicleSoundType.Radio) ? radioMaxVolume : engineMaxVolume;
        _audioSource.volume = targetVolume * envBus;
    }

    public void StopAudio()
    {
        if (_audioSource != null)
        {
            _audioSource.Stop();
            _audioSource.clip = null;
        }
        _activeType = VehicleSoundType.None;
        _isWaitingForNextRadio = false;
    }

    private void OnDisable()
    {
        // After re-enabling, sound comes back only once the re-roll condition in Update trips
        // again.
        StopAudio();
    }
}
