using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Events;

namespace AfterlifeArcade.Core.Bets
{
    public sealed class BetMarket
    {
        /// <summary>
        /// These values double as option indexes: every yes/no market adds No first and then Yes,
        /// so a win mask of 1u &lt;&lt; Yes selects the second option. Keep that order when adding
        /// options.
        /// </summary>
        public const byte No = 0, Yes = 1;
        internal BetMarket(byte id, MarketKind kind, byte subject, long openedAtMs)
        {
            Id = id; Kind = kind; Subject = subject; OpenedAtMs = openedAtMs;
        }

        public byte Id { get; }
        public MarketKind Kind { get; }
        /// <summary>Player slot / event kind / 255 for round-level markets.</summary>
        public byte Subject { get; }
        public long OpenedAtMs { get; }
        /// <summary>For HaulRange and Haul: the frozen line the option boundaries were
        /// built from. 0 for other kinds.</summary>
        public int Line { get; internal set; }

        public MarketStatus Status { get; internal set; } = MarketStatus.Open;
        public List<BetOption> Options { get; } = new List<BetOption>();
        public List<Bet> Bets { get; } = new List<Bet>();
        /// <summary>When the deciding moment came; -1 until then. For NextToDie it starts the
        /// together window, after which the market settles from <see cref="DeadMask"/>.</summary>
        public long DecidedAtMs { get; internal set; } = -1;
        /// <summary>
        /// One bit per option index. MaxOptions is 32, so every index fits in this uint.
        /// </summary>
        internal uint DeadMask { get; set; }

        /// <summary>True for the yes/no kinds: every kind but NextToDie and HaulRange.</summary>
        public bool IsYesNo => Kind != MarketKind.NextToDie && Kind != MarketKind.HaulRange;
        public bool IsFinal => Status == MarketStatus.Settled || Status == MarketStatus.Refunded;
        public bool AcceptsBets => Status == MarketStatus.Open;
        /// <summary>
        /// Only correct after RecomputePools has run for the latest change to Bets.
        /// </summary>
        public int TotalPool { get { int t = 0; foreach (var o in Options) t += o.Pool; return t; } }
        public int IndexOfValue(byte value)
        {
            for (int i = 0; i < Options.Count; i++) if (Options[i].Value == value) return i;
            return -1;
        }
        public Bet BetOf(PlayerKey key)
        {
            foreach (var b in Bets) if (b.Key == key) return b;
            return null;
        }

        /// <summary>
        /// Pools are rebuilt from Bets after every add or remove, so they can never drift from the
        /// bets. Bet.Option is an index into Options.
        /// </summary>
        internal void RecomputePools()
        {
            foreach (var o in Options) o.Pool = 0;
            foreach (var b in Bets) Options[b.Option].Pool += b.Stake;
        }
    }

    public readonly struct BetPayout
    {
        public BetPayout(PlayerKey key, byte slot, int amount, bool refund, int stake, byte option)
        { Key = key; Slot = slot; Amount = amount; Refund = refund; Stake = stake; Option = option; }
        public PlayerKey Key { get; }
        public byte Slot { get; }
        /// <summary>Ecto returned. Stake + profit, or Stake when refunded.</summary>
        public int Amount { get; }
        public bool Refund { get; }
        public int Stake { get; }
        public byte Option { get; }
    }

    public sealed class BetSettlement
    {
        public BetSettlement(BetMarket market, SettleResult result, uint winMask)
        { Market = market; Result = result; WinMask = winMask; }
        public BetMarket Market { get; }
        public SettleResult Result { get; }
        /// <summary>A bit per winning option index. 0 when refunded.</summary>
        public uint WinMask { get; }
        public List<BetPayout> Payouts { get; } = new List<BetPayout>();
    }

    public sealed class BetsConfig
    {
        public const int MaxStakes = 4;
        /// <summary>
        /// Kept at 32 so that every option index is one bit of a uint win mask or DeadMask.
        /// </summary>
        public const int MaxOptions = 32;
        public const int MaxBetsPerMarket = 64;

        public bool Enabled { get; set; } = true;
        /// <summary>Stake amounts, Ecto. Parsed from config; 1..MaxStakes entries.</summary>
        public int[] Stakes { get; set; } = { 10, 25, 50 };
        /// <summary>A bet placed within this many ms before the market's deciding moment is
        /// late and is refunded at settlement.</summary>
        public int LateWindowMs { get; set; } = 5000;
        /// <summary>Deaths within this many ms of the first death count as together; the
        /// NextToDie market settles once it has passed.</summary>
        public int TogetherWindowMs { get; set; } = 1500;
        public int PropMarkets { get; set; } = 1;

