/*
 * Turns one field image into a BGRA pixel buffer for display and caches the result. Render checks
 * the session, then RenderBuffer gets a combined OpenCV Mat from the image queue or from
 * DrawingUtils, converts it with MatToImageBuffer and stores it in a bounded cache. Least recently
 * touched entries are evicted first. A static generation counter, bumped by
 * CoreLogic.ImageFolderChanged, is compared with each instance's observed value, and any mismatch
 * clears that instance's cache before the next lookup. Further static helpers load 16-bit
 * grayscale files, resolve display ranges, tint and blend BGR buffers, and build threshold or ONNX
 * masks that black out clipped pixels.
 */
using FIVE.VelveRia;
using CoreImageLoader;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace FIVE.RaftCal.Services;

/// <summary>
/// Each instance owns its own buffer cache, but all instances share the static folder generation
/// counter.
/// </summary>
public sealed class ImageRenderer
{
    /// <summary>
    /// Entries are keyed by image identity, the display parameters' ToString text and the
    /// brightness mode, so a change in any of these is a cache miss.
    /// </summary>
    private readonly ConcurrentDictionary<RenderBufferCacheKey, RenderBufferCacheEntry> _bufferCache = new();
    /// <summary>
    /// Hard upper bound on entries. A queue's capacity is clamped into 4..32 before eviction.
    /// </summary>
    private const int MaxBufferCacheCapacity = 32;
    /// <summary>
    /// Incremented once for each ImageFolderChanged event. Only its difference from an instance's
    /// observed value matters, not the number itself.
    /// </summary>
    private static int s_imageFolderGeneration;
    /// <summary>
    /// Generation this instance last cleared or stored under. When it differs from the static
    /// counter, the cache is cleared on the next RenderBuffer call.
    /// </summary>
    private int _observedImageFolderGeneration;

    static ImageRenderer()
    {
        // Interlocked keeps increments atomic if the event is raised on several threads at once.
        CoreLogic.ImageFolderChanged += () => Interlocked.Increment(ref s_imageFolderGeneration);
    }

    public RenderedTile? Render(
        RaftCalSessionState session,
        XDCE_Image image,
        DORNEVIA.ImageQueue? queue,
        bool nonAlgorithmicBrightness,
        int quadrantIndex,
        ImageDisplayProfiler? profiler = null)
    {
        // A missing well, missing display params or null image yields null rather than a
        // placeholder, so callers must handle both outcomes.
        if (session.CurrentWell == null || session.CurrentWvParams == null || image == null)
            return null;

        try
        {
            var buffer = RenderBuffer(session.CurrentWell, image, session.CurrentWvParams, queue, nonAlgorithmicBrightness, profiler);
            return new RenderedTile(buffer, image, quadrantIndex);
        }
        catch (Exception ex)
        {
            // Only the exception message is traced. The tile still gets a 256x256 dark
            // placeholder, so rendering errors never propagate out of Render.
            Trace.WriteLine($"Avalonia image render failed: {ex.Message}");
            return new RenderedTile(CreatePlaceholder(256, 256), image, quadrantIndex);
        }
    }

    public void ClearCache()
    {
        _bufferCache.Clear();
        // Records the current generation as observed, so the next RenderBuffer does not clear the
        // already empty cache a second time.
        Volatile.Write(ref _observedImageFolderGeneration, Volatile.Read(ref s_imageFolderGeneration));
    }

