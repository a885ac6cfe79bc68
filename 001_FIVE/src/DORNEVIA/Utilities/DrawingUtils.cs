/*
 * Turns plate image metadata into files on disk and rendered pictures: it resolves each image's
 * file path, loads and levels 16-bit images, blends the active channels into one color Mat, and
 * clips that Mat with masks from threshold channels or an ONNX model. Path resolution goes through
 * AdjustImagePath, which caches every result, failures included, under a read lock and records
 * missing time-series frames so rendering can use earlier ones. CombinedBMAPMat renders each
 * channel, possibly in parallel under a process-wide semaphore, blends them in order and passes
 * the result to ClipChannels. Clip masks live in a small least-recently-used cache bounded by
 * count and bytes, and ImageFolderChanged or GlobalClear empties both caches.
 */
using CoreImageLoader;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Microsoft.Extensions.Caching.Memory;
using FIVE.VelveRia;
using static FIVE.VelveRia.INCELL_Folder;




namespace DORNEVIA.Utilities
{
    public class DrawingUtils
    {
        /// <summary>
        /// Maps a key from GetResolvedPathCacheKey to whatever AdjustImagePath returned for it,
        /// including the expected or fallback path produced on failure, so a failed lookup is not
        /// retried until the cache is cleared. Keys compare case-insensitively.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> ResolvedImagePathCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used as a set of paths recorded when a time-series frame could not be resolved; only the
        /// keys are read, and IsMissingTimeSeriesFrame looks up the path AdjustImagePath returns
        /// for a frame.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> MissingTimeSeriesFramePaths =
            new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every resolution holds the read lock for its whole run and ClearResolvedPathCache takes
        /// the write lock, so a clear waits for resolutions in flight. With NoRecursion, code
        /// running inside AdjustImagePath that calls AdjustImagePath or ClearResolvedPathCache
        /// again gets a LockRecursionException.
        /// </summary>
        private static readonly ReaderWriterLockSlim ResolvedImagePathCacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Raised on every clear; a resolution stores its result only if the value it read at the
        /// start is still current.
        /// </summary>
        private static int ResolvedImagePathCacheGeneration;
        /// <summary>
        /// Mask cache limits: at most 32 masks and 256 MiB (268,435,456 bytes) of mask data;
        /// TrimClipMaskCache evicts until both hold.
        /// </summary>
        private const int ClipMaskCacheMaxEntries = 32;
        private const long ClipMaskCacheMaxBytes = 256L * 1024L * 1024L;
        /// <summary>
        /// Guards ClipMaskCache, ClipMaskCacheBytes and ClipMaskCacheClock together; none of the
        /// three is touched outside it.
        /// </summary>
        private static readonly object ClipMaskCacheLock = new object();
        private static readonly Dictionary<ClipMaskCacheKey, ClipMaskCacheEntry> ClipMaskCache = new Dictionary<ClipMaskCacheKey, ClipMaskCacheEntry>();
        /// <summary>
        /// Running sum of the ByteLength of every entry in ClipMaskCache, raised on insert and
        /// lowered on eviction.
        /// </summary>
        private static long ClipMaskCacheBytes;
        /// <summary>
        /// Logical clock raised on each hit or insert; the entry with the smallest tick is the
        /// least recently used and is evicted first.
        /// </summary>
        private static long ClipMaskCacheClock;

        /// <summary>
        /// One number sizes both the semaphore, shared by all callers, and each call's Parallel.For
        /// degree, so parallel channel rendering is capped per call and across calls.
        /// </summary>
        private static readonly int MaxConcurrentChannelRenders = CpuBudget.RecommendedRenderWorkers(5);
        /// <summary>
        /// When several CombinedBMAPMat calls run at once, their channel renders together never
        /// exceed MaxConcurrentChannelRenders, because each render holds one slot of this gate.
        /// </summary>
        private static readonly SemaphoreSlim ChannelRenderGate = new SemaphoreSlim(
            MaxConcurrentChannelRenders,
            MaxConcurrentChannelRenders);
        private static readonly ParallelOptions ChannelRenderParallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = MaxConcurrentChannelRenders,
        };

        /// <summary>
        /// Runs once before the class is first used, so every later ImageFolderChanged event
        /// empties both the resolved-path and clip-mask caches.
        /// </summary>
        static DrawingUtils()
        {
            CoreLogic.ImageFolderChanged += ClearResolvedPathCache;
            CoreLogic.ImageFolderChanged += ClearClipMaskCache;
        }

        /// <summary>
        /// Value equality over every field means a mask is reused only when image, size, levels,
        /// threshold, expansion, paths and display parameters all match; changing any one creates a
        /// separate entry. Kind keeps channel masks and ONNX masks apart even when the other fields
        /// coincide.
        /// </summary>
        private readonly record struct ClipMaskCacheKey(
            string Kind,
            string Plate,
            string Well,
            int Fov,
            int TimePoint,
            int Wavelength,
            int Width,
            int Height,
            int ThresholdCode,
            int Expansion,
            ushort BlackPoint,
            ushort WhitePoint,
            string ImagePath,
            string ModelPath,
            string MetaPath,
            string ParamKey);

        /// <summary>
        /// ByteLength is fixed at construction so eviction subtracts exactly what insertion added;
        /// a null mask counts as 0 bytes.
        /// </summary>
        private sealed class ClipMaskCacheEntry
        {
            public ClipMaskCacheEntry(byte[] mask, long accessTick)
            {
                Mask = mask;
                ByteLength = mask != null ? (long)mask.Length : 0L;
                LastAccessTick = accessTick;
            }

            public byte[] Mask { get; }
            public long ByteLength { get; }
            public long LastAccessTick { get; set; }
        }

        /// <summary>
        /// Returns 0 when no profiler is given; ProfileStop treats 0 as not started and skips the
        /// callback, so profiling costs only a null check when it is off.
        /// </summary>
        private static long ProfileStart(Action<string, TimeSpan> profiler)
        {
            return profiler != null ? Stopwatch.GetTimestamp() : 0L;
        }

        private static void ProfileStop(Action<string, TimeSpan> profiler, string name, long start)
        {
            if (profiler == null || start == 0L)
                return;

            profiler(name, Stopwatch.GetElapsedTime(start));
        }

        /// <summary>
        /// Empties the mask cache and zeroes its byte total under the lock GetOrAddClipMask uses;
        /// arrays already handed out stay usable because callers hold the references themselves.
        /// </summary>
        private static void ClearClipMaskCache()
        {
            lock (ClipMaskCacheLock)
            {
                ClipMaskCache.Clear();
                ClipMaskCacheBytes = 0L;
            }
        }

        /// <summary>
        /// Parallel rendering is chosen only for two or more channels and a degree above 1;
        /// otherwise CombinedBMAPMat uses its plain loop.
        /// </summary>
        private static bool ShouldParallelizeChannelRender(int channelCount)
        {
            return channelCount > 1 && ChannelRenderParallelOptions.MaxDegreeOfParallelism > 1;
        }

        /// <summary>
        /// Renders one channel to a color Mat. Brightness is used as is when randomizeStretchMin is
        /// 1 or more, which is the CombinedBMAPMat default, and otherwise scaled down by
        /// RandomStretch. The fast load is allowed when the caller asks for non-algorithmic
        /// brightness or when NeedsAlgorithmicBrightness says the channel's brightness text does
        /// not need it. A Brightness_Low of 0 takes the float overload, which fixes the black point
        /// at 10.
        /// </summary>
        private static Mat RenderChannelMat(
            XDCE_Image xi,
            wvDisplayParam wvP,
            float randomizeStretchMin,
            bool nonAlgorithmicBrightness,
            Action<string, TimeSpan> profiler)
        {
            float brightness = randomizeStretchMin >= 1f
                ? wvP.Brightness
                : RandomStretch(wvP.Brightness, randomizeStretchMin);
            bool allowFastLoad = nonAlgorithmicBrightness || !NeedsAlgorithmicBrightness(wvP.Brightness_Txt);
            long coreLogicStart = ProfileStart(profiler);
            try
            {
                if (wvP.Brightness_Low == 0)
                {
                    return GetAdjustedImageMat(
                        xi,
                        brightness,
                        wvP,
                        allowFastLoad
                    );
                }

                // Example: Brightness_Low 200 and brightness 2 give black point 200 and white
                // point 65535 / 2 = 32767.5, truncated to 32767. The 0.0001 floor keeps a zero or
                // negative brightness from dividing by zero.
                ushort blackPoint = (ushort)wvP.Brightness_Low;
                ushort whitePoint = (ushort)(65535f / Math.Max(0.0001f, brightness));
                return GetAdjustedImageMat(
                    xi,
                    blackPoint,
                    whitePoint,
                    wvP,
                    allowFastLoad
                );

            }
            finally
            {
                // In finally so the timing is reported for failed loads as well as successful
                // ones.
                ProfileStop(profiler, "CoreLogic LoadImageMat/render channel", coreLogicStart);
            }
        }

        /// <summary>
        /// Returns the stored mask when one of the expected length exists; otherwise runs factory
        /// outside the lock so a slow build does not block other threads. Two threads missing the
        /// same key may both build, and the second to reach the insert lock returns the first one's
        /// mask and drops its own. A non-positive length, a null factory or a result of the wrong
        /// length gives null, and such results are never cached. The cached array itself is
        /// returned, not a copy.
        /// </summary>
        private static byte[] GetOrAddClipMask(ClipMaskCacheKey key, int expectedLength, Func<byte[]> factory)
        {
            if (expectedLength <= 0 || factory == null)
                return null;

            lock (ClipMaskCacheLock)
            {
                if (ClipMaskCache.TryGetValue(key, out ClipMaskCacheEntry cached)
                    && cached.Mask != null
                    && cached.Mask.Length == expectedLength)
                {
                    // A hit moves the entry to the newest tick so it is evicted last.
                    cached.LastAccessTick = ++ClipMaskCacheClock;
                    return cached.Mask;
                }
            }

            byte[] mask = factory();
            if (mask == null || mask.Length != expectedLength)
                return null;

            lock (ClipMaskCacheLock)
            {
                // Checked again after building because another thread may have stored the same key
                // while factory ran.
                if (ClipMaskCache.TryGetValue(key, out ClipMaskCacheEntry existing)
                    && existing.Mask != null
                    && existing.Mask.Length == expectedLength)
                {
                    existing.LastAccessTick = ++ClipMaskCacheClock;
                    return existing.Mask;
                }

                var entry = new ClipMaskCacheEntry(mask, ++ClipMaskCacheClock);
                // An entry with the same key but a different mask length is overwritten here.
                ClipMaskCache[key] = entry;
                ClipMaskCacheBytes += entry.ByteLength;
                // The new entry holds the largest tick, so older masks go first. A single mask
                // larger than 256 MiB makes the loop evict everything including itself; it is
                // still returned but not kept.
                TrimClipMaskCache();
                return entry.Mask;
            }
        }

