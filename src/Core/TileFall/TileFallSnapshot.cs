/*
 * Describes one tick of a grid match as plain data and turns it into bytes and back. Write emits a
 * tick, a flag byte, the grid size, two tile bitmasks, a timer byte per cracking tile, five bytes
 * per player and, for Tag, an IT trailer. Read consumes the same order and throws
 * PacketFormatException for any field that breaks the format. Encode and Decode wrap a single
 * snapshot as a byte array.
 */
using System;
using AfterlifeArcade.Core.Net;

namespace AfterlifeArcade.Core.TileFall;

public struct TileFallPlayerState : IEquatable<TileFallPlayerState>
{
    public byte X;
    public byte Y;
    public bool Alive;
    public ushort LastSeq;
    public bool HasSeq;

    /// <summary>
    /// Two player states are equal only when all five fields match, including the acknowledged
    /// sequence and whether one exists.
    /// </summary>
    public bool Equals(TileFallPlayerState o) =>
        X == o.X && Y == o.Y && Alive == o.Alive && LastSeq == o.LastSeq && HasSeq == o.HasSeq;
    public override bool Equals(object? obj) => obj is TileFallPlayerState o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y, Alive, LastSeq, HasSeq);
}

/// <summary>
/// Full visible state for one tick. Carries every tile rather than diffs, so a
/// lost packet never leaves a client unable to resync. Tag appends the IT state.
/// </summary>
public sealed class TileFallSnapshot
{
    /// <summary>
    /// Encoded as a ushort, so Write refuses values outside 0..65535.
    /// </summary>
    public int Tick;
    public int Width;
    public int Height;
    /// <summary>
    /// Row-major: tile (x, y) sits at index y * Width + x, the order in which the masks and timers
    /// are written.
    /// </summary>
    public TileState[] Tiles = Array.Empty<TileState>();
    /// <summary>Ticks left on cracking tiles; 0 for non-cracking tiles.</summary>
    public byte[] Timers = Array.Empty<byte>();
    public TileFallPlayerState[] Players = Array.Empty<TileFallPlayerState>();
    public bool Finished;

    // --- Tag only ---
    /// <summary>Slot of the IT player, or -1.</summary>
    public int ItSlot = -1;
    /// <summary>Per-slot accumulated IT ticks.</summary>
    public ushort[] ItTicks = Array.Empty<ushort>();
    public bool IsTag => ItTicks.Length != 0;

    public TileState TileAt(int x, int y)
    {
        // Anything off the grid reads as Fallen, so callers treat the border like a hole.
        // TileAt(-1, 0) returns Fallen without touching Tiles.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return TileState.Fallen;
        return Tiles[y * Width + x];
    }

    public int AliveCount()
    {
        int n = 0;
        foreach (var p in Players) if (p.Alive) n++;
        return n;
    }
}

public static class SnapshotCodec
{
    public const int MaxPlayers = 8;

    public static void Write(PacketWriter w, TileFallSnapshot s)
    {
        if (s.Tick < 0 || s.Tick > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(s), "tick out of range");
        if (s.Players.Length > MaxPlayers) throw new ArgumentOutOfRangeException(nameof(s), "too many players");
        // Every tile needs an entry in both arrays, because the masks and timers walk them in
        // step. A 10 by 10 grid needs 100 of each.
        int n = s.Width * s.Height;
        if (s.Tiles.Length != n || s.Timers.Length != n) throw new ArgumentException("tile arrays do not match width*height");

        w.UShort((ushort)s.Tick);
        w.Byte((byte)((s.Finished ? 1 : 0) | (s.IsTag ? 2 : 0)));
        w.Byte((byte)s.Width);
        w.Byte((byte)s.Height);
        // Each mask takes (n + 7) / 8 bytes; for 100 tiles that is 13 bytes per mask.
        WriteMask(w, s.Tiles, TileState.Fallen);
        WriteMask(w, s.Tiles, TileState.Cracking);
        // Only cracking tiles send a timer, in ascending index order, so Read can pair each timer
        // with its bit in the cracking mask.
        for (int i = 0; i < n; i++)
            if (s.Tiles[i] == TileState.Cracking) w.Byte(s.Timers[i]);

        w.Byte((byte)s.Players.Length);
        foreach (var p in s.Players)
        {
            w.Byte(p.X);
            w.Byte(p.Y);
            // Bit 0 is Alive and bit 1 is HasSeq, the layout Read unpacks.
            w.Byte((byte)((p.Alive ? 1 : 0) | (p.HasSeq ? 2 : 0)));
            w.UShort(p.LastSeq);
        }
        if (s.IsTag)
        {
            if (s.ItTicks.Length != s.Players.Length) throw new ArgumentException("ItTicks does not match the players");
            // 255 stands for no IT player, because -1 does not fit in a byte.
            w.Byte(s.ItSlot < 0 ? (byte)255 : (byte)s.ItSlot);
            foreach (var t in s.ItTicks) w.UShort(t);
        }
    }

