using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.Rounds;

namespace AfterlifeArcade.Core.Client;

/// <summary>
/// The client end of the protocol: lobby state and the match in progress,
/// with no dependence on Unity or the network layer.
///
/// It is a pure state holder fed two ways: <see cref="Receive"/> with each
/// decoded packet, and <see cref="Update"/> once per frame with the local input
/// state. Anything it wants sent goes in an outbox the caller drains.
/// </summary>
public sealed class ArcadeClient
{
    /// <summary>How long the client waits on the host's answer before deciding the host has no mod.</summary>
    public const int HelloTimeoutMs = 10000;

    /// <summary>How often it asks again once the host has stopped. A host that starts again is found.</summary>
    public const int HelloRetryMs = 10000;

    /// <summary>
    /// Already encoded, in the order Send was called.
    /// </summary>
    private readonly List<byte[]> _outbox = new();

    /// <summary>
    /// After a stop this doubles as the retry clock for HelloRetryMs.
    /// </summary>
    private long _helloSentLocalMs;
    /// <summary>
    /// Retries after a stop only happen for a host that answered at least once with a welcome or a
    /// roster.
    /// </summary>
    private bool _hostAnswered;

    // The local millisecond clock as of the last accepted frame: the start of the
    // interval a queued QTE press belongs to.
    long _prevFrameLocalMs = long.MinValue;

    public string HostVersion { get; private set; } = "";

    public ArcadeClient(ulong localId, string modVersion)
    {
        LocalId = localId;
        ModVersion = modVersion ?? "";
        // Side-game messages go through the same outbox, so they keep their order relative to this
        // client's own.
        Side = new Side.SideClient(Send);
    }

    public Side.SideClient Side { get; }
    public ulong LocalId { get; }
    public string ModVersion { get; }

    // ------------------------------------------------------------------ state

    public bool HelloSent { get; private set; }

    /// <summary>Whether the host has answered as running the mod.</summary>
    public bool HostHasMod { get; private set; }
    public bool HostStopped { get; private set; }
    public bool Rejected { get; private set; }
    public RejectReason RejectReason { get; private set; }
    public byte HostProtocol { get; private set; }

    /// <summary>
    /// True once the greeting has gone unanswered for longer than
    /// <see cref="HelloTimeoutMs"/>.
    /// </summary>
    public bool HostSilent(long localNowMs)
        => HelloSent && !HostHasMod && !HostStopped && !Rejected && localNowMs - _helloSentLocalMs > HelloTimeoutMs;

    public bool InLobby { get; private set; }
    public bool OptedIn { get; private set; }

    /// <summary>The latest roster, or null before the host answers the join.</summary>
    public RosterMsg? Roster { get; private set; }

    /// <summary>The match in progress, or null.</summary>
    public ClientMatch? Match { get; private set; }

    /// <summary>The latest scoreboard as of the host's last settlement: the standing
    /// between rounds, not a moment-by-moment mirror.</summary>
    public ScoreboardMsg? Scoreboard { get; private set; }

    /// <summary>A scoreboard flagged as a toast, waiting to be announced. The caller
    /// consumes this once; it never reaches the standing screen, which keeps its
    /// between round semantics.</summary>
    public ScoreboardMsg? PendingToast { get; private set; }

    public ScoreboardMsg? TakeToast()
    {
        // Read and clear: a second call returns null until another toast arrives. A newer toast
        // replaces one not yet taken.
        var t = PendingToast;
        PendingToast = null;
        return t;
    }

    /// <summary>Sandbox practice: a session that never uses the
    /// network, alongside whatever match is in progress. The caller feeds it and
    /// draws it; it is null outside one. Kept here so its lifecycle is the
    /// client's, not any one screen's.</summary>
    public PracticeSession? Practice { get; private set; }

    /// <summary>Why the last session ended, kept so the caller can explain it.</summary>
    public EndReason LastEndReason { get; private set; }

    /// <summary>How many sessions have ended, so a caller can spot the moment a
    /// wipe happens without comparing enums itself.</summary>
    public int SessionEnds { get; private set; }

    /// <summary>Packets received, good or not, since the connection opened.</summary>
    public int PacketsReceived { get; private set; }

    /// <summary>Packets we received but could not accept.</summary>
    public int PacketsDropped { get; private set; }

    /// <summary>Whether the host's roster says we are a member.</summary>
    public bool IsListed
    {
        get
        {
            if (Roster == null) return false;
            foreach (var e in Roster.Members) if (e.Id == LocalId) return true;
            return false;
        }
    }

    public RosterEntry? Me
    {
        get
        {
            // Null both before any roster and when the roster does not list this client.
            if (Roster == null) return null;
            foreach (var e in Roster.Members) if (e.Id == LocalId) return e;
            return null;
        }
    }

