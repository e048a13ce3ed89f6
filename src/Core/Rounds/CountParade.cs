/*
 * Defines three round games, each packing its prompt into a byte payload and grading from that
 * payload. Creature Count builds a parade from a seed and a level. Memory packs a sequence of
 * directions, and Monster Quiz picks a clue with four shuffled names. Each MakePrompt writes the
 * payload plus show and answer times into the prompt. The static decoders (Parade, Sequence, Clue)
 * read the payload back, so Judge and Truth recompute the answer from the prompt alone. QuizRules
 * remembers the clues it has already asked on its own instance.
 */
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Rounds;

// One pass of a creature parade.
public readonly struct ParadeEntry
{
    public ParadeEntry(int startMs, int crossMs, int lane, int rider, int mount, bool reverse)
    {
        StartMs = startMs;
        CrossMs = crossMs;
        Lane = lane;
        Rider = rider;
        Mount = mount;
        Reverse = reverse;
    }

    public int StartMs { get; }
    public int CrossMs { get; }   // time to cross the screen once
    public int Lane { get; }
    public int Rider { get; }
    /// <summary>
    /// Mount is a Creatures index, or -1 for a rider shown alone, which Label prints as just the
    /// rider's name.
    /// </summary>
    public int Mount { get; }
    public bool Reverse { get; }

    /// <summary>
    /// Both indices must be equal, so a swapped pair or a lone rider never matches the target pair.
    /// </summary>
    public bool Matches(int rider, int mount) => Rider == rider && Mount == mount;
}

// The parade is generated wholly from a seed, so the server and every client
// build the same one.
public sealed class CountParade
{
    /// <summary>
    /// Build clamps the level to 0..MaxLevel; at 15 it gives 34 entries, 3 lanes, a 1500 ms base
    /// crossing and 50% reversed passes.
    /// </summary>
    public const int MaxLevel = 15;

    /// <summary>
    /// Riders and mounts are stored as indices into this array, so reordering or removing names
    /// changes the parade that an existing seed produces.
    /// </summary>
    public static readonly string[] Creatures = new[]
    {
        "Bracken", "Hoarding Bug", "Thumper", "Snare Flea", "Spore Lizard",
        "Coil-Head", "Jester", "Nutcracker", "Butler", "Baboon Hawk",
        "Eyeless Dog", "Forest Keeper", "Bunker Spider", "Masked",
        "Manticoil", "Tulip Snake",
    };

    private CountParade(int target, int targetMount, int lanes, int durationMs, List<ParadeEntry> entries, int count)
    {
        Rider = target;
        Mount = targetMount;
        Lanes = lanes;
        DurationMs = durationMs;
        Entries = entries;
        TargetCount = count;
    }

    public int Rider { get; }
    public int Mount { get; }
    public int Lanes { get; }
    public int DurationMs { get; }
    public IReadOnlyList<ParadeEntry> Entries { get; }
    /// <summary>
    /// TargetCount is the number of exact target pairs; every other entry differs in rider or
    /// mount, so this is the correct answer to the count.
    /// </summary>
    public int TargetCount { get; }

    public string Phrase => Creatures[Rider] + " riding a " + Creatures[Mount];

    public static string Label(int rider, int mount) =>
        mount < 0 ? Creatures[rider] : Creatures[rider] + " on a " + Creatures[mount];

