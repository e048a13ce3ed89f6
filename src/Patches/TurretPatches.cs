/*
 * Reports a turret entering berserk mode to the host event bus as a TurretBerserk event, keyed by
 * the turret's instance ID.
 */
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Events;
using Lc.Common;

namespace AfterlifeArcade.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(Turret))]
    internal static class TurretPatches
    {
        /// <summary>
        /// The prefix's RpcPatch.Stage result becomes __state; if the guarded call fails, the
        /// default false makes the postfix do nothing.
        /// </summary>
        [HarmonyLib.HarmonyPatch(nameof(Turret.EnterBerserkModeClientRpc))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeBerserk(Turret __instance, out bool __state) =>
            __state = ReflectionGuard.Run("Arcade.Side.Stage", () => RpcPatch.Stage(__instance), false);

        [HarmonyLib.HarmonyPatch(nameof(Turret.EnterBerserkModeClientRpc))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterBerserk(Turret __instance, bool __state)
        {
            // RPC method, fires on the host and every client: server-only.
            ReflectionGuard.Run("Arcade.Side.Turret", () =>
            {
                if (!__state || !__instance.IsServer) return;
                HostEventBus.Current?.Once(GameEventKind.TurretBerserk, __instance.GetInstanceID());
            });
        }
    }
}
