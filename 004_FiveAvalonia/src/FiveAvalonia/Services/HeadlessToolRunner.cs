/*
 * Runs the batch tools headlessly by checking command inputs and passing them to service objects,
 * some supplied through the constructors and the rest created in place. Opening plates in Apres
 * follows a fixed order. Search roots are built first, then each plate ID or path is resolved to
 * exactly one folder. The INCELL folders are then loaded, with INCARTA analyses and SEG runs
 * attached, and everything is handed to ApresLaunchService. Batch segmentation and Degeneration
 * Index share one path; the DI entry first checks that the settings enable DI on some wavelength.
 * Segmentation previews are built folder by folder on a background task, and the static
 * HybridCache decoded disk cache is switched off and cleared afterwards.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FIVE;
using FIVE.VelveRia;
using DORNEVIA;
using DORNEVIA.Seg;
using static DORNEVIA.Seg.Segmentation;
using OpenCvSharp;
using FIVE.RaftCal.Services;

namespace FiveAvalonia.Services;

/// <summary>
/// Executes the real Five batch tools without any Avalonia UI dependency.
/// This is used by the headless CLI host to exercise the exact same service
/// entry points used by the tool forms.
/// </summary>
public sealed partial class HeadlessToolRunner
{
    private const int DefaultSegmentationPreviewCropWidth = 320;
    private const int DefaultSegmentationPreviewMinArea = 100;
    private const int DefaultSegmentationPreviewMaxArea = 2000;
    private const int MinimumSegmentationPreviewComparisonPanelWidth = 224;
    /// <summary>
    /// Text that tells clients how to show preview output; it is internal, so other code in the
    /// same assembly can attach it to results.
    /// </summary>
    internal const string PreviewPresentationHint =
        "Show DisplayImage to the user — it is a single combined montage of all panels. " +
        "Render it inline if your client supports images; otherwise present the file path as a clickable link. " +
        "Per-panel files are also listed.";
    private const double NearlyTiedScoreTolerance = 0.02;

    /// <summary>
    /// Services that the constructors can supply; the full constructor rejects each one if it is
    /// null.
    /// </summary>
    private readonly BatchSegmentationService _batchSegmentation;
    private readonly AnnotationCheckService _annotationCheck;
    private readonly FIVE.RaftCal.Services.HistogramExportService _histogram;
    private readonly FIVE.RaftCal.Services.StitchedExportService _stitched;
    /// <summary>
    /// This service, like the other fields that are initialised in place, is always created here
    /// and cannot be replaced through a constructor.
    /// </summary>
    private readonly ImageExportService _imageExport = new ImageExportService();
    private readonly RaftExportService _raftExport;
    private readonly SegObjectsAnnotationService _segObjectsAnnotations;
    private readonly ModelConversionService _modelConversion;
    private readonly FIVE.RaftCal.Services.SegmentationDIService _segmentationPreview = new FIVE.RaftCal.Services.SegmentationDIService();
    private readonly FormMainCompilationService _compilation = new FormMainCompilationService();
    private readonly PlateTraversalService _plateTraversal = new PlateTraversalService();
    private readonly TecanProcessingService _tecan = new TecanProcessingService();

    internal const double MinimumPreviewVisibleFraction = 0.01;
    internal const int PreviewVisibilityFloor = 15;
    private const int MinimumPreviewDisplayRange = 8;
    private const double MaximumPreviewWhiteFraction = 0.995;
    private const int PickPlateThumbnailCount = 8;
    private const int PickPlateThumbnailCell = 168;
    private const string SpotPreviewLegend = "Yellow: detected seed; translucent red: rejected; green: added growth.";

    private const int MaxSupportedWavelength = 8;

    /// <summary>
    /// Creates a default instance of each of the seven constructor-supplied services and delegates
    /// to the full constructor.
    /// </summary>
    public HeadlessToolRunner()
        : this(
            new BatchSegmentationService(),
            new AnnotationCheckService(),
            new FIVE.RaftCal.Services.HistogramExportService(),
            new FIVE.RaftCal.Services.StitchedExportService(),
            new RaftExportService(),
            new SegObjectsAnnotationService(),
            new ModelConversionService())
    {
    }

    /// <summary>
    /// For callers that supply only the first four services; raft export, SegObjects annotation and
    /// model conversion get default instances.
    /// </summary>
    public HeadlessToolRunner(
        BatchSegmentationService batchSegmentation,
        AnnotationCheckService annotationCheck,
        FIVE.RaftCal.Services.HistogramExportService histogram,
        FIVE.RaftCal.Services.StitchedExportService stitched)
        : this(batchSegmentation, annotationCheck, histogram, stitched,
               new RaftExportService(), new SegObjectsAnnotationService(), new ModelConversionService())
    {
    }

    /// <summary>
    /// Like the four-service overload, but the caller also supplies the SegObjects annotation
    /// service.
    /// </summary>
    public HeadlessToolRunner(
        BatchSegmentationService batchSegmentation,
        AnnotationCheckService annotationCheck,
        FIVE.RaftCal.Services.HistogramExportService histogram,
        FIVE.RaftCal.Services.StitchedExportService stitched,
        SegObjectsAnnotationService segObjectsAnnotations)
        : this(batchSegmentation, annotationCheck, histogram, stitched,
               new RaftExportService(), segObjectsAnnotations, new ModelConversionService())
    {
    }

    /// <summary>
    /// Every overload ends here, so the null checks apply to whatever services a caller passes; a
    /// null argument throws ArgumentNullException naming that parameter.
    /// </summary>
    public HeadlessToolRunner(
        BatchSegmentationService batchSegmentation,
        AnnotationCheckService annotationCheck,
        FIVE.RaftCal.Services.HistogramExportService histogram,
        FIVE.RaftCal.Services.StitchedExportService stitched,
        RaftExportService raftExport,
        SegObjectsAnnotationService segObjectsAnnotations,
        ModelConversionService modelConversion)
    {
        _batchSegmentation = batchSegmentation ?? throw new ArgumentNullException(nameof(batchSegmentation));
        _annotationCheck = annotationCheck ?? throw new ArgumentNullException(nameof(annotationCheck));
        _histogram = histogram ?? throw new ArgumentNullException(nameof(histogram));
        _stitched = stitched ?? throw new ArgumentNullException(nameof(stitched));
        _raftExport = raftExport ?? throw new ArgumentNullException(nameof(raftExport));
        _segObjectsAnnotations = segObjectsAnnotations ?? throw new ArgumentNullException(nameof(segObjectsAnnotations));
        _modelConversion = modelConversion ?? throw new ArgumentNullException(nameof(modelConversion));
    }

    /// <summary>
    /// Resolves plate IDs or paths to plate folders, collects their INCARTA and SEG analyses and
    /// asks ApresLaunchService to open them. Resolution or empty-plate problems throw before any
    /// launch. The returned result combines the launcher's success, message, manifest and
    /// executable with the resolved plates and analysis counts.
    /// </summary>
    public async Task<HeadlessOpenApresResult> OpenApresAsync(
        IReadOnlyList<string> plateSpecs,
        IReadOnlyList<string>? searchRoots = null,
        string? preferredOutputFolder = null,
        string? configuredExecutablePath = null,
        int maxSearchDepth = 0,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Stored settings supply fallback search roots and the executable path; when Load returns
        // null, a fresh default instance is used instead.
        var settings = DORNEVIA.Store_Validation_Parameters.Load() ?? new DORNEVIA.Store_Validation_Parameters();
        // FIVE_PLATE_ROOTS is passed as the environment roots, so it ranks right after any
        // explicit roots and is ignored when explicit roots are given.
        var roots = BuildApresPlateSearchRoots(
            searchRoots,
            settings,
            Environment.CurrentDirectory,
            Environment.GetEnvironmentVariable("FIVE_PLATE_ROOTS"));
        // A maxSearchDepth of zero or less selects the default depth of 4.
        var platePaths = ResolveApresPlateFolderPaths(
            plateSpecs,
            roots,
            IsApresPlateFolder,
            maxSearchDepth <= 0 ? 4 : maxSearchDepth,
            cancellationToken);
        progress?.Report($"Loading {platePaths.Count} plate(s) for Apres.");
        var folders = LoadApresFolders(platePaths);

        // Null analysis lists count as empty, so a plate holding only one kind of analysis still
        // contributes.
        var incarta = folders.SelectMany(folder => folder.AnalysisFolders ?? []).ToList();
        var seg = folders.SelectMany(folder => folder.SegAnalysisFolders ?? []).ToList();
        // Plates that resolve but hold no analyses of either kind fail here, before the launcher
        // is called.
        if (incarta.Count == 0 && seg.Count == 0)
        {
            throw new InvalidOperationException("The requested plate(s) were found, but they do not contain any INCARTA or SEG analyses to open in Apres.");
        }

        // An explicit executable path wins over the stored one. When both are blank, FirstNonBlank
        // returns an empty string, which selects the managed-install message and passes null to
        // the launch request.
        var configuredApres = FirstNonBlank(configuredExecutablePath, settings.ApresExecutablePath);
        var executableMode = string.IsNullOrWhiteSpace(configuredApres)
            ? "The managed Apres install will be checked for an update first."
            : "The configured Apres executable will be used as-is.";
        progress?.Report($"Opening Apres with {incarta.Count} INCARTA and {seg.Count} SEG analysis folder(s). {executableMode}");
        // The text progress sink is wrapped in the launcher's structured progress type; no adapter
        // is made when nobody is listening.
        IProgress<ApresLaunchProgress>? nativeProgress = progress is null
            ? null
            : new ApresProgressTextAdapter(progress);
        // A blank output folder becomes null. The first loaded plate's full path is also passed,
        // or null when the folder list is empty.
        var launch = await new ApresLaunchService().LaunchAsync(new ApresLaunchRequest(
            incarta,
            seg,
            string.IsNullOrWhiteSpace(preferredOutputFolder) ? null : preferredOutputFolder,
            string.IsNullOrWhiteSpace(configuredApres) ? null : configuredApres,
            folders.FirstOrDefault()?.FullPath), cancellationToken, nativeProgress).ConfigureAwait(false);

        // Plate IDs are listed in the same order as the resolved plate paths.
        var plateIds = folders.Select(PickPlatePlateId).ToArray();
        return new HeadlessOpenApresResult(
            launch.Success,
            launch.Message,
            plateIds,
            platePaths,
            incarta.Count,
            seg.Count,
            launch.ManifestPath,
            launch.ExecutablePath,
            launch.AutoInstalled);
    }

    /// <summary>
    /// Accepts an existing directory when it has plate metadata, a Seg subfolder with at least one
    /// Seg_* run, or a Results subfolder with at least one INCARTA analysis. A blank or missing
    /// path is rejected.
    /// </summary>
    internal static bool IsApresPlateFolder(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return false;
        }
        if (HasPlateMetadata(directory))
        {
            return true;
        }

        try
        {
            string segRoot = Path.Combine(directory, "Seg");
            if (Directory.Exists(segRoot)
                && Directory.EnumerateDirectories(segRoot, "Seg_*").Any())
            {
                return true;
            }

            // Reached only when neither metadata nor a Seg run was found; a lightweight folder
            // built from the directory is the parent passed to the analysis parser.
            string results = Path.Combine(directory, "Results");
            return Directory.Exists(results)
                && INCARTA_Analysis_Folder.GetAnalysesFromFolder(results, CreateLightweightFolder(directory)).Count > 0;
        }
        catch
        {
            // A folder that cannot be enumerated is invalid browser input, but it
            // must not crash candidate discovery beneath an experiment root.
            return false;
        }
    }

    /// <summary>
    /// Builds one INCELL_Folder per path, keeping the input order. The metadata load is tried
    /// first. If it is skipped or throws, a lightweight folder is used instead, and its INCARTA
    /// analyses are read from Results, or left empty when Results is absent.
    /// </summary>
    internal static IReadOnlyList<INCELL_Folder> LoadApresFolders(IReadOnlyList<string> platePaths)
    {
        var folders = new List<INCELL_Folder>(platePaths.Count);
        foreach (string path in platePaths)
        {
            INCELL_Folder? folder = null;
            try
            {
                // Prefer the browser's normal INCell metadata path because it
                // also establishes INCARTA versions and field metadata.
                if (HasPlateMetadata(path))
                {
                    folder = LoadMetadataFolder(path);
                }
            }
            catch
            {
                // SEG-only outputs can lack the INCELL metadata the collection
                // loader requires; a valid Seg folder is still enough for Apres.
            }

            if (folder is null)
            {
                folder = CreateLightweightFolder(path);
                string resultsPath = Path.Combine(path, "Results");
                folder.AnalysisFolders = Directory.Exists(resultsPath)
                    ? INCARTA_Analysis_Folder.GetAnalysesFromFolder(resultsPath, folder)
                    : [];
            }
            // SEG runs are attached in both branches, so metadata-loaded folders also get the
            // extra run discovery.
            folder.SegAnalysisFolders = LoadApresSegAnalyses(folder);
            folders.Add(folder);
        }

        return folders;
    }

    /// <summary>
    /// Starts from the standard SEG scan, with 100 passed as given. It then adds any top-level
    /// Seg_* run that the scan skipped, provided the run holds a .txt or .csv table. The merged
    /// list is returned sorted.
    /// </summary>
    private static List<SEG_Analysis_Folder> LoadApresSegAnalyses(INCELL_Folder folder)
    {
        var analyses = Directory.Exists(Path.Combine(folder.FullPath, "Seg"))
            ? SEG_Analysis_Folder.GetFromFolder(folder, 100)
            : [];
        // Runs are compared by full path, case-sensitively on Linux and case-insensitively
        // elsewhere, so a run found by both scans is listed once.
        var known = analyses
            .Where(analysis => !string.IsNullOrWhiteSpace(analysis.FolderPath))
            .Select(analysis => Path.GetFullPath(analysis.FolderPath))
            .ToHashSet(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        string segRoot = Path.Combine(folder.FullPath, "Seg");
        if (!Directory.Exists(segRoot))
        {
            // Without a Seg folder the standard scan was skipped too, so this returns an empty
            // list.
            return analyses;
        }

        foreach (string runPath in Directory
                     .EnumerateDirectories(segRoot, "Seg_*", SearchOption.TopDirectoryOnly))
        {
            string fullRunPath = Path.GetFullPath(runPath);
            if (known.Contains(fullRunPath) || !ContainsApresFeatureTable(runPath))
            {
                continue;
            }

            string runName = Path.GetFileName(runPath);
            // The name is read as Seg_<version>_<run>. For example, 'Seg_2.1_3' loses its first
            // four characters to give '2.1_3', and the last underscore splits it into version
            // '2.1' and run 3. With no underscore the whole remainder is the version and the run
            // is 1; a suffix that is not an integer also gives run 1.
            string versionedName = runName.Length > 4 ? runName[4..] : runName;
            int separator = versionedName.LastIndexOf('_');
            string version = separator > 0 ? versionedName[..separator] : versionedName;
            int runNumber = separator >= 0 && int.TryParse(versionedName[(separator + 1)..], out int parsed)
                ? parsed
                : 1;
            analyses.Add(new SEG_Analysis_Folder
            {
                FolderPath = runPath,
                FolderName = runName,
                Version = version,
                RunNumber = runNumber,
                LastModified = Directory.GetLastWriteTime(runPath),
                Parent = folder
            });
        }

        // The list's default comparer orders the added runs among the scanned ones rather than
        // leaving them at the end.
        analyses.Sort();
        return analyses;
    }

    /// <summary>
    /// A run has a feature table when a .txt or .csv file sits directly in its TextData subfolder
    /// or in the run folder itself; any exception while checking counts as no table.
    /// </summary>
    private static bool ContainsApresFeatureTable(string runPath)
    {
        try
        {
            return HasDelimitedTable(Path.Combine(runPath, "TextData")) || HasDelimitedTable(runPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks at the top level only; the extension match ignores case, so 'Features.CSV' counts.
    /// </summary>
    private static bool HasDelimitedTable(string directory)
        => Directory.Exists(directory)
           && Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
               .Any(path => Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase)
                         || Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase));
    
    /// <summary>
    /// Returns an ordered list of full paths without duplicates. If any explicit root is non-blank,
    /// the explicit roots are the whole answer. Otherwise the order is environmentRoots, then
    /// FIVE_EXPERIMENT_ROOTS, the stored image source folder, recent folders, the catalog roots and
    /// finally currentDirectory.
    /// </summary>
    internal static IReadOnlyList<string> BuildApresPlateSearchRoots(
        IReadOnlyList<string>? explicitRoots,
        Store_Validation_Parameters? settings,
        string currentDirectory,
        string? environmentRoots)
    {
        var roots = new List<string>();
        var seen = new HashSet<string>(OperatingSystem.IsLinux()
            ? StringComparer.Ordinal
            : StringComparer.OrdinalIgnoreCase);
        // Expands %VAR% references before normalising. The first occurrence of a path keeps its
        // place and later duplicates are dropped; values that cannot be normalised are skipped.
        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
                if (seen.Add(full)) roots.Add(full);
            }
            catch
            {
                // Ignore malformed historical settings rather than blocking a
                // command because of an unrelated remembered folder.
            }
        }

        // Whitespace-only entries do not count as explicit. If every non-blank explicit root fails
        // to normalise, the result is empty rather than falling back to the defaults.
        bool hasExplicit = explicitRoots?.Any(root => !string.IsNullOrWhiteSpace(root)) == true;
        foreach (var root in explicitRoots ?? [])
        {
            Add(root);
        }

        if (hasExplicit)
        {
            // Explicit roots are exhaustive; never silently revive historical
            // browser defaults from a prior experiment.
            return roots;
        }

        foreach (var root in SplitRootList(environmentRoots))
        {
            Add(root);
        }
        foreach (var root in SplitRootList(Environment.GetEnvironmentVariable("FIVE_EXPERIMENT_ROOTS")))
        {
            Add(root);
        }
        Add(settings?.HCS_Image_SourceFolder);
        foreach (var folder in settings?.MRU_FolderPaths ?? [])
        {
            Add(folder);
        }
        foreach (var root in SplitRootList(settings?.ExperimentCatalogRoots))
        {
            Add(root);
        }
        Add(currentDirectory);
        return roots;
    }

    /// <summary>
    /// Maps each spec to exactly one plate folder and returns the folders in input order without
    /// duplicates. An existing directory is used as it is but must pass isPlateFolder. A path-like
    /// value that does not exist throws. A bare ID is searched for under the roots, and finding
    /// none or several matches throws.
    /// </summary>
    internal static IReadOnlyList<string> ResolveApresPlateFolderPaths(
        IReadOnlyList<string> plateSpecs,
        IReadOnlyList<string>? searchRoots,
        Func<string, bool> isPlateFolder,
        int maxDepth = 4,
        CancellationToken cancellationToken = default)
    {
        if (plateSpecs is null || plateSpecs.Count == 0)
        {
            throw new ArgumentException("Provide at least one plate ID or full plate-folder path.");
        }
        if (isPlateFolder is null)
        {
            throw new ArgumentNullException(nameof(isPlateFolder));
        }

        // A negative depth is clamped to 0, so the deep walk then checks only each root itself by
        // name.
        maxDepth = Math.Max(0, maxDepth);
        var paths = new List<string>();
        var seen = new HashSet<string>(OperatingSystem.IsLinux()
            ? StringComparer.Ordinal
            : StringComparer.OrdinalIgnoreCase);

        foreach (string raw in plateSpecs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Surrounding whitespace and double quotes are stripped, so a quoted pasted path still
            // resolves; blank entries are skipped.
            string value = (raw ?? "").Trim().Trim('"');
            if (value.Length == 0) continue;

            // Relative values resolve against the working directory, so a bare ID that names a
            // folder there is taken directly without searching the roots.
            var direct = TryResolveExistingDirectory(value);
            if (!string.IsNullOrWhiteSpace(direct))
            {
                if (!isPlateFolder(direct!))
                {
                    throw new InvalidDataException($"The folder '{direct}' does not contain plate metadata or INCARTA/SEG analyses.");
                }
                if (seen.Add(direct!)) paths.Add(direct!);
                continue;
            }

            // A path-like value that does not exist is an error; only bare
            // identifiers are searched beneath configured plate roots.
            if (LooksLikePath(value))
            {
                throw new DirectoryNotFoundException($"Plate folder was not found: {value}");
            }

            if (searchRoots is null || searchRoots.Count == 0)
            {
                throw new DirectoryNotFoundException($"Plate '{value}' could not be resolved because no search roots are configured. Pass --root <folder>, configure a FiveAvalonia source folder, or pass the full plate path.");
            }

            // Prefer an exact child match under a root before the deeper
            // walk. This keeps ordinary base/1..n layouts fast
            // while still finding flat SEG roots at arbitrary depth.
            var matches = new List<string>();
            // Each spec gets a fresh match set with the same comparer, so a plate already resolved
            // can match again and is then simply not added a second time.
            var matchSet = new HashSet<string>(seen.Comparer);
            foreach (var root in searchRoots)
            {
                var exact = TryResolveExistingDirectory(Path.Combine(root, value));
                if (!string.IsNullOrWhiteSpace(exact)
                    && isPlateFolder(exact!)
                    && matchSet.Add(exact!))
                {
                    matches.Add(exact!);
                }
            }
            // The deep walk runs only when no root has a direct child of that name. Every root is
            // walked, so a plate found under two roots is reported as ambiguous.
            if (matches.Count == 0)
            {
                foreach (var root in searchRoots)
                {
                    foreach (var match in FindNamedPlateFolders(
                        root, value, isPlateFolder, maxDepth, cancellationToken))
                    {
                        if (matchSet.Add(match))
                        {
                            matches.Add(match);
                        }
                    }
                }
            }

            if (matches.Count == 0)
            {
                throw new DirectoryNotFoundException(
                    $"Plate '{value}' was not found beneath: {string.Join(", ", searchRoots)}. " +
                    "Pass its full folder path, add --root <folder>, or increase --max-depth.");
            }
            if (matches.Count > 1)
            {
                // Sorting keeps the list of ambiguous matches in the same order on every run.
                matches.Sort(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
                throw new InvalidOperationException(
                    $"Plate '{value}' is ambiguous; use its full path. Matches: {string.Join(", ", matches)}");
            }
            if (seen.Add(matches[0])) paths.Add(matches[0]);
        }

        // Reached only when every spec was blank after trimming.
        if (paths.Count == 0)
        {
            throw new ArgumentException("Provide at least one non-empty plate ID or full plate-folder path.");
        }

        return paths;
    }

    /// <summary>
    /// Walks lazily, breadth first, from the root down to maxDepth levels and yields folders whose
    /// last name equals the ID (ignoring case) and that pass isPlateFolder. With maxDepth 4,
    /// folders four levels down are checked but not expanded.
    /// </summary>
    private static IEnumerable<string> FindNamedPlateFolders(
        string searchRoot,
        string plateId,
        Func<string, bool> isPlateFolder,
        int maxDepth,
        CancellationToken cancellationToken)
    {
        var start = TryResolveExistingDirectory(searchRoot);
        if (string.IsNullOrWhiteSpace(start)) yield break;

        // Breadth-first search complements the normal one-level browser scan:
        // it still discovers valid nested and flat-SEG roots. A matching plate
        // folder is not searched further.
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((start!, 0));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (directory, depth) = pending.Dequeue();
            // Trailing separators are trimmed so that Path.GetFileName returns the folder's own
            // name rather than an empty string.
            if (string.Equals(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                              plateId,
                              StringComparison.OrdinalIgnoreCase)
                && isPlateFolder(directory))
            {
                yield return directory;
                // A matched folder is not descended into, so a same-named folder nested inside it
                // is never reported as a second match.
                continue;
            }

            // Folders at the depth limit were still name-checked above; only their children are
            // left out.
            if (depth >= maxDepth) continue;
            IEnumerable<string> children;
            // An unreadable directory is skipped rather than ending the whole walk.
            try { children = Directory.EnumerateDirectories(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Enumeration is lazy, so access errors can also surface while iterating; children
            // queued before the error are kept.
            try
            {
                foreach (var child in children)
                {
                    pending.Enqueue((child, depth + 1));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Keep the children found before the enumeration failed.
            }
        }
    }

    /// <summary>
    /// Expands environment variables and returns the full path when that directory exists; a
    /// missing directory or a malformed path gives null.
    /// </summary>
    private static string? TryResolveExistingDirectory(string path)
    {
        try
        {
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            return Directory.Exists(full) ? full : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A rooted value or one containing a separator, such as 'exp/plate1', is treated as a path
    /// even when it is relative.
    /// </summary>
    private static bool LooksLikePath(string value)
        => Path.IsPathRooted(value)
           || value.IndexOf(Path.DirectorySeparatorChar) >= 0
           || value.IndexOf(Path.AltDirectorySeparatorChar) >= 0;

    /// <summary>
    /// Roots may be separated by semicolons or line breaks. Entries are trimmed and blanks are
    /// dropped; null gives an empty sequence.
    /// </summary>
    private static IEnumerable<string> SplitRootList(string? value)
        => (value ?? "").Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when there is none.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Checks the settings file and builds batch folders from the paths, then hands both to the
    /// batch service. Structured progress is formatted into text lines only when a listener exists.
    /// </summary>
    public Task<BatchSegmentationResult> RunBatchSegmentationAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var settingsPath = ValidateJsonFile(settingsJsonPath, "Segmentation settings JSON");
        var folders = CreateBatchFolders(folderPaths);
        IProgress<BatchSegmentationProgress>? batchProgress = progress is null
            ? null
            : new ActionProgress<BatchSegmentationProgress>(p => progress.Report(FormatBatchProgress(p)));

        // The service takes a list of settings files; a single-element array holds the one checked
        // path.
        return _batchSegmentation.RunFromJsonAsync(folders, new[] { settingsPath }, batchProgress, cancellationToken);
    }

    public Task<BatchSegmentationResult> RunBatchDegenerationIndexAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var settingsPath = ValidateJsonFile(settingsJsonPath, "Degeneration Index settings JSON");

        // This command shares the same JSON shape as segmentation, but
        // silently running with every wavelength switched off would miss the reason
        // the user invoked degeneration-index. Run only when at least
        // one entry explicitly requests Degeneration Index analysis.
        var settings = DORNEVIA.Seg.Segmentation.RunSettings.Load(settingsPath);
        // Null lists or null entries count as not enabled, so a settings file without wavelength
        // info is rejected.
        bool any = settings.WavelengthInfo?.List?.Any(w => w?.DI_Analysis == true) == true;
        if (!any)
        {
            throw new InvalidDataException(
                $"'{Path.GetFileName(settingsPath)}' does not enable any Degeneration Index wavelengths. " +
                "Tick DI on at least one wavelength and save the Segmentation/DI settings JSON again.");
        }

        // The per-field computation is the shared segmentation pass.
        return RunBatchSegmentationAsync(folderPaths, settingsPath, progress, cancellationToken);
    }

    /// <summary>
    /// Loads every folder's metadata on the calling thread, so a bad path throws before any
    /// background work starts. It then builds one preview per folder, in order, on a thread-pool
    /// task, checking cancellation before each folder. All overrides are passed through unchanged.
    /// </summary>
    public Task<HeadlessSegmentationPreviewResult> PreviewSegmentationAsync(
        IReadOnlyList<string> folderPaths,
        string settingsJsonPath,
        string? outputRootOverride = null,
        string? objectThresholdOverride = null,
        int? objectWavelengthOverride = null,
        int? cropWidthOverride = null,
        int? minAreaOverride = null,
        int? maxAreaOverride = null,
        double? maxOverlapOverride = null,
        double? maxHeightWidthRatioOverride = null,
        int? collarPixelsOverride = null,
        int? cellMaskWavelengthOverride = null,
        string? cellMaskThresholdOverride = null,
        float? minimumForegroundAboveBackgroundOverride = null,
        int? spotWavelengthOverride = null,
        string? spotNameOverride = null,
        int? spotMinAreaOverride = null,
        int? spotMaxAreaOverride = null,
        string? spotThresholdOverride = null,
        string? segmentationModelOverride = null,
        string? segmentationModelMetadataOverride = null,
        string? preferredFieldOverride = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        string? segmentationModeOverride = null,
        int? adaptiveBackgroundOverride = null,
        string? splittingAlgorithmOverride = null,
        SegmentationMaskAdjustmentOptions? nucleusAdjustment = null,
        SegmentationMaskAdjustmentOptions? collarAdjustment = null,
        WavelengthDisplayOptions? wavelengthDisplay = null,
        SegmentationAdvancedSettingsOptions? advancedSettings = null,
        bool? fillCloseEllipses = null)
    {
        var settingsPath = ValidateJsonFile(settingsJsonPath, "Segmentation preview settings JSON");
        var folders = LoadMetadataFolders(folderPaths);

        // Passing the token to Task.Run means an already-cancelled token cancels the task before
        // its body runs.
        return Task.Run(() =>
        {
            try
            {
                var previews = new List<HeadlessSegmentationPreviewFolderResult>(folders.Count);
                for (int i = 0; i < folders.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var f = folders[i];
                    // A folder without a path is labelled by its 1-based position, for example
                    // 'Folder 2'.
                    var plateId = DerivePlateId(f.FullPath ?? $"Folder {i + 1}");
                    progress?.Report($"[{i + 1}/{folders.Count}] Building segmentation preview for {plateId}...");
                    previews.Add(BuildSegmentationPreview(
                        f, settingsPath, outputRootOverride, objectThresholdOverride,
                        objectWavelengthOverride, cropWidthOverride, minAreaOverride,
                        maxAreaOverride, maxOverlapOverride, maxHeightWidthRatioOverride,
                        collarPixelsOverride, cellMaskWavelengthOverride,
                        cellMaskThresholdOverride,
                        minimumForegroundAboveBackgroundOverride,
                        spotWavelengthOverride, spotNameOverride, spotMinAreaOverride,
                        spotMaxAreaOverride, spotThresholdOverride,
                        segmentationModelOverride, segmentationModelMetadataOverride,
                        preferredFieldOverride, progress, cancellationToken,
                        segmentationModeOverride, adaptiveBackgroundOverride,
                        splittingAlgorithmOverride, nucleusAdjustment, collarAdjustment,
                        wavelengthDisplay, advancedSettings, fillCloseEllipses));
                }

                return new HeadlessSegmentationPreviewResult(previews.Count, previews);
            }
            finally
            {
                // The finally block runs on success, failure or cancellation. It switches off and
                // clears HybridCache's decoded disk cache, which is static and so shared by
                // everything else in the process.
                HybridCache.DecodedDiskCacheEnabled = false;
                HybridCache.ClearDecodedDiskCache();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Converts an INCARTA protocol JSON file into Five segmentation settings and returns the
    /// converter's result. It runs synchronously; the token is checked once, before any work.
    /// </summary>
    public IncartaToSegResult ConvertIncartaProtocolToSeg(
        string protocolJsonPath,
        string? outputJsonPath,
        double? pixelSizeUm = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(protocolJsonPath))
        {
            throw new ArgumentException("Provide the INCARTA protocolInfo.json via --json or as the first argument.");
        }

        var protocolPath = ValidateJsonFile(protocolJsonPath, "INCARTA protocol JSON");

        // An existing directory as output receives the default file name inside it; any other
        // non-blank value is used as the file path itself.
        string destination;
        if (!string.IsNullOrWhiteSpace(outputJsonPath))
        {
            destination = System.IO.Directory.Exists(outputJsonPath)
                ? Path.Combine(outputJsonPath, "Seg_Metadata_fromIncarta.json")
                : outputJsonPath;
        }
        else
        {
            // With no output given, the file goes next to the protocol, for example
            // /data/run/protocolInfo.json gives /data/run/Seg_Metadata_fromIncarta.json. The
            // working directory is used only when the protocol path has no directory part.
            var dir = Path.GetDirectoryName(protocolPath) ?? System.IO.Directory.GetCurrentDirectory();
            destination = Path.Combine(dir, "Seg_Metadata_fromIncarta.json");
        }

        // pixelSizeUm is forwarded as given, including null.
        var result = IncartaProtocolToSeg.ConvertFile(protocolPath, destination, pixelSizeUm);

        if (progress != null)
        {
            progress.Report($"Five segmentation settings written to {destination} (object threshold {result.ObjectThreshold} from DetectionSensitivity {result.DetectionSensitivity}).");
        }
        // Warnings are reported only when a progress sink exists, but they remain on the returned
        // result either way.
        foreach (var warning in result.Warnings)
        {
            progress?.Report($"warning: {warning}");
        }

        return result;
    }
}
