/*
 * Routes plate paths to the vendor readers. It decides whether a path is vendor metadata, searches
 * a dropped folder for it in a fixed priority order, and dispatches resolve, header-peek and
 * full-read calls to the first reader whose name test accepts the path. TryBuildXdce chains Read
 * into VendorPlateXdceBuilder. File-system failures during searches are written to the trace and
 * surface as null or false instead of propagating.
 */
using System.Linq;

namespace FIVE.VelveRia;

/// <summary>
/// Identification and conversion helpers for vendor well-plate metadata files.
/// </summary>
public static class VendorPlateMetadata
{
    /// <summary>
    /// Follows the platform's usual file-name casing: case-insensitive on Windows, exact ordinal
    /// comparison elsewhere.
    /// </summary>
    internal static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Lists only the top level and matches the pattern case-insensitively, so "*.htd" also finds
    /// "PLATE.HTD" on case-sensitive file systems. Inaccessible entries are skipped rather than
    /// thrown, and no attributes are skipped, so hidden or system files are listed too.
    /// </summary>
    internal static readonly EnumerationOptions TopLevelAnyCase = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        MatchType = MatchType.Simple,
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false
    };

    /// <summary>Finds vendor plate metadata in a folder or metadata file path.</summary>
    public static string? FindMetadataFile(string path)
    {
        // Empty or whitespace input returns null before any file-system access.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // The name test needs only the path string, so a recognised metadata name is returned only
        // if the file actually exists; a missing file yields null rather than a folder search.
        if (IsVendorMetadataFile(path))
            return File.Exists(path) ? path : null;

        if (!Directory.Exists(path))
            return null;

        // Any exception from enumeration or a reader lookup is traced, and the method falls
        // through to return null.
        try
        {
            // Only the first match per vendor is kept. The else-if chain lets a file count for
            // only one vendor. The coalesce below ranks HTD over Harmony over CellVoyager whatever
            // the enumeration order, so a folder holding both Index.xml and plate.HTD yields the
            // HTD.
            string? htd = null;
            string? harmony = null;
            string? cellVoyager = null;
            // Every top-level file is collected so the companion-format lookups can reuse the list
            // instead of enumerating the folder again.
            var files = new List<string>();
            foreach (var file in Directory.EnumerateFiles(path, "*", TopLevelAnyCase))
            {
                files.Add(file);
                if (htd == null && MetaXpressPlateReader.IsHtdFile(file))
                    htd = file;
                else if (harmony == null && HarmonyPlateReader.IsHarmonyIndexFile(file))
                    harmony = file;
                else if (cellVoyager == null && CellVoyagerPlateReader.IsMeasurementDetailFile(file))
                    cellVoyager = file;
            }

            // A direct vendor file at the top level wins before any companion format or subfolder
            // is considered.
            var vendorFile = htd ?? harmony ?? cellVoyager;
            if (vendorFile != null)
                return vendorFile;

            // Keep companion formats ahead of containerized vendor folders.
            // Harmony's optional thumbnail index must not hide an OME, Cellomics
            // or CZI plate that is also in the dropped folder.
            var omeFile = OmeTiffPlateReader.MetadataFileForFolder(path, files);
            if (omeFile != null)
                return omeFile;
            var cellomicsFile = CellomicsPlateReader.MetadataFileForFolder(path, files);
            if (cellomicsFile != null)
                return cellomicsFile;
            var cziFile = CziPlateReader.MetadataFileForFolder(path, files);
            if (cziFile != null)
                return cziFile;

            // Subfolders are listed once and reused for both the Harmony images-folder search and
            // the timepoint search.
            var subfolders = Directory.EnumerateDirectories(path, "*", TopLevelAnyCase).ToList();
            foreach (var folder in subfolders.Where(c =>
                HarmonyPlateReader.IsImagesFolderName(FolderName(c))))
            {
                // Inside a Harmony images folder, only XML files are considered, and the first one
                // passing the Harmony index test is returned.
                var file = Directory.EnumerateFiles(folder, "*.xml", TopLevelAnyCase)
                    .FirstOrDefault(HarmonyPlateReader.IsHarmonyIndexFile);
                if (file != null)
                    return file;
            }

            // A user can drop the plate folder that contains a timepoint folder.
            // Timepoint folders are tried in ascending index order.
            foreach (var folder in subfolders
                .Where(c => MetaXpressPlateReader.IsTimePointFolderName(FolderName(c)))
                .OrderBy(c => MetaXpressPlateReader.TimePointFolderIndex(FolderName(c))))
            {
                // Each timepoint folder contributes the first .htd file that passes the HTD test;
                // the earliest index with one wins.
                var file = Directory.EnumerateFiles(folder, "*.htd", TopLevelAnyCase)
                    .FirstOrDefault(MetaXpressPlateReader.IsHtdFile);
                if (file != null)
                    return file;
            }

            // Last resort is a generic OME image dataset in the top-level files, which may itself
            // return null.
            return OmeImageDataset.MetadataFileForFolder(path, files);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[VendorPlates] Could not search {path}: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Trailing separators are trimmed first, because Path.GetFileName on "plate/Images/" returns
    /// an empty string instead of "Images".
    /// </summary>
    private static string FolderName(string folder) =>
        Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>True when path identifies a supported vendor plate metadata file.</summary>
    public static bool IsVendorMetadataFile(string path) =>
        MetaXpressPlateReader.IsHtdFile(path)
        || HarmonyPlateReader.IsHarmonyIndexFile(path)
        || CellVoyagerPlateReader.IsMeasurementDetailFile(path)
        || OmeTiffPlateReader.IsPlateMetadataFile(path)
        || CellomicsPlateReader.IsPlateMetadataFile(path)
        || CziPlateReader.IsPlateMetadataFile(path)
        || OmeImageDataset.IsMetadataFile(path);

    /// <summary>True when folderName names a vendor image container that can have a parent.</summary>
    public static bool IsVendorMetadataContainerName(string folderName) =>
        HarmonyPlateReader.IsImagesFolderName(folderName)
        || MetaXpressPlateReader.IsTimePointFolderName(folderName);

    /// <summary>
    /// True when imageDirectory is a Harmony plate's images folder that holds
    /// a Harmony index file.
    /// </summary>
    public static bool IsVendorImageFolder(string? imageDirectory)
    {
        // Wraps the core check so I/O or permission errors become false instead of escaping to the
        // caller.
        try
        {
            return IsVendorImageFolderCore(imageDirectory);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VendorPlates] Could not check {imageDirectory}: {ex.Message}");
            return false;
        }
    }

    private static bool IsVendorImageFolderCore(string? imageDirectory)
    {
        // The folder's own name must be a Harmony images name. After that, Index.idx.xml only has
        // to exist, while Index.xml must also pass the Harmony index test.
        if (string.IsNullOrWhiteSpace(imageDirectory)) return false;

        var folder = Path.GetFileName(imageDirectory.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!HarmonyPlateReader.IsImagesFolderName(folder)) return false;

        return File.Exists(Path.Combine(imageDirectory, "Index.idx.xml"))
               || HarmonyPlateReader.IsHarmonyIndexFile(Path.Combine(imageDirectory, "Index.xml"));
    }

    /// <summary>
    /// Only MetaXpress, Harmony and CellVoyager have their own plate-folder rules. Other formats
    /// use the metadata file's directory, or an empty string when the path has none.
    /// </summary>
    public static string ResolvePlateFolder(string metadataPath) =>
        MetaXpressPlateReader.IsHtdFile(metadataPath) ? MetaXpressPlateReader.ResolvePlateFolder(metadataPath)
        : HarmonyPlateReader.IsHarmonyIndexFile(metadataPath) ? HarmonyPlateReader.ResolvePlateFolder(metadataPath)
        : CellVoyagerPlateReader.IsMeasurementDetailFile(metadataPath) ? CellVoyagerPlateReader.ResolvePlateFolder(metadataPath)
        : Path.GetDirectoryName(metadataPath) ?? "";

    /// <summary>
    /// Only MetaXpress and Harmony map to a separate image folder. CellVoyager and the remaining
    /// formats use the metadata file's directory.
    /// </summary>
    public static string ResolveImageFolder(string metadataPath) =>
        MetaXpressPlateReader.IsHtdFile(metadataPath) ? MetaXpressPlateReader.ResolveImageFolder(metadataPath)
        : HarmonyPlateReader.IsHarmonyIndexFile(metadataPath) ? HarmonyPlateReader.ResolveImageFolder(metadataPath)
        : Path.GetDirectoryName(metadataPath) ?? "";

    /// <summary>Header-only probe (plate id, acquisition date) for "has it changed
    /// since we last saw it?" checks that must not fully parse the metadata.</summary>
    public static (string PlateId, DateTime Acquired) PeekHeader(string metadataPath)
    {
        // The checks run in the same order as Read, so a path is peeked by the reader that would
        // also read it. DateTime.MinValue marks an unknown date in every branch.
        if (MetaXpressPlateReader.IsHtdFile(metadataPath))
            return (Path.GetFileNameWithoutExtension(metadataPath), DateTime.MinValue);
        if (HarmonyPlateReader.IsHarmonyIndexFile(metadataPath))
        {
            var header = HarmonyPlateReader.PeekHeader(metadataPath);
            return (header.Item1, header.Item2 ?? DateTime.MinValue);
        }
        if (CellVoyagerPlateReader.IsMeasurementDetailFile(metadataPath))
        {
            var header = CellVoyagerPlateReader.PeekHeader(metadataPath);
            return (header.Item1, header.Item2 ?? DateTime.MinValue);
        }
        // OME-TIFF, Cellomics and CZI are matched by their name tests here, not by the
        // IsPlateMetadataFile tests used in IsVendorMetadataFile.
        if (OmeTiffPlateReader.IsCompanionName(metadataPath) || OmeTiffPlateReader.IsOmeTiffName(metadataPath))
        {
            var header = OmeTiffPlateReader.PeekHeader(metadataPath);
            return (header.Item1, header.Item2 ?? DateTime.MinValue);
        }
        if (CellomicsPlateReader.IsCellomicsImageName(metadataPath))
        {
            var header = CellomicsPlateReader.PeekHeader(metadataPath);
            return (header.Item1, header.Item2 ?? DateTime.MinValue);
        }
        if (CziPlateReader.IsCziName(metadataPath))
        {
            var header = CziPlateReader.PeekHeader(metadataPath);
            return (header.Item1, header.Item2 ?? DateTime.MinValue);
        }
        // An unrecognised path gives an empty id and MinValue rather than an exception.
        return ("", DateTime.MinValue);
    }

    /// <summary>
    /// True when a folder, or one of its vendor container subfolders, holds
    /// vendor plate metadata.
    /// </summary>
    public static bool FolderHasVendorMetadata(string folderPath)
    {
        // Searches only the folder's top level and one level of container subfolders, using
        // default enumeration options, so name matching follows the platform's default case
        // behaviour.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return false;
        try
        {
            if (Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
                .Any(IsVendorMetadataFile))
                return true;
            foreach (var sub in Directory.EnumerateDirectories(folderPath, "*",
                SearchOption.TopDirectoryOnly))
            {
                // Only subfolders named like Harmony images folders or MetaXpress timepoint
                // folders are searched.
                if (!IsVendorMetadataContainerName(Path.GetFileName(sub))) continue;
                if (Directory.EnumerateFiles(sub, "*", SearchOption.TopDirectoryOnly)
                    .Any(IsVendorMetadataFile))
                    return true;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VendorPlates] Could not check {folderPath}: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Build XDCE 2.1 from a vendor plate file. Plate notes are written to the trace.
    /// </summary>
    public static bool TryBuildXdce(string metadataPath, out System.Xml.Linq.XDocument? document,
        out string errorMessage)
    {
        // Both outputs are set before the try so they are defined on every failure path.
        document = null;
        errorMessage = "";
        try
        {
            var plate = Read(metadataPath);
            // Plate notes are only traced; they never turn the build into a failure.
            if (plate.Notes.Count > 0)
            {
                foreach (var note in plate.Notes)
                    System.Diagnostics.Trace.WriteLine($"[{plate.Vendor}] {plate.PlateId}: {note}");
            }
            document = VendorPlateXdceBuilder.Build(plate);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Xml.XmlException or FormatException
            or ArgumentException or OverflowException)
        {
            // Only the listed exception types become an error message with false. Other exceptions
            // propagate to the caller.
            errorMessage = $"Could not read the plate metadata in '{metadataPath}': {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// The first matching name test picks the reader. An unrecognised path throws
    /// InvalidDataException, which TryBuildXdce turns into an error message.
    /// </summary>
    internal static VendorPlate Read(string metadataPath)
    {
        if (MetaXpressPlateReader.IsHtdFile(metadataPath))
            return MetaXpressPlateReader.Read(metadataPath);
        if (HarmonyPlateReader.IsHarmonyIndexFile(metadataPath))
            return HarmonyPlateReader.Read(metadataPath);
        if (CellVoyagerPlateReader.IsMeasurementDetailFile(metadataPath))
            return CellVoyagerPlateReader.Read(metadataPath);
        if (OmeTiffPlateReader.IsCompanionName(metadataPath) || OmeTiffPlateReader.IsOmeTiffName(metadataPath))
            return OmeTiffPlateReader.Read(metadataPath);
        if (CellomicsPlateReader.IsCellomicsImageName(metadataPath))
            return CellomicsPlateReader.Read(metadataPath);
        if (CziPlateReader.IsCziName(metadataPath))
            return CziPlateReader.Read(metadataPath);
        throw new InvalidDataException($"'{Path.GetFileName(metadataPath)}' is not a MetaXpress .HTD, Harmony Index.idx.xml, CellVoyager MeasurementDetail.mrf, OME-TIFF, Cellomics or CZI plate file.");
    }
}
