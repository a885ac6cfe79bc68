namespace FiveAvalonia.Services;

/// <summary>
///     Represents generation settings for the Degeneration Index (DI).
/// </summary>
public sealed record DegenerationIndexSettingsCreatorOptions(
    int? CropWidth = null,
    int? MinArea = null,
    int? MaxArea = null,
    double? MaxOverlap = null,
    int? DiWavelength = null,
    string? DiThreshold = null,
    double? FragmentedCompactnessThresh = null,
    int? MaxAreaBounding = null,
    double? MinPerimeterDensity = null,
    int? SliceModulusFactorPreBin = null,
    string? OutputFormat = null,
    DegenerationIndexAdvancedSettingsOptions? AdvancedSettings = null)
{
}

/// <summary>
/// Advanced options to tune degeneration index and mask generation pipelines. Non-default (power user)
/// parameters.
/// </summary>
public sealed record DegenerationIndexAdvancedSettingsOptions(
    int? SegmentationBinFactor = null,
    int? MinimumThreshold = null,
    bool? UseFillCloseEllipses = null,
    bool? ClipPostThreshold = null,
    bool? Legacy8BitThresholding = null,
    string? MinimumForegroundAboveBackground = null);
