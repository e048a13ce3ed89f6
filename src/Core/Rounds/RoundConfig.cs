/*
 * Holds round timing values in milliseconds, which Validate rejects if any is negative, plus the
 * event kinds and an event that pairs a kind with a round number.
 */
using System;

namespace AfterlifeArcade.Core.Rounds;

// Timing knobs, milliseconds on the shared clock.
public sealed class RoundConfig
{
    public int FirstRoundDelayMs { get; set; } = 1000;
    public int LeadMs { get; set; } = 700;
    public int InterRoundMs { get; set; } = 3500;
    public int LatencySlackMs { get; set; } = 750;

    /// <summary>
    /// MemberwiseClone copies each int property, so changing a clone leaves the original untouched.
    /// </summary>
    public RoundConfig Clone() => (RoundConfig)MemberwiseClone();

    public void Validate()
    {
        if (FirstRoundDelayMs < 0 || LeadMs < 0 || InterRoundMs < 0 || LatencySlackMs < 0)
            throw new System.ArgumentException("negative delay");
    }
}

public enum RoundEventKind
{
    Scheduled,
    Resolved,
    Finished,
}

// One message the orchestrator wants put on the wire.
public readonly struct RoundEvent
{
    public RoundEvent(RoundEventKind kind, int round)
    {
        Kind = kind;
        Round = round;
    }

    public RoundEventKind Kind { get; }
    public int Round { get; }
}
