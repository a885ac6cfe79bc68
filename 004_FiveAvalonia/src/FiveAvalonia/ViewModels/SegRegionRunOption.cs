/*
 * Represents one segmentation analysis run folder as a selectable option, and finds per well which
 * region JSON or mask JSON file in its regions folder to load. Instances come only from TryCreate,
 * which checks the folder for a usable file of each required kind (and an ellipse source through
 * SegEllipseGeometryLoader) and rejects the run otherwise. TryGetRegionFile and TryGetMaskFile
 * first check a per-instance cache keyed by CanonicalWellKey. They then try exact file names built
 * from the well name, then scan the folder's top level comparing keys, and cache any hit.
 * Missing-directory, I/O and access errors during these scans yield false instead of an exception.
 */
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using FIVE.VelveRia;
using FiveAvalonia.Services;
using CommunityToolkit.HighPerformance;
using OpenCvSharp;

namespace FiveAvalonia.ViewModels;

public sealed class SegRegionRunOption
{
    /// <summary>
    /// Maps a canonical well key to its resolved region file path. Entries are never rechecked, so
    /// a file deleted later is still returned from here. The concurrent dictionary lets callers on
    /// several threads share the cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _resolvedRegionFiles =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same cache as the region one, but for mask files, filled only by TryGetMaskFile.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _resolvedMaskFiles =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Private, so every instance has passed TryCreate's checks; the flags passed in are results it
    /// has already verified.
    /// </summary>
    private SegRegionRunOption(
        SEG_Analysis_Folder run,
        bool hasRegions,
        bool hasMasks,
        string? segObjectsFile)
    {
        FolderPath = run.FolderPath;
        RegionsFolder = run.FolderPath_Regions;
        HasRegions = hasRegions;
        HasMasks = hasMasks;
        SegObjectsFile = segObjectsFile;
        FolderName = run.FolderName;
        Version = run.Version;
        RunNumber = run.RunNumber;
        LastModified = run.LastModified;
        // Appends the last-modified time, formatted as year-month-day hours:minutes, only when the
        // run supplied a real timestamp; an unset DateTime.MinValue shows the bare folder name.
        DisplayName = LastModified > DateTime.MinValue
            ? $"{FolderName} ({LastModified:yyyy-MM-dd HH:mm})"
            : FolderName;
    }

    public string FolderPath { get; }
    public string RegionsFolder { get; }
    public bool HasRegions { get; }
    public bool HasMasks { get; }
    public string? SegObjectsFile { get; }
    /// <summary>
    /// TryCreate passes an empty string when ellipses were not required, so this is false in that
    /// case.
    /// </summary>
    public bool HasEllipseGeometry => !string.IsNullOrWhiteSpace(SegObjectsFile);
    public string FolderName { get; }
    public string Version { get; }
    public int RunNumber { get; }
    public DateTime LastModified { get; }
    public string DisplayName { get; }

