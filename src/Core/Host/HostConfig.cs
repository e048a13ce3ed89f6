using AfterlifeArcade.Core.Lobby;
using AfterlifeArcade.Core.Qte;
using AfterlifeArcade.Core.Rounds;
using AfterlifeArcade.Core.TileFall;

namespace AfterlifeArcade.Core.Host;

/// <summary>Runtime policy for one host.</summary>
public sealed class HostConfig
{
    /// <summary>
    /// Lobby is not checked here. LobbyStateMachine clones and validates whatever config it is
    /// given.
    /// </summary>
    public LobbyConfig Lobby { get; set; } = new LobbyConfig();
    public TileFallConfig TileFall { get; set; } = new TileFallConfig();
    public QteConfig Qte { get; set; } = new QteConfig();
    /// <summary>Defaults to <see cref="TileFallConfig.ForDodge"/>.</summary>
    public TileFallConfig Dodge { get; set; } = TileFallConfig.ForDodge();
    /// <summary>Defaults to <see cref="TileFallConfig.ForTag"/>.</summary>
    public TileFallConfig Tag { get; set; } = TileFallConfig.ForTag();
    public RoundConfig Rounds { get; set; } = new RoundConfig();
    public int MaxCatchUpTicks { get; set; } = 4;
    public string HostVersion { get; set; } = ArcadeProtocol.Version;

    /// <summary>How long the host waits on a player before flagging them
    /// ineligible.</summary>
    public int IneligibleGraceMs { get; set; } = 3000;

    /// <summary>The grid shape the given game is played on.</summary>
    public TileFallConfig GridFor(GameId game) => game switch
    {
        GameId.Dodge => Dodge,
        GameId.GhostTag => Tag,
        _ => TileFall,
    };
}
