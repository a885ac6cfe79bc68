/*
 * Runs batch work over wells in parallel and reports its progress. TimeRegionBatch.Run hands the
 * indices 0..count-1 to a fixed set of long-running workers through a shared atomic counter and
 * calls process(index, worker) for each. An exception in one worker cancels the others and comes
 * out of Run once all workers have stopped. TimeRegionProgressTracker counts finished items per
 * well under a lock and publishes TimeRegionBatchProgress snapshots. It sends at most one snapshot
 * per 100 ms, except when a well or the whole batch finishes. TimeRegionBatchProgress turns those
 * counts into percentages and labels.
 */
using CoreImageLoader;

namespace FIVE.VelveRia.TimeRegions;

public sealed record TimeRegionBatchProgress(
    string Phase, int WellsDone, int WellsTotal, int WellsSkipped,
    string Well, int WellDone, int WellTotal, int Done, int Total, string Unit)
{
    /// <summary>
    /// Carries only a phase and leaves every count at zero, so HasCounts is false and ToString
    /// gives just the phase followed by an ellipsis.
    /// </summary>
    public static TimeRegionBatchProgress Busy(string phase) =>
        new(phase, 0, 0, 0, "", 0, 0, 0, 0, "");

    public bool HasCounts => WellsTotal > 0 || Total > 0;
    /// <summary>
    /// A zero total reads as 100% instead of dividing by zero; for example, 3 of 12 wells gives 25.
    /// </summary>
    public double PlatePercent => WellsTotal == 0 ? 100d : 100d * WellsDone / WellsTotal;
    public double WellPercent => WellTotal == 0 ? 100d : 100d * WellDone / WellTotal;
    public string PlateLabel => $"Wells {WellsDone:N0}/{WellsTotal:N0} completed";

    /// <summary>
    /// A WellTotal of zero means no per-well count is known yet.
    /// </summary>
    public string WellLabel => WellTotal == 0 ? "Preparing work…"
        : (string.IsNullOrWhiteSpace(Well) ? "" : Well + ": ") + $"{WellDone:N0}/{WellTotal:N0} {Unit}";

    /// <summary>
    /// Example: phase "Measure", 3/12 wells, 1 skipped, well "A1" at 5/10 with unit "items" gives
    /// "Measure: wells 3/12 completed (1 skipped: no work); A1: 5/10 items."
    /// </summary>
    public override string ToString() => HasCounts
        ? $"{Phase}: wells {WellsDone:N0}/{WellsTotal:N0} completed" +
          (WellsSkipped > 0 ? $" ({WellsSkipped:N0} skipped: no work)" : "") +
          (WellTotal > 0 ? "; " + WellLabel + "." : ".")
        : Phase + "…";
}

/// <summary>Options for the RAM-friendly parallel loop.</summary>
public static class TimeRegionBatch
{
    /// Default = at least eight workers, or one per recommended compute worker.
    public static int DefaultParallelism =>
        ParallelismForComputeWorkers(CpuBudget.RecommendedComputeWorkers);

    /// <summary>
    /// Sets a floor of eight workers, so 4 compute workers gives 8 and 16 gives 16.
    /// </summary>
    public static int ParallelismForComputeWorkers(int computeWorkers) =>
        Math.Max(8, computeWorkers);

    public static int ResolveParallelism(int requested = 0)
    {
        if (requested < 0)
            throw new ArgumentOutOfRangeException(nameof(requested),
                "Parallelism must be zero (automatic) or positive.");
        return requested == 0 ? DefaultParallelism : requested;
    }