    private ImageBuffer RenderBuffer(
        XDCE_ImageGroup well,
        XDCE_Image image,
        wvDisplayParams displayParams,
        DORNEVIA.ImageQueue? queue,
        bool nonAlgorithmicBrightness,
        ImageDisplayProfiler? profiler)
    {
        List<wvDisplayParam> actives;
        using (profiler?.Measure("Resolve active wavelengths"))
        {
            actives = displayParams.Actives;
        }

        // This check runs before the cache lookup, so empty selections always return a fresh 64x64
        // placeholder, which is never cached.
        if (actives.Count == 0)
            return CreatePlaceholder(64, 64);

        // Must run before the lookup, or a buffer rendered from the previous image folder could be
        // returned.
        ClearCacheIfImageFolderChanged();
        var cacheKey = RenderBufferCacheKey.From(image, displayParams, nonAlgorithmicBrightness);
        using (profiler?.Measure("ImageBuffer cache lookup"))
        {
            if (_bufferCache.TryGetValue(cacheKey, out var cachedEntry))
            {
                // A hit refreshes the entry's timestamp for eviction and returns the cached
                // instance itself, not a copy.
                cachedEntry.Touch();
                return cachedEntry.Buffer;
            }
        }

        Mat? combined;
        using (profiler?.Measure("ImageQueue combined Mat"))
        {
            // profiler.Add is wrapped only when a profiler exists, so downstream code receives
            // null otherwise.
            var addProfile = profiler == null ? null : new Action<string, TimeSpan>(profiler.Add);
            var queueResult = queue?.CombinedBMAPMat(well, image, displayParams, false, nonAlgorithmicBrightness, addProfile).Item1;
            // Falls back to DrawingUtils at scale 1.0 when there is no queue or the queue produced
            // no Mat.
            combined = queueResult ?? DORNEVIA.Utilities.DrawingUtils.CombinedBMAPMat(
                image,
                displayParams,
                well,
                1.0f,
                displayParams.ColorCalcTypeStr,
                nonAlgorithmicBrightness,
                addProfile);
        }

        // The Mat is disposed once conversion is done. The returned buffer holds its own copy of
        // the pixels.
        using (combined)
        {
            // Empty results become an uncached 64x64 placeholder.
            if (combined == null || combined.Empty())
                return CreatePlaceholder(64, 64);

            ImageBuffer renderedBuffer;
            using (profiler?.Measure("Mat -> BGRA ImageBuffer"))
            {
                renderedBuffer = MatToImageBuffer(combined);
            }

            // Example: a queue with Capacity 100 is limited to 32 entries, one with Capacity 2
            // keeps 4, and no queue means 32.
            StoreCachedBuffer(cacheKey, renderedBuffer, queue?.Capacity ?? MaxBufferCacheCapacity);
            return renderedBuffer;
        }
    }

    private void ClearCacheIfImageFolderChanged()
    {
        var generation = Volatile.Read(ref s_imageFolderGeneration);
        if (generation == Volatile.Read(ref _observedImageFolderGeneration))
        {
            return;
        }

        _bufferCache.Clear();
        Volatile.Write(ref _observedImageFolderGeneration, generation);
    }

    private void StoreCachedBuffer(RenderBufferCacheKey key, ImageBuffer buffer, int capacity)
    {
        // Null buffers are ignored, so the cache never holds a null entry.
        if (buffer == null)
        {
            return;
        }

        // The generation is read before the insert and written afterwards, marking the new entry
        // as belonging to that generation.
        var generation = Volatile.Read(ref s_imageFolderGeneration);
        _bufferCache[key] = new RenderBufferCacheEntry(buffer);
        Volatile.Write(ref _observedImageFolderGeneration, generation);
        EvictBufferCache(Math.Clamp(capacity, 4, MaxBufferCacheCapacity));
    }

