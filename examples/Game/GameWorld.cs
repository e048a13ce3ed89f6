/*
 * Builds one running game from the command-line options. LaunchOptions.Parse reads the switches.
 * Start then sets the config directory, lists the chosen mods as loaded, loads the plug-in through
 * the chainloader and creates the game's manager objects. Only then does it start hosting or
 * joining, because the connection callbacks call into Round. Frame advances the engine loop by one
 * step, and Quit ends the loop and shuts the network down.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;

namespace Launcher;

/// <summary>How the launcher was started.</summary>
public sealed class LaunchOptions
{
    public bool Host;
    public string Address = "127.0.0.1";
    public int Port = 7777;
    public string Name = "Player";
    public string ConfigDir = "config";
    public bool InputUtils, Vr, Coroner, EnhancedSpectator;

    public static LaunchOptions Parse(string[] args)
    {
        var o = new LaunchOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Next consumes the following argument by advancing the loop's i, or throws when the
            // option is the last one.
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
            switch (args[i])
            {
                case "--host": o.Host = true; break;
                case "--join":
                    // --join host:port sets both the address and the port, and --join host keeps
                    // the port. When --port is also given, whichever comes later wins.
                    var at = Next().Split(':');
                    o.Address = at[0];
                    if (at.Length > 1) o.Port = int.Parse(at[1]);
                    break;
                case "--port": o.Port = int.Parse(Next()); break;
                case "--name": o.Name = Next(); break;
                case "--config": o.ConfigDir = Next(); break;
                case "--inpututils": o.InputUtils = true; break;
                case "--vr": o.Vr = true; break;
                case "--coroner": o.Coroner = true; break;
                case "--enhancedspectator": o.EnhancedSpectator = true; break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        return o;
    }
}

/// <summary>
/// The game around the plug-in, as BepInEx and the game start it: the loaded plug-ins, the
/// plug-in itself, the game's objects and the network.
/// </summary>
public sealed class GameWorld
{
    public LaunchOptions Options { get; }
    public NetworkManager Net { get; private set; } = null!;
    public StartOfRound Round { get; private set; } = null!;
    public Terminal Terminal { get; private set; } = null!;
    public BaseUnityPlugin Plugin { get; private set; } = null!;
    public PlayerControllerB? Local => GameNetworkManager.Instance?.localPlayerController;

    private GameWorld(LaunchOptions options) { Options = options; }

    public static GameWorld Start(LaunchOptions o)
    {
        var w = new GameWorld(o);
        // Set before the plug-in loads, because a BepInEx plug-in's config file is placed under
        // Paths.ConfigPath when the plug-in is constructed.
        Paths.ConfigPath = Path.GetFullPath(o.ConfigDir);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Loaded only adds an entry to Chainloader.PluginInfos, so checks for that GUID find the
        // mod, but none of the mod's code is loaded. LethalNetworkAPI is always listed.
        Loaded("LethalNetworkAPI", "LethalNetworkAPI", "3.4.2");
        if (o.InputUtils) Loaded("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.7");
        if (o.Vr)
        {
            Loaded("io.daxcess.lcvr", "LethalCompanyVR", "1.3.0");
            LCVR.Managers.VRSession.InVR = true;
            // Adds two XR controllers tagged LeftHand and RightHand, so the {LeftHand} and
            // {RightHand} binding paths and the xr command find a device.
            InputSystem.SetDeviceUsage(InputSystem.AddDevice<XRController>(), "LeftHand");
            InputSystem.SetDeviceUsage(InputSystem.AddDevice<XRController>(), "RightHand");
        }
        if (o.Coroner)
        {
            Loaded("com.elitemastereric.coroner", "Coroner", "2.2.0");
            // The mod starts with the game, ready to hear of the clients' causes of death.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Coroner.API).TypeHandle);
        }
        if (o.EnhancedSpectator) Loaded("EnhancedSpectator", "EnhancedSpectator", "1.0.5");

        w.Plugin = Chainloader.LoadPlugin(typeof(AfterlifeArcade.Plugin), "AfterlifeArcade.dll")!;

        w.Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        w.Terminal = new GameObject("Terminal").AddComponent<Terminal>();
        // StartOfRound is made last, because its Awake builds the seats and teleporters that
        // StartNetwork's callbacks and the commands use.
        w.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        w.StartNetwork();
        return w;
    }

    private static void Loaded(string guid, string name, string version)
        => Chainloader.PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, name, version), name + ".dll");

    private void StartNetwork()
    {
        GameNet.Wire(Net);
        Net.OnClientConnectedCallback += id =>
        {
            // Only the host seats the newcomer. Each machine, the host included, then sends its
            // own name when its own connection is reported.
            if (Net.IsServer) Round.OnClientConnect(id);
            if (id == Net.LocalClientId)
            {
                Console.WriteLine("[game] connected as client " + id);
                Round.SendNewPlayerValuesServerRpc(id, Options.Name, SteamIdOf(Options.Name));
            }
        };
        Net.OnClientDisconnectCallback += id =>
        {
            if (Net.IsServer) Round.OnClientDisconnect(id);
            else if (id == Net.LocalClientId) Console.WriteLine("[game] lost the connection to the host");
        };
        if (Options.Host)
        {
            Net.StartHost(Options.Port);
            Console.WriteLine("[game] hosting on 127.0.0.1:" + Options.Port);
        }
        else Net.StartClient(Options.Address, Options.Port);
    }

    /// <summary>A stable stand-in Steam id per player name, so careers follow the player.</summary>
    private static ulong SteamIdOf(string name)
    {
        // Computes a 64-bit FNV-1a hash over the lower-cased name, keeps it below a billion and
        // adds it to the Steam individual-account base. So Alice and alice get the same id on
        // every run.
        ulong h = 14695981039346656037;
        foreach (char c in name.ToLowerInvariant()) h = (h ^ c) * 1099511628211;
        return 76561197960265728UL + h % 1_000_000_000UL;
    }

    public void Frame(float dt) => EngineLoop.Frame(dt);

    /// <summary>The game quits: every behaviour hears OnApplicationQuit and every object goes.</summary>
    public void Quit()
    {
        // Behaviours hear OnApplicationQuit before the NetworkManager shuts down, so the network
        // is still running at that moment.
        EngineLoop.Quit();
        Net.Shutdown();
    }
}
