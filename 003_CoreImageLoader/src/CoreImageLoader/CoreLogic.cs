using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

namespace CoreImageLoader;

/// <summary>
/// Static entry point; every field below is process-wide and shared by all callers and threads.
/// </summary>
public static class CoreLogic
{
    /// <summary>
    /// False while no folder cache has been made current; otherwise it reports the current cache's
    /// IsReady. ByteCache is read once through Volatile.Read, so the null check and the member
    /// access see the same object even if PingForTemplate swaps it concurrently.
    /// </summary>
    public static bool CacheReady
    {
        get
        {
            HybridCache cache = Volatile.Read(in ByteCache);
            return cache?.IsReady ?? false;
        }
    }

    /// <summary>
    /// Width of the template image the current cache was sized from, or 0 before any folder has
    /// been set up.
    /// </summary>
    public static int Template_Width
    {
        get
        {
            HybridCache cache = Volatile.Read(in ByteCache);
            return cache?.TemplateWidth ?? 0;
        }
    }

    /// <summary>
    /// Height counterpart of Template_Width, also 0 when no cache is current.
    /// </summary>
    public static int Template_Height
    {
        get
        {
            HybridCache cache = Volatile.Read(in ByteCache);
            return cache?.TemplateHeight ?? 0;
        }
    }

    #region FIELDS

    static readonly  object           globalLock           = new object();   
    /// <summary>
    /// Compared case-insensitively against FileInfo.DirectoryName in PingForTemplate, LoadImageMat
    /// and TryPrefetchCurrentFolder, so it holds the raw folder string rather than the normalized
    /// dictionary key.
    /// </summary>
    private static volatile string    s_cachedFolder       = null;     // last folder we built caches for
    /// <summary>
    /// Guards _caches, _cacheLastUsed, ByteCache, s_cachedFolder and the folder switch in
    /// PingForTemplate; the fast path of AcquireCacheForLoad reads the concurrent dictionaries
    /// without it.
    /// </summary>
    static readonly object            lockobject           = new object();

    // Per-plate caches. PingForTemplate may switch folders while a worker is still
    // reading a previously acquired plate, so each plate folder owns its own cache.
    private static readonly ConcurrentDictionary<string, HybridCache> _caches =
        new ConcurrentDictionary<string, HybridCache>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Environment.TickCount64 of the last time each folder's cache was made current or handed out.
    /// EvictLeastRecentlyUsedCacheIfNeeded evicts the smallest value, and a key missing here counts
    /// as 0, so it is evicted first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _cacheLastUsed =
        new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper bound on entries in _caches; creating a seventh cache makes the eviction loop drop a
    /// non-current one first.
    /// </summary>
    private const int MaxCoexistingPlateCaches = 6;
    /// <summary>
    /// Counter raised by DeferFolderCacheSwitches and lowered once per disposed scope, changed only
    /// through Interlocked operations.
    /// </summary>
    private static int s_deferFolderCacheSwitches;

    /// <summary>
    /// Cache of the current folder, set by PingForTemplate and cleared by GlobalClear. Caches for
    /// other folders may still live in _caches while this points elsewhere, which is why
    /// AcquireCacheForLoad looks up by folder instead of reading this field.
    /// </summary>
    public static HybridCache ByteCache = null;

    /// <summary>
    /// Raised through NotifyImageFolderChanged, which calls each subscriber separately so one
    /// throwing handler does not stop the rest.
    /// </summary>
    public static event Action ImageFolderChanged;

    static readonly int MaxThreads = CpuBudget.RecommendedComputeWorkers;
    /// <summary>
    /// Blends of at least 32 MiB (33,554,432 bytes) of BGR data may run in parallel; a 4096 x 3000
    /// BGR image is 36,864,000 bytes and qualifies.
    /// </summary>
    const int ParallelBlendThresholdBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Size of each contiguous slice handed to one parallel worker in SaturatingAddBytesSimd.
    /// </summary>
    const int BlendChunkBytes = 1024 * 1024;
    static readonly ParallelOptions BlendParallelOptions = new ParallelOptions
    {
        MaxDegreeOfParallelism = CpuBudget.RecommendedRenderWorkers(8),
    };
    /// <summary>
    /// Multiplier used by the Multiply blend, so 8-bit products are divided by 255 with one float
    /// multiply.
    /// </summary>
    public static float Inv255 = 1f / 255f;

    // Reset by each PingForTemplate call: index i is true if wavelength i may use KDE levels.
    public static bool[] ValidWavelengthLookup = new bool[8] { true, true, true, true, true, true, true, true };

    public readonly static ConcurrentDictionary<int, float> gaussianCache = new();

    #endregion

    #region Cache Methods

    // Fires whenever the active folder's cache object is replaced or emptied.
    // Subscribers (LevelForm) need this to invalidate state that spans gray16 identity.

    internal static bool IsPrimaryCache(HybridCache cache)
        => cache != null && ReferenceEquals(cache, Volatile.Read(in ByteCache));

        /// <summary>
        /// Removes all cached images to free memory.
        /// </summary>
    public static void GlobalClear()
    {
        try
        {
            // All folder state is torn down under lockobject, the lock PingForTemplate and
            // AcquireCacheForLoad hold while creating caches, so neither can insert a cache while
            // the dictionaries are being emptied.
            lock (lockobject)
            {
                s_cachedFolder = null;
                // Bumps the KDE generation, so background estimates started before the clear are
                // discarded when they finish.
                ResetKdeCaches();
                // Each cache is asked to ClearCache before the dictionary lets go of it.
                foreach (var cache in _caches.Values)
                    cache.ClearCache();
                _caches.Clear();
                _cacheLastUsed.Clear();
                // With ByteCache null, CacheReady reports false and the next LoadImageMat goes
                // through PingForTemplate again.
                ByteCache = null;
            }
            // Raised outside the lock, for the deadlock reason given in PingForTemplate. If the
            // teardown itself throws, the exception is logged and no notification is sent.
            NotifyImageFolderChanged();
        }
        catch(Exception ex) { ExceptionHelper.LogException(ex);  }
    }

    // ------------------------------------------------------------
    public static void PingForTemplate(string filename, FileInfo fi)
    {
        // Set only when a cache switch really happened, so the notification after the lock fires
        // once per change.
        bool folderChanged = false;
        lock (lockobject)
        {
            string folder = fi.DirectoryName;
            // Keys are full paths without trailing separators, so C:\a\ and C:\a share one cache;
            // s_cachedFolder keeps the raw DirectoryName.
            string folderKey = NormalizeCacheKey(folder);
            // An existing cache whose decoded-disk-cache setting no longer matches
            // HybridCache.DecodedDiskCacheEnabled counts as stale and is rebuilt.
            bool decodedDiskCacheEnabled = HybridCache.DecodedDiskCacheEnabled;
            bool hadCache = _caches.TryGetValue(folderKey, out HybridCache existingCache);
            bool replaceCache = !hadCache
                || existingCache.IsDecodedDiskCacheEnabled != decodedDiskCacheEnabled;
            // Returns early only when this folder is already current and its cache is still valid.
            // Switching back to a folder whose cache survived in _caches skips the rebuild but
            // still runs the steps below.
            if (string.Equals(s_cachedFolder, folder, StringComparison.OrdinalIgnoreCase)
                && !replaceCache)
            {
                return; // already have the right cache for this folder
            }

            // Decode just one template file to learn dimensions, without touching anything else.
            using (Mat mat = DecodeToGray16(fi))
            {
                // The template is decoded even when an existing cache is reused; its size only
                // feeds a newly created cache. A file OpenCV cannot decode throws here, before any
                // shared state has been changed.
                int newHeight = mat.Height;
                int newWidth = mat.Width;

                // Each folder switch re-enables KDE levels for all eight wavelength slots.
                ValidWavelengthLookup = new bool[8] { true, true, true, true, true, true, true, true };

                // Clears cached KDE tasks and file points and advances the generation, so
                // measurements from the previous folder cannot be delivered after the switch.
                ResetKdeCaches();

                if (replaceCache)
                {
                    // The stale cache is removed and cleared before its replacement is made, so
                    // the budget count below does not include it.
                    if (hadCache && _caches.TryRemove(folderKey, out HybridCache oldCache))
                    {
                        _cacheLastUsed.TryRemove(folderKey, out _);
                        oldCache.ClearCache();
                    }
                    // Makes room before the new entry is added; the incoming key and the current
                    // folder are protected from eviction.
                    EvictLeastRecentlyUsedCacheIfNeeded(folderKey);
                    // A new cache starts with the share it would get with one more plate: an
                    // overall fraction of 0.6 with two existing caches gives 0.2.
                    // RebalanceCacheFractions then gives every cache the same share for the new
                    // count.
                    existingCache = new HybridCache(fi.DirectoryName, fi.Length, decodedDiskCacheEnabled,
                        PerPlateFraction(_caches.Count + 1), newWidth, newHeight);
                    _caches[folderKey] = existingCache;
                    RebalanceCacheFractions();
                }
                // From here on, CacheReady, Template_Width and Template_Height report this
                // folder's cache.
                ByteCache = existingCache;
                _cacheLastUsed[folderKey] = Environment.TickCount64;
                s_cachedFolder = folder;

                folderChanged = true;
            }
        }

        // Notified outside `lockobject` so a subscriber that itself takes locks (e.g. LevelForm
        // taking RefreshLock) can't deadlock against a background worker that acquires those
        // locks in the opposite order while also wanting `lockobject` (via ProccessUnmanagedArray).
        if (folderChanged)
            NotifyImageFolderChanged();
    }

    // Look up a cache by folder (used by the handle probe). Unlike the single-slot
    // ByteCache (which holds only the CURRENT folder's cache), this can still see caches
    // evicted from the slot but retained because their handles are still alive.
    internal static bool TryGetCacheForFolder(string folder, out HybridCache cache)
    {
        cache = null;
        // A blank folder never matches.
        if (string.IsNullOrWhiteSpace(folder)) return false;
        // Exact key match first; otherwise each cache is asked MatchesFolder, so a folder written
        // differently from its key can still be found.
        if (_caches.TryGetValue(NormalizeCacheKey(folder), out cache)) return true;
        foreach (var candidate in _caches.Values)
            if (candidate.MatchesFolder(folder)) { cache = candidate; return true; }
        return false;
    }

    /// <summary>
    /// Returns the cache for the file's folder, creating it if needed, without changing ByteCache
    /// or s_cachedFolder and without raising ImageFolderChanged. A worker can therefore load from a
    /// plate that is no longer current. Returns null when the file has no folder or its template
    /// decodes to a zero dimension.
    /// </summary>
    private static HybridCache AcquireCacheForLoad(FileInfo fi)
    {
        string folder = fi?.DirectoryName;
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string folderKey = NormalizeCacheKey(folder);
        bool decodedDiskCacheEnabled = HybridCache.DecodedDiskCacheEnabled;
        // Lock-free fast path: a matching cache is returned straight from the concurrent
        // dictionary and its use time is refreshed.
        if (_caches.TryGetValue(folderKey, out HybridCache existing)
            && existing.IsDecodedDiskCacheEnabled == decodedDiskCacheEnabled)
        {
            _cacheLastUsed[folderKey] = Environment.TickCount64;
            return existing;
        }

        // The slow path checks again under lockobject, because another thread may have created or
        // replaced the cache between the lookup above and taking the lock.
        lock (lockobject)
        {
            if (_caches.TryGetValue(folderKey, out existing))
            {
                if (existing.IsDecodedDiskCacheEnabled == decodedDiskCacheEnabled)
                {
                    _cacheLastUsed[folderKey] = Environment.TickCount64;
                    return existing;
                }
                // A cache built with the other disk-cache setting is dropped and cleared, then
                // rebuilt below.
                _caches.TryRemove(folderKey, out _);
                _cacheLastUsed.TryRemove(folderKey, out _);
                existing.ClearCache();
            }

            (int w, int h) = DecodeTemplateDims(fi);
            // The loaded file itself serves as the template here, so its size becomes the new
            // cache's TemplateWidth and TemplateHeight.
            if (w == 0 || h == 0) return null;
            // Unlike PingForTemplate, this only creates the lookup when it is null and never
            // re-enables wavelengths that were switched off.
            ValidWavelengthLookup ??= new bool[8] { true, true, true, true, true, true, true, true };
            EvictLeastRecentlyUsedCacheIfNeeded(folderKey);
            var created = new HybridCache(folder, fi.Length, decodedDiskCacheEnabled,
                PerPlateFraction(_caches.Count + 1), w, h);
            _caches[folderKey] = created;
            _cacheLastUsed[folderKey] = Environment.TickCount64;
            // Every coexisting cache is resized to an equal share, including caches other workers
            // are still reading.
            RebalanceCacheFractions();
            return created;
        }
    }

    /// <summary>
    /// Decodes the whole file once only to read its size; the Mat is disposed before returning.
    /// </summary>
    private static (int Width, int Height) DecodeTemplateDims(FileInfo fi)
    {
        using (Mat mat = DecodeToGray16(fi))
            return (mat.Width, mat.Height);
    }

    /// <summary>
    /// Splits the overall memory fraction that HybridCache derives from the GC's available memory
    /// evenly across plates; a count of 0 or less is treated as 1.
    /// </summary>
    private static double PerPlateFraction(int activePlateCount)
    {
        long total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        double overall = HybridCache.GetMemoryFractionForTotalAvailableMemory(total);
        return overall / Math.Max(1, activePlateCount);
    }

    /// <summary>
    /// Recomputes the equal share for the current count and pushes it to every cache; does nothing
    /// when no cache exists.
    /// </summary>
    private static void RebalanceCacheFractions()
    {
        int count = _caches.Count;
        if (count == 0) return;
        double perPlate = PerPlateFraction(count);
        foreach (var c in _caches.Values)
            c.SetMemoryFraction(perPlate);
    }

