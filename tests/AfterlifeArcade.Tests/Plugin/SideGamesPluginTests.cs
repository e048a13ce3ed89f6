/*
 * Exercises the side games in one landed host world: bets on the BETS tab, the bingo feed, death
 * recaps, haunts, careers and the mini HUD. The constructor makes seat 1 a living crewmate with
 * client id 99 and lands the ship. Because every test in the Game collection shares the world,
 * Dispose leaves, restores that seat and the local player's flags, clears spawned enemies and
 * tears the session down. Tests drive the overlay only with keys: Tab cycles with D, Pick walks
 * the cursor with S and selects with space, and Bet chains four picks. Apart from the career file,
 * the assertions read screen text, either once or gathered over time by Watch.
 */
using System.Text.RegularExpressions;
using AfterlifeArcade.Session;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace AfterlifeArcade.Tests.Plugin;

/// <summary>
/// Bets, bingo, haunts and careers through the plug-in in the one host world. A living crewmate
/// without the mod sits in seat 1 (client 99), so that bets stay open while the tester is dead.
/// </summary>
[Collection("Game")]
public sealed class SideGamesPluginTests : IDisposable
{
    private readonly GameFixture game;
    private readonly PlayerControllerB crew;

    public SideGamesPluginTests(GameFixture game)
    {
        this.game = game;
        // Seat 1 is taken over for the test, so its original state has to be put back in Dispose.
        crew = game.World.Round.allPlayerScripts[1];
        crew.isPlayerControlled = true;
        crew.actualClientId = 99;
        crew.playerUsername = "Crewmate";
        game.Do("land", 0.5);
    }

    public void Dispose()
    {
        game.Do("leave", 1);
        // Resets every flag any test sets on the crewmate, then the tuple restores seat 1's id and
        // name.
        crew.isPlayerControlled = crew.isPlayerDead = crew.disconnectedMidGame = crew.isInsideFactory = false;
        (crew.actualClientId, crew.playerUsername) = (0, "Player #1");
        game.World.Local!.isInsideFactory = false;
        game.World.Local.spectatedPlayerScript = null;
        // Enemies spawned by the bingo and recap tests would otherwise still be in the next test's
        // round.
        RoundManager.Instance!.SpawnedEnemies.Clear();
        ArcadeSession.TearDown("test done"); // a fresh session: the overlay back on its GAMES tab
        game.Run(0.5);
    }

    [Fact]
    public void TheRoundOpensItsMarketsAndABetIsPlacedFromTheBetsTabWithKeys()
    {
        Die();
        Tab("BETS");
        var markets = game.Screen;
        Assert.Contains("Crewmate makes it back:", markets);
        Assert.Contains("Haul over/under $", markets);
        Assert.Contains("Guess the haul", markets);
        Assert.Contains("Will it happen:", markets);
        int before = Balance();
        Bet("Haul over/under", "Over");
        Assert.Contains("Over 1.0x  [your bet]", game.Screen);
        // The 10 Ecto stake leaves the balance as soon as the bet is placed.
        Assert.Equal(before - 10, Balance());
    }

    [Fact]
    public void TheShipLeavingSettlesTheBetAndShowsTheRoundResults()
    {
        crew.isInsideFactory = true;
        Die();
        Tab("BETS");
        Bet("Crewmate makes it back", "Yes");
        game.Run(5.5); // out of the late window
        game.Do("leave 120 1");
        // Twelve seconds of screens are gathered because the win toast and the results panel may
        // show at different times.
        var seen = Watch(12);
        Assert.Contains("Won 10 Ecto: Crewmate makes it back, Yes", seen);
        Assert.Contains("AFTERLIFE ARCADE - ROUND RESULTS", seen);
    }

    [Fact]
    public void ARevivedBettorGetsTheStakeBack()
    {
        Die();
        Tab("BETS");
        Bet("Haul over/under", "Under");
        game.Do("revive");
        // Reviving the bettor cancels the bet and returns its 10 Ecto.
        Assert.Contains("Refunded 10 Ecto (cancelled): Haul over/under", Watch(2));
    }

    [Fact]
    public void ADisconnectedSubjectRefundsTheBetsOnThem()
    {
        crew.isInsideFactory = true;
        Die();
        Tab("BETS");
        Bet("Crewmate makes it back", "No");
        // Disconnecting client 99 removes the bet's subject, so the bet ends with no result and is
        // refunded.
        game.World.Round.OnClientDisconnect(99);
        Assert.Contains("Refunded 10 Ecto (no result): Crewmate makes it back, No", Watch(2));
    }

    [Theory]
    [InlineData("", "mine", "A mine went off")]
    [InlineData("", "turret", "A turret went berserk")]
    [InlineData("", "teleport", "Teleporter: Tester")]
    [InlineData("", "inverse", "Inverse teleport: Tester")]
    [InlineData("", "fireexit", "Tester used a fire exit")]
    [InlineData("vow stormy", "lightning", "Lightning strike")]
    [InlineData("", "meteor", "Meteor shower!")]
    [InlineData("", "leaveearly", "The crew voted to leave early")]
    [InlineData("", "midnight", "The ship leaves at midnight")]
    [InlineData("", "poweroff", "Lights out")]
    [InlineData("", "spawn bracken;killenemy", "A monster was killed")]
    [InlineData("company", "sell 150", "An item sold for $100+")]
    public void AHappeningOnTheHostReachesTheBingoCard(string moon, string commands, string feed)
    {
        // Only the lightning and sale rows need another moon; an empty moon keeps the
        // constructor's landing.
        if (moon != "") game.Do("land " + moon, 0.5);
        Die();
        Assert.Contains("[BINGO]", game.Screen);
        // Commands are split on ';' so one row can spawn an enemy and then kill it.
        foreach (var c in commands.Split(';')) game.Do(c);
        game.Run(1);
        Assert.Contains(feed, Lines());
    }