    // Guaranteed the target pair appears at least twice, always as itself:
    // otherwise "how many were there" could be 0 and mean nothing.
    public static CountParade Build(uint seed, int level)
    {
        // A level above MaxLevel behaves as MaxLevel and a negative one as 0.
        level = System.Math.Max(0, System.Math.Min(MaxLevel, level));
        // Every draw below comes from this one generator in this order; adding, removing or
        // reordering a draw changes the parade every client builds from the same seed.
        var rng = new Rng(seed);
        int n = Creatures.Length;
        int target = rng.Next(n);
        // The offset of 1 plus the draw, wrapped by n, keeps targetMount different from target as
        // long as the draw stays below n - 1: with 16 creatures, target 15 and a draw of 3 give
        // (15 + 1 + 3) % 16 = 3.
        int targetMount = (target + 1 + rng.Next(n - 1)) % n;

        // Level 0 gives 9 entries, 1 lane, a 3600 ms crossing, a 10500 ms window and no reversed
        // passes; the entry count reaches its cap of 34 at level 13, and the crossing reaches its
        // 1500 ms floor at level 14.
        int total = System.Math.Min(34, 9 + 2 * level);
        int lanes = level < 2 ? 1 : (level < 5 ? 2 : 3);
        int baseCross = System.Math.Max(1500, 3600 - 160 * level);
        int windowMs = System.Math.Max(5500, 10500 - 250 * level);
        int reversePct = level < 3 ? 0 : (level < 7 ? 25 : 50);

        // Capping at half the entries leaves room for distractors; since total is at least 9, this
        // cap is never below 4.
        int targetCount = System.Math.Min(total / 2, rng.Range(2, 4 + level / 2));
        var pairs = new List<(int rider, int mount)>();
        // The exact target pairs are added here and nowhere else, because no branch of the filler
        // loop below can produce rider target with mount targetMount.
        for (int i = 0; i < targetCount; i++) pairs.Add((target, targetMount));
        while (pairs.Count < total)
        {
            // Case 0 swaps rider and mount, cases 1 and 2 keep one half of the pair with a
            // different other half, and case 3 shows one of the two alone. The other two outcomes
            // fall to default, which uses an unrelated rider.
            switch (rng.Next(6))
            {
                case 0: pairs.Add((targetMount, target)); break;            // the other rider
                case 1: pairs.Add((target, Other(rng, n, target, targetMount))); break;
                case 2: pairs.Add((Other(rng, n, target, targetMount), targetMount)); break;
                case 3: pairs.Add((rng.Next(2) == 0 ? target : targetMount, -1)); break; // one of the two without a mount
                default:
                {
                    int a = Other(rng, n, target, targetMount);
                    // Other(rng, n, a, a) excludes only a, so the mount may still be target or
                    // targetMount; the rider a is never target, so the pair still cannot match.
                    pairs.Add((a, rng.Next(3) == 0 ? -1 : Other(rng, n, a, a)));
                    break;
                }
            }
        }
        // Shuffling mixes the target pairs, which were added first, among the distractors before
        // start times are handed out.
        rng.Shuffle(pairs);

        var entries = new List<ParadeEntry>(pairs.Count);
        // Each entry gets an even share of the window; at level 0 that is 10500 / 9 ≈ 1166.7 ms,
        // so entry 3 nominally starts at 3500 ms.
        double slot = (double)windowMs / pairs.Count;
        int end = 0;
        for (int i = 0; i < pairs.Count; i++)
        {
            // Jitter is 35% of a slot (408 ms in the level 0 case) and moves a start by a draw
            // from rng.Range(-jitter, jitter); a start pushed below 0 is clamped to 0.
            int jitter = (int)(slot * 0.35);
            int start = (int)(i * slot) + (jitter > 0 ? rng.Range(-jitter, jitter) : 0);
            start = System.Math.Max(0, start);
            // The crossing time varies by up to an eighth of the base in either direction, for
            // example 3600 ± 450 ms at level 0.
            int cross = baseCross + rng.Range(-baseCross / 8, baseCross / 8);
            // Below level 3 reversePct is 0, so the short-circuit skips the rng.Next(100) draw;
            // that skip is part of the fixed draw order.
            bool reverse = reversePct > 0 && rng.Next(100) < reversePct;
            entries.Add(new ParadeEntry(start, cross, rng.Next(lanes), pairs[i].rider, pairs[i].mount, reverse));
            // end tracks the latest moment any creature is still on screen and becomes DurationMs.
            end = System.Math.Max(end, start + cross);
        }
        // Jitter can move a later slot ahead of an earlier one, so the entries are sorted again by
        // start time.
        entries.Sort((x, y) => x.StartMs.CompareTo(y.StartMs));

        return new CountParade(target, targetMount, lanes, end, entries, targetCount);
    }

    private static int Other(Rng rng, int n, int a, int b)
    {
        int c;
        // Redraws until the index differs from both a and b, which needs at least three creatures
        // when a and b differ.
        do { c = rng.Next(n); } while (c == a || c == b);
        return c;
    }
}

