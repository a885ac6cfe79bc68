/*
 * Assigns each pixel of a grid to at most one segmented cell and a compartment (Primary, Collar,
 * Distal or Extended), then uses that map to give labelled spots to cells. BuildCore sorts the
 * objects, claims each cell's mask pixels through Claim's priority rules, optionally grows an
 * Extended compartment with distance floods, and lays out each cell's pixels by compartment.
 * Owners and Compartments are then the shared state that the spot methods read. GetSpots and
 * GetSpotPreview label spot maps against pixel sets drawn from that state, and AssignSpots picks
 * each component's owner by majority. LabelsFor and AppendBoundingSpots repackage one cell's
 * spots, so ownership must be fully built before any spot call.
 */
using System.Collections;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using static CoreImageLoader.CoreLogicMath;
using FIVE.Geometry;

namespace DORNEVIA.Seg;

public sealed partial class CellRegionOwnership
{
    public const byte Primary   = 1;
    public const byte Collar    = 2;
    public const byte Distal    = 3;
    public const byte Extended  = 4;
    public const string Rule = "stable-mask-frontier-v2; existing compartments first; nearest owned mask fallback; object-ID ties; reach only clips ownership; whole-spot majority";

    /// <summary>
    /// True when any spot layer uses the bounding scope. AssignSpots then places ownerless
    /// components with the nearest cell whose crop box holds their centroid, instead of dropping
    /// them.
    /// </summary>
    private bool _bounding;
    // Blockers never change once ownership is built, so they are computed
    // once on first use.
    private readonly Lazy<SpotBlockers> _spotBlockers;

    public int Width  { get; }
    public int Height { get; }
    public double ScaleX { get; }
    public double ScaleY { get; }
    /// <summary>
    /// Indexed by y * Width + x over the ownership grid. Holds -1 for an unowned pixel, otherwise
    /// the owning Cell.Index.
    /// </summary>
    public int[] Owners { get; }
    /// <summary>
    /// Parallel to Owners. Holds 1 to 4 for owned pixels and stays 0 where Owners is -1, so
    /// Cell.Pixels slot 0 is never filled.
    /// </summary>
    public byte[] Compartments { get; }
    public IReadOnlyList<Cell> Cells => _cells;

    /// <summary>
    /// Built on first access and never rebuilt. CropBoxPixels.Contains reads the live arrays, but
    /// its materialized copy is a snapshot taken at first set operation.
    /// </summary>
    private IReadOnlySet<int>? _growthPixels;
    private IReadOnlySet<int>? _outlinePixels;
    private IReadOnlySet<int> GrowthPixels =>
        _growthPixels ??= new CropBoxPixels(this);
    private IReadOnlySet<int> OutlinePixels =>
        _outlinePixels ??= new CropBoxPixels(this, includeExtended: true);

    /// <summary>
    /// Stays empty when no usable foreground was supplied, which makes IsCellMaskForeground return
    /// false for every pixel.
    /// </summary>
    private byte[] _foreground = Array.Empty<byte>();
    private readonly List<Cell> _cells = new();
    private readonly Dictionary<SegObject, Cell> _byObject = new();
    /// <summary>
    /// Cache of labelled spots per argument tuple. Array members compare by reference, so a
    /// different byte[] with equal contents is a new key. The Lazy wrapper makes a concurrent
    /// GetOrAdd race label only once, even if two Lazy instances get created.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(byte[] Map, int Min, int Max, bool Dense, ushort[]? Intensity, HessianSpotFilter? Hessian, int SplitProminence, (SpotSeedGrowth? Growth, SpotGrid Grid, SpotPeakSplitter? PeakSplit, SpotOutlineRefiner? Outline) Options), Lazy<Spot[]>> _spots = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(IReadOnlyList<byte[]> Maps, int Min, int Max, bool Dense, ushort[]? Intensity, HessianSpotFilter? Hessian, int SplitProminence, (SpotSeedGrowth? Growth, SpotGrid Grid, SpotPeakSplitter? PeakSplit, SpotOutlineRefiner? Outline) Options), Lazy<Spot[]>> _adaptiveSpots = new();

    /// <summary>
    /// Only BuildCore calls this constructor. Every pixel starts unowned (-1) in compartment 0
    /// until Claim or GrowExtended writes it.
    /// </summary>
    private CellRegionOwnership(int width, int height, int sourceWidth, int sourceHeight)
    {
        _spotBlockers = new(BuildSpotBlockers);
        Width = width;
        Height = height;
        // Source pixels per ownership pixel. For example, a 2048-wide source on a 512-wide grid
        // gives ScaleX = 4, and Distance and the flood step costs multiply by it.
        ScaleX = sourceWidth / (double)width;
        ScaleY = sourceHeight / (double)height;
        // checked makes an oversized width * height throw OverflowException instead of wrapping to
        // a wrong array size.
        Owners = new int[checked(width * height)];
        Array.Fill(Owners, -1);
        Compartments = new byte[Owners.Length];
    }

    /// <summary>
    /// The unsigned cast rejects negative indices and indices past the end in one comparison.
    /// </summary>
    internal bool IsCellMaskForeground(int pixel) =>
        (uint)pixel < (uint)_foreground.Length && _foreground[pixel] != 0;

    /// <summary>
    /// Builds ownership only when the settings ask for extended reach,
    /// bounding spots or adjusted compartments; otherwise returns null.
    /// </summary>
    internal static CellRegionOwnership? BuildWhenEnabled(
        IEnumerable<SegObject> objects,
        int width,
        int height,
        int sourceWidth,
        int sourceHeight,
        CropImageSettings settings,
        byte[]? foreground,
        double pixelWidthMicrons = 0,
        double pixelHeightMicrons = 0)
    {
        // A null settings object counts as nothing enabled.
        if (settings == null ||
            (!settings.Extended_Enabled && !SpotCompartmentScopes.AnyBounding(settings) &&
             !SegmentationMaskAdjustments.RequiresAdjustedCompartments(settings)))
        {
            return null;
        }
        return Build(objects, width, height, sourceWidth, sourceHeight, settings, foreground,
            pixelWidthMicrons, pixelHeightMicrons);
    }

    /// <summary>
    /// The production path. It seeds floods only from exposed pixels, uses the FIFO flood, and
    /// fills background with the single float two-pass sweep.
    /// </summary>
    public static CellRegionOwnership Build(
        IEnumerable<SegObject> objects,
        int width, int height, int sourceWidth, int sourceHeight,
        CropImageSettings settings, byte[]? foreground, double pixelWidthMicrons = 0, double pixelHeightMicrons = 0)
        => BuildCore(objects, width, height, sourceWidth, sourceHeight, settings, foreground,
            pixelWidthMicrons, pixelHeightMicrons, seedOnlyExposedPixels: true, optimizedFlood: true,
            AutoBackgroundMode.VectorFloatTwoPass);

    /// <summary>
    /// The test entry points below differ only in seeding, flood and background mode, so their
    /// results can be compared with Build's. This one uses double sweeps repeated until no distance
    /// changes, vectorized when AVX2 and SSE4.1 exist.
    /// </summary>
    internal static CellRegionOwnership? BuildWithConvergedDoubleAutoBackgroundForTesting(
        IEnumerable<SegObject> objects,
        int width, int height, int sourceWidth, int sourceHeight,
        CropImageSettings settings, byte[]? foreground, double pixelWidthMicrons = 0, double pixelHeightMicrons = 0)
        => BuildCore(objects, width, height, sourceWidth, sourceHeight, settings, foreground,
            pixelWidthMicrons, pixelHeightMicrons, seedOnlyExposedPixels: true, optimizedFlood: true,
            AutoBackgroundMode.VectorDouble);

    /// <summary>
    /// Uses the scalar repeat-until-stable double relaxation for the background stage.
    /// </summary>
    internal static CellRegionOwnership? BuildWithScalarAutoBackgroundForTesting(
        IEnumerable<SegObject> objects,
        int width, int height, int sourceWidth, int sourceHeight,
        CropImageSettings settings, byte[]? foreground, double pixelWidthMicrons = 0, double pixelHeightMicrons = 0)
        => BuildCore(objects, width, height, sourceWidth, sourceHeight, settings, foreground,
            pixelWidthMicrons, pixelHeightMicrons, seedOnlyExposedPixels: true, optimizedFlood: true,
            AutoBackgroundMode.ScalarDouble);

    /// <summary>
    /// Uses a second queue-driven flood for the background stage instead of sweeps.
    /// </summary>
    internal static CellRegionOwnership? BuildWithQueuedAutoBackgroundForTesting(
        IEnumerable<SegObject> objects,
        int width, int height, int sourceWidth, int sourceHeight,
        CropImageSettings settings, byte[]? foreground, double pixelWidthMicrons = 0, double pixelHeightMicrons = 0)
        => BuildCore(objects, width, height, sourceWidth, sourceHeight, settings, foreground,
            pixelWidthMicrons, pixelHeightMicrons, seedOnlyExposedPixels: true, optimizedFlood: true,
            AutoBackgroundMode.Queued);

    /// <summary>
    /// Seeds every owned pixel, not only exposed ones, and uses the priority-queue reference flood
    /// in both stages.
    /// </summary>
    internal static CellRegionOwnership? BuildWithAllSeedsForTesting(
        IEnumerable<SegObject> objects,
        int width, int height, int sourceWidth, int sourceHeight,
        CropImageSettings settings, byte[]? foreground, double pixelWidthMicrons = 0, double pixelHeightMicrons = 0)
        => BuildCore(objects, width, height, sourceWidth, sourceHeight, settings, foreground,
            pixelWidthMicrons, pixelHeightMicrons, seedOnlyExposedPixels: false, optimizedFlood: false,
            AutoBackgroundMode.Queued);

