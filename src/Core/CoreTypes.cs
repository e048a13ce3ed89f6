/*
 * Shared enums and plain data structs for the arcade: directions, game ids, end reasons, death
 * attribution, bet markets, bingo squares, economy reasons, lobby phases and network message
 * shapes. Most of the enums are byte-backed, so every value must fit in 0–255. Several enums share
 * numeric blocks: the enemy entries of KillerTag and the BingoSquare KilledBy entries both run
 * 20–44 with the same numbers, and each GameEventKind map, haul or company event sits exactly 50
 * below its BingoSquare twin (MineExploded 10 and 60, QuotaMet 43 and 93). Every struct here is
 * public fields only, with no behaviour.
 */
namespace AfterlifeArcade.Core
{
    /// <summary>
    /// None is 0, so a default ClientInput has no direction in either Held or Pressed.
    /// </summary>
    public enum Dir : byte
    {
        None = 0,
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
    }

    /// <summary>
    /// None is 0 and is the default of any unset EndReason field.
    /// </summary>
    public enum EndReason : byte
    {
        None = 0,
        ShipLeft = 1,
        GameOver = 2,
        Fired = 3,
        NewRound = 4,
        HostStopped = 5,
        Revived = 6,
        Disconnected = 7,
    }

    /// <summary>
    /// default(GameId) is None, so a RosterEntry whose Vote was never set reads None.
    /// </summary>
    public enum GameId : byte
    {
        None = 0,
        TileFall = 1,
        QteDuel = 2,
        Dodge = 3,
        GhostTag = 4,
        Memory = 5,
        MonsterQuiz = 6,
        CreatureCount = 7,
    }

    /// <summary>
    /// Not byte-backed, unlike most enums here, so it takes the default int size.
    /// </summary>
    public enum Waveform
    {
        Sine = 0,
        Square = 1,
        Triangle = 2,
    }
}

namespace AfterlifeArcade.Core.Attribution
{
    /// <summary>
    /// The enemies 1–25 are listed in the same order as KillerTag's 20–44, one apart by 19 (Bracken
    /// 1 and 20, CadaverBloom 25 and 44). The tail 26–30 does not follow that offset: Turret is 27
    /// here but 10 in KillerTag.
    /// </summary>
    public enum CandidateKind : byte
    {
        None = 0,
        Bracken = 1,
        CoilHead = 2,
        Masked = 3,
        Giant = 4,
        Nutcracker = 5,
        Barber = 6,
        GhostGirl = 7,
        OldBird = 8,
        Sapsucker = 9,
        Bees = 10,
        Leviathan = 11,
        Jester = 12,
        EyelessDog = 13,
        Thumper = 14,
        Spider = 15,
        SnareFlea = 16,
        HoardingBug = 17,
        Blob = 18,
        BaboonHawk = 19,
        KidnapperFox = 20,
        Maneater = 21,
        Butler = 22,
        SporeLizard = 23,
        Puma = 24,
        CadaverBloom = 25,
        OtherEnemy = 26,
        Turret = 27,
        SpikeTrap = 28,
        Cruiser = 29,
        ShotgunPlayer = 30,
    }

    /// <summary>
    /// Causes run 1–18 and Other takes 255, the top of the byte range, which leaves 19–254 free.
    /// </summary>
    public enum DeathCause : byte
    {
        Unknown = 0,
        Bludgeoning = 1,
        Gravity = 2,
        Blast = 3,
        Strangulation = 4,
        Suffocation = 5,
        Mauling = 6,
        Gunshots = 7,
        Crushing = 8,
        Drowning = 9,
        Abandoned = 10,
        Electrocution = 11,
        Kicking = 12,
        Burning = 13,
        Stabbing = 14,
        Fan = 15,
        Inertia = 16,
        Snipping = 17,
        Scratching = 18,
        Other = 255,
    }

