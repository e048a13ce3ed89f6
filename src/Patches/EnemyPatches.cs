/*
 * Reports, on the host, an enemy that KillEnemy actually turns from alive to dead, keyed by its
 * Unity instance ID.
 */
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Events;
using Lc.Common;

namespace AfterlifeArcade.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(EnemyAI))]
    internal static class EnemyPatches
    {
        // The alive check runs before KillEnemy marks the enemy dead.
        [HarmonyLib.HarmonyPatch(nameof(EnemyAI.KillEnemy))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeKillEnemy(EnemyAI __instance, out bool __state) =>
            __state = ReflectionGuard.Run("Arcade.Side.KillEnemyPrefix",
                () => HostEventBus.Current != null && !__instance.isEnemyDead, false);

        [HarmonyLib.HarmonyPatch(nameof(EnemyAI.KillEnemy))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterKillEnemy(EnemyAI __instance, bool destroy, bool __state)
        {
            ReflectionGuard.Run("Arcade.Side.KillEnemy", () =>
            {
                // Skipped in four cases: the prefix saw no bus or an already-dead enemy, destroy
                // is true, the enemy is still alive afterwards, or this is not the server.
                if (!__state || destroy || !__instance.isEnemyDead || !__instance.IsServer) return;
                HostEventBus.Current?.Once(GameEventKind.MonsterKilled, __instance.GetInstanceID());
            });
        }
    }
}
