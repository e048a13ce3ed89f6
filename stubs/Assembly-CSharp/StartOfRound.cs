// Stand-in for the game's round controller (StartOfRound): the player table that the host owns
// and replicates, the day's flow (start, doors open, ship leaving, end of game, revive, fired,
// game over) run on every machine, and the methods the plug-in patches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class StartOfRound : NetworkBehaviour
{
    public const int MaxPlayers = 4;

    public static StartOfRound? Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public bool allPlayersDead, shipIsLeaving;
    public ManualCameraRenderer mapScreen = null!;
    public EndOfGameStats gameStats = new();
    public SelectableLevel? currentLevel;
    public UnityEvent<PlayerControllerB, int> LocalPlayerDieEvent = new();
    public UnityEvent StartNewRoundEvent = new();

    /// <summary>Objects of the current moon, made on every machine by StartGame.</summary>
    private readonly List<GameObject> _levelObjects = new();

    private void Awake()
    {
        Instance = this;
        GameNet.Register(this, "StartOfRound");
        allPlayerScripts = new PlayerControllerB[MaxPlayers];
        for (int i = 0; i < MaxPlayers; i++)
        {
            var go = new GameObject("Player" + i);
            var p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.playerUsername = "Player #" + i;
            p.transform.position = new Vector3(i * 10f, 0, 0);
            p.quickMenuManager = go.AddComponent<QuickMenuManager>();
            p.gameplayCamera = go.AddComponent<Camera>();
            GameNet.Register(p, "Player" + i);
            allPlayerScripts[i] = p;
        }
        gameStats.allPlayerStats = new PlayerStats[MaxPlayers];
        for (int i = 0; i < MaxPlayers; i++) gameStats.allPlayerStats[i] = new PlayerStats();
        mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        var tele = new GameObject("Teleporter").AddComponent<ShipTeleporter>();
        GameNet.Register(tele, "Teleporter");
        var inverse = new GameObject("InverseTeleporter").AddComponent<ShipTeleporter>();
        inverse.isInverseTeleporter = true;
        GameNet.Register(inverse, "InverseTeleporter");
    }

    // -- the player table (host-authoritative) ---------------------------------------------

    /// <summary>Host: a client connected; it takes the first free seat (a disconnected player's too).</summary>
    public void OnClientConnect(ulong clientId)
    {
        if (!IsServer) return;
        foreach (var p in allPlayerScripts)
            if (p.isPlayerControlled && p.actualClientId == clientId) return;
        var seat = Array.Find(allPlayerScripts, p => p.disconnectedMidGame || (!p.isPlayerControlled && !p.isPlayerDead));
        if (seat == null) return;
        seat.actualClientId = clientId;
        seat.isPlayerDead = false;
        seat.OwnerClientId = clientId;
        seat.isPlayerControlled = true;
        seat.disconnectedMidGame = false;
        seat.health = 100;
        SyncPlayers();
    }

    /// <summary>Host: the joining player's own name and id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendNewPlayerValuesServerRpc(ulong clientId, string username, ulong steamId)
    {
        if (!GameNet.ServerRpc(this, nameof(SendNewPlayerValuesServerRpc), clientId, username, steamId)) return;
        foreach (var p in allPlayerScripts)
            if (p.isPlayerControlled && p.actualClientId == clientId)
            {
                p.playerUsername = username;
                p.playerSteamId = steamId;
            }
        SyncPlayers();
    }

    /// <summary>Host: a client left; its seat is freed (a dead player stays dead until revived).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientDisconnect(ulong clientId)
    {
        if (!IsServer) return;
        foreach (var p in allPlayerScripts)
            if ((p.isPlayerControlled || p.isPlayerDead) && p.actualClientId == clientId)
            {
                p.isPlayerControlled = false;
                p.disconnectedMidGame = true;
                Console.WriteLine("[game] " + p.playerUsername + " disconnected");
            }
        SyncPlayers();
    }

    /// <summary>Host: sends the table to every client and points the local player at its seat.</summary>
    public void SyncPlayers()
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
            foreach (var p in allPlayerScripts)
            {
                w.Write(p.isPlayerControlled); w.Write(p.isPlayerDead); w.Write(p.disconnectedMidGame); w.Write(p.isInsideFactory);
                w.Write(p.actualClientId); w.Write(p.playerSteamId); w.Write(p.playerUsername);
            }
        GameNet.SendPlayers(ms.ToArray());
        LinkLocalPlayer();
    }

    /// <summary>Client: the host's table.</summary>
    public void ApplyPlayers(byte[] table)
    {
        using var r = new BinaryReader(new MemoryStream(table));
        foreach (var p in allPlayerScripts)
        {
            p.isPlayerControlled = r.ReadBoolean(); p.isPlayerDead = r.ReadBoolean();
            p.disconnectedMidGame = r.ReadBoolean(); p.isInsideFactory = r.ReadBoolean();
            p.actualClientId = r.ReadUInt64(); p.playerSteamId = r.ReadUInt64(); p.playerUsername = r.ReadString();
            p.OwnerClientId = p.actualClientId;
        }
        LinkLocalPlayer();
    }

    private void LinkLocalPlayer()
    {
        var gnm = GameNetworkManager.Instance;
        var nm = NetworkManager.Singleton;
        if (gnm == null || nm == null) return;
        gnm.localPlayerController = Array.Find(allPlayerScripts,
            p => (p.isPlayerControlled || p.isPlayerDead) && !p.disconnectedMidGame && p.actualClientId == nm.LocalClientId);
    }

    // -- the day -----------------------------------------------------------------------------

    /// <summary>Host: pulls the lever on a moon: every machine starts the game there, then the doors open.</summary>
    public void Land(string level, string weather)
    {
        GameNet.All(this, nameof(SetLevel), level, weather);
        GameNet.All(this, nameof(StartGame));
        GameNet.All(this, nameof(OpenDoors));
    }

    public void SetLevel(string level, string weather)
    {
        currentLevel = Levels.Find(level);
        currentLevel.currentWeather = Enum.TryParse<LevelWeatherType>(weather, true, out var w) ? w : LevelWeatherType.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (currentLevel == null) SetLevel("", "");
        foreach (var go in _levelObjects) Destroy(go);
        _levelObjects.Clear();
        // The last moon's enemies are gone too.
        RoundManager.Instance?.SpawnedEnemies.ForEach(e => Destroy(e.gameObject));
        RoundManager.Instance?.SpawnedEnemies.Clear();
        foreach (var s in gameStats.allPlayerStats) s.profitable = 0;
        shipIsLeaving = allPlayersDead = false;
        _levelObjects.AddRange(Levels.Populate(currentLevel!));
        Console.WriteLine("[game] landing on " + currentLevel!.PlanetName + " (" + currentLevel.currentWeather + ")");
    }

    public void OpenDoors()
    {
        Console.WriteLine("[game] the ship's doors open");
        StartNewRoundEvent.Invoke();
    }

    /// <summary>Host: the ship leaves with this haul, split among the living, and the round ends.</summary>
    public void ShipLeave(int scrap, int bodiesInsured)
    {
        // The game's ShipLeave takes no arguments. Here the haul is given and split among the
        // living players, with the first taking the remainder: 10 among three gives 4, 3 and 3.
        // The end of round and the revive follow at once.
        var living = Array.FindAll(allPlayerScripts, p => p.isPlayerControlled && !p.isPlayerDead);
        for (int i = 0; i < living.Length; i++)
            gameStats.allPlayerStats[(int)living[i].playerClientId].profitable = scrap / living.Length + (i == 0 ? scrap % living.Length : 0);
        int connected = Array.FindAll(allPlayerScripts, p => p.isPlayerControlled || p.isPlayerDead).Length;
        GameNet.All(this, nameof(SetShipLeaving), true);
        GameNet.All(this, nameof(ShipHasLeft));
        EndOfGameClientRpc(bodiesInsured, 1, connected, scrap);
        GameNet.All(this, nameof(ReviveDeadPlayers));
    }

    public void SetShipLeaving(bool leaving) => shipIsLeaving = leaving;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        Console.WriteLine("[game] the ship has left the moon");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvivedInARow, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
        if (!GameNet.ClientRpc(this, nameof(EndOfGameClientRpc), bodiesInsured, daysPlayersSurvivedInARow, connectedPlayersOnServer, scrapCollectedOnServer)) return;
        shipIsLeaving = false;
        foreach (var go in _levelObjects) Destroy(go);
        _levelObjects.Clear();
        Console.WriteLine("[game] end of round: scrap $" + scrapCollectedOnServer + ", bodies recovered " + bodiesInsured);
    }

    /// <summary>
    /// Only the flags and health change here. In the game, revived players are also moved back into
    /// the ship and their bodies are reset.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (var p in allPlayerScripts)
        {
            if (!p.isPlayerDead || p.disconnectedMidGame) continue;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
        }
        allPlayersDead = false;
        Console.WriteLine("[game] dead players revived");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndPlayersFiredSequenceClientRpc()
    {
        if (!GameNet.ClientRpc(this, nameof(EndPlayersFiredSequenceClientRpc))) return;
        Console.WriteLine("[game] the crew was fired");
    }

    /// <summary>
    /// Only prints here. In the game it switches the spectating view into or out of the game-over
    /// camera.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB? localPlayer = null)
    {
        Console.WriteLine("[game] game-over camera " + (enableGameOver ? "on" : "off"));
    }

    /// <summary>Runs SetSpectateCameraToGameOverMode on every machine.</summary>
    public void GameOverCamera(bool on) => GameNet.All(this, nameof(SetSpectateCameraToGameOverMode), on);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
