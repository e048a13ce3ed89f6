using AfterlifeArcade.Core;

namespace AfterlifeArcade.Input;

/// <summary>
/// One source of the arcade's controls, polled once per frame: the edges (toggle, action, a
/// pressed direction), the held direction, the time of the frame's press and the labels for the
/// device in use.
/// </summary>
internal interface IArcadeInput
{
    bool TogglePressed { get; }
    bool ActionPressed { get; }
    Dir Held { get; }
    Dir Pressed { get; }
    long? PressLocalMs { get; }
    bool UsingGamepad { get; }
    bool PadToggleBound { get; }
    string ToggleLabel { get; }
    string MoveLabel { get; }
    string ActionLabel { get; }
    void Poll();
}