// "Creature Count": a creature parade crosses the screen and each player
// counts how many times one exact pair appears.
public sealed class CountRules : IRoundRules
{
    public GameId Game => GameId.CreatureCount;
    public int MaxRounds => 12;
    public bool Eliminates => true;

    /// <summary>
    /// LateCountMs keeps counting open past the answer time (see RoundClientRound.Counting); ReadMs
    /// is the reading time before the parade starts, and it is added to the show time.
    /// </summary>
    public const int LateCountMs = 600;
    public const int ReadMs = 1500;

    public static CountParade Parade(RoundPrompt p)
    {
        // The payload holds four seed bytes, least significant first, then the level byte;
        // anything shorter than five bytes is rejected.
        if (p.Payload.Length < 5) throw new System.ArgumentException("bad Creature Count payload");
        uint seed = (uint)(p.Payload[0] | (p.Payload[1] << 8) | (p.Payload[2] << 16) | (p.Payload[3] << 24));
        return CountParade.Build(seed, p.Payload[4]);
    }

    public void MakePrompt(RoundPrompt prompt, int alive, Rng rng)
    {
        uint seed = rng.NextUInt();
        // The round number becomes the level, capped at MaxLevel so that it fits the byte and
        // agrees with Build's clamp.
        var level = (byte)System.Math.Min(CountParade.MaxLevel, prompt.Round);
        prompt.Payload = new[]
        {
            (byte)seed, (byte)(seed >> 8), (byte)(seed >> 16), (byte)(seed >> 24), level,
        };
        // The parade is built from the new payload only to learn its duration, so answers open
        // once the reading time and the whole parade have passed.
        prompt.ShowMs = ReadMs + Parade(prompt).DurationMs;
        prompt.AnswerMs = 1000;
    }

    public RoundJudgement Judge(RoundPrompt prompt, RoundAnswer answer)
    {
        // The truth is rebuilt from the payload rather than stored, which relies on Build giving
        // the same parade for the same seed and level.
        int truth = Parade(prompt).TargetCount;
        // A missing or empty answer counts as 0, so with a truth of 3 it scores -3.
        int said = (!answer.Given || answer.Payload == null || answer.Payload.Length < 1) ? 0 : answer.Payload[0];
        int off = System.Math.Abs(said - truth);
        // Points are the negated distance: saying 5 when 3 passed gives -2, and only an exact
        // count is Correct.
        return new RoundJudgement { Points = -off, Correct = off == 0, Detail = (short)said };
    }

    public short Truth(RoundPrompt prompt) => (short)Parade(prompt).TargetCount;
}

// "Memory": a sequence of directions is shown, then entered again from memory.
public sealed class MemoryRules : IRoundRules
{
    public GameId Game => GameId.Memory;
    public int MaxRounds => 14;
    public bool Eliminates => true;

    public static Dir[] Sequence(RoundPrompt p, out int stepMs)
    {
        // Byte 0 is the length, bytes 1 and 2 hold the step time least significant first, and one
        // Dir byte per step follows; the length is checked again once len is known.
        if (p.Payload.Length < 3) throw new System.ArgumentException("bad Memory payload");
        int len = p.Payload[0];
        stepMs = p.Payload[1] | (p.Payload[2] << 8);
        if (p.Payload.Length < 3 + len) throw new System.ArgumentException("bad Memory payload");
        var seq = new Dir[len];
        for (int i = 0; i < len; i++) seq[i] = (Dir)p.Payload[3 + i];
        return seq;
    }

    public void MakePrompt(RoundPrompt prompt, int alive, Rng rng)
    {
        // Round 0 shows 3 steps and each round adds one, up to 40. The step time drops 30 ms per
        // round to a 320 ms floor, reached at round 13, so round 5 shows 8 steps at 550 ms.
        int len = System.Math.Min(40, 3 + prompt.Round);
        int step = System.Math.Max(320, 700 - 30 * prompt.Round);
        var data = new byte[3 + len];
        data[0] = (byte)len;
        data[1] = (byte)step;
        data[2] = (byte)(step >> 8);
        // Each step is stored as 1 plus a draw from rng.Next(4), and Sequence reads it back as a
        // Dir.
        for (int i = 0; i < len; i++) data[3 + i] = (byte)(1 + rng.Next(4));
        prompt.Payload = data;
        // With 8 steps at 550 ms, the show time is 800 + 4400 = 5200 ms and the answer window is
        // 2500 + 6400 = 8900 ms.
        prompt.ShowMs = 800 + len * step;
        prompt.AnswerMs = 2500 + len * 800;
    }

