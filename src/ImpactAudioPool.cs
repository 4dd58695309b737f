/*
 * Plays impact clips at world positions by cycling through a fixed ring of 24 fully 3D
 * AudioSources. The ring is built lazily on the first PlayAt, under one root object that survives
 * scene loads. Each call takes the next slot in order, so the source used 24 calls earlier is
 * restarted with the new clip even if it is still playing.
 */
using UnityEngine;

/// <summary>
/// Pool d'AudioSource recyclées : évite de créer un nouveau GameObject à chaque impact.
/// Les sources utilisent une atténuation linéaire (Linear Attenuation).
/// </summary>
public static class ImpactAudioPool
{
    private static AudioSource[] _sources;
    private static int _nextIndex;
    private const int POOL_SIZE = 24;

    private static void EnsurePool()
    {
        // Unity's overloaded null check makes a destroyed source compare equal to null. If slot 0
        // no longer exists, the whole pool is rebuilt.
        if (_sources != null && _sources[0] != null) return;

        var rootGO = new GameObject("[ImpactAudioPool]");
        Object.DontDestroyOnLoad(rootGO);
        _sources = new AudioSource[POOL_SIZE];
        for (int i = 0; i < POOL_SIZE; i++)
        {
            var go = new GameObject($"ImpactAudio_{i}");
            go.transform.SetParent(rootGO.transform);
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.playOnAwake = false;
            _sources[i] = src;
        }
    }

    public static void PlayAt(AudioClip clip, Vector3 position,
        float volume = 1f, float minDistance = 2f, float maxDistance = 50f,
        float pitch = 1f, int priority = 128)
    {
        if (clip == null) return;
        EnsurePool();

        var src = _sources[_nextIndex];
        // The index advances before the null check, so a missing slot is simply skipped on the
        // next call. After slot 23 it wraps back to 0.
        _nextIndex = (_nextIndex + 1) % POOL_SIZE;
        if (src == null) return;

        src.transform.position = position;
        src.minDistance = minDistance;
        src.maxDistance = maxDistance;
        src.pitch = pitch;
        src.priority = priority;
        src.volume = volume;
        src.clip = clip;
        src.Play();
    }
}
