using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Net;

namespace AfterlifeArcade.Core.Side
{
    /// <summary>
    /// The client's view of one round - the ONLY view, because a remote client
    /// has no shared memory with the host's run simulator.
    ///
    /// This is plain single-mutation-authority code: the mod calls its methods
    /// from the game's main thread, so nothing here locks or pumps.
    ///
    /// Three things live here:
    ///   - placing a bet (pending until the host confirms it in a BetBookMsg);
    ///   - marking the bingo card (it marks itself off whatever the host says
    ///     happened, a seq number at a time);
    ///   - the balance shown is the host's, always - there is no local estimate.
    /// </summary>
    public sealed class SideClient
    {
        /// <summary>
        /// Feed rows kept; the oldest row drops off once a ninth arrives.
        /// </summary>
        public const int FeedSize = 8;
        public const int RequestCooldownMs = 1000;
        public const int PendingTimeoutMs = 3000;

        private readonly Action<Message> _send;
        private readonly List<GameEventRow> _feed = new List<GameEventRow>();
        // Bingo wins in arrival order.
        private readonly List<BingoWinMsg> _wins = new List<BingoWinMsg>();
        private readonly List<BetSettledMsg> _settled = new List<BetSettledMsg>();
        private readonly Queue<SideToast> _toasts = new Queue<SideToast>();
        private readonly List<PendingBet> _pending = new List<PendingBet>();
        /// <summary>
        /// MinValue means "never sent", so the first snapshot request always goes out whatever the
        /// clock reads.
        /// </summary>
        private long _lastRequestMs = long.MinValue;
        private bool _resultsShown;

        /// <summary>
        /// A null sender throws here, not at the first send.
        /// </summary>
        public SideClient(Action<Message> send) { _send = send ?? throw new ArgumentNullException("send"); }

        /// <summary>This client's player slot; -1 until known (or if not in the round).</summary>
        public int LocalSlot { get; set; } = -1;

        /// <summary>Whether a living player gets a line about the bets on them in the round results.</summary>
        public bool LineForTheLiving { get; set; } = true;

        /// <summary>Display name for a player slot.</summary>
        public Func<int, string> NameOf { get; set; } = slot => "Player " + slot;

        public bool LocalDead { get; set; }

        /// <summary>RoundId of the data on screen (0 = none).</summary>
        public byte RoundId { get; private set; }

        /// <summary>Latest host world. Null until the first one arrives.</summary>
        public BetBookMsg Book { get; private set; }

        /// <summary>This client's card, else null.</summary>
        public BingoCard Card { get; private set; }

        /// <summary>Seq the card is current through (events at or below it ignored).</summary>
        public ushort LastSeq { get; private set; }

        /// <summary>Oldest event first, the newest last.</summary>
        public IReadOnlyList<GameEventRow> Feed { get { return _feed; } }

        public IReadOnlyList<BingoWinMsg> Wins { get { return _wins; } }

        public IReadOnlyList<BetSettledMsg> SettledThisRound { get { return _settled; } }

        public IReadOnlyList<PendingBet> Pending { get { return _pending; } }

        public bool Available { get { return Book != null; } }

        public bool BetsEnabled { get { return Book != null && (Book.Flags & BookFlags.BetsEnabled) != 0; } }

        public bool BingoEnabled { get { return Book != null && (Book.Flags & BookFlags.BingoEnabled) != 0; } }

        public bool BetsClosed { get { return Book == null || (Book.Flags & (BookFlags.BetsClosed | BookFlags.RoundOver)) != 0; } }

        public bool RoundOver { get { return Book != null && (Book.Flags & BookFlags.RoundOver) != 0; } }

        public bool HauntEnabled { get { return Book != null && (Book.Flags & BookFlags.HauntEnabled) != 0; } }

        /// <summary>Ecto for one push of this kind, per the host.</summary>
        public int HauntCost(HauntKind k)
        {
            // HauntCosts is indexed Whisper 0, Knock 1, every other kind 2; with no book every
            // haunt costs 0.
            return Book == null ? 0 : Book.HauntCosts[k == HauntKind.Knock ? 1 : k == HauntKind.Whisper ? 0 : 2];
        }

        public bool CompanyDay { get { return Book != null && (Book.Flags & BookFlags.CompanyDay) != 0; } }

        /// <summary>
        /// Only options 0 to 31 fit the 32-bit mask; any other option reads as not locked.
        /// </summary>
        public static bool IsLocked(BookMarket m, int option) { return option >= 0 && option < BetsConfig.MaxOptions && (m.LockedMask & (1 << option)) != 0; }

        /// <summary>This client's latest death this round, else null.</summary>
        public GameEventRow? MyDeath { get; private set; }

