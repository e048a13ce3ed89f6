/*
 * Drives the lobby through Idle, Waiting, Voting, Countdown, Playing and Results. Join, Leave and
 * Vote change member state and then call Update, which moves phases on the clock and appends
 * LobbyEvent values to a list the caller supplies. Phase end times are absolute, computed from
 * nowMs, so callers must keep passing times from the same clock. Version rises on every change,
 * and MatchFinished is the only way into Results.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Lobby;

/// <summary>
/// The setters are internal. JoinOrder is fixed when the member is created and decides who gets a
/// seat when more members opt in than MaxParticipants allows.
/// </summary>
public sealed class LobbyMember
{
    internal LobbyMember(ulong id, string name, int joinOrder)
    {
        Id = id;
        Name = name;
        JoinOrder = joinOrder;
    }
    public ulong Id { get; }
    public string Name { get; internal set; }
    public bool OptedIn { get; internal set; }
    public GameId Vote { get; internal set; }
    public int JoinOrder { get; }
}

public readonly struct LobbyEvent
{
    public LobbyEvent(LobbyEventKind kind, GameId game, ulong playerId, long atMs, IReadOnlyList<ulong> participants)
    {
        Kind = kind;
        Game = game;
        PlayerId = playerId;
        AtMs = atMs;
        Participants = participants ?? Array.Empty<ulong>();
    }
    public LobbyEventKind Kind { get; }
    public GameId Game { get; }
    public ulong PlayerId { get; }
    public long AtMs { get; }
    public IReadOnlyList<ulong> Participants { get; }
}

public sealed class LobbyStateMachine
{
    private readonly LobbyConfig _cfg;
    private readonly List<LobbyMember> _members = new();
    private readonly List<ulong> _participants = new();
    /// <summary>
    /// Participants who leave during Countdown or Playing are recorded here rather than removed
    /// from _participants, so the roster stays as it was when the match started.
    /// </summary>
    private readonly HashSet<ulong> _leftParticipants = new();
    /// <summary>
    /// Maps a game to the match number at which it last finished; ChooseGame uses this to break
    /// vote ties toward the game played longest ago.
    /// </summary>
    private readonly Dictionary<GameId, int> _lastPlayed = new();
    private int _joinCounter;
    private int _matchCounter;

    public LobbyStateMachine(LobbyConfig config)
    {
        // Works on a private copy, so later edits to the caller's config have no effect, and an
        // invalid config throws here.
        _cfg = (config ?? throw new ArgumentNullException(nameof(config))).Clone();
        _cfg.Validate();
    }

    public LobbyConfig Config => _cfg;
    public LobbyPhase Phase { get; private set; }
    public long PhaseEndsAtMs { get; private set; }
    public GameId CurrentGame { get; private set; }
    public int Version { get; private set; }
    public IReadOnlyList<LobbyMember> Members => _members;
    public IReadOnlyList<ulong> Participants => _participants;

    public LobbyMember Find(ulong id)
    {
        foreach (LobbyMember member in _members) if (member.Id == id) return member;
        return null;
    }

    public bool IsParticipant(ulong id) => _participants.Contains(id) && !_leftParticipants.Contains(id);

    public int EligibleCount()
    {
        int n = 0;
        foreach (LobbyMember member in _members) if (member.OptedIn) n++;
        return n;
    }

    public int ActiveParticipantCount()
    {
        int n = 0;
        foreach (ulong id in _participants) if (!_leftParticipants.Contains(id)) n++;
        return n;
    }

    /// <summary>
    /// Adds a new member or updates an existing member's name and opt-in. Returns false only when a
    /// new id would exceed MaxMembers. Opting out clears the member's vote.
    /// </summary>
    public bool Join(ulong id, string name, bool optedIn, long nowMs, List<LobbyEvent> events)
    {
        LobbyMember member = Find(id);
        if (member == null)
        {
            if (_members.Count >= _cfg.MaxMembers) return false;
            member = new LobbyMember(id, name, _joinCounter++);
            _members.Add(member);
            Touch();
            if (Phase == LobbyPhase.Idle) SetPhase(LobbyPhase.Waiting, 0);
        }
        if (member.Name != name)
        {
            member.Name = name;
            Touch();
        }
        if (member.OptedIn != optedIn)
        {
            member.OptedIn = optedIn;
            if (!optedIn) member.Vote = GameId.None;
            Touch();
        }
        Update(nowMs, events);
        return true;
    }

    public void Leave(ulong id, long nowMs, List<LobbyEvent> events)
    {
        LobbyMember member = Find(id);
        if (member == null) return;
        _members.Remove(member);
        Touch();
        // The _leftParticipants check means a participant who rejoins and then leaves again is not
        // reported a second time.
        if (_participants.Contains(id) && !_leftParticipants.Contains(id) && (Phase == LobbyPhase.Countdown || Phase == LobbyPhase.Playing))
        {
            _leftParticipants.Add(id);
            events.Add(new LobbyEvent(LobbyEventKind.ParticipantLeft, CurrentGame, id, nowMs, null));
        }
        // When the last member leaves, any match in progress is aborted and the lobby drops to
        // Idle without calling Update.
        if (_members.Count == 0)
        {
            if (Phase == LobbyPhase.Countdown || Phase == LobbyPhase.Playing)
                events.Add(new LobbyEvent(LobbyEventKind.AbortMatch, CurrentGame, 0, nowMs, null));
            ResetMatchState();
            SetPhase(LobbyPhase.Idle, 0);
            return;
        }
        // Only a Countdown aborts here; a Playing match keeps going. Example: MinPlayers 2, three
        // participants, two leave, so one is active and the match is aborted.
        if (Phase == LobbyPhase.Countdown && ActiveParticipantCount() < _cfg.MinPlayers)
        {
            events.Add(new LobbyEvent(LobbyEventKind.AbortMatch, CurrentGame, 0, nowMs, null));
            ResetMatchState();
            SetPhase(LobbyPhase.Waiting, 0);
        }
        Update(nowMs, events);
    }

    public bool Vote(ulong id, GameId game, long nowMs, List<LobbyEvent> events)
    {
        LobbyMember member = Find(id);
        if (member == null || !member.OptedIn || Phase != LobbyPhase.Voting || !_cfg.EnabledGames.Contains(game))
            return false;
        if (member.Vote != game)
        {
            member.Vote = game;
            Touch();
        }
        Update(nowMs, events);
        return true;
    }

    public int VotesFor(GameId game)
    {
        int n = 0;
        foreach (LobbyMember member in _members) if (member.OptedIn && member.Vote == game) n++;
        return n;
    }

    /// <summary>
    /// Countdown and Results move on only once nowMs reaches PhaseEndsAtMs, and Playing never
    /// changes here. Idle with members, Waiting, Voting and a finished Results fall through to the
    /// voting logic below.
    /// </summary>
    public void Update(long nowMs, List<LobbyEvent> events)
    {
        switch (Phase)
        {
            case LobbyPhase.Idle:
                if (_members.Count == 0) return;
                SetPhase(LobbyPhase.Waiting, 0);
                break;
            case LobbyPhase.Waiting:
                break;
            case LobbyPhase.Voting:
                break;
            case LobbyPhase.Countdown:
                if (nowMs < PhaseEndsAtMs) return;
                SetPhase(LobbyPhase.Playing, 0);
                events.Add(new LobbyEvent(LobbyEventKind.BeginPlaying, CurrentGame, 0, nowMs, _participants.ToArray()));
                return;
            case LobbyPhase.Playing:
                return;
            case LobbyPhase.Results:
                if (nowMs < PhaseEndsAtMs) return;
                ResetMatchState();
                SetPhase(LobbyPhase.Waiting, 0);
                break;
            default:
                return;
        }

        // With enough opted-in members, a single enabled game goes straight to Countdown.
        // Otherwise earlier votes are cleared and a vote opens that ends VoteMs from now.
        if (Phase != LobbyPhase.Voting)
        {
            if (EligibleCount() < _cfg.MinPlayers || _cfg.EnabledGames.Count == 0) return;
            if (_cfg.EnabledGames.Count == 1)
            {
                StartCountdown(_cfg.EnabledGames[0], nowMs, events);
                return;
            }
            ClearVotes();
            SetPhase(LobbyPhase.Voting, nowMs + _cfg.VoteMs);
        }
        // This runs for both an existing and a newly opened vote; the vote is dropped if opted-in
        // members fall below MinPlayers.
        if (EligibleCount() < _cfg.MinPlayers)
        {
            ClearVotes();
            SetPhase(LobbyPhase.Waiting, 0);
            return;
        }
        // The vote closes early once every opted-in member has voted.
        if (AllEligibleVoted() || nowMs >= PhaseEndsAtMs)
            StartCountdown(ChooseGame(), nowMs, events);
    }

    /// <summary>
    /// Ignored outside Playing and Countdown. Stamps the game with a rising match number, then
    /// shows results for ResultsMs.
    /// </summary>
    public void MatchFinished(long nowMs)
    {
        if (Phase != LobbyPhase.Playing && Phase != LobbyPhase.Countdown) return;
        _lastPlayed[CurrentGame] = ++_matchCounter;
        SetPhase(LobbyPhase.Results, nowMs + _cfg.ResultsMs);
    }

    public void Reset()
    {
        _members.Clear();
        ResetMatchState();
        SetPhase(LobbyPhase.Idle, 0);
    }

    /// <summary>
    /// Scans in Games.All order and keeps the enabled game with the most votes. On equal votes, the
    /// lower last-played number wins, and a game never played counts as -1. Example: Dodge with 2
    /// votes last played at 5, GhostTag with 2 votes last played at 3, so GhostTag is chosen.
    /// </summary>
    public GameId ChooseGame()
    {
        var best = GameId.None;
        int bestVotes = -1;
        int oldest = int.MaxValue;
        foreach (GameId game in Games.All)
        {
            if (!_cfg.EnabledGames.Contains(game)) continue;
            int votes = VotesFor(game);
            int last = _lastPlayed.TryGetValue(game, out int recorded) ? recorded : -1;
            if (votes > bestVotes || (votes == bestVotes && last < oldest))
            {
                best = game; bestVotes = votes; oldest = last;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns false when nobody is opted in, so an empty vote never closes early.
    /// </summary>
    private bool AllEligibleVoted()
    {
        bool any = false;
        foreach (LobbyMember member in _members)
        {
            if (!member.OptedIn) continue;
            any = true;
            if (member.Vote == GameId.None) return false;
        }
        return any;
    }

    /// <summary>
    /// Seats the earliest joiners up to MaxParticipants. With too few players or no game it returns
    /// and leaves the phase as it was. StartMatch carries the time the countdown ends, not the
    /// current time.
    /// </summary>
    private void StartCountdown(GameId game, long nowMs, List<LobbyEvent> events)
    {
        var eligible = new List<LobbyMember>();
        foreach (LobbyMember member in _members) if (member.OptedIn) eligible.Add(member);
        eligible.Sort((a, b) => a.JoinOrder.CompareTo(b.JoinOrder));
        if (eligible.Count > _cfg.MaxParticipants)
            eligible.RemoveRange(_cfg.MaxParticipants, eligible.Count - _cfg.MaxParticipants);
        if (eligible.Count < _cfg.MinPlayers || game == GameId.None) return;
        ResetMatchState();
        foreach (LobbyMember member in eligible) _participants.Add(member.Id);
        CurrentGame = game;
        ClearVotes();
        SetPhase(LobbyPhase.Countdown, nowMs + _cfg.CountdownMs);
        events.Add(new LobbyEvent(LobbyEventKind.StartMatch, game, 0, PhaseEndsAtMs, _participants.ToArray()));
    }

    private void ResetMatchState()
    {
        _participants.Clear();
        _leftParticipants.Clear();
        CurrentGame = GameId.None;
    }

    private void ClearVotes()
    {
        foreach (LobbyMember member in _members)
            if (member.Vote != GameId.None) { member.Vote = GameId.None; Touch(); }
    }

    private void SetPhase(LobbyPhase phase, long endsAtMs)
    {
        Phase = phase;
        PhaseEndsAtMs = endsAtMs;
        Touch();
    }

    private void Touch() => Version++;
}
