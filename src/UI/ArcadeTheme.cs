using UnityEngine;

namespace AfterlifeArcade.UI;

/// <summary>
/// One click the bet game overlay can emit. PlaceBet carries the market/option/stake
/// indices; BetNav carries the target scene in Nav with its market/option/stake context.
/// </summary>
internal readonly struct OverlayCommand
{
    /// <summary>
    /// Indices are bytes, so market, option and stake are limited to 0–255. Omitted arguments are
    /// 0.
    /// </summary>
    internal OverlayCommand(OverlayCommandKind kind,
                            AfterlifeArcade.Core.GameId game = AfterlifeArcade.Core.GameId.None,
                            byte nav = 0, byte market = 0, byte option = 0, byte stake = 0)
    { Kind = kind; Game = game; Nav = nav; Market = market; Option = option; Stake = stake; }

    internal OverlayCommandKind Kind { get; }
    internal AfterlifeArcade.Core.GameId Game { get; }
    internal byte Nav { get; }
    internal byte Market { get; }
    internal byte Option { get; }
    internal byte Stake { get; }

    /// <summary>
    /// All fields are at their defaults.
    /// </summary>
    internal static readonly OverlayCommand None =
        new(OverlayCommandKind.None, AfterlifeArcade.Core.GameId.None);

    /// <summary>
    /// A bet carries no game and no nav target. Nav stays 0.
    /// </summary>
    internal static OverlayCommand Bet(byte market, byte option, byte stake)
        => new(OverlayCommandKind.PlaceBet, AfterlifeArcade.Core.GameId.None, 0, market, option, stake);

    /// <summary>
    /// Option and stake default to 0 when the target scene needs no selection.
    /// </summary>
    internal static OverlayCommand Navigate(byte nav, byte market, byte option = 0, byte stake = 0)
        => new(OverlayCommandKind.BetNav, AfterlifeArcade.Core.GameId.None, nav, market, option, stake);
}

/// <summary>Shared palette of the arcade overlays.</summary>
internal static class ArcadeTheme
{
    /// <summary>RGB hex string for a markup colour tag (no leading '#').</summary>
    internal static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

    // One colour per player slot.
    internal static readonly Color[] Slot =
    {
        new Color(1f, 0.55f, 0.15f),
        new Color(0.3f, 0.75f, 1f),
        new Color(0.45f, 0.95f, 0.4f),
        new Color(1f, 0.35f, 0.55f),
        new Color(0.85f, 0.6f, 1f),
        new Color(1f, 0.92f, 0.3f),
        new Color(0.3f, 1f, 0.85f),
        new Color(0.95f, 0.95f, 0.95f),
    };

    internal static readonly Color Accent = new Color(1f, 0.45f, 0.1f, 1f);
    internal static readonly Color Text = new Color(0.98f, 0.62f, 0.25f, 1f);
    internal static readonly Color Dim = new Color(0.75f, 0.6f, 0.45f, 1f);
    internal static readonly Color Good = new Color(0.45f, 0.95f, 0.4f, 1f);
    internal static readonly Color Bad = new Color(0.95f, 0.25f, 0.2f, 1f);
}
