using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ComponentLabelResult = CoreImageLoader.CoreLogicMath.ComponentLabelResult;

namespace DORNEVIA.Seg;

/// <summary>
/// Grows accepted spot seeds one pixel at a time, breadth-first from every seed.
///
/// A neighbouring pixel joins a spot only if it reaches the floor, is brighter than
/// the local or the broader box mean by at least <see cref="MinAboveCounts"/>, keeps
/// at least <see cref="PeakFraction"/> of the strongest seed contrast of that spot and
/// does not rise by more than the downhill tolerance above the pixel it grows from.
/// A pixel that borders another spot is left out, so neighbouring spots stay apart.
/// </summary>
public sealed class SpotSeedGrowth
{
    /// <summary>
    /// Grow only while the new pixel still has this fraction of the strongest local
    /// seed contrast of its spot.
    /// </summary>
    public const double PeakFraction = 1.0 / 3.0;

    public const double WeakFraction = 1.000;

    /// <summary>
    /// Fraction of <see cref="MinAboveCounts"/> by which a new pixel's local contrast
    /// may exceed that of the pixel it grows from.
    /// </summary>
    public const double DownhillToleranceFraction = 0.25;

    /// <summary>Hard cap on how far a spot can grow from any of its seeds.</summary>
    public int MaxSteps { get; }

    /// <summary>Radius of the local higher-than-background estimate.</summary>
    public int LocalRadius { get; }

    /// <summary>
    /// Radius of the broader background estimate. A new pixel qualifies if it is
    /// bright enough against either the local or this broader box.
    /// </summary>
    public int BroadRadius { get; }

    /// <summary>
    /// Counts by which a new pixel must exceed the local or the broad box mean.
    /// </summary>
    public int MinAboveCounts { get; }

    /// <summary>
    /// Minimum value of a new pixel; zero or less disables the floor.
    /// </summary>
    public int FloorCounts { get; }

    public SpotSeedGrowth(int maxSteps, int localRadius, int broadRadius,
        int minAboveCounts, int floorCounts)
    {
        // A step limit of zero or less makes Apply return its input unchanged. MinAboveCounts is
        // at least 1, so the brightness test always needs a strictly positive excess.
        MaxSteps = Math.Max(0, maxSteps);
        LocalRadius = Math.Max(0, localRadius);
        BroadRadius = Math.Max(0, broadRadius);
        MinAboveCounts = Math.Max(1, minAboveCounts);
        FloorCounts = Math.Max(0, floorCounts);
    }

