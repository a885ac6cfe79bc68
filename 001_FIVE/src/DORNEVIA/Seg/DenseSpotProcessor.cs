/*
 * Labels foreground pixels into connected components and, when an upper area bound and an
 * intensity image are given, splits components into spot-sized pieces. Labelling first runs with
 * no area bounds. Each component at or above the minimum area then gets a seed split: regions grow
 * from well-separated intensity maxima and are kept only when a valley lies between two seeds.
 * When a positive prominence is given, seed pieces that are still oversized, and oversized
 * components the seed split left whole, go to a prominence split. That split uses a prominence
 * tree and falls back to a budgeted threshold walk. Emitted pieces are packed into one pooled
 * pixel array with per-piece starts, centroids and right/down neighbour-pair counts, and a shared
 * workspace holds per-component buffers.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using CoreImageLoader;
using static CoreImageLoader.CoreLogicMath;

namespace DORNEVIA.Seg;

public static partial class DenseSpotProcessor
{
    /// <summary>
    /// Upper bound on seeds taken from one component; it also sizes the stack-allocated seed
    /// coordinate spans, and seed selection stops when it is reached.
    /// </summary>
    private const int MaxSeedsPerComponent = 256;
    /// <summary>
    /// Pieces with at most this many pixels count their neighbour pairs with a stack-allocated
    /// lookup table instead of a pooled array.
    /// </summary>
    private const int StackPairLookupCapacity = 256;
    /// <summary>
    /// Twice the capacity keeps the hash table at most half full, so a probe always meets an empty
    /// slot; 512 is also a power of two, as the mask in CountCardinalPairs requires.
    /// </summary>
    private const int StackPairLookupSlots = StackPairLookupCapacity * 2;
    /// <summary>
    /// The threshold step is the prominence divided by this, so a prominence of 100 walks in steps
    /// of 12, and any prominence below 8 walks in steps of 1.
    /// </summary>
    private const int ProminenceSplitStepsPerProminence = 8;
    // Work budget for the prominence split; the threshold walk stops once it is spent.
    private const long ProminenceSplitWorkLimit = 20_000_000L;

    /// <summary>
    /// Public entry point that works on the caller's intensity image. It builds a grid-space
    /// intensity and a fresh workspace, then defers to LabelComponentsOnGrid, which holds all of
    /// the splitting logic.
    /// </summary>
    public static ComponentLabelResult LabelComponents(
        byte[] foregroundMap,
        int[] sourceIndices,
        int sourceCount,
        int gridWidth,
        int gridHeight,
        int minArea,
        int maxArea,
        ushort[]? intensityPixels,
        int intensityWidth,
        int intensityHeight,
        int splitProminence = 0)
    {
        // A minimum of 0 becomes 1, and a maximum of 0 or less means unbounded; a positive maximum
        // below the minimum is raised to it, so minArea 5 with maxArea 3 gives the range 5..5.
        int effectiveMin = Math.Max(1, minArea);
        int effectiveMax = maxArea <= 0 ? int.MaxValue : Math.Max(effectiveMin, maxArea);
        if (effectiveMax == int.MaxValue)
        {
            // Never split components that have no upper area bound.
            return CoreLogicMath.LabelFilteredComponents(
                foregroundMap,
                sourceIndices,
                sourceCount,
                gridWidth,
                gridHeight,
                effectiveMin,
                effectiveMax);
        }

        using SpotIntensityGrid intensity = new(
            intensityPixels,
            intensityWidth,
            intensityHeight,
            gridWidth,
            gridHeight);
        using SpotComponentWorkspace workspace = new();
        // Both using declarations dispose the grid and workspace once this call returns; the
        // result is built in arrays allocated or rented inside the callee, so it does not keep
        // either of them alive.
        return LabelComponentsOnGrid(
            foregroundMap,
            sourceIndices,
            sourceCount,
            gridWidth,
            gridHeight,
            effectiveMin,
            effectiveMax,
            intensity.Pixels,
            splitProminence,
            workspace);
    }

    /// <summary>
    /// Labels the source pixels and splits oversized components using grid-space intensity
    /// and a reusable component workspace.
    /// </summary>
    internal static ComponentLabelResult LabelComponentsOnGrid(
        byte[] foregroundMap,
        int[] sourceIndices,
        int sourceCount,
        int gridWidth,
        int gridHeight,
        int minArea,
        int maxArea,
        ushort[]? gridIntensity,
        int splitProminence,
        SpotComponentWorkspace workspace)
    {
        // Repeats the bound normalisation because internal callers can reach this method directly
        // without passing through LabelComponents.
        int effectiveMin = Math.Max(1, minArea);
        int effectiveMax = maxArea <= 0 ? int.MaxValue : Math.Max(effectiveMin, maxArea);
        // Without intensity there is nothing to split on, so the labeller applies the area bounds
        // itself and its result goes straight to the caller.
        if (gridIntensity is null || effectiveMax == int.MaxValue)
        {
            return CoreLogicMath.LabelFilteredComponents(
                foregroundMap,
                sourceIndices,
                sourceCount,
                gridWidth,
                gridHeight,
                effectiveMin,
                effectiveMax);
        }
        // Labels with no area bounds so oversized components stay available for splitting;
        // undersized ones are skipped per component below. This result is scratch: its pixel array
        // goes back to the pool in the finally block.
        ComponentLabelResult components = CoreLogicMath.LabelFilteredComponents(
            foregroundMap, sourceIndices, sourceCount, gridWidth, gridHeight, 1, int.MaxValue);
        try
        {
        // The finally block still returns the scratch array on this early exit.
        if (components.ComponentCount == 0)
        {
            return EmptyResult();
        }
        // Seed spacing in the seed split is derived from this typical spot area.
        int expectedArea = FindTypicalArea(components, effectiveMin, effectiveMax);
        // Every emitted pixel comes from exactly one labelled component, so the labelled pixel
        // count bounds the output; the split appenders still check capacity and stop emitting when
        // a piece would not fit.
        int[] outputPixels = ArrayPool<int>.Shared.Rent(Math.Max(1, components.PixelCount));
        List<int> starts = new(Math.Max(4, components.ComponentCount));
        List<double> centroidX = new(Math.Max(4, components.ComponentCount));
        List<double> centroidY = new(Math.Max(4, components.ComponentCount));
        List<int> rightAdjacentPairs = new(Math.Max(4, components.ComponentCount));
        List<int> downAdjacentPairs = new(Math.Max(4, components.ComponentCount));
        int outputCount = 0;
        // One list is reused for every component and cleared before each seed split; it stays null
        // when prominence splitting is off.
        List<int[]>? splitCandidates = splitProminence > 0 ? new List<int[]>() : null;

        for (int component = 0; component < components.ComponentCount; component++)
        {
            int start = components.ComponentStart[component];
            int end = components.ComponentStart[component + 1];
            int area = end - start;
            if (area < effectiveMin)
            {
                // Fragments below the minimum area are neither emitted nor split.
                continue;
            }
            // Marks how many output components existed before the seed split, so the check below
            // can tell whether the split emitted anything.
            int firstSplitComponent = starts.Count;
            splitCandidates?.Clear();
            TryAppendSplitComponent(
                components.PixelIndices,
                start,
                end,
                foregroundMap,
                gridWidth,
                gridHeight,
                effectiveMin,
                effectiveMax,
                expectedArea,
                gridIntensity,
                workspace,
                outputPixels,
                ref outputCount,
                starts,
                centroidX,
                centroidY,
                rightAdjacentPairs,
                downAdjacentPairs,
                splitCandidates);
            // At least one seed piece was emitted, so the component counts as handled. If every
            // seed piece was oversized, nothing was emitted and the component falls through to the
            // checks below as a whole.
            if (starts.Count > firstSplitComponent)
            {
                // Oversized seed pieces are split further by prominence, each as its own pixel set
                // in grid indices.
                if (splitCandidates is not null)
                {
                    foreach (int[] candidate in splitCandidates)
                    {
                        AppendProminenceSplit(
                            candidate,
                            gridWidth,
                            gridHeight,
                            effectiveMin,
                            effectiveMax,
                            splitProminence,
                            gridIntensity,
                            workspace,
                            outputPixels,
                            ref outputCount,
                            starts,
                            centroidX,
                            centroidY,
                            rightAdjacentPairs,
                            downAdjacentPairs);
                    }
                }
                continue;
            }
            // The component kept its shape and fits the bounds, so it is copied with the centroid
            // and pair counts the labeller already computed.
            if (area <= effectiveMax)
            {
                AppendExistingComponent(
                    components,
                    component,
                    outputPixels,
                    ref outputCount,
                    starts,
                    centroidX,
                    centroidY,
                    rightAdjacentPairs,
                    downAdjacentPairs);
                continue;
            }
            // Oversized and not seed-split: with prominence splitting off, the component is left
            // out of the result.
            if (splitProminence > 0)
            {
                AppendProminenceSplit(
                    components.PixelIndices.AsSpan(start, area),
                    gridWidth,
                    gridHeight,
                    effectiveMin,
                    effectiveMax,
                    splitProminence,
                    gridIntensity,
                    workspace,
                    outputPixels,
                    ref outputCount,
                    starts,
                    centroidX,
                    centroidY,
                    rightAdjacentPairs,
                    downAdjacentPairs);
            }
        }

        // Copies the growing lists into exact-length arrays for the result.
        int count = starts.Count;
        int[] componentStart = new int[count + 1];
        double[] centroidXs = new double[count];
        double[] centroidYs = new double[count];
        int[] rightPairs = new int[count];
        int[] downPairs = new int[count];
        for (int i = 0; i < count; i++)
        {
            componentStart[i] = starts[i];
            centroidXs[i] = centroidX[i];
            centroidYs[i] = centroidY[i];
            rightPairs[i] = rightAdjacentPairs[i];
            downPairs[i] = downAdjacentPairs[i];
        }
        // Sentinel entry, so component i always spans ComponentStart[i] up to ComponentStart[i +
        // 1], including the last one.
        componentStart[count] = outputCount;
        return new ComponentLabelResult
        {
            PixelIndices = outputPixels,
            PixelCount = outputCount,
            ComponentCount = count,
            ComponentStart = componentStart,
            CentroidX = centroidXs,
            CentroidY = centroidYs,
            RightAdjacentPairs = rightPairs,
            DownAdjacentPairs = downPairs
        };
        }
        finally
        {
            // Returns the scratch labelling array to the shared pool; the result owns
            // outputPixels, which is a different rented array.
            if (components.PixelIndices is not null)
            {
                ArrayPool<int>.Shared.Return(components.PixelIndices);
            }
        }
    }

    /// <summary>
    /// Copies one labelled component unchanged into the output, reusing its precomputed centroid
    /// and pair counts instead of recounting them.
    /// </summary>
    private static void AppendExistingComponent(
        ComponentLabelResult source,
        int component,
        int[] outputPixels,
        ref int outputCount,
        List<int> starts,
        List<double> centroidX,
        List<double> centroidY,
        List<int> rightAdjacentPairs,
        List<int> downAdjacentPairs)
    {
        int start = source.ComponentStart[component];
        int count = source.ComponentStart[component + 1] - start;
        // The start is recorded before the copy, so the new component begins where the output
        // currently ends.
        starts.Add(outputCount);
        Array.Copy(source.PixelIndices, start, outputPixels, outputCount, count);
        outputCount += count;
        centroidX.Add(source.CentroidX[component]);
        centroidY.Add(source.CentroidY[component]);
        rightAdjacentPairs.Add(source.RightAdjacentPairs[component]);
        downAdjacentPairs.Add(source.DownAdjacentPairs[component]);
    }

    /// <summary>
    /// Mean area of the components that fall within the bounds, rounded and at least minArea; for
    /// example, areas 10, 20 and 300 with bounds 5..100 give 15. When none fit, it falls back to
    /// half the maximum, at least 4 and at least minArea, so bounds 5..100 give 50.
    /// </summary>
    private static int FindTypicalArea(ComponentLabelResult labels, int minArea, int maxArea)
    {
        long total = 0L;
        int count = 0;
        for (int component = 0; component < labels.ComponentCount; component++)
        {
            int area = labels.ComponentStart[component + 1] - labels.ComponentStart[component];
            if (area >= minArea && area <= maxArea)
            {
                total += area;
                count++;
            }
        }
        // Math.Round uses banker's rounding here, so a mean of 14.5 becomes 14 and 15.5 becomes
        // 16.
        return count > 0
            ? Math.Max(minArea, (int)Math.Round(total / (double)count))
            : Math.Max(minArea, Math.Max(4, maxArea / 2));
    }

    /// <summary>
    /// Splits one oversized pixel set by intensity prominence and appends the pieces that come
    /// back. It builds component-local intensities and the workspace layout, tries the prominence
    /// tree, and uses the threshold walk when the tree does not finish.
    /// </summary>
    private static void AppendProminenceSplit(
        ReadOnlySpan<int> componentPixels,
        int gridWidth,
        int gridHeight,
        int minArea,
        int maxArea,
        int prominence,
        ushort[] gridIntensity,
        SpotComponentWorkspace workspace,
        int[] outputPixels,
        ref int outputCount,
        List<int> starts,
        List<double> centroidX,
        List<double> centroidY,
        List<int> rightAdjacentPairs,
        List<int> downAdjacentPairs)
    {
        int area = componentPixels.Length;
        // An empty set yields nothing, and so does a prominence of 0 or less.
        if (area == 0 || prominence <= 0)
        {
            return;
        }

        SpotComponentWorkspace.EnsureCapacity(ref workspace.Values, area);
        // values is indexed by component-local position 0..area-1, in the same order as
        // componentPixels.
        int[] values = workspace.Values;
        int minX = gridWidth;
        int minY = gridHeight;
        int maxX = -1;
        int maxY = -1;
        int lowest = int.MaxValue;
        for (int local = 0; local < area; local++)
        {
            int pixel = componentPixels[local];
            // Row and column come from the flat grid index; for example, with a grid width of 10,
            // pixel 37 is at x 7, y 3.
            int y = pixel / gridWidth;
            int x = pixel - y * gridWidth;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            int value = gridIntensity[pixel];
            values[local] = value;
            if (value < lowest) lowest = value;
        }
        // The bounding box sizes the workspace layout. LocalOf, Positions and Stride come from it,
        // and the tree and the walk both read them for neighbour lookups.
        workspace.Prepare(componentPixels, gridWidth, minX, minY, maxX, maxY);
        // The split thresholds start at the component's lowest value and rise by this step.
        int step = Math.Max(1, prominence / ProminenceSplitStepsPerProminence);
        SpotProminenceTree tree = workspace.Tree;
        tree.Build(values, area, workspace.LocalOf, workspace.Positions, workspace.Stride, lowest, step);
        if (!tree.TrySplit(minArea, maxArea, prominence, ProminenceSplitWorkLimit, out List<int[]> pieces))
        {
            pieces = WalkThresholds(
                values,
                area,
                workspace.LocalOf,
                workspace.Positions,
                workspace.Stride,
                minArea,
                maxArea,
                prominence,
                lowest,
                step);
        }
        // Pieces come back as component-local indices, so each one is rewritten in place to grid
        // indices and sorted into raster order.
        foreach (int[] piece in pieces)
        {
            for (int i = 0; i < piece.Length; i++) piece[i] = componentPixels[piece[i]];
            Array.Sort(piece);
        }
        // Exact for ordering: disconnected child pieces never overlap, so first pixels differ.
        pieces.Sort(static (left, right) => left[0].CompareTo(right[0]));
        foreach (int[] piece in pieces)
        {
            // Stops at the first piece that would overflow the output, and later pieces are not
            // emitted.
            if (outputCount + piece.Length > outputPixels.Length)
            {
                return;
            }
            int start = outputCount;
            long sumX = 0;
            long sumY = 0;
            foreach (int pixel in piece)
            {
                outputPixels[outputCount++] = pixel;
                sumX += pixel % gridWidth;
                sumY += pixel / gridWidth;
            }
            starts.Add(start);
            // Centroid is the mean column and mean row of the piece, in grid units.
            centroidX.Add(sumX / (double)piece.Length);
            centroidY.Add(sumY / (double)piece.Length);
            CountCardinalPairs(outputPixels, start, piece.Length, gridWidth, gridHeight, out int rightPairs, out int downPairs);
            rightAdjacentPairs.Add(rightPairs);
            downAdjacentPairs.Add(downPairs);
        }
    }

    /// <summary>
    /// Threshold walk over component-local indices, used when the prominence tree
    /// does not complete the split. It stops once the work budget is spent.
    /// </summary>
    private static List<int[]> WalkThresholds(
        int[] values,
        int n,
        int[] localOf,
        int[] positions,
        int stride,
        int minArea,
        int maxArea,
        int prominence,
        int lowest,
        int step)
    {
        // member and visited hold generation stamps instead of booleans, so each Components call
        // starts fresh by bumping the generation instead of clearing the arrays.
        int[] member = new int[n];
        int[] visited = new int[n];
        int generation = 0;
        int[] queue = new int[n];
        // Eight-neighbour offsets in the workspace layout, where one row is Stride entries apart.
        int[] offsets = [-stride - 1, -stride, -stride + 1, -1, 1, stride - 1, stride, stride + 1];
        long work = 0L;

        List<int[]> finalPieces = new();
        int[] all = new int[n];
        for (int local = 0; local < n; local++) all[local] = local;
        // Each entry is a region of local indices and the threshold at which to cut it; the walk
        // starts from every pixel at the component's lowest value.
        Stack<(int[], int)> stack = new();
        stack.Push((all, lowest));
        // When the work budget runs out, regions still on the stack are not examined, and only the
        // pieces already finalised are returned.
        while (stack.Count > 0 && work < ProminenceSplitWorkLimit)
        {
            (int[] region, int level) = stack.Pop();
            foreach ((int[] piece, int peak) in Components(region, level))
            {
                // A part whose peak rises less than the prominence above the cut is dropped, and
                // so is a part below the minimum area. For example, with a prominence of 50, a cut
                // at 200 drops a part whose peak is 240.
                if (peak - level < prominence || piece.Length < minArea)
                {
                    continue;
                }
                // Too large: the same part is cut again one step higher, which lowers its area as
                // dimmer pixels fall below the cut.
                if (piece.Length > maxArea)
                {
                    stack.Push((piece, level + step));
                    continue;
                }
                // Even when the part fits the bounds, it is re-cut at the first higher threshold
                // that separates two prominent children, if there is one.
                int notify = Notification(piece, level, peak);
                if (notify >= 0)
                {
                    stack.Push((piece, notify));
                    continue;
                }
                finalPieces.Add(piece);
            }
        }
        return finalPieces;

        List<(int[] Piece, int Peak)> Components(
            int[] region,
            int level)
        {
            // A new generation invalidates the marks left by earlier calls; work grows by the
            // region size on every cut, including the cuts made inside Notification.
            int current = ++generation;
            work += region.Length;
            foreach (int local in region)
            {
                // Only region pixels at or above the cut become members, so a flood cannot leave
                // the region or cross pixels below the level.
                if (values[local] >= level)
                {
                    member[local] = current;
                }
            }
            List<(int[], int)> pieces = new();
            foreach (int start in region)
            {
                if (member[start] != current || visited[start] == current)
                {
                    continue;
                }
                visited[start] = current;
                int head = 0;
                int tail = 0;
                // Breadth-first flood over the eight neighbours; the peak tracks the highest value
                // met in the part.
                int peak = values[start];
                queue[tail++] = start;
                while (head < tail)
                {
                    int local = queue[head++];
                    if (values[local] > peak)
                    {
                        peak = values[local];
                    }
                    int anchor = positions[local];
                    foreach (int offset in offsets)
                    {
                        // A negative value in localOf means there is no component pixel at that
                        // position.
                        int next = localOf[anchor + offset];
                        if (next >= 0 && member[next] == current && visited[next] != current)
                        {
                            visited[next] = current;
                            queue[tail++] = next;
                        }
                    }
                }
                // The queue is shared between floods, so its filled slice is copied before the
                // next flood overwrites it.
                pieces.Add((queue.AsSpan(0, tail).ToArray(), peak));
            }
            return pieces;
        }

        int Notification(
            int[] piece,
            int lo,
            int hp)
        {
            // Tries cuts from one step above the current level up to the highest cut that can
            // still leave a prominent child. For example, a level of 100, step 10, peak 300 and
            // prominence 80 tries 110, 120 and so on up to 220.
            for (int threshold = lo + step;
                 threshold <= hp - prominence;
                 threshold += step)
            {
                int count = 0;
                foreach ((int[] child, int peak) in Components(piece,
                             threshold))
                {
                    // Returns the first threshold at which two children each rise at least the
                    // prominence above it, and -1 when none does.
                    if (peak - threshold >= prominence && ++count >= 2)
                    {
                        return threshold;
                    }
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// Seed split of one labelled component: intensity maxima kept an expected spot radius apart
    /// become seeds, the component is grown from them, and only when a real valley separates two
    /// seeds are the pieces emitted. A piece below the minimum area cancels the split; an
    /// oversized piece is handed back through splitCandidates (or dropped when that is null).
    /// </summary>
    private static void TryAppendSplitComponent(
        int[] pixelIndices,
        int start,
        int end,
        byte[] foregroundMap,
        int gridWidth,
        int gridHeight,
        int minArea,
        int maxArea,
        int expectedArea,
        ushort[] gridIntensity,
        SpotComponentWorkspace workspace,
        int[] outputPixels,
        ref int outputCount,
        List<int> starts,
        List<double> centroidX,
        List<double> centroidY,
        List<int> rightAdjacentPairs,
        List<int> downAdjacentPairs,
        List<int[]>? splitCandidates)
    {
        // Two pieces of at least minArea each must fit, so a component with minArea 6 needs at
        // least 12 pixels to be tried.
        int area = end - start;
        // Two pieces of at least the minimum area must fit.
        if (area < 2 * minArea)
        {
            return;
        }
        ReadOnlySpan<int> componentPixels = pixelIndices.AsSpan(start, area);
        SpotComponentWorkspace.EnsureCapacity(ref workspace.Values, area);
        int[] values = workspace.Values;
        int minX = gridWidth, minY = gridHeight, maxX = -1, maxY = -1;
        int lowest = int.MaxValue, highest = int.MinValue;
        List<(int Local, int Score)> candidates = new();
        for (int local = 0; local < area; local++)
        {
            int pixel = componentPixels[local];
            int y = pixel / gridWidth;
            int x = pixel - y * gridWidth;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            int value = gridIntensity[pixel];
            values[local] = value;
            if (value < lowest) lowest = value;
            if (value > highest) highest = value;
            // Local maxima are gathered during the same pass that records the values and the
            // bounding box.
            if (IsLocalMaximum(foregroundMap, pixel, value, gridIntensity, gridWidth, gridHeight))
            {
                candidates.Add((local, value));
            }
        }
        // With fewer than two maxima there is nothing to separate.
        if (candidates.Count < 2)
        {
            return;
        }
        // Strongest seeds first; equal scores keep raster order.
        candidates.Sort(static (a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Local.CompareTo(b.Local));
        // Seeds closer than the radius of a typical spot belong to the same spot.
        int minimumDistanceSquared = Math.Max(4, (int)Math.Round(expectedArea / Math.PI));
        // For example, an expected area of 50 gives 50 / π ≈ 15.9, which rounds to 16, so seeds
        // must be at least 4 pixels apart.
        Span<int> seedX = stackalloc int[MaxSeedsPerComponent];
        Span<int> seedY = stackalloc int[MaxSeedsPerComponent];
        int[] seedLocals = new int[MaxSeedsPerComponent];
        int[] seedScores = new int[MaxSeedsPerComponent];
        int seedCount = 0;
        // Greedy selection in score order: a candidate is kept only when it is far enough from
        // every seed already kept, so a weaker maximum near a stronger one is dropped.
        foreach ((int local, int score) in candidates)
        {
            int pixel = componentPixels[local];
            int x = pixel % gridWidth;
            int y = pixel / gridWidth;
            if (!IsFarEnoughFromSeeds(x, y, seedX, seedY, seedCount, minimumDistanceSquared))
            {
                continue;
            }
            seedX[seedCount] = x;
            seedY[seedCount] = y;
            seedLocals[seedCount] = local;
            seedScores[seedCount] = score;
            if (++seedCount == MaxSeedsPerComponent) break;
        }
        // Spacing may leave fewer than two seeds even when there were several maxima.
        if (seedCount < 2)
        {
            return;
        }
        // The layout is prepared only after enough seeds exist, so components with no split skip
        // this work.
        workspace.Prepare(componentPixels, gridWidth, minX, minY, maxX, maxY);
        // The rented array may be longer than area; only the first area entries are used.
        int[] assignment = ArrayPool<int>.Shared.Rent(area);
        try
        {
            // A false result means the seeds reached every pixel with no valley between them, or
            // some pixels were unreachable; either way the component is left for the caller's
            // other paths.
            if (!AssignGeodesicallyAndFindValley(area, seedLocals.AsSpan(0, seedCount), seedScores, seedCount,
                    workspace, highest - lowest, assignment))
            {
                return;
            }
            // Pixels are grouped by the index of the seed that claimed them, in seed order.
            List<int>[] members = new List<int>[seedCount];
            for (int local = 0; local < area; local++)
            {
                (members[assignment[local]] ??= new List<int>()).Add(componentPixels[local]);
            }
            List<int[]> pieces = new();
            foreach (List<int> member in members)
            {
                // A duplicate seed grows nothing and leaves no piece.
                if (member is null) continue;
                // Any piece under minArea cancels the whole split before anything is emitted, so
                // the output is not left half-written.
                if (member.Count < minArea) return;
                int[] piece = member.ToArray();
                Array.Sort(piece);
                pieces.Add(piece);
            }
            // Pieces are ordered by their first raster pixel, as in the prominence split.
            pieces.Sort(static (left, right) => left[0].CompareTo(right[0]));
            foreach (int[] piece in pieces)
            {
                // Oversized pieces are handed back instead of emitted.
                if (piece.Length > maxArea)
                {
                    splitCandidates?.Add(piece);
                    continue;
                }
                // An emission that would overflow the output stops here, and pieces already
                // appended stay in the result.
                if (outputCount + piece.Length > outputPixels.Length)
                {
                    return;
                }
                int first = outputCount;
                long sumX = 0;
                long sumY = 0;
                foreach (int pixel in piece)
                {
                    outputPixels[outputCount++] = pixel;
                    sumX += pixel % gridWidth;
                    sumY += pixel / gridWidth;
                }
                starts.Add(first);
                centroidX.Add(sumX / (double)piece.Length);
                centroidY.Add(sumY / (double)piece.Length);
                CountCardinalPairs(outputPixels, first, piece.Length, gridWidth, gridHeight, out int rightPairs, out int downPairs);
                rightAdjacentPairs.Add(rightPairs);
                downAdjacentPairs.Add(downPairs);
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(assignment);
        }
    }

    /// <summary>
    /// Counts right and down neighbour pairs within one extracted piece.
    /// The temporary pixel lookup uses primitive arrays rather than managed sorted collections.
    /// </summary>
    private static void CountCardinalPairs(
        int[] pixels,
        int start,
        int count,
        int gridWidth,
        int gridHeight,
        out int rightPairs,
        out int downPairs)
    {
        // Both counts stay zero on an invalid range or grid size.
        rightPairs = 0;
        downPairs = 0;
        if (pixels is null || count <= 0 || start < 0 || start >= pixels.Length ||
            gridWidth <= 0 || gridHeight <= 0)
        {
            return;
        }
        // The count is clamped so reads stay inside the pixel array.
        int available = Math.Min(count, pixels.Length - start);
        int slots = GetLookupSlots(available);
        int[]? rented = null;
        // Small pieces use a fixed 512-slot stack table; larger ones rent a power-of-two array and
        // use exactly that many slots, since a rented array can be longer than requested.
        Span<int> lookup = available <= StackPairLookupCapacity
            ? stackalloc int[StackPairLookupSlots]
            : (rented = ArrayPool<int>.Shared.Rent(slots)).AsSpan(0, slots);
        // Zero marks an empty slot, so the table must start cleared; a rented array can hold old
        // data.
        lookup.Clear();
        try
        {
            // The table length is a power of two, so masking wraps probe indices; for 512 slots
            // the mask is 511.
            int mask = lookup.Length - 1;
            // checked makes a width times height that overflows int throw instead of wrapping.
            int gridArea = checked(gridWidth * gridHeight);
            for (int i = 0; i < available; i++)
            {
                int pixel = pixels[start + i];
                // Pixels outside the grid are neither stored nor counted.
                if ((uint)pixel < (uint)gridArea)
                {
                    AddLookup(lookup, mask, pixel);
                }
            }
            for (int i = 0; i < available; i++)
            {
                int pixel = pixels[start + i];
                if ((uint)pixel >= (uint)gridArea)
                {
                    continue;
                }
                int x = pixel % gridWidth;
                // The x + 1 < gridWidth test stops the last pixel of a row from pairing with the
                // first pixel of the next row.
                if (x + 1 < gridWidth && ContainsLookup(lookup, mask, pixel + 1))
                {
                    rightPairs++;
                }
                // A down neighbour exists only when the pixel is not in the bottom row.
                if (pixel + gridWidth < gridArea &&
                    ContainsLookup(lookup, mask, pixel + gridWidth))
                {
                    downPairs++;
                }
            }
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<int>.Shared.Return(rented);
            }
        }
    }

    /// <summary>
    /// Smallest power of two at least twice the count and at least 4, capped at 2^30; for example,
    /// 300 pixels give 600 and then 1024 slots.
    /// </summary>
    private static int GetLookupSlots(int count)
    {
        int requested = Math.Max(4, count * 2);
        int slots = 4;
        while (slots < requested && slots < 1 << 30)
        {
            slots <<= 1;
        }
        return slots;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void AddLookup(Span<int> lookup, int mask, int pixel)
    {
        // Keys are stored as pixel + 1, so pixel 0 is not mistaken for the empty marker 0.
        int key = pixel + 1;
        // Multiplies by a fixed odd constant and masks to the table size, then probes linearly; a
        // key that is already present is not added twice.
        int index = (key * unchecked((int)2654435761)) & mask;
        while (true)
        {
            int existing = lookup[index];
            if (existing == 0)
            {
                lookup[index] = key;
                return;
            }
            if (existing == key)
            {
                return;
            }
            index = (index + 1) & mask;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ContainsLookup(Span<int> lookup, int mask, int pixel)
    {
        // Uses the same hashing and probe order as AddLookup, so a lookup follows the path an
        // insert took.
        int key = pixel + 1;
        int index = (key * unchecked((int)2654435761)) & mask;
        while (true)
        {
            int existing = lookup[index];
            if (existing == 0)
            {
                // An empty slot ends the probe chain, which proves the key is absent; the table is
                // never more than half full, so the loop ends.
                return false;
            }
            if (existing == key)
            {
                return true;
            }
            index = (index + 1) & mask;
        }
    }

    /// <summary>
    /// A seed must strictly beat preceding 8-neighbours and equal values on its right,
    /// lower-left, bottom, and lower-right. Since an equal pair has exactly one earlier
    /// point in raster order, the earlier-only comparison preserves original tie indices.
    /// </summary>
    private static bool IsLocalMaximum(byte[] foregroundMap, int pixel, int score, ushort[] gridIntensity, int gridWidth, int gridHeight)
    {
        // x and y come from the flat index, as in the split methods.
        int y = pixel / gridWidth;
        int x = pixel - y * gridWidth;
        // The unsigned comparison tests 1 ≤ x ≤ width − 2 and 1 ≤ y ≤ height − 2 at once; x = 0
        // becomes a very large unsigned value and fails, so border pixels take the slower path
        // below.
        if ((uint)(x - 1) < (uint)(gridWidth - 2) && (uint)(y - 1) < (uint)(gridHeight - 2))
        {
            int topLeft = pixel - gridWidth;
            int bottom = pixel + gridWidth;
            // The first four neighbours precede the pixel in raster order and win ties, while the
            // last four follow it and must be strictly higher to win.
            return !Outranks(foregroundMap, gridIntensity, topLeft - 1, score, true) &&
                   !Outranks(foregroundMap, gridIntensity, topLeft, score, true) &&
                   !Outranks(foregroundMap, gridIntensity, topLeft + 1, score, true) &&
                   !Outranks(foregroundMap, gridIntensity, pixel - 1, score, true) &&
                   !Outranks(foregroundMap, gridIntensity, pixel + 1, score, false) &&
                   !Outranks(foregroundMap, gridIntensity, bottom - 1, score, false) &&
                   !Outranks(foregroundMap, gridIntensity, bottom, score, false) &&
                   !Outranks(foregroundMap, gridIntensity, bottom + 1, score, false);
        }
        // Border path: neighbours outside the grid are skipped, and the earlier flag comes from
        // comparing flat indices.
        for (int dy = -1; dy <= 1; dy++)
        {
            int ny = y + dy;
            if ((uint)ny >= (uint)gridHeight)
            {
                continue;
            }
            for (int dx = -1; dx <= 1; dx++)
            {
                if ((dx == 0 && dy == 0) || unchecked((uint)(x + dx) >= (uint)gridWidth))
                {
                    continue;
                }
                int neighbour = ny * gridWidth + x + dx;
                bool earlier = neighbour < pixel;
                if (Outranks(foregroundMap, gridIntensity, neighbour, score, earlier))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A background neighbour never disqualifies a maximum. A foreground neighbour does so when it
    /// is brighter, or when it is equal and comes earlier in raster order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Outranks(byte[] foregroundMap, ushort[] gridIntensity, int neighbour, int score, bool earlier)
    {
        if (foregroundMap[neighbour] == 0)
        {
            return false;
        }
        int value = gridIntensity[neighbour];
        return value > score || (earlier && value == score);
    }

    /// <summary>
    /// Grows the seeds breadth-first across the component, carrying the lowest intensity met
    /// along each path, and reports whether any boundary between two seeds dips well below the
    /// weaker seed's score. Returns false when not every pixel is reached.
    /// </summary>
    private static unsafe bool AssignGeodesicallyAndFindValley(
        int pixelCount,
        ReadOnlySpan<int> seedLocals,
        int[] seedScores,
        int seedCount,
        SpotComponentWorkspace workspace,
        int range,
        int[] assignment)
    {
        // Multi-source breadth-first growth: all seeds are queued first, in ranked order, and each
        // pixel goes to the first seed that reaches it. distance holds the lowest intensity on the
        // path from that seed, not a hop count.
        int[] localOf = workspace.LocalOf;
        int[] positions = workspace.Positions;
        int[] values = workspace.Values;
        int stride = workspace.Stride;
        int[] queue = ArrayPool<int>.Shared.Rent(pixelCount);
        int[] distance = ArrayPool<int>.Shared.Rent(pixelCount);
        try
        {
            assignment.AsSpan(0, pixelCount).Fill(-1);
            int head = 0;
            int tail = 0;
            for (int seed = 0; seed < seedCount; seed++)
            {
                int local = seedLocals[seed];
                // A local already claimed by an earlier seed is not queued again.
                if (assignment[local] >= 0)
                {
                    continue;
                }
                assignment[local] = seed;
                distance[local] = seedScores[seed];
                queue[tail++] = local;
            }
            bool separated = false;
            // The valley must be deeper than this tolerance: at least 128, or a tenth of the
            // component's intensity range when that is larger.
            int tolerance = Math.Max(128, range / 10);
            Span<int> offsets = [-stride - 1, -stride, -stride + 1, -1, 1, stride - 1, stride, stride + 1];
            while (head < tail)
            {
                int local = queue[head++];
                int seed = assignment[local];
                int score = distance[local];
                int anchor = positions[local];
                for (int i = 0; i < offsets.Length; i++)
                {
                    int next = localOf[anchor + offsets[i]];
                    if (next < 0)
                    {
                        continue;
                    }
                    int otherSeed = assignment[next];
                    if (otherSeed < 0)
                    {
                        assignment[next] = seed;
                        // The path minimum carries forward: for example, a seed of 1000 crossing a
                        // pixel of 700 gives 700 to that pixel and to everything grown from it.
                        distance[next] = Math.Min(score, values[next]);
                        queue[tail++] = next;
                        continue;
                    }
                    if (otherSeed == seed)
                    {
                        continue;
                    }
                    // Where two seeds' regions touch, the bottleneck is the lower of the two path
                    // minima. With seeds 1000 and 900 and a bottleneck of 700, 700 + 128 < 900
                    // marks a valley; a bottleneck of 800 gives 928, which does not.
                    int width = Math.Min(score, distance[next]);
                    int expected = Math.Min(seedScores[seed], seedScores[otherSeed]);
                    if (width + tolerance < expected)
                    {
                        separated = true;
                    }
                }
            }
            // tail counts queued pixels, so a shortfall means part of the component was not
            // reachable from any seed.
            if (tail != pixelCount)
            {
                return false;
            }
            return separated;
        }
        finally
        {
            ArrayPool<int>.Shared.Return(queue);
            ArrayPool<int>.Shared.Return(distance);
        }
    }

    /// <summary>Keeps already-ranked seeds a minimum component-local distance apart.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsFarEnoughFromSeeds(
        int x,
        int y,
        ReadOnlySpan<int> seedX,
        ReadOnlySpan<int> seedY,
        int seedCount,
        int minimumDistanceSquared)
    {
        // The test is strict, so a candidate exactly at the minimum distance is accepted; with a
        // minimum of 16, a candidate 4 pixels away passes and one 3 pixels away fails.
        for (int i = 0; i < seedCount; i++)
        {
            int dx = x - seedX[i];
            int dy = y - seedY[i];
            if (dx * dx + dy * dy < minimumDistanceSquared)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The pixel array is rented, like the one returned on the split path, and ComponentStart holds
    /// only the zero sentinel.
    /// </summary>
    private static ComponentLabelResult EmptyResult()
    {
        return new ComponentLabelResult
        {
            PixelIndices = ArrayPool<int>.Shared.Rent(1),
            PixelCount = 0,
            ComponentCount = 0,
            ComponentStart = new int[1],
            CentroidX = Array.Empty<double>(),
            CentroidY = Array.Empty<double>(),
            RightAdjacentPairs = Array.Empty<int>(),
            DownAdjacentPairs = Array.Empty<int>()
        };
    }
}
