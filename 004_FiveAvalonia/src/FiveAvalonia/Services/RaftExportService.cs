/*
 * Exports per-raft image crops from the loaded plate images into a per-plate folder. ExportRafts
 * filters the images by the settings and can first measure a crop size from the first raft with
 * usable corner geometry. It then renders each image, or one multi-wavelength composite per well,
 * FOV and time point, on parallel workers. For every selected raft it cuts a crop, resizes it to
 * CropSize and writes one file per requested rotation. Rafts are loaded lazily under a lock per
 * well, and progress is counted in source images rather than rafts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreImageLoader;
using FIVE.FOVtoRaftID;
using FIVE.Geometry;
using FIVE.VelveRia;
using DORNEVIA.Utilities;
using OpenCvSharp;
using Size = OpenCvSharp.Size;
using Scalar = OpenCvSharp.Scalar;

namespace FiveAvalonia.Services;

/// <summary>
/// Holds no fields; all state of one export lives in locals of ExportRafts and its local functions.
/// </summary>
public sealed class RaftExportService
{
    /// <summary>
    /// Returns how many files were written, how many source images were processed, the output
    /// folder and the sorted written paths. Failures on individual images become progress messages
    /// instead of exceptions. An empty image list or an empty filter result throws
    /// InvalidOperationException, and cancellation surfaces as OperationCanceledException.
    /// </summary>
    public RaftExportResult ExportRafts(
        INCELL_Folder folder,
        RaftExportSettings settings,
        wvDisplayParams? displayParams,
        IProgress<RaftExportProgress>? progress = null,
        System.Threading.CancellationToken token = default)
    {
        if (folder?.XDCE == null || folder.XDCE.Images == null || folder.XDCE.Images.Count == 0)
            throw new InvalidOperationException("No XDCE images are loaded.");

        // Normalize runs before any setting is read, so the resolvers and crop code below only see
        // normalized values.
        settings = (settings ?? new RaftExportSettings()).Normalize();
        displayParams ??= wvDisplayParams.Load();
        // Wavelengths and FOVs are matched with Contains and no empty-set check, so an empty
        // resolved set matches no image and ends in the exception below.
        var wavelengthSet = settings.ResolveWavelengths(folder.XDCE.Images.Select(image => image.wavelength)).ToHashSet();
        var fovSet = settings.ResolveFovs(folder.XDCE.Images.Select(image => image.FOV)).ToHashSet();
        // Well keys are normalized on both sides, so labels such as "b03", "B-03" and "B3" select
        // the same well; an empty set means no well filter.
        var wellSet = settings.ResolveWells(folder.XDCE.Images.Select(image => image.WellLabel))
            .Select(NormalizeWellKey)
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Raft IDs are trimmed and upper-cased to match NormalizeRaftId in ExportImageSource; an
        // empty set exports every raft.
        var raftIdSet = settings.ResolveRaftIds()
            .Select(NormalizeRaftId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A set, so a rotation listed twice still produces one file per raft.
        var rotations = settings.ResolveRotations().ToHashSet();

        var outputRoot = string.IsNullOrWhiteSpace(settings.OutputFolder)
            ? ResolveDefaultOutputRoot(folder)
            : settings.OutputFolder;
        var plateId = string.IsNullOrWhiteSpace(folder.PlateID)
            ? folder.XDCE.NameString
            : folder.PlateID;
        // Gives e.g. <root>/RaftExport/<plate>, with characters invalid in file names replaced by
        // underscores.
        var outputDirectory = Path.Combine(outputRoot, "RaftExport", SanitizeFileName(plateId));
        Directory.CreateDirectory(outputDirectory);

        // The sort puts the lowest wavelength first within each well, FOV and time point, so in
        // composite mode group.First() is that image, and calibration scans images in this order.
        var candidateImages = folder.XDCE.Images
            .Where(image => wavelengthSet.Contains(image.wavelength))
            .Where(image => fovSet.Contains(image.FOV))
            .Where(image => wellSet.Count == 0 || wellSet.Contains(NormalizeWellKey(image.WellLabel)))
            .Where(image => !settings.TimeSeriesOrder.HasValue || image.TimeSeriesOrder == settings.TimeSeriesOrder.Value)
            .OrderBy(image => NormalizeWellKey(image.WellLabel), StringComparer.OrdinalIgnoreCase)
            .ThenBy(image => image.FOV)
            .ThenBy(image => image.wavelength)
            .ThenBy(image => image.TimeSeriesOrder)
            .ToList();

        if (candidateImages.Count == 0)
            throw new InvalidOperationException("No images matched the selected raft export filters.");

        // Calibrated crop sizing: crop square side == the physical raft size (round(calibrated raft pixels)),
        // clamped to 32..2048 (falls back to CropSize on failure).
        var cropSize = settings.CropSize;
        if (settings.UseCalibratedRaftSize)
        {
            var measured = TryMeasureCalibratedRaftPixelSize(folder, candidateImages, displayParams, settings.IncludeFiducialRafts, token);
            if (measured > 0)
            {
                // Clamped to the same 32..2048 range that the measurement already applies.
                cropSize = System.Math.Clamp(measured, 32, 2048);
                progress?.Report(new RaftExportProgress(0, candidateImages.Count, 0, $"Using calibrated raft pixel size {cropSize} as crop dimension."));
            }
        }
        // A copy with the measured size; crop code reads activeSettings, while the branch choice
        // below still reads settings.
        var activeSettings = settings with { CropSize = cropSize };

        progress?.Report(new RaftExportProgress(0, candidateImages.Count, 0, $"Exporting rafts from {candidateImages.Count} source image(s) at {cropSize}x{cropSize}..."));

        // Written to from parallel workers, so a concurrent collection is used; paths are sorted
        // at the end.
        var written = new ConcurrentBag<string>();
        // Updated only with Interlocked and read with Volatile.Read, because several workers
        // change it at once.
        var processed = 0;
        // Serializes Report calls so the progress sink is never entered by two workers at the same
        // time.
        var progressGate = new object();
        var totalImages = candidateImages.Count;

        // Used for success and skip messages alike; the percentage is derived from the processed
        // count at the time of the call.
        void ReportSkip(string status)
        {
            if (progress == null) return;
            var current = System.Threading.Volatile.Read(ref processed);
            lock (progressGate)
                progress.Report(BuildProgress(current, totalImages, status));
        }

        // Exports all raft crops from a BMAP source image. source is owned by caller.
        void ExportImageSource(Mat source, XDCE_Image refImage, bool composite)
        {
            // Rafts are visited in key order, so files of one image are written in a repeatable
            // sequence.
            foreach (var kvp in refImage.Rafts.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                var raft = kvp.Value?.RR;
                if (raft == null) continue;

                // A raft passes the ID filter when either its RaftID or its dictionary key
                // matches.
                var raftName = NormalizeRaftId(raft.RaftID ?? kvp.Key);
                if (raftIdSet.Count > 0 &&
                    !raftIdSet.Contains(raftName) &&
                    !raftIdSet.Contains(NormalizeRaftId(kvp.Key)))
                    continue;
                if (raft.IsFiducial && !activeSettings.IncludeFiducialRafts)
                    continue;

                // CropRaft returns an empty Mat when the geometry gives no usable crop, and such
                // rafts are skipped.
                using var crop = CropRaft(source, refImage, raft, activeSettings);
                if (crop.Empty()) continue;

                foreach (var rot in rotations)
                {
                    token.ThrowIfCancellationRequested();
                    // RotateIfNeeded disposes its input when it rotates, so each rotation gets a
                    // clone and crop stays valid for the next one.
                    using var rotated = RotateIfNeeded(crop.Clone(), rot);
                    var path = BuildRaftExportPath(outputDirectory, plateId, refImage, raft, rot, activeSettings.ImageExtension, composite);
                    // Only paths that ImWrite reports as written are counted in the result.
                    if (WriteImage(path, rotated))
                        written.Add(path);
                }
            }
        }

        // Cancelling the token makes Parallel.ForEach throw OperationCanceledException, while
        // exceptions escaping a body are wrapped in AggregateException; both cases are handled
        // below.
        try
        {
        if (settings.IncludeComposite)
        {
            // Composite path: one source BMAP per well, FOV and time point.
            var wellGates = new ConcurrentDictionary<XDCE_ImageGroup, object>();
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = CoreImageLoader.CpuBudget.RecommendedComputeWorkers
            };
            // Groups are materialized first so each worker gets one complete well, FOV and time
            // point group.
            System.Threading.Tasks.Parallel.ForEach(
                candidateImages
                    .GroupBy(img => ((NormalizeWellKey(img.WellLabel), img.FOV, img.TimeSeriesOrder)))
                    .ToList(),
                parallelOptions,
                group =>
                {
                    parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                    // The whole group is added to processed, keeping progress in the same
                    // source-image units as totalImages.
                    var imageCount = group.Count();
                    // Only the first image supplies rafts, well and naming; the others contribute
                    // only their wavelengths to the composite.
                    var refImage = group.First();
                    var well = ResolveWell(folder, refImage);
                    if (well == null)
                    {
                        Interlocked.Add(ref processed, imageCount);
                        ReportSkip($"Skipped composite {GetImageLabel(refImage)}: well not found.");
                        return;
                    }
                    try
                    {
                        lock (wellGates.GetOrAdd(well, _ => new object()))
                            EnsureRaftsLoaded(refImage, well);
                        if (refImage.Rafts == null || refImage.Rafts.Count == 0)
                        {
                            Interlocked.Add(ref processed, imageCount);
                            ReportSkip($"Skipped composite {GetImageLabel(refImage)}: no rafts.");
                            return;
                        }
                        // The composite's display settings come from the wavelengths present in
                        // this group.
                        var compParams = ImageExportService.BuildCompositeDisplayParams(
                            displayParams, group.Select(img => img.wavelength));
                        // The combined source is disposed once every raft and rotation of the
                        // group has been written.
                        using var source = DrawingUtils.CombinedBMAPMat(refImage, compParams, well, 1f,
                            compParams.ColorCalcTypeStr, true);
                        ExportImageSource(source, refImage, composite: true);
                        Interlocked.Add(ref processed, imageCount);
                        ReportSkip($"Exported composite {GetImageLabel(refImage)}.");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Add(ref processed, imageCount);
                        ReportSkip($"Skipped composite {GetImageLabel(refImage)}: {ex.Message}");
                    }
                });
        }
        else
        {
            // Per-image path with well-level gate
            var wellGates = new ConcurrentDictionary<XDCE_ImageGroup, object>();
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = CoreImageLoader.CpuBudget.RecommendedComputeWorkers
            };
            System.Threading.Tasks.Parallel.ForEach(candidateImages, parallelOptions, image =>
            {
                parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                var well = ResolveWell(folder, image);
                if (well == null)
                {
                    Interlocked.Increment(ref processed);
                    ReportSkip($"Skipped {GetImageLabel(image)}: well not found.");
                    return;
                }
                try
                {
                    // Rafts are loaded under the well's lock before the emptiness check, so a
                    // second image of the same well sees any rafts the first loaded.
                    lock (wellGates.GetOrAdd(well, _ => new object()))
                        EnsureRaftsLoaded(image, well);
                    if (image.Rafts == null || image.Rafts.Count == 0)
                    {
                        Interlocked.Increment(ref processed);
                        ReportSkip($"Skipped {GetImageLabel(image)}: no rafts.");
                        return;
                    }
                    // Render at assay display parameters so raft crops match what the user sees in Images tab
                    using var source = RenderFieldForExport(image, displayParams);
                    ExportImageSource(source, image, composite: false);
                    Interlocked.Increment(ref processed);
                    ReportSkip($"Exported {GetImageLabel(image)}.");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref processed);
                    ReportSkip($"Skipped {GetImageLabel(image)}: {ex.Message}");
                }
            });
        }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
        {
            throw new OperationCanceledException(token);
        }

        // Paths are sorted case-insensitively, since the bag's order depends on worker timing.
        var writtenPaths = written.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        return new RaftExportResult(writtenPaths.Count, processed, outputDirectory, writtenPaths);
    }

    /// <summary>
    /// Chooses encoder options from the lowercased extension: PNG at compression level 0 (no zlib
    /// compression) and TIFF with compression code 1 (uncompressed); other formats use OpenCV
    /// defaults. Returns ImWrite's success flag.
    /// </summary>
    private static bool WriteImage(string path, Mat image)
    {
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return extension switch
        {
            "png" => Cv2.ImWrite(path, image, new[] { new ImageEncodingParam(ImwriteFlags.PngCompression, 0) }),
            "tif" or "tiff" => Cv2.ImWrite(path, image, new[] { new ImageEncodingParam(ImwriteFlags.TiffCompression, 1) }),
            _ => Cv2.ImWrite(path, image)
        };
    }

    /// <summary>
    /// Loads rafts only when the image has none. It takes no lock itself: ExportRafts wraps each
    /// call in the well's lock, and calibration calls it before the parallel phase starts.
    /// </summary>
    private static void EnsureRaftsLoaded(XDCE_Image image, XDCE_ImageGroup well)
    {
        if (image.Rafts != null && image.Rafts.Count > 0)
            return;

        image.RefreshRafts(well, null);
    }

    /// <summary>
    /// Scans every loaded image without filters or cancellation and returns 0 when there are none
    /// or no raft is measurable.
    /// </summary>
    public int MeasureCalibratedRaftPixelSize(INCELL_Folder folder, wvDisplayParams? displayParams, bool includeFiducials = false)
    {
        if (folder?.XDCE?.Images == null || folder.XDCE.Images.Count == 0) return 0;
        return TryMeasureCalibratedRaftPixelSize(folder, folder.XDCE.Images, displayParams ?? wvDisplayParams.Load(), includeFiducials, System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Returns the rounded longest corner segment of the first raft with usable geometry, clamped
    /// to 32..2048, or 0 when none is found. For example, a 187.6 px segment gives 188, 20 px gives
    /// 32 and 3000 px gives 2048.
    /// </summary>
    private static int TryMeasureCalibratedRaftPixelSize(
        INCELL_Folder folder,
        IReadOnlyList<XDCE_Image> images,
        wvDisplayParams displayParams,
        bool includeFiducials,
        System.Threading.CancellationToken token)
    {
        // Render fields only until the first usable raft definition is found. The measured
        // side is an image-space dimension, so it remains bounded by the actual source field size.
        foreach (var image in images)
        {
            token.ThrowIfCancellationRequested();
            var well = ResolveWell(folder, image);
            if (well == null) continue;
            try
            {
                EnsureRaftsLoaded(image, well);
                if (image.Rafts == null || image.Rafts.Count == 0) continue;
                // The field is rendered only for its pixel size, which sets the scale for
                // converting raft corners into image coordinates.
                using var source = RenderFieldForExport(image, displayParams);
                var imageSize = new SizeF(source.Width, source.Height);
                foreach (var kvp in image.Rafts)
                {
                    var raft = kvp.Value?.RR;
                    if (raft == null || (raft.IsFiducial && !includeFiducials)) continue;
                    if (!TryGetRaftPixelGeometry(image, raft, imageSize, out _, out var longestLine))
                        continue;
                    // Loaded rafts define outside corners, so the calibrated longest side/diagonal is the raft's guaranteed minimum full size.
                    return System.Math.Clamp((int)MathF.Round(longestLine), 32, 2048);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Skip images that lack calibration.
            }
        }
        // Zero signals "not measured", and ExportRafts then keeps the configured CropSize.
        return 0;
    }

    /// <summary>
    /// Looks up the well by exact label first, then falls back to the first well whose image list
    /// contains the image; returns null when neither works or no wells are loaded.
    /// </summary>
    private static XDCE_ImageGroup? ResolveWell(INCELL_Folder folder, XDCE_Image image)
    {
        if (folder?.XDCE?.Wells == null)
            return null;
        if (!string.IsNullOrWhiteSpace(image.WellLabel) &&
            folder.XDCE.Wells.TryGetValue(image.WellLabel, out var well))
            return well;
        return folder.XDCE.Wells.Values.FirstOrDefault(well => well.Images?.Contains(image) ?? false);
    }

    /// <summary>
    /// Picks one of three crop shapes from the raft geometry, then resizes to CropSize x CropSize
    /// with area interpolation. A non-square bounding crop is stretched to a square by that resize.
    /// The caller owns the returned Mat.
    /// </summary>
    private static Mat CropRaft(Mat source, XDCE_Image image, ReturnRaft raft, RaftExportSettings settings)
    {
        var imageSize = new SizeF(source.Width, source.Height);
        var hasRaftGeometry = TryGetRaftPixelGeometry(image, raft, imageSize, out var raftRect, out var sideLength);
        if (!hasRaftGeometry)
            raftRect = ReturnRaft.RectFromCorners(image, raft, imageSize);

        var crop = settings.NearlySquare
            ? BuildNearlySquareCrop(source, raftRect, settings)
            : BuildDirectRaftCrop(source, settings.SquareOnly
                ? BuildSquareCrop(raftRect, hasRaftGeometry ? sideLength : System.Math.Max(raftRect.Width, raftRect.Height), source.Width, source.Height)
                : BuildBoundingCrop(raftRect, source.Width, source.Height));
        if (crop.Empty())
        {
            crop.Dispose();
            return new Mat();
        }
        // When no resize is needed, a direct crop is still an OpenCV ROI view sharing source
        // pixels, so it must be used before source is disposed, as ExportImageSource does.
        if (crop.Width == settings.CropSize && crop.Height == settings.CropSize)
            return crop;

        var resized = new Mat();
        try
        {
            // Resize writes into a new Mat, and the finally block disposes the intermediate crop
            // even when Resize throws.
            Cv2.Resize(crop, resized, new Size(settings.CropSize, settings.CropSize), 0, 0, InterpolationFlags.Area);
        }
        finally
        {
            crop.Dispose();
        }
        return resized;
    }

    /// <summary>
    /// Renders a raft-discovery source field for one image at the supplied assay display parameters
    /// (brightness + select-range contrast), matching what the Images tab shows, without GUI-only
    /// masks/annotations. Caller owns the returned Mat.
    /// </summary>
    private static Mat RenderFieldForExport(XDCE_Image image, wvDisplayParams? displayParams)
    {
        // Takes the display entry whose wvIdx equals the image's wavelength, and starts from
        // defaults when none exists.
        var param = displayParams?.List?.FirstOrDefault(p => p.wvIdx == image.wavelength);
        var fallback = BuildDefaultDisplayParam(image.wavelength);
        if (param != null)
        {
            // Brightness is taken only when positive and Color only when non-blank; the low bound,
            // its text and Threshold_Raw are copied as they are.
            fallback.Brightness = param.Brightness > 0 ? param.Brightness : fallback.Brightness;
            fallback.Brightness_Low = param.Brightness_Low;
            fallback.Brightness_Txt = param.Brightness_Txt;
            fallback.Color = string.IsNullOrWhiteSpace(param.Color) ? fallback.Color : param.Color;
            fallback.Threshold_Raw = param.Threshold_Raw;
        }
        // With a positive low bound the field is windowed between min and 65535 / Brightness, e.g.
        // Brightness 8 gives max 8191 and Brightness 2 gives 32767.
        if (fallback.Brightness_Low > 0)
        {
            var min = (ushort)System.Math.Clamp((int)fallback.Brightness_Low, 0, 65534);
            var max = (ushort)(65535f / System.Math.Max(0.0001f, fallback.Brightness));
            return DrawingUtils.GetAdjustedImageMat(image, min, max, fallback, true);
        }
        return DrawingUtils.GetAdjustedImageMat(image, fallback.Brightness, fallback, true, false);
    }

    /// <summary>
    /// Defaults used when no display entry exists for the wavelength: active, brightness 8, white
    /// colour, threshold "0".
    /// </summary>
    private static wvDisplayParam BuildDefaultDisplayParam(int wavelength)
    {
        return new wvDisplayParam
        {
            Active = true,
            Brightness = 8f,
            Color = "FFFFFF",
            wvIdx = (short)wavelength,
            ObjectAnalysis = false,
            DI_Analysis = false,
            Threshold_Raw = "0"
        };
    }

    /// <summary>
    /// Returns the bounding box of the usable corner points and the longest segment between
    /// consecutive usable points. For corners (10,10), (110,10), (110,110), (10,110) every segment
    /// is 100, giving longestLine 100 and bounds (10,10,100,100). Fails when there are fewer than
    /// two points, no usable point, a longest segment of 1 or less, or bounds of 1 pixel or less.
    /// </summary>
    private static bool TryGetRaftPixelGeometry(XDCE_Image image, ReturnRaft raft, SizeF imageSize, out RectangleF bounds, out float longestLine)
    {
        bounds = RectangleF.Empty;
        longestLine = 0;

        // NaN or infinite coordinates are skipped, and a segment counts only when both of its
        // endpoints are usable.
        static bool IsUsable(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static float Distance(PointF i, PointF k)
        {
            var xDistance = k.X - i.X;
            var yDistance = k.Y - i.Y;
            return MathF.Sqrt(xDistance * xDistance + yDistance * yDistance);
        }

        var points = ReturnRaft.PointsFromCornersOnImage(imageSize, image, raft);
        if (points.Count < 2)
            return false;

        // The extremes start at infinity, so when no point is usable they stay infinite and the
        // check below fails.
        var minX = float.PositiveInfinity;
        var minY = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var maxY = float.NegativeInfinity;
        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            var point = points[pointIndex];
            if (!IsUsable(point.X) || !IsUsable(point.Y))
                continue;

            minX = System.Math.Min(minX, point.X);
            minY = System.Math.Min(minY, point.Y);
            maxX = System.Math.Max(maxX, point.X);
            maxY = System.Math.Max(maxY, point.Y);
            if (pointIndex > 0 && IsUsable(points[pointIndex - 1].X) && IsUsable(points[pointIndex - 1].Y))
                longestLine = System.Math.Max(longestLine, Distance(points[pointIndex - 1], point));
        }
        // Fiducial definitions are a closed four-point loop; include the final closing segment.
        if (points.Count > 2 && points[0] != points[points.Count - 1] &&
            IsUsable(points[0].X) && IsUsable(points[0].Y) &&
            IsUsable(points[points.Count - 1].X) && IsUsable(points[points.Count - 1].Y))
            longestLine = System.Math.Max(longestLine, Distance(points[points.Count - 1], points[0]));
        if (!IsUsable(minX) || !IsUsable(minY) || !IsUsable(maxX) || !IsUsable(maxY) || longestLine <= 1)
            return false;
        bounds = new RectangleF(minX, minY, maxX - minX, maxY - minY);
        return bounds.Width > 1 && bounds.Height > 1;
    }

    /// <summary>
    /// Returns a default, zero-sized Rect for an unusable side, which BuildDirectRaftCrop turns
    /// into an empty Mat.
    /// </summary>
    private static Rect BuildSquareCrop(RectangleF raftRect, float sideLength, int width, int height)
    {
        if (float.IsNaN(sideLength) || float.IsInfinity(sideLength) || sideLength <= 1)
            return default;
        // Keep the raft centred in the square.
        var left = raftRect.Left + raftRect.Width / 2f;
        var top = raftRect.Top + raftRect.Height / 2f;
        // Each dimension is limited to the image, so a side longer than the shorter image edge
        // gives a non-square crop.
        var side = System.Math.Clamp((int)MathF.Round(sideLength), 2, System.Math.Max(2, System.Math.Max(width, height)));
        var cropWidth = System.Math.Min(side, width);
        var cropHeight = System.Math.Min(side, height);
        // Near an edge the square is shifted inward rather than padded: centre x 20 with side 100
        // gives x = -30, clamped to 0.
        var x = System.Math.Clamp((int)MathF.Round(left - cropWidth / 2f), 0, System.Math.Max(0, width - cropWidth));
        var y = System.Math.Clamp((int)MathF.Round(top - cropHeight / 2f), 0, System.Math.Max(0, height - cropHeight));
        return new Rect(x, y, cropWidth, cropHeight);
    }

    /// <summary>
    /// Rejects rectangles of 1 pixel or less; otherwise returns an ROI that shares pixel memory
    /// with source.
    /// </summary>
    private static Mat BuildDirectRaftCrop(Mat source, Rect cropRect)
    {
        if (cropRect.Width <= 1 || cropRect.Height <= 1)
            return new Mat();
        return new Mat(source, cropRect);
    }

    /// <summary>
    /// Builds a black cropSize x cropSize canvas and copies in the visible part of the square
    /// centred on the raft, at the offset given by the left and top padding.
    /// </summary>
    private static Mat BuildNearlySquareCrop(Mat source, RectangleF raftRect, RaftExportSettings settings)
    {
        var cropSize = System.Math.Clamp(settings.CropSize, 2, 4096);
        if (!TryPlanNearlySquareCrop(raftRect, source.Width, source.Height, cropSize, settings, out var cropPlan))
            return new Mat();

        var destination = new Mat(new Size(cropSize, cropSize), source.Type(), Scalar.All(0));
        using var sourceRect = new Mat(source, cropPlan.SourceRect);
        using var destinationRect = new Mat(destination, new Rect(
            cropPlan.DestinationX,
            cropPlan.DestinationY,
            cropPlan.SourceRect.Width,
            cropPlan.SourceRect.Height));
        sourceRect.CopyTo(destinationRect);
        return destination;
    }

    /// <summary>
    /// SourceRect is the part of the desired square that lies inside the image; DestinationX and
    /// DestinationY are where it lands on the padded canvas.
    /// </summary>
    private readonly record struct PaddedSquareCropPlan(Rect SourceRect, int DestinationX, int DestinationY);

    /// <summary>
    /// Accepts a square that overhangs the image only within the padding budgets. With cropSize
    /// 200, centre x 40 and a 2048 px wide image, the square spans -60..140, so 140 columns are
    /// visible and paddingLeft is 60. A single-side budget of 0.25 allows at most 50, which rejects
    /// it.
    /// </summary>
    private static bool TryPlanNearlySquareCrop(
        RectangleF raftRect,
        int imageWidth,
        int imageHeight,
        int cropSize,
        RaftExportSettings settings,
        out PaddedSquareCropPlan plan)
    {
        plan = default;
        if (float.IsNaN(raftRect.Width) || float.IsNaN(raftRect.Height) ||
            raftRect.Width <= 1 || raftRect.Height <= 1 ||
            imageWidth <= 1 || imageHeight <= 1 || cropSize <= 1)
            return false;

        var centerX = raftRect.Left + raftRect.Width / 2f;
        var centerY = raftRect.Top + raftRect.Height / 2f;
        if (float.IsNaN(centerX) || float.IsNaN(centerY) ||
            float.IsInfinity(centerX) || float.IsInfinity(centerY))
            return false;

        var desiredLeft = (int)MathF.Round(centerX - cropSize / 2f);
        var desiredTop = (int)MathF.Round(centerY - cropSize / 2f);
        var desiredRight = desiredLeft + cropSize;
        var desiredBottom = desiredTop + cropSize;

        var intersectLeft = System.Math.Clamp(desiredLeft, 0, imageWidth);
        var intersectTop = System.Math.Clamp(desiredTop, 0, imageHeight);
        var intersectRight = System.Math.Clamp(desiredRight, 0, imageWidth);
        var intersectBottom = System.Math.Clamp(desiredBottom, 0, imageHeight);
        var sourceWidth = intersectRight - intersectLeft;
        var sourceHeight = intersectBottom - intersectTop;
        if (sourceWidth <= 1 || sourceHeight <= 1)
            return false;

        var paddingLeft = intersectLeft - desiredLeft;
        var paddingTop = intersectTop - desiredTop;
        var paddingRight = desiredRight - intersectRight;
        var paddingBottom = desiredBottom - intersectBottom;
        var activeSidesPadded =
            (paddingLeft > 0 ? 1 : 0) +
            (paddingRight > 0 ? 1 : 0) +
            (paddingTop > 0 ? 1 : 0) +
            (paddingBottom > 0 ? 1 : 0);
        // Per-side limit in pixels, rounded up, e.g. ceil(200 * 0.25) = 50.
        var maximumSidePadding = (int)System.Math.Ceiling(cropSize * settings.SingleSidePaddingBudget);
        if (paddingLeft > maximumSidePadding ||
            paddingRight > maximumSidePadding ||
            paddingTop > maximumSidePadding ||
            paddingBottom > maximumSidePadding)
            return false;

        // Fraction of the canvas covered by image pixels; in the example above 140 * 200 / 40000 =
        // 0.7, so 0.3 of the canvas is padding.
        var visibleCropRatio = (double)sourceWidth * sourceHeight / ((double)cropSize * cropSize);
        var totalPadding = 1.0 - visibleCropRatio;
        // Padding on one side is held to the single-side budget, while padding on two or more
        // sides uses TotalPaddingBudget.
        var totalBudget = activeSidesPadded <= 1 ? settings.SingleSidePaddingBudget : settings.TotalPaddingBudget;
        if (totalPadding > totalBudget)
            return false;

        plan = new PaddedSquareCropPlan(new Rect(intersectLeft, intersectTop, sourceWidth, sourceHeight), paddingLeft, paddingTop);
        return true;
    }

    /// <summary>
    /// Rounds the raft box outward to whole pixels and clips it to the image. For (10.4, 20.7,
    /// 50.2, 49.1) this gives left 10, top 20, right 61 and bottom 70, a 51 x 50 crop.
    /// </summary>
    private static Rect BuildBoundingCrop(RectangleF raftRect, int width, int height)
    {
        if (float.IsNaN(raftRect.Width) || float.IsNaN(raftRect.Height) || raftRect.Width <= 1 || raftRect.Height <= 1)
            return default;

        var left = System.Math.Clamp((int)MathF.Floor(raftRect.Left), 0, System.Math.Max(0, width - 1));
        var top = System.Math.Clamp((int)MathF.Floor(raftRect.Top), 0, System.Math.Max(0, height - 1));
        var right = System.Math.Clamp((int)MathF.Ceiling(raftRect.Left + raftRect.Width), left + 1, width);
        var bottom = System.Math.Clamp((int)MathF.Ceiling(raftRect.Top + raftRect.Height), top + 1, height);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Takes ownership of source: for 0 degrees it returns the same Mat, otherwise it disposes
    /// source and returns a new one. 90 is clockwise, and any other normalized value is rotated 180
    /// degrees.
    /// </summary>
    private static Mat RotateIfNeeded(Mat source, int rotationDegrees)
    {
        rotationDegrees = AnnotationExportSettings.NormalizeRotationDegrees(rotationDegrees);
        if (rotationDegrees == 0)
            return source;

        var rotated = new Mat();
        var flag = rotationDegrees switch
        {
            90 => RotateFlags.Rotate90Clockwise,
            180 => RotateFlags.Rotate180,
            270 => RotateFlags.Rotate90Counterclockwise,
            _ => RotateFlags.Rotate180
        };
        Cv2.Rotate(source, rotated, flag);
        source.Dispose();
        return rotated;
    }

    /// <summary>
    /// Builds e.g. plate "P1", well "A01", FOV 3, wavelength 2, time 1, raft "X", rotation 90 and
    /// extension ".tif" into P1_A-1_FOV0003_WV2_T001_X_R90.tiff, with a numeric suffix when that
    /// file already exists.
    /// </summary>
    private static string BuildRaftExportPath(
        string outputDirectory,
        string plateId,
        XDCE_Image image,
        ReturnRaft raft,
        int rotation,
        string extension,
        bool composite = false)
    {
        var parts = new[]
        {
            SanitizeFileName(plateId),
            NormalizeWellKey(image.WellLabel),
            "FOV" + image.FOV.ToString("D4"),
            composite ? "WVComposite" : "WV" + image.wavelength,
            "T" + image.TimeSeriesOrder.ToString("D3"),
            SanitizeFileName(raft.RaftID ?? "Raft"),
            "R" + rotation
        };
        var name = string.Join("_", parts) + "." + NormalizeExtension(extension);
        return Disambiguate(Path.Combine(outputDirectory, name));
    }

    private static RaftExportProgress BuildProgress(int processed, int total, string status)
    {
        // Max(1, total) avoids dividing by zero; 3 of 12 images gives 25.
        return new RaftExportProgress(processed, total, processed / (double)System.Math.Max(1, total) * 100d, status);
    }

    private static string GetImageLabel(XDCE_Image image)
    {
        var well = NormalizeWellKey(image.WellLabel);
        return $"{well} FOV {image.FOV} WV {image.wavelength} T{image.TimeSeriesOrder}";
    }

    /// <summary>
    /// Uses the plate folder itself when it exists on disk, otherwise the system temp directory.
    /// </summary>
    private static string ResolveDefaultOutputRoot(INCELL_Folder folder)
    {
        var fullPath = folder?.FullPath ?? "";
        if (string.IsNullOrWhiteSpace(fullPath) || !Directory.Exists(fullPath))
            return Path.GetTempPath();
        return fullPath;
    }

    /// <summary>
    /// Strips whitespace and upper-cases before canonicalizing: null or blank becomes "Well", "b
    /// 07" becomes "B-7", "C-x" becomes "C-X", and a label with no letters such as "12" is returned
    /// unchanged.
    /// </summary>
    private static string NormalizeWellKey(string? well)
    {
        if (string.IsNullOrWhiteSpace(well))
            return "Well";
        var clean = new string(well.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();

        // Canonicalize zero-padding: "A-01" -> "A-1", "AA-009" -> "AA-9"
        var dashIndex = clean.IndexOf('-');
        if (dashIndex > 0)
        {
            var rowPart = clean[..dashIndex];
            var colPart = clean[(dashIndex + 1)..];
            if (int.TryParse(colPart, out var colNum))
                return $"{rowPart}-{colNum}";
            return rowPart + "-" + colPart;
        }

        // Handle no-dash format like "A01" -> "A-1"
        var letterCount = clean.TakeWhile(char.IsLetter).Count();
        if (letterCount > 0 && letterCount < clean.Length && int.TryParse(clean[letterCount..], out var num))
            return clean[..letterCount] + "-" + num;

        return clean;
    }

    private static string NormalizeRaftId(string? raftId)
    {
        return (raftId ?? "").Trim().ToUpperInvariant();
    }

    private static string NormalizeExtension(string extension)
    {
        // A blank value becomes "png", a leading dot is removed and "tif" becomes "tiff"; other
        // values keep their case, which WriteImage later lowercases.
        extension = string.IsNullOrWhiteSpace(extension) ? "png" : extension.Trim().TrimStart('.');
        return extension.Equals("tif", StringComparison.OrdinalIgnoreCase) ? "tiff" : extension;
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes '_', and null becomes "Raft".
        return new string((value ?? "Raft").Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    /// <summary>
    /// Appends _1, _2 and so on until a name is free: if x.png and x_1.png exist, x_2.png is
    /// returned.
    /// </summary>
    private static string Disambiguate(string path)
    {
        if (!File.Exists(path))
            return path;

        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var index = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(directory, $"{name}_{index}{extension}");
            index++;
        }
        while (File.Exists(candidate));
        return candidate;
    }
}
