using System.Runtime.CompilerServices;
using AfterlifeArcade.Core.Net;
using LethalNetworkAPI;
using LethalNetworkAPI.Utils;
using Lc.Common;
using Unity.Netcode;
using UnityEngine;

namespace AfterlifeArcade.Net;

/// <summary>
/// The club's side of the wire: one string-typed LethalNetworkAPI message carrying
/// WireText-encoded packets.
///
/// Everything received is only decoded and queued (bounded, counted in DroppedIn); the
/// session drains the queues during its own Update.
/// </summary>
internal static class ArcadeNet
{
    internal const string Identifier = "afterlifearcade.net";
    /// <summary>
    /// This is the cap per inbox. A full inbox drops new packets and keeps the queued ones.
    /// </summary>
    private const int MaxQueue = 1024;

    private static LNetworkMessage<string>? _msg;

    /// <summary>True once the message exists.</summary>
    internal static bool Ready => _msg != null;

    /// <summary>
    /// Counts both decode failures and overflow drops, for both inboxes together.
    /// </summary>
    internal static int DroppedIn { get; private set; }

    /// <summary>Sends that threw; each exception type is logged once.</summary>
    internal static int SendFailures { get; private set; }

    /// <summary>Packets received on the host, with their sender, waiting for the session.</summary>
    internal static readonly Queue<KeyValuePair<ulong, byte[]>> ServerInbox = new();
    /// <summary>
    /// Client packets carry no sender. Only the host inbox records one.
    /// </summary>
    internal static readonly Queue<byte[]> ClientInbox = new();

    /// <summary>
    /// Idempotent; creates the message and wires delivery. A failed registration leaves the
    /// message unset so a later call may retry.
    /// </summary>
    internal static void Init()
    {
        // Once the message exists, further calls do nothing.
        if (_msg != null) return;
        try
        {
            _msg = Connect();
            _msg.OnServerReceived += OnServerReceived;
            _msg.OnClientReceived += OnClientReceived;
            // Each network start clears both inboxes, so packets queued in one session are never
            // drained in the next.
            LNetworkUtils.OnNetworkStart += OnNetworkStart;
            Log.Info($"LethalNetworkAPI message registered ({Identifier})");
        }
        catch (Exception ex)
        {
            _msg = null; // a later call may retry
            ReflectionGuard.Disable("Arcade.Net", $"LethalNetworkAPI registration failed: {ex}");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // keep the LethalNetworkAPI types out of the caller's JIT
    private static LNetworkMessage<string> Connect() => LNetworkMessage<string>.Connect(Identifier);

    /// <summary>Drops every queued packet.</summary>
    internal static void ClearQueues()
    {
        ServerInbox.Clear();
        ClientInbox.Clear();
    }

    /// <summary>True inside a running session that is not shutting down.</summary>
    internal static bool IsConnected()
    {
        var nm = NetworkManager.Singleton;
        // A shutdown in progress counts as disconnected, so sends stop during teardown.
        return nm != null && nm.IsListening && nm.IsConnectedClient && !nm.ShutdownInProgress;
    }

    internal static bool IsHost()
    {
        var nm = NetworkManager.Singleton;
        return nm != null && nm.IsServer;
    }

    /// <summary>
    /// Sends only inside a live session; a send that throws is counted and returns false.
    /// </summary>
    internal static bool SendToServer(byte[] packet)
    {
        if (_msg is null || !IsConnected()) return false;
        try { _msg.SendServer(WireText.Encode(packet)); return true; }
        catch (Exception ex)
        {
            SendFailures++;
            // The log key includes the exception type, so each type logs once while SendFailures
            // counts every failure.
            Log.WarnOnce("Arcade.Net.SendServer." + ex.GetType().Name, $"AfterlifeArcade: send to host failed: {ex.Message}");
            return false;
        }
    }

    internal static bool SendToClients(byte[] packet, ulong[] targets)
    {
        // An empty target list sends nothing and returns false. Only the host may send to clients.
        if (_msg is null || targets.Length == 0 || !IsConnected() || !IsHost()) return false;
        try { _msg.SendClients(WireText.Encode(packet), targets); return true; }
        catch (Exception ex)
        {
            SendFailures++;
            Log.WarnOnce("Arcade.Net.SendClients." + ex.GetType().Name, $"AfterlifeArcade: send to clients failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// This runs in the network receive callback. It only decodes and enqueues, and the session
    /// does the rest in its Update.
    /// </summary>
    private static void OnServerReceived(string text, ulong sender)
    {
        try
        {
            // Decoding is tried first. A full inbox then drops even a packet that decoded
            // correctly.
            if (!WireText.TryDecode(text, out var packet) || ServerInbox.Count >= MaxQueue) { DroppedIn++; return; }
            ServerInbox.Enqueue(new KeyValuePair<ulong, byte[]>(sender, packet));
        }
        catch (Exception ex)
        {
            Log.ErrorOnce("Arcade.Net.OnServer", $"AfterlifeArcade: server receive failed: {ex}");
        }
    }

    private static void OnClientReceived(string text)
    {
        try
        {
            if (!WireText.TryDecode(text, out var packet) || ClientInbox.Count >= MaxQueue) { DroppedIn++; return; }
            ClientInbox.Enqueue(packet);
        }
        catch (Exception ex)
        {
            Log.ErrorOnce("Arcade.Net.OnClient", $"AfterlifeArcade: client receive failed: {ex}");
        }
    }

    private static void OnNetworkStart(bool isServer)
    {
        try
        {
            // Clearing here also drops anything received between the end of the last session and
            // this start.
            ClearQueues();
            Log.Info($"AfterlifeArcade net ready (host={isServer}, protocol v5)");
        }
        catch { /* best effort: the session's own guard is the backstop */ }
    }
}
