/*
 * Declares two Acf diagnostic enums: an internal transform choice and public stage names.
 */
namespace CoreImageLoader;

internal enum AcfDiagnosticTransform
{
    /// <summary>
    /// As the first member, Disabled has value zero, so any default-initialized value of this type
    /// is Disabled.
    /// </summary>
    Disabled,
    CurrentComplex,
    PackedReal,
    PackedRealNonzeroRows
}

public enum AcfDiagnosticStage
{
    NonzeroRowPacking,
    ForwardDft,
    PowerSpectrum,
    InverseDft,
    ResultCopy,
    ProfileROIBuild,
    ProfileMaskNormalize,
    ProfileMaskRadialReduce,
    ProfileIntensityROIBuild,
    ProfileIntensityNormalize,
    ProfileIntensityRadial
}
