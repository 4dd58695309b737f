// Stand-in for Unity: animation curves and gradients, evaluated for real (curves by Hermite
// interpolation between keys with their tangents, gradients by linear blending of colour and alpha
// keys).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each constructor and SetKeys copy the key arrays they are given and sort the copies by time,
    /// because Evaluate finds a key's segment by scanning forward from the first key. A null array
    /// becomes an empty one, and an empty curve gives 0.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] internal Keyframe[] m_Keys = new Keyframe[0];

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>Adds a key and returns its index; the keys get smooth tangents (the slope between their neighbours).</summary>
        public int AddKey(float time, float value)
        {
            var list = new List<Keyframe>(m_Keys);
            if (list.Exists(k => k.time == time)) return -1;
            list.Add(new Keyframe(time, value));
            list.Sort((a, b) => a.time.CompareTo(b.time));
            m_Keys = list.ToArray();
            int index = Array.FindIndex(m_Keys, k => k.time == time);
            for (int i = 0; i < m_Keys.Length; i++)
            {
                int a = Math.Max(0, i - 1), b = Math.Min(m_Keys.Length - 1, i + 1);
                float dt = m_Keys[b].time - m_Keys[a].time;
                float slope = dt > 0f ? (m_Keys[b].value - m_Keys[a].value) / dt : 0f;
                m_Keys[i].inTangent = m_Keys[i].outTangent = slope;
            }
            return index;
        }

        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (n == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            // Past its last key, and before its first, the curve always holds the end key's value;
            // Unity does this only with its default wrap mode, while Loop or PingPong repeat the
            // curve there.
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0;
            while (time > m_Keys[i + 1].time) i++;
            Keyframe k0 = m_Keys[i], k1 = m_Keys[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            float t = (time - k0.time) / dt, t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value; // a stepped key
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] internal GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] internal GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = colorKeys != null ? (GradientColorKey[])colorKeys.Clone() : new GradientColorKey[0];
            m_AlphaKeys = alphaKeys != null ? (GradientAlphaKey[])alphaKeys.Clone() : new GradientAlphaKey[0];
            Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                if (time <= m_ColorKeys[0].time) c = m_ColorKeys[0].color;
                else if (time >= m_ColorKeys[n - 1].time) c = m_ColorKeys[n - 1].color;
                else
                {
                    int i = 0;
                    while (time > m_ColorKeys[i + 1].time) i++;
                    var k0 = m_ColorKeys[i]; var k1 = m_ColorKeys[i + 1];
                    float dt = k1.time - k0.time;
                    c = dt > 0f ? Color.LerpUnclamped(k0.color, k1.color, (time - k0.time) / dt) : k1.color;
                }
            }
            float alpha = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                if (time <= m_AlphaKeys[0].time) alpha = m_AlphaKeys[0].alpha;
                else if (time >= m_AlphaKeys[m - 1].time) alpha = m_AlphaKeys[m - 1].alpha;
                else
                {
                    int i = 0;
                    while (time > m_AlphaKeys[i + 1].time) i++;
                    var k0 = m_AlphaKeys[i]; var k1 = m_AlphaKeys[i + 1];
                    float dt = k1.time - k0.time;
                    alpha = dt > 0f ? Mathf.LerpUnclamped(k0.alpha, k1.alpha, (time - k0.time) / dt) : k1.alpha;
                }
            }
            c.a = alpha;
            return c;
        }
    }
}
