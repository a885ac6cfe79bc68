/*
 * Turns plate microscopy images into labeled montage files, and also builds a simple 2×2 composite
 * from four in-memory buffers. ExportPlateStitches filters the plate's images by wavelength, FOV,
 * well, row, column and timepoint. PlanMontages splits each wavelength's images into capped
 * montage jobs by timepoint and plate row. RenderMontage places each tile by its plate micron
 * coordinates, renders it with per-wavelength display parameters, blits it clipped into a black
 * BGR canvas, overlays labels and writes the file through OpenCV. BuildPreviewEstimates runs the
 * same filtering, planning and placement without decoding pixels. A single processed counter is
 * passed by reference through every RenderMontage call, so progress counts up across all montages.
 */
using System.Diagnostics;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace FIVE.RaftCal.Services;

/// <summary>
/// Builds montage canvases with OpenCV and lets OpenCV do PNG/TIFF encoding. Each tile is
/// labeled with its well and FOV.
/// </summary>
public sealed class StitchedExportService
{
    /// <summary>
    /// Returns the written paths in job order: ascending wavelength, then ascending timepoint, then
    /// part. An empty filter means "all" for every filter. The method throws when no XDCE is loaded
    /// or nothing matches. A montage that renders zero tiles, or fails to write, throws and stops
    /// the remaining jobs, while files already written stay on disk.
    /// </summary>
    public IReadOnlyList<string> ExportPlateStitches(
        INCELL_Folder folder,
        IEnumerable<int> wavelengths,
        IEnumerable<int> fovs,
        IEnumerable<string> wells,
        int? timeSeriesOrder,
        string destinationRoot,
        int tileSize = 200,
        string extension = "png",
        IProgress<StitchedExportProgress>? progress = null,
        CancellationToken token = default,
        bool drawRectangles = false,
        IEnumerable<int>? rows = null,
        IEnumerable<int>? columns = null,
        int maxImagesPerMontage = 256,
        ImageEncodingParam[]? encodeParams = null)
    {
        // The pattern binds xdce only when both folder and its XDCE are non-null, so either one
        // being null throws.
        if (folder?.XDCE is not { } xdce) throw new InvalidOperationException("No XDCE folder is loaded.");
        token.ThrowIfCancellationRequested();

        // Null inputs become empty sets. Empty row, column and well sets switch those filters off
        // in the query below, while empty wavelength and FOV sets are replaced by every value
        // present in the plate.
        var wavelengthSet = wavelengths?.ToHashSet() ?? new HashSet<int>();
        var fovSet = fovs?.ToHashSet() ?? new HashSet<int>();
        var rowSet = rows?.ToHashSet() ?? new HashSet<int>();
        var columnSet = columns?.ToHashSet() ?? new HashSet<int>();
        // Well keys are normalized so that "b 3", "B03" and "B-3" all compare as "B-3"; blank
        // entries are dropped and matching ignores case.
        var wellSet = wells?.Select(NormalizeWellKey).Where(w => !string.IsNullOrWhiteSpace(w)).ToHashSet(StringComparer.OrdinalIgnoreCase)
                      ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (wavelengthSet.Count == 0)
            wavelengthSet = xdce.Images.Select(i => i.wavelength).Distinct().OrderBy(i => i).ToHashSet();
        if (fovSet.Count == 0)
            fovSet = xdce.Images.Select(i => i.FOV).Distinct().OrderBy(i => i).ToHashSet();

        // The plate folder is named from PlateID, or from the XDCE NameString when PlateID is
        // blank, with invalid file-name characters replaced.
        string plateId = string.IsNullOrWhiteSpace(folder.PlateID) ? xdce.NameString : folder.PlateID;
        string exportRoot = Path.Combine(destinationRoot, SanitizeFileName(plateId));
        Directory.CreateDirectory(exportRoot);

        // Each wavelength is filtered on its own and split into montages per timepoint.
        var montageJobs = new List<(int Wavelength, int TimePoint, int MontageIndex, int MontageCount, List<XDCE_Image> Images)>();
        // Wavelengths are visited in ascending order, so montage ordinals and output order follow
        // wavelength.
        foreach (int wavelength in wavelengthSet.OrderBy(w => w))
        {
            var images = xdce.Images
                .Where(image => image.wavelength == wavelength
                                && fovSet.Contains(image.FOV)
                                && (wellSet.Count == 0 || wellSet.Contains(NormalizeWellKey(image.WellLabel)))
                                && (rowSet.Count == 0 || rowSet.Contains(image.RowNumber))
                                && (columnSet.Count == 0 || columnSet.Contains(image.ColNumber))
                                && (timeSeriesOrder is null || image.TimeSeriesOrder == timeSeriesOrder.Value))
                .ToList();
            // A wavelength with no matching image adds no job and produces no file.
            if (images.Count == 0) continue;

            foreach (var job in PlanMontages(images, maxImagesPerMontage))
                montageJobs.Add((wavelength, job.TimePoint, job.MontageIndex, job.MontageCount, job.Images));
        }

        // PlanMontages puts each image in exactly one job, so this sum equals the number of
        // matched images and serves as the progress denominator.
        int totalSourceImages = montageJobs.Sum(job => job.Images.Count);
        if (totalSourceImages == 0) throw new InvalidOperationException("No images matched the selected wavelength/FOV filters.");

        // An opening report at zero, so the listener sees the totals before the first tile is
        // decoded.
        progress?.Report(new StitchedExportProgress(0, totalSourceImages, 0, $"Stitching {totalSourceImages} source image(s) into {montageJobs.Count} montage(s)..."));

        // These tokens describe the whole selection and are identical in every file name. When
        // FOVs were left empty, fovToken lists every plate FOV, for example "1-9".
        string wellToken = FormatTextRangeToken(wellSet);
        string fovToken = FormatRangeToken(fovSet);
        // Local time to the second, computed once, so all files from one call share the same
        // stamp.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        string normalizedExt = NormalizeExtension(extension);
        var written = new List<string>();
        int processed = 0, montageOrdinal = 0;

        foreach (var job in montageJobs)
        {
            token.ThrowIfCancellationRequested();
            montageOrdinal++;
            // Example: plate "P1", wavelength 2, wells {B-3}, FOVs {1,2,3,4} and timepoint 0 give
            // "Stitched_P1_WV2_WellB-3_FOV1-4_T000". The second of three parts then adds
            // "_part02of03".
            string baseName = $"Stitched_{SanitizeFileName(plateId)}_WV{job.Wavelength}_Well{wellToken}_FOV{fovToken}_T{job.TimePoint:D3}";
            string splitToken = job.MontageCount > 1 ? $"_part{job.MontageIndex + 1:D2}of{job.MontageCount:D2}" : "";
            string outputPath = Path.Combine(exportRoot, $"{baseName}{splitToken}_{stamp}.{normalizedExt}");
            // Display parameters are rebuilt for each job from the folder's wavelength notes.
            var stitchParam = BuildStitchDisplayParam(folder, job.Wavelength);
            // processed is passed by ref so each montage keeps advancing the same counter. With
            // 300 images over two montages, the second one reports from 151 upward instead of
            // restarting at 1.
            RenderMontage(
                xdce,
                job.Images,
                outputPath,
                tileSize,
                job.Wavelength,
                stitchParam,
                encodeParams,
                progress,
                token,
                ref processed,
                totalSourceImages,
                drawRectangles,
                montageOrdinal,
                montageJobs.Count);
            written.Add(outputPath);
            progress?.Report(new StitchedExportProgress(processed, totalSourceImages, (double)processed / totalSourceImages * 100.0,
                $"Wrote montage {montageOrdinal}/{montageJobs.Count}: {outputPath}"));
        }
        return written;
    }

