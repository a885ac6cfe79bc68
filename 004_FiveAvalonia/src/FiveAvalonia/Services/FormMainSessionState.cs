using FIVE.VelveRia;
using DORNEVIA;

namespace FiveAvalonia.Services;

/// <summary>
/// Snapshot of current FormMain state for inter-form transfer.
/// Includes database, settings, folders, and scan definitions.
/// </summary>
public sealed record FormMainSessionState
{
    /// <summary>In-Cell database with cached image and instrument metadata</summary>
    public INCELL_DB Database { get; init; } = null!;

    /// <summary>User settings: ROI, focus, analysis, and validation parameters</summary>
    public Store_Validation_Parameters Settings { get; init; } = null!;

    /// <summary>Source folder path for time lapse images</summary>
    public string SourceFolder { get; init; } = "";

    /// <summary>Destination folder for reports and logs</summary>
    public string DestinationFolder { get; init; } = Store_Validation_Parameters.GetPlatformDefaultFolder();

    /// <summary>Loaded scan display names</summary>
    public IReadOnlyList<string> ScanDisplays { get; init; } = Array.Empty<string>();

    /// <summary>Mapping of scan display name to folder path</summary>
    public IReadOnlyDictionary<string, string> ScanFolderPaths { get; init; } = new Dictionary<string, string>();

    /// <summary>Mapping of scan display name to INCELL_Folder object</summary>
    public IReadOnlyDictionary<string, INCELL_Folder> ScanFolders { get; init; } = new Dictionary<string, INCELL_Folder>();

    /// <summary>Timestamp when this session state was captured</summary>
    public DateTime LastUpdated { get; init; }
}
