using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.TileFall;

/// <summary>
/// Client-side adapter between a game instance's snapshot stream and the screen.
///
/// Remote players and the floor play back a little in the past from buffered
/// snapshots. The local player is predicted a little ahead: its inputs were sent
/// with sequence numbers, and when the snapshot confirms one the prediction
/// replays only the still-unconfirmed inputs from the confirmed state (host
/// processes a player's inputs in order, so that stays deterministic).
///
/// Only Unity-free code lives here so it can be compiled and tested standalone.
/// </summary>
public sealed class LocalPredictor
{
    /// <summary>
    /// CanMove refuses new moves once this many inputs are unconfirmed, which caps how far the
    /// prediction can run ahead of the host.
    /// </summary>
    public const int MaxPending = 6;
    public const double DefaultRttMs = 250;
    public const int SafetyTicks = 2;

    private readonly struct Pending
    {
        public Pending(ushort seq, Dir dir, long sentMs) { Seq = seq; Dir = dir; SentMs = sentMs; }
        public ushort Seq { get; }
        public Dir Dir { get; }
        /// <summary>Local clock when sent.</summary>
        public long SentMs { get; }
    }

    /// <summary>
    /// Held in send order, so Replay reapplies the inputs in the same order the host processes
    /// them.
    /// </summary>
    private readonly System.Collections.Generic.List<Pending> _pending = new();
    private TileFallSnapshot? _snap;
    private long _snapRecvMs;
    private int _slot = -1;

    public LocalPredictor(double tickMs = 50)
    {
        if (tickMs <= 0) throw new ArgumentOutOfRangeException(nameof(tickMs));
        TickMs = tickMs;
        RttMs = DefaultRttMs;
    }

    public double TickMs { get; }
    public int X { get; private set; }
    public int Y { get; private set; }
    public bool Alive { get; private set; }
    public bool HasState => _snap != null;
    public int PendingCount => _pending.Count;

    /// <summary>Size of the last reconciliation jump in cells — visible in tests.</summary>
    public int LastCorrection { get; private set; }
    /// <summary>Largest correction since reset.</summary>
    public int MaxCorrection { get; private set; }
    /// <summary>Snap distance at the moment of death (excluded from correction stats).</summary>
    public int DeathSnap { get; private set; }

    /// <summary>Smoothed snapshot round-trip time in ms, updated from acks.</summary>
    public double RttMs { get; private set; }
    public int RttSamples { get; private set; }

    public void Reset()
    {
        _pending.Clear();
        _snap = null;
        _slot = -1;
        MaxCorrection = DeathSnap = LastCorrection = 0;
        RttMs = DefaultRttMs;
        RttSamples = 0;
    }

    public void OnSnapshot(TileFallSnapshot snap, int slot, long localNowMs = 0)
    {
        if (slot < 0 || slot >= snap.Players.Length) return;
        bool hadPrediction = _snap != null;
        bool wasAlive = Alive;
        int oldX = X, oldY = Y;

        _snap = snap;
        _snapRecvMs = localNowMs;
        _slot = slot;
        TileFallPlayerState ps = snap.Players[slot];

        // Confirm acked inputs and sample the round trip.
        if (ps.HasSeq)
        {
            // Walk backwards so RemoveAt does not shift entries not yet visited. SeqNewer decides
            // order, so sequence wraparound is handled there rather than with a plain comparison.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (!TileFallSim.SeqNewer(_pending[i].Seq, ps.LastSeq))
                {
                    // Only the exactly acked input is timed. Older inputs confirmed by the same
                    // snapshot were sent earlier, so timing them would overstate the round trip.
                    if (_pending[i].Seq == ps.LastSeq) SampleRtt(localNowMs - _pending[i].SentMs);
                    _pending.RemoveAt(i);
                }
            }
        }

        // Once dead the host stops reading inputs, so predictions must be dropped.
        if (!ps.Alive) _pending.Clear();

        // Restart from the confirmed position, then reapply only the inputs still pending. This
        // must come after pruning, or confirmed moves would be applied twice.
        Replay();