    /// <summary>
    /// Runs the same filters and planning as the export but only computes geometry, so no pixels
    /// are read. Unlike the export, it returns an empty array instead of throwing when nothing
    /// matches. Its default cap is 512 where the export's is 256, so with both defaults a preview
    /// can show fewer, larger montages than the export writes.
    /// </summary>
    public IReadOnlyList<StitchedPreviewEstimate> BuildPreviewEstimates(
        INCELL_Folder folder,
        IEnumerable<int> wavelengths,
        IEnumerable<int> fovs,
        IEnumerable<string> wells,
        int? timeSeriesOrder,
        int tileSize = 200,
        IEnumerable<int>? rows = null,
        IEnumerable<int>? columns = null,
        int maxImagesPerMontage = 512)
    {
        if (folder?.XDCE is not { } xdce) throw new InvalidOperationException("No XDCE folder is loaded.");
        // Same clamp as RenderMontage, so preview geometry matches what the export would lay out
        // for the same tile size.
        tileSize = Math.Clamp(tileSize, 32, 1024);

        var wavelengthSet = wavelengths?.ToHashSet() ?? new HashSet<int>();
        var fovSet = fovs?.ToHashSet() ?? new HashSet<int>();
        var rowSet = rows?.ToHashSet() ?? new HashSet<int>();
        var columnSet = columns?.ToHashSet() ?? new HashSet<int>();
        var wellSet = wells?.Select(NormalizeWellKey).Where(w => !string.IsNullOrWhiteSpace(w)).ToHashSet(StringComparer.OrdinalIgnoreCase)
                      ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (wavelengthSet.Count == 0)
            wavelengthSet = xdce.Images.Select(i => i.wavelength).Distinct().OrderBy(i => i).ToHashSet();
        if (fovSet.Count == 0)
            fovSet = xdce.Images.Select(i => i.FOV).Distinct().OrderBy(i => i).ToHashSet();

        var groups = new List<(int Wavelength, List<XDCE_Image> Images)>();
        foreach (int wavelength in wavelengthSet.OrderBy(w => w))
        {
            var images = xdce.Images
                .Where(image => image.wavelength == wavelength
                                && fovSet.Contains(image.FOV)
                                && (wellSet.Count == 0 || wellSet.Contains(NormalizeWellKey(image.WellLabel)))
                                && (rowSet.Count == 0 || rowSet.Contains(image.RowNumber))
                                && (columnSet.Count == 0 || columnSet.Contains(image.ColNumber))
                                && (timeSeriesOrder is null || image.TimeSeriesOrder == timeSeriesOrder.Value))
                .OrderBy(image => NormalizeWellKey(image.WellLabel))
                .ThenBy(image => image.FOV)
                .ToList();
            if (images.Count > 0) groups.Add((wavelength, images));
        }

        // No matching image yields an empty result rather than an exception.
        if (groups.Count == 0) return Array.Empty<StitchedPreviewEstimate>();

        string plateId = string.IsNullOrWhiteSpace(folder.PlateID) ? xdce.NameString : folder.PlateID;
        var estimates = new List<StitchedPreviewEstimate>();
        foreach (var group in groups)
        {
            foreach (var job in PlanMontages(group.Images, maxImagesPerMontage))
            {
                // Uses the same placement and bounds helpers as RenderMontage. Every tile is
                // assumed to be a full tileSize square and to be drawn; the renderer may later
                // skip or shrink some.
                var placements = PlaceMontageTiles(xdce, job.Images, tileSize);
                var bounds = MontageBounds(placements, tileSize);
                var tiles = new List<StitchedPreviewTile>(placements.Count);
                foreach (var placement in placements)
                {
                    // Placements are shifted by the bounds origin into canvas space, which may be
                    // negative because of the margin, and then clipped to the canvas.
                    Rect? visible = IntersectTileWithCanvas(placement.X - bounds.X, placement.Y - bounds.Y, tileSize, bounds.Width, bounds.Height);
                    if (visible is { } tileRect)
                        tiles.Add(new StitchedPreviewTile(tileRect.X, tileRect.Y, tileRect.Width, tileRect.Height, GetImageLabel(placement.Image)));
                }

                // Coverage is the summed tile area over the canvas area. Example: two fully
                // visible 200-pixel tiles on a 1000×500 canvas give 80000 / 500000 = 0.16.
                // Overlapping tiles are counted twice, so the clamp keeps the result at or below
                // 1.
                long coveredPixels = tiles.Sum(tile => (long)tile.Width * (long)tile.Height);
                double canvasPixels = Math.Max(1d, (double)bounds.Width * bounds.Height);
                double coverage = Math.Clamp(coveredPixels / canvasPixels, 0d, 1d);
                estimates.Add(new StitchedPreviewEstimate(plateId, group.Wavelength, job.Images.Count, bounds.Width, bounds.Height, true, coverage, tiles.ToArray()));
            }
        }

        // Largest canvases come first; ties are broken by ascending wavelength.
        return estimates.OrderByDescending(e => e.PixelCount).ThenBy(e => e.Wavelength).ToArray();
    }