    // Drop the least-recently-used non-current plate cache if at the per-plate budget
    // ceiling, so coexisting plate caches can't grow without bound.
    private static void EvictLeastRecentlyUsedCacheIfNeeded(string incomingKey)
    {
        // The current folder's key is recomputed from s_cachedFolder so that it compares equal to
        // the dictionary keys.
        string currentKey = string.IsNullOrEmpty(s_cachedFolder) ? null : NormalizeCacheKey(s_cachedFolder);
        // Loops rather than evicting once, so an over-full dictionary shrinks to five entries
        // before the incoming cache is added.
        while (_caches.Count >= MaxCoexistingPlateCaches)
        {
            string oldestKey = null;
            long oldestTick = long.MaxValue;
            foreach (var kvp in _caches)
            {
                if (string.Equals(kvp.Key, currentKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kvp.Key, incomingKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A cache with no recorded use time counts as tick 0 and is picked ahead of any
                // cache that has one.
                long tick = _cacheLastUsed.TryGetValue(kvp.Key, out long t) ? t : 0;
                if (tick < oldestTick)
                {
                    oldestTick = tick;
                    oldestKey = kvp.Key;
                }
            }
            // Stops when every remaining entry is protected, or when another thread removed the
            // chosen key first, so the loop cannot spin.
            if (oldestKey == null) break;
            if (_caches.TryRemove(oldestKey, out var victim))
            {
                _cacheLastUsed.TryRemove(oldestKey, out _);
                victim.ClearCache();
            }
            else break;
        }
    }

    /// <summary>
    /// Turns a folder into the dictionary key: a full path with trailing separators removed. Blank
    /// input gives the empty string, and a path that GetFullPath rejects is only trimmed.
    /// </summary>
    private static string NormalizeCacheKey(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "";
        try
        {
            folder = Path.GetFullPath(folder);
        }
        catch
        {
            folder = folder.Trim();
        }
        return folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Forces a full blocking collection, waits for pending finalizers and collects again.
    /// </summary>
    public static void ForceGarbageCollection()
    {
        int gen = GC.MaxGeneration;

        // 1. Full blocking collection, then run pending finalizers
        GC.Collect(gen, GCCollectionMode.Forced, blocking: true);
        GC.WaitForPendingFinalizers();

        // 2. Second pass to reclaim objects whose finalizers just ran
        GC.Collect(gen, GCCollectionMode.Optimized, blocking: false);
    }

    /// <summary>
    /// Each call must be paired with disposing the returned scope; the count only goes back down on
    /// Dispose.
    /// </summary>
    public static IDisposable DeferFolderCacheSwitches()
    {
        Interlocked.Increment(ref s_deferFolderCacheSwitches);
        return new FolderCacheSwitchScope();
    }

    private sealed class FolderCacheSwitchScope : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call decrements, so disposing
            // twice cannot push the counter below its paired value.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                Interlocked.Decrement(ref s_deferFolderCacheSwitches);
        }
    }

    /// <summary>
    /// Returns the cached pixel array for a file from its own folder's cache, which may differ from
    /// the current one, and throws InvalidOperationException when no cache can be acquired.
    /// LoadImageMat disposes the array it gets from the same GetOrAdd call once it is done with it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static HybridCache.UnmanagedArray ProccessUnmanagedArray(FileInfo file)
    {
        HybridCache cache = AcquireCacheForLoad(file)
            ?? throw new InvalidOperationException(
                $"Could not acquire an image cache for segmentation file '{file.FullName}'.");
        HybridCache.UnmanagedArray unmanaged = cache.GetOrAdd(file, false);

        return unmanaged;
    }

    #endregion
    #region OPENCVNET Tools

    /// <summary>
    /// Creates a Mat wrapper around an UnmanagedArray
    /// </summary>
    /// <param name="arr">UnmanagedArray</param>
    /// <returns>OpenCV Mat</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe Mat ToMat(this HybridCache.UnmanagedArray arr)
    {
        // arr must stay alive and undisposed until Clone has copied the pixels.
        int width = arr.Width;
        int height = arr.Height;
        ushort* Ptr = (ushort*)arr.Ptr;

        // Rows are assumed packed: a 1000-pixel row is a 2000-byte step.
        int rowBytes = width * sizeof(ushort);
        
        // FromPixelData only wraps the external buffer; it does not copy it.
        Mat temp = Mat.FromPixelData(
            height,                         // rows
            width,                          // cols
            MatType.CV_16UC1,               // type
            (nint)Ptr,                      // data pointer - explicit conversion to nint
            rowBytes            // step
        );
        
        // Clone gives the caller a Mat that owns its pixels, so it stays valid after the
        // UnmanagedArray is disposed, as LoadImageMat does right after this call.
        return temp.Clone();
    }

    /// <summary>
    /// Asks the current folder's cache to prefetch the list. A null or empty list counts as
    /// success; false means no cache is current or the first file's folder is not the current one.
    /// </summary>
    public static bool TryPrefetchCurrentFolder(FileInfo[] files)
    {
        if (files == null || files.Length == 0) return true;
        HybridCache cache;
        string folder = files[0].DirectoryName;
        lock (lockobject)
        {
            // The cache and folder are checked together under lockobject so they cannot belong to
            // different folders; Prefetch itself runs after the lock is released.
            cache = Volatile.Read(in ByteCache);
            if (cache == null || string.IsNullOrWhiteSpace(folder)
                || !string.Equals(s_cachedFolder, folder, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return cache.Prefetch(files);
    }

    
    /// <summary>
    /// Loads leveled image directly into Mat with leveling applied
    /// </summary>
    public static unsafe (Mat image, Rect rect, ushort black, ushort white, ushort kde_black, ushort kde_white)
     LoadImageMat(FileInfo fi, ushort blackPoint, ushort whitePoint,bool nonAlgorithmicBrightness=true,int waveLength=-1,(float B, float G, float R)? BGR= null,Action<int,ushort,ushort> kdeMeasurementCallback=null,bool returnGray16=false)
    {
        // If no cache exists yet, the first load sets up this file's folder as the current
        // cache. This runs outside lockobject so the folder-changed notification does too.
        if (ByteCache == null || string.IsNullOrEmpty(s_cachedFolder))
            PingForTemplate(fi.FullName, fi);
        // With whitePoint 0, the file is decoded fresh under lockobject and returned unleveled,
        // with the given black point, 0 as white and 0 for both KDE values.
        lock (lockobject)
        {
            
            // No-kill mode: skip decoding AND leveling entirely, return pristine gray16.
            // whitePoint=0 is our sentinel; levels always have white != 0.
            if (whitePoint == 0)
            {
                var rawMat = CoreLogic.DecodeToGray16(fi);
                return (rawMat, new Rect(0, 0, rawMat.Width, rawMat.Height),
                        blackPoint, whitePoint, (ushort)0, (ushort)0);
            }
        }
        // Uses the file's own folder cache, which is not necessarily ByteCache; a null result
        // falls back to decoding without a cache.
        var cache = AcquireCacheForLoad(fi);
        if (cache == null)
            return LoadImageMatUncached(
                fi, blackPoint, whitePoint, nonAlgorithmicBrightness, waveLength,
                BGR, kdeMeasurementCallback, returnGray16);

        // Dimensions come from the cache's template, so the pixel array is assumed to have that
        // same size.
        int width = cache.TemplateWidth;
        int height = cache.TemplateHeight;
        // The wavelength is passed along to the cache. The returned array is leveled in place
        // below and disposed in the finally block.
        HybridCache.UnmanagedArray unmanagedArray = cache.GetOrAdd(fi, false, waveLength);
        try
        {
            ushort kde_black_point = 0;
            ushort kde_white_point = 0;

            // KDE levels are computed only when the caller asks for algorithmic brightness and the
            // wavelength is still allowed. With default brightness and a callback, the estimate is
            // started in the background instead. Otherwise both KDE values stay 0.
            if (IsValidKdeWavelength(waveLength) && (!nonAlgorithmicBrightness || kdeMeasurementCallback != null))
            {
                try
                {
                    // Histogram of the unleveled pixels, taken before LevelingFast rewrites them.
                    uint[] hist = CoreLogicMath.Compute16BitGrayscaleHistogram(
                        (ushort*)unmanagedArray.Ptr, unmanagedArray.Width, unmanagedArray.Height);
                    // The generation is captured now, so a result computed for this folder is
                    // ignored if the folder changes before it completes.
                    int generation = Volatile.Read(ref kdeGeneration);
                    // With default brightness the estimate runs in the background and this call
                    // keeps the caller's levels; otherwise the call waits for the KDE points and
                    // uses them.
                    if (nonAlgorithmicBrightness)
                        StartKdePrecompute(fi, waveLength, hist, generation, kdeMeasurementCallback);
                    else
                        (kde_black_point, kde_white_point)
                            = GetKdePoints(fi, waveLength, hist, generation);
                }
                catch (Exception ex)
                {
                    // A failed estimate is only logged. The KDE values stay 0, and with
                    // algorithmic brightness LevelingFast then raises them to black 1 and white 2.
                    Trace.WriteLine($"WaveLength: {waveLength}, Error: {ex.Message}");
                }
            }

            // Example: with nonAlgorithmicBrightness true, blackPoint 1000 and whitePoint 3000
            // level the image at 1000/3000 even when KDE produced other values; false uses the KDE
            // pair instead.
            ushort black_point = nonAlgorithmicBrightness ? blackPoint : kde_black_point;
            ushort white_point = nonAlgorithmicBrightness ? whitePoint : kde_white_point;

            // Levels the cached array's memory in place, before it is copied or colorized.
            LevelingFast((ushort*)unmanagedArray.Ptr, width, height, black_point, white_point);

            // Both branches copy into a new Mat, so the returned image does not depend on the
            // array disposed below.
            return (returnGray16 ? CoreLogic.ToMat(unmanagedArray)
                                 : ToMatWithColors((ushort*)unmanagedArray.Ptr, width, height, BGR),
                    new Rect(0, 0, width, height), black_point, white_point,
                    kde_black_point, kde_white_point);
        }
        finally
        {
            // KeepAlive holds the array reachable until the pixel pointer is no longer used;
            // Dispose then releases it.
            GC.KeepAlive(unmanagedArray);
            unmanagedArray?.Dispose();
        }
    }

    /// <summary>
    /// Same leveling and rendering as the cached path, but on a freshly decoded Mat. Unlike that
    /// path, it computes the histogram whenever the wavelength is valid, so the background KDE
    /// estimate starts even without a callback.
    /// </summary>
    private static unsafe (Mat image, Rect rect, ushort black, ushort white, ushort kde_black, ushort kde_white)
        LoadImageMatUncached(
        FileInfo fi,
        ushort blackPoint,
        ushort whitePoint,
        bool nonAlgorithmicBrightness,
        int waveLength,
        (float B, float G, float R)? BGR,
        Action<int, ushort, ushort> kdeMeasurementCallback,
        bool returnGray16)
    {
        using Mat decoded = DecodeToGray16(fi);
        Mat image = decoded;
        Mat ownedClone = null;
        try
        {
            // The pointer arithmetic below treats rows as packed, so a non-continuous decode is
            // first cloned into continuous memory.
            if (!decoded.IsContinuous())
            {
                ownedClone = decoded.Clone();
                image = ownedClone;
            }

            int width = image.Width;
            int height = image.Height;
            ushort* ptr = (ushort*)image.DataPointer;
            ushort kde_black_point = 0;
            ushort kde_white_point = 0;

            if (IsValidKdeWavelength(waveLength))
            {
                try
                {
                    uint[] hist = CoreLogicMath.Compute16BitGrayscaleHistogram(ptr, width, height);
                    int generation = Volatile.Read(ref kdeGeneration);
                    // Reveal/guide colorization: kick off the KDE estimate in the
                    // background instead of blocking this render; the callback, when
                    // given, repaints with the real KDE levels once the estimate lands.
                    if (nonAlgorithmicBrightness)
                    {
                        StartKdePrecompute(fi, waveLength, hist, generation, kdeMeasurementCallback);
                    }
                    else
                    {
                        (kde_black_point, kde_white_point)
                            = GetKdePoints(fi, waveLength, hist, generation);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"WaveLength: {waveLength}, Error: {ex.Message}");
                }
            }

            ushort black_point = nonAlgorithmicBrightness ? blackPoint : kde_black_point;
            ushort white_point = nonAlgorithmicBrightness ? whitePoint : kde_white_point;

            // Leveling writes into the decoded (or cloned) buffer, which is disposed when this
            // method returns.
            LevelingFast(ptr, width, height, black_point, white_point);

            // The gray16 result is cloned because the decoded Mat is disposed by the using
            // declaration on return.
            Mat result = returnGray16
                ? image.Clone()
                : ToMatWithColors(ptr, width, height, BGR);
            return (result, new Rect(0, 0, width, height), black_point, white_point,
                    kde_black_point, kde_white_point);
        }
        finally
        {
            // The using declaration disposes the decoded Mat; only the extra clone is disposed
            // here.
            ownedClone?.Dispose();
        }
    }

    /// <summary>
    /// Decodes any 8/12/16-bit RGB/BGR/gray image file to a contiguous 16-bit grayscale Mat.
    /// 8-bit data is scaled by ×257 so that 255 maps to 65535.
    /// </summary>
    public static Mat DecodeToGray16(FileInfo file)
    {
        // Use IMREAD_UNCHANGED to preserve 8-bit or 16-bit original depth
        using var color = Cv2.ImRead(file.FullName, ImreadModes.Unchanged);
        // An empty Mat means OpenCV could not read the file; the exception carries the path.
        if (color.Empty()) throw new InvalidDataException("OpenCV could not decode image: " + file.FullName);

        Mat gray8orgray16 = color;
        Mat owned = null;

        // Four-channel input drops alpha through BGRA2GRAY; other multi-channel input uses
        // BGR2GRAY.
        if (color.Channels() > 1)
        {
            owned = new Mat();
            var flag = color.Channels() == 4
                ? ColorConversionCodes.BGRA2GRAY
                : ColorConversionCodes.BGR2GRAY;
            Cv2.CvtColor(color, owned, flag);
            gray8orgray16 = owned;
        }

        try
        {
            // Already 16-bit gray: it is cloned, because the decoded Mat and any conversion Mat
            // are both disposed on exit.
            if (gray8orgray16.Type() == MatType.CV_16UC1)
                return gray8orgray16.Clone();
            Mat converted = new Mat();
            // Example: 8-bit 128 becomes 128 x 257 = 32896, and 255 becomes 65535. Other depths
            // are converted with scale 1, and ConvertTo saturates values outside 0..65535.
            if (gray8orgray16.Depth() == MatType.CV_8U)
                gray8orgray16.ConvertTo(converted, MatType.CV_16UC1, 257.0);
            else
                gray8orgray16.ConvertTo(converted, MatType.CV_16UC1, 1.0);
            return converted;
        }
        finally
        {
            // Only the color-conversion intermediate is disposed here; color is disposed by its
            // using declaration.
            owned?.Dispose();
        }
    }

    /// <summary>
    /// Decodes like DecodeToGray16 but writes straight into an existing array instead of returning
    /// a new Mat. Throws when the destination is null, the file cannot be decoded, or its size
    /// differs from the destination.
    /// </summary>
    public static void DecodeToGray16Into(FileInfo file, HybridCache.UnmanagedArray destination)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));

        using var color = Cv2.ImRead(file.FullName, ImreadModes.Unchanged);
        if (color.Empty())
            throw new InvalidDataException("OpenCV could not decode image: " + file.FullName);

        Mat gray8orGray16 = color;
        Mat owned = null;
        Mat converted = null;
        try
        {
            if (color.Channels() > 1)
            {
                owned = new Mat();
                var flag = color.Channels() == 4
                    ? ColorConversionCodes.BGRA2GRAY
                    : ColorConversionCodes.BGR2GRAY;
                Cv2.CvtColor(color, owned, flag);
                gray8orGray16 = owned;
            }

            Mat source = gray8orGray16;
            if (gray8orGray16.Type() != MatType.CV_16UC1)
            {
                converted = new Mat();
                if (gray8orGray16.Depth() == MatType.CV_8U)
                    gray8orGray16.ConvertTo(converted, MatType.CV_16UC1, 257.0);
                else
                    gray8orGray16.ConvertTo(converted, MatType.CV_16UC1, 1.0);
                source = converted;
            }

            // Copies before the finally block disposes the intermediates that the source may point
            // into.
            CopyGray16ToUnmanaged(source, destination, file.FullName);
        }
        finally
        {
            converted?.Dispose();
            owned?.Dispose();
        }
    }

    /// <summary>
    /// Copies a 16-bit Mat into the unmanaged array, coping with differing row strides on the two
    /// sides.
    /// </summary>
    private static unsafe void CopyGray16ToUnmanaged(Mat image, HybridCache.UnmanagedArray destination, string sourcePath)
    {
        // Each folder cache has one fixed size taken from its template, so a file of another size
        // is rejected with both sizes in the message.
        if (image.Width != destination.Width || image.Height != destination.Height)
        {
            throw new InvalidDataException(
                $"Image dimensions changed within the cache folder. Expected {destination.Width}x{destination.Height}, got {image.Width}x{image.Height}: {sourcePath}");
        }

        int rowBytes = image.Width * sizeof(ushort);
        byte* source = image.DataPointer;
        byte* dest = (byte*)destination.Ptr;
        int sourceStride = (int)image.Step();
        int destStride = destination.StrideBytes;
        // When neither side has row padding, one bulk copy of destination.ByteLength bytes
        // replaces the row loop.
        if (sourceStride == rowBytes && destStride == rowBytes)
        {
            Buffer.MemoryCopy(source, dest, destination.ByteLength, destination.ByteLength);
            return;
        }

        // Row-by-row copy of exactly width x 2 bytes per row, skipping padding on either side. For
        // width 1000 that is 2000 bytes from source + y x sourceStride to dest + y x destStride.
        for (int y = 0; y < image.Height; y++)
        {
            Buffer.MemoryCopy(
                source + (y * sourceStride),
                dest + (y * destStride),
                rowBytes,
                rowBytes);
        }
    }

    #endregion

    /// <summary>
    /// Blend modes for ArithmeticBlend. Each value except Amplitude (0) is a single bit, and
    /// ProcessPixel also accepts the combination Average | Add (3) as a no-op.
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
    /// Channel selection for Optimal_SIMD: RED, GREEN, BLUE and GRAYSCALE pick a shuffle mask,
    /// while BGR selects per-channel scaling with coefficients.
    /// </summary>
    public enum RGB : int
    {
        NONE = 0,
        RED = 1,
        GREEN = 2,
        BLUE = 4,
        BGR = 8,
        GRAYSCALE = 16
    }

    /// <summary>
    /// Applies an OpenCvSharp arithmetic blend to a 24-bit BGR image.
    /// The blend buffer is interpreted with the same width, height, and row stride as the source.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe Mat ArithmeticBlend(Mat sourceMat, Mat blendMat,CoreLogic.ColorCalculationType calculationType)
    {
        // Null and empty inputs both throw ArgumentNullException. Sizes must match exactly, but
        // the types may differ, because both sides are converted to BGR8 below.
        if (sourceMat == null || sourceMat.Empty()) throw new ArgumentNullException(nameof(sourceMat));
        if (blendMat == null || blendMat.Empty()) throw new ArgumentNullException(nameof(blendMat));
        if (sourceMat.Size() != blendMat.Size()) throw new ArgumentException("Files are different sizes and cannot be blended.");

        Mat arithematic;
        Mat arithematicBlend;

        bool disposeBlendResult;
        // If sourceMat is already CV_8UC3, the blend is written into sourceMat itself and that
        // same object is returned; otherwise a new converted Mat is returned and the caller owns
        // it.
        arithematic = EnsureBgr8(sourceMat, out var disposeSourceResult);
        arithematicBlend = EnsureBgr8(blendMat, out disposeBlendResult);

        try
        {
            // Checked casts make a step that does not fit in an int throw OverflowException
            // instead of wrapping.
            ArithmeticBlendBgr24(
                arithematic.DataPointer,
                checked((int)arithematic.Step()),
                arithematicBlend.DataPointer,
                checked((int)arithematicBlend.Step()),
                arithematic.Cols,
                arithematic.Rows,
                calculationType);
        }
        finally
        {
            // Only the blend side is disposed here; the source side is the return value.
            if (disposeBlendResult) arithematicBlend.Dispose();
        }
        return arithematic;
    }

    /// <summary>
    /// Returns source itself when it is already 8-bit BGR (ownsResult false); otherwise it returns
    /// a new Mat that the caller must dispose.
    /// </summary>
    static Mat EnsureBgr8(Mat source, out bool ownsResult)
    {
        if (source.Type() == MatType.CV_8UC3)
        {
            ownsResult = false;
            return source;
        }

        ownsResult = true;
        Mat converted = new Mat();
        if (source.Type() == MatType.CV_8UC1)
            Cv2.CvtColor(source, converted, ColorConversionCodes.GRAY2BGR);
        else if (source.Type() == MatType.CV_8UC4)
            Cv2.CvtColor(source, converted, ColorConversionCodes.BGRA2BGR);
        else if (source.Type() == MatType.CV_16UC1)
        {
            using var normalized = new Mat();
            // Maps 16-bit to 8-bit by 255/65535: 65535 becomes 255 and 32896 becomes 128.
            source.ConvertTo(normalized, MatType.CV_8UC1, 255.0 / 65535.0);
            Cv2.CvtColor(normalized, converted, ColorConversionCodes.GRAY2BGR);
        }
        else
        {
            source.ConvertTo(converted, MatType.CV_8UC3);
        }
        return converted;
    }

    /// <summary>
    /// Blends the blend buffer into the source in place, row by row over width x 3 bytes. Add uses
    /// saturating SIMD when 128- or 256-bit vectors are accelerated; every other mode goes through
    /// ProcessPixel one pixel at a time. Either path runs in parallel only for at least 32 MiB and
    /// more than one compute worker.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void ArithmeticBlendBgr24(
        byte* sourceBase, 
        int sourceStride, 
        byte* blendBase, 
        int blendStride,
        int width, 
        int height, 
        CoreLogic.ColorCalculationType calculationType)
    {
        if (sourceBase is null) throw new ArgumentNullException(nameof(sourceBase));
        if (blendBase is null) throw new ArgumentNullException(nameof(blendBase));
        if (sourceStride <= 0 || blendStride <= 0 || width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Invalid BGR24 blend dimensions or stride.");

        // Checked arithmetic turns an oversize image into OverflowException instead of a wrong
        // byte count.
        int widthInBytes = checked(width * 3);
        int totalBytes = checked(widthInBytes * height);

        if (calculationType == CoreLogic.ColorCalculationType.Add && IsSaturatingAddBytesAccelerated)
        {
            // When both sides have packed rows, the whole image is added as one flat byte run,
            // which SaturatingAddBytesSimd may split into chunks.
            if (sourceStride == widthInBytes && blendStride == widthInBytes)
            {
                SaturatingAddBytesSimd(sourceBase, blendBase, totalBytes);
                return;
            }

            // Padded rows: only each row's visible bytes are added, so padding bytes are left
            // untouched.
            if (!ShouldParallelizeBlend(totalBytes))
            {
                for (int y = 0; y < height; y++)
                {
                    byte* sourceLine = sourceBase + (y * sourceStride);
                    byte* blendLine = blendBase + (y * blendStride);
                    SaturatingAddBytesSimdSequential(sourceLine, blendLine, widthInBytes);
                }
                return;
            }

            nint capturedSourceBase = (nint)sourceBase;
            nint capturedBlendBase = (nint)blendBase;
            // Rows are independent, so any worker can blend any row; the base pointers are carried
            // into the lambda as nint and cast back.
            Parallel.For(0, height, BlendParallelOptions, y =>
            {
                byte* sourceLine = (byte*)capturedSourceBase + (y * sourceStride);
                byte* blendLine = (byte*)capturedBlendBase + (y * blendStride);
                SaturatingAddBytesSimdSequential(sourceLine, blendLine, widthInBytes);
            });
            return;
        }

        if (!ShouldParallelizeBlend(totalBytes))
        {
            for (int y = 0; y < height; y++)
            {
                byte* sourceLine = sourceBase + (y * sourceStride);
                byte* blendLine = blendBase + (y * blendStride);
                ArithmeticBlendBgr24ScalarRow(sourceLine, blendLine, widthInBytes, calculationType);
            }
            return;
        }

        nint capturedScalarSourceBase = (nint)sourceBase;
        nint capturedScalarBlendBase = (nint)blendBase;
        // Scalar modes are parallelized by row in the same way.
        Parallel.For(0, height, BlendParallelOptions, y =>
        {
            byte* sourceLine = (byte*)capturedScalarSourceBase + (y * sourceStride);
            byte* blendLine = (byte*)capturedScalarBlendBase + (y * blendStride);
            ArithmeticBlendBgr24ScalarRow(sourceLine, blendLine, widthInBytes, calculationType);
        });
    }

    /// <summary>
    /// Parallel only when more than one compute worker is recommended and the run is at least
    /// ParallelBlendThresholdBytes long.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ShouldParallelizeBlend(int totalBytes)
        => CpuBudget.RecommendedComputeWorkers > 1 && totalBytes >= ParallelBlendThresholdBytes;

    /// <summary>
    /// True when either vector width is accelerated; SaturatingAddBytesSimdSequential uses the
    /// widest available width and finishes with single bytes.
    /// </summary>
    private static bool IsSaturatingAddBytesAccelerated
        => Vector256.IsHardwareAccelerated || Vector128.IsHardwareAccelerated;

    /// <summary>
    /// Splits a flat run into 1 MiB chunks for a parallel saturating add. For example, 36,864,000
    /// bytes gives 36 chunks, the last one 163,840 bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void SaturatingAddBytesSimd(byte* source, byte* blend, int byteLength)
    {
        if (!ShouldParallelizeBlend(byteLength))
        {
            SaturatingAddBytesSimdSequential(source, blend, byteLength);
            return;
        }

        int chunkCount = (byteLength + BlendChunkBytes - 1) / BlendChunkBytes;
        nint capturedSource = (nint)source;
        nint capturedBlend = (nint)blend;
        Parallel.For(0, chunkCount, BlendParallelOptions, chunk =>
        {
            int offset = chunk * BlendChunkBytes;
            int count = Math.Min(BlendChunkBytes, byteLength - offset);
            SaturatingAddBytesSimdSequential(
                (byte*)capturedSource + offset,
                (byte*)capturedBlend + offset,
                count);
        });
    }

    /// <summary>
    /// Adds blend into source with byte saturation: 256-bit steps first, then 128-bit steps over
    /// what is left, then single bytes. For 120 bytes with both widths: three 32-byte steps reach
    /// 96, one 16-byte step reaches 112, and 8 bytes are done one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void SaturatingAddBytesSimdSequential(byte* source, byte* blend, int byteLength)
    {
        int offset = 0;

        if (Vector256.IsHardwareAccelerated)
        {
            int vector256Width = Vector256<byte>.Count;
            // Rounded down to a multiple of 32; 100 bytes gives 96.
            int vector256End = byteLength - (byteLength % vector256Width);
            while (offset < vector256End)
            {
                var sourceVector = Unsafe.ReadUnaligned<Vector256<byte>>(source + offset);
                var blendVector = Unsafe.ReadUnaligned<Vector256<byte>>(blend + offset);
                var blended = Vector256.AddSaturate(sourceVector, blendVector);
                Unsafe.WriteUnaligned(source + offset, blended);
                offset += vector256Width;
            }
        }

        if (Vector128.IsHardwareAccelerated)
        {
            int vector128Width = Vector128<byte>.Count;
            // Starts from wherever the 256-bit loop stopped, so only the remainder not covered by
            // whole 32-byte steps is handled here.
            int vector128End = byteLength - (byteLength % vector128Width);
            while (offset < vector128End)
            {
                var sourceVector = Unsafe.ReadUnaligned<Vector128<byte>>(source + offset);
                var blendVector = Unsafe.ReadUnaligned<Vector128<byte>>(blend + offset);
                var blended = Vector128.AddSaturate(sourceVector, blendVector);
                Unsafe.WriteUnaligned(source + offset, blended);
                offset += vector128Width;
            }
        }

        for (; offset < byteLength; offset++)
        {
            // Scalar saturation: 200 + 100 = 300 is stored as 255.
            int sum = source[offset] + blend[offset];
            source[offset] = sum > 255 ? (byte)255 : (byte)sum;
        }
    }

    /// <summary>
    /// Walks one row three bytes (one BGR pixel) at a time; Add is done inline, and other modes go
    /// to ProcessPixel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ArithmeticBlendBgr24ScalarRow(
        byte* sourceLine,
        byte* blendLine,
        int widthInBytes,
        CoreLogic.ColorCalculationType calculationType)
    {
        for (int x = 0; x < widthInBytes; x += 3)
        {
            if (calculationType == CoreLogic.ColorCalculationType.Add)
            {
                int sourceB = sourceLine[x] + blendLine[x];
                int sourceG = sourceLine[x + 1] + blendLine[x + 1];
                int sourceR = sourceLine[x + 2] + blendLine[x + 2];

                // Each channel clamps to 255 on its own: B 250 + 10 becomes 255, while G 5 + 10
                // stays 15.
                sourceLine[x] = sourceB > 255 ? (byte)255 : (byte)sourceB;
                sourceLine[x + 1] = sourceG > 255 ? (byte)255 : (byte)sourceG;
                sourceLine[x + 2] = sourceR > 255 ? (byte)255 : (byte)sourceR;
            }
            else
            {
                ProcessPixel(sourceLine + x, blendLine + x, calculationType);
            }
        }
    }