    /// <summary>Grow each component of <paramref name="labels"/> (grid space).</summary>
    public ComponentLabelResult Apply(
        ComponentLabelResult labels,
        int gridWidth, int gridHeight,
        int maxArea,
        ushort[] intensityPixels, int intensityWidth, int intensityHeight,
        IReadOnlySet<int>? blocked = null,
        IReadOnlySet<int>? allowed = null)
    {
        // Returns the same instance and does not touch the pool, so on this path the caller still
        // owns labels.PixelIndices.
        if (MaxSteps <= 0 || labels is null || labels.ComponentCount == 0) return labels!;
        if (intensityPixels is null || intensityWidth <= 0 || intensityHeight <= 0 ||
            intensityPixels.Length < (long)intensityWidth * intensityHeight) return labels;

        var field = GridField.Get(intensityPixels, intensityWidth, intensityHeight,
            gridWidth, gridHeight);
        int count = labels.ComponentCount;
        // A maxArea of zero or less means no area limit.
        int ceiling = maxArea <= 0 ? int.MaxValue : maxArea;

        // Sized for twice the seed count so that early growth does not force a rehash.
        var owner = new Dictionary<int, int>(Math.Max(16, labels.PixelCount * 2));
        var steps = new Dictionary<int, int>(Math.Max(16, labels.PixelCount * 2));
        var members = new List<int>[count];
        var memberCount = new int[count];
        var threshold = new double[count];
        var claim = new List<int>(labels.PixelCount);

        // Every seed starts owned by its component at step 0. Its threshold is PeakFraction of the
        // strongest seed contrast. For example, a peak of 90 gives a threshold of 30. If every
        // seed lies below its local mean, the peak is negative and so is the threshold.
        for (int c = 0; c < count; c++)
        {
            int s = labels.ComponentStart[c], e = labels.ComponentStart[c + 1];
            members[c] = new List<int>(e - s + 8);
            double peak = double.NegativeInfinity;
            for (int i = s; i < e; i++)
            {
                int px = labels.PixelIndices[i];
                owner[px] = c; steps[px] = 0;
                members[c].Add(px); claim.Add(px);
                peak = Math.Max(peak, field.Contrast(px, LocalRadius));
            }
            memberCount[c] = e - s;
            threshold[c] = PeakFraction * peak;
        }

        double above = Math.Floor(MinAboveCounts * 1.0);
        double tolerance = MinAboveCounts * DownhillToleranceFraction;
        // Seeds are queued by pixel index, not by component. Where two spots compete for a pixel,
        // the frontier that is dequeued first claims it. Sorting makes that outcome repeatable
        // across runs.
        claim.Sort();
        var queue = new Queue<int>(claim);

        while (queue.Count > 0)
        {
            int from = queue.Dequeue();
            int c = owner[from];
            // A spot whose seeds already fill the ceiling never grows. Its seeds are still kept,
            // so a spot can end up larger than maxArea.
            if (memberCount[c] >= ceiling || steps[from] >= MaxSteps) continue;

            double here = field.Contrast(from, LocalRadius);
            // Pixel indices are grid row-major, so gridWidth must match the width the field was
            // built with.
            int x = from % gridWidth, y = from / gridWidth;
            for (int dy = -1; dy <= 1 && memberCount[c] < ceiling; dy++)
            {
                int ny = y + dy;
                if (ny < 0 || ny >= gridHeight) continue;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int nx = x + dx;
                    if (dx == 0 && dy == 0) continue;
                    if (nx < 0 || nx >= gridWidth) continue;
                    int np = ny * gridWidth + nx;
                    // The first claim wins and is never reassigned. Seeds are never taken by
                    // another spot.
                    if (owner.ContainsKey(np)) continue;
                    if (blocked is not null && blocked.Contains(np)) continue;
                    if (allowed is not null && !allowed.Contains(np)) continue;
                    int value = field.Value(np);
                    if (FloorCounts > 0 && value < FloorCounts) continue;
                    double localHere = value - field.BoxMean(np, LocalRadius);
                    double broadHere = value - field.BoxMean(np, BroadRadius);
                    // The pixel must exceed the local box mean or the broad box mean by more than
                    // MinAboveCounts. Equality fails the test.
                    if (localHere <= above && broadHere <= above)
                        continue;

                    // Together these two tests mean: still locally bright, within the
                    // configured fraction of the strongest seed contrast of this spot,
                    // and not much above the pixel it grows from.
                    if (localHere < threshold[c]) continue;
                    // For example, MinAboveCounts 20 gives a tolerance of 5. From a pixel with
                    // contrast 40, a neighbour may reach at most 45.
                    if (localHere > here + tolerance) continue;

                    // A pixel that borders another spot stays free, so neighbouring
                    // spots do not merge.
                    if (TouchesOther(np, c, owner, gridWidth, gridHeight)) continue;

                    // Breadth-first order makes this the step distance from the nearest seed of
                    // the spot along claimed pixels.
                    owner[np] = c; steps[np] = steps[from] + 1;
                    members[c].Add(np); memberCount[c]++;
                    queue.Enqueue(np);
                    // This leaves the dx loop; the dy loop condition then stops the rest.
                    if (memberCount[c] >= ceiling) break;
                }
            }
        }

        int total = 0;
        for (int c = 0; c < count; c++) total += members[c].Count;

        var grown = new ComponentLabelResult
        {
            ComponentCount = count,
            PixelCount = total,
            PixelIndices = ArrayPool<int>.Shared.Rent(Math.Max(1, total)),
            ComponentStart = new int[count + 1],
            CentroidX = new double[count],
            CentroidY = new double[count],
            RightAdjacentPairs = new int[count],
            DownAdjacentPairs = new int[count],
        };

        int write = 0;
        for (int c = 0; c < count; c++)
        {
            grown.ComponentStart[c] = write;
            long sx = 0, sy = 0;
            int right = 0, down = 0;
            foreach (int px in members[c])
            {
                // Each component's pixels are written in claim order: its seeds first, then grown
                // pixels in breadth-first order.
                grown.PixelIndices[write++] = px;
                int x = px % gridWidth, y = px / gridWidth;
                sx += x; sy += y;
                // The x test stops a pixel at the right edge from pairing with the first pixel of
                // the next row. The down test needs no bound, because indices past the last row
                // are never in owner.
                if (x + 1 < gridWidth && owner.TryGetValue(px + 1, out int r) && r == c) right++;
                if (owner.TryGetValue(px + gridWidth, out int d) && d == c) down++;
            }
            int n = members[c].Count;
            grown.CentroidX[c] = n > 0 ? sx / (double)n : 0;
            grown.CentroidY[c] = n > 0 ? sy / (double)n : 0;
            grown.RightAdjacentPairs[c] = right;
            grown.DownAdjacentPairs[c] = down;
        }
        grown.ComponentStart[count] = write;

