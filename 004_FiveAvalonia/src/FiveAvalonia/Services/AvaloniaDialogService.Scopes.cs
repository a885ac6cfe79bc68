namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    /// <summary>
    /// The field form a row editor belongs to: the value reader of each field by its label, and
    /// the form's validation, run again whenever an editor changes a value.
    /// </summary>
    private sealed class FieldFormScope
    {
        public Dictionary<string, Func<string>> readers = new(StringComparer.Ordinal);
        public Action? validate;

        public void Revalidate() => validate?.Invoke();
    }

    /// <summary>The form that holds the Extended Segmentation reach fields.</summary>
    private sealed class ExtendedReachScope
    {
        public FieldFormScope form = null!;
    }
}
