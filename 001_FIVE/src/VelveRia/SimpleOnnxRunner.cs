using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CoreImageLoader;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace VelveRia;

/// <summary>
/// Runs a single-channel segmentation ONNX model over images.
/// It takes a meta json file and uses it to determine how an image should be scaled and which output to read.
/// The outputs are returned as 8 bpp mask arrays.
/// </summary>
public static class SimpleOnnxRunner
{
    // The ONNX sigmoid is discretized once over [-12, 12]. Convert a segmentation threshold
    // with the same discretization, then compare exact logits. This avoids calling e^x for
    // every pixel while preserving byte-for-byte threshold behavior.
    private const float SigmoidMin = -12f;
    private const float SigmoidMax = 12f;
    private const int SigmoidLutSize = 16384;
    private static readonly byte[] SigmoidByteLut = BuildSigmoidByteLut();
    private static readonly float[] ByteToFloat01 = BuildByteToFloat01();
    /// <summary>
    /// Can live after the code runs. 
    /// </summary>
    public static InferenceSession ONNXSession = null;
    /// <summary>
    /// Can live after the code runs so we don't have to reinitialzie the model if we want to keep in session
    /// </summary>
    public static string ONNXMeta = null;
    /// <summary>
    /// Can live after the code runs so we don't have to reinitialzie the model if we want to keep in session
    /// </summary>
    public static string ONNXModelPath = null;
    /// <summary>
    /// Tells us if ONNX is loaded
    /// </summary>
    private static bool Loaded = false;
    private static readonly object OnnxLoadLock = new();

    private static readonly object MaskPoolLock = new();
    private static readonly ConcurrentDictionary<string, Meta> MaskMetaCache = new();
    private static ConcurrentBag<InferenceSession> MaskSessionPool = null;
    private static string MaskPoolModelPath = null;
    private static string MaskPoolMetaPath = null;
    private static int MaskPoolSize = 0;
    private static int MaskPoolIntraOpThreads = 0;
    private static readonly ConcurrentDictionary<InferenceSession, ConcurrentBag<InferenceSession>> MaskSessionOwners = new();

    private static readonly object MaskPreviewSessionLock = new();
    private static InferenceSession MaskPreviewSession = null;
    private static string MaskPreviewModelPath = null;
    private static long MaskPreviewModelWriteTicks = 0;
    private static int MaskPreviewIntraOpThreads = 0;
    private static int MaskPreviewInterOpThreads = 0;
    private static readonly Dictionary<InferenceSession, int> MaskPreviewSessionUsers = new();

    // Meta holds the model description read from meta.json
    private sealed class Meta
    {
        public InputMeta input { get; set; }
        public OutputMeta output { get; set; }
        public int[] dummy_hw { get; set; }
        public JsonElement preprocess { get; set; }
    }
    // InputMeta holds layout, dtype and channels from the JSON
    private sealed class InputMeta
    {
        public string layout { get; set; }     // NCHW
        public string dtype { get; set; }      // float32

        public int channels { get; set; }      // 1 or 3
    }
    // OutputMeta holds name and activation from the JSON
    private sealed class OutputMeta
    {
        public string name { get; set; }
        public string activation { get; set; } // "sigmoid"
    }
    // PreprocessMeta holds note from the JSON
    private sealed class PreprocessMeta
    {
        public string note { get; set; }
    }

    // =========================================================
    // Compatibility
    // =========================================================

    /// <summary>
    /// One shot. Run a Mat through the model. Return a result Mat (BGR)
    /// </summary>
    /// <param name="input">MAT of a projection or channel</param>
    /// <param name="session">Onnx session</param>
    /// <param name="metaJsonPath">Meta.json for our model</param>
    /// <returns>BGR Mat of the output</returns>
    /// <exception cref="ArgumentNullException">If input is null</exception>
    /// <exception cref="FileNotFoundException">If the meta json file is not found</exception>
    /// <exception cref="InvalidOperationException">If we can't parse the json file or can't find the named output</exception>
    /// <exception cref="NotSupportedException">If the meta layout, dtype or channel count is not supported</exception>
    public static Mat Run(Mat input, InferenceSession session, string metaJsonPath)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (!File.Exists(metaJsonPath)) throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

        // Load + validate meta
        var meta = GetMaskMeta(metaJsonPath);

        // Run without a threshold to get the soft probability mask.
        byte[] dummyGray;
        // With a null threshold the returned array is the same one as dummyGray, so the return
        // value is dropped.
        _ = RunMaskModel(input, session, meta, out dummyGray, null, 0, 0);

