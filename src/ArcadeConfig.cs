/*
 * Binds every user-facing setting to the BepInEx config file and turns the bound values into two
 * runtime configs: a HostConfig for the minigame lobby and a SideConfig for bets, Ecto, bingo and
 * haunting. The constructor must run first, because both builders read the entries it creates.
 * Each builder reads the entries' current Value at call time, so calling it again picks up changes
 * made to the entries since. Section and key strings identify each entry in the file, so renaming
 * one leaves existing user values unread and resets that setting to its default.
 */
using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Bets;
using AfterlifeArcade.Core.Bingo;
using AfterlifeArcade.Core.Host;
using AfterlifeArcade.Core.Side;
using BepInEx.Configuration;

namespace AfterlifeArcade
{
    /// <summary>
    /// Holds one ConfigEntry per setting. Callers read .Value on demand instead of caching it, so
    /// later reads see values changed through the entries at runtime.
    /// </summary>
    internal sealed class ArcadeConfig
    {
        /// <summary>
        /// Each Bind call reads the stored value if the section and key already exist, and
        /// otherwise writes the default. The ConfigDescription overloads attach an acceptable-value
        /// rule that BepInEx applies when a value is set. The plain string overloads accept any
        /// value of the entry's type.
        /// </summary>
        internal ArcadeConfig(ConfigFile file)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When off, the mod does nothing (you are simply absent from the arcade).");
            // The property name differs from the key: AutoOpen is stored as AutoOpenOnDeath.
            AutoOpen = file.Bind("General", "AutoOpenOnDeath", true,
                "Open the arcade overlay automatically after you die.");
            AutoOpenDelay = file.Bind("General", "AutoOpenDelaySeconds", 3f,
                new ConfigDescription("Seconds after death before the overlay opens (so you can watch your death first).",
                    new AcceptableValueRange<float>(0f, 30f)));
            // The 2–8 range bounds the value that BuildHostConfig copies into Lobby.MinPlayers.
            MinPlayers = file.Bind("Host", "MinPlayers", 2,
                new ConfigDescription("Host only: dead players with the overlay open needed to start a match.",
                    new AcceptableValueRange<int>(2, 8)));
            EnableTileFall = file.Bind("Host", "EnableTileFall", true, "Host only: offer Tile Fall.");
            // EnableQteDuel is stored under the key EnableReactionDuel, so search the config file
            // by that name.
            EnableQteDuel = file.Bind("Host", "EnableReactionDuel", true, "Host only: offer the Reaction Duel (QTE).");
            EnableDodge = file.Bind("Host", "EnableDodge", true, "Host only: offer Dodge (rows and columns zap, last one standing wins).");
            EnableGhostTag = file.Bind("Host", "EnableGhostTag", true, "Host only: offer Ghost Tag (least time as IT wins).");
            EnableMemory = file.Bind("Host", "EnableMemory", true, "Host only: offer Memory Sequence (repeat the arrows).");
            EnableMonsterQuiz = file.Bind("Host", "EnableMonsterQuiz", true, "Host only: offer Monster Quiz (which monster is it?).");
            EnableCreatureCount = file.Bind("Host", "EnableCreatureCount", true, "Host only: offer Creature Count (count the right creatures in the parade).");
            // Stored in whole seconds. BuildHostConfig converts it to milliseconds, so the 3–60
            // range becomes 3000–60000 ms.
            VoteSeconds = file.Bind("Host", "VoteSeconds", 10,
                new ConfigDescription("Host only: length of the game vote.",
                    new AcceptableValueRange<int>(3, 60)));
            // Whole seconds. BuildHostConfig multiplies this by the Tile Fall tick rate and places
            // sudden death at half of the result.
            TileFallMaxSeconds = file.Bind("Host", "TileFallMaxSeconds", 90,
                new ConfigDescription("Host only: Tile Fall time limit (survivors share the win).",
                    new AcceptableValueRange<int>(30, 180)));
            OverlayOpacity = file.Bind("UI", "OverlayOpacity", 0.92f,
                new ConfigDescription("Opacity of the arcade panel.",
                    new AcceptableValueRange<float>(0.30f, 1f)));
            DimSpectateView = file.Bind("UI", "DimSpectateView", false,
                "Darken the spectate camera behind the overlay.");
            SoundVolume = file.Bind("UI", "SoundVolume", 0.6f,
                new ConfigDescription("Volume of the arcade's beeps.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // PadToggle is stored under the key PadToggleWithoutInputUtils in the Input section.
            PadToggle = file.Bind("Input", "PadToggleWithoutInputUtils", FallbackPadToggle.None,
                "Gamepad button that toggles the overlay when InputUtils is NOT installed. With InputUtils, " +
                "bind 'Toggle Afterlife Arcade' in its keybind menu instead.");
            // VrPanel sits in the VR section under the plain key Enabled. The same key name
            // appears in the Haunt, Bets and Bingo sections, which works because BepInEx scopes
            // keys by section.
            VrPanel = file.Bind("VR", "Enabled", true,
                "With LethalCompanyVR in VR: show the arcade as a panel in front of you and read the VR " +
                "controllers (left stick: choose, A: select, hold the left stick: open/close). Turn off if it misbehaves.");
            HauntEnabled = file.Bind("Haunt", "Enabled", true,
                "Host: dead players can spend Ecto to haunt the player they spectate (whisper, knock, flicker the lights).");
            WhisperCost = file.Bind("Haunt", "WhisperCost", 10,
                new ConfigDescription("Host: Ecto for a whisper.", new AcceptableValueRange<int>(0, 1000)));
            KnockCost = file.Bind("Haunt", "KnockCost", 15,
                new ConfigDescription("Host: Ecto for a knock.", new AcceptableValueRange<int>(0, 1000)));
            FlickerCost = file.Bind("Haunt", "FlickerCost", 30,
                new ConfigDescription("Host: Ecto for flickering the facility lights (one shared 60 s cooldown).",
                    new AcceptableValueRange<int>(0, 1000)));
            MiniHud = file.Bind("UI", "MiniHud", true,
                "While dead: show the small bingo card and bet ticker at the right edge, even with the overlay closed.");
            BetsEnabled = file.Bind("Bets", "Enabled", true,
                "Host: run Spectator Betting (dead players bet cosmetic Ecto on the round). Takes effect at the " +
                "next session; a change of this or Bingo.Enabled from both off to on needs a game restart.");
            // Kept as raw text with no acceptable-value rule. The count and the 1–1000 limits in
            // the description are left to BetsConfig.ParseStakes, which BuildSideConfig calls.
            Stakes = file.Bind("Bets", "Stakes", "10,25,50",
                "Host: the allowed stakes (up to 4, comma separated, 1-1000).");
            // A float in seconds. BuildSideConfig truncates seconds × 1000 to whole milliseconds,
            // so the default 5 becomes 5000 and 1.5 becomes 1500.
            LateWindowSeconds = file.Bind("Bets", "LateWindowSeconds", 5f,
                new ConfigDescription("Host: a bet placed less than this before its outcome became visible is refunded.",
                    new AcceptableValueRange<float>(0f, 30f)));
            TogetherWindowSeconds = file.Bind("Bets", "TogetherWindowSeconds", 1.5f,
                new ConfigDescription("Host: 'Next to die' counts deaths this close to the first one as one answer (any of them wins).",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Markets per round, 0–2. A value of 0 is in range and allows none.
            PropMarkets = file.Bind("Bets", "PropMarkets", 1,
                new ConfigDescription("Host: yes/no markets on round events per round ('Will a mine go off?').",
                    new AcceptableValueRange<int>(0, 2)));
            DisableIfEnhancedSpectator = file.Bind("Bets", "DisableIfEnhancedSpectator", true,
                "Turn Spectator Betting off when EnhancedSpectator is loaded (it has its own betting UI). On the " +
                "host this switches the markets off; on a client it hides the bets tab.");
            LineForTheLiving = file.Bind("Bets", "LineForTheLiving", true,
                "At the end of a round you survived, show one line about what the dead bet on you.");
            EctoStart = file.Bind("Ecto", "StartBalance", 100,
                new ConfigDescription("Host: Ecto a player starts with.", new AcceptableValueRange<int>(0, 10000)));
            // Floor and TopUp are separate entries with the same 0–10000 range, and they are not
            // compared with each other here.
            EctoFloor = file.Bind("Ecto", "Floor", 10,
                new ConfigDescription("Host: at round start, anyone below this is topped up to TopUp.", new AcceptableValueRange<int>(0, 10000)));
            EctoTopUp = file.Bind("Ecto", "TopUp", 20,
                new ConfigDescription("Host: the top-up balance.", new AcceptableValueRange<int>(0, 10000)));
            BingoEnabled = file.Bind("Bingo", "Enabled", true,
                "Host: deal Ghost Bingo cards to dead players (marked by what happens in the round).");
            // AcceptableValueList limits the value to exactly 4 or 5. The 3x3 card named in the
            // description cannot be chosen through this entry.
            CardSize = file.Bind("Bingo", "CardSize", 4,
                new ConfigDescription("Host: 4 = 4x4 (10 lines), 5 = 5x5 with a free centre (12 lines). " +
                "Company days use 3x3.", new AcceptableValueList<int>(4, 5)));
            // BepInEx stores an enum by its member name, so renaming a CountMode member changes
            // how existing files parse.
            BingoCountMode = file.Bind("Bingo", "CountMode", CountMode.WholeRound,
                "Host: WholeRound = every event of the round counts (a new card can arrive already marked); " +
                "FromDeath = only events after you died.");
            CompanyPool = file.Bind("Bingo", "CompanyPool", true,
                "Host: deal (3x3) cards on Company days, with Company squares (sales, quota).");
            UseCoroner = file.Bind("Bingo", "UseCoroner", true,
                "Host: when the Coroner mod is installed, let its cause of death override our guess (no effect without Coroner).");
            DeathRecap = file.Bind("Bingo", "DeathRecap", true,
                "Show 'Killed by: ...' above your card after you die.");
            // This description has no acceptable-value rule, so any int is stored. Zero stands for
            // no recorded time.
            PracticeBestMs = file.Bind("Stats", "PracticeBestReactionMs", 0,
                new ConfigDescription("Your best solo practice reaction time (0 = none yet). Written by the mod."));
            // Plugin.Awake copies this value into Log.DebugEnabled right after the config is
            // constructed.
            DebugLog = file.Bind("Debug", "VerboseLogging", false, "Log protocol and session events.");
        }

        /// <summary>
        /// Getter-only properties assigned once in the constructor. The entries they point to stay
        /// mutable through their Value.
        /// </summary>
        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<bool> AutoOpen { get; }
        internal ConfigEntry<float> AutoOpenDelay { get; }
        internal ConfigEntry<int> MinPlayers { get; }
        internal ConfigEntry<bool> EnableTileFall { get; }
        internal ConfigEntry<bool> EnableQteDuel { get; }
        internal ConfigEntry<bool> EnableDodge { get; }
        internal ConfigEntry<bool> EnableGhostTag { get; }
        internal ConfigEntry<bool> EnableMemory { get; }
        internal ConfigEntry<bool> EnableMonsterQuiz { get; }
        internal ConfigEntry<bool> EnableCreatureCount { get; }
        internal ConfigEntry<int> VoteSeconds { get; }
        internal ConfigEntry<int> TileFallMaxSeconds { get; }
        internal ConfigEntry<float> OverlayOpacity { get; }
        internal ConfigEntry<bool> DimSpectateView { get; }
        internal ConfigEntry<float> SoundVolume { get; }
        internal ConfigEntry<FallbackPadToggle> PadToggle { get; }
        internal ConfigEntry<bool> MiniHud { get; }
        internal ConfigEntry<bool> HauntEnabled { get; }
        internal ConfigEntry<int> WhisperCost { get; }
        internal ConfigEntry<int> KnockCost { get; }
        internal ConfigEntry<int> FlickerCost { get; }
        internal ConfigEntry<bool> VrPanel { get; }
        internal ConfigEntry<bool> BetsEnabled { get; }
        internal ConfigEntry<string> Stakes { get; }
        internal ConfigEntry<float> LateWindowSeconds { get; }
        internal ConfigEntry<float> TogetherWindowSeconds { get; }
        internal ConfigEntry<int> PropMarkets { get; }
        internal ConfigEntry<bool> DisableIfEnhancedSpectator { get; }
        internal ConfigEntry<bool> LineForTheLiving { get; }
        internal ConfigEntry<int> EctoStart { get; }
        internal ConfigEntry<int> EctoFloor { get; }
        internal ConfigEntry<int> EctoTopUp { get; }
        internal ConfigEntry<bool> BingoEnabled { get; }
        internal ConfigEntry<int> CardSize { get; }
        internal ConfigEntry<CountMode> BingoCountMode { get; }
        internal ConfigEntry<bool> CompanyPool { get; }
        internal ConfigEntry<bool> UseCoroner { get; }
        internal ConfigEntry<bool> DeathRecap { get; }
        internal ConfigEntry<int> PracticeBestMs { get; }
        internal ConfigEntry<bool> DebugLog { get; }

        /// <summary>
        /// Builds the lobby config from the current entry values and copies version unchanged into
        /// HostVersion. Enabled games are added in a fixed order, whatever the settings, and the
        /// list is empty if every Enable flag is off.
        /// </summary>
        internal HostConfig BuildHostConfig(string version)
        {
            var cfg = new HostConfig();
            cfg.HostVersion = version;
            cfg.Lobby.MinPlayers = MinPlayers.Value;
            // Seconds to milliseconds: the default 10 becomes 10000.
            cfg.Lobby.VoteMs = VoteSeconds.Value * 1000;
            var games = new System.Collections.Generic.List<GameId>();
            if (EnableTileFall.Value) games.Add(GameId.TileFall);
            if (EnableQteDuel.Value) games.Add(GameId.QteDuel);
            if (EnableDodge.Value) games.Add(GameId.Dodge);
            if (EnableGhostTag.Value) games.Add(GameId.GhostTag);
            if (EnableMemory.Value) games.Add(GameId.Memory);
            if (EnableMonsterQuiz.Value) games.Add(GameId.MonsterQuiz);
            if (EnableCreatureCount.Value) games.Add(GameId.CreatureCount);
            cfg.Lobby.EnabledGames = games;
            // The tick limit is seconds × TickRate, where TickRate is whatever the new
            // HostConfig's TileFall section holds. This line must come before the sudden-death
            // line, which is derived from it.
            cfg.TileFall.MaxDurationTicks = TileFallMaxSeconds.Value * cfg.TileFall.TickRate;
            // Integer division halves the limit and rounds down on an odd tick count. The default
            // 90 seconds puts sudden death after 45 seconds' worth of ticks.
            cfg.TileFall.SuddenDeathAfterTicks = cfg.TileFall.MaxDurationTicks / 2;
            return cfg;
        }

        /// <summary>
        /// betsAllowed is an extra gate from the caller, so bets are enabled only when both it and
        /// BetsEnabled are true. Bingo, Ecto and haunting ignore it.
        /// </summary>
        internal SideConfig BuildSideConfig(bool betsAllowed)
        {
            // The nested initializers have no new, so they set properties on the Bets, Ecto, Bingo
            // and Haunt objects that already exist on the new SideConfig instead of replacing
            // those objects.
            var cfg = new SideConfig
            {
                Bets =
                {
                    Enabled = BetsEnabled.Value && betsAllowed,
                    Stakes = BetsConfig.ParseStakes(Stakes.Value),
                    LateWindowMs = (int)(LateWindowSeconds.Value * 1000f),
                    TogetherWindowMs = (int)(TogetherWindowSeconds.Value * 1000f),
                    PropMarkets = PropMarkets.Value
                },
                Ecto = { StartBalance = EctoStart.Value, Floor = EctoFloor.Value, TopUp = EctoTopUp.Value },
                Bingo =
                {
                    Enabled = BingoEnabled.Value,
                    CardSize = CardSize.Value,
                    CountMode = BingoCountMode.Value,
                    CompanyPool = CompanyPool.Value
                },
                Haunt =
                {
                    Enabled = HauntEnabled.Value,
                    WhisperCost = WhisperCost.Value,
                    KnockCost = KnockCost.Value,
                    FlickerCost = FlickerCost.Value
                }
            };
            // Validate runs after every field is assigned, so it sees the complete config. Any
            // exception it throws reaches the caller, because nothing here catches it.
            cfg.Validate();
            return cfg;
        }
    }
}