        // The input index array goes back to the shared pool. From here on, the caller must use
        // only the returned result.
        if (labels.PixelIndices is not null)
            ArrayPool<int>.Shared.Return(labels.PixelIndices, clearArray: false);
        return grown;
    }

    /// <summary>
    /// True if any of the eight neighbours belongs to a different component. Unowned neighbours do
    /// not count.
    /// </summary>
    private static bool TouchesOther(int pixel, int component,
        Dictionary<int, int> owner, int gridWidth, int gridHeight)
    {
        int x = pixel % gridWidth, y = pixel / gridWidth;
        for (int dy = -1; dy <= 1; dy++)
        {
            int ny = y + dy;
            if (ny < 0 || ny >= gridHeight) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                int nx = x + dx;
                if (dx == 0 && dy == 0) continue;
                if (nx < 0 || nx >= gridWidth) continue;
                if (owner.TryGetValue(ny * gridWidth + nx, out int o) && o != component)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Grid-sized intensity values with a summed-area table for box means. When the
    /// image and the grid differ in size, each grid pixel is the mean of the image
    /// pixels it covers. Fields are cached per pixel array and grid size.
    /// </summary>
    private sealed class GridField
    {
        /// <summary>
        /// Keyed on the array instance and released with it. Lazy makes concurrent callers share
        /// one build per grid size. Changing the array's contents after the first call leaves a
        /// stale field.
        /// </summary>
        private static readonly ConditionalWeakTable<ushort[], ConcurrentDictionary<(int, int), Lazy<GridField>>> Cache = new();
        private readonly int _width, _height, _stride;
        private readonly int[]? _values;
        private readonly ushort[]? _unbinned;
        private readonly long[] _table;

        private GridField(ushort[] pixels, int sourceWidth, int sourceHeight,
            int width, int height)
        {
            // The table has one extra zero row and zero column, so box sums need no edge cases.
            _width = width; _height = height; _stride = width + 1;
            _table = new long[_stride * (height + 1)];

            if (width == sourceWidth && height == sourceHeight)
            {
                _unbinned = pixels;
                BuildTable();
                return;
            }

            _values = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                // Source rows are split proportionally. For example, 10 source rows over 4 grid
                // rows give the bounds 0, 2, 5, 7 and 10. When the grid is taller than the source,
                // Math.Max still gives each grid row at least one source row.
                int sy0 = (int)((long)y * sourceHeight / height);
                int sy1 = Math.Max(sy0 + 1, (int)((long)(y + 1) * sourceHeight / height));
                sy1 = Math.Min(sourceHeight, sy1);
                for (int x = 0; x < width; x++)
                {
                    int sx0 = (int)((long)x * sourceWidth / width);
                    int sx1 = Math.Max(sx0 + 1, (int)((long)(x + 1) * sourceWidth / width));
                    sx1 = Math.Min(sourceWidth, sx1);
                    long sum = 0; int n = 0;
                    for (int yy = sy0; yy < sy1; yy++)
                        for (int xx = sx0; xx < sx1; xx++)
                        {
                            sum += pixels[yy * sourceWidth + xx]; n++;
                        }
                    // Integer division truncates the mean.
                    _values[y * width + x] = n == 0 ? 0 : (int)(sum / n);
                }
            }
            BuildTable();
        }

        private void BuildTable()
        {
            for (int y = 0; y < _height; y++)
            {
                long row = 0;
                for (int x = 0; x < _width; x++)
                {
                    row += Value(y * _width + x);
                    // Each entry holds the sum of everything above and to the left, inclusive: the
                    // entry above plus this row's running total.
                    _table[(y + 1) * _stride + x + 1] = _table[y * _stride + x + 1] + row;
                }
            }
        }

        public static GridField Get(ushort[] pixels, int sourceWidth, int sourceHeight,
            int width, int height)
        {
            var bySize = Cache.GetValue(pixels, _ => new());
            return bySize.GetOrAdd((width, height),
                _ => new(() => new GridField(pixels, sourceWidth, sourceHeight, width, height))).Value;
        }

        public int Value(int pixel)
            => _unbinned is not null ? _unbinned[pixel] : _values![pixel];

        /// <summary>Mean over the (2r+1)^2 box, clipped at the borders.</summary>
        public double BoxMean(int pixel, int radius)
        {
            int x = pixel % _width, y = pixel / _width;
            int x0 = Math.Max(0, x - radius), x1 = Math.Min(_width - 1, x + radius);
            int y0 = Math.Max(0, y - radius), y1 = Math.Min(_height - 1, y + radius);
            // Inclusion-exclusion over the four corners gives the sum of the clipped box.
            long sum = _table[(y1 + 1) * _stride + x1 + 1] - _table[y0 * _stride + x1 + 1]
                - _table[(y1 + 1) * _stride + x0] + _table[y0 * _stride + x0];
            // The floor keeps box means whole, like pixel values.
            return Math.Floor(sum / (double)((x1 - x0 + 1) * (y1 - y0 + 1)));
        }

        public double Contrast(int pixel, int radius) => Value(pixel) - BoxMean(pixel, radius);
    }
}
