/*
 * Runs ONNX mask inference in a separate Python process when the FIVE_ONNX_MASK_BACKEND
 * environment variable selects python-cuda on Linux. LinuxCudaMaskRunner keeps at most one
 * PythonMaskWorker under a static lock. It reuses that worker while a key built from the model
 * file's identity, output name, dimensions and interpreter path stays the same, and replaces it
 * otherwise. The worker starts the interpreter and waits for a JSON ready frame. After that it
 * exchanges length-prefixed binary frames over stdin and stdout, one request at a time. A failed
 * run disposes the worker, so the next call starts a fresh process.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace VelveRia;

internal static class LinuxCudaMaskRunner
{
    /// <summary>
    /// The variable is read once. An invalid value makes IsEnabled throw on the first read of
    /// Enabled, and Lazy caches that exception, so later reads rethrow it.
    /// </summary>
    private static readonly Lazy<bool> EnabledSetting = new(() => IsEnabled(
        Environment.GetEnvironmentVariable("FIVE_ONNX_MASK_BACKEND"), OperatingSystem.IsLinux()));
    private static readonly object Sync = new();
    private static PythonMaskWorker Worker;
    private static string WorkerKey;

    /// <summary>
    /// Disposing at process exit kills the interpreter's process tree so the Python child does not
    /// outlive the host.
    /// </summary>
    static LinuxCudaMaskRunner() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Worker?.Dispose();
    internal static bool Enabled => EnabledSetting.Value;

    internal static bool IsEnabled(string backend, bool isLinux)
    {
        // Blank or "cpu" disables the backend. Comparisons ignore case, so "Python-CUDA" also
        // enables it; any other value throws instead of falling back.
        if (string.IsNullOrWhiteSpace(backend) || backend.Equals("cpu", StringComparison.OrdinalIgnoreCase)) return false;
        if (!backend.Equals("python-cuda", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("FIVE_ONNX_MASK_BACKEND must be cpu or python-cuda.");
        if (!isLinux) throw new PlatformNotSupportedException("Five's Python CUDA mask backend is supported only on Linux.");
        return true;
    }

    internal static string ResolvePython(string configuredPath, string baseDirectory)
    {
        // A configured path takes precedence. Without one, the bundled interpreter under the base
        // directory is used, and any relative path is rejected below.
        string path = !string.IsNullOrWhiteSpace(configuredPath) ? configuredPath
            : Path.Combine([baseDirectory, "Python", "linux-x64", "bin", "python3"]);
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
            throw new FileNotFoundException("Set FIVE_ONNX_CUDA_PYTHON to the absolute path of the cluster GPU environment's Python executable.", path);
        return path;
    }

    internal static void Prepare(string modelPath, string outputName, int height, int width)
    {
        // Builds or reuses the worker without running inference, so process startup and the CUDA
        // check happen before the first Run.
        lock (Sync) _ = GetWorker(modelPath, outputName, height, width);
    }

    internal static float[] Run(string modelPath, string outputName, int height, int width, float[] input)
    {
        lock (Sync)
        {
            // The worker has already disposed itself on its own failures. DisposeCurrent also
            // clears the static reference and key, so the next call spawns a new process.
            try { return GetWorker(modelPath, outputName, height, width).Run(input); }
            catch { DisposeCurrent(); throw; }
        }
    }

    private static PythonMaskWorker GetWorker(string modelPath, string outputName, int height, int width)
    {
        FileInfo info = new(modelPath);
        if (!info.Exists) throw new FileNotFoundException("ONNX model not found.", modelPath);
        string python = ResolvePython(Environment.GetEnvironmentVariable("FIVE_ONNX_CUDA_PYTHON"), AppContext.BaseDirectory);
        // Length and last-write ticks are part of the key, so overwriting the model file at the
        // same path still forces a new worker.
        string key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{outputName}|{height}|{width}|{python}";
        if (Worker is not null && WorkerKey == key) return Worker;
        // Callers already hold Sync. Monitor locks are reentrant, so the nested lock inside
        // DisposeCurrent does not deadlock.
        DisposeCurrent();
        string script = Path.Combine(AppContext.BaseDirectory, "Tools", "Python", "onnx_mask_worker.py");
        Worker = new PythonMaskWorker(python, script, info.FullName, outputName, height, width);
        WorkerKey = key;
        return Worker;
    }

    internal static void DisposeCurrent()
    {
        lock (Sync) { Worker?.Dispose(); Worker = null; WorkerKey = null; }
    }
}

/// <summary>One warm interpreter with one protocol request and response in flight.</summary>
internal sealed class PythonMaskWorker : IDisposable
{
    private readonly Process Process;
    private readonly object Sync = new();
    private readonly StringBuilder Diagnostics = new();
    /// <summary>
    /// Number of floats per request and per response, one per pixel.
    /// </summary>
    private readonly int Area;
    private readonly TimeSpan Timeout;
    private int Disposed;

    internal PythonMaskWorker(string python, string script, string model, string output,
        int height, int width, bool requireCuda = true, TimeSpan? timeout = null) {
        if (!File.Exists(script)) throw new FileNotFoundException("Five's Python ONNX worker script is missing.", script);
        // The checked multiplication throws OverflowException before the range check for huge
        // dimensions. The cap of 64 Mi elements limits a tensor to 256 MiB. Little-endian is
        // required because floats are sent as raw native bytes.
        Area = checked(height * width);
        if (height < 1 || width < 1 || Area > 64 * 1024 * 1024 || !BitConverter.IsLittleEndian)
            throw new ArgumentException("Invalid image dimensions or unsupported byte order.");
        Timeout = timeout ?? TimeSpan.FromMinutes(3);
        ProcessStartInfo start = new(python) {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Python's -I runs isolated from user site-packages and PYTHON* variables, and -u keeps
        // stdout unbuffered so frames arrive immediately.
        foreach (string argument in new[] { "-I", "-u", script, "--model", model, "--output", output,
            "--height", height.ToString(CultureInfo.InvariantCulture), "--width", width.ToString(CultureInfo.InvariantCulture),
            "--provider", requireCuda ? "cuda" : "cpu" })
            start.ArgumentList.Add(argument);
        Process = new() { StartInfo = start };
        Process.ErrorDataReceived += (_, args) => {
            if (args.Data == null) return;
            lock (Diagnostics) {
                // Each stderr line is cut to 4096 characters. The buffer keeps only the newest
                // 16,384 characters by trimming the oldest text.
                string line = args.Data.Length > 4096 ? args.Data[..4096] : args.Data;
                Diagnostics.AppendLine(line); if (Diagnostics.Length > 16_384) Diagnostics.Remove(0, Diagnostics.Length - 16_384);
            }
            Trace.WriteLine("[Five ONNX Python] " + args.Data);
        };
        try {
            Process.Start();
            // Draining stderr asynchronously keeps the child from blocking on a full stderr pipe
            // while stdout is being read.
            Process.BeginErrorReadLine();
            using CancellationTokenSource deadline = new(Timeout);
            using JsonDocument ready = JsonDocument.Parse(Task.Run(() => ReadFrameAsync(64 * 1024, deadline.Token), deadline.Token)
                .WaitAsync(Timeout).GetAwaiter().GetResult());
            // The ready frame is JSON of at most 64 KiB, carrying a protocol number and the list
            // of active execution providers.
            if (ready.RootElement.GetProperty("protocol").GetInt32() != 1) throw new InvalidDataException("Unknown Python ONNX worker protocol.");
            bool cuda = false;
            foreach (JsonElement item in ready.RootElement.GetProperty("providers").EnumerateArray())
                cuda |= item.GetString() == "CUDAExecutionProvider";
            // With requireCuda false, a CPU-only provider list is accepted.
            if (requireCuda && !cuda) throw new InvalidOperationException("Worker did not initialize CUDA; CPU-only fallback is disabled.");
        } catch (Exception exception) { Dispose(); throw Failure(exception); }
    }

    internal float[] Run(float[] input) {
        lock (Sync) {
            // Checked under the same lock as the exchange, so a disposed worker fails fast with
            // ObjectDisposedException.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref Disposed) != 0, this);
            if (input.Length < Area) throw new ArgumentException("Input tensor is smaller than the model dimensions.", nameof(input));
            try {
                // Only the first Area floats are sent, and longer inputs are trimmed. For 512×512,
                // Area is 262,144 and the payload is 1,048,576 bytes.
                byte[] bytes = MemoryMarshal.AsBytes(input.AsSpan(0, Area)).ToArray();
                using CancellationTokenSource deadline = new(Timeout);
                // The token cancels the stream operations, and WaitAsync returns the caller after
                // Timeout even if a read ignores cancellation. Any timeout ends in Dispose via the
                // catch.
                byte[] result = Task.Run(() => ExchangeAsync(bytes, deadline.Token), deadline.Token)
                    .WaitAsync(Timeout).GetAwaiter().GetResult();
                if (result.Length != Area * sizeof(float)) throw new InvalidDataException("Python ONNX worker returned an unexpected tensor size.");
                ReadOnlySpan<float> values = MemoryMarshal.Cast<byte, float>(result);
                float[] logits = values.ToArray();
                foreach (float value in logits) if (!float.IsFinite(value)) throw new InvalidDataException("Python ONNX worker returned non-finite logits.");
                return logits;
            } catch (Exception exception) { Dispose(); throw Failure(exception); }
        }
    }

    private async Task<byte[]> ExchangeAsync(byte[] input, CancellationToken cancellationToken) {
        byte[] length = new byte[4];
        // A frame is a 4-byte little-endian signed length followed by that many payload bytes.
        BinaryPrimitives.WriteInt32LittleEndian(length, input.Length);
        Stream stdin = Process.StandardInput.BaseStream;
        await stdin.WriteAsync(length, cancellationToken).ConfigureAwait(false);
        await stdin.WriteAsync(input, cancellationToken).ConfigureAwait(false);
        await stdin.FlushAsync(cancellationToken).ConfigureAwait(false);
        return await ReadFrameAsync(Area * sizeof(float), cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]> ReadFrameAsync(int maximumBytes, CancellationToken cancellationToken) {
        Stream stdout = Process.StandardOutput.BaseStream;
        byte[] header = new byte[4];
        await stdout.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        int signed = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A negative length marks an error frame whose UTF-8 message may be up to 32,768 bytes.
        // For example, a header of -20 reads a 20-byte message. Widening to long keeps Math.Abs
        // from overflowing on int.MinValue, which then fails the limit check.
        bool error = signed < 0;
        long length = Math.Abs((long)signed);
        if (length == 0 || length > (error ? 32768 : maximumBytes))
            throw new InvalidDataException("Invalid Python ONNX worker frame length.");
        byte[] payload = new byte[(int)length];
        await stdout.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        if (error) throw new InvalidOperationException(Encoding.UTF8.GetString(payload));
        return payload;
    }

    private Exception Failure(Exception exception) {
        // Appends the captured stderr tail so Python tracebacks reach the caller's exception
        // message.
        string output; lock (Diagnostics) output = Diagnostics.ToString();
        return new InvalidOperationException("Python ONNX mask inference failed: " + exception.Message + "\n" + output, exception);
    }

    public void Dispose() {
        // Interlocked.Exchange makes Dispose run once even when called from several threads or
        // paths.
        if (Interlocked.Exchange(ref Disposed, 1) != 0) return;
        try {
            // Kill or WaitForExit can throw if the process never started or has already gone.
            // Those errors are ignored, and the handle is still released.
            if (!Process.HasExited) Process.Kill(entireProcessTree: true);
            Process.WaitForExit(1000);
        } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        finally { Process.Dispose(); }
    }
}
