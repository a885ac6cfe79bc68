using CoreImageLoader;
using CommunityToolkit.HighPerformance;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;

public class HybridCache
{
    // Fast lookup for normalized full paths and original case-sensitive file names.
    FrozenDictionary<string, int> fileIndexMap;
    FrozenDictionary<string, string> cachedPathsByFullPath;
    FrozenDictionary<string, string> cachedPathsByFileName;
    FrozenSet<string> cachedFileNames;
    static readonly ConcurrentDictionary<string, byte> missingChannelWarnings = new(StringComparer.OrdinalIgnoreCase);
    static readonly Regex[] ChannelPatterns =
    [
        // Legacy names: Data_A01_2_Ch1_2026.01.01_00-00-01.tif.
        new Regex(@"(?:^|_)Ch(?<channel>\d+)(?:_|$)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
        // Current named filenames: PLATE_A01_01_TIFF_00-10.AF680.tiff.
        new Regex(@"_TIFF_\d+-\d+\.AF(?<channel>\d+)\.tiff?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
        // Current sequence filenames: Data00002A01_00001.AF488.tiff.
        new Regex(@"_(?!TIFF)\d+\.AF(?<channel>\d+)\.tiff?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
    ];

    // Decoded image per slot
    UnmanagedArray[] cache;
    public long[] lastAccessTimes;
    long[] scratch;
    int maxImages;
    int loadedCount;
    double memoryFraction;
    int templateWidth;
    int templateHeight;
    int activePrefetchDecodes;
    long lastRecalcTick;
    const long RECALC_INTERVAL_MS = 5000;
    const double StandardMemoryFraction = 0.15;
    const double WorkstationMemoryFraction = 0.20;
    const double SAFETY_MARGIN = 0.75;
    const long WorkstationMemoryThresholdBytes = 34359738368; // 32 GiB
    const ulong PrefetchMemoryReserveBytes = 64UL * 1024UL * 1024UL;
    readonly int imageSizeBytes;

    /// <summary>
    /// Fraction of the post-reserve commit headroom in play-back prefetch's commit cap
    /// (<see cref="CapByCommit"/>). The rest is the actively-displayed image plus load
    /// worker in-flight decodes, so raising this lets the backlog cache more; past the
    /// point they stop displacing the page file or failing allocations — diminishing
    /// returns despite the increasingly alarming slowdown a near-exhausted commit brings.
    /// </summary>
    const double CommitHeadroomShare = 0.5;

    readonly bool decodedDiskCacheEnabled;

    // Per-slot locks allow concurrent reads but serialize eviction + load
    object[] slotLocks;

    // Target is loadedCount - 1 so there is always at least one free slot available before
    // a new image is loaded. When the cache is filled to the brim every load would otherwise have to
    // evict to make room, stalling the caller while the memory tries to page and swap.
    const int EVICT_WATERMARK = 1;

    int UseWidth => templateWidth;
    int UseHeight => templateHeight;

    internal int TemplateWidth => UseWidth;
    internal int TemplateHeight => UseHeight;
    internal bool IsPrimaryCache => CoreLogic.IsPrimaryCache(this);

    /// <summary>
    /// False once a re-scan supersedes this cache (<see cref="CoreLogic.GetCacheForFolder"/>
    /// disposes an obsolete cache). Readers mostly want a correct answer, not a fast
    /// failure: between supersede and drain the images still read valid, and
    /// <see cref="TryResolveFullPathInstance"/> goes through FrozenDictionary, which Dispose
    /// cannot invalidate — only ClearCache(), which nothing calls on a CAS-superseded cache.
    /// The flag exists for diagnostics and for callers that want one explicit "still
    /// trust this cache" check without reasoning about supersede timing.
    /// </summary>
    public bool IsReady { get; private set; }

    internal int LoadedCount => Volatile.Read(in loadedCount);

    internal static double GetMemoryFractionForTotalAvailableMemory(long totalAvailableMemoryBytes)
    {
        // Machines with 32 GiB or more give the cache 20% of the budget instead of 15%.
        return totalAvailableMemoryBytes < WorkstationMemoryThresholdBytes
            ? StandardMemoryFraction
            : WorkstationMemoryFraction;
    }

    internal static bool HasPrefetchMemoryHeadroom(ulong availablePhysicalMemoryBytes,
        int imageSizeBytes, int activePrefetchDecodes)
    {
        if (imageSizeBytes <= 0) return false;
        // Each in-flight decode is counted at twice the image size, and one more is counted for
        // the decode about to start. With a 32 MiB image and 2 active decodes, 192 MiB plus the 64
        // MiB reserve must be free.
        ulong activeDecodes = (ulong)imageSizeBytes * 2UL * (ulong)(Math.Max(0, activePrefetchDecodes) + 1);
        return availablePhysicalMemoryBytes >= PrefetchMemoryReserveBytes + activeDecodes;
    }

    bool TryBeginPrefetchDecode()
    {
        // When memory cannot be read, the prefetch proceeds without a slot, yet EndPrefetchDecode
        // still decrements. The counter can then go negative, and the Math.Max in
        // HasPrefetchMemoryHeadroom keeps a negative count from lowering the requirement.
        if (!TryGetPrefetchMemoryHeadroom(out var availablePhysical))
            return true;

        while (true)
        {
            int active = Volatile.Read(in activePrefetchDecodes);
            if (!HasPrefetchMemoryHeadroom(availablePhysical, imageSizeBytes, active))
                return false;
            // Compare-and-swap loop: the counter only rises while the headroom check still holds
            // for the value that was read. Two threads therefore cannot both claim the last free
            // decode.
            if (Interlocked.CompareExchange(ref activePrefetchDecodes, active + 1, active) == active)
                return true;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void EndPrefetchDecode()
    {
        Interlocked.Decrement(ref activePrefetchDecodes);
    }

    /// <summary>
    /// True when a prefetch decode failed because memory got tight *during* this
    /// particular decode, as opposed to failing on the same steady cache-full pressure
    /// that ended the prefetch run. Either way the right response is what the caller
    /// already does: stop prefetching and leave the normal try/catch fallback to decode
    /// synchronously would only turn "stay responsive" into "block play-back and run the
    /// machine out of memory", which is precisely what this guards against.
    /// </summary>
    internal static bool IsRecoverablePrefetchMemoryFailure(Exception exception)
    {
        if (exception is OutOfMemoryException) return true;
        if (exception is not OpenCvSharp.OpenCVException) return false;

        var message = exception.Message;
        return !string.IsNullOrWhiteSpace(message) &&
               (message.Contains("failed to allocate", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("out of memory", StringComparison.OrdinalIgnoreCase));
    }

    static bool TryGetPrefetchMemoryHeadroom(out ulong headroomBytes)
    {
        headroomBytes = 0;
        if (!SystemMemory.TryRead(out var snapshot))
            return false;

        // Bounded by the tighter of physical RAM and commit: on a memory-restricted
        // run the commit limit binds first and there is no point pretending more of
        // it is reachable than the page file says.
        headroomBytes = Math.Min(snapshot.AvailablePhysicalBytes, snapshot.SpareCommitBytes);
        return true;
    }

    /// <summary>
    /// Image-count cap for cached backlog built BEFORE a load — the same logic the
    /// post-load path (<see cref="CapByCommit"/>) applies, expressed over a plain
    /// capacity. The post-load path measures current commit as a (committed, capacity)
    /// pair, so calling it at <c>loadedCount == 0 </c> would measure pre-load as a jump
    /// to some unrelated nonzero commit. Each additional cached backlog image raises
    /// commit by <paramref name="imageSizeBytes"/> of headroom and a load occupies
    /// up to <paramref name="imageSizeBytes"/> itself at peak.
    /// </summary>
    internal static int CalculateMaxImagesForCommit(int fileCount, int loadedImages,
        ulong commitLimitBytes, ulong availableCommitBytes, int imageSizeBytes)
    {
        if (fileCount <= 0 || imageSizeBytes <= 0) return 0;
        if (commitLimitBytes == 0) return fileCount; // headroom unknown — leave the cap alone

        // Keep the same page-file float that SystemMemory.CapProposal reserves, so the cap
        // stops where that enforcement floor begins rather than registering as a spike.
        var reserve = (long)Math.Min(SystemMemory.CommitReserveBytes(commitLimitBytes), long.MaxValue);
        // The available figure is clamped to long.MaxValue before the subtraction, so a huge ulong
        // cannot wrap to a negative long.
        var available = (long)Math.Min(availableCommitBytes, (ulong)long.MaxValue) - reserve;
        long proposal = available >= 0
            ? loadedImages + (long)(available * CommitHeadroomShare / imageSizeBytes)
            : loadedImages - (-available + imageSizeBytes - 1) / imageSizeBytes;

        // Never fewer than 8 images and never more than there are files. With 1 GiB spare above
        // the reserve, a 32 MiB image and 10 loaded, the proposal is 10 + 0.5 * 1024 / 32 = 26.
        return (int)Math.Min(fileCount, Math.Max(8L, proposal));
    }

    int CapByCommit(int capacity, int fileCount, int loadedImages)
    {
        if (!SystemMemory.TryRead(out var snapshot))
            return capacity; // cannot read it — platform with no reading, leave the cap alone

        int proposal = CalculateMaxImagesForCommit(fileCount, loadedImages,
            snapshot.CommitLimitBytes, snapshot.AvailableCommitBytes, imageSizeBytes);

        return Math.Min(capacity, proposal);
    }

    /// <summary>
    /// Calculate maxImages from GCMemoryInfo — handles unmanaged memory correctly.
    /// Uses TotalAvailableMemoryBytes - HeapSizeBytes as the memory budget,
    /// since unmanaged allocations are invisible to GC.GetTotalMemory() but
    /// always make the GC believe it has plenty of headroom.
    /// </summary>
    internal static int CalculateMaxImagesForMemory(int fileCount,
        long totalAvailableMemoryBytes,
        long committedBytes,
        long fragmentedBytes,
        int imageSizeBytes)
    {
        return CalculateMaxImagesForMemory(fileCount, totalAvailableMemoryBytes, committedBytes,
            fragmentedBytes, imageSizeBytes, GetMemoryFractionForTotalAvailableMemory(totalAvailableMemoryBytes));
    }

    internal static int CalculateMaxImagesForMemory(int fileCount,
        long totalAvailableMemoryBytes,
        long committedBytes,
        long fragmentedBytes,
        int imageSizeBytes,
        double memoryFraction)
    {
        if (fileCount <= 0 || imageSizeBytes <= 0)
            return 0;

        long availableForCache = Math.Max(0,
            totalAvailableMemoryBytes - committedBytes - fragmentedBytes);

        // Example: 16 GiB available with 1 GiB of heap and no fragmentation, fraction 0.15, margin
        // 0.75, a 32 MiB image: 15 GiB * 0.15 * 0.75 / 32 MiB = 54 images. The floor of 8 still
        // applies when the budget is zero.
        int proposal = (int)Math.Max(8,
            availableForCache * memoryFraction * SAFETY_MARGIN / imageSizeBytes);
        return Math.Min(fileCount, proposal);
    }

    double EffectiveMemoryFraction(long totalAvailableMemoryBytes)
    {
        // A fraction of zero or less means no override was given, so the RAM-based default is
        // used.
        return memoryFraction > 0
            ? memoryFraction
            : GetMemoryFractionForTotalAvailableMemory(totalAvailableMemoryBytes);
    }

    int RecalculateCapacity()
    {
        var gcInfo = GC.GetGCMemoryInfo();
        int capacity = CalculateMaxImagesForMemory(
            cache.Length,
            gcInfo.TotalAvailableMemoryBytes,
            gcInfo.HeapSizeBytes,
            gcInfo.FragmentedBytes,
            imageSizeBytes,
            EffectiveMemoryFraction(gcInfo.TotalAvailableMemoryBytes));

        // Unmanaged image buffers are invisible to the GC figures above, so the
        // memory-based capacity is further bounded by the system commit headroom,
        // measured against the images this cache currently holds.
        return CapByCommit(capacity, cache.Length, Volatile.Read(in loadedCount));
    }

    public void SetMemoryFraction(double fraction)
    {
        memoryFraction = fraction;
        int updated = RecalculateCapacity();
        Volatile.Write(ref maxImages, updated);
        if (Volatile.Read(in loadedCount) > updated)
        {
            lock (uLock)
            {
                // Checked again under uLock because another thread may have evicted, or capacity
                // may have changed, after the unlocked check above.
                if (loadedCount > maxImages)
                    EvictToTarget(maxImages);
            }
        }
    }

    void CheckAdjustCapacity()
    {
        long now = Environment.TickCount64;
        long observed = Volatile.Read(in lastRecalcTick);
        if (now - observed < RECALC_INTERVAL_MS)
            return;

        // The worker thread and the UI thread can each reach this after the interval,
        // and each would run eviction — disposing of slots the other is still reading.
        // The winner alone recalculates; if the interval is still unconsumed the worker
        // catches up on its next call.
        if (Interlocked.CompareExchange(ref lastRecalcTick, now, observed) != observed)
            return;

        int fresh = RecalculateCapacity();
        int current = Volatile.Read(in maxImages);
        if (fresh == current)
            return;

        Volatile.Write(ref maxImages, fresh);

        if (loadedCount > fresh)
        {
            lock (uLock)
            {
                if (loadedCount > maxImages)
                    EvictToTarget(maxImages);
            }
        }

        Trace.WriteLine($"[Cache] Capacity adjusted: {current} → {fresh} " +
                  $"(loaded: {loadedCount})");
    }

    public bool IsDecodedDiskCacheEnabled => decodedDiskCacheEnabled;

    public HybridCache(string folderPath, long imageSizeBytes)
        : this(folderPath, imageSizeBytes, false, 0)
    {
    }

    public HybridCache(string folderPath, long imageSizeBytes, bool enableDecodedDiskCache)
        : this(folderPath, imageSizeBytes, enableDecodedDiskCache, 0)
    {
    }

    public HybridCache(string folderPath, long imageSizeBytes, bool enableDecodedDiskCache, double memoryFraction)
        : this(folderPath, imageSizeBytes, enableDecodedDiskCache, memoryFraction, 0, 0)
    {
    }

    string cachedFolderPath = "";

    readonly int workers = CpuBudget.RecommendedIoWorkers;
    readonly object uLock = new object();

    public HybridCache(string folderPath, long imageSizeBytes, bool enableDecodedDiskCache, double memoryFraction,
        int templateWidth, int templateHeight)
    {
        this.imageSizeBytes = (int)imageSizeBytes;
        this.decodedDiskCacheEnabled = enableDecodedDiskCache;
        this.memoryFraction = memoryFraction;
        this.templateWidth = templateWidth;
        this.templateHeight = templateHeight;
        Initialize(folderPath, (int)imageSizeBytes);
        IsReady = true;
    }

    void Initialize(string folderPath, int imageSizeBytes)
    {
        var files = Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
            .Where(IsTiffFilePath)
            .ToArray();

        int count = files.Length;
        EnsureTemplateDimensions(files);

        slotLocks = new object[count];
        for (int i = 0; i < count; i++)
            slotLocks[i] = new object();

        cache = new UnmanagedArray[count];
        lastAccessTimes = new long[count];
        scratch = new long[count];
        var fileIndexMap = new Dictionary<string, int>(count, StringComparer.OrdinalIgnoreCase);
        var cachedPathsByFullPath = new Dictionary<string, string>(count, StringComparer.OrdinalIgnoreCase);
        var cachedPathsByFileName = new Dictionary<string, string>(count, StringComparer.OrdinalIgnoreCase);
        var cachedFileNames = new HashSet<string>(count, StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < count; i++)
        {
            string path = files[i];
            string normalizedPath = NormalizeFilePath(path);
            string fileName = GetCrossPlatformFileName(path);
            fileIndexMap[normalizedPath] = i;
            cachedPathsByFullPath[normalizedPath] = path;
            // TryAdd keeps the first path for a file name, so a later file with the same name in
            // different case does not replace it.
            cachedPathsByFileName.TryAdd(fileName, path);
            cachedFileNames.Add(fileName);
        }

        this.fileIndexMap = fileIndexMap.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        this.cachedPathsByFullPath = cachedPathsByFullPath.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        this.cachedPathsByFileName = cachedPathsByFileName.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        this.cachedFolderPath = NormalizeDirectoryPath(folderPath);
        this.cachedFileNames = cachedFileNames.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        // Static and shared across instances, so building any cache re-enables warnings already
        // given for other folders.
        missingChannelWarnings.Clear();

        var gcInfo = GC.GetGCMemoryInfo();
        loadedCount = 0;
        // loadedCount is 0 here, so the commit cap is measured with no images loaded.
        maxImages = CapByCommit(CalculateMaxImagesForMemory(count,
            gcInfo.TotalAvailableMemoryBytes,
            gcInfo.HeapSizeBytes,
            gcInfo.FragmentedBytes,
            imageSizeBytes,
            EffectiveMemoryFraction(gcInfo.TotalAvailableMemoryBytes)), count, 0);
    }

    void EnsureTemplateDimensions(string[] files)
    {
        if (templateWidth > 0 && templateHeight > 0)
            return;

        if (files == null || files.Length == 0)
            return;

        try
        {
            // The first TIFF sets the template size for every slot. If it fails to decode, the
            // dimensions stay zero and loads produce empty buffers.
            using var mat = CoreLogic.DecodeToGray16(new FileInfo(files[0]));
            templateWidth = mat.Width;
            templateHeight = mat.Height;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Cache] Could not determine template dimensions from {files[0]}: {ex.Message}");
        }
    }

    public static bool TryResolveCachedFullPath(string candidatePath, out string resolvedPath)
    {
        resolvedPath = null;
        if (string.IsNullOrWhiteSpace(candidatePath)) return false;

        string folder = Path.GetDirectoryName(candidatePath);
        if (string.IsNullOrWhiteSpace(folder)) return false;
        return CoreLogic.TryGetCacheForFolder(folder, out var cache) &&
               cache.TryResolveFullPathInstance(candidatePath, out resolvedPath);
    }

    public static bool TryResolveCachedImagePath(string baseFolder, string fileName, out string resolvedPath)
    {
        resolvedPath = null;
        if (string.IsNullOrWhiteSpace(baseFolder) || string.IsNullOrWhiteSpace(fileName))
            return false;

        return CoreLogic.TryGetCacheForFolder(baseFolder, out var cache) &&
               cache.TryResolveImagePathInstance(baseFolder, fileName, out resolvedPath);
    }

    bool TryResolveFullPathInstance(string candidatePath, out string resolvedPath)
    {
        resolvedPath = null;
        var pathsByFullPath = cachedPathsByFullPath;
        if (pathsByFullPath == null) return false;

        return pathsByFullPath.TryGetValue(NormalizeFilePath(candidatePath), out resolvedPath);
    }

    bool TryResolveImagePathInstance(string baseFolder, string fileName, out string resolvedPath)
    {
        resolvedPath = null;
        var pathsByFileName = cachedPathsByFileName;
        if (pathsByFileName == null || pathsByFileName.Count == 0) return false;
        if (!IsCompatibleCachedFolder(baseFolder, cachedFolderPath)) return false;

        return pathsByFileName.TryGetValue(GetCrossPlatformFileName(fileName), out resolvedPath);
    }

    internal bool MatchesFolder(string folder)
    {
        return IsCompatibleCachedFolder(folder, cachedFolderPath);
    }

    internal string CachedFolderPath => cachedFolderPath;

    internal double MemoryFraction => memoryFraction;

    static bool IsTiffFilePath(string path)
    {
        string extension = Path.GetExtension(path);
        return extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
    }

    static string GetCrossPlatformFileName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;

        string trimmed = path.Trim().Trim('"');
        // Both separator styles are handled, so a Windows path still yields its file name on other
        // platforms.
        int lastAnySeparator = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        if (lastAnySeparator < 0 || lastAnySeparator >= trimmed.Length - 1)
            return Path.GetFileName(trimmed);

        return trimmed.Substring(lastAnySeparator + 1);
    }

    static string NormalizeFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // A path that GetFullPath rejects is used trimmed as is, so lookups miss instead of
        // throwing.
        try { return Path.GetFullPath(path); }
        catch { return path.Trim(); }
    }

    static bool IsCompatibleCachedFolder(string baseFolder, string cacheFolder)
    {
        if (string.IsNullOrWhiteSpace(cacheFolder)) return false;

        string requested = NormalizeDirectoryPath(baseFolder);
        string cached = NormalizeDirectoryPath(cacheFolder);
        if (string.Equals(requested, cached, StringComparison.OrdinalIgnoreCase))
            return true;

        // A single timepoint0 folder can be treated as a pillar image because its files
        // contain no cycle directories. Accept only that one-hop relationship.
        if (string.Equals(NormalizeDirectoryPath(Path.Combine(requested, "timepoint0")),
                          cached,
                          StringComparison.OrdinalIgnoreCase))
            return true;

        var parent = Directory.GetParent(cached);
        return parent != null && string.Equals(NormalizeDirectoryPath(parent.FullName), requested, StringComparison.OrdinalIgnoreCase);
    }

    static string NormalizeDirectoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { path = Path.GetFullPath(path); }
        catch { path = path.Trim(); }

        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public UnmanagedArray GetOrAdd(FileInfo fi, bool backgroundWorker = false)
    {
        return GetOrAdd(fi, backgroundWorker, -1);
    }

    public unsafe UnmanagedArray GetOrAdd(FileInfo fi, bool backgroundWorker, int waveLength)
    {
        int w = UseWidth;
        int h = UseHeight;

        if (!fileIndexMap.TryGetValue(NormalizeFilePath(fi.FullName), out int slot))
        {
            // A miss means this cache indexed a different folder than the one just opened.
            // Handing back a zero-filled blank hides that and yields zero-valued
            // measurements, so fail loudly instead.
            var missDir = NormalizeDirectoryPath(fi.DirectoryName ?? "");
            if (!string.IsNullOrEmpty(cachedFolderPath) &&
                !string.Equals(missDir, cachedFolderPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"HybridCache indexes '{cachedFolderPath}' but was asked for '{fi.FullName}', " +
                    "which is in a different folder. The wrong plate cache was used; refusing to " +
                    "substitute a blank image, which would yield zero-valued measurements.");

            // A real file can legitimately be absent from the cache's index when a background
            // load publishes the template cache after this synchronous read has already resolved
            // the same folder. Preserve the image instead of converting it to a zero-filled blank.
            if (fi.Exists)
            {
                Trace.WriteLine("[Cache] Existing image was absent from the scanned index; loading it directly: " + fi.FullName);
                // Loaded straight into a fresh buffer that is never stored in a slot, so it does
                // not count toward loadedCount and the caller owns it alone.
                return LoadFile(fi);
            }

            WarnIfChannelMissing(fi, waveLength);

            Trace.WriteLine("[Cache] Requested image is not in the scanned folder: " + fi.FullName);
            // Blank images are at least 1x1, so a cache with no template dimensions still returns
            // a usable buffer.
            return CreateBlankImage(w, h);
        }

        lock (slotLocks[slot])
        {
            var canonical = cache[slot];

            if (canonical == null)
            {
                // Reserve one slot below the cap for new work.
                int loadTarget = maxImages - EVICT_WATERMARK;

                if (backgroundWorker)
                {
                    if (Volatile.Read(in loadedCount) >= loadTarget)
                        return null;
                }
                else
                {
                    // Foreground loads are never skipped: refresh the capacity and, when the
                    // cache is at its target, evict the oldest half to make room.
                    CheckAdjustCapacity();

                    lock (uLock)
                    {
                        if (loadedCount >= loadTarget)
                            EvictHalfOldest();
                    }
                }

                canonical = LoadFile(fi);
                // Published only after a complete decode. If LoadFile throws, the slot stays null
                // and loadedCount is unchanged.
                Volatile.Write(ref cache[slot], canonical);
                Interlocked.Increment(ref loadedCount);
            }

            // Touch the canonical entry while the slot lock serializes this cache's readers
            // and eviction.
            Volatile.Write(ref lastAccessTimes[slot], Environment.TickCount64);

            // Display/segmentation callers mutate returned pixels, so their entry must own isolated memory.
            var result = new UnmanagedArray(w, h);
            // The copy is limited to the smaller buffer, and any tail is zeroed. A canonical image
            // loaded at other dimensions cannot overrun the copy or leave uninitialised bytes
            // behind.
            long bytesToCopy = Math.Min(canonical.ByteLength, result.ByteLength);
            Buffer.MemoryCopy(canonical.Ptr, result.Ptr, result.ByteLength, bytesToCopy);

            if (bytesToCopy < result.ByteLength)
                result.AsSpan.Slice((int)bytesToCopy).Clear();

            return result;
        }
    }

    static UnmanagedArray CreateBlankImage(int width, int height)
    {
        var blank = new UnmanagedArray(Math.Max(1, width), Math.Max(1, height));
        blank.AsSpan.Clear();
        return blank;
    }

    void WarnIfChannelMissing(FileInfo requestedFile, int waveLength)
    {
        // Prefer the channel token in the requested filename. Metadata may report a different
        // absolute channel or one-based index across instruments/acquisition protocols.
        int requestedChannel = TryGetChannelFromName(requestedFile.Name, out int filenameChannel)
            ? filenameChannel
            : waveLength;

        // A negative channel means neither the filename nor the caller supplied one, so no warning
        // is possible.
        if (requestedChannel < 0 || HasAnyImageForChannel(requestedChannel))
            return;

        string directory = requestedFile.DirectoryName ?? "";
        string warningKey = $"{directory}|{requestedChannel}";
        // Warns once per directory and channel for the life of the process. The set is cleared
        // each time a cache is initialised.
        if (!missingChannelWarnings.TryAdd(warningKey, 0))
            return;

        Trace.WriteLine(
            $"The metadata references channel {requestedChannel}, but no images from that channel were found in the scanned directory.\r\n\r\n" +
            $"Directory:\r\n{directory}\r\n\r\n" +
            $"Requested image:\r\n{requestedFile.Name}\r\n\r\n" +
            "The app will show a blank image for the missing metadata entry instead of closing.");
    }

    bool HasAnyImageForChannel(int waveLength)
    {
        var names = cachedFileNames;
        if (names == null || names.Count == 0) return false;

        foreach (var name in names)
        {
            if (TryGetChannelFromName(name, out int nameChannel) && nameChannel == waveLength)
                return true;
        }

        return false;
    }

    static bool TryGetChannelFromName(string fileName, out int channel)
    {
        channel = -1;
        foreach (var pattern in ChannelPatterns)
        {
            var channelMatch = pattern.Match(fileName);
            if (!channelMatch.Success) continue;

            // The first pattern that matches decides the result. A later pattern is not tried even
            // if the number fails to parse.
            return int.TryParse(channelMatch.Groups["channel"].Value, out channel);
        }

        return false;
    }

    public bool Prefetch(FileInfo[] files)
    {
        foreach (var fi in files)
        {
            if (fileIndexMap.TryGetValue(NormalizeFilePath(fi.FullName), out int slot))
            {
                if (cache[slot] != null)
                {
                    Volatile.Write(ref lastAccessTimes[slot], Environment.TickCount64);
                }
                else
                {
                    // Re-check watermark before each separate backlog load, as the timer-driven work could have
                    // adjusted the capacity to be smaller while this is building a larger backlog.
                    CheckAdjustCapacity();

                    int loadTarget = maxImages - EVICT_WATERMARK;

                    // Prefetch stops once the cache reaches the load target and never evicts to
                    // make room, except on the memory paths below.
                    if (Volatile.Read(in loadedCount) >= loadTarget)
                        return false;

                    // Prefetch also decodes from the I/O pool. A successful allocation does not reserve
                    // RAM for this image, a concurrent set_Image or the other pools. Check the same
                    // headroom immediately before and keep reserving it across decoding so a normal
                    // background prefetch does not consume the last bytes another thread needs.
                    if (!TryBeginPrefetchDecode())
                    {
                        EvictHalfOldest();
                        Trace.WriteLine($"[Cache] Prefetch yielded for low memory before decoding: {fi.FullName}");
                        return false;
                    }

                    UnmanagedArray img;
                    try
                    {
                        img = LoadFile(fi);
                    }
                    catch (Exception ex) when (IsRecoverablePrefetchMemoryFailure(ex))
                    {
                        // A decode failure here is not something to surface as a normal
                        // runtime fault: prefetch is speculative, and play-back separately
                        // issues set_Image for the current frames. If even this is too much
                        // for the remaining memory, evicting backlog toward half its size may
                        // yield room on the next pass; either way play-back proceeds even if
                        // that next pass cannot decode.
                        EvictHalfOldest();
                        Trace.WriteLine($"[Cache] Prefetch yielded after a recoverable allocation failure for {fi.FullName}: {ex.Message}");
                        return false;
                    }
                    finally
                    {
                        EndPrefetchDecode();
                    }

                    // Another thread (set_Image consumer) may have loaded
                    // the same slot while we were decoding — classic
                    // check-then-act race.
                    lock (slotLocks[slot])
                    {
                        // The slot lock is taken only after decoding, so a foreground load may
                        // have filled the slot in the meantime. This decode is discarded so the
                        // slot keeps one owner and loadedCount is not counted twice.
                        if (cache[slot] != null)
                        {
                            img.Dispose();
                            continue;
                        }
                        Volatile.Write(ref cache[slot], img);
                        Interlocked.Increment(ref loadedCount);
                        Volatile.Write(ref lastAccessTimes[slot], Environment.TickCount64);
                    }
                }
            }
        }

        return true;
    }

    public void Release(FileInfo[] files)
    {
        if (files == null) return;

        foreach (var fi in files)
        {
            if (fi == null) continue;
            if (!fileIndexMap.TryGetValue(NormalizeFilePath(fi.FullName), out int slot)) continue;

            lock (slotLocks[slot])
            {
                var oldImg = cache[slot];
                if (oldImg == null) continue;

                // Cleared under the slot lock before Dispose, so a reader that takes the lock next
                // sees null and does not touch freed memory.
                cache[slot] = null;
                Volatile.Write(ref lastAccessTimes[slot], 0);
                Interlocked.Decrement(ref loadedCount);
                oldImg.Dispose();
            }
        }
    }

    UnmanagedArray LoadFile(FileInfo fi)
    {
        int fileLen = (int)fi.Length;
        var result = new UnmanagedArray(UseWidth, UseHeight);

        try
        {
            // A file whose length differs from the decoded size is compressed or has headers, so
            // it goes through the decoder or the disk cache. Only a file with exactly the decoded
            // length is read as raw pixels.
            if (fileLen != result.ByteLength)
            {
                string decodedCachePath = null;
                if (decodedDiskCacheEnabled && result.ByteLength > 0)
                    decodedCachePath = GetDecodedCachePath(fi, result.ByteLength);

                if (decodedCachePath == null || !TryLoadDecodedFromDiskCache(decodedCachePath, result))
                {
                    LoadDecodedTiff(fi, result);
                    if (decodedCachePath != null)
                        TryStoreDecodedToDiskCache(decodedCachePath, result);
                }
                return result;
            }

            // Expected case: raw file already has the decoded size.
            int expectedLen = result.ByteLength;

            using var handle = File.OpenHandle(
                fi.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                FileOptions.SequentialScan);

            var dest = result.AsSpan;
            int offset = 0;
            // Clamp the destination to the computed length rather than reading the file's
            // current Length again: a file replaced or truncated since that stat would
            // otherwise be read past expectedLen — off the end of the allocation.
            // Asking for fewer bytes than expected makes the shortfall loud instead of
            // silent memory corruption.
            var remaining = dest.Slice(0, expectedLen);
            while (offset < remaining.Length)
            {
                // RandomAccess.Read can return fewer bytes than requested, so the loop reads until
                // the span is full. A zero return means the file shrank.
                int read = RandomAccess.Read(handle, remaining.Slice(offset), offset);
                if (read == 0)
                    throw new EndOfStreamException(
                        $"Short read: {fi.FullName} read {offset}/{expectedLen} bytes.");
                offset += read;
            }

            if (expectedLen < dest.Length)
                dest.Slice(expectedLen).Clear();

            return result;
        }
        catch
        {
            // The native buffer is freed on any failure, so a failed load never leaks unmanaged
            // memory.
            result.Dispose();
            throw;
        }
    }

    static void LoadDecodedTiff(FileInfo fi, UnmanagedArray result)
    {
        CoreLogic.DecodeToGray16Into(fi, result);
    }

    public static bool DecodedDiskCacheEnabled { get; set; } = false;

    static string decodedDiskCacheDirectory;

    public static string DecodedDiskCacheDirectory
    {
        get => decodedDiskCacheDirectory;
        set => decodedDiskCacheDirectory = value;
    }

    // Disk path is a hash of the file identity, its timestamp and length, and the decoded byte length.
    string GetDecodedCachePath(FileInfo fi, int byteLength)
    {
        if (byteLength <= 0) return null;

        try
        {
            // The modification time and length are in the key, so a replaced source file gets a
            // new cache entry instead of stale pixels. The decoded length is included so different
            // dimensions never share a file.
            string raw = fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + "|" + byteLength;
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))) + ".raw";
            return Path.Combine(decodedDiskCacheDirectory, hash);
        }
        catch
        {
            return null;
        }
    }

    unsafe bool TryLoadDecodedFromDiskCache(string path, UnmanagedArray dest)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        try
        {
            var info = new FileInfo(path);
            // A cached file of the wrong size is ignored, and the image is decoded again.
            if (!info.Exists || info.Length != dest.ByteLength) return false;

            using var mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            using var view = mmf.CreateViewAccessor(0, dest.ByteLength, MemoryMappedFileAccess.Read);

            byte* src = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref src);
            try
            {
                Buffer.MemoryCopy(src, dest.Ptr, dest.ByteLength, dest.ByteLength);
            }
            finally
            {
                view.SafeMemoryMappedViewHandle.ReleasePointer();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    void TryStoreDecodedToDiskCache(string path, UnmanagedArray src)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            Directory.CreateDirectory(decodedDiskCacheDirectory);
            if (File.Exists(path)) return;

            // Writing to a unique temporary name and then moving it means readers only ever see
            // complete files under the final name.
            string tmp = path + ".tmp" + Guid.NewGuid().ToString("N");

            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan))
                    fs.Write(src.AsSpan);

