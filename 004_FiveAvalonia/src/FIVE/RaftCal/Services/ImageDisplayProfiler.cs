/*
 * Accumulates named wall-clock timings and reports the largest ones as a table of slices or as a
 * Mermaid pie chart. Callers either wrap work in the disposable scope from Measure, which adds its
 * elapsed time when disposed, or pass a duration to Add directly. Totals for the same name add up
 * across calls in one concurrent dictionary, so several threads can record at once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace FIVE.RaftCal.Services;

public sealed record ImageDisplayProfileSlice(
    string Name,
    long Ticks,
    double Milliseconds,
    double Percent);

public sealed class ImageDisplayProfiler
{
    /// <summary>
    /// Keys ignore case, so "Decode" and "decode" share one total.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _ticksByName =
        new(StringComparer.OrdinalIgnoreCase);

    public IDisposable Measure(string name)
    {
        return new Scope(this, name);
    }

    public void Add(string name, TimeSpan elapsed)
    {
        // Blank or null names are dropped, which also covers a scope created with no name.
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Names are trimmed before use, so "Decode " and "Decode" also merge.
        _ticksByName.AddOrUpdate(
            name.Trim(),
            elapsed.Ticks,
            (_, existing) => existing + elapsed.Ticks);
    }

    public IReadOnlyList<ImageDisplayProfileSlice> SnapshotTop(int count = 10)
    {
        // Percentages are measured against the sum of every name, not just the returned top
        // entries; with 30,000 and 10,000 ticks, that gives 75% and 25%. The floor of 1 avoids
        // dividing by zero when nothing has been recorded.
        var total = Math.Max(1L, _ticksByName.Values.Sum());
        return _ticksByName
            .OrderByDescending(kvp => kvp.Value)
            .Take(Math.Max(1, count))
            .Select(kvp => new ImageDisplayProfileSlice(
                kvp.Key,
                kvp.Value,
                TimeSpan.FromTicks(kvp.Value).TotalMilliseconds,
                kvp.Value * 100.0 / total))
            .ToArray();
    }

    public string ToMermaidPie(int count = 10, string title = "RaftCal Image Display Profile")
    {
        var builder = new StringBuilder();
        builder.AppendLine("```mermaid");
        builder.AppendLine("pie showData");
        builder.AppendLine($"    title {title}");
        foreach (var slice in SnapshotTop(count))
        {
            // A double quote would end the Mermaid label early, so it becomes an apostrophe.
            var safeName = slice.Name.Replace("\"", "'", StringComparison.Ordinal);
            builder.Append("    \"")
                   .Append(safeName)
                   .Append("\" : ")
                   .Append(slice.Milliseconds.ToString("0.###", CultureInfo.InvariantCulture))
                   .AppendLine();
        }
        builder.AppendLine("```");
        return builder.ToString();
    }

    private sealed class Scope : IDisposable
    {
        private readonly ImageDisplayProfiler _owner;
        private readonly string _name;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private bool _disposed;

        public Scope(ImageDisplayProfiler owner, string name)
        {
            _owner = owner;
            _name = name;
        }

        public void Dispose()
        {
            // The guard makes a second Dispose a no-op, so the time is added only once.
            if (_disposed)
                return;
            _disposed = true;
            _watch.Stop();
            _owner.Add(_name, _watch.Elapsed);
        }
    }
}