    #region BITMASTER

    /// <summary>
    /// Overwrites the source pixel's three channels with the chosen combination of source and
    /// blend; a mode not listed here, including Add, leaves the pixel unchanged.
    /// </summary>
    private static unsafe void ProcessPixel(byte* source, byte* blend, CoreLogic.ColorCalculationType calcType)
    {
        // Cache locations for the left (source) and right (blend) channels
        // Note: Order is B, G, R
        byte* s1_b = source,     s2_b = blend;
        byte* s1_g = source + 1, s2_g = blend + 1;
        byte* s1_r = source + 2, s2_r = blend + 2;

        switch (calcType)
        {
            case CoreLogic.ColorCalculationType.Amplitude:
                *s1_b = CalculateAmplitude(*s1_b, *s2_b);
                *s1_g = CalculateAmplitude(*s1_g, *s2_g);
                *s1_r = CalculateAmplitude(*s1_r, *s2_r);
                break;

            // Rounded average: 3 and 4 give 4, and 0 and 255 give 128.
            case CoreLogic.ColorCalculationType.Average:
                *s1_b = (byte)((*s1_b + *s2_b + 1) >> 1);
                *s1_g = (byte)((*s1_g + *s2_g + 1) >> 1);
                *s1_r = (byte)((*s1_r + *s2_r + 1) >> 1);
                break;

            case CoreLogic.ColorCalculationType.Add:
            case CoreLogic.ColorCalculationType.Average | CoreLogic.ColorCalculationType.Add:
                // Add is handled by the row loop in ArithmeticBlendBgr24ScalarRow.
                break;

            // Source minus blend, floored at 0: 50 - 80 gives 0, and 80 - 50 gives 30.
            case CoreLogic.ColorCalculationType.SubtractLeft:
                *s1_b = (byte)Math.Max(0, *s1_b - *s2_b);
                *s1_g = (byte)Math.Max(0, *s1_g - *s2_g);
                *s1_r = (byte)Math.Max(0, *s1_r - *s2_r);
                break;

            // Blend minus source, floored at 0, so the operands are reversed compared with
            // SubtractLeft.
            case CoreLogic.ColorCalculationType.SubtractRight:
                *s1_b = (byte)Math.Max(0, *s2_b - *s1_b);
                *s1_g = (byte)Math.Max(0, *s2_g - *s1_g);
                *s1_r = (byte)Math.Max(0, *s2_r - *s1_r);
                break;

            // Absolute difference, symmetric in both inputs: 50 and 80 give 30.
            case CoreLogic.ColorCalculationType.Difference:
                *s1_b = (byte)Math.Abs(*s1_b - *s2_b);
                *s1_g = (byte)Math.Abs(*s1_g - *s2_g);
                *s1_r = (byte)Math.Abs(*s1_r - *s2_r);
                break;

            // Example: 200 x 128 = 25600, times 1/255 = 100.39, truncated to 100.
            case CoreLogic.ColorCalculationType.Multiply:
                // Scales 255 * 255 down to 65025 before dividing by 255
                *s1_b = (byte)((*s2_b * *s1_b) * Inv255);
                *s1_g = (byte)((*s2_g * *s1_g) * Inv255);
                *s1_r = (byte)((*s2_r * *s1_r) * Inv255);
                break;

            case CoreLogic.ColorCalculationType.Min:
                *s1_b = Math.Min(*s1_b, *s2_b);
                *s1_g = Math.Min(*s1_g, *s2_g);
                *s1_r = Math.Min(*s1_r, *s2_r);
                break;

            case CoreLogic.ColorCalculationType.Max:
                *s1_b = Math.Max(*s1_b, *s2_b);
                *s1_g = Math.Max(*s1_g, *s2_g);
                *s1_r = Math.Max(*s1_r, *s2_r);
                break;
        }
    }

    /// <summary>
    /// Scaled magnitude sqrt(a^2 + b^2) x sqrt(2), saturated to 255. Below a sum of 180 the largest
    /// case is 179 and 0, giving 179 x 1.414 = 253.1, so the cast cannot wrap; a = 30 and b = 40
    /// give 50 x 1.414 = 70.7, stored as 70.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte CalculateAmplitude(byte a, byte b)
    {
        if (a + b >= 180) return 255;

        return (byte)(MathF.Sqrt((a * a) + (b * b)) * MathF.Sqrt(2));
    }

    #endregion

    /// <summary>
    /// Shared KDE kernel constants; EstimateGaussian takes its own copies as parameters rather than
    /// reading these fields.
    /// </summary>
    public static float invNormalizationFactor = 0;
    public static float expCoefficient = 0;
    
