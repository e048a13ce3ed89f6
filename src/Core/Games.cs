/*
 * Shared helpers for the game catalogue: direction-to-step conversion, the fixed list of minigames
 * with their display texts, a one-byte bitmask encoding of game sets, and a ranking routine that
 * turns per-player results into placements that account for ties. Mask and FromMask work as a pair
 * to pass a set of games as one byte, with bit positions taken from each GameId's underlying
 * value.
 */
using System.Collections.Generic;

namespace AfterlifeArcade.Core
{
    public static class DirExt
    {
        /// <summary>
        /// Screen-style axes: Up gives dy −1 and Down gives +1, so y grows downward. Any Dir other
        /// than the four moves yields 0 on both axes.
        /// </summary>
        public static int Dx(this Dir d) => d == Dir.Left ? -1 : d == Dir.Right ? 1 : 0;
        public static int Dy(this Dir d) => d == Dir.Up ? -1 : d == Dir.Down ? 1 : 0;
        /// <summary>
        /// Checks the underlying byte, treating values 1 to 4 as the movement directions.
        /// </summary>
        public static bool IsMove(this Dir d) => (byte)d >= 1 && (byte)d <= 4;
    }

    public static class Games
    {
        /// <summary>
        /// FromMask uses this fixed order, so every decoded list comes out in this order.
        /// </summary>
        public static readonly IReadOnlyList<GameId> All = new[]
        {
            GameId.TileFall, GameId.QteDuel, GameId.Dodge, GameId.GhostTag, GameId.Memory, GameId.MonsterQuiz, GameId.CreatureCount
        };

        /// <summary>
        /// A range check on the underlying byte. Keeping the upper limit at 7 keeps 1 &lt;&lt;
        /// value inside the byte that Mask builds.
        /// </summary>
        public static bool IsKnown(GameId g) => (byte)g >= 1 && (byte)g <= 7;

        /// <summary>
        /// The grid set and the round set do not overlap, and QteDuel belongs to neither.
        /// </summary>
        public static bool IsGrid(GameId g) => g == GameId.TileFall || g == GameId.Dodge || g == GameId.GhostTag;
        public static bool IsRound(GameId g) => g == GameId.Memory || g == GameId.MonsterQuiz || g == GameId.CreatureCount;

        public static string DisplayName(GameId g)
        {
            switch (g)
            {
                case GameId.TileFall: return "Tile Fall";
                case GameId.QteDuel: return "Reaction Duel";
                case GameId.Dodge: return "Dodge";
                case GameId.GhostTag: return "Ghost Tag";
                case GameId.Memory: return "Memory Sequence";
                case GameId.MonsterQuiz: return "Monster Quiz";
                case GameId.CreatureCount: return "Creature Count";
                default: return "?";
            }
        }

        public static string Blurb(GameId g)
        {
            switch (g)
            {
                case GameId.TileFall: return "Tiles crack under your feet. Keep moving. Last one standing wins.";
                case GameId.QteDuel: return "Press the shown key as fast as you can. Too early counts as a miss.";
                case GameId.Dodge: return "Rows and columns light up, then zap. Get out of the way. Last one standing wins.";
                case GameId.GhostTag: return "One ghost is IT. Touch someone to pass it on. Least time as IT wins.";
                case GameId.Memory: return "Watch the arrows, then repeat them. Longer every round. A mistake knocks you out.";
                case GameId.MonsterQuiz: return "Which monster is it? Pick the answer with your arrows. Fast and right scores most.";
                case GameId.CreatureCount: return "Count only the creatures you are told to. Faster every round. The worst count is out.";
                default: return "";
            }
        }

        public static string Short(GameId g)
        {
            switch (g)
            {
                case GameId.TileFall: return "keep moving, tiles fall";
                case GameId.QteDuel: return "fastest key press";
                case GameId.Dodge: return "dodge the zapping lines";
                case GameId.GhostTag: return "don't be IT";
                case GameId.Memory: return "repeat the arrows";
                case GameId.MonsterQuiz: return "which monster is it?";
                case GameId.CreatureCount: return "count the right creatures";
                default: return "";
            }
        }

        /// <summary>
        /// Bit n is set for a game whose underlying value is n; for example, value 3 sets 1
        /// &lt;&lt; 3 = 8. Ids outside 1–7 are skipped, and a repeated id sets the same bit again,
        /// so bit 0 is never set.
        /// </summary>
        public static byte Mask(IEnumerable<GameId> games)
        {
            byte m = 0;
            foreach (var g in games)
                if (IsKnown(g)) m |= (byte)(1 << (byte)g);
            return m;
        }

        /// <summary>
        /// Only bits belonging to games in All are read, so stray bits such as bit 0 are ignored.
        /// The result follows All's order and lists each game at most once.
        /// </summary>
        public static List<GameId> FromMask(byte mask)
        {
            var list = new List<GameId>();
            foreach (var g in All)
                if ((mask & (1 << (byte)g)) != 0) list.Add(g);
            return list;
        }
    }

    // (id, place) per player: 1-based, ties share a place; unranked ids get place 0.
    public readonly struct Placement : System.IEquatable<Placement>
    {
        public Placement(ulong id, int place) { Id = id; Place = place; }
        public ulong Id { get; }
        public int Place { get; }

        /// <summary>
        /// Equality compares both fields, so the same id with different places is unequal.
        /// </summary>
        public bool Equals(Placement other) => Id == other.Id && Place == other.Place;
        public override bool Equals(object obj) => obj is Placement p && Equals(p);
        public override int GetHashCode() => System.HashCode.Combine(Id, Place);
        public override string ToString() => Id + "#" + Place;
    }

    public static class Ranking
    {
        // better < 0: a is the better result. unranked: listed last with place 0.
        public static List<Placement> Compute<T>(IReadOnlyList<T> items, System.Func<T, ulong> id,
                                                 System.Comparison<T> better, System.Func<T, bool> unranked)
        {
            // Partitioning keeps each group in input order. Unranked items skip sorting and get
            // place 0 after all ranked items.
            var ranked = new List<T>();
            var unrankedList = new List<T>();
            foreach (var item in items)
            {
                if (unranked(item)) unrankedList.Add(item);
                else ranked.Add(item);
            }

            // An insertion sort that moves an item only past strictly worse ones, so items the
            // comparison calls equal keep their input order. The cost is quadratic in the number
            // of ranked items.
            for (var i = 1; i < ranked.Count; i++)
            {
                var x = ranked[i];
                var j = i - 1;
                while (j >= 0 && better(x, ranked[j]) < 0)
                {
                    ranked[j + 1] = ranked[j];
                    j--;
                }
                ranked[j + 1] = x;
            }

            var result = new List<Placement>(items.Count);
            for (var i = 0; i < ranked.Count; i++)
            {
                var place = i + 1;
                // Ties are checked only against the item just before, which gives competition
                // ranking: with higher better, results 5, 5, 3 get places 1, 1, 3, and a run of
                // ties shares the place of its first item.
                if (i > 0 && better(ranked[i], ranked[i - 1]) == 0)
                    place = result[i - 1].Place;
                result.Add(new Placement(id(ranked[i]), place));
            }
            foreach (var item in unrankedList)
                result.Add(new Placement(id(item), 0));
            return result;
        }
    }
}