    /// <summary>
    /// Draws one montage job and writes it to path. It advances processedSourceImages once per
    /// image, whether the image is drawn or skipped. It throws when no tile could be drawn, or when
    /// OpenCV reports a failed write.
    /// </summary>
    private static void RenderMontage(
        XDCE xdce,
        IReadOnlyList<XDCE_Image> images,
        string path,
        int tileSize,
        int wavelength,
        wvDisplayParam stitchParam,
        ImageEncodingParam[]? encodeParams,
        IProgress<StitchedExportProgress>? progress,
        CancellationToken token,
        ref int processedSourceImages,
        int totalSourceImages,
        bool drawRectangles,
        int montageIndex,
        int montageCount)
    {
        // Tile size is held to 32–1024 pixels, so a request of 2000 renders 1024-pixel tiles.
        tileSize = Math.Clamp(tileSize, 32, 1024);
        var placements = PlaceMontageTiles(xdce, images, tileSize);
        var bounds = MontageBounds(placements, tileSize);
        // An 8-bit, 3-channel canvas sized to the placement bounds, black wherever no tile lands.
        // The using declaration disposes it on both the success and the throw paths.
        using var canvas = new Mat(bounds.Height, bounds.Width, MatType.CV_8UC3, Scalar.Black);
        int rendered = 0;
        string lastError = "";
        var tileOverlays = new List<(Rect Visible, string Label)>(images.Count);
        foreach (var placement in placements) {
            var image = placement.Image;
            int x = placement.X;
            int y = placement.Y;
            // Cancellation is checked before each tile, so a cancelled export stops within one
            // tile decode.
            token.ThrowIfCancellationRequested();
            bool drawn = false;
            try {
                using Mat? source = RenderFieldForStitch(image, stitchParam);
                // A missing or empty render, or one no larger than 10 pixels in both dimensions,
                // is treated as not drawable and reported as skipped.
                if (source is not null && !source.Empty() && (source.Width > 10 || source.Height > 10)) {
                    using Mat tile = FiveAvalonia.Services.WavelengthSettingsBuilder.ResizeToFitCanvas(source, tileSize, tileSize);
                    // Tile coordinates are shifted by the bounds origin. BlitClipped returns null
                    // when the tile falls entirely off the canvas, and such a tile counts as
                    // skipped.
                    Rect? visible = BlitClipped(tile, canvas, x - bounds.X, y - bounds.Y);
                    if (visible is not null) {
                        tileOverlays.Add((visible.Value, GetImageLabel(image)));
                        drawn = true;
                        rendered++;
                    }
                }
            } catch (Exception exception) {
                if (string.IsNullOrWhiteSpace(lastError)) lastError = $"{GetImageLabel(image)}: {exception.Message}";
                Trace.WriteLine($"[StitchedExport] skipped {image.FileName}: {exception.Message}");
            }

            // The counter advances for drawn and skipped images alike, so the percentage reaches
            // 100 at the end even when some tiles fail.
            processedSourceImages++;
            double pct = (double)processedSourceImages / Math.Max(1, totalSourceImages) * 100.0;
            string label = GetImageLabel(image);
            string msg = drawn
                ? $"Montage {montageIndex}/{montageCount}: stitched {processedSourceImages} of {totalSourceImages} (WV {wavelength}, {label})."
                : $"Montage {montageIndex}/{montageCount}: skipped {processedSourceImages} of {totalSourceImages} (WV {wavelength}, {label}).";
            progress?.Report(new StitchedExportProgress(processedSourceImages, totalSourceImages, pct, msg));
        }
        // When nothing was drawn, no file is written; the first captured error explains why.
        if (rendered == 0) {
            string details = string.IsNullOrWhiteSpace(lastError)
                ? "No source image could be decoded or resolved."
                : lastError;
            throw new InvalidOperationException($"Stitched montage rendered zero tiles for WV {wavelength}. {details}");
        }
        // Overlays are drawn only after every tile is placed, so a later tile cannot cover an
        // earlier label. Rectangles go before labels so the text sits on top.
        if (drawRectangles) DrawStitchRectangles(canvas, tileOverlays, tileSize);
        foreach (var overlay in tileOverlays) DrawStitchLabel(canvas, overlay.Visible, overlay.Label, tileSize);
        token.ThrowIfCancellationRequested();

        // OpenCV picks the encoder from the path's extension. The encoding parameters are passed
        // only when at least one is given.
        bool written = encodeParams is { Length: > 0 }
            ? Cv2.ImWrite(path, canvas, encodeParams)
            : Cv2.ImWrite(path, canvas);
        if (!written) throw new IOException("OpenCV failed to write stitched image: " + path);
    }

