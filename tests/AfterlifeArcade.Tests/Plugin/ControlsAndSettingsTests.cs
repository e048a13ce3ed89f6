using AfterlifeArcade.Input;
using AfterlifeArcade.Session;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using Xunit;

namespace AfterlifeArcade.Tests.Plugin;

/// <summary>
/// The controls (InputUtils, gamepad, VR) and the settings through the plug-in in the one host
/// world. The input objects are built and handed to the session as Plugin.Awake does; each test
/// puts the built-in controls and the default settings back.
/// </summary>
[Collection("Game")]
public sealed class ControlsAndSettingsTests(GameFixture game) : IDisposable
{
    private readonly ArcadeConfig cfg = new(Chainloader.PluginInfos["dev.valronex.AfterlifeArcade"].Instance!.Config);

    public void Dispose()
    {
        cfg.PadToggle.Value = FallbackPadToggle.None;
        ArcadeSession.Init(cfg, ArcadeInputFactory.Create(cfg), "0.7.1");
        game.Do("revive", 0.5);
    }

    [Fact]
    public void InputUtilsKeysAndAGamepadDriveTheOverlayWithTheirLabels()
    {
        Chainloader.PluginInfos[ArcadeInputFactory.InputUtilsGuid] =
            new PluginInfo(new BepInPlugin(ArcadeInputFactory.InputUtilsGuid, "LethalCompanyInputUtils", "0.7.7"), "");
        try { ArcadeSession.Init(cfg, Assert.IsType<InputUtilsInput>(ArcadeInputFactory.Create(cfg)), "0.7.1"); }
        finally { Chainloader.PluginInfos.Remove(ArcadeInputFactory.InputUtilsGuid); }
        Die();
        string first = Cursor();
        game.Do("key s");
        Assert.NotEqual(first, Cursor());
        Assert.Contains("[WASD] choose  [Space] select", game.Screen);
        Assert.Contains("[M] hide", game.Screen);
        game.Do("pad dpad/up");
        Assert.StartsWith(first, Cursor()); // on a pad, "Hide overlay" tells that no pad button reopens it
        Assert.Contains("[D-Pad] choose  [A] select", game.Screen);

        // Without InputUtils: the left stick chooses and the pad toggle of the settings hides.
        cfg.PadToggle.Value = FallbackPadToggle.Select;
        ArcadeSession.Init(cfg, ArcadeInputFactory.Create(cfg), "0.7.1");
        game.Do("stick 0 -1");
        Assert.NotEqual(first, Cursor());
        Assert.Contains("[Select] hide", game.Screen);
        game.Do("pad select");
        Assert.DoesNotContain("Solo practice", game.Screen);
    }

    [Fact]
    public void VrControllersChooseSelectAndHoldToToggleTheOverlay()
    {
        if (XRController.leftHand == null) InputSystem.SetDeviceUsage(InputSystem.AddDevice<XRController>(), "LeftHand");
        if (XRController.rightHand == null) InputSystem.SetDeviceUsage(InputSystem.AddDevice<XRController>(), "RightHand");
        ArcadeSession.Init(cfg, VrInput.Wrap(ArcadeInputFactory.Create(cfg)), "0.7.1");
        Die();
        game.Do("xrstick 0 -1");
        if (!Cursor().Contains("Hide overlay")) game.Do("xrstick 0 -1");
        Assert.Contains("Hide overlay", Cursor());
        Assert.Contains("[L-stick] choose  [A] select", game.Screen);
        game.Do("xr right primaryButton");
        Assert.DoesNotContain("Hide overlay", game.Screen);
        game.Do("xr left primary2DAxisClick 200", 0.4); // a click is not a hold
        Assert.DoesNotContain("Hide overlay", game.Screen);
        game.Do("xr left primary2DAxisClick 700", 0.8);
        Assert.Contains("[hold L-stick] hide", game.Screen);
    }

    [Fact]
    public void HostSettingsEditedInTheFileReachTheNextHostSessionClamped()
    {
        string file = Path.Combine(game.ConfigDir, "dev.valronex.AfterlifeArcade.cfg");
        File.WriteAllText(file, File.ReadAllText(file).Replace("MinPlayers = 2", "MinPlayers = 99")
            .Replace("StartBalance = 100", "StartBalance = 250"));
        cfg.MinPlayers.ConfigFile.Reload();
        Die();
        Assert.Contains("1/2 ready", game.Screen); // read at the session start only
        game.Do("revive", 0.5);
        try
        {
            Restart();
            Die();
            Assert.Contains("Waiting for players: 1/8 ready", game.Screen);
            Assert.Contains("ECTO 250", game.Screen);
        }
        finally
        {
            game.Do("revive", 0.5);
            cfg.MinPlayers.Value = 2;
            cfg.EctoStart.Value = 100;
            Restart();
        }
    }

    [Fact]
    public void EveryGameOffShowsTheNoticeInTheLobbyCard()
    {
        var games = new[] { cfg.EnableTileFall, cfg.EnableQteDuel, cfg.EnableDodge, cfg.EnableGhostTag,
            cfg.EnableMemory, cfg.EnableMonsterQuiz, cfg.EnableCreatureCount };
        foreach (var g in games) g.Value = false;
        try
        {
            Restart();
            Die();
            Assert.Contains("The host has turned all arcade games off.", game.Screen);
        }
        finally
        {
            game.Do("revive", 0.5);
            foreach (var g in games) g.Value = true;
            Restart();
        }
    }

    /// <summary>General.Enabled is read every frame: off ends the session, on starts a new one.</summary>
    private void Restart()
    {
        int started = Array.FindAll(game.Log, l => l.Contains("Arcade host session started")).Length;
        cfg.Enabled.Value = false;
        game.Run(0.2);
        cfg.Enabled.Value = true;
        game.Run(0.5);
        Assert.Equal(started + 1, Array.FindAll(game.Log, l => l.Contains("Arcade host session started")).Length);
    }

    /// <summary>The tester dies; the overlay opens by itself.</summary>
    private void Die()
    {
        game.Do("die");
        game.Run(3.5);
        Assert.Contains("Solo practice", game.Screen);
    }

    private string Cursor() => Array.Find(game.Screen.Split('\n'), l => l.StartsWith("> ")) ?? "";
}
