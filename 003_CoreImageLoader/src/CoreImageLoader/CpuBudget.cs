/*
 * Works out, once per process, how many worker threads each kind of image work should use, based
 * on the CPU layout the operating system reports. DetectTopology runs the Windows, macOS or Linux
 * probe that matches the running OS, and falls back to Environment.ProcessorCount alone if that
 * probe fails. The result is weighted into a compute worker count, and every other recommendation
 * is derived from that count or from the logical processor count. Everything is cached in one
 * lazily built snapshot, so all properties and clamp helpers read the same values.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;

namespace CoreImageLoader;

/// <summary>
/// Central CPU budget for long-running image pipelines.
/// SMT note: physical core counts do not mean one real CPU equals two logical CPUs.
/// For mixed p/e CPUs, all cores multiplied by SMT can overcommit slower E-cores.
/// </summary>
public static class CpuBudget
{
    /// <summary>
    /// Built on first access to any property and shared by all threads. ExecutionAndPublication
    /// makes the probes run only once, so topology or affinity changes later in the process are not
    /// seen.
    /// </summary>
    private static readonly Lazy<CpuBudgetSnapshot> _snapshot = new(CreateSnapshot, LazyThreadSafetyMode.ExecutionAndPublication);

    public static CpuBudgetSnapshot Snapshot => _snapshot.Value;

    public static CpuTopologyInfo Topology => Snapshot.Topology;

    public static int LogicalProcessorCount => Snapshot.LogicalProcessorCount;

    public static int RecommendedComputeWorkers => Snapshot.RecommendedComputeWorkers;

    public static int RecommendedOnnxSessionWorkers => Snapshot.RecommendedOnnxSessionWorkers;

    public static int RecommendedBackgroundWorkers => Snapshot.RecommendedBackgroundWorkers;

    public static int RecommendedIoWorkers => Snapshot.RecommendedIoWorkers;

    public static int RecommendedConcurrentDictionaryConcurrencyLevel => Snapshot.RecommendedConcurrentDictionaryConcurrencyLevel;

    /// <summary>
    /// Caps the compute budget for rendering. With 11 compute workers and the default cap of 5 this
    /// gives 5. A cap of zero or less is raised to 1, so the result is at least 1.
    /// </summary>
    public static int RecommendedRenderWorkers(int cap = 5)
        => Math.Clamp(RecommendedComputeWorkers, 1, Math.Max(1, cap));

    /// <summary>
    /// Raises the request and the ceiling to at least 1, takes the smaller of the two, then limits
    /// it to the compute budget. Requested 16 with max 12 and 11 compute workers gives min(16, 12)
    /// = 12, clamped to 11. A request of 0 gives 1.
    /// </summary>
    public static int ClampToComputeBudget(int requested, int max = int.MaxValue)
        => Math.Clamp(Math.Min(Math.Max(1, requested), Math.Max(1, max)), 1, RecommendedComputeWorkers);

    private static CpuBudgetSnapshot CreateSnapshot()
    {
        var topology = DetectTopology();
        // Guards against a zero logical count so the divisions and clamps below never yield zero
        // workers.
        var logical = Math.Max(1, topology.LogicalProcessors);
        var compute = ComputeRecommendedComputeWorkers(topology);
        // ONNX sessions get the same budget as compute work. With 20 logical processors and 11
        // compute workers: background is 11 / 2 = 5, I/O is 20 / 2 = 10 clamped to 8, and
        // dictionary concurrency is 20 (capped at 32).
        return new CpuBudgetSnapshot(
            topology,
            LogicalProcessorCount: logical,
            RecommendedComputeWorkers: compute,
            RecommendedOnnxSessionWorkers: compute,
            RecommendedBackgroundWorkers: Math.Max(1, compute / 2),
            RecommendedIoWorkers: Math.Clamp(logical / 2, 1, 8),
            RecommendedConcurrentDictionaryConcurrencyLevel: Math.Clamp(logical, 1, 32));
    }

    private static int ComputeRecommendedComputeWorkers(CpuTopologyInfo topology)
    {
        var logical = Math.Max(1, topology.LogicalProcessors);
        double raw;

        // Used when a probe found differing core classes and counted at least one core. P-cores
        // weigh 1.2 with SMT and E-cores weigh 0.5. Six SMT P-cores and eight E-cores give 7.2 + 4
        // = 11.2, rounded to 11.
        if (topology.IsHybrid && (topology.PerformanceCores > 0 || topology.EfficiencyCores > 0))
        {
            var performanceCoreWeight = topology.HasSmt ? 1.2 : 1.0;
            var efficiencyCoreWeight = 0.5;
            raw = topology.PerformanceCores * performanceCoreWeight + topology.EfficiencyCores * efficiencyCoreWeight;
        }
        else if (topology.PhysicalCores > 0)
        {
            // Uniform cores: eight SMT cores give 8 × 1.2 = 9.6, rounded to 10.
            raw = topology.PhysicalCores * (topology.HasSmt ? 1.2 : 1.0);
        }
        else
        {
            // Reached when no core counts are known, as with the managed fallback. On Arm64 three
            // quarters of the logical count is used: 10 logical gives 7.5, rounded away from zero
            // to 8.
            raw = topology.ProcessArchitecture == Architecture.Arm64 ? logical * 0.75 : logical;
        }

        // Keeps the result between 1 and the logical processor count, so the weighting never asks
        // for more threads than exist.
        return Math.Clamp((int)Math.Round(raw, MidpointRounding.AwayFromZero), 1, logical);
    }

    private static CpuTopologyInfo DetectTopology()
    {
        // Each OS probe runs only on its own OS, and its result is used only if it succeeds.
        // Otherwise a topology with zero core counts is returned, which sends
        // ComputeRecommendedComputeWorkers to its last branch.
        var availableLogical = Math.Max(1, Environment.ProcessorCount);
        if (OperatingSystem.IsWindows() && TryGetWindowsCpuTopology(availableLogical, out var windows))
            return windows;
        if (OperatingSystem.IsMacOS() && TryGetMacOsCpuTopology(availableLogical, out var mac))
            return mac;
        if (OperatingSystem.IsLinux() && TryGetLinuxCpuTopology(availableLogical, out var linux))
            return linux;

        return new CpuTopologyInfo(
            availableLogical,
            PhysicalCores: 0,
            PerformanceCores: 0,
            EfficiencyCores: 0,
            HasSmt: false,
            IsHybrid: false,
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture,
            Source: CpuTopologySource.ManagedFallback);
    }

    /// <summary>
    /// Relationship value that selects per-core records, and the flag bit that marks a core running
    /// more than one logical processor.
    /// </summary>
    private const int RelationProcessorCore = 0;
    private const byte LtpPcSmt = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, nint buffer, ref int returnedLength);

    /// <summary>
    /// One physical core as reported by Windows: its efficiency class and how many logical
    /// processors its group masks cover.
    /// </summary>
    private readonly record struct CpuCoreInfo(byte EfficiencyClass, int LogicalCount);

    private static bool TryGetWindowsCpuTopology(int availableLogical, out CpuTopologyInfo topology)
    {
        topology = default;
        var length = 0;
        // The first call, with no buffer, only reports the byte length needed. A length of zero or
        // less means there is nothing to read, so the probe gives up.
        GetLogicalProcessorInformationEx(RelationProcessorCore, nint.Zero, ref length);
        if (length <= 0)
            return false;

        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
                return false;

            var cores = new List<CpuCoreInfo>();
            var offset = 0;
            // Walks variable-length records, each starting with a 4-byte relationship and a 4-byte
            // size; the size advances to the next record. A non-positive size, or one running past
            // the buffer, ends the walk so it cannot loop or read outside the allocation.
            while (offset + 8 <= length)
            {
                var ptr = IntPtr.Add(buffer, offset);
                var relationship = Marshal.ReadInt32(ptr, 0);
                var size = Marshal.ReadInt32(ptr, 4);
                if (size <= 0 || offset + size > length)
                    break;

                // The code reads flags at byte 8, efficiency class at byte 9, group count at byte
                // 30 and group masks from byte 32. Each group entry is a pointer-sized mask plus 8
                // bytes: 16 bytes on 64-bit and 12 on 32-bit.
                if (relationship == RelationProcessorCore && size >= 32)
                {
                    var flags = Marshal.ReadByte(ptr, 8);
                    var efficiencyClass = Marshal.ReadByte(ptr, 9);
                    int groupCount = unchecked((ushort)Marshal.ReadInt16(ptr, 30));
                    var maskOffset = 32;
                    var maskStride = IntPtr.Size + 8;
                    var logicalCountForCore = 0;
                    for (var i = 0; i < groupCount && maskOffset + maskStride <= size; i++, maskOffset += maskStride)
                    {
                        ulong mask = IntPtr.Size == 8 ? unchecked((ulong)Marshal.ReadInt64(ptr, maskOffset)) : unchecked((uint)Marshal.ReadInt32(ptr, maskOffset));
                        // Each bit set in the mask is one logical processor of this core.
                        logicalCountForCore += BitOperations.PopCount(mask);
                    }

                    // When no mask could be read, the SMT flag alone decides between two logical
                    // processors and one.
                    if (logicalCountForCore == 0)
                        logicalCountForCore = (flags & LtpPcSmt) != 0 ? 2 : 1;

                    cores.Add(new CpuCoreInfo(efficiencyClass, logicalCountForCore));
                }

                offset += size;
            }

            if (cores.Count == 0)
                return false;

            var minClass = cores.Min(c => c.EfficiencyClass);
            var maxClass = cores.Max(c => c.EfficiencyClass);
            // Hybrid only when cores report more than one efficiency class. Cores in the highest
            // class count as performance cores and the rest as efficiency cores; with a single
            // class, every core is a performance core.
            var isHybrid = maxClass > minClass;
            var performanceCores = isHybrid ? cores.Count(c => c.EfficiencyClass == maxClass) : cores.Count;
            var efficiencyCores = isHybrid ? cores.Count - performanceCores : 0;
            // Capped by the runtime's processor count, so the figure never exceeds what the
            // process can use.
            var totalLogical = Math.Min(availableLogical, Math.Max(1, cores.Sum(c => c.LogicalCount)));
            var hasSmt = cores.Any(c => c.LogicalCount > 1);

            topology = new CpuTopologyInfo(
                totalLogical,
                PhysicalCores: cores.Count,
                PerformanceCores: performanceCores,
                EfficiencyCores: efficiencyCores,
                HasSmt: hasSmt,
                IsHybrid: isHybrid,
                ProcessArchitecture: RuntimeInformation.ProcessArchitecture,
                Source: CpuTopologySource.WindowsGetLogicalProcessorInformationEx);
            return true;
        }
        catch
        {
            // Any parsing failure reports no Windows topology; the finally block still frees the
            // buffer.
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname_int(string name, out int oldp, ref nuint oldlenp, nint newp, nuint newlen);

    [DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname_buffer(string name, nint oldp, ref nuint oldlenp, nint newp, nuint newlen);

    private readonly record struct MacPerfLevel(string Name, int PhysicalCores, int LogicalProcessors);

    private static bool TryGetMacOsCpuTopology(int availableLogical, out CpuTopologyInfo topology)
    {
        topology = default;
        // Missing counters fall back: logical to the runtime count, and physical to logical, which
        // leaves HasSmt false.
        if (!TrySysctlInt("hw.logicalcpu", out var logical))
            logical = availableLogical;
        if (!TrySysctlInt("hw.physicalcpu", out var physical))
            physical = logical;

        var levels = new List<MacPerfLevel>();
        // Probes up to eight performance levels. A level with no physical-core counter, or a count
        // of zero, is skipped. A level's logical count is never taken below its physical count.
        for (var i = 0; i < 8; i++)
        {
            if (!TrySysctlInt($"hw.perflevel{i}.physicalcpu", out var levelPhysical) || levelPhysical <= 0)
                continue;
            TrySysctlInt($"hw.perflevel{i}.logicalcpu", out var levelLogical);
            var name = TrySysctlString($"hw.perflevel{i}.name");
            levels.Add(new MacPerfLevel(name, levelPhysical, Math.Max(levelPhysical, levelLogical)));
        }

        var performanceCores = 0;
        var efficiencyCores = 0;
        // A level whose name contains "efficiency" or "performance" goes to that bucket. Otherwise
        // it becomes performance cores if none have been counted yet, and efficiency cores after
        // that.
        foreach (var level in levels)
        {
            var name = level.Name ?? string.Empty;
            if (name.Contains("efficiency", StringComparison.OrdinalIgnoreCase))
                efficiencyCores += level.PhysicalCores;
            else if (name.Contains("performance", StringComparison.OrdinalIgnoreCase))
                performanceCores += level.PhysicalCores;
            else if (performanceCores == 0)
                performanceCores += level.PhysicalCores;
            else
                efficiencyCores += level.PhysicalCores;
        }

        var isHybrid = performanceCores > 0 && efficiencyCores > 0;
        // Without both kinds of core, the per-level counts are dropped and all physical cores
        // count as performance cores.
        if (!isHybrid)
        {
            performanceCores = physical;
            efficiencyCores = 0;
        }

        var totalLogical = Math.Min(availableLogical, Math.Max(1, logical));
        topology = new CpuTopologyInfo(
            totalLogical,
            PhysicalCores: Math.Max(1, physical),
            PerformanceCores: performanceCores,
            EfficiencyCores: efficiencyCores,
            HasSmt: logical > physical,
            IsHybrid: isHybrid,
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture,
            Source: CpuTopologySource.MacSysctl);
        return true;
    }

    private static bool TrySysctlInt(string name, out int value)
    {
        value = 0;
        if (!OperatingSystem.IsMacOS())
            return false;
        nuint len = sizeof(int);
        try
        {
            // Only a zero return code counts as success. An exception from the native call, such
            // as a missing library or entry point, yields false with value 0.
            var rc = sysctlbyname_int(name, out value, ref len, nint.Zero, 0);
            return rc == 0;
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    private static string TrySysctlString(string name)
    {
        try
        {
            if (!OperatingSystem.IsMacOS())
                return string.Empty;
            nuint len = 0;
            // The first call asks for the byte length; the second fills a buffer of that size,
            // which is read as an ANSI string. Any failure gives an empty string, never null.
            if (sysctlbyname_buffer(name, nint.Zero, ref len, nint.Zero, 0) != 0 || len == 0)
                return string.Empty;
            var buffer = Marshal.AllocHGlobal((int)len);
            try
            {
                if (sysctlbyname_buffer(name, buffer, ref len, nint.Zero, 0) != 0)
                    return string.Empty;
                return Marshal.PtrToStringAnsi(buffer) ?? string.Empty;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool TryGetLinuxCpuTopology(int availableLogical, out CpuTopologyInfo topology)
    {
        topology = default;
        const string root = "/sys/devices/system/cpu";
        if (!Directory.Exists(root))
            return false;

        // Keys logical CPUs by the sibling list they share, so CPUs on one core collapse into one
        // entry. That entry holds their count and the highest capacity seen.
        var siblingGroups = new Dictionary<string, (int LogicalCount, int Capacity)>(StringComparer.Ordinal);
        foreach (var cpuDir in Directory.EnumerateDirectories(root, "cpu*"))
        {
            var name = Path.GetFileName(cpuDir);
            // The cpu* pattern also matches directories whose suffix is not a number; those are
            // skipped.
            if (name.Length <= 3 || !int.TryParse(name[3..], out var cpuIndex))
                continue;
            if (!IsLinuxCpuOnline(cpuDir))
                continue;

            var topologyDir = Path.Combine(cpuDir, "topology");
            var siblings = TryReadTrimmed(Path.Combine(topologyDir, "thread_siblings_list"));
            // Without a sibling list, the package and core ids form the key. If either is missing,
            // the CPU index alone is used, so that CPU counts as its own core.
            if (string.IsNullOrWhiteSpace(siblings))
            {
                var package = TryReadTrimmed(Path.Combine(topologyDir, "physical_package_id"));
                var core = TryReadTrimmed(Path.Combine(topologyDir, "core_id"));
                siblings = string.IsNullOrWhiteSpace(package) || string.IsNullOrWhiteSpace(core)
                    ? cpuIndex.ToString()
                    : package + ":" + core;
            }

            // Uses cpu_capacity, or the maximum frequency when that is missing or zero; the value
            // is 0 when neither can be read.
            var capacity = TryReadInt(Path.Combine(cpuDir, "cpu_capacity"));
            if (capacity <= 0)
                capacity = TryReadInt(Path.Combine(cpuDir, "cpufreq", "cpuinfo_max_freq"));

            if (siblingGroups.TryGetValue(siblings, out var existing))
                siblingGroups[siblings] = (existing.LogicalCount + 1, Math.Max(existing.Capacity, capacity));
            else
                siblingGroups[siblings] = (1, capacity);
        }

        if (siblingGroups.Count == 0)
            return false;

        var physicalCores = siblingGroups.Count;
        var totalLogical = Math.Min(availableLogical, Math.Max(1, siblingGroups.Values.Sum(v => v.LogicalCount)));
        var hasSmt = siblingGroups.Values.Any(v => v.LogicalCount > 1);
        var maxCapacity = siblingGroups.Values.Max(v => v.Capacity);
        // Smallest nonzero capacity, or 0 when no group has one.
        var minCapacity = siblingGroups.Values.Where(v => v.Capacity > 0).DefaultIfEmpty((LogicalCount: 0, Capacity: 0)).Min(v => v.Capacity);
        // Hybrid only when the largest capacity exceeds the smallest nonzero one by more than 20%.
        // For example, 1024 against 446 gives 1024 > 535.2, so hybrid; 3000 against 2800 is not.
        // Groups at the largest capacity are the performance cores.
        var isHybrid = minCapacity > 0 && maxCapacity > minCapacity * 1.2;
        var performanceCores = isHybrid ? siblingGroups.Values.Count(v => v.Capacity == maxCapacity) : physicalCores;
        var efficiencyCores = isHybrid ? physicalCores - performanceCores : 0;

        topology = new CpuTopologyInfo(
            totalLogical,
            PhysicalCores: physicalCores,
            PerformanceCores: performanceCores,
            EfficiencyCores: efficiencyCores,
            HasSmt: hasSmt,
            IsHybrid: isHybrid,
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture,
            Source: CpuTopologySource.LinuxSysfs);
        return true;
    }

    private static bool IsLinuxCpuOnline(string cpuDir)
    {
        var online = TryReadTrimmed(Path.Combine(cpuDir, "online"));
        // A missing or empty online file counts as online; only the exact text "0" marks a CPU
        // offline.
        return string.IsNullOrWhiteSpace(online) || online != "0";
    }

    private static string TryReadTrimmed(string path)
    {
        try
        {
            // A missing file or any read failure gives an empty string, so callers treat
            // unreadable files like absent ones.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int TryReadInt(string path)
        => int.TryParse(TryReadTrimmed(path), out var value) ? value : 0;
}
