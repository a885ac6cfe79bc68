using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FIVE.TF;

namespace DORNEVIA;

/// <summary>
/// The saved FIVE Tools settings: folders, recent source folders, experiment catalog and Google
/// sheet choices, model and class settings. Stored as JSON at <see cref="DefaultPath"/>.
/// </summary>
public partial class Store_Validation_Parameters
{
    private const int MaxRecentFolders = 15;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string DefaultFolder { get; set; } = "";
    public string LogDirectory { get; set; } = "";
    public string PythonRuntimePath { get; set; } = "";
    public string ApresExecutablePath { get; set; } = "";
    public string HCS_Image_SourceFolder { get; set; } = "";
    public string HCS_Image_DestinationFolder { get; set; } = "";
    public bool HCS_Image_CropSquare { get; set; }
    public string SearchPattern { get; set; } = "";
    public List<string> MRU_FolderPaths { get; set; } = new();
    public string ExperimentCatalogRoots { get; set; } = "";
    public string ExperimentCatalogStorePath { get; set; } = "";
    public bool ExperimentCatalogGoogleSheetsEnabled { get; set; }
    public string ExperimentCatalogGoogleCredentialPath { get; set; } = GetDefaultExperimentCatalogGoogleCredentialPath();
    public string ExperimentCatalogGoogleSpreadsheetId { get; set; } = GetDefaultExperimentCatalogGoogleSpreadsheetId();
    public string ExperimentCatalogGoogleSheetName { get; set; } = GetDefaultExperimentCatalogGoogleSheetName();
    public string ExperimentCatalogGoogleSheetGid { get; set; } = GetDefaultExperimentCatalogGoogleSheetGid();
    public string CmsPickListFolder { get; set; } = "";
    public int PrePickCheck_Annotated_MaxToLoad { get; set; } = 500;
    public bool RenameColumns_DuringInCartaCompile { get; set; }
    public ModelInferSettings ModelInferSettings { get; set; } = ModelInferSettings.Default01();
    public ClassDefinition? ClassDef { get; set; }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FIVE", "Store_Validation_Parameters.json");

    /// <summary>Null when no settings were saved yet or the file cannot be read.</summary>
    public static Store_Validation_Parameters? Load(string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Store_Validation_Parameters>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    private static StringComparison PathComparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>Trimmed, unquoted and without a trailing separator (a drive or file-system root keeps it); blank gives "".</summary>
    public static string NormalizeFolderPathForMRU(string? folderPath)
    {
        string path = (folderPath ?? "").Trim().Trim('"').Trim();
        if (path.Length == 0)
            return "";
        string trimmed = Path.TrimEndingDirectorySeparator(path);
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? path : trimmed;
    }

    /// <summary>Puts the folder first in the recent list, then normalizes the list.</summary>
    public void RegenMRUs(string folderPath)
    {
        string normalized = NormalizeFolderPathForMRU(folderPath);
        if (normalized.Length > 0)
            (MRU_FolderPaths ??= new()).Insert(0, normalized);
        NormalizeMRUs();
    }

    /// <summary>Normalizes every entry, drops blanks and repeats (the first stays) and keeps at most 15.</summary>
    public void NormalizeMRUs()
    {
        var result = new List<string>();
        foreach (string entry in MRU_FolderPaths ?? new())
        {
            string normalized = NormalizeFolderPathForMRU(entry);
            if (normalized.Length > 0 && !result.Any(r => string.Equals(r, normalized, PathComparison)))
                result.Add(normalized);
        }
        MRU_FolderPaths = result.Take(MaxRecentFolders).ToList();
    }

    public bool RemoveMRU(string folderPath)
    {
        string normalized = NormalizeFolderPathForMRU(folderPath);
        return normalized.Length > 0
            && (MRU_FolderPaths?.RemoveAll(p => string.Equals(NormalizeFolderPathForMRU(p), normalized, PathComparison)) ?? 0) > 0;
    }

    /// <summary>The user's documents folder, or the home folder where there is none.</summary>
    public static string GetPlatformDefaultFolder()
    {
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrWhiteSpace(documents)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : documents;
    }

    /// <summary>A folder under the temp path, for when no other folder can be written.</summary>
    public static string GetLastResortFolder() => Path.Combine(Path.GetTempPath(), "FIVE");

    /// <summary>A blank value falls back to the platform default folder.</summary>
    public static string ResolveDefaultFolder(string? folder)
    {
        string normalized = NormalizeFolderPathForMRU(folder);
        return normalized.Length == 0 ? GetPlatformDefaultFolder() : normalized;
    }

    public static string GetDefaultCmsPickListFolder() => Path.Combine(GetPlatformDefaultFolder(), "CMS Pick Lists");

    public static string GetDefaultExperimentCatalogGoogleSheetName() => "ExperimentCatalog";
    public static string GetDefaultExperimentCatalogGoogleSpreadsheetId() => "";
    public static string GetDefaultExperimentCatalogGoogleSheetGid() => "";
    public static string GetDefaultExperimentCatalogGoogleCredentialPath() => "";
}
