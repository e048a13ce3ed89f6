using System;
using AfterlifeArcade.Core;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityInput = UnityEngine.InputSystem;

namespace AfterlifeArcade.Input;

/// <summary>
/// Behind LethalCompanyInputUtils the controls land in the game's own Settings &gt; Keybinds menu,
/// where both the keyboard half and the controller half rebind. Labels read the bindings of our
/// own actions; the held/edge flags are tracked here.
/// </summary>
internal sealed class InputUtilsInput : IArcadeInput {
    private readonly ArcadeInputActions _actions;
    private PressTracker _press;
    private string _toggleLabel;
    private bool _padToggleBound;
    private readonly ExtraDirections _extra = new();

    internal InputUtilsInput(ArcadeInputActions actions) { _actions = actions; }

    public bool TogglePressed { get; private set; }
    public Dir Held           { get; private set; }
    public Dir Pressed        { get; private set; }
    public bool ActionPressed { get; private set; }
    public long? PressLocalMs { get { return _press.PressLocalMs; } }
    public bool UsingGamepad  { get { return _press.UsingGamepad; } }
    /// <summary>
    /// The label getters refresh lazily, at most every two seconds, so a rebind shows up on the
    /// next read after that.
    /// </summary>
    public bool PadToggleBound { get { RefreshLabels(); return _padToggleBound; } }
    public string ToggleLabel { get { RefreshLabels(); return _toggleLabel; } }
    public string MoveLabel   { get { RefreshLabels(); return _moveLabel; } }
    public string ActionLabel { get { RefreshLabels(); return _actionLabel; } }

    public void Poll()
    {
        _press.BeginFrame();
        // The toggle is noted with timed false and the action with timed true, passed to the
        // tracker's timed flag.
        TogglePressed = WasPressed(_actions.Toggle, timed: false);
        ActionPressed = WasPressed(_actions.Action, timed: true);
        Held = Dir.None; Pressed = Dir.None;
        Read(_actions.Up, Dir.Up);     Read(_actions.Down, Dir.Down);
        Read(_actions.Left, Dir.Left); Read(_actions.Right, Dir.Right);

        // Extra hats (a HOTAS throttle's, a joystick's) steer as well.
        _extra.Poll();
        if (Held == Dir.None) Held = _extra.Held;
        if (Pressed == Dir.None && _extra.Pressed != Dir.None) { Pressed = _extra.Pressed; _press.Note(_extra.PressedDevice, timed: true); }
        // -100 puts the last refresh far more than two seconds back, so the next label read
        // rebuilds at once.
        if (_press.DeviceChanged) _labelsAt = -100f;    // a new device refreshes the labels
    }

    private bool WasPressed(UnityInput.InputAction a, bool timed)
    {
        if (a == null || !a.WasPressedThisFrame()) return false;
        _press.Note(a.activeControl?.device, timed);
        return true;
    }

    private void Read(UnityInput.InputAction a, Dir d)
    {
        if (a == null) return;
        if (a.IsPressed() && Held == Dir.None) Held = d;
        if (a.WasPressedThisFrame() && Pressed == Dir.None) { Pressed = d; _press.Note(a.activeControl?.device, timed: true); }
    }

    // Labels come from our actions' own bindings for the device class in use, refreshed at most
    // every two seconds. Four single-key directions join up; anything longer is slash-separated.
    private float _labelsAt = -100f;
    private string _moveLabel = "WASD";
    private string _actionLabel = "Space";

