/*
 * Turns a command-line argument list into a single headless tool call and reports the outcome as
 * one JSON object on stdout. Main first lets the path probe, the upload smoke tests, the
 * time-point commands and the MCP hosts claim the arguments. Otherwise Parse builds a CliRequest,
 * and Main dispatches on its command to a HeadlessToolRunner method. Parse reads the options in
 * one pass, expands folder-list files, enforces per-command requirements and makes every path
 * absolute before any work starts. Progress goes to stderr through ConsoleProgress. Dispatched
 * commands finish with exit code 0 on success, 1 on error or 2 on cancellation, each with a JSON
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FiveAvalonia.Cli.Mcp;
using FiveAvalonia.Services;
using FIVE.VelveRia;
using static CoreImageLoader.ExceptionHelper;

namespace FiveAvalonia.Cli;

/// <summary>
/// Holds only static state: two constants and the shared JsonOptions. Every method is a pure helper
/// of Main or Parse, apart from the console and upload side effects each one states.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The number of seconds RunIssueUploadSmoke lets the upload queue drain. The value is echoed
    /// in that result as flushSeconds. The usage line for issue-upload-smoke states the same number
    /// in its own text, so both must change together.
    /// </summary>
    private const int IssueUploadSmokeFlushSeconds = 7;

    /// <summary>
    /// The highest user-facing wavelength number. ParseOptionalWavelength and
    /// ParseRequiredWavelength reject anything above it and quote it in their error text, so
    /// raising it widens the accepted range for every wavelength option at once.
    /// </summary>
    private const int MaxSupportedWavelength = 8;

    /// <summary>
    /// Returns the process exit code. A delegated host returns its own code. Plain help gives 0,
    /// and help with --json-only gives 1. Dispatched commands give 0 on success, 1 on any other
    /// exception and 2 on cancellation. The checks run in a fixed order, so a first argument
    /// claimed by an earlier branch never reaches Parse or the command switch.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Tracing, exception upload and the global handlers are set up before anything else.
        // Failures in the probe, the diagnostics or the native loading below are therefore
        // recorded too.
        InitPersistentTraceLog("FiveAvalonia.Cli");
        InitExceptionUploadFromConfig(null, "FiveAvalonia.Cli");
        InitGlobalExceptionHandlers(null);

        // A probe child invocation is recognised and completed before native libraries load, and
        // its exit code is passed straight back.
        if (PathProbe.TryRunChild(args, out var probeExitCode))
        {
            return probeExitCode;
        }

        // The upload smoke tests run before OpenCvSharpNativeLoader.Initialize. They can still
        // report on the upload path even when the native image libraries would fail to load.
        if (TryRunDiagnostics(args, out var diagnosticsExitCode))
        {
            return diagnosticsExitCode;
        }

        // Loads the native OpenCV bindings. The time-point, MCP and Parse paths below may all
        // process images, so this call has to come first.
        OpenCvSharpNativeLoader.Initialize();

        // Time-point commands use their own parser and receive the whole array, command word
        // included. The MCP hosts below get the array with the command word removed by Skip(1).
        if (args.Length > 0 &&
            (args[0].Equals("timepoint-wizard", StringComparison.OrdinalIgnoreCase) ||
             args[0].Equals("timepoint-measure", StringComparison.OrdinalIgnoreCase) ||
             args[0].Equals("timepoint-run", StringComparison.OrdinalIgnoreCase)))
        {
            return await TimePointCommands.RunAsync(args).ConfigureAwait(false);
        }

        if (args.Length > 0 && McpServerHost.IsServeCommand(args[0]))
        {
            return await McpServerHost.RunAsync(args.Skip(1).ToArray()).ConfigureAwait(false);
        }

        if (args.Length > 0 && LiveMcpServerHost.IsSetupCommand(args[0]))
        {
            // Setup only prints registration snippets and returns synchronously, so there is
            // nothing to await.
            return LiveMcpServerHost.PrintSetup(args.Skip(1).ToArray());
        }

        if (args.Length > 0 && LiveMcpServerHost.IsServeCommand(args[0]))
        {
            return await LiveMcpServerHost.RunAsync(args.Skip(1).ToArray()).ConfigureAwait(false);
        }

        // --json-only (alias --json): when no command is given, the usage text goes to stderr and
        // stdout carries only a structured error object.
        var jsonOnly = args.Any(a => string.Equals(a, "--json-only", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(a, "--json", StringComparison.OrdinalIgnoreCase));

        // Help is recognised here only in first position; help later in the list is handled inside
        // Parse. Example: "help --json" prints usage to stderr, writes the failure object to
        // stdout and returns 1, so stdout still holds exactly one JSON object. Plain "help" prints
        // usage to stdout and returns 0.
        if (args.Length == 0 || IsHelp(args[0]))
        {
            PrintUsage(jsonOnly ? Console.Error : Console.Out);
            if (jsonOnly)
            {
                Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = "No command given. See usage on stderr." }, JsonOptions));
            }
            return jsonOnly ? 1 : 0;
        }

        try
        {
            // Parse throws ArgumentException for an unknown command, a bad option value or a
            // missing required input. The general catch below turns that into usage on stderr plus
            // a failure object on stdout, with exit code 1.
            var request = Parse(args);
            using var cts = new CancellationTokenSource();
            // Setting e.Cancel to true keeps the process alive on Ctrl+C. The token can then
            // unwind the running work, and the OperationCanceledException handler still prints its
            // JSON. A second Ctrl+C calls Cancel again, which has no further effect on an already
            // cancelled source.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cts.Cancel();
                Console.Error.WriteLine("Cancellation requested...");
            };

            // One runner and one progress sink serve the single command of this invocation;
            // nothing is shared between runs.
            var runner = new HeadlessToolRunner();
            var progress = new ConsoleProgress();

            // Each arm returns an anonymous object whose command field is the canonical name,
            // whatever alias was typed. success is written as true because any failure throws
            // instead, and the runner's result is nested under result. segmentation-spot-preview
            // uses Single() on the folders, so more or fewer than one folder throws. Without
            // --spot-options it builds default options with only the second field set. Advanced
            // settings are parsed only in the two settings-create arms. The default arm throws the
            // same unknown-command error that Parse uses.
            object result = request.Command switch
            {
                "batch-segmentation" or "batch-seg" or "seg" => new
                {
                    command = "batch-segmentation",
                    success = true,
                    settingsJson = request.SettingsJson,
                    folders = request.Folders,
                    result = await runner.RunBatchSegmentationAsync(request.Folders, request.SettingsJson, progress, cts.Token).ConfigureAwait(false)
                },
                "batch-degeneration-index" or "batch-di" or "di" => new
                {
                    command = "batch-degeneration-index",
                    success = true,
                    settingsJson = request.SettingsJson,
                    folders = request.Folders,
                    result = await runner.RunBatchDegenerationIndexAsync(request.Folders, request.SettingsJson, progress, cts.Token).ConfigureAwait(false)
                },
                "segmentation-spot-preview" => new
                {
                    command = "segmentation-spot-preview",
                    success = true,
                    result = await runner.PreviewSpotTuningAsync(
                        request.Folders.Single(),
                        request.SettingsJson,
                        request.OutputFolder,
                        request.SpotOptionsPath != null
                            ? (JsonSerializer.Deserialize<SpotTuningOptions>(
                                   File.ReadAllText(request.SpotOptionsPath),
                                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                               ?? throw new ArgumentException("Spot options JSON cannot be null."))
                            : new SpotTuningOptions(null, "all", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null),
                        progress,
                        cts.Token).ConfigureAwait(false)
                },
                "segmentation-preview" or "preview-segmentation" or "seg-preview" => new
                {
                    command = "segmentation-preview",
                    success = true,
                    settingsJson = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    folders = request.Folders,
                    result = await runner.PreviewSegmentationAsync(
                        request.Folders,
                        request.SettingsJson,
                        request.OutputFolder,
                        request.SegmentationPreviewObjectThreshold,
                        request.SegmentationObjectWavelength,
                        request.SegmentationCropWidth,
                        request.SegmentationMinArea,
                        request.SegmentationMaxArea,
                        request.SegmentationMaxOverlap,
                        request.SegmentationMaxHeightWidthRatio,
                        request.SegmentationCollarPixels,
                        request.CellMaskWavelength,
                        request.CellMaskThreshold,
                        request.MinimumForegroundAboveBackground,
                        request.SpotWavelength,
                        request.SpotName,
                        request.SpotMinArea,
                        request.SpotMaxArea,
                        request.SpotThreshold,
                        request.ModelInputPath,
                        request.ModelMetadataPath,
                        request.PreferredPreviewField,
                        progress,
                        cts.Token,
                        request.SegmentationMode,
                        request.AdaptiveBackground,
                        request.SplittingAlgorithm,
                        request.NucleusAdjustment,
                        request.CollarAdjustment).ConfigureAwait(false)
                },
                "degeneration-index-preview" or "preview-degeneration-index" or "di-preview" or "preview-di" => new
                {
                    command = "degeneration-index-preview",
                    success = true,
                    settingsJson = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    folders = request.Folders,
                    result = await runner.PreviewDegenerationIndexAsync(
                        request.Folders,
                        request.SettingsJson,
                        request.OutputFolder,
                        request.SegmentationObjectWavelength,
                        request.SegmentationPreviewObjectThreshold,
                        request.SegmentationCropWidth,
                        request.SegmentationMinArea,
                        request.SegmentationMaxArea,
                        request.SegmentationMaxOverlap,
                        request.DiFragmentedCompactnessThresh,
                        request.DiMaxAreaBounding,
                        request.DiMinPerimeterDensity,
                        request.DiSliceModulusFactorPreBin,
                        request.PreferredPreviewField,
                        progress,
                        cts.Token).ConfigureAwait(false)
                },
                "segmentation-settings-create" or "create-segmentation-settings" or "seg-settings-create" or "segmentation-settings-json" => new
                {
                    command = "segmentation-settings-create",
                    success = true,
                    settingsJson = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    result = runner.CreateSegmentationSettingsJson(
                        request.SettingsJson,
                        request.OutputFolder,
                        new SegmentationSettingsCreatorOptions(
                            request.SegmentationCropWidth,
                            request.SegmentationMinArea,
                            request.SegmentationMaxArea,
                            request.SegmentationMaxOverlap,
                            request.SegmentationMaxHeightWidthRatio,
                            request.SegmentationObjectWavelength,
                            request.SegmentationPreviewObjectThreshold,
                            request.SegmentationCollarPixels,
                            request.CellMaskWavelength,
                            request.CellMaskThreshold,
                            request.SpotWavelength,
                            request.SpotName,
                            request.SpotMinArea,
                            request.SpotMaxArea,
                            request.SpotThreshold,
                            request.UseFillCloseEllipses,
                            request.SegmentationOutputFormat,
                            null,
                            null,
                            request.MinimumForegroundAboveBackground,
                            BuildSegmentationAdvancedSettings(request.AdvancedSettings),
                            request.SegmentationMode,
                            request.SegmentationObjectName,
                            request.ModelInputPath,
                            request.ModelMetadataPath,
                            null,
                            null,
                            null,
                            null,
                            request.SplittingAlgorithm,
                            request.NucleusAdjustment,
                            request.CollarAdjustment),
                        progress,
                        cts.Token)
                },
                "degeneration-index-settings-create" or "di-settings-create" or "create-di-settings" or "di-settings-json" => new
                {
                    command = "degeneration-index-settings-create",
                    success = true,
                    settingsJson = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    result = runner.CreateDegenerationIndexSettingsJson(
                        request.SettingsJson,
                        request.OutputFolder,
                        new DegenerationIndexSettingsCreatorOptions(
                            request.SegmentationCropWidth,
                            request.SegmentationMinArea,
                            request.SegmentationMaxArea,
                            request.SegmentationMaxOverlap,
                            request.SegmentationObjectWavelength,
                            request.SegmentationPreviewObjectThreshold,
                            request.DiFragmentedCompactnessThresh,
                            request.DiMaxAreaBounding,
                            request.DiMinPerimeterDensity,
                            request.DiSliceModulusFactorPreBin,
                            request.SegmentationOutputFormat,
                            BuildDegenerationIndexAdvancedSettings(request.AdvancedSettings)),
                        progress,
                        cts.Token)
                },
                "incarta-to-seg" or "convert-incarta" or "incarta-protocol-to-seg" => new
                {
                    command = "incarta-to-seg",
                    success = true,
                    protocolPath = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    result = runner.ConvertIncartaProtocolToSeg(request.SettingsJson, request.OutputFolder, request.PixelSizeUm, progress, cts.Token)
                },
                "create-wavelength-settings" or "wavelength-settings" or "wv-settings" => new
                {
                    command = "create-wavelength-settings",
                    success = true,
                    folder = request.Folders.FirstOrDefault(),
                    outputFolder = request.OutputFolder,
                    result = (object)runner.RunWavelengthOp(request.Folders.FirstOrDefault() ?? "", request.SettingsJson, request.OutputFolder, progress, cts.Token)
                },
                "annotation-export" or "annotations" or "export-annotations" => new
                {
                    command = "annotation-export",
                    success = true,
                    settingsJson = request.SettingsJson,
                    folders = request.Folders,
                    result = runner.ExportAnnotations(request.Folders, request.SettingsJson, progress, cts.Token)
                },
                "import-seg-annotations" or "import-seg-annos" or "seg-annotations" or "seg-annos" => new
                {
                    command = "import-seg-annotations",
                    success = true,
                    segObjectsPath = request.SegObjectsPath,
                    folders = request.Folders,
                    result = runner.ImportSegAnnotations(request.Folders, request.SegObjectsPath, progress, cts.Token)
                },
                "model-conversion" or "convert-model" or "model-to-onnx" or "keras-to-onnx" or
                "pth-to-onnx" or "pt-to-onnx" or "h5-to-onnx" => new
                {
                    command = "model-conversion",
                    success = true,
                    inputPath = request.ModelInputPath,
                    metadataPath = request.ModelMetadataPath,
                    outputPath = request.OutputFolder,
                    result = await runner.ConvertModelAsync(request.ModelInputPath, request.ModelMetadataPath, request.OutputFolder, request.ModelKind, request.InputShape, request.OpsetVersion, request.PythonRuntimePath, progress, cts.Token).ConfigureAwait(false)
                },
                "model-quantization" or "quantize-model" or "quantize-onnx" or "onnx-quantize" => new
                {
                    command = "model-quantization",
                    success = true,
                    inputPath = request.ModelInputPath,
                    metadataPath = request.ModelMetadataPath,
                    outputPath = request.OutputFolder,
                    result = await runner.QuantizeModelAsync(request.ModelInputPath, request.ModelMetadataPath, request.OutputFolder, request.InputShape, request.WarmupRuns, request.BenchmarkRuns, request.PythonRuntimePath, progress, cts.Token).ConfigureAwait(false)
                },
                "histogram-export" or "hist" or "histograms" => new
                {
                    command = "histogram-export",
                    success = true,
                    outputFolder = request.OutputFolder,
                    folders = request.Folders,
                    result = await runner.ExportHistogramsAsync(request.Folders, request.OutputFolder, progress, cts.Token).ConfigureAwait(false)
                },
                "stitching-export" or "stitch" or "stitching" => new
                {
                    command = "stitching-export",
                    success = true,
                    settingsJson = request.SettingsJson,
                    folders = request.Folders,
                    result = await runner.ExportStitchesAsync(request.Folders, request.SettingsJson, progress, cts.Token).ConfigureAwait(false)
                },
                "raft-export" or "export-rafts" or "rafts" => new
                {
                    command = "raft-export",
                    success = true,
                    settingsJson = request.SettingsJson,
                    folders = request.Folders,
                    result = await runner.ExportRaftsAsync(request.Folders, request.SettingsJson, progress, cts.Token).ConfigureAwait(false)
                },
                "image-export" or "export-image" or "images" => new
                {
                    command = "image-export",
                    success = true,
                    settingsJson = request.SettingsJson,
                    folders = request.Folders,
                    result = await runner.ExportImagesAsync(request.Folders, request.SettingsJson, progress, cts.Token).ConfigureAwait(false)
                },
                "five-layout-mixplan" or "fiv-layout-mixplan" or "layout-mixplan" => new
                {
                    command = "five-layout-mixplan",
                    success = true,
                    settingsJson = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    randomize = request.LayoutRandomizeOrdered,
                    result = runner.BuildFiveLayoutMixPlan(request.SettingsJson, request.OutputFolder, request.LayoutRandomizeOrdered, progress, cts.Token)
                },
                "five-layout-export" or "fiv-layout-export" or "layout-export" => new
                {
                    command = "five-layout-export",
                    success = true,
                    settingsJson = request.SettingsJson,
                    outputFolder = request.OutputFolder,
                    randomize = request.LayoutRandomizeOrdered,
                    overwrite = request.Overwrite,
                    result = runner.ExportFiveLayoutArrangement(request.SettingsJson, request.OutputFolder, request.LayoutRandomizeOrdered, request.Overwrite, progress, cts.Token)
                },
                "compile-seg" or "compile-segmentation" or "seg-compile" => new
                {
                    command = "compile-seg",
                    success = true,
                    outputFolder = request.OutputFolder,
                    copySupplemental = request.CopySupplemental,
                    folders = request.Folders,
                    result = runner.CompileSeg(request.Folders, request.OutputFolder, progress, cts.Token, request.CopySupplemental)
                },
                "compile-incarta" or "incarta-compile" => new
                {
                    command = "compile-incarta",
                    success = true,
                    outputFolder = request.OutputFolder,
                    folders = request.Folders,
                    result = runner.CompileIncarta(request.Folders, request.OutputFolder, progress, cts.Token)
                },
                "convert-ome-tiff" or "ome-tiff-convert" or "convert-czi" or "split-ome-tiff" or "convert-cellomics" or "convert-plate" => new
                {
                    command = "convert-plate",
                    success = true,
                    folders = request.Folders,
                    results = ConvertOmeTiffPlates(request.Folders, request.OutputFolder, request.PixelSizeUm, progress, cts.Token)
                },
                "tecan" or "decode-tecan" or "tecan-decode" => new
                {
                    command = "tecan-decode",
                    success = true,
                    inputFile = request.InputFilePath,
                    outputFolder = request.OutputFolder,
                    result = runner.DecodeTecan(request.InputFilePath, request.OutputFolder, progress, cts.Token)
                },
                "find-plates" or "traverse-plates" or "plate-traverse" or "plates" => new
                {
                    command = "plate-traverse",
                    success = true,
                    roots = request.Folders,
                    prefix = request.Prefix,
                    raftsOnly = request.RaftsOnly,
                    onlyWithAnalysis = request.OnlyWithAnalysis,
                    result = runner.TraversePlates(
                        request.Folders,
                        request.Prefix ?? "",
                        request.RaftsOnly,
                        request.OnlyWithAnalysis,
                        request.CreatedAfterUtc,
                        request.CreatedBeforeUtc,
                        request.ModifiedAfterUtc,
                        request.ModifiedBeforeUtc,
                        request.MaxDepth,
                        request.OutputFolder,
                        progress,
                        cts.Token)
                },
                "run-apres" or "open-apres" or "apres" =>
                    await RunOpenApresCommandAsync(runner, request, progress, cts.Token).ConfigureAwait(false),
                "exception-smoke" or "exception-upload-smoke" => RunExceptionUploadSmoke(),
                "issue-report-smoke" or "report-issue-smoke" or "issue-upload-smoke" => RunIssueUploadSmoke(),
                _ => throw new ArgumentException($"Unknown command '{request.Command}'.")
            };

            // JsonOptions writes indented output and omits null members. Options the user never
            // set, which stay null in CliRequest, therefore drop out of the summary instead of
            // appearing as null.
            var json = JsonSerializer.Serialize(result, JsonOptions);
            Console.Out.WriteLine(json);
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets exit code 2, so scripts can tell a user abort from a failure (1).
            // A single failure object is still written to stdout.
            Console.Error.WriteLine("Canceled.");
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = "Canceled." }, JsonOptions));
            return 2;
        }
        catch (Exception ex)
        {
            // The exception goes through the same logging and upload path as unhandled ones before
            // its message is shown.
            ExceptionHelper.LogException(ex);
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine();
            // Usage goes to stderr, so stdout carries only the failure object below.
            PrintUsage(Console.Error);
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = ex.Message }, JsonOptions));
            return 1;
        }
    }

    /// <summary>
    /// OpenApresAsync reports failure through result.Success instead of throwing. This wrapper
    /// turns a false Success into InvalidOperationException, which sends it through Main's general
    /// catch: exit code 1, the message on stderr and the standard failure object. A returned object
    /// therefore only ever has success set to true.
    /// </summary>
    private static async Task<object> RunOpenApresCommandAsync(HeadlessToolRunner runner, CliRequest request, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var result = await runner.OpenApresAsync(
            request.Folders,
            request.PlateSearchRoots,
            request.OutputFolder,
            request.ApresExecutablePath,
            request.MaxDepth,
            progress,
            cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }

        return new
        {
            command = "open-apres",
            success = result.Success,
            plates = request.Folders,
            searchRoots = request.PlateSearchRoots,
            result
        };
    }

    /// <summary>
    /// Converts each plate in the order given and returns one result per plate. A throw from any
    /// conversion ends the loop, and Main then reports only that error. Without --output each plate
    /// uses the converter's default folder. With one plate the output path is used as-is. With
    /// several, each plate gets a subfolder named after it plus "_Five". Example: plates D:\A and
    /// D:\B with output E:\Out go to E:\Out\A_Five and E:\Out\B_Five.
    /// </summary>
    private static List<OmeTiffConversionResult> ConvertOmeTiffPlates(IReadOnlyList<string> folders, string? outputFolder, double? pixelSizeUm, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var results = new List<OmeTiffConversionResult>();
        foreach (var folder in folders)
        {
            // Trailing separators are removed so that Path.GetFileName returns the plate's own
            // name. For "D:\Plates\P1\" it would otherwise return no name, and the destination
            // would be just "_Five".
            var plateFolder = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destination = outputFolder == null
                ? OmeTiffConverter.DefaultOutputFolder(plateFolder)
                : folders.Count == 1
                    ? outputFolder
                    : Path.Combine(outputFolder, Path.GetFileName(plateFolder) + "_Five");
            // The optional --pixel-size-um value is passed unchanged to both pixel-size parameters
            // of the converter.
            results.Add(OmeTiffConverter.Convert(plateFolder, destination, progress, cancellationToken, 8, pixelSizeUm, pixelSizeUm));
        }

        return results;
    }

    /// <summary>
    /// Returns true when it handled the arguments, with exitCode already set; returns false with
    /// exitCode 0 for any other command. The first argument is trimmed and lower-cased, so "
    /// Exception-Smoke " matches. A smoke result whose success is false still exits with 0; only a
    /// thrown exception gives 1.
    /// </summary>
    private static bool TryRunDiagnostics(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || !IsDiagnosticsCommand(args[0].Trim().ToLowerInvariant()))
        {
            return false;
        }

        var command = args[0].Trim().ToLowerInvariant();
        try
        {
            object result = command switch
            {
                "exception-upload-smoke" or "exception-smoke" => RunExceptionUploadSmoke(),
                "issue-upload-smoke" or "issue-report-smoke" or "report-issue-smoke" => RunIssueUploadSmoke(),
                _ => throw new ArgumentException($"Unknown command '{command}'.")
            };
            // The result is printed in the same JSON format Main uses, so callers parse smoke
            // output the same way as command output.
            Console.Out.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogException(ex);
            Console.Error.WriteLine(ex.Message);
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = ex.Message }, JsonOptions));
            exitCode = 1;
            return true;
        }
    }

    /// <summary>
    /// Logs one synthetic exception whose message is a UTC-timestamp marker, so the uploaded record
    /// can be found later. It then waits up to 15 seconds for the upload queue to drain and reads
    /// the helper's status properties to judge the outcome.
    /// </summary>
    private static object RunExceptionUploadSmoke()
    {
        var marker = $"FIVE_EXCEPTION_SMOKE_{DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}";
        ExceptionHelper.LogException(new InvalidOperationException(marker));
        ExceptionHelper.FlushExceptionUpload(TimeSpan.FromSeconds(15));

        var localPath = ExceptionHelper.ExceptionUploadLocalPath;
        var localFallbackWritten = File.Exists(localPath);
        var configured = ExceptionHelper.ExceptionUploadConfigured;
        var remoteWriteSucceeded = ExceptionHelper.ExceptionUploadLastRemoteWriteSucceeded;
        var status = ExceptionHelper.ExceptionUploadLastStatus;
        // Success requires the local fallback file to exist. When upload is configured, the last
        // remote write must also have succeeded. Unconfigured upload with a written local file
        // counts as success. Example: file present, configured, remote write failed gives an error
        // carrying the helper's last status text. A missing file gives the fallback error whatever
        // the remote state.
        var error = localFallbackWritten
            ? configured && !remoteWriteSucceeded
                ? $"Exception upload smoke did not complete the Azure write. {status}"
                : null
            : "Exception upload smoke did not write the local fallback file.";

        // The local path, target and status text go through IssueReportBuilder.RedactPath before
        // they reach the printed JSON.
        return new
        {
            command = "exception-upload-smoke",
            success = string.IsNullOrWhiteSpace(error),
            error,
            marker,
            localFallbackPath = IssueReportBuilder.RedactPath(localPath),
            localFallbackWritten,
            configured,
            remoteWriteSucceeded,
            target = IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadTarget),
            status = IssueReportBuilder.RedactPath(status)
        };
    }

    /// <summary>
    /// Follows the same pattern as the exception smoke, but logs a synthetic Suggestion issue
    /// report and flushes for IssueUploadSmokeFlushSeconds. The stopwatch spans building, logging
    /// and the flush, so elapsedMs shows how much of the wait was used.
    /// </summary>
    private static object RunIssueUploadSmoke()
    {
        var stopwatch = Stopwatch.StartNew();
        var marker = $"FIVE_ISSUE_SMOKE_{DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}";
        // CI run variables are read when present. Each missing one becomes an empty string and is
        // shown as "(local)" in the details text. The exception is the actor, which falls back to
        // the current OS user name.
        var runId = Environment.GetEnvironmentVariable("GITHUB_RUN_ID") ?? "";
        var runAttempt = Environment.GetEnvironmentVariable("GITHUB_RUN_ATTEMPT") ?? "";
        var workflow = Environment.GetEnvironmentVariable("GITHUB_WORKFLOW") ?? "";
        var refName = Environment.GetEnvironmentVariable("GITHUB_REF_NAME") ?? "";
        var sha = Environment.GetEnvironmentVariable("GITHUB_SHA") ?? "";
        var actor = Environment.GetEnvironmentVariable("GITHUB_ACTOR") ?? "";
        // isCi is true only when GITHUB_ACTIONS equals "true", ignoring case. It selects the
        // reporter name passed to LogIssueReport below.
        var isCi = string.Equals(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"), "true", StringComparison.OrdinalIgnoreCase);
        var details = string.Join(Environment.NewLine, new[]
        {
            "Automated GitHub Actions Report Issue smoke test.",
            "This is a synthetic Suggestion used to verify the FiveStorage issue-report upload path.",
            $"Marker: {marker}",
            $"Workflow: {(string.IsNullOrWhiteSpace(workflow) ? "(local)" : workflow)}",
            $"RunId: {(string.IsNullOrWhiteSpace(runId) ? "(local)" : runId)}",
            $"RunAttempt: {(string.IsNullOrWhiteSpace(runAttempt) ? "(local)" : runAttempt)}",
            $"Ref: {(string.IsNullOrWhiteSpace(refName) ? "(local)" : refName)}",
            $"Sha: {(string.IsNullOrWhiteSpace(sha) ? "(local)" : sha)}",
            $"Actor: {(string.IsNullOrWhiteSpace(actor) ? Environment.UserName : actor)}"
        });

        // The details text is passed twice, as both of the final two arguments of LogIssueReport.
        ExceptionHelper.LogIssueReport(
            "Suggestion",
            isCi ? "GitHub Actions Smoke Test" : Environment.UserName,
            "actions@smoke-test.example",
            details,
            details);
        ExceptionHelper.FlushExceptionUpload(TimeSpan.FromSeconds(IssueUploadSmokeFlushSeconds));
        // The stopwatch stops right after the flush returns, so the status read below is not
        // timed.
        stopwatch.Stop();

        var localPath = ExceptionHelper.ExceptionUploadLocalPath;
        var localFallbackWritten = File.Exists(localPath);
        var configured = ExceptionHelper.ExceptionUploadConfigured;
        var remoteWriteSucceeded = ExceptionHelper.ExceptionUploadLastRemoteWriteSucceeded;
        var status = ExceptionHelper.ExceptionUploadLastStatus;
        // This is the same success rule as the exception smoke: a local fallback file is required,
        // and a successful remote write is also required when upload is configured.
        var error = localFallbackWritten
            ? configured && !remoteWriteSucceeded
                ? $"Issue upload smoke did not complete the Azure write. {status}"
                : null
            : "Issue upload smoke did not write the local fallback file.";

        return new
        {
            command = "issue-upload-smoke",
            success = string.IsNullOrWhiteSpace(error),
            error,
            marker,
            issueType = "Suggestion",
            elapsedMs = stopwatch.ElapsedMilliseconds,
            flushSeconds = IssueUploadSmokeFlushSeconds,
            localFallbackPath = IssueReportBuilder.RedactPath(localPath),
            localFallbackWritten,
            configured,
            remoteWriteSucceeded,
            target = IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadTarget),
            status = IssueReportBuilder.RedactPath(status)
        };
    }

    /// <summary>
    /// Builds a CliRequest in one left-to-right pass. Value options take the next element through
    /// RequireValue, which advances i; flags do not. A repeated single-valued option keeps its last
    /// value, while --folder, --root and --advanced-setting accumulate. Unrecognised arguments are
    /// treated as positionals and placed by command-specific rules. After the loop come the
    /// cross-checks for settings JSON, folders, model and Tecan inputs, and then path
    /// normalisation.
    /// </summary>
    private static CliRequest Parse(string[] args)
    {
        // The command is trimmed and lower-cased here. Every later test on command compares
        // lower-case literals, while option names compare case-insensitively.
        var command = args[0].Trim().ToLowerInvariant();
        if (!IsKnownCommand(command))
        {
            throw new ArgumentException($"Unknown command '{command}'.");
        }

        string? settingsJson = null;
        string? outputFolder = null;
        string? segObjectsPath = null;
        string? modelInputPath = null;
        string? modelMetadataPath = null;
        string? modelKind = null;
        string? inputShape = null;
        string? inputFilePath = null;
        string? prefix = null;
        string? segmentationPreviewObjectThreshold = null;
        int? segmentationCropWidth = null;
        int? segmentationMinArea = null;
        int? segmentationMaxArea = null;
        double? segmentationMaxOverlap = null;
        double? segmentationMaxHeightWidthRatio = null;
        int? segmentationObjectWavelength = null;
        int? segmentationCollarPixels = null;
        SegmentationMaskAdjustmentOptions? nucleusAdjustment = null;
        SegmentationMaskAdjustmentOptions? collarAdjustment = null;
        int? cellMaskWavelength = null;
        string? cellMaskThreshold = null;
        float? minimumForegroundAboveBackground = null;
        int? spotWavelength = null;
        string? spotName = null;
        int? spotMinArea = null;
        int? spotMaxArea = null;
        string? spotThreshold = null;
        bool? useFillCloseEllipses = null;
        string? segmentationOutputFormat = null;
        string? segmentationMode = null;
        string? splittingAlgorithm = null;
        string? segmentationObjectName = null;
        string? preferredPreviewField = null;
        string? spotOptionsPath = null;
        int? adaptiveBackground = null;
        double? diFragmentedCompactnessThresh = null;
        int? diMaxAreaBounding = null;
        double? diMinPerimeterDensity = null;
        int? diSliceModulusFactorPreBin = null;
        // Advanced settings stay as raw "Name=Value" strings. Main parses them only in the two
        // settings-create arms, through BuildSegmentationAdvancedSettings or
        // BuildDegenerationIndexAdvancedSettings.
        var advancedSettings = new List<string>();
        bool raftsOnly = false;
        bool onlyWithAnalysis = false;
        DateTime? createdAfterUtc = null;
        DateTime? createdBeforeUtc = null;
        DateTime? modifiedAfterUtc = null;
        DateTime? modifiedBeforeUtc = null;
        int maxDepth = 0; // 0 means use the adaptive traversal depth.
        int? opsetVersion = null;
        int? warmupRuns = null;
        int? benchmarkRuns = null;
        string? pythonRuntimePath = null;
        bool? layoutRandomizeOrdered = null; // true = random; false = ordered
        bool overwrite = false;
        bool copySupplemental = false;
        double? pixelSizeUm = null;
        // --root values go here only for open-apres commands; for every other command they join
        // folders.
        var plateSearchRoots = new List<string>();
        string? apresExecutablePath = null;
        var folders = new List<string>();
        // Starts at 1 because args[0] is the command word, already read above.
        for (var i = 1; i < args.Length; i++)
        {
            var arg = args[i].Trim();
            // Blank arguments and the output-mode flags are skipped because Main has already acted
            // on them.
            if (string.IsNullOrWhiteSpace(arg) ||
                arg.Equals("--json-only", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--json", StringComparison.OrdinalIgnoreCase))
            {
                continue; // handled in Main
            }

            // Help after the command prints usage to stdout and ends the process with code 0 at
            // once. Arguments after it are never checked.
            if (IsHelp(arg))
            {
                PrintUsage(Console.Out);
                Environment.Exit(0);
            }
            else if (arg.Equals("--json", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--settings", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("-j", StringComparison.OrdinalIgnoreCase))
            {
                settingsJson = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--spot-options", StringComparison.OrdinalIgnoreCase))
            {
                // --spot-options is rejected for every other command at parse time instead of
                // being ignored.
                if (command != "segmentation-spot-preview")
                {
                    throw new ArgumentException("--spot-options is for segmentation-spot-preview.");
                }

                // Unlike most paths, this one is unquoted and made absolute here rather than in
                // the final CliRequest construction.
                spotOptionsPath = Path.GetFullPath(TrimQuotes(RequireValue(args, ref i, arg)));
            }
            else if (arg.Equals("--folder", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--folders", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--folder-list", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("-f", StringComparison.OrdinalIgnoreCase))
            {
                // Folder values are stored raw; list files among them are expanded after the loop.
                folders.Add(RequireValue(args, ref i, arg));
            }
            else if (arg.Equals("--output", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--output-folder", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--destination", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("-o", StringComparison.OrdinalIgnoreCase))
            {
                outputFolder = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--root", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--search-root", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--plate-root", StringComparison.OrdinalIgnoreCase))
            {
                // For open-apres a root is a plate search root. For other commands, such as
                // plate-traverse, it is just another folder or root.
                var root = RequireValue(args, ref i, arg);
                if (IsOpenApresCommand(command))
                {
                    plateSearchRoots.Add(root);
                }
                else
                {
                    folders.Add(root);
                }
            }
            else if (arg.Equals("--apres-exe", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--apres-path", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--apres-executable", StringComparison.OrdinalIgnoreCase))
            {
                apresExecutablePath = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--copy-supplemental", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--copy-supplemental-files", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--include-supplemental", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--with-images", StringComparison.OrdinalIgnoreCase))
            {
                // This flag and --no-copy-supplemental both write one variable, so the last one
                // given wins: "--with-images --no-copy-supplemental" ends false.
                copySupplemental = true;
            }
            else if (arg.Equals("--no-copy-supplemental", StringComparison.OrdinalIgnoreCase))
            {
                copySupplemental = false;
            }
            else if (arg.Equals("--seg-objects", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--seg-file", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--seg-results", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--seg-results-file", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
            {
                // Segmentation results to import: SegObjsCell.txt, a TextData folder, or a Seg_* folder.
                segObjectsPath = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--object-threshold", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--seg-threshold", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-threshold", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--threshold", StringComparison.OrdinalIgnoreCase))
            {
                // The threshold is kept as text because forms such as "90/9" are accepted as well
                // as plain numbers; it is only trimmed later.
                segmentationPreviewObjectThreshold = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--object-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--segmentation-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--seg-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-wv", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--object-wv", StringComparison.OrdinalIgnoreCase))
            {
                // The object wavelength must be 1 to MaxSupportedWavelength. Unlike the cell-mask
                // and spot wavelengths, it has no NONE form.
                segmentationObjectWavelength = ParseRequiredWavelength(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--crop-width", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--crop", StringComparison.OrdinalIgnoreCase))
            {
                segmentationCropWidth = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--min-area", StringComparison.OrdinalIgnoreCase))
            {
                segmentationMinArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--max-area", StringComparison.OrdinalIgnoreCase))
            {
                segmentationMaxArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--max-overlap", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--max-overlap-fraction", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--max-overlap-percent", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--overlap-percent", StringComparison.OrdinalIgnoreCase))
            {
                // Accepts fractions or percents. For example, "10%" and "10" both become 0.1,
                // while "0.5" stays 0.5.
                segmentationMaxOverlap = ParseOverlapFraction(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--max-height-width-ratio", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--height-width-ratio", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--height-width", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--aspect-ratio", StringComparison.OrdinalIgnoreCase))
            {
                // Normalised to a short-to-long ratio, so "4:1", "1:4" and "4" all become 0.25.
                segmentationMaxHeightWidthRatio = ParseHeightWidthRatio(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--collar", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--collar-pixels", StringComparison.OrdinalIgnoreCase))
            {
                // Plain ParseInt allows negatives, so a collar such as -4 is accepted.
                segmentationCollarPixels = ParseInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--nucleus-adjustment", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--collar-adjustment", StringComparison.OrdinalIgnoreCase))
            {
                // The value is JSON, matched case-insensitively. A literal "null" deserialises to
                // null and hits the throw below. Malformed JSON throws JsonException, which Main's
                // general catch reports like any other error.
                var value = RequireValue(args, ref i, arg);
                var options = JsonSerializer.Deserialize<SegmentationMaskAdjustmentOptions>(
                    value,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new ArgumentException($"{arg} requires an object with Operation, Amount, and Units.");
                if (arg.Equals("--nucleus-adjustment", StringComparison.OrdinalIgnoreCase))
                {
                    nucleusAdjustment = options;
                }
                else
                {
                    collarAdjustment = options;
                }
            }
            else if (arg.Equals("--cell-mask-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--cell-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--cell-mask", StringComparison.OrdinalIgnoreCase))
            {
                // Returns 0 for the off words such as NONE, and 1 to MaxSupportedWavelength
                // otherwise.
                cellMaskWavelength = ParseOptionalWavelength(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--cell-mask-threshold", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--cell-threshold", StringComparison.OrdinalIgnoreCase))
            {
                cellMaskThreshold = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--minimum-foreground-above-background", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--min-foreground-above-background", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--min-above-background", StringComparison.OrdinalIgnoreCase))
            {
                // The value is parsed with the invariant culture, so "10.5" works on every
                // machine. NaN, infinities and negatives are rejected.
                minimumForegroundAboveBackground = ParseNonNegativeFloat(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--spot-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--spot-mask-wavelength", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--spots", StringComparison.OrdinalIgnoreCase))
            {
                // Uses the same NONE-or-number rule as the cell-mask wavelength.
                spotWavelength = ParseOptionalWavelength(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--spot-threshold", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--spot-mask-threshold", StringComparison.OrdinalIgnoreCase))
            {
                spotThreshold = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--spot-min-area", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--spot-min", StringComparison.OrdinalIgnoreCase))
            {
                spotMinArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--spot-max-area", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--spot-max", StringComparison.OrdinalIgnoreCase))
            {
                spotMaxArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--spot-name", StringComparison.OrdinalIgnoreCase))
            {
                spotName = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--preview-field", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--field", StringComparison.OrdinalIgnoreCase))
            {
                preferredPreviewField = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--adaptive-background", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--otsu-background", StringComparison.OrdinalIgnoreCase))
            {
                // Any integer is accepted here; no range check is applied to the background value.
                adaptiveBackground = ParseInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--format", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--output-format", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--extension", StringComparison.OrdinalIgnoreCase))
            {
                segmentationOutputFormat = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--di-compactness", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-fragmented-compactness", StringComparison.OrdinalIgnoreCase))
            {
                // The value is parsed with the invariant culture and must be greater than zero.
                diFragmentedCompactnessThresh = ParsePositiveDouble(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--di-max-bounding", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-max-area-bounding", StringComparison.OrdinalIgnoreCase))
            {
                diMaxAreaBounding = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--di-min-perimeter-density", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-perimeter-density", StringComparison.OrdinalIgnoreCase))
            {
                diMinPerimeterDensity = ParsePositiveDouble(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--di-slice-modulus", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-slice-modulus-prebin", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--di-slice", StringComparison.OrdinalIgnoreCase))
            {
                diSliceModulusFactorPreBin = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
            }
            else if (arg.Equals("--fill-close-ellipses", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--spherical", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--elliptical", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--nuclei", StringComparison.OrdinalIgnoreCase))
            {
                // The value after the flag is optional. "--nuclei false" gives false and consumes
                // "false". "--nuclei --min-area 5" gives true without consuming anything. With
                // "--nuclei maybe" the flag gives true, and "maybe" is then handled as a
                // positional argument.
                useFillCloseEllipses = TryReadOptionalBool(args, ref i) ?? true;
            }
            else if (arg.Equals("--splitting-algorithm", StringComparison.OrdinalIgnoreCase))
            {
                splittingAlgorithm = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--segmentation-mode", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--seg-mode", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--object-engine", StringComparison.OrdinalIgnoreCase))
            {
                segmentationMode = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--object-name", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--segmentation-object-name", StringComparison.OrdinalIgnoreCase))
            {
                segmentationObjectName = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--advanced-setting", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--advanced-override", StringComparison.OrdinalIgnoreCase))
            {
                advancedSettings.Add(RequireValue(args, ref i, arg));
            }
            else if (arg.Equals("--no-fill-close-ellipses", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--elongated", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--tubulin", StringComparison.OrdinalIgnoreCase))
            {
                // These flags write the same variable as --spherical, so the last of the two kinds
                // given wins.
                useFillCloseEllipses = false;
            }
            else if (arg.Equals("--file", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--input-file", StringComparison.OrdinalIgnoreCase))
            {
                inputFilePath = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--pixel-size", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--pixel-size-um", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--um-per-px", StringComparison.OrdinalIgnoreCase))
            {
                // The value is parsed with the invariant culture and must be greater than zero.
                // Zero, negatives and non-numbers throw with the offending text quoted.
                var value = RequireValue(args, ref i, arg);
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPixelSize) ||
                    parsedPixelSize <= 0)
                {
                    throw new ArgumentException($"Invalid {arg} value '{value}'; expected a positive number of microns per pixel.");
                }

                pixelSizeUm = parsedPixelSize;
            }
            else if (arg.Equals("--input", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--model", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--pth", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("-i", StringComparison.OrdinalIgnoreCase))
            {
                // --input is shared. Tecan commands treat it as the input file; every other
                // command stores it as the model input path.
                if (IsTecanDecodeCommand(command))
                {
                    inputFilePath = RequireValue(args, ref i, arg);
                }
                else
                {
                    modelInputPath = RequireValue(args, ref i, arg);
                }
            }
            else if (arg.Equals("--meta", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--metadata", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--model-meta", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("-m", StringComparison.OrdinalIgnoreCase))
            {
                modelMetadataPath = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--kind", StringComparison.OrdinalIgnoreCase))
            {
                modelKind = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--input-shape", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--shape", StringComparison.OrdinalIgnoreCase))
            {
                inputShape = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--opset", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                // Any integer is accepted; the model tools receive the value unchecked.
                if (!int.TryParse(value, out var opset))
                {
                    throw new ArgumentException("--opset needs an integer value.");
                }

                opsetVersion = opset;
            }
            else if (arg.Equals("--warmup", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--warmup-runs", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!int.TryParse(value, out var warmup))
                {
                    throw new ArgumentException("--warmup needs an integer value.");
                }

                warmupRuns = warmup;
            }
            else if (arg.Equals("--runs", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--benchmark-runs", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!int.TryParse(value, out var runs))
                {
                    throw new ArgumentException("--runs needs an integer value.");
                }

                benchmarkRuns = runs;
            }
            else if (arg.Equals("--python", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--python-runtime", StringComparison.OrdinalIgnoreCase))
            {
                pythonRuntimePath = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--prefix", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--starts-with", StringComparison.OrdinalIgnoreCase))
            {
                prefix = RequireValue(args, ref i, arg);
            }
            else if (arg.Equals("--rafts", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--rafts-only", StringComparison.OrdinalIgnoreCase))
            {
                raftsOnly = true;
            }
            else if (arg.Equals("--random", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--randomize", StringComparison.OrdinalIgnoreCase))
            {
                layoutRandomizeOrdered = true;
            }
            else if (arg.Equals("--ordered", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--order", StringComparison.OrdinalIgnoreCase))
            {
                layoutRandomizeOrdered = false;
            }
            else if (arg.Equals("--overwrite", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--force", StringComparison.OrdinalIgnoreCase))
            {
                overwrite = true;
            }
            else if (arg.Equals("--analysis", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--analyses", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--has-analysis", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--has-analyses", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--only-with-analysis", StringComparison.OrdinalIgnoreCase))
            {
                onlyWithAnalysis = true;
            }
            else if (arg.Equals("--max-depth", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                // The value is parsed straight into maxDepth. Any integer is accepted, and 0 keeps
                // the adaptive depth.
                if (!int.TryParse(value, out maxDepth))
                {
                    throw new ArgumentException("--max-depth needs an integer value.");
                }
            }
            else if (arg.Equals("--last-hours", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!double.TryParse(value, out var hours) || hours < 0)
                {
                    throw new ArgumentException("--last-hours needs a non-negative numeric value.");
                }

                // The window is fixed relative to the moment of parsing: "--last-hours 6" at 12:00
                // UTC gives 06:00 UTC. This option, --last-days, --last-week, --last-24-hours and
                // --since all write createdAfterUtc, so the last one given wins.
                createdAfterUtc = DateTime.UtcNow.AddHours(-hours);
            }
            else if (arg.Equals("--last-days", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!double.TryParse(value, out var days) || days < 0)
                {
                    throw new ArgumentException("--last-days needs a non-negative numeric value.");
                }

                createdAfterUtc = DateTime.UtcNow.AddDays(-days);
            }
            else if (arg.Equals("--last-week", StringComparison.OrdinalIgnoreCase))
            {
                // --last-week is the same as "--last-days 7".
                createdAfterUtc = DateTime.UtcNow.AddDays(-7);
            }
            else if (arg.Equals("--last-24-hours", StringComparison.OrdinalIgnoreCase))
            {
                createdAfterUtc = DateTime.UtcNow.AddHours(-24);
            }
            else if (arg.Equals("--last-modified-hours", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!double.TryParse(value, out var hours) || hours < 0)
                {
                    throw new ArgumentException("--last-modified-hours needs a non-negative numeric value.");
                }

                // The modified-time options work the same way but write modifiedAfterUtc, so they
                // combine with the created-time filters instead of replacing them.
                modifiedAfterUtc = DateTime.UtcNow.AddHours(-hours);
            }
            else if (arg.Equals("--last-modified-days", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!double.TryParse(value, out var days) || days < 0)
                {
                    throw new ArgumentException("--last-modified-days needs a non-negative numeric value.");
                }

                modifiedAfterUtc = DateTime.UtcNow.AddDays(-days);
            }
            else if (arg.Equals("--last-modified-week", StringComparison.OrdinalIgnoreCase))
            {
                modifiedAfterUtc = DateTime.UtcNow.AddDays(-7);
            }
            else if (arg.Equals("--since", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--created-after", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                // A value with no zone parses with an unspecified kind. ToUniversalTime treats
                // that as local time, so "2024-01-01 08:00" typed on a UTC+2 machine becomes 06:00
                // UTC. Only a value parsed with Kind Utc is kept as-is.
                if (!DateTime.TryParse(value, out var parsed))
                {
                    throw new ArgumentException($"{arg} needs a date/time value.");
                }

                createdAfterUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
            }
            else if (arg.Equals("--created-before", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!DateTime.TryParse(value, out var parsed))
                {
                    throw new ArgumentException("--created-before needs a date/time value.");
                }

                createdBeforeUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
            }
            else if (arg.Equals("--modified-after", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("--modified-since", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!DateTime.TryParse(value, out var parsed))
                {
                    throw new ArgumentException($"{arg} needs a date/time value.");
                }

                modifiedAfterUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
            }
            else if (arg.Equals("--modified-before", StringComparison.OrdinalIgnoreCase))
            {
                var value = RequireValue(args, ref i, arg);
                if (!DateTime.TryParse(value, out var parsed))
                {
                    throw new ArgumentException("--modified-before needs a date/time value.");
                }

                modifiedBeforeUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
            }
            else
            {
                // Positionals are placed by command. For model commands the first file with a
                // model extension becomes the input, the first metadata-like file becomes the
                // metadata, and the next argument becomes the output; a fourth positional throws.
                // Example: "model-conversion net.pth net.meta.json out" fills input, metadata and
                // output in that order.
                if (IsModelFileCommand(command))
                {
                    // The unquoted form is used only to classify the argument. The raw argument is
                    // stored, and quotes are stripped during final normalisation.
                    var normalized = TrimQuotes(arg);
                    if (modelInputPath == null && IsModelInputFile(normalized, command))
                    {
                        modelInputPath = arg;
                    }
                    else if (modelMetadataPath == null && IsModelMetadataFile(normalized))
                    {
                        modelMetadataPath = arg;
                    }
                    else if (outputFolder == null)
                    {
                        outputFolder = arg;
                    }
                    else
                    {
                        throw new ArgumentException($"Unexpected model-conversion argument '{arg}'.");
                    }
                }
                else if (IsTecanDecodeCommand(command))
                {
                    // For Tecan commands the first positional is the input file, the second is the
                    // output folder, and a third throws.
                    if (inputFilePath == null)
                    {
                        inputFilePath = arg;
                    }
                    else if (outputFolder == null)
                    {
                        outputFolder = arg;
                    }
                    else
                    {
                        throw new ArgumentException($"Unexpected Tecan decode argument '{arg}'.");
                    }
                }
                else if (settingsJson == null && Path.GetExtension(TrimQuotes(arg)).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // The first positional ending in ".json", quotes ignored, becomes the settings
                    // file wherever it appears. That is why settings may come before or after the
                    // folders. A second .json positional falls through to the rules below; for
                    // folder commands it becomes a folder.
                    settingsJson = arg;
                }
                else if (IsIncartaToSegCommand(command))
                {
                    // InCarta conversion takes its protocol as the first non-JSON positional too,
                    // then an output folder; anything more throws.
                    if (settingsJson == null)
                    {
                        settingsJson = arg;
                    }
                    else if (outputFolder == null)
                    {
                        outputFolder = arg;
                    }
                    else
                    {
                        throw new ArgumentException($"Unexpected InCarta conversion argument '{arg}'.");
                    }
                }
                else if (IsFiveLayoutCommand(command))
                {
                    // The form-fields .json has already been taken above, so the single remaining
                    // positional is the output.
                    if (outputFolder == null)
                    {
                        outputFolder = arg;
                    }
                    else
                    {
                        throw new ArgumentException($"Unexpected Five Layout argument '{arg}'.");
                    }
                }
                else if (IsSegmentationSettingsCreatorCommand(command) || IsDegenerationIndexSettingsCreatorCommand(command))
                {
                    // Settings creators behave the same way: one extra positional is read as the
                    // output location.
                    if (outputFolder == null)
                    {
                        outputFolder = arg;
                    }
                    else
                    {
                        throw new ArgumentException($"Unexpected settings-create argument '{arg}'.");
                    }
                }
                else
                {
                    // Any other positional is a folder, or a .txt, .lst or .folders list file, and
                    // is expanded after the loop.
                    folders.Add(arg);
                }
            }
        }

        // Checked after the loop so the settings file may appear in any position. Whitespace-only
        // values count as missing.
        if (RequiresSettingsJson(command) && string.IsNullOrWhiteSpace(settingsJson))
        {
            throw new ArgumentException("Provide the relevant .json settings file.");
        }

        // File-only commands discard any folder arguments entirely. open-apres keeps bare plate
        // IDs, and every other command expands list files and makes each folder absolute.
        var expandedFolders = IsFileOnlyCommand(command)
            ? Array.Empty<string>()
            : IsOpenApresCommand(command)
                ? ExpandPlateArguments(folders)
                : ExpandFolderArguments(folders);
        // Commands that can read their folder from the settings JSON may run with none; every
        // other command needs at least one folder after expansion.
        if (!IsFileOnlyCommand(command) && !FoldersOptionalFromSettings(command) && expandedFolders.Count == 0)
        {
            throw new ArgumentException("Provide one folder path, multiple folder paths, or a .txt/.lst folder-list file.");
        }

        // Both model checks run only after positional matching, so the input may come from --input
        // or from a positional with a matching extension.
        if (IsModelConversionCommand(command) && string.IsNullOrWhiteSpace(modelInputPath))
        {
            throw new ArgumentException("Provide a .pth/.pt/.h5/.keras model file with --input or as the first positional argument.");
        }

        if (IsModelQuantizationCommand(command) && string.IsNullOrWhiteSpace(modelInputPath))
        {
            throw new ArgumentException("Provide an .onnx model file with --input or as the first positional argument.");
        }

        if (IsTecanDecodeCommand(command) && string.IsNullOrWhiteSpace(inputFilePath))
        {
            throw new ArgumentException("Provide a Tecan .tdd/.xml file with --input, --file, or as the first positional argument.");
        }

        // Paths are unquoted and made absolute against the current directory at this point;
        // non-path text is only trimmed. Whitespace-only values become null, so they disappear
        // from the JSON output. spotOptionsPath was normalised earlier, and splittingAlgorithm is
        // passed as typed.
        return new CliRequest(
            command,
            string.IsNullOrWhiteSpace(settingsJson) ? null : Path.GetFullPath(TrimQuotes(settingsJson)),
            string.IsNullOrWhiteSpace(outputFolder) ? null : Path.GetFullPath(TrimQuotes(outputFolder)),
            string.IsNullOrWhiteSpace(segObjectsPath) ? null : Path.GetFullPath(TrimQuotes(segObjectsPath)),
            string.IsNullOrWhiteSpace(modelInputPath) ? null : Path.GetFullPath(TrimQuotes(modelInputPath)),
            string.IsNullOrWhiteSpace(modelMetadataPath) ? null : Path.GetFullPath(TrimQuotes(modelMetadataPath)),
            string.IsNullOrWhiteSpace(modelKind) ? null : modelKind.Trim(),
            string.IsNullOrWhiteSpace(inputShape) ? null : inputShape.Trim(),
            string.IsNullOrWhiteSpace(inputFilePath) ? null : Path.GetFullPath(TrimQuotes(inputFilePath)),
            string.IsNullOrWhiteSpace(prefix) ? null : prefix.Trim(),
            string.IsNullOrWhiteSpace(segmentationPreviewObjectThreshold) ? null : segmentationPreviewObjectThreshold.Trim(),
            segmentationCropWidth,
            segmentationMinArea,
            segmentationMaxArea,
            segmentationMaxOverlap,
            segmentationMaxHeightWidthRatio,
            segmentationObjectWavelength,
            segmentationCollarPixels,
            cellMaskWavelength,
            string.IsNullOrWhiteSpace(cellMaskThreshold) ? null : cellMaskThreshold.Trim(),
            minimumForegroundAboveBackground,
            spotWavelength,
            string.IsNullOrWhiteSpace(spotName) ? null : spotName.Trim(),
            spotMinArea,
            spotMaxArea,
            string.IsNullOrWhiteSpace(spotThreshold) ? null : spotThreshold.Trim(),
            useFillCloseEllipses,
            string.IsNullOrWhiteSpace(segmentationOutputFormat) ? null : segmentationOutputFormat.Trim(),
            string.IsNullOrWhiteSpace(segmentationMode) ? null : segmentationMode.Trim(),
            string.IsNullOrWhiteSpace(segmentationObjectName) ? null : segmentationObjectName.Trim(),
            string.IsNullOrWhiteSpace(preferredPreviewField) ? null : preferredPreviewField.Trim(),
            adaptiveBackground,
            diFragmentedCompactnessThresh,
            diMaxAreaBounding,
            diMinPerimeterDensity,
            diSliceModulusFactorPreBin,
            advancedSettings,
            raftsOnly,
            onlyWithAnalysis,
            createdAfterUtc,
            createdBeforeUtc,
            modifiedAfterUtc,
            modifiedBeforeUtc,
            maxDepth,
            opsetVersion,
            warmupRuns,
            benchmarkRuns,
            string.IsNullOrWhiteSpace(pythonRuntimePath) ? null : Path.GetFullPath(TrimQuotes(pythonRuntimePath)),
            layoutRandomizeOrdered,
            overwrite,
            copySupplemental,
            pixelSizeUm,
            plateSearchRoots.Select(static root => Path.GetFullPath(TrimQuotes(root))).ToArray(),
            string.IsNullOrWhiteSpace(apresExecutablePath) ? null : Path.GetFullPath(TrimQuotes(apresExecutablePath)),
            expandedFolders,
            spotOptionsPath,
            splittingAlgorithm,
            nucleusAdjustment,
            collarAdjustment);
    }

    /// <summary>
    /// open-apres arguments may be plate IDs rather than paths. A value that is rooted or contains
    /// a separator is made absolute, and anything else is kept as typed. Duplicates are dropped
    /// case-insensitively, keeping first-seen order. There is no list-file expansion and no
    /// existence check.
    /// </summary>
    private static IReadOnlyList<string> ExpandPlateArguments(IEnumerable<string> rawArgs)
    {
        var folders = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawArgs)
        {
            var candidate = TrimQuotes(raw);
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var normalized = Path.IsPathRooted(candidate) ||
                candidate.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
                candidate.IndexOf(Path.AltDirectorySeparatorChar) >= 0
                ? Path.GetFullPath(candidate)
                : candidate;
            if (seen.Add(normalized))
            {
                folders.Add(normalized);
            }
        }

        return folders;
    }

    /// <summary>
    /// List files are expanded where they appear, so order is preserved. Duplicates across direct
    /// arguments and list entries are removed by full path, ignoring case. A missing list file
    /// throws FileNotFoundException; folders themselves are not checked for existence here.
    /// </summary>
    private static IReadOnlyList<string> ExpandFolderArguments(IEnumerable<string> rawArgs)
    {
        var folders = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawArgs)
        {
            var candidate = TrimQuotes(raw);
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            if (IsFolderListFile(candidate))
            {
                if (!File.Exists(candidate))
                {
                    throw new FileNotFoundException("Folder-list file was not found.", candidate);
                }

                foreach (var listedFolder in ReadFolderListFile(candidate))
                {
                    AddFolder(folders, seen, listedFolder);
                }
            }
            else
            {
                AddFolder(folders, seen, candidate);
            }
        }

        return folders;
    }

    private static IEnumerable<string> ReadFolderListFile(string path)
    {
        // Relative entries are resolved against the list file's own directory rather than the
        // current one. Example: "sub\P1" in D:\Lists\plates.txt becomes D:\Lists\sub\P1.
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Environment.CurrentDirectory;
        foreach (var rawLine in File.ReadLines(path))
        {
            var line = rawLine.Trim();
            // Blank lines and lines starting with "#" are skipped. The enumeration is lazy, so the
            // file is read while ExpandFolderArguments iterates.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            // A line may list several folders separated by commas, so a path that itself contains
            // a comma is split into parts.
            foreach (var token in line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var folder = TrimQuotes(token);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    continue;
                }

                // Rooted entries pass through unchanged. AddFolder later applies GetFullPath to
                // both kinds, which also resolves ".." segments.
                yield return Path.IsPathRooted(folder)
                    ? folder
                    : Path.Combine(baseDirectory, folder);
            }
        }
    }

    /// <summary>
    /// Adds the absolute path only the first time it is seen. Because the set ignores case, "D:\a"
    /// and "d:\A" count once, and the first spelling is kept.
    /// </summary>
    private static void AddFolder(List<string> folders, HashSet<string> seen, string path)
    {
        var fullPath = Path.GetFullPath(TrimQuotes(path));
        if (seen.Add(fullPath))
        {
            folders.Add(fullPath);
        }
    }

    /// <summary>
    /// Any argument with one of these extensions is read as a list of folders, never as a folder
    /// itself.
    /// </summary>
    private static bool IsFolderListFile(string path)
    {
        var extension = Path.GetExtension(TrimQuotes(path));
        return extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".lst", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".folders", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Consumes the next element as the option's value and moves index past it, so the caller's
    /// loop skips it. The value is not checked for looking like an option, so in "--output --force"
    /// the text "--force" becomes the output folder.
    /// </summary>
    private static string RequireValue(string[] args, ref int index, string option)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"{option} needs a value.");
        }

        index++;
        return args[index];
    }

    private static int ParsePositiveInt(string value, string option)
    {
        // Zero and negatives are rejected along with non-numbers, so "--min-area 0" throws.
        if (!int.TryParse(value, out var parsed) || parsed <= 0)
        {
            throw new ArgumentException($"{option} needs a positive integer value.");
        }

        return parsed;
    }

    private static int ParseInt(string value, string option)
    {
        if (!int.TryParse(value, out var parsed))
        {
            throw new ArgumentException($"{option} needs an integer value.");
        }

        return parsed;
    }

    private static float ParseNonNegativeFloat(string value, string option)
    {
        // NaN and infinities are rejected by the finiteness test; NaN would otherwise pass the "<
        // 0" comparison.
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !float.IsFinite(parsed) || parsed < 0)
        {
            throw new ArgumentException($"{option} needs a non-negative number.");
        }

        return parsed;
    }

    private static double ParsePositiveDouble(string value, string option)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            parsed <= 0)
        {
            throw new ArgumentException($"{option} needs a positive number value.");
        }

        return parsed;
    }

    /// <summary>
    /// Returns a fraction from 0 to 1. A "%" suffix, or any value above 1, is divided by 100. So
    /// "10%" and "10" give 0.1, "0.5" stays 0.5, "1" means the whole 100%, "0.5%" gives 0.005, and
    /// "150" becomes 1.5 and is rejected.
    /// </summary>
    private static double ParseOverlapFraction(string value, string option)
    {
        var normalized = value.Trim();
        var hasPercentSuffix = normalized.EndsWith("%", StringComparison.Ordinal);
        if (hasPercentSuffix)
        {
            // The suffix is removed before parsing so that "10 %" also parses, because of the Trim
            // after the slice.
            normalized = normalized[..^1].Trim();
        }

        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ArgumentException($"{option} needs a numeric value such as 0.1 or 10%.");
        }

        if (hasPercentSuffix || parsed > 1)
        {
            parsed /= 100;
        }

        if (parsed < 0 || parsed > 1)
        {
            throw new ArgumentException($"{option} needs a fraction from 0 to 1, or a percent from 0% to 100%.");
        }

        return parsed;
    }

    /// <summary>
    /// Returns the short-to-long axis ratio, greater than 0 and at most 1. It accepts a decimal or
    /// an "a:b" pair in either order. Example: "4:1" and "1:4" both give 1/4 = 0.25.
    /// </summary>
    private static double ParseHeightWidthRatio(string value, string option)
    {
        var normalized = value.Trim();
        // With the split count of 2, "1:2:3" leaves "2:3" as the second part, which fails to parse
        // and throws.
        var ratioParts = normalized.Split(':', 2, StringSplitOptions.TrimEntries);
        double ratio;
        if (ratioParts.Length == 2)
        {
            if (!double.TryParse(ratioParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var firstAxis) ||
                !double.TryParse(ratioParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var secondAxis) ||
                firstAxis <= 0 || secondAxis <= 0)
            {
                throw new ArgumentException($"{option} needs a ratio such as 0.25 or 4:1.");
            }

            ratio = Math.Min(firstAxis, secondAxis) / Math.Max(firstAxis, secondAxis);
        }
        else if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out ratio))
        {
            throw new ArgumentException($"{option} needs a ratio such as 0.25 or 4:1.");
        }

        if (ratio > 1)
        {
            // A single number above 1 is inverted, so "4" gives 0.25, the same as "0.25".
            ratio = 1 / ratio;
        }

        // Zero and negatives fail here, for example "-4" or "0".
        if (ratio <= 0 || ratio > 1)
        {
            throw new ArgumentException($"{option} needs a ratio greater than 0 and no more than 1, such as 0.25 or 4:1.");
        }

        return ratio;
    }

    /// <summary>
    /// Returns 0 as the value meaning no wavelength, for any of the off words, "-1" or "0". Other
    /// input must be an integer from 1 to MaxSupportedWavelength.
    /// </summary>
    private static int ParseOptionalWavelength(string value, string option)
    {
        var normalized = value.Trim();
        if (normalized.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("off", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("-1", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("0", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (!int.TryParse(normalized, out var parsed) || parsed < 1 || parsed > MaxSupportedWavelength)
        {
            throw new ArgumentException($"{option} needs NONE or a user-facing wavelength number from 1 to {MaxSupportedWavelength}.");
        }

        return parsed;
    }

    /// <summary>
    /// Unlike ParseOptionalWavelength, there are no off words, so NONE or 0 throws.
    /// </summary>
    private static int ParseRequiredWavelength(string value, string option)
    {
        if (!int.TryParse(value.Trim(), out var parsed) || parsed < 1 || parsed > MaxSupportedWavelength)
        {
            throw new ArgumentException($"{option} needs a user-facing wavelength number from 1 to {MaxSupportedWavelength}.");
        }

        return parsed;
    }

    /// <summary>
    /// Looks at the next argument and consumes it only when it is a recognised boolean word.
    /// Anything starting with "-" is left as the next option. A missing, dash-led or unrecognised
    /// next argument returns null, and the caller then applies its default.
    /// </summary>
    private static bool? TryReadOptionalBool(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
        {
            return null;
        }

        var candidate = args[index + 1].Trim();
        if (candidate.StartsWith("-", StringComparison.Ordinal))
        {
            return null;
        }

        if (TryParseBool(candidate, out var parsed))
        {
            index++;
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// The vocabulary includes the shape words, so "--fill-close-ellipses elongated" gives false.
    /// Advanced settings share it, so "OtsuMultiLevel=yes" gives true. Words are compared
    /// case-insensitively after trimming.
    /// </summary>
    private static bool TryParseBool(string value, out bool result)
    {
        var normalized = value.Trim();
        if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("y", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("1", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("spherical", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("elliptical", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("nuclei", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }

        if (normalized.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("n", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("0", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("elongated", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("tubulin", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }

        result = false;
        return false;
    }

    /// <summary>
    /// Returns null when no advanced settings were given. Otherwise each name is normalised and
    /// matched against its aliases, and fields not mentioned stay null. A repeated name keeps its
    /// last value. An unknown name throws and rejects the whole command.
    /// </summary>
    private static SegmentationAdvancedSettingsOptions? BuildSegmentationAdvancedSettings(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        bool? alsoAssignRegions = null;
        double? classMinimumConfidence = null;
        bool? autoCorrelation = null;
        bool? pearsonWithinMask = null;
        int? pearsonWavelengthA = null;
        int? pearsonWavelengthB = null;
        double? minimumThreshold = null;
        int? segDiBinFactor = null;
        bool? clipPostThreshold = null;
        bool? legacy8BitThresholding = null;
        string? minimumForegroundAboveBackground = null;
        bool? runWatershed = null;
        string? splittingAlgorithm = null;
        double? paddingBudget = null;
        bool? onlyAssignRegions = null;
        bool? saveCroppedImages = null;
        string? denseNucleiBackgroundCorrection = null;
        string? denseNucleiEdgeDelta = null;
        string? denseNucleiCoreDelta = null;
        string? denseNucleiWells = null;
        string? denseNucleiFoVs = null;
        int? adaptiveOtsuWindow = null;
        double? adaptiveOtsuSmoothingScale = null;
        double? adaptiveOtsuCorrectionFactor = null;
        double? adaptiveOtsuLowerBound = null;
        double? adaptiveOtsuFloor = null;
        bool? adaptiveOtsuMultiLevel = null;
        int? adaptiveOtsuBackground = null;
        double? adaptiveOtsuUpperBound = null;
        double? adaptiveOtsuClumpLimit = null;

        // Because names are normalised first, "Otsu_Floor", "otsu-floor" and "OtsuFloor" all reach
        // the otsufloor case.
        foreach (var (rawName, value) in ParseAdvancedSettingPairs(values))
        {
            switch (NormalizeAdvancedSettingName(rawName))
            {
                case "alsoassignregions":
                    alsoAssignRegions = ParseAdvancedBool(value, rawName);
                    break;
                case "classminimumconfidence":
                case "classminconfidence":
                    classMinimumConfidence = ParseAdvancedDouble(value, rawName);
                    break;
                case "autocorrelation":
                    autoCorrelation = ParseAdvancedBool(value, rawName);
                    break;
                case "pearsonwithinmask":
                case "pearsoncorrelationwithinmask":
                    pearsonWithinMask = ParseAdvancedBool(value, rawName);
                    break;
                case "pearsonwavelengtha":
                case "pearsoncorrelationwavelengtha":
                    pearsonWavelengthA = ParseAdvancedInt(value, rawName);
                    break;
                case "pearsonwavelengthb":
                case "pearsoncorrelationwavelengthb":
                    pearsonWavelengthB = ParseAdvancedInt(value, rawName);
                    break;
                case "minimumthreshold":
                    minimumThreshold = ParseAdvancedDouble(value, rawName);
                    break;
                case "segmentationbinfactor":
                case "segdibinfactor":
                    segDiBinFactor = ParseAdvancedInt(value, rawName);
                    break;
                case "clippostthreshold":
                case "clippostthresh":
                    clipPostThreshold = ParseAdvancedBool(value, rawName);
                    break;
                case "legacy8bitthresholding":
                case "legacy8bit":
                    legacy8BitThresholding = ParseAdvancedBool(value, rawName);
                    break;
                case "minabovebackground":
                case "minimumforegroundabovebackground":
                    // Kept as text, trimmed but not parsed, so any value passes through to the
                    // options object.
                    minimumForegroundAboveBackground = value.Trim();
                    break;
                case "runwatershed":
                    runWatershed = ParseAdvancedBool(value, rawName);
                    break;
                case "splittingalgorithm":
                case "nuclearsplittingalgorithm":
                    splittingAlgorithm = value.Trim();
                    break;
                case "segpaddingbudget":
                case "segmentationpaddingbudget":
                case "paddingbudget":
                    paddingBudget = ParseAdvancedDouble(value, rawName);
                    break;
                case "onlyassignregions":
                    onlyAssignRegions = ParseAdvancedBool(value, rawName);
                    break;
                case "savecroppedimages":
                    saveCroppedImages = ParseAdvancedBool(value, rawName);
                    break;
                case "densebackgroundcorrection":
                case "densenucleibackgroundcorrection":
                    denseNucleiBackgroundCorrection = value.Trim();
                    break;
                case "denseedgedelta":
                case "densenucleiedgedelta":
                    denseNucleiEdgeDelta = value.Trim();
                    break;
                case "densecoredelta":
                case "densenucleicoredelta":
                    denseNucleiCoreDelta = value.Trim();
                    break;
                case "densenucleiwells":
                case "densewells":
                    denseNucleiWells = value.Trim();
                    break;
                case "densenucleifovs":
                case "densefovs":
                    denseNucleiFoVs = value.Trim();
                    break;
                case "adaptiveotsuwindow":
                case "otsuwindow":
                case "adaptiveotsuwindowpx":
                    adaptiveOtsuWindow = ParseAdvancedInt(value, rawName);
                    break;
                case "otsusmoothingscale":
                case "adaptiveotsusmoothingscale":
                    adaptiveOtsuSmoothingScale = ParseAdvancedDouble(value, rawName);
                    break;
                case "adaptiveotsucorrectionfactor":
                case "otsucorrectionfactor":
                    adaptiveOtsuCorrectionFactor = ParseAdvancedDouble(value, rawName);
                    break;
                case "adaptiveotsulowerbound":
                case "otsulowerbound":
                    adaptiveOtsuLowerBound = ParseAdvancedDouble(value, rawName);
                    break;
                case "adaptiveotsufloor":
                case "otsuminimumfloor":
                case "adaptiveotsuminimumfloorpercent":
                case "otsufloor":
                case "adaptiveotsuminimumfloor":
                    adaptiveOtsuFloor = ParseAdvancedDouble(value, rawName);
                    break;
                case "adaptiveotsumultilevel":
                case "otsumultilevel":
                    adaptiveOtsuMultiLevel = ParseAdvancedBool(value, rawName);
                    break;
                case "adaptiveotsubackground":
                case "otsubackground":
                case "otsubackgroundsubtraction":
                case "adaptiveotsubackgroundsubtraction":
                case "adaptiveotsubackgroundsubtractionpx":
                    adaptiveOtsuBackground = ParseAdvancedInt(value, rawName);
                    break;
                case "adaptiveotsuupperbound":
                case "otsuupperbound":
                    adaptiveOtsuUpperBound = ParseAdvancedDouble(value, rawName);
                    break;
                case "adaptiveotsuclumplimit":
                case "otsuclumplimit":
                case "clumplimit":
                case "adaptiveotsuclumplimitxlargestnucleus":
                    adaptiveOtsuClumpLimit = ParseAdvancedDouble(value, rawName);
                    break;
                default:
                    throw new ArgumentException($"Unknown Segmentation Advanced setting '{rawName}'.");
            }
        }

        // Arguments are positional and must follow the constructor's order. The four nulls fill
        // parameters this parser never sets, and splittingAlgorithm is last even though it is
        // parsed in the middle of the switch.
        return new SegmentationAdvancedSettingsOptions(
            alsoAssignRegions,
            classMinimumConfidence,
            autoCorrelation,
            pearsonWithinMask,
            pearsonWavelengthA,
            pearsonWavelengthB,
            minimumThreshold,
            segDiBinFactor,
            clipPostThreshold,
            legacy8BitThresholding,
            minimumForegroundAboveBackground,
            runWatershed,
            paddingBudget,
            onlyAssignRegions,
            saveCroppedImages,
            denseNucleiBackgroundCorrection,
            denseNucleiEdgeDelta,
            denseNucleiCoreDelta,
            denseNucleiWells,
            denseNucleiFoVs,
            null,
            null,
            null,
            null,
            adaptiveOtsuWindow,
            adaptiveOtsuSmoothingScale,
            adaptiveOtsuCorrectionFactor,
            adaptiveOtsuLowerBound,
            adaptiveOtsuUpperBound,
            adaptiveOtsuClumpLimit,
            adaptiveOtsuFloor,
            adaptiveOtsuMultiLevel,
            adaptiveOtsuBackground,
            splittingAlgorithm);
    }

    /// <summary>
    /// Handles a smaller vocabulary than the segmentation builder, with the same null-when-empty,
    /// last-wins and throw-on-unknown rules. MinimumThreshold is an integer here, so
    /// "MinimumThreshold=8.5" throws, whereas the segmentation builder accepts it.
    /// </summary>
    private static DegenerationIndexAdvancedSettingsOptions? BuildDegenerationIndexAdvancedSettings(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        int? segmentationBinFactor = null;
        int? minimumThreshold = null;
        bool? useFillCloseEllipses = null;
        bool? clipPostThreshold = null;
        bool? legacy8BitThresholding = null;
        string? minimumForegroundAboveBackground = null;

        foreach (var (rawName, value) in ParseAdvancedSettingPairs(values))
        {
            switch (NormalizeAdvancedSettingName(rawName))
            {
                case "segmentationbinfactor":
                case "segdibinfactor":
                    segmentationBinFactor = ParseAdvancedInt(value, rawName);
                    break;
                case "minimumthreshold":
                    minimumThreshold = ParseAdvancedInt(value, rawName);
                    break;
                case "fillcloseellipses":
                case "usefillcloseellipses":
                    useFillCloseEllipses = ParseAdvancedBool(value, rawName);
                    break;
                case "clippostthresh":
                case "clippostthreshold":
                    clipPostThreshold = ParseAdvancedBool(value, rawName);
                    break;
                case "legacy8bit":
                case "legacy8bitthresholding":
                    legacy8BitThresholding = ParseAdvancedBool(value, rawName);
                    break;
                case "minimumforegroundabovebackground":
                case "minabovebackground":
                    minimumForegroundAboveBackground = value.Trim();
                    break;
                default:
                    throw new ArgumentException($"Unknown Degeneration Index Advanced setting '{rawName}'.");
            }
        }

        return new DegenerationIndexAdvancedSettingsOptions(
            segmentationBinFactor,
            minimumThreshold,
            useFillCloseEllipses,
            clipPostThreshold,
            legacy8BitThresholding,
            minimumForegroundAboveBackground);
    }

    /// <summary>
    /// Splits each entry at the first "=", so the value may itself contain "=". "=5", "Name=" and
    /// "Name" all throw, and " A = 5 " becomes ("A", "5").
    /// </summary>
    private static List<(string Name, string Value)> ParseAdvancedSettingPairs(IReadOnlyList<string> values)
    {
        var pairs = new List<(string Name, string Value)>();
        foreach (var raw in values)
        {
            var separatorIndex = raw.IndexOf('=');
            if (separatorIndex <= 0 || separatorIndex == raw.Length - 1)
            {
                throw new ArgumentException($"Advanced setting '{raw}' must use Name=Value syntax.");
            }

            pairs.Add((raw[..separatorIndex].Trim(), raw[(separatorIndex + 1)..].Trim()));
        }

        return pairs;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased with the invariant culture. "Clip-Post_Thresh"
    /// becomes "clippostthresh".
    /// </summary>
    private static string NormalizeAdvancedSettingName(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString();
    }

    private static bool ParseAdvancedBool(string value, string name)
    {
        if (!TryParseBool(value, out var parsed))
        {
            throw new ArgumentException($"Advanced setting '{name}' needs true or false.");
        }

        return parsed;
    }

    private static int ParseAdvancedInt(string value, string name)
    {
        // The invariant culture is used; no range check is applied here.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ArgumentException($"Advanced setting '{name}' needs an integer.");
        }

        return parsed;
    }

    private static double ParseAdvancedDouble(string value, string name)
    {
        // The invariant culture is used, so "0.25" parses on any machine; there are no bounds.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ArgumentException($"Advanced setting '{name}' needs a number.");
        }

        return parsed;
    }

    /// <summary>
    /// The bare word "help" counts as well as the flags, so a folder literally named help cannot be
    /// passed as a positional.
    /// </summary>
    private static bool IsHelp(string arg)
    {
        return arg.Equals("-h", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals("--help", StringComparison.OrdinalIgnoreCase) ||
               arg.Equals("help", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Receives an already lower-cased command. Every alias handled by Main's switch must appear
    /// here, or Parse rejects the alias before dispatch.
    /// </summary>
    private static bool IsKnownCommand(string command)
    {
        return command is
            "batch-segmentation" or "batch-seg" or "seg" or
            "batch-degeneration-index" or "batch-di" or "di" or
            "segmentation-preview" or "preview-segmentation" or "seg-preview" or
            "segmentation-spot-preview" or
            "degeneration-index-preview" or "preview-degeneration-index" or "di-preview" or "preview-di" or
            "segmentation-settings-create" or "create-segmentation-settings" or "seg-settings-create" or "segmentation-settings-json" or
            "degeneration-index-settings-create" or "di-settings-create" or "create-di-settings" or "di-settings-json" or
            "incarta-to-seg" or "convert-incarta" or "incarta-protocol-to-seg" or
            "create-wavelength-settings" or "wavelength-settings" or "wv-settings" or
            "annotation-export" or "annotations" or "export-annotations" or
            "import-seg-annotations" or "import-seg-annos" or "seg-annotations" or "seg-annos" or
            "model-conversion" or "convert-model" or "model-to-onnx" or "keras-to-onnx" or
            "pth-to-onnx" or "pt-to-onnx" or "h5-to-onnx" or
            "model-quantization" or "quantize-model" or "quantize-onnx" or "onnx-quantize" or
            "histogram-export" or "hist" or "histograms" or
            "stitching-export" or "stitch" or "stitching" or
            "run-apres" or "open-apres" or "apres" or
            "five-layout-mixplan" or "fiv-layout-mixplan" or "layout-mixplan" or
            "five-layout-export" or "fiv-layout-export" or "layout-export" or
            "image-export" or "export-image" or "images" or
            "compile-seg" or "compile-segmentation" or "seg-compile" or
            "compile-incarta" or "incarta-compile" or
            "convert-ome-tiff" or "ome-tiff-convert" or "convert-czi" or "split-ome-tiff" or "convert-cellomics" or "convert-plate" or
            "tecan" or "decode-tecan" or "tecan-decode" or
            "traverse-plates" or "find-plates" or "plate-traverse" or "plates" or
            "exception-upload-smoke" or "exception-smoke" or
            "issue-upload-smoke" or "issue-report-smoke" or "report-issue-smoke" or
            "raft-export" or "rafts" or "export-rafts";
    }

    /// <summary>
    /// Written as an exclusion list, so any command not named here needs a settings file. A new
    /// command that runs without one must be added to this list.
    /// </summary>
    private static bool RequiresSettingsJson(string command)
    {
        return command is not (
            "histogram-export" or "hist" or "histograms" or
            "import-seg-annotations" or "import-seg-annos" or "seg-annotations" or "seg-annos" or
            "incarta-to-seg" or "convert-incarta" or "incarta-protocol-to-seg" or
            "create-wavelength-settings" or "wavelength-settings" or "wv-settings" or
            "model-conversion" or "convert-model" or "model-to-onnx" or "keras-to-onnx" or
            "pth-to-onnx" or "pt-to-onnx" or "h5-to-onnx" or
            "quantize-model" or "quantize-onnx" or "onnx-quantize" or "model-quantization" or
            "convert-ome-tiff" or "ome-tiff-convert" or "convert-czi" or "split-ome-tiff" or "convert-cellomics" or "convert-plate" or
            "run-apres" or "open-apres" or "apres" or
            "issue-upload-smoke" or "issue-report-smoke" or "report-issue-smoke" or
            "compile-incarta" or "incarta-compile" or
            "traverse-plates" or "find-plates" or "plate-traverse" or "plates" or "exception-smoke" or "exception-upload-smoke" or
            "tecan-decode" or "decode-tecan" or "tecan" or
            "compile-seg" or "compile-segmentation" or "seg-compile");
    }

    /// <summary>
    /// These commands may run with no folders at all; any folders that are given are still expanded
    /// and passed on.
    /// </summary>
    private static bool FoldersOptionalFromSettings(string command)
    {
        // annotation/raft/stitching/image exports resolve their folder from the JSON's
        // "ExportedFrom" field, so the folder argument is optional on the command line.
        return command is
            "annotation-export" or "annotations" or "raft-export" or "export-annotations" or
            "stitching-export" or "stitching" or "stitch" or
            "image-export" or "export-image" or "images" or
            "rafts" or "export-rafts";
    }

    /// <summary>
    /// For these commands Parse replaces the folder list with an empty array, so positionals that
    /// reach the folder branch are dropped.
    /// </summary>
    private static bool IsFileOnlyCommand(string command)
    {
        return IsModelFileCommand(command) ||
            IsTecanDecodeCommand(command) ||
            IsFiveLayoutCommand(command) ||
            IsSegmentationSettingsCreatorCommand(command) ||
            IsDegenerationIndexSettingsCreatorCommand(command) ||
            IsIncartaToSegCommand(command) ||
            IsDiagnosticsCommand(command);
    }

    /// <summary>
    /// These are the same names TryRunDiagnostics handles before Parse runs.
    /// </summary>
    private static bool IsDiagnosticsCommand(string command)
    {
        return command == "exception-upload-smoke" ||
               command == "exception-smoke" ||
               command == "issue-upload-smoke" ||
               command == "issue-report-smoke" ||
               command == "report-issue-smoke";
    }

    private static bool IsIncartaToSegCommand(string command)
    {
        return command == "incarta-to-seg" || command == "convert-incarta" || command == "incarta-protocol-to-seg";
    }

    private static bool IsSegmentationSettingsCreatorCommand(string command)
    {
        return command == "segmentation-settings-create" ||
            command == "seg-settings-create" ||
            command == "create-segmentation-settings" ||
            command == "segmentation-settings-json";
    }

    private static bool IsDegenerationIndexSettingsCreatorCommand(string command)
    {
        return command == "degeneration-index-settings-create" ||
            command == "di-settings-create" ||
            command == "create-di-settings" ||
            command == "di-settings-json";
    }

    private static bool IsModelFileCommand(string command)
    {
        return IsModelConversionCommand(command) || IsModelQuantizationCommand(command);
    }

    private static bool IsModelConversionCommand(string command)
    {
        return command == "model-conversion" ||
            command == "convert-model" ||
            command == "model-to-onnx" ||
            command == "keras-to-onnx" ||
            command == "pth-to-onnx" ||
            command == "pt-to-onnx" ||
            command == "h5-to-onnx";
    }

    private static bool IsModelQuantizationCommand(string command)
    {
        return command == "model-quantization" ||
            command == "quantize-model" ||
            command == "quantize-onnx" ||
            command == "onnx-quantize";
    }

    private static bool IsTecanDecodeCommand(string command)
    {
        return command == "tecan-decode" || command == "decode-tecan" || command == "tecan";
    }

    /// <summary>
    /// Only these names send --root values to the plate search roots, and only these use plate-ID
    /// expansion.
    /// </summary>
    private static bool IsOpenApresCommand(string command)
    {
        return command == "open-apres" || command == "run-apres" || command == "apres";
    }

    private static bool IsFiveLayoutCommand(string command)
    {
        return command == "five-layout-mixplan" ||
            command == "fiv-layout-mixplan" ||
            command == "layout-mixplan" ||
            command == "five-layout-export" ||
            command == "fiv-layout-export" ||
            command == "layout-export";
    }

    /// <summary>
    /// Quantization accepts only .onnx input. Conversion accepts .pth, .pt, .h5, .hdf5 and .keras.
    /// The caller tests this before IsModelMetadataFile, so a model file is never taken as
    /// metadata.
    /// </summary>
    private static bool IsModelInputFile(string path, string command)
    {
        var extension = Path.GetExtension(path);
        if (IsModelQuantizationCommand(command))
        {
            return extension.Equals(".onnx", StringComparison.OrdinalIgnoreCase);
        }

        return extension.Equals(".pth", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".pt", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".h5", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".hdf5", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".keras", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A file counts as metadata if it ends in .json or .meta, or if ".meta." appears anywhere in
    /// its name, such as "net.meta.yaml".
    /// </summary>
    private static bool IsModelMetadataFile(string path)
    {
        var extension = Path.GetExtension(path);
        var fileName = Path.GetFileName(path);
        return extension.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".meta", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains(".meta.", StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimQuotes(string value)
    {
        // Whitespace is removed before quotes, so "\" x \"" becomes " x " with its inner spaces
        // kept.
        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Takes a writer so that the same text can go to stdout for plain help or to stderr when
    /// stdout must hold only JSON.
    /// </summary>
    private static void PrintUsage(TextWriter writer)
    {
        writer.WriteLine("FiveAvalonia.Cli");
        writer.WriteLine();
        writer.WriteLine("Segmentation preview/settings-create accept --nucleus-adjustment and --collar-adjustment with a JSON object:");
        writer.WriteLine("  {\"Operation\":\"Contract\",\"Amount\":10,\"Units\":\"%\"}  (Off/Expand/Contract; Pixels/µm/%). Omit to preserve saved choices.");
        writer.WriteLine("  Nucleus is adjusted first. Pixels use the segmentation grid; µm requires calibration; % uses equivalent radius.");
        writer.WriteLine("  Legacy --collar/--collar-pixels still works; do not combine it with --collar-adjustment.");
        writer.WriteLine();
        writer.WriteLine("Usage:");
        writer.WriteLine("  FiveAvalonia.Cli batch-segmentation <settings.json> <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli batch-di <settings.json> <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli segmentation-preview <settings.json> [--output <folder>] [--segmentation-mode Traditional|Adaptive|Neural] [--splitting-algorithm None|ShapeWatershed|LegacyDenseIntensity|HybridWatershed] [--model <model.onnx> --meta <model.meta.json>] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--max-height-width-ratio 0.25|4:1] [--object-wavelength 1-8] [--object-threshold <90|90/9>] [--collar 6|-4] [--cell-mask-wavelength 4|NONE] [--cell-mask-threshold 90|80/12] [--min-foreground-above-background 10.5] [--spot-wavelength 2|NONE] [--spot-min 1] [--spot-max 50] [--spot-name Mito] [--spot-threshold 90/9] [--adaptive-background 15] [--preview-field <Well/FOV>] <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli segmentation-spot-preview <settings.json> [--output <folder>] [--spot-options <options.json>] <plate-folder>");
        writer.WriteLine("  FiveAvalonia.Cli segmentation-settings-create <settings.json> [--output <settings.json|folder>] [--segmentation-mode Traditional|Adaptive|Neural] [--splitting-algorithm None|ShapeWatershed|LegacyDenseIntensity|HybridWatershed] [--model <model.onnx> --meta <model.meta.json>] [--object-name Nuclei] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--max-height-width-ratio 0.25|4:1] [--object-wavelength 1-8] [--object-threshold 67.2|90/10] [--collar 6|-4] [--cell-mask-wavelength 4|NONE] [--cell-mask-threshold 90|80/12] [--min-foreground-above-background 10.5] [--spot-wavelength 2|NONE] [--spot-min 1] [--spot-max 50] [--spot-threshold 90/9] [--spherical|--elongated] [--format png|jpg|tiff] [--advanced-setting Name=Value ...]");
        writer.WriteLine("    Adaptive uses adaptive Otsu and shape declumping (OTSU remains an alias). Expert settings MinimumThreshold=8 (0-255 scale) and PaddingBudget=0.25 usually stay at their defaults; override with --advanced-setting MinimumThreshold=VALUE or PaddingBudget=VALUE. Areas remain pixels, with Max greater than Min; invalid overrides are rejected. Adaptive also takes OtsuFloor=70 (the lowest local threshold, as a percent of the whole-field threshold, 0-100), OtsuMultiLevel=true|false (threshold between the background and the dim objects, so dim nuclei next to bright ones are kept) and OtsuBackground=0 (background-subtraction radius in segmentation-grid pixels like Core's BS; 0 is off). There is no diameter setting: Min and Max Area set the sizes.");
        writer.WriteLine("  FiveAvalonia.Cli degeneration-index-preview <settings.json> [--output <folder>] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--di-wavelength 1-8] [--di-threshold <90|90/9>] [--di-compactness 0.3] [--di-max-bounding 5000] [--di-min-perimeter-density 0.4] [--di-slice-modulus 64] [--preview-field <Well/FOV>] <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli degeneration-index-settings-create <settings.json> [--output <settings.json|folder>] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--di-wavelength 1-8] [--di-threshold 90/10] [--di-compactness 0.3] [--di-max-bounding 5000] [--di-min-perimeter-density 0.4] [--di-slice-modulus 64] [--format png|jpg|tiff] [--advanced-setting Name=Value ...]");
        writer.WriteLine("  FiveAvalonia.Cli create-wavelength-settings <plate-folder|timepoint-folder> [--settings <op-spec.json>] [--output <folder>]  (interactive backend: op analyze|colorize|montage|composite|write; analyze levels every channel + suggests a colour per channel and 3 composite fields; colorize tints each channel by its colour; composite renders 3 colour composites; write saves WavelengthSettings.XML)");
        writer.WriteLine("  FiveAvalonia.Cli annotation-export <annotation-export.json> [<folder|folders.txt>] [more folders]  (folder optional if the JSON has \"ExportedFrom\")");
        writer.WriteLine("  FiveAvalonia.Cli import-seg-annotations [--seg-objects <SegObjsCell.txt|TextData|Seg_*>] <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli live-mcp-setup [--json]  (print installed-executable MCP registration snippets)");
        writer.WriteLine("  FiveAvalonia.Cli timepoint-wizard <plate-folder> --options <options.json> --json-only  (inspect/find/configure/preview/measure fixed ROIs)");
        writer.WriteLine("  FiveAvalonia.Cli timepoint-measure <plate-folder> --options <options.json> --json-only  (measure accepted ROI definitions; Ctrl+C cancels)");
        writer.WriteLine("  FiveAvalonia.Cli timepoint-run <plate-folder> --options <options.json> --json-only  (find masks globally/per well, then measure; Ctrl+C cancels)");
        writer.WriteLine("  FiveAvalonia.Cli serve-mcp --stdio --include-live  (combined headless wizards and live GUI tools)");
        writer.WriteLine("  FiveAvalonia.Cli model-conversion <model.pth|model.pt|model.h5|model.keras> [--meta <metadata.json|metadata.meta>] [--output <model.onnx|folder>]");
        writer.WriteLine("  FiveAvalonia.Cli model-quantization <model.onnx> [--meta <metadata.json|metadata.meta>] [--output <quantized.onnx|folder>] [--runs 30]");
        writer.WriteLine("  FiveAvalonia.Cli histogram-export [--output <folder>] <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli stitching-export <stitching-export.json> [<folder|folders.txt>] [more folders]  (folder optional if the JSON has \"ExportedFrom\")");
        writer.WriteLine("  FiveAvalonia.Cli raft-export <raft-export.json> [<folder|folders.txt>] [more folders]  (folder optional if the JSON has \"ExportedFrom\")");
        writer.WriteLine("  FiveAvalonia.Cli image-export <image-export.json> [<folder|folders.txt>] [more folders]  (folder optional if the JSON has \"ExportedFrom\")");
        writer.WriteLine("  FiveAvalonia.Cli serve-live-mcp --stdio  (MCP bridge for controlling the running FiveAvalonia GUI)");
        writer.WriteLine("  FiveAvalonia.Cli five-layout-mixplan <form-fields.json> [--output <MixPlan.txt|folder>] [--random|--ordered]");
        writer.WriteLine("  FiveAvalonia.Cli five-layout-export <form-fields.json> [--output <folder>] [--random|--ordered] [--overwrite]");
        writer.WriteLine("  FiveAvalonia.Cli compile-seg [--output <folder>] [--with-images|--copy-supplemental] <Seg_*|Seg|plate folder> [more folders]  (default output: C:\\Temp\\Compilations)");
        writer.WriteLine("  FiveAvalonia.Cli compile-incarta [--output <folder>] <analysis|Results|plate folder> [more folders]  (default output: C:\\Temp\\Compilations)");
        writer.WriteLine("  FiveAvalonia.Cli tecan-decode <protocol.tdd|protocol.xml> [--output <folder>]");
        writer.WriteLine("  FiveAvalonia.Cli convert-plate <plate folder> [more folders] [--output <folder>] [--pixel-size-um 0.65]  (alias convert-ome-tiff; writes a copy Five can open, one image per file, pixels unchanged: OME-TIFF that packs several images per file, Thermo Cellomics .C01/.DIB, or Zeiss CZI (uncompressed, Zstandard or JPEG XR); default output: <plate>_Five beside the plate; --pixel-size-um is recorded only when the plate's metadata has no pixel size)");
        writer.WriteLine("  FiveAvalonia.Cli open-apres <plate-id|plate-folder> [more plates] [--root <search-root>] [--max-depth <n>] [--output <manifest-folder>] [--apres-exe <path>]  (one-shot: selects all plate analyses, checks/updates managed Apres, and launches it)");
        writer.WriteLine("  FiveAvalonia.Cli plate-traverse [--prefix FIW] [--rafts-only] [--has-analyses] [--last-days 7] [--last-modified-days 7] [--max-depth <n>] [--output <folder>] <root|roots.txt> [more roots]  (default output: C:\\Temp\\Traversals; default depth is adaptive)");
        writer.WriteLine("  FiveAvalonia.Cli issue-upload-smoke  (emit one synthetic Suggestion issue report and wait up to 7 seconds for upload)");
        writer.WriteLine();
        writer.WriteLine("The .json argument can appear before or after the folder argument for commands that use settings JSON.");
        writer.WriteLine("Progress is written to stderr; the final machine-readable summary is written to stdout as JSON.");
        writer.WriteLine("Pass --json-only (alias --json) for strict machine use: stdout carries EXACTLY one JSON object —");
        writer.WriteLine("  the result on success, or {\"success\":false,\"error\":\"...\"} on failure — and usage/diagnostics go to stderr.");
        writer.WriteLine("  Invoke the built executable (bin/<cfg>/FiveAvalonia.Cli.exe), NOT 'dotnet run', or MSBuild output pollutes stdout.");
    }

    /// <summary>
    /// Shared by every JSON write in this class. WhenWritingNull omits null members, so optional
    /// values that were not supplied vanish from the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// An immutable record of everything Parse produced; null means the option was not given. The
    /// last four parameters have defaults, but Parse always passes all four.
    /// </summary>
    private sealed record CliRequest(
        string Command,
        string? SettingsJson,
        string? OutputFolder,
        string? SegObjectsPath,
        string? ModelInputPath,
        string? ModelMetadataPath,
        string? ModelKind,
        string? InputShape,
        string? InputFilePath,
        string? Prefix,
        string? SegmentationPreviewObjectThreshold,
        int? SegmentationCropWidth,
        int? SegmentationMinArea,
        int? SegmentationMaxArea,
        double? SegmentationMaxOverlap,
        double? SegmentationMaxHeightWidthRatio,
        int? SegmentationObjectWavelength,
        int? SegmentationCollarPixels,
        int? CellMaskWavelength,
        string? CellMaskThreshold,
        float? MinimumForegroundAboveBackground,
        int? SpotWavelength,
        string? SpotName,
        int? SpotMinArea,
        int? SpotMaxArea,
        string? SpotThreshold,
        bool? UseFillCloseEllipses,
        string? SegmentationOutputFormat,
        string? SegmentationMode,
        string? SegmentationObjectName,
        string? PreferredPreviewField,
        int? AdaptiveBackground,
        double? DiFragmentedCompactnessThresh,
        int? DiMaxAreaBounding,
        double? DiMinPerimeterDensity,
        int? DiSliceModulusFactorPreBin,
        IReadOnlyList<string> AdvancedSettings,
        bool RaftsOnly,
        bool OnlyWithAnalysis,
        DateTime? CreatedAfterUtc,
        DateTime? CreatedBeforeUtc,
        DateTime? ModifiedAfterUtc,
        DateTime? ModifiedBeforeUtc,
        int MaxDepth,
        int? OpsetVersion,
        int? WarmupRuns,
        int? BenchmarkRuns,
        string? PythonRuntimePath,
        bool? LayoutRandomizeOrdered,
        bool Overwrite,
        bool CopySupplemental,
        double? PixelSizeUm,
        IReadOnlyList<string> PlateSearchRoots,
        string? ApresExecutablePath,
        IReadOnlyList<string> Folders,
        string? SpotOptionsPath = null,
        string? SplittingAlgorithm = null,
        SegmentationMaskAdjustmentOptions? NucleusAdjustment = null,
        SegmentationMaskAdjustmentOptions? CollarAdjustment = null);

    /// <summary>
    /// Sends each progress message to stderr with a local-time stamp, keeping stdout free for the
    /// final JSON. Blank messages are dropped. Example line: "[14:03:07] Loading plate".
    /// </summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        public void Report(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] {value}");
        }
    }
}
