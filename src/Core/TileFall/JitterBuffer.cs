using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.TileFall;

/// <summary>
/// Decides what render-tick the client displays. Targets <see cref="TargetDelayTicks"/> ticks of
/// buffered snapshot lag and speeds up or slows down gently around it. A gap too
/// far beyond the target resyncs instead of warping through the intermediate
/// positions.
///
/// Pure logic, no timing dependencies: feed it the timestamps and it only decides
/// gaps and speeds, which is what makes it testable.
/// </summary>
public sealed class PlayoutClock
{
    public PlayoutClock(double tickMs, double targetDelayTicks = 3, double resyncTicks = 40)
    {
        if (tickMs <= 0) throw new ArgumentOutOfRangeException(nameof(tickMs));
        TickMs = tickMs;
        TargetDelayTicks = targetDelayTicks;
        ResyncTicks = resyncTicks;
    }

    public double TickMs { get; }
    public double TargetDelayTicks { get; }
    /// <summary>How far beyond the target delay the render clock may fall behind
    /// the newest snapshot before it jumps, in ticks.</summary>
    public double ResyncTicks { get; }

    public bool Started { get; private set; }
    public int NewestTick { get; private set; }
    public double RenderTick { get; private set; }
    public int Resyncs { get; private set; }

    public void OnSnapshot(int tick)
    {
        if (!Started)
        {
            Started = true;
            NewestTick = tick;
            // Start the target delay behind the first tick, but never below tick 0.
            RenderTick = Math.Max(0, tick - TargetDelayTicks);
            return;
        }
        // Older or repeated ticks never move NewestTick backwards.
        if (tick > NewestTick) NewestTick = tick;
    }

    /// <summary>Advance the render clock by one rendered frame of <paramref name="dtMs"/>.</summary>
    public void Advance(double dtMs)
    {
        if (!Started || dtMs <= 0) return;
        double gap = NewestTick - RenderTick;
        // With the defaults, the jump happens once the gap exceeds 3+40 = 43 ticks, about 2.15 s
        // at 50 ms ticks.
        if (gap > TargetDelayTicks + ResyncTicks)
        {
            RenderTick = NewestTick - TargetDelayTicks;
            Resyncs++;
            return;
        }
        // Run faster when further behind than the target delay, slower when closer.
        double speed;
        // With target 3: a gap of 7 runs at 1.6, a gap of 5 at 1.25, a gap of 1.5 at 0.85. A 16 ms
        // frame at 1.25 with 50 ms ticks advances 0.4 ticks.
        if (gap > TargetDelayTicks + 3) speed = 1.6;
        else if (gap > TargetDelayTicks + 1) speed = 1.25;
        else if (gap < TargetDelayTicks - 1) speed = 0.85;
        else speed = 1.0;
        // The clock never passes the newest snapshot, so playback holds instead of extrapolating.
        RenderTick = Math.Min(NewestTick, RenderTick + dtMs / TickMs * speed);
    }
}

/// <summary>
/// The last N snapshots, sampled by render tick. Positions interpolate between the
/// two surrounding snapshots, but a player who jumped more than one cell between
/// them snaps instead of sliding across the arena.
/// </summary>
public sealed class SnapshotBuffer
{
    private readonly List<TileFallSnapshot> _items = new();
    private readonly int _capacity;

    public SnapshotBuffer(int capacity = 64)
    {
        // At least two snapshots are kept so an interval can exist to interpolate across.
        _capacity = Math.Max(2, capacity);
    }

    public int Count => _items.Count;
    public TileFallSnapshot? Newest => _items.Count == 0 ? null : _items[^1];

    /// <summary>Drop duplicates and out-of-order arrivals; keep ascending ticks.</summary>
    public bool Add(TileFallSnapshot s)
    {
        // Ticks must strictly increase, which Sample's forward scan relies on.
        if (_items.Count > 0 && s.Tick <= _items[^1].Tick) return false;
        _items.Add(s);
        if (_items.Count > _capacity) _items.RemoveAt(0);
        return true;
    }

    /// <summary>Discard snapshots that sampling can no longer reach.</summary>
    public void Trim(double renderTick)
    {
        // Keep one at-or-before so the interval containing renderTick stays intact.
        while (_items.Count > 2 && _items[1].Tick <= renderTick) _items.RemoveAt(0);
    }

    /// <summary>
    /// Where a player should be drawn at <paramref name="renderTick"/>, as a cell
    /// coordinate. Returns false with no snapshots; before the first or past the
    /// last it holds the end value rather than extrapolating.
    /// </summary>
    public bool Sample(double renderTick, int slot, out float x, out float y, out bool alive)
    {
        x = y = 0;
        alive = false;
        if (_items.Count == 0) return false;

        TileFallSnapshot? a = null, b = null;
        foreach (var s in _items)
        {
            // a is the last snapshot at or before renderTick, and b is the first one after it.
            if (s.Tick <= renderTick) a = s;
            else { b = s; break; }
        }
        // Before the first snapshot both ends are the first one. Past the last, both are the last
        // one.
        a ??= b!;
        b ??= a;
        if (slot < 0 || slot >= a.Players.Length || slot >= b.Players.Length) return false;

        TileFallPlayerState pa = a.Players[slot], pb = b.Players[slot];
        double u = b.Tick == a.Tick ? 1 : Clamp01((renderTick - a.Tick) / (b.Tick - a.Tick));
        int dx = Math.Abs(pa.X - pb.X), dy = Math.Abs(pa.Y - pb.Y);
        // For a jump from (2,2) to (5,2), the player stays drawn at (2,2) until u reaches 0.5,
        // then appears at (5,2).
        if (Math.Max(dx, dy) > 1)
        {
            TileFallPlayerState snap = u < 0.5 ? pa : pb;
            x = snap.X;
            y = snap.Y;
        }
        else
        {
            x = (float)(pa.X + (pb.X - pa.X) * u);
            y = (float)(pa.Y + (pb.Y - pa.Y) * u);
        }
        // Death shows only once the later snapshot is fully reached.
        alive = u >= 1 ? pb.Alive : pa.Alive;
        return true;
    }

    private static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
}
