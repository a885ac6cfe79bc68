/*
 * Measures cell-mask, collar and spot content on flat byte maps and picks the crop rectangle that
 * holds the most of it. The cell-mask and collar measures pass each segmented object through
 * MasksHelper and add up pixel counts. The spot measures flood-fill 4-connected nonzero regions
 * and report the total pixels, the component count and the coefficient of variation of the
 * component areas. The crop choosers convert each full-size crop from image coordinates to map
 * coordinates with ToMapRect, score it and keep the best. Maps are row-major (index y*width+x);
 * when the given dimensions do not fit the array, a near-square grid is inferred.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using FIVE;
using DORNEVIA;
using DORNEVIA.Seg;
using OpenCvSharp;
using Point = FIVE.Geometry.Point;
using RectangleF = FIVE.Geometry.RectangleF;


namespace FiveAvalonia.Services;

/// <summary>
/// Headless CLI execution engine for FIVE analysis pipelines.
/// Supports BuildSegmentedModel, RunSegmentedModel, and AddClassificationLables.
/// </summary>
public sealed partial class HeadlessToolRunner
{
    /// <summary>
    /// Returns the number of distinct grid pixels covered by the distal points of every object's
    /// cell mask, so a pixel shared by overlapping objects counts once.
    /// </summary>
    private static int MeasureRenderableCellMaskPixels(
        IReadOnlyList<SegObject> objects,
        byte[] cellForegroundMap,
        int gridW,
        int gridH,
        int cropWidth,
        int cropHeight,
        int collarPixels)
    {
        // The foreground map must cover the whole gridW*gridH grid; otherwise nothing is measured
        // and 0 is returned.
        if (objects.Count == 0 || cellForegroundMap == null || gridW <= 0 || gridH <= 0 || cellForegroundMap.Length < gridW * gridH)
        {
            return 0;
        }

        // Each pixel is packed into one long key with Y in the high 32 bits and X in the low 32
        // bits, so (x=5, y=2) becomes (2<<32)|5.
        var renderedMask = new HashSet<long>();
        foreach (var detail in objects)
        {
            var bounds = detail.GetBoundaryLinkedPixels().Select(t => t.P).ToArray();
            Point[]? collar = null;
            // A collar is only computed for a positive width; with zero or a negative width, cx
            // stays empty.
            if (collarPixels > 0)
            {
                collar = MasksHelper.ComputeCollarPixels(detail, gridW, gridH, collarPixels).Item1;
            }

            // Points outside the grid are dropped and the rest become row-major indices, so (3,2)
            // on a 100-wide grid becomes 203. The uint cast rejects negative coordinates in the
            // same comparison.
            var cx = (collar == null || collar.Length == 0)
                ? Array.Empty<int>()
                : collar.Where(p => (uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH).Select(p => p.Y * gridW + p.X).ToArray();
            var bx = (bounds == null || bounds.Length == 0)
                ? Array.Empty<int>()
                : bounds.Where(p => (uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH).Select(p => p.Y * gridW + p.X).ToArray();

            var cellMask = MasksHelper.ComputeCellMaskWithFallback(
                detail,
                gridW,
                gridH,
                cellForegroundMap,
                cropWidth,
                cropHeight,
                cx,
                cx.Length,
                bx,
                bx.Length);
            // A null DistalPoints is treated as empty, and each point is checked against the grid
            // again before it is counted.
            foreach (var p in cellMask.DistalPoints ?? Array.Empty<Point>())
            {
                if ((uint)p.X < (uint)gridW && (uint)p.Y < (uint)gridH)
                {
                    renderedMask.Add((((long)p.Y) << 32) | (uint)p.X);
                }
            }
        }

        return renderedMask.Count;
    }

    /// <summary>
    /// A positive collarPixels grows an outward collar and keeps the object as the body. A negative
    /// value takes an inward collar, and the mask it returns replaces the body. The result is the
    /// collar pixel count and its percentage of body plus collar.
    /// </summary>
    private static (int MaskPixels, double PercentMask) MeasureCollarMassFromObjects(
        IReadOnlyList<SegObject> objects,
        int gridW,
        int gridH,
        int collarPixels)
    {
        // A zero width has no collar in either direction, so (0, 0) is returned at once.
        if (objects.Count == 0 || collarPixels == 0)
        {
            return (0, 0);
        }

        var bodyPixels = 0;
        var collarPixelsMeasured = 0;
        foreach (var detail in objects)
        {
            var mask = detail;
            Point[]? collar;
            Point[]? proximal;
            if (collarPixels > 0)
            {
                (collar, proximal) = MasksHelper.ComputeCollarPixels(detail, gridW, gridH, collarPixels);
            }
            else
            {
                // Math.Abs(int.MinValue) throws an OverflowException, so that value is mapped to
                // int.MaxValue; any other negative value, for example -3, becomes 3.
                var requested = collarPixels == int.MinValue ? int.MaxValue : Math.Abs(collarPixels);
                (mask, collar, proximal) = MasksHelper.ComputeInwardCollarPixels(detail, gridW, gridH, requested);
            }

            bodyPixels += Math.Max(0, mask.Count);
            // Collar and proximal points both count as collar mass.
            collarPixelsMeasured += (collar?.Length ?? 0) + (proximal?.Length ?? 0);
        }

        var total = bodyPixels + collarPixelsMeasured;
        // For example, a body of 900 pixels and a collar of 100 gives 100/1000*100 = 10%.
        var pct = total <= 0 ? 0 : ((double)collarPixelsMeasured / total) * 100.0;
        return (collarPixelsMeasured, pct);
    }

    /// <summary>
    /// Builds a file-name stem from the sanitized well label, the FOV and the time order padded to
    /// three digits (time order 7 becomes t007). A blank well label falls back to "Well".
    /// </summary>
    private static string FeatureExampleStem(SegmentationFeatureCandidate candidate)
    {
        var well = SanitizePathPart(string.IsNullOrWhiteSpace(candidate.Image.WellLabel) ? "Well" : candidate.Image.WellLabel);
        return $"{well}_f{candidate.Image.FOV}_t{candidate.Image.TimeSeriesOrder:D3}";
    }

    private static (int TotalPixels, int ComponentCount, double AreaCv) MeasureSpotComponents(
        byte[] map,
        int width,
        int height,
        int minArea,
        int maxArea)
    {
        // The total is taken before the null check; CountNonZero returns 0 for a null map, so that
        // call is safe to make first.
        var total = CountNonZero(map);
        if (map == null || map.Length == 0 || total == 0)
        {
            return (total, 0, 0);
        }

        // Same fallback as NormalizeMapDimensions. A 1000-byte map with bad dimensions becomes
        // 31x32 = 992 cells, and the trailing 8 bytes are never visited.
        if (width <= 0 || height <= 0 || width * height > map.Length)
        {
            width = Math.Max(1, (int)Math.Sqrt(map.Length));
            height = Math.Max(1, map.Length / width);
        }

        var size = Math.Min(map.Length, width * height);
        var visited = new byte[size];
        var queue = new int[size];
        var areas = new List<int>();
        // A component must have at least 1 pixel. A maxArea of zero or less removes the upper
        // bound, and the upper bound is never allowed below the lower one.
        var minAccepted = Math.Max(1, minArea);
        var maxAccepted = maxArea <= 0 ? int.MaxValue : Math.Max(minAccepted, maxArea);

        // Breadth-first flood fill. A pixel is marked visited when it is queued, so each index
        // enters the queue at most once and a queue of size entries cannot overflow.
        for (var start = 0; start < size; start++)
        {
            if (visited[start] != 0 || map[start] == 0)
            {
                continue;
            }

            var head = 0;
            var tail = 0;
            var area = 0;
            visited[start] = 1;
            queue[tail++] = start;
            while (head < tail)
            {
                var idx = queue[head++];
                var x = idx % width;
                var y = idx / width;
                area++;

                // The bounds flag is tested before next is used as an index, so neighbours that
                // wrap across a row edge or fall off the map are never read.
                void TryPush(int next, bool inBounds)
                {
                    if (!inBounds || visited[next] != 0 || map[next] == 0)
                    {
                        return;
                    }
                    visited[next] = 1;
                    queue[tail++] = next;
                }

                TryPush(idx - 1, x > 0);
                TryPush(idx + 1, x < width - 1);
                TryPush(idx - width, y > 0);
                TryPush(idx + width, y < height - 1);
            }

            // Components outside the area range are still filled and marked visited, but their
            // areas are not recorded; their pixels stay in the total.
            if (area >= minAccepted && area <= maxAccepted)
            {
                areas.Add(area);
            }
        }

        if (areas.Count == 0)
        {
            return (total, 0, 0);
        }

        var mean = areas.Average();
        var variance = areas.Sum(a => (a - mean) * (a - mean)) / areas.Count;
        // Uses the population variance. For example, areas 4 and 8 give a mean of 6, a variance of
        // 4, a standard deviation of 2 and a CV of about 0.333.
        var cv = mean <= 0 ? 0 : Math.Sqrt(variance) / mean;
        return (total, areas.Count, cv);
    }

    /// <summary>
    /// Returns the full-size crop with the most foreground pixels, or null if no crop holds any.
    /// OrderByDescending is stable, so on a tie the first crop in FullSizeCrops order wins.
    /// </summary>
    private static RectangleF? ChooseCellMaskDenseCropRectangle(
        Dictionary<int, RectangleF> cropRectangles,
        byte[] cellForegroundMap,
        int mapWidth,
        int mapHeight,
        int imageWidth,
        int imageHeight)
    {
        if (cropRectangles == null || cropRectangles.Count == 0 || cellForegroundMap == null || cellForegroundMap.Length == 0)
        {
            return null;
        }

        return FullSizeCrops(cropRectangles.Values)
            .Select(r => new
            {
                Rect = r,
                ForegroundPixels = CountForegroundPixelsInImageRect(cellForegroundMap, mapWidth, mapHeight,
                    r, imageWidth, imageHeight)
            })
            .Where(x => x.ForegroundPixels > 0)
            .OrderByDescending(x => x.ForegroundPixels)
            .Select(x => (RectangleF?)x.Rect)
            .FirstOrDefault();
    }

    /// <summary>
    /// Crops are ranked by accepted spot count, then by total spot pixels, then by area CV. A crop
    /// stays in the ranking if it has any nonzero pixels, even when no component passes the area
    /// filter.
    /// </summary>
    private static RectangleF? ChooseSpotDenseCropRectangle(
        Dictionary<int, RectangleF> cropRectangles,
        byte[] spotMap,
        int mapWidth,
        int mapHeight,
        int imageWidth,
        int imageHeight,
        int minArea,
        int maxArea)
    {
        if (cropRectangles == null || cropRectangles.Count == 0 || spotMap == null || spotMap.Length == 0)
        {
            return null;
        }

        return FullSizeCrops(cropRectangles.Values)
            .Select(r =>
            {
                var (totalPixels, spotCount, areaCv) = MeasureSpotComponentsInImageRect(
                    spotMap, mapWidth, mapHeight, r, imageWidth, imageHeight, minArea, maxArea);
                return new { Rect = r, TotalPixels = totalPixels, SpotCount = spotCount, AreaCv = areaCv };
            })
            .Where(x => x.TotalPixels > 0 || x.SpotCount > 0)
            .OrderByDescending(x => x.SpotCount)
            .ThenByDescending(x => x.TotalPixels)
            .ThenByDescending(x => x.AreaCv)
            .Select(x => (RectangleF?)x.Rect)
            .FirstOrDefault();
    }

    /// <summary>
    /// Counts the nonzero map pixels inside the image-space rectangle after it has been scaled into
    /// map coordinates.
    /// </summary>
    private static int CountForegroundPixelsInImageRect(
        byte[] map,
        int width,
        int height,
        RectangleF imageRect,
        int imageWidth,
        int imageHeight)
    {
        if (map == null || map.Length == 0 || imageRect.Width <= 0 || imageRect.Height <= 0)
        {
            return 0;
        }

        (width, height) = NormalizeMapDimensions(map, width, height);
        var mapRect = ToMapRect(map, width, height, imageRect, imageWidth, imageHeight);
        if (mapRect.Width <= 0 || mapRect.Height <= 0)
        {
            return 0;
        }

        var size = Math.Min(map.Length, width * height);
        var count = 0;
        for (var y = mapRect.Top; y < mapRect.Bottom; y++)
        {
            var rowBase = y * width;
            for (var x = mapRect.Left; x < mapRect.Right; x++)
            {
                var idx = rowBase + x;
                // The idx < size check guards against a map shorter than width*height.
                if (idx < size && map[idx] != 0)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Works like MeasureSpotComponents, but the flood fill only covers the mapped rectangle:
    /// neighbours outside it are not followed, so a spot that crosses the edge counts only its
    /// inside part.
    /// </summary>
    private static (int TotalPixels, int ComponentCount, double AreaCv) MeasureSpotComponentsInImageRect(
        byte[] map,
        int width,
        int height,
        RectangleF imageRect,
        int imageWidth,
        int imageHeight,
        int minArea,
        int maxArea)
    {
        if (map == null || map.Length == 0 || imageRect.Width <= 0 || imageRect.Height <= 0)
        {
            return (0, 0, 0);
        }

        (width, height) = NormalizeMapDimensions(map, width, height);
        var mapRect = ToMapRect(map, width, height, imageRect, imageWidth, imageHeight);
        if (mapRect.Width <= 0 || mapRect.Height <= 0)
        {
            return (0, 0, 0);
        }

        var size = Math.Min(map.Length, width * height);
        var total = 0;
        for (var y = mapRect.Top; y < mapRect.Bottom; y++)
        {
            var rowBase = y * width;
            for (var x = mapRect.Left; x < mapRect.Right; x++)
            {
                var idx = rowBase + x;
                if (idx < size && map[idx] != 0)
                {
                    total++;
                }
            }
        }

        if (total == 0)
        {
            return (0, 0, 0);
        }

        // The visited array spans the whole map because the fill works with global map indices,
        // not indices local to the rectangle.
        var visited = new byte[size];
        // Only nonzero pixels inside the rectangle are ever queued, each one once, so a queue of
        // total entries is large enough.
        var queue = new int[Math.Max(1, total)];
        var areas = new List<int>();
        var minAccepted = Math.Max(1, minArea);
        var maxAccepted = maxArea <= 0 ? int.MaxValue : Math.Max(minAccepted, maxArea);

        for (var sy = mapRect.Top; sy < mapRect.Bottom; sy++)
        {
            var rowBase = sy * width;
            for (var sx = mapRect.Left; sx < mapRect.Right; sx++)
            {
                var start = rowBase + sx;
                if (start >= size || visited[start] != 0 || map[start] == 0)
                {
                    continue;
                }

                var head = 0;
                var tail = 0;
                var area = 0;
                visited[start] = 1;
                queue[tail++] = start;
                while (head < tail)
                {
                    var idx = queue[head++];
                    var x = idx % width;
                    var y = idx / width;
                    area++;

                    void TryPush(int next, bool inBounds)
                    {
                        if (!inBounds || visited[next] != 0 || map[next] == 0)
                        {
                            return;
                        }
                        visited[next] = 1;
                        queue[tail++] = next;
                    }

                    TryPush(idx - 1, x > mapRect.Left);
                    TryPush(idx + 1, x < mapRect.Right - 1);
                    TryPush(idx - width, y > mapRect.Top);
                    TryPush(idx + width, y < mapRect.Bottom - 1);
                }

                if (area >= minAccepted && area <= maxAccepted)
                {
                    areas.Add(area);
                }
            }
        }

        if (areas.Count == 0)
        {
            return (total, 0, 0);
        }

        var mean = areas.Average();
        var variance = areas.Sum(a => (a - mean) * (a - mean)) / areas.Count;
        var cv = mean <= 0 ? 0 : Math.Sqrt(variance) / mean;
        return (total, areas.Count, cv);
    }

    /// <summary>
    /// Scales image coordinates to map cells, rounding the left and top edges down and the right
    /// and bottom edges up so partly covered cells are included. The clamps keep the result inside
    /// the map and at least 1x1. For example, a 2000-pixel-wide image on a 500-cell map gives a
    /// scale of 0.25, so left 10, width 20 maps to cells 2 to 8 (width 6).
    /// </summary>
    private static Rect ToMapRect(
        byte[] map,
        int width,
        int height,
        RectangleF imageRect,
        int imageWidth,
        int imageHeight)
    {
        var scaleX = (double)width / Math.Max(1, imageWidth);
        var scaleY = (double)height / Math.Max(1, imageHeight);
        var left = Math.Clamp((int)Math.Floor(imageRect.Left * scaleX), 0, width - 1);
        var top = Math.Clamp((int)Math.Floor(imageRect.Top * scaleY), 0, height - 1);
        var right = Math.Clamp((int)Math.Ceiling((imageRect.Left + imageRect.Width) * scaleX), left + 1, width);
        var bottom = Math.Clamp((int)Math.Ceiling((imageRect.Top + imageRect.Height) * scaleY), top + 1, height);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// When the dimensions are not positive or do not fit the array, the width becomes the floor of
    /// the square root of the length and the height becomes the number of whole rows that fit, each
    /// at least 1.
    /// </summary>
    private static (int Width, int Height) NormalizeMapDimensions(byte[] map, int width, int height)
    {
        if (width <= 0 || height <= 0 || width * height > map.Length)
        {
            width = Math.Max(1, (int)Math.Sqrt(map.Length));
            height = Math.Max(1, map.Length / width);
        }
        return (width, height);
    }

    /// <summary>
    /// Returns 0 for a null or empty array.
    /// </summary>
    private static int CountNonZero(byte[] values)
    {
        if (values == null || values.Length == 0)
        {
            return 0;
        }

        var count = 0;
        foreach (var value in values)
        {
            if (value != 0)
            {
                count++;
            }
        }
        return count;
    }
}
