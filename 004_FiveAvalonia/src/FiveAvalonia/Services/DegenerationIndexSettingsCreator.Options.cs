using System.ComponentModel;

namespace FiveAvalonia.Services;

/// <summary>
/// Strongly-typed DI settings override for the 'Create DI Settings' flow.
/// A <c>null</c> member means the override was absent, so each consumer can
/// decide its own default fallback.
/// </summary>
/// <param name="CropWidth">Cropped Image Width in pixels (IWidth).</param>
/// <param name="MinArea">Minimum Agg Area in um^2 (IMinArea).</param>
/// <param name="MaxArea">Maximum Agg Area in um^2 (IMaxArea).</param>
/// <param name="MaxOverlap">Maximum Overlap Percentage in percent (IMaxOverlap).</param>
/// <param name="DiWavelength">Fluorescence Channel for DI Calc (DIWavelength).</param>
/// <param name="DiThreshold">Minimum Fluorescence Level (DIThreshold), percentile or literal.</param>
/// <param name="FragmentedCompactnessThresh">Compactness Threshold (IFragmentedCompactnessThresh).</param>
/// <param name="MaxAreaBounding">Large Aggregate Segmentation Size (IMaxAreaBounding) in um^2.</param>
/// <param name="MinPerimeterDensity">Minimum Perimeter Density (IMinPerimeterDensity) in um/um^2.</param>
/// <param name="SliceModulusFactorPreBin">Timepoints per Cell (ISliceModulusFactorPreBin).</param>
/// <param name="OutputFormat">Output Format (DI+Well / DI / MCDS).</param>
/// <param name="AdvancedSettings">
/// Advanced <c>Dmscreate: *</c> overrides; see <see cref="DegenerationIndexAdvancedSettingsOptions"/>.
/// </param>
/// <param name="DebrisRemovalSeg">
/// Remove Debris (Overlap) via Area (*) <c>Dmscreate: DI_Debris_Removal_Seg (Optional)</c>.
/// Independent of the Particle Filter.
/// </param>
/// <param name="FilterParticles">
/// Filter Small Particles (*) <c>Dmscreate: DI_Filter_Particles (Optional)</c>.
/// </param>
/// <param name="WavelengthDisplay">
/// Timelapse Wavelength Display (Segmented Image Output) (*)
/// <c>Dmscreate: WavelengthDisplay (Optional, Advanced; only applies when DI Wavelength = ALL)</c>.
/// Display-only choice; never changes DI Wavelength.
/// </param>
/// <param name="DebrisWavelength">
/// Debris Removal Wavelength (*) <c>Dmscreate: DebrisChannel (Optional)</c>. The wavelength key of the channel
/// used for debris removal; never changes the measured DIWavelength.
/// </param>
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
    DegenerationIndexAdvancedSettingsOptions? AdvancedSettings = null,
    bool? DebrisRemovalSeg = null,
    bool? FilterParticles = null,
    WavelengthDisplayOptions? WavelengthDisplay = null,
    int? DebrisWavelength = null);

/// <summary>
/// Advanced-settings sub-record mirroring the <c>Dmscreate: *</c> overrides. The nullable
/// representation keeps "this option was absent from the overrides file" distinguishable from
/// "the file explicitly set this to false".
/// </summary>
/// <param name="SegmentationBinFactor">
/// Threshold Moment Divider <c>Dmscreate: TH_Moment_Divide (Optional)</c>.
/// </param>
/// <param name="MinimumThreshold">
/// Absolute Minimum Fluorescence Level <c>Dmscreate: DIThreshold_Minimum (Optional)</c> (gray-level 0-255).
/// </param>
/// <param name="UseFillCloseEllipses">
/// Use Fill Close Ellipses (Advanced) (*) <c>Dmscreate: DI_Ellipse (Optional)</c>.
/// </param>
/// <param name="ClipPostThreshold">
/// Clip Post Threshold (Advanced, Cell Segmentation Only) (*) <c>Dmscreate: DI_ClipPostThreshold (Optional)</c>.
/// </param>
/// <param name="Legacy8BitThresholding">
/// Legacy 8-Bit Thresholding (Advanced, Cell Segmentation Only) (*) <c>Dmscreate: DI_Legacy_8bit_Thresh (Optional)</c>.
/// </param>
/// <param name="MinimumForegroundAboveBackground">
/// Minimum Foreground Above Background <c>Dmscreate: FOREGROUND_INTENSITY_MIN_OFFSET (Optional, Advanced)</c>.
/// </param>
/// <param name="MaskAggregates">
/// Save Masked Images (Advanced) (*) <c>Dmscreate: NoMask (Optional)</c>.
/// </param>
/// <param name="BaselineStartTimepoint">
/// Baseline Start Timepoint <c>Dmscreate: TP_BASELINE_START (Optional)</c>.
/// </param>
/// <param name="RemoveDebris">
/// Compatibility alias for <see cref="DegenerationIndexSettingsCreatorOptions.DebrisRemovalSeg"/>.
/// </param>
/// <param name="ParticleMaxPixels">
/// Particle Filter cutoff <c>Dmscreate: DI_Filter_Particles_Max_Particle_Size</c>, in image pixels
/// counted before DI binning.
/// </param>
/// <param name="DiBinFactor">
/// Analysis Spacing in Pixels <c>Dmscreate: DI_Pixel_Size (Optional, Advanced)</c>.
/// </param>
/// <param name="FilterParticles">
/// Filter Small Particles (*) <c>Dmscreate: DI_Filter_Particles (Optional)</c>.
/// </param>
/// <param name="SaveImages">
/// Save DI Images? <c>Dmscreate: DI_Images_Enabled (Optional, Advanced; default off)</c>.
/// </param>
/// <param name="ImageFormat">
/// DI Image Format for <see cref="SaveImages"/> <c>Dmscreate: DI_Images_Format
/// (Optional, Advanced; PNG|TIFF|JPEG, default PNG)</c>.
/// </param>
public sealed record DegenerationIndexAdvancedSettingsOptions(
    int? SegmentationBinFactor = null,
    int? MinimumThreshold = null,
    bool? UseFillCloseEllipses = null,
    bool? ClipPostThreshold = null,
    bool? Legacy8BitThresholding = null,
    string? MinimumForegroundAboveBackground = null,
    bool? MaskAggregates = null,
    int? BaselineStartTimepoint = null,
    [property: Description("Compatibility alias for the regular DebrisRemovalSeg option. Optional cell segmentation only; independent of Particle Filter.")]
    bool? RemoveDebris = null,
    [property: Description("Particle Filter cutoff: objects of this many image pixels or fewer (counted before DI binning) are left out as noise. 0 or omitted on new settings = 4. Setting it replaces an older DI_Debris_Max_Particle_um2 cutoff.")]
    int? ParticleMaxPixels = null,
    int? DiBinFactor = null,
    bool? FilterParticles = null,
    [property: Description("Save DI Images: batch-di writes each field's DI result image (the preview's colored outlines) to <run>\\TextData\\DI_Images. Default off.")]
    bool? SaveImages = null,
    [property: Description("DI Image Format for Save DI Images: PNG (default), TIFF or JPEG.")]
    string? ImageFormat = null);