    // ------------------------------------------------------------------ outbox

    /// <summary>The messages to put on the wire next, in order, drained.</summary>
    public List<byte[]> DrainOutbox()
    {
        // The caller gets a copy, so clearing the outbox cannot empty the list returned.
        var all = new List<byte[]>(_outbox);
        _outbox.Clear();
        return all;
    }

    /// <summary>
    /// The messages to put on the wire next, in order, drained into a caller's
    /// list (reuse it). The per frame caller clears the list this writes into.
    /// </summary>
    public void DrainOutbox(List<byte[]> into)
    {
        // Appends only. Clearing `into` is the caller's job.
        if (_outbox.Count == 0) return;
        into.AddRange(_outbox);
        _outbox.Clear();
    }

    // ------------------------------------------------------------------ sending

    /// <summary>
    /// (Re)send the greeting. Called on join and again after the host has
    /// stopped, in case it starts later.
    /// </summary>
    public void SendHello(long localNowMs)
    {
        // Restarting the clock makes HostSilent count from the latest greeting, not the first.
        HelloSent = true;
        _helloSentLocalMs = localNowMs;
        Send(new HelloMsg { ModVersion = ModVersion });
    }

    /// <summary>No-op against a host that rejected us: nothing to join.</summary>
    public void Join(bool optedIn)
    {
        if (Rejected) return;
        InLobby = true;
        OptedIn = optedIn;
        Send(new JoinMsg { OptedIn = optedIn });
    }

    /// <summary>Leave the lobby.</summary>
    public void Leave()
    {
        // A second Leave sends nothing, so the host sees one LeaveMsg.
        if (!InLobby) return;
        InLobby = false;
        OptedIn = false;
        Send(new LeaveMsg());
    }

    /// <summary>Cast a vote for the next game; only while in the lobby and the host is voting.</summary>
    public bool Vote(GameId game)
    {
        // A vote outside the voting phase is refused locally and never sent.
        if (!InLobby || Roster == null || Roster.Phase != LobbyPhase.Voting) return false;
        Send(new VoteMsg { Game = game });
        return true;
    }

    // ------------------------------------------------------------- sandbox

    /// <summary>
    /// True when it is safe to start one. A participant in a live match cannot:
    /// the practice would compete with that match for the same keys.
    /// A spectator can, since there is nothing to save.
    /// </summary>
    public bool CanPractice => Match == null || Match.End != null || !Match.IsParticipant;

    /// <summary>The caller has already decided this is allowed; see <see cref="CanPractice"/>.</summary>
    public void StartPractice(Qte.QteConfig config, ulong seed, long localNowMs)
        => Practice = new PracticeSession(config, seed, localNowMs);

    /// <summary>Drop the practice session, leaving the lobby untouched: unlike the end
    /// messages there is nothing about a session of ours to forget.</summary>
    public void StopPractice()
        => Practice = null;

    // ------------------------------------------------------------------ receiving