    /// <summary>
    /// 1–17 are non-enemy tags, 18–19 are unused, 20–44 are enemies matching the BingoSquare
    /// KilledBy numbers, and Monster 45 sits after them.
    /// </summary>
    public enum KillerTag : byte
    {
        Unknown = 0,
        Fall = 1,
        LeftBehind = 2,
        Void = 3,
        OutOfBounds = 4,
        Drowned = 5,
        Quicksand = 6,
        Landmine = 7,
        Explosion = 8,
        Teamkill = 9,
        Turret = 10,
        SpikeTrap = 11,
        CruiserCrash = 12,
        CruiserExplosion = 13,
        RunOver = 14,
        Jetpack = 15,
        MapHazard = 16,
        Company = 17,
        Bracken = 20,
        CoilHead = 21,
        Masked = 22,
        Giant = 23,
        Nutcracker = 24,
        Barber = 25,
        GhostGirl = 26,
        OldBird = 27,
        Sapsucker = 28,
        Bees = 29,
        Leviathan = 30,
        Jester = 31,
        EyelessDog = 32,
        Thumper = 33,
        Spider = 34,
        SnareFlea = 35,
        HoardingBug = 36,
        Blob = 37,
        BaboonHawk = 38,
        KidnapperFox = 39,
        Maneater = 40,
        Butler = 41,
        SporeLizard = 42,
        Puma = 43,
        CadaverBloom = 44,
        Monster = 45,
    }
}

namespace AfterlifeArcade.Core.Bets
{
    /// <summary>
    /// No member is 0, so default(MarketKind) equals none of the named kinds.
    /// </summary>
    public enum MarketKind : byte
    {
        NextToDie = 1,
        MakesItBack = 2,
        Haul = 3,
        Prop = 4,
        HaulRange = 5,
    }

    /// <summary>
    /// No member is 0. The values ascend in the order Open, Closing, Closed, then Settled or
    /// Refunded.
    /// </summary>
    public enum MarketStatus : byte
    {
        Open = 1,
        Closing = 2,
        Closed = 3,
        Settled = 4,
        Refunded = 5,
    }

    /// <summary>
    /// Ok is 0, so an unset PlaceResult reads as Ok.
    /// </summary>
    public enum PlaceResult
    {
        Ok = 0,
        Disabled = 1,
        NoMarket = 2,
        NotOpen = 3,
        BadOption = 4,
        BadStake = 5,
        AlreadyBet = 6,
        SelfBet = 7,
        TooPoor = 8,
        MarketFull = 9,
        Locked = 10,
    }

    /// <summary>
    /// No member is 0, so a default value is none of Won, Refunded or PartialRefund.
    /// </summary>
    public enum SettleResult : byte
    {
        Won = 1,
        Refunded = 2,
        PartialRefund = 3,
    }

    /// <summary>
    /// Alive is 0 and is the default for an unset outcome.
    /// </summary>
    public enum SubjectOutcome
    {
        Alive = 0,
        Dead = 1,
        Gone = 2,
    }
}

namespace AfterlifeArcade.Core.Bingo
{
    /// <summary>
    /// Free is 0 and is the default square. The rest fall in blocks 1–12, 20–44, 60–72, 80–82 and
    /// 90–94, with gaps between them.
    /// </summary>
    public enum BingoSquare : byte
    {
        Free = 0,
        FallDeath = 1,
        LeftBehind = 2,
        MineDeath = 3,
        Drowned = 4,
        Quicksand = 5,
        Teamkill = 6,
        CruiserDeath = 7,
        DoubleKill = 8,
        EveryoneDead = 9,
        TurretKill = 10,
        SpikeTrapKill = 11,
        FedToCompany = 12,
        KilledByBracken = 20,
        KilledByCoilHead = 21,
        KilledByMasked = 22,
        KilledByGiant = 23,
        KilledByNutcracker = 24,
        KilledByBarber = 25,
        KilledByGhostGirl = 26,
        KilledByOldBird = 27,
        KilledBySapsucker = 28,
        KilledByBees = 29,
        KilledByLeviathan = 30,
        KilledByJester = 31,
        KilledByEyelessDog = 32,
        KilledByThumper = 33,
        KilledBySpider = 34,
        KilledBySnareFlea = 35,
        KilledByHoardingBug = 36,
        KilledByBlob = 37,
        KilledByBaboonHawk = 38,
        KilledByKidnapperFox = 39,
        KilledByManeater = 40,
        KilledByButler = 41,
        KilledBySporeLizard = 42,
        KilledByPuma = 43,
        KilledByCadaverBloom = 44,
        MineExploded = 60,
        TurretBerserk = 61,
        ApparatusPulled = 62,
        LightsOut = 63,
        ShipTeleport = 64,
        InverseTeleport = 65,
        CruiserDestroyed = 66,
        MonsterKilled = 67,
        FireExitUsed = 68,
        LightningStrike = 69,
        MeteorShower = 70,
        ShipLeavesEarly = 71,
        ShipLeavesMidnight = 72,
        HaulReached = 80,
        NoBodiesRecovered = 81,
        ThreeDeaths = 82,
        ItemSoldHigh = 90,
        BigSale = 91,
        ManyItemsSold = 92,
        QuotaMet = 93,
        CompanyAttack = 94,
    }

