using CoreImageLoader;
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelveRia;

public static class SimpleOnnxRunner
{
    private const float SigmoidMin = -12f;
    private const float SigmoidMax = 12f;
    private const int SigmoidLutSize = 16384;

    public static InferenceSession? ONNXSession = null;
    public static string? ONNXMeta = null;
    public static string? ONNXModelPath = null;

    private static bool Loaded = false;
    private static readonly object OnnxLoadLock = new();

    private static readonly object MaskPoolLock = new();
    private static readonly ConcurrentDictionary<string, Meta> MaskMetaCache = new();
    private static ConcurrentBag<InferenceSession>? MaskSessionPool = null;
    private static string? MaskPoolModelPath = null;
    private static string? MaskPoolMetaPath = null;
    private static int MaskPoolSize = 0;
    private static int MaskPoolIntraOpThreads = 0;

    private static readonly object MaskPreviewSessionLock = new();
    private static InferenceSession? MaskPreviewSession = null;
    private static string? MaskPreviewModelPath = null;
    private static long MaskPreviewModelWriteTicks = 0;
    private static int MaskPreviewIntraOpThreads = 0;
    private static int MaskPreviewInterOpThreads = 0;

    private static readonly byte[] SigmoidByteLut = BuildSigmoidByteLut();

    private static readonly float[] ByteToFloat01 = BuildByteToFloat01();