    [Theory]
    [InlineData("spawn jester near 0", "Mauling", "Killed by: Jester (approx.)")]
    [InlineData("mine 0", "Blast", "Killed by: Landmine")]
    public void TheDeathRecapNamesTheKillerFromWhatWasAroundTheDeath(string around, string cause, string recap)
    {
        game.Do(around);
        // The cause follows a space, so Die(" Blast") sends "die Blast"; the recap is read right
        // after.
        Die(" " + cause);
        Assert.Contains(recap, Lines());
    }

    [Fact]
    public void AHitFromAnotherPlayerMakesTheirDeathAnExactTeamkill()
    {
        Die();
        game.Do("hit 1 100", 1);
        Assert.Contains("Crewmate: Teamkill", Lines());
    }

    [Fact]
    public void AWhisperFromTheHauntTabReachesTheGhostsAndItsCooldownRefusesTheNext()
    {
        Die();
        // Spectating seat 1 gives the whisper its target, who is named in the feed line.
        game.Do("spectate 1");
        Tab("HAUNT");
        Pick("Whisper");
        Pick("Behind you!");
        Assert.Contains("Tester whispered to Crewmate: \"Behind you!\"", Watch(1));
        // A second whisper straight after runs into the cooldown, and eight seconds of screens
        // catch the refusal toast.
        Pick("Whisper");
        Pick("Behind you!");
        Assert.Contains("Not yet, wait a little.", Watch(8));
    }

    [Fact]
    public void TheCareerIsWrittenAtSettlementAndReadBackByANewHostSession()
    {
        Die();
        game.Do("leave", 1);
        string file = File.ReadAllText(Path.Combine(game.ConfigDir, "dev.valronex.AfterlifeArcade.career.cfg"));
        // The career line holds a v1 tag and the player name, then the round count; that count
        // must come back on the terminal page once a new session reads the file.
        string rounds = Regex.Match(file, @"= v1\|Tester\|(\d+)\|").Groups[1].Value;
        Assert.NotEqual("", rounds);
        ArcadeSession.TearDown("a new host session");
        game.Run(1);
        string page = game.World.Terminal.Submit("career");
        Assert.Contains("CREW CAREERS (this host's lobby)", page);
        Assert.Contains("Tester\n  rounds " + rounds + ",", page);
    }

    [Fact]
    public void TheMiniHudStaysWithTheOverlayClosed()
    {
        Die();
        game.Do("key m");
        Assert.DoesNotContain("[BINGO]", game.Screen);
        Assert.Contains("ECTO ", game.Screen);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None), t => t.name == "MiniCard");
    }

    // -- helpers -------------------------------------------------------------------------------

    /// <summary>The tester dies; the overlay opens by itself and the card arrives.</summary>
    private void Die(string cause = "")
    {
        game.Do("die" + cause);
        game.Run(3.5);
    }

    private void Tab(string name)
    {
        // At most four D presses cycle the tabs; the tab name in brackets marks the active one.
        for (int i = 0; i < 4 && !game.Screen.Contains("[" + name + "]"); i++) game.Do("key d");
        Assert.Contains("[" + name + "]", game.Screen);
    }

    /// <summary>
    /// Returns the line starting with "&gt; ", which is the cursor row, or an empty string when
    /// there is none.
    /// </summary>
    private string Cursor() => Array.Find(game.Screen.Split('\n'), l => l.StartsWith("> ")) ?? "";

    /// <summary>
    /// Trims each screen line, because callers pass the array to Assert.Contains, which needs a
    /// whole line equal to the expected text rather than a substring.
    /// </summary>
    private string[] Lines() => Array.ConvertAll(game.Screen.Split('\n'), l => l.Trim());

    /// <summary>Moves the cursor down to the row holding the text and selects it.</summary>
    private void Pick(string text)
    {
        // Twelve S presses bound the walk, so a missing row fails the assert instead of looping
        // forever.
        for (int i = 0; i < 12 && !Cursor().Contains(text); i++) game.Do("key s");
        Assert.Contains(text, Cursor());
        game.Do("key space");
    }

    private void Bet(string market, string option)
    {
        Pick(market);
        Pick(option);
        Pick("10 Ecto");
        Pick("Place bet");
        // A short run lets the placement take effect before the caller reads the screen.
        game.Run(0.3);
    }

    /// <summary>
    /// Reads N from the first "You have N Ecto"; if the text is absent, int.Parse throws and the
    /// test fails.
    /// </summary>
    private int Balance() => int.Parse(Regex.Match(game.Screen, @"You have (\d+) Ecto").Groups[1].Value);

    /// <summary>Every screen over the next seconds (toasts take turns).</summary>
    private string Watch(double seconds)
    {
        var seen = new System.Text.StringBuilder();
        // Samples every quarter second, so Watch(2) joins 8 screens and catches toasts that show
        // one after another.
        for (double t = 0; t < seconds; t += 0.25)
        {
            game.Run(0.25);
            seen.Append(game.Screen);
        }
        return seen.ToString();
    }
}
