namespace AfterlifeArcade.Core
{
    public static class CoreInfo
    {
        /// <summary>
        /// Reported in the load log line through Describe.
        /// </summary>
        public const int FormatVersion = 5;

        public static string Describe()
        {
            return "AfterlifeArcade.Core protocol v" + FormatVersion;
        }
    }
}
