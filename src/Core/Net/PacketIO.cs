/*
 * Provides the little-endian byte writer and reader that every message body is built on, plus the
 * exception the decoders throw. The writer grows a private buffer, and ToArray copies out exactly
 * the bytes written. The reader walks a caller's array with a cursor and throws
 * PacketFormatException, not an index error, when data runs short. Strings use a one-byte length
 * prefix on both sides, so at most 255 UTF-8 bytes travel.
 */
using System;
using System.Text;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>A decode failure the caller must treat as hostile or truncated.</summary>
    public sealed class PacketFormatException : Exception
    {
        public PacketFormatException(string message) : base(message) { }
    }

    /// <summary>Little-endian binary writer. Single-use; call ToArray once.</summary>
    public sealed class PacketWriter
    {
        private byte[] _buf;
        private int _len;

        /// <summary>
        /// The floor of eight keeps the capacity nonzero, which Ensure's doubling needs in order to
        /// grow.
        /// </summary>
        public PacketWriter(int capacity = 64) { _buf = new byte[Math.Max(8, capacity)]; }

        public int Length => _len;

        public void Byte(byte v) { Ensure(1); _buf[_len++] = v; }
        public void Bool(bool v) => Byte(v ? (byte)1 : (byte)0);
        /// <summary>
        /// Low byte first: 0x1234 is written as 0x34 and then 0x12.
        /// </summary>
        public void UShort(ushort v) { Ensure(2); _buf[_len++] = (byte)v; _buf[_len++] = (byte)(v >> 8); }
        /// <summary>
        /// Reinterprets the bits, so -1 goes out as 0xFFFF.
        /// </summary>
        public void Short(short v) => UShort((ushort)v);
        public void UInt(uint v) { Ensure(4); for (int i = 0; i < 4; i++) _buf[_len++] = (byte)(v >> (8 * i)); }
        public void ULong(ulong v) { Ensure(8); for (int i = 0; i < 8; i++) _buf[_len++] = (byte)(v >> (8 * i)); }
        public void Long(long v) => ULong((ulong)v);

        /// <summary>Byte count then UTF-8. Truncates at a character boundary if too long.</summary>
        public void String(string s, int maxBytes = 64)
        {
            // The prefix is a single byte, so no string can claim more than 255 bytes.
            if (maxBytes > 255) maxBytes = 255;
            if (s == null) s = "";
            byte[] u = Encoding.UTF8.GetBytes(s);
            int n = u.Length;
            if (n > maxBytes)
            {
                // Steps back over UTF-8 continuation bytes so the cut lands before a lead byte.
                // For example, "é" (two bytes) with maxBytes 1 gives n = 0 and an empty string.
                n = maxBytes;
                while (n > 0 && (u[n] & 0xC0) == 0x80) n--;   // don't split a code point
            }
            Byte((byte)n);
            Ensure(n);
            Buffer.BlockCopy(u, 0, _buf, _len, n);
            _len += n;
        }

        /// <summary>Raw bytes, no length prefix (the count was written separately).</summary>
        public void Bytes(byte[] data, int offset, int count) { Ensure(count); Buffer.BlockCopy(data, offset, _buf, _len, count); _len += count; }

        /// <summary>
        /// Copies only the written bytes, so the spare capacity is never sent.
        /// </summary>
        public byte[] ToArray() { byte[] o = new byte[_len]; Buffer.BlockCopy(_buf, 0, o, 0, _len); return o; }

        private void Ensure(int n)
        {
            if (_len + n <= _buf.Length) return;
            // Doubles until the request fits: a 64-byte buffer holding 60 bytes and asked for 10
            // more grows to 128.
            int cap = _buf.Length * 2;
            while (cap < _len + n) cap *= 2;
            Array.Resize(ref _buf, cap);
        }
    }

    /// <summary>Little-endian binary reader over a byte[]. Throws on truncation/overrun.</summary>
    public sealed class PacketReader
    {
        private readonly byte[] _data;
        private int _pos;

        /// <summary>
        /// Reading starts at offset, which lets Protocol skip the three-byte header.
        /// </summary>
        public PacketReader(byte[] data, int offset = 0) { _data = data ?? throw new ArgumentNullException(nameof(data)); _pos = offset; }

        public int Remaining => _data.Length - _pos;
        public int Position => _pos;

        public byte Byte() { Need(1); return _data[_pos++]; }
        /// <summary>
        /// Any byte other than 0 or 1 is refused, so each bool has exactly one encoding.
        /// </summary>
        public bool Bool() { byte b = Byte(); if (b > 1) throw new PacketFormatException("bool out of range: " + b); return b == 1; }
        public ushort UShort() { Need(2); ushort v = (ushort)(_data[_pos] | (_data[_pos + 1] << 8)); _pos += 2; return v; }
        public short Short() => (short)UShort();
        public uint UInt() { Need(4); uint v = 0; for (int i = 0; i < 4; i++) v |= (uint)_data[_pos++] << (8 * i); return v; }
        public ulong ULong() { Need(8); ulong v = 0; for (int i = 0; i < 8; i++) v |= (ulong)_data[_pos++] << (8 * i); return v; }
        public long Long() => (long)ULong();

        /// <summary>UTF-8, byte-length prefixed. Invalid UTF-8 raises (hostile input).</summary>
        public string String()
        {
            int n = Byte();
            Need(n);
            string s;
            // The strict encoding throws on invalid sequences, and that ArgumentException-derived
            // error is rethrown as a format failure. The cursor moves only after decoding
            // succeeds.
            try { s = new UTF8Encoding(false, true).GetString(_data, _pos, n); }
            catch (ArgumentException ex) { throw new PacketFormatException("invalid UTF-8: " + ex.Message); }
            _pos += n;
            return s;
        }

        public byte[] Bytes(int count)
        {
            // A negative length throws a format error before any allocation or copy.
            if (count < 0) throw new PacketFormatException("negative length");
            Need(count);
            byte[] b = new byte[count];
            Buffer.BlockCopy(_data, _pos, b, 0, count);
            _pos += count;
            return b;
        }

        /// <summary>Count prefix checked against a cap (list bombs are refused before allocating).</summary>
        public int Count(int max)
        {
            // The count is one byte, so it is 0..255 before the cap applies.
            int n = Byte();
            if (n > max) throw new PacketFormatException("count " + n + " > " + max);
            return n;
        }

        /// <summary>Every message decoder must be exactly consumed: trailing bytes are a bug or an attack.</summary>
        public void ExpectEnd()
        {
            // Protocol calls this after Read, so a body with leftover bytes counts as Malformed.
            if (_pos != _data.Length) throw new PacketFormatException((_data.Length - _pos) + " trailing bytes");
        }

        private void Need(int n)
        {
            // Also rejects a negative n. Every typed read calls this before touching _data.
            if (n < 0 || _pos + n > _data.Length)
                throw new PacketFormatException("truncated: need " + n + " at " + _pos + " of " + _data.Length);
        }
    }
}
