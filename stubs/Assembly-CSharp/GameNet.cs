// Stand-in for the game's netcode plumbing: RPCs between the host and the clients over the
// Netcode stand-in's named messages. A ClientRpc called on the host runs at the Send stage
// (the body is skipped and the call goes out), then runs on every machine, the host included,
// at the Execute stage; a ServerRpc goes to the host and runs there at Execute. "All" calls run a
// plain method on every machine. Objects are found by a network id that every machine gives the
// same object.
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using __RpcExecStage = Unity.Netcode.NetworkBehaviour.__RpcExecStage;

public static class GameNet
{
    private const string ToClients = "game.clientrpc", ToServer = "game.serverrpc", ToAll = "game.all", Players = "game.players";
    private static readonly Dictionary<string, NetworkBehaviour> Objects = new();
    private static readonly Dictionary<NetworkBehaviour, string> Ids = new(ReferenceEqualityComparer.Instance);
    private static NetworkManager? _wired;

    public static void Register(NetworkBehaviour nb, string id)
    {
        Objects[id] = nb;
        Ids[nb] = id;
    }

    /// <summary>Hooks the message handlers into a started NetworkManager (once per manager).</summary>
    public static void Wire(NetworkManager nm)
    {
        if (_wired == nm) return;
        _wired = nm;
        var mm = nm.CustomMessagingManager;
        mm.RegisterNamedMessageHandler(ToClients, (_, data) => Invoke(data));
        mm.RegisterNamedMessageHandler(ToServer, (_, data) => { if (nm.IsServer) Invoke(data); });
        mm.RegisterNamedMessageHandler(ToAll, (_, data) => { if (nm.IsServer) mm.SendNamedMessageToAll(ToClients, data); });
        mm.RegisterNamedMessageHandler(Players, (_, data) => { if (!nm.IsServer) StartOfRound.Instance?.ApplyPlayers(data); });
    }

    private static NetworkManager? Net => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening ? NetworkManager.Singleton : null;

    /// <summary>
    /// At the top of a ClientRpc body: true when the body runs (Execute). Called on the host at
    /// the Send stage, it sends the call to every client and returns false.
    /// </summary>
    public static bool ClientRpc(NetworkBehaviour nb, string method, params object[] args)
    {
        if (nb.__rpc_exec_stage == __RpcExecStage.Execute) return true;
        var net = Net;
        if (net == null) { RunAt(nb, method, args, __RpcExecStage.Execute); return false; }
        if (net.IsServer) net.CustomMessagingManager.SendNamedMessageToAll(ToClients, Encode(nb, method, args, true));
        return false;
    }

    /// <summary>At the top of a ServerRpc body: true on the host at Execute; elsewhere the call goes to the host.</summary>
    public static bool ServerRpc(NetworkBehaviour nb, string method, params object[] args)
    {
        if (nb.__rpc_exec_stage == __RpcExecStage.Execute) return true;
        var net = Net;
        if (net == null) { RunAt(nb, method, args, __RpcExecStage.Execute); return false; }
        net.CustomMessagingManager.SendNamedMessage(ToServer, 0, Encode(nb, method, args, true));
        return false;
    }

    /// <summary>Runs a plain method on every machine: sent by the host, or asked of the host by a client.</summary>
    public static void All(NetworkBehaviour nb, string method, params object[] args)
    {
        var net = Net;
        if (net == null) { RunAt(nb, method, args, nb.__rpc_exec_stage); return; }
        var data = Encode(nb, method, args, false);
        if (net.IsServer) net.CustomMessagingManager.SendNamedMessageToAll(ToClients, data);
        else net.CustomMessagingManager.SendNamedMessage(ToAll, 0, data);
    }

    public static void SendPlayers(byte[] table) => Net?.CustomMessagingManager.SendNamedMessageToAll(Players, table);

    private static void Invoke(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data));
        string id = r.ReadString(), method = r.ReadString();
        bool rpc = r.ReadBoolean();
        var args = new object[r.ReadInt32()];
        for (int i = 0; i < args.Length; i++) args[i] = ReadArg(r);
        if (!Objects.TryGetValue(id, out var nb) || nb == null) return;
        RunAt(nb, method, args, rpc ? __RpcExecStage.Execute : nb.__rpc_exec_stage);
    }

    private static void RunAt(NetworkBehaviour nb, string method, object[] args, __RpcExecStage stage)
    {
        var m = nb.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(nb.GetType().Name, method);
        var ps = m.GetParameters();
        if (args.Length < ps.Length)
        {
            var full = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) full[i] = i < args.Length ? args[i] : ps[i].DefaultValue!;
            args = full;
        }
        var old = nb.__rpc_exec_stage;
        nb.__rpc_exec_stage = stage;
        try { m.Invoke(nb, args); }
        catch (TargetInvocationException e) { EngineLoop.OnError(e.InnerException ?? e); }
        finally { nb.__rpc_exec_stage = old; }
    }

    private static byte[] Encode(NetworkBehaviour nb, string method, object[] args, bool rpc)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(Ids.TryGetValue(nb, out var id) ? id : throw new InvalidOperationException(nb.name + " has no network id"));
            w.Write(method);
            w.Write(rpc);
            w.Write(args.Length);
            foreach (var a in args) WriteArg(w, a);
        }
        return ms.ToArray();
    }

    private static void WriteArg(BinaryWriter w, object a)
    {
        switch (a)
        {
            case int i: w.Write('i'); w.Write(i); break;
            case bool b: w.Write('b'); w.Write(b); break;
            case float f: w.Write('f'); w.Write(f); break;
            case ulong u: w.Write('u'); w.Write(u); break;
            case string s: w.Write('s'); w.Write(s); break;
            case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
            default: throw new NotSupportedException("RPC argument " + a?.GetType().Name);
        }
    }

    private static object ReadArg(BinaryReader r) => r.ReadChar() switch
    {
        'i' => r.ReadInt32(),
        'b' => r.ReadBoolean(),
        'f' => r.ReadSingle(),
        'u' => r.ReadUInt64(),
        's' => r.ReadString(),
        'v' => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
        var c => throw new InvalidDataException("RPC argument tag " + c),
    };
}