        public void Validate()
        {
            // An empty list falls back to the defaults; an over-cap or <=0 stake is a
            // typo, not a config worth preserving.
            var keep = new List<int>();
            // Drops values outside 1..1000 and duplicates, and keeps at most MaxStakes of them.
            // Bets store a stake index, so the order set here is what Place indexes into.
            foreach (int s in Stakes ?? Array.Empty<int>())
                if (s >= 1 && s <= 1000 && !keep.Contains(s) && keep.Count < MaxStakes) keep.Add(s);
            keep.Sort();
            if (keep.Count == 0) keep.AddRange(new[] { 10, 25, 50 });
            Stakes = keep.ToArray();
            LateWindowMs = Math.Max(0, Math.Min(60000, LateWindowMs));
            TogetherWindowMs = Math.Max(0, Math.Min(10000, TogetherWindowMs));
            PropMarkets = Math.Max(0, Math.Min(2, PropMarkets));
        }

        /// <summary>
        /// Does not sort or cap the count; Validate does that. For example, "25, 10;10 x 2000"
        /// gives [25, 10], and Validate then makes it [10, 25].
        /// </summary>
        public static int[] ParseStakes(string text)
        {
            var keep = new List<int>();
            foreach (string s in (text ?? "").Split(new[] { ',', ';', ' ' }))
                if (int.TryParse(s.Trim(), out int v) && v >= 1 && v <= 1000 && !keep.Contains(v))
                    keep.Add(v);
            return keep.Count == 0 ? new[] { 10, 25, 50 } : keep.ToArray();
        }
    }

    /// <summary>
    /// Host-side pari-mutuel book, one per round: BeginRound opens the markets, Clear empties
    /// them. The caller owns timing: Update(nowMs) each frame, Settle(...) at the round's end.
    /// Every refund returns the exact stake through the ledger.
    /// </summary>
    public sealed class BettingBook
    {
        private readonly BetsConfig _cfg;
        private readonly EctoLedger _ledger;
        private readonly List<BetMarket> _markets = new List<BetMarket>();
        private byte _nextId = 1;

        public BettingBook(BetsConfig cfg, EctoLedger ledger)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            // Validate rewrites the passed config in place, so every holder of that object sees
            // the clamped values.
            _cfg.Validate();
            _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        }

        public BetsConfig Config => _cfg;
        public byte RoundId { get; private set; }
        public IReadOnlyList<BetMarket> Markets => _markets;
        public bool BetsClosed { get; private set; }
        public bool RoundOver { get; private set; }
        /// <summary>Bumped by every mutation so the wire can send a revision instead of
        /// comparing contents every frame.</summary>
        public ushort Revision { get; private set; }
        /// <summary>True on a company day: no markets are opened and betting stays closed.</summary>
        public bool CompanyDay { get; private set; }
        /// <summary>The Haul line given for this round; 0 means no Haul markets.</summary>
        public int HaulLine { get; private set; }

        public BetMarket Find(byte id)
        {
            foreach (var m in _markets) if (m.Id == id) return m;
            return null;
        }

        public void Clear()
        {
            _markets.Clear();
            BetsClosed = true;   // nothing to bet on until the host starts a round
            RoundOver = true;
            CompanyDay = false;
            Touch();
        }

