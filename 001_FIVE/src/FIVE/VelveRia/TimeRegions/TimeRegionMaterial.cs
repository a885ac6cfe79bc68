/*
 * Holds timing counters and pixel storage for time-region measurement.
 * TimeRegionMeasurementProfile collects Stopwatch ticks in internal fields and exposes them as
 * seconds. TimeRegionBuffer gives a read-only view of one time-point's pixels, over either a
 * managed array or a native allocation that Dispose releases.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using static HybridCache;

namespace FIVE.VelveRia.TimeRegions;

public sealed class TimeRegionMeasurementProfile
{
    /// <summary>
    /// Ticks become seconds by dividing by Stopwatch.Frequency, so ticks equal to 3 × Frequency
    /// read as 3.0.
    /// </summary>
    internal long LoadTicks, GeometryTicks, StatisticsTicks;
    public double LoadWorkerSeconds =>
        (double)LoadTicks / Stopwatch.Frequency;
    public double GeometryWorkerSeconds =>
        (double)GeometryTicks / Stopwatch.Frequency;
    public double StatisticsWorkerSeconds =>
        (double)StatisticsTicks / Stopwatch.Frequency;
    public double WallSeconds { get; internal set; }
    public int PrefetchWorkers { get; internal set; }
    public int ComputeWorkers { get; internal set; }
    public int GeometryBuilds { get; internal set; }
    public int GeometryReuses { get; internal set; }
    public int GeometryTranslations { get; internal set; }
    public int Checkpoints { get; internal set; }
}

/// <summary>
/// Pixels of one time-point, backed either by a native array that is released
/// on dispose or by a managed image.
/// </summary>
internal sealed class TimeRegionBuffer : IDisposable
{
    private UnmanagedArray? _native;
    private readonly ushort[]? _managed;

    internal int Width { get; }
    internal int Height { get; }
    internal int Stride { get; }

    internal TimeRegionBuffer(UnmanagedArray native)
    {
        _native = native;
        Width = native.Width;
        Height = native.Height;
        Stride = native.StrideUShort;
    }

    internal TimeRegionBuffer(TimeRegionImage image)
    {
        _managed = image.Pixels;
        Width = image.Width;
        Height = image.Height;
        // Managed rows are packed, so the stride equals the width.
        Stride = image.Width;
    }

    /// <summary>
    /// The span covers Stride × Height ushort elements, and row y starts at y × Stride. The checked
    /// product throws OverflowException if it exceeds int.
    /// </summary>
    internal unsafe ReadOnlySpan<ushort> Pixels
    {
        get
        {
            // The managed path does not depend on disposal; only the native path becomes unusable.
            if (_managed is not null)
                return _managed;
            if (_native is null)
                throw new ObjectDisposedException(nameof(TimeRegionBuffer));
            return new ReadOnlySpan<ushort>(_native.Ptr,
                checked(Stride * Height));
        }
    }

    /// <summary>
    /// Exchange makes repeated or concurrent Dispose calls release the native memory at most once.
    /// After that, Pixels throws ObjectDisposedException for a native buffer.
    /// </summary>
    public void Dispose() =>
        Interlocked.Exchange(ref _native, null)?.Dispose();
}

/// <summary>Horizontal run: row, start column and length.</summary>
internal readonly record struct TimeRegionRun(int Y, int X, int Length);
