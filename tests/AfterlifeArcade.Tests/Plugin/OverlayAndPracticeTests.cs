/*
 * Drives the shared game fixture through text commands (dying, reviving, key presses, pausing, the
 * day's endings) and checks what the dead host's overlay shows as screen text, the log and the
 * saved config. Most tests start from a dead host with the lobby open, via DieAndOpen. Dispose
 * then revives the host, clears the menu flag and tears the arcade session down, so the next test
 * in the Game collection sees a fresh overlay. The Memory test stands apart: it builds its own
 * in-memory arcade and a throwaway canvas, and renders one RoundGameView frame per simulated step.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Session;
using AfterlifeArcade.Tests.Core;
using AfterlifeArcade.UI;
using Lc.Common;
using Xunit;

namespace AfterlifeArcade.Tests.Plugin;

/// <summary>The dead host's overlay, its practice and the day's endings, through the launcher's world.</summary>
[Collection("Game")]
public sealed class OverlayAndPracticeTests(GameFixture game) : IDisposable
{
    /// <summary>
    /// Runs after every test, so it has to undo whatever any test may leave behind, whether it
    /// passed or stopped partway.
    /// </summary>
    public void Dispose()
    {
        game.Do("revive", 0.5);
        // A test that stops between its two pause commands would otherwise leave this flag set for
        // the next test.
        game.World.Local!.quickMenuManager.isMenuOpen = false;
        ArcadeSession.TearDown("test done"); // a fresh session: the overlay back on its GAMES tab
        game.Run(0.5);
    }

    private void DieAndOpen()
    {
        game.Do("die");
        // The run gives the overlay time to open by itself after the death, before the screen is
        // read.
        game.Run(3.5);
        Assert.Contains("Waiting for players", game.Screen);
    }

    [Fact]
    public void WithAutoOpenOffTheDeathShowsTheKeyHintAndMOpensTheLobby()
    {
        // Binding the same section and key returns the plugin's existing entry, so setting Value
        // changes the live setting; the finally puts it back for the other tests.
        var autoOpen = game.World.Plugin.Config.Bind("General", "AutoOpenOnDeath", true, "");
        autoOpen.Value = false;
        try
        {
            game.Do("die");
            game.Run(3.5);
            Assert.Contains("Press [M] to play minigames", game.Screen);
            Assert.DoesNotContain("Waiting for players", game.Screen);
            game.Do("key m");
            Assert.Contains("Waiting for players: 1/2 ready", game.Screen);
        }
        finally { autoOpen.Value = true; }
    }

    [Fact]
    public void ThePauseMenuHidesTheOverlayAndTheFullPanelBlocksSpectatorInput()
    {
        DieAndOpen();
        game.Do("pause");
        Assert.DoesNotContain("AFTERLIFE ARCADE", game.Screen);
        game.Do("pause");
        game.Do("key d"); // the BINGO tab: the full panel
        // lookInputs counts look input reaching the spectator: it must stay flat while the full
        // panel is open and grow again once M closes the overlay.
        int looks = game.World.Local!.lookInputs;
        game.Run(0.5);
        Assert.Equal(looks, game.World.Local.lookInputs);
        game.Do("key m");
        game.Run(0.5);
        Assert.True(game.World.Local.lookInputs > looks);
    }

    [Fact]
    public void PracticeShowsItsPromptsAndSavesThePersonalBest()
    {
        DieAndOpen();
        game.Do("key space"); // Solo practice: reaction test
        int answered = -1;
        // Steps one 60th of a second at a time for at most 2400 frames (40 seconds at 60 per
        // second), and stops as soon as practice finishes or is gone.
        for (int i = 0; i < 60 * 40 && ArcadeSession.Client!.Practice is { IsFinished: false } p; i++)
        {
            // Answers a round only when both the round state and the screen show the prompt, waits
            // a quarter second first, and records the round so it never gets a second press.
            if (p.Current is { PromptShown: true } r && r.Round != answered && game.Screen.Contains("NOW!"))
            {
                game.Run(0.25);
                // Maps the round's key to the W, S, A or D letter, with space for any other key.
                game.Do("key " + r.Key switch { QteKey.Up => "w", QteKey.Down => "s", QteKey.Left => "a", QteKey.Right => "d", _ => "space" }, 0);
                answered = r.Round;
            }
            game.Run(1 / 60.0);
        }
        var practice = ArcadeSession.Client!.Practice!;
        // Every round must end Valid before the best time is looked for in the log, the config
        // file and on screen.
        Assert.All(practice.Results, a => Assert.Equal(QteOutcome.Valid, a.Outcome));
        game.Run(0.2);
        Assert.Contains(game.Log, l => l.Contains("New practice best: " + practice.BestMs + " ms"));
        Assert.Contains("PracticeBestReactionMs = " + practice.BestMs,
            File.ReadAllText(Path.Combine(game.ConfigDir, "dev.valronex.AfterlifeArcade.cfg")));
        Assert.Contains("Personal best: " + practice.BestMs + " ms", game.Screen);
    }

    [Fact]
    public void MemorysViewNumbersTheRoundInPlayAndTellsAMissedWindow()
    {
        var cfg = new HostConfig();
        // With only Memory enabled, the lobby on this in-memory arcade can only start that game.
        cfg.Lobby.EnabledGames = new List<GameId> { GameId.Memory };
        var net = new InMemoryArcade(cfg);
        net.Lobby(1, 2);
        var canvas = UiFactory.Canvas("RoundGameTest", 0);
        try
        {
            var view = new RoundGameView(UiFactory.Rect(canvas.transform, "GameArea"));
            view.SetActive(true);
            // Renders client 1's state with server and local time both taken from the simulated
            // clock.
            void Render() => view.Render(new RenderState { Client = net[1], ServerMs = net.Now, LocalMs = net.Now }, null!);
            Render(); // the countdown, before the first round
            Assert.Contains("Memory Sequence   round 0", game.Screen);
            // A frame each, as the overlay renders, until the first round is in play.
            Assert.True(net.RunUntil(() => { Render(); return net[1].Match!.Round!.Current != null; }, 10_000));
            Assert.Contains("Memory Sequence   round 1/14", game.Screen);
            // No arrow entered before the window closes.
            Assert.True(net.RunUntil(() => { Render(); return net[1].Match!.Round!.Current!.Sent; }, 20_000));
            Assert.Contains("Time's up! Waiting for the others", game.Screen);
        }
        finally { UiFactory.Destroy(canvas); }
    }

    [Theory]
    [InlineData("gameover")]
    [InlineData("fired")]
    [InlineData("land")]
    public void TheDaysEndingClosesTheOverlay(string ending)
    {
        DieAndOpen();
        // Each ending, given half a second to act, must close the lobby that the death opened.
        game.Do(ending, 0.5);
        Assert.DoesNotContain("Waiting for players", game.Screen);
    }
}