    public RoundJudgement Judge(RoundPrompt prompt, RoundAnswer answer)
    {
        var seq = Sequence(prompt, out _);
        int matched = 0;
        // Only the unbroken prefix counts: entries after the first wrong direction earn nothing,
        // and entries past the end of the sequence are ignored.
        if (answer.Given && answer.Payload != null)
            while (matched < seq.Length && matched < answer.Payload.Length && answer.Payload[matched] == (byte)seq[matched]) matched++;
        // A full match jumps to 1000 points while a partial one scores its prefix length, so 7 of
        // 8 correct gives 7.
        bool full = matched == seq.Length;
        return new RoundJudgement
        {
            Points = full ? 1000 : matched,
            Correct = full,
            Detail = (short)matched,
        };
    }

    /// <summary>
    /// Truth reports the sequence length, or -1 for an empty payload.
    /// </summary>
    public short Truth(RoundPrompt prompt) => prompt.Payload.Length == 0 ? (short)-1 : prompt.Payload[0];
}

// One clue asked on the Monster Quiz and the creature it describes.
public readonly struct QuizClue
{
    public QuizClue(int monster, string clue) { Monster = monster; Clue = clue; }
    public int Monster { get; }   // index into Monsters
    public string Clue { get; }
}

// "Monster Quiz": a clue about a creature and four names to pick from.
// A faster correct answer scores a little more.
public sealed class QuizRules : IRoundRules
{
    /// <summary>
    /// AnswerWindowMs is both the answer time and the cap applied to answer times in the speed
    /// bonus.
    /// </summary>
    public const int AnswerWindowMs = 9000;

    public GameId Game => GameId.MonsterQuiz;
    public int MaxRounds => 7;
    public bool Eliminates => false;

    /// <summary>
    /// Clue monsters and option bytes index this list, which is not in the same order as
    /// CountParade.Creatures from Earth Leviathan onward.
    /// </summary>
    public static readonly string[] Monsters =
    {
        "Bracken", "Hoarding Bug", "Thumper", "Snare Flea", "Spore Lizard", "Coil-Head",
        "Jester", "Nutcracker", "Butler", "Baboon Hawk", "Eyeless Dog", "Forest Keeper",
        "Earth Leviathan", "Bunker Spider", "Hygrodere", "Ghost Girl", "Masked", "Old Bird",
        "Barber", "Tulip Snake", "Maneater", "Circuit Bees",
    };

    public static readonly QuizClue[] Clues =
    {
        new QuizClue(0, "Stare at it and it gets angry. Turn your back and it snaps your neck."),
        new QuizClue(0, "It drags your body away to its den and hides from your flashlight."),
        new QuizClue(1, "It collects scrap in its nest and says \"Yippee\"."),
        new QuizClue(1, "Take something from its nest and it chases you down."),
        new QuizClue(2, "Fast on the straights, slow in the corners. Break line of sight around a bend."),
        new QuizClue(3, "It waits on the ceiling and drops onto your head."),
        new QuizClue(3, "It wraps around your face; a teammate has to hit it off you."),
        new QuizClue(4, "Shy and slow. It puffs a cloud of spores when scared."),
        new QuizClue(5, "It only moves when nobody is looking at it."),
        new QuizClue(5, "A mannequin on a spring that rushes you when you blink."),
        new QuizClue(6, "It winds its box with music; when the music stops, run."),
        new QuizClue(6, "A harmless box... until the lid pops and it hunts everyone inside."),
        new QuizClue(7, "A soldier toy with a shotgun that shoots anything that moves."),
        new QuizClue(7, "It turns its head around looking for movement and drops shells when it dies."),
        new QuizClue(8, "A polite servant in the mansion who stabs you when you are alone."),
        new QuizClue(8, "When it dies, it pops and releases a swarm of bugs."),
        new QuizClue(9, "It hunts in flocks outside and steals scrap from your hands."),
        new QuizClue(10, "Blind, so it hunts by sound. Stay quiet."),
        new QuizClue(10, "Its pack roams outside at night and lunges at any noise."),
        new QuizClue(11, "A giant that grabs players and eats them whole."),
        new QuizClue(11, "Tall, outside, and it walks right through the trees after you."),
        new QuizClue(12, "It burrows underground and bursts out of the dirt to swallow you."),
        new QuizClue(13, "It weaves webs across the hallways and waits."),
        new QuizClue(14, "A slow slime that follows you through the halls and cannot be killed."),
        new QuizClue(15, "Only one player can see her. She chooses a target and the lights flicker."),
        new QuizClue(16, "It looks like your dead teammate and walks back to the ship."),
        new QuizClue(16, "It wears a mask, and whoever it hugs becomes one of them."),
        new QuizClue(17, "A giant robot that wakes up and fires rockets across the moon."),
        new QuizClue(18, "It snips with giant scissors in the dark; you hear it before you see it."),
        new QuizClue(19, "It latches on and lifts you off the ground to fly you away."),
        new QuizClue(20, "A crying baby you can carry; neglect it and it grows into a monster."),
        new QuizClue(21, "A buzzing hive outside; take it and they zap you."),
    };

