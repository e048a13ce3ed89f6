using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;

namespace AfterlifeArcade.Core.Bingo
{
    // What the round offers at deal time: hazards, weather and crew size
    // gate which squares may appear,
    // so a card can never promise an event the round cannot produce.
    public sealed class BingoContext
    {
        public bool IsCompany { get; set; }
        public Weather Weather { get; set; }
        public bool HasMines { get; set; }
        public bool HasTurrets { get; set; }
        public bool HasSpikeTraps { get; set; }
        public bool HasCruiser { get; set; }
        public bool HasTeleporter { get; set; }
        public bool HasInverseTeleporter { get; set; }
        public bool HasDockedApparatus { get; set; }
        /// <summary>
        /// Players gates DoubleKill, ShipLeavesEarly and ThreeDeaths, while LivingAtStart gates
        /// Teamkill.
        /// </summary>
        public int Players { get; set; }
        public int LivingAtStart { get; set; }
        public int HaulTarget { get; set; }
        /// <summary>
        /// Get-only and never null, so fill it with Add. Killed-by squares check it for their enemy
        /// kind.
        /// </summary>
        public HashSet<CandidateKind> Enemies { get; } = new HashSet<CandidateKind>();
    }
}
