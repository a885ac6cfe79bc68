/*
 * Refines spot outlines by growing each labelled component into a seeded watershed over a
 * background-subtracted image, then keeping only the pixels that stay connected above a
 * per-component level. Create computes the per-pixel residual (image minus a box-blurred or
 * opened-then-blurred background) and its Gaussian smooth once per image. Apply reuses both for
 * any label set of that image. It works inside a window around the labels, floods basins from
 * bright to dim starting at the label pixels, prunes each basin by connectivity and level, and
 * repacks the result with centroids and adjacency counts. With Reshape off, outlines grow by at
 * most one pixel.
 */
using static CoreImageLoader.CoreLogicMath;
using OpenCvSharp;

namespace DORNEVIA.Seg;

/// <summary>
/// Seeded watershed refinement of spot outlines, switchable between reshape and opening-based background removal.
/// </summary>
public sealed class SpotOutlineRefiner
{
    /// <summary>
    /// Residual of the image minus its background; used to rank each component's peak only when
    /// Reshape is off.
    /// </summary>
    private readonly float[] signal;
    /// <summary>
    /// Residual blurred with sigma 0.7; it drives flooding order, domain membership and level tests
    /// in both modes.
    /// </summary>
    private readonly float[] smooth;
    /// <summary>
    /// Half of the automatic threshold given to Create; pixels below it never join a domain, and it
    /// bounds every basin level from below.
    /// </summary>
    private readonly double floor;

    public int Width { get; }
    public int Height { get; }
    public bool Reshape { get; }
    public double MaxDistance { get; }

    private SpotOutlineRefiner(int width, int height, bool reshape, double maxDistance, double floor, float[] signal, float[] smooth)
    {
        Width = width; Height = height; Reshape = reshape; MaxDistance = maxDistance; this.floor = floor;
        this.signal = signal; this.smooth = smooth;
    }

