/*
 * Deterministic pseudo-random generator. A 64-bit seed is mixed once into the state, and all
 * draws, bounded integers and shuffles advance that single state, so the same seed replays the
 * same sequence.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core
{
    // xorshift64* seeded via splitmix64.
    public sealed class Rng
    {
        private ulong _state;

        public Rng(ulong seed)
        {
            var s = seed;
            _state = SplitMix(ref s);
            // A zero state would stay zero forever under the xor-shift steps, so it is replaced
            // with a fixed nonzero value.
            if (_state == 0) _state = 0x9E3779B97F4A7C15UL;
        }

        public static ulong SplitMix(ref ulong x)
        {
            x += 0x9E3779B97F4A7C15UL;
            var z = x;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong NextULong()
        {
            _state ^= _state >> 12;
            _state ^= _state << 25;
            _state ^= _state >> 27;
            return _state * 2685821657736338717UL;
        }

        public uint NextUInt() => (uint)(NextULong() >> 32);

        public int Next(int maxExclusive)
        {
            if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
            var m = (uint)maxExclusive;
            // Computes 2^32 mod m in unsigned arithmetic. Rejecting draws below this threshold
            // leaves a multiple of m accepted values, so r % m is unbiased; for m = 3 the
            // threshold is 1 and only 0 is redrawn.
            var threshold = (0u - m) % m;
            while (true)
            {
                var r = NextUInt();
                if (r >= threshold) return (int)(r % m);
            }
        }

        public int Range(int minInclusive, int maxInclusive)
        {
            if (maxInclusive < minInclusive) throw new ArgumentOutOfRangeException(nameof(maxInclusive));
            return minInclusive + Next(maxInclusive - minInclusive + 1);
        }

        public void Shuffle<T>(IList<T> list)
        {
            // Fisher–Yates shuffle from the end. Next(i + 1) lets an element stay in place, and
            // lists with 0 or 1 items are left unchanged.
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = Next(i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }
}
