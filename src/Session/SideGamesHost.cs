/*
 * Connects the side-games core to the running game. The constructor builds a SideHost over a
 * GameWorld adapter and wires up career storage and the per-slot scrap lookup. It also publishes a
 * new HostEventBus as HostEventBus.Current, which the game patches read on each call. BeginRound
 * scans the scene into a BingoContext and a RoundCache, then hands the cache to the bus and the
 * start data to the core. Tick runs the bus before the core, Settle flushes the bus's pending
 * events before the core settles, and Dispose unpublishes the bus.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Side;
using AfterlifeArcade.Events;
using AfterlifeArcade.Net;
using Lc.Common;
using UnityEngine;

namespace AfterlifeArcade.Session
{
    /// <summary>
    /// The Unity boundary of the side games: world knowledge in, pure core steering.
    /// </summary>
    internal sealed class SideGamesHost
    {
        private readonly ArcadeConfig _cfg;

        internal SideGamesHost(ArcadeConfig cfg, SideConfig sideCfg, Func<IReadOnlyCollection<ulong>> modded)
        {
            _cfg = cfg;
            Core = new SideHost(sideCfg, new GameWorld(), modded, (ulong)DateTime.UtcNow.Ticks);
            // Core tracing goes to the info log only when debug logging is on.
            if (cfg.DebugLog.Value) Core.Trace = Log.Info;
            CareerStore.Attach(Core.Career);
            Core.ScrapOf = ScrapBroughtThisRound;
            Bus = new HostEventBus(this, cfg.UseCoroner.Value);
            // From here on the patches find this bus; Dispose clears it again.
            HostEventBus.Current = Bus;
            Log.Info("Arcade side games on (bets " + (sideCfg.Bets.Enabled ? "on" : "off")
                     + ", bingo " + (sideCfg.Bingo.Enabled ? "on" : "off") + ")");
        }

        /// <summary>This round's scrap haul for a slot: what the results screen would show.</summary>
        private static int ScrapBroughtThisRound(int slot)
        {
            var stats = StartOfRound.Instance?.gameStats?.allPlayerStats;
            // Missing stats, or a slot outside the array, gives 0.
            return stats != null && slot >= 0 && slot < stats.Length ? stats[slot].profitable : 0;
        }

        internal SideHost Core { get; }
        internal HostEventBus Bus { get; }
        internal bool RoundOpen => Core.RoundOpen;

        // -- round lifecycle (called by the host controller) ----------------------

        internal void BeginRound()
        {
            var round = StartOfRound.Instance;
            // Without a current level nothing is scanned, and neither the bus nor the core starts
            // a round.
            if (round == null || round.currentLevel == null) return;
            var level = round.currentLevel;
            // A level that spawns no enemies or scrap counts as the company.
            var ctx = new BingoContext { IsCompany = !level.spawnEnemiesAndScrap, Weather = DeathScene.WeatherOf(level.currentWeather) };
            var cache = new RoundCache();
            // Turret and spike trap positions are cached, while for the apparatus only docked ones
            // are kept.
            foreach (var turret in UnityEngine.Object.FindObjectsByType<Turret>(FindObjectsSortMode.None))
                if (turret != null) cache.Turrets.Add(turret.transform.position);
            foreach (var trap in UnityEngine.Object.FindObjectsByType<SpikeRoofTrap>(FindObjectsSortMode.None))
                if (trap != null) cache.SpikeTraps.Add(trap.transform.position);
            foreach (var lung in UnityEngine.Object.FindObjectsByType<LungProp>(FindObjectsSortMode.None))
                if (lung != null && lung.isLungDocked) cache.DockedApparatus.Add(lung);
            // Mines are only counted here; no positions are cached for them.
            ctx.HasMines = UnityEngine.Object.FindObjectsByType<Landmine>(FindObjectsSortMode.None).Length > 0;
            ctx.HasTurrets = cache.Turrets.Count > 0;
            ctx.HasSpikeTraps = cache.SpikeTraps.Count > 0;
            ctx.HasDockedApparatus = cache.DockedApparatus.Count > 0;
            foreach (var vehicle in UnityEngine.Object.FindObjectsByType<VehicleController>(FindObjectsSortMode.None))
                if (vehicle != null && !vehicle.carDestroyed) ctx.HasCruiser = true;
            foreach (var tele in UnityEngine.Object.FindObjectsByType<ShipTeleporter>(FindObjectsSortMode.None))
            {
                if (tele == null) continue;
                // Both teleporter flags can be true when both kinds are present.
                if (tele.isInverseTeleporter) ctx.HasInverseTeleporter = true;
                else ctx.HasTeleporter = true;
            }
            // Only non-company levels list possible enemies; the company caches its deposit desk
            // instead.
            if (!ctx.IsCompany) DeathScene.AddPossibleEnemies(level, ctx.Enemies);
            else cache.Desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            var rm = RoundManager.Instance;
            // Power and quota state are taken once, as they stand at round start.
            cache.PowerOffAtStart = rm != null && rm.powerOffPermanently;
            var tod = TimeOfDay.Instance;
            cache.QuotaMetAtStart = tod != null && tod.quotaFulfilled >= tod.profitQuota;
            var slots = GameBridge.PlayerSlots();
            var living = new List<byte>();
            foreach (var slot in slots)
                if (slot >= 0 && slot <= 254 && !GameBridge.IsDeadSlot(slot)) living.Add((byte)slot);
            // Players counts every slot, dead or not, so it can exceed LivingAtStart.
            ctx.Players = slots.Count;
            ctx.LivingAtStart = living.Count;
            // The bus receives the cache before the core opens the round.
            Bus.BeginRound(cache);
            // Without a TimeOfDay, both quota figures are 0 and the days until the deadline is 1.
            Core.BeginRound(new RoundStart
            {
                Context = ctx, Living = living,
                ProfitQuota = tod != null ? tod.profitQuota : 0,
                QuotaFulfilled = tod != null ? tod.quotaFulfilled : 0,
                DaysUntilDeadline = tod != null ? tod.daysUntilDeadline : 1,
            }, NetClock.ServerMs);
            if (_cfg.DebugLog.Value)
                Log.Info("side: context moon=" + level.PlanetName + " weather=" + ctx.Weather
                         + " mines=" + ctx.HasMines + " turrets=" + ctx.HasTurrets
                         + " cruiser=" + ctx.HasCruiser + " teleporter=" + ctx.HasTeleporter + "/" + ctx.HasInverseTeleporter
                         + " apparatus=" + ctx.HasDockedApparatus
                         + " enemies=" + ctx.Enemies.Count + " players=" + ctx.Players);
        }

        internal void ClearRound() => Core.ClearRound();

        /// <summary>Round scored. Pending events are flushed before settling.</summary>
        internal void Settle(int bodiesInsured, int haul)
        {
            if (!Core.RoundOpen) return; // nothing to settle without an open round
            long now = NetClock.ServerMs;
            // force: true flushes every pending bus event now, so they reach the core before it
            // settles.
            Bus.FlushPending(now, force: true);
            Core.Settle(bodiesInsured, haul, Outcome, now);
        }

        internal void Tick(long nowMs)
        {
            Bus.Tick(nowMs);
            Core.Update(nowMs);
        }

        internal void Dispose()
        {
            // Clears the shared bus only if it is still this one, so a newer host's bus stays
            // published.
            if (HostEventBus.Current == Bus) HostEventBus.Current = null;
        }

        /// <summary>A participant's subject fate this round, for settlement scans.</summary>
        private static SubjectOutcome Outcome(byte slot)
        {
            var round = StartOfRound.Instance;
            // A missing round, a missing player array or a slot past its end counts as Gone.
            if (round == null || round.allPlayerScripts == null || slot >= round.allPlayerScripts.Length)
                return SubjectOutcome.Gone;
            var p = round.allPlayerScripts[slot];
            // Disconnected players, and players neither controlled nor dead, are Gone; a dead
            // player who disconnected is therefore Gone, not Dead.
            if (p == null || p.disconnectedMidGame || (!p.isPlayerControlled && !p.isPlayerDead))
                return SubjectOutcome.Gone;
            return p.isPlayerDead ? SubjectOutcome.Dead : SubjectOutcome.Alive;
        }

        /// <summary>Slot <-> client identity over the game's own state.</summary>
        private sealed class GameWorld : ISideWorld
        {
            /// <summary>
            /// Each member forwards to the GameBridge call of the same meaning.
            /// </summary>
            public int SlotOf(ulong clientId) => GameBridge.SlotOf(clientId);
            public bool TryClientOf(int slot, out ulong clientId) => GameBridge.TryClientOf(slot, out clientId);
            public PlayerKey KeyOf(int slot) => GameBridge.KeyOf(slot);
            public bool IsDead(int slot) => GameBridge.IsDeadSlot(slot);
            public IReadOnlyList<int> PlayerSlots() => GameBridge.PlayerSlots();
            public bool IsInside(int slot) => GameBridge.IsInsideSlot(slot);
            public string NameOf(int slot) => GameBridge.NameOfSlot(slot);
        }
    }
}
