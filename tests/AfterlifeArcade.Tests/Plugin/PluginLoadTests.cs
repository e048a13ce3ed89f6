/*
 * Checks, against the shared game fixture, that BepInEx loaded the plugin: the load line with its
 * protocol in the log, no failed patching line, and at least one ArcadeRunner in the scene. A
 * second test ties the started host session to the lobby appearing on death and vanishing on
 * revive.
 */
using AfterlifeArcade.Session;
using UnityEngine;
using Xunit;

namespace AfterlifeArcade.Tests.Plugin;

[Collection("Game")]
public class PluginLoadTests(GameFixture game)
{
    [Fact]
    public void BepInExLoadsThePluginAndItsPatches()
    {
        Assert.Contains(game.Log, l => l.Contains("AfterlifeArcade 0.7.1 loaded (AfterlifeArcade.Core protocol v5)"));
        Assert.DoesNotContain(game.Log, l => l.Contains("patching") && l.Contains("failed"));
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<ArcadeRunner>(FindObjectsSortMode.None));
    }

    [Fact]
    public void TheHostStartsAnArcadeSessionAndItsDeadPlayerSeesTheLobby()
    {
        Assert.Contains(game.Log, l => l.Contains("Arcade host session started"));
        game.Do("die");
        game.Run(3.5);
        Assert.Contains("Waiting for players: 1/2 ready", game.Screen);
        game.Do("revive", 0.5);
        Assert.DoesNotContain("Waiting for players", game.Screen);
    }
}
