/*
 * Turns a ladder of per-rung foreground masks into one labelled set of spots on a grid. For each
 * rung, components are labelled and reduced to candidates, each with a brightest peak pixel taken
 * from an intensity image resampled onto the grid by SpotIntensityGrid. Each candidate is
 * filtered, then accepted by flooding out from its peak over pixels that no earlier spot has
 * claimed. All accepted spots are packed into a single ComponentLabelResult. The workspace,
 * created only for dense labelling, owns a SpotProminenceTree: Prepare maps a pixel list into a
 * padded local grid, Build turns quantized values into a max-tree, and TrySplit cuts that tree
 * into pieces by prominence within a work limit.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using CoreImageLoader;

namespace DORNEVIA.Seg;

/// <summary>
/// Builds spot candidates independently for every foreground ladder rung, discarding a
/// component when a peak near its own was already accepted at an earlier rung.
/// Pixels are then claimed from the accepted peaks downward so adjacent spots remain separate
/// without one object swallowing a brighter neighbour merely because the noise floor falls.
/// </summary>
public static class AdaptiveSpotProcessor
{
    /// <summary>
    /// Half-width of the square window searched for earlier peaks: 2 gives a 5×5 neighbourhood
    /// around a candidate's peak.
    /// </summary>
    private const int DuplicatePeakRadius = 2;

    /// <summary>
    /// Returns one component per accepted spot, in acceptance order: rung by rung, and within a
    /// rung by the candidate sort below. Pixel indices are row-major grid positions, y * gridWidth
    /// + x, and a non-null hessian must have the grid's dimensions.
    /// </summary>
    public static CoreLogicMath.ComponentLabelResult LabelComponents(
        IReadOnlyList<byte[]> foregroundMaps,
        int[] sourceIndices,
        int sourceCount,
        int gridWidth,
        int gridHeight,
        int minArea,
        int maxArea,
        bool dense,
        ushort[]? intensityPixels,
        int intensityWidth,
        int intensityHeight,
        HessianSpotFilter? hessian = null,
        IReadOnlySet<int>? localOnlyBlockedPixels = null,
        int splitProminence = 0)
    {
        if (hessian is not null && (hessian.Width != gridWidth || hessian.Height != gridHeight))
            throw new ArgumentException("Hessian peak grid must match the spot mask.", nameof(hessian));
        // A minArea below 1 is raised to 1, a maxArea of zero or less means no upper bound, and
        // max is never below min; for example, minArea 0 and maxArea 0 give 1 and int.MaxValue.
        int min = Math.Max(1, minArea);
        int max = maxArea <= 0 ? int.MaxValue : Math.Max(min, maxArea);
        if (foregroundMaps == null || foregroundMaps.Count == 0) return EmptyResult();
        // Disposal at the end of the call returns the resampled buffer when one had to be rented.
        // A missing or mis-sized image leaves Pixels null, so every peak intensity is 0.
        using var intensity = new SpotIntensityGrid(intensityPixels, intensityWidth,
            intensityHeight, gridWidth, gridHeight);
        // Scratch buffers are only needed by the dense labeller and are reused across all rungs.
        using var workspace = dense ? new SpotComponentWorkspace() : null;
        var claimed = new HashSet<int>();
        var acceptedPeaks = new HashSet<int>();
        var accepted = new List<Accepted>();

        for (int level = 0; level < foregroundMaps.Count; level++)
        {
            // Snapshot of peaks from earlier rungs only, so spots accepted within this rung never
            // suppress one another through the radius check; overlap between them is settled by
            // the claimed set instead.
            var previousPeaks = new HashSet<int>(acceptedPeaks);
            var map = foregroundMaps[level];
            // A missing map, or one shorter than the grid, skips the rung; checked makes an
            // oversized grid throw OverflowException rather than wrap.
            if (map == null || map.Length < checked(gridWidth * gridHeight)) continue;
            var labels = dense
                ? DenseSpotProcessor.LabelComponentsOnGrid(map, sourceIndices, sourceCount,
                    gridWidth, gridHeight, min, max, intensity.Pixels,
                    splitProminence, workspace)
                : CoreLogicMath.LabelFilteredComponents(map, sourceIndices, sourceCount,
                    gridWidth, gridHeight, min, max);
            try
            {
                var candidates = BuildCandidates(labels, intensity.Pixels);
                // Brightest peak first. Equal peaks put the smaller component first, and equal
                // sizes fall back to the lower peak index, so the order is deterministic even
                // without an intensity image.
                candidates.Sort((left, right) =>
                {
                    int order = right.PeakIntensity.CompareTo(left.PeakIntensity);
                    return order != 0 ? order
                        : left.Pixels.Length == right.Pixels.Length
                            ? left.PeakPixel.CompareTo(right.PeakPixel)
                            : left.Pixels.Length.CompareTo(right.Pixels.Length);
                });
                foreach (var candidate in candidates)
                {
                    // A candidate the Hessian filter rejects is dropped before any other test.
                    if (hessian != null && !hessian.Accepts(candidate.Pixels)) continue;
                    // At the first rung, a component that is mostly locally blocked is dropped
                    // unless a later rung also covers one of its pixels.
                    if (level == 0 && localOnlyBlockedPixels != null &&
                        !HasBroaderSupport(candidate.Pixels, foregroundMaps) &&
                        IsMostlyBlocked(candidate, localOnlyBlockedPixels)) continue;
                    // A peak accepted at an earlier rung within DuplicatePeakRadius in both x and
                    // y marks this component as the same spot seen again.
                    if (HasNearbyPeak(candidate.PeakPixel, previousPeaks, gridWidth, gridHeight)) continue;
                    // Only the 4-connected part reachable from the peak through unclaimed pixels
                    // is kept. A later, looser rung that engulfs an accepted spot therefore leaves
                    // that spot's pixels with it, and the remainder must still meet the area
                    // bounds.
                    var pixels = ConnectedUnclaimedPixels(candidate.Pixels, candidate.PeakPixel,
                        claimed, gridWidth, gridHeight);
                    // An empty result from a claimed or missing peak always fails here, because
                    // min is at least 1.
                    if (pixels.Length < min || pixels.Length > max) continue;
                    Measure(pixels, gridWidth, out var x, out var y, out var rightPairs, out var downPairs);
                    accepted.Add(new Accepted
                    {
                        Pixels = pixels,
                        PeakPixel = candidate.PeakPixel,
                        X = x,
                        Y = y,
                        RightAdjacentPairs = rightPairs,
                        DownAdjacentPairs = downPairs
                    });
                    // Recorded now, but only consulted from the next rung on, through
                    // previousPeaks.
                    acceptedPeaks.Add(candidate.PeakPixel);
                    foreach (int pixel in pixels) claimed.Add(pixel);
                }
            }
            finally
            {
                // BuildCandidates has already copied every component's slice, so the labeller's
                // index array goes back to the shared pool even when a step above throws.
                if (labels.PixelIndices != null)
                    ArrayPool<int>.Shared.Return(labels.PixelIndices);
            }
        }
        // The result's PixelIndices is rented from the shared pool and can be longer than
        // PixelCount.
        return BuildResult(accepted);
    }


    /// <summary>
    /// True when any pixel of the component is set in any rung after the first; null maps and
    /// out-of-range indices are ignored.
    /// </summary>
    private static bool HasBroaderSupport(int[] pixels, IReadOnlyList<byte[]> foregroundMaps)
    {
        for (int level = 1; level < foregroundMaps.Count; level++)
        {
            var map = foregroundMaps[level];
            if (map == null) continue;
            foreach (int pixel in pixels)
                if ((uint)pixel < (uint)map.Length && map[pixel] != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// A component counts as blocked when its peak is blocked or at least half its pixels are. With
    /// 5 pixels, 3 blocked gives 6 &gt;= 5 and drops it, while 2 blocked gives 4 &lt; 5 and keeps
    /// it.
    /// </summary>
    private static bool IsMostlyBlocked(Candidate candidate, IReadOnlySet<int> blocked)
    {
        if (blocked.Contains(candidate.PeakPixel)) return true;
        int count = 0;
        foreach (int pixel in candidate.Pixels) if (blocked.Contains(pixel)) count++;
        return count * 2 >= candidate.Pixels.Length;
    }

    /// <summary>
    /// Copies each labelled component out of the shared index array and finds its brightest pixel,
    /// with ties going to the lowest index. With no intensity image every value is 0, so the peak
    /// is simply the lowest index. Components with no pixels are skipped.
    /// </summary>
    private static List<Candidate> BuildCandidates(
        CoreLogicMath.ComponentLabelResult labels,
        ushort[]? gridIntensity)
    {
        var result = new List<Candidate>(labels.ComponentCount);
        for (int component = 0; component < labels.ComponentCount; component++)
        {
            // ComponentStart holds ComponentCount + 1 offsets, so component c spans
            // ComponentStart[c] up to, but not including, ComponentStart[c + 1].
            int start = labels.ComponentStart[component];
            int count = labels.ComponentStart[component + 1] - start;
            if (count <= 0) continue;
            var pixels = new int[count];
            Array.Copy(labels.PixelIndices!, start, pixels, 0, count);
            int peak = pixels[0];
            int peakValue = gridIntensity == null ? 0 : (int)gridIntensity[peak];
            for (int index = 1; index < pixels.Length; index++)
            {
                int gridPixel = pixels[index];
                int intensity = gridIntensity == null ? 0 : (int)gridIntensity[gridPixel];
                if (intensity > peakValue || (intensity == peakValue && gridPixel < peak))
                {
                    peak = gridPixel;
                    peakValue = intensity;
                }
            }
            result.Add(new Candidate { Pixels = pixels, PeakPixel = peak, PeakIntensity = peakValue });
        }
        return result;
    }

    /// <summary>
    /// Checks the square of side 2 * DuplicatePeakRadius + 1 around the peak, clipped to the grid.
    /// The unsigned comparisons reject negative and too-large coordinates in one test.
    /// </summary>
    private static bool HasNearbyPeak(int peak, HashSet<int> acceptedPeaks, int width, int height)
    {
        int x = peak % width, y = peak / width;
        for (int dy = -DuplicatePeakRadius; dy <= DuplicatePeakRadius; dy++)
        {
            int yy = y + dy;
            if ((uint)yy >= (uint)height) continue;
            for (int dx = -DuplicatePeakRadius; dx <= DuplicatePeakRadius; dx++)
            {
                int xx = x + dx;
                if ((uint)xx < (uint)width && acceptedPeaks.Contains(yy * width + xx)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Breadth-first flood in four directions over the candidate's unclaimed pixels, starting at
    /// the peak. available doubles as the visited set, because each pixel is removed from it when
    /// queued. Returns empty when the peak is claimed or is not part of the candidate.
    /// </summary>
    private static int[] ConnectedUnclaimedPixels(int[] candidatePixels, int peakPixel,
        HashSet<int> claimed, int width, int height)
    {
        if (claimed.Contains(peakPixel)) return Array.Empty<int>();
        var available = new HashSet<int>(candidatePixels.Length);
        foreach (int pixel in candidatePixels)
            if (!claimed.Contains(pixel)) available.Add(pixel);
        if (!available.Remove(peakPixel)) return Array.Empty<int>();

        var connected = new List<int>(candidatePixels.Length) { peakPixel };
        for (int cursor = 0; cursor < connected.Count; cursor++)
        {
            int pixel = connected[cursor];
            int x = pixel % width;
            // The column checks stop left and right steps from wrapping into the neighbouring row.
            if (x > 0) Add(pixel - 1);
            if (x + 1 < width) Add(pixel + 1);
            if (pixel >= width) Add(pixel - width);
            if (pixel + width < checked(width * height)) Add(pixel + width);
        }
        return connected.ToArray();

        void Add(int pixel)
        {
            if (available.Remove(pixel)) connected.Add(pixel);
        }
    }

    /// <summary>
    /// The centroid is the mean grid column and row of the pixels. rightPairs counts horizontally
    /// adjacent pairs within a row and downPairs vertically adjacent ones; a 2×2 block gives 2 and
    /// 2.
    /// </summary>
    private static void Measure(int[] pixels, int width, out double x, out double y,
        out int rightPairs, out int downPairs)
    {
        long sumX = 0, sumY = 0;
        rightPairs = 0;
        downPairs = 0;
        var set = new HashSet<int>(pixels);
        foreach (int pixel in pixels)
        {
            sumX += pixel % width;
            sumY += pixel / width;
            // The column test keeps the last pixel of a row from pairing with the first pixel of
            // the next row.
            if (set.Contains(pixel + 1) && (pixel % width) + 1 < width) rightPairs++;
            if (set.Contains(pixel + width)) downPairs++;
        }
        // An empty list yields a centroid of 0,0 instead of dividing by zero.
        x = pixels.Length == 0 ? 0.0 : sumX / (double)pixels.Length;
        y = pixels.Length == 0 ? 0.0 : sumY / (double)pixels.Length;
    }

    /// <summary>
    /// Packs spots back to back into one index array, with ComponentStart as prefix offsets whose
    /// final entry equals the total. With no spots, one element is still rented and PixelCount
    /// stays 0.
    /// </summary>
    private static CoreLogicMath.ComponentLabelResult BuildResult(List<Accepted> accepted)
    {
        int total = 0;
        foreach (var item in accepted) total += item.Pixels.Length;
        var result = new CoreLogicMath.ComponentLabelResult
        {
            ComponentCount = accepted.Count,
            PixelCount = total,
            PixelIndices = ArrayPool<int>.Shared.Rent(Math.Max(1, total)),
            ComponentStart = new int[accepted.Count + 1],
            CentroidX = new double[accepted.Count],
            CentroidY = new double[accepted.Count],
            RightAdjacentPairs = new int[accepted.Count],
            DownAdjacentPairs = new int[accepted.Count]
        };
        int cursor = 0;
        for (int index = 0; index < accepted.Count; index++)
        {
            var spot = accepted[index];
            result.ComponentStart[index] = cursor;
            spot.Pixels.CopyTo(result.PixelIndices, cursor);
            cursor += spot.Pixels.Length;
            result.CentroidX[index] = spot.X;
            result.CentroidY[index] = spot.Y;
            result.RightAdjacentPairs[index] = spot.RightAdjacentPairs;
            result.DownAdjacentPairs[index] = spot.DownAdjacentPairs;
        }
        result.ComponentStart[accepted.Count] = cursor;
        return result;
    }

    private static CoreLogicMath.ComponentLabelResult EmptyResult()
        => BuildResult(new List<Accepted>());

    /// <summary>
    /// A component from one rung before claiming: its full pixel list, its brightest pixel and that
    /// pixel's intensity.
    /// </summary>
    private sealed class Candidate
    {
        public int[] Pixels { get; init; } = Array.Empty<int>();
        public int PeakPixel { get; init; }
        public int PeakIntensity { get; init; }
    }

    /// <summary>
    /// A spot that passed every test, holding only the pixels it claimed, its centroid and its
    /// adjacency counts.
    /// </summary>
    private sealed class Accepted
    {
        public int[] Pixels { get; init; } = Array.Empty<int>();
        public int PeakPixel { get; init; }
        public double X { get; init; }
        public double Y { get; init; }
        public int RightAdjacentPairs { get; init; }
        public int DownAdjacentPairs { get; init; }
    }
}

/// <summary>
/// Flat storage for a local-maximum forest. Nodes, children and pixel lists are kept in
/// pooled index arrays instead of object graphs.
/// </summary>
internal sealed class SpotProminenceTree : IDisposable
{
    /// <summary>
    /// Per node, indexed by local pixel number: the quantized level, the subtree pixel count and
    /// the highest raw value in the subtree. The last two are totals only on level representatives.
    /// </summary>
    private int[] _levels = Array.Empty<int>();
    private int[] _counts = Array.Empty<int>();
    private int[] _peaks = Array.Empty<int>();
    /// <summary>
    /// Children of a node form a singly linked list through firstChild and nextSibling; -1 ends a
    /// list.
    /// </summary>
    private int[] _firstChild = Array.Empty<int>();
    private int[] _nextSibling = Array.Empty<int>();
    /// <summary>
    /// The pixels at a node's own level are linked the same way through nextPixel.
    /// </summary>
    private int[] _firstPixel = Array.Empty<int>();
    private int[] _nextPixel = Array.Empty<int>();
    /// <summary>
    /// Nodes with no parent, one for each connected region of the input.
    /// </summary>
    private int[] _roots = Array.Empty<int>();
    /// <summary>
    /// The next four arrays serve Build as parent links, union-find links, level order and sort
    /// keys, then serve TrySplit as its search stack, pending stack, accepted list and pending
    /// levels. TrySplit therefore needs a completed Build, and it overwrites the parent links.
    /// </summary>
    private int[] _parentOrSearch = Array.Empty<int>();
    private int[] _unionOrPending = Array.Empty<int>();
    private int[] _orderOrAccepted = Array.Empty<int>();
    private int[] _pendingLevels = Array.Empty<int>();
    private int[] _buckets = Array.Empty<int>();
    /// <summary>
    /// _lowest and _step map a level back to a value as _lowest + level * _step.
    /// </summary>
    private int _lowest, _step, _count, _rootCount;

    /// <summary>
    /// Builds a max-tree over count pixels. Each value is quantized to (value - lowest) / step, so
    /// step must be non-zero, and pixels are visited from the highest level down. Each pixel adopts
    /// the union-find roots of its already-visited 8-neighbours as children. positions gives each
    /// pixel's cell in a padded local grid, and localOf maps cells back to pixel numbers or -1.
    /// Neighbour offsets stay in bounds only when that grid has a border of -1 cells, as Prepare
    /// lays out.
    /// </summary>
    internal void Build(int[] values, int count, int[] localOf, int[] positions, int stride,
        int lowest, int step)
    {
        _lowest = lowest;
        _step = step;
        _count = count;
        _rootCount = 0;
        int node = count;
        SpotComponentWorkspace.EnsureCapacity(ref _levels, node);
        SpotComponentWorkspace.EnsureCapacity(ref _counts, node);
        SpotComponentWorkspace.EnsureCapacity(ref _peaks, node);
        SpotComponentWorkspace.EnsureCapacity(ref _firstChild, node);
        SpotComponentWorkspace.EnsureCapacity(ref _nextSibling, node);
        SpotComponentWorkspace.EnsureCapacity(ref _firstPixel, node);
        SpotComponentWorkspace.EnsureCapacity(ref _nextPixel, node);
        SpotComponentWorkspace.EnsureCapacity(ref _roots, node);
        SpotComponentWorkspace.EnsureCapacity(ref _parentOrSearch, node);
        SpotComponentWorkspace.EnsureCapacity(ref _unionOrPending, node);
        SpotComponentWorkspace.EnsureCapacity(ref _orderOrAccepted, node);
        SpotComponentWorkspace.EnsureCapacity(ref _pendingLevels, node);
        var firstChild = _firstChild;
        var firstPixel = _firstPixel;
        var parent = _parentOrSearch;
        var order = _orderOrAccepted;
        var unionParent = _unionOrPending;
        // -1 marks an empty child list, an empty pixel list and a pixel the union-find has not
        // reached yet.
        firstChild.AsSpan(0, node).Fill(-1);
        firstPixel.AsSpan(0, node).Fill(-1);
        unionParent.AsSpan(0, node).Fill(-1);
        int highestLevel = 0;
        for (int pixel = 0; pixel < node; pixel++)
        {
            _levels[pixel] = (values[pixel] - lowest) / step;
            highestLevel = Math.Max(highestLevel, _levels[pixel]);
            _peaks[pixel] = values[pixel];
            _counts[pixel] = 1;
        }
        // Uses a counting sort when the level range is small next to the pixel count; 100 pixels,
        // for example, allow levels up to 400. That sort is stable, so equal levels stay in pixel
        // order. Larger ranges fall back to Array.Sort keyed by a copy of the levels.
        if (highestLevel <= Math.Max(256L, 4L * node))
        {
            int buckets = highestLevel + 1;
            SpotComponentWorkspace.EnsureCapacity(ref _buckets, buckets);
            Array.Clear(_buckets, 0, buckets);
            for (int pixel = 0; pixel < node; pixel++) _buckets[_levels[pixel]]++;
            int start = 0;
            for (int level = 0; level < buckets; level++)
            {
                int run = _buckets[level];
                _buckets[level] = start;
                start += run;
            }
            for (int pixel = 0; pixel < node; pixel++) order[_buckets[_levels[pixel]]++] = pixel;
        }
        else
        {
            _levels.AsSpan(0, node).CopyTo(_pendingLevels);
            for (int pixel = 0; pixel < node; pixel++) order[pixel] = pixel;
            Array.Sort(_pendingLevels, order, 0, node);
        }
        // Links the union-find tree holding neighbor under current. Empty cells (-1) and pixels
        // not yet visited are ignored. The path to the root is compressed, and nothing changes
        // when the neighbour already belongs to current's tree.
        void Join(int neighbor, int current)
        {
            if (neighbor < 0 || unionParent[neighbor] < 0) return;
            int root = neighbor;
            while (unionParent[root] != root) root = unionParent[root];
            while (neighbor != root)
            {
                int next = unionParent[neighbor];
                unionParent[neighbor] = root;
                neighbor = next;
            }
            if (root == current) return;
            parent[root] = current;
            unionParent[root] = current;
        }
        // Highest level first, so every neighbour already joined sits at or above the current
        // level. The current pixel becomes the new root and the tree parent of each region it
        // merges.
        for (int orderIndex = node - 1; orderIndex >= 0; orderIndex--)
        {
            int pixel = order[orderIndex];
            parent[pixel] = unionParent[pixel] = pixel;
            int xy = positions[pixel];
            Join(localOf[xy - stride - 1], pixel);
            Join(localOf[xy - stride], pixel);
            Join(localOf[xy - stride + 1], pixel);
            Join(localOf[xy - 1], pixel);
            Join(localOf[xy + 1], pixel);
            Join(localOf[xy + stride - 1], pixel);
            Join(localOf[xy + stride], pixel);
            Join(localOf[xy + stride + 1], pixel);
        }
        // A parent that shares its own parent's level is skipped, so every node hangs
        // directly under the representative of that level.
        for (int orderIndex = 0; orderIndex < node; orderIndex++)
        {
            int child = order[orderIndex];
            int root = parent[child];
            // Ascending order guarantees that parent[root] was already redirected, so one lookup
            // per pixel suffices.
            if (_levels[root] == _levels[parent[root]])
                parent[child] = parent[root];
        }
        // Walking top down again, each node adds its pixel count and highest value into its
        // representative before that representative is itself visited, so the totals cover the
        // whole subtree.
        for (int orderIndex = node - 1; orderIndex >= 0; orderIndex--)
        {
            int child = order[orderIndex];
            int representative = parent[child];
            if (child == representative) continue;
            _counts[representative] += _counts[child];
            _peaks[representative] = Math.Max(_peaks[representative], _peaks[child]);
        }
        var nextSibling = _nextSibling;
        var nextPixel = _nextPixel;
        var roots = _roots;
        // A pixel at its parent's level joins that parent's pixel list. Any other pixel is a node
        // of its own, listed among its parent's children or, when it is its own parent, among the
        // roots.
        for (int pixel = 0; pixel < node; pixel++)
        {
            int root = parent[pixel];
            int representative = _levels[pixel] == _levels[root] ? root : pixel;
            nextPixel[pixel] = firstPixel[representative];
            firstPixel[representative] = pixel;
            if (representative == pixel)
            {
                if (root == pixel) roots[_rootCount++] = pixel;
                else { nextSibling[pixel] = firstChild[root]; firstChild[root] = pixel; }
            }
        }
    }

    /// <summary>
    /// Returns every pooled array and resets the counts; a later Build rents the arrays afresh
    /// through EnsureCapacity.
    /// </summary>
    public void Dispose()
    {
        SpotComponentWorkspace.Return(ref _levels);
        SpotComponentWorkspace.Return(ref _counts);
        SpotComponentWorkspace.Return(ref _peaks);
        SpotComponentWorkspace.Return(ref _firstChild);
        SpotComponentWorkspace.Return(ref _nextSibling);
        SpotComponentWorkspace.Return(ref _firstPixel);
        SpotComponentWorkspace.Return(ref _nextPixel);
        SpotComponentWorkspace.Return(ref _roots);
        SpotComponentWorkspace.Return(ref _parentOrSearch);
        SpotComponentWorkspace.Return(ref _unionOrPending);
        SpotComponentWorkspace.Return(ref _orderOrAccepted);
        SpotComponentWorkspace.Return(ref _pendingLevels);
        SpotComponentWorkspace.Return(ref _buckets);
        _count = _rootCount = 0;
    }

    /// <summary>
    /// Cuts the tree into pieces of local pixel numbers whose area lies within [minArea, maxArea]
    /// and whose peak stands at least prominence above its cut value, splitting where two children
    /// keep that prominence. An explicit stack holds (node, level) pairs, where node -1 stands for
    /// all roots at level 0. It returns false with pieces null once the estimated work reaches
    /// workLimit; an empty tree succeeds with no pieces.
    /// </summary>
    internal bool TrySplit(int minArea, int maxArea, int prominence, long workLimit,
        out List<int[]>? pieces)
    {
        pieces = null;
        var accepted = _orderOrAccepted;
        var pending = _unionOrPending;
        var search = _parentOrSearch;
        int acceptedCount = 0, pendingCount = 0, searchCount = 0;
        if (_count == 0)
        {
            pieces = new List<int[]>();
            return true;
        }
        pending[pendingCount] = -1;
        _pendingLevels[pendingCount++] = 0;
        long workDone = 0;

        while (pendingCount > 0)
        {
            int node = pending[--pendingCount];
            int level = _pendingLevels[pendingCount];
            // Each visit charges the subtree's pixel count, or every pixel for the virtual root.
            workDone += node < 0 ? _count : _counts[node];
            if (workDone >= workLimit) return false;
            if (node < 0)
            {
                for (int root = 0; root < _rootCount; root++) search[searchCount++] = _roots[root];
            }
            else
            {
                search[searchCount++] = node;
            }
            while (searchCount > 0)
            {
                int current = search[--searchCount];
                // A node below the cut level is not part of any component at that threshold, so
                // the search passes through to its children.
                if (_levels[current] < level)
                {
                    for (int child = _firstChild[current]; child >= 0;
                         child = _nextSibling[child])
                        search[searchCount++] = child;
                    continue;
                }
                int area = _counts[current];
                int peak = _peaks[current];
                int cutLevel = _lowest + level * _step;
                // Components that are too small, or whose peak stands less than prominence above
                // the cut value, are dropped together with all their descendants.
                if (area < minArea || peak - cutLevel < prominence) continue;
                // This is the highest level at which the peak still stands prominence above the
                // cut; for example, lowest 0, step 10, prominence 30 and peak 95 give 6.
                int excessLevel = (peak - prominence - _lowest) / _step;
                if (area > maxArea)
                {
                    // An oversized component is revisited one rung higher, or just above the
                    // level its prominence still allows, instead of being accepted.
                    int oversizedLevel = Math.Min(_levels[current] + 1, excessLevel + 1);
                    // Re-queuing at excessLevel + 1 makes the next visit drop the node: with the
                    // numbers above, the cut at level 7 is 70, and 95 - 70 = 25 is under 30. The
                    // charge covers the rungs skipped.
                    workDone += (long)(oversizedLevel - level - 1) * area;
                    pending[pendingCount] = current;
                    _pendingLevels[pendingCount++] = oversizedLevel;
                    if (workDone >= workLimit) return false;
                    continue;
                }
                // A node with two prominent branches is re-queued at the level where they
                // separate, so its children are searched there. Otherwise the whole node is
                // accepted as one piece.
                int splitLevel = FindSplitLevel(current, prominence);
                int subtractedTo = splitLevel >= 0 ? splitLevel : excessLevel;
                workDone += (long)(subtractedTo - level) * area;
                if (splitLevel >= 0)
                {
                    pending[pendingCount] = current;
                    _pendingLevels[pendingCount++] = splitLevel;
                }
                else
                {
                    accepted[acceptedCount++] = current;
                }
                if (workDone >= workLimit) return false;
            }
        }

        // Each accepted node becomes a piece by gathering its own pixel list and those of all its
        // descendants. The search stack is empty at this point, so it is reused.
        pieces = new List<int[]>(acceptedCount);
        for (int acceptedIndex = 0; acceptedIndex < acceptedCount; acceptedIndex++)
        {
            int root = accepted[acceptedIndex];
            var piece = new int[_counts[root]];
            int fill = 0;
            search[searchCount++] = root;
            while (searchCount > 0)
            {
                int node = search[--searchCount];
                for (int pixel = _firstPixel[node]; pixel >= 0; pixel = _nextPixel[pixel])
                    piece[fill++] = pixel;
                for (int child = _firstChild[node]; child >= 0; child = _nextSibling[child])
                    search[searchCount++] = child;
            }
            pieces.Add(piece);
        }
        return true;
    }

    /// <summary>
    /// Follows the single prominent child downward, counting at each node the children whose peak
    /// stands at least prominence above the next level's value. Two or more return that level, none
    /// returns -1, and exactly one continues into that child.
    /// </summary>
    private int FindSplitLevel(int node, int prominence)
    {
        while (true)
        {
            int level = _levels[node] + 1;
            int cutLevel = _lowest + level * _step;
            int continuing = -1;
            for (int child = _firstChild[node]; child >= 0; child = _nextSibling[child])
            {
                if (_peaks[child] - cutLevel < prominence) continue;
                if (continuing >= 0) return level;
                continuing = child;
            }
            if (continuing < 0) return -1;
            node = continuing;
        }
    }
}

/// <summary>
/// Pooled scratch for the dense labeller: a padded local grid for one pixel set plus the prominence
/// tree built on it. Buffers grow through the shared ArrayPool and are returned on Dispose.
/// </summary>
internal sealed class SpotComponentWorkspace : IDisposable
{
    /// <summary>
    /// LocalOf maps a padded-grid cell to the pixel's position in the list given to Prepare, or -1;
    /// Positions is the reverse map.
    /// </summary>
    internal int[] LocalOf = Array.Empty<int>();
    internal int[] Positions = Array.Empty<int>();
    internal int[] Values = Array.Empty<int>();
    internal int Stride { get; private set; }
    internal SpotProminenceTree Tree { get; } = new();

    /// <summary>
    /// Lays pixels into the box from (minX, minY) to (maxX, maxY) with a one-cell border on every
    /// side. Stride is therefore the box width plus 2, and a pixel at (minX, minY) lands at cell
    /// Stride + 1. The -1 border keeps all eight neighbour lookups in Build inside the array,
    /// provided every pixel lies within the box.
    /// </summary>
    internal void Prepare(ReadOnlySpan<int> pixels, int width,
        int minX, int minY, int maxX, int maxY)
    {
        Stride = checked(maxX - minX + 3);
        int count = checked(Stride * (maxY - minY + 3));
        EnsureCapacity(ref LocalOf, count);
        EnsureCapacity(ref Positions, pixels.Length);
        LocalOf.AsSpan(0, count).Fill(-1);
        for (int index = 0; index < pixels.Length; index++)
        {
            int pixel = pixels[index];
            int position = ((pixel / width - minY + 1) * Stride) + (pixel % width - minX + 1);
            Positions[index] = position;
            LocalOf[position] = index;
        }
    }

    /// <summary>
    /// Grows by renting a new array and returning the old one without copying, so callers refill
    /// after each call. An array already large enough is kept and may be longer than count.
    /// </summary>
    internal static void EnsureCapacity(ref int[] buffer, int count)
    {
        if (buffer.Length >= count) return;
        int[] replacement = ArrayPool<int>.Shared.Rent(count);
        Return(ref buffer);
        buffer = replacement;
    }

    internal static void Return(ref int[] buffer)
    {
        // Array.Empty placeholders never came from the pool, so they are not handed to it.
        if (buffer.Length == 0) return;
        ArrayPool<int>.Shared.Return(buffer);
        buffer = Array.Empty<int>();
    }

    public void Dispose()
    {
        Return(ref LocalOf); Return(ref Positions); Return(ref Values);
        Tree.Dispose();
    }
}

/// <summary>
/// Intensity image averaged down onto the spot grid. The source is used as is when its size
/// already matches the grid; otherwise a pooled buffer is rented and returned on dispose.
/// </summary>
internal readonly struct SpotIntensityGrid : IDisposable
{
    /// <summary>
    /// Null when the source is missing, has a non-positive size or is shorter than its stated size,
    /// or when the grid size is non-positive.
    /// </summary>
    internal ushort[]? Pixels { get; }
    private readonly bool _rented;

    internal SpotIntensityGrid(ushort[]? source, int sourceWidth, int sourceHeight,
        int gridWidth, int gridHeight)
    {
        Pixels = null;
        _rented = false;
        if (source == null || sourceWidth <= 0 || sourceHeight <= 0 ||
            source.Length < (long)sourceWidth * sourceHeight || gridWidth <= 0 || gridHeight <= 0)
            return;
        // A matching size shares the caller's array without copying, and nothing is returned to
        // the pool later.
        if (sourceWidth == gridWidth && sourceHeight == gridHeight)
        {
            Pixels = source;
            return;
        }
        var result = ArrayPool<ushort>.Shared.Rent(checked(gridWidth * gridHeight));
        try
        {
            for (int gy = 0; gy < gridHeight; gy++)
            {
                // Each grid cell averages the source block from floor(g * source / grid) up to
                // floor((g + 1) * source / grid), widened to at least one pixel. A 10-wide source
                // on a 4-wide grid uses columns 0-1, 2-4, 5-6 and 7-9, while a 2-wide source on 4
                // cells uses each column twice.
                int sourceY = (int)((long)gy * sourceHeight / gridHeight);
                int endY = Math.Min(sourceHeight,
                    Math.Max(sourceY + 1, (int)((long)(gy + 1) * sourceHeight / gridHeight)));
                for (int gx = 0; gx < gridWidth; gx++)
                {
                    int sourceX = (int)((long)gx * sourceWidth / gridWidth);
                    int endX = Math.Min(sourceWidth,
                        Math.Max(sourceX + 1, (int)((long)(gx + 1) * sourceWidth / gridWidth)));
                    long sum = 0;
                    for (int y = sourceY; y < endY; y++)
                        for (int x = sourceX; x < endX; x++)
                            sum += source[y * sourceWidth + x];
                    // The mean is truncated toward zero and always fits a ushort, being an average
                    // of ushort values.
                    result[gy * gridWidth + gx] = (ushort)(sum / ((long)(endX - sourceX) * (endY - sourceY)));
                }
            }
            Pixels = result;
            _rented = true;
        }
        catch
        {
            // An exception during averaging returns the rented buffer before rethrowing.
            ArrayPool<ushort>.Shared.Return(result);
            throw;
        }
    }

    public void Dispose()
    {
        // Only a buffer rented in the constructor goes back to the pool; a shared source array is
        // left alone.
        if (_rented && Pixels != null) ArrayPool<ushort>.Shared.Return(Pixels);
    }
}
