/*
 * Exports one 16-bit intensity histogram CSV per XDCE image of a loaded folder into a
 * HistogramExport subfolder. ExportAllAsync runs on a background task. It first resolves each
 * image to a file on disk and drops images that cannot be found. It then sorts the rest by well,
 * FOV, wavelength and time order, and decodes and bins them in parallel. Path resolution tries the
 * recorded full path, the raw file name and a DrawingUtils adjustment, then a widening set of base
 * folders taken from the image and its parent metadata, with metadata and archive segments
 * stripped and timepoint folders probed. Workers share one completed-count for progress, and
 * cancellation is checked between images and periodically inside the pixel and CSV loops.
 */
using System.Collections.Concurrent;
using System.Threading;
using CoreImageLoader;
using FIVE.VelveRia;
using OpenCvSharp;

namespace FIVE.RaftCal.Services;

public sealed class HistogramExportService
{
    /// <summary>
    /// Returns the number of CSVs written and the output folder. Input errors surface as a faulted
    /// task, not a synchronous throw, because all checks run inside Task.Run.
    /// </summary>
    public Task<HistogramExportResult> ExportAllAsync(
        INCELL_Folder folder,
        string outputRoot,
        IProgress<HistogramProgress>? progress,
        CancellationToken token)
    {
        return Task.Run(() =>
        {
            // A null folder, missing XDCE data or an empty image list all end here.
            if (folder?.XDCE?.Images == null || folder.XDCE.Images.Count == 0)
                throw new InvalidOperationException("No XDCE images are loaded.");

            var outputDirectory = Path.Combine(outputRoot, "HistogramExport");
            Directory.CreateDirectory(outputDirectory);

            // Resolution runs serially, once per image, before any parallel work, and each
            // resolution may probe the file system many times. Images with no file found are
            // silently dropped.
            var images = folder.XDCE.Images
                .Select(image => (Image: image, SourcePath: ResolveSourceImagePath(image)))
                .Where(item => !string.IsNullOrWhiteSpace(item.SourcePath))
                .OrderBy(item => NormalizeWellKey(item.Image.WellLabel))
                .ThenBy(item => item.Image.FOV)
                .ThenBy(item => item.Image.wavelength)
                .ThenBy(item => item.Image.TimeSeriesOrder)
                .ToArray();

            if (images.Length == 0)
                throw new InvalidOperationException("No existing source image files were found for histogram export.");

            var written = 0;
            // Leaves one recommended worker free and keeps the count between 1 and 8. For example,
            // 4 recommended gives 3 workers, while 1 recommended gives 0, which is raised to 1.
            var workerCount = Math.Clamp(CpuBudget.RecommendedComputeWorkers - 1, 1, 8);
            progress?.Report(new HistogramProgress(0, images.Length, 0, $"Exporting {images.Length} histogram(s) with up to {workerCount} worker(s)..."));

            Parallel.ForEach(
                Enumerable.Range(0, images.Length),
                new ParallelOptions
                {
                    CancellationToken = token,
                    MaxDegreeOfParallelism = workerCount
                },
                i =>
                {
                    token.ThrowIfCancellationRequested();
                    var (image, sourcePath) = images[i];
                    var tokenName = BuildHistogramFileToken(image, sourcePath);
                    // This count may already be stale by the time it is reported, since other
                    // workers increment it concurrently, so progress reports can arrive out of
                    // order.
                    var currentWritten = Volatile.Read(ref written);
                    progress?.Report(new HistogramProgress(
                        currentWritten,
                        images.Length,
                        (double)currentWritten / images.Length * 100.0,
                        $"Reading {tokenName}..."));

                    // An exception from any image propagates out of Parallel.ForEach as an
                    // AggregateException and ends the export. CSVs already written stay on disk.
                    var histogram = Compute16BitHistogramFromImage(image, sourcePath, token);

                    WriteHistogramCsv(Path.Combine(outputDirectory, "Histogram_" + tokenName + ".csv"), histogram, token);

                    // Interlocked.Increment returns the new total, so each "Saved" report carries
                    // a distinct completed value from 1 to images.Length.
                    var completed = Interlocked.Increment(ref written);
                    var percent = (double)completed / images.Length * 100.0;
                    progress?.Report(new HistogramProgress(
                        completed,
                        images.Length,
                        percent,
                        $"Saved {completed} of {images.Length} 16-bit histograms ({percent:0.0}%)."));
                });

            // Parallel.ForEach has returned with every iteration done, so on success this equals
            // images.Length.
            return new HistogramExportResult(Volatile.Read(ref written), outputDirectory);
        }, token);
    }

