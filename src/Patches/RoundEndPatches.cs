using AfterlifeArcade.Core;
using AfterlifeArcade.Session;
using HarmonyLib;
using Lc.Common;

namespace AfterlifeArcade.Patches;

/// <summary>
/// Signals for the club's round boundary. Every round-ending path lands on
/// <see cref="ArcadeSession.OnRoundEnd"/>: the ship leaving (<see cref="StartOfRound.ShipHasLeft"/>
/// and <see cref="StartOfRound.EndOfGameClientRpc"/>), <see cref="StartOfRound.ReviveDeadPlayers"/>,
/// the fired sequence, a new round starting and game over. A client disconnect and a destroyed
/// <see cref="StartOfRound"/> are passed on to the session as well.
/// Each hook runs inside ReflectionGuard.
/// </summary>
[HarmonyPatch(typeof(StartOfRound))]
internal static class RoundEndPatches
{
    [HarmonyPatch(nameof(StartOfRound.ShipHasLeft)), HarmonyPostfix]
    static void AfterShipHasLeft() => ReflectionGuard.Run("Arcade.ShipHasLeft",
        () => ArcadeSession.OnRoundEnd(EndReason.ShipLeft));

    /// <summary>
    /// This uses the same reason as ShipHasLeft. ShipHasLeft is the only hook here that leaves
    /// notify at its default.
    /// </summary>
    [HarmonyPatch(nameof(StartOfRound.EndOfGameClientRpc)), HarmonyPostfix]
    static void AfterEndOfGame() => ReflectionGuard.Run("Arcade.EndOfGame",
        () => ArcadeSession.OnRoundEnd(EndReason.ShipLeft, notify: false));

    [HarmonyPatch(nameof(StartOfRound.ReviveDeadPlayers)), HarmonyPostfix]
    static void AfterReviveDeadPlayers() => ReflectionGuard.Run("Arcade.ReviveDeadPlayers",
        () => ArcadeSession.OnRoundEnd(EndReason.Revived, notify: false));

    [HarmonyPatch(nameof(StartOfRound.EndPlayersFiredSequenceClientRpc)), HarmonyPostfix]
    static void AfterFired() => ReflectionGuard.Run("Arcade.Fired",
        () => ArcadeSession.OnRoundEnd(EndReason.Fired, notify: false));

    /// <summary>
    /// Starting a game also counts as a round end, with EndReason.NewRound.
    /// </summary>
    [HarmonyPatch(nameof(StartOfRound.StartGame)), HarmonyPostfix]
    static void AfterStartGame() => ReflectionGuard.Run("Arcade.StartGame",
        () => ArcadeSession.OnRoundEnd(EndReason.NewRound, notify: false));

    /// <summary>
    /// The game also calls this with false. Only the true call ends the round.
    /// </summary>
    [HarmonyPatch(nameof(StartOfRound.SetSpectateCameraToGameOverMode)), HarmonyPostfix]
    static void AfterGameOverCamera(bool enableGameOver) => ReflectionGuard.Run("Arcade.GameOverCamera",
        () => { if (enableGameOver) ArcadeSession.OnRoundEnd(EndReason.GameOver, notify: false); });

    [HarmonyPatch(nameof(StartOfRound.OnClientDisconnect)), HarmonyPostfix]
    static void AfterClientDisconnect(ulong clientId) => ReflectionGuard.Run("Arcade.ClientDisconnect",
        () => ArcadeSession.OnClientDisconnected(clientId));

    /// <summary>
    /// A destroyed StartOfRound tears the session down instead of ending the round.
    /// </summary>
    [HarmonyPatch(nameof(StartOfRound.OnDestroy)), HarmonyPostfix]
    static void AfterDestroy() => ReflectionGuard.Run("Arcade.RoundDestroyed",
        () => ArcadeSession.TearDown("StartOfRound destroyed"));
}
