using AfterlifeArcade.Core;
using AfterlifeArcade.Core.Qte;
using BepInEx.Bootstrap;
using Lc.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AfterlifeArcade.Input;

/// <summary>
/// Per-frame record of the device in use (gamepad or not, and whether that changed) and the
/// local time in milliseconds of the frame's first timed press.
/// </summary>
internal struct PressTracker
{
    /// <summary>
    /// Null when this frame had no timed press, or when the device's update time was 0, NaN or
    /// infinite.
    /// </summary>
    internal long? PressLocalMs;
    internal bool UsingGamepad;
    internal bool DeviceChanged;

    /// <summary>
    /// Call this before any Note each frame. Otherwise the previous frame's press time and device
    /// change carry over.
    /// </summary>
    internal void BeginFrame()
    {
        PressLocalMs = null;
        DeviceChanged = false;
    }

    internal void Note(InputDevice? device, bool timed)
    {
        // A null device changes neither the gamepad flag nor the press time.
        if (device is null) return;
        var gamepad = device is Gamepad;
        if (gamepad != UsingGamepad)
        {
            UsingGamepad = gamepad;
            DeviceChanged = true;
        }
        // Only the first timed press in a frame sets the time. Later presses in the same frame
        // keep it.
        if (timed && !PressLocalMs.HasValue)
        {
            var t = device.lastUpdateTime;
            if (t > 0d && !double.IsNaN(t) && !double.IsInfinity(t))
                PressLocalMs = (long)(t * 1000d);
        }
    }
}

internal static class ArcadeInputFactory
{
    internal const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";

    internal static IArcadeInput Create(ArcadeConfig cfg)
    {
        // The InputUtils bridge is used only when that plugin is loaded and the bridge returns an
        // input. Otherwise the built-in controls are used.
        if (Chainloader.PluginInfos.ContainsKey(InputUtilsGuid)
            && ReflectionGuard.Run<IArcadeInput?>("Arcade.Input.InputUtils", InputUtilsBridge.Create, null) is { } input)
        {
            Log.Info("Controls registered with InputUtils (default: M toggles, WASD/D-pad move, Space/A select)");
            return input;
        }
        Log.Info("InputUtils not available: using built-in controls (M toggles, WASD/arrows/D-pad move, Space/Enter/A select)");
        return new FallbackInput(cfg);
    }

    /// <summary>
    /// Maps a frame's edge to the QTE keys. The action button wins when it fires in the same
    /// frame as a direction.
    /// </summary>
    internal static QteKey QteKeyOf(IArcadeInput input)
    {
        if (input.ActionPressed) return QteKey.Action;
        return input.Pressed switch
        {
            Dir.Up => QteKey.Up,
            Dir.Down => QteKey.Down,
            Dir.Left => QteKey.Left,
            Dir.Right => QteKey.Right,
            _ => QteKey.None,
        };
    }
}

/// <summary>
/// Extra directions read from the raw devices: keyboard arrow keys and the gamepad left stick.
/// </summary>
internal sealed class ExtraDirections
{
    private Dir _stickHeld;

    /// <summary>Direction held this frame (no edge detection), for held-key movement.</summary>
    internal Dir Held { get; private set; }

    /// <summary>Direction pressed this frame (edge), for menu navigation.</summary>
    internal Dir Pressed { get; private set; }

    /// <summary>Device behind the pressed edge; null when none.</summary>
    internal InputDevice? PressedDevice { get; private set; }

    internal void Poll()
    {
        Held = Dir.None;
        Pressed = Dir.None;
        PressedDevice = null;

        var keyboard = Keyboard.current;
        if (keyboard != null)
        {
            // Keys are read in the order up, down, left, right. When several are held or pressed,
            // the first in that order wins.
            Read(keyboard.upArrowKey, Dir.Up);
            Read(keyboard.downArrowKey, Dir.Down);
            Read(keyboard.leftArrowKey, Dir.Left);
            Read(keyboard.rightArrowKey, Dir.Right);
            // PressedDevice is the keyboard only when an arrow key produced this frame's edge.
            if (Pressed != Dir.None) PressedDevice = keyboard;
        }

        var pad = Gamepad.current;
        // Left stick: its dominant axis gives the held direction, and a change of that
        // direction gives an edge.
        var stick = Dir.None;
        if (pad != null)
        {
            var s = pad.leftStick.ReadValue(); // dead zone: magnitude 0.5
            // 0.25 is 0.5 squared. When |x| equals |y| the vertical axis wins, so (0.5, 0.5) reads
            // as Up.
            if (s.sqrMagnitude > 0.25f)
                stick = Mathf.Abs(s.x) > Mathf.Abs(s.y)
                    ? (s.x > 0 ? Dir.Right : Dir.Left)
                    : (s.y > 0 ? Dir.Up : Dir.Down);
        }

        if (stick != Dir.None)
        {
            // Keyboard arrows take priority over the stick for both Held and Pressed.
            if (Held == Dir.None) Held = stick;
            // An edge fires whenever the dominant direction changes. Going from Right straight to
            // Up gives an Up edge without the stick returning to center.
            if (stick != _stickHeld && Pressed == Dir.None)
            {
                Pressed = stick;
                PressedDevice = pad;
            }
        }
        // The stick reads as None when no gamepad is present. A pad that reconnects with its stick
        // already pushed therefore produces an edge.
        _stickHeld = stick;
    }

    private void Read(UnityEngine.InputSystem.Controls.ButtonControl key, Dir d)
    {
        if (key.isPressed && Held == Dir.None) Held = d;
        if (key.wasPressedThisFrame && Pressed == Dir.None) Pressed = d;
    }
}