    // Renders one field with the stitch display parameters, falling back to the defaults when
    // none are given.
    private static Mat? RenderFieldForStitch(XDCE_Image image, wvDisplayParam? stitchParam)
    {
        // Two rendering paths. When Brightness_Low is positive, explicit thresholds are used: the
        // low value is clamped to 0–65534, and the high value is 65535 divided by Brightness, so
        // Brightness 8 gives 65535 / 8 = 8191.875, truncated to 8191. Otherwise Brightness alone
        // is passed through.
        if (image is null) throw new ArgumentNullException(nameof(image));
        stitchParam ??= BuildDefaultStitchDisplayParam(image.wavelength);
        if (stitchParam.Brightness_Low > 0)
        {
            ushort minThreshold = (ushort)Math.Clamp((int)stitchParam.Brightness_Low, 0, ushort.MaxValue - 1);
            ushort maxThreshold = (ushort)(ushort.MaxValue / Math.Max(0.0001f, stitchParam.Brightness));
            return DrawingUtils.GetAdjustedImageMat(image, minThreshold, maxThreshold, stitchParam, true);
        }
        return DrawingUtils.GetAdjustedImageMat(image, stitchParam.Brightness, stitchParam, true, false);
    }

    // Prefer the per-channel display params recorded with this folder's notes; a wavelength
    // without a record falls back to the defaults.
    private static wvDisplayParam BuildStitchDisplayParam(INCELL_Folder folder, int wavelength)
    {
        // The first note whose wvIdx equals the wavelength wins; a null anywhere along the chain
        // means no record.
        var recorded = folder?.InCell_Wavelength_Notes?.DisplayParams?.List
            ?.FirstOrDefault(p => p.wvIdx == wavelength);
        var fallback = BuildDefaultStitchDisplayParam(wavelength);
        if (recorded is null) return fallback;
        // Only the brightness fields and Threshold_Raw are merged in. Brightness is taken only
        // when positive, and text only when non-blank. Color, Active and the analysis flags keep
        // their default values, so stitched tiles are rendered with the default white color.
        fallback.Brightness = recorded.Brightness > 0 ? recorded.Brightness : fallback.Brightness;
        fallback.Brightness_Low = recorded.Brightness_Low;
        if (!string.IsNullOrWhiteSpace(recorded.Brightness_Txt)) fallback.Brightness_Txt = recorded.Brightness_Txt;
        fallback.Threshold_Raw = recorded.Threshold_Raw;
        return fallback;
    }

    // Default display parameters: the wavelength enabled at brightness 8, white.
    private static wvDisplayParam BuildDefaultStitchDisplayParam(int wavelength)
        => new()
        {
            Active = true,
            Brightness = 8f,
            Color = "FFFFFF",
            wvIdx = (short)wavelength,
            ObjectAnalysis = false,
            DI_Analysis = false,
            Threshold_Raw = "0",
        };

    /// <summary>
    /// Groups images by TimeSeriesOrder in ascending order and splits each group with
    /// SplitByPlateGrid. MontageIndex is zero-based and MontageCount counts only that timepoint's
    /// parts, which is why file names number parts per timepoint.
    /// </summary>
    internal static List<(int TimePoint, int MontageIndex, int MontageCount, List<XDCE_Image> Images)> PlanMontages(IReadOnlyList<XDCE_Image> images, int maxImagesPerMontage)
    {
        int cap = Math.Max(1, maxImagesPerMontage);
        var jobs = new List<(int TimePoint, int MontageIndex, int MontageCount, List<XDCE_Image> Images)>();
        foreach (var group in images.GroupBy(i => i.TimeSeriesOrder).OrderBy(g => g.Key)) {
            var chunks = SplitByPlateGrid(group.ToList(), i => i.RowNumber, i => i.ColNumber, i => i.PlateX_um, i => i.PlateY_um, cap);
            for (int index = 0; index < chunks.Count; index++)
                jobs.Add((group.Key, index, chunks.Count, chunks[index]));
        }
        return jobs;
    }

    // Shards a timepoint by plate row: whole rows are packed greedily into montages of at most cap
    // images; a row exceeding cap is cut at well boundaries.
    internal static List<List<T>> SplitByPlateGrid<T>(IReadOnlyList<T> items, Func<T, int> row, Func<T, int> col, Func<T, double> x, Func<T, double> y, int maxPerMontage)
    {
        // A cap of zero or less is raised to 1, giving one image per montage.
        int cap = Math.Max(1, maxPerMontage);
        var chunks = new List<List<T>>();
        var current = new List<T>();
        // Close adds the current batch only when it is non-empty and then starts a fresh list, so
        // no empty chunk is ever emitted here.
        void Close() { if (current.Count > 0) { chunks.Add(current); current = new(); } }
        foreach (var rowGroup in items.GroupBy(row).OrderBy(g => g.Key)) {
            // Within a row, images are sorted by column, then by rounded plate Y, then by rounded
            // plate X. This keeps each well's FOVs adjacent and in plate order.
            var rowItems = rowGroup.OrderBy(col).ThenBy(i => Math.Round(y(i))).ThenBy(i => Math.Round(x(i))).ToList();
            if (rowItems.Count > cap) {
                Close();
                chunks.AddRange(PackWholeWells(rowItems, col, x, y, cap));
                continue;
            }
            // Greedy packing. With a cap of 256 and three rows of 96, the first two rows fill 192
            // images; adding the third would make 288, so the batch closes, giving parts of 192
            // and 96.
            if (current.Count > 0 && current.Count + rowItems.Count > cap) Close();
            current.AddRange(rowItems);
        }
        Close();
        // An empty input still yields one empty chunk, so a caller always gets at least one job.
        return chunks.Count > 0 ? chunks : [new List<T>()];
    }