        /// <summary>
        /// Opens the round's markets: NextToDie, one MakesItBack per living player,
        /// Haul and HaulRange when a line is given, and one Prop per given event kind.
        /// </summary>
        /// <param name="living">Every living player slot, by player id order.</param>
        /// <param name="haulLine">0 suppresses Haul and HaulRange.</param>
        /// <param name="props">Prop events; one market each.</param>
        public void BeginRound(byte roundId, IReadOnlyList<byte> living, int haulLine,
            IReadOnlyList<GameEventKind> props, long nowMs, bool company = false)
        {
            _markets.Clear();
            // Ids restart at 1 each round, so a market id only identifies a market together with
            // RoundId.
            _nextId = 1;
            RoundId = roundId;
            CompanyDay = company;
            // Company days book nothing to settle, so betting stays closed.
            BetsClosed = company;
            // RoundOver and BetsClosed must be set before OpenNextToDie runs below, because it
            // returns null while either is true.
            RoundOver = false;
            HaulLine = haulLine;
            if (_cfg.Enabled && !company)
            {
                OpenNextToDie(living, nowMs);
                // MakesItBack is only offered when NextToDie is, which means with at least two
                // living players.
                if (living.Count >= 2) foreach (byte slot in living)
                {
                    if (_markets.Count >= 250 /* keep ids comfortably inside a byte */) break;
                    var m = Add(MarketKind.MakesItBack, slot, nowMs);
                    // Both options start locked until SetInside unlocks them.
                    m.Options.Add(new BetOption(BetMarket.No) { Locked = true });
                    m.Options.Add(new BetOption(BetMarket.Yes) { Locked = true });
                }
                if (haulLine > 0)
                {
                    // frozen HERE, not at settle, so the boundaries can't move under anyone
                    var h = Add(MarketKind.Haul, 255, nowMs);
                    h.Line = haulLine;
                    h.Options.Add(new BetOption(BetMarket.No));
                    h.Options.Add(new BetOption(BetMarket.Yes));
                    // ranges of the day's take around this line, frozen on the market
                    var r = Add(MarketKind.HaulRange, 255, nowMs);
                    r.Line = haulLine;
                    // Option i has value i, so a bucket index from HaulRanges is also the option
                    // index.
                    for (int i = 0; i < HaulRanges.Count; i++) r.Options.Add(new BetOption((byte)i));
                }
                // The event kind is stored as the subject byte; OnEvent matches markets on that
                // byte.
                foreach (var kind in props) { var m = Add(MarketKind.Prop, (byte)kind, nowMs); m.Options.Add(new BetOption(BetMarket.No)); m.Options.Add(new BetOption(BetMarket.Yes)); }
            }
            Touch();
        }

        /// <summary>
        /// Opens a next-to-die market over whoever is alive now. At most one is unsettled at a
        /// time; returns null if one already is, when betting is closed, or when fewer than two
        /// are alive.
        /// </summary>
        public BetMarket OpenNextToDie(IReadOnlyList<byte> living, long nowMs)
        {
            if (!_cfg.Enabled || BetsClosed || RoundOver || living.Count < 2) return null;
            // At most one NextToDie market may be unsettled at a time.
            foreach (var m in _markets) if (m.Kind == MarketKind.NextToDie && !m.IsFinal) return null;
            var nd = Add(MarketKind.NextToDie, 255, nowMs);
            foreach (byte slot in living)
            {
                // The cap keeps option indexes within the 32 bits of DeadMask; players beyond it
                // get no option.
                if (nd.Options.Count >= BetsConfig.MaxOptions) break;
                nd.Options.Add(new BetOption(slot) { Locked = true });  // unlocked by SetInside
            }
            Touch();
            return nd;
        }

        /// <summary>Locks the options of open NextToDie and MakesItBack markets whose player is
        /// not <paramref name="inside"/>, and unlocks the others. Returns true if anything
        /// changed (so the caller knows to resend).</summary>
        public bool SetInside(Func<byte, bool> inside)
        {
            bool changed = false;
            foreach (var m in _markets)
            {
                if (m.Status != MarketStatus.Open) continue;
                foreach (var o in m.Options)
                {
                    bool shouldLock;
                    // In NextToDie each option is locked by its own player. In MakesItBack both
                    // options are locked by the subject.
                    if (m.Kind == MarketKind.NextToDie) shouldLock = !inside(o.Value);
                    else if (m.Kind == MarketKind.MakesItBack) shouldLock = !inside(m.Subject);
                    else continue;
                    if (o.Locked != shouldLock) { o.Locked = shouldLock; changed = true; }
                }
            }
            if (changed) Touch();
            return changed;
        }

        public PlaceResult Place(PlayerKey key, byte bettorSlot, byte marketId,
            byte optionIndex, byte stakeIndex, long nowMs)
        {
            if (!_cfg.Enabled) return PlaceResult.Disabled;
            var m = Find(marketId);
            if (m == null) return PlaceResult.NoMarket;
            if (!m.AcceptsBets || BetsClosed || RoundOver) return PlaceResult.NotOpen;
            if (optionIndex >= m.Options.Count || m.Options[optionIndex].Void)
                return PlaceResult.BadOption;
            // Void is checked before Locked, so a voided option reports BadOption even when it is
            // also locked.
            if (m.Options[optionIndex].Locked) return PlaceResult.Locked;
            if (stakeIndex >= _cfg.Stakes.Length) return PlaceResult.BadStake;
            // Each player may hold at most one bet per market.
            if (m.BetOf(key) != null) return PlaceResult.AlreadyBet;
            if (m.Bets.Count >= BetsConfig.MaxBetsPerMarket) return PlaceResult.MarketFull;
            // Nobody bets on their own death or on their own return.
            if (m.Kind == MarketKind.NextToDie && m.Options[optionIndex].Value == bettorSlot)
                return PlaceResult.SelfBet;
            if (m.Kind == MarketKind.MakesItBack && m.Subject == bettorSlot)
                return PlaceResult.SelfBet;

            int stake = _cfg.Stakes[stakeIndex];
            // The debit comes after every check, so a rejected bet never costs anything.
            if (!_ledger.TryDebit(key, stake)) return PlaceResult.TooPoor;

            m.Bets.Add(new Bet(key, bettorSlot, optionIndex, stake, stakeIndex, nowMs));
            m.RecomputePools();
            Touch();
            return PlaceResult.Ok;
        }

