/*
 * Exports images from a loaded XDCE folder in three forms: rendered 8-bit BGR files, composites of
 * several wavelengths, or byte-for-byte copies of raw source files. It also renders buffers and
 * overlays for other callers. ExportImages filters the folder's images by the settings, groups
 * them by well, FOV and time point, and chooses serial or parallel scheduling. Each group writes
 * its single-wavelength images and then any composite, and progress is reported after every
 * finished or skipped item. The Render methods share one overlay pipeline (metadata box, scale
 * bar, raft outlines drawn with OpenCV). Raft drawing may load well region data into, or assign
 * raft dictionaries onto, the passed image and well objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using DORNEVIA.Utilities;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Has no instance fields; every call works from its arguments and locals, apart from raft data it
/// may load into or assign onto the image and well objects it is given.
/// </summary>
public sealed class ImageExportService
{
    /// <summary>
    /// Scheduling thresholds read by DecideImageExportScheduling. Fewer than two FOV groups, or in
    /// Auto mode fewer than four total work items, keep the export serial, and no more than four
    /// workers are used whatever the CPU budget reports.
    /// </summary>
    private const int MinImageExportGroupsForParallel = 2;
    private const int MinImageExportWorkItemsForParallel = 4;
    private const int MaxImageExportParallelWorkers = 4;

    /// <summary>
    /// Returns the written paths in selection order. A failing image or composite is reported as a
    /// skipped progress message instead of aborting. Empty selections, invalid combinations and
    /// cancellation throw.
    /// </summary>
    public ImageExportResult ExportImages(
        INCELL_Folder folder,
        ImageExportSettings settings,
        wvDisplayParams displayParams,
        IProgress<ImageExportProgress>? progress = null,
        CancellationToken token = default,
        ImageExportSchedulingMode schedulingMode = ImageExportSchedulingMode.Auto)
    {
        // Fails before anything touches the disk when nothing is loaded, so no output directory is
        // created.
        if (folder?.XDCE is null || folder.XDCE.Images is null || folder.XDCE.Images.Count == 0)
        {
            throw new InvalidOperationException("No XDCE images are loaded.");
        }

        // Missing settings become defaults before normalizing, so every later filter and path
        // builder sees a non-null, normalized copy.
        settings = (settings ?? new ImageExportSettings()).Normalize();
        displayParams ??= wvDisplayParams.Load();
        // Numbering is decided for the whole folder: if any image has wavelength 0, every
        // wavelength is shifted up by one for display, so 0,1,2 become 1,2,3 in filters, labels
        // and file names. Display-parameter lookups still use the raw value.
        bool zeroBasedWavelengths = UsesZeroBasedWavelengths(folder.XDCE.Images);
        // Each Resolve call is given the values present in the folder, and its result becomes a
        // lookup set; wavelengths are compared as display numbers, not raw indexes.
        var displayWavelengths = settings.ResolveDisplayWavelengths(folder.XDCE.Images.Select(image => DisplayWavelength(image, zeroBasedWavelengths))).ToHashSet();
        var fovs = settings.ResolveFovs(folder.XDCE.Images.Select(image => image.FOV)).ToHashSet();
        // Well keys are normalized, compared ignoring case and stripped of blanks; an empty set
        // later means every well passes the filter.
        var wells = settings.ResolveWells(folder.XDCE.Images.Select(image => image.WellLabel))
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Raw 16-bit export copies source files unchanged, so it allows only one display
        // wavelength; combining channels needs the rendered 8-bit path.
        if (settings.RawGrayscale16Bit && displayWavelengths.Count > 1)
        {
            throw new InvalidOperationException("Cannot Create Composite from two or more Grayscale Images");
        }
        // Runs before the output directory is created, so a request naming a missing well, FOV or
        // wavelength combination fails without writing anything.
        ValidateRequestedImageCombinations(folder, settings, zeroBasedWavelengths, displayWavelengths, fovs, wells);

        // Without an explicit output folder, files go under the plate folder if it exists, else
        // the system temp folder; either way they land in ImageExport/<sanitized plate id>.
        string outputRoot = string.IsNullOrWhiteSpace(settings.OutputFolder)
            ? ResolveDefaultOutputRoot(folder)
            : settings.OutputFolder;
        // Plate id falls back to the XDCE name when the folder has none; it names the directory
        // and is the first token of every file name.
        string plateId = string.IsNullOrWhiteSpace(folder.PlateID) ? folder.XDCE.NameString : folder.PlateID;
        string outputDirectory = Path.Combine(outputRoot, "ImageExport", SanitizeFileName(plateId));
        Directory.CreateDirectory(outputDirectory);
        // A non-empty filter matches only the exact source file name, ignoring case and any
        // directory part.
        string fileNameFilter = settings.FileName ?? "";

        // Filters combine with AND. The sort by well, FOV, display wavelength and time point fixes
        // the sequence numbers, so the returned paths follow this order even when parallel groups
        // finish out of order.
        var selectedImages = folder.XDCE.Images
            .Where(image => displayWavelengths.Contains(DisplayWavelength(image, zeroBasedWavelengths)))
            .Where(image => fovs.Contains(image.FOV))
            .Where(image => wells.Count == 0 || wells.Contains(NormalizeWellKey(image.WellLabel)))
            .Where(image =>
                !settings.TimeSeriesOrder.HasValue ||
                image.TimeSeriesOrder == settings.TimeSeriesOrder.Value)
            .Where(image =>
                string.IsNullOrWhiteSpace(fileNameFilter) ||
                string.Equals(Path.GetFileName(image.FileName), fileNameFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(image => NormalizeWellKey(image.WellLabel), StringComparer.OrdinalIgnoreCase)
            .ThenBy(image => image.FOV)
            .ThenBy(image => DisplayWavelength(image, zeroBasedWavelengths))
            .ThenBy(image => image.TimeSeriesOrder)
            .ToList();
        // An empty match is treated as an error rather than a zero-file result.
        if (selectedImages.Count == 0)
        {
            throw new InvalidOperationException("No images matched the selected image export filters.");
        }

        // Composites exist only for rendered exports and add one work item each: 6 selected images
        // spread over 3 FOVs with two wavelengths each give 6 + 3 = 9 work items.
        var compositeGroups = !settings.RawGrayscale16Bit && settings.IncludeComposite
            ? BuildCompositeGroups(folder, selectedImages, zeroBasedWavelengths)
            : [];

        int processed = 0;
        // totalWork counts images plus composites and is the denominator of every progress
        // percentage.
        int totalWork = selectedImages.Count + compositeGroups.Count;
        // Each work group bundles the images and optional composite of one well, FOV and time
        // point, so one worker processes them in sequence.
        var workGroups = BuildImageExportWorkGroups(selectedImages, compositeGroups);
        var schedulingDecision = DecideImageExportScheduling(workGroups.Count, totalWork, schedulingMode);
        // Initial 0% report; its text carries the scheduling reason, for example "parallel FOV
        // scheduling with up to 3 worker(s)".
        progress?.Report(BuildProgress(
            0,
            totalWork,
            $"Exporting {selectedImages.Count} image(s){(compositeGroups.Count > 0 ? $" plus {compositeGroups.Count} composite(s)" : "")} across {workGroups.Count} FOV group(s), {schedulingDecision.Reason}..."));

        // A concurrent collection because parallel workers add to it at the same time; the final
        // order is restored from Sequence.
        var written = new ConcurrentBag<ImageExportWrittenFile>();
        // Shared by both item kinds. Interlocked.Increment keeps the count exact across workers,
        // so each report carries a distinct completed value even if reports arrive out of order.
        void Advance(string status)
        {
            int completed = Interlocked.Increment(ref processed);
            progress?.Report(BuildProgress(completed, totalWork, status));
        }

        // Cancellation is checked before the try block, so OperationCanceledException escapes. Any
        // failure inside the try only becomes a "Skipped" message, and the item still counts
        // toward progress.
        void ProcessImageItem(ImageExportImageWorkItem item)
        {
            token.ThrowIfCancellationRequested();
            XDCE_Image image = item.Image;
            try
            {
                XDCE_ImageGroup? well = ResolveWell(folder, image);
                string exportedPath;
                // Raw mode copies the source file. Otherwise the image is rendered with overlays
                // and OpenCV encodes it in the format implied by the path's extension.
                if (settings.RawGrayscale16Bit)
                {
                    exportedPath = ExportRawGrayscale16Bit(
                        outputDirectory,
                        plateId,
                        image,
                        DisplayWavelength(image, zeroBasedWavelengths));
                }
                else
                {
                    using Mat rendered = RenderImage(image, well, well?.CalibrationRaftSettings, displayParams, settings);
                    exportedPath = BuildImageExportPath(
                        outputDirectory,
                        plateId,
                        image,
                        DisplayWavelength(image, zeroBasedWavelengths),
                        settings.ImageExtension);
                    // A false return from ImWrite clears the path so the file stays out of the
                    // written list; progress still advances with the Exported message.
                    if (!Cv2.ImWrite(exportedPath, rendered))
                    {
                        exportedPath = "";
                    }
                }

                if (!string.IsNullOrWhiteSpace(exportedPath))
                {
                    // Sequence, not completion order, decides where this path appears in the
                    // result.
                    written.Add(new ImageExportWrittenFile(item.Sequence, exportedPath));
                }

                Advance($"Exported {GetImageLabel(image, zeroBasedWavelengths)}.");
            } catch (Exception ex)
            {
                Advance($"Skipped {GetImageLabel(image, zeroBasedWavelengths)}: {ex.Message}");
            }
        }

        // Same contract as ProcessImageItem: cancellation escapes, and render or write failures
        // become a Skipped message. Labels use the reference image, the group's lowest display
        // wavelength.
        void ProcessCompositeItem(ImageExportCompositeWorkItem item)
        {
            token.ThrowIfCancellationRequested();
            CompositeImageGroup group = item.Group;
            try
            {
                using Mat composite = RenderComposite(group.Images, group.Well, displayParams, settings);
                string exportedPath = BuildCompositeExportPath(
                    outputDirectory,
                    plateId,
                    group,
                    settings.ImageExtension);

                if (Cv2.ImWrite(exportedPath, composite))
                {
                    written.Add(new ImageExportWrittenFile(item.Sequence, exportedPath));
                }

                Advance($"Exported composite {GetImageLabel(group.ReferenceImage, zeroBasedWavelengths)}.");
            } catch (Exception ex)
            {
                Advance($"Skipped composite {GetImageLabel(group.ReferenceImage, zeroBasedWavelengths)}: {ex.Message}");
            }
        }

        // A group's images run before its composite; a composite-only group just runs the
        // composite.
        void ProcessWorkGroup(ImageExportWorkGroup group)
        {
            foreach (var imageItem in group.Images)
            {
                ProcessImageItem(imageItem);
            }

            if (group.Composite is not null)
            {
                ProcessCompositeItem(group.Composite);
            }
        }

        // Parallelism is across groups only. The token is also passed to Parallel.ForEach, so
        // cancellation stops new groups from starting.
        if (schedulingDecision.UseParallel)
        {
            Parallel.ForEach(
            workGroups,
            new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = schedulingDecision.MaxDegreeOfParallelism
            },
            ProcessWorkGroup);
        }
        else
        {
            // The serial path checks the token between groups as well as inside each item.
            foreach (var group in workGroups)
            {
                token.ThrowIfCancellationRequested();
                ProcessWorkGroup(group);
            }
        }

        // Sorting by Sequence puts single images first in selection order, then composites in
        // their group order.
        var writtenFiles = written
            .OrderBy(file => file.Sequence)
            .Select(file => file.Path)
            .ToList();
        // The second count is the number of selected source images without composites, so the
        // written count can exceed it when composites are included.
        return new ImageExportResult(writtenFiles.Count, selectedImages.Count, outputDirectory, writtenFiles);
    }

    /// <summary>
    /// Visual-equivalence rule: every destination (wherever it's wired up) calls this method.
    /// Add new overlays/effects here, not at individual call sites.
    /// </summary>
    public Mat RenderImage(
        XDCE_Image image,
        XDCE_ImageGroup? well,
        FIVE.FOVtoRaftID.CalibrationRafts? calibration,
        wvDisplayParams displayParams,
        ImageExportSettings settings)
    {
        // The intermediate field Mat is disposed when this method returns. EnsureBgr returns a new
        // Mat, which the caller owns and must dispose.
        using var rendered = RenderFieldForExport(image, displayParams);
        var bgr = EnsureBgr(rendered);
        // Overlays go onto the BGR copy in a fixed order: metadata box and scale bar first, raft
        // outlines and ids on top.
        ApplyStandardOverlays(bgr, image, settings);

        if (settings.IncludeRaftIds)
        {
            // Raft drawing swallows its own errors, so an image with broken raft data still
            // renders, just without outlines.
            DrawImageExportRaftIds(bgr, image, well, calibration);
        }

        return bgr;
    }

    /// <summary>
    /// Visual-equivalence rule: every destination (wherever it's wired up) calls this method.
    /// Add new overlays/effects here, not at individual call sites.
    /// </summary>
    public Mat RenderComposite(
        IReadOnlyList<XDCE_Image> images,
        XDCE_ImageGroup? well,
        wvDisplayParams displayParams,
        ImageExportSettings settings)
    {
        // images[0] supplies the geometry, metadata and raft overlay; in the exporter it is the
        // group's lowest display wavelength.
        if (images == null || images.Count == 0)
        {
            throw new ArgumentException("Composite export needs at least one source image.", nameof(images));
        }

        var source = images[0];
        // Only wavelengths present in images are switched on; other configured wavelengths stay in
        // the set but inactive. Raw wavelength values are passed here, matching wvIdx.
        var displayedParameters = BuildCompositeDisplayParams(displayParams, images.Select(image => image.wavelength));
        if (displayedParameters.Actives.Count == 0)
        {
            throw new InvalidOperationException("Composite export has no active wavelength parameters.");
        }

        // The combine mode comes from the composite parameters, which use Add unless the source
        // set names another.
        using var combined = DrawingUtils.CombinedBMAPMat(source, displayedParameters, well, 1f, displayedParameters.ColorCalcTypeStr, true, null);
        var bgr = EnsureBgr(combined);
        // The composite's metadata lists every distinct source file name on its own line instead
        // of one file name.
        ApplyCompositeOverlays(bgr, source, images, settings);
        if (settings.IncludeRaftIds)
        {
            DrawImageExportRaftIds(bgr, source, well, well?.CalibrationRaftSettings);
        }
        return bgr;
    }

    /// <summary>
    /// Visual-equivalence rule: every destination (wherever it's wired up) calls this method.
    /// Add new overlays/effects here, not at individual call sites.
    /// </summary>
    public Mat RenderTileImage(ImageBuffer buffer, XDCE_Image? image, XDCE_ImageGroup? well, FIVE.FOVtoRaftID.CalibrationRafts? calibration, ImageExportSettings settings)
    {
        // Tiles arrive already rendered as buffers, so only overlays are added here, and only when
        // the source image is known.
        var bgr = ImageBufferToBgrMat(buffer);
        if (image is not null)
        {
            ApplyStandardOverlays(bgr, image, settings);
            if (settings.IncludeRaftIds)
            {
                DrawImageExportRaftIds(bgr, image, well, calibration);
            }
        }
        return bgr;
    }

    /// <summary>
    /// Visual-equivalence rule: every destination (wherever it's wired up) calls this method.
    /// Add new overlays/effects here, not at individual call sites.
    /// </summary>
    public static Mat RenderBufferForExport(ImageBuffer buffer, ImageExportOverlayOptions options)
    {
        // Draws only the metadata box and scale bar from the caller's options; no raft overlay,
        // since no image or well is supplied.
        var bgr = ImageBufferToBgrMat(buffer);

        DrawMetadataAndScaleBar(bgr, options);
        return bgr;
    }

    /// <summary>
    /// Visual-equivalence rule: every destination (wherever it's wired up) calls this method.
    /// Add new overlays/effects here, not at individual call sites.
    /// </summary>
    public static Mat RenderBufferWithDrawCommands(ImageBuffer buffer, IReadOnlyList<DrawCommand>? commands)
    {
        // Commands are drawn in list order, so later ones paint over earlier ones; command types
        // not named in the switch are ignored.
        var mat = ImageBufferToBgrMat(buffer);
        if (commands is null || commands.Count == 0)
        {
            return mat;
        }

        foreach (var command in commands)
        {
            switch (command)
            {
                case DrawPolyline polyline:
                    DrawPolylineOnImage(mat, polyline);
                    break;
                case DrawDot dot:
                    DrawDotOnImage(mat, dot);
                    break;
                case DrawRectangle rectangle:
                    DrawRectangleOnImage(mat, rectangle.TopLeft.X, rectangle.TopLeft.Y, rectangle.Width, rectangle.Height, rectangle.Fill, rectangle.Stroke, rectangle.StrokeThickness);
                    break;
                case DrawRectangleBatch rectangleBatch:
                    // Null point or rectangle collections are treated as empty, and every entry
                    // shares the batch's size, colours and stroke.
                    foreach (var topLeft in rectangleBatch.TopLefts ?? [])
                    {
                        DrawRectangleOnImage(mat, topLeft.X, topLeft.Y, rectangleBatch.Width, rectangleBatch.Height, rectangleBatch.Fill, rectangleBatch.Stroke, rectangleBatch.StrokeThickness);
                    }
                    break;
                case DrawRectangleList rectangleList:
                    foreach (var rectangle in rectangleList.Rectangles ?? [])
                    {
                        DrawRectangleOnImage(mat, rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height, rectangleList.Fill, rectangleList.Stroke, rectangleList.StrokeThickness);
                    }
                    break;
                case DrawText text:
                    DrawTextOnImage(mat, text);
                    break;
            }
        }

        return mat;
    }

    /// <summary>
    /// Produces a BGRA buffer; BGR2BGRA fills the added alpha channel with 255, so the result is
    /// opaque.
    /// </summary>
    public static ImageBuffer BgrMatToBgraImageBuffer(Mat image)
    {
        if (image == null || image.Empty())
        {
            throw new ArgumentException("The rendered image is empty.", nameof(image));
        }
        // Only 8-bit, 3-channel input is accepted, which is what EnsureBgr and ImageBufferToBgrMat
        // produce.
        if (image.Channels() != 3 || image.Depth() != MatType.CV_8U)
        {
            throw new ArgumentException("The rendered image must be an 8-bit BGR image.", nameof(image));
        }

        using var bgra = new Mat();
        Cv2.CvtColor(image, bgra, ColorConversionCodes.BGR2BGRA);
        var buffer = ImageBuffer.Allocate(bgra.Width, bgra.Height, ImagePixelFormat.Bgra8888);
        // Rows are copied one at a time because the buffer stride may exceed Width*4; checked
        // throws OverflowException for huge widths. A width of 1000 copies 4000 bytes to offset
        // y*Stride.
        int rowStride = checked(bgra.Width * 4);
        for (int y = 0; y < bgra.Height; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(bgra.Ptr(y), buffer.Pixels, y * buffer.Stride, rowStride);
        }

        return buffer;
    }

    /// <summary>
    /// Fewer than two points draws nothing. Consecutive points are joined segment by segment, so
    /// the polyline stays open. Thickness is rounded and kept at least 1, so 0.4 becomes 1.
    /// </summary>
    private static void DrawPolylineOnImage(Mat image, DrawPolyline polyline)
    {
        if (polyline.Points == null || polyline.Points.Length < 2)
        {
            return;
        }

        int thickness = Math.Max(1, (int)Math.Round(polyline.Thickness));
        DrawColorWithAlpha(image, polyline.Color, (target, color) =>
        {
            for (int i = 1; i < polyline.Points.Length; i++)
            {
                var start = ToImagePoint(polyline.Points[i - 1]);
                var end = ToImagePoint(polyline.Points[i]);
                DrawStyledLine(target, start, end, color, thickness, polyline.Style);
            }
        });
    }

    /// <summary>
    /// Solid lines go straight to OpenCV. Dashed and dotted lines are built from short solid pieces
    /// stepped along the unit direction.
    /// </summary>
    private static void DrawStyledLine(Mat image, Point start, Point end, Scalar color, int thickness, LineStyle style)
    {
        if (style == LineStyle.Solid)
        {
            Cv2.Line(image, start, end, color, thickness, LineTypes.AntiAlias);
            return;
        }

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Segments of 0.1 px or less are skipped, which keeps the unit-vector division away from a
        // near-zero length.
        if (length <= 0.1)
        {
            return;
        }

        // Dotted uses 1.5 px on and 4 px off; any other non-solid style uses 7 on and 5 off. A 20
        // px dashed line gets pieces 0-7 and 12-19, and the loop stops at offset 24.
        double dashLength = style == LineStyle.Dotted ? 1.5 : 7.0;
        double gapLength = style == LineStyle.Dotted ? 4.0 : 5.0;
        double ux = dx / length;
        double uy = dy / length;
        double offset = 0;
        while (offset < length)
        {
            double segmentEnd = Math.Min(length, offset + dashLength);
            var from = new Point((int)Math.Round(start.X + ux * offset), (int)Math.Round(start.Y + uy * offset));
            var to = new Point((int)Math.Round(start.X + ux * segmentEnd), (int)Math.Round(start.Y + uy * segmentEnd));
            Cv2.Line(image, from, to, color, thickness, LineTypes.AntiAlias);
            offset += dashLength + gapLength;
        }
    }

    /// <summary>
    /// Fill is drawn first, then the optional outline on top at the same radius, each with its own
    /// alpha; the radius is at least 1 px.
    /// </summary>
    private static void DrawDotOnImage(Mat image, DrawDot dot)
    {
        var center = ToImagePoint(dot.Center);
        int radius = Math.Max(1, (int)Math.Round(dot.Radius));
        DrawColorWithAlpha(image, dot.Fill, (target, color) =>
            Cv2.Circle(target, center, radius, color, -1, LineTypes.AntiAlias));
        if (dot.Stroke is { } stroke)
        {
            int thickness = Math.Max(1, (int)Math.Round(dot.StrokeThickness));
            DrawColorWithAlpha(image, stroke, (target, color) =>
                Cv2.Circle(target, center, radius, color, thickness, LineTypes.AntiAlias));
        }
    }

    private static void DrawRectangleOnImage(Mat image,
        float left,
        float top,
        float width,
        float height,
        ColorRgba? fill,
        ColorRgba? stroke,
        float strokeThickness)
    {
        // Coordinates are rounded, and width and height are forced to at least 1 px so a zero-size
        // rectangle is still drawn. The fill is drawn before the stroke.
        var rectangle = new Rect((int)Math.Round(left), (int)Math.Round(top), Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height)));
        if (fill.HasValue)
        {
            DrawColorWithAlpha(image, fill.Value, (target, color) =>
                Cv2.Rectangle(target, rectangle, color, -1, LineTypes.AntiAlias));
        }
        if (stroke.HasValue)
        {
            int thickness = Math.Max(1, (int)Math.Round(strokeThickness));
            DrawColorWithAlpha(image, stroke.Value, (target, color) =>
                Cv2.Rectangle(target, rectangle, color, thickness, LineTypes.AntiAlias));
        }
    }

    private static void DrawTextOnImage(Mat image, DrawText text)
    {
        if (string.IsNullOrWhiteSpace(text.Value))
        {
            return;
        }

        // Font size maps to OpenCV scale as size/24 clamped to 0.35-2.0: size 12 gives 0.5, size 6
        // gives 0.35. Bold only raises the stroke thickness to 2.
        double fontScale = Math.Clamp(text.FontSize / 24.0, 0.35, 2.0);
        int thickness = text.Bold ? 2 : 1;
        DrawColorWithAlpha(image, text.Color, (target, color) =>
            Cv2.PutText(target, text.Value, ToImagePoint(text.Position), HersheyFonts.HersheySimplex, fontScale, color, thickness, LineTypes.AntiAlias));
    }

    /// <summary>
    /// ColorRgba is reordered to B,G,R for BGR Mats. Only A = 255 draws directly, A = 0 draws
    /// nothing, and anything between draws on a full-image copy that is blended back. Untouched
    /// pixels are equal in both, so only the shape changes: at A = 128, a white line over black
    /// ends near 128.
    /// </summary>
    private static void DrawColorWithAlpha(Mat image, ColorRgba color, Action<Mat, Scalar> draw)
    {
        var scalar = new Scalar(color.B, color.G, color.R);
        double alpha = color.A / 255.0;
        if (alpha >= 0.999)
        {
            draw(image, scalar);
            return;
        }
        if (alpha <= 0)
        {
            return;
        }

        using var overlay = image.Clone();
        draw(overlay, scalar);
        Cv2.AddWeighted(overlay, alpha, image, 1.0 - alpha, 0, image);
    }

    /// <summary>
    /// Rounds to the nearest pixel; Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5
    /// becomes 4.
    /// </summary>
    private static Point ToImagePoint(OpenCvSharp.Point2f point)
    {
        return new Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
    }

    /// <summary>
    /// Encodes the Mat as PNG bytes in memory without touching disk.
    /// </summary>
    public static byte[] EncodePng(Mat image)
    {
        Cv2.ImEncode(".png", image, out var bytes);
        return bytes;
    }

    /// <summary>
    /// Builds a 2x2 mosaic of the displayed tiles, adds per-tile file names and a header, and
    /// writes it. Unlike ExportImages, a write failure here throws IOException.
    /// </summary>
    public string ExportCurrentViewComposite(IReadOnlyList<CurrentViewTile?> tiles, string? plateId, string? well, string? wavelengths, string destinationFolder, string fileName, string extension)
    {
        if (tiles == null || tiles.All(tile => tile?.Buffer == null))
        {
            throw new ArgumentException("Current-view export needs at least one displayed tile.", nameof(tiles));
        }

        Directory.CreateDirectory(destinationFolder);
        var displayedTile = tiles.First(tile => tile?.Buffer != null)!;
        int tileWidth = Math.Max(1, displayedTile.Buffer!.Width);
        int tileHeight = Math.Max(1, displayedTile.Buffer.Height);
        // The canvas starts black, so quadrants without a tile stay black; 512x512 tiles give a
        // 1024x1024 image.
        using var composite = new Mat(tileHeight * 2, tileWidth * 2, MatType.CV_8UC3, Scalar.Black);

        foreach (var tile in tiles)
        {
            if (tile?.Buffer is null)
            {
                continue;
            }

            using var tileMat = ImageBufferToBgrMat(tile.Buffer);
            using var resizedTile = new Mat();
            // Every tile is linearly resized to the first displayed tile's size, so all quadrants
            // have the same cell size.
            Cv2.Resize(tileMat, resizedTile, new Size(tileWidth, tileHeight), 0, 0, InterpolationFlags.Linear);
            if (tile.Image is not null)
            {
                // Each tile label shows only the file name over a 40% black box; micron info and
                // the scale bar are turned off here.
                DrawMetadata(resizedTile, new ImageExportOverlayOptions
                {
                    FileName = Path.GetFileName(tile.Image.FileName),
                    IncludeFileName = true,
                    IncludeMicronInfo = false,
                    IncludeScaleBar = false
                }, 0.4);

                // Only quadrant 3, the bottom-right cell, gets a scale bar: a 200 px bar, plus a
                // 100 micrometer bar when the pixel size is known.
                if (tile.QuadrantIndex == 3)
                {
                    DrawScaleBar(resizedTile, tile.Image.Parent?.PixelWidth_in_um ?? 0, 200, 100, 0.4);
                }
            }

            // Quadrant index maps row-major onto the grid: 0 top-left, 1 top-right, 2 bottom-left,
            // 3 bottom-right. Index 3 with 512 px tiles lands at (512, 512).
            int x = (tile.QuadrantIndex % 2) * tileWidth;
            int y = (tile.QuadrantIndex / 2) * tileHeight;
            using var target = new Mat(composite, new Rect(x, y, tileWidth, tileHeight));
            resizedTile.CopyTo(target);
        }

        // The header's pixel size comes from the first tile whose parent reports a positive value;
        // 0 means none was found, and that line is left out.
        double primaryMicronsPerPixel = tiles
            .Select(tile => tile?.Image?.Parent?.PixelWidth_in_um ?? 0.0)
            .FirstOrDefault(value => value > 0.0);
        var headerLines = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(plateId))
        {
            headerLines.Add("Plate: " + plateId.Trim());
        }
        if (!string.IsNullOrWhiteSpace(well))
        {
            headerLines.Add(well.Trim());
        }
        if (primaryMicronsPerPixel > 0)
        {
            headerLines.Add($"{primaryMicronsPerPixel:0.###} uM/Pixel");
        }

        // Plate, well and pixel size are joined into one line with three-space gaps, and
        // wavelengths get a second line, so at most two lines reach the header box.
        var footerLines = new List<string>(2);
        if (headerLines.Count > 0)
        {
            footerLines.Add(string.Join("   ", headerLines));
        }
        if (!string.IsNullOrWhiteSpace(wavelengths))
        {
            footerLines.Add("WV: " + wavelengths.Trim());
        }
        DrawTopRightHeader(composite, footerLines, 0.4);

        // Extension defaults to png and tolerates a leading dot; unlike NormalizeExtension, "tif"
        // is kept as given.
        string extensionWithoutDot = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        var exportPath = Path.Combine(destinationFolder, fileName + "." + extensionWithoutDot);
        if (!Cv2.ImWrite(exportPath, composite))
        {
            throw new IOException("Failed to write current-view export to " + exportPath);
        }

        return exportPath;
    }

    /// <summary>
    /// Same two-pass text layout as DrawMetadata, but right-aligned at the top. Font scale is
    /// width/1500 clamped to 0.45-1.7; a 1024 px mosaic gets 0.68, thickness 1, margin 8.
    /// </summary>
    private static void DrawTopRightHeader(Mat image, IReadOnlyList<string> lines, double backgroundAlpha)
    {
        if (image.Empty() || lines is null || lines.Count == 0)
        {
            return;
        }

        double fontScale = Math.Clamp(image.Width / 1500.0, 0.45, 1.7);
        int thickness = Math.Max(1, (int)Math.Round(fontScale * 2));
        int margin = Math.Max(8, image.Width / 200);
        int padding = Math.Max(5, image.Height / 220);

        // The first pass measures every line to size the background box; the second pass draws.
        int maxWidth = 0;
        int totalHeight = 0;
        foreach (var line in lines)
        {
            var size = Cv2.GetTextSize(line, HersheyFonts.HersheySimplex, fontScale, thickness, out int baseline);
            maxWidth = Math.Max(maxWidth, size.Width);
            totalHeight += size.Height + baseline + padding;
        }

        // Box width is capped to fit inside the image after the margin, and box_x keeps at least
        // one margin from the left edge even when the text is wider.
        int box_w = Math.Min(image.Width - margin, maxWidth + margin * 2);
        int box_x = Math.Max(margin, image.Width - margin - box_w);
        var box = new Rect(box_x, margin, box_w, Math.Min(image.Height - margin, totalHeight + margin));
        FillBox(image, box, new Scalar(0, 0, 0), backgroundAlpha);

        int text_x = box_x + margin;
        int y = margin + Math.Max(16, (int)Math.Round(24 * fontScale));
        foreach (var line in lines)
        {
            // Each line is drawn twice, a thicker black stroke and then white on top, giving an
            // outline that reads on light or dark pixels.
            Cv2.PutText(image, line, new Point(text_x, y), HersheyFonts.HersheySimplex, fontScale, Scalar.Black, thickness + 2, LineTypes.AntiAlias);
            Cv2.PutText(image, line, new Point(text_x, y), HersheyFonts.HersheySimplex, fontScale, Scalar.White, thickness, LineTypes.AntiAlias);
            var size = Cv2.GetTextSize(line, HersheyFonts.HersheySimplex, fontScale, thickness, out int baseline);
            y += size.Height + baseline + padding;
        }
    }

    /// <summary>
    /// Plate id, file name and pixel size come from the image's parent. A missing parent yields an
    /// empty plate and zero sizes, which suppresses the micron text and micron scale bar.
    /// </summary>
    private static void ApplyStandardOverlays(Mat bgr, XDCE_Image image, ImageExportSettings settings)
    {
        var parent = image.Parent;
        DrawMetadataAndScaleBar(bgr, new ImageExportOverlayOptions
        {
            PlateId = image.Parent?.PlateID ?? "",
            FileName = Path.GetFileName(image.FileName),
            PixelWidthMicrons = parent?.PixelWidth_in_um ?? 0,
            PixelHeightMicrons = parent?.PixelHeight_in_um ?? 0,
            IncludeFileName = settings.IncludeFileName,
            IncludeMicronInfo = settings.IncludeMicronInfo,
            IncludeScaleBar = settings.IncludeScaleBar,
            AdditionalOverlayText = settings.AdditionalOverlayText
        });
    }

    private static void ApplyCompositeOverlays(Mat bgr, XDCE_Image reference, IReadOnlyList<XDCE_Image> images, ImageExportSettings settings)
    {
        var parent = reference.Parent;
        DrawMetadataAndScaleBar(bgr, new ImageExportOverlayOptions
        {
            PlateId = reference.Parent?.PlateID ?? "",
            FileName = BuildCompositeFileNameOverlay(images),
            PixelWidthMicrons = parent?.PixelWidth_in_um ?? 0,
            PixelHeightMicrons = parent?.PixelHeight_in_um ?? 0,
            IncludeFileName = settings.IncludeFileName,
            IncludeMicronInfo = settings.IncludeMicronInfo,
            IncludeScaleBar = settings.IncludeScaleBar,
            AdditionalOverlayText = settings.AdditionalOverlayText
        });
    }

    /// <summary>
    /// Names are de-duplicated ignoring case: sources a.tif and b.tif give three lines, the heading
    /// plus one per file, which DrawMetadata later splits on the newlines.
    /// </summary>
    private static string BuildCompositeFileNameOverlay(IReadOnlyList<XDCE_Image> images)
    {
        var sourceNames = images
            .Select(image => Path.GetFileName(image.FileName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (sourceNames.Length == 0)
        {
            return "Composite";
        }

        return "Composite of:" + Environment.NewLine + string.Join(Environment.NewLine, sourceNames);
    }

    /// <summary>
    /// Empty images are left untouched. Metadata is drawn in the top-left corner, and the optional
    /// scale bar in the bottom-right.
    /// </summary>
    private static void DrawMetadataAndScaleBar(Mat image, ImageExportOverlayOptions options)
    {
        if (image.Empty())
        {
            return;
        }

        DrawMetadata(image, options);
        if (options.IncludeScaleBar)
        {
            DrawScaleBar(image, options.PixelWidthMicrons);
        }
    }

    /// <summary>
    /// Collects file-name, micron and extra text lines, splitting multi-line strings on CRLF or LF
    /// and dropping blanks, then draws them top-left over a box that is opaque black by default.
    /// Font scale is width/1150 clamped to 0.45-1.7: a 2048 px image gets 1.7, thickness 3, margin
    /// 12.
    /// </summary>
    private static void DrawMetadata(Mat image, ImageExportOverlayOptions options, double backgroundAlpha = 1d)
    {
        var rawLines = new List<string>();

        if (options.IncludeFileName && !string.IsNullOrWhiteSpace(options.FileName))
        {
            string overlayText = FormatPlateAndFileName(options.PlateId, options.FileName);
            rawLines.AddRange(overlayText.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }

        if (options.IncludeMicronInfo && options.PixelWidthMicrons > 0 && options.PixelHeightMicrons > 0)
        {
            // Pixels square within 0.0005 um print one value, e.g. "0.325 um/px"; otherwise both,
            // e.g. "0.325 x 0.33 um/px".
            string micronText = Math.Abs(options.PixelWidthMicrons - options.PixelHeightMicrons) < 0.0005
                ? $"{options.PixelWidthMicrons:0.###} um/px"
                : $"{options.PixelWidthMicrons:0.###} x {options.PixelHeightMicrons:0.###} um/px";
            rawLines.Add(micronText);
        }

        if (!string.IsNullOrWhiteSpace(options.AdditionalOverlayText))
        {
            rawLines.AddRange(options.AdditionalOverlayText.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }

        // With no lines to show, no box is drawn at all.
        if (rawLines.Count == 0)
        {
            return;
        }

        double fontScale = Math.Clamp(image.Width / 1150.0, 0.45, 1.7);
        int thickness = Math.Max(1, (int)Math.Round(fontScale * 2));
        int margin = Math.Max(8, image.Width / 160);
        int padding = Math.Max(5, image.Height / 220);

        int maxWidth = 0;
        int totalHeight = 0;
        foreach (var line in rawLines)
        {
            var size = Cv2.GetTextSize(line, HersheyFonts.HersheySimplex, fontScale, thickness, out int baseline);
            maxWidth = Math.Max(maxWidth, size.Width);
            totalHeight += size.Height + baseline + padding;
        }

        // The box starts one margin in from the top-left and is capped to the image; text starts
        // at twice the margin, so it sits one margin inside the box.
        var box = new Rect(margin, margin, Math.Min(image.Width - margin, maxWidth + margin * 2), Math.Min(image.Height - margin, totalHeight + margin));
        FillBox(image, box, new Scalar(0, 0, 0), backgroundAlpha);

        int x = margin * 2;
        int y = margin + Math.Max(16, (int)Math.Round(24 * fontScale));
        foreach (var line in rawLines)
        {
            Cv2.PutText(image, line, new Point(x, y), HersheyFonts.HersheySimplex, fontScale, Scalar.Black, thickness + 2, LineTypes.AntiAlias);
            Cv2.PutText(image, line, new Point(x, y), HersheyFonts.HersheySimplex, fontScale, Scalar.White, thickness, LineTypes.AntiAlias);
            var size = Cv2.GetTextSize(line, HersheyFonts.HersheySimplex, fontScale, thickness, out int baseline);
            y += size.Height + baseline + padding;
        }
    }

    /// <summary>
    /// Joins with a dash when both parts are non-blank, e.g. "P1" and "a.tif" give "P1-a.tif";
    /// either part alone is returned trimmed.
    /// </summary>
    private static string FormatPlateAndFileName(string plateId, string fileName)
    {
        string plate = plateId?.Trim() ?? "";
        string file = fileName?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(plate))
        {
            return file;
        }

        if (string.IsNullOrWhiteSpace(file))
        {
            return plate;
        }

        return plate + "-" + file;
    }

    /// <summary>
    /// Draws up to two labelled bars in the bottom-right corner: a fixed pixel-length bar and a bar
    /// converted from micrometers. Images 80 px or smaller in either dimension get nothing.
    /// </summary>
    internal static void DrawScaleBar(Mat image,
        double pixelWidthMicrons,
        int pixelBarLength = 100,
        int micronBarLength = 50,
        double backgroundAlpha = 1d)
    {
        if (image.Width <= 80 || image.Height <= 80)
        {
            return;
        }

        double fontScale = Math.Clamp(image.Width / 1050.0, 0.55, 1.7);
        int thickness = Math.Max(2, (int)Math.Round(fontScale * 2));
        int barThickness = Math.Max(4, (int)Math.Round(image.Width / 260.0));
        int margin = Math.Max(18, image.Width / 40);
        int labelGap = Math.Max(12, image.Height / 110);
        int maxBarLength = Math.Max(16, image.Width - margin * 2);
        var bars = new List<(string Label, int BarLength)>();

        // A bar is kept only if it fits within the image width minus both margins.
        if (pixelBarLength > 0 && pixelBarLength <= maxBarLength)
        {
            bars.Add(($"{pixelBarLength} Pixels", pixelBarLength));
        }

        if (pixelWidthMicrons > 0 && micronBarLength > 0)
        {
            // Micrometers are converted through the pixel width: 50 um at 0.65 um/px is 76.9,
            // rounded to 77 px. Results under 8 px are dropped.
            int micronBarPixels = (int)Math.Round(micronBarLength / pixelWidthMicrons);
            if (micronBarPixels >= 8 && micronBarPixels <= maxBarLength)
            {
                bars.Add(($"{micronBarLength} Micrometers", micronBarPixels));
            }
        }

        if (bars.Count == 0)
        {
            return;
        }

        int labelWidth = 0;
        int labelTextHeight = 0;
        int labelBaseLine = 0;
        foreach (var bar in bars)
        {
            var size = Cv2.GetTextSize(bar.Label, HersheyFonts.HersheySimplex, fontScale, thickness, out int baseline);
            labelWidth = Math.Max(labelWidth, size.Width);
            labelTextHeight = Math.Max(labelTextHeight, size.Height);
            labelBaseLine = Math.Max(labelBaseLine, baseline);
        }

        // Labels share one column as wide as the widest label, and bars start after a gap. Each
        // row is at least four bar thicknesses high. The block is pinned to the bottom-right
        // margin but never pushed past the left or top margin.
        int maxBarLengthUsed = bars.Max(b => b.BarLength);
        int lineGap = Math.Max(14, image.Width / 90);
        int blockWidth = labelWidth + lineGap + maxBarLengthUsed;
        int barRowHeight = Math.Max(labelTextHeight + labelBaseLine, barThickness * 4);
        int blockHeight = bars.Count * barRowHeight + (bars.Count - 1) * labelGap;
        int x = Math.Max(margin, image.Width - margin - blockWidth);
        int y = Math.Max(margin, image.Height - margin - blockHeight);

        // The background extends half a margin around the block and is clipped to the image.
        var background = new Rect(
            Math.Max(0, x - margin / 2),
            Math.Max(0, y - margin / 2),
            Math.Min(image.Width - Math.Max(0, x - margin / 2), blockWidth + margin),
            Math.Min(image.Height - Math.Max(0, y - margin / 2), blockHeight + margin));
        FillBox(image, background, new Scalar(0, 0, 0), backgroundAlpha);
        // The white frame appears only with an opaque background; translucent ones, as in the
        // current-view mosaic, omit it.
        if (backgroundAlpha >= 0.999)
        {
            Cv2.Rectangle(image, background, Scalar.White, Math.Max(1, barThickness / 3), LineTypes.AntiAlias);
        }

        for (int barIndex = 0; barIndex < bars.Count; barIndex++)
        {
            var bar = bars[barIndex];
            string label = bar.Label;
            int barLength = bar.BarLength;
            int rowTop = y + barIndex * (barRowHeight + labelGap);
            // The label is vertically centred in its row. The bar runs along the row middle, with
            // end ticks four bar thicknesses tall.
            int labelY = rowTop + labelTextHeight + Math.Max(0, (barRowHeight - labelTextHeight) / 2 - 2);
            int barStartX = x + labelWidth + lineGap;
            int barY = rowTop + barRowHeight / 2;
            DrawOutlinedText(image, label, new Point(x, labelY), fontScale, thickness);
            DrawOutlinedLine(image, new Point(barStartX, barY), new Point(barStartX + barLength, barY), barThickness);
            DrawOutlinedLine(image, new Point(barStartX, barY - barThickness * 2), new Point(barStartX, barY + barThickness * 2), Math.Max(2, barThickness / 2));
            DrawOutlinedLine(image, new Point(barStartX + barLength, barY - barThickness * 2), new Point(barStartX + barLength, barY + barThickness * 2), Math.Max(2, barThickness / 2));
        }
    }

    /// <summary>
    /// The black underlay is 3 px thicker than the white text on top of it.
    /// </summary>
    private static void DrawOutlinedText(Mat image, string text, Point origin, double fontScale, int thickness)
    {
        Cv2.PutText(image, text, origin, HersheyFonts.HersheySimplex, fontScale, Scalar.Black, thickness + 3, LineTypes.AntiAlias);
        Cv2.PutText(image, text, origin, HersheyFonts.HersheySimplex, fontScale, Scalar.White, thickness, LineTypes.AntiAlias);
    }

    /// <summary>
    /// The black line is 4 px thicker than the white one, so a 6 px bar gets a 2 px black edge on
    /// each side.
    /// </summary>
    private static void DrawOutlinedLine(Mat image, Point p1, Point p2, int thickness)
    {
        Cv2.Line(image, p1, p2, Scalar.Black, thickness + 4, LineTypes.AntiAlias);
        Cv2.Line(image, p1, p2, Scalar.White, thickness, LineTypes.AntiAlias);
    }

    /// <summary>
    /// Clips the rectangle to the image; a box fully outside does nothing. Opaque fills draw
    /// directly. Otherwise a solid Mat is blended into a sub-matrix view that shares the image's
    /// pixels, so the image changes in place. At alpha 0.4 in black, a pixel of 200 becomes 120.
    /// </summary>
    private static void FillBox(Mat image, Rect rect, Scalar color, double alpha)
    {
        int x = Math.Max(0, rect.X);
        int y = Math.Max(0, rect.Y);
        int right = Math.Min(image.Width, rect.X + rect.Width);
        int bottom = Math.Min(image.Height, rect.Y + rect.Height);
        if (right <= x || bottom <= y)
        {
            return;
        }

        var clipped = new Rect(x, y, right - x, bottom - y);
        if (alpha >= 0.999)
        {
            Cv2.Rectangle(image, clipped, color, -1, LineTypes.Link8);
            return;
        }

        using var roi = new Mat(image, clipped);
        using var overlay = new Mat(clipped.Height, clipped.Width, image.Type(), color);
        Cv2.AddWeighted(overlay, alpha, roi, 1.0 - alpha, 0.0, roi);
    }

    /// <summary>
    /// Checks in turn for a calibrated well, existing raft geometry on any image, and geometry
    /// after loading well regions. The last step can populate the well's images as a side effect.
    /// </summary>
    public static bool HasDrawableRaftOverlay(XDCE_ImageGroup? well)
    {
        if (well is null)
        {
            return false;
        }

        if (well.CalibrationRaftSettings?.Calibrated == true)
        {
            return true;
        }

        if (well.Images?.Any(HasDrawableRaftGeometry) == true)
        {
            return true;
        }

        TryLoadExportWellRegions(well);
        return well.Images?.Any(HasDrawableRaftGeometry) == true;
    }

    /// <summary>
    /// Draws each raft that has geometry as a closed yellow polygon (BGR 0,255,255), with its id at
    /// the centre of its bounding rectangle. Corners are mapped using the output image size, and
    /// the label point is clamped inside the image.
    /// </summary>
    private static void DrawImageExportRaftIds(Mat image, XDCE_Image sourceImage, XDCE_ImageGroup? well, FIVE.FOVtoRaftID.CalibrationRafts? calibration)
    {
        if (sourceImage is null)
        {
            return;
        }

        try
        {
            if (!TryPrepareImageExportRafts(sourceImage, well, calibration))
            {
                return;
            }

            // Rafts is non-null here because TryPrepareImageExportRafts either creates the
            // dictionary or assigns one that holds geometry.
            foreach (var pair in sourceImage.Rafts!)
            {
                var raftRecord = pair.Value?.RR;
                if (raftRecord is null)
                {
                    continue;
                }

                var corners = FIVE.FOVtoRaftID.ReturnRaft.PointsFromCornersOnImage(new FIVE.Geometry.SizeF(image.Width, image.Height), sourceImage, raftRecord);
                // A raft needs at least two mapped corners to draw anything.
                if (corners.Count < 2)
                {
                    continue;
                }

                var polygon = corners
                    .Select(p => new Point((int)Math.Round(p.X), (int)Math.Round(p.Y)))
                    .ToArray();
                Cv2.Polylines(image, [polygon], true, new Scalar(0, 255, 255), 2, LineTypes.AntiAlias);

                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    var rect = FIVE.FOVtoRaftID.ReturnRaft.RectFromCorners(sourceImage, raftRecord, new FIVE.Geometry.SizeF(image.Width, image.Height));
                    // Label font scale is width/1800 clamped to 0.35-0.85, about 0.57 on a 1024 px
                    // image.
                    int tx = Math.Clamp((int)Math.Round(rect.X + rect.Width * 0.5f), 0, Math.Max(0, image.Width - 1));
                    int ty = Math.Clamp((int)Math.Round(rect.Y + rect.Height * 0.5f), 0, Math.Max(0, image.Height - 1));
                    Cv2.PutText(
                        image,
                        pair.Key,
                        new Point(tx, ty),
                        HersheyFonts.HersheySimplex,
                        Math.Clamp(image.Width / 1800.0, 0.35, 0.85),
                        Scalar.White,
                        1,
                        LineTypes.AntiAlias);
                }
            }
        } catch
        {
            // Raft labels are an overlay; don't let a malformed sidecar stop the export.
        }
    }

    /// <summary>
    /// Puts raft geometry on sourceImage using the first strategy that works. With a calibrated
    /// well, rafts are recomputed from the well when missing. Otherwise the order is: rafts already
    /// present, then rafts after loading the well's region data. Last comes the dictionary of the
    /// well's field with the same FOV, wavelength and time point; that dictionary instance is
    /// assigned, so both images share it afterwards.
    /// </summary>
    private static bool TryPrepareImageExportRafts(XDCE_Image sourceImage, XDCE_ImageGroup? well, FIVE.FOVtoRaftID.CalibrationRafts? calibration)
    {
        EnsureRaftDictionary(sourceImage);

        // An explicit calibration wins; otherwise the well's own calibration is used.
        calibration ??= well?.CalibrationRaftSettings;
        if (well is not null && calibration?.Calibrated == true)
        {
            // A calibration code mismatch clears the image's rafts, so the empty check below
            // triggers RefreshRafts.
            if (sourceImage.RaftCalCode != calibration.CalCode)
            {
                sourceImage.Rafts.Clear();
            }

            if (sourceImage.Rafts.Count == 0)
            {
                sourceImage.RefreshRafts(well, null);
            }

            return HasDrawableRaftGeometry(sourceImage);
        }

        if (HasDrawableRaftGeometry(sourceImage))
        {
            return true;
        }

        TryLoadExportWellRegions(well);
        if (HasDrawableRaftGeometry(sourceImage))
        {
            return true;
        }

        var sharedRaftImage = well?.GetField(sourceImage.FOV, (short)sourceImage.wavelength, sourceImage.TimeSeriesOrder);
        if (sharedRaftImage is not null && !ReferenceEquals(sharedRaftImage, sourceImage) && HasDrawableRaftGeometry(sharedRaftImage))
        {
            sourceImage.Rafts = sharedRaftImage.Rafts;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Geometry means at least one raft entry with a non-null RR record; a null image or dictionary
    /// counts as none.
    /// </summary>
    private static bool HasDrawableRaftGeometry(XDCE_Image? image)
    {
        return image?.Rafts?.Values.Any(raft => raft?.RR is not null) == true;
    }

    /// <summary>
    /// Creates a dictionary only when none exists; existing entries are kept.
    /// </summary>
    private static void EnsureRaftDictionary(XDCE_Image image)
    {
        if (image is not null && image.Rafts is null)
        {
            image.Rafts = new ConcurrentDictionary<string, xI_RaftInfo>();
        }
    }

    /// <summary>
    /// Loads region data without refreshing the file cache or clearing existing data; exceptions
    /// are ignored.
    /// </summary>
    private static void TryLoadExportWellRegions(XDCE_ImageGroup? well)
    {
        try
        {
            well?.LoadWellRegions(refreshFileCache: false, clearExisting: false);
        } catch
        {
            // A missing/malformed sidecar simply means this image has no raft geometry.
        }
    }

    /// <summary>
    /// Parameters are looked up by raw wavelength index, not the shifted display number. A saved
    /// entry overrides the white, brightness-8 defaults only where it is meaningful. A non-positive
    /// brightness or blank colour keeps the default, while low brightness, text and threshold are
    /// always copied.
    /// </summary>
    private static Mat RenderFieldForExport(XDCE_Image image, wvDisplayParams displayParams)
    {
        var param = displayParams?.List?.FirstOrDefault(p => p.wvIdx == image.wavelength);
        var resolved = BuildDefaultDisplayParam(image.wavelength);
        if (param is not null)
        {
            resolved.Brightness = param.Brightness > 0 ? param.Brightness : resolved.Brightness;
            resolved.Brightness_Low = param.Brightness_Low;
            resolved.Brightness_Txt = param.Brightness_Txt;
            resolved.Color = string.IsNullOrWhiteSpace(param.Color) ? resolved.Color : param.Color;
            resolved.Threshold_Raw = param.Threshold_Raw;
        }

        // A positive low level selects the windowed overload: min is the low level capped at
        // 65534, and scale is 65535 divided by brightness, truncated to ushort. Brightness 8 gives
        // 8191; brightness is floored at 0.0001 so the division never uses zero.
        if (resolved.Brightness_Low > 0)
        {
            ushort min = (ushort)Math.Clamp(resolved.Brightness_Low, 0, ushort.MaxValue - 1);
            ushort scale = (ushort)(ushort.MaxValue / Math.Max(0.0001f, resolved.Brightness));
            return DrawingUtils.GetAdjustedImageMat(image, min, scale, resolved, true);
        }

        return DrawingUtils.GetAdjustedImageMat(image, resolved.Brightness, resolved, true, false);
    }

    /// <summary>
    /// Fallback for wavelengths without saved settings: active, white, brightness 8, threshold "0",
    /// both analyses off.
    /// </summary>
    private static wvDisplayParam BuildDefaultDisplayParam(int wavelength)
    {
        return new wvDisplayParam
        {
            Active = true,
            Brightness = 8,
            Color = "FFFFFF",
            wvIdx = (short)wavelength,
            ObjectAnalysis = false,
            DI_Analysis = false,
            Threshold_Raw = "0"
        };
    }

    /// <summary>
    /// Builds a separate set so the caller's parameters stay unmodified. Global settings are copied
    /// and the clip config cloned. Each existing entry is cloned, active only if its wavelength is
    /// requested, and active wavelengths with no entry get defaults appended in ascending order.
    /// Entries 0,1,2 with active {0,2} leave 1 inactive; active {3} appends a default for 3.
    /// </summary>
    public static wvDisplayParams BuildCompositeDisplayParams(wvDisplayParams? displayParams, IEnumerable<int> activeWavelengths)
    {
        var active = activeWavelengths?.ToHashSet() ?? [];
        var source = displayParams ?? new wvDisplayParams();
        var composite = new wvDisplayParams
        {
            ColorCalcTypeStr = string.IsNullOrWhiteSpace(source.ColorCalcTypeStr) ? "Add" : source.ColorCalcTypeStr,
            UseClipping = source.UseClipping,
            ClippingExpand_positive = source.ClippingExpand_positive,
            ClippingExpand_negative = source.ClippingExpand_negative,
            UseSquareMode = source.UseSquareMode,
            ClipConfig = source.ClipConfig?.Clone() ?? new ClippingConfig()
        };

        var added = new HashSet<int>();
        foreach (var param in source.List ?? new List<wvDisplayParam>())
        {
            composite.Add(CloneDisplayParam(param, active.Contains(param.wvIdx)));
            added.Add(param.wvIdx);
        }

        foreach (var wavelength in active.OrderBy(w => w))
        {
            if (!added.Contains(wavelength))
            {
                var param = BuildDefaultDisplayParam(wavelength);
                param.Active = true;
                composite.Add(param);
            }
        }

        return composite;
    }

    /// <summary>
    /// Copies the listed fields and forces Active; a null entry becomes a default for wavelength 0.
    /// Fields not listed, such as Brightness_Txt, keep whatever a new wvDisplayParam starts with.
    /// </summary>
    private static wvDisplayParam CloneDisplayParam(wvDisplayParam source, bool active)
    {
        if (source == null)
        {
            var fallback = BuildDefaultDisplayParam(0);
            fallback.Active = active;
            return fallback;
        }

        return new wvDisplayParam
        {
            Active = active,
            Brightness = source.Brightness,
            Brightness_Low = source.Brightness_Low,
            Color = source.Color,
            wvIdx = source.wvIdx,
            Threshold_Raw = source.Threshold_Raw,
            ObjectAnalysis = source.ObjectAnalysis,
            DI_Analysis = source.DI_Analysis
        };
    }

    /// <summary>
    /// Works in two steps: raw rows are copied into a Mat of matching depth and channels, then
    /// converted into a new 3-channel BGR Mat. The intermediate is disposed, which is why Bgr888 is
    /// cloned. Gray16 is scaled down to 8 bits.
    /// </summary>
    private static Mat ImageBufferToBgrMat(ImageBuffer buffer)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (buffer.Width <= 0 || buffer.Height <= 0)
        {
            throw new ArgumentException("Image buffer has invalid dimensions.", nameof(buffer));
        }

        using Mat source = buffer.Format switch
        {
            ImagePixelFormat.Bgra8888 => CopyBufferToMat(buffer, MatType.CV_8UC4),
            ImagePixelFormat.Rgba8888 => CopyBufferToMat(buffer, MatType.CV_8UC4),
            ImagePixelFormat.Bgr888 => CopyBufferToMat(buffer, MatType.CV_8UC3),
            ImagePixelFormat.Rgb888 => CopyBufferToMat(buffer, MatType.CV_8UC3),
            ImagePixelFormat.Gray8 => CopyBufferToMat(buffer, MatType.CV_8UC1),
            ImagePixelFormat.Gray16 => CopyBufferToMat(buffer, MatType.CV_16UC1),
            _ => throw new NotSupportedException("Unsupported image buffer format: " + buffer.Format)
        };

        return buffer.Format switch
        {
            ImagePixelFormat.Bgra8888 => ConvertColor(source, ColorConversionCodes.BGRA2BGR),
            ImagePixelFormat.Rgba8888 => ConvertColor(source, ColorConversionCodes.RGBA2BGR),
            ImagePixelFormat.Bgr888 => source.Clone(),
            ImagePixelFormat.Rgb888 => ConvertColor(source, ColorConversionCodes.RGB2BGR),
            ImagePixelFormat.Gray8 => ConvertColor(source, ColorConversionCodes.GRAY2BGR),
            ImagePixelFormat.Gray16 => ConvertGray16ToBgr(source),
            _ => source.Clone()
        };
    }

    /// <summary>
    /// Returns a new Mat and never the input, so callers may dispose the source. Empty input gives
    /// an empty Mat, and 16-bit gray is scaled by 1/256 before expanding to three channels.
    /// </summary>
    private static Mat EnsureBgr(Mat source)
    {
        if (source.Empty())
        {
            return new Mat();
        }

        return source.Channels() switch
        {
            1 => source.Depth() == MatType.CV_16U ? ConvertGray16ToBgr(source) : ConvertColor(source, ColorConversionCodes.GRAY2BGR),
            3 => source.Clone(),
            4 => ConvertColor(source, ColorConversionCodes.BGRA2BGR),
            _ => source.Clone()
        };
    }

    private static Mat ConvertColor(Mat source, ColorConversionCodes code)
    {
        var destination = new Mat();
        Cv2.CvtColor(source, destination, code);
        return destination;
    }

    /// <summary>
    /// Maps 16-bit to 8-bit by dividing by 256 with saturation: 65535 becomes 255, and 1000 becomes
    /// 4 (3.9 rounded).
    /// </summary>
    private static Mat ConvertGray16ToBgr(Mat source)
    {
        var gray8 = new Mat();
        source.ConvertTo(gray8, MatType.CV_8UC1, 1.0 / 256);
        try
        {
            return ConvertColor(gray8, ColorConversionCodes.GRAY2BGR);
        } finally
        {
            gray8.Dispose();
        }
    }

    /// <summary>
    /// The row-by-row copy honours the buffer's Stride, which may include padding beyond
    /// Width*BytesPerPixel; a 10 px Gray16 row copies 20 bytes.
    /// </summary>
    private static Mat CopyBufferToMat(ImageBuffer buffer, MatType type)
    {
        var mat = new Mat(buffer.Height, buffer.Width, type);
        int rowBytes = checked(buffer.Width * buffer.BytesPerPixel);
        for (int row = 0; row < buffer.Height; row++)
        {
            var destination = mat.Ptr(row);
            System.Runtime.InteropServices.Marshal.Copy(buffer.Pixels, row * buffer.Stride, destination, rowBytes);
        }

        return mat;
    }

    /// <summary>
    /// Looks up the raw label in the dictionary first, then scans for the group whose image list
    /// contains this exact image. Returns null when the folder has no wells.
    /// </summary>
    private static XDCE_ImageGroup? ResolveWell(INCELL_Folder folder, XDCE_Image image)
    {
        if (folder?.XDCE?.Wells is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(image.WellLabel) && folder.XDCE.Wells.TryGetValue(image.WellLabel, out var well))
        {
            return well;
        }

        return folder.XDCE.Wells.Values.FirstOrDefault(well => well.Images?.Contains(image) == true);
    }

    /// <summary>
    /// Strict check used only when wavelengths, FOVs and wells are all listed. Every combination of
    /// requested well, FOV and display wavelength must have an image, at the requested time point
    /// or at any. Iteration is sorted, so the first missing combination reported is deterministic.
    /// </summary>
    private static void ValidateRequestedImageCombinations(
        INCELL_Folder folder,
        ImageExportSettings settings,
        bool zeroBasedWavelengths,
        IReadOnlySet<int> displayWavelengths,
        IReadOnlySet<int> fovs,
        IReadOnlySet<string> wells)
    {
        if (settings.Wavelengths?.Length is not > 0 ||
            settings.Fovs?.Length is not > 0 ||
            settings.Wells?.Length is not > 0)
        {
            return;
        }

        foreach (var wellKey in wells.OrderBy(w => w, StringComparer.OrdinalIgnoreCase))
        {
            var well = ResolveWellByNormalizedKey(folder, wellKey);
            if (well is null)
            {
                throw new InvalidOperationException($"Well '{wellKey}' was not found.");
            }

            foreach (var fov in fovs.OrderBy(f => f))
            {
                foreach (var displayWavelength in displayWavelengths.OrderBy(w => w))
                {
                    bool exists = folder.XDCE!.Images!.Any(image =>
                        NormalizeWellKey(image.WellLabel).Equals(wellKey, StringComparison.OrdinalIgnoreCase) &&
                        image.FOV == fov &&
                        DisplayWavelength(image, zeroBasedWavelengths) == displayWavelength &&
                        (!settings.TimeSeriesOrder.HasValue || image.TimeSeriesOrder == settings.TimeSeriesOrder.Value));

                    if (!exists)
                    {
                        string timePoint = settings.TimeSeriesOrder.HasValue ? settings.TimeSeriesOrder.Value.ToString() : "any";
                        throw new InvalidOperationException($"No image exists for Well {well.NameAtLevel}, FOV {fov}, Wavelength {displayWavelength}, Time Point {timePoint}.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches a well by its own normalized name or by the normalized label of any image it holds.
    /// </summary>
    private static XDCE_ImageGroup? ResolveWellByNormalizedKey(INCELL_Folder folder, string wellKey)
    {
        return folder?.XDCE?.Wells?.Values.FirstOrDefault(well =>
            string.Equals(NormalizeWellKey(well.NameAtLevel), wellKey, StringComparison.OrdinalIgnoreCase)
            || well.Images?.Any(image => string.Equals(NormalizeWellKey(image.WellLabel), wellKey, StringComparison.OrdinalIgnoreCase)) == true);
    }

    /// <summary>
    /// A single image with wavelength 0 switches the whole folder to zero-based numbering.
    /// </summary>
    private static bool UsesZeroBasedWavelengths(IEnumerable<XDCE_Image> images)
    {
        return images.Any(image => image.wavelength == 0);
    }

    private static int DisplayWavelength(XDCE_Image image, bool zeroBasedWavelengths)
    {
        return zeroBasedWavelengths ? image.wavelength + 1 : image.wavelength;
    }

    /// <summary>
    /// Name pattern is plate_well_FOVnnnn_WVn_Tnnn_sourcestem.ext, e.g.
    /// P1_B-3_FOV0007_WV2_T000_img.tiff; Disambiguate appends _1, _2 and so on if the name is
    /// taken.
    /// </summary>
    private static string BuildImageExportPath(string outputDirectory, string plateId, XDCE_Image image, int displayWavelength, string extension)
    {
        string fileName = string.Join("_", [
            SanitizeFileName(plateId),
            NormalizeWellKey(image.WellLabel),
            FormattableString.Invariant($"FOV{image.FOV:D4}"),
            FormattableString.Invariant($"WV{displayWavelength}"),
            FormattableString.Invariant($"T{image.TimeSeriesOrder:D3}"),
            SanitizeFileName(Path.GetFileNameWithoutExtension(image.FileName))
        ]) + "." + NormalizeExtension(extension);

        return Disambiguate(Path.Combine(outputDirectory, fileName));
    }

    /// <summary>
    /// Copies the original file byte for byte. File.Copy without overwrite throws if the target
    /// exists, and ExportImages reports that as a skipped item.
    /// </summary>
    private static string ExportRawGrayscale16Bit(
        string outputDirectory,
        string plateId,
        XDCE_Image image,
        int displayWavelength)
    {
        string sourcePath = ResolveRawSourcePath(image);
        string exportPath = BuildRawGrayscaleExportPath(outputDirectory, plateId, image, displayWavelength, sourcePath);
        File.Copy(sourcePath, exportPath);
        return exportPath;
    }

    /// <summary>
    /// Prefers the AdjustImagePath result when that file exists, else FullPath; throws
    /// FileNotFoundException when neither exists.
    /// </summary>
    private static string ResolveRawSourcePath(XDCE_Image image)
    {
        string adjusted = "";
        try
        {
            adjusted = DrawingUtils.AdjustImagePath(image);
        } catch
        {
            adjusted = "";
        }

        if (string.IsNullOrWhiteSpace(adjusted) || !File.Exists(adjusted))
        {
            adjusted = image.FullPath;
        }

        if (string.IsNullOrWhiteSpace(adjusted) || !File.Exists(adjusted))
        {
            throw new FileNotFoundException("Raw grayscale source image was not found.", adjusted);
        }

        return adjusted;
    }

    private static string BuildRawGrayscaleExportPath(
        string outputDirectory,
        string plateId,
        XDCE_Image image,
        int displayWavelength,
        string sourcePath)
    {
        // The source extension is kept as is, with .tif when the source has none; this path does
        // not go through NormalizeExtension.
        string extension = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".tif";
        }

        string fileName = string.Join("_", [
            SanitizeFileName(plateId),
            NormalizeWellKey(image.WellLabel),
            FormattableString.Invariant($"FOV{image.FOV:D4}"),
            FormattableString.Invariant($"WV{displayWavelength}"),
            FormattableString.Invariant($"T{image.TimeSeriesOrder:D3}"),
            SanitizeFileName(Path.GetFileNameWithoutExtension(image.FileName))
        ]) + extension;

        return Disambiguate(Path.Combine(outputDirectory, fileName));
    }

    /// <summary>
    /// Uses the reference image's well, FOV and time point and lists the display wavelengths, e.g.
    /// P1_B-3_FOV0007_T000_WV1-2-3_Composite.png.
    /// </summary>
    private static string BuildCompositeExportPath(string outputDirectory, string plateId, CompositeImageGroup group, string extension)
    {
        string wavelengthToken = group.DisplayWavelengths.Length == 0
            ? "WV"
            : "WV" + string.Join("-", group.DisplayWavelengths);
        var reference = group.ReferenceImage;
        string fileName = string.Join("_", [
            SanitizeFileName(plateId),
            NormalizeWellKey(reference.WellLabel),
            FormattableString.Invariant($"FOV{reference.FOV:D4}"),
            FormattableString.Invariant($"T{reference.TimeSeriesOrder:D3}"),
            wavelengthToken,
            "Composite"
            ]) + "." + NormalizeExtension(extension);
        return Disambiguate(Path.Combine(outputDirectory, fileName));
    }

    /// <summary>
    /// Image items take sequences 0..n-1 in selection order, and composites take n..n+m-1. Images
    /// are grouped by normalized well, FOV and time point, each group paired with its matching
    /// composite. A composite whose key has no image group gets a group of its own. Groups are then
    /// sorted by well, FOV and time point.
    /// </summary>
    private static List<ImageExportWorkGroup> BuildImageExportWorkGroups(
        IReadOnlyList<XDCE_Image> selectedImages,
        IReadOnlyList<CompositeImageGroup> compositeGroups)
    {
        var imageItems = selectedImages
            .Select((image, index) => new ImageExportImageWorkItem(index, image))
            .ToList();
        var compositeItems = compositeGroups
            .Select((group, index) => new ImageExportCompositeWorkItem(selectedImages.Count + index, group))
            .ToList();
        // If several composites share a key, the one with the lowest sequence is kept.
        var compositesByKey = compositeItems
            .GroupBy(item => BuildImageExportGroupKey(item.Group.ReferenceImage))
            .ToDictionary(group => group.Key, group => group.OrderBy(item => item.Sequence).First());

        var groupedKeys = new HashSet<ImageExportGroupKey>();
        var groups = new List<ImageExportWorkGroup>();
        foreach (var entry in imageItems.GroupBy(item => BuildImageExportGroupKey(item.Image)))
        {
            compositesByKey.TryGetValue(entry.Key, out var composite);
            groups.Add(new ImageExportWorkGroup(entry.Key, entry.OrderBy(item => item.Sequence).ToArray(), composite));
            groupedKeys.Add(entry.Key);
        }

        foreach (var compositeItem in compositeItems.OrderBy(item => item.Sequence))
        {
            var key = BuildImageExportGroupKey(compositeItem.Group.ReferenceImage);
            if (groupedKeys.Contains(key))
            {
                continue;
            }

            groups.Add(new ImageExportWorkGroup(key, Array.Empty<ImageExportImageWorkItem>(), compositeItem));
            groupedKeys.Add(key);
        }

        return groups
            .OrderBy(group => group.Key.Well, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Fov)
            .ThenBy(group => group.Key.TimeSeriesOrder)
            .ToList();
    }

    private static ImageExportGroupKey BuildImageExportGroupKey(XDCE_Image image)
    {
        return new ImageExportGroupKey(NormalizeWellKey(image.WellLabel), image.FOV, image.TimeSeriesOrder);
    }

    /// <summary>
    /// Exposes the private scheduling decision so it can be checked without running an export.
    /// </summary>
    internal static ImageExportSchedulingDecision DecideImageExportSchedulingForTests(
        int groupCount,
        int totalWorkItems,
        ImageExportSchedulingMode mode = ImageExportSchedulingMode.Auto)
    {
        return DecideImageExportScheduling(groupCount, totalWorkItems, mode);
    }

    /// <summary>
    /// Serial mode, fewer than two groups or a budget of one worker always run serially. Parallel
    /// mode then uses min(workers, groups); Auto also needs at least four work items. A budget of 8
    /// clamps to 4, so Auto with 3 groups and 6 items gets 3 workers, and with 3 items stays
    /// serial.
    /// </summary>
    private static ImageExportSchedulingDecision DecideImageExportScheduling(
        int groupCount,
        int totalWorkItems,
        ImageExportSchedulingMode mode)
    {
        int supportedWorkers = Math.Clamp(CpuBudget.RecommendedBackgroundWorkers, 1, MaxImageExportParallelWorkers);
        if (mode == ImageExportSchedulingMode.Serial)
        {
            return new ImageExportSchedulingDecision(false, 1, "serial FOV scheduling");
        }

        if (groupCount < MinImageExportGroupsForParallel || supportedWorkers <= 1)
        {
            return new ImageExportSchedulingDecision(false, 1, "serial FOV scheduling");
        }

        if (mode == ImageExportSchedulingMode.Parallel)
        {
            int workers = Math.Min(supportedWorkers, groupCount);
            return new ImageExportSchedulingDecision(true, workers, $"parallel FOV scheduling with up to {workers} worker(s)");
        }

        if (totalWorkItems < MinImageExportWorkItemsForParallel)
        {
            return new ImageExportSchedulingDecision(false, 1, "serial FOV scheduling for small selection");
        }

        int autoWorkers = Math.Min(supportedWorkers, groupCount);
        return new ImageExportSchedulingDecision(true, autoWorkers, $"parallel FOV scheduling with up to {autoWorkers} worker(s)");
    }

    /// <summary>
    /// Builds one candidate per well, FOV and time point, keeping the first image of each raw
    /// wavelength. Images are ordered by display wavelength, and the lowest becomes the reference.
    /// Candidates with a single wavelength are dropped, so only multi-channel composites are
    /// exported.
    /// </summary>
    private static List<CompositeImageGroup> BuildCompositeGroups(
        INCELL_Folder folder,
        IReadOnlyList<XDCE_Image> selectedImages,
        bool zeroBasedWavelengths)
    {
        return selectedImages
            .GroupBy(image => new { Well = NormalizeWellKey(image.WellLabel), image.FOV, image.TimeSeriesOrder })
            .OrderBy(group => group.Key.Well, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.FOV)
            .ThenBy(group => group.Key.TimeSeriesOrder)
            .Select(group =>
            {
                var images = group
                    .GroupBy(image => image.wavelength)
                    .Select(wavelengthGroup => wavelengthGroup.First())
                    .OrderBy(image => DisplayWavelength(image, zeroBasedWavelengths))
                    .ToList();
                var reference = images[0];
                return new CompositeImageGroup(
                    reference,
                    ResolveWell(folder, reference),
                    images,
                    images.Select(image => DisplayWavelength(image, zeroBasedWavelengths)).ToArray());
            })
            .Where(group => group.Images.Count > 1)
            .ToList();
    }

    /// <summary>
    /// Percentage is processed over total times 100, with total floored at 1 to avoid dividing by
    /// zero: 3 of 12 gives 25.
    /// </summary>
    private static ImageExportProgress BuildProgress(int processed, int total, string status)
    {
        return new ImageExportProgress(processed, total, (double)processed / Math.Max(1, total) * 100.0, status);
    }

    private static string GetImageLabel(XDCE_Image image, bool zeroBasedWavelengths)
    {
        var well = NormalizeWellKey(image.WellLabel);
        return $"{well} FOV {image.FOV} WV {DisplayWavelength(image, zeroBasedWavelengths)} T{image.TimeSeriesOrder}";
    }

    /// <summary>
    /// The plate folder is used only when it is non-blank and exists on disk; otherwise the system
    /// temp path.
    /// </summary>
    private static string ResolveDefaultOutputRoot(INCELL_Folder folder)
    {
        string root = folder?.FullPath ?? "";
        return !string.IsNullOrWhiteSpace(root) && Directory.Exists(root)
            ? root
            : Path.GetTempPath();
    }

    /// <summary>
    /// Produces the well key used for matching, sorting and file names. Whitespace is removed, the
    /// text upper-cased, and the number after a dash or after leading letters re-parsed to drop
    /// zeros. " b 03" becomes "B-3", "A-01" becomes "A-1", "C" stays "C", and a blank becomes
    /// "Well".
    /// </summary>
    private static string NormalizeWellKey(string well)
    {
        if (string.IsNullOrWhiteSpace(well))
        {
            return "Well";
        }

        string normalized = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        int dashIndex = normalized.IndexOf('-');
        if (dashIndex > 0)
        {
            string prefix = normalized[..dashIndex];
            string suffix = normalized[(dashIndex + 1)..];
            return int.TryParse(suffix, out int suffixNumber)
                ? $"{prefix}-{suffixNumber}"
                : prefix + "-" + suffix;
        }

        int prefixLength = normalized.TakeWhile(char.IsLetter).Count();
        return prefixLength > 0 && prefixLength < normalized.Length && int.TryParse(normalized[prefixLength..], out int number)
            ? $"{normalized[..prefixLength]}-{number}"
            : normalized;
    }

    /// <summary>
    /// A blank becomes png, a leading dot is removed, and tif is widened to tiff; ".JPG" gives
    /// "JPG".
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        extension = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        return extension.Equals("tif", StringComparison.OrdinalIgnoreCase) ? "tiff" : extension;
    }

    /// <summary>
    /// Replaces each character that is invalid in file names with an underscore; null becomes
    /// "Image".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string((value ?? "Image").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// If the path exists, tries stem_1, stem_2 and so on until a free name is found: with a.png
    /// taken, the result is a_1.png. The check is made at call time only.
    /// </summary>
    private static string Disambiguate(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        string directory = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        int index = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(directory, $"{stem}_{index}{extension}");
            index++;
        } while (File.Exists(candidate));

        return candidate;
    }

    /// <summary>
    /// Record equality lets this key serve in dictionaries, sets and GroupBy.
    /// </summary>
    private sealed record ImageExportGroupKey(string Well, int Fov, int TimeSeriesOrder);

    /// <summary>
    /// Sequence is the item's position in the final result order.
    /// </summary>
    private sealed record ImageExportImageWorkItem(int Sequence, XDCE_Image Image);

    private sealed record ImageExportCompositeWorkItem(int Sequence, CompositeImageGroup Group);

    /// <summary>
    /// One unit of scheduling: a group's images in sequence order plus its optional composite.
    /// </summary>
    private sealed record ImageExportWorkGroup(
        ImageExportGroupKey Key,
        IReadOnlyList<ImageExportImageWorkItem> Images,
        ImageExportCompositeWorkItem? Composite);

    /// <summary>
    /// Pairs a written path with its sequence so the result can be sorted after parallel writes.
    /// </summary>
    private sealed record ImageExportWrittenFile(int Sequence, string Path);

    /// <summary>
    /// A composite's sources, one per raw wavelength; ReferenceImage is the first, and
    /// DisplayWavelengths follows the same order.
    /// </summary>
    private sealed record CompositeImageGroup(
        XDCE_Image ReferenceImage,
        XDCE_ImageGroup? Well,
        IReadOnlyList<XDCE_Image> Images,
        int[] DisplayWavelengths);
}
