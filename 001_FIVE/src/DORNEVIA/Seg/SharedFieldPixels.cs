namespace DORNEVIA.Seg;

/// <summary>
/// Lends a TIFF's pixels from the run that loaded them, instead of letting every
/// overlapping run decode it again. Only planned reuse is cached: a file is
/// shared when it appears more than once in the run's image list, and its
/// pixels are dropped once its last use has taken them.
/// </summary>
internal sealed class SharedFieldPixels
{
    private readonly Dictionary<string, int> remainingUses;
    private readonly object gate = new();
    private readonly Dictionary<string, Lazy<ushort[]>> loaded =
        new(StringComparer.OrdinalIgnoreCase);

    private SharedFieldPixels(Dictionary<string, int> remainingUses) {
        this.remainingUses = remainingUses;
    }

    /// <summary>
    /// The cache for a run's image paths, or null when nothing is shared.
    /// </summary>
    internal static SharedFieldPixels? For(IReadOnlyList<string> imagePaths) {
        // Paths are compared case-insensitively, so "A.tif" and "a.tif" count as one file used
        // twice.
        var uses = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in imagePaths) {
            uses[path] = uses.TryGetValue(path, out int count) ? count + 1 : 1;
        }
        var shared = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, int> pair in uses) {
            // Files used once are left out, so Take returns null for them and the caller loads
            // them without caching.
            if (pair.Value > 1) shared[pair.Key] = pair.Value;
        }
        // A null cache tells the caller no path repeats; an empty image list also gives null.
        return shared.Count == 0 ? null : new SharedFieldPixels(shared);
    }

    /// <summary>Whether <see cref="Take"/> will hand out the cached array.</summary>
    internal bool IsShared(string path) {
        lock (gate) return remainingUses.ContainsKey(path);
    }

    /// <summary>
    /// The pixels for a file that <see cref="For"/> found shared, consuming one use;
    /// null when the file is not shared.
    /// </summary>
    /// <remarks>
    /// The first use loads through <paramref name="load"/>; concurrent uses wait for
    /// that one load. The last use drops the cached array. A failed load is
    /// forgotten so that a later use loads again.
    /// </remarks>
    internal ushort[]? Take(string path, Func<ushort[]> load) {
        Lazy<ushort[]>? future;
        lock (gate) {
            // Also reached after the last use removed the path, so a surplus call gets null rather
            // than a stale array.
            if (!remainingUses.TryGetValue(path, out int left)) return null;
            if (!loaded.TryGetValue(path, out future)) {
                // ExecutionAndPublication runs the load once while concurrent takers block on the
                // same Lazy.
                future = new Lazy<ushort[]>(load, LazyThreadSafetyMode.ExecutionAndPublication);
                loaded[path] = future;
            }
            // The last use removes the entry before reading Value, so the array is released as
            // soon as this caller drops it.
            if (left <= 1) {
                remainingUses.Remove(path);
                loaded.Remove(path);
            } else {
                remainingUses[path] = left - 1;
            }
        }
        try {
            // Value is read outside the lock so a slow decode does not block takers of other
            // paths.
            return future.Value;
        } catch {
            lock (gate) {
                // The reference check avoids removing a newer Lazy that another use already
                // created after this one failed.
                if (loaded.TryGetValue(path, out var failed) && ReferenceEquals(failed, future)) {
                    loaded.Remove(path);
                }
            }
            throw;
        }
    }
}
