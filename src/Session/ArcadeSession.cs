/*
 * Runs the arcade for the local player, one frame at a time. Tick starts a session once the mod is
 * enabled and the network is ready and connected with a local player and round present, and tears
 * it down when any of these lapse. In between, it runs network input, death edges, toggle and menu
 * input, simulation, outgoing packets and overlay rendering, in that order. All state is held in
 * static fields shared by Tick, the round event handlers, OnRoundEnd and TearDown, and TearDown
 * resets them for the next session. Init must run before Tick, because Tick reads the config that
 * Init stores.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using AfterlifeArcade.Input;
using AfterlifeArcade.Net;
using AfterlifeArcade.UI;
using GameNetcodeStuff;
using Lc.Common;
using UnityEngine;
using UnityEngine.Events;

namespace AfterlifeArcade.Session;

/// <summary>Per-process glue between <see cref="Plugin"/> and the client/overlay/input pieces.</summary>
internal static class ArcadeSession
{
    /// <summary>
    /// Set by Init; every member that reads it assumes Init has already run.
    /// </summary>
    private static ArcadeConfig _cfg = null!;
    private static string _version = "";
    /// <summary>
    /// Scratch list reused by SendOutbox: it is filled from the client, sent packet by packet, then
    /// cleared, so it is empty between calls.
    /// </summary>
    private static readonly List<byte[]> Outbox = new();

    private static ArcadeClient? _client;
    private static HostController? _host;
    private static ArcadeOverlay? _overlay;
    private static IArcadeInput? _input;
    /// <summary>
    /// The round object whose events currently carry our handlers; Tick resubscribes whenever the
    /// game's StartOfRound instance differs from this.
    /// </summary>
    private static StartOfRound? _subscribedRound;
    /// <summary>
    /// Created once in Init and kept, so RemoveListener receives the same delegate instances that
    /// AddListener was given.
    /// </summary>
    private static UnityAction<PlayerControllerB, int>? _dieHandler;
    private static UnityAction? _newRoundHandler;

    /// <summary>
    /// Dead state seen on the previous frame, used to detect death and revive edges; the die event
    /// may set it first so OnDeath runs once per death.
    /// </summary>
    private static bool _wasDead;
    /// <summary>
    /// Raised on death; while it stays set and the player is dead, Tick keeps asking to join until
    /// the client is in the lobby.
    /// </summary>
    private static bool _wantLobby;
    private static bool _overlayOpen;     // overlay panel currently shown
    private static bool _gameOverCamera;
    /// <summary>
    /// Limits the bingo card request to once per death.
    /// </summary>
    private static bool _cardRequested;
    private static bool _vrJustOpened;
    /// <summary>
    /// One-shot notices and the single hello retry; cleared only by TearDown, so each fires at most
    /// once per session.
    /// </summary>
    private static bool _rejectShown, _silentShown, _hintShown, _helloRetried;

    private static float _diedAt = -1;                                   // when the death was observed (dead-only card gate)
    /// <summary>
    /// Realtime second at which the overlay opens automatically; -1 means nothing is pending.
    /// </summary>
    private static float _autoOpenAt = -1;
    /// <summary>
    /// Zero means no previous frame, which makes the next delta zero.
    /// </summary>
    private static long _lastLocalMs;
    /// <summary>
    /// Last SessionEnds count already handled; a differing client value signals a new end.
    /// </summary>
    private static int _seenSessionEnds;

    /// <summary>True while the overlay owns the cursor and player movement (mirrored by the patches).</summary>
    internal static bool MinigameActive;
    /// <summary>The career strip owns the top band of the screen: spectating sticks still cycle players.</summary>
    private static bool _compactOverlay;
    /// <summary>
    /// Spectating is blocked only for the full overlay; in compact mode the strip leaves player
    /// cycling to the game.
    /// </summary>
    internal static bool BlockSpectating => MinigameActive && !_compactOverlay;
    internal static ArcadeClient? Client => _client;
    internal static bool IsHostSession => _host is not null;

    internal static void Init(ArcadeConfig cfg, IArcadeInput input, string version)
    {
        _cfg = cfg;
        _input = input;
        _version = version;
        _dieHandler = OnLocalPlayerDieEvent;
        _newRoundHandler = OnNewRound;
    }

    /// <summary>Runs once per visual frame while in a lobby.</summary>
    internal static void Tick()
    {
        long localMs = NetClock.LocalMs;
        // Frame delta is capped at 250 ms so a stall is not fed to the simulation as one large
        // step; a 900 ms hitch gives 250, and the first frame gives 0.
        long dt = _lastLocalMs == 0 ? 0 : Math.Min(250, localMs - _lastLocalMs);
        _lastLocalMs = localMs;

        _input?.Poll();
        _overlay?.TickToast();
        Sfx.Volume = _cfg.SoundVolume.Value;

        PlayerControllerB? local = GameBridge.LocalPlayer;
        StartOfRound? round = GameBridge.Round;
        if (!_cfg.Enabled.Value || !ArcadeNet.Ready || !ArcadeNet.IsConnected() || local is null || round is null)
        {
            if (_client is not null) TearDown("left the game or disabled");
            return;
        }

        if (_client is null) StartSession(local);
        if (round != _subscribedRound) Subscribe(round);

        ArcadeClient client = _client!;
        long serverMs = NetClock.ServerMs;

        // 1. network in
        _host?.Tick(serverMs);
        // At most 256 messages are processed per frame; any surplus stays queued for the next
        // Tick.
        int guard = 0;
        while (ArcadeNet.ClientInbox.Count > 0 && guard++ < 256)
            client.Receive(ArcadeNet.ClientInbox.Dequeue(), serverMs, localMs);

        // session end: host stop / game over / plugin restart
        if (client.SessionEnds != _seenSessionEnds)
        {
            _seenSessionEnds = client.SessionEnds;
            // A host stop only informs the player and keeps the lobby wish, so solo practice stays
            // reachable; any other end closes the panel and cancels auto-open.
            if (client.LastEndReason == EndReason.HostStopped)
            {
                Notice("Afterlife Arcade",
                    "The host's arcade stopped. Solo practice still works.", warning: false);
            }
            else
            {
                _wantLobby = false;
                _autoOpenAt = -1;
                SetOverlay(false);
            }

            if (_cfg.DebugLog.Value) Log.Info("Arcade session ended: " + client.LastEndReason);
        }

        // 2. local actor
        bool dead = local.isPlayerDead;
        if (dead && !_wasDead) OnDeath();
        else if (!dead && _wasDead) OnRevived();
        _wasDead = dead;

        // Retried every frame until InLobby turns true, and only once the host is known to run the
        // mod and has not rejected this client.
        if (_wantLobby && dead && client.HostHasMod && !client.InLobby && !client.Rejected)
            client.Join(_overlayOpen);

        if (_autoOpenAt > 0 && Time.realtimeSinceStartup >= _autoOpenAt)
        {
            _autoOpenAt = -1;
            // Rechecked at fire time, so a revive or a session end during the delay cancels the
            // auto-open.
            if (dead && !_overlayOpen && _wantLobby) SetOverlay(true);
        }

        // 3. input
        bool blocked = GameBridge.InputBlocked(local);
        // The toggle works only while dead and outside chat, terminal and pause menu.
        if (_input != null && _input.TogglePressed && !blocked && dead)
            SetOverlay(!_overlayOpen);

        MinigameActive = _overlayOpen && dead;
        bool active = MinigameActive && !blocked;

        // The default value leaves Allowed false, so the simulation gets no input unless the
        // branch below fills it.
        ClientInput ci = default;
        if (active && _input != null && _overlay != null)
        {
            // Each frame input goes either to the running game or to the overlay menu, never to
            // both.
            if (ArcadeOverlay.WantsGameInput(client))
            {
                ci.Held = _input.Held;
                ci.Pressed = _input.Pressed;
                ci.QtePressed = ArcadeInputFactory.QteKeyOf(_input);
                ci.QtePressLocalMs = _input.PressLocalMs;
                ci.Allowed = true;
            }
            else Execute(_overlay.HandleMenuInput(_input, client), client, localMs);
        }

        // 4. simulate + networking out
        client.Update(dt, serverMs, localMs, ci);
        // These run after client.Update so that packets queued by this frame's update and menu
        // commands leave in the same frame.
        TickSide(client, local, dead, localMs);
        SavePracticeBest(client);
        SendOutbox(client);
        NotifyOnce(client, localMs);
        ScoreboardMsg? toast = client.TakeToast();
        if (toast is not null) _overlay?.ShowToast(toast, client.LocalId);

        // 5. presentation
        if (_overlay != null)
        {
            bool menuOpen = GameBridge.MenuOpen(local);
            _overlay.RenderMiniHud(client.Side,
                dead && _cfg.MiniHud.Value && !menuOpen && !_gameOverCamera);
            _overlay.SetVisible(_overlayOpen && dead && !menuOpen);
            // Read back from the overlay each frame; BlockSpectating depends on it.
            _compactOverlay = _overlay.IsCompact;
            if (_overlay.IsVr)
            {
                VrSupport.Suppress(active && !menuOpen);
                _overlay.VrTick(local.gameplayCamera, _vrJustOpened);
                // Consumed here, so VrTick sees the just-opened flag exactly once after SetOverlay
                // opens the panel.
                _vrJustOpened = false;
            }
            if (_overlay.Visible)
                _overlay.Render(new RenderState
                {
                    Client = client,
                    ServerMs = serverMs,
                    LocalMs = localMs,
                    Input = _input!,
                    HostSilent = client.HostSilent(localMs),
                    PracticeBestMs = _cfg.PracticeBestMs.Value,
                    InputBlocked = blocked,
                });
        }
    }

    /// <summary>Round ended. Clears the overlay and returns the session to "alive" configuration.</summary>
    internal static void OnRoundEnd(EndReason reason, bool notify = true)
    {
        // Without a session there is nothing to reset.
        if (_client is null) return;

        // The dimmed game-over camera hides the mini HUD until a revive or a new round.
        if (reason == EndReason.GameOver) _gameOverCamera = true;
        else if (reason is EndReason.Revived or EndReason.NewRound) _gameOverCamera = false;

        if (_host is { } host)
        {
            // On a new round the host also advances the day and clears the side-game round after
            // ending the session.
            host.EndSession(reason, NetClock.ServerMs, notify);
            if (reason == EndReason.NewRound)
            {
                host.NewDay();
                host.ClearSideRound();
            }
        }

        // Local state is reset only when the client has something to reset: lobby membership, an
        // open panel or a match.
        if (_client.InLobby || _overlayOpen || _client.Match is not null)
            _client.ResetLocal(reason);

        _wantLobby = false;
        _autoOpenAt = -1;
        SetOverlay(false);
    }

    internal static void OnClientDisconnected(ulong clientId)
        => _host?.ClientDisconnected(clientId, NetClock.ServerMs);

    internal static void TearDown(string why)
    {
        // Cleared first so the patches release cursor and movement before the remaining shutdown
        // steps run.
        MinigameActive = false;
        ReflectionGuard.Run("Arcade.Vr.Restore", () => VrSupport.Suppress(false));
        ArcadeClient? client = _client;
        HostController? host = _host;
        // Both fields are nulled before shutdown, so Tick treats the session as gone from this
        // point on.
        _client = null;
        _host = null;
        if (client is not null && _cfg.DebugLog.Value) Log.Info("Arcade session closed: " + why);

        if (host is not null)
        {
            ReflectionGuard.Run("Arcade.TearDown.Host", () => host.EndSession(EndReason.HostStopped, NetClock.ServerMs, false));
            ReflectionGuard.Run("Arcade.TearDown.Side", () => host.Dispose());
        }
        if (client is not null && client.InLobby)
            ReflectionGuard.Run("Arcade.TearDown.Leave", () => { client.Leave(); SendOutbox(client); });

        Unsubscribe();
        if (_overlay != null)
        {
            _overlay.SetVisible(false);
            _overlay.ResetSession();
        }

        _wasDead = false;
        _wantLobby = false;
        _overlayOpen = false;
        _autoOpenAt = -1;
        MinigameActive = false;
        _gameOverCamera = false;
        _diedAt = -1;
        _cardRequested = false;
        _overlay?.RenderMiniHud(null, false);
        _seenSessionEnds = 0;
        _helloRetried = _hintShown = _silentShown = _rejectShown = false;
        // Pending network queues and the clock are cleared so a following session starts from
        // empty state.
        ArcadeNet.ClearQueues();
        NetClock.Reset();
    }

    /// <summary>Plugin Destroy: nothing of the arcade may outlive it.</summary>
    internal static void Destroy()
    {
        MinigameActive = false;
        ReflectionGuard.Run("Arcade.TearDown", () => TearDown("arcade shut down"));
        ArcadeOverlay? overlay = _overlay;
        // The overlay is unlinked before being destroyed, so nothing reaches it through the field
        // afterwards.
        _overlay = null;
        overlay?.Destroy();
    }

    // --------------------------------------------------------------------

    private static void SendOutbox(ArcadeClient client)
    {
        client.DrainOutbox(Outbox);
        for (int i = 0; i < Outbox.Count; i++) ArcadeNet.SendToServer(Outbox[i]);
        Outbox.Clear();
    }

    private static void Notice(string header, string body, bool warning)
    {
        // Falls back to the game's own tip when no overlay exists.
        if (_overlay != null) _overlay.ShowNotice(header, body, warning);
        else GameBridge.ShowTip(header, body, warning);
    }

    private static void StartSession(PlayerControllerB player)
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        // Uses Netcode's local client id; the player's actualClientId is used only when no
        // NetworkManager singleton exists.
        ulong local = nm != null ? nm.LocalClientId : player.actualClientId;

        // Cleared so messages from before this session are not fed to the new client.
        ArcadeNet.ClearQueues();
        _client = new ArcadeClient(local, _version);
        _seenSessionEnds = 0;

        if (ArcadeNet.IsHost())
        {
            _host = new HostController(_cfg.BuildHostConfig(_version), _cfg);
            Log.Info("Arcade host session started (min players " + _cfg.MinPlayers.Value + ")");
        }

        _client.Side.NameOf = GameBridge.NameOfSlot;
        _client.SendHello(NetClock.LocalMs);

        // The overlay is created once and reused across sessions, only having its session state
        // reset.
        if (_overlay == null)
            _overlay = ReflectionGuard.Run("Arcade.UI.Create", () => ArcadeOverlay.Create(_cfg));
        else
            _overlay.ResetSession();
        if (_cfg.VrPanel.Value && VrSupport.InVr)
        {
            // The input source is wrapped for VR and the overlay switched to its VR panel.
            _input = VrInput.Wrap(_input!);
            _overlay?.EnableVr();
        }

        // The player may already be dead (joining a session in progress).
        _wasDead = player.isPlayerDead;
        // Runs the death path immediately, because Tick will see no alive-to-dead edge for an
        // already dead player.
        if (_wasDead) OnDeath();
        if (_cfg.DebugLog.Value) Log.Info("Arcade client session started, local id " + local);
    }

    private static void Subscribe(StartOfRound round)
    {
        // Handlers are removed from any previous round first, so they are never attached to two
        // round objects.
        Unsubscribe();
        // Without Init the handlers are missing; _subscribedRound stays null and Tick tries again
        // each frame.
        if (_dieHandler is null) return;
        round.LocalPlayerDieEvent.AddListener(_dieHandler);
        if (_newRoundHandler is not null) round.StartNewRoundEvent.AddListener(_newRoundHandler);
        _subscribedRound = round;
    }

    private static void Unsubscribe()
    {
        StartOfRound? r = _subscribedRound;
        // Cleared before removal so a failed removal cannot leave the stale round recorded.
        _subscribedRound = null;
        if (r == null || _dieHandler is null) return;
        ReflectionGuard.Run("Arcade.Unsubscribe", () =>
        {
            r.LocalPlayerDieEvent.RemoveListener(_dieHandler);
            if (_newRoundHandler is not null) r.StartNewRoundEvent.RemoveListener(_newRoundHandler);
        });
    }

    private static void OnLocalPlayerDieEvent(PlayerControllerB who, int animation)
    {
        ReflectionGuard.Run("Arcade.OnDie", () =>
        {
            PlayerControllerB? local = GameBridge.LocalPlayer;
            // Ignores deaths of other players.
            if (local == null || who != local) return;
            // Skips deaths already handled by the Tick edge, and marks this one handled so the
            // next Tick sees no new edge.
            if (_client is null || _wasDead) return;
            _wasDead = true;
            OnDeath();
        });
    }

    private static void OnDeath()
    {
        ArcadeClient? client = _client;
        // A rejected client gets no lobby, auto-open or hint.
        if (client is null || client.Rejected) return;

        _diedAt = Time.realtimeSinceStartup;
        _cardRequested = false;
        _overlay?.PreferBingoOnNextCard();
        _wantLobby = true;
        // When the host has not confirmed the mod, hello is resent once per session on the first
        // death.
        if (!client.HostHasMod && !_helloRetried)
        {
            _helloRetried = true;
            client.SendHello(NetClock.LocalMs);
        }

        if (_cfg.AutoOpen.Value)
            _autoOpenAt = Time.realtimeSinceStartup + _cfg.AutoOpenDelay.Value;
        else if (!_hintShown && _input != null)
        {
            _hintShown = true;
            // Adds a hint when a gamepad is in use but no pad button opens the arcade.
            string pad = _input.UsingGamepad && !_input.PadToggleBound ? " (no gamepad button is bound to the arcade toggle)" : "";
            Notice("Afterlife Arcade", "Press [" + _input.ToggleLabel + "] to play minigames with the other dead players." + pad,
                false);
        }

        if (_cfg.DebugLog.Value) Log.Info("Local player died: joining the arcade lobby");
    }

    private static void OnRevived()
    {
        _wantLobby = false;
        _autoOpenAt = -1;
        _client?.StopPractice();
        _client?.Leave();
        SetOverlay(false);
        if (_cfg.DebugLog.Value) Log.Info("Local player revived: left the arcade lobby");
    }

    private static void SetOverlay(bool open)
    {
        // Unchanged state is a no-op, so Join and snapshot requests fire only on real transitions.
        if (_overlayOpen == open) return;
        _overlayOpen = open;
        if (open) _vrJustOpened = true;

        MinigameActive = open && _wasDead;
        ArcadeClient? client = _client;
        // Reports the new open state through Join, and only when already in the lobby.
        if (client is { InLobby: true }) client.Join(open);
        if (open)
        {
            // Fetch the full side-game state when the panel opens.
            if (client is { HostHasMod: true })
                client.Side.RequestSnapshot(SideWhich.Both, NetClock.LocalMs);
            return;
        }

        // Closing stops any practice run and hides the panel right away.
        client?.StopPractice();
        _overlay?.SetVisible(false);
    }

    private static void Execute(OverlayCommand cmd, ArcadeClient client, long localMs)
    {
        switch (cmd.Kind)
        {
            case OverlayCommandKind.Vote:
                client.Vote(cmd.Game);
                break;
            case OverlayCommandKind.StartPractice:
                if (client.CanPractice)
                    client.StartPractice(new AfterlifeArcade.Core.Qte.QteConfig(),
                        (ulong)DateTime.UtcNow.Ticks, localMs);
                break;
            case OverlayCommandKind.StopPractice:
                client.StopPractice();
                break;
            case OverlayCommandKind.Hide:
                SetOverlay(false);
                break;
            case OverlayCommandKind.PlaceBet:
                if (client.Side.PlaceBet(cmd.Market, cmd.Option, cmd.Stake, localMs))
                    Sfx.Play(SfxKind.Good);
                break;
        }
    }

    private static void TickSide(ArcadeClient client, PlayerControllerB player, bool dead, long localMs)
    {
        SideClient side = client.Side;
        side.LocalSlot = GameBridge.SlotOf(player);
        side.LocalDead = dead;
        side.LineForTheLiving = _cfg.LineForTheLiving.Value;
        side.Update(localMs);

        HauntFxMsg? haunt;
        while ((haunt = side.TakeHaunt()) != null)
        {
            // Copied into a local so the lambda captures this message rather than the loop
            // variable.
            HauntFxMsg h = haunt;
            ReflectionGuard.Run("Arcade.Haunt.Play", () =>
                HauntEffects.Play(h, side.LocalSlot, dead, line => Notice("Afterlife Arcade", line, false)));
        }

        // Ask for the bingo card once, a couple of seconds after death.
        if (dead && !_cardRequested && side.Available && side.BingoEnabled && side.Card is null
            && _diedAt > 0 && Time.realtimeSinceStartup - _diedAt > 2f)
        {
            _cardRequested = true;
            side.RequestSnapshot(SideWhich.Bingo, localMs);
        }

        SideToast? toast;
        int guardToasts = 0;
        // At most 8 side toasts are taken per frame; any surplus stays queued.
        while (guardToasts++ < 8 && (toast = side.TakeToast()) != null)
            if (_overlay != null) _overlay.ShowSideToast(toast);
    }

    /// <summary>The game's new-round event: clears the game-over camera and starts a new host round.</summary>
    private static void OnNewRound()
        => ReflectionGuard.Run("Arcade.NewRound", () =>
        {
            _gameOverCamera = false;
            // Only a host starts a new round; clients just clear the game-over camera.
            _host?.BeginRound();
        });

    private static void SavePracticeBest(ArcadeClient client)
    {
        PracticeSession? p = client.Practice;
        if (p is not { IsFinished: true, BestMs: > 0 }) return;
        int best = _cfg.PracticeBestMs.Value;
        // Lower is better and 0 means no record yet: a stored 820 is replaced by 790 but kept
        // against 850.
        if (best > 0 && best <= p.BestMs) return;
        _cfg.PracticeBestMs.Value = p.BestMs;
        Log.Info("New practice best: " + p.BestMs + " ms");
    }

    private static void NotifyOnce(ArcadeClient client, long localMs)
    {
        // Shown once per session: lobby full, otherwise a version mismatch that names the host's
        // protocol.
        if (client.Rejected && !_rejectShown)
        {
            _rejectShown = true;
            string msg = client.RejectReason == RejectReason.LobbyFull
                ? "The arcade lobby is full."
                : "Version mismatch: the host runs AfterlifeArcade protocol v" + client.HostProtocol +
                  ", you have v5. Everyone needs the same version.";
            Log.Warn("AfterlifeArcade: " + msg);
            Notice("Afterlife Arcade", msg, warning: true);
        }

        // Logged once per session when the host stays silent while this player wants the lobby.
        if (_wantLobby && client.HostSilent(localMs) && !_silentShown)
        {
            _silentShown = true;
            Log.Info("AfterlifeArcade: the host did not answer (host probably runs without the mod). " +
                     "Solo practice only.");
        }
    }
}
