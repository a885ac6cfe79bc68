using System.Diagnostics;
using System.IO;
using System.Text.Json;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

/// <summary>
/// Sends the selected INCARTA and SEG analyses to Apres: writes a FIVE analysis manifest next to
/// the output, finds the Apres executable (the configured one, else an Apres or ApresFT folder
/// beside FIVE Tools) and starts it with the manifest. When no executable is found the result
/// carries no ExecutablePath and lists the places checked, so the caller can ask for one.
/// </summary>
public sealed class ApresLaunchService
{
    private static string ExecutableName => OperatingSystem.IsWindows() ? "Apres.Avalonia.exe" : "Apres.Avalonia";

    public Task<ApresLaunchResult> LaunchAsync(
        ApresLaunchRequest request,
        CancellationToken cancellationToken = default,
        IProgress<ApresLaunchProgress>? progress = null) => Task.Run(() =>
    {
        ArgumentNullException.ThrowIfNull(request);
        progress?.Report(new ApresLaunchProgress("compile", "Writing the Apres analysis manifest...", 0));
        string manifestPath = WriteManifest(request);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new ApresLaunchProgress("launch", "Looking for Apres...", 50));
        var resolution = ResolveExecutable(request.ConfiguredExecutablePath);
        if (resolution.ExecutablePath.Length == 0)
        {
            return new ApresLaunchResult(false, "The Apres manifest was written, but the Apres application was not found.",
                manifestPath, null, resolution.CheckedPaths);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(resolution.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(resolution.ExecutablePath) ?? "",
        };
        start.ArgumentList.Add(manifestPath);
        Process.Start(start)?.Dispose();
        progress?.Report(new ApresLaunchProgress("launch", "Apres started.", 100));
        return new ApresLaunchResult(true, $"Opened {request.IncartaAnalyses.Count + request.SegAnalyses.Count} analysis folder(s) in Apres.",
            manifestPath, resolution.ExecutablePath, resolution.CheckedPaths);
    }, cancellationToken);

    private static string WriteManifest(ApresLaunchRequest request)
    {
        var items = new List<SelectedAnalysisManifestItem>();
        foreach (var incarta in request.IncartaAnalyses)
        {
            items.Add(new SelectedAnalysisManifestItem
            {
                AnalysisType = "INCARTA",
                AnalysisId = incarta.ResultsID ?? incarta.FolderName ?? "",
                PlateId = incarta.PlateID ?? incarta.Parent?.PlateID ?? "",
                PlatePath = incarta.Parent?.FullPath ?? "",
                AnalysisFolder = incarta.FolderPath ?? "",
                FeatureTablePaths = string.IsNullOrWhiteSpace(incarta.Path_CellExport) ? [] : [incarta.Path_CellExport],
            });
        }
        foreach (var seg in request.SegAnalyses)
        {
            items.Add(new SelectedAnalysisManifestItem
            {
                AnalysisType = "SEG",
                AnalysisId = seg.FolderName ?? "",
                PlateId = seg.Parent?.PlateID ?? "",
                PlatePath = seg.Parent?.FullPath ?? "",
                AnalysisFolder = seg.FolderPath ?? "",
                FeatureTablePaths = Directory.Exists(seg.FolderPath_TextData)
                    ? Directory.GetFiles(seg.FolderPath_TextData) : [],
            });
        }

        string dataset = Path.GetFileName(request.FirstSelectedPlateFolder?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "")
            is { Length: > 0 } name ? name : items.FirstOrDefault()?.PlateId ?? "FIVE";
        string folder = !string.IsNullOrWhiteSpace(request.PreferredOutputFolder)
            ? request.PreferredOutputFolder!
            : Path.Combine(Path.GetTempPath(), "FiveApres");
        Directory.CreateDirectory(folder);
        var manifest = new FiveAnalysisManifest
        {
            ManifestVersion = "1",
            SourceApplication = "FIVE Tools",
            SourceVersion = typeof(ApresLaunchService).Assembly.GetName().Version?.ToString() ?? "",
            DatasetName = dataset,
            SuggestedOutputFolder = folder,
            SelectedAnalyses = items,
        };
        string path = Path.Combine(folder, $"{dataset}_Apres_manifest.json");
        File.WriteAllText(path, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    private static ApresExecutableResolution ResolveExecutable(string? configured)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configured))
            candidates.Add(configured);
        string baseDir = AppContext.BaseDirectory;
        foreach (string dir in new[] { baseDir, Path.Combine(baseDir, "Apres"), Path.Combine(baseDir, "ApresFT"),
                     Path.Combine(baseDir, "..", "Apres"), Path.Combine(baseDir, "..", "ApresFT") })
        {
            candidates.Add(Path.GetFullPath(Path.Combine(dir, ExecutableName)));
        }
        string found = candidates.FirstOrDefault(File.Exists) ?? "";
        return new ApresExecutableResolution(found, candidates);
    }
}
