/*
 * Runs a dialog-driven question loop that builds image-folder metadata for a folder of raw images.
 * EnsureMetadataAsync first checks that the folder qualifies and asks to proceed. It then previews
 * the folder with the answers gathered so far, picks the next question, shows a one-field editor,
 * checks the input with ValidateAnswer and stores it in the shared answers object through
 * ApplyAnswer. When a preview returns no questions, the user reviews a summary and the metadata is
 * created. Both NotApplicable and Cancelled carry CanContinue = true, so declining never stops
 * Library traversal.
 */
using System.Globalization;
using System.Text.Json;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// Creates recoverable image-folder metadata when Library traversal encounters
/// raw image files without an InCell DCE or image-folder sidecar.
/// </summary>
internal sealed class ImageFolderMetadataPromptService
{
    /// <summary>
    /// The single editor field key, used alike for the shown value, the choices list, the helper
    /// text and the lookups in ValidateAnswer and the result.
    /// </summary>
    private const string ValueField = "Answer";

    /// <summary>
    /// Every declined dialog or closed editor returns the shared Cancelled result. Only a completed
    /// review returns a new result with Created set.
    /// </summary>
    public async Task<ImageFolderMetadataPromptResult> EnsureMetadataAsync(
        string folderPath,
        IDialogService dialogs)
    {
        if (!ImageFolderMetadataWizard.IsRawImageFolderCandidate(folderPath))
            return ImageFolderMetadataPromptResult.NotApplicable;
        if (!await dialogs.ConfirmAsync(
                "Raw image folder",
                "This folder contains image files but no XDCE/JDCE or FIV_ImageFolder.json. FiveAvalonia needs image-folder metadata to identify wells, FOVs, channels, timepoints, and pixel calibration. Create it now?",
                "Create metadata",
                "Cancel"))
        {
            return ImageFolderMetadataPromptResult.Cancelled;
        }

        var answers = new ImageFolderMetadataCreationAnswers();
        // Each step asks at most one question. If previews still return questions after 40
        // answers, the loop exits to the exception below rather than prompting forever.
        for (var step = 0; step < 40; step++)
        {
            // The preview is rebuilt from the updated answers on every pass, so the question list
            // reflects everything answered so far.
            var preview = ImageFolderMetadataWizard.Preview(folderPath, answers);
            var question = NextQuestion(preview.Questions);
            // This is null only when the preview lists no questions, because NextQuestion falls
            // back to the first question when only validation entries remain.
            if (question is null)
            {
                // With two warnings this appends a blank line, "Warnings:", then "- first" and "-
                // second" on separate lines. With none it appends nothing.
                var warnings = preview.Warnings.Count == 0
                    ? string.Empty
                    : Environment.NewLine + Environment.NewLine + "Warnings:" + Environment.NewLine +
                      string.Join(Environment.NewLine, preview.Warnings.Select(value => "- " + value));
                if (!await dialogs.ConfirmAsync(
                        "Review image-folder metadata",
                        "Images: " + preview.ImageCount.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                        "Plate: " + preview.Draft.PlateId + Environment.NewLine +
                        "Output: " + preview.OutputPath + warnings + Environment.NewLine + Environment.NewLine +
                        "Create and validate this metadata?",
                        "Create JSON",
                        "Cancel"))
                {
                    return ImageFolderMetadataPromptResult.Cancelled;
                }
                // Create receives the same answers object as the last preview, so the output
                // matches the summary just confirmed.
                var created = ImageFolderMetadataWizard.Create(folderPath, answers);
                return new ImageFolderMetadataPromptResult(
                    true,
                    true,
                    "Created and validated metadata for " + created.ImageCount.ToString(CultureInfo.InvariantCulture) + " images.",
                    created.OutputPath);
            }

            var initial = InitialValue(question, preview);
            // When the question has no options, null is passed, so no choices dictionary reaches
            // the editor.
            var options = question.Options.Count == 0
                ? null
                : new Dictionary<string, IReadOnlyList<string>> { [ValueField] = question.Options };
            var result = await dialogs.ShowFieldEditorAsync(
                question.Prompt,
                new[] { (ValueField, initial) },
                validate: current => ValidateAnswer(question, current),
                choices: options,
                requiredFields: null,
                helperText: new Dictionary<string, string> { [ValueField] = question.Reason });
            if (result is null)
                return ImageFolderMetadataPromptResult.Cancelled;
            // A missing key or a null value becomes an empty string, which ApplyAnswer then trims.
            var value = result.TryGetValue(ValueField, out var answer) ? answer ?? string.Empty : string.Empty;
            // An answer is stored under its question key. A key that is not in ApplyAnswer's
            // switch throws and ends the wizard.
            ApplyAnswer(question.Key, value, answers);
        }
        throw new InvalidOperationException("The image-folder metadata wizard did not converge after 40 questions.");
    }

