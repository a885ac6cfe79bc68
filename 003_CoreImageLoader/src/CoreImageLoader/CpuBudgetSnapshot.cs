namespace CoreImageLoader;

/// <summary>
/// Describes where the CPU topology information came from.
/// </summary>
public enum CpuTopologySource
{
    /// <summary>
    /// Zero, so a default CpuTopologyInfo reports Unknown as its source.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Later members number on from 1 in declaration order. Inserting one in the middle shifts the
    /// numeric value of every member after it.
    /// </summary>
    Environment,
    DotNetNativeAotCap,
    LinuxSysfs,
    MacSysctl,
    WindowsGetSystemCpuSetInformation,
    WindowsGetLogicalProcessorInformationEx,
    ManagedFallback
}

/// <summary>
/// CPU topology together with the recommended worker counts derived from it.
/// </summary>
/// <param name="Topology">The detected CPU topology.</param>
/// <param name="LogicalProcessorCount">Logical processors available to the process.</param>
/// <param name="RecommendedComputeWorkers">Recommended number of compute workers.</param>
/// <param name="RecommendedOnnxSessionWorkers">Recommended number of ONNX session workers.</param>
/// <param name="RecommendedBackgroundWorkers">Recommended number of background workers.</param>
/// <param name="RecommendedIoWorkers">Recommended number of I/O workers.</param>
/// <param name="RecommendedConcurrentDictionaryConcurrencyLevel">Recommended concurrency level for concurrent dictionaries.</param>
public readonly record struct CpuBudgetSnapshot(
    CpuTopologyInfo Topology,
    int LogicalProcessorCount,
    int RecommendedComputeWorkers,
    int RecommendedOnnxSessionWorkers,
    int RecommendedBackgroundWorkers,
    int RecommendedIoWorkers,
    int RecommendedConcurrentDictionaryConcurrencyLevel);