    /// <summary>
    /// The build runs in this order: validate adjusted-compartment settings, sort objects, then
    /// create a Cell and claim its mask pixels for each object in turn. After every cell has
    /// claimed, it grows Extended pixels and finally fills each Cell.Pixels array with a counting
    /// pass and a placement pass. Cell indices come from the sorted order, and they decide every
    /// distance tie later.
    /// </summary>
    private static CellRegionOwnership BuildCore(
        IEnumerable<SegObject> objects,
        int width, int height, int sourceWidth, int sourceHeight,
        CropImageSettings settings, byte[]? foreground, double pixelWidthMicrons, double pixelHeightMicrons,
        bool seedOnlyExposedPixels, bool optimizedFlood, AutoBackgroundMode autoBackgroundMode)
    {
        var ownership = new CellRegionOwnership(width, height, sourceWidth, sourceHeight);
        // Validation runs before any object is processed, so invalid settings throw before the
        // ownership arrays are touched.
        bool adjusted = SegmentationMaskAdjustments.RequiresAdjustedCompartments(settings);
        if (adjusted)
            SegmentationMaskAdjustments.Validate(settings, pixelWidthMicrons, pixelHeightMicrons, true);
        ownership._bounding = SpotCompartmentScopes.AnyBounding(settings);
        var sourceObjects = new List<SegObject>(objects);
        // Orders by ObjID, then Center_Y, then Center_X. Cell indices, and with them all
        // tie-breaks, therefore do not depend on the caller's enumeration order.
        sourceObjects.Sort(static (a, b) => {
            int ordered = a.ObjID.CompareTo(b.ObjID);
            if (ordered != 0) return ordered;
            ordered = a.Center_Y.CompareTo(b.Center_Y);
            return ordered != 0 ? ordered : a.Center_X.CompareTo(b.Center_X);
        });

        // Converts points to flat y * width + x indices. Claim later discards indices beyond the
        // array.
        void AddPoints(Point[]? points, List<int> target) {
            if (points == null) return;
            foreach (var point in points)
                target.Add(point.Y * width + point.X);
        }
        // A foreground shorter than the grid is ignored as a whole. Distal claims and Extended
        // growth then do not happen.
        bool hasForeground = foreground != null && foreground.Length >= ownership.Owners.Length;
        if (hasForeground) ownership._foreground = foreground!;
        // seedOnly means Extended is on, foreground exists and no explicit reach is set. Each cell
        // then resolves its own reach from its scaled centre, and the floods use the chosen
        // background mode.
        bool seedOnly = settings.Extended_Enabled && hasForeground && !settings.Extended_Reach.HasValue;
        int extendX = 0, extendY = 0;
        // With an explicit reach, one reach pair applies to every cell. If both values are 0 and
        // seedOnly is false, GrowExtended is skipped.
        if (settings.Extended_Enabled && !seedOnly)
            (extendX, extendY) = settings.ResolveExtendedReach(pixelWidthMicrons, pixelHeightMicrons);
        // Crop size in grid pixels. For example, CropSize.Width 64 with ScaleX 2 gives 32, and
        // Math.Max keeps at least 1 for very small crops.
        int cropWidth = Math.Max(1, (int)Math.Round(settings.CropSize.Width / ownership.ScaleX));
        int cropHeight = Math.Max(1, (int)Math.Round(settings.CropSize.Height / ownership.ScaleY));
        var workspace = adjusted ? new SegmentationMaskAdjustments.Workspace() : null;
        try {
            foreach (var obj in sourceObjects) {
                double x = obj.Center_X, y = obj.Center_Y;
                int radiusXPixels, radiusYPixels;
                // The reach is computed in source units from the centre scaled back to source
                // coordinates.
                if (seedOnly) (radiusXPixels, radiusYPixels) = settings.ResolveExtendedReachForCell(
                    sourceWidth, sourceHeight, x * ownership.ScaleX, y * ownership.ScaleY, 0, 0);
                else (radiusXPixels, radiusYPixels) = (extendX, extendY);
                // The crop box is centred on the rounded centre with exclusive right and bottom
                // edges. For example, x 40.4 and cropWidth 32 give left 24 and right 56.
                int left = (int)Math.Round(x) - cropWidth / 2;
                int top = (int)Math.Round(y) - cropHeight / 2;
                // RadiusX = (crop half-width + reach) / ScaleX in grid pixels. For example, (64 /
                // 2 + 16) / 2 = 24. Without Extended or foreground the radii are 0, so
                // HasExtension is false and InEnvelope rejects every pixel.
                var cell = new Cell {
                    Object = obj, Index = ownership._cells.Count, CenterX = x, CenterY = y,
                    CropLeft = left, CropTop = top, CropRight = left + cropWidth, CropBottom = top + cropHeight,
                    RadiusX = settings.Extended_Enabled && hasForeground ? (settings.CropSize.Width / 2.0 + radiusXPixels) / ownership.ScaleX : 0,
                    RadiusY = settings.Extended_Enabled && hasForeground ? (settings.CropSize.Height / 2.0 + radiusYPixels) / ownership.ScaleY : 0
                };
                // The reciprocals let InEnvelope multiply instead of divide for every pixel it
                // tests.
                if (cell.HasExtension) {
                    cell.InverseRadiusX = 1.0 / cell.RadiusX;
                    cell.InverseRadiusY = 1.0 / cell.RadiusY;
                }
                // Marks cells whose envelope runs past any image edge.
                cell.EdgeClipped = cell.HasExtension &&
                    (x - cell.RadiusX < 0 || y - cell.RadiusY < 0 ||
                     x + cell.RadiusX >= width || y + cell.RadiusY >= height);
                ownership._cells.Add(cell);
                // Dictionary.Add throws if the same SegObject appears twice, so each object maps
                // to exactly one cell.
                ownership._byObject.Add(obj, cell);

                var nucleus = new List<int>();
                var stableNucleus = new List<int>();
                var collar = new List<int>();
                // One mask computation per object, shared by every stage
                // below (nucleus, collar, distal).
                var adjustedMasks = adjusted ? SegmentationMaskAdjustments.Build(
                    obj, width, height, settings, ownership.ScaleX, ownership.ScaleY,
                    pixelWidthMicrons, pixelHeightMicrons, workspace) : null;
                // Adjusted masks replace the object's own points for the nucleus and for the
                // distal computation. Each enumerated pair carries a stable flag.
                var nucleusObj = adjustedMasks?.Primary ?? obj;
                foreach (var (point, stable) in nucleusObj)
                    if ((uint)point.X < (uint)width && (uint)point.Y < (uint)height) {
                        int pixel = point.Y * width + point.X;
                        nucleus.Add(pixel);
                        if (stable) stableNucleus.Add(pixel);
                    }

                // With adjusted masks, the collar comes straight from them, and the stable nucleus
                // is rebuilt from the adjusted Nucleus inclusion flags instead of the flags found
                // above.
                if (adjustedMasks != null) {
                    collar.AddRange(adjustedMasks.Collar);
                    stableNucleus.Clear();
                    foreach (var (point, included) in adjustedMasks.Nucleus)
                        if (included) stableNucleus.Add(point.Y * width + point.X);
                } else if (settings.Seg_Collar_Pixels > 0) {
                    // A positive Seg_Collar_Pixels adds both point arrays returned by MasksHelper
                    // to the collar.
                    var masks = MasksHelper.ComputeCollarPixels(obj, width, height, settings.Seg_Collar_Pixels);
                    AddPoints(masks.Item1, collar);
                    AddPoints(masks.Item2, collar);
                } else if (settings.Seg_Collar_Pixels < 0) {
                    // A negative Seg_Collar_Pixels turns layers of the nucleus itself into collar.
                    // Each round moves the current frontier from nucleusSet to the collar, and the
                    // next frontier is the frontier's 8-neighbours still left in nucleusSet.
                    var nucleusSet = new HashSet<int>(nucleus);
                    var frontier = new List<int>(stableNucleus);
                    // Negating as long avoids overflow when the value is int.MinValue. For
                    // example, -2 peels at most two layers, and the loop also stops early once the
                    // frontier is empty.
                    for (int shrink = 0; shrink < -(long)settings.Seg_Collar_Pixels && frontier.Count > 0; shrink++) {
                        var nextNucleus = new HashSet<int>();
                        foreach (var pixel in frontier)
                            if (nucleusSet.Remove(pixel)) collar.Add(pixel);
                        foreach (var source in frontier) {
                            int px = source % width, py = source / width;
                            for (int ny = Math.Max(0, py - 1); ny <= Math.Min(height - 1, py + 1); ny++)
                                for (int nx = Math.Max(0, px - 1); nx <= Math.Min(width - 1, px + 1); nx++) {
                                    int neighbor = ny * width + nx;
                                    if (nucleusSet.Contains(neighbor)) nextNucleus.Add(neighbor);
                                }
                        }
                        frontier = new List<int>(nextNucleus);
                    }
                    // The nucleus becomes whatever survived the peeling, so nucleus and collar
                    // never share a pixel here.
                    nucleus.Clear(); nucleus.AddRange(nucleusSet);
                }

                // Claim gives lower compartment numbers priority, so a pixel in both this cell's
                // nucleus and collar stays Primary whatever order the claims run in.
                foreach (int pixel in nucleus) ownership.Claim(cell, pixel, Primary);
                foreach (int pixel in collar) ownership.Claim(cell, pixel, Collar);
                // Distal pixels need the foreground. Their computation takes the collar and stable
                // nucleus built above.
                if (hasForeground) {
                    var distal = MasksHelper.ComputeCellMaskWithFallback(nucleusObj, width, height, foreground!, cropWidth, cropHeight, collar.ToArray(), collar.Count, stableNucleus.ToArray(), stableNucleus.Count).DistalPoints;
                    foreach (var point in distal) ownership.Claim(cell, point.Y * width + point.X, Distal);
                }
            }

            // Growth runs only after every cell has claimed, so its snapshot of fixed owners holds
            // all mask compartments.
            if (settings.Extended_Enabled && hasForeground) {
                if (seedOnly || extendX > 0 || extendY > 0)
                    ownership.GrowExtended(foreground!, seedOnlyExposedPixels, optimizedFlood, seedOnly ? autoBackgroundMode : AutoBackgroundMode.Queued);
            }

            // Each pixel has at most one owner; lay out every cell's pixels
            // per compartment.
            var counts = new int[ownership._cells.Count, 5];
            // First pass: count pixels per cell and compartment. Column 0 stays zero because owned
            // pixels never have compartment 0.
            for (int pixel = 0; pixel < ownership.Owners.Length; pixel++) {
                int owner = ownership.Owners[pixel];
                if (owner >= 0) counts[owner, ownership.Compartments[pixel]]++;
            }
            // Slot 0 of Cell.Pixels keeps its empty array, and slots 1 to 4 are sized exactly to
            // their counts.
            for (int cellIndex = 0; cellIndex < ownership._cells.Count; cellIndex++)
                for (int compartment = Primary; compartment <= Extended; compartment++)
                    ownership._cells[cellIndex].Pixels[compartment] = new int[counts[cellIndex, compartment]];
            // Second pass: ages holds the next write position per cell and compartment, so each
            // array ends up in ascending pixel order.
            var ages = new int[ownership._cells.Count, 5];
            for (int pixel = 0; pixel < ownership.Owners.Length; pixel++) {
                int owner = ownership.Owners[pixel];
                if (owner < 0) continue;
                var compartment = ownership.Compartments[pixel];
                // Pixels is indexed by compartment number, so Collar pixels land in Pixels[2].
                ownership._cells[owner].Pixels[compartment][ages[owner, compartment]++] = pixel;
            }
            return ownership;
        }
        finally { workspace?.Dispose(); }
    }

