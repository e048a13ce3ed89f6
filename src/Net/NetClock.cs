using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace AfterlifeArcade.Net;

/// <summary>
/// Session-synchronized clock for session-global timing (lockout expiry, cooldowns), so host
/// and clients agree on when something started. Uses NetworkManager.ServerTime in
/// milliseconds, kept monotonic on each machine with a local high-water mark because the
/// estimated server time can step backwards.
/// </summary>
internal static class NetClock
{
    /// <summary>Local time since startup in milliseconds; always available.</summary>
    internal static long LocalMs => (long)(Time.realtimeSinceStartupAsDouble * 1000d);

    private static long _lastServerMs;
    private static bool _haveServerTime;

    /// <summary>
    /// Network-clock milliseconds, falling back to LocalMs before a session exists.
    /// Monotonic per machine: a value below the mark keeps the mark.
    /// </summary>
    internal static long ServerMs
    {
        get
        {
            var nm = NetworkManager.Singleton;
            if (nm != null)
            {
                var t = nm.ServerTime.Time; // double seconds
                if (t > 0d) // 0 before connecting
                {
                    var now = (long)(t * 1000d);
                    // The first sample after a Reset is always taken. Later samples below the mark
                    // are ignored, so with a mark of 5000 a sample of 4980 returns 5000.
                    if (!_haveServerTime || now >= _lastServerMs) _lastServerMs = now;
                    _haveServerTime = true;
                    return _lastServerMs;
                }
            }
            // No server time: local clock until the first sample, the last mark afterwards.
            if (!_haveServerTime) return LocalMs;
            // After the session's server time goes away, the clock stays at the last mark until
            // Reset.
            return _lastServerMs;
        }
    }

    /// <summary>Drop the mark with the session: the next game's epoch is unrelated.</summary>
    internal static void Reset()
    {
        // Until the next server sample arrives, ServerMs returns LocalMs again. That first sample
        // replaces the LocalMs values rather than being compared with them.
        _haveServerTime = false;
        _lastServerMs = 0L;
    }
}
