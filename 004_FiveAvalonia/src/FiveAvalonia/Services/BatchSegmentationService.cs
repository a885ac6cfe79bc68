/*
 * Runs segmentation over several plate folders, using either one settings JSON for the whole batch
 * or one JSON per plate. Inputs are checked on the calling thread. A thread-pool task then loads
 * and validates every distinct settings file and checks that all object-segmenting files agree on
 * one primary engine. It then loads each folder's XDCE metadata in path order and passes the plate
 * to SegmentationRunService.RunPlate. Progress text goes through a BackgroundWorker whose
 * ProgressChanged event forwards to the caller's IProgress, and the cancellation token is tied to
 * the worker's CancelAsync. A failing folder is counted and recorded, but settings-file errors and
 * cancellation end the whole task.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using FIVE.VelveRia;
using DORNEVIA;
using DORNEVIA.Seg;
using FiveAvalonia.Services;
using static DORNEVIA.Seg.Segmentation;
using Json = System.Text.Json.JsonSerializer;

namespace FiveAvalonia.Services;

public sealed class BatchSegmentationService
{
    /// <summary>
    /// Runs one plate at a time; every folder in a batch shares this instance.
    /// </summary>
    private readonly SegmentationRunService _segmentationRuns;

    public BatchSegmentationService()
        : this(new SegmentationRunService())
    {
    }

    public BatchSegmentationService(SegmentationRunService segmentationRuns)
    {
        // Rejects null at construction, so RunPlate calls never need a null check.
        _segmentationRuns = segmentationRuns ?? throw new ArgumentNullException(nameof(segmentationRuns));
    }

    /// <summary>
    /// Not async: every input check below throws straight from this call, before any Task exists.
    /// Only work inside Task.Run surfaces through the returned task.
    /// </summary>
    public Task<BatchSegmentationResult> RunFromJsonAsync(
        IReadOnlyList<INCELL_Folder> folders,
        IReadOnlyList<string> jsonFiles,
        IProgress<BatchSegmentationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (folders == null || folders.Count == 0)
            throw new InvalidOperationException("Select at least one plate before running batch segmentation.");
        if (jsonFiles == null || jsonFiles.Count == 0)
            throw new InvalidOperationException("Select a segmentation JSON settings file.");

        // Drops null folders and blank paths, then sorts case-insensitively. The settings files
        // are sorted the same way, so folder i can pair with JSON i in the fallback.
        var sortedFolders = folders
            .Where(f => f != null && !string.IsNullOrWhiteSpace(f.FullPath))
            .OrderBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Paths are expanded to full form here so they match, key for key, the dictionary built by
        // PreflightBatchSettings and the paths ResolveSettingsPath returns. Duplicates are kept
        // and count toward the total below.
        var selectedJson = jsonFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeFilePath)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (sortedFolders.Count == 0)
            throw new InvalidOperationException("Select at least one plate with a valid folder path before running batch segmentation.");
        if (selectedJson.Count == 0)
            throw new InvalidOperationException("Select a segmentation JSON settings file.");

        bool singleSettings = selectedJson.Count == 1;
        // With 3 usable folders, 1 or 3 JSON files are accepted; 2 throws, and the message names
        // 3.
        if (!singleSettings && selectedJson.Count != sortedFolders.Count)
            throw new InvalidOperationException($"Select either 1 JSON file or {sortedFolders.Count} JSON files.");

        // Passing the token means a batch cancelled before the task starts never runs its body.
        return Task.Run(() =>
        {
            int success = 0;
            int failures = 0;
            var folderResults = new List<BatchSegmentationFolderResult>(sortedFolders.Count);
            // The worker is not started here. It serves as the channel for progress and
            // cancellation that RunPlate receives.
            using var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.ProgressChanged += (_, e) => progress?.Report(
                new BatchSegmentationProgress(e.ProgressPercentage, e.UserState?.ToString() ?? ""));
            // Declared after the worker, so it is disposed first and a late cancellation cannot
            // reach a disposed worker.
            using var cancellationRegistration = cancellationToken.Register(worker.CancelAsync);

            // Loads and validates every selected file before any plate runs, so one bad JSON fails
            // the batch before work begins. Its exceptions are outside the per-folder try and
            // escape the task.
            var settingsByPath = PreflightBatchSettings(selectedJson, cancellationToken);
            // Preflight already enforces consistency; this second call only retrieves the engine
            // to report it. The result is null when no file segments objects.
            var batchPrimaryEngine = ValidatePrimaryEngineConsistency(settingsByPath);
            if (batchPrimaryEngine != null)
                ReportProgress(worker, 0, $"Primary segmentation engine for this batch: {FormatEngineName(batchPrimaryEngine.Value)}.");

            for (int i = 0; i < sortedFolders.Count; i++)
            {
                // Cancellation is checked between plates; RunPlate also receives the token for
                // checks within a plate.
                cancellationToken.ThrowIfCancellationRequested();
                var folder = sortedFolders[i];
                string settingsPath = ResolveSettingsPath(folder, selectedJson, i, singleSettings, out string warning);
                if (!string.IsNullOrWhiteSpace(warning))
                    ReportProgress(worker, 0, warning);
                ReportProgress(worker, 0, $"Using settings: {settingsPath}");

                // The lookup always succeeds: ResolveSettingsPath returns only entries of
                // selectedJson, and preflight keyed every one of them.
                var settings = settingsByPath[settingsPath];
                ReportAnalysisMode(worker, settings);
                try
                {
                    ReportProgress(worker, 0, $"Starting folder: {folder.FullPath}");
                    if (!INCELL_Helper.TryLoadXDCE(
                        folder.FullPath,
                        out XDCE? meta,
                        out ConcurrentDictionary<string, XDCE_ImageGroup>? group))
                    {
                        failures++;
                        // When the plate metadata can be converted and CheckFolder returns a
                        // recommendation, the skip message gives the reason and a convert-plate
                        // command with the suggested output. Otherwise it reports only that no
                        // XDCE was found.
                        string message = OmeTiffConverter.IsConvertiblePlateMetadataPath(folder.XDCE?.FilePath)
                            && OmeTiffConverter.CheckFolder(folder.FullPath) is { } recommendation
                            ? $"[Skipped] {folder.FullPath} {recommendation.Reason}; convert it first " +
                                $"(Open Scan or Batch Segmentation in Five, or: FiveAvalonia.Cli convert-plate \"{folder.FullPath}\" --output \"{recommendation.SuggestedOutput}\")"
                            : $"[Skipped] No XDCE found in {folder.FullPath}";
                        ReportProgress(worker, 0, message);
                        // A skipped folder is recorded as a failure with zero processed items and
                        // no output folder.
                        folderResults.Add(new BatchSegmentationFolderResult(folder.FullPath ?? "", settingsPath, false, 0, "", false, message));
                        continue;
                    }
                    foreach (string note in meta?.VendorPlateNotes ?? [])
                        ReportProgress(worker, 0, $"[Plate metadata] {note}");

                    // Captured before building the segmentation inputs, so the start time RunPlate
                    // receives includes that setup.
                    var startedAt = DateTime.Now;
                    // setSkip is always false here, so the plate runs with UseRafts off.
                    var (setSkip, imageParts, cropSettings, notes) = CreateSegmentationFromJson(settings, group);
                    ApplyDegenerationIndexOnlyOutputPolicy(cropSettings, notes);
                    ReportClassificationState(worker, cropSettings);
                    if (settings.WavelengthInfo != null)
                        notes.DisplayParams = settings.WavelengthInfo;
                    ReportProgress(worker, 0, $"Loaded {imageParts.Count} Well/FOV work item(s) from {folder.FullPath}.");

                    // Output goes to the first image group's parent folder, then the metadata's
                    // parent folder, and finally the folder the user selected.
                    INCELL_Folder folderForOutput = imageParts.Values.FirstOrDefault()?.ParentFolder
                        ?? meta?.ParentFolder
                        ?? folder;
                    // Batch and BatchPlateCount tell RunPlate that this plate is one of several.
                    SegmentationPlateRunResult run = _segmentationRuns.RunPlate(new SegmentationPlateRunRequest(
                        UseRafts: setSkip,
                        Start: startedAt,
                        ImageParts: imageParts,
                        CropSettings: cropSettings,
                        WvNotes: notes,
                        ImageQueue: null,
                        Worker: worker,
                        AnnotationFolder: folderForOutput,
                        Batch: true,
                        BatchPlateCount: sortedFolders.Count,
                        CancellationToken: cancellationToken));
                    ReportProgress(worker, 0, run.Summary);
                    ReportProgress(worker, 0, $"Segmentation of plate {run.PlateId} Completed.");
                    ReportProgress(worker, 0, $"Output folder: {run.OutputFolder}");
                    success++;
                    folderResults.Add(new BatchSegmentationFolderResult(folder.FullPath ?? "", settingsPath, true, run.ProcessedCount, run.OutputFolder, run.RegionAssignmentOnly, run.Summary));
                    // Runs only after a successful plate. It drops this plate's image lists and
                    // metadata before the next folder is loaded.
                    ReleaseMetadata(meta, group);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation ends the batch and cancels the task, instead of
                    // being counted as a plate failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error marks only this folder as failed, logs it to Trace, records
                    // it, and the loop moves on.
                    failures++;
                    Trace.WriteLine(ex);
                    string message = $"[Error] {folder.PlateID}: {ex.Message}";
                    ReportProgress(worker, 0, message);
                    folderResults.Add(new BatchSegmentationFolderResult(folder.FullPath ?? "", settingsPath, false, 0, "", false, message));
                }
            }
            return new BatchSegmentationResult(success, failures, folderResults);
        }, cancellationToken);
    }

    /// <summary>
    /// Chooses the settings file for one folder. One selected file serves every folder. Otherwise,
    /// a JSON file inside the folder or any subfolder wins, but only if exactly one such file
    /// exists. Example: folder C:\Plates\P1 with files C:\Plates\P1\seg.json and C:\Other\x.json
    /// gives seg.json. If both files were under P1, the match is ambiguous, and folder index i
    /// takes jsonFiles[i] with a warning.
    /// </summary>
    private static string ResolveSettingsPath(
        INCELL_Folder folder,
        IReadOnlyList<string> jsonFiles,
        int folderIndex,
        bool singleSettings,
        out string warning)
    {
        warning = string.Empty;
        if (singleSettings)
            return jsonFiles[0];

        string folderPath = NormalizeDirectoryPath(folder.FullPath ?? "");
        var nested = jsonFiles
            .Where(path => IsSameOrChildPath(folderPath, path))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (nested.Count == 1)
            return nested[0];

        // The counts were checked equal, so the index is already in range; the clamp only guards
        // the indexer.
        string fallback = jsonFiles[Math.Clamp(folderIndex, 0, jsonFiles.Count - 1)];
        warning = $"Could not uniquely match JSON settings under {folder.FullPath}; using sorted full-path fallback: {fallback}";
        return fallback;
    }

    /// <summary>
    /// Turns JSON, NotSupported and Argument errors into InvalidDataException carrying a message
    /// about what the file looks like. The InvalidDataException and FileNotFoundException raised by
    /// ValidateSettings pass through unchanged. Other exceptions propagate as they are.
    /// </summary>
    private static RunSettings LoadSettingsOrThrow(string settingsPath)
    {
        if (string.IsNullOrWhiteSpace(settingsPath))
            throw new InvalidDataException("No segmentation settings JSON path was provided.");
        if (!File.Exists(settingsPath))
            throw new FileNotFoundException("Segmentation settings JSON file was not found.", settingsPath);

        try
        {
            var settings = RunSettings.Load(settingsPath);
            ValidateSettings(settings, settingsPath);
            return settings;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(BuildSettingsFileError(settingsPath), ex);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
        {
            throw new InvalidDataException(BuildSettingsFileError(settingsPath), ex);
        }
    }

    /// <summary>
    /// Keys ignore case, so "a.json" and "A.JSON" are loaded once, and the first error stops the
    /// preflight.
    /// </summary>
    internal static Dictionary<string, RunSettings> PreflightBatchSettings(
        IReadOnlyList<string> settingsPaths,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, RunSettings>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < settingsPaths.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = settingsPaths[i];
            if (!result.ContainsKey(path))
                result[path] = LoadSettingsOrThrow(path);
        }

        // Result discarded; called only so that a mix of engines throws here.
        ValidatePrimaryEngineConsistency(result);
        return result;
    }

    /// <summary>
    /// Settings that do not segment objects return null and are skipped. The first file with an
    /// engine becomes the reference, and any later file with a different engine throws, naming both
    /// files. Returns the shared engine, or null when no file segments objects.
    /// </summary>
    internal static SegmentationObjectEngine? ValidatePrimaryEngineConsistency(
        IReadOnlyDictionary<string, RunSettings> settingsByPath)
    {
        SegmentationObjectEngine? batchEngine = null;
        string? reference = null;
        foreach (var item in settingsByPath)
        {
            SegmentationObjectEngine? engine = ResolvePrimaryObjectEngine(item.Value);
            if (engine == null)
                continue;
            if (batchEngine == null)
            {
                batchEngine = engine;
                reference = item.Key;
            }
            else if (engine.Value != batchEngine.Value)
            {
                throw new InvalidDataException(
                    "All object-segmentation JSON files in one multi-plate batch must use the same primary engine. " +
                    $"'{Path.GetFileName(reference!)}' selects {FormatEngineName(batchEngine.Value)}, while " +
                    $"'{Path.GetFileName(item.Key)}' selects {FormatEngineName(engine.Value)}. " +
                    "Choose Traditional, Adaptive, or Neural Network for the entire batch; plate-specific JSON files may use different splitting algorithms and other settings.");
            }
        }
        return batchEngine;
    }

    /// <summary>
    /// Returns null when no wavelength enables object analysis, or when "Only Assign Regions(y)"
    /// parses as yes. Otherwise a configured neural model wins, then Adaptive Otsu mode, and Core
    /// is the default.
    /// </summary>
    internal static SegmentationObjectEngine? ResolvePrimaryObjectEngine(RunSettings settings)
    {
        var wavelengths = settings.WavelengthInfo?.List ?? [];
        bool hasObjectWavelength = false;
        for (int i = 0; i < wavelengths.Count; i++)
        {
            if (wavelengths[i]?.ObjectAnalysis ?? false)
            {
                hasObjectWavelength = true;
                break;
            }
        }
        bool onlyAssignRegions = settings.Args.TryGetValue("Only Assign Regions(y)", out string onlyAssign) && ParseYesTrue(onlyAssign);
        if (!hasObjectWavelength || onlyAssignRegions)
            return null;

        var crop = CreateCropSettings(settings);
        if (NeuralObjectSegmentation.IsConfigured(crop))
            return SegmentationObjectEngine.NeuralNetwork;
        return crop.AdaptiveOtsuMode ? SegmentationObjectEngine.AdaptiveOtsu : SegmentationObjectEngine.Core;
    }

    /// <summary>
    /// Values without a custom label use the enum name, so Core prints as "Core".
    /// </summary>
    private static string FormatEngineName(SegmentationObjectEngine engine) => engine switch
    {
        SegmentationObjectEngine.NeuralNetwork => "Neural Network",
        SegmentationObjectEngine.AdaptiveOtsu => "Adaptive Otsu",
        _ => engine.ToString(),
    };

    /// <summary>
    /// Checks run in this order: at least one object or DI wavelength must be enabled unless Only
    /// Assign Regions is on. Neural checks run only when objects are segmented and a neural model
    /// is configured. They cover the model path, the well and FOV selectors, the .onnx extension,
    /// that the model and metadata files exist, the manifest adapter, and the class list.
    /// </summary>
    private static void ValidateSettings(RunSettings settings, string settingsPath)
    {
        if (settings == null)
            throw new InvalidDataException($"Invalid segmentation settings file: {settingsPath}");

        var wavelengths = settings.WavelengthInfo?.List ?? [];
        bool onlyAssignRegions = settings.Args.TryGetValue("Only Assign Regions(y)", out string onlyAssign) && ParseYesTrue(onlyAssign);
        bool hasObjectWavelength = wavelengths.Any(w => w?.ObjectAnalysis ?? false);
        bool hasDiWavelength = wavelengths.Any(w => w?.DI_Analysis ?? false);
        if (!onlyAssignRegions && !hasObjectWavelength && !hasDiWavelength)
        {
            throw new InvalidDataException(
                $"'{Path.GetFileName(settingsPath)}' does not enable any Object or Degeneration Index wavelengths. " +
                "Enable at least one Seg or DI channel in Segmentation/DI Settings and save the settings JSON again.");
        }
        // Region-only or DI-only settings need no model checks.
        if (onlyAssignRegions || !hasObjectWavelength)
            return;

        var crop = CreateCropSettings(settings);
        // Read before the IsConfigured test, because a model can count as configured while this
        // path is blank; the next check reports that case.
        string modelPath = crop.Seg_Object_Detection_Model?.Trim() ?? "";
        if (!NeuralObjectSegmentation.IsConfigured(crop))
            return;

        if (string.IsNullOrWhiteSpace(modelPath))
            throw new InvalidDataException($"The batch settings in '{Path.GetFileName(settingsPath)}' include Segmentation Model Metadata but no Segmentation Model file.");
        if (!IsValidNeuralObjectWellScope(crop.Seg_Object_Detection_Wells))
            throw new InvalidDataException($"The batch segmentation model in '{Path.GetFileName(settingsPath)}' has an invalid Object_Detection_Wells selector.");
        if (!IsValidNeuralObjectFovScope(crop.Seg_Object_Detection_Fovs))
            throw new InvalidDataException($"The batch segmentation model in '{Path.GetFileName(settingsPath)}' has an invalid Object_Detection_FOVs selector.");
        if (!Path.GetExtension(modelPath).Equals(".onnx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{Path.GetFileName(settingsPath)}' references a segmentation model that has not been converted to ONNX: {modelPath}");
        if (!File.Exists(modelPath))
            throw new FileNotFoundException($"The batch segmentation model referenced by '{Path.GetFileName(settingsPath)}' was not found.", modelPath);

        string metadataPath = crop.Seg_Object_Detection_Metadata?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(metadataPath) || !File.Exists(metadataPath))
            throw new FileNotFoundException($"The batch segmentation model metadata referenced by '{Path.GetFileName(settingsPath)}' was not found.", metadataPath);
        // Only the manifest loading and class parsing are wrapped. The missing-file errors above
        // stay FileNotFoundException.
        try
        {
            var manifest = VelveRia.YoloOnnxRunner.LoadManifest(metadataPath);
            if (!string.Equals(manifest.Adapter, "ultralytics-yolo-detect", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Batch segmentation does not support model adapter '{manifest.Adapter}'.");
            NeuralObjectSegmentation.ParseIncludedClasses(crop.Seg_Object_Detection_Classes, manifest);
        }
        catch (InvalidDataException)
        {
            // Keeps the adapter message as written instead of wrapping it again.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure while reading the manifest or parsing classes is reported as
            // invalid metadata, with the original exception as inner.
            throw new InvalidDataException($"The segmentation model metadata in '{Path.GetFileName(settingsPath)}' is invalid: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Example: 2 DI channels and 0 object channels give the DI-only message; any object channel
    /// gives the general count message.
    /// </summary>
    private static void ReportAnalysisMode(BackgroundWorker worker, RunSettings settings)
    {
        var wavelengths = settings.WavelengthInfo?.List ?? [];
        int objectChannels = wavelengths.Count(w => w?.ObjectAnalysis ?? false);
        int diChannels = wavelengths.Count(w => w?.DI_Analysis ?? false);
        if (diChannels > 0 && objectChannels == 0)
            ReportProgress(worker, 0, $"DI-only batch settings detected: {diChannels} DI channel(s), {objectChannels} object channel(s). Running Degeneration Index without object segmentation.");
        else
            ReportProgress(worker, 0, $"Batch settings detected: {objectChannels} object channel(s), {diChannels} DI channel(s).");
    }

    /// <summary>
    /// Inspects the file's first line to tell an exported DI results table from a broken settings
    /// file.
    /// </summary>
    private static string BuildSettingsFileError(string settingsPath)
    {
        string fileName = Path.GetFileName(settingsPath);
        string firstLine = "";
        try
        {
            // Strips a UTF-8 byte-order mark so the header test still matches. Any read error
            // leaves the line empty and falls through to the generic message.
            firstLine = File.ReadLines(settingsPath).FirstOrDefault()?.Trim().TrimStart('\uFEFF') ?? "";
        }
        catch
        {
        }

        // A first line starting with this tab-separated header marks a DI results table.
        if (firstLine.StartsWith("PlateID\tWELL LABEL\tFOV", StringComparison.OrdinalIgnoreCase))
            return $"'{fileName}' is a DI results table, not a Segmentation/DI settings JSON file. Choose a settings file saved from Segmentation/DI Settings, such as DI Try.json or Seg_Metadata.json.";

        return $"'{fileName}' is not a valid Segmentation/DI settings JSON file. Choose a settings file saved from Segmentation/DI Settings, not an exported Objects/Bins/Agg/DI results file.";
    }

    /// <summary>
    /// A file is judged by its containing directory and an existing directory by itself. It matches
    /// when that directory is the parent or lies below it.
    /// </summary>
    private static bool IsSameOrChildPath(string parentDirectory, string childPath)
    {
        if (string.IsNullOrWhiteSpace(parentDirectory) || string.IsNullOrWhiteSpace(childPath))
            return false;
        string child = Directory.Exists(childPath)
            ? NormalizeDirectoryPath(childPath)
            : NormalizeDirectoryPath(Path.GetDirectoryName(childPath) ?? "");
        if (string.IsNullOrWhiteSpace(child))
            return false;
        if (string.Equals(parentDirectory, child, StringComparison.OrdinalIgnoreCase))
            return true;
        // The separator keeps C:\Plates\P1 from matching C:\Plates\P10\seg.json.
        string parentWithSeparator = parentDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? parentDirectory
            : parentDirectory + Path.DirectorySeparatorChar;
        return child.StartsWith(parentWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims whitespace and trailing separators before expansion, so "C:\Plates\P1\" and
    /// "C:\Plates\P1" compare equal. If expansion throws, the trimmed text is returned as it is,
    /// and blank input gives "".
    /// </summary>
    private static string NormalizeDirectoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";
        try
        {
            return Path.GetFullPath(path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Same idea as NormalizeDirectoryPath for files, without separator trimming, falling back to
    /// the trimmed text when GetFullPath throws.
    /// </summary>
    private static string NormalizeFilePath(string path)
    {
        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Requires at least one image group with images. The wavelength notes are read from the first
    /// image's parent XDCE, and the same dictionary comes back as the work items.
    /// </summary>
    private static (
        bool setSkip,
        ConcurrentDictionary<string, XDCE_ImageGroup> imageParts,
        CropImageSettings crop,
        INCELL_WV_Notes notes) CreateSegmentationFromJson(
        RunSettings settings,
        ConcurrentDictionary<string, XDCE_ImageGroup> imageParts)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        if (imageParts == null || imageParts.Count == 0)
            throw new ArgumentException("Batch segmentation metadata has no Well/FOV work items.", nameof(imageParts));

        // Skips groups with null or empty image lists so that Images[0] below exists.
        var firstGroup = imageParts.Values.FirstOrDefault(g => g?.Images?.Count > 0)
            ?? throw new ArgumentException("Batch segmentation metadata group has no images.", nameof(imageParts));
        var crop = CreateCropSettings(settings);
        var notes = INCELL_WV_Notes.GetFromXDCE(firstGroup.Images[0].Parent, firstGroup.Images[0].Parent.FolderPath);
        if (settings.WavelengthInfo != null)
        {
            // Fills in a default clipping config on the settings object. That object is shared
            // through the preflight dictionary, so later plates using the same file see it already
            // set.
            settings.WavelengthInfo.ClipConfig ??= new ClippingConfig();
            notes.DisplayParams = settings.WavelengthInfo;
        }
        ApplyChannelLabels(settings, notes);
        // setSkip is fixed at false.
        return (false, imageParts, crop, notes);
    }

    private static void ReportClassificationState(BackgroundWorker worker, CropImageSettings crop)
    {
        string? message = SegmentationRunService.GetClassificationStateMessage(crop);
        if (!string.IsNullOrWhiteSpace(message))
            ReportProgress(worker, 0, message);
    }

    /// <summary>
    /// Accepts y, yes, t, true or 1 in any case after trimming. Everything else, including null,
    /// blank and "no", is false.
    /// </summary>
    private static bool ParseYesTrue(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return false;
        string t = s.Trim();
        return t.Equals("y", StringComparison.OrdinalIgnoreCase)
            || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || t.Equals("t", StringComparison.OrdinalIgnoreCase)
            || t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears the plate's images, key-value pairs and the group dictionary RunPlate received, then
    /// unlinks the parent folder and XML. A failure here is only traced, so it cannot turn a
    /// finished plate into a failure.
    /// </summary>
    private static void ReleaseMetadata(XDCE meta, ConcurrentDictionary<string, XDCE_ImageGroup> group)
    {
        try
        {
            meta.Images?.Clear();
            meta.KVPs?.Clear();
            group?.Clear();
            if (meta.ParentFolder != null)
                meta.ParentFolder = null;
            meta.XMLProvided = null;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.Message);
        }
    }
}
