/*
 * Exposes the protocol format version and a default mod version string for reporting.
 */
namespace AfterlifeArcade.Core
{
    public static class CoreInfo
    {
        /// <summary>
        /// This is a const, so its value is compiled into every caller.
        /// </summary>
        public const int FormatVersion = Net.Protocol.Version;

        public static string Describe()
        {
            return "AfterlifeArcade.Core protocol v" + FormatVersion;
        }
    }

    public static class ArcadeProtocol
    {
        /// <summary>The mod version a host reports by default.</summary>
        public const string Version = "0.7.1";
    }
}
