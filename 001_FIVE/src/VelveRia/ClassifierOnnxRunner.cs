using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace VelveRia;

public static partial class ClassifierOnnxRunner
{
    // ========================================================
    // 0) Meta JSON (classifier meta.json)
    // ========================================================
    public sealed class ClsMeta
    {
        // Cached LUTs for uint8 input (populated in EnsureLuts)
        [JsonIgnore] internal float[]? RLut { get; set; }
        [JsonIgnore] internal float[]? GLut { get; set; }
        [JsonIgnore] internal float[]? BLut { get; set; }

        [JsonPropertyName("input")] public InputSpec Input { get; set; } = new();
        [JsonPropertyName("output")] public OutputSpec Output { get; set; } = new();
        [JsonPropertyName("preprocess")] public PreprocessSpec Preprocess { get; set; } = new();
    }
    public sealed class InputSpec
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "input";
        [JsonPropertyName("layout")] public string Layout { get; set; } = "NCHW";
        [JsonPropertyName("dtype")] public string Dtype { get; set; } = "float32";
        [JsonPropertyName("channels")] public int Channels { get; set; } = 3;
        [JsonPropertyName("height")] public int Height { get; set; } = 320;
        [JsonPropertyName("width")] public int Width { get; set; } = 320;
        [JsonPropertyName("channel_order")] public string ChannelOrder { get; set; } = "RGB";
    }
    public sealed class OutputSpec
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "logits";
        [JsonPropertyName("activation")] public string Activation { get; set; } = "softmax";
        [JsonPropertyName("class_names")] public string[] ClassNames { get; set; } = Array.Empty<string>();
    }
    public sealed class PreprocessSpec
    {
        [JsonPropertyName("scale")] public string Scale { get; set; } = "uint8_to_unit";
        [JsonPropertyName("log1p")] public bool Log1p { get; set; } = true;
        [JsonPropertyName("normalize")] public NormalizeSpec Normalize { get; set; } = new();
    }
    public sealed class NormalizeSpec
    {
        [JsonPropertyName("mean")] public float[] Mean { get; set; } = new float[3];
        [JsonPropertyName("std")] public float[] Std { get; set; } = new float[] { 1f, 1f, 1f };
        [JsonPropertyName("order")] public string Order { get; set; } = "RGB";
    }

    // Meta JSON cache
    private static readonly ConcurrentDictionary<string, ClsMeta> _metaCache = new();

    /// <summary>Loads (and caches) the classifier meta file.</summary>
    public static ClsMeta GetMeta(string metaPath)
    {
        // GetOrAdd may run this factory more than once when threads race on the same path, but
        // only one result is stored. A throw is not cached, so a missing or bad file is read again
        // on the next call.
        return _metaCache.GetOrAdd(metaPath, p =>
        {
            if (!File.Exists(p)) throw new FileNotFoundException("Classifier meta JSON not found.", p);
            var json = File.ReadAllText(p);
            var meta = JsonSerializer.Deserialize<ClsMeta>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new InvalidOperationException("Failed to parse classifier meta JSON.");
            ValidateMeta(meta);
            EnsureLuts(meta);
            return meta;
        });
    }

    private static void ValidateMeta(ClsMeta m)
    {
        if (!string.Equals(m.Input.Layout, "NCHW", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only NCHW supported (got {m.Input.Layout}).");
        if (!string.Equals(m.Input.Dtype, "float32", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only float32 supported (got {m.Input.Dtype}).");
        if (m.Input.Channels != 3)
            throw new NotSupportedException($"Classifier runner expects 3 channels (got {m.Input.Channels}).");
        if (m.Input.Height <= 0 || m.Input.Width <= 0)
            throw new InvalidOperationException("Input H/W must be positive.");
        if (m.Preprocess.Normalize.Mean == null || m.Preprocess.Normalize.Mean.Length != 3)
            throw new InvalidOperationException("Normalize mean must have 3 entries.");
        if (m.Preprocess.Normalize.Std == null || m.Preprocess.Normalize.Std.Length != 3)
            throw new InvalidOperationException("Normalize std must have 3 entries.");

        if (!string.Equals(m.Input.ChannelOrder, "RGB", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only RGB channel_order supported (got {m.Input.ChannelOrder}).");
        if (!string.Equals(m.Preprocess.Normalize.Order, "RGB", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only RGB normalize.order supported (got {m.Preprocess.Normalize.Order}).");

        // A zero std would make the reciprocal in EnsureLuts infinite and fill the LUT with
        // infinities or NaN.
        if (m.Preprocess.Normalize.Std[0] == 0 || m.Preprocess.Normalize.Std[1] == 0 || m.Preprocess.Normalize.Std[2] == 0)
            throw new InvalidOperationException("Normalize std entries must be non-zero.");
    }

    private static readonly object _lutLock = new();

    /// <summary>Populates per-channel float LUTs for uint8 inputs. Thread-safe.</summary>
    private static void EnsureLuts(ClsMeta meta)
    {
        // This unlocked fast path relies on the three tables being assigned only after they are
        // fully built. Readers see either null or a complete table.
        if (meta.RLut is not null && meta.GLut is not null && meta.BLut is not null) return;

        lock (_lutLock)
        {
            // Checked again under the lock, because another thread may have built the tables while
            // this one waited.
            if (meta.RLut is not null && meta.GLut is not null && meta.BLut is not null) return;

            var mean = meta.Preprocess.Normalize.Mean;
            var std = meta.Preprocess.Normalize.Std;
            float mr = mean[0], mg = mean[1], mb = mean[2];
            float ir = 1f / std[0], ig = 1f / std[1], ib = 1f / std[2];
            bool log1p = meta.Preprocess.Log1p;
            // Any other scale string leaves pixels in raw 0..255 units before log1p and
            // normalisation.
            float scaleK = string.Equals(meta.Preprocess.Scale, "uint8_to_unit", StringComparison.OrdinalIgnoreCase)
                ? (1.0f / 255.0f)
                : 1.0f;

            var r = new float[256];
            var g = new float[256];
            var b = new float[256];
            // One entry per byte value, so preprocessing is a table lookup instead of per-pixel
            // math. For example, with uint8_to_unit, log1p on, mean 0 and std 1, v=255 gives x=1,
            // then ln(2) ≈ 0.693.
            for (int v = 0; v < 256; v++)
            {
                float x = v * scaleK;
                if (log1p) x = MathF.Log(1.0f + x);
                r[v] = (x - mr) * ir;
                g[v] = (x - mg) * ig;
                b[v] = (x - mb) * ib;
            }
            // Publish only after all 256 entries are written. The fast-path check needs all three
            // tables to be non-null.
            meta.RLut = r;
            meta.GLut = g;
            meta.BLut = b;
        }
    }

    // ========================================================
    // 2) Bound-IO pool: 1-thread ORT sessions, fixed batch=1
    // ========================================================
    //
    // Each BoundSession owns a dedicated fixed-batch ORT session plus preallocated float[]
    // buffers wrapped in OrtValues and bound through an IoBinding.
    // Multiple BoundSessions run concurrently (one per worker task), with each ORT session
    // pinned to 1 intra-op thread; cross-task parallelism comes from running many sessions.

    private static ConcurrentBag<BoundSession>? _boundPool;
    private static string? _boundPoolModelPath;
    private static int _boundPoolSize;
    private static readonly object _boundPoolLock = new();
    private const int ClassifierIntraOpThreads = 1;

    /// <summary>
    /// Recommended worker count for the classifier pool.
    /// </summary>
    public static int RecommendedClassifierWorkerCount => CoreImageLoader.CpuBudget.RecommendedOnnxSessionWorkers;

    private static InferenceSession CreateFixedBatchSession(string modelPath)
    {
        var opts = BuildSessionOptions(intraOpThreads: ClassifierIntraOpThreads, fixedBatch: true);
        return new InferenceSession(modelPath, opts);
    }

    private static SessionOptions BuildSessionOptions(int intraOpThreads, bool fixedBatch)
    {
        var opts = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = intraOpThreads,
            InterOpNumThreads = 1
        };
        // Disable intra-op spinning so worker threads park after each Run instead of busy-waiting;
        // many spinning sessions in a pool would compete for the same cores.
        opts.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        if (fixedBatch)
            opts.AddFreeDimensionOverrideByName("batch", 1);
        return opts;
    }

    /// <summary>
    /// Warm the bound-session pool for this model. Each BoundSession uses 1 intra-op thread
    /// and cross-worker parallelism provides the throughput.
    /// </summary>
    public static void WarmupBound(string modelPath, string metaPath, int workerCount)
    {
        if (workerCount <= 0) throw new ArgumentOutOfRangeException(nameof(workerCount), "workerCount must be > 0.");
        var meta = GetMeta(metaPath);
        EnsureLuts(meta);
        // Empty class_names still yields one output slot. ClassifyBoundFromMat then names the
        // class by its index number.
        int numClasses = Math.Max(1, meta.Output.ClassNames.Length);

        lock (_boundPoolLock)
        {
            // Same model and same size reuse the existing pool. Any other combination disposes
            // every session in the bag and rebuilds. Sessions out on rent are not in the bag, so
            // they are not disposed here; when returned, they join the new bag only if it is for
            // the same model.
            if (_boundPool != null && _boundPoolModelPath == modelPath && _boundPoolSize == workerCount) return;
            DisposeBoundPoolLocked();
            _boundPool = new ConcurrentBag<BoundSession>();
            _boundPoolModelPath = modelPath;
            _boundPoolSize = workerCount;
            for (int i = 0; i < workerCount; i++)
            {
                var s = CreateFixedBatchSession(modelPath);
                _boundPool.Add(new BoundSession(s, meta, numClasses) { PoolModelPath = modelPath });
            }
        }
    }

    /// <summary>Rents a BoundSession from the pool (must be returned via <see cref="ReturnBoundSession"/>).</summary>
    public static BoundSession RentBoundSession(string modelPath, string metaPath)
    {
        // This check reads the pool fields without the lock, and it compares only the model path.
        if (_boundPool == null || _boundPoolModelPath != modelPath)
            throw new InvalidOperationException("Bound session pool not warmed for this model. Call WarmupBound(...) first.");
        // When the bag is empty, a new session is built on demand. Returning it later adds it to
        // the bag, so the pool can grow beyond workerCount.
        if (_boundPool.TryTake(out var bs)) return bs;

        // Bag drained — should not normally happen since Warmup seeded workerCount sessions.
        var meta = GetMeta(metaPath);
        int numClasses = Math.Max(1, meta.Output.ClassNames.Length);
        var s = CreateFixedBatchSession(modelPath);
        return new BoundSession(s, meta, numClasses) { PoolModelPath = modelPath };
    }

    /// <summary>Puts a BoundSession back into the pool. Safe to call from any worker.</summary>
    public static void ReturnBoundSession(BoundSession? bs)
    {
        if (bs is null) return;
        lock (_boundPoolLock)
        {
            var bag = _boundPool;
            // If the pool has been disposed or rewarmed for another model, the session cannot go
            // anywhere, so it is disposed instead.
            if (bag != null && bs.PoolModelPath == _boundPoolModelPath) { bag.Add(bs); return; }
        }
        bs.Dispose();
    }

    /// <summary>Disposes all pooled BoundSessions. Outstanding rentals must be returned first.</summary>
    public static void DisposeBoundPool()
    {
        lock (_boundPoolLock)
        {
            DisposeBoundPoolLocked();
        }
    }

    private static void DisposeBoundPoolLocked()
    {
        var bag = _boundPool;
        if (bag == null) return;
        // Only sessions currently in the bag are disposed. Callers must return their rentals
        // before this runs.
        foreach (var bs in bag) bs.Dispose();
        _boundPool = null;
        _boundPoolModelPath = null;
        _boundPoolSize = 0;
    }

    /// <summary>
    /// Inference using a BoundSession. Writes input into the pinned buffer, runs the session
    /// with its binding (which writes straight into the bound output buffer), and reads back.
    /// </summary>
    public static Prediction ClassifyBoundFromMat(Mat crop, BoundSession bound, ClsMeta meta)
    {
        int H = bound.H, W = bound.W;
        // The crop is not resized here. The caller must supply exactly the meta height and width,
        // in 8-bit three-channel form.
        if (crop.Rows != H || crop.Cols != W)
            throw new ArgumentException($"Crop is {crop.Cols}x{crop.Rows}; classifier expects {W}x{H}.");
        if (crop.Type() != MatType.CV_8UC3)
            throw new ArgumentException($"Crop must be CV_8UC3 (got {crop.Type()}).");

        // The input buffer is uninitialised memory, so preprocessing must overwrite every one of
        // its 3*H*W elements on each call.
        PreprocessFromMat(crop, bound.InputBuffer, meta);
        using (var ro = new RunOptions())
        {
            // The binding writes output straight into OutputBuffer, so no output tensor is
            // allocated per run.
            bound.Session.RunWithBinding(ro, bound.Binding);
        }

        // Only the first NumClasses scores are read, matching the {1,numClasses} output shape.
        var probs = ToProbabilities(bound.OutputBuffer.AsSpan(0, bound.NumClasses), meta.Output.Activation);
        int best = 0; float bestVal = probs[0];
        for (int i = 1; i < probs.Length; i++)
        {
            // A strict greater-than keeps the lowest index when two probabilities tie.
            if (probs[i] > bestVal) { bestVal = probs[i]; best = i; }
        }
        string? name = best < meta.Output.ClassNames.Length ? meta.Output.ClassNames[best] : best.ToString();
        return new Prediction(ClassIndex: best, Confidence: bestVal, Probabilities: probs, ClassName: name);
    }

    /// <summary>
    /// Writes a BGR 8-bit crop into dst as planar R, G, B (NCHW, batch 1) through the meta's
    /// per-channel tables, so every one of the 3*H*W values is set.
    /// </summary>
    private static unsafe void PreprocessFromMat(Mat crop, float[] dst, ClsMeta meta)
    {
        EnsureLuts(meta);
        float[] r = meta.RLut!, g = meta.GLut!, b = meta.BLut!;
        int h = crop.Rows, w = crop.Cols, plane = h * w;
        for (int y = 0; y < h; y++)
        {
            byte* row = (byte*)crop.Ptr(y);
            int o = y * w;
            for (int x = 0; x < w; x++, row += 3)
            {
                dst[o + x] = r[row[2]];
                dst[plane + o + x] = g[row[1]];
                dst[2 * plane + o + x] = b[row[0]];
            }
        }
    }

    /// <summary>
    /// Converts raw scores to probabilities according to the activation type
    /// (softmax, sigmoid, or a plain copy).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float[] ToProbabilities(ReadOnlySpan<float> scores, string? activation)
    {
        if (scores.Length == 0) return Array.Empty<float>();
        // A null activation counts as softmax, and so does any unrecognised name.
        string act = (activation ?? "softmax").Trim().ToLowerInvariant();
        return act switch
        {
            "softmax" or "logits" => Softmax(scores),
            "sigmoid" => Sigmoid(scores),
            "linear" or "identity" or "none" or "probability" or "probabilities" => CopyScores(scores),
            _ => Softmax(scores)
        };
    }

    private static float[] CopyScores(ReadOnlySpan<float> scores)
    {
        var arr = new float[scores.Length];
        scores.CopyTo(arr);
        return arr;
    }

    /// <summary>
    /// Numerically-stable sigmoid: handle negatives via the symmetric form
    /// 1/(1+e^-x) = e^x/(1+e^x) so exp never overflows for large magnitudes.
    /// </summary>
    private static float[] Sigmoid(ReadOnlySpan<float> logits)
    {
        var output = new float[logits.Length];
        for (int i = 0; i < logits.Length; i++)
        {
            float v = logits[i];
            // A non-negative v uses exp(-v), and a negative v uses exp(v). The exponent is
            // therefore never positive, and exp stays at or below 1.
            output[i] = v >= 0f
                ? 1f / (1f + MathF.Exp(-v))
                : MathF.Exp(v) / (1f + MathF.Exp(v));
        }
        return output;
    }

    /// <summary>
    /// Numerically-stable softmax. Single max-scan, single fused exp+sum pass, then a
    /// reciprocal multiply instead of N divides.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float[] Softmax(ReadOnlySpan<float> logits)
    {
        // Subtracting the maximum keeps every exponent at or below 0, so exp cannot overflow. For
        // example, logits [2,1,0] become [0,-1,-2], giving exps [1, 0.368, 0.135] with a sum of
        // 1.503 and probabilities [0.665, 0.245, 0.090].
        float maxVal = float.NegativeInfinity;
        for (int i = 0; i < logits.Length; i++)
            if (logits[i] > maxVal) maxVal = logits[i];
        var exps = new float[logits.Length];
        float sum = 0f;
        for (int i = 0; i < logits.Length; i++)
        {
            float e = MathF.Exp(logits[i] - maxVal);
            exps[i] = e;
            sum += e;
        }
        // The sum is at least 1, because the maximum element contributes exp(0).
        float invSum = 1f / sum;
        for (int i = 0; i < exps.Length; i++) exps[i] *= invSum;
        return exps;
    }

    public readonly record struct Prediction(int ClassIndex, float Confidence, float[] Probabilities, string? ClassName);

    /// <summary>
    /// Per-worker pinned-IO classifier session. Owns a fixed-batch ORT InferenceSession,
    /// preallocated float[] input/output buffers wrapped as OrtValues, and an IoBinding
    /// that wires them together. Run writes logits directly into <see cref="OutputBuffer"/>.
    /// Not thread-safe — keep one per worker
    /// (rent from the pool with WarmupBound + RentBoundSession).
    /// </summary>
    public sealed class BoundSession : IDisposable
    {
        public InferenceSession Session { get; }
        public OrtIoBinding Binding { get; }
        public int H { get; }
        public int W { get; }
        public int NumClasses { get; }
        internal string? PoolModelPath { get; set; }

        private readonly float[] _inputBuffer;
        private readonly float[] _outputBuffer;
        private readonly OrtValue _inputOrtValue;
        private readonly OrtValue _outputOrtValue;

        public float[] InputBuffer => _inputBuffer;
        public float[] OutputBuffer => _outputBuffer;

        internal BoundSession(InferenceSession sess, ClsMeta meta, int numClasses)
        {
            Session = sess;
            H = meta.Input.Height;
            W = meta.Input.Width;
            NumClasses = numClasses;
            // With the default 320x320 input this is 3*320*320 = 307200 floats, allocated once per
            // session.
            int inputElements = 3 * H * W;
            // The arrays are pinned because the OrtValues wrap this memory directly rather than
            // copying it. It must not move while the session uses it.
            _inputBuffer = GC.AllocateUninitializedArray<float>(inputElements, pinned: true);
            _outputBuffer = GC.AllocateUninitializedArray<float>(numClasses, pinned: true);
            _inputOrtValue = OrtValue.CreateTensorValueFromMemory(_inputBuffer, new long[] { 1, 3, H, W });
            _outputOrtValue = OrtValue.CreateTensorValueFromMemory(_outputBuffer, new long[] { 1, numClasses });
            Binding = sess.CreateIoBinding();
            // The tensor names must match meta input.name and output.name, or binding fails.
            Binding.BindInput(meta.Input.Name, _inputOrtValue);
            Binding.BindOutput(meta.Output.Name, _outputOrtValue);
        }

        public void Dispose()
        {
            // The binding and the tensor values go before the session that uses them.
            Binding?.Dispose();
            _inputOrtValue?.Dispose();
            _outputOrtValue?.Dispose();
            Session?.Dispose();
        }
    }

    /// <summary>Releases the meta cache and the bound session pool. Call from a single shutdown point when classification is complete.</summary>
    public static void DisposeAll()
    {
        DisposeBoundPool();
        // After clearing, the next GetMeta call re-reads and re-validates the file and builds new
        // tables.
        _metaCache.Clear();
    }

}
