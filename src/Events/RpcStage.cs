using System;
using HarmonyLib;
using Unity.Netcode;

namespace AfterlifeArcade.Events
{
    // Reads the RPC execution stage Unity.Netcode keeps on every NetworkBehaviour
    // ("__rpc_exec_stage") and compares it against Execute.
    internal static class RpcStage
    {
        internal const string Feature = "Arcade.SideGames";
        /// <summary>
        /// Compared against the stage value read from each NetworkBehaviour.
        /// </summary>
        private const int Execute = 1;

        private static System.Reflection.FieldInfo _field;
        private static bool _looked;

        internal static bool Available { get { Ensure(); return _field != null; } }

        /// <summary>
        /// Looks once per run. A missing field disables the feature through ReflectionGuard and is
        /// not retried.
        /// </summary>
        internal static void Ensure()
        {
            if (_looked) return;
            _looked = true;
            try { _field = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage"); }
            catch (Exception e)
            {
                Lc.Common.Log.Warn("AfterlifeArcade: RPC stage lookup threw: " + e.Message);
                _field = null;
            }
            if (_field == null)
                Lc.Common.ReflectionGuard.Disable(Feature,
                    "NetworkBehaviour.__rpc_exec_stage not found: bets and bingo are off (the RPC passes cannot be told apart)");
        }

        // True while an invoked RPC body is at the Execute stage. On a host running both sides it is
        // Send first and Execute second on the same frame, so the host's own bets and bingo cards
        // react exactly once, to Execute.
        internal static bool IsExecute(NetworkBehaviour nb)
        {
            // Returns false until Ensure has found the field.
            if (nb == null || _field == null) return false;
            object v = _field.GetValue(nb);
            // Convert.ToInt32 reads the stored value whether it is held as an enum or an integer.
            return v != null && Convert.ToInt32(v) == Execute;
        }
    }
}
