using System;

namespace Armada
{
    /// <summary>
    /// The deterministic random source of the simulation. It is integer-only (SplitMix64 steps on a
    /// 64-bit state), so the same seed draws the same numbers on every machine. The state is a
    /// public field, so a saved session resumes the same sequence.
    /// </summary>
    public class NetRandom
    {
        public ulong State;

        /// <summary>
        /// Seeds from the clock; used where the draws stay out of the simulation.
        /// </summary>
        public NetRandom() : this(Environment.TickCount)
        {
        }

        public NetRandom(int seed)
        {
            State = (ulong)(uint)seed;
        }

        private uint NextUInt()
        {
            State += 0x9E3779B97F4A7C15UL;
            ulong z = State;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return (uint)((z ^ (z >> 31)) >> 32);
        }

        /// <summary>
        /// A non-negative int.
        /// </summary>
        public int Next()
        {
            return (int)(NextUInt() >> 1);
        }

        /// <summary>
        /// 0 up to but not including max; 0 when max is 0 or less.
        /// </summary>
        public int Next(int max)
        {
            if (max <= 0)
            {
                return 0;
            }

            return (int)(((ulong)NextUInt() * (ulong)max) >> 32);
        }

        /// <summary>
        /// min up to but not including max; min when the range is empty.
        /// </summary>
        public int Next(int min, int max)
        {
            if (max <= min)
            {
                return min;
            }

            ulong range = (ulong)((long)max - min);
            return (int)(min + (long)(((ulong)NextUInt() * range) >> 32));
        }

        public double NextDouble()
        {
            return NextUInt() * (1.0 / 4294967296.0);
        }

        public float NextSingle()
        {
            return (NextUInt() >> 8) * (1.0f / 16777216.0f);
        }

        public bool NextBool()
        {
            return (NextUInt() & 0x80000000u) != 0;
        }
    }
}
