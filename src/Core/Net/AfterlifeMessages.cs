/*
 * Defines the arcade's network messages. Each subclass reports its MsgKind and serializes its
 * public fields through PacketWriter, then reads them back through PacketReader. The byte layout
 * is only the sequence of calls, so each Write and its Read must visit the same fields in the same
 * order with the same widths. Writers throw ArgumentOutOfRangeException before emitting anything
 * when a list or payload is over its cap. Readers pass the same cap to r.Count and throw
 * PacketFormatException when an enum or flag byte is outside the values they accept.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>Base for the arcade message family.</summary>
    public abstract class Message
    {
        public abstract MsgKind Kind { get; }
        internal abstract void Write(PacketWriter w);
        internal abstract void Read(PacketReader r);
    }

    public sealed class HelloMsg : Message
    {
        public override MsgKind Kind { get { return MsgKind.Hello; } }
        internal override void Write(PacketWriter w) { w.String(ModVersion, 32); }
        internal override void Read(PacketReader r) { ModVersion = r.String(); }
        public string ModVersion = "";
    }

    public sealed class WelcomeMsg : Message
    {
        public override MsgKind Kind { get { return MsgKind.Welcome; } }
        internal override void Write(PacketWriter w) { w.String(HostVersion, 32); }
        internal override void Read(PacketReader r) { HostVersion = r.String(); }
        public string HostVersion = "";
    }

    public sealed class RejectMsg : Message
    {
        public override MsgKind Kind { get { return MsgKind.Reject; } }
        /// <summary>
        /// Read casts whatever byte arrives to RejectReason, so the reason is not checked against
        /// known values here.
        /// </summary>
        internal override void Write(PacketWriter w) { w.Byte((byte)Reason); w.Byte(HostProtocol); }
        internal override void Read(PacketReader r) { Reason = (RejectReason)r.Byte(); HostProtocol = r.Byte(); }
        public RejectReason Reason;
        public byte HostProtocol;
    }

    public sealed class JoinMsg : Message
    {
        public override MsgKind Kind { get { return MsgKind.Join; } }
        internal override void Write(PacketWriter w) { w.Bool(OptedIn); }
        internal override void Read(PacketReader r) { OptedIn = r.Bool(); }
        public bool OptedIn;
    }

    public sealed class LeaveMsg : Message
    {
        public override MsgKind Kind { get { return MsgKind.Leave; } }
        /// <summary>
        /// LeaveMsg has an empty body; its Kind alone carries the meaning.
        /// </summary>
        internal override void Write(PacketWriter w) { }
        internal override void Read(PacketReader r) { }
    }

    public sealed class VoteMsg : Message
    {
        public override MsgKind Kind { get { return MsgKind.Vote; } }
        internal override void Write(PacketWriter w) { w.Byte((byte)Game); }
        internal override void Read(PacketReader r)
        {
            Game = (GameId)r.Byte();
            // The game byte is validated after the cast, so an unknown id throws instead of
            // producing a vote for a game that does not exist.
            if (!Games.IsKnown(Game)) throw new PacketFormatException("unknown game " + (byte)Game);
        }
        public GameId Game;
    }

    public sealed class RosterMsg : Message
    {
        public Lobby.LobbyPhase Phase;
        public long PhaseEndsAtMs;
        public GameId Game;
        public byte MatchId;
        public byte MinPlayers;
        public byte EnabledGamesMask;
        public const int MaxMembers = 32;
        public List<RosterEntry> Members = new List<RosterEntry>();

        public override MsgKind Kind { get { return MsgKind.Roster; } }

        internal override void Write(PacketWriter w)
        {
            // The check runs before the first byte is written, so an oversized roster throws
            // without emitting part of a message. The count is later written as one byte, which 32
            // always fits.
            if (Members.Count > MaxMembers) throw new ArgumentOutOfRangeException(nameof(Members));
            w.Byte((byte)Phase);
            w.Long(PhaseEndsAtMs);
            w.Byte((byte)Game);
            w.Byte(MatchId);
            w.Byte(MinPlayers);
            w.Byte(EnabledGamesMask);
            // The member count goes ahead of the entries so Read can size the list and know how
            // many entries to consume.
            w.Byte((byte)Members.Count);
            foreach (RosterEntry e in Members)
            {
                w.ULong(e.Id);
                w.String(e.Name, 48);
                w.Byte((byte)e.Flags);
                w.Byte((byte)e.Vote);
            }
        }

        internal override void Read(PacketReader r)
        {
            Phase = (Lobby.LobbyPhase)r.Byte();
            // Only phase bytes 0 through 5 are accepted; for example, a byte of 6 throws before
            // any further field is read.
            if ((byte)Phase > 5) throw new PacketFormatException("bad phase");
            PhaseEndsAtMs = r.Long();
            Game = (GameId)r.Byte();
            MatchId = r.Byte();
            MinPlayers = r.Byte();
            EnabledGamesMask = r.Byte();
            // Read caps the count at MaxMembers, the same limit Write enforces, so a valid
            // writer's output always reads back.
            int n = r.Count(MaxMembers);
            Members = new List<RosterEntry>(n);
            for (int i = 0; i < n; ++i)
            {
                // Object initializers evaluate in textual order, so the reads run Id, Name, Flags,
                // Vote, matching the order Write uses. Reordering these members would break the
                // layout.
                var e = new RosterEntry { Id = r.ULong(), Name = r.String(), Flags = (RosterFlags)r.Byte(), Vote = (GameId)r.Byte() };
                // Only the low three flag bits may be set; for example, 0b101 passes and 0b1000
                // throws. The vote byte is not validated here.
                if (((byte)e.Flags & ~7) != 0)
                {
                    throw new PacketFormatException("bad roster flags");
                }
                Members.Add(e);
            }
        }
    }

    public sealed class MoveInputMsg : Message
    {
        public byte MatchId;
        public ushort Seq;
        public Dir Dir;
        public override MsgKind Kind { get { return MsgKind.MoveInput; } }

        internal override void Write(PacketWriter w)
        {
            w.Byte(MatchId);
            w.UShort(Seq);
            w.Byte((byte)Dir);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Seq = r.UShort();
            Dir = (Dir)r.Byte();
            // Direction bytes that DirExt.IsMove does not accept are rejected.
            if (!DirExt.IsMove(Dir)) throw new PacketFormatException("bad direction");
        }
    }
    public sealed class QteAnswerMsg : Message
    {
        public byte MatchId;
        public byte Round;
        public short ReactionMs;
        public Qte.QteKey Key;

        public override MsgKind Kind { get { return MsgKind.QteAnswer; } }

        internal override void Write(PacketWriter w)
        {
            w.Byte(MatchId);
            w.Byte(Round);
            w.Short(ReactionMs);
            w.Byte((byte)Key);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Round = r.Byte();
            ReactionMs = r.Short();
            Key = (Qte.QteKey)r.Byte();
            // QteRules.IsKey accepts only key bytes 1 through 5, so any other key value throws.
            if (!Qte.QteRules.IsKey(Key)) throw new PacketFormatException("bad key");
        }
    }
    public sealed class RoundPromptMsg : Message
    {
        public byte MatchId;
        public byte Round;
        public byte MaxRounds;
        public long StartAtMs;
        public ushort ShowMs;
        public ushort AnswerMs;
        /// <summary>Game specific prompt bytes, opaque to this class. At most 200.</summary>
        public byte[] Payload = Array.Empty<byte>();

        public override MsgKind Kind { get { return MsgKind.RoundPrompt; } }

        /// <summary>The prompt as a game's own type, for the view that shows it.</summary>
        public Core.Rounds.RoundPrompt ToPrompt()
        {
            // MatchId and MaxRounds are not carried over. Payload is assigned by reference, so the
            // prompt and this message share one array.
            return new Core.Rounds.RoundPrompt
            {
                Round = Round, StartAtMs = StartAtMs, ShowMs = ShowMs, AnswerMs = AnswerMs, Payload = Payload,
            };
        }

        internal override void Write(PacketWriter w)
        {
            // The payload length is written as a single byte, so this cap must stay at or below
            // 255 for the length to round-trip.
            if (Payload.Length > Core.Rounds.RoundPrompt.MaxPayload) throw new ArgumentOutOfRangeException(nameof(Payload));
            w.Byte(MatchId);
            w.Byte(Round);
            w.Byte(MaxRounds);
            w.Long(StartAtMs);
            w.UShort(ShowMs);
            w.UShort(AnswerMs);
            // The length byte goes ahead of the raw bytes so Read knows how many bytes to take.
            w.Byte((byte)Payload.Length);
            w.Bytes(Payload, 0, Payload.Length);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Round = r.Byte();
            MaxRounds = r.Byte();
            StartAtMs = r.Long();
            ShowMs = r.UShort();
            AnswerMs = r.UShort();
            // r.Count runs first as the argument, so the length byte is consumed and checked
            // against the same cap before the payload bytes are read.
            Payload = r.Bytes(r.Count(Core.Rounds.RoundPrompt.MaxPayload));
        }
    }

    public sealed class RoundAnswerMsg : Message
    {
        /// <summary>
        /// The same cap bounds answers on the wire and, in RoundSim.Submit, answers the host will
        /// accept.
        /// </summary>
        public const int MaxPayload = 64;
        public byte MatchId;
        public byte Round;
        /// <summary>Client-measured answer time.</summary>
        public ushort AnswerMs;
        public byte[] Payload = Array.Empty<byte>();

        public override MsgKind Kind { get { return MsgKind.RoundAnswer; } }

        internal override void Write(PacketWriter w)
        {
            // Oversized answers throw here. The length is then sent as one byte ahead of the
            // payload, mirroring RoundPromptMsg.
            if (Payload.Length > MaxPayload) throw new ArgumentOutOfRangeException(nameof(Payload));
            w.Byte(MatchId);
            w.Byte(Round);
            w.UShort(AnswerMs);
            w.Byte((byte)Payload.Length);
            w.Bytes(Payload, 0, Payload.Length);
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Round = r.Byte();
            AnswerMs = r.UShort();
            Payload = r.Bytes(r.Count(MaxPayload));
        }
    }

    public sealed class RoundResultMsg : Message
    {
        public byte MatchId;
        public byte Round;
        public short Truth;
        public RoundResultLine[] Lines = Array.Empty<RoundResultLine>();

        public override MsgKind Kind { get { return MsgKind.RoundResult; } }

        internal override void Write(PacketWriter w)
        {
            // The cap of 8 lines matches the 8-player ceiling the round simulations enforce, and
            // Read uses the same bound.
            if (Lines.Length > 8) throw new ArgumentOutOfRangeException(nameof(Lines));
            w.Byte(MatchId);
            w.Byte(Round);
            w.Short(Truth);
            w.Byte((byte)Lines.Length);
            foreach (RoundResultLine l in Lines)
            {
                w.Short(l.Points);
                w.Short(l.Total);
                // The two booleans are packed into one byte, with Alive in bit 0 and Correct in
                // bit 1. For example, alive but wrong gives 1, and alive and correct gives 3.
                w.Byte((byte)((l.Alive ? 1 : 0) | (l.Correct ? 2 : 0)));
                w.Short(l.Detail);
            }
        }

        internal override void Read(PacketReader r)
        {
            MatchId = r.Byte();
            Round = r.Byte();
            Truth = r.Short();
            int n = r.Count(8);
            Lines = new RoundResultLine[n];
            for (int i = 0; i < n; ++i)
            {
                // Points and Total are read before the flags byte, and Detail after it, matching
                // the order Write uses.
                var l = new RoundResultLine { Points = r.Short(), Total = r.Short() };
                byte flags = r.Byte();
                // Any bit above the two low ones is rejected; for example, a flags byte of 4
                // throws, while 3 decodes as alive and correct.
                if ((flags & ~0b11) != 0) throw new PacketFormatException("bad round line flags");
                l.Alive = (flags & 1) != 0;
                l.Correct = (flags & 2) != 0;
                l.Detail = r.Short();
                Lines[i] = l;
            }
        }
    }
}