        /// <summary>A player dies at <paramref name="nowMs"/>. The first death starts the
        /// together window on an unsettled NextToDie market, and each death inside it is marked
        /// in its DeadMask; the player's MakesItBack market is closed and decided.</summary>
        public void OnDeath(byte slot, long nowMs)
        {
            bool any = false;
            foreach (var m in _markets)
            {
                if (m.IsFinal) continue;
                switch (m.Kind)
                {
                    case MarketKind.NextToDie:
                    {
                        int oi = m.IndexOfValue(slot);
                        // Only the first death moves the market to Closing. Later deaths find it
                        // already Closing.
                        if (m.Status == MarketStatus.Open || m.Status == MarketStatus.Closed)
                        {
                            // The first death starts the window; the market settles from
                            // DeadMask once it has elapsed.
                            m.Status = MarketStatus.Closing;
                            m.DecidedAtMs = nowMs;
                            // Drops any bits from before the window, so the mask holds only deaths
                            // inside it.
                            m.DeadMask = 0;
                            any = true;
                        }
                        // The first death marks itself here, since its elapsed time is 0. With a
                        // 1500 ms window and a first death at 10000, a death at 11500 is marked
                        // but one at 11501 is not. A slot with no option (oi < 0) is never marked.
                        if (m.Status == MarketStatus.Closing && oi >= 0
                            && nowMs - m.DecidedAtMs <= _cfg.TogetherWindowMs)
                        {
                            m.DeadMask |= 1u << oi;
                            any = true;
                        }
                        break;
                    }
                    case MarketKind.MakesItBack:
                        // Only the subject's first death sets the deciding time.
                        if (m.Subject == slot && m.DecidedAtMs < 0)
                        {
                            // settled by the outcome function in Settle
                            m.DecidedAtMs = nowMs;
                            if (m.Status == MarketStatus.Open) m.Status = MarketStatus.Closed;
                            any = true;
                        }
                        break;
                }
            }
            if (any) Touch();
        }

        /// <summary>A game event fired. Unsettled Prop markets on that kind settle Yes.</summary>
        public void OnEvent(GameEventKind kind, long nowMs, List<BetSettlement> settled)
        {
            foreach (var m in _markets)
            {
                if (m.Kind != MarketKind.Prop || m.IsFinal || m.Subject != (byte)kind) continue;
                m.DecidedAtMs = nowMs;
                // DecidedAtMs is set before Pay so late bets are measured against the event time.
                Pay(m, 1u << BetMarket.Yes, settled);
            }
        }

        /// <summary>Settles NextToDie markets whose TogetherWindowMs has elapsed. Call each
        /// frame after the death processing that armed them.</summary>
        public void Update(long nowMs, List<BetSettlement> settled)
        {
            foreach (var m in _markets)
            {
                if (m.Kind != MarketKind.NextToDie || m.Status != MarketStatus.Closing) continue;
                // Strictly greater, which matches the <= used in OnDeath: a death exactly at the
                // window edge still counts.
                if (nowMs - m.DecidedAtMs > _cfg.TogetherWindowMs) Pay(m, m.DeadMask, settled);
            }
        }

        /// <summary>Stops all betting. Open markets close; all but NextToDie take this moment
        /// as their deciding time unless they already have one.</summary>
        public void CloseBets(long nowMs)
        {
            // Idempotent, so a second call cannot move any deciding time.
            if (BetsClosed) return;
            BetsClosed = true;
            foreach (var m in _markets)
            {
                if (m.Status != MarketStatus.Open) continue;
                m.Status = MarketStatus.Closed;
                // NextToDie keeps -1 here; its late window is measured from the first death. For
                // the others, a bet placed within LateWindowMs before this close is refunded in
                // Pay.
                if (m.Kind != MarketKind.NextToDie && m.DecidedAtMs < 0) m.DecidedAtMs = nowMs;
            }
            Touch();
        }

