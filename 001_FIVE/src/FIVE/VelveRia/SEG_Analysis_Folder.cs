/*
 * Models one segmentation run folder named Seg_{version}_{runNumber}, holding its version, run
 * number, timestamp and parent, and reports whether its Images, TextData and Regions subfolders
 * contain files. The static scanners list "Seg_*" subdirectories and keep only those whose names
 * parse and that hold at least one expected entry. They build instances and sort them through
 * CompareTo, newest first. The content flags go through a process-wide cache keyed by folder path
 * that is filled on first query and kept until ClearContentCache, InvalidateCacheEntry or
 * InvalidateCache removes the entry. Code that writes into a run folder must therefore invalidate
 * it before trusting the Has* flags again.
 */
using CoreImageLoader;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FIVE.VelveRia;

/// <summary>
/// Represents a segmentation analysis result folder.
/// 
/// Naming convention: <c>Seg_{version}_{runNumber}</c>
///   version   = dotted decimal segmentation version (1.0, 2.2.10, 3.1.1.0 …)
///   runNumber = per-version sequential counter (0, 1, 2 …)
/// Sorting: latest LastModified → highest version → highest runNumber.
/// </summary>
public class SEG_Analysis_Folder : IComparable<SEG_Analysis_Folder> {

    /// <summary>
    /// Not serialized. Both constructors, both scanners and Refresh_GenList give it a fresh empty
    /// dictionary; its keys feed GenImages_AppendList.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public Dictionary<string, string[]>? GenImages_Dict { get; private set; }
    
	#region folder info

	/// <summary>
	/// Also the content cache key. When it is empty, every derived path is empty and every Has*
	/// flag is false.
	/// </summary>
	public string FolderPath { get; set; }
    public string FolderName { get; set; }

    /// <summary>Full version string from folder name, e.g. "2.2.10" or "1.0.4"</summary>
    public string Version { get; set; }

    /// <summary>Per-version sequential run counter (0-based)</summary>
    public int RunNumber { get; set; }

    /// <summary>
    /// Read from the directory's last write time when the instance is built and never refreshed
    /// afterwards; it is the first sort key in CompareTo.
    /// </summary>
    public DateTime LastModified { get; set; }

    /// <summary>
    /// Excluded from XML, so an instance restored by the serializer has no parent until one is
    /// assigned.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public INCELL_Folder? Parent { get; set; }

    #endregion folder info
    
    #region paths calculated from current folder


    /// <summary>
    /// These derived paths return an empty string rather than combining with an empty folder path.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string FolderPath_Images => string.IsNullOrEmpty(FolderPath) ? string.Empty : Path.Combine(FolderPath, "Images");

    [System.Xml.Serialization.XmlIgnore]
    public string FolderPath_Regions => string.IsNullOrEmpty(FolderPath) ? string.Empty : Path.Combine(FolderPath, "Regions");

    [System.Xml.Serialization.XmlIgnore]
    public string FolderPath_TextData => string.IsNullOrEmpty(FolderPath) ? string.Empty : Path.Combine(FolderPath, "TextData");

    [System.Xml.Serialization.XmlIgnore]
    public string MetaDataFile => string.IsNullOrEmpty(FolderPath) ? string.Empty : Path.Combine(FolderPath, "Seg_Metadata.json");

    /// <summary>
    /// Unlike the Has* flags, this checks the disk on every read and is not cached.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool HasMetadata => !string.IsNullOrEmpty(FolderPath) && File.Exists(MetaDataFile);

    /// <summary>
    /// A snapshot of the dictionary's keys; a null dictionary yields an empty array.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
	public string[] GenImages_AppendList => this.GenImages_Dict?.Keys.ToArray() ?? Array.Empty<string>();


    /// <summary>True if Images folder has any image files</summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool HasImages => GetCachedContent().HasImages;

    /// <summary>True if TextData folder has any data files (TXT, CSV, TSV, JSON, DB, XML)</summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool HasTextData => GetCachedContent().HasTextData;

    /// <summary>True if Regions folder has any files</summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool HasRegions => GetCachedContent().HasRegions;

    /// <summary>True if any data folder has content</summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool HasAnyData => GetCachedContent() is var c && (c.HasImages || c.HasTextData || c.HasRegions);

    #endregion paths calculated from current folder

    #region caching and inspection

