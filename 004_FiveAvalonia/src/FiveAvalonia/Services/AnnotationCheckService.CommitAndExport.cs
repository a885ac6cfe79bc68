/*
 * Commits edited annotations back to ImageCheck XML, exports annotation crop images with an audit
 * TSV, and builds pick plates. Commit and export both apply edits to the in-memory ImageCheck
 * point lists first, collect each changed well group once, then save each group's default XML into
 * the folder path it resolves. BuildRecordKey produces the string identity that links pending
 * edits, edited-annotation lookups, pick-plate points and commit results. MakePickPlate and
 * PreviewPickPlate both start from PreparePickPlateWork; only MakePickPlate writes files and tags
 * points as picked. ClassifyAndFilterRafts switches to a parallel loop above a size threshold and
 * keeps input order in both paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FIVE;
using FIVE.Geometry;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using DORNEVIA;
using FiveAvalonia;
using FuzzySharp;
using CvRect = OpenCvSharp.Rect;

namespace FiveAvalonia.Services;

/// <summary>
/// FIVE UI orchestration service boundary.
/// Keeps engine calls out of individual ViewModels/Views where possible.
/// </summary>
public sealed partial class AnnotationCheckService
{
    /// <summary>
    /// Works in two passes: it applies every changed item to its group in memory, then saves each
    /// collected group once, so several edits in one well produce a single XML write. Only keys
    /// whose group saved are returned as successful; failures are counted per edit, not per file.
    /// Example: three edits in well A and one in well B, where B's save throws, gives 3 committed,
    /// 1 file saved and 1 failure.
    /// </summary>
    public AnnotationCommitResult CommitAnnotationEdits(IReadOnlyList<AnnotationSaveItem> items)
    {
        if (items == null || items.Count == 0)
        {
            return new AnnotationCommitResult(0, 0, 0, Array.Empty<string>(), "No annotation edits are waiting to be committed.");
        }

        int saveFailures = 0;
        var changedGroups = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        var changedKeys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var saveMessages = new List<string>();
        var successfulKeys = new List<string>();

        foreach (var item in items)
        {
            // Both values are normalized and compared case-insensitively, so an item flagged as
            // changed but set back to its original text, even in different case, is skipped.
            string currentAnnotation = NormalizeAnnotation(item.CurrentAnnotation);
            string originalAnnotation = NormalizeAnnotation(item.Record.OriginalAnnotation);
            bool annotationChanged = item.Changed
                && !string.Equals(currentAnnotation, originalAnnotation, StringComparison.OrdinalIgnoreCase);
            // A scope edit counts only when it is flagged and the chosen scope differs from the
            // raft's current scope.
            bool scopeChanged = item.ScopeChanged
                && item.CurrentScope != item.Record.Raft.Scope;
            if (!annotationChanged
                && !scopeChanged)
            {
                continue;
            }

            string note = NormalizeNote(item.Record.Note);
            // A false return or a null group counts as one failure, and the item's key never
            // reaches successfulKeys, so the caller still sees it as pending.
            if (!TryApplyAnnotationEdit(
				    item.Record,
				    currentAnnotation,
				    note,
				    item.CurrentScope,
				    annotationChanged,
				    scopeChanged,
				    out XDCE_ImageGroup? changedGroup)
                || changedGroup == null)
            {
                saveFailures++;
                continue;
            }

            // Items that resolve to the same folder, plate and group name collapse to one entry
            // here, which is what limits the save pass to one write per group.
            string groupKey = item.Record.Folder.FullPath + "|" + item.Record.Folder.PlateID + "|" + changedGroup.NameAtLevel;
            changedGroups[groupKey] = changedGroup;
            if (!changedKeys.TryGetValue(groupKey, out var keysInGroup))
            {
                keysInGroup = new List<string>();
                changedKeys[groupKey] = keysInGroup;
            }
            // The record key is stored under its group so a later save success or failure can be
            // credited to every edit in that group.
            keysInGroup.Add(BuildRecordKey(item.Record));
		}

        int savedFiles = 0;
        foreach (var (groupKey, group) in changedGroups)
        {
            // AdjustedPath takes precedence over FullPath, the same order the export and
            // pick-plate saves use.
            string? freshParentFolder = group.ParentFolder?.AdjustedPath ?? group.ParentFolder?.FullPath ?? "";
            string folderPath = freshParentFolder ?? "";
            if (string.IsNullOrWhiteSpace(folderPath) || group.ImageCheck_PointsList == null)
            {
                // With no folder or no point list, every edit collected for this group fails
                // together.
                saveFailures += changedKeys[groupKey].Count;
                saveMessages.Add($"{group.NameAtLevel}: no writable ImageCheck folder was available");
                continue;
            }

            try
            {
                // Always use the default ImageCheck XML name. Never touch PlateMap / BridgeMap files.
                group.ImageCheck_PointsList.SaveDefault(folderPath);
                savedFiles++;
                successfulKeys.AddRange(changedKeys[groupKey]);
            }
            catch (Exception ex)
            {
                // One group's save exception is caught and reported with its name, so the
                // remaining groups are still saved.
                saveFailures += changedKeys[groupKey].Count;
                saveMessages.Add($"{group.NameAtLevel}: {ex.Message}");
            }
        }

        int committedEdits = successfulKeys.Count;
        string message = $"Committed {committedEdits} annotation edit(s) to {savedFiles} ImageCheck XML file(s).";
        if (saveFailures > 0)
        {
            message += Environment.NewLine + $"Kept {saveFailures} edit(s) pending because their source annotation could not be found or its XML could not be saved.";
        }

        if (saveMessages.Count > 0)
        {
            message += Environment.NewLine + "Save issue(s): " + string.Join("; ", saveMessages);
        }

        return new AnnotationCommitResult(committedEdits, savedFiles, saveFailures, successfulKeys, message);
    }

    /// <summary>
    /// Both overloads feed the same three values into the core builder, so a rendered record and
    /// its source record produce identical keys.
    /// </summary>
    public static string BuildRecordKey(AnnotationCheckRecord record) =>
        BuildRecordKey(record.Folder, record.Raft, record.ModelName);

    public static string BuildRecordKey(AnnotationCheckSourceRecord record) =>
        BuildRecordKey(record.Folder, record.Raft, record.ModelName);

    /// <summary>
    /// Joins plate, well, FOV, an identity part, scope and model name with "|". The raft's PlateID
    /// wins over the folder's. The identity part is "object:" plus ObjectID when one is set;
    /// otherwise it is the click position when valid, optionally prefixed by "raft:ID@"; otherwise
    /// it is the bare RaftID. Example: no ObjectID, RaftID "R12" and a click at 0.25, 0.5 gives
    /// "raft:R12@px:0.25,0.5".
    /// </summary>
    public static string BuildRecordKey(INCELL_Folder folder, RaftInfoS raft, string modelName)
    {
        // Include the clicked pixel position whenever one exists. RAFT_ID plus well/FOV is not a
        // complete identity for annotation checking, because rescans and multiple clicks from the same
        // folder can retain comparable IDs while their spatial origin/frame context changes.
        // Keep this key independent of the current raft geometry: edit tracking usually starts before
        // a classifier call or manual update that could change the raft rectangle.
        ReadOnlySpan<string> parts =
        [
            raft.PlateID ?? folder?.PlateID ?? "",
            raft.WellLabel ?? "",
            raft.FOV ?? "",
            string.IsNullOrWhiteSpace(raft.ObjectID)
                ? (HasSavedClickPosition(raft)
                    ? (string.IsNullOrWhiteSpace(raft.RaftID) ? "" : "raft:" + raft.RaftID + "@")
                      + "px:" + raft.PixelX_Fraction.ToString("0.#####", CultureInfo.InvariantCulture)
                      + "," + raft.PixelY_Fraction.ToString("0.#####", CultureInfo.InvariantCulture)
                    : (raft.RaftID ?? ""))
                : "object:" + raft.ObjectID,
            raft.Scope.ToString(),
            modelName ?? ""
        ];
        // When a valid region exists, its identity is appended together with the raw click
        // fractions in round-trip format. Two clicks that round to the same five decimals still
        // get different keys, and this suffix is added whether or not the click passed
        // HasSavedClickPosition.
        return string.Join("|", parts) + (raft.Region?.IsValid == true
            ? "|region:" + raft.Region.IdentityKey + FormattableString.Invariant($"@{raft.PixelX_Fraction:R},{raft.PixelY_Fraction:R}")
            : "");
    }

    /// <summary>
    /// Both fractions must be finite and inside the inclusive range 0 to 1. NaN or out-of-range
    /// values count as no saved click, so the key falls back to the RaftID.
    /// </summary>
    internal static bool HasSavedClickPosition(RaftInfoS raft) =>
        float.IsFinite(raft.PixelX_Fraction)
        && float.IsFinite(raft.PixelY_Fraction)
        && raft.PixelX_Fraction >= 0f
        && raft.PixelX_Fraction <= 1f
        && raft.PixelY_Fraction >= 0f
        && raft.PixelY_Fraction <= 1f;

    /// <summary>
    /// An explicit Origin decides the result directly; any other Origin value falls back to the
    /// legacy guess from the model name and note.
    /// </summary>
    internal static bool IsManualAnnotation(RaftInfoS raft) =>
        raft.Origin switch
        {
            AnnotationOrigin.Model => false,
            AnnotationOrigin.ManualNew or AnnotationOrigin.ManualOverride => true,
            _ => IsManualAnnotationLegacy(raft.ModelName, raft.Note),
        };

    /// <summary>
    /// Returns the records that pass the filter plus a picked count. The count is taken before any
    /// filtering, so it covers every input raft, including ones the filter drops. Inputs smaller
    /// than ParallelClassificationThreshold are processed sequentially.
    /// </summary>
    private ClassifiedAnnotationQuery ClassifyAndFilterRafts(
        IReadOnlyList<(INCELL_Folder Folder, RaftInfoS Raft)> rafts,
        CompiledAnnotationFilter compiled,
        bool includePicked)
    {
        if (rafts.Count == 0)
            return new ClassifiedAnnotationQuery(new(), 0);

        if (rafts.Count < ParallelClassificationThreshold)
        {
            var records = new List<(INCELL_Folder, RaftInfoS, bool)>(rafts.Count);
            int picked = 0;
            foreach (var (folder, raft) in rafts)
            {
                bool isPicked = IsPickedSource(folder, raft);
                if (isPicked)
                    picked++;
                if (!compiled.Matches(folder, raft))
                    continue;
                if (!MeetsMinimumRaftVisibility(folder, raft, compiled.MinimumRaftVisiblePercent))
                    continue;
                if (!includePicked && isPicked)
                    continue;
                records.Add((folder, raft, isPicked));
            }
            return new ClassifiedAnnotationQuery(records, picked);
        }

        // Each worker writes only its own slot i and include flag. The later compaction therefore
        // yields the same input order as the sequential path, without locking the list.
        var recordsByIndex = new (INCELL_Folder Folder, RaftInfoS Raft, bool IsPickedSource)[rafts.Count];
        var include = new bool[rafts.Count];
        int parallelPickedCount = 0;
        var options = new ParallelOptions
        {
            // Metadata filters and visibility checks run on the shared CPU budget, capped at 32 workers.
            MaxDegreeOfParallelism = Math.Clamp(CpuBudget.RecommendedComputeWorkers, 1, 32),
        };
        Parallel.For(0, rafts.Count, options, i =>
        {
            var (folder, raft) = rafts[i];
            bool isPicked = IsPickedSource(folder, raft);
            // The counter is shared by all workers, so a plain increment could lose counts.
            if (isPicked)
                Interlocked.Increment(ref parallelPickedCount);
            if (!compiled.Matches(folder, raft)
                || !MeetsMinimumRaftVisibility(folder, raft, compiled.MinimumRaftVisiblePercent)
                || (!includePicked && isPicked))
            {
                return;
            }

            recordsByIndex[i] = (folder, raft, isPicked);
            include[i] = true;
        });

        // Walks the slots in index order and keeps only the flagged ones.
        var filtered = new List<(INCELL_Folder, RaftInfoS, bool)>(rafts.Count);
        for (int i = 0; i < recordsByIndex.Length; i++)
        {
            if (include[i])
                filtered.Add(recordsByIndex[i]);
        }
        return new ClassifiedAnnotationQuery(filtered, parallelPickedCount);
    }

    /// <summary>
    /// Drops a raft only when its visibility can be measured and falls short. A minimum of 0 or
    /// less, an unresolved point, image, size or geometry, and any exception all return true.
    /// Example: a minimum of 60 against a visible fraction of 0.55 compares 0.55 with 0.6 and
    /// excludes the raft.
    /// </summary>
    private bool MeetsMinimumRaftVisibility(INCELL_Folder folder, RaftInfoS raft, int minimumPercent)
    {
        if (minimumPercent <= 0) return true;
        try
        {
            if (!TryResolveExistingPoint(BuildSourceRecord(folder, raft, false), out var point, out var well)
                || point == null || well == null)
                return true;
            var image = FindVisibilityImage(well, point);
            int width = image?.Parent?.ImageWidth_in_Pixels ?? 0;
            int height = image?.Parent?.ImageHeight_in_Pixels ?? 0;
            // A width or height of 1 or less is treated as unknown, so the raft is kept rather
            // than measured.
            if (image == null || width <= 1 || height <= 1)
                return true;
            var calibration = ResolveCalibrationSnapshot(well);
            if (!TryResolveRaftGeometry(well, image, point, calibration, out var geometry)
                || geometry == null
                || !TryGetProjectedRaftBounds(image, geometry, new SizeF(width, height), out var projectedBounds))
                return true;
            // The percent is converted to a fraction so it can be compared with VisibleFraction's
            // result.
            return VisibleFraction(projectedBounds, width, height) >= minimumPercent / 100d;
        }
        catch { return true; }
    }

    /// <summary>
    /// Tries four lookups in order: the field for this FOV at the requested timepoint, any image
    /// with that FOV and timepoint, the field at timepoint 1, and finally any image with that FOV.
    /// </summary>
    private static XDCE_Image? FindVisibilityImage(XDCE_ImageGroup well, ImageCheck_Point point)
    {
        int requestedTimepoint = point.TimePointForExport;
        return well.GetField(point.FOV, 0, requestedTimepoint)
            ?? well.Images?.FirstOrDefault(image => image.FOV == point.FOV && image.TimeSeriesOrder == requestedTimepoint)
            ?? well.GetField(point.FOV, 0, 1)
            ?? well.Images?.FirstOrDefault(image => image.FOV == point.FOV);
    }

    /// <summary>
    /// A GeneratedBy value in the note decides first: it is manual when it contains "manual" or
    /// "user". Without one, an empty model name counts as manual. Any other model name is manual
    /// unless it contains CNN, ONNX or SEG, ignoring case.
    /// </summary>
    private static bool IsManualAnnotationLegacy(string modelName, string note)
    {
        string generatedBy = ExtractGeneratedBy(note);
        if (!string.IsNullOrWhiteSpace(generatedBy))
        {
            return generatedBy.Contains("manual", StringComparison.OrdinalIgnoreCase)
                || generatedBy.Contains("user", StringComparison.OrdinalIgnoreCase);
        }

        if (string.IsNullOrWhiteSpace(modelName))
        {
            return true;
        }

        return !modelName.Contains("CNN", StringComparison.OrdinalIgnoreCase)
               && !modelName.Contains("ONNX", StringComparison.OrdinalIgnoreCase)
               && !modelName.Contains("SEG", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the trimmed text after the first "GeneratedBy=" up to the next '|' or the end of the
    /// note. Example: "a|GeneratedBy= Manual |b" gives "Manual".
    /// </summary>
    private static string ExtractGeneratedBy(string note)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            return "";
        }

        int idx = note.IndexOf("GeneratedBy=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return "";
        }

        idx += "GeneratedBy=".Length;
        int end = note.IndexOf('|', idx);
        return (end >= 0 ? note[idx..end] : note[idx..]).Trim();
    }

    /// <summary>
    /// Walks the sources in their given order, adding a TSV row for each, queuing crops and
    /// applying changed annotations in memory. It then renders the queued crops in sorted batches,
    /// optionally saves the changed groups, and writes the TSV last. Cancellation throws from
    /// ThrowIfCancellationRequested, so a cancelled export leaves no report.
    /// </summary>
    public AnnotationSaveResult ExportAnnotations(AnnotationExportRequest request)
    {
        IReadOnlyList<AnnotationCheckSourceRecord> sources = request.Sources ?? Array.Empty<AnnotationCheckSourceRecord>();
        if (sources.Count == 0)
        {
            return new AnnotationSaveResult(0, 0, 0, request.OutputFolder, "No annotations matched the current filter.");
        }

        // A blank output folder falls back to a "ReSave" subfolder of the platform default folder.
        string outputFolder = string.IsNullOrWhiteSpace(request.OutputFolder)
            ? Path.Combine(Store_Validation_Parameters.GetPlatformDefaultFolder(), "ReSave")
            : request.OutputFolder.Trim();
        Directory.CreateDirectory(outputFolder);

        int cropSize = NormalizeCropSize(request.CropSize);
        int exportedCropCount = 0;
        int changedAnnotationCount = 0;
        var changedWells = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        var usedFilenameKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pendingExports = new List<PendingAnnotationImageExport>();

        // Preserve exact source order in the audit TSV. Only crop images are grouped by
        // annotation name; grouping the report rows made it difficult to follow the checker's filtered order.
        var reportRows = new List<string>
        {
            "PlateID\tWellLabel\tFOV\tRaftID\tModelName\tNew Annotation\tOriginal Annotation\tDetails"
        };

        for (int i = 0; i < sources.Count; i++)
        {
            request.CancellationToken.ThrowIfCancellationRequested();

            var sourceRecord = sources[i];
            string key = BuildRecordKey(sourceRecord);
            // The edited value is looked up by record key. When no edit exists, the original is
            // used, and the record then counts as unchanged.
            string currentAnnotation = request.EditedAnnotations != null
                && request.EditedAnnotations.TryGetValue(key, out string? editedValue)
                ? NormalizeAnnotation(editedValue)
                : NormalizeAnnotation(sourceRecord.OriginalAnnotation);
            string orgAnnotation = NormalizeAnnotation(sourceRecord.OriginalAnnotation);
            string note = NormalizeNote(sourceRecord.Note);

            reportRows.Add($"{sourceRecord.Raft.PlateID}\t{sourceRecord.Raft.WellLabel}\t{sourceRecord.Raft.FOV}\t{sourceRecord.Raft.RaftID}\t{sourceRecord.ModelName}\t{currentAnnotation}\t{orgAnnotation}\t{note}");

            bool isManual = IsManualAnnotation(sourceRecord.Raft);
            bool annotationChanged = !string.Equals(currentAnnotation, orgAnnotation, StringComparison.OrdinalIgnoreCase);
            // The manual option takes manual records and any changed record, including a changed
            // model annotation. The automated option takes only unchanged model records. With both
            // options set, every record is queued.
            if ((request.ExportManualImages && (isManual || annotationChanged)) || (request.ExportAutomatedImages && !isManual && !annotationChanged))
            {
                pendingExports.Add(new PendingAnnotationImageExport(sourceRecord, currentAnnotation));
            }

            if (annotationChanged)
            {
                changedAnnotationCount++;
                if (TryApplyAnnotationChange(sourceRecord, currentAnnotation, note, out XDCE_ImageGroup? group))
                {
                    if (group != null)
                    {
                        // This key only deduplicates groups within this export, so each changed
                        // group is saved once.
                        string wKey = sourceRecord.Folder.FullPath + "|" + sourceRecord.Folder.PlateID + "." + group.NameAtLevel;
                        changedWells[wKey] = group;
                    }
                }
            }

            // (i + 1) & 511 is zero at 512, 1024 and so on, so progress is reported every 512
            // sources.
            if (((i + 1) & 511) == 0)
                request.Progress?.Report($"Prepared {i + 1}/{sources.Count} annotation(s)...");
        }

        IReadOnlyList<PendingAnnotationImageExport> orderedExports = pendingExports
            .OrderBy(x => x.Source.Folder.PlateID, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Source.Raft.WellLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => TryParseFovOneBased(x.Source.Raft.FOV, out int value) ? value : int.MaxValue)
            .ThenBy(x => x.Source.Raft.RaftID, StringComparer.OrdinalIgnoreCase)
            .ToList();
        request.Progress?.Report($"Prepared {sources.Count} annotation(s); exporting {orderedExports.Count} crop image(s)...");

        // Rendering in batches of 256 keeps only one batch of rendered bitmaps alive at a time,
        // because each batch is written before the next one is rendered.
        const int renderMemoryBatchSize = 256;
        for (int offset = 0; offset < orderedExports.Count; offset += renderMemoryBatchSize)
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<PendingAnnotationImageExport> currentPending = orderedExports
                .Skip(offset)
                .Take(renderMemoryBatchSize)
                .ToArray();
            // Example: with 600 crops, the second batch has offset 256 and count 256, giving 512 *
            // 100 / 600 = 85.3%.
            double renderedPercent = (offset + currentPending.Count) * 100d / orderedExports.Count;
            request.Progress?.Report($"Rendering crop image(s) {offset + 1}-{offset + currentPending.Count} of {orderedExports.Count} ({renderedPercent:0.0}% Completed)...");

            AnnotationCheckSourceRecord[] renderSources = currentPending.Select(x => x.Source).ToArray();
            IReadOnlyList<AnnotationCheckRecord> currentRendered = RenderRecords(
                renderSources,
                request.DisplayParams,
                cropSize,
                request.CancellationToken,
                includePreview: false,
                squareOnly: request.SquareOnly,
                rotationDegrees: request.RotationDegrees);

            // Rendered records are paired with pending entries by position, so the destination
            // folder comes from the pending entry's annotation at the same index.
            for (int renderedIndex = 0; renderedIndex < currentRendered.Count; renderedIndex++)
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                var rec = currentRendered[renderedIndex];
                string currentAnnotation = currentPending[renderedIndex].CurrentAnnotation;
                // By default each annotation gets its own sanitized subfolder; single-folder mode
                // puts every crop into "Annotations".
                string destFolder = request.ExportSingleFolder
                    ? Path.Combine(outputFolder, "Annotations")
                    : Path.Combine(outputFolder, SanitizePathPart(currentAnnotation));

                Directory.CreateDirectory(destFolder);
                // The used-name set is shared across all batches, so file names stay unique for
                // the whole export, not just within one batch.
                File.WriteAllBytes(BuildUniqueExportImagePath(destFolder, rec, usedFilenameKeys), rec.ExportBmp);
                exportedCropCount++;
            }
            request.Progress?.Report($"Exported {exportedCropCount}/{orderedExports.Count} annotation crop(s) ({exportedCropCount * 100.0 / orderedExports.Count:0.0}% Completed)...");
        }

        int savedXmlCount = 0;
        // Without SaveBackAnnotations, the in-memory changes are not written here and the XML
        // count stays 0.
        if (request.SaveBackAnnotations)
        {
            foreach (var group in changedWells.Values)
            {
                // Refresh from the Folder object. Native experiment retargeting can repair
                // the Folder path after the ImageGroup was opened; the ImageGroup's own
                // folder snapshot might still contain an old Synology/NFS spelling.
                string? freshParentFolder = group.ParentFolder?.AdjustedPath;
                string folderPath = freshParentFolder ?? group.ParentFolder?.FullPath ?? "";
                // Groups with no folder or no point list are skipped silently and are not counted.
                if (!string.IsNullOrWhiteSpace(folderPath) && group.ImageCheck_PointsList != null)
                {
                    // ExportAnnotations is an explicit user save, so it should save even if a hidden ImageCheck session was never enabled.
                    group.ImageCheck_PointsList.SaveDefault(folderPath);
                    savedXmlCount++;
                }
            }
        }

        // The file name uses a local-time timestamp, and the report is written only after every
        // crop and XML save has finished.
        string reportPath = Path.Combine(outputFolder, "AnnotationCheck_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".tsv");
        File.WriteAllLines(reportPath, reportRows);

        string message = $"Saved {exportedCropCount} crop image(s) to {outputFolder}.{Environment.NewLine}Changed {changedAnnotationCount} annotation(s); saved {savedXmlCount} ImageCheck XML file(s).{Environment.NewLine}Report: {reportPath}";
        return new AnnotationSaveResult(exportedCropCount, savedXmlCount, changedAnnotationCount, outputFolder, message);
    }

    /// <summary>
    /// Writes the pick-plate file and the CMS pick list first, then tags the eligible points as
    /// picked and saves their groups. If either write throws, the method exits before any
    /// annotation is tagged.
    /// </summary>
    public PickPlateResult MakePickPlate(PickPlateRequest request)
    {
        if (request.Folders == null || request.Folders.Count == 0)
        {
            return EmptyPickPlateResult(request.OutputFolder ?? "", "No plate selected.");
        }

        PickPlateWork work = PreparePickPlateWork(request);
        if (work.Eligible.Count == 0)
        {
            return EmptyPickPlateResult(
                ResolvePickPlateOutputFolder(request.Folders[0], request.OutputFolder),
                "No eligible unpicked CMS rafts matched the current filter.");
        }

        var sb = new StringBuilder();
        // The first eligible raft, exported with index 0 in header mode, supplies only the column
        // header line, which is labelled "Destination Well".
        AppendPickPlateExportLine(sb, BuildPickPlateRaft(work.Eligible[0], 0).Export(0, true, false, ""), "Destination Well");

        for (int i = 0; i < work.Eligible.Count; i++)
        {
            // The raft index is one-based, while the destination well label is taken from the
            // zero-based position.
            var pickRaft = BuildPickPlateRaft(work.Eligible[i], i + 1);
            AppendPickPlateExportLine(sb, pickRaft.Export(work.SubPlate, false, false, PickedAnnotationValue), DestinationWellLabel(i));
        }

        Directory.CreateDirectory(work.OutputFolder);
        File.WriteAllText(work.OutputPath, sb.ToString());
        CmsPickListExportResult cmsExport = CmsPickListExporter.Export(
            work.CmsRows,
            work.PickPlateName,
            work.OutputFolder,
            work.FivId,
            request.CmsPickListRoot,
            work.ExperimentRoot,
            stamp: work.CmsTimestamp);

        var changedWells = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        int taggedCount = 0;
        // PreparePickPlateWork scans only the bounded pick/eject candidates. Look up the points created by that
        // preparation pass directly; calling the empty-state preview again would repeat the whole scan.
        foreach (var record in work.Eligible)
        {
            string key = BuildRecordKey(record);
            // Points come from the preparation pass, keyed by record key; records without a
            // prepared point are skipped.
            if (!work.PointByKey.TryGetValue(key, out var point)) continue;
            // Already-picked points are skipped, so taggedCount can be lower than the number of
            // rafts written.
            if (IsPicked(point)) continue; // never overwrite an existing picked record

            AddPickedAnnotation(point, work.PickPlateName);
            taggedCount++;
            if (work.WellByKey.TryGetValue(key, out var well))
            {
                if (well?.ImageCheck_PointsList != null)
                {
                    well.ImageCheck_PointsList.Dirty_Saved = true;
                    // Keying by folder, plate and group name means each tagged well is saved once,
                    // however many of its rafts were picked.
                    changedWells[record.Folder.FullPath + "|" + record.Folder.PlateID + "." + well.NameAtLevel] = well;
                }
            }
        }

        int savedXmlCount = 0;
        foreach (var group in changedWells.Values)
        {
            // Refresh before saving a tagged picked record. The Folder path, rather than
            // the possibly older ImageGroup snapshot path, must win after checker retargeting.
            string? freshParentFolder = group.ParentFolder?.AdjustedPath;
            // AdjustedPath takes precedence over FullPath, as in the other save loops.
            string folderPath = freshParentFolder ?? group.ParentFolder?.FullPath ?? "";
            if (!string.IsNullOrWhiteSpace(folderPath) && group.ImageCheck_PointsList != null)
            {
                group.ImageCheck_PointsList.SaveDefault(folderPath);
                savedXmlCount++;
            }
        }

        string message = $"Pick plate {work.PickPlateName}: wrote {work.Eligible.Count} raft(s) to {work.OutputPath}.{Environment.NewLine}CMS export: {cmsExport.Message}.{Environment.NewLine}Tagged {taggedCount} annotation(s) as picked; saved {savedXmlCount} ImageCheck XML file(s).";
        return new PickPlateResult(work.Eligible.Count, savedXmlCount, work.PickPlateName, work.OutputPath, work.OutputFolder, cmsExport.LocalPlateMapPaths, cmsExport.MachinePlateMapPaths, cmsExport.LocalPrepMapPath, message, work.Eligible);
    }

    /// <summary>
    /// Runs the same preparation as MakePickPlate but only computes the planned CMS paths. This
    /// method itself writes no file and tags no point.
    /// </summary>
    public PickPlatePlan PreviewPickPlate(PickPlateRequest request)
    {
        if (request.Folders == null || request.Folders.Count == 0)
        {
            return EmptyPickPlatePlan(request.OutputFolder ?? "", "No plate selected.");
        }

        PickPlateWork work = PreparePickPlateWork(request);
        if (work.Eligible.Count == 0)
        {
            return EmptyPickPlatePlan(
                ResolvePickPlateOutputFolder(request.Folders[0], request.OutputFolder),
                "No eligible unpicked CMS rafts matched the current filter.");
        }

        CmsPickListPlannedPaths cmsPaths = CmsPickListExporter.PreviewPaths(
            work.CmsRows,
            work.PickPlateName,
            work.OutputFolder,
            work.FivId,
            request.CmsPickListRoot,
            work.ExperimentRoot,
            work.CmsTimestamp);
        // Eligible.Count can be below WellsPerPlate when fewer matching rafts exist than the plate
        // holds.
        string selectionNote = $"Will write {work.Eligible.Count} of the first {work.WellsPerPlate} eligible CMS raft(s) in the current filter order.";
        return new PickPlatePlan(
            work.Eligible.Count,
            work.WellsPerPlate,
            work.PickPlateName,
            work.OutputPath,
            work.OutputFolder,
            cmsPaths.LocalPlateMapPaths,
            cmsPaths.MachinePlateMapPaths,
            cmsPaths.LocalPrepMapPath,
            cmsPaths.ExperimentPrepMapPath,
            request.CmsPickListRoot?.Trim() ?? "",
            selectionNote,
            work.Eligible);
    }
}
