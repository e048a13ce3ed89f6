/*
 * Serializes the side-game messages: bet placements and side requests from clients, and from the
 * host bingo cards, game events, bingo wins, the full bet book and per-market settlements. Each
 * Read mirrors its Write field for field and throws PacketFormatException on any value outside its
 * range, so a bad body fails as Malformed. The bet book has the largest layout: a header, the
 * stake table, the haul line, three haunt costs, then each market with optional masks, options and
 * bets, and finally per-slot rows. Later checks rely on earlier reads, such as bet options checked
 * against that market's option count and stake indexes checked against the stake table.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Side;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>Client → host: place a bet on a market.</summary>
    public sealed class PlaceBetMsg : Message
    {
        public override MsgKind Kind => MsgKind.PlaceBet;
        public byte MarketId;
        public byte Option;        // the outcome being backed
        /// <summary>
        /// Read refuses a stake index at or above BetsConfig.MaxStakes, and MarketId is left for
        /// the host to resolve.
        /// </summary>
        public byte StakeIndex;    // 0..3

        internal override void Write(PacketWriter w)
        {
            w.Byte(MarketId);
            w.Byte(Option);
            w.Byte(StakeIndex);
        }

        internal override void Read(PacketReader r)
        {
            MarketId = r.Byte();
            Option = r.Byte();
            StakeIndex = r.Byte();
            // Option and stake are bounded only by the config caps, since whether the market
            // exists is not known during decoding.
            if (Option >= BetsConfig.MaxOptions || StakeIndex >= BetsConfig.MaxStakes)
                throw new PacketFormatException("bad bet");
        }
    }

    /// <summary>Client → host: account me on a side.</summary>
    public sealed class SideRequestMsg : Message
    {
        public override MsgKind Kind => MsgKind.SideRequest;
        public SideWhich Which = SideWhich.Both;

        internal override void Write(PacketWriter w) => w.Byte((byte)Which);

        internal override void Read(PacketReader r)
        {
            Which = (SideWhich)r.Byte();
            // Refuses None and any value with bits above the lowest two.
            if (Which == SideWhich.None || ((byte)Which & ~3) != 0)
                throw new PacketFormatException("bad side request");
        }
    }

    /// <summary>Host → one participant: their private card — their squares, their marks.</summary>
    public sealed class BingoCardMsg : Message
    {
        public override MsgKind Kind => MsgKind.BingoCard;
        public byte RoundId;
        /// <summary>
        /// Read expects exactly Size × Size square bytes, so the default of 4 means 16 squares.
        /// </summary>
        public byte Size = 4;
        public byte[] Squares = Array.Empty<byte>();
        public uint Marks;
        public ushort SnapshotSeq;

        internal override void Write(PacketWriter w)
        {
            // The sender throws rather than emit a card the receiver would refuse.
            if (!BingoCard.IsValid(Size, Squares)) throw new ArgumentException("invalid card");
            w.Byte(RoundId);
            w.Byte(Size);
            // There is no count prefix because the reader derives the length from Size.
            w.Bytes(Squares, 0, Squares.Length);
            w.UInt(Marks);
            w.UShort(SnapshotSeq);
        }

        internal override void Read(PacketReader r)
        {
            RoundId = r.Byte();
            Size = r.Byte();
            // The size must be validated before Size * Size is used as a read length.
            if (!LineDetector.IsValidSize(Size)) throw new PacketFormatException("bad card size");
            Squares = r.Bytes(Size * Size);
            if (!BingoCard.IsValid(Size, Squares)) throw new PacketFormatException("bad card squares");
            Marks = r.UInt();
            // Marks may only set bits that FullMask(Size) allows for this card size.
            if ((Marks & ~LineDetector.FullMask(Size)) != 0) throw new PacketFormatException("bad marks");
            SnapshotSeq = r.UShort();
        }
    }

    /// <summary>Host → all: one game event.</summary>
    public sealed class GameEventMsg : Message
    {
        public override MsgKind Kind => MsgKind.GameEvent;
        public GameEventRow Row;

        internal override void Write(PacketWriter w)
        {
            w.UShort(Row.Seq);
            w.Byte((byte)Row.Kind);
            w.Byte(Row.Subject);
            w.Byte(Row.Flags);
        }

        internal override void Read(PacketReader r)
        {
            ushort seq = r.UShort();
            GameEventKind kind = (GameEventKind)r.Byte();
            byte subject = r.Byte();
            byte flags = r.Byte();
            // Sequence 0 is refused, as are unknown kinds.
            if (seq == 0 || !GameEvents.IsKnown(kind)) throw new PacketFormatException("bad event");
            // For deaths, the flag bits under KillerMask name the killer tag, which must be a
            // known one.
            if (kind == GameEventKind.Death &&
                !Attribution.KillerTags.IsKnown((Attribution.KillerTag)(byte)(flags & GameEvents.KillerMask)))
                throw new PacketFormatException("bad killer");
            // A flags byte with bit 0x40 set is refused for every kind.
            if ((flags & 0x40) != 0) throw new PacketFormatException("bad event flags");
            // The row is built only from fields that passed every check.
            Row = new GameEventRow(seq, kind, subject, flags);
        }
    }

    /// <summary>Host → all: a settled payout line.</summary>
    public sealed class BingoWinMsg : Message
    {
        public override MsgKind Kind => MsgKind.BingoWin;
        public byte RoundId;
        public byte Winner;
        public ushort LineMask;
        /// <summary>1..n; ties share a rank.</summary>
        public byte Rank;
        public ushort Ecto;

        internal override void Write(PacketWriter w)
        {
            w.Byte(RoundId);
            w.Byte(Winner);
            w.UShort(LineMask);
            w.Byte(Rank);
            w.UShort(Ecto);
        }

        internal override void Read(PacketReader r)
        {
            RoundId = r.Byte();
            Winner = r.Byte();
            LineMask = r.UShort();
            Rank = r.Byte();
            Ecto = r.UShort();
            // Only the low 12 bits of LineMask may be set, and Rank must be at least 1.
            if ((LineMask & 0xF000) != 0 || Rank == 0)
                throw new PacketFormatException("bad bingo win");
        }
    }

    /// <summary>One market in the book, with its full pool table and who holds what.</summary>
    public sealed class BookMarket
    {
        public byte Id;
        public MarketKind Kind;
        public MarketStatus Status;
        public byte Subject;
        public uint VoidMask;
        public uint LockedMask;
        public List<BookOption> Options = new List<BookOption>();
        public List<BookBet> Bets = new List<BookBet>();

        /// <summary>
        /// Sums each option's Pool, so a market with no options totals 0.
        /// </summary>
        public int TotalPool
        {
            get { int t = 0; foreach (BookOption o in Options) t += o.Pool; return t; }
        }
    }

    public sealed class BetBookMsg : Message
    {
        /// <summary>
        /// Caps for the bet book: markets, and bets per market, at 64; option lists and per-slot
        /// rows at 32.
        /// </summary>
        public const int MaxMarkets = 64;
        public const int MaxBets = 64;
        public const int MaxRows = 32;

        public override MsgKind Kind => MsgKind.BetBook;
        public ushort Revision;
        public byte RoundId;
        public BookFlags Flags;
        public ushort[] Stakes = Array.Empty<ushort>();
        public List<BookMarket> Markets = new List<BookMarket>();
        public ushort HaulLine;
        public List<BookRow> Rows = new List<BookRow>();

        /// <summary>The haunt catalogue's ecto costs as the host charges them, so the client's
        /// buttons show the host's price.</summary>
        public ushort[] HauntCosts = { 10, 15, 30 };

        /// <summary>
        /// Linear scan that returns the first market with that id, or null.
        /// </summary>
        public BookMarket Find(byte id)
        {
            foreach (BookMarket m in Markets) if (m.Id == id) return m;
            return null;
        }

        /// <summary>
        /// Returns null when no row has this slot.
        /// </summary>
        public BookRow? RowOf(int slot)
        {
            foreach (BookRow row in Rows) if (row.Slot == slot) return row;
            return null;
        }

        internal override void Write(PacketWriter w)
        {
            // These caps match the ones Read enforces, so a host never emits a book its peers
            // would refuse.
            if (Stakes.Length > BetsConfig.MaxStakes || Markets.Count > MaxMarkets || Rows.Count > MaxRows)
                throw new ArgumentOutOfRangeException(nameof(Markets));
            w.UShort(Revision);
            w.Byte(RoundId);
            w.Byte((byte)Flags);
            w.Byte((byte)Stakes.Length);
            foreach (ushort s in Stakes) w.UShort(s);
            w.UShort(HaulLine);
            // Exactly three costs always go out: missing entries are sent as 0 and extras are
            // dropped, because Read reads three.
            for (int i = 0; i < 3; i++) w.UShort(i < HauntCosts.Length ? HauntCosts[i] : (ushort)0);
            w.Byte((byte)Markets.Count);
            foreach (BookMarket m in Markets)
            {
                // Checked per market during writing, so an oversized market throws after earlier
                // markets are already in the writer.
                if (m.Options.Count > MaxRows || m.Bets.Count > MaxBets) throw new ArgumentOutOfRangeException(nameof(Markets));
                w.Byte(m.Id);
                w.Byte((byte)m.Kind);
                w.Byte((byte)m.Status);
                w.Byte(m.Subject);
                // Value 1 marks a void mask and value 2 a locked mask. A zero mask is omitted and
                // reads back as 0.
                byte masks = (byte)((m.VoidMask != 0 ? 1 : 0) | (m.LockedMask != 0 ? 2 : 0));
                w.Byte(masks);
                if (m.VoidMask != 0) w.UInt(m.VoidMask);
                if (m.LockedMask != 0) w.UInt(m.LockedMask);
                w.Byte((byte)m.Options.Count);
                foreach (BookOption o in m.Options)
                {
                    w.Byte(o.Value);
                    w.UShort(o.Pool);
                }
                // Bets follow options, so the reader knows the option count before it checks each
                // bet.
                w.Byte((byte)m.Bets.Count);
                foreach (BookBet b in m.Bets)
                {
                    w.Byte(b.Slot);
                    w.Byte(b.Option);
                    w.Byte(b.StakeIndex);
                }
            }
            w.Byte((byte)Rows.Count);
            foreach (BookRow row in Rows)
            {
                w.Byte(row.Slot);
                // Cast to uint for the wire and back to int on read, so negative balances
                // round-trip, for example -5 as 0xFFFFFFFB.
                w.UInt((uint)row.Balance);
                w.Short(row.RoundEarned);
                // Counts, capped at 15 on the wire.
                w.Byte((byte)((Math.Min(row.BingoLines, (byte)15) << 4) |
                              Math.Min(row.BingoBest, (byte)15)));
            }
        }

        internal override void Read(PacketReader r)
        {
            Revision = r.UShort();
            RoundId = r.Byte();
            Flags = (BookFlags)r.Byte();
            // The top two flag bits must be clear.
            if (((byte)Flags & 0xC0) != 0)
                throw new PacketFormatException("bad book flags");
            // Stakes are read before markets because each bet's StakeIndex is checked against
            // nStakes.
            int nStakes = r.Count(BetsConfig.MaxStakes);
            Stakes = new ushort[nStakes];
            for (int i = 0; i < nStakes; i++) Stakes[i] = r.UShort();
            HaulLine = r.UShort();
            // Always three costs, matching the fixed three that Write emits.
            HauntCosts = new ushort[] { r.UShort(), r.UShort(), r.UShort() };
            int nMarkets = r.Count(MaxMarkets);
            Markets = new List<BookMarket>(nMarkets);
            for (int mi = 0; mi < nMarkets; mi++)
            {
                BookMarket m = new BookMarket
                {
                    Id = r.Byte(),
                    Kind = (MarketKind)r.Byte(),
                    Status = (MarketStatus)r.Byte(),
                    Subject = r.Byte(),
                };
                // Kinds outside NextToDie..HaulRange and statuses outside Open..Refunded are
                // refused.
                if ((byte)m.Kind < (byte)MarketKind.NextToDie || (byte)m.Kind > (byte)MarketKind.HaulRange)
                    throw new PacketFormatException("bad market kind");
                if ((byte)m.Status < (byte)MarketStatus.Open || (byte)m.Status > (byte)MarketStatus.Refunded)
                    throw new PacketFormatException("bad market status");
                byte masks = r.Byte();
                // Only the void and locked presence bits may be set.
                if ((masks & ~3) != 0) throw new PacketFormatException("bad market masks");
                if ((masks & 1) != 0) m.VoidMask = r.UInt();
                if ((masks & 2) != 0) m.LockedMask = r.UInt();
                // Options share the cap of 32 that Write enforces through MaxRows.
                int nOptions = r.Count(MaxRows);
                for (int k = 0; k < nOptions; k++)
                    m.Options.Add(new BookOption { Value = r.Byte(), Pool = r.UShort() });
                int nBets = r.Count(MaxBets);
                for (int k = 0; k < nBets; k++)
                {
                    BookBet b = new BookBet { Slot = r.Byte(), Option = r.Byte(), StakeIndex = r.Byte() };
                    // Bets are checked against this market's own option count and the book's stake
                    // table. For example, with 3 options and 4 stakes, option 3 or stake index 4
                    // throws.
                    if (b.Option >= nOptions || b.StakeIndex >= nStakes) throw new PacketFormatException("bad book bet");
                    m.Bets.Add(b);
                }
                Markets.Add(m);
            }
            int nRows = r.Count(MaxRows);
            Rows = new List<BookRow>(nRows);
            for (int i = 0; i < nRows; i++)
            {
                // Balance reverses Write's uint cast.
                BookRow b = new BookRow { Slot = r.Byte(), Balance = (int)r.UInt(), RoundEarned = r.Short() };
                byte counts = r.Byte();
                // The high nibble holds bingo lines and the low nibble holds the best count, so
                // 0x3F reads as 3 lines and a best of 15.
                b.BingoLines = (byte)(counts >> 4);
                b.BingoBest = (byte)(counts & 0xF);
                Rows.Add(b);
            }
        }
    }

    /// <summary>Host → all: how each line settled.</summary>
    public sealed class BetSettledMsg : Message
    {
        public const int MaxEntries = 64;

        public override MsgKind Kind => MsgKind.BetSettled;
        public byte RoundId;
        public byte MarketId;
        public MarketKind MarketKind;
        public byte Subject;
        public SettleResult Result;
        public uint WinMask;
        public byte[] OptionValues = Array.Empty<byte>();
        public List<SettledEntry> Entries = new List<SettledEntry>();

        internal override void Write(PacketWriter w)
        {
            // These caps mirror Read's Count limits for options and entries.
            if (OptionValues.Length > BetsConfig.MaxOptions || Entries.Count > MaxEntries)
                throw new ArgumentOutOfRangeException(nameof(Entries));
            w.Byte(RoundId);
            w.Byte(MarketId);
            w.Byte((byte)MarketKind);
            w.Byte(Subject);
            w.Byte((byte)Result);
            w.UInt(WinMask);
            w.Byte((byte)OptionValues.Length);
            // Option values travel as raw bytes after their own count byte.
            w.Bytes(OptionValues, 0, OptionValues.Length);
            w.Byte((byte)Entries.Count);
            foreach (SettledEntry e in Entries)
            {
                w.Byte(e.Slot);
                w.Byte(e.Option);
                w.UShort(e.Stake);
                w.UShort(e.Amount);
                w.Bool(e.Refund);
            }
        }

        internal override void Read(PacketReader r)
        {
            RoundId = r.Byte();
            MarketId = r.Byte();
            MarketKind = (MarketKind)r.Byte();
            Subject = r.Byte();
            Result = (SettleResult)r.Byte();
            // The same kind range as in the bet book applies.
            if ((byte)MarketKind < (byte)MarketKind.NextToDie || (byte)MarketKind > (byte)MarketKind.HaulRange)
                throw new PacketFormatException("bad market kind");
            // Results outside Won..PartialRefund are refused.
            if ((byte)Result < (byte)SettleResult.Won || (byte)Result > (byte)SettleResult.PartialRefund)
                throw new PacketFormatException("bad result");
            WinMask = r.UInt();
            int nOptions = r.Count(BetsConfig.MaxOptions);
            // OptionValues come straight from the next nOptions bytes.
            OptionValues = r.Bytes(nOptions);
            int n = r.Count(MaxEntries);
            Entries = new List<SettledEntry>(n);
            for (int i = 0; i < n; i++)
            {
                SettledEntry e = new SettledEntry
                {
                    Slot = r.Byte(),
                    Option = r.Byte(),
                    Stake = r.UShort(),
                    Amount = r.UShort(),
                    Refund = r.Bool(),
                };
                // Each entry's option must index into OptionValues.
                if (e.Option >= nOptions) throw new PacketFormatException("bad settled option");
                Entries.Add(e);
            }
        }
    }
}
