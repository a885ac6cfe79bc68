using System.Runtime.InteropServices;

namespace CoreImageLoader;

/// <summary>
/// Normalized description of the useful CPU resource budget for a process.
/// This type intentionally contains no probing logic.
/// </summary>
/// <param name="LogicalProcessors">Hardware threads visible to the process or container.</param>
/// <param name="PhysicalCores">Physical CPU cores, or -1 when the platform/container layer could not determine it.</param>
/// <param name="PerformanceCores">Performance core count on hybrid CPUs, or 0 when not hybrid/determined.</param>
/// <param name="EfficiencyCores">Efficiency core count on hybrid CPUs, or 0 when not hybrid/determined.</param>
/// <param name="HasSmt">True when logical processors exceed physical cores, or SMT is known to be enabled.</param>
/// <param name="IsHybrid">True on Alder Lake/Lunar Lake/Apple Silicon-style mixed P/E-core systems.</param>
/// <param name="ProcessArchitecture">Runtime process architecture.</param>
/// <param name="Source">Which detector produced this topology object.</param>
public readonly record struct CpuTopologyInfo(
    int LogicalProcessors,
    int PhysicalCores,
    int PerformanceCores,
    int EfficiencyCores,
    bool HasSmt,
    bool IsHybrid,
    Architecture ProcessArchitecture,
    CpuTopologySource Source)
{
    /// <summary>
    /// Physical cores when known; otherwise a logical-core estimate, so callers never get zero when
    /// any processor is known; e.g. 0 physical, 8 logical gives 8.
    /// </summary>
    public int EffectivePhysicalCores =>
        PhysicalCores > 0 ? PhysicalCores : LogicalProcessors;
}
