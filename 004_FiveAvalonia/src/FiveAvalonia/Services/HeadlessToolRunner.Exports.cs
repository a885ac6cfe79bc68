/*
 * Runs the tool's export, import, conversion and compilation jobs without a UI. Each public method
 * validates its input paths and, where it has one, a settings JSON. It then hands the work to an
 * injected service or a helper and packs that service's output into a Headless...Result record.
 * The folder-based jobs first load metadata folders, then process them one at a time. Before each
 * folder they check the cancellation token, report "[i/n]" progress, and wrap the caller's string
 * progress in a typed adapter that prefixes the plate id. The stitched, raft and image exports do
 * their setup on the caller's thread and run only the per-folder loop inside Task.Run.
 */
using FIVE;
using FIVE_Tools_Main.FIVE;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Loads the annotation export settings and resolves the source folders from the given paths
    /// and the settings' ExportedFrom value. It runs one Query with the settings' filter and
    /// exports every returned record in a single request.
    /// </summary>
    public HeadlessAnnotationExportResult ExportAnnotations(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Load reads the path returned by ValidateJsonFile, not the raw argument.
        var settings = AnnotationExportSettings.Load(ValidateJsonFile(settingsJsonPath, "Annotation export settings JSON"));
        var folders = LoadMetadataFolders(ResolveSourceFolders(folderPaths, settings.ExportedFrom));

        progress?.Report($"Loaded {folders.Count} folder(s). Finding matching annotations...");

        // The query's TotalFound and FilteredCount are both carried into the result, so a caller
        // can compare how many records matched before and after filtering.
        var query = _annotationCheck.Query(folders, int.MaxValue, 0, settings.ToFilter());
        // Display parameters are resolved once across all folders here, whereas the raft and image
        // exports resolve them separately per folder.
        var displayParams = ResolveDisplayParams(folders);

        // EditedAnnotations is passed as a new, empty, case-insensitive dictionary, so only the
        // records from the query are sent with no extra edits.
        var result = _annotationCheck.ExportAnnotations(new AnnotationExportRequest(
            Sources: query.Records,
            EditedAnnotations: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            OutputFolder: settings.OutputFolder,
            ExportManualImages: settings.ExportManualImages,
            ExportAutomatedImages: settings.ExportAutomatedImages,
            SaveBackAnnotations: settings.SaveBackAnnotations,
            ExportSingleFolder: settings.ExportSingleFolder,
            DisplayParams: displayParams,
            CropSize: settings.CropSize,
            Progress: progress,
            CancellationToken: cancellationToken,
            SquareOnly: settings.SquareOnly,
            RotationDegrees: settings.RotationDegrees));

        return new HeadlessAnnotationExportResult(folders.Count, query.TotalFound, query.FilteredCount, result);
    }

    /// <summary>
    /// Builds a MixPlan text from a Five Layout form-fields JSON through the sequence load, create
    /// table, validate, fill, build plan. It writes the plan to disk only when an output path
    /// resolves. The plan text is always returned in the result either way.
    /// </summary>
    public HeadlessFiveLayoutMixPlanResult BuildFiveLayoutMixPlan(
        string formFieldsJsonPath,
        string? outputPathOrFolder,
        bool? randomizeOrderedOverride = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The token is checked only at this point; loading, filling and writing below do not
        // receive it, so once past this line the method runs to the end.
        cancellationToken.ThrowIfCancellationRequested();

        var jsonPath = ValidateJsonFile(formFieldsJsonPath, "Five Layout form-fields JSON");
        var service = new FiveLayoutService();
        var loaded = service.LoadFormFields(jsonPath, randomizeOrderedOverride);
        var table = service.CreateTable(loaded.Entries);
        var validation = service.Validate(loaded.Settings, table);
        // A failed validation is turned into InvalidDataException carrying the formatted
        // validation messages, before any filling is done.
        if (!validation.IsValid)
            throw new InvalidDataException(validation.Format());

        progress?.Report("Filling plates from Five Layout form-fields JSON...");
        var filled = service.Fill(loaded.Settings, table);
        var mixPlan = filled.Table.BuildMixPlan(filled.Settings);
        // An empty or whitespace plan is treated as an error here; ExportFiveLayoutArrangement
        // does not apply this check.
        if (string.IsNullOrWhiteSpace(mixPlan))
            throw new InvalidOperationException("No MixPlan was generated. Turn on Auto Mixes and include numeric Mix## rows first.");

        // The resolved path can be empty, in which case nothing is written and the plan is
        // returned only in memory.
        var resolvedOutput = ResolveFiveLayoutMixPlanOutputPath(outputPathOrFolder, filled.Settings);
        if (!string.IsNullOrWhiteSpace(resolvedOutput))
        {
            var outputDirectory = Path.GetDirectoryName(resolvedOutput);
            // GetDirectoryName yields an empty string for a bare file name such as "plan.txt", so
            // the directory creation is skipped and the file lands relative to the current
            // directory.
            if (!string.IsNullOrWhiteSpace(outputDirectory))
                Directory.CreateDirectory(outputDirectory);
            // WriteAllText replaces any existing file at this path without asking.
            File.WriteAllText(resolvedOutput, mixPlan);
            progress?.Report("Wrote MixPlan: " + resolvedOutput);
        }

        // The filled-well count comes from FillHash entries and the row count from the delimited
        // data rows of the plan text.
        return new HeadlessFiveLayoutMixPlanResult(
            jsonPath,
            filled.Settings.RandomizeOrdered,
            resolvedOutput,
            filled.FillHash.Count,
            CountDelimitedDataRows(mixPlan),
            filled.Table.Stats,
            mixPlan);
    }

    /// <summary>
    /// Shares the load and validate steps with BuildFiveLayoutMixPlan, but it requires an output
    /// folder and hands the filled layout to service.Export along with the overwrite flag.
    /// </summary>
    public HeadlessFiveLayoutExportResult ExportFiveLayoutArrangement(
        string formFieldsJsonPath,
        string? outputFolder,
        bool? randomizeOrderedOverride = null,
        bool overwrite = false,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var jsonPath = ValidateJsonFile(formFieldsJsonPath, "Five Layout form-fields JSON");
        var service = new FiveLayoutService();
        var loaded = service.LoadFormFields(jsonPath, randomizeOrderedOverride);
        var table = service.CreateTable(loaded.Entries);
        var validation = service.Validate(loaded.Settings, table);
        if (!validation.IsValid)
            throw new InvalidDataException(validation.Format());

        // An explicit outputFolder wins; a null or whitespace one falls back to the JSON's
        // ExportFolder, and a missing ExportFolder becomes "" so the check below rejects it.
        var requestedOutput = string.IsNullOrWhiteSpace(outputFolder) ? loaded.ExportFolder ?? "" : outputFolder;
        if (string.IsNullOrWhiteSpace(requestedOutput))
            throw new InvalidDataException("Provide --output or include exportFolder in the Five Layout form-fields JSON.");

        var resolvedOutput = NormalizePath(requestedOutput);
        progress?.Report("Filling plates from Five Layout form-fields JSON...");
        var filled = service.Fill(loaded.Settings, table);
        // This plan is only used to count data rows for the result; an empty plan is not an error
        // here and yields whatever CountDelimitedDataRows returns for it.
        var mixPlan = filled.Table.BuildMixPlan(filled.Settings);

        progress?.Report("Exporting Five Layout arrangement...");
        var exported = service.Export(filled, resolvedOutput, overwrite);
        // The PlatingSetup and script paths are composed here from the export folder and ExpName
        // rather than reported by Export, so they name the files expected under that folder.
        return new HeadlessFiveLayoutExportResult(
            jsonPath,
            filled.Settings.RandomizeOrdered,
            exported.OutputFolder,
            exported.PlateMapPath,
            Path.Combine(exported.OutputFolder, filled.Settings.ExpName + "_PlatingSetup.txt"),
            Path.Combine(exported.OutputFolder, filled.Settings.ExpName + "_script.vb"),
            exported.MixPlanPath,
            filled.FillHash.Count,
            CountDelimitedDataRows(mixPlan),
            filled.Table.Stats);
    }

    /// <summary>
    /// Imports SEG object annotations into each plate folder. With no path given, each folder
    /// auto-discovers its own latest classified file. With a path, every folder imports from that
    /// file or folder. Per-folder outcomes are collected and summed.
    /// </summary>
    public HeadlessSegAnnotationImportResult ImportSegAnnotations(
        IReadOnlyList<string> folderPaths,
        string? segObjectsPath = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var folders = LoadMetadataFolders(folderPaths);
        var normalizedPath = string.IsNullOrWhiteSpace(segObjectsPath) ? null : NormalizePath(segObjectsPath);

        // A given path must exist as either a file or a directory, otherwise nothing is imported.
        if (!string.IsNullOrWhiteSpace(normalizedPath) &&
            !File.Exists(normalizedPath) &&
            !Directory.Exists(normalizedPath))
        {
            throw new FileNotFoundException(
                "SegObjsCell file, TextData folder, or SEG run folder was not found.",
                normalizedPath);
        }

        // An explicit file cannot safely serve multiple plates.
        if (!string.IsNullOrWhiteSpace(normalizedPath) &&
            File.Exists(normalizedPath) &&
            folders.Count > 1)
        {
            // Only an existing file triggers this; a directory path is still allowed with several
            // plate folders.
            throw new InvalidOperationException(
                "An explicit SegObjsCell file can only be used with one plate folder. Omit --seg-objects to auto-discover the latest classified file for each plate.");
        }

        var folderResults = new List<HeadlessSegAnnotationImportFolderResult>(folders.Count);
        for (var index = 0; index < folders.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = folders[index];
            // A folder without FullPath is labelled with its 1-based position, e.g. the third
            // folder becomes "Folder 3".
            var plateId = DerivePlateId(folder.FullPath ?? $"Folder {index + 1}");
            progress?.Report($"[{index + 1}/{folders.Count}] Importing SEG annotations for {plateId}...");

            // A blank normalizedPath selects auto-discovery per folder; otherwise the same path is
            // used for every folder.
            var result = string.IsNullOrWhiteSpace(normalizedPath)
                ? _segObjectsAnnotations.ImportLatestClassifiedSegObjects(folder)
                : ImportSegAnnotationsFromSpecifiedPath(folder, normalizedPath);

            // On failure the service's Report text is shown instead of the counts. A result with
            // Success false is recorded rather than thrown, so the loop continues with the next
            // folder.
            progress?.Report(result.Success
                ? $"{plateId}: wrote {result.PointsWritten} point(s) across {result.WellsWritten} well(s)."
                : plateId + ": " + result.Report);

            folderResults.Add(new HeadlessSegAnnotationImportFolderResult(
                folder.FullPath ?? plateId,
                result.SourceFile,
                result.Success,
                result.RowsRead,
                result.PointsWritten,
                result.WellsWritten,
                result.ExistingPointsReplaced,
                result.SkippedRows,
                result.Report));
        }

        // Totals are sums over the per-folder records, and the success count counts only folders
        // whose Success is true.
        return new HeadlessSegAnnotationImportResult(
            folderResults.Count,
            folderResults.Count(r => r.Success),
            folderResults.Sum(r => r.RowsRead),
            folderResults.Sum(r => r.PointsWritten),
            folderResults.Sum(r => r.WellsWritten),
            folderResults.Sum(r => r.ExistingPointsReplaced),
            folderResults.Sum(r => r.SkippedRows),
            normalizedPath,
            folderResults);
    }


    /// <summary>
    /// Converts a model file to ONNX by calling the model conversion service. It resolves the
    /// output and metadata paths, decides whether metadata is mandatory, and works out the input
    /// shape before the call.
    /// </summary>
    public async Task<HeadlessModelConversionResult> ConvertModelAsync(
        string? inputPath,
        string? metadataPath = null,
        string? outputPathOrFolder = null,
        string? kind = null,
        string? inputShape = null,
        int? opsetVersion = null,
        string? pythonRuntimePath = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The input is checked for being blank before it is normalized, and after normalization it
        // must exist as a file.
        if (string.IsNullOrWhiteSpace(inputPath))
            throw new InvalidDataException("Provide a .pth/.pt/.h5/.keras model path.");

        var normalizedInput = NormalizePath(inputPath);
        if (!File.Exists(normalizedInput))
            throw new FileNotFoundException("Model file was not found.", normalizedInput);

        // A blank kind becomes "Auto"; any other value is passed on trimmed.
        var normalizedKind = string.IsNullOrWhiteSpace(kind) ? "Auto" : kind.Trim();
        // The opset defaults to 17 and is clamped to 11..21, so a request of 9 becomes 11 and 25
        // becomes 21.
        var opset = Math.Clamp(opsetVersion ?? 17, 11, 21);
        var output = ResolveModelConversionOutputPath(normalizedInput, outputPathOrFolder);
        // A null from the metadata resolver becomes "", so the request always carries a non-null
        // MetadataPath.
        var resolvedMetadata = ResolveModelConversionMetadataPath(normalizedInput, metadataPath) ?? "";
        var requiresMetadata = RequiresModelConversionMetadata(normalizedInput, normalizedKind);

        if (requiresMetadata && string.IsNullOrWhiteSpace(resolvedMetadata))
            throw new InvalidDataException("Provide the matching training metadata JSON/.meta file before converting this .pth model.");

        ModelConversionMetadataInfo? metadata = null;
        if (!string.IsNullOrWhiteSpace(resolvedMetadata))
        {
            try
            {
                // Any exception from reading the metadata is rewrapped as InvalidDataException
                // that names the file and keeps the original as inner exception.
                metadata = ModelConversionService.TryReadMetadataInfo(resolvedMetadata);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Could not read model metadata '" + resolvedMetadata + "': " + ex.Message, ex);
            }
        }

        // Even with a metadata path, the metadata itself may come back null; in that case only an
        // explicit input shape lets a metadata-requiring model proceed.
        if (requiresMetadata && metadata is null && string.IsNullOrWhiteSpace(inputShape))
            throw new InvalidDataException("The model metadata must provide input dimensions, or --input-shape must be supplied.");

        // The shape is chosen in this order: explicit --input-shape (normalized), then the
        // metadata's InputShape, then "1,3,320,320" when both are absent or null.
        var shape = !string.IsNullOrWhiteSpace(inputShape)
            ? NormalizeInputShape(inputShape)
            : metadata?.InputShape ?? "1,3,320,320";

        progress?.Report("Converting " + Path.GetFileName(normalizedInput) + " to ONNX...");
        // A null Python runtime path is sent as "".
        var result = await _modelConversion.ConvertAsync(new ModelConversionRequest(
            InputPath: normalizedInput,
            OutputOnnxPath: output,
            MetadataPath: resolvedMetadata,
            Kind: normalizedKind,
            InputShape: shape,
            OpsetVersion: opset,
            PythonRuntimePath: pythonRuntimePath ?? ""), progress, cancellationToken).ConfigureAwait(false);

        return new HeadlessModelConversionResult(
            InputPath: normalizedInput,
            OutputOnnxPath: result.OutputOnnxPath,
            OutputMetadataPath: result.OutputMetadataPath,
            MetadataPath: resolvedMetadata,
            Kind: normalizedKind,
            InputShape: shape,
            OpsetVersion: opset,
            ExitCode: result.ExitCode,
            Log: result.Log);
    }

    /// <summary>
    /// Quantizes an existing ONNX model through the conversion service and returns its size, timing
    /// and output-difference figures. It reuses the conversion metadata resolver to find an input
    /// shape.
    /// </summary>
    public async Task<HeadlessModelQuantizationResult> QuantizeModelAsync(
        string? inputOnnxPath,
        string? metadataPath = null,
        string? outputPathOrFolder = null,
        string? inputShape = null,
        int? warmupRuns = null,
        int? benchmarkRuns = null,
        string? pythonRuntimePath = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(inputOnnxPath))
            throw new InvalidDataException("Provide an .onnx model path.");

        var normalizedInput = NormalizePath(inputOnnxPath);
        if (!File.Exists(normalizedInput))
            throw new FileNotFoundException("ONNX model file was not found.", normalizedInput);

        // The extension test ignores case, so ".ONNX" is accepted.
        if (!string.Equals(Path.GetExtension(normalizedInput), ".onnx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Model quantization input must be an .onnx file.");

        var output = ResolveModelQuantizationOutputPath(normalizedInput, outputPathOrFolder);
        var resolvedMetadata = ResolveModelConversionMetadataPath(normalizedInput, metadataPath) ?? "";
        ModelConversionMetadataInfo? metadata = null;
        if (!string.IsNullOrWhiteSpace(resolvedMetadata))
            metadata = ModelConversionService.TryReadMetadataInfo(resolvedMetadata);

        // With no explicit shape and no metadata shape, the shape stays "" instead of falling back
        // to a default.
        var shape = !string.IsNullOrWhiteSpace(inputShape)
            ? NormalizeInputShape(inputShape)
            : metadata?.InputShape ?? "";

        progress?.Report("Quantizing " + Path.GetFileName(normalizedInput) + "...");
        var result = await _modelConversion.QuantizeAsync(new ModelQuantizationRequest(
            InputOnnxPath: normalizedInput,
            OutputOnnxPath: output,
            InputShape: shape,
            WarmupRuns: warmupRuns ?? 5,
            BenchmarkRuns: benchmarkRuns ?? 30,
            PythonRuntimePath: pythonRuntimePath ?? ""), progress, cancellationToken).ConfigureAwait(false);

        // The input and output paths come from the service's result, while the metadata path and
        // shape are the values resolved here.
        return new HeadlessModelQuantizationResult(
            result.InputOnnxPath,
            result.OutputOnnxPath,
            result.ReportPath,
            resolvedMetadata,
            shape,
            result.OriginalSizeBytes,
            result.QuantizedSizeBytes,
            result.OriginalAverageMs,
            result.QuantizedAverageMs,
            result.Speedup,
            result.MaxAbsDiff,
            result.MeanAbsDiff,
            result.RmsDiff,
            result.MeanCosineSimilarity,
            result.ExitCode,
            result.Log);
    }


    /// <summary>
    /// Writes histogram files for each folder in turn, awaiting each export before starting the
    /// next.
    /// </summary>
    public async Task<HeadlessHistogramExportResult> ExportHistogramsAsync(
        IReadOnlyList<string> folderPaths,
        string? outputRootOverride = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var folders = LoadMetadataFolders(folderPaths);
        var results = new List<HeadlessHistogramExportFolderResult>(folders.Count);

        for (var index = 0; index < folders.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = folders[index];
            var folderName = DerivePlateId(folder.FullPath ?? $"Folder {index + 1}");
            // Without an override, each folder gets its own default output root; with one, every
            // folder writes under the same normalized root.
            var outputRoot = string.IsNullOrWhiteSpace(outputRootOverride)
                ? ResolveDefaultOutputRoot(folder)
                : NormalizePath(outputRootOverride);

            // The output root is created before the export runs, so the histogram service receives
            // an existing directory.
            Directory.CreateDirectory(outputRoot);
            progress?.Report($"[{index + 1}/{folders.Count}] Exporting histograms for {folderName}...");

            // A typed progress adapter is made only when the caller supplied progress, and it
            // prefixes each message with the plate id.
            var histogramProgress = progress is null
                ? null
                : new ActionProgress<HistogramProgress>(p => progress.Report(FormatHistogramProgress(folderName, p)));

            var result = await _histogram.ExportAllAsync(folder, outputRoot, histogramProgress, cancellationToken).ConfigureAwait(false);
            results.Add(new HeadlessHistogramExportFolderResult(folder.FullPath ?? folderName, result.FilesWritten, result.OutputDirectory));
        }

        // FilesWritten in the result is the sum over all folders.
        return new HeadlessHistogramExportResult(results.Count, results.Sum(r => r.FilesWritten), results);
    }

    /// <summary>
    /// Exports stitched composites. Settings and folders are loaded synchronously, so a bad JSON
    /// path or folder throws from this call itself rather than faulting the returned task.
    /// </summary>
    public Task<HeadlessStitchedExportResult> ExportStitchesAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var jsonPath = ValidateJsonFile(settingsJsonPath, "Stitched export settings JSON");
        var settings = StitchedExportSettings.Load(jsonPath);
        var folders = LoadMetadataFolders(ResolveSourceFolders(folderPaths, settings.ExportedFrom));

        // Passing the token to Task.Run means an already-cancelled token yields a cancelled task
        // without running the loop.
        return Task.Run(() =>
        {
            var folderResults = new List<HeadlessStitchedExportFolderResult>(folders.Count);

            for (var index = 0; index < folders.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = folders[index];
                var folderName = DerivePlateId(folder.FullPath ?? $"Folder {index + 1}");
                var outputRoot = ResolveConfiguredOutputRoot(settings, folder);
                // folder.XDCE is cast to XDCE_ImageGroup for each selection. Each Resolve call
                // receives that field from every image in the plate and returns the set the
                // settings ask for; a non-group XDCE throws InvalidCastException.
                var wavelengths = settings.ResolveWavelengths(((XDCE_ImageGroup)folder.XDCE).Images.Select(image => image.wavelength));
                var fovs = settings.ResolveFovs(((XDCE_ImageGroup)folder.XDCE).Images.Select(image => image.FOV));
                var wells = settings.ResolveWells(((XDCE_ImageGroup)folder.XDCE).Images.Select(image => image.WellLabel));
                var rows = settings.ResolveRows(((XDCE_ImageGroup)folder.XDCE).Images.Select(image => image.RowNumber));
                var columns = settings.ResolveColumns(((XDCE_ImageGroup)folder.XDCE).Images.Select(image => image.ColNumber));

                progress?.Report($"[{index + 1}/{folders.Count}] Exporting stitched composites for {folderName}...");
                var stitchProgress = progress is null
                    ? null
                    : new ActionProgress<StitchedExportProgress>(p => progress.Report(FormatStitchedProgress(folderName, p)));

                // The same settings object drives every folder; only the output root and the
                // resolved selections vary per plate.
                var files = _stitched.ExportPlateStitches(
                    folder,
                    wavelengths,
                    fovs,
                    wells,
                    settings.TimeSeriesOrder,
                    outputRoot,
                    settings.TileSize,
                    settings.ImageExtension,
                    stitchProgress,
                    cancellationToken,
                    settings.DrawRectangles,
                    rows,
                    columns,
                    settings.MaxImagesPerMontage,
                    settings.BuildEncodeParams());

                // The file count per folder is the size of the list ExportPlateStitches returns.
                folderResults.Add(new HeadlessStitchedExportFolderResult(folder.FullPath ?? folderName, files.Count, files));
            }

            return new HeadlessStitchedExportResult(folderResults.Count, folderResults.Sum(r => r.FilesWritten), settings, folderResults);
        }, cancellationToken);
    }

    /// <summary>
    /// Exports raft crops per folder on a worker thread after synchronously loading settings and
    /// folders, so setup errors throw directly from this call.
    /// </summary>
    public Task<HeadlessRaftExportResult> ExportRaftsAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var jsonPath = ValidateJsonFile(settingsJsonPath, "Raft export settings JSON");
        var settings = RaftExportSettings.Load(jsonPath);
        var folders = LoadMetadataFolders(ResolveSourceFolders(folderPaths, settings.ExportedFrom));

        return Task.Run(() =>
        {
            var folderResults = new List<HeadlessRaftExportFolderResult>(folders.Count);
            for (var index = 0; index < folders.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = folders[index];
                var folderName = DerivePlateId(folder.FullPath ?? $"Folder {index + 1}");
                progress?.Report($"[{index + 1}/{folders.Count}] Exporting raft crops for {folderName}...");

                var raftProgress = progress is null
                    ? null
                    : new ActionProgress<RaftExportProgress>(p => progress.Report(FormatRaftExportProgress(folderName, p)));

                // Display parameters are resolved from this single folder, so each plate uses its
                // own display settings.
                var result = _raftExport.ExportRafts(folder, settings, ResolveDisplayParams(new[] { folder }), raftProgress, cancellationToken);
                folderResults.Add(new HeadlessRaftExportFolderResult(folder.FullPath ?? folderName, result.FilesWritten, result.OutputDirectory));
            }

            return new HeadlessRaftExportResult(folderResults.Count, folderResults.Sum(r => r.FilesWritten), settings, folderResults);
        }, cancellationToken);
    }

    /// <summary>
    /// Exports images per folder on a worker thread, using the same synchronous setup as the
    /// stitched and raft exports.
    /// </summary>
    public Task<HeadlessImageExportResult> ExportImagesAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var jsonPath = ValidateJsonFile(settingsJsonPath, "Image export settings JSON");
        var settings = ImageExportSettings.Load(jsonPath);
        var folders = LoadMetadataFolders(ResolveSourceFolders(folderPaths, settings.ExportedFrom));

        return Task.Run(() =>
        {
            var folderResults = new List<HeadlessImageExportFolderResult>(folders.Count);
            for (var index = 0; index < folders.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = folders[index];
                var folderName = DerivePlateId(folder.FullPath ?? $"Folder {index + 1}");
                progress?.Report($"[{index + 1}/{folders.Count}] Exporting images for {folderName}...");

                var imageProgress = progress is null
                    ? null
                    : new ActionProgress<ImageExportProgress>(p => progress.Report(FormatImageExportProgress(folderName, p)));

                // Every folder is exported with ImageExportSchedulingMode.Auto and its own display
                // parameters.
                var result = _imageExport.ExportImages(folder, settings, ResolveDisplayParams(new[] { folder }), imageProgress, cancellationToken, ImageExportSchedulingMode.Auto);
                folderResults.Add(new HeadlessImageExportFolderResult(folder.FullPath ?? folderName, result.FilesWritten, result.OutputDirectory));
            }

            return new HeadlessImageExportResult(folderResults.Count, folderResults.Sum(r => r.FilesWritten), settings, folderResults);
        }, cancellationToken);
    }

    /// <summary>
    /// Compiles SEG analysis folders into one output folder, turning on every compile and copy
    /// flag. Supplemental files are copied afterwards only when asked.
    /// </summary>
    public HeadlessSegCompilationResult CompileSeg(
        IReadOnlyList<string> inputPaths,
        string? outputFolder = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        bool copySupplementalFiles = false)
    {
        var segFolders = ResolveSegAnalysisFolders(inputPaths);
        // An empty resolved folder list is rejected before validation or any output directory is
        // created.
        if (segFolders.Count < 1)
            throw new InvalidOperationException("SEG compilation needs at least one analysis folder.");

        // The compilation service's validation must allow the folder set; its message is embedded
        // in the exception when it does not.
        var (allowed, message) = _compilation.ValidateSegCompilation(segFolders);
        if (!allowed)
            throw new InvalidDataException("SEG compile rejected: " + message);

        var resolvedOutput = ResolveCompilationOutputFolder(outputFolder);
        // The output folder is created before compiling so that SegCompiler writes into an
        // existing directory.
        Directory.CreateDirectory(resolvedOutput);

        if (progress is not null)
            progress.Report($"SEG compile started for {segFolders.Count} analysis folder(s).");

        // The bridge adapts the string progress and token into the Worker that SegCompiler
        // expects; the using declaration disposes it when the method ends.
        using var workerBridge = new FormMainCompilationProgressBridge(progress, cancellationToken);
        var result = SegCompiler.Compile(new FIVE_Tools_Main.FIVE.SegCompilationRequest
        {
            OutputFolder = resolvedOutput,
            CompileCell = true,
            CompileAgg = true,
            CompileDI = true,
            CompileSpots = true,
            CopyHistograms = true,
            SegFolders = segFolders
        }, workerBridge.Worker);

        // A cancellation requested while Compile ran throws here, so no supplemental files are
        // copied and no result is returned.
        cancellationToken.ThrowIfCancellationRequested();
        // copySupplementalFiles defaults to false, which reports zero copied files.
        var copiedSupplemental = copySupplementalFiles
            ? CopySegSupplementalFiles(segFolders, resolvedOutput, progress, cancellationToken)
            : 0;

        if (progress is not null)
            progress.Report("SEG compile finished. Output: " + resolvedOutput);

        // The file paths and histogram count are whatever SegCompiler reported for the compiled
        // outputs.
        return new HeadlessSegCompilationResult(
            segFolders.Count,
            resolvedOutput,
            result.CellFilePath,
            result.AggFilePath,
            result.DIFilePath,
            result.SpotsFilePath,
            result.HistogramFilesCopied,
            copiedSupplemental);
    }


}
