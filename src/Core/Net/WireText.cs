using System;

namespace AfterlifeArcade.Core.Net
{
    /// <summary>Encodes packets as printable text so they can travel in a free-text lobby message.
    /// Base64 is a third larger than the raw bytes.</summary>
    public static class WireText
    {
        /// <summary>The longest text accepted as a packet.</summary>
        public const int MaxChars = 8192;

        public static string Encode(byte[] packet) => Convert.ToBase64String(packet);

        /// <summary>False on anything that is not our base64: normal chat travels through the same message.</summary>
        public static bool TryDecode(string text, out byte[] packet)
        {
            packet = Array.Empty<byte>();
            // 8192 base64 characters decode to at most 6144 bytes, which is more than
            // Protocol.MaxPacketBytes (4096).
            if (string.IsNullOrEmpty(text) || text.Length > MaxChars) return false;
            try
            {
                // Success only means the text is base64. A short word such as "abcd" decodes too.
                packet = Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;  // an ordinary chat message, delivered untouched
            }
        }
    }
}
