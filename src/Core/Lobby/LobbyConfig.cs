/*
 * Holds the lobby's size limits, phase durations and enabled games, with defaults. Clone gives a
 * caller a separate copy, and Validate throws ArgumentException on the first value out of range.
 */
using System;
using System.Collections.Generic;

namespace AfterlifeArcade.Core.Lobby;

/// <summary>Host-owned lobby policy.</summary>
public sealed class LobbyConfig
{
    public int MinPlayers { get; set; } = 2;
    public int MaxParticipants { get; set; } = 8;
    public int MaxMembers { get; set; } = 32;
    public int VoteMs { get; set; } = 10_000;
    public int CountdownMs { get; set; } = 3_000;
    public int ResultsMs { get; set; } = 6_000;
    public List<GameId> EnabledGames { get; set; } = new(Games.All);

    public LobbyConfig Clone()
    {
        var copy = (LobbyConfig)MemberwiseClone();
        // MemberwiseClone shares the list reference, so the list is copied here to keep edits to
        // one config's games out of the other.
        copy.EnabledGames = new List<GameId>(EnabledGames);
        return copy;
    }

    public void Validate()
    {
        if (MinPlayers is < 2 or > 8) throw new ArgumentException("MinPlayers must be 2..8");
        // For example, MinPlayers 4 with MaxParticipants 3 fails here.
        if (MaxParticipants < MinPlayers || MaxParticipants > 8) throw new ArgumentException("MaxParticipants must be MinPlayers..8");
        if (MaxMembers is < 1 or > 64) throw new ArgumentException("MaxMembers must be 1..64");
        if (VoteMs < 0 || CountdownMs < 0 || ResultsMs < 0) throw new ArgumentException("negative duration");
        foreach (GameId game in EnabledGames)
            if (!Games.IsKnown(game)) throw new ArgumentException("unknown game " + game);
    }
}
