/*
 * Serializes the match-flow messages, from the agreed start through tile snapshots, QTE rounds and
 * results, and the match end and scoreboard, to session end. Each Read must consume fields in
 * exactly the order its Write emits them, because the reader has no tags and the decoder refuses
 * leftover bytes. Lists travel as a one-byte count followed by their entries. Readers cap that
 * count with Count before allocating, and writers either throw ArgumentOutOfRangeException or, for
 * the scoreboard, truncate. Out-of-range values make Read throw PacketFormatException.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.TileFall;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>Host → all: the agreed start (paces/windows agreed).</summary>
    public sealed class MatchStartMsg : Message
    {
        public override MsgKind Kind => MsgKind.MatchStart;

        public byte MatchId;
        public GameId Game;
        public uint Seed;
        public long StartAtMs;

        /// <summary>
        /// At most eight ids fit: Write throws past eight, and Read refuses zero or more than
        /// eight.
        /// </summary>
        public ulong[] Participants = Array.Empty<ulong>();
        /// <summary>
        /// The defaults pass Read's checks: a tick rate of 20 lies in 5..60, and a 1500 ms window
        /// exceeds the 120 ms early limit.
        /// </summary>
        public byte TickRate = 20;
        public byte CrackTicks = 12;
        public byte QteRounds = 5;
        public ushort QteEarlyMs = 120;
        public ushort QteWindowMs = 1500;

        internal override void Write(PacketWriter w)
        {
            // Guarded here because the count goes out as one byte and Read caps it at eight.
            if (Participants.Length > 8) throw new ArgumentOutOfRangeException(nameof(Participants));
            w.Byte(MatchId);
            w.Byte((byte)Game);
            w.UInt(Seed);
            w.Long(StartAtMs);
            w.Byte((byte)Participants.Length);
            foreach (ulong id in Participants) w.ULong(id);
            w.Byte(TickRate);
            w.Byte(CrackTicks);
            w.Byte(QteRounds);
            w.UShort(QteEarlyMs);
            w.UShort(QteWindowMs);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Game = (GameId)r.Byte();
            // Checked right after the game byte is read, before the rest of the body is parsed.
            if (!Games.IsKnown(Game)) throw new PacketFormatException("unknown game");
            Seed = r.UInt();
            StartAtMs = r.Long();
            int n = r.Count(8);
            // A start must name at least one participant.
            if (n < 1) throw new PacketFormatException("no participants");
            Participants = new ulong[n];
            for (int i = 0; i < n; i++) Participants[i] = r.ULong();
            TickRate = r.Byte();
            CrackTicks = r.Byte();
            QteRounds = r.Byte();
            QteEarlyMs = r.UShort();
            QteWindowMs = r.UShort();
            // Example: early 120 with window 1500 passes. A window equal to or shorter than the
            // early limit, a tick rate of 4 or 61, or zero crack ticks or rounds each throws.
            if (TickRate < 5 || TickRate > 60 || CrackTicks == 0 || QteRounds == 0
                || QteWindowMs <= QteEarlyMs)
                throw new PacketFormatException("bad match parameters");
        }
    }

    /// <summary>Host → participants: the full tile state plus the match id.</summary>
    public sealed class TileSnapshotMsg : Message
    {
        public override MsgKind Kind => MsgKind.TileSnapshot;

        public byte MatchId;
        public TileFallSnapshot Snapshot = new TileFallSnapshot();

        /// <summary>
        /// The match id comes first, then the snapshot in SnapshotCodec's layout, and both
        /// directions keep that order.
        /// </summary>
        internal override void Write(PacketWriter w) { w.Byte(MatchId); SnapshotCodec.Write(w, Snapshot); }
        internal override void Read(PacketReader r) { MatchId = r.Byte(); Snapshot = SnapshotCodec.Read(r); }
    }

    public sealed class QteRoundMsg : Message
    {
        public override MsgKind Kind => MsgKind.QteRound;
        public byte MatchId;
        public byte Round;
        public byte TotalRounds;
        /// <summary>Host time at which the prompt flashes.</summary>
        public long PromptAtMs;
        public QteKey Key;

        internal override void Write(PacketWriter w)
        {
            w.Byte(MatchId);
            w.Byte(Round);
            w.Byte(TotalRounds);
            w.Long(PromptAtMs);
            w.Byte((byte)Key);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Round = r.Byte();
            TotalRounds = r.Byte();
            PromptAtMs = r.Long();
            Key = (QteKey)r.Byte();
            // Round and TotalRounds are taken as sent; only the key is checked.
            if (!QteRules.IsKey(Key)) throw new PacketFormatException("bad key");
        }
    }

    public sealed class QteRoundResultMsg : Message
    {
        public override MsgKind Kind => MsgKind.QteRoundResult;
        public byte MatchId;
        public byte Round;
        public QteLine[] Lines = Array.Empty<QteLine>();

        internal override void Write(PacketWriter w)
        {
            // Eight lines at most, matching the cap that Count(8) applies on read.
            if (Lines.Length > 8) throw new ArgumentOutOfRangeException(nameof(Lines));
            w.Byte(MatchId);
            w.Byte(Round);
            w.Byte((byte)Lines.Length);
            foreach (QteLine l in Lines)
            {
                w.Byte((byte)l.Outcome);
                // A short goes out as its two's-complement ushort, so a press 30 ms early (-30) is
                // sent as 0xFFE2 and reads back as -30.
                w.Short(l.ReactionMs);
                w.Bool(l.Won);
                w.Byte(l.Wins);
            }
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Round = r.Byte();
            int n = r.Count(8);
            Lines = new QteLine[n];
            for (int i = 0; i < n; i++)
            {
                Lines[i] = new QteLine
                {
                    Outcome = (QteOutcome)r.Byte(),
                    ReactionMs = r.Short(),   // signed: an early press is negative
                    Won = r.Bool(),
                    Wins = r.Byte(),
                };
                // Only outcome values above Timeout are refused, and each line is checked after
                // its own fields are read.
                if (Lines[i].Outcome > QteOutcome.Timeout) throw new PacketFormatException("bad outcome");
            }
        }
    }

    public sealed class MatchEndMsg : Message
    {
        public override MsgKind Kind => MsgKind.MatchEnd;
        public byte MatchId;
        public GameId Game;
        public bool Aborted;
        /// <summary>Indexed by seat; 1..n (ties share a rank).</summary>
        public byte[] Places = Array.Empty<byte>();

        internal override void Write(PacketWriter w)
        {
            // Capped at eight because Read allows at most eight places.
            if (Places.Length > 8) throw new ArgumentOutOfRangeException(nameof(Places));
            w.Byte(MatchId);
            w.Byte((byte)Game);
            w.Bool(Aborted);
            w.Byte((byte)Places.Length);
            foreach (byte p in Places) w.Byte(p);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Game = (GameId)r.Byte();
            Aborted = r.Bool();
            int n = r.Count(8);
            // Places are a raw run of n bytes, one per seat in seat order.
            Places = r.Bytes(n);
        }
    }

    /// <summary>Host → all. Two wires, one message: a full parlor board (toast = false, sent on entry,
    /// join, periodically and on change), or a short result toast (toast = true).
    /// Entries are sorted and capped on the host; the client draws what it is given.</summary>
    public sealed class ScoreboardMsg : Message
    {
        public override MsgKind Kind => MsgKind.Scoreboard;
        public bool Toast;

        public const int MaxLines = 32;

        public List<ScoreLine> Lines = new List<ScoreLine>();

        internal override void Write(PacketWriter w)
        {
            // Lines past MaxLines are dropped rather than rejected, so the count byte never
            // exceeds Read's cap of 32.
            int n = Math.Min(Lines.Count, MaxLines);
            w.Bool(Toast);
            w.Byte((byte)n);
            for (int i = 0; i < n; i++)
            {
                ScoreLine l = Lines[i];
                w.ULong(l.Id);
                // Names longer than 48 UTF-8 bytes are cut at a character boundary, while Read
                // accepts any length up to 255.
                w.String(l.Name, 48);
                w.UShort(l.TodayWins);
                w.UShort(l.TodayPlayed);
                w.UShort(l.TotalWins);
                w.Short(l.BestReactionMs);
            }
        }

        internal override void Read(PacketReader r)
        {
            Toast = r.Bool();
            // More than 32 lines makes the packet malformed.
            int n = r.Count(MaxLines);
            Lines = new List<ScoreLine>(n);
            for (int i = 0; i < n; i++)
                Lines.Add(new ScoreLine
                {
                    Id = r.ULong(),
                    Name = r.String(),
                    TodayWins = r.UShort(),
                    TodayPlayed = r.UShort(),
                    TotalWins = r.UShort(),
                    BestReactionMs = r.Short(),
                });
        }

        /// <summary>Build from a scoreboard, clamping every number to its wire width and the line cap.</summary>
        public static ScoreboardMsg From(Scoreboard board, bool toast = false, bool todayOnly = false)
        {
            ScoreboardMsg m = new ScoreboardMsg { Toast = toast };
            // Sorted(todayOnly) decides the order, and stopping at MaxLines keeps only the leading
            // entries.
            foreach (ScoreEntry e in board.Sorted(todayOnly))
            {
                if (m.Lines.Count >= MaxLines) break;
                // Counts are clamped to 0..65535 and the best reaction to at most short.MaxValue,
                // so the casts to wire widths never wrap.
                m.Lines.Add(new ScoreLine
                {
                    Id = e.Id,
                    Name = e.Name,
                    TodayWins = Clamp16(e.TodayWins),
                    TodayPlayed = Clamp16(e.TodayPlayed),
                    TotalWins = Clamp16(e.TotalWins),
                    BestReactionMs = (short)Math.Min(short.MaxValue, e.BestReactionMs),
                });
            }
            return m;
        }

        /// <summary>
        /// Example: 70000 becomes 65535 and -3 becomes 0, where a bare cast would give 4464 and
        /// 65533.
        /// </summary>
        private static ushort Clamp16(int v) => (ushort)Math.Max(0, Math.Min(ushort.MaxValue, v));
    }

    public sealed class EndSessionMsg : Message
    {
        public override MsgKind Kind => MsgKind.EndSession;
        public EndReason Reason;

        internal override void Write(PacketWriter w) => w.Byte((byte)Reason);
        /// <summary>
        /// The body is the single reason byte.
        /// </summary>
        internal override void Read(PacketReader r) => Reason = (EndReason)r.Byte();
    }
}
