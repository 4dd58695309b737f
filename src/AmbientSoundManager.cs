/*
 * Plays ambient sound for the owning client only: a looping background track for the current
 * biome, crossfaded between two 2D sources, plus timed one-shot 3D sounds that drift past along
 * the roadside or overhead. Update drives everything. Each frame it advances the crossfade, and
 * when a timer expires it starts a coroutine that moves a spawned sound object until its clip
 * ends. Every spawned object goes into a shared list, so CleanupAllSounds can stop and destroy
 * leftovers on despawn or destruction. Biome data comes from HighwayManager by this object's Z
 * position, and volumes scale by the profile's world environment volume, or by 1 when there is no
 * profile.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

public class AmbientSoundManager : NetworkBehaviour
{
    [Header("--- ТАЙМЕРЫ БИОМНОГО ЭМБИЕНТА ---")]
    public float minBiomeSoundInterval = 5f;
    public float maxBiomeSoundInterval = 15f;

    [Header("--- ПРАВИЛА СПАВНА ЗА СТЕНАМИ / ДОРОГОЙ ---")]
    [Tooltip("Минимальное и максимальное расстояние влево/вправо от центра дороги")]
    public float minWallXOffset = 25f;
    public float maxWallXOffset = 45f;

    [Tooltip("Скорость перемещения точечных звуков биома вдоль стены")]
    public float minMoveSpeed = 3f;
    public float maxMoveSpeed = 12f;

    [Header("--- ПЛАВНОСТЬ КРОССФЕЙДА ФОНА ---")]
    public float loopFadeSpeed = 1f;

    /// <summary>
    /// Each one-shot sound object stays here until its coroutine finishes. Coroutines stopped
    /// mid-play never reach their own removal, so CleanupAllSounds relies on this list.
    /// </summary>
    private readonly List<GameObject> _activeSoundObjects = new List<GameObject>();
    /// <summary>
    /// Both timers are absolute Time.time deadlines, not remaining durations.
    /// </summary>
    private float _nextBiomeSoundTime;
    private float _nextSkyTime;

    // --- ЛУПЫ КРОССФЕЙДА (ФОНОВЫЙ ЭМБИЕНТ) ---
    private AudioSource _loopSourceA;
    private AudioSource _loopSourceB;
    /// <summary>
    /// Flipped on every clip change, so the previously active source becomes the one fading out.
    /// </summary>
    private bool _isSourceAActive = true;
    private AudioClip _currentLoopClip;
    /// <summary>
    /// The target loop volume is the global volume times this value. It is only updated when the
    /// clip changes.
    /// </summary>
    private float _targetLoopVolumeMod = 0.5f;

    public override void OnNetworkSpawn()
    {
        // Non-owners create no sources, and Update also returns early for them, so only the owner
        // hears this ambience.
        if (!IsOwner) return;

        _loopSourceA = gameObject.AddComponent<AudioSource>();
        _loopSourceA.loop = true;
        _loopSourceA.spatialBlend = 0f; // Локальный 2D звук для кабины
        _loopSourceA.volume = 0f;

        _loopSourceB = gameObject.AddComponent<AudioSource>();
        _loopSourceB.loop = true;
        _loopSourceB.spatialBlend = 0f; // Локальный 2D звук для кабины
        _loopSourceB.volume = 0f;

        // The first roadside sound comes 2–6 s after spawn and the first sky sound 10–20 s after
        // spawn.
        _nextBiomeSoundTime = Time.time + Random.Range(2f, 6f);
        _nextSkyTime = Time.time + Random.Range(10f, 20f);
    }

    public override void OnNetworkDespawn()
    {
        CleanupAllSounds();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // This can run after OnNetworkDespawn has already cleaned up. A second pass finds an empty
        // list and only stops the loops again.
        CleanupAllSounds();
    }

    public void CleanupAllSounds()
    {
        // Stopping the coroutines first keeps them from touching objects destroyed below. This is
        // also why their own Remove/Destroy code never runs in that case.
        StopAllCoroutines();

        // Entries may already be destroyed, and Unity's null comparison skips them.
        for (int i = _activeSoundObjects.Count - 1; i >= 0; i--)
        {
            if (_activeSoundObjects[i] != null)
            {
                AudioSource src = _activeSoundObjects[i].GetComponent<AudioSource>();
                if (src != null) src.Stop();
                Destroy(_activeSoundObjects[i]);
            }
        }
        _activeSoundObjects.Clear();

        if (_loopSourceA != null) { _loopSourceA.Stop(); }
        if (_loopSourceB != null) { _loopSourceB.Stop(); }
    }

    private void Update()
    {
        if (!IsOwner) return;

        float globalVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;

        // Обработка фонового лупа биома с мягким кроссфейдом при переходах
        UpdateBiomeLoop(globalVol);

        if (Time.time >= _nextBiomeSoundTime)
        {
            PlayBiomeSpecificSoundOutside();
            // The timer advances even when PlayBiomeSpecificSoundOutside returned without playing,
            // for example when the biome has no ambient clips.
            _nextBiomeSoundTime = Time.time + Random.Range(minBiomeSoundInterval, maxBiomeSoundInterval);
        }

        if (Time.time >= _nextSkyTime)
        {
            PlaySkySound();
            // The sky interval comes from the biome when there is one. A null biome uses 25–60 s,
            // and a missing HighwayManager uses 30–60 s.
            if (HighwayManager.Instance != null)
            {
                BiomeData b = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
                float minInt = b != null ? b.minSkyInterval : 25f;
                float maxInt = b != null ? b.maxSkyInterval : 60f;
                _nextSkyTime = Time.time + Random.Range(minInt, maxInt);
            }
            else
            {
                _nextSkyTime = Time.time + Random.Range(30f, 60f);
            }
        }
    }

    /// <summary>
    /// Управление фоновым циклом (кроссфейд для плавного перехода при смене чанков)
    /// </summary>
    private void UpdateBiomeLoop(float globalVol)
    {
        if (HighwayManager.Instance == null) return;

        BiomeData currentBiome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        AudioClip newClip = currentBiome != null ? currentBiome.biomeLoopClip : null;
        float newMod = currentBiome != null ? currentBiome.loopVolumeMod : 0.4f;

        // A biome change is detected by clip reference. Two biomes sharing one clip cause no
        // crossfade, and the new biome's loopVolumeMod is not adopted.
        if (newClip != _currentLoopClip)
        {
            _currentLoopClip = newClip;
            _targetLoopVolumeMod = newMod;
            // After the flip, the old source keeps its clip and fades to zero while the newly
            // active one rises.
            _isSourceAActive = !_isSourceAActive; // Переключаем активный источник

            AudioSource targetSrc = _isSourceAActive ? _loopSourceA : _loopSourceB;
            if (targetSrc != null)
            {
                targetSrc.clip = newClip;
                if (newClip != null)
                {
                    // Starts at a random offset so each entry into a biome does not replay the
                    // opening. Max guards short clips: a 0.5 s clip gives a range of 0–0.1 s. A
                    // null clip is assigned but not played, and its target volume becomes 0.
                    targetSrc.time = Random.Range(0f, Mathf.Max(0.1f, newClip.length - 1f));
                    targetSrc.Play();
                }
            }
        }

        AudioSource activeSrc = _isSourceAActive ? _loopSourceA : _loopSourceB;
        AudioSource fadingSrc = _isSourceAActive ? _loopSourceB : _loopSourceA;

        // Example: globalVol 0.8 with mod 0.5 gives a target of 0.4.
        float targetVol = _currentLoopClip != null ? (globalVol * _targetLoopVolumeMod) : 0f;

        if (activeSrc != null)
        {
            // MoveTowards changes the volume by at most loopFadeSpeed per second. At 1, a rise
            // from 0 to 0.4 takes 0.4 s.
            activeSrc.volume = Mathf.MoveTowards(activeSrc.volume, targetVol, Time.deltaTime * loopFadeSpeed);
        }

        if (fadingSrc != null)
        {
            fadingSrc.volume = Mathf.MoveTowards(fadingSrc.volume, 0f, Time.deltaTime * loopFadeSpeed);
            // The faded source is stopped once silent. Its clip is left in place and is replaced
            // on a later flip.
            if (fadingSrc.volume <= 0.001f && fadingSrc.isPlaying)
            {
                fadingSrc.Stop();
            }
        }
    }

    private void PlaySkySound()
    {
        if (HighwayManager.Instance == null) return;

        BiomeData currentBiome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (currentBiome == null || currentBiome.skyClips == null || currentBiome.skyClips.Length == 0) return;

        AudioClip selectedClip = currentBiome.skyClips[Random.Range(0, currentBiome.skyClips.Length)];
        if (selectedClip == null) return;

        // The sound starts 80–120 m up and up to 40 m to the side. With dirSide 1 it starts 150 m
        // behind and flies forward at skySpeed; with -1 it starts 150 m ahead and flies backward,
        // so it passes over the spawn point.
        float skyZ = Random.Range(80f, 120f);
        float offsetX = Random.Range(-40f, 40f);
        float dirSide = Random.value > 0.5f ? 1f : -1f;

        Vector3 startPos = transform.position + new Vector3(offsetX, skyZ, -150f * dirSide);
        Vector3 velocity = new Vector3(Random.Range(-5f, 5f), 0f, dirSide * currentBiome.skySpeed);

        StartCoroutine(SkySoundRoutine(selectedClip, startPos, velocity, currentBiome.skyVolumeMod));
    }

    private IEnumerator SkySoundRoutine(AudioClip clip, Vector3 startPos, Vector3 velocity, float volumeMod)
    {
        GameObject audioObj = new GameObject("Ambient_Sky");
        audioObj.transform.position = startPos;
        _activeSoundObjects.Add(audioObj);

        AudioSource src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        // A stronger Doppler effect and a wide 30–300 m range suit a distant, fast flyover.
        src.dopplerLevel = 1.2f;
        src.minDistance = 30f;
        src.maxDistance = 300f;
        src.clip = clip;
        src.Play();

        // The source does not loop, so the loop ends once the clip finishes. Volume is reapplied
        // each frame, so a settings change affects sounds already playing.
        while (src != null && src.isPlaying)
        {
            audioObj.transform.position += velocity * Time.deltaTime;
            float gVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.volume = gVol * volumeMod;
            yield return null;
        }

        if (audioObj != null)
        {
            // Removes itself from the shared list before destroying, so the list holds only live
            // sounds.
            _activeSoundObjects.Remove(audioObj);
            Destroy(audioObj);
        }
    }

    private void PlayBiomeSpecificSoundOutside()
    {
        if (HighwayManager.Instance == null) return;

        BiomeData currentBiome = HighwayManager.Instance.GetBiomeAtZ(transform.position.z);
        if (currentBiome == null || currentBiome.biomeAmbientClips == null || currentBiome.biomeAmbientClips.Length == 0) return;

        AudioClip selectedClip = currentBiome.biomeAmbientClips[Random.Range(0, currentBiome.biomeAmbientClips.Length)];
        if (selectedClip == null) return;

        // The sound starts on one wall side, 25–45 m out with the default offsets, 1–8 m high, and
        // 30 m behind to 40 m ahead.
        float randomWallSide = Random.value > 0.5f ? 1f : -1f;
        float xOffsetMag = Random.Range(minWallXOffset, maxWallXOffset);
        // Стартовая точка спавна случайно рассчитывается позади и перед игроком (-30м позади до +40м впереди)
        float randomZOffset = Random.Range(-30f, 40f);
        float height = Random.Range(1f, 8f);

        Vector3 startPos = transform.position + new Vector3(randomWallSide * xOffsetMag, height, randomZOffset);

        float direction = Random.value > 0.5f ? 1f : -1f;
        float speed = Random.Range(minMoveSpeed, maxMoveSpeed);
        // The motion is mostly along Z in either direction at 3–12 m/s, with slight sideways and
        // vertical drift.
        Vector3 velocity = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.1f, 0.1f), direction * speed);

        StartCoroutine(MovingOutsideSoundRoutine(selectedClip, startPos, velocity, currentBiome.ambientVolumeMod));
    }

    private IEnumerator MovingOutsideSoundRoutine(AudioClip clip, Vector3 startPos, Vector3 velocity, float volumeMod)
    {
        GameObject audioObj = new GameObject("Ambient_Outside_Wall_Sound");
        audioObj.transform.position = startPos;
        _activeSoundObjects.Add(audioObj);

        AudioSource src = audioObj.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        // A weaker Doppler effect and a shorter 10–80 m range than the sky sounds keep these close
        // sounds local.
        src.dopplerLevel = 0.5f;
        src.minDistance = 10f;
        src.maxDistance = 80f;
        src.clip = clip;
        src.Play();

        while (src != null && src.isPlaying)
        {
            audioObj.transform.position += velocity * Time.deltaTime;
            float gVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.volume = gVol * volumeMod;
            yield return null;
        }

        if (audioObj != null)
        {
            _activeSoundObjects.Remove(audioObj);
            Destroy(audioObj);
        }
    }
}
