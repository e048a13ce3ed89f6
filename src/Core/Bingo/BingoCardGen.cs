/*
 * Deals one bingo card from the catalog squares that the round context allows, shrinking the board
 * when too few qualify. Generate clamps the size, builds the pool through Pool, and passes the
 * largest size the pool can fill to Build. Build uses an Rng made from the seed to shuffle and
 * pick squares, places a couple of common squares first, and caps Death squares at a share of the
 * cells.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;

namespace AfterlifeArcade.Core.Bingo
{
    public static class BingoCardGen
    {
        /// <summary>
        /// Share of the non-free cells that may hold Death squares while other squares remain to
        /// fill them.
        /// </summary>
        public const double MaxDeathShare = 0.4;

        // Two guaranteed so no card is all rarities.
        public const int MinCommons = 2;

        public static BingoCard Generate(ulong seed, int size, BingoContext ctx, bool companyPool = true)
        {
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            // Out-of-range sizes are clamped rather than rejected: 7 becomes 5 and 1 becomes 3.
            size = Math.Max(LineDetector.MinSize, Math.Min(LineDetector.MaxSize, size));

            var pool = Pool(ctx, companyPool);
            // Company rounds are small. A 5x5 needs 24 and a 4x4 needs
            // 16. Fall back to 4x4, then 3x3, rather than refusing.
            for (int s = size; s >= LineDetector.MinSize; s--)
            {
                int cells = Cells(s);
                // Generate only calls Build once the pool holds at least the needed count, so
                // Build never runs short of squares.
                if (pool.Count >= cells) return Build(seed, s, pool);
            }
            // With fewer than 9 allowed squares no card is made, and BingoRound.Deal then deals
            // nothing.
            return null; // not even 9 squares
        }

        public static List<SquareDef> Pool(BingoContext ctx, bool companyPool = true)
        {
            var pool = new List<SquareDef>();
            foreach (var d in BingoCatalog.All)
            {
                if (d.Category == SquareCategory.Company && !companyPool) continue;
                // A gate that throws drops only its own square instead of aborting the whole deal.
                bool ok; try { ok = d.Allowed(ctx); } catch (Exception) { ok = false; }
                if (ok) pool.Add(d);
            }
            return pool;
        }

        /// <summary>
        /// The 5x5 center is the free space, so the counts are 24 for 5x5, 16 for 4x4 and 9 for
        /// 3x3.
        /// </summary>
        public static int Cells(int size) => size * size - (size == 5 ? 1 : 0);
        /// <summary>
        /// For example, 4x4 gives 0.4 * 16 = 6.4, which rounds to 6; 5x5 gives 9.6, which rounds to
        /// 10; 3x3 gives 3.6, which rounds to 4.
        /// </summary>
        public static int MaxDeaths(int size) => (int)Math.Round(MaxDeathShare * Cells(size), MidpointRounding.AwayFromZero);

        static BingoCard Build(ulong seed, int size, List<SquareDef> pool)
        {
            var rng = new Rng(seed);
            int cells = Cells(size), deathCap = MaxDeaths(size);

            // Shuffle the pool; grab MinCommons commons first (Death cap respected),
            // then fill the rest, then shuffle the chosen set again.
            var shuffled = new List<SquareDef>(pool);
            rng.Shuffle(shuffled);

            var chosen = new List<SquareDef>(cells);
            int deaths = 0;
            foreach (var d in shuffled)
            {
                // If the pool holds fewer commons than MinCommons, this pass takes as many as it
                // finds.
                if (chosen.Count >= MinCommons) break;
                if (!d.Common) continue;
                if (d.Category == SquareCategory.Death && deaths >= deathCap) continue;
                chosen.Add(d);
                if (d.Category == SquareCategory.Death) deaths++;
            }
            foreach (var d in shuffled)
            {
                // The second pass fills in shuffled order, skipping squares already chosen and any
                // Death square past the cap.
                if (chosen.Count >= cells) break;
                if (chosen.Contains(d)) continue;
                if (d.Category == SquareCategory.Death && deaths >= deathCap) continue;
                chosen.Add(d);
                if (d.Category == SquareCategory.Death) deaths++;
            }
            // The last pass ignores the Death cap, so the card still fills when only Death squares
            // are left.
            foreach (var d in shuffled)
            {
                if (chosen.Count >= cells) break;
                if (!chosen.Contains(d)) chosen.Add(d);
            }
            // Without this reshuffle, the commons picked first would always sit in the first
            // cells.
            rng.Shuffle(chosen);

            var squares = new byte[size * size];
            int k = 0;
            for (int i = 0; i < squares.Length; i++)
            {
                // Index 12 is the 5x5 center; every other cell takes the next chosen square's id.
                if (size == 5 && i == (size * size) / 2)
                    squares[i] = 0; // center free space
                else
                    squares[i] = (byte)chosen[k++].Id;
            }
            return new BingoCard(size, squares);
        }
    }
}
