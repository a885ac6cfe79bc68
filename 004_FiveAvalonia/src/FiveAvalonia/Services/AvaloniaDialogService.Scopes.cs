namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    /// <summary>The form that holds the Extended Segmentation reach fields.</summary>
    private sealed class ExtendedReachScope
    {
        public DialogSession form = null!;
    }
}
