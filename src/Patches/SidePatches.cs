/*
 * Host-only watchers that turn chosen game RPCs into events on the host event bus. Each patched
 * RPC has a prefix that asks RpcPatch.Stage, under ReflectionGuard with false as the fallback,
 * whether a host bus is live and the RPC is in its execute stage. Harmony hands that flag to the
 * matching postfix as __state, and the postfix also requires the instance to be the server, so
 * only the host publishes. Teleports and fire exits go through Debounced with a key, a slot value
 * and a window in milliseconds. World flags go through Once, and the end-of-game postfix passes
 * the RPC's insured bodies and collected scrap to Settle.
 */
using System.Runtime.CompilerServices;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Events;
using AfterlifeArcade.Session;
using GameNetcodeStuff;
using HarmonyLib;
using Lc.Common;
using TMPro;
using UnityEngine;

namespace AfterlifeArcade.Patches;

/// <summary>Ship teleporter uses, host-only.</summary>
[HarmonyPatch(typeof(ShipTeleporter))]
internal static class ShipTeleporterPatches
{
    /// <summary>
    /// The prefix records whether the RPC runs in its execute stage with a live host bus;
    /// the postfix acts only then.
    /// </summary>
    [HarmonyPatch(nameof(ShipTeleporter.PressTeleportButtonClientRpc)), HarmonyPrefix]
    static void BeforePress(ShipTeleporter __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    [HarmonyPatch(nameof(ShipTeleporter.PressTeleportButtonClientRpc)), HarmonyPostfix]
    static void AfterPress(ShipTeleporter __instance, bool __state) => ReflectionGuard.Run("Arcade.Side.Teleporter", () =>
    {
        // Inverse teleporter presses stop here. Their victims are reported per player by the
        // TeleportPlayerOutClientRpc pair below.
        if (!__state || !__instance.IsServer || __instance.isInverseTeleporter) return;
        var ship = StartOfRound.Instance;
        // The slot comes from the player targeted on the ship's map screen. It is -1 when the ship
        // or its map screen is missing.
        var slot = ship != null && ship.mapScreen != null ? GameBridge.SlotOf(ship.mapScreen.targetedPlayer) : -1;
        // The key is this teleporter's instance id, while the inverse and fire exit events below
        // key on the player.
        HostEventBus.Current?.Debounced(GameEventKind.ShipTeleport, __instance.GetInstanceID(), slot, 2000);
    });

    /// <summary>Inverse teleporter victims.</summary>
    [HarmonyPatch("TeleportPlayerOutClientRpc"), HarmonyPrefix]
    static void BeforeOut(ShipTeleporter __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    /// <summary>
    /// The method is patched by name as a string, so the compiler does not catch a missing or
    /// renamed method.
    /// </summary>
    [HarmonyPatch("TeleportPlayerOutClientRpc"), HarmonyPostfix]
    static void AfterOut(ShipTeleporter __instance, int playerObj, bool __state) => ReflectionGuard.Run("Arcade.Side.Inverse", () =>
    {
        // playerObj is both the debounce key and the slot value, with the same 2000 ms window as a
        // teleporter press.
        if (__state && __instance.IsServer)
            HostEventBus.Current?.Debounced(GameEventKind.InverseTeleport, playerObj, playerObj, 2000);
    });
}

/// <summary>Fire exits, host-only like the teleporter patches.</summary>
[HarmonyPatch(typeof(EntranceTeleport))]
internal static class EntranceTeleportPatches
{
    /// <summary>Same stage gate as the ShipTeleporter pair.</summary>
    [HarmonyPatch(nameof(EntranceTeleport.TeleportPlayerClientRpc)), HarmonyPrefix]
    static void BeforeTeleport(EntranceTeleport __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    [HarmonyPatch(nameof(EntranceTeleport.TeleportPlayerClientRpc)), HarmonyPostfix]
    static void AfterTeleport(EntranceTeleport __instance, int playerObj, bool __state) => ReflectionGuard.Run("Arcade.Side.FireExit", () =>
    {
        // Only entrances with a non-zero entranceId count as fire exits. Their window is 5000 ms,
        // longer than the teleporters' 2000 ms.
        if (__state && __instance.IsServer && __instance.entranceId != 0)
            HostEventBus.Current?.Debounced(GameEventKind.FireExitUsed, playerObj, playerObj, 5000);
    });
}

/// <summary>Global flags on TimeOfDay, host-only.</summary>
[HarmonyPatch(typeof(TimeOfDay))]
internal static class TimeOfDayPatches
{
    // Same stage gate as the ShipTeleporter pair.
    [HarmonyPatch(nameof(TimeOfDay.SetBeginMeteorShowerClientRpc)), HarmonyPrefix]
    static void BeforeMeteor(TimeOfDay __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    [HarmonyPatch(nameof(TimeOfDay.SetBeginMeteorShowerClientRpc)), HarmonyPostfix]
    static void AfterMeteor(TimeOfDay __instance, bool __state) => ReflectionGuard.Run("Arcade.Side.Meteor", () =>
    {
        // World flags use Once and not Debounced, so they pass no key, slot or window.
        if (__state && __instance.IsServer) HostEventBus.Current?.Once(GameEventKind.MeteorShower);
    });

    [HarmonyPatch(nameof(TimeOfDay.SetShipLeaveEarlyClientRpc)), HarmonyPrefix]
    static void BeforeLeaveEarly(TimeOfDay __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    [HarmonyPatch(nameof(TimeOfDay.SetShipLeaveEarlyClientRpc)), HarmonyPostfix]
    static void AfterLeaveEarly(TimeOfDay __instance, bool __state) => ReflectionGuard.Run("Arcade.Side.LeaveEarly", () =>
    {
        if (__state && __instance.IsServer) HostEventBus.Current?.Once(GameEventKind.ShipLeavesEarly);
    });

    [HarmonyPatch(nameof(TimeOfDay.SetShipToLeaveOnMidnightClientRpc)), HarmonyPrefix]
    static void BeforeMidnight(TimeOfDay __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    [HarmonyPatch(nameof(TimeOfDay.SetShipToLeaveOnMidnightClientRpc)), HarmonyPostfix]
    static void AfterMidnight(TimeOfDay __instance, bool __state) => ReflectionGuard.Run("Arcade.Side.Midnight", () =>
    {
        if (__state && __instance.IsServer) HostEventBus.Current?.Once(GameEventKind.ShipLeavesMidnight);
    });
}

/// <summary>Settlement snapshot at the end of the game, host-only.</summary>
[HarmonyPatch(typeof(StartOfRound))]
internal static class SettlementPatches
{
    /// <summary>Same stage gate as the ShipTeleporter pair.</summary>
    [HarmonyPatch(nameof(StartOfRound.EndOfGameClientRpc)), HarmonyPrefix]
    static void BeforeEndOfGame(StartOfRound __instance, out bool __state)
        => __state = ReflectionGuard.Run(RpcPatch.Key, () => RpcPatch.Stage(__instance), false);

    /// <summary>
    /// HigherThanNormal priority runs this postfix before normal-priority postfixes on the same
    /// RPC, such as RoundEndPatches.AfterEndOfGame. As a result, the settlement snapshot is taken
    /// before the round is ended.
    /// </summary>
    [HarmonyPatch(nameof(StartOfRound.EndOfGameClientRpc)), HarmonyPostfix, HarmonyPriority(Priority.HigherThanNormal)]
    static void AfterEndOfGame(StartOfRound __instance, int bodiesInsured, int scrapCollectedOnServer, bool __state) => ReflectionGuard.Run("Arcade.Side.Settle", () =>
    {
        // Clients, and calls outside the execute stage, never settle.
        if (!__state || !__instance.IsServer) return;
        // Harmony binds both values to the RPC's own arguments by parameter name.
        HostEventBus.Current?.Settle(bodiesInsured, scrapCollectedOnServer);
    });
}
