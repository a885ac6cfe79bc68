/*
 * Works out which rectangle of a rendered field image to crop for an annotation, and builds the
 * records, points, images and calibration that rendering needs. BuildRenderRequest resolves the
 * well, point, timepoint, source image and cached calibration. RenderRecordRegion turns that
 * request into a record. TryBuildCropRectSelector chooses a crop strategy in a fixed priority
 * order and returns it as a function of the rendered frame size. Any failure along the way becomes
 * a placeholder record rather than an exception. Calibration snapshots are shared through a
 * path-keyed cache guarded by _calibrationCacheLock, and each snapshot carries its own lock for
 * raft lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using CommunityToolkit.HighPerformance;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.Geometry;
using FIVE.ImageCheck;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using OpenCvSharp;
using FiveSize = FIVE.Geometry.SizeF;

namespace FiveAvalonia.Services
{
    public sealed partial class AnnotationCheckService
    {
        /// <summary>
        /// Builds one record from a resolved request. A missing crop strategy and any thrown
        /// exception both produce a placeholder failure record carrying the message, so callers
        /// always get a record back.
        /// </summary>
        private AnnotationCheckRecord RenderRecordRegion(
            RenderRequest request,
            wvDisplayParams displayParams,
            int cropSize,
            bool includePreview,
            bool squareOnly,
            int rotationDegrees,
            Action<string, TimeSpan>? profiler = null)
        {
            try
            {
                // The selector is chosen before rendering because it only needs the frame size,
                // which it receives once the combined image exists.
                if (!TryBuildCropRectSelector(
                    request,
                    squareOnly,
                    cropSize,
                    out Func<OpenCvSharp.Size, OpenCvSharp.Rect>? cropRectSelector))
                {
                    return CreateFailureRecord(request.Source, cropSize, "No raft geometry or click position to crop.", includePreview);
                }

                using Mat combined = RenderCombined(request.Image, request.Well, displayParams, profiler);
                return BuildRecordFromCombined(request, combined, cropSize, includePreview, squareOnly, rotationDegrees, profiler);
            }
            catch (Exception ex)
            {
                return CreateFailureRecord(request.Source, cropSize, ex.Message, includePreview);
            }
        }

        /// <summary>
        /// Picks the crop strategy in priority order: saved region, "nr" object ID, manual unnamed
        /// click, projected raft geometry, point-centred window, and finally the full frame. It
        /// returns false only when a physical raft ID exists but none of the geometric strategies
        /// apply.
        /// </summary>
        private static bool TryBuildCropRectSelector(
            RenderRequest request,
            bool squareOnly,
            int cropSize,
            out Func<OpenCvSharp.Size, OpenCvSharp.Rect>? selector)
        {
            ImageCheck_Point point = request.Point;
            if (point.Region?.IsValid == true &&
                TryResolvePointFraction(request.Image, point, out float regionX, out float regionY))
            {
                // A saved annotation geometry is authoritative. A late inspection
                // or sorted export must not override it with a different raft.
                selector = size =>
                {
                    // Region size scales with the frame. For example, fractions 0.1 × 0.08 on a
                    // 1000×1000 frame centred at (0.5, 0.5) give Rect(450, 460, 100, 80), or
                    // Rect(450, 450, 100, 100) when squareOnly is set.
                    double regionWidth = point.Region.WidthFraction * size.Width;
                    double regionHeight = point.Region.HeightFraction * size.Height;
                    // Square mode takes the larger side, so the square fully contains the saved
                    // region.
                    if (squareOnly)
                        regionWidth = regionHeight = Math.Max(regionWidth, regionHeight);

                    // Floor on the origin and Ceiling on the size, with a minimum of 1, keep the
                    // rectangle non-empty even for tiny regions.
                    return new OpenCvSharp.Rect(
                        (int)Math.Floor(regionX * size.Width - regionWidth / 2.0),
                        (int)Math.Floor(regionY * size.Height - regionHeight / 2.0),
                        Math.Max(1, (int)Math.Ceiling(regionWidth)),
                        Math.Max(1, (int)Math.Ceiling(regionHeight)));
                };
                return true;
            }

            if (TryParseObjectRaftId(
                point.RaftID,
                out int objectCenterX,
                out int objectCenterY,
                out int objectCropSize,
                out _))
            {
                // An "nr" ID carries its own pixel centre and crop size; the size is normalized
                // against the actual frame at call time.
                selector = size => CenteredWindow(
                    objectCenterX,
                    objectCenterY,
                    NormalizeObjectCropSize(objectCropSize, cropSize, size),
                    size.Width,
                    size.Height);
                return true;
            }

            // Captured now because a raft ID with no usable geometry later makes the method fail
            // instead of falling back to the full frame.
            bool hasPhysicalId = !string.IsNullOrWhiteSpace(point.RaftID);
            bool hasPointSelector = TryBuildPointCenteredSelector(
                request.Image,
                point,
                out Func<OpenCvSharp.Size, OpenCvSharp.Rect>? pointSelector);

            // A human-marked unnamed point is defined by the picked position.
            // Do not let the later row-only touching-raft geometry override it.
            bool hasManualPhysicalGeometry =
                string.IsNullOrWhiteSpace(request.Raft.ObjectID) &&
                IsManualAnnotation(request.Raft) &&
                HasSavedClickPosition(request.Raft) &&
                hasPointSelector;
            if (hasManualPhysicalGeometry)
            {
                selector = pointSelector;
                return true;
            }

            // Raft geometry comes from calibration first, then from the image's raft table (see
            // TryResolveRaftGeometry).
            if (TryResolveRaftGeometry(request.Well, request.Image, point, request.Calibration, out ReturnRaft? geometry) &&
                geometry is not null)
            {
                selector = size =>
                {
                    // When projection fails or gives a crop of 1 pixel or less, the point-centred
                    // window is used if one exists; otherwise the default empty Rect is returned.
                    if (!TryGetProjectedRaftBounds(
                        request.Image,
                        geometry,
                        new FiveSize(size.Width, size.Height),
                        out RectangleF raftRect))
                    {
                        return hasPointSelector && pointSelector is not null
                            ? pointSelector(size)
                            : default;
                    }

                    OpenCvSharp.Rect crop = squareOnly ? BuildSquareCrop(raftRect) : BuildBoundingCrop(raftRect);
                    return crop.Width > 1 && crop.Height > 1
                        ? crop
                        : hasPointSelector && pointSelector is not null
                            ? pointSelector(size)
                            : default;
                };
                return true;
            }

            if (hasPointSelector)
            {
                selector = pointSelector;
                return true;
            }

            // A physical raft ID means the crop defines the annotated object, so
            // the entire frame is no substitute for it. Entries without an ID
            // retain full frames.
            if (hasPhysicalId)
            {
                selector = null;
                return false;
            }

            // Last resort for entries with no raft ID: the whole frame, at least 1×1.
            selector = size => new OpenCvSharp.Rect(0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height));
            return true;
        }

        /// <summary>
        /// Builds a square window around the point's fractional position, sized at 12% of the
        /// frame's short side and clamped to 96–400 px.
        /// </summary>
        private static bool TryBuildPointCenteredSelector(
            XDCE_Image image,
            ImageCheck_Point point,
            out Func<OpenCvSharp.Size, OpenCvSharp.Rect>? selector)
        {
            if (TryResolvePointFraction(image, point, out float fx, out float fy))
            {
                selector = size =>
                {
                    int centerX = (int)Math.Round(fx * size.Width);
                    int centerY = (int)Math.Round(fy * size.Height);
                    // For example, a 2048×2048 frame gives 245.76, which is cast to 245; a
                    // 512-pixel short side gives 61.44, which is raised to 96.
                    int fallbackSize = (int)Math.Clamp(Math.Min(size.Width, size.Height) * 0.12, 96, 400);
                    return CenteredWindow(centerX, centerY, fallbackSize, size.Width, size.Height);
                };
                return true;
            }

            selector = null;
            return false;
        }

        /// <summary>
        /// Decides the window size for an "nr" object crop. A non-positive saved size falls back to
        /// the normalized requested size.
        /// </summary>
        private static int NormalizeObjectCropSize(int objectCropSize, int requestedCropSize, OpenCvSharp.Size imageSize)
        {
            int normalizedSize = NormalizeCropSize(requestedCropSize);
            int shortSide = Math.Min(imageSize.Width, imageSize.Height);
            if (objectCropSize <= 0)
                return normalizedSize;

            // A saved entity box can be larger than an already cropped/tiled
            // evaluation frame. Prefer the requested model-eval size in that
            // case so the export cannot degenerate to the whole frame.
            if (shortSide > 1 && objectCropSize >= shortSide)
                return Math.Min(normalizedSize, shortSide - 1);

            return objectCropSize;
        }
        /// <summary>
        /// Prefers the stored pixel fractions. Otherwise it derives them from plate micrometre
        /// coordinates relative to the image origin divided by the field's physical size.
        /// </summary>
        private static bool TryResolvePointFraction(XDCE_Image image, ImageCheck_Point point, out float fx, out float fy)
        {
            fx = point?.PixelX_Fraction ?? float.NaN;
            fy = point?.PixelY_Fraction ?? float.NaN;
            if (HasUsableFraction(fx, fy))
                return true;

            // Plate coordinates of (0, 0), or a zero or negative image or pixel size, cannot
            // produce a fraction; this also avoids division by zero.
            if (image?.Parent is not { } well ||
                point is null ||
                (point.Plate_Xum == 0 && point.Plate_Yum == 0) ||
                well.ImageWidth_in_Pixels <= 0 ||
                well.ImageHeight_in_Pixels <= 0 ||
                well.PixelWidth_in_um == 0 ||
                well.PixelHeight_in_um == 0)
            {
                return false;
            }

            // For example, a point at 1500 µm with the image origin at 1000 µm, 0.65 µm pixels and
            // a 2048-pixel width gives 500 / 1331.2 ≈ 0.376.
            fx = (float)((point.Plate_Xum - image.PlateX_um) / (well.PixelWidth_in_um * well.ImageWidth_in_Pixels));
            fy = (float)((point.Plate_Yum - image.PlateY_um) / (well.PixelHeight_in_um * well.ImageHeight_in_Pixels));
            return HasUsableFraction(fx, fy);
        }

        /// <summary>
        /// Both fractions must be real numbers in [0, 1]. Exactly (0, 0) is treated as unset rather
        /// than as the top-left corner.
        /// </summary>
        private static bool HasUsableFraction(float fx, float fy) =>
            !float.IsNaN(fx) &&
            !float.IsNaN(fy) &&
            fx >= 0 &&
            fy >= 0 &&
            fx <= 1 &&
            fy <= 1 &&
            (fx != 0 || fy != 0);

        /// <summary>
        /// Projects the raft's corners onto an image of the given size and returns their
        /// axis-aligned bounding box. It needs at least 3 points and a span of more than 1 pixel on
        /// each axis.
        /// </summary>
        private static bool TryGetProjectedRaftBounds(
            XDCE_Image image,
            ReturnRaft raft,
            FiveSize imageSize,
            out RectangleF bounds)
        {
            bounds = RectangleF.Empty;
            List<FIVE.Geometry.PointF> boundary = ReturnRaft.PointsFromCornersOnImage(imageSize, image, raft);
            if (boundary.Count < 3)
                return false;

            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;

            foreach (FIVE.Geometry.PointF point in boundary)
            {
                // Non-finite projected points are skipped rather than failing the whole raft; if
                // all of them are skipped the min/max stay infinite and the check below rejects
                // the result.
                if (float.IsNaN(point.X) ||
                    float.IsInfinity(point.X) ||
                    float.IsNaN(point.Y) ||
                    float.IsInfinity(point.Y))
                {
                    continue;
                }

                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }

            if (!float.IsFinite(minX) ||
                !float.IsFinite(minY) ||
                !float.IsFinite(maxX) ||
                !float.IsFinite(maxY) ||
                maxX - minX <= 1f ||
                maxY - minY <= 1f)
            {
                return false;
            }

            bounds = new RectangleF(minX, minY, maxX - minX, maxY - minY);
            return true;
        }

        /// <summary>
        /// Returns the share of the requested rectangle's area that lies inside the source image,
        /// from 0 to 1.
        /// </summary>
        internal static double VisibleFraction(
            RectangleF requestedBounds,
            int sourceWidth,
            int sourceHeight)
        {
            // Empty rectangles or empty sources return 0, which also keeps requestedArea from
            // being zero.
            if (requestedBounds.Width <= 0f ||
                requestedBounds.Height <= 0f ||
                sourceWidth <= 0 ||
                sourceHeight <= 0)
                return 0d;

            // For example, bounds (-50, 0, 100, 100) on a 200×200 source are clipped to x 0..50,
            // so the result is 5000 / 10000 = 0.5.
            float left = Math.Max(0f, requestedBounds.Left);
            float top = Math.Max(0f, requestedBounds.Top);
            float right = Math.Min(sourceWidth, requestedBounds.Right);
            float bottom = Math.Min(sourceHeight, requestedBounds.Bottom);
            double visibleArea = Math.Max(0f, right - left) * Math.Max(0f, bottom - top);
            double requestedArea = requestedBounds.Width * requestedBounds.Height;
            return Math.Clamp(visibleArea / requestedArea, 0d, 1d);
        }

        /// <summary>
        /// Returns a square centred on the point that may extend past the image edges, so negative
        /// or overflowing coordinates are possible. A non-positive size means the short side, and
        /// the result is clamped to between 8 and the long side.
        /// </summary>
        private static OpenCvSharp.Rect CenteredWindow(int centerX, int centerY, int windowSize, int width, int height)
        {
            int size = Math.Clamp(windowSize <= 0 ? Math.Min(width, height) : windowSize, 8, Math.Max(width, height));
            int half = size / 2;
            return new OpenCvSharp.Rect(centerX - half, centerY - half, size, size);
        }

        /// <summary>
        /// Computes the picked flag before building the final record.
        /// </summary>
        private static AnnotationCheckSourceRecord BuildSourceRecord(INCELL_Folder folder, RaftInfoS raft)
        {
            return BuildSourceRecord(folder, raft, IsPickedSource(folder, raft));
        }

        private static AnnotationCheckSourceRecord BuildSourceRecord(INCELL_Folder folder, RaftInfoS raft, bool isPicked)
        {
            return new AnnotationCheckSourceRecord(
                folder,
                raft,
                NormalizeAnnotation(raft.ClassLabel),
                raft.ModelName ?? "",
                raft.Note ?? "",
                isPicked);
        }

        /// <summary>
        /// Building a provisional record with isPicked false lets the existing-point lookup run
        /// before the flag is known.
        /// </summary>
        private static bool IsPickedSource(INCELL_Folder folder, RaftInfoS raft)
        {
            // Picked is a semantic property of the resolved crop/object.  Do
            // not use RaftInfoS.Picked as an exact-scope authority: a row
            // refreshed under the current scope may carry a different timepoint
            // or field than the resolved crop.
            return TryResolveExistingPoint(
                BuildSourceRecord(folder, raft, false),
                out ImageCheck_Point? point,
                out XDCE_ImageGroup? well) &&
                point is not null &&
                IsPickedSourcePointOrPhysicalRaft(point, well, raft.RaftID);
        }

        /// <summary>
        /// A point counts as picked if it is picked itself, or if it has a physical raft ID and any
        /// point in the same well with that ID (case-insensitive) is picked.
        /// </summary>
        private static bool IsPickedSourcePointOrPhysicalRaft(
            ImageCheck_Point point,
            XDCE_ImageGroup? well,
            string? raftId)
        {
            // Only a physical raft identity aggregates scope rows that share
            // the same raft and well; one picked point for that raft makes the
            // source identity count as picked.
            if (IsPicked(point))
                return true;

            if (!ImageCheckScopeResolver.IsPhysicalRaftId(raftId) ||
                well?.ImageCheck_PointsList?.Points is null)
            {
                return false;
            }

            foreach (ImageCheck_Point candidate in well.ImageCheck_PointsList.Points)
            {
                if (candidate is not null &&
                    string.Equals(candidate.RaftID, raftId, StringComparison.OrdinalIgnoreCase) &&
                    IsPicked(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves everything a render needs and throws InvalidOperationException when the plate
        /// data or the well is missing; callers must be ready for that.
        /// </summary>
        private RenderRequest BuildRenderRequest(
            int index,
            AnnotationCheckSourceRecord source,
            wvDisplayParams displayParams)
        {
            INCELL_Folder folder = source.Folder;
            RaftInfoS raft = source.Raft;
            if (folder?.XDCE?.Wells is null)
                throw new InvalidOperationException("Plate XDCE is not loaded.");
            if (string.IsNullOrWhiteSpace(raft.WellLabel) || !folder.XDCE.Wells.TryGetValue(raft.WellLabel, out XDCE_ImageGroup? well))
                throw new InvalidOperationException($"Well not found: {raft.WellLabel}");

            ImageCheck_Point point = ResolvePoint(folder, well!, raft);
            // The timepoint is at least 1; an "nr" ID that carries a T value greater than 1 takes
            // precedence over the point's export timepoint.
            int objectTimepoint = Math.Max(1, point.TimePointForExport);
            if (TryParseObjectRaftId(
                point.RaftID,
                out _,
                out _,
                out _,
                out int idTimepoint) &&
                idTimepoint > 1)
            {
                objectTimepoint = idTimepoint;
            }

            XDCE_Image image = ResolveImage(well!, point, displayParams, objectTimepoint);
            CalibrationSnapshot? calibration = ResolveCalibrationSnapshot(well!);
            // The key identifies the plate, well, image file, FOV and time-series position, joined
            // with '|'; each part falls back to an empty string.
            string cacheKey = string.Join(
                "|",
                folder.FullPath ?? folder.PlateID ?? "",
                well!.NameAtLevel ?? "",
                image.FullPath ?? image.FileName ?? "",
                image.FOV.ToString(),
                image.TimeSeriesOrder.ToString());
            return new RenderRequest(index, source, well, calibration, point, image, objectTimepoint, cacheKey);
        }

        /// <summary>
        /// Produces a placeholder record with the message drawn on it. With a preview, the image
        /// travels in PreviewBuffer and the byte field stays empty; without a preview, the
        /// placeholder is encoded into that field.
        /// </summary>
        private static AnnotationCheckRecord CreateFailureRecord(
            AnnotationCheckSourceRecord source,
            int cropSize,
            string message,
            bool includePreview)
        {
            using Mat placeholder = CreatePlaceholder(cropSize, source.OriginalAnnotation, message);
            ImageBuffer? previewBuffer = includePreview ? CreatePreviewBuffer(placeholder) : null;
            byte[] webpBytes = includePreview ? Array.Empty<byte>() : Encode(placeholder, ".bmp");
            return new AnnotationCheckRecord(
                source.Folder,
                source.Raft,
                source.OriginalAnnotation,
                source.ModelName,
                source.Note,
                Array.Empty<byte>(),
                webpBytes,
                message,
                source.IsPicked)
            {
                PreviewBuffer = previewBuffer
            };
        }

        /// <summary>
        /// Finds the point in priority order: saved click geometry, then the raft ID within the
        /// same well and FOV, then a freshly built point list for the raft. It throws when none of
        /// these match.
        /// </summary>
        private static ImageCheck_Point ResolvePoint(
            INCELL_Folder folder,
            XDCE_ImageGroup well,
            RaftInfoS raft)
        {
            // The row's FOV is one-based; -1 means it could not be parsed, and the FOV filters
            // below then accept any field.
            int fovZeroBased = TryParseFovOneBased(raft.FOV, out int oneBasedFov)
                ? Math.Max(0, oneBasedFov - 1)
                : -1;

            if (HasSavedClickPosition(raft))
            {
                ImageCheck_Point? fractionPoint = ResolvePointByFraction(well, raft, fovZeroBased);
                if (fractionPoint is not null)
                    return fractionPoint;
            }

            // A region annotation must resolve to the exact saved geometry.
            // Falling back to ID/FOV ignores SelectedFOV and can capture the
            // next field containing the same raft ID. If no in-scope row has
            // the saved geometry, fail so the apply gate can block.
            if (raft.Region?.IsValid == true)
                throw new InvalidOperationException(
                    "Could not resolve the saved annotation region.");

            // A matching row of the well's points is used before any rebuild, because FromRaft
            // below creates new point objects.
            ImageCheck_Point? point = well.ImageCheck_PointsList?.FromDictionaryRaftID(raft.RaftID)
                .FirstOrDefault(p =>
                    string.Equals(p.Well_Label, raft.WellLabel, StringComparison.OrdinalIgnoreCase) &&
                    (fovZeroBased < 0 || p.FOV == fovZeroBased));
            if (point is not null)
                return point;

            var refreshList = new ImageCheck_PointList();
            // Builds a new list for this raft alone and takes its first point, so the result does
            // not depend on the well's point list.
            ImageCheck_PointList.FromRaft(folder, raft, refreshList, ExportMultiFieldsForSameRaft_ID: true);
            point = refreshList.Points.FirstOrDefault();
            return point ?? throw new InvalidOperationException($"Could not resolve annotation point for {raft.RaftID}.");
        }

        /// <summary>
        /// Filters the well's points by identical region geometry, well label, FOV (when known) and
        /// raft ID. Empty raft IDs match only other empty IDs.
        /// </summary>
        private static ImageCheck_Point? ResolvePointByFraction(
            XDCE_ImageGroup well,
            RaftInfoS raft,
            int fovZeroBased)
        {
            List<ImageCheck_Point>? points = well.ImageCheck_PointsList?.Points;
            if (points is null || points.Count == 0)
                return null;

            bool savedClick = HasSavedClickPosition(raft);

            ImageCheck_Point? best = null;
            double bestDistance = double.MaxValue;
            foreach (ImageCheck_Point candidate in points)
            {
                if (candidate is null)
                    continue;
                if (!ImageCheckRegion.SameGeometry(candidate.Region, raft.Region))
                    continue;
                if (!string.Equals(candidate.Well_Label, raft.WellLabel, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (fovZeroBased >= 0 && candidate.FOV != fovZeroBased)
                    continue;
                if (!string.IsNullOrWhiteSpace(raft.RaftID)
                    ? !string.Equals(candidate.RaftID, raft.RaftID, StringComparison.OrdinalIgnoreCase)
                    : !string.IsNullOrWhiteSpace(candidate.RaftID))
                {
                    continue;
                }

                // Without a saved click, the first candidate that passes the filters is returned.
                if (!savedClick)
                    return candidate;

                double dx = candidate.PixelX_Fraction - raft.PixelX_Fraction;
                double dy = candidate.PixelY_Fraction - raft.PixelY_Fraction;
                // With a valid region, fractions must match within 1e-5 on each axis; otherwise
                // the closest candidate by squared distance wins, and ties keep the earlier one.
                if (raft.Region?.IsValid == true &&
                    (Math.Abs(dx) >= 1e-5 || Math.Abs(dy) >= 1e-5))
                {
                    continue;
                }
                double distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Takes the channel from the first active display parameter, defaulting to 0.
        /// </summary>
        private static XDCE_Image ResolveImage(
            XDCE_ImageGroup well,
            ImageCheck_Point point,
            wvDisplayParams displayParams,
            int timepoint = 1)
        {
            int desiredChannel = displayParams?.Actives?.FirstOrDefault()?.wvIdx ?? 0;
            // Fallback order: desired channel at the timepoint, channel 0 at the timepoint, any
            // image at that FOV and timepoint, then the same three at timepoint 1 (the last
            // ignoring time). Throws if nothing matches.
            XDCE_Image? image = well.GetField(point.FOV, (short)desiredChannel, timepoint)
                ?? well.GetField(point.FOV, 0, timepoint)
                ?? well.Images?.FirstOrDefault(i => i.FOV == point.FOV && i.TimeSeriesOrder == timepoint)
                ?? well.GetField(point.FOV, (short)desiredChannel, 1)
                ?? well.GetField(point.FOV, 0, 1)
                ?? well.Images?.FirstOrDefault(i => i.FOV == point.FOV);

            // The message reports the FOV one-based, to match the row numbering.
            return image ?? throw new InvalidOperationException($"Could not find source image for FOV {point.FOV + 1}.");
        }

        /// <summary>
        /// Calibration lookup by plate micrometres is tried first and needs non-zero plate
        /// coordinates; after that, the image's raft table is searched by raft ID.
        /// </summary>
        private static bool TryResolveRaftGeometry(
            XDCE_ImageGroup well,
            XDCE_Image image,
            ImageCheck_Point point,
            CalibrationSnapshot? calibration,
            out ReturnRaft? raft)
        {
            raft = null;

            if (calibration?.Calibration is not null &&
                (point.Plate_Xum != 0 || point.Plate_Yum != 0))
            {
                ReturnRaft? calibrated;
                // The snapshot can be shared through the cache by concurrent renders, so raft
                // lookups on one calibration are serialized on its SyncRoot.
                lock (calibration.SyncRoot)
                {
                    calibrated = calibration.Calibration.FindRaftID_RR(point.Plate_Xum, point.Plate_Yum);
                }
                if (calibrated is not null)
                {
                    raft = calibrated;
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(point.RaftID))
            {
                try
                {
                    // An empty raft table on the image triggers a refresh of the parent well's
                    // rafts before the lookup.
                    if (image.Rafts is null || image.Rafts.Count == 0)
                        ((XDCE_ImageGroup?)image.Parent)?.Refresh_Wells_Rafts(21);

                    if (image.Rafts is not null &&
                        image.Rafts.TryGetValue(point.RaftID, out xI_RaftInfo? raftInfo) &&
                        raftInfo.RR is not null)
                    {
                        raft = raftInfo.RR;
                        return true;
                    }
                }
                catch
                {
                    raft = null;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the well has no calibration file. Otherwise it returns a cached
        /// snapshot if the file length and last write time still match, or parses the file again.
        /// </summary>
        private CalibrationSnapshot? ResolveCalibrationSnapshot(XDCE_ImageGroup well)
        {
            string? calibrationPath = GetCalibrationPath(well);
            if (string.IsNullOrWhiteSpace(calibrationPath) || !File.Exists(calibrationPath))
                return null;

            var file = new FileInfo(calibrationPath);
            // The lock covers only the cache read and write; parsing happens outside it, so
            // concurrent callers may each parse, and the later store replaces the earlier entry.
            lock (_calibrationCacheLock)
            {
                if (_calibrationCache.TryGetValue(calibrationPath, out CachedCalibrationSnapshot? cached) &&
                    cached.Length == file.Length &&
                    cached.LastWriteUtc == file.LastWriteTimeUtc)
                {
                    return cached.Snapshot;
                }
            }

            CalibrationRafts parsed = LoadCalibrationFromMemory(calibrationPath);
            // Each snapshot gets its own lock object, used by TryResolveRaftGeometry.
            var snapshot = new CalibrationSnapshot(parsed, new object());
            lock (_calibrationCacheLock)
            {
                _calibrationCache[calibrationPath] = new CachedCalibrationSnapshot(
                    calibrationPath,
                    file.Length,
                    file.LastWriteTimeUtc,
                    snapshot);
            }

            // The parsed calibration is also stored on the well, but only on this parse path, not
            // on a cache hit.
            well.CalibrationRaftSettings = parsed;
            return snapshot;
        }

        /// <summary>
        /// Returns null when the parent folder path or the well name is missing.
        /// </summary>
        private static string? GetCalibrationPath(XDCE_ImageGroup well)
        {
            string? folder = well?.ParentFolder?.FullPath;
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(well?.NameAtLevel))
                return null;
            return Path.Combine(folder, CalibrationRafts.CalibrationNameConstruct(well.NameAtLevel));
        }

        /// <summary>
        /// Parses the calibration XML from an in-memory copy, so the file handle is released before
        /// deserializing.
        /// </summary>
        private static CalibrationRafts LoadCalibrationFromMemory(string calibrationPath)
        {
            byte[] xmlBytes = ReadAllBytesShared(calibrationPath);

            var serializer = new XmlSerializer(typeof(CalibrationRafts));
            using var stream = new MemoryStream(xmlBytes, writable: false);
            var rafts = (CalibrationRafts)serializer.Deserialize(stream)!;
            // Raises any earlier calibration date to a fixed minimum date.
            if (rafts.DateCalibrated < new DateTime(2019, 8, 15))
                rafts.DateCalibrated = new DateTime(2019, 8, 15);

            // When only three corners are present, the fourth is extrapolated from them and the
            // version label is updated to match.
            if (rafts.LowerRight is null && rafts.UpperLeft is not null)
            {
                rafts.LowerRight = CalibrationRafts.ExtrapolateFourthRaft(rafts.LowerLeft, rafts.UpperLeft, rafts.UpperRight);
                rafts.CalibrationVersion = "3-Point 01";
            }

            // The known rafts are linked back to the calibration that owns them.
            foreach (KnownRaft kr in rafts.KnownRafts)
                kr.Parent = rafts;

            return rafts;
        }

        /// <summary>
        /// Reads the whole file and retries up to 4 attempts on IO or access errors, sleeping 35,
        /// 70 and then 105 ms; a failure on the fourth attempt propagates.
        /// </summary>
        private static byte[] ReadAllBytesShared(string path)
        {
            const int attempts = 4;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Another FIVE-family process may legitimately replace the
                    // XML at the same time. Allow shared writes/deletes, retain
                    // read sharing, and retry rather than presenting a transient
                    // swap as a hard export failure.
                    using var source = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete,
                        bufferSize: 64 * 1024,
                        FileOptions.SequentialScan);
                    // The buffer is sized from the length at open time; a shorter read ends in
                    // EndOfStreamException, which is an IOException and so is retried as well.
                    var buffer = new byte[source.Length];
                    int offset = 0;
                    while (offset < buffer.Length)
                    {
                        int read = source.Read(buffer, offset, buffer.Length - offset);
                        if (read == 0)
                            throw new EndOfStreamException(
                                "Calibration XML changed while it was being read.");
                        offset += read;
                    }
                    return buffer;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(35 * attempt);
                }
                catch (UnauthorizedAccessException) when (attempt < attempts)
                {
                    Thread.Sleep(35 * attempt);
                }
            }
        }

        /// <summary>
        /// Returns a square the size of the raft's shorter side, centred on the raft. It returns
        /// the default empty Rect for tiny rafts or rafts whose short-to-long ratio is under 0.40.
        /// </summary>
        private static OpenCvSharp.Rect BuildSquareCrop(RectangleF raftRect)
        {
            float size = Math.Min(raftRect.Width, raftRect.Height);
            if (float.IsNaN(size) || size <= 1f)
                return default;
            // For example, a 100×200 raft has a ratio of 0.5 and gets a 100×100 square; a 50×200
            // raft has a ratio of 0.25 and is rejected.
            if (size / Math.Max(1f, Math.Max(raftRect.Width, raftRect.Height)) < 0.40f)
                return default;

            float centerX = raftRect.Left + raftRect.Width / 2f;
            float centerY = raftRect.Top + raftRect.Height / 2f;
            float leftF = centerX - size / 2f;
            float topF = centerY - size / 2f;
            int left = (int)MathF.Floor(leftF);
            int top = (int)MathF.Floor(topF);
            int right = Math.Max(left + 1, (int)MathF.Ceiling(leftF + size));
            int bottom = Math.Max(top + 1, (int)MathF.Ceiling(topF + size));
            return new OpenCvSharp.Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Expands the float bounds outward to whole pixels, with at least 1 pixel on each axis;
        /// bounds of 1 pixel or less return the default Rect.
        /// </summary>
        private static OpenCvSharp.Rect BuildBoundingCrop(RectangleF raftRect)
        {
            if (float.IsNaN(raftRect.Width) || float.IsNaN(raftRect.Height) ||
                raftRect.Width <= 1f || raftRect.Height <= 1f)
            {
                return default;
            }

            int left = (int)MathF.Floor(raftRect.Left);
            int top = (int)MathF.Floor(raftRect.Top);
            int right = Math.Max(left + 1, (int)MathF.Ceiling(raftRect.Right));
            int bottom = Math.Max(top + 1, (int)MathF.Ceiling(raftRect.Bottom));
            return new OpenCvSharp.Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Snaps any angle, including negative ones, to the nearest quarter turn. For example, -90
        /// becomes 270, and 100 becomes 90.
        /// </summary>
        private static int NormalizeRotationDegrees(int degrees)
        {
            int normalized = ((degrees % 360) + 360) % 360;
            return normalized < 45 || normalized >= 315 ? 0 :
                   normalized < 135 ? 90 :
                   normalized < 225 ? 180 : 270;
        }

        /// <summary>
        /// Returns the same Mat when no rotation is needed. Otherwise it disposes the source and
        /// returns a new Mat, so callers must use only the returned instance.
        /// </summary>
        private static Mat RotateIfNeeded(Mat source, int rotationDegrees)
        {
            rotationDegrees = NormalizeRotationDegrees(rotationDegrees);
            if (rotationDegrees == 0)
                return source;

            var rotated = new Mat();
            RotateFlags flags = rotationDegrees switch
            {
                90 => RotateFlags.Rotate90Clockwise,
                180 => RotateFlags.Rotate180,
                270 => RotateFlags.Rotate90Counterclockwise,
                _ => RotateFlags.Rotate180
            };
            Cv2.Rotate(source, rotated, flags);
            source.Dispose();
            return rotated;
        }

        /// <summary>
        /// Parses an ID of the form nr&lt;x&gt;,&lt;y&gt;,&lt;size&gt;[,T&lt;n&gt;],
        /// case-insensitive on the prefix. For example, "nr120,340,64,T3" gives centre (120, 340),
        /// size 64 and timepoint 3.
        /// </summary>
        private static bool TryParseObjectRaftId(
            string? raftId,
            out int centerX,
            out int centerY,
            out int cropSize,
            out int timepoint)
        {
            centerX = 0;
            centerY = 0;
            cropSize = 0;
            timepoint = 1;

            if (string.IsNullOrWhiteSpace(raftId) ||
                !raftId.StartsWith("nr", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Empty entries are dropped and entries are trimmed, so stray spaces or doubled commas
            // do not break parsing.
            string[] parts = raftId[2..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 3 ||
                !int.TryParse(parts[0], out centerX) ||
                !int.TryParse(parts[1], out centerY) ||
                !int.TryParse(parts[2], out cropSize))
            {
                return false;
            }

            // Extra fields are ignored unless they are "T" followed by a positive integer; the
            // first such field wins, and the timepoint defaults to 1.
            foreach (string extra in parts.Skip(3))
            {
                if (extra.Length > 1 &&
                    extra[0] == 'T' &&
                    int.TryParse(extra[1..], out int parsedTimepoint) &&
                    parsedTimepoint > 0)
                {
                    timepoint = parsedTimepoint;
                    break;
                }
            }

            return true;
        }
    }
}
