using System;

namespace AfterlifeArcade.Core.Bingo
{
    public sealed class BingoConfig
    {
        public bool Enabled { get; set; } = true;
        public int CardSize { get; set; } = 4; // default 4x4; set 5 for 5x5 (see BingoCard)
        public bool CompanyPool { get; set; } = true;
        public int FirstLineEcto { get; set; } = 25;
        public int LineEcto { get; set; } = 10;
        public int BlackoutEcto { get; set; } = 100;
        /// <summary>
        /// The default is WholeRound, the first enum member.
        /// </summary>
        public CountMode CountMode
        {
            get; set;
        } // what to count toward a card: the whole round by default, or events after the deal

        public void Validate()
        {
            // Any size other than 5 becomes 4, including 3. A 3x3 comes only from the generator's
            // fallback.
            if (CardSize != 5) CardSize = 4;
            // Payouts are clamped at zero.
            FirstLineEcto = Math.Max(0, FirstLineEcto);
            LineEcto = Math.Max(0, LineEcto);
            BlackoutEcto = Math.Max(0, BlackoutEcto);
        }
    }
}