    /// <summary>Decode and apply one incoming packet.</summary>
    public void Receive(byte[] data, long serverNowMs, long localNowMs)
    {
        // Counted before decoding, so every dropped packet is also a received one. Version
        // mismatches count as received but not as dropped.
        PacketsReceived++;
        var r = Protocol.TryDecode(data, out var msg, out var peerVersion);

        // Checked before the Ok test: this is the only path that reads a packet of another
        // protocol.
        if (r == DecodeResult.VersionMismatch)
        {
            // A host that sends a rejection carrying its own protocol: decode it,
            // and trust ONLY that. Nothing about an unknown version is guessed here.
            if (msg is RejectMsg rj) OnReject(rj);
            else
            {
                // An older host: all we have is its version.
                Rejected = true;
                RejectReason = RejectReason.VersionMismatch;
                HostProtocol = peerVersion;
                InLobby = false;
            }
            return;
        }

        // A host has no business sending client-to-host kinds, so those are dropped with the
        // malformed ones.
        if (r != DecodeResult.Ok || msg == null || Protocol.IsClientToHost(msg.Kind))
        {
            PacketsDropped++;
            return;
        }

        switch (msg)
        {
            case WelcomeMsg w:
                // Only a host speaks first, so this is the "I have the mod" signal.
                HostHasMod = true;
                // A Welcome after a stop means the host is back.
                HostStopped = false;
                _hostAnswered = true;
                HostVersion = w.HostVersion;
                break;

            case RejectMsg rj:
                // A host that will not have us. Stop acting as if the join had
                // worked.
                OnReject(rj);
                break;

            case RosterMsg roster:
                // A roster is proof the host is there and has the mod, so a
                // stopped host is no longer stopped.
                HostHasMod = true;
                HostStopped = false;
                _hostAnswered = true;
                Roster = roster;
                break;

            case MatchStartMsg start:
                // A new start replaces whatever match was held, finished or not.
                Match = new ClientMatch(start, LocalId);
                // A round the player is being dragged into takes over from practice.
                if (Match.IsParticipant) Practice = null;
                break;

            case TileSnapshotMsg snap:
                // The match id and End checks discard late snapshots of a previous or finished
                // match.
                if (Match?.TileFall != null && Match.MatchId == snap.MatchId && Match.End == null)
                    Match.TileFall.OnSnapshot(snap.Snapshot, localNowMs);
                else PacketsDropped++;
                break;

            case QteRoundMsg q:
                if (Match?.Qte != null && Match.MatchId == q.MatchId && Match.End == null)
                {
                    // The host's key rides in the message, so this can never disagree
                    // with the code the host accepts against.
                    Match.Qte.Current = new QteClientRound(q.Round, q.PromptAtMs, q.Key);
                    // Round count is host config: take it from the message, per match,
                    // never from a bundled constant.
                    Match.Qte.TotalRounds = q.TotalRounds;
                    // Brought up to the current clocks at once, so the prompt is right before the
                    // next frame's Update.
                    Match.Qte.Current.Update(serverNowMs, localNowMs);
                }
                else PacketsDropped++;
                break;

            case QteRoundResultMsg res:
                // Not gated on End, so the last round's result still lands after the match ends.
                // The length check guards the slot-indexed Wins array.
                if (Match?.Qte != null && Match.MatchId == res.MatchId && res.Lines.Length == Match.Participants.Count)
                {
                    Match.Qte.LastResult = res;
                    for (int i = 0; i < res.Lines.Length; i++) Match.Qte.Wins[i] = res.Lines[i].Wins;
                }
                else PacketsDropped++;
                break;

            case RoundPromptMsg rp:
                if (Match?.Round != null && Match.MatchId == rp.MatchId && Match.End == null)
                {
                    // A prompt for a game this build does not bundle is a drop, not a crash.
                    try { Match.Round.Current = new RoundClientRound(Match.Game, rp.ToPrompt()); }
                    catch (ArgumentException) { PacketsDropped++; return; }
                    Match.Round.MaxRounds = rp.MaxRounds;
                }
                else PacketsDropped++;
                break;

            case RoundResultMsg rr:
                // Not gated on End either. The length check guards the slot-indexed Alive and
                // Totals arrays.
                if (Match?.Round != null && Match.MatchId == rr.MatchId && rr.Lines.Length == Match.Participants.Count)
                {
                    Match.Round.LastResult = rr;
                    for (int i = 0; i < rr.Lines.Length; i++)
                    {
                        Match.Round.Alive[i] = rr.Lines[i].Alive;
                        Match.Round.Totals[i] = rr.Lines[i].Total;
                    }
                }
                else PacketsDropped++;
                break;

            case MatchEndMsg end:
                // An end for another match id does not close the current one.
                if (Match != null && Match.MatchId == end.MatchId) Match.End = end;
                else PacketsDropped++;
                break;

            case ScoreboardMsg sb:
                // A toast is its own channel: it must neither overwrite the
                // standing between rounds nor surface mid round.
                if (sb.Toast) PendingToast = sb;
                else Scoreboard = sb;
                break;

            // The side games.
            case BetBookMsg or BingoCardMsg or GameEventMsg or BingoWinMsg or BetSettledMsg or HauntFxMsg or CareerMsg:
                // SideClient owns these. This client only routes them.
                Side.Receive(msg, localNowMs);
                break;

            case EndSessionMsg end:
                // A wiped session can make the next one legitimately reuse an id
                // this client already trusts: drop everything tied to the old one.
                ResetLocal(end.Reason);
                // The Stop case only: the greeting is sent again later, so a host
                // that turns the arcade back on is found. A Wipe is not a stop.
                if (end.Reason == EndReason.HostStopped)
                {
                    HostHasMod = false;
                    HostStopped = true;
                    // The next greeting goes out a full HelloRetryMs after the stop, not right
                    // away.
                    _helloSentLocalMs = localNowMs;
                }
                break;
        }
    }

    /// <summary>
    /// A host's refusal, for any reason: the client stops acting as if it had
    /// joined.
    /// </summary>
    private void OnReject(RejectMsg rj)
    {
        // InLobby and OptedIn are cleared so Leave and Vote treat the client as outside the lobby.
        Rejected = true;
        RejectReason = rj.Reason;
        HostProtocol = rj.HostProtocol;
        InLobby = false;
        OptedIn = false;
    }
    /// <summary>
    /// Encoding happens now, so a message later changed by the caller does not alter what goes out.
    /// </summary>
    private void Send(Message msg) => _outbox.Add(Protocol.Encode(msg));

