using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Events;
using Lc.Common;

namespace AfterlifeArcade.Patches
{
    /// <summary>
    /// Company desk sales, seen on the host. Both hooks only observe.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(DepositItemsDesk))]
    internal static class CompanyPatches
    {
        [HarmonyLib.HarmonyPatch(nameof(DepositItemsDesk.SellItemsOnServer))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeSell(DepositItemsDesk __instance)
        {
            // Fail quiet: the desk hooks never let an error reach the game.
            ReflectionGuard.Run("Arcade.Side.Sell", () =>
            {
                var bus = HostEventBus.Current;
                // Reports only on the server, and only while a side-games bus exists.
                if (bus == null || !__instance.IsServer || __instance.itemsOnCounter == null) return;
                // HOST: report the highest single scrap value on the counter, before
                // the game sells those items.
                int maxValue = 0;
                foreach (var item in __instance.itemsOnCounter)
                    if (item != null && item.itemProperties != null && item.itemProperties.isScrap
                        && item.scrapValue > maxValue) maxValue = item.scrapValue;
                bus.OnSellOnServer(maxValue);
            });
        }

        [HarmonyLib.HarmonyPatch(nameof(DepositItemsDesk.SellItemsClientRpc))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeSale(DepositItemsDesk __instance, out bool __state) =>
            __state = ReflectionGuard.Run("Arcade.Side.Stage", () => RpcPatch.Stage(__instance), false);

        [HarmonyLib.HarmonyPatch(nameof(DepositItemsDesk.SellItemsClientRpc))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterSale(DepositItemsDesk __instance, int itemProfit, int itemsSold, bool __state)
        {
            ReflectionGuard.Run("Arcade.Side.Sale", () =>
            {
                // Server only.
                if (__state && __instance.IsServer)
                    HostEventBus.Current?.OnSale(itemProfit, itemsSold);
            });
        }
    }
}
