using System.Runtime.InteropServices;

namespace CoreImageLoader;

/// <summary>
/// Immutable snapshot of processor layout; Source records how the counts were obtained.
/// </summary>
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
    /// Falls back to the logical count when PhysicalCores is zero or negative, so callers never get
    /// zero when any processor is known; e.g. 0 physical, 8 logical gives 8.
    /// </summary>
    public int EffectivePhysicalCores => PhysicalCores > 0 ? PhysicalCores : LogicalProcessors;
}

public readonly record struct CpuBudgetSnapshot(
    CpuTopologyInfo Topology,
    int LogicalProcessorCount,
    int RecommendedComputeWorkers,
    int RecommendedOnnxSessionWorkers,
    int RecommendedBackgroundWorkers,
    int RecommendedIoWorkers,
    int RecommendedConcurrentDictionaryConcurrencyLevel);
