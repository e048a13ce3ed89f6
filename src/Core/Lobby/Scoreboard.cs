/*
 * Keeps win, play and best-reaction tallies per player id. The daily counts are zeroed by
 * ResetToday while the totals are kept. Entries are created when a player is first seen, and
 * Sorted returns copies in ranking order so callers cannot alter the stored rows.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Lobby;

public sealed class ScoreEntry
{
    public ScoreEntry(ulong id, string name)
    {
        Id = id;
        Name = name;
    }
    public ulong Id { get; }
    public string Name { get; set; }
    public int TodayWins { get; set; }
    public int TodayPlayed { get; set; }
    public int TotalWins { get; set; }
    public int TotalPlayed { get; set; }
    public int BestReactionMs { get; set; } = -1;

    public ScoreEntry Clone() => (ScoreEntry)MemberwiseClone();
}

public sealed class Scoreboard
{
    private readonly Dictionary<ulong, ScoreEntry> _entries = new();
    public int Count => _entries.Count;
    public bool HasTodayActivity
    {
        get
        {
            foreach (ScoreEntry entry in _entries.Values) if (entry.TodayPlayed > 0) return true;
            return false;
        }
    }

    public ScoreEntry Get(ulong id)
    {
        return _entries.TryGetValue(id, out ScoreEntry entry) ? entry : null;
    }

    public void RecordMatch(IReadOnlyList<Placement> placements, Func<ulong, string> nameOf)
    {
        // Matches with fewer than two placements are not counted. Every placement adds a play and
        // only place 1 adds a win, so players tied for first all get a win.
        if (placements.Count < 2) return;
        foreach (Placement placement in placements)
        {
            ScoreEntry entry = Entry(placement.Id, nameOf(placement.Id));
            entry.TodayPlayed++;
            entry.TotalPlayed++;
            if (placement.Place == 1)
            {
                entry.TodayWins++;
                entry.TotalWins++;
            }
        }
    }

    public void RecordReaction(ulong id, int reactionMs, Func<ulong, string> nameOf)
    {
        // Negative reactions are ignored. The best time stays -1 until a first value arrives and
        // after that only goes down.
        if (reactionMs < 0) return;
        ScoreEntry entry = Entry(id, nameOf(id));
        if (entry.BestReactionMs < 0 || reactionMs < entry.BestReactionMs)
            entry.BestReactionMs = reactionMs;
    }

    public void ResetToday()
    {
        foreach (ScoreEntry entry in _entries.Values)
        {
            entry.TodayWins = 0;
            entry.TodayPlayed = 0;
        }
    }

    public List<ScoreEntry> Sorted(bool todayOnly)
    {
        var rows = new List<ScoreEntry>();
        foreach (ScoreEntry entry in _entries.Values)
            if (!todayOnly || entry.TodayPlayed > 0) rows.Add(entry.Clone());
        rows.Sort(Compare);
        return rows;
    }

    /// <summary>
    /// Ranks by today's wins and then total wins, both descending, then by fastest reaction with no
    /// reaction ranked last, then by name and id. Example: with equal wins, reactions of 250 and -1
    /// put the 250 entry first.
    /// </summary>
    public static int Compare(ScoreEntry a, ScoreEntry b)
    {
        int c = b.TodayWins.CompareTo(a.TodayWins);
        if (c != 0) return c;
        c = b.TotalWins.CompareTo(a.TotalWins);
        if (c != 0) return c;
        int aReaction = a.BestReactionMs < 0 ? int.MaxValue : a.BestReactionMs;
        int bReaction = b.BestReactionMs < 0 ? int.MaxValue : b.BestReactionMs;
        c = aReaction.CompareTo(bReaction);
        if (c != 0) return c;
        c = string.CompareOrdinal(a.Name, b.Name);
        return c == 0 ? a.Id.CompareTo(b.Id) : c;
    }

    private ScoreEntry Entry(ulong id, string name)
    {
        if (!_entries.TryGetValue(id, out ScoreEntry entry))
        {
            entry = new ScoreEntry(id, name);
            _entries[id] = entry;
        }
        else if (!string.IsNullOrEmpty(name)) entry.Name = name;
        return entry;
    }
}
