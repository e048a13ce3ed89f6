/*
 * Collects game happenings on the host during an open round and forwards them to the side-game
 * core as deaths, revives, disconnects and one-off events. Hook forwarders call OnKill,
 * OnPlayerHit, OnMine, OnPowerOff and the sale methods as things happen. Tick, driven with server
 * time, flushes deferred deaths on every call and polls world state every 250 ms. BeginRound must
 * run first to reset all per-round state and snapshot the players present. The flags that repeat
 * events are filtered through Core.Log.Once or a debounce map keyed by Key.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Net;
using AfterlifeArcade.Session;
using GameNetcodeStuff;
using UnityEngine;

namespace AfterlifeArcade.Events
{
    // Turns game facts into side-game events. The game's own RPC invokes are watched rather than
    // reimplemented, so the base game stays the only authority on what happened.
    internal sealed class HostEventBus
    {
        /// <summary>
        /// Tick polls the world this often. Vehicles are scanned at most once per 1000 ms, which is
        /// about every fourth poll.
        /// </summary>
        private const int PollMs = 250;
        private const int VehiclePollMs = 1000;
        /// <summary>
        /// A second OnKill for the same slot within 2000 ms of an accepted one is dropped.
        /// </summary>
        private const int DeathDedupMs = 2000;
        /// <summary>
        /// A deferred death becomes due 1000 ms after it happened, and only then is Coroner asked.
        /// </summary>
        private const int CoronerDelayMs = 1000;
        /// <summary>
        /// A power-off must be at least this old at a poll before LightsOut is raised. With 250 ms
        /// polls, that commit lands 400–650 ms after the power-off.
        /// </summary>
        private const int LightsOutCommitMs = 400;
        private const int HighItemValue = 100;
        private const int BigSaleProfit = 300;
        private const int ManyItems = 10;

        private readonly SideGamesHost _host;
        private readonly bool _useCoroner;
        private readonly Dictionary<int, long> _lastDeathMs = new Dictionary<int, long>(); // main thread
        /// <summary>
        /// Only the latest attacker and time per victim slot are kept.
        /// </summary>
        private readonly Dictionary<int, (int Attacker, long Ms)> _lastHit = new Dictionary<int, (int, long)>();
        /// <summary>
        /// Capped at 32 entries, with the oldest removed first, in OnMine.
        /// </summary>
        private readonly List<(Vector3 At, long Ms)> _mines = new List<(Vector3 At, long Ms)>();
        private readonly Dictionary<long, long> _debounce = new Dictionary<long, long>();
        private readonly List<PendingDeath> _pending = new List<PendingDeath>();
        /// <summary>
        /// _dead and _present are compared with the live player list in PollPlayers to detect
        /// revives and disconnects.
        /// </summary>
        private readonly HashSet<int> _dead = new HashSet<int>();
        private readonly HashSet<int> _present = new HashSet<int>();
        private RoundCache _cache = new RoundCache();
        private bool _breakerAtStart;
        /// <summary>
        /// -1 means no power-off is waiting to be committed.
        /// </summary>
        private long _lightsOutAtMs = -1;
        private long _nextPollMs;
        private long _nextVehiclePollMs;

        internal HostEventBus(SideGamesHost host, bool useCoroner)
        {
            _host = host;
            _useCoroner = useCoroner;
        }

        internal static HostEventBus Current { get; set; } // forwarders, main thread only
        /// <summary>
        /// Keeps the resolver's guess as the fallback, and the original death time, so the death is
        /// reported as of when it happened rather than when it was flushed.
        /// </summary>
        private readonly struct PendingDeath
        {
            internal PendingDeath(int slot, PlayerControllerB victim, KillerResult guess,
                long deathMs, long dueMs)
            { Slot = slot; Victim = victim; Guess = guess; DeathMs = deathMs; DueMs = dueMs; }
            internal int Slot { get; }
            internal PlayerControllerB Victim { get; }
            internal KillerResult Guess { get; }
            internal long DeathMs { get; }
            internal long DueMs { get; }
        }

        private AfterlifeArcade.Core.Side.SideHost Core { get { return _host.Core; } }
        internal bool Active { get { return Core.RoundOpen; } }

        internal static long Now
        {
            get { return NetClock.ServerMs; }
        }

        /// <summary>
        /// Seeding _present means a player missing at a later poll is reported as disconnected.
        /// Seeding _dead means a player dead at round start who later shows alive is reported as
        /// revived.
        /// </summary>
        internal void BeginRound(RoundCache cache)
        {
            _cache = cache;
            _lastDeathMs.Clear();
            _lastHit.Clear();
            _mines.Clear();
            _debounce.Clear();
            _pending.Clear();
            _dead.Clear();
            _present.Clear();
            foreach (int slot in GameBridge.PlayerSlots())
            {
                _present.Add(slot);
                if (GameBridge.IsDeadSlot(slot)) _dead.Add(slot);
            }
            _lightsOutAtMs = -1;
            // Zero makes the first Tick after this poll at once.
            _nextPollMs = 0;
            _nextVehiclePollMs = 0;
        }

        internal void OnKill(int playerId, bool spawnBody, int cause, int animation, bool heldJetpack)
        {
            if (!Active) return;
            long now = Now;
            long last;
            // Example: accepted deaths at 5000 and again at 6500 means the second is dropped (1500
            // < 2000). The stored time only moves when a death is accepted, so a third at 7000
            // goes through.
            if (_lastDeathMs.TryGetValue(playerId, out last) && now - last < DeathDedupMs) return;
            _lastDeathMs[playerId] = now;

            PlayerControllerB p = GameBridge.PlayerAt(playerId);
            Vector3 where = p != null ? p.placeOfDeath : Vector3.zero;
            // A zero placeOfDeath is treated as unset, and the player's current position is used
            // instead.
            if (p != null && where == Vector3.zero) where = p.transform.position;

            var facts = new DeathFacts
            {
                Cause = DeathScene.CauseOf(cause),
                Animation = animation,
                Body = spawnBody,
                HeldJetpack = heldJetpack,
                CompanyLevel = Core.IsCompanyRound,
            };
            if (p != null) DeathScene.AddCandidates(facts, p, where, _cache.Turrets, _cache.SpikeTraps);
            // Any mine that exploded within the resolver's time window and distance of the death
            // marks MineNearby.
            foreach (var mine in _mines)
            {
                if (now - mine.Ms <= KillerResolver.MineWindowMs && Vector3.Distance(mine.At, where) <= KillerResolver.MineRangeM)
                    facts.MineNearby = true;
            }
            (int Attacker, long Ms) hit;
            if (_lastHit.TryGetValue(playerId, out hit) && now - hit.Ms <= KillerResolver.TeamkillWindowMs)
                facts.RecentPlayerHit = true;
            KillerResult guess = KillerResolver.Resolve(facts);

            _dead.Add(playerId); // this kill is handled once, whenever it is attributed
            // Deferral needs a non-null player object, because Coroner is queried with it.
            // Otherwise the guess is reported straight away.
            if (_useCoroner && p != null && CoronerBridge.Available)
            {
                _pending.Add(new PendingDeath(playerId, p, guess, now, now + CoronerDelayMs));
                return;
            }
            Core.OnDeath(playerId, guess.Tag, guess.Approx, now);
        }

        internal void OnPlayerHit(int victimSlot, int attackerSlot)
        {
            // Self-hits are ignored, so they never mark a recent player hit.
            if (!Active || victimSlot == attackerSlot) return;
            _lastHit[victimSlot] = (attackerSlot, Now);
        }

        internal void OnMine(Landmine mine)
        {
            if (!Active || mine == null) return;
            _mines.Add((mine.transform.position, Now));
            if (_mines.Count > 32) _mines.RemoveAt(0);
            // Every explosion's position is recorded for attribution, but the event itself is
            // keyed by instance id, so each mine raises it only once per round.
            if (Core.Log.Once(Key(GameEventKind.MineExploded, mine.GetInstanceID())))
                Core.OnEvent(GameEventKind.MineExploded, -1, Now);
        }

        internal void Once(GameEventKind kind, long id = 0, int subject = -1)
        {
            if (!Active) return;
            if (Core.Log.Once(Key(kind, id))) Core.OnEvent(kind, subject, Now);
        }

        // Events the game can repeat cheaply, deduplicated so that a repeat within debounceMs
        // is not a second line.
        internal void Debounced(GameEventKind kind, long id, int subject, int debounceMs)
        {
            if (!Active) return;
            long key = Key(kind, id);
            long now = Now;
            long last;
            // Example with debounceMs 1000: events at 0, 600 and 1200 give lines at 0 and 1200.
            // The dropped 600 does not refresh the stored time.
            if (_debounce.TryGetValue(key, out last) && now - last < debounceMs) return;
            _debounce[key] = now;
            Core.OnEvent(kind, subject, now);
        }

        internal void OnPowerOff()
        {
            // Ignored when the breaker flag was set at start. Only the first power-off time is
            // kept until Tick commits or clears it.
            if (!Active || _breakerAtStart) return;
            if (_lightsOutAtMs < 0) _lightsOutAtMs = Now;
        }

        internal void BreakerAtStart(bool inside)
        {
            _breakerAtStart = inside;
        }

        internal void Settle(int bodiesInsured, int haul)
        {
            _host.Settle(bodiesInsured, haul);
        }

        // ---- Company rounds ----

        internal void OnSellOnServer(int bestItemValue)
        {
            // Uses id 0, so this fires at most once per round, at a value of 100 or more.
            if (bestItemValue >= HighItemValue) Once(GameEventKind.ItemSoldHigh, 0);
        }

        internal void OnSale(int itemProfit, int itemsSold)
        {
            if (itemProfit >= BigSaleProfit) Once(GameEventKind.BigSale, 0);
            if (itemsSold >= ManyItems) Once(GameEventKind.ManyItemsSold, 0);
        }

        internal void Tick(long now)
        {
            if (!Active) return;
            // Flushing runs on every Tick, not only on poll ticks, so due deaths are reported
            // without waiting for the 250 ms gate.
            FlushPending(now, false);
            if (now < _nextPollMs) return;
            _nextPollMs = now + PollMs;

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;

            if (sor.allPlayersDead) Once(GameEventKind.AllDead, 0);
            // Called on every poll while the ship is leaving or everyone is dead.
            if (sor.shipIsLeaving || sor.allPlayersDead) Core.CloseBets(now);

            RoundManager rm = RoundManager.Instance;
            bool powerOff = rm != null && rm.powerOffPermanently;
            // Two routes lead to the event: power going permanently off when it was not off at
            // start, or a cached apparatus no longer docked. Both use id 0, so it is raised once.
            if (powerOff && !_cache.PowerOffAtStart) Once(GameEventKind.ApparatusPulled, 0);
            foreach (LungProp lung in _cache.DockedApparatus)
            {
                if (lung != null && !lung.isLungDocked)
                {
                    Once(GameEventKind.ApparatusPulled, 0);
                }
            }
            if (_lightsOutAtMs >= 0 && now - _lightsOutAtMs >= LightsOutCommitMs)
            {
                _lightsOutAtMs = -1;
                // When the power is permanently off by commit time, LightsOut is suppressed.
                if (!powerOff) Once(GameEventKind.LightsOut, 0);
            }

            if (now >= _nextVehiclePollMs)
            {
                _nextVehiclePollMs = now + VehiclePollMs;
                VehicleController[] vehicles =
                    UnityEngine.Object.FindObjectsByType<VehicleController>(FindObjectsSortMode.None);
                foreach (VehicleController v in vehicles)
                {
                    // Keyed by each vehicle's instance id, so every destroyed cruiser reports
                    // once.
                    if (v != null && v.carDestroyed)
                        Once(GameEventKind.CruiserDestroyed, v.GetInstanceID());
                }
            }

            if (Core.IsCompanyRound)
            {
                TimeOfDay tod = TimeOfDay.Instance;
                // Only counts when the quota was not already met at round start.
                if (tod != null && !_cache.QuotaMetAtStart && tod.quotaFulfilled >= tod.profitQuota)
                    Once(GameEventKind.QuotaMet, 0);
                if (_cache.Desk != null && _cache.Desk.attacking) Once(GameEventKind.CompanyAttack, 0);
            }

            PollPlayers(now);
        }

        // Runs the deferred attribution for whatever has come due, or all of it when forced.
        // Main thread only.
        internal void FlushPending(long now, bool force)
        {
            // RemoveAt(i--) steps back one index, so the element shifted into slot i is not
            // skipped.
            for (int i = 0; i < _pending.Count; i++)
            {
                PendingDeath p = _pending[i];
                if (!force && now < p.DueMs) continue;
                _pending.RemoveAt(i--);
                KillerTag tag = p.Guess.Tag;
                bool approx = p.Guess.Approx;
                if (p.Victim != null)
                {
                    KillerTag? cod = CoronerBridge.TryGet(p.Victim);
                    // Coroner's answer replaces the guess and is marked exact. With no answer, the
                    // resolver's guess and its approx flag stand.
                    if (cod.HasValue)
                    {
                        tag = cod.Value;
                        approx = false;
                    }
                }
                Core.OnDeath(p.Slot, tag, approx, p.DeathMs);
            }
        }

        private void PollPlayers(long now)
        {
            List<int> slots = GameBridge.PlayerSlots();
            foreach (int slot in slots)
            {
                if (GameBridge.IsDeadSlot(slot)) _dead.Add(slot);
                else if (_dead.Remove(slot)) Core.OnRevived(slot, now);
                _present.Add(slot);
            }
            List<int> gone = null;
            foreach (int slot in _present)
                if (!slots.Contains(slot)) (gone ?? (gone = new List<int>())).Add(slot);
            if (gone == null) return;
            foreach (int slot in gone)
            {
                _present.Remove(slot);
                // Dropping the slot from _dead too means a player who rejoins alive is not
                // reported as revived.
                _dead.Remove(slot);
                Core.OnDisconnected(slot, now);
            }
        }

        private static long Key(GameEventKind kind, long id)
        {
            // The kind fills bits 40–47 and the id's low 40 bits fill the rest. Example:
            // MineExploded (10) with id 5 gives 10·2^40 + 5 = 10995116277765. Masking also folds
            // negative instance ids into 40 bits.
            return ((long)(byte)kind << 40) ^ (id & 0xFFFFFFFFFF);
        }
    }
}
