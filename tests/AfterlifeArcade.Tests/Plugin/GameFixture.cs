using BepInEx.Logging;
using Launcher;
using UnityEngine;
using Xunit;

namespace AfterlifeArcade.Tests.Plugin;

/// <summary>
/// The game around the plug-in, started once for the test run as the launcher starts it (the
/// engine, BepInEx and the network are one per process): a host with its own player, frames run
/// on a clock the tests advance.
/// </summary>
public sealed class GameFixture : IDisposable
{
    private readonly List<string> _log = new();

    public GameFixture()
    {
        ManualLogSource.LineLogged += line => { lock (_log) _log.Add(line); };
        ConfigDir = Directory.CreateTempSubdirectory("arcade-game").FullName;
        World = GameWorld.Start(new LaunchOptions { Host = true, Port = 0, Name = "Tester", ConfigDir = ConfigDir });
        Commands = new Commands(World);
        Run(0.5);
    }

    public GameWorld World { get; }
    public Commands Commands { get; }
    public string ConfigDir { get; }

    public string[] Log { get { lock (_log) return _log.ToArray(); } }

    public string Screen => ScreenText.Render();

    /// <summary>Runs frames of 1/60 s for this long, letting go of pressed controls as the launcher does.</summary>
    public void Run(double seconds)
    {
        for (double t = 0; t < seconds; t += 1 / 60.0)
        {
            World.Frame(1 / 60f);
            Commands.Tick();
        }
    }

    /// <summary>A typed command, then a few frames for it to take effect.</summary>
    public void Do(string command, double seconds = 0.1)
    {
        Commands.Run(command);
        Run(seconds);
    }

    public void Dispose() => World.Quit();
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture>
{
}