    public enum CountMode
    {
        WholeRound = 0,
        FromDeath = 1,
    }

    public enum SquareCategory
    {
        Free = 0,
        Death = 1,
        Map = 2,
        EndOfRound = 3,
        Company = 4,
    }

    /// <summary>
    /// None is 0, the default for an unset weather field.
    /// </summary>
    public enum Weather : byte
    {
        None = 0,
        DustClouds = 1,
        Rainy = 2,
        Stormy = 3,
        Foggy = 4,
        Flooded = 5,
        Eclipsed = 6,
    }
}

namespace AfterlifeArcade.Core.Client
{
    /// <summary>
    /// QtePressLocalMs is nullable, so "no press time" stays distinct from a press at time 0.
    /// </summary>
    public struct ClientInput
    {
        public Dir Held;
        public Dir Pressed;
        public AfterlifeArcade.Core.Qte.QteKey QtePressed;
        public bool Allowed;
        public long? QtePressLocalMs;
    }
}

namespace AfterlifeArcade.Core.Economy
{
    public enum EctoReason
    {
        Minigame = 0,
        Bingo = 1,
        BetStake = 2,
        BetPayout = 3,
        BetRefund = 4,
    }
}

namespace AfterlifeArcade.Core.Events
{
    /// <summary>
    /// Blocks are 1–4, 10–22, 30–31 and 40–44. Each of the last three blocks is the matching
    /// BingoSquare value minus 50.
    /// </summary>
    public enum GameEventKind : byte
    {
        None = 0,
        Death = 1,
        DoubleKill = 2,
        ThreeDeaths = 3,
        AllDead = 4,
        MineExploded = 10,
        TurretBerserk = 11,
        ApparatusPulled = 12,
        LightsOut = 13,
        ShipTeleport = 14,
        InverseTeleport = 15,
        CruiserDestroyed = 16,
        MonsterKilled = 17,
        FireExitUsed = 18,
        LightningStrike = 19,
        MeteorShower = 20,
        ShipLeavesEarly = 21,
        ShipLeavesMidnight = 22,
        HaulReached = 30,
        NoBodiesRecovered = 31,
        ItemSoldHigh = 40,
        BigSale = 41,
        ManyItemsSold = 42,
        QuotaMet = 43,
        CompanyAttack = 44,
    }
}

namespace AfterlifeArcade.Core.Host
{
    public interface ISidePackets
    {
        void Receive(ulong sender, AfterlifeArcade.Core.Net.Message msg, long nowMs);
        void OnHello(ulong sender, long nowMs);
        void OnMatchFinished(System.Collections.Generic.IReadOnlyList<Placement> placements);
    }
}

namespace AfterlifeArcade.Core.Lobby
{
    public enum LobbyEventKind
    {
        StartMatch = 0,
        BeginPlaying = 1,
        AbortMatch = 2,
        ParticipantLeft = 3,
    }

    public enum LobbyPhase : byte
    {
        Idle = 0,
        Waiting = 1,
        Voting = 2,
        Countdown = 3,
        Playing = 4,
        Results = 5,
    }
}

namespace AfterlifeArcade.Core.Net
{
    /// <summary>
    /// All three fields are bytes, so each holds 0–255.
    /// </summary>
    public struct BookBet
    {
        public byte Slot;
        public byte Option;
        public byte StakeIndex;
    }

