// Stand-in for Unity.Netcode's NetworkBehaviour and NetworkTime: ownership, the server flag and
// the RPC execution stage that the game stand-in sets while an RPC body runs on the receiver.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage { Send = 0, Execute = 1 }

        /// <summary>Execute while an RPC body runs on the receiving side, Send otherwise.</summary>
        public __RpcExecStage __rpc_exec_stage;

        /// <summary>The client that owns this object; the game stand-in sets it.</summary>
        public ulong OwnerClientId { get; set; }

        public bool IsServer
        {
            get
            {
                var nm = NetworkManager.Singleton;
                return nm != null && nm.IsServer;
            }
        }

        public bool IsOwner
        {
            get
            {
                var nm = NetworkManager.Singleton;
                return nm != null && OwnerClientId == nm.LocalClientId;
            }
        }
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }

        /// <summary>Seconds on the server's clock.</summary>
        public double Time { get; }
    }
}