    // Packs an over-long row into whole-well groups without ever splitting a well's FOVs, unless a
    // single well alone exceeds cap.
    private static List<List<T>> PackWholeWells<T>(IReadOnlyList<T> rowItems, Func<T, int> col, Func<T, double> x, Func<T, double> y, int cap)
    {
        // Wells are the column groups of one row, in ascending column order. With a cap of 10 and
        // wells of 4 FOVs each, two wells fill 8 images; a third would make 12, so the batch
        // closes first.
        var chunks = new List<List<T>>();
        var current = new List<T>();
        foreach (var well in rowItems.GroupBy(col).OrderBy(g => g.Key)) {
            var fovs = well.ToList();
            if (fovs.Count > cap) {
                if (current.Count > 0) { chunks.Add(current); current = new(); }
                // A single well larger than the cap is the only case that gets cut, and it is cut
                // spatially by SplitSpatially.
                chunks.AddRange(SplitSpatially(fovs, x, y, cap));
                continue;
            }
            if (current.Count > 0 && current.Count + fovs.Count > cap) {
                chunks.Add(current);
                current = new();
            }
            current.AddRange(fovs);
        }
        if (current.Count > 0) chunks.Add(current);
        return chunks;
    }

    /// <summary>
    /// A coordinate-only planner. It groups by the timepoint selector, sorts each group by rounded
    /// Y then X, and splits spatially with no row or well grouping.
    /// </summary>
    internal static List<(int TimePoint, int MontageIndex, int MontageCount, List<T> Images)> PlanMontages<T>(
        IReadOnlyList<T> items,
        Func<T, int> timepoint,
        Func<T, double> x,
        Func<T, double> y,
        int maxImagesPerMontage)
    {
        int cap = Math.Max(1, maxImagesPerMontage);
        var jobs = new List<(int TimePoint, int MontageIndex, int MontageCount, List<T> Images)>();
        foreach (var group in items.GroupBy(timepoint).OrderBy(g => g.Key)) {
            var chunks = SplitSpatially(
                group.OrderBy(i => Math.Round(y(i))).ThenBy(i => Math.Round(x(i))).ToList(),
                x,
                y,
                cap);
            for (int index = 0; index < chunks.Count; index++) jobs.Add((group.Key, index, chunks.Count, chunks[index]));
        }

        return jobs;
    }

    internal static List<List<T>> SplitSpatially<T>(IReadOnlyList<T> items, Func<T, double> x, Func<T, double> y, int maxPerMontage)
    {
        int cap = Math.Max(1, maxPerMontage);
        // An input that fits within the cap is returned as a single chunk holding a new list.
        if (items.Count <= cap) return [items.ToList()];

        // Each distinct rounded coordinate gets an index in ascending order. The grid works on
        // these position indices, not on raw microns, so uneven stage spacing does not change the
        // block sizes.
        var xValues = items.Select(i => RoundToKey<T>(x(i))).Distinct().OrderBy(v => v).ToList();
        var yValues = items.Select(i => RoundToKey<T>(y(i))).Distinct().OrderBy(v => v).ToList();
        var xEdges = xValues.Select((value, index) => (value, index)).ToDictionary(p => p.value, p => p.index);
        var yEdges = yValues.Select((value, index) => (value, index)).ToDictionary(p => p.value, p => p.index);
        // These are block sizes in grid positions. Example: a cap of 10 over a 4×5 grid of 20
        // items gives xCuts = min(4, floor(√10) = 3) = 3 and yCuts = min(5, 10 / 3 = 3) = 3. That
        // yields buckets of 9, 3, 6 and 2 items, all within the cap.
        int xCuts = Math.Max(1, Math.Min(xValues.Count, (int)Math.Floor(Math.Sqrt(cap))));
        int yCuts = Math.Max(1, Math.Min(yValues.Count, Math.Max(1, cap / xCuts)));

        var buckets = new Dictionary<(int X, int Y), List<T>>();
        foreach (var item in items)
        {
            // Integer division folds each position index into its block, so indices 0–2 map to 0
            // and index 3 maps to 1.
            int gx = xEdges[RoundToKey<T>(x(item))] / xCuts;
            int gy = yEdges[RoundToKey<T>(y(item))] / yCuts;
            var key = (gx, gy);
            if (!buckets.TryGetValue(key, out var bucket)) buckets[key] = bucket = new();
            bucket.Add(item);
        }

        var chunks = new List<List<T>>();
        // Chunks are emitted block-row by block-row, top to bottom and then left to right.
        foreach (var value in buckets.OrderBy(b => b.Key.Y).ThenBy(b => b.Key.X))
        {
            if (value.Value.Count <= cap) chunks.Add(value.Value);
            else
            {
                // A bucket can still exceed the cap, for example when many items share a
                // coordinate. It is then cut into consecutive slices of at most cap items, in
                // insertion order.
                for (int index = 0; index < value.Value.Count; index += cap)
                    chunks.Add(value.Value.GetRange(index, Math.Min(cap, value.Value.Count - index)));
            }
        }

        return chunks;
    }

