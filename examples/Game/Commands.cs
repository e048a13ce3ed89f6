/*
 * Turns each typed console line into an action on the running game. Run splits the line and passes
 * the lower-cased first word to Execute, whose first switch holds what any machine may do.
 * Anything else is refused unless this machine is the network server, and the second switch holds
 * the host's commands on the round and the moon's objects. Input commands set Input System
 * controls directly and queue a timed let-go in _releases, which Tick carries out after each
 * frame. Expected bad input prints one line starting with ? instead of throwing.
 */
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Launcher;

/// <summary>The typed commands: one line each, as a player (or the host) would act in the game.</summary>
public sealed class Commands
{
    public const string Help = @"players | screen | wait <ms> | quit | reload (the plug-in's .cfg is read again)
you:   die [cause] [coroner tag] | hit <slot> [damage] | spectate <slot> | grab <jetpack|shotgun|none>
       inside [on|off] | pause | terminal <words>
input: key <key> | hold <key> <ms> | pad <control> [ms] | stick <x> <y> [ms]
       xr <left|right> <control> [ms] | xrstick <x> <y> [ms] | press <binding path> [ms] | move <path> <x> <y> [ms]
       head <x> <y> <z> [yaw]
host:  land [moon] [weather] | leave [scrap] [bodies] | revive | gameover | fired
       mine [slot] | turret | teleport [slot] | inverse [slot] | fireexit [slot] | lightning | meteor
       leaveearly | midnight | poweroff | killenemy | spawn <enemy> [near <slot>] | sell <values...>";

    private readonly GameWorld _w;
    /// <summary>
    /// Pending let-gos, each an absolute realtime and the action that undoes a press or a stick
    /// push. Press and Move add entries, and Tick removes each one once it is due, in any order.
    /// </summary>
    private readonly List<(double At, Action Release)> _releases = new();

    public Commands(GameWorld world) { _w = world; }

    /// <summary>Engine time until which typed commands wait (the wait command).</summary>
    public double WaitUntil { get; private set; }

    public bool Quit { get; private set; }

    /// <summary>After each frame: controls whose press has run its time are let go (a tap lasts one frame).</summary>
    public void Tick()
    {
        // Counts down so that RemoveAt never shifts an entry not yet visited. An entry made with 0
        // ms is due at once, so the first Tick after the press lets go.
        for (int i = _releases.Count - 1; i >= 0; i--)
        {
            if (Time.realtimeSinceStartupAsDouble < _releases[i].At) continue;
            _releases[i].Release();
            _releases.RemoveAt(i);
        }
    }

