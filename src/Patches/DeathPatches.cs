/*
 * Watches player deaths and player-on-player hits for the side games and passes them to
 * HostEventBus.Current on the host. Each prefix and postfix pair shares __state. The prefix runs
 * before the game's method and records what must be read early. The postfix reports only when
 * those facts and IsServer allow. A prefix that throws leaves __state at zero or false, so its
 * postfix reports nothing, and its error is logged once per key.
 */
using System;
using AfterlifeArcade.Core;
using AfterlifeArcade.Events;
using AfterlifeArcade.Session;
using Lc.Common;

namespace AfterlifeArcade.Patches
{
    /// <summary>
    /// Side-games deaths and hits, host side. The bus is consulted live at each
    /// call, and the hooks only observe.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]
    internal static class DeathPatches
    {
        /// <summary>
        /// Bit flags for the kill prefix's __state: Execute is 1 and Jetpack is 2, so a state of 3
        /// means both were seen.
        /// </summary>
        private const int Execute = 1, Jetpack = 2;

        [HarmonyLib.HarmonyPatch(nameof(GameNetcodeStuff.PlayerControllerB.KillPlayerClientRpc))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeKill(GameNetcodeStuff.PlayerControllerB __instance, int playerId, out int __state)
        {
            // Set before the try, so the out value exists even if a call below throws; zero makes
            // the postfix skip.
            __state = 0;
            try
            {
                if (HostEventBus.Current == null) return;
                var victim = GameBridge.PlayerAt(playerId);
                // The held object is read here, before the kill method's body runs; a victim
                // holding a jetpack while RpcStage.IsExecute is true gives 1 | 2 = 3.
                __state = (RpcStage.IsExecute(__instance) ? Execute : 0)
                          | (victim != null && victim.currentlyHeldObjectServer is JetpackItem ? Jetpack : 0);
            }
            catch (Exception e) { Log.ErrorOnce("Arcade.Patch.KillPrefix", "AfterlifeArcade: KillPlayerClientRpc prefix failed: " + e); }
        }

        [HarmonyLib.HarmonyPatch(nameof(GameNetcodeStuff.PlayerControllerB.KillPlayerClientRpc))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterKill(GameNetcodeStuff.PlayerControllerB __instance, int playerId, bool spawnBody,
                                      int causeOfDeath, int deathAnimation, int __state)
        {
            try
            {
                var bus = HostEventBus.Current;
                // The Jetpack bit alone reports nothing, because the Execute bit is required.
                if (bus == null || (__state & Execute) == 0 || !__instance.IsServer) return;
                bus.OnKill(playerId, spawnBody, causeOfDeath, deathAnimation, (__state & Jetpack) != 0);
            }
            catch (Exception e) { Log.ErrorOnce("Arcade.Patch.Kill", "AfterlifeArcade: KillPlayerClientRpc postfix failed (side games miss this death): " + e); }
        }

        [HarmonyLib.HarmonyPatch(nameof(GameNetcodeStuff.PlayerControllerB.DamagePlayerFromOtherClientServerRpc))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeHit(GameNetcodeStuff.PlayerControllerB __instance, out bool __state)
        {
            __state = false;
            try { if (HostEventBus.Current != null) __state = RpcStage.IsExecute(__instance); }
            catch (Exception e) { Log.ErrorOnce("Arcade.Patch.HitPrefix", "AfterlifeArcade: DamagePlayerFromOtherClientServerRpc prefix failed: " + e); }
        }

        [HarmonyLib.HarmonyPatch(nameof(GameNetcodeStuff.PlayerControllerB.DamagePlayerFromOtherClientServerRpc))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterHit(GameNetcodeStuff.PlayerControllerB __instance, int playerWhoHit, bool __state)
        {
            ReflectionGuard.Run("Arcade.Side.Hit", () =>
            {
                var bus = HostEventBus.Current;
                if (bus == null || !__state || !__instance.IsServer) return;
                // The damaged player is this instance, by its client id cast to int; the attacker
                // is playerWhoHit.
                bus.OnPlayerHit((int)__instance.playerClientId, playerWhoHit);
            });
        }
    }
}
