/*
 * Provides headless entry points that turn user-supplied paths into analysis folders, output
 * locations and plate metadata, then hand the work to injected services such as _compilation,
 * _tecan, _plateTraversal and _segObjectsAnnotations. For compilation, input paths are resolved
 * into analysis folders tied to parent plate folders, passed to the compilation service, and the
 * CSVs that appear in the output folder are reported back. The SEG and INCARTA resolvers accept
 * several folder layouts and drop duplicates by folder path, keeping the first occurrence. The
 * remaining static helpers map an optional output path or folder to a concrete file path, find
 * model metadata, validate shapes and load plate metadata folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DORNEVIA.Seg;
using Avalonia.Media.Imaging;
using CoreImageLoader;
using FIVE;
using FIVE.VelveRia;
using FuzzySharp;
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Runs one compilation over every analysis folder resolved from inputPaths and returns the
    /// folder count, output folder and the CSV files created by this run. Resolution throws if any
    /// input path is not a folder or if a plate's metadata cannot be loaded, so nothing is compiled
    /// for a partly bad input list.
    /// </summary>
    public HeadlessIncartaCompilationResult CompileIncarta(
        IReadOnlyList<string> inputPaths,
        string? outputFolder = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Resolution also validates: each accepted folder's parent plate must have loadable
        // metadata or CreateIncartaParentFolder throws here, before any output folder is created.
        var analysisFolders = ResolveIncartaAnalysisFolders(inputPaths);
        if (analysisFolders.Count < 1)
            throw new InvalidOperationException("INCARTA compilation needs at least one analysis folder.");

        // With no output folder given, every run writes into the same shared temp "Compilations"
        // folder, which is why the existing CSVs are recorded before compiling.
        var resolvedOutputFolder = ResolveCompilationOutputFolder(outputFolder);
        Directory.CreateDirectory(resolvedOutputFolder);
        // Snapshot of CSV paths already present, compared case-insensitively; a CSV that existed
        // before and is rewritten by this run keeps its path and so is left out of outputFiles.
        HashSet<string> before = Directory.EnumerateFiles(resolvedOutputFolder, "*.csv", SearchOption.TopDirectoryOnly)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        progress?.Report($"INCARTA compile started for {analysisFolders.Count} analysis folder(s).");
        // A fresh, empty master database is built for each call and passed into the request, so
        // runs share no database state.
        INCELL_DB master = new();
        var request = _compilation.CreateIncartaCompilationRequest(
            master,
            resolvedOutputFolder,
            0,
            1000000,
            analysisFolders,
            false);
        // The callback runs inside the compilation, so throwing from it is how a cancelled token
        // stops the work between progress steps.
        _compilation.RunCompilation(request, (percent, message) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank messages are dropped rather than reported as a bare percentage.
            if (!string.IsNullOrWhiteSpace(message))
                progress?.Report($"{percent}% {message}");
        }, cancellationToken);

        // Only files absent from the snapshot are kept, ordered newest first by last write time.
        var outputFiles = Directory.EnumerateFiles(resolvedOutputFolder, "*.csv", SearchOption.TopDirectoryOnly)
            .Where(path => !before.Contains(path))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToArray();
        progress?.Report("INCARTA compile finished. Output: " + resolvedOutputFolder);
        return new HeadlessIncartaCompilationResult(
            analysisFolders.Count,
            resolvedOutputFolder,
            outputFiles);
    }

    /// <summary>
    /// Validates the input file, then delegates decoding to CSV and repackages the paths the
    /// decoder returns.
    /// </summary>
    public HeadlessTecanDecodeResult DecodeTecan(
        string inputFile,
        string outputFolder,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(inputFile))
            throw new InvalidDataException("Provide a Tecan .tdd/.xml file.");
        var normalizedInput = NormalizePath(inputFile);
        if (!File.Exists(normalizedInput))
            throw new FileNotFoundException("Tecan file was not found.", normalizedInput);
        // A blank output folder becomes null, leaving the output location to the decoder; the
        // returned result.OutputFolder reports where it actually wrote.
        var resolvedOutputFolder = string.IsNullOrWhiteSpace(outputFolder)
            ? null
            : NormalizePath(outputFolder);
        progress?.Report("Decoding Tecan file: " + Path.GetFileName(normalizedInput));
        var result = _tecan.DecodeToCsv(normalizedInput, resolvedOutputFolder);
        return new HeadlessTecanDecodeResult(
            normalizedInput,
            result.OutputFolder,
            result.PreCsvPath,
            result.PostCsvPath);
    }

    /// <summary>
    /// Bundles the filters into a PlateTraversalRequest, forwards progress and cancellation to the
    /// traversal service, and copies its counts, output paths and plate list into the headless
    /// result type.
    /// </summary>
    public HeadlessPlateTraversalResult TraversePlates(
        IReadOnlyList<string> roots,
        string? prefix,
        bool raftsOnly,
        bool onlyWithAnalysis,
        DateTime? createdAfterUtc,
        DateTime? createdBeforeUtc,
        DateTime? modifiedAfterUtc,
        DateTime? modifiedBeforeUtc,
        int maxDepth,
        string? outputFolder,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = _plateTraversal.FindPlates(
            new PlateTraversalRequest(
                roots,
                prefix,
                raftsOnly,
                onlyWithAnalysis,
                createdAfterUtc,
                createdBeforeUtc,
                modifiedAfterUtc,
                modifiedBeforeUtc,
                maxDepth,
                outputFolder),
            progress,
            cancellationToken);
        return new HeadlessPlateTraversalResult(
            result.RootCount,
            result.PlateCount,
            result.OutputJsonPath,
            result.OutputListPath,
            result.Plates);
    }

    /// <summary>
    /// Accepts three layouts per path: a single analysis folder named Seg_*, a "Seg" folder holding
    /// analyses, or a plate folder that contains a "Seg" subfolder. Any other folder, or a path
    /// that is not a directory, throws, so one bad entry fails the whole list.
    /// </summary>
    private static List<SEG_Analysis_Folder> ResolveSegAnalysisFolders(IReadOnlyList<string> inputPaths)
    {
        IReadOnlyList<string> normalized = NormalizeInputPaths(inputPaths);
        var analyses = new List<SEG_Analysis_Folder>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in normalized)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("SEG input path was not a folder: " + path);

            // Trailing separators are trimmed first; otherwise GetFileName of "P1/Seg_A/" would
            // return an empty name and no layout would match.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (name.StartsWith("Seg_", StringComparison.OrdinalIgnoreCase))
            {
                AddSegAnalysis(analyses, seen, path, CreateSegParentForAnalysis(path));
                continue;
            }

            if (name.Equals("Seg", StringComparison.OrdinalIgnoreCase))
            {
                // For a "Seg" folder the plate is its parent directory; the parent is lightweight,
                // carrying only a path and a derived plate ID.
                var parent = CreateLightweightFolder(Path.GetDirectoryName(path) ?? path);
                foreach (var analysis in SEG_Analysis_Folder.GetAnalysesFromFolder(path, parent))
                    AddSegAnalysis(analyses, seen, analysis);
                continue;
            }

            if (Directory.Exists(Path.Combine(path, "Seg")))
            {
                var parent = CreateLightweightFolder(path);
                // DefaultSegmentationPreviewMinArea is passed through to the folder scan
                // unchanged.
                foreach (var analysis in SEG_Analysis_Folder.GetFromFolder(parent, DefaultSegmentationPreviewMinArea))
                    AddSegAnalysis(analyses, seen, analysis);
                continue;
            }

            throw new DirectoryNotFoundException("Could not resolve a SEG analysis folder from: " + path);
        }

        // Sorting happens after de-duplication and uses SEG_Analysis_Folder's own ordering; the
        // INCARTA resolver does no sort and keeps input order.
        analyses.Sort();
        return analyses;
    }

    /// <summary>
    /// Tries each path as an analysis folder itself, then as a Results folder or a folder
    /// containing one, and finally scans the path directly as a plate folder. Every branch builds
    /// its parent through metadata loading, which throws when the plate metadata cannot be read.
    /// </summary>
    private static List<INCARTA_Analysis_Folder> ResolveIncartaAnalysisFolders(IReadOnlyList<string> inputPaths)
    {
        IReadOnlyList<string> normalized = NormalizeInputPaths(inputPaths);
        var analyses = new List<INCARTA_Analysis_Folder>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in normalized)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException("INCARTA input path was not a folder: " + path);

            // A folder holding analysis files is taken as one analysis; its plate is the folder
            // above the nearest "Results" ancestor, found by CreateIncartaParentForAnalysis.
            if (INCARTA_Analysis_Folder.ContainsAnalysisFiles(new DirectoryInfo(path)))
            {
                var parent = CreateIncartaParentForAnalysis(path);
                var analysis = INCARTA_Analysis_Folder.GetAnalysisFromFolder(path, parent);
                AddIncartaAnalyses(analyses, seen, new[] { analysis });
                continue;
            }

            // If the path is itself named Results it is used as is; otherwise its Results
            // subfolder is tried.
            var resultsFolder = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Equals("Results", StringComparison.OrdinalIgnoreCase)
                ? path
                : Path.Combine(path, "Results");
            if (Directory.Exists(resultsFolder))
            {
                // The plate folder is the directory that holds Results, so that folder's metadata
                // is loaded for the parent.
                var parentPath = Path.GetFileName(resultsFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    .Equals("Results", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetDirectoryName(resultsFolder) ?? path
                    : path;
                var parent = CreateIncartaParentFolder(parentPath);
                AddIncartaAnalyses(analyses, seen, INCARTA_Analysis_Folder.GetAnalysesFromFolder(resultsFolder, parent));
                continue;
            }

            // Last resort: analyses are read straight from the path, with the path itself as the
            // plate folder; an empty result adds nothing and does not throw.
            var directParent = CreateIncartaParentFolder(path);
            AddIncartaAnalyses(analyses, seen, INCARTA_Analysis_Folder.GetAnalysesFromFolder(path, directParent));
        }

        return analyses;
    }

    /// <summary>
    /// Wraps a single analysis path in a SEG_Analysis_Folder under the given parent and runs it
    /// through the same de-duplication as the overload below.
    /// </summary>
    private static void AddSegAnalysis(
        List<SEG_Analysis_Folder> analyses,
        HashSet<string> seen,
        string path,
        INCELL_Folder parent)
    {
        AddSegAnalysis(analyses, seen, new SEG_Analysis_Folder(path, parent));
    }

    /// <summary>
    /// Null analyses and blank folder paths are skipped; seen.Add returns false for a path already
    /// taken, compared case-insensitively, so the first occurrence wins.
    /// </summary>
    private static void AddSegAnalysis(
        List<SEG_Analysis_Folder> analyses,
        HashSet<string> seen,
        SEG_Analysis_Folder? analysis)
    {
        var key = analysis?.FolderPath ?? "";
        if (analysis != null && !string.IsNullOrWhiteSpace(key) && seen.Add(key))
            analyses.Add(analysis);
    }

    /// <summary>
    /// Same filtering as AddSegAnalysis, applied to each item of an enumerable: nulls, blank paths
    /// and repeated paths are skipped.
    /// </summary>
    private static void AddIncartaAnalyses(
        List<INCARTA_Analysis_Folder> analyses,
        HashSet<string> seen,
        IEnumerable<INCARTA_Analysis_Folder> source)
    {
        foreach (var analysis in source)
        {
            var key = analysis?.FolderPath ?? "";
            if (analysis != null && !string.IsNullOrWhiteSpace(key) && seen.Add(key))
                analyses.Add(analysis);
        }
    }

    /// <summary>
    /// Example: ".../P1/Seg/Seg_A" has parent ".../P1/Seg", which is named Seg, so the plate root
    /// is ".../P1"; for ".../X/Seg_A" the plate root is ".../X".
    /// </summary>
    private static INCELL_Folder CreateSegParentForAnalysis(string segAnalysisPath)
    {
        var segParent = Path.GetDirectoryName(segAnalysisPath);
        var plateRoot = string.Equals(Path.GetFileName(segParent ?? ""), "Seg", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(segParent) ?? segParent!
            : segParent ?? segAnalysisPath;
        return CreateLightweightFolder(plateRoot);
    }

    /// <summary>
    /// Prefers the folder above a "Results" ancestor, then the immediate parent directory, then the
    /// path itself.
    /// </summary>
    private static INCELL_Folder CreateIncartaParentForAnalysis(string analysisPath)
    {
        var parentPath = FindAncestorBeforeSegment(analysisPath, "Results")
            ?? Path.GetDirectoryName(analysisPath)
            ?? analysisPath;
        return CreateIncartaParentFolder(parentPath);
    }

    /// <summary>
    /// The walk includes the starting folder. Example: "/d/P1/Results/A1" reaches "Results" and
    /// returns "/d/P1". Returns null when no folder has that name, or when the matching folder is a
    /// root with no parent.
    /// </summary>
    private static string? FindAncestorBeforeSegment(string path, string segmentName)
    {
        var directory = new DirectoryInfo(path);
        while (directory != null)
        {
            if (directory.Name.Equals(segmentName, StringComparison.OrdinalIgnoreCase))
                return directory.Parent?.FullName;
            directory = directory.Parent;
        }

        return null;
    }

    /// <summary>
    /// Builds an INCELL_Folder from the path alone, with no metadata loaded; only FullPath and
    /// PlateID are set.
    /// </summary>
    private static INCELL_Folder CreateLightweightFolder(string folderPath)
    {
        var normalized = NormalizePath(folderPath);
        return new INCELL_Folder
        {
            FullPath = normalized,
            PlateID = DerivePlateId(normalized)
        };
    }

    /// <summary>
    /// Loads plate metadata and throws InvalidDataException when loading fails, so every INCARTA
    /// parent carries its metadata.
    /// </summary>
    private static INCELL_Folder CreateIncartaParentFolder(string folderPath)
    {
        var normalized = NormalizePath(folderPath);
        if (!INCELL_Helper.TryLoadXDCE(normalized, out var loaded, out _))
            throw new InvalidDataException(
                "INCARTA compilation needs loadable plate metadata (.JDCE, .XDCE, or Archive.zip) so cell rows can be matched back to Well/FOV images. Could not load metadata for: " + normalized);

        // Reuses the parent folder the loaded metadata already points to when there is one, then
        // links metadata and folder both ways.
        var parent = loaded.ParentFolder ?? CreateLightweightFolder(normalized);
        parent.XDCE = loaded;
        parent.XDCE.ParentFolder = parent;
        // Path and plate ID are filled only when still blank, so values from the loaded metadata
        // are kept.
        if (string.IsNullOrWhiteSpace(parent.FullPath))
            parent.FullPath = normalized;
        if (string.IsNullOrWhiteSpace(parent.PlateID))
            parent.PlateID = DerivePlateId(normalized);
        return parent;
    }
    /// <summary>
    /// An explicit folder wins; otherwise a new folder under temp/FiveAvalonia/MCI named prefix
    /// plus a local timestamp formatted yyyyMMdd_HHmmss, so two runs with the same prefix in the
    /// same second share one folder.
    /// </summary>
    private static string ResolveHeadlessOutputFolder(string? outputFolder, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(outputFolder))
            return NormalizePath(outputFolder);
        var root = Path.Combine(Path.GetTempPath(), "FiveAvalonia", "MCI");
        return Path.Combine(root, prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
    }
    private static string ResolveCompilationOutputFolder(string? outputFolder)
    {
        if (!string.IsNullOrWhiteSpace(outputFolder))
            return NormalizePath(outputFolder);
        return Path.Combine(Path.GetTempPath(), "Compilations");
    }

    /// <summary>
    /// Copies every file of each SEG analysis folder, except the primary inputs the compilation
    /// reads, into SupplementalFiles/&lt;archive name&gt;/ with the relative layout kept. The
    /// returned count totals copies across all analyses.
    /// </summary>
    private static int CopySegSupplementalFiles(
        IReadOnlyList<SEG_Analysis_Folder> analyses,
        string outputFolder,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var supplementalRoot = Path.Combine(outputFolder, "SupplementalFiles");
        int copied = 0;
        // Parallelism is the processor count clamped to 2..8: one core gives 2, four give 4,
        // sixteen give 8.
        var maxParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8);
        var usedArchiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var analysis in analyses)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Analyses whose folder path is blank or no longer exists are skipped without error.
            var sourceRoot = analysis.FolderPath ?? "";
            if (string.IsNullOrWhiteSpace(sourceRoot) || !Directory.Exists(sourceRoot))
                continue;

            var sourceName = string.IsNullOrWhiteSpace(analysis.FolderName)
                ? Path.GetFileName(sourceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : analysis.FolderName;
            // Archive names are claimed in the loop's order, so a repeated name gets its numeric
            // suffix from its position in analyses.
            var archiveName = CreateSegSupplementalArchiveName(analysis, sourceRoot, sourceName, usedArchiveNames);
            IEnumerable<string> sourceFiles;
            try
            {
                // ToArray forces the whole directory walk inside the try, so an access error is
                // caught here and the analysis skipped instead of surfacing from the parallel
                // loop.
                sourceFiles = Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories).ToArray();
            }
            catch
            {
                continue;
            }

            Parallel.ForEach(
                sourceFiles,
                new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = maxParallelism
                },
                sourcePath =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (IsPrimarySegCompilationInput(sourcePath))
                        return;

                    // Keeps subfolder structure: "sub/a.tif" under the source root lands at
                    // SupplementalFiles/<archive>/sub/a.tif.
                    var relativePath = Path.GetRelativePath(sourceRoot, sourcePath);
                    var destinationPath = Path.Combine(supplementalRoot, archiveName, relativePath);
                    var destinationFolder = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(destinationFolder))
                        Directory.CreateDirectory(destinationFolder);
                    // Overwrite lets a rerun into the same output folder replace earlier copies
                    // instead of failing on existing files.
                    File.Copy(sourcePath, destinationPath, overwrite: true);
                    // Interlocked keeps the shared count exact across threads; each increment
                    // returns a distinct value, so each multiple of 256 is reported once.
                    var completed = Interlocked.Increment(ref copied);
                    if (completed % 256 == 0)
                        progress?.Report($"Copied {completed} supplemental SEG file(s)...");
                });
        }

        if (copied > 0)
            progress?.Report($"Copied {copied} supplemental SEG file(s).");

        return copied;
    }

    /// <summary>
    /// Matches the primary SEG result files by case-insensitive file name prefix; these are left
    /// out of the supplemental copy.
    /// </summary>
    private static bool IsPrimarySegCompilationInput(string path)
    {
        var fileName = Path.GetFileName(path);
        return fileName.StartsWith("SegObjsCell", StringComparison.OrdinalIgnoreCase) ||
               fileName.StartsWith("SegObjectsResults", StringComparison.OrdinalIgnoreCase) ||
               fileName.StartsWith("SegObjsAgg", StringComparison.OrdinalIgnoreCase) ||
               fileName.StartsWith("SegObjectsAgg", StringComparison.OrdinalIgnoreCase) ||
               fileName.StartsWith("SegSpots", StringComparison.OrdinalIgnoreCase) ||
               fileName.StartsWith("SegDI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds "&lt;plate&gt;_&lt;folder name&gt;" with invalid file name characters replaced, then
    /// appends _2, _3 and so on until the name is unused. Example: two analyses "Seg_A" on plate
    /// "P1" become "P1_Seg_A" and "P1_Seg_A_2".
    /// </summary>
    private static string CreateSegSupplementalArchiveName(
        SEG_Analysis_Folder analysis,
        string sourceRoot,
        string sourceName,
        HashSet<string> usedNames)
    {
        // The plate name comes from the parent's PlateID, then a plate ID derived from the parent
        // path, then the folder layout on disk.
        var parentName = analysis.Parent?.PlateID ?? "";
        if (string.IsNullOrWhiteSpace(parentName) && !string.IsNullOrWhiteSpace(analysis.Parent?.FullPath))
            parentName = DerivePlateId(analysis.Parent!.FullPath);
        if (string.IsNullOrWhiteSpace(parentName))
            parentName = DeriveSegAnalysisParentName(sourceRoot);

        // With no plate name found, the folder name alone is used.
        var baseName = string.IsNullOrWhiteSpace(parentName) ? sourceName : parentName + "_" + sourceName;
        baseName = SanitizePathPart(baseName);
        if (usedNames.Add(baseName))
            return baseName;

        var suffix = 2;
        while (true)
        {
            var candidate = $"{baseName}_{suffix}";
            if (usedNames.Add(candidate))
                return candidate;
            suffix++;
        }
    }

    /// <summary>
    /// For ".../P1/Seg/Seg_A" returns "P1"; for ".../X/Seg_A" returns "X". Returns an empty string
    /// if the path cannot be read as a directory.
    /// </summary>
    private static string DeriveSegAnalysisParentName(string sourceRoot)
    {
        try
        {
            var analysis = new DirectoryInfo(sourceRoot);
            var parent = analysis.Parent;
            if (parent != null && parent.Name.Equals("Seg", StringComparison.OrdinalIgnoreCase))
                return parent.Parent?.Name ?? parent.Name;
            return parent?.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Null input becomes "Folder"; every character that is invalid in a file name on the current
    /// platform is replaced by '_'.
    /// </summary>
    private static string SanitizePathPart(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string((value ?? "Folder")
            .Select(ch => invalid.Contains(ch) ? '_' : ch)
            .ToArray());
    }
    /// <summary>
    /// Finds the newest classified SEG objects file at or under segObjectsPath and imports it; when
    /// none is found it returns a failed result with all counts zero and a message instead of
    /// throwing.
    /// </summary>
    private SegObjectsAnnotationImportResult ImportSegAnnotationsFromSpecifiedPath(INCELL_Folder folder, string segObjectsPath)
    {
        var preferred = _segObjectsAnnotations.FindLatestClassifiedSegObjectsFile(folder, segObjectsPath);
        if (string.IsNullOrWhiteSpace(preferred))
        {
            return new SegObjectsAnnotationImportResult(
                false,
                segObjectsPath,
                0,
                0,
                0,
                0,
                0,
                $"No classified {Segmentation.NameObj(folder.PlateID)} file was found at or under {segObjectsPath}.");
        }

        return _segObjectsAnnotations.ImportFromSegObjectsFile(folder, preferred);
    }

    /// <summary>
    /// Blank output puts the .onnx beside the input, e.g. "/m/net.pth" becomes "/m/net.onnx". An
    /// existing folder, a trailing separator or a name with no extension is treated as a folder and
    /// gets "&lt;input name&gt;.onnx"; any other extension than .onnx throws.
    /// </summary>
    private static string ResolveModelConversionOutputPath(string inputPath, string outputPathOrFolder)
    {
        var fileName = Path.GetFileNameWithoutExtension(inputPath) + ".onnx";
        if (string.IsNullOrWhiteSpace(outputPathOrFolder))
            return Path.ChangeExtension(inputPath, ".onnx") ?? Path.Combine(Path.GetDirectoryName(inputPath) ?? "", fileName);

        var normalized = NormalizePath(outputPathOrFolder);
        if (Directory.Exists(normalized) || Path.EndsInDirectorySeparator(outputPathOrFolder) || !Path.HasExtension(normalized))
            return Path.Combine(normalized, fileName);

        if (!string.Equals(Path.GetExtension(normalized), ".onnx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Model conversion output must be an .onnx file path or an output folder.");
        return normalized;
    }

    /// <summary>
    /// Returns null when no output is given. A folder-like value gets
    /// "&lt;ExpName&gt;_MixPlan.txt"; a file with another extension is switched to .txt rather than
    /// rejected, e.g. "plan.csv" becomes "plan.txt".
    /// </summary>
    private static string? ResolveFiveLayoutMixPlanOutputPath(string? outputPathOrFolder, FiveLayoutSettings settings)
    {
        if (string.IsNullOrWhiteSpace(outputPathOrFolder))
            return null;
        var normalized = NormalizePath(outputPathOrFolder);
        if (Directory.Exists(normalized) ||
            Path.EndsInDirectorySeparator(outputPathOrFolder) ||
            !Path.HasExtension(normalized))
            return Path.Combine(normalized, settings.ExpName + "_MixPlan.txt");
        if (!string.Equals(Path.GetExtension(normalized), ".txt", StringComparison.OrdinalIgnoreCase))
            return Path.ChangeExtension(normalized, ".txt");
        return normalized;
    }

    /// <summary>
    /// Counts non-blank lines after the first, which is taken as a header. Example: "h\na\n\nb\n"
    /// splits into h, a, b and returns 2; null, empty or whitespace text returns 0.
    /// </summary>
    private static int CountDelimitedDataRows(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Count(line => !string.IsNullOrWhiteSpace(line));
    }

    /// <summary>
    /// Same folder and extension rules as the conversion path, with a "_quantized" suffix. Example:
    /// "/m/net.onnx" with no output becomes "/m/net_quantized.onnx".
    /// </summary>
    private static string ResolveModelQuantizationOutputPath(string inputPath, string outputPathOrFolder)
    {
        var fileName = Path.GetFileNameWithoutExtension(inputPath) + "_quantized.onnx";
        if (string.IsNullOrWhiteSpace(outputPathOrFolder))
            return Path.Combine(Path.GetDirectoryName(inputPath) ?? "", fileName);

        var normalized = NormalizePath(outputPathOrFolder);
        if (Directory.Exists(normalized) || Path.EndsInDirectorySeparator(outputPathOrFolder) || !Path.HasExtension(normalized))
            return Path.Combine(normalized, fileName);

        if (!string.Equals(Path.GetExtension(normalized), ".onnx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Model quantization output must be an .onnx file path or an output folder.");
        return normalized;
    }

    /// <summary>
    /// An explicit metadata path must exist or FileNotFoundException is thrown. Otherwise candidate
    /// names beside the model are tried in list order and the first existing file wins; null when
    /// none exists.
    /// </summary>
    private static string? ResolveModelConversionMetadataPath(string inputPath, string? metadataPath)
    {
        if (!string.IsNullOrWhiteSpace(metadataPath))
        {
            var normalized = NormalizePath(metadataPath);
            if (!File.Exists(normalized))
                throw new FileNotFoundException("Model metadata file was not found.", normalized);
            return normalized;
        }

        var modelDirectory = Path.GetDirectoryName(inputPath);
        if (string.IsNullOrWhiteSpace(modelDirectory))
            return null;

        var modelName = Path.GetFileNameWithoutExtension(inputPath);
        return new[]
            {
                Path.Combine(modelDirectory, modelName + ".meta.json"),
                Path.Combine(modelDirectory, modelName + ".metadata.json"),
                Path.Combine(modelDirectory, modelName + ".json"),
                Path.Combine(modelDirectory, modelName + ".meta"),
                Path.Combine(modelDirectory, modelName + ".META"),
                Path.Combine(modelDirectory, "model_metadata.json"),
                Path.Combine(modelDirectory, "model_metadata 1.json")
            }
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The kind is trimmed and lower-cased, with null read as "Auto". One kind value is rejected
    /// with NotSupportedException, the named classifier kinds require metadata, the listed
    /// full-module kinds do not, and any other kind, including Auto, requires it only for a .pth
    /// input.
    /// </summary>
    private static bool RequiresModelConversionMetadata(string inputPath, string kind)
    {
        var requestedKind = (kind ?? "Auto").Trim().ToLowerInvariant();
        if (requestedKind is "yolo")
            throw new NotSupportedException("YOLO checkpoint conversion is external to Five. Export the model to ONNX in its training environment, then select the ONNX model and matching Five metadata. Export guide: https://docs.ultralytics.com/modes/export/");
        if (requestedKind is "resnet18 classifier" or "resnet18_classifier")
            return true;
        if (requestedKind is "generic full module" or "generic_full_module" or "keras" or "h5" or "hdf5" or "keras h5" or "keras/h5")
            return false;
        return string.Equals(Path.GetExtension(inputPath), ".pth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits on commas, x, X, spaces and tabs; a part that is not an integer becomes 0 and so
    /// fails the positivity check. Example: "1x3x320x320" becomes "1,3,320,320", while "1,3,320"
    /// throws for having three values.
    /// </summary>
    private static string NormalizeInputShape(string inputShape)
    {
        var values = inputShape
            .Split([',', 'x', 'X', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => int.TryParse(value, out var number) ? number : 0)
            .ToArray();
        if (values.Length != 4 || values.Any(value => value <= 0))
            throw new InvalidDataException("Input shape must have four positive NCHW values, for example 1,3,320,320.");
        return string.Join(",", values);
    }

    /// <summary>
    /// Builds lightweight folders, path and derived plate ID only, without loading metadata.
    /// </summary>
    private static IReadOnlyList<INCELL_Folder> CreateBatchFolders(IReadOnlyList<string> folderPaths) =>
        NormalizeInputPaths(folderPaths)
            .Select(path => new INCELL_Folder { FullPath = path, PlateID = DerivePlateId(path) })
            .ToArray();

    /// <summary>
    /// Explicit folder paths win and are returned as given; otherwise the trimmed ExportedFrom
    /// value is made absolute; with neither, it throws.
    /// </summary>
    private static IReadOnlyList<string> ResolveSourceFolders(IReadOnlyList<string>? folderPaths, string? exportedFrom)
    {
        if (folderPaths is { Count: > 0 })
            return folderPaths;
        if (!string.IsNullOrWhiteSpace(exportedFrom))
            return [Path.GetFullPath(exportedFrom.Trim())];
        throw new ArgumentException("No source plate folder. Pass a folder on the command line, or set \"ExportedFrom\" in the settings JSON.");
    }

    /// <summary>
    /// Input order is kept; the first folder whose metadata cannot be loaded throws and stops the
    /// whole load.
    /// </summary>
    private static IReadOnlyList<INCELL_Folder> LoadMetadataFolders(IReadOnlyList<string> folderPaths)
    {
        var paths = NormalizeInputPaths(folderPaths);
        var folders = new List<INCELL_Folder>(paths.Count);
        foreach (var path in paths)
            folders.Add(LoadMetadataFolder(path));
        return folders;
    }

    /// <summary>
    /// Uses only the first metadata path found. Files of a supported image-folder metadata type
    /// take their own loader; anything else is parsed as XML and loaded into the folder's XDCE,
    /// which is linked back to the folder.
    /// </summary>
    internal static INCELL_Folder LoadMetadataFolder(string folderPath)
    {
        var metadataPath = XDCE.GetXDCEPaths(folderPath, INCELL_Helper.Recurse_Seg, null!, true)
            .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(metadataPath))
            throw new InvalidDataException("No XDCE/JDCE/archive metadata was found under '" + folderPath + "'.");

        if (ImageFolderMetadata.IsSupportedMetadataFile(metadataPath))
        {
            return INCELL_Folder.CreateWithImageFolderMetadata(metadataPath, folderPath);
        }

        var (document, loadedPath) = XDCE.GetXMLandPath(metadataPath, null!);
        if (document is null || string.IsNullOrWhiteSpace(loadedPath))
            throw new InvalidDataException("Unable to load XDCE/JDCE metadata from '" + metadataPath + "'.");

        var folder = new INCELL_Folder(loadedPath, folderPath);
        folder.XDCE.LoadFromXML(document);
        folder.XDCE.ParentFolder = folder;
        _ = folder.XDCE.Wells.Count;
        return folder;
    }

    /// <summary>
    /// Tries the folder path, time point path, metadata folder and metadata file in order; each
    /// counts if it is an existing directory or its parent directory exists. Falls back to the
    /// system temp folder.
    /// </summary>
    private static string ResolveDefaultOutputRoot(INCELL_Folder folder)
    {
        foreach (var candidate in new[]
                 {
                     folder.FullPath ?? "",
                     folder.timePointFullPath ?? "",
                     folder.XDCE?.FolderPath ?? "",
                     folder.XDCE?.FilePath ?? ""
                 })
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;
            var directory = Directory.Exists(candidate) ? candidate : Path.GetDirectoryName(candidate) ?? "";
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                return directory;
        }

        return Path.GetTempPath();
    }

    /// <summary>
    /// A configured output folder is normalized and used as is; otherwise the default root from the
    /// folder's own paths is used.
    /// </summary>
    private static string ResolveConfiguredOutputRoot(StitchedExportSettings settings, INCELL_Folder folder)
    {
        if (string.IsNullOrWhiteSpace(settings.OutputFolder))
            return ResolveDefaultOutputRoot(folder);
        return NormalizePath(settings.OutputFolder);
    }

    /// <summary>
    /// Returns the first folder's wavelength display parameters that have a non-empty list; folders
    /// whose notes throw are skipped, and with no match the saved parameters from
    /// wvDisplayParams.Load are used.
    /// </summary>
    private static wvDisplayParams ResolveDisplayParams(IReadOnlyList<INCELL_Folder> folders)
    {
        foreach (var folder in folders)
        {
            try
            {
                var fromNotes = folder.InCell_Wavelength_Notes?.DisplayParams;
                if (fromNotes?.List?.Count > 0)
                    return fromNotes;
            }
            catch
            {
                // Fall through to the saved defaults.
            }
        }

        return wvDisplayParams.Load();
    }
}
