using AfterlifeArcade.Core;
using UnityInput = UnityEngine.InputSystem;

namespace AfterlifeArcade.Input;

/// <summary>
/// Default-profile input over the Input System built into the game (Keyboard / Gamepad), no
/// dependency. Held flags are continuous; the edge flags (Pressed/ActionPressed) fire once per
/// frame, so an app advances a step at most once per Poll even if the key is held or taps in.
/// </summary>
internal sealed class FallbackInput : IArcadeInput {
    private readonly ArcadeConfig _cfg;
    private PressTracker           _press;
    private readonly ExtraDirections _extra = new();

    internal FallbackInput(ArcadeConfig cfg) { _cfg = cfg; }

    public bool TogglePressed { get; private set; }
    public Dir Held           { get; private set; }
    public Dir Pressed        { get; private set; }
    public bool ActionPressed { get; private set; }
    public long? PressLocalMs { get { return _press.PressLocalMs; } }
    public bool UsingGamepad  { get { return _press.UsingGamepad; } }

    public bool PadToggleBound { get { return _cfg.PadToggle.Value != FallbackPadToggle.None; } }

    // The M hint names the pad toggle when a pad is in use and one is bound — otherwise the key.
    public string ToggleLabel {
        get { return UsingGamepad && PadToggleBound ? PadToggleName(_cfg.PadToggle.Value) : "M"; }
    }

    public string MoveLabel   { get { return UsingGamepad ? "D-Pad" : "WASD"; } }
    public string ActionLabel { get { return UsingGamepad ? "A" : "Space"; } }

    public void Poll()
    {
        // Per-frame press state is reset before any input of this frame is noted.
        _press.BeginFrame();
        TogglePressed = ActionPressed = false;

        // Held and Pressed restart empty each poll, and the first source to set one keeps it:
        // keyboard before gamepad before extra hats.
        Held = Dir.None; Pressed = Dir.None;
        var keyboard = UnityInput.Keyboard.current;
        if (keyboard != null) {
            if (keyboard.mKey.wasPressedThisFrame) { TogglePressed = true; _press.Note(keyboard, timed: false); }
            // Enter confirms as well as Space, though ActionLabel names only Space.
            if (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame) {
                ActionPressed = true; _press.Note(keyboard, timed: true); }
            Read(keyboard, keyboard.wKey, Dir.Up);    Read(keyboard, keyboard.sKey, Dir.Down);
            Read(keyboard, keyboard.aKey, Dir.Left);  Read(keyboard, keyboard.dKey, Dir.Right);
        }
        var pad = UnityInput.Gamepad.current;
        if (pad != null) {
            if (pad.buttonSouth.wasPressedThisFrame) { ActionPressed = true; _press.Note(pad, timed: true); }
            Read(pad, pad.dpad.up, Dir.Up);    Read(pad, pad.dpad.down, Dir.Down);
            Read(pad, pad.dpad.left, Dir.Left); Read(pad, pad.dpad.right, Dir.Right);
            // The None setting maps to a null button, so no pad toggle is read at all.
            var pt = PadToggleButton(pad, _cfg.PadToggle.Value);
            if (pt != null && pt.wasPressedThisFrame) { TogglePressed = true; _press.Note(pad, timed: false); }
        }

        // Extra hats (a HOTAS throttle's, a joystick's) steer as well.
        _extra.Poll();
        // Hats only fill a direction that keyboard and gamepad left empty this frame.
        if (Held == Dir.None) Held = _extra.Held;
        if (Pressed == Dir.None && _extra.Pressed != Dir.None) {
            Pressed = _extra.Pressed;
            // The press is noted only when the hat's edge is the one that counts.
            _press.Note(_extra.PressedDevice, timed: true);
        }
    }

    // The pad-toggle setting's button and its label.
    private static UnityInput.Controls.ButtonControl PadToggleButton(UnityInput.Gamepad pad, FallbackPadToggle t)
    {
        switch (t) {
            case FallbackPadToggle.Select:           return pad.selectButton;
            case FallbackPadToggle.LeftStickPress:   return pad.leftStickButton;
            case FallbackPadToggle.RightStickPress:  return pad.rightStickButton;
            case FallbackPadToggle.ButtonNorth:      return pad.buttonNorth;
            default:                                 return null;
        }
    }

    private static string PadToggleName(FallbackPadToggle t)
    {
        switch (t) {
            case FallbackPadToggle.Select:           return "Select";
            case FallbackPadToggle.LeftStickPress:   return "L3";
            case FallbackPadToggle.RightStickPress:  return "R3";
            case FallbackPadToggle.ButtonNorth:      return "Y";
            // Reached for None or any unlisted setting, so the label falls back to the keyboard
            // key.
            default:                                 return "M";
        }
    }

    private void Read(UnityInput.InputDevice device, UnityInput.Controls.ButtonControl b, Dir d)
    {
        // Since the first hit wins, call order sets priority: with W and S both held, Up wins.
        if (b.isPressed && Held == Dir.None) Held = d;
        if (b.wasPressedThisFrame && Pressed == Dir.None) { Pressed = d; _press.Note(device, timed: true); }
    }
}
