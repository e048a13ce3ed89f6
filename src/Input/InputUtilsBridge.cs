namespace AfterlifeArcade.Input;

/// <summary>
/// Builds the input that reads the arcade's controls through LethalCompanyInputUtils.
/// </summary>
internal static class InputUtilsBridge {
    /// <summary>
    /// Each call builds a new action set and a new input around it.
    /// </summary>
    internal static IArcadeInput Create() { return new InputUtilsInput(new ArcadeInputActions()); }
}
