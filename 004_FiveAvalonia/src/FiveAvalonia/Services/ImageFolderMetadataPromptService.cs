/*
 * Decides whether a folder needs image-folder metadata and, if it does, walks the user through
 * creating it. A folder that is not a raw image candidate is left alone, and one the Incucyte
 * converter recognises is returned as a conversion offer. Otherwise, after the user agrees, each
 * round previews the wizard with the answers gathered so far and asks one question. ValidateAnswer
 * checks the answer inside the dialog, and ApplyAnswer writes it into the shared answers object so
 * the next preview sees it. When no questions remain, the user reviews a summary and the wizard
 * creates the JSON; a cancel at any point still lets the caller continue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// Converts image folders to metadata drafts and guides the user through unresolved
/// provenance before FIVE requires FIV_ImageFolder.json.
/// </summary>
internal sealed class ImageFolderMetadataPromptService
{
    /// <summary>
    /// Single key that the field editor, the choice map, the tooltip map and the result lookup must
    /// all share; if one of them used a different key, the answer would come back empty.
    /// </summary>
    private const string ValueField = "Answer";

    public async Task<ImageFolderMetadataPromptResult> EnsureMetadataAsync(string folderPath, IDialogService dialogs)
    {
        if (!ImageFolderMetadataWizard.IsRawImageFolderCandidate(folderPath))
            return ImageFolderMetadataPromptResult.NotApplicable;

        // The folder check runs on the thread pool, and ConfigureAwait(true) resumes on the
        // captured context so the dialogs that follow run where this method started.
        var offer = await Task.Run(() => IncucytePlateConverter.CheckFolder(folderPath)).ConfigureAwait(true);
        if (offer is not null)
            return ImageFolderMetadataPromptResult.ForIncucyte(offer);

        if (!await dialogs.ConfirmAsync(
                "Raw image folder",
                "This folder contains image files but no XDCE/JDCE or FIV_ImageFolder.json. FiveAvalonia needs image-folder metadata to identify wells, FOVs, channels, timepoints, and pixel calibration. Create it now?",
                "Create metadata",
                "Cancel"))
        {
            return ImageFolderMetadataPromptResult.Cancelled;
        }

        var answers = new ImageFolderMetadataCreationAnswers();
        // Each round applies exactly one answer, so this caps the rounds; if the preview still has
        // a question after 40 rounds, the loop ends and the throw below is reached.
        const int maxQuestions = 40;
        for (var step = 0; step < maxQuestions; step++)
        {
            var preview = ImageFolderMetadataWizard.Preview(folderPath, answers);
            // Picks the question to ask this round; one whose key is assignmentValidation is asked
            // only when it is the only kind left.
            var question = NextQuestion(preview.Questions);
            if (question is null)
            {
                // Empty when there are no warnings; otherwise a blank line, a "Warnings:" heading
                // and one "- " line per warning are appended to the review text.
                var warningText = preview.Warnings.Count == 0
                    ? ""
                    : Environment.NewLine + Environment.NewLine + "Warnings:" + Environment.NewLine +
                      string.Join(Environment.NewLine, preview.Warnings.Select(value => "- " + value));
                if (!await dialogs.ConfirmAsync(
                        "Review image-folder metadata",
                        "Images: " + preview.ImageCount.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                        "Plate: " + preview.Draft.PlateId + Environment.NewLine +
                        "Output: " + preview.OutputPath + warningText + Environment.NewLine + Environment.NewLine +
                        "Create and validate this metadata?",
                        "Create JSON",
                        "Cancel"))
                {
                    return ImageFolderMetadataPromptResult.Cancelled;
                }

                // Creates from the same folder and answers the final preview used, so the reviewed
                // summary matches what is written.
                var created = ImageFolderMetadataWizard.Create(folderPath, answers);
                return new ImageFolderMetadataPromptResult(
                    CanContinue: true,
                    Created: true,
                    Message: "Created and validated metadata for " + created.ImageCount.ToString(CultureInfo.InvariantCulture) + " images.",
                    OutputPath: created.OutputPath);
            }

            var initial = InitialValue(question, preview);
            var result = await dialogs.ShowFieldEditorAsync(
                question.Prompt,
                new[] { (ValueField, initial) },
                choices: question.Options.Count == 0 ? null : new Dictionary<string, IReadOnlyList<string>>
                {
                    [ValueField] = question.Options
                },
                fieldToolTips: new Dictionary<string, string> { [ValueField] = question.Reason },
                onValidate: current => ValidateAnswer(question, current));
            if (result is null)
                return ImageFolderMetadataPromptResult.Cancelled;
            // A missing or null field becomes an empty string before it is applied.
            var value = result.TryGetValue(ValueField, out var answer) ? answer ?? "" : "";
            ApplyAnswer(question.Key, value, answers);
        }

        throw new InvalidOperationException("The image-folder metadata wizard did not converge after 40 questions.");
    }

    /// <summary>
    /// Returns the first question whose key is not assignmentValidation, otherwise the first
    /// question, or null for an empty list; for example, [assignmentValidation, pixelWidthUm]
    /// yields pixelWidthUm.
    /// </summary>
    private static ImageFolderMetadataQuestion? NextQuestion(IReadOnlyList<ImageFolderMetadataQuestion> questions)
    {
        for (var index = 0; index < questions.Count; index++)
        {
            if (!questions[index].Key.Equals("assignmentValidation", StringComparison.Ordinal))
                return questions[index];
        }

        return questions.Count == 0 ? null : questions[0];
    }

    private static string InitialValue(ImageFolderMetadataQuestion question, ImageFolderMetadataWizardPreview preview)
    {
        // Assignment questions are prefilled with the draft's effective file assignments as
        // compact JSON, so the user edits an existing array rather than writing one from nothing.
        if (question.Key is "fileAssignments" or "assignmentValidation")
        {
            var assignments = preview.Draft.GetEffectiveFileAssignments(preview.Folder, 1, "A - 1");
            return JsonSerializer.Serialize(assignments, new JsonSerializerOptions { WriteIndented = false });
        }

        // A blank current value falls back to the suggestion, and then to "".
        return string.IsNullOrWhiteSpace(question.CurrentValue) ? question.SuggestedValue ?? "" : question.CurrentValue;
    }

    /// <summary>
    /// Returns null to accept the answer or a message to show; the dialog calls it through
    /// onValidate, so ApplyAnswer only sees answers that passed.
    /// </summary>
    private static string? ValidateAnswer(ImageFolderMetadataQuestion question, IReadOnlyDictionary<string, string> values)
    {
        var raw = values.TryGetValue(ValueField, out var value) ? value?.Trim() ?? "" : "";
        if (question.Required && string.IsNullOrWhiteSpace(raw))
            return "An answer is required before the metadata can be created.";

        // "0.65" passes; "0", "-1", "NaN" and "Infinity" are rejected, and so is an empty answer,
        // because it fails to parse even when the question is not Required.
        if (question.Key is "pixelWidthUm" or "pixelHeightUm")
        {
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
                !double.IsFinite(parsed) || parsed <= 0)
            {
                return "Enter a positive number in micrometers per pixel.";
            }
        }

        if (question.Key is "fileAssignments" or "assignmentValidation")
        {
            try
            {
                // Parsed only to check its shape, and the result is discarded because ApplyAnswer
                // deserializes it again; "[]" and "null" are both rejected.
                var parsed = JsonSerializer.Deserialize<ImageFolderFileOverride[]>(
                    raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (parsed is null || parsed.Length == 0)
                    return "Provide a JSON array containing one assignment per image file.";
            }
            catch (JsonException exception)
            {
                return "File assignments must be a JSON array: " + exception.Message;
            }
        }

        return null;
    }

    /// <summary>
    /// Trims the answer and stores it in the matching property; an unknown key throws, and the
    /// exception leaves EnsureMetadataAsync uncaught.
    /// </summary>
    private static void ApplyAnswer(string key, string value, ImageFolderMetadataCreationAnswers answers)
    {
        var normalized = value?.Trim() ?? "";
        switch (key)
        {
            case "fileRole":
                answers.FileRole = normalized;
                break;
            case "defaultWellLabel":
                answers.DefaultWellLabel = normalized;
                break;
            case "pixelWidthUm":
                answers.PixelWidthUm = double.Parse(normalized, CultureInfo.InvariantCulture);
                break;
            case "pixelHeightUm":
                answers.PixelHeightUm = double.Parse(normalized, CultureInfo.InvariantCulture);
                break;
            case "wavelengthLabels":
                // For example, "DAPI, GFP,," becomes ["DAPI", "GFP"].
                answers.WavelengthLabels = normalized.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                break;
            case "fileAssignments":
            case "assignmentValidation":
                // Any assignment answer switches the file role to "explicit" and overwrites an
                // earlier fileRole answer.
                answers.FileRole = "explicit";
                answers.Files = JsonSerializer.Deserialize<ImageFolderFileOverride[]>(normalized, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? Array.Empty<ImageFolderFileOverride>();
                break;
            default:
                throw new InvalidOperationException("Unsupported image-folder metadata question: " + key);
        }
    }
}

internal sealed record ImageFolderMetadataPromptResult(
    bool CanContinue,
    bool Created,
    string Message,
    string OutputPath)
{
    /// <summary>
    /// Set only by ForIncucyte; every other result leaves it null.
    /// </summary>
    public OmeTiffConversionOffer? IncucyteOffer { get; init; }

    public static ImageFolderMetadataPromptResult NotApplicable { get; } =
        new(CanContinue: true, Created: false, Message: "", OutputPath: "");

    public static ImageFolderMetadataPromptResult Cancelled { get; } = new(
        CanContinue: true,
        Created: false,
        Message: "Image-folder metadata creation was cancelled; continuing with Library traversal.",
        OutputPath: "");

    public static ImageFolderMetadataPromptResult ForIncucyte(OmeTiffConversionOffer offer)
    {
        return new(
            CanContinue: true,
            Created: false,
            Message: "",
            OutputPath: "")
        {
            IncucyteOffer = offer
        };
    }
}