    /// <summary>
    /// Each pixel is read as an unsigned 16-bit value, so the 65536 bins cover every possible index
    /// and no bounds check is needed. Rows are addressed through Step rather than Width because
    /// rows may be padded.
    /// </summary>
    private static unsafe int[] Compute16BitHistogramFromImage(XDCE_Image image, string sourcePath, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var mat = CoreLogic.DecodeToGray16(new FileInfo(sourcePath));
        if (mat.Empty() || mat.Width <= 0 || mat.Height <= 0)
            throw new InvalidOperationException($"Image did not load into a valid 16-bit buffer: {sourcePath}");

        var histogram = new int[65536];
        var ptr = mat.DataPointer;
        // Step is bytes per row and can exceed Width*2. The checked cast throws instead of
        // wrapping if it does not fit in an int.
        var step = checked((int)mat.Step());
        for (var row = 0; row < mat.Height; row++)
        {
            // Checks cancellation on rows 0, 64, 128 and so on, keeping the check out of the
            // per-pixel loop.
            if ((row & 63) == 0)
                token.ThrowIfCancellationRequested();

            var rowValues = (ushort*)(ptr + row * step);
            for (var col = 0; col < mat.Width; col++)
                histogram[rowValues[col]]++;
        }

        return histogram;
    }

    /// <summary>
    /// Writes 65537 lines: the header plus one line per intensity, including zero-count bins.
    /// Cancelling mid-write leaves a partial file, because the writer is still disposed.
    /// </summary>
    private static void WriteHistogramCsv(string path, int[] histogram, CancellationToken token)
    {
        using var writer = new StreamWriter(path);
        writer.WriteLine("Intensity,BinCount");
        for (var value = 0; value < histogram.Length; value++)
        {
            // Checks cancellation at values 0, 4096, 8192 and so on.
            if ((value & 4095) == 0)
                token.ThrowIfCancellationRequested();

            writer.WriteLine($"{value},{histogram[value]}");
        }
    }

    /// <summary>
    /// For well "b 3", FOV 7, wavelength 2, time order 1 and source "img.tif", this yields
    /// "B-3_FOV0007_WV2_T001_img".
    /// </summary>
    private static string BuildHistogramFileToken(XDCE_Image image, string sourcePath)
    {
        var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
        return SanitizeFileName($"{NormalizeWellKey(image.WellLabel)}_FOV{image.FOV:D4}_WV{image.wavelength}_T{image.TimeSeriesOrder:D3}_{sourceName}");
    }

