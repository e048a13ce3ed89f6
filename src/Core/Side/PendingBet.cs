/*
 * Immutable record of a bet request: market, option and stake index as bytes, plus the send time
 * in milliseconds.
 */
using AfterlifeArcade.Core.Economy;

namespace AfterlifeArcade.Core.Side
{
    public readonly struct PendingBet
    {
        public PendingBet(byte marketId, byte option, byte stakeIndex, long sentAtMs)
        {
            MarketId = marketId;
            Option = option;
            StakeIndex = stakeIndex;
            SentAtMs = sentAtMs;
        }

        public byte MarketId { get; }
        public byte Option { get; }
        public byte StakeIndex { get; }
        public long SentAtMs { get; }
    }
}
