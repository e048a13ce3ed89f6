// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the fields the
// plug-in reads, the methods it patches, and deaths, hits and held items replicated by the host.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead, isPlayerControlled, disconnectedMidGame, isInsideFactory, isTypingChat, inTerminalMenu;
        public ulong actualClientId, playerClientId, playerSteamId;
        public string playerUsername = "Player";
        public int health = 100;
        public Vector3 placeOfDeath;
        public CauseOfDeath causeOfDeath;
        public GrabbableObject? currentlyHeldObjectServer;
        public QuickMenuManager quickMenuManager = null!;
        public Camera gameplayCamera = null!;
        public PlayerControllerB? spectatedPlayerScript;
        /// <summary>Look inputs the game took from this player (spectators turn the camera with it).</summary>
        public int lookInputs;

        /// <summary>The owner's own death, as the game's damage code starts it.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation)
        {
            if (!GameNet.ServerRpc(this, nameof(KillPlayerServerRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation)) return;
            if (isPlayerDead) return;
            __rpc_exec_stage = __RpcExecStage.Send; // the server sends the ClientRpc from here
            KillPlayerClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, Vector3.zero);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (!GameNet.ClientRpc(this, nameof(KillPlayerClientRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset)) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            placeOfDeath = transform.position;
            this.causeOfDeath = (CauseOfDeath)causeOfDeath;
            currentlyHeldObjectServer = null;
            Console.WriteLine("[game] " + playerUsername + " died (" + this.causeOfDeath + ")");
            var round = StartOfRound.Instance;
            if (round == null) return;
            round.allPlayersDead = Array.TrueForAll(round.allPlayerScripts, p => !p.isPlayerControlled);
            if (IsOwner) round.LocalPlayerDieEvent.Invoke(this, deathAnimation);
        }

        /// <summary>Another player hits this one; at no health left this player dies of the blow.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            if (!GameNet.ServerRpc(this, nameof(DamagePlayerFromOtherClientServerRpc), damageAmount, hitDirection, playerWhoHit)) return;
            if (isPlayerDead || !isPlayerControlled) return;
            health -= damageAmount;
            Console.WriteLine("[game] " + playerUsername + " was hit for " + damageAmount + " by player " + playerWhoHit);
            // As in the game, the death comes back a moment after the hit (here: the host's next frame).
            if (health <= 0) _deathBlow = hitDirection;
        }

        private Vector3? _deathBlow;

        /// <summary>What this player holds: "jetpack", "shotgun" or nothing, on every machine.</summary>
        public void SetHeldItem(string kind)
        {
            currentlyHeldObjectServer = kind switch
            {
                "jetpack" => new GameObject("Jetpack").AddComponent<JetpackItem>(),
                "shotgun" => new GameObject("Shotgun").AddComponent<ShotgunItem>(),
                _ => null,
            };
        }

        public void SetInside(bool inside) => isInsideFactory = inside;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed()
        {
            Console.WriteLine("[game] " + playerUsername + " uses an item");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed()
        {
            Console.WriteLine("[game] " + playerUsername + " interacts");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerLookInput()
        {
            lookInputs++;
        }

        /// <summary>The owner's controls: E interacts, F uses the held item, the mouse looks (every frame).</summary>
        private void Update()
        {
            if (_deathBlow is { } blow && IsServer)
            {
                _deathBlow = null;
                if (!isPlayerDead) KillPlayerClientRpc((int)playerClientId, true, blow, (int)CauseOfDeath.Bludgeoning, 1, Vector3.zero);
            }
            if (!IsOwner || (!isPlayerControlled && !isPlayerDead)) return;
            PlayerLookInput();
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            if (kb["e"].wasPressedThisFrame) Interact_performed();
            if (kb["f"].wasPressedThisFrame) ActivateItem_performed();
        }
    }
}
