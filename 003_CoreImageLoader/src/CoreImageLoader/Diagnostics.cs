namespace CoreImageLoader;

/// <summary>
/// Records where processor-layout information was obtained; DotNetFallback covers the case where no
/// platform-specific source was used.
/// </summary>
public enum CpuTopologySource
{
    DotNetFallback,
    Windows,
    MacOS,
    LinuxSysfs
}

internal enum AcfDiagnosticTransform
{
    Disabled,
    CurrentComplex,
    PackedReal,
    PackedRealNonzeroRows
}

/// <summary>
/// Tags each timing measurement with the processing stage it belongs to.
/// </summary>
internal enum AcfDiagnosticStage
{
    NonzeroRowPacking,
    ForwardDft,
    PowerSpectrum,
    InverseDft,
    ResultCopy,
    MaskRoiPreparation,
    MaskNormalization,
    MaskRadialAverage,
    IntensityRoiPreparation,
    IntensityCorrectionAndNormalization,
    IntensityRadialAverage
}
