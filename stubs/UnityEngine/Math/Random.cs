// Stand-in of UnityEngine.Random: Unity's static xorshift128 generator, with a state that can be saved and restored.
using System;

namespace UnityEngine
{
    public sealed partial class Random
    {
        [Serializable]
        public partial struct State
        {
            internal int s0, s1, s2, s3;
        }

        static State current = Seeded(Environment.TickCount);

        public static State state { get { return current; } set { current = value; } }

        public static void InitState(int seed) { current = Seeded(seed); }

        static State Seeded(int seed)
        {
            var s = new State { s0 = seed };
            s.s1 = unchecked(s.s0 * 1812433253 + 1);
            s.s2 = unchecked(s.s1 * 1812433253 + 1);
            s.s3 = unchecked(s.s2 * 1812433253 + 1);
            return s;
        }

        static uint Next()
        {
            uint t = (uint)current.s0;
            t ^= t << 11;
            t ^= t >> 8;
            uint w = (uint)current.s3;
            current.s0 = current.s1; current.s1 = current.s2; current.s2 = current.s3;
            w = w ^ (w >> 19) ^ t;
            current.s3 = (int)w;
            return w;
        }

        // minInclusive up to but not including maxExclusive; equal bounds give minInclusive.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + (long)(Next() % (ulong)((long)maxExclusive - minInclusive)));
            // Reversed bounds: a value above maxExclusive, up to and including minInclusive.
            return (int)(minInclusive - (long)(Next() % (ulong)((long)minInclusive - maxExclusive)));
        }
    }
}