    /// <summary>
    /// The pair of pixel sets handed to spot labelling as blockers and growth limits. It is built
    /// once through the Lazy field.
    /// </summary>
    private sealed record SpotBlockers(HashSet<int> Nucleus, HashSet<int> LocalOnly);

    /// <summary>
    /// The local set gets every Primary pixel. The nucleus set gets every Primary pixel plus any
    /// Collar pixel with an 8-neighbour that is a Primary pixel of the same cell. It reads
    /// Cell.Pixels, so it must not run before BuildCore has laid them out.
    /// </summary>
    private SpotBlockers BuildSpotBlockers() {
        var nucleus = new HashSet<int>();
        var local = new HashSet<int>();
        foreach (var cell in _cells) {
            foreach (int pixel in cell.Pixels[Primary]) { nucleus.Add(pixel); local.Add(pixel); }
            foreach (int pixel in cell.Pixels[Collar]) {
                int x = pixel % Width, y = pixel / Width;
                bool adjacentToNucleus = false;
                // The outer loop condition stops scanning rows once the inner break has found a
                // Primary neighbour.
                for (int yy = Math.Max(0, y - 1); yy <= Math.Min(Height - 1, y + 1) && !adjacentToNucleus; yy++) {
                    int row = yy * Width;
                    for (int xx = Math.Max(0, x - 1); xx <= Math.Min(Width - 1, x + 1); xx++) {
                        int neighbor = row + xx;
                        if (Owners[neighbor] == cell.Index && Compartments[neighbor] == Primary)
                        { adjacentToNucleus = true; break; }
                    }
                }
                if (adjacentToNucleus) nucleus.Add(pixel);
            }
        }
        return new SpotBlockers(local, nucleus);
    }