    /// <summary>
    /// Returns an empty string instead of null when nothing is found, which is why callers filter
    /// with IsNullOrWhiteSpace. Checks run from cheapest and most specific to the broad folder
    /// search.
    /// </summary>
    internal static string ResolveSourceImagePath(XDCE_Image image)
    {
        if (image is null) return "";

        var fileName = image.FileName;
        if (string.IsNullOrWhiteSpace(fileName)) return "";

        var fullPath = image.FullPath;
        if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath)) return fullPath;

        // If the metadata already contains a real absolute path, honor it as-is.
        if (File.Exists(fileName)) return fileName;

        var resolved = TryResolveViaDrawingUtils(image);
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        // The candidates are produced lazily, so the search stops expanding at the first folder
        // that yields a hit.
        foreach (var basePath in CandidateImageBasePaths(image, fullPath))
        {
            var basePathResolved = TryResolveFromBaseFolder(basePath, image);
            if (!string.IsNullOrWhiteSpace(basePathResolved)) return basePathResolved;
        }

        return "";
    }

    /// <summary>
    /// Yields each distinct base path once, compared case-insensitively, in this order of
    /// preference: full path, its directory, parent folder path, parent file path, time-point path
    /// and parent-folder full path. The one yielded set is shared across all Expand calls, so a
    /// later source cannot repeat an earlier candidate.
    /// </summary>
    private static IEnumerable<string> CandidateImageBasePaths(XDCE_Image image, string fullPath)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<string> Expand(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) yield break;

            foreach (var candidate in ExpandPathCandidates(path))
            {
                if (!string.IsNullOrWhiteSpace(candidate) && yielded.Add(candidate))
                    yield return candidate;
            }
        }

        foreach (var candidate in Expand(fullPath))
            yield return candidate;
        foreach (var candidate in Expand(Path.GetDirectoryName(fullPath)))
            yield return candidate;
        foreach (var candidate in Expand(image.Parent?.FolderPath))
            yield return candidate;
        foreach (var candidate in Expand(image.Parent?.FilePath))
            yield return candidate;
        foreach (var candidate in Expand(image.Parent?.ParentFolder?.timePointFullPath))
            yield return candidate;
        foreach (var candidate in Expand(image.Parent?.ParentFolder?.FullPath))
            yield return candidate;
    }

    /// <summary>
    /// Yields the normalized path, then normalized variants with metadata folders removed, with
    /// archive.zip removed, and with an Archive folder removed. The archive-folder variant is built
    /// from the zip-stripped path, not the metadata-stripped one. For
    /// "D:\exp\Archive\XDCE_Info\plate.xdce" the variants become "D:\exp\Archive" and
    /// "D:\exp\XDCE_Info", and TryResolveFromBaseFolder later strips the latter to "D:\exp".
    /// </summary>
    private static IEnumerable<string> ExpandPathCandidates(string path)
    {
        // Removes surrounding whitespace and quotes, as found in copied paths.
        var cleaned = path.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(cleaned)) yield break;

        foreach (var candidate in NormalizeBasePath(cleaned))
            yield return candidate;

        var withShownMetadataRemoved = RemoveMetadataFolderSegments(cleaned);
        if (!string.Equals(withShownMetadataRemoved, cleaned, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var candidate in NormalizeBasePath(withShownMetadataRemoved))
                yield return candidate;
        }

        var withoutArchiveZip = cleaned
            .Replace("\\archive.zip", "", StringComparison.OrdinalIgnoreCase)
            .Replace("/archive.zip", "", StringComparison.OrdinalIgnoreCase);
        if (!string.Equals(withoutArchiveZip, cleaned, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var candidate in NormalizeBasePath(withoutArchiveZip))
                yield return candidate;
        }

        var withoutArchiveFolder = withoutArchiveZip
            .Replace("\\Archive\\", "\\", StringComparison.OrdinalIgnoreCase)
            .Replace("/Archive/", "/", StringComparison.OrdinalIgnoreCase)
            .Replace("//Archive", "", StringComparison.OrdinalIgnoreCase);
        if (!string.Equals(withoutArchiveFolder, withoutArchiveZip, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var candidate in NormalizeBasePath(withoutArchiveFolder))
                yield return candidate;
        }
    }

    /// <summary>
    /// An existing file maps to its directory. A .xdce or .jdce path, or any path with an extension
    /// that is not an existing directory, also maps to its directory even if the file is absent:
    /// "D:\exp\plate.xdce" becomes "D:\exp". Anything else passes through unchanged. A path with no
    /// directory part yields nothing.
    /// </summary>
    private static IEnumerable<string> NormalizeBasePath(string path)
    {
        if (File.Exists(path))
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) yield return directory;
            yield break;
        }

        var extension = Path.GetExtension(path);
        var treatsAsFileLike = extension.Equals(".xdce", StringComparison.OrdinalIgnoreCase)
                               || extension.Equals(".jdce", StringComparison.OrdinalIgnoreCase)
                               || (!string.IsNullOrWhiteSpace(extension) && !Directory.Exists(path));

        if (treatsAsFileLike)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) yield return directory;
            yield break;
        }

        yield return path;
    }

    private static string RemoveMetadataFolderSegments(string path)
    {
        return path
            .Replace("\\XDCE_Info", "", StringComparison.OrdinalIgnoreCase)
            .Replace("/XDCE_Info", "", StringComparison.OrdinalIgnoreCase)
            .Replace("\\JDCE_Info", "", StringComparison.OrdinalIgnoreCase)
            .Replace("/JDCE_Info", "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failures are traced and turned into an empty string so the folder search can continue. A
    /// resolved path is used only if the file exists.
    /// </summary>
    private static string TryResolveViaDrawingUtils(XDCE_Image image)
    {
        try
        {
            var resolved = DORNEVIA.Utilities.DrawingUtils.AdjustImagePath(image);
            return File.Exists(resolved) ? resolved : "";
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[HistogramExport] AdjustImagePath failed for {image.FileName}: {ex.Message}");
            return "";
        }
    }

    private static string TryResolveFromBaseFolder(string baseFolder, XDCE_Image image)
    {
        var fileName = image.FileName;
        if (string.IsNullOrWhiteSpace(baseFolder) || string.IsNullOrWhiteSpace(fileName))
            return "";

        // Honors a file name that is itself an existing path before any folder is tried.
        if (File.Exists(fileName)) return fileName;

        // Re-normalizes the base and strips metadata segments once more, because candidates can
        // arrive from sources that skipped that step.
        foreach (var folderSearchPath in NormalizeBasePath(baseFolder).Select(RemoveMetadataFolderSegments))
        {
            var resolved = TryResolveFromNormalizedBaseFolder(folderSearchPath, image, fileName);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;
        }

        return "";
    }

    private static string TryResolveFromNormalizedBaseFolder(string baseFolder, XDCE_Image image, string fileName)
    {
        var direct = Path.Combine(baseFolder, fileName);
        if (File.Exists(direct)) return direct;

        // A base folder named timepoint* is treated as sitting inside the experiment root, so its
        // sibling timepoints can be probed. For example, "D:\exp\timepoint3\" gives "D:\exp".
        var experimentRoot = Path.GetFileName(baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .StartsWith("timepoint", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(baseFolder) ?? ""
            : baseFolder;

        if (!string.IsNullOrWhiteSpace(experimentRoot))
        {
            foreach (var timePointPath in PreferredTimepointDirectories(experimentRoot, image))
            {
                var candidate = Path.Combine(timePointPath, fileName);
                if (File.Exists(candidate)) return candidate;
            }
        }

        // Last resort: scan the experiment folder for any timepoint*
        // subdirectory containing this filename. Protected against UnauthorizedAccess
        // so one locked folder inside the experiment doesn't abort the whole export.
        if (!string.IsNullOrWhiteSpace(experimentRoot) && Directory.Exists(experimentRoot))
        {
            try
            {
                // Searches only the top level and returns the first match in enumeration order,
                // which is not sorted.
                foreach (var timePointFolder in Directory.EnumerateDirectories(experimentRoot, "timepoint*", SearchOption.TopDirectoryOnly))
                {
                    var candidate = Path.Combine(timePointFolder, fileName);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return "";
    }

    /// <summary>
    /// TimeSeriesOrder is treated as 1-based, so order 3 tries timepoint2 and then timepoint0.
    /// Order 0 or below tries only timepoint0, and order 1 gives timepoint0 once because the set
    /// drops the duplicate.
    /// </summary>
    private static IEnumerable<string> PreferredTimepointDirectories(string root, XDCE_Image image)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string path) { if (!string.IsNullOrWhiteSpace(path)) yielded.Add(path); }

        if (image.TimeSeriesOrder > 0)
            Add(Path.Combine(root, "timepoint" + Math.Max(0, image.TimeSeriesOrder - 1).ToString()));
        Add(Path.Combine(root, "timepoint" + "0"));
        foreach (var path in yielded) yield return path;
    }

    /// <summary>
    /// Produces a row-dash-column key so spellings of one well sort and name alike. " a - 05"
    /// becomes "A-5", "B12" becomes "B-12", "H" stays "H", and blank input becomes "Well". A
    /// leading dash fails the dash test and the letter split, so "-3" is returned unchanged.
    /// </summary>
    private static string NormalizeWellKey(string? well)
    {
        if (string.IsNullOrWhiteSpace(well)) return "Well";
        var compact = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        var dash = compact.IndexOf('-');
        if (dash > 0)
        {
            var row = compact[..dash];
            var col = compact[(dash + 1)..];
            return int.TryParse(col, out var parsed) ? $"{row}-{parsed}" : $"{row}-{col}";
        }
        var split = compact.TakeWhile(char.IsLetter).Count();
        if (split > 0 && split < compact.Length && int.TryParse(compact[split..], out var colonNum))
            return $"{compact[..split]}-{colonNum}";
        return compact;
    }

    /// <summary>
    /// Replaces each character the current platform forbids in file names with an underscore. A
    /// null value becomes "Histogram".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string((value ?? "Histogram").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