    private void RefreshLabels()
    {
        // A null toggle label means no refresh has run yet.
        if (_toggleLabel != null && Time.realtimeSinceStartup - _labelsAt <= 2f) return;
        _labelsAt = Time.realtimeSinceStartup;
        bool pad = UsingGamepad;
        // Whether a pad toggle is bound is worked out from the pad bindings even while a keyboard
        // is in use.
        var padToggle = Display(_actions.Toggle, pad: true);
        _padToggleBound = padToggle != null;
        _toggleLabel = pad ? padToggle : null;
        // On a pad the pad binding shows first; otherwise the key, then the pad binding, then "not
        // bound". With no binding at all on either side, the label reads "not bound".
        _toggleLabel = _toggleLabel ?? Display(_actions.Toggle, pad: false) ?? padToggle ?? "not bound";
        _actionLabel = Display(_actions.Action, pad) ?? (pad ? "A" : "Space");
        // "D-Pad" is shown only when all four directions still point at the d-pad paths. One
        // rebound direction switches to the per-direction label.
        if (pad && IsDpad(_actions.Up, "up") && IsDpad(_actions.Left, "left") && IsDpad(_actions.Down, "down") && IsDpad(_actions.Right, "right")) {
            _moveLabel = "D-Pad";
            return;
        }
        // Unbound directions show "-" on a pad and the default letter on a keyboard.
        string u = Display(_actions.Up, pad)    ?? (pad ? "-" : "W");
        string l = Display(_actions.Left, pad)  ?? (pad ? "-" : "A");
        string d = Display(_actions.Down, pad)  ?? (pad ? "-" : "S");
        string r = Display(_actions.Right, pad) ?? (pad ? "-" : "D");
        // The order up, left, down, right gives "WASD" for the defaults. A label such as "Up
        // Arrow" forces "Up Arrow/Left Arrow/Down Arrow/Right Arrow".
        _moveLabel = u.Length == 1 && l.Length == 1 && d.Length == 1 && r.Length == 1 ? u + l + d + r
                                                                                      : u + "/" + l + "/" + d + "/" + r;
    }

    private static bool IsDpad(UnityInput.InputAction a, string dir)
    {
        // effectivePath includes player overrides, and the comparison ignores case.
        return string.Equals(Path(a, pad: true), "<Gamepad>/dpad/" + dir, StringComparison.OrdinalIgnoreCase);
    }

    private static string Path(UnityInput.InputAction a, bool pad)
    {
        int i = BindingIndex(a, pad);
        return i >= 0 ? a.bindings[i].effectivePath : null;
    }

    private static string Display(UnityInput.InputAction a, bool pad)
    {
        // A failing display lookup returns null, so the caller's fallback text is shown.
        try {
            int i = BindingIndex(a, pad);
            if (i < 0) return null;
            string s = a.GetBindingDisplayString(i, UnityInput.InputBinding.DisplayStringOptions.DontIncludeInteractions);
            return string.IsNullOrEmpty(s) ? null : s;
        } catch (Exception) { return null; }
    }

    /// <summary>
    /// Paths InputUtils puts on a binding the player cleared. They must not count as bound.
    /// </summary>
    private const string KbmNotBound = "<InputUtils-Kbm-Not-Bound>";
    private const string PadNotBound = "<InputUtils-Gamepad-Not-Bound>";

    // The first plain binding for this device class; composites and InputUtils' not-bound
    // placeholders are skipped.
    private static int BindingIndex(UnityInput.InputAction a, bool pad)
    {
        if (a == null) return -1;
        try {
            var bindings = a.bindings;
            for (int i = 0; i < bindings.Count; i++) {
                var b = bindings[i];
                if (b.isComposite || b.isPartOfComposite) continue;
                string path = b.effectivePath;
                if (string.IsNullOrEmpty(path) || path == KbmNotBound || path == PadNotBound) continue;
                // The index is into a.bindings, as GetBindingDisplayString expects.
                if (IsGamepadBinding(b, path) == pad) return i;
            }
        } catch (Exception) { }
        return -1;
    }

    // A binding counts as gamepad by its control-scheme group, else by a path that is neither
    // keyboard nor mouse.
    private static bool IsGamepadBinding(UnityInput.InputBinding b, string path)
    {
        string groups = b.groups;
        // The group match is a case-sensitive substring.
        if (!string.IsNullOrEmpty(groups)) return groups.IndexOf("Gamepad", StringComparison.Ordinal) >= 0;
        // Without groups, any path that is neither keyboard nor mouse, such as a joystick's,
        // counts as gamepad.
        return !path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("<Mouse>", StringComparison.OrdinalIgnoreCase);
    }
}
