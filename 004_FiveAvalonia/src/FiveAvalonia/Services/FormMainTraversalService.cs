/*
 * Filters and ranks scan display names against a search query and optional metadata checks
 * (analysis present, raft calibration file present, latest event today), and builds label strings
 * for SEG and INCARTA analysis folders. FilterScans scores each display with GetSearchMatch, then
 * OrderMatches sorts the survivors. When any metadata filter is on, the checks run in parallel,
 * and each hit is written into a per-index array that is then gathered in input order. Disk probes
 * are cached per folder key in two case-insensitive concurrent dictionaries. These persist across
 * calls until ResetLookups runs or the size-based trim in ResetLookupsIfLarge clears them.
 */
using FIVE.VelveRia;
using System.Collections.Concurrent;
using CoreImageLoader;

namespace FiveAvalonia.Services;

/// <summary>
/// Owns FORM_Main traversal, scan filtering, search ranking, and analysis-label formatting.
/// </summary>
public sealed class FormMainTraversalService
{
    /// <summary>
    /// Caches HasAnalysisFastCore results by folder key across FilterScans calls, so repeated
    /// filtering skips disk probes; an entry is never refreshed, only dropped when the whole
    /// dictionary is cleared.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _analysisLookup = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _raftLookup = new(StringComparer.OrdinalIgnoreCase);
    
