using System.Globalization;
using FiveAvalonia.ViewModels;

namespace FiveAvalonia.Services;

public sealed partial class AvaloniaDialogService
{
    /// <summary>A saved value by its label, or "" when the set has none.</summary>
    private static string FieldValuesReader(IReadOnlyDictionary<string, string> values, string label)
        => values.TryGetValue(label, out var value) ? value ?? "" : "";

    /// <summary>
    /// Threshold text ("min" or "min..max") as sensitivity slider positions; a missing or open max
    /// puts the upper handle at 100 (Max Off). False when the text holds no number.
    /// </summary>
    private static bool TryParseSegmentationThreshold(string? text, out double lower, out double upper)
    {
        lower = upper = 0;
        var parts = (text ?? "").Split("..", StringSplitOptions.TrimEntries);
        if (parts.Length > 2 || !parts.All(p => p.Length == 0 || double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return false;
        var (low, high) = ParseThresholdRange(text);
        lower = WavelengthRow.ThresholdToSensitivity(low);
        upper = high > 0 ? WavelengthRow.ThresholdToSensitivity(high) : 100;
        return true;
    }

    /// <summary>
    /// Slider positions as threshold text; the max is written only when it is a real cap (above
    /// the min and below 255), as in SegmentationFormState.ThresholdTextFromSlider.
    /// </summary>
    private static string SlidersToSegmentationThreshold(double lowerValue, double upperValue)
    {
        int lower = ClampSensitivity(lowerValue);
        int upper = ClampSensitivity(upperValue);
        int minThreshold = WavelengthRow.SensitivityToThreshold(lower);
        int maxThreshold = WavelengthRow.SensitivityToThreshold(upper);
        return !IsMaximumSensitivity(lower, upper) && maxThreshold > minThreshold && maxThreshold < 255
            ? FormatThresholdRange(minThreshold, maxThreshold)
            : FormatThresholdRange(minThreshold, 0);
    }

    /// <summary>Background text as a radius: blank, "0" or "off" is 0; false when it is not a whole number.</summary>
    private static bool TryParseBackgroundRadius(string? text, out int radius)
    {
        var trimmed = text?.Trim() ?? "";
        radius = 0;
        return trimmed.Length == 0 || trimmed.Equals("off", StringComparison.OrdinalIgnoreCase)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out radius);
    }

    private static double BackgroundRadiusToSlider(int radius)
        => WavelengthRow.BackgroundSliderIndexFromText(radius.ToString(CultureInfo.InvariantCulture));

    private static string SliderToBackgroundRadius(double sliderValue)
        => WavelengthRow.BackgroundTextFromSliderIndex(sliderValue);
}
