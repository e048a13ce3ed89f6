using System.Reflection;

namespace Lc.Common
{
    /// <summary>
    /// Runs code that touches the game, other mods or reflection under a feature key. A throw is
    /// caught and logged, and the caller gets its fallback. After <see cref="MaxFailures"/> throws
    /// in this process the key is switched off: its bodies are skipped until the game restarts.
    /// </summary>
    public static class ReflectionGuard
    {
        /// <summary>Failures, counted over the whole process, that switch a key off.</summary>
        public const int MaxFailures = 5;

        private static readonly Dictionary<string, int> Failures = new Dictionary<string, int>();
        private static readonly HashSet<string> Disabled = new HashSet<string>();

        public static bool IsEnabled(string feature) => !Disabled.Contains(feature);

        /// <summary>Switches <paramref name="feature"/> off; the reason is logged the first time.</summary>
        public static void Disable(string feature, string reason)
        {
            if (Disabled.Add(feature))
                Log.Warn("AfterlifeArcade: feature " + feature + " switched off: " + reason);
        }

        public static void Run(string feature, Action body)
        {
            if (Disabled.Contains(feature)) return;
            try { body(); }
            catch (Exception e) { Fail(feature, e); }
        }

        public static T Run<T>(string feature, Func<T> body, T fallback = default!)
        {
            if (Disabled.Contains(feature)) return fallback;
            try { return body(); }
            catch (Exception e)
            {
                Fail(feature, e);
                return fallback;
            }
        }

        /// <summary>
        /// Finds a type by full name in the loaded assemblies, only in the one named
        /// <paramref name="assemblyHint"/> when given. A miss switches the feature off.
        /// </summary>
        public static Type? FindType(string fullName, string feature, string? assemblyHint)
        {
            if (Disabled.Contains(feature)) return null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assemblyHint != null
                    && !string.Equals(asm.GetName().Name, assemblyHint, StringComparison.OrdinalIgnoreCase)) continue;
                Type? type = asm.GetType(fullName, false);
                if (type != null) return type;
            }
            Disable(feature, "type " + fullName + " not found");
            return null;
        }

        /// <summary>
        /// A static or instance method, public or not, with exactly these parameter types. A null
        /// type (already reported by <see cref="FindType"/>) gives null; a missing method switches
        /// the feature off.
        /// </summary>
        public static MethodInfo? Method(Type? type, string name, Type[] parameterTypes, string feature)
        {
            if (type == null || Disabled.Contains(feature)) return null;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            MethodInfo? method = type.GetMethod(name, flags, null, parameterTypes, null);
            if (method == null)
                Disable(feature, "method " + type.FullName + "." + name + "(" + string.Join(", ", parameterTypes.Select(t => t.Name)) + ") not found");
            return method;
        }

        // The first failure of a key is logged with its stack trace, the next ones on one line
        // (all in full with Log.DebugEnabled); the last one switches the key off.
        private static void Fail(string feature, Exception e)
        {
            Failures.TryGetValue(feature, out int n);
            Failures[feature] = ++n;
            if (n == 1 || Log.DebugEnabled)
                Log.Error("AfterlifeArcade: " + feature + " failed (" + n + "/" + MaxFailures + "): " + e);
            else
                Log.Error("AfterlifeArcade: " + feature + " failed (" + n + "/" + MaxFailures + "): " + e.GetType().Name + ": " + e.Message);
            if (n >= MaxFailures) Disable(feature, "failed " + n + " times");
        }
    }
}
