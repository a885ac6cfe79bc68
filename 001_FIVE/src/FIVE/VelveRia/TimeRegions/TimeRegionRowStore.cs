/*
 * Buffers per-region time rows in a flat array, one slot per field, region and timepoint, and
 * writes them to numbered binary chunk files in a temp folder whenever the spill check returns
 * nonzero. Commit fills slots under a lock. Spill streams the filled slots with their slot
 * indices, then empties the array. ReadRows merges the chunk files and the rows still in memory
 * back into ascending slot order. Write and Read must keep one field order, and Dispose deletes
 * the temp folder. The size-limit record converts pixel limits into area limits at the current
 * binning.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DORNEVIA.Seg;

// The full table can exceed memory, so spill contiguous time blocks.
namespace FIVE.VelveRia.TimeRegions;
internal sealed class TimeRegionRowStore : IDisposable
{
    private readonly TimeRegionRow[] _pending;
    private readonly List<string> _chunks = new();
    private readonly IReadOnlyList<TimeRegion> _regions;
    private readonly Dictionary<TimeRegion, int> _regionIds = new();
    private readonly object _gate = new();
    private string? _directory;
    private int _retained;
    internal int Count { get; private set; }
    internal int SpillCount => _chunks.Count;
    internal bool HasCollars { get; private set; }
    internal Action<int, int>? CheckpointProgress { get; set; }
    internal Func<uint> MemoryLoad { get; set; } = Segmentation.CurrentMemoryLoadPercent;

    internal TimeRegionRowStore(int capacity, IReadOnlyList<TimeRegion> regions)
    {
        _pending = new TimeRegionRow[capacity];
        _regions = regions;
        // TryAdd keeps the first position of a duplicate region, so Write stores that index and
        // Read maps it back through _regions.
        for (var i = 0; i < regions.Count; i++) _regionIds.TryAdd(regions[i], i);
    }

    internal void Commit(TimeRegionRow[] rows, int fieldStart, int time, int timepoints, bool boundary, bool last)
    {
        lock (_gate)
        {
            for (var region = 0; region < rows.Length; region++)
            {
                // Each field owns regions × timepoints slots, region-major: fieldStart 100,
                // timepoints 5, region 2, time 3 gives slot 113.
                var row = fieldStart + region * timepoints + time;
                if (_pending[row] is not null) throw new InvalidOperationException("A timepoint was committed twice.");
                _pending[row] = rows[region];
                // Sticky: once any committed row has collar area this stays true.
                HasCollars |= rows[region].CollarAreaPixels > 0;
            }
            Count += rows.Length;
            _retained += rows.Length;
            // Memory load is only read at a boundary; elsewhere 0 is passed in its place.
            if (Segmentation.EvaluateResultSpillAtBoundary(last, boundary, _retained, 0, boundary ? MemoryLoad() : 0) != 0) Spill();
        }
    }

    private void Spill()
    {
        if (_retained == 0) return;
        // Progress is reported as (rows written, rows to write), starting from zero.
        CheckpointProgress?.Invoke(0, _retained);
        var timer = Stopwatch.StartNew();
        var reported = 0L;
        var scanned = 0;
        // One unique folder per store, created on the first spill and reused for every later
        // chunk.
        _directory ??= Path.Combine(Path.GetTempPath(), "FiveAvalonia", "TimeRegionSpill", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_directory);
        // Zero-padded chunk number, so the fourth chunk is 000003.bin; CreateNew throws if the
        // file already exists.
        var file = Path.Combine(_directory, $"{_chunks.Count:D6}.bin");
        using (var writer = new BinaryWriter(new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16)))
        {
            // Record count header, which ReadRows uses to know how many records follow.
            writer.Write(_retained);
            for (var i = 0; i < _pending.Length; i++)
            {
                var row = _pending[i];
                if (row is null) continue;
                // The scan runs in ascending slot order, so each chunk is sorted by slot index,
                // which the merge in ReadRows depends on.
                writer.Write(i);
                Write(writer, row);
                // The clock is checked only every 1024 rows, and progress is reported at most
                // about every 100 ms.
                if (++scanned % 1024 == 0 && timer.ElapsedMilliseconds - reported >= 100)
                {
                    CheckpointProgress?.Invoke(scanned, _retained);
                    reported = timer.ElapsedMilliseconds;
                }
            }
            writer.Flush();
        }
        CheckpointProgress?.Invoke(scanned, _retained);
        _chunks.Add(file);
        // Clearing drops the written rows so their memory can be reclaimed, and the next Commit
        // starts a fresh batch.
        Array.Clear(_pending);
        _retained = 0;
    }

    /// <summary>
    /// Lazy k-way merge: the queue holds each chunk's next unread record, keyed by slot index.
    /// Every slot from 0 to capacity-1 is visited. A slot is taken from the queue head if the
    /// head's key matches, otherwise from memory, and slots empty in both are skipped. Example:
    /// chunk 0 holds slots 0 and 1 and memory holds slot 2, so the output is 0, 1, 2.
    /// </summary>
    internal IEnumerable<TimeRegionRow> ReadRows()
    {
        var readers = new List<BinaryReader>();
        var remaining = new List<int>();
        var queue = new PriorityQueue<(int Chunk, TimeRegionRow Row), int>();
        try
        {
            for (var i = 0; i < _chunks.Count; i++)
            {
                var reader = new BinaryReader(new FileStream(_chunks[i], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16));
                readers.Add(reader);
                // The header count says how many records are still unread in this chunk; an empty
                // chunk enqueues nothing.
                remaining.Add(reader.ReadInt32());
                if (remaining[i] > 0)
                {
                    var first = reader.ReadInt32();
                    queue.Enqueue((i, Read(reader)), first);
                    remaining[i]--;
                }
            }
            for (var expected = 0; expected < _pending.Length; expected++)
            {
                if (queue.TryPeek(out var item, out var index) && index == expected)
                {
                    queue.Dequeue();
                    yield return item.Row;
                    // Refill from the chunk just consumed so its next smallest index competes in
                    // the queue.
                    if (remaining[item.Chunk] > 0)
                    {
                        var nextIndex = readers[item.Chunk].ReadInt32();
                        queue.Enqueue((item.Chunk, Read(readers[item.Chunk])), nextIndex);
                        remaining[item.Chunk]--;
                    }
                }
                else if (_pending[expected] is { } row) yield return row;
            }
        }
        finally
        {
            // Runs when enumeration ends or the enumerator is disposed early, closing every opened
            // chunk.
            foreach (var reader in readers) reader.Dispose();
        }
    }

    /// <summary>
    /// Read must consume exactly this sequence; the region is stored as its index, and a region
    /// missing from the constructor list makes the dictionary lookup throw.
    /// </summary>
    private void Write(BinaryWriter w, TimeRegionRow row)
    {
        w.Write(_regionIds[row.Region]); w.Write(row.Timepoint); WriteOptional(w, row.ElapsedSeconds);
        w.Write(row.AreaPixels); w.Write(row.CenterX); w.Write(row.CenterY); w.Write(row.MajorRadiusPixels); w.Write(row.MinorRadiusPixels); WriteOptional(w, row.OrientationDegrees);
        w.Write(row.DriftX); w.Write(row.DriftY);
        w.Write(row.CollarAreaPixels); w.Write(row.CollarCenterX); w.Write(row.CollarCenterY);
        WriteIntensities(w, row.Channels); WriteIntensities(w, row.CollarChannels);
        w.Write(row.ImageNames.Length);
        foreach (var name in row.ImageNames)
        {
            // A presence flag precedes each name so null entries come back as null.
            w.Write(name is not null);
            if (name is not null) w.Write(name);
        }
    }
    private TimeRegionRow Read(BinaryReader r)
    {
        var row = new TimeRegionRow
        {
            Region = _regions[r.ReadInt32()], Timepoint = r.ReadInt32(), ElapsedSeconds = ReadOptional(r),
            AreaPixels = r.ReadInt32(), CenterX = r.ReadDouble(), CenterY = r.ReadDouble(),
            MajorRadiusPixels = r.ReadDouble(), MinorRadiusPixels = r.ReadDouble(), OrientationDegrees = ReadOptional(r),
            DriftX = r.ReadDouble(), DriftY = r.ReadDouble(),
            CollarAreaPixels = r.ReadInt32(), CollarCenterX = r.ReadDouble(), CollarCenterY = r.ReadDouble(),
            Channels = ReadIntensities(r), CollarChannels = ReadIntensities(r),
            ImageNames = new string?[r.ReadInt32()]
        };
        for (var i = 0; i < row.ImageNames.Length; i++) row.ImageNames[i] = r.ReadBoolean() ? r.ReadString() : null;
        return row;
    }
    /// <summary>
    /// Optional double: a presence flag, then the value only if present.
    /// </summary>
    private static void WriteOptional(BinaryWriter w, double? value) { w.Write(value.HasValue); if (value.HasValue) w.Write(value.Value); }
    private static double? ReadOptional(BinaryReader r) => r.ReadBoolean() ? r.ReadDouble() : null;
    private static void WriteIntensities(BinaryWriter w, TimeRegionIntensity?[] values)
    {
        w.Write(values.Length);
        foreach (var value in values)
        {
            w.Write(value.HasValue);
            if (!value.HasValue) continue;
            var i = value.Value;
            // ReadIntensities passes these values to the constructor in this order and with these
            // widths, so the two methods must change together.
            w.Write(i.PixelCount); w.Write(i.Min); w.Write(i.Q1); w.Write(i.Median);
            w.Write(i.Mean); w.Write(i.Q3); w.Write(i.Max); w.Write(i.StandardDeviation); w.Write(i.CoefficientOfVariation);
            w.Write(i.Total); w.Write(i.SaturatedPixels);
        }
    }
    private static TimeRegionIntensity?[] ReadIntensities(BinaryReader r)
    {
        var values = new TimeRegionIntensity?[r.ReadInt32()];
        for (var i = 0; i < values.Length; i++)
            if (r.ReadBoolean()) values[i] = new TimeRegionIntensity(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadDouble(), r.ReadInt32(), r.ReadInt32(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadInt32());
        return values;
    }
    public void Dispose()
    {
        // Removes every chunk file at once along with the folder.
        if (_directory is not null && Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
        _directory = null;
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The finalizer swallows exceptions because throwing from a finalizer would end the process.
    /// </summary>
    ~TimeRegionRowStore() { try { Dispose(); } catch { } }
}

/// <summary>
/// Optional limits in unbinned pixels; a null limit inherits the segmentation settings.
/// </summary>
public sealed record TimeRegionSizeLimits(int? MinimumSizePixels = null, int? MaximumSizePixels = null, bool SubtractBackground = false)
{
    public void Validate()
    {
        // Null passes, because the pattern `is <= 0` does not match null.
        if (MinimumSizePixels is <= 0 || MaximumSizePixels is <= 0)
            throw new ArgumentException("Size must be a positive whole number of pixels, or blank to use Seg settings.");
        // A comparison with a null operand is false, so this only applies when both limits are
        // set.
        if (MinimumSizePixels > MaximumSizePixels) throw new ArgumentException("Minimum Size cannot exceed Maximum Size.");
    }

    internal void ApplyTo(CropImageSettings settings)
    {
        Validate();
        // Each binned pixel covers the bin factor squared in original pixels, and factors below 1
        // count as 1.
        var pixelsPerOriginal = Math.Pow(Math.Max(1, settings.SegDI_BinFactor), 2);
        // With bin 2 (4 pixels each), a minimum of 10 becomes ceil(2.5) = 3, and a maximum of 10
        // becomes floor(2.5) = 2.
        var min = MinimumSizePixels is { } per_min ? (int)Math.Ceiling(per_min / pixelsPerOriginal) : settings.MinAreaPixels;
        var max = MaximumSizePixels is { } per_max ? (int)Math.Floor(per_max / pixelsPerOriginal) : settings.MaxAreaPixels;
        // In that example min 3 exceeds max 2, so this throws; inherited values alone are never
        // checked here.
        if ((MinimumSizePixels is not null || MaximumSizePixels is not null) && (max < 1 || min > max))
            throw new ArgumentException("The size limits leave no valid object area at this binning. Blank limits inherit Seg settings.");
        settings.MinAreaPixels = min;
        settings.MaxAreaPixels = max;
    }
}
public readonly record struct TimeRegionEllipse(double Cx, double Cy, double Rx, double Ry, double Angle);
public sealed record TimeRegionFoundField(XDCE_Image Image, IReadOnlyList<TimeRegionEllipse> Ellipses);