    public static Vector256<float>invNorm = Vector256<float>.Zero;
    public static Vector256<float>coeff = Vector256<float>.Zero;

    /// <summary>
    /// Averages a Gaussian kernel over the samples: each sample adds invNorm x exp((x - s)^2 x
    /// coeff). Eight samples are handled per Vector256 step and the rest one by one, and the total
    /// is divided by sampleCount. fSamples must hold at least sampleCount elements.
    /// </summary>
    private static unsafe float EstimateGaussian(
        ushort x,
        float[] fSamples,
        int sampleCount,
        float invNormalizationFactorLocal,
        float expCoefficientLocal,
        Vector256<float> invNormLocal,
        Vector256<float> coeffLocal)
    {
        Vector256<float> xVector = Vector256.Create((float)x);
        Vector256<float> sumVector = Vector256<float>.Zero;
        int i = 0;
        int vectorWidth = Vector256<float>.Count;
        fixed (float* samples = &MemoryMarshal.GetArrayDataReference(fSamples))
        {
            // Only whole groups of Vector256<float>.Count samples are loaded, so the vector load
            // never reads past sampleCount.
            for (; i <= sampleCount - vectorWidth; i += vectorWidth)
            {
                Vector256<float> sample = Vector256.Load(samples + i);
                Vector256<float> diff = Vector256.Subtract(xVector, sample);
                sumVector = Vector256.FusedMultiplyAdd(
                    Vector256.Exp(Vector256.Multiply(Vector256.Multiply(diff, diff), coeffLocal)),
                    invNormLocal,
                    sumVector);
            }

            float total = Vector256.Sum(sumVector);
            for (int j = i; j < sampleCount; j++)
            {
                float sampleValue = fSamples[j];
                // An FMA with a zero addend is just the product exp(...) x
                // invNormalizationFactorLocal, matching what the vector lanes compute.
                float density = MathF.FusedMultiplyAdd(
                    MathF.Exp((x - sampleValue) * (x - sampleValue) * expCoefficientLocal),
                    invNormalizationFactorLocal,
                    0f);
                total += density;
            }
            return total / sampleCount;
        }
    }

    /// <summary>
    /// A wavelength outside the lookup's bounds, including the default -1, never gets KDE levels.
    /// </summary>
    private static bool IsValidKdeWavelength(int waveLength)
        => waveLength >= 0 && waveLength < ValidWavelengthLookup.Length && ValidWavelengthLookup[waveLength];

    /// <summary>
    /// GetOrAdd can run its factory twice in a race, but only the stored Lazy is returned, and its
    /// value is created once even under concurrent access. Each key therefore starts a single
    /// Task.Run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<(ushort, ushort)>>> kdePointTasks = new();
    /// <summary>
    /// Keys whose measurement callback has already been attached; TryAdd on this set gives each key
    /// at most one continuation.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> kdeMeasurementCallbacks = new();
    /// <summary>
    /// Bumped by ResetKdeCaches. It is part of every task key and is compared again before a
    /// callback runs.
    /// </summary>
    private static int kdeGeneration = 0;

