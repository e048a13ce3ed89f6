/*
 * Prefix on the terminal's sentence parser that catches three commands before the game parses
 * them. It answers with a generated node that holds the career sheet the local client last
 * received from the host. Any other input, or an exception, lets the original parser run, and the
 * exception is logged once.
 */
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Session;
using HarmonyLib;
using Lc.Common;
using UnityEngine;

namespace AfterlifeArcade.Patches;

/// <summary>
/// The CAREERS command (also CAREER and STATS): shows the host's crew career sheet as this
/// client last received it.
/// </summary>
[HarmonyPatch(typeof(Terminal))]
internal static class TerminalPatches
{
    [HarmonyPatch(nameof(Terminal.ParsePlayerSentence)), HarmonyPrefix]
    static bool BeforeParse(Terminal __instance, ref TerminalNode? __result)
    {
        try
        {
            var t = __instance.screenText.text;
            // textAdded counts the characters typed after the existing screen text, so the suffix
            // is the player's input. For example, "…> stats" with textAdded 5 gives "stats". If
            // textAdded is zero or out of range, the result is empty and falls through.
            var typed = (__instance.textAdded > 0 && __instance.textAdded <= t.Length
                ? t.Substring(t.Length - __instance.textAdded) : "").Trim().ToLowerInvariant();
            if (typed is not ("career" or "careers" or "stats")) return true;
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = CareerText() + "\n\n";
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            // Returning false skips the original parser, so this node is what the terminal shows.
            __result = node;
            return false;
        }
        catch (Exception ex)
        {
            Log.ErrorOnce("Arcade.Patch.Terminal",
                "AfterlifeArcade: terminal command failed: " + ex);
            return true;
        }
    }

    private static string CareerText()
    {
        // Shows a placeholder when there is no client session, no career or an empty list.
        if (ArcadeSession.Client?.Side.Career is not { } c || c.Lines.Count == 0)
            return "CREW CAREERS\n\nNothing yet. The host keeps careers in its own lobby "
                + "(it needs AfterlifeArcade); they show up after the first round.";
        var b = new System.Text.StringBuilder(512);
        b.Append("CREW CAREERS (this host's lobby)\n\n");
        foreach (var l in c.Lines)
        {
            // Names longer than 14 characters become 13 characters plus ".", keeping 14 at most.
            var name = l.Name.Length > 14 ? l.Name[..13] + "." : l.Name;
            // Integer percent, rounded down: 2 of 3 rounds gives 66. Zero rounds gives 0 instead
            // of dividing by zero.
            var pct = l.Rounds == 0 ? 0 : l.Survived * 100 / l.Rounds;
            b.Append(name).Append('\n')
             .Append("  rounds ").Append(l.Rounds).Append(", survived ").Append(pct).Append("%, deaths ").Append(l.Deaths)
             .Append(", revived ").Append(l.Revived).Append('\n')
             .Append("  scrap $").Append(l.Scrap).Append(", games won ").Append(l.GamesWon)
             .Append(", bingo lines ").Append(l.BingoLines).Append(", Ecto ").Append(l.EctoEarned).Append('\n');
            // The nemesis line appears only when some killer has been counted.
            if (l.TopKillerCount > 0)
                b.Append("  nemesis: ").Append(KillerTags.Name(l.TopKiller)).Append(" (").Append(l.TopKillerCount).Append("x)\n");
            b.Append('\n');
        }
        return b.ToString();
    }
}
