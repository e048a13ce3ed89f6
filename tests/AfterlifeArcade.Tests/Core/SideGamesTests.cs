/*
 * Plays side-game rounds through InMemoryArcade.SideRound. A SideHost on the host settles bets,
 * deals bingo cards, resolves haunts and keeps careers, and each client's SideClient shows the
 * outcome. Tests tell the host of deaths, events and settlement directly, call Run so messages
 * arrive, then read balances, books, wins and career lines from the clients. Client 1 holds slot
 * 0, and balances start at 100, as the payouts show. One test feeds a lone SideClient by hand to
 * check how it handles a book and a card from different rounds.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Attribution;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Events;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using Xunit;

namespace AfterlifeArcade.Tests.Core;

/// <summary>Bets, bingo, haunts and careers, from the host's side host to the clients' SideClients.</summary>
public class SideGamesTests
{
    /// <summary>
    /// Bingo is off, so only the bet moves balances.
    /// </summary>
    [Fact]
    public void Bet_PlacedSettledAtRoundEndAndPaid()
    {
        var net = InMemoryArcade.SideRound(new SideConfig { Bingo = { Enabled = false } });
        net.Side!.OnDeath(0, KillerTag.Unknown, false, net.Now);
        net.Side.OnDeath(1, KillerTag.Unknown, false, net.Now);
        net.Run(200);
        var haul = net[1].Side.Book.Markets.Single(m => m.Kind == MarketKind.Haul);
        // Client 1 bets Yes and client 2 No on the haul market, both at stake index 0.
        Assert.True(net[1].Side.PlaceBet(haul.Id, BetMarket.Yes, 0, net.Now));
        Assert.True(net[2].Side.PlaceBet(haul.Id, BetMarket.No, 0, net.Now));
        net.Run(6000); // confirmed by the book, and placed well before the deciding moment
        Assert.Empty(net[1].Side.Pending);
        Assert.Equal(2, net[1].Side.Book.Find(haul.Id).Bets.Count);

        int line = net[1].Side.Book.HaulLine;
        // The haul comes in 50 over the line, so Yes wins; only slot 2 survives.
        net.Side.Settle(1, line + 50, slot => slot == 2 ? SubjectOutcome.Alive : SubjectOutcome.Dead, net.Now);
        net.Run(300);

        Assert.True(net[1].Side.RoundOver);
        var settled = net[1].Side.SettledThisRound.Single(s => s.MarketId == haul.Id);
        // Each stake is 10, so client 2 drops to 90, while client 1 pays 10 and gets 20 back,
        // ending at 110.
        Assert.Equal(20, settled.Entries.Single(e => e.Slot == 0).Amount);
        Assert.Equal(110, net[1].Side.MyBalance);
        Assert.Equal(90, net[2].Side.MyBalance);
    }

    [Fact]
    public void Bingo_CardDealtOnDeathAndLineWon()
    {
        var net = InMemoryArcade.SideRound();
        net.Side!.OnDeath(0, KillerTag.Unknown, false, net.Now);
        net.Run(200);
        var card = net[1].Side.Card;
        Assert.NotNull(card);
        Assert.Null(net[2].Side.Card); // dealt only to the dying player's client

        // Make each square on the card happen, in card order, until a line is won.
        foreach (byte square in card.Squares)
        {
            var def = BingoCatalog.Get((BingoSquare)square);
            // Squares the catalog has no definition for are skipped.
            if (def == null) continue;
            // A death square is met by killing slot 2 with the square's first listed killer; any
            // other square by an event of its kind.
            if (def.Kind == GameEventKind.Death) net.Side.OnDeath(2, def.Killers[0], false, net.Now);
            else net.Side.OnEvent(def.Kind, -1, net.Now);
            net.Run(300);
            // Stops at the first win, so exactly one line is won.
            if (net[1].Side.Wins.Count > 0) break;
        }

        var win = Assert.Single(net[1].Side.Wins);
        Assert.Equal(0, win.Winner);
        Assert.Equal(1, win.Rank);
        Assert.Equal(win.LineMask, net[1].Side.Card.Lines); // the client's own marks agree
        Assert.Equal(100 + win.Ecto, net[1].Side.MyBalance);
        // A rank-1 line pays 25, so client 1 ends at 125.
        Assert.Equal(25, win.Ecto);
    }

    [Fact]
    public void Bingo_ACardForTheNextRoundBeforeItsBookLetsThatRoundsBooksIn()
    {
        // A SideClient with no host, fed messages directly; its send callback does nothing.
        var side = new SideClient(_ => { });
        side.Receive(new BetBookMsg { RoundId = 1, Revision = 40 }, 0);
        side.Receive(new BingoCardMsg { RoundId = 2, Size = 3, Squares = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 } }, 0);
        Assert.Null(side.Book); // the old round's book went with the old round
        // Round 2's book is taken though its revision, 3, is below round 1's 40, because the card
        // already moved the client to round 2.
        side.Receive(new BetBookMsg { RoundId = 2, Revision = 3 }, 0);
        Assert.Equal(2, side.Book!.RoundId);
        Assert.NotNull(side.Card);
    }

    [Fact]
    public void Haunt_PaidForAndFeltByTheOtherGhosts()
    {
        var net = InMemoryArcade.SideRound();
        // Client 1 (slot 0) whispers phrase 3 to slot 2 and pays 10, leaving 90.
        net[1].Side.Haunt(HauntKind.Whisper, 2, 3);
        net.Run(300);

        var fx = net[2].Side.TakeHaunt();
        Assert.NotNull(fx);
        Assert.Equal((HauntKind.Whisper, HauntResult.Ok), (fx.Haunt, fx.Result));
        Assert.Equal((0, 2, 3), (fx.From, fx.Target, fx.Phrase));
        Assert.Equal(90, net[1].Side.MyBalance);
    }

    [Fact]
    public void Careers_RecordedAtSettlementAndReadBackLater()
    {
        // CareerStore's part: a saved line per key, read back when the book first needs it.
        var store = new Dictionary<PlayerKey, string>();
        // Load reads a saved line for a key, Changed writes each changed record back in encoded
        // form, and ScrapOf gives slot 2 a scrap count of 120.
        Action<SideHost> attach = side =>
        {
            side.Career.Load = key => store.GetValueOrDefault(key);
            side.Career.Changed = list =>
            {
                foreach (var (key, record) in list) store[key] = record.Encode();
            };
            side.ScrapOf = slot => slot == 2 ? 120 : 0;
        };
        var net = InMemoryArcade.SideRound(attach: attach);
        net.Side!.OnDeath(0, KillerTag.Bracken, false, net.Now);
        // Slot 0 died to Bracken; slot 2 survives with its 120 scrap.
        net.Side.Settle(0, 200, slot => slot == 2 ? SubjectOutcome.Alive : SubjectOutcome.Dead, net.Now);
        net.Run(200);

        var dead = net[1].Side.Career.Lines.Single(l => l.Slot == 0);
        Assert.Equal((1, 0, 1, KillerTag.Bracken), (dead.Rounds, dead.Survived, dead.Deaths, dead.TopKiller));
        var alive = net[1].Side.Career.Lines.Single(l => l.Slot == 2);
        Assert.Equal((1, 1, 120), (alive.Rounds, alive.Survived, alive.Scrap));
        // One saved record for each of the three slots settled.
        Assert.Equal(3, store.Count);

        // A later host session, a fresh book over the same store: the career page a Hello gets.
        var later = new InMemoryArcade(side: new SideConfig());
        attach(later.Side!);
        // Client 1 takes slot 0 again, and its Hello brings back the saved career line.
        later.Add(1, slot: 0);
        later.Run(100);
        var back = later[1].Side.Career.Lines.Single(l => l.Slot == 0);
        Assert.Equal((1, 1, KillerTag.Bracken, "P0"), (back.Rounds, back.Deaths, back.TopKiller, back.Name));
    }
}
