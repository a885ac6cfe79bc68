/*
 * Query expands the selected plate folders into one flat list of annotated rafts, each paired with
 * its folder. From that list it gathers well labels, class counts and usable scopes, then filters
 * the rafts through ClassifyAndFilterRafts. It orders the result by class frequency and then by
 * plate, well, FOV and raft, or by a seeded random key when randomizing. It caps records per well
 * and returns one page given by offset and maxToLoad. SaveAnnotations walks the edited items,
 * writes crop bitmaps into per-class folders according to the export flags, applies changed
 * annotations to their image groups, saves each affected group's ImageCheck XML once when asked,
 * and always writes a tab-separated report; the two methods share no fields.
 */
using FIVE;
using FIVE.VelveRia;
using FIVE.ImageCheck;
using DORNEVIA;
using OpenCvSharp;
using FuzzySharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Query/export service for INCELL annotation check. Multiple plate folders
/// are supported: the UI passes INCELL_Folder objects and the service
/// expands their wells and parses the annotations.
/// </summary>
public sealed partial class AnnotationCheckService
{
    public AnnotationCheckQueryResult Query(
        IReadOnlyList<INCELL_Folder> folders,
        int maxToLoad,
        int offset = 0,
        AnnotationFilter? filter = null)
    {
        // A null or empty folder list gives an empty result with a message rather than throwing.
        if (folders == null || folders.Count == 0)
            return new AnnotationCheckQueryResult(
                Array.Empty<AnnotationCheckSourceRecord>(),
                Array.Empty<(string ClassName, int Count)>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                "No plate selected.",
                TotalFound: 0,
                FilteredCount: 0,
                Offset: 0,
                PickedCount: 0);

        // Expand all selected plates -> flat raft list.
        var rafts = new List<(INCELL_Folder Folder, RaftInfoS Raft)>();
        // Null folders and folders without XDCE wells are skipped; keeping the folder beside each
        // raft lets later steps read PlateID and paths.
        foreach (var folder in folders.Where(f => f?.XDCE?.Wells != null))
            foreach (var kv in RaftInfoS.FromAnnotations(folder, int.MaxValue))
                foreach (var raft in kv.Value)
                    rafts.Add((folder, raft));

        // Counted before any filtering, so TotalFound and the message show every parsed
        // annotation.
        int totalAnnotations = rafts.Count;

        // Blank labels are dropped and duplicates that differ only by case collapse to one.
        var wellLabels = rafts.Select(x => x.Raft.WellLabel)
            .Where(w => !string.IsNullOrWhiteSpace(w)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(w => w, WellLabelComparer.Instance)
            .ToList();

        // Built from the unfiltered rafts, so AllClasses lists every class no matter which filter
        // is active.
        var allClasses = rafts
            .GroupBy(x => NormalizeAnnotation(x.Raft.ClassLabel))
            .Select(g => (ClassName: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var availableClasses = allClasses
            .Select(x => x.ClassName)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A scope is offered only if at least one raft has the identifiers
        // ImageCheckScopeResolver.CanUse needs for it.
        var availableScopes = new[]
            {
                ImageCheckScope.Raft,
                ImageCheckScope.Well,
                ImageCheckScope.Plate,
                ImageCheckScope.FOV,
                ImageCheckScope.Cell,
                ImageCheckScope.Row,
                ImageCheckScope.Column
            }
            .Where(scope => rafts.Any(x => ImageCheckScopeResolver.CanUse(scope, x.Raft.ObjectID, x.Raft.RaftID, x.Raft.WellLabel, x.Raft.FOV)))
            .ToArray();

        var compiledFilter = new CompiledAnnotationFilter(filter);
        // With no filter, picked rafts are left out.
        bool includePicked = filter?.IncludePicked ?? false;
        var classified = ClassifyAndFilterRafts(rafts, compiledFilter, includePicked);
        int pickedCount = classified.PickedCount;
        var records = classified.Records;

        // Grouping is case-insensitive, so the key is the first spelling met in each group.
        var classCounts = records
            .GroupBy(x => NormalizeAnnotation(x.Raft.ClassLabel), StringComparer.OrdinalIgnoreCase)
            .Select(g => (ClassName: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Maps each class to its rank by frequency. With counts A:5 and B:3, A maps to 0 and B to
        // 1, so every A record sorts ahead of every B record.
        var classOrder = classCounts.Select((x, i) => (x.ClassName, i)).ToDictionary(x => x.ClassName, x => x.i, StringComparer.OrdinalIgnoreCase);

        IOrderedEnumerable<(INCELL_Folder Folder, RaftInfoS Raft, bool IsPicked)> dst;

        if (filter?.Randomize != true)
        {
            dst = records
                .OrderBy(x => classOrder.TryGetValue(NormalizeAnnotation(x.Raft.ClassLabel), out int by) ? by : int.MaxValue)
                .ThenBy(x => x.Folder.PlateID, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Raft.WellLabel, WellLabelComparer.Instance)
                .ThenBy(x => TryParseFovOneBased(x.Raft.FOV, out int cf) ? cf : int.MaxValue)
                .ThenBy(x => x.Raft.RaftID, StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Within a class the seeded key built from plate, well, FOV, raft and object IDs gives
            // the same shuffle for the same seed; the later keys only break ties.
            dst = records
                .OrderBy(x => classOrder.TryGetValue(NormalizeAnnotation(x.Raft.ClassLabel), out int ch) ? ch : int.MaxValue)
                .ThenBy(x => StableRandomKey(filter.RandomSeed, "record", x.Folder.PlateID, x.Raft.WellLabel, x.Raft.FOV, x.Raft.RaftID, x.Raft.ObjectID))
                .ThenBy(x => x.Folder.PlateID, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Raft.WellLabel, WellLabelComparer.Instance)
                .ThenBy(x => TryParseFovOneBased(x.Raft.FOV, out int ci) ? ci : int.MaxValue)
                .ThenBy(x => x.Raft.RaftID, StringComparer.OrdinalIgnoreCase);
        }

        // Negative MaxPerWell clamps to 0. The cap runs on the already ordered sequence, keyed by
        // plate and well, so the ordering decides which records survive.
        int max = Math.Max(0, filter?.MaxPerWell ?? 0);
        var limited = ApplyMaxPerWell(dst, max, x => x.Folder.PlateID, x => x.Raft.WellLabel).ToList();
        // These counts reflect the capped list, and they are what the result reports as class
        // counts.
        var limitedClassCounts = limited
            .GroupBy(x => NormalizeAnnotation(x.Raft.ClassLabel))
            .Select(g => (ClassName: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Paging happens after the cap. With 250 limited records, offset 200 and maxToLoad 100, 50
        // records are returned; a maxToLoad of 0 or less returns the rest.
        var selected = limited
            .Skip(Math.Max(0, offset))
            .Take(maxToLoad <= 0 ? int.MaxValue : maxToLoad)
            .ToList();

        // Source records are built only for the returned page, not for every match.
        var records2 = selected.Select(x => BuildSourceRecord(x.Folder, x.Raft, x.IsPicked)).ToList();

        // The "after Max Per Well" wording appears only when the cap actually removed records.
        string msg = max > 0 && limited.Count != records.Count
            ? $"{limited.Count}/{records.Count} annotations matched after Max Per Well ({totalAnnotations} total annotations)."
            : $"{limited.Count}/{totalAnnotations} annotations matched.";

        return new AnnotationCheckQueryResult(
            records2,
            limitedClassCounts,
            wellLabels,
            availableClasses,
            msg,
            totalAnnotations,
            limited.Count,
            Math.Max(0, offset),
            pickedCount)
        {
            AllClasses = allClasses,
            AvailableScopes = availableScopes
        };
    }

    public AnnotationSaveResult SaveAnnotations(
        IReadOnlyList<AnnotationSaveItem> items,
        string outputFolder,
        bool exportManualImages,
        bool exportPredictedImages,
        bool saveBackAnnotations)
    {
        // With nothing to save, no folder or report is created and the output folder comes back
        // unchanged.
        if (items == null || items.Count == 0)
        {
            return new AnnotationSaveResult(0, 0, 0, outputFolder, "No annotation crops are loaded.");
        }
        // A blank folder falls back to a "ReSave" subfolder of the platform default folder.
        outputFolder = string.IsNullOrWhiteSpace(outputFolder)
            ? Path.Combine(Store_Validation_Parameters.GetPlatformDefaultFolder(), "ReSave")
            : outputFolder.Trim();
        Directory.CreateDirectory(outputFolder);

        int imagesSaved = 0;
        int changed = 0;
        // Keyed by folder, plate and group name, so a group touched by several rafts is saved only
        // once.
        var groupsToSave = new Dictionary<string, XDCE_ImageGroup>(StringComparer.OrdinalIgnoreCase);
        var exportedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var report = new List<string> { "PlateID\tWellLabel\tFOV\tRaftID\tModelName\tNew Annotation\tOriginal Annotation\tDetails" };

        foreach (var item in items)
        {
            var r = item.Record;
            var raft = r.Raft;
            string current = NormalizeAnnotation(item.CurrentAnnotation);
            string original = NormalizeAnnotation(r.OriginalAnnotation);
            string note = NormalizeNote(r.Note);
            // Every item gets a report row, whether or not its image is exported.
            report.Add($"{raft.PlateID}\t{raft.WellLabel}\t{raft.FOV}\t{raft.RaftID}\t{r.ModelName}\t{current}\t{original}\t{note}");

            bool isManual = IsManualAnnotation(r.Raft);
            // Both values are normalized and compared ignoring case, so an edit that only changes
            // case is not a change.
            bool isChanged = !string.Equals(current, original, StringComparison.OrdinalIgnoreCase);

            // The manual flag covers manual or edited annotations, and the predicted flag covers
            // untouched predictions. An item edited from A to B is exported only under the manual
            // flag, into folder B.
            if ((exportManualImages && (isManual || isChanged)) || (exportPredictedImages && !isManual && !isChanged))
            {
                string classDir = Path.Combine(outputFolder, SanitizePathPart(current));
                Directory.CreateDirectory(classDir);
                // exportedPaths records the names used in this run so two crops never share a file
                // path.
                string fileName = BuildUniqueExportImagePath(classDir, r, exportedPaths);
                File.WriteAllBytes(fileName, r.ExportBmp);
                imagesSaved++;
            }

            if (isChanged)
            {
                changed++;
                // The change count rises even when applying the change fails; only groups that
                // were successfully changed are queued for saving.
                if (TryApplyAnnotationChange(r, current, note, out var changedGroup) && changedGroup != null)
                {
                    groupsToSave[r.Folder.FullPath + "|" + r.Folder.PlateID + "." + changedGroup.NameAtLevel] = changedGroup;
                }
            }
        }

        int xmlSaved = 0;
        if (saveBackAnnotations)
        {
            // When saveBackAnnotations is false, changes are still counted but no XML file is
            // written.
            foreach (var group in groupsToSave.Values)
            {
                // AdjustedPath is preferred; a group with no folder or no points list is skipped
                // and not counted.
                string xmlFolder = group.ParentFolder?.AdjustedPath ?? group.ParentFolder?.FullPath ?? "";
                if (string.IsNullOrWhiteSpace(xmlFolder) || group.ImageCheck_PointsList == null) continue;
                group.ImageCheck_PointsList.SaveDefault(xmlFolder);
                xmlSaved++;
            }
        }

        // The timestamp goes down to the second, and the report is written even if no images were
        // exported.
        string reportPath = Path.Combine(outputFolder, "AnnotationCheck_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".tsv");
        File.WriteAllLines(reportPath, report);

        string message = $"Saved {imagesSaved} crop image(s) to {outputFolder}." + Environment.NewLine +
                         $"Changed {changed} annotation(s); saved {xmlSaved} ImageCheck XML file(s)." + Environment.NewLine +
                         $"Report: {reportPath}";
        return new AnnotationSaveResult(imagesSaved, xmlSaved, changed, outputFolder, message);
    }
}
