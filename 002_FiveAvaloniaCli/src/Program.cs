/*
 * Command-line entry point that turns an argument list into one headless tool run and reports the
 * outcome as a single JSON object on stdout, with progress and diagnostics on stderr. Main first
 * lets several front ends claim the arguments: the PathProbe child run, the smoke tests, the
 * timepoint commands and the MCP hosts. Parse then validates what remains into an immutable
 * CliRequest. A switch on the command name calls the matching HeadlessToolRunner method and wraps
 * its result in an anonymous envelope, serialized with the shared JsonOptions. On the main path
 * the exit code is 0 when the command completes, 1 when anything throws, and 2 when Ctrl+C cancels
 * the run.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CoreImageLoader;
using FIVE.VelveRia;
using FiveAvalonia.Cli.Mcp;
using FiveAvalonia.Services;
using DORNEVIA.Seg;

namespace FiveAvalonia.Cli;

/// <summary>
/// Static host for the whole CLI. Apart from the two constants and the shared serializer options
/// below, all state lives in locals and in the immutable CliRequest built by Parse.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Highest user-facing wavelength number the wavelength parsers accept, which makes the valid
    /// range 1 to 8. It is also passed to both plate converters in ConvertOmeTiffPlates.
    /// </summary>
    private const int MaxSupportedWavelength = 8;

    /// <summary>
    /// Serializer settings for every stdout envelope: output is indented, and null-valued
    /// properties are left out, so an unset echo such as outputFolder does not appear at all.
    /// MergeSettingsCreatorOptions copies these settings, and its merge relies on the null
    /// omission.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// How long, in seconds, the issue-upload smoke test waits for the upload queue to flush. The
    /// value is echoed as flushSeconds next to elapsedMs in that test's result, so the two can be
    /// compared.
    /// </summary>
    private const int IssueUploadSmokeFlushSeconds = 7;

    /// <summary>
    /// Runs in fixed stages, and each stage can end the process: the special front ends, then help,
    /// then parsing and dispatch inside a try block. Only the last stage is covered by the catch
    /// clauses below. Failures in the earlier front ends are therefore not turned into this
    /// method's JSON failure object.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Logging and exception upload are configured before anything else runs. Every later
        // LogException call, including those made for parse errors in the catch blocks, then has
        // somewhere to go.
        ExceptionHelper.InitPersistentTraceLog("FiveAvalonia.Cli");
        ExceptionHelper.InitExceptionUploadFromConfig(null, "FiveAvalonia.Cli");
        ExceptionHelper.InitGlobalExceptionHandlers();

        // When PathProbe recognizes the arguments as one of its child runs, it does the work and
        // its exit code is returned at once. Nothing below runs in that case, not even native
        // loader setup.
        var childExitCode = 0;
        if (PathProbe.TryRunChild(args, out childExitCode))
            return childExitCode;

        // Smoke-test commands are answered here, before OpenCV native initialization and before
        // the main parser. They report upload status without going through Parse's folder and
        // settings rules and without the imaging setup below.
        if (TryRunDiagnostics(args, out var diagnosticsExitCode))
            return diagnosticsExitCode;

        // Loads the OpenCvSharp native binaries. This happens before every command dispatched from
        // here on, including the timepoint commands and the MCP hosts.
        OpenCvSharpNativeLoader.Initialize();

        // The timepoint commands receive the full raw argument array, and the MCP hosts below
        // receive it without the command word. All of them bypass Parse, so their options are
        // never checked by IsKnownCommand or by the override rules.
        if (args.Length > 0 && (args[0].Equals("timepoint-wizard", StringComparison.OrdinalIgnoreCase)
                || args[0].Equals("timepoint-measure", StringComparison.OrdinalIgnoreCase)
                || args[0].Equals("timepoint-run", StringComparison.OrdinalIgnoreCase)))
            return await TimePointCommands.RunAsync(args).ConfigureAwait(false);

        if (args.Length > 0 && McpServerHost.IsServeCommand(args[0]))
            return await McpServerHost.RunAsync(args.Skip(1).ToArray()).ConfigureAwait(false);

        // The setup command only prints registration text, so it runs synchronously and its return
        // value becomes the exit code.
        if (args.Length > 0 && LiveMcpServerHost.IsSetupCommand(args[0]))
            return LiveMcpServerHost.PrintSetup(args.Skip(1).ToArray());

        if (args.Length > 0 && LiveMcpServerHost.IsServeCommand(args[0]))
            return await LiveMcpServerHost.RunAsync(args.Skip(1).ToArray()).ConfigureAwait(false);

        // The --json-only switch (alias --json) is detected at any position. It only changes the
        // no-command and help path just below. Parse skips it, and the normal success and failure
        // paths already keep stdout to a single JSON object.
        var jsonOnly = args.Any(a => string.Equals(a, "--json-only", StringComparison.OrdinalIgnoreCase)
            || string.Equals(a, "--json", StringComparison.OrdinalIgnoreCase));

        // With no arguments or a help word in first position, usage is printed and no command
        // runs.
        if (args.Length == 0 || IsHelp(args[0]))
        {
            // With --json-only, stdout is reserved for machine use: usage goes to stderr and
            // the lone stdout object takes the same shape as failure output.
            PrintUsage(jsonOnly ? Console.Error : Console.Out);
            if (jsonOnly)
            {
                Console.Out.WriteLine(JsonSerializer.Serialize(
                    new { success = false, error = "No command given. See usage on stderr." }, JsonOptions));
                // A machine caller gets a non-zero code that matches the success=false object just
                // written.
                return 1;
            }
            // Plain interactive help is a normal exit.
            return 0;
        }

        try
        {
            // Parse reports every validation failure as an ArgumentException. Because it runs
            // inside this try, the message goes to stderr together with usage, and to the error
            // field of the stdout JSON, with exit code 1.
            var request = Parse(args);
            using var cts = new CancellationTokenSource();
            // Ctrl+C becomes token cancellation instead of process termination. Setting e.Cancel
            // keeps the process alive, so the running operation can observe cts.Token and throw
            // OperationCanceledException. That exception reaches the catch below, which prints the
            // Canceled object and returns 2.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cts.Cancel();
                Console.Error.WriteLine("Cancellation requested...");
            };

            // Only one runner and one progress sink are created, for whichever branch runs.
            // Progress lines go to stderr, so stdout carries nothing but the final JSON.
            var runner = new HeadlessToolRunner();
            var progress = new ConsoleProgress();

            // Each arm builds an anonymous envelope. Its command field holds the canonical name
            // rather than the alias typed, it echoes the inputs used, and it puts the runner's
            // result in data. Most arms hard-code success=true because any runner failure throws
            // to the catches below. SettingsJson! is safe for commands in RequiresSettingsJson,
            // since Parse rejects a missing settings file for them. The spot preview calls
            // Folders.Single(), which throws unless exactly one folder was given. Its options file
            // is read case-insensitively, and a null document is rejected.
            object result = request.Command switch
            {
                "batch-segmentation" or "batch-seg" or "seg" =>
                    new
                    {
                        command = "batch-segmentation",
                        success = true,
                        settingsJson = request.SettingsJson,
                        folders = request.Folders,
                        data = await runner.RunBatchSegmentationAsync(request.Folders, request.SettingsJson!, progress, cts.Token)
                            .ConfigureAwait(false)
                    },
                "batch-degeneration-index" or "batch-di" or "di" =>
                    new
                    {
                        command = "batch-degeneration-index",
                        success = true,
                        settingsJson = request.SettingsJson,
                        folders = request.Folders,
                        data = await runner.RunBatchDegenerationIndexAsync(request.Folders, request.SettingsJson!, progress, cts.Token)
                            .ConfigureAwait(false)
                    },
                "segmentation-spot-preview" =>
                    new
                    {
                        command = "segmentation-spot-preview",
                        success = true,
                        data = await runner.PreviewSpotTuningAsync(
                            request.Folders.Single(),
                            request.SettingsJson!,
                            request.OutputFolder,
                            request.SpotOptionsPath is null
                                ? new SpotTuningOptions()
                                : JsonSerializer.Deserialize<SpotTuningOptions>(File.ReadAllText(request.SpotOptionsPath),
                                      new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                                    ?? throw new ArgumentException("Spot options JSON cannot be null."),
                            progress,
                            cts.Token).ConfigureAwait(false)
                    },
                "segmentation-preview" or "preview-segmentation" or "seg-preview" =>
                    new
                    {
                        command = "segmentation-preview",
                        success = true,
                        settingsJson = request.SettingsJson,
                        outputFolder = request.OutputFolder,
                        folders = request.Folders,
                        data = await runner.PreviewSegmentationAsync(
                            request.Folders,
                            request.SettingsJson!,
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
                            request.CollarAdjustment,
                            request.WavelengthDisplay,
                            BuildSegmentationAdvancedSettings(request.AdvancedSettings),
                            request.UseFillCloseEllipses).ConfigureAwait(false)
                    },
                "degeneration-index-preview" or "di-preview" or "preview-di" or "preview-degeneration-index" =>
                    new
                    {
                        command = "degeneration-index-preview",
                        success = true,
                        settingsJson = request.SettingsJson,
                        outputFolder = request.OutputFolder,
                        folders = request.Folders,
                        data = await runner.PreviewDegenerationIndexAsync(
                            request.Folders,
                            request.SettingsJson!,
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
                            cts.Token,
                            request.DiDebrisRemovalSeg,
                            request.DiFilterParticles,
                            request.WavelengthDisplay,
                            BuildDegenerationIndexAdvancedSettings(request.AdvancedSettings),
                            request.DiDebrisWavelength).ConfigureAwait(false)
                    },
                "segmentation-settings-create" or "seg-settings-create" or "create-segmentation-settings" or "segmentation-settings-json" =>
                    new
                    {
                        command = "segmentation-settings-create",
                        success = true,
                        sourceSettingsJson = request.SettingsJson,
                        outputJson = request.OutputFolder,
                        data = runner.CreateSegmentationSettingsJson(
                            request.SettingsJson!,
                            request.OutputFolder,
                            MergeSettingsCreatorOptions(request.CreatorOptionsPath, new SegmentationSettingsCreatorOptions(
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
                                MinimumForegroundAboveBackground: request.MinimumForegroundAboveBackground,
                                AdvancedSettings: BuildSegmentationAdvancedSettings(request.AdvancedSettings),
                                SegmentationMode: request.SegmentationMode,
                                ObjectName: request.SegmentationObjectName,
                                SegmentationModel: request.ModelInputPath,
                                SegmentationModelMetadata: request.ModelMetadataPath,
                                SplittingAlgorithm: request.SplittingAlgorithm,
                                NucleusAdjustment: request.NucleusAdjustment,
                                CollarAdjustment: request.CollarAdjustment,
                                WavelengthDisplay: request.WavelengthDisplay)), progress, cts.Token)
                    },
                "degeneration-index-settings-create" or "di-settings-create" or "create-di-settings" or "di-settings-json" =>
                    new
                    {
                        command = "degeneration-index-settings-create",
                        success = true,
                        sourceSettingsJson = request.SettingsJson,
                        outputJson = request.OutputFolder,
                        data = runner.CreateDegenerationIndexSettingsJson(
                            request.SettingsJson!,
                            request.OutputFolder,
                            MergeSettingsCreatorOptions(request.CreatorOptionsPath, new DegenerationIndexSettingsCreatorOptions(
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
                                BuildDegenerationIndexAdvancedSettings(request.AdvancedSettings),
                                request.DiDebrisRemovalSeg,
                                request.DiFilterParticles,
                                request.WavelengthDisplay,
                                request.DiDebrisWavelength)), progress, cts.Token)
                    },
                "incarta-to-seg" or "convert-incarta" or "incarta-protocol-to-seg" =>
                    new
                    {
                        command = "incarta-to-seg",
                        success = true,
                        protocolJson = request.SettingsJson,
                        outputFolder = request.OutputFolder,
                        data = runner.ConvertIncartaProtocolToSeg(
                            request.SettingsJson!,
                            request.OutputFolder,
                            request.PixelSizeUm,
                            progress,
                            cts.Token)
                    },
                "create-wavelength-settings" or "wv-settings" or "wavelength-settings" =>
                    new
                    {
                        command = "create-wavelength-settings",
                        success = true,
                        folder = request.Folders.FirstOrDefault(),
                        outputFolder = request.OutputFolder,
                        data = (object)runner.RunWavelengthOp(request.Folders.FirstOrDefault() ?? "",
                            request.SettingsJson, request.OutputFolder, progress, cts.Token)
                    },
                "annotation-export" or "annotations" or "export-annotations" =>
                    new
                    {
                        command = "annotation-export",
                        success = true,
                        settingsJson = request.SettingsJson,
                        folders = request.Folders,
                        data = runner.ExportAnnotations(request.Folders, request.SettingsJson!, progress, cts.Token)
                    },
                "import-seg-annotations" or "seg-annotations" or "seg-annos" or "import-seg-annos" =>
                    new
                    {
                        command = "import-seg-annotations",
                        success = true,
                        segObjectsPath = request.SegObjectsPath,
                        folders = request.Folders,
                        data = runner.ImportSegAnnotations(request.Folders, request.SegObjectsPath, progress, cts.Token)
                    },
                "model-conversion" or "convert-model" or "model-to-onnx" or "keras-to-onnx" or "pth-to-onnx" or "pt-to-onnx" or "h5-to-onnx" =>
                    new
                    {
                        command = "model-conversion",
                        success = true,
                        modelInputPath = request.ModelInputPath,
                        modelMetadataPath = request.ModelMetadataPath,
                        outputFolder = request.OutputFolder,
                        data = await runner.ConvertModelAsync(
                            request.ModelInputPath!,
                            request.ModelMetadataPath,
                            request.OutputFolder,
                            request.ModelKind,
                            request.InputShape,
                            request.OpsetVersion,
                            request.PythonRuntimePath,
                            progress,
                            cts.Token).ConfigureAwait(false)
                    },
                "model-quantization" or "quantize-model" or "quantize-onnx" or "onnx-quantize" =>
                    new
                    {
                        command = "model-quantization",
                        success = true,
                        modelInputPath = request.ModelInputPath,
                        modelMetadataPath = request.ModelMetadataPath,
                        outputFolder = request.OutputFolder,
                        data = await runner.QuantizeModelAsync(
                            request.ModelInputPath!,
                            request.ModelMetadataPath,
                            request.OutputFolder,
                            request.InputShape,
                            request.WarmupRuns,
                            request.BenchmarkRuns,
                            request.PythonRuntimePath,
                            progress,
                            cts.Token).ConfigureAwait(false)
                    },
                "histogram-export" or "histograms" or "hist" =>
                    new
                    {
                        command = "histogram-export",
                        success = true,
                        outputFolder = request.OutputFolder,
                        folders = request.Folders,
                        data = await runner.ExportHistogramsAsync(request.Folders, request.OutputFolder, progress, cts.Token)
                            .ConfigureAwait(false)
                    },
                "stitching-export" or "stitching" or "stitch" =>
                    new
                    {
                        command = "stitching-export",
                        success = true,
                        settingsJson = request.SettingsJson,
                        folders = request.Folders,
                        data = await runner.ExportStitchesAsync(request.Folders, request.SettingsJson!, progress, cts.Token)
                            .ConfigureAwait(false)
                    },
                "raft-export" or "rafts" or "export-rafts" =>
                    new
                    {
                        command = "raft-export",
                        success = true,
                        settingsJson = request.SettingsJson,
                        folders = request.Folders,
                        data = await runner.ExportRaftsAsync(request.Folders, request.SettingsJson!, progress, cts.Token)
                            .ConfigureAwait(false)
                    },
                "image-export" or "images" or "export-image" =>
                    new
                    {
                        command = "image-export",
                        success = true,
                        settingsJson = request.SettingsJson,
                        folders = request.Folders,
                        data = await runner.ExportImagesAsync(request.Folders, request.SettingsJson!, progress, cts.Token)
                            .ConfigureAwait(false)
                    },
                "five-layout-mixplan" or "fiv-layout-mixplan" or "layout-mixplan" =>
                    new
                    {
                        command = "five-layout-mixplan",
                        success = true,
                        settingsJson = request.SettingsJson,
                        outputFolder = request.OutputFolder,
                        randomOrderOverride = request.LayoutRandomizeOrdered,
                        data = runner.BuildFiveLayoutMixPlan(
                            request.SettingsJson!,
                            request.OutputFolder,
                            request.LayoutRandomizeOrdered,
                            progress,
                            cts.Token)
                    },
                "five-layout-export" or "fiv-layout-export" or "layout-export" =>
                    new
                    {
                        command = "five-layout-export",
                        success = true,
                        settingsJson = request.SettingsJson,
                        outputFolder = request.OutputFolder,
                        randomOrderOverride = request.LayoutRandomizeOrdered,
                        overwrite = request.Overwrite,
                        data = runner.ExportFiveLayoutArrangement(
                            request.SettingsJson!,
                            request.OutputFolder,
                            request.LayoutRandomizeOrdered,
                            request.Overwrite,
                            progress,
                            cts.Token)
                    },
                "compile-segmentation" or "seg-compile" or "compile-seg" =>
                    new
                    {
                        command = "compile-seg",
                        success = true,
                        outputFolder = request.OutputFolder,
                        copySupplemental = request.CopySupplemental,
                        folders = request.Folders,
                        data = runner.CompileSeg(request.Folders, request.OutputFolder, progress, cts.Token, request.CopySupplemental)
                    },
                "compile-incarta" or "incarta-compile" =>
                    new
                    {
                        command = "compile-incarta",
                        success = true,
                        outputFolder = request.OutputFolder,
                        folders = request.Folders,
                        data = runner.CompileIncarta(request.Folders, request.OutputFolder, progress, cts.Token)
                    },
                "tecan-decode" or "decode-tecan" or "tecan" =>
                    new
                    {
                        command = "tecan-decode",
                        success = true,
                        inputFilePath = request.InputFilePath,
                        outputFolder = request.OutputFolder,
                        data = runner.DecodeTecan(request.InputFilePath!, request.OutputFolder, progress, cts.Token)
                    },
                "open-apres" or "run-apres" or "apres" =>
                    await RunOpenApresCommandAsync(runner, request, progress, cts.Token).ConfigureAwait(false),
                "convert-ome-tiff" or "convert-incucyte" or "convert-plate" or "ome-tiff-convert" or "split-ome-tiff" or "convert-cellomics" or "convert-czi" =>
                    new
                    {
                        command = "convert-plate",
                        success = true,
                        folders = request.Folders,
                        data = ConvertOmeTiffPlates(request.Folders, request.OutputFolder, request.PixelSizeUm, progress, cts.Token)
                    },
                "plate-traverse" or "traverse-plates" or "find-plates" or "plates" =>
                    new
                    {
                        command = "plate-traverse",
                        success = true,
                        roots = request.Folders,
                        nameFilter = request.Prefix,
                        raftsOnly = request.RaftsOnly,
                        onlyWithAnalysis = request.OnlyWithAnalysis,
                        data = runner.TraversePlates(
                            request.Folders,
                            request.Prefix ?? string.Empty,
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
                "exception-upload-smoke" or "exception-smoke" =>
                    RunExceptionUploadSmoke(),
                "issue-upload-smoke" or "issue-report-smoke" or "report-issue-smoke" =>
                    RunIssueUploadSmoke(),
                _ => throw new ArgumentException($"Unknown command '{request.Command}'.")
            };

            // The envelope is serialized with JsonOptions. Property names come out exactly as
            // written in the arms, and null echoes are omitted. In this method this is the only
            // stdout write on the success path.
            var envelope = result;
            Console.Out.WriteLine(JsonSerializer.Serialize(envelope, JsonOptions));
            return 0;
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException derives from Exception, so this catch has to come before
            // the general one. Cancellation is not logged as an exception, and it gets its own
            // exit code 2.
            Console.Error.WriteLine("Canceled.");
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = "Canceled." }, JsonOptions));
            return 2;
        }
        catch (Exception ex)
        {
            // Any other failure is logged through ExceptionHelper first: a parse error, a missing
            // file, an invalid JSON option or a runner exception. It is then reported to the user:
            // the message and full usage on stderr, and a success=false object with the same
            // message on stdout.
            ExceptionHelper.LogException(ex);
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine();
            PrintUsage(Console.Error);
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = ex.Message }, JsonOptions));
            return 1;
        }
    }

    /// <summary>
    /// Exercises the exception upload path end to end. It logs one synthetic
    /// InvalidOperationException, waits up to 15 seconds for ExceptionHelper to flush, then reads
    /// back the helper's status properties. The test passes when the local fallback file exists
    /// and, only if upload is configured, the remote write succeeded. An unconfigured machine with
    /// a local file passes. Paths and status text go through IssueReportBuilder.RedactPath before
    /// output.
    /// </summary>
    private static object RunExceptionUploadSmoke()
    {
        // The marker is the prefix plus a 14-digit UTC timestamp, from year down to second. It is
        // returned in the result so this run's log entry can be matched. Two runs within the same
        // second share a marker.
        var marker = "FIVE_EXCEPTION_SMOKE_" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        ExceptionHelper.LogException(new InvalidOperationException(marker));
        // The flush gets a fixed 15-second budget here, longer than the issue smoke test's
        // IssueUploadSmokeFlushSeconds.
        ExceptionHelper.FlushExceptionUpload(TimeSpan.FromSeconds(15));

        var localPath = ExceptionHelper.ExceptionUploadLocalPath;
        var localFileExists = File.Exists(localPath);
        var configured = ExceptionHelper.ExceptionUploadConfigured;
        var remoteWriteSucceeded = ExceptionHelper.ExceptionUploadLastRemoteWriteSucceeded;
        var lastStatus = ExceptionHelper.ExceptionUploadLastStatus;
        // The failure text stays null on success. The checks are ordered so that a missing local
        // file is reported even when the remote write failed as well.
        var failure = (string?)null;
        if (!localFileExists)
            failure = "Exception upload smoke did not write the local fallback file.";
        else if (configured && !remoteWriteSucceeded)
            failure = "Exception upload smoke did not complete the Azure write. " + lastStatus;

        // success is derived from failure, so the two fields cannot disagree. Under JsonOptions
        // the failure property disappears entirely when it is null.
        return new
        {
            command = "exception-upload-smoke",
            success = string.IsNullOrWhiteSpace(failure),
            failure,
            marker,
            localPath = IssueReportBuilder.RedactPath(localPath),
            localFileExists,
            configured,
            remoteWriteSucceeded,
            target = IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadTarget),
            lastStatus = IssueReportBuilder.RedactPath(lastStatus)
        };
    }

    /// <summary>
    /// Sends one synthetic Suggestion issue report through ExceptionHelper.LogIssueReport. It then
    /// checks the same local-file and remote-write conditions as the exception smoke test. The
    /// report text is filled from GitHub Actions environment variables when they are set, so a run
    /// can be tied to its workflow job. Outside Actions it falls back to local placeholders.
    /// </summary>
    private static object RunIssueUploadSmoke()
    {
        // The stopwatch starts before the report is built and stops right after the flush.
        // elapsedMs therefore covers the log call plus the time spent waiting for the upload.
        var stopwatch = Stopwatch.StartNew();
        var marker = "FIVE_ISSUE_SMOKE_" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // Each variable falls back to an empty string when unset. The message builder below then
        // prints that as (local).
        var runId = Environment.GetEnvironmentVariable("GITHUB_RUN_ID") ?? "";
        var runAttempt = Environment.GetEnvironmentVariable("GITHUB_RUN_ATTEMPT") ?? "";
        var workflow = Environment.GetEnvironmentVariable("GITHUB_WORKFLOW") ?? "";
        var refName = Environment.GetEnvironmentVariable("GITHUB_REF_NAME") ?? "";
        var sha = Environment.GetEnvironmentVariable("GITHUB_SHA") ?? "";
        var actor = Environment.GetEnvironmentVariable("GITHUB_ACTOR") ?? "";
        // inActions only selects the reporter name passed to LogIssueReport. The message is built
        // the same way inside and outside Actions.
        var inActions = string.Equals(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"), "true", StringComparison.OrdinalIgnoreCase);
        // The message has one field per line. A blank value becomes (local), except Actor, which
        // falls back to the OS user name. A run outside Actions therefore prints "Workflow:
        // (local)" and "Actor:" followed by Environment.UserName.
        var message = string.Join(Environment.NewLine,
            "Automated GitHub Actions Report Issue smoke test.",
            "This is a synthetic Suggestion used to verify the FiveStorage issue-report upload path.",
            "Marker: " + marker,
            "Workflow: " + (string.IsNullOrWhiteSpace(workflow) ? "(local)" : workflow),
            "RunId: " + (string.IsNullOrWhiteSpace(runId) ? "(local)" : runId),
            "RunAttempt: " + (string.IsNullOrWhiteSpace(runAttempt) ? "(local)" : runAttempt),
            "Ref: " + (string.IsNullOrWhiteSpace(refName) ? "(local)" : refName),
            "Sha: " + (string.IsNullOrWhiteSpace(sha) ? "(local)" : sha),
            "Actor: " + (string.IsNullOrWhiteSpace(actor) ? Environment.UserName : actor));

        // The same message is passed for both text arguments. The reporter is a fixed label under
        // Actions and the OS user name otherwise, with the same fixed contact address in both
        // cases.
        ExceptionHelper.LogIssueReport(
            "Suggestion",
            inActions ? "GitHub Actions Smoke Test" : Environment.UserName,
            "actions@fiveavalonia.local",
            message,
            message);

        // Waits at most IssueUploadSmokeFlushSeconds (7) for queued uploads. The status properties
        // are read only after this wait.
        ExceptionHelper.FlushExceptionUpload(TimeSpan.FromSeconds(IssueUploadSmokeFlushSeconds));
        stopwatch.Stop();

        var localPath = ExceptionHelper.ExceptionUploadLocalPath;
        var localFileExists = File.Exists(localPath);
        var configured = ExceptionHelper.ExceptionUploadConfigured;
        var remoteWriteSucceeded = ExceptionHelper.ExceptionUploadLastRemoteWriteSucceeded;
        var lastStatus = ExceptionHelper.ExceptionUploadLastStatus;
        // The pass rules match the exception smoke test: the local fallback file must exist, and a
        // successful remote write is required only when upload is configured.
        var failure = (string?)null;
        if (!localFileExists)
            failure = "Issue upload smoke did not write the local fallback file.";
        else if (configured && !remoteWriteSucceeded)
            failure = "Issue upload smoke did not complete the Azure write. " + lastStatus;

        // Besides the shared status fields, this result carries the category, the elapsed time and
        // the 7-second flush budget. An elapsedMs close to flushSeconds shows that the wait used
        // its whole budget.
        return new
        {
            command = "issue-upload-smoke",
            success = string.IsNullOrWhiteSpace(failure),
            failure,
            marker,
            category = "Suggestion",
            elapsedMs = stopwatch.ElapsedMilliseconds,
            flushSeconds = IssueUploadSmokeFlushSeconds,
            localPath = IssueReportBuilder.RedactPath(localPath),
            localFileExists,
            configured,
            remoteWriteSucceeded,
            target = IssueReportBuilder.RedactPath(ExceptionHelper.ExceptionUploadTarget),
            lastStatus = IssueReportBuilder.RedactPath(lastStatus)
        };
    }

    /// <summary>
    /// Passes folders, plate search roots, output folder, executable path and depth from the
    /// request to OpenApresAsync. A result with Success false is turned into an
    /// InvalidOperationException carrying its Message. Main's catch then reports it with exit code
    /// 1 and the usual failure JSON, rather than printing a success=false envelope with exit code
    /// 0.
    /// </summary>
    private static async Task<object> RunOpenApresCommandAsync(HeadlessToolRunner runner, CliRequest request,
        IProgress<string> progress, CancellationToken cancellationToken)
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
            throw new InvalidOperationException(result.Message);

        // Only reached on success, so success here is always true. The whole result object is
        // still echoed in data.
        return new
        {
            command = "open-apres",
            success = result.Success,
            folders = request.Folders,
            plateSearchRoots = request.PlateSearchRoots,
            data = result
        };
    }

    /// Writes a converted copy of each plate and returns a small per-plate result.
    /// Without <paramref name="outputFolder" />, each plate goes to its default output folder.
    /// With one plate the explicit folder is used as is; with several, a <c>&lt;plate&gt;_Five</c>
    /// folder is created for each plate beneath it.
    private static List<OmeTiffConversionResult> ConvertOmeTiffPlates(IReadOnlyList<string> folders,
        string? outputFolder, double? pixelSizeUm, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // One result per input folder, in input order. No exception is caught here, so a converter
        // failure stops the loop, the results gathered so far are lost, and the error reaches
        // Main.
        var results = new List<OmeTiffConversionResult>();
        foreach (var folder in folders)
        {
            // Trailing separators are trimmed so that Path.GetFileName returns the plate folder's
            // own name. For example, D:\Plates\P1\ becomes D:\Plates\P1, whose name P1 later gives
            // the P1_Five subfolder.
            var input = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // An Incucyte export gets its XDCE in place, or beside a copy of its images with --output.
            if (IncucytePlateConverter.IsIncucyteFolder(input))
            {
                // This converter takes the explicit --output as is, or an empty string when none
                // was given, instead of the per-plate _Five scheme below. Unlike the general
                // converter, it receives pixelSizeUm only once.
                results.Add(IncucytePlateConverter.Convert(input, outputFolder ?? "", progress, null, cancellationToken, MaxSupportedWavelength, pixelSizeUm));
                continue;
            }
            // folders.Count counts every input, including plates handled by the branch above. With
            // --output D:\Out and plates P1 and P2, the results go to D:\Out\P1_Five and
            // D:\Out\P2_Five. A single plate writes straight into D:\Out.
            var output = outputFolder is null
                ? OmeTiffConverter.DefaultOutputFolder(input)
                : folders.Count == 1 ? outputFolder : Path.Combine(outputFolder, Path.GetFileName(input) + "_Five");

            // The same pixel size is passed to two converter parameters. It is null unless
            // --pixel-size-um (or an alias) was given.
            results.Add(OmeTiffConverter.Convert(input, output, progress, cancellationToken, MaxSupportedWavelength,
                pixelSizeUm, pixelSizeUm));
        }
        return results;
    }

    /// <summary>
    /// Returns true whenever args[0] names a smoke-test command, whether the test succeeded or
    /// threw, so Main stops after this call. exitCode is 0 when a result object was written, even
    /// if that object reports success=false. It is 1 when the test itself threw. Any other first
    /// argument returns false, sets exitCode to 0 and leaves the arguments to the later stages.
    /// </summary>
    private static bool TryRunDiagnostics(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0) return false;

        // The command word is trimmed and lower-cased exactly as Parse does, so " Exception-Smoke"
        // is recognized here too.
        var command = args[0].Trim().ToLowerInvariant();
        if (!IsDiagnosticsCommand(command)) return false;

        try
        {
            // Both aliases of each test map to the same methods that Main's switch would call.
            object result = command switch
            {
                "exception-upload-smoke" or "exception-smoke" => RunExceptionUploadSmoke(),
                "issue-upload-smoke" or "issue-report-smoke" or "report-issue-smoke" => RunIssueUploadSmoke(),
                _ => throw new ArgumentException($"Unknown command '{command}'.")
            };

            // The result is written with the shared options, so a null failure field is left out
            // on success.
            Console.Out.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            // The exception is logged and a success=false object is written. Unlike Main's catch,
            // no usage text is printed here.
            ExceptionHelper.LogException(ex);
            Console.Error.WriteLine(ex.Message);
            Console.Out.WriteLine(JsonSerializer.Serialize(new { success = false, error = ex.Message }, JsonOptions));
            exitCode = 1;
            return true;
        }
    }

    /// <summary>
    /// Combines an optional --options JSON file with the options built from explicit flags, and the
    /// flags win property by property. Without a path, the flag-built object is returned unchanged.
    /// Otherwise the file is deserialized into T with names matched case-insensitively and unknown
    /// properties rejected. Both objects are then turned into JsonObject trees, the override tree
    /// is merged into the file's tree, and the result is deserialized back into T.
    /// </summary>
    private static T MergeSettingsCreatorOptions<T>(string? path, T overrides) where T : class
    {
        if (path is null) return overrides;

        // Recursive merge. When both sides hold a JSON object under the same key, the children are
        // merged key by key. Otherwise the change replaces the target value outright, so arrays
        // and scalars are never combined element by element. Keys absent from changes keep their
        // baseline value.
        static void Merge(JsonObject target, JsonObject changes)
        {
            foreach (var change in changes)
            {
                // DeepClone is needed because a JsonNode can belong to only one parent. Assigning
                // change.Value directly into target would throw while that node is still attached
                // to the changes tree.
                if (change.Value is JsonObject changedChild &&
                    target[change.Key] is JsonObject targetChild)
                    Merge(targetChild, changedChild);
                else
                    target[change.Key] = change.Value?.DeepClone();
            }
        }

        // Copying JsonOptions carries over WhenWritingNull, which the merge depends on. Null
        // properties of the overrides, meaning flags that were not passed, are left out of the
        // override tree and so cannot erase values from the file. Any non-null override value
        // replaces the file's value, even if it equals a default. Disallow turns a misspelled
        // property in the options file into an exception instead of a silently ignored key.
        var options = new JsonSerializerOptions(JsonOptions)
        {
            PropertyNameCaseInsensitive = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
        // A file containing the JSON literal null deserializes to null and is rejected here. Type
        // mismatches and unknown properties surface as JsonException from the deserializer.
        var baseline = JsonSerializer.Deserialize<T>(File.ReadAllText(path), options)
            ?? throw new ArgumentException("The creator options JSON must be an object.");

        // Both sides go through SerializeToNode with the same options. Suppose the file sets
        // properties A=50 and B=900, and the flags set only B=1200. The override tree then holds
        // just B=1200, because the rest are null and omitted, so the merged tree has A=50 and
        // B=1200.
        var merged = (JsonObject)JsonSerializer.SerializeToNode(baseline, options)!;
        Merge(merged, (JsonObject)JsonSerializer.SerializeToNode(overrides, options)!);

        // Round-tripping through JSON yields a new T; neither input object is modified.
        return JsonSerializer.Deserialize<T>(merged, options)!;
    }

    /// <summary>
    /// Walks args[1..] once, left to right, matching flags by exact, case-insensitive name. Each
    /// value-taking flag consumes its value through RequireValue and moves on. An argument that
    /// matches no flag is positional, and its role depends on the command. It can be a model or
    /// metadata file, a decode input, the first .json as settings, an output path for file-only
    /// commands, or otherwise a folder. After the loop, cross-option rules are checked and
    /// everything is packed into a CliRequest.
    /// </summary>
    private static CliRequest Parse(string[] args)
    {
        // Only known aliases get past this point. The timepoint and MCP commands never arrive here
        // because Main handles them first.
        var command = args[0].Trim().ToLowerInvariant();
        if (!IsKnownCommand(command))
            throw new ArgumentException($"Unknown command '{command}'.");

        // Null in these locals means the option was not given on the command line. That null state
        // is what later tells an explicit override apart from a value that should be kept from the
        // settings file.
        string? settingsJson = null;
        string? outputFolder = null;
        string? segObjectsPath = null;
        string? modelInputPath = null;
        string? modelMetadataPath = null;
        string? modelKind = null;
        string? inputShape = null;
        string? inputFilePath = null;
        string? prefix = null;
        string? segThreshold = null;
        int? segCropWidth = null;
        int? segMinArea = null;
        int? segMaxArea = null;
        double? segMaxOverlap = null;
        double? segMaxHeightWidthRatio = null;
        int? segObjectWavelength = null;
        int? segCollar = null;
        int? cellMaskWavelength = null;
        string? cellMaskThreshold = null;
        float? minimumForegroundAboveBackground = null;
        int? spotWavelength = null;
        string? spotName = null;
        int? spotMinArea = null;
        int? spotMaxArea = null;
        string? spotThreshold = null;
        bool? fillCloseEllipses = null;
        string? segFormat = null;
        string? segmentationMode = null;
        string? segmentationObjectName = null;
        string? field = null;
        int? adaptiveBackground = null;
        double? diFragmentedCompactnessThresh = null;
        int? diMaxAreaBounding = null;
        double? diMinPerimeterDensity = null;
        int? diSliceModulusFactorPreBin = null;
        string? invertPixels = null;
        string? wavelengthSettingsPath = null;
        bool? diDebrisRemovalSeg = null;
        int? diDebrisWavelength = null;
        bool? diFilterParticles = null;
        // Raw Name=Value strings in the order given. They are only parsed when a command builds
        // its advanced settings, and there a later duplicate name wins.
        var advancedSettings = new List<string>();
        double? pixelSizeUm = null;
        var folders = new List<string>();
        var plateSearchRoots = new List<string>();
        string? apresExecutablePath = null;
        string? spotOptionsPath = null;
        string? creatorOptionsPath = null;
        string? splittingAlgorithm = null;
        SegmentationMaskAdjustmentOptions? nucleusAdjustment = null;
        SegmentationMaskAdjustmentOptions? collarAdjustment = null;
        bool raftsOnly = false;
        bool onlyWithAnalysis = false;
        DateTime? createdAfterUtc = null;
        DateTime? createdBeforeUtc = null;
        DateTime? modifiedAfterUtc = null;
        DateTime? modifiedBeforeUtc = null;
        var maxDepth = 0; // 0 = adaptive
        int? opsetVersion = null;
        int? warmupRuns = null;
        int? benchmarkRuns = null;
        string? pythonRuntimePath = null;
        // Three states: --random sets true, --ordered sets false, and null means no override. The
        // last of the two flags given wins.
        bool? layoutRandomizeOrdered = null;
        var overwrite = false;
        var copySupplemental = false;

        // An index-based loop, because value-taking flags advance i through RequireValue or
        // TryReadOptionalBool. Their values are therefore never seen as separate arguments.
        for (var i = 1; i < args.Length; i++)
        {
            // Arguments are trimmed before matching. Blank entries and the output-mode switch
            // already read in Main are skipped.
            var arg = args[i].Trim();
            if (string.IsNullOrWhiteSpace(arg) || arg.Equals("--json-only", StringComparison.OrdinalIgnoreCase)
                                               || arg.Equals("--json", StringComparison.OrdinalIgnoreCase))
                continue;

            // A help word anywhere after the command prints usage to stdout and ends the process
            // at once with code 0. No JSON object is written.
            if (IsHelp(arg))
            {
                PrintUsage(Console.Out);
                Environment.Exit(0);
                break;
            }

            // An explicit settings flag replaces any .json already taken positionally. Once
            // settingsJson is set, a later positional .json no longer matches the settings rule
            // and falls through to the later positional handling.
            if (arg.Equals("--json", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--settings", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-j", StringComparison.OrdinalIgnoreCase))
            {
                settingsJson = RequireValue(args, ref i, arg);
                continue;
            }

            // --options is only valid for the two settings-create families. Its path is made
            // absolute right away and later feeds MergeSettingsCreatorOptions.
            if (arg.Equals("--options", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsSegmentationSettingsCreatorCommand(command) &&
                    !IsDegenerationIndexSettingsCreatorCommand(command))
                    throw new ArgumentException("--options is for settings-create; spot previews use --spot-options.");
                creatorOptionsPath = Path.GetFullPath(TrimQuotes(RequireValue(args, ref i, arg)));
                continue;
            }

            // Checked against one exact command name, so this flag is accepted only with
            // segmentation-spot-preview.
            if (arg.Equals("--spot-options", StringComparison.OrdinalIgnoreCase))
            {
                if (command != "segmentation-spot-preview")
                    throw new ArgumentException("--spot-options is for segmentation-spot-preview.");
                spotOptionsPath = Path.GetFullPath(TrimQuotes(RequireValue(args, ref i, arg)));
                continue;
            }

            // Folder flags may repeat. Each value joins the same list as positional folders, and
            // any folder-list files among them are expanded after the loop.
            if (arg.Equals("--folder", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--folders", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--folder-list", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-f", StringComparison.OrdinalIgnoreCase))
            {
                folders.Add(RequireValue(args, ref i, arg));
                continue;
            }

            // The last output flag given wins. For several commands a positional argument can also
            // fill outputFolder, but only while it is still null.
            if (arg.Equals("--output", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--output-folder", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--destination", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-o", StringComparison.OrdinalIgnoreCase))
            {
                outputFolder = RequireValue(args, ref i, arg);
                continue;
            }

            // For the open-apres family, search-root values go to plateSearchRoots. For every
            // other command they are ordinary folders, for example the roots walked by
            // plate-traverse.
            if (arg.Equals("--root", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--search-root", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--plate-root", StringComparison.OrdinalIgnoreCase))
            {
                var root = RequireValue(args, ref i, arg);
                if (IsOpenApresCommand(command))
                    plateSearchRoots.Add(root);
                else
                    folders.Add(root);
                continue;
            }

            // The executable path is kept as typed here and made absolute when the request is
            // built.
            if (arg.Equals("--apres-exe", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--apres-path", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--apres-executable", StringComparison.OrdinalIgnoreCase))
            {
                apresExecutablePath = RequireValue(args, ref i, arg);
                continue;
            }

            // A plain on/off switch. --no-copy-supplemental turns it back off, and whichever comes
            // last wins.
            if (arg.Equals("--copy-supplemental", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--copy-supplemental-files", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--include-supplemental", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--with-images", StringComparison.OrdinalIgnoreCase))
            {
                copySupplemental = true;
                continue;
            }

            if (arg.Equals("--no-copy-supplemental", StringComparison.OrdinalIgnoreCase))
            {
                copySupplemental = false;
                continue;
            }

            // Path to existing segmentation results for import-seg-annotations. It is kept raw
            // here and made absolute when the request is built.
            if (arg.Equals("--seg-objects", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--seg-file", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--seg-results", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--seg-results-file", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
            {
                segObjectsPath = RequireValue(args, ref i, arg);
                continue;
            }

            // All four aliases fill the same string, the DI alias included. The threshold stays
            // text, such as 90 or 90/9, and is only trimmed later, never parsed here.
            if (arg.Equals("--object-threshold", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--seg-threshold", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-threshold", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--threshold", StringComparison.OrdinalIgnoreCase))
            {
                segThreshold = RequireValue(args, ref i, arg);
                continue;
            }

            // Must be a number from 1 to MaxSupportedWavelength. Unlike the cell-mask and spot
            // wavelengths, it has no NONE form.
            if (arg.Equals("--object-wavelength", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--segmentation-wavelength", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--seg-wavelength", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-wavelength", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-wv", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--object-wv", StringComparison.OrdinalIgnoreCase))
            {
                segObjectWavelength = ParseRequiredWavelength(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Crop width and both area bounds must be positive integers. Whether Max is above Min
            // is not checked here.
            if (arg.Equals("--crop-width", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--crop", StringComparison.OrdinalIgnoreCase))
            {
                segCropWidth = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--min-area", StringComparison.OrdinalIgnoreCase))
            {
                segMinArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--max-area", StringComparison.OrdinalIgnoreCase))
            {
                segMaxArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Accepts a fraction or a percent; ParseOverlapFraction normalizes both to the range 0
            // to 1.
            if (arg.Equals("--max-overlap", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--max-overlap-fraction", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--max-overlap-percent", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--overlap-percent", StringComparison.OrdinalIgnoreCase))
            {
                segMaxOverlap = ParseOverlapFraction(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // ParseHeightWidthRatio normalizes the value into the range (0, 1], so 4:1, 1:4, 4 and
            // 0.25 all give 0.25.
            if (arg.Equals("--max-height-width-ratio", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--height-width-ratio", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--height-width", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--aspect-ratio", StringComparison.OrdinalIgnoreCase))
            {
                segMaxHeightWidthRatio = ParseHeightWidthRatio(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Legacy collar width in pixels. Any integer is accepted, negatives included.
            if (arg.Equals("--collar", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--collar-pixels", StringComparison.OrdinalIgnoreCase))
            {
                segCollar = ParseInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Both adjustment flags take inline JSON, deserialized case-insensitively. The literal
            // null is rejected with a message naming the flag. Malformed JSON throws
            // JsonException, which Main reports like any other error.
            if (arg.Equals("--nucleus-adjustment", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--collar-adjustment", StringComparison.OrdinalIgnoreCase))
            {
                var json = RequireValue(args, ref i, arg);
                var adjustment = JsonSerializer.Deserialize<SegmentationMaskAdjustmentOptions>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new ArgumentException($"{arg} requires an object with Operation, Amount, and Units.");
                if (arg.Equals("--nucleus-adjustment", StringComparison.OrdinalIgnoreCase))
                    nucleusAdjustment = adjustment;
                else
                    collarAdjustment = adjustment;
                continue;
            }

            // Besides 1 to 8, accepts none-style words and 0 or -1, all of which
            // ParseOptionalWavelength turns into 0.
            if (arg.Equals("--cell-mask-wavelength", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--cell-wavelength", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--cell-mask", StringComparison.OrdinalIgnoreCase))
            {
                cellMaskWavelength = ParseOptionalWavelength(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // The cell-mask threshold stays text, like the object threshold, and is only trimmed
            // later.
            if (arg.Equals("--cell-mask-threshold", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--cell-threshold", StringComparison.OrdinalIgnoreCase))
            {
                cellMaskThreshold = RequireValue(args, ref i, arg);
                continue;
            }

            // Parsed with the invariant culture, so 10.5 works on any machine locale. Negatives,
            // infinity and NaN are rejected.
            if (arg.Equals("--minimum-foreground-above-background", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--min-foreground-above-background", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--min-above-background", StringComparison.OrdinalIgnoreCase))
            {
                minimumForegroundAboveBackground = ParseNonNegativeFloat(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Follows the same 0-for-none rule as the cell-mask wavelength.
            if (arg.Equals("--spot-wavelength", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--spot-mask-wavelength", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--spots", StringComparison.OrdinalIgnoreCase))
            {
                spotWavelength = ParseOptionalWavelength(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--spot-threshold", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--spot-mask-threshold", StringComparison.OrdinalIgnoreCase))
            {
                spotThreshold = RequireValue(args, ref i, arg);
                continue;
            }

            // Spot area bounds must be positive integers; their order is not checked here.
            if (arg.Equals("--spot-min-area", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--spot-min", StringComparison.OrdinalIgnoreCase))
            {
                spotMinArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--spot-max-area", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--spot-max", StringComparison.OrdinalIgnoreCase))
            {
                spotMaxArea = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Spot name is free text, trimmed when the request is built.
            if (arg.Equals("--spot-name", StringComparison.OrdinalIgnoreCase))
            {
                spotName = RequireValue(args, ref i, arg);
                continue;
            }

            // The preferred preview field is passed on as text, for example a Well/FOV string, and
            // only trimmed later.
            if (arg.Equals("--preview-field", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--field", StringComparison.OrdinalIgnoreCase))
            {
                field = RequireValue(args, ref i, arg);
                continue;
            }

            // An integer with no sign or range check. For segmentation settings-create it is
            // copied into the advanced settings after the loop.
            if (arg.Equals("--adaptive-background", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--otsu-background", StringComparison.OrdinalIgnoreCase))
            {
                adaptiveBackground = ParseInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Output format is text. After the loop it is rejected for every command except the
            // settings-create families.
            if (arg.Equals("--format", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--output-format", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--extension", StringComparison.OrdinalIgnoreCase))
            {
                segFormat = RequireValue(args, ref i, arg);
                continue;
            }

            // The DI geometry limits are parsed with the invariant culture. Compactness and
            // perimeter density must be positive numbers; max bounding area and slice modulus must
            // be positive integers.
            if (arg.Equals("--di-compactness", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-fragmented-compactness", StringComparison.OrdinalIgnoreCase))
            {
                diFragmentedCompactnessThresh = ParsePositiveDouble(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--di-max-bounding", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-max-area-bounding", StringComparison.OrdinalIgnoreCase))
            {
                diMaxAreaBounding = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--di-min-perimeter-density", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-perimeter-density", StringComparison.OrdinalIgnoreCase))
            {
                diMinPerimeterDensity = ParsePositiveDouble(RequireValue(args, ref i, arg), arg);
                continue;
            }

            if (arg.Equals("--di-slice-modulus", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-slice-modulus-prebin", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--di-slice", StringComparison.OrdinalIgnoreCase))
            {
                diSliceModulusFactorPreBin = ParsePositiveInt(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // DI on/off flags use the TryParseBool vocabulary. A word outside it throws instead of
            // being ignored.
            if (arg.Equals("--di-debris-removal-seg", StringComparison.OrdinalIgnoreCase))
            {
                diDebrisRemovalSeg = ParseAdvancedBool(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // The invert-pixels and wavelength-settings values are stored separately but together
            // form WavelengthDisplayOptions. Giving either one also counts as an advanced override
            // in the checks after the loop.
            if (arg.Equals("--invert-pixels", StringComparison.OrdinalIgnoreCase))
            {
                invertPixels = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--wavelength-settings", StringComparison.OrdinalIgnoreCase))
            {
                wavelengthSettingsPath = Path.GetFullPath(TrimQuotes(RequireValue(args, ref i, arg)));
                continue;
            }

            if (arg.Equals("--di-particle-filter", StringComparison.OrdinalIgnoreCase))
            {
                diFilterParticles = ParseAdvancedBool(RequireValue(args, ref i, arg), arg);
                continue;
            }

            // Which forms are accepted for the debris wavelength is decided by SegmentationUtils.
            if (arg.Equals("--di-debris-wavelength", StringComparison.OrdinalIgnoreCase))
            {
                diDebrisWavelength = SegmentationUtils.ParseDiDebrisWavelength(RequireValue(args, ref i, arg));
                continue;
            }

            // A flag with an optional value. On its own it means true. If the next argument is a
            // recognized word, the flag takes that word's value and consumes it. So "--spherical
            // false" sets false, while "--spherical --output x" sets true and leaves --output for
            // the next pass.
            if (arg.Equals("--fill-close-ellipses", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--spherical", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--elliptical", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--nuclei", StringComparison.OrdinalIgnoreCase))
            {
                fillCloseEllipses = TryReadOptionalBool(args, ref i) ?? true;
                continue;
            }

            // The splitting algorithm name is passed on as text; it is not checked against the
            // names in the usage text.
            if (arg.Equals("--splitting-algorithm", StringComparison.OrdinalIgnoreCase))
            {
                splittingAlgorithm = RequireValue(args, ref i, arg);
                continue;
            }

            // The mode is passed on as text and trimmed later. Parse does not check it against the
            // mode names shown in usage.
            if (arg.Equals("--segmentation-mode", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--seg-mode", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--object-engine", StringComparison.OrdinalIgnoreCase))
            {
                segmentationMode = RequireValue(args, ref i, arg);
                continue;
            }

            // The object name is later allowed only for segmentation settings-create.
            if (arg.Equals("--object-name", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--segmentation-object-name", StringComparison.OrdinalIgnoreCase))
            {
                segmentationObjectName = RequireValue(args, ref i, arg);
                continue;
            }

            // Each occurrence adds one Name=Value string. The syntax is only checked when a
            // builder parses the list.
            if (arg.Equals("--advanced-setting", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--advanced-override", StringComparison.OrdinalIgnoreCase))
            {
                advancedSettings.Add(RequireValue(args, ref i, arg));
                continue;
            }

            // The negative forms set an explicit false, so false stays distinct from null (not
            // given) in the override checks.
            if (arg.Equals("--no-fill-close-ellipses", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--elongated", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--tubulin", StringComparison.OrdinalIgnoreCase))
            {
                fillCloseEllipses = false;
                continue;
            }

            // General input file path. For the decode family, --input also lands in this field.
            if (arg.Equals("--file", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--input-file", StringComparison.OrdinalIgnoreCase))
            {
                inputFilePath = RequireValue(args, ref i, arg);
                continue;
            }

            // Must be a positive number in the invariant culture, for example 0.65 microns per
            // pixel.
            if (arg.Equals("--pixel-size", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--pixel-size-um", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--um-per-px", StringComparison.OrdinalIgnoreCase))
            {
                var raw = RequireValue(args, ref i, arg);
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
                    throw new ArgumentException($"Invalid {arg} value '{raw}'; expected a positive number of microns per pixel.");
                pixelSizeUm = parsed;
                continue;
            }

            // The meaning depends on the command: for the decode family this is the input file,
            // and for every other command it is the model path.
            if (arg.Equals("--input", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--model", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--pth", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-i", StringComparison.OrdinalIgnoreCase))
            {
                if (IsTecanDecodeCommand(command))
                    inputFilePath = RequireValue(args, ref i, arg);
                else
                    modelInputPath = RequireValue(args, ref i, arg);
                continue;
            }

            // Explicit metadata path. For the model commands, positional metadata files are also
            // recognized by extension further down.
            if (arg.Equals("--meta", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--metadata", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--model-meta", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-m", StringComparison.OrdinalIgnoreCase))
            {
                modelMetadataPath = RequireValue(args, ref i, arg);
                continue;
            }

            // The model kind is free text, trimmed when the request is built.
            if (arg.Equals("--kind", StringComparison.OrdinalIgnoreCase))
            {
                modelKind = RequireValue(args, ref i, arg);
                continue;
            }

            // The input shape stays text and is only trimmed when the request is built.
            if (arg.Equals("--input-shape", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--shape", StringComparison.OrdinalIgnoreCase))
            {
                inputShape = RequireValue(args, ref i, arg);
                continue;
            }

            // Opset, warmup and benchmark counts must be integers; no range check is done here.
            if (arg.Equals("--opset", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException($"--opset needs an integer value.");
                opsetVersion = parsed;
                continue;
            }

            if (arg.Equals("--warmup", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--warmup-runs", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException("--warmup needs an integer value.");
                warmupRuns = parsed;
                continue;
            }

            if (arg.Equals("--runs", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--benchmark-runs", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException("--runs needs an integer value.");
                benchmarkRuns = parsed;
                continue;
            }

            // The Python runtime path is made absolute when the request is built.
            if (arg.Equals("--python", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--python-runtime", StringComparison.OrdinalIgnoreCase))
            {
                pythonRuntimePath = RequireValue(args, ref i, arg);
                continue;
            }

            // Name-prefix filter for plate traversal. It is trimmed later, and an empty value is
            // dropped.
            if (arg.Equals("--prefix", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--starts-with", StringComparison.OrdinalIgnoreCase))
            {
                prefix = RequireValue(args, ref i, arg);
                continue;
            }

            // Plain switches with no value; once set they cannot be unset.
            if (arg.Equals("--rafts", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--rafts-only", StringComparison.OrdinalIgnoreCase))
            {
                raftsOnly = true;
                continue;
            }

            if (arg.Equals("--random", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--randomize", StringComparison.OrdinalIgnoreCase))
            {
                layoutRandomizeOrdered = true;
                continue;
            }

            if (arg.Equals("--ordered", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--order", StringComparison.OrdinalIgnoreCase))
            {
                layoutRandomizeOrdered = false;
                continue;
            }

            if (arg.Equals("--overwrite", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--force", StringComparison.OrdinalIgnoreCase))
            {
                overwrite = true;
                continue;
            }

            if (arg.Equals("--analysis", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--analyses", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--has-analysis", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--has-analyses", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("--only-with-analysis", StringComparison.OrdinalIgnoreCase))
            {
                onlyWithAnalysis = true;
                continue;
            }

            // Parses straight into maxDepth. An invalid value throws; a valid one replaces the
            // default 0.
            if (arg.Equals("--max-depth", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(RequireValue(args, ref i, arg), out maxDepth))
                    throw new ArgumentException("--max-depth needs an integer value.");
                continue;
            }

            // Relative windows are measured from the current UTC clock at parse time. For example,
            // --last-hours 6 at 12:00 UTC gives a creation cutoff of 06:00 UTC. Every relative and
            // absolute created-after flag writes the same field, so the last one given wins.
            if (arg.Equals("--last-hours", StringComparison.OrdinalIgnoreCase))
            {
                if (!double.TryParse(RequireValue(args, ref i, arg), out var hours) || hours < 0)
                    throw new ArgumentException("--last-hours needs a non-negative numeric value.");
                createdAfterUtc = DateTime.UtcNow.AddHours(-hours);
                continue;
            }

            if (arg.Equals("--last-days", StringComparison.OrdinalIgnoreCase))
            {
                if (!double.TryParse(RequireValue(args, ref i, arg), out var days) || days < 0)
                    throw new ArgumentException("--last-days needs a non-negative numeric value.");
                createdAfterUtc = DateTime.UtcNow.AddDays(-days);
                continue;
            }

            if (arg.Equals("--last-week", StringComparison.OrdinalIgnoreCase))
            {
                createdAfterUtc = DateTime.UtcNow.AddDays(-7);
                continue;
            }

            if (arg.Equals("--last-24-hours", StringComparison.OrdinalIgnoreCase))
            {
                createdAfterUtc = DateTime.UtcNow.AddHours(-24);
                continue;
            }

            // Same scheme as the creation windows above but for modifiedAfterUtc, which is set
            // independently.
            if (arg.Equals("--last-modified-hours", StringComparison.OrdinalIgnoreCase))
            {
                if (!double.TryParse(RequireValue(args, ref i, arg), out var hours) || hours < 0)
                    throw new ArgumentException("--last-modified-hours needs a non-negative numeric value.");
                modifiedAfterUtc = DateTime.UtcNow.AddHours(-hours);
                continue;
            }

            if (arg.Equals("--last-modified-days", StringComparison.OrdinalIgnoreCase))
            {
                if (!double.TryParse(RequireValue(args, ref i, arg), out var days) || days < 0)
                    throw new ArgumentException("--last-modified-days needs a non-negative numeric value.");
                modifiedAfterUtc = DateTime.UtcNow.AddDays(-days);
                continue;
            }

            if (arg.Equals("--last-modified-week", StringComparison.OrdinalIgnoreCase))
            {
                modifiedAfterUtc = DateTime.UtcNow.AddDays(-7);
                continue;
            }

            // A value parsed with Utc kind is kept as is. Any other kind goes through
            // ToUniversalTime, so a date with no zone is read as local time.
            if (arg.Equals("--since", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--created-after", StringComparison.OrdinalIgnoreCase))
            {
                if (!DateTime.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException($"{arg} needs a date/time value.");
                createdAfterUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                continue;
            }

            if (arg.Equals("--created-before", StringComparison.OrdinalIgnoreCase))
            {
                if (!DateTime.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException("--created-before needs a date/time value.");
                createdBeforeUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                continue;
            }

            if (arg.Equals("--modified-after", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--modified-since", StringComparison.OrdinalIgnoreCase))
            {
                if (!DateTime.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException($"{arg} needs a date/time value.");
                modifiedAfterUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                continue;
            }

            if (arg.Equals("--modified-before", StringComparison.OrdinalIgnoreCase))
            {
                if (!DateTime.TryParse(RequireValue(args, ref i, arg), out var parsed))
                    throw new ArgumentException("--modified-before needs a date/time value.");
                modifiedBeforeUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                continue;
            }

            // For model commands, positionals are sorted by type in a fixed order. A model file of
            // the right extension fills the input first, then a metadata file, then anything else
            // becomes the output; a fourth unmatched argument is an error. This runs before the
            // general .json rule, so a .json here counts as metadata, not settings.
            if (IsModelFileCommand(command))
            {
                var pathArg = TrimQuotes(arg);
                if (modelInputPath == null && IsModelInputFile(pathArg, command))
                {
                    modelInputPath = arg;
                    continue;
                }

                if (modelMetadataPath == null && IsModelMetadataFile(pathArg))
                {
                    modelMetadataPath = arg;
                    continue;
                }

                if (outputFolder == null)
                {
                    outputFolder = arg;
                    continue;
                }
                throw new ArgumentException($"Unexpected model-conversion argument '{arg}'.");
            }

            // The decode family takes at most two positionals: the input file first, then the
            // output folder.
            if (IsTecanDecodeCommand(command))
            {
                if (inputFilePath == null)
                {
                    inputFilePath = arg;
                    continue;
                }
                if (outputFolder == null)
                {
                    outputFolder = arg;
                    continue;
                }
                throw new ArgumentException($"Unexpected Tecan decode argument '{arg}'.");
            }

            // For the remaining commands, the first positional ending in .json (quotes ignored)
            // becomes the settings file. That is why it can come before or after the folders.
            if (settingsJson == null && Path.GetExtension(TrimQuotes(arg)).Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                settingsJson = arg;
                continue;
            }

            // For the protocol conversion family, the first positional becomes the protocol path
            // even without a .json extension. The next positional becomes the output folder.
            if (IsIncartaToSegCommand(command))
            {
                if (settingsJson == null)
                {
                    settingsJson = arg;
                    continue;
                }
                if (outputFolder == null)
                {
                    outputFolder = arg;
                    continue;
                }
                throw new ArgumentException($"Unexpected InCarta conversion argument '{arg}'.");
            }

            // Layout commands accept one positional besides the settings JSON, and it becomes the
            // output path.
            if (IsFiveLayoutCommand(command))
            {
                if (outputFolder == null)
                {
                    outputFolder = arg;
                    continue;
                }
                throw new ArgumentException($"Unexpected Five Layout argument '{arg}'.");
            }

            // Settings-create likewise treats its one extra positional as the output, which may be
            // a .json file or a folder.
            if (IsSegmentationSettingsCreatorCommand(command) || IsDegenerationIndexSettingsCreatorCommand(command))
            {
                if (outputFolder == null)
                {
                    outputFolder = arg;
                    continue;
                }
                throw new ArgumentException($"Unexpected settings-create argument '{arg}'.");
            }

            // Whatever is left is a folder or folder-list argument. It is validated and expanded
            // after the loop.
            folders.Add(arg);
        }

        // Previews count as settings creators for the override rules, so each preview accepts the
        // same tuning flags as its settings-create command.
        var isSegmentationSettingsCreator = IsSegmentationSettingsCreatorCommand(command) ||
                                            command is "segmentation-preview" or "seg-preview" or "preview-segmentation";
        var isDegenerationIndexSettingsCreator = IsDegenerationIndexSettingsCreatorCommand(command) ||
                                                 command is "degeneration-index-preview" or "di-preview" or "preview-di" or "preview-degeneration-index";
        // The display flags count as advanced overrides, and they also decide whether
        // WavelengthDisplayOptions is built at all.
        var hasRawAdvancedFlags = invertPixels is not null || wavelengthSettingsPath is not null;
        // The shared overrides (crop, areas, overlap, object wavelength and threshold, advanced
        // settings, display flags) are allowed with any segmentation or DI creator or preview. The
        // segmentation analysis overrides below need a segmentation creator or preview. The DI
        // overrides need a DI creator or preview.
        var hasSegmentationAdvancedOverride = hasRawAdvancedFlags || advancedSettings.Count > 0
                                              || segCropWidth is not null
                                              || segMinArea is not null
                                              || segMaxArea is not null
                                              || segMaxOverlap is not null
                                              || segObjectWavelength is not null
                                              || segThreshold is not null;
        var hasSegmentationAnalysisSourceOverride = fillCloseEllipses is not null
                                                    || segmentationMode is not null
                                                    || splittingAlgorithm is not null
                                                    || segMaxHeightWidthRatio is not null
                                                    || segCollar is not null
                                                    || nucleusAdjustment is not null
                                                    || collarAdjustment is not null
                                                    || cellMaskWavelength is not null
                                                    || cellMaskThreshold is not null
                                                    || minimumForegroundAboveBackground is not null
                                                    || spotWavelength is not null
                                                    || spotMinArea is not null
                                                    || spotMaxArea is not null
                                                    || spotName is not null
                                                    || spotThreshold is not null
                                                    || adaptiveBackground is not null;
        var hasDegenerationIndexSourceOverride = diDebrisRemovalSeg is not null
                                                 || diFilterParticles is not null
                                                 || diDebrisWavelength is not null
                                                 || diFragmentedCompactnessThresh is not null
                                                 || diMaxAreaBounding is not null
                                                 || diMinPerimeterDensity is not null
                                                 || diSliceModulusFactorPreBin is not null;
        // For example, batch-seg with --min-area 100 fails here, and so does di-preview with
        // --spot-wavelength 2. Batch commands only use the settings saved in the JSON.
        if ((hasSegmentationAdvancedOverride && !isSegmentationSettingsCreator && !isDegenerationIndexSettingsCreator)
            || (hasSegmentationAnalysisSourceOverride && !isSegmentationSettingsCreator)
            || (hasDegenerationIndexSourceOverride && !isDegenerationIndexSettingsCreator))
            throw new ArgumentException("These analysis overrides are not supported by this command. Use the matching segmentation/DI settings-create or preview command, review the saved JSON, then pass it to the batch run.");
        // Limited to segmentation settings-create; the segmentation preview rejects it.
        if (segmentationObjectName is not null && !IsSegmentationSettingsCreatorCommand(command))
            throw new ArgumentException("--object-name is a segmentation-settings-create option.");
        // Limited to the two settings-create families.
        if (segFormat is not null && !IsSegmentationSettingsCreatorCommand(command) && !IsDegenerationIndexSettingsCreatorCommand(command))
            throw new ArgumentException("--format is a settings-create option. Preview the created JSON to keep preview and batch settings identical.");
        // For segmentation settings-create, the background value is appended as an advanced
        // setting: 15 becomes OtsuBackground=15. Appended last, it wins over an earlier
        // --advanced-setting OtsuBackground. The segmentation preview gets the value directly as
        // AdaptiveBackground.
        if (adaptiveBackground is not null && IsSegmentationSettingsCreatorCommand(command))
            advancedSettings.Add("OtsuBackground=" + adaptiveBackground.Value.ToString(CultureInfo.InvariantCulture));

        // A settings JSON is required unless the command appears in RequiresSettingsJson's
        // exemption list.
        var requiresSettings = RequiresSettingsJson(command);
        if (requiresSettings && string.IsNullOrWhiteSpace(settingsJson))
            throw new ArgumentException("Provide the relevant .json settings file.");

        // File-only commands discard any folders collected. The open-apres family keeps bare plate
        // ids. Every other command expands folder-list files and makes folders absolute.
        var expandedFolders = IsFileOnlyCommand(command)
            ? Array.Empty<string>()
            : IsOpenApresCommand(command)
                ? ExpandPlateArguments(folders)
                : ExpandFolderArguments(folders);
        // At least one folder must remain after expansion. File-only commands are exempt, and so
        // are the export commands that can take their folder from the settings JSON.
        if (!IsFileOnlyCommand(command) && !FoldersOptionalFromSettings(command) && expandedFolders.Count == 0)
            throw new ArgumentException("Provide one folder path, multiple folder paths, or a .txt/.lst folder-list file.");
        // Model and decode commands need their input file, from a flag or from a positional match.
        if (IsModelConversionCommand(command) && string.IsNullOrWhiteSpace(modelInputPath))
            throw new ArgumentException("Provide a .pth/.pt/.h5/.keras model file with --input or as the first positional argument.");
        if (IsModelQuantizationCommand(command) && string.IsNullOrWhiteSpace(modelInputPath))
            throw new ArgumentException("Provide an .onnx model file with --input or as the first positional argument.");
        if (IsTecanDecodeCommand(command) && string.IsNullOrWhiteSpace(inputFilePath))
            throw new ArgumentException("Provide a Tecan .tdd/.xml file with --input, --file, or as the first positional argument.");

        // Arguments are positional and must follow CliRequest's parameter order exactly. Paths
        // lose their quotes and are made absolute against the current directory; text options are
        // trimmed. Blank strings become null, so they vanish from the output JSON.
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
            string.IsNullOrWhiteSpace(segThreshold) ? null : segThreshold.Trim(),
            segCropWidth,
            segMinArea,
            segMaxArea,
            segMaxOverlap,
            segMaxHeightWidthRatio,
            segObjectWavelength,
            segCollar,
            cellMaskWavelength,
            string.IsNullOrWhiteSpace(cellMaskThreshold) ? null : cellMaskThreshold.Trim(),
            minimumForegroundAboveBackground,
            spotWavelength,
            string.IsNullOrWhiteSpace(spotName) ? null : spotName.Trim(),
            spotMinArea,
            spotMaxArea,
            string.IsNullOrWhiteSpace(spotThreshold) ? null : spotThreshold.Trim(),
            fillCloseEllipses,
            string.IsNullOrWhiteSpace(segFormat) ? null : segFormat.Trim(),
            string.IsNullOrWhiteSpace(segmentationMode) ? null : segmentationMode.Trim(),
            string.IsNullOrWhiteSpace(segmentationObjectName) ? null : segmentationObjectName.Trim(),
            string.IsNullOrWhiteSpace(field) ? null : field.Trim(),
            adaptiveBackground,
            diFragmentedCompactnessThresh,
            diMaxAreaBounding,
            diMinPerimeterDensity,
            diSliceModulusFactorPreBin,
            diDebrisRemovalSeg,
            diFilterParticles,
            diDebrisWavelength,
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
            plateSearchRoots.Select(root => Path.GetFullPath(TrimQuotes(root))).ToArray(),
            string.IsNullOrWhiteSpace(apresExecutablePath) ? null : Path.GetFullPath(TrimQuotes(apresExecutablePath)),
            expandedFolders,
            spotOptionsPath,
            splittingAlgorithm,
            nucleusAdjustment,
            collarAdjustment,
            hasRawAdvancedFlags
                ? new WavelengthDisplayOptions(invertPixels, wavelengthSettingsPath)
                : null,
            creatorOptionsPath);
    }

    /// Plate arguments that look like paths are made absolute; bare plate ids are kept as given.
    /// Duplicates are dropped.
    private static IReadOnlyList<string> ExpandPlateArguments(IEnumerable<string> rawArgs)
    {
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawArg in rawArgs)
        {
            var normalized = TrimQuotes(rawArg);
            if (string.IsNullOrWhiteSpace(normalized))
                continue;

            // An argument counts as a path when it is rooted or contains either separator. So P123
            // stays as given, while plates/P123 becomes an absolute path under the current
            // directory.
            var path = Path.IsPathRooted(normalized) ||
                       normalized.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
                       normalized.IndexOf(Path.AltDirectorySeparatorChar) >= 0
                ? Path.GetFullPath(normalized)
                : normalized;
            // The duplicate check ignores case and keeps the first spelling and position.
            if (seen.Add(path))
                roots.Add(path);
        }

        return roots;
    }

    /// <summary>
    /// Produces absolute folders, unique regardless of case, in first-seen order. Each folder-list
    /// file (.txt, .lst or .folders) is replaced by its entries. A missing list file throws
    /// FileNotFoundException, while ordinary folders are not checked for existence here.
    /// </summary>
    private static IReadOnlyList<string> ExpandFolderArguments(IEnumerable<string> rawArgs)
    {
        var folders = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawArg in rawArgs)
        {
            var normalized = TrimQuotes(rawArg);
            if (string.IsNullOrWhiteSpace(normalized))
                continue;

            // A list file's entries share the seen set with command-line folders, so a folder
            // named in both places appears only once.
            if (IsFolderListFile(normalized))
            {
                if (!File.Exists(normalized))
                    throw new FileNotFoundException("Folder-list file was not found.", normalized);

                foreach (var folder in ReadFolderListFile(normalized))
                    AddFolder(folders, seen, folder);
                continue;
            }

            AddFolder(folders, seen, normalized);
        }

        return folders;
    }

    /// <summary>
    /// Lazily yields the folder entries of a list file. Blank lines and lines starting with # are
    /// skipped, a line may hold several comma-separated entries, and quotes are stripped. Relative
    /// entries resolve against the list file's own directory, not the current directory. For
    /// example, a list in D:\Lists with the line P1, "P2" yields D:\Lists\P1 and D:\Lists\P2.
    /// </summary>
    private static IEnumerable<string> ReadFolderListFile(string path)
    {
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Environment.CurrentDirectory;
        foreach (var line in File.ReadLines(path))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                continue;

            foreach (var part in trimmed.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var folder = TrimQuotes(part);
                if (string.IsNullOrWhiteSpace(folder))
                    continue;

                yield return Path.IsPathRooted(folder)
                    ? folder
                    : Path.Combine(baseDirectory, folder);
            }
        }
    }

    /// <summary>
    /// The path is made absolute before the duplicate check, so ./P1 and P1 collapse into one
    /// entry.
    /// </summary>
    private static void AddFolder(List<string> folders, HashSet<string> seen, string path)
    {
        var folder = Path.GetFullPath(TrimQuotes(path));
        if (seen.Add(folder))
            folders.Add(folder);
    }

    private static bool IsFolderListFile(string path)
    {
        var extension = Path.GetExtension(TrimQuotes(path));
        return extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".lst", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".folders", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the shared loop index past the value it returns. The next argument is taken even when
    /// it starts with a dash, so "--output --force" sets the output path to "--force".
    /// </summary>
    private static string RequireValue(string[] args, ref int index, string option)
    {
        if (index + 1 >= args.Length)
            throw new ArgumentException($"{option} needs a value.");

        index++;
        return args[index];
    }

    /// <summary>
    /// Zero, negatives and non-integers are rejected, with a message naming the flag as typed.
    /// </summary>
    private static int ParsePositiveInt(string value, string option)
    {
        if (!int.TryParse(value, out var parsed) || parsed <= 0)
            throw new ArgumentException($"{option} needs a positive integer value.");
        return parsed;
    }

    /// <summary>
    /// Any integer is accepted, including zero and negatives.
    /// </summary>
    private static int ParseInt(string value, string option)
    {
        if (!int.TryParse(value, out var parsed))
            throw new ArgumentException($"{option} needs an integer value.");
        return parsed;
    }

    /// <summary>
    /// Invariant culture; the finite check rejects infinity and NaN before the sign check.
    /// </summary>
    private static float ParseNonNegativeFloat(string value, string option)
    {
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || !float.IsFinite(parsed) || parsed < 0)
            throw new ArgumentException($"{option} needs a non-negative number.");
        return parsed;
    }

    /// <summary>
    /// Invariant culture, so the decimal separator is always a dot; zero and negatives are
    /// rejected.
    /// </summary>
    private static double ParsePositiveDouble(string value, string option)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || parsed <= 0)
            throw new ArgumentException($"{option} needs a positive number value.");
        return parsed;
    }

    /// <summary>
    /// Normalizes overlap input to a fraction from 0 to 1. A trailing % or any value above 1 is
    /// read as a percent and divided by 100; values up to 1 are taken as fractions. So 10% gives
    /// 0.1, 10 gives 0.1, 0.1 stays 0.1 and 1 stays 1. 150 becomes 1.5 and -5 stays -5, and the
    /// range check rejects both.
    /// </summary>
    private static double ParseOverlapFraction(string value, string option)
    {
        var trimmed = value.Trim();
        var isPercent = trimmed.EndsWith("%", StringComparison.Ordinal);
        if (isPercent)
            trimmed = trimmed[..^1].Trim();

        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException($"{option} needs a numeric value such as 0.1 or 10%.");

        if (isPercent || parsed > 1)
            parsed /= 100;

        if (parsed is < 0 or > 1)
            throw new ArgumentException($"{option} needs a fraction from 0 to 1, or a percent from 0% to 100%.");

        return parsed;
    }

    /// <summary>
    /// Normalizes a height/width limit to smaller-over-larger, in the range (0, 1]. The a:b form
    /// takes the smaller side over the larger one, and a single number above 1 is inverted. So 4:1,
    /// 1:4, 4 and 0.25 all give 0.25, while 0, negatives and 4:0 are rejected. Splitting into at
    /// most two parts means 4:1:2 leaves 1:2 as the right side, which fails to parse.
    /// </summary>
    private static double ParseHeightWidthRatio(string value, string option)
    {
        var trimmed = value.Trim();
        var ratioParts = trimmed.Split(':', 2, StringSplitOptions.TrimEntries);
        double parsed;

        if (ratioParts.Length == 2)
        {
            if (!double.TryParse(ratioParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var leftValue) ||
                !double.TryParse(ratioParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var rightValue) ||
                leftValue <= 0 || rightValue <= 0)
                throw new ArgumentException($"{option} needs a ratio such as 0.25 or 4:1.");
            parsed = Math.Min(leftValue, rightValue) / Math.Max(leftValue, rightValue);
        }
        else
        {
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                throw new ArgumentException($"{option} needs a ratio such as 0.25 or 4:1.");
        }

        if (parsed > 1)
            parsed = 1 / parsed;

        if (parsed <= 0 || parsed > 1)
            throw new ArgumentException($"{option} needs a ratio greater than 0 and no more than 1, such as 0.25 or 4:1.");

        return parsed;
    }

    /// <summary>
    /// Maps none, no, off, false, -1 and 0 to 0. Any other value must be an integer from 1 to
    /// MaxSupportedWavelength.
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
            throw new ArgumentException($"{option} needs NONE or a user-facing wavelength number from 1 to {MaxSupportedWavelength}.");

        return parsed;
    }

    /// <summary>
    /// The stricter form used for the object wavelength: no none words and no 0.
    /// </summary>
    private static int ParseRequiredWavelength(string value, string option)
    {
        if (!int.TryParse(value.Trim(), out var parsed) || parsed < 1 || parsed > MaxSupportedWavelength)
            throw new ArgumentException($"{option} needs a user-facing wavelength number from 1 to {MaxSupportedWavelength}.");
        return parsed;
    }

    /// <summary>
    /// Looks at the next argument without requiring one. It returns null and consumes nothing at
    /// the end of the list, before anything starting with a dash, or before a word TryParseBool
    /// does not know. Only a recognized word moves the index forward.
    /// </summary>
    private static bool? TryReadOptionalBool(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
            return null;

        var candidate = args[index + 1].Trim();
        if (candidate.StartsWith("-", StringComparison.Ordinal))
            return null;

        if (TryParseBool(candidate, out var parsed))
        {
            index++;
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Shared true/false vocabulary for flags and advanced settings. Besides the usual words, it
    /// maps spherical, elliptical and nuclei to true, and elongated and tubulin to false, matching
    /// the fill-close-ellipses aliases. An unknown word returns false with result set to false.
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
    /// Turns --advanced-setting strings into SegmentationAdvancedSettingsOptions. An empty list
    /// returns null, meaning no advanced override at all. Each name is normalized and matched
    /// against a table of aliases; a repeated setting overwrites the earlier value, and an unknown
    /// name throws showing the name as typed. Settings never mentioned stay null in the result.
    /// </summary>
    private static SegmentationAdvancedSettingsOptions? BuildSegmentationAdvancedSettings(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
            return null;

        bool? alsoAssignRegions = null;
        double? classMinimumConfidence = null;
        bool? autoCorrelation = null;
        bool? pearsonWithinMask = null;
        int? pearsonWavelengthA = null;
        int? pearsonWavelengthB = null;
        double? minimumThreshold = null;
        int? binFactor = null;
        bool? clipPostThreshold = null;
        bool? legacy8Bit = null;
        string? minimumForegroundAboveBackground = null;
        bool? runWatershed = null;
        string? splittingAlgorithm = null;
        double? paddingBudget = null;
        bool? onlyAssignRegions = null;
        bool? saveCroppedImages = null;
        string? denseBackgroundCorrection = null;
        string? denseEdgeDelta = null;
        string? denseCoreDelta = null;
        string? denseWells = null;
        string? denseFovs = null;
        int? adaptiveOtsuWindow = null;
        double? adaptiveOtsuSmoothingScale = null;
        double? adaptiveOtsuCorrectionFactor = null;
        double? adaptiveOtsuLowerBound = null;
        double? adaptiveOtsuUpperBound = null;
        double? adaptiveOtsuFloor = null;
        bool? adaptiveOtsuMultiLevel = null;
        int? adaptiveOtsuBackground = null;
        double? adaptiveOtsuClumpLimit = null;
        foreach (var pair in ParseAdvancedSettingPairs(values))
        {
            var name = pair.name;
            var raw = pair.value;
            // Matching uses the normalized name, so OtsuFloor, otsu_floor and Otsu-Floor all reach
            // the same case. Error messages still show the original spelling.
            switch (NormalizeAdvancedSettingName(name))
            {
                case "alsoassignregions":
                    alsoAssignRegions = ParseAdvancedBool(raw, name);
                    break;
                case "classminimumconfidence":
                case "classminconfidence":
                    classMinimumConfidence = ParseAdvancedDouble(raw, name);
                    break;
                case "autocorrelation":
                    autoCorrelation = ParseAdvancedBool(raw, name);
                    break;
                case "pearsonwithinmask":
                case "pearsoncorrelationwithinmask":
                    pearsonWithinMask = ParseAdvancedBool(raw, name);
                    break;
                case "pearsonwavelengtha":
                case "pearsoncorrelationwavelengtha":
                    pearsonWavelengthA = ParseAdvancedInt(raw, name);
                    break;
                case "pearsonwavelengthb":
                case "pearsoncorrelationwavelengthb":
                    pearsonWavelengthB = ParseAdvancedInt(raw, name);
                    break;
                case "minimumthreshold":
                    minimumThreshold = ParseAdvancedDouble(raw, name);
                    break;
                case "segmentationbinfactor":
                case "segdibinfactor":
                    binFactor = ParseAdvancedInt(raw, name);
                    break;
                case "clippostthreshold":
                case "clippostthresh":
                    clipPostThreshold = ParseAdvancedBool(raw, name);
                    break;
                case "legacy8bitthresholding":
                case "legacy8bit":
                    legacy8Bit = ParseAdvancedBool(raw, name);
                    break;
                // This value and the dense-nuclei settings further down are passed on as trimmed
                // text, not parsed, so their format is checked wherever the options are used.
                case "minabovebackground":
                case "minimumforegroundabovebackground":
                    minimumForegroundAboveBackground = raw.Trim();
                    break;
                case "runwatershed":
                    runWatershed = ParseAdvancedBool(raw, name);
                    break;
                case "splittingalgorithm":
                case "nuclearsplittingalgorithm":
                    splittingAlgorithm = raw.Trim();
                    break;
                case "segpaddingbudget":
                case "segmentationpaddingbudget":
                case "paddingbudget":
                    paddingBudget = ParseAdvancedDouble(raw, name);
                    break;
                case "onlyassignregions":
                    onlyAssignRegions = ParseAdvancedBool(raw, name);
                    break;
                case "savecroppedimages":
                    saveCroppedImages = ParseAdvancedBool(raw, name);
                    break;
                case "densebackgroundcorrection":
                case "densenucleibackgroundcorrection":
                    denseBackgroundCorrection = raw.Trim();
                    break;
                case "denseedgedelta":
                case "densenucleiedgedelta":
                    denseEdgeDelta = raw.Trim();
                    break;
                case "densecoredelta":
                case "densenucleicoredelta":
                    denseCoreDelta = raw.Trim();
                    break;
                case "densenucleiwells":
                case "densewells":
                    denseWells = raw.Trim();
                    break;
                case "densenucleifovs":
                case "densefovs":
                    denseFovs = raw.Trim();
                    break;
                case "adaptiveotsuwindow":
                case "otsuwindow":
                case "adaptiveotsuwindowpx":
                    adaptiveOtsuWindow = ParseAdvancedInt(raw, name);
                    break;
                case "otsusmoothingscale":
                case "adaptiveotsusmoothingscale":
                    adaptiveOtsuSmoothingScale = ParseAdvancedDouble(raw, name);
                    break;
                case "adaptiveotsucorrectionfactor":
                case "otsucorrectionfactor":
                    adaptiveOtsuCorrectionFactor = ParseAdvancedDouble(raw, name);
                    break;
                case "adaptiveotsulowerbound":
                case "otsulowerbound":
                    adaptiveOtsuLowerBound = ParseAdvancedDouble(raw, name);
                    break;
                case "adaptiveotsufloor":
                case "otsuminimumfloor":
                case "adaptiveotsuminimumfloorpercent":
                case "otsufloor":
                case "adaptiveotsuminimumfloor":
                    adaptiveOtsuFloor = ParseAdvancedDouble(raw, name);
                    break;
                case "adaptiveotsumultilevel":
                case "otsumultilevel":
                    adaptiveOtsuMultiLevel = ParseAdvancedBool(raw, name);
                    break;
                case "adaptiveotsubackground":
                case "otsubackground":
                case "otsubackgroundsubtraction":
                case "adaptiveotsubackgroundsubtraction":
                case "adaptiveotsubackgroundsubtractionpx":
                    adaptiveOtsuBackground = ParseAdvancedInt(raw, name);
                    break;
                case "adaptiveotsuupperbound":
                case "otsuupperbound":
                    adaptiveOtsuUpperBound = ParseAdvancedDouble(raw, name);
                    break;
                case "adaptiveotsuclumplimit":
                case "otsuclumplimit":
                case "clumplimit":
                case "adaptiveotsuclumplimitxlargestnucleus":
                    adaptiveOtsuClumpLimit = ParseAdvancedDouble(raw, name);
                    break;
                default:
                    throw new ArgumentException($"Unknown Segmentation Advanced setting '{name}'.");
            }
        }

        // Only the first argument is positional; the rest are named, so their order does not
        // matter.
        return new SegmentationAdvancedSettingsOptions(
            alsoAssignRegions,
            ClassMinimumConfidence: classMinimumConfidence,
            AutoCorrelation: autoCorrelation,
            PearsonCorrelationWithinMask: pearsonWithinMask,
            PearsonCorrelationWavelengthA: pearsonWavelengthA,
            PearsonCorrelationWavelengthB: pearsonWavelengthB,
            MinimumThreshold: minimumThreshold,
            SegmentationBinFactor: binFactor,
            ClipPostThreshold: clipPostThreshold,
            Legacy8BitThresholding: legacy8Bit,
            MinimumForegroundAboveBackground: minimumForegroundAboveBackground,
            RunWatershed: runWatershed,
            AdaptiveOtsuWindow: adaptiveOtsuWindow,
            SplittingAlgorithm: splittingAlgorithm,
            SegmentationPaddingBudget: paddingBudget,
            OnlyAssignRegions: onlyAssignRegions,
            SaveCroppedImages: saveCroppedImages,
            DenseNucleiBackgroundCorrection: denseBackgroundCorrection,
            DenseNucleiEdgeDelta: denseEdgeDelta,
            DenseNucleiCoreDelta: denseCoreDelta,
            DenseNucleiWells: denseWells,
            DenseNucleiFovs: denseFovs,
            AdaptiveOtsuUpperBound: adaptiveOtsuUpperBound,
            AdaptiveOtsuClumpLimit: adaptiveOtsuClumpLimit,
            AdaptiveOtsuFloorPercent: adaptiveOtsuFloor,
            AdaptiveOtsuSmoothingScale: adaptiveOtsuSmoothingScale,
            AdaptiveOtsuCorrectionFactor: adaptiveOtsuCorrectionFactor,
            AdaptiveOtsuLowerBound: adaptiveOtsuLowerBound,
            AdaptiveOtsuMultiLevel: adaptiveOtsuMultiLevel,
            AdaptiveOtsuBackgroundSubtraction: adaptiveOtsuBackground);
    }

    /// <summary>
    /// Same scheme for Degeneration Index advanced settings, with its own alias table. An empty
    /// list gives null, the last duplicate wins, and an unknown name throws with the list of known
    /// settings. Here MinimumThreshold is parsed as an integer, unlike in the segmentation builder.
    /// </summary>
    private static DegenerationIndexAdvancedSettingsOptions? BuildDegenerationIndexAdvancedSettings(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
            return null;

        int? binFactor = null;
        int? minThreshold = null;
        bool? useFillCloseEllipses = null;
        bool? clipPostThreshold = null;
        bool? legacy8Bit = null;
        string? minimumForegroundAboveBackground = null;
        bool? maskAggregates = null;
        bool? removeDebris = null;
        bool? filterParticles = null;
        int? particleMaxPixels = null;
        int? startTimepoint = null;
        int? segBinFactor = null;
        bool? saveImages = null;
        string? imageFormat = null;

        foreach (var (name, raw) in ParseAdvancedSettingPairs(values))
        {
            switch (NormalizeAdvancedSettingName(name))
            {
                case "maskaggregates":
                case "dimaskaggregates":
                    maskAggregates = ParseAdvancedBool(raw, name);
                    break;
                case "diremovedebris":
                case "debrisremovalseg":
                case "removedebris":
                case "debrisremoval":
                    removeDebris = ParseAdvancedBool(raw, name);
                    break;
                case "particlefilter":
                case "filterparticles":
                case "difilterparticles":
                    filterParticles = ParseAdvancedBool(raw, name);
                    break;
                case "particlemaxpixels":
                case "diparticlemaxpixels":
                case "particlefiltermaxpixels":
                    particleMaxPixels = SegmentationUtils.ParseDiParticleMaxPixels(raw);
                    break;
                case "savediimages":
                case "disaveimages":
                case "saveimages":
                    saveImages = ParseAdvancedBool(raw, name);
                    break;
                case "diimageformat":
                case "imageformat":
                    imageFormat = SegmentationUtils.ParseDiImageFormat(raw);
                    break;
                // dibinfactor fills binFactor, while segdibinfactor and segmentationbinfactor fill
                // segBinFactor; the two bin factors are separate values.
                case "dibinfactor":
                    binFactor = ParseAdvancedInt(raw, name);
                    break;
                case "starttimepoint":
                case "baselinestarttimepoint":
                case "dibaselinestarttimepoint":
                    // EARLIEST is matched case-insensitively and stored as 0; any other text is
                    // parsed by SegmentationUtils.
                    startTimepoint = raw.Trim().Equals("EARLIEST", StringComparison.OrdinalIgnoreCase)
                        ? 0
                        : SegmentationUtils.ParseDiBaselineStartTimepoint(raw);
                    break;
                case "segdibinfactor":
                case "segmentationbinfactor":
                    segBinFactor = ParseAdvancedInt(raw, name);
                    break;
                case "minimumthreshold":
                    minThreshold = ParseAdvancedInt(raw, name);
                    break;
                case "fillcloseellipses":
                case "usefillcloseellipses":
                    useFillCloseEllipses = ParseAdvancedBool(raw, name);
                    break;
                case "clippostthresh":
                case "clippostthreshold":
                    clipPostThreshold = ParseAdvancedBool(raw, name);
                    break;
                case "legacy8bit":
                case "legacy8bitthresholding":
                    legacy8Bit = ParseAdvancedBool(raw, name);
                    break;
                case "minimumforegroundabovebackground":
                case "minabovebackground":
                    minimumForegroundAboveBackground = raw.Trim();
                    break;
                default:
                    throw new ArgumentException($"Unknown Degeneration Index Advanced setting '{name}'. Known: DiBinFactor, MaskAggregates, BaselineStartTimepoint, FilterParticles, ParticleMaxPixels, RemoveDebris, SaveImages, ImageFormat, SegmentationBinFactor, MinimumThreshold, FillCloseEllipses, ClipPostThreshold, Legacy8BitThresholding, MinimumForegroundAboveBackground.");
            }
        }

        // A positional constructor call, so the order follows the record's parameters, not the
        // order of the locals above. For example, segBinFactor comes first and binFactor eleventh,
        // and swapping them would mix up the two bin factors without any error.
        return new DegenerationIndexAdvancedSettingsOptions(
            segBinFactor,
            minThreshold,
            useFillCloseEllipses,
            clipPostThreshold,
            legacy8Bit,
            minimumForegroundAboveBackground,
            maskAggregates,
            startTimepoint,
            removeDebris,
            particleMaxPixels,
            binFactor,
            filterParticles,
            saveImages,
            imageFormat);
    }

    /// <summary>
    /// Splits each entry at its first equals sign into a trimmed name and value. Entries with no
    /// equals sign, with it in first position (=5) or with it as the last character (Name=) are
    /// rejected. Later equals signs stay in the value, so A=b=c gives name A and value b=c. Order
    /// is kept, so later duplicates win in the builders.
    /// </summary>
    private static List<(string name, string value)> ParseAdvancedSettingPairs(IReadOnlyList<string> values)
    {
        var pairs = new List<(string name, string value)>();
        foreach (var value in values)
        {
            var separator = value.IndexOf('=');
            if (separator <= 0 || separator == value.Length - 1)
                throw new ArgumentException($"Advanced setting '{value}' must use Name=Value syntax.");
            pairs.Add((value[..separator].Trim(), value[(separator + 1)..].Trim()));
        }

        return pairs;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased with invariant rules, so separators and case
    /// never matter. For example, Adaptive_Otsu-Window becomes adaptiveotsuwindow.
    /// </summary>
    private static string NormalizeAdvancedSettingName(string value)
    {
        var normalized = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
                normalized.Append(char.ToLowerInvariant(ch));
        }

        return normalized.ToString();
    }

    /// <summary>
    /// Uses the shared TryParseBool vocabulary; a failure names the setting as the user typed it.
    /// </summary>
    private static bool ParseAdvancedBool(string value, string name)
    {
        if (!TryParseBool(value, out var parsed))
            throw new ArgumentException($"Advanced setting '{name}' needs true or false.");
        return parsed;
    }

    /// <summary>
    /// Invariant-culture integer with no range check; limits are left to the options' consumers.
    /// </summary>
    private static int ParseAdvancedInt(string value, string name)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException($"Advanced setting '{name}' needs an integer.");
        return parsed;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float, so exponent forms such as 1e-3 are accepted.
    /// </summary>
    private static double ParseAdvancedDouble(string value, string name)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException($"Advanced setting '{name}' needs a number.");
        return parsed;
    }

    /// <summary>
    /// Checked on the first argument in Main and on every later argument in Parse.
    /// </summary>
    private static bool IsHelp(string arg)
    {
        return arg.Equals("-h", StringComparison.OrdinalIgnoreCase)
               || arg.Equals("--help", StringComparison.OrdinalIgnoreCase)
               || arg.Equals("help", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gatekeeper for Parse: every alias dispatched by Main's switch must be listed here, or Parse
    /// rejects it before dispatch. Commands handled before Parse, such as the timepoint and MCP
    /// commands, are not listed.
    /// </summary>
    private static bool IsKnownCommand(string command)
    {
        return command
            is "batch-segmentation"
            or "batch-di"
            or "batch-degeneration-index"
            or "batch-seg"
            or "di"
            or "seg"
            or "tecan"
            or "tecan-decode"
            or "decode-tecan"
            or "apres"
            or "open-apres"
            or "run-apres"
            or "segmentation-spot-preview"
            or "degeneration-index-preview"
            or "segmentation-preview"
            or "di-preview"
            or "seg-preview"
            or "preview-di"
            or "preview-segmentation"
            or "preview-degeneration-index"
            or "pth-to-onnx"
            or "pt-to-onnx"
            or "h5-to-onnx"
            or "segmentation-settings-create"
            or "segmentation-settings-json"
            or "degeneration-index-settings-create"
            or "create-segmentation-settings"
            or "di-settings-create"
            or "seg-settings-create"
            or "create-di-settings"
            or "di-settings-json"
            or "compile-segmentation"
            or "seg-compile"
            or "compile-seg"
            or "annotation-export"
            or "annotations"
            or "raft-export"
            or "export-annotations"
            or "stitching-export"
            or "stitching"
            or "stitch"
            or "rafts"
            or "export-rafts"
            or "image-export"
            or "images"
            or "export-image"
            or "import-seg-annotations"
            or "seg-annotations"
            or "seg-annos"
            or "import-seg-annos"
            or "convert-ome-tiff"
            or "convert-incucyte"
            or "convert-plate"
            or "ome-tiff-convert"
            or "split-ome-tiff"
            or "convert-cellomics"
            or "convert-czi"
            or "five-layout-mixplan"
            or "fiv-layout-mixplan"
            or "layout-mixplan"
            or "five-layout-export"
            or "fiv-layout-export"
            or "layout-export"
            or "issue-upload-smoke"
            or "issue-report-smoke"
            or "report-issue-smoke"
            or "convert-model"
            or "model-conversion"
            or "model-to-onnx"
            or "keras-to-onnx"
            or "quantize-model"
            or "quantize-onnx"
            or "onnx-quantize"
            or "model-quantization"
            or "compile-incarta"
            or "incarta-compile"
            or "convert-incarta"
            or "incarta-to-seg"
            or "incarta-protocol-to-seg"
            or "traverse-plates"
            or "plate-traverse"
            or "find-plates"
            or "plates"
            or "exception-upload-smoke"
            or "exception-smoke"
            or "histogram-export"
            or "histograms"
            or "hist"
            or "create-wavelength-settings"
            or "wv-settings"
            or "wavelength-settings";
    }

    /// <summary>
    /// Lists the commands that need no settings JSON; every other known command must be given one.
    /// </summary>
    private static bool RequiresSettingsJson(string command)
    {
        return !(command is "histogram-export"
            or "histograms"
            or "hist"
            or "import-seg-annotations"
            or "import-seg-annos"
            or "seg-annotations"
            or "seg-annos"
            or "convert-ome-tiff"
            or "ome-tiff-convert"
            or "convert-incucyte"
            or "convert-plate"
            or "split-ome-tiff"
            or "convert-cellomics"
            or "convert-czi"
            or "convert-model"
            or "model-conversion"
            or "model-to-onnx"
            or "keras-to-onnx"
            or "pth-to-onnx"
            or "pt-to-onnx"
            or "h5-to-onnx"
            or "quantize-model"
            or "quantize-onnx"
            or "onnx-quantize"
            or "model-quantization"
            or "create-wavelength-settings"
            or "wavelength-settings"
            or "wv-settings"
            or "run-apres"
            or "apres"
            or "open-apres"
            or "incarta-to-seg"
            or "convert-incarta"
            or "incarta-protocol-to-seg"
            or "compile-incarta"
            or "incarta-compile"
            or "traverse-plates"
            or "plate-traverse"
            or "find-plates"
            or "plates"
            or "exception-upload-smoke"
            or "exception-smoke"
            or "issue-upload-smoke"
            or "issue-report-smoke"
            or "report-issue-smoke"
            or "compile-segmentation"
            or "seg-compile"
            or "compile-seg"
            or "tecan-decode"
            or "decode-tecan"
            or "tecan");
    }

    /// <summary>
    /// Export commands whose folder can come from the settings JSON, as the usage text describes;
    /// for them an empty folder list passes Parse.
    /// </summary>
    private static bool FoldersOptionalFromSettings(string command)
    {
        return command is "annotation-export"
            or "annotations"
            or "raft-export"
            or "export-annotations"
            or "stitching-export"
            or "stitching"
            or "stitch"
            or "rafts"
            or "export-rafts"
            or "image-export"
            or "images"
            or "export-image";
    }

    /// <summary>
    /// Commands that work on files rather than plate folders. Parse routes their positionals to
    /// inputs and outputs, and any folders collected for them are discarded.
    /// </summary>
    private static bool IsFileOnlyCommand(string command)
    {
        return IsModelFileCommand(command)
            || IsTecanDecodeCommand(command)
            || IsFiveLayoutCommand(command)
            || IsSegmentationSettingsCreatorCommand(command)
            || IsDegenerationIndexSettingsCreatorCommand(command)
            || IsIncartaToSegCommand(command)
            || IsDiagnosticsCommand(command);
    }

    /// <summary>
    /// Used by TryRunDiagnostics and IsFileOnlyCommand. The names are lower case because both
    /// callers lower-case the command first.
    /// </summary>
    private static bool IsDiagnosticsCommand(string command)
    {
        return command == "exception-upload-smoke"
            || command == "exception-smoke"
            || command == "issue-upload-smoke"
            || command == "issue-report-smoke"
            || command == "report-issue-smoke";
    }

    private static bool IsIncartaToSegCommand(string command)
    {
        return command == "incarta-to-seg"
            || command == "convert-incarta"
            || command == "incarta-protocol-to-seg";
    }

    private static bool IsSegmentationSettingsCreatorCommand(string command)
    {
        return command == "segmentation-settings-create"
            || command == "seg-settings-create"
            || command == "create-segmentation-settings"
            || command == "segmentation-settings-json";
    }

    private static bool IsDegenerationIndexSettingsCreatorCommand(string command)
    {
        return command == "degeneration-index-settings-create"
            || command == "di-settings-create"
            || command == "create-di-settings"
            || command == "di-settings-json";
    }

    /// <summary>
    /// Union of the conversion and quantization families, which share positional routing in Parse.
    /// </summary>
    private static bool IsModelFileCommand(string command)
    {
        return IsModelConversionCommand(command) || IsModelQuantizationCommand(command);
    }

    private static bool IsModelConversionCommand(string command)
    {
        return command == "convert-model"
            || command == "model-conversion"
            || command == "model-to-onnx"
            || command == "keras-to-onnx"
            || command == "pth-to-onnx"
            || command == "pt-to-onnx"
            || command == "h5-to-onnx";
    }

    private static bool IsModelQuantizationCommand(string command)
    {
        return command == "model-quantization"
            || command == "quantize-model"
            || command == "quantize-onnx"
            || command == "onnx-quantize";
    }

    private static bool IsTecanDecodeCommand(string command)
    {
        return command == "tecan-decode"
            || command == "decode-tecan"
            || command == "tecan";
    }

    private static bool IsOpenApresCommand(string command)
    {
        return command == "open-apres"
            || command == "run-apres"
            || command == "apres";
    }

    private static bool IsFiveLayoutCommand(string command)
    {
        return command == "five-layout-mixplan"
            || command == "fiv-layout-mixplan"
            || command == "layout-mixplan"
            || command == "five-layout-export"
            || command == "fiv-layout-export"
            || command == "layout-export";
    }

    /// <summary>
    /// Quantization accepts only .onnx inputs; conversion accepts .pth, .pt, .h5, .hdf5 and .keras.
    /// </summary>
    private static bool IsModelInputFile(string path, string command)
    {
        var extension = Path.GetExtension(path);
        if (IsModelQuantizationCommand(command))
            return extension.Equals(".onnx", StringComparison.OrdinalIgnoreCase);
        return extension.Equals(".pth", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".pt", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".h5", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".hdf5", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".keras", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Metadata is recognized by extension or by a .meta. infix, as in model.meta.txt. Because
    /// .json counts, a positional .json is metadata for the model commands.
    /// </summary>
    private static bool IsModelMetadataFile(string path)
    {
        var extension = Path.GetExtension(path);
        var fileName = Path.GetFileName(path);
        return extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".meta", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains(".meta.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims whitespace, then every leading and trailing double quote, so "D:\My Plates" loses its
    /// quotes. Whitespace inside the quotes is kept.
    /// </summary>
    private static string TrimQuotes(string value)
    {
        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Writes to the writer it is given, so help goes to stdout normally, or to stderr when stdout
    /// must hold only JSON.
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
        writer.WriteLine("Segmentation and DI previews/settings-create accept --invert-pixels 1,3|1...5|All|None (omit to preserve saved flags).");
        writer.WriteLine("  --wavelength-settings <XML> imports reviewed gain/black/color/inversion; analysis roles, thresholds and clipping stay saved.");
        writer.WriteLine("  Both previews also accept --advanced-setting Name=Value. Batch commands use the accepted settings JSON; overrides are rejected.");
        writer.WriteLine("  Settings-create also accepts --options <JSON> with all SegmentationSettingsCreatorOptions or DegenerationIndexSettingsCreatorOptions fields.");
        writer.WriteLine("  This includes multi-channel mask/spot rows and Extended. Explicit flags override individual properties; omitted values preserve the source.");
        writer.WriteLine("Usage:");
        writer.WriteLine("  FiveAvalonia.Cli batch-segmentation <settings.json> <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli batch-di <settings.json> <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli segmentation-preview <settings.json> [--output <folder>] [--segmentation-mode Traditional|Adaptive|Neural] [--splitting-algorithm None|ShapeWatershed|LegacyDenseIntensity|HybridWatershed] [--model <model.onnx> --meta <model.meta.json>] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--max-height-width-ratio 0.25|4:1] [--object-wavelength 1-8] [--object-threshold <90|90/9>] [--collar 6|-4] [--cell-mask-wavelength 4|NONE] [--cell-mask-threshold 90|80/12] [--min-foreground-above-background 10.5] [--spot-wavelength 2|NONE] [--spot-min 1] [--spot-max 50] [--spot-name Mito] [--spot-threshold 90/9] [--adaptive-background 15] [--preview-field <Well/FOV>] <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli segmentation-spot-preview <settings.json> [--output <folder>] [--spot-options <options.json>] <plate-folder>");
        writer.WriteLine("  FiveAvalonia.Cli segmentation-settings-create <settings.json> [--output <settings.json|folder>] [--segmentation-mode Traditional|Adaptive|Neural] [--splitting-algorithm None|ShapeWatershed|LegacyDenseIntensity|HybridWatershed] [--model <model.onnx> --meta <model.meta.json>] [--object-name Nuclei] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--max-height-width-ratio 0.25|4:1] [--object-wavelength 1-8] [--object-threshold 67.2|90/10] [--collar 6|-4] [--cell-mask-wavelength 4|NONE] [--cell-mask-threshold 90|80/12] [--min-foreground-above-background 10.5] [--spot-wavelength 2|NONE] [--spot-min 1] [--spot-max 50] [--spot-threshold 90/9] [--spherical|--elongated] [--format png|jpg|tiff] [--advanced-setting Name=Value ...]");
        writer.WriteLine("    Adaptive uses adaptive Otsu and shape declumping (OTSU remains an alias). Expert settings MinimumThreshold=8 (0-255 scale) and PaddingBudget=0.25 usually stay at their defaults; override with --advanced-setting MinimumThreshold=VALUE or PaddingBudget=VALUE. Areas remain pixels, with Max greater than Min; invalid overrides are rejected. Adaptive also takes OtsuFloor=70 (the lowest local threshold, as a percent of the whole-field threshold, 0-100), OtsuMultiLevel=true|false (threshold between the background and the dim objects, so dim nuclei next to bright ones are kept) and OtsuBackground=0 (background-subtraction radius in segmentation-grid pixels like Core's BS; 0 is off). There is no diameter setting: Min and Max Area set the sizes.");
        writer.WriteLine("  FiveAvalonia.Cli degeneration-index-preview <settings.json> [--output <folder>] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--di-wavelength 1-8] [--di-threshold <90|90/20>] [--di-compactness 0.3] [--di-max-bounding 20000] [--di-min-perimeter-density 0.2] [--di-slice-modulus 64] [--di-debris-removal-seg true|false] [--di-debris-wavelength DI|1-8] [--di-particle-filter true|false] [--preview-field <Well/FOV>] <folder|folders.txt> [more folders]");
        writer.WriteLine("  FiveAvalonia.Cli degeneration-index-settings-create <settings.json> [--output <settings.json|folder>] [--crop-width 320] [--min-area 100] [--max-area 2000] [--max-overlap 0.1] [--di-wavelength 1-8] [--di-threshold 90/20] [--di-compactness 0.3] [--di-max-bounding 20000] [--di-min-perimeter-density 0.2] [--di-slice-modulus 64] [--di-debris-removal-seg true|false] [--di-debris-wavelength DI|1-8] [--di-particle-filter true|false] [--format png|jpg|tiff] [--advanced-setting Name=Value ...]");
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
        writer.WriteLine("  FiveAvalonia.Cli convert-plate <plate folder> [more folders] [--output <folder>] [--pixel-size-um 0.65]  (alias convert-ome-tiff; writes a copy Five can open, one image per file, pixels unchanged: OME-TIFF that packs several images per file, Thermo Cellomics .C01/.DIB, or Zeiss CZI (uncompressed, Zstandard or JPEG XR); default output: <plate>_Five beside the plate. An Incucyte export (<vessel>_<well>_<image>_<date>.tif) instead gets <plate folder>.xdce written into its own folder from the metadata in each TIFF, images untouched; with --output the TIFFs are copied there too. --pixel-size-um is recorded only when the plate's metadata has no pixel size)");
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
    /// Immutable result of Parse. The leading parameters are required and filled positionally in
    /// Parse; the trailing ones default to null. Optional values are null when their flag was not
    /// given, and MergeSettingsCreatorOptions relies on that null to keep values from an options
    /// file.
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
        bool? DiDebrisRemovalSeg,
        bool? DiFilterParticles,
        int? DiDebrisWavelength,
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
        SegmentationMaskAdjustmentOptions? CollarAdjustment = null,
        WavelengthDisplayOptions? WavelengthDisplay = null,
        string? CreatorOptionsPath = null);

    /// <summary>
    /// Progress sink shared by every runner call. It writes timestamped lines to stderr, keeping
    /// stdout free for the final JSON.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        public void Report(string? value)
        {
            // Blank messages are dropped. The timestamp is local time to the second, for example
            // "[14:03:27] Loading plate".
            if (string.IsNullOrWhiteSpace(value)) return;
            // Each message owns one stderr line. Appending another status to a partially written line
            // corrupts that message and can hide the start or failure of a long analysis.
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] {value}");
        }
    }
}
