/*
 * Defines the settings, result and record types for an experiment catalog run, along with a static
 * store that saves the catalog snapshot as indented JSON in a store folder. The options carry the
 * search roots, timeouts, the read parallelism limit and the Google Sheets output settings. The
 * snapshot bundles the experiment records with the status of each root. Loading returns null
 * instead of throwing, and saving goes through a temporary file that is then moved over the
 * snapshot.
 */
using System.Text.Json;
using FiveAvalonia.Services;
using DORNEVIA;

namespace FIVE_Tools_Main;

public sealed class ExperimentCatalogOptions
{
    public string OutputFolder { get; init; } = Store_Validation_Parameters.GetPlatformDefaultFolder();
    public string OutputFileName { get; init; } = "ExperimentCatalog.csv";
    public string CatalogStoreFolder { get; init; } = "";
    public TimeSpan DirectoryTimeout { get; init; } = BoundedFileSystem.DefaultPathTimeout;
    public TimeSpan FlushEvery { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan RootTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public int MaxParallelDirectoryReads { get; init; } = 4;
    public bool IncludeArchivesOnlyByName { get; init; } = true;
    public List<SearchRoot> Roots { get; init; } = [];
    public GoogleSheetOptions GoogleSheets { get; init; } = new();
}

public sealed class GoogleSheetOptions
{
    public bool Enabled { get; init; }
    public string SpreadsheetId { get; init; } = Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSpreadsheetId();
    public string SheetName { get; init; } = Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetName();
    public string SheetGid { get; init; } = Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleSheetGid();
    public string StartCell { get; init; } = "A3";
    public string CredentialJsonPath { get; init; } = Store_Validation_Parameters.GetDefaultExperimentCatalogGoogleCredentialPath();
    public string ApplicationName { get; init; } = "FIVE Experiment Catalog";
}

public sealed class ExperimentCatalogRunResult
{
    public bool GoogleSheetSuccess { get; init; }
    public string GoogleSheetUrl { get; init; } = "";
    public string LocalCsvPath { get; init; } = "";
    public string ErrorLogPath { get; init; } = "";
    public string SnapshotPath { get; init; } = "";
    public IReadOnlyList<CatalogRootStatus> RootStatuses { get; init; } = Array.Empty<CatalogRootStatus>();
    public string Message { get; init; } = "";
}

/// <summary>
/// Positional record, so two roots with the same path, depth, tier and priority compare equal;
/// Priority is 0 when omitted.
/// </summary>
public sealed record SearchRoot(string Path, int MaxDepth, string Tier, int Priority = 0);

public sealed class CatalogRootStatus
{
    public string Path { get; init; } = "";
    public string Tier { get; init; } = "";
    public int Priority { get; init; }
    public int MaxDepth { get; init; }
    /// <summary>
    /// A status built without an explicit state reads as "Not run".
    /// </summary>
    public string State { get; init; } = "Not run";
    public string Message { get; init; } = "";
    public DateTime ScannedUtc { get; init; }
    public long DurationMilliseconds { get; init; }
}

public sealed class ExperimentCatalogRecord
{
    public string ExpId { get; init; } = "";
    public string PrimaryLocation { get; init; } = "";
    public DateTime FoundUtc { get; init; }
    public string OtherLocations { get; init; } = "";
    public string PlateIds { get; init; } = "";
    public List<ExperimentCatalogPlateLocation> PlateLocations { get; init; } = [];
}

public sealed class ExperimentCatalogPlateLocation
{
    public string PlateId { get; init; } = "";
    public string Location { get; init; } = "";
    public int RootPriority { get; init; }
}

public sealed class ExperimentCatalogSnapshot
{
    /// <summary>
    /// When a JSON snapshot lacks this property, deserialization leaves the initializer's value of
    /// 1 in place.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public DateTime GeneratedUtc { get; init; }
    public List<ExperimentCatalogRecord> Records { get; init; } = [];
    public List<CatalogRootStatus> Roots { get; init; } = [];
}

public static class ExperimentCatalogStore
{
    public const string SnapshotFileName = "FIVE_ExperimentCatalog.snapshot.json";

    public static string GetSnapshotPath(string storeFolder) => System.IO.Path.Combine(storeFolder, SnapshotFileName);

    /// <summary>
    /// Returns null in three cases: no usable folder, no snapshot file, or a read or parse failure.
    /// Only the failure case sets error, to the exception message.
    /// </summary>
    public static ExperimentCatalogSnapshot? TryLoad(string storeFolder, out string? error)
    {
        error = null;
        // A blank folder and a missing file both give null with a null error, so callers cannot
        // tell them apart.
        if (String.IsNullOrWhiteSpace(storeFolder))
            return null;
        string path = GetSnapshotPath(storeFolder);
        try
        {
            if (!File.Exists(path))
                return null;
            // FileShare.ReadWrite lets the load open the file even while other handles hold it
            // open for reading or writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file whose JSON content is the literal null also yields null with no error.
            return JsonSerializer.Deserialize<ExperimentCatalogSnapshot>(stream);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    public static string WriteAtomic(string storeFolder, ExperimentCatalogSnapshot snapshot)
    {
        Directory.CreateDirectory(storeFolder);
        string path = GetSnapshotPath(storeFolder);
        // The "N" GUID format adds 32 hex digits, so each write gets its own temporary name.
        // FileMode.CreateNew then throws rather than reuse an existing file.
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, snapshot, new JsonSerializerOptions { WriteIndented = true });
                // Forcing a flush to disk makes the temporary file fully written before the move
                // puts it in place of the snapshot.
                stream.Flush(flushToDisk: true);
            }
            // The old snapshot is replaced by a single move rather than being rewritten in place.
            File.Move(tempPath, path, overwrite: true);
            return path;
        }
        finally
        {
            // After a successful move the temporary path is gone, so this only removes leftovers
            // from a failed serialize or move. Any exception still propagates.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
