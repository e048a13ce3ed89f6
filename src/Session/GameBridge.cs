using System.Collections.Generic;
using AfterlifeArcade.Core.Economy;
using GameNetcodeStuff;
using Lc.Common;
using UnityEngine;

namespace AfterlifeArcade.Session;

/// <summary>All references into Assembly-CSharp for this mod, in one place.</summary>
internal static class GameBridge
{
    internal static PlayerControllerB? LocalPlayer
    {
        get
        {
            var gnm = GameNetworkManager.Instance;
            if (gnm == null) return null;
            PlayerControllerB local = gnm.localPlayerController;
            // A destroyed Unity object compares equal to null only through Unity's ==. Returning a
            // real null lets callers use "is null".
            return local == null ? null : local;
        }
    }

    internal static StartOfRound? Round
    {
        get
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null ? null : round;
        }
    }

    /// <summary>True while the player is typing, in a terminal or in the pause menu.</summary>
    internal static bool InputBlocked(PlayerControllerB p)
    {
        // Covers the pause menu too, so it includes everything MenuOpen reports.
        if (p.isTypingChat || p.inTerminalMenu) return true;
        QuickMenuManager? quick = p.quickMenuManager;
        return quick != null && quick.isMenuOpen;
    }

    /// <summary>True while Lethal Company's own pause menu is open.</summary>
    internal static bool MenuOpen(PlayerControllerB p)
    {
        QuickMenuManager? quick = p.quickMenuManager;
        return quick != null && quick.isMenuOpen;
    }

    /// <summary>Name of the player owning <paramref name="clientId"/>, or a generic label.</summary>
    internal static string NameOf(ulong clientId)
    {
        StartOfRound? round = Round;
        if (round != null && round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB pc in round.allPlayerScripts)
            {
                if (pc == null || pc.actualClientId != clientId) continue;
                // Skips roster slots that are neither controlled nor dead, which means unused
                // seats.
                if (!pc.isPlayerControlled && !pc.isPlayerDead) continue;
                if (!string.IsNullOrEmpty(pc.playerUsername)) return pc.playerUsername;
            }
        }
        return "Player " + clientId;
    }

    /// <summary>True when that client's player is dead and still connected.</summary>
    internal static bool IsDead(ulong clientId)
    {
        StartOfRound? round = Round;
        if (round == null || round.allPlayerScripts == null) return false;
        foreach (PlayerControllerB pc in round.allPlayerScripts)
        {
            if (pc == null || pc.actualClientId != clientId) continue;
            if (!pc.isPlayerControlled && !pc.isPlayerDead) continue;
            // The first in-use script with that client id decides.
            return pc.isPlayerDead && !pc.disconnectedMidGame;
        }
        return false;
    }

    /// <summary>Player script on a roster slot, or null.</summary>
    internal static PlayerControllerB? PlayerAt(int slot)
    {
        StartOfRound? round = Round;
        if (round == null || round.allPlayerScripts == null || slot < 0 || slot >= round.allPlayerScripts.Length) return null;
        PlayerControllerB pc = round.allPlayerScripts[slot];
        return pc != null && (pc.isPlayerControlled || pc.isPlayerDead) ? pc : null;
    }

    /// <summary>Roster index of the player behind <paramref name="clientId"/> (-1 when unknown).</summary>
    internal static int SlotOf(ulong clientId)
    {
        StartOfRound? round = Round;
        if (round == null || round.allPlayerScripts == null) return -1;
        foreach (PlayerControllerB pc in round.allPlayerScripts)
        {
            if (pc == null || pc.actualClientId != clientId) continue;
            if (!pc.isPlayerControlled && !pc.isPlayerDead) continue;
            // Returns playerClientId, the roster index, not the network client id being searched
            // for.
            return (int)pc.playerClientId;
        }
        return -1;
    }

    /// <summary>Roster index of a player script (-1 when absent).</summary>
    internal static int SlotOf(PlayerControllerB? p) => p == null ? -1 : (int)p.playerClientId;

    /// <summary>Roster slot of the local player (-1 at the main menu).</summary>
    internal static int LocalSlot => SlotOf(LocalPlayer);

    /// <summary>Client owning a roster slot (false when unknown).</summary>
    internal static bool TryClientOf(int slot, out ulong clientId)
    {
        clientId = 0;
        PlayerControllerB? pc = PlayerAt(slot);
        if (pc == null) return false;
        clientId = pc.actualClientId;
        return true;
    }

    /// <summary>Stable identity of a roster slot. Steam ids survive rejoins, so careers do too.</summary>
    internal static PlayerKey KeyOf(int slot)
    {
        PlayerControllerB? pc = PlayerAt(slot);
        return pc == null
            ? new PlayerKey(unchecked((ulong)System.Math.Max(0, slot)), isSteam: false)
            : PlayerKey.From(pc.playerSteamId, pc.actualClientId);
    }

    /// <summary>True when the slot's player is currently dead and still connected.</summary>
    internal static bool IsDeadSlot(int slot)
    {
        PlayerControllerB? pc = PlayerAt(slot);
        return pc != null && pc.isPlayerDead && !pc.disconnectedMidGame;
    }

    /// <summary>True when the slot's player is alive and standing inside the facility.</summary>
    internal static bool IsInsideSlot(int slot)
    {
        PlayerControllerB? pc = PlayerAt(slot);
        return pc != null && pc.isInsideFactory && !pc.isPlayerDead && pc.isPlayerControlled && !pc.disconnectedMidGame;
    }

    /// <summary>Slots of every connected player.</summary>
    internal static List<int> PlayerSlots()
    {
        var list = new List<int>();
        StartOfRound? round = Round;
        if (round == null || round.allPlayerScripts == null) return list;
        for (int i = 0; i < round.allPlayerScripts.Length; i++)
        {
            PlayerControllerB pc = round.allPlayerScripts[i];
            // Disconnected players are left out even if their script still reads as dead.
            if (pc == null || (!pc.isPlayerControlled && !pc.isPlayerDead) || pc.disconnectedMidGame) continue;
            list.Add((int)pc.playerClientId);
        }
        return list;
    }

    /// <summary>Name of the player on a roster slot, or a generic label.</summary>
    internal static string NameOfSlot(int slot)
    {
        StartOfRound? round = Round;
        if (round != null && round.allPlayerScripts != null && slot >= 0 && slot < round.allPlayerScripts.Length)
        {
            PlayerControllerB pc = round.allPlayerScripts[slot];
            if (pc != null && !string.IsNullOrEmpty(pc.playerUsername)) return pc.playerUsername;
        }
        // A missing script or empty name gives a label such as "Player 3".
        return "Player " + slot;
    }

    /// <summary>The HUD's spectating-text font, falling back to the shared default.</summary>
    internal static TMPro.TMP_FontAsset? ArcadeFont()
    {
        HUDManager? hud = HUDManager.Instance;
        if (hud != null && hud.spectatingPlayerText != null && hud.spectatingPlayerText.font != null)
            return hud.spectatingPlayerText.font;
        return FontProvider.Get();
    }

    /// <summary>Standard game notification (global tip).</summary>
    internal static void ShowTip(string header, string body, bool warning)
    {
        ReflectionGuard.Run("Arcade.Tip", () =>
        {
            HUDManager? hud = HUDManager.Instance;
            if (hud != null) hud.DisplayTip(header, body, warning, false, "LC_Tip1");
        });
    }
}
