/*
 * Manages the pick-plate side of annotation checking. It clears picked markers from saved
 * ImageCheck points and writes the changed XML. It selects and names the rafts for a new pick
 * plate and builds the CMS pick-list rows and raft lines for them. It also renders cropped raft
 * images in parallel. Query supplies the records, and TryResolveExistingPoint maps each record
 * back to its stored point and well so markers can be read or changed. RenderRecords groups render
 * requests by render key, so rafts that share a combined display image render it only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using OpenCvSharp;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using DORNEVIA;
using IoPath = System.IO.Path;
using OpenCvRect = OpenCvSharp.Rect;
using OpenCvSize = OpenCvSharp.Size;

namespace FiveAvalonia.Services;

public sealed partial class AnnotationCheckService
{
    /// <summary>
    /// Queries every record, picked ones included, with no count limit, and strips picked
    /// annotations from each resolved point. Each changed well's list is saved once, afterwards.
    /// The first number returned counts removed annotations, not points, so a point holding two
    /// picked annotations adds 2.
    /// </summary>
    public ClearPickedResult ClearPicked(PickPlateRequest request)
    {
        if (request.Folders == null || request.Folders.Count == 0)
        {
            return new ClearPickedResult(0, 0, "No plate selected.");
        }

        // IncludePicked is forced on, because otherwise the query would leave out exactly the
        // records whose markers must be cleared.
        var filter = (request.Filter ?? AnnotationFilter.None) with { IncludePicked = true };
        var query = Query(request.Folders, int.MaxValue, 0, filter);
        // Keyed by plate ID and well name, compared case-insensitively, so a well whose points
        // changed many times is saved only once.
        var changedGroups = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        var changedPoints = 0;
        foreach (var source in query.Records)
        {
            if (!TryResolveExistingPoint(source, out var point, out var well) || point?.Annotations == null)
            {
                continue;
            }

            var before = point.Annotations.Count;
            point.Annotations.RemoveAll(IsPickedAnnotation);
            var removed = before - point.Annotations.Count;
            if (removed <= 0)
            {
                continue;
            }

            changedPoints += removed;
            if (well?.ImageCheck_PointsList != null)
            {
                well.ImageCheck_PointsList.Dirty_Saved = true;
                changedGroups[$"{source.Folder.PlateID}.{well.NameAtLevel}"] = well;
            }
        }

        var savedFiles = 0;
        foreach (var well in changedGroups.Values)
        {
            // AdjustedPath is preferred over FullPath. A well with neither path is not saved and
            // is not counted in savedFiles.
            var folder = well.ParentFolder?.AdjustedPath ?? well.ParentFolder?.FullPath ?? "";
            if (!string.IsNullOrWhiteSpace(folder) && well.ImageCheck_PointsList != null)
            {
                well.ImageCheck_PointsList.SaveDefault(folder);
                savedFiles++;
            }
        }

        return new ClearPickedResult(changedPoints, savedFiles,
            $"Cleared {changedPoints} picked marker(s); saved {savedFiles} ImageCheck XML file(s).");
    }

    /// <summary>
    /// Zero-count result that carries only the output folder and the report text, for runs that
    /// select nothing.
    /// </summary>
    private static PickPlateResult EmptyPickPlateResult(string outputFolder, string report) => new(
        0,
        0,
        "",
        "",
        outputFolder,
        Array.Empty<string>(),
        Array.Empty<string>(),
        "",
        report,
        Array.Empty<AnnotationCheckSourceRecord>());

    /// <summary>
    /// Plan counterpart of the empty result; its second value, 96, matches the default wells per
    /// plate used in PreparePickPlateWork.
    /// </summary>
    private static PickPlatePlan EmptyPickPlatePlan(string outputFolder, string report) => new(
        0,
        96,
        "",
        "",
        outputFolder,
        Array.Empty<string>(),
        Array.Empty<string>(),
        "",
        "",
        "",
        report,
        Array.Empty<AnnotationCheckSourceRecord>());

    /// <summary>
    /// Chooses the rafts for one pick plate and fixes its name, number, output paths and CMS rows.
    /// WellsPerPlate of zero or less becomes 96, and larger values are clamped to 1–384, so a
    /// request of 500 gives 384.
    /// </summary>
    private PickPlateWork PreparePickPlateWork(PickPlateRequest request)
    {
        var wellsPerPlate = Math.Clamp(request.WellsPerPlate <= 0 ? 96 : request.WellsPerPlate, 1, 384);
        // Candidate records supplied by the caller take precedence, and the filter is used only
        // when none are supplied.
        var candidates = request.CandidateRecords;
        if (candidates == null)
        {
            var filter = (request.Filter ?? AnnotationFilter.None) with { IncludePicked = true };
            candidates = Query(request.Folders, int.MaxValue, 0, filter).Records;
        }

        var selected = new List<AnnotationCheckSourceRecord>();
        var selectedPoints = new Dictionary<string, ImageCheck_Point>(StringComparer.OrdinalIgnoreCase);
        var selectedWells = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        var seenCmsRafts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in candidates)
        {
            // A record is skipped when its raft ID is not in the four-character CMS form, the raft
            // or its annotation is fiducial, or no stored point can be found for it.
            if (!IsCmsRaftId(source.Raft.RaftID)
                || ReturnRaft.IsRaftAnyFiducial(source.Raft.RaftID)
                || IsFiducialAnnotation(source.OriginalAnnotation)
                || !TryResolveExistingPoint(source, out var point, out var well)
                || point == null)
            {
                continue;
            }

            // Rafts that are already flagged as picked are left out unless the request asks to
            // include picked rafts.
            var alreadyPicked = IsPickedSourcePointOrPhysicalRaft(point, well, source.Raft.RaftID);
            if (alreadyPicked && !request.IncludePickedRafts)
            {
                continue;
            }

            // Deduplicates by plate and raft ID, so a raft that appears in several records, such
            // as under several FOVs, is taken once. The first record in candidate order wins.
            var cmsRaftKey = string.Join("|", source.Raft.PlateID ?? source.Folder.PlateID ?? "",
                source.Raft.RaftID ?? "");
            if (!seenCmsRafts.Add(cmsRaftKey))
            {
                continue;
            }

            var key = BuildRecordKey(source);
            selected.Add(source);
            selectedPoints[key] = point;
            if (well != null)
            {
                selectedWells[key] = well;
            }

            // Selection stops at plate capacity, and later candidates are not examined.
            if (selected.Count >= wellsPerPlate)
            {
                break;
            }
        }

        // The output folder follows the first selected record, or the first requested folder when
        // nothing was selected.
        var outputFolder = selected.Count == 0
            ? ResolvePickPlateOutputFolder(request.Folders[0], request.OutputFolder)
            : ResolvePickPlateOutputFolder(selected[0].Folder, request.OutputFolder);
        var sourcePlateName = selected.Count == 0 ? "" : GetSourcePlateName(selected[0]);
        var subPlate = 0;
        var pickPlateName = "";
        if (selected.Count > 0)
        {
            // With no name given, the next free number is used. For example, with source "PL01"
            // and existing files PL01P1.txt and PL01P3.csv, the name is PL01P4. A given name must
            // parse back to a number under the same source prefix.
            if (string.IsNullOrWhiteSpace(request.PickPlateName))
            {
                subPlate = NextPickPlateNumber(outputFolder, sourcePlateName);
                pickPlateName = sourcePlateName + "P" + subPlate.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                pickPlateName = SanitizeFileName(request.PickPlateName.Trim());
                if (!TryParsePickPlateNumber(pickPlateName, sourcePlateName, out subPlate))
                {
                    throw new InvalidOperationException($"Pick plate name must look like {sourcePlateName}P#.");
                }
            }
        }

        var txtPath = string.IsNullOrWhiteSpace(pickPlateName)
            ? ""
            : IoPath.Combine(outputFolder, pickPlateName + ".txt");
        var fivId = selected.Count == 0 ? "" : selected[0].Folder.FIViD;
        var experimentRoot = selected.Count == 0 ? null : ResolveExperimentRoot(selected[0].Folder, fivId);
        // Without a supplied timestamp, the current local time is used as 14 digits, year through
        // seconds.
        var cmsTimestamp = string.IsNullOrWhiteSpace(request.CmsTimestamp)
            ? DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            : request.CmsTimestamp.Trim();
        // Ranks are 1-based in selection order, and every row carries the same sub-plate number.
        var cmsRows = selected.Select((source, index) => BuildCmsPickListRow(source, index + 1, subPlate)).ToList();
        return new PickPlateWork(
            selected,
            selectedPoints,
            selectedWells,
            wellsPerPlate,
            sourcePlateName,
            subPlate,
            pickPlateName,
            outputFolder,
            txtPath,
            cmsRows,
            fivId,
            experimentRoot,
            cmsTimestamp);
    }

    /// <summary>
    /// Builds one CMS pick-list row. The normalized annotation fills two columns, the fixed text
    /// "UNK" fills another, and the source name comes from the raft's plate ID, falling back to the
    /// folder's, plus its well label.
    /// </summary>
    private static CmsPickListRow BuildCmsPickListRow(AnnotationCheckSourceRecord source, int rank, int subPlate)
    {
        var normalizedAnnotation = NormalizeAnnotation(source.OriginalAnnotation);
        return new CmsPickListRow(
            source.Folder.PlateIndex,
            source.Raft.RaftID ?? "",
            normalizedAnnotation,
            normalizedAnnotation,
            rank.ToString(CultureInfo.InvariantCulture),
            "UNK",
            subPlate.ToString(CultureInfo.InvariantCulture),
            source.ModelName ?? "",
            CmsPickListExporter.FormatSourceName(source.Raft.PlateID ?? source.Folder.PlateID, source.Raft.WellLabel));
    }

    /// <summary>
    /// Builds a raft entry whose Line values are positional. Headers maps each upper-cased
    /// PickPlateHeaders name to its index, so the order of Line must match PickPlateHeaders. Score
    /// is written through FormatProbabilityForExport, and the quadrant column through MlQuad.
    /// </summary>
    private static RaftInfoS BuildPickPlateRaft(AnnotationCheckSourceRecord source, int rank)
    {
        var headers = PickPlateHeaders
            .Select((header, index) => new { header, index })
            .ToDictionary(x => x.header.ToUpperInvariant(), x => x.index, StringComparer.OrdinalIgnoreCase);
        var normalizedAnnotation = NormalizeAnnotation(source.OriginalAnnotation);
        var quadText = MlQuad(source.Raft.WellLabel);
        var line = new[]
        {
            source.Folder.PlateIndex,
            source.Raft.RaftID ?? "",
            quadText,
            normalizedAnnotation,
            normalizedAnnotation,
            FormatProbabilityForExport(source.Raft.Score),
            rank.ToString(CultureInfo.InvariantCulture),
            "UNK",
            source.Raft.PlateID ?? source.Folder.PlateID ?? "",
            source.Raft.WellLabel ?? "",
            source.Raft.FOV ?? "",
            "-1",
            source.ModelName ?? "",
            ""
        };
        return new RaftInfoS
        {
            HeaderList = PickPlateHeaders.ToList(),
            Headers = headers,
            Line = line,
            WellLabel = source.Raft.WellLabel,
            FOV = source.Raft.FOV,
            RaftID = source.Raft.RaftID,
            PlateID = source.Raft.PlateID,
            ClassLabel = source.Raft.ClassLabel,
            ModelName = source.Raft.ModelName,
            Score = source.Raft.Score,
            Note = source.Raft.Note,
            ObjectID = source.Raft.ObjectID,
            PixelX_Fraction = source.Raft.PixelX_Fraction,
            PixelY_Fraction = source.Raft.PixelY_Fraction,
            Region = source.Raft.Region,
            Origin = source.Raft.Origin,
            Scope = source.Raft.Scope,
        };
    }

    /// <summary>
    /// NaN scores export as empty text; other scores keep up to seven decimals with no trailing
    /// zeros, so 0.5f gives "0.5" and 1f gives "1".
    /// </summary>
    private static string FormatProbabilityForExport(float score)
    {
        return float.IsNaN(score)
            ? ""
            : score.ToString("0.#######", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Trailing CR/LF are stripped first, so the extra value lands on the same line rather than on
    /// a new one.
    /// </summary>
    private static void AppendPickPlateExportLine(StringBuilder sb, string exportLine, string extraValue)
    {
        sb.Append(exportLine.TrimEnd('\r', '\n'))
            .Append('\t')
            .Append(extraValue)
            .AppendLine();
    }

    /// <summary>
    /// Fills eight letters per number. Index 0 gives "A - 1", 7 gives "H - 1", 8 gives "A - 2", and
    /// 95 gives "H - 12".
    /// </summary>
    private static string DestinationWellLabel(int zeroBasedIndex)
    {
        var column = zeroBasedIndex % 8;
        var row = (zeroBasedIndex / 8) + 1;
        var letter = (char)('A' + column);
        return letter + " - " + row.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps the normalized well key to a fixed code; any well outside the four listed keys gives
    /// "-1".
    /// </summary>
    private static string MlQuad(string? wellLabel)
    {
        return NormalizeWellKey(wellLabel) switch
        {
            "A-1" => "2",
            "A-2" => "4",
            "B-1" => "1",
            "B-2" => "3",
            _ => "-1"
        };
    }

    /// <summary>
    /// Finds the stored point and well for a record. The well is looked up by label, and the
    /// one-based FOV becomes zero-based, so "3" gives 2 and "0" is held at 0. A saved click
    /// position is tried first. Otherwise the first point with the raft ID, well label and FOV is
    /// taken, and an FOV that does not parse matches any FOV.
    /// </summary>
    private static bool TryResolveExistingPoint(
        AnnotationCheckSourceRecord source,
        out ImageCheck_Point? point,
        out XDCE_ImageGroup? well)
    {
        point = null;
        well = null;
        if (source.Folder?.XDCE?.Wells == null || string.IsNullOrWhiteSpace(source.Raft.WellLabel)
            || !((XDCE_ImageGroup)source.Folder.XDCE).Wells.TryGetValue(source.Raft.WellLabel, out well)
            || well.ImageCheck_PointsList == null)
        {
            return false;
        }

        var fovZeroBased = TryParseFovOneBased(source.Raft.FOV, out var fovNumber)
            ? Math.Max(0, fovNumber - 1)
            : -1;
        // A position match can fail; it then falls through to the raft-ID lookup rather than
        // returning false.
        if (HasSavedClickPosition(source.Raft))
        {
            point = ResolvePointByFraction(well, source.Raft, fovZeroBased);
            if (point != null)
            {
                return true;
            }
        }

        point = well.ImageCheck_PointsList.FromDictionaryRaftID(source.Raft.RaftID)
            .FirstOrDefault(p =>
                string.Equals(p.Well_Label, source.Raft.WellLabel, StringComparison.OrdinalIgnoreCase)
                && (fovZeroBased < 0 || p.FOV == fovZeroBased));
        return point != null;
    }

    private static bool IsPicked(ImageCheck_Point point)
    {
        var annotations = point.Annotations;
        return annotations != null && annotations.Any(IsPickedAnnotation);
    }

    /// <summary>
    /// A match on any one of value, name or a note containing "PickPlate=" counts as picked. These
    /// are the markers that AddPickedAnnotation writes, so markers added here are recognized.
    /// </summary>
    private static bool IsPickedAnnotation(ImageCheck_Annotation? annotation)
    {
        var value = annotation?.Value?.ToString()?.Trim() ?? "";
        var name = annotation?.Name?.Trim() ?? "";
        var note = annotation?.Note?.Trim() ?? "";
        return string.Equals(value, PickedAnnotationValue, StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, PickedAnnotationName, StringComparison.OrdinalIgnoreCase)
               || note.Contains("PickPlate=", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFiducialAnnotation(string? annotation)
    {
        return string.Equals(NormalizeAnnotation(annotation), "Fiducial", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the annotation list if it is missing. The note records the plate name and local
    /// time, and its "PickPlate=" text is what IsPickedAnnotation detects.
    /// </summary>
    private static void AddPickedAnnotation(ImageCheck_Point point, string pickPlateName)
    {
        point.Annotations ??= new List<ImageCheck_Annotation>();
        point.Annotations.Add(new ImageCheck_Annotation
        {
            Name = PickedAnnotationName,
            Value = PickedAnnotationValue,
            Score = 1f,
            Origin = AnnotationOrigin.Model,
            Color = FIVE.Geometry.Scalar.Yellow,
            Note = "PickPlate=" + pickPlateName + "; PickedAt=" +
                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Accepts letter-digit-letter-digit, so "B3C7" passes while "B3C" and "B33C" fail.
    /// char.IsLetter and char.IsDigit accept any Unicode letter or decimal digit, not just ASCII.
    /// </summary>
    private static bool IsCmsRaftId(string? raftId)
    {
        return !string.IsNullOrWhiteSpace(raftId)
               && raftId.Length == 4
               && char.IsLetter(raftId[0])
               && char.IsDigit(raftId[1])
               && char.IsLetter(raftId[2])
               && char.IsDigit(raftId[3]);
    }

    /// <summary>
    /// Uses the raft's plate ID, then the folder's, then the literal "PickPlate", sanitized for use
    /// in file names.
    /// </summary>
    private static string GetSourcePlateName(AnnotationCheckSourceRecord source)
    {
        return SanitizeFileName((source.Raft.PlateID ?? source.Folder.PlateID ?? "PickPlate").Trim());
    }

    /// <summary>
    /// Returns one more than the highest number among files in the folder whose stem parses under
    /// the base name, whatever their extension. A missing folder, or one with no matches, gives 1.
    /// </summary>
    private static int NextPickPlateNumber(string outputFolder, string pickPlateBase)
    {
        var highest = 0;
        if (!Directory.Exists(outputFolder))
        {
            return 1;
        }

        foreach (var path in Directory.EnumerateFiles(outputFolder, pickPlateBase + "*.*"))
        {
            var stem = IoPath.GetFileNameWithoutExtension(path);
            if (TryParsePickPlateNumber(stem, pickPlateBase, out var number))
            {
                highest = Math.Max(highest, number);
            }
        }

        return highest + 1;
    }

    /// <summary>
    /// The prefix must match case-insensitively, an optional "P" after it is dropped, and the
    /// remainder must be plain digits greater than zero. With base "PL01", "PL01P12" gives 12 and
    /// "PL01 p 3" gives 3, while "PL01P0" and "PL01P-2" fail because NumberStyles.None allows no
    /// sign.
    /// </summary>
    private static bool TryParsePickPlateNumber(string name, string pickPlateBase, out int number)
    {
        number = 0;
        if (!name.StartsWith(pickPlateBase, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = name.Substring(pickPlateBase.Length).Trim();
        if (suffix.StartsWith("P", StringComparison.OrdinalIgnoreCase))
        {
            suffix = suffix.Substring(1).Trim();
        }

        return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
    }

    /// <summary>
    /// A requested folder wins. Otherwise "Pick" goes under the plate folder, or beside it when the
    /// folder is named "seg", so ".../Plate1/seg" gives ".../Plate1/Pick". With no path at all, it
    /// goes under the platform default folder.
    /// </summary>
    private static string ResolvePickPlateOutputFolder(INCELL_Folder folder, string? requestedOutputFolder)
    {
        if (!string.IsNullOrWhiteSpace(requestedOutputFolder))
        {
            return requestedOutputFolder.Trim();
        }

        var raw = folder?.AdjustedPath ?? folder?.FullPath ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return IoPath.Combine(Store_Validation_Parameters.GetPlatformDefaultFolder(), "Pick");
        }

        var dir = new DirectoryInfo(raw);
        if (string.Equals(dir.Name, "seg", StringComparison.OrdinalIgnoreCase))
        {
            return IoPath.Combine(dir.Parent?.FullName ?? raw, "Pick");
        }

        return IoPath.Combine(raw, "Pick");
    }

    /// <summary>
    /// Walks up from the plate folder until a directory name equals the FIViD, case-insensitively,
    /// and returns that directory. It gives null when no ancestor matches or when building the path
    /// throws.
    /// </summary>
    private static string? ResolveExperimentRoot(INCELL_Folder folder, string fivId)
    {
        if (folder == null || string.IsNullOrWhiteSpace(fivId))
        {
            return null;
        }

        var raw = folder.AdjustedPath ?? folder.FullPath ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            for (var dir = new DirectoryInfo(raw); dir != null; dir = dir.Parent)
            {
                if (string.Equals(dir.Name, fivId, StringComparison.OrdinalIgnoreCase))
                {
                    return dir.FullName;
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Tries the plain name, then the FOV-qualified name, then FOV-qualified names with indices 2,
    /// 3, and so on. It returns the first path that is neither already taken in this batch nor
    /// already on disk.
    /// </summary>
    private static string BuildUniqueExportImagePath(string annotationFolder, AnnotationCheckRecord record, HashSet<string> reservedPaths)
    {
        var candidates = new[]
        {
            SanitizeFileName($"{record.Raft.PlateID}.{record.Raft.WellLabel}.{record.Raft.RaftID}.0.bmp"),
            SanitizeFileName($"{record.Raft.PlateID}.{record.Raft.WellLabel}.{record.Raft.RaftID}.FOV{record.Raft.FOV}.0.bmp")
        };
        foreach (var candidate in candidates)
        {
            var candidatePath = IoPath.Combine(annotationFolder, candidate);
            if (TryReserveOutputPath(candidatePath, reservedPaths))
            {
                return candidatePath;
            }
        }

        for (var duplicateIndex = 2; ; duplicateIndex++)
        {
            var fallback = SanitizeFileName($"{record.Raft.PlateID}.{record.Raft.WellLabel}.{record.Raft.RaftID}.FOV{record.Raft.FOV}.{duplicateIndex}.bmp");
            var fallbackPath = IoPath.Combine(annotationFolder, fallback);
            if (TryReserveOutputPath(fallbackPath, reservedPaths))
            {
                return fallbackPath;
            }
        }
    }

    /// <summary>
    /// The path is added to the reserved set even when the file already exists, so it is never
    /// tried twice within a batch.
    /// </summary>
    private static bool TryReserveOutputPath(string path, HashSet<string> reservedPaths)
    {
        return reservedPaths.Add(path) && !File.Exists(path);
    }

    /// <summary>
    /// Produces one record per source at the same index as the source. Failures, both while
    /// building requests and while rendering, become failure records instead of exceptions; only
    /// cancellation propagates. Parallelism defaults to the loader's recommended background workers
    /// clamped to 1–4, and an explicit value is clamped to 1–64.
    /// </summary>
    public IReadOnlyList<AnnotationCheckRecord> RenderRecords(
        IReadOnlyList<AnnotationCheckSourceRecord> sources,
        wvDisplayParams displayParams,
        int cropSize,
        CancellationToken cancellationToken = default,
        bool includePreview = true,
        int? maxDegreeOfParallelism = null,
        bool squareOnly = true,
        int rotationDegrees = 0,
        Action<string, TimeSpan>? profiler = null)
    {
        if (sources == null || sources.Count == 0)
        {
            return Array.Empty<AnnotationCheckRecord>();
        }

        cropSize = NormalizeCropSize(cropSize);
        rotationDegrees = NormalizeRotationDegrees(rotationDegrees);
        var outputs = new AnnotationCheckRecord[sources.Count];
        var requests = new List<RenderRequest>(sources.Count);

        for (var i = 0; i < sources.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                requests.Add(BuildRenderRequest(i, sources[i], displayParams));
            }
            catch (Exception ex)
            {
                // A failed request build fills its slot here, and no request is queued for that
                // index.
                outputs[i] = CreateFailureRecord(sources[i], cropSize, ex.Message, includePreview);
            }
        }

        var options = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = maxDegreeOfParallelism is { } requestedParallelism
                ? Math.Clamp(requestedParallelism, 1, 64)
                : Math.Clamp(CoreImageLoader.CpuBudget.RecommendedBackgroundWorkers, 1, 4)
        };

        // When requests span several image folders, defer folder cache switches for the
        // whole batch and release the deferral once rendering finishes.
        using var folderCacheLease = UsesMultipleImageFolders(requests)
            ? CoreImageLoader.CoreLogic.DeferFolderCacheSwitches()
            : null;

        // Each render-key group runs on one worker. Every index belongs to exactly one group, so
        // the parallel writes into outputs never touch the same slot.
        Parallel.ForEach(requests.GroupBy(r => r.RenderKey), options, group =>
        {
            var items = group.ToArray();
            // A single request goes through RenderRecordRegion instead of the shared
            // combined-image path.
            if (items.Length == 1)
            {
                var request = items[0];
                options.CancellationToken.ThrowIfCancellationRequested();
                outputs[request.Index] = RenderRecordRegion(
                    request,
                    displayParams,
                    cropSize,
                    includePreview,
                    squareOnly,
                    rotationDegrees,
                    profiler);
                return;
            }

            // If the shared render fails, every record in the group gets the same failure message;
            // a crop that fails on its own is handled inside BuildRecordFromCombined.
            try
            {
                // The combined image is disposed only after every crop in the group has been cut
                // from it.
                using var combined = RenderCombined(items[0].Image, items[0].Well, displayParams, profiler);
                foreach (var request in items)
                {
                    options.CancellationToken.ThrowIfCancellationRequested();
                    outputs[request.Index] = BuildRecordFromCombined(
                        request,
                        combined,
                        cropSize,
                        includePreview,
                        squareOnly,
                        rotationDegrees);
                }
            }
            catch (Exception ex)
            {
                foreach (var request in items)
                {
                    outputs[request.Index] = CreateFailureRecord(request.Source, cropSize, ex.Message, includePreview);
                }
            }
        });
        return outputs;
    }

    /// <summary>
    /// Renders the combined display image for one image of a well, loading display parameters when
    /// none are passed. A result that is empty or only one pixel wide or high is disposed and
    /// reported as an exception.
    /// </summary>
    private Mat RenderCombined(XDCE_Image image, XDCE_ImageGroup well, wvDisplayParams displayParams,
        Action<string, TimeSpan>? profiler = null)
    {
        var result = _renderQueue.CombinedBMAPMat(well, image, displayParams ?? wvDisplayParams.Load(), false, true, profiler, null);
        var combined = result.Item1;
        if (combined == null || combined.Empty() || combined.Width <= 1 || combined.Height <= 1)
        {
            combined?.Dispose();
            throw new InvalidOperationException("Display image did not render.");
        }

        return combined;
    }

    /// <summary>
    /// Cuts the raft region out of the combined image, resizes it to a cropSize square with area
    /// interpolation, then rotates it. With a preview, only the preview buffer is filled; otherwise
    /// the crop is encoded as BMP bytes, despite the variable name pngBytes.
    /// </summary>
    private static AnnotationCheckRecord BuildRecordFromCombined(RenderRequest request, Mat combined, int cropSize,
        bool includePreview, bool squareOnly, int rotationDegrees, Action<string, TimeSpan>? profiler = null)
    {
        try
        {
            if (!TryBuildCropRectSelector(request, squareOnly, cropSize, out var selector))
            {
                return CreateFailureRecord(request.Source, cropSize, "No raft geometry or click position to crop.", includePreview);
            }

            using var crop = CloneSelectedRegion(combined, selector);
            var resized = new Mat();
            Cv2.Resize(crop, resized, new OpenCvSize(cropSize, cropSize), 0, 0, InterpolationFlags.Area);
            using var rotated = RotateIfNeeded(resized, rotationDegrees);
            var previewBuffer = includePreview ? CreatePreviewBuffer(rotated) : null;
            var pngBytes = includePreview ? Array.Empty<byte>() : Encode(rotated, ".bmp");
            return new AnnotationCheckRecord(
                request.Folder,
                request.Raft,
                request.Source.OriginalAnnotation,
                request.Source.ModelName,
                request.Source.Note,
                Array.Empty<byte>(),
                pngBytes,
                "OK",
                request.Source.IsPicked)
            {
                PreviewBuffer = previewBuffer
            };
        }
        catch (Exception ex)
        {
            return CreateFailureRecord(request.Source, cropSize, ex.Message, includePreview);
        }
    }

    /// <summary>
    /// Copies a region that may reach past the source edges into an output of the full region size,
    /// padded with zeros. For a 100×100 source and a region at (-10, 90) of 30×30, the output is
    /// 30×30, and the 20×10 overlap from source (0, 90) lands at output (10, 0). Long arithmetic
    /// keeps X plus width from overflowing.
    /// </summary>
    internal static Mat CloneSelectedRegion(Mat source, Func<OpenCvSize, OpenCvRect> selector)
    {
        var roi = selector(new OpenCvSize(source.Width, source.Height));
        var outputWidth = Math.Max(1, roi.Width);
        var outputHeight = Math.Max(1, roi.Height);
        var output = new Mat(new OpenCvSize(outputWidth, outputHeight), source.Type(), Scalar.All(0));
        var dstX = Math.Clamp(roi.X, 0, source.Width);
        var dstY = Math.Clamp(roi.Y, 0, source.Height);
        var dstRight = (int)Math.Clamp((long)roi.X + outputWidth, 0, source.Width);
        var dstBottom = (int)Math.Clamp((long)roi.Y + outputHeight, 0, source.Height);
        var copyWidth = dstRight - dstX;
        var copyHeight = dstBottom - dstY;
        // A region lying wholly outside the source returns an all-zero image instead of failing.
        if (copyWidth <= 0 || copyHeight <= 0)
        {
            return output;
        }

        var srcX = dstX - roi.X;
        var srcY = dstY - roi.Y;
        using var src = new Mat(source, new OpenCvRect(dstX, dstY, copyWidth, copyHeight));
        using var dst = new Mat(output, new OpenCvRect(srcX, srcY, copyWidth, copyHeight));
        src.CopyTo(dst);
        return output;
    }

    /// <summary>
    /// Reports whether the requests span more than one image folder. A request's folder is its
    /// image file's directory, or else its plate folder path or plate ID. Blank folders are
    /// ignored, comparison is case-insensitive, and fewer than two requests give false.
    /// </summary>
    private static bool UsesMultipleImageFolders(IReadOnlyList<RenderRequest> requests)
    {
        if (requests == null || requests.Count < 2)
        {
            return false;
        }

        string? first = null;
        foreach (var request in requests)
        {
            var fullPath = request.Image?.FullPath;
            var folder = !string.IsNullOrWhiteSpace(fullPath)
                ? IoPath.GetDirectoryName(fullPath) ?? ""
                : request.Folder?.AdjustedPath ?? request.Folder?.FullPath ?? request.Folder?.PlateID ?? "";
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            if (first == null)
            {
                first = folder;
                continue;
            }

            if (!string.Equals(first, folder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
