/*
 * Plays full matches through an in-memory host and two clients. Each client is steered by a
 * function that turns its visible state into a ClientInput every frame. PlayMatch enables a single
 * game so the lobby goes straight to it, installs the two input functions on net.Play, and runs
 * until client 1 sees the match end and client 2 has a scoreboard. AssertResult then checks places
 * and scoreboard lines. The helpers read only what a client sees: Walk reads the tile snapshot and
 * predicted position, Press the shown QTE prompt, and Answer the round prompt. Solo practice
 * reuses Press with no host match.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.Rounds;
using AfterlifeArcade.Core.TileFall;
using Xunit;

namespace AfterlifeArcade.Tests.Core;

/// <summary>The lobby cycle, each minigame played by two clients to its MatchEnd, and solo practice.</summary>
public class LobbyAndGamesTests
{
    /// <summary>
    /// Allowed, with nothing pressed or held: the input of a player who stands still and never
    /// answers.
    /// </summary>
    private static readonly ClientInput Idle = new() { Allowed = true };

    [Fact]
    public void Lobby_VotesThenStartsTheVotedGame()
    {
        var net = new InMemoryArcade();
        net.Lobby(1, 2);
        Assert.Equal(LobbyPhase.Voting, net[1].Roster!.Phase);

        // Memory is not the game an empty vote would pick (TileFall, first in Games.All).
        Assert.True(net[1].Vote(GameId.Memory));
        // Lets the vote reach the host and the updated roster reach client 2.
        net.Run(100);
        Assert.Equal(GameId.Memory, net[2].Roster!.Members.Single(m => m.Id == 1).Vote);
        Assert.True(net[2].Vote(GameId.Memory));
        net.Run(100);

        // The second matching vote ends voting at once. Both clients already know the game and
        // that they take part, and after 3000 more the lobby is Playing.
        Assert.Equal(LobbyPhase.Countdown, net[1].Roster!.Phase);
        Assert.Equal(GameId.Memory, net[2].Match!.Game);
        Assert.True(net[1].Match!.IsParticipant && net[2].Match!.IsParticipant);
        net.Run(3000);
        Assert.Equal(LobbyPhase.Playing, net[1].Roster!.Phase);
    }

    [Fact]
    public void TileFall_WalkerOutlivesTheOneStandingStill()
    {
        // Player 1 steps off cracking tiles and player 2 never moves, so player 2 falls first.
        var net = PlayMatch(GameId.TileFall, (c, _) => Walk(c), (_, _) => Idle);
        AssertResult(net, winner: 1, loser: 2);
    }

    [Fact]
    public void ReactionDuel_FastRightKeyBeatsWrongKey()
    {
        // Player 1 presses the prompted key, player 2 a wrong one, each 200 after the prompt
        // shows.
        var net = PlayMatch(GameId.QteDuel, (c, now) => Press(c.Match!.Qte!.Current, now, true),
            (c, now) => Press(c.Match!.Qte!.Current, now, false));
        AssertResult(net, winner: 1, loser: 2);
        Assert.Equal(new[] { 3, 0 }, net[2].Match!.Qte!.Wins); // clinched after three of five rounds
        // Press waits 200 ms from the local show time, so the best reaction is expected inside 120
        // to 400.
        Assert.InRange(net[1].Scoreboard!.Lines[0].BestReactionMs, 120, 400);
    }

    [Fact]
    public void Dodge_WalkerOutlivesTheOneStandingStill()
    {
        var net = PlayMatch(GameId.Dodge, (c, _) => Walk(c), (_, _) => Idle);
        AssertResult(net, winner: 1, loser: 2);
    }

    [Fact]
    public void GhostTag_TheFirstItLoses()
    {
        ulong firstIt = 0;
        // Records the id of whoever is it in the first snapshot seen; ItSlot indexes Participants.
        // Both players stay idle, and the test expects that first it to lose.
        var net = PlayMatch(GameId.GhostTag, (c, _) =>
        {
            var snap = c.Match!.TileFall!.Latest;
            if (firstIt == 0 && snap != null) firstIt = c.Match.Participants[snap.ItSlot];
            return Idle;
        }, (_, _) => Idle);
        AssertResult(net, winner: firstIt == 1 ? 2UL : 1UL, loser: firstIt);
    }

    [Theory]
    [InlineData(GameId.Memory)]
    [InlineData(GameId.CreatureCount)]
    public void MemoryAndCreatureCount_AWrongAnswerIsOut(GameId game)
    {
        // A wrong answer knocks a player out, so player 2 is out after the first round and player
        // 1 wins.
        var net = PlayMatch(game, (c, now) => Answer(c, now, true), (c, now) => Answer(c, now, false));
        AssertResult(net, winner: 1, loser: 2);
        Assert.Equal(new[] { true, false }, net[1].Match!.Round!.Alive); // out after the first round
    }

    [Fact]
    public void MonsterQuiz_RightPicksWinAfterAllRounds()
    {
        var net = PlayMatch(GameId.MonsterQuiz, (c, now) => Answer(c, now, true), (c, now) => Answer(c, now, false));
        AssertResult(net, winner: 1, loser: 2);
        // LastResult.Round counts from 0, so its last value plus one equals MaxRounds. Wrong
        // answers do not end the quiz early, and every round is played.
        Assert.Equal(new QuizRules().MaxRounds, net[1].Match!.Round!.LastResult!.Round + 1);
    }

    [Fact]
    public void SoloPractice_GivesValidRoundsAndABestTime()
    {
        var net = new InMemoryArcade();
        var c = net.Add(1);
        Assert.True(c.CanPractice);
        // Practice runs on the client alone: five rounds of a default QteConfig, started at the
        // arcade's current time.
        c.StartPractice(new QteConfig(), 5, net.Now);
        // Play is asked for input each frame. With no practice round, Press gets null and returns
        // Idle.
        net.Play = (_, cl) => Press(cl.Practice?.Current, net.Now, true);
        // The assert fails if practice is not finished within the 60_000 limit.
        Assert.True(net.RunUntil(() => c.Practice!.IsFinished, 60_000));

        Assert.Equal(5, c.Practice!.Results.Count);
        Assert.All(c.Practice.Results, a => Assert.Equal(QteOutcome.Valid, a.Outcome));
        Assert.InRange(c.Practice.BestMs, 120, 400);
    }

    /// <summary>Only this game enabled, so two opted-in clients skip the vote and play it.</summary>
    private static InMemoryArcade PlayMatch(GameId game, Func<ArcadeClient, long, ClientInput> one,
        Func<ArcadeClient, long, ClientInput> two)
    {
        var cfg = new HostConfig();
        cfg.Lobby.EnabledGames = new List<GameId> { game };
        var net = new InMemoryArcade(cfg);
        net.Lobby(1, 2);
        Assert.Equal(game, net[1].Match!.Game);
        // A client with no match sends default input. Otherwise client 1 is steered by one and
        // client 2 by two.
        net.Play = (id, c) => c.Match == null ? default : (id == 1 ? one : two)(c, net.Now);
        // Waits for both ends of the match, client 1 seeing MatchEnd and client 2 holding a
        // scoreboard, capped at 120_000.
        Assert.True(net.RunUntil(() => net[1].Match?.End != null && net[2].Scoreboard != null, 120_000));
        return net;
    }

    private static void AssertResult(InMemoryArcade net, ulong winner, ulong loser)
    {
        var match = net[2].Match!;
        Assert.False(match.End!.Aborted);
        // Places are listed in Participants order, so each player's place is found by its index
        // there, not by its id.
        Assert.Equal(1, match.End.Places[match.Participants.ToList().IndexOf(winner)]);
        Assert.Equal(2, match.End.Places[match.Participants.ToList().IndexOf(loser)]);
        var lines = net[1].Scoreboard!.Lines;
        // Client 1's scoreboard lists the winner first, with one win against none, and one game
        // played each.
        Assert.Equal(new[] { winner, loser }, lines.Select(l => l.Id));
        Assert.Equal(new[] { 1, 0 }, lines.Select(l => (int)l.TodayWins));
        Assert.All(lines, l => Assert.Equal(1, l.TodayPlayed));
    }

    /// <summary>Stay put on an intact tile; off a cracking one, step to an intact neighbour.</summary>
    private static ClientInput Walk(ArcadeClient c)
    {
        var view = c.Match!.TileFall!;
        var snap = view.Latest;
        // Stands still until a snapshot and a predicted position both exist.
        if (snap == null || !view.Predictor.HasState) return Idle;
        // The position comes from the client's predictor, not from the snapshot.
        int x = view.Predictor.X, y = view.Predictor.Y;
        if (snap.TileAt(x, y) == TileState.Intact) return Idle;
        // Neighbours are tried right, down, left, then up, and the first intact one is held. So if
        // the right neighbour is cracking but the one below is intact, Down is held.
        foreach (var d in new[] { Dir.Right, Dir.Down, Dir.Left, Dir.Up })
            if (snap.TileAt(x + d.Dx(), y + d.Dy()) == TileState.Intact) return new ClientInput { Allowed = true, Held = d };
        // With no intact neighbour it stays put.
        return Idle;
    }

    /// <summary>The prompted key (or a wrong one) 200 ms after the prompt shows.</summary>
    private static ClientInput Press(QteClientRound? round, long now, bool right)
    {
        // Idle until the prompt is shown, still unanswered and at least 200 ms old by local time.
        if (round is not { PromptShown: true, Answered: false } || now - round.ShownAtLocalMs < 200) return Idle;
        // The wrong key is Down when the prompt is Up and Up otherwise, so it never matches the
        // prompt.
        var key = right ? round.Key : round.Key == QteKey.Up ? QteKey.Down : QteKey.Up;
        return new ClientInput { Allowed = true, QtePressed = key };
    }

    /// <summary>The right (or a wrong) answer to the round game's current prompt, one press a frame.</summary>
    private static ClientInput Answer(ArcadeClient c, long now, bool right)
    {
        var round = c.Match!.Round!.Current;
        // Nothing more is pressed once the round's answer is Sent.
        if (round == null || round.Sent) return Idle;
        if (round.Game == GameId.CreatureCount)
        {
            // Counting presses Action once a frame while the parade runs and stops when the
            // counter reaches TargetCount, so the right count is exactly the target. The wrong
            // player presses nothing.
            bool count = right && round.Counting(now) && round.Counter < round.Parade!.TargetCount;
            return new ClientInput { Allowed = true, QtePressed = count ? QteKey.Action : QteKey.None };
        }
        // Arrows before AnswerOpensAtMs are held back.
        if (now < round.Prompt.AnswerOpensAtMs) return Idle;
        // For Memory, the next arrow is the sequence entry at the number already entered; for the
        // Quiz, it is the correct option as an arrow. The wrong pick is shifted, so 4 becomes 1
        // and 2 becomes 3.
        Dir pick = round.Game == GameId.Memory
            ? MemoryRules.Sequence(round.Prompt, out _)[round.Entered.Count]
            : RoundClientRound.DirOf(QuizRules.CorrectOption(round.Prompt));
        // Dir 1..4: d % 4 + 1 is always another arrow.
        return new ClientInput { Allowed = true, Pressed = right ? pick : (Dir)((byte)pick % 4 + 1) };
    }
}