    /// <summary>
    /// Returns the first question whose key is not "assignmentValidation", keeping list order. If
    /// every entry has that key it returns the first one, and it returns null for an empty list.
    /// </summary>
    private static ImageFolderMetadataQuestion? NextQuestion(
        IReadOnlyList<ImageFolderMetadataQuestion> questions)
    {
        // The preview always contains a final confirmation/validation step. Ask it
        // only after every actionable prompt has been answered.
        for (var index = 0; index < questions.Count; index++)
        {
            if (!questions[index].Key.Equals(
                    "assignmentValidation", StringComparison.Ordinal))
            {
                return questions[index];
            }
        }
        return questions.Count == 0 ? null : questions[0];
    }

    private static string InitialValue(
        ImageFolderMetadataQuestion question,
        ImageFolderMetadataWizardPreview preview)
    {
        // The assignment questions ignore CurrentValue and SuggestedValue. They start from compact
        // JSON of the draft's effective assignments, with field 1 and well "A - 1" as the
        // defaults.
        if (question.Key == "fileAssignments" || question.Key == "assignmentValidation")
        {
            return JsonSerializer.Serialize(
                preview.Draft.GetEffectiveFileAssignments(
                    preview.Folder, defaultField: 1, defaultWell: "A - 1"),
                new JsonSerializerOptions { WriteIndented = false });
        }
        // A blank or whitespace-only current value falls back to the suggestion, and then to an
        // empty string.
        return string.IsNullOrWhiteSpace(question.CurrentValue)
            ? question.SuggestedValue ?? string.Empty
            : question.CurrentValue;
    }

    /// <summary>
    /// Returns null to accept the input, or an error message to show. It trims and parses the same
    /// way ApplyAnswer does, so a value accepted here also parses there.
    /// </summary>
    private static string? ValidateAnswer(
        ImageFolderMetadataQuestion question,
        IReadOnlyDictionary<string, string> values)
    {
        var raw = values.TryGetValue(ValueField, out var value) ? value?.Trim() ?? string.Empty : string.Empty;
        if (question.Required && string.IsNullOrWhiteSpace(raw))
            return "An answer is required before the metadata can be created.";
        if (question.Key == "pixelWidthUm" || question.Key == "pixelHeightUm")
        {
            // "0.65" passes. "0", "-1", "NaN" and "0,65" fail, the last because invariant culture
            // with NumberStyles.Float accepts no comma.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var pixel)
                || !double.IsFinite(pixel) || pixel <= 0)
            {
                return "Enter a positive number in micrometers per pixel.";
            }
        }
        if (question.Key == "fileAssignments" || question.Key == "assignmentValidation")
        {
            try
            {
                var overrides = JsonSerializer.Deserialize<ImageFolderFileOverride[]>(
                    raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The JSON literal null deserializes to null and "[]" to an empty array, so both
                // are rejected.
                if (overrides is null || overrides.Length == 0)
                    return "Provide a JSON array containing one assignment per image file.";
            }
            catch (JsonException ex)
            {
                return "File assignments must be a JSON array: " + ex.Message;
            }
        }
        return null;
    }

    private static void ApplyAnswer(
        string key,
        string value,
        ImageFolderMetadataCreationAnswers answers)
    {
        // A null value is handled the same as an empty one.
        var trimmed = value?.Trim() ?? string.Empty;
        switch (key)
        {
            case "fileRole":
                answers.FileRole = trimmed;
                break;
            case "defaultWellLabel":
                answers.DefaultWellLabel = trimmed;
                break;
            case "pixelWidthUm":
                answers.PixelWidthUm = double.Parse(trimmed, CultureInfo.InvariantCulture);
                break;
            case "pixelHeightUm":
                answers.PixelHeightUm = double.Parse(trimmed, CultureInfo.InvariantCulture);
                break;
            case "wavelengthLabels":
                // For example, "a, b,,c" becomes ["a", "b", "c"], with entries trimmed and empty
                // entries dropped.
                answers.WavelengthLabels = trimmed.Split(
                    ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                break;
            case "fileAssignments":
            case "assignmentValidation":
                // An assignment answer replaces any earlier fileRole answer with "explicit".
                answers.FileRole = "explicit";
                // A JSON null falls back to an empty array, so Files is never left null by this
                // branch.
                answers.Files = JsonSerializer.Deserialize<ImageFolderFileOverride[]>(
                    trimmed,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Array.Empty<ImageFolderFileOverride>();
                break;
            default:
                throw new InvalidOperationException("Unsupported image-folder metadata question: " + key);
        }
    }
}

/// <summary>
/// Outcome of EnsureMetadataAsync. OutputPath is set only when metadata was created, and Message is
/// shown text that may be empty.
/// </summary>
internal sealed record ImageFolderMetadataPromptResult(
    bool CanContinue,
    bool Created,
    string Message,
    string OutputPath)
{
    /// <summary>
    /// This result is used when the folder is not a raw-image candidate. It allows continuing with
    /// no message and no output.
    /// </summary>
    public static ImageFolderMetadataPromptResult NotApplicable { get; } =
        new(true, false, string.Empty, string.Empty);
    public static ImageFolderMetadataPromptResult Cancelled { get; } =
        new(
            true,
            false,
            "Image-folder metadata creation was cancelled; continuing with Library traversal.",
            string.Empty);
}