        // Chebyshev distance between the prediction before and after the snapshot. Predicted (4,5)
        // and replayed (4,3) gives 2. It is 0 on the first snapshot because nothing was predicted
        // yet.
        int jump = hadPrediction ? Math.Max(Math.Abs(X - oldX), Math.Abs(Y - oldY)) : 0;
        // A death snap is kept apart so that dying does not inflate MaxCorrection.
        if (hadPrediction && wasAlive && !Alive)
        {
            DeathSnap = jump;
            LastCorrection = 0;
        }
        else
        {
            LastCorrection = jump;
            if (LastCorrection > MaxCorrection) MaxCorrection = LastCorrection;
        }
    }

    /// <summary>How far ahead of the newest snapshot the clock may run: the RTT in
    /// ticks, the time since the snapshot arrived, and a safety allowance.</summary>
    public double LeadTicks(long localNowMs)
    {
        double sinceMs = Math.Max(0, localNowMs - _snapRecvMs);
        // With RTT 250 ms, 100 ms since the snapshot and 50 ms ticks, the lead is (250+100)/50 + 2
        // = 9 ticks.
        return (RttMs + sinceMs) / TickMs + SafetyTicks;
    }

    /// <summary>
    /// Would this direction change the predicted position? Blocked by the
    /// predicted cell being already fallen, or by it being cracking with no more
    /// ticks left than the current lead.
    /// </summary>
    public bool CanMove(Dir dir, long localNowMs = 0)
    {
        if (_snap is null || !Alive || !dir.IsMove() || _pending.Count >= MaxPending) return false;
        int nx = X + dir.Dx(), ny = Y + dir.Dy();
        TileState t = _snap.TileAt(nx, ny);
        if (t == TileState.Fallen) return false;
        // The index is in bounds here because TileAt reports out-of-grid cells as Fallen, which
        // returned above. A timer of 8 against a lead of 9 is refused, because the tile would be
        // gone before the host applies the move.
        if (t == TileState.Cracking && _snap.Timers[ny * _snap.Width + nx] <= LeadTicks(localNowMs))
            return false;
        return true;
    }

    /// <summary>Is the host going to lose this cell within our predicted moment?</summary>
    public bool IsDoomed(int x, int y, long localNowMs)
    {
        if (_snap is null || x < 0 || y < 0 || x >= _snap.Width || y >= _snap.Height) return false;
        int i = y * _snap.Width + x;
        return _snap.Tiles[i] == TileState.Cracking && _snap.Timers[i] <= LeadTicks(localNowMs);
    }

    public void OnInputSent(ushort seq, Dir dir, long localNowMs = 0)
    {
        if (_snap is null) return;
        _pending.Add(new Pending(seq, dir, localNowMs));
        Apply(dir);
    }

    private void SampleRtt(long sampleMs)
    {
        // localNowMs defaults to 0, so calls without a time give negative samples, which are
        // skipped. The first sample is taken as is, then smoothed: 250 blended with a sample of
        // 100 gives 220.
        if (sampleMs < 0 || sampleMs > 5000) return;   // untimed or stale ack
        RttMs = RttSamples == 0 ? sampleMs : RttMs * 0.8 + sampleMs * 0.2;
        RttSamples++;
    }

    private void Replay()
    {
        if (_snap is null || _slot < 0) return;
        TileFallPlayerState ps = _snap.Players[_slot];
        X = ps.X;
        Y = ps.Y;
        Alive = ps.Alive;
        foreach (Pending p in _pending) Apply(p.Dir);
    }

    private void Apply(Dir dir)
    {
        if (_snap is null || !Alive) return;
        int nx = X + dir.Dx(), ny = Y + dir.Dy();
        // Only Fallen blocks here, so a replay may still walk onto a cracking tile.
        if (_snap.TileAt(nx, ny) == TileState.Fallen) return;   // host would no-op too
        X = nx;
        Y = ny;
    }
}

/// <summary>
/// Decides which queued directions become real moves. Moves are rate-limited to
/// <c>IntervalMs</c>; a fresh press is buffered while the limit runs so that
/// pressing two keys at once does not lose the second one.
/// </summary>
public sealed class MoveRepeater
{
    public MoveRepeater(int intervalMs = 170)
    {
        if (intervalMs < 1) throw new ArgumentOutOfRangeException(nameof(intervalMs));
        IntervalMs = intervalMs;
    }

    public int IntervalMs { get; }
    private Dir _held, _buffered;
    private long _lastMoveMs;
    private bool _hasMoved;

    public void Reset()
    {
        _held = _buffered = Dir.None;
        _hasMoved = false;
    }

