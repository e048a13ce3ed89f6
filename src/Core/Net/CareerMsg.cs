/*
 * Writes a one-byte line count, then each career line's fields at fixed widths in a set order.
 * Read takes the fields back in the same order.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;

namespace AfterlifeArcade.Core.Net;

/// <summary>The host's career summary: one <see cref="CareerLine"/> per
/// player.</summary>
public sealed class CareerMsg : Message
{
    public override MsgKind Kind => MsgKind.Career;

    /// <summary>Protocol bound on the line count.</summary>
    public const int MaxRows = 32;

    public List<CareerLine> Lines = new();

    internal override void Write(PacketWriter w)
    {
        // The count is sent as a single byte, so more than MaxRows lines throws before anything is
        // written.
        if (Lines.Count > MaxRows) throw new ArgumentOutOfRangeException(nameof(Lines));
        w.Byte((byte)Lines.Count);
        foreach (CareerLine line in Lines)
        {
            w.Byte(line.Slot);
            w.String(line.Name, 48);
            w.UShort(line.Rounds);
            w.UShort(line.Survived);
            w.UShort(line.Deaths);
            w.UShort(line.Revived);
            // Negative Scrap and EctoEarned values are sent as 0 because the wire field is
            // unsigned.
            w.UInt((uint)Math.Max(0, line.Scrap));
            w.UShort(line.GamesWon);
            w.UShort(line.BingoLines);
            w.UInt((uint)Math.Max(0, line.EctoEarned));
            w.Byte((byte)line.TopKiller);
            w.UShort(line.TopKillerCount);
        }
    }

    internal override void Read(PacketReader r)
    {
        // The read count is bounded by MaxRows, the same limit the writer enforces.
        int n = r.Count(MaxRows);
        Lines = new List<CareerLine>(n);
        for (int i = 0; i < n; i++)
        {
            // Unsigned values above int.MaxValue are clamped to int.MaxValue when read back into
            // the int fields.
            var l = new CareerLine
            {
                Slot = r.Byte(),
                Name = r.String(),
                Rounds = r.UShort(),
                Survived = r.UShort(),
                Deaths = r.UShort(),
                Revived = r.UShort(),
                Scrap = (int)Math.Min(int.MaxValue, r.UInt()),
                GamesWon = r.UShort(),
                BingoLines = r.UShort(),
                EctoEarned = (int)Math.Min(int.MaxValue, r.UInt()),
                TopKiller = (KillerTag)r.Byte(),
                TopKillerCount = r.UShort(),
            };
            // An unknown tag folds in as Unknown.
            if (!KillerTags.IsKnown(l.TopKiller)) l.TopKiller = KillerTag.Unknown;
            Lines.Add(l);
        }
    }
}
