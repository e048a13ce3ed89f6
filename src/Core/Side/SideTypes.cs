using System.Collections.Generic;
using AfterlifeArcade.Core.Economy;

namespace AfterlifeArcade.Core.Side
{
    /// <summary>Whisper through Flicker form one unbroken range (Haunts.IsKind).</summary>
    public enum HauntKind : byte
    {
        None = 0,
        Whisper = 1,
        Knock = 2,
        Flicker = 3,
    }

    /// <summary>Five values, 0..4, as HauntFxMsg checks.</summary>
    public enum HauntResult : byte
    {
        Ok = 0,
        TooPoor = 1,
        Cooldown = 2,
        Off = 3,
        Invalid = 4,
    }

    [System.Flags]
    public enum SideWhich : byte
    {
        None = 0,
        Bets = 1,
        Bingo = 2,
        Both = Bets | Bingo,
    }

    public enum SideToastKind
    {
        Bet,
        Bingo,
        RoundResults,
    }

    /// <summary>The game as the side host sees it: slots, identities and who is dead or inside.</summary>
    public interface ISideWorld
    {
        int SlotOf(ulong clientId);
        bool TryClientOf(int slot, out ulong clientId);
        PlayerKey KeyOf(int slot);
        bool IsDead(int slot);
        IReadOnlyList<int> PlayerSlots();
        bool IsInside(int slot);
        string NameOf(int slot);
    }
}