    /// <summary>
    /// Returns the squared distance in source units, which keeps comparisons exact without a square
    /// root. For example, centre (10, 10), pixel (13, 14) and scale 2 give 6² + 8² = 100.
    /// </summary>
    private double Distance(Cell cell, int pixel)
    {
        double dx = ((pixel % Width) - cell.CenterX) * ScaleX;
        double dy = ((pixel / Width) - cell.CenterY) * ScaleY;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Priority rules: a lower compartment number always wins. Within the same compartment, the
    /// cell nearer by Distance wins, and on equal distance the lower cell index keeps or takes the
    /// pixel. For example, a Collar pixel held by cell 3 at distance 50 goes to cell 1 claiming
    /// Collar at 50.
    /// </summary>
    private void Claim(Cell cell, int pixel, byte compartment)
    {
        // Out-of-range flat indices are ignored instead of throwing.
        if ((uint)pixel >= (uint)Owners.Length) return;
        int current = Owners[pixel];
        if (current >= 0) {
            // The existing compartment number is lower, so it has priority and the claim is
            // refused.
            if (Compartments[pixel] < compartment) return;
            if (Compartments[pixel] == compartment) {
                double currentDistance = Distance(_cells[current], pixel);
                double ownerDistance = Distance(cell, pixel);
                // Keeps the current owner when it is strictly nearer, or equally near with an
                // index no higher than the claimant's.
                if (currentDistance < ownerDistance || (currentDistance == ownerDistance && current <= cell.Index)) return;
            }
        }
        Owners[pixel] = cell.Index; Compartments[pixel] = compartment;
    }

    /// <summary>
    /// Two stages. First, owned pixels flood only through foreground to form a partition. Then the
    /// background is filled from that partition without the foreground limit. Finally, unowned
    /// pixels whose partition cell lies outside that cell's crop and inside its envelope become
    /// Extended. Pixels owned before growth are never changed.
    /// </summary>
    private void GrowExtended(
        byte[] foreground,
        bool seedOnlyExposedPixels,
        bool optimizedFlood,
        AutoBackgroundMode autoBackgroundMode)
    {
        // Snapshot of ownership before growth. The floods skip these pixels and
        // ClampAndInstallBand leaves them alone, which keeps existing compartments ahead of
        // Extended.
        int[] fixedOwners = (int[])Owners.Clone();
        var distances = new double[Owners.Length];
        Array.Fill(distances, double.PositiveInfinity);
        var partitionOwner = new int[Owners.Length];
        Array.Fill(partitionOwner, -1);
        // Step costs in source units. The horizontal cost is simply ScaleX: with ScaleX 2 and
        // ScaleY 2, horizontal and vertical cost 2 and diagonal costs √8 ≈ 2.83.
        double horizontalCost = Math.Sqrt(ScaleX * ScaleX);
        double verticalCost = Math.Sqrt(ScaleY * ScaleY);
        double diagonalCost = Math.Sqrt(ScaleX * ScaleX + ScaleY * ScaleY);

        // Pooled array holding seed pixel indices. Only the first compactCount entries are
        // meaningful, and it is returned in the finally block.
        int[]? fifo = optimizedFlood ? ArrayPool<int>.Shared.Rent(Owners.Length) : null;
        try {
        // Stage 1: owned pixels flood through foreground only.
        var queue = optimizedFlood ? null :
            new PriorityQueue<int, (double Distance, int Owner, int Pixel)>();
        // Every owned pixel joins the partition at distance 0, whether or not it is used as a
        // seed.
        int compactCount = 0;
        for (int y = 0; y < Height; y++) {
            int row = y * Width;
            for (int x = 0; x < Width; x++) {
                int pixel = row + x; int owner = Owners[pixel];
                if (owner < 0) continue;
                partitionOwner[pixel] = owner; distances[pixel] = 0;
                // A pixel with no open neighbour cannot spread, because floods never enter fixed
                // pixels, so leaving it out of the seeds does not change the result.
                if (seedOnlyExposedPixels &&
                    !HasOpenNeighbor(pixel, x, y, true, foreground, fixedOwners)) continue;
                if (optimizedFlood) fifo![compactCount++] = pixel;
                else queue!.Enqueue(pixel, (0, owner, pixel));
            }
        }
        // Stage 1 passes true, so only foreground pixels may be entered.
        if (optimizedFlood) FloodFifo(fifo!, compactCount, distances, partitionOwner, fixedOwners,
            foreground, true, horizontalCost, verticalCost, diagonalCost);
        else FloodReference(queue!, distances, partitionOwner, fixedOwners, foreground, true);

        // The float mode keeps its own distances, so the double array is not reset on this path.
        if (autoBackgroundMode == AutoBackgroundMode.VectorFloatTwoPass) {
            FloodAutoBackgroundFloatTwoPass(partitionOwner, horizontalCost, verticalCost, diagonalCost);
        } else {
            // Stage 2 distances restart at 0 over the whole stage-1 partition, so background
            // distance is measured from the grown region and not from the original masks.
            Array.Fill(distances, double.PositiveInfinity);
            for (int pixel = 0; pixel < partitionOwner.Length; pixel++)
                if (partitionOwner[pixel] >= 0) distances[pixel] = 0;
            if (autoBackgroundMode != AutoBackgroundMode.Queued) {
                // The AVX2 double sweep runs only when both instruction sets exist. Otherwise the
                // scalar sweep gives the same repeat-until-stable result.
                if (autoBackgroundMode == AutoBackgroundMode.VectorDouble && Avx2.IsSupported && Sse41.IsSupported)
                    FloodAutoBackgroundAvx2(distances, partitionOwner, horizontalCost, verticalCost, diagonalCost);
                else
                    FloodAutoBackgroundLinear(distances, partitionOwner, horizontalCost, verticalCost, diagonalCost);
            } else {
                // Stage 2: flood again from the partition without the
                // foreground restriction.
                compactCount = 0;
                queue = optimizedFlood ? null :
                    new PriorityQueue<int, (double Distance, int Owner, int Pixel)>();
                // Stage 2 seeding is the same scan as stage 1 but tests open neighbours without
                // the foreground condition.
                for (int y = 0; y < Height; y++) {
                    int row = y * Width;
                    for (int x = 0; x < Width; x++) {
                        int pixel = row + x; int owner = partitionOwner[pixel];
                        if (owner < 0) continue;
                        if (seedOnlyExposedPixels &&
                            !HasOpenNeighbor(pixel, x, y, false, foreground, fixedOwners)) continue;
                        if (optimizedFlood) fifo![compactCount++] = pixel;
                        else queue!.Enqueue(pixel, (0, owner, pixel));
                    }
                }
                if (optimizedFlood) FloodFifo(fifo!, compactCount, distances, partitionOwner, fixedOwners,
                    foreground, false, horizontalCost, verticalCost, diagonalCost);
                else FloodReference(queue!, distances, partitionOwner, fixedOwners, foreground, false);
            }
        }
        }
        finally { if (fifo != null) ArrayPool<int>.Shared.Return(fifo); }

        // Only pixels outside the cell's crop and inside its envelope
        // become Extended.
        int pixels = Owners.Length;
        // Rows are split across threads only for grids of at least 512 × 512 = 262,144 pixels.
        // Each row writes only its own pixels, so bands do not overlap.
        if (pixels >= 512 * 512 && Environment.ProcessorCount > 1)
            Parallel.For(0, Height, ClampAndInstallBand);
        else
            for (int y = 0; y < Height; y++) ClampAndInstallBand(y);

        // Applies the Extended rule to one row.
        void ClampAndInstallBand(int y) {
            int row = y * Width;
            for (int x = 0; x < Width; x++) {
                int pixel = row + x;
                // Pixels that had an owner before growth keep it.
                if (fixedOwners[pixel] >= 0) continue;
                int owner = partitionOwner[pixel];
                if (owner < 0) continue;

                var cell = _cells[owner];
                // Pixels inside the partition cell's own crop box, or beyond its elliptical
                // envelope, stay unowned.
                if (cell.InCrop(x, y) || !cell.InEnvelope(x, y)) continue;
                Owners[pixel] = owner; Compartments[pixel] = Extended;
            }
        }

        // True when an 8-neighbour has no fixed owner and, in stage 1, is foreground.
        bool HasOpenNeighbor(int pixel, int x, int y, bool foregroundOnly, byte[] mask, int[] barriers) {
            // Interior pixels test all eight offsets directly. Border pixels take the clamped loop
            // below, which skips the pixel itself.
            if (x > 0 && x + 1 < Width && y > 0 && y + 1 < Height)
                return Open(pixel - Width - 1) || Open(pixel - Width) || Open(pixel - Width + 1) ||
                       Open(pixel - 1) || Open(pixel + 1) ||
                       Open(pixel + Width - 1) || Open(pixel + Width) || Open(pixel + Width + 1);
            for (int ny = Math.Max(0, y - 1); ny <= Math.Min(Height - 1, y + 1); ny++)
                for (int nx = Math.Max(0, x - 1); nx <= Math.Min(Width - 1, x + 1); nx++) {
                    int neighbor = ny * Width + nx;
                    if (neighbor != pixel && Open(neighbor)) return true;
                }
            return false;

            bool Open(int neighbor) =>
                barriers[neighbor] < 0 && (!foregroundOnly || mask[neighbor] != 0);
        }
    }

    // Repeated forward and backward relaxation sweeps until no distance
    // changes; ties go to the lower owner index.
    private void FloodAutoBackgroundLinear(
        double[] distances,
        int[] partitionOwner,
        double horizontalCost,
        double verticalCost,
        double diagonalCost)
    {
        bool changed;
        // Offers source's owner and distance + cost to target. An unowned source carries infinite
        // distance and is skipped. On equal distance the lower owner index wins, and an unowned
        // target is always replaced.
        void Relax(int target, int source, double cost) {
            int owner = partitionOwner[source];
            if (owner < 0) return;
            double candidate = distances[source] + cost;
            // Returning on equal distance when the target's owner is not higher keeps results
            // stable whatever the sweep order.
            if (candidate > distances[target] ||
                (candidate == distances[target] && partitionOwner[target] >= 0 && partitionOwner[target] <= owner))
                return;
            distances[target] = candidate;
            partitionOwner[target] = owner;
            changed = true;
        }

        // Forward sweep, top-left to bottom-right, relaxing from the left, up, up-left and
        // up-right neighbours. It repeats with the backward sweep until a full round changes
        // nothing. Owned pixels sit at 0, so a positive step cost can never displace them.
        do {
            changed = false;
            for (int y = 0; y < Height; y++) {
                int row = y * Width;
                for (int x = 0; x < Width; x++) {
                    int pixel = row + x;
                    if (x > 0) Relax(pixel, pixel - 1, horizontalCost);
                    if (y > 0) {
                        Relax(pixel, pixel - Width, verticalCost);
                        if (x > 0) Relax(pixel, pixel - Width - 1, diagonalCost);
                        if (x + 1 < Width) Relax(pixel, pixel - Width + 1, diagonalCost);
                    }
                }
            }

            // Backward sweep, mirroring the forward one from the right and below.
            for (int y = Height - 1; y >= 0; y--) {
                int row = y * Width;
                for (int x = Width - 1; x >= 0; x--) {
                    int pixel = row + x;
                    if (x + 1 < Width) Relax(pixel, pixel + 1, horizontalCost);
                    if (y + 1 < Height) {
                        Relax(pixel, pixel + Width, verticalCost);
                        if (x > 0) Relax(pixel, pixel + Width - 1, diagonalCost);
                        if (x + 1 < Width) Relax(pixel, pixel + Width + 1, diagonalCost);
                    }
                }
            }
        } while (changed);
    }

    // Single forward and backward relaxation sweep on float distances,
    // vectorized with AVX2 where available.
    private void FloodAutoBackgroundFloatTwoPass(
        int[] partitionOwner, double horizontalCost, double verticalCost, double diagonalCost)
    {
        // Float distances live in a pooled buffer that may be longer than the grid. Only the first
        // partitionOwner.Length entries are used.
        var distances = System.Buffers.ArrayPool<float>.Shared.Rent(partitionOwner.Length);
        try { FloodAutoBackgroundFloatTwoPassCore(
                  distances, partitionOwner, horizontalCost, verticalCost, diagonalCost); }
        finally { System.Buffers.ArrayPool<float>.Shared.Return(distances); }
    }
    /// <summary>
    /// Runs one forward and one backward sweep, with no repeat-until-stable loop as in the double
    /// variants. Vertical and diagonal steps read the neighbouring row, which the current row's
    /// work never changes, so eight lanes can be relaxed together. Horizontal steps run scalar
    /// afterwards because each pixel depends on the one just updated beside it.
    /// </summary>
    private void FloodAutoBackgroundFloatTwoPassCore(float[] distances,
        int[] partitionOwner,
        double horizontalCost,
        double verticalCost,
        double diagonalCost)
    {
        // Partition pixels start at 0 and all others at infinity.
        for (int pixel = 0; pixel < partitionOwner.Length; pixel++)
            distances[pixel] = partitionOwner[pixel] < 0 ? float.PositiveInfinity : 0f;
        var horizontal=(float)horizontalCost;
        var vertical=(float)verticalCost;
        var diagonal=(float)diagonalCost;
        bool avx2=Avx2.IsSupported;
        var vertical8=Vector256.Create(vertical);var diagonal8=Vector256.Create(diagonal);
        var minusOne=Vector256.Create(-1);var zero=Vector256<int>.Zero;

        // In each row, column 0 is handled scalar because its up-left neighbour does not exist.
        for (int y = 0; y < Height; y++) {
            int row = y * Width;
            if (y>0){
                Relax(row,row-Width,vertical);
                if(Width>1)Relax(row,row-Width+1,diagonal);
                int x=1;
                // The bound x + 8 < Width keeps the up-right read of the last lane inside the row.
                // For example, Width 20 runs vectors at x = 1 and 9, and 17 to 19 go to the scalar
                // loop.
                if(avx2)for(;x+Vector256<float>.Count<Width;x+=Vector256<float>.Count){
                    RelaxVector(row+x,row+x-Width,vertical8);
                    RelaxVector(row+x,row+x-Width-1,diagonal8);
                    RelaxVector(row+x,row+x-Width+1,diagonal8);
                }
                for(;x<Width;x++){
                    int p=row+x;
                    Relax(p,p-Width,vertical);
                    Relax(p,p-Width-1,diagonal);
                    if(x+1<Width)Relax(p,p-Width+1,diagonal);
                }
            }
            // Left-to-right horizontal propagation after the row's vertical updates.
            for (int x = 1; x < Width; x++) {
                int pixel = row + x;
                Relax(pixel,pixel-1,horizontal);
            }
        }
        // Backward sweep: rows bottom-up, reading the row below.
        for (int y = Height - 1; y >= 0; y--) {
            int row = y * Width;
            if (y+1<Height){
                Relax(row,row+Width,vertical);
                if(Width>1)Relax(row,row+Width+1,diagonal);
                int x=1;
                if(avx2)for(;x+Vector256<float>.Count<Width;x+=Vector256<float>.Count){
                    RelaxVector(row+x,row+x+Width,vertical8);
                    RelaxVector(row+x,row+x+Width-1,diagonal8);
                    RelaxVector(row+x,row+x+Width+1,diagonal8);
                }
                for(;x<Width;x++){
                    int p=row+x;
                    Relax(p,p+Width,vertical);
                    Relax(p,p+Width-1,diagonal);
                    if(x+1<Width)Relax(p,p+Width+1,diagonal);
                }
            }
            // Right-to-left horizontal propagation, starting at Width - 2 so that the right
            // neighbour exists.
            for (int x = Width - 2; x >= 0; x--) {
                int pixel = row + x;
                Relax(pixel,pixel+1,horizontal);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void Relax(int target, int source, float cost) {
            // Same rule as the double Relax, in float and without a changed flag, because this
            // mode never repeats.
            int owner = partitionOwner[source];
            if (owner < 0) return;
            float candidate = distances[source] + cost;
            if (candidate > distances[target] ||
                (candidate == distances[target] && partitionOwner[target] >= 0 && partitionOwner[target] <= owner))
                return;
            distances[target] = candidate;
            partitionOwner[target] = owner;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void RelaxVector(int target, int source, Vector256<float> cost) {
            // Loads eight distances and owners at target and source with no bounds checks. The
            // loop bounds above keep all lanes inside the arrays.
            ref float distanceBase = ref MemoryMarshal.GetArrayDataReference(distances);
            ref int ownerBase = ref MemoryMarshal.GetArrayDataReference(partitionOwner);
            var targetDistance = Vector256.LoadUnsafe(ref distanceBase, (nuint)target);
            var candidate = Vector256.LoadUnsafe(ref distanceBase, (nuint)source) + cost;
            var targetOwner = Vector256.LoadUnsafe(ref ownerBase, (nuint)target);
            var sourceOwner = Vector256.LoadUnsafe(ref ownerBase, (nuint)source);
            // Comparing with -1 marks lanes whose source has an owner.
            var owned = Avx2.CompareGreaterThan(sourceOwner, minusOne);
            // Ordered comparisons are false when either side is NaN. Infinity compared with
            // infinity counts as equal, and the owner masks settle that case.
            var closer = Avx.Compare(candidate, targetDistance, FloatComparisonMode.OrderedLessThanNonSignaling).AsInt32();
            var equal = Avx.Compare(candidate, targetDistance, FloatComparisonMode.OrderedEqualNonSignaling).AsInt32();
            // The target is unowned when 0 > owner.
            var unowned = Avx2.CompareGreaterThan(zero, targetOwner);
            var higher = Avx2.CompareGreaterThan(targetOwner, sourceOwner);
            // An equal distance wins only over an unowned target or a higher owner index, as in
            // the scalar Relax.
            var tieWins = Avx2.Or(unowned, higher);
            var update = Avx2.And(owned, Avx2.Or(closer, Avx2.And(equal, tieWins)));
            // Skips the stores when no lane updates.
            if (Avx.MoveMask(update.AsSingle()) == 0) return;
            Avx.BlendVariable(targetDistance, candidate, update.AsSingle()).StoreUnsafe(ref distanceBase, (nuint)target);
            // The byte-wise blend works because every 32-bit mask lane is either all ones or all
            // zeros.
            Avx2.BlendVariable(targetOwner.AsByte(), sourceOwner.AsByte(), update.AsByte()).AsInt32()
                .StoreUnsafe(ref ownerBase, (nuint)target);
        }
    }

    // AVX2 variant of the double relaxation; sweeps repeat until no
    // distance changes.
    private void FloodAutoBackgroundAvx2(
        double[] distances,
        int[] partitionOwner,
        double horizontalCost,
        double verticalCost,
        double diagonalCost)
    {
        // Four doubles per vector. Owners are four ints, loaded as Vector128.
        var vertical=Vector256.Create(verticalCost);var diagonal=Vector256.Create(diagonalCost);
        var minusOne=Vector128.Create(-1);var zero=Vector128<int>.Zero;
        bool changed;
        do{
            changed=false;
            for(int y=0;y<Height;y++){
                int row=y*Width;
                if(y>0)UpStep(row,row-Width,verticalCost);
                if(y>0&&Width>1)UpStep(row,row-Width+1,diagonalCost);
                if(y>0){
                    int x=1;
                    // The bound x + 4 < Width keeps the up-right read of lane 3 inside the row.
                    // Columns left over go to the scalar loop.
                    for(;x+Vector256<double>.Count<Width;x+=Vector256<double>.Count){
                        int p=row+x;
                        VectorUpStep(p,p-Width,vertical);
                        VectorUpStep(p,p-Width-1,diagonal);
                        VectorUpStep(p,p-Width+1,diagonal);
                    }
                    for(;x<Width;x++){
                        int p=row+x;UpStep(p,p-Width,verticalCost);UpStep(p,p-Width-1,diagonalCost);
                        if(x+1<Width)UpStep(p,p-Width+1,diagonalCost);
                    }
                }
                // Horizontal steps stay scalar because each pixel depends on the one just updated
                // to its left.
                for(int x=1;x<Width;x++)UpStep(row+x,row+x-1,horizontalCost);
            }
            for(int y = Height - 1; y >= 0; y--) {
                int row=y*Width;
                if(y+1<Height)UpStep(row,row+Width,verticalCost);
                if(y+1<Height&&Width>1)UpStep(row,row+Width+1,diagonalCost);
                if(y+1<Height){
                    int x=1;
                    for(;x+Vector256<double>.Count<Width;x+=Vector256<double>.Count){
                        int p=row+x;
                        VectorUpStep(p,p+Width,vertical);VectorUpStep(p,p+Width-1,diagonal);
                        VectorUpStep(p,p+Width+1,diagonal);
                    }
                    for(;x<Width;x++){
                        int p=row+x;UpStep(p,p+Width,verticalCost);UpStep(p,p+Width-1,diagonalCost);
                        if(x+1<Width)UpStep(p,p+Width+1,diagonalCost);
                    }
                }
                for(int x=Width-2;x>=0;x--)UpStep(row+x,row+x+1,horizontalCost);
            }
        } while (changed);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void UpStep(int target, int source, double cost) {
            int owner = partitionOwner[source];
            if (owner < 0) return;
            double candidate = distances[source] + cost;
            if (candidate > distances[target] ||
                (candidate == distances[target] && partitionOwner[target] >= 0 && partitionOwner[target] <= owner))
                return;
            distances[target] = candidate;
            partitionOwner[target] = owner;
            changed = true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void VectorUpStep(int target, int source, Vector256<double> cost) {
            ref double distanceBase = ref MemoryMarshal.GetArrayDataReference(distances);
            ref int ownerBase = ref MemoryMarshal.GetArrayDataReference(partitionOwner);
            var targetDistance = Vector256.LoadUnsafe(ref distanceBase, (nuint)target);
            var candidate = Vector256.LoadUnsafe(ref distanceBase, (nuint)source) + cost;
            var targetOwner = Vector128.LoadUnsafe(ref ownerBase, (nuint)target);
            var sourceOwner = Vector128.LoadUnsafe(ref ownerBase, (nuint)source);
            // Sign-extending the 32-bit owner masks to 64 bits lines them up with the four double
            // lanes.
            var owned = Avx2.ConvertToVector256Int64(Sse2.CompareGreaterThan(sourceOwner, minusOne)).AsDouble();
            var closer = Avx.Compare(candidate, targetDistance, FloatComparisonMode.OrderedLessThanNonSignaling);
            var equal = Avx.Compare(candidate, targetDistance, FloatComparisonMode.OrderedEqualNonSignaling);
            var unowned = Sse2.CompareGreaterThan(zero, targetOwner);
            var higher = Sse2.CompareGreaterThan(targetOwner, sourceOwner);
            var tieWins = Avx2.ConvertToVector256Int64(Sse2.Or(unowned, higher)).AsDouble();
            var update = Avx.And(owned, Avx.Or(closer, Avx.And(equal, tieWins)));
            // MoveMask gives one bit per double lane, used both to skip the stores and to rebuild
            // a 32-bit owner mask.
            int lanes = Avx.MoveMask(update);
            if (lanes == 0) return;
            changed = true;
            Avx.BlendVariable(targetDistance, candidate, update).StoreUnsafe(ref distanceBase, (nuint)target);
            // Turns lane bits back into int masks. For example, lanes 0b0101 gives (-1, 0, -1, 0).
            var ownerMask = Vector128.Create(
                (lanes & 1) != 0 ? -1 : 0, (lanes & 2) != 0 ? -1 : 0,
                (lanes & 4) != 0 ? -1 : 0, (lanes & 8) != 0 ? -1 : 0);
            Sse41.BlendVariable(targetOwner.AsByte(), sourceOwner.AsByte(), ownerMask.AsByte()).AsInt32()
                .StoreUnsafe(ref ownerBase, (nuint)target);
        }
    }

    /// <summary>
    /// Dijkstra-style flood. The priority is the (Distance, Owner, Pixel) tuple, so equal distances
    /// dequeue lower owners first, then lower pixels. Step cost is the scaled Euclidean length of
    /// the 8-neighbour offset.
    /// </summary>
    private void FloodReference(
        PriorityQueue<int, (double Distance, int Owner, int Pixel)> queue,
        double[] distances,
        int[] partitionOwner,
        int[] fixedOwners,
        byte[] foreground,
        bool foregroundOnly)
    {
        while (queue.TryDequeue(out int current, out var item)) {
            int owner = item.Owner;
            // Skips stale entries whose pixel has since been improved or taken by another owner.
            if (partitionOwner[current] != owner || distances[current] != item.Distance) continue;
            int x = current % Width, y = current / Width;
            for (int ny = Math.Max(0, y - 1); ny <= Math.Min(Height - 1, y + 1); ny++)
            for (int nx = Math.Max(0, x - 1); nx <= Math.Min(Width - 1, x + 1); nx++) {
                int neighbor = ny * Width + nx;
                // Fixed pixels are never entered. In stage 1, background pixels are not entered
                // either.
                if (neighbor == current || fixedOwners[neighbor] >= 0) continue;
                if (foregroundOnly && foreground[neighbor] == 0) continue;
                double dx = (nx - x) * ScaleX, dy = (ny - y) * ScaleY;
                double distance = item.Distance + Math.Sqrt(dx * dx + dy * dy);
                if (distance > distances[neighbor]) continue;
                // On an equal distance the lower owner keeps the pixel.
                if (distance == distances[neighbor] && partitionOwner[neighbor] <= owner) continue;
                distances[neighbor] = distance; partitionOwner[neighbor] = owner;
                queue.Enqueue(neighbor, (distance, owner, neighbor));
            }
        }
    }

    /// <summary>
    /// Labels one spot map and gives each component an owner. The result is cached per argument
    /// tuple, so later calls with the same arrays and settings return the same array.
    /// </summary>
    public IReadOnlyList<Spot> GetSpots(
        byte[] map,
        int minArea,
        int maxArea,
        bool dense = false,
        ushort[]? intensity = null,
        int intensityWidth = 0,
        int intensityHeight = 0,
        HessianSpotFilter? hessian = null,
        int splitProminence = 0,
        SpotSeedGrowth? growth = null,
        SpotGrid? grid = null,
        SpotPeakSplitter? peakSplit = null, SpotOutlineRefiner? outline = null) {
        // The grid is resolved before it becomes part of the cache key, so a null grid is keyed by
        // the default SpotGrid.SameAsCells instance.
        grid = ResolveGrid(grid);
        return _spots.GetOrAdd(
            (map, minArea, maxArea, dense, intensity, hessian, splitProminence, (growth, grid, peakSplit, outline)),
            _ => new Lazy<Spot[]>(() => LabelSpots(map, minArea, maxArea, dense, intensity,
                intensityWidth, intensityHeight, hessian, splitProminence, growth, grid,
                null, SpotCompartmentScope.All, peakSplit, outline)))
            .Value;
    }

    /// <summary>
    /// Same as the single-map overload but labels across several maps, and uses its own cache.
    /// </summary>
    public IReadOnlyList<Spot> GetSpots(
        IReadOnlyList<byte[]> maps,
        int minArea,
        int maxArea,
        bool dense = false,
        ushort[]? intensity = null,
        int intensityWidth = 0,
        int intensityHeight = 0,
        HessianSpotFilter? hessian = null,
        int splitProminence = 0,
        SpotSeedGrowth? growth = null,
        SpotGrid? grid = null,
        SpotPeakSplitter? peakSplit = null, SpotOutlineRefiner? outline = null) {
        grid = ResolveGrid(grid);
        return _adaptiveSpots.GetOrAdd(
            (maps, minArea, maxArea, dense, intensity, hessian, splitProminence, (growth, grid, peakSplit, outline)),
            _ => new Lazy<Spot[]>(() => LabelAdaptiveSpots(maps, minArea, maxArea, dense, intensity,
                intensityWidth, intensityHeight, hessian, splitProminence, growth, grid,
                null, SpotCompartmentScope.All, peakSplit, outline)))
            .Value;
    }

    /// <summary>
    /// Defaults to a grid matching the ownership grid. It throws when the grid's cell dimensions
    /// differ, because ToCell lookups into Owners would then be wrong.
    /// </summary>
    private SpotGrid ResolveGrid(SpotGrid? grid) {
        grid ??= SpotGrid.SameAsCells(Width, Height);
        if (grid.CellWidth != Width || grid.CellHeight != Height)
            throw new ArgumentException(
                $"A {grid.Width}x{grid.Height} spot grid at factor {grid.Factor} does not cover the "
                + $"{Width}x{Height} cell grid.", nameof(grid));
        return grid;
    }

    /// <summary>
    /// An uncached spot pass for preview: reports to the given status and
    /// applies the layer's compartment scope, using the same labelling and
    /// allocation functions as the cached methods.
    /// </summary>
    internal IReadOnlyList<Spot> GetSpotPreview(
        MasksHelper.SpotLayer layer, SpotGrid grid, SpotPreviewStatus status)
    {
        grid = ResolveGrid(grid);
        // A layer with zero or one adaptive map takes the single-map path using layer.Map.
        return layer.AdaptiveMaps == null || layer.AdaptiveMaps.Count <= 1
            ? LabelSpots(layer.Map, layer.MinArea, layer.MaxArea, layer.DenseSpots,
                layer.IntensityPixels, layer.IntensityWidth, layer.IntensityHeight,
                layer.HessianFilter, layer.SplitProminence, layer.SeedGrowth, grid, status, layer.Compartments,
                layer.PeakSplit, layer.Outline)
            : LabelAdaptiveSpots(layer.AdaptiveMaps, layer.MinArea, layer.MaxArea, layer.DenseSpots,
                layer.IntensityPixels, layer.IntensityWidth, layer.IntensityHeight, layer.HessianFilter,
                layer.SplitProminence, layer.SeedGrowth, grid, status, layer.Compartments,
                layer.PeakSplit, layer.Outline);
    }

    /// <summary>
    /// Seeds are every nonzero map pixel in grid order. The labeler gets blocker pixels and a
    /// growth limit: GrowthPixels, or OutlinePixels, which include Extended, when an outline
    /// refiner is present.
    /// </summary>
    private Spot[] LabelSpots(
        byte[] map,
        int minArea,
        int maxArea,
        bool dense = false,
        ushort[]? intensity = null,
        int intensityWidth = 0,
        int intensityHeight = 0,
        HessianSpotFilter? hessian = null,
        int splitProminence = 0,
        SpotSeedGrowth? growth = null,
        SpotGrid? grid = null,
        SpotPreviewStatus? status = null,
        SpotCompartmentScope scope = SpotCompartmentScope.All,
        SpotPeakSplitter? peakSplit = null, SpotOutlineRefiner? outline = null) {
        // Assumes map has at least grid.Size entries.
        int size = grid!.Size;
        int[] seeds = new int[size];
        int seedCount = 0;
        for (int i = 0; i < size; i++)
            if (map[i] != 0) seeds[seedCount++] = i;

        // Filled by the callback with whether each seed component touched an owned pixel before
        // growth.
        bool[]? seedOwned = null;
        // The per-seed check is needed only with bounding on and an outline refiner, which may
        // move components off owned pixels.
        bool watchSeeds = _bounding && outline != null;
        var labels = SpotComponentLabeler.Label(
            map, null, seeds, seedCount,
            grid.Width, grid.Height, minArea, maxArea, dense,
            intensity, intensityWidth, intensityHeight, hessian, null, splitProminence, growth,
            grid.ToSpotPixels(_spotBlockers.Value.Nucleus),
            grid.ToSpotPixels(outline == null ? GrowthPixels : OutlinePixels),
            status == null && !watchSeeds ? null
                : new Action<ComponentLabelResult>(seedLabels => {
                    status?.RecordSeeds(seedLabels);
                    // The check runs on the seed labels, so seedOwned is indexed by seed
                    // component.
                    if (watchSeeds) seedOwned = SeedsTouchingOwners(seedLabels, grid);
                }),
            peakSplit, outline);
        // AssignSpots copies every component's pixels into new arrays before the finally returns
        // the pooled PixelIndices buffer.
        try { return AssignSpots(labels, grid, status, scope, seedOwned); }
        finally { if (labels.PixelIndices != null) ArrayPool<int>.Shared.Return(labels.PixelIndices); }
    }

    /// <summary>
    /// A pixel is a candidate when any map has it nonzero. The steps run in order: label, optional
    /// peak split, status seed record, seed-ownership check, then the outline refiner, or failing
    /// that seed growth.
    /// </summary>
    private Spot[] LabelAdaptiveSpots(
        IReadOnlyList<byte[]> maps,
        int minArea,
        int maxArea,
        bool dense = false,
        ushort[]? intensity = null,
        int intensityWidth = 0,
        int intensityHeight = 0,
        HessianSpotFilter? hessian = null,
        int splitProminence = 0,
        SpotSeedGrowth? growth = null,
        SpotGrid? grid = null,
        SpotPreviewStatus? status = null,
        SpotCompartmentScope scope = SpotCompartmentScope.All,
        SpotPeakSplitter? peakSplit = null, SpotOutlineRefiner? outline = null) {
        int size = grid!.Size;
        int[] candidates = new int[size];
        int candidateCount = 0;
        for (int i = 0; i < size; i++) {
            bool active = false;
            // Null maps and maps shorter than the pixel index are skipped, not treated as errors.
            foreach (var map in maps) if (map != null && i < map.Length && map[i] != 0) { active = true; break; }
            if (active) candidates[candidateCount++] = i;
        }
        var labels = AdaptiveSpotProcessor.LabelComponents(
            maps, candidates, candidateCount, grid.Width, grid.Height,
            minArea, maxArea, dense, intensity, intensityWidth, intensityHeight, hessian,
            grid.ToSpotPixels(_spotBlockers.Value.LocalOnly), splitProminence);
        if (peakSplit != null) labels = peakSplit.Split(labels);
        status?.RecordSeeds(labels);
        // Computed before outline refinement, so it reflects the peak-split seeds.
        bool[]? seedOwned = _bounding && outline != null ? SeedsTouchingOwners(labels, grid) : null;
        // Outline takes precedence; growth runs only when no outline refiner is given.
        if (outline != null)
            labels = outline.Apply(labels, grid.ToSpotPixels(_spotBlockers.Value.Nucleus), grid.ToSpotPixels(OutlinePixels));
        else if (growth != null)
            labels = growth.Apply(labels, grid.Width, grid.Height, maxArea,
                intensity, intensityWidth, intensityHeight,
                grid.ToSpotPixels(_spotBlockers.Value.Nucleus), grid.ToSpotPixels(GrowthPixels));
        try { return AssignSpots(labels, grid, status, scope, seedOwned); }
        finally { if (labels.PixelIndices != null) ArrayPool<int>.Shared.Return(labels.PixelIndices); }
    }

    /// <summary>
    /// Marks a component as touching when any of its pixels maps to an owned cell pixel. Pixels
    /// with no cell (ToCell &lt; 0) are ignored.
    /// </summary>
    private bool[] SeedsTouchingOwners(ComponentLabelResult seeds, SpotGrid grid)
    {
        var touching = new bool[seeds.ComponentCount];
        for (int component = 0; component < seeds.ComponentCount; component++) {
            for (int i = seeds.ComponentStart[component]; i < seeds.ComponentStart[component + 1]; i++) {
                int cellIndex = grid.ToCell(seeds.PixelIndices[i]);
                if (cellIndex >= 0 && Owners[cellIndex] >= 0) { touching[component] = true; break; }
            }
        }
        return touching;
    }

    // Spot coordinates are grid indices over the spot plane; ToCell() maps
    // such an index onto an ownership cell, so every Owners/Compartments
    // lookup here goes through it.
    private Spot[] AssignSpots(
        ComponentLabelResult labels, SpotGrid grid,
        SpotPreviewStatus? status = null,
        SpotCompartmentScope scope = SpotCompartmentScope.All,
        bool[]? seedOwned = null)
    {
        // For each component, the owner is the cell owning most of its pixels, ties going to the
        // lower index. The compartment is the one most common among that owner's pixels, ties
        // going to the lower compartment. Components with no owned pixel either go to a bounding
        // owner or are recorded and dropped.
        var assigned = new List<Spot>();
        var counts = new int[_cells.Count];
        for (int component = 0; component < labels.ComponentCount; component++) {
            // The counts array is reused across components and cleared each time.
            Array.Clear(counts);
            int start = labels.ComponentStart[component], end = labels.ComponentStart[component + 1];
            for (int i = start; i < end; i++) {
                int cellIndex = grid.ToCell(labels.PixelIndices[i]);
                int ownerIndex = cellIndex >= 0 ? Owners[cellIndex] : -1;
                if (ownerIndex >= 0) counts[ownerIndex]++;
            }
            int owner = -1; int largest = 0;
            // A strict > scanned in index order picks the lowest index on ties. For example,
            // counts {5, 0, 5} give owner 0.
            for (int i = 0; i < counts.Length; i++) if (counts[i] > largest) { owner = i; largest = counts[i]; }
            // The bounding fallback applies only when the seed did not already touch an owned
            // pixel.
            if (owner < 0 && _bounding && (seedOwned == null || !seedOwned[component])) {
                // Finds the nearest cell whose crop box holds the centroid. If none does, the
                // component falls through and is dropped.
                int nearest = BoundingOwner(labels.CentroidX[component], labels.CentroidY[component], grid);
                if (nearest >= 0) {
                    var pixels = new int[end - start];
                    for (int i = start; i < end; i++)
                        pixels[i - start] = labels.PixelIndices[i];
                    status?.RecordComponent(pixels, SpotCompartmentScopes.Effective(scope).HasFlag(SpotCompartmentScope.Bounding));
                    // Bounding spots carry all-zero compartment counts, because none of their
                    // pixels are owned.
                    assigned.Add(new Spot(nearest, SpotCompartmentScope.Bounding, pixels,
                        labels.CentroidX[component], labels.CentroidY[component], new int[5],
                        labels.RightAdjacentPairs[component], labels.DownAdjacentPairs[component]));
                    continue;
                }
            }
            // Ownerless components are recorded as not included and produce no Spot.
            if (owner < 0) {
                status?.RecordComponent(
                    labels.PixelIndices.AsSpan(start, end - start), false);
                continue;
            }
            int[] compartmentCounts = new int[5];
            var pixelsOut = new int[end - start];
            for (int i = start; i < end; i++) {
                int pixel = labels.PixelIndices[i]; pixelsOut[i - start] = pixel;
                // Only pixels owned by the chosen owner count toward its compartment.
                int cellIndex = grid.ToCell(pixel); if (cellIndex >= 0 && Owners[cellIndex] == owner) compartmentCounts[Compartments[cellIndex]]++;
            }
            int compartment = Primary;
            for (int c = Collar; c <= Extended; c++) if (compartmentCounts[c] > compartmentCounts[compartment]) compartment = c;
            // Maps compartment numbers to flags: Primary 1, Collar 2, Distal 4, Extended 8.
            var compartmentScope = (SpotCompartmentScope)(1 << (compartment - 1));
            status?.RecordComponent(pixelsOut,
                SpotCompartmentScopes.Effective(scope).HasFlag(compartmentScope));
            assigned.Add(new Spot(owner, compartmentScope, pixelsOut,
                labels.CentroidX[component], labels.CentroidY[component], compartmentCounts,
                labels.RightAdjacentPairs[component], labels.DownAdjacentPairs[component]));
        }
        return assigned.ToArray();
    }

    /// <summary>
    /// The nearest cell whose crop box contains the spot centroid, ties
    /// going to the lower cell index; -1 when no crop contains it.
    /// </summary>
    private int BoundingOwner(double spotX, double spotY, SpotGrid grid)
    {
        // The centroid is rounded and clamped onto the spot grid before mapping to a cell pixel.
        int px = Math.Clamp((int)Math.Round(spotX), 0, grid.Width - 1);
        int py = Math.Clamp((int)Math.Round(spotY), 0, grid.Height - 1);
        int cellPixel = grid.ToCell(py * grid.Width + px);
        if (cellPixel < 0) return -1;
        int x = cellPixel % Width, y = cellPixel / Width;
        int best = -1; double bestDistance = double.PositiveInfinity;
        foreach (var cell in _cells) {
            if (!cell.InCrop(x, y)) continue;
            double distance = Distance(cell, cellPixel);
            // Cells are visited in index order and only strictly nearer ones replace best, so the
            // lowest index wins ties.
            if (distance < bestDistance || (distance == bestDistance && cell.Index < best)) {
                bestDistance = distance;
                best = cell.Index;
            }
        }
        return best;
    }

    /// <summary>
    /// Packs the given cell's spots into one label result, in the order of spots. PixelIndices is
    /// rented with at least one element and may be longer than PixelCount. ForObject throws for an
    /// object that was not built into this ownership.
    /// </summary>
    public ComponentLabelResult LabelsFor(SegObject obj, IReadOnlyList<Spot> spots)
    {
        int owner = ForObject(obj).Index;
        int componentCount = 0, pixels = 0;
        // First pass sizes the arrays; the second copies in the same order.
        foreach (var spot in spots) if (spot.Owner == owner) { componentCount++; pixels += spot.Pixels.Length; }
        var component = new ComponentLabelResult {
            ComponentCount = componentCount, PixelCount = pixels,
            PixelIndices = ArrayPool<int>.Shared.Rent(Math.Max(1, pixels)),
            ComponentStart = new int[componentCount + 1],
            CentroidX = new double[componentCount], CentroidY = new double[componentCount],
            RightAdjacentPairs = new int[componentCount], DownAdjacentPairs = new int[componentCount]
        };
        int c = 0, accessor = 0;
        foreach (var spot in spots) if (spot.Owner == owner) {
            component.ComponentStart[c] = accessor; component.CentroidX[c] = spot.X; component.CentroidY[c] = spot.Y;
            component.RightAdjacentPairs[c] = spot.RightAdjacentPairs; component.DownAdjacentPairs[c] = spot.DownAdjacentPairs;
            spot.Pixels.CopyTo(component.PixelIndices, accessor);
            accessor += spot.Pixels.Length; c++;
        }
        // The closing offset makes ComponentStart[c + 1] - ComponentStart[c] the size of every
        // component, the last included.
        component.ComponentStart[componentCount] = accessor;
        return component;
    }

    /// <summary>
    /// Appends the cell's Bounding spots after the existing components and flags them true in
    /// boundingFlags. With no such spots it returns labels unchanged and leaves the flags null.
    /// Otherwise it returns labels' pooled PixelIndices, so the caller must use only the result
    /// afterwards.
    /// </summary>
    public ComponentLabelResult AppendBoundingSpots(
        SegObject obj, IReadOnlyList<Spot> spots,
        ComponentLabelResult labels, out bool[]? boundingFlags)
    {
        boundingFlags = null;
        int owner = ForObject(obj).Index;
        int own = 0, ownPixels = 0;
        foreach (var spot in spots)
            if (spot.Owner == owner &&
                spot.Compartment == SpotCompartmentScope.Bounding)
            { own++; ownPixels += spot.Pixels.Length; }
        if (own == 0) return labels;
        int oldCount = labels.ComponentCount;
        // The pixel total is read from the closing offset, which is only valid when there is at
        // least one component.
        int oldPixels = oldCount == 0 ? 0 : labels.ComponentStart[oldCount];
        int newCount = oldCount + own;
        var result = new ComponentLabelResult {
            ComponentCount = newCount, PixelCount = oldPixels + ownPixels,
            PixelIndices = ArrayPool<int>.Shared.Rent(Math.Max(1, oldPixels + ownPixels)),
            ComponentStart = new int[newCount + 1], CentroidX = new double[newCount],
            CentroidY = new double[newCount], RightAdjacentPairs = new int[newCount],
            DownAdjacentPairs = new int[newCount]
        };
        if (oldPixels > 0) {
            Array.Copy(labels.PixelIndices, result.PixelIndices, oldPixels);
        }
        for (int c = 0; c < oldCount; c++) {
            result.ComponentStart[c] = labels.ComponentStart[c];
            result.CentroidX[c] = labels.CentroidX[c]; result.CentroidY[c] = labels.CentroidY[c];
            result.RightAdjacentPairs[c] = labels.RightAdjacentPairs[c];
            result.DownAdjacentPairs[c] = labels.DownAdjacentPairs[c];
        }
        // Existing components keep false flags. Only the appended Bounding spots are marked true.
        boundingFlags = new bool[newCount];
        int output = oldCount, accessor = oldPixels;
        foreach (var spot in spots)
            if (spot.Owner == owner &&
                spot.Compartment == SpotCompartmentScope.Bounding) {
                result.ComponentStart[output] = accessor;
                result.CentroidX[output] = spot.X;
                result.CentroidY[output] = spot.Y;
                result.RightAdjacentPairs[output] = spot.RightAdjacentPairs;
                result.DownAdjacentPairs[output] = spot.DownAdjacentPairs;
                spot.Pixels.CopyTo(result.PixelIndices, accessor);
                accessor += spot.Pixels.Length;
                boundingFlags[output++] = true;
            }
        result.ComponentStart[newCount] = accessor;
        if (labels.PixelIndices != null)
            ArrayPool<int>.Shared.Return(labels.PixelIndices);
        return result;
    }


    /// <summary>
    /// Throws KeyNotFoundException for an object that was not among those passed to Build.
    /// </summary>
    public Cell ForObject(SegObject obj) => _byObject[obj];

    /// <summary>
    /// Per-object record: crop box and envelope in grid pixels, centre in grid coordinates, and
    /// owned pixels grouped by compartment.
    /// </summary>
    public sealed class Cell
    {
        public SegObject Object { get; internal set; } = null!;
        public int Index { get; internal set; }
        public double CenterX { get; internal set; }
        public double CenterY { get; internal set; }
        public double RadiusX { get; internal set; }
        public double RadiusY { get; internal set; }
        internal double InverseRadiusX { get; set; }
        internal double InverseRadiusY { get; set; }
        public int CropLeft { get; internal set; }
        public int CropTop { get; internal set; }
        public int CropRight { get; internal set; }
        public int CropBottom { get; internal set; }
        public bool EdgeClipped { get; internal set; }
        /// <summary>
        /// Zero radii, the case when Extended is off or there is no foreground, disable the
        /// envelope.
        /// </summary>
        public bool HasExtension => RadiusX > 0 && RadiusY > 0;
        public bool InCrop(int x, int y) =>
            x >= CropLeft && x < CropRight && y >= CropTop && y < CropBottom;
        /// <summary>
        /// Ellipse test ((x - cx) / rx)² + ((y - cy) / ry)² ≤ 1. For example, rx = ry = 24 and a
        /// pixel 20 to the right gives 0.69, which is inside.
        /// </summary>
        public bool InEnvelope(int x, int y)
        {
            if (!HasExtension) return false;
            double dx = (x - CenterX) * InverseRadiusX, dy = (y - CenterY) * InverseRadiusY;
            return dx * dx + dy * dy <= 1.0;
        }
        /// <summary>
        /// Indexed by compartment number 1 to 4. Slot 0 stays empty.
        /// </summary>
        public int[][] Pixels { get; } =
        [
            Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(),
            Array.Empty<int>(), Array.Empty<int>()
        ];
    }

    /// <summary>
    /// Owner is a cell index. CompartmentPixels counts the owner's pixels by compartment number and
    /// is all zero for Bounding spots.
    /// </summary>
    public sealed record Spot(
        int Owner,
        SpotCompartmentScope Compartment,
        int[] Pixels,
        double X,
        double Y,
        int[] CompartmentPixels,
        int RightAdjacentPairs,
        int DownAdjacentPairs);

    // Pooled FIFO of (pixel, distance) pairs; compacts in place when the
    // head has advanced past half the capacity, otherwise doubles.
    private sealed class DistanceFifo : IDisposable
    {
        /// <summary>
        /// The pixel and distance arrays are rented separately and move in step. Dispose returns
        /// both.
        /// </summary>
        private int[] _pixels = ArrayPool<int>.Shared.Rent(4096);
        private double[] _distances = ArrayPool<double>.Shared.Rent(4096);
        private int _head;
        private int _tail;

        /// <summary>
        /// Rented arrays can be longer than requested, so capacity is the shorter of the two.
        /// </summary>
        private int Capacity => Math.Min(_pixels.Length, _distances.Length);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Push(int pixel, double distance)
        {
            // Makes room only when the tail reaches the end, either by compacting or by growing.
            if (_tail == Capacity) MakeRoom();
            _pixels[_tail] = pixel;
            _distances[_tail++] = distance;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Pop(out double distance)
        {
            // Does not check for emptiness. Callers must know an entry is waiting, as Least
            // guarantees.
            distance = _distances[_head];
            return _pixels[_head++];
        }

        /// <summary>
        /// Returns the non-empty FIFO whose head distance is smallest, or null when all three are
        /// empty. A strict &lt; lets the earlier argument win ties: heads 2.0, 1.5 and 1.5 pick
        /// second.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DistanceFifo? Least(DistanceFifo first, DistanceFifo second, DistanceFifo third)
        {
            DistanceFifo? least = first._head < first._tail ? first : null;
            if (second._head < second._tail &&
                (least == null || second._distances[second._head] < least._distances[least._head]))
                least = second;
            if (third._head < third._tail &&
                (least == null || third._distances[third._head] < least._distances[least._head]))
                least = third;
            return least;
        }

        /// <summary>
        /// When at least half the capacity has been consumed, the live range is moved to the front.
        /// For example, capacity 4096 with head 3000 copies 1096 entries. Otherwise the arrays are
        /// rented at double capacity and the old ones returned.
        /// </summary>
        private void MakeRoom()
        {
            int live = _tail - _head;
            if (_head >= Capacity / 2) {
                Array.Copy(_pixels, _head, _pixels, 0, live);
                Array.Copy(_distances, _head, _distances, 0, live);
            } else {
                int[] pixels = ArrayPool<int>.Shared.Rent(Capacity * 2);
                double[] distances = ArrayPool<double>.Shared.Rent(Capacity * 2);
                Array.Copy(_pixels, _head, pixels, 0, live);
                Array.Copy(_distances, _head, distances, 0, live);
                ArrayPool<int>.Shared.Return(_pixels);
                ArrayPool<double>.Shared.Return(_distances);
                _pixels = pixels;
                _distances = distances;
            }
            _head = 0;
            _tail = live;
        }

        public void Dispose()
        {
            ArrayPool<int>.Shared.Return(_pixels);
            ArrayPool<double>.Shared.Return(_distances);
        }
    }

    // Owned pixels as a lazily evaluated set: Primary, Collar and Distal,
    // plus Extended when requested.
    private sealed class CropBoxPixels : IReadOnlySet<int>
    {
        private readonly CellRegionOwnership _ownership;
        private readonly bool _includeExtended;
        private HashSet<int>? _materialized;

        public CropBoxPixels(CellRegionOwnership ownership, bool includeExtended = false)
        {
            _ownership = ownership;
            _includeExtended = includeExtended;
        }

        /// <summary>
        /// Answers from the live ownership arrays without allocating. Out-of-range and unowned
        /// pixels are excluded.
        /// </summary>
        public bool Contains(int item)
        {
            if ((uint)item >= (uint)_ownership.Owners.Length || _ownership.Owners[item] < 0) return false;
            if (_includeExtended) return true;
            byte compartment = _ownership.Compartments[item];
            return compartment == Primary || compartment == Collar || compartment == Distal;
        }

        /// <summary>
        /// Yields matching pixels in ascending index order.
        /// </summary>
        public IEnumerator<int> GetEnumerator()
        {
            for (int pixel = 0; pixel < _ownership.Owners.Length; pixel++)
                if (Contains(pixel)) yield return pixel;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Set operations and Count build one HashSet on first use and reuse it afterwards.
        /// </summary>
        private HashSet<int> Materialized => _materialized ??= new HashSet<int>(this);

        public int Count => Materialized.Count;
        public bool IsProperSubsetOf(IEnumerable<int> other) => Materialized.IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<int> other) => Materialized.IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<int> other) => Materialized.IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<int> other) => Materialized.IsSupersetOf(other);
        public bool Overlaps(IEnumerable<int> other) => Materialized.Overlaps(other);
        public bool SetEquals(IEnumerable<int> other) => Materialized.SetEquals(other);
    }

    /// <summary>
    /// Chooses the background stage of GrowExtended. Build uses VectorFloatTwoPass, and the test
    /// entry points select the others.
    /// </summary>
    private enum AutoBackgroundMode
    {
        Queued = 0,
        ScalarDouble = 1,
        VectorDouble = 2,
        VectorFloatTwoPass = 3,
    }
}
