/*
 * Measures, inspects and edits time-point ROI definitions on an IN Cell plate folder without a UI.
 * Measuring computes per-field drift first, then hands it to the region export, then writes the
 * results, a copy of the analysis settings and the definition into the same output folder.
 * Inspection groups each well's images by field and reports timepoints, wavelengths and elapsed
 * times. Edits change the definition's region list in place. They resolve wells through a
 * normalized label and pick a representative field image whose pixel size bounds any drawn box.
 * Drift options are parsed from wizard strings into an existing drift options object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using FIVE.VelveRia;
using FIVE.VelveRia.TimeRegions;
using DORNEVIA.Seg;
using static DORNEVIA.Seg.Segmentation;

namespace FiveAvalonia.Services;

public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Returns an anonymous summary of paths and counts. The drift map is null when drift is
    /// disabled, and measurement then runs uncorrected.
    /// </summary>
    private static object MeasureTimePointDefinition(INCELL_Folder folder, TimePointDefinition definition,
        RunSettings? settings, TimePointWizardOptions options, IProgress<string>? progress, CancellationToken token)
    {
        // Fails before any drift or measurement work starts when there is nothing to measure.
        if (definition.Regions.Count == 0) throw new InvalidDataException("There are no ROIs to measure.");
        // One resolved parallelism value is shared by drift and measurement, and it is echoed in
        // the result.
        var maxParallel = TimeRegionBatch.ResolveParallelism(options.MaxParallel);
        var drift = ComputeTimePointDrift(folder, definition, settings, progress, token, maxParallel);
        var rows = TimeRegionExport.Measure(folder, definition.Regions, maxParallel: maxParallel,
            cancellationToken: token, drift: drift,
            driftOptions: definition.Drift, collarPercent: definition.CollarPercent,
            batchProgress: new ActionProgress<TimeRegionBatchProgress>(p => progress?.Report(p.ToString())),
            prefetchParallelism: options.PrefetchParallelism);
        // The try/finally disposes the measured rows whether saving succeeds, fails or is
        // cancelled.
        try
        {
            // A cancellation that arrives after measuring stops the run before any file is
            // written.
            token.ThrowIfCancellationRequested();
            // Size limits and classes are attached before Save so the export includes them.
            rows.SizeLimits = definition.SizeLimits;
            rows.Classes = TimeRegionClasses.Build(definition.Classes, definition.Regions);
            progress?.Report("Writing ROI, collar and drift results...");
            // Save returns the output directory, and every later path is combined with it.
            var output = TimeRegionExport.Save(folder, definition.Regions, rows, outputRoot: options.OutputFolder,
                progress: new ActionProgress<TimeRegionBatchProgress>(p => progress?.Report(p.ToString())));
            // Settings are written only when supplied. SettingsJson is set before the definition
            // is saved below, so the saved definition points at this copy.
            if (settings is not null)
            {
                progress?.Report("Writing analysis settings...");
                definition.SettingsJson = Path.Combine(output, "segmentation-settings.json"); settings.Save(definition.SettingsJson);
            }
            var definitionPath = Path.Combine(output, "ROI_Definition.json"); progress?.Report("Writing mask definition...");
            definition.Save(definitionPath);
            // textFiles lists the .txt files that Save left in the TextData subfolder of the
            // output.
            return new
            {
                output, metadata = Path.Combine(output, "ROI_Metadata.json"), definition = definitionPath, maxParallel,
                rows = rows.RowCount, unreadableImages = rows.UnreadableImages,
                collarPercent = definition.CollarPercent, profile = rows.Profile,
                textFiles = Directory.GetFiles(Path.Combine(output, "TextData"), "*.txt"),
            };
        }
        finally { rows?.Dispose(); }
    }

    /// <summary>
    /// Builds one entry per well and field. A field is identified by its FOV, and it holds every
    /// image of that FOV across timepoints and wavelengths.
    /// </summary>
    private static object InspectTimePoints(INCELL_Folder folder, CancellationToken token)
    {
        var wells = new List<object>();
        foreach (var well in folder.XDCE.Wells.Values)
        {
            // A sorted dictionary keeps each well's fields in ascending FOV order.
            var fields = new SortedDictionary<int, List<XDCE_Image>>();
            foreach (var image in well.Images)
            {
                // Cancellation is checked once per image. A field's list is created on the first
                // image with that FOV, so no field list is ever empty.
                token.ThrowIfCancellationRequested(); if (!fields.TryGetValue(image.FOV, out var list)) fields.Add(image.FOV, list = []); list.Add(image);
            }
            foreach (var field in fields)
            {
                var timepoints = new SortedDictionary<int, string?>(); var wavelengths = new SortedSet<int>();
                foreach (var image in field.Value)
                {
                    // TryAdd keeps the first timestamp seen for each time order, so other
                    // wavelengths at the same order are ignored. The value is null when the image
                    // lacks the timestamp key.
                    timepoints.TryAdd(image.TimeSeriesOrder, image.KVPs.TryGetValue("IMAGE_TIMESTAMP_SEC", out var timestamp) ? Convert.ToString(timestamp, CultureInfo.InvariantCulture) : null);
                    // Wavelengths are reported one-based, so a stored 0 is shown as 1.
                    wavelengths.Add(image.wavelength + 1);
                }
                // The values are copied into a sorted dictionary so the output lists timepoints in
                // order.
                var elapsed = new SortedDictionary<int, double>(TimeRegionExport.ElapsedSecondsByTimepoint(well, field.Key));
                wells.Add(new
                {
                    well = field.Value[0].WellLabel, fov = field.Key, images = field.Value.Count,
                    timepointOrders = timepoints.Keys, timepoints, elapsedSeconds = elapsed,
                    wavelengths,
                    fieldDurationSeconds = TimeRegionExport.FieldDurationSeconds(well, field.Key),
                });
            }
        }
        return new
        {
            plate = folder.PlateID, folder = folder.FullPath, wells, tpOrderMeaning =
                "Fov is zero-based metadata FOV. Wavelength is one-based. Timepoints use acquired metadata values. " +
                "Each field has its own reference masks.",
            create = "Choose Well/Fov and a segmentation SettingsJson; find generates ellipses at the first acquired timepoint. " +
                "Or supply an existing ROI_Metadata.json/ROI_Definition.json.",
        };
    }

    /// <summary>
    /// Mutates definition.Regions and returns an image of the affected field together with a status
    /// message. The wavelength is compared with the images' own wavelength field as given.
    /// </summary>
    internal static (XDCE_Image Image, string Result) ApplyTimePointEdit(INCELL_Folder folder,
        TimePointDefinition definition, TimePointWizardOptions options, string operation, int wavelength)
    {
        switch (operation)
        {
            case "clear":
                // Clear needs a well; Fov is optional and narrows the clear to one field.
                if (string.IsNullOrWhiteSpace(options.Well))
                    throw new ArgumentException("Clear needs Well (Clear Well), and Fov to clear only that field.");
                // FirstFieldImage throws when the FOV is absent, so clearing a nonexistent field
                // fails rather than clearing nothing.
                var clearImage = FirstFieldImage(ResolveTimePointWell(folder, options.Well), options.Fov, wavelength);
                // The label is taken from the image, so the exact-match comparison below uses the
                // plate's form of the label rather than the user's spelling.
                var label = clearImage.WellLabel; var fov = options.Fov;
                // With no Fov, every ROI of the well is removed.
                var cleared = definition.Regions.RemoveAll(region => region.WellLabel == label &&
                    (fov is null || region.Fov == fov));
                return (clearImage, $"Cleared {cleared:N0} ROI(s) from {label}{(fov is null ? "" : $" FOV {fov}")}.");

            case "draw":
                if (string.IsNullOrWhiteSpace(options.Well) || options.Fov is null)
                    throw new ArgumentException("Draw needs Well and the zero-based Fov from inspect.");
                var image = FirstFieldImage(ResolveTimePointWell(folder, options.Well), options.Fov, wavelength);
                // A null shape parses as Ellipse. Sides defaults to 5.
                var shape = ParseTimeRegionShape(options.Shape); var sides = options.Sides ?? 5;
                // The range is checked for every shape, not just polygons.
                if (sides is < 3 or > 64) throw new ArgumentException("Sides must be 3-64.");
                var (fieldWidth, fieldHeight) = FieldPixelSize(image);
                // The new id is one more than the largest existing id, starting at 1. For example,
                // ids 2 and 7 give 8. Gaps are not reused.
                var id = 1; foreach (var other in definition.Regions) id = Math.Max(id, other.Id + 1);
                definition.Regions.Add(new TimeRegion
                {
                    Id = id, Name = options.Name ?? "", Class = TimeRegionClasses.GetOrAdd(definition.Classes, options.Class),
                    Shape = shape, WellLabel = image.WellLabel, Fov = image.FOV,
                    ImageWidth = fieldWidth, ImageHeight = fieldHeight,
                    Vertices = BoxVertices(shape, sides, options, fieldWidth, fieldHeight),
                });
                return (image, $"Drew ROI {id} ({ShapeName(shape)}) in {image.WellLabel} FOV {image.FOV}.");

            case "remove":
                // The image is taken from the first listed ROI's field before anything is removed.
                // FindRoi throws for an id not in the definition.
                var removeIds = RequireRoiIds(options);
                var firstImage = FirstFieldImage(ResolveTimePointWell(folder, FindRoi(definition, removeIds[0]).WellLabel),
                    FindRoi(definition, removeIds[0]).Fov, wavelength);
                foreach (var removeId in removeIds) definition.Regions.Remove(FindRoi(definition, removeId));
                return (firstImage, $"Removed ROI(s) {string.Join(", ", removeIds)}.");

            case "edit":
                var ids = RequireRoiIds(options);
                // Giving either offset counts as a move; the missing one is 0.
                var move = options.MoveX is not null || options.MoveY is not null;
                var box = options.Left is not null || options.Top is not null || options.Width is not null || options.Height is not null;
                // At least one kind of change is required.
                if (box is false && options.Name is null && options.Class is null && move is false)
                    throw new ArgumentException("Edit needs Name/Class, MoveX/MoveY to move ROIs, or Left/Top/Width/Height to redraw one ROI.");
                // A box describes one shape, so a redraw accepts only a single id.
                if (box && ids.Length != 1) throw new ArgumentException("A new box redraws one ROI; give a single RoiIds entry.");
                var dx = options.MoveX ?? 0; var dy = options.MoveY ?? 0;
                if (!double.IsFinite(dx) || !double.IsFinite(dy))
                    throw new ArgumentException("MoveX and MoveY must be finite.");
                // The first ROI's field image supplies the pixel size fallback for a redraw.
                var editTarget = FindRoi(definition, ids[0]);
                var editImage = FirstFieldImage(ResolveTimePointWell(folder, editTarget.WellLabel), editTarget.Fov, wavelength);
                foreach (var editId in ids)
                {
                    var roi = FindRoi(definition, editId);
                    if (box)
                    {
                        // The ROI's stored image size is preferred. The field image size is used
                        // only when either stored dimension is zero or less.
                        var (roiWidth, roiHeight) = roi.ImageWidth > 0 && roi.ImageHeight > 0
                            ? (roi.ImageWidth, roi.ImageHeight) : FieldPixelSize(editImage);
                        // A polygon keeps its current vertex count; other shapes get 5, the draw
                        // default.
                        var count = roi.Shape == TimeRegionShape.Polygon ? roi.Vertices.Count : 5;
                        roi.Vertices = BoxVertices(roi.Shape, count, options, roiWidth, roiHeight);
                    }
                    // Translation runs after the redraw, so the box and a move together give the
                    // new box shifted by (dx, dy).
                    if (move) roi.Vertices = TimeRegionGeometry.Translate(roi.Vertices, dx, dy);
                    if (options.Name is not null) roi.Name = options.Name;
                    if (options.Class is not null) roi.Class = TimeRegionClasses.GetOrAdd(definition.Classes, options.Class);
                }
                if (!move && !box) return (editImage, $"Updated labels for ROI(s) {string.Join(", ", ids)}.");
                return (editImage, (move ? $"Moved ROI(s) {string.Join(", ", ids)} by ({dx:0.##}, {dy:0.##}) px" : $"Redrew ROI {ids[0]}")
                    + (move && box ? " after redrawing it." : "."));

            default: throw new ArgumentException("Unknown edit operation: " + operation);
        }
    }

    /// <summary>
    /// Throws when RoiIds is null or empty.
    /// </summary>
    private static int[] RequireRoiIds(TimePointWizardOptions options)
        => (options.RoiIds is { Length: > 0 }) ? options.RoiIds : throw new ArgumentException("Give RoiIds: the ROI numbers drawn on the image.");

    private static TimeRegion FindRoi(TimePointDefinition definition, int id)
    {
        foreach (var roi in definition.Regions) if (roi.Id == id) return roi;
        throw new ArgumentException($"ROI {id} is not in the definition.");
    }

    private static TimeRegionShape ParseTimeRegionShape(string? shape)
    {
        // Spaces and hyphens are stripped and matching ignores case. For example, "n-gon" becomes
        // "ngon", which maps to Polygon.
        var key = (shape ?? nameof(TimeRegionShape.Ellipse)).Replace(" ", "").Replace("-", "");
        if (key.Equals("NGon", StringComparison.OrdinalIgnoreCase) || key.Equals("Polygon", StringComparison.OrdinalIgnoreCase))
            return TimeRegionShape.Polygon;
        // Only these names are accepted; any other enum member is rejected.
        foreach (var candidate in new[] { TimeRegionShape.Ellipse, TimeRegionShape.Rectangle, TimeRegionShape.Triangle,
            TimeRegionShape.Circle, TimeRegionShape.Line })
            if (key.Equals(candidate.ToString(), StringComparison.OrdinalIgnoreCase)) return candidate;
        throw new ArgumentException("Shape must be Ellipse, Rectangle, Triangle, NGon, Circle or Line.");
    }

    /// <summary>
    /// Polygon is reported as NGon to match the name users type.
    /// </summary>
    private static string ShapeName(TimeRegionShape shape) => shape == TimeRegionShape.Polygon ? "NGon" : shape.ToString();

    private static List<TimeRegionPoint> BoxVertices(TimeRegionShape shape, int sides, TimePointWizardOptions options,
        int fieldWidth, int fieldHeight)
    {
        // A zero field size turns off the upper bound on that axis, and the edges themselves count
        // as inside.
        void CheckInside(double x, double y)
        {
            if (x < 0 || y < 0 || (fieldWidth > 0 && x > fieldWidth) || (fieldHeight > 0 && y > fieldHeight))
                throw new ArgumentException($"The box must lie inside the field (0-{fieldWidth} x 0-{fieldHeight} px).");
        }

        if (options.Left is null || options.Top is null || options.Width is null || options.Height is null)
            throw new ArgumentException("Give the box as Left, Top, Width and Height in full-resolution pixels of the field.");
        var x = options.Left.Value; var y = options.Top.Value;
        var width = options.Width.Value; var height = options.Height.Value;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height))
            throw new ArgumentException("The box must be finite.");
        // A line's Width and Height may be negative, so it can run up or left from (Left, Top).
        // Both end points are bounds-checked.
        if (shape == TimeRegionShape.Line)
        {
            // A line is defined by its two end points: (Left, Top) and (Left + Width, Top + Height).
            // Width and Height must not both be zero, or both end points would coincide.
            if (width == 0 && height == 0) throw new ArgumentException("A Line needs a nonzero Width or Height: it runs from (Left, Top) to (Left + Width, Top + Height).");
            CheckInside(x, y); CheckInside(x + width, y + height);
            return [new TimeRegionPoint(x, y), new TimeRegionPoint(x + width, y + height)];
        }
        // Other shapes need a positive size. Checking the two opposite corners is then enough to
        // bound the whole box.
        if (width <= 0 || height <= 0) throw new ArgumentException("Width and Height must be positive.");
        CheckInside(x, y); CheckInside(x + width, y + height);
        return TimeRegionGeometry.CreateShape(shape, sides, x, y, width, height);
    }

    /// <summary>Full-resolution pixel size of a field image, for checking a drawn box lies inside the field.</summary>
    private static (int Width, int Height) FieldPixelSize(XDCE_Image image)
    {
        // Negative sizes clamp to 0, and an exception while reading the size yields (0, 0). Either
        // way, the upper-bound checks in BoxVertices are switched off.
        try { return (Math.Max(0, image.Width_Pixels), Math.Max(0, image.Height_Pixels)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return (0, 0); }
    }

    /// <summary>A representative image of a field: at the requested wavelength when measurable (its size is
    /// the field size), otherwise the field's earliest-timepoint image.</summary>
    private static XDCE_Image FirstFieldImage(XDCE_ImageGroup well, int? fov, int wavelength)
    {
        XDCE_Image? measurable = null; XDCE_Image? any = null;
        // With no FOV given, the well's smallest FOV is used. An empty well leaves int.MaxValue,
        // which then appears in the error.
        var field = fov ?? int.MaxValue;
        if (fov is null) foreach (var image in well.Images) field = Math.Min(field, image.FOV);
        foreach (var image in well.Images)
        {
            if (image.FOV != field) continue;
            // The strict less-than keeps the first image seen when timepoints tie.
            if (any is null || image.TimeSeriesOrder < any.TimeSeriesOrder) any = image;
            if (image.wavelength == wavelength && (measurable is null || image.TimeSeriesOrder < measurable.TimeSeriesOrder)) measurable = image;
        }
        // An image at the requested wavelength wins. Otherwise the earliest image of the field at
        // any wavelength is used.
        return measurable ?? any ?? throw new InvalidDataException($"FOV {field} is not present in this well.");
    }

    /// <summary>Ensures every ROI's FOV exists in its well; normalizes the well label to the plate's form.</summary>
    public static void ValidateTimePointFields(INCELL_Folder folder, IReadOnlyList<TimeRegion> regions)
    {
        // Stops at the first ROI whose FOV is missing. ROIs already checked keep their rewritten
        // labels.
        foreach (var roi in regions)
        {
            var well = ResolveTimePointWell(folder, roi.WellLabel);
            var found = false;
            foreach (var image in well.Images)
                if (image.FOV == roi.Fov) { roi.WellLabel = image.WellLabel; found = true; break; }
            if (!found) throw new InvalidDataException($"ROI {roi.Id}: FOV {roi.Fov} is not present in {roi.WellLabel}.");
        }
    }

    private static XDCE_ImageGroup ResolveTimePointWell(INCELL_Folder folder, string label)
    {
        // Normalizes a well label. For example, "b-03" becomes "B03", then "B3", so "A01" and "a
        // 1" both give "A1". An all-zero number becomes "0". Text with no leading letters, or
        // letters only, is returned uppercased as is.
        static string Key(string value)
        {
            var text = value.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            var index = 0; while (index < text.Length && char.IsLetter(text[index])) index++;
            if (index == 0 || index == text.Length) return text;
            var number = text[index..].TrimStart('0');
            return text[..index] + (number.Length == 0 ? "0" : number);
        }

        // Scans every well and returns the first whose normalized key matches.
        foreach (var well in folder.XDCE.Wells)
            if (Key(well.Key) == Key(label)) return well.Value;
        throw new InvalidDataException($"Well '{label}' was not found. Use a Well label returned by inspect.");
    }

    /// <summary>
    /// A requested one-based wavelength matches wvIdx requested-1. Without one, the first channel
    /// flagged for object analysis is chosen. Null settings give null, but a requested value below
    /// 1 still throws first.
    /// </summary>
    private static wvDisplayParam? TimePointObjectChannel(RunSettings? settings, int? requested = null)
    {
        if (requested is < 1) throw new ArgumentException("Wavelength is one-based.");
        if (settings is null) return null;
        foreach (var channel in settings.WavelengthInfo.List)
            if (requested is not null ? channel.wvIdx == requested.Value - 1 : channel.ObjectAnalysis) return channel;
        throw new InvalidDataException("Choose a Seg channel in SettingsJson, or specify its one-based Wavelength.");
    }

    private static IReadOnlyDictionary<string, TimeRegionFieldDrift>? ComputeTimePointDrift(INCELL_Folder folder,
        TimePointDefinition definition, RunSettings? settings, IProgress<string>? progress, CancellationToken token, int maxParallel = 0)
    {
        // Returns null when drift is disabled or there are no ROIs, which
        // MeasureTimePointDefinition passes on as no drift.
        if (!definition.Drift.Enabled || definition.Regions.Count == 0) return null;
        var channel = TimePointObjectChannel(settings)!;
        // Crop settings from the segmentation settings are adapted to the definition's size limits
        // before they are used to find centres.
        var crop = TimeRegionMasks.AdaptiveSettings(Segmentation.CreateCropSettings(settings!), definition.SizeLimits);
        // Drift is computed across the plate on the chosen channel's zero-based index. Centres are
        // found per image, and each image's well is looked up by its label.
        return TimeRegionDrift.ComputePlate(folder, definition.Regions, definition.Drift, (int)channel.wvIdx,
            image => TimeRegionMasks.FindCentres(crop, settings!.WavelengthInfo, image, folder.XDCE.Wells[image.WellLabel]),
            cancellationToken: token, batchProgress: new ActionProgress<TimeRegionBatchProgress>(p => progress?.Report(p.ToString())),
            maxParallel: maxParallel);
    }

    /// <summary>
    /// Only options that are present change the drift settings. An absent option leaves the
    /// existing value.
    /// </summary>
    private static void ApplyTimePointDriftOptions(TimeRegionDriftOptions drift, TimePointWizardOptions options)
    {
        if (options.DriftScope is not null)
        {
            var key = options.DriftScope.Replace(" ", "");
            // "None" disables drift. Any other scope enables it and must parse.
            drift.Enabled = !key.Equals("None", StringComparison.OrdinalIgnoreCase);
            // IsDefined rejects numeric strings such as "7", which TryParse would otherwise accept
            // as an undefined scope.
            if (drift.Enabled) drift.Scope = Enum.TryParse(key, true, out TimeRegionDriftScope scope) && Enum.IsDefined(scope) ? scope
                : throw new ArgumentException("DriftScope must be None, PerWell, PerObject or Hybrid.");
        }
        if (options.DriftEvery is not null) drift.EveryTimepoints = options.DriftEvery.Value;
        // The model name is parsed with spaces removed and case ignored, and the same IsDefined
        // check rejects numeric values.
        if (options.DriftModel is not null) drift.Model = Enum.TryParse(options.DriftModel.Replace(" ", ""), true,
            out TimeRegionDriftModel model) && Enum.IsDefined(model) ? model : throw new ArgumentException("DriftModel must be FollowSamples or Line.");
    }
}