    public void Run(string line)
    {
        // Runs of spaces act as one separator: "  hold  w 500 " gives hold, w and 500. Arguments
        // keep their typed case, and only the command word is lower-cased.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith('#')) return;
        // Only these exception types become a ? line: a missing word (IndexOutOfRangeException), a
        // bad number (FormatException), an unknown name (ArgumentException, which Enum.Parse also
        // throws) or a forbidden state (InvalidOperationException). Any other exception leaves
        // Run.
        try { Execute(a[0].ToLowerInvariant(), a); }
        catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or InvalidOperationException)
        {
            Console.WriteLine("? " + e.Message);
        }
    }

    private void Execute(string cmd, string[] a)
    {
        // me may be null until the player table links a seat to this client, so each use goes
        // through Me, which throws "not in the game yet".
        var round = _w.Round;
        var me = _w.Local;
        switch (cmd)
        {
            case "help": Console.WriteLine(Help); return;
            case "quit": Quit = true; return;
            // Records a deadline and returns without blocking: wait 1500 sets WaitUntil 1.5
            // seconds of real time ahead.
            case "wait": WaitUntil = Time.realtimeSinceStartupAsDouble + Int(a, 1) / 1000.0; return;
            case "screen": Console.Write(ScreenText.Render()); return;
            case "players": Players(); return;
            case "reload":
                // As a config manager does in game: the edited file's values reach the bound entries.
                var config = BepInEx.Bootstrap.Chainloader.PluginInfos["dev.valronex.AfterlifeArcade"].Instance!.Config;
                config.Reload();
                Console.WriteLine("[game] settings read again from " + config.ConfigFilePath);
                return;

            case "die":
                // The name is matched ignoring case, so die gravity gives Gravity. Enum.Parse also
                // accepts a number, even one no member has, and with no word the cause is Unknown.
                var cause = a.Length > 1 ? Enum.Parse<CauseOfDeath>(a[1], true) : CauseOfDeath.Unknown;
                if (a.Length > 2) Coroner.API.SetCauseOfDeath(Me(me), a[2]);
                Me(me).KillPlayer(Vector3.zero, true, cause);
                return;
            case "hit":
                Slot(a, 1).DamagePlayerFromOtherClientServerRpc(a.Length > 2 ? Int(a, 2) : 100, Vector3.zero, (int)Me(me).playerClientId);
                return;
            case "spectate": Me(me).spectatedPlayerScript = Slot(a, 1); return;
            case "grab": GameNet.All(Me(me), nameof(PlayerControllerB.SetHeldItem), a.Length > 1 ? a[1].ToLowerInvariant() : "none"); return;
            // Anything but the exact word off sets inside: inside, inside on and inside OFF all
            // set it, and only inside off clears it.
            case "inside": GameNet.All(Me(me), nameof(PlayerControllerB.SetInside), a.Length < 2 || a[1] != "off"); return;
            case "pause":
                // Me runs first and throws when there is no local player, so me! here and on the
                // next line is never null.
                Me(me).quickMenuManager.isMenuOpen = !me!.quickMenuManager.isMenuOpen;
                Console.WriteLine("[game] pause menu " + (me.quickMenuManager.isMenuOpen ? "open" : "closed"));
                return;
            case "terminal": Console.Write(_w.Terminal.Submit(string.Join(' ', a.Skip(1)))); return;

            case "key": Press(Find("<Keyboard>/" + a[1]), 0); return;
            case "hold": Press(Find("<Keyboard>/" + a[1]), Int(a, 2)); return;
            case "pad": Pad(); Press(Find("<Gamepad>/" + a[1]), a.Length > 2 ? Int(a, 2) : 0); return;
            case "stick": Pad(); Move(Find("<Gamepad>/leftStick"), Float(a, 1), Float(a, 2), a.Length > 3 ? Int(a, 3) : 0); return;
            // Any word starting with r, in any case, picks RightHand and everything else picks
            // LeftHand. So xr right trigger looks up <XRController>{RightHand}/trigger, which
            // resolves only after --vr has added those controllers.
            case "xr": Press(Find("<XRController>{" + Hand(a[1]) + "}/" + a[2]), a.Length > 3 ? Int(a, 3) : 0); return;
            case "xrstick": Move(Find("<XRController>{LeftHand}/{Primary2DAxis}"), Float(a, 1), Float(a, 2), a.Length > 3 ? Int(a, 3) : 0); return;
            case "press": Press(Find(a[1]), a.Length > 2 ? Int(a, 2) : 0); return;
            case "move": Move(Find(a[1]), Float(a, 2), Float(a, 3), a.Length > 4 ? Int(a, 4) : 0); return;
            case "head":
                var cam = Me(me).gameplayCamera.transform;
                // The yaw is given in degrees and turned into radians. The direction (sin yaw, 0,
                // cos yaw) faces +Z at 0 and +X at 90, and the camera is always level.
                float yaw = a.Length > 4 ? Float(a, 4) * MathF.PI / 180f : 0f;
                cam.SetPositionAndRotation(new Vector3(Float(a, 1), Float(a, 2), Float(a, 3)),
                    Quaternion.LookRotation(new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw)), Vector3.up));
                return;
        }

        // The commands above work on any machine, while those below change shared state, so a
        // client stops here. On a client an unknown word also gets this message, because this
        // check comes before the second switch.
        if (!_w.Net.IsServer) throw new InvalidOperationException(cmd + " is the host's to do: type it in the host's window");
        switch (cmd)
        {
            // A missing moon or weather goes on as an empty string, which SetLevel turns into the
            // first moon and LevelWeatherType.None.
            case "land": round.Land(a.Length > 1 ? a[1] : "", a.Length > 2 ? a[2] : ""); return;
            case "leave": round.ShipLeave(a.Length > 1 ? Int(a, 1) : 0, a.Length > 2 ? Int(a, 2) : 0); return;
            case "revive": GameNet.All(round, nameof(StartOfRound.ReviveDeadPlayers)); return;
            case "gameover": round.GameOverCamera(true); return;
            case "fired": round.EndPlayersFiredSequenceClientRpc(); return;
            case "mine":
                var mine = Level<Landmine>();
                mine.transform.position = (a.Length > 1 ? Slot(a, 1) : Me(me)).transform.position;
                mine.SetOffMineAnimation();
                return;
            case "turret": Level<Turret>().EnterBerserkModeClientRpc(); return;
            case "teleport":
                // The ship teleporter fetches the map screen's target, so the target is set before
                // the button is pressed. With no slot the target is the local player.
                round.mapScreen.targetedPlayer = a.Length > 1 ? Slot(a, 1) : me;
                Ship(inverse: false).PressTeleportButtonClientRpc();
                return;
            case "inverse": Ship(inverse: true).TeleportPlayerOutClientRpc(SlotId(a, me), Vector3.zero); return;
            case "fireexit":
                // The fire exit is the first EntranceTeleport with a nonzero entranceId, since
                // Levels.Populate gives the main entrance 0 and the fire exit 1.
                Array.Find(UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None), e => e.entranceId != 0)!
                    .TeleportPlayerClientRpc(SlotId(a, me));
                return;
            case "lightning": Level<StormyWeather>().LightningStrike(Me(me).transform.position, false); return;
            case "meteor": TimeOfDay.Instance!.SetBeginMeteorShowerClientRpc(); return;
            case "leaveearly": TimeOfDay.Instance!.SetShipLeaveEarlyClientRpc(1f, 2); return;
            case "midnight": TimeOfDay.Instance!.SetShipToLeaveOnMidnightClientRpc(); return;
            case "poweroff": RoundManager.Instance!.SwitchPower(false); return;
            case "killenemy":
                // Finds the first spawned enemy that is still alive. e != null uses Unity's
                // equality, so a destroyed enemy also counts as null.
                var enemy = RoundManager.Instance!.SpawnedEnemies.Find(e => e != null && !e.isEnemyDead)
                            ?? throw new InvalidOperationException("no live enemy: spawn one first");
                enemy.KillEnemy(false);
                return;
            case "spawn":
                // The fourth word is read as a slot only when the third is exactly near. spawn
                // bracken alone leaves near null, and RoundManager.Spawn then uses its fixed spot.
                var near = a.Length > 3 && a[2] == "near" ? Slot(a, 3) : null;
                var spawned = RoundManager.Instance!.Spawn(a[1], near);
                Console.WriteLine("[game] a " + spawned.GetType().Name + " appears" + (near != null ? " beside " + near.playerUsername : ""));
                return;
            case "sell":
                var desk = Level<DepositItemsDesk>();
                desk.PutOnCounter(a.Skip(1).Select(int.Parse));
                desk.SellItemsOnServer();
                return;
        }
        throw new ArgumentException("unknown command " + cmd + " (help lists them)");
    }

    private void Players()
    {
        foreach (var p in _w.Round.allPlayerScripts)
        {
            if (!p.isPlayerControlled && !p.isPlayerDead) continue;
            Console.WriteLine(p.playerClientId + "  " + p.playerUsername + "  client " + p.actualClientId
                              + (p.isPlayerDead ? "  dead" : "  alive") + (p.isInsideFactory ? "  inside" : "")
                              + (p.disconnectedMidGame ? "  disconnected" : "") + (p == _w.Local ? "  (you)" : ""));
        }
    }

    private static PlayerControllerB Me(PlayerControllerB? me) => me ?? throw new InvalidOperationException("not in the game yet");

    private PlayerControllerB Slot(string[] a, int i)
    {
        int slot = Int(a, i);
        var players = _w.Round.allPlayerScripts;
        // A slot must lie inside the table and be controlled or dead. With four seats hit 5
        // throws, and so does a seat no one has taken.
        if (slot < 0 || slot >= players.Length || (!players[slot].isPlayerControlled && !players[slot].isPlayerDead))
            throw new ArgumentException("no player in slot " + slot);
        return players[slot];
    }

    private int SlotId(string[] a, PlayerControllerB? me) => (int)(a.Length > 1 ? Slot(a, 1) : Me(me)).playerClientId;

    private static T Level<T>() where T : UnityEngine.Object
        => UnityEngine.Object.FindObjectOfType<T>() ?? throw new InvalidOperationException("no " + typeof(T).Name + " here (land on a moon that has one)");

    private static ShipTeleporter Ship(bool inverse)
        => Array.Find(UnityEngine.Object.FindObjectsByType<ShipTeleporter>(FindObjectsSortMode.None), t => t.isInverseTeleporter == inverse)!;

    private static int Int(string[] a, int i) => int.Parse(a[i], CultureInfo.InvariantCulture);
    private static float Float(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    private static string Hand(string h) => h.StartsWith("r", StringComparison.OrdinalIgnoreCase) ? "RightHand" : "LeftHand";

    private static void Pad()
    {
        if (Gamepad.current == null) InputSystem.AddDevice<Gamepad>();
    }

    private static InputControl Find(string path)
        => InputSystem.FindControl(path) ?? throw new ArgumentException("no control at " + path);

    /// <summary>Presses a button; it is let go after <paramref name="ms"/>, or after the next frame.</summary>
    private void Press(InputControl c, int ms)
    {
        var b = c as ButtonControl ?? throw new ArgumentException(c.path + " is not a button");
        b.Press();
        _releases.Add((Time.realtimeSinceStartupAsDouble + ms / 1000.0, b.Release));
    }

    /// <summary>Pushes a stick; it springs back after <paramref name="ms"/>, or after the next frame.</summary>
    private void Move(InputControl c, float x, float y, int ms)
    {
        var v = c as Vector2Control ?? throw new ArgumentException(c.path + " is not a stick");
        v.Set(new Vector2(x, y));
        // The stick stays at (x, y) until the queued action sets it back to zero.
        _releases.Add((Time.realtimeSinceStartupAsDouble + ms / 1000.0, () => v.Set(Vector2.zero)));
    }
}
