/*
 * Holds one placed wager as get-only values set once in the constructor: the player key, bettor
 * slot, chosen option byte, stake and its index, and placement time in milliseconds.
 */
using AfterlifeArcade.Core.Economy;

namespace AfterlifeArcade.Core.Bets
{
    public sealed class Bet
    {
        public Bet(PlayerKey key, byte bettorSlot, byte option, int stake, byte stakeIndex, long placedAtMs)
        {
            Key = key; BettorSlot = bettorSlot; Option = option; Stake = stake;
            StakeIndex = stakeIndex; PlacedAtMs = placedAtMs;
        }

        public PlayerKey Key { get; }
        public byte BettorSlot { get; }
        public byte Option { get; }
        public int Stake { get; }
        public byte StakeIndex { get; }
        public long PlacedAtMs { get; }
    }
}
