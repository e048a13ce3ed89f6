using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Economy;
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Side
{
    /// <summary>
    /// Everything the side games run on, one place, so the server and the mod
    /// cannot disagree about what is on.
    /// </summary>
    public sealed class SideConfig
    {
        /// <summary>True when any game is on.</summary>
        public bool AnyEnabled { get { return Bets.Enabled || Bingo.Enabled; } }

        /// <summary>
        /// Clamps values into working ranges; call after loading, before the config is used.
        /// </summary>
        public void Validate()
        {
            Bets.Validate();
            Bingo.Validate();
            Ecto.Validate();
            Haunt.Validate();
            // At least one per second, so 0 or a negative cannot block every client message.
            MaxBetMessagesPerSecond = Math.Max(1, MaxBetMessagesPerSecond);
            MaxSideRequestsPerSecond = Math.Max(1, MaxSideRequestsPerSecond);
            // Example: 40 becomes 16 and 0 becomes 1.
            FeedRows = Math.Max(1, Math.Min(16, FeedRows));
            // 0 is allowed; only negatives are raised.
            BookFlushMs = Math.Max(0, BookFlushMs);
        }

        public BetsConfig Bets { get; set; } = new BetsConfig();
        public BingoConfig Bingo { get; set; } = new BingoConfig();

        /// <summary>Ecto settings.</summary>
        public EctoConfig Ecto { get; set; } = new EctoConfig();

        /// <summary>Afterlife haunting settings.</summary>
        public HauntConfig Haunt { get; set; } = new HauntConfig();

        /// <summary>Ecto for a generic minigame win and for second place.</summary>
        public int MinigameWinEcto { get; set; } = 20;
        public int MinigameSecondEcto { get; set; } = 10;

        // Abuse budgets for what remains open to clients.
        public int MaxBetMessagesPerSecond { get; set; } = 4;
        public int MaxSideRequestsPerSecond { get; set; } = 2;

        /// <summary>Recent events on the client cards.</summary>
        public int FeedRows { get; set; } = 8;

        /// <summary>How often the host may send a fresh book while a round is open, ms.</summary>
        public int BookFlushMs { get; set; } = 200;
    }

    /// <summary>
    /// What the service needs to know about a round as it starts, with the
    /// run's quota numbers.
    /// </summary>
    public sealed class RoundStart
    {
        public BingoContext Context { get; set; } = new BingoContext();
        public List<byte> Living { get; set; } = new List<byte>();
        public int ProfitQuota { get; set; }
        public int QuotaFulfilled { get; set; }
        public int DaysUntilDeadline { get; set; }
    }

    /// <summary>Abuse and health counters.</summary>
    public sealed class SideStats
    {
        /// <summary>
        /// Plain public fields that callers increment directly.
        /// </summary>
        public int BetsPlaced, BetsRefused, RateLimited;
        public int Requests, CardsDealt, EventsLogged, Settlements;
        public int Haunts;
    }
}
