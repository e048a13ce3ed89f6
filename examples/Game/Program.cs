using System.Collections.Concurrent;
using System.Diagnostics;
using Launcher;
using UnityEngine;

// The launcher: starts the game around the plug-in as host or as a joining player, runs frames in
// real time and reads typed commands from standard input, one a line (they can be piped), one a frame.
var options = LaunchOptions.Parse(args);
var world = GameWorld.Start(options);
var commands = new Commands(world);
Console.WriteLine("[game] " + options.Name + " is in; type help for the commands");

var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.Add(null);
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
while (!commands.Quit)
{
    double now = clock.Elapsed.TotalSeconds;
    world.Frame((float)(now - last));
    last = now;
    commands.Tick();
    // One command a frame, as a player acts.
    if (Time.realtimeSinceStartupAsDouble >= commands.WaitUntil && lines.TryTake(out var line))
        commands.Run(line ?? "quit");
    Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
}
world.Quit();
Console.WriteLine("[game] bye");
