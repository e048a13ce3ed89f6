/*
 * Keeps one hidden GameObject alive across scene loads, and its Update runs ArcadeSession.Tick
 * each frame through ReflectionGuard under the "Arcade.Tick" key. Once that key reports disabled,
 * it clears MinigameActive, runs ArcadeSession.Destroy under a separate key and stops updating.
 * Quitting the application also runs Destroy. Ensure must be called for any of this to start.
 */
using Lc.Common;
using UnityEngine;

namespace AfterlifeArcade.Session
{
    /// <summary>
    /// Drives the arcade session tick from its own persistent MonoBehaviour. When the guarded tick has been
    /// switched off after repeated failures, the arcade is closed and the runner disables itself.
    /// </summary>
    internal sealed class ArcadeRunner : MonoBehaviour
    {
        private const string TickKey = "Arcade.Tick";

        /// <summary>
        /// The delegates are cached in static fields, so every frame passes the same instance
        /// instead of converting the method group again.
        /// </summary>
        private static readonly System.Action TickAction = ArcadeSession.Tick;
        private static readonly System.Action QuitAction = ArcadeSession.Destroy;
        private static readonly System.Action FailSafeAction = ArcadeSession.Destroy;

        private static ArcadeRunner _instance;

        internal static void Ensure()
        {
            // A second call does nothing while a runner exists. OnDestroy clears the field so a
            // later call can create a new one.
            if (_instance != null) return;
            var go = new GameObject("AfterlifeArcadeRunner");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            _instance = go.AddComponent<ArcadeRunner>();
        }

        private void Update()
        {
            if (ReflectionGuard.IsEnabled(TickKey))
            {
                ReflectionGuard.Run(TickKey, TickAction);
                return;
            }
            Log.Error("AfterlifeArcade: the arcade tick failed repeatedly and was switched off; closing the arcade until the game restarts.");
            ArcadeSession.MinigameActive = false;
            ReflectionGuard.Run("Arcade.FailSafe", FailSafeAction);
            // Disabling the component stops further Update calls, so the fail-safe path runs only
            // once.
            enabled = false;
        }

        private void OnApplicationQuit()
        {
            ReflectionGuard.Run("Arcade.Quit", QuitAction);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
