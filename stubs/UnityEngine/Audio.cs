// Stand-in for Unity: audio sources and the listener. Nothing is heard; a source keeps what is set on
// it and counts as playing after Play or PlayOneShot until the clip's length has passed at its pitch
// (a looping clip plays on until Stop); AudioRecord tells the host which clips a source is sounding.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public class AudioSource : Behaviour, IEngineTick
    {
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_Time;
        [NonSerialized] readonly List<float> m_OneShots = new List<float>();
        [NonSerialized] readonly List<AudioClip> m_OneShotClips = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True while the clip (or a one-shot) is playing.</summary>
        public bool isPlaying => m_Playing || m_OneShots.Count > 0;
        /// <summary>The play position of the clip in seconds.</summary>
        public float time { get => m_Time; set => m_Time = Mathf.Max(0f, value); }

        public void Play()
        {
            if (clip == null) return;
            m_Time = 0f;
            m_Playing = true;
        }
        public void Stop() { m_Playing = false; m_Time = 0f; m_OneShots.Clear(); m_OneShotClips.Clear(); }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            m_OneShots.Add(clip.length);
            m_OneShotClips.Add(clip);
        }

        /// <summary>Plays a clip at a point from a temporary object that is destroyed when the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.volume = volume;
            src.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() { m_Playing = false; m_OneShots.Clear(); m_OneShotClips.Clear(); }

        void IEngineTick.EngineUpdate()
        {
            float step = Time.deltaTime * Math.Abs(pitch);
            for (int i = m_OneShots.Count - 1; i >= 0; i--)
            {
                m_OneShots[i] -= step;
                if (m_OneShots[i] <= 0f) { m_OneShots.RemoveAt(i); m_OneShotClips.RemoveAt(i); }
            }
            if (!m_Playing) return;
            if (clip == null) { m_Playing = false; return; }
            m_Time += step;
            if (m_Time < clip.length) return;
            if (loop && clip.length > 0f) m_Time %= clip.length;
            else { m_Playing = false; m_Time = 0f; }
        }

        /// <summary>The clips sounding now: the played clip and the one-shots not yet over.</summary>
        internal List<AudioClip> SoundingClips()
        {
            var clips = new List<AudioClip>(m_OneShotClips);
            if (m_Playing && clip != null) clips.Insert(0, clip);
            return clips;
        }
    }

    /// <summary>Where sources are heard from; it only holds its enabled state.</summary>
    public class AudioListener : Behaviour { }
}

namespace UnityEngine.StandIn
{
    /// <summary>For the host: what a source is sounding, as nothing is heard.</summary>
    public static class AudioRecord
    {
        public static List<AudioClip> Sounding(AudioSource source) => source.SoundingClips();
    }
}
