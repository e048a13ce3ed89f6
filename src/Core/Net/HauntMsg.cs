/*
 * Carries a client's haunt request as three bytes, kind then target slot then phrase, and Read
 * consumes them in that same order. Only the kind is validated here; target and phrase arrive as
 * raw bytes.
 */
using System;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Side;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>Client → host: send this dead haunt.</summary>
    public sealed class HauntMsg : Message
    {
        public override MsgKind Kind => MsgKind.Haunt;
        public HauntKind Haunt;
        /// <summary>Target slot.</summary>
        public byte Target;
        public byte Phrase;

        internal override void Write(PacketWriter w)
        {
            w.Byte((byte)Haunt);
            w.Byte(Target);
            w.Byte(Phrase);
        }

        internal override void Read(PacketReader r)
        {
            Haunt = (HauntKind)r.Byte();
            Target = r.Byte();
            Phrase = r.Byte();
            // An unknown kind throws PacketFormatException, so Protocol's TryBody reports the
            // whole packet as Malformed.
            if (!Haunts.IsKind(Haunt)) throw new PacketFormatException("bad haunt");
        }
    }
}