    /// <summary>
    /// Each pass scans every entry for the smallest LastAccessedTicks and removes it, repeating
    /// until Count is at most capacity, so trimming n extra entries costs n full scans.
    /// </summary>
    private void EvictBufferCache(int capacity)
    {
        while (_bufferCache.Count > capacity)
        {
            var oldestKey = default(RenderBufferCacheKey);
            var oldestTicks = long.MaxValue;
            var oldestFound = false;
            foreach (var entry in _bufferCache)
            {
                var entryTicks = Volatile.Read(ref entry.Value.LastAccessedTicks);
                // Using >= means that among equal timestamps the first entry seen in enumeration
                // order is chosen.
                if (entryTicks >= oldestTicks)
                {
                    continue;
                }

                oldestTicks = entryTicks;
                oldestKey = entry.Key;
                oldestFound = true;
            }

            // If nothing was found or the entry had already been removed by another thread, the
            // loop ends instead of retrying.
            if (!oldestFound || !_bufferCache.TryRemove(oldestKey, out _))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Tries GetField first, then a linear search of Images for the same FOV, wavelength and time
    /// order, and finally falls back to the passed image itself.
    /// </summary>
    private static XDCE_Image ResolveChannelImage(XDCE_ImageGroup? well, XDCE_Image image, short wavelength) =>
        well?.GetField(image.FOV, wavelength, image.TimeSeriesOrder)
        ?? well?.Images?.FirstOrDefault(i => i.FOV == image.FOV && i.wavelength == wavelength && i.TimeSeriesOrder == image.TimeSeriesOrder)
        ?? image;

    /// <summary>
    /// Parsing is case-insensitive. Any unrecognised name falls back to Add, the additive blend.
    /// </summary>
    private static CoreLogic.ColorCalculationType ParseColorCalculation(string value)
    {
        return Enum.TryParse<CoreLogic.ColorCalculationType>(value, true, out var parsed)
            ? parsed
            : CoreLogic.ColorCalculationType.Add;
    }

    /// <summary>
    /// Dispatches on Mat type: 8-bit BGR is expanded per row, 8-bit BGRA is copied directly, and
    /// anything else is first converted to 8-bit BGRA.
    /// </summary>
    internal static ImageBuffer MatToImageBuffer(Mat source)
    {
        if (source == null || source.Empty())
            return CreatePlaceholder(64, 64);

        if (source.Type() == MatType.CV_8UC3)
            return BgrMatToBgraImageBuffer(source);

        if (source.Type() == MatType.CV_8UC4)
            return CopyBgraMatToImageBuffer(source);

        using var converted = ConvertMatToBgra8(source);
        return CopyBgraMatToImageBuffer(converted);
    }

    /// <summary>
    /// Returns a new Mat owned by the caller. The intermediate 8-bit Mat, if one was made, is
    /// disposed in the finally block.
    /// </summary>
    private static Mat ConvertMatToBgra8(Mat source)
    {
        Mat? normalized = null;
        var input = source;
        if (source.Depth() != MatType.CV_8U)
        {
            normalized = new Mat();
            // 16-bit values are divided by 257, so 65535 maps to 255 and 1000 to about 3.9, which
            // rounds to 4. Other depths convert unscaled, with OpenCV's saturation to 0..255.
            var alpha = source.Depth() == MatType.CV_16U ? 1.0 / 257.0 : 1.0;
            source.ConvertTo(normalized, MatType.CV_8U, alpha);
            input = normalized;
        }

        try
        {
            var output = new Mat();
            switch (input.Channels())
            {
                case 1:
                    Cv2.CvtColor(input, output, ColorConversionCodes.GRAY2BGRA);
                    break;
                case 3:
                    Cv2.CvtColor(input, output, ColorConversionCodes.BGR2BGRA);
                    break;
                case 4:
                    // Cloned because normalized may be disposed in the finally block, and the
                    // returned Mat must not depend on it.
                    output = input.Clone();
                    break;
                default:
                    // For example, a 2-channel Mat throws here. Inside Render this becomes the
                    // 256x256 placeholder.
                    throw new NotSupportedException($"Unsupported preview Mat channel count: {input.Channels()}.");
            }

            return output;
        }
        finally
        {
            normalized?.Dispose();
        }
    }

    /// <summary>
    /// checked arithmetic turns oversized dimensions into an OverflowException instead of a wrong
    /// copy length. Example: width 640 gives rowBytes 2560.
    /// </summary>
    private static unsafe ImageBuffer CopyBgraMatToImageBuffer(Mat source)
    {
        var output = ImageBuffer.Allocate(source.Width, source.Height, ImagePixelFormat.Bgra8888);
        var rowBytes = checked(source.Width * 4);
        // Pinning keeps the managed pixel array from moving while raw pointers into it are used.
        fixed (byte* dstBase = output.Pixels)
        {
            var srcBase = source.DataPointer;
            var srcStride = checked((int)source.Step());
            var packedBytes = checked(rowBytes * source.Height);
            // The single bulk copy is only valid when neither buffer has row padding. Otherwise
            // each row is copied separately, honouring both strides.
            if (source.IsContinuous() && srcStride == rowBytes && output.Stride == rowBytes)
            {
                Buffer.MemoryCopy(srcBase, dstBase, packedBytes, packedBytes);
                return output;
            }

            for (var y = 0; y < source.Height; y++)
            {
                // The long cast keeps the row offset from overflowing int on large images.
                var src = srcBase + y * (long)srcStride;
                var dst = dstBase + y * output.Stride;
                Buffer.MemoryCopy(src, dst, rowBytes, rowBytes);
            }
        }

        return output;
    }

    private static unsafe ImageBuffer BgrMatToBgraImageBuffer(Mat source)
    {
        var output = ImageBuffer.Allocate(source.Width, source.Height, ImagePixelFormat.Bgra8888);
        var srcBase = source.DataPointer;
        var srcStride = checked((int)source.Step());
        var width = source.Width;
        // Addresses are held as IntPtr because fixed pointers cannot be used inside a lambda. The
        // fixed block stays open until Parallel.For returns, so every row sees a pinned buffer.
        var srcAddress = new IntPtr((void*)srcBase);
        fixed (byte* dstBase = output.Pixels)
        {
            var dstAddress = (IntPtr)dstBase;
            var dstStride = output.Stride;
            Parallel.For(0, source.Height, y =>
            {
                var src = srcAddress + y * srcStride;
                var dst = (byte*)dstAddress + y * dstStride;
                CoreLogicMath.CopyBgr24ToBgra32((byte*)src, dst, width);
            });
        }

        return output;
    }

    /// <summary>
    /// Decodes with Unchanged to keep the file's bit depth, reduces it to one channel, then widens
    /// it to 16-bit. Decode failures throw, and the caller owns and disposes the returned Mat.
    /// </summary>
    private static Mat LoadGray16(string path, ImageDisplayProfiler? profiler = null)
    {
        Mat decoded;
        using (profiler?.Measure("OpenCV decode"))
            decoded = Cv2.ImRead(path, ImreadModes.Unchanged);

        using (decoded)
        {
            if (decoded.Empty())
                throw new InvalidOperationException("OpenCV could not decode image: " + path);

            var gray = new Mat();
            var channels = decoded.Channels();
            using (profiler?.Measure("Gray conversion"))
            {
                if (channels == 1)
                    gray = decoded.Clone();
                else
                    Cv2.CvtColor(decoded, gray, channels == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
            }

            if (gray.Type() == MatType.CV_16UC1)
                return gray;

            var gray16 = new Mat();
            // 8-bit values are multiplied by 257, so 200 becomes 51400 and 255 becomes 65535.
            // Other depths are converted unscaled.
            var alpha = gray.Depth() == MatType.CV_8U ? 257.0 : 1.0;
            using (profiler?.Measure("16-bit normalization"))
                gray.ConvertTo(gray16, MatType.CV_16UC1, alpha);
            gray.Dispose();
            return gray16;
        }
    }

    /// <summary>
    /// Manual range example: Brightness 2 and Brightness_Low 100 give low 100 and high 65535/2 =
    /// 32767. A Brightness of 0 or less is treated as 0.0001, which pushes high to 65535. high
    /// always stays at least low+1.
    /// </summary>
    private static (ushort BlackPoint, ushort WhitePoint) ResolveDisplayRange(Mat gray16, wvDisplayParam param, ImageDisplayProfiler? profiler = null)
    {
        using var _profile = profiler?.Measure("Resolve display range");
        var low = (ushort)Math.Clamp(param.Brightness_Low, 0f, ushort.MaxValue - 1);
        var high = (ushort)Math.Clamp(ushort.MaxValue / Math.Max(0.0001f, param.Brightness), low + 1, ushort.MaxValue);
        // Brightness_Txt decides between the manual range and the histogram-based one. In the
        // manual path, a black point of 0 is replaced by 10.
        if (!DORNEVIA.Utilities.DrawingUtils.NeedsAlgorithmicBrightness(param.Brightness_Txt))
            return (low == 0 ? (ushort)10 : low, high);

        unsafe
        {
            // Treats gray16's data as Width×Height packed 16-bit values. If the KDE gives white at
            // or below black, the manual range is used instead.
            var (black, white) = CoreLogic.CalculateBlackAndWhitePointsKDE(
                CoreLogicMath.Compute16BitGrayscaleHistogram((ushort*)gray16.DataPointer, gray16.Width, gray16.Height));
            return white <= black ? (low == 0 ? (ushort)10 : low, high) : (black, white);
        }
    }

    /// <summary>
    /// Maps blackPoint to 0 and whitePoint to 255 linearly, then weights each channel by c_B, c_G
    /// and c_R. All-zero weights mean plain grey.
    /// </summary>
    private static unsafe ImageBuffer RenderGray16ToBgr(Mat gray16, ushort blackPoint, ushort whitePoint, wvDisplayParam param, ImageDisplayProfiler? profiler = null)
    {
        using var _profile = profiler?.Measure("Render gray16 to BGR");
        var output = ImageBuffer.Allocate(gray16.Width, gray16.Height, ImagePixelFormat.Bgr888);
        // Math.Max guards a zero span. Example: black 1000 and white 5000 give scale 255/4000, so
        // pixel 3000 maps to 127.5, and with red weight 1 the red byte becomes 127.
        var scale = 255f / Math.Max(1, whitePoint - blackPoint);
        var blue = (float)param.c_B;
        var green = (float)param.c_G;
        var red = (float)param.c_R;
        if (blue == 0 && green == 0 && red == 0)
        {
            blue = 1f;
            green = 1f;
            red = 1f;
        }

        fixed (byte* dstBase = output.Pixels)
        {
            var src = gray16.DataPointer;
            var srcStride = (int)gray16.Step();
            var dstStride = output.Stride;
            var width = gray16.Width;
            var srcStart = (IntPtr)src;
            var dstStart = (IntPtr)dstBase;
            Parallel.For(0, gray16.Height, y =>
            {
                var srcRow = (ushort*)((byte*)srcStart + y * srcStride);
                var dstRow = (byte*)dstStart + y * dstStride;
                for (var x = 0; x < width; x++)
                {
                    // Pixels below the black point clamp to 0 and pixels above the white point
                    // clamp to 255 before weighting.
                    var value = Math.Clamp((srcRow[x] - blackPoint) * scale, 0f, 255f);
                    var i = x * 3;
                    dstRow[i] = (byte)Math.Clamp(value * blue, 0f, 255f);
                    dstRow[i + 1] = (byte)Math.Clamp(value * green, 0f, 255f);
                    dstRow[i + 2] = (byte)Math.Clamp(value * red, 0f, 255f);
                }
            });
        }

        return output;
    }

    /// <summary>
    /// Blends in place into source over the overlapping width and height only, treating both
    /// buffers as 3 bytes per pixel in B,G,R order. The Subtract and Difference modes change only
    /// the red byte at offset +2.
    /// </summary>
    private static void BlendInto(ImageBuffer source, ImageBuffer blend, CoreLogic.ColorCalculationType calculationType)
    {
        var width = Math.Min(source.Width, blend.Width);
        var height = Math.Min(source.Height, blend.Height);
        for (var y = 0; y < height; y++)
        {
            var sourceRow = y * source.Stride;
            var blendRow = y * blend.Stride;
            for (var x = 0; x < width; x++)
            {
                var si = sourceRow + x * 3;
                var bi = blendRow + x * 3;
                var sb = source.Pixels[si];
                var sg = source.Pixels[si + 1];
                var sr = source.Pixels[si + 2];
                var bb = blend.Pixels[bi];
                var bg = blend.Pixels[bi + 1];
                var br = blend.Pixels[bi + 2];
                switch (calculationType)
                {
                    case CoreLogic.ColorCalculationType.Average:
                        // Halves round up, so 100 and 101 average to 101.
                        source.Pixels[si] = (byte)((sb + bb + 1) >> 1);
                        source.Pixels[si + 1] = (byte)((sg + bg + 1) >> 1);
                        source.Pixels[si + 2] = (byte)((sr + br + 1) >> 1);
                        break;
                    case CoreLogic.ColorCalculationType.SubtractLeft:
                        source.Pixels[si + 2] = (byte)Math.Max(0, sr - br);
                        break;
                    case CoreLogic.ColorCalculationType.SubtractRight:
                        source.Pixels[si + 2] = (byte)Math.Max(0, br - sr);
                        break;
                    case CoreLogic.ColorCalculationType.Difference:
                        source.Pixels[si + 2] = (byte)Math.Abs(sr - br);
                        break;
                    case CoreLogic.ColorCalculationType.Multiply:
                        // Normalised product, so 128 times 128 gives 64.
                        source.Pixels[si] = (byte)(bb * sb / 255);
                        source.Pixels[si + 1] = (byte)(bg * sg / 255);
                        source.Pixels[si + 2] = (byte)(br * sr / 255);
                        break;
                    case CoreLogic.ColorCalculationType.Min:
                        source.Pixels[si] = Math.Min(sb, bb);
                        source.Pixels[si + 1] = Math.Min(sg, bg);
                        source.Pixels[si + 2] = Math.Min(sr, br);
                        break;
                    case CoreLogic.ColorCalculationType.Max:
                        source.Pixels[si] = Math.Max(sb, bb);
                        source.Pixels[si + 1] = Math.Max(sg, bg);
                        source.Pixels[si + 2] = Math.Max(sr, br);
                        break;
                    case CoreLogic.ColorCalculationType.Amplitude:
                        source.Pixels[si] = CalculateAmplitude(sb, bb);
                        source.Pixels[si + 1] = CalculateAmplitude(sg, bg);
                        source.Pixels[si + 2] = CalculateAmplitude(sr, br);
                        break;
                    default:
                        // Any other type, including Add, sums channels and saturates at 255.
                        source.Pixels[si] = (byte)Math.Min(255, sb + bb);
                        source.Pixels[si + 1] = (byte)Math.Min(255, sg + bg);
                        source.Pixels[si + 2] = (byte)Math.Min(255, sr + br);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Any pair summing to 180 or more gives 255. Otherwise the result is the root of the sum of
    /// squares times √2, so 60 and 60 give about 120.
    /// </summary>
    private static byte CalculateAmplitude(byte a, byte b)
    {
        if (a + b >= 180)
            return 255;
        return (byte)Math.Clamp(MathF.Sqrt(a * a + b * b) * 1.4142135f, 0f, 255f);
    }

    /// <summary>
    /// A pixel is kept only if it lies inside the positive mask (when present) and outside the
    /// negative mask (when present). With an ONNX mask, OnnxClip_Direction true then clears pixels
    /// inside the segmentation and false clears those outside. Cleared pixels get their first three
    /// bytes zeroed, so any fourth byte is untouched.
    /// </summary>
    private static void ApplyClipping(ImageBuffer target, wvDisplayParams displayParams, XDCE_ImageGroup? well, XDCE_Image currentImage)
    {
        var config = displayParams.ClipConfig;
        if (config == null)
            return;

        // Positive and negative masks are only considered when clipping is enabled and at least
        // one wavelength index is set.
        var hasPositive = config.Enabled && (config.PositiveClip_WavelengthIndex >= 0 || config.NegativeClip_WavelengthIndex >= 0);
        var hasOnnx = config.OnnxClip_Enabled;
        if (!hasPositive && !hasOnnx)
            return;

        var positive = hasPositive ? BuildClipMask(target, well, currentImage, displayParams, config.PositiveClip_WavelengthIndex, config.PositiveClip_Threshold, config.PositiveClip_Expansion) : null;
        var negative = hasPositive ? BuildClipMask(target, well, currentImage, displayParams, config.NegativeClip_WavelengthIndex, config.NegativeClip_Threshold, config.NegativeClip_Expansion) : null;
        var onnx = hasOnnx ? BuildOnnxClipMask(target, well, currentImage, displayParams, config) : null;
        // If every mask failed or was skipped, the buffer is left unchanged. A failed ONNX mask
        // alone just drops that condition.
        if (positive == null && negative == null && onnx == null)
            return;

        Parallel.For(0, target.Height, y =>
        {
            var row = y * target.Stride;
            // Masks are indexed as Width×Height packed bytes, independent of the buffer's stride.
            var maskRow = y * target.Width;
            var bytesPerPixel = target.BytesPerPixel;
            for (var x = 0; x < target.Width; x++)
            {
                var maskIndex = maskRow + x;
                var clear = true;
                if ((positive == null || positive[maskIndex] != 0) && (negative == null || negative[maskIndex] == 0))
                {
                    if (onnx != null)
                    {
                        var inSegmentation = onnx[maskIndex] != 0;
                        clear = config.OnnxClip_Direction ? inSegmentation : !inSegmentation;
                    }
                    else
                    {
                        clear = false;
                    }
                }

                if (!clear)
                    continue;

                var offset = row + x * bytesPerPixel;
                target.Pixels[offset] = 0;
                target.Pixels[offset + 1] = 0;
                target.Pixels[offset + 2] = 0;
            }
        });
    }

    /// <summary>
    /// Exceptions are traced and give null, so clipping continues without the ONNX condition.
    /// </summary>
    private static byte[]? BuildOnnxClipMask(ImageBuffer target, XDCE_ImageGroup? well, XDCE_Image currentImage, wvDisplayParams displayParams, ClippingConfig config)
    {
        try
        {
            var mask = DORNEVIA.Utilities.DrawingUtils.TryRunOnnxMask(well, currentImage, displayParams, config, 0f, target.Width, target.Height);
            mask = NormalizeMaskSize(mask, target.Width, target.Height);
            if (mask != null && config.OnnxClip_Expansion != 0)
                mask = CoreLogicMath.ExpandOrShrinkMask(mask, target.Width, target.Height, config.OnnxClip_Expansion);
            return mask;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"ONNX clipping mask failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Masks of the wrong size are only rescued when their length is a perfect square. For example,
    /// 65536 is treated as 256×256 and resized to the target, while 1000 gives null.
    /// </summary>
    private static byte[]? NormalizeMaskSize(byte[]? mask, int width, int height)
    {
        if (mask == null)
            return null;

        var expected = checked(width * height);
        if (mask.Length == expected)
            return mask;

        var side = (int)Math.Sqrt(mask.Length);
        if (side <= 0 || side * side != mask.Length)
            return null;

        return CoreLogicMath.ResizeMask(mask, side, side, width, height);
    }

    /// <summary>
    /// A negative wavelength index means no mask. The index is used both to find the channel image
    /// and to match wvIdx in the parameter list.
    /// </summary>
    private static byte[]? BuildClipMask(ImageBuffer target, XDCE_ImageGroup? well, XDCE_Image currentImage, wvDisplayParams displayParams, int wavelength, float threshold, int expansion)
    {
        if (wavelength < 0)
            return null;

        var channel = ResolveChannelImage(well, currentImage, (short)wavelength);
        var param = displayParams.List.FirstOrDefault(p => p.wvIdx == wavelength);
        if (channel == null || param == null)
            return null;

        using var gray16Raw = LoadGray16(DORNEVIA.Utilities.DrawingUtils.AdjustImagePath(channel));
        // EnsureSize always returns a new Mat, so the raw and resized Mats are disposed
        // independently. Resizing uses area interpolation.
        using var gray16 = EnsureSize(gray16Raw, target.Width, target.Height);
        var (black, white) = ResolveDisplayRange(gray16, param);
        return BuildThresholdMask(gray16, black, white, threshold, expansion);
    }

    private static Mat EnsureSize(Mat source, int width, int height)
    {
        if (source.Width == width && source.Height == height)
            return source.Clone();

        var resized = new Mat();
        Cv2.Resize(source, resized, new Size(width, height), 0, 0, InterpolationFlags.Area);
        return resized;
    }

    private static unsafe byte[] BuildThresholdMask(Mat gray16, ushort blackPoint, ushort whitePoint, float threshold, int expansion)
    {
        // Runs on gray16, the private copy made by EnsureSize, before the threshold mask is built
        // from it.
        CoreLogic.LevelingFast((ushort*)gray16.DataPointer, gray16.Width, gray16.Height, blackPoint, whitePoint);
        var mask = CoreLogicMath.BuildThresholdMask16(gray16, threshold, true, true);
        return expansion != 0 ? CoreLogicMath.ExpandOrShrinkMask(mask, gray16.Width, gray16.Height, expansion) : mask;
    }

    /// <summary>
    /// Opaque dark grey (16,16,16). Sizes below 1 are raised to 1.
    /// </summary>
    internal static ImageBuffer CreatePlaceholder(int width, int height)
    {
        var buffer = ImageBuffer.Allocate(Math.Max(1, width), Math.Max(1, height), ImagePixelFormat.Bgra8888);
        for (var i = 0; i < buffer.Pixels.Length; i += 4)
        {
            buffer.Pixels[i] = 16;
            buffer.Pixels[i + 1] = 16;
            buffer.Pixels[i + 2] = 16;
            buffer.Pixels[i + 3] = 255;
        }

        return buffer;
    }

    /// <summary>
    /// Record struct equality compares all fields, so two renders share an entry only when every
    /// field matches. Null image properties become "" or 0.
    /// </summary>
    private readonly record struct RenderBufferCacheKey(
        string Plate,
        string Well,
        string FullPath,
        string FileName,
        int Fov,
        int TimeSeriesOrder,
        int Wavelength,
        string WavelengthParams,
        string RenderOptions)
    {
        public static RenderBufferCacheKey From(XDCE_Image image, wvDisplayParams parameters, bool nonAlgorithmicBrightness)
        {
            var plate = image?.Parent?.PlateID ?? "";
            var wellName = image?.WellLabel ?? "";
            var fullPath = image?.FullPath ?? "";
            var fileName = image?.FileName ?? "";
            return new RenderBufferCacheKey(
                plate,
                wellName,
                fullPath,
                fileName,
                image?.FOV ?? 0,
                image?.TimeSeriesOrder ?? 0,
                image?.wavelength ?? 0,
                parameters?.ToString() ?? "",
                nonAlgorithmicBrightness ? "nonAlg" : "alg");
        }
    }

    /// <summary>
    /// LastAccessedTicks is a field rather than a property so that Volatile can take it by ref.
    /// </summary>
    private sealed class RenderBufferCacheEntry
    {
        public RenderBufferCacheEntry(ImageBuffer buffer)
        {
            Buffer = buffer;
            Touch();
        }

        public ImageBuffer Buffer { get; }

        public long LastAccessedTicks;

        public void Touch()
        {
            // Stopwatch timestamps are monotonic, so eviction order follows real access order even
            // if the wall clock changes.
            Volatile.Write(ref LastAccessedTicks, Stopwatch.GetTimestamp());
        }
    }
}