        // The soft mask stays at model resolution, dummy_hw [H, W], whatever the input size.
        return GrayBytesToBgrMat(dummyGray, meta.dummy_hw[1], meta.dummy_hw[0]);
    }

    // =========================================================
    // Batch masks
    // =========================================================
    /// <summary>
    /// Takes an array of Mats and runs them through the model 
    /// </summary>
    /// <param name="inputs">Mat[] an array of images</param>
    /// <param name="metaJsonPath">Meta.json for your model</param>
    /// <param name="modelPath">Path to the ONNX file</param>
    /// <param name="threshold">Cutoff value</param>
    /// <param name="targetW">Width to return the image</param>
    /// <param name="targetH">Height to return the image</param>
    /// <returns>Array of 8 BPP arrays that have binary values in them (true/false masks)</returns>
    /// <exception cref="FileNotFoundException">If the meta json file is not found</exception>
    public static byte[][] RunBatchToMasks(
        Mat[] inputs,
        string metaJsonPath,
        string modelPath,
        byte threshold = 128,
        int targetW = 0,
        int targetH = 0)
    {

        if (inputs is null || inputs.Length == 0)
            return Array.Empty<byte[]>();
        if (!File.Exists(metaJsonPath)) throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

        if (LinuxCudaMaskRunner.Enabled)
        {
            var cudaResults = new byte[inputs.Length][];
            for (int i = 0; i < inputs.Length; i++)
            {
                // Images are run one at a time through RunToMask. Null or empty entries get an
                // empty array so results stay aligned with inputs.
                cudaResults[i] = inputs[i] is null || inputs[i].Empty()
                    ? Array.Empty<byte>()
                    : RunToMask(inputs[i], metaJsonPath, modelPath, threshold, targetW, targetH);
            }
            return cudaResults;
        }

        // Ensure ORT + session exist once
        EnsureOnnxRuntimeLoaded();
        InferenceSession session;
        lock (OnnxLoadLock)
        {
            if (ONNXSession == null || ONNXModelPath != modelPath)
            {
                ONNXSession = new InferenceSession(modelPath);
                ONNXModelPath = modelPath;
            }
            session = ONNXSession;
        }

        // Meta once
        var meta = GetMaskMeta(metaJsonPath);

        var masks = new byte[inputs.Length][];
        // One session is shared across threads, which ONNX Runtime permits for Run. Each index
        // writes only its own slot.
        System.Threading.Tasks.Parallel.For(0, inputs.Length, i =>
        {
            var input = inputs[i];
            // An empty array keeps the result at the same index as its input.
            if (input is null || input.Empty())
            {
                masks[i] = Array.Empty<byte>();
                return;
            }

            masks[i] = RunMaskModel(
                input, session, meta,
                out _, threshold, targetW, targetH);
        });

        return masks;
    }
    // =========================================================
    // Internals
    // =========================================================

    /// <summary>
    /// Wrap a single connection to the ONNX model
    /// </summary>
    /// <param name="input">Mat our image</param>
    /// <param name="session">ONNX Session</param>
    /// <param name="meta">our meta.json for setting sizes, thresholds, etc </param>
    /// <param name="probabilities">probabilities if we want it </param>
    /// <param name="threshold">cutoff </param>
    /// <param name="targetW">width to return</param>
    /// <param name="targetH">height to return</param>
    /// <returns>byte[] array of the mask</returns>
    /// <exception cref="ArgumentNullException">If input or session is null</exception>
    /// <exception cref="InvalidOperationException">If the named output is missing</exception>
    private static byte[] RunMaskModel(
        Mat input,
        InferenceSession session,
        Meta meta,
        out byte[] probabilities,
        byte? threshold,
        int targetW,
        int targetH)
    {
        EnsureOnnxRuntimeLoaded();

        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(session);

        ValidateMaskMeta(meta);

        int outH = meta.dummy_hw[0];
        int outW = meta.dummy_hw[1];
        int expected = outW * outH;

        // Rent once and bulk-convert.
        float[] input1 = ArrayPool<float>.Shared.Rent(expected);
        try
        {
            using Mat bgr8 = ResizeToBgr8(input, outW, outH);
            MatBlueChannelToFloat01(bgr8, input1);

            // The rented array can be longer than expected because ArrayPool rounds up. The tensor
            // is limited to the first outH * outW floats and shaped [1, 1, H, W].
            var inputTensor = new DenseTensor<float>(
                input1.AsMemory(0, expected),
                new[] { 1, 1, outH, outW });

            // The first declared input is used, so the model is expected to have one image input.
            string inputName = session.InputMetadata.Keys.First();
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
            };

            // Run and read logits directly from the output tensor when it is dense.
            using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = session.Run(inputs);
            Tensor<float> outT =
                (results.FirstOrDefault(r => r.Name == meta.output.name)
                 ?? throw new InvalidOperationException(
                     $"Could not find output '{meta.output.name}' in model outputs."))
                .AsTensor<float>();

            // A dense output is read in place with no copy. The span points into the results
            // memory, so it must be consumed before the using scope disposes results.
            ReadOnlySpan<float> logits = outT is DenseTensor<float> denseOut
                ? denseOut.Buffer.Span
                : outT.ToArray();
            return MaskFromLogits(
                logits,
                outW,
                outH,
                out probabilities,
                threshold,
                targetW,
                targetH);
        }
        finally
        {
            // The tensor borrows this array, so it is returned only after Run and mask building
            // have finished.
            ArrayPool<float>.Shared.Return(input1);
        }
    }

    /// <summary>
    /// Run a mask through the GPU via CUDA
    /// </summary>
    /// <param name="input">our image</param>
    /// <param name="modelPath">Path to our model</param>
    /// <param name="meta">meta.json object</param>
    /// <param name="threshold">Threshold cutoff</param>
    /// <param name="targetW">Resize width</param>
    /// <param name="targetH">Resize height</param>
    /// <returns>BPP byte array</returns>
    /// <exception cref="ArgumentNullException">input is null</exception>
    private static byte[] RunCudaMaskModel(
        Mat input,
        string modelPath,
        Meta meta,
        byte threshold,
        int targetW,
        int targetH)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateMaskMeta(meta);

        int outH = meta.dummy_hw[0];
        int outW = meta.dummy_hw[1];
        // Only the first outH * outW floats are filled, although the rented array can be longer.
        float[] input1 = ArrayPool<float>.Shared.Rent(checked(outH * outW));
        try
        {
            using Mat bgr8 = ResizeToBgr8(input, outW, outH);
            MatBlueChannelToFloat01(bgr8, input1);
            float[] logits = LinuxCudaMaskRunner.Run(modelPath, meta.output.name, outH, outW, input1);
            return MaskFromLogits(
                logits,
                outW,
                outH,
                out _,
                threshold,
                targetW,
                targetH);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(input1);
        }
    }

    /// <summary>
    /// Convert logits into a mask
    /// </summary>
    /// <param name="logits">logits (from ORT or CUDA)</param>
    /// <param name="outW">output width</param>
    /// <param name="outH">output height</param>
    /// <param name="probabilities">probabilities if we want them</param>
    /// <param name="threshold">cutoff; null returns the probabilities</param>
    /// <param name="targetW">resize width</param>
    /// <param name="targetH">resize height</param>
    /// <returns>bytes</returns>
    /// <exception cref="InvalidOperationException">Model output has fewer values than expected</exception>
    private static byte[] MaskFromLogits(
        ReadOnlySpan<float> logits,
        int outW,
        int outH,
        out byte[] probabilities,
        byte? threshold,
        int targetW,
        int targetH)
    {
        // This throws OverflowException instead of wrapping for very large dummy_hw values.
        int expected = checked(outW * outH);
        if (logits.Length < expected)
        {
            throw new InvalidOperationException(
                $"Model output has {logits.Length} values, expected {expected}.");
        }

        // With no threshold the soft mask is returned at model size, ignoring targetW and targetH.
        // It is also handed out as probabilities.
        if (threshold is null)
        {
            byte[] softMask = new byte[expected];
            for (int i = 0; i < expected; i++) softMask[i] = SigmoidToByte(logits[i]);
            probabilities = softMask;
            return softMask;
        }

        // Probabilities are only filled on the soft path.
        probabilities = null;

        byte[] cpuMask = new byte[expected];
        // Only the first outW * outH logits are used, even when the output is longer.
        ThresholdLogitsToMask(logits[..expected], cpuMask, threshold.Value);

        // A non-positive target dimension means the model's own size.
        if (targetW <= 0) targetW = outW;
        if (targetH <= 0) targetH = outH;

        return (targetW != outW || targetH != outH)
            ? ScaleNearestNeighbor(cpuMask, outW, outH, targetW, targetH)
            : cpuMask;
    }

    /// <summary>
    /// Resize our Mat and convert it to 8 bit BGR
    /// </summary>
    /// <param name="input">our Mat</param>
    /// <param name="width">Width to scale to</param>
    /// <param name="height">Height to scale to</param>
    /// <returns>8 bit BGR Mat</returns>
    private static Mat ResizeToBgr8(Mat input, int width, int height)
    {
        Mat bgr8 = EnsureBgr8(input, out bool ownsBgr8);
        try
        {
            // This clones even when no resize is needed, so the result is always a new Mat.
            // Callers can dispose it without touching their input.
            if (bgr8.Cols == width && bgr8.Rows == height)
            {
                return bgr8.Clone();
            }

            var resized = new Mat();
            Cv2.Resize(bgr8, resized,
                new OpenCvSharp.Size(width, height),
                0, 0, InterpolationFlags.Linear);
            return resized;
        }
        finally
        {
            if (ownsBgr8) bgr8.Dispose();
        }
    }

    /// <summary>
    /// Takes our input image and converts it to 8 bit, 3 channel BGR
    /// </summary>
    /// <param name="input">our Mat</param>
    /// <param name="ownsResult">determines if we dispose the Mat memory when complete</param>
    /// <returns>8 bit BGR Mat</returns>
    /// <exception cref="NotSupportedException">if the channel count is not 1, 3 or 4</exception>
    private static Mat EnsureBgr8(Mat input, out bool ownsResult)
    {
        // The caller's own Mat is returned here and must not be disposed by the caller, which is
        // why ownsResult is false.
        if (input.Type() == MatType.CV_8UC3)
        {
            ownsResult = false;
            return input;
        }

        Mat converted = input;
        bool ownsConverted = false;
        if (input.Depth() != MatType.CV_8U)
        {
            converted = new Mat();
            // 16-bit data is scaled so 65535 maps to 255 and 32768 to about 128. Other non-8-bit
            // depths are converted with no scaling.
            double alpha = input.Depth() == MatType.CV_16U ? 255.0 / 65535.0 : 1.0;
            input.ConvertTo(converted, MatType.CV_8U, alpha);
            ownsConverted = true;
        }

        var bgr = new Mat();
        try
        {
            int channels = converted.Channels();
            // GRAY2BGR copies the gray value into all three channels.
            if (channels == 1)
                Cv2.CvtColor(converted, bgr, ColorConversionCodes.GRAY2BGR);
            else if (channels == 4)
                Cv2.CvtColor(converted, bgr, ColorConversionCodes.BGRA2BGR);
            else if (channels == 3)
                bgr = converted.Clone();
            else
                throw new NotSupportedException($"Unsupported Mat channel count: {channels}.");
        }
        finally
        {
            if (ownsConverted) converted.Dispose();
        }

        ownsResult = true;
        return bgr;
    }

    /// <summary>
    /// Fill a float array with the blue channel of BGR 0-1
    /// </summary>
    /// <param name="bgr8">BGR mat</param>
    /// <param name="dst">Float array destintation</param>
    /// <param name="dstOffset">How much to offset the target</param>
    /// <exception cref="ArgumentException">Input not CV_8UC3</exception>
    private static unsafe void MatBlueChannelToFloat01(
        Mat bgr8,
        float[] dst,
        int dstOffset = 0)
    {
        if (bgr8.Type() != MatType.CV_8UC3)
            throw new ArgumentException($"Mat must be CV_8UC3 (got {bgr8.Type()}).", nameof(bgr8));

        int width = bgr8.Cols;
        int height = bgr8.Rows;
        // Step is in bytes and can exceed width * 3 for padded or sub-region Mats, so rows are
        // addressed by step.
        int step = checked((int)bgr8.Step());
        byte* src = bgr8.DataPointer;

        for (int y = 0; y < height; ++y)
        {
            byte* row = src + y * step;
            // Dst is packed row-major with width as stride. It needs dstOffset + width * height
            // floats.
            int dstRow = dstOffset + y * width;

            for (int x = 0; x < width; ++x)
                dst[dstRow + x] = ByteToFloat01[row[x * 3]]; // just blue channel
        }
    }

    /// <summary>
    /// Convert our gray array to gray scaled BGR mat
    /// </summary>
    /// <param name="gray">Gray array</param>
    /// <param name="width">width</param>
    /// <param name="height">height</param>
    /// <returns>BGR Mat</returns>
    private static Mat GrayBytesToBgrMat(byte[] gray, int width, int height)
    {
        // Fast grayscale byte[] -> BGR Mat
        using var gray1 = new Mat(height, width, MatType.CV_8UC1);
        // Gray must hold at least width * height bytes. A freshly allocated 8UC1 Mat is
        // continuous, so one copy fills it.
        Marshal.Copy(gray, 0, gray1.Data, checked(width * height));

        var bgr = new Mat();
        Cv2.CvtColor(gray1, bgr, ColorConversionCodes.GRAY2BGR);
        return bgr;
    }

    /// <summary>
    /// Create a mapping table to convert sigmoid offset to byte value
    /// </summary>
    /// <returns>bytes</returns>
    private static byte[] BuildSigmoidByteLut()
    {
        var lut = new byte[SigmoidLutSize];
        // 24 / 16383 is about 0.0014649 per entry.
        float step = (SigmoidMax - SigmoidMin) / (SigmoidLutSize - 1);
        for (int i = 0; i < lut.Length; i++)
        {
            float x = SigmoidMin + i * step;
            // Both branches are the same sigmoid. The branch keeps the exponent argument
            // non-positive.
            float probability = x >= 0f
                ? 1f / (1f + MathF.Exp(-x))
                : MathF.Exp(x) / (1f + MathF.Exp(x));
            // With MathF.Round's default mode, 0.5 * 255 = 127.5 becomes 128.
            lut[i] = (byte)Math.Clamp(
                (int)MathF.Round(probability * 255f),
                0,
                255);
        }
        return lut;
    }

    /// <summary>
    /// Maps a logit to its sigmoid as a byte 0-255 through the lookup table, clamping the floor and ceiling
    /// </summary>
    /// <param name="x">x</param>
    /// <returns>byte</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte SigmoidToByte(float x)
    {
        // Logits outside [-12, 12] saturate to the end values instead of indexing past the table.
        if (x <= SigmoidMin) return 0;
        if (x >= SigmoidMax) return 255;

        // 16383 / 24 = 682.625, which is exact in float.
        const float scale = (SigmoidLutSize - 1) / (SigmoidMax - SigmoidMin);
        float tablePosition = (x - SigmoidMin) * scale;
        // Rounding table position is enough precision here and avoids a second
        // interpolation/sigmoid calculation in the displayed input/mask path.
        // Model tensors still use their native float32 logits unchanged.
        return SigmoidByteLut[(int)(tablePosition + 0.5f)];
    }

    /// <summary>
    /// Find the first lookup table index whose byte value reaches the cutoff
    /// </summary>
    /// <param name="cutoff">"threshold cutoff" for our mask</param>
    /// <returns>index, or -1 if none reaches it</returns>
    private static int FirstSigmoidLutIndexAtLeast(byte cutoff)
    {
        var lut = SigmoidByteLut;
        // A linear scan is enough because the table never decreases. The first hit is therefore
        // the lowest logit that displays as the cutoff or more.
        for (int i = 0; i < lut.Length; i++)
        {
            if (lut[i] >= cutoff) return i;
        }
        return -1;
    }

    /// <summary>
    /// Build a smallest float logit that will display as <paramref name="cutoff"/> or higher. With
    /// threshold 0 every value is displayed, so -infinity preserves even saturated logits.
    /// </summary>
    internal static float SigmoidByteCutoffToLogit(byte cutoff)
    {
        if (cutoff == 0) return float.NegativeInfinity;
        int index = FirstSigmoidLutIndexAtLeast(cutoff);
        if (index < 0) return float.PositiveInfinity;

        const float scale = (SigmoidLutSize - 1) / (SigmoidMax - SigmoidMin);
        // This returns the logit at the rounding boundary of the first table entry that reaches
        // the cutoff. For cutoff 128 that entry is index 8192, since index 8191 rounds to 127 and
        // 8192 rounds to 128. The result is -12 + 8191.5 / 682.625, which is exactly 0.
        return SigmoidMin + (index - 0.5f) / scale;
    }

    /// <summary>
    /// Quantizes a batch of logits to 0/255 to be binary
    /// </summary>
    /// <param name="logits">logits</param>
    /// <param name="mask">output array</param>
    /// <param name="cutoff">user input value</param>
    internal static void ThresholdLogitsToMask(ReadOnlySpan<float> logits, Span<byte> mask, byte cutoff)
    {
        int length = mask.Length;
        // Every byte is >= 0, so every pixel passes. This includes logits at or beyond the table
        // ends.
        if (cutoff == 0)
        {
            mask[..length].Fill(byte.MaxValue);
            return;
        }

        int logitCutoffIndex = FirstSigmoidLutIndexAtLeast(cutoff);
        if (logitCutoffIndex < 0)
        {
            mask[..length].Clear();
            return;
        }

        const float scale = (SigmoidLutSize - 1) / (SigmoidMax - SigmoidMin);
        // A pixel passes when its rounded table position would be at least this index. That is the
        // same test SigmoidToByte(x) >= cutoff, because the table never decreases. For cutoff 128
        // the test becomes (x + 12) * 682.625 + 0.5 >= 8192, which means x >= 0.
        float tableCutoff = logitCutoffIndex;
        int i = 0;
        // SIMD path: compare Vector<float>.Count floats at a time, four vectors per byte vector.
        // Matches the scalar path exactly:
        //   tablePosition = (x - SigmoidMin) * scale + 0.5f
        //   mask          = tablePosition >= tableCutoff ? 255 : 0
        if (Vector.IsHardwareAccelerated && length >= Vector<byte>.Count)
        {
            int vecF = Vector<float>.Count;
            int vecB = Vector<byte>.Count;
            var vMin = new Vector<float>(SigmoidMin);
            var vScale = new Vector<float>(scale);
            var vHalf = new Vector<float>(0.5f);
            var vIdx = new Vector<float>(tableCutoff);

            // Each pass consumes four float vectors, which is exactly one byte vector. With
            // 256-bit vectors that is 8 floats per vector and 32 per block.
            for (; i <= length - vecB; i += vecB)
            {
                Vector<uint> m0 = PassMask(logits, i, vMin, vScale, vHalf, vIdx);
                Vector<uint> m1 = PassMask(logits, i + vecF, vMin, vScale, vHalf, vIdx);
                Vector<uint> m2 = PassMask(logits, i + 2 * vecF, vMin, vScale, vHalf, vIdx);
                Vector<uint> m3 = PassMask(logits, i + 3 * vecF, vMin, vScale, vHalf, vIdx);
                // Narrowing m0 with m1 and m2 with m3, in that order, keeps the lanes in pixel
                // order. Narrowing drops the high half of each lane, so an all-ones lane becomes
                // 0xFF and a zero lane becomes 0.
                Vector.Narrow(Vector.Narrow(m0, m1), Vector.Narrow(m2, m3)).CopyTo(mask.Slice(i, vecB));
            }
        }

        // Handles the tail, and the whole span when SIMD is off or the span is shorter than one
        // byte vector. It uses the same expression in the same order, so both paths agree pixel
        // for pixel.
        for (; i < length; i++)
        {
            float tablePosition = (logits[i] - SigmoidMin) * scale + 0.5f;
            mask[i] = tablePosition >= tableCutoff ? byte.MaxValue : byte.MinValue;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<uint> PassMask(
        ReadOnlySpan<float> logits, int offset,
        Vector<float> vMin, Vector<float> vScale, Vector<float> vHalf, Vector<float> vIdx)
    {
        // This reads Vector<float>.Count floats starting at offset. Logits must therefore be at
        // least as long as the mask, or Slice throws.
        var v = new Vector<float>(logits.Slice(offset, Vector<float>.Count));
        Vector<float> tablePosition = (v - vMin) * vScale + vHalf;
        // All-ones lane is -1 as int then re-read as uint: the all-ones pattern is the
        // bitwise truth value either way, which is how Narrow turns it into a 0x00/0xFF byte.
        return Vector.AsVectorUInt32(Vector.GreaterThanOrEqual(tablePosition, vIdx));
    }

    /// <summary>
    /// Quantizes logits to 0/255 one at a time through the sigmoid table
    /// </summary>
    /// <param name="logits">logits</param>
    /// <param name="mask">mask</param>
    /// <param name="cutoff">user input value</param>
    internal static void ThresholdLogitsToMaskReference(ReadOnlySpan<float> logits, Span<byte> mask, byte cutoff)
    {
        for (int i = 0; i < mask.Length; i++)
        {
            mask[i] = SigmoidToByte(logits[i]) >= cutoff ? byte.MaxValue : byte.MinValue;
        }
    }

    /// <summary>
    /// Build a lookup table from byte 0-255 to float 0-1
    /// </summary>
    /// <returns>lookup table</returns>
    private static float[] BuildByteToFloat01()
    {
        var lut = new float[256];
        for (int i = 0; i < 256; i++) lut[i] = i / 255f;
        return lut;
    }
    // =========================================================
    // ONNX CALLS
    // =========================================================

    private static void EnsureOnnxRuntimeLoaded()
    {
        // This is a lock-free fast path. The check is repeated under the lock so only one thread
        // tries the load.
        if (Loaded) return;
        lock (OnnxLoadLock)
        {
            if (Loaded) return;

            string runtimeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "onnxruntime.dll"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "libonnxruntime.dylib"
                    : "libonnxruntime.so";
            string runtimePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, runtimeName);
            if (File.Exists(runtimePath))
            {
                // A failed load is ignored, and ONNX Runtime's default library resolution is used
                // instead.
                NativeLibrary.TryLoad(runtimePath, out _);
            }

            // This is set even when no file was found, so the lookup is attempted only once per
            // process.
            Loaded = true;
        }
    }

    private static SessionOptions BuildMaskSessionOptions(
        int intraOpThreads,
        int interOpThreads = 1,
        bool parallelExecution = false)
    {
        var opts = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        opts.ExecutionMode = parallelExecution ? ExecutionMode.ORT_PARALLEL : ExecutionMode.ORT_SEQUENTIAL;
        // Thread counts are clamped to at least 1. Inter-op threads only matter in ORT_PARALLEL
        // mode.
        opts.IntraOpNumThreads = Math.Max(1, intraOpThreads);
        opts.InterOpNumThreads = Math.Max(1, interOpThreads);
        // Workers already exchange work through a queue. Letting idle ORT threads spin
        // before sleeping makes a fully warmed pass consume CPU while waiting for work.
        opts.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        return opts;
    }

    private static InferenceSession CreateMaskSession(string modelPath, int intraOpThreads)
    {
        EnsureOnnxRuntimeLoaded();
        return new InferenceSession(modelPath, BuildMaskSessionOptions(intraOpThreads));
    }

    private static int GetPreviewMaskInterOpThreads()
    {
        return CoreImageLoader.CpuBudget.RecommendedComputeWorkers;
    }

    private static int GetPreviewMaskIntraOpThreads()
    {
        // Half the compute workers, at least 1. For example, 8 workers give 4 intra-op threads
        // here and 8 inter-op threads.
        return Math.Max(1, CoreImageLoader.CpuBudget.RecommendedComputeWorkers / 2);
    }

    private static long GetFileWriteTicks(string path)
    {
        // A missing or unreadable file yields 0.
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0L; }
        catch { return 0L; }
    }

    private static string GetFileCacheKey(string path)
    {
        string fullPath;
        try { fullPath = Path.GetFullPath(path ?? string.Empty); }
        catch { fullPath = path ?? string.Empty; }
        // Adding the write time means an edited meta.json produces a new key and is parsed again.
        // Earlier entries stay in the cache.
        return fullPath + "|" + GetFileWriteTicks(path);
    }

    private static Meta GetMaskMeta(string metaJsonPath)
    {
        string key = GetFileCacheKey(metaJsonPath);
        // The factory can run more than once under contention, which is harmless here. A throwing
        // factory caches nothing, so a bad file is retried on the next call.
        return MaskMetaCache.GetOrAdd(key, _ =>
        {
            if (!File.Exists(metaJsonPath))
                throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

            Meta parsed = JsonSerializer.Deserialize<Meta>(
                File.ReadAllText(metaJsonPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (parsed is null)
                throw new InvalidOperationException("Failed to parse meta JSON.");
            // Only validated metadata enters the cache.
            ValidateMaskMeta(parsed);
            return parsed;
        });
    }

    private static InferenceSession GetMaskPreviewSession(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
            throw new ArgumentException("Model path is required.", nameof(modelPath));
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("ONNX model not found", modelPath);

        EnsureOnnxRuntimeLoaded();
        long modelWriteTicks = GetFileWriteTicks(modelPath);
        int intraOpThreads = GetPreviewMaskIntraOpThreads();
        int interOpThreads = GetPreviewMaskInterOpThreads();
        lock (MaskPreviewSessionLock)
        {
            // The session is reused only when path (case-insensitive), file write time and both
            // thread counts match. A new CPU budget or a rewritten model therefore rebuilds it.
            if (MaskPreviewSession != null
                && string.Equals(MaskPreviewModelPath, modelPath, StringComparison.OrdinalIgnoreCase)
                && MaskPreviewModelWriteTicks == modelWriteTicks
                && MaskPreviewIntraOpThreads == intraOpThreads
                && MaskPreviewInterOpThreads == interOpThreads)
            {
                MaskPreviewSessionUsers[MaskPreviewSession] = MaskPreviewSessionUsers.GetValueOrDefault(MaskPreviewSession) + 1;
                return MaskPreviewSession;
            }

            // The previous session is disposed before it is replaced, or once its last user releases it.
            if (MaskPreviewSession != null && !MaskPreviewSessionUsers.ContainsKey(MaskPreviewSession))
                MaskPreviewSession.Dispose();
            MaskPreviewSession = new InferenceSession(
                modelPath,
                BuildMaskSessionOptions(intraOpThreads, interOpThreads, true));
            MaskPreviewModelPath = modelPath;
            MaskPreviewModelWriteTicks = modelWriteTicks;
            MaskPreviewIntraOpThreads = intraOpThreads;
            MaskPreviewInterOpThreads = interOpThreads;
            MaskPreviewSessionUsers[MaskPreviewSession] = 1;
            return MaskPreviewSession;
        }
    }

    private static void ReleaseMaskPreviewSession(InferenceSession session)
    {
        lock (MaskPreviewSessionLock)
        {
            int users = MaskPreviewSessionUsers[session] - 1;
            if (users > 0)
            {
                MaskPreviewSessionUsers[session] = users;
                return;
            }
            MaskPreviewSessionUsers.Remove(session);
            if (!ReferenceEquals(session, MaskPreviewSession)) session.Dispose();
        }
    }

    /// <summary>
    /// Creates a session that uses ONNX Runtime's native parallel execution mode, with
    /// intra- and inter-op thread counts taken from the CPU budget.
    /// </summary>
    public static InferenceSession CreateMaskPreviewSession(string modelPath)
    {
        // Each call builds a new session that the caller owns and must dispose.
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
                true));
    }

    public static byte[] RunToMaskPreview(
        Mat input,
        string metaJsonPath,
        string modelPath,
        byte threshold = 128,
        int targetW = 0,
        int targetH = 0)
    {
        if (LinuxCudaMaskRunner.Enabled)
        {
            return RunToMask(input, metaJsonPath, modelPath, threshold, targetW, targetH);
        }

        if (input == null) throw new ArgumentNullException(nameof(input));
        // Metadata is loaded and validated before a session is built, so a bad meta.json fails
        // first.
        _ = GetMaskMeta(metaJsonPath);
        InferenceSession session = GetMaskPreviewSession(modelPath);
        try
        {
            return RunToMask(input, session, metaJsonPath, threshold, targetW, targetH);
        }
        finally
        {
            ReleaseMaskPreviewSession(session);
        }
    }

    private static void ValidateMaskMeta(Meta meta)
    {
        // dummy_hw is [H, W]. It sets both the model input size and the output size.
        if (meta.dummy_hw is null || meta.dummy_hw.Length != 2)
            throw new InvalidOperationException("meta.dummy_hw must be [H,W].");
        if (meta.input is null) throw new InvalidOperationException("meta.input missing.");
        if (!string.Equals(meta.input.layout, "NCHW", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only NCHW supported (meta.input.layout={meta.input.layout}).");
        if (!string.Equals(meta.input.dtype, "float32", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only float32 supported (meta.input.dtype={meta.input.dtype}).");
        if (meta.input.channels != 1)
            throw new NotSupportedException($"Only 1-channel supported (meta.input.channels={meta.input.channels}).");
        if (meta.output is null || string.IsNullOrWhiteSpace(meta.output.name))
            throw new InvalidOperationException("meta.output.name missing.");
    }
    /// <summary>
    /// Creates a pool of sessions for the model, or prepares the CUDA runner when it is enabled
    /// </summary>
    /// <param name="modelPath">path to ONNX model</param>
    /// <param name="metaPath">path to meta.json</param>
    /// <param name="workerCount">number of sessions in the pool</param>
    /// <param name="intraOpThreads">intra-op threads per session</param>
    /// <exception cref="ArgumentOutOfRangeException">workerCount is not positive</exception>
    public static void WarmupMaskPool(string modelPath, string metaPath, int workerCount, int intraOpThreads)
    {
        if (workerCount <= 0) throw new ArgumentOutOfRangeException(nameof(workerCount), "workerCount must be > 0.");
        Meta meta = GetMaskMeta(metaPath);
        // Metadata is checked before either branch. With CUDA enabled no ONNX Runtime sessions are
        // created.
        if (LinuxCudaMaskRunner.Enabled)
        {
            LinuxCudaMaskRunner.Prepare(
                modelPath,
                meta.output.name,
                meta.dummy_hw[0],
                meta.dummy_hw[1]);
            return;
        }

        lock (MaskPoolLock)
        {
            // An exact match on all four settings keeps the existing sessions. Paths are compared
            // ordinally here.
            if (MaskSessionPool != null
                && MaskPoolModelPath == modelPath
                && MaskPoolMetaPath == metaPath
                && MaskPoolSize == workerCount
                && MaskPoolIntraOpThreads == intraOpThreads)
            {
                return; // already warm
            }

            // Only sessions currently in the bag are disposed. Rented ones are disposed when they
            // come back, because they no longer belong to the current pool.
            DisposeMaskPoolLocked();

            MaskSessionPool = new ConcurrentBag<InferenceSession>();
            MaskPoolModelPath = modelPath;
            MaskPoolMetaPath = metaPath;
            MaskPoolSize = workerCount;
            MaskPoolIntraOpThreads = intraOpThreads;

            // The pool starts with workerCount sessions.
            for (int i = 0; i < workerCount; i++)
            {
                MaskSessionPool.Add(CreateMaskSession(modelPath, intraOpThreads));
            }
        }
    }

    public static InferenceSession RentMaskSession(string modelPath, string metaPath)
    {
        // With CUDA enabled this returns null, which ReturnMaskSession accepts.
        if (LinuxCudaMaskRunner.Enabled) return null;
        var pool = MaskSessionPool;
        if (pool is null || MaskPoolModelPath != modelPath || MaskPoolMetaPath != metaPath)
            throw new InvalidOperationException("Mask session pool not warmed for this model. Call WarmupMaskPool(...) first.");

        // When the bag is empty an extra session is created. Once returned it joins the bag, so
        // the pool can grow past workerCount.
        if (pool.TryTake(out var session))
        {
            MaskSessionOwners[session] = pool;
            return session;
        }

        // Pool empty, create an extra session:
        session = CreateMaskSession(modelPath, Math.Max(1, MaskPoolIntraOpThreads));
        MaskSessionOwners[session] = pool;
        return session;
    }

    public static void ReturnMaskSession(InferenceSession session)
    {
        if (session is null) return;

        // If the pool was disposed or rebuilt while this session was rented, the session is disposed instead
        // of being kept.
        MaskSessionOwners.TryRemove(session, out var owner);
        lock (MaskPoolLock)
        {
            if (MaskSessionPool != null && ReferenceEquals(owner ?? MaskSessionPool, MaskSessionPool))
            {
                MaskSessionPool.Add(session);
            }
            else
            {
                session.Dispose();
            }
        }
    }

    public static void DisposeMaskPool()
    {
        LinuxCudaMaskRunner.DisposeCurrent();
        lock (MaskPoolLock)
        {
            DisposeMaskPoolLocked();
        }
    }

    private static void DisposeMaskPoolLocked()
    {
        // Callers hold MaskPoolLock.
        if (MaskSessionPool is null) return;

        foreach (var s in MaskSessionPool)
            s.Dispose();

        MaskSessionPool = null;
        MaskPoolModelPath = null;
        MaskPoolMetaPath = null;
        MaskPoolSize = 0;
        MaskPoolIntraOpThreads = 0;
    }

    /// <summary>
    /// Runs our ONNX model to get a mask value back
    /// </summary>
    /// <param name="input">Mat to run</param>
    /// <param name="metaJsonPath">Path to meta.json</param>
    /// <param name="ModelPath">path to ONNX model</param>
    /// <param name="threshold">cutoff value</param>
    /// <param name="targetW">target width</param>
    /// <param name="targetH">target height</param>
    /// <returns>mask bytes</returns>
    /// <exception cref="ArgumentNullException">if input is null</exception>
    /// <exception cref="FileNotFoundException">If we can't find the JSON file</exception>
    public static byte[] RunToMask(Mat input, string metaJsonPath, string ModelPath, byte threshold = 128, int targetW = 0, int targetH = 0)
    {
        if (LinuxCudaMaskRunner.Enabled)
        {
            return RunCudaMaskModel(
                input,
                ModelPath,
                GetMaskMeta(metaJsonPath),
                threshold,
                targetW,
                targetH);
        }

        EnsureOnnxRuntimeLoaded();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (!File.Exists(metaJsonPath)) throw new FileNotFoundException("Meta JSON not found", metaJsonPath);

        InferenceSession session;
        lock (OnnxLoadLock)
        {
            // The shared session is replaced when the model path differs, compared ordinally. It
            // uses half the compute workers, at least 1, for intra-op threads.
            if (ONNXSession == null || ONNXModelPath != ModelPath)
            {
                ONNXSession = new InferenceSession(
                    ModelPath,
                    BuildMaskSessionOptions(Math.Max(1, CpuBudget.RecommendedComputeWorkers / 2)));
                ONNXModelPath = ModelPath;
            }
            session = ONNXSession;
        }

        return RunToMask(input, session, metaJsonPath, threshold, targetW, targetH);
    }

    /// <summary>
    /// Runs our ONNX model to get a mask value back
    /// </summary>
    /// <param name="input">Mat to change</param>
    /// <param name="session">our current session, kept in memory</param>
    /// <param name="metaJsonPath">path to meta.json</param>
    /// <param name="threshold">our threshold</param>
    /// <param name="targetW">target width</param>
    /// <param name="targetH">target height</param>
    /// <returns>byte array of mask</returns>
    /// <exception cref="ArgumentNullException">if input or session is null</exception>
    /// <exception cref="FileNotFoundException">If we can't find the JSON file</exception>
    public static byte[] RunToMask(Mat input, InferenceSession session, string metaJsonPath, byte threshold = 128, int targetW = 0, int targetH = 0)
    {
        // The caller keeps ownership of session. Metadata comes from the cache keyed by path and
        // write time.
        EnsureOnnxRuntimeLoaded();
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (session == null) throw new ArgumentNullException(nameof(session));

        Meta meta = GetMaskMeta(metaJsonPath);
        byte[] probabilities;
        return RunMaskModel(input, session, meta, out probabilities, threshold, targetW, targetH);
    }

    private static unsafe byte[] ScaleNearestNeighbor(
        byte[] src,
        int srcW, int srcH,
        int dstW, int dstH)
    {
        if (src is null) throw new ArgumentNullException(nameof(src));
        if (src.Length < srcW * srcH) throw new ArgumentException("Source array is smaller than srcW * srcH.", nameof(src));
        if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0)
            throw new ArgumentOutOfRangeException("All dimensions must be > 0.");

        if (srcW == dstW && srcH == dstH)
            return (byte[])src.Clone();

        var dst = new byte[checked(dstW * dstH)];

        var pool = ArrayPool<int>.Shared;
        int[] xmap = pool.Rent(dstW);
        int[] rowOffset = pool.Rent(dstH);

        try
        {
            // The long product avoids int overflow for large sizes. Upscaling 256 to 1024 maps x =
            // 5 to source 1, and downscaling 1024 to 256 maps x = 5 to source 20.
            for (int x = 0; x < dstW; x++)
                xmap[x] = (int)((long)x * srcW / dstW);

            // The source row is premultiplied by srcW so each row only adds an x offset. Only the
            // first dstW and dstH entries of the rented arrays are used.
            for (int y = 0; y < dstH; y++)
                rowOffset[y] = (int)((long)y * srcH / dstH) * srcW;

            fixed (byte* src8 = src)
            fixed (byte* dst8 = dst)
            fixed (int* xmap8 = xmap)
            fixed (int* rowOffset8 = rowOffset)
            {
                // Fixed locals cannot be captured by the lambda, so the addresses are passed as
                // nint. The pins hold because Parallel.For returns only after every row is done.
                nint srcBase = (nint)src8;
                nint dstBase = (nint)dst8;
                nint xMapBase = (nint)xmap8;
                nint rowMapBase = (nint)rowOffset8;

                // Each iteration writes only its own destination row, so the rows need no locking.
                Parallel.For(0, dstH, y =>
                {
                    byte* srcPtr = (byte*)srcBase;
                    byte* dstPtr = (byte*)dstBase;
                    int* xmapPtr = (int*)xMapBase;
                    int* rowPtr = (int*)rowMapBase;

                    int srcRow = rowPtr[y];
                    int dstRow = y * dstW;

                    byte* srow = srcPtr + srcRow;
                    byte* drow = dstPtr + dstRow;

                    int x = 0;
                    // The row is copied eight pixels at a time, and the following loop handles the
                    // remainder.
                    for (; x <= dstW - 8; x += 8)
                    {
                        drow[x + 0] = srow[xmapPtr[x + 0]];
                        drow[x + 1] = srow[xmapPtr[x + 1]];
                        drow[x + 2] = srow[xmapPtr[x + 2]];
                        drow[x + 3] = srow[xmapPtr[x + 3]];
                        drow[x + 4] = srow[xmapPtr[x + 4]];
                        drow[x + 5] = srow[xmapPtr[x + 5]];
                        drow[x + 6] = srow[xmapPtr[x + 6]];
                        drow[x + 7] = srow[xmapPtr[x + 7]];
                    }
                    for (; x < dstW; x++)
                        drow[x] = srow[xmapPtr[x]];
                });
            }

            return dst;
        }
        finally
        {
            pool.Return(xmap);
            pool.Return(rowOffset);
        }
    }
}
