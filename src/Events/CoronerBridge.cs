/*
 * Looks up a Coroner cause-of-death API once, through reflection, and turns its answer for a
 * player into a KillerTag. Ensure runs on first use of Available and caches the MethodInfo. TryGet
 * invokes that method and reduces the returned object to a string key through KeyOf, then maps the
 * key through CoronerMap. Every failure path ends with a null result rather than an exception
 * reaching the caller.
 */
using System;
using System.Reflection;
using AfterlifeArcade.Core.Attribution;
using BepInEx.Bootstrap;
using GameNetcodeStuff;

namespace AfterlifeArcade.Events
{
    // Optional Coroner mod. When it is loaded, its cause of death replaces the local guess.
    internal static class CoronerBridge
    {
        private const string Feature = "Arcade.Coroner";

        /// <summary>
        /// Set before the lookup is tried, so a lookup that fails or throws is never retried.
        /// </summary>
        private static bool _looked;
        private static MethodInfo _getCauseOfDeath;

        internal static bool Available { get { Ensure(); return _getCauseOfDeath != null; } }

        private static void Ensure()
        {
            if (_looked) return;
            _looked = true;
            try
            {
                bool loaded = false;
                foreach (var kv in Chainloader.PluginInfos)
                {
                    // Any plugin whose key contains "coroner", in any case, counts as loaded. The
                    // loop keeps scanning after a match, but the result is the same.
                    if (kv.Key.IndexOf("coroner", StringComparison.OrdinalIgnoreCase) >= 0) loaded = true;
                }
                if (!loaded) return;
                _getCauseOfDeath = Lc.Common.ReflectionGuard.Method(
                    Lc.Common.ReflectionGuard.FindType("Coroner.API", Feature, null),
                    "GetCauseOfDeath", new Type[] { typeof(PlayerControllerB) }, Feature);
                if (_getCauseOfDeath != null)
                    Lc.Common.Log.Info("AfterlifeArcade: Coroner found, its cause of death overrides the bingo/recap guess");
            }
            catch (Exception e)
            {
                // Disabling the feature makes TryGet return null from then on, because it checks
                // IsEnabled.
                Lc.Common.ReflectionGuard.Disable(Feature, "Coroner lookup threw: " + e.Message);
                _getCauseOfDeath = null;
            }
        }

        internal static KillerTag? TryGet(PlayerControllerB player)
        {
            // Returns null when the method was not found or the feature has been disabled since.
            if (!Available || !Lc.Common.ReflectionGuard.IsEnabled(Feature)) return null;
            return Lc.Common.ReflectionGuard.Run<KillerTag?>(Feature, () =>
            {
                object cause = _getCauseOfDeath.Invoke(null, new object[] { player });
                // A null cause from Coroner, or a key that CoronerMap cannot map, leaves the
                // result null.
                if (cause != null) return CoronerMap.TryMap(KeyOf(cause));
                return null;
            }, null);
        }

        private static string KeyOf(object cause)
        {
            Type type = cause.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic
                | BindingFlags.Public | BindingFlags.Static;
            // For each candidate name in turn, the field is tried before the property. The first
            // non-null string wins, so "languageTag" beats "Key" when both exist.
            foreach (string name in new[] { "languageTag", "LanguageTag", "languageKey", "LanguageKey", "key", "Key" })
            {
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                {
                    string value = field.GetValue(cause) as string;
                    if (value != null) return value;
                }
                PropertyInfo prop = type.GetProperty(name, flags);
                // Indexed properties are skipped, since reading them would need index arguments.
                if (prop != null && prop.GetIndexParameters().Length == 0)
                {
                    string value = prop.GetValue(cause) as string;
                    if (value != null) return value;
                }
            }
            // When no candidate member holds a string, the object's own ToString text becomes the
            // key.
            return cause.ToString();
        }
    }
}