    /// <summary>
    /// Kept on the rules instance, so repeats are avoided only among prompts made by the same
    /// instance.
    /// </summary>
    private readonly HashSet<int> _asked = new();

    public static int Clue(RoundPrompt p, out int[] options)
    {
        // The clue index takes two bytes, least significant first, followed by four Monsters
        // indices in display order.
        if (p.Payload.Length < 6) throw new System.ArgumentException("bad Monster Quiz payload");
        int index = p.Payload[0] | (p.Payload[1] << 8);
        if (index >= Clues.Length) throw new System.ArgumentException("unknown clue");
        options = new int[] { p.Payload[2], p.Payload[3], p.Payload[4], p.Payload[5] };
        return index;
    }

    public static int CorrectOption(RoundPrompt p)
    {
        int clue = Clue(p, out var options);
        // The result is the position of the correct name among the options, or -1 if it is not one
        // of them.
        return System.Array.IndexOf(options, Clues[clue].Monster);
    }

    public void MakePrompt(RoundPrompt prompt, int alive, Rng rng)
    {
        int clue;
        // guard stops the retries after 64 draws, so once every clue has been asked a repeat is
        // accepted instead of looping forever.
        int guard = 0;
        do
        {
            clue = rng.Next(Clues.Length);
        } while (_asked.Contains(clue) && ++guard < 64);
        _asked.Add(clue);

        int truth = Clues[clue].Monster;
        // The correct name goes in first and distinct random names fill the rest, so no creature
        // appears twice among the four options.
        var options = new List<int> { truth };
        while (options.Count < 4)
        {
            int m = rng.Next(Monsters.Length);
            if (!options.Contains(m)) options.Add(m);
        }
        rng.Shuffle(options);

        prompt.Payload = new[] { (byte)clue, (byte)(clue >> 8), (byte)options[0], (byte)options[1], (byte)options[2], (byte)options[3] };
        // With ShowMs at 0, answering opens as soon as the prompt starts.
        prompt.ShowMs = 0;
        prompt.AnswerMs = AnswerWindowMs;
    }

    public RoundJudgement Judge(RoundPrompt prompt, RoundAnswer answer)
    {
        // No answer gives 0 points with Detail -1; a wrong pick gives 0 points and keeps the pick
        // in Detail.
        if (!answer.Given || answer.Payload == null || answer.Payload.Length < 1) return new RoundJudgement { Detail = -1 };
        byte pick = answer.Payload[0];
        if (pick != CorrectOption(prompt)) return new RoundJudgement { Detail = pick };
        // Speed is only a few points: a correct answer is always worth something.
        int bonus = System.Math.Max(0, 50 - System.Math.Min(AnswerWindowMs, answer.AnswerMs) / 150);
        // An answer at 3000 ms gets a bonus of 50 - 20 = 30, for 130 points; from 7500 ms on the
        // bonus is 0, leaving the base 100.
        return new RoundJudgement { Points = 100 + bonus, Correct = true, Detail = pick };
    }

    public short Truth(RoundPrompt prompt) => (short)CorrectOption(prompt);
}
