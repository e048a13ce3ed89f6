using AfterlifeArcade.Core.Qte;

namespace AfterlifeArcade.Core.Client;

/// <summary>
/// One solo round sequence, local only. The reaction game's sandbox: its own rounds, its own
/// clock, no bearing on any match. It sends nothing over the network.
/// </summary>
public sealed class PracticeSession
{
    private readonly QteSim _sim;
    private readonly List<QteEvent> _events = new();
    private readonly List<QteAnswer> _results = new();

    public PracticeSession(QteConfig config, ulong seed, long localNowMs)
    {
        // Practice is the player's own reactions, not an estimate of someone else's, so it
        // gets NO latency compensation: the wider window that pays for network delay in a
        // real match would only make a local loop more generous, and would make times here
        // unlike anything the player will actually get. It reuses
        // the shared sim so the rules it demonstrates are the rules being played.
        var cfg = config.Clone();
        // Only the clone is changed, so the config the caller passed keeps its slack for real
        // matches.
        cfg.LatencySlackMs = 0;
        Config = cfg;
        // Player id 0: a single anonymous participant, since nobody wins or loses.
        _sim = new QteSim(cfg, seed, new ulong[] { 0 }, localNowMs);
    }

    public QteConfig Config { get; }

    /// <summary>
    /// The prompt on screen, or null before the first round. A resolved round stays until the
    /// next one is scheduled, so the view can show its answer in the gap.
    /// </summary>
    public QteClientRound? Current { get; private set; }

    /// <summary>The round just finished, for feedback.</summary>
    public QteAnswer? LastResult { get; private set; }

    /// <summary>Every round attempted.</summary>
    public IReadOnlyList<QteAnswer> Results => _results;

    public bool IsFinished => _sim.IsFinished;
    public int Round => _sim.Round;
    public int TotalRounds => _sim.TotalRounds;

    /// <summary>Fastest round, as the sim reports it.</summary>
    public int BestMs => _sim.BestMs(0);

    /// <summary>Mean reaction over the valid rounds, -1 when there are none.</summary>
    public int AverageMs
    {
        get
        {
            long sum = 0; int n = 0;
            // Integer division truncates: 250 and 251 average to 250.
            foreach (var a in _results) if (a.Outcome == QteOutcome.Valid) { sum += a.ReactionMs; n++; }
            return n == 0 ? -1 : (int)(sum / n);
        }
    }

    /// <summary>
    /// One frame. <paramref name="pressed"/> is a fresh press this frame, or
    /// <see cref="QteKey.None"/> for none.
    /// <paramref name="pressLocalMs"/> stamps when that key arrived, so a press
    /// queued behind a frame spike is not charged for it.
    /// </summary>
    public void Update(long localNowMs, QteKey pressed, long pressLocalMs = long.MinValue)
    {
        // A finished session ignores frames. Its results stay readable.
        if (_sim.IsFinished) return;

        if (Current != null)
        {
            // Both clocks are local, since practice has no server time.
            Current.Update(localNowMs, localNowMs);
            // A key the round does not understand is not an answer.
            if (QteRules.IsKey(pressed) && Current.Press(pressed, localNowMs, localNowMs, Config, pressLocalMs))
                _sim.Submit(playerId: 0, round: Current.Round, reactionMs: Current.ReactionMs, key: pressed);
        }

        _sim.Update(localNowMs, _events);
        foreach (var ev in _events)
        {
            if (ev.Kind == QteEventKind.RoundScheduled)
            {
                // The prompt's time and key come from the sim's current round, just started.
                Current = new QteClientRound(ev.Round, _sim.PromptAtMs, _sim.Key);
                Current.Update(localNowMs, localNowMs);
            }
            else if (ev.Kind == QteEventKind.RoundResolved)
            {
                var answer = _sim.Answer(0);
                _results.Add(answer);
                LastResult = answer;
            }
        }
        // The list is reused across frames, so it must be empty before the next Update fills it.
        _events.Clear();
    }
}
