using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Side;

namespace AfterlifeArcade.Core.Net;

/// <summary>One haunt that landed, and how it turned out.
///
/// <para>Wire: haunt byte | caster byte | target byte | phrase byte | result
/// byte | cooldown ushort.</para>
/// </summary>
public sealed class HauntFxMsg : Message
{
    public override MsgKind Kind => MsgKind.HauntFx;

    public HauntKind Haunt;
    public byte From;
    public byte Target;
    /// <summary>Index of the phrase shown for this haunt.</summary>
    public byte Phrase;
    public HauntResult Result;
    public ushort CooldownS;

    /// <summary>
    /// The field order here must match Read exactly, because nothing on the wire marks where one
    /// field ends.
    /// </summary>
    internal override void Write(PacketWriter w)
    {
        w.Byte((byte)Haunt);
        w.Byte(From);
        w.Byte(Target);
        w.Byte(Phrase);
        w.Byte((byte)Result);
        w.UShort(CooldownS);
    }

    internal override void Read(PacketReader r)
    {
        Haunt = (HauntKind)r.Byte();
        From = r.Byte();
        Target = r.Byte();
        Phrase = r.Byte();
        Result = (HauntResult)r.Byte();
        CooldownS = r.UShort();
        // Validation runs only after all six fields are read, so a rejected packet has still been
        // consumed in full. Results above 4 are refused.
        if (!Haunts.IsKind(Haunt) || (byte)Result > 4)
            throw new PacketFormatException("bad haunt fx");
    }
}