                // Two instances building the same file can both pass File.Exists
                // and both write their own tmp. Replace on a destination that raced
                // into existence is the failure, and it is harmless: the file that
                // won holds these same bytes under the same content-hashed name.
                File.Move(tmp, path, overwrite: false);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, and deleting a
                // missing file does not throw, so this cleanup only removes leftovers.
                try { File.Delete(tmp); } catch { }
            }
        }
        catch { }
    }

    // Evict under write lock until loadedCount == target
    void EvictToTarget(int target)
    {
        int need = loadedCount - target;
        if (need <= 0) return;

        int n = 0;
        for (int i = 0; i < cache.Length; i++)
        {
            long ts = Volatile.Read(in lastAccessTimes[i]);
            if (ts == 0) continue;
            if (cache[i] == null) continue;

            scratch[n++] = ts;
        }

        // When no more than `need` images are timestamped, eviction stops at n - 1 so one image
        // stays cached. With 3 loaded and a target of 0, only 2 are evicted.
        if (n <= need) need = n - 1;
        if (need <= 0) return;

        Array.Sort(scratch, 0, n);
        // The threshold is the need-th oldest timestamp. Every slot stamped at or before it is a
        // candidate, and the loop stops once `need` slots are evicted. Equal timestamps therefore
        // cannot push eviction past `need`.
        long threshold = scratch[need - 1];

        int evicted = 0;

        for (int i = 0; i < cache.Length && evicted < need; i++)
        {
            long ts = Volatile.Read(in lastAccessTimes[i]);

            if (ts == 0) continue;
            if (ts > threshold) continue;
            if (cache[i] == null) continue;

            // If a consumer is currently holding this slot's lock, skip it.
            if (!Monitor.TryEnter(slotLocks[i]))
                continue;

            try
            {
                if (cache[i] == null) continue;
                cache[i].Dispose();
                cache[i] = null;
                Volatile.Write(ref lastAccessTimes[i], 0);
                evicted++;
                Interlocked.Decrement(ref loadedCount);
            }
            finally
            {
                Monitor.Exit(slotLocks[i]);
            }
        }
    }

    void EvictHalfOldest()
    {
        lock (uLock)
            EvictToTarget(loadedCount / 2);
    }

    public static void ClearDecodedDiskCache()
    {
        try
        {
            string dir = decodedDiskCacheDirectory;
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        catch { }
    }

    public void ClearCache()
    {
        // Cleared first, so readers that check IsReady stop trusting the cache before slots are
        // emptied.
        IsReady = false;
        for (int i = 0; i < cache.Length; i++)
        {
            lock (slotLocks[i])
            {
                var img = cache[i];
                if (img == null) continue;

                cache[i] = null;
                Volatile.Write(ref lastAccessTimes[i], 0);
                Interlocked.Decrement(ref loadedCount);
                img.Dispose();
            }
        }


    }

    public class UnmanagedArray : IDisposable
    {
        unsafe void* ptr;   // unsafe keyword is CRITICAL

        public int ByteLength { get; }
        public int PixelCount { get; }

        public int Width { get; }
        public int Height { get; }

        /// <summary>Row stride in bytes. Equal to <see cref="ByteLength"/> / <see cref="Height"/>.</summary>
        public int StrideBytes { get; }
        /// <summary>Row stride in UInt16 pixels. Equal to <see cref="StrideBytes"/> / 2.</summary>
        public int StrideUShort => StrideBytes >> 1;

        public unsafe UnmanagedArray(int width, int height)
        {
            Width = width;
            Height = height;
            PixelCount = width * height;
            int rowBytes = width * 2;
            StrideBytes = rowBytes;
            ByteLength = rowBytes * height;

            ptr = NativeMemory.Alloc((nuint)ByteLength);
            // The native allocation is invisible to the GC, so it is reported as pressure and
            // removed again in Dispose.
            if (ByteLength > 0)
                GC.AddMemoryPressure(ByteLength);
        }

        // volatile read — Dispose on another thread races this check against the
        // consumer thread's Ptr/AsSpan reads.
        public bool IsDisposed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => Volatile.Read(in disposed) != 0;
        }

        public unsafe void* Ptr
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => IsDisposed
                ? throw new ObjectDisposedException(nameof(UnmanagedArray)) : ptr;
        }

        public unsafe Span<byte> AsSpan
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => IsDisposed
                ? throw new ObjectDisposedException(nameof(UnmanagedArray))
                : new Span<byte>(ptr, ByteLength);
        }

        int disposed;

        public unsafe void Dispose()
        {
            // Exchange-guarded: ownership can be transferred by hand between threads,
            // so a single-owner assumption would turn one forgotten overwrite into a
            // double-NativeMemory.Free.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;

            var p = ptr;
            // The pointer is nulled after the exchange. The IsDisposed check in Ptr and AsSpan
            // turns later use into ObjectDisposedException instead of a read of freed memory.
            ptr = null;
            if (p != null)
            {
                try
                {
                    NativeMemory.Free(p);
                    if (ByteLength > 0)
                        GC.RemoveMemoryPressure(ByteLength);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[Incorrect Folder Loaded] Free failed: {ex.Message} " +
                                    $"ByteLength={ByteLength}");
                }
            }

            GC.SuppressFinalize(this);
        }

        ~UnmanagedArray() => Dispose();
    }
}