    /// <summary>
    /// Each worker number from 0 to workers-1 belongs to one task and is passed to process one call
    /// at a time, so process can keep per-worker scratch state indexed by it.
    /// </summary>
    internal static void Run(int count, int parallelism, Action<int, int> process,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (count == 0) return;
        // Never starts more workers than there are items.
        int workers = Math.Min(count, ResolveParallelism(parallelism));
        // Starts at -1 so that the first Interlocked.Increment returns index 0 and each index is
        // claimed exactly once.
        int next = -1;
        // The linked source lets a failing worker stop its peers without cancelling the caller's
        // token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var tasks = new Task[workers];
        for (int t = 0; t < workers; t++)
        {
            int worker = t;
            tasks[t] = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Cancellation is checked only between items, so a process call that is
                    // already running finishes.
                    while (!stop.IsCancellationRequested)
                    {
                        int index = Interlocked.Increment(ref next);
                        if (index >= count)
                            break;
                        process(index, worker);
                    }
                }
                catch
                {
                    // Stops the other workers before the exception is rethrown into this task.
                    stop.Cancel();
                    throw;
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        // Blocks until every worker has ended, then rethrows a worker's exception if there was
        // one.
        Task.WhenAll(tasks).GetAwaiter().GetResult();
        // If the caller cancelled and the workers exited quietly, reports the cancellation here
        // instead of returning normally.
        token.ThrowIfCancellationRequested();
    }
}

/// <summary>Thread-safe item and whole-plate progress.</summary>
internal sealed class TimeRegionProgressTracker
{
    /// <summary>
    /// Item counts per well, stored by reference as the caller passed them; every well given to
    /// Complete must be a key here.
    /// </summary>
    private readonly Dictionary<string, int> _totals;
    private readonly Dictionary<string, int> _done =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly System.Diagnostics.Stopwatch _clock =
        System.Diagnostics.Stopwatch.StartNew();
    private readonly IProgress<TimeRegionBatchProgress>? _progress;
    private readonly IProgress<(int Done, int Total)>? _legacy;
    private readonly string _phase, _unit;
    private readonly int _total, _skipped;
    private int _wellsDone, _completed;
    private long _lastReport;

    public TimeRegionProgressTracker(Dictionary<string, int> totals, string phase, string unit,
        IProgress<TimeRegionBatchProgress>? progress,
        IProgress<(int Done, int Total)>? legacy = null)
    {
        _totals = totals; _phase = phase; _unit = unit; _progress = progress; _legacy = legacy;
        // A well with zero items counts as skipped and is already done before any work starts.
        foreach (var item in totals) { _total += item.Value; _done[item.Key] = 0; if (item.Value == 0) _skipped++; }
        _wellsDone = _skipped;
        // The first report lets listeners see the totals before any item completes.
        Report();
    }

    public void Complete(string well)
    {
        lock (_gate)
        {
            // Each call counts one item. An unknown well throws KeyNotFoundException.
            int wellDone = ++_done[well], wellTotal = _totals[well];
            _completed++;
            bool wellFinished = wellDone == wellTotal;
            if (wellFinished) _wellsDone++;
            // Throttles updates: a snapshot goes out when a well finishes, when the last item
            // finishes, or when at least 100 ms have passed since the last report.
            if (wellFinished || _completed == _total || _clock.ElapsedMilliseconds - _lastReport >= 100)
                Report(well, wellDone, wellTotal);
        }
    }

    /// Reports worker activity without advancing aggregate workload.
    public void ReportActivity(string phase, int done, int total, string unit)
    {
        // Takes the same lock as Complete so activity snapshots never interleave with item
        // reports. Done and Total here carry the activity counts, not the item totals.
        lock (_gate)
        {
            if (_progress is null) return;
            _progress.Report(new TimeRegionBatchProgress(phase, _wellsDone, _totals.Count,
                _skipped, "", done, total, done, total, unit));
        }
    }

    /// <summary>
    /// Called under _gate, except from the constructor. The legacy listener gets only the aggregate
    /// item counts.
    /// </summary>
    private void Report(string well = "", int done = 0, int total = 0)
    {
        _lastReport = _clock.ElapsedMilliseconds;
        _legacy?.Report((_completed, _total));
        _progress?.Report(new TimeRegionBatchProgress(_phase, _wellsDone, _totals.Count,
            _skipped, well, done, total, _completed, _total, _unit));
    }
}
