using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using Lc.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AfterlifeArcade.Session
{
    /// <summary>
    /// The seam between LethalCompanyVR and the arcade: detects VR mode, takes
    /// the movement and spectate controls off the hands while the overlay is
    /// open, and finds LCVR's always-on-top text shader for the panel.
    /// </summary>
    internal static class VrSupport
    {
        internal const string LcvrGuid = "io.daxcess.lcvr";

        /// <summary>
        /// Null until first read; the answer is then kept for the rest of the process.
        /// </summary>
        private static bool? _inVr;
        private static List<InputAction> _suppressed; // non-null only while suppressed

        /// <summary>LethalCompanyVR (or a fork/port declaring it) is installed.</summary>
        internal static bool LcvrLoaded => Chainloader.PluginInfos.ContainsKey(LcvrGuid);

        /// <summary>The game is in VR mode: "LCVR.Managers.VRSession, LCVR", InVR
        /// by reflection. Default false.</summary>
        internal static bool InVr
        {
            get
            {
                // A reflection failure yields false, and that false is cached too.
                if (!_inVr.HasValue) _inVr = ReflectionGuard.Run("Arcade.Vr.Detect", Detect, false);
                return _inVr.Value;
            }
        }

        private static bool Detect()
        {
            if (!LcvrLoaded) return false;
            var session = Type.GetType("LCVR.Managers.VRSession, LCVR", false);
            var inVr = session?.GetProperty("InVR",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            // A missing type, missing property or non-bool value all read as not in VR.
            bool v = inVr is bool b && b;
            Log.Info("AfterlifeArcade: LethalCompanyVR found, "
                     + (v ? "VR is active: the overlay is a panel in front of you, controller input on"
                          : "running without VR"));
            return v;
        }

        /// <summary>
        /// Hands off while VR drives the game: the movement and spectate actions
        /// are disabled on the game's input asset while the overlay is open, and
        /// exactly what was disabled is put back when it closes.
        /// </summary>
        internal static void Suppress(bool on)
        {
            if (on)
            {
                // A repeat call while suppressed does nothing, so the list of what to restore is
                // never overwritten.
                if (_suppressed != null || !InVr) return;
                var list = new List<InputAction>();
                bool found = false;
                ReflectionGuard.Run("Arcade.Vr.Suppress", () =>
                {
                    var asset = IngamePlayerSettings.Instance != null
                                && IngamePlayerSettings.Instance.playerInput != null
                        ? IngamePlayerSettings.Instance.playerInput.actions : null;
                    if (asset == null) return; // no input asset yet: a later call retries
                    found = true;
                    foreach (string name in SuppressedActions)
                    {
                        var action = asset.FindAction(name, throwIfNotFound: false);
                        // Only actions enabled right now are disabled and recorded, so restoring
                        // never enables one that was already off.
                        if (action is { enabled: true })
                        {
                            action.Disable();
                            list.Add(action);
                        }
                    }
                });
                // When no asset was found and nothing was disabled, the state stays unsuppressed
                // so a later call can retry.
                if (found || list.Count > 0) _suppressed = list;
                return;
            }

            var toRestore = _suppressed;
            // Cleared before restoring, so a failure below cannot leave the state stuck as
            // suppressed.
            _suppressed = null;
            if (toRestore == null) return;
            foreach (var action in toRestore)
            {
                // Each action is restored on its own, so one failure does not keep the others
                // disabled.
                try { action.Enable(); }
                catch (Exception e)
                {
                    Log.WarnOnce("Arcade.Vr.Restore",
                        "AfterlifeArcade: could not re-enable the VR action " + action.name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// The XR input paths bound to a game action right now. Empty when unavailable.
        /// </summary>
        internal static List<string> XrPaths(string action)
        {
            var result = new List<string>();
            ReflectionGuard.Run("Arcade.Vr.Paths", () =>
            {
                var asset = IngamePlayerSettings.Instance != null
                            && IngamePlayerSettings.Instance.playerInput != null
                    ? IngamePlayerSettings.Instance.playerInput.actions : null;
                var a = asset?.FindAction(action, throwIfNotFound: false);
                if (a == null) return;
                foreach (var b in a.bindings)
                {
                    // Composite bindings and their parts are skipped; only direct bindings give a
                    // path.
                    if (b.isComposite || b.isPartOfComposite) continue;
                    string path = b.effectivePath;
                    if (string.IsNullOrEmpty(path)
                        || path.IndexOf("XR", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Duplicate paths are dropped.
                    if (!result.Contains(path)) result.Add(path);
                }
            });
            return result;
        }

        // -- always on top ------------------------------------------------------

        /// <summary>
        /// LCVR's own text shader for world panels: TextMeshPro text that never
        /// writes the depth buffer, so the overlay text cannot go missing
        /// behind a wall. Null without LCVR.
        /// </summary>
        private static bool _shaderLooked;
        private static Shader _tmpOnTop;

        internal static Shader TmpAlwaysOnTop()
        {
            if (_shaderLooked) return _tmpOnTop;
            // Set before the lookup, so a failed lookup is not retried and the warning logs at
            // most once.
            _shaderLooked = true; // resolve at most once
            ReflectionGuard.Run("Arcade.Vr.Shader", () =>
            {
                var assets = Type.GetType("LCVR.Assets.AssetManager, LCVR", false);
                if (assets == null) return;
                var field = assets.GetField("TMPAlwaysOnTop",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // The field is tried first, then a static property of the same name.
                object value = field?.GetValue(null)
                               ?? assets.GetProperty("TMPAlwaysOnTop",
                                       BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                                   ?.GetValue(null);
                _tmpOnTop = value as Shader;
            });
            if (_tmpOnTop == null)
                Log.Warn("AfterlifeArcade: LCVR's always-on-top text shader was not found; "
                         + "the VR panel's text may hide behind walls.");
            return _tmpOnTop;
        }

        private static readonly string[] SuppressedActions =
            { "Move", "Jump", "Turn", "SpectateNext", "SpectatePrevious" };
    }
}