    /// <summary>
    /// Runs the mask model and returns the sigmoid probabilities as a BGR image.
    /// </summary>
    public static Mat Run(Mat input, InferenceSession session, string metaJsonPath)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (!File.Exists(metaJsonPath)) throw new FileNotFoundException("Meta JSON not found", metaJsonPath);
        var meta = GetMaskMeta(metaJsonPath);
        byte[] maskBytes = RunMaskModel(input, session, meta, out _, null, 0, 0);
        // dummy_hw is [H,W], so the width argument is index 1 and the height index 0.
        return GrayBytesToBgrMat(maskBytes, meta.dummy_hw![1], meta.dummy_hw[0]);
    }

    /// <summary>
    /// Batch mask runner (preprocess → NCHW → run → output handling) running RunMaskModel in parallel.
    /// In-order output masks.
    /// </summary>
    public static byte[][] RunBatchToMasks(Mat[] inputs, string metaJsonPath, string modelPath, byte threshold = 128, int targetW = 0, int targetH = 0)
    {
        if (inputs == null || inputs.Length == 0) return Array.Empty<byte[]>();
        if (!File.Exists(metaJsonPath)) throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

        EnsureOnnxRuntimeLoaded();
        if (ONNXSession == null)
            ONNXSession = new InferenceSession(modelPath);

        var meta = GetMaskMeta(metaJsonPath);

        var outputs = new byte[inputs.Length][];

        // Each index writes only its own slot, so the results stay in input order. Null or empty
        // inputs produce an empty array instead of a mask.
        System.Threading.Tasks.Parallel.For(0, inputs.Length, i =>
        {
            var input = inputs[i];
            if (input == null || input.Empty())
            {
                outputs[i] = Array.Empty<byte>();
                return;
            }

            outputs[i] = RunMaskModel(input, ONNXSession, meta, out _, threshold, targetW, targetH);
        });

        return outputs;
    }

    /// <summary>
    /// Shared mask inference: BGR8 resize → pack NCHW float32 → ONNX run → thresholded or sigmoid mask bytes.
    /// </summary>
    private static byte[] RunMaskModel(
        Mat input,
        InferenceSession session,
        Meta meta,
        out byte[]? probabilities,
        byte? threshold,
        int targetW,
        int targetH)
    {
        EnsureOnnxRuntimeLoaded();

        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(session);
        ValidateMaskMeta(meta);

        int heightDim = meta.dummy_hw![0];
        int widthDim = meta.dummy_hw[1];
        int elementCount = widthDim * heightDim;

        // Pack the tensor directly from the resized 8-bit image.
        var tensorData = ArrayPool<float>.Shared.Rent(elementCount);

        try
        {
            using var bgr8 = ResizeToBgr8(input, widthDim, heightDim);
            MatBlueChannelToFloat01(bgr8, tensorData);

            var tensor = new DenseTensor<float>(tensorData.AsMemory(0, elementCount), new[] { 1, 1, heightDim, widthDim });

            var inputName = session.InputMetadata.Keys.First();
            var feeds = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(inputName, tensor) };

            using var results = session.Run(feeds);
            var outTensor = (results.FirstOrDefault(r => r.Name == meta.output!.name)
                ?? throw new InvalidOperationException($"Could not find output '{meta.output!.name}' in model outputs.")).AsTensor<float>();

            // A dense output is read in place; any other tensor type is copied to an array first.
            // Only the first H*W values are used, and fewer than that is an error.
            ReadOnlySpan<float> data = outTensor is DenseTensor<float> denseTensor
                ? denseTensor.Buffer.Span
                : outTensor.ToArray();

            if (data.Length < elementCount)
                throw new InvalidOperationException($"Model output has {data.Length} values, expected {elementCount}.");

            // With no threshold the sigmoid bytes come back at the model's H×W, and
            // targetW/targetH are ignored on this path.
            if (threshold == null)
            {
                var probs = new byte[elementCount];
                for (int i = 0; i < elementCount; i++)
                    probs[i] = SigmoidToByte(data[i]);
                probabilities = probs;
                return probs;
            }

            probabilities = null;
            var mask = new byte[elementCount];
            ThresholdLogitsToMask(data[..elementCount], mask, threshold.Value);

            // A non-positive target size means the model's own size; in that case the mask is
            // returned without rescaling.
            if (targetW <= 0) targetW = widthDim;
            if (targetH <= 0) targetH = heightDim;
            return targetW == widthDim && targetH == heightDim
                ? mask
                : ScaleNearestNeighbor(mask, widthDim, heightDim, targetW, targetH);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(tensorData);
        }
    }

    private static Mat ResizeToBgr8(Mat input, int width, int height)
    {
        var bgr8 = EnsureBgr8(input, out bool ownsBgr8);
        try
        {
            // Clones even when no resize is needed, so the caller always owns and disposes the
            // returned Mat, independent of the input.
            if (bgr8.Cols == width && bgr8.Rows == height)
                return bgr8.Clone();

            var bgrNorm = new Mat();
            Cv2.Resize(bgr8, bgrNorm, new Size(width, height), 0, 0, InterpolationFlags.Linear);
            return bgrNorm;
        }
        finally
        {
            if (ownsBgr8) bgr8.Dispose();
        }
    }

    /// <summary>
    /// Hands back the input itself when it is already CV_8UC3 and sets ownsResult to false. Any new
    /// Mat it returns belongs to the caller, who must dispose it.
    /// </summary>
    private static Mat EnsureBgr8(Mat input, out bool ownsResult)
    {
        if (input.Type() == MatType.CV_8UC3)
        {
            ownsResult = false;
            return input;
        }

        Mat normalized = input;
        bool disposeNormalized = false;

        if (input.Depth() != MatType.CV_8U)
        {
            normalized = new Mat();

            // 16-bit unsigned images are scaled down to the 8-bit range.
            double scale = input.Depth() == MatType.CV_16U ? 1.0 / 257.0 : 1.0;
            input.ConvertTo(normalized, MatType.CV_8U, scale);
            disposeNormalized = true;
        }

        var bgr = new Mat();
        try
        {
            var channels = normalized.Channels();
            if (channels == 1)
                Cv2.CvtColor(normalized, bgr, ColorConversionCodes.GRAY2BGR);
            else if (channels == 4)
                Cv2.CvtColor(normalized, bgr, ColorConversionCodes.BGRA2BGR);
            else if (channels == 3)
                bgr = normalized.Clone();
            else
                throw new NotSupportedException($"Unsupported Mat channel count: {channels}.");
        }
        finally
        {
            if (disposeNormalized) normalized.Dispose();
        }

        ownsResult = true;
        return bgr;
    }

    /// <summary>
    /// Copies only byte 0 of each 3-byte pixel into dst as row-major H×W floats in [0,1]. The model
    /// takes one channel, and gray input turned into BGR has three equal channels. Rows are
    /// addressed through Step() because a Mat row can be padded; dst must hold dstOffset + width *
    /// height floats.
    /// </summary>
    private static unsafe void MatBlueChannelToFloat01(Mat bgr8, float[] dst, int dstOffset = 0)
    {
        if (bgr8.Type() != MatType.CV_8UC3)
            throw new ArgumentException($"Mat must be CV_8UC3 (got {bgr8.Type()}).", nameof(bgr8));

        int width = bgr8.Cols;
        int height = bgr8.Rows;
        int step = checked((int)bgr8.Step());
        byte* p0 = (byte*)bgr8.DataPointer;

        for (int y = 0; y < height; y++)
        {
            byte* row = p0 + (y * step);
            int dstRow = dstOffset + (y * width);
            for (int x = 0; x < width; x++)
                dst[dstRow + x] = ByteToFloat01[row[x * 3]];
        }
    }

    private static Mat GrayBytesToBgrMat(byte[] gray, int width, int height)
    {
        using var gray8 = new Mat(height, width, MatType.CV_8UC1);
        Marshal.Copy(gray, 0, gray8.Data, checked(width * height));
        var bgr = new Mat();
        Cv2.CvtColor(gray8, bgr, ColorConversionCodes.GRAY2BGR);
        return bgr;
    }

    /// <summary>
    /// Linear sigmoid LUT over [SigmoidMin, SigmoidMax], mapped to bytes.
    /// </summary>
    private static byte[] BuildSigmoidByteLut()
    {
        var lut = new byte[SigmoidLutSize];
        float step = (SigmoidMax - SigmoidMin) / (SigmoidLutSize - 1);
        for (int i = 0; i < lut.Length; i++)
        {
            float x = SigmoidMin + i * step;
            float s = x >= 0f ? 1f / (1f + MathF.Exp(-x)) : MathF.Exp(x) / (1f + MathF.Exp(x));
            lut[i] = (byte)Math.Clamp((int)MathF.Round(s * 255f), 0, 255);
        }
        return lut;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte SigmoidToByte(float x)
    {
        if (x <= SigmoidMin) return 0;
        if (x >= SigmoidMax) return 255;
        float scaled = (x - SigmoidMin) * (SigmoidLutSize - 1) / (SigmoidMax - SigmoidMin);
        int idx = (int)(scaled + 0.5f);
        return SigmoidByteLut[idx];
    }

    private static int FirstSigmoidLutIndexAtLeast(byte cutoff)
    {
        var lut = SigmoidByteLut;
        for (int i = 0; i < lut.Length; i++)
            if (lut[i] >= cutoff) return i;
        return -1;
    }

    /// <summary>
    /// Returns the logit halfway between LUT index j-1 and j, the point where SigmoidToByte starts
    /// rounding to index j. Cutoff 0 maps to -infinity and an unreachable cutoff to +infinity,
    /// matching the fill and clear cases of ThresholdLogitsToMask.
    /// </summary>
    internal static float SigmoidByteCutoffToLogit(byte cutoff)
    {
        if (cutoff == 0) return float.NegativeInfinity;
        int j = FirstSigmoidLutIndexAtLeast(cutoff);
        if (j < 0) return float.PositiveInfinity;
        float scale = (SigmoidLutSize - 1) / (SigmoidMax - SigmoidMin);
        return SigmoidMin + (j - 0.5f) / scale;
    }

    /// <summary>
    /// Turns the byte cutoff into a LUT index once, so each logit is compared against that index
    /// instead of being looked up. A pixel gets 255 exactly when SigmoidToByte(logit) &gt;= cutoff,
    /// which is the result ThresholdLogitsToMaskReference gives; n comes from mask, so logits must
    /// hold at least mask.Length values.
    /// </summary>
    internal static void ThresholdLogitsToMask(ReadOnlySpan<float> logits, Span<byte> mask, byte cutoff)
    {
        int n = mask.Length;

        // A zero cutoff passes every value, including logits below SigmoidMin, which map to 0.
        if (cutoff == 0)
        {
            mask[..n].Fill(255);
            return;
        }

        int j = FirstSigmoidLutIndexAtLeast(cutoff);
        // No LUT entry reaches the cutoff, so nothing can pass.
        if (j < 0)
        {
            mask[..n].Clear();
            return;
        }

        // Same logit-to-index mapping as SigmoidToByte; adding 0.5 before comparing matches its
        // round-to-nearest lookup. Example: logit 0 gives (0 + 12) * 16383 / 24 + 0.5 ≈ 8192.
        float scale = (SigmoidLutSize - 1) / (SigmoidMax - SigmoidMin);
        float threshIdx = j;
        int i = 0;

        if (Vector.IsHardwareAccelerated && n >= Vector<byte>.Count)
        {
            int vf = Vector<float>.Count;
            int vb = Vector<byte>.Count;
            var vMin = new Vector<float>(SigmoidMin);
            var vScale = new Vector<float>(scale);
            var vHalf = new Vector<float>(0.5f);
            var vThresh = new Vector<float>(threshIdx);

            // One pass handles vb = 4 * vf logits. The four float compare masks (all-ones or zero
            // per lane) are narrowed uint→ushort→byte into a single byte vector, so a passing lane
            // becomes 255 and a failing one 0.
            for (; i <= n - vb; i += vb)
            {
                var m0 = PassMask(logits, i, vMin, vScale, vHalf, vThresh);
                var m1 = PassMask(logits, i + vf, vMin, vScale, vHalf, vThresh);
                var m2 = PassMask(logits, i + 2 * vf, vMin, vScale, vHalf, vThresh);
                var m3 = PassMask(logits, i + 3 * vf, vMin, vScale, vHalf, vThresh);
                Vector.Narrow(Vector.Narrow(m0, m1), Vector.Narrow(m2, m3)).CopyTo(mask.Slice(i, vb));
            }
        }

        // Scalar tail covers the last n % vb pixels, or every pixel when hardware vectors are
        // unavailable or n is shorter than one byte vector.
        for (; i < n; i++)
        {
            float scaled = (logits[i] - SigmoidMin) * scale + 0.5f;
            mask[i] = scaled >= threshIdx ? (byte)255 : (byte)0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<uint> PassMask(
        ReadOnlySpan<float> logits,
        int offset,
        Vector<float> vMin,
        Vector<float> vScale,
        Vector<float> vHalf,
        Vector<float> vIdx)
    {
        var v = new Vector<float>(logits.Slice(offset, Vector<float>.Count));
        return Vector.AsVectorUInt32(Vector.GreaterThanOrEqual((v - vMin) * vScale + vHalf, vIdx));
    }

    internal static void ThresholdLogitsToMaskReference(ReadOnlySpan<float> logits, Span<byte> mask, byte cutoff)
    {
        for (int i = 0; i < mask.Length; i++)
            mask[i] = SigmoidToByte(logits[i]) >= cutoff ? (byte)255 : (byte)0;
    }

    private static float[] BuildByteToFloat01()
    {
        var t = new float[256];
        for (int i = 0; i < 256; i++)
            t[i] = i / 255f;
        return t;
    }

    /// <summary>
    /// Double-checked: the lock is only entered before the first successful pass. A runtime library
    /// next to the application is preloaded when present, and the TryLoad result is ignored. Loaded
    /// is set either way, so this runs once per process.
    /// </summary>
    private static void EnsureOnnxRuntimeLoaded()
    {
        if (Loaded) return;

        lock (OnnxLoadLock)
        {
            if (Loaded) return;

            string native = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "onnxruntime.dll"
                : (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "libonnxruntime.dylib" : "libonnxruntime.so");

            string nativePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, native);
            if (File.Exists(nativePath))
            {
                NativeLibrary.TryLoad(nativePath, out _);
            }

            Loaded = true;
        }
    }

    private static SessionOptions BuildMaskSessionOptions(
        int intraOpThreads,
        int interOpThreads = 1,
        bool parallelExecution = false)
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = parallelExecution ? ExecutionMode.ORT_PARALLEL : ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = Math.Max(1, intraOpThreads),
            InterOpNumThreads = Math.Max(1, interOpThreads),
        };

        // Disable spinning of the intra-op worker threads.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");

        return options;
    }

    private static InferenceSession CreateMaskSession(string modelPath, int intraOpThreads)
    {
        EnsureOnnxRuntimeLoaded();
        return new InferenceSession(
            modelPath,
            BuildMaskSessionOptions(intraOpThreads, interOpThreads: 1, parallelExecution: false));
    }

    private static int GetPreviewMaskInterOpThreads()
    {
        return CpuBudget.RecommendedComputeWorkers;
    }

    private static int GetPreviewMaskIntraOpThreads()
    {
        return Math.Max(1, CpuBudget.RecommendedComputeWorkers / 2);
    }

    private static long GetFileWriteTicks(string path)
    {
        try
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The key combines the full path and the last write time, so an edited meta file is parsed
    /// again under a new key. An entry is never removed from the cache.
    /// </summary>
    private static string GetFileCacheKey(string path)
    {
        string fullPath;

        try
        {
            fullPath = Path.GetFullPath(path ?? string.Empty);
        }
        catch
        {
            fullPath = path ?? string.Empty;
        }

        return fullPath + "|" + GetFileWriteTicks(path);
    }

    private static Meta GetMaskMeta(string metaJsonPath)
    {
        var key = GetFileCacheKey(metaJsonPath);

        // The validation inside the factory runs before the entry is stored. Because GetOrAdd does
        // not add a value when the factory throws, invalid meta is never cached.
        return MaskMetaCache.GetOrAdd(key, _ =>
        {
            if (!File.Exists(metaJsonPath))
                throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaJsonPath), opts)
                       ?? throw new InvalidOperationException("Failed to parse meta JSON.");

            ValidateMaskMeta(meta);
            return meta;
        });
    }

    private static InferenceSession GetMaskPreviewSession(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
            throw new ArgumentException("Model path is required.", nameof(modelPath));
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("ONNX model not found", modelPath);

        EnsureOnnxRuntimeLoaded();

        long writeTicks = GetFileWriteTicks(modelPath);
        int intra = GetPreviewMaskIntraOpThreads();
        int inter = GetPreviewMaskInterOpThreads();

        // The preview session is rebuilt when the path (compared case-insensitively), the file
        // write time or the CPU-derived thread counts change. The previous session is disposed
        // here, so callers must not keep it past the next call with different settings.
        lock (MaskPreviewSessionLock)
        {
            if (MaskPreviewSession != null &&
                string.Equals(MaskPreviewModelPath, modelPath, StringComparison.OrdinalIgnoreCase) &&
                MaskPreviewModelWriteTicks == writeTicks &&
                MaskPreviewIntraOpThreads == intra &&
                MaskPreviewInterOpThreads == inter)
            {
                return MaskPreviewSession;
            }

            MaskPreviewSession?.Dispose();

            // Dedicated session for parallel preview execution.
            MaskPreviewSession = new InferenceSession(
                modelPath,
                BuildMaskSessionOptions(intra, inter, parallelExecution: true));

            MaskPreviewModelPath = modelPath;
            MaskPreviewModelWriteTicks = writeTicks;
            MaskPreviewIntraOpThreads = intra;
            MaskPreviewInterOpThreads = inter;

            return MaskPreviewSession;
        }
    }

    /// <summary>
    /// Returns a new session on each call, not the shared cached one; the caller owns it and
    /// disposes it.
    /// </summary>
    public static InferenceSession CreateMaskPreviewSession(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
            throw new ArgumentException("Model path is required.", nameof(modelPath));
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("ONNX model not found", modelPath);

        EnsureOnnxRuntimeLoaded();

        return new InferenceSession(
            modelPath,
            BuildMaskSessionOptions(
                GetPreviewMaskIntraOpThreads(),
                GetPreviewMaskInterOpThreads(),
                parallelExecution: true));
    }

    public static byte[] RunToMaskPreview(
        Mat input,
        string metaJsonPath,
        string modelPath,
        byte threshold = 128,
        int targetW = 0,
        int targetH = 0)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));

        // Warm the metadata cache; the preview session is reused across calls.
        GetMaskMeta(metaJsonPath);

        var session = GetMaskPreviewSession(modelPath);

        return RunToMask(input, session, metaJsonPath, threshold, targetW, targetH);
    }

    /// <summary>
    /// Rules every meta must satisfy: dummy_hw is exactly [H,W], the input is NCHW float32 with one
    /// channel, and an output name is set. RunMaskModel relies on all of these.
    /// </summary>
    private static void ValidateMaskMeta(Meta meta)
    {
        if (meta.dummy_hw == null || meta.dummy_hw.Length != 2)
            throw new InvalidOperationException("meta.dummy_hw must be [H,W].");

        if (meta.input == null)
            throw new InvalidOperationException("meta.input missing.");

        if (!string.Equals(meta.input.layout, "NCHW", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only NCHW supported (meta.input.layout={meta.input.layout}).");

        if (!string.Equals(meta.input.dtype, "float32", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only float32 supported (meta.input.dtype={meta.input.dtype}).");

        if (meta.input.channels != 1)
            throw new NotSupportedException($"Only 1-channel supported (meta.input.channels={meta.input.channels}).");

        if (meta.output == null || string.IsNullOrWhiteSpace(meta.output.name))
            throw new InvalidOperationException("meta.output.name missing.");
    }

    /// <summary>
    /// Warming up again with identical settings is a no-op. Any change disposes every session
    /// currently in the bag and builds workerCount new ones.
    /// </summary>
    public static void WarmupMaskPool(string modelPath, string metaPath, int workerCount, int intraOpThreads)
    {
        if (workerCount <= 0) throw new ArgumentOutOfRangeException(nameof(workerCount), "workerCount must be > 0.");

        GetMaskMeta(metaPath);

        lock (MaskPoolLock)
        {
            if (MaskSessionPool != null &&
                MaskPoolModelPath == modelPath &&
                MaskPoolMetaPath == metaPath &&
                MaskPoolSize == workerCount &&
                MaskPoolIntraOpThreads == intraOpThreads)
            {
                return;
            }

            DisposeMaskPoolLocked();

            MaskSessionPool = new ConcurrentBag<InferenceSession>();
            MaskPoolModelPath = modelPath;
            MaskPoolMetaPath = metaPath;
            MaskPoolSize = workerCount;
            MaskPoolIntraOpThreads = intraOpThreads;

            for (int i = 0; i < workerCount; i++)
                MaskSessionPool.Add(CreateMaskSession(modelPath, intraOpThreads));
        }
    }

    /// <summary>
    /// The pool must first be warmed for the same model and meta paths. When the bag is empty, an
    /// extra session is created with the pool's thread count. Rented sessions go back through
    /// ReturnMaskSession.
    /// </summary>
    public static InferenceSession RentMaskSession(string modelPath, string metaPath)
    {
        if (MaskSessionPool == null || MaskPoolModelPath != modelPath || MaskPoolMetaPath != metaPath)
            throw new InvalidOperationException("Mask session pool not warmed for this model. Call WarmupMaskPool(...) first.");

        if (MaskSessionPool.TryTake(out var session))
            return session;

        // Emergency fallback: create one extra session rather than crashing.
        return CreateMaskSession(modelPath, Math.Max(1, MaskPoolIntraOpThreads));
    }

    /// <summary>
    /// A returned session rejoins the bag while a pool exists, including sessions made by the
    /// fallback. Once the pool is gone it is disposed instead.
    /// </summary>
    public static void ReturnMaskSession(InferenceSession session)
    {
        if (session == null) return;

        if (MaskSessionPool != null)
        {
            MaskSessionPool.Add(session);
            return;
        }

        session.Dispose();
    }

    public static void DisposeMaskPool()
    {
        lock (MaskPoolLock)
        {
            DisposeMaskPoolLocked();
        }
    }

    /// <summary>
    /// Only sessions currently in the bag are disposed; sessions rented out at this moment are not
    /// reached here. The caller must hold MaskPoolLock.
    /// </summary>
    private static void DisposeMaskPoolLocked()
    {
        if (MaskSessionPool == null)
            return;

        foreach (var session in MaskSessionPool)
            session.Dispose();

        MaskSessionPool = null;
        MaskPoolModelPath = null;
        MaskPoolMetaPath = null;
        MaskPoolSize = 0;
        MaskPoolIntraOpThreads = 0;
    }

    public static byte[] RunToMask(Mat input, string metaJsonPath, string ModelPath, byte threshold = 128, int targetW = 0, int targetH = 0)
    {
        EnsureOnnxRuntimeLoaded();

        if (input == null) throw new ArgumentNullException(nameof(input));

        if (!File.Exists(metaJsonPath))
            throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

        InferenceSession session;
        // The shared session is created or replaced under the lock whenever the model path
        // changes. Replacing it does not dispose the previous session.
        lock (OnnxLoadLock)
        {
            if (ONNXSession == null || ONNXModelPath != ModelPath)
            {
                ONNXSession = new InferenceSession(
                    ModelPath,
                    BuildMaskSessionOptions(
                        Math.Max(1, CpuBudget.RecommendedComputeWorkers / 2),
                        interOpThreads: 1,
                        parallelExecution: false));
                ONNXModelPath = ModelPath;
            }

            session = ONNXSession;
        }

        return RunToMask(input, session, metaJsonPath, threshold, targetW, targetH);
    }

    public static byte[] RunToMask(Mat input, InferenceSession session, string metaJsonPath, byte threshold = 128, int targetW = 0, int targetH = 0)
    {
        EnsureOnnxRuntimeLoaded();

        if (input == null) throw new ArgumentNullException(nameof(input));
        if (session == null) throw new ArgumentNullException(nameof(session));

        var meta = GetMaskMeta(metaJsonPath);

        byte[] mask = RunMaskModel(input, session, meta, out _, threshold, targetW, targetH);

        return mask;
    }

    /// <summary>
    /// Nearest-neighbor upscale or downscale of a tightly packed grayscale image.
    /// </summary>
    private static unsafe byte[] ScaleNearestNeighbor(byte[] src, int srcW, int srcH, int dstW, int dstH)
    {
        if (src is null) throw new ArgumentNullException(nameof(src));
        if (src.Length < srcW * srcH) throw new ArgumentException("Source array is smaller than srcW * srcH.", nameof(src));
        if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0) throw new ArgumentOutOfRangeException("All dimensions must be > 0.");

        if (srcW == dstW && srcH == dstH)
            return (byte[])src.Clone();

        var dst = new byte[checked(dstW * dstH)];

        var pool = ArrayPool<int>.Shared;
        // Rented arrays can be longer than requested; only the first dstW and dstH entries are
        // filled and read.
        int[] xMap = pool.Rent(dstW);
        int[] rowMap = pool.Rent(dstH);

        try
        {
            for (int x = 0; x < dstW; x++)
                xMap[x] = (int)((long)x * srcW / dstW);

            for (int y = 0; y < dstH; y++)
                rowMap[y] = (int)((long)y * srcH / dstH) * srcW;

            fixed (byte* s0 = src)
            fixed (byte* d0 = dst)
            fixed (int* pXMap = xMap)
            fixed (int* pRowMap = rowMap)
            {
                // The pinned pointers are passed into the parallel lambda as IntPtr values. The
                // arrays stay pinned until Parallel.For returns, because it blocks inside the
                // fixed block.
                var srcBase = (IntPtr)s0;
                var dstBase = (IntPtr)d0;
                var xMapBase = (IntPtr)pXMap;
                var rowMapBase = (IntPtr)pRowMap;

                Parallel.For(0, dstH, y =>
                {
                    var s = (byte*)srcBase;
                    var d = (byte*)dstBase;
                    var pXMap = (int*)xMapBase;
                    var pRowMap = (int*)rowMapBase;

                    int srcRow = pRowMap[y];
                    int dstRow = y * dstW;

                    byte* srcPtr = s + srcRow;
                    byte* dstPtr = d + dstRow;

                    int x = 0;
                    // Each row is written by exactly one iteration, so parallel rows never share
                    // output bytes; the loop is unrolled by 8 with a scalar tail.
                    for (; x <= dstW - 8; x += 8)
                    {
                        dstPtr[x + 0] = srcPtr[pXMap[x + 0]];
                        dstPtr[x + 1] = srcPtr[pXMap[x + 1]];
                        dstPtr[x + 2] = srcPtr[pXMap[x + 2]];
                        dstPtr[x + 3] = srcPtr[pXMap[x + 3]];
                        dstPtr[x + 4] = srcPtr[pXMap[x + 4]];
                        dstPtr[x + 5] = srcPtr[pXMap[x + 5]];
                        dstPtr[x + 6] = srcPtr[pXMap[x + 6]];
                        dstPtr[x + 7] = srcPtr[pXMap[x + 7]];
                    }

                    for (; x < dstW; x++)
                        dstPtr[x] = srcPtr[pXMap[x]];
                });
            }

            return dst;
        }
        finally
        {
            pool.Return(xMap);
            pool.Return(rowMap);
        }
    }

    // ----------------------------
    // Meta schema (strict but simple)
    // ----------------------------
    private sealed class Meta
    {
        public InputMeta? input { get; set; }
        public OutputMeta? output { get; set; }
        public int[]? dummy_hw { get; set; }          // [H,W]
        public JsonElement preprocess { get; set; }
    }

    private sealed class InputMeta
    {
        public string? layout { get; set; }           // "NCHW"
        public string? dtype { get; set; }            // "float32"
        public int channels { get; set; }             // 1
    }

    private sealed class OutputMeta
    {
        public string? name { get; set; }             // e.g. "logits"
        public string? activation { get; set; }       // "sigmoid"
    }

    private sealed class PreprocessMeta
    {
        public string? note { get; set; }             // ignored
    }
}
