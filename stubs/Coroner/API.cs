// Stand-in for the Coroner mod's API: the host program records a player's cause of death as
// Coroner's language tag (e.g. "DeathEnemyBracken"), and GetCauseOfDeath returns it.
using GameNetcodeStuff;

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
        private static readonly Dictionary<PlayerControllerB, AdvancedCauseOfDeath> Causes = new(ReferenceEqualityComparer.Instance);

        /// <summary>The cause recorded for the player; null when none is.</summary>
        public static AdvancedCauseOfDeath? GetCauseOfDeath(PlayerControllerB player)
            => player is not null && Causes.TryGetValue(player, out var cause) ? cause : null;

        /// <summary>Records the player's cause of death; null clears it (e.g. on revive).</summary>
        public static void SetCauseOfDeath(PlayerControllerB player, string? languageTag)
        {
            if (languageTag == null) Causes.Remove(player);
            else Causes[player] = new AdvancedCauseOfDeath(languageTag);
        }
    }
}
