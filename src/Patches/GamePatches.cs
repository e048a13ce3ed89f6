using System.Runtime.CompilerServices;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Events;
using AfterlifeArcade.Session;
using GameNetcodeStuff;
using HarmonyLib;
using Lc.Common;

namespace AfterlifeArcade.Patches;

/// <summary>
/// Watchers for global events: power, breaker, lightning. Each body runs inside ReflectionGuard.
/// </summary>
[HarmonyPatch(typeof(RoundManager))]
internal static class RoundManagerPatches
{
    [HarmonyPatch(nameof(RoundManager.SwitchPower)), HarmonyPostfix]
    static void AfterSwitchPower(bool on) => ReflectionGuard.Run("Arcade.Side.Power", () =>
    {
        // Only the switch to off is reported. Turning the power back on raises nothing.
        if (!on) HostEventBus.Current?.OnPowerOff();
    });

    /// <summary>
    /// The prefix passes true and the postfix passes false, so the bus sees both the start and the
    /// end of the breaker call.
    /// </summary>
    [HarmonyPatch(nameof(RoundManager.TurnBreakerSwitchesOff)), HarmonyPrefix]
    static void BeforeBreakerOff() => ReflectionGuard.Run("Arcade.Side.Breaker",
        () => HostEventBus.Current?.BreakerAtStart(true));

    [HarmonyPatch(nameof(RoundManager.TurnBreakerSwitchesOff)), HarmonyPostfix]
    static void AfterBreakerOff() => ReflectionGuard.Run("Arcade.Side.Breaker",
        () => HostEventBus.Current?.BreakerAtStart(false));
}

/// <summary>Lightning strikes during stormy weather.</summary>
[HarmonyPatch(typeof(StormyWeather))]
internal static class StormyWeatherPatches
{
    [HarmonyPatch(nameof(StormyWeather.LightningStrike)), HarmonyPostfix]
    static void AfterStrike() => ReflectionGuard.Run("Arcade.Side.Lightning", () =>
        HostEventBus.Current?.Once(Core.Events.GameEventKind.LightningStrike));
}

/// <summary>Stage gate shared by the RPC patches.</summary>
internal static class RpcPatch
{
    /// <summary>
    /// Every stage prefix in the side patches runs under this one guard key.
    /// </summary>
    internal const string Key = "Arcade.Side.Stage";

    /// <summary>
    /// True when a host event bus is live and the instance's RPC is in its execute stage.
    /// </summary>
    internal static bool Stage(Unity.Netcode.NetworkBehaviour? instance) =>
        HostEventBus.Current != null && RpcStage.IsExecute(instance);
}
