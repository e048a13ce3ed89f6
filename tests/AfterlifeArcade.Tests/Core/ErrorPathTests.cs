/*
 * Checks that each kind of bad input is refused where its rule lives, and that the refusal changes
 * nothing else. Every test builds an in-memory host with clients, drives one scenario, and calls
 * Run between steps so sends are delivered. It then reads the host's counters, the client's state
 * or the host's traces. Several tests first hit the client's own guard and then send the same
 * request to the host as raw encoded bytes through SendToHost, so the host's check is proven apart
 * from the client's. Byte 1 of a packet is hand-edited to fake a peer on another protocol version.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;
using Xunit;

namespace AfterlifeArcade.Tests.Core;

/// <summary>The refusals the code checks: handshake, votes, bets, haunts and packets.</summary>
public class ErrorPathTests
{
    [Fact]
    public void VersionMismatch_OneRejectPerSenderAndOlderHostNamed()
    {
        var net = new InMemoryArcade();
        var c = net.Add(1);
        byte[] hello = c.DrainOutbox().Single(); // resent as an older client's v4 Hello
        // Byte 1 is the version byte, as the decode cases below show. The same edited buffer goes
        // out twice: the host counts two rejections but answers the sender with only one packet.
        hello[1] = 4;
        net.SendToHost(1, hello);
        net.SendToHost(1, hello);
        net.Run(100);

        Assert.Equal(2, net.Host.Stats.Rejected);
        Assert.Equal(1, c.PacketsReceived);
        // The reject carries the host's own Protocol.Version, which the client keeps as
        // HostProtocol.
        Assert.Equal((true, RejectReason.VersionMismatch, Protocol.Version), (c.Rejected, c.RejectReason, c.HostProtocol));
        // Once rejected, a Join must not put the client into the lobby.
        c.Join(true);
        net.Run(100);
        Assert.Empty(net.Host.Lobby.Members);

        // An older host: whatever it sends names its version.
        var d = net.Add(2);
        // Draining d's outbox discards its Hello, so the host never answers it. The Welcome below
        // is built by hand, and the client must refuse it on the version alone and record 4 as the
        // host's protocol.
        d.DrainOutbox();
        byte[] welcome = Protocol.Encode(new WelcomeMsg());
        welcome[1] = 4;
        net.SendToClient(2, welcome);
        net.Run(100);
        Assert.Equal((true, RejectReason.VersionMismatch, (byte)4), (d.Rejected, d.RejectReason, d.HostProtocol));
    }

    [Fact]
    public void FullLobby_RejectsTheNextJoiner()
    {
        var cfg = new HostConfig();
        // With room for two, clients 1 and 2 fill the lobby. Client 3 gets LobbyFull and stays
        // out, and the roster keeps join order.
        cfg.Lobby.MaxMembers = 2;
        var net = new InMemoryArcade(cfg);
        net.Lobby(1, 2, 3);

        Assert.Equal((true, RejectReason.LobbyFull, false), (net[3].Rejected, net[3].RejectReason, net[3].InLobby));
        Assert.Equal(new ulong[] { 1, 2 }, net[1].Roster!.Members.Select(m => m.Id));
    }

    [Fact]
    public void Votes_RefusedOutsideVotingFromSpectatorsAndForGamesOff()
    {
        var cfg = new HostConfig();
        cfg.Lobby.EnabledGames = new List<GameId> { GameId.TileFall, GameId.QteDuel };
        var net = new InMemoryArcade(cfg);
        net.Lobby(1);
        Assert.False(net[1].Vote(GameId.TileFall)); // the client's own check: still Waiting

        // Client 2 opting in moves the lobby to Voting. Client 3 joins through Join(false), so it
        // is present but not opted in.
        net.Lobby(2);
        net.Add(3);
        net.Run(100);
        net[3].Join(false);
        net.Run(100);
        Assert.Equal(LobbyPhase.Voting, net[1].Roster!.Phase);
        Assert.True(net[3].Vote(GameId.TileFall)); // sent, but 3 is not opted in
        Assert.True(net[1].Vote(GameId.Memory)); // sent, but Memory is off
        net.Run(100);

        // The host ignored both votes: no member has a vote and the phase has not moved on.
        Assert.All(net[2].Roster!.Members, m => Assert.Equal(GameId.None, m.Vote));
        Assert.Equal(LobbyPhase.Voting, net[2].Roster!.Phase);
    }

    /// <summary>
    /// Each case breaks one rule: a bet on one's own slot, a stake above the balance, a closed
    /// book, or a second bet on one market. The client's CanBet text and the host's refusal reason
    /// are both checked.
    /// </summary>
    [Theory]
    [InlineData("self", "No bets on yourself.", "SelfBet")]
    [InlineData("poor", "Not enough Ecto.", "TooPoor")]
    [InlineData("closed", "Bets are closed.", "NotOpen")]
    [InlineData("twice", "One bet per market.", "AlreadyBet")]
    public void Bets_RefusedByTheClientAndByTheHost(string why, string clientSays, string hostSays)
    {
        var cfg = new SideConfig();
        if (why == "poor") cfg.Ecto.StartBalance = 20; // the second stake is 25
        var net = InMemoryArcade.SideRound(cfg);
        var traces = new List<string>();
        net.Side!.Trace = traces.Add;
        // Slot 0 is dead to the world but not yet to the book, so NextToDie is still open on it.
        var side = net[1].Side;
        var market = side.Book.Markets.Single(m => m.Kind == MarketKind.NextToDie);
        // Picks the option whose value is a slot. The self case uses slot 0, which client 1 holds
        // in this round; the others use slot 1.
        byte option = (byte)market.Options.FindIndex(o => o.Value == (why == "self" ? 0 : 1));
        // Stake index 1 costs 25 against the poor case's balance of 20; the other cases use index
        // 0.
        byte stake = (byte)(why == "poor" ? 1 : 0);
        if (why == "closed") net.Side.CloseBets(net.Now);
        // A first bet, on slot 2, goes through, so the later bet on slot 1 is the refused second
        // one.
        if (why == "twice") Assert.True(side.PlaceBet(market.Id, (byte)market.Options.FindIndex(o => o.Value == 2), 0, net.Now));
        // Lets the host confirm any earlier bet and take its stake before the balance is read as
        // the baseline.
        net.Run(300);
        int balance = side.MyBalance;

        Assert.Equal(clientSays, side.CanBet(market.Id, option, stake));
        Assert.False(side.PlaceBet(market.Id, option, stake, net.Now));
        // A client that sends it anyway is refused by the host's book.
        net.SendToHost(1, Protocol.Encode(new PlaceBetMsg { MarketId = market.Id, Option = option, StakeIndex = stake }));
        net.Run(300);
        // The host's trace ends with "refused: " and the reason's name. Only the twice case leaves
        // a bet in the book, and that is the first bet.
        Assert.Contains(traces, t => t.EndsWith("refused: " + hostSays));
        Assert.Equal(why == "twice" ? 1 : 0, net.Side.Book.Find(market.Id).Bets.Count);
        // A refused bet costs nothing.
        Assert.Equal(balance, side.MyBalance);
    }

    [Theory]
    [InlineData("poor", "Not enough Ecto.")]
    [InlineData("cooldown", "Not yet, wait a little. (15 s)")]
    [InlineData("off", "Haunting is off in this lobby.")]
    public void Haunts_RefusedToTheCasterOnly(string why, string toast)
    {
        // Every case must give the caster a refusal toast, cost nothing and leave the target with
        // no effect.
        var cfg = new SideConfig();
        if (why == "poor") cfg.Ecto.StartBalance = 5; // a whisper costs 10
        if (why == "off") cfg.Haunt.Enabled = false;
        var net = InMemoryArcade.SideRound(cfg);
        if (why == "cooldown")
        {
            net[1].Side.Haunt(HauntKind.Whisper, 2);
            net.Run(200);
            Assert.NotNull(net[2].Side.TakeHaunt());
        }
        int balance = net[1].Side.MyBalance;

        net[1].Side.Haunt(HauntKind.Whisper, 2);
        net.Run(300);

        Assert.Null(net[2].Side.TakeHaunt());
        SideToast? last = null;
        // Drains every queued toast and keeps the last, which should be the refusal.
        for (var t = net[1].Side.TakeToast(); t != null; t = net[1].Side.TakeToast()) last = t;
        Assert.Equal(toast, last!.Body);
        Assert.Equal(balance, net[1].Side.MyBalance);
    }

    /// <summary>
    /// A packet is magic, version, kind, then the kind's body. The Ok row is magic A7, version 05
    /// and kind 01 with a one-byte body. Shortening it, lengthening it or giving kind 04 a body
    /// byte for an unknown game makes it Malformed.
    /// </summary>
    [Theory]
    [InlineData("A7 05 01 00", DecodeResult.Ok)] // a Hello, for contrast
    [InlineData("A7 05", DecodeResult.Malformed)] // shorter than the header
    [InlineData("A7 05 01", DecodeResult.Malformed)] // truncated body
    [InlineData("A7 05 01 00 00", DecodeResult.Malformed)] // trailing byte
    [InlineData("A7 05 04 09", DecodeResult.Malformed)] // a vote for an unknown game
    [InlineData("00 05 01 00", DecodeResult.BadMagic)]
    [InlineData("A7 04 01 00", DecodeResult.VersionMismatch)]
    [InlineData("A7 05 63", DecodeResult.UnknownKind)]
    public void Packets_DecodeToTheirResult(string hex, DecodeResult expected)
    {
        // Only the result is checked; both out values are discarded.
        Assert.Equal(expected, Protocol.TryDecode(Convert.FromHexString(hex.Replace(" ", "")), out _, out _));
    }

    [Fact]
    public void ForeignPackets_DroppedOnBothEnds()
    {
        var net = new InMemoryArcade();
        net.Lobby(1);
        // Counters are taken after the join traffic, so only the sends below are counted.
        var stats = net.Host.Stats;
        (int received, int dropped) = (stats.Received, stats.Dropped);
        net.SendToHost(1, Protocol.Encode(new WelcomeMsg())); // a host-to-client kind
        net.SendToHost(1, Convert.FromHexString("A7050409")); // malformed
        net.SendTextToHost(1, "gg, see you next round!"); // chat on the same message, never a packet
        net.Run(100);
        // Two more received and two more dropped, for the Welcome and the malformed bytes. The
        // chat text is not counted as a packet at all.
        Assert.Equal((received + 2, dropped + 2), (stats.Received, stats.Dropped));

        int clientDropped = net[1].PacketsDropped;
        net.SendToClient(1, Protocol.Encode(new JoinMsg())); // a client-to-host kind
        net.Run(100);
        // The client drops a kind meant for the host, just as the host drops one meant for
        // clients.
        Assert.Equal(clientDropped + 1, net[1].PacketsDropped);
    }
}
