/*
 * Prefetches image files around the current view, one background run at a time. WarmAroundAsync
 * lets a call through only when no other run holds the semaphore, then moves the work to a
 * thread-pool task. WarmAroundCore builds a file plan and passes it to
 * CoreLogic.TryPrefetchCurrentFolder until the plan ends, cancellation is seen, or a prefetch call
 * returns false. In raft mode the plan follows grid offsets around row/col. Otherwise it follows
 * FOV pages ordered outward from the current page. Images at each position are sorted by
 * wavelength, resolved to an on-disk path by probing candidate folders, and deduplicated by full
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FIVE.VelveRia;
using DORNEVIA;

namespace FIVE.RaftCal.Services;

public sealed class BackgroundHybridCacheWarmService
{
    /// <summary>
    /// In this class the default only caps the plan list's starting capacity; the number of files
    /// is limited by the caller's rawImageTarget.
    /// </summary>
    public const int DefaultRawImageTarget = 750;

    // RaftCal pages in 4-FOV blocks, so prewarm that whole page plus opposite/next FOV
    // pages and every loaded wavelength that could become visible immediately after a jump.
    private const int LinearFovPageSize = 4;
    /// <summary>
    /// With a batch size of 1, each prefetch call receives a single file and is followed by a 1 ms
    /// sleep.
    /// </summary>
    private const int PrefetchBatchSize = 1;

    /// <summary>
    /// The gate has one slot, shared by every WarmAroundAsync call on this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<int> WarmAroundAsync(
        XDCE_ImageGroup well,
        int row,
        int col,
        int currentFov,
        int timeSeriesOrder,
        bool raftMode,
        int rawImageTarget,
        CancellationToken cancellationToken)
    {
        if (well == null || rawImageTarget <= 0 || cancellationToken.IsCancellationRequested)
        {
            return 0;
        }

        // WaitAsync(0) returns false at once if a warm is already running, so an overlapping
        // request returns 0 and is dropped, not queued.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return 0;
        }

        try
        {
            // Task.Run gets CancellationToken.None so the task always starts and the finally block
            // always runs; the real token is checked inside WarmAroundCore before each batch.
            return await Task.Run(() => WarmAroundCore(
                well,
                row,
                col,
                currentFov,
                timeSeriesOrder,
                raftMode,
                rawImageTarget,
                cancellationToken), CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns distinct files in warm order, at most rawImageTarget of them. Returns an empty list
    /// when the well or its Images is null or the target is not positive. Enumeration is lazy, so
    /// nothing past the cap is resolved.
    /// </summary>
    public static IReadOnlyList<FileInfo> BuildWarmFilePlan(
        XDCE_ImageGroup well,
        int row,
        int col,
        int currentFov,
        int timeSeriesOrder,
        bool raftMode,
        int rawImageTarget)
    {
        if (well?.Images == null || rawImageTarget <= 0)
        {
            return Array.Empty<FileInfo>();
        }

        var plan = new List<FileInfo>(Math.Min(rawImageTarget, DefaultRawImageTarget));
        // Keys are FileInfo.FullName compared without case, so one file reached through two
        // candidate folders or two spellings is planned once.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Linear mode ignores row and col; rawImageTarget only limits it through the break below.
        foreach (var image in raftMode
                     ? EnumerateSquareWarmImages(well, row, col, timeSeriesOrder, rawImageTarget)
                     : EnumerateLinearWarmImages(well, currentFov, timeSeriesOrder))
        {
            if (image == null)
            {
                continue;
            }

            // The path may be an image's FullPath that does not exist on disk, because
            // ResolveImagePath falls back to it.
            var path = ResolveImagePath(image);
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var file = new FileInfo(path);
            if (!files.Add(file.FullName))
            {
                continue;
            }

            plan.Add(file);
            if (plan.Count >= rawImageTarget)
            {
                break;
            }
        }

        return plan;
    }

    /// <summary>
    /// Example: currentFov 6, range 1..12, page size 4. The page start is 1 + (5/4)*4 = 5. The
    /// order is 5..8, then the forward page 9..12, then the backward page 1..4. At offset 2, pages
    /// 13..16 and -3..0 add nothing, both directions are exhausted, and the loop stops.
    /// </summary>
    public static IReadOnlyList<int> BuildLinearFovWarmOrder(
        int currentFov,
        int minFov,
        int maxFov,
        int pageSize = LinearFovPageSize,
        int maxFovCount = int.MaxValue)
    {
        // Returns an empty list for an inverted range, a non-positive page size or a non-positive
        // cap.
        if (maxFov < minFov || pageSize <= 0 || maxFovCount <= 0)
        {
            return Array.Empty<int>();
        }

        var clampedFov = Math.Clamp(currentFov, minFov, maxFov);
        // Pages are aligned to minFov, not to zero, and an out-of-range currentFov is clamped
        // first.
        var currentPageStart = minFov + ((clampedFov - minFov) / pageSize) * pageSize;
        var ordered = new List<int>(Math.Min(maxFov - minFov + 1, maxFovCount));
        var seen = new HashSet<int>();

        // Skips FOVs that are outside the range, already seen, or over the cap. Returns whether
        // the page added at least one FOV.
        static bool AddPage(int pageStart, int minFov, int maxFov, int pageSize, int maxFovCount, List<int> ordered, HashSet<int> seen)
        {
            var addedAny = false;
            for (var fov = pageStart; fov < pageStart + pageSize; fov++)
            {
                if (fov < minFov || fov > maxFov || ordered.Count >= maxFovCount)
                {
                    continue;
                }

                if (!seen.Add(fov))
                {
                    continue;
                }

                ordered.Add(fov);
                addedAny = true;
            }

            return addedAny;
        }

        AddPage(currentPageStart, minFov, maxFov, pageSize, maxFovCount, ordered, seen);
        var offset = 1;
        // At each distance the page ahead is added before the page behind.
        while (ordered.Count < maxFovCount)
        {
            var addedAnyPage = AddPage(currentPageStart + (offset * pageSize), minFov, maxFov, pageSize, maxFovCount, ordered, seen);
            addedAnyPage = AddPage(currentPageStart - (offset * pageSize), minFov, maxFov, pageSize, maxFovCount, ordered, seen) || addedAnyPage;

            // The loop stops when the cap is reached, or when a round adds nothing and both the
            // forward and backward page starts have left the range.
            var exhaustedForward = currentPageStart + (offset * pageSize) > maxFov;
            var exhaustedBackward = currentPageStart - (offset * pageSize) < minFov;
            if (!addedAnyPage && exhaustedForward && exhaustedBackward)
            {
                break;
            }

            offset++;
        }

        return ordered;
    }

    /// <summary>
    /// Returns the number of files whose prefetch call succeeded.
    /// </summary>
    private static int WarmAroundCore(
        XDCE_ImageGroup well,
        int row,
        int col,
        int currentFov,
        int timeSeriesOrder,
        bool raftMode,
        int rawImageTarget,
        CancellationToken cancellationToken)
    {
        var plan = BuildWarmFilePlan(well, row, col, currentFov, timeSeriesOrder, raftMode, rawImageTarget);
        if (plan.Count == 0)
        {
            return 0;
        }

        var warmed = 0;
        for (var offset = 0; offset < plan.Count; offset++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Clamps the last batch so it never reads past the end of the plan.
            var batchSize = Math.Min(PrefetchBatchSize, plan.Count - offset);
            var batch = new FileInfo[batchSize];
            for (var batchIndex = 0; batchIndex < batchSize; batchIndex++)
            {
                batch[batchIndex] = plan[offset + batchIndex];
            }

            // A false result ends the whole run; the count returned covers only the earlier
            // batches.
            if (!CoreLogic.TryPrefetchCurrentFolder(batch))
            {
                break;
            }

            warmed += batchSize;
            // Pauses about 1 ms between prefetch calls so they are spaced out rather than issued
            // back to back.
            Thread.Sleep(1);
        }

        return warmed;
    }

    private static IEnumerable<XDCE_Image> EnumerateLinearWarmImages(XDCE_ImageGroup well, int currentFov, int timeSeriesOrder)
    {
        // The cap is the full FOV span, so every FOV in range is listed. Max(0, …) keeps the cap
        // at zero for an inverted range, which gives an empty order.
        var maxFovCount = Math.Max(0, well.FOV_Max - well.FOV_Min + 1);
        foreach (var fov in BuildLinearFovWarmOrder(currentFov, well.FOV_Min, well.FOV_Max, maxFovCount: maxFovCount))
        {
            // All images that GetFields returns for the FOV and time point are yielded, so every
            // wavelength of a page is warmed together.
            foreach (var image in SortImages(well.GetFields(fov, timeSeriesOrder)))
            {
                yield return image;
            }
        }
    }

    private static IEnumerable<XDCE_Image> EnumerateSquareWarmImages(XDCE_ImageGroup well, int row, int col, int timeSeriesOrder, int rawImageTarget)
    {
        var positionCount = GetSquareWarmPositionCount(well, rawImageTarget);
        // The offsets are relative to the requested row and col. Positions off the grid simply
        // match no images.
        foreach (var offset in ImageQueue.LoadInSpiral(positionCount))
        {
            var warmRow = row + offset.Item1;
            var warmCol = col + offset.Item2;
            foreach (var image in SortImages(EnumerateImagesAtGridPosition(well, warmRow, warmCol, timeSeriesOrder)))
            {
                yield return image;
            }
        }
    }

    /// <summary>
    /// Grid cell count, at least 1, capped at max(rawImageTarget, 128). Example: a 10×12 grid with
    /// target 750 gives min(120, 750) = 120. If reading the grid size throws, max(target, 128) is
    /// used.
    /// </summary>
    private static int GetSquareWarmPositionCount(XDCE_ImageGroup well, int rawImageTarget)
    {
        try
        {
            return Math.Min(Math.Max(1, well.Row_Count * well.Col_Count), Math.Max(rawImageTarget, 128));
        }
        catch
        {
            return Math.Max(rawImageTarget, 128);
        }
    }

    private static IEnumerable<XDCE_Image> EnumerateImagesAtGridPosition(XDCE_ImageGroup well, int row, int col, int timeSeriesOrder)
    {
        // Scans the whole image list for each grid position, so cost grows with positions ×
        // images.
        foreach (var image in well.Images)
        {
            if (image == null ||
                image.TimeSeriesOrder != timeSeriesOrder ||
                !TryGetGridPositionForImage(well, image, out var imageRow, out var imageCol) ||
                imageRow != row ||
                imageCol != col)
            {
                continue;
            }

            yield return image;
        }
    }

    /// <summary>
    /// Maps an image's plate micrometre coordinates to grid indices through the well's Y_to_Index
    /// and X_to_Index lookups. Any exception, such as a missing key, yields false, and the caller
    /// skips the image.
    /// </summary>
    private static bool TryGetGridPositionForImage(XDCE_ImageGroup well, XDCE_Image image, out int row, out int col)
    {
        row = 0;
        col = 0;
        if (well == null || image == null)
        {
            return false;
        }

        try
        {
            row = well.Y_to_Index[image.PlateY_um];
            col = well.X_to_Index[image.PlateX_um];
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<XDCE_Image> SortImages(IEnumerable<XDCE_Image> images)
    {
        // A null sequence yields empty. Ties on wavelength are broken by file name without case,
        // which keeps the order stable across runs.
        return images?
            .Where(image => image != null)
            .OrderBy(image => image.wavelength)
            .ThenBy(image => image.FileName, StringComparer.OrdinalIgnoreCase)
            ?? Enumerable.Empty<XDCE_Image>();
    }

    /// <summary>
    /// Returns the first candidate folder plus file name that exists. Otherwise it returns FullPath
    /// unless that path runs through archive.zip. Returns null when the image has no file name.
    /// </summary>
    private static string ResolveImagePath(XDCE_Image image)
    {
        if (image == null)
        {
            return null;
        }

        var fileName = Path.GetFileName(image.FileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        var fullPath = image.FullPath;
        // A path inside archive.zip is never returned or used directly; only its unpacked root is
        // probed.
        var isArchiveNestedPath = ContainsArchiveZipSegment(fullPath);
        foreach (var folder in EnumerateCandidateFolders(image, fullPath, isArchiveNestedPath))
        {
            var candidate = Path.Combine(folder, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return !isArchiveNestedPath && !string.IsNullOrWhiteSpace(fullPath) ? fullPath : null;
    }

    /// <summary>
    /// Collects the directory of FullPath (non-archive only), the time point path, the plate folder
    /// and its timepoint0, the well folder when it is not inside an archive, and for archive paths
    /// the stripped root and its timepoint0.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateFolders(XDCE_Image image, string fullPath, bool archivePath)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            var normalized = NormalizeWarmFolder(folder);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            // The set drops folders that repeat after normalisation, ignoring case.
            seen.Add(normalized);
        }

        if (!archivePath)
        {
            AddFolder(Path.GetDirectoryName(fullPath));
        }
        AddFolder(image.Parent?.ParentFolder?.timePointFullPath);
        var plateFolder = image.Parent?.ParentFolder?.FullPath;
        AddFolder(plateFolder);
        if (!string.IsNullOrWhiteSpace(plateFolder))
        {
            AddFolder(Path.Combine(plateFolder, "timepoint0"));
        }

        var wellFolder = image.Parent?.FolderPath;
        if (!ContainsArchiveZipSegment(wellFolder))
        {
            AddFolder(wellFolder);
        }

        if (archivePath)
        {
            var archiveRoot = StripArchiveZipSegment(Path.GetDirectoryName(fullPath));
            AddFolder(archiveRoot);
            if (!string.IsNullOrWhiteSpace(archiveRoot))
            {
                AddFolder(Path.Combine(archiveRoot, "timepoint0"));
            }
        }

        return seen;
    }

    /// <summary>
    /// Trims whitespace and quotes. A path ending in .xdce or .jdce is a file, so its directory is
    /// used. Example: "plate\run.xdce" becomes "plate". Any archive.zip segment is then removed.
    /// </summary>
    private static string NormalizeWarmFolder(string folder)
    {
        var normalized = folder.Trim().Trim('"');
        var ext = Path.GetExtension(normalized);
        if (ext.Equals(".xdce", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".jdce", StringComparison.OrdinalIgnoreCase))
        {
            normalized = Path.GetDirectoryName(normalized) ?? "";
        }

        return StripArchiveZipSegment(normalized);
    }

    /// <summary>
    /// The match is a substring match anywhere in the path, ignoring case.
    /// </summary>
    private static bool ContainsArchiveZipSegment(string? path)
        => !string.IsNullOrWhiteSpace(path) &&
           path.Contains("archive.zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank input gives "". Every "\archive.zip" or "/archive.zip" is removed, then
    /// trailing separators are trimmed. Example: "root\archive.zip" becomes "root", and
    /// "root\archive.zip\sub" becomes "root\sub".
    /// </summary>
    private static string StripArchiveZipSegment(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        return path
            .Replace(@"\archive.zip", "", StringComparison.OrdinalIgnoreCase)
            .Replace("/archive.zip", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
