namespace FiveAvalonia.ViewModels;

/// <summary>
/// Modifier keys held during a step on a display-level slider.
/// </summary>
public enum DisplayLevelStepModifier
{
    /// <summary>
    /// Normal is the default step, used when no modifier key is held.
    /// </summary>
    Normal,

    Fine,

    Coarse,
}
