/*
 * Defines every bingo square once, in a static table built when the class is first used. Each
 * SquareDef holds an id, category, display label, the event kind that marks it, an optional set of
 * killers, a predicate on the round context deciding whether it may be dealt, and whether it
 * counts as common. The static constructor registers squares through Death and Add into a lookup
 * by id and a list kept in registration order. BingoCardGen walks that list to build its pool, and
 * BingoCard looks squares up by id when marking events.
 */
using System;
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Events;

namespace AfterlifeArcade.Core.Bingo
{
    // One bingo square. `Matches` is the whole closed vocabulary: a square
    // fires on one event kind, optionally from a set of killers.
    public sealed class SquareDef
    {
        /// <summary>
        /// Internal, so squares are created inside this assembly; the catalog's Add is where they
        /// are registered.
        /// </summary>
        internal SquareDef(BingoSquare id, SquareCategory category, string label,
            GameEventKind kind, KillerTag[] killers, Func<BingoContext, bool> allowed, bool common)
        {
            Id = id; Category = category; Label = label; Kind = kind;
            Killers = killers; Allowed = allowed; Common = common;
        }

        public BingoSquare Id { get; }
        public SquareCategory Category { get; }
        public string Label { get; }
        public GameEventKind Kind { get; }
        public KillerTag[] Killers { get; }
        public Func<BingoContext, bool> Allowed { get; }
        public bool Common { get; }

        /// <summary>
        /// A null Killers array accepts any killer; otherwise the event's killer must equal one of
        /// those listed. For example, CruiserDeath fires on a Death event from CruiserCrash,
        /// CruiserExplosion or RunOver.
        /// </summary>
        public bool Matches(GameEventRow e)
        {
            if (e.Kind != Kind) return false;
            if (Killers == null) return true;
            var k = e.Killer;
            foreach (var want in Killers) if (want == k) return true;
            return false;
        }
    }

    public static class BingoCatalog
    {
        /// <summary>
        /// A second Add with the same id replaces the entry here but leaves the earlier def in
        /// AllDefs too.
        /// </summary>
        static readonly Dictionary<BingoSquare, SquareDef> ById = new Dictionary<BingoSquare, SquareDef>();
        /// <summary>
        /// Registration order fixes the order in which the pool is built, and so which card a given
        /// seed shuffles into.
        /// </summary>
        static readonly List<SquareDef> AllDefs = new List<SquareDef>();

