/*
 * Backs the main window's setup commands: choosing paths through the dialog service, converting
 * and quantizing models, loading class definitions, copying text, finding a writable output
 * folder, and loading or refreshing the scan database. Model conversion and quantization share one
 * cancellation source, `_modelConversionCts`, which `CancelModelConversion` signals and each run
 * disposes when it finishes. Conversion runs in a fixed order: check for an Ultralytics
 * checkpoint, fill in suggested paths, check metadata, ask for an output folder, then call the
 * conversion service. Database loads and refreshes are wrapped in `BeginWork`/`EndWork` and report
 * through `StatusMessage` and `AppendOutput`.
 */
using Avalonia.Platform.Storage;
using FiveAvalonia.Services;
using FIVE;
using DORNEVIA;
using DORNEVIA.Seg;
using System.Diagnostics;
using System.Threading;

namespace FiveAvalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Does nothing when no dialog service is set. The picker opens at the current log directory,
    /// and a blank or cancelled result leaves every setting unchanged.
    /// </summary>
    private async Task PickLogDirectoryAsync()
    {
        if (_dialogs is null) return;
        var path = await _dialogs.PickFolderAsync("Select log directory", LogDirectoryPath);
        if (!string.IsNullOrWhiteSpace(path))
        {
            LogDirectoryPath = path;
            StatusMessage = $"Log directory: {path}";
            AppendOutput(StatusMessage);
        }
    }

    private async Task PickPythonRuntimeAsync()
    {
        if (_dialogs is null) return;
        // On Windows the picker is limited to .exe files; on other systems null is passed, so no
        // extension list is given to the picker.
        var extensions = OperatingSystem.IsWindows() ? new[] { "exe" } : null;
        var path = await _dialogs.PickFileAsync("Select Python runtime", "Python runtime", extensions);
        if (!string.IsNullOrWhiteSpace(path))
        {
            PythonRuntimePath = path;
            StatusMessage = $"Python runtime: {path}";
            AppendOutput(StatusMessage);
        }
    }

    private async Task BrowseModelConversionInputAsync()
    {
        // Unlike the plain path pickers, the model pickers report a missing dialog service through
        // `ModelConversionStatus` instead of returning silently.
        if (_dialogs is null)
        {
            ModelConversionStatus = "File picker is not available.";
            return;
        }

        var path = await _dialogs.PickFileAsync(
            "Choose model",
            "Model",
            new[] { "pth", "pt", "h5", "hdf5", "keras", "onnx" });
        if (string.IsNullOrWhiteSpace(path)) return;

        ModelConversionInputPath = path;
        // While `HasModelConversionExportPrompt` is true, the status is kept, so a pending export
        // message is not replaced by the plain "Model selected" text.
        if (!HasModelConversionExportPrompt)
            ModelConversionStatus = $"Model selected: {Path.GetFileName(path)}";
    }

    /// <summary>
    /// Clears the export prompt when no Ultralytics checkpoint is detected. On detection it sets
    /// both the prompt and the status text. `RunModelConversionAsync` calls this first and stops
    /// while a prompt is present, so such checkpoints never reach `ConvertAsync`.
    /// </summary>
    private void RefreshUltralyticsCheckpointHint()
    {
        var checkpointPath = ModelConversionInputPath;
        var checkpointInfo = ModelConversionService.DetectUltralyticsCheckpoint(checkpointPath);
        if (checkpointInfo is null)
        {
            ModelConversionExportPrompt = "";
            return;
        }

        ModelConversionExportPrompt = ModelConversionService.BuildUltralyticsExportPrompt(checkpointPath, checkpointInfo);
        ModelConversionStatus = ModelConversionService.BuildUltralyticsExportInstructions(checkpointPath, checkpointInfo);
    }

    private async Task BrowseModelConversionMetadataAsync()
    {
        if (_dialogs is null)
        {
            ModelConversionStatus = "File picker is not available.";
            return;
        }

        var path = await _dialogs.PickFileAsync(
            "Choose training metadata JSON",
            "Metadata JSON",
            new[] { "json", "meta" });
        if (string.IsNullOrWhiteSpace(path)) return;

        ModelConversionMetadataPath = path;
        // The shape is read after the path is assigned. When it is still blank, the user is warned
        // but the chosen path is kept.
        if (string.IsNullOrWhiteSpace(ModelConversionInputShape))
            ModelConversionStatus = "Metadata selected, but no input dimensions were found.";
    }

    private void OpenModelExportGuide(string url)
    {
        try
        {
            // `UseShellExecute` must be true so the operating system opens the URL with its
            // default handler; without it `Process.Start` treats the URL as an executable name and
            // fails.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The URL is repeated in the status so the user can still open the guide by hand when
            // no browser can be started.
            ModelConversionStatus = $"Could not open the browser: {ex.Message}. Guide: {url}";
        }
    }

    private async Task RunModelConversionAsync()
    {
        // The input file must exist on disk before anything else is checked or changed.
        if (string.IsNullOrWhiteSpace(ModelConversionInputPath) || !File.Exists(ModelConversionInputPath))
        {
            ModelConversionStatus = "Choose a .pth, .pt, .h5, or .keras model first.";
            return;
        }

        RefreshUltralyticsCheckpointHint();
        if (HasModelConversionExportPrompt)
            return;

        // Suggested paths are filled in before the metadata check, so a metadata file found next
        // to the model already satisfies that check.
        SuggestModelConversionPaths();
        if (RequiresModelConversionMetadata())
        {
            if (string.IsNullOrWhiteSpace(ModelConversionMetadataPath) || !File.Exists(ModelConversionMetadataPath))
            {
                ModelConversionStatus = "Choose the matching training metadata JSON before converting this model.";
                return;
            }
        }
        // Metadata alone is not enough: conversion also stops when no input dimensions are known,
        // even if a metadata file was chosen.
        if (RequiresModelConversionMetadata() && string.IsNullOrWhiteSpace(ModelConversionInputShape))
        {
            ModelConversionStatus = "The metadata JSON must provide input dimensions before conversion.";
            return;
        }

        // The suggested output path only seeds the starting folder. The final path is rebuilt from
        // the chosen folder and the input file's name; for example, input C:\m\net.pth and folder
        // D:\out give D:\out\net.onnx.
        var outputFolder = await PromptForModelConversionOutputFolderAsync();
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            ModelConversionStatus = "Conversion canceled before export.";
            return;
        }

        var outputFileName = !string.IsNullOrWhiteSpace(ModelConversionInputPath)
            ? Path.GetFileNameWithoutExtension(ModelConversionInputPath) + ".onnx"
            : "converted_model.onnx";
        ModelConversionOutputPath = Path.Combine(outputFolder, outputFileName);

        // Any earlier source is disposed and replaced. The same field is used by quantization and
        // `CancelModelConversion`, so a cancel request reaches whichever operation created the
        // source last.
        _modelConversionCts?.Dispose();
        _modelConversionCts = new CancellationTokenSource();
        var token = _modelConversionCts.Token;

        try
        {
            IsModelConversionRunning = true;
            ModelConversionStatus = "Converting model...";
            AppendOutput($"Model conversion starting: {Path.GetFileName(ModelConversionInputPath)}");

            // `Progress<T>` captures the current synchronization context when it is built, so
            // these callbacks update the bound status on that context. Blank messages are skipped
            // so the status never goes empty mid-run.
            var progress = new Progress<string>(message =>
            {
                if (string.IsNullOrWhiteSpace(message))
                    return;

                ModelConversionStatus = message;
                UpdateProgressLine($"Model conversion: {message}");
            });

            // `ConfigureAwait(true)` resumes on the captured context, so the property updates
            // after the await happen where the view model's properties are normally set.
            var result = await _modelConversion.ConvertAsync(new ModelConversionRequest(
                ModelConversionInputPath,
                ModelConversionOutputPath,
                ModelConversionMetadataPath,
                ModelConversionKind,
                ModelConversionInputShape,
                17,
                PythonRuntimePath), progress, token).ConfigureAwait(true);

            // The service's returned path replaces the output path, so a later quantization picks
            // up the converted file first. The metadata path changes only when the service
            // returned one.
            ModelConversionOutputPath = result.OutputOnnxPath;
            if (!string.IsNullOrWhiteSpace(result.OutputMetadataPath))
                ModelConversionMetadataPath = result.OutputMetadataPath;
            ModelConversionStatus = $"Done: {Path.GetFileName(result.OutputOnnxPath)}";
            AppendOutput($"Model conversion complete: {result.OutputOnnxPath}");
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message rather than falling through to the generic failure
            // handler.
            ModelConversionStatus = "Conversion canceled.";
            AppendOutput("Model conversion canceled.");
            return;
        }
        catch (Exception ex)
        {
            ModelConversionStatus = $"Conversion failed: {ex.Message}";
            AppendOutput(ModelConversionStatus);
        }
        finally
        {
            // Runs after success, cancel and failure alike. Setting the field to null after
            // disposal means a later `CancelModelConversion` finds nothing to signal.
            IsModelConversionRunning = false;
            _modelConversionCts?.Dispose();
            _modelConversionCts = null;
        }
    }

    private async Task RunModelQuantizationAsync()
    {
        // The input is resolved from the current paths, so quantization works either right after a
        // conversion or on an ONNX file chosen directly as input.
        var inputOnnx = ResolveModelQuantizationInputPath();
        if (string.IsNullOrWhiteSpace(inputOnnx))
        {
            ModelConversionStatus = "Choose or convert an ONNX model before quantizing.";
            return;
        }

        // The output name is derived from the input, so the source model is never overwritten; see
        // `BuildQuantizedModelPath`.
        var outputOnnx = BuildQuantizedModelPath(inputOnnx);
        _modelConversionCts?.Dispose();
        _modelConversionCts = new CancellationTokenSource();
        var token = _modelConversionCts.Token;

        try
        {
            IsModelConversionRunning = true;
            ModelConversionStatus = "Quantizing model...";
            AppendOutput($"Model quantization starting: {Path.GetFileName(inputOnnx)}");

            var progress = new Progress<string>(message =>
            {
                if (string.IsNullOrWhiteSpace(message))
                    return;

                ModelConversionStatus = message;
                UpdateProgressLine($"Model quantization: {message}");
            });

            var result = await _modelConversion.QuantizeAsync(new ModelQuantizationRequest(
                inputOnnx,
                outputOnnx,
                ModelConversionInputShape,
                5,
                30,
                PythonRuntimePath), progress, token).ConfigureAwait(true);

            ModelConversionOutputPath = result.OutputOnnxPath;
            // A non-positive speedup is shown as "not measured", and the accuracy part is left out
            // unless the mean cosine similarity is positive. For example, a `Speedup` of 2.5 is
            // shown as "2.5x", since the 0.### format drops trailing zeros.
            var speedup = result.Speedup > 0 ? $"{result.Speedup:0.###}x" : "not measured";
            var accuracy = result.MeanCosineSimilarity > 0
                ? $", cosine {result.MeanCosineSimilarity:0.######}, max abs {result.MaxAbsDiff:0.######}"
                : "";
            ModelConversionStatus = $"Quantized: {speedup} speed{accuracy}.";
            AppendOutput($"Model quantization complete: {result.OutputOnnxPath}{Environment.NewLine}Original: {result.OriginalAverageMs:0.###} ms, quantized: {result.QuantizedAverageMs:0.###} ms, speedup: {speedup}.{Environment.NewLine}Accuracy drift: max abs {result.MaxAbsDiff:0.######}, mean abs {result.MeanAbsDiff:0.######}, RMS {result.RmsDiff:0.######}, cosine {result.MeanCosineSimilarity:0.######}.");
            return;
        }
        catch (OperationCanceledException)
        {
            ModelConversionStatus = "Quantization canceled.";
            AppendOutput("Model quantization canceled.");
            return;
        }
        catch (Exception ex)
        {
            ModelConversionStatus = $"Quantization failed: {ex.Message}";
            AppendOutput(ModelConversionStatus);
        }
        finally
        {
            IsModelConversionRunning = false;
            _modelConversionCts?.Dispose();
            _modelConversionCts = null;
        }
    }

    /// <summary>
    /// Only signals the token; the running method reports the actual end through its cancellation
    /// handler. With no operation running the field is null, and only the status text changes.
    /// </summary>
    private void CancelModelConversion()
    {
        _modelConversionCts?.Cancel();
        ModelConversionStatus = "Cancel requested...";
    }

    /// <summary>
    /// A null kind counts as "Auto"; the kind is trimmed and lower-cased before matching. "resnet18
    /// classifier" always needs metadata, the generic and Keras/HDF5 kinds never do, and any other
    /// kind needs it only for a .pth input. For example, "Auto" with net.PTH gives true, while
    /// "Auto" with net.pt gives false.
    /// </summary>
    private bool RequiresModelConversionMetadata()
    {
        var kind = (ModelConversionKind ?? "Auto").Trim().ToLowerInvariant();
        if (kind == "resnet18 classifier")
            return true;
        if (kind == "generic full module" || kind == "keras/h5" || kind == "keras" || kind == "h5" || kind == "hdf5")
            return false;

        return string.Equals(Path.GetExtension(ModelConversionInputPath ?? ""), ".pth", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> PromptForModelConversionOutputFolderAsync()
    {
        var initialFolder = GetModelConversionInitialOutputFolder();
        // Without a dialog service the starting folder is returned without asking, and it may be
        // null. The caller treats a blank result as a cancel.
        if (_dialogs is null)
            return initialFolder;

        return await _dialogs.PickFolderAsync("Choose ONNX output folder", initialFolder)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Tries the folder of the current output path, then the folder of the input model, and uses
    /// each only if it exists on disk. Failing both, it falls back to the platform default folder.
    /// </summary>
    private string? GetModelConversionInitialOutputFolder()
    {
        var outputPath = !string.IsNullOrWhiteSpace(ModelConversionOutputPath)
            ? Path.GetDirectoryName(ModelConversionOutputPath)
            : null;
        if (!string.IsNullOrWhiteSpace(outputPath) && Directory.Exists(outputPath))
            return outputPath;

        var inputPath = !string.IsNullOrWhiteSpace(ModelConversionInputPath)
            ? Path.GetDirectoryName(ModelConversionInputPath)
            : null;
        if (!string.IsNullOrWhiteSpace(inputPath) && Directory.Exists(inputPath))
            return inputPath;

        return Store_Validation_Parameters.GetPlatformDefaultFolder();
    }

    private string ResolveModelQuantizationInputPath()
    {
        // The output path is checked before the input path, so a freshly converted model wins. A
        // candidate must exist and have an .onnx extension (any case). For example, a missing
        // output file with an existing input model.onnx selects the input.
        foreach (var candidate in new[] { ModelConversionOutputPath, ModelConversionInputPath })
        {
            var path = candidate?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;
            if (string.Equals(Path.GetExtension(path), ".onnx", StringComparison.OrdinalIgnoreCase))
                return path;
        }

        // An empty string tells the caller that no usable ONNX model was found.
        return "";
    }

    private static string BuildQuantizedModelPath(string inputOnnx)
    {
        var folder = Path.GetDirectoryName(inputOnnx);
        var stem = Path.GetFileNameWithoutExtension(inputOnnx);
        // For example, a/net.onnx becomes a/net_quantized.onnx, and a/net_quantized.onnx becomes
        // a/net_quantized_new.onnx, so quantizing an already quantized model does not write over
        // its own input.
        var quantizedStem = stem.EndsWith("_quantized", StringComparison.OrdinalIgnoreCase)
            ? $"{stem}_new.onnx"
            : $"{stem}_quantized.onnx";
        // With no folder part, the bare file name is returned, which resolves against the current
        // directory.
        return string.IsNullOrWhiteSpace(folder)
            ? quantizedStem
            : Path.Combine(folder, quantizedStem);
    }

    private void SuggestModelConversionPaths()
    {
        var input = ModelConversionInputPath?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(input))
            return;

        // An existing output path is never replaced here; a blank one becomes the input path with
        // an .onnx extension.
        if (string.IsNullOrWhiteSpace(ModelConversionOutputPath))
            ModelConversionOutputPath = Path.ChangeExtension(input, ".onnx") ?? "";

        // A metadata path the user already chose is kept; discovery runs only when it is blank.
        if (!string.IsNullOrWhiteSpace(ModelConversionMetadataPath))
            return;

        var folder = Path.GetDirectoryName(input);
        if (string.IsNullOrWhiteSpace(folder))
            return;

        // Candidates are tried in order and the first existing file wins. For input /m/net.pth the
        // order is /m/model_metadata.json, then "/m/model_metadata 1.json", then /m/net.json.
        var candidate = new[]
        {
            Path.Combine(folder, "model_metadata.json"),
            Path.Combine(folder, "model_metadata 1.json"),
            Path.ChangeExtension(input, ".json") ?? "",
        }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));

        if (!string.IsNullOrWhiteSpace(candidate))
            ModelConversionMetadataPath = candidate;
    }

    private void ApplyModelConversionMetadataFromPath(string path)
    {
        // A null result leaves both the shape and the status untouched.
        var info = ModelConversionService.TryReadMetadataInfo(path ?? "");
        if (info is null)
            return;

        ModelConversionInputShape = info.InputShape;
        // The class count is appended only when positive; 3 classes gives "Metadata loaded:
        // <shape>; 3 class(es).".
        var classSuffix = info.ClassCount > 0 ? $"; {info.ClassCount} class(es)" : "";
        ModelConversionStatus = $"Metadata loaded: {ModelConversionInputShape}{classSuffix}.";
    }

    private async Task PickApresExecutableAsync()
    {
        if (_dialogs is null) return;
        var extensions = OperatingSystem.IsWindows() ? new[] { "exe" } : null;
        var path = await _dialogs.PickFileAsync("Select Apres executable", "Apres executable", extensions);
        if (!string.IsNullOrWhiteSpace(path))
        {
            ApresExecutablePath = path;
            StatusMessage = $"Apres executable: {path}";
            AppendOutput(StatusMessage);
        }
    }

    private async Task LoadClassDefinitionJsonAsync()
    {
        if (_dialogs is null)
        {
            StatusMessage = "File picker not available.";
            AppendOutput(StatusMessage);
            return;
        }

        var picked = await _dialogs.PickFileAsync(
                "Load class definition JSON",
                "Class definition JSON",
                new[] { "json" })
            .ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(picked)) return;

        try
        {
            // Errors while loading or applying the definition are caught and shown as status text
            // rather than thrown.
            var classDefinition = ClassDefinition.Load(picked);
            ApplyClassDefinition(classDefinition, $"Class definition JSON: {picked}");
        }
        catch (Exception ex)
        {
            StatusMessage = $"Class definition load failed: {ex.Message}";
            AppendOutput(StatusMessage);
        }
    }

    private async Task LoadPlateMapFileAsync()
    {
        if (_dialogs is null)
        {
            StatusMessage = "File picker not available.";
            AppendOutput(StatusMessage);
            return;
        }

        var picked = await _dialogs.PickFileAsync(
                "Load PlateMap text",
                "PlateMap text or TSV",
                new[] { "txt", "tsv" })
            .ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(picked)) return;

        try
        {
            // The whole file is read as text and handed to the PlateMap parser; both read and
            // parse errors fall into the catch below.
            var classDefinition = ClassDefinition.LoadfromPlatemap(await File.ReadAllTextAsync(picked).ConfigureAwait(true));
            ApplyClassDefinition(classDefinition, $"PlateMap: {picked}");
        }
        catch (Exception ex)
        {
            StatusMessage = $"PlateMap load failed: {ex.Message}";
            AppendOutput(StatusMessage);
        }
    }

    /// <summary>
    /// A definition with a null or empty mapping dictionary is rejected and the settings are not
    /// touched. Otherwise it is stored in `_settings`, `CropSettings` is created if missing, the
    /// well lookup string is copied across, and `ApplySettingsToSession` pushes the result onward.
    /// No `SaveSettings` call happens here, which is why the last message asks the user to save.
    /// </summary>
    private void ApplyClassDefinition(ClassDefinition classDefinition, string source)
    {
        var count = classDefinition.Dict_PlateIndex_WellLabel_to_ClassLayout?.Count ?? 0;
        if (count == 0)
        {
            StatusMessage = "No class definitions were loaded.";
            AppendOutput(StatusMessage);
            AppendOutput(source, true);
            return;
        }

        _settings.ClassDef = classDefinition;
        _settings.CropSettings ??= new CropImageSettings(true, false);
        _settings.CropSettings.WellLookUp_WellLabel_Comma_Folder_Semicolon =
            classDefinition.WellLookUp_WellLabel_Comma_Folder_Semicolon;

        ApplySettingsToSession();
        StatusMessage = $"Loaded {count} class definition mapping(s).";
        AppendOutput(StatusMessage);
        AppendOutput(source, true);
        AppendOutput("Use Save FIVE Tools to keep this mapping as the default.", true);
    }

    private async Task PickExperimentCatalogRootAsync()
    {
        if (_dialogs is null) return;
        // The root setting can hold several folders separated by semicolons, commas or line
        // breaks. The first entry is used as the picker's starting folder.
        var initialFolder = RemoteExperimentRootPath.Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        var path = await _dialogs.PickFolderAsync("Select experiment catalog root", initialFolder);
        if (string.IsNullOrWhiteSpace(path))
            return;

        if (string.IsNullOrWhiteSpace(RemoteExperimentRootPath))
        {
            RemoteExperimentRootPath = path;
        }
        else if (!RemoteExperimentRootPath
                     .Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
        {
            RemoteExperimentRootPath = RemoteExperimentRootPath.TrimEnd() + ";" + path;
        }

        StatusMessage = $"Experiment catalog root: {path}";
        AppendOutput(StatusMessage);
    }

    private async Task PickExperimentCatalogGoogleCredentialAsync()
    {
        if (_dialogs is null) return;
        var path = await _dialogs.PickFileAsync("Select Google credential JSON", "Google credential JSON", new[] { "json" });
        if (!string.IsNullOrWhiteSpace(path))
        {
            ExperimentCatalogGoogleCredentialPath = path;
            StatusMessage = $"Google credential JSON: {path}";
            AppendOutput(StatusMessage);
        }
    }

    private async Task CopyTextAsync(string? text, string label)
    {
        var value = text ?? "";
        if (string.IsNullOrWhiteSpace(value))
        {
            StatusMessage = $"No {label} text to copy.";
            AppendOutput(StatusMessage);
            return;
        }

        if (CopyTextRequested is null)
        {
            StatusMessage = "Clipboard is not available.";
            AppendOutput(StatusMessage);
            return;
        }

        // `CopyTextRequested` may have several subscribers. Each one is awaited in turn, and the
        // first that returns true ends the loop, so the later ones are not called.
        foreach (var handler in CopyTextRequested.GetInvocationList().Cast<Func<string, Task<bool>>>())
        {
            if (await handler(value).ConfigureAwait(true))
            {
                StatusMessage = $"Copied {label}.";
                AppendOutput(StatusMessage);
                return;
            }
        }

        // Reached when every handler returned false.
        StatusMessage = "Clipboard is not available.";
        AppendOutput(StatusMessage);
    }

    private static bool CanOpenDirectory(string? path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && Directory.Exists(path.Trim());
    }

    private IReadOnlyList<string> GetSelectedAnalysisFolders()
    {
        // Items with a null folder or blank path are dropped. Paths are trimmed, and duplicates
        // across the two lists are removed ignoring case, keeping the first one seen.
        return IncartaItems
            .Where(item => item.IsSelected)
            .Select(item => item.Folder?.FolderPath)
            .Concat(SegItems.Where(item => item.IsSelected).Select(item => item.Folder?.FolderPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private IReadOnlyList<string> GetSelectedPlateFolderPaths()
    {
        return SelectedPlates
            .Select(row => row.Folder?.FullPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tries the configured folder as resolved, then the platform default, then the last-resort
    /// folder. The platform default is skipped when it names the same folder as the first try. The
    /// last resort is only created, not write-probed, and an `IOException` is thrown if even that
    /// fails.
    /// </summary>
    private static async Task<string> ResolveWritableOutputFolderAsync(string? configuredPath)
    {
        var preferred = Store_Validation_Parameters.ResolveDefaultFolder(configuredPath ?? "");
        if (await CanUseWritableDirectoryAsync(preferred).ConfigureAwait(true))
            return preferred;

        var platformDefault = Store_Validation_Parameters.GetPlatformDefaultFolder();
        if (!string.Equals(preferred, platformDefault, StringComparison.OrdinalIgnoreCase) &&
            await CanUseWritableDirectoryAsync(platformDefault).ConfigureAwait(true))
        {
            return platformDefault;
        }

        var lastResort = Store_Validation_Parameters.GetLastResortFolder();
        if (!await CreateDirectoryWithTimeoutAsync(lastResort).ConfigureAwait(true))
            throw new IOException($"Could not create last-resort output folder: {lastResort}");

        return lastResort;
    }

    /// <summary>
    /// A blank path is never usable. A missing folder is created only when its parent already
    /// exists, so deeper chains of missing folders fail. Exceptions are turned into false.
    /// </summary>
    private static async Task<bool> CanUseWritableDirectoryAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var trimmed = path.Trim();
            if (!await BoundedFileSystem.DirectoryExistsAsync(trimmed).ConfigureAwait(true))
            {
                // Trailing separators are removed first, because `GetDirectoryName` of "D:\out\"
                // would give "D:\out" instead of the parent "D:\".
                var parent = Path.GetDirectoryName(trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(parent) ||
                    !await BoundedFileSystem.DirectoryExistsAsync(parent).ConfigureAwait(true) ||
                    !await CreateDirectoryWithTimeoutAsync(trimmed).ConfigureAwait(true))
                {
                    return false;
                }
            }

            // A GUID in the probe file name keeps concurrent probes from colliding with each other
            // or with real files.
            var probePath = Path.Combine(trimmed, $".fiveavalonia_write_probe_{Guid.NewGuid():N}");
            return await WriteProbeWithTimeoutAsync(probePath).ConfigureAwait(true);
        }
        catch
        {
            return false;
        }
    }

    private static Task<bool> CreateDirectoryWithTimeoutAsync(string path)
    {
        return RunFileSystemWriteProbeAsync(() =>
        {
            Directory.CreateDirectory(path);
            return true;
        });
    }

    private static Task<bool> WriteProbeWithTimeoutAsync(string probePath)
    {
        return RunFileSystemWriteProbeAsync(() =>
        {
            File.WriteAllText(probePath, "");
            File.Delete(probePath);
            return true;
        });
    }

    /// <summary>
    /// The action runs on the thread pool and any exception becomes false. If it does not finish
    /// within `BoundedFileSystem.DefaultPathTimeout`, false is returned at once, but the task is
    /// not cancelled and may still complete in the background.
    /// </summary>
    private static async Task<bool> RunFileSystemWriteProbeAsync(Func<bool> action)
    {
        var task = Task.Run(() =>
        {
            try
            {
                return action();
            }
            catch
            {
                return false;
            }
        });

        if (await Task.WhenAny(task, Task.Delay(BoundedFileSystem.DefaultPathTimeout)).ConfigureAwait(true) != task)
            return false;

        return await task.ConfigureAwait(true);
    }

    private async Task RefreshLibraryAsync()
    {
        UsageLogService.LogEvent("Refresh", LogDirectoryPath);

        // Each gate below returns without touching the output panel or the work state when it
        // fails.
        if (!await EnsureImageFolderMetadataForSelectedFolderAsync().ConfigureAwait(true))
            return;

        if (!await PrepareSettingsForFolderActionAsync().ConfigureAwait(true))
            return;

        var calibrationUpdate = "";
        // Calibration is checked only when a dialog service exists; without one the refresh goes
        // ahead unchecked.
        if (_dialogs is not null)
        {
            var calibration = await _imageFolderCalibration.EnsureCalibrationAsync(
                SelectedFolderPath,
                _dialogs).ConfigureAwait(true);
            if (!calibration.CanContinue)
            {
                StatusMessage = "Refresh cancelled: physical pixel calibration is required.";
                AppendOutput(StatusMessage);
                return;
            }

            if (calibration.JsonUpdated)
                calibrationUpdate = $"Updated FIV_ImageFolder.json calibration from {calibration.Source}.";
        }

        // The calibration note is held until after `ResetOutput`, so it appears in the new output
        // rather than before the reset.
        ResetOutput("Refresh");
        if (!string.IsNullOrWhiteSpace(calibrationUpdate))
            AppendOutput(calibrationUpdate);
        BeginWork("Refreshing scan database . .");

        try
        {
            var progress = new Progress<string>(message => AppendOutput(message));
            // The token is read from `_activeWorkCts` after `BeginWork`, and the code depends on
            // it being set by then.
            var result = await _backend.DatabaseLoader.RefreshAsync(_settings, progress, _activeWorkCts!.Token)
                .ConfigureAwait(true);

            if (!result.Success || result.Database is null)
            {
                StatusMessage = $"Refresh failed: {result.Error ?? "unknown"}";
                AppendOutput(StatusMessage);
                return;
            }

            // The base path reported by the refresh is used here, whereas `LoadDatabaseAsync` uses
            // the selected folder. Settings are saved only after a successful apply.
            ApplyLoadedDatabase(result.Database, result.BasePath);
            StatusMessage = $"Refreshed {Plates.Count} plates (dB updated {result.Database.LastUpdated:yyyy-MM-dd HH:mm}).";
            AppendOutput(StatusMessage);
            SaveSettings();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Refresh cancelled.";
            AppendOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Refresh failed: {ex.Message}";
            AppendOutput(StatusMessage);
        }
        finally
        {
            // `EndWork` runs on every path after `BeginWork`, including the early return for a
            // failed result.
            EndWork();
        }
    }

    private async Task LoadDatabaseAsync()
    {
        // The source folder is normalized before the blank check, so the check sees the normalized
        // value.
        NormalizeSelectedSourceFolder(remember: true);

        if (string.IsNullOrWhiteSpace(SelectedFolderPath))
        {
            StatusMessage = "Pick a source folder first.";
            AppendOutput(StatusMessage);
            return;
        }

        if (!await EnsureImageFolderMetadataForSelectedFolderAsync().ConfigureAwait(true))
            return;

        ResetOutput("Load DB");
        BeginWork("Loading scan database . .");

        try
        {
            var result = await _backend.DatabaseLoader.LoadAsync(SelectedFolderPath, _activeWorkCts!.Token)
                .ConfigureAwait(true);
            if (!result.Success || result.Database is null)
            {
                StatusMessage = $"Load failed: {result.Error ?? "unknown"}";
                AppendOutput(StatusMessage);
                return;
            }

            ApplyLoadedDatabase(result.Database, SelectedFolderPath);
            StatusMessage = $"Loaded {Plates.Count} plates (dB updated {result.Database.LastUpdated:yyyy-MM-dd HH:mm}).";
            AppendOutput(StatusMessage);
            SaveSettings();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Load cancelled.";
            AppendOutput(StatusMessage);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Load failed: {ex.Message}";
            AppendOutput(StatusMessage);
        }
        finally
        {
            EndWork();
        }
    }
}
