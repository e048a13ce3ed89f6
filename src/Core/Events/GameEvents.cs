using AfterlifeArcade.Core.Attribution;

namespace AfterlifeArcade.Core.Events;

/// <summary>
/// Packing rules for <see cref="GameEventMsg"/>: two bytes on the wire and
/// everything a client needs to know about a broadcast lives here so it can
/// be tested as plain data.
/// </summary>
public static class GameEvents
{
    /// <summary>The sentinel for "nobody".</summary>
    public const byte NoSubject = 255;

    /// <summary>Six bits of killer tag in <see cref="GameEventRow.Flags"/> on death events.</summary>
    public const byte KillerMask = 0b0011_1111;

    /// <summary>Set when a credited death's opening hit was a GUESS rather than a known one.</summary>
    public const byte ApproxFlag = 0b1000_0000;

    /// <summary>
    /// Only the low six bits of the tag survive, and the top bit marks a guessed opening hit.
    /// Example: tag 5 with approx gives 0b1000_0101, which is 133. Bit 6 is never set here.
    /// </summary>
    public static byte DeathFlags(KillerTag tag, bool approx)
        => (byte)(((byte)tag & KillerMask) | (approx ? ApproxFlag : 0));

    /// <summary>
    /// Whether a kind value arrived as known. Unknown values are carried through
    /// for forward compatibility, so an old client stays on speaking terms with
    /// a newer host.
    /// </summary>
    public static bool IsKnown(GameEventKind k) => k switch
    {
        GameEventKind.Death or
        GameEventKind.DoubleKill or GameEventKind.ThreeDeaths or GameEventKind.AllDead or
        GameEventKind.MineExploded or GameEventKind.TurretBerserk or
        GameEventKind.ApparatusPulled or GameEventKind.LightsOut or
        GameEventKind.ShipTeleport or GameEventKind.InverseTeleport or
        GameEventKind.CruiserDestroyed or GameEventKind.MonsterKilled or
        GameEventKind.FireExitUsed or GameEventKind.LightningStrike or
        GameEventKind.MeteorShower or GameEventKind.ShipLeavesEarly or GameEventKind.ShipLeavesMidnight or
        GameEventKind.HaulReached or GameEventKind.NoBodiesRecovered or
        GameEventKind.ItemSoldHigh or GameEventKind.BigSale or GameEventKind.ManyItemsSold or GameEventKind.QuotaMet or
        GameEventKind.CompanyAttack => true,
        _ => false,
    };

    /// <summary>
    /// What a broadcast says, for a caller who knows how to name its subject.
    /// It takes a delegate rather than a roster so this stays pure.
    /// </summary>
    public static string Describe(GameEventRow e, System.Func<int, string> nameOf)
    {
        // Without a subject the name is empty, so nameOf is never asked about NoSubject.
        var who = e.HasSubject ? nameOf(e.Subject) : "";
        switch (e.Kind)
        {
            case GameEventKind.Death:
                // The killer comes out of the six-bit tag, and the suffix follows the flag bit
                // packed by DeathFlags.
                return $"{who}: {KillerTags.Name(e.Killer)}" + (e.Approx ? " (approx.)" : "");
            case GameEventKind.DoubleKill: return "Double kill!";
            case GameEventKind.ThreeDeaths: return "Third death of the round";
            case GameEventKind.AllDead: return "Everyone is dead";
            case GameEventKind.MineExploded: return "A mine went off";
            case GameEventKind.TurretBerserk: return "A turret went berserk";
            case GameEventKind.ApparatusPulled: return "The apparatus was pulled";
            case GameEventKind.LightsOut: return "Lights out";
            // Subjectless events get a line of their own, so an empty name never shows as
            // "Teleporter: ".
            case GameEventKind.ShipTeleport: return !e.HasSubject ? "Ship teleporter used" : $"Teleporter: {who}";
            case GameEventKind.InverseTeleport: return !e.HasSubject ? "Inverse teleport" : $"Inverse teleport: {who}";
            case GameEventKind.CruiserDestroyed: return "The Cruiser was destroyed";
            case GameEventKind.MonsterKilled: return "A monster was killed";
            case GameEventKind.FireExitUsed: return !e.HasSubject ? "Fire exit used" : $"{who} used a fire exit";
            case GameEventKind.LightningStrike: return "Lightning strike";
            case GameEventKind.MeteorShower: return "Meteor shower!";
            case GameEventKind.ShipLeavesEarly: return "The crew voted to leave early";
            case GameEventKind.ShipLeavesMidnight: return "The ship leaves at midnight";
            case GameEventKind.HaulReached: return "Haul target reached";
            case GameEventKind.NoBodiesRecovered: return "No bodies recovered";
            case GameEventKind.ItemSoldHigh: return "An item sold for $100+";
            case GameEventKind.BigSale: return "A $300+ sale";
            case GameEventKind.ManyItemsSold: return "10+ items sold at once";
            case GameEventKind.QuotaMet: return "Quota met";
            case GameEventKind.CompanyAttack: return "The Company got hungry";
            // Kinds that IsKnown rejects still render, as "?", rather than throwing, so a newer
            // host's event cannot break an older client.
            default: return "?";
        }
    }
}
