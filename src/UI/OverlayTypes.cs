using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Client;
using AfterlifeArcade.Input;

namespace AfterlifeArcade.UI
{
    /// <summary>What one frame of the overlay is drawn from.</summary>
    internal struct RenderState
    {
        internal ArcadeClient Client;
        internal long ServerMs;
        internal long LocalMs;
        internal IArcadeInput Input;
        internal bool HostSilent;
        internal int PracticeBestMs;
        internal bool InputBlocked;
    }

    /// <summary>A minigame's view inside the overlay's game area.</summary>
    internal interface IGameView
    {
        bool Handles(GameId game);
        void SetActive(bool active);
        void Reset();
        void Render(RenderState s, ArcadeOverlay overlay);
    }

    /// <summary>The order matches the tab names GAMES, BINGO, BETS, HAUNT.</summary>
    internal enum OverlayTab
    {
        Games = 0,
        Bingo = 1,
        Bets = 2,
        Haunt = 3,
    }

    internal enum OverlayCommandKind
    {
        None = 0,
        Vote,
        StartPractice,
        StopPractice,
        Hide,
        PlaceBet,
        BetNav,
        WatchMatch,
    }

    /// <summary>The overlay's screens.</summary>
    internal enum Screen
    {
        Lobby,
        Game,
        Practice,
        Results,
        Bingo,
        Bets,
        Haunt,
    }
}
