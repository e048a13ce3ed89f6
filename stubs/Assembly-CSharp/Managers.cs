// Stand-in for the game's managers (GameNetworkManager, HUDManager, RoundManager, TimeOfDay,
// QuickMenuManager, IngamePlayerSettings, Terminal): the fields the plug-in reads and the methods
// it calls or patches. Effects the plug-in asks of the game print a line.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager? Instance { get; private set; }
    public PlayerControllerB? localPlayerController;

    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager? Instance { get; private set; }
    public AudioSource UIAudio = null!;
    public TextMeshProUGUI spectatingPlayerText = null!;

    /// <summary>Tips on screen: shown for five seconds, as the game does.</summary>
    public readonly List<(float Until, string Text)> Tips = new();

    private void Awake()
    {
        Instance = this;
        UIAudio = gameObject.AddComponent<AudioSource>();
        spectatingPlayerText = new GameObject("SpectatingText").AddComponent<TextMeshProUGUI>();
        spectatingPlayerText.font = new TMP_FontAsset { name = "3270-Regular SDF" };
    }

    /// <summary>
    /// useSave and prefsKey are ignored here, so every call shows its tip. In the game, useSave
    /// makes a tip show only once, remembered under prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        string line = (isWarning ? "[tip, warning] " : "[tip] ") + headerText + ": " + bodyText;
        Tips.Add((Time.realtimeSinceStartup + 5f, line));
        Console.WriteLine(line);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager? Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new();
    public bool powerOffPermanently;

    private void Awake()
    {
        Instance = this;
        GameNet.Register(this, "RoundManager");
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        Console.WriteLine("[game] the lights flicker" + (flickerFlashlights ? " (flashlights too)" : ""));
    }

    /// <summary>
    /// Only prints here. In the game, switching the power off also turns the facility's lights off.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPower(bool on)
    {
        Console.WriteLine("[game] facility power " + (on ? "on" : "off"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnBreakerSwitchesOff()
    {
        SwitchPower(false);
    }

    /// <summary>Host: an enemy of that kind appears beside a player and hunts them.</summary>
    public EnemyAI Spawn(string kind, PlayerControllerB? near)
    {
        var type = Enemies.TypeOf(kind) ?? throw new ArgumentException("unknown enemy " + kind);
        var go = new GameObject(type.Name);
        var e = (EnemyAI)go.AddComponent(type);
        e.transform.position = near != null ? near.transform.position + new Vector3(1.5f, 0, 0) : new Vector3(0, 0, 50);
        e.targetPlayer = near;
        SpawnedEnemies.Add(e);
        return e;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay? Instance { get; private set; }
    public int quotaFulfilled;
    public int profitQuota = 130;
    public int daysUntilDeadline = 3;

    private void Awake()
    {
        Instance = this;
        GameNet.Register(this, "TimeOfDay");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBeginMeteorShowerClientRpc()
    {
        if (!GameNet.ClientRpc(this, nameof(SetBeginMeteorShowerClientRpc))) return;
        Console.WriteLine("[game] a meteor shower begins");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipLeaveEarlyClientRpc(float timeToLeaveEarly, int votes)
    {
        if (!GameNet.ClientRpc(this, nameof(SetShipLeaveEarlyClientRpc), timeToLeaveEarly, votes)) return;
        Console.WriteLine("[game] the crew voted to leave early (" + votes + " votes)");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipToLeaveOnMidnightClientRpc()
    {
        if (!GameNet.ClientRpc(this, nameof(SetShipToLeaveOnMidnightClientRpc))) return;
        Console.WriteLine("[game] the ship will leave at midnight");
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings? Instance { get; private set; }
    public PlayerInput playerInput = null!;

    /// <summary>The game's own actions, each with its keyboard, gamepad and VR controller binding.</summary>
    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions = ScriptableObject.CreateInstance<InputActionAsset>();
        foreach (var (name, paths) in new[]
                 {
                     ("Move", new[] { "<Keyboard>/w", "<Gamepad>/leftStick", "<XRController>{LeftHand}/{Primary2DAxis}" }),
                     ("Jump", new[] { "<Keyboard>/space", "<Gamepad>/buttonSouth", "<XRController>{RightHand}/primaryButton" }),
                     ("Turn", new[] { "<XRController>{RightHand}/{Primary2DAxis}" }),
                     ("SpectateNext", new[] { "<XRController>{RightHand}/primaryButton" }),
                     ("SpectatePrevious", new[] { "<XRController>{LeftHand}/primaryButton" }),
                 })
        {
            var a = new InputAction(name, InputActionType.Value);
            foreach (var p in paths) a.AddBinding(p);
            a.Enable();
            playerInput.actions.Add(a);
        }
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText = null!;
    public int textAdded;

    private void Awake() => screenText = gameObject.AddComponent<TMP_InputField>();

    /// <summary>The player types a line and presses enter: the page the terminal shows.</summary>
    public string Submit(string words)
    {
        screenText.text += "\n" + words;
        textAdded = words.Length;
        var node = ParsePlayerSentence();
        textAdded = 0;
        return node.displayText;
    }

    /// <summary>
    /// Always answers that no action was supplied. The game's parser instead matches the typed
    /// words against its keywords and returns their page.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        string typed = textAdded > 0 ? screenText.text[^textAdded..].Trim() : "";
        node.displayText = typed.Length == 0 ? "[There was no action supplied with the word.]\n\n"
                                             : "[There was no action supplied with the word \"" + typed + "\".]\n\n";
        return node;
    }
}
