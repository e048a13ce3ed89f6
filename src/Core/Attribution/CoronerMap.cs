#pragma warning disable CS8625
using System;

namespace AfterlifeArcade.Core.Attribution
{
    /// <summary>
    /// Raw cause strings to KillerTag, by keyword.
    ///
    /// <para>First match wins, so a longer keyword comes before a shorter one it contains:
    /// the cruiser's explosion before the cruiser itself, ButlerBee before Bee.</para>
    /// </summary>
    public static class CoronerMap
    {
        /// <summary>Ordered pairs. Match is ordinal case-insensitive contains.</summary>
        private static readonly (string Keyword, KillerTag Tag)[] Keywords =
        {
            // Vehicles: the explosion before the cruiser itself
            ("CruiserExplo", KillerTag.CruiserExplosion), ("VehicleExplo", KillerTag.CruiserExplosion),
            ("Cruiser", KillerTag.CruiserCrash),      ("Vehicle", KillerTag.CruiserCrash),
            // Named monsters
            ("Bracken", KillerTag.Bracken), ("Flowerman", KillerTag.Bracken),
            ("CoilHead", KillerTag.CoilHead), ("Coilhead", KillerTag.CoilHead), ("SpringMan", KillerTag.CoilHead),
            ("Masked", KillerTag.Masked), ("Mimic", KillerTag.Masked), ("HauntedMask", KillerTag.Masked),
            ("Sapsucker", KillerTag.Sapsucker), ("Kiwi", KillerTag.Sapsucker),
            ("ForestGiant", KillerTag.Giant), ("ForestKeeper", KillerTag.Giant), ("Giant", KillerTag.Giant),
            ("Nutcracker", KillerTag.Nutcracker),
            ("Barber", KillerTag.Barber), ("ClaySurgeon", KillerTag.Barber),
            ("GhostGirl", KillerTag.GhostGirl), ("DressGirl", KillerTag.GhostGirl),
            ("OldBird", KillerTag.OldBird), ("RadMech", KillerTag.OldBird),
            ("ButlerBee", KillerTag.Butler), // before generic bees
            ("Bees", KillerTag.Bees), ("Bee", KillerTag.Bees),
            ("Leviathan", KillerTag.Leviathan), ("SandWorm", KillerTag.Leviathan), ("Worm", KillerTag.Leviathan),
            ("Jester", KillerTag.Jester),
            ("EyelessDog", KillerTag.EyelessDog), ("MouthDog", KillerTag.EyelessDog),
            ("Thumper", KillerTag.Thumper), ("Crawler", KillerTag.Thumper),
            ("Spider", KillerTag.Spider),
            ("SnareFlea", KillerTag.SnareFlea), ("Centipede", KillerTag.SnareFlea),
            ("HoardingBug", KillerTag.HoardingBug), ("HoarderBug", KillerTag.HoardingBug),
            ("Hygrodere", KillerTag.Blob), ("Blob", KillerTag.Blob), ("Slime", KillerTag.Blob),
            ("BaboonHawk", KillerTag.BaboonHawk), ("BaboonBird", KillerTag.BaboonHawk),
            ("KidnapperFox", KillerTag.KidnapperFox), ("BushWolf", KillerTag.KidnapperFox), ("Fox", KillerTag.KidnapperFox),
            ("Maneater", KillerTag.Maneater), ("CaveDweller", KillerTag.Maneater),
            ("Butler", KillerTag.Butler),
            ("SporeLizard", KillerTag.SporeLizard), ("Puffer", KillerTag.SporeLizard),
            ("Puma", KillerTag.Puma),
            ("CadaverBloom", KillerTag.CadaverBloom), ("Cadaver", KillerTag.CadaverBloom),
            // Machines
            ("Landmine", KillerTag.Landmine), ("Mine", KillerTag.Landmine),
            ("Turret", KillerTag.Turret),
            ("SpikeTrap", KillerTag.SpikeTrap), ("Spike", KillerTag.SpikeTrap),
            ("Jetpack", KillerTag.Jetpack),
            // Environment and self
            ("Quicksand", KillerTag.Quicksand), ("Drown", KillerTag.Drowned),
            ("Abandon", KillerTag.LeftBehind), ("LeftBehind", KillerTag.LeftBehind),
            ("Company", KillerTag.Company),
            ("Player", KillerTag.Teamkill), ("Shovel", KillerTag.Teamkill),
            ("Shotgun", KillerTag.Teamkill), ("Knife", KillerTag.Teamkill),
            ("Gravity", KillerTag.Fall), ("Fall", KillerTag.Fall),
        };

        /// <summary>Mapped tag, or null when nothing matches.</summary>
        public static KillerTag? TryMap(string key)
        {
            // Null or empty yields null without scanning.
            if (string.IsNullOrEmpty(key)) return null;
            // The list is scanned in order and the first contained keyword decides, ignoring case.
            // A key holding both "Player" and "Fall" maps to Teamkill, because "Player" comes
            // first. Any new keyword that contains an existing one must go before it, or it will
            // never match.
            foreach (var (kw, tag) in Keywords)
                if (key.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return tag;
            return null;
        }
    }
}
