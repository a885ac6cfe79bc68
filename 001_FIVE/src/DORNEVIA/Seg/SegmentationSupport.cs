using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace DORNEVIA.Seg
{
    /// <summary>
    /// Optional per-stage timing of segmentation runs. Off unless <see cref="Enabled"/> is set;
    /// while off, Start returns 0, Lap does nothing and SubStage returns null.
    /// </summary>
    internal static class SegmentationStageProfile
    {
        private static readonly ConcurrentDictionary<string, long> ElapsedTicks = new();
        private static long _objects;

        internal static bool Enabled { get; set; }

        internal static long Start() => Enabled ? Stopwatch.GetTimestamp() : 0;

        /// <summary>Adds the time since <paramref name="start"/> to the stage and restarts the clock.</summary>
        internal static void Lap(SegmentationStage stage, ref long start)
        {
            if (start == 0) return;
            long now = Stopwatch.GetTimestamp();
            Add(stage.ToString(), Stopwatch.GetElapsedTime(start, now));
            start = now;
        }

        /// <summary>A recorder for named sub-stages under <paramref name="prefix"/>, or null when off.</summary>
        internal static Action<string, TimeSpan>? SubStage(string prefix) =>
            Enabled ? (name, elapsed) => Add(prefix + name, elapsed) : null;

        internal static void AddObjects(int count)
        {
            if (Enabled) Interlocked.Add(ref _objects, count);
        }

        private static void Add(string key, TimeSpan elapsed) =>
            ElapsedTicks.AddOrUpdate(key, elapsed.Ticks, (_, total) => total + elapsed.Ticks);

        /// <summary>Totals recorded so far, one line a stage, and the object count.</summary>
        internal static string Report()
        {
            var sb = new StringBuilder();
            foreach (var kv in ElapsedTicks.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.AppendLine($"{kv.Key}\t{TimeSpan.FromTicks(kv.Value).TotalMilliseconds:F1} ms");
            sb.AppendLine($"objects\t{Interlocked.Read(ref _objects)}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Size and shape measures of one object mask on the segmentation grid, following
    /// CellProfiler's MeasureObjectSizeShape definitions.
    /// </summary>
    internal static class ObjectShape
    {
        internal readonly record struct Measures(double Perimeter, int ConvexArea, double MeanRadius, double MedianRadius);

        /// <param name="flatPixels">Pixels packed as y in the high 16 bits and x in the low 16 bits.</param>
        internal static Measures Measure(uint[] flatPixels, int gridWidth, int gridHeight)
        {
            if (flatPixels == null || flatPixels.Length == 0) return default;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (uint p in flatPixels)
            {
                int x = (int)(p & 0xFFFF), y = (int)(p >> 16);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            // One-pixel margin around the box so the object's edge meets background.
            int w = maxX - minX + 3, h = maxY - minY + 3;
            var mask = new byte[w * h];
            foreach (uint p in flatPixels)
                mask[((int)(p >> 16) - minY + 1) * w + (int)(p & 0xFFFF) - minX + 1] = 1;

            var m = new Measures(Perimeter(mask, w, h), ConvexArea(flatPixels, mask, w, h, minX, minY), 0, 0);
            return Radii(m, mask, w, h, minX, minY, gridWidth, gridHeight);
        }

        /// <summary>
        /// scikit-image's 4-neighbourhood perimeter: border pixels (object minus its cross
        /// erosion) weighted by their border-neighbour pattern, 1 per straight step, sqrt 2 per
        /// diagonal step and (1 + sqrt 2) / 2 at corners.
        /// </summary>
        private static double Perimeter(byte[] mask, int w, int h)
        {
            var border = new byte[w * h];
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    if (mask[i] == 0) continue;
                    bool interior = mask[i - 1] != 0 && mask[i + 1] != 0 && mask[i - w] != 0 && mask[i + w] != 0;
                    border[i] = (byte)(interior ? 0 : 1);
                }
            double sqrt2 = Math.Sqrt(2), corner = (1 + sqrt2) / 2, total = 0;
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    if (border[i] == 0) continue;
                    int code = 1
                        + 2 * (border[i - 1] + border[i + 1] + border[i - w] + border[i + w])
                        + 10 * (border[i - w - 1] + border[i - w + 1] + border[i + w - 1] + border[i + w + 1]);
                    total += code switch
                    {
                        5 or 7 or 15 or 17 or 25 or 27 => 1,
                        21 or 33 => sqrt2,
                        13 or 23 => corner,
                        _ => 0,
                    };
                }
            return total;
        }

        /// <summary>Pixels whose centres lie inside or on the convex hull of the object's pixel centres.</summary>
        private static int ConvexArea(uint[] flatPixels, byte[] mask, int w, int h, int minX, int minY)
        {
            var points = new Point[flatPixels.Length];
            for (int i = 0; i < flatPixels.Length; i++)
                points[i] = new Point((int)(flatPixels[i] & 0xFFFF) - minX, (int)(flatPixels[i] >> 16) - minY);
            Point[] hull = Cv2.ConvexHull(points);
            if (hull.Length < 3) return flatPixels.Length;
            int count = 0;
            for (int y = 0; y < h - 2; y++)
                for (int x = 0; x < w - 2; x++)
                    if (mask[(y + 1) * w + x + 1] != 0 || Cv2.PointPolygonTest(hull, new Point2f(x, y), false) >= 0)
                        count++;
            return count;
        }

        /// <summary>
        /// Mean and median distance from the object's pixels to the nearest pixel outside it; the
        /// grid edge does not count as outside.
        /// </summary>
        private static Measures Radii(Measures m, byte[] mask, int w, int h, int minX, int minY, int gridWidth, int gridHeight)
        {
            using var src = new Mat(h, w, MatType.CV_8UC1);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int gx = x - 1 + minX, gy = y - 1 + minY;
                    bool offGrid = gx < 0 || gy < 0 || gx >= gridWidth || gy >= gridHeight;
                    src.Set(y, x, (byte)(mask[y * w + x] != 0 || offGrid ? 255 : 0));
                }
            using var dist = new Mat();
            Cv2.DistanceTransform(src, dist, DistanceTypes.L2, DistanceTransformMasks.Precise);
            var values = new List<float>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (mask[y * w + x] != 0) values.Add(dist.At<float>(y, x));
            if (values.Count == 0) return m;
            values.Sort();
            int n = values.Count;
            double median = n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2.0;
            return m with { MeanRadius = values.Average(), MedianRadius = median };
        }
    }
}