        static BingoCatalog()
        {
            // Shared predicates: always admits the square in every round, and notCompany only
            // outside Company rounds.
            var always = (Func<BingoContext, bool>)(_ => true);
            var notCompany = (Func<BingoContext, bool>)(c => !c.IsCompany);

            // deaths
            Death(BingoSquare.FallDeath, "Fall to death", always, false, KillerTag.Fall);
            // LeftBehind is the only Death square marked common, so it is the only one the
            // common-first pass can pick.
            Death(BingoSquare.LeftBehind, "Left behind", always, true, KillerTag.LeftBehind);
            Death(BingoSquare.MineDeath, "Blown up by a mine", c => c.HasMines, false, KillerTag.Landmine);
            Death(BingoSquare.Drowned, "Drowned", c => c.Weather == Weather.Flooded, false, KillerTag.Drowned);
            Death(BingoSquare.Quicksand, "Quicksand", c => c.Weather == Weather.Rainy, false, KillerTag.Quicksand);
            Death(BingoSquare.Teamkill, "Teamkill", c => c.LivingAtStart >= 2, false, KillerTag.Teamkill);
            Death(BingoSquare.CruiserDeath, "Cruiser death", c => c.HasCruiser, false,
                KillerTag.CruiserCrash, KillerTag.CruiserExplosion, KillerTag.RunOver);
            // DoubleKill and EveryoneDead fire on their own event kinds with no killer filter, so
            // they go through Add rather than Death.
            Add(BingoSquare.DoubleKill, SquareCategory.Death, "Double kill", GameEventKind.DoubleKill, null,
                c => c.Players >= 3, false);
            Add(BingoSquare.EveryoneDead, SquareCategory.Death, "Everyone dead", GameEventKind.AllDead, null, always, false);
            Death(BingoSquare.TurretKill, "Shot by a turret", c => c.HasTurrets, false, KillerTag.Turret);
            Death(BingoSquare.SpikeTrapKill, "Spike trap kill", c => c.HasSpikeTraps, false, KillerTag.SpikeTrap);
            Death(BingoSquare.FedToCompany, "Fed to the Company", c => c.IsCompany, false, KillerTag.Company);

            // all killed by a specific enemy: enumerate the enemy KillerTags
            for (var k = KillerTag.Bracken; k <= KillerTag.CadaverBloom; k++)
            {
                // Declared inside the loop, so each lambda captures its own enemy kind; a tag that
                // maps to no enemy gives None, and the square then depends on whether Enemies
                // contains None.
                var kind = EnemyFor(k);
                // The square id is the KillerTag's numeric value cast to BingoSquare. Tags from
                // Bracken to CadaverBloom must share numbers with their BingoSquare entries.
                Death((BingoSquare)k, "Killed by " + KillerTags.Name(k),
                    c => !c.IsCompany && c.Enemies.Contains(kind), false, k);
            }

            // map
            Add(BingoSquare.MineExploded, SquareCategory.Map, "A mine goes off", GameEventKind.MineExploded,
                null, c => c.HasMines, true);
            Add(BingoSquare.TurretBerserk, SquareCategory.Map, "Turret berserk", GameEventKind.TurretBerserk,
                null, c => c.HasTurrets, false);
            Add(BingoSquare.ApparatusPulled, SquareCategory.Map, "Apparatus pulled", GameEventKind.ApparatusPulled,
                null, c => c.HasDockedApparatus, false);
            // Squares gated by notCompany are never dealt in a Company round.
            Add(BingoSquare.LightsOut, SquareCategory.Map, "Lights out", GameEventKind.LightsOut, null, notCompany, false);
            Add(BingoSquare.ShipTeleport, SquareCategory.Map, "Ship teleporter used", GameEventKind.ShipTeleport,
                null, c => c.HasTeleporter, false);
            Add(BingoSquare.InverseTeleport, SquareCategory.Map, "Inverse teleport", GameEventKind.InverseTeleport,
                null, c => c.HasInverseTeleporter && !c.IsCompany, false);
            Add(BingoSquare.CruiserDestroyed, SquareCategory.Map, "Cruiser destroyed", GameEventKind.CruiserDestroyed,
                null, c => c.HasCruiser, false);
            Add(BingoSquare.MonsterKilled, SquareCategory.Map, "Crew kills a monster", GameEventKind.MonsterKilled,
                null, notCompany, false);
            Add(BingoSquare.FireExitUsed, SquareCategory.Map, "Fire exit used", GameEventKind.FireExitUsed,
                null, notCompany, false);
            Add(BingoSquare.LightningStrike, SquareCategory.Map, "Lightning strike", GameEventKind.LightningStrike,
                null, c => !c.IsCompany && c.Weather == Weather.Stormy, false);
            Add(BingoSquare.MeteorShower, SquareCategory.Map, "Meteor shower", GameEventKind.MeteorShower,
                null, notCompany, false);
            // Needs at least two players in addition to a non-Company round.
            Add(BingoSquare.ShipLeavesEarly, SquareCategory.Map, "Vote to leave early", GameEventKind.ShipLeavesEarly,
                null, c => !c.IsCompany && c.Players >= 2, false);
            Add(BingoSquare.ShipLeavesMidnight, SquareCategory.Map, "Ship leaves at midnight", GameEventKind.ShipLeavesMidnight,
                null, notCompany, false);

            // end of round
            Add(BingoSquare.HaulReached, SquareCategory.EndOfRound, "Haul target", GameEventKind.HaulReached,
                null, c => !c.IsCompany && c.HaulTarget > 0, true);
            Add(BingoSquare.NoBodiesRecovered, SquareCategory.EndOfRound, "No bodies recovered",
                GameEventKind.NoBodiesRecovered, null, notCompany, false);
            // Requires four or more players at deal time.
            Add(BingoSquare.ThreeDeaths, SquareCategory.EndOfRound, "3+ deaths", GameEventKind.ThreeDeaths,
                null, c => c.Players >= 4, false);

            // company
            var isCompany = (Func<BingoContext, bool>)(c => c.IsCompany);
            // ItemSoldHigh and QuotaMet are the common Company squares, so in Company rounds they
            // can fill the common-first slots.
            Add(BingoSquare.ItemSoldHigh, SquareCategory.Company, "Item sold for $100+", GameEventKind.ItemSoldHigh,
                null, isCompany, true);
            Add(BingoSquare.BigSale, SquareCategory.Company, "A $300+ sale", GameEventKind.BigSale, null, isCompany, false);
            Add(BingoSquare.ManyItemsSold, SquareCategory.Company, "10+ items in one sale", GameEventKind.ManyItemsSold,
                null, isCompany, false);
            Add(BingoSquare.QuotaMet, SquareCategory.Company, "Quota met", GameEventKind.QuotaMet, null, isCompany, true);
            Add(BingoSquare.CompanyAttack, SquareCategory.Company, "The Company gets hungry", GameEventKind.CompanyAttack,
                null, isCompany, false);
        }

