using System;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Events;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>Envelope framing: [magic][version][kind][body]. Everything a client sends is validated on
    /// the host against what that sender is allowed to send and the state it is in.</summary>
    public static class Protocol
    {
        /// <summary>
        /// This is the first header byte. Data that does not start with it is reported as BadMagic
        /// before the version or kind is read.
        /// </summary>
        public const byte Magic = 0xA7;
        /// <summary>
        /// Peers on another version are refused for every kind except Reject, so this must change
        /// whenever any message layout changes.
        /// </summary>
        public const byte Version = 5;
        public const int MaxPacketBytes = 4096;

        /// <summary>Kinds below 20 travel client → host.</summary>
        public static bool IsClientToHost(MsgKind k) => (byte)k >= 1 && (byte)k < 20;

        /// <summary>
        /// The header is always three bytes, matching the offset TryBody starts reading the body
        /// from.
        /// </summary>
        public static byte[] Encode(Message m)
        {
            PacketWriter w = new PacketWriter(64);
            w.Byte(Magic);
            w.Byte(Version);
            w.Byte((byte)m.Kind);
            m.Write(w);
            return w.ToArray();
        }

        /// <summary>Decodes a packet and also surfaces the remote version on a mismatch so the host
        /// can name it in the Reject (an out-of-date peer needs to know *what* to update to, not just that it must).</summary>
        public static DecodeResult TryDecode(byte[] data, out Message message, out byte remoteVersion)
        {
            message = null;
            remoteVersion = 0;
            // Anything shorter than the three header bytes cannot hold a packet.
            if (data == null || data.Length < 3) return DecodeResult.Malformed;
            if (data.Length > MaxPacketBytes) return DecodeResult.Malformed;   // before any parsing
            if (data[0] != Magic) return DecodeResult.BadMagic;
            // This is set only once the magic matches, so it stays 0 for Malformed and BadMagic.
            remoteVersion = data[1];
            MsgKind kind = (MsgKind)data[2];
            if (remoteVersion != Version)
            {
                // Even a version-mismatched Reject is parsed, so an out-of-date client can actually show
                // what it needs to update to instead of a generic line. Everything else is still refused.
                if (kind == MsgKind.Reject && TryBody(new RejectMsg(), data, out message))
                    return DecodeResult.VersionMismatch;
                // A mismatched Reject whose body fails to parse still reports VersionMismatch, but
                // with no message.
                message = null;
                return DecodeResult.VersionMismatch;
            }

            // A new MsgKind needs a case in Create, or it decodes as UnknownKind.
            Message m = Create(kind);
            if (m == null) return DecodeResult.UnknownKind;
            if (!TryBody(m, data, out message)) return DecodeResult.Malformed;
            return DecodeResult.Ok;
        }

        private static bool TryBody(Message m, byte[] data, out Message message)
        {
            message = null;
            try
            {
                PacketReader r = new PacketReader(data, 3);
                m.Read(r);
                // This runs after Read, so a body with trailing bytes is refused even when every
                // field parsed.
                r.ExpectEnd();
            }
            catch (PacketFormatException)   // anything else is a bug: let it surface
            {
                return false;
            }
            // message is set only on success, so callers never receive a half-read instance.
            message = m;
            return true;
        }

        private static Message Create(MsgKind kind)
        {
            switch (kind)
            {
                case MsgKind.Hello: return new HelloMsg();
                case MsgKind.Join: return new JoinMsg();
                case MsgKind.Leave: return new LeaveMsg();
                case MsgKind.Vote: return new VoteMsg();
                case MsgKind.MoveInput: return new MoveInputMsg();
                case MsgKind.QteAnswer: return new QteAnswerMsg();
                case MsgKind.RoundAnswer: return new RoundAnswerMsg();
                case MsgKind.RoundPrompt: return new RoundPromptMsg();
                case MsgKind.RoundResult: return new RoundResultMsg();
                case MsgKind.Haunt: return new HauntMsg();
                case MsgKind.HauntFx: return new HauntFxMsg();
                case MsgKind.Career: return new CareerMsg();
                case MsgKind.Welcome: return new WelcomeMsg();
                case MsgKind.Reject: return new RejectMsg();
                case MsgKind.Roster: return new RosterMsg();
                case MsgKind.MatchStart: return new MatchStartMsg();
                case MsgKind.TileSnapshot: return new TileSnapshotMsg();
                case MsgKind.QteRound: return new QteRoundMsg();
                case MsgKind.QteRoundResult: return new QteRoundResultMsg();
                case MsgKind.MatchEnd: return new MatchEndMsg();
                case MsgKind.Scoreboard: return new ScoreboardMsg();
                case MsgKind.EndSession: return new EndSessionMsg();
                case MsgKind.PlaceBet: return new PlaceBetMsg();
                case MsgKind.SideRequest: return new SideRequestMsg();
                case MsgKind.BingoCard: return new BingoCardMsg();
                case MsgKind.GameEvent: return new GameEventMsg();
                case MsgKind.BingoWin: return new BingoWinMsg();
                case MsgKind.BetBook: return new BetBookMsg();
                case MsgKind.BetSettled: return new BetSettledMsg();
                default: return null;
            }
        }
    }
}
