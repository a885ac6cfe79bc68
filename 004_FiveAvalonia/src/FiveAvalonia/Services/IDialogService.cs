/*
 * Declares asynchronous contracts for saving the database and for modal user interaction. The
 * interaction covers folder and file pickers, confirm and info messages, a callback-driven
 * multi-field editor, a schema editor and the AutoRaft options dialog. An enum for image export
 * scheduling sits beside them.
 */
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

public interface IDatabasePersistenceService
{
    /// <summary>
    /// The token is optional; the default token never signals cancellation.
    /// </summary>
    Task SaveAsync(INCELL_DB database, CancellationToken cancellationToken = default);
}

public interface IDialogService
{
    /// <summary>
    /// When initialPath is null, the starting location is left to the implementation.
    /// </summary>
    Task<string?> PickFolderAsync(string title, string? initialPath = null);
    /// <summary>
    /// filterName labels the extensions list, and both are optional.
    /// </summary>
    Task<string?> PickFileAsync(string title, string? filterName = null, string[]? extensions = null);
    /// <summary>
    /// Returns a read-only list instead of a nullable value, so callers check Count rather than
    /// null.
    /// </summary>
    Task<IReadOnlyList<string>> PickFilesAsync(string title, string? filterName = null, string[]? extensions = null);
    /// <summary>
    /// Unlike the pickers, this also takes a suggested file name and a starting directory for the
    /// file being saved.
    /// </summary>
    Task<string?> SaveFileAsync(string title, string? suggestedFileName = null, string? initialDirectory = null, string? filterName = null, string[]? extensions = null);

    /// <summary>
    /// The button captions default to OK and Cancel, and the bool result carries the user's choice.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", string cancelText = "Cancel");

    /// <summary>Shows a multi-field editor; returns edited key→value pairs, or null if cancelled.</summary>
    Task<IReadOnlyDictionary<string, string>?> ShowFieldEditorAsync(
        string title,
        IReadOnlyList<(string Field, string Value)> fields,
        Action<IReadOnlyDictionary<string, string>>? onPreview = null,
        Action<IReadOnlyDictionary<string, string>>? onSave = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoad = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? choices = null,
        Action<IReadOnlyDictionary<string, string>, Action<string, string>>? onChanged = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onValidate = null,
        Func<IReadOnlyDictionary<string, string>, string?>? onWarning = null,
        IReadOnlyCollection<string>? advancedFields = null,
        Func<IReadOnlyDictionary<string, string>, IReadOnlyCollection<string>>? computeHiddenFields = null,
        IReadOnlyDictionary<string, string>? fieldToolTips = null,
        bool keepOwnerInteractive = false,
        Action<IReadOnlyDictionary<string, string>>? onCellMaskPreview = null,
        Func<Task<IReadOnlyDictionary<string, string>?>>? onLoadModel = null,
        IReadOnlyCollection<string>? alwaysBottomFields = null,
        Action<IReadOnlyDictionary<string, string>, int>? onSpotMaskPreview = null,
        bool showRejected = false,
        Action<bool>? onShowRejectedChanged = null);

    /// <summary>
    /// Returns a plain Task, so no answer comes back to the caller.
    /// </summary>
    Task ShowInfoAsync(string title, string message);

    /// <summary>Shows the metadata schema editor. Returns the updated rows, or null if cancelled.</summary>
    Task<IReadOnlyList<SchemaRow>?> ShowSchemaAsync(string title, IReadOnlyList<SchemaRow> rows, IReadOnlyList<SchemaColorChoice>? colorChoices = null);

    /// <summary>
    /// Shows the AutoRaft annotation-options modal. Returns the new options
    /// when OK is clicked, or <see langword="null"/> on cancel.
    /// </summary>
    Task<AutoRaftAnnotationOptions?> ShowAutoRaftAnnotationOptionsAsync(AutoRaftAnnotationOptions options);
}

public enum ImageExportSchedulingMode
{
    Auto,
    Serial,
    Parallel
}