        /// <summary>
        /// Exposed read-only, in registration order.
        /// </summary>
        public static IReadOnlyList<SquareDef> All => AllDefs;

        /// <summary>
        /// Returns null for an id never registered; BingoCard.Mark skips any square with no def.
        /// </summary>
        public static SquareDef Get(BingoSquare id) => ById.TryGetValue(id, out var d) ? d : null;

        /// <summary>
        /// Byte 0 passes as the free space even though no def is registered for it.
        /// </summary>
        public static bool IsKnown(byte id) => id == 0 || ById.ContainsKey((BingoSquare)id);

        public static string Label(BingoSquare id, int haulTarget)
        {
            if (id == BingoSquare.Free) return "FREE";
            // A positive target gives text such as "Haul $500+"; otherwise the stored label is
            // used.
            if (id == BingoSquare.HaulReached && haulTarget > 0)
                return "Haul $" + haulTarget.ToString() + "+";
            var d = Get(id);
            // Unregistered ids show "?" instead of throwing.
            return d != null ? d.Label : "?";
        }

        public static CandidateKind EnemyFor(KillerTag tag)
        {
            // Scans CandidateKind from Bracken to OtherEnemy and returns the first kind whose
            // KillerTags.OfEnemy value equals the tag, or None when none matches.
            for (var c = CandidateKind.Bracken; c <= CandidateKind.OtherEnemy; c++)
                if (KillerTags.OfEnemy(c) == tag) return c;
            return CandidateKind.None;
        }

        /// <summary>
        /// Every square added here marks on GameEventKind.Death and carries a killer filter from
        /// the trailing tags.
        /// </summary>
        static void Death(BingoSquare id, string label, Func<BingoContext, bool> allowed, bool common,
            params KillerTag[] killers)
            => Add(id, SquareCategory.Death, label, GameEventKind.Death, killers, allowed, common);

        static void Add(BingoSquare id, SquareCategory cat, string label, GameEventKind kind,
            KillerTag[] killers, Func<BingoContext, bool> allowed, bool common)
        {
            var d = new SquareDef(id, cat, label, kind, killers, allowed, common);
            // Each def goes into both the lookup and the ordered list.
            ById[id] = d; AllDefs.Add(d);
        }
    }
}
