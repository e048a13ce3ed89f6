using System;
using System.Collections.Generic;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Events;
using AfterlifeArcade.Net;
using Lc.Common;

namespace AfterlifeArcade.Session
{
    /// <summary>
    /// The game-side half of the host session: feeds the pure core its
    /// messages and clock, and sends its output.
    /// </summary>
    internal sealed class HostController
    {
        private readonly ArcadeHost _host;
        private readonly SideGamesHost _side;
        private Action _sideTick;
        private long _sideNowMs;
        private readonly List<Outgoing> _out = new List<Outgoing>();

        internal HostController(HostConfig cfg, ArcadeConfig acfg)
        {
            // The core gets a seed from the current UTC ticks.
            _host = new ArcadeHost(cfg, (ulong)DateTime.UtcNow.Ticks, GameBridge.NameOf);
            _host.SetEligibility(GameBridge.IsDead);
            _side = CreateSide(acfg);
            if (_side != null) _host.Side = _side.Core;
        }

        internal ArcadeHost Core => _host;
        internal SideGamesHost Side => _side;

        /// <summary>The side-games core, or null when none of the side games are enabled or
        /// the optional modules are unavailable on this setup --
        /// the arcade itself never depends on it.</summary>
        private SideGamesHost CreateSide(ArcadeConfig acfg)
        {
            var sideCfg = acfg.BuildSideConfig(!acfg.DisableIfEnhancedSpectator.Value
                                               || !SoftDeps.EnhancedSpectatorLoaded);
            // A null side core means every side call below is skipped, while the arcade keeps
            // running.
            if (!sideCfg.AnyEnabled) return null;
            // The side games need a resolvable RPC dispatch stage.
            if (!RpcStage.Available || !ReflectionGuard.IsEnabled("Arcade.SideGames"))
                return null;
            return ReflectionGuard.Run("Arcade.Side.Create",
                () => new SideGamesHost(acfg, sideCfg, () => _host.KnownClients), null);
        }

        /// <summary>Drain the network inbox and fire due timers. Called from the host loop.</summary>
        internal void Tick(long nowMs)
        {
            int n = 0;
            // At most 256 messages per tick, so a flood cannot stall one frame; the rest wait in
            // the inbox for the next tick.
            while (ArcadeNet.ServerInbox.Count > 0 && n++ < 256)
            {
                var item = ArcadeNet.ServerInbox.Dequeue();
                _host.Receive(item.Key, item.Value, nowMs);
            }
            _host.Update(nowMs);
            if (_side != null)
            {
                _sideNowMs = nowMs;
                // The delegate is cached to avoid allocating each tick; the time goes through a
                // field because the Action takes no arguments.
                ReflectionGuard.Run("Arcade.Side.Tick", _sideTick ?? (_sideTick = SideTick));
            }
            Flush();
        }

        private void SideTick() => _side?.Tick(_sideNowMs);

        /// <summary>Open the day's side-games round.</summary>
        internal void BeginRound()
        {
            if (_side == null) return;
            ReflectionGuard.Run("Arcade.Side.BeginRound", _side.BeginRound);
            Flush(); // the announcement goes out now
        }

        internal void ClearSideRound()
        {
            if (_side != null) ReflectionGuard.Run("Arcade.Side.Clear", _side.ClearRound);
        }

        internal void Dispose() => _side?.Dispose();

        internal void EndSession(EndReason reason, long nowMs, bool toast)
        {
            _host.EndSession(reason, nowMs, toast);
            Flush();
        }

        internal void ClientDisconnected(ulong id, long nowMs)
        {
            _host.ClientDisconnected(id, nowMs);
            Flush();
        }

        internal void NewDay() => _host.NewDay();

        private void Flush()
        {
            // Host output is drained before side output, so within one flush the host's messages
            // are sent first.
            _host.DrainOutbox(_out);
            _side?.Core.DrainOutbox(_out);
            for (int i = 0; i < _out.Count; i++)
                ArcadeNet.SendToClients(_out[i].Data, _out[i].Targets);
            // Cleared after sending, so a message is never sent twice by a later flush.
            _out.Clear();
        }
    }
}
