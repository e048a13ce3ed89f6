using BepInEx.Logging;

namespace Lc.Common
{
    /// <summary>
    /// The plug-in's log. Lines go to the BepInEx source handed to <see cref="LogBepInEx.Init"/>;
    /// before that, to the console.
    /// </summary>
    public static class Log
    {
        private static readonly HashSet<string> OnceKeys = new HashSet<string>();

        internal static ManualLogSource? Source;

        /// <summary>
        /// The config's debug switch. Callers gate their own chatty lines on their config; here it
        /// only makes <see cref="ReflectionGuard"/> print every failure with its stack trace.
        /// </summary>
        public static bool DebugEnabled { get; set; }

        public static void Info(string msg)
        {
            if (Source != null) Source.LogInfo(msg);
            else Console.WriteLine("[Info   ] " + msg);
        }

        public static void Warn(string msg)
        {
            if (Source != null) Source.LogWarning(msg);
            else Console.WriteLine("[Warning] " + msg);
        }

        public static void Error(string msg)
        {
            if (Source != null) Source.LogError(msg);
            else Console.WriteLine("[Error  ] " + msg);
        }

        /// <summary>Logs only the first message for <paramref name="key"/> in this process.</summary>
        public static void WarnOnce(string key, string msg)
        {
            if (OnceKeys.Add(key)) Warn(msg);
        }

        /// <summary>Logs only the first message for <paramref name="key"/> in this process.</summary>
        public static void ErrorOnce(string key, string msg)
        {
            if (OnceKeys.Add(key)) Error(msg);
        }
    }

    public static class LogBepInEx
    {
        /// <summary>Routes <see cref="Log"/> to the plug-in's BepInEx logger.</summary>
        public static void Init(ManualLogSource source)
        {
            Log.Source = source;
        }
    }
}