    /// <summary>
    /// Joins generation, wavelength, full path, length and write-time ticks, so an edited file or a
    /// new generation never reuses an old task.
    /// </summary>
    private static string GetKdeCacheKey(FileInfo fi, int waveLength, int generation)
    {
        return $"{generation}|{waveLength}|{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// Per-file level results for ComputePointsForFile and ComputeTransmittedLightPointsForFile,
    /// keyed case-insensitively. The TL| prefix keeps the two kinds apart, and ResetKdeCaches
    /// empties the dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (ushort, ushort)> filePointsCache = new (StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resets KDE caches when the folder changes. This will force recalculation on next image load.
    /// </summary>
    private static void ResetKdeCaches()
    {
        kdePointTasks.Clear();
        kdeMeasurementCallbacks.Clear();
        filePointsCache.Clear();
        // The generation advances after clearing, so tasks started under the old number are stored
        // under keys nobody asks for, and their callbacks see a mismatched generation.
        Interlocked.Increment(ref kdeGeneration);
    }

    /// <summary>
    /// Snapshots the event once and calls each handler on its own, logging and skipping any handler
    /// that throws.
    /// </summary>
    private static void NotifyImageFolderChanged()
    {
        Action changed = ImageFolderChanged;
        if (changed is null) return;
        foreach (Action subscriber in changed.GetInvocationList())
        {
            try
            {
                subscriber();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Image folder change subscriber failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns the shared lazy task for this file, wavelength and generation; the histogram is only
    /// used when this call is the one that creates the entry.
    /// </summary>
    private static Lazy<Task<(ushort, ushort)>> GetOrAddKdeTask(
        FileInfo fi,
        int waveLength,
        uint[] histogram,
        int generation,
        out string cacheKey)
    {
        cacheKey = GetKdeCacheKey(fi, waveLength, generation);
        return kdePointTasks.GetOrAdd(cacheKey, _ => new Lazy<Task<(ushort, ushort)>>(
            () => Task.Run(() => CalculateBlackAndWhitePointsKDE(histogram)),
            LazyThreadSafetyMode.ExecutionAndPublication));
    }

    /// <summary>
    /// Starts the estimate if it is not running yet. When a callback is given and none is
    /// registered for the key, the result is reported through that callback from the pool.
    /// </summary>
    private static void StartKdePrecompute(
        FileInfo fi,
        int waveLength,
        uint[] histogram,
        int generation,
        Action<int, ushort, ushort> measurementCallback)
    {
        Task<(ushort, ushort)> pointsTask = GetOrAddKdeTask(
            fi, waveLength, histogram, generation, out string cacheKey).Value;
        // Without a callback, the call only warms the task, so a later GetKdePoints with the same
        // key finds it finished.
        if (measurementCallback is null || !kdeMeasurementCallbacks.TryAdd(cacheKey, 0))
            return;

        _ = pointsTask.ContinueWith(completedTask =>
        {
            try
            {
                // Results are dropped if the folder changed since the load (the generation moved
                // on), or if the estimate failed or was cancelled.
                if (generation != Volatile.Read(ref kdeGeneration)
                    || completedTask.IsFaulted
                    || completedTask.IsCanceled)
                {
                    return;
                }

                (ushort kde_black_point, ushort kde_white_point) = completedTask.Result;
                // Runs on the pool thread that completed the estimate, not on the caller's thread;
                // exceptions from the callback are only traced.
                measurementCallback(waveLength, kde_black_point, kde_white_point);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"WaveLength: {waveLength}, KDE callback error: {ex.Message}");
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Blocks the calling thread until the shared estimate for this key completes, and rethrows its
    /// exception, which the callers catch and trace.
    /// </summary>
    private static (ushort, ushort) GetKdePoints(FileInfo fi, int waveLength, uint[] histogram, int generation)
    {
        return GetOrAddKdeTask(fi, waveLength, histogram, generation, out _)
            .Value
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Calculates black and white points from a histogram using the background-shoulder method.
    /// </summary>
    public static (ushort, ushort) CalculateBlackAndWhitePointsKDE(uint[] histogram)
        => CalculateBackgroundShoulderPoints(histogram, DefaultBackgroundShoulderFraction);

    /// <summary>
    /// Returns the first intensity from minIndex upward at which the running count reaches target,
    /// or maxIndex if it never does. Example: counts of 5 at 10 and 5 at 11 with target 6 return
    /// 11.
    /// </summary>
    private static int PercentileIntensity(uint[] histogram, int minIndex, int maxIndex, long target)
    {
        long cumulative = 0;
        for (int intensity = minIndex; intensity <= maxIndex; intensity++)
        {
            cumulative += histogram[intensity];
            if (cumulative >= target)
                return intensity;
        }
        return maxIndex;
    }

    // Find the plate's signal extent as one contiguous interval: it starts at the
    // first bin above the threshold that is followed by populated bins, and ends
    // once more than maxTrailingZeros empty bins follow the last populated one.
    private static (int Start, int End) FindContiguousHistogramRange(
        uint[] histogram, int threshold = 2, int maxTrailingZeros = 10)
    {
        // A null or empty histogram has no range.
        if (histogram is null || histogram.Length == 0) return (-1, -1);

        int rangeStart = -1;
        int rangeEnd = -1;
        bool started = false;
        int consecutiveActive = 0;
        int trailingZeros = 0;
        for (int i = 0; i < histogram.Length; i++)
        {
            uint count = histogram[i];
            if (!started)
            {
                if (count > threshold)
                {
                    consecutiveActive++;
                    // consecutiveActive counts bins above the threshold seen so far and is not
                    // reset by a low bin. The start is therefore the second or a later such bin
                    // whose next three bins are all non-empty, and a bin within three of the end
                    // cannot start the range.
                    if (consecutiveActive >= 2 &&
                        i + 3 < histogram.Length && histogram[i+1] != 0 &&
                        histogram[i+2] != 0 && histogram[i+3] != 0)
                    {
                        // The start bin itself is not recorded as rangeEnd; since the next bin is
                        // non-empty, rangeEnd becomes at least rangeStart + 1 when that bin is
                        // visited.
                        rangeStart = i;
                        started = true;
                        trailingZeros = 0;
                    }
                }
            }
            else if (count > 0)
            {
                rangeEnd = i;
                trailingZeros = 0;
            }
            else
            {
                // Ends after maxTrailingZeros + 1 consecutive empty bins (11 by default). A
                // populated bin before that resets the count, so shorter gaps are bridged.
                trailingZeros++;
                if (trailingZeros > maxTrailingZeros) break;
            }
        }

        // No start found gives (-1, -1). rangeEnd is the last populated bin before the stop, not
        // the bin where scanning stopped.
        if (rangeStart < 0 || rangeEnd < rangeStart)
            return (-1, -1);
        return (rangeStart, rangeEnd);
    }

    /// <summary>Otsu's optimal bimodal threshold over the plate's contiguous
    /// signal range.</summary>
    public static (ushort, ushort) CalculateOtsuPoints(uint[] histogram)
    {
        var range = FindContiguousHistogramRange(histogram);
        int rangeStart = range.Start;
        int rangeEnd = range.End;
        // (100, 300) is the fallback for no usable range or for a histogram shorter than 100 bins.
        if (rangeStart < 0 || rangeEnd <= rangeStart || histogram.Length < 100)
            return (100, 300);
        // Otsu's split over the range becomes the black point; FinishForeground picks white from
        // the bins above it.
        int black = OtsuThreshold(histogram, rangeStart, rangeEnd);
        return FinishForeground(histogram, black, rangeEnd);
    }

    /// <summary>
    /// Share of the background peak at which the shoulder is placed; 0.1 means the first bin that
    /// falls to 10% of the peak count.
    /// </summary>
    public const double DefaultBackgroundShoulderFraction = 0.1;

    /// <summary>Black point at the first gray level past the dominant low-half
    /// background peak whose count falls to the shoulder fraction of that peak;
    /// the white point is taken from the foreground above it.</summary>
    public static (ushort, ushort) CalculateBackgroundShoulderPoints(
        uint[] histogram, double shoulderFraction = DefaultBackgroundShoulderFraction)
    {
        var range = FindContiguousHistogramRange(histogram);
        int rangeStart = range.Start;
        int rangeEnd = range.End;
        if (rangeStart < 0 || rangeEnd <= rangeStart || histogram.Length < 100) return (100, 300);

        // Only the lower half of the range is searched for the background peak; range 1000..3000
        // searches 1000..2000. Ties keep the lowest gray.
        int lowHullLimit = rangeStart + (rangeEnd - rangeStart) / 2;
        int lowDominantGray = rangeStart;
        uint lowDominantCount = 0;
        for (int gray = rangeStart; gray <= lowHullLimit; gray++)
        {
            if (histogram[gray] <= lowDominantCount) continue;
            lowDominantCount = histogram[gray];
            lowDominantGray = gray;
        }
        // The threshold is truncated. A peak of 5000 at gray 1200 gives 500, and the first bin
        // from 1200 upward with at most 500 pixels, say 1450, becomes black.
        uint threshold = (uint)(lowDominantCount * shoulderFraction);
        // If no bin falls that low, black is the range end, and FinishForeground then sets white
        // to black + 50.
        int black = rangeEnd;
        for (int gray = lowDominantGray; gray <= rangeEnd; gray++)
        {
            if (histogram[gray] > threshold) continue;
            black = gray;
            break;
        }
        return FinishForeground(histogram, black, rangeEnd);
    }

    /// <summary>
    /// White is the 99.5th percentile of the pixels above black, or maxIndex when there are none.
    /// It is then forced to at least 50 above black and at most 65535. Example: black 1450 with a
    /// percentile of 1480 gives white 1500.
    /// </summary>
    private static (ushort, ushort) FinishForeground(uint[] histogram, int black, int maxIndex)
    {
        long foregroundPixels = 0;
        for (int intensity = black + 1; intensity <= maxIndex; intensity++)
            foregroundPixels += histogram[intensity];
        int white = foregroundPixels <= 0
            ? maxIndex
            : PercentileIntensity(
                histogram, black + 1, maxIndex,
                (long)(foregroundPixels * TransmittedLightHighPercentile));
        int minimumRange = Math.Min(black + 50, 65535);
        white = Math.Clamp(white, minimumRange, 65535);
        return ((ushort)black, (ushort)white);
    }

    /// <summary>
    /// Picks the t in [lo, hi] that maximizes w0 x w1 x (mu0 - mu1)^2, the between-class variance
    /// up to a constant factor, with class 0 being bins lo..t. Leading empty bins are skipped, the
    /// loop stops once every pixel is in class 0, an empty range returns lo, and ties keep the
    /// first t.
    /// </summary>
    private static int OtsuThreshold(uint[] histogram, int lo, int hi)
    {
        long total = 0; double sum = 0;
        for (int i = lo; i <= hi; i++) { total += histogram[i]; sum += (double)i * histogram[i]; }
        if (total == 0) return lo;
        long w0 = 0; double sum0 = 0, best = -1; int bestT = lo;
        for (int t = lo; t <= hi; t++)
        {
            w0 += histogram[t];
            if (w0 == 0) continue;
            long w1 = total - w0;
            if (w1 == 0) break;
            sum0 += (double)t * histogram[t];
            double mu0 = sum0 / w0, mu1 = (sum - sum0) / w1;
            double between = (double)w0 * w1 * (mu0 - mu1) * (mu0 - mu1);
            if (between > best) { best = between; bestT = t; }
        }
        return bestT;
    }

    /// <summary>
    /// Lower and upper cumulative fractions for transmitted-light levels, 0.5% and 99.5%;
    /// FinishForeground also uses the high one.
    /// </summary>
    public const double TransmittedLightLowPercentile = 0.005;
    public const double TransmittedLightHighPercentile = 0.995;

    /// <summary>
    /// 0.5% / 99.5% percentiles of a 16-bit histogram, skipping the lowest bin
    /// and the top bins. Histogram index == gray intensity, so the returned values
    /// are in the same coordinate space LevelingFast uses. (100, 300) for an
    /// empty or unreadable histogram.
    /// </summary>
    public static (ushort lowPercentile, ushort highPercentile) CalculateTransmittedLightPoints(uint[] histogram)
    {
        // A null or single-bin histogram has nothing between the excluded ends.
        if (histogram is null || histogram.Length < 2) return (100, 300);
        // For a full 65536-bin histogram this is 65534, so bins 0 and 65535 are skipped; a shorter
        // histogram also drops its last bin.
        int maxIndex = Math.Min(histogram.Length, 65536) - 2;

        long cumulative = 0;
        for (int i = 1; i <= maxIndex; i++)
        {
            cumulative += histogram[i];
        }
        // All counted pixels sit in the skipped bins, so the fallback pair is returned.
        if (cumulative == 0) return (100, 300);

        // Targets are rounded up and are at least 1: with 1,000,000 counted pixels the low target
        // is 5,000 and the high target 995,000.
        int low = PercentileIntensity(histogram, 1, maxIndex, Math.Max(1, (long)Math.Ceiling(cumulative * TransmittedLightLowPercentile)));
        int high = PercentileIntensity(histogram, 1, maxIndex, Math.Max(1, (long)Math.Ceiling(cumulative * TransmittedLightHighPercentile)));
        // Keeps white at least 50 above black, as FinishForeground does.
        high = Math.Clamp(high, Math.Min(low + 50, 65535), 65535);
        return ((ushort)low, (ushort)high);
    }

    public static unsafe (ushort lowPercentile, ushort highPercentile) ComputeTransmittedLightPointsForFile(string path)
    {
        var fi = new FileInfo(path);
        // The TL prefix separates these entries from ComputePointsForFile results in the shared
        // dictionary. A missing file gets 0 length and time in the key, but DecodeToGray16 then
        // throws before anything is stored.
        string cacheKey = $"TL|{fi.FullName}|{(fi.Exists ? fi.Length : 0)}|{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}";
        if (filePointsCache.TryGetValue(cacheKey, out var cached))
            return cached;

        using Mat source = DecodeToGray16(fi);
        using Mat workingSource = source.IsContinuous() ? source : source.Clone();
        // The histogram code takes a raw pointer, which is why a non-continuous Mat is cloned
        // first.
        var measurement = CalculateTransmittedLightPoints(
            CoreLogicMath.Compute16BitGrayscaleHistogram(
                (ushort*)workingSource.Data,
                workingSource.Width,
                workingSource.Height));
        // Concurrent calls for the same file may both compute and both store; the entry is emptied
        // again on the next folder switch.
        filePointsCache[cacheKey] = measurement;
        return measurement;
    }

    /// <summary>
    /// Black and white points for a file, cached by path, length and modification time.
    /// </summary>
    public static unsafe (ushort, ushort) ComputePointsForFile(string path)
    {
        var fi = new FileInfo(path);
        // Key without a prefix, built from full path, length and write-time ticks, so a rewritten
        // file is measured again.
        string cacheKey = $"{fi.FullName}|{(fi.Exists ? fi.Length : 0)}|{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}";
        if (filePointsCache.TryGetValue(cacheKey, out var cached))
            return cached;
        using Mat source = DecodeToGray16(fi);
        using Mat workingSource = source.IsContinuous() ? source : source.Clone();
        // Runs the background-shoulder estimate synchronously, bypassing the generation-keyed task
        // cache.
        var measurement = CalculateBlackAndWhitePointsKDE(CoreLogicMath.Compute16BitGrayscaleHistogram((ushort*)workingSource.Data, workingSource.Width, workingSource.Height));
        filePointsCache[cacheKey] = measurement;
        return measurement;
    }

    // Bounded level LUTs. The table is a pure function of (blackPoint, whitePoint),
    // so a 12-entry LRU (= 1.5 MB worst case) serves every recurring level pair
    // without growing without limit.
    private static readonly object LevelingLutGate = new();
    /// <summary>
    /// Maps (black, white) to its table and to that key's node in LevelingLutUsage, so a hit can
    /// move the node to the back in constant time.
    /// </summary>
    private static readonly Dictionary<(ushort, ushort),
        (ushort[] Table, LinkedListNode<(ushort, ushort)> Node)> LevelingLuts = new();
    /// <summary>
    /// The front holds the least recently used pair, the back the most recently used.
    /// </summary>
    private static readonly LinkedList<(ushort, ushort)> LevelingLutUsage = new();
    private const int MaximumLevelingLutCount = 12;

    /// <summary>
    /// Number of tables currently held, read under the same gate that guards updates.
    /// </summary>
    internal static int CachedLevelingLutCount
    {
        get { lock (LevelingLutGate) return LevelingLuts.Count; }
    }

    /// <summary>
    /// Returns a shared table that maps every 16-bit value to its leveled value; callers only read
    /// it. Requires blackPoint &lt; whitePoint, which LevelingFast enforces before calling.
    /// </summary>
    private static ushort[] GetOrCreateLevelingLut(ushort blackPoint, ushort whitePoint)
    {
        var key = (blackPoint, whitePoint);
        lock (LevelingLutGate)
        {
            // A hit refreshes the pair's position, so it is evicted last.
            if (LevelingLuts.TryGetValue(key, out var cached))
            {
                LevelingLutUsage.Remove(cached.Node);
                LevelingLutUsage.AddLast(cached.Node);
                return cached.Table;
            }

            // GC.AllocateUninitializedArray bypasses the zero-init path; both outer
            // segments are then fully written: [0, blackPoint) = 0 and
            // [whitePoint, end) = 65535, and the ramp in between.
            var lut = GC.AllocateUninitializedArray<ushort>(65537);
            // The extra 65537th entry serves the AVX2 gather in LevelingFast, which reads four
            // bytes at each index and so touches one entry past 65535.
            Array.Clear(lut, 0, blackPoint);
            Array.Fill(lut, (ushort)65535, whitePoint, lut.Length - whitePoint);
            // Example: black 1000 and white 3000 give a scale of 32.7675, so 2000 maps to 1000 x
            // 32.7675 + 0.5 = 32768. White itself maps to 65535.5, truncated to 65535.
            float mapScale = 65535f / (whitePoint - blackPoint);
            for (int pixelValue = blackPoint; pixelValue <= whitePoint; pixelValue++)
            {
                float adjusted = MathF.FusedMultiplyAdd((pixelValue - blackPoint), mapScale, 0.5f);
                lut[pixelValue] = (ushort)adjusted;
            }

            // At capacity, the front (least recently used) table is dropped before the new one is
            // added, so at most 12 tables of 65537 entries are kept.
            if (LevelingLuts.Count == MaximumLevelingLutCount)
            {
                var oldest = LevelingLutUsage.First!;
                LevelingLutUsage.RemoveFirst();
                LevelingLuts.Remove(oldest.Value);
            }
            var node = LevelingLutUsage.AddLast(key);
            LevelingLuts.Add(key, (lut, node));
            return lut;
        }
    }

    /// <summary>
    /// Replaces every pixel of a packed width x height 16-bit buffer in place with its lookup-table
    /// value, one row per parallel iteration.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void LevelingFast(ushort* Ptr, int width, int height, ushort blackpoint, ushort whitepoint)
    {
        // Guard against black==white which would make the LUT scale infinite.
        // A plate whose computed black and white fall on the same 16-bit gray value
        // can't be leveled against itself and is uninformative to display anyway.
        blackpoint = Math.Max(blackpoint, (ushort)1);
        // Example: black 0 and white 0 become 1 and 2; black 1000 and white 900 become 1000 and
        // 1001.
        whitepoint = Math.Clamp(whitepoint, (ushort)(blackpoint + 1), (ushort)65535);

        // The table is shared with other callers and must not be written.
        ushort[] lut = GetOrCreateLevelingLut(blackpoint, whitepoint);
        
        try
        {
            // Capture raw pointers as nint (IntPtr) so Parallel.For can use them
            fixed (ushort* Map = lut)
            {
                nint pixelValueAddress = (nint)Map;
                ushort* basePtr = Ptr; // Capture ushort* into a local variable
            
                // Rows are addressed as basePtr + y x width, so the buffer must have no row
                // padding.
                Parallel.For(0, height, y =>
                {
                    // Cast captured values
                    ushort* mapPtr = (ushort*)pixelValueAddress;
                    // One multiply + add per row
                    ushort* row = basePtr + y * width;
                    int x = 0;

                    if (Avx2.IsSupported)
                    {
                        for (int lastIndex = width - 8; x <= lastIndex; x += 8)
                        {
                            // Eight 16-bit pixels are widened to 32-bit indices.
                            var indices = Avx2.ConvertToVector256Int32(row + x);
                            // Scale 2 turns each index into a byte offset of index x 2, so each
                            // gathered 32-bit lane holds the wanted entry in its low half and the
                            // next table entry in its high half.
                            var gathered = Avx2.GatherVector256((int*)mapPtr, indices, 2);
                            var masked = Avx2.And(gathered, CoreLogicMath.LevelingMask);
                            // The masked 32-bit lanes are narrowed back to eight 16-bit values
                            // with unsigned saturation and stored over the source pixels.
                            var packed = Sse41.PackUnsignedSaturate(masked.GetLower(), masked.GetUpper());
                            Sse2.Store(row + x, packed);
                        }
                    }

                    // Pixels left after the last group of eight, or all of them without AVX2.
                    for (; x < width; x++)
                    {
                        ushort pixelValue = row[x];
                        row[x] = mapPtr[pixelValue];
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Errors are logged together with the table and points and are not rethrown, so the
            // buffer can be left partly leveled.
            ExceptionHelper.LogException(ex, new object[] { lut, blackpoint, whitepoint });
        }
    }

    /// <summary>
    /// Renders a packed 16-bit buffer into 8-bit BGR rows of the given stride, using each pixel's
    /// high byte. With coefficients, that byte is scaled per channel; otherwise a shuffle mask
    /// places it in the chosen channels. Without AVX2 the work is handed to OptimalSimdPortable.
    /// </summary>
    private static unsafe void Optimal_SIMD(ushort* src, byte* dst,
    int width, int height, int stride, RGB Mask, (float B, float G, float R)? VT = null)
    {
        if (!Avx2.IsSupported)
        {
            OptimalSimdPortable(src, dst, width, height, stride, Mask, VT);
            return;
        }

        // 1. Pre-instantiate masks and coefficients outside the loop
        Vector128<byte> mvector1 = default, mvector2 = default, mvector3 = default;
        short kB = 0, kG = 0, kR = 0;

        switch (Mask)
        {
            case RGB.RED: mvector1 = CoreLogicMath.redMask1; mvector2 = CoreLogicMath.redMask2; mvector3 = CoreLogicMath.redMask3; break;
            case RGB.GREEN: mvector1 = CoreLogicMath.greenMask1; mvector2 = CoreLogicMath.greenMask2; mvector3 = CoreLogicMath.greenMask3; break;
            case RGB.BLUE: mvector1 = CoreLogicMath.blueMask1; mvector2 = CoreLogicMath.blueMask2; mvector3 = CoreLogicMath.blueMask3; break;
            case RGB.GRAYSCALE: mvector1 = CoreLogicMath.grayMask1; mvector2 = CoreLogicMath.grayMask2; mvector3 = CoreLogicMath.grayMask3; break;
            case RGB.BGR:
                // Coefficients are Q15 fixed point: 1.0 becomes 32767 and 0.5 becomes 16384, after
                // clamping to 0..1.
                kB = VT.Value.B == 0 ? (short)0 : (short)MathF.Round(Math.Clamp(VT.Value.B, 0f, 1f) * 32767f);
                kG = VT.Value.G == 0 ? (short)0 : (short)MathF.Round(Math.Clamp(VT.Value.G, 0f, 1f) * 32767f);
                kR = VT.Value.R == 0 ? (short)0 : (short)MathF.Round(Math.Clamp(VT.Value.R, 0f, 1f) * 32767f);
                break;
        }

        // ==========================================
        // BRANCH A: BGR RGB SHADING
        // ==========================================
        if (VT is not null && VT.HasValue)
        {
            Vector256<short> vKB = Vector256.Create(kB);
            Vector256<short> vKG = Vector256.Create(kG);
            Vector256<short> vKR = Vector256.Create(kR);

            // Any non-null VT selects this branch, whatever Mask is; ToMatWithColors only passes
            // VT together with RGB.BGR.
            Parallel.For(0, height, row =>
            {
                ushort* s = src + (row * width);
                byte* d = dst + (row * stride);
                int x = 0;

                // Sixteen pixels per step produce 48 output bytes; what is left goes to the scalar
                // tail.
                for (; x <= width - 16; x += 16)
                {
                    // Right-shift all 16 x 16-bit pixels to 8-bit values
                    var gray = Avx2.ShiftRightLogical(Avx.LoadVector256(s + x), 8);

                    // Apply (normalized * kProperty + rounding) >> 15 for each channel.
                    var b = Avx2.MultiplyHighRoundScale(gray.AsInt16(), vKB);
                    var g = Avx2.MultiplyHighRoundScale(gray.AsInt16(), vKG);
                    var r = Avx2.MultiplyHighRoundScale(gray.AsInt16(), vKR);

                    // Pack to 8-bit saturating
                    var packedB = Avx2.PackUnsignedSaturate(b, b);
                    // The pack duplicates each 128-bit lane, so the lower half holds pixels 0..7
                    // and the upper half pixels 8..15 in their first eight bytes.
                    var packedG = Avx2.PackUnsignedSaturate(g, g);
                    var packedR = Avx2.PackUnsignedSaturate(r, r);

                    // Split into lo/hi 128 bits for Ssse3 repacking
                    var blo = packedB.GetLower();
                    var bhi = packedB.GetUpper();
                    var glo = packedG.GetLower();
                    var ghi = packedG.GetUpper();
                    var rlo = packedR.GetLower();
                    var rhi = packedR.GetUpper();

                    // Standard 128-bit B, G, R interleaving shuffles
                    Vector128<byte> lVec, mVec, rVec, llVec;
                    if (Ssse3.IsSupported && Sse2.IsSupported)
                    {
                        lVec = Sse2.Or(Sse2.Or(Ssse3.Shuffle(blo, CoreLogicMath.mB), Ssse3.Shuffle(glo, CoreLogicMath.mG)), Ssse3.Shuffle(rlo, CoreLogicMath.mR));
                        mVec = Sse2.Or(Sse2.Or(Ssse3.Shuffle(blo, CoreLogicMath.mB_hi), Ssse3.Shuffle(glo, CoreLogicMath.mG_hi)), Ssse3.Shuffle(rlo, CoreLogicMath.mR_hi));
                        rVec = Sse2.Or(Sse2.Or(Ssse3.Shuffle(bhi, CoreLogicMath.mB), Ssse3.Shuffle(ghi, CoreLogicMath.mG)), Ssse3.Shuffle(rhi, CoreLogicMath.mR));
                        llVec = Sse2.Or(Sse2.Or(Ssse3.Shuffle(bhi, CoreLogicMath.mB_hi), Ssse3.Shuffle(ghi, CoreLogicMath.mG_hi)), Ssse3.Shuffle(rhi, CoreLogicMath.mR_hi));
                    }
                    else
                    {
                        lVec = Vector128.BitwiseOr(Vector128.BitwiseOr(Vector128.Shuffle(blo, CoreLogicMath.mB), Vector128.Shuffle(glo, CoreLogicMath.mG)), Vector128.Shuffle(rlo, CoreLogicMath.mR));
                        mVec = Vector128.BitwiseOr(Vector128.BitwiseOr(Vector128.Shuffle(blo, CoreLogicMath.mB_hi), Vector128.Shuffle(glo, CoreLogicMath.mG_hi)), Vector128.Shuffle(rlo, CoreLogicMath.mR_hi));
                        rVec = Vector128.BitwiseOr(Vector128.BitwiseOr(Vector128.Shuffle(bhi, CoreLogicMath.mB), Vector128.Shuffle(ghi, CoreLogicMath.mG)), Vector128.Shuffle(rhi, CoreLogicMath.mR));
                        llVec = Vector128.BitwiseOr(Vector128.BitwiseOr(Vector128.Shuffle(bhi, CoreLogicMath.mB_hi), Vector128.Shuffle(ghi, CoreLogicMath.mG_hi)), Vector128.Shuffle(rhi, CoreLogicMath.mR_hi));
                    }

                    // The first 12 bytes of each shuffled vector are concatenated in the order
                    // lVec, mVec, rVec, llVec to fill the 48 bytes of these 16 pixels.
                    ulong lVecUlong = lVec.AsUInt64().GetElement(0); uint lVecUint = lVec.AsUInt32().GetElement(2);
                    ulong mVecUlong = mVec.AsUInt64().GetElement(0); uint mVecUint = mVec.AsUInt32().GetElement(2);
                    ulong rVecUlong = rVec.AsUInt64().GetElement(0); uint rVecUint = rVec.AsUInt32().GetElement(2);
                    ulong hiVecUlong = llVec.AsUInt64().GetElement(0); uint hiVecUint = llVec.AsUInt32().GetElement(2);

                    byte* destPtr = d + x * 3;

                    // Store 48 bytes as one 32-byte and one 16-byte write
                    Vector256<ulong> records = Vector256.Create(lVecUlong, lVecUint | (mVecUlong & 0xFFFFFFFF) << 32, mVecUlong >> 32 | (ulong)mVecUint << 32, rVecUlong);
                    // remain carries rVec bytes 8..11 and llVec bytes 0..11, written right after
                    // the first 32 bytes.
                    UInt128 remain = (UInt128)rVecUint | ((UInt128)(hiVecUlong & 0xFFFFFFFF) << 32) | ((UInt128)(hiVecUlong >> 32) << 64) | ((UInt128)hiVecUint << 96);
                    Unsafe.WriteUnaligned(destPtr, records);
                    Unsafe.WriteUnaligned(destPtr + 32, remain);
                }

                // Scalar tail remaining pixels
                for (; x < width; x++)
                {
                    ushort p16 = s[x];
                    ushort gray = (ushort)(p16 >> 8);
                    // Same rounding as the vector path: gray 200 with kB 16384 gives (3,276,800 +
                    // 16,384) >> 15 = 100.
                    int b = (gray * kB + 16384) >> 15;
                    int g = (gray * kG + 16384) >> 15;
                    int r = (gray * kR + 16384) >> 15;

                    byte* destPtr = d + (x * 3);
                    destPtr[0] = (byte)Math.Clamp(b, 0, 255);
                    destPtr[1] = (byte)Math.Clamp(g, 0, 255);
                    destPtr[2] = (byte)Math.Clamp(r, 0, 255);
                }
            });
        }
        // ==========================================
        // BRANCH B: STANDARD MASK (High Quality Cross-Lane Channel Retention)
        // ==========================================
        else
        {
            // Mask branch: one 8-bit gray value per pixel, spread into BGR by three 16-byte
            // shuffles.
            Parallel.For(0, height, row =>
            {
                ushort* s = src + (row * width);
                byte* d = dst + (row * stride);
                int x = 0;

                for (; x <= width - 16; x += 16)
                {
                    // Load 16 shorts and right-shift to extract the high byte
                    var p1 = Avx.LoadVector256(s + x).AsUInt16();
                    p1 = Avx2.ShiftRightLogical(p1, 8);

                    // Narrow keeps the low byte of each shifted lane, which is the original high
                    // byte, giving 16 gray bytes in pixel order.
                    Vector128<byte> gray = Vector128.Narrow(p1.GetLower(), p1.GetUpper());

                    Vector128<byte> lVec, mVec, rVec;
                    if (Ssse3.IsSupported)
                    {
                        lVec = Ssse3.Shuffle(gray, mvector1);
                        mVec = Ssse3.Shuffle(gray, mvector2);
                        rVec = Ssse3.Shuffle(gray, mvector3);
                    }
                    else
                    {
                        lVec = Vector128.Shuffle(gray, mvector1);
                        mVec = Vector128.Shuffle(gray, mvector2);
                        rVec = Vector128.Shuffle(gray, mvector3);
                    }

                    byte* destPtr = d + (x * 3);
                    // Three unaligned 16-byte stores cover the 48 bytes of these 16 pixels.
                    Unsafe.WriteUnaligned(destPtr, lVec);
                    Unsafe.WriteUnaligned(destPtr + 16, mVec);
                    Unsafe.WriteUnaligned(destPtr + 32, rVec);
                }

                // Scalar tail writing
                for (; x < width; x++)
                {
                    // Tail pixels take the same high byte; a mask not listed in the switch leaves
                    // their three bytes untouched.
                    byte gray = (byte)(s[x] >> 8);
                    byte* destPtr = d + (x * 3);

                    switch (Mask)
                    {
                        case RGB.RED: destPtr[0] = 0; destPtr[1] = 0; destPtr[2] = gray; break;
                        case RGB.GREEN: destPtr[0] = 0; destPtr[1] = gray; destPtr[2] = 0; break;
                        case RGB.BLUE: destPtr[0] = gray; destPtr[1] = 0; destPtr[2] = 0; break;
                        case RGB.GRAYSCALE: destPtr[0] = gray; destPtr[1] = gray; destPtr[2] = gray; break;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Fallback without AVX2 that produces the same bytes, through Vector128 where accelerated and
    /// per-pixel writes otherwise. scaleBgr needs both RGB.BGR and coefficients; BGR without
    /// coefficients, like any unlisted mask, writes plain gray.
    /// </summary>
    static unsafe void OptimalSimdPortable(ushort* src, byte* dst, int width, int height, int stride,
        RGB mask, (float B, float G, float R)? vt)
    {
        // Coefficients follow the Q15 convention of Optimal_SIMD and are 0 when no coefficients
        // are given.
        short scalarKB = vt.HasValue ? (short)Math.Round(Math.Clamp(vt.Value.B, 0f, 1f) * 32767f) : (short)0;
        short scalarKG = vt.HasValue ? (short)Math.Round(Math.Clamp(vt.Value.G, 0f, 1f) * 32767f) : (short)0;
        short scalarKR = vt.HasValue ? (short)Math.Round(Math.Clamp(vt.Value.R, 0f, 1f) * 32767f) : (short)0;
        bool scaleBgr = mask == RGB.BGR && vt.HasValue;

        Vector128<byte> mvector1 = default, mvector2 = default, mvector3 = default;
        switch (mask)
        {
            case RGB.RED: mvector1 = CoreLogicMath.redMask1; mvector2 = CoreLogicMath.redMask2; mvector3 = CoreLogicMath.redMask3; break;
            case RGB.GREEN: mvector1 = CoreLogicMath.greenMask1; mvector2 = CoreLogicMath.greenMask2; mvector3 = CoreLogicMath.greenMask3; break;
            case RGB.BLUE: mvector1 = CoreLogicMath.blueMask1; mvector2 = CoreLogicMath.blueMask2; mvector3 = CoreLogicMath.blueMask3; break;
            case RGB.GRAYSCALE: mvector1 = CoreLogicMath.grayMask1; mvector2 = CoreLogicMath.grayMask2; mvector3 = CoreLogicMath.grayMask3; break;
        }
        bool hasMaskVector = mask is RGB.RED or RGB.GREEN or RGB.BLUE or RGB.GRAYSCALE;

        Parallel.For(0, height, row =>
        {
            ushort* s = src + row * width;
            byte* d = dst + row * stride;
            int x = 0;

            if (Vector128.IsHardwareAccelerated && scaleBgr)
            {
                var kb = Vector128.Create((uint)scalarKB);
                var kg = Vector128.Create((uint)scalarKG);
                var kr = Vector128.Create((uint)scalarKR);
                // Eight pixels per step: their high bytes are widened into two groups of four
                // 32-bit lanes, and each group is scaled per channel.
                for (; x <= width - 8; x += 8)
                {
                    var widened = Vector128.Widen(Vector128.ShiftRightLogical(
                        Unsafe.ReadUnaligned<Vector128<ushort>>(s + x), 8));
                    var gray = widened.Lower;
                    var grayHigh = widened.Upper;
                    byte* destGroup = d + x * 3;
                    // Writes 12 bytes for pixels x..x+3; the next call writes 12 more for
                    // x+4..x+7.
                    WriteScaledBgr4(
                        ScaleGrayVector(gray, kb),
                        ScaleGrayVector(gray, kg),
                        ScaleGrayVector(gray, kr),
                        destGroup);
                    WriteScaledBgr4(
                        ScaleGrayVector(grayHigh, kb),
                        ScaleGrayVector(grayHigh, kg),
                        ScaleGrayVector(grayHigh, kr),
                        destGroup + 12);
                }
            }
            else if (Vector128.IsHardwareAccelerated && hasMaskVector)
            {
                // Sixteen pixels per step, narrowed to bytes and shuffled into 48 BGR bytes, as in
                // the AVX2 mask branch.
                for (; x <= width - 16; x += 16)
                {
                    Vector128<ushort> p1 = Unsafe.ReadUnaligned<Vector128<ushort>>(s + x);
                    Vector128<ushort> p2 = Unsafe.ReadUnaligned<Vector128<ushort>>(s + x + 8);
                    p1 = Vector128.ShiftRightLogical(p1, 8);
                    p2 = Vector128.ShiftRightLogical(p2, 8);
                    Vector128<byte> gray = Vector128.Narrow(p1, p2);
                    byte* g = d + x * 3;
                    Unsafe.WriteUnaligned(g, Vector128.Shuffle(gray, mvector1));
                    Unsafe.WriteUnaligned(g + 16, Vector128.Shuffle(gray, mvector2));
                    Unsafe.WriteUnaligned(g + 32, Vector128.Shuffle(gray, mvector3));
                }
            }

            for (; x < width; x++)
            {
                byte pixel = (byte)(s[x] >> 8);
                WriteOptimalScalarPixel(d + x * 3, pixel, mask, scaleBgr, scalarKB, scalarKG, scalarKR);
            }
        });
    }

    /// <summary>
    /// Computes (gray x scale + 16384) &gt;&gt; 15 in 32-bit lanes. With gray at most 255 and scale
    /// at most 32767 the result is at most 255, so it fits a byte without clamping.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector128<uint> ScaleGrayVector(Vector128<uint> gray, Vector128<uint> scale)
        => Vector128.ShiftRightLogical(
            Vector128.Add(Vector128.Multiply(gray, scale), Vector128.Create(16384u)), 15);

    /// <summary>
    /// Scatters four scaled lanes per channel into four consecutive 3-byte BGR pixels.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void WriteScaledBgr4(Vector128<uint> b, Vector128<uint> g, Vector128<uint> r, byte* dest)
    {
        for (int pixel = 0; pixel < 4; pixel++)
        {
            byte* output = dest + pixel * 3;
            *output = (byte)Vector128.GetElement(b, pixel);
            output[1] = (byte)Vector128.GetElement(g, pixel);
            output[2] = (byte)Vector128.GetElement(r, pixel);
        }
    }

    /// <summary>
    /// Scalar form of both portable paths for one pixel: Q15 scaling, or the gray byte in the
    /// masked channels, with every other mask writing gray to all three.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void WriteOptimalScalarPixel(
        byte* dest, byte pixel, RGB mask, bool scaleBgr,
        short scalarKB, short scalarKG, short scalarKR)
    {
        if (scaleBgr)
        {
            // Same fixed-point convention as the SIMD branch above.
            dest[0] = (byte)((pixel * scalarKB + 16384) >> 15);
            dest[1] = (byte)((pixel * scalarKG + 16384) >> 15);
            dest[2] = (byte)((pixel * scalarKR + 16384) >> 15);
            return;
        }

        switch (mask)
        {
            case RGB.RED: dest[0] = 0; dest[1] = 0; dest[2] = pixel; break;
            case RGB.GREEN: dest[0] = 0; dest[1] = pixel; dest[2] = 0; break;
            case RGB.BLUE: dest[0] = pixel; dest[1] = 0; dest[2] = 0; break;
            default: dest[0] = pixel; dest[1] = pixel; dest[2] = pixel; break;
        }
    }

    /// <summary>
    /// Allocates a new 8-bit BGR Mat and fills it from a packed 16-bit buffer using each pixel's
    /// high byte. The colour tuple selects a scaled tint, a single channel, a pair of channels or
    /// gray. The Mat is disposed if filling throws; otherwise the caller owns it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe Mat ToMatWithColors(ushort* srcPtr, int width, int height, (float B, float G, float R)? vT)
    {
        Mat mat = new(height, width, MatType.CV_8UC3);
        try
        {
            byte* destPtr = (byte*)mat.DataPointer;
            int stride = (int)mat.Step();

            // Optimized BGR Flag Computation
            int bgrFlag = 0;
            bool isBgr = false;

            if (vT.HasValue)
            {
                float b = vT.Value.B, g = vT.Value.G, r = vT.Value.R;

                // Any coefficient other than exactly 0 or 1 means real scaling, e.g. (0.5, 1, 0).
                isBgr = b != 0f && b != 1f || g != 0f && g != 1f || r != 0f && r != 1f;

                if (!isBgr)
                {
                    // With only 0 and 1 values the channels form a bit set, B = 4, G = 2 and R =
                    // 1, so (1, 0, 1) gives 5.
                    bgrFlag |= b == 1f ? 4 : 0;
                    bgrFlag |= g == 1f ? 2 : 0;
                    bgrFlag |= r == 1f ? 1 : 0;
                }
            }

            // Scaled tints go through the Q15 path; exact 0/1 tuples are routed by their flag
            // below.
            if (isBgr) Optimal_SIMD(srcPtr, destPtr, width, height, stride, RGB.BGR, vT);
            else switch (bgrFlag)
            {
                case 1: Optimal_SIMD(srcPtr, destPtr, width, height, stride, RGB.RED); break;
                case 2: Optimal_SIMD(srcPtr, destPtr, width, height, stride, RGB.GREEN); break;
                // Flag 3, green and red: each row is zeroed first because the new Mat is not
                // initialized, then the gray byte is written to bytes 1 and 2 of each pixel,
                // leaving blue at 0.
                case 3: Parallel.For(0, height, row =>
                    {
                        ushort* s = srcPtr + (row * width);
                        byte* d = destPtr + (row * stride);
                        new Span<byte>(d, stride).Clear(); // Zero out gaps for alignment
                        ushort* end = s + width;

                        byte* dPtr = d + 1;
                        byte* dPtr2 = d + 2;

                        while (s < end)
                        {
                            byte val = (byte)(*s >> 8);
                            *dPtr = val;
                            *dPtr2 = val;
                            s++;
                            dPtr += 3;
                            dPtr2 += 3;
                        }
                    });
                        break;
                case 4: Optimal_SIMD(srcPtr, destPtr, width, height, stride, RGB.BLUE); break;
                // Flag 5, blue and red: bytes 0 and 2 carry the gray byte, and green stays 0.
                case 5: Parallel.For(0, height, row =>
                    {
                        ushort* s = srcPtr + (row * width);
                        byte* d = destPtr + (row * stride);
                        new Span<byte>(d, stride).Clear();
                        ushort* end = s + width;

                        byte* dPtr = d;
                        byte* dPtr2 = d + 2;

                        while (s < end)
                        {
                            byte val = (byte)(*s >> 8);
                            *dPtr = val;
                            *dPtr2 = val;
                            s++;
                            dPtr += 3;
                            dPtr2 += 3;
                        }
                    });
                    break;
                // Flag 6, blue and green: bytes 0 and 1 carry the gray byte, and red stays 0.
                case 6: Parallel.For(0, height, row =>
                    {
                        ushort* s = srcPtr + (row * width);
                        byte* d = destPtr + (row * stride);
                        new Span<byte>(d, stride).Clear();
                        ushort* end = s + width;

                        byte* dPtr = d;
                        byte* dPtr2 = d + 1;

                        while (s < end)
                        {
                            byte val = (byte)(*s >> 8);
                            *dPtr = val;
                            *dPtr2 = val;
                            s++;
                            dPtr += 3;
                            dPtr2 += 3;
                        }
                    });
                    break;
                // Flags 0 and 7, meaning no tuple, all zeros or all ones, render plain gray.
                default: Optimal_SIMD(srcPtr, destPtr, width, height, stride, RGB.GRAYSCALE); break;
            }

            return mat;
        }
        catch
        {
            mat.Dispose();
            throw;
        }
    }   

    /// <summary>
    /// Zeroes target pixels outside the clipping, modifying target in place: a pixel is kept where
    /// the positive mask is set and the negative mask is not. Sources are loaded with the caller's
    /// levels, always non-algorithmic, and are thresholded here.
    /// </summary>
    public static void ApplyClipping(
        Mat target,
        string posPath, byte posThresh, ushort posBlack, ushort posWhite, int posExp, int posIdx,
        string negPath, byte negThresh, ushort negBlack, ushort negWhite, int negExp, int negIdx,
        byte[] onnxMask = null,
        bool onnxIsNegative = true,
        int onnxExp = 0)
    {
        if (target == null || target.Empty()) return;
        if (posPath == null && negPath == null && onnxMask == null) return; // Zero overhead early-out

        Mat posSource = null, negSource = null;
        try
        {
            if (!string.IsNullOrEmpty(posPath))
            {
                // Loaded through the regular cached path as a colorized 8-bit image, which
                // GenerateMask then thresholds.
                posSource = LoadImageMat(new FileInfo(posPath), posBlack, posWhite, true, posIdx).image;
            }
            if (!string.IsNullOrEmpty(negPath))
            {
                // When both sides name the same file it is loaded once, and the finally block then
                // disposes it only once.
                if (string.Equals(posPath, negPath, StringComparison.OrdinalIgnoreCase))
                {
                    negSource = posSource; // Zero IO reuse
                }
                else
                {
                    negSource = LoadImageMat(new FileInfo(negPath), negBlack, negWhite, true, negIdx).image;
                }
            }

            ExecuteClipping(target, posSource, posThresh, posExp, negSource, negThresh, negExp, onnxMask, onnxIsNegative, onnxExp);
        }
        finally
        {
            posSource?.Dispose();
            // negSource is disposed only when it is a separate Mat, so a shared source is not
            // disposed twice.
            if (negSource != null && negSource != posSource) negSource.Dispose();
        }
    }

    /// <summary>
    /// Renders a clipping-source image as 16-bit grayscale and thresholds it without
    /// materializing the colorized Mat — for persistent caching by callers that render
    /// many times against the same source/blackpoint/whitepoint (e.g. LevelForm).
    /// The returned mask has the source image's dimensions and capture-time
    /// (expansion included) semantics, so it is only valid for masks built with
    /// the same <paramref name="threshold"/> and <paramref name="expansion"/> —
    /// key callers' cache entries on those.
    /// </summary>
    public static byte[] BuildClippingMask(
        string path, float threshold, ushort blackPoint, ushort whitePoint,
        int expansion, int wavelengthIndex)
    {
        // Returns null for an empty path. Otherwise the source is loaded as leveled 16-bit gray
        // (returnGray16 true) and thresholded against a 0..65535 level.
        if (string.IsNullOrEmpty(path)) return null;
        using Mat source = LoadImageMat(new FileInfo(path), blackPoint, whitePoint, true, wavelengthIndex, null, null, true).image;
        if (source == null || source.Empty()) return null;
        return GenerateMask16(source, threshold, expansion);
    }

    /// <summary>
    /// Applies precomputed clipping masks (from <see cref="BuildClippingMask"/>)
    /// to <paramref name="target"/> — same merge/ONNX/early-out/in-place contract
    /// as <see cref="ApplyClipping"/>, minus the expensive image load + mask
    /// generation, which callers cache across renders instead.
    /// </summary>
    public static void ApplyClippingMasks(
        Mat target,
        byte[] posMask, byte[] negMask,
        byte[] onnxMask = null,
        bool onnxIsNegative = true,
        int onnxExp = 0)
    {
        if (target == null || target.Empty()) return;
        if (posMask == null && negMask == null && onnxMask == null) return;

        // Guard against a stale cache entry whose dimensions no longer match
        // `target` (e.g. template file replaced mid-session).
        int pixelCount = target.Width * target.Height;
        // Masks whose length is not width x height are ignored rather than indexed out of range; a
        // 1000 x 800 target needs 800,000 bytes.
        if (posMask != null && posMask.Length != pixelCount) posMask = null;
        if (negMask != null && negMask.Length != pixelCount) negMask = null;
        if (onnxMask != null && onnxMask.Length != pixelCount) onnxMask = null;

        // Skip masks that would passthrough everything (keep = pos&&!neg
        // degenerates to `keep = pos` when neg is all-zero). GetUniformity
        // exits at the first mismatched byte, so it's cheap on a mixed mask too.
        if (posMask != null && GetUniformity(posMask) == Uniformity.AllOnes) posMask = null;
        // An all-zero negative mask removes nothing, so dropping it saves the per-pixel pass.
        if (negMask != null && GetUniformity(negMask) == Uniformity.AllZeros) negMask = null;

        // masksMayBeShared tells the merge step to clone cached arrays before folding the ONNX
        // mask into them, so the callers' cached masks stay unmodified.
        ExecuteClippingMasks(target, posMask, negMask, onnxMask, onnxIsNegative, onnxExp, masksMayBeShared: true);
    }

    /// <summary>
    /// Builds 8-bit masks from the loaded sources, leaving out masks that would change nothing,
    /// then applies them.
    /// </summary>
    private static void ExecuteClipping(
        Mat target,
        Mat posSource, byte posThresh, int posExp,
        Mat negSource, byte negThresh, int negExp,
        byte[] onnxMask = null,
        bool onnxIsNegative = true,
        int onnxExp = 0)
    {
        byte[] posMask = null;
        byte[] negMask = null;

        if (posSource != null && !posSource.Empty())
        {
            byte[] tempMask = GenerateMask(posSource, posThresh, posExp);
            // An all-ones positive mask keeps every pixel and is left out.
            if (GetUniformity(tempMask) != Uniformity.AllOnes) posMask = tempMask;
        }

        if (negSource != null && !negSource.Empty())
        {
            // If positive and negative work is the same source with identical conditions, deduplicate
            if (posSource == negSource && posThresh == negThresh && posExp == negExp && posMask != null)
            {
                // Same Mat with identical threshold and expansion: the positive array is reused as
                // the negative one instead of thresholding twice.
                negMask = posMask;
            }
            else
            {
                byte[] tempMask = GenerateMask(negSource, negThresh, negExp);
                // An all-zero negative mask removes nothing and is left out.
                if (GetUniformity(tempMask) != Uniformity.AllZeros) negMask = tempMask;
            }
        }

        ExecuteClippingMasks(target, posMask, negMask, onnxMask, onnxIsNegative, onnxExp);
    }

    /// <summary>
    /// Merges an optional ONNX mask into the negative side (OR) or the positive side (AND), then
    /// zeroes every target pixel that is not positive-and-not-negative; a null side means keep-all
    /// or remove-none. 16-bit gray targets go to ApplyClippingMasks16, and everything else is
    /// handled on an 8-bit BGR view.
    /// </summary>
    private static unsafe void ExecuteClippingMasks(
        Mat target,
        byte[] posMask, byte[] negMask,
        byte[] onnxMask = null,
        bool onnxIsNegative = true,
        int onnxExp = 0,
        bool masksMayBeShared = false)
    {
        // The ONNX mask is ignored when its length does not match the target.
        if (onnxMask != null && onnxMask.Length == target.Width * target.Height)
        {
            byte[] effectiveOnnx = onnxMask;
            if (onnxExp != 0)
            {
                // A nonzero onnxExp grows or shrinks the mask through
                // CoreLogicMath.ExpandOrShrinkMask before it is merged.
                effectiveOnnx = CoreLogicMath.ExpandOrShrinkMask(effectiveOnnx, target.Width, target.Height, onnxExp);
            }

            if (onnxIsNegative)
            {
                // Take the ONNX mask as-is when there is none yet, otherwise fold it in via in-place SIMD OR
                if (negMask == null) negMask = effectiveOnnx;
                else
                {
                    // Cloned first when the array may be a caller's cached mask, so the in-place
                    // OR does not leak into later renders.
                    if (masksMayBeShared) negMask = (byte[])negMask.Clone();
                    MergeOrInPlace(negMask, effectiveOnnx);
                }
            }
            else
            {
                if (posMask == null) posMask = effectiveOnnx;
                else
                {
                    if (masksMayBeShared) posMask = (byte[])posMask.Clone();
                    MergeAndInPlace(posMask, effectiveOnnx);
                }
            }
        }

        // Nothing to clip after merging, so the target is left as it is.
        if (posMask == null && negMask == null) return;

        if (target.Type() == MatType.CV_16UC1)
        {
            ApplyClippingMasks16(target, posMask, negMask);
            return;
        }

        // Normalize target buffer to BGR8 to keep memory layouts predictable
        Mat bgrTarget = EnsureBgr8(target, out bool ownsResult);

        try
        {
            int width = bgrTarget.Width;
            int height = bgrTarget.Height;
            byte* destBase = bgrTarget.DataPointer;
            int stride = (int)bgrTarget.Step();

            // fixed on a null array yields a null pointer, which the loops test as 'no mask'
            // instead of reading it.
            fixed (byte* posPinned = posMask, negPinned = negMask)
            {
                byte* bbPos = posPinned;
                byte* bbNeg = negPinned;

                // Pre-create algebraic constants outside of inductions
                Vector256<byte> vAllOnes = Vector256.Create((byte)255);
                Vector256<byte> vZero = Vector256<byte>.Zero;
                
                Parallel.For(0, height, y =>
                {
                    byte* row = destBase + (y * stride);
                    int yOffset = y * width;
                    int x = 0;

                    if (Vector256.IsHardwareAccelerated)
                    {
                        for (; x <= width - 32; x += 32)
                        {
                            // A missing positive mask counts as all 255 and a missing negative
                            // mask as all 0, so keep is pos AND NOT neg for 32 pixels at once.
                            Vector256<byte> posVec = (nint)bbPos != 0 ? Vector256.Load(bbPos + yOffset + x) : vAllOnes;
                            Vector256<byte> negVec = (nint)bbNeg != 0 ? Vector256.Load(bbNeg + yOffset + x) : vZero;

                            // Compute exact bit representation mask pos && !neg
                            Vector256<byte> keep = Vector256.AndNot(posVec, negVec);

                            // MSB masking over 256 bits yields packed bit integer natively
                            int maskBits = (int)Vector256.ExtractMostSignificantBits(keep);

                            // One bit per pixel comes from each byte's top bit; ProcessMixedMask
                            // clears the 3-byte pixels whose bit is 0.
                            ProcessMixedMask(maskBits, row + (x * 3));
                        }
                    }
                    else if (Vector128.IsHardwareAccelerated)
                    {
                        Vector128<byte> v128AllOnes = Vector128.Create((byte)255);
                        Vector128<byte> v128Zero = Vector128<byte>.Zero;
                        for (; x <= width - 16; x += 16)
                        {
                            Vector128<byte> posVec = (nint)bbPos != 0 ? Vector128.Load(bbPos + yOffset + x) : v128AllOnes;
                            Vector128<byte> negVec = (nint)bbNeg != 0 ? Vector128.Load(bbNeg + yOffset + x) : v128Zero;

                            Vector128<byte> keep = Vector128.AndNot(posVec, negVec);
                            uint maskBits = Vector128.ExtractMostSignificantBits(keep);

                            // Same as the 256-bit loop, with 16 pixels and 48 bytes per step.
                            ProcessMixedMask16(maskBits, row + (x * 3));
                        }
                    }

                    // Scalar pixel tail — inline both mask checks per pixel.
                    for (; x < width; x++)
                    {
                        int idx = yOffset + x;
                        // Scalar test: a positive byte of 0 or a nonzero negative byte clears the
                        // pixel, the same rule the vector paths apply to mask bytes of 0 and 255.
                        if ((nint)bbPos != 0 && bbPos[idx] == 0 || (nint)bbNeg != 0 && bbNeg[idx] != 0)
                        {
                            int offset = x * 3;
                            row[offset] = 0; row[offset + 1] = 0; row[offset + 2] = 0;
                        }
                    }
                });
            }

            // When the target was not BGR8, the clipped copy is written back into target, so
            // target ends up as 8-bit BGR.
            if (ownsResult) bgrTarget.CopyTo(target);
        }
        finally
        {
            if (ownsResult) bgrTarget.Dispose();
        }
    }

    /// <summary>
    /// Clears each 16-bit pixel whose positive byte is 0 or whose negative byte is nonzero.
    /// Size-mismatched masks are ignored, and the allow flags let callers restrict which vector
    /// widths are used.
    /// </summary>
    internal static unsafe void ApplyClippingMasks16(
        Mat target, byte[] posMask, byte[] negMask,
        bool allowVector256 = true,
        bool allowVector128 = true)
    {
        if (target == null || target.Empty()) return;
        if (target.Type() != MatType.CV_16UC1)
            throw new ArgumentException("16-bit clipping requires a 16-bit grayscale target.", nameof(target));

        int width = target.Width;
        int height = target.Height;
        // Checked arithmetic turns an overflowing pixel count into OverflowException.
        int pixelCount = checked(width * height);
        if (posMask != null && posMask.Length != pixelCount) posMask = null;
        if (negMask != null && negMask.Length != pixelCount) negMask = null;
        if (posMask is null && negMask is null) return;

        fixed (byte* positivePinned = posMask, negativePinned = negMask)
        {
            byte* positive = positivePinned;
            byte* negative = negativePinned;
            byte* targetBase = target.DataPointer;
            long targetStride = target.Step();
            bool useVector256 = allowVector256 && Vector256.IsHardwareAccelerated;
            bool useVector128 = allowVector128 && Vector128.IsHardwareAccelerated;
            Vector256<byte> allOnes256 = Vector256.Create((byte)255);
            Vector128<byte> allOnes128 = Vector128.Create((byte)255);

            Parallel.For(0, height, y =>
            {
                // Rows use the Mat's own step, so padded 16-bit targets are handled, while the
                // masks are packed at width bytes per row.
                ushort* pixelRow = (ushort*)((nint)targetBase + (nint)(y * targetStride));
                int maskOffset = y * width;
                int x = 0;

                if (useVector256)
                {
                    // 32 mask bytes per step cover 32 pixels, which is 64 bytes of target.
                    for (int last = width - Vector256<byte>.Count;
                         x <= last; x += Vector256<byte>.Count)
                    {
                        ProcessKeepMask256(
                            LoadKeepMask256(positive, negative, maskOffset + x, allOnes256),
                            pixelRow + x);
                    }
                }
                // Continues from where the 256-bit loop stopped, taking any remaining 16-pixel
                // groups.
                if (useVector128)
                {
                    for (int last = width - Vector128<byte>.Count;
                         x <= last; x += Vector128<byte>.Count)
                    {
                        ProcessKeepMask128(
                            LoadKeepMask128(positive, negative, maskOffset + x, allOnes128),
                            pixelRow + x);
                    }
                }
                for (; x < width; x++)
                {
                    int pixelIndex = maskOffset + x;
                    if ((positive != null && positive[pixelIndex] == 0) ||
                        (negative != null && negative[pixelIndex] != 0))
                    {
                        pixelRow[x] = 0;
                    }
                }
            });
        }
    }

    /// <summary>
    /// Bytes are 255 where the pixel stays: positive nonzero (or no positive mask) and negative
    /// zero (or no negative mask).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<byte> LoadKeepMask256(
        byte* positive, byte* negative, int offset, Vector256<byte> allOnes)
    {
        Vector256<byte> keep = allOnes;
        if (positive != null)
        {
            // Equals(mask, zero) marks unselected pixels; invert it to mark
            // pixels to keep.
            keep = Vector256.Xor(Vector256.Equals(
                Vector256.Load(positive + offset), Vector256<byte>.Zero), allOnes);
        }
        // 255 where the negative byte is zero, or everywhere when there is no negative mask; ANDed
        // with keep below.
        Vector256<byte> removed = negative != null
            ? Vector256.Equals(Vector256.Load(negative + offset), Vector256<byte>.Zero)
            : allOnes;
        return Vector256.BitwiseAnd(keep, removed);
    }

    /// <summary>
    /// 128-bit version of LoadKeepMask256 for 16 pixels.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector128<byte> LoadKeepMask128(
        byte* positive, byte* negative, int offset, Vector128<byte> allOnes)
    {
        Vector128<byte> keep = allOnes;
        if (positive != null)
        {
            keep = Vector128.Xor(Vector128.Equals(
                Vector128.Load(positive + offset), Vector128<byte>.Zero), allOnes);
        }
        Vector128<byte> removed = negative != null
            ? Vector128.Equals(Vector128.Load(negative + offset), Vector128<byte>.Zero)
            : allOnes;
        return Vector128.BitwiseAnd(keep, removed);
    }

    /// <summary>
    /// Applies a 32-pixel keep mask: if everything is removed, 64 bytes are zeroed with two stores;
    /// if everything is kept, nothing is done; a mixed mask is split into two 16-pixel halves.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ProcessKeepMask256(Vector256<byte> keep, ushort* pixels)
    {
        var uniformity = ClassifyKeepMask256(keep);
        if (uniformity == Uniformity.AllZeros)
        {
            // Preserve the established 256-bit path for the measured hot case.
            Unsafe.WriteUnaligned(pixels, Vector256<ushort>.Zero);
            Unsafe.WriteUnaligned(pixels + Vector256<ushort>.Count, Vector256<ushort>.Zero);
            return;
        }
        if (uniformity == Uniformity.AllOnes) return;

        ProcessKeepMask128(keep.GetLower(), pixels);
        // The upper 16 mask bytes belong to pixels 16..31, which start 16 ushorts further on.
        ProcessKeepMask128(keep.GetUpper(), pixels + Vector128<byte>.Count);
    }

    /// <summary>
    /// Same for 16 pixels; a mixed mask clears only the pixels whose keep byte is zero, one set bit
    /// of removeMask at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ProcessKeepMask128(Vector128<byte> keep, ushort* pixels)
    {
        var uniformity = ClassifyKeepMask128(keep);
        if (uniformity == Uniformity.AllZeros)
        {
            Unsafe.WriteUnaligned(pixels, Vector128<ushort>.Zero);
            Unsafe.WriteUnaligned(pixels + Vector128<ushort>.Count, Vector128<ushort>.Zero);
            return;
        }
        if (uniformity == Uniformity.AllOnes) return;

        uint removeMask = Vector128.ExtractMostSignificantBits(
            Vector128.Equals(keep, Vector128<byte>.Zero)) & 0xFFFFu;
        // Clears the lowest set bit each round; removeMask 0b1010 zeroes pixels 1 and 3.
        for (; removeMask != 0; removeMask &= removeMask - 1)
        {
            int pixel = BitOperations.TrailingZeroCount(removeMask);
            pixels[pixel] = 0;
        }
    }

    /// <summary>
    /// Classifies a keep mask with a single PTEST when AVX is available: ZF means all zero, CF
    /// means all bits set, and neither means mixed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Uniformity ClassifyKeepMask256(Vector256<byte> keep)
    {
        var ones = Vector256.Create((byte)255);
        if (Avx.IsSupported)
        {
            if (Avx.TestNotZAndNotC(keep, ones)) return Uniformity.Mixed;
            return Avx.TestC(keep, ones) ? Uniformity.AllOnes : Uniformity.AllZeros;
        }
        if (Vector256.EqualsAll(keep, Vector256<byte>.Zero)) return Uniformity.AllZeros;
        return Vector256.EqualsAll(keep, ones)
            ? Uniformity.AllOnes
            : Uniformity.Mixed;
    }

    /// <summary>
    /// Same classification over 16 bytes, using SSE4.1 PTEST or two equality checks.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Uniformity ClassifyKeepMask128(Vector128<byte> keep)
    {
        var ones = Vector128.Create((byte)255);
        if (Sse41.IsSupported)
        {
            if (Sse41.TestNotZAndNotC(keep, ones)) return Uniformity.Mixed;
            return Sse41.TestC(keep, ones) ? Uniformity.AllOnes : Uniformity.AllZeros;
        }
        if (Vector128.EqualsAll(keep, Vector128<byte>.Zero)) return Uniformity.AllZeros;
        return Vector128.EqualsAll(keep, ones)
            ? Uniformity.AllOnes
            : Uniformity.Mixed;
    }

    /// <summary>
    /// Thresholds an image (converted to BGR8 if needed) into one byte per pixel through
    /// CoreLogicMath.ThresholdQuickly, then optionally grows or shrinks the result. The array
    /// starts uninitialized, so ThresholdQuickly must write every byte.
    /// </summary>
    private static unsafe byte[] GenerateMask(Mat source, byte threshold, int expansion)
    {
        Mat bgrSource = EnsureBgr8(source, out bool ownsResult);
        try
        {
            int width = bgrSource.Width;
            int height = bgrSource.Height;
            byte[] mask = GC.AllocateUninitializedArray<byte>(width * height);

            fixed (byte* dest = mask)
            {
                // Passes the BGR Mat's own step, so padded rows are read correctly while the mask
                // itself is packed.
                CoreLogicMath.ThresholdQuickly(bgrSource.DataPointer, dest, width, height, (int)bgrSource.Step(), threshold, true);
            }

            if (expansion != 0)
            {
                mask = CoreLogicMath.ExpandOrShrinkMask(mask, width, height, expansion);
            }

            return mask;
        }
        finally
        {
            if (ownsResult) bgrSource.Dispose();
        }
    }

    /// <summary>
    /// 16-bit-aware counterpart of <see cref="GenerateMask"/>: thresholds a grayscale
    /// (CV_16UC1) canvas directly against a 0-65535 level, bypassing the 8-bit
    /// EnsureBgr8 round-trip that would re-introduce the quantization banding this
    /// whole path is meant to avoid.
    /// </summary>
    internal static byte[] GenerateMask16(
        Mat source, float threshold, int expansion,
        bool allowVector256 = true, bool allowVector128 = true)
    {
        var mask = CoreLogicMath.BuildThresholdMask16(
            source, threshold, allowVector256, allowVector128);
        // A nonzero expansion returns the new array from ExpandOrShrinkMask instead of the
        // thresholded one.
        if (expansion != 0)
            return CoreLogicMath.ExpandOrShrinkMask(mask, source.Width, source.Height, expansion);
        return mask;
    }

    /// <summary>
    /// ANDs src into dst byte by byte over the shorter of the two lengths: 256-bit blocks first,
    /// then 128-bit blocks, then single bytes.
    /// </summary>
    private static unsafe void MergeAndInPlace(byte[] dst, byte[] src)
    {
        int n = Math.Min(dst.Length, src.Length);
        fixed (byte* pDst = dst, pSrc = src)
        {
            int offset = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                for (; offset <= n - Vector256<byte>.Count; offset += Vector256<byte>.Count)
                {
                    var vV1 = Vector256.Load<byte>(pDst + offset);
                    var vV2 = Vector256.Load<byte>(pSrc + offset);
                    Vector256.Store(Vector256.BitwiseAnd(vV1, vV2), pDst + offset);
                }
            }
            if (Vector128.IsHardwareAccelerated)
            {
                for (; offset <= n - Vector128<byte>.Count; offset += Vector128<byte>.Count)
                {
                    var vV1 = Vector128.Load<byte>(pDst + offset);
                    var vV2 = Vector128.Load<byte>(pSrc + offset);
                    Vector128.Store(Vector128.BitwiseAnd(vV1, vV2), pDst + offset);
                }
            }
            for (; offset < n; offset++) pDst[offset] &= pSrc[offset];
        }
    }

    /// <summary>
    /// Clears the 3-byte pixels of a 32-pixel run whose bit in maskBits is 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ProcessMixedMask(int maskBits, byte* ptr)
    {
        // (uint)(maskBits + 1) <= 1 is true only for -1 (all 32 bits set, so everything is kept)
        // and for 0 (so all 96 bytes are cleared).
        if ((uint)(maskBits + 1) <= 1u)
        {
            if (maskBits == 0)
            {
                Vector256<byte> zero = Vector256<byte>.Zero;
                Unsafe.WriteUnaligned(ptr, zero);
                Unsafe.WriteUnaligned(ptr + 32, zero);
                Unsafe.WriteUnaligned(ptr + 64, zero);
            }
            return;
        }
        // Otherwise each of four groups covers 8 pixels (24 bytes), taken from the low byte of
        // maskBits upward.
        for (int group = 0; group < 4; group++)
        {
            byte bits = (byte)maskBits;
            maskBits >>>= 8;
            byte* outOf4 = ptr + group * 24;
            if (bits == 255u) continue;
            // A group with no pixel kept is cleared with one 16-byte store and one 8-byte store.
            if (bits == 0)
            {
                Unsafe.WriteUnaligned(outOf4, Vector128<byte>.Zero);
                *(long*)(outOf4 + 16) = 0;
                continue;
            }
            // prune has a bit set for each pixel to clear; bits 0b11110101 give prune 0b00001010,
            // which clears pixels 1 and 3 of the group.
            int prune = (byte)~bits;
            while (prune != 0)
            {
                int i = BitOperations.TrailingZeroCount(prune);
                int offset = i * 3;
                outOf4[offset] = 0; outOf4[offset + 1] = 0; outOf4[offset + 2] = 0;
                prune &= ~(1 << i);
            }
        }
    }

    /// <summary>
    /// 16-pixel version: only the low 16 bits count. All bits set keeps the 48 bytes, no bits set
    /// clears them, and otherwise the pixels with a 0 bit are cleared.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void ProcessMixedMask16(uint maskBits, byte* ptr)
    {
        // Only the low 16 bits are meaningful.
        maskBits &= 0xFFFFu;
        if (maskBits == 0xFFFFu) return; // Keep everything, no work
        if (maskBits == 0u)
        {
            Vector128<byte> zero = Vector128<byte>.Zero;
            Unsafe.WriteUnaligned(ptr, zero);
            Unsafe.WriteUnaligned(ptr + 16, zero);
            Unsafe.WriteUnaligned(ptr + 32, zero);
            return;
        }
        uint pruneMask = (~maskBits) & 0xFFFFu;
        while (pruneMask != 0u)
        {
            int i = BitOperations.TrailingZeroCount(pruneMask);
            int offset = i * 3;
            ptr[offset] = 0; ptr[offset + 1] = 0; ptr[offset + 2] = 0;
            pruneMask &= ~(1u << i);
        }
    }

    /// <summary>
    /// ORs src into dst over the shorter length, with the same block order as MergeAndInPlace.
    /// </summary>
    private static unsafe void MergeOrInPlace(byte[] dst, byte[] src)
    {
        int n = Math.Min(dst.Length, src.Length);
        fixed (byte* pDst = dst, pSrc = src)
        {
            int offset = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                for (; offset <= n - Vector256<byte>.Count; offset += Vector256<byte>.Count)
                {
                    var vV1 = Vector256.Load<byte>(pDst + offset);
                    var vV2 = Vector256.Load<byte>(pSrc + offset);
                    Vector256.Store(Vector256.BitwiseOr(vV1, vV2), pDst + offset);
                }
            }
            if (Vector128.IsHardwareAccelerated)
            {
                for (; offset <= n - Vector128<byte>.Count; offset += Vector128<byte>.Count)
                {
                    var vV1 = Vector128.Load<byte>(pDst + offset);
                    var vV2 = Vector128.Load<byte>(pSrc + offset);
                    Vector128.Store(Vector128.BitwiseOr(vV1, vV2), pDst + offset);
                }
            }
            for (; offset < n; offset++) pDst[offset] |= pSrc[offset];
        }
    }

    /// <summary>
    /// Result of checking whether a byte run or keep mask is all 0, all 255 (all bits set), or
    /// neither.
    /// </summary>
    private enum Uniformity { Mixed = 0, AllZeros = 1, AllOnes = 2 }

    /// <summary>
    /// Classifies a whole mask by its first block: that block must be all 0 or all 255, and every
    /// later byte must equal it. Null or empty data counts as AllZeros, and arrays shorter than one
    /// vector use the scalar path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Uniformity GetUniformity(byte[] data)
    {
        if (data == null || data.Length == 0) return Uniformity.AllZeros;

        fixed (byte* ptr = data)
        {
            int size = data.Length;
            int offset = 0;

            if (Vector256.IsHardwareAccelerated && size >= Vector256<byte>.Count)
            {
                var v255 = Vector256.Create((byte)255);
                var vZero = Vector256<byte>.Zero;
                int width = Vector256<byte>.Count;

                var firstVec = Vector256.Load(ptr);
                bool allZeros = Vector256.EqualsAll(firstVec, vZero);
                bool all255 = Vector256.EqualsAll(firstVec, v255);

                if (!allZeros && !all255) return Uniformity.Mixed;

                // The first block fixes which uniform value the rest of the array is checked
                // against.
                var targetVec = allZeros ? vZero : v255;
                offset = width;

                // Vectorized loop for remaining uniform verification
                for (; offset <= size - width; offset += width)
                {
                    if (!Vector256.EqualsAll(Vector256.Load(ptr + offset), targetVec))
                        return Uniformity.Mixed;
                }

                // Scalar remainder
                byte targetScalar = allZeros ? (byte)0 : (byte)255;
                // Remainder after the whole vectors; 40 bytes with 256-bit vectors checks bytes
                // 32..39 here.
                for (; offset < size; offset++)
                {
                    if (ptr[offset] != targetScalar) return Uniformity.Mixed;
                }
                return allZeros ? Uniformity.AllZeros : Uniformity.AllOnes;
            }
            else if (Vector128.IsHardwareAccelerated && size >= Vector128<byte>.Count)
            {
                var v255 = Vector128.Create((byte)255);
                var vZero = Vector128<byte>.Zero;
                int width = Vector128<byte>.Count;

                var firstVec = Vector128.Load(ptr);
                bool allZeros = Vector128.EqualsAll(firstVec, vZero);
                bool all255 = Vector128.EqualsAll(firstVec, v255);

                if (!allZeros && !all255) return Uniformity.Mixed;

                var targetVec = allZeros ? vZero : v255;
                offset = width;

                for (; offset <= size - width; offset += width)
                {
                    if (!Vector128.EqualsAll(Vector128.Load(ptr + offset), targetVec))
                        return Uniformity.Mixed;
                }

                byte targetScalar = allZeros ? (byte)0 : (byte)255;
                for (; offset < size; offset++)
                {
                    if (ptr[offset] != targetScalar) return Uniformity.Mixed;
                }
                return allZeros ? Uniformity.AllZeros : Uniformity.AllOnes;
            }

            // Scalar fast path
            byte first = *ptr;
            // A first byte other than 0 or 255 makes the result Mixed straight away.
            if (first == 0 || first == 255)
            {
                bool isZero = first == 0;
                for (offset = 1; offset < size; offset++)
                {
                    if (isZero)
                    {
                        if (ptr[offset] != 0) return Uniformity.Mixed;
                    }
                    else
                    {
                        if (ptr[offset] != 255) return Uniformity.Mixed;
                    }
                }
                return isZero ? Uniformity.AllZeros : Uniformity.AllOnes;
            }

            return Uniformity.Mixed;
        }
    }

    /// <summary>
    /// Diagnostic: periodic thread-pool usage monitor.
    /// </summary>
    public static class ThreadPoolDiagnostics 
    {
        /// <summary>
        /// Timer created by StartMonitoring and disposed by Stop.
        /// </summary>
        private static System.Threading.Timer _monitor;

        /// <summary>
        /// Logs thread-pool usage right away (due time 0) and then every intervalMs milliseconds on
        /// a timer thread.
        /// </summary>
        public static void StartMonitoring(int intervalMs = 2000)
        {
            _monitor = new System.Threading.Timer(static _ =>
            {
                ThreadPool.GetAvailableThreads(out int worker, out int io);
                ThreadPool.GetMaxThreads(out int maxWorker, out int maxIo);

                // Busy workers are the maximum minus the available count.
                int used = maxWorker -worker;
                Trace.WriteLine($"[Pool] Used: {used}, Available: {worker}, IO: {io}");
                
                // Below 8 available worker threads, the process's OS threads that are in a wait
                // state are listed.
                if (worker < 8)
                {
                    Trace.WriteLine("?? LOW THREADS - Dumping stack traces...");
                    DumpManagedStacks();
                }
            }, null, 0, intervalMs);
        }

        /// <summary>
        /// Lists each OS thread of this process that is waiting, with its wait reason; any failure
        /// during the listing is only traced.
        /// </summary>
        public static void DumpManagedStacks()
        {
            try
            {
                var process = System.Diagnostics.Process.GetCurrentProcess();
                foreach (System.Diagnostics.ProcessThread pt in process.Threads)
                {
                    if (pt.ThreadState == System.Diagnostics.ThreadState.Wait)
                    {
                        Trace.WriteLine($"  Thread {pt.Id}: Waiting, Reason={pt.WaitReason}");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"  Dump failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Disposing the timer stops further ticks; does nothing when monitoring never started.
        /// </summary>
        public static void Stop() => _monitor?.Dispose();
    }

}
