/*
 * Loads spot data for a plate folder from one of two sources and turns it into rectangle draw
 * commands for a main view and a zoom view. The first source is tab-separated SegSpots tables
 * found under the folder's Seg run directories. The second is per-well JSON spot-region files
 * holding run-length shapes, and these are preferred when one can be loaded. Both are indexed by a
 * normalised "WELL|fov|timepoint" key, and each is kept with its source path and last-write time
 * so an unchanged file is not parsed again. Spot-grid and spot-pixel geometry is computed on
 * background tasks: the first request for a cache key returns an empty list, and overlayPrepared
 * fires when the result is cached so the caller can ask again. Region rectangles are built
 * synchronously and cached, and reloading a source clears the caches that depend on it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using FIVE.Geometry;
using FIVE.VelveRia;
using FIVE.RaftCal.Primitives;
using DORNEVIA.Seg;
using OpenCvSharp;

namespace FiveAvalonia.Services;

/// <summary>
/// Loads SegSpots rows and spot-region files and builds overlay commands:
/// - grey 55 px rectangles for spot-grid overlap detection
/// - yellow fixed pixels for SegSpots rows, or per-spot-name coloured rectangles from spot-region run shapes
/// </summary>
public sealed class SpotOverlayService
{
    /// <summary>
    /// Grey, fully opaque stroke used for the unfilled 55-unit spot-grid squares.
    /// </summary>
    private static readonly ColorRgba SpotGridStroke = new(105, 105, 105, 255);
    /// <summary>
    /// Yellow fill at alpha 240, shared by the 1-unit and 2-unit spot-pixel squares in the main and
    /// zoom views.
    /// </summary>
    private static readonly ColorRgba SpotPixelFill = new(255, 255, 0, 240);
    /// <summary>
    /// Side length of each spot-grid square in surface units, also used as the margin by which a
    /// spot centre may lie outside the surface and still produce a candidate square.
    /// </summary>
    private const float SpotGridRectSize = 55f;
    /// <summary>
    /// Square size for spots whose recorded area is above 0 and below 4 pixels; see
    /// SpotGridSpotPixelRectSize.
    /// </summary>
    private const float SpotPixelSmallRectSize = 1f;
    /// <summary>
    /// Square size for every other spot, including rows with no SPOT AREA PIXELS value, where the
    /// area reads as 0.
    /// </summary>
    private const float SpotPixelDefaultRectSize = 2f;
    /// <summary>
    /// Extra linear scale applied to spot rectangles rendered in zoom view.
    /// This widens separation between adjacent/near-adjacent spot rectangles.
    /// </summary>
    private const float ZoomSpotPixelSizeMultiplier = 1.5f;
    /// <summary>
    /// With 55-unit squares this gives a minimum overlap of 55 * 55 * 0.5 = 1512.5 square units
    /// before two squares join one cluster.
    /// </summary>
    private const float SpotGridOverlapFraction = 0.5f;

    /// <summary>
    /// Spot-grid points grouped by SpotGridFieldKey; null means no SegSpots file is loaded, while
    /// an empty dictionary never gets stored because loads with no rows are rejected.
    /// </summary>
    private Dictionary<string, List<SpotGridPoint>>? _spotGridPointsByField;
    private string _spotGridSourcePath = "";
    private DateTime _spotGridSourceWriteUtc;
    /// <summary>
    /// Field key that last resolved to spots; while it matches the displayed image,
    /// TryGetSpotGridSpots skips searching other SegSpots files.
    /// </summary>
    private string _spotGridResolvedImageKey = "";
    /// <summary>
    /// Finished grid top-left arrays per draw cache key; an empty array means the work ran and
    /// nothing is visible, which differs from a missing key (not computed yet).
    /// </summary>
    private readonly ConcurrentDictionary<string, Point2f[]> _spotGridDrawTopLeftCache = new();
    /// <summary>
    /// Keys whose background task is running, used as a set so each key has at most one task in
    /// flight; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _spotGridDrawTopLeftPending = new();
    private int _spotGridPointCount;

    /// <summary>
    /// Spot-region fields by the same normalised field key, replaced as a whole whenever another
    /// region file is loaded.
    /// </summary>
    private Dictionary<string, SpotRegionField>? _spotRegionFieldsByField;
    private string _spotRegionSourcePath = "";
    private DateTime _spotRegionSourceWriteUtc;
    private string _spotRegionResolvedImageKey = "";
    private int _spotRegionSpotCount;
    /// <summary>
    /// Small and default spot-pixel top-lefts per key; the main view and the zoom view share
    /// entries when their source sizes match.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpotPixelTopLeftBatches> _spotPixelDrawTopLeftCache = new();
    private readonly ConcurrentDictionary<string, byte> _spotPixelDrawTopLeftPending = new();
    /// <summary>
    /// Coloured region rectangles per key, filled synchronously on first use; the key includes the
    /// region file path and write time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpotRegionColoredBatch[]> _spotRegionPixelDrawRectCache = new();

    public string SpotGridSourcePath => _spotGridSourcePath;
    public int SpotGridPointCount => _spotGridPointCount;
    public string SpotRegionSourcePath => _spotRegionSourcePath;
    public int SpotRegionSpotCount => _spotRegionSpotCount;

    /// <summary>
    /// Counts rows per SPOT NAME value in the newest SegSpots file, case-insensitively; returns an
    /// empty map when no file exists, and any counts gathered before a read error are kept because
    /// the error is only traced.
    /// </summary>
    public IReadOnlyDictionary<string, int> LoadLatestSpotCategoryCounts(INCELL_Folder folder)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var spotFile = FindLatestSegSpotsFile(folder);
        if (string.IsNullOrWhiteSpace(spotFile))
        {
            return counts;
        }

        try
        {
            LoadSpotCategoryCountsFromSegSpots(folder, spotFile, counts);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SpotGrid] Spot category count load failed: {ex.Message}");
        }

        return counts;
    }

    /// <summary>
    /// Forgets both sources and clears all five caches, so the next Ensure or Build call reads the
    /// files from disk again.
    /// </summary>
    public void InvalidateLoadedSources()
    {
        _spotGridPointsByField = null;
        _spotGridSourcePath = "";
        _spotGridResolvedImageKey = "";
        _spotGridSourceWriteUtc = default;
        _spotGridPointCount = 0;
        _spotRegionFieldsByField = null;
        _spotRegionSourcePath = "";
        _spotRegionResolvedImageKey = "";
        _spotRegionSourceWriteUtc = default;
        _spotRegionSpotCount = 0;
        _spotGridDrawTopLeftCache.Clear();
        _spotGridDrawTopLeftPending.Clear();
        _spotPixelDrawTopLeftCache.Clear();
        _spotPixelDrawTopLeftPending.Clear();
        _spotRegionPixelDrawRectCache.Clear();
    }

    /// <summary>
    /// Returns true when the newest SegSpots file is loaded with at least one field; it does not
    /// check whether the displayed image has rows, which TryGetSpotGridSpots resolves afterwards.
    /// </summary>
    public bool EnsureSpotGridLoaded(
        INCELL_Folder folder,
        Action<string>? reportStatus = null,
        Action<string>? appendOutput = null)
    {
        var spotFile = FindLatestSegSpotsFile(folder);
        if (string.IsNullOrWhiteSpace(spotFile))
        {
            reportStatus?.Invoke("SpotGrid: no SegSpots file found.");
            return false;
        }

        // The newest file is taken as unchanged only when both its path and its last-write time
        // match what was loaded; a rewrite in place forces a reparse.
        var spotFileWriteUtc = File.GetLastWriteTimeUtc(spotFile);
        if (_spotGridPointsByField is not null &&
            string.Equals(_spotGridSourcePath, spotFile, StringComparison.OrdinalIgnoreCase) &&
            _spotGridSourceWriteUtc == spotFileWriteUtc)
        {
            return _spotGridPointsByField.Count > 0;
        }

        try
        {
            // A full parse of the file; only a result with rows replaces the current data, so an
            // empty or failed parse leaves the previous points and caches in place.
            var spotCount = LoadSpotGridFile(folder, spotFile, out var pointsByField);
            if (spotCount <= 0 || pointsByField.Count == 0)
            {
                reportStatus?.Invoke($"SpotGrid: no usable rows in {Path.GetFileName(spotFile)}.");
                return false;
            }

            SetSpotGridData(spotFile, spotCount, pointsByField, appendOutput);
            return true;
        }
        catch (Exception ex)
        {
            reportStatus?.Invoke("SpotGrid load failed.");
            System.Diagnostics.Trace.WriteLine($"[SpotGrid] {ex}");
            return false;
        }
    }

    /// <summary>
    /// Region files are tried first, through visible images, then the selected well, then any well;
    /// SegSpots data is loaded only when none of those gives a usable region file.
    /// </summary>
    public bool EnsureSpotPixelSourceLoaded(
        INCELL_Folder folder,
        string? selectedWell,
        IEnumerable<XDCE_Image> visibleImages,
        Action<string>? reportStatus = null,
        Action<string>? appendOutput = null)
    {
        if (TryEnsureAnySpotRegionLoaded(folder, selectedWell, visibleImages, appendOutput))
        {
            return true;
        }

        return EnsureSpotGridLoaded(folder, reportStatus, appendOutput);
    }

    /// <summary>
    /// The first call for an image and surface size queues background clustering and returns
    /// nothing; after overlayPrepared fires, a repeat call finds the cached top-lefts and returns
    /// one stroked batch of 55-unit squares.
    /// </summary>
    public IReadOnlyList<DrawCommand> BuildSpotGridCommands(
        INCELL_Folder folder,
        XDCE_Image? image,
        FIVE.Geometry.Size imageSize,
        Action? overlayPrepared,
        Action<string>? reportStatus = null,
        Action<string>? appendOutput = null)
    {
        if (image is null || !TryGetSpotGridSpots(folder, image, reportStatus, appendOutput, out var spots) || spots is null || spots.Count == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        // The image's pixel size and micron-per-pixel scale drive the projection of spot
        // coordinates onto the surface.
        GetImageGeometry(image, out var imageWidth, out var imageHeight, out var hasPlateScale, out var pixelWidth, out var pixelHeight);
        var minOverlapArea = SpotGridRectSize * SpotGridRectSize * SpotGridOverlapFraction;
        // Clamping to 1 keeps later divisions finite and the cache key well formed when the
        // surface size is zero.
        var surfaceWidth = MathF.Max(1f, (float)imageSize.Width);
        var surfaceHeight = MathF.Max(1f, (float)imageSize.Height);
        // The key holds the field, both sizes and the source write time, so a resize or a reload
        // gets new geometry instead of stale positions.
        var cacheKey = SpotGridDrawCacheKey(image, surfaceWidth, surfaceHeight, imageWidth, imageHeight);
        if (!_spotGridDrawTopLeftCache.TryGetValue(cacheKey, out var drawTopLefts))
        {
            QueueSpotGridDrawTopLefts(
                cacheKey,
                spots,
                surfaceWidth,
                surfaceHeight,
                imageWidth,
                imageHeight,
                hasPlateScale,
                pixelWidth,
                pixelHeight,
                image.PlateX_um,
                image.PlateY_um,
                minOverlapArea,
                overlayPrepared);
            return Array.Empty<DrawCommand>();
        }

        // A cached empty array means every spot fell off the surface, so nothing is drawn and
        // nothing is queued again.
        if (drawTopLefts.Length == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        return new DrawCommand[]
        {
            new DrawRectangleBatch(drawTopLefts, SpotGridRectSize, SpotGridRectSize, null, SpotGridStroke, ZoomSpotPixelSizeMultiplier)
        };
    }

    /// <summary>
    /// Uses the spot-region field when one resolves for the image; otherwise it falls back to
    /// SegSpots rows, drawn as yellow 1- or 2-unit squares through the same queue-then-return-empty
    /// pattern as the grid.
    /// </summary>
    public IReadOnlyList<DrawCommand> BuildSpotPixelCommands(
        INCELL_Folder folder,
        XDCE_Image? image,
        FIVE.Geometry.Size imageSize,
        Action? overlayPrepared,
        Action<string>? reportStatus = null,
        Action<string>? appendOutput = null)
    {
        if (image is not null &&
            TryGetSpotRegionField(folder, image, appendOutput, out var spotRegionField) &&
            spotRegionField is not null)
        {
            return BuildSpotRegionPixelCommands(image, imageSize, spotRegionField, overlayPrepared);
        }

        if (image is null ||
            !TryGetSpotGridSpots(folder, image, reportStatus, appendOutput, out var spots) ||
            spots is null ||
            spots.Count == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        GetImageGeometry(image, out var imageWidth, out var imageHeight, out var hasPlateScale, out var pixelWidth, out var pixelHeight);
        var surfaceWidth = MathF.Max(1f, (float)imageSize.Width);
        var surfaceHeight = MathF.Max(1f, (float)imageSize.Height);
        // The "|pixels" suffix marks pixel-batch keys; BuildZoomSpotPixelCommands forms the same
        // key from the source buffer size, so both views reuse one entry when the sizes agree.
        var cacheKey = SpotGridDrawCacheKey(image, surfaceWidth, surfaceHeight, imageWidth, imageHeight) + "|pixels";
        if (!_spotPixelDrawTopLeftCache.TryGetValue(cacheKey, out var pixelBatches))
        {
            QueueSpotPixelDrawTopLefts(
                cacheKey,
                spots,
                surfaceWidth,
                surfaceHeight,
                imageWidth,
                imageHeight,
                hasPlateScale,
                pixelWidth,
                pixelHeight,
                image.PlateX_um,
                image.PlateY_um,
                overlayPrepared);
            return Array.Empty<DrawCommand>();
        }

        if (pixelBatches.SmallTopLefts.Length == 0 && pixelBatches.DefaultTopLefts.Length == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        // The default-size batch goes into the list before the small batch, and a batch is left
        // out when it has no points.
        var commands = new List<DrawCommand>(2);
        if (pixelBatches.DefaultTopLefts.Length > 0)
        {
            commands.Add(new DrawRectangleBatch(pixelBatches.DefaultTopLefts, SpotPixelDefaultRectSize, SpotPixelDefaultRectSize, SpotPixelFill, null));
        }
        if (pixelBatches.SmallTopLefts.Length > 0)
        {
            commands.Add(new DrawRectangleBatch(pixelBatches.SmallTopLefts, SpotPixelSmallRectSize, SpotPixelSmallRectSize, SpotPixelFill, null));
        }
        return commands;
    }

    /// <summary>
    /// Projects spot markers into a zoom window whose top-left sits at (sourceLeft, sourceTop) in
    /// source pixels, with each source pixel spanning zoomScale output units; SegSpots data is only
    /// read from what is already loaded here and never loaded from disk.
    /// </summary>
    public IReadOnlyList<DrawCommand> BuildZoomSpotPixelCommands(
        INCELL_Folder folder,
        XDCE_Image? image,
        ImageBuffer sourceBuffer,
        int sourceLeft,
        int sourceTop,
        int zoomWidth,
        int zoomHeight,
        Action? overlayPrepared,
        double zoomScale = 1.0)
    {
        // Example: a requested scale of 20 becomes 16 and 0.05 becomes 0.1, which bounds the
        // marker sizes computed below.
        var clampedZoomScale = (float)Math.Clamp(zoomScale, 0.1, 16.0);
        // A null output callback keeps zoom-triggered region loads out of the output log; a null
        // image makes this lookup return false.
        if (TryGetSpotRegionField(folder, image, null, out var spotRegionField) && spotRegionField is not null)
        {
            return BuildZoomSpotRegionPixelCommands(
                image,
                sourceBuffer,
                sourceLeft,
                sourceTop,
                zoomWidth,
                zoomHeight,
                spotRegionField,
                overlayPrepared,
                clampedZoomScale);
        }

        // This lookup also fails for a null image, so the image is non-null from here on, which
        // the null-forgiving uses below rely on.
        if (!TryGetCachedSpotGridSpots(image, out var spots) || spots is null || spots.Count == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        GetImageGeometry(image!, out var imageWidth, out var imageHeight, out var hasPlateScale, out var pixelWidth, out var pixelHeight);
        // Geometry is computed at source-buffer resolution, so the cached points are in source
        // pixels and only the projection below depends on the zoom.
        var sourceSurfaceWidth = MathF.Max(1f, sourceBuffer.Width);
        var sourceSurfaceHeight = MathF.Max(1f, sourceBuffer.Height);
        var cacheKey = SpotGridDrawCacheKey(image, sourceSurfaceWidth, sourceSurfaceHeight, imageWidth, imageHeight) + "|pixels";
        if (!_spotPixelDrawTopLeftCache.TryGetValue(cacheKey, out var pixelBatches))
        {
            QueueSpotPixelDrawTopLefts(
                cacheKey,
                spots,
                sourceSurfaceWidth,
                sourceSurfaceHeight,
                imageWidth,
                imageHeight,
                hasPlateScale,
                pixelWidth,
                pixelHeight,
                image!.PlateX_um,
                image.PlateY_um,
                overlayPrepared);
            return Array.Empty<DrawCommand>();
        }

        var commands = new List<DrawCommand>(2);
        // Example: at scale 4 the square is 2 * 4 * 1.5 = 12 units; at scale 0.1 it would be 0.3
        // and is raised to 1.
        var defaultSize = MathF.Max(1f, SpotPixelDefaultRectSize * clampedZoomScale * ZoomSpotPixelSizeMultiplier);
        // The cached points are floored source-pixel positions; each one is treated as a centre,
        // shifted by the window origin, scaled, and centred in a square of the zoomed size.
        var defaultZoomTopLefts = ProjectSpotPixelCentersToZoom(
            pixelBatches.DefaultTopLefts,
            sourceLeft,
            sourceTop,
            zoomWidth,
            zoomHeight,
            clampedZoomScale,
            defaultSize,
            defaultSize);
        if (defaultZoomTopLefts.Length > 0)
        {
            commands.Add(new DrawRectangleBatch(defaultZoomTopLefts, defaultSize, defaultSize, SpotPixelFill, null));
        }

        // Example: at scale 4 the small square is 1 * 4 * 1.5 = 6 units, half the default one, so
        // the two sizes stay apart at every zoom.
        var smallSize = MathF.Max(1f, SpotPixelSmallRectSize * clampedZoomScale * ZoomSpotPixelSizeMultiplier);
        var smallZoomTopLefts = ProjectSpotPixelCentersToZoom(
            pixelBatches.SmallTopLefts,
            sourceLeft,
            sourceTop,
            zoomWidth,
            zoomHeight,
            clampedZoomScale,
            smallSize,
            smallSize);
        if (smallZoomTopLefts.Length > 0)
        {
            commands.Add(new DrawRectangleBatch(smallZoomTopLefts, smallSize, smallSize, SpotPixelFill, null));
        }

        return commands;
    }

    /// <summary>
    /// Region rectangles are built on the calling thread on first use for a key and then reused;
    /// each name-coloured batch becomes one filled rectangle list with no stroke.
    /// </summary>
    private IReadOnlyList<DrawCommand> BuildSpotRegionPixelCommands(
        XDCE_Image image,
        FIVE.Geometry.Size imageSize,
        SpotRegionField field,
        Action? overlayPrepared)
    {
        if (image is null || field?.Spots is null || field.Spots.Count == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        var surfaceWidth = MathF.Max(1f, (float)imageSize.Width);
        var surfaceHeight = MathF.Max(1f, (float)imageSize.Height);
        // When the region file gives no image dimensions, the surface size stands in, so run
        // coordinates map onto the surface at a field-to-surface scale of 1.
        var fieldWidth = field.ImageWidthPixels > 0 ? field.ImageWidthPixels : surfaceWidth;
        var fieldHeight = field.ImageHeightPixels > 0 ? field.ImageHeightPixels : surfaceHeight;
        var cacheKey = SpotRegionDrawCacheKey(image, surfaceWidth, surfaceHeight, fieldWidth, fieldHeight);
        if (!_spotRegionPixelDrawRectCache.TryGetValue(cacheKey, out var batches))
        {
            batches = SpotRegionBuildColoredPixelBatches(field, surfaceWidth, surfaceHeight, fieldWidth, fieldHeight);
            _spotRegionPixelDrawRectCache[cacheKey] = batches;
        }

        if (batches.Length == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        var commands = new List<DrawCommand>(batches.Length);
        foreach (var batch in batches)
        {
            if (batch.Rects.Length == 0)
            {
                continue;
            }
            commands.Add(new DrawRectangleList(batch.Rects, batch.Color, null, 0f));
        }
        return commands;
    }

    /// <summary>
    /// Builds the region rectangles at source-buffer resolution, sharing the cache with the main
    /// view when sizes match, then clips and scales each colour batch to the zoom window.
    /// </summary>
    private IReadOnlyList<DrawCommand> BuildZoomSpotRegionPixelCommands(
        XDCE_Image? image,
        ImageBuffer sourceBuffer,
        int sourceLeft,
        int sourceTop,
        int zoomWidth,
        int zoomHeight,
        SpotRegionField field,
        Action? overlayPrepared,
        float zoomScale)
    {
        if (field?.Spots is null || field.Spots.Count == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        var sourceSurfaceWidth = MathF.Max(1f, sourceBuffer.Width);
        var sourceSurfaceHeight = MathF.Max(1f, sourceBuffer.Height);
        var fieldWidth = field.ImageWidthPixels > 0 ? field.ImageWidthPixels : sourceSurfaceWidth;
        var fieldHeight = field.ImageHeightPixels > 0 ? field.ImageHeightPixels : sourceSurfaceHeight;
        var cacheKey = SpotRegionDrawCacheKey(image, sourceSurfaceWidth, sourceSurfaceHeight, fieldWidth, fieldHeight);
        if (!_spotRegionPixelDrawRectCache.TryGetValue(cacheKey, out var batches))
        {
            batches = SpotRegionBuildColoredPixelBatches(field, sourceSurfaceWidth, sourceSurfaceHeight, fieldWidth, fieldHeight);
            _spotRegionPixelDrawRectCache[cacheKey] = batches;
        }

        if (batches.Length == 0)
        {
            return Array.Empty<DrawCommand>();
        }

        var commands = new List<DrawCommand>(batches.Length);
        foreach (var batch in batches)
        {
            // Batches whose rectangles all lie outside the zoom window come back empty and are
            // skipped, so no empty command is emitted.
            var clipped = ClipRectsToZoom(batch.Rects, sourceLeft, sourceTop, zoomWidth, zoomHeight, zoomScale);
            if (clipped.Length == 0)
            {
                continue;
            }

            commands.Add(new DrawRectangleList(clipped, batch.Color, null, 0f));
        }
        return commands;
    }

    /// <summary>
    /// Stops at the first region file that loads with spots; a file found through the selected well
    /// or another well may not cover the displayed image, in which case TryGetSpotRegionField later
    /// finds no field for it.
    /// </summary>
    private bool TryEnsureAnySpotRegionLoaded(
        INCELL_Folder folder,
        string? selectedWell,
        IEnumerable<XDCE_Image> visibleImages,
        Action<string>? appendOutput)
    {
        foreach (var image in visibleImages ?? Enumerable.Empty<XDCE_Image>())
        {
            if (image is null)
            {
                continue;
            }
            if (EnsureSpotRegionsLoadedForImage(folder, image, appendOutput))
            {
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(selectedWell) &&
            folder?.XDCE?.Wells is not null &&
            TryFindWellGroup(folder, selectedWell, out var wellGroup) &&
            TryLoadSpotRegionFileForWell(wellGroup, folder, appendOutput))
        {
            return true;
        }

        if (folder?.XDCE?.Wells is not null)
        {
            foreach (var group in folder.XDCE.Wells.Values)
            {
                if (TryLoadSpotRegionFileForWell(group, folder, appendOutput))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Tries the label as an exact dictionary key first, then compares normalised labels; for
    /// example "a-01" and "A1" both normalise to "A1" and therefore match.
    /// </summary>
    private static bool TryFindWellGroup(INCELL_Folder folder, string wellLabel, out XDCE_ImageGroup? wellGroup)
    {
        wellGroup = null;
        if (folder?.XDCE?.Wells is null || string.IsNullOrWhiteSpace(wellLabel))
        {
            return false;
        }

        if (folder.XDCE.Wells.TryGetValue(wellLabel, out wellGroup))
        {
            return true;
        }

        var normalized = SpotGridNormalizeWellLabel(wellLabel);
        foreach (var pair in folder.XDCE.Wells)
        {
            if (string.Equals(SpotGridNormalizeWellLabel(pair.Key), normalized, StringComparison.OrdinalIgnoreCase))
            {
                wellGroup = pair.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The path comes from the well group's latest seg-run region file; a missing file gets through
    /// here and is rejected by LoadSpotRegionFile, which returns 0 for a path that does not exist.
    /// </summary>
    private bool TryLoadSpotRegionFileForWell(
        XDCE_ImageGroup? wellGroup,
        INCELL_Folder folder,
        Action<string>? appendOutput)
    {
        var spotFile = wellGroup?.LatestSegRunSpotRegionFilePath();
        return !string.IsNullOrWhiteSpace(spotFile) && TryLoadSpotRegionFile(folder, spotFile, appendOutput);
    }

    /// <summary>
    /// Loads the region file for the image's own well unless the same path with the same write time
    /// is already loaded, in which case the result only reflects whether that data has any fields.
    /// </summary>
    private bool EnsureSpotRegionsLoadedForImage(
        INCELL_Folder folder,
        XDCE_Image? image,
        Action<string>? appendOutput)
    {
        if (image is null)
        {
            return false;
        }

        var spotFile = FindLatestSpotRegionFile(folder, image.WellLabel);
        if (string.IsNullOrWhiteSpace(spotFile))
        {
            return false;
        }

        var wellSpotFileWriteUtc = File.GetLastWriteTimeUtc(spotFile);
        if (_spotRegionFieldsByField is not null &&
            string.Equals(_spotRegionSourcePath, spotFile, StringComparison.OrdinalIgnoreCase) &&
            _spotRegionSourceWriteUtc == wellSpotFileWriteUtc)
        {
            return _spotRegionFieldsByField.Count > 0;
        }

        return TryLoadSpotRegionFile(folder, spotFile, appendOutput);
    }

    /// <summary>
    /// Returns null when the well is unknown, the group gives no path, or the file does not exist
    /// on disk.
    /// </summary>
    private static string? FindLatestSpotRegionFile(INCELL_Folder folder, string? wellLabel)
    {
        if (!TryFindWellGroup(folder, wellLabel ?? "", out var wellGroup))
        {
            return null;
        }

        var spotFile = wellGroup?.LatestSegRunSpotRegionFilePath();
        return string.IsNullOrWhiteSpace(spotFile) || !File.Exists(spotFile) ? null : spotFile;
    }

    /// <summary>
    /// Any read or JSON error is traced and reported as false, and it leaves the loaded region data
    /// untouched.
    /// </summary>
    private bool TryLoadSpotRegionFile(
        INCELL_Folder folder,
        string spotFile,
        Action<string>? appendOutput)
    {
        try
        {
            var fileWriteUtc = File.GetLastWriteTimeUtc(spotFile);
            // The same unchanged-file check appears here because the well-based callers reach this
            // method without going through EnsureSpotRegionsLoadedForImage.
            if (_spotRegionFieldsByField is not null &&
                string.Equals(_spotRegionSourcePath, spotFile, StringComparison.OrdinalIgnoreCase) &&
                _spotRegionSourceWriteUtc == fileWriteUtc)
            {
                return _spotRegionFieldsByField.Count > 0;
            }

            var spotCount = LoadSpotRegionFile(folder, spotFile, out var fieldsByField);
            if (spotCount <= 0 || fieldsByField.Count == 0)
            {
                return false;
            }

            SetSpotRegionData(spotFile, spotCount, fieldsByField, appendOutput);
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SpotRegions] Skipping {spotFile}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Installs a newly parsed SegSpots table and clears the grid and pixel caches and the resolved
    /// key, because their entries were computed from the previous points.
    /// </summary>
    private void SetSpotGridData(
        string spotFile,
        int count,
        Dictionary<string, List<SpotGridPoint>> pointsByField,
        Action<string>? appendOutput)
    {
        _spotGridPointsByField = pointsByField;
        _spotGridSourcePath = spotFile;
        _spotGridResolvedImageKey = "";
        _spotGridSourceWriteUtc = File.GetLastWriteTimeUtc(spotFile);
        _spotGridPointCount = count;
        _spotGridDrawTopLeftCache.Clear();
        _spotGridDrawTopLeftPending.Clear();
        _spotPixelDrawTopLeftCache.Clear();
        _spotPixelDrawTopLeftPending.Clear();

        // Reports the grandparent folder name: for ".../Seg/Seg_A/TextData/SegSpots_P.txt" that is
        // "Seg_A", while a file directly in a run folder reports "Seg".
        var dataFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(spotFile) ?? "") ?? spotFile);
        appendOutput?.Invoke($"SpotGrid: {_spotGridPointCount:N0} spots from {dataFolder}.");
    }

    /// <summary>
    /// Installs region data and clears only the region rectangle cache; the grid and pixel caches
    /// belong to the SegSpots source and are left alone.
    /// </summary>
    private void SetSpotRegionData(
        string spotFile,
        int count,
        Dictionary<string, SpotRegionField> fieldsByField,
        Action<string>? appendOutput)
    {
        _spotRegionFieldsByField = fieldsByField;
        _spotRegionSourcePath = spotFile;
        _spotRegionResolvedImageKey = "";
        _spotRegionSourceWriteUtc = File.GetLastWriteTimeUtc(spotFile);
        _spotRegionSpotCount = count;
        _spotRegionPixelDrawRectCache.Clear();
        var dataFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(spotFile) ?? "") ?? spotFile);
        appendOutput?.Invoke($"SpotRegions: {_spotRegionSpotCount:N0} spots from {dataFolder}.");
    }

    /// <summary>
    /// Null when the folder has no Seg directory or no matching files.
    /// </summary>
    private string? FindLatestSegSpotsFile(INCELL_Folder folder)
    {
        return FindSegSpotsFilesNewestFirst(folder).FirstOrDefault();
    }

    /// <summary>
    /// Walks "&lt;folder&gt;/Seg/Seg_*" run folders, newest write time first with ties broken by
    /// descending name; each run can add SegSpots_&lt;PlateID&gt;.txt from TextData, the newest
    /// SegSpots*.txt in TextData, and the newest one in the run folder itself.
    /// </summary>
    private List<string> FindSegSpotsFilesNewestFirst(INCELL_Folder folder)
    {
        var results = new List<string>();
        var folderPath = folder?.FullPath ?? "";
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return results;
        }

        var segRoot = Path.Combine(folderPath, "Seg");
        if (!Directory.Exists(segRoot))
        {
            return results;
        }

        // The same file can be both the plate-named file and the newest file in TextData; the
        // case-insensitive set keeps it in the list only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var runDirs = Directory.EnumerateDirectories(segRoot, "Seg_*", SearchOption.TopDirectoryOnly)
                .OrderByDescending(path => Directory.GetLastWriteTimeUtc(path))
                .ThenByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
            foreach (var runDir in runDirs)
            {
                var textData = Path.Combine(runDir, "TextData");

                var plateId = folder?.PlateID ?? "";
                if (!string.IsNullOrWhiteSpace(plateId))
                {
                    var namedSpotFile = Path.Combine(textData, $"SegSpots_{plateId}.txt");
                    if (File.Exists(namedSpotFile) && seen.Add(namedSpotFile))
                    {
                        results.Add(namedSpotFile);
                    }
                }

                var textDataSpotFile = FindNewestSpotFileInDirectory(textData);
                if (!string.IsNullOrWhiteSpace(textDataSpotFile) && seen.Add(textDataSpotFile))
                {
                    results.Add(textDataSpotFile);
                }

                var runRootSpotFile = FindNewestSpotFileInDirectory(runDir);
                if (!string.IsNullOrWhiteSpace(runRootSpotFile) && seen.Add(runRootSpotFile))
                {
                    results.Add(runRootSpotFile);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SpotGrid] Seg folder scan failed: {ex.Message}");
        }

        return results;
    }

    /// <summary>
    /// The header line names the columns; only SPOT NAME is required, and an empty file or a header
    /// without it adds no counts.
    /// </summary>
    private static void LoadSpotCategoryCountsFromSegSpots(
        INCELL_Folder folder,
        string spotFile,
        Dictionary<string, int> counts)
    {
        using var reader = new StreamReader(spotFile, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
        var header = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(header))
        {
            return;
        }

        var headerParts = header.Split('\t');
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When a header repeats a column name, the first occurrence is the one that gets used.
        for (var i = 0; i < headerParts.Length; i++)
        {
            var key = headerParts[i].Trim();
            if (!columns.ContainsKey(key))
            {
                columns.Add(key, i);
            }
        }

        var spotNameIndex = SpotGridColumn(columns, "SPOT NAME");
        var plateIdIndex = SpotGridColumn(columns, "PlateID");
        if (spotNameIndex < 0)
        {
            return;
        }

        var currentPlateId = (folder?.PlateID ?? "").Trim();
        var currentPlateNoScanId = folder?.PlateID_NoScanIndex?.Trim() ?? "";

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0)
            {
                continue;
            }

            var parts = line.Split('\t');
            if (parts.Length <= spotNameIndex)
            {
                continue;
            }

            // Rows with a blank or absent PlateID cell are always counted; a filled cell must
            // equal the folder's plate ID or its no-scan-index variant, ignoring case.
            if (plateIdIndex >= 0 && parts.Length > plateIdIndex && !string.IsNullOrWhiteSpace(parts[plateIdIndex]))
            {
                var rowPlateId = parts[plateIdIndex].Trim();
                var samePlate = string.Equals(rowPlateId, currentPlateId, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(currentPlateNoScanId) && string.Equals(rowPlateId, currentPlateNoScanId, StringComparison.OrdinalIgnoreCase));
                if (!samePlate)
                {
                    continue;
                }
            }

            var category = parts[spotNameIndex].Trim();
            if (string.IsNullOrWhiteSpace(category))
            {
                // Rows with a blank spot name are counted under the category "Spot".
                category = "Spot";
            }

            counts.TryGetValue(category, out var count);
            counts[category] = count + 1;
        }
    }

    /// <summary>
    /// Returns the most recently written SegSpots*.txt directly in the directory, or null when
    /// there is none or listing fails.
    /// </summary>
    private static string? FindNewestSpotFileInDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return null;
        }

        try
        {
            return Directory.EnumerateFiles(directory, "SegSpots*.txt", SearchOption.TopDirectoryOnly)
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a SegSpots table into points grouped by field key and returns the number of rows
    /// kept; it needs WELL LABEL, FOV, and either the SPOT X/Y pair or the PLATE X UM/PLATE Y UM
    /// pair, otherwise it returns 0.
    /// </summary>
    private static int LoadSpotGridFile(
        INCELL_Folder folder,
        string spotFile,
        out Dictionary<string, List<SpotGridPoint>> pointsByField)
    {
        pointsByField = new Dictionary<string, List<SpotGridPoint>>(StringComparer.OrdinalIgnoreCase);
        var spotCount = 0;

        using var reader = new StreamReader(spotFile, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
        var header = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(header))
        {
            return 0;
        }

        var headerParts = header.Split('\t');
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headerParts.Length; i++)
        {
            var key = headerParts[i].Trim();
            if (!columns.ContainsKey(key))
            {
                columns.Add(key, i);
            }
        }

        var wellIndex = SpotGridColumn(columns, "WELL LABEL");
        var fovIndex = SpotGridColumn(columns, "FOV");
        var timePointIndex = SpotGridColumn(columns, "TIMEPOINT");
        var xIndex = SpotGridColumn(columns, "SPOT X");
        var yIndex = SpotGridColumn(columns, "SPOT Y");
        var plateXIndex = SpotGridColumn(columns, "PLATE X UM");
        var plateYIndex = SpotGridColumn(columns, "PLATE Y UM");
        var areaIndex = SpotGridColumn(columns, "SPOT AREA PIXELS");
        var plateIdIndex = SpotGridColumn(columns, "PlateID");
        if (wellIndex < 0 || fovIndex < 0 || ((xIndex < 0 || yIndex < 0) && (plateXIndex < 0 || plateYIndex < 0)))
        {
            return 0;
        }

        var currentPlateId = (folder?.PlateID ?? "").Trim();
        var currentPlateNoScanId = folder?.PlateID_NoScanIndex?.Trim() ?? "";
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0)
            {
                continue;
            }

            var parts = line.Split('\t');
            // Only the well and FOV columns are length-checked here; coordinate and area cells
            // beyond the row's end are handled by the TryFloat helper, which then reports failure.
            if (parts.Length <= Math.Max(wellIndex, fovIndex))
            {
                continue;
            }

            // Plate filtering works as in the category counts: a blank PlateID cell is accepted,
            // and a filled one must match the folder's plate ID or no-scan-index ID.
            if (plateIdIndex >= 0 && parts.Length > plateIdIndex && !string.IsNullOrWhiteSpace(parts[plateIdIndex]))
            {
                var rowPlateId = parts[plateIdIndex].Trim();
                var samePlate = string.Equals(rowPlateId, currentPlateId, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(currentPlateNoScanId) && string.Equals(rowPlateId, currentPlateNoScanId, StringComparison.OrdinalIgnoreCase));
                if (!samePlate)
                {
                    continue;
                }
            }
            var well = parts[wellIndex].Trim();
            if (well.Length == 0)
            {
                continue;
            }

            // The FOV value is used as stored, with no one-based adjustment, unlike the well-field
            // text parsed for region files.
            if (!SpotGridTryInt(parts, fovIndex, out var fov))
            {
                continue;
            }

            // A missing TIMEPOINT column, an unparsable cell and a value of 0 or below all end up
            // as time point 1.
            var timePoint = 1;
            if (timePointIndex >= 0)
            {
                SpotGridTryInt(parts, timePointIndex, out timePoint);
            }
            timePoint = SpotGridTimePoint(timePoint);

            // The non-short-circuit "&" runs both parses so both out values are always assigned; a
            // row may carry both pairs, and local pixel coordinates win during projection.
            var haveLocal = SpotGridTryFloat(parts, xIndex, out var localX) & SpotGridTryFloat(parts, yIndex, out var localY);
            var havePlate = SpotGridTryFloat(parts, plateXIndex, out var plateX) & SpotGridTryFloat(parts, plateYIndex, out var plateY);
            if (!haveLocal && !havePlate)
            {
                continue;
            }

            var areaPixels = 0f;
            // A missing or unparsable area leaves 0, which later selects the default 2-unit
            // square.
            SpotGridTryFloat(parts, areaIndex, out areaPixels);

            var key = SpotGridFieldKey(well, fov, timePoint);
            SpotGridAddSpot(pointsByField, key, new SpotGridPoint
            {
                X = localX,
                Y = localY,
                PlateX = plateX,
                PlateY = plateY,
                AreaPixels = areaPixels,
                HasLocal = haveLocal,
                HasPlate = havePlate
            });
            spotCount++;
        }

        return spotCount;
    }

    /// <summary>
    /// Deserialises a JSON spot-region file with case-insensitive property names, then maps each
    /// field with spots to its normalised key and returns the total spot count; the whole file is
    /// skipped when its PlateID belongs to another plate.
    /// </summary>
    private static int LoadSpotRegionFile(
        INCELL_Folder folder,
        string spotFile,
        out Dictionary<string, SpotRegionField> fieldsByField)
    {
        fieldsByField = new Dictionary<string, SpotRegionField>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(spotFile) || !File.Exists(spotFile))
        {
            return 0;
        }

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        SpotRegionFile? file;
        // The share flags let the file be opened while another process still has it open for
        // writing or deletion.
        using (var stream = new FileStream(spotFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
        {
            file = JsonSerializer.Deserialize<SpotRegionFile>(stream, options);
        }
        if (file?.Fields is null || file.Fields.Count == 0)
        {
            return 0;
        }

        if (!SpotRegionPlateMatches(folder, file.PlateID))
        {
            return 0;
        }

        var spotCount = 0;
        foreach (var pair in file.Fields)
        {
            var field = pair.Value;
            if (field?.Spots is null || field.Spots.Count == 0)
            {
                continue;
            }

            if (!TryResolveSpotRegionFieldKey(file, pair.Key, field, out var well, out var fov, out var timePoint))
            {
                continue;
            }

            // A later field that resolves to the same key replaces the earlier one in the map.
            fieldsByField[SpotGridFieldKey(well, fov, timePoint)] = field;
            spotCount += field.Spots.Count;
        }

        return spotCount;
    }

    /// <summary>
    /// A file with no PlateID matches any folder; otherwise the trimmed ID must equal the folder's
    /// plate ID or its no-scan-index variant, ignoring case.
    /// </summary>
    private static bool SpotRegionPlateMatches(INCELL_Folder folder, string? plateId)
    {
        if (string.IsNullOrWhiteSpace(plateId))
        {
            return true;
        }

        var requested = plateId.Trim();
        var currentPlateId = (folder?.PlateID ?? "").Trim();
        var currentPlateNoScanId = folder?.PlateID_NoScanIndex?.Trim() ?? "";
        return string.Equals(requested, currentPlateId, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(currentPlateNoScanId) && string.Equals(requested, currentPlateNoScanId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts from the file's well label, the field's FOV and the field's time point, then lets the
    /// parsed WellField text (or the JSON key when WellField is blank) override the well and FOV;
    /// the parsed time point is used only when the field's own TimePoint is not positive.
    /// </summary>
    private static bool TryResolveSpotRegionFieldKey(
        SpotRegionFile file,
        string jsonFieldKey,
        SpotRegionField? field,
        out string well,
        out int fov,
        out int timePoint)
    {
        well = file?.WellLabel?.Trim() ?? "";
        fov = field?.FOV ?? 0;
        timePoint = SpotGridTimePoint(field?.TimePoint ?? 1);

        var wellField = !string.IsNullOrWhiteSpace(field?.WellField)
            ? field!.WellField
            : jsonFieldKey;
        if (TryParseSpotRegionWellField(wellField, out var parsedWell, out var parsedFov, out var parsedTimePoint))
        {
            if (!string.IsNullOrWhiteSpace(parsedWell))
            {
                well = parsedWell;
            }
            fov = parsedFov;
            if ((field?.TimePoint ?? 0) <= 0)
            {
                timePoint = parsedTimePoint;
            }
        }

        // A field is usable only with a non-blank well and a FOV of 0 or more; otherwise it is
        // skipped by LoadSpotRegionFile.
        return !string.IsNullOrWhiteSpace(well) && fov >= 0;
    }

    /// <summary>
    /// Parses "WELL.FOV[.Tn]" with a one-based FOV; for example "B03.12.T2" gives well "B03", fov
    /// 11 and time point 2, and "B03.12" gives time point 1.
    /// </summary>
    private static bool TryParseSpotRegionWellField(string? value, out string well, out int fov, out int timePoint)
    {
        well = "";
        fov = 0;
        timePoint = 1;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // The ".T" suffix is removed even when its number does not parse, in which case the time
        // point stays 1.
        var timeIndex = text.LastIndexOf(".T", StringComparison.OrdinalIgnoreCase);
        if (timeIndex >= 0)
        {
            if (int.TryParse(text[(timeIndex + 2)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTimePoint))
            {
                timePoint = SpotGridTimePoint(parsedTimePoint);
            }
            text = text[..timeIndex];
        }

        var dotIndex = text.LastIndexOf('.');
        // The text needs a dot with something on both sides: ".5" and "B03." both fail.
        if (dotIndex <= 0 || dotIndex >= text.Length - 1)
        {
            return false;
        }

        if (!int.TryParse(text[(dotIndex + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedFovOneBased))
        {
            return false;
        }

        well = text[..dotIndex].Trim();
        // The one-based value is converted to zero-based, so "B03.0" gives -1 and is rejected by
        // the check that follows.
        fov = parsedFovOneBased - 1;
        return !string.IsNullOrWhiteSpace(well) && fov >= 0;
    }

    /// <summary>
    /// Ensures a SegSpots source is loaded, searches other SegSpots files when the loaded one was
    /// not last resolved for this image, then returns the image's exact time point or falls back to
    /// time point 1; for example an image at TimeSeriesOrder 3 with only T1 rows shows the T1
    /// spots.
    /// </summary>
    private bool TryGetSpotGridSpots(
        INCELL_Folder folder,
        XDCE_Image? image,
        Action<string>? reportStatus,
        Action<string>? appendOutput,
        out List<SpotGridPoint> spots)
    {
        spots = new List<SpotGridPoint>();
        if (image is null)
        {
            return false;
        }

        if (_spotGridPointsByField is null &&
            !EnsureSpotGridLoaded(folder, reportStatus, appendOutput))
        {
            return false;
        }

        var timePoint = SpotGridTimePoint(image.TimeSeriesOrder);
        var visibleImageKey = SpotGridFieldKey(image.WellLabel, image.FOV, timePoint);
        var rawTimePoint1Key = timePoint != 1
            ? SpotGridFieldKey(image.WellLabel, image.FOV, 1)
            : visibleImageKey;
        // Skipping the search when either key was the last resolved one avoids reparsing candidate
        // files on every redraw of the same image.
        if (!string.Equals(_spotGridResolvedImageKey, visibleImageKey, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(_spotGridResolvedImageKey, rawTimePoint1Key, StringComparison.OrdinalIgnoreCase))
        {
            TryLoadSpotGridFileForImage(folder, image, timePoint, appendOutput);
        }

        // When the key exists the out list is the stored list itself; when the loaded map lacks
        // the key, TryGetValue sets the out value to null, which is why callers check for null as
        // well as for an empty list.
        if (TryGetSpotGridSpots(image.WellLabel, image.FOV, timePoint, out spots))
        {
            _spotGridResolvedImageKey = visibleImageKey;
            return true;
        }
        if (timePoint != 1 && TryGetSpotGridSpots(image.WellLabel, image.FOV, 1, out spots))
        {
            _spotGridResolvedImageKey = rawTimePoint1Key;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Get SpotRegionField
    /// </summary>
    private bool TryGetSpotRegionField(
        INCELL_Folder folder,
        XDCE_Image? image,
        Action<string>? appendOutput,
        out SpotRegionField? field)
    {
        field = null;
        if (image is null)
        {
            return false;
        }

        var timePoint = SpotGridTimePoint(image.TimeSeriesOrder);
        var visibleImageKey = SpotGridFieldKey(image.WellLabel, image.FOV, timePoint);
        var rawTimePoint1Key = timePoint != 1
            ? SpotGridFieldKey(image.WellLabel, image.FOV, 1)
            : visibleImageKey;
        // A load is attempted only when the loaded region data has neither the image's exact key
        // nor its time-point-1 key, so showing an image from another well can swap in that well's
        // file.
        if (_spotRegionFieldsByField?.ContainsKey(visibleImageKey) != true &&
            _spotRegionFieldsByField?.ContainsKey(rawTimePoint1Key) != true)
        {
            EnsureSpotRegionsLoadedForImage(folder, image, appendOutput);
        }

        if (_spotRegionFieldsByField is null)
        {
            return false;
        }

        if (_spotRegionFieldsByField.TryGetValue(visibleImageKey, out field))
        {
            _spotRegionResolvedImageKey = visibleImageKey;
            return true;
        }
        if (timePoint != 1 && _spotRegionFieldsByField.TryGetValue(rawTimePoint1Key, out field))
        {
            _spotRegionResolvedImageKey = rawTimePoint1Key;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks up the already loaded region data, exact time point first and then time point 1,
    /// without touching the disk.
    /// </summary>
    private bool TryGetCachedSpotRegionField(XDCE_Image? image, out SpotRegionField? field)
    {
        field = null;
        if (image is null || _spotRegionFieldsByField is null)
        {
            return false;
        }

        var timePoint = SpotGridTimePoint(image.TimeSeriesOrder);
        var key = SpotGridFieldKey(image.WellLabel, image.FOV, timePoint);
        if (_spotRegionFieldsByField.TryGetValue(key, out field))
        {
            return true;
        }

        var timePoint1Key = SpotGridFieldKey(image.WellLabel, image.FOV, 1);
        return timePoint != 1 && _spotRegionFieldsByField.TryGetValue(timePoint1Key, out field);
    }

    /// <summary>
    /// Read-only lookup used by the zoom view: it never loads or searches SegSpots files and falls
    /// back to time point 1 like the loading path.
    /// </summary>
    private bool TryGetCachedSpotGridSpots(XDCE_Image? image, out List<SpotGridPoint> spots)
    {
        spots = new List<SpotGridPoint>();
        if (image is null || _spotGridPointsByField is null)
        {
            return false;
        }

        var timePoint = SpotGridTimePoint(image.TimeSeriesOrder);
        if (TryGetSpotGridSpots(image.WellLabel, image.FOV, timePoint, out spots))
        {
            return true;
        }

        return timePoint != 1 && TryGetSpotGridSpots(image.WellLabel, image.FOV, 1, out spots);
    }
    /// <summary>
    /// Goes through SegSpots files newest first and installs the first one that has rows for the
    /// image; the file already loaded is checked in memory rather than reparsed, and a file that
    /// fails to parse is traced and skipped.
    /// </summary>
    private bool TryLoadSpotGridFileForImage(
        INCELL_Folder folder,
        XDCE_Image image,
        int timePoint,
        Action<string>? appendOutput)
    {
        foreach (var spotFile in FindSegSpotsFilesNewestFirst(folder))
        {
            try
            {
                if (string.Equals(spotFile, _spotGridSourcePath, StringComparison.OrdinalIgnoreCase) &&
                    _spotGridPointsByField is not null)
                {
                    if (SpotGridHasImageSpots(_spotGridPointsByField, image, timePoint))
                    {
                        return true;
                    }

                    continue;
                }

                var spotCount = LoadSpotGridFile(folder, spotFile, out var pointsByField);
                if (spotCount <= 0 || !SpotGridHasImageSpots(pointsByField, image, timePoint))
                {
                    continue;
                }

                SetSpotGridData(spotFile, spotCount, pointsByField, appendOutput);
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[SpotGrid] Skipping {spotFile}: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// True when the points contain the image's exact time-point key, or for time points other than
    /// 1, the time-point-1 key.
    /// </summary>
    private static bool SpotGridHasImageSpots(
        Dictionary<string, List<SpotGridPoint>> pointsByField,
        XDCE_Image image,
        int timePoint)
    {
        if (pointsByField.ContainsKey(SpotGridFieldKey(image.WellLabel, image.FOV, timePoint)))
        {
            return true;
        }

        return timePoint != 1 && pointsByField.ContainsKey(SpotGridFieldKey(image.WellLabel, image.FOV, 1));
    }

    /// <summary>
    /// The "== true" comparison turns a null points map into false while leaving the out value as
    /// an empty list.
    /// </summary>
    private bool TryGetSpotGridSpots(
        string well,
        int fov,
        int timePoint,
        out List<SpotGridPoint> spots)
    {
        spots = new List<SpotGridPoint>();
        return _spotGridPointsByField?.TryGetValue(SpotGridFieldKey(well, fov, timePoint), out spots) == true;
    }

    /// <summary>
    /// Clusters and positions grid squares on a thread-pool task; the pending set keeps a second
    /// request for the same key from starting more work while the first runs.
    /// </summary>
    private void QueueSpotGridDrawTopLefts(
        string cacheKey,
        List<SpotGridPoint> spots,
        float surfaceWidth,
        float surfaceHeight,
        float imageWidth,
        float imageHeight,
        bool hasPlateScale,
        double pixelWidth,
        double pixelHeight,
        double plateX,
        double plateY,
        float minOverlapArea,
        Action? overlayPrepared)
    {
        if (!_spotGridDrawTopLeftPending.TryAdd(cacheKey, 0))
        {
            return;
        }

        // Working on an array copy keeps the background task independent of any later change to
        // the stored list.
        var spotCopy = spots.ToArray();
        Task.Run(() =>
        {
            var candidateRects = SpotGridBuildCandidateRects(
                spotCopy,
                surfaceWidth,
                surfaceHeight,
                imageWidth,
                imageHeight,
                hasPlateScale,
                pixelWidth,
                pixelHeight,
                plateX,
                plateY);
            var drawRects = SpotGridSelectDrawRects(candidateRects, minOverlapArea);
            if (drawRects.Length == 0 && candidateRects.Length > 0)
            {
                drawRects = candidateRects;
            }

            var drawTopLefts = new Point2f[drawRects.Length];
            for (var i = 0; i < drawRects.Length; i++)
            {
                var rect = drawRects[i];
                // Only top-left corners are stored; the draw batch gets the fixed 55-unit size
                // when the command is built.
                drawTopLefts[i] = new Point2f(rect.Left, rect.Top);
            }
            _spotGridDrawTopLeftCache[cacheKey] = drawTopLefts;
        }).ContinueWith(task =>
        {
            // Pending is cleared on both success and failure; after a failure no cache entry
            // exists, so the next Build call queues the work again.
            _spotGridDrawTopLeftPending.TryRemove(cacheKey, out _);
            if (task.Exception is not null)
            {
                System.Diagnostics.Trace.WriteLine($"[SpotGrid] async draw prep failed: {task.Exception.GetBaseException().Message}");
                return;
            }
            overlayPrepared?.Invoke();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Same queue-once-per-key pattern as the grid squares, producing small and default-size pixel
    /// batches instead of clustered squares.
    /// </summary>
    private void QueueSpotPixelDrawTopLefts(
        string cacheKey,
        List<SpotGridPoint> spots,
        float surfaceWidth,
        float surfaceHeight,
        float imageWidth,
        float imageHeight,
        bool hasPlateScale,
        double pixelWidth,
        double pixelHeight,
        double plateX,
        double plateY,
        Action? overlayPrepared)
    {
        if (!_spotPixelDrawTopLeftPending.TryAdd(cacheKey, 0))
        {
            return;
        }

        var spotCopy = spots.ToArray();
        Task.Run(() =>
        {
            var pixelBatches = SpotGridBuildPixelTopLefts(
                spotCopy,
                surfaceWidth,
                surfaceHeight,
                imageWidth,
                imageHeight,
                hasPlateScale,
                pixelWidth,
                pixelHeight,
                plateX,
                plateY);
            _spotPixelDrawTopLeftCache[cacheKey] = pixelBatches;
        }).ContinueWith(task =>
        {
            _spotPixelDrawTopLeftPending.TryRemove(cacheKey, out _);
            if (task.Exception is not null)
            {
                System.Diagnostics.Trace.WriteLine($"[SpotGrid] async spot-pixel prep failed: {task.Exception.GetBaseException().Message}");
                return;
            }
            overlayPrepared?.Invoke();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Example key: "A1|0|1|512x512|2048x2048|&lt;write ticks&gt;"; unlike the region key it has no
    /// source path, and a reload clears this cache in SetSpotGridData anyway.
    /// </summary>
    private string SpotGridDrawCacheKey(
        XDCE_Image? image,
        float surfaceWidth,
        float surfaceHeight,
        float imageWidth,
        float imageHeight)
    {
        return string.Concat(
            SpotGridFieldKey(image?.WellLabel ?? "", image?.FOV ?? 0, image?.TimeSeriesOrder ?? 1),
            "|",
            surfaceWidth.ToString("0.###", CultureInfo.InvariantCulture),
            "x",
            surfaceHeight.ToString("0.###", CultureInfo.InvariantCulture),
            "|",
            imageWidth.ToString("0.###", CultureInfo.InvariantCulture),
            "x",
            imageHeight.ToString("0.###", CultureInfo.InvariantCulture),
            "|",
            _spotGridSourceWriteUtc.Ticks.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Region keys carry the "|regions|" tag, the field size taken from the file or substituted,
    /// and both the source path and the write time of the loaded region file.
    /// </summary>
    private string SpotRegionDrawCacheKey(
        XDCE_Image? image,
        float surfaceWidth,
        float surfaceHeight,
        float fieldWidth,
        float fieldHeight)
    {
        return string.Concat(
            SpotGridFieldKey(image?.WellLabel ?? "", image?.FOV ?? 0, image?.TimeSeriesOrder ?? 1),
            "|regions|",
            surfaceWidth.ToString("0.###", CultureInfo.InvariantCulture),
            "x",
            surfaceHeight.ToString("0.###", CultureInfo.InvariantCulture),
            "|",
            fieldWidth.ToString("0.###", CultureInfo.InvariantCulture),
            "x",
            fieldHeight.ToString("0.###", CultureInfo.InvariantCulture),
            "|",
            _spotRegionSourcePath,
            "|",
            _spotRegionSourceWriteUtc.Ticks.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Prefers the parent's pixel dimensions over the image's own, with a floor of 1; micron scale
    /// is reported only when both parent pixel sizes are positive, since plate-coordinate
    /// projection divides by them.
    /// </summary>
    private static void GetImageGeometry(
        XDCE_Image image,
        out float imageWidth,
        out float imageHeight,
        out bool hasPlateScale,
        out double pixelWidth,
        out double pixelHeight)
    {
        var parent = image.Parent;
        imageWidth = parent is not null && parent.ImageWidth_in_Pixels > 0
            ? parent.ImageWidth_in_Pixels
            : Math.Max(1, image.Width_Pixels);
        imageHeight = parent is not null && parent.ImageHeight_in_Pixels > 0
            ? parent.ImageHeight_in_Pixels
            : Math.Max(1, image.Height_Pixels);

        if (parent is not null && parent.PixelWidth_in_um > 0 && parent.PixelHeight_in_um > 0)
        {
            hasPlateScale = true;
            pixelWidth = parent.PixelWidth_in_um;
            pixelHeight = parent.PixelHeight_in_um;
        }
        else
        {
            hasPlateScale = false;
            pixelWidth = 0;
            pixelHeight = 0;
        }
    }

    /// <summary>
    /// Maps source-pixel points into zoom coordinates as centres of squares; example: point
    /// (110,60), origin (100,50), scale 4 and size 12 give centre (40,40) and top-left (34,34).
    /// </summary>
    private static Point2f[] ProjectSpotPixelCentersToZoom(
        Point2f[] sourceCenters,
        int sourceLeft,
        int sourceTop,
        int zoomWidth,
        int zoomHeight,
        float zoomScale,
        float displayWidth,
        float displayHeight)
    {
        if (sourceCenters is null || sourceCenters.Length == 0)
        {
            return Array.Empty<Point2f>();
        }

        zoomScale = MathF.Max(0.1f, zoomScale);
        displayWidth = MathF.Max(1f, displayWidth);
        displayHeight = MathF.Max(1f, displayHeight);
        var halfDisplayWidth = displayWidth * 0.5f;
        var halfDisplayHeight = displayHeight * 0.5f;
        var topLefts = new Point2f[sourceCenters.Length];
        var count = 0;
        for (var i = 0; i < sourceCenters.Length; i++)
        {
            var sourceCenter = sourceCenters[i];
            var srcX = (sourceCenter.X - sourceLeft) * zoomScale;
            var srcY = (sourceCenter.Y - sourceTop) * zoomScale;
            var left = srcX - halfDisplayWidth;
            var top = srcY - halfDisplayHeight;
            var right = left + displayWidth;
            var bottom = top + displayHeight;
            // A square is dropped only when it lies wholly outside the zoom area; squares
            // straddling an edge are kept with their off-screen part.
            if (right <= 0 || bottom <= 0 || left >= zoomWidth || top >= zoomHeight)
            {
                continue;
            }

            topLefts[count++] = new Point2f(left, top);
        }

        return CompactSpotTopLefts(topLefts, count);
    }

    /// <summary>
    /// Keeps rectangles that intersect the visible source window and rescales them into zoom space
    /// without cutting them at the edges; example: a zoom 400 units wide at scale 4 from sourceLeft
    /// 100 shows source x 100 to 200.
    /// </summary>
    private static DrawRect[] ClipRectsToZoom(
        DrawRect[] drawRects,
        int sourceLeft,
        int sourceTop,
        int zoomWidth,
        int zoomHeight,
        float zoomScale)
    {
        if (drawRects == null || drawRects.Length == 0)
        {
            return Array.Empty<DrawRect>();
        }

        zoomScale = MathF.Max(0.1f, zoomScale);
        var visibleLeft = (float)sourceLeft;
        var visibleTop = (float)sourceTop;
        var visibleRight = sourceLeft + zoomWidth / zoomScale;
        var visibleBottom = sourceTop + zoomHeight / zoomScale;

        // Fixed upper bound: worst case every input rect survives the clip.
        var clipped = new DrawRect[drawRects.Length];
        var clippedCount = 0;
        foreach (var rect in drawRects)
        {
            if (rect.Right <= visibleLeft ||
                rect.Bottom <= visibleTop ||
                rect.Left >= visibleRight ||
                rect.Top >= visibleBottom)
            {
                continue;
            }

            // Example: a rectangle at source x 150 with width 2 maps to x (150 - 100) * 4 = 200
            // with width 8; widths below 1 are raised to 1.
            clipped[clippedCount++] = new DrawRect(
                (rect.Left - sourceLeft) * zoomScale,
                (rect.Top - sourceTop) * zoomScale,
                MathF.Max(1f, rect.Width * zoomScale),
                MathF.Max(1f, rect.Height * zoomScale));
        }

        // The buffer is sized for every input rectangle, and this trims it to the survivors or
        // hands back the same array when all of them survived.
        return CompactSpotRectangles(clipped, clippedCount);
    }

    /// <summary>
    /// Projects each spot to a surface centre and makes a 55-unit square around it; local
    /// coordinates scale by surface/image size, and plate coordinates first become a pixel offset
    /// from the image's plate origin.
    /// </summary>
    private static SpotGridRect[] SpotGridBuildCandidateRects(
        IReadOnlyList<SpotGridPoint> spots,
        float surfaceWidth,
        float surfaceHeight,
        float imageWidth,
        float imageHeight,
        bool hasPlateScale,
        double pixelWidth,
        double pixelHeight,
        double plateX,
        double plateY)
    {
        var rects = new List<SpotGridRect>(spots.Count);
        var rectHalf = SpotGridRectSize / 2f;
        foreach (var spot in spots)
        {
            float cx;
            float cy;

            if (spot.HasLocal)
            {
                cx = surfaceWidth * spot.X / imageWidth;
                cy = surfaceHeight * spot.Y / imageHeight;
            }
            else if (spot.HasPlate && hasPlateScale)
            {
                // Example: spot at 110 µm, image origin at 100 µm and 0.5 µm per pixel give a
                // 20-pixel offset, which on a 512 surface for a 2048 image becomes 5 units.
                cx = (float)(surfaceWidth * ((spot.PlateX - plateX) / pixelWidth) / imageWidth);
                cy = (float)(surfaceHeight * ((spot.PlateY - plateY) / pixelHeight) / imageHeight);
            }
            else
            {
                continue;
            }

            // Centres up to one square size beyond any edge are kept, so squares that still poke
            // into the visible surface are drawn.
            if (cx < -SpotGridRectSize || cy < -SpotGridRectSize ||
                cx > surfaceWidth + SpotGridRectSize || cy > surfaceHeight + SpotGridRectSize)
            {
                continue;
            }

            rects.Add(new SpotGridRect(cx - rectHalf, cy - rectHalf, SpotGridRectSize, SpotGridRectSize));
        }

        return rects.ToArray();
    }

    /// <summary>
    /// Projects spots in parallel and splits them into small and default-size batches by area; only
    /// centres inside the surface are kept, floored to whole units.
    /// </summary>
    private static SpotPixelTopLeftBatches SpotGridBuildPixelTopLefts(
        IReadOnlyList<SpotGridPoint> spots,
        float surfaceWidth,
        float surfaceHeight,
        float imageWidth,
        float imageHeight,
        bool hasPlateScale,
        double pixelWidth,
        double pixelHeight,
        double plateX,
        double plateY)
    {
        if (spots is null || spots.Count == 0)
        {
            return new SpotPixelTopLeftBatches(Array.Empty<Point2f>(), Array.Empty<Point2f>());
        }

        // Both arrays are sized for every spot; Interlocked.Increment hands each parallel
        // iteration a distinct slot, so output order differs between runs while the contents stay
        // the same.
        var smallTopLefts = new Point2f[spots.Count];
        var defaultTopLefts = new Point2f[spots.Count];
        var smallCount = 0;
        var defaultCount = 0;

        Parallel.For(0, spots.Count, i =>
        {
            var spot = spots[i];
            if (!SpotGridTryProjectSpot(spot, surfaceWidth, surfaceHeight, imageWidth, imageHeight, hasPlateScale, pixelWidth, pixelHeight, plateX, plateY, out var cx, out var cy))
            {
                return;
            }

            if (cx < 0 || cy < 0 || cx >= surfaceWidth || cy >= surfaceHeight)
            {
                return;
            }

            // Example: area 3 gives a 1-unit square in the small batch; area 0 or 4 gives a 2-unit
            // square in the default batch.
            var size = SpotGridSpotPixelRectSize(spot);
            if (size <= SpotPixelSmallRectSize)
            {
                var smallIndex = Interlocked.Increment(ref smallCount) - 1;
                smallTopLefts[smallIndex] = new Point2f(MathF.Floor(cx), MathF.Floor(cy));
            }
            else
            {
                var defaultIndex = Interlocked.Increment(ref defaultCount) - 1;
                defaultTopLefts[defaultIndex] = new Point2f(MathF.Floor(cx), MathF.Floor(cy));
            }
        });

        return new SpotPixelTopLeftBatches(
            CompactSpotTopLefts(smallTopLefts, smallCount),
            CompactSpotTopLefts(defaultTopLefts, defaultCount));
    }
    /// <summary>
    /// Groups a field's spot shapes by trimmed spot name in first-seen order and builds one
    /// coloured rectangle batch per name, so a name's colour depends on its position in that order
    /// within the field.
    /// </summary>
    private SpotRegionColoredBatch[] SpotRegionBuildColoredPixelBatches(
        SpotRegionField field,
        float surfaceWidth,
        float surfaceHeight,
        float fieldWidth,
        float fieldHeight)
    {
        if (field?.Spots is null || field.Spots.Count == 0 || surfaceWidth <= 0 || surfaceHeight <= 0 || fieldWidth <= 0 || fieldHeight <= 0)
        {
            return Array.Empty<SpotRegionColoredBatch>();
        }

        // Run coordinates are in a shape grid; its scale to field pixels comes from the grid size
        // when given, otherwise from the bin factor, which is at least 1.
        var shapeBinFactor = Math.Max(1, field.ShapeBinFactor);
        var gridPixelScaleX = field.ShapeGridWidth > 0
            ? fieldWidth / field.ShapeGridWidth
            : shapeBinFactor;
        var gridPixelScaleY = field.ShapeGridHeight > 0
            ? fieldHeight / field.ShapeGridHeight
            : shapeBinFactor;
        // Example: a 2048-pixel field with a 512-cell grid on a 1024-unit surface gives grid scale
        // 4 and surface scale 0.5, so run x 10 lands at 10 * 4 * 0.5 = 20.
        var surfaceScaleX = surfaceWidth / fieldWidth;
        var surfaceScaleY = surfaceHeight / fieldHeight;
        var spotsByName = new Dictionary<string, List<SpotRegionShape>>(StringComparer.OrdinalIgnoreCase);
        var spotNameOrder = new List<string>();
        foreach (var spot in field.Spots)
        {
            if (spot?.Runs is null || spot.Runs.Count == 0)
            {
                continue;
            }

            // Spots with no name share the "" group and its colour.
            var spotName = (spot.SpotName ?? "").Trim();
            if (!spotsByName.TryGetValue(spotName, out var spots))
            {
                spots = new List<SpotRegionShape>();
                spotsByName.Add(spotName, spots);
                spotNameOrder.Add(spotName);
            }
            spots.Add(spot);
        }

        var batches = new List<SpotRegionColoredBatch>(spotNameOrder.Count);
        for (var spotIndex = 0; spotIndex < spotNameOrder.Count; spotIndex++)
        {
            var spotName = spotNameOrder[spotIndex];
            var rects = SpotRegionBuildPixelRectsForSpots(
                spotsByName[spotName],
                gridPixelScaleX,
                gridPixelScaleY,
                surfaceScaleX,
                surfaceScaleY,
                surfaceWidth,
                surfaceHeight);
            if (rects.Length == 0)
            {
                continue;
            }

            batches.Add(new SpotRegionColoredBatch(SpotColorForIndex(spotIndex), rects));
        }

        return batches.ToArray();
    }

    /// <summary>
    /// Takes the RGB for the index from SpotColorStore and adds alpha 240, matching the SegSpots
    /// pixel fill.
    /// </summary>
    private static ColorRgba SpotColorForIndex(int index)
    {
        var (rr, gg, bb) = SpotColorStore.RgbForIndex(index);
        return new ColorRgba(rr, gg, bb, 240);
    }

    /// <summary>
    /// Build all pixel rects for spots. collapses adjacent runs
    /// sharing the same X and Length across consecutive Y rows into taller rectangles.
    /// </summary>
    private static DrawRect[] SpotRegionBuildPixelRectsForSpots(
        IReadOnlyList<SpotRegionShape>? spots,
        float gridPixelScaleX,
        float gridPixelScaleY,
        float surfaceScaleX,
        float surfaceScaleY,
        float surfaceWidth,
        float surfaceHeight)
    {
        // Each positive-length run either extends an open rectangle or starts one, and each open
        // rectangle is emitted at most once, so the run count bounds the number of rectangles.
        var capacity = SpotRegionRunCapacity(spots);
        if (capacity == 0)
        {
            return Array.Empty<DrawRect>();
        }

        var rects = new DrawRect[capacity];
        var rectCount = 0;
        foreach (var spot in spots!)
        {
            if (spot?.Runs is null || spot.Runs.Count == 0)
            {
                continue;
            }

            // Open rectangles are keyed by (X, Length) and kept per spot, so runs from different
            // spots never merge into one rectangle.
            var activeRuns = new Dictionary<SpotRegionRunKey, SpotRegionActiveRun>(Math.Min(spot.Runs.Count, 16));
            var previousY = int.MinValue;
            foreach (var run in spot.Runs)
            {
                if (run is null || run.Length <= 0)
                {
                    continue;
                }

                // Merging relies on a spot's runs arriving row by row in rising Y; runs that
                // arrive in another order still become rectangles.
                if (run.Y != previousY)
                {
                    // On moving to a new row, rectangles whose last row is before the previous one
                    // can no longer grow and are emitted; example: entering row 7 keeps only
                    // rectangles ending on row 6.
                    FlushExpiredSpotRegionRuns(activeRuns, run.Y - 1, rects, ref rectCount, gridPixelScaleX, gridPixelScaleY, surfaceScaleX, surfaceScaleY, surfaceWidth, surfaceHeight);
                    previousY = run.Y;
                }

                var key = new SpotRegionRunKey(run.X, run.Length);
                if (activeRuns.TryGetValue(key, out var active))
                {
                    // Example: runs at x 5, length 3 on rows 2, 3 and 4 become one rectangle
                    // starting at row 2 with height 3.
                    if (active.LastY == run.Y - 1)
                    {
                        active.Height++;
                        active.LastY = run.Y;
                        activeRuns[key] = active;
                        continue;
                    }

                    // The same X and length after a row gap emit the old rectangle, and a fresh
                    // one starts at the current run.
                    AddSpotRegionPixelRect(active, rects, ref rectCount, gridPixelScaleX, gridPixelScaleY, surfaceScaleX, surfaceScaleY, surfaceWidth, surfaceHeight);
                }

                activeRuns[key] = new SpotRegionActiveRun(run.X, run.Y, run.Length, 1, run.Y);
            }

            // Whatever remains open at the end of a spot is emitted before the next spot starts
            // with a new dictionary.
            FlushSpotRegionRuns(activeRuns, rects, ref rectCount, gridPixelScaleX, gridPixelScaleY, surfaceScaleX, surfaceScaleY, surfaceWidth, surfaceHeight);
        }

        return CompactSpotRectangles(rects, rectCount);
    }

    private static void FlushExpiredSpotRegionRuns(
        Dictionary<SpotRegionRunKey, SpotRegionActiveRun> activeRuns,
        int minimumLastYToKeep,
        DrawRect[] rects,
        ref int rectCount,
        float gridPixelScaleX,
        float gridPixelScaleY,
        float surfaceScaleX,
        float surfaceScaleY,
        float surfaceWidth,
        float surfaceHeight)
    {
        if (activeRuns.Count == 0)
        {
            return;
        }

        // A pooled buffer collects the keys of emitted rectangles, which are removed after the
        // scan; the rented array may be longer than asked, so only the first expiredCount slots
        // are read.
        var expired = ArrayPool<SpotRegionRunKey>.Shared.Rent(activeRuns.Count);
        var expiredCount = 0;
        try
        {
            foreach (var pair in activeRuns)
            {
                if (pair.Value.LastY < minimumLastYToKeep)
                {
                    AddSpotRegionPixelRect(pair.Value, rects, ref rectCount, gridPixelScaleX, gridPixelScaleY, surfaceScaleX, surfaceScaleY, surfaceWidth, surfaceHeight);
                    expired[expiredCount++] = pair.Key;
                }
            }

            for (var i = 0; i < expiredCount; i++)
            {
                activeRuns.Remove(expired[i]);
            }
        }
        finally
        {
            ArrayPool<SpotRegionRunKey>.Shared.Return(expired);
        }
    }

    private static void FlushSpotRegionRuns(
        Dictionary<SpotRegionRunKey, SpotRegionActiveRun> activeRuns,
        DrawRect[] rects,
        ref int rectCount,
        float gridPixelScaleX,
        float gridPixelScaleY,
        float surfaceScaleX,
        float surfaceScaleY,
        float surfaceWidth,
        float surfaceHeight)
    {
        foreach (var active in activeRuns.Values)
        {
            AddSpotRegionPixelRect(active, rects, ref rectCount, gridPixelScaleX, gridPixelScaleY, surfaceScaleX, surfaceScaleY, surfaceWidth, surfaceHeight);
        }
        activeRuns.Clear();
    }

    private static void AddSpotRegionPixelRect(
        SpotRegionActiveRun run,
        DrawRect[] rects,
        ref int rectCount,
        float gridPixelScaleX,
        float gridPixelScaleY,
        float surfaceScaleX,
        float surfaceScaleY,
        float surfaceWidth,
        float surfaceHeight)
    {
        if (TryBuildSpotRegionPixelRect(run.X, run.Y, run.Length, run.Height, gridPixelScaleX, gridPixelScaleY, surfaceScaleX, surfaceScaleY, surfaceWidth, surfaceHeight, out var rect))
        {
            rects[rectCount++] = rect;
        }
    }

    /// <summary>
    /// Converts a run rectangle from grid cells to surface units, drops it when it lies wholly
    /// outside the surface, clamps the rest to the surface, and enforces a 1-unit minimum size;
    /// example: x 10, length 2, grid scale 4, surface scale 0.5 spans 20 to 24.
    /// </summary>
    private static bool TryBuildSpotRegionPixelRect(
        int runX,
        int runY,
        int runLength,
        int runHeight,
        float gridPixelScaleX,
        float gridPixelScaleY,
        float surfaceScaleX,
        float surfaceScaleY,
        float surfaceWidth,
        float surfaceHeight,
        out DrawRect rect)
    {
        rect = default;
        if (runLength <= 0 || runHeight <= 0)
        {
            return false;
        }

        var left = runX * gridPixelScaleX * surfaceScaleX;
        var top = runY * gridPixelScaleY * surfaceScaleY;
        var right = (runX + runLength) * gridPixelScaleX * surfaceScaleX;
        var bottom = (runY + runHeight) * gridPixelScaleY * surfaceScaleY;
        if (right <= 0f || bottom <= 0f || left >= surfaceWidth || top >= surfaceHeight)
        {
            return false;
        }

        left = Math.Clamp(left, 0f, surfaceWidth);
        top = Math.Clamp(top, 0f, surfaceHeight);
        right = Math.Clamp(right, 0f, surfaceWidth);
        bottom = Math.Clamp(bottom, 0f, surfaceHeight);
        var width = Math.Max(1f, right - left);
        var height = Math.Max(1f, bottom - top);
        rect = new DrawRect(left, top, width, height);
        return true;
    }

    /// <summary>
    /// Counts runs with a positive length across all spots, matching the runs that the merge loop
    /// accepts.
    /// </summary>
    private static int SpotRegionRunCapacity(IReadOnlyList<SpotRegionShape>? spots)
    {
        var count = 0;
        if (spots is null)
        {
            return 0;
        }

        foreach (var spot in spots)
        {
            if (spot?.Runs is null)
            {
                continue;
            }
            foreach (var run in spot.Runs)
            {
                if (run is not null && run.Length > 0)
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Returns the shared empty array for zero, the same array when it is full, and otherwise a
    /// copy of the first count points.
    /// </summary>
    private static Point2f[] CompactSpotTopLefts(Point2f[] topLefts, int count)
    {
        if (count == 0)
        {
            return Array.Empty<Point2f>();
        }

        if (count == topLefts.Length)
        {
            return topLefts;
        }

        var compact = new Point2f[count];
        Array.Copy(topLefts, compact, count);
        return compact;
    }

    /// <summary>
    /// Same trimming rule as CompactSpotTopLefts, applied to rectangles.
    /// </summary>
    private static DrawRect[] CompactSpotRectangles(DrawRect[] rects, int count)
    {
        if (count == 0)
        {
            return Array.Empty<DrawRect>();
        }

        if (count == rects.Length)
        {
            return rects;
        }

        var compact = new DrawRect[count];
        Array.Copy(rects, compact, count);
        return compact;
    }

    /// <summary>
    /// Only a recorded area strictly between 0 and 4 pixels gives the small square; a missing area
    /// (0) gives the default size.
    /// </summary>
    private static float SpotGridSpotPixelRectSize(SpotGridPoint spot)
    {
        return spot.AreaPixels > 0f && spot.AreaPixels < 4f
            ? SpotPixelSmallRectSize
            : SpotPixelDefaultRectSize;
    }

    /// <summary>
    /// Uses the same projection as SpotGridBuildCandidateRects but reports failure instead of
    /// skipping, for a spot with no local coordinates and either no plate coordinates or no micron
    /// scale.
    /// </summary>
    private static bool SpotGridTryProjectSpot(
        SpotGridPoint spot,
        float surfaceWidth,
        float surfaceHeight,
        float imageWidth,
        float imageHeight,
        bool hasPlateScale,
        double pixelWidth,
        double pixelHeight,
        double plateX,
        double plateY,
        out float px,
        out float py)
    {
        if (spot.HasLocal)
        {
            px = surfaceWidth * spot.X / imageWidth;
            py = surfaceHeight * spot.Y / imageHeight;
            return true;
        }

        if (spot.HasPlate && hasPlateScale)
        {
            px = (float)(surfaceWidth * ((spot.PlateX - plateX) / pixelWidth) / imageWidth);
            py = (float)(surfaceHeight * ((spot.PlateY - plateY) / pixelHeight) / imageHeight);
            return true;
        }

        px = 0f;
        py = 0f;
        return false;
    }

    /// <summary>
    /// Selects one representative per overlap cluster, centred on the per-axis median of the cluster's rectangle centres.
    /// </summary>
    private static SpotGridRect[] SpotGridSelectDrawRects(SpotGridRect[] candidateRects, float minOverlapArea)
    {
        // Zero or one candidate needs no clustering and is returned unchanged.
        if (candidateRects.Length <= 1)
        {
            return candidateRects;
        }

        // Each unvisited square starts a cluster that grows by breadth-first search: a square
        // joins when it overlaps any member by at least minOverlapArea, so chains of overlapping
        // squares form one cluster.
        var visited = new bool[candidateRects.Length];
        var selected = new List<SpotGridRect>(candidateRects.Length);
        for (var start = 0; start < candidateRects.Length; start++)
        {
            if (visited[start])
            {
                continue;
            }

            var cluster = new List<int>(4) { start };
            visited[start] = true;
            for (var c = 0; c < cluster.Count; c++)
            {
                var current = candidateRects[cluster[c]];
                // Indices up to start are already visited, because every earlier start either ran
                // or was absorbed, so the scan begins after it.
                for (var i = start + 1; i < candidateRects.Length; i++)
                {
                    if (visited[i])
                    {
                        continue;
                    }

                    // Example with 55-unit squares: a 20-unit horizontal offset overlaps 35 * 55 =
                    // 1925 and joins; a 30-unit offset overlaps 25 * 55 = 1375 and stays separate.
                    if (SpotGridOverlapArea(current, candidateRects[i]) < minOverlapArea)
                    {
                        continue;
                    }

                    visited[i] = true;
                    cluster.Add(i);
                }
            }

            selected.Add(SpotGridMedianClusterRect(cluster, candidateRects));
        }

        return selected.ToArray();
    }

    /// <summary>
    /// Replaces a cluster with one 55-unit square centred on the median x and median y of its
    /// members' centres, taken per axis; a single-member cluster keeps its square.
    /// </summary>
    private static SpotGridRect SpotGridMedianClusterRect(List<int> cluster, SpotGridRect[] rects)
    {
        if (cluster.Count == 1)
        {
            return rects[cluster[0]];
        }

        var n = cluster.Count;
        // Pooled arrays may be longer than n; only the first n slots are filled and sorted.
        var xs = ArrayPool<float>.Shared.Rent(n);
        var ys = ArrayPool<float>.Shared.Rent(n);
        try
        {
            for (var i = 0; i < n; i++)
            {
                var index = cluster[i];
                xs[i] = SpotGridCenterX(rects[index]);
                ys[i] = SpotGridCenterY(rects[index]);
            }
            var half = SpotGridRectSize / 2f;
            return new SpotGridRect(
                SpotGridMedian(xs, n) - half,
                SpotGridMedian(ys, n) - half,
                SpotGridRectSize,
                SpotGridRectSize);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(xs);
            ArrayPool<float>.Shared.Return(ys);
        }
    }

    /// <summary>
    /// Sorts the first count values in place; example: 10, 20, 40 gives 20, and 10, 20 gives 15.
    /// </summary>
    private static float SpotGridMedian(float[] values, int count)
    {
        Array.Sort(values, 0, count);
        var mid = count / 2;
        return (count & 1) == 1 ? values[mid] : (values[mid - 1] + values[mid]) * 0.5f;
    }

    private static float SpotGridOverlapArea(SpotGridRect a, SpotGridRect b)
    {
        var overlapWidth = MathF.Min(a.Right, b.Right) - MathF.Max(a.Left, b.Left);
        var overlapHeight = MathF.Min(a.Bottom, b.Bottom) - MathF.Max(a.Top, b.Top);
        // Rectangles that only touch or are apart give 0 rather than a negative product.
        return overlapWidth <= 0f || overlapHeight <= 0f ? 0f : overlapWidth * overlapHeight;
    }

    private static float SpotGridCenterX(SpotGridRect rect)
    {
        return rect.Left + rect.Width * 0.5f;
    }

    private static float SpotGridCenterY(SpotGridRect rect)
    {
        return rect.Top + rect.Height * 0.5f;
    }

    /// <summary>
    /// Appends the spot to the key's list, creating the list the first time the key appears.
    /// </summary>
    private static void SpotGridAddSpot(
        Dictionary<string, List<SpotGridPoint>> spotsByKey,
        string key,
        SpotGridPoint spot)
    {
        if (!spotsByKey.TryGetValue(key, out var spots))
        {
            spots = new List<SpotGridPoint>();
            spotsByKey.Add(key, spots);
        }

        spots.Add(spot);
    }

    /// <summary>
    /// Missing columns give -1, which the TryInt and TryFloat helpers treat as a failed parse.
    /// </summary>
    private static int SpotGridColumn(Dictionary<string, int> columns, string name)
    {
        return columns.TryGetValue(name, out var index) ? index : -1;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so a cell such as "1,000" fails instead of being read
    /// with a locale thousands separator.
    /// </summary>
    private static bool SpotGridTryInt(string[] row, int idx, out int value)
    {
        value = 0;
        return idx >= 0 && row.Length > idx &&
               int.TryParse(row[idx], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Uses invariant-culture float parsing, so a decimal point is required and a comma decimal
    /// fails.
    /// </summary>
    private static bool SpotGridTryFloat(string[] row, int idx, out float value)
    {
        value = 0;
        return idx >= 0 && row.Length > idx &&
               float.TryParse(row[idx], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Zero and negative time points map to 1, so field keys never carry a time point below 1.
    /// </summary>
    private static int SpotGridTimePoint(int timePoint)
    {
        return timePoint > 0 ? timePoint : 1;
    }

    /// <summary>
    /// Example: well "b03", FOV 4 and time point 0 give the key "B3|4|1".
    /// </summary>
    private static string SpotGridFieldKey(string? well, int fov, int timePoint)
    {
        return string.Concat(
            SpotGridNormalizeWellLabel(well),
            "|",
            fov.ToString(CultureInfo.InvariantCulture),
            "|",
            SpotGridTimePoint(timePoint).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Normalises a well label to letters plus a number without leading zeros: "B03" becomes "B3"
    /// and "r02c05" becomes "R205", since letters after the first digit are dropped; without both
    /// parts, or when the digits overflow an int, it returns the uppercase text without whitespace
    /// and hyphens.
    /// </summary>
    private static string SpotGridNormalizeWellLabel(string? well)
    {
        var text = (well ?? "").Trim().ToUpperInvariant();
        if (text.Length == 0)
        {
            return "";
        }

        var letters = new StringBuilder();
        var digits = new StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetter(ch) && digits.Length == 0)
            {
                letters.Append(ch);
            }
            else if (char.IsDigit(ch))
            {
                digits.Append(ch);
            }
        }

        if (letters.Length > 0 && digits.Length > 0 &&
            int.TryParse(digits.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericWell))
        {
            return letters + numericWell.ToString(CultureInfo.InvariantCulture);
        }

        var compact = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch) && ch != '-')
            {
                compact.Append(ch);
            }
        }

        return compact.ToString();
    }

    /// <summary>
    /// HasLocal and HasPlate record which coordinate pair parsed; projection uses the local pair
    /// first and the plate pair only with a micron scale.
    /// </summary>
    private sealed class SpotGridPoint
    {
        public float X { get; init; }
        public float Y { get; init; }
        public float PlateX { get; init; }
        public float PlateY { get; init; }
        public float AreaPixels { get; init; }
        public bool HasLocal { get; init; }
        public bool HasPlate { get; init; }
    }

    /// <summary>
    /// Spot-pixel top-lefts split by square size; either array may be empty.
    /// </summary>
    private readonly record struct SpotPixelTopLeftBatches(Point2f[] SmallTopLefts, Point2f[] DefaultTopLefts);
    private readonly record struct SpotRegionColoredBatch(ColorRgba Color, DrawRect[] Rects);
    /// <summary>
    /// Open rectangles merge only across runs with exactly the same starting X and length.
    /// </summary>
    private readonly record struct SpotRegionRunKey(int X, int Length);

    /// <summary>
    /// Mutable so the merge loop can raise Height and LastY on a copy and write it back to the
    /// dictionary.
    /// </summary>
    private record struct SpotRegionActiveRun(int X, int Y, int Length, int Height, int LastY);

    /// <summary>
    /// Right and Bottom are derived from the stored left, top and size, for the overlap test.
    /// </summary>
    private readonly record struct SpotGridRect(float Left, float Top, float Width, float Height)
    {
        public float Right => Left + Width;
        public float Bottom => Top + Height;
    }
}
