using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Core.Economy;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Core.Net;
using AfterlifeArcade.Core.Side;

namespace AfterlifeArcade.Tests.Core;

/// <summary>The game as the side host sees it, in plain collections (the plug-in reads the real game).</summary>
internal sealed class TestWorld : ISideWorld
{
    public readonly List<int> Slots = new();
    public readonly Dictionary<int, ulong> ClientOfSlot = new();
    public readonly HashSet<int> Dead = new();

    public int SlotOf(ulong clientId)
    {
        foreach (var kv in ClientOfSlot) if (kv.Value == clientId) return kv.Key;
        return -1;
    }

    public bool TryClientOf(int slot, out ulong clientId) => ClientOfSlot.TryGetValue(slot, out clientId);
    public PlayerKey KeyOf(int slot) => new PlayerKey(76561190000UL + (ulong)slot, true);
    public bool IsDead(int slot) => Dead.Contains(slot);
    public IReadOnlyList<int> PlayerSlots() => Slots;
    public bool IsInside(int slot) => true;
    public string NameOf(int slot) => "P" + slot;
}

/// <summary>
/// A host and N clients joined as HostController and ArcadeSession join them: each frame the host
/// reads its inbox, updates, and flushes host then side output; each client reads its inbox,
/// updates with the test's input, and sends its outbox. Packets travel as WireText, as over LNAPI.
/// </summary>
internal sealed class InMemoryArcade
{
    public const int FrameMs = 20;

    private readonly Queue<(ulong From, string Text)> _hostInbox = new();
    private readonly Dictionary<ulong, Queue<string>> _inbox = new();
    private readonly List<Outgoing> _out = new();
    private readonly List<byte[]> _clientOut = new();

    public InMemoryArcade(HostConfig? config = null, SideConfig? side = null)
    {
        Host = new ArcadeHost(config ?? new HostConfig(), 42, id => "P" + id);
        if (side != null)
        {
            Side = new SideHost(side, World, () => Host.KnownClients, 7);
            Host.Side = Side;
        }
    }

    public long Now { get; private set; } = 10_000;
    public ArcadeHost Host { get; }
    public SideHost? Side { get; }
    public TestWorld World { get; } = new();
    public Dictionary<ulong, ArcadeClient> Clients { get; } = new();

    /// <summary>This frame's input for a client, like ArcadeSession's ClientInput.</summary>
    public Func<ulong, ArcadeClient, ClientInput>? Play { get; set; }

    public ArcadeClient this[ulong id] => Clients[id];

    /// <summary>
    /// A side-games round as SideGamesHost opens it: clients 1 and 2 are the dead slots 0 and 1,
    /// slot 2 is a living player without the mod; the haul line is 100.
    /// </summary>
    public static InMemoryArcade SideRound(SideConfig? config = null, Action<SideHost>? attach = null)
    {
        var net = new InMemoryArcade(side: config ?? new SideConfig());
        attach?.Invoke(net.Side!);
        net.Add(1, slot: 0);
        net.Add(2, slot: 1);
        net.World.Slots.Add(2);
        net.Run(100);
        var start = new RoundStart { Living = new List<byte> { 0, 1, 2 }, ProfitQuota = 300, DaysUntilDeadline = 3 };
        net.Side!.BeginRound(start, net.Now);
        net.Run(100);
        return net;
    }

    /// <summary>A client starting its session (Hello sent); with a slot it is a player of the world.</summary>
    public ArcadeClient Add(ulong id, int slot = -1, bool dead = true)
    {
        var c = new ArcadeClient(id, "0.7.1");
        Clients[id] = c;
        _inbox[id] = new Queue<string>();
        if (slot >= 0)
        {
            World.Slots.Add(slot);
            World.ClientOfSlot[slot] = id;
            if (dead) World.Dead.Add(slot);
        }
        c.SendHello(Now);
        return c;
    }

    /// <summary>Clients that greet the host, then join the lobby opted in once it answers.</summary>
    public void Lobby(params ulong[] ids)
    {
        foreach (ulong id in ids) Add(id);
        Run(100);
        foreach (ulong id in ids) Clients[id].Join(true);
        Run(100);
    }

    public void SendToHost(ulong from, byte[] packet) => _hostInbox.Enqueue((from, WireText.Encode(packet)));
    public void SendTextToHost(ulong from, string text) => _hostInbox.Enqueue((from, text));
    public void SendToClient(ulong to, byte[] packet) => _inbox[to].Enqueue(WireText.Encode(packet));

    public void Frame()
    {
        Now += FrameMs;
        // HostController.Tick: inbox, Update, side tick, then flush host output before side output.
        while (_hostInbox.Count > 0)
        {
            var (from, text) = _hostInbox.Dequeue();
            if (WireText.TryDecode(text, out byte[] packet)) Host.Receive(from, packet, Now);
        }
        Host.Update(Now);
        Side?.Update(Now);
        Flush();
        // ArcadeSession.Tick for each client: inbox, Update, TickSide, SendOutbox.
        foreach (var (id, c) in Clients)
        {
            var q = _inbox[id];
            while (q.Count > 0)
                if (WireText.TryDecode(q.Dequeue(), out byte[] packet)) c.Receive(packet, Now, Now);
            c.Update(FrameMs, Now, Now, Play?.Invoke(id, c) ?? default);
            c.Side.LocalSlot = World.SlotOf(id);
            c.Side.LocalDead = World.IsDead(c.Side.LocalSlot);
            c.Side.Update(Now);
            c.DrainOutbox(_clientOut);
            foreach (byte[] packet in _clientOut) SendToHost(id, packet);
            _clientOut.Clear();
        }
    }

    public void Run(int ms)
    {
        for (long end = Now + ms; Now < end;) Frame();
    }

    public bool RunUntil(Func<bool> done, int maxMs)
    {
        for (long end = Now + maxMs; Now < end;)
        {
            Frame();
            if (done()) return true;
        }
        return false;
    }

    private void Flush()
    {
        Host.DrainOutbox(_out);
        Side?.DrainOutbox(_out);
        foreach (var o in _out)
        {
            string text = WireText.Encode(o.Data);
            foreach (ulong target in o.Targets)
                if (_inbox.TryGetValue(target, out var q)) q.Enqueue(text);
        }
        _out.Clear();
    }
}
