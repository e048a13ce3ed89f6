/*
 * Detects once whether an EnhancedSpectator plugin is loaded, by matching each BepInEx plugin's
 * key, metadata name and file name, and caches the answer for the rest of the session.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;

namespace AfterlifeArcade.Events
{
    // Optional companion mods. Loaded detection is a case-insensitive scan of BepInEx.Bootstrap.Chainloader.PluginInfos.
    // Never ships a hard dependency on any of them.
    internal static class SoftDeps
    {
        /// <summary>
        /// Null means no scan has happened yet.
        /// </summary>
        private static bool? _enhancedSpectator;

        internal static bool EnhancedSpectatorLoaded
        {
            get
            {
                if (_enhancedSpectator.HasValue) return _enhancedSpectator.Value;
                // Set to false before scanning, so a scan that throws leaves false cached and is
                // not repeated.
                _enhancedSpectator = false;
                try
                {
                    foreach (var kv in Chainloader.PluginInfos)
                    {
                        PluginInfo info = kv.Value;
                        // A missing info or metadata object yields an empty name rather than null.
                        string name = info?.Metadata != null ? info.Metadata.Name ?? "" : "";
                        string file = info?.Location != null
                            ? System.IO.Path.GetFileNameWithoutExtension(info.Location) : "";
                        // A match on any one of the key, display name or file name without
                        // extension is enough, and the scan stops at the first match.
                        if (Has(kv.Key) || Has(name) || Has(file))
                        {
                            _enhancedSpectator = true;
                            Lc.Common.Log.Info("AfterlifeArcade: EnhancedSpectator detected (" + kv.Key + ")");
                            break;
                        }
                    }
                }
                catch (Exception e)
                { Lc.Common.Log.Warn("AfterlifeArcade: could not scan plugins for EnhancedSpectator: " + e.Message); }
                return _enhancedSpectator.Value;
            }
        }

        private static bool Has(string s)
        {
            // A case-insensitive substring test, so any name containing the text matches.
            return s != null && s.IndexOf("EnhancedSpectator", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