        /// <summary>
        /// Expects ClipMaskCacheLock to be held. Each pass sorts the entries to find the smallest
        /// tick, which stays cheap since at most 33 entries exist when trimming starts. Example: 32
        /// entries plus one insert give Count 33, so exactly one, the least recently used, is
        /// removed.
        /// </summary>
        private static void TrimClipMaskCache()
        {
            while (ClipMaskCache.Count > ClipMaskCacheMaxEntries || ClipMaskCacheBytes > ClipMaskCacheMaxBytes)
            {
                // If everything has been evicted while the byte total still exceeds the limit, the
                // total is reset to 0 and the loop ends.
                if (ClipMaskCache.Count == 0)
                {
                    ClipMaskCacheBytes = 0L;
                    return;
                }

                KeyValuePair<ClipMaskCacheKey, ClipMaskCacheEntry> oldest = ClipMaskCache
                    .OrderBy(kvp => kvp.Value.LastAccessTick)
                    .First();
                ClipMaskCache.Remove(oldest.Key);
                // Math.Max keeps the running total from going below zero.
                ClipMaskCacheBytes = Math.Max(0L, ClipMaskCacheBytes - oldest.Value.ByteLength);
            }
        }

        /// <summary>
        /// A null image gives FOV -1, timepoint 1 and the passed wavelength, so a key can still be
        /// built. The threshold is stored as the integer code
        /// CoreLogicMath.DisplayThresholdToLeveled16 returns, so display thresholds that map to one
        /// code share a mask. ModelPath and MetaPath stay empty for channel masks.
        /// </summary>
        private static ClipMaskCacheKey BuildChannelClipMaskKey(
            XDCE_Image image,
            string imagePath,
            int width,
            int height,
            int wavelength,
            float threshold,
            int expansion,
            ushort blackPoint,
            ushort whitePoint,
            wvDisplayParam param)
        {
            return new ClipMaskCacheKey(
                Kind: "channel",
                Plate: image?.Parent?.PlateID ?? string.Empty,
                Well: image?.WellLabel ?? string.Empty,
                Fov: image?.FOV ?? -1,
                TimePoint: image?.TimeSeriesOrder ?? 1,
                Wavelength: image?.wavelength ?? wavelength,
                Width: width,
                Height: height,
                ThresholdCode: CoreLogicMath.DisplayThresholdToLeveled16(threshold),
                Expansion: expansion,
                BlackPoint: blackPoint,
                WhitePoint: whitePoint,
                ImagePath: NormalizeClipMaskPath(imagePath),
                ModelPath: string.Empty,
                MetaPath: string.Empty,
                ParamKey: param?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Same layout as the channel key with Kind "onnx", the ONNX threshold and expansion, and
        /// full model and metadata paths, so changing the model or its metadata file builds a new
        /// mask. For a null image the wavelength comes from the ONNX configuration, or -1 without
        /// one.
        /// </summary>
        private static ClipMaskCacheKey BuildOnnxClipMaskKey(
            XDCE_Image image,
            string imagePath,
            int width,
            int height,
            ClippingConfig config,
            ushort blackPoint,
            ushort whitePoint,
            wvDisplayParam param)
        {
            return new ClipMaskCacheKey(
                Kind: "onnx",
                Plate: image?.Parent?.PlateID ?? string.Empty,
                Well: image?.WellLabel ?? string.Empty,
                Fov: image?.FOV ?? -1,
                TimePoint: image?.TimeSeriesOrder ?? 1,
                Wavelength: image?.wavelength ?? config?.OnnxClip_WavelengthIndex ?? -1,
                Width: width,
                Height: height,
                ThresholdCode: config?.OnnxClip_Threshold ?? 0,
                Expansion: config?.OnnxClip_Expansion ?? 0,
                BlackPoint: blackPoint,
                WhitePoint: whitePoint,
                ImagePath: NormalizeClipMaskPath(imagePath),
                ModelPath: NormalizeClipMaskPath(config?.OnnxClip_ModelPath),
                MetaPath: NormalizeClipMaskPath(config?.OnnxClip_MetaPath),
                ParamKey: param?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Full paths make relative and absolute spellings of one file give the same key. Blank
        /// input becomes an empty string, and a path GetFullPath rejects is kept as given so key
        /// building does not throw.
        /// </summary>
        private static string NormalizeClipMaskPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Clears both static caches, empties the queue and replaces the caller's variable with a
        /// new ImageQueue through ref, disposes the folder's XDCE data when present, then asks
        /// CoreLogic to clear and collect. The generation-2 collection is optimized and
        /// non-blocking, so the runtime may decide not to run it at once.
        /// </summary>
        public static void GlobalClear(ref ImageQueue ImgQueue, INCELL_Folder IC_F = null)
        {
            ClearResolvedPathCache();
            ClearClipMaskCache();

            if (ImgQueue != null)
            {
                ImgQueue.Clear();
                GC.Collect(2, GCCollectionMode.Optimized, false);
                ImgQueue = new ImageQueue();
            }

            if (IC_F != null && IC_F.XDCE != null)
                IC_F.XDCE.Dispose(true);

            CoreLogic.GlobalClear();
            CoreLogic.ForceGarbageCollection();
        }

        /// <summary>
        /// Clamping the third value into the range of the other two gives the median, and each
        /// branch orders the bounds so Math.Clamp never receives a minimum above its maximum.
        /// Example: a=5, b=1, c=3 takes the else branch and Clamp(3, 1, 5) is 3; with c=7 it
        /// returns 5. When a equals b that value is returned.
        /// </summary>
        private static float MedianOfThree(float a, float b, float c)
        {
            if (a < b)
                return Math.Clamp(c, a, b); // Use Math.Clamp to find the median (middle value)
            else
                return Math.Clamp(c, b, a); // Use Math.Clamp to find the median (middle value)
        }

        /// <summary>
        /// Example: 1, 2 and 9 give median 2 and average 4, so 4 is returned. Because the result is
        /// the larger of the two, a high outlier can raise it but a low outlier can never pull it
        /// below the median.
        /// </summary>
        public static float CalculateRobustAverage(float v1, float v2, float v3, float maxRelativeDeviation = 0.1f)
        {
            // Calculate the median of the three values
            float median = MedianOfThree(v1, v2, v3);

            // Calculate the average of the three values
            float average = (v1 + v2 + v3) / 3f;

            // Return the maximum of the median and the average
            return Math.Max(median, average);
        }



        /// <summary>
        /// A null image gives a 10 by 10 black 8-bit three-channel Mat instead of null, so callers
        /// always get something drawable. The black point is fixed at 10 and the white point
        /// derived from brightness before the shared overload loads the file; load errors are
        /// thrown only when throwOnError is set.
        /// </summary>
        public static Mat GetAdjustedImageMat(XDCE_Image xI, float brightness, wvDisplayParam parameters = null, bool algorithmicBrightness = true, bool throwOnError = false)
        {
            if (xI == null)
                return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);

            ushort blackPoint = 10;
            // Example: brightness 4 gives 65535 / 4 = 16383.75, truncated to 16383; brightness 1
            // gives 65535.
            ushort whitePoint = (ushort)(65535f / Math.Max(0.0001f, brightness));
            return GetAdjustedImageMat((string)null, xI, blackPoint, whitePoint, parameters, algorithmicBrightness, throwOnError);
        }


        // New overload: primary, usable from other projects
        public static Mat GetAdjustedImageMat(XDCE_Image xI, ushort blackPoint, ushort whitePoint, wvDisplayParam parameters = null, bool nonAlgorithmicBrightness = true) => GetAdjustedImageMat(null, xI, blackPoint, whitePoint, parameters, nonAlgorithmicBrightness);

        /// <summary>
        /// Decodes the resolved file to a single-channel 16-bit Mat, clones it so the decoded Mat
        /// can be released by the using, and levels the clone in place through its data pointer.
        /// Any failure is traced and an empty Mat comes back, not the 10 by 10 placeholder the
        /// color loaders use, so callers must test Empty().
        /// </summary>
        public static unsafe Mat GetAdjustedImageGray16Mat(XDCE_Image xI, ushort blackPoint, ushort whitePoint)
        {
            if (xI == null)
                return new Mat();

            try
            {
                using Mat raw16 = CoreLogic.DecodeToGray16(new FileInfo(AdjustImagePath(xI)));
                Mat adjusted16 = raw16.Clone();
                CoreLogic.LevelingFast((ushort*)adjusted16.DataPointer, adjusted16.Width, adjusted16.Height, blackPoint, whitePoint);
                return adjusted16;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error: Unable to load 16-bit threshold image, FileName:"
                    + xI.FileName + ". " + e.Message);
                return new Mat();
            }
        }

        /// <summary><see cref="GetAdjustedImageGray16Mat(XDCE_Image, ushort, ushort)"/>, inverted when asked.</summary>
        public static Mat GetAdjustedImageGray16Mat(XDCE_Image xI, ushort blackPoint, ushort whitePoint, bool invert)
        {
            var mat = GetAdjustedImageGray16Mat(xI, blackPoint, whitePoint);
            // Inverts in place; on 16-bit data BitwiseNot turns v into 65535 − v, so 1000 becomes
            // 64535. An empty result from a failed load is passed through untouched.
            if (invert && !mat.Empty()) Cv2.BitwiseNot(mat, mat);
            return mat;
        }

        /// <summary>
        /// Each entry is given Size 1, so at most eight leveled images are held at once.
        /// </summary>
        private static readonly MemoryCache AdjustedGray16Cache = new(new MemoryCacheOptions { SizeLimit = 8 });

        /// <summary>
        /// <see cref="GetAdjustedImageGray16Mat"/>, inverted when asked, kept for the last few
        /// images and levels; each call returns a copy the caller owns.
        /// </summary>
        public static Mat GetCachedAdjustedImageGray16Mat(XDCE_Image xI, ushort blackPoint, ushort whitePoint, bool invert = false)
        {
            if (xI == null) return new Mat();
            // Keyed by the resolved path rather than the image object, so two objects pointing at
            // one file share an entry, while levels and the invert flag pick among versions of
            // that file.
            var key = (AdjustImagePath(xI), blackPoint, whitePoint, invert);
            // Eviction disposes a cached Mat on a pool thread (also right away when a full cache
            // rejects a new entry), so a hit is copied under the lock that eviction takes, and a
            // fresh load is copied before it goes into the cache.
            lock (AdjustedGray16Cache)
                if (AdjustedGray16Cache.TryGetValue(key, out Mat hit)) return hit.Clone();
            // Inversion happens before caching, so plain and inverted versions are separate
            // entries.
            Mat cached = GetAdjustedImageGray16Mat(xI, blackPoint, whitePoint, invert);
            // A failed load (empty Mat) is returned but not kept.
            if (cached.Empty()) return cached;
            Mat copy = cached.Clone();
            // The entry is committed when the using disposes it at the end of the method, after
            // the copy was taken. Two threads missing the same key may each load; the later commit
            // replaces the earlier Mat, and the replacement triggers the callback that disposes
            // it.
            using var entry = AdjustedGray16Cache.CreateEntry(key);
            entry.Size = 1;
            entry.Value = cached;
            entry.RegisterPostEvictionCallback((_, value, _, _) => { lock (AdjustedGray16Cache) (value as Mat)?.Dispose(); });
            return copy;
        }

        /// <summary><see cref="GetAdjustedImageMat(XDCE_Image, float, wvDisplayParam, bool, bool)"/>, inverted when asked.</summary>
        public static Mat GetAdjustedImageMat(XDCE_Image xI, float brightness, wvDisplayParam parameters, bool algorithmicBrightness, bool throwOnError, bool invert)
        {
            // An 8-bit result inverts as 255 − v. The 10 by 10 black placeholder for failures is
            // not empty, so it comes back inverted too, as white.
            var mat = GetAdjustedImageMat(xI, brightness, parameters, algorithmicBrightness, throwOnError);
            if (invert && mat != null && !mat.Empty()) Cv2.BitwiseNot(mat, mat);
            return mat;
        }

        // Copies one contiguous Gray16 buffer into a new Mat and levels it; the caller owns the returned Mat.
        internal static unsafe Mat CreateAdjustedImageGray16Mat(ushort[] pixels, int width, int height, ushort blackPoint, ushort whitePoint)
        {
            if (pixels is null)
                throw new ArgumentNullException(nameof(pixels));
            if (width <= 0)
                throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0)
                throw new ArgumentOutOfRangeException(nameof(height));

            // Checked arithmetic makes sizes whose product overflows int throw OverflowException
            // before anything is allocated. A source longer than width × height is accepted and
            // its extra pixels are ignored.
            int pixelCount = checked(width * height);
            if (pixels.Length < pixelCount)
                throw new ArgumentException("The source buffer is smaller than the requested image dimensions.", nameof(pixels));

            // A newly created Mat has continuous rows, so one block copy of width × height × 2
            // bytes fills it exactly; a 3 by 2 image copies 6 pixels, 12 bytes.
            var adjusted16 = new Mat(height, width, MatType.CV_16UC1);
            try
            {
                long byteCount = checked((long)pixelCount * sizeof(ushort));
                fixed (ushort* source = pixels)
                {
                    Buffer.MemoryCopy(source, (void*)adjusted16.DataPointer, byteCount, byteCount);
                }

                CoreLogic.LevelingFast((ushort*)adjusted16.DataPointer, width, height, blackPoint, whitePoint);
                return adjusted16;
            }
            catch
            {
                // Disposing before rethrowing keeps a failed copy or leveling from leaving native
                // memory behind; the caller sees the original exception.
                adjusted16.Dispose();
                throw;
            }
        }

        public static Mat GetAdjustedImageMat(string imagePath, XDCE_Image xI, float brightness, wvDisplayParam parameters = null, bool nonAlgorithmicBrightness = true)
        {
            // Proper conversion from brightness (0.3..5.0) to blackPoint/whitePoint
            ushort blackPoint = 10;
            // Example: brightness 5, the top of the range named above, gives 65535 / 5 = 13107;
            // brightness 1 gives 65535.
            ushort whitePoint = (ushort)(65535f / Math.Max(0.0001f, brightness));
            return GetAdjustedImageMat(imagePath, xI, blackPoint, whitePoint, parameters, nonAlgorithmicBrightness);
        }

        // Unified core implementation
        public static Mat GetAdjustedImageMat(string imagePath, XDCE_Image xI, ushort blackPoint, ushort whitePoint, wvDisplayParam parameters = null,  bool nonAlgorithmicBrightness = true, bool throwOnError = false)
        {
            if (xI == null)
                return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);

            try
            {
                FileInfo fi = new FileInfo(AdjustImagePath(xI));
                // Unified path: use CoreLogic.LoadImageMat with black/white
                var colorTuple = parameters != null ? ((float)parameters.c_B, (float)parameters.c_G, (float)parameters.c_R) : ((float, float, float)?)null;
                var newMat = CoreLogic.LoadImageMat(fi, blackPoint, whitePoint, nonAlgorithmicBrightness, xI.wavelength, colorTuple);
                return newMat.Item1;
            }
            catch (Exception e)
            {
                // With throwOnError the failure becomes an IOException naming the file and
                // wrapping the original; otherwise it is traced and the 10 by 10 black placeholder
                // is returned.
                if (throwOnError)
                    throw new IOException("Could not read image " + xI.FileName + ".", e);

                Trace.WriteLine("Error: Unable to adjust image, FileName:"
                    + xI.FileName + ". " + e.Message);
                return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);
            }
        }

        /// <summary>
        /// Matches a separator followed by "timepoint" and digits only as a whole segment: the
        /// lookahead needs another separator or the end of the string, so "timepoint3x" is left
        /// alone. Group 1 captures the separator so the replacement can put it back.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TimePointReg = new System.Text.RegularExpressions.Regex(
            @"([\\/])timepoint\d+(?=([\\/])|$)",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase
        );
        private const string TimePoint0 = "timepoint0";

        /// <summary>
        /// Rewrites every whole timepoint segment. Example: "D:\run\Timepoint7\A1.tif" with
        /// "timepoint0" becomes "D:\run\timepoint0\A1.tif". Blank input is returned as given.
        /// </summary>
        private static string ReplaceTimepointSegment(string path, string replacement)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            return TimePointReg.Replace(path, match => match.Groups[1].Value + replacement);
        }

        /// <summary>
        /// The substring tests also match longer names beginning with these, such as a separator
        /// followed by "XDCE_Info2". The final test catches a path that ends in one of the folder
        /// names with no separator before it, for example the bare name "XDCE_Info", after trailing
        /// separators are trimmed.
        /// </summary>
        private static bool ContainsXdceInfoSegment(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            return path.Contains("\\XDCE_Info", StringComparison.OrdinalIgnoreCase)
                || path.Contains($"/XDCE_Info", StringComparison.OrdinalIgnoreCase)
                || path.Contains("\\JDCE_Info", StringComparison.OrdinalIgnoreCase)
                || path.Contains($"/JDCE_Info", StringComparison.OrdinalIgnoreCase)
                || path.Contains("\\XDCEInfo", StringComparison.OrdinalIgnoreCase)
                || path.Contains($"/XDCEInfo", StringComparison.OrdinalIgnoreCase)
                || IsMetadataInfoFolder(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        }

        /// <summary>
        /// Removes every separator-plus-name occurrence, ignoring case. Example:
        /// "D:\p\XDCE_Info\A1.tif" becomes "D:\p\A1.tif". A name with no separator before it is not
        /// removed.
        /// </summary>
        private static string RemoveXdceInfoSegment(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            return path
                .Replace("\\XDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("/XDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("\\JDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("/JDCE_Info", "", StringComparison.OrdinalIgnoreCase)
                .Replace("\\XDCEInfo", "", StringComparison.OrdinalIgnoreCase)
                .Replace("/XDCEInfo", "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact, case-insensitive comparison of one folder name with the three info-folder
        /// spellings.
        /// </summary>
        private static bool IsMetadataInfoFolder(string folderName)
        {
            return folderName.Equals("XDCE_Info", StringComparison.OrdinalIgnoreCase)
                || folderName.Equals("JDCE_Info", StringComparison.OrdinalIgnoreCase)
                || folderName.Equals("XDCEInfo", StringComparison.OrdinalIgnoreCase);
        }


        private static string GetTimePointPath(XDCE_Image image)
        {
            // The expected path is the only candidate; time-series frames are not searched for in
            // other folders.
            string tpPath = ExpectedTimePointPath(image);

            if (File.Exists(tpPath))
                return tpPath;

            // Missing time-series frames are caught by AdjustImagePath, logged once,
            // and replaced with a safe fallback so rendering can continue.
            throw new FileNotFoundException("Time-series frame not found where its metadata places it.", tpPath);
        }

        /// <summary>
        /// Derives where a time-series frame should be from metadata alone, without touching the
        /// disk. Example: FullPath "D:\plate\Archive.zip\A1.tif" with TimeSeriesOrder 3 becomes
        /// "D:\plate\timepoint0\A1.tif" after the archive step and then
        /// "D:\plate\timepoint2\A1.tif", because TimeSeriesOrder counts from 1 while the folder
        /// numbers count from 0.
        /// </summary>
        private static string ExpectedTimePointPath(XDCE_Image image)
        {
            // Without FullPath the frame is the parent folder joined with FileName, preferring
            // ParentFolder.FullPath over Parent.FolderPath.
            string folderPath = image.FullPath ?? Path.Combine(image.Parent.ParentFolder.FullPath ?? image.Parent.FolderPath, image.FileName);

            // Default expected path. For new format (Archive.zip), metadata says timepoint0 on disk.
            string tpPath = folderPath;

            // For .archive.zip files, adjust path to look in timepoint0
            if (folderPath.Contains("Archive.zip", StringComparison.OrdinalIgnoreCase))
            {
                tpPath = folderPath.Replace("Archive.zip", TimePoint0, StringComparison.OrdinalIgnoreCase);
                // Any other timepoint segment is first reset to timepoint0, and trailing
                // separators are dropped.
                tpPath = ReplaceTimepointSegment(tpPath, TimePoint0).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            if (ContainsXdceInfoSegment(tpPath))
            {
                // Safety net for deduced image folders whose subfolder name contains XDCE_Info.
                tpPath = RemoveXdceInfoSegment(tpPath);
            }

            // Runs whether or not the archive step applied, so any path with a timepoint segment
            // is pointed at this frame's folder.
            if (TimePointReg.IsMatch(tpPath))
            {
                // Replace timepoint number for index matching
                tpPath = ReplaceTimepointSegment(tpPath, "timepoint" + (image.TimeSeriesOrder - 1).ToString());
            }

            return tpPath;
        }


        /// <summary>
        /// Resolving the path here may be the first resolution of this frame; if it fails, the path
        /// is recorded during this call and the check already returns true. The lookup matches
        /// because AdjustImagePath returns, caches and records the very same string.
        /// Non-time-series images are never reported missing.
        /// </summary>
        public static bool IsMissingTimeSeriesFrame(XDCE_Image image)
        {
            if (image == null || !image.IsTimeSeries)
                return false;

            string path = AdjustImagePath(image);
            return path != null && MissingTimeSeriesFramePaths.ContainsKey(path);
        }

        /// <summary>
        /// Returns the most recent timepoint image before the requested one that has an actual file
        /// on disk. The main caller will already know the image does not exist.
        /// </summary>
        public static XDCE_Image LatestUsableTimeSeriesFrame(XDCE_ImageGroup well, int fov, int wavelength, int beforeTimepoint)
        {
            if (well?.Images == null)
                return null;

            List<XDCE_Image> sameFieldChannel = new List<XDCE_Image>();
            foreach (XDCE_Image candidate in well.Images)
            {
                if (candidate == null)
                    continue;
                if (candidate.FOV != fov)
                    continue;
                if (candidate.wavelength != wavelength)
                    continue;
                if (candidate.TimeSeriesOrder >= beforeTimepoint)
                    continue;
                sameFieldChannel.Add(candidate);
            }
            if (sameFieldChannel.Count == 0)
                return null;

            // Walk timepoints in descending order
            sameFieldChannel.Sort((a, b) => b.TimeSeriesOrder.CompareTo(a.TimeSeriesOrder));
            foreach (XDCE_Image c in sameFieldChannel)
            {
                // Skip known-missing frames
                if (IsMissingTimeSeriesFrame(c))
                    continue;

                return c;
            }
            return null;
        }

        /// <summary>
        /// Chooses the string recorded for a missing frame: the metadata FullPath for vendor plates
        /// and image-folder metadata, otherwise the expected timepoint path. If building that
        /// throws, a name under the system temp folder is used so a path is still returned.
        /// </summary>
        private static string MissingTimeSeriesFramePath(XDCE_Image image)
        {
            try
            {
                if ((image.Parent?.IsVendorPlate ?? false) || UsesImageFolderMetadata(image))
                    return image.FullPath;

                return ExpectedTimePointPath(image);
            }
            catch (Exception)
            {
                return Path.Combine(Path.GetTempPath(), "FIVTools_missing_" + (TryGetImageFileName(image) ?? "image.tif"));
            }
        }

        /// <summary>
        /// Probes timepoint0 and then the folder itself, first on the metadata folder and again
        /// with info segments removed. Then it takes the first subfolder named like "*.tif" within
        /// three levels, joined with the file name without checking that the file exists. For an
        /// archive.zip path it last returns the timepoint0 rewrite if it exists, else that path's
        /// parent folder, so this method can return a folder. Otherwise it throws, and
        /// AdjustImagePathCore turns that into a fallback path.
        /// </summary>
        private static string GetNewFormatPath(XDCE_Image image)
        {
            string folderPath = image.Parent.ParentFolder?.FullPath
                ?? image.Parent.FolderPath
                ?? image.Parent.FilePath;

            string basePath = folderPath;
            string originalBasePath = basePath;

            // Throws InvalidOperationException when no folder is known; AdjustImagePathCore
            // catches it like any other failure.
            if (string.IsNullOrWhiteSpace(basePath))
                throw new InvalidOperationException($"No valid folder path found for {image.FileName}");

            var timepoint = Path.Combine(basePath, TimePoint0, image.FileName);
            if (File.Exists(timepoint))
                return timepoint;

            var direct = Path.Combine(basePath, image.FileName);
            if (File.Exists(direct))
                return direct;

            // The second pass repeats both probes on the folder with XDCE_Info-style segments
            // removed.
            basePath = RemoveXdceInfoSegment(basePath);

            timepoint = Path.Combine(basePath, TimePoint0, image.FileName);
            if (File.Exists(timepoint))
                return timepoint;

            direct = Path.Combine(basePath, image.FileName);
            if (File.Exists(direct))
                return direct;


            // EnumerateDirectories with "*.tif" matches folder names, not files, and
            // QuickEnumeration lets the search descend up to three levels.
            var subfolder = Directory.EnumerateDirectories(basePath, "*.tif", QuickEnumeration).FirstOrDefault();
            if (!string.IsNullOrEmpty(subfolder))
                return Path.Combine(subfolder, image.FileName);

            if (originalBasePath.Contains("Archive.zip", StringComparison.OrdinalIgnoreCase))
            {
                // Case-insensitive replacement, so "Archive.zip" matches as well.
                originalBasePath = originalBasePath.Replace("archive.zip", TimePoint0, StringComparison.OrdinalIgnoreCase);

                if (Path.Exists(originalBasePath))
                    return originalBasePath;

                // Directory.GetParent gives the folder that would contain the rewritten path.
                return Directory.GetParent(originalBasePath).FullName;
            }

            throw new FileNotFoundException("File Not Found in New Format");
        }

        /// <summary>
        /// Ordered probe for images whose metadata gives a FullPath, using only the file-name part
        /// of FileName. HybridCache is asked first for the full path and then for the parent folder
        /// and file name; then FullPath is checked on disk; then TryResolveFromBaseFolder runs on
        /// the folder, timepoint folder, parent folder and metadata location in turn; then FullPath
        /// is retried with info, archive.zip or Archive segments stripped. The first hit wins, so
        /// reordering these blocks changes which copy of a duplicated file is found.
        /// </summary>
        private static string GetResolvedImagePath(XDCE_Image image)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));

            string adjustedFileName = CrossPlatformFileName(image.FileName);
            if (string.IsNullOrWhiteSpace(adjustedFileName))
                throw new FileNotFoundException("Image filename was empty.");

            string fullPath = image.FullPath;
            // A HybridCache hit is returned here without a File.Exists check by this method.
            if (HybridCache.TryResolveCachedFullPath(fullPath, out string cachedFullPath))
                return cachedFullPath;

            // Preference order for the cached parent lookup: timepoint folder, parent folder,
            // group folder, then metadata file path.
            string parentFolder = image.Parent?.ParentFolder?.timePointFullPath ?? image.Parent?.ParentFolder?.FullPath
                ?? image.Parent?.FolderPath ?? image.Parent?.FilePath;
            if (HybridCache.TryResolveCachedImagePath(parentFolder, adjustedFileName, out string cachedParentPath))
                return cachedParentPath;

            if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath))
            {
                return fullPath;
            }

            string parentFolder0 = image.Parent?.FolderPath;
            if (!string.IsNullOrWhiteSpace(parentFolder0))
            {
                var parentResolved = TryResolveFromBaseFolder(parentFolder0, adjustedFileName);
                if (parentResolved != null)
                    return parentResolved;
            }

            string parentFolder1 = image.Parent?.ParentFolder?.timePointFullPath;
            if (!string.IsNullOrWhiteSpace(parentFolder1))
            {
                var parentResolved = TryResolveFromBaseFolder(parentFolder1, adjustedFileName);
                if (parentResolved != null)
                    return parentResolved;
            }

            string parentFolder2 = image.Parent?.ParentFolder?.FullPath;
            if (!string.IsNullOrWhiteSpace(parentFolder2))
            {
                var parentResolved = TryResolveFromBaseFolder(parentFolder2, adjustedFileName);
                if (parentResolved != null)
                    return parentResolved;
            }

            var filePath = image.Parent?.FilePath;
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                string extension = Path.GetExtension(filePath);
                // A metadata file path (.xdce, .jdce or a vendor metadata file) stands for its
                // folder; any other value is treated as a folder.
                string baseFolder = extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase)
                    || VendorPlateMetadata.IsVendorMetadataFile(filePath)
                    ? Path.GetDirectoryName(filePath)
                    : filePath;

                if (!string.IsNullOrWhiteSpace(baseFolder))
                {
                    var parentResolved = TryResolveFromBaseFolder(baseFolder, adjustedFileName);
                    if (parentResolved != null)
                        return parentResolved;
                }
            }

            // For a FullPath under an info folder the file is searched in the folder without those
            // segments; "D:\p\XDCE_Info\A1.tif" searches "D:\p" and "D:\p\timepoint0".
            if (!string.IsNullOrWhiteSpace(fullPath) && ContainsXdceInfoSegment(fullPath))
            {
                string folderPath = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    folderPath = RemoveXdceInfoSegment(folderPath);

                    var parentResolved = TryResolveFromBaseFolder(folderPath, adjustedFileName);
                    if (parentResolved != null)
                        return parentResolved;
                }
            }


            if (!string.IsNullOrWhiteSpace(fullPath) && fullPath.Contains("archive.zip", StringComparison.OrdinalIgnoreCase))
            {
                string folderPath = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    // Strips an archive.zip segment from the folder, so the folder of
                    // "D:\p\archive.zip\A1.tif" becomes "D:\p".
                    folderPath = folderPath.Replace("\\archive.zip", "", StringComparison.OrdinalIgnoreCase);
                    folderPath = folderPath.Replace("/archive.zip", "", StringComparison.OrdinalIgnoreCase);
                    var parentResolved = TryResolveFromBaseFolder(folderPath, adjustedFileName);
                    if (parentResolved != null)
                        return parentResolved;
                }
            }

            // "Archive" also matches "archive.zip", so this block runs when the previous one found
            // nothing as well. Example: "D:\p\Archive\A1.tif" becomes "D:\p\A1.tif", tried as a
            // file and then through its folder.
            if (!string.IsNullOrWhiteSpace(fullPath) && fullPath.Contains("Archive", StringComparison.OrdinalIgnoreCase))
            {
                string folderPath = fullPath
                    .Replace(@"\Archive\", @"\", StringComparison.OrdinalIgnoreCase)
                    .Replace(@"/Archive/", @"/", StringComparison.OrdinalIgnoreCase)
                    .Replace(@"//Archive", "", StringComparison.OrdinalIgnoreCase);

                if (File.Exists(folderPath))
                    return folderPath;

                folderPath = Path.GetDirectoryName(folderPath);
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    var parentResolved = TryResolveFromBaseFolder(folderPath, adjustedFileName);
                    if (parentResolved != null)
                        return parentResolved;
                }
            }

            // The message lists the inputs that were tried; AdjustImagePathCore writes it to its
            // log.
            throw new FileNotFoundException(
                $"Image file not found. FileName={adjustedFileName}, FullPath={fullPath}, ParentFolder={parentFolder0}, MetadataPath={filePath}");
        }

        /// <summary>
        /// After the HybridCache check, tries at most two folders: the base and its timepoint0
        /// child, or, when the base already is timepoint0, the base and its parent. Example: "D:\p"
        /// tries "D:\p\A1.tif" then "D:\p\timepoint0\A1.tif"; "D:\p\timepoint0" tries that folder
        /// then "D:\p". Returns null rather than throwing when nothing matches.
        /// </summary>
        private static string TryResolveFromBaseFolder(string baseFolder, string fileName)
        {
            if (string.IsNullOrWhiteSpace(baseFolder) || string.IsNullOrWhiteSpace(fileName))
                return null;

            fileName = CrossPlatformFileName(fileName);

            if (HybridCache.TryResolveCachedImagePath(baseFolder, fileName, out string cachedPath))
                return cachedPath;

            // A metadata file passed as the base is replaced by the folder holding it.
            string extension = Path.GetExtension(baseFolder);
            if (extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase)
                || VendorPlateMetadata.IsVendorMetadataFile(baseFolder))
            {
                baseFolder = Path.GetDirectoryName(baseFolder);
                if (string.IsNullOrWhiteSpace(baseFolder))
                    return null;
            }

            var direct = TryFindFile(baseFolder, fileName);
            if (direct != null)
                return direct;

            if (!Path.GetFileName(baseFolder).Equals(TimePoint0, StringComparison.OrdinalIgnoreCase))
            {
                var timePointFolder = Path.Combine(baseFolder, TimePoint0);
                var timePoint = TryFindFile(timePointFolder, fileName);
                if (timePoint != null)
                    return timePoint;
            }

            if (Path.GetFileName(baseFolder).Equals(TimePoint0, StringComparison.OrdinalIgnoreCase))
            {
                var parent = Directory.GetParent(baseFolder);
                if (parent != null)
                {
                    var parentDirect = TryFindFile(parent.FullName, fileName);
                    if (parentDirect != null)
                        return parentDirect;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the exact path first; if it is absent, lists the folder's top-level files and
        /// compares names ignoring case, which finds a file whose stored casing differs on a
        /// case-sensitive file system. The path returned is the one found on disk, and enumeration
        /// errors are traced and give null.
        /// </summary>
        private static string TryFindFile(string folder, string fileName)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(fileName))
                return null;

            string direct = Path.Combine(folder, fileName);
            if (File.Exists(direct))
                return direct;

            // Skips enumeration for a folder that does not exist; the catch below covers one
            // removed in between.
            if (!Directory.Exists(folder))
                return null;

            try
            {
                foreach (string candidate in Directory.EnumerateFiles(folder, "*"))
                {
                    if (string.Equals(CrossPlatformFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
            }
            catch (DirectoryNotFoundException)
            {
                // The folder vanished between the Directory.Exists check and the enumeration.
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.WriteLine($"Unable to enumerate image folder '{folder}': {e.Message}");
            }
            catch (IOException e)
            {
                Trace.WriteLine($"Unable to enumerate image folder '{folder}': {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Trims spaces and surrounding double quotes, then cuts after the last backslash or slash
        /// whatever the platform, so Windows-style names also resolve on other systems. Example: a
        /// quoted C:\data\A1.tif gives A1.tif. With no separator, or one at the very end,
        /// Path.GetFileName decides the result.
        /// </summary>
        private static string CrossPlatformFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            string trimmed = path.Trim().Trim('"');
            int lastSeparator = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            if (lastSeparator < 0 || lastSeparator >= trimmed.Length - 1)
                return Path.GetFileName(trimmed);

            return trimmed[(lastSeparator + 1)..];
        }


        private static string GetOldFormatPath(XDCE_Image image)
        {
            return GetResolvedImagePath(image);
        }





        /// <summary>
        /// Builds a plausible location without checking the disk; AdjustImagePathCore uses it when
        /// resolution fails for a non-time-series image. Example: metadata file "D:\p\plate.xdce"
        /// and A1.tif give "D:\p\timepoint0\A1.tif". A null image, blank file name or no usable
        /// parent folder lead to the system temp folder instead.
        /// </summary>
        private static string GetFallbackImagePath(XDCE_Image image)
        {
            if (image == null)
                return Path.Combine(Path.GetTempPath(), "FIVTools_missing_image.tif");

            string fileName = TryGetImageFileName(image);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "FIVTools_missing_image.tif";

            string parentFolder = image.Parent?.ParentFolder?.FullPath
                ?? image.Parent?.FolderPath
                ?? image.Parent?.FilePath;

            if (string.IsNullOrWhiteSpace(parentFolder))
                return Path.Combine(Path.GetTempPath(), fileName);

            string extension = Path.GetExtension(parentFolder);
            if (extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase)
                || VendorPlateMetadata.IsVendorMetadataFile(parentFolder))
            {
                parentFolder = Path.GetDirectoryName(parentFolder);
            }

            if (string.IsNullOrWhiteSpace(parentFolder))
                return Path.Combine(Path.GetTempPath(), fileName);

            if (ContainsXdceInfoSegment(parentFolder))
                parentFolder = RemoveXdceInfoSegment(parentFolder);

            // The result always ends in a timepoint0 folder, added only when the folder is not
            // already named so.
            if (!Path.GetFileName(parentFolder).Equals(TimePoint0, StringComparison.OrdinalIgnoreCase))
                parentFolder = Path.Combine(parentFolder, TimePoint0);

            return Path.Combine(parentFolder, fileName);
        }

        /// <summary>
        /// One-line description for the resolution log; a null image gives fixed text instead of
        /// throwing.
        /// </summary>
        private static string DescribeImageLocation(XDCE_Image image)
        {
            if (image == null)
                return "Image was null";

            return $"InitialDirectory: {image.Parent?.ParentFolder?.FullPath ?? image.Parent?.FolderPath ?? image.Parent?.FilePath}, "
                + $"IsTimeSeries: {image.IsTimeSeries}, FileName: {TryGetImageFileName(image)}";
        }

        /// <summary>
        /// Any exception while reading FileName is traced and turned into null, so logging and key
        /// building carry on.
        /// </summary>
        private static string TryGetImageFileName(XDCE_Image image)
        {
            try
            {
                return CrossPlatformFileName(image?.FileName);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Unable to read metadata image filename: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Waits for every AdjustImagePath call in flight, then blocks new ones until both path
        /// caches are empty. The generation is raised first so no result computed before the clear
        /// can be stored after it.
        /// </summary>
        public static void ClearResolvedPathCache()
        {
            ResolvedImagePathCacheLock.EnterWriteLock();
            try
            {
                Interlocked.Increment(ref ResolvedImagePathCacheGeneration);
                ResolvedImagePathCache.Clear();
                MissingTimeSeriesFramePaths.Clear();
            }
            finally
            {
                ResolvedImagePathCacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Double-checked: the flag is read outside the lock for speed and again inside, so
        /// InitGlobalExceptionHandlers runs once and then the flag is false. Setting
        /// InitializeExceptoinHandlers to false beforehand skips it.
        /// </summary>
        private static void EnsureExceptionHandlersInitialized()
        {
            if (!InitializeExceptoinHandlers)
                return;

            lock(lockObj)
            {
                if (!InitializeExceptoinHandlers)
                    return;

                ExceptionHelper.InitGlobalExceptionHandlers();
                InitializeExceptoinHandlers = false;
            }
        }

        private static object lockObj = new object();
        public static bool InitializeExceptoinHandlers = true;
        /// <summary>
        /// Joins every input that can change the resolved path, so a change to any of them gives a
        /// new key. Shape example: "True|3|2|1|A1.tif|" followed by the five paths, with empty text
        /// for nulls.
        /// </summary>
        private static string GetResolvedPathCacheKey(XDCE_Image image)
        {
            if (image == null)
                return null;

            return string.Join(
                "|",
                image.IsTimeSeries,
                image.TimeSeriesOrder,
                image.FOV,
                image.wavelength,
                TryGetImageFileName(image) ?? "",
                image.FullPath ?? "",
                image.Parent?.ParentFolder?.FullPath ?? "",
                image.Parent?.ParentFolder?.timePointFullPath ?? "",
                image.Parent?.FolderPath ?? "",
                image.Parent?.FilePath ?? "");
        }

        public static string AdjustImagePath(XDCE_Image image)
        {
            // The path cache is invalidated by ImageFolderChanged under a write lock.
            // Holding the read lock makes the check and the cache write atomic.
            ResolvedImagePathCacheLock.EnterReadLock();
            try
            {
                return AdjustImagePathCore(image);
            }
            finally
            {
                ResolvedImagePathCacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Checks the cache, then picks one resolver. Failures never reach the caller: time-series
        /// failures are recorded as missing and return their expected path, others return
        /// GetFallbackImagePath, and both are cached like successes, so a file that appears later
        /// is found only after the cache is cleared.
        /// </summary>
        private static string AdjustImagePathCore(XDCE_Image image)
        {
            string resolvedPathCacheKey = null;
            int resolvedPathCacheGeneration = 0;

            try
            {
                // Read before any work so a clear during this resolution can be detected when the
                // result is stored.
                resolvedPathCacheGeneration = Volatile.Read(ref ResolvedImagePathCacheGeneration);
                resolvedPathCacheKey = GetResolvedPathCacheKey(image);
                if (resolvedPathCacheKey != null && ResolvedImagePathCache.TryGetValue(resolvedPathCacheKey, out string cachedPath))
                    return cachedPath;

                // Exception handlers are set up on the first resolution that misses the cache.
                EnsureExceptionHandlersInitialized();


                string result;
                // Checked first, so vendor plates with time series or a subfolder take their
                // FullPath only and never go through the timepoint rewrite or any folder search.
                if ((image.IsTimeSeries || image.SubFolder.Length > 0) && image.Parent?.IsVendorPlate == true)
                {
                    result = GetVendorImagePath(image);
                }
                // If is time-series, it is Screening Well
                else if (image.IsTimeSeries && !UsesImageFolderMetadata(image))
                {
                    result = GetTimePointPath(image);
                }
                // Else if FullPath is not given, use the New Format
                else if (string.IsNullOrWhiteSpace(image.FullPath))
                {
                    result = GetNewFormatPath(image);
                }
                else
                {
                    result = GetOldFormatPath(image);
                }

                // Only cache results computed under the current cache generation.
                if (resolvedPathCacheKey != null
                    && resolvedPathCacheGeneration == Volatile.Read(ref ResolvedImagePathCacheGeneration))
                {
                    ResolvedImagePathCache[resolvedPathCacheKey] = result;
                }

                return result;
            }
            catch (Exception e) when (image?.IsTimeSeries == true)
            {
                // The same string is recorded, cached and returned, which is what lets
                // IsMissingTimeSeriesFrame find it later.
                var missingPath = MissingTimeSeriesFramePath(image);
                MissingTimeSeriesFramePaths[missingPath] = 0;
                // Appends to a log file in the system temp folder with the error, image location
                // and expected path.
                FileHandler.SafelyWrite(
                    Path.Combine(Path.GetTempPath(), "FIVTools_AdjustImagePath.log"),
                    $"Missing time-series frame: {e.Message}, {DescribeImageLocation(image)}, T{image.TimeSeriesOrder}, ExpectedPath: {missingPath}{Environment.NewLine}");
                Trace.WriteLine($"AdjustImagePath: time-series frame T{image.TimeSeriesOrder} missing at {missingPath}");

                if (resolvedPathCacheKey != null && resolvedPathCacheGeneration == Volatile.Read(ref ResolvedImagePathCacheGeneration))
                {
                    ResolvedImagePathCache[resolvedPathCacheKey] = missingPath;
                }

                return missingPath;
            }
            catch (Exception e)
            {
                var fallbackPath = GetFallbackImagePath(image);
                FileHandler.SafelyWrite(
                    Path.Combine(Path.GetTempPath(), "FIVTools_AdjustImagePath.log"),
                    $"Exception: {e.Message}, {DescribeImageLocation(image)}, FallbackPath: {fallbackPath}, Stack Trace: {e.StackTrace}{Environment.NewLine}");
                Trace.WriteLine("AdjustImagePath failed: " + e.Message + ". Falling back to " + fallbackPath);

                if (resolvedPathCacheKey != null
                    && resolvedPathCacheGeneration == Volatile.Read(ref ResolvedImagePathCacheGeneration))
                {
                    ResolvedImagePathCache[resolvedPathCacheKey] = fallbackPath;
                }

                return fallbackPath;
            }
        }

        /// <summary>
        /// Vendor images come only from FullPath, via HybridCache or the disk; a miss throws and
        /// AdjustImagePathCore turns it into a missing-frame or fallback path.
        /// </summary>
        private static string GetVendorImagePath(XDCE_Image image)
        {
            string path = image.FullPath;
            if (HybridCache.TryResolveCachedFullPath(path, out string cachedPath))
                return cachedPath;

            if (File.Exists(path))
                return path;

            throw new FileNotFoundException("Vendor plate image not found.", path);
        }

        /// <summary>
        /// True when the parent's metadata file is a format ImageFolderMetadata supports; such
        /// time-series images skip the timepoint rewrite and take the non-time-series branches.
        /// </summary>
        private static bool UsesImageFolderMetadata(XDCE_Image image)
        {
            var metadataPath = image?.Parent?.FilePath;
            return !string.IsNullOrWhiteSpace(metadataPath)
                && ImageFolderMetadata.IsSupportedMetadataFile(metadataPath);
        }

        // Pre-computed allowed chars — frozen for fastest possible span membership checks
        public static readonly FrozenSet<char> Allowed = FrozenSet.Create('0', ' ', '_', ',', '.', '1', '2', '3', '4', '5', '6', '7', '8', '9', '/');

        // Stack buffer size for the filtered input
        const int MaxAllowedLength = 14; // "say 0.823/100"

        /// <summary>
        /// Determines whether you need to calculate brightness algorithmically or can just set auto.
        /// Returns the moment a brightness value below 1.0f is detected — in practice this short-circuits
        /// on the very first characters of every real-world input, since they all represent brightness < 1.
        /// </summary>
        public static bool NeedsAlgorithmicBrightness(string brightness)
        {
            // 1. Zero-alloc power: AsSpan().Trim() returns a ReadOnlySpan over the original string — no copy
            ReadOnlySpan<char> span = brightness.AsSpan().Trim();

            // Quick bail: anything longer than any possible valid short value can't be < 1.0f
            if (span.Length > MaxAllowedLength)
                return true;

            // 2. Filter into a stack-allocated char array — zero heap allocation.
            //    Only chars that pass Allowed are kept in the same order.
            Span<char> filtered = stackalloc char[MaxAllowedLength];
            int filteredLen = 0;
            // An index into the filtered output, not the input, so dropped commas and underscores
            // before the slash do not shift it.
            int firstSlash = -1;  // position of the first '/' in the filtered output, -1 if none

            for (int i = 0; i < span.Length; i++)
            {
                // Commas and underscores are dropped rather than kept as separators, so "1,000"
                // parses as 1000 and "0,5" as 5.
                char c = span[i];
                // Fast rejection: ',' and '_' are always filtered out.
                // FrozenSet<char> lookup handles everything else.
                if (c == ',' || c == '_')
                    continue;

                // Any character outside Allowed, such as a minus sign or a letter, ends the scan
                // with true; "auto" stops at 'a'.
                if (!Allowed.Contains(c))
                    return true;

                // Input length was capped at MaxAllowedLength and skipped characters only shorten
                // the output, so this write stays inside the 14-character buffer.
                filtered[filteredLen] = c;

                if (c == '/')
                {
                    // A second slash gives true at once.
                    if (firstSlash >= 0)
                        return true;  // multiple slashes are always unrecognized
                    firstSlash = filteredLen;
                }

                filteredLen++;
            }

            // Single values give false below 1 and true otherwise: "0.5" gives false, "7" and "1"
            // give true. Null or blank input trims to nothing, fails to parse and gives true.
            var cleaned = filtered[..filteredLen];

            // 3. Branch on presence of slash — the only structural difference between the two formats
            if (firstSlash < 0)
            {
                // Single-value format: "0.805" → brightness = 1/0.805 ≈ 1.24 < 1.0? No → returns false
                // ("7" → 1/7 ≈ 0.14 < 1 → returns true)
                return !(float.TryParse(cleaned, out float value) && value < 1.0f);
            }

            // Ratio format: "-15.000/100" → 100/15 ≈ 6.67 > 1
            if (firstSlash == 0 || firstSlash == cleaned.Length - 1)
                return true;

            // Ratios give true below 1 and false at 1 or more: "1/2" gives true, "3/2" false. A
            // zero denominator yields infinity or NaN, neither below 1, so "1/0" gives false. A
            // slash at either end, or a side that does not parse, gives true.
            if (float.TryParse(cleaned[..firstSlash], out float num)
                && float.TryParse(cleaned[(firstSlash + 1)..], out float den))
            {
                // num/den ≥ 1 is the only result we actually need — short-circuit the non-algo path
                return num / den < 1.0f;
            }

            return true;
        }


        /// <summary>
        /// Uses ONNX to determine Clipping Areas if configured in channel settings
        /// </summary>
        public static byte[] TryRunOnnxMask(XDCE_ImageGroup well, XDCE_Image xI, wvDisplayParams currentWvParams, ClippingConfig cfg, float nonAlgorithmicBrightness, int outputWidth, int outputHeight, Microsoft.ML.OnnxRuntime.InferenceSession onnxSession = null)
        {
            // Load an adjusted image for the configured wavelength and run the model on it,
            // returning the resulting mask (or null).
            var targetField = well.GetField(xI.FOV, (short)cfg.OnnxClip_WavelengthIndex, xI.TimeSeriesOrder);


            // The model runs on the image of the configured ONNX wavelength at xI's field and
            // timepoint, leveled with that channel's own display settings, not on xI itself; the
            // first parameter with that wavelength index is used.
            var targetParam = currentWvParams.List.FirstOrDefault(w => w.wvIdx == cfg.OnnxClip_WavelengthIndex);
            if (targetField == null || targetParam == null)
                return null;

            // Example: Brightness_Low 100 and Brightness 2 give levels 100 and 32767.
            ushort blackPoint = (ushort)targetParam.Brightness_Low;
            ushort whitePoint = (ushort)(65535f / Math.Max(0.0001f, targetParam.Brightness));

            // Disposed when the method returns, so the runner can use it only during the call.
            using var onnxMat = GetAdjustedImageMat(targetField, blackPoint, whitePoint, targetParam);

            if (onnxMat is null || onnxMat.Empty())
                return null;

            // A session passed in is reused; without one the model path is passed instead. Either
            // way the mask is requested at outputWidth by outputHeight.
            if (onnxSession is not null)
            {
                return VelveRia.SimpleOnnxRunner.RunToMask(onnxMat, onnxSession, cfg.OnnxClip_MetaPath, cfg.OnnxClip_Threshold, outputWidth, outputHeight);
            }

            return VelveRia.SimpleOnnxRunner.RunToMask(onnxMat, cfg.OnnxClip_MetaPath, cfg.OnnxClip_ModelPath, cfg.OnnxClip_Threshold, outputWidth, outputHeight);
        }

        #region Combined Color Map
        /// <summary>
        /// Algorithmic equivelant of Olympus BMP
        /// </summary>
        /// <param name="nonAlgorithmicBrightness"><see cref="NeedsAlgorithmicBrightness(string)"/></param>
        public static Mat CombinedBMAPMat (XDCE_Image xI, wvDisplayParams currentWVParams, ref byte[] onnxMask, XDCE_ImageGroup well = null, float randomizeStretchMin = 1, string colorCalcTypeSz = "Add", bool nonAlgorithmicBrightness = true, Action<string, TimeSpan> profiler = null)
        {
            // Starts empty so the finally loop has nothing to dispose after an early return or an
            // exception before rendering.
            Mat[] mats = Array.Empty<Mat>();
            Mat finalMat = null;
            bool returningFinalMat = false;

            try
            {
                long colorCalcStart = ProfileStart(profiler);
                var channelColorCalculationType = ColorMatrix.GetColorCalcFromString(colorCalcTypeSz);
                ProfileStop(profiler, "SharedUtils color calc", colorCalcStart);

                long wellStart = ProfileStart(profiler);
                // For time-series images a passed well is ignored and the well is looked up by
                // label in xI's parent.
                if (well == null || xI.IsTimeSeries)
                    well = xI.Parent.Wells[xI.WellLabel];
                ProfileStop(profiler, "SharedUtils resolve well", wellStart);

                long channelMapStart = ProfileStart(profiler);
                var pairs = currentWVParams.Actives;
                // No active channels gives the 10 by 10 black placeholder.
                if (pairs.Count == 0)
                {
                    return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);
                }

                var perChannelSet = PerChannelSet_PerWVP(xI, currentWVParams, well);
                // For time series, a channel whose frame is absent or known missing is replaced by
                // its latest earlier usable frame, and a channel with none is dropped; only when
                // every channel is dropped does the placeholder come back. Example: channels A and
                // B at timepoint 4 with B's file missing blend A at 4 with B at 3.
                if (xI.IsTimeSeries)
                {
                    var availableParams = new List<wvDisplayParam>(pairs.Count);
                    for (int paramIndex = 0; paramIndex < pairs.Count; paramIndex++)
                    {
                        wvDisplayParam wvParam = pairs[paramIndex];
                        XDCE_Image image = perChannelSet[wvParam];
                        if (image == null || IsMissingTimeSeriesFrame(image))
                        {
                            image = LatestUsableTimeSeriesFrame(well, xI.FOV, wvParam.wvIdx, xI.TimeSeriesOrder);
                            perChannelSet[wvParam] = image;
                        }
                        if (image != null)
                            availableParams.Add(wvParam);
                    }
                    if (availableParams.Count == 0)
                    {
                        return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);
                    }
                    // From here on only channels that have an image take part.
                    pairs = availableParams;
                }

                // Workers read channel images by index from this array rather than from the
                // dictionary.
                var channelImages = new XDCE_Image[pairs.Count];
                for (int i = 0; i < pairs.Count; i++)
                    channelImages[i] = perChannelSet[pairs[i]];
                ProfileStop(profiler, "SharedUtils channel map", channelMapStart);

                mats = new Mat[pairs.Count];

                if (ShouldParallelizeChannelRender(pairs.Count))
                {
                    // Each iteration writes only its own mats slot. The gate is taken inside every
                    // iteration, limiting renders across all concurrent calls, and released in
                    // finally so a throwing render does not hold a slot. A worker exception
                    // surfaces as an AggregateException, caught below.
                    Parallel.For(0, pairs.Count, ChannelRenderParallelOptions, i =>
                    {
                        ChannelRenderGate.Wait();
                        try
                        {
                            mats[i] = RenderChannelMat(
                                channelImages[i],
                                pairs[i],
                                randomizeStretchMin,
                                nonAlgorithmicBrightness,
                                profiler);
                        }
                        finally
                        {
                            ChannelRenderGate.Release();
                        }
                    });
                }
                else
                {
                    for (int i = 0; i < pairs.Count; i++)
                    {
                        mats[i] = RenderChannelMat(
                            channelImages[i],
                            pairs[i],
                            randomizeStretchMin,
                            nonAlgorithmicBrightness,
                            profiler);
                    }
                }


                // A null or empty channel Mat makes the whole render the placeholder instead of a
                // partial blend.
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] is null || mats[i].Empty())
                        return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);
                }

                // Channels are brought to the first channel's size before blending.
                NormalizeBlendMatSizes(mats);

                // Combine channels per requested method (use CoreLogic high-performance ops)
                finalMat = mats[0];
                long blendStart = ProfileStart(profiler);
                // Blends in channel order: each next channel is combined with the running result,
                // so for a calculation type whose result depends on operand order, the order of
                // Actives matters.
                for (int i = 1; i < mats.Length; i++)
                {
                    finalMat = CoreLogic.ArithmeticBlend(mats[i], finalMat, channelColorCalculationType);
                }
                ProfileStop(profiler, "CoreLogic ArithmeticBlend", blendStart);

                long clipStart = ProfileStart(profiler);
                // ClipChannels works on finalMat in place and returns it; when ONNX clipping built
                // a mask for a null onnxMask, the mask is written back to the caller's variable
                // for reuse on the next render.
                finalMat = ClipChannels(finalMat, currentWVParams, well, xI, ref onnxMask);
                ProfileStop(profiler, "SharedUtils ClipChannels", clipStart);
                // Set only after clipping succeeded, telling the finally block to keep finalMat.
                returningFinalMat = true;

                return finalMat;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);

                // Any exception, including one from the parallel renders, is traced and turned
                // into the placeholder; the finally still disposes every channel Mat.
                return new Mat(10, 10, MatType.CV_8UC3, Scalar.Black);
            }
            finally
            {
                // Disposes every channel Mat except the one returned. With a single channel
                // finalMat is mats[0], so it survives; after an exception or placeholder return
                // all are disposed.
                foreach (Mat mat in mats)
                {
                    if (!returningFinalMat || !ReferenceEquals(mat, finalMat))
                        mat?.Dispose();
                }
            }
        }

        /// <summary>
        /// Example: a 1024 by 1024 first channel and a 512 by 512 second give the second a linear
        /// upscale to 1024 by 1024; the original is disposed and its slot replaced. Null, empty or
        /// already matching Mats are left alone.
        /// </summary>
        private static void NormalizeBlendMatSizes(Mat[] mats)
        {
            if (mats is null || mats.Length < 2 || mats[0] is null || mats[0].Empty())
                return;

            Size targetSize = mats[0].Size();
            for (int i = 1; i < mats.Length; i++)
            {
                Mat mat = mats[i];
                if (mat is null || mat.Empty() || mat.Size() == targetSize)
                    continue;

                var resized = new Mat();
                Cv2.Resize(mat, resized, targetSize, 0, 0, InterpolationFlags.Linear);
                mat.Dispose();
                mats[i] = resized;
            }
        }


        /// <summary>
        /// For callers that do not keep the ONNX mask; any mask built is dropped after the call.
        /// </summary>
        public static Mat CombinedBMAPMat (XDCE_Image xI, wvDisplayParams currentWVParams, XDCE_ImageGroup well = null, float randomizeStretchMin = 1, string colorCalcTypeSz = "Add", bool nonAlgorithmicBrightness = true, Action<string, TimeSpan> profiler = null)
        {
            byte[] onnxMask = null;
            return CombinedBMAPMat(xI, currentWVParams, ref onnxMask, well, randomizeStretchMin, colorCalcTypeSz, nonAlgorithmicBrightness, profiler);
        }

        #endregion


        /// <summary>
        /// Clipping/masking pass applied after color blending. Builds a 0/255 mask per channel (bright/low
        /// pixels) and an optional ONNX mask, then zeroes/keeps pixels by direction. Mask generation is the
        /// CPU hotspot — it calls CoreLogic.BuildClippingMask() once per masked channel.
        /// </summary>
        public static Mat ClipChannels(Mat mat, wvDisplayParams wvParams, XDCE_ImageGroup well, XDCE_Image currentImage)
        {
            // Same as the ref overload except the ONNX mask is read from the cache or rebuilt on
            // every call rather than handed back.
            byte[] onnxMask = null;
            return ClipChannels(mat, wvParams, well, currentImage, ref onnxMask);
        }

        /// <summary>
        /// Returns one byte per pixel, 1 where the pixel is still nonzero after clipping and 0
        /// where clipping set it to 0. Returns null for non-positive sizes, missing configuration,
        /// well or image, no clipping configured, or when no pixel was cleared, so null means every
        /// pixel is valid. Example: a 4 by 2 image with one clipped pixel gives 8 bytes holding a
        /// single 0.
        /// </summary>
        public static unsafe byte[] BuildClippingValidityMask(
            int width,
            int height,
            wvDisplayParams wvParams,
            XDCE_ImageGroup well,
            XDCE_Image currentImage,
            ref byte[] onnxMask)
        {
            if (width <= 0 || height <= 0)
                return null;

            ClippingConfig config = wvParams?.ClipConfig;
            if (config == null || well == null || currentImage == null)
                return null;

            bool hasClip = config.Enabled
                && (config.PositiveClip_WavelengthIndex >= 0 || config.NegativeClip_WavelengthIndex >= 0);
            bool hasOnnx = config.OnnxClip_Enabled;
            if (!hasClip && !hasOnnx)
                return null;

            // Starting at 65535 makes every pixel nonzero, so any zero after ClipChannels comes
            // from clipping.
            using var validityMat = new Mat(height, width, MatType.CV_16UC1, Scalar.All(ushort.MaxValue));
            ClipChannels(validityMat, wvParams, well, currentImage, ref onnxMask);

            // Uninitialized memory is enough because the loop below writes every byte; the checked
            // product throws OverflowException for sizes too large for one array.
            byte[] validity = GC.AllocateUninitializedArray<byte>(checked(width * height));
            fixed (byte* validityPtr = validity)
            {
                byte* sourceBase = validityMat.DataPointer;
                // Source rows advance by Step(), since a Mat row may carry padding, while the
                // destination is packed at width bytes per row.
                long sourceStride = validityMat.Step();
                IntPtr destinationAddress = (IntPtr)validityPtr;
                // Rows are independent, so each row is converted on its own worker.
                Parallel.For(0, height, y =>
                {
                    var source = (ushort*)((nint)sourceBase + (y * sourceStride));
                    byte* destination = (byte*)destinationAddress + (y * width);
                    for (int x = 0; x < width; x++)
                        destination[x] = source[x] != 0 ? (byte)1 : (byte)0;
                });
            }

            // One scan that stops at the first 0 decides between returning the mask and null.
            bool hasInvalidPixel = false;
            for (int i = 0; i < validity.Length; i++)
            {
                if (validity[i] != 0)
                    continue;

                hasInvalidPixel = true;
                break;
            }

            return hasInvalidPixel ? validity : null;
        }

        /// <summary>
        /// Clipping/masking pass applied after color blending. Builds a 0/255 mask per channel (bright/low
        /// pixels) and an optional ONNX mask, then zeroes/keeps pixels by direction. Mask generation is the
        /// CPU hotspot — it calls CoreLogic.BuildClippingMask() once per masked channel.
        /// </summary>
        public static Mat ClipChannels(Mat mat, wvDisplayParams wvParams, XDCE_ImageGroup well, XDCE_Image currentImage, ref byte[] onnxMask)
        {
            // Any missing input returns the Mat untouched.
            var channelConfig = wvParams?.ClipConfig;
            if (mat is null || mat.Empty() || channelConfig == null || well == null || currentImage == null)
                return mat;

            // Threshold clipping counts only with Enabled set and a non-negative wavelength index
            // on at least one side; ONNX clipping depends only on OnnxClip_Enabled.
            bool anyClipEnabled = channelConfig.Enabled
                && (channelConfig.PositiveClip_WavelengthIndex >= 0 || channelConfig.NegativeClip_WavelengthIndex >= 0);

            bool anyOnnxEnabled = channelConfig.OnnxClip_Enabled;
            if (!anyClipEnabled && !anyOnnxEnabled)
                return mat;

            // Every mask used must have exactly width × height bytes; the checked conversion
            // throws for images beyond int range.
            int maskLength = checked((int)((long)mat.Width * mat.Height));

            // 1. ONNX mask (if enabled, build single mask for all channels)
            byte[] onnxMaskLocal = onnxMask;
            // A mask passed in by the caller is used as is and not rebuilt, even if ONNX settings
            // have changed since it was made.
            if (anyOnnxEnabled && onnxMaskLocal == null)
            {
                var onnxField = well.GetField(currentImage.FOV, (short)(channelConfig.OnnxClip_WavelengthIndex), currentImage.TimeSeriesOrder);
                var onnxParam = wvParams.List.FirstOrDefault(w => w.wvIdx == channelConfig.OnnxClip_WavelengthIndex);
                if (onnxField != null && onnxParam != null)
                {
                    ushort onnxBlack = (ushort)onnxParam.Brightness_Low;
                    ushort onnxWhite = (ushort)(65535f / Math.Max(0.0001f, onnxParam.Brightness));
                    string onnxPath = AdjustImagePath(onnxField);
                    var onnxKey = BuildOnnxClipMaskKey(
                        onnxField,
                        onnxPath,
                        mat.Width,
                        mat.Height,
                        channelConfig,
                        onnxBlack,
                        onnxWhite,
                        onnxParam);
                    // Keyed by the ONNX field's resolved path and levels, so the model runs only
                    // on a cache miss; TryRunOnnxMask then does its own field lookup from
                    // currentImage.
                    onnxMaskLocal = GetOrAddClipMask(
                        onnxKey,
                        maskLength,
                        () => TryRunOnnxMask(well, currentImage, wvParams, channelConfig, 0f, mat.Width, mat.Height));
                    // Written back even when null, which happens when the model gives nothing or a
                    // mask of the wrong length. The array is the cached one, shared with the cache
                    // and other callers.
                    onnxMask = onnxMaskLocal;
                }
            }

            // 2. Per-channel mask
            byte[] posMask = null;
            int posWvIdx = channelConfig.PositiveClip_WavelengthIndex;
            // The named wavelength's field at the same FOV and timepoint supplies the path and
            // levels, the key is built from them, and CoreLogic.BuildClippingMask runs only on a
            // cache miss. A missing field or parameter leaves this mask null.
            if (channelConfig.Enabled && posWvIdx >= 0)
            {
                var posField = well.GetField(currentImage.FOV, (short)posWvIdx, currentImage.TimeSeriesOrder);
                var posParam = wvParams.List.FirstOrDefault(w => w.wvIdx == posWvIdx);
                if (posField != null && posParam != null)
                {
                    var posPath = AdjustImagePath(posField);
                    float posThresh = channelConfig.PositiveClip_Threshold;
                    ushort posBlack = (ushort)posParam.Brightness_Low;
                    // Example: Brightness 4 gives a white point of 16383.
                    ushort posWhite = (ushort)(65535f / Math.Max(0.0001f, posParam.Brightness));
                    int posExp = channelConfig.PositiveClip_Expansion;
                    posMask = GetOrAddClipMask(
                        BuildChannelClipMaskKey(
                            posField,
                            posPath,
                            mat.Width,
                            mat.Height,
                            posWvIdx,
                            posThresh,
                            posExp,
                            posBlack,
                            posWhite,
                            posParam),
                        maskLength,
                        () => CoreLogic.BuildClippingMask(
                            posPath,
                            posThresh,
                            posBlack,
                            posWhite,
                            posExp,
                            posWvIdx));
                }
            }

            byte[] negMask = null;
            int negWvIdx = channelConfig.NegativeClip_WavelengthIndex;
            // Built the same way from its own wavelength, threshold and expansion; the positive
            // and negative masks can both be active.
            if (channelConfig.Enabled && negWvIdx >= 0)
            {
                var negField = well.GetField(currentImage.FOV, (short)negWvIdx, currentImage.TimeSeriesOrder);
                var negParam = wvParams.List.FirstOrDefault(w => w.wvIdx == negWvIdx);
                if (negField != null && negParam != null)
                {
                    var negPath = AdjustImagePath(negField);
                    float negThresh = channelConfig.NegativeClip_Threshold;
                    ushort negBlack = (ushort)negParam.Brightness_Low;
                    ushort negWhite = (ushort)(65535f / Math.Max(0.0001f, negParam.Brightness));
                    int negExp = channelConfig.NegativeClip_Expansion;
                    negMask = GetOrAddClipMask(
                        BuildChannelClipMaskKey(
                            negField,
                            negPath,
                            mat.Width,
                            mat.Height,
                            negWvIdx,
                            negThresh,
                            negExp,
                            negBlack,
                            negWhite,
                            negParam),
                        maskLength,
                        () => CoreLogic.BuildClippingMask(
                            negPath,
                            negThresh,
                            negBlack,
                            negWhite,
                            negExp,
                            negWvIdx));
                }
            }

            // 3. Apply
            if (posMask != null || negMask != null || onnxMaskLocal != null)
            {
                // ONNX direction and expansion come from the configuration only when ONNX clipping
                // is enabled; otherwise true and 0 are passed.
                CoreLogic.ApplyClippingMasks(mat, posMask, negMask, onnxMaskLocal, anyOnnxEnabled ? channelConfig.OnnxClip_Direction : true, anyOnnxEnabled ? channelConfig.OnnxClip_Expansion : 0);
            }

            // The same Mat that came in, modified in place when any mask was applied.
            return mat;
        }
        /// <summary>
        /// Creates per channel XDCE_Image dictionary to assist per channel functions with managing variable wavelengths/XDCE_Images
        /// </summary>
        public static Dictionary<wvDisplayParam, XDCE_Image> PerChannelSet_PerWVP(XDCE_Image xI, wvDisplayParams CurrentWVParams, XDCE_ImageGroup Welli = null, bool OnlyActives = true)
        {
            // Same rule as CombinedBMAPMat: time-series images always use the well found by label
            // in xI's parent.
            if (Welli == null || xI.IsTimeSeries)
                Welli = xI.Parent.Wells[xI.WellLabel];

            var ret = new Dictionary<wvDisplayParam, XDCE_Image>();
            // Either the active channels or every configured channel, depending on OnlyActives.
            var pairs = OnlyActives == true ? CurrentWVParams.Actives : CurrentWVParams.List;
            foreach (var set in pairs)
            {
                // A null from GetField is stored as is; CombinedBMAPMat replaces such entries for
                // time series.
                XDCE_Image wp = Welli.GetField(xI.FOV, set.wvIdx, xI.TimeSeriesOrder);

                // Dictionary.Add throws ArgumentException if the list holds the same parameter
                // twice by the dictionary's equality.
                ret.Add(set, wp);
            }

            return ret;
        }

        /// <summary>
        /// Applies a random brightness stretch to a calculation
        /// </summary>
        private static float RandomStretch(float brightness, float randomizeStrechMin)
        {
            float Min = randomizeStrechMin;
            // Scales brightness by a factor drawn from [Min, 1), since NextDouble lies in [0, 1).
            // Example: brightness 2 and Min 0.5 give a value from 1 up to, but not including, 2.
            // Random.Shared may be called from parallel channel renders.
            return (float)((brightness) * (Min + Random.Shared.NextDouble() * (1 - Min)));
        }

        #region Legacy? Device Manager/IOManager

        //Image Counting Verification variables
        public static bool newWavelength = false; //Verify if new wavelength was found. If true, update how many images is needed to compare
        public static ushort[,] BottomValuesChannel = new ushort[8, 3];
        public static ushort[,] TopValuesChannel = new ushort[8, 3];
        public static int[] measurementCount = new int[8];
        public static bool AllWavelengthsHaveThreeMeasurements = false;

        #endregion

        public class ColorMatrix
        {
            /// <summary>
            /// Values are distinct powers of two apart from Amplitude at 0.
            /// </summary>
            public enum ColorCalculationType : byte
            {
                Amplitude = 0,
                Average = 1,
                Add = 2,
                SubtractLeft = 4,
                SubtractRight = 8,
                Difference = 16,
                Multiply = 32,
                Min = 64,
                Max = 128
            }

            /// <summary>
            /// Parses into CoreLogic.ColorCalculationType, not the nested enum above, ignoring
            /// case, so "add" and "Add" give the same value. The TryParse result is not checked, so
            /// an unknown name leaves the enum's zero value, and numeric strings parse even outside
            /// the defined names.
            /// </summary>
            public static CoreLogic.ColorCalculationType GetColorCalcFromString(string CCType)
            {
                CoreLogic.ColorCalculationType colorCalculationType;
                Enum.TryParse(CCType, true, out colorCalculationType);

                return colorCalculationType;
            }
        }


        /// <summary>
        /// Settings for GetNewFormatPath's folder search: recursion stops at depth 3, inaccessible
        /// folders are skipped instead of throwing, hidden, system, reparse-point, offline and
        /// similar entries are not visited, and names match ignoring case.
        /// </summary>
        private static System.IO.EnumerationOptions QuickEnumeration = new System.IO.EnumerationOptions()
        {
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Device | FileAttributes.Temporary
                | FileAttributes.SparseFile | FileAttributes.ReparsePoint | FileAttributes.Offline | FileAttributes.Encrypted,
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MaxRecursionDepth = 3,
            MatchCasing = MatchCasing.CaseInsensitive,
            BufferSize = (1024 * 16)
        };
    }
}
