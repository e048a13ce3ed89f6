// Stand-in for LethalNetworkAPI's LNetworkMessage<TData> (string data only, sent as UTF-8) and
// LNetworkUtils.OnNetworkStart, carried by Unity.Netcode's named messages. Each message uses two
// names, one toward the server and one toward clients, so the host can tell them apart.
using System.Text;
using Unity.Netcode;

namespace LethalNetworkAPI
{
    public sealed class LNetworkMessage<TData>
    {
        private static readonly Dictionary<string, LNetworkMessage<TData>> Messages = new();

        private readonly string _toServer, _toClients;

        public event Action<TData, ulong>? OnServerReceived;
        public event Action<TData>? OnClientReceived;

        private LNetworkMessage(string identifier)
        {
            _toServer = identifier + ".server";
            _toClients = identifier + ".clients";
            NetworkManager.OnStarted += Register;
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening) Register(nm);
        }

        /// <summary>
        /// Returns the message with this identifier, creating it once. Client-to-client sends are
        /// not part of this stand-in, so <paramref name="onClientReceivedFromClient"/> is never called.
        /// </summary>
        public static LNetworkMessage<TData> Connect(string identifier, Action<TData, ulong>? onServerReceived = null,
            Action<TData>? onClientReceived = null, Action<TData, ulong>? onClientReceivedFromClient = null)
        {
            if (typeof(TData) != typeof(string)) throw new NotSupportedException("Only string messages are supported");
            if (!Messages.TryGetValue(identifier, out var msg)) Messages[identifier] = msg = new LNetworkMessage<TData>(identifier);
            if (onServerReceived != null) msg.OnServerReceived += onServerReceived;
            if (onClientReceived != null) msg.OnClientReceived += onClientReceived;
            return msg;
        }

        /// <summary>To the server; on the host it is delivered locally.</summary>
        public void SendServer(TData data) => Manager().CustomMessagingManager.SendNamedMessage(_toServer, NetworkManager.ServerClientId, Encode(data));

        /// <summary>Server only: to each listed client, the host's own included.</summary>
        public void SendClients(TData data, ulong[] clientIds)
        {
            var nm = Server();
            var bytes = Encode(data);
            foreach (var id in clientIds) nm.CustomMessagingManager.SendNamedMessage(_toClients, id, bytes);
        }

        private void Register(NetworkManager nm)
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(_toServer, (sender, bytes) => OnServerReceived?.Invoke(Decode(bytes), sender));
            nm.CustomMessagingManager.RegisterNamedMessageHandler(_toClients, (_, bytes) => OnClientReceived?.Invoke(Decode(bytes)));
        }

        private static NetworkManager Manager()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("The network is not started");
            return nm;
        }

        private static NetworkManager Server()
        {
            var nm = Manager();
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can send to clients");
            return nm;
        }

        private static byte[] Encode(TData data) => Encoding.UTF8.GetBytes((string)(object)data!);
        private static TData Decode(byte[] bytes) => (TData)(object)Encoding.UTF8.GetString(bytes);
    }
}

namespace LethalNetworkAPI.Utils
{
    public static class LNetworkUtils
    {
        /// <summary>Raised when the local network has started; true on the server.</summary>
        public static event Action<bool>? OnNetworkStart;

        static LNetworkUtils()
        {
            NetworkManager.OnStarted += nm => OnNetworkStart?.Invoke(nm.IsServer);
        }
    }
}
