// Stand-in for BepInEx.Logging: a named log source that prints one line per message to the console
// in BepInEx's console format, "[Info   :SourceName] text".
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>Every formatted line from every source, for the host program and tests.</summary>
        public static event Action<string>? LineLogged;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                LineLogged?.Invoke(line);
            }
        }
    }
}