    public static SpotOutlineRefiner Create(ushort[] pixels, int width, int height,
        double gridUm, bool reshape, double automaticThreshold)
    {
        // A non-positive or non-finite grid spacing falls back to 0.35 µm, so the divisions below
        // stay finite.
        if (gridUm <= 0 || !double.IsFinite(gridUm)) gridUm = 0.35;

        // With Reshape the background window scales with resolution: at 0.35 µm, round(1.4/0.35)=4
        // gives a 9-pixel kernel. Otherwise the kernel is fixed at 17.
        int spotSigma = reshape ? Math.Max(1, (int)Math.Round(1.4 / gridUm)) : 8;
        int kernel = 2 * spotSigma + 1;
        using var mat = new Mat(height, width, MatType.CV_32FC1);
        var values = new float[checked(width * height)];
        for (int i = 0; i < values.Length; i++) values[i] = pixels[i];
        mat.SetArray(values);
        using var morphological = new Mat();
        // Reshape subtracts a plain box mean. The other branch opens with an ellipse first, so the
        // background follows the image floor beneath structures smaller than the kernel rather
        // than their mean.
        if (reshape) Cv2.Blur(mat, morphological, new Size(kernel, kernel), null, BorderTypes.Replicate);
        else
        {
            using var element = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(kernel, kernel));
            using var opened = new Mat();
            Cv2.MorphologyEx(mat, opened, MorphTypes.Open, element, null, 1, BorderTypes.Replicate);
            Cv2.Blur(opened, morphological, new Size(kernel, kernel), null, BorderTypes.Replicate);
        }
        using var residual = new Mat();
        // The residual is negative where a pixel lies below its background.
        Cv2.Subtract(mat, morphological, residual);
        using var nativeSmooth = new Mat();
        Cv2.GaussianBlur(residual, nativeSmooth, new Size(), 0.7, 0, BorderTypes.Reflect101);
        residual.GetArray(out float[] signalValues);
        nativeSmooth.GetArray(out float[] smoothValues);
        // MaxDistance caps growth at 0.6 µm and at least one pixel; 0.6/0.35 gives about 1.71
        // pixels.
        return new SpotOutlineRefiner(width, height, reshape, Math.Max(1, 0.6 / gridUm), 0.5 * automaticThreshold, signalValues, smoothValues);
    }

    /// <summary>Returns new labels; the pixel buffer of the input labels is returned to the pool.</summary>
    public ComponentLabelResult Apply(ComponentLabelResult labels, IReadOnlySet<int>? blocked = null,
        IReadOnlySet<int>? allowed = null)
    {
        // Null or empty input comes back as is, and its buffer is not returned to the pool.
        if (labels == null || labels.ComponentCount == 0) return labels!;
        int components = labels.ComponentCount, ring = (int)Math.Ceiling(MaxDistance);
        int left = Width - 1, right = 0, top = Height - 1, bottom = 0;
        for (int i = 0; i < labels.PixelCount; i++)
        {
            int p = labels.PixelIndices[i];
            left = Math.Min(left, p % Width); right = Math.Max(right, p % Width);
            top = Math.Min(top, p / Width); bottom = Math.Max(bottom, p / Width);
        }
        // The work window is the bounding box of all labelled pixels, padded by the growth ring
        // and clamped to the image, so scratch arrays scale with the labels rather than the image.
        left = Math.Max(0, left - ring); top = Math.Max(0, top - ring);
        right = Math.Min(Width - 1, right + ring); bottom = Math.Min(Height - 1, bottom + ring);
        int w = right - left + 1, h = bottom - top + 1, n = checked(w * h);
        // Seeds hold component+1 on original pixels and basins hold the flood label; 0 means
        // unlabelled.
        var seeds = new int[n];
        var basins = new int[n];
        var domain = new bool[n];
        var levels = new double[components];
        var peakPixels = new int[components];

        var offsets = new List<(int X, int Y)>();
        // Disk offsets within MaxDistance. With MaxDistance 1.71 the ring is 2, but only the 3x3
        // block passes, since 2² exceeds 2.93.
        for (int y = -ring; y <= ring; y++) for (int x = -ring; x <= ring; x++)
            if (x * x + y * y <= MaxDistance * MaxDistance) offsets.Add((x, y));

        for (int component = 0; component < components; component++)
        {
            double peak = double.NegativeInfinity; int peakLocal = int.MaxValue;
            for (int j = labels.ComponentStart[component]; j < labels.ComponentStart[component + 1]; j++)
            {
                int p = labels.PixelIndices[j], local = PackedLocal(p, left, top, w);
                // The peak uses the smoothed residual under Reshape and the raw residual
                // otherwise; ties go to the lowest local index.
                seeds[local] = basins[local] = component + 1; double value = Reshape ? smooth[p] : signal[p];
                if (value > peak || (value == peak && local < peakLocal)) { peak = value; peakLocal = local; }
                int cx = local % w, cy = local / w;
                foreach (var off in offsets)
                {
                    int nx = cx + off.X, ny = cy + off.Y; if ((uint)nx >= (uint)w || (uint)ny >= (uint)h) continue;
                    int nl = ny * w + nx, np = PackedGlobal(nl, left, top, w);
                    // A pixel joins the flood domain only if it lies within MaxDistance of a
                    // component pixel, reaches the floor, is not blocked, and is in the allowed
                    // set when one is given.
                    if (smooth[np] >= floor && (blocked == null || !blocked.Contains(np))
                        && (allowed == null || allowed.Contains(np))) domain[nl] = true;
                }
            }
            peakPixels[component] = peakLocal;
            // The level is 30% (Reshape) or 40% of the peak, never below the floor; for example,
            // peak 50 and floor 8 give 20 without Reshape.
            levels[component] = Math.Max(floor, (Reshape ? 0.3 : 0.4) * peak);
        }

        // A min-queue on negated smooth values pops the brightest pixels first; Age breaks ties in
        // insertion order, so the flood is deterministic.
        var queue = new PriorityQueue<int, (float Height, long Age)>();
        long age = 0;
        for (int i = 0; i < n; i++)
        {
            if (seeds[i] == 0) continue;
            // Seed pixels enter the domain even when below the floor, so every component floods
            // from its own pixels.
            domain[i] = true;
            queue.Enqueue(i, (-smooth[PackedGlobal(i, left, top, w)], age++));
        }
        while (queue.TryDequeue(out int p, out var priority))
        {
            int x = p % w, y = p / w;
            void Push(int q, bool inside)
            {
                // Each pixel is labelled once, by the first basin to reach it, so neighbouring
                // basins compete along ridges.
                if (!inside || !domain[q] || basins[q] != 0) return;
                basins[q] = basins[p];
                // Taking the max of negated values makes a pixel's key never brighter than its
                // parent's, so flooding runs from bright to dim along each path.
                queue.Enqueue(q, (Math.Max(priority.Height, -smooth[PackedGlobal(q, left, top, w)]), age++));
            }
            Push(p - w, y > 0); Push(p - 1, x > 0); Push(p + 1, x + 1 < w); Push(p + w, y + 1 < h);
        }

        // Keep only pixels connected within their own basin that stay at or above the basin's level.
        var connected = new Queue<int>(n);
        var reached = new bool[n];
        if (Reshape)
        {
            // Reshape grows each basin from its component's brightest pixel.
            foreach (int index in peakPixels) { reached[index] = true; connected.Enqueue(index); }
        }
        else
        {
            // Otherwise every seed pixel starts the growth.
            for (int seed = 0; seed < n; seed++)
            {
                if (seeds[seed] == 0) continue;
                reached[seed] = true; connected.Enqueue(seed);
            }
        }
        while (connected.TryDequeue(out int p))
        {
            int x = p % w, y = p / w;
            void Visit(int q, bool inside)
            {
                // Growth stays inside the same basin and stops at pixels below that basin's level;
                // start pixels are enqueued without this test.
                if (!inside || reached[q] || basins[q] != basins[p]
                    || smooth[PackedGlobal(q, left, top, w)] < levels[basins[p] - 1]) return;
                reached[q] = true; connected.Enqueue(q);
            }
            Visit(p - w, y > 0); Visit(p - 1, x > 0); Visit(p + 1, x + 1 < w); Visit(p + w, y + 1 < h);
        }
        var final = new List<int>?[components];
        for (int i = 0; i < components; i++) final[i] = new List<int>();
        for (int p = 0; p < n; p++)
        {
            if (!reached[p]) continue;
            int basin = basins[p];
            if (!Reshape)
            {
                int x = p % w;
                // With Reshape off, a reached pixel survives only if it is an original pixel of
                // its basin or 4-adjacent to one. The p >= w and p + w < n checks guard the top
                // and bottom rows.
                bool border = seeds[p] == basin || (p >= w && seeds[p - w] == basin) || (x > 0 && seeds[p - 1] == basin)
                    || (x + 1 < w && seeds[p + 1] == basin) || (p + w < n && seeds[p + w] == basin);
                if (!border) continue;
            }
            final[basin - 1]?.Add(PackedGlobal(p, left, top, w));
        }
        int total = 0;
        foreach (var list in final)
        {
            total += list!.Count;
        }
        // The rented buffer can be longer than needed; only the first PixelCount entries are
        // filled.
        var pixels = System.Buffers.ArrayPool<int>.Shared.Rent(Math.Max(1, total));
        var start = new int[components + 1];
        var centroidX = new double[components]; var centroidY = new double[components];
        var rightPairs = new int[components]; var downPairs = new int[components];
        int pos = 0;
        for (int component = 0; component < components; component++)
        {
            start[component] = pos;
            var setComponent = new HashSet<int>(final![component]!);
            long sx = 0, sy = 0;
            foreach (int p in final[component]!)
            {
                pixels[pos++] = p; sx += p % Width; sy += p / Width;
                // Counts right and down neighbour pairs inside the component; the x+1 < Width
                // check stops a row-end pixel from pairing with the next row's start.
                if (p % Width + 1 < Width && setComponent.Contains(p + 1)) rightPairs[component]++;
                if (setComponent.Contains(p + Width)) downPairs[component]++;
            }
            centroidX[component] = (double)sx / final[component]!.Count;
            centroidY[component] = (double)sy / final[component]!.Count;
        }
        start[components] = pos;
        // The input's pixel buffer goes back to the shared pool here, so callers must not read the
        // old labels after Apply.
        System.Buffers.ArrayPool<int>.Shared.Return(labels.PixelIndices);
        return new ComponentLabelResult
        {
            ComponentCount = components,
            PixelCount = pos,
            PixelIndices = pixels,
            ComponentStart = start,
            CentroidX = centroidX,
            CentroidY = centroidY,
            RightAdjacentPairs = rightPairs,
            DownAdjacentPairs = downPairs
        };
    }

    /// <summary>
    /// For Width 100, left 10, top 20 and w 30, global 2515 (x 15, y 25) maps to 5*30+5=155, and
    /// PackedGlobal maps 155 back to 2515.
    /// </summary>
    private int PackedLocal(int p, int left, int top, int w) => (p / Width - top) * w + p % Width - left;
    private int PackedGlobal(int p, int left, int top, int w) => (p / w + top) * Width + p % w + left;
}
