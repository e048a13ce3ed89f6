#pragma warning disable CS8625
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Bets
{
    /// <summary>
    /// Pari-mutuel settlement and payouts. Pure and static: same inputs, same outputs.
    /// Money math stays in integer Ecto.
    /// </summary>
    public static class Settlement
    {
        /// <summary>
        /// Splits the whole pool among the winning bets in proportion to their stakes, each
        /// share floored; the floor remainder goes to the last winning bet. With no winning
        /// stake every bet gets its stake back and <paramref name="refunded"/> is true.
        /// </summary>
        /// <returns>Payouts parallel to <paramref name="stakes"/>.</returns>
        public static int[] PariMutuel(IReadOnlyList<int> stakes, IReadOnlyList<bool> winner, out bool refunded)
        {
            if (stakes.Count != winner.Count)
                throw new ArgumentException("stakes and winner differ in length");
            int count = stakes.Count;
            var payouts = new int[count];
            // Sums and the stake * total products are computed in long so large pools cannot
            // overflow int.
            long total = 0, winTotal = 0;
            int last = -1;
            for (int i = 0; i < count; i++)
            {
                if (stakes[i] < 0) throw new ArgumentOutOfRangeException(nameof(stakes));
                total += stakes[i];
                if (winner[i]) { winTotal += stakes[i]; last = i; }
            }

            // Winners whose stakes are all zero count as no winner, and everyone is refunded.
            if (winTotal == 0)
            {
                refunded = true;
                for (int i = 0; i < count; i++) payouts[i] = stakes[i];
                return payouts;
            }

            refunded = false;
            long distributed = 0;
            for (int i = 0; i < count; i++)
            {
                if (!winner[i]) continue; // a loser's stake is already gone
                // Stakes 10 (win), 25 (win) and 50 (lose) give total 85 and winTotal 35. The
                // shares are 24 and 60, the remainder of 1 goes to the last winner, and 85 is paid
                // in all.
                long share = stakes[i] * total / winTotal;
                payouts[i] = (int)share;
                distributed += share;
            }
            // The whole pool is always paid out; the floor loss is at most one Ecto per winner.
            payouts[last] += (int)(total - distributed);
            return payouts;
        }

        /// <summary>
        /// The multiplier shown for one option: the whole pool over the option's pool.
        /// Cosmetic, not the payout.
        /// </summary>
        public static double Multiplier(int totalPool, int optionPool)
            => optionPool > 0
                ? (double)totalPool / optionPool
                : 0.0; // nobody on it
    }
}