    /// <summary>
    /// Each value is a distinct bit, so flags combine: BetsEnabled | BingoEnabled | BetsClosed is
    /// 7, and each flag is tested with a bitwise AND.
    /// </summary>
    [System.Flags]
    public enum BookFlags : byte
    {
        None = 0,
        BetsEnabled = 1,
        BingoEnabled = 2,
        BetsClosed = 4,
        RoundOver = 8,
        CompanyDay = 16,
        HauntEnabled = 32,
    }

    public struct BookOption
    {
        public byte Value;
        /// <summary>
        /// Pool is a ushort, so it holds at most 65535.
        /// </summary>
        public ushort Pool;
    }

    public struct BookRow
    {
        public byte Slot;
        /// <summary>
        /// Balance is an int, while RoundEarned is a signed short limited to -32768..32767.
        /// </summary>
        public int Balance;
        public short RoundEarned;
        public byte BingoBest;
        public byte BingoLines;
    }

    /// <summary>
    /// The counters are ushort, capped at 65535. Scrap and EctoEarned are int.
    /// </summary>
    public struct CareerLine
    {
        public byte Slot;
        public string Name;
        public ushort Rounds;
        public ushort Survived;
        public ushort Deaths;
        public ushort Revived;
        public int Scrap;
        public ushort GamesWon;
        public ushort BingoLines;
        public int EctoEarned;
        public AfterlifeArcade.Core.Attribution.KillerTag TopKiller;
        public ushort TopKillerCount;
    }

    /// <summary>
    /// Ok is 0, so an unset DecodeResult reads as Ok.
    /// </summary>
    public enum DecodeResult
    {
        Ok = 0,
        Malformed = 1,
        BadMagic = 2,
        VersionMismatch = 3,
        UnknownKind = 4,
    }

    /// <summary>
    /// Kinds form two blocks, 1–10 and 20–38. Values 11–19 are unassigned.
    /// </summary>
    public enum MsgKind : byte
    {
        Hello = 1,
        Join = 2,
        Leave = 3,
        Vote = 4,
        MoveInput = 5,
        QteAnswer = 6,
        PlaceBet = 7,
        SideRequest = 8,
        RoundAnswer = 9,
        Haunt = 10,
        Welcome = 20,
        Reject = 21,
        Roster = 22,
        MatchStart = 23,
        TileSnapshot = 24,
        QteRound = 25,
        QteRoundResult = 26,
        MatchEnd = 27,
        Scoreboard = 28,
        EndSession = 29,
        BingoCard = 30,
        GameEvent = 31,
        BingoWin = 32,
        BetBook = 33,
        BetSettled = 34,
        RoundPrompt = 35,
        RoundResult = 36,
        HauntFx = 37,
        Career = 38,
    }

    public struct QteLine
    {
        public AfterlifeArcade.Core.Qte.QteOutcome Outcome;
        /// <summary>
        /// ReactionMs is a short, so it holds at most 32767 ms.
        /// </summary>
        public short ReactionMs;
        public bool Won;
        public byte Wins;
    }

    /// <summary>
    /// No member is 0, so a default RejectReason matches no reason.
    /// </summary>
    public enum RejectReason : byte
    {
        VersionMismatch = 1,
        LobbyFull = 2,
    }

    public struct RosterEntry
    {
        public ulong Id;
        public string Name;
        public RosterFlags Flags;
        public GameId Vote;
    }

    /// <summary>
    /// Bit flags, so a slot can be OptedIn | Participant (3) at once.
    /// </summary>
    [System.Flags]
    public enum RosterFlags : byte
    {
        None = 0,
        OptedIn = 1,
        Participant = 2,
        Queued = 4,
    }

    /// <summary>
    /// Points, Total and Detail are all signed shorts.
    /// </summary>
    public struct RoundResultLine
    {
        public short Points;
        public short Total;
        public bool Alive;
        public bool Correct;
        public short Detail;
    }

    public struct ScoreLine
    {
        public ulong Id;
        public string Name;
        public ushort TodayWins;
        public ushort TodayPlayed;
        public ushort TotalWins;
        public short BestReactionMs;
    }

    /// <summary>
    /// Stake and Amount are ushort, so each is at most 65535.
    /// </summary>
    public struct SettledEntry
    {
        public byte Slot;
        public byte Option;
        public ushort Stake;
        public ushort Amount;
        public bool Refund;
    }
}
