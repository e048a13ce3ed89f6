using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Rounds;

namespace AfterlifeArcade.Core.Client;

/// <summary>
/// Assembles the broadcasts of a round of another game into something a screen
/// can draw: the live prompt, the running tallies, who is still in, and enough
/// of the last round to announce how it went. It reads nothing itself and holds
/// no clock of its own.
/// </summary>
public sealed class RoundClientView
{
    public RoundClientView(int participants)
    {
        Alive = new bool[participants];
        // Everyone starts alive so a participant can answer the first prompt before any result
        // arrives.
        for (int i = 0; i < participants; i++) Alive[i] = true;
        Totals = new int[participants];
    }

    /// <summary>How long the match is, as the host's latest prompt says.</summary>
    public int MaxRounds { get; internal set; }

    /// <summary>The prompt on screen right now; null between rounds.</summary>
    public RoundClientRound? Current { get; internal set; }

    /// <summary>The last round's outcome, for the result line.</summary>
    public RoundResultMsg? LastResult { get; internal set; }

    /// <summary>Who is still alive, by slot.</summary>
    public bool[] Alive { get; }

    /// <summary>Total score per participant, by slot.</summary>
    public int[] Totals { get; }
}
