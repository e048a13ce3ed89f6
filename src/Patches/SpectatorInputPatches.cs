using AfterlifeArcade.Session;
using GameNetcodeStuff;
using HarmonyLib;
using Lc.Common;

namespace AfterlifeArcade.Patches;

/// <summary>
/// Client-side gates while the local player is dead and spectating with blocking turned on:
/// item activation, interaction and look input are skipped. Only the dead local player is
/// gated. A gate that throws is logged once and lets the original method run.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class SpectatorInputPatches
{
    /// <summary>
    /// Returning false skips the original input handler. The catch returns true, so a failing gate
    /// never swallows input.
    /// </summary>
    [HarmonyPatch("ActivateItem_performed"), HarmonyPrefix]
    static bool BeforeActivateItem(PlayerControllerB __instance)
    {
        try { return !Blocks(__instance); }
        catch (Exception ex) { Fail("ActivateItem_performed", ex); return true; }
    }

    [HarmonyPatch("Interact_performed"), HarmonyPrefix]
    static bool BeforeInteract(PlayerControllerB __instance)
    {
        try { return !Blocks(__instance); }
        catch (Exception ex) { Fail("Interact_performed", ex); return true; }
    }

    [HarmonyPatch("PlayerLookInput"), HarmonyPrefix]
    static bool BeforeLook(PlayerControllerB __instance)
    {
        try { return !Blocks(__instance); }
        catch (Exception ex) { Fail("PlayerLookInput", ex); return true; }
    }

    /// <summary>
    /// IsOwner limits the gate to the local player's controller. Other players' controllers on this
    /// machine are never gated.
    /// </summary>
    private static bool Blocks(PlayerControllerB p)
        => ArcadeSession.BlockSpectating && p.IsOwner && p.isPlayerDead;

    private static void Fail(string what, Exception ex)
        => Log.ErrorOnce("Arcade.Patch." + what,
            "AfterlifeArcade: " + what + " prefix failed (original runs): " + ex);
}
