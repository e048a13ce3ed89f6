/*
 * Hands each landmine whose set-off animation ran to the current host event bus, if one exists;
 * this hook has no server check of its own.
 */
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Events;
using Lc.Common;

namespace AfterlifeArcade.Patches
{
    [HarmonyLib.HarmonyPatch(typeof(Landmine))]
    internal static class LandminePatches
    {
        [HarmonyLib.HarmonyPatch(nameof(Landmine.SetOffMineAnimation))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterSetOff(Landmine __instance)
        {
            ReflectionGuard.Run("Arcade.Side.Mine", () =>
            {
                HostEventBus.Current?.OnMine(__instance);
            });
        }
    }
}
