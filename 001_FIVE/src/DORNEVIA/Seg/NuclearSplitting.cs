/*
 * Picks the nuclear-splitting algorithm that segmentation runs from stored settings, and converts
 * between that algorithm and text. The one-argument Resolve reads only the settings. The
 * image-aware overload calls it, then switches splitting off for neural-object runs. It also
 * switches it off for the intensity-center algorithms when the image falls outside the splitting
 * scope.
 */
using FIVE.VelveRia;

namespace DORNEVIA.Seg;

public static class NuclearSplitting
{
    public const string SettingsKey = "Nuclear Splitting Algorithm";

    public static readonly string[] Choices = ["None", "Shape Watershed",
        "Legacy Dense Intensity", "Hybrid Watershed"];

    // Historical booleans migrate to authored values.
    public static NuclearSplittingAlgorithm Resolve(CropImageSettings? settings)
    {
        if (settings == null)
            return NuclearSplittingAlgorithm.None;
        // An explicit algorithm beats every boolean, and AdaptiveOtsuMode is checked before
        // DenseNucleiMode, so settings with both flags set resolve to ShapeWatershed.
        if (settings.SplittingAlgorithm.HasValue)
            return settings.SplittingAlgorithm.Value;
        if (settings.AdaptiveOtsuMode)
            return NuclearSplittingAlgorithm.ShapeWatershed;
        if (settings.DenseNucleiMode)
            return NuclearSplittingAlgorithm.LegacyDense;
        return settings.Run_Watershed ? NuclearSplittingAlgorithm.ShapeWatershed : NuclearSplittingAlgorithm.None;
    }

    public static NuclearSplittingAlgorithm Resolve(CropImageSettings? settings, XDCE_Image? image)
    {
        if (settings == null || SegmentationUtils.ShouldUseNeuralObjects(settings, image))
            return NuclearSplittingAlgorithm.None;
        var algorithm = Resolve(settings);
        // None and ShapeWatershed pass through untouched; only LegacyDense and IntensityWatershed
        // depend on the scope check.
        return UsesIntensityCenters(algorithm) && !SegmentationUtils.MatchesNuclearSplittingScope(settings, image)
            ? NuclearSplittingAlgorithm.None : algorithm;
    }

    public static bool UsesIntensityCenters(NuclearSplittingAlgorithm algorithm)
        => algorithm is NuclearSplittingAlgorithm.LegacyDense
            or NuclearSplittingAlgorithm.IntensityWatershed;

    public static string DisplayName(NuclearSplittingAlgorithm algorithm) => Choices[(int)algorithm];

    public static NuclearSplittingAlgorithm Parse(string? value)
    {
        // Spaces, underscores, hyphens and plus signs are stripped and the case is folded, so "
        // Legacy-Dense_intensity" becomes LEGACYDENSEINTENSITY. Null or blank input becomes empty
        // and falls through to the FormatException.
        string normalized = (value ?? "").Trim().Replace(" ", "").Replace("_", "").Replace("-", "")
            .Replace("+", "").ToUpperInvariant();
        return normalized switch
        {
            "NONE" => NuclearSplittingAlgorithm.None,
            "SHAPEWATERSHED" or "SHAPE" => NuclearSplittingAlgorithm.ShapeWatershed,
            "DENSE" or "LEGACYDENSEINTENSITY" or "LEGACYDENSE" => NuclearSplittingAlgorithm.LegacyDense,
            "HYBRIDWATERSHED" or "INTENSITYWATERSHED" or "INTENSITYCENTERSWATERSHED"
                => NuclearSplittingAlgorithm.IntensityWatershed,
            _ => throw new FormatException("Splitting must be None, Shape Watershed, Legacy Dense Intensity, "
                + "or Hybrid Watershed.")
        };
    }
}
