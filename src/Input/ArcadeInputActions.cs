using LethalCompanyInputUtils.Api;
using UnityInput = UnityEngine.InputSystem;

namespace AfterlifeArcade.Input;

/// <summary>
/// Every control the arcade reads, shown in the game's own Settings &gt; Keybinds menu. The
/// defaults: M toggles, WASD or the d-pad moves, Space or the south button confirms; the toggle
/// has no gamepad default.
/// </summary>
internal sealed class ArcadeInputActions : LcInputActions {
    /// <summary>
    /// The empty GamepadPath leaves the toggle with no pad binding. PadToggleBound stays false
    /// until the player binds one in the Keybinds menu.
    /// </summary>
    [InputAction("<Keyboard>/m", Name = "Toggle Afterlife Arcade", GamepadPath = "")]
    public UnityInput.InputAction Toggle { get; set; }

    /// <summary>
    /// The d-pad defaults are what make InputUtilsInput label the move controls "D-Pad". Rebinding
    /// any of them switches it to the per-direction label.
    /// </summary>
    [InputAction("<Keyboard>/w", Name = "Arcade: up", GamepadPath = "<Gamepad>/dpad/up")]
    public UnityInput.InputAction Up { get; set; }

    [InputAction("<Keyboard>/s", Name = "Arcade: down", GamepadPath = "<Gamepad>/dpad/down")]
    public UnityInput.InputAction Down { get; set; }

    [InputAction("<Keyboard>/a", Name = "Arcade: left", GamepadPath = "<Gamepad>/dpad/left")]
    public UnityInput.InputAction Left { get; set; }

    [InputAction("<Keyboard>/d", Name = "Arcade: right", GamepadPath = "<Gamepad>/dpad/right")]
    public UnityInput.InputAction Right { get; set; }

    [InputAction("<Keyboard>/space", Name = "Arcade: action / select", GamepadPath = "<Gamepad>/buttonSouth")]
    public UnityInput.InputAction Action { get; set; }
}
