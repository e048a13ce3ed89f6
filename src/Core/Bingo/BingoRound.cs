/*
 * Runs one round of bingo: it deals each player at most one card, marks the cards from game
 * events, and pays ecto as cards finish new lines or a blackout. Begin resets all per-round state
 * and reseeds the generator. Deal draws a seed from that generator, generates a card and hands it
 * to DealCard, which replays the event log and checks for wins. OnEvent then marks every live card
 * as new rows arrive. Each payout is added to both the caller's wins list and History, and
 * HeldCard.Lines records paid lines so none pays twice.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Events;

namespace AfterlifeArcade.Core.Bingo
{
    // One round of cards. Cards come from the round's seeded generator,
    // so the same seed and order of deals rebuild the same cards.
    public sealed class HeldCard
    {
        internal HeldCard(PlayerKey key, byte slot, BingoCard card, ushort issuedSeq)
        {
            Key = key; Slot = slot; Card = card; IssuedSeq = issuedSeq;
        }
        public PlayerKey Key { get; }
        public byte Slot { get; internal set; }
        public BingoCard Card { get; }
        public ushort IssuedSeq { get; }
        public ushort Lines { get; internal set; }    // lines already paid out, as a 12-bit mask
        public bool Blackout { get; internal set; }
        public int Rank { get; internal set; }        // 1st to complete anything, 2nd, ...
        public int EctoWon { get; internal set; }
    }

    public sealed class BingoWin
    {
        internal BingoWin(HeldCard card, ushort newLines, ushort seq, int ecto, bool blackout)
        {
            Card = card; NewLines = newLines; Seq = seq; Ecto = ecto; NewBlackout = blackout;
        }
        public HeldCard Card { get; }
        public ushort NewLines { get; }  // bits just completed, 0 if only a blackout came due
        public ushort Seq { get; }
        public int Ecto { get; }
        public bool NewBlackout { get; }
    }

    public sealed class BingoRound
    {
        readonly BingoConfig _cfg;
        readonly Dictionary<PlayerKey, HeldCard> _cards = new Dictionary<PlayerKey, HeldCard>();
        readonly List<HeldCard> _order = new List<HeldCard>();
        readonly List<BingoWin> _history = new List<BingoWin>();
        BingoContext _ctx = new BingoContext();
        /// <summary>
        /// Begin replaces this with the round seed, and each fresh Deal consumes one value from it.
        /// </summary>
        Rng _rng = new Rng(1);
        /// <summary>
        /// _rank counts distinct first-line events; _rankSeq is the seq that set the current rank,
        /// so cards finishing on the same seq share a rank.
        /// </summary>
        int _rank; ushort _rankSeq;

        /// <summary>
        /// Validate runs here and changes the given config in place; for example, a CardSize of 3
        /// becomes 4.
        /// </summary>
        public BingoRound(BingoConfig cfg) { _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg)); _cfg.Validate(); }

        public BingoConfig Config => _cfg;
        public byte RoundId { get; private set; }
        public bool Active { get; private set; }
        public BingoContext Context => _ctx;
        public IReadOnlyList<HeldCard> Cards => _order;
        public IReadOnlyList<BingoWin> History => _history;
        public ushort FirstLineSeq { get; private set; }

        public void Begin(byte roundId, BingoContext ctx, ulong seed)
        {
            // A null context becomes an empty one with every flag false and zero players, which
            // admits only squares whose gates pass on those values.
            RoundId = roundId; _ctx = ctx ?? new BingoContext(); _rng = new Rng(seed);
            _cards.Clear(); _order.Clear(); _history.Clear(); _rank = 0; _rankSeq = 0;
            // A disabled config leaves the round inactive, so Deal and OnEvent do nothing.
            FirstLineSeq = 0; Active = _cfg.Enabled;
        }

        public void End() => Active = false;

        // Everything gone. Follow with Begin to start over.
        public void Clear()
        {
            // Unlike Begin, this leaves the rank counters, FirstLineSeq, context and generator
            // untouched.
            _cards.Clear(); _order.Clear(); _history.Clear(); Active = false;
        }

        /// <summary>
        /// Null when the player holds no card.
        /// </summary>
        public HeldCard CardOf(PlayerKey key) { _cards.TryGetValue(key, out var c); return c; }

        // Takes a card built elsewhere and replays the events logged so far onto it.
        internal HeldCard DealCard(PlayerKey key, byte slot, BingoCard card, EventLog log, List<BingoWin> wins)
        {
            // An inactive round or a repeat key returns the existing card, or null, without
            // replaying the log.
            if (!Active || _cards.ContainsKey(key)) return CardOf(key);
            // IssuedSeq is the log's last seq at deal time. FromDeath replays only rows newer than
            // that, while WholeRound replays the whole log and can pay out at once.
            var held = new HeldCard(key, slot, card, log.LastSeq);
            foreach (var e in log.Rows)
                if (_cfg.CountMode != CountMode.FromDeath || e.Seq > held.IssuedSeq) card.Mark(e);
            // _order keeps deal order, which OnEvent follows, so it sets the order of payouts from
            // a single event.
            _cards[key] = held; _order.Add(held);
            // The deal seq stamps any win the replay already produced.
            Check(held, held.IssuedSeq, wins);
            return held;
        }

        public HeldCard Deal(PlayerKey key, byte slot, EventLog log, List<BingoWin> wins)
        {
            if (!Active) return null;
            // A re-deal only updates the slot; no seed is drawn and the card stays the same.
            if (_cards.TryGetValue(key, out var existing)) { existing.Slot = slot; return existing; }
            var card = BingoCardGen.Generate(_rng.NextULong(), _cfg.CardSize, _ctx, _cfg.CompanyPool);
            if (card != null) return DealCard(key, slot, card, log, wins);
            return null;
        }

        public void OnEvent(GameEventRow e, List<BingoWin> wins)
        {
            if (!Active) return;
            foreach (var held in _order)
            {
                if (_cfg.CountMode == CountMode.FromDeath && e.Seq <= held.IssuedSeq) continue;
                // Max keeps a win from being stamped earlier than the card's deal, since in
                // WholeRound mode older rows still mark.
                if (held.Card.Mark(e)) Check(held, Math.Max(e.Seq, held.IssuedSeq), wins);
            }
        }

        void Check(HeldCard held, ushort seq, List<BingoWin> wins)
        {
            ushort lines = held.Card.Lines;
            // Only completed lines not yet paid count, and the blackout flag latches, so each line
            // and the blackout pay once per card.
            ushort newLines = (ushort)(lines & ~held.Lines);
            bool blackout = !held.Blackout && held.Card.Blackout;
            if (newLines == 0 && !blackout) return;

            int ecto = 0, count = LineDetector.PopCount(newLines);
            // On a card's first line-completing check it takes a rank; a new seq opens the next
            // rank. Rank 1 pays FirstLineEcto plus LineEcto per extra line, so two lines at once
            // with defaults pay 25 + 10 = 35, while a later rank pays 10 per line.
            if (held.Lines == 0 && count > 0)
            {
                if (_rank == 0 || seq != _rankSeq) { _rank++; _rankSeq = seq; }
                held.Rank = _rank;
                if (_rank == 1) { FirstLineSeq = seq; ecto += _cfg.FirstLineEcto + (count - 1) * _cfg.LineEcto; }
                else ecto += count * _cfg.LineEcto;
            }
            else ecto += count * _cfg.LineEcto;
            // With defaults, a blackout adds 100 on top of any line ecto from the same check.
            if (blackout) ecto += _cfg.BlackoutEcto;

            // Storing the full current mask makes later checks treat these lines as paid.
            held.Lines = lines; held.Blackout |= blackout; held.EctoWon += ecto;
            var win = new BingoWin(held, newLines, seq, ecto, blackout);
            // Both lists get the same BingoWin object.
            _history.Add(win); wins.Add(win);
        }
    }
}
