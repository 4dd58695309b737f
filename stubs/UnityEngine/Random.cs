// Stand-in for Unity: Random, a seedable xorshift128 generator with a saveable state. Range(int, int)
// excludes the maximum; Range(float, float) and value include it.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        /// <summary>
        /// The generator starts from seed 1 on every run, so sequences repeat unless InitState is
        /// called, unlike Unity, which picks a varying seed at startup.
        /// </summary>
        static State s_State = Seeded(1);

        static State Seeded(int seed)
        {
            // Four words from the seed by a multiplicative recurrence, as xorshift needs a non-zero state.
            var st = new State();
            uint s = (uint)seed;
            st.s0 = s;
            st.s1 = s = 1812433253u * s + 1;
            st.s2 = s = 1812433253u * s + 1;
            st.s3 = 1812433253u * s + 1;
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0) st.s0 = 1;
            return st;
        }

        public static void InitState(int seed) { s_State = Seeded(seed); }
        public static State state { get => s_State; set => s_State = value; }

        static uint Next()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f);
                return p;
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 p;
                do p = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f);
                return p;
            }
        }
    }
}
