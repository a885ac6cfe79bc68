namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    /// <summary>The window the dialogs are shown over (the owner lookup's choice).</summary>
    private Avalonia.Controls.Window GetMainWindow() => _ownerLookup()!;

    /// <summary>The owner window's top level (for the storage pickers), or null when no window is open.</summary>
    private Avalonia.Controls.TopLevel? GetTopLevel()
        => _ownerLookup() is { } owner ? Avalonia.Controls.TopLevel.GetTopLevel(owner) : null;

    /// <summary>Schema hex ("40c040" or "#40C040") in the "#RRGGBB" form Color.Parse reads.</summary>
    private static string NormalizeHexWithHash(string hex) => "#" + NormalizeHexForDisplay(hex);
}
