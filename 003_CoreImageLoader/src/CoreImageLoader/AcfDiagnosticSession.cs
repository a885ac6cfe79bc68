using System.Diagnostics;

namespace CoreImageLoader;

/// <summary>
/// Timing session for the autocorrelation stages. While a session is current, ComputeACFSurface
/// runs the session's Transform and every stage adds its elapsed time to the session; with no
/// current session nothing is timed.
/// </summary>
public sealed class AcfDiagnosticSession : IDisposable
{
    private static AcfDiagnosticSession? current;

    private readonly long[] stageTicks = new long[Enum.GetValues<AcfDiagnosticStage>().Length];
    private int activeWorkers;
    private int peakWorkers;

    private AcfDiagnosticSession(AcfDiagnosticTransform transform) => this.Transform = transform;

    public static AcfDiagnosticSession? Current => Volatile.Read(ref current);

    internal AcfDiagnosticTransform Transform { get; }

    /// <summary>
    /// Measurement workers inside the session at the same time, at most.
    /// </summary>
    internal int PeakMeasurementWorkers => Volatile.Read(ref this.peakWorkers);

    /// <summary>
    /// Makes a new session current, replacing any earlier one; disposing it ends it.
    /// </summary>
    internal static AcfDiagnosticSession Start(AcfDiagnosticTransform transform)
    {
        var session = new AcfDiagnosticSession(transform);
        Volatile.Write(ref current, session);
        return session;
    }

    public static long Timestamp() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Adds the time since start (a Timestamp value) to the stage's total.
    /// </summary>
    public void Record(AcfDiagnosticStage stage, long start)
    {
        Interlocked.Add(ref this.stageTicks[(int)stage], Stopwatch.GetTimestamp() - start);
    }

    internal TimeSpan Elapsed(AcfDiagnosticStage stage) => Stopwatch.GetElapsedTime(0, Volatile.Read(ref this.stageTicks[(int)stage]));

    public void EnterMeasurementWorker()
    {
        int active = Interlocked.Increment(ref this.activeWorkers);
        int peak;
        while (active > (peak = Volatile.Read(ref this.peakWorkers)) && Interlocked.CompareExchange(ref this.peakWorkers, active, peak) != peak)
        {
        }
    }

    public void ExitMeasurementWorker() => Interlocked.Decrement(ref this.activeWorkers);

    public void Dispose() => Interlocked.CompareExchange(ref current, null, this);
}
