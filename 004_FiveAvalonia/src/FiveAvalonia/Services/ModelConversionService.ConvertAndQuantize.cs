/*
 * Runs model conversion and quantization as child Python processes. Each public call writes an
 * embedded script to a temp file, starts the interpreter with the script path and positional
 * arguments, gathers stdout and stderr into one log, and deletes the script afterwards.
 * ConvertAsync first turns away Ultralytics checkpoints with export guidance, copies any metadata
 * JSON beside the output, and chooses a mode from the kind and extension. QuantizeAsync reads back
 * one marked JSON line the script prints with timings and output differences.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace FiveAvalonia.Services;

/// <summary>
/// Converts trained PyTorch (.pth/.pt) and Keras (.h5/.keras) models to ONNX and quantizes ONNX
/// models, by running a short script in the configured Python runtime (torch, tf2onnx and
/// onnxruntime must be installed there). An .onnx input is copied as it is.
/// </summary>
public sealed class ModelConversionService
{
    /// <summary>
    /// QuantizeScript prints this exact prefix before its JSON result. RunPythonAsync keeps such
    /// lines out of progress, and QuantizeAsync finds the last of them in the log.
    /// </summary>
    private const string ResultMarker = "FIVE_RESULT ";

    public async Task<ModelConversionResult> ConvertAsync(
        ModelConversionRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The Ultralytics check comes before any file is created or copied, so a rejected
        // checkpoint leaves the output folder untouched.
        if (DetectUltralyticsCheckpoint(request.InputPath) is { } checkpoint)
            throw new UltralyticsCheckpointException(
                BuildUltralyticsExportInstructions(request.InputPath, checkpoint),
                BuildUltralyticsExportPrompt(request.InputPath, checkpoint));

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputOnnxPath))!);
        string metadataOut = "";
        if (!string.IsNullOrWhiteSpace(request.MetadataPath) && File.Exists(request.MetadataPath))
        {
            // The metadata copy sits beside the output with a .json extension: out/model.onnx gets
            // out/model.json. The copy is skipped when that path is the metadata file itself,
            // because copying a file onto itself fails.
            metadataOut = Path.ChangeExtension(request.OutputOnnxPath, ".json");
            if (!string.Equals(Path.GetFullPath(metadataOut), Path.GetFullPath(request.MetadataPath), StringComparison.OrdinalIgnoreCase))
                File.Copy(request.MetadataPath, metadataOut, overwrite: true);
        }

        string extension = Path.GetExtension(request.InputPath).ToLowerInvariant();
        // An .onnx input is copied without starting Python, and the result carries exit code 0.
        if (extension == ".onnx")
        {
            File.Copy(request.InputPath, request.OutputOnnxPath, overwrite: true);
            return new ModelConversionResult(request.OutputOnnxPath, metadataOut, 0, "Input is already ONNX; copied.");
        }

        string kind = (request.Kind ?? "Auto").Trim().ToLowerInvariant();
        // An explicit Keras kind wins. For "auto" or an empty kind, the extension .h5, .hdf5 or
        // .keras selects Keras. Everything else goes through the torch branch of the script.
        bool keras = kind is "keras/h5" or "keras" or "h5" or "hdf5"
            || (kind is "auto" or "" && extension is ".h5" or ".hdf5" or ".keras");
        // A class count of 0 makes the script derive the count from the checkpoint's fc.weight
        // rows when it builds a resnet18.
        int classes = TryReadMetadataInfo(request.MetadataPath ?? "")?.ClassCount ?? 0;
        // The script tests only for "keras", so "resnet18" and "torch" take the same path there;
        // the mode also appears in the progress text.
        string mode = keras ? "keras" : kind == "resnet18 classifier" ? "resnet18" : "torch";
        progress?.Report($"Converting with the Python runtime ({mode})...");
        // The argument order must match the script's unpacking of sys.argv[1:7]. The default shape
        // 1,3,320,320 is used both for the dummy input and for the channel check.
        var (exitCode, log) = await RunPythonAsync(request.PythonRuntimePath, ConvertScript, new[]
        {
            mode, request.InputPath, request.OutputOnnxPath, request.InputShape ?? "1,3,320,320",
            request.OpsetVersion.ToString(CultureInfo.InvariantCulture), classes.ToString(CultureInfo.InvariantCulture)
        }, progress, cancellationToken).ConfigureAwait(false);
        // Success needs exit code 0 and an output file. A failure message carries only the last 20
        // log lines.
        if (exitCode != 0 || !File.Exists(request.OutputOnnxPath))
            throw new InvalidOperationException($"Model conversion failed (exit code {exitCode}).{Environment.NewLine}{Tail(log)}");
        return new ModelConversionResult(request.OutputOnnxPath, metadataOut, exitCode, log);
    }

    public async Task<ModelQuantizationResult> QuantizeAsync(
        ModelQuantizationRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputOnnxPath))!);
        progress?.Report("Quantizing and benchmarking with the Python runtime...");
        // An empty shape makes the script take the model's own input shape, with each non-positive
        // or symbolic dimension set to 1.
        var (exitCode, log) = await RunPythonAsync(request.PythonRuntimePath, QuantizeScript, new[]
        {
            request.InputOnnxPath, request.OutputOnnxPath, request.InputShape ?? "",
            request.WarmupRuns.ToString(CultureInfo.InvariantCulture), request.BenchmarkRuns.ToString(CultureInfo.InvariantCulture)
        }, progress, cancellationToken).ConfigureAwait(false);
        // Only the last marked line counts. Without one, or with a non-zero exit or no output
        // file, the run is treated as failed.
        string? resultLine = log.Split('\n').LastOrDefault(l => l.StartsWith(ResultMarker, StringComparison.Ordinal));
        if (exitCode != 0 || resultLine is null || !File.Exists(request.OutputOnnxPath))
            throw new InvalidOperationException($"Model quantization failed (exit code {exitCode}).{Environment.NewLine}{Tail(log)}");

        using var json = JsonDocument.Parse(resultLine[ResultMarker.Length..]);
        // A field that is missing or not numeric reads as 0.
        double Get(string name) => json.RootElement.TryGetProperty(name, out var v) && v.TryGetDouble(out var d) ? d : 0;
        // Path.ChangeExtension replaces only the last extension: model_q.onnx gives
        // model_q.report.json.
        string reportPath = Path.ChangeExtension(request.OutputOnnxPath, ".report.json");
        File.WriteAllText(reportPath, json.RootElement.GetRawText());
        // The speed-up is original over quantized time: 12 ms against 4 ms gives 3.0. A quantized
        // time of 0 gives 0 instead of dividing by zero.
        double original = Get("original_ms"), quantized = Get("quantized_ms");
        return new ModelQuantizationResult(
            request.InputOnnxPath, request.OutputOnnxPath, reportPath,
            new FileInfo(request.InputOnnxPath).Length, new FileInfo(request.OutputOnnxPath).Length,
            original, quantized, quantized > 0 ? original / quantized : 0,
            Get("max_abs"), Get("mean_abs"), Get("rms"), Get("cosine"), exitCode, log);
    }

    /// <summary>
    /// Reads the input size and class count from a training metadata JSON. Null when the file is
    /// missing or gives no height and width.
    /// </summary>
    public static ModelConversionMetadataInfo? TryReadMetadataInfo(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        // Matches property names ignoring case and returns the first property in document order
        // whose name is in the list; the order of names passed does not decide.
        JsonElement? Find(params string[] names)
        {
            foreach (var property in root.EnumerateObject())
                if (names.Any(n => property.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                    return property.Value;
            return null;
        }
        // Reads a number, or the first element of a numeric array, so "imgsz": [640, 480] reads as
        // 640. Anything else reads as 0.
        int Int(params string[] names) => Find(names) is { } v
            ? v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i
            : v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0 && v[0].TryGetInt32(out int first) ? first : 0
            : 0;

        int channels = Int("channels", "in_channels", "input_channels", "num_channels");
        // Height and width share the square keys, so {"imgsz": 640} gives 640 × 640 unless their
        // own keys appear first in the file.
        int height = Int("height", "input_height", "image_height", "img_size", "image_size", "imgsz");
        int width = Int("width", "input_width", "image_width", "img_size", "image_size", "imgsz");
        // An input_shape of three or more entries overrides the separate keys with its last three:
        // [1, 3, 224, 224] gives channels 3, height 224, width 224. Non-integer entries become 0.
        if (Find("input_shape") is { ValueKind: JsonValueKind.Array } shape && shape.GetArrayLength() >= 3)
        {
            var dims = shape.EnumerateArray().Select(e => e.TryGetInt32(out int d) ? d : 0).ToArray();
            (channels, height, width) = (dims[^3], dims[^2], dims[^1]);
        }
        if (height <= 0 || width <= 0)
            return null;
        int classCount = Int("num_classes", "class_count", "n_classes");
        // An explicit count wins; otherwise the length of a class-name array is used, e.g.
        // ["cell", "debris"] gives 2.
        if (classCount <= 0 && Find("classes", "class_names", "labels") is { ValueKind: JsonValueKind.Array } names)
            classCount = names.GetArrayLength();
        string Text(string name) => Find(name) is { ValueKind: JsonValueKind.String } s ? s.GetString() ?? "" : "";
        // Zero or missing channels default to 3, the same channel count as the default conversion
        // shape.
        return new ModelConversionMetadataInfo(channels > 0 ? channels : 3, height, width, classCount, Text("task"), Text("adapter"));
    }

    /// <summary>
    /// A PyTorch checkpoint is a zip holding a pickle; an Ultralytics one names its model class
    /// there (ultralytics.nn.tasks, or models.yolo for the older YOLOv5 repository). Null for any
    /// other file.
    /// </summary>
    public static UltralyticsCheckpointInfo? DetectUltralyticsCheckpoint(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            || Path.GetExtension(path).ToLowerInvariant() is not (".pt" or ".pth"))
            return null;
        try
        {
            // A file that is not a zip throws InvalidDataException when opened, which is caught
            // below and returns null.
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("data.pkl", StringComparison.Ordinal));
            if (entry is null)
                return null;
            // Latin-1 maps every byte to exactly one character, so the binary pickle can be
            // searched for ASCII module and class names without decoding errors.
            using var reader = new StreamReader(entry.Open(), Encoding.Latin1);
            string pickle = reader.ReadToEnd();
            bool modern = pickle.Contains("ultralytics.nn.tasks", StringComparison.Ordinal);
            bool yolov5 = !modern && pickle.Contains("models.yolo", StringComparison.Ordinal);
            if (!modern && !yolov5)
                return null;
            (string Class, string Task)[] known =
            {
                ("SegmentationModel", "segment"), ("ClassificationModel", "classify"), ("PoseModel", "pose"),
                ("OBBModel", "obb"), ("WorldModel", "detect"), ("DetectionModel", "detect")
            };
            // When several class names appear, the first in list order wins, with DetectionModel
            // checked last. If none appears, the default tuple's null Class triggers the detect
            // fallback.
            var match = known.FirstOrDefault(k => pickle.Contains(k.Class, StringComparison.Ordinal));
            return match.Class is null
                ? new UltralyticsCheckpointInfo("detect", yolov5 ? "Model" : "DetectionModel", yolov5)
                : new UltralyticsCheckpointInfo(match.Task, match.Class, yolov5);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// The command named in the prompt depends on where the checkpoint came from: export.py for the
    /// YOLOv5 repository, the yolo CLI otherwise. Both use opset 17.
    /// </summary>
    public static string BuildUltralyticsExportPrompt(string checkpointPath, UltralyticsCheckpointInfo info)
        => $"Export the Ultralytics YOLO checkpoint \"{checkpointPath}\" ({info.ModelClass}, task {info.Task}) to ONNX for FiveAvalonia: "
           + (info.FromYolov5Repository
               ? $"in the YOLOv5 repository run: python export.py --weights \"{checkpointPath}\" --include onnx --opset 17"
               : $"with the ultralytics package run: yolo export model=\"{checkpointPath}\" format=onnx opset=17")
           + ". Keep the training image size, then load the .onnx file in Five.";

    public static string BuildUltralyticsExportInstructions(string checkpointPath, UltralyticsCheckpointInfo info)
        => $"{Path.GetFileName(checkpointPath)} is an Ultralytics {(info.IsDetection ? "detection" : info.Task)} checkpoint; "
           + "it cannot be converted here. Export it to ONNX with Ultralytics (copy the export prompt), then load the .onnx file.";

    private static async Task<(int ExitCode, string Log)> RunPythonAsync(
        string? pythonPath, string script, IEnumerable<string> arguments, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // A GUID in the file name keeps concurrent runs from sharing a script file.
        string scriptPath = Path.Combine(Path.GetTempPath(), "five_model_" + Guid.NewGuid().ToString("N") + ".py");
        await File.WriteAllTextAsync(scriptPath, script, cancellationToken).ConfigureAwait(false);
        // With no interpreter configured, "python" is used on Windows and "python3" elsewhere,
        // found through the system path.
        var start = new ProcessStartInfo(string.IsNullOrWhiteSpace(pythonPath) ? (OperatingSystem.IsWindows() ? "python" : "python3") : pythonPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as a separate argument, so paths with spaces need no
        // manual quoting.
        start.ArgumentList.Add(scriptPath);
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        var log = new StringBuilder();
        // Output and error lines arrive on separate event threads, so appends to the shared log
        // are locked. Result lines are logged but not reported as progress.
        void Line(string? line)
        {
            if (line is null) return;
            lock (log) log.AppendLine(line);
            if (!line.StartsWith(ResultMarker, StringComparison.Ordinal)) progress?.Report(line);
        }
        try
        {
            using var process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) => Line(e.Data);
            process.ErrorDataReceived += (_, e) => Line(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the interpreter and any child processes are killed before the
                // cancellation is rethrown. InvalidOperationException is ignored, since the
                // process may have already exited.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            // The parameterless WaitForExit also waits for the redirected-output handlers to
            // finish, so the log is complete before it is read.
            process.WaitForExit();
            lock (log) return (process.ExitCode, log.ToString());
        }
        finally
        {
            // The temp script is deleted whether the run succeeds, fails or is cancelled. An
            // IOException on delete is ignored so it cannot hide the run's own result.
            try { File.Delete(scriptPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Keeps the last 20 lines of the log for error messages.
    /// </summary>
    private static string Tail(string log) => string.Join(Environment.NewLine, log.Split('\n').TakeLast(20)).Trim();

    /// <summary>
    /// Keras models are exported with a free batch dimension. A torch checkpoint dict holding a
    /// module under 'model' is unwrapped, while a plain state dict is loaded into a torchvision
    /// resnet18. That model's first convolution is replaced when shape[1] is not 3, and one leading
    /// 'module.' is stripped from each key. The torch export marks the batch axis as dynamic.
    /// </summary>
    private const string ConvertScript = """
        import sys
        mode, src, dst, shape, opset, classes = sys.argv[1:7]
        shape = [int(s) for s in shape.split(',') if s.strip()]
        if mode == 'keras':
            import tensorflow as tf, tf2onnx
            model = tf.keras.models.load_model(src, compile=False)
            spec = (tf.TensorSpec([None] + list(model.inputs[0].shape[1:]), model.inputs[0].dtype, name='input'),)
            tf2onnx.convert.from_keras(model, input_signature=spec, opset=int(opset), output_path=dst)
        else:
            import torch
            obj = torch.load(src, map_location='cpu', weights_only=False)
            if isinstance(obj, dict) and 'model' in obj and isinstance(obj['model'], torch.nn.Module):
                obj = obj['model']
            if isinstance(obj, dict):
                state = obj.get('state_dict', obj.get('model_state_dict', obj))
                import torchvision
                n = int(classes) if int(classes) > 0 else state[[k for k in state if k.endswith('fc.weight')][0]].shape[0]
                model = torchvision.models.resnet18(num_classes=n)
                if shape and shape[1] != 3:
                    model.conv1 = torch.nn.Conv2d(shape[1], 64, kernel_size=7, stride=2, padding=3, bias=False)
                model.load_state_dict({k.replace('module.', '', 1): v for k, v in state.items()})
            else:
                model = obj
            model = model.float().eval()
            torch.onnx.export(model, torch.zeros(*shape), dst, opset_version=int(opset),
                              input_names=['input'], output_names=['output'],
                              dynamic_axes={'input': {0: 'batch'}, 'output': {0: 'batch'}})
        print('Wrote ' + dst)
        """;

    /// <summary>
    /// Applies dynamic int8 weight quantization, then runs both models on CPU with the same seeded
    /// random input. Each model gets the warm-up runs and at least one timed run. The first outputs
    /// are compared by max, mean and RMS absolute difference and by cosine similarity, with a zero
    /// norm product replaced by 1.
    /// </summary>
    private const string QuantizeScript = """
        import sys, json, time
        import numpy as np, onnxruntime as ort
        from onnxruntime.quantization import quantize_dynamic, QuantType
        src, dst, shape, warm, runs = sys.argv[1:6]
        quantize_dynamic(src, dst, weight_type=QuantType.QInt8)
        def session(p):
            return ort.InferenceSession(p, providers=['CPUExecutionProvider'])
        a, b = session(src), session(dst)
        inp = a.get_inputs()[0]
        dims = [int(s) for s in shape.split(',') if s.strip()] or [d if isinstance(d, int) and d > 0 else 1 for d in inp.shape]
        x = np.random.default_rng(0).random(dims, dtype=np.float32)
        def bench(s):
            for _ in range(int(warm)): s.run(None, {inp.name: x})
            t = time.perf_counter()
            for _ in range(max(1, int(runs))): out = s.run(None, {inp.name: x})
            return (time.perf_counter() - t) * 1000 / max(1, int(runs)), out[0].astype(np.float64).ravel()
        ta, ya = bench(a)
        tb, yb = bench(b)
        d = ya - yb
        cos = float(ya @ yb / (np.linalg.norm(ya) * np.linalg.norm(yb) or 1.0))
        print('FIVE_RESULT ' + json.dumps({'original_ms': ta, 'quantized_ms': tb, 'max_abs': float(np.abs(d).max()),
              'mean_abs': float(np.abs(d).mean()), 'rms': float(np.sqrt((d * d).mean())), 'cosine': cos}))
        """;
}

public sealed partial class UltralyticsCheckpointException
{
    /// <summary>
    /// The exception message is the instructions text. The prompt is kept separately so it can be
    /// copied on its own.
    /// </summary>
    public UltralyticsCheckpointException(string instructions, string prompt) : base(instructions)
    {
        Instructions = instructions;
        Prompt = prompt;
    }
}