    /// <summary>
    /// Rounds to the nearest whole value with Math.Round's default to-even midpoint rule, so 2.5
    /// becomes 2 and 3.5 becomes 4.
    /// </summary>
    internal static long RoundToKey<T>(double v) => (long)Math.Round(v);

    // each image goes at its plate coordinate mapped into a canvas slightly larger than the
    // plate's micron span, so the wells plus one extra row and column are represented.
    private static List<(XDCE_Image Image, int X, int Y)> PlaceMontageTiles(XDCE xdce, IReadOnlyList<XDCE_Image> images, int tileSize)
    {
        // The canvas spans tileSize × (Col_Count + 3) by tileSize × (Row_Count + 3); a 12-column
        // plate with 200-pixel tiles maps onto 3000 pixels across.
        int canvasWidth = Math.Max(tileSize, tileSize * Math.Max(1, xdce.Col_Count + 3));
        int canvasHeight = Math.Max(tileSize, tileSize * Math.Max(1, xdce.Row_Count + 3));
        var placements = new List<(XDCE_Image Image, int X, int Y)>(images.Count);
        foreach (var image in images)
        {
            var placed = MicronToPixelLocation(xdce, canvasWidth, canvasHeight, image.PlateX_um, image.PlateY_um);
            // Each tile is pulled left by 0.3 tileSize per column index and up by 0.35 tileSize
            // per row index, compacting the gaps between wells. For column 5 with 200-pixel tiles,
            // that is 300 pixels. The casts truncate.
            placed.X -= (int)(tileSize * 0.3 * image.ColNumber);
            placed.Y -= (int)(tileSize * 0.35 * image.RowNumber);
            placements.Add((image, placed.X, placed.Y));
        }

        return placements;
    }

    private static Rect MontageBounds(IReadOnlyList<(XDCE_Image Image, int X, int Y)> placements, int tileSize)
    {
        // With no placements, the bounds fall back to a single tile at the origin, so the canvas
        // is never zero-sized.
        if (placements.Count == 0) return new Rect(0, 0, tileSize, tileSize);
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        foreach (var placement in placements)
        {
            minX = Math.Min(minX, placement.X);
            minY = Math.Min(minY, placement.Y);
            maxX = Math.Max(maxX, placement.X + tileSize);
            maxY = Math.Max(maxY, placement.Y + tileSize);
        }

        // The margin is a tenth of the tile, held to 12–64 pixels: 200 gives 20, 32 gives 12 and
        // 1024 gives 64. The returned origin can be negative, which callers remove by subtracting
        // bounds.X and bounds.Y.
        int margin = Math.Clamp(tileSize / 10, 12, 64);
        return new Rect(minX - margin, minY - margin, Math.Max(1, maxX - minX + (2 * margin)), Math.Max(1, maxY - minY + (2 * margin)));
    }

    private static FIVE.Geometry.Point MicronToPixelLocation(XDCE xdce, int canvasWidth, int canvasHeight, double plateX, double plateY)
    {
        // A plate range below 1 µm is treated as 1 to avoid dividing by zero. A point at the
        // midpoint of the plate's X range lands at half of canvasWidth; the cast truncates toward
        // zero.
        double plateWidth = Math.Max(1, xdce.PlateXMax_um - xdce.PlateXMin_um);
        double plateHeight = Math.Max(1, xdce.PlateYMax_um - xdce.PlateYMin_um);
        int x = (int)(canvasWidth * (plateX - xdce.PlateXMin_um) / plateWidth);
        int y = (int)(canvasHeight * (plateY - xdce.PlateYMin_um) / plateHeight);
        return new FIVE.Geometry.Point(x, y);
    }

    // Row letter plus column number and FOV (e.g. "B3 FOV 1"); rows past Z fall back to the
    // image's well label.
    private static string GetImageLabel(XDCE_Image image)
    {
        const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        if (image.RowNumber >= 0 && image.RowNumber < letters.Length)
            return $"{letters[image.RowNumber]}{image.ColNumber + 1} FOV {image.FOV}";
        // Negative row numbers also take this path. Spaces are stripped from the label, and a
        // blank label becomes "Well".
        string well = string.IsNullOrWhiteSpace(image.WellLabel) ? "Well" : image.WellLabel.Replace(" ", "");
        return $"{well} FOV {image.FOV}";
    }

    // Outlined label: a black stroke under a purple fill, anchored at the tile's top-left and kept
    // inside the canvas.
    private static void DrawStitchLabel(Mat canvas, Rect visibleTile, string label, int tileSize)
    {
        // For 200-pixel tiles this gives padding 4, font scale 0.32 (0.22 raised to the minimum)
        // and thickness 1. The origin is the text baseline, which is why the text height is added
        // to keep the glyphs below the tile's top edge.
        int padding = Math.Clamp(tileSize / 80, 4, 10);
        double fontScale = Math.Clamp(tileSize / 900d, 0.32, 0.62);
        int thickness = Math.Max(1, tileSize / 420);
        var textSize = Cv2.GetTextSize(label, HersheyFonts.HersheySimplex, fontScale, thickness, out _);
        var origin = new Point(
            Math.Clamp(visibleTile.X + padding, 0, Math.Max(0, canvas.Width - 1)),
            Math.Clamp(visibleTile.Y + padding + textSize.Height, 0, Math.Max(0, canvas.Height - 1)));
        // The black pass is one pixel thicker and drawn first, so it shows as an outline around
        // the purple fill drawn over it.
        Cv2.PutText(canvas, label, origin, HersheyFonts.HersheySimplex, fontScale, Scalar.Black, thickness + 1, LineTypes.AntiAlias);
        Cv2.PutText(canvas, label, origin, HersheyFonts.HersheySimplex, fontScale, new Scalar(128, 0, 128), thickness, LineTypes.AntiAlias);
    }

