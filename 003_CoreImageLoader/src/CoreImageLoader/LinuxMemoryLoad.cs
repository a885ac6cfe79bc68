/*
 * Computes a whole-number memory-load percentage on Linux. The host figure comes from MemTotal and
 * MemAvailable in /proc/meminfo. When the process belongs to a memory cgroup, each level from its
 * own cgroup directory up to the controller mount root adds a usage/limit percentage, and the
 * largest value is reported. The cgroup location is found once, lazily, by matching
 * /proc/self/cgroup against /proc/self/mountinfo. TryCalculate takes a file-reading delegate, so
 * the walk can run over supplied text instead of the real filesystem. Read failures become null
 * and leave that source out.
 */
using System.Globalization;

namespace CoreImageLoader;

/// <summary>
/// Calculates Windows' physical <c>MemoryLoad</c> percentage from Linux host
/// memory statistics. Container-limited processes additionally take the
/// cgroup usage/limit ratio when that is the constrained maximum.
/// </summary>
internal static class LinuxMemoryLoad
{
    /// <summary>
    /// Evaluated on first access only; an IO or permission failure caches null, so cgroup limits
    /// are then ignored for the rest of the process.
    /// </summary>
    private static readonly Lazy<CgroupLocation?> CurrentCgroup = new(() =>
    {
        try
        {
            return FindCgroup(
                File.ReadAllText("/proc/self/cgroup"),
                File.ReadAllText("/proc/self/mountinfo"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    });

    /// <summary>
    /// Returns false off Linux, and on Linux when neither meminfo nor any cgroup level yields a
    /// figure; load is 0 in those cases.
    /// </summary>
    internal static bool TryRead(out uint load)
    {
        load = 0;
        if (!OperatingSystem.IsLinux())
        {
            return false;
        }

        return TryCalculate(
            ReadText("/proc/meminfo"),
            CurrentCgroup.Value,
            ReadText,
            out load);
    }

    internal static bool TryCalculate(
        string? meminfo, CgroupLocation? cgroup, Func<string, string?> read,
        out uint load)
    {
        load = 0;

        var hostKnown = TryParseHostLoad(meminfo, out var hostLoad);
        if (hostKnown)
        {
            load = hostLoad;
        }

        // Without a cgroup location the host figure alone decides the result.
        if (cgroup is not { } location)
        {
            return hostKnown;
        }

        // An ancestor's limit binds usage from every descendant cgroup,
        // therefore every level from the process's own cgroup to the
        // controller mount root contributes an independent percentage.
        var directory = location.Directory;
        // Normalised the same way FindCgroup normalises the mount, so the equality test that ends
        // the loop can match.
        var root = location.Mount.TrimEnd('/');
        if (root.Length == 0)
        {
            root = "/";
        }

        // cgroup v2 and v1 name their usage and limit files differently.
        var usageFile = location.Unified ? "memory.current" : "memory.usage_in_bytes";
        var limitFile = location.Unified ? "memory.max" : "memory.limit_in_bytes";
        while (true)
        {
            var prefix = directory == "/" ? "" : directory;
            var usageText = read(prefix + "/" + usageFile);
            var limitText = read(prefix + "/" + limitFile);
            // An unparsable value, such as a v2 limit reading "max", skips that level, and a zero
            // limit is skipped to avoid dividing by zero. Example: 512 MiB used of a 1 GiB limit
            // gives 50, which replaces a host load of 30.
            if (ulong.TryParse(
                    usageText?.Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var used) &&
                ulong.TryParse(
                    limitText?.Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var total) &&
                total > 0)
            {
                var containerLoad = Percent(used, total);
                load = Math.Max(load, containerLoad);
                // A container figure alone is enough to report success even when meminfo was
                // unreadable.
                hostKnown = true;
            }

            if (directory == root)
            {
                break;
            }

            // Steps to the parent directory: "/sys/fs/cgroup/a/b" becomes "/sys/fs/cgroup/a", and
            // "/x" becomes "/".
            var split = directory.LastIndexOf('/');
            if (split < 0)
            {
                break;
            }

            directory = split == 0 ? "/" : directory[..split];
            // Stops once the walk climbs above the mount root, so directories outside the mounted
            // hierarchy are never read.
            if (directory.Length < root.Length)
            {
                break;
            }
        }

        return hostKnown;
    }

    /// <summary>
    /// Lines that do not split into a name and an unsigned number are skipped. Returns false unless
    /// MemTotal is nonzero and MemAvailable is present.
    /// </summary>
    internal static bool TryParseHostLoad(string? meminfo, out uint load)
    {
        load = 0;
        ulong total = 0;
        ulong available = 0;
        var hasAvailable = false;

        if (string.IsNullOrWhiteSpace(meminfo))
        {
            return false;
        }

        foreach (var untrimmedLine in meminfo.Split('\n'))
        {
            var parts = untrimmedLine.Split(
                (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 ||
                !ulong.TryParse(
                    parts[1], NumberStyles.None, CultureInfo.InvariantCulture,
                    out var value))
            {
                continue;
            }

            if (parts[0] == "MemTotal:")
            {
                total = value;
            }
            else if (parts[0] == "MemAvailable:")
            {
                available = value;
                hasAvailable = true;
            }

            // Stops scanning once both needed fields have been seen.
            if (total != 0 && hasAvailable)
            {
                break;
            }
        }

        if (total == 0 || !hasAvailable)
        {
            return false;
        }

        // Available memory above the total counts as zero used rather than underflowing. Example:
        // total 16000000 and available 4000000 give 75.
        var used = available >= total ? 0UL : total - available;
        load = Percent(used, total);
        return true;
    }

    /// <summary>
    /// Pairs the process's own /proc/self/cgroup entry (without ".." so it
    /// remains within the container) with the first mountinfo entry naming
    /// that cgroup path and memory controller. This also unescapes mount paths.
    /// </summary>
    internal static CgroupLocation? FindCgroup(string? membership, string? mountinfo)
    {
        if (string.IsNullOrWhiteSpace(membership) ||
            string.IsNullOrWhiteSpace(mountinfo))
        {
            return null;
        }

        foreach (var line in membership.Split('\n'))
        {
            // Each line has the form hierarchy-ID:controllers:path; the limit of three keeps any
            // colon inside the path.
            var fields = line.Split(':', 3);
            if (fields.Length != 3)
            {
                continue;
            }

            // The v2 entry is "0::path"; a v1 entry must list memory among its comma-separated
            // controllers.
            var unified = fields[0] == "0" && fields[1].Length == 0;
            var hasMemory = fields[1].Split(',')
                .Any(controller => controller == "memory");
            if (!unified && !hasMemory)
            {
                continue;
            }

            var relativePath = fields[2];
            if (!relativePath.StartsWith('/'))
            {
                continue;
            }

            // A ".." in the path ends the whole search with null rather than trying further lines.
            if (relativePath.Split('/').Any(part => part == ".."))
            {
                return null;
            }

            foreach (var mountLine in mountinfo.Split('\n'))
            {
                var separator = mountLine.IndexOf(" - ", StringComparison.Ordinal);
                if (separator < 0)
                {
                    continue;
                }

                var mountFields = mountLine[..separator]
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var superFields = mountLine[(separator + 3)..]
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Fields 3 and 4 before " - " are the root within the hierarchy and the mount
                // point. After the separator come the filesystem type, the source and the super
                // options, where v1 lists its controllers.
                if (mountFields.Length < 5 || superFields.Length < 3 ||
                    (unified ? superFields[0] != "cgroup2" :
                        superFields[0] != "cgroup" ||
                        !superFields[2].Split(',').Any(c => c == "memory")))
                {
                    continue;
                }

                var cgroupRoot = UnescapeMount(mountFields[3]).TrimEnd('/');
                var mount = UnescapeMount(mountFields[4]).TrimEnd('/');
                if (mount.Length == 0)
                {
                    mount = "/";
                }

                // The mount must expose a subtree containing the process's cgroup; a root of "/"
                // trims to empty and matches every path.
                if (cgroupRoot.Length > 0 &&
                    relativePath != cgroupRoot &&
                    !relativePath.StartsWith(cgroupRoot + "/", StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: root "/docker", path "/docker/abc" and mount "/sys/fs/cgroup/memory"
                // yield the directory "/sys/fs/cgroup/memory/abc".
                var relativeInMount = cgroupRoot.Length == 0
                    ? relativePath
                    : relativePath[cgroupRoot.Length..];
                var directory = (mount == "/" ? "" : mount) + "/" +
                    relativeInMount.Trim('/');
                directory = directory.TrimEnd('/');
                return new CgroupLocation(
                    directory.Length == 0 ? "/" : directory, mount, unified);
            }
        }

        return null;
    }

    /// <summary>
    /// The backslash is restored last, so an escaped backslash followed by digits is not turned
    /// into a second character.
    /// </summary>
    private static string UnescapeMount(string path) => path
        .Replace("\\040", " ")
        .Replace("\\011", "\t")
        .Replace("\\012", "\n")
        .Replace("\\134", "\\");

    /// <summary>
    /// Rounds to the nearest whole percent and clamps to 0..100, so usage above the limit reports
    /// 100.
    /// </summary>
    private static uint Percent(ulong used, ulong total) =>
        (uint)Math.Clamp(Math.Round(used * 100.0 / total), 0, 100);

    /// <summary>
    /// IO and permission errors become null, so an absent file counts as unknown; other exceptions
    /// propagate.
    /// </summary>
    private static string? ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Directory is the absolute path where the upward walk starts, Mount is where it stops, and
    /// Unified selects the v2 file names.
    /// </summary>
    internal readonly record struct CgroupLocation(
        string Directory, string Mount, bool Unified);
}