    /// <summary>
    /// Static cache for folder content checks - avoids repeated directory scans
    /// Key: folder path, Value: (HasImages, HasTextData, HasRegions)
    /// </summary>
    static readonly ConcurrentDictionary<string, (bool HasImages, bool HasTextData, bool HasRegions)> _contentCache = new ConcurrentDictionary<string, (bool, bool, bool)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Get cached or compute folder content info
    /// </summary>
    (bool HasImages, bool HasTextData, bool HasRegions) GetCachedContent()
    {
        // Read once so that the emptiness check and the cache key use the same value.
        var path = FolderPath;
        if (string.IsNullOrEmpty(path))
            return (false, false, false);
        // A false result is cached just like a true one, so a folder filled after its first query
        // keeps reporting empty until its entry is removed. With concurrent callers,
        // ConcurrentDictionary may run the factory more than once for the same path.
        return _contentCache.GetOrAdd(path, p =>
        {
            // Each check looks only at the top level of its subfolder; files in nested folders are
            // not seen.
            var imagesPath = Path.Combine(p, "Images");
            var textPath = Path.Combine(p, "TextData");
            var regionsPath = Path.Combine(p, "Regions");
            return (
                HasImages: SEG_Analysis_Folder.CheckDirectoryHasImageFile(imagesPath),
                HasTextData: SEG_Analysis_Folder.CheckDirectoryHasTextFile(textPath),
                HasRegions: SEG_Analysis_Folder.CheckDirectoryHasAnyFile(regionsPath)
            );
        });
    }

    /// <summary>
    /// Clear the content cache (call when folder contents may have changed)
    /// </summary>
    public static void ClearContentCache() => _contentCache.Clear();

    /// <summary>
    /// Invalidate cache entry for a specific folder
    /// </summary>
    public static void InvalidateCacheEntry(string folderPath) =>
        _contentCache.TryRemove(folderPath, out _);

    /// <summary>
    /// A separate list from IsImageExtension and IsTextExtension, so editing one does not change
    /// the others. Recurse_Seg descends at most three levels, skips inaccessible entries, and skips
    /// hidden, system, temporary, sparse, offline and device items.
    /// </summary>
    public static readonly string[] ValidExtensions = [ ".tiff", ".tif", ".png", ".bmp", ".json", ".txt", ".csv" ];
    public static readonly EnumerationOptions Recurse_Seg = new EnumerationOptions()
    {
        ReturnSpecialDirectories = false,
        BufferSize = 16384,
        MatchCasing = MatchCasing.CaseInsensitive,
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        MaxRecursionDepth = 3,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System |
                   FileAttributes.Device | FileAttributes.Temporary |
                   FileAttributes.SparseFile | FileAttributes.Offline
    };