    private static void DrawStitchRectangles(Mat canvas, IReadOnlyList<(Rect Visible, string Label)> overlays, int tileSize)
    {
        // Lines are tileSize / 100 pixels thick, at least 1, so 200-pixel tiles get 2-pixel
        // outlines. Only the visible, clipped rectangle of each tile is outlined.
        if (overlays.Count == 0) return;
        var color = new Scalar(0, 0, 255); // BGR red
        int thickness = Math.Max(1, tileSize / 100);
        foreach (var overlay in overlays)
        {
            var r = overlay.Visible;
            if (r.Width > 0 && r.Height > 0)
                Cv2.Rectangle(canvas, r, color, thickness, LineTypes.AntiAlias);
        }
    }

    /// <summary>
    /// An empty set gives "All" and a contiguous run of two or more gives "first-last", so {1,2,3}
    /// becomes "1-3". Anything else lists up to eight values joined by "_", such as {1,3,4}
    /// becoming "1_3_4", with "_plus" appended when more were left out.
    /// </summary>
    private static string FormatRangeToken(IEnumerable<int> values)
    {
        var ordered = values.OrderBy(v => v).ToArray();
        if (ordered.Length == 0) return "All";
        bool contiguous = ordered.Zip(ordered.Skip(1), (a, b) => b == a + 1).All(v => v);
        if (contiguous && ordered.Length > 1) return $"{ordered[0]}-{ordered[^1]}";
        return string.Join("_", ordered.Take(8)) + (ordered.Length > 8 ? "_plus" : "");
    }

    /// <summary>
    /// Same idea for well keys, except there is no range form and the list stops at six. The
    /// default string comparer sets the order.
    /// </summary>
    private static string FormatTextRangeToken(IEnumerable<string> values)
    {
        var ordered = values.Where(v => !string.IsNullOrWhiteSpace(v)).OrderBy(v => v).ToArray();
        if (ordered.Length == 0) return "All";
        return string.Join("_", ordered.Take(6)) + (ordered.Length > 6 ? "_plus" : "");
    }

