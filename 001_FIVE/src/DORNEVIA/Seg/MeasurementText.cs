/*
 * Formats measurement values as invariant-culture text with up to four decimals and no trailing
 * zeros, turning negative zero into "0".
 */
namespace DORNEVIA.Seg;

internal static class MeasurementText
{
    /// <summary>
    /// Rounding can give "-0": -0.00001 under "0.####" prints "-0".
    /// </summary>
    private static string NormalizeZero(string text)
        => text == "-0" ? "0" : text;

    internal static string Format(double value)
        => NormalizeZero(value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));

    internal static string Format(float value)
        => NormalizeZero(value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Integers format invariantly as whole numbers; other objects use their own ToString, and null
    /// yields an empty string.
    /// </summary>
    internal static string FormatCell(object? value)
        => value switch
        {
            double d => Format(d),
            float f => Format(f),
            decimal m => NormalizeZero(m.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)),
            System.IFormattable fm when value is sbyte or byte or short or ushort or int or uint or long or ulong
                => fm.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
}
