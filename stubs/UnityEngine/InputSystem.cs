// Stand-in for Unity's Input System: devices whose controls the host program presses, holds and
// moves; actions that read the controls their binding paths name. Device state is sampled once a
// frame (EngineLoop.Frame), so a press between two frames shows as pressed on the next one.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem.XR;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal readonly List<InputControl> Children = new();
        internal readonly List<string> Usages = new();

        public string name { get; internal set; } = "";
        public string displayName { get; internal set; } = "";
        public InputDevice device { get; internal set; } = null!;
        public string path => device == this ? "/" + name : device.path + "/" + name;

        internal T Add<T>(string controlName, string display, string? usage = null) where T : InputControl, new()
        {
            var c = new T { name = controlName, displayName = display };
            if (usage != null) c.Usages.Add(usage);
            c.SetDevice(device ?? (InputDevice)this);
            Children.Add(c);
            return c;
        }

        private void SetDevice(InputDevice d)
        {
            device = d;
            foreach (var c in Children) c.SetDevice(d);
        }

        /// <summary>How far the control is actuated, 0..1.</summary>
        internal virtual float Actuation => 0f;
        internal virtual bool WentDown => false;
        internal virtual void Sample() { foreach (var c in Children) c.Sample(); }

        internal InputControl? Child(string segment)
        {
            bool usage = segment.StartsWith('{') && segment.EndsWith('}');
            string key = usage ? segment[1..^1] : segment;
            foreach (var c in Children)
                if (usage ? c.Usages.Exists(u => string.Equals(u, key, StringComparison.OrdinalIgnoreCase))
                          : string.Equals(c.name, key, StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        /// <summary>Marks the device as just updated, as an input event does.</summary>
        protected void Touch() => device.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        public double lastUpdateTime { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        private static readonly string[] Named =
        {
            "space:Space", "enter:Enter", "escape:Escape", "tab:Tab", "backspace:Backspace",
            "upArrow:Up Arrow", "downArrow:Down Arrow", "leftArrow:Left Arrow", "rightArrow:Right Arrow",
            "leftShift:Left Shift", "leftCtrl:Left Control",
        };

        public Keyboard()
        {
            name = "Keyboard";
            for (char ch = 'a'; ch <= 'z'; ch++) Add<KeyControl>(ch.ToString(), char.ToUpperInvariant(ch).ToString());
            for (char ch = '0'; ch <= '9'; ch++) Add<KeyControl>(ch.ToString(), ch.ToString());
            foreach (var n in Named) Add<KeyControl>(n.Split(':')[0], n.Split(':')[1]);
        }

        public static Keyboard? current { get; internal set; }

        /// <summary>
        /// A key name with no control gives null here, and only the letters, the digits and the few
        /// named keys exist, whereas Unity's Keyboard has a control for every key.
        /// </summary>
        public KeyControl this[string key] => (KeyControl)Child(key)!;
        public KeyControl upArrowKey => this["upArrow"];
        public KeyControl downArrowKey => this["downArrow"];
        public KeyControl leftArrowKey => this["leftArrow"];
        public KeyControl rightArrowKey => this["rightArrow"];
        public KeyControl mKey => this["m"];
        public KeyControl spaceKey => this["space"];
        public KeyControl enterKey => this["enter"];
        public KeyControl wKey => this["w"];
        public KeyControl aKey => this["a"];
        public KeyControl sKey => this["s"];
        public KeyControl dKey => this["d"];
    }

    public class Gamepad : InputDevice
    {
        /// <summary>
        /// Only these controls are built, so paths to others that Unity's Gamepad has, such as
        /// rightStick, the triggers or the shoulders, find nothing.
        /// </summary>
        public Gamepad()
        {
            name = "Gamepad";
            // No deadzone is applied to this stick, whereas Unity's Gamepad layout puts a
            // stickDeadzone processor on its sticks.
            leftStick = Add<StickControl>("leftStick", "Left Stick", "Primary2DAxis");
            dpad = Add<DpadControl>("dpad", "D-Pad");
            dpad.Build();
            buttonSouth = Add<ButtonControl>("buttonSouth", "A", "PrimaryAction");
            buttonNorth = Add<ButtonControl>("buttonNorth", "Y");
            Add<ButtonControl>("buttonEast", "B", "Back");
            Add<ButtonControl>("buttonWest", "X");
            selectButton = Add<ButtonControl>("select", "Select");
            Add<ButtonControl>("start", "Start");
            leftStickButton = Add<ButtonControl>("leftStickPress", "Left Stick Press");
            rightStickButton = Add<ButtonControl>("rightStickPress", "Right Stick Press");
        }

        public static Gamepad? current { get; internal set; }

        public StickControl leftStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> Devices = new();
        private static readonly Dictionary<string, InputDevice> Templates = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<InputAction> EnabledActions = new();

        static InputSystem() => AddDevice<Keyboard>();

        public static IReadOnlyList<InputDevice> devices => Devices;

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T();
            Devices.Add(d);
            if (d is Keyboard k) Keyboard.current = k;
            if (d is Gamepad g) Gamepad.current = g;
            return d;
        }

        public static void SetDeviceUsage(InputDevice device, string usage)
        {
            device.Usages.Clear();
            device.Usages.Add(usage);
        }

        /// <summary>The first control of an attached device that the path names.</summary>
        public static InputControl? FindControl(string path) => Resolve(path, Devices);

        /// <summary>Samples the devices and evaluates the enabled actions for the new frame.</summary>
        internal static void Update()
        {
            foreach (var d in Devices) d.Sample();
            foreach (var a in EnabledActions.ToArray()) a.Evaluate();
        }

        /// <summary>The control a path names on a device of that layout, attached or not (for display names).</summary>
        internal static InputControl? Describe(string path)
        {
            var found = FindControl(path);
            if (found != null) return found;
            string layout = LayoutOf(path);
            if (!Templates.TryGetValue(layout, out var t))
            {
                t = layout.ToLowerInvariant() switch
                {
                    "keyboard" => new Keyboard(),
                    "gamepad" => new Gamepad(),
                    "xrcontroller" => new XRController(),
                    _ => null!,
                };
                if (t == null) return null;
                Templates[layout] = t;
            }
            return Resolve(path.Replace(path[..path.IndexOf('>')] + ">" + Braced(path), "<" + layout + ">"), new[] { t });
        }

        private static string LayoutOf(string path)
            => path.StartsWith('<') && path.IndexOf('>') > 0 ? path[1..path.IndexOf('>')] : "";

        private static string Braced(string path)
        {
            int close = path.IndexOf('>');
            if (close < 0 || close + 1 >= path.Length || path[close + 1] != '{') return "";
            return path[(close + 1)..(path.IndexOf('}', close) + 1)];
        }

        internal static InputControl? Resolve(string path, IEnumerable<InputDevice> devices)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith('<')) return null;
            string layout = LayoutOf(path), usage = Braced(path);
            var rest = path[(path.IndexOf('>') + 1 + usage.Length)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var d in devices)
            {
                if (!IsLayout(d.GetType(), layout)) continue;
                if (usage.Length > 0 && !d.Usages.Exists(u => string.Equals("{" + u + "}", usage, StringComparison.OrdinalIgnoreCase))) continue;
                InputControl? c = d;
                foreach (var seg in rest) c = c?.Child(seg);
                if (c != null) return c;
            }
            return null;
        }

        private static bool IsLayout(System.Type? t, string layout)
        {
            for (; t != null && t != typeof(InputDevice); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4 }

        public string path { get; set; }
        public string? overridePath { get; set; }
        public string? interactions { get; set; }
        public string? groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new();
        private readonly string? _interactions;
        private bool _pressed, _pressedThisFrame, _performedThisFrame, _holdDone;
        private double _holdStart;

        /// <summary>
        /// The processors and expectedControlType arguments are ignored, and the action type is
        /// only stored: every type is evaluated the same way, while Unity treats Button, Value and
        /// PassThrough actions differently.
        /// </summary>
        public InputAction(string? name = null, InputActionType type = default, string? binding = null,
            string? interactions = null, string? processors = null, string? expectedControlType = null)
        {
            this.name = name ?? "";
            this.type = type;
            _interactions = interactions;
            if (binding != null) _bindings.Add(new InputBinding { path = binding });
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputControl? activeControl { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new(_bindings.ToArray());

        internal void AddBinding(InputBinding b) => _bindings.Add(b);

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.EnabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputSystem.EnabledActions.Remove(this);
            _pressed = _pressedThisFrame = _performedThisFrame = false;
            activeControl = null;
        }

        public bool WasPressedThisFrame() => enabled && _pressedThisFrame;
        public bool WasPerformedThisFrame() => enabled && _performedThisFrame;
        public bool IsPressed() => enabled && _pressed;

        /// <summary>
        /// A control whose value type is not TValue gives default here, or its actuation when
        /// TValue is float, where Unity throws an InvalidOperationException.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled || activeControl == null) return default;
            if (activeControl is InputControl<TValue> typed) return typed.ReadValue();
            if (typeof(TValue) == typeof(float)) return (TValue)(object)activeControl.Actuation;
            return default;
        }

        /// <summary>
        /// Composite bindings are skipped, but their part bindings are read as ordinary ones, so
        /// each part drives the action by itself; in Unity the parts feed their composite instead.
        /// </summary>
        internal IEnumerable<InputControl> Controls()
        {
            foreach (var b in _bindings)
                if (!b.isComposite && InputSystem.FindControl(b.effectivePath) is { } c) yield return c;
        }

        /// <summary>Once a frame: the strongest bound control drives the action.</summary>
        internal void Evaluate()
        {
            bool wasPressed = _pressed;
            InputControl? best = null;
            bool wentDown = false;
            foreach (var c in Controls())
            {
                if (c.WentDown && !wentDown) { wentDown = true; best = c; }
                if (!wentDown && (best == null || c.Actuation > best.Actuation)) best = c;
            }
            _pressed = best != null && (wentDown || best.Actuation >= 0.5f);
            _pressedThisFrame = wentDown || (_pressed && !wasPressed);
            activeControl = best != null && (best.Actuation > 0f || wentDown) ? best : null;

            // Only the action's own interactions string is read, never one set on a binding, and
            // only a hold at its start is understood; Unity also applies binding interactions and
            // others such as press or tap.
            float hold = HoldSeconds();
            if (hold < 0) { _performedThisFrame = _pressedThisFrame; return; }
            _performedThisFrame = false;
            if (!_pressed) { _holdDone = false; _holdStart = -1; return; }
            if (_pressedThisFrame || _holdStart < 0) _holdStart = Time.realtimeSinceStartupAsDouble;
            if (!_holdDone && Time.realtimeSinceStartupAsDouble - _holdStart >= hold)
            {
                _holdDone = true;
                _performedThisFrame = true;
            }
        }

        /// <summary>The duration of a "hold(duration=x)" interaction, or -1 without one.</summary>
        private float HoldSeconds()
        {
            if (_interactions == null || !_interactions.StartsWith("hold", StringComparison.OrdinalIgnoreCase)) return -1;
            int eq = _interactions.IndexOf("duration=", StringComparison.OrdinalIgnoreCase);
            if (eq < 0) return 0.4f;
            var num = _interactions[(eq + 9)..].TrimEnd(')');
            return float.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0.4f;
        }
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// The processors argument is dropped here as well.
        /// </summary>
        public static void AddBinding(this InputAction action, string path, string? interactions = null,
            string? processors = null, string? groups = null)
            => action.AddBinding(new InputBinding { path = path, interactions = interactions, groups = groups });
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>The display name of the control the binding names, e.g. "M", "Space", "D-Pad Up".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex,
            InputBinding.DisplayStringOptions options = default)
        {
            // The options are ignored, so flags such as DontOmitDevice, which Unity honors by
            // adding the device name, change nothing.
            var b = action.bindings[bindingIndex];
            var c = InputSystem.Describe(b.effectivePath);
            if (c == null) return "";
            var parent = c.device.Children.Find(p => p.Children.Contains(c));
            return parent != null ? parent.displayName + " " + c.displayName : c.displayName;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> _actions = new();

        public void Add(InputAction action) => _actions.Add(action);

        /// <summary>
        /// Only a case-insensitive action name matches here, whereas Unity also accepts a
        /// "map/action" path or the action's ID.
        /// </summary>
        public InputAction? FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = _actions.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("no action " + actionNameOrId);
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = null!;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private float _live, _value;
        private bool _downPending, _down;

        /// <summary>
        /// A press and release that both land between two frames read as pressed for the next frame
        /// here, because _down holds the press; Unity's isPressed reads the current value only.
        /// </summary>
        public bool isPressed => _value >= 0.5f || _down;
        public bool wasPressedThisFrame => _down;

        public override float ReadValue() => _value;
        internal override float Actuation => _down ? Math.Max(1f, _value) : _value;
        internal override bool WentDown => _down;

        public void Press() => Set(1f);
        public void Release() => Set(0f);

        public void Set(float value)
        {
            if (_live < 0.5f && value >= 0.5f) _downPending = true;
            _live = value;
            Touch();
        }

        internal override void Sample()
        {
            _value = _live;
            _down = _downPending;
            _downPending = false;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 _live, _value;

        public override Vector2 ReadValue() => _value;
        internal override float Actuation => Math.Min(1f, _value.magnitude);

        public virtual void Set(Vector2 value)
        {
            _live = value;
            Touch();
        }

        internal override void Sample()
        {
            base.Sample();
            _value = _live;
        }
    }

    public class StickControl : Vector2Control
    {
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up => (ButtonControl)Child("up")!;
        public ButtonControl down => (ButtonControl)Child("down")!;
        public ButtonControl left => (ButtonControl)Child("left")!;
        public ButtonControl right => (ButtonControl)Child("right")!;

        internal void Build()
        {
            if (Children.Count > 0) return;
            Add<ButtonControl>("up", "Up");
            Add<ButtonControl>("down", "Down");
            Add<ButtonControl>("left", "Left");
            Add<ButtonControl>("right", "Right");
        }

        internal override float Actuation => Math.Min(1f, ReadValue().magnitude);

        /// <summary>
        /// Diagonals read as (±1, ±1) here, whereas Unity's DpadControl normalizes the vector by
        /// default, so a diagonal has length 1.
        /// </summary>
        public override Vector2 ReadValue()
            => new((right.isPressed ? 1 : 0) - (left.isPressed ? 1 : 0), (up.isPressed ? 1 : 0) - (down.isPressed ? 1 : 0));
    }
}

namespace UnityEngine.InputSystem.XR
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>A tracked hand controller; its usage (LeftHand or RightHand) tells the hands apart.</summary>
    public class XRController : InputDevice
    {
        public XRController()
        {
            name = "XRController";
            primary2DAxis = Add<Vector2Control>("primary2DAxis", "Primary 2D Axis", "Primary2DAxis");
            primaryButton = Add<ButtonControl>("primaryButton", "Primary Button", "PrimaryButton");
            primary2DAxisClick = Add<ButtonControl>("primary2DAxisClick", "Thumbstick Press", "Primary2DAxisClick");
        }

        public static XRController? leftHand => Find("LeftHand");
        public static XRController? rightHand => Find("RightHand");

        public Vector2Control primary2DAxis { get; }
        public ButtonControl primaryButton { get; }
        public ButtonControl primary2DAxisClick { get; }

        private static XRController? Find(string usage)
        {
            foreach (var d in InputSystem.devices)
                if (d is XRController x && x.Usages.Contains(usage)) return x;
            return null;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        private readonly TValue[] _array;
        public ReadOnlyArray(TValue[] array) { _array = array ?? Array.Empty<TValue>(); }
        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
