using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Bets
{
    /// <summary>
    /// The line for the Haul market: the median of the recorded hauls, rounded to the
    /// nearest 10 and never below <see cref="MinLine"/>.
    /// </summary>
    public sealed class HaulLine
    {
        public const int MinLine = 10;
        public const int MaxHistory = 64;

        private readonly List<int> _hauls = new List<int>();

        public IReadOnlyList<int> History => _hauls;

        /// <summary>
        /// A negative haul is stored as 0. Past MaxHistory entries, the oldest is dropped.
        /// </summary>
        public void Record(int haul) { _hauls.Add(Math.Max(0, haul)); if (_hauls.Count > MaxHistory) _hauls.RemoveAt(0); }

        /// <summary>
        /// Line for the next round: the median of recorded hauls rounded to the nearest 10.
        /// With no history it is the quota still owed per remaining day, rounded the same way.
        /// </summary>
        public int Line(int profitQuota, int quotaFulfilled, int daysUntilDeadline)
        {
            if (_hauls.Count == 0)
                return FirstRound(profitQuota, quotaFulfilled, daysUntilDeadline);
            var sorted = new List<int>(_hauls);
            sorted.Sort();
            int n = sorted.Count;
            // With an even count the two middle values are averaged: [30, 45, 80, 100] gives 62.5,
            // which rounds to 60.
            double med = n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
            return Round10(med);
        }

        public static int FirstRound(int profitQuota, int quotaFulfilled, int daysUntilDeadline)
            => Round10((double)(profitQuota - quotaFulfilled) / Math.Max(1, daysUntilDeadline));

        /// <summary>
        /// MinLine is both the rounding step and the floor: 65 becomes 70 (midpoints round away
        /// from zero), and 4 becomes 10.
        /// </summary>
        public static int Round10(double v) => Math.Max(MinLine,
            (int)Math.Round(v / MinLine, MidpointRounding.AwayFromZero) * MinLine);
    }
}
