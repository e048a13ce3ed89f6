/*
 * Turns a bit mask of marked cells into line and blackout results. Lines builds one uint mask for
 * each row, column and both diagonals of a size and caches the array under a lock. CompleteLines,
 * BestLine and IsBlackout test marks against those masks or the full-board mask, and PopCount
 * counts bits for per-line payouts.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Bingo
{
    // Marks are bits, cell index = row*size + col. Line masks are cached
    // per size.
    public static class LineDetector
    {
        public const int MinSize = 3;
        public const int MaxSize = 5;

        /// <summary>
        /// Each size's array is shared among all callers, so it must not be modified.
        /// </summary>
        static readonly Dictionary<int, uint[]> Cache = new Dictionary<int, uint[]>();

        public static bool IsValidSize(int size) => size >= MinSize && size <= MaxSize;

        // 3x3 and up to 5x5: rows, columns, diagonal and anti-diagonal.
        public static int LineCount(int size) => 2 * size + 2;

        // Order: rows, columns, main diagonal, anti-diagonal.
        public static uint[] Lines(int size)
        {
            if (!IsValidSize(size)) throw new ArgumentOutOfRangeException(nameof(size));
            lock (Cache)
            {
                if (Cache.TryGetValue(size, out var c)) return c;
                // For 3x3, row 0 is 7, column 0 is cells 0, 3 and 6 (73), the main diagonal is 0,
                // 4 and 8 (273) and the anti-diagonal is 2, 4 and 6 (84).
                var lines = new uint[LineCount(size)];
                for (int r = 0; r < size; r++)
                {
                    for (int col = 0; col < size; col++)
                    {
                        uint bit = 1u << (r * size + col);
                        lines[r] |= bit;
                        lines[size + col] |= bit;
                        if (r == col) lines[2 * size] |= bit;
                        if (r + col == size - 1) lines[2 * size + 1] |= bit;
                    }
                }
                Cache[size] = lines;
                return lines;
            }
        }

        // Bit i set when line i is fully marked.
        public static ushort CompleteLines(int size, uint marks)
        {
            var lines = Lines(size);
            ushort bits = 0;
            for (int i = 0; i < lines.Length; i++)
                if ((marks & lines[i]) == lines[i]) bits |= (ushort)(1 << i);
            return bits;
        }

        /// <summary>
        /// Valid sizes have at most 25 cells, so the shift stays under 32; 4x4 gives 0xFFFF.
        /// </summary>
        public static uint FullMask(int size) => size * size < 32 ? (1u << (size * size)) - 1u : 0xFFFFFFFFu;

        /// <summary>
        /// Bits above the board are masked off before comparing.
        /// </summary>
        public static bool IsBlackout(int size, uint marks) => (marks & FullMask(size)) == FullMask(size);

        public static int BestLine(int size, uint marks)
        {
            int best = 0;
            // Counts the marked cells in the fullest line; for example, 3 marked in a 4x4 row
            // gives 3.
            foreach (var line in Lines(size)) best = Math.Max(best, PopCount(marks & line));
            return best;
        }

        public static int PopCount(uint v)
        {
            // Each step clears the lowest set bit, so the loop runs once per set bit.
            int n = 0; while (v != 0) { v &= v - 1; n++; }
            return n;
        }

        public static int PopCount(ushort v) => PopCount((uint)v);
    }
}