    /// <summary>
    /// <paramref name="pressed"/> is a move key pressed this frame;
    /// <paramref name="held"/> is the held direction. A newly held direction is
    /// buffered like a press; an unchanged held direction only repeats.
    /// </summary>
    public Dir Update(Dir held, Dir pressed, long nowMs)
    {
        // A press takes priority over a change in the held key. Only the latest one is kept, so a
        // third key overwrites the second.
        if (pressed.IsMove()) _buffered = pressed;
        else if (held.IsMove() && held != _held) _buffered = held;
        _held = held;

        // Before any move, or after Refund, there is no interval to wait for, so the first move is
        // immediate.
        if (_hasMoved && nowMs - _lastMoveMs < IntervalMs) return Dir.None;

        Dir chosen;
        // The buffered direction is used up once. Afterwards only the held key repeats.
        if (_buffered.IsMove()) { chosen = _buffered; _buffered = Dir.None; }
        else if (_held.IsMove()) chosen = _held;
        else return Dir.None;
        _lastMoveMs = nowMs;
        _hasMoved = true;
        return chosen;
    }

    /// <summary>The client refused this move, so don't penalise the next one.</summary>
    public void Refund() => _hasMoved = false;
}

/// <summary>
/// Per-tick display state for one instance, combining snapshot buffering with
/// local prediction. Feed <see cref="OnSnapshot"/> as packets arrive and call
/// <see cref="Update"/> once per rendered frame.
/// </summary>
public sealed class TileFallClientView
{
    public SnapshotBuffer Buffer { get; } = new(64);
    public PlayoutClock Clock { get; }
    public LocalPredictor Predictor { get; }
    public MoveRepeater Repeater { get; } = new(170);

    public IReadOnlyList<ulong> Participants { get; }
    public int LocalSlot { get; }
    public bool IsParticipant => LocalSlot >= 0;
    public TileFallSnapshot? Latest => Buffer.Newest;
    public int SnapshotsReceived { get; private set; }

    public TileFallClientView(IReadOnlyList<ulong> participants, ulong localId, int tickMs)
    {
        Participants = participants;
        LocalSlot = -1;
        // There is no break, so if the id appears twice the last slot wins. If it is absent the
        // view stays a spectator with slot -1.
        for (int i = 0; i < participants.Count; i++)
            if (participants[i] == localId) LocalSlot = i;
        Clock = new PlayoutClock(tickMs);
        Predictor = new LocalPredictor(tickMs);
    }

    public void OnSnapshot(TileFallSnapshot s, long localNowMs = 0)
    {
        if (s.Players.Length != Participants.Count) return;   // wrong session
        if (!Buffer.Add(s)) return;                            // duplicate or stale
        SnapshotsReceived++;
        Clock.OnSnapshot(s.Tick);
        if (IsParticipant) Predictor.OnSnapshot(s, LocalSlot, localNowMs);
    }

    /// <summary>
    /// Advance one rendered frame. Returns a move to report to the host, if the
    /// player asked for one this frame and we were allowed to make it.
    /// </summary>
    public bool Update(double dtMs, long localNowMs, Dir held, Dir pressed, bool inputAllowed,
                       out ushort seq, out Dir move)
    {
        seq = 0;
        move = Dir.None;
        Clock.Advance(dtMs);
        // Snapshots more than 2 ticks behind the render tick are released. Trim still keeps one at
        // or before it for interpolation.
        Buffer.Trim(Clock.RenderTick - 2);

        if (!IsParticipant || !inputAllowed || !Predictor.HasState || !Predictor.Alive)
        {
            Repeater.Reset();   // a direction held during the old round must not act on the new one
            return false;
        }
        Dir d = Repeater.Update(held, pressed, localNowMs);
        if (!d.IsMove()) return false;
        // The refused move does not start the rate limit, so the next key can act at once.
        if (!Predictor.CanMove(d, localNowMs)) { Repeater.Refund(); return false; }

        // Sequence numbers wrap after 65535.
        seq = unchecked(_nextSeq++);
        if (_nextSeq == 0) _nextSeq = 1;   // 0 means "none"
        move = d;
        Predictor.OnInputSent(seq, d, localNowMs);
        return true;
    }

    /// <summary>Where to draw a player: predicted for us, buffered for everyone else.</summary>
    public bool GetDisplay(int slot, out float x, out float y, out bool alive)
    {
        // Until the first snapshot, even the local player comes from the buffer.
        if (slot == LocalSlot && Predictor.HasState)
        {
            x = Predictor.X; y = Predictor.Y; alive = Predictor.Alive;
            return true;
        }
        return Buffer.Sample(Clock.RenderTick, slot, out x, out y, out alive);
    }

    private ushort _nextSeq = 1;
}
