/*
 * Gives player-facing names and classifications for KillerTag and CandidateKind codes. Name turns
 * a tag into display text, and any tag not listed, including Unknown, is shown as "Unknown".
 * OfEnemy converts a candidate picked by KillerResolver into a killer tag. Enemies map to their
 * same-named tag, OtherEnemy to Monster, Cruiser to RunOver and ShotgunPlayer to Teamkill, and any
 * unlisted kind to Unknown. IsKnown and IsEnemy test codes by numeric range, so their answers
 * depend on the order in which the enum members are declared.
 */
namespace AfterlifeArcade.Core.Attribution;

/// <summary>
/// Names and classification helpers for the <see cref="KillerTag"/> and
/// <see cref="CandidateKind"/> codes.
/// </summary>
public static class KillerTags
{
    // Highest wire code a killer tag may take.
    public const int MaxValue = 63;

    /// <summary>
    /// Both ranges include their ends. A tag counts as known when it is declared at or before
    /// Company, or anywhere from Bracken through Monster. Tags declared between Company and
    /// Bracken, or after Monster, return false. Whether a new member counts as known therefore
    /// depends on where it is placed in the enum.
    /// </summary>
    public static bool IsKnown(KillerTag t) => t <= KillerTag.Company
        || (t >= KillerTag.Bracken && t <= KillerTag.Monster);

    /// <summary>
    /// Player-facing word for each killer: the NAME you bet on.
    /// </summary>
    public static string Name(KillerTag t) => t switch
    {
        KillerTag.Fall             => "Fall",
        KillerTag.LeftBehind       => "Left behind",
        KillerTag.Void             => "Fell into the void",
        KillerTag.OutOfBounds      => "Out of bounds",
        KillerTag.Drowned          => "Drowned",
        KillerTag.Quicksand        => "Quicksand",
        KillerTag.Landmine         => "Landmine",
        KillerTag.Explosion        => "Explosion",
        KillerTag.Teamkill         => "Teamkill",
        KillerTag.Turret           => "Turret",
        KillerTag.SpikeTrap        => "Spike trap",
        KillerTag.CruiserCrash     => "Cruiser crash",
        KillerTag.CruiserExplosion => "Cruiser explosion",
        KillerTag.RunOver          => "Run over",
        KillerTag.Jetpack          => "Jetpack crash",
        KillerTag.MapHazard        => "Map hazard",
        KillerTag.Company          => "The Company",
        KillerTag.Bracken          => "Bracken",
        KillerTag.CoilHead         => "Coil-head",
        KillerTag.Masked           => "Masked",
        KillerTag.Giant            => "Forest Keeper",
        KillerTag.Nutcracker       => "Nutcracker",
        KillerTag.Barber           => "Barber",
        KillerTag.GhostGirl        => "Ghost girl",
        KillerTag.OldBird          => "Old Bird",
        KillerTag.Sapsucker        => "Giant Sapsucker",
        KillerTag.Bees             => "Circuit bees",
        KillerTag.Leviathan        => "Earth Leviathan",
        KillerTag.Jester           => "Jester",
        KillerTag.EyelessDog       => "Eyeless dog",
        KillerTag.Thumper          => "Thumper",
        KillerTag.Spider           => "Bunker spider",
        KillerTag.SnareFlea        => "Snare flea",
        KillerTag.HoardingBug      => "Hoarding bug",
        KillerTag.Blob             => "Hygrodere",
        KillerTag.BaboonHawk       => "Baboon hawk",
        KillerTag.KidnapperFox     => "Kidnapper fox",
        KillerTag.Maneater         => "Maneater",
        KillerTag.Butler           => "Butler",
        KillerTag.SporeLizard      => "Spore lizard",
        KillerTag.Puma             => "Puma",
        KillerTag.CadaverBloom     => "Cadaver bloom",
        KillerTag.Monster          => "A monster",
        _                          => "Unknown",
    };

    /// <summary>CandidateKind → the same-named killer, for heuristic picks. <see cref="CandidateKind.OtherEnemy"/>
    /// maps to the generic monster tag.</summary>
    public static KillerTag OfEnemy(CandidateKind k) => k switch
    {
        CandidateKind.Bracken      => KillerTag.Bracken,
        CandidateKind.CoilHead     => KillerTag.CoilHead,
        CandidateKind.Masked       => KillerTag.Masked,
        CandidateKind.Giant        => KillerTag.Giant,
        CandidateKind.Nutcracker   => KillerTag.Nutcracker,
        CandidateKind.Barber       => KillerTag.Barber,
        CandidateKind.GhostGirl    => KillerTag.GhostGirl,
        CandidateKind.OldBird      => KillerTag.OldBird,
        CandidateKind.Sapsucker    => KillerTag.Sapsucker,
        CandidateKind.Bees         => KillerTag.Bees,
        CandidateKind.Leviathan    => KillerTag.Leviathan,
        CandidateKind.Jester       => KillerTag.Jester,
        CandidateKind.EyelessDog   => KillerTag.EyelessDog,
        CandidateKind.Thumper      => KillerTag.Thumper,
        CandidateKind.Spider       => KillerTag.Spider,
        CandidateKind.SnareFlea    => KillerTag.SnareFlea,
        CandidateKind.HoardingBug  => KillerTag.HoardingBug,
        CandidateKind.Blob         => KillerTag.Blob,
        CandidateKind.BaboonHawk   => KillerTag.BaboonHawk,
        CandidateKind.KidnapperFox => KillerTag.KidnapperFox,
        CandidateKind.Maneater     => KillerTag.Maneater,
        CandidateKind.Butler       => KillerTag.Butler,
        CandidateKind.SporeLizard  => KillerTag.SporeLizard,
        CandidateKind.Puma         => KillerTag.Puma,
        CandidateKind.CadaverBloom => KillerTag.CadaverBloom,
        CandidateKind.OtherEnemy   => KillerTag.Monster,
        CandidateKind.Turret         => KillerTag.Turret,
        CandidateKind.Cruiser        => KillerTag.RunOver,
        CandidateKind.SpikeTrap      => KillerTag.SpikeTrap,
        CandidateKind.ShotgunPlayer  => KillerTag.Teamkill,
        _                            => KillerTag.Unknown,
    };

    /// <summary>
    /// True for kinds declared from Bracken through OtherEnemy, with both ends included. A new
    /// enemy kind must sit inside that span to be counted, and kinds placed after OtherEnemy return
    /// false.
    /// </summary>
    public static bool IsEnemy(CandidateKind k) => k >= CandidateKind.Bracken && k <= CandidateKind.OtherEnemy;
}
