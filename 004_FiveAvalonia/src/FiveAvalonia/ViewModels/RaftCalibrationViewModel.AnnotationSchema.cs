/*
 * Keeps the annotation class schema, the annotation choices list, the plate-wide annotation counts
 * and the tile layout sizes consistent with one another. Label edits are matched to schema labels,
 * added to the schema if needed and then reflected in the choices list and the selection. A count
 * cache, kept up to date by deltas, a background recount or a recount on demand, drives a sync
 * that adds and removes schema entries. Schema and spot-color dialogs write their edits back to
 * loaded annotations, the saved XML and the tiles. Tile card and grid sizes are computed from
 * TileImageSize.
 */
using FIVE.VelveRia;
using FIVE.ImageCheck;
using FiveAvalonia.Mvvm;
using FiveAvalonia.Services;


namespace FiveAvalonia.ViewModels;

public sealed partial class RaftCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Maps free text to a schema label, returning "" for blank input. A case-insensitive exact
    /// match returns the schema's own spelling, so "cat" becomes "Cat". Otherwise the label with
    /// the highest FuzzySharp WeightedRatio score (0 to 100) wins, and ties keep the earlier label
    /// because the comparison is strict. With an empty schema, best stays -1 and the trimmed input
    /// is returned unchanged.
    /// </summary>
    public string NormalizeAnnotationLabel(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        string input = raw.Trim();

        foreach (var (schemaLabel, _) in _classSchema)
        {
            if (string.Equals(input, schemaLabel, StringComparison.OrdinalIgnoreCase))
                return schemaLabel;
        }

        int best = -1;
        string match = input;
        foreach (var (schemaLabel, _) in _classSchema)
        {
            int score = FuzzySharp.Fuzz.WeightedRatio(input, schemaLabel);
            if (score > best)
            {
                best = score;
                match = schemaLabel;
            }
        }

        // 85 is the acceptance cutoff: a best score of 84 keeps the user's text as typed, so it
        // can become a new class.
        return best >= 85 ? match : input;
    }

    /// <summary>
    /// Returns true only when a new entry was actually appended. Blank labels, reserved labels and
    /// case-insensitive duplicates of existing entries are rejected. Callers use the return value
    /// to tell a new class from one that was only selected.
    /// </summary>
    private bool EnsureClassSchemaEntry(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return false;

        string normalized = label.Trim();
        if (IsReservedAnnotationLabel(normalized))
            return false;

        if (_classSchema.Any(entry => string.Equals(entry.Label, normalized, StringComparison.OrdinalIgnoreCase)))
            return false;

        // The color is generated from the index the new entry will take and from its label.
        _classSchema.Add((normalized, GenerateClassColor(_classSchema.Count, normalized)));
        OnPropertyChanged(nameof(ClassSchema));
        RebuildAnnotationChoices();

        // ViewSchema tiles take their color from the class schema, so a newly
        // added class must recolor/badge the tiles that already carry it.
        // (Calibration mode references no colors, so skip the full tile churn.)
        if (ViewSchemaMode)
            UpdateTiles();
        return true;
    }

    /// <summary>
    /// Resolves the current selection against the choices before they change, then updates the list
    /// in place. The default choice comes first, followed by schema labels, with case-insensitive
    /// duplicates dropped.
    /// </summary>
    private void RebuildAnnotationChoices()
    {
        string selection = ResolveAnnotationChoice(_selectedAnnotationLabel);

        // Mutate in place: the ComboBox's ItemCollection subscribes to this
        // instance's CollectionChanged, so reassigning to a new collection
        // would sever the binding and spam "No suitable setter" on every open.
        var desired = new List<string>(_classSchema.Count + 1) { AnnotationDefaultChoice };
        foreach (var (label, _) in _classSchema)
        {
            if (!desired.Contains(label, StringComparer.OrdinalIgnoreCase))
                desired.Add(label);
        }

        // Removal runs backwards so that RemoveAt does not shift indices that have not been
        // checked yet.
        for (int i = AnnotationChoices.Count - 1; i >= 0; i--)
        {
            if (!desired.Contains(AnnotationChoices[i], StringComparer.OrdinalIgnoreCase))
                AnnotationChoices.RemoveAt(i);
        }

        // Existing items keep their positions and missing labels are appended at the end. After a
        // rename, the choices order can therefore differ from the schema order.
        foreach (var label in desired)
        {
            if (!AnnotationChoices.Contains(label, StringComparer.OrdinalIgnoreCase))
                AnnotationChoices.Add(label);
        }

        // Falls back to the default choice when the previous selection is no longer offered. The
        // forced notify makes the bound control re-read the selection even when the value did not
        // change.
        SetSelectedAnnotationLabel(AnnotationChoices.Contains(selection, StringComparer.OrdinalIgnoreCase)
            ? selection
            : AnnotationDefaultChoice, forceNotify: true);
    }

    /// <summary>
    /// forceNotify raises the change event even when SetProperty found the value equal and raised
    /// nothing.
    /// </summary>
    private void SetSelectedAnnotationLabel(string value, bool forceNotify = false)
    {
        string normalized = ResolveAnnotationChoice(value);
        bool changed = SetProperty(ref _selectedAnnotationLabel, normalized, nameof(SelectedAnnotationLabel));
        if (!changed && forceNotify)
            OnPropertyChanged(nameof(SelectedAnnotationLabel));
    }

    private string ResolveAnnotationChoice(string? value)
    {
        // Blank or null input counts as the default choice. While the choices list is null or
        // empty, the trimmed text is returned as is, so a selection made before the list is first
        // built is not lost.
        string selection = string.IsNullOrWhiteSpace(value) ? AnnotationDefaultChoice : value.Trim();
        if (AnnotationChoices == null || AnnotationChoices.Count == 0)
            return selection;

        // Return the canonical instance from AnnotationChoices so SetProperty sees a
        // genuine new reference and OnPropertyChanged fires. When selection is already
        // SelectedAnnotationLabel (the common FTUE case), returning `value` unchanged
        // would make SetProperty skip notification and leave the ComboBox with nothing
        // selected -- the dropdown opens (lazy collection) but shows a blank.
        return AnnotationChoices.FirstOrDefault(
            c => string.Equals(c, selection, StringComparison.OrdinalIgnoreCase))
            ?? AnnotationDefaultChoice;
    }

    /// <summary>
    /// Reports whether a real class is selected. Both blank and the default choice count as "no
    /// selection", and in that case the out value is "".
    /// </summary>
    private bool HasSelectedSchemaAnnotation(out string annotation)
    {
        annotation = SelectedAnnotationLabel?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(annotation) ||
            string.Equals(annotation, AnnotationDefaultChoice, StringComparison.OrdinalIgnoreCase))
        {
            annotation = "";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Normalizes the custom annotation text and then makes sure it exists in the schema. The text
    /// property is written back only when normalization actually changed it (ordinal comparison),
    /// so a case-only correction still shows in the UI. Blank text ends up as "", and
    /// EnsureClassSchemaEntry rejects it.
    /// </summary>
    public void CommitAnnotationLabelFromUi()
    {
        string normalized = NormalizeAnnotationLabel(_customAnnotationText);
        if (!string.Equals(normalized, _customAnnotationText, StringComparison.Ordinal))
            CustomAnnotationText = normalized;
        EnsureClassSchemaEntry(normalized);
    }

    private async Task AddCustomAnnotationAsync()
    {
        if (_dialogs == null)
        {
            Status = "Dialog service unavailable.";
            AppendOutput(Status);
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, which the property and status
        // updates below depend on.
        var result = await _dialogs.ShowFieldEditorAsync(
            "Custom Annotation",
            [("Annotation", "")]
        ).ConfigureAwait(true);
        // A cancelled dialog (null), a missing field or a blank value all end the command without
        // any change.
        if (result == null || !result.TryGetValue("Annotation", out var value) || string.IsNullOrWhiteSpace(value))
            return;

        string annotation = value.Trim();
        bool wasNew = EnsureClassSchemaEntry(annotation);
        // The label is selected even when it was not added, for example when it already exists or
        // is reserved. The status text shows which of the two cases happened.
        SelectedAnnotationLabel = annotation;

        Status = wasNew
            ? $"Added custom annotation '{annotation}'. Click a dot to override it, or click empty image space to add it."
            : $"Selected annotation '{annotation}'. Click a dot to override it.";
        AppendOutput(Status);
    }

    private async Task EditClassSchemaAsync()
    {
        if (_dialogs == null)
        {
            Status = "Dialog service unavailable.";
            AppendOutput(Status);
            return;
        }

        // Syncing before the rows are built means the dialog lists exactly the classes that
        // currently have annotations.
        var counts = GetAnnotationCountsAcrossPlate();
        SyncClassSchemaWithAnnotationCounts(counts);

        // Good and Bad always occupy the first two rows. ApplyEditedSchemaRows depends on this and
        // maps row i+2 back to schema entry i, so any reordering here must be matched there.
        var rows = new List<SchemaRow>
        {
            new("Green", "40C040", "Good", counts.GetValueOrDefault("Good", 0)),
            new("Red", "E04040", "Bad", counts.GetValueOrDefault("Bad", 0)),
        };
        foreach (var (label, hex) in _classSchema)
            rows.Add(new(RaftCalHelpers.ColorNameForHex(hex), hex, label, counts.GetValueOrDefault(label, 0)));

        // A null result means the dialog was dismissed, and nothing is applied.
        var edited = await _dialogs.ShowSchemaAsync("Classification Schema", rows);
        if (edited == null)
            return;

        // The count is the number of label changes plus the number of color changes, so renaming
        // and recoloring the same class counts as 2.
        int changedCount = ApplyEditedSchemaRows(edited);
        if (changedCount > 0)
        {
            // Auto-save every well that commits to disk under the new schema.
            SaveAllLoadedImageCheckXml(out int wellsSaved, out int pointsSaved);
            Status = $"Updated {changedCount} schema edit(s); saved {pointsSaved} point(s) across {wellsSaved} well(s).";
        }
        else
        {
            Status = "Schema unchanged.";
        }
        AppendOutput(Status);
        UpdateTiles();
    }

    /// <summary>
    /// Builds a color list of spot categories from three sources, in order: configured spot
    /// channels, the latest category counts in the folder, and colors already saved in the store.
    /// Names are deduplicated case-insensitively, and the first spelling seen is kept.
    /// </summary>
    private async Task EditSpotColorsAsync()
    {
        if (_dialogs == null)
        {
            Status = "Dialog service unavailable.";
            AppendOutput(Status);
            return;
        }

        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // seen.Add returns false for a name that was already added, so each category appears once
        // in the order it was first found.
        void Add(string? n) { if (!string.IsNullOrWhiteSpace(n) && seen.Add(n.Trim())) names.Add(n.Trim()); }

        if (_cropSettings?.Spot_Channels != null)
            foreach (var ch in _cropSettings.Spot_Channels)
                if (ch != null && ch.Wavelength > 0) Add(string.IsNullOrWhiteSpace(ch.Name) ? "Spot" : ch.Name);

        var counts = _spots.LoadLatestSpotCategoryCounts(Folder);
        foreach (var c in counts.Keys) Add(c);
        foreach (var saved in DORNEVIA.Seg.SpotColorStore.Snapshot().Keys) Add(saved);

        if (names.Count == 0)
        {
            Status = "No spot categories to color yet — add a Spot Wavelength first.";
            AppendOutput(Status);
            return;
        }

        var rows = new List<SchemaRow>(names.Count);
        foreach (var name in names)
        {
            string hex = DORNEVIA.Seg.SpotColorStore.ColorForName(name);
            rows.Add(new SchemaRow(RaftCalHelpers.ColorNameForHex(hex), hex, name, counts.GetValueOrDefault(name, 0)));
        }

        var palette = new List<SchemaColorChoice>(DORNEVIA.Seg.SpotColorStore.Palette.Length);
        foreach (var (paletteName, paletteHex) in DORNEVIA.Seg.SpotColorStore.Palette)
            palette.Add(new SchemaColorChoice(paletteName, paletteHex));

        var edited = await _dialogs.ShowSchemaAsync("Spot Schema", rows, palette);
        if (edited == null)
            return;

        // Later rows with the same label (case-insensitive) overwrite earlier ones, and rows with
        // blank labels are dropped before the whole map is handed to SetAll.
        var colorByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in edited)
        {
            if (!string.IsNullOrWhiteSpace(row.Label))
                colorByName[row.Label.Trim()] = row.ColorHex;
        }
        DORNEVIA.Seg.SpotColorStore.SetAll(colorByName);

        Status = $"Spot colors updated for {colorByName.Count} categor{(colorByName.Count == 1 ? "y" : "ies")}.";
        AppendOutput(Status);
        UpdateTiles();
    }

    /// <summary>
    /// Always returns a new case-insensitive copy, so callers can change the result without
    /// touching the shared cache.
    /// </summary>
    private Dictionary<string, int> GetAnnotationCountsAcrossPlate()
    {
        // Cached backing store — the schema editor opens off this. The cache
        // is kept live by BumpAnnotationCountCache / SyncClassSchemaWithAnnotationCounts
        // on every annotation mutation, and warmed in the background after each
        // full plate load. Falls back to a synchronous walk if the warmup hasn't
        // completed yet.
        lock (_annotationCountCacheLock)
        {
            if (!_annotationCountCacheDirty && _annotationCountCache != null)
                return new Dictionary<string, int>(_annotationCountCache, StringComparer.OrdinalIgnoreCase);
        }

        // The plate walk runs outside the lock, so a long walk does not block delta updates or
        // other readers. Whichever writer finishes last sets the cache.
        var counts = CountAnnotationsAcrossPlateCore();
        lock (_annotationCountCacheLock)
        {
            _annotationCountCache = counts;
            _annotationCountCacheDirty = false;
            return new Dictionary<string, int>(_annotationCountCache, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Rebuilds the choices only when none exist yet. Otherwise it re-applies the current selection
    /// with a forced notify so the bound control shows it again.
    /// </summary>
    private void RefreshAnnotationChoicesFromLoadedAnnotations()
    {
        var counts = GetAnnotationCountsAcrossPlate();
        SyncClassSchemaWithAnnotationCounts(counts);

        if (AnnotationChoices.Count == 0)
        {
            RebuildAnnotationChoices();
            return;
        }

        SetSelectedAnnotationLabel(_selectedAnnotationLabel, forceNotify: true);
    }

    /// <summary>
    /// Makes the schema match the classes that have a positive count, leaving out reserved labels.
    /// A custom class that was added but has no annotations yet is removed by this sync. Returns
    /// true if any entry was added or removed. Example: schema [A, B] with counts {B:3, C:1,
    /// Good:9} becomes [B, C], and C gets a color generated for index 1.
    /// </summary>
    private bool SyncClassSchemaWithAnnotationCounts(IReadOnlyDictionary<string, int> counts)
    {
        var activeLabels = counts
            .Where(kvp => kvp.Value > 0 && !IsReservedAnnotationLabel(kvp.Key))
            .Select(kvp => kvp.Key.Trim())
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        bool changed = false;
        // The loop runs backwards so RemoveAt does not skip the entry that moves into the freed
        // index.
        for (int i = _classSchema.Count - 1; i >= 0; i--)
        {
            if (activeLabels.Contains(_classSchema[i].Label, StringComparer.OrdinalIgnoreCase))
                continue;

            _classSchema.RemoveAt(i);
            changed = true;
        }

        foreach (string label in activeLabels)
        {
            if (_classSchema.Any(entry => string.Equals(entry.Label, label, StringComparison.OrdinalIgnoreCase)))
                continue;

            _classSchema.Add((label, GenerateClassColor(_classSchema.Count, label)));
            changed = true;
        }

        // Dependents are notified only on a real change, which avoids rebuilding the choices and
        // tiles on every count update.
        if (changed)
        {
            OnPropertyChanged(nameof(ClassSchema));
            RebuildAnnotationChoices();
            if (ViewSchemaMode)
                UpdateTiles();
        }

        return changed;
    }

    /// <summary>
    /// Good, Bad and Original are built-in outcomes and never enter the custom schema. The check
    /// trims the label and ignores case.
    /// </summary>
    private static bool IsReservedAnnotationLabel(string? label)
    {
        return string.Equals(label?.Trim(), "Good", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label?.Trim(), "Bad", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label?.Trim(), "Original", StringComparison.OrdinalIgnoreCase);
    }

    private void InvalidateAnnotationCountCache(bool warm)
    {
        // warm=true re-walks the plate after a full load so the schema editor's
        // cold-open cost stays low. warm=false marks the cache dirty for lazy
        // recompute on next read — used after mass mutations like load-time
        // dedup where the immediate UI work is already large enough.
        lock (_annotationCountCacheLock)
        {
            _annotationCountCacheDirty = true;
            // Raising the version makes any warmup walk that is already running throw away its
            // result and start over.
            _annotationCountCacheVersion++;
        }
        if (warm)
            StartAnnotationCountWarmup();

        // NotifyHasAnnotationsChanged marshals to the UI thread —
        // the warmup task and bulk-load paths can be background.
        NotifyHasAnnotationsChanged();
    }

    /// <summary>
    /// Scans the wells on each read and is true as soon as one well has at least one point, whether
    /// or not that point carries annotations.
    /// </summary>
    public bool HasAnnotations
    {
        get
        {
            var wells = Folder?.XDCE?.Wells;
            if (wells == null) return false;
            foreach (var wellKvp in wells)
            {
                var list = wellKvp.Value?.ImageCheck_PointsList;
                if (list?.Points != null && list.Points.Count > 0)
                    return true;
            }
            return false;
        }
    }

    private void NotifyHasAnnotationsChanged()
    {
        void Raise()
        {
            OnPropertyChanged(nameof(HasAnnotations));
            CheckAnnotationsCommand?.RaiseCanExecuteChanged();
        }

        // Runs directly on the UI thread, or posts there otherwise, so property-change and
        // CanExecute events are raised on the UI thread.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            Raise();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(Raise);
    }

    /// <summary>
    /// Starts at most one background recount at a time. A request made while a recount is running
    /// returns at once, and the version check below picks up any changes made in the meantime.
    /// </summary>
    private void StartAnnotationCountWarmup()
    {
        lock (_annotationCountCacheLock)
        {
            // Coalesce back-to-back invalidations — only one walk per pass.
            if (_annotationCountWarmupTask is { IsCompleted: false })
                return;
            _annotationCountWarmupTask = Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        int snapshotVersion;
                        // The version is read before the walk so the result can be checked against
                        // mutations that happened while the walk ran.
                        lock (_annotationCountCacheLock) { snapshotVersion = _annotationCountCacheVersion; }
                        var counts = CountAnnotationsAcrossPlateCore();
                        lock (_annotationCountCacheLock)
                        {
                            if (snapshotVersion != _annotationCountCacheVersion)
                                continue;  // mutated during the walk — redo against fresh data
                            _annotationCountCache = counts;
                            _annotationCountCacheDirty = false;
                            break;
                        }
                    }
                }
                catch
                {
                    // Background warmup — on failure next read recomputes lazily.
                }
                finally
                {
                    // Clears the task reference on success and on failure, so the next
                    // invalidation can start a new walk.
                    lock (_annotationCountCacheLock) { _annotationCountWarmupTask = null; }
                }
            });
        }
    }

    private void BumpAnnotationCountCache(string label, int delta)
    {
        ApplyAnnotationCountDeltas((label, delta));
    }

    /// <summary>
    /// Patches the cached counts in place and then syncs the schema from a copy. Labels are
    /// trimmed, and blank labels are counted under "(unlabeled)". A count that drops to zero or
    /// below removes its key. Example: cache {A:1} with delta (A, -1) gives 0, so A is removed, and
    /// the sync then drops A from the schema.
    /// </summary>
    private void ApplyAnnotationCountDeltas(params (string Label, int Delta)[] deltas)
    {
        // An empty call, or one where every delta is zero, returns before taking the lock or
        // notifying.
        if (deltas.Length == 0 || deltas.All(delta => delta.Delta == 0))
            return;

        Dictionary<string, int>? snapshot = null;
        lock (_annotationCountCacheLock)
        {
            // Only patch the cache when we already have a steady-state snapshot.
            // If it's dirty, the next reader will recompute it from scratch — a
            // partial in-place update would just leave it stale until then.
            if (_annotationCountCache == null || _annotationCountCacheDirty)
                return;

            foreach (var (inputLabel, changeAmount) in deltas)
            {
                if (changeAmount == 0)
                    continue;

                string trimmed = string.IsNullOrWhiteSpace(inputLabel)
                    ? "(unlabeled)"
                    : inputLabel.Trim();
                _annotationCountCache.TryGetValue(trimmed, out int existing);
                int updated = existing + changeAmount;
                if (updated <= 0)
                    _annotationCountCache.Remove(trimmed);
                else
                    _annotationCountCache[trimmed] = updated;
            }

            snapshot = new Dictionary<string, int>(_annotationCountCache, StringComparer.OrdinalIgnoreCase);
        }

        // Sync outside the cache lock.
        SyncClassSchemaWithAnnotationCounts(snapshot);
        NotifyHasAnnotationsChanged();
    }

    /// <summary>
    /// Counts annotations over every well by class value. The case-insensitive dictionary merges
    /// "cat" and "Cat" into one key, under the spelling seen first.
    /// </summary>
    private Dictionary<string, int> CountAnnotationsAcrossPlateCore()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        if (Folder?.XDCE?.Wells == null)
            return counts;

        foreach (var xdceWell in ((XDCE_ImageGroup)Folder.XDCE).Wells.Values)
        {
            var points = xdceWell.ImageCheck_PointsList;
            if (points?.Points == null)
                continue;

            foreach (var cell in points.Points)
            {
                if (cell?.Annotations == null)
                    continue;

                foreach (var ann in cell.Annotations)
                {
                    string annText = RaftCalHelpers.AnnotationClassValue(ann);
                    counts[annText] = counts.GetValueOrDefault(annText, 0) + 1;
                }
            }
        }

        return counts;
    }

    /// <summary>
    /// Applies dialog rows to the schema by position, skipping the two fixed Good and Bad rows. If
    /// the dialog returns fewer rows, only the overlapping entries are processed. Example: schema
    /// [A, B] with rows [Good, Bad, A2, B] renames A to A2 in memory and in loaded annotations, and
    /// returns 1.
    /// </summary>
    private int ApplyEditedSchemaRows(IReadOnlyList<SchemaRow> rows)
    {
        int changedCount = 0;

        if (rows.Count <= 2 || _classSchema.Count == 0)
            return changedCount;

        string oldSelectedAnnotation = SelectedAnnotationLabel;
        string? newSelectedAnnotation = null;

        var originalLabels = _classSchema.Select(entry => entry.Label).ToList();
        // Reserved labels are seeded so that no edit can rename a class to Good, Bad or Original.
        var editedLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Good",
            "Bad",
            "Original"
        };

        int planLength = Math.Min(_classSchema.Count, rows.Count - 2);
        for (int i = 0; i < planLength; i++)
        {
            var row = rows[i + 2];
            var (oldLabel, oldHex) = _classSchema[i];
            string newLabel = NormalizeEditedClassLabel(row.Label, oldLabel, i, originalLabels, editedLabels);
            editedLabels.Add(newLabel);

            // A color that cannot be parsed keeps the old color instead of failing.
            string newHex = RaftCalHelpers.TryNormalizeHex(row.ColorHex, out var normalizedHex)
                ? normalizedHex
                : oldHex;
            bool labelChanged = !string.Equals(oldLabel, newLabel, StringComparison.Ordinal);
            bool colorChanged = !string.Equals(oldHex, newHex, StringComparison.OrdinalIgnoreCase);
            if (!labelChanged && !colorChanged)
                continue;

            _classSchema[i] = (newLabel, newHex);

            if (labelChanged)
            {
                RenameLoadedAnnotationClass(oldLabel, newLabel);
                // If the renamed class was selected, the selection follows it to the new name once
                // the choices are rebuilt.
                if (string.Equals(oldSelectedAnnotation, oldLabel, StringComparison.OrdinalIgnoreCase))
                    newSelectedAnnotation = newLabel;
                changedCount++;
            }

            if (colorChanged)
                changedCount++;
        }

        if (changedCount > 0)
        {
            ApplySchemaColorsToLoadedAnnotations();
            // Mark the cache dirty; it is recomputed lazily.
            InvalidateAnnotationCountCache(warm: false);
            OnPropertyChanged(nameof(ClassSchema));
            RebuildAnnotationChoices();
            if (!string.IsNullOrWhiteSpace(newSelectedAnnotation) &&
                AnnotationChoices.Contains(newSelectedAnnotation, StringComparer.OrdinalIgnoreCase))
            {
                SelectedAnnotationLabel = newSelectedAnnotation;
            }
        }

        return changedCount;
    }

    /// <summary>
    /// Returns the edited label, or the old one when the edit is blank, reserved, equal to another
    /// entry's original label, or already used by an earlier row. Because of the original-label
    /// check, swapping two names in one edit is rejected: renaming entry 0 "Cat" to "Dog" while
    /// entry 1 is "Dog" keeps "Cat".
    /// </summary>
    private static string NormalizeEditedClassLabel(
        string? editedLabel,
        string fallbackLabel,
        int schemaIndex,
        IReadOnlyList<string> originalLabels,
        ISet<string> editedLabels)
    {
        string label = (editedLabel ?? "").Trim();
        if (string.IsNullOrWhiteSpace(label) || IsReservedAnnotationLabel(label))
            return fallbackLabel;

        if (originalLabels
                .Where((_, index) => index != schemaIndex)
                .Any(original => string.Equals(original, label, StringComparison.OrdinalIgnoreCase)) ||
            editedLabels.Contains(label))
        {
            return fallbackLabel;
        }

        return label;
    }

    /// <summary>
    /// Renames matching annotations in every loaded well and marks each changed well for saving.
    /// The name is rewritten only where it matched the old class. Other names are left as they
    /// were.
    /// </summary>
    private void RenameLoadedAnnotationClass(string oldLabel, string newLabel)
    {
        if (Folder?.XDCE?.Wells == null || string.IsNullOrWhiteSpace(oldLabel) || string.IsNullOrWhiteSpace(newLabel))
            return;

        foreach (var xdceWell in ((XDCE_ImageGroup)Folder.XDCE).Wells.Values)
        {
            var points = xdceWell.ImageCheck_PointsList;
            if (points?.Points == null)
                continue;

            bool changed = false;
            foreach (var cell in points.Points)
            {
                if (cell?.Annotations == null)
                    continue;

                foreach (var ann in cell.Annotations)
                {
                    if (!string.Equals(RaftCalHelpers.AnnotationClassValue(ann), oldLabel, StringComparison.OrdinalIgnoreCase))
                        continue;

                    ann.Value = newLabel;
                    if (string.Equals(ann.Name?.Trim(), oldLabel, StringComparison.OrdinalIgnoreCase))
                        ann.Name = newLabel;
                    changed = true;
                }
            }

            if (changed)
                points.Dirty_Saved = true;
        }
    }

    /// <summary>
    /// Recolors every loaded annotation whose class is in the schema and marks its well for saving,
    /// even when the color is unchanged. Annotations whose class is not in the schema keep their
    /// current color.
    /// </summary>
    private void ApplySchemaColorsToLoadedAnnotations()
    {
        if (Folder?.XDCE?.Wells == null)
            return;

        foreach (var xdceWell in ((XDCE_ImageGroup)Folder.XDCE).Wells.Values)
        {
            var points = xdceWell.ImageCheck_PointsList;
            if (points?.Points == null)
                continue;

            foreach (var cell in points.Points)
            {
                if (cell?.Annotations == null)
                    continue;

                foreach (var ann in cell.Annotations)
                {
                    string? colorHex = FindClassColorHex(RaftCalHelpers.AnnotationClassValue(ann));
                    if (colorHex == null)
                        continue;

                    ann.Color = RaftCalHelpers.DrawingColorFromHex(colorHex, FIVE.Geometry.Scalar.Yellow);
                    points.Dirty_Saved = true;
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive lookup of a schema color by trimmed label. Returns null for blank or
    /// unknown labels.
    /// </summary>
    private string? FindClassColorHex(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;

        foreach (var (schemaLabel, colorHex) in _classSchema)
        {
            if (string.Equals(schemaLabel, label.Trim(), StringComparison.OrdinalIgnoreCase))
                return colorHex;
        }

        return null;
    }

    public string CalibrationGuidance
    {
        get => _calibrationGuidance;
        private set => SetProperty(ref _calibrationGuidance, value);
    }

    public string SavedCalibrationText
    {
        get => _savedCalibrationText;
        private set => SetProperty(ref _savedCalibrationText, value);
    }

    public string ImageCheckStatus
    {
        get => _imageCheckStatus;
        private set => SetProperty(ref _imageCheckStatus, value);
    }

    // Tile geometry
    public double TileImageSize
    {
        get => _tileImageSize;
        private set
        {
            if (SetProperty(ref _tileImageSize, value))
            {
                OnPropertyChanged(nameof(TileCardWidth));
                OnPropertyChanged(nameof(TileCardHeight));
                OnPropertyChanged(nameof(TileGap));
                OnPropertyChanged(nameof(TileGridWidth));
                OnPropertyChanged(nameof(TileGridHeight));
                OnPropertyChanged(nameof(CenterRailMinWidth));
                RefreshFullscreenTile();
            }
        }
    }

    public double WindowWidth
    {
        get => _windowWidth;
        // RefreshFullscreenTile runs only when SetProperty reports a real change, so setting the
        // same size again does nothing.
        set { if (SetProperty(ref _windowWidth, value)) RefreshFullscreenTile(); }
    }

    public double WindowHeight
    {
        get => _windowHeight;
        set { if (SetProperty(ref _windowHeight, value)) RefreshFullscreenTile(); }
    }

    public double LeftRailWidth
    {
        get => _leftRailWidth;
        private set { if (SetProperty(ref _leftRailWidth, value)) RefreshFullscreenTile(); }
    }

    public double RightRailWidth
    {
        get => _rightRailWidth;
        private set { if (SetProperty(ref _rightRailWidth, value)) RefreshFullscreenTile(); }
    }

    /// <summary>
    /// Medium mode covers image sizes above 420 up to and including 540, with the lower bound
    /// excluded and the upper bound included.
    /// </summary>
    private bool IsMediumTileMode => TileImageSize is > 420 and <= 540;

    public double TileGap => 2;
    private double TileSidePad => 0;
    /// <summary>
    /// Small tiles scale their bottom padding: a size of 400 gives Math.Round(10.0), which is 10.
    /// Medium tiles use a fixed 2, and larger tiles use 0.
    /// </summary>
    private double TileBottomPad => IsMediumTileMode
        ? 2
        : TileImageSize <= 420
            ? Math.Round(TileImageSize * 0.025)
            : 0;
    private double TileHeaderHeight => IsMediumTileMode ? 17 : 18;
    private double TileImageTopOffset => IsMediumTileMode ? 7 : 0;
    private Avalonia.Thickness TileItemMargin => IsMediumTileMode
        ? new Avalonia.Thickness(0, 0, 0, 5)
        : new Avalonia.Thickness(3, 0, 3, 4);
    private Avalonia.Thickness TileImageSurfaceMargin => IsMediumTileMode
        ? new Avalonia.Thickness(0, TileImageTopOffset, 0, 0)
        : new Avalonia.Thickness(0);

    /// <summary>
    /// Worked sizes for TileImageSize 480 (medium mode): the card is 482 wide and 480+17+2+0+7 =
    /// 506 tall.
    /// </summary>
    public double TileCardWidth => TileImageSize + 2 + TileSidePad * 2;
    public double TileCardHeight => TileImageSize + TileHeaderHeight + TileBottomPad + TileSidePad + TileImageTopOffset;
    /// <summary>
    /// The grid is two cards across and two down, each with its gap. At 480 that gives (482+2)*2 =
    /// 968 wide and (506+2)*2 = 1016 tall.
    /// </summary>
    public double TileGridWidth => (TileCardWidth + TileGap) * 2;
    public double TileGridHeight => (TileCardHeight + TileGap) * 2;
}