    internal bool TryGetRegionFile(string wellName, out string regionFile)
    {
        regionFile = string.Empty;
        // Whitespace is removed and case is ignored, so " a 01" and "A01" share one cache entry.
        var key = CanonicalWellKey(wellName);
        // HasRegions is false whenever regions were not required at creation, so such options
        // never resolve region files.
        if (!HasRegions || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(RegionsFolder))
            return false;

        if (_resolvedRegionFiles.TryGetValue(key, out regionFile))
            return true;

        // Exact-name candidates are tried before any directory listing; the lazy sequence stops at
        // the first usable one.
        foreach (var candidate in DirectRegionFileCandidates(RegionsFolder, wellName))
        {
            if (!IsUsableRegionFile(candidate))
                continue;

            _resolvedRegionFiles[key] = candidate;
            regionFile = candidate;
            return true;
        }

        try
        {
            // Fallback scan matching names such as "Regions_a 01.json" to key "A01" through
            // WellNameFromRegionFile; the first usable match in enumeration order wins.
            foreach (var candidate in System.IO.Directory.EnumerateFiles(
                         RegionsFolder,
                         "*.json",
                         System.IO.SearchOption.TopDirectoryOnly))
            {
                var candidateWell = CanonicalWellKey(WellNameFromRegionFile(candidate));
                if (!string.Equals(candidateWell, key, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!IsUsableRegionFile(candidate))
                    continue;

                _resolvedRegionFiles[key] = candidate;
                regionFile = candidate;
                return true;
            }
        }
        catch (Exception ex) when (ex is System.IO.DirectoryNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return false;
    }

    internal bool TryGetMaskFile(string wellName, out string maskFile)
    {
        maskFile = string.Empty;
        var key = CanonicalWellKey(wellName);
        if (!HasMasks || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(RegionsFolder))
            return false;

        if (_resolvedMaskFiles.TryGetValue(key, out maskFile))
            return true;

        var trimmed = wellName.Trim();
        // Compact form drops inner spaces too, e.g. "A 01" becomes "A01", matching files saved
        // without spaces.
        var compact = new string(trimmed.Where(c => !char.IsWhiteSpace(c)).ToArray());

        var direct = System.IO.Path.Combine(RegionsFolder, $"{trimmed}_Masks.json");
        if (IsUsableMaskFile(direct))
        {
            _resolvedMaskFiles[key] = direct;
            maskFile = direct;
            return true;
        }

        // The second direct name is tried only when it differs from the trimmed one, avoiding a
        // duplicate probe.
        if (!string.Equals(compact, trimmed, StringComparison.Ordinal))
        {
            direct = System.IO.Path.Combine(RegionsFolder, $"{compact}_Masks.json");
            if (IsUsableMaskFile(direct))
            {
                _resolvedMaskFiles[key] = direct;
                maskFile = direct;
                return true;
            }
        }

        try
        {
            // Only files ending in _Masks.json are listed; WellNameFromMaskFile strips that suffix
            // before comparing keys.
            foreach (var candidate in System.IO.Directory.EnumerateFiles(
                         RegionsFolder,
                         "*_Masks.json",
                         System.IO.SearchOption.TopDirectoryOnly))
            {
                var candidateWell = CanonicalWellKey(WellNameFromMaskFile(candidate));
                if (!string.Equals(candidateWell, key, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!IsUsableMaskFile(candidate))
                    continue;

                _resolvedMaskFiles[key] = candidate;
                maskFile = candidate;
                return true;
            }
        }
        catch (Exception ex) when (ex is System.IO.DirectoryNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Default: a run qualifies only if it has at least one usable region file.
    /// </summary>
    internal static bool TryCreate(SEG_Analysis_Folder? run, out SegRegionRunOption? option)
        => TryCreate(run, requireRegions: true, requireEllipses: false, out option);

    /// <summary>
    /// Keeps older callers working; masks are not required through this overload.
    /// </summary>
    internal static bool TryCreate(SEG_Analysis_Folder? run, bool requireRegions, bool requireEllipses, out SegRegionRunOption? option)
        => TryCreate(run, requireRegions, requireMasks: false, requireEllipses, out option);

    internal static bool TryCreate(
        SEG_Analysis_Folder? run,
        bool requireRegions,
        bool requireMasks,
        bool requireEllipses,
        out SegRegionRunOption? option)
    {
        option = null;
        // With nothing required there is nothing to offer, so every created option is backed by at
        // least one kind of data.
        if (run is null || (!requireRegions && !requireMasks && !requireEllipses))
            return false;

        // The && short-circuits, so only required kinds are probed; HasRegions stays false when
        // not required even if region files exist.
        var hasRegions = requireRegions && HasUsableRegions(run.FolderPath_Regions);
        var hasMasks = requireMasks && HasUsableMasks(run.FolderPath_Regions);
        string segObjectsFile = string.Empty;
        // TryFindSource runs only when ellipses are required; otherwise segObjectsFile stays
        // empty.
        var hasEllipses = requireEllipses
            && SegEllipseGeometryLoader.TryFindSource(
                run.FolderPath_TextData,
                run.Parent?.PlateID,
                out segObjectsFile);
        // Any required kind that is missing rejects the whole run.
        if ((requireRegions && !hasRegions) || (requireMasks && !hasMasks) || (requireEllipses && !hasEllipses))
            return false;

        option = new SegRegionRunOption(run, hasRegions, hasMasks, segObjectsFile);
        return true;
    }

    /// <summary>
    /// Returns true at the first usable region file, for any well; it does not check which wells
    /// are covered.
    /// </summary>
    private static bool HasUsableRegions(string? regionsFolder)
    {
        if (string.IsNullOrWhiteSpace(regionsFolder) || !System.IO.Directory.Exists(regionsFolder))
            return false;

        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(regionsFolder, "*.json", System.IO.SearchOption.TopDirectoryOnly))
            {
                if (IsUsableRegionFile(path))
                    return true;
            }
        }
        catch (Exception ex) when (ex is System.IO.DirectoryNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Like HasUsableRegions, but each candidate must also pass SegMaskGeometryLoader.TryProbe
    /// through IsUsableMaskFile.
    /// </summary>
    private static bool HasUsableMasks(string? regionsFolder)
    {
        if (string.IsNullOrWhiteSpace(regionsFolder) || !System.IO.Directory.Exists(regionsFolder))
            return false;

        try
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(
                         regionsFolder,
                         "*_Masks.json",
                         System.IO.SearchOption.TopDirectoryOnly))
            {
                if (IsUsableMaskFile(path))
                    return true;
            }
        }
        catch (Exception ex) when (ex is System.IO.DirectoryNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return false;
    }

    public override string ToString() => DisplayName;

    /// <summary>
    /// Null or blank input gives an empty key, which both lookups treat as not found.
    /// </summary>
    internal static string CanonicalWellKey(string? wellName)
    {
        if (string.IsNullOrWhiteSpace(wellName))
            return string.Empty;
        return new string(wellName.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Yields up to four paths in order: "{trimmed}.json", "Regions_{trimmed}.json", then the two
    /// compact forms when they differ.
    /// </summary>
    private static IEnumerable<string> DirectRegionFileCandidates(string regionsFolder, string wellName)
    {
        var trimmed = wellName.Trim();
        var compact = new string(trimmed.Where(c => !char.IsWhiteSpace(c)).ToArray());

        yield return System.IO.Path.Combine(regionsFolder, $"{trimmed}.json");
        yield return System.IO.Path.Combine(regionsFolder, $"Regions_{trimmed}.json");

        if (!string.Equals(compact, trimmed, StringComparison.Ordinal))
        {
            yield return System.IO.Path.Combine(regionsFolder, $"{compact}.json");
            yield return System.IO.Path.Combine(regionsFolder, $"Regions_{compact}.json");
        }
    }

    /// <summary>
    /// Spot and mask JSON files share the folder and match "*.json", so their suffixes are excluded
    /// here. A length of more than two bytes rejects empty files and tiny ones such as "{}" or
    /// "[]".
    /// </summary>
    private static bool IsUsableRegionFile(string path)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName.EndsWith("_Spots", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith("_Masks", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var info = new System.IO.FileInfo(path);
            return info.Length > 2;
        }
        catch (Exception ex) when (ex is System.IO.FileNotFoundException or System.IO.DirectoryNotFoundException or System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Case-insensitive prefix removal: "Regions_B02" gives "B02". Other names come back unchanged,
    /// so "B02.json" also matches.
    /// </summary>
    private static string WellNameFromRegionFile(string path)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
        const string prefix = "Regions_";
        return fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? fileName[prefix.Length..]
            : fileName;
    }

    /// <summary>
    /// The cheap suffix check runs first, so TryProbe only opens files named as masks.
    /// </summary>
    private static bool IsUsableMaskFile(string path)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
        return fileName.EndsWith("_Masks", StringComparison.OrdinalIgnoreCase)
            && SegMaskGeometryLoader.TryProbe(path);
    }

    /// <summary>
    /// "C03_Masks" gives "C03"; the name is returned whole if the suffix is absent.
    /// </summary>
    private static string WellNameFromMaskFile(string path)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
        const string suffix = "_Masks";
        return fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^suffix.Length]
            : fileName;
    }
}