    /// <summary>
    /// Stops at the first top-level file with an image extension. A folder that vanishes mid-scan
    /// gives false silently, and denied access is logged. Other exceptions, such as IOException,
    /// are not caught and reach the caller of the Has* flag.
    /// </summary>
    [DebuggerNonUserCode]
    private static bool CheckDirectoryHasImageFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path)) {
            return false;
        }

        try {
            using IEnumerator<string> files = System.IO.Directory.EnumerateFiles(path, "*", System.IO.SearchOption.TopDirectoryOnly).GetEnumerator();
            while (files.MoveNext()) {
                // GetExtension keeps the leading dot, so "a.TIF" yields ".TIF", which matches
                // case-insensitively.
                if (IsImageExtension(System.IO.Path.GetExtension(files.Current.AsSpan()))) {
                    return true;
                }
            }
        }
        catch (DirectoryNotFoundException) {
        }
        catch (UnauthorizedAccessException ex) {
            ExceptionHelper.LogException(ex);
        }

        return false;
    }

    [DebuggerNonUserCode]
    private static bool CheckDirectoryHasTextFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path)) {
            return false;
        }

        try {
            using IEnumerator<string> files = System.IO.Directory.EnumerateFiles(path, "*", System.IO.SearchOption.TopDirectoryOnly).GetEnumerator();
            while (files.MoveNext()) {
                if (IsTextExtension(System.IO.Path.GetExtension(files.Current.AsSpan()))) {
                    return true;
                }
            }

            return false;
        }
        catch (DirectoryNotFoundException) {
            return false;
        }
        catch (UnauthorizedAccessException ex) {
            ExceptionHelper.LogException(ex);
            return false;
        }
    }

    [DebuggerNonUserCode]
    private static bool CheckDirectoryHasAnyFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path)) {
            return false;
        }

        try {
            // FirstOrDefault yields null for an empty folder, which gives false. A file of any
            // type makes the result true.
            return !string.IsNullOrWhiteSpace(System.IO.Directory.EnumerateFiles(path, "*", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault());
        }
        catch (DirectoryNotFoundException) {
            return false;
        }
        catch (UnauthorizedAccessException ex) {
            ExceptionHelper.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// ".db" is in this list and also in IsTextExtension, so a .db file in the right folder
    /// satisfies both checks.
    /// </summary>
    private static bool IsImageExtension(ReadOnlySpan<char> ext)
    {
        return ext.Equals(".tif".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".tiff".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".png".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".bmp".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpg".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".db".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".jpeg".AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTextExtension(ReadOnlySpan<char> ext)
    {
        return ext.Equals(".txt".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".csv".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".tsv".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".json".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".db".AsSpan(), StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".xml".AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    #endregion caching and inspection

    #region parsing and scanning
    /// <summary>
    /// Parse an image filename to extract prefix, wavelength, and suffix.
    /// 
    /// Expected pattern: "{Prefix} W{Wavelength}{...}"
    /// Examples:
    ///   "7.48 W0 (YellowFITC)y.tif"  → ("7.48", "0", "y.tif")
    ///   "mydata W488 (GFP).tif"       → ("mydata", "488", ".tif")
    ///   "nowave.tif"                   → (success: false)
    /// 
    /// The file must contain " W" followed by a numeric wavelength.
    /// If found, returns true with explicit prefix, wavelength, suffix.
    /// If not a wavelength file, returns false.
    /// </summary>
    public static bool TryParseImageFileName(ReadOnlySpan<char> fileName, out string prefix, out string wavelength, out string suffix)
    {
        prefix = string.Empty;
        wavelength = string.Empty;
        suffix = string.Empty;

        // Find the first occurrence of " W" followed by a digit
        int wavelengthStart = -1;
        // The match needs a space, a capital W and then a digit. A lowercase " w" is not matched,
        // and the first hit wins: "a W1 b W488.tif" gives wavelength "1".
        for (int i = 0; i < fileName.Length - 2; i++) {
            if (fileName[i] == ' ' && fileName[i + 1] == 'W' && i + 2 < fileName.Length && char.IsDigit(fileName[i + 2])) {
                wavelengthStart = i;
                break;
            }
        }

        if (wavelengthStart < 0) {
            return false; // No wavelength pattern found
        }

        // Extract wavelength digits
        int wavelengthDigitsStart = wavelengthStart + 2;
        int wavelengthDigitsEnd = wavelengthDigitsStart;
        while (wavelengthDigitsEnd < fileName.Length && char.IsDigit(fileName[wavelengthDigitsEnd])) {
            wavelengthDigitsEnd++;
        }

        if (wavelengthDigitsEnd == wavelengthDigitsStart) {
            return false; // No digits after W
        }

        // For prefix, check if there's a context marker like "(" before the space
        var beforeW = fileName.Slice(0, wavelengthStart);
        // A "(" before the W ends the prefix early: "plate (A1) W2.tif" gives prefix "plate " with
        // its trailing space. A "(" at index 0 is ignored because contextStart must be above 0.
        int contextStart = beforeW.LastIndexOf('(');

        // Extract components
        prefix = fileName.Slice(0, contextStart > 0 ? contextStart : wavelengthStart).ToString();
        wavelength = fileName.Slice(wavelengthDigitsStart, wavelengthDigitsEnd - wavelengthDigitsStart).ToString();

        // Suffix is everything after the first ")" that follows the wavelength digits
        int suffixEnd = fileName.Slice(wavelengthDigitsEnd).IndexOf(')');
        int suffixStart = suffixEnd < 0 ? fileName.Length : wavelengthDigitsEnd + suffixEnd + 1;
        suffix = suffixStart < fileName.Length ? fileName.Slice(suffixStart).ToString() : string.Empty;

        return true;
    }

    /// <summary>
    /// Parse a segmentation analysis folder name and extract version and run number.
    /// </summary>
    public static bool TryParseFolderName(ReadOnlySpan<char> folderName, out string version, out int runNumber)
    {
        version = "0.0.0";
        runNumber = 0;

        // Rejects short names early and matches "Seg_" case-insensitively, so "seg_1_0" is
        // accepted. Trace: "Seg_2.2.10_3" leaves "2.2.10_3", splits at its last "_" and gives
        // version "2.2.10", run 3.
        if (folderName.Length < 6 || !folderName.StartsWith("Seg_".AsSpan(), StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        var afterPrefix = folderName.Slice(4);

        // Last underscore separates version from run number
        int lastUnderscore = afterPrefix.LastIndexOf('_');
        // An index below 1 means the version part is empty; an index at the end means the run part
        // is empty. Either way the name is rejected.
        if (lastUnderscore < 1 || lastUnderscore >= afterPrefix.Length - 1) {
            return false;
        }

        var vSpan = afterPrefix.Slice(0, lastUnderscore);
        var rSpan = afterPrefix.Slice(lastUnderscore + 1);

        // Validate version: all digits and dots, at least one digit
        if (!IsValidVersionSpan(vSpan)) {
            return false;
        }

        // Run number must be a valid integer
        if (!int.TryParse(rSpan, out runNumber)) {
            return false;
        }

        version = vSpan.ToString();
        return true;
    }

    /// <summary>
    /// Only digits and dots are checked, not their layout: "." fails, but "1..2" and ".5." pass.
    /// Empty segments later compare as 0.
    /// </summary>
    private static bool IsValidVersionSpan(ReadOnlySpan<char> span)
    {
        if (span.IsEmpty) {
            return false;
        }

        bool hasDigit = false;

        for (int i = 0; i < span.Length; i++) {
            char c = span[i];
            if (char.IsDigit(c)) {
                hasDigit = true;
            }
            else if (c != '.') {
                return false; // Invalid character
            }
        }

        return hasDigit; // Must contain at least one digit
    }

    /// <summary>
    /// Compare two dotted-decimal version strings numerically per segment.
    /// "1.0" &lt; "2.2.10" &lt; "3.1.1.0". Missing segments treated as 0.
    /// </summary>
    private static int CompareVersionStrings(string a, string b)
    {
        // Fast path: string equality shortcut
        if (string.Equals(a, b, StringComparison.Ordinal)) {
            return 0;
        }

        var aSpan = a.AsSpan();
        var bSpan = b.AsSpan();

        while (aSpan.Length > 0 || bSpan.Length > 0) {
            int aParsed = ConsumeNextVersionPart(ref aSpan);
            int bParsed = ConsumeNextVersionPart(ref bSpan);

            if (aParsed != bParsed) {
                return aParsed.CompareTo(bParsed);
            }
        }

        return 0;
    }

    private static int ConsumeNextVersionPart(ref ReadOnlySpan<char> span)
    {
        if (span.IsEmpty) {
            return 0;
        }

        // Find the next dot
        int dotIdx = span.IndexOf('.');
        int val;

        if (dotIdx < 0) {
            // Last segment
            int.TryParse(span, out val);
            span = ReadOnlySpan<char>.Empty;
        }
        else {
            // Parse segment and advance span
            int.TryParse(span.Slice(0, dotIdx), out val);
            span = span.Slice(dotIdx + 1);
        }

        return val;
    }

    /// <summary>
    /// Empty constructor for serialization purposes.
    /// </summary>
    public SEG_Analysis_Folder()
    {
        // Used by the XML serializer and by object initializers. Parent stays null.
        FolderPath = string.Empty;
        FolderName = string.Empty;
        Version = "0.0.0";
        RunNumber = 0;
        LastModified = DateTime.MinValue;
        GenImages_Dict = new();
    }

    /// <summary>
    /// Create SEG_Analysis_Folder from a directory path.
    /// Parses version/run/names from the folder name.
    /// </summary>
    public SEG_Analysis_Folder(string path, INCELL_Folder parent)
    {
        FolderPath = path;
        Parent = parent;
        GenImages_Dict = new();

        // The path is not checked against the expected subfolder layout, unlike in the scanners.
        // Name and timestamp are read once here.
        var dirInfo = new DirectoryInfo(path);
        FolderName = dirInfo.Name;
        LastModified = dirInfo.LastWriteTime;

        // Parse folder name: Seg_{version}_{runNumber}
        if (TryParseFolderName(FolderName.AsSpan(), out var version, out var runNumber)) {
            Version = version;
            RunNumber = runNumber;
        }
        else {
            // Unparseable names fall back to version "0.0.0", run 0, which sort after any real
            // version when timestamps tie.
            Version = "0.0.0";
            RunNumber = 0;
        }
    }

    public string ToDisplayString()
    {
        // Every Has* read goes through the cache, so the first call on a new path triggers the
        // three subfolder scans.
        if (!HasAnyData) {
            return $"v{Version}#{RunNumber} [NoData]";
        }

        // CHECK and EMPTY are defined with the comparison code below; EMPTY is "X", not blank.
        var imgStatus = HasImages ? CHECK : EMPTY;
        var dataStatus = HasTextData ? CHECK : EMPTY;
        var regStatus = HasRegions ? CHECK : EMPTY;

        return $"v{Version}#{RunNumber} [Images:{imgStatus} Text:{dataStatus} Regions:{regStatus}] {LastModified:yyyy-MM-dd}";
    }

    public string ToDetailedString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Version: {Version}");
        sb.AppendLine($"Run: #{RunNumber}");
        sb.AppendLine($"Modified: {LastModified:yyyy-MM-dd HH:mm}");
        sb.AppendLine("───────────────");
        sb.AppendLine($"Images:   {(HasImages ? "✓ Present" : "Empty")}");
        sb.AppendLine($"TextData: {(HasTextData ? "✓ Present" : "Empty")}");
        sb.AppendLine($"Regions:  {(HasRegions ? "✓ Present" : "Empty")}");

        // Appended after the three lines, so the per-folder status is always shown even when all
        // are empty.
        if (!HasAnyData) {
            sb.AppendLine("⚠ No data in any folder");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only discards the dictionary's keys; the content cache is left as it is.
    /// </summary>
    public void Refresh_GenList() { this.GenImages_Dict = new(); }

    public void OpenInExplorer()
    {
        if (!string.IsNullOrEmpty(FolderPath) && Directory.Exists(FolderPath)) {
            // explorer.exe on Windows, open on macOS, and xdg-open elsewhere.
            var command = OperatingSystem.IsWindows()
                ? "explorer.exe"
                : OperatingSystem.IsMacOS()
                    ? "open"
                    : "xdg-open";

            var psi = new ProcessStartInfo
            {
                FileName = command,
                UseShellExecute = false
            };
            // Passed through ArgumentList as one argument, so paths with spaces need no quoting. A
            // missing folder makes the call do nothing.
            psi.ArgumentList.Add(FolderPath);
            Process.Start(psi);
        }
    }

    public void InvalidateCache()
    {
        if (!string.IsNullOrEmpty(FolderPath)) {
            // Instance form of InvalidateCacheEntry: the next Has* read rescans this folder.
            _contentCache.TryRemove(FolderPath, out _);
        }
    }

    #endregion parsing and scanning

    #region static methods

    /// <summary>
    /// The results are copied into the list inside the try block, so enumeration errors are traced
    /// here instead of thrown. A missing or blank folder gives an empty list.
    /// </summary>
    private static List<string> EnumerateDirectoriesSafe(string folder, string searchPattern)
    {
        var directories = new List<string>();
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) {
            return directories;
        }

        try {
            directories.AddRange(System.IO.Directory.EnumerateDirectories(folder, searchPattern, System.IO.SearchOption.TopDirectoryOnly));
        }
        catch (DirectoryNotFoundException ex) {
            System.Diagnostics.Trace.WriteLine($"[SEG scan] Folder disappeared while scanning: {folder}. {ex.Message}");
        }
        catch (IOException ex) {
            System.Diagnostics.Trace.WriteLine($"[SEG scan] Could not scan folder: {folder}. {ex.Message}");
        }
        catch (UnauthorizedAccessException ex) {
            System.Diagnostics.Trace.WriteLine($"[SEG scan] Access denied while scanning folder: {folder}. {ex.Message}");
        }

        return directories;
    }

    private static bool IsSegmentationAnalysisRoot(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) {
            return false;
        }

        try {
            // Only top-level entries are examined, and a file or a directory with one of these
            // names both count. The metadata file alone is enough.
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder)) {
                var name = Path.GetFileName(entry.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (name.Equals("Images", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Regions", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("TextData", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Seg_Metadata.json", StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
        }
        catch (DirectoryNotFoundException ex) {
            Trace.WriteLine($"[SEG scan] Candidate folder disappeared while validating: {folder}. {ex.Message}");
        }
        catch (IOException ex) {
            Trace.WriteLine($"[SEG scan] Could not validate candidate folder: {folder}. {ex.Message}");
        }
        catch (UnauthorizedAccessException ex) {
            Trace.WriteLine($"[SEG scan] Access denied while validating candidate folder: {folder}. {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Counts any "Seg_*" directory under folderPath\Seg without parsing its name or checking its
    /// contents. This can report runs that GetFromFolder would filter out; GetRunCount counts the
    /// same way.
    /// </summary>
    public static bool HasSegmentationRuns(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) {
            return false;
        }

        var segPath = Path.Combine(folderPath, "Seg");
        foreach (var dir in EnumerateDirectoriesSafe(segPath, "Seg_*")) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Get the count of segmentation runs in a given folder.
    /// </summary>
    public static int GetRunCount(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) {
            return 0;
        }

        var segPath = Path.Combine(folderPath, "Seg");
        int count = 0;

        foreach (var dir in EnumerateDirectoriesSafe(segPath, "Seg_*")) {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Scan parent folder for existing segmentation result folders.
    /// Returns list sorted by last write (latest first), then by version (highest first),
    /// then by run number (highest first).
    /// </summary>
    public static List<SEG_Analysis_Folder> GetFromFolder(INCELL_Folder parent, int maxCount = 100)
    {
        // Looks in parent.FullPath\Seg. GetAnalysesFromFolder below scans basePath itself and
        // applies no cap.
        if (parent == null || string.IsNullOrEmpty(parent.FullPath)) {
            return new();
        }

        var segPath = Path.Combine(parent.FullPath, "Seg");
        var analyses = new List<SEG_Analysis_Folder>();

        foreach (var dir in EnumerateDirectoriesSafe(segPath, "Seg_*")) {
            var dirName = Path.GetFileName(dir);

            // Must match naming pattern: Seg_version_runNumber
            if (TryParseFolderName(dirName.AsSpan(), out var version, out var runNumber) && IsSegmentationAnalysisRoot(dir)) {
                var dirInfo = new DirectoryInfo(dir);
                analyses.Add(new SEG_Analysis_Folder
                {
                    FolderPath = dir,
                    FolderName = dirName,
                    Version = version,
                    RunNumber = runNumber,
                    LastModified = dirInfo.LastWriteTime,
                    Parent = parent,
                    GenImages_Dict = new()
                });
            }
        }

        // Sort using IComparable
        analyses.Sort();

        // Limit to maxCount
        if (analyses.Count > maxCount) {
            analyses.RemoveRange(maxCount, analyses.Count - maxCount);
        }

        return analyses;
    }


    /// <summary>
    /// Same filter as GetFromFolder, but basePath is scanned directly with no "Seg" appended and
    /// nothing is trimmed.
    /// </summary>
    public static List<SEG_Analysis_Folder> GetAnalysesFromFolder(string basePath, INCELL_Folder parent)
    {
        var analyses = new List<SEG_Analysis_Folder>();

        foreach (var dir in EnumerateDirectoriesSafe(basePath, "Seg_*")) {
            var dirName = Path.GetFileName(dir);
            if (TryParseFolderName(dirName.AsSpan(), out var version, out var runNumber) && IsSegmentationAnalysisRoot(dir)) {
                var dirInfo = new DirectoryInfo(dir);
                analyses.Add(new SEG_Analysis_Folder
                {
                    FolderPath = dir,
                    FolderName = dirName,
                    Version = version,
                    RunNumber = runNumber,
                    LastModified = dirInfo.LastWriteTime,
                    Parent = parent,
                    GenImages_Dict = new()
                });
            }
        }

        analyses.Sort();
        return analyses;
    }

    #endregion static methods

    #region sorting and comparison

    private const string CHECK = "✓";
    private const string EMPTY = "X";

    /// <summary>
    /// A null other returns 1, so this instance sorts after a null. Each step compares other with
    /// this, which reverses the order so an ascending Sort puts the newest first.
    /// </summary>
    public int CompareTo(SEG_Analysis_Folder? other)
    {
        if (other == null) {
            return 1;
        }

        // Latest first
        int dateCompare = other.LastModified.CompareTo(LastModified);
        if (dateCompare != 0) {
            return dateCompare;
        }

        // Higher version first
        int versionCompare = CompareVersionStrings(other.Version, Version);
        if (versionCompare != 0) {
            return versionCompare;
        }

        // Higher run number first
        return other.RunNumber.CompareTo(RunNumber);
    }

    #endregion sorting and comparison




}
