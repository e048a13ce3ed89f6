using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.TileFall;

namespace AfterlifeArcade.Core.Client;

/// <summary>
/// One match as a client knows it, built from its <see cref="MatchStartMsg"/>.
/// The snapshots build the view of a tile-fall session; the per-round prompts
/// build the view of a QTE or round-based session.
/// </summary>
public sealed class ClientMatch
{
    internal ClientMatch(MatchStartMsg start, ulong localId)
    {
        Start = start;
        // -1 when the local id is not among the participants, which makes this client a spectator.
        LocalSlot = Array.IndexOf(start.Participants, localId);

        // Grid is checked first and at most one view is built. A game that matches none leaves all
        // three null, and Update sends nothing for it.
        if (Games.IsGrid(start.Game))
        {
            // Integer milliseconds per tick: 20 Hz gives 50, 30 Hz gives 33.
            int tickMs = 1000 / start.TickRate;
            TileFall = new TileFallClientView(start.Participants, localId, tickMs);
        }
        else if (Games.IsRound(start.Game))
        {
            Round = new RoundClientView(start.Participants.Length);
        }
        else if (start.Game == GameId.QteDuel)
        {
            var cfg = new QteConfig { Rounds = start.QteRounds, EarlyMs = start.QteEarlyMs, WindowMs = start.QteWindowMs };
            Qte = new QteClientView(cfg, start.Participants.Length, start.QteRounds);
        }
    }

    public MatchStartMsg Start { get; }
    public byte MatchId => Start.MatchId;
    public GameId Game => Start.Game;
    public IReadOnlyList<ulong> Participants => Start.Participants;

    /// <summary>This client's slot in a participant match, or -1 for a spectator.</summary>
    public int LocalSlot { get; }
    public bool IsParticipant => LocalSlot >= 0;

    public TileFallClientView? TileFall { get; }
    public QteClientView? Qte { get; }
    public RoundClientView? Round { get; }

    /// <summary>Set once the match is over.</summary>
    public MatchEndMsg? End { get; internal set; }

    /// <summary>
    /// Compared on the server clock, since StartAtMs is the host's time.
    /// </summary>
    public bool HasStarted(long serverNowMs) => serverNowMs >= Start.StartAtMs;
}
