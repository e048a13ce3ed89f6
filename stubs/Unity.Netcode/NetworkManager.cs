// Stand-in for Unity.Netcode's NetworkManager and CustomMessagingManager. The transport is real
// TCP on the loopback address the launcher gives: length-prefixed frames, one reader thread per
// connection that only queues, and every frame handled on the main thread in Update.
// Host client id 0; joining clients get 1, 2, 3 ... from the server's Welcome frame.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private const byte Welcome = 1, Named = 2, Ping = 3, Pong = 4;
        private const double PingInterval = 1.0;
        private const int SyncSamples = 8;

        public static NetworkManager? Singleton { get; private set; }

        /// <summary>
        /// Driver hook (not Unity's API): raised when a manager has started, on the host by
        /// StartHost and on a client once its id is known. The LethalNetworkAPI stand-in uses it.
        /// </summary>
        public static event Action<NetworkManager>? OnStarted;

        public event Action<ulong>? OnClientConnectedCallback;
        public event Action<ulong>? OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        /// <summary>Shutdown is immediate here, so this is true only while Shutdown runs.</summary>
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }

        /// <summary>On the server: the host's id and every connected client's, in connection order.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedIds;

        private CustomMessagingManager? _messaging;
        public CustomMessagingManager CustomMessagingManager => _messaging ??= new CustomMessagingManager(this);

        /// <summary>The host's clock; estimated on a client, 0 before the first sync.</summary>
        public NetworkTime ServerTime
        {
            get
            {
                if (IsServer) return new NetworkTime(Time.realtimeSinceStartupAsDouble);
                return _synced ? new NetworkTime(Time.realtimeSinceStartupAsDouble + _offset) : default;
            }
        }

        private readonly ConcurrentQueue<(Peer Peer, byte[]? Frame)> _inbox = new();
        private readonly Dictionary<ulong, Peer> _peers = new(); // server: connected clients by id
        private readonly List<ulong> _connectedIds = new();
        private TcpListener? _listener;
        private Peer? _server; // client: the connection to the server
        private ulong _nextId;

        private readonly Queue<(double Rtt, double Offset)> _samples = new();
        private double _offset, _nextPing;
        private bool _synced;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        /// <summary>Starts a server with a local client (id 0), listening on the loopback address.</summary>
        public bool StartHost(int port)
        {
            if (IsListening) return false;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            IsServer = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            _nextId = 1;
            _connectedIds.Add(ServerClientId);
            OnStarted?.Invoke(this);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Connects to a host; the client is connected once the server's Welcome arrives.</summary>
        public bool StartClient(string address, int port)
        {
            if (IsListening) return false;
            var tcp = new TcpClient();
            tcp.Connect(address, port);
            IsClient = IsListening = true;
            _server = new Peer(tcp, ServerClientId, _inbox);
            return true;
        }

        /// <summary>Closes every socket at once; no callbacks fire for a local shutdown.</summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            ShutdownInProgress = true;
            _listener?.Stop();
            _listener = null;
            foreach (var p in _peers.Values) p.Close();
            _peers.Clear();
            _server?.Close();
            _server = null;
            _inbox.Clear();
            _connectedIds.Clear();
            _samples.Clear();
            _synced = false;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            ShutdownInProgress = false;
        }

        private void Update()
        {
            while (_listener != null && _listener.Pending()) Accept(_listener.AcceptTcpClient());
            while (IsListening && _inbox.TryDequeue(out var item))
            {
                // Frames of a connection that is gone (or of an earlier session) are dropped.
                if (item.Peer != _server && !(_peers.TryGetValue(item.Peer.Id, out var p) && p == item.Peer)) continue;
                try
                {
                    if (item.Frame == null) Dropped(item.Peer);
                    else Handle(item.Peer, item.Frame);
                }
                catch (Exception e)
                {
                    EngineLoop.OnError(e);
                }
            }
            if (_server != null && IsConnectedClient && Time.realtimeSinceStartupAsDouble >= _nextPing) SendPing();
        }

        private void Accept(TcpClient tcp)
        {
            var peer = new Peer(tcp, _nextId++, _inbox);
            _peers[peer.Id] = peer;
            _connectedIds.Add(peer.Id);
            peer.Send(Frame(Welcome, w => w.Write(peer.Id)));
            OnClientConnectedCallback?.Invoke(peer.Id);
        }

        private void Dropped(Peer peer)
        {
            if (IsServer)
            {
                _peers.Remove(peer.Id);
                _connectedIds.Remove(peer.Id);
                peer.Close();
                OnClientDisconnectCallback?.Invoke(peer.Id);
                return;
            }
            // The server went away: the client reports its own id, then stops.
            bool wasConnected = IsConnectedClient;
            if (wasConnected) OnClientDisconnectCallback?.Invoke(LocalClientId);
            Shutdown();
        }

        private void Handle(Peer peer, byte[] frame)
        {
            var r = new BinaryReader(new MemoryStream(frame));
            switch (r.ReadByte())
            {
                case Welcome:
                    LocalClientId = r.ReadUInt64();
                    IsConnectedClient = true;
                    OnStarted?.Invoke(this);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Named:
                    string name = r.ReadString();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    CustomMessagingManager.Deliver(name, peer.Id, payload);
                    break;
                case Ping:
                    double sent = r.ReadDouble();
                    peer.Send(Frame(Pong, w => { w.Write(sent); w.Write(Time.realtimeSinceStartupAsDouble); }));
                    break;
                case Pong:
                    OnPong(r.ReadDouble(), r.ReadDouble());
                    break;
            }
        }

        private void SendPing()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            _nextPing = now + PingInterval;
            _server!.Send(Frame(Ping, w => w.Write(now)));
        }

        /// <summary>
        /// offset = serverTime + rtt/2 - localNow; the sample with the smallest round trip among
        /// the last few is used, so one slow answer does not move the clock.
        /// </summary>
        private void OnPong(double sent, double serverTime)
        {
            double now = Time.realtimeSinceStartupAsDouble, rtt = now - sent;
            _samples.Enqueue((rtt, serverTime + rtt / 2 - now));
            if (_samples.Count > SyncSamples) _samples.Dequeue();
            _offset = _samples.MinBy(s => s.Rtt).Offset;
            _synced = true;
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) throw new InvalidOperationException("NetworkManager is not listening");
            if (IsServer)
            {
                // The host's own client gets its message locally, never through a socket.
                if (clientId == LocalClientId) CustomMessagingManager.Deliver(name, ServerClientId, payload);
                else if (_peers.TryGetValue(clientId, out var peer)) peer.Send(NamedFrame(name, payload));
                return;
            }
            if (clientId != ServerClientId) throw new InvalidOperationException("A client can only send to the server");
            _server!.Send(NamedFrame(name, payload));
        }

        private static byte[] NamedFrame(string name, byte[] payload) =>
            Frame(Named, w => { w.Write(name); w.Write(payload.Length); w.Write(payload); });

        /// <summary>[int32 length][kind][body], little-endian.</summary>
        private static byte[] Frame(byte kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write(kind);
            body(w);
            w.Flush();
            var bytes = ms.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
            return bytes;
        }

        /// <summary>One TCP connection. Its reader thread only queues frames; null marks the end.</summary>
        private sealed class Peer
        {
            private readonly TcpClient _tcp;
            private readonly NetworkStream _stream;
            internal readonly ulong Id;

            internal Peer(TcpClient tcp, ulong id, ConcurrentQueue<(Peer, byte[]?)> inbox)
            {
                _tcp = tcp;
                _tcp.NoDelay = true;
                _stream = tcp.GetStream();
                Id = id;
                new Thread(() => Read(inbox)) { IsBackground = true, Name = "Netcode reader " + id }.Start();
            }

            private void Read(ConcurrentQueue<(Peer, byte[]?)> inbox)
            {
                try
                {
                    var r = new BinaryReader(_stream);
                    while (true)
                    {
                        int length = r.ReadInt32();
                        var frame = r.ReadBytes(length);
                        if (frame.Length < length) break;
                        inbox.Enqueue((this, frame));
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                    // The connection closed.
                }
                inbox.Enqueue((this, null));
            }

            /// <summary>Main thread. A failed write closes the socket; the reader then reports the drop.</summary>
            internal void Send(byte[] frame)
            {
                lock (_stream)
                {
                    try { _stream.Write(frame); }
                    catch (Exception e) when (e is IOException or ObjectDisposedException) { _tcp.Close(); }
                }
            }

            internal void Close() => _tcp.Close();
        }
    }

    /// <summary>Named messages with byte[] payloads, sent through the manager's connections.</summary>
    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<string, Action<ulong, byte[]>> _handlers = new();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>One handler per name; registering again replaces it.</summary>
        public void RegisterNamedMessageHandler(string name, Action<ulong, byte[]> handler) => _handlers[name] = handler;

        /// <summary>Server: to that client. Client: only to the server (id 0).</summary>
        public void SendNamedMessage(string name, ulong clientId, byte[] payload) => _manager.SendNamed(name, clientId, payload);

        /// <summary>Server: to every connected client, the host's own included.</summary>
        public void SendNamedMessageToAll(string name, byte[] payload)
        {
            if (!_manager.IsServer) throw new InvalidOperationException("Only the server can send to all clients");
            foreach (var id in _manager.ConnectedClientsIds.ToArray()) _manager.SendNamed(name, id, payload);
        }

        internal void Deliver(string name, ulong senderClientId, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(senderClientId, payload);
        }
    }
}