    public static TileFallSnapshot Read(PacketReader r)
    {
        var s = new TileFallSnapshot { Tick = r.UShort() };
        byte flags = r.Byte();
        // Only bit 0 (Finished) and bit 1 (Tag) are defined; any other bit rejects the packet.
        if ((flags & ~0b11) != 0) throw new PacketFormatException("unknown snapshot flags " + flags);
        s.Finished = (flags & 1) != 0;

        int width = r.Byte(), height = r.Byte();
        if (width < 3 || width > 32 || height < 3 || height > 32)
            throw new PacketFormatException("bad grid size");
        s.Width = width;
        s.Height = height;
        int n = width * height;

        bool[] fallen = ReadMask(r, n), cracking = ReadMask(r, n);
        s.Tiles = new TileState[n];
        s.Timers = new byte[n];
        for (int i = 0; i < n; i++)
        {
            // A tile cannot be in both masks. A tile in neither keeps the default TileState value
            // of the new array.
            if (fallen[i] && cracking[i]) throw new PacketFormatException("tile " + i + " both fallen and cracking");
            if (fallen[i]) s.Tiles[i] = TileState.Fallen;
            else if (cracking[i]) s.Tiles[i] = TileState.Cracking;
        }
        for (int i = 0; i < n; i++)
            if (s.Tiles[i] == TileState.Cracking)
            {
                s.Timers[i] = r.Byte();
                if (s.Timers[i] == 0) throw new PacketFormatException("cracking tile with zero timer");
            }

        int count = r.Count(MaxPlayers);
        s.Players = new TileFallPlayerState[count];
        for (int i = 0; i < count; i++)
        {
            var p = new TileFallPlayerState { X = r.Byte(), Y = r.Byte() };
            byte f = r.Byte();
            if ((f & ~0b11) != 0) throw new PacketFormatException("unknown player flags " + f);
            p.Alive = (f & 1) != 0;
            p.HasSeq = (f & 2) != 0;
            p.LastSeq = r.UShort();
            // Coordinates must index the grid just read, so lookups at a player's cell stay in
            // bounds.
            if (p.X >= width || p.Y >= height) throw new PacketFormatException("player outside grid");
            s.Players[i] = p;
        }
        if ((flags & 2) != 0)
        {
            byte it = r.Byte();
            // Apart from 255, which maps back to -1, the IT slot must name one of the players read
            // above.
            if (it != 255 && it >= count) throw new PacketFormatException("IT slot outside the players");
            s.ItSlot = it == 255 ? -1 : it;
            s.ItTicks = new ushort[count];
            for (int i = 0; i < count; i++) s.ItTicks[i] = r.UShort();
        }
        return s;
    }

    public static byte[] Encode(TileFallSnapshot s)
    {
        var w = new PacketWriter(96);
        Write(w, s);
        return w.ToArray();
    }

    public static TileFallSnapshot Decode(byte[] data)
    {
        var r = new PacketReader(data);
        var s = Read(r);
        r.ExpectEnd();
        return s;
    }

    /// <summary>
    /// Bits fill least significant first: tile i goes to byte i / 8, bit i % 8, so tile 10 is bit 2
    /// of byte 1. Bits past the last tile stay zero.
    /// </summary>
    public static void WriteMask(PacketWriter w, TileState[] tiles, TileState state)
    {
        int bytes = (tiles.Length + 7) / 8;
        for (int b = 0; b < bytes; b++)
        {
            byte v = 0;
            for (int bit = 0; bit < 8; bit++)
            {
                int i = b * 8 + bit;
                if (i < tiles.Length && tiles[i] == state) v |= (byte)(1 << bit);
            }
            w.Byte(v);
        }
    }

    public static bool[] ReadMask(PacketReader r, int n)
    {
        var mask = new bool[n];
        int bytes = (n + 7) / 8;
        for (int b = 0; b < bytes; b++)
        {
            byte v = r.Byte();
            for (int bit = 0; bit < 8; bit++)
            {
                int i = b * 8 + bit;
                bool set = (v & (1 << bit)) != 0;
                if (i < n) mask[i] = set;
                else if (set) throw new PacketFormatException("padding bit set in mask");
            }
        }
        return mask;
    }
}
