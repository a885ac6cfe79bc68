/*
 * Supports the headless tool runner in two ways: it resolves and validates input paths, and it
 * runs the Pick Plate preview and create flows. It also checks that saved wavelength levels show
 * visible signal before a preview is rendered. Plate specs go through ResolvePickPlateFolders,
 * which calls ResolvePlateFolderPaths and ExpandPlateSpec, filtered by HasPlateMetadata, and then
 * loads the folders. The two public pick-plate methods then call the shared _annotationCheck
 * service. The level check starts with EnsureLeveledWavelengthXml, which loads saved levels.
 * ValidatePreviewLeveling then samples fields, reads their histograms with ReadPreviewHistogram
 * and scores them with EvaluatePreviewLeveling. Apart from _annotationCheck, every helper here is
 * static and holds no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FIVE.VelveRia;
using FIVE.RaftCal.Services;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Trims each entry and resolves it to a full path, accepting an existing folder or file.
    /// Duplicates are dropped case-insensitively and the first-seen order is kept. For example,
    /// ["C:\a", "c:\A", " "] becomes ["C:\a"]. It throws on an entry that does not exist.
    /// </summary>
    private static IReadOnlyList<string> NormalizeInputPaths(IReadOnlyList<string> folderPaths)
    {
        if (folderPaths == null || folderPaths.Count == 0)
            throw new InvalidOperationException("Provide at least one folder path or folder-list file.");

        var normalized = new List<string>(folderPaths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in folderPaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var fullPath = NormalizePath(raw);
            if (!Directory.Exists(fullPath) && !File.Exists(fullPath))
                throw new DirectoryNotFoundException($"Input folder or metadata path was not found: {fullPath}");

            if (seen.Add(fullPath))
                normalized.Add(fullPath);
        }

        // Checked again after the loop because a non-empty list can hold only blank entries.
        if (normalized.Count == 0)
            throw new InvalidOperationException("Provide at least one folder path or folder-list file.");

        return normalized;
    }

    /// <summary>
    /// The checks run in this order: a blank path raises InvalidDataException, a missing file
    /// raises FileNotFoundException, and a non-.json extension raises InvalidDataException. The
    /// extension test ignores case, so ".JSON" passes. The normalized full path is returned.
    /// </summary>
    private static string ValidateJsonFile(string path, string description)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException($"{description} path was not provided.");

        var full = NormalizePath(path);
        if (!File.Exists(full))
            throw new FileNotFoundException($"{description} file was not found.", full);

        if (!string.Equals(Path.GetExtension(full), ".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{description} must be a .json file: {full}");

        return full;
    }

    /// <summary>
    /// Strips outer whitespace and then surrounding double quotes, as left by pasted paths, and
    /// resolves relative paths against the current directory.
    /// </summary>
    private static string NormalizePath(string path)
    {
        path = path.Trim().Trim('"');
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            // If GetFullPath throws, for example on invalid characters, the trimmed text is
            // returned unchanged, so a later existence check reports the problem instead.
            return path;
        }
    }

    /// <summary>
    /// For a path that is not an existing directory, such as a metadata file, the parent folder
    /// name is used: "D:\plates\P1\plate.xdce" gives "P1". For a directory, trailing separators are
    /// trimmed first so "D:\plates\P1\" also gives "P1" rather than an empty name. The raw path is
    /// returned when no name remains, as for a drive root.
    /// </summary>
    private static string DerivePlateId(string path)
    {
        var full = !Directory.Exists(path)
            ? Path.GetDirectoryName(path) ?? path
            : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(full);
        return string.IsNullOrWhiteSpace(name) ? path : name;
    }

    private static string FormatBatchProgress(BatchSegmentationProgress progress)
    {
        var message = progress.Message ?? "";
        // The percent prefix appears only when Percent is above zero, so a 0% update shows the
        // bare message.
        return progress.Percent > 0 ? $"{progress.Percent}% {message}" : message;
    }

    private static string FormatHistogramProgress(string folderName, HistogramProgress progress)
    {
        var status = progress.Status ?? "";
        // The four folder formatters share one layout. Percent is right-aligned to width 5 with
        // one decimal, so folder "P1" at 42.5%, 17 of 40, status "Reading" gives "P1:  42.5%
        // [17/40] Reading".
        return $"{folderName}: {progress.Percent,5:0.0}% [{progress.Processed}/{progress.Total}] {status}";
    }

    private static string FormatStitchedProgress(string folderName, StitchedExportProgress progress)
    {
        var status = progress.Status ?? "";
        return $"{folderName}: {progress.Percent,5:0.0}% [{progress.Processed}/{progress.Total}] {status}";
    }

    private static string FormatRaftExportProgress(string folderName, RaftExportProgress progress)
    {
        var status = progress.Status ?? "";
        return $"{folderName}: {progress.Percent,5:0.0}% [{progress.Processed}/{progress.Total}] {status}";
    }

    private static string FormatImageExportProgress(string folderName, ImageExportProgress progress)
    {
        var status = progress.Status ?? "";
        return $"{folderName}: {progress.Percent,5:0.0}% [{progress.Processed}/{progress.Total}] {status}";
    }

    /// <summary>
    /// Returns null when the folder or its directory cannot be found, and ValidatePreviewLeveling
    /// then skips its check. A file path is replaced by its directory. The three names are tried in
    /// order and the first file that exists decides the result: it either yields levels or throws,
    /// without falling back to the next name. If none exist, it throws.
    /// </summary>
    internal static SavedWavelengthLevels? EnsureLeveledWavelengthXml(INCELL_Folder folder)
    {
        var path = folder?.FullPath;
        if (string.IsNullOrWhiteSpace(path)) return null;
        var dir = System.IO.Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir)) return null;

        foreach (var name in new[] { "WavelengthSettings.XML", "wvDisplayParams.xml", "WavelengthNotes.xml" })
        {
            var file = System.IO.Path.Combine(dir, name);
            if (!System.IO.File.Exists(file)) continue;
            try
            {
                // The file is opened with read, write and delete sharing, so it can still be read
                // while another process has it open for writing.
                using var stream = new System.IO.FileStream(
                    file,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
                // WavelengthNotes.xml wraps its display parameters inside an INCELL_WV_Notes
                // object, while the other two files deserialize directly as wvDisplayParams.
                var notes = name == "WavelengthNotes.xml";
                var serializer = new System.Xml.Serialization.XmlSerializer(
                    notes ? typeof(INCELL_WV_Notes) : typeof(wvDisplayParams));
                var loaded = serializer.Deserialize(stream);
                var display = notes ? (loaded as INCELL_WV_Notes)?.DisplayParams : loaded as wvDisplayParams;
                if (display?.List == null || display.List.Count == 0)
                    throw new System.IO.InvalidDataException("No saved channel levels were found.");
                return new SavedWavelengthLevels(file, display);
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Wraps only the listed exception types into an InvalidOperationException with
                // remedy text. These include XmlSerializer's InvalidOperationException for
                // malformed XML and the empty-list InvalidDataException above. Any other exception
                // type propagates unchanged.
                throw new InvalidOperationException(
                    $"Cannot read usable wavelength settings from '{file}'. Run create-wavelength-settings, review the leveled images, and save the XML before retrying the preview. " + ex.Message,
                    ex);
            }
        }

        throw new InvalidOperationException(
            $"Plate folder '{dir}' has no leveled wavelength XML. Run create-wavelength-settings, review the leveled images, and save WavelengthSettings.XML before retrying the preview.");
    }

    /// <summary>
    /// Brightness_Low is the black point and 65535/Brightness the white point. A 16-bit value maps
    /// to display (value - low) * 65535 / (denominator - low) / 256, clamped to 0..255. For
    /// example, low 1000 and Brightness 4 give a white point of 16383.75, a denominator of 16383
    /// and a scale of about 0.01664, so raw value 9000 displays as about 133.
    /// </summary>
    internal static PreviewLevelingStats EvaluatePreviewLeveling(uint[] histogram, wvDisplayParam levels)
    {
        if (!float.IsFinite(levels.Brightness) || levels.Brightness <= 0f ||
            !float.IsFinite(levels.Brightness_Low) || levels.Brightness_Low < 0f ||
            levels.Brightness_Low >= 65534f)
        {
            // Non-finite or non-positive Brightness, a negative black point, or one at or above
            // 65534 yields all-zero stats with a false final flag.
            return new PreviewLevelingStats(0, 0, 0, 0, false);
        }

        // The black point is truncated to an integer and raised to at least 1, so raw value 0
        // always maps to display 0.
        var low = Math.Max(1, (int)levels.Brightness_Low);
        double high = 65535f / Math.Max(0.0001f, levels.Brightness);
        if (high <= low)
            return new PreviewLevelingStats(0, 0, 0, 0, false);
        // Clamping to the range low+1 to 65535 keeps denominator - low at 1 or more, so the scale
        // never divides by zero.
        int denominator = (int)Math.Clamp(high, low + 1, 65535);
        var scale = 65535.0 / (denominator - low) / 256.0;
        long total = 0, visible = 0, saturated = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            var count = histogram[value];
            if (count == 0) continue;
            var display = Math.Clamp((value - low) * scale, 0, 255);
            total += count;
            // Visible means a display value strictly above PreviewVisibilityFloor. Saturated means
            // a raw value at or beyond the white point.
            if (display > PreviewVisibilityFloor) visible += count;
            if (value >= denominator) saturated += count;
        }

        // An empty histogram returns zero stats, but with a true final flag, unlike the
        // invalid-level returns.
        if (total == 0)
            return new PreviewLevelingStats(0, 0, 0, 0, true);
        // These are the cumulative counts for the 0.1st and 99.9th percentiles. For 10000 pixels
        // they are 10 and 9990. The first bin reaching each count gives that percentile's display
        // value, and their difference is reported as contrast.
        var low1 = Math.Max(1L, (long)Math.Ceiling(total * 0.001));
        var high99_9 = (long)Math.Ceiling(total * 0.999);
        long cumulative = 0;
        double p01 = -1, p99_9 = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (p01 < 0 && cumulative >= low1)
                p01 = Math.Clamp((value - low) * scale, 0, 255);
            if (cumulative >= high99_9)
            {
                p99_9 = Math.Clamp((value - low) * scale, 0, 255);
                break;
            }
        }

        return new PreviewLevelingStats(
            total,
            (double)visible / total,
            (double)saturated / total,
            p99_9 - p01,
            true);
    }

    /// <summary>
    /// Checks the required wavelength plus every active channel in the effective settings. Each
    /// channel is scored twice on the same histograms: once with the saved XML levels and once with
    /// the effective preview/settings JSON levels. A failure on the required channel is collected
    /// and thrown after all channels are checked. Optional channels only produce progress warnings.
    /// </summary>
    internal static void ValidatePreviewLeveling(
        INCELL_Folder folder,
        SavedWavelengthLevels? saved,
        wvDisplayParams effective,
        short requiredWavelength,
        string? preferredField,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        if (saved is null) return;

        // The set stops the required channel from being checked twice when it is also active.
        var wavelengths = new HashSet<short> { requiredWavelength };
        wavelengths.UnionWith(effective.List.Where(p => p.Active).Select(p => p.wvIdx));
        var failures = new List<string>();
        void ReportFailure(string message, bool required)
        {
            if (required) failures.Add(message);
            else progress?.Report("Wavelength visibility warning (optional channel): " + message + " Review the wavelength montage; this channel may be intentionally blank or sparse.");
        }
        foreach (var wavelength in wavelengths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var savedSetting = saved.Display.List.Find(p => p.wvIdx == wavelength);
            var effectiveSetting = effective.List.Find(p => p.wvIdx == wavelength);
            var isRequired = wavelength == requiredWavelength;
            if (savedSetting is null || effectiveSetting is null)
            {
                // Labels are 1-based, so wvIdx 0 is shown as WV1.
                ReportFailure($"WV{wavelength + 1} is missing from the saved XML or preview channel settings.", isRequired);
                continue;
            }

            // Sample candidate fields until both the saved and the effective levels show usable
            // signal somewhere, keeping the best stats seen for each.
            var candidates = GetBusyRepresentativeCandidateFields(folder, wavelength);
            // A preferred field is looked up among all candidate fields, not just the busy ones.
            // When it matches, that single field replaces the sampled list. When it does not
            // match, the busy candidates are used unchanged.
            if (!string.IsNullOrWhiteSpace(preferredField))
            {
                var preferred = MatchPreferredField(GetAllPreviewCandidateFields(folder, wavelength), preferredField);
                if (preferred is not null)
                    candidates = new List<(XDCE_Image, XDCE_ImageGroup)> { preferred.Value };
            }
            bool savedUsable = false, effectiveUsable = false;
            PreviewLevelingStats bestSavedStats = default, bestEffectiveStats = default;
            int imagesSampled = 0;
            string? lastError = null;
            foreach (var candidate in candidates)
            {
                var image = candidate.Item1;
                // Candidates for other wavelengths are skipped and not counted as sampled.
                if (image.wavelength != wavelength) continue;
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var histogram = ReadPreviewHistogram(image);
                    var savedStats = EvaluatePreviewLeveling(histogram, savedSetting);
                    var effectiveStats = EvaluatePreviewLeveling(histogram, effectiveSetting);
                    // The first sampled image seeds both bests, and after that only a higher
                    // VisibleFraction replaces them. These bests supply the failure summary.
                    if (imagesSampled == 0 || savedStats.VisibleFraction > bestSavedStats.VisibleFraction)
                        bestSavedStats = savedStats;
                    if (imagesSampled == 0 || effectiveStats.VisibleFraction > bestEffectiveStats.VisibleFraction)
                        bestEffectiveStats = effectiveStats;
                    imagesSampled++;
                    savedUsable |= savedStats.IsUsable;
                    effectiveUsable |= effectiveStats.IsUsable;
                    // Sampling stops once each level set has been usable on some image, which need
                    // not be the same image.
                    if (savedUsable && effectiveUsable) break;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or OpenCvSharp.OpenCVException or UnauthorizedAccessException)
                {
                    // Read and decode failures are recorded and sampling continues. Only the last
                    // error message is kept. Other exception types propagate.
                    lastError = $"{image.WellLabel}/FOV {image.FOV}: {ex.Message}";
                }
            }

            var label = $"WV{wavelength + 1} ({imagesSampled} sampled field(s))";
            if (!savedUsable || !effectiveUsable)
            {
                // "No readable images" is reported when nothing was sampled. Otherwise the reason
                // includes a summary only for each level set that never became usable.
                var reason = imagesSampled == 0
                    ? "no readable images"
                    : (!savedUsable ? "XML levels: " + bestSavedStats.Summary + ". " : "") +
                      (!effectiveUsable ? "Preview/settings JSON levels: " + bestEffectiveStats.Summary + ". " : "");
                ReportFailure(label + ": " + reason + (lastError == null ? "" : " Last image error: " + lastError), isRequired);
            }
            else
            {
                progress?.Report("Wavelength visibility passed: " + label + "; XML and preview levels have visible signal.");
            }
        }
        if (failures.Count > 0)
        {
            // Thrown only after every channel has been checked, so optional-channel warnings are
            // already reported. The invariant format renders 1.0 as "1.0".
            throw new InvalidOperationException(
                "Wavelength visibility check failed before preview: " + string.Join(" ", failures) +
                FormattableString.Invariant($" At least one sampled field must have {1.0:0.0}% of pixels above {PreviewVisibilityFloor}/255, visible contrast, and not be almost entirely white. ") +
                "Review the wavelength montage and re-level with create-wavelength-settings, or choose a known populated previewField if these fields are empty or unusually sparse. The settings JSON can override XML levels; update those levels too if only the preview/settings JSON check failed. No levels were changed automatically.");
        }
    }

    /// <summary>
    /// Marked unsafe because it passes the decoded image's raw 16-bit pixel pointer to the
    /// histogram routine. The histogram is computed before the using declaration disposes the
    /// image, so the pointer stays valid.
    /// </summary>
    private static unsafe uint[] ReadPreviewHistogram(XDCE_Image image)
    {
        var path = DrawingUtils.AdjustImagePath(image);
        using var gray = CoreImageLoader.CoreLogic.DecodeToGray16(new FileInfo(path));
        return CoreImageLoader.CoreLogicMath.Compute16BitGrayscaleHistogram(
            (ushort*)gray.DataPointer, gray.Width, gray.Height);
    }

    /// <summary>
    /// Works in two phases. Without a class, it only returns the annotated-raft total and the
    /// per-class counts, sorted from largest count down. With a class, it also asks the service for
    /// a class-restricted, randomized preview at 96 wells and renders a thumbnail montage. The seed
    /// is generated when none is given and echoed back, so create can repeat the same order.
    /// </summary>
    public object PreviewPickPlate(
        IReadOnlyList<string> plateSpecs,
        string? className,
        bool includePicked,
        int? randomSeed,
        string? outputFolder,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The assistant conversation drives this tool: it lists the real classes for the chosen
        // plates (question 2), re-runs preview with the chosen class to render a montage (the Pick
        // Plate sanity check), offers ~8 sample thumbnails (1), then asks randomize (3) and
        // include-already-picked (4) before create.
        cancellationToken.ThrowIfCancellationRequested();
        var folders = ResolvePickPlateFolders(plateSpecs);
        progress?.Report($"Loaded {folders.Count} plate(s): {string.Join(", ", folders.Select(PickPlatePlateId))}.");

        // Random.Next(1, int.MaxValue) returns a seed between 1 and int.MaxValue - 1, never 0.
        int seed = randomSeed ?? new Random().Next(1, int.MaxValue);
        var allAnnotatedQuery = _annotationCheck.Query(folders, int.MaxValue, 0, new AnnotationFilter
        {
            IncludePicked = includePicked
        });

        object? montage = null;
        string? montagePath = null;
        if (!string.IsNullOrWhiteSpace(className))
        {
            // The preview always randomizes with the shared seed, whatever the later randomize
            // answer will be.
            var clsPreview = _annotationCheck.PreviewPickPlate(new PickPlateRequest(
                folders,
                new AnnotationFilter
                {
                    Classes = new[] { className.Trim() },
                    Randomize = true,
                    RandomSeed = seed
                },
                includePicked,
                96,
                NullablePickPlatePath(outputFolder)));
            progress?.Report($"Class '{className}': {clsPreview.EligibleRafts} raft(s) eligible for {clsPreview.PickPlateName}.");
            // The path is an empty string when no eligible record could be rendered.
            montagePath = BuildClassThumbnailMontage(folders, clsPreview.Records, className.Trim(), progress, cancellationToken);
            montage = new
            {
                className = className.Trim(),
                eligibleRafts = clsPreview.EligibleRafts,
                wellsPerPlate = clsPreview.WellsPerPlate,
                pickPlate = clsPreview.PickPlateName,
                cmsPlateMap = clsPreview.CmsPlateMapPaths.FirstOrDefault() ?? "",
                prepMap = clsPreview.PrepMapPath,
                outputFolder = clsPreview.OutputFolder,
                displayImage = montagePath
            };
        }

        // Questions 3 and 4 are asked by the assistant in the conversation (they drive create);
        // seed and includePicked here are echoed back so the conversation can answer them.
        return new
        {
            mode = "pick-plate-preview",
            plates = folders.Select(PickPlatePlateId).ToArray(),
            allAnnotatedRafts = allAnnotatedQuery.TotalFound,
            classes = allAnnotatedQuery.Classes
                .OrderByDescending(c => c.Count)
                .Select(c => new { name = c.Name, count = c.Count })
                .ToArray(),
            includePicked,
            randomSeed = seed,
            preview = montage,
            questions = BuildPickPlateQuestions(className),
            nextStep = string.IsNullOrWhiteSpace(className)
                ? "Ask the user which class to pick (question 2), then call pick_plate_preview again WITH that class to render the sanity montage."
                : "Show the montage, then ask questions 3 (randomize) and 4 (include already-picked). When the user approves, call pick_plate_create with the same plates, class and randomSeed."
        };
    }

    /// <summary>
    /// A blank class clears the class filter, so all classes are included. A wellsPerPlate of zero
    /// or less becomes 96. Blank output folders and a blank name become null, leaving the choice to
    /// the service. The returned seed lets the same randomized run be reproduced.
    /// </summary>
    public object MakePickPlateFromAnnotations(
        IReadOnlyList<string> plateSpecs,
        string? className,
        bool randomize,
        int? randomSeed,
        bool includePicked,
        int wellsPerPlate,
        string? outputFolder,
        string? cmsMachineCopyFolder,
        string? pickPlateName,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var folders = ResolvePickPlateFolders(plateSpecs);

        // Unset seed => random per run (set randomSeed to reproduce a run).
        int seed = randomSeed ?? new Random().Next(1, int.MaxValue);
        var filter = new AnnotationFilter
        {
            Classes = string.IsNullOrWhiteSpace(className) ? null : new[] { className.Trim() },
            Randomize = randomize,
            RandomSeed = seed
        };

        if (progress != null)
            progress.Report($"Creating pick plate from {folders.Count} plate(s); class={(string.IsNullOrWhiteSpace(className) ? "(all)" : className)}, " +
                            $"randomize={randomize} (seed {seed}), includePicked={includePicked}.");

        var result = _annotationCheck.MakePickPlate(new PickPlateRequest(
            folders,
            filter,
            includePicked,
            wellsPerPlate <= 0 ? 96 : wellsPerPlate,
            NullablePickPlatePath(outputFolder),
            NullablePickPlatePath(cmsMachineCopyFolder),
            string.IsNullOrWhiteSpace(pickPlateName) ? null : pickPlateName.Trim()));
        if (progress != null)
            progress.Report($"Wrote {result.PickPlateName}: {result.RaftsWritten} raft(s), {result.XmlFilesSaved} annotation file(s) tagged picked.");

        return new
        {
            mode = "pick-plate-create",
            pickPlateName = result.PickPlateName,
            raftsWritten = result.RaftsWritten,
            annotationFilesTaggedPicked = result.XmlFilesSaved,
            cmsPlateMaps = result.CmsPlateMapPaths,
            cmsMachineCopies = result.CmsMachineCopyPaths,
            prepMapPath = result.PrepMapPath,
            outputFolder = result.OutputFolder,
            className = string.IsNullOrWhiteSpace(className) ? null : className.Trim(),
            randomize,
            randomSeed = seed,
            includePicked,
            report = result.Report
        };
    }

    /// <summary>
    /// The indices match the question numbers used in the nextStep text of PreviewPickPlate.
    /// </summary>
    private static IReadOnlyList<object> BuildPickPlateQuestions(string? className)
        => new object[]
        {
            new { index = 1, question = "Which plates? (the 'plates' argument — a folder, a parent folder, or a name prefix such as I:\\IDS\\FIW138)", required = true },
            new { index = 2, question = "Restrict the pick list to a single class? Offer the 'classes' list (with counts); the user may also pick all classes.", required = !string.IsNullOrWhiteSpace(className) },
            new { index = 3, question = "Randomize raft order before export? (yes shuffles which raft lands in which well; no keeps class-ranked order)", required = false },
            new { index = 4, question = "Include rafts already marked as picked? (default no — usually you want fresh rafts; yes deliberately re-picks)", required = false }
        };

    /// <summary>
    /// Pick Plate sanity montage: renders up to 8 sample thumbnails for the chosen class and tiles
    /// them, up to four per row, into one PNG the assistant embeds in conversation.
    /// </summary>
    private string BuildClassThumbnailMontage(
        IReadOnlyList<INCELL_Folder> folders,
        IReadOnlyList<AnnotationCheckSourceRecord> eligible,
        string className,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // An empty string means no montage, and PreviewPickPlate passes it through as
        // displayImage.
        if (eligible == null || eligible.Count == 0) return "";
        // At most 8 records are taken, spread evenly over the eligible list.
        var sample = SampleSpread(eligible, 8);
        var wvDisplay = ResolveDisplayParams(folders);
        var rendered = _annotationCheck.RenderRecords(sample, wvDisplay, PickPlateThumbnailCell,
            cancellationToken);

        var cells = new List<Mat>();
        try
        {
            foreach (var record in rendered)
            {
                // Records without a rendered buffer are skipped, so the montage can hold fewer
                // than the sampled count.
                if (record.PreviewBuffer == null) continue;
                Mat scaled;
                // The original is disposed right after resizing. The scaled Mat is owned by the
                // cells list and disposed in the finally block.
                using (var original = ImageBufferToBgrMat(record.PreviewBuffer))
                    scaled = WavelengthSettingsBuilder.ResizeToFitCanvas(original, PickPlateThumbnailCell, PickPlateThumbnailCell);
                var caption = $"{record.Folder?.PlateID} {record.Raft.WellLabel} s{record.Raft.FOV}".Trim();
                // Draws a filled black caption band 18 pixels high starting at y = 150 across the
                // full cell width, then writes the caption in white with its baseline at y = 163.
                Cv2.Rectangle(scaled, new OpenCvSharp.Rect(0, 150, PickPlateThumbnailCell, 18), Scalar.Black, -1);
                Cv2.PutText(scaled, caption, new OpenCvSharp.Point(4, 163), HersheyFonts.HersheySimplex, 0.38, Scalar.White, 1, LineTypes.AntiAlias);
                cells.Add(scaled);
            }
            if (cells.Count == 0) return "";

            // There are up to four columns and as many rows as needed. For example, 6 cells give 4
            // columns and (6 + 3) / 4 = 2 rows. Unused slots keep the dark gray background value
            // 28.
            int columns = Math.Min(4, cells.Count);
            int rows = (cells.Count + columns - 1) / columns;
            using var montage = new Mat(new OpenCvSharp.Size(columns * PickPlateThumbnailCell, rows * PickPlateThumbnailCell),
                MatType.CV_8UC3, Scalar.All(28));
            for (int i = 0; i < cells.Count; i++)
            {
                int row = i / columns;
                int col = i % columns;
                // The tile is a region view into the montage, so CopyTo writes montage pixels in
                // place. OpenCV reallocates a destination whose size or type differs, so each cell
                // must match the tile exactly.
                using var tile = montage[new OpenCvSharp.Rect(col * PickPlateThumbnailCell, row * PickPlateThumbnailCell, PickPlateThumbnailCell, PickPlateThumbnailCell)];
                cells[i].CopyTo(tile);
            }
            var dir = ResolvePickPlateThumbnailDir(folders, className);
            Directory.CreateDirectory(dir);
            // The fixed file name means a later preview for the same class overwrites the earlier
            // montage.
            var path = Path.Combine(dir, "class_thumbnails.png");
            Cv2.ImWrite(path, montage);
            progress?.Report($"Rendered {cells.Count} sanity thumbnail(s) for class '{className}': {path}");
            return path;
        }
        finally
        {
            // Every scaled cell is disposed even on an early return or an exception.
            foreach (var cell in cells) cell.Dispose();
        }
    }

    /// <summary>
    /// When there are more records than requested, it picks indices i * n / count, computed in long
    /// to avoid overflow. For n = 20 and count = 8, that gives 0, 2, 5, 7, 10, 12, 15 and 17.
    /// Otherwise it returns a copy of the whole list.
    /// </summary>
    private static List<AnnotationCheckSourceRecord> SampleSpread(IReadOnlyList<AnnotationCheckSourceRecord> source, int count)
    {
        if (source.Count <= count)
            return source.ToList();
        var picked = new List<AnnotationCheckSourceRecord>(count);
        for (int i = 0; i < count; i++)
            picked.Add(source[(int)((long)i * source.Count / count)]);
        return picked;
    }

    private static IReadOnlyList<INCELL_Folder> ResolvePickPlateFolders(IReadOnlyList<string> plateSpecs)
    {
        var paths = ResolvePlateFolderPaths(plateSpecs, HasPlateMetadata);
        // Throws when no spec matched a folder with metadata, listing the specs as given.
        if (paths.Count == 0)
            throw new DirectoryNotFoundException("No plate folders with XDCE/JDCE metadata matched: " + string.Join(", ", plateSpecs ?? Array.Empty<string>()));
        return LoadMetadataFolders(paths);
    }

    /// <summary>
    /// Each spec string may hold several specs separated by newlines or semicolons. Each piece is
    /// trimmed of whitespace and quotes, and a trailing carriage return is removed by the trim.
    /// Paths are de-duplicated ignoring case and sorted ignoring case, so the result does not
    /// depend on input order. An empty or null spec list throws ArgumentException.
    /// </summary>
    internal static IReadOnlyList<string> ResolvePlateFolderPaths(
        IReadOnlyList<string> plateSpecs,
        Func<string, bool> isPlateFolder)
    {
        if (plateSpecs == null || plateSpecs.Count == 0)
            throw new ArgumentException("Provide at least one plate folder, parent folder, or name prefix.");
        var paths = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in plateSpecs.SelectMany(s => (s ?? "").Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)))
        {
            var spec = raw.Trim().Trim('"');
            if (spec.Length == 0) continue;
            foreach (var path in ExpandPlateSpec(spec, isPlateFolder))
                if (seen.Add(path)) paths.Add(path);
        }
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        return paths;
    }

    /// <summary>
    /// An existing directory expands to its direct child plate folders. It yields itself only when
    /// it has no such children and passes the plate test itself. Any other spec is read as a parent
    /// folder plus a name prefix, so "I:\IDS\FIW138" yields the plate folders in I:\IDS whose names
    /// start with FIW138. A spec that GetFullPath rejects yields nothing.
    /// </summary>
    private static IEnumerable<string> ExpandPlateSpec(string spec, Func<string, bool> isPlateFolder)
    {
        string full;
        try { full = Path.GetFullPath(spec); } catch { yield break; }

        if (Directory.Exists(full))
        {
            var subs = Directory.EnumerateDirectories(full).Where(isPlateFolder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            if (subs.Count > 0) { foreach (var s in subs) yield return s; }
            else if (isPlateFolder(full)) yield return full; // a plate folder given directly
            yield break;
        }

        // Not a folder: treat the last segment as a (case-insensitive) name prefix inside its parent.
        var parent = Path.GetDirectoryName(full);
        var prefix = Path.GetFileName(full);
        // A root path, a missing parent or an empty last segment yields nothing rather than
        // throwing.
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent) || string.IsNullOrEmpty(prefix))
            yield break;
        foreach (var d in Directory.EnumerateDirectories(parent)
                     .Where(d => Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                     .Where(isPlateFolder)
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            yield return d;
    }

    private static bool HasPlateMetadata(string directory)
    {
        // Any exception from the metadata lookup counts as not a plate, so unreadable directories
        // are skipped.
        try { return XDCE.GetXDCEPaths(directory, INCELL_Helper.Recurse_Seg, null, false).Any(); }
        catch { return false; }
    }

    private static string ResolvePickPlateThumbnailDir(IReadOnlyList<INCELL_Folder> folders, string className)
    {
        // The output root is based on the first folder, with the temp directory as the fallback
        // when there are no folders. An empty sanitized class name becomes "class".
        var root = folders.Count > 0 ? ResolveDefaultOutputRoot(folders[0]) : Path.GetTempPath();
        var safeClass = SanitizePickPlateName(className);
        return Path.Combine(root, "PickPlatePreview", string.IsNullOrWhiteSpace(safeClass) ? "class" : safeClass);
    }

    private static string SanitizePickPlateName(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes '_', so "Live/Dead" becomes "Live_Dead". A
        // null value becomes an empty string.
        return new string((value ?? "").Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray());
    }

    private static string PickPlatePlateId(INCELL_Folder folder)
        => string.IsNullOrWhiteSpace(folder.PlateID) ? DerivePlateId(folder.FullPath ?? "plate") : folder.PlateID!;

    private static string? NullablePickPlatePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : NormalizePath(path!);
}
