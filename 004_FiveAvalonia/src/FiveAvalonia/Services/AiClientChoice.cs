/*
 * Selectable AI client, shown by its Name, that can open when it has a desktop target, an
 * executable, or id chatgpt.
 */
namespace FiveAvalonia.Services;

public sealed record AiClientChoice(
    string Id,
    string Name,
    string? Executable = null,
    string? ConfigPath = null,
    string? DesktopTarget = null)
{
    public override string ToString() => Name;
    public bool CanOpen => DesktopTarget is not null || Executable is not null || Id == "chatgpt";
}
