using System.Collections.Generic;
using AfterlifeArcade.Core;
using AfterlifeArcade.Session;
using Lc.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AfterlifeArcade.Input;

/// <summary>
/// The arcade's controls for a headset player: the LEFT thumbstick steers, holding the left stick
/// click for half a second opens or closes the arcade, and the RIGHT primary button confirms.
/// <see cref="Wrap"/> layers these bindings on top of the given input, which stays live too.
/// </summary>
internal sealed class VrInput : IArcadeInput {
    private const string LeftStick = "<XRController>{LeftHand}/{Primary2DAxis}";
    private const string RightPrimary = "<XRController>{RightHand}/primaryButton";
    private const string LeftStickClick = "<XRController>{LeftHand}/{Primary2DAxisClick}";

    private readonly IArcadeInput _inner;
    private InputAction _move, _select, _toggle;
    private Dir _stickHeld;
    private bool _vrLast, _failed;
    private long? _pressMs;

    private VrInput(IArcadeInput inner) { _inner = inner; }

    /// <summary>Wraps the given input with the VR controls, unless it already is wrapped.</summary>
    internal static IArcadeInput Wrap(IArcadeInput inner) {
        // Wrapping twice returns the same object, so no second set of VR actions is built over the
        // first.
        return (inner as VrInput) ?? new VrInput(inner);
    }

    public bool TogglePressed { get; private set; }
    public Dir Held { get; private set; }
    public Dir Pressed { get; private set; }
    public bool ActionPressed { get; private set; }

    public long? PressLocalMs { get {
        // _vrLast marks whether the headset gave the last press. That decides whose timestamp and
        // labels are reported.
        if (!_vrLast) return _inner?.PressLocalMs;
        return _pressMs;
    } }

    public bool UsingGamepad { get { return !_vrLast && _inner != null && _inner.UsingGamepad; } }

    // The held stick click is the toggle once the VR actions are built; until then, or after
    // they failed, the inner input's pad toggle is the only one.
    public bool PadToggleBound { get { return _toggle != null || (_inner != null && _inner.PadToggleBound); } }

    public string ToggleLabel { get {
        if (!_vrLast) return _inner?.ToggleLabel ?? "M";
        return "hold L-stick";
    } }

    public string MoveLabel { get {
        if (!_vrLast) return _inner?.MoveLabel ?? "WASD";
        return "L-stick";
    } }

    public string ActionLabel { get {
        if (!_vrLast) return _inner?.ActionLabel ?? "Space";
        return "A";
    } }

    public void Poll()
    {
        _inner?.Poll();
        TogglePressed = _inner != null && _inner.TogglePressed;
        Held = _inner?.Held ?? Dir.None; Pressed = _inner?.Pressed ?? Dir.None;
        ActionPressed = _inner != null && _inner.ActionPressed;
        // A press from the inner input hands the labels back to it.
        if (TogglePressed || ActionPressed || Pressed != Dir.None) _vrLast = false;
        // Until the game's settings exist, Build returns false without setting _failed and is
        // retried next poll. After a real failure only the inner input is reported.
        if (_move == null && (_failed || !Build())) return;

        // Cleared each poll so Stamp's first-wins rule applies per frame.
        _pressMs = null;
        // With the hold interaction this fires once, after the click has been held for 0.5 s.
        if (_toggle.WasPerformedThisFrame()) { TogglePressed = true; _vrLast = true; }
        if (_select.WasPressedThisFrame()) { ActionPressed = true; _vrLast = true; Stamp(_select); }

        Vector2 v = _move.ReadValue<Vector2>();
        Dir d = Dir.None;
        // 0.25 squared means a deflection past 0.5. The larger axis wins and a tie goes vertical,
        // e.g. (0.4, 0.4) gives 0.32 and Up.
        if (v.sqrMagnitude > 0.25f)
            d = Mathf.Abs(v.x) > Mathf.Abs(v.y) ? (v.x > 0 ? Dir.Right : Dir.Left) : (v.y > 0 ? Dir.Up : Dir.Down);
        if (d != Dir.None) {
            _vrLast = true;
            if (Held == Dir.None) Held = d;
            // An edge fires only when the stick's direction changes, so holding it does not
            // repeat. A direct swing from Up to Right counts as a new press.
            if (d != _stickHeld && Pressed == Dir.None) { Pressed = d; Stamp(_move); }
        }
        // Stored even when centred, so letting go re-arms the next press.
        _stickHeld = d;
    }

    // The press time is the device's last update time, in milliseconds; the first press of a
    // frame wins.
    private void Stamp(InputAction a)
    {
        var device = a.activeControl?.device;
        if (device == null || _pressMs != null) return;
        double t = device.lastUpdateTime;
        // lastUpdateTime is in seconds. For example, 12.3456 s becomes 12345 ms. Zero, negative,
        // NaN and infinite times leave no stamp.
        if (t > 0 && !double.IsNaN(t) && !double.IsInfinity(t)) _pressMs = (long)(t * 1000.0);
    }

    private bool Build()
    {
        if (IngamePlayerSettings.Instance == null || IngamePlayerSettings.Instance.playerInput == null) return false;
        // The game's own XR paths for each control, or the fixed fallback path when it has none.
        if (ReflectionGuard.Run("Arcade.Vr.Input", delegate {
            _move = new InputAction("AfterlifeArcadeVrMove", type: InputActionType.Value, expectedControlType: "Vector2");
            Bind(_move, VrSupport.XrPaths("Move"), LeftStick);
            _select = new InputAction("AfterlifeArcadeVrSelect", type: InputActionType.Button);
            Bind(_select, VrSupport.XrPaths("Jump"), RightPrimary);
            _toggle = new InputAction("AfterlifeArcadeVrToggle", type: InputActionType.Button,
                binding: LeftStickClick, interactions: "hold(duration=0.5)");
            _move.Enable(); _select.Enable(); _toggle.Enable();
            Log.Info("AfterlifeArcade: VR controls on (left stick: choose, A: select, hold the left stick: open/close the arcade)");
            return true;
        }, false)) return true;
        // _move becomes null and _failed true, so Poll never retries.
        _failed = true; _move = _select = _toggle = null;
        return false;
    }

    // One binding per path; the fallback when there are none.
    private static void Bind(InputAction a, List<string> paths, string fallback)
    {
        // The fallback is added to the list it was given.
        if (paths.Count == 0) paths.Add(fallback);
        foreach (string p in paths) a.AddBinding(p);
    }
}
