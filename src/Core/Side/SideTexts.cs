/*
 * Turns betting and bingo results into display text for the local player, with nameOf turning slot
 * numbers into names. LivingLine and BetResultLine scan settled bets for the local slot.
 * RoundSummary joins the round's top earners, first-rank bingo winners, the player's own earnings
 * and an optional living line into newline-separated text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Net;

namespace AfterlifeArcade.Core.Side;

public static class SideTexts
{
    public static string MarketTitle(MarketKind kind, byte subject, int haulLine, System.Func<int, string> nameOf) =>
        kind switch
        {
            MarketKind.NextToDie => "Next to die",
            MarketKind.MakesItBack => nameOf(subject) + " makes it back",
            MarketKind.Haul => $"Haul over/under ${haulLine}",
            MarketKind.Prop => "Will it happen: " + PropText((GameEventKind)subject),
            MarketKind.HaulRange => $"Guess the haul (line ${haulLine})",
            _ => "?",
        };

    /// <summary>
    /// Value 1 reads Over or Yes and any other value reads Under or No; NextToDie values are player
    /// slots.
    /// </summary>
    public static string OptionText(MarketKind kind, byte value, System.Func<int, string> nameOf) =>
        kind switch
        {
            MarketKind.NextToDie => nameOf(value),
            MarketKind.Haul => value == 1 ? "Over" : "Under",
            MarketKind.HaulRange => HaulRanges.Label(value),
            _ => value == 1 ? "Yes" : "No",
        };

    public static string PropText(GameEventKind kind)
    {
        // Uses the label of the first Map-category bingo square with this kind, and falls back to
        // the enum name.
        foreach (var d in Bingo.BingoCatalog.All)
            if (d.Kind == kind && d.Category == Bingo.SquareCategory.Map) return d.Label;
        return kind.ToString();
    }

    public static string Multiplier(int totalPool, int optionPool)
    {
        var m = Settlement.Multiplier(totalPool, optionPool);
        // A multiplier of zero or less shows as "-"; otherwise it gets one decimal in the
        // invariant culture, so 2.5 becomes "2.5x".
        return m <= 0 ? "-" : m.ToString("0.0", CultureInfo.InvariantCulture) + "x";
    }

    public static string LivingLine(int localSlot, IReadOnlyList<BetSettledMsg> settled)
    {
        // Keeps only the line with the largest stake concerning the local player; partially
        // refunded markets are skipped.
        string? best = null;
        int bestAmount = 0;
        foreach (var s in settled)
        {
            if (s.Result == SettleResult.PartialRefund) continue;
            if (s.MarketKind == MarketKind.MakesItBack && s.Subject == localSlot)
            {
                var yes = Staked(s, 1);
                var no = Staked(s, 0);
                // Bit 1 of WinMask (value 2) marks the yes outcome as won; a fully refunded market
                // is skipped after its stakes are read.
                bool survived = (s.WinMask & 2u) != 0;
                if (s.Result == SettleResult.Refunded) continue;
                // Each branch checks the no stake before the yes stake, so a market yields at most
                // one line.
                if (survived && no > 0) Consider(no, $"The dead bet {no} Ecto that you wouldn't make it back. You did.", ref best, ref bestAmount);
                else if (survived && yes > 0) Consider(yes, $"The dead bet {yes} Ecto on you making it back, and you did.", ref best, ref bestAmount);
                else if (!survived && no > 0) Consider(no, $"The dead bet {no} Ecto that you wouldn't make it back. They were right.", ref best, ref bestAmount);
                else if (!survived && yes > 0) Consider(yes, $"The dead bet {yes} Ecto on you making it back. You let them down.", ref best, ref bestAmount);
            }
            else if (s.MarketKind == MarketKind.NextToDie)
            {
                // NextToDie options hold player slots, so the local slot's position in
                // OptionValues is the option whose stakes are summed.
                int opt = System.Array.IndexOf(s.OptionValues, (byte)localSlot);
                if (opt < 0) continue;
                int stake = Staked(s, opt);
                if (stake <= 0) continue;
                // A win needs both a Won result and this option's bit set in WinMask.
                bool won = s.Result == SettleResult.Won && (s.WinMask & (1 << opt)) != 0;
                Consider(stake, won
                    ? "The dead bet " + stake + " Ecto that you'd die next, and you did."
                    : "The dead bet " + stake + " Ecto that you'd die next. You didn't.", ref best, ref bestAmount);
            }
        }
        return best;
    }

    public static int Staked(BetSettledMsg s, int option)
    {
        // Refunded entries are left out of the total.
        int total = 0;
        foreach (var e in s.Entries)
            if (e.Option == option && !e.Refund) total += e.Stake;
        return total;
    }

    private static void Consider(int amount, string text, ref string? best, ref int bestAmount)
    {
        // Only a strictly larger amount replaces the current line, so the earlier line wins a tie
        // and a zero amount is never chosen.
        if (amount <= bestAmount) return;
        bestAmount = amount;
        best = text;
    }

    public static string? BetResultLine(BetSettledMsg s, int localSlot, int haulLine, System.Func<int, string> nameOf, out bool good)
    {
        good = false;
        // If the local slot has several entries, the last one is reported.
        SettledEntry? mine = null;
        foreach (var e in s.Entries)
            if (e.Slot == localSlot) mine = e;
        if (mine is null) return null;
        var entry = mine.Value;
        var title = MarketTitle(s.MarketKind, s.Subject, haulLine, nameOf);
        var option = entry.Option < s.OptionValues.Length ? OptionText(s.MarketKind, s.OptionValues[entry.Option], nameOf) : "?";
        if (entry.Refund)
        {
            // PartialRefund reads as cancelled, Refunded as no result, and any other result as too
            // late.
            var why = s.Result == SettleResult.PartialRefund ? "cancelled" : s.Result == SettleResult.Refunded ? "no result" : "too late";
            return "Refunded " + entry.Stake + " Ecto (" + why + "): " + title + ", " + option;
        }
        if (entry.Amount > 0)
        {
            good = true;
            return "Won " + entry.Amount + " Ecto: " + title + ", " + option;
        }
        return "Lost " + entry.Stake + " Ecto: " + title + ", " + option;
    }

    public static string RoundSummary(BetBookMsg book, IReadOnlyList<BingoWinMsg> wins, int localSlot, string? livingLine, System.Func<int, string> nameOf)
    {
        var sb = new StringBuilder();
        int topEarned = 0;
        var topSlots = new List<int>();
        foreach (var r in book.Rows)
        {
            if (r.RoundEarned <= 0) continue;
            // Ties share the title: earnings of 5, 8 and 8 leave topEarned at 8 with both
            // 8-earners, because a new higher value clears the list before adding.
            if (r.RoundEarned > topEarned) { topEarned = r.RoundEarned; topSlots.Clear(); }
            if (r.RoundEarned >= topEarned) topSlots.Add(r.Slot);
        }
        if (topSlots.Count > 0)
        {
            sb.Append("Ghost of the Day: ");
            for (int i = 0; i < topSlots.Count; i++) sb.Append(i > 0 ? " & " : "").Append(nameOf(topSlots[i]));
            sb.Append(" (+").Append(topEarned).Append(" Ecto)\n");
        }
        var rowWinners = new List<int>();
        // Only rank 1 wins are listed, and each winner appears once.
        foreach (var w in wins)
            if (w.Rank == 1 && !rowWinners.Contains(w.Winner)) rowWinners.Add(w.Winner);
        if (rowWinners.Count > 0)
        {
            sb.Append("Bingo: ");
            for (int i = 0; i < rowWinners.Count; i++) sb.Append(i > 0 ? ", " : "").Append(nameOf(rowWinners[i]));
            sb.Append('\n');
        }
        var mine = book.RowOf(localSlot);
        // The player's own line appears when they gained or lost something, or when anyone earned
        // in this round.
        if (mine is { RoundEarned: var earned } m && (earned != 0 || topSlots.Count > 0))
        {
            sb.Append("You: ").Append(earned >= 0 ? "+" : "").Append(earned).Append(" Ecto (").Append(m.Balance).Append(")\n");
        }
        if (livingLine is not null) sb.Append(livingLine).Append('\n');
        // TrimEnd drops the final newline so the text ends on its last line.
        return sb.ToString().TrimEnd('\n');
    }
}
