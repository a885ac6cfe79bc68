using Avalonia.Platform.Storage;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    /// <summary>The model file fields and the metadata fields filled from them.</summary>
    private static readonly string[] ModelGateFields =
        ["Segmentation Model", "Segmentation Model Metadata", "Neural Net Model", "Neural Net Metadata"];

    private static class FieldEditUtils
    {
        public const string LoadingSegmentationModelMetadataStatus = "Loading model metadata...";

        /// <summary>The model and model-metadata values the form was opened with.</summary>
        public static IReadOnlyDictionary<string, string> BuildModelGateState(IReadOnlyList<(string Field, string Value)> fields)
            => fields.Where(f => ModelGateFields.Contains(f.Field, StringComparer.OrdinalIgnoreCase))
                .GroupBy(f => f.Field, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Value ?? "", StringComparer.Ordinal);
    }

    /// <summary>A model load counts when it returned a value for at least one field of the form.</summary>
    private static bool IsSuccessfulSegmentationMetadataUpdate(
        IReadOnlyDictionary<string, Func<string>> readers, IReadOnlyDictionary<string, string> update)
        => update.Keys.Any(readers.ContainsKey);

    /// <summary>Writes the loaded model's values into the fields that have a writer.</summary>
    private static void ApplySegmentationUpdate(
        IReadOnlyDictionary<string, Func<string>> readers, IReadOnlyDictionary<string, Action<string>> writers,
        IReadOnlyDictionary<string, string> update)
    {
        foreach (var (key, value) in update)
        {
            if (readers.ContainsKey(key) && writers.TryGetValue(key, out var write))
                write(value ?? "");
        }
    }

    /// <summary>
    /// After a failed or cancelled load: the metadata fields get their earlier values back and
    /// the model fields the path they held before the load.
    /// </summary>
    private static void RestoreSegmentationModelSelection(
        IReadOnlyDictionary<string, Func<string>> readers, IReadOnlyDictionary<string, Action<string>> writers,
        string previousModelPath, IReadOnlyDictionary<string, string> previousModelGate)
    {
        foreach (var (key, value) in previousModelGate)
        {
            if (readers.ContainsKey(key) && writers.TryGetValue(key, out var write))
                write(key.EndsWith("Model", StringComparison.Ordinal) ? previousModelPath : value);
        }
    }

    /// <summary>Fields naming a program; the program's folder is picked for them.</summary>
    private static bool IsExecutableField(string label)
        => label.Contains("Executable", StringComparison.OrdinalIgnoreCase);

    /// <summary>Diagnostic text shown read-only over several lines.</summary>
    private static bool IsReadOnlyDiagnosticField(string label)
        => label.Contains("Diagnostic", StringComparison.OrdinalIgnoreCase);

    /// <summary>Free documentation text (notes, description, details) edited over several lines.</summary>
    private static bool IsMultiLineDocumentationTextField(string label) => IsNotesField(label);

    private sealed partial class DialogSession
    {
        /// <summary>Folder picker over the dialog; the chosen paths, none when cancelled.</summary>
        internal async Task<string[]> PickFoldersAsync()
        {
            var folders = await dialog.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
            return folders.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToArray();
        }

        /// <summary>File picker over the dialog; the chosen paths, none when cancelled.</summary>
        internal async Task<string[]> PickFilesAsync()
        {
            var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
            return files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToArray();
        }
    }
}
