/*
 * Pairs an encoded payload with its message kind and the player ids it goes to, and keeps a set of
 * plain counters that record host activity.
 */
using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.Rounds;
using AfterlifeArcade.Core.TileFall;

namespace AfterlifeArcade.Core.Host;

public readonly struct Outgoing
{
    /// <summary>
    /// The arrays are stored as given, without copying them.
    /// </summary>
    public Outgoing(ulong[] targets, byte[] data, MsgKind kind) { Targets = targets; Data = data; Kind = kind; }
    public ulong[] Targets { get; }
    public byte[] Data { get; }
    public MsgKind Kind { get; }
}

public sealed class HostStats
{
    public int SideErrors;
    public int Received;
    public int Dropped;
    public int Rejected;
    public int Sent;
    public int MatchesStarted;
    public int MatchesFinished;
    public int MatchesAborted;
    public int Pruned;
}
