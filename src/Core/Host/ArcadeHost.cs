/*
 * Turns decoded client packets and clock ticks into lobby changes, match simulations and queued
 * outgoing packets. Receive checks and routes each packet, while Update prunes ineligible members,
 * advances the lobby and drives whichever simulation is running. The lobby reports its changes as
 * events in _lobbyEvents, and ProcessLobbyEvents drains them to create, start or abort matches and
 * to remove players. Every send is queued in the outbox until the plugin calls DrainOutbox, and
 * roster frames go out only when the lobby version has moved. Only CreateMatch assigns the tile,
 * QTE or round simulation, one per match, and ClearMatch drops all of them together with the match
 * start.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.Rounds;
using AfterlifeArcade.Core.TileFall;

namespace AfterlifeArcade.Core.Host
{
    /// <summary>
    /// Host-side authority. Synchronous transport-agnostic protocol engine: the plugin
    /// layer feeds it decoded sender/data pairs and a clock, and drains the outbox to
    /// the network. Mutations that must reach clients go through the lobby state
    /// machine's event queue so a vote can start a match inside the same tick.
    /// </summary>
    public sealed class ArcadeHost
    {
        private readonly HostConfig _cfg;
        private readonly Rng _rng;
        private readonly Func<ulong, string> _nameOf;
        private readonly LobbyStateMachine _lobby;

        /// <summary>
        /// A null predicate turns eligibility pruning off entirely.
        /// </summary>
        private Func<ulong, bool> _eligible;
        /// <summary>
        /// Due time of the next eligibility pass, which keeps PruneIneligible to at most one pass
        /// every 250 ms.
        /// </summary>
        private long _nextEligibilityCheckMs;
        /// <summary>
        /// Starts at 0; CreateMatch advances it and wraps 255 to 1, so no match after the first one
        /// gets id 0.
        /// </summary>
        private byte _matchId;
        private TileFallSim _tile;
        private QteSim _qte;
        private RoundSim _round;
        /// <summary>
        /// Non-null exactly while a match exists; MatchRunning, late-join replay and
        /// FinishMatch/AbortMatch all key off it.
        /// </summary>
        private MatchStartMsg _matchStart;
        /// <summary>
        /// The newest encoded state frame (snapshot or prompt), replayed together with
        /// _lastStateKind to a fresh joiner during a match.
        /// </summary>
        private byte[] _lastStatePacket;
        private MsgKind _lastStateKind;
        /// <summary>
        /// Set only by BeginPlaying; until then inputs and answers are dropped and Update does not
        /// step any simulation.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// Due time of the next tile step; it advances by one tick per step, so late Updates catch
        /// up on missed steps.
        /// </summary>
        private long _nextTickMs;
        private readonly Scoreboard _scores = new();
        /// <summary>
        /// Senders whose packet decoded and was a client-to-host kind; the scoreboard toast in
        /// EndSession goes to all of them.
        /// </summary>
        private readonly HashSet<ulong> _known = new();
        /// <summary>
        /// Senders already told about a version mismatch, so each gets one reject until it
        /// disconnects.
        /// </summary>
        private readonly HashSet<ulong> _rejected = new();
        private readonly List<Outgoing> _outbox = new();
        private readonly List<LobbyEvent> _lobbyEvents = new();
        private readonly List<QteEvent> _qteEvents = new();
        private readonly List<RoundEvent> _roundEvents = new();
        /// <summary>
        /// Starts at -1 so the first flush sends a roster unless the lobby itself reports version
        /// -1.
        /// </summary>
        private int _sentRosterVersion = -1;
        /// <summary>
        /// When each member's eligibility predicate first refused; the entry is cleared as soon as
        /// the member is eligible again.
        /// </summary>
        private readonly Dictionary<ulong, long> _ineligibleSince = new();

        public HostStats Stats { get; } = new();

        public ArcadeHost(HostConfig config, ulong seed, Func<ulong, string> nameOf)
        {
            // Every config section is validated here so a bad config fails at construction rather
            // than in the middle of a match.
            _cfg = config ?? throw new ArgumentNullException(nameof(config));
            _cfg.TileFall.Validate();
            _cfg.Dodge.Validate();
            _cfg.Tag.Validate();
            _cfg.Qte.Validate();
            _cfg.Rounds.Validate();
            _lobby = new LobbyStateMachine(_cfg.Lobby);
            _rng = new Rng(seed);
            _nameOf = nameOf ?? throw new ArgumentNullException(nameof(nameOf));
        }

        public LobbyStateMachine Lobby => _lobby;
        public Scoreboard Scores => _scores;
        public IReadOnlyCollection<ulong> KnownClients => _known;
        public bool MatchRunning => _matchStart != null;
        public byte MatchId => _matchId;
        public TileFallSim TileFall => _tile;
        public QteSim Qte => _qte;
        public RoundSim Round => _round;
        public ISidePackets Side { get; set; }

        /// <summary>Membership check for lobby members, polled from Update.</summary>
        public void SetEligibility(Func<ulong, bool> eligible) => _eligible = eligible;

        public List<Outgoing> DrainOutbox()
        {
            // The copy is handed to the caller, so later sends never change a list already
            // returned.
            var list = new List<Outgoing>(_outbox);
            _outbox.Clear();
            return list;
        }

        /// <summary>Drain into a caller-owned list instead of allocating a new one per tick.</summary>
        public void DrainOutbox(List<Outgoing> into)
        {
            if (_outbox.Count == 0) return;
            into.AddRange(_outbox);
            _outbox.Clear();
        }

        /// <summary>Feed one received packet. Decode errors are dropped in constant work.</summary>
        public void Receive(ulong sender, byte[] data, long nowMs)
        {
            Stats.Received++;
            var result = Protocol.TryDecode(data, out var msg, out _);
            if (result == DecodeResult.VersionMismatch)
            {
                Stats.Rejected++;
                if (_rejected.Add(sender))
                    Send(new[] { sender }, new RejectMsg { Reason = RejectReason.VersionMismatch, HostProtocol = Protocol.Version });
                return;
            }
            // Any other decode failure, a null message, or a host-to-client kind arriving from a
            // client is dropped without a reply.
            if (result != DecodeResult.Ok || msg == null || !Protocol.IsClientToHost(msg.Kind))
            {
                Stats.Dropped++;
                return;
            }
            // A sender becomes known only after passing the checks above.
            _known.Add(sender);
            switch (msg)
            {
                case HelloMsg:
                    Send(new[] { sender }, new WelcomeMsg { HostVersion = _cfg.HostVersion });
                    // SideCall returns when Side is null, so a hello still gets its welcome
                    // without side packets.
                    SideCall(() => Side.OnHello(sender, nowMs));
                    break;
                case PlaceBetMsg or SideRequestMsg or HauntMsg:
                    // Betting, side requests and haunts have no meaning without Side, so they are
                    // counted as dropped.
                    if (Side == null) { Stats.Dropped++; break; }
                    SideCall(() => Side.Receive(sender, msg, nowMs));
                    break;
                case JoinMsg j:
                    OnJoin(sender, j.OptedIn, nowMs);
                    break;
                case LeaveMsg:
                    // Leaving clears the grace timer so a later rejoin starts with a fresh
                    // eligibility window.
                    _ineligibleSince.Remove(sender);
                    _lobby.Leave(sender, nowMs, _lobbyEvents);
                    ProcessLobbyEvents(nowMs);
                    break;
                case VoteMsg v:
                    _lobby.Vote(sender, v.Game, nowMs, _lobbyEvents);
                    ProcessLobbyEvents(nowMs);
                    break;
                case MoveInputMsg m:
                    // A stale packet from a previous match fails the MatchId check, and spectators
                    // fail the participant check.
                    if (_tile != null && _playing && m.MatchId == _matchId && _lobby.IsParticipant(sender))
                        _tile.QueueInput(sender, m.Seq, m.Dir);
                    else Stats.Dropped++;
                    break;
                case QteAnswerMsg q:
                    if (_qte != null && _playing && q.MatchId == _matchId && _lobby.IsParticipant(sender))
                    {
                        // UpdateQte runs only when the answer was accepted, so a round that this
                        // answer completes is resolved and broadcast within the same call.
                        if (_qte.Submit(sender, q.Round, q.ReactionMs, q.Key))
                            UpdateQte(nowMs);
                    }
                    else Stats.Dropped++;
                    break;
                case RoundAnswerMsg r:
                    if (_round != null && _playing && r.MatchId == _matchId && _lobby.IsParticipant(sender))
                    {
                        if (_round.Submit(sender, r.Round, r.Payload, r.AnswerMs, nowMs))
                            UpdateRound(nowMs);
                    }
                    else Stats.Dropped++;
                    break;
                default:
                    Stats.Dropped++;
                    break;
            }
            // Runs after every packet, dropped ones included; it sends only when the lobby version
            // changed.
            FlushRoster();
        }

        /// <summary>Advance time: lifecycle transitions, game ticks with catch-up, and pruning.</summary>
        public void Update(long nowMs)
        {
            // Pruning runs first so evictions queue their lobby events before the lobby update and
            // are handled in the same pass.
            PruneIneligible(nowMs);
            _lobby.Update(nowMs, _lobbyEvents);
            ProcessLobbyEvents(nowMs);

            if (_playing && _tile != null)
            {
                // Catch-up example: tick 50, _nextTickMs 1000, now 1160 and a cap of 10 run steps
                // for 1000, 1050, 1100 and 1150, leaving 1200. With a cap of 2 only two steps run,
                // _nextTickMs is 1100, and the resync below moves it to 1210. Each step broadcasts
                // its own snapshot.
                int tick = _tile.Config.TickMs;
                int started = 0;
                while (nowMs >= _nextTickMs && started < _cfg.MaxCatchUpTicks && !_tile.IsFinished)
                {
                    _tile.Step();
                    _nextTickMs += tick;
                    started++;
                    BroadcastSnapshot();
                }
                // If we hit the catch-up cap, resync instead of storming the next Update().
                if (nowMs >= _nextTickMs) _nextTickMs = nowMs + tick;

                // FinishMatch clears the match, so this branch runs at most once per match.
                if (_tile.IsFinished)
                    FinishMatch(nowMs, _tile.Ranking());
            }
            else if (_playing && _qte != null)
                UpdateQte(nowMs);
            else if (_playing && _round != null)
                UpdateRound(nowMs);

            FlushRoster();
        }

        /// <summary>Client left or timed out. The lobby decides what that costs to a match.</summary>
        public void ClientDisconnected(ulong id, long nowMs)
        {
            // Forgetting the sender in _rejected means a reconnecting client with an old protocol
            // is told again.
            _known.Remove(id);
            _rejected.Remove(id);
            _ineligibleSince.Remove(id);
            _lobby.Leave(id, nowMs, _lobbyEvents);
            ProcessLobbyEvents(nowMs);
            FlushRoster();
        }

        /// <summary>
        /// Abort any match, tell lobby members the session ended, reset the lobby, and
        /// optionally toast the day's scoreboard to all known clients.
        /// </summary>
        public void EndSession(EndReason reason, long nowMs, bool scoreboardToast)
        {
            // Targets are taken before the lobby is reset so the end message reaches whoever was a
            // member at the call.
            ulong[] targets = MemberIds();
            if (_matchStart != null) Stats.MatchesAborted++;
            ClearMatch();
            if (targets.Length > 0)
                Send(targets, new EndSessionMsg { Reason = reason });
            _lobby.Reset();
            // Queued lobby events are discarded rather than processed, and the sent version is
            // synced so the reset itself pushes no roster frame.
            _lobbyEvents.Clear();
            _sentRosterVersion = _lobby.Version;
            // The toast goes to every known client, sorted by id, and not only to lobby members.
            if (scoreboardToast && _scores.HasTodayActivity && _known.Count > 0)
                Send(Sorted(_known), ScoreboardMsg.From(_scores, toast: true, todayOnly: true));
        }

        /// <summary>Reset today's scoreboard counters.</summary>
        public void NewDay() => _scores.ResetToday();

        // Participants whose eligibility predicate keeps refusing for longer than the
        // grace window are evicted. A predicate that throws counts as eligible.
        private void PruneIneligible(long nowMs)
        {
            // Grace example: with a grace of 1000 ms, a member first refused at 0 is recorded,
            // then evicted at the first pass at or after 1000 that still refuses; one eligible
            // answer in between resets the timer.
            if (_eligible == null || nowMs < _nextEligibilityCheckMs) return;
            _nextEligibilityCheckMs = nowMs + 250;
            List<ulong> evict = null;
            foreach (var m in _lobby.Members)
            {
                bool ok;
                try { ok = _eligible(m.Id); } catch (Exception) { ok = true; }
                if (ok) _ineligibleSince.Remove(m.Id);
                else if (!_ineligibleSince.TryGetValue(m.Id, out long since)) _ineligibleSince[m.Id] = nowMs;
                else if (nowMs - since >= _cfg.IneligibleGraceMs)
                    (evict ??= new List<ulong>()).Add(m.Id);
            }
            // Evictions are gathered first and applied after the loop so _lobby.Members is not
            // changed while it is being enumerated.
            if (evict == null) return;
            foreach (ulong id in evict)
            {
                _ineligibleSince.Remove(id);
                Stats.Pruned++;
                _lobby.Leave(id, nowMs, _lobbyEvents);
                // Each evicted member is told directly, with reason Revived, that its session
                // ended.
                Send(new[] { id }, new EndSessionMsg { Reason = EndReason.Revived });
            }
            ProcessLobbyEvents(nowMs);
        }

        private void OnJoin(ulong sender, bool optedIn, long nowMs)
        {
            _known.Add(sender);
            // Checked before Join because Join adds the member; a rejoin by an existing member
            // skips the roster and match replay below.
            bool fresh = _lobby.Find(sender) == null;
            if (!_lobby.Join(sender, Name(sender), optedIn, nowMs, _lobbyEvents))
            {
                // Join refused: the sender is told the lobby is full, and no events are processed.
                Send(new[] { sender }, new RejectMsg { Reason = RejectReason.LobbyFull, HostProtocol = Protocol.Version });
                return;
            }
            ProcessLobbyEvents(nowMs);
            // A fresh joiner gets, in this order, the roster, the running match start with the
            // last state frame, and the scoreboard, so it can show the current match at once.
            if (!fresh) return;
            FlushRoster();
            if (_matchStart != null)
            {
                Send(new[] { sender }, _matchStart);
                if (_lastStatePacket != null) SendRaw(new[] { sender }, _lastStatePacket, _lastStateKind);
            }
            if (_scores.Count > 0)
                Send(new[] { sender }, ScoreboardMsg.From(_scores));
        }

        private void ProcessLobbyEvents(long nowMs)
        {
            while (_lobbyEvents.Count > 0)
            {
                // The list is copied and cleared before handling, so events queued while handling
                // are picked up by the next pass of the while loop.
                var evts = _lobbyEvents.ToArray();
                _lobbyEvents.Clear();
                foreach (var e in evts)
                {
                    switch (e.Kind)
                    {
                        case LobbyEventKind.StartMatch:
                            CreateMatch(e.Game, e.Participants, e.AtMs);
                            break;
                        case LobbyEventKind.BeginPlaying:
                            // A BeginPlaying with no match (for example an unknown game in
                            // CreateMatch) is ignored.
                            if (_matchStart == null) break;
                            _playing = true;
                            // The first tile step is due one tick after the start time; for
                            // non-grid games this is just the start time and is not used.
                            _nextTickMs = _matchStart.StartAtMs + (_tile?.Config.TickMs ?? 0);
                            break;
                        case LobbyEventKind.AbortMatch:
                            AbortMatch();
                            break;
                        case LobbyEventKind.ParticipantLeft:
                            _tile?.RemovePlayer(e.PlayerId);
                            _qte?.RemovePlayer(e.PlayerId);
                            _round?.RemovePlayer(e.PlayerId);
                            break;
                    }
                }
            }
        }

        private void CreateMatch(GameId game, IReadOnlyList<ulong> participants, long startAtMs)
        {
            ClearMatch();
            // Example: 254 becomes 255, and 255 becomes 1.
            _matchId = _matchId == 255 ? (byte)1 : (byte)(_matchId + 1);
            uint seed = _rng.NextUInt();
            var ids = new ulong[participants.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = participants[i];
            // An unknown game returns after ClearMatch with no simulation and no match start, so
            // nothing is sent or counted.
            if (Games.IsGrid(game))
                _tile = new TileFallSim(_cfg.GridFor(game), seed, ids);
            else if (game == GameId.QteDuel)
                _qte = new QteSim(_cfg.Qte, seed, ids, startAtMs);
            else if (Games.IsRound(game))
                _round = new RoundSim(RoundGames.Create(game), _cfg.Rounds, seed, ids, startAtMs);
            else
                return;
            // Grid and QTE timing fields are filled for every game kind, not only the one being
            // started.
            _matchStart = new MatchStartMsg
            {
                MatchId = _matchId, Game = game, Seed = seed, StartAtMs = startAtMs, Participants = ids,
                TickRate = (byte)_cfg.GridFor(game).TickRate, CrackTicks = (byte)_cfg.GridFor(game).CrackTicks,
                QteRounds = (byte)_cfg.Qte.Rounds, QteEarlyMs = (ushort)_cfg.Qte.EarlyMs, QteWindowMs = (ushort)_cfg.Qte.WindowMs,
            };
            Stats.MatchesStarted++;
            Send(MemberIds(), _matchStart);
            if (_tile != null)
                BroadcastSnapshot(); // seed late joiners with a non-empty state packet
        }

        private void UpdateQte(long nowMs)
        {
            // QTE events are copied and cleared before handling, like lobby events.
            if (_qte == null) return;
            _qte.Update(nowMs, _qteEvents);
            if (_qteEvents.Count == 0) return;
            var evts = _qteEvents.ToArray();
            _qteEvents.Clear();
            foreach (var e in evts)
            {
                switch (e.Kind)
                {
                    case QteEventKind.RoundScheduled:
                        var prompt = new QteRoundMsg { MatchId = _matchId, Round = (byte)e.Round, TotalRounds = (byte)_qte.TotalRounds, PromptAtMs = _qte.PromptAtMs, Key = _qte.Key };
                        _lastStatePacket = Protocol.Encode(prompt);
                        _lastStateKind = MsgKind.QteRound;
                        // The encoded prompt is kept as the last state frame so a late joiner sees
                        // the pending prompt.
                        SendRaw(MemberIds(), _lastStatePacket, MsgKind.QteRound);
                        break;
                    case QteEventKind.RoundResolved:
                        var res = new QteRoundResultMsg { MatchId = _matchId, Round = (byte)e.Round, Lines = new QteLine[_qte.PlayerCount] };
                        for (int i = 0; i < _qte.PlayerCount; i++)
                        {
                            var a = _qte.Answer(i);
                            // Reaction is clamped into short range and wins are capped at 255 for
                            // the wire; only Valid answers enter the reaction scoreboard.
                            res.Lines[i] = new QteLine { Outcome = a.Outcome, ReactionMs = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, a.ReactionMs)), Won = a.Won, Wins = (byte)Math.Min(255, _qte.Wins(i)) };
                            if (a.Outcome == QteOutcome.Valid)
                                _scores.RecordReaction(_qte.IdOf(i), a.ReactionMs, Name);
                        }
                        Send(MemberIds(), res);
                        break;
                    case QteEventKind.Finished:
                        FinishMatch(nowMs, _qte.Ranking());
                        // FinishMatch sets _qte to null, so the loop must stop here; any events
                        // after Finished are dropped.
                        return;
                }
            }
        }

        private void UpdateRound(long nowMs)
        {
            if (_round == null) return;
            _round.Update(nowMs, _roundEvents);
            if (_roundEvents.Count == 0) return;
            var evts = _roundEvents.ToArray();
            _roundEvents.Clear();
            foreach (var e in evts)
            {
                switch (e.Kind)
                {
                    case RoundEventKind.Scheduled:
                        var p = _round.Prompt;
                        var prompt = new RoundPromptMsg
                        {
                            MatchId = _matchId, Round = (byte)Math.Min(255, p.Round), MaxRounds = (byte)Math.Min(255, _round.Rules.MaxRounds),
                            StartAtMs = p.StartAtMs, ShowMs = (ushort)Math.Min(ushort.MaxValue, p.ShowMs), AnswerMs = (ushort)Math.Min(ushort.MaxValue, p.AnswerMs),
                            Payload = p.Payload,
                        };
                        _lastStatePacket = Protocol.Encode(prompt);
                        _lastStateKind = MsgKind.RoundPrompt;
                        SendRaw(MemberIds(), _lastStatePacket, MsgKind.RoundPrompt);
                        break;
                    case RoundEventKind.Resolved:
                        // The result frame carries the host's exact per-round deltas so a
                        // client that missed or reordered any earlier frame still ends every
                        // round with the same totals as everyone else.
                        var res = new RoundResultMsg { MatchId = _matchId, Round = (byte)Math.Min(255, e.Round), Truth = _round.Truth, Lines = new RoundResultLine[_round.PlayerCount] };
                        for (int i = 0; i < _round.PlayerCount; i++)
                        {
                            var l = _round.Line(i);
                            // A player who left is reported as not alive even if the simulation
                            // still marks it alive.
                            res.Lines[i] = new RoundResultLine { Points = Clamp16(l.Last.Points), Total = Clamp16(l.Total), Alive = l.Alive && !l.Left, Correct = l.Last.Correct, Detail = l.Last.Detail };
                        }
                        Send(MemberIds(), res);
                        break;
                    case RoundEventKind.Finished:
                        FinishMatch(nowMs, _round.Ranking());
                        // As with the QTE path, _round is null after FinishMatch, so any later
                        // events are dropped.
                        return;
                }
            }
        }

        /// <summary>
        /// Saturates instead of wrapping: 40000 becomes 32767 and -40000 becomes -32768.
        /// </summary>
        private static short Clamp16(int v) => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));

        private void FinishMatch(long nowMs, List<Placement> ranking)
        {
            if (_matchStart == null) return;
            var ms = _matchStart;
            // Places follow the order of MatchStart participants; a participant missing from the
            // ranking keeps place 0, and places above 255 are capped at 255.
            var places = new byte[ms.Participants.Length];
            for (int i = 0; i < places.Length; i++)
                foreach (var pl in ranking)
                    if (pl.Id == ms.Participants[i]) places[i] = (byte)Math.Min(255, pl.Place);
            // Scores and side bets are settled before the match is cleared, while ranking and
            // match data are still available.
            _scores.RecordMatch(ranking, Name);
            SideCall(() => Side.OnMatchFinished(ranking));
            Stats.MatchesFinished++;
            ulong[] targets = MemberIds();
            Send(targets, new MatchEndMsg { MatchId = ms.MatchId, Game = ms.Game, Aborted = false, Places = places });
            Send(targets, ScoreboardMsg.From(_scores));
            ClearMatch();
            // The lobby hears about the finish only after members got MatchEnd and the scoreboard.
            _lobby.MatchFinished(nowMs);
        }

        /// <summary>The lobby aborted the running match: clear it and tell members it ended without placings.</summary>
        private void AbortMatch()
        {
            if (_matchStart == null) return;
            var ms = _matchStart;
            Stats.MatchesAborted++;
            ClearMatch();
            // Places are sent all zero, since an aborted match has no placings.
            Send(MemberIds(), new MatchEndMsg { MatchId = ms.MatchId, Game = ms.Game, Aborted = true, Places = new byte[ms.Participants.Length] });
        }

        private void ClearMatch()
        {
            // _matchId is deliberately kept, so the next match continues the sequence.
            _tile = null;
            _qte = null;
            _round = null;
            _matchStart = null;
            _lastStatePacket = null;
            _playing = false;
            _qteEvents.Clear();
            _roundEvents.Clear();
        }

        private void BroadcastSnapshot()
        {
            if (_tile == null) return;
            var pkt = Protocol.Encode(new TileSnapshotMsg { MatchId = _matchId, Snapshot = _tile.Snapshot() });
            // Each snapshot also becomes the replay frame for fresh joiners.
            _lastStatePacket = pkt;
            _lastStateKind = MsgKind.TileSnapshot;
            SendRaw(MemberIds(), pkt, MsgKind.TileSnapshot);
        }

        /// <summary>Push one coherent roster frame if anything changed since the last one.</summary>
        private void FlushRoster()
        {
            if (_lobby.Version == _sentRosterVersion) return;
            // The version is recorded even when no one is listening, so an empty lobby does not
            // produce a delayed frame later.
            _sentRosterVersion = _lobby.Version;
            ulong[] targets = MemberIds();
            if (targets.Length == 0) return;
            LobbyPhase p = _lobby.Phase;
            // During countdown, play and results, members outside the match are flagged Queued; in
            // other phases non-participants carry no such flag.
            bool active = p is LobbyPhase.Countdown or LobbyPhase.Playing or LobbyPhase.Results;
            var roster = new RosterMsg
            {
                Phase = p, PhaseEndsAtMs = _lobby.PhaseEndsAtMs, Game = _lobby.CurrentGame, MatchId = _matchId,
                MinPlayers = (byte)_lobby.Config.MinPlayers,
                EnabledGamesMask = Games.Mask(_lobby.Config.EnabledGames),
            };
            foreach (var m in _lobby.Members)
            {
                // Members beyond RosterMsg.MaxMembers are left out of the frame.
                if (roster.Members.Count >= RosterMsg.MaxMembers) break;
                RosterFlags f = RosterFlags.None;
                if (m.OptedIn) f |= RosterFlags.OptedIn;
                if (_lobby.IsParticipant(m.Id)) f |= RosterFlags.Participant;
                else if (active) f |= RosterFlags.Queued;
                roster.Members.Add(new RosterEntry { Id = m.Id, Name = m.Name, Flags = f, Vote = m.Vote });
            }
            Send(targets, roster);
        }

        private ulong[] MemberIds()
        {
            var list = new List<ulong>();
            foreach (var m in _lobby.Members) list.Add(m.Id);
            // Sorted so recipient order does not depend on lobby enumeration order.
            list.Sort();
            return list.ToArray();
        }

        private static ulong[] Sorted(IEnumerable<ulong> ids)
        {
            var list = new List<ulong>(ids);
            list.Sort();
            return list.ToArray();
        }

        // Side betting is additive: a fault in it must never break the match under it.
        private void SideCall(Action call)
        {
            if (Side == null) return;
            // Any exception from side code is counted and swallowed, so the match keeps running.
            try { call(); }
            catch (Exception) { Stats.SideErrors++; }
        }

        private string Name(ulong id)
        {
            // An empty or failing name lookup falls back to "Player " plus the id, for example
            // "Player 42".
            try { string n = _nameOf(id); return string.IsNullOrEmpty(n) ? "Player " + id : n; }
            catch (Exception) { return "Player " + id; }
        }

        private void Send(ulong[] targets, Message msg)
        {
            // Skips encoding when there is nobody to send to.
            if (targets.Length == 0) return;
            SendRaw(targets, Protocol.Encode(msg), msg.Kind);
        }

        private void SendRaw(ulong[] targets, byte[] packet, MsgKind kind)
        {
            if (targets.Length == 0) return;
            _outbox.Add(new Outgoing(targets, packet, kind));
            // Counts queued packets, one per outbox entry, regardless of how many recipients each
            // has.
            Stats.Sent++;
        }
    }
}
