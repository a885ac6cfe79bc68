/*
 * Finds the newest InCarta protocol JSON in a results folder and hands it to
 * IncartaProtocolToSeg.ConvertFile, which writes seg.json into that same folder. The converter
 * then grades the result by its warning count and writes a plain-text report beside it. The class
 * holds no state: each ConvertFolder call searches, converts and reports in that order. The
 * returned record carries both file paths and the grade.
 */
using System.Text;
using System.Text.Json;

namespace FiveAvalonia.Services;

/// <summary>Outcome of converting an InCarta results folder: the seg.json written beside it and its translation report.</summary>
public sealed record IncartaToSegFolderResult(
    string OutputPath,
    string ReportPath,
    string ChosenProfile,
    string MappingConfidence,
    string MappingStatus,
    int ObjectWavelength1Based,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Turns an InCarta results folder into a Five segmentation settings file: the newest analysis
/// protocol (.json with a "targets" list) in the folder or its direct subfolders is converted by
/// <see cref="IncartaProtocolToSeg"/> into seg.json, and a translation report is written beside it.
/// </summary>
public sealed class IncartaToSegConverter
{
    /// <summary>
    /// The converter's own output has this name, so the protocol search skips it; an earlier
    /// seg.json can never be taken for the protocol.
    /// </summary>
    public const string OutputFileName = "seg.json";
    public const string ReportFileName = "seg_translation_report.txt";

    /// <summary>
    /// The pixel size is passed unchanged to the protocol converter; null leaves that choice to it.
    /// </summary>
    public IncartaToSegFolderResult ConvertFolder(string folder, double? pixelSizeUm = null)
    {
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("InCarta results folder was not found: " + folder);

        // A recursion depth of 1 searches the folder and its direct subfolders only. Of the files
        // that parse as protocols, the one written most recently wins.
        string? protocol = Directory.EnumerateFiles(folder, "*.json", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1 })
            .Where(path => !Path.GetFileName(path).Equals(OutputFileName, StringComparison.OrdinalIgnoreCase) && IsProtocol(path))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        if (protocol is null)
            throw new FileNotFoundException("No InCarta protocol (.json with a \"targets\" list) was found in " + folder);

        string outputPath = Path.Combine(folder, OutputFileName);
        IncartaToSegResult converted = IncartaProtocolToSeg.ConvertFile(protocol, outputPath, pixelSizeUm);
        int warnings = converted.Warnings.Count;
        // The grade comes only from the warning count: 0 gives High and "Mapped", 1 or 2 give
        // Medium, and 3 or more give Low. For example, 2 warnings report "Mapped with warnings
        // (Medium confidence)".
        string confidence = warnings == 0 ? "High" : warnings <= 2 ? "Medium" : "Low";
        string status = warnings == 0 ? "Mapped" : "Mapped with warnings";

        var report = new StringBuilder()
            .AppendLine("InCarta to Five segmentation translation")
            .AppendLine("Protocol: " + protocol)
            .AppendLine("Output: " + outputPath)
            .AppendLine($"Mapping: {status} ({confidence} confidence)")
            .AppendLine($"Object wavelength: {converted.ObjectWavelength1Based}; threshold {converted.ObjectThreshold} (sensitivity {converted.DetectionSensitivity})")
            .AppendLine($"Area: {converted.MinArea}..{converted.MaxArea} px; collar {converted.CollarPixels} px; channels {converted.ChannelCount}");
        foreach (string warning in converted.Warnings)
            report.AppendLine("Warning: " + warning);
        string reportPath = Path.Combine(folder, ReportFileName);
        File.WriteAllText(reportPath, report.ToString());

        // The chosen profile is the protocol's file name without its extension.
        return new IncartaToSegFolderResult(outputPath, reportPath, Path.GetFileNameWithoutExtension(protocol),
            confidence, status, converted.ObjectWavelength1Based, converted.Warnings);
    }

    /// <summary>
    /// Reads and parses the whole file. JSON, IO or access errors count as "not a protocol" rather
    /// than ending the search; any other exception still propagates.
    /// </summary>
    private static bool IsProtocol(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("targets", out var targets)
                && targets.ValueKind == JsonValueKind.Array;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
