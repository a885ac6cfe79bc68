using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using CoreImageLoader;

namespace DORNEVIA.Seg;

/// <summary>
/// Failures that were left out rather than stopping the run, so that a run
/// finishing with problems says so instead of looking identical to a clean one.
/// The run continues on purpose: one corrupt object should not cost a wellplate
/// of measurements. What this guards against is the opposite failure - operators
/// trusting a number produced from silently missing inputs.
///
/// Failed field stages, objects left out, spots left out and objects with
/// incomplete measurements are counted separately.
/// </summary>
public sealed class SegRunProblems
{
    public const string ReportFileName = "Seg_Problems.txt";

    // The first few full logs per kind go to the trace file as they happen, so a
    // problem is diagnosable from the log being watched; the report keeps a per
    // kind count of everything and the full entry for the first
    // DetailedEntriesInReport failures overall.
    private const int FullLogsPerKind = 5;
    /// <summary>
    /// The detail list is capped so a run with many failures keeps the report bounded.
    /// </summary>
    private const int DetailedEntriesInReport = 200;

    private readonly record struct Entry(
        string What, string Context, string Stage, string Detail);
    private readonly ConcurrentQueue<Entry> _entries = new();
    /// <summary>
    /// Kinds combine what, stage, exception type and message, so the same exception with different
    /// messages counts separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _countsByKind =
        new(StringComparer.Ordinal);
    private int _failedFieldStages, _droppedObjects, _droppedSpots, _incompleteObjects;

    public int FailedFieldStages => Volatile.Read(ref _failedFieldStages);
    public int DroppedObjects => Volatile.Read(ref _droppedObjects);
    public int DroppedSpots => Volatile.Read(ref _droppedSpots);
    public int IncompleteObjects => Volatile.Read(ref _incompleteObjects);

    /// <summary>
    /// Summed on each read, so the four counters may be read at slightly different moments during a
    /// run.
    /// </summary>
    public bool Any => FailedFieldStages + DroppedObjects + DroppedSpots +
                       IncompleteObjects > 0;

    internal void FieldStageFailed(string context, string stage, Exception ex) =>
        Record(ref _failedFieldStages, "field stage failed", context, stage, ex);

    /// <summary>An object was left out of the results after its field stage
    /// succeeded.</summary>
    internal void ObjectDropped(string context, string stage, Exception ex) =>
        Record(ref _droppedObjects, "object left out", context, stage, ex);

    internal void SpotDropped(string context, string stage, Exception ex) =>
        Record(ref _droppedSpots, "spot left out", context, stage, ex);

    /// <summary>An object that was kept but whose measurements could not all be
    /// produced.</summary>
    internal void ObjectIncomplete(string context, string stage, Exception ex) =>
        Record(ref _incompleteObjects, "object incomplete", context, stage, ex);

    /// <summary>One line for the end of the run; "no problems" when there is
    /// nothing to report.</summary>
    public string Summary {
        get {
            var kinds = new List<string>();
            if (FailedFieldStages > 0) kinds.Add($"{FailedFieldStages} field stage(s) failed");
            if (DroppedObjects > 0) kinds.Add($"{DroppedObjects} object(s) left out");
            if (DroppedSpots > 0) kinds.Add($"{DroppedSpots} spot(s) left out");
            if (IncompleteObjects > 0)
                kinds.Add($"{IncompleteObjects} object(s) with incomplete measurements");
            return kinds.Count == 0 ? "no problems" : string.Join(", ", kinds);
        }
    }

    private void Record(ref int counter, string what, string context, string stage,
                        Exception? ex) {
        Interlocked.Increment(ref counter);
        var kind = $"{what} | {stage} | {ex?.GetType().FullName} | {ex?.Message}";
        // The post-increment count decides logging, so exactly the first five of a kind log in
        // full even under concurrency.
        int seen = _countsByKind.AddOrUpdate(kind, 1, static (_, count) => count + 1);
        // Only the first few of each kind are logged in full as they happen.
        if (seen <= FullLogsPerKind) {
            var message = $"{what}: {context}; stage {stage}";
            if (ex != null) ExceptionHelper.LogException(message, ex);
            else Trace.WriteLine($"[CONTEXT] {message}");
        }
        // The count check and enqueue are not atomic, so concurrent recorders can push the list
        // slightly past the cap.
        if (_entries.Count < DetailedEntriesInReport)
            _entries.Enqueue(new(what, context, stage, ex?.ToString() ?? "(no exception)"));
    }

    internal string WriteReport(string runFolder) {
        string path = Path.Combine(runFolder, ReportFileName);
        var builder = new StringBuilder();
        // Written regardless of Any; callers decide whether to write a report when there are no
        // problems.
        builder.AppendLine("This run is incomplete: " + Summary + ".");
        builder.AppendLine();
        builder.AppendLine("Failures by kind (what | stage | exception | message), with how often each occurred:");
        foreach (var (kind, count) in _countsByKind.OrderBy(p => p.Key, StringComparer.Ordinal))
            builder.AppendLine($"  {count,7} x {kind}");
        builder.AppendLine();
        // Sorted so the report is stable despite the order threads recorded failures in.
        var entries = _entries
            .OrderBy(e => e.Context, StringComparer.Ordinal)
            .ThenBy(e => e.Stage, StringComparer.Ordinal)
            .ThenBy(e => e.Detail, StringComparer.Ordinal)
            .ToArray();
        int total = FailedFieldStages + DroppedObjects + DroppedSpots + IncompleteObjects;
        // Fewer entries than failures means the cap cut the list, and the header says how many are
        // shown.
        builder.AppendLine(entries.Length < total
            ? $"{entries.Length} of the {total} failures in full:"
            : "Each failure in full:");
        foreach (var entry in entries) {
            builder.AppendLine();
            builder.AppendLine($"{entry.What}: {entry.Context}; stage {entry.Stage}");
            builder.AppendLine(entry.Detail);
        }
        File.WriteAllText(path, builder.ToString());
        return path;
    }
}