        /// <summary>Refunds every unsettled bet of one bettor, exact stakes.</summary>
        public void RefundBettor(PlayerKey key, List<BetSettlement> settled)
        {
            foreach (var m in _markets)
            {
                if (m.IsFinal) continue;
                BetSettlement s = null;
                // Iterates backwards because RemoveAt shifts later entries.
                for (int i = m.Bets.Count - 1; i >= 0; i--)
                {
                    var b = m.Bets[i];
                    if (b.Key != key) continue;
                    m.Bets.RemoveAt(i);
                    _ledger.Credit(b.Key, b.Stake, EctoReason.BetRefund);
                    if (s == null) s = new BetSettlement(m, SettleResult.PartialRefund, 0);
                    s.Payouts.Add(new BetPayout(b.Key, b.BettorSlot, b.Stake, true, b.Stake, b.Option));
                }
                if (s != null) { m.RecomputePools(); settled.Add(s); Touch(); }
            }
        }

        /// <summary>A player left the round WITHOUT dying. Their MakesItBack market is refunded
        /// in full; their NextToDie option becomes Void and the bets on it are refunded.</summary>
        public void SubjectGone(byte slot, List<BetSettlement> settled)
        {
            foreach (var m in _markets)
            {
                if (m.IsFinal) continue;
                // Refunded even when a death has already decided it, as long as it is not final.
                if (m.Kind == MarketKind.MakesItBack && m.Subject == slot) { RefundAll(m, settled); continue; }
                if (m.Kind != MarketKind.NextToDie) continue;
                int oi = m.IndexOfValue(slot);
                if (oi < 0 || m.Options[oi].Void) continue;
                // The option stays in the list as Void so that other option indexes and DeadMask
                // bits do not shift. Place rejects it from now on.
                m.Options[oi].Void = true;
                BetSettlement s = null;
                for (int i = m.Bets.Count - 1; i >= 0; i--)
                {
                    var b = m.Bets[i];
                    if (b.Option != oi) continue;
                    m.Bets.RemoveAt(i);
                    _ledger.Credit(b.Key, b.Stake, EctoReason.BetRefund);
                    s ??= new BetSettlement(m, SettleResult.PartialRefund, 0);
                    s.Payouts.Add(new BetPayout(b.Key, b.BettorSlot, b.Stake, true, b.Stake, b.Option));
                }
                // Pools and Revision change even when no bet was removed, because the Void flag
                // changed.
                m.RecomputePools();
                if (s != null) settled.Add(s);
                Touch();
            }
        }

        /// <summary>Settles every unsettled market. <paramref name="outcome"/> is asked
        /// about each MakesItBack subject at this moment.</summary>
        public void Settle(Func<byte, SubjectOutcome> outcome, int haul, long nowMs,
            List<BetSettlement> settled)
        {
            // Must run first. It gives every market except NextToDie a deciding time, so Pay can
            // refund late bets.
            CloseBets(nowMs);
            foreach (var m in _markets)
            {
                if (m.IsFinal) continue;
                switch (m.Kind)
                {
                    case MarketKind.NextToDie:
                        // No death all round: everyone who bet is refunded in full.
                        if (m.Status == MarketStatus.Closing) Pay(m, m.DeadMask, settled);
                        else RefundAll(m, settled);
                        break;
                    case MarketKind.MakesItBack:
                    {
                        var o = outcome(m.Subject);
                        if (o == SubjectOutcome.Gone) // left without dying: no decision to settle on
                        { RefundAll(m, settled); break; }
                        // Any outcome other than Gone or Alive settles as No.
                        Pay(m, 1u << (o == SubjectOutcome.Alive ? BetMarket.Yes : BetMarket.No), settled);
                        break;
                    }
                    case MarketKind.Haul:
                        // A haul exactly on the line refunds everyone, so neither side loses.
                        if (haul == m.Line) RefundAll(m, settled);          // NEVER a losing Yes/No bet
                        else Pay(m, 1u << (haul > m.Line ? BetMarket.Yes : BetMarket.No), settled);
                        break;
                    case MarketKind.Prop: // never fired: No
                        Pay(m, 1u << BetMarket.No, settled);
                        break;
                    case MarketKind.HaulRange:
                        // The bucket index is used directly as the winning option index.
                        Pay(m, 1u << HaulRanges.BucketOf(haul, m.Line), settled);
                        break;
                }
            }
            RoundOver = true;
            Touch();
        }

