/*
 * Runs the host side of the betting markets, bingo cards, haunts, ecto ledger and career records,
 * and turns world callbacks and client messages into encoded packets queued for the caller. The
 * plugin drives the round with BeginRound, OnDeath/OnEvent, CloseBets, Settle and ClearRound,
 * ticks it with Update, and passes client messages to Receive. Each path changes the book, the
 * bingo round, the ledger or the careers, then queues packets through Send, and the caller empties
 * the queue with DrainOutbox. The scratch lists _rows, _wins and _settled are shared between
 * helpers and cleared at the start of each path, so calls must not overlap. Full book broadcasts
 * go through a dirty flag that Update flushes at most once per BookFlushMs.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Core.Net;

namespace AfterlifeArcade.Core.Side
{
    /// <summary>
    /// Everything the host does for the side games, in one pure (testable) class. The plugin's
    /// hooks call in; Send actions go out via the outbox. No Unity, no LNA; clients are ulong ids,
    /// body slots are byte. Determinism: same world calls, same Rng seed, same bytes out.
    /// </summary>
    public sealed class SideHost : ISidePackets
    {
        readonly SideConfig _cfg;
        readonly ISideWorld _world;
        readonly Func<IReadOnlyCollection<ulong>> _modded;
        readonly Rng _rng;
        /// <summary>
        /// Holds encoded packets and their recipients until the caller drains them.
        /// </summary>
        readonly List<Outgoing> _outbox = new List<Outgoing>();
        /// <summary>
        /// Scratch list for the rows the log appended in one OnDeath or OnEvent call. Publish reads
        /// it, so it is cleared before each append.
        /// </summary>
        readonly List<GameEventRow> _rows = new List<GameEventRow>();
        /// <summary>
        /// Scratch list of bingo wins. SendWins credits and broadcasts them and then clears it.
        /// </summary>
        readonly List<BingoWin> _wins = new List<BingoWin>();
        /// <summary>
        /// Scratch list of settled markets. Each path clears it before asking the book to fill it,
        /// and SendSettlements reads it.
        /// </summary>
        readonly List<BetSettlement> _settled = new List<BetSettlement>();
        /// <summary>
        /// Per-client timestamps of recent bet messages, used by Allow's one-second window.
        /// BeginRound empties it.
        /// </summary>
        readonly Dictionary<ulong, Queue<long>> _betTimes = new Dictionary<ulong, Queue<long>>();
        readonly Dictionary<ulong, Queue<long>> _requestTimes = new Dictionary<ulong, Queue<long>>();
        /// <summary>
        /// long.MinValue means no book has been sent yet, so the first dirty Update flushes at once
        /// whatever BookFlushMs is.
        /// </summary>
        long _lastBookMs = long.MinValue;
        readonly Func<byte, bool> _inside;
        /// <summary>
        /// Starts at 0 and goes 1, 2 … 255, then wraps to 1, so 0 only appears before the first
        /// round.
        /// </summary>
        byte _roundId;
        /// <summary>
        /// Set by anything that changes what BuildBook would produce. Update sends the book when
        /// this is set and the flush interval has passed, and SendBook clears it.
        /// </summary>
        bool _bookDirty;

        public SideHost(SideConfig cfg, ISideWorld world, Func<IReadOnlyCollection<ulong>> moddedClients, ulong seed)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            // Validation runs before any subsystem is built from the config. The betting book is
            // given the ledger, so stakes and payouts move ecto through that same ledger.
            _cfg.Validate();
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _modded = moddedClients ?? throw new ArgumentNullException(nameof(moddedClients));
            _rng = new Rng(seed);
            _inside = s => _world.IsInside(s);
            Ledger = new EctoLedger(_cfg.Ecto);
            Book = new BettingBook(_cfg.Bets, Ledger);
            Bingo = new BingoRound(_cfg.Bingo);
            Haunts = new HauntBook(_cfg.Haunt);
            // The book stays empty until the first BeginRound.
            Book.Clear();
        }

        public SideConfig Config => _cfg;
        public EctoLedger Ledger { get; }
        public BettingBook Book { get; }
        public BingoRound Bingo { get; }
        public HauntBook Haunts { get; }
        public EventLog Log { get; } = new EventLog();
        public HaulLine Hauls { get; } = new HaulLine();
        public CareerBook Career { get; } = new CareerBook();
        public SideStats Stats { get; } = new SideStats();
        /// <summary>Scrap a slot brought in this round; fed to the career record.</summary>
        public Func<int, int> ScrapOf { get; set; }
        public byte RoundId => _roundId;
        public bool RoundOpen { get; private set; }
        public bool Settled { get; private set; }
        public bool IsCompanyRound { get; private set; }
        public int HaulTarget { get; private set; }

        /// <summary>Host-log line.</summary>
        public Action<string> Trace { get; set; }

        /// <summary>Move queued outgoing packets into <paramref name="into"/> and clear the outbox.
        /// Reuses the caller's list; the allocating overload returns a fresh one.</summary>
        public void DrainOutbox(List<Outgoing> into)
        {
            // Returns early when nothing is queued, so the caller's list is left alone.
            if (_outbox.Count == 0) return;
            into.AddRange(_outbox);
            _outbox.Clear();
        }

        public List<Outgoing> DrainOutbox()
        {
            // The returned list is a separate copy, so clearing the outbox does not empty it.
            var copy = new List<Outgoing>(_outbox);
            _outbox.Clear();
            return copy;
        }

        /// <summary>Round start: the id rolls, the haul line is set, the ledger learns everyone present,
        /// markets open and bingo begins.</summary>
        public void BeginRound(RoundStart start, long nowMs)
        {
            _roundId = _roundId == byte.MaxValue ? (byte)1 : (byte)(_roundId + 1);
            var ctx = start.Context ?? new BingoContext();
            IsCompanyRound = ctx.IsCompany;
            // Company rounds get a haul line of 0. That makes Settle skip HaulReached and makes
            // BuildBook send 0.
            HaulTarget = ctx.IsCompany ? 0 : Hauls.Line(start.ProfitQuota, start.QuotaFulfilled, start.DaysUntilDeadline);
            // Written back into the context so bingo squares that depend on the haul line can see
            // it.
            ctx.HaulTarget = HaulTarget;

            Log.Reset(_roundId);
            Ledger.BeginRound();
            foreach (var slot in _world.PlayerSlots()) Ledger.Balance(_world.KeyOf(slot));  // remember everyone
            // PickProps draws from _rng before Bingo.Begin takes its seed. Swapping these calls
            // would change both results for the same seed.
            var props = PickProps(ctx);
            Book.BeginRound(_roundId, start.Living, HaulTarget, props, nowMs, ctx.IsCompany);
            // Called after Book.BeginRound so the markets just opened get their inside flags.
            Book.SetInside(_inside);
            Bingo.Begin(_roundId, ctx, _rng.NextULong());
            RoundOpen = true;
            Settled = false;
            _betTimes.Clear();
            _requestTimes.Clear();
            Trace?.Invoke($"side: round {_roundId} begins (company={ctx.IsCompany}, living={start.Living.Count}, haul line={HaulTarget}, markets={Book.Markets.Count})");
            // Sent at once instead of through the dirty flag, so clients see the new markets right
            // away and the flush timer restarts.
            SendBook(nowMs);
        }

        /// <summary>Ship leave: nothing open, nothing settling.</summary>
        public void ClearRound()
        {
            // Settled is left as it is. The log is reset under the current round id.
            RoundOpen = false;
            Book.Clear();
            Bingo.Clear();
            Log.Reset(_roundId);
        }

        public void OnDeath(int slot, KillerTag tag, bool approx, long nowMs)
        {
            // Only slots 0 to 254 can become a byte subject, and deaths outside an open round are
            // dropped.
            if (!RoundOpen || slot < 0 || slot > 254) return;
            if (!KillerTags.IsKnown(tag)) tag = KillerTag.Unknown;
            _rows.Clear();
            Log.AppendDeath((byte)slot, tag, approx, nowMs, _rows);
            // If the log appended no row, the death has no further effect: no book change, career
            // entry or packet.
            if (_rows.Count == 0) return;
            Stats.EventsLogged += _rows.Count;
            Trace?.Invoke($"bus: seq={_rows[0].Seq} kind=Death player={slot} killer={tag} approx={approx}");
            Book.OnDeath((byte)slot, nowMs);
            Career.OnDeath(_world.KeyOf(slot), _world.NameOf(slot), tag);
            Publish(nowMs);
            // A dead modded player gets a snapshot with deal set, which also deals them a card if
            // they have none and bingo is active.
            if (_world.TryClientOf(slot, out var cid) && IsModded(cid)) SendBingoSnapshot(cid, slot, true);
        }

        public void OnEvent(GameEventKind kind, int subject, long nowMs)
        {
            // Deaths are refused here because they must come through OnDeath, which carries a
            // killer tag and updates careers.
            if (!RoundOpen || kind == GameEventKind.Death || !GameEvents.IsKnown(kind)) return;
            _rows.Clear();
            // Out-of-range subjects, including the -1 that Settle passes for whole-team events,
            // are logged as GameEvents.NoSubject.
            Log.Append(kind, subject < 0 || subject > 254 ? GameEvents.NoSubject : (byte)subject, 0, nowMs, _rows);
            if (_rows.Count == 0) return;
            Stats.EventsLogged += _rows.Count;
            Trace?.Invoke($"bus: seq={_rows[0].Seq} kind={kind}" + (subject >= 0 ? $" player={subject}" : ""));
            Publish(nowMs);
        }

        /// <summary>Bets lock. Card marking continues until settlement.</summary>
        public void CloseBets(long nowMs)
        {
            if (!RoundOpen || Book.BetsClosed) return;
            Book.CloseBets(nowMs);
            // The book is not sent here; the next Update flushes it once the flush interval
            // allows.
            _bookDirty = true;
        }

        /// <summary>A player came back to life: their own bets are refunded; during an open round the
        /// revival counts on their career.</summary>
        public void OnRevived(int slot, long nowMs)
        {
            if (slot < 0) return;
            // The career counts a revival only during an open round, but the refund below runs
            // either way.
            if (RoundOpen) Career.OnRevived(_world.KeyOf(slot), _world.NameOf(slot));
            _settled.Clear();
            Book.RefundBettor(_world.KeyOf(slot), _settled);
            SendSettlements();
            // Marks the book dirty only when the refund actually settled something.
            if (_settled.Count > 0) _bookDirty = true;
        }

        /// <summary>Player left: the book settles what hangs on them as subject.</summary>
        public void OnDisconnected(int slot, long nowMs)
        {
            if (slot < 0 || slot > 254) return;
            _settled.Clear();
            Book.SubjectGone((byte)slot, _settled);
            SendSettlements();
            // Marks the book dirty even when nothing settled.
            _bookDirty = true;
        }

        /// <summary>Round settled: markets resolve against the outcome and the haul, careers are
        /// recorded. Runs once per round.</summary>
        public void Settle(int bodiesInsured, int haul, Func<byte, SubjectOutcome> outcome, long nowMs)
        {
            if (!RoundOpen || Settled) return;
            // Outside company rounds, reaching the haul line and deaths with no bodies recovered
            // become whole-team events before the markets settle.
            if (!IsCompanyRound)
            {
                // Example: with a haul line of 300 and a haul of 320, HaulReached is logged with
                // no subject. Through Publish it marks cards and reaches the book before
                // Book.Settle runs.
                if (HaulTarget > 0 && haul >= HaulTarget) OnEvent(GameEventKind.HaulReached, -1, nowMs);
                if (bodiesInsured == 0 && Log.Deaths > 0) OnEvent(GameEventKind.NoBodiesRecovered, -1, nowMs);
            }
            _settled.Clear();
            // Markets settle after the team events above, so those events already count toward
            // them.
            Book.Settle(outcome, haul, nowMs, _settled);
            SendSettlements();
            // Company-round hauls are not recorded, so they never feed later haul lines.
            if (!IsCompanyRound) Hauls.Record(haul);
            var players = new List<PlayerKey>();
            foreach (var slot in _world.PlayerSlots())
            {
                if (slot < 0 || slot > 254) continue;
                var key = _world.KeyOf(slot);
                var card = Bingo.CardOf(key);
                // Survival comes from the outcome callback. Scrap is 0 when ScrapOf is unset.
                // Bingo lines are the set bits of the card's line mask.
                Career.OnRoundEnd(key, _world.NameOf(slot), outcome((byte)slot) == SubjectOutcome.Alive,
                    ScrapOf?.Invoke(slot) ?? 0, card == null ? 0 : LineDetector.PopCount(card.Lines),
                    Ledger.RoundEarned(key));
                players.Add(key);
            }
            Career.Save(players);   // ONE write for the whole round's careers
            Bingo.End();
            RoundOpen = false;
            Settled = true;
            Stats.Settlements++;
            Trace?.Invoke($"side: round {_roundId} settled (haul {haul} vs line {HaulTarget}, bodies {bodiesInsured}, deaths {Log.Deaths})");
            // Sent after Settled is set, so this final book carries the RoundOver flag.
            SendBook(nowMs);
            // One career page sent to all modded clients.
            var mods = Modded();
            if (mods.Length > 0) Send(mods, BuildCareer());
        }

        /// <summary>Minigame match ended with these placements: first and second place earn ecto,
        /// first counts as a game won. Fewer than two placements pay nobody.</summary>
        public void OnMatchFinished(IReadOnlyList<Placement> placements)
        {
            if (placements.Count < 2) return;
            foreach (var p in placements)
            {
                // Places other than 1 and 2 earn 0. A configured amount of 0 or less also skips
                // the player, including their career win.
                int ecto = p.Place == 1 ? _cfg.MinigameWinEcto : p.Place == 2 ? _cfg.MinigameSecondEcto : 0;
                if (ecto <= 0) continue;
                // Ids that map to no slot (negative) are skipped.
                int slot = _world.SlotOf(p.Id);
                if (slot >= 0)
                {
                    if (p.Place == 1) Career.OnGameWon(_world.KeyOf(slot), _world.NameOf(slot));
                    Ledger.Credit(_world.KeyOf(slot), ecto, EctoReason.Minigame);
                }
            }
            _bookDirty = true;
        }

        /// <summary>Tick: inside flags, market timers, book flush.
        /// nowMs is the host's elapsed clock.</summary>
        public void Update(long nowMs)
        {
            // A true result from SetInside means the flags changed, so the book is marked dirty.
            // Flags stop being pushed once bets close.
            if (RoundOpen && !Book.BetsClosed && Book.SetInside(_inside)) _bookDirty = true;
            _settled.Clear();
            // Market timers may settle markets here.
            Book.Update(nowMs, _settled);
            if (_settled.Count > 0)
            {
                SendSettlements();
                // After any timed settlement, the next-to-die market is reopened on whoever is
                // alive now.
                ReopenNextToDie(nowMs);
                _bookDirty = true;
            }
            // Example: with BookFlushMs 500 and the last send at 1000, a book made dirty at 1200
            // waits until nowMs reaches 1500.
            if (_bookDirty && (_lastBookMs == long.MinValue || nowMs - _lastBookMs >= _cfg.BookFlushMs)) SendBook(nowMs);
        }

        /// <summary>A client said hello: send it the career page, and the book if there is one.</summary>
        public void OnHello(ulong sender, long nowMs)
        {
            Send(new[] { sender }, BuildCareer());
            // The book is skipped only when there are no markets, no open round and no settled
            // round.
            if (Book.Markets.Count == 0 && !RoundOpen && !Settled) return;
            Send(new[] { sender }, BuildBook());
        }

        public void Receive(ulong sender, Message msg, long nowMs)
        {
            // Message types not listed here are ignored.
            switch (msg)
            {
                case PlaceBetMsg bet: OnPlaceBet(sender, bet, nowMs); break;
                case SideRequestMsg req: OnSideRequest(sender, req, nowMs); break;
                case HauntMsg h: OnHaunt(sender, h, nowMs); break;
            }
        }

        void OnPlaceBet(ulong sender, PlaceBetMsg bet, long nowMs)
        {
            // The rate check runs first, so refused bets also use up the sender's window.
            if (!Allow(_betTimes, sender, _cfg.MaxBetMessagesPerSecond, nowMs)) { Stats.RateLimited++; return; }
            int slot = _world.SlotOf(sender);
            // Only modded players in a valid slot who are currently dead may bet.
            if (slot < 0 || slot > 254 || !IsModded(sender) || !_world.IsDead(slot)) { Stats.BetsRefused++; return; }
            var r = Book.Place(_world.KeyOf(slot), (byte)slot, bet.MarketId, bet.Option, bet.StakeIndex, nowMs);
            if (r == PlaceResult.Ok) { Stats.BetsPlaced++; _bookDirty = true; }
            else { Stats.BetsRefused++; Trace?.Invoke($"side: bet from player {slot} refused: {r}"); }
        }

        /// <summary>Haunt purchase: relay it to every modded client, or tell the buyer why not.
        /// The haunt book checks buyer, living target, phrase and cooldown; the ledger pays the cost
        /// (subject to the request rate limit).</summary>
        void OnHaunt(ulong sender, HauntMsg h, long nowMs)
        {
            // Non-modded senders and rate-limited ones are both counted as RateLimited.
            if (!IsModded(sender) || !Allow(_requestTimes, sender, _cfg.MaxSideRequestsPerSecond, nowMs)) { Stats.RateLimited++; return; }
            int from = _world.SlotOf(sender);
            if (from < 0 || from > 254) return;
            bool targetAlive = false;
            // The target counts as alive only if its slot is among the player slots and is not
            // dead.
            foreach (var slot in _world.PlayerSlots()) if (slot == h.Target && !_world.IsDead(slot)) targetAlive = true;
            var result = Haunts.Check(from, h.Haunt, _world.IsDead(from), targetAlive, h.Phrase, nowMs);
            // Ecto is debited only after every haunt check passes, so a refused haunt costs
            // nothing.
            if (result == HauntResult.Ok && !Ledger.TryDebit(_world.KeyOf(from), _cfg.Haunt.Cost(h.Haunt)))
                result = HauntResult.TooPoor;
            var fx = new HauntFxMsg { Haunt = h.Haunt, From = (byte)from, Target = h.Target, Phrase = h.Phrase, Result = result };
            if (result != HauntResult.Ok)
            {
                // The remaining cooldown is rounded up to whole seconds and capped at 65535. For
                // example, 1500 ms gives (1500+999)/1000 = 2, and 0 ms gives 0.
                fx.CooldownS = (ushort)Math.Min(ushort.MaxValue, (Haunts.CooldownLeft(from, h.Haunt, nowMs) + 999L) / 1000L);
                Send(new[] { sender }, fx);
                return;
            }
            // The cooldown starts only after a successful purchase.
            Haunts.Used(from, h.Haunt, nowMs);
            Stats.Haunts++;
            Trace?.Invoke($"side: player {from} haunts {h.Target} ({h.Haunt})");
            var mods = Modded();
            // Effects go to every modded client, the buyer included.
            if (mods.Length > 0) Send(mods, fx);
            _bookDirty = true;
        }

        /// <summary>Career page: one row per player on the ship, up to 32.</summary>
        public CareerMsg BuildCareer()
        {
            var msg = new CareerMsg();
            foreach (var slot in _world.PlayerSlots())
            {
                // The row cap is checked before the slot filter, so at most MaxRows rows are
                // built.
                if (msg.Lines.Count >= CareerMsg.MaxRows) break;
                if (slot < 0 || slot > 254) continue;
                var rec = Career.Get(_world.KeyOf(slot), _world.NameOf(slot));
                var tk = rec.TopKiller(out int tkCount);
                msg.Lines.Add(new CareerLine
                {
                    Slot = (byte)slot, Name = rec.Name,
                    Rounds = U16(rec.Rounds), Survived = U16(rec.Survived), Deaths = U16(rec.Deaths), Revived = U16(rec.Revived),
                    Scrap = rec.Scrap, GamesWon = U16(rec.GamesWon), BingoLines = U16(rec.BingoLines),
                    EctoEarned = rec.EctoEarned, TopKiller = tk, TopKillerCount = U16(tkCount),
                });
            }
            return msg;
        }

        /// <summary>
        /// Clamps to 0..65535; for example, -3 becomes 0 and 70000 becomes 65535.
        /// </summary>
        static ushort U16(int v) => (ushort)Math.Max(0, Math.Min(ushort.MaxValue, v));

        void OnSideRequest(ulong sender, SideRequestMsg req, long nowMs)
        {
            if (!IsModded(sender) || !Allow(_requestTimes, sender, _cfg.MaxSideRequestsPerSecond, nowMs)) { Stats.RateLimited++; return; }
            Stats.Requests++;
            int slot = _world.SlotOf(sender);
            // Which is a flag set. Asking for both bets and bingo queues a book and a snapshot.
            if ((req.Which & SideWhich.Bets) != 0) Send(new[] { sender }, BuildBook());
            // The snapshot deals a new card only when the requester is dead.
            if ((req.Which & SideWhich.Bingo) != 0 && slot >= 0 && slot <= 254)
                SendBingoSnapshot(sender, slot, _world.IsDead(slot));
        }

        // --- bus publish (events always logged, even without modded clients; the log tail rides
        // back with every bingo snapshot, so a client that joins later still plays catch-up) ---
        void Publish(long nowMs)
        {
            _wins.Clear();
            _settled.Clear();
            // Cards first (BINGO on this row), then the odds reflect any stat change this row caused.
            foreach (var row in _rows)
            {
                Bingo.OnEvent(row, _wins);
                Book.OnEvent(row.Kind, nowMs, _settled);
            }
            var holders = Holders();
            // Live rows go only to modded clients holding a card. Other clients catch up through
            // the tail in their snapshot.
            if (holders.Length > 0) foreach (var row in _rows) Send(holders, new GameEventMsg { Row = row });
            SendWins();
            SendSettlements();
            // Even rows that settle nothing mark the book dirty, since they can change odds or
            // bingo progress.
            if (_settled.Count > 0 || _rows.Count > 0) _bookDirty = true;
        }

        // --- bingo ---
        void SendBingoSnapshot(ulong cid, int slot, bool deal)
        {
            // Does nothing once bingo is inactive and no cards remain.
            if (!Bingo.Active && Bingo.Cards.Count == 0) return;
            var key = _world.KeyOf(slot);
            var card = Bingo.CardOf(key);
            // Dealing can produce immediate wins from rows already logged. Those wins are credited
            // and broadcast before the card itself is sent.
            if (card == null && deal && Bingo.Active) { _wins.Clear(); card = Bingo.Deal(key, (byte)slot, Log, _wins); if (card != null) { Stats.CardsDealt++; Trace?.Invoke($"side: card {card.Card.Size}x{card.Card.Size} dealt to player {slot}"); } SendWins(); _bookDirty = true; }
            if (card == null) return;
            var targets = new[] { cid };
            Send(targets, new BingoCardMsg
            {
                RoundId = _roundId, Size = (byte)card.Card.Size, Squares = card.Card.Squares,
                Marks = card.Card.Marks, SnapshotSeq = Log.LastSeq,
            });
            // The card goes first, then the last FeedRows log rows, then every win so far this
            // round.
            foreach (var row in Log.Tail(_cfg.FeedRows)) Send(targets, new GameEventMsg { Row = row });
            foreach (var win in Bingo.History) Send(targets, WinMsg(win));
        }

        void SendWins()
        {
            if (_wins.Count == 0) return;
            var mods = Modded();
            foreach (var win in _wins)
            {
                // Wins are credited here and the list is cleared afterwards, so each win pays only
                // once.
                if (win.Ecto > 0) Ledger.Credit(win.Card.Key, win.Ecto, EctoReason.Bingo);
                Trace?.Invoke($"side: bingo player {win.Card.Slot} lines={LineDetector.PopCount(win.Card.Lines)} rank={win.Card.Rank} +{win.Ecto}");
                if (mods.Length > 0) Send(mods, WinMsg(win));
            }
            _wins.Clear();
            _bookDirty = true;
        }

        BingoWinMsg WinMsg(BingoWin w) => new BingoWinMsg
        {
            RoundId = _roundId, Winner = w.Card.Slot, LineMask = w.Card.Lines,
            Rank = (byte)Math.Max(1, Math.Min(255, w.Card.Rank)),
            Ecto = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, w.Ecto)),
        };

        void SendSettlements()
        {
            if (_settled.Count == 0) return;
            var mods = Modded();
            foreach (var s in _settled)
            {
                // Counted for every settlement, even those that send no packet.
                Stats.Settlements++;
                // A settlement with no payouts, or with no modded client to tell, sends nothing.
                if (s.Payouts.Count == 0 || mods.Length == 0) continue;
                var m = s.Market;
                var msg = new BetSettledMsg
                {
                    RoundId = _roundId, MarketId = m.Id, MarketKind = m.Kind, Subject = m.Subject,
                    Result = s.Result, WinMask = s.WinMask, OptionValues = OptionValues(m),
                };
                foreach (var p in s.Payouts)
                {
                    // Entries beyond MaxEntries are dropped from the packet but were still settled
                    // in the book.
                    if (msg.Entries.Count >= BetSettledMsg.MaxEntries) break;
                    msg.Entries.Add(new SettledEntry { Slot = p.Slot, Option = p.Option, Stake = Clamp16(p.Stake), Amount = Clamp16(p.Amount), Refund = p.Refund });
                }
                Send(mods, msg);
            }
        }

        static byte[] OptionValues(BetMarket m)
        {
            // Truncated to MaxOptions, the same bound BuildBook uses for options.
            int n = Math.Min(m.Options.Count, BetsConfig.MaxOptions);
            var v = new byte[n];
            for (int i = 0; i < n; i++) v[i] = m.Options[i].Value;
            return v;
        }

        /// <summary>Open the next-to-die market on the living players; a fresh one picks up the
        /// inside flags.</summary>
        void ReopenNextToDie(long nowMs)
        {
            var living = new List<byte>();
            foreach (var slot in _world.PlayerSlots()) if (slot >= 0 && slot <= 254 && !_world.IsDead(slot)) living.Add((byte)slot);
            // Inside flags are pushed only when a market actually opened.
            if (Book.OpenNextToDie(living, nowMs) != null) Book.SetInside(_inside);
        }

        void SendBook(long nowMs)
        {
            // The flag is cleared and the time stamped even with no modded clients, so the flush
            // timer keeps moving.
            _bookDirty = false;
            _lastBookMs = nowMs;
            var mods = Modded();
            if (mods.Length > 0) Send(mods, BuildBook());
        }

        /// <summary>Every market not yet final with its pools and bets, every player's balance and
        /// bingo progress, and the book's flags.</summary>
        public BetBookMsg BuildBook()
        {
            BookFlags flags = BookFlags.None;
            if (_cfg.Bets.Enabled) flags |= BookFlags.BetsEnabled;
            if (_cfg.Bingo.Enabled) flags |= BookFlags.BingoEnabled;
            if (Book.BetsClosed) flags |= BookFlags.BetsClosed;
            if (Settled) flags |= BookFlags.RoundOver;
            if (Book.CompanyDay) flags |= BookFlags.CompanyDay;
            if (_cfg.Haunt.Enabled) flags |= BookFlags.HauntEnabled;
            var msg = new BetBookMsg
            {
                Revision = Book.Revision, RoundId = _roundId, Flags = flags, HaulLine = Clamp16(HaulTarget),
                Stakes = Array.ConvertAll(_cfg.Bets.Stakes, s => Clamp16(s)),
                HauntCosts = new[] { Clamp16(_cfg.Haunt.WhisperCost), Clamp16(_cfg.Haunt.KnockCost), Clamp16(_cfg.Haunt.FlickerCost) },
            };
            foreach (var m in Book.Markets)
            {
                // Final markets are left out. The market cap is counted only over markets that are
                // sent.
                if (m.IsFinal) continue;
                if (msg.Markets.Count >= BetBookMsg.MaxMarkets) break;
                var bm = new BookMarket { Id = m.Id, Kind = m.Kind, Status = m.Status, Subject = m.Subject };
                for (int i = 0; i < m.Options.Count && i < BetsConfig.MaxOptions; i++)
                {
                    var o = m.Options[i];
                    // Bit i of each mask stands for option i.
                    if (o.Void) bm.VoidMask |= 1u << i;
                    if (o.Locked) bm.LockedMask |= 1u << i;
                    bm.Options.Add(new BookOption { Value = o.Value, Pool = Clamp16(o.Pool) });
                }
                foreach (var o in m.Bets)
                {
                    if (bm.Bets.Count >= BetBookMsg.MaxBets) break;
                    bm.Bets.Add(new BookBet { Slot = o.BettorSlot, Option = o.Option, StakeIndex = o.StakeIndex });
                }
                msg.Markets.Add(bm);
            }
            foreach (var slot in _world.PlayerSlots())
            {
                if (msg.Rows.Count >= BetBookMsg.MaxRows) break;
                if (slot < 0 || slot > 254) continue;
                var key = _world.KeyOf(slot);
                var card = Bingo.CardOf(key);
                msg.Rows.Add(new BookRow
                {
                    Slot = (byte)slot, Balance = Ledger.Balance(key),
                    RoundEarned = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Ledger.RoundEarned(key))),
                    BingoBest = (byte)(card?.Card.BestLine ?? 0),
                    BingoLines = (byte)(card == null ? 0 : LineDetector.PopCount(card.Lines)),
                });
            }
            return msg;
        }

        List<GameEventKind> PickProps(BingoContext ctx)
        {
            var props = new List<GameEventKind>();
            // Returns an empty list when bets are disabled, when no prop markets are configured,
            // or on a company round.
            if (!_cfg.Bets.Enabled || _cfg.Bets.PropMarkets <= 0 || ctx.IsCompany) return props;
            var pool = new List<GameEventKind>();
            foreach (var sq in BingoCatalog.All)
            {
                if (sq.Category != SquareCategory.Map) continue;
                bool allowed;
                // A square whose predicate throws is treated as not allowed.
                try { allowed = sq.Allowed(ctx); } catch (Exception) { allowed = false; }
                if (allowed) pool.Add(sq.Kind);
            }
            // Shuffled with the host Rng, then the first PropMarkets kinds are taken; for example,
            // a pool of 7 with PropMarkets 3 yields the first 3.
            _rng.Shuffle(pool);
            for (int i = 0; i < pool.Count && props.Count < _cfg.Bets.PropMarkets; i++) props.Add(pool[i]);
            return props;
        }

        ulong[] Holders()
        {
            var ids = new List<ulong>();
            foreach (var c in Bingo.Cards)
                if (_world.TryClientOf(c.Slot, out var cid) && IsModded(cid) && !ids.Contains(cid)) ids.Add(cid);
            // Sorted so recipient order does not depend on card order.
            ids.Sort();
            return ids.ToArray();
        }

        ulong[] Modded()
        {
            // The delegate's collection is copied before sorting, so the source is not changed.
            var ids = new List<ulong>(_modded());
            ids.Sort();
            return ids.ToArray();
        }

        bool IsModded(ulong cid)
        {
            // A linear scan of the delegate's collection on each call.
            foreach (var c in _modded()) if (c == cid) return true;
            return false;
        }

        static bool Allow(Dictionary<ulong, Queue<long>> times, ulong sender, int perSecond, long nowMs)
        {
            if (!times.TryGetValue(sender, out var q)) times[sender] = q = new Queue<long>();
            while (q.Count > 0 && nowMs - q.Peek() >= 1000L) q.Dequeue();
            if (q.Count >= perSecond) return false;
            q.Enqueue(nowMs);
            return true;
        }

        /// <summary>
        /// Same clamp as U16, used for pools, stakes and costs.
        /// </summary>
        static ushort Clamp16(int v) => (ushort)Math.Max(0, Math.Min(ushort.MaxValue, v));

        /// <summary>Queue one encoded packet for the given clients. The single choke between the side
        /// classes and the wire.</summary>
        void Send(ulong[] targets, Message msg)
        {
            // An empty recipient list queues nothing.
            if (targets.Length == 0) return;
            // The message is encoded now, so later changes to the message object do not alter the
            // queued bytes.
            _outbox.Add(new Outgoing(targets, Protocol.Encode(msg), msg.Kind));
        }
    }
}
