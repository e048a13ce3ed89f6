// Stand-in for the Coroner mod's API: the host program records a player's cause of death as
// Coroner's language tag (e.g. "DeathEnemyBracken"), and GetCauseOfDeath returns it. Like the
// mod, it tells the host of a cause recorded on a client.
using GameNetcodeStuff;
using Unity.Netcode;

namespace Coroner
{
    public class AdvancedCauseOfDeath
    {
        public AdvancedCauseOfDeath(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }

        public override string ToString() => LanguageTag;
    }

    public static class API
    {
        private const string Message = "coroner.cause";
        private static readonly Dictionary<PlayerControllerB, AdvancedCauseOfDeath> Causes = new(ReferenceEqualityComparer.Instance);

        /// <summary>The cause recorded for the player; null when none is.</summary>
        public static AdvancedCauseOfDeath? GetCauseOfDeath(PlayerControllerB player)
            => player is not null && Causes.TryGetValue(player, out var cause) ? cause : null;

        /// <summary>Records the player's cause of death; null clears it (e.g. on revive).</summary>
        public static void SetCauseOfDeath(PlayerControllerB player, string? languageTag)
        {
            if (string.IsNullOrEmpty(languageTag)) Causes.Remove(player);
            else Causes[player] = new AdvancedCauseOfDeath(languageTag);
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsConnectedClient && !nm.IsServer)
                nm.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId,
                    System.Text.Encoding.UTF8.GetBytes((int)player.playerClientId + "|" + languageTag));
        }

        static API() => NetworkManager.OnStarted += nm => nm.CustomMessagingManager.RegisterNamedMessageHandler(Message, (_, data) =>
        {
            var parts = System.Text.Encoding.UTF8.GetString(data).Split('|', 2);
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (nm.IsServer && players != null && int.TryParse(parts[0], out int slot) && slot >= 0 && slot < players.Length)
                SetCauseOfDeath(players[slot], parts[1].Length > 0 ? parts[1] : null);
        });
    }
}