    private const string CheckMark = "✓";
    private const string EmptyMark = "X";
    /// <summary>
    /// Shared enumeration settings: top level only, case-insensitive pattern matching, and hidden,
    /// system, temporary, offline and similar entries skipped. Inaccessible entries are also
    /// skipped instead of throwing.
    /// </summary>
    private static readonly EnumerationOptions TopDirectoryOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        MatchCasing = MatchCasing.CaseInsensitive,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.Hidden
            | FileAttributes.System
            | FileAttributes.Device
            | FileAttributes.Temporary
            | FileAttributes.SparseFile
            | FileAttributes.Offline,
        BufferSize = 16 * 1024
    };

    public void ResetLookups()
    {
        _analysisLookup.Clear();
        _raftLookup.Clear();
    }

    /// <summary>
    /// Each cache is judged by its own count; with threshold 4096, an analysis cache of 5000
    /// entries is cleared while a raft cache of 100 entries is kept.
    /// </summary>
    public void ResetLookupsIfLarge(int threshold)
    {
        if (_analysisLookup.Count > threshold)
            _analysisLookup.Clear();
        
        if (_raftLookup.Count > threshold)
            _raftLookup.Clear();
    }

    public List<string> FilterScans(
        IReadOnlyList<string> scanDisplays,
        IReadOnlyDictionary<string, INCELL_Folder> scanFolders,
        string searchText,
        bool onlyAnalyses,
        bool raftsOnly,
        bool onlyToday,
        DateTime now)
    {
        // Null or empty input returns an empty list before any search or disk work.
        if (scanDisplays == null || scanDisplays.Count == 0)
            return [];

        // A null query becomes empty, which GetSearchMatch treats as matching every display at
        // priority 0, so only the metadata filters narrow the list.
        var query = searchText?.Trim() ?? "";
        var needsMetadata = onlyAnalyses || raftsOnly || onlyToday;
        bool hasSearch = query.Length > 0;

        // Fast path: keep no-op refinements and simple search queries on one thread.
        // Parallelism only pays off when metadata checks touch dozens of scan folders.
        if (!needsMetadata)
        {
            // Keeps each display's original index so OrderMatches can restore input order when
            // there is no query.
            var matchedBasic = new List<(string display, SearchMatch match, int order)>(scanDisplays.Count);
            for (int i = 0; i < scanDisplays.Count; i++)
            {
                var display = scanDisplays[i];
                var match = GetSearchMatch(display, query);
                if (!match.IsMatch)
                    continue;

                matchedBasic.Add((display, match, i));
            }

            return OrderMatches(matchedBasic, hasSearch);
        }

        // Each parallel iteration writes only its own slot i, so no locking is needed; slots left
        // at NoMatch are dropped in the gather loop below.
        var matchPriority = new SearchMatch[scanDisplays.Count];
        Array.Fill(matchPriority, SearchMatch.NoMatch);

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(CoreImageLoader.CpuBudget.RecommendedIoWorkers, 2, 16)
        };

        // Worker count is the recommended I/O worker figure clamped to between 2 and 16.
        Parallel.For(0, scanDisplays.Count, options, i =>
        {
            var display = scanDisplays[i];
            var match = GetSearchMatch(display, query);
            if (match.IsMatch == false)
                return;

            // With a metadata filter on, a display missing from scanFolders (or a null
            // scanFolders) is dropped even when its text matches.
            if (scanFolders == null || !scanFolders.TryGetValue(display, out var folder))
                return;
            
            // Each failed check returns early, so later disk probes are skipped for that folder.
            if (onlyAnalyses && !HasAnalysisFast(folder))
                return;

            if (raftsOnly && !HasRaftCalibrationFast(folder))
                return;

            if (onlyToday && !IsLatestEventToday(folder, now))
                return;

            matchPriority[i] = (match);
        });

        var matched = new List<(string display, SearchMatch match, int order)>(scanDisplays.Count);
        // The sequential gather in index order makes the result independent of the order in which
        // parallel iterations finish.
        for (int i = 0; i < scanDisplays.Count; i++)
        {
            if (matchPriority[i].IsMatch)
                matched.Add((scanDisplays[i], matchPriority[i], i));
        }

        // Keep transient lookups bounded to the current database/query window.
        ResetLookupsIfLarge(Math.Max(4096, scanDisplays.Count * 3));

        return OrderMatches(matched, hasSearch);
    }

    private bool HasAnalysisFast(INCELL_Folder folder)
    {
        string key = GetFolderKey(folder);
        // GetOrAdd may run the factory more than once for the same key under contention, but only
        // one stored value is returned to all callers.
        return _analysisLookup.GetOrAdd(key, _ =>
        {
            return HasAnalysisFastCore(folder);
        });
    }

    private bool HasRaftCalibrationFast(INCELL_Folder folder)
    {
        string key = GetFolderKey(folder);
        return _raftLookup.GetOrAdd(key, _ =>
        {
            return HasRaftCalibrationFastCore(folder);
        });
    }

    /// <summary>
    /// Uses FullPath, else ToString(), else "" for a null folder; folders that produce the same key
    /// share one cached result.
    /// </summary>
    private static string GetFolderKey(INCELL_Folder folder)
    {
        if (!string.IsNullOrWhiteSpace(folder?.FullPath))
            return folder.FullPath;

        return folder?.ToString() ?? "";
    }

    /// <summary>
    /// Returns a tier plus a score: 0 for an empty query or an exact match, 1 for a prefix match, 2
    /// for a fuzzy prefix scoring at least 80, 3 for a substring match, and NoMatch otherwise.
    /// Tiers are tried in that order, so the first that applies wins.
    /// </summary>
    private static SearchMatch GetSearchMatch(string display, string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return new SearchMatch(0, 100);

        if (string.IsNullOrWhiteSpace(display))
            return SearchMatch.NoMatch;

        if (string.Equals(display, searchText, StringComparison.OrdinalIgnoreCase))
            return new SearchMatch(0, 100);

        // Normalization keeps only letters and digits, uppercased, so "Plate_01 A" and "plate01a"
        // both become "PLATE01A".
        string normalizedDisplay = NormalizeSearchText(display);
        string normalizedSearch = NormalizeSearchText(searchText);

        // A query made only of punctuation or spaces normalizes to empty and matches nothing.
        if (normalizedDisplay.Length == 0 || normalizedSearch.Length == 0)
            return SearchMatch.NoMatch;

        if (string.Equals(normalizedDisplay, normalizedSearch, StringComparison.OrdinalIgnoreCase))
            return new SearchMatch(0, 100);

        if (display.StartsWith(searchText, StringComparison.OrdinalIgnoreCase) ||
            normalizedDisplay.StartsWith(normalizedSearch, StringComparison.OrdinalIgnoreCase))
        {
            return new SearchMatch(1, 100);
        }

        // Example: query "PLATE01B" against display "PLATE01ASCAN" fails the prefix test; the
        // display prefix "PLATE01A" is distance 1 from the query, giving round(0.875*100) = 88, so
        // the match is tier 2.
        int prefixScore = PrefixSimilarityScore(normalizedDisplay, normalizedSearch);
        if (prefixScore >= 80)
            return new SearchMatch(2, prefixScore);

        if (display.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            normalizedDisplay.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase))
        {
            return new SearchMatch(3, 100);
        }

        return SearchMatch.NoMatch;
    }

    private static string NormalizeSearchText(string value)
    {
        return new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    private static int PrefixSimilarityScore(string normalizedDisplay, string normalizedSearch)
    {
        // Queries shorter than five normalized characters return -1, so they can match only
        // through the exact, prefix or substring rules.
        if (normalizedSearch.Length < 5 || normalizedDisplay.Length == 0)
            return -1;

        // The query is compared with the display's first N characters, where N is the query
        // length; a shorter display is used whole, and the denominator becomes the query length.
        string displayPrefix = normalizedDisplay.Length <= normalizedSearch.Length
            ? normalizedDisplay
            : normalizedDisplay[..normalizedSearch.Length];

        int distance = LevenshteinDistance(normalizedSearch, displayPrefix);
        int denominator = Math.Max(normalizedSearch.Length, displayPrefix.Length);
        if (denominator == 0)
            return 100;

        return (int)Math.Round((1.0 - (double)distance / denominator) * 100.0);
    }

    /// <summary>
    /// Edit distance (insert, delete, substitute, each costing 1) computed with two reused rows
    /// instead of a full matrix; "KITTEN" against "SITTEN" gives 1.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0) return right.Length;
        if (right.Length == 0) return left.Length;

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (int j = 0; j <= right.Length; j++)
            previous[j] = j;

        for (int i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= right.Length; j++)
            {
                int substitutionCost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + substitutionCost);
            }

            (previous, current) = (current, previous);
        }

        // The swap at the end of each outer pass leaves the last computed row in previous, so its
        // final cell holds the distance.
        return previous[right.Length];
    }

    /// <summary>
    /// With no query, matches keep their input order. Otherwise they sort by tier ascending, score
    /// descending, shorter display first, then case-insensitive text; for example, tier-1 matches
    /// "A1" and "A10" come out as "A1" first.
    /// </summary>
    private static List<string> OrderMatches(List<(string display, SearchMatch match, int order)> matches, bool rankByText)
    {
        // Fast path: no search query so preserve original scan order.
        if (!rankByText)
            return matches.OrderBy(m => m.order).Select(m => m.display).ToList();

        return matches
            .OrderBy(m => m.match.Priority)
            .ThenByDescending(m => m.match.Score)
            .ThenBy(m => m.display.Length)
            .ThenBy(m => m.display, StringComparer.OrdinalIgnoreCase)
            .Select(m => m.display)
            .ToList();
    }

    /// <summary>
    /// Any exception while reading AnalysisFolders falls through to the disk checks below, and any
    /// exception there yields false.
    /// </summary>
    private static bool HasAnalysisFastCore(INCELL_Folder folder)
    {
        // Fast path: collection already hydrated.
        try
        {
            if ((folder.AnalysisFolders?.Count ?? 0) > 0)
                return true;
        }
        catch
        {
            // Fall through to lightweight detection.
        }

        string scanPath = folder.FullPath ?? "";
        if (string.IsNullOrWhiteSpace(scanPath))
            return false;

        try
        {
            // SEG analyses are named Seg_<version>_<run>; any top-level Seg folder marks analysis presence.
            string segRoot = Path.Combine(scanPath, "Seg");
            if (Directory.Exists(segRoot) && ContainsDirectory(segRoot, "Seg_*"))
                return true;

            // Incarta Quantitative files are observable on disk even when AnalysisFolders has not been
            // hydrated yet. This avoids enumerating every Data_ObjectCount directory on network shares.
            string resultsRoot = Path.Combine(scanPath, "Results");
            // Scans Results and up to four directory levels below it for CSV names ending in
            // either suffix, stopping at the first hit.
            return Directory.Exists(resultsRoot) &&
                   ContainsCsvEnding(resultsRoot, 4, "_ObjectData.csv", "_Single_Target_Data.csv");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only I/O, access and security exceptions become false; any other exception leaves the method
    /// and surfaces from the Parallel.For loop as an AggregateException.
    /// </summary>
    private static bool HasRaftCalibrationFastCore(INCELL_Folder folder)
    {
        string scanPath = folder.FullPath ?? "";
        if (string.IsNullOrWhiteSpace(scanPath))
            return false;

        try
        {
            // RaftCalibration*.xml lives at the scan root, or in non-time-point sibling folders such as
            // Table/, Settings/, and Thumbnails/. Timepoint folders are only searched last.
            return ContainsTopLevelFileOutsideTimepointsFirst(scanPath, "RaftCalibration*.xml");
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
    /// Search order is the root's files, then each subfolder not matching
    /// INCELL_Helper.TimePointReg, then the deferred matching subfolders; the first file found
    /// returns true.
    /// </summary>
    private static bool ContainsTopLevelFileOutsideTimepointsFirst(string directory, string pattern)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return false;

        if (Directory.EnumerateFiles(directory, pattern, TopDirectoryOptions).Any())
            return true;

        List<string> timepointDirectories = [];
        foreach (string dir in Directory.EnumerateDirectories(directory, "*", TopDirectoryOptions))
        {
            // Trailing separators are trimmed so that GetFileName returns the folder's own name
            // rather than an empty string.
            string name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (INCELL_Helper.TimePointReg.IsMatch(name))
            {
                timepointDirectories.Add(dir);
                continue;
            }

            if (Directory.EnumerateFiles(dir, pattern, TopDirectoryOptions).Any())
                return true;
        }

        foreach (string dir in timepointDirectories)
        {
            if (Directory.EnumerateFiles(dir, pattern, TopDirectoryOptions).Any())
                return true;
        }

        return false;
    }

    /// <summary>
    /// Compares only the calendar dates of LatestEvent and now; any exception while reading
    /// LatestEvent counts as not today.
    /// </summary>
    private static bool IsLatestEventToday(INCELL_Folder folder, DateTime now)
    {
        try
        {
            DateTime latest = folder.LatestEvent;
            return latest.Date == now.Date;
        }
        catch
        {
            return false;
        }
    }

    private static bool ContainsDirectory(string root, string pattern)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return false;

        try
        {
            return Directory.EnumerateDirectories(root, pattern, TopDirectoryOptions).Any();
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }

    /// <summary>
    /// Walks the tree breadth-first with a queue. Depth 0 is root, so maxDepth 4 checks root plus
    /// four levels below. An exception in one directory skips only that directory's remaining work.
    /// </summary>
    private static bool ContainsCsvEnding(
        string root,
        int maxDepth,
        params string[] suffixes)
    {
        if (string.IsNullOrWhiteSpace(root))
            return false;

        var stack = new Queue<(string path, int depth)>();
        stack.Enqueue((root, 0));
        while (stack.Count > 0)
        {
            (string current, int depth) = stack.Dequeue();
            if (!Directory.Exists(current))
                continue;

            try
            {
                foreach (var file in Directory.EnumerateFiles(current, "*.csv", TopDirectoryOptions))
                {
                    string fileName = Path.GetFileName(file);
                    foreach (int i in Enumerable.Range(0, suffixes.Length))
                    {
                        if (fileName.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }

                // Files at maxDepth are still checked; only the descent into deeper folders stops.
                if (depth >= maxDepth)
                    continue;

                foreach (var dir in Directory.EnumerateDirectories(current, "*", TopDirectoryOptions))
                    stack.Enqueue((dir, depth + 1));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }

        return false;
    }

    public string FormatIncarta(INCARTA_Analysis_Folder folder)
    {
        // An empty FolderPath gives an empty base name, so the label falls back to
        // folder.ToString(); for a null folder, nothing follows the tag.
        string? baseName = Path.GetFileName(folder?.FolderPath ?? "") ?? "INCARTA";
        return "[INCARTA] " + (string.IsNullOrWhiteSpace(baseName) ? folder?.ToString() : baseName);
    }

    public string FormatSeg(SEG_Analysis_Folder folder)
    {
        string? baseName = Path.GetFileName(folder?.FolderPath ?? "") ?? "SEG";
        return "[SEG] " + (string.IsNullOrWhiteSpace(baseName) ? folder?.ToString() : baseName) + FormatSegDay(folder);
    }

    /// <summary>
    /// A null folder gives a fixed label, and a blank Version shows as 0.0.0. All three flags false
    /// gives "[NoData]"; otherwise the flags are shown as, for example, "v1.2#3 [Images:✓ Text:X
    /// Regions:✓]", followed by the optional date.
    /// </summary>
    public string FormatSegWithContentStatus(SEG_Analysis_Folder folder)
    {
        if (folder == null)
            return "[SEG] SEG";

        string version = string.IsNullOrWhiteSpace(folder.Version) ? "0.0.0" : folder.Version!;
        bool hasImages = folder.HasImages;
        bool hasText = folder.HasTextData;
        bool hasRegions = folder.HasRegions;

        if (!hasImages && !hasText && !hasRegions)
            return $"[SEG] v{version}#{folder.RunNumber} [NoData]{FormatSegDay(folder)}";

        string imgCheck = hasImages ? CheckMark : EmptyMark;
        string textCheck = hasText ? CheckMark : EmptyMark;
        string regionsCheck = hasRegions ? CheckMark : EmptyMark;

        return $"[SEG] v{version}#{folder.RunNumber} [Images:{imgCheck} Text:{textCheck} Regions:{regionsCheck}]{FormatSegDay(folder)}";
    }

    private static string FormatSegDay(SEG_Analysis_Folder? folder)
    {
        // A null folder or a LastModified of DateTime.MinValue adds no date suffix; otherwise the
        // suffix is a space and the date as yyyy-MM-dd.
        var last = folder?.LastModified ?? DateTime.MinValue;
        return last == DateTime.MinValue ? "" : $" {last:yyyy-MM-dd}";
    }

    /// <summary>
    /// Priority -1 marks no match, and any non-negative priority counts as a match; lower
    /// priorities sort earlier, and Score breaks ties within a tier.
    /// </summary>
    private readonly record struct SearchMatch(int Priority, int Score)
    {
        public static readonly SearchMatch NoMatch = new(-1, 0);
        public bool IsMatch => Priority >= 0;
    }
}