        /// <summary>Their bets on unsettled markets.</summary>
        public List<(BetMarket, Bet)> OpenBetsOf(PlayerKey key)
        {
            var list = new List<(BetMarket, Bet)>();
            foreach (var m in _markets)
            {
                if (m.IsFinal) continue;
                var b = m.BetOf(key);
                if (b != null) list.Add((m, b));
            }
            return list;
        }

        public bool HasOpenBets(PlayerKey key)
        {
            foreach (var m in _markets) if (!m.IsFinal && m.BetOf(key) != null) return true;
            return false;
        }

        private BetMarket Add(MarketKind kind, byte subject, long nowMs)
        {
            var m = new BetMarket(_nextId, kind, subject, nowMs);
            // Wraps from 255 back to 1, so an id is never 0.
            _nextId = _nextId == 255 ? (byte)1 : (byte)(_nextId + 1);
            _markets.Add(m);
            return m;
        }

        /// <summary>
        /// Pari-mutuel payout for one market. Bets placed within LateWindowMs before the
        /// market's deciding moment are refunded first; the rest are split by
        /// <see cref="Settlement.PariMutuel"/>.
        /// </summary>
        private void Pay(BetMarket m, uint winMask, List<BetSettlement> settled)
        {
            long decided = m.DecidedAtMs;
            var s = new BetSettlement(m, SettleResult.Won, winMask);
            var live = new List<Bet>();
            foreach (var b in m.Bets)
            {
                // A bet is late if placed strictly after decided - LateWindowMs. With decided
                // 20000 and a 5000 ms window, a bet at 15000 stays and one at 15001 is refunded.
                // With no deciding time, nothing is late.
                if (decided >= 0 && b.PlacedAtMs > decided - _cfg.LateWindowMs)
                {
                    _ledger.Credit(b.Key, b.Stake, EctoReason.BetRefund);
                    s.Payouts.Add(new BetPayout(b.Key, b.BettorSlot, b.Stake, true, b.Stake, b.Option));
                }
                else live.Add(b);
            }
            var stakes = new int[live.Count];
            var winner = new bool[live.Count];
            for (int i = 0; i < live.Count; i++)
            {
                stakes[i] = live[i].Stake;
                winner[i] = (winMask & (1u << live[i].Option)) != 0;
            }
            // Late stakes are already refunded and do not take part in the pool.
            var pay = Settlement.PariMutuel(stakes, winner, out bool refunded);
            for (int i = 0; i < live.Count; i++)
            {
                var b = live[i];
                // Losers get 0 and no ledger entry, but they are still listed in the payouts.
                if (pay[i] > 0)
                    _ledger.Credit(b.Key, pay[i],
                        refunded ? EctoReason.BetRefund : EctoReason.BetPayout);
                s.Payouts.Add(new BetPayout(b.Key, b.BettorSlot, pay[i], refunded, b.Stake, b.Option));
            }
            // A market is Refunded only when live bets existed and none won. With no live bets at
            // all, for example when every bet was late, it counts as Settled.
            m.Status = refunded && live.Count > 0 ? MarketStatus.Refunded : MarketStatus.Settled;
            // Result is get-only, so the settlement is copied under the new result.
            if (refunded && live.Count > 0) s = Rewrap(s, SettleResult.Refunded);
            settled.Add(s);
            Touch();
        }

        private void RefundAll(BetMarket m, List<BetSettlement> settled)
        {
            var s = new BetSettlement(m, SettleResult.Refunded, 0);
            foreach (var b in m.Bets)
            {
                _ledger.Credit(b.Key, b.Stake, EctoReason.BetRefund);
                s.Payouts.Add(new BetPayout(b.Key, b.BettorSlot, b.Stake, true, b.Stake, b.Option));
            }
            // Bets are left in place; the Refunded status makes the market final, so nothing
            // touches them again.
            m.Status = MarketStatus.Refunded;
            settled.Add(s);
            Touch();
        }

        private static BetSettlement Rewrap(BetSettlement s, SettleResult result)
        {
            var n = new BetSettlement(s.Market, result, s.WinMask);
            n.Payouts.AddRange(s.Payouts);
            return n;
        }

        /// <summary>
        /// Wraps from 65535 to 0, so compare revisions only for inequality, never for order.
        /// </summary>
        private void Touch() { unchecked { Revision++; } }
    }
}