        public int Requests { get; private set; }

        public int Gaps { get; private set; }

        public int Dropped { get; private set; }

        public int CardVersion { get; private set; }

        public int FeedVersion { get; private set; }

        // The balance shown is the host's number, always. There is no local math.
        public int MyBalance
        {
            // A slot with no row, including -1, shows the balance of a default BookRow.
            get { return Book == null ? 0 : (Book.RowOf(LocalSlot) ?? new BookRow()).Balance; }
        }

        /// <summary>Oldest unshown toast, or null. The HUD takes one a frame.</summary>
        public SideToast TakeToast() { return _toasts.Count == 0 ? null : _toasts.Dequeue(); }

        /// <summary>Latest career lines from the host, else null.</summary>
        public CareerMsg Career { get; private set; }

        /// <summary>Oldest unshown haunt FX, or null. The HUD takes one a frame.</summary>
        public HauntFxMsg TakeHaunt() { return _haunts.Count == 0 ? null : _haunts.Dequeue(); }

        /// <summary>
        /// Push one haunt toward a player. The rule and the price are the host's;
        /// a target out of range sends nothing.
        /// </summary>
        public void Haunt(HauntKind kind, int target, int phrase = 0)
        {
            // Target travels as a byte and 255 is excluded, so only 0 to 254 is ever sent.
            if (target < 0 || target > 254) { return; }
            // Phrase is clamped, not refused: -3 sends 0, 300 sends 255.
            _send(new HauntMsg { Haunt = kind, Target = (byte)target, Phrase = (byte)Math.Max(0, Math.Min(255, phrase)) });
        }

        private readonly Queue<HauntFxMsg> _haunts = new Queue<HauntFxMsg>();

        /// <summary>Back to "no book": call when leaving a round.</summary>
        public void Reset()
        {
            // ResetRound(0) drops the book too, so nothing reads as available.
            ResetRound(0);
            _lastRequestMs = long.MinValue;
            // Toasts and haunt FX outlive a round change in ResetRound; only leaving clears them.
            _toasts.Clear();
            _haunts.Clear();
        }

        /// <summary>
        /// Ask the host to resend the card or the book. Rate limited so a bad
        /// connection cannot turn into a spam loop. Returns true if it was sent.
        /// </summary>
        public bool RequestSnapshot(SideWhich which, long localMs)
        {
            if (which == SideWhich.None) { return false; }
            // Example: sent at 500, a request at 1400 is refused (900 < 1000) and one at 1500 goes
            // out.
            if (_lastRequestMs != long.MinValue && localMs - _lastRequestMs < RequestCooldownMs) { return false; }
            _lastRequestMs = localMs;
            Requests++;
            _send(new SideRequestMsg { Which = which });
            return true;
        }

        /// <summary>Why a bet cannot be placed, or null if it looks allowed. Display only - the host decides.</summary>
        public string CanBet(byte marketId, byte option, byte stakeIndex)
        {
            BetBookMsg b = Book;
            // Checks run in this order, so the first matching reason is the one shown.
            if (b == null || !BetsEnabled) { return "Bets are off."; }
            if (CompanyDay) { return "No bets on the Company moon."; }
            if (BetsClosed) { return "Bets are closed."; }
            if (LocalSlot < 0) { return "Not in the game."; }
            if (!LocalDead) { return "Only the dead can bet."; }
            BookMarket m = b.Find(marketId);
            if (m == null || m.Status != MarketStatus.Open) { return "This market is closed."; }
            if (option >= m.Options.Count || (m.VoidMask & (1 << option)) != 0) { return "Pick another option."; }
            if (IsLocked(m, option)) { return "Only on players inside the building."; }
            if (stakeIndex >= b.Stakes.Length) { return "Pick a stake."; }
            if (m.Kind == MarketKind.NextToDie && m.Options[option].Value == LocalSlot) { return "No bets on yourself."; }
            if (m.Kind == MarketKind.MakesItBack && m.Subject == LocalSlot) { return "No bets on yourself."; }
            // A bet awaiting the host counts too, so a second click cannot send a second bet on
            // the same market.
            if (MyBet(m) != null || IsPending(marketId)) { return "One bet per market."; }
            if (MyBalance < b.Stakes[stakeIndex]) { return "Not enough Ecto."; }
            return null;
        }

        /// <summary>
        /// Ask the host to take this bet. It is NOT placed by sending - it shows
        /// as pending until the host's next book names it. Returns false (and
        /// sends nothing) when the client already knows it would be refused.
        /// </summary>
        public bool PlaceBet(byte marketId, byte option, byte stakeIndex, long localMs)
        {
            if (CanBet(marketId, option, stakeIndex) != null) { return false; }
            // Recorded before sending; OnBook drops it when the host answers, Update when
            // PendingTimeoutMs passes.
            _pending.Add(new PendingBet(marketId, option, stakeIndex, localMs));
            _send(new PlaceBetMsg { MarketId = marketId, Option = option, StakeIndex = stakeIndex });
            return true;
        }