    /// <summary>Drop every handle into the match being left.</summary>
    public void ResetLocal(EndReason reason)
    {
        InLobby = false;
        OptedIn = false;
        Roster = null;
        // With no match, the next Update runs no game path, and snapshots or prompts for the old
        // id are dropped.
        Match = null;
        LastEndReason = reason;
        SessionEnds++;
    }

    // ------------------------------------------------------------------ input

    /// <summary>
    /// One frame. The input snapshot for this frame goes in. Safe to call when
    /// there is no match, when it is over, or when we are only spectating.
    /// </summary>
    /// <param name="dtMs">Milliseconds since the last frame.</param>
    public void Update(double dtMs, long serverNowMs, long localNowMs, ClientInput input)
    {
        // The interval a queued key press belongs to, from the last frame to
        // this one.
        long frameStart = _prevFrameLocalMs == long.MinValue ? localNowMs : _prevFrameLocalMs;
        // Stored before any early return below, so the next frame's press interval always starts
        // here.
        _prevFrameLocalMs = localNowMs;
        // When this frame's press arrived, for every path below.
        long qteAt = QteTiming.PressTime(input.QtePressLocalMs ?? long.MinValue, frameStart, localNowMs);

        // A stopped host is asked again now and then, in case it starts again.
        if (HostStopped && _hostAnswered && !Rejected && localNowMs - _helloSentLocalMs >= HelloRetryMs)
            SendHello(localNowMs);

        // Read once, so every branch this frame sees the same match.
        var match = Match;

        // An if/else chain: each frame feeds at most one game's input.
        if (match?.TileFall != null)
        {
            // What the frame's input is allowed to mean, where the match is not
            // over and has been dealt. A late keypress after the result screen
            // must not send that match's MoveInputMsg again.
            bool movesAllowed = input.Allowed && match.IsParticipant && match.End == null
                                && match.HasStarted(serverNowMs);

            // Runs even when moves are not allowed, so the view keeps advancing. Only the send
            // depends on movesAllowed.
            if (match.TileFall.Update(dtMs, localNowMs, input.Held, input.Pressed, movesAllowed,
                                      out ushort seq, out Dir dir))
                Send(new MoveInputMsg { MatchId = match.MatchId, Seq = seq, Dir = dir });
        }
        else if (match?.Qte?.Current != null)
        {
            var round = match.Qte.Current;
            // Brought up to the clocks before the press is judged against the round.
            round.Update(serverNowMs, localNowMs);

            // input.Allowed ANDed in here too, so a key pressed on a paused frame
            // is dropped rather than slipping through.
            if (input.Allowed && match.IsParticipant && match.End == null
                && QteRules.IsKey(input.QtePressed)
                && round.Press(input.QtePressed, serverNowMs, localNowMs, match.Qte.Config,
                               Qte.QteTiming.PressTime(input.QtePressLocalMs ?? long.MinValue, frameStart, localNowMs)))
            {
                // Clamped to the wire's short, so 40000 ms goes out as 32767 instead of wrapping.
                int reaction = Math.Max(short.MinValue, Math.Min(short.MaxValue, round.ReactionMs));
                Send(new QteAnswerMsg { MatchId = match.MatchId, Round = (byte)round.Round,
                                        ReactionMs = (short)reaction, Key = input.QtePressed });
            }
        }
        else if (match?.Round != null)
        {
            var round = match.Round.Current;
            // The && short-circuit keeps a spectator's -1 slot from ever indexing Alive.
            bool isAlive = match.IsParticipant && match.Round.Alive[match.LocalSlot];
            bool allowed = input.Allowed && isAlive && match.End == null;

            // The round is updated every frame. isAlive and End are checked again so only a live
            // participant's answer is sent.
            if (round != null && round.Update(serverNowMs, localNowMs, input.Pressed,
                    input.QtePressed == QteKey.Action, allowed, out var payload, out int answerMs)
                && isAlive && match.End == null)
            {
                // AnswerMs is capped at 65535 to fit the ushort.
                Send(new RoundAnswerMsg
                {
                    MatchId = match.MatchId, Round = (byte)round.Prompt.Round,
                    AnswerMs = (ushort)Math.Min(ushort.MaxValue, answerMs), Payload = payload
                });
            }
        }

        // Handled after the match paths, so practice sees the same frame's input.
        if (Practice != null)
        {
            // One of our own rounds. If a real match starts while practising, the lobby
            // yields to it and this stops counting keys as its own.
            if (match?.IsParticipant == true && match.End == null)
            {
                // A live match this client plays in ends practice before it reads any key.
                Practice = null;
                return;
            }
            // A paused frame feeds no key but still advances the practice clock.
            Practice.Update(localNowMs, input.Allowed ? input.QtePressed : QteKey.None, qteAt);
        }
    }
}
