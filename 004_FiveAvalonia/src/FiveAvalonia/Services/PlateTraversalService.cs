/*
 * Discovers plate folders under one or more root folders, filters them, and writes the sorted
 * result to a JSON file and to a text file listing one path per line. For each root, FindPlates
 * first walks directories breadth-first to a bounded depth and stops descending at any folder that
 * owns plate metadata. It then checks every discovered folder in parallel against the name prefix,
 * the date window, metadata ownership and the optional analysis and raft-calibration evidence. A
 * root whose first pass counts no metadata folder is scanned a second time with vendor metadata
 * included. Matches from all roots collect in one concurrent bag and are sorted naturally by plate
 * id, then by path, before being written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FiveAvalonia.Services;

/// <summary>
/// Finds XDCE/JDCE plate folders under user-selected roots and optionally filters
/// by requested evidence: analysis outputs or raft-calibration files.
///
/// Directories are discovered level by level with a bounded depth:
///
/// - no recursion into a folder once it has been identified as a plate;
/// - prefix and date filtering before metadata checks;
/// - metadata checks through FIVE.VelveRia;
/// - bounded parallelism.
///
/// The default depth is 2. A selected drive/share root has a three-level
/// window; a selected ordinary folder has a two-level window.
/// </summary>
public sealed class PlateTraversalService
{
    /// <summary>
    /// Runs the two-stage scan for each root in the order given, then sorts the plates and writes
    /// both output files; the files are written even when no plate matched. A missing root throws
    /// before any output is written, and any plates found under earlier roots are discarded.
    /// Cancellation is checked between roots and inside every parallel loop.
    /// </summary>
    public PlateTraversalResult FindPlates(
        PlateTraversalRequest request,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        if (request.Roots is null || request.Roots.Count == 0)
        {
            throw new InvalidOperationException("Provide at least one root folder to traverse.");
        }

        // A null or whitespace prefix becomes empty, which the name check below treats as "accept
        // every folder name".
        var prefix = request.Prefix?.Trim() ?? "";
        var plates = new ConcurrentBag<PlateTraversalItem>();
        // Shared across all roots, so a folder reachable from two overlapping roots, such as a
        // root and one of its own subfolders, is checked and reported once.
        var seen = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        // The vendor pass keeps its own set, so folders already rejected by the non-vendor pass of
        // the same root are checked again with vendor metadata allowed, while vendor checks still
        // are not repeated across roots.
        var vendorSeen = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var needsAnalysis = request.OnlyWithAnalysis;
        var needsRafts = request.RaftsOnly;
        // Times are read before the metadata check only when a date bound exists; otherwise they
        // are read after it, for matching folders only.
        var needsDirectoryTimes =
            request.CreatedAfterUtc.HasValue ||
            request.CreatedBeforeUtc.HasValue ||
            request.ModifiedAfterUtc.HasValue ||
            request.ModifiedBeforeUtc.HasValue;
        // The worker count is clamped to the range 2 to 16; for example, a recommendation of 1
        // gives 2 and one of 32 gives 16.
        var parallelism = Math.Clamp(CoreImageLoader.CpuBudget.RecommendedIoWorkers, 2, 16);

        foreach (var requestedRoot in request.Roots)
        {
            token.ThrowIfCancellationRequested();

            var root = NormalizePath(requestedRoot);
            if (!Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("Traversal root was not found: " + root);
            }

            var maxDepth = ResolveMaxDepth(root, request.MaxDepth);
            // Incremented both by the enumeration callback and by each metadata match in the check
            // loop, so one plate can be counted twice; the count is only compared with zero, so
            // the double count does not change the outcome.
            var metadataFolders = 0;

            // Captures root, maxDepth, prefix and the request filters from the enclosing loop;
            // activeSeen selects which dedup set the pass uses.
            void ScanWithMetadataPreference(ConcurrentDictionary<string, byte> activeSeen, bool includeVendor)
            {
                progress?.Report($"Traversing {root} through depth {maxDepth}...");
                var directories = EnumerateDirectoriesByLevel(
                    root,
                    maxDepth,
                    progress,
                    token,
                    includeVendor,
                    () => Interlocked.Increment(ref metadataFolders));
                progress?.Report($"Checking {directories.Count} folder(s) for plate metadata...");

                // Folders are checked in no fixed order, so the bag fills nondeterministically;
                // the final sort restores a stable order.
                Parallel.ForEach(directories, new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = parallelism
            }, directory =>
                {
                    // TryAdd is atomic, so under parallel checks only the first thread to claim a
                    // path continues with it.
                    if (!activeSeen.TryAdd(directory, 0))
                    {
                        return;
                    }

                    // Trailing separators are trimmed first because Path.GetFileName returns an
                    // empty string for a path ending in a separator.
                    var name = Path.GetFileName(directory.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar));
                    // The prefix applies only to the folder's own name, case-insensitively; with
                    // prefix "P" the names "p01" and "Plate" pass and "XP" does not.
                    if (!string.IsNullOrWhiteSpace(prefix) &&
                        !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    var created = DateTime.MinValue;
                    var modified = DateTime.MinValue;
                    if (needsDirectoryTimes)
                    {
                        // A folder whose times cannot be read is dropped whenever date filtering
                        // is active.
                        if (!TryGetDirectoryTimes(directory, out created, out modified))
                        {
                            return;
                        }
                        // Each bound is inclusive: a time exactly equal to a bound passes, and
                        // only a time strictly before an "after" bound or strictly after a
                        // "before" bound is rejected.
                        if (request.CreatedAfterUtc is { } createdAfter && created < createdAfter) return;
                        if (request.CreatedBeforeUtc is { } createdBefore && created > createdBefore) return;
                        if (request.ModifiedAfterUtc is { } modifiedAfter && modified < modifiedAfter) return;
                        if (request.ModifiedBeforeUtc is { } modifiedBefore && modified > modifiedBefore) return;
                    }

                    var hasMetadata = HasPlateMetadata(directory, includeVendor);
                    if (!hasMetadata)
                    {
                        return;
                    }

                    Interlocked.Increment(ref metadataFolders);

                    // With no date filter the times have not been read yet; a read failure here
                    // still drops the plate.
                    if (!needsDirectoryTimes &&
                        !TryGetDirectoryTimes(directory, out created, out modified))
                    {
                        return;
                    }

                    // The flags are evaluated only when requested, so a false flag in the item can
                    // mean either "not checked" or "checked and absent".
                    var hasAnalysis = needsAnalysis && HasAnalysis(directory);
                    var hasRafts = needsRafts && HasRaftCalibration(directory);
                    if (needsAnalysis && !hasAnalysis) return;
                    if (needsRafts && !hasRafts) return;

                    plates.Add(new PlateTraversalItem(
                        name,
                        directory,
                        created,
                        modified,
                        hasMetadata,
                        hasRafts,
                        hasAnalysis));
                });
            }

            // The first pass always excludes vendor metadata.
            ScanWithMetadataPreference(seen, includeVendor: false);

            // Run the vendor scan only after the InCell Library discovery
            // has found nothing, and still avoid rechecking directories found by
            // a previous selected root.
            if (Volatile.Read(ref metadataFolders) == 0)
            {
                ScanWithMetadataPreference(vendorSeen, includeVendor: true);
            }
        }

        // Digit runs sort by value, so "Plate2" precedes "Plate10"; the path breaks ties between
        // folders that share a name.
        var ordered = plates
            .OrderBy(p => p.PlateId, NaturalStringComparer.Instance)
            .ThenBy(p => p.Path, NaturalStringComparer.Instance)
            .ToArray();

        var outputs = WriteOutputs(request.OutputFolder, ordered);
        // The first value is the number of roots supplied in the request, counting duplicates, not
        // the number of distinct folders scanned.
        return new PlateTraversalResult(
            request.Roots.Count,
            ordered.Length,
            outputs.JsonPath,
            outputs.DirectoryListPath,
            ordered);
    }

    /// <summary>
    /// Non-recursive listing that skips hidden, system, device, temporary, sparse and offline
    /// entries, silently skips inaccessible ones, and matches patterns such as "Seg_*" without
    /// regard to case.
    /// </summary>
    private static readonly EnumerationOptions TopDirectoryOptions = new()
    {
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        IgnoreInaccessible = true,
        BufferSize = 16 * 1024,
        MatchCasing = MatchCasing.CaseInsensitive,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System |
                           FileAttributes.Device | FileAttributes.Temporary |
                           FileAttributes.SparseFile | FileAttributes.Offline
    };

    /// <summary>
    /// MaxRecursionDepth 1 lets a search see the folder and its direct subfolders, so metadata kept
    /// in an info or timepoint subfolder is found.
    /// </summary>
    private static readonly EnumerationOptions MetadataOptions = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 1,
        ReturnSpecialDirectories = false,
        IgnoreInaccessible = true,
        BufferSize = 16 * 1024,
        MatchCasing = MatchCasing.CaseInsensitive,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System |
                           FileAttributes.Device | FileAttributes.Temporary |
                           FileAttributes.SparseFile | FileAttributes.Offline
    };

    /// <summary>
    /// A positive request is clamped to 1 to 8, so 12 gives 8; zero or a negative value picks the
    /// default of 3 for a drive or share root and 2 otherwise.
    /// </summary>
    private static int ResolveMaxDepth(string root, int requestedMaxDepth)
    {
        if (requestedMaxDepth > 0)
        {
            return Math.Clamp(requestedMaxDepth, 1, 8);
        }

        return IsDriveOrShareRoot(root) ? 3 : 2;
    }

    /// <summary>
    /// Compares the full path with its own path root after trimming separators; for example, "C:\"
    /// becomes "C:" on both sides and matches, while "C:\Data" does not match its root "C:".
    /// </summary>
    private static bool IsDriveOrShareRoot(string root)
    {
        var normalized = NormalizePath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var pathRoot = Path.GetPathRoot(normalized)?
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return !string.IsNullOrWhiteSpace(pathRoot) &&
               string.Equals(normalized, pathRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns every folder from depth 0 (the root) through maxDepth in breadth-first order. With
    /// maxDepth 2 it returns the root, its children and its grandchildren, and grandchildren are
    /// listed but never expanded. A folder that owns plate metadata is returned but its children
    /// are not enqueued, so plate internals never reach the check loop.
    /// </summary>
    private static IReadOnlyList<string> EnumerateDirectoriesByLevel(
        string root,
        int maxDepth,
        IProgress<string>? progress,
        CancellationToken token,
        bool includeVendor,
        Action? onPlateMetadata)
    {
        var all = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentLevel = new List<string> { root };
        var parallelism = Math.Clamp(CoreImageLoader.CpuBudget.RecommendedIoWorkers, 2, 16);

        for (var depth = 0; depth <= maxDepth && currentLevel.Count > 0; depth++)
        {
            token.ThrowIfCancellationRequested();

            // The filter runs sequentially, so the non-thread-safe HashSet is never touched from
            // the parallel loop; it also drops paths already returned at a shallower level.
            var current = currentLevel
                .Where(path => !string.IsNullOrWhiteSpace(path) && seen.Add(path))
                .ToList();
            all.AddRange(current);

            // The deepest level is recorded but not expanded, which keeps the enumeration inside
            // the depth window.
            if (depth >= maxDepth)
            {
                break;
            }

            var nextLevel = new ConcurrentQueue<string>();
            Parallel.ForEach(current, new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = parallelism
            }, path =>
            {
                // Identifying plate folders immediately prevents recursion
                // into their internal tree.
                if (HasPlateMetadata(path, includeVendor))
                {
                    // Reports the find to FindPlates so that a root with non-vendor plates skips
                    // the vendor pass even when the plates are found here during descent.
                    onPlateMetadata?.Invoke();
                    return;
                }

                // No generic enumeration of the plate's internal tree.
                foreach (var child in EnumerateChildDirectories(path))
                {
                    nextLevel.Enqueue(child);
                }
            });

            // Two parents can list the same child through differently cased paths, so the next
            // level is deduplicated without regard to case.
            currentLevel = nextLevel.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            progress?.Report($"Discovered {all.Count} folder(s) through depth {depth + 1}...");
        }

        return all;
    }

    private static IEnumerable<string> EnumerateChildDirectories(string path)
    {
        if (!Directory.Exists(path))
        {
            return Array.Empty<string>();
        }

        try
        {
            // ToArray forces the lazy enumeration inside the try block, so access errors raised
            // partway through are caught here instead of escaping to the caller's loop.
            return Directory.EnumerateDirectories(path, "*", TopDirectoryOptions).ToArray();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
        catch (System.Security.SecurityException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Any exception yields false with both times set to DateTime.MinValue, and the caller then
    /// drops the folder.
    /// </summary>
    private static bool TryGetDirectoryTimes(
        string directory,
        out DateTime createdUtc,
        out DateTime modifiedUtc)
    {
        try
        {
            var info = new DirectoryInfo(directory);
            createdUtc = info.CreationTimeUtc;
            modifiedUtc = info.LastWriteTimeUtc;
            return true;
        }
        catch
        {
            createdUtc = DateTime.MinValue;
            modifiedUtc = DateTime.MinValue;
            return false;
        }
    }

    /// <summary>
    /// A folder counts as a plate only if at least one metadata file found in it or its direct
    /// subfolders resolves back to the folder itself; otherwise a parent would be claimed through a
    /// child plate's files. Any exception, including one from the metadata library, means "not a
    /// plate".
    /// </summary>
    private static bool HasPlateMetadata(string directory, bool includeVendor)
    {
        try
        {
            var metadataFiles = FIVE.VelveRia.XDCE.GetXDCEPaths(
                directory,
                MetadataOptions,
                xdce: null,
                includeVendor: includeVendor);

            for (var i = 0; i < metadataFiles.Length; i++)
            {
                if (MetadataBelongsToDirectory(directory, metadataFiles[i]))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Vendor files name their plate folder through the library. Other files belong to their parent
    /// folder, stepping up one level out of an info or timepoint0 folder: "P1\XDCE_Info\a.xdce" and
    /// "P1\timepoint0\a.xdce" both give "P1", but "P1\Sub\a.xdce" gives "P1\Sub".
    /// </summary>
    private static bool MetadataBelongsToDirectory(string directory, string metadataPath)
    {
        if (FIVE.VelveRia.VendorPlateMetadata.IsVendorMetadataFile(metadataPath))
        {
            return SameDirectory(
                directory,
                FIVE.VelveRia.VendorPlateMetadata.ResolvePlateFolder(metadataPath));
        }

        var owningFolder = Path.GetDirectoryName(metadataPath) ?? "";
        var owningFolderName = Path.GetFileName(
            owningFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (IsMetadataContainerFolder(owningFolderName))
        {
            owningFolder = Path.GetDirectoryName(owningFolder) ?? owningFolder;
        }

        return SameDirectory(directory, owningFolder);
    }

    private static bool IsMetadataInfoFolder(string folderName)
    {
        return folderName.Equals("JDCE_Info", StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("XDCE_Info", StringComparison.OrdinalIgnoreCase) ||
               folderName.Equals("XDCEInfo", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMetadataContainerFolder(string folderName)
    {
        return IsMetadataInfoFolder(folderName) ||
               folderName.Equals("timepoint0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides are made absolute and stripped of trailing separators before an ordinal
    /// case-insensitive comparison, so "P1\" and "p1" match; if GetFullPath fails, the raw string
    /// is compared.
    /// </summary>
    private static bool SameDirectory(string left, string right)
    {
        static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            try
            {
                value = Path.GetFullPath(value);
            }
            catch
            {
                // Best effort only; keep the string as supplied.
            }

            return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Analysis evidence is either a "Seg_*" subfolder under Seg or a matching CSV within four
    /// levels below Results; the Seg check runs first because it needs only one listing.
    /// </summary>
    private static bool HasAnalysis(string directory)
    {
        try
        {
            var seg = Path.Combine(directory, "Seg");
            if (Directory.Exists(seg) && ContainsDirectory(seg, "Seg_*"))
            {
                return true;
            }

            var results = Path.Combine(directory, "Results");
            if (Directory.Exists(results) &&
                ContainsCsvEnding(results, 4, "_ObjectData.csv", "_Single_Target_Data.csv"))
            {
                return true;
            }
        }
        catch
        {
            // Treat unreadable analysis folders as unsuitable inputs.
        }

        return false;
    }

    /// <summary>
    /// Only I/O, access and security exceptions are turned into false; other exception types pass
    /// through to the caller.
    /// </summary>
    private static bool HasRaftCalibration(string directory)
    {
        try
        {
            // Check the plate folder, then its non-timepoint subfolders,
            // then its timepoint subfolders.
            return ContainsTopLevelFileOutsideTimepointsFirst(directory, "RaftCalibration*.xml");
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks only at files directly inside the folder and inside each of its immediate children,
    /// never deeper. Children whose names match the timepoint pattern are deferred to the end, so
    /// the other folders are read before them. The result does not depend on this order; the order
    /// only decides which folders are read before the first match stops the search.
    /// </summary>
    private static bool ContainsTopLevelFileOutsideTimepointsFirst(string directory, string pattern)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return false;
        }

        if (Directory.EnumerateFiles(directory, pattern, TopDirectoryOptions).Any())
        {
            return true;
        }

        var candidateSubtrees = new List<string>();
        foreach (var child in Directory.EnumerateDirectories(directory, "*", TopDirectoryOptions))
        {
            var name = Path.GetFileName(child.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            if (FIVE.VelveRia.INCELL_Helper.TimePointReg.IsMatch(name))
            {
                candidateSubtrees.Add(child);
                continue;
            }

            if (Directory.EnumerateFiles(child, pattern, TopDirectoryOptions).Any())
            {
                return true;
            }
        }

        foreach (var child in candidateSubtrees)
        {
            if (Directory.EnumerateFiles(child, pattern, TopDirectoryOptions).Any())
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsDirectory(string root, string pattern)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return false;
        }

        try
        {
            return Directory.EnumerateDirectories(root, pattern, TopDirectoryOptions).Any();
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Breadth-first walk in which depth 0 is root, so maxDepth 4 checks CSV files at depths 0
    /// through 4. An unreadable folder is skipped alone and the queue continues, so one bad
    /// subfolder does not hide matches elsewhere. A file matches if its name ends with any suffix,
    /// ignoring case.
    /// </summary>
    private static bool ContainsCsvEnding(string root, int maxDepth, params string[] suffixes)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));

        while (pending.Count > 0)
        {
            var (path, depth) = pending.Dequeue();
            if (!Directory.Exists(path))
            {
                continue;
            }

            try
            {
                foreach (var file in Directory.EnumerateFiles(path, "*.csv", TopDirectoryOptions))
                {
                    var name = Path.GetFileName(file);
                    foreach (var suffix in suffixes)
                    {
                        if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }

                // Files at the depth limit are still checked; only their subfolders are left out.
                if (depth >= maxDepth)
                {
                    continue;
                }

                foreach (var directory in Directory.EnumerateDirectories(path, "*", TopDirectoryOptions))
                {
                    pending.Enqueue((directory, depth + 1));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
        }

        return false;
    }

    internal sealed class NaturalStringComparer : IComparer<string?>
    {
        public static readonly NaturalStringComparer Instance = new();

        /// <summary>
        /// Compares two strings, ordering digit runs by numeric value and other
        /// characters case-insensitively.
        /// </summary>
        /// <param name="x">Left path</param>
        /// <param name="y">Right path</param>
        public int Compare(string? x, string? y)
        {
            // Null sorts before any string, and two nulls are equal through the reference check.
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var left = x.AsSpan();
            var right = y.AsSpan();
            var leftIndex = 0;
            var rightIndex = 0;

            while (leftIndex < left.Length && rightIndex < right.Length)
            {
                var leftChar = left[leftIndex];
                var rightChar = right[rightIndex];

                // When both sides reach a digit, the whole digit runs are compared as numbers; a
                // digit against a non-digit falls through to the character comparison.
                if (char.IsDigit(leftChar) && char.IsDigit(rightChar))
                {
                    var numberCompare = CompareNumberRuns(left, ref leftIndex, right, ref rightIndex);
                    if (numberCompare != 0)
                        return numberCompare;
                    continue;
                }

                // Upper-casing with the invariant culture makes "plate" and "PLATE" equal
                // regardless of the current culture.
                var charCompare = char.ToUpperInvariant(leftChar).CompareTo(char.ToUpperInvariant(rightChar));
                if (charCompare != 0)
                    return charCompare;

                leftIndex++;
                rightIndex++;
            }

            // Both indexes always advance in step: a character match moves each by one, and equal
            // digit runs have equal raw lengths. So when one string runs out, the shorter one
            // sorts first, and "Plate" precedes "Plate1".
            return left.Length.CompareTo(right.Length);
        }

        /// <summary>
        /// Compares the digit runs starting at the given indexes and advances
        /// both indexes past them.
        /// </summary>
        private static int CompareNumberRuns(
            ReadOnlySpan<char> left,
            ref int leftIndex,
            ReadOnlySpan<char> right,
            ref int rightIndex)
        {
            var leftStart = leftIndex;
            var rightStart = rightIndex;

            while (leftIndex < left.Length && char.IsDigit(left[leftIndex]))
                leftIndex++;

            while (rightIndex < right.Length && char.IsDigit(right[rightIndex]))
                rightIndex++;

            // Leading zeros are stripped so that values compare by magnitude; an all-zero run such
            // as "000" becomes "0".
            var leftDigits = left[leftStart..leftIndex].TrimStart('0');
            var rightDigits = right[rightStart..rightIndex].TrimStart('0');

            if (leftDigits.Length == 0) leftDigits = "0";
            if (rightDigits.Length == 0) rightDigits = "0";

            // Without leading zeros, a longer run is the larger number, so "10" beats "9" on
            // length alone and runs of any length compare without overflow.
            var lengthCompare = leftDigits.Length.CompareTo(rightDigits.Length);
            if (lengthCompare != 0)
                return lengthCompare;

            var digitCompare = leftDigits.SequenceCompareTo(rightDigits);
            if (digitCompare != 0)
                return digitCompare;

            // Equal values are ordered by raw run length, so "7" sorts before "007" and the
            // comparer never calls two different strings equal this way.
            return (leftIndex - leftStart).CompareTo(rightIndex - rightStart);
        }
    }

    private static (string JsonPath, string DirectoryListPath) WriteOutputs(
        string? outputFolder,
        IReadOnlyList<PlateTraversalItem> plates)
    {
        // Without an output folder, files go to a Traversals folder under the system temp path;
        // CreateDirectory does nothing when the folder already exists.
        var dir = string.IsNullOrWhiteSpace(outputFolder)
            ? DefaultOutputFolder()
            : NormalizePath(outputFolder);
        Directory.CreateDirectory(dir);

        // The local-time stamp has one-second resolution and pairs the JSON file with its
        // directory list.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var json = Path.Combine(dir, $"PlateTraversal_{stamp}.json");
        var text = Path.Combine(dir, $"PlateTraversal_{stamp}_Directories.txt");

        File.WriteAllText(json, JsonSerializer.Serialize(plates, JsonOptions));
        File.WriteAllLines(text, plates.Select(p => p.Path));

        return (json, text);
    }

    private static string NormalizePath(string path)
    {
        // Surrounding whitespace and quotes are removed so that pasted quoted paths resolve;
        // relative paths become absolute against the current directory. If resolution fails, the
        // trimmed text is returned as is, and the caller's existence check then rejects it.
        path = (path ?? "").Trim().Trim('"');
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    private static string DefaultOutputFolder() =>
        Path.Combine(Path.GetTempPath(), "Traversals");

    /// <summary>
    /// The JSON is indented, and null properties are omitted from it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