        public BookBet? MyBet(BookMarket m)
        {
            foreach (BookBet b in m.Bets) { if (b.Slot == LocalSlot) { return b; } }
            return null;
        }

        public bool IsPending(byte marketId)
        {
            foreach (PendingBet p in _pending) { if (p.MarketId == marketId) { return true; } }
            return false;
        }

        /// <summary>
        /// Drop pending bets the host has not answered (after PendingTimeoutMs) and
        /// say so once. A confirmed bet is dropped on receipt of the book.
        /// </summary>
        public void Update(long localMs)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                // Example: sent at 1000, kept through 3999, dropped with a toast at 4000.
                if (localMs - _pending[i].SentAtMs < PendingTimeoutMs) { continue; }
                _pending.RemoveAt(i);
                _toasts.Enqueue(new SideToast(SideToastKind.Bet, "Bet refused",
                    "The host did not take your bet (closed, or not enough Ecto).", false));
            }
        }

        // ------------------------------------------------------------ messages

        public void Receive(Message msg, long localMs)
        {
            // Accepted haunt FX queue up to 32 and further ones are dropped; a refused haunt
            // becomes a toast, with the wait added only for a cooldown with seconds left.
            if (msg is BetBookMsg) { OnBook((BetBookMsg)msg); }
            else if (msg is BingoCardMsg) { OnCard((BingoCardMsg)msg); }
            else if (msg is GameEventMsg) { OnEvent(((GameEventMsg)msg).Row, localMs); }
            else if (msg is BingoWinMsg) { OnWin((BingoWinMsg)msg); }
            else if (msg is BetSettledMsg) { OnSettled((BetSettledMsg)msg); }
            else if (msg is CareerMsg) { Career = (CareerMsg)msg; }
            else if (msg is HauntFxMsg) { var h = (HauntFxMsg)msg; if (h.Result == HauntResult.Ok) { if (_haunts.Count < 32) { _haunts.Enqueue(h); } } else { _toasts.Enqueue(new SideToast(SideToastKind.Bet, Haunts.Name(h.Haunt), Haunts.ResultText(h.Result) + (h.Result == HauntResult.Cooldown && h.CooldownS > 0 ? " (" + h.CooldownS + " s)" : ""), false)); } }
        }

        private void OnBook(BetBookMsg book)
        {
            // Within one round an older revision is a stale resend and is ignored, except a
            // round-over book, which is always applied so the results still show.
            if (Book != null && book.RoundId == RoundId && IsOlder(book.Revision, Book.Revision) && (book.Flags & BookFlags.RoundOver) == 0)
            {
                Dropped++; // A late resend of an older world (not the release).
                return;
            }
            // A different round id wipes book, card, feed, wins, settlements and pending bets before
            // the new book is stored.
            if (book.RoundId != RoundId) { ResetRound(book.RoundId); }
            Book = book;
            // What the host now says about our pending bets: it was taken, or not.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                BookMarket m = book.Find(_pending[i].MarketId);
                // Kept only while the market is still open and holds no bet from us; any other
                // answer removes it silently, so the timeout toast never fires for it.
                if (m != null && MyBet(m) == null && m.Status == MarketStatus.Open) { continue; } // Still waiting.
                _pending.RemoveAt(i); // Confirmed, closed without us, or gone.
            }
            // Results are toasted once per round; ResetRound clears the flag for the next one.
            if ((book.Flags & BookFlags.RoundOver) != 0 && !_resultsShown)
            {
                _resultsShown = true;
                // Uses the settlements received so far, as they stand when the round-over book
                // arrives.
                string line = LineForTheLiving && !LocalDead ? SideTexts.LivingLine(LocalSlot, _settled) : null;
                string texts = SideTexts.RoundSummary(book, _wins, LocalSlot, line, NameOf);
                if (texts.Length > 0) { _toasts.Enqueue(new SideToast(SideToastKind.RoundResults, "Afterlife Arcade - round results", texts, true)); }
            }
        }

        private void OnCard(BingoCardMsg msg)
        {
            // A card for another round resets the round first, as a book does.
            if (msg.RoundId != RoundId) { ResetRound(msg.RoundId); }
            var card = new BingoCard(msg.Size, msg.Squares);
            card.SetMarks(msg.Marks);
            Card = card;
            // Events at or below this seq are already in the marks and will be skipped.
            LastSeq = msg.SnapshotSeq;
            CardVersion++;
        }

        private void OnEvent(GameEventRow row, long localMs)
        {
            // The feed takes every row even without a card, so spectators still see events.
            AddFeed(row);
            if (Card == null) { return; } // No card to mark (not yet, or a spectator).
            if (row.Seq <= LastSeq) { return; } // Already inside a snapshot we applied.
            // A skipped seq means a missed event: the row is not applied and LastSeq stays, so
            // later rows also count as gaps until a fresh card arrives; requests stay held to the
            // cooldown.
            if (row.Seq != LastSeq + 1)
            {
                Gaps++;
                RequestSnapshot(SideWhich.Bingo, localMs);
                return;
            }
            LastSeq = row.Seq;
            // CardVersion moves only when a square actually changed.
            if (Card.Mark(row)) { CardVersion++; }
        }

        private void OnWin(BingoWinMsg win)
        {
            // Wins for another round are counted and dropped rather than starting a new round,
            // unlike books and cards.
            if (win.RoundId != RoundId) { Dropped++; return; }
            // A resent win, same winner and same lines, is ignored.
            for (int i = 0; i < _wins.Count; i++) { if (_wins[i].Winner == win.Winner && _wins[i].LineMask == win.LineMask) { return; } }
            _wins.Add(win);
            FeedVersion++;
            // The local winner always gets a toast; others' wins are toasted only to the dead and
            // only for rank 1.
            if (win.Winner == LocalSlot)
            {
                int lines = LineDetector.PopCount(win.LineMask);
                _toasts.Enqueue(new SideToast(SideToastKind.Bingo, "BINGO!",
                    (win.Rank == 1 ? "You won the round's first line!" : "You completed a line.")
                    + " Lines: " + lines + "  +" + win.Ecto + " Ecto", true));
            }
            else if (LocalDead && win.Rank == 1)
            {
                _toasts.Enqueue(new SideToast(SideToastKind.Bingo, "BINGO: " + NameOf(win.Winner),
                    "First line of the round  +" + win.Ecto + " Ecto", false));
            }
        }

        private void OnSettled(BetSettledMsg s)
        {
            if (s.RoundId != RoundId) { Dropped++; return; }
            // Kept for the living player's line in the round results.
            _settled.Add(s);
            FeedVersion++;
            bool won;
            string line = SideTexts.BetResultLine(s, LocalSlot, Book == null ? 0 : Book.HaulLine, NameOf, out won);
            if (line != null) { _toasts.Enqueue(new SideToast(SideToastKind.Bet, won ? "Bet won" : "Bet settled", line, won)); }
        }

        private void AddFeed(GameEventRow row)
        {
            // A seq already held is a resend and changes nothing, FeedVersion included.
            for (int i = 0; i < _feed.Count; i++) { if (_feed[i].Seq == row.Seq) { return; } } // A resend.
            // Ordered by seq so a late row cannot reorder it; the oldest drop off the front.
            int at = _feed.Count;
            // Example: seqs 4, 5, 7 with 6 arriving late gives 4, 5, 6, 7.
            while (at > 0 && _feed[at - 1].Seq > row.Seq) { at--; }
            _feed.Insert(at, row);
            // Trimmed after inserting, so a late row older than all eight held is inserted and at
            // once dropped.
            while (_feed.Count > FeedSize) { _feed.RemoveAt(0); }
            // Only this slot's highest-seq death is kept; an older one arriving late does not
            // replace it.
            if (row.Kind == GameEventKind.Death && row.Subject == LocalSlot) { if (MyDeath == null || row.Seq >= MyDeath.Value.Seq) { MyDeath = row; } }
            FeedVersion++;
        }

        private void ResetRound(byte roundId)
        {
            RoundId = roundId;
            Book = null;
            Card = null;
            LastSeq = 0;
            MyDeath = null;
            _feed.Clear();
            _wins.Clear();
            _settled.Clear();
            _pending.Clear();
            _resultsShown = false;
            // Both versions move so anything drawn from the old round redraws.
            CardVersion++;
            FeedVersion++;
        }

        /// <summary>
        /// Wrap-safe compare on ushort: a is older when b is 1 to 32767 ahead. Example: a=65535,
        /// b=2 gives (ushort)(2-65535)=3, so 65535 is older; equal revisions are never older.
        /// </summary>
        private static bool IsOlder(ushort a, ushort b) { return a != b && (ushort)(b - a) < 32768; }

        /// <summary>The killer line for the dead side, module-neutral.</summary>
        public string Recap()
        {
            GameEventRow? d = MyDeath;
            // Null when no death of this slot has reached the feed this round.
            return d == null ? null : "Killed by: " + KillerTags.Name(d.Value.Killer) + (d.Value.Approx ? " (approx.)" : "");
        }
    }
}
