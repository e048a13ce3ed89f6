using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Qte;

namespace AfterlifeArcade.Core.Client;

/// <summary>
/// Assembles the QTE broadcasts into something a screen can draw: the live
/// prompt, a running scoreboard, and enough of the last round to announce how
/// it went. It reads nothing itself and holds no clock of its own.
/// </summary>
public sealed class QteClientView
{
    public QteClientView(QteConfig cfg, int participants, int totalRounds)
    {
        Config = cfg;
        // Indexed by participant slot. ArcadeClient drops results whose line count differs from
        // the participant count, so every index stays in range.
        Wins = new int[participants];
        TotalRounds = totalRounds;
    }

    public QteConfig Config { get; }

    /// <summary>The host decides how long a match is, and carries it in each prompt.</summary>
    public int TotalRounds { get; internal set; }

    /// <summary>The prompt on screen right now; null between rounds.</summary>
    public QteClientRound? Current { get; internal set; }

    /// <summary>The last round's outcome, for the result line.</summary>
    public QteRoundResultMsg? LastResult { get; internal set; }

    /// <summary>Wins per participant, by slot.</summary>
    public int[] Wins { get; }
}