    /// <summary>
    /// Removes whitespace and uppercases. "b-03" becomes "B-3", while a non-numeric tail after the
    /// dash is kept as is. Without a dash, leading letters followed by an integer are split, so
    /// "B03" becomes "B-3". Anything else, such as "B3X", is returned compacted but otherwise
    /// unchanged.
    /// </summary>
    private static string NormalizeWellKey(string well)
    {
        if (string.IsNullOrWhiteSpace(well)) return "";
        string compact = new(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        compact = compact.ToUpperInvariant();
        int dash = compact.IndexOf('-');
        if (dash > 0)
        {
            string letters = compact[..dash];
            string digits = compact[(dash + 1)..];
            return int.TryParse(digits, out int number) ? $"{letters}-{number}" : $"{letters}-{digits}";
        }

        int letterCount = compact.TakeWhile(char.IsLetter).Count();
        if (letterCount > 0 && letterCount < compact.Length && int.TryParse(compact[letterCount..], out int value))
            return $"{compact[..letterCount]}-{value}";
        return compact;
    }

    /// <summary>
    /// A blank extension becomes "png" and leading dots are removed. "tif", in any case, is mapped
    /// to "tiff"; other extensions keep their case.
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        extension = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        return extension.Equals("tif", StringComparison.OrdinalIgnoreCase) ? "tiff" : extension;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_'; a null value becomes "Plate".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string((value ?? "Plate").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// Lays four buffers out as a 2×2 grid, with the canvas sized from the upper-left buffer's
    /// dimensions. Larger buffers are cropped at the canvas edge and null quadrants stay black. The
    /// extension only has leading dots trimmed, with no tif-to-tiff mapping, and the written path
    /// is returned.
    /// </summary>
    public string ExportStitchedSet(ImageBuffer ul, ImageBuffer ur, ImageBuffer ll, ImageBuffer lr,
        string destinationRoot, string plateId, string fileName, string extension)
    {
        Directory.CreateDirectory(destinationRoot);
        int tileWidth = ul.Width, tileHeight = ul.Height;
        using var canvas = new Mat(tileHeight * 2, tileWidth * 2, MatType.CV_8UC3, Scalar.Black);
        Draw(canvas, ul, 0, 0);
        Draw(canvas, ur, tileWidth, 0);
        Draw(canvas, ll, 0, tileHeight);
        Draw(canvas, lr, tileWidth, tileHeight);

        string path = Path.Combine(destinationRoot, fileName + "." + (string.IsNullOrWhiteSpace(extension) ? "png" : extension.TrimStart('.')));
        if (!Cv2.ImWrite(path, canvas))
            throw new IOException("OpenCV failed to write current view export: " + path);
        return path;
    }

    private static void Draw(Mat canvas, ImageBuffer? buffer, int x, int y)
    {
        // A null buffer leaves its quadrant black; whether the blit landed anything is ignored.
        if (buffer is null) return;
        using var source = BufferToBgrMat(buffer);
        BlitClipped(source, canvas, x, y);
    }

    /// <summary>
    /// Converts row by row, advancing the source by buffer.Stride and the destination by the Mat's
    /// own step, so padded rows in either layout are respected.
    /// </summary>
    private static unsafe Mat BufferToBgrMat(ImageBuffer buffer)
    {
        var mat = new Mat(buffer.Height, buffer.Width, MatType.CV_8UC3);
        fixed (byte* sourceStart = buffer.Pixels)
        {
            byte* destinationStart = mat.DataPointer;
            int destinationStride = checked((int)mat.Step());
            for (int y = 0; y < buffer.Height; y++)
            {
                byte* source = sourceStart + y * buffer.Stride;
                byte* destination = destinationStart + y * destinationStride;
                switch (buffer.Format)
                {
                    case ImagePixelFormat.Bgr888:
                        // BGR rows already match the Mat layout and are copied straight. The copy
                        // is limited to width × 3 bytes and to the destination stride, so source
                        // row padding is not carried over.
                        System.Buffer.MemoryCopy(source, destination, destinationStride, Math.Min(destinationStride, buffer.Width * 3));
                        break;
                    case ImagePixelFormat.Rgb888:
                        CopyRgbToBgr(source, destination, buffer.Width);
                        break;
                    case ImagePixelFormat.Bgra8888:
                        CopyBgraToBgr(source, destination, buffer.Width);
                        break;
                    case ImagePixelFormat.Rgba8888:
                        CopyRgbaToBgr(source, destination, buffer.Width);
                        break;
                    case ImagePixelFormat.Gray8:
                        CopyGray8ToBgr(source, destination, buffer.Width);
                        break;
                    case ImagePixelFormat.Gray16:
                        CopyGray16ToBgr(source, destination, buffer.Width);
                        break;
                }
            }
        }

        return mat;
    }

    // Canvas-space intersection of a tile placed at (x, y) with the canvas. Returns null when
    // nothing lands.
    private static Rect? IntersectTileWithCanvas(int x, int y, int tileSize, int canvasWidth, int canvasHeight)
    {
        // Example: x = -50 with 200-pixel tiles on a 1000-pixel-wide canvas gives visibleX = 0 and
        // width = min(200 − 50, 1000) = 150.
        int visibleX = Math.Max(0, x);
        int visibleY = Math.Max(0, y);
        int visibleWidth = Math.Min(tileSize - Math.Max(0, -x), canvasWidth - visibleX);
        int visibleHeight = Math.Min(tileSize - Math.Max(0, -y), canvasHeight - visibleY);
        return visibleWidth <= 0 || visibleHeight <= 0 ? null : new Rect(visibleX, visibleY, visibleWidth, visibleHeight);
    }

    // Copies source into destination at (x, y), clipping both the source ROI and the destination
    // region against the destination's bounds. Returns the destination rect that was actually
    // written, or null when nothing overlapped (off-canvas tiles).
    private static Rect? BlitClipped(Mat source, Mat destination, int x, int y)
    {
        // A negative offset skips that many source pixels, and the width is limited by both the
        // remaining source and the remaining destination. A tile at x = 950 on a 1000-pixel canvas
        // copies only its first 50 columns.
        int sourceX = Math.Max(0, -x);
        int sourceY = Math.Max(0, -y);
        int destinationX = Math.Max(0, x);
        int destinationY = Math.Max(0, y);
        int width = Math.Min(source.Width - sourceX, destination.Width - destinationX);
        int height = Math.Min(source.Height - sourceY, destination.Height - destinationY);
        if (width <= 0 || height <= 0) return null;
        // Both ROI Mats are headers over their parents' memory, so CopyTo writes directly into the
        // canvas region.
        using var roi = new Mat(source, new Rect(sourceX, sourceY, width, height));
        using var target = new Mat(destination, new Rect(destinationX, destinationY, width, height));
        roi.CopyTo(target, null);
        return new Rect(destinationX, destinationY, width, height);
    }

    /// <summary>
    /// Keeps the first three bytes of each pixel and drops alpha without blending, so transparent
    /// pixels keep their stored color.
    /// </summary>
    private static unsafe void CopyBgraToBgr(byte* source, byte* destination, int width)
    {
        for (int x = 0; x < width; x++)
        {
            byte* from = source + x * 4;
            byte* to = destination + x * 3;
            to[0] = from[0];
            to[1] = from[1];
            to[2] = from[2];
        }
    }

    /// <summary>
    /// Swaps the first and third bytes and drops alpha, turning RGBA order into BGR.
    /// </summary>
    private static unsafe void CopyRgbaToBgr(byte* source, byte* destination, int width)
    {
        for (int x = 0; x < width; x++)
        {
            byte* from = source + x * 4;
            byte* to = destination + x * 3;
            to[0] = from[2];
            to[1] = from[1];
            to[2] = from[0];
        }
    }

    /// <summary>
    /// Swaps the red and blue bytes of each 3-byte pixel.
    /// </summary>
    private static unsafe void CopyRgbToBgr(byte* source, byte* destination, int width)
    {
        for (int x = 0; x < width; x++)
        {
            byte* from = source + x * 3;
            byte* to = destination + x * 3;
            to[0] = from[2];
            to[1] = from[1];
            to[2] = from[0];
        }
    }

    /// <summary>
    /// Copies each gray byte into all three channels.
    /// </summary>
    private static unsafe void CopyGray8ToBgr(byte* source, byte* destination, int width)
    {
        for (int x = 0; x < width; x++)
        {
            byte value = source[x];
            byte* to = destination + x * 3;
            to[0] = value;
            to[1] = value;
            to[2] = value;
        }
    }

    /// <summary>
    /// Keeps only the high byte of each 16-bit sample, so 0x1234 becomes 0x12. Values are read in
    /// the machine's native byte order.
    /// </summary>
    private static unsafe void CopyGray16ToBgr(byte* source, byte* destination, int width)
    {
        ushort* gray = (ushort*)source;
        for (int x = 0; x < width; x++)
        {
            byte value = (byte)(gray[x] >> 8);
            byte* to = destination + x * 3;
            to[0] = value;
            to[1] = value;
            to[2] = value;
        }
    }
}
